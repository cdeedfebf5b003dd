/*
 * Exception for auto-differentiation failures, whose constructors build the message from
 * String.Format-style placeholders and can prefix it with the name of the function being
 * differentiated.
 */
using System;
using System.Text;
using static Quasar.Compiler.InstructionNodes;

namespace Quasar.CompMath
{
    public class AutoDiffException : Exception
    {
        public AutoDiffException (string description) :
            base (description)
        {
        }

        /// <summary>
        /// Braces in description are read as format placeholders, so literal braces must be
        /// doubled.
        /// </summary>
        public AutoDiffException (string description, params object[] args) :
            base (String.Format (description, args))
        {
        }

        public AutoDiffException (Function function, string description, params object[] args) :
            base (BuildMessage (function, description, args))
        {
        }

        static string BuildMessage (Function function, string description, params object[] args)
        {
            StringBuilder sb = new StringBuilder ();
            // The function-name prefix comes first, giving a message like "Auto-differentiation of
            // function `f`: " followed by the formatted description.
            sb.AppendFormat ("Auto-differentiation of function `{0}`: ", function.Name);
            sb.AppendFormat(description, args);

            return sb.ToString ();
        }
    }
}
