/*
 * Holds a macro's fixed name and its declared input and output argument lists.
 */
using Quasar.Utils;


namespace Quasar.Computations{
    [System.Diagnostics.DebuggerDisplay("{name}")]
    public class MacroDescriptor{


        public readonly string name;


        public ArgumentDecl[] inArgs;
        public ArgumentDecl[] outArgs;

        public MacroDescriptor(string macroName){
            name=macroName;
        }

        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares the same inArgs and outArgs arrays.
        /// </summary>
        public object Clone(){
            return this.MemberwiseClone();
        }
    }
}
