/*
 * Declares a callback type that takes a match result and returns a boolean.
 */
namespace Quasar.Compiler.Expressions
{
    public delegate bool MetaFunction(MatchResult matchResult);
}
