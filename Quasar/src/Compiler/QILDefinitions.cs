using System;
using System.ComponentModel;


namespace Quasar.Compiler
{

    /// <summary>
    /// Processes an instruction stream. The overload handles only the range of length instructions
    /// starting at start.
    /// </summary>
    public interface IQILFormatter
    {
        void Process(Instruction[] instructions);
        void Process(Instruction[] instructions, int start, int length);
    }

    /// <summary>
    /// Stored as a byte, so values must stay below 256. Existing numbers must not change.
    /// </summary>
    public enum InstructionTypes : byte
    {
        /// <summary>
        /// Always executes the jump, local jump within the same module
        /// </summary>
        II_JUMP_LOCAL = 0,

        /// <summary>
        /// Conditionally performs a local jump
        /// </summary>
        II_JUMP_FALSE = 1,

        /// <summary>
        /// Begins structured error handling 
        /// </summary>
        II_TRY = 2,

        /// <summary>
        /// Parser or system keyword
        /// </summary>
        II_KEYWORD = 3,  // keywords are executed by the parser/system

        /// <summary>
        /// A PostFix expression.
        /// </summary>
        II_EXPRESSION = 4,

        /// <summary>
        /// Not an instruction; just logical grouping of instructions
        /// </summary>
        II_METADATA = 5,

        /// <summary>
        /// Branches on a value to one of several targets.
        /// </summary>
        II_SWITCH = 6,

        /// <summary>
        /// JUMP stub
        /// </summary>
        II_STUB = 7,

        /// <summary>
        /// No operation
        /// </summary>
        II_NOP = 8,
    }

    /// <summary>
    /// Byte-sized kind codes; names such as string, object and void need '@' because they are C#
    /// keywords.
    /// </summary>
    public enum KTypeId : byte
    {
        vec = 0,
        mat = 1,
        cube = 2,
        ncube = 3,
        vecX = 4,
        ivecX = 5,
        scalar = 6,
        iscalar = 7,
        cvec = 8,
        cmat = 9,
        ccube = 10,
        cncube = 11,
        cvecX = 12,
        cscalar = 13,
        @string = 14,
        lambda_expression = 15,
        typed_object = 16,
        type_info = 17,
        @object = 18,
        @void = 19,
        /// <summary>
        /// Scalar kinds of native arguments: boolean, single-precision float, unsigned 32-bit and
        /// 8-bit character.
        /// </summary>
        Bool = 20,
        Float = 21,
        UInt32 = 22,
        Char = 23,
        /// <summary>
        /// Storage kinds of kernel arguments: an array in device memory, a thread-local variable,
        /// local (shared) memory and a naked OpenCL object handle.
        /// </summary>
        DEVICE_ARRAY = 24,
        LOCAL_VARIABLE = 25,
        LOCAL_MEMORY = 26,
        OPENCL_TYPED_OBJECT = 27
    }

    /// <summary>
    /// Relative jump target inside the same module, stored as an offset.
    /// </summary>
    [Serializable]
    public struct LocalJump
    {
        public int offset;
    }

    /// <summary>
    /// Stored as a byte. The numbers are grouped by operator category, so new operators should keep
    /// their group's range or be placed before OP_COUNT.
    /// </summary>
    public enum OperatorTypes : byte
    {
        /// <summary>
        /// binary ops (0-20)
        /// </summary>
        [Description("add")]
        OP_ADD = 0,

        /// <summary>
        /// The Description text is the operator's short name, and it must stay unique.
        /// </summary>
        [Description("subtract")]
        OP_SUB = 1,

        [Description("multiply")]
        OP_MULTIPLY = 2,

        [Description("divide")]
        OP_DIVIDE = 3,

        /// <summary>
        /// Not the same operator as OP_DIVIDE; each has its own code.
        /// </summary>
        [Description("rdivide")]
        OP_RDIVIDE = 4,

        [Description("pow")]
        OP_POW = 5,


        /// <summary>
        /// The pw_ operators are the point-wise (element-by-element) forms of multiply, divide and
        /// power.
        /// </summary>
        [Description("pw_multiply")]
        OP_PW_MULTIPLY = 6,

        [Description("pw_divide")]
        OP_PW_DIVIDE = 7,

        [Description("pw_pow")]
        OP_PW_POW = 8,


        /// <summary>
        /// Logical operators, followed by the comparisons that run to OP_NOTEQUAL at 19.
        /// </summary>
        [Description("log_xor")]
        OP_LOG_XOR = 9,

        [Description("log_or")]
        OP_LOG_OR = 10,

        [Description("log_and")]
        OP_LOG_AND = 11,

        [Description("min")]
        OP_MIN = 12,

        [Description("max")]
        OP_MAX = 13,

        [Description("less")]
        OP_LESS = 14,

        [Description("leq")]
        OP_LESSOREQ = 15,

        [Description("greater")]
        OP_GREATER = 16,

        [Description("geq")]
        OP_GREATEROREQ = 17,

        [Description("eq")]
        OP_EQUAL = 18,

        [Description("neq")]
        OP_NOTEQUAL = 19,

        /// <summary>
        /// Plain assignment is 20, the last code in the binary range.
        /// </summary>
        [Description("assign")]
        OP_ASSIGN = 20,

        /// <summary>
        /// unary ops (21-22)
        /// </summary>
        [Description("negate")]
        OP_NEGATE = 21,

        [Description("invert")]
        OP_INVERT = 22,

        /// <summary>
        /// "binary" ops with variadic number of operands(23-25)
        /// </summary>
        [Description("dotdot")]
        OP_DOTDOT = 23,

        [Description("dotdotdot")]
        OP_DOTDOTDOT = 24,

        /// <summary>
        /// The last of the variadic operators in the range 23 to 25.
        /// </summary>
        [Description("spread")]
        OP_SPREAD = 25,

        /// <summary>
        /// (26-27) -- special lambda function definition operatos
        /// </summary>
        [Description("lambda_start")]
        OP_LAMBDADEFSTART = 26,

        /// <summary>
        /// Closes the lambda definition started by OP_LAMBDADEFSTART.
        /// </summary>
        [Description("lambda_end")]
        OP_LAMBDADEFEND = 27,

        /// <summary>
        /// destructive binary ops (28-41)
        /// </summary>
        [Description("add_assign")]
        OP_ADD_ASSIGN = 28,

        [Description("sub_assign")]
        OP_SUB_ASSIGN = 29,

        [Description("mul_assign")]
        OP_MULTIPLY_ASSIGN = 30,

        [Description("div_assign")]
        OP_DIVIDE_ASSIGN = 31,

        [Description("rdiv_assign")]
        OP_RDIVIDE_ASSIGN = 32,

        [Description("pow_assign")]
        OP_POW_ASSIGN = 33,

        [Description("pw_mul_assign")]
        OP_PW_MULTIPLY_ASSIGN = 34,

        [Description("pw_div_assign")]
        OP_PW_DIVIDE_ASSIGN = 35,

        [Description("pw_pow_assign")]
        OP_PW_POW_ASSIGN = 36,

        [Description("xor_assign")]
        OP_XOR_ASSIGN = 37,

        [Description("or_assign")]
        OP_OR_ASSIGN = 38,

        [Description("and_assign")]
        OP_AND_ASSIGN = 39,

        [Description("min_assign")]
        OP_MIN_ASSIGN = 40,

        [Description("max_assign")]
        OP_MAX_ASSIGN = 41,
        
        /// <summary>
        /// Codes from 42 onward were added after the documented ranges, so they are not covered by
        /// the range notes above.
        /// </summary>
        [Description("cond_if")]
        OP_COND_IF = 42,

        [Description("switch_case")]
        OP_SWITCH_CASE = 43,

        [Description("def_assign")]
        OP_DEF_ASSIGN = 44,

        [Description("pipeline_right")]
        OP_PIPELINE_RIGHT = 45,

        [Description("pipeline_left")]
        OP_PIPELINE_LEFT = 46,

        /// <summary>
        /// Marks the start of a lazy expression; it is paired with OP_LAZYEXPR_END.
        /// </summary>
        [Description("lazyexpr_start")]
        OP_LAZYEXPR_START = 47,

        [Description("lazyexpr_end")]
        OP_LAZYEXPR_END = 48,

        [Description("where")]
        OP_WHERE = 49,

        [Description("rem")]
        OP_REMAINDER = 50,

        [Description("shift_left")]
        OP_SHIFTLEFT = 51,

        [Description("shift_right")]
        OP_SHIFTRIGHT = 52,

        /// <summary>
        /// Compare-and-swap operator.
        /// </summary>
        [Description("cas")]
        OP_COMPAREEXCHANGE = 53,

        [Description("exchange")]
        OP_EXCHANGE = 54,

        [Description("increment")]
        OP_INCREMENT = 55,

        [Description("decrement")]
        OP_DECREMENT = 56,

        [Description("cond_while")]
        OP_COND_WHILE = 57,

        [Description("nmf")]
        OP_NMF = 58,

        [Description("plsr")]
        OP_PLSR = 59,

        /// <summary>
        /// Operators of the compiler's intermediate forms (60-71); the parser does not produce them.
        /// </summary>
        [Description("transpose")]
        OP_TRANSPOSE = 60,

        [Description("slice")]
        OP_SLICE = 61,

        [Description("cast")]
        OP_CAST = 62,

        [Description("comma")]
        OP_COMMA = 63,

        [Description("concat")]
        OP_CONCAT = 64,

        [Description("member_access")]
        OP_MEMBER_ACCESS = 65,

        [Description("index")]
        OP_INDEX = 66,

        [Description("dereference")]
        OP_DEREFERENCE = 67,

        [Description("reciprocal")]
        OP_RECIPROCAL = 68,

        [Description("rem_assign")]
        OP_REMAINDER_ASSIGN = 69,

        [Description("shl_assign")]
        OP_SHIFTLEFT_ASSIGN = 70,

        [Description("shr_assign")]
        OP_SHIFTRIGHT_ASSIGN = 71,

        /// <summary>
        /// Unary marker after a declared variable or the arguments of a function: the variable
        /// (or function) is concealed (const, not visible for rewriting).
        /// </summary>
        [Description("conceal")]
        CONCEAL = 72,

        /// <summary>
        /// placeholder
        /// </summary>
        OP_COUNT = 73,

        /// <summary>
        /// Sentinel for no valid operator; it is kept well above OP_COUNT.
        /// </summary>
        OP_INVALID = 255
    }


}
