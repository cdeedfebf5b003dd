using Quasar.Interpreter;
using Quasar.Computations;

namespace Quasar.GUI
{
    /// <summary>
    /// A dummy class used for debugging purposes, in order to detect
    /// memory leaks in QObjects.
    /// </summary>
    [ClassVisible("qdummy", true)]
    public sealed class QDummy : QObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Quasar.GUI.QDummy"/> class.
        /// </summary>
        public QDummy() : base()
        {

        }

        /// <summary>
        /// Dispose this instance.
        /// </summary>
        public override void Dispose()
        {
            // A message is printed on the standard output when the object is disposed
            // If there is no memory leak, this message will be printed as expected,
            // otherwise it will never be called.
            CoreLibrary.print("QDummy.Dispose called. This is an indication that there is no memory leak.");
        }
    }
}
