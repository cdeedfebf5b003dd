/*
 * Builds CUDA source text as a tree of objects rather than as strings. An expression is a format
 * string with numbered placeholders such as "{0}", each filled by rendering a child expression.
 * Statements wrap expressions and add the trailing semicolon when rendered with ToString. Variable
 * objects are shared by reference across the tree. Substitute swaps every reference to a given
 * Variable for another expression, EnumVariables lists the variables an expression reads, and Nop
 * blanks a statement so it renders as empty text.
 */
using Quasar.Compiler;
using Quasar.Computations.Math;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Quasar.TypeSystem;

namespace Quasar.Compiler.Backends.CUDA
{
    /// <summary>
    /// Code generator that produces CUDA kernel function code.
    /// </summary>
    public partial class CuKernelFunctionGen : IKernelFunctionGenerator, IDisposable
    {

        #region Expression
        /// <summary>
        /// Expression (highest level)
        /// </summary>
        protected abstract class Expression
        {
            /// <summary>
            /// Appends this expression's generated source text to sb without clearing it, so nested
            /// expressions render by calling Format on their children into the same builder.
            /// </summary>
            public abstract void Format(StringBuilder sb);

            /// <summary>
            /// Replaces references to var with value inside this expression and returns how many
            /// were replaced; 0 means nothing changed.
            /// </summary>
            public abstract int Substitute(Variable var, Expression value);
            /// <summary>
            /// Lists the variables referenced inside this expression; a variable may be listed more
            /// than once.
            /// </summary>
            public abstract IEnumerable<Variable> EnumVariables();
            public abstract bool HasNoSideEffects();
            /// <summary>
            /// DisableSubstitution reports whether the expression is marked as not to be
            /// substituted. SetDisableSubstitution returns true only when the mark could be stored;
            /// only ParametricExpression stores it.
            /// </summary>
            public abstract bool DisableSubstitution();
            public abstract bool SetDisableSubstitution();
            /// <summary>
            /// These conversions let a Variable, int, string or ExpressionBuilder be passed
            /// wherever an Expression argument is expected, for example as the params arguments of
            /// ParametricExpression.
            /// </summary>
            public static implicit operator Expression(Variable var)
            {
                return new VariableRefExpression(var);
            }
            public static implicit operator Expression(int value)
            {
                return new ConstantExpr<int>(value);
            }
            /// <summary>
            /// A string becomes a constant that Format writes out verbatim, so it is raw source
            /// text, not a quoted literal.
            /// </summary>
            public static implicit operator Expression(string value)
            {
                return new ConstantExpr<string>(value);
            }
            public static implicit operator Expression(ExpressionBuilder builder)
            {
                return builder.ToExpression();
            }
            /// <summary>
            /// Renders through Format, so debugging output matches the generated code exactly.
            /// </summary>
            public override string ToString()
            {
                StringBuilder str = new StringBuilder();
                this.Format(str);
                return str.ToString();
            }
        }
        /// <summary>
        /// Substitutable
        /// </summary>
        protected class VariableRefExpression : Expression
        {
            /// <summary>
            /// Matched by object identity, not by name, in every Substitute method here.
            /// </summary>
            public readonly Variable variable;
            public VariableRefExpression(Variable variable)
            {
                this.variable = variable;
            }
            public override void Format(StringBuilder sb)
            {
                sb.Append(variable.name);
            }
            /// <summary>
            /// A reference cannot replace itself, so it reports 0; the containing
            /// ParametricExpression or statement checks for a direct reference and swaps it out.
            /// </summary>
            public override int Substitute(Variable var, Expression value)
            {
                return 0;
            }
            public override IEnumerable<Variable> EnumVariables()
            {
                yield return variable;
            }
            public override bool HasNoSideEffects()
            {
                return true;
            }
            public override bool DisableSubstitution()
            {
                return false;
            }
            public override bool SetDisableSubstitution()
            {
                return false;
            }
        }
        /// <summary>
        /// This is necessary for operators like atomicAdd
        /// </summary>
        protected class AtomicOperationStatement : Statement
        {
            /// <summary>
            /// The written variable is kept apart from the expression, so Substitute never replaces
            /// it; the target appears in the output only if the format arguments contain it.
            /// </summary>
            public readonly Variable target;
            public ParametricExpression value;
            public AtomicOperationStatement(Variable target, string format, params Expression[] value)
            {
                this.target = target;
                this.value = new ParametricExpression(format, value);
            }
            /// <summary>
            /// Only the formatted expression and a semicolon are emitted, for example
            /// "atomicAdd(&amp;{0}, {1})" with x and y gives "atomicAdd(&amp;x, y);".
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                this.value.Format(sb);
                sb.Append(";");
                return sb.ToString();
            }
            public override int Substitute(Variable var, Expression value)
            {
                return this.value.Substitute(var, value);
            }
            /// <summary>
            /// The target comes first and may appear again if the expression also references it.
            /// </summary>
            public override IEnumerable<Variable> EnumVariables()
            {
                yield return target;
                foreach (Variable child in value.EnumVariables())
                    yield return child;
            }
        }
        /// <summary>
        /// This special control operation is needed to set initial values of structures correctly,
        /// and it should be avoided whenever possible.
        /// </summary>
        protected class StructOperationStatement : Statement
        {
            /// <summary>
            /// Target of the struct operation; like the atomic case, it is not rewritten by
            /// Substitute.
            /// </summary>
            public readonly Variable target;
            public Expression value;
            public StructOperationStatement(Variable target, Expression expr)
            {
                this.target = target;
                this.value = expr;
            }
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                value.Format(sb);
                sb.Append(";");
                return sb.ToString();
            }
            public override int Substitute(Variable var, Expression value)
            {
                return this.value.Substitute(var, value);
            }
            public override IEnumerable<Variable> EnumVariables()
            {
                yield return target;
                foreach (Variable child in value.EnumVariables())
                {
                    // Unlike the atomic statement, references to the target inside the expression
                    // are skipped, so the target is listed exactly once.
                    if (!object.ReferenceEquals(child, target))
                        yield return child;
                }
            }
        }
        /// <summary>
        /// Constant data
        /// </summary>
        protected class ConstantExpr<T> : Expression
        {
            protected T value;
            public ConstantExpr(T value)
            {
                this.value = value;
            }
            public override void Format(StringBuilder sb)
            {
                // Output is whatever the value's ToString gives, so 5 renders as "5" and a string
                // renders unchanged.
                sb.Append(this.value.ToString());
            }
            public override int Substitute(Variable var, Expression value) { return 0; }
            public override bool DisableSubstitution() { return false; }
            public override bool SetDisableSubstitution() { return false; }
            public override IEnumerable<Variable> EnumVariables()
            {
                return Enumerable.Empty<Variable>();
            }
            public override bool HasNoSideEffects()
            {
                return true;
            }
        }
        /// <summary>
        /// Comma or other late evaluated data (rarely used)
        /// </summary>
        /// <example>
        /// (__VAR0) = funcname({COMMA})
        /// </example>
        protected class LateBindingExpr : Expression
        {
            /// <summary>
            /// The text is computed only when first formatted, which lets it depend on state
            /// settled after the tree is built; Lazy caches it for later calls.
            /// </summary>
            protected Lazy<string> value;
            protected bool comma;
            public LateBindingExpr(Lazy<string> value, bool comma = false)
            {
                this.value = value;
                this.comma = comma;
            }
            public override void Format(StringBuilder sb)
            {
                string _val = this.value.Value;
                // The ", " separator is added only for non-empty text, so an empty argument list
                // produces "funcname()" instead of a trailing comma.
                if (comma && _val.Length > 0) sb.Append(", ");
                sb.Append(_val);
            }
            public override bool DisableSubstitution() { return false; }
            public override bool SetDisableSubstitution() { return false; }
            public override int Substitute(Variable var, Expression value) { return 0; }
            public override IEnumerable<Variable> EnumVariables()
            {
                yield break;
            }
            public override bool HasNoSideEffects()
            {
                // Reports side effects because the late-bound text is opaque to analysis.
                return false;
            }
        }
        /// <summary>
        /// Parametric expression (basic building block)
        /// </summary>
        /// <example>
        /// ({0} {1} {2})
        /// </example>
        protected class ParametricExpression : Expression
        {
            /// <summary>
            /// Placeholder numbers in formatString index into this array; a number may appear
            /// several times or out of order.
            /// </summary>
            protected Expression[] children;
            protected string formatString;
            protected ExpressionFlags flags;
            public ParametricExpression(string formatString, params Expression[] args)
            {
                this.formatString = formatString;
                this.children = args;
            }
            public ParametricExpression(string formatString, ExpressionFlags flags, params Expression[] args)
            {
                this.formatString = formatString;
                this.children = args;
                this.flags = flags;
            }
            public Expression[] Children { get { return children; } }
            public string FormatString { get { return formatString; } }
            public ExpressionFlags Flags { get { return flags; } }
            /// <summary>
            /// Matches only the digits between "{" and "}", so the braces themselves are skipped by
            /// the index arithmetic in Format; other braces, such as "{" opening a block, pass
            /// through unchanged.
            /// </summary>
            protected static Regex replacementRegex = new Regex(@"(?<=\{)\d+(?=\})", RegexOptions.Compiled);
            public override void Format(StringBuilder sb)
            {
                // Copies the literal text between placeholders and renders children in their
                // place. For "({0} + {1})" with children a and b, the first match sits at index 2,
                // so substring(0, 1) gives "("; after a, lastStart is 4. The second match at 8
                // gives " + ", then b, and lastStart is 10. The tail ")" yields "(a + b)".
                MatchCollection m = replacementRegex.Matches(formatString);
                int lastStart = 0;
                for (int i = 0, cnt = m.Count; i < cnt; ++i)
                {
                    // The -1 excludes the opening brace before the digits; the +1 on lastStart
                    // steps over the closing brace.
                    sb.Append(formatString.Substring(lastStart, m[i].Index - lastStart - 1));
                    int num = int.Parse(m[i].Groups[0].Value);
                    children[num].Format(sb);
                    lastStart = m[i].Index + m[i].Length + 1;
                }
                sb.Append(formatString.Substring(lastStart, formatString.Length - lastStart));
            }
            /// <summary>
            /// Direct references to var are replaced in place, and other children are searched
            /// recursively. The same value instance is inserted at every matching position, so
            /// value ends up shared by all of them.
            /// </summary>
            public override int Substitute(Variable var, Expression value)
            {
                int num = 0;
                for (int i = 0; i < this.children.Length; ++i)
                {
                    VariableRefExpression vref = children[i] as VariableRefExpression;
                    if (vref != null && object.ReferenceEquals(vref.variable, var))
                    {
                        children[i] = value;
                        ++num;
                    }
                    else
                        num += children[i].Substitute(var, value);
                }
                return num;
            }
            /// <summary>
            /// Walks the tree breadth-first with a queue and descends only into
            /// ParametricExpression children. References are yielded; constants and late-bound text
            /// contribute nothing.
            /// </summary>
            public override IEnumerable<Variable> EnumVariables()
            {
                Queue<Expression> exprsLeft = new Queue<Expression>(children);
                while (exprsLeft.Count > 0)
                {
                    Expression expr = exprsLeft.Dequeue();
                    VariableRefExpression varrefExpr = expr as CuKernelFunctionGen.VariableRefExpression;
                    if (varrefExpr != null)
                        yield return varrefExpr.variable;
                    else if (expr is ParametricExpression)
                        foreach (Expression child in ((ParametricExpression)expr).children)
                            exprsLeft.Enqueue(child);
                }
            }
            public override bool HasNoSideEffects()
            {
                // Decided only by the stored flag; the children are not consulted, so a flag set
                // by the creator is taken at its word.
                return ((this.flags & ExpressionFlags.HasNoSideEffects) > 0);
            }
            public override bool DisableSubstitution()
            {
                return ((this.flags & ExpressionFlags.DisableSubstitution) > 0);
            }
            public bool HasSuppressCppWorkaround()
            {
                return ((this.flags & ExpressionFlags.SuppressCppWorkaround) > 0);
            }
            public override bool SetDisableSubstitution()
            {
                // Setting the flag mutates this instance, so every holder of a shared reference
                // sees it.
                flags |= ExpressionFlags.DisableSubstitution;
                return true;
            }
        }
        /// <summary>
        /// Access of struct field.
        /// Safe for substitution.
        /// </summary>
        protected class StructFieldExpr : ParametricExpression
        {
            /// <summary>
            /// Struct field access is created with the no-side-effects and suppress-workaround
            /// flags already set.
            /// </summary>
            public StructFieldExpr(string formatString, params Expression[] args)
                : base(formatString, CuKernelFunctionGen.ExpressionFlags.SuppressCppWorkaround | CuKernelFunctionGen.ExpressionFlags.HasNoSideEffects, args) { }
        }
        /// <summary>
        /// Redundant expression. Generated only if different from base sequence.
        /// </summary>
        protected class CollapsableExpr : ParametricExpression
        {
            public CollapsableExpr(string formatString, params Expression[] args) : base(formatString, args) { }
            /// <summary>
            /// The expression is emitted only if it differs from the format with every placeholder
            /// empty. For "[{0}]" with a child that renders as "", both give "[]", so nothing is
            /// written.
            /// </summary>
            public override void Format(StringBuilder sb)
            {
                StringBuilder sb2 = new StringBuilder();
                base.Format(sb2);
                // The comparison string is built with String.Format, so placeholders become empty
                // strings there, while base.Format renders the real children.
                String control = String.Format(this.formatString, Enumerable.Repeat<object>(String.Empty, children.Length).ToArray());
                if (sb2.ToString() != control) sb.Append(sb2.ToString());
            }
        }
        /// <summary>
        /// Vector constructor expression.
        /// </summary>
        protected class VectorConstrExpression : ParametricExpression
        {
            public readonly int vectorLength;
            /// <summary>
            /// Reuses the source expression's format, flags and the same children array instance,
            /// so a Substitute on either object changes both.
            /// </summary>
            public VectorConstrExpression(ParametricExpression expr, int vectorLength) : base(expr.FormatString, expr.Flags, expr.Children)
            {
                this.vectorLength = vectorLength;
            }
        }
        /// <summary>
        /// Basic parametric expression for binary operations.
        /// </summary>
        /// <example>
        /// ({0} + {1})
        /// </example>
        protected class BinaryOpExpression : ParametricExpression
        {
            public readonly OperatorTypes opType;
            /// <summary>
            /// The operator symbol is put into a template with escaped braces. For the entry "+",
            /// the format becomes "({0} + {1})", with op1 as {0} and op2 as {1}.
            /// </summary>
            public BinaryOpExpression(OperatorTypes opType, ExpressionFlags flags, Expression op1, Expression op2)
                : base(
                string.Format("({{0}} {0} {{1}})", operatorList[(byte)opType]),
                flags,
                op1, op2)
            {
                this.opType = opType;
            } 
        }
        /// <summary>
        /// Expression builder
        /// </summary>
        protected class ExpressionBuilder
        {
            /// <summary>
            /// Read only when ToExpression runs, so it can be set at any point before then.
            /// </summary>
            public ExpressionFlags flags;
            protected List<Expression> children = new List<Expression>();
            protected StringBuilder sb = new StringBuilder();
            public ExpressionBuilder() { }
            /// <summary>
            /// Text is appended raw and later parsed by ParametricExpression, so text containing
            /// "{digits}" would be read as a placeholder.
            /// </summary>
            public void Append(String text)
            {
                sb.Append(text);
            }
            public void Append(char ch)
            {
                sb.Append(ch);
            }
            /// <summary>
            /// Runs .NET composite formatting immediately, so literal braces in text must be
            /// doubled here.
            /// </summary>
            public void AppendFormat(String text, params object[] args)
            {
                sb.AppendFormat(text, args);
            }
            /// <summary>
            /// The placeholder number is the current child count, so the nth appended expression
            /// becomes "{n}" and indices stay aligned with the children list.
            /// </summary>
            public void Append(Expression arg)
            {
                sb.AppendFormat("{{{0}}}", children.Count);
                children.Add(arg);
            }
            /// <summary>
            /// Wraps formatString and args as one nested child, occupying a single placeholder.
            /// </summary>
            public void Append(String formatString, params Expression[] args)
            {
                sb.AppendFormat("{{{0}}}", children.Count);
                children.Add(new ParametricExpression(formatString, args));
            }
            public ParametricExpression ToExpression()
            {
                // Each call builds a new expression from the current text and a copy of the child
                // list; the builder stays usable afterwards.
                return new ParametricExpression(sb.ToString(), flags, children.ToArray());
            }

        } 
        #endregion

        #region Statement
        /// <summary>
        /// Basic statement.
        /// </summary>
        protected class Statement
        {
            public int localAddress;
            public Statement() { }
            /// <summary>
            /// Default statements reference nothing and replace nothing; subclasses override these
            /// methods.
            /// </summary>
            public virtual int Substitute(Variable var, Expression value)
            {
                return 0;
            }
            public virtual IEnumerable<Variable> EnumVariables()
            {
                return Enumerable.Empty<Variable>();
            }
            /// <summary>
            /// Subclasses override Nop to clear their content so the statement renders as empty
            /// text; the base does nothing.
            /// </summary>
            public virtual void Nop() { }
        }
        /// <summary>
        /// Assignment statement
        /// </summary>
        protected class AssignmentStatement : Statement
        {
            public Variable var;
            public Expression expr;
            public AssignmentStatement(Variable var, Expression expr)
            {
                this.var = var;
                this.expr = expr;
            }
            /// <summary>
            /// The "name = " prefix and the expression are each written only when present, so a
            /// statement emptied by Nop renders as "".
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                if (var != null)
                    sb.AppendFormat("{0} = ", var.name);
                if (expr != null)
                {
                    expr.Format(sb);
                    sb.Append(";");
                }
                return sb.ToString();
            }
            /// <summary>
            /// Only the right-hand side is searched; the assigned variable var is never replaced. A
            /// right side that is itself a direct reference to var is swapped whole and counts as
            /// 1.
            /// </summary>
            public override int Substitute(Variable var, Expression value)
            {
                VariableRefExpression vref = expr as VariableRefExpression;
                if (vref != null && object.ReferenceEquals(vref.variable, var))
                {
                    expr = value;
                    return 1;
                }
                return expr.Substitute(var, value);
            }
            public override IEnumerable<Variable> EnumVariables()
            {
                return expr.EnumVariables();
            }
            /// <summary>
            /// Clears both sides, so ToString returns an empty string.
            /// </summary>
            public override void Nop()
            {
                this.expr = null;
                this.var = null;
            }
        }
        /// <summary>
        /// For-loop statement
        /// </summary>
        private sealed class ForLoopStatement : AssignmentStatement
        {
            public ForLoopStatement(Variable iterator, Expression expr)
                : base(iterator, expr)
            {
            }
            /// <summary>
            /// Emits only the expression, with no "iterator = " prefix and no semicolon, so the
            /// expression must carry the full loop header text.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                if (expr != null)
                    expr.Format(sb);
                return sb.ToString();
            }
            public override int Substitute(Variable var, CuKernelFunctionGen.Expression value)
            {
                VariableRefExpression vref = expr as VariableRefExpression;
                if (vref != null && object.ReferenceEquals(vref.variable, var))
                {
                    expr = value;
                    return 1;
                }
                return expr.Substitute(var, value);
            }
        }
        /// <summary>
        /// Miscelaneous statement (return, continue, break)
        /// </summary>
        protected class MiscStatement : Statement
        {
            public Expression expr;
            protected bool requiresSemiColon;
            /// <summary>
            /// When set and returning true, the statement renders as empty without being cleared,
            /// so the decision is made at output time.
            /// </summary>
            public Predicate<MiscStatement> filter;
            public MiscStatement(String format, params Expression[] args)
            {
                this.expr = new ParametricExpression(format, args);
                // No semicolon is added for a format without arguments that ends in "}", a format
                // ending in "{", or a preprocessor line starting with "#". For example, "return
                // {0}" gives "return x;", while "if ({0}) {" and "}" stay as written.
                requiresSemiColon = !((args.Length == 0 && format.EndsWith("}")) || format.EndsWith("{") || format.StartsWith("#"));
            }
            /// <summary>
            /// Lets the caller decide the semicolon directly instead of inferring it from a format
            /// string.
            /// </summary>
            public MiscStatement(Expression expr, bool requiresSemiColon)
            {
                this.expr = expr;
                this.requiresSemiColon = requiresSemiColon;
            }
            public override string ToString()
            {
                if (this.expr == null || (this.filter != null && this.filter(this)))
                    return string.Empty;
                StringBuilder sb = new StringBuilder();
                this.expr.Format(sb);
                if (requiresSemiColon)
                    sb.Append(";");
                return sb.ToString();
            }
            public override int Substitute(Variable var, Expression value)
            {
                return expr.Substitute(var, value);
            }
            public override IEnumerable<Variable> EnumVariables()
            {
                return expr.EnumVariables();
            }
            /// <summary>
            /// Clears the expression; ToString then returns an empty string.
            /// </summary>
            public override void Nop()
            {
                this.expr = null;
            }
        }
        /// <summary>
        /// Misc. statement, which regulates line number registration inside generated code.
        /// </summary>
        protected class SetLineNumberStatement : MiscStatement
        {
            protected LineNumberRange lineNumber;
            protected string moduleName;
            public LineNumberRange lineNumberRange { get { return lineNumber; } }
            /// <summary>
            /// Emits a "#line" directive using only the start of the range and the module name with
            /// ".q" appended; the leading "#" means no semicolon is added.
            /// </summary>
            public SetLineNumberStatement(LineNumberRange lineNumber, string moduleName)
                : base(string.Format("#line {0} \"{1}.q\"", lineNumber.start, moduleName))
            {
                this.lineNumber = lineNumber;
                this.moduleName = moduleName;
            }
        }
        /// <summary>
        /// Empty statement (nothing)
        /// </summary>
        protected class NopStatement : MiscStatement
        {
            /// <summary>
            /// The empty format does not meet any of the no-semicolon cases, so this statement
            /// renders as a lone ";".
            /// </summary>
            public NopStatement(): base(string.Empty)
            {
            }
        }
        /// <summary>
        /// Memory management statement for reference-counted variables.
        /// </summary>
        protected class MemMgtStatement : Statement
        {
            /// <summary>
            /// Substitute and EnumVariables are not overridden, so this statement reports no
            /// variables and is not changed by substitution.
            /// </summary>
            public Variable var;
            public ParametricExpression expr;
            public MemMgtStatementType type;
            public MemMgtStatement(Variable var, MemMgtStatementType type)
            {
                this.var = var;
                this.type = type;
                // Any type other than Addref produces a release call, for example "v.addref();" or
                // "v.release();".
                this.expr = new ParametricExpression(type == MemMgtStatementType.Addref ? "{0}.addref()" :
                    "{0}.release()", var);
            }
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                if (expr != null)
                {
                    expr.Format(sb);
                    sb.Append(";");
                }
                return sb.ToString();
            }
            public override void Nop()
            {
                this.var = null;
                this.expr = null;
            }
        }
        #endregion

        #region Variable

        /// <summary>
        /// Shared by reference across all expressions and statements; identity, not name, decides
        /// whether two references are the same variable.
        /// </summary>
        protected class Variable
        {
            public KRef data;
            public string name;
            public string originalName;
            public object constant;
            public Matrix mtx_constant;
            public AssignmentStatement definition;
            public bool byRef;
            public bool is_linear_sequence;
            public bool is_assigned_twiceormore;
            public VariableFlags flags;
            public Variable() { }
            public KRefId ref_id { get { return data.ref_id; } }
            public override string ToString()
            {
                return string.Format("{0} : {1}", this.name, this.data);
            }
            public override int GetHashCode()
            {
                // The hash comes from the name, while Equals compares object identity, so two
                // distinct variables with the same name hash alike but are unequal.
                return this.name.GetHashCode();
            }
            public override bool Equals(object obj)
            {
                return (Variable)obj == this;
            }
            public bool isTemporary { get { return (this.flags & VariableFlags.IsTemporary) > 0; } }
            /// <summary>
            /// True only when the variable is assigned at most once and either has no definition or
            /// its defining expression reports no side effects.
            /// </summary>
            public bool HasNoSideEffects { get { return (!is_assigned_twiceormore) && (definition == null || (definition != null && definition.expr.HasNoSideEffects() )); } }
            public double? GetConstantDouble()
            {
                // Converts the stored boxed constant to double and returns null when there is no
                // constant; a non-numeric constant makes Convert throw.
                if (constant != null) return Convert.ToDouble(constant);
                return null;
            }
        }
        #endregion

        #region BuiltinFunctionDescriptor

        protected class BuiltinFunctionDescriptor
        {
            public string name;
            public string mappedName;
            public bool builtinFunction;
            public int numArgs;
            public KRef? retType;
            /// <summary>
            /// The field default is overwritten by every constructor below.
            /// </summary>
            public Options options = Options.CheckArguments;
            public Generator generator;
            public delegate KRef[] Generator(KRef[] args);
            /// <summary>
            /// A plain builtin starts with its own name as the mapped name, takes one argument, and
            /// is limited to float arguments with argument checking.
            /// </summary>
            public BuiltinFunctionDescriptor(string name)
            {
                this.name = name;
                this.mappedName = name;
                this.builtinFunction = true;
                this.options = Options.CheckArguments | Options.FloatOnly;
                this.numArgs = 1;
            }
            /// <summary>
            /// Starts from the builtin defaults, then marks the descriptor as not builtin, attaches
            /// the generator, and sets numArgs to -1 in place of a fixed count.
            /// </summary>
            public BuiltinFunctionDescriptor(string name, Generator generator)
                : this(name)
            {
                this.generator = generator;
                this.builtinFunction = false;
                this.numArgs = -1;
            }
            /// <summary>
            /// A bit-flag set; values are combined with | and tested with &amp;.
            /// </summary>
            [Flags]
            public enum Options
            {
                None,
                CheckArguments = 1,
                IntegerOnly = 2,
                FloatOnly = 4,
                IntegerResult = 8,
                CastToFloat = 17,
                EnableMatrixOp = 32,
                PreservesPrecision = 64,
                ScalarResult = 128,
            }
        }

        #endregion
        /// <summary>
        /// Function pointer data /closure data (cached). Used only for functions.
        /// </summary>
        private sealed class FunctionPointerData
        {
            public string symbolName;
            public string contextName;
            public string functionName;
            public bool isKernelFunction;
            public FunctionTypeInfo functionTypeInfo;
            public int kernelNumOutArgs;
            public Variable closureVars;
            /// <summary>
            /// Holds data only: every field is public and starts at its default until assigned.
            /// </summary>
            public FunctionPointerData() { }
        }
        /// <summary>
        /// Loop analysis info.
        /// </summary>
        private sealed class LoopInfo
        {
            public Variable iteratorVar;
            public bool parallelForLoop;
            public bool emitExceptionHandling;
            /// <summary>
            /// Holds data only: the iterator and both switches start unset until assigned.
            /// </summary>
            public LoopInfo() { }
        }

    }
}
