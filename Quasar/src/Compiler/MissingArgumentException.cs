
/*
 * Parser error that records the operator whose argument is missing, with either a default message
 * naming it or a caller-supplied description.
 */
namespace Quasar.Compiler
{
    public class MissingArgumentException : ParserException
    {

        public string op {get; private set;}

        public MissingArgumentException(string op) : base("Missing second argument for '{0}'!", op) {
            this.op = op;
        }
        public MissingArgumentException(string op, string desc) : base(desc) {
            this.op = op;
        }
    }
}
