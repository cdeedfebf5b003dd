/*
 * Converts an infix expression string into a list of postfix Symbol objects in two passes over one
 * shared ParserSymbol buffer. Prescan records skip distances and which operator characters occur.
 * DivideAndRule then splits the text recursively by operator precedence, storing on each character
 * how many brackets to write before and after it, and an argument count at each call or index
 * bracket. Parse writes the fully bracketed text with name markers such as "f@1", and a stack pass
 * turns that text into symbols, emitting each operator when its bracket group closes.
 * PostProcessing folds negated literals, merges adjacent OP_DOTDOT pairs and retypes assignment
 * targets.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Globalization;
using Quasar.Compiler;
using Quasar.Computations.Math;

namespace Quasar.Compiler.Expressions
{
    /// <summary>
    /// Instances carry state across calls. symbols receives the output and is appended to by Parse,
    /// builder holds the token being read, and symbolCache, verboseMode and acceptInternalVars
    /// shape how names are stored and how progress is traced.
    /// </summary>
    public class PostFixExpressionParser
    {
		/// <summary>
		/// Signature of the local Append in the range-tracking Parse, which writes text to the
		/// bracketed buffer and records one source offset for each written character.
		/// </summary>
		private delegate void AppendDelegate(string value);

        /// <summary>
        /// Signature of CreateRangedSymbol, which builds a symbol from a token and records the
        /// source range behind buffer positions start to end.
        /// </summary>
        private delegate Symbol CreateSymbolDelegate(string value, int start, int end);

        /// <summary>
        /// Kinds of marker tokens that Classify recognises. The marker after a name selects the
        /// kind: '#' indexer, '##' indexer applied to a closing bracket, '@' call, '@@' call
        /// applied to a closing bracket, '§' cell array.
        /// </summary>
        private enum ClassificationTypes
        {
            ArrayIndexer = 0,
            ArrayIndexer2ndLevel = 1,
            FunctionEval = 2,
            FunctionEval2ndLevel = 3,
            CellArray = 4,
            Expression = 8,
            Other = 9,
        }

        /// <summary>
        /// Forward makes FindOperator return the first qualifying match and Backward the last.
        /// Splitting at the last match groups to the left; for example, a-b-c splits into a-b and
        /// c.
        /// </summary>
        private enum ScanDirection
        {
            Forward,
            Backward,
        }

        /// <summary>
        /// One character of the expression together with the marks that DivideAndRule and Prescan
        /// attach to it.
        /// </summary>
        [DebuggerDisplay("{ch} (steps={steps})")]
        private struct ParserSymbol
        {
            public char ch;
            /// <summary>
            /// Number of '(' that Parse writes before this character; open_close increments it.
            /// </summary>
            public int open;
            /// <summary>
            /// Number of ')' that Parse writes after this character.
            /// </summary>
            public int close;
            /// <summary>
            /// Call or index mark stored at a bracket. A positive n means a call with n-1
            /// arguments, a negative n means an index or cell array with -1-n arguments, and zero
            /// means neither. For example, f(a,b) stores 3 and x[i] stores -2.
            /// </summary>
            public int num_args;
            /// <summary>
            /// Distance from this character to the next character Prescan finds interesting, or to
            /// the end. FindOperator advances by it to jump over runs of plain characters.
            /// </summary>
            public int steps;
        }

        /// <summary>
        /// A window (offset, length) over a ParserSymbol array. Every view made by + or Substring
        /// shares that array, so marks set through a sub-view land in the root buffer that Parse
        /// reads afterwards.
        /// </summary>
        private sealed class ParserString
        {
            [Flags]
            public enum Chars
            {
                Comma         = 1,
                Colon         = 2,
                Semicolon     = 4,
                Equal         = 8,
                Gt            = 16,
                Less          = 32,
                Questionmark  = 64,
                Exclamationmark = 128,
                AndOr         = 256,
                Dot           = 512,
                Plus          = 1024,
                Minus         = 2048,
                MultiplyDiv   = 4096,
                Hat           = 8192,
                W             = 16384,
                QuoteOpen     = 32768,
                BraceOpen      = 65536,
                All = 131071,
            }

            private readonly ParserSymbol[] data;
            private readonly int offset;
            private readonly int length;
            /// <summary>
            /// Prescan fills this on the root view, and every derived view copies it. DivideAndRule
            /// uses it to skip operator searches for characters that never occur in the whole
            /// expression.
            /// </summary>
            public Chars hasChars;

            public ParserString(ParserSymbol[] data, int offset, int length, Chars hasChars = Chars.All)
            {
                this.data = data;
                this.offset = offset;
                this.length = length;
                this.hasChars = hasChars;
            }

            /// <summary>
            /// Copies the characters with all marks at zero. hasChars stays 0 until Prescan sets
            /// it, so without Prescan every guarded operator branch of DivideAndRule would be
            /// skipped.
            /// </summary>
            public ParserString(string text)
            {
                this.length = text.Length;
                this.data = new ParserSymbol[length];
                char[] charArray = text.ToCharArray();
                for (int i = 0; i < length; i++)
                    data[i].ch = charArray[i];
            }

            public bool HasComma { get { return (hasChars & Chars.Comma) > 0; } }
            public bool HasColon { get { return (hasChars & Chars.Colon) > 0; } }
            public bool HasSemicolon { get { return (hasChars & Chars.Semicolon) > 0; } }
            public bool HasEqual { get { return (hasChars & Chars.Equal) > 0; } }
            public bool HasGt { get { return (hasChars & Chars.Gt) > 0; } }
            public bool HasLess { get { return (hasChars & Chars.Less) > 0; } }
            public bool HasQuestionmark { get { return (hasChars & Chars.Questionmark) > 0; } }
            public bool HasExclamationmark { get { return (hasChars & Chars.Exclamationmark) > 0; } }
            public bool HasAndOr { get { return (hasChars & Chars.AndOr) > 0; } }
            public bool HasDot { get { return (hasChars & Chars.Dot) > 0; } }
            public bool HasPlus { get { return (hasChars & Chars.Plus) > 0; } }
            public bool HasMinus { get { return (hasChars & Chars.Minus) > 0; } }
            public bool HasMultiplyDiv { get { return (hasChars & Chars.MultiplyDiv) > 0; } }
            public bool HasHat { get { return (hasChars & Chars.Hat) > 0; } }
            public bool HasQuoteOpen { get { return (hasChars & Chars.QuoteOpen) > 0; } }

            /// <summary>
            /// Indices are relative to the view. A negative index reaches characters before the
            /// view; set_args(-1, ...) relies on this to mark the bracket just left of an argument
            /// list.
            /// </summary>
            public ParserSymbol this[int index]
            {
                get { return data[index + offset]; }
                set { data[index + offset] = value; }
            }

            public int Length { get { return length; } }
            public int Offset { get { return offset; } }

            /// <summary>
            /// Brackets the inclusive range pos1..pos2 by counting one '(' before pos1 and one ')'
            /// after pos2 in the shared buffer. Calling it twice on the same range nests two pairs.
            /// </summary>
            public void open_close(int pos1, int pos2)
            {
                data[offset + pos1].open++;
                data[offset + pos2].close++;
            }

            public void set_args(int pos, int args)
            {
                data[offset + pos].num_args = args;
            }

            public void set_step(int k, int p)
            {
                data[offset + k].steps = p;
            }

            /// <summary>
            /// Drops the first offset characters. The result starts offset later and is shorter by
            /// the same amount; for example, a view of "a,b" plus 2 is "b". The marks stay shared.
            /// </summary>
            public static ParserString operator +(ParserString x, int offset)
            {
                return new ParserString(x.data, x.offset + offset, x.Length - offset, x.hasChars);
            }

            internal int TraceBack()
            {
                if (this.offset == 0)
                    return 0;
                int offset = this.offset - 1;
                while (offset >= 0 && (char.IsLetterOrDigit(data[offset].ch) || char.IsWhiteSpace(data[offset].ch) || "$@_.".IndexOf(data[offset].ch) >= 0))
                    offset--;
                return offset + 1 - this.offset;
            }

            public ParserString Substring(int start, int length)
            {
                return new ParserString(data, offset + start, length, hasChars);
            }

            public override string ToString()
            {
                char[] cArray = new char[length];
                for (int i = 0; i < length; i++)
                    cArray[i] = data[i + offset].ch;
                return new string(cArray, 0, length);
            }

            /// <summary>
            /// Compares p with the characters from start on. The bound checked here is the end of
            /// the whole shared array, not the end of this view, so FindOperator checks its own
            /// limit before calling.
            /// </summary>
            public bool Match(int start, string p)
            {
                int len = p.Length;
                start += offset;
                if (start + len > data.Length)
                    return false;
                for (int i = 0; i < len; i++)
                {
                    if (data[start + i].ch != p[i])
                        return false;
                }
                return true;
            }
        }

        #region Variables
        /// <summary>
        /// Postfix output in evaluation order. PostProcessing edits it in place, and the
        /// range-tracking Parse copies it into a PostFixExpression.
        /// </summary>
        public List<Symbol> symbols = new List<Symbol>();

        /// <summary>
        /// When set, Parse writes the bracketed intermediate text to Trace before reading it back.
        /// </summary>
        public bool verboseMode = false;
        /// <summary>
        /// Optional. When present, call, indexer, member and variable names pass through
        /// GetCachedString before being stored.
        /// </summary>
        readonly SymbolCache symbolCache;
        /// <summary>
        /// Holds the token being collected by Parse. IsOperator also reads it: a '+' or '-'
        /// followed by a digit counts as a sign only while it is empty.
        /// </summary>
        readonly StringBuilder builder = new StringBuilder();

        /// <summary>
        /// A fixed culture keeps '.' as the decimal point and ',' as the thousands separator,
        /// whatever the current culture is.
        /// </summary>
        private static readonly NumberFormatInfo formatProvider = new CultureInfo("en-US").NumberFormat;
        /// <summary>
        /// Name of the built-in type query. Parse copies the text inside typename(...) verbatim
        /// into a TypeName symbol instead of parsing it.
        /// </summary>
        private static string TypeNameKeyword = "typename";

        /// <summary>
        /// Characters that may continue an operator. all_ops_ex lacks '+', '-' and '^', so
        /// FindOperator rejects '&lt;' inside "&lt;=" but accepts the '=' in "a=-1".
        /// </summary>
        const string all_ops = "+|/!-*><&^=\\?";
        const string all_ops_ex = "|/!*><&=\\?";

        /// <summary>
        /// Lookup tables indexed by character codes below 256. The first table marks characters
        /// that may start an operator, the second marks characters after which no operator may
        /// start, and the third marks the characters at which Prescan ends its skip runs.
        /// </summary>
        static readonly bool[] operator_first_chars = new bool[256];
        static readonly bool[] operator_second_chars = new bool[256];
        static readonly bool[] parser_interesting_chars = new bool[256];

        /// <summary>
        /// The same styles are used for int.TryParse and double.Parse: leading sign, decimal point,
        /// thousands separator and exponent.
        /// </summary>
        const NumberStyles numberStyles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent;
        /// <summary>
        /// \G together with $ anchors each pattern to the whole token. A decimal number takes an
        /// optional sign, no leading zero except a lone 0, and an optional fraction and exponent:
        /// "1.5e-3" and "2." match, ".5" and "007" do not.
        /// </summary>
        static readonly Regex scientificNotationRegex = new Regex(@"\G[+\-]?(?:0|[1-9]\d*)(?:\.\d*)?(?:[eE][+\-]?\d+)?$", RegexOptions.Compiled);
        /// <summary>
        /// Non-decimal literals carry a suffix: h for hex, o for octal, b for binary, as in "0FFh",
        /// "17o" and "101b". Group v holds the digits only.
        /// </summary>
        static readonly Regex hexNumberRegex = new Regex(@"\G[+\-]?(?<v>([0-9a-fA-F]+))(h|H)$", RegexOptions.Compiled);
        static readonly Regex octNumberRegex = new Regex(@"\G[+\-]?(?<v>([0-7]+))(o|O)$", RegexOptions.Compiled);
        static readonly Regex binNumberRegex = new Regex(@"\G[+\-]?(?<v>([0-1]+))(b|B)$", RegexOptions.Compiled);
        /// <summary>
        /// A member name after a dot, for example ".size".
        /// </summary>
        static readonly Regex memberReferencerRegex = new Regex(@"\G\.(?<fn>[a-zA-Z_]\w*)$", RegexOptions.Compiled);
        /// <summary>
        /// Marker tokens written by Parse: an optional name, a kind (§, #, ##, @ or @@) and an
        /// argument count, as in "f@2" or "##1".
        /// </summary>
        static readonly Regex multiRegex = new Regex(@"\G(?<fn>([a-zA-Z_$][\w$@§]*)?)(?<t>(§|##?|@@?))(?<a>[\d]+)$", RegexOptions.Compiled);
        /// <summary>
        /// Plain names: ':' alone, an identifier with an optional leading apostrophe, or one of the
        /// listed reserved words. The internal variant also allows '@' and '$' anywhere and '#'
        /// after the first character.
        /// </summary>
        static readonly Regex variableRegex = new Regex(@"\G(\:|\'?[a-zA-Z#_]\w*|__kernel__|__device__|_)$", RegexOptions.Compiled);
        static readonly Regex internalVarsVariableRegex = new Regex(@"\G(\:|\'?[a-zA-Z#@\$_][\w#@\$]*|__kernel__|__device__|_)$", RegexOptions.Compiled);
        /// <summary>
        /// Characters that IsOperator counts as part of an operator run, including the '`' and '´'
        /// used to wrap prefix operators.
        /// </summary>
        static readonly string operators = "+|/!-*><&^=_\\~.?" + '`' + '´';

        /// <summary>
        /// Selects internalVarsVariableRegex instead of variableRegex when names are recognised.
        /// </summary>
        public bool acceptInternalVars = true;
        #endregion Variables

        #region Constructor

        public PostFixExpressionParser()
        {
        }

        /// <summary>
        /// Parses immediately, without a symbol cache; the result is left in symbols.
        /// </summary>
        public PostFixExpressionParser(string expression)
        {
            Parse(expression);
        }

        public PostFixExpressionParser(SymbolCache symbolCache)
        {
            this.symbolCache = symbolCache;
        }

        /// <summary>
        /// Builds the lookup tables once from ExpressionCompiler.operatorList. Entries whose text
        /// begins with '`' are skipped. ',', ':', ';' and 'w' are added so that separators and
        /// "where" can start a match.
        /// </summary>
        static PostFixExpressionParser()
        {
            operator_first_chars[(byte)','] = true;
            operator_first_chars[(byte)':'] = true;
            operator_first_chars[(byte)';'] = true;
            operator_first_chars[(byte)'w'] = true;
            foreach (string op in ExpressionCompiler.operatorList)
            {
                if (op[0] == '`')
                    continue;
                operator_first_chars[op[0]] = true;
                parser_interesting_chars[op[0]] = true;
            }
            // Every character in all_ops may be the second character of an operator, so
            // FindOperator does not start a new match right after one of them.
            foreach (char ch in all_ops)
                operator_second_chars[ch] = true;
            // '?' is removed from that table, so an operator may start directly after '?'.
            operator_second_chars[(byte)'?'] = false;

            // These characters end Prescan skip runs, so FindOperator stops on every bracket,
            // quote and separator.
            parser_interesting_chars[(byte)'.'] = true;
            parser_interesting_chars[(byte)','] = true;
            parser_interesting_chars[(byte)':'] = true;
            parser_interesting_chars[(byte)';'] = true;
            parser_interesting_chars[(byte)'('] = true;
            parser_interesting_chars[(byte)')'] = true;
            parser_interesting_chars[(byte)'['] = true;
            parser_interesting_chars[(byte)']'] = true;
            parser_interesting_chars[(byte)'`'] = true;
            parser_interesting_chars[(byte)'´'] = true;
            parser_interesting_chars[(byte)'{'] = true;
            parser_interesting_chars[(byte)'}'] = true;
            parser_interesting_chars[(byte)'\''] = true;
            parser_interesting_chars[(byte)'\"'] = true;
            parser_interesting_chars[(byte)'w'] = true;
        }
        #endregion Constructor

        #region Operator Handling
        /// <summary>
        /// The bounds check keeps character codes at or above 256 out of the 256-entry table; such
        /// characters never count.
        /// </summary>
        static bool QuickFindFirst(char ch)
        {
            return ch < operator_first_chars.Length && operator_first_chars[ch];
        }

        static bool QuickFindSecond(char ch)
        {
            return ch < operator_second_chars.Length && operator_second_chars[ch];
        }

        /// <summary>
        /// Scans s[0..last) for a top-level occurrence of any of the given operators, ignoring text
        /// inside "..." and inside (), [], {} or `...' pairs. It returns the index and sets length,
        /// or returns -1 with length 0. A candidate must begin with an operator-first character,
        /// must not follow an operator character (so the '-' in a&lt;-b is not taken alone) and
        /// must not be followed by an all_ops_ex character. Unbalanced brackets or quotes throw
        /// MissingArgumentException.
        /// </summary>
        static int FindOperator(ParserString s, int last, out int length, ScanDirection dir, Predicate<int> filter, params string[] operators)
        {
            int i;
            int steps = 1;
            int within_quotes = 0;
            List<int> locations = new List<int>();
            List<int> loc_lengths = new List<int>();
            Stack<char> parentheses = new Stack<char>();
            char ch = '\0';
            i = 0;
            while (i < last)
            {
                // This is the character just before i. After a one-step advance it is the previous
                // ch; after a longer jump it is read directly, because the jump skipped over it.
                char lastch = steps == 1 ? ch : (i > 0 ? s[i - 1].ch : '\0');
                ch = s[i].ch;
                // steps comes from Prescan, so plain characters between interesting ones are
                // passed in one jump.
                steps = s[i].steps;
                switch (ch)
                {
                    case '(':
                        if (within_quotes == 0)
                            parentheses.Push(')');
                        break;
                    case '[':
                        if (within_quotes == 0)
                            parentheses.Push(']');
                        break;
                    // '`' opens a bracket that an apostrophe closes.
                    case '`':
                        if (within_quotes == 0)
                            parentheses.Push('\'');
                        break;
                    case '{':
                        if (within_quotes == 0)
                            parentheses.Push('}');
                        break;
                    case '\'':
                    case ')':
                    case ']':
                    case '}':
                        if (within_quotes != 0)
                            break;
                        // An apostrophe closes only a pending '`'; in any other position it is an
                        // ordinary character.
                        if (ch == '\'' && (parentheses.Count == 0 || ch != parentheses.Peek()))
                            break;
                        if (parentheses.Count == 0)
                            throw new MissingArgumentException(ch.ToString(), string.Format("Too many parentheses in '{0}'", s));
                        else if (ch != parentheses.Peek())
                            throw new MissingArgumentException(ch.ToString(), string.Format("Non-matching parenthesis/bracket in '{0}'", s));

                        parentheses.Pop();
                        break;
                    case '\"':
                        within_quotes = within_quotes ^ 1;
                        break;
                    default:
                        // Operators are matched only at nesting depth 0 and outside quotes.
                        if (parentheses.Count == 0 && within_quotes == 0 && QuickFindFirst(ch) && !QuickFindSecond(lastch))
                        {
                            // Operators are tried in list order. When one operator is a prefix of
                            // another, the shorter one fails the next-character test: for "||",
                            // the first '|' is followed by '|' and skipped, and then "||" matches.
                            foreach (string p in operators)
                            {
                                if (ch != p[0])
                                    continue;
                                if (i + p.Length > last || !s.Match(i, p))
                                    continue;
                                if ((i + p.Length) < last)
                                {
                                    if (all_ops_ex.IndexOf(s[i + p.Length].ch) != -1)
                                        continue;
                                }

                                // In Forward mode the first candidate that passes the filter is
                                // returned at once.
                                if (dir == ScanDirection.Forward)
                                {
                                    if (filter == null || filter(i))
                                    {
                                        length = p.Length;
                                        return i;
                                    }
                                }

                                // The candidate is remembered, and steps becomes the operator
                                // length so that its characters are not scanned again as new
                                // candidates.
                                locations.Add(i);
                                loc_lengths.Add(p.Length);
                                steps = p.Length;
                            }
                        }
                        break;
                }
                i += steps;
            }
            if (within_quotes > 0)
                throw new MissingArgumentException("\"", string.Format("Missing quotation mark in `{0}`", s));
            if (parentheses.Count > 0)
                throw new MissingArgumentException(")", string.Format("Missing parenthesis in `{0}` ({1})", s, parentheses.Count));

            if (locations.Count > 0)
            {
                if (dir == ScanDirection.Forward)
                {
                    if (filter == null)
                    {
                        length = loc_lengths[0];
                        return locations[0];
                    }
                    else
                    {
                        for (i = 0; i < loc_lengths.Count; i++)
                        {
                            if (filter(locations[i]))
                            {
                                length = loc_lengths[i];
                                return locations[i];
                            }
                        }
                    }
                }
                else
                {
                    // In Backward mode the last remembered candidate wins, or with a filter the
                    // last one that passes it.
                    if (filter == null)
                    {
                        length = loc_lengths[loc_lengths.Count - 1];
                        return locations[locations.Count - 1];
                    }
                    else
                    {
                        for (i = loc_lengths.Count - 1; i >= 0; i--)
                        {
                            if (filter(locations[i]))
                            {
                                length = loc_lengths[i];
                                return locations[i];
                            }
                        }
                    }
                }
            }
            length = 0;
            return -1;
        }
        #endregion

        #region de/composition and rule definition
        /// <summary>
        /// Recursively brackets s[0..x) by operator precedence, trying the lowest first: where,
        /// ',', ';', assignments, -&gt; and &lt;-, ?:, | and ||, &amp; and &amp;&amp;, &lt;| and
        /// |&gt;, comparisons, "...", "..", binary + and -, * / \ .* ./, ':', prefix - and !, ^ and
        /// .^, member '.', and finally names with brackets. At the chosen operator each operand is
        /// marked with open_close and split again; a+b*c marks a and b*c, then b and c. Returns the
        /// number of comma- or semicolon-separated parts, otherwise 1.
        /// </summary>
        private int DivideAndRule(ParserString s, int x)
        {
            int location, operator_length;
            int argument_count = 1;

            // The left side of "where" is bracketed and split only when the operator starts past
            // index 1; the right side always is.
            location = FindOperator(s, x, out operator_length, ScanDirection.Forward, null, "where");
            if (location >= 0)
            {
                // An operator that ends at or beyond x has no right operand.
                if (location >= x - operator_length)
                    throw new MissingArgumentException(s.Substring(location, operator_length).ToString());

                if (location > 1)
                {
                    s.open_close(0, location - 1);
                    s.open_close(location + operator_length, x - 1);
                    DivideAndRule(s, location);
                }
                DivideAndRule(s + (location + operator_length), x - (location + operator_length));
            }
            else if (s.HasComma && ((location = FindOperator(s, x, out operator_length, ScanDirection.Forward, null, ",")) >= 0))
            {
                argument_count = 1;
                while (location >= 0)
                {
                    if (location >= x - operator_length)
                        throw new MissingArgumentException(s.Substring(location, operator_length).ToString());

                    s.open_close(0, location - 1);
                    DivideAndRule(s, location);
                    // Advancing by location + 1 steps over the one-character separator.
                    s += (location + 1);
                    x -= (location + 1);
                    location = FindOperator(s, x, out operator_length, ScanDirection.Forward, null, ",");
                    argument_count++;
                }
                s.open_close(0, x - 1);
                DivideAndRule(s, x);
            }
            else if (s.HasSemicolon && ((location = FindOperator(s, x, out operator_length, ScanDirection.Forward, null, ";")) >= 0))
            {
                // A single trailing ';' is dropped: only the text before it is split, and the
                // count stays 1.
                if (location >= x - operator_length)
                {
                    DivideAndRule(s, location);
                }
                else
                {
                    argument_count = 1;
                    while (location >= 0 && location < x - operator_length)
                    {
                        if (location >= x - operator_length)
                            throw new MissingArgumentException(s.Substring(location, operator_length).ToString());

                        s.open_close(0, location - 1);
                        DivideAndRule(s, location);
                        s += (location + 1);
                        x -= (location + 1);
                        location = FindOperator(s, x, out operator_length, ScanDirection.Forward, null, ";");
                        argument_count++; ;
                    }
                    s.open_close(0, x - 1);
                    DivideAndRule(s, x);
                }
            }
            else if (s.HasEqual && ((location = FindOperator(s, x, out operator_length, ScanDirection.Forward, null, "=", "+=", "-=", "/=", "*=", "^=", "./=", ".*=", ".^=", "|=", "&=", "^^=", "__=", "~=", ":=")) >= 0))
            {
                if (location >= x - operator_length || location < 1 || IsWhiteSpace(s, location))
                    throw new MissingArgumentException(s.Substring(location, operator_length).ToString());

                s.open_close(0, location - 1);
                s.open_close(location + operator_length, x - 1);
                DivideAndRule(s, location);
                DivideAndRule(s + (location + operator_length), x - (location + operator_length));
            }
            else if ((s.HasGt || s.HasLess) && ((location = FindOperator(s, x, out operator_length, ScanDirection.Forward, null, "->", "<-")) >= 0))
            {
                if (location >= x - operator_length || location < 1)
                    throw new MissingArgumentException(s.Substring(location, operator_length).ToString());

                s.open_close(0, location - 1);
                s.open_close(location + operator_length, x - 1);
                DivideAndRule(s, location);
                DivideAndRule(s + (location + operator_length), x - (location + operator_length));
            }
            else if (s.HasQuestionmark && ((location = FindOperator(s, x, out operator_length, ScanDirection.Forward, (j) => { return (j == 0 || s[j - 1].ch != '?'); }, "?")) >= 0))
            {
                if (location >= x - operator_length || location < 1)
                    throw new MissingArgumentException(s.Substring(location, operator_length).ToString());

                // When no ':' follows, FindOperator returns -1, which makes location2 equal to
                // location and triggers the throw below.
                int location2 = location + 1 + FindOperator(s + (location + operator_length), x - (location + operator_length), out operator_length, ScanDirection.Forward, null, ":");
                if (location2 < location + 1)
                    throw new MissingArgumentException(s.Substring(location, operator_length).ToString() + " 'else' operator (:) missing!");

                s.open_close(0, location - 1);
                s.open_close(location + 1, location2 - 1);
                s.open_close(location2 + 1, x - 1);
                DivideAndRule(s, location);
                DivideAndRule(s + (location + 1), location2 - (location + 1));
                DivideAndRule(s + (location2 + 1), x - (location2 + 1));
            }
            else if (s.HasAndOr && ((location = FindOperator(s, x, out operator_length, ScanDirection.Forward, null, "|", "||")) >= 0))
            {
                if (location >= x - operator_length)
                    throw new MissingArgumentException(s.Substring(location, operator_length).ToString());
                if (location > 1)
                {
                    s.open_close(0, location - 1);
                    s.open_close(location + operator_length, x - 1);
                    DivideAndRule(s, location);
                }
                DivideAndRule(s + (location + operator_length), x - (location + operator_length));
            }
            else if (s.HasAndOr && ((location = FindOperator(s, x, out operator_length, ScanDirection.Forward, null, "&", "&&")) >= 0))
            {
                if (location >= x - operator_length)
                    throw new MissingArgumentException(s.Substring(location, operator_length).ToString());
                if (location > 1)
                {
                    s.open_close(0, location - 1);
                    s.open_close(location + operator_length, x - 1);
                    DivideAndRule(s, location);
                }
                DivideAndRule(s + (location + operator_length), x - (location + operator_length));
            }
            else if ((s.HasAndOr) && (s.HasGt || s.HasLess) && ((location = FindOperator(s, x, out operator_length, ScanDirection.Backward, null, "<|", "|>")) >= 0))
            {
                if (location >= x - operator_length)
                    throw new MissingArgumentException(s.Substring(location, operator_length).ToString());
                if (location > 1)
                {
                    s.open_close(0, location - 1);
                    s.open_close(location + operator_length, x - 1);
                    DivideAndRule(s, location);
                }
                DivideAndRule(s + (location + operator_length), x - (location + operator_length));
            }
            else if ((s.HasEqual || s.HasLess || s.HasGt) && ((location = FindOperator(s, x, out operator_length, ScanDirection.Forward, null, "<=", ">=", "==", "!=", "<", ">")) >= 0))
            {
                if (location >= x - operator_length || location < 1)
                    throw new MissingArgumentException(s.Substring(location, operator_length).ToString());

                s.open_close(0, location - 1);
                s.open_close(location + operator_length, x - 1);
                DivideAndRule(s, location);
                DivideAndRule(s + (location + operator_length), x - (location + operator_length));
            }
            else if (s.HasDot && ((location = FindOperator(s, x, out operator_length, ScanDirection.Forward, null, "...")) >= 0))
            {
                if (location > 0 && !IsWhiteSpace(s.Substring(0, location)))
                    throw new ParserException("Unexpected argument before '...'");

                s.open_close(location + operator_length, x - 1);
                DivideAndRule(s + (location + operator_length), x - (location + operator_length));
            }
            else if (s.HasDot && ((location = FindOperator(s, x, out operator_length, ScanDirection.Forward, null, "..")) >= 0))
            {
                if (location >= x - operator_length || location < 1)
                    throw new MissingArgumentException(s.Substring(location, operator_length).ToString());

                s.open_close(0, location - 1);
                s.open_close(location + operator_length, x - 1);
                DivideAndRule(s, location);
                DivideAndRule(s + (location + operator_length), x - (location + operator_length));
            }
            else if ((s.HasPlus || s.HasMinus) && ((location = FindOperator(s, x, out operator_length, ScanDirection.Backward, (j) => { return !IsWhiteSpace(s.Substring(0, j)) && "+|/!-*><&^=\\~.,".IndexOf(s[j - 1].ch) < 0 && !(Char.ToLower(s[j - 1].ch) == 'e' && (j > 1 && char.IsDigit(s[j - 2].ch))); }, "+", "-")) > 0))
            {
                if (location >= x - operator_length || location < 1)
                    throw new MissingArgumentException(s.Substring(location, operator_length).ToString());

                s.open_close(0, location - 1);
                s.open_close(location + 1, x - 1);
                DivideAndRule(s, location);
                DivideAndRule(s + (location + 1), x - (location + 1));
            }
            else if (s.HasMultiplyDiv && ((location = FindOperator(s, x, out operator_length, ScanDirection.Backward, null, "*", "/", "\\", ".*", "./")) >= 0))
            {
                if (location >= x - operator_length || location < 1)
                    throw new MissingArgumentException(s.Substring(location, operator_length).ToString());

                s.open_close(0, location - 1);
                s.open_close(location + operator_length, x - 1);
                DivideAndRule(s, location);
                DivideAndRule(s + (location + operator_length), x - (location + operator_length));
            }
            else if (s.HasColon && ((location = FindOperator(s, x, out operator_length, ScanDirection.Forward, (j) => { return !IsWhiteSpace(s.Substring(0, j)); }, ":")) > 0))
            {
                if (location >= x - operator_length)
                    throw new MissingArgumentException(s.Substring(location, operator_length).ToString());

                s.open_close(0, location - 1);
                DivideAndRule(s, location);
            }
            else if ((s.HasMinus || s.HasExclamationmark) && ((location = FindOperator(s, x, out operator_length, ScanDirection.Forward, null, "-", "!")) >= 0 && IsWhiteSpace(s, location)))
            {
                if (location >= x - operator_length)
                    throw new MissingArgumentException(s.Substring(location, operator_length).ToString());

                s.open_close(location + operator_length, x - 1);
                DivideAndRule(s + (location + operator_length), x - (location + operator_length));
            }
            else if (s.HasHat && ((location = FindOperator(s, x, out operator_length, ScanDirection.Forward, (j) => { return !IsWhiteSpace(s.Substring(0, j)); }, ".^", "^")) >= 0))
            {
                if (location >= x - operator_length || location < 1)
                    throw new MissingArgumentException(s.Substring(location, operator_length).ToString());

                s.open_close(0, location - 1);
                s.open_close(location + operator_length, x - 1);
                DivideAndRule(s, location);
                DivideAndRule(s + (location + operator_length), x - (location + operator_length));
            }
            else if (s.HasDot && ((location = FindOperator(s, x, out operator_length, ScanDirection.Backward, null, ".")) > 0 && location < s.Length - 1) && char.IsLetter(s[location + 1].ch))
            {
                if (location >= x - operator_length || location < 1)
                    throw new MissingArgumentException(s.Substring(location, operator_length).ToString());

                s.open_close(0, location - 1);
                s.open_close(location + operator_length, x - 1);
                DivideAndRule(s, location);
                DivideAndRule(s + (location + operator_length), x - (location + operator_length));
            }
            else
            {
                // No operator is left at this level, so the text is a name, a literal or a
                // bracketed form. Leading blanks are skipped by moving the view, so the indices
                // below are relative to the first non-blank character.
                while (0 < s.Length && char.IsWhiteSpace(s[0].ch))
                {
                    s += 1;
                    x--;
                }
                location = 0;
                // location stops at the first character that cannot belong to a name, usually an
                // opening bracket.
                while (location < s.Length && (char.IsLetterOrDigit(s[location].ch) || (char.IsWhiteSpace(s[location].ch) || "$@_.".IndexOf(s[location].ch) >= 0)))
                    location++;

                // Trailing blanks are left out of x, so a closing bracket at the end is the last
                // character considered.
                while (x > 1 && char.IsWhiteSpace(s[x - 1].ch))
                    x--;

                bool isTypeCheck;
                // "typename(" is treated both as a type query and as a one-argument call whose
                // contents are not split.
                bool isFunctionCall = (isTypeCheck = (s.Match(0, TypeNameKeyword) && s[TypeNameKeyword.Length].ch == '('));
                if (isTypeCheck)
                {
                    location = TypeNameKeyword.Length;
                    int loc = location + FindMatchingParenthesis(s + location, x - location);
                    // Marks the bracket after typename as a one-argument call, which Parse writes
                    // as "typename@1".
                    s.set_args(location, 2);
                    // When FindMatchingParenthesis reports a closer before the end of the range,
                    // two extra pairs of brackets enclose typename(...).
                    if (loc > location)
                    {
                        s.open_close(0, loc);
                        s.open_close(0, loc);
                    }
                }

                if (location < s.Length && (s[location].ch == '(' || s[location].ch == '[' || s[location].ch == '`' || s[location].ch == '{'))
                {
                    // loc is the closer that FindMatchingParenthesis reports. It equals location -
                    // 1 when the only group runs to the end of the range.
                    int loc = location + FindMatchingParenthesis(s + location, x - location);

                    char parenthesistype = s[location].ch;
                    // Something follows the bracket group, as in f(1)(2). The front part through
                    // the closer (f(1)), reaching back over any name before this view via
                    // TraceBack, is bracketed and split, and then the rest ((2)) is split.
                    if (loc > location && loc < x - 1)
                    {
                        loc++;
                        if (!isTypeCheck)
                        {
                            s.open_close(s.TraceBack(), loc - 1);
                            DivideAndRule(s, loc);
                        }
                        DivideAndRule(s + loc, x - loc);
                    }
                    else if (x >= location + 2)
                    {
                        s += (location + 1);
                        x -= (location + 2);
                        // An empty pair gives 0 arguments. The contents of typename count as 1
                        // without being split.
                        int num_args = x == 0 ? 0 : (isFunctionCall ? 1 : DivideAndRule(s, x));

                        if (parenthesistype == '(' || parenthesistype == '`' || parenthesistype == '[' || parenthesistype == '{')
                        {
                            if (parenthesistype == '(')
                            {
                                // A round bracket that holds one argument and stands at index 0 of
                                // the whole expression stays unmarked, as plain grouping. Other
                                // round brackets store count + 1, so f(a,b) stores 3.
                                if (num_args != 1 || location + s.Offset > 1)
                                    s.set_args(-1, num_args + 1);
                            }
                            else
                                s.set_args(-1, -1 - num_args);
                        }
                    }
                }
            }
            return argument_count;
        }

        /// <summary>
        /// Scans backward from last-1 while tracking the depth of the characters already passed. It
        /// returns the rightmost index p holding the closer for the bracket type of s[0], such that
        /// the non-empty text after p is balanced; "(a)(b)(c)" gives 5. For "(a)", whose closer is
        /// the final character, it returns -1. Quoted text is skipped, honouring backslash-escaped
        /// quotes, and an apostrophe counts as a closer only if the expression contains '`'.
        /// </summary>
        private static int FindMatchingParenthesis(ParserString s, int last)
        {
            int level = 0;
            bool within_quotes = false;
            char bracket;
            switch (s[0].ch)
            {
                case '(': bracket = ')'; break;
                case '[': bracket = ']'; break;
                case '`': bracket = '\''; break;
                case '{': bracket = '}'; break;
                default:
                    throw new ParserException("Error with matching parentheses");
            }
            for (int i = last - 1; i >= 0; i--)
            {
                switch (s[i].ch)
                {
                    case '\"':
                        if (i == 0 || s[i - 1].ch != '\\') within_quotes = !within_quotes;
                        break;
                    case ')':
                    case ']':
                    case '}':
                        if (!within_quotes) level--;
                        break;
                    case '\'':
                        if (!within_quotes && s.HasQuoteOpen) level--;
                        break;
                    case '(':
                    case '[':
                    case '`':
                    case '{':
                        if (!within_quotes) level++;
                        break;
                }
                if (i > 0)
                {
                    if (s[i - 1].ch == bracket && !within_quotes && level == 0)
                        return i - 1;
                }
            }
            return -1;
        }

        private static bool IsWhiteSpace(ParserString s)
        {
            return IsWhiteSpace(s, s.Length);
        }

        /// <summary>
        /// Checks only the first length characters, for example whether the text before an operator
        /// is blank. Zero length gives true.
        /// </summary>
        private static bool IsWhiteSpace(ParserString cArray, int length)
        {
            for (int i = 0; i < length; i++)
            {
                if (!char.IsWhiteSpace(cArray[i].ch))
                    return false;
            }
            return true;
        }
        #endregion de/composition and rule definition

        #region String Analysis

        /// <summary>
        /// Turns one token of the bracketed text into a Symbol. It tries, in order: decimal number,
        /// imaginary number, marker token, member reference, operator, string literal, name, and
        /// number with an h/o/b suffix; anything else throws ParserException. The order matters:
        /// "FFh" is taken as a name, so a hex literal must begin with a digit, as in "0FFh", which
        /// gives 255.
        /// </summary>
        private Symbol CreateSymbol(string text)
        {
            Symbol symbol;
            if (IsNumerical(text))
            {
                // Without '.' or an exponent, the text is parsed as int, and a value outside the
                // int range is parsed as double instead.
                int intValue;
                if (!text.Contains(".") && !text.Contains("e") && !text.Contains("E") && int.TryParse(text, numberStyles, formatProvider, out intValue))
                    symbol = new Symbol(intValue);
                else
                    symbol = new Symbol(double.Parse(text, numberStyles, formatProvider));
            }
            else if (IsImaginaryNumerical(text))
            {
                // Drops the trailing i or j and parses the imaginary part as float, so "2.5i"
                // gives Complex(0, 2.5).
                text = text.Substring(0, text.Length - 1);
                symbol = new Symbol(new Complex(0, float.Parse(text, numberStyles, formatProvider)));
            }
            else
            {
                string name;
                int args, operator_length;
                long value;
                bool isFunctionCall;
                ClassificationTypes classification;
                if (Classify(text, out name, out args, out classification))
                {
                    if (symbolCache != null)
                        name = symbolCache.GetCachedString(name);
                    switch (classification)
                    {
                        case ClassificationTypes.FunctionEval:
                            symbol = new Symbol(SymbolTypes.Function, name, args);
                            break;
                        case ClassificationTypes.FunctionEval2ndLevel:
                            // An "@@" marker without a name stores a null name.
                            symbol = new Symbol(SymbolTypes.Function2ndLevelEval, name == string.Empty ? null : name, args);
                            break;
                        case ClassificationTypes.ArrayIndexer:
                            symbol = new Symbol(SymbolTypes.ArrayIndexer, name, args);
                            break;
                        case ClassificationTypes.ArrayIndexer2ndLevel:
                            symbol = new Symbol(SymbolTypes.Array2ndLevelIndexer, name, args);
                            break;
                        case ClassificationTypes.CellArray:
                            symbol = new Symbol(SymbolTypes.CellArrayConstructor, name, args);
                            break;
                        default:
                            throw new ParserException("Parser error: syntax error in expression '{0}'", text);
                    }
                }
                // member referencer
                else if (IsMemberReferencer(text, out name, out args, out isFunctionCall))
                {
                    if (symbolCache != null)
                        name = symbolCache.GetCachedString(name);
                    symbol = new Symbol(isFunctionCall ? SymbolTypes.MemberFunction : SymbolTypes.MemberReference, name, args);
                }
                // operator
                else if (IsOperator(text.ToCharArray(), 0, out operator_length))
                {
                    int index = ExpressionCompiler.FindString(text, ExpressionCompiler.operatorList);
                    if (index < 0)
                        throw new ParserException("Operator undefined: '{0}'!", text);
                    symbol = new Symbol(SymbolTypes.Operator, (OperatorTypes)(byte)index, 0);
                }
                // string
                else if (text.StartsWith("\"") && text.EndsWith("\""))
                {
                    // Only the outer quotes are removed here; Parse has already collapsed doubled
                    // quotes.
                    symbol = new Symbol(SymbolTypes.String, text.Substring(1, text.Length - 2));
                }
                // name
                else if (IsVariableName(text, acceptInternalVars))
                {
                    if (symbolCache != null)
                        text = symbolCache.GetCachedString(text);
                    symbol = new Symbol(SymbolTypes.Variable, text);
                }
                // non-decimal base numbers
                else if (IsNonBase10Number(hexNumberRegex, 16, text, out value) || IsNonBase10Number(octNumberRegex, 8, text, out value) || IsNonBase10Number(binNumberRegex, 2, text, out value))
                {
                    // Values that fit in an int stay int; larger values become double.
                    if (value >= int.MinValue && value <= int.MaxValue)
                        symbol = new Symbol(SymbolTypes.Scalar, (int)value);
                    else
                        symbol = new Symbol(SymbolTypes.Scalar, Convert.ToDouble(value));
                }
                else
                    throw new ParserException("Parser error: syntax error in expression '{0}'", text);
            }
            return symbol;
        }

        /// <summary>
        /// Used when a name is followed by ':' and a type, as in x:int. The name must still match
        /// the name pattern, or ParserException is thrown.
        /// </summary>
        private Symbol CreateVariableDeclSymbol(string text, string typeName)
        {
            Symbol symbol;
            if (IsVariableName(text, acceptInternalVars))
            {
                symbol = new Symbol(SymbolTypes.VariableDecl, new VariableDeclaration(text, typeName));
            }
            else
                throw new ParserException("Parser error: syntax error in expression '{0}'", text);
            return symbol;
        }

        private Symbol CreateTypeCheckSymbol(string typeName)
        {
            return new Symbol(SymbolTypes.TypeCheck, new TypeCheck(typeName));
        }

        private static bool IsExpression(string text)
        {
            // A lone dot, the member-access operator, is not a call target. At an opening bracket
            // Parse then keeps it in the builder, so it joins the following name into a ".name"
            // token.
            if (text == ".")
                return false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if ((ch < '0' || ch > '9')
                    && (ch < 'A' || ch > 'Z')
                    && (ch < 'a' || ch > 'z')
                    && (ch > 128 || ch > 0xA5)
                    && (ch != '_' && ch != '.' && ch != '$' && ch != '@' && ch != '§'))
                    return false;
            }
            return true;
        }

        private static bool IsNumerical(string text)
        {
            return scientificNotationRegex.IsMatch(text);
        }

        private static bool IsNonBase10Number(Regex regex, int @base, string text, out long value)
        {
            Match match = regex.Match(text);
            if (!match.Success)
            {
                value = 0;
                return false;
            }
            // Group v holds only the digits, so a leading '-' is applied after the conversion.
            value = Convert.ToInt64(match.Groups["v"].Value, @base);
            if (text.StartsWith("-")) value = -value;
            return true;
        }

        private static bool IsImaginaryNumerical(string text)
        {
            // At least one numeric character must come before the i or j suffix, so "i" alone is
            // not imaginary.
            return (text.Length > 1
                && (text.EndsWith("i") || text.EndsWith("j"))
                && IsNumerical(text.Substring(0, text.Length - 1)));
        }

        /// <summary>
        /// Recognises ".name", ".name#n" and ".name@n". The marker forms supply the argument count,
        /// and '@' makes the symbol a member function. Other dotted marker kinds fall through to
        /// the plain-name pattern.
        /// </summary>
        private static bool IsMemberReferencer(string text, out string name, out int args, out bool isFunctionCall)
        {
            name = null;
            args = 0;
            isFunctionCall = false;
            if (!text.StartsWith("."))
                return false;
            ClassificationTypes classification;
            if (Classify(text.Substring(1), out name, out args, out classification))
            {
                if (classification == ClassificationTypes.ArrayIndexer || classification == ClassificationTypes.FunctionEval)
                {
                    isFunctionCall = (classification == ClassificationTypes.FunctionEval);
                    return true;
                }
            }
            name = text.Substring(1);
            Match match = memberReferencerRegex.Match(text);
            return match.Success;
        }

        /// <summary>
        /// Splits a marker token into name, kind and count: "f@2" gives f, FunctionEval and 2,
        /// while "##1" gives an empty name, ArrayIndexer2ndLevel and 1. Any other token returns
        /// false.
        /// </summary>
        private static bool Classify(string text, out string name, out int args, out ClassificationTypes classification)
        {
            Match match = multiRegex.Match(text);
            name = null;
            args = 0;
            classification = ClassificationTypes.Other;
            if (match.Success)
            {
                name = match.Groups["fn"].Value;
                args = int.Parse(match.Groups["a"].Value);
                switch (match.Groups["t"].Value)
                {
                    case "§": classification = ClassificationTypes.CellArray; break;
                    case "#": classification = ClassificationTypes.ArrayIndexer; break;
                    case "##": classification = ClassificationTypes.ArrayIndexer2ndLevel; break;
                    case "@": classification = ClassificationTypes.FunctionEval; break;
                    case "@@": classification = ClassificationTypes.FunctionEval2ndLevel; break;
                }
            }
            return match.Success;
        }

        public static bool IsVariableName(string text, bool acceptInternalVars)
        {
            return (acceptInternalVars ? internalVarsVariableRegex : variableRegex).IsMatch(text);
        }

        /// <summary>
        /// Reports whether an operator starts at buf[j] and how long it is: a run of characters
        /// from operators, plus special cases. '.' followed by a non-operator other than '(' is no
        /// operator, so decimal points stay in numbers, and ".*" counts both characters. A sign
        /// before a digit at the start of a token, or a '-' after a digit and 'e', belongs to the
        /// number. '_' counts only as "__=", while "where" and ":=" have fixed lengths.
        /// </summary>
        private bool IsOperator(char[] buf, int j, out int length)
        {
            length = 0;
            if (j == buf.Length)
                return false;
            int i;
            char lastch = buf[j];
            if (lastch == '.' && j < buf.Length - 1 && buf[j + 1] != '(')
            {
                if (operators.IndexOf(buf[j + 1]) < 0)
                    return false;
                length++;
                j++;
            }
            if (lastch == '-' || lastch == '+')
            {
                if (builder.Length == 0 && (j < buf.Length - 1 && char.IsDigit(buf[j + 1])))
                    return false;
            }
            if (lastch == '_')
            {
                if (j + 2 >= buf.Length || buf[j + 1] != '_' || buf[j + 2] != '=')
                    return false;
            }
            if (lastch == ':' && j < buf.Length - 1 && buf[j + 1] == '=')
            {
                length = 2;
                return true;
            }
            // A ':' right after ')' is a one-character operator.
            if (lastch == ':' && j > 0 && buf[j-1] == ')')
            {
                length = 1;
                return true;
            }
            if (lastch == 'w' && j < buf.Length - 4 && (new string(buf, j, 5) == "where"))
            {
                length = 5;
                return true;
            }
            if (lastch == '-' && j > 1 && (Char.ToLower(buf[j - 1]) == 'e' && char.IsDigit(buf[j - 2])))
                return false;
            for (i = j; i < buf.Length; i++)
            {
                if (operators.IndexOf(buf[i]) < 0)
                    return length > 0;
                length++;
            }
            return length > 0;
        }

        /// <summary>
        /// Runs two passes after Prescan and DivideAndRule. The first writes the expression with
        /// its marked brackets, markers and collapsed whitespace, so "f(x)+1" becomes
        /// "((f@1(x))+(1))". The second reads that text like a shunting-yard: names, numbers and
        /// strings go to symbols, while operators and call symbols go on a stack. Each closing
        /// bracket pops the stack down to the height recorded at its opening bracket, which gives x
        /// f 1 +.
        /// </summary>
        public void Parse(string expression)
        {
            ParserString expr = new ParserString(expression);
            StringBuilder writer = new StringBuilder();
            Stack<Symbol> operators = new Stack<Symbol>();
            // Holds the operator stack height at each open bracket level; its 256 entries bound
            // the nesting depth.
            int[] starting_level = new int[256];
            int bracket_nest = 0;
            int level = 0;
            // Counts the open '`' groups, so an apostrophe is read as a closer only while one is
            // open.
            int brace_level = 0;
            bool within_quotes = false;
            bool within_typename = false;
            Prescan(expr);
            DivideAndRule(expr, expr.Length);

            writer.Append('(');
            for (int j = 0; j < expr.Length; j++)
            {
                for (int i = 0; i < expr[j].open; i++)
                    writer.Append('(');

                // A stored call count is written as a marker after the preceding text and before
                // the bracket. It is "@@" when that character is ')', as for the second bracket of
                // f(1)(2). It is "@" after a name character, at index 0, or when the count is not
                // exactly one argument. A one-argument bracket after an operator gets no marker
                // and acts as grouping.
                if (expr[j].num_args > 0)
                {
                    if (writer.Length > expr[j].open)
                    {
                        // The character checked is the one before the '(' just written for this
                        // position.
                        char c = writer[writer.Length - expr[j].open - 1];
                        if (c == ')')
                            writer.Append("@@" + (expr[j].num_args - 1).ToString());
                        else if ((IsVarLetter(c) || (j == 0) || (expr[j].num_args != 2)))
                            writer.Append("@" + (expr[j].num_args - 1).ToString());
                    }
                }
                else if (expr[j].num_args < 0)
                {
                    if (writer.Length > expr[j].open && writer[writer.Length - expr[j].open - 1] == ')')
                        writer.Append("##" + (-1 - expr[j].num_args).ToString());
                    else if (expression[j] == '`' || expression[j] == '{')
                        writer.Append("§" + (-1 - expr[j].num_args).ToString());
                    else if (writer.Length > expr[j].open)
                        writer.Append("#" + (-1 - expr[j].num_args).ToString());
                }
                // Whitespace is copied only inside string literals. Elsewhere it is dropped,
                // except that one space is kept between two name characters, which the second pass
                // treats as a separator.
                if (expr[j].ch == '\"')
                    within_quotes = !within_quotes;
                if (!Char.IsWhiteSpace(expr[j].ch) || within_quotes)
                    writer.Append(expr[j].ch);
                else if (j > 0 && j < expression.Length - 1)
                {
                    if (IsVarLetter(expr[j - 1].ch))
                    {
                        int steps = 0;
                        // Skips the whole blank run, stopping at a blank that carries closing
                        // brackets so those are still written. steps = -1 leaves j on the last
                        // blank skipped, so the loop's j++ reaches the next character.
                        while (j < expr.Length && Char.IsWhiteSpace(expr[j].ch) && expr[j].close == 0)
                        {
                            steps = -1;
                            j++;
                        }
                        if (j < expr.Length && IsVarLetter(expr[j].ch))
                            writer.Append(' ');
                        j += steps;
                    }
                }

                for (int i = 0; i < expr[j].close; i++)
                    writer.Append(')');
            }
            writer.Append(')');
            
            char[] buf = writer.ToString().ToCharArray();
            if (verboseMode)
                Trace.WriteLine(new string(buf));


            // bQuote tracks string literals in the bracketed text. Inside a literal, characters go
            // to builder unchanged, except that a doubled quote is kept once, so the literal
            // "a""b" yields the string a"b.
            bool bQuote = false;
            char ch_lastch = '\0';
            for (int j = 0; j < buf.Length; j++)
            {
                char ch = buf[j];

                if (ch == '\"')
                    bQuote = !bQuote;

                if (bQuote || (ch == '"' && j < buf.Length - 1 && buf[j + 1] == '"'))
                {
                    if (ch != '\"' || ch_lastch != '\"')
                        builder.Append(ch);
                    ch_lastch = ch;
                    continue;
                }
                // After "typename(", the raw text up to the matching ')' becomes one TypeName
                // symbol, with bracket_nest counting nested round brackets. The typename call is
                // popped and not emitted, and this closing ')' does not lower level.
                if (within_typename)
                {
                    if (ch == '(')
                        bracket_nest++;
                    if (ch == ')')
                        bracket_nest--;
                    if (bracket_nest == 0)
                    {
                        within_typename = false;
                        Symbol symbol = new Symbol(SymbolTypes.TypeName, builder.ToString());
                        operators.Pop();
                        symbols.Add(symbol);
                        // When an indexer is now on top of the stack, the base for the level below
                        // is set one under the stack height, so the next closing bracket also pops
                        // that indexer.
                        if (operators.Count > 0 && operators.Peek().type == SymbolTypes.ArrayIndexer)
                            starting_level[level - 1] = Math.Max(0, operators.Count - 1);
                        builder.Length = 0;
                    }
                    else
                        builder.Append(ch);
                    continue;
                }
                ch_lastch = ch;
                // '`' and '´' act as round brackets here, and an apostrophe closes one while a '`'
                // group is open.
                if (ch == '`')
                {
                    brace_level++;
                    ch = '(';
                }
                else if (ch == '´' || (ch == '\'' && brace_level > 0))
                {
                    brace_level--;
                    ch = ')';
                }
                // A closing bracket ends the current token, then pops every operator pushed since
                // the matching opening bracket, from the top of the stack down.
                if (ch == ')' || ch == ']' || ch == '}')
                {
                    level--;
                    if (builder.Length > 0)
                    {
                        symbols.Add(CreateSymbol(builder.ToString()));
                        builder.Length = 0;
                    }
                    while (operators.Count > starting_level[level])
                    {
                        Symbol symbol = operators.Pop();
                        // OP_EXCHANGE takes two operands unless the symbol just emitted is a
                        // Function with an empty name, a bare bracket list such as (a,b) written
                        // as "@2". In that case the list symbol is removed and the operator
                        // becomes OP_COMPAREEXCHANGE with three operands.
                        if (symbol.IsOperator(OperatorTypes.OP_EXCHANGE))
                        {
                            if (symbols.Count == 0 || symbols.Last().type != SymbolTypes.Function || !string.IsNullOrEmpty((string)symbols.Last().value))
                                symbol.num_args = 2;
                            else
                            {
                                symbols.RemoveAt(symbols.Count - 1);
                                symbol.value = OperatorTypes.OP_COMPAREEXCHANGE;
                                symbol.num_args = 3;
                            }
                        }
                        symbols.Add(symbol);
                    }
                    continue;
                }

                switch (ch)
                {
                    // The closing quote completes the literal, which is emitted at once with its
                    // quotes.
                    case '"':
                        if (!bQuote)
                        {
                            builder.Append(ch);
                            symbols.Add(CreateSymbol(builder.ToString()));
                            builder.Length = 0;
                            continue;
                        }
                        break;
                    // A name directly before an opening bracket, including its marker such as f@1,
                    // becomes a call, indexer or cell-array symbol on the operator stack. The
                    // current stack height is recorded as this level's base.
                    case '(': case '[': case '{':
                        if (IsExpression(builder.ToString()) && builder.Length > 0)
                        {
                            operators.Push(CreateSymbol(builder.ToString()));
                            builder.Length = 0;
                        }
                        // A one-argument Function named typename on top of the stack switches to
                        // verbatim collection of the type text.
                        if (operators.Count > 0 && operators.Peek().num_args == 1 && operators.Peek().type == SymbolTypes.Function && (string)operators.Peek().value == TypeNameKeyword)
                        {
                            within_typename = true;
                            bracket_nest++;
                        }
                        starting_level[level++] = operators.Count;
                        continue;
                    // Separators only end the current token when it is non-empty; the bracketing
                    // already encodes the structure they stood for.
                    case ',':
                    case ' ':
                    case ';':
                        if (IsExpression(builder.ToString()) && builder.Length > 0)
                        {
                            symbols.Add(CreateSymbol(builder.ToString()));
                            builder.Length = 0;
                        }
                        continue;
                    case '\t':
                        continue;
                    // When the top operator is OP_LAZYEXPR_END, ':' ends the then-part: the
                    // operator is emitted, a new "?<" is output and ">?" is pushed again, so the
                    // else-part forms its own block. Otherwise, unless ":=" follows, the text up
                    // to the bracket closing the current group is taken as a type name.
                    case ':':
                        if (operators.Count > 1 && operators.Peek().IsOperator(OperatorTypes.OP_LAZYEXPR_END))
                        {
                            symbols.Add(operators.Pop());
                            symbols.Add(CreateSymbol("?<"));
                            operators.Push(CreateSymbol(">?"));
                        }
                        else if (j < buf.Length - 1 && buf[j + 1] != '=')
                        {
                            // The scan stops after the ')' or ']' that closes the current group.
                            // Moving back two leaves j before that bracket, so the loop's j++
                            // handles it as a normal close. For "((x):int)" the colon is at 4, the
                            // scan ends at 9, j becomes 7 and the type name is "int".
                            int brackets = 1;
                            int xj = j;
                            while (j < buf.Length && brackets > 0)
                            {
                                switch (buf[j])
                                {
                                    case '(':
                                    case '[':
                                        brackets++;
                                        j++;
                                        break;
                                    case ')':
                                    case ']':
                                        brackets--;
                                        j++;
                                        break;
                                    default:
                                        j++;
                                        break;
                                }
                            }
                            j -= 2;
                            string typeName = new string(buf.Subarray(xj + 1, j - xj));
                            // An empty type name falls back to operator handling of ':'.
                            if (string.IsNullOrEmpty(typeName))
                                break;
                            if (builder.Length > 0)
                            {
                                symbols.Add(CreateSymbol(builder.ToString()));
                                builder.Length = 0;
                            }
                            // A preceding Variable becomes a VariableDecl with this type;
                            // otherwise a TypeCheck symbol is emitted.
                            if (symbols.Count > 0 && symbols[symbols.Count - 1].type == SymbolTypes.Variable)
                            {
                                string varName = (string)symbols[symbols.Count - 1].value;
                                symbols.RemoveAt(symbols.Count - 1);
                                symbols.Add(CreateVariableDeclSymbol(varName, typeName));
                            }
                            else
                                symbols.Add(CreateTypeCheckSymbol(typeName));
                        }
                        else
                            break;
                        continue;
                }
                int operator_length;
                if (IsOperator(buf, j, out operator_length))
                {
                    string o = new string(buf, j, operator_length);
                    switch (o)
                    {
                        // For a lambda, the "->" symbol is inserted before its parameters by
                        // stepping back over the last symbols. If the last symbol is a Function,
                        // such as the list from (a,b), its count is used and it stays after the
                        // parameters. Spread and negate operators are stepped over without being
                        // counted. For x -> ..., the output [x] becomes [->, x].
                        case "->":
                            int k = symbols.Count - 1;
                            int num_args = 1;
                            if (symbols[k].type == SymbolTypes.Function && k > 0)
                                num_args = symbols[k--].num_args;
                            for (int i = 0; i < num_args; i++)
                            {
                                if (symbols[k].type == SymbolTypes.Operator && ((OperatorTypes)symbols[k].value == OperatorTypes.OP_SPREAD || (OperatorTypes)symbols[k].value == OperatorTypes.OP_NEGATE))
                                    i--;
                                k--;
                            }
                            k++;
                            symbols.Insert(k, CreateSymbol(o));
                            if (builder.Length > 0)
                            {
                                symbols.Add(CreateSymbol(builder.ToString()));
                                builder.Length = 0;
                            }
                            // "->|" is pushed and the level's entry in starting_level (level-1) is
                            // raised to the new stack height. The bracket closing this group then
                            // leaves "->|" on the stack, and it is popped later by a close with a
                            // lower base or by the final pop.
                            operators.Push(CreateSymbol("->|"));
                            starting_level[level - 1] = operators.Count;
                            break;
                        case ".":
                            builder.Append(".");
                            break;
                        // For ?, && and ||, a "?<" is output now, and the operator plus ">?" are
                        // pushed. When the right operand's group closes, ">?" comes out first and
                        // the operator after it, so the right operand sits between the two
                        // markers.
                        case "?":
                        case "&&":
                        case "||":
                            if (builder.Length > 0)
                            {
                                symbols.Add(CreateSymbol(builder.ToString()));
                                builder.Length = 0;
                            }
                            symbols.Add(CreateSymbol("?<"));
                            operators.Push(CreateSymbol(o));
                            operators.Push(CreateSymbol(">?"));
                            break;
                        // A pending token is emitted before the operator. An operator directly
                        // after an opening bracket has no left operand, so it is wrapped as `op´
                        // and looked up under that name; "(-(x))" pushes "`-´".
                        default:
                            if (builder.Length > 0)
                            {
                                symbols.Add(CreateSymbol(builder.ToString()));
                                builder.Length = 0;
                            }
                            else if (j > 0)
                            {
                                if (buf[j - 1] == '(' || buf[j - 1] == '[' || buf[j - 1] == '{' || buf[j - 1] == '`')
                                    o = string.Format("{0}{1}{2}", '`', o, '´');
                            }
                            operators.Push(CreateSymbol(o));
                            break;
                    }
                    // Skips the remaining characters of the operator.
                    j = j + operator_length - 1;
                }
                else
                {
                    builder.Append(ch);
                    continue;
                }
            }

            // The top operator still on the stack, such as a lambda's "->|", is emitted.
            if (operators.Count > 0)
                symbols.Add(operators.Pop());
            operators.Clear();

            PostProcessing();
        }

        /// <summary>
        /// Computes the scan steps between interesting characters and records which operator characters occur.
        /// </summary>
        private static void Prescan(ParserString s)
        {
            // whitesteps is the position of the last interesting character seen, or 0 before the
            // first.
            int i;
            int whitesteps = 0;
            ParserString.Chars chars = 0;

            for (i = 0; i < s.Length; i++)
            {
                char c = s[i].ch;
                // When an interesting character is reached at i, each position from the previous
                // one up to i-1 gets its distance to i. In "ab+c", positions 0 and 1 get 2 and 1,
                // and '+' later gets 2, its distance to the end.
                if (c < parser_interesting_chars.Length && parser_interesting_chars[(int)c])
                {
                    for (int j = whitesteps; j < i; j++)
                        s.set_step(j, i - j);
                    whitesteps = i;

                    switch (c)
                    {
                        case ',':
                            chars |= ParserString.Chars.Comma;
                            break;
                        case ':':
                            chars |= ParserString.Chars.Colon;
                            break;
                        case ';':
                            chars |= ParserString.Chars.Semicolon;
                            break;
                        case '=':
                            chars |= ParserString.Chars.Equal;
                            break;
                        case '>':
                            chars |= ParserString.Chars.Gt;
                            break;
                        case '<':
                            chars |= ParserString.Chars.Less;
                            break;
                        case '?':
                            chars |= ParserString.Chars.Questionmark;
                            break;
                        case '!':
                            chars |= ParserString.Chars.Exclamationmark;
                            break;
                        case '|':
                            chars |= ParserString.Chars.AndOr;
                            break;
                        case '&':
                            chars |= ParserString.Chars.AndOr;
                            break;
                        case '.':
                            chars |= ParserString.Chars.Dot;
                            break;
                        case '+':
                            chars |= ParserString.Chars.Plus;
                            break;
                        case '-':
                            chars |= ParserString.Chars.Minus;
                            break;
                        case '*':
                            chars |= ParserString.Chars.MultiplyDiv;
                            break;
                        case '/':
                            chars |= ParserString.Chars.MultiplyDiv;
                            break;
                        case '\\':
                            chars |= ParserString.Chars.MultiplyDiv;
                            break;
                        case '^':
                            chars |= ParserString.Chars.Hat;
                            break;
                        case 'w':
                            chars |= ParserString.Chars.W;
                            break;
                        case '`':
                            chars |= ParserString.Chars.QuoteOpen;
                            break;
                        case '´':
                            // The later scanners treat an apostrophe as the closer of '`', so '´'
                            // is rewritten to one; the new symbol starts with zero marks.
                            s[i] = new ParserSymbol() { ch = '\'' };
                            break;
                        case '{':
                            chars |= ParserString.Chars.BraceOpen;
                            break;
                    }
                }
            }
            // The tail after the last interesting character gets its distance to the end, so
            // FindOperator jumps past it in one step.
            for (i = whitesteps; i < s.Length; i++)
                s.set_step(i, s.Length - i);
            // Stored on the root view only; views that DivideAndRule creates afterwards copy it.
            s.hasChars = chars;
        }

        /// <summary>
        /// Runs the same two passes as Parse(string), and also returns the symbols as a
        /// PostFixExpression together with the source range each symbol came from. Positions in the
        /// bracketed buffer are mapped back to the source through expressionOffsets.
        /// </summary>
        public void Parse(string expression, out PostFixExpression postfixExpr, out Range[] charRanges)
        {
            ParserString expr = new ParserString(expression);
            StringBuilder writer = new StringBuilder();
            List<int> expressionOffsets = new List<int>();
            int expression_offset = 0;
            Stack<Symbol> operators = new Stack<Symbol>();
            int[] starting_level = new int[256];
            int bracket_nest = 0;
            int level = 0;
            int brace_level = 0;
            bool within_quotes = false;
            bool within_typename = false;
            Prescan(expr);
            DivideAndRule(expr, expr.Length);

            
            // Each character written records the source index being processed, including inserted
            // brackets and markers, so expressionOffsets[k] is the source position behind buffer
            // position k.
            AppendDelegate Append = (value) => 
            {
                writer.Append(value);
                for (int nz = 0; nz < value.Length; nz++)
                    expressionOffsets.Add(expression_offset);
            };

            Append("(");
            // The loop advances expression_offset itself, and the whitespace collapse below may
            // move it further.
            while (expression_offset < expr.Length)
            {
                for (int i = 0; i < expr[expression_offset].open; i++)
                    Append("(");

                if (expr[expression_offset].num_args > 0)
                {
                    if (writer.Length > expr[expression_offset].open)
                    {
                        char c = writer[writer.Length - expr[expression_offset].open - 1];
                        if (c == ')')
                            Append("@@" + (expr[expression_offset].num_args - 1).ToString());
                        else if ((IsVarLetter(c) || (expression_offset == 0) || (expr[expression_offset].num_args != 2)))
                            Append("@" + (expr[expression_offset].num_args - 1).ToString());
                    }
                }
                else if (expr[expression_offset].num_args < 0)
                {
                    if (writer.Length > expr[expression_offset].open && writer[writer.Length - expr[expression_offset].open - 1] == ')')
                        Append("##" + (-1 - expr[expression_offset].num_args).ToString());
                    else if (expression[expression_offset] == '`' || expression[expression_offset] == '{')
                        Append("§" + (-1 - expr[expression_offset].num_args).ToString());
                    else if (writer.Length > expr[expression_offset].open)
                        Append("#" + (-1 - expr[expression_offset].num_args).ToString());
                }
                if (expr[expression_offset].ch == '\"')
                    within_quotes = !within_quotes;
                if (!Char.IsWhiteSpace(expr[expression_offset].ch) || within_quotes)
                    Append(expr[expression_offset].ch.ToString());
                else if (expression_offset > 0 && expression_offset < expression.Length - 1)
                {
                    if (IsVarLetter(expr[expression_offset - 1].ch))
                    {
                        int steps = 0;
                        while (expression_offset < expr.Length && Char.IsWhiteSpace(expr[expression_offset].ch) && expr[expression_offset].close == 0)
                        {
                            steps = -1;
                            expression_offset++;
                        }
                        if (expression_offset < expr.Length)
                        {
                            if (IsVarLetter(expr[expression_offset].ch))
                                Append(" ");
                        }

                        expression_offset += steps;
                    }
                }

                for (int i = 0; i < expr[expression_offset].close; i++)
                    Append(")");

                expression_offset++;
            }
            Append(")");

            char[] buf = writer.ToString().ToCharArray();
            if (verboseMode)
                Trace.WriteLine(new string(buf));


            Dictionary<Symbol, Range> symbolRanges = new Dictionary<Symbol, Range>();
            // Creates the symbol for buffer positions start..end and records their source range,
            // keyed by the returned Symbol object.
            CreateSymbolDelegate CreateRangedSymbol = (string value, int start, int end) =>
            {
                Symbol symbol = CreateSymbol(value);
                symbolRanges[symbol] = new Range(expressionOffsets[start], expressionOffsets[end]);
                return symbol;
            };

            bool bQuote = false;
            int symbolStart = 0;
            char ch_lastch = '\0';
            for (int j = 0; j < buf.Length; j++)
            {
                char ch = buf[j];

                if (ch == '\"')
                    bQuote = !bQuote;

                // symbolStart is the buffer position where the current token began.
                if (builder.Length == 0)
                    symbolStart = j;

                if (bQuote || (ch == '"' && j < buf.Length - 1 && buf[j + 1] == '"'))
                {
                    if (ch != '\"' || ch_lastch != '\"')
                        builder.Append(ch);
                    ch_lastch = ch;
                    continue;
                }

                if (within_typename)
                {
                    if (ch == '(')
                        bracket_nest++;
                    if (ch == ')')
                        bracket_nest--;
                    if (bracket_nest == 0)
                    {
                        within_typename = false;
                        Symbol symbol = new Symbol(SymbolTypes.TypeName, builder.ToString());
                        operators.Pop();
                        symbols.Add(symbol);
                        // The TypeName range runs from where the collected text began to the
                        // closing bracket.
                        symbolRanges[symbol] = new Range(expressionOffsets[symbolStart], expressionOffsets[j]);
                        if (operators.Count > 0 && operators.Peek().type == SymbolTypes.ArrayIndexer)
                            starting_level[level - 1] = Math.Max(0, operators.Count - 1);
                        builder.Length = 0;
                    }
                    else
                        builder.Append(ch);
                    continue;
                }
                ch_lastch = ch;
                if (ch == '`')
                {
                    brace_level++;
                    ch = '(';
                }
                else if (ch == '´' || (ch == '\'' && brace_level > 0))
                {
                    brace_level--;
                    ch = ')';
                }
                if (ch == ')' || ch == ']' || ch == '}')
                {
                    level--;
                    if (builder.Length > 0)
                    {
                        // The token ends just before the bracket, so its range ends at j - 1.
                        symbols.Add(CreateRangedSymbol(builder.ToString(), symbolStart, j - 1));
                        builder.Length = 0;
                    }
                    while (operators.Count > starting_level[level])
                    {
                        Symbol symbol = operators.Pop();
                        if (symbol.IsOperator(OperatorTypes.OP_EXCHANGE))
                        {
                            if (symbols.Count == 0 || symbols.Last().type != SymbolTypes.Function || !string.IsNullOrEmpty((string)symbols.Last().value))
                                symbol.num_args = 2;
                            else
                            {
                                symbols.RemoveAt(symbols.Count - 1);
                                symbol.value = OperatorTypes.OP_COMPAREEXCHANGE;
                                symbol.num_args = 3;
                            }
                        }
                        symbols.Add(symbol);
                    }
                    continue;
                }

                switch (ch)
                {
                    case '(': case '[': case '{':
                        if (IsExpression(builder.ToString()) && builder.Length > 0)
                        {
                            operators.Push(CreateRangedSymbol(builder.ToString(), symbolStart, j - 1));
                            builder.Length = 0;
                        }
                        if (operators.Count > 0 && operators.Peek().num_args == 1 && operators.Peek().type == SymbolTypes.Function && (string)operators.Peek().value == TypeNameKeyword)
                        {
                            within_typename = true;
                            bracket_nest++;
                        }
                        starting_level[level++] = operators.Count;
                        continue;
                    case ',':
                    case ' ':
                    case ';':
                        if (IsExpression(builder.ToString()) && builder.Length > 0)
                        {
                            symbols.Add(CreateRangedSymbol(builder.ToString(), symbolStart, j - 1));
                            builder.Length = 0;
                        }
                        continue;
                    case '\t':
                        continue;
                    case ':':
                        if (operators.Count > 1 && operators.Peek().IsOperator(OperatorTypes.OP_LAZYEXPR_END))
                        {
                            symbols.Add(operators.Pop());
                            symbols.Add(CreateRangedSymbol("?<", symbolStart, j - 1));
                            operators.Push(CreateRangedSymbol(">?", symbolStart, j - 1));
                        }
                        else if (j < buf.Length - 1 && buf[j + 1] != '=')
                        {
                            int brackets = 1;
                            int xj = j;
                            while (j < buf.Length && brackets > 0)
                            {
                                switch (buf[j])
                                {
                                    case '(':
                                    case '[':
                                        brackets++;
                                        j++;
                                        break;
                                    case ')':
                                    case ']':
                                        brackets--;
                                        j++;
                                        break;
                                    default:
                                        j++;
                                        break;
                                }
                            }
                            j -= 2;
                            string typeName = new string(buf.Subarray(xj + 1, j - xj));
                            if (string.IsNullOrEmpty(typeName))
                                break;
                            if (builder.Length > 0)
                            {
                                symbols.Add(CreateSymbol(builder.ToString()));
                                builder.Length = 0;
                            }
                            if (symbols.Count > 0 && symbols.Last().type == SymbolTypes.Variable)
                            {
                                Symbol prev = symbols[symbols.Count - 1];
                                string varName = (string)prev.value;
                                symbols.RemoveAt(symbols.Count - 1);
                                // The declaration's range runs from the start of the variable to
                                // the last character of the type name.
                                Range varRange = symbolRanges[prev];
                                Symbol symbol = CreateVariableDeclSymbol(varName, typeName);
                                symbols.Add(symbol);
                                symbolRanges[symbol] = new Range(varRange.Start, expressionOffsets[j]);
                            }
                            else
                                symbols.Add(CreateTypeCheckSymbol(typeName));
                        }
                        else
                            break;
                        continue;
                }
                int operator_length;
                if (IsOperator(buf, j, out operator_length))
                {
                    string o = new string(buf, j, operator_length);
                    switch (o)
                    {
                        case "->":
                            int k = symbols.Count - 1;
                            int num_args = 1;
                            if (symbols[k].type == SymbolTypes.Function && k > 0)
                                num_args = symbols[k--].num_args;
                            for (int i = 0; i < num_args; i++)
                            {
                                if (symbols[k].type == SymbolTypes.Operator && ((OperatorTypes)symbols[k].value == OperatorTypes.OP_SPREAD || (OperatorTypes)symbols[k].value == OperatorTypes.OP_NEGATE))
                                    i--;
                                k--;
                            }
                            k++;
                            symbols.Insert(k, CreateRangedSymbol(o, symbolStart, j));
                            if (builder.Length > 0)
                            {
                                symbols.Add(CreateRangedSymbol(builder.ToString(), symbolStart, j));
                                builder.Length = 0;
                            }
                            operators.Push(CreateRangedSymbol("->|", symbolStart, j + operator_length - 1));
                            starting_level[level - 1] = operators.Count;
                            break;
                        case ".":
                            builder.Append(".");
                            break;
                        case "?":
                        case "&&":
                        case "||":
                            if (builder.Length > 0)
                            {
                                symbols.Add(CreateRangedSymbol(builder.ToString(), symbolStart, j));
                                builder.Length = 0;
                            }
                            symbols.Add(CreateRangedSymbol("?<", symbolStart, j));
                            operators.Push(CreateRangedSymbol(o, symbolStart, j));
                            operators.Push(CreateRangedSymbol(">?", symbolStart, j));
                            break;
                        default:
                            if (builder.Length > 0)
                            {
                                symbols.Add(CreateRangedSymbol(builder.ToString(), symbolStart, j));
                                builder.Length = 0;
                            }
                            else if (j > 0)
                            {
                                if (buf[j - 1] == '(' || buf[j - 1] == '[' || buf[j - 1] == '{' || buf[j - 1] == '`')
                                    o = string.Format("{0}{1}{2}", '`', o, '´');
                            }
                            operators.Push(CreateRangedSymbol(o, symbolStart, j + operator_length - 1));
                            break;
                    }
                    j = j + operator_length - 1;
                }
                else
                {
                    builder.Append(ch);
                    continue;
                }
            }

            if (operators.Count > 0)
                symbols.Add(operators.Pop());
            operators.Clear();

            PostProcessing();

            // charRanges[i] belongs to postfixExpr.symbols[i]. TryGetValue leaves a default Range
            // for symbols that have no recorded range, such as those from CreateTypeCheckSymbol.
            postfixExpr = new PostFixExpression(symbols.ToArray());
            charRanges = new Range[postfixExpr.symbols.Length];
            for (int i = 0; i < postfixExpr.symbols.Length; i++)
                symbolRanges.TryGetValue(postfixExpr.symbols[i], out charRanges[i]);
        }

        private static bool IsVarLetter(char p)
        {
            return char.IsLetterOrDigit(p) || p == '_';
        }
        

        #endregion String Analysis

        #region PostFix Support
        /// <summary>
        /// Given the index i of an OP_LAMBDADEFSTART, finds the matching OP_LAMBDADEFEND
        /// (end_marker), the first body symbol (marker) and the parameter count. The parameter list
        /// is a Function whose count equals the number of symbols between i and it, excluding
        /// spreads; [START, a, b, F(2), body..., END] gives num_args 2 and marker i+4. Without such
        /// a Function, marker is i+2 and num_args is 1.
        /// </summary>
        public static void ExtractLambdaExpressionEndMarker(PostFixExpression expression, int i, out int marker, out int end_marker, out int num_args)
        {
            marker = i + 2;
            num_args = -1;
            int parenthesisNest = 1, num_spreads = 1;
            int j;
            for (j = i + 1; j < expression.symbols.Length && parenthesisNest > 0; j++)
            {
                Symbol symbol = expression.symbols[j];
                if (symbol.type == SymbolTypes.Operator)
                {
                    if ((OperatorTypes)symbol.value == OperatorTypes.OP_LAMBDADEFEND)
                        parenthesisNest--;
                    if ((OperatorTypes)symbol.value == OperatorTypes.OP_LAMBDADEFSTART)
                        parenthesisNest++;
                    // A spread seen before the parameter list moves the body start past it and is
                    // excluded from the count.
                    if ((OperatorTypes)symbol.value == OperatorTypes.OP_SPREAD && num_args == -1)
                    {
                        marker = j + 1;
                        num_spreads++;
                    }
                }
                else if (symbol.type == SymbolTypes.Function && symbol.num_args == j - i - num_spreads)
                {
                    num_args = symbol.num_args;
                    marker = j + 1;
                }
            }
            // The loop stops one past the matching end symbol.
            end_marker = j - 1;
            if (num_args == -1)
                num_args = 1;
        }

        /// <summary>
        /// Finds the OP_LAZYEXPR_END that matches the OP_LAZYEXPR_START at i, counting nested
        /// pairs. end_marker is its index, or the last index if no end matches.
        /// </summary>
        public static void ExtractLazyExprEndMarker(PostFixExpression expression, int i, out int end_marker)
        {
            int parenthesisNest = 1;
            for (i++; i < expression.symbols.Length && parenthesisNest > 0; i++)
            {
                Symbol symbol = expression.symbols[i];
                if (symbol.type == SymbolTypes.Operator)
                {
                    if ((OperatorTypes)symbol.value == OperatorTypes.OP_LAZYEXPR_END)
                        parenthesisNest--;
                    if ((OperatorTypes)symbol.value == OperatorTypes.OP_LAZYEXPR_START)
                        parenthesisNest++;
                }
            }
            end_marker = i - 1;
        }

        // additional stuff to be done after parsing
        private void PostProcessing()
        {
            for (int i = 0; i < symbols.Count; i++)
            {
                Symbol symbol = symbols[i];
                if (symbol.type != SymbolTypes.Operator)
                    continue;
                OperatorTypes op = (OperatorTypes)symbol.value;
                switch (op)
                {
                    // Two adjacent OP_DOTDOT operators become one OP_DOTDOTDOT; the new value is
                    // written back at the end of the loop.
                    case OperatorTypes.OP_DOTDOT:
                        if (i < symbols.Count - 1 && symbols[i + 1].IsOperator(OperatorTypes.OP_DOTDOT))
                        {
                            symbols.RemoveAt(i + 1);
                            op = OperatorTypes.OP_DOTDOTDOT;
                        }
                        break;
                    // A negation directly after a numeric literal is folded into it, so 5 NEGATE
                    // becomes -5. i steps back so that the loop resumes at the symbol that
                    // followed.
                    case OperatorTypes.OP_NEGATE:
                        if (i > 0 && symbols[i - 1].type == SymbolTypes.Scalar)
                        {
                            if (symbols[i - 1].value is int)
                                symbols[i - 1].value = -(int)symbols[i - 1].value;
                            else
                                symbols[i - 1].value = -(double)symbols[i - 1].value;
                            symbols.RemoveAt(i--);
                            continue;
                        }
                        break;
                }
                symbols[i].value = op;
            }

            // Assignment targets are examined only when some assignment operator is present.
            if (symbols.Any(symbol => symbol.IsAssignmentOperator()))
                HandleReferencerAssignments(0, symbols.Count);
        }

        /// <summary>
        /// Simulates the evaluation stack over symbols[startIndex..endIndex): each symbol removes
        /// its operand count from eval and adds itself. When an assignment has an unnamed
        /// ArrayIndexer, such as [a,b], as its left operand, that symbol becomes a Referencer and
        /// the scan of this range stops. Lambda bodies and lazy blocks are handled by recursion on
        /// their inner ranges and then stand as one entry.
        /// </summary>
        private void HandleReferencerAssignments(int startIndex, int endIndex)
        {
            int num_operands;
            List<Symbol> eval = new List<Symbol>();
            for (int i = startIndex; i < endIndex; i++)
            {
                Symbol symbol = symbols[i];
                if (symbol.IsAssignmentOperator() &&
                    eval[eval.Count - 2].type == SymbolTypes.ArrayIndexer && ((string)eval[eval.Count - 2].value).Length == 0)
                {
                    // eval holds the same Symbol objects as symbols, so retyping here changes the
                    // output list.
                    eval[eval.Count - 2].type = SymbolTypes.Referencer;
                    break;
                }

                if (symbol.IsOperator(OperatorTypes.OP_LAMBDADEFSTART))
                {
                    int marker, end_marker;
                    PostFixExpressionParser.ExtractLambdaExpressionEndMarker(new PostFixExpression(symbols.ToArray()), i, out marker, out end_marker, out num_operands);
                    HandleReferencerAssignments(marker, end_marker);
                    i = end_marker;
                    num_operands = 0;
                }
                else if (symbol.IsOperator(OperatorTypes.OP_LAZYEXPR_START))
                {
                    int end_marker;
                    PostFixExpressionParser.ExtractLazyExprEndMarker(new PostFixExpression(symbols.ToArray()), i, out end_marker);
                    HandleReferencerAssignments(i + 1, end_marker);
                    i = end_marker;
                    num_operands = 0;
                }
                else
                    num_operands = symbol.type == SymbolTypes.Operator ? PostFixExpression.GetNumOperands((OperatorTypes)symbol.value) : ((symbol.type == SymbolTypes.Array2ndLevelIndexer || symbol.type == SymbolTypes.Function2ndLevelEval || symbol.type == SymbolTypes.MemberReference || symbol.type == SymbolTypes.MemberFunction) ? symbol.num_args + 1 : symbol.num_args);

                eval.RemoveRange(eval.Count - num_operands, num_operands);
                eval.Add(symbol);
            }
        }
        #endregion

        #region Debugging Help
        /// <summary>
        /// Lists the symbols separated by spaces, with a trailing space.
        /// </summary>
        public override string ToString()
        {
            StringBuilder str = new StringBuilder();
            foreach (Symbol symbol in symbols)
            {
                str.Append(symbol.ToString());
                str.Append(" ");
            }
            return str.ToString();
        }
        #endregion Debugging Help
    }
}
