using System.ComponentModel;
using Quasar.Computations;

namespace Quasar.Computations.Runtime {
    /// <summary>
    /// Base class for exceptions in Quasar.
    /// </summary>
    [ClassVisible("qexception")]
    [Category("User interfaces")]
    [Description("Base class for Quasar runtime exceptions")]
    public class QException : QObject {
        /// <summary>
        /// Initializes a new instance of the <see cref="Quasar.Computations.Runtime.QException"/> class
        /// with the given message.
        /// </summary>
        /// <param name="message">The exception message string.</param>
        public QException(string message) {
            _message = message;
        }

        /// <summary>
        /// Private: wrapping a .NET exception goes only through FromException, which first unwraps
        /// exceptions that came from a QException.
        /// </summary>
        QException(System.Exception ex) {
            exception = ex;
            _message = ex.Message;
        }

        string _message;

        /// <summary>
        /// Gets or sets the message associated with this exception.
        /// </summary>
        /// <value>The message.</value>
        [MemberVisible]
        [Description("Retrieves the message associated to this exception.")]
        public string message {
            get { return _message; }
            set { _message = value; }
        }

        /// <summary>
        /// Holds the wrapped .NET exception, or the Throwable made lazily by GetThrowable.
        /// </summary>
        System.Exception exception;
        /// <summary>
        /// Converts a regular .NET exception to a <see cref="Quasar.Computations.Runtime.QException"/> instance.
        /// </summary>
        /// <returns>A Quasar compatible exception.</returns>
        /// <param name="ex">The .NET exception instance.</param>
        public static QException FromException(System.Exception ex) {
            // A Throwable already carries its QException, so the same object comes back instead of
            // a new wrapper.
            Throwable th = ex as Throwable;
            if (th != null) {
                return th.obj;
            }
            return new QException(ex);
        }

        /// <summary>
        /// Converts this instance to a regular .NET exception.
        /// </summary>
        /// <returns>The exception converted to a .NET ApplicationException type.</returns>
        public System.Exception GetThrowable() {
            // The Throwable is created once and cached, so repeated throws share one exception
            // object, and a wrapped .NET exception is returned as it is.
            if (exception == null) {
                exception = new Throwable(this);
            }
            return exception;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="Quasar.Computations.Runtime.QException"/> instance.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="Quasar.Computations.Runtime.QException"/>.</returns>
        public override string ToString() {
            return _message;
        }

        /// <summary>
        /// Private ApplicationException that lets a QException travel through .NET throw and catch
        /// while keeping the script object in obj.
        /// </summary>
        [System.Serializable]
        class Throwable : System.ApplicationException {
            public QException obj;

            public Throwable(QException obj)
                : base(obj._message) {
                this.obj = obj;
            }

            /// <summary>
            /// Reads the exception back on the other side of a remote call (an error in a remote
            /// run): without it the client cannot read the server's answer and waits for ever.
            /// </summary>
            Throwable(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
                : base(info, context) {
            }
        }
    }
}
