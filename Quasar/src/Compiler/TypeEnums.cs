/*
 * Declares keyword enums: whether a keyword takes an argument, and each keyword's byte code.
 */
namespace Quasar.Compiler
{
    /// <summary>
    /// Says whether a keyword's argument is absent, required or optional.
    /// </summary>
    public enum KeywordHasArgument : int
    {
        No = 0,
        Always = 1,
        Optionally = 2
    }

    /// <summary>
    /// Each keyword gets a fixed byte value, so these values must not be renumbered.
    /// </summary>
    public enum KeywordTypes : byte
    {
        KW_IMPORT = 0, // must be first keyword
        KW_PRINT = 1,
        KW_USING = 2,
        KW_LOCATE = 3,
        KW_DEF = 4,
        KW_TYPE = 5,
        KW_END = 6,
        KW_RETURN = 7,
        KW_THROW = 8,
        KW_CATCH = 9,
        KW_FUNCTION = 10,
        KW_SYNCTHREADS = 11,
        KW_ERROR = 12,
        KW_SWITCH = 13,
        KW_REDUCTION = 14,
        KW_OPERATOR = 15,
        KW_SYMBOLIC = 16,
        KW_STOP = 17,
        KW_NOP = 18,
        KW_BREAK = 19,
        KW_CONTINUE = 20,
        KW_MACRO = 21,
        KW_MEMFENCE = 22
    }

}
