/*
 * Holds the opening and closing quote characters for symbol quoting.
 */
namespace Quasar.Compiler.Expressions
{
    public static class UnicodeSymbols
    {
        public const char QUOTE_OPEN = '`';
		public const char QUOTE_CLOSE = '´';
    }
}
