/*
 * Translates a stack-based code-generation interface into OpenCL C source text. Callers push
 * operands onto an expression stack; operator, load, vector and call methods pop them and push
 * ParametricExpression trees whose templates carry numbered placeholders, while stores, control
 * flow, prints and calls with results are recorded as statements of the current function.
 * beginFunction or beginKernel opens a function and registers its arguments, and endFunction
 * prints the local declarations and then the statements into a module-wide buffer before clearing
 * the per-function lists. SaveSourceCodeToFile finally writes an include line, dependency-ordered
 * struct definitions and that buffer.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

using Quasar;
using Quasar.Runtime;
using Quasar.Compiler.Backends;

using OpenCL.Net;

using static LLVM.Generated.Core;
using static LLVM.Generated.BitWriter;


using Quasar.Compiler;

using Quasar.Computations;

using Quasar.TypeSystem;


namespace Quasar.Compiler.Backends.LLVM
{
    /// <summary>
    /// Holds two layers of state. Module-wide state survives from one function to the next:
    /// globalVariables, clangTypes, typeAliases, varId, the block counter and contentBuilder.
    /// Per-function state is the statement list, localVariables, functionArgs, the writer and
    /// kernel, which beginFunction sets up and endFunction or declareFunction clears. The
    /// expression stack is emptied only by clearStack, which ret, retArg, debugLocation and the
    /// barrier built-in call, so values left on it after endFunction are still there when the next
    /// function starts.
    /// </summary>
    public unsafe class OpenCLCodeGenerator : ILLCodeGenerator, IDisposable
    {
        /// <summary>
        /// Prefix for decorated argument and variable names, so "x" becomes "_Lx". GenerateName
        /// appends it before reversing its buffer, so temporaries start with the reversed form
        /// instead, for example "L_a".
        /// </summary>
        private const string LOCALVAR_PREFIX = "_L";

        #region Types

        /// <summary>
        /// One member of a generated C struct: its C type, its name and, for fixed-size arrays such
        /// as the el member of vector structs, an element count. SaveSourceCodeToFile and the
        /// struct-argument unpacking in beginFunction both read arrayCount to choose between a
        /// plain member and an array.
        /// </summary>
        protected class ClangStructField
        {
            public string fieldName;
            public ClangTypeRef fieldType;
            public int? arrayCount;

            public ClangStructField(TypeRef fieldType, string fieldName)
            {
                this.fieldName = fieldName;
                // The cast accepts only ClangTypeRef, so a TypeRef built by another generator
                // throws InvalidCastException here rather than later during printing.
                this.fieldType = (ClangTypeRef)fieldType;
                this.arrayCount = null;
            }

            public ClangStructField(TypeRef fieldType, string fieldName, int arrayCount)
            {
                this.fieldName = fieldName;
                this.fieldType = (ClangTypeRef)fieldType;
                this.arrayCount = arrayCount;
            }

            public override string ToString()
            {
                var sb = new StringBuilder();

                // Produces a declarator, for example "scalar x" for a plain field or "int el[4]"
                // when arrayCount is 4. For pointer fields the alias already carries the
                // qualifier, as in "global float* data".
                sb.AppendFormat("{0} {1}", fieldType.typeAlias, fieldName);

                if(arrayCount != null)
                    sb.AppendFormat("[{0}]", arrayCount.Value);

                return sb.ToString();
            }
        }

        /// <summary>
        /// typeAlias reads "struct NAME", so it can be used directly as a C type, while baseName
        /// keeps the bare NAME that the qcl_make_ helper names and print's vec, cvec and ivec
        /// prefix test rely on. fields may start empty and be filled later through SetBody.
        /// </summary>
        protected class ClangStructTypeRef : ClangTypeRef
        {
            public List<ClangStructField> fields = new List<ClangStructField>();

            public ClangStructTypeRef(string structName, IEnumerable<ClangTypeRef> types)
                : base("struct "+structName, structName)
            {
                // Fields built from a bare type list get their names from GenerateName, so the
                // first field is "L_a", the second "L_b" and the twenty-seventh "L_ba".
                this.SetBody(types);
            }

            public ClangStructTypeRef(string structName, params ClangStructField[] fields)
                : base("struct "+structName, structName)
            {
                this.fields.AddRange(fields);
            }

            public void SetBody(IEnumerable<ClangTypeRef> types)
            {
                // The list is replaced, not appended to, which lets structSetBody fill in a struct
                // first created without a body. Objects holding this ClangStructTypeRef see the
                // new fields because the instance itself is kept.
                fields = new List<ClangStructField>(
                    types.Select((t,index)=>new ClangStructField(t, GenerateName(index)))
                );
            }
        }

        /// <summary>
        /// A pointer whose typeAlias is the complete C spelling, address-space qualifier included.
        /// baseClass keeps the pointee so load can type a dereference and GetStructType can reach a
        /// struct behind the pointer.
        /// </summary>
        protected class ClangPointerTypeRef : ClangTypeRef
        {
            public ClangTypeRef baseClass;
            public AddressSpace addressSpace;

            /// <summary>
            /// AddressSpace.Default is treated as global. Generic, and any space not listed, gets
            /// no qualifier at all, which yields an unqualified C pointer.
            /// </summary>
            public ClangPointerTypeRef(TypeRef baseClass, AddressSpace addressSpace = AddressSpace.CUDA_Global)
                : base(null) // later set typeAlias
            {
                var sb = new StringBuilder();
                
                if(addressSpace == AddressSpace.Default)
                    addressSpace = AddressSpace.CUDA_Global;

                switch(addressSpace)
                {
                    case AddressSpace.CUDA_Global:
                        sb.Append("global");
                        sb.Append(" ");
                        break;

                    case AddressSpace.CUDA_Shared:
                        sb.Append("local");
                        sb.Append(" ");
                        break;

                    case AddressSpace.CUDA_Constant:
                        sb.Append("constant");
                        sb.Append(" ");
                        break;
                }

                // The qualifier is written before the pointee's spelling, so float with
                // CUDA_Shared gives "local float*" and the same base with CUDA_Global gives
                // "global float*".
                sb.Append(((ClangTypeRef)baseClass).typeAlias);
                sb.Append("*");

                // The normalized space is stored, so a pointer requested with Default reports
                // CUDA_Global to AtomicFunction and readStructField.
                this.addressSpace = addressSpace;
                this.typeAlias = sb.ToString();
                this.baseClass = (ClangTypeRef)baseClass;
            }
        }

        /// <summary>
        /// Passes IntPtr.Zero as the native handle, so all information lives in the two strings:
        /// typeAlias is the C spelling written into the source, and baseName is the short name used
        /// when building qcl_make_ helper names. Types are identified by their spelling through
        /// Equals and GetHashCode.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("{typeAlias}")]
        protected class ClangTypeRef : TypeRef
        {
            public string typeAlias;
            public string baseName;

            public ClangTypeRef(string typeAlias, string baseName)
                : base(System.IntPtr.Zero)
            {
                this.typeAlias = typeAlias;
                this.baseName = baseName;
            }
            
            /// <summary>
            /// With one argument both names are equal, so int_TYPE has baseName "int", and a
            /// two-element int vector gets the helper name "qcl_make_int2".
            /// </summary>
            public ClangTypeRef(string typeAlias)
                : this(typeAlias, typeAlias){}

            /// <summary>
            /// Equality and hashing both use the C spelling alone, so two distinct instances that
            /// print the same compare equal. Comparing with a non-ClangTypeRef throws
            /// InvalidCastException.
            /// </summary>
            public override bool Equals(object obj)
            {
                if(obj == null)
                    return false;
                
                return this.typeAlias == ((ClangTypeRef)obj).typeAlias;
            }

            /// <summary>
            /// Hashing matches Equals, so the HashSet used when ordering struct definitions groups
            /// entries by spelling, exactly as the equality test does.
            /// </summary>
            public override int GetHashCode()
            {
                return this.typeAlias.GetHashCode();
            }
        }

        /// <summary>
        /// A named C variable, global or local. definition is set by addAssignmentStatement to the
        /// first assignment of a non-argument variable, and initialValue is filled only by
        /// declGlobalWithValue. Expressions refer to this object, not to its name, so renaming it
        /// updates every reference.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("{name} : {type}")]
        protected class Variable
        {
            public string name;
            public ClangTypeRef type;
            public Expression initialValue;
            public VariableFlags flags;
            public Statement definition;

            public Variable() {}
        }

        /// <summary>
        /// Bit flags combined with |. Function marks entries that call() and findFunction accept;
        /// IsInputArg and IsOutputArg keep a local out of endFunction's declarations; IsGlobal
        /// stops name() from renaming the variable.
        /// </summary>
        [System.Flags]
        public enum VariableFlags
        {
            None = 0,
            DllExport = (1<<0),
            Function = (1<<1),
            IsInputArg = (1<<2),
            IsOutputArg = (1<<3),
            IsGlobal = (1<<4), // function-scope when not set
        }

        /// <summary>
        /// A callable entry. handler receives the argument count from call(), pops that many values
        /// itself and leaves one result on the stack, which for the void handlers shown here is a
        /// dummy int constant.
        /// </summary>
        protected class FunctionDef : Variable
        {
            public Action<int> handler;

            public FunctionDef() {}
        }

        /// <summary>
        /// A named function type: the alias is the type's name and typeDef its C function-pointer
        /// spelling, such as "float (*)(float)". functionType caches these by name in typeAliases;
        /// unnamed ones carry a null alias.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("{typeDef}")]
        protected class TypeAlias : ClangTypeRef
        {
            public string typeDef;

            public TypeAlias(string alias, string typeDef)
                : base(alias)
            {
                this.typeDef = typeDef;
            }
        }

        /// <summary>
        /// Base of the expression tree built on the stack. typeRef is the C type the node evaluates
        /// to, and Format writes C text into a builder. GetFlags lets alloc and clearStack decide
        /// whether a node may be repeated inline, must be copied into a temporary, or must be
        /// emitted for its side effects.
        /// </summary>
        protected abstract class Expression : ValueRef
        {
            public ClangTypeRef typeRef;

            protected Expression()
                : base(System.IntPtr.Zero)
            {}

            public abstract void Format(StringBuilder sb);

            public override string ToString()
            {
                var sb = new StringBuilder();
                Format(sb);
                return sb.ToString();
            }

            public abstract int Substitute(Variable var, Expression value);

            public abstract IEnumerable<Variable> EnumVariables();

            /// <summary>
            /// Simple marks nodes cheap and pure enough to print at each use. ChangesProgramState
            /// marks nodes that must run even if their value is never read. None, the default,
            /// makes alloc copy the node into a temporary and clearStack drop it.
            /// </summary>
            [Flags]
            public enum Flags
            {
                None = 0,
                Simple = (1<<0),
                ChangesProgramState = (1<<1),
            }

            public abstract Flags GetFlags();
        }

        /// <summary>
        /// Leaf that prints the variable's name at format time. Printing happens in endFunction, so
        /// a rename through name() shows up in every reference, even ones created before the
        /// rename.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("{variable}")]
        protected class VariableRefExpression : Expression
        {
            public readonly Variable variable;

            public VariableRefExpression(Variable variable)
            {
                this.variable = variable;
                this.typeRef = variable.type;
            }

            public override void Format(StringBuilder sb)
            {
                sb.Append(variable.name);
            }

            /// <summary>
            /// A bare reference cannot replace itself; the parent node swaps it out by comparing
            /// variables, as ParametricExpression.Substitute and AssignmentStatement.Substitute do.
            /// </summary>
            public override int Substitute(Variable var, Expression value)
            {
                return 0;
            }

            public override IEnumerable<Variable> EnumVariables()
            {
                yield return variable;
            }

            public override Flags GetFlags()
            {
                // Being Simple, a variable reference is printed at each use; alloc returns
                // references even before it consults flags.
                return Flags.Simple;
            }
        }

        /// <summary>
        /// Common base for ConstantExpr of any T, which lets isConst recognize a literal without
        /// knowing its type argument.
        /// </summary>
        protected abstract class ConstantExprBase : Expression
        {
            protected ConstantExprBase() {}
        }

        /// <summary>
        /// A literal of type T. The constant-pushing methods build these for integers, bools and
        /// strings, while constScalar wraps its double in a cast template instead. writeVec looks
        /// for ConstantExpr&lt;int&gt; with value 0 to choose the pointer-dereference form.
        /// </summary>
        protected class ConstantExpr<T> : ConstantExprBase
        {
            public T value;

            public ConstantExpr(TypeRef typeRef, T value)
            {
                this.typeRef = (ClangTypeRef)typeRef;
                this.value = value;
            }

            /// <summary>
            /// Doubles always print with at least one fractional digit, so C reads them as floating
            /// point; for example, 2 becomes "2.0". Values of magnitude one or more keep up to twelve
            /// fractional digits; smaller nonzero values use round-trip form, possibly with an exponent.
            /// Booleans print as 1 or 0.
            /// </summary>
            public override void Format(StringBuilder sb)
            {
                if(typeof(T) == typeof(double)) 
                {
                    var d = Convert.ToDouble(value);
                    sb.Append(d != 0 && Math.Abs(d) < 1
                        ? d.ToString("R", CultureInfo.InvariantCulture)
                        : d.ToString("0.0###########", CultureInfo.InvariantCulture));
                }
                else if(typeof(T) == typeof(bool))
                    sb.Append(Convert.ToBoolean(value)?1:0);
                else
                    sb.Append(value.ToString());
            }

            public override int Substitute(Variable var, Expression value)
            {
                return 0;
            }

            public override IEnumerable<Variable> EnumVariables()
            {
                return Enumerable.Empty<Variable>();
            }

            public override Flags GetFlags()
            {
                return Flags.Simple;
            }
        }

        /// <summary>
        /// A C text template whose {n} placeholders are filled by children[n] only when the node is
        /// printed. Keeping operands as child nodes rather than text lets Substitute replace a
        /// variable later and lets EnumVariables find every variable used.
        /// </summary>
        protected class ParametricExpression : Expression
        {
            protected Expression[] children;
            protected string formatString;
            protected Flags flags;
            protected bool flagsCalculated = false;

            /// <summary>
            /// Matches only the digits of a {n} placeholder; the lookarounds keep both braces out
            /// of the match, which is why Format skips one character on each side of every match.
            /// </summary>
            protected static Regex replacementRegex = new Regex("(?<=\\{)\\d+(?=\\})", RegexOptions.Compiled);

            public ParametricExpression(TypeRef type, string formatString, params Expression[] args)
            {
                this.typeRef = (ClangTypeRef)type;
                this.formatString = formatString;
                this.children = args;
            }

            /// <summary>
            /// Only the Simple and ChangesProgramState bits matter here; GetFlags merges them with
            /// the children's flags on its first call. The other constructor leaves flags at None.
            /// </summary>
            public ParametricExpression(TypeRef type, string formatString, Flags flags, params Expression[] args)
            {
                this.typeRef = (ClangTypeRef)type;
                this.formatString = formatString;
                this.children = args;
                this.flags = flags;
            }

            /// <summary>
            /// Rebuilds the text by walking the regex matches of bare digit runs enclosed in
            /// braces. Each match's Index points at the first digit, so "Index - lastEnd - 1"
            /// copies up to but not including the opening brace, and "Index + Length + 1" skips the
            /// closing brace. Worked example for "f({0}, {1})": the first match is at 3, which
            /// copies "f(" and sets lastEnd to 5; the second match is at 8, which copies ", " and
            /// sets lastEnd to 10; the tail copies ")". Braces not wrapping digits, such as a lone
            /// "{", pass through unchanged. A placeholder index with no matching child throws
            /// IndexOutOfRangeException.
            /// </summary>
            public override void Format(StringBuilder sb)
            {
                var matches = replacementRegex.Matches(this.formatString);

                int lastEnd = 0;
                for(int i=0; i<matches.Count; i++)
                {
                    sb.Append(this.formatString.Substring(lastEnd, matches[i].Index - lastEnd - 1));
                    int index = Int32.Parse(matches[i].Groups[0].Value);
                    children[index].Format(sb);
                    lastEnd = matches[i].Index + matches[i].Length + 1;
                }

                sb.Append(this.formatString.Substring(lastEnd, this.formatString.Length - lastEnd));
            }

            public override int Substitute(Variable var, Expression value)
            {
                // Replaces direct child references to var and recurses into every other child,
                // summing the count. Example: children x and f(x), with var x, give 2: one direct
                // hit and one inside f(x).
                int numReplacements = 0;
                for(int i=0; i<children.Length; i++)
                {
                    var childVarRef = children[i] as VariableRefExpression;
                    if(childVarRef != null && childVarRef.variable == var)
                    {
                        children[i] = value;
                        numReplacements++;
                    }
                    else
                    {
                        numReplacements += children[i].Substitute(var, value);
                    }
                }

                return numReplacements;
            }

            public override IEnumerable<Variable> EnumVariables()
            {
                // Breadth-first walk over nested ParametricExpressions using a queue. A variable
                // referenced twice is yielded twice, and constants and other leaf kinds yield
                // nothing.
                var q = new Queue<Expression>(this.children);

                while(q.Count > 0)
                {
                    var expr = q.Dequeue();
                    var varrefExpr = expr as VariableRefExpression;
                    if(varrefExpr != null)
                    {
                        yield return varrefExpr.variable;
                    }
                    else
                    {
                        var parametricExpr = expr as ParametricExpression;
                        if(parametricExpr != null)
                        {
                            foreach(var childExpr in parametricExpr.children)
                                q.Enqueue(childExpr);
                        }
                    }
                }
            }

            /// <summary>
            /// Combines this node's own flags with its children's flags. ChangesProgramState wins
            /// if this node or any descendant has it. Simple holds only when this node was built
            /// with Simple and every child is Simple; otherwise the result is None. The result is
            /// cached on the first call, so children swapped in later by Substitute do not change
            /// it.
            /// </summary>
            public override Flags GetFlags()
            {
                if(flagsCalculated)
                    return flags;
                
                flags = ((flags & Flags.ChangesProgramState) > 0 || children.Any(d=> (d.GetFlags() & Flags.ChangesProgramState) > 0))
                    ? Flags.ChangesProgramState
                    : ((flags & Flags.Simple) > 0 && children.All(d=> (d.GetFlags() & Flags.Simple) > 0))
                        ? Flags.Simple
                        : Flags.None;

                flagsCalculated = true;

                return flags;
            }
        }

        /// <summary>
        /// One line of a function body. Subclasses provide ToString, which endFunction writes out
        /// as is. Nop clears the content in the subclasses that override it, making the line print
        /// empty.
        /// </summary>
        protected class Statement
        {
            public Statement() {}

            /// <summary>
            /// Replaces occurrences of var in statement by value
            /// </summary>
            /// <param name="var"></param>
            /// <param name="value"></param>
            /// <returns>Number of substitutions</returns>
            public virtual int Substitute(Variable var, Expression value)
            {
                return 0;
            }

            public virtual IEnumerable<Variable> EnumVariables()
            {
                return Enumerable.Empty<Variable>();
            }

            public virtual void Nop() {}

            /// <summary>
            /// Copied from the generator's current debug location when the statement is added;
            /// endFunction does not print it.
            /// </summary>
            public int debugLocation;
        }

        /// <summary>
        /// Prints "var = expr;". The variable is held by reference, so its final name is used when
        /// the line is printed.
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

            public override string ToString()
            {
                var sb = new StringBuilder();

                // With both parts cleared by Nop this prints an empty string; the separate null
                // checks let whichever part remains print on its own.
                if(var != null)
                    sb.AppendFormat("{0} = ", var.name);

                if(expr != null)
                {
                    expr.Format(sb);
                    sb.Append(";");
                }

                return sb.ToString();
            }

            public override int Substitute(Variable var, Expression value)
            {
                var exprVar = expr as VariableRefExpression;

                if(exprVar != null && exprVar.variable == var)
                {
                    expr = value;
                    return 1;
                }
                else
                {
                    // Otherwise the search continues inside the right-hand side; the assigned
                    // variable itself is never replaced, only its uses.
                    return expr.Substitute(var, value);
                }
            }

            public override IEnumerable<Variable> EnumVariables()
            {
                return expr.EnumVariables();
            }

            public override void Nop()
            {
                expr = null;
                var = null;
            }
        }

        /// <summary>
        /// Every non-assignment line: control headers, braces, labels, gotos, stores through
        /// pointers and void calls. The text comes from one ParametricExpression, so operands can
        /// still be substituted until the line is printed.
        /// </summary>
        protected class MiscStatement : Statement
        {
            public Expression expr;
            protected bool requiresSemiColon;
            public Predicate<MiscStatement> filter;

            public MiscStatement(string format, params Expression[] args)
            {
                expr = new ParametricExpression(null, format, args);
                // A semicolon is appended unless the text is a brace, a preprocessor line or a for
                // header. A closing brace counts only when there are no arguments.
                this.requiresSemiColon = (args.Length == 0 && format.EndsWith("}")) || format.EndsWith("{") || format.StartsWith("#") || format.StartsWith("for (") ? false : true;
            }

            /// <summary>
            /// Callers use this overload with false for headers such as "if (...)" or "switch
            /// (...)", which under the string rule would receive a semicolon because they end with
            /// ')'.
            /// </summary>
            public MiscStatement(Expression expr, bool requiresSemiColon)
            {
                this.expr = expr;
                this.requiresSemiColon = requiresSemiColon;
            }

            public override string ToString()
            {
                // A null expression, meaning the statement was cleared by Nop, or a filter that
                // returns true, makes the statement print as an empty line.
                if(expr == null || (filter != null && filter(this)))
                    return string.Empty;

                var sb = new StringBuilder();
                expr.Format(sb);

                if(requiresSemiColon)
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

            public override void Nop()
            {
                expr = null;
            }
        }

        /// <summary>
        /// Prints "NAME:". Under the base rule that text would get a semicolon, since it ends with
        /// ':', so the constructor turns it off.
        /// </summary>
        protected class LabelStatement : MiscStatement
        {
            public string labelName;

            public LabelStatement(string labelName)
                : base(string.Format("{0}:", labelName))
            {
                this.requiresSemiColon = false;
            }
        }

        protected class SwitchCaseStatement : MiscStatement
        {
            public string labelName;

            /// <summary>
            /// The case text is fixed here: string.Format calls the expression's ToString, so a
            /// constant 3 produces "case 3:", and a null value gives "default:".
            /// </summary>
            public SwitchCaseStatement(Expression value)
                : base(value != null ? string.Format("case {0}:", value) : "default:")
            {
                this.requiresSemiColon = false;
            }
        }

        /// <summary>
        /// Accumulates one function's return type, argument list and body text. Each write records
        /// whether the next one starts a new line, so tabs are added only at line starts; Flush
        /// then appends signature and body to an outer builder.
        /// </summary>
        protected sealed class FunctionWriter
        {
            public string functionName;

            StringBuilder body;
            StringBuilder argList;
            StringBuilder argListWithoutType;
            int numArgs;
            bool isNewLine;
            int indent;
            /// <summary>
            /// beginFunction replaces this with the full return text, for example "kernel void" for
            /// a kernel.
            /// </summary>
            string returnType = "void";

            public FunctionWriter(string functionName)
            {
                this.functionName = functionName;
                this.body = new StringBuilder();
                this.argList = new StringBuilder();
                this.argListWithoutType = new StringBuilder();
                this.isNewLine = true;
                this.indent = 0;
            }

            public void WriteLine(string format, params object[] args)
            {
                if(isNewLine && indent > 0)
                    body.Append(new string('\t', indent));

                // This formatted overload ignores braces, so only WriteLine(string) changes
                // indentation; endFunction relies on that when it prints declarations through the
                // format overload.
                body.AppendLine(string.Format(format, args));
                isNewLine = true;
            }

            /// <summary>
            /// Exactly "}" outdents before being written and exactly "{" indents after being
            /// written, so the braces sit at the outer level. Text that merely contains a brace
            /// does not change the indent.
            /// </summary>
            public void WriteLine(string text)
            {
                if(text == "}")
                    Outdent();
                    
                if(isNewLine && indent > 0)
                    body.Append(new string('\t', indent));

                body.AppendLine(text);
                
                if(text == "{")
                    Indent();
                
                isNewLine = true;
            }

            public void WriteLine()
            {
                if(isNewLine && indent > 0)
                    body.Append(new string('\t', indent));

                body.AppendLine();
                isNewLine = true;
            }

            public void Write(string format, params object[] args)
            {
                if(isNewLine && indent > 0)
                    body.Append(new string('\t', indent));

               body.AppendFormat(format, args);
               isNewLine = false;
            }

            public void Write(string text)
            {
                if(isNewLine && indent > 0)
                    body.Append(new string('\t', indent));

               body.Append(text);
               isNewLine = false;
            }

            /// <summary>
            /// The setter treats the value as finished typed text and empties the untyped list;
            /// NumArgs keeps counting only AddArgument calls.
            /// </summary>
            public string ArgumentList
            {
                get { return argList.ToString(); }
                set {
                    argList = new StringBuilder(value);
                    argListWithoutType = new StringBuilder();
                }
            }

            public string ArgumentListWithoutType
            {
                get { return argListWithoutType.ToString(); }
            }

            /// <summary>
            /// Example: adding (a, int) and then (b, global float*) yields the typed list "int a,
            /// global float* b" and the untyped list "a, b".
            /// </summary>
            public void AddArgument(string name, string type)
            {
                if(argList.Length > 0)
                {
                    argList.Append(", ");
                    argListWithoutType.Append(", ");
                }

                argList.AppendFormat("{0} {1}", type, name);
                argListWithoutType.Append(name);
                this.numArgs++;
            }

            public int NumArgs
            {
                get { return numArgs; }
            }

            /// <summary>
            /// Example: "kernel void f(global float* _Lx, int _Ln)". declareFunction calls this
            /// alone and adds ";" to turn it into a prototype.
            /// </summary>
            public void WriteSignature(StringBuilder output)
            {
                output.AppendFormat("{0} {1}({2})", returnType, functionName, argList.ToString());
            }

            /// <summary>
            /// Appends the signature line, then the body, which already holds the braces written by
            /// endFunction, then an empty line separating it from the next function. Returns true
            /// in every case.
            /// </summary>
            public bool Flush(StringBuilder output)
            {
                // Write signature
                WriteSignature(output);
                output.AppendLine();
                output.Append(body.ToString());
                output.AppendLine(string.Empty);
                return true;
            }

            public void Indent()
            {
                this.indent++;
            }

            /// <summary>
            /// There is no lower bound: an unmatched "}" drives indent below zero, and lines then
            /// get no tabs until enough "{" lines raise it above zero again.
            /// </summary>
            public void Outdent()
            {
                this.indent--;
            }

            public string ReturnType
            {
                get { return returnType; }
                set { this.returnType = value; }
            }

            public string Body
            {
                get { return this.body.ToString(); }
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Builds the fixed C type set first, since every built-in registration below constructs
        /// its function type from these properties. The intrinsic helper and the built-ins table
        /// follow, so the generator is ready for beginFunction once the constructor returns.
        /// </summary>
        public OpenCLCodeGenerator(TypeEnvironment typeEnv, LLVMTarget target, GenericCSubTargets subTarget)
        {
            this.target = target;
            this.subTarget = subTarget;
            this.typeEnv = typeEnv;

            this.outputStream = new MemoryStream();
            this.streamWriter = new StreamWriter(this.outputStream);

            // scalar_SIZE is the host marshalling size of the native scalar type, for example 4
            // for a float; pointer_SIZE is the target pointer size from the type environment, not
            // the host's.
            scalar_SIZE = (uint)Marshal.SizeOf(typeEnv.NativeScalarType);
            pointer_SIZE = (uint)typeEnv.targetPtrSize;

            // scalar and int_tt are emitted only as names. This generator writes no typedef for
            // them, and SaveSourceCodeToFile writes only struct definitions after the include
            // line, so their definitions must come from the included header.
            scalar_TYPE = new ClangTypeRef("scalar");
            byte_TYPE = new ClangTypeRef("unsigned char");
            word_TYPE = new ClangTypeRef("unsigned short");

            int_TYPE = new ClangTypeRef("int");
            long_TYPE = new ClangTypeRef("long");
            float32_TYPE = new ClangTypeRef("float");
            float64_TYPE = new ClangTypeRef("double");
            // Created without fields; x and y are added a few lines below, once scalar_TYPE
            // exists. SaveSourceCodeToFile marks complex_t as already written, so its definition
            // is also left to the header.
            complex_TYPE = new ClangStructTypeRef("complex_t");
            pfloat32_TYPE = new ClangPointerTypeRef(float32_TYPE, AddressSpace.CUDA_Global);
            pfloat64_TYPE = new ClangPointerTypeRef(float64_TYPE, AddressSpace.CUDA_Global);
            pscalar_TYPE = new ClangPointerTypeRef(scalar_TYPE, AddressSpace.CUDA_Global);

            sbyte_TYPE = new ClangTypeRef("signed char");
            short_TYPE = new ClangTypeRef("short");

            uint_TYPE = new ClangTypeRef("unsigned int");
            ulong_TYPE = new ClangTypeRef("unsigned long");

            // Strings are global pointers to signed char. print and printf compare argument types
            // against this alias to recognize strings.
            string_TYPE = new ClangPointerTypeRef(sbyte_TYPE, AddressSpace.CUDA_Global);

            bool_TYPE = new ClangTypeRef("bool");

            pint_TYPE = new ClangPointerTypeRef(int_TYPE, AddressSpace.CUDA_Global);
            plong_TYPE = new ClangPointerTypeRef(long_TYPE, AddressSpace.CUDA_Global);
            pcomplex_TYPE = new ClangPointerTypeRef(complex_TYPE, AddressSpace.CUDA_Global);

            void_TYPE = new ClangTypeRef("void");
            pvoid_TYPE = new ClangPointerTypeRef(void_TYPE, AddressSpace.CUDA_Global);
            ppvoid_TYPE = new ClangPointerTypeRef(pvoid_TYPE, AddressSpace.CUDA_Global);

            scalar_intequiv_TYPE = new ClangTypeRef("int_tt");
            sizet_TYPE= new ClangTypeRef("size_t");

            ((ClangStructTypeRef)complex_TYPE).fields.AddRange(
                        new ClangStructField[]{
                            new ClangStructField(scalar_TYPE, "x"),
                            new ClangStructField(scalar_TYPE, "y")});

            // Only Generic_OpenCL assigns intrinsFunc. The next line dereferences it, so
            // constructing with any other target ends in NullReferenceException.
            switch(target)
            {
                case LLVMTarget.Generic_OpenCL:
                    this.intrinsFunc = new LLVMIntrinsicFunctionGen();
                    this.structPassedByRef = false;
                    break;
            }

            this.intrinsFunc.gen = this;
            // The helper's singleScalar flag is true exactly when the type environment's scalar
            // type is Single.
            this.intrinsFunc.singleScalar = typeEnv.ScalarType == ScalarTypes.Single;

            // These three built-ins emit no code. Each pushes the constant 0 so the caller can
            // still pop one result, as it would after any call.
            RegisterBuiltinFunction("pm_addref", functionType(null, this.void_TYPE), (num_args) => {
                this.constInt(0);
            });
            RegisterBuiltinFunction("pm_release", functionType(null, this.void_TYPE), (num_args) => {
                this.constInt(0);
            });
            RegisterBuiltinFunction("llvm.donothing", functionType(null, this.void_TYPE), (num_args) => {
                this.constInt(0);
            });


            // Each math handler pops its fixed number of arguments and pushes a call to one
            // overloaded OpenCL function typed by the given return type, so both precisions share
            // one name. Example: x on the stack with llvm.sin.f32 gives "sin(x)" typed float. The
            // call carries no flags, so alloc copies it into a temporary when it is used as an
            // operand.
            RegisterBuiltinFunction("fabsf", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("fabs", 1, this.float32_TYPE);
            });

            RegisterBuiltinFunction("fabsd", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("fabs", 1, this.float64_TYPE);
            });


            RegisterBuiltinFunction("llvm.sin.f32", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("sin", 1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("llvm.sin.f64", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("sin", 1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("llvm.cos.f32", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("cos", 1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("llvm.cos.f64", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("cos", 1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("llvm.sqrt.f32", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("sqrt",1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("llvm.sqrt.f64", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("sqrt",1, this.float64_TYPE);
            });

            
            RegisterBuiltinFunction("llvm.floor.f32", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("floor",1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("llvm.floor.f64", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("floor",1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("llvm.ceil.f32", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("ceil",1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("llvm.ceil.f64", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("ceil",1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("llvm.round.f32", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("round",1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("llvm.round.f64", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("round",1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("llvm.exp.f32", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("exp",1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("llvm.exp.f64", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("exp",1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("llvm.exp2.f32", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("exp2",1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("llvm.exp2.f64", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("exp2",1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("llvm.exp10.f32", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("exp10",1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("llvm.exp10.f64", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("exp10",1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("llvm.log.f32", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("log",1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("llvm.log.f64", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("log",1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("llvm.log2.f32", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("log2",1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("llvm.log2.f64", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("log2",1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("llvm.log10.f32", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("log10",1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("llvm.log10.f64", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("log10",1, this.float64_TYPE);
            });
            
            RegisterBuiltinFunction("llvm.pow.f32", functionType(null, this.float32_TYPE, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("pow",2, this.float32_TYPE);
            });
            RegisterBuiltinFunction("llvm.pow.f64", functionType(null, this.float64_TYPE, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("pow",2, this.float64_TYPE);
            });

            // llvm.powi is routed to the same two-argument pow as llvm.pow, with both operands
            // typed by the element type.
            RegisterBuiltinFunction("llvm.powi.f32", functionType(null, this.float32_TYPE, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("pow",2, this.float32_TYPE);
            });
            RegisterBuiltinFunction("llvm.powi.f64", functionType(null, this.float64_TYPE, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("pow",2, this.float64_TYPE);
            });

            RegisterBuiltinFunction("llvm.erf.f32", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("erf",1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("llvm.erf.f64", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("erf",1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("llvm.erfc.f32", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("erfc",1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("llvm.erfc.f64", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("erfc",1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("lgammaf", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("lgamma",1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("lgammad", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("lgamma",1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("acosf", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("acos", 1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("acosd", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("acos", 1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("asinf", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("asin", 1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("asind", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("asin", 1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("atanf", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("atan", 1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("atand", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("atan", 1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("acoshf", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("acosh", 1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("acoshd", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("acosh", 1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("asinhf", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("asinh", 1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("asinhd", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("asinh", 1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("atanhf", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("atanh", 1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("atanhd", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("atanh", 1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("erff", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("erf", 1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("erfd", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("erf", 1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("erfcf", functionType(null, this.float32_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("erfc", 1, this.float32_TYPE);
            });
            RegisterBuiltinFunction("erfcd", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("erfc", 1, this.float64_TYPE);
            });

            // These keep their own names in the output. No definition is written by this
            // generator, so the call resolves only if the included header provides one; the same
            // holds for the vector reductions and the fatomic and datomic names below.
            RegisterBuiltinFunction("rcp_rn", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("rcp_rn", 1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("rcp_ru", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("rcp_ru", 1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("rcp_rz", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("rcp_rz", 1, this.float64_TYPE);
            });

            RegisterBuiltinFunction("div_approx", functionType(null, this.float64_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("div_approx", 2, this.float64_TYPE);
            });

            // Integer, float and double atomic variants follow one scheme and differ only in the
            // emitted base name and element type. AtomicFunction reads the first argument's
            // pointer address space, so that argument must carry a ClangPointerTypeRef type.
            RegisterBuiltinFunction("atomicadd", functionType(null, this.int_TYPE, this.pint_TYPE, this.int_TYPE), (num_args) => {
                this.AtomicFunction("atomic_add", 2, int_TYPE);
            });

            RegisterBuiltinFunction("atomicmul", functionType(null, this.int_TYPE, this.pint_TYPE, this.int_TYPE), (num_args) => {
                this.AtomicFunction("atomic_mul", 2, int_TYPE);
            });

            RegisterBuiltinFunction("atomicdiv", functionType(null, this.int_TYPE, this.pint_TYPE, this.int_TYPE), (num_args) => {
                this.AtomicFunction("atomic_div", 2, int_TYPE);
            });

            RegisterBuiltinFunction("atomicpow", functionType(null, this.int_TYPE, this.pint_TYPE, this.int_TYPE), (num_args) => {
                this.AtomicFunction("atomic_pow", 2, int_TYPE);
            });

            RegisterBuiltinFunction("atomicmin", functionType(null, this.int_TYPE, this.pint_TYPE, this.int_TYPE), (num_args) => {
                this.AtomicFunction("atomic_min", 2, int_TYPE);
            });

            RegisterBuiltinFunction("atomicmax", functionType(null, this.int_TYPE, this.pint_TYPE, this.int_TYPE), (num_args) => {
                this.AtomicFunction("atomic_max", 2, int_TYPE);
            });

            RegisterBuiltinFunction("atomicand", functionType(null, this.int_TYPE, this.pint_TYPE, this.int_TYPE), (num_args) => {
                this.AtomicFunction("atomic_and", 2, int_TYPE);
            });

            RegisterBuiltinFunction("atomicor", functionType(null, this.int_TYPE, this.pint_TYPE, this.int_TYPE), (num_args) => {
                this.AtomicFunction("atomic_or", 2, int_TYPE);
            });

            RegisterBuiltinFunction("atomicxor", functionType(null, this.int_TYPE, this.pint_TYPE, this.int_TYPE), (num_args) => {
                this.AtomicFunction("atomic_xor", 2, int_TYPE);
            });
            RegisterBuiltinFunction("fatomicadd", functionType(null, this.float32_TYPE, this.pfloat32_TYPE, this.float32_TYPE), (num_args) => {
                this.AtomicFunction("fatomic_add", 2, float32_TYPE);
            });
            RegisterBuiltinFunction("datomicadd", functionType(null, this.float64_TYPE, this.pfloat64_TYPE, this.float64_TYPE), (num_args) => {
                this.AtomicFunction("datomic_add", 2, float64_TYPE);
            });

            RegisterBuiltinFunction("fatomicmul", functionType(null, this.float32_TYPE, this.pfloat32_TYPE, this.float32_TYPE), (num_args) => {
                this.AtomicFunction("fatomic_mul", 2, float32_TYPE);
            });
            RegisterBuiltinFunction("datomicmul", functionType(null, this.float64_TYPE, this.pfloat64_TYPE, this.float64_TYPE), (num_args) => {
                this.AtomicFunction("datomic_mul", 2, float64_TYPE);
            });

            RegisterBuiltinFunction("fatomicdiv", functionType(null, this.float32_TYPE, this.pfloat32_TYPE, this.float32_TYPE), (num_args) => {
                this.AtomicFunction("fatomic_div", 2, float32_TYPE);
            });
            RegisterBuiltinFunction("datomicdiv", functionType(null, this.float64_TYPE, this.pfloat64_TYPE, this.float64_TYPE), (num_args) => {
                this.AtomicFunction("datomic_div", 2, float64_TYPE);
            });

            RegisterBuiltinFunction("fatomicpow", functionType(null, this.float32_TYPE, this.pfloat32_TYPE, this.float32_TYPE), (num_args) => {
                this.AtomicFunction("fatomic_pow", 2, float32_TYPE);
            });
            RegisterBuiltinFunction("datomicpow", functionType(null, this.float64_TYPE, this.pfloat64_TYPE, this.float64_TYPE), (num_args) => {
                this.AtomicFunction("datomic_pow", 2, float64_TYPE);
            });

            RegisterBuiltinFunction("fatomicmin", functionType(null, this.float32_TYPE, this.pfloat32_TYPE, this.float32_TYPE), (num_args) => {
                this.AtomicFunction("fatomic_min", 2, float32_TYPE);
            });
            RegisterBuiltinFunction("datomicmin", functionType(null, this.float64_TYPE, this.pfloat64_TYPE, this.float64_TYPE), (num_args) => {
                this.AtomicFunction("datomic_min", 2, float64_TYPE);
            });

            RegisterBuiltinFunction("fatomicmax", functionType(null, this.float32_TYPE, this.pfloat32_TYPE, this.float32_TYPE), (num_args) => {
                this.AtomicFunction("fatomic_max", 2, float32_TYPE);
            });
            RegisterBuiltinFunction("datomicmax", functionType(null, this.float64_TYPE, this.pfloat64_TYPE, this.float64_TYPE), (num_args) => {
                this.AtomicFunction("datomic_max", 2, float64_TYPE);
            });

            // constmf and constmd forward the caller's argument count, while every other handler
            // here pops a fixed count. Both push void-typed calls.
            RegisterBuiltinFunction("constmf", functionType(null, this.void_TYPE, this.pfloat32_TYPE, this.int_TYPE, this.float32_TYPE), (num_args) => {
                this.Function("constmf", num_args, void_TYPE);
            });
            RegisterBuiltinFunction("constmd", functionType(null, this.void_TYPE, this.pfloat64_TYPE, this.int_TYPE, this.float64_TYPE), (num_args) => {
                this.Function("constmd", num_args, void_TYPE);
            });

            // The reductions pop a pointer and an int, and vdotprodf and vdotprodd pop two pointer
            // and int pairs, four values in all, matching their function types.
            RegisterBuiltinFunction("vsumf", functionType(null, this.float32_TYPE, this.pfloat32_TYPE, this.int_TYPE), (num_args) => {
                this.Function("vsumf", 2, float32_TYPE);
            });
            RegisterBuiltinFunction("vsumd", functionType(null, this.float64_TYPE, this.pfloat64_TYPE, this.int_TYPE), (num_args) => {
                this.Function("vsumd", 2, float64_TYPE);
            });

            RegisterBuiltinFunction("vprodf", functionType(null, this.float32_TYPE, this.pfloat32_TYPE, this.int_TYPE), (num_args) => {
                this.Function("vprodf", 2, float32_TYPE);
            });
            RegisterBuiltinFunction("vprodd", functionType(null, this.float64_TYPE, this.pfloat64_TYPE, this.int_TYPE), (num_args) => {
                this.Function("vprodd", 2, float64_TYPE);
            });

            RegisterBuiltinFunction("vminf", functionType(null, this.float32_TYPE, this.pfloat32_TYPE, this.int_TYPE), (num_args) => {
                this.Function("vminf", 2, float32_TYPE);
            });
            RegisterBuiltinFunction("vmind", functionType(null, this.float64_TYPE, this.pfloat64_TYPE, this.int_TYPE), (num_args) => {
                this.Function("vmind", 2, float64_TYPE);
            });

            RegisterBuiltinFunction("vmaxf", functionType(null, this.float32_TYPE, this.pfloat32_TYPE, this.int_TYPE), (num_args) => {
                this.Function("vmaxf", 2, float32_TYPE);
            });
            RegisterBuiltinFunction("vmaxd", functionType(null, this.float64_TYPE, this.pfloat64_TYPE, this.int_TYPE), (num_args) => {
                this.Function("vmaxd", 2, float64_TYPE);
            });

            RegisterBuiltinFunction("vmeanf", functionType(null, this.float32_TYPE, this.pfloat32_TYPE, this.int_TYPE), (num_args) => {
                this.Function("vmeanf", 2, float32_TYPE);
            });
            RegisterBuiltinFunction("vmeand", functionType(null, this.float64_TYPE, this.pfloat64_TYPE, this.int_TYPE), (num_args) => {
                this.Function("vmeand", 2, float64_TYPE);
            });

            RegisterBuiltinFunction("vdotprodf", functionType(null, this.float32_TYPE, this.pfloat32_TYPE, this.int_TYPE, this.pfloat32_TYPE, this.int_TYPE), (num_args) => {
                this.Function("vdotprodf", 4, float32_TYPE);
            });
            RegisterBuiltinFunction("vdotprodd", functionType(null, this.float64_TYPE, this.pfloat64_TYPE, this.int_TYPE, this.pfloat64_TYPE, this.int_TYPE), (num_args) => {
                this.Function("vdotprodd", 4, float64_TYPE);
            });
            // A barrier first flushes the pending stack, so side effects emitted earlier stay
            // before the barrier.
            RegisterBuiltinFunction("opencl.barrier", functionType(null, this.void_TYPE), (num_args) => {
                this.clearStack();
                // The barrier line goes out as its own statement, and a dummy 0 is pushed as the
                // call result.
                this.addMiscStatement("barrier(CLK_LOCAL_MEM_FENCE)");
                this.constInt(0);
            });
        }
        #endregion

        #region Types
        /// <summary>
        /// All of these are assigned once in the constructor. Each pointer variant is a
        /// global-address-space pointer; string_TYPE is a plain field while the rest are properties
        /// with private setters.
        /// </summary>
        public TypeRef string_TYPE;
        public TypeRef scalar_TYPE { get; private set; }
        public TypeRef byte_TYPE { get; private set; }
        public TypeRef sbyte_TYPE { get; private set; }
        public TypeRef word_TYPE { get; private set; }
        public TypeRef short_TYPE { get; private set; }
        public TypeRef int_TYPE { get; private set; }
        public TypeRef uint_TYPE { get; private set; }
        public TypeRef long_TYPE { get; private set; }
        public TypeRef ulong_TYPE { get; private set; }
        public TypeRef void_TYPE { get; private set; }
        public TypeRef bool_TYPE { get; private set; }
        public TypeRef complex_TYPE { get; private set; }
        public TypeRef float32_TYPE { get; private set; }
        public TypeRef float64_TYPE { get; private set; }
        public TypeRef pfloat32_TYPE { get; private set; }
        public TypeRef pfloat64_TYPE { get; private set; }
        public TypeRef pscalar_TYPE { get; private set;}
        public TypeRef pint_TYPE { get; private set; }
        public TypeRef plong_TYPE { get; private set; }
        public TypeRef pcomplex_TYPE { get; private set; }
        public TypeRef pvoid_TYPE { get; private set; }
        public TypeRef ppvoid_TYPE { get; private set; }
        public TypeRef scalar_intequiv_TYPE { get; private set; }
        public TypeRef sizet_TYPE { get; private set; }
        public uint scalar_SIZE { get; private set; }
        public uint pointer_SIZE { get; private set; }
        #endregion

        /// <summary>
        /// Built-ins are registered as global functions. call() runs the handler with the argument
        /// count, and the handler consumes the arguments from the stack.
        /// </summary>
        private void RegisterBuiltinFunction(string name, TypeRef typeRef, Action<int> handler)
        {
            var func = new FunctionDef()
            {
                name = name,
                type = (ClangTypeRef)typeRef,
                flags = VariableFlags.Function | VariableFlags.IsGlobal,
                handler = handler
            };
            // Dictionary.Add throws on a repeated name, so each built-in is registered once. A
            // user function of the same name would later replace it, because beginFunction stores
            // through the indexer.
            globalVariables.Add(name, func);
        }

        /// <summary>
        /// Pops nArgs values and pushes "name(...)" whose placeholder i is the i-th value in push
        /// order. Example: x then y pushed with Function("pow", 2, t) gives "pow(x, y)" typed t. No
        /// flags are set, so clearStack discards the call if it is unused and alloc copies it into
        /// a temporary when it is used as an operand.
        /// </summary>
        private void Function(string name, int nArgs, TypeRef retType)
        {
            var args = this.Pop(nArgs);
            var sb = new StringBuilder(name);
            sb.Append("(");
            for(int i=0; i<nArgs; i++)
            {
                if(i > 0)
                    sb.Append(", ");

                // Triple braces write a literal placeholder such as "{1}" into the template, which
                // ParametricExpression fills when printing.
                sb.AppendFormat("{{{0}}}", i);
            }
            sb.Append(")");

            stack.Push(new ParametricExpression(retType, sb.ToString(), Cast(args)));
        }

        /// <summary>
        /// Chooses the address-space specific overload. The first argument must carry a pointer
        /// type; otherwise the cast throws. A pointer into local memory adds the "_local" suffix,
        /// so "atomic_add" becomes "atomic_add_local". The result is bound to a temporary so the
        /// atomic operation runs exactly once.
        /// </summary>
        private void AtomicFunction(string name, int nArgs, TypeRef retType)
        {
            var args = this.Pop(nArgs);
            var ptrArg1 = ((ClangPointerTypeRef)((Expression)args[0]).typeRef).addressSpace;

            var sb = new StringBuilder(name);
                        
            if(ptrArg1 == AddressSpace.CUDA_Shared)
                sb.Append("_local");

            sb.Append("(");
            for(int i=0; i<nArgs; i++)
            {
                if(i > 0)
                    sb.Append(", ");

                sb.AppendFormat("{{{0}}}", i);
            }
            sb.Append(")");

            stack.Push(new ParametricExpression(retType, sb.ToString(), Cast(args)));

            // The stack still holds one value afterwards, now the temporary, and the assignment
            // statement fixes the call's position relative to the statements emitted later.
            alloc();
        }

        /// <summary>
        /// Builds a short identifier from a counter, using base 26 with letters a to z, least
        /// significant letter first. The prefix is appended before the reversal, so it ends up
        /// leading and reversed. Worked example: 0 gives the letter run "a"; 27 gives 27 % 26 = 1,
        /// which is 'b', then 27 / 26 = 1, another 'b', so the run is "bb". The "sb.Length == 0"
        /// test makes index 0 still produce one letter.
        /// </summary>
        private static string GenerateName(int index)
        {
            var sb = new StringBuilder();
            
            for(;sb.Length == 0 || index > 0; index /= 26)
                sb.Append((char)('a' + index % 26));

            // With the reversal the full result for index 0 is "L_a" and for 27 it is "L_bb". Such
            // names start with 'L', while decorated names start with '_', so the two kinds of
            // names cannot coincide.
            sb.Append(LOCALVAR_PREFIX);
            sb.Reverse();

            return sb.ToString();
        }

        /// <summary>
        /// Writes only the prototype, then drops the locals created for the arguments. The function
        /// is still registered so it can be called.
        /// </summary>
        public void declareFunction(string functionName, TypeRef retType, AddressSpace paramsAddressSpace, FunctionFlags flags, params LLVMArgumentDecl[] args)
        {
            this.beginFunction(functionName, retType, paramsAddressSpace, flags, args);
            // The prototype goes straight into contentBuilder, so it precedes every function whose
            // body is flushed afterwards.
            this.writer.WriteSignature(contentBuilder);
            contentBuilder.AppendLine(";");

            // This also discards any struct-unpacking statement beginFunction queued for an
            // expanded argument. The function entry and functionArgs stay set.
            this.localVariables.Clear();
            this.statements.Clear();
        }

        /// <summary>
        /// Opens a function body. Statements and locals added from here on belong to it until
        /// endFunction or declareFunction clears them. The returned reference is the value callers
        /// pass to call(); it is registered under the undecorated name, while the emitted text uses
        /// the decorated one.
        /// </summary>
        public ValueRef beginFunction(string functionName, TypeRef retType, AddressSpace paramsAddressSpace, FunctionFlags flags, params LLVMArgumentDecl[] args)
        {
            // A null return type means void, both in the signature and in the call handler's void
            // check below.
            retType = retType ?? void_TYPE;

            // A fresh KernelVariables replaces the previous function's, so position values and the
            // shared-memory reference of an earlier function are not reused.
            kernel = new KernelVariables();

            var sb = new StringBuilder();

            // Kernel functions get the OpenCL "kernel" qualifier before their return type.
            if((flags & FunctionFlags.KernelFunction) > 0)
            {
                sb.Append(OpenCLKeywords.Kernel);
                sb.Append(" ");
            }

            sb.Append(((ClangTypeRef)retType).typeAlias);

            // Non-word characters become '_', so "my.func" is written as "my_func". The call
            // handler below decorates the same way, keeping calls and definition in agreement.
            this.writer = new FunctionWriter(decorateFunctionName(functionName));
            this.writer.ReturnType = sb.ToString();

            foreach(var arg in args)
            {
                // Example: argument "x.y" becomes "_Lx_y". readArg refers to the same spelling
                // through functionArgs, built with the same rule at the end of this method.
                var argName = decorateVarName(arg.name);

                // A struct passed as native values (an expanded struct, or a vector passed element
                // by element) is split into one kernel argument per field, and each array element
                // becomes its own argument, as the OpenCL device sets them. A local of the struct
                // type is then rebuilt from those arguments with a designated initializer, so code
                // using the argument sees a normal struct.
                if((arg.flags & (LLVMArgumentFlags.ExpandedStruct | LLVMArgumentFlags.TrampolineVec)) > 0)
                {
                    // We store the struct parameters as a set of individual variables, which we collect
                    // into an instance of struct and then rename it so that
                    // user code need to know nothing about this implementation detail

                    var argStructType = (ClangStructTypeRef)arg.type;
                    
                    foreach(var argField in argStructType.fields)
                    {
                        if(argField.arrayCount != null)
                        {
                            for(int i=0; i<argField.arrayCount.Value; i++)
                            {
                                // Array element i of field f of argument a becomes an argument
                                // named "a_f" followed by i. For example, a three-element field
                                // "el" of "_Lv" gives "_Lv_el0", "_Lv_el1" and "_Lv_el2".
                                writer.AddArgument(string.Format("{0}_{1}{2}", argName, argField.fieldName, i), argField.fieldType.typeAlias);
                            }
                        }
                        else if(argField.fieldType is ClangPointerTypeRef)
                        {
                            writer.AddArgument(
                                string.Format("{0}_{1}", argName, argField.fieldName),
                                argField.fieldType.typeAlias);
                        }
                        else
                        {
                            writer.AddArgument(
                                string.Format("{0}_{1}", argName, argField.fieldName),
                                argField.fieldType.typeAlias);
                        }
                    }


                    // sb is reused here; its earlier content, the return type text, was already
                    // handed to the writer.
                    sb =new StringBuilder();
                    sb.Append(argStructType.typeAlias);
                    sb.Append(" ");
                    sb.Append(argName);
                    sb.Append(" = { ");

                    for(int i=0; i<argStructType.fields.Count; i++)
                    {
                        var argField = argStructType.fields[i];

                        // Example for fields data and dim1 of an argument _Lv: "struct NAME _Lv =
                        // { .data = (global float*)_Lv_data,.dim1 = _Lv_dim1 }".
                        if(i > 0)
                            sb.Append(",");

                        sb.AppendFormat(".{0} =", argField.fieldName);

                        if(argField.arrayCount != null)
                        {
                            sb.Append("{");

                            for(int j=0; j<argField.arrayCount.Value; j++)
                            {
                                if(j > 0)
                                    sb.Append(", ");
                                
                                sb.AppendFormat(" {0}_{1}{2}", argName, argField.fieldName, j);
                            }
                           sb.Append("}");
                        }
                        else if(argField.fieldType is ClangPointerTypeRef)
                        {
                            // Pointer fields are cast back to the field's own pointer type inside
                            // the initializer, for example ".data = (global float*)_Lv_data".
                            sb.AppendFormat(" ({2}){0}_{1}", argName, argField.fieldName, argField.fieldType.typeAlias);
                        }
                        else
                        {
                            sb.AppendFormat(" {0}_{1}", argName, argField.fieldName);
                        }
                    }

                    sb.Append(" }");
                    // The template has no children and its braces never enclose bare digits, so
                    // Format copies it unchanged, and the semicolon flag completes the
                    // declaration. Because this statement declares the local itself, the
                    // IsInputArg flag set below keeps endFunction from declaring it a second time.
                    this.addMiscStatement(new ParametricExpression(null, sb.ToString()), true);
                }
                else
                {
                    // Every other argument contributes one signature entry with its decorated name
                    // and C type.
                    writer.AddArgument(argName, ((ClangTypeRef)arg.type).typeAlias);
                
                }

                // Registering the argument as a local with IsInputArg keeps it out of the
                // declaration list in endFunction. It also lets name() and GetUniqueVariableName
                // see it as taken.
                localVariables[argName] = new Variable() {
                    name = argName,
                    type = (ClangTypeRef)arg.type,
                    flags = VariableFlags.IsInputArg
                };
            }

            // Add shared memory if necessary
            if(this.target == LLVMTarget.Generic_OpenCL &&
                (flags & FunctionFlags.UsesSharedMemory) > 0)
            {
                TypeRef sharedMemArgType;
                
                // Kernels receive the shared buffer as a local pointer to scalar, while device
                // functions take it as a local byte pointer. shared() casts it to other element
                // types as needed, and skips the cast for bytes.
                if((flags & FunctionFlags.KernelFunction) > 0)
                {
                    sharedMemArgType = this.pointerType(null, this.scalar_TYPE, AddressSpace.CUDA_Shared);
                }
                else
                {
                    sharedMemArgType = this.pointerType(null, this.byte_TYPE, AddressSpace.CUDA_Shared);
                }

                var sharedMemArg = new Variable()
                    {
                        name = "_sharedmem",
                        type = (ClangTypeRef)sharedMemArgType,
                        flags = VariableFlags.IsInputArg
                    };
                
                // The shared-memory pointer is appended after all declared arguments under the
                // fixed name _sharedmem, so it is always the last parameter. readArg cannot reach
                // it, because functionArgs holds only the declared arguments.
                writer.AddArgument(sharedMemArg.name, sharedMemArg.type.typeAlias);
                localVariables.Add(sharedMemArg.name, sharedMemArg);

                // shared() pushes this reference and casts it to the requested element pointer
                // type.
                kernel.opencl11_sharedmem = new VariableRefExpression(sharedMemArg);
            }


            // Registered under the raw name, so findFunction and call() use the name as given. The
            // function type is named "NAME_type" and cached by functionType, so a later function
            // of the same name reuses the first one's type.
            var funcVar = new FunctionDef()
            {
                name = functionName,
                flags = VariableFlags.Function | VariableFlags.IsGlobal,
                type = (ClangTypeRef)functionType(string.Format("{0}_type", functionName), retType, args),
                handler = (num_args) => {
                    var sbcall = new StringBuilder(decorateFunctionName(functionName));
                    sbcall.Append("(");

                    for(int i=0; i<num_args; i++)
                    {
                        if(i > 0)
                            sbcall.Append(", ");
                        
                        sbcall.AppendFormat("{{{0}}}", i);
                    }
                    
                    sbcall.Append(")");

                    // The values are popped only now, after the template was built; placeholder i
                    // is the i-th argument in push order, because Pop(count) fills its array from
                    // the bottom.
                    var valueRefs = this.Pop(num_args);

                    // A non-void call is marked ChangesProgramState and bound to a temporary right
                    // away, so it executes once and in order even if its result is used later or
                    // not at all. A void call becomes its own statement, and a dummy 0 is pushed
                    // so callers can still pop one result.
                    if(retType != void_TYPE)
                    {
                        this.push(new ParametricExpression(retType, sbcall.ToString(), Expression.Flags.ChangesProgramState, Cast(valueRefs)));
                        this.alloc();
                    }
                    else
                    {
                        this.addMiscStatement(sbcall.ToString(), Cast(valueRefs));
                        this.constInt32(0);
                    }
                }
            };

            // The indexer replaces any earlier entry of the same name, including one left by
            // declareFunction, so findFunction returns this definition's FunctionDef from now on.
            globalVariables[funcVar.name] = funcVar;
            // These are the variables readArg indexes into. Their names are decorated the same way
            // as the signature arguments, so references match.
            functionArgs = args.Map(arg => new Variable()
                {
                    name = decorateVarName(arg.name),
                    type = (ClangTypeRef)arg.type,
                    flags = VariableFlags.IsInputArg
                });

            // The returned reference points at the FunctionDef, so passing it to call() runs the
            // handler above.
            return new VariableRefExpression(funcVar);
        }

        /// <summary>
        /// Example: "a.b" becomes "_La_b". The \w class also accepts non-ASCII letters and digits,
        /// which pass through unchanged.
        /// </summary>
        static string decorateVarName(string name)
        {
            return LOCALVAR_PREFIX + Regex.Replace(name, @"[^\w]", "_");
        }

        static string decorateFunctionName(string name)
        {
            return Regex.Replace(name, @"[^\w]", "_");
        }

        /// <summary>
        /// Throws InvalidCastException if any value was not produced by this generator.
        /// </summary>
        static Expression[] Cast(ValueRef[] refs)
        {
            return refs.Map(a=>(Expression)a);
        }

        /// <summary>
        /// Only entries flagged Function are returned; a global variable of the same name is
        /// treated as not found. qcl_make_ helper markers are flagged Function too and can be found
        /// here.
        /// </summary>
        public ValueRef findFunction(string function_name, bool raiseException = true)
        {
            Variable val;

            if(globalVariables.TryGetValue(function_name, out val) &&
                (val.flags & VariableFlags.Function) > 0)
            {
                return new VariableRefExpression(val);
            }

            if(raiseException)
            {
                throw new GenericCompilerException("C language back-end internal error: cannot find function `{0}`!", function_name);
            }

            return null;
        }

        /// <summary>
        /// Returns null for unknown names. Only named vector, pointer and struct types live in this
        /// table; function types are kept separately in typeAliases.
        /// </summary>
        public TypeRef findType(string type_name)
        {
            ClangTypeRef val;

            this.clangTypes.TryGetValue(type_name, out val);

            return val;
        }

        /// <summary>
        /// Renames the value on top of the stack when it is a local variable. Globals are left
        /// alone. The name is decorated and then made unique, and the locals map is re-keyed to
        /// match.
        /// </summary>
        public void name(string name)
        {
            var expr = tag() as VariableRefExpression;
            name = decorateVarName(name);

            if(expr != null && (expr.variable.flags & VariableFlags.IsGlobal) == 0 && expr.variable.name != name)
            {
                // Example: naming a temporary "pos" when "_Lpos" is already a local gives
                // "_Lpos1". The local is re-keyed, so later lookups by the old name no longer find
                // it.
                name = GetUniqueVariableName(name);
                
                localVariables.Remove(expr.variable.name);
                expr.variable.name = name;
                localVariables.Add(name, expr.variable);
            }
        }

        /// <summary>
        /// Appends the smallest positive decimal suffix that makes the name distinct from locals,
        /// globals, C reserved words and known type names. For example, if "_Lpos" is taken it
        /// tries "_Lpos1", then "_Lpos2". Digits are generated least significant first and then
        /// reversed, so 12 yields "12".
        /// </summary>
        string GetUniqueVariableName(string s)
        {
            string name = s;
            int i = 0;
            while(localVariables.ContainsKey(name) ||
                globalVariables.ContainsKey(name) ||
                reservedNames.Contains(name) ||
                clangTypes.ContainsKey(name))
            {
                i++;

                var sb = new StringBuilder();
                for(int n=i; n>0; n/=10)
                    sb.Append((char)('0' + n % 10));

                sb.Reverse();

                name = s + sb.ToString();
            }

            return name;
        }

        /// <summary>
        /// Kernels are always void, always carry the kernel qualifier, and get the shared-memory
        /// parameter only when use_shared_mem is set. The position values are built after
        /// beginFunction, so their temporaries and assignments belong to this kernel's body and
        /// come before any statement the caller adds next.
        /// </summary>
        public ValueRef beginKernel(string kernelName, LLVMKernelFlags flags, int dims, params LLVMArgumentDecl[] args)
        {
            var argList = new List<LLVMArgumentDecl>(args);
            AddressSpace paramsAddressSpace = AddressSpace.Generic;
            FunctionFlags functionFlags = FunctionFlags.KernelFunction;

            switch(target)
            {
                case LLVMTarget.Generic_OpenCL:
                    break;
            }

            if((flags & LLVMKernelFlags.use_shared_mem) > 0)
            {
                functionFlags |= FunctionFlags.UsesSharedMemory;
            }

            var kernelFunc = beginFunction(kernelName, void_TYPE, paramsAddressSpace, functionFlags, argList.ToArray());

            switch(target)
            {
                case LLVMTarget.Generic_OpenCL:
                    if((flags & LLVMKernelFlags.has_pos) > 0)
                    {
                        // Each requested query becomes one temporary initialized at the top of the
                        // body; flags that are not set add nothing to the output.
                        kernel.pos = CL_MakePos(dims);
                    }

                    if((flags & LLVMKernelFlags.has_blkpos) > 0)
                    {
                        kernel.blkpos = CL_MakeBlkPos(dims);
                    }

                    if((flags & LLVMKernelFlags.has_blkdim) > 0)
                    {
                        kernel.blkdim = CL_MakeBlkDim(dims);
                    }

                    if((flags & LLVMKernelFlags.has_blkidx) > 0)
                    {
                        kernel.blkidx = CL_MakeBlkIdx(dims);
                    }

                    if((flags & LLVMKernelFlags.has_blkcnt) > 0)
                    {
                        kernel.blkcnt = CL_MakeBlkCnt(dims);
                    }

                    if((flags & LLVMKernelFlags.has_warpsize) > 0)
                    {
                        kernel.warpsize = CL_MakeWarpSize();
                    }

                    break;
            }

            // SaveSourceCodeToFile checks this list and writes nothing for an OpenCL target that
            // began no kernel.
            kernelFunctions.Add(kernelName);
            return kernelFunc;
        }

        /// <summary>
        /// Builds an int or ivec value from an OpenCL work-item query. Dimensions are listed in
        /// reverse, so element 0 of the vector comes from dimension dims-1. For example, with
        /// dims=2 the call is "qcl_make_int2(get_global_id(1), get_global_id(0))". Only 1 to 3
        /// dimensions are accepted; anything else throws NotSupportedException. The value is stored
        /// in a temporary and renamed, which makes the name unique per call.
        /// </summary>
        private ValueRef CL_Builtin(string varName, string clname, int dims)
        {
            switch(dims)
            {
                case 1:
                    // One dimension stays a plain int taken from dimension 0, so no helper or
                    // vector type is needed.
                    this.push(new ParametricExpression(this.int_TYPE, string.Format("{0}(0)", clname)));
                    break;

                case 2:
                    this.push(new ParametricExpression(this.ivecXtype(2), string.Format("qcl_make_int2({0}(1), {0}(0))", clname)));
                    // The first call writes the qcl_make_int2 helper into contentBuilder;
                    // ivecXtype also registers ivec2 in clangTypes, so its struct definition is
                    // emitted with the others.
                    this.declareMakeFunction(this.ivecXtype(2), 2);
                    break;

                case 3:
                    this.push(new ParametricExpression(this.ivecXtype(3), string.Format("qcl_make_int3({0}(2), {0}(1), {0}(0))", clname)));
                    this.declareMakeFunction(this.ivecXtype(3), 3);
                    break;

                default:
                    throw new NotSupportedException();
            }

            this.alloc();
            this.name(varName);

            // The temporary reference is taken back off the stack, so the stack ends as it began.
            return this.Pop();
        }

        private ValueRef CL_MakePos(int dims)
        {
            // Every built-in passes "pos" as its name. GetUniqueVariableName then turns later ones
            // into "_Lpos1", "_Lpos2" and so on.
            return this.CL_Builtin("pos", "get_global_id", dims);
        }

        private ValueRef CL_MakeBlkIdx(int dims)
        {
            return this.CL_Builtin("pos", "get_group_id", dims);
        }

        private ValueRef CL_MakeBlkDim(int dims)
        {
            return this.CL_Builtin("pos", "get_local_size", dims);
        }

        private ValueRef CL_MakeBlkPos(int dims)
        {
            return this.CL_Builtin("pos", "get_local_id", dims);
        }

        private ValueRef CL_MakeBlkCnt(int dims)
        {
            return this.CL_Builtin("pos", "get_num_groups", dims);
        }

        /// <summary>
        /// The warp size is returned as the fixed constant 32, not as a value queried from the
        /// device.
        /// </summary>
        private ValueRef CL_MakeWarpSize()
        {
            return new ConstantExpr<int>(this.int_TYPE, 32);
        }

        /// <summary>
        /// Emits the function body. Locals are declared first, grouped by their C type, followed by
        /// the statements and the closing brace. Input and output arguments are skipped because
        /// they already appear in the signature. Local and statement lists are cleared afterwards,
        /// so one generator instance can emit the next function.
        /// </summary>
        public void endFunction()
        {
            // This brace goes through WriteLine(string), so everything after it, declarations
            // included, is indented by one tab.
            writer.WriteLine("{");

            // Each group becomes one declaration line, for example "int L_a, L_b;". Temporaries
            // and the _ret variables created by branch are included here; arguments are not.
            foreach(var local in localVariables.Where(p=>(p.Value.flags & (VariableFlags.IsInputArg | VariableFlags.IsOutputArg)) == 0)
                                               .GroupBy(p => p.Value.type.typeAlias))
            {
                // A pointer typeAlias ends in "*", which in C binds only to the first declarator.
                // The remaining names are therefore joined with ", *". For example, with "global
                // float*" and names a and b, the output is "global float* a, *b;".
                if(local.First().Value.type is ClangPointerTypeRef)
                    writer.WriteLine("{0} {1};", local.Key, string.Join(", *", local.Select(m=>m.Value.name)));
                else
                    writer.WriteLine("{0} {1};", local.Key, string.Join(", ", local.Select(m=>m.Value.name)));
            }

            foreach(var statement in statements)
            {
                // Labels are written one indent level further out than surrounding statements so
                // they stand out in the body.
                var debug = statement as LabelStatement;
                if(debug != null)
                    writer.Outdent();

                // Statements that print exactly "{" or "}" move the indent through
                // WriteLine(string), so control blocks nest; a statement emptied by Nop or hidden
                // by its filter prints as a blank line.
                writer.WriteLine(statement.ToString());

                if(debug != null)
                    writer.Indent();
            }
            // The closing brace outdents back to the function's base level before it is written.
            writer.WriteLine("}");

            // Helper functions written into contentBuilder while this body was being built already
            // sit there, so they precede this function in the output.
            writer.Flush(this.contentBuilder);

            localVariables.Clear();
            statements.Clear();
        }

        /// <summary>
        /// Kernels close exactly like other functions; the kernel name was already recorded by
        /// beginKernel.
        /// </summary>
        public void endKernel()
        {
            endFunction();
        }

        public void cancelFunction()
        {
        }

        /// <summary>
        /// index is 0-based over the arguments given to the most recent beginFunction; an
        /// out-of-range index throws IndexOutOfRangeException. These Variable objects are separate
        /// from the locals registered for the same arguments, though the names match.
        /// </summary>
        public void readArg(int index)
        {
            this.stack.Push(new VariableRefExpression(functionArgs[index]));
        }

        /// <summary>
        /// Counts declared arguments only; the shared-memory parameter is not included.
        /// </summary>
        public int argCount
        {
            get
            {
                return functionArgs.Length;
            }
        }

        /// <summary>
        /// constInt and constInt32 both give int-typed literals. Integer literals print through
        /// ToString, so the C type recorded for later casts and printing comes from typeRef, not
        /// from the literal text.
        /// </summary>
        public void constInt(int val)
        {
            stack.Push(new ConstantExpr<int>(int_TYPE, val));
        }

        /// <summary>
        /// Printed as 1 or 0 but typed bool, which print treats as an integer and formats with %d.
        /// </summary>
        public void constInt1(bool val)
        {
            stack.Push(new ConstantExpr<bool>(bool_TYPE, val));
        }
        
        public void constInt8(sbyte val)
        {
            stack.Push(new ConstantExpr<sbyte>(sbyte_TYPE, val));
        }

        public void constInt16(Int16 val)
        {
            stack.Push(new ConstantExpr<Int16>(short_TYPE, val));
        }

        public void constInt32(Int32 val)
        {
            stack.Push(new ConstantExpr<Int32>(int_TYPE, val));
        }

        public void constInt64(Int64 val)
        {
            stack.Push(new ConstantExpr<Int64>(long_TYPE, val));
        }

        public void constUInt8(byte val)
        {
            stack.Push(new ConstantExpr<byte>(byte_TYPE, val));
        }
        
        public void constUInt16(UInt16 val)
        {
            stack.Push(new ConstantExpr<UInt16>(word_TYPE, val));
        }
        
        public void constUInt32(UInt32 val)
        {
            stack.Push(new ConstantExpr<UInt32>(uint_TYPE, val));
        }
        
        public void constUInt64(UInt64 val)
        {
            stack.Push(new ConstantExpr<UInt64>(ulong_TYPE, val));
        }

        /// <summary>
        /// Infinities and NaN use the OpenCL macros, since they have no literal form. In
        /// single-precision mode an "f" suffix keeps the literal from being double, for example
        /// "(scalar)0.5f".
        /// </summary>
        public void constScalar(double val)
        {
            // Example: 3 in single-precision mode gives "(scalar)3.0f", and 0.1 in double mode
            // gives "(scalar)0.1". Every finite value ends up inside a cast template, not a bare
            // ConstantExpr.
            if(Double.IsPositiveInfinity(val))
                stack.Push(new ParametricExpression(scalar_TYPE, "INFINITY"));
            else if(Double.IsNegativeInfinity(val))
                stack.Push(new ParametricExpression(scalar_TYPE, "(-INFINITY)"));
            else if(Double.IsNaN(val))
                stack.Push(new ParametricExpression(scalar_TYPE, "NAN"));
            else if(typeEnv.ScalarType == ScalarTypes.Single)
                stack.Push(new ParametricExpression(scalar_TYPE, "(scalar){0}f", new ConstantExpr<double>(scalar_TYPE, val)));
            else
                stack.Push(new ParametricExpression(scalar_TYPE, "(scalar){0}", new ConstantExpr<double>(scalar_TYPE, val)));
        }

        /// <summary>
        /// Each part goes through constScalar, so infinite and NaN parts use the same macros, and
        /// the pair becomes "make_complex(re, im)". The result has no flags, so it is copied into a
        /// temporary when used as an operand.
        /// </summary>
        public void constComplex(Quasar.Computations.Math.Complex a)
        {
            constScalar(a.re);
            var r = stack.Pop();
            constScalar(a.im);
            var i = stack.Pop();
            stack.Push(new ParametricExpression(complex_TYPE, "make_complex({0}, {1})", r, i));
        }

        /// <summary>
        /// Only double quotes are escaped. Backslashes and control characters in the text are
        /// copied as they are.
        /// </summary>
        public void constString(string val)
        {
            // Example: the text say "hi" becomes the C literal "say \"hi\"". The resulting
            // ConstantExpr is typed string_TYPE, which print and printf rely on.
            stack.Push(new ConstantExpr<string>(string_TYPE, string.Format(@"""{0}""", val.Replace(@"""", @"\"""))));
        }

        public void constNullPtr(TypeRef typeRef, bool addPointer)
        {
            // Example: a type spelled "global float*" gives "(global float*)NULL", typed as given.
            stack.Push(new ParametricExpression(typeRef, string.Format("({0})NULL", ((ClangTypeRef)typeRef).typeAlias)));
        }

        public void constStruct(int count)
        {
            throw new NotImplementedException();
        }

        public void constStruct(TypeRef typeRef, int count)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Creates a fresh local named by GenerateName and pushes a reference to it, without
        /// assigning anything. varId is never reset, so temporary names keep growing across all
        /// functions of the module.
        /// </summary>
        public void alloc(TypeRef valueType)
        {
            var name = GenerateName(this.varId++);
            var val = new Variable() { name = name, type = (ClangTypeRef)valueType };
            localVariables.Add(val.name, val);
            stack.Push(new VariableRefExpression(val));
        }

        public void arrayAlloc(TypeRef elemType)
        {
            throw new NotImplementedException();
        }

        public TypeRef typeOf(ValueRef valueRef)
        {
            return ((Expression)valueRef).typeRef;
        }

        /// <summary>
        /// Marked Simple, so it is printed at each use instead of being copied into a temporary.
        /// Example: "sizeof(struct vec3)".
        /// </summary>
        public void sizeOf(TypeRef typeRef)
        {
            stack.Push(new ParametricExpression(sizet_TYPE, string.Format("sizeof({0})", ((ClangTypeRef)typeRef).typeAlias), Expression.Flags.Simple));
        }

        /// <summary>
        /// Pops a value, creates a temporary of its type, pushes the temporary and records "tmp =
        /// value;". The net effect replaces the value on top with a variable reference and fixes
        /// where the value is computed.
        /// </summary>
        public void alloc()
        {
            var obj = stack.Pop();
            alloc(obj.typeRef);
            var varref = ((VariableRefExpression)this.tag());
            addAssignmentStatement(varref.variable, obj);
        }

        /// <summary>
        /// Pops count values but fills the array from the end, so args[0] is the deepest value,
        /// which is the first argument pushed. Popping more values than the stack holds throws
        /// InvalidOperationException.
        /// </summary>
        public ValueRef[] Pop(int count)
        {
            var args = new ValueRef[count];

            for(int i=0; i<count; i++)
            {
                // Example: with a, b, c pushed and count 3, args is [a, b, c], so args[i] matches
                // placeholder {i} in the call templates.
                args[count - 1 - i] = stack.Pop();
            }

            return args;
        }

        /// <summary>
        /// Decides whether an operand may be repeated inline or must be materialized. Variable
        /// references and expressions whose flags are exactly Simple are returned as they are.
        /// Anything else is assigned to a fresh temporary, so it is evaluated once, at this point
        /// in statement order, even when the caller uses it several times, as the vector loops do.
        /// </summary>
        private Expression alloc(ValueRef _value)
        {
            var val = (Expression)_value;
            var valref =  val as VariableRefExpression;

            if(valref != null)
                return val; 

            // This is an equality test, not a bit test: GetFlags on a ParametricExpression returns
            // exactly one of Simple, ChangesProgramState or None, and only Simple avoids a
            // temporary. Constants report Simple and pass through.
            if(val.GetFlags() == Expression.Flags.Simple)
            {
                return val;
            }

            push(val);

            alloc();
            return stack.Pop();
        }

        public ValueRef Pop()
        {
            return this.stack.Pop();
        }

        public void push(ValueRef val)
        {
            // Only Expression values are accepted; anything else throws InvalidCastException.
            stack.Push((Expression)val);
        }

        /// <summary>
        /// For complex-valued vectors, twice as many values are popped and consumed in pairs, real
        /// then imaginary, one pair per element.
        /// </summary>
        public void make_vecX(TypeRef vecXtype, int count, bool complexValued = false)
        {
            var elemType = (ClangTypeRef)vecElemType(vecXtype);

            var args = complexValued ? Pop(count*2) : Pop(count);

            var sb = new StringBuilder();
            
            // Example: three int elements give "qcl_make_int3({0}, {1}, {2})". Two complex
            // elements give "qcl_make_complex_t2(make_complex({0}, {1}), make_complex({2}, {3}))",
            // because the element baseName is complex_t.
            sb.AppendFormat("qcl_make_{0}{1}(", elemType.baseName, count);

            for(int i=0; i<count; i++)
            {
                if(i > 0)
                    sb.Append(", ");

                if(complexValued)
                {
                    sb.AppendFormat("make_complex({{{0}}}, {{{1}}})", 2*i, 2*i+1);
                }
                else
                {
                    sb.AppendFormat("{{{0}}}", i);
                }
            }
            sb.Append(")");

            // The helper is written into contentBuilder before this function's body is flushed, so
            // its definition precedes the call.
            declareMakeFunction(vecXtype, count);
            
            stack.Push(new ParametricExpression(vecXtype, sb.ToString(), Cast(args)));
        }

        /// <summary>
        /// Emits a constructor for a vector struct at most once per name. Presence in
        /// globalVariables marks it as already written. The function goes straight into
        /// contentBuilder, ahead of whatever function is currently being built. Parameters reuse
        /// GenerateName, so element i is the parameter named for i.
        /// </summary>
        private void declareMakeFunction(TypeRef _vecxType, int count)
        {
            var sb = new StringBuilder();
            var vecxType = (ClangTypeRef)_vecxType;
            var elemType = (ClangTypeRef)vecElemType(vecxType);

            var name = string.Format("qcl_make_{0}{1}", elemType.baseName, count);
            Variable var;
            if(globalVariables.TryGetValue(name, out var))
                return; //already declared

            // INLINE is written as a bare name; this generator writes no definition for it.
            sb.AppendFormat("INLINE {0} {1}(", vecxType.typeAlias, name);

            for(int i=0; i<count; i++)
            {
                if(i > 0)
                    sb.Append(", ");

                sb.AppendFormat("{0} {1}", elemType.typeAlias, GenerateName(i));
            }

            sb.AppendLine(")");
            sb.AppendLine("{");

            // Example for ivec2: signature "INLINE struct ivec2 qcl_make_int2(int L_a, int L_b)"
            // and body "struct ivec2 result = { .el = { L_a, L_b }};". The closing text below is a
            // plain AppendLine, so its doubled brace stays doubled and closes both initializer
            // levels.
            sb.AppendFormat("\t{0} result = {{ .el = {{ ", vecxType.typeAlias);
            
            for(int i=0; i<count; i++)
            {
               if(i > 0)
                    sb.Append(", ");

               sb.AppendFormat("{0}", GenerateName(i));
            }

            sb.AppendLine(" }};");
            sb.AppendLine("\treturn result;");
            sb.AppendLine("}");
            sb.AppendLine();

            // The entry is a plain Variable that only marks the helper as written for the
            // duplicate check above; it has no type and no handler.
            this.globalVariables.Add(name, var = new Variable() {
                name = name,
                flags = VariableFlags.Function
            });

            // AppendLine adds one more newline after the blank line already in sb, so consecutive
            // helpers are separated by two empty lines.
            this.contentBuilder.AppendLine(sb.ToString());
        }

        /// <summary>
        /// Emits a constructor for a struct at most once per name, with one parameter per field,
        /// named after the field. Fields are initialized positionally, in field order.
        /// </summary>
        private void declareMakeFunction(ClangStructTypeRef structType)
        {
            var sb = new StringBuilder();
            var name = string.Format("qcl_make_{0}", structType.baseName);

            Variable var;
            if(globalVariables.TryGetValue(name, out var))
                return; //already declared

            sb.AppendFormat("INLINE {0} {1}(", structType.typeAlias, name);

            for(int i=0; i<structType.fields.Count; i++)
            {
                var field = structType.fields[i];

                if(i > 0)
                    sb.Append(", ");

                // Example for a struct with fields data and dim1: parameters "global float* data,
                // int dim1" and body "struct NAME result = { data, dim1 };".
                sb.AppendFormat("{0} {1}", field.fieldType.typeAlias, field.fieldName);
            }
            sb.AppendLine(")");
            sb.AppendLine("{");

            sb.AppendFormat("\t{0} result = {{ ", structType.typeAlias);
        
            for(int i=0; i<structType.fields.Count; i++)
            {
                var field = structType.fields[i];

                if(i > 0)
                    sb.Append(", ");
                
                sb.AppendFormat("{0}", field.fieldName);
            }

            sb.AppendLine(" };");
            sb.AppendLine("\treturn result;");
            sb.AppendLine("}");
            sb.AppendLine();

            this.globalVariables.Add(name, var = new Variable() {
                name = name,
                flags = VariableFlags.Function
            });

            this.contentBuilder.AppendLine(sb.ToString());
        }

        /// <summary>
        /// Same as make_vecX, then alloc binds the result to a temporary, so the stack holds a
        /// variable reference that element stores can write through.
        /// </summary>
        public void make_vecX_ptr(TypeRef vecXtype, int count)
        {
            make_vecX(vecXtype, count);
            alloc();
        }

        /// <summary>
        /// Same pattern for structs: the constructed value is bound to a temporary.
        /// </summary>
        public void make_struct_ptr(TypeRef structType, int count)
        {
            make_struct(structType, count);
            alloc();
        }

        /// <summary>
        /// The C name is taken from the word after "struct " in the alias, matching the constructor
        /// emitted by declareMakeFunction.
        /// </summary>
        public void make_struct(TypeRef _structType, int count)
        {
            var structType = (ClangStructTypeRef)_structType;

            // The helper declared below takes one parameter per field, so count must equal the
            // field count for the emitted call to fit its definition.
            var args = Pop(count);
            
            var sb = new StringBuilder();

            sb.AppendFormat("qcl_make_{0}(", structType.typeAlias.Split(' ')[1]);
            for(int i=0; i<count; i++)
            {
               if(i > 0)
                     sb.Append(", ");

                sb.AppendFormat("{{{0}}}", i);
            }
            sb.Append(")");

            declareMakeFunction(structType);
            stack.Push(new ParametricExpression(structType, sb.ToString(), Cast(args)));
        }

        /// <summary>
        /// Pops the value and then the destination. A destination variable of pointer type
        /// receiving a non-pointer value is written through with "*dst = value". A pointer
        /// receiving a pointer is assigned directly, as is any non-pointer variable. Any other
        /// expression used as a destination is dereferenced.
        /// </summary>
        public void store()
        {
            var value = this.stack.Pop();
            var dst = this.stack.Pop();

            var dstVarRef = dst as VariableRefExpression;

            if(dstVarRef != null)
            {
                // Example: dst p typed "global float*" with value x gives "*p = x;"; a scalar dst
                // v gives "v = x;", which becomes v's definition if it is the first assignment.
                if(dst.typeRef is ClangPointerTypeRef && !(value.typeRef is ClangPointerTypeRef))
                    addMiscStatement("*{0} = {1}", dst, value);
                else
                    addAssignmentStatement(dstVarRef.variable, value);
            }
            else
            {
                addMiscStatement("*{0} = {1}", dst, value);
            }
        }

        public void storeAligned()
        {
            // Aligned stores produce the same text as plain stores.
            store();
        }

        /// <summary>
        /// Dereferences pointer-typed values. Plain variables and composite expressions are taken
        /// to be loaded already and are pushed back unchanged. Constants are rejected with
        /// NotSupportedException.
        /// </summary>
        public void load()
        {
            var ptr = this.stack.Pop();
            var ptrType = ptr.typeRef as ClangPointerTypeRef;
            if(ptrType != null)
                stack.Push(new ParametricExpression(ptrType.baseClass, "(*{0})", ptr));
            else if(ptr is VariableRefExpression ||
                (ptr is ParametricExpression))
            {
                stack.Push(ptr);
            }
            else
                throw new NotSupportedException();
        }

        public void loadAligned()
        {
            load();
        }

        /// <summary>
        /// Only direct references to registered functions can be called. The handler pops the
        /// arguments and pushes the result, so the stack effect is whatever that handler does.
        /// </summary>
        public void call(ValueRef function, int nArgs)
        {
            if(!(function is VariableRefExpression))
                throw new InvalidOperationException("C lang back-end: function pointer calls are currently not supported!");

            var func = ((VariableRefExpression)function).variable;
            
            
            if((func.flags & VariableFlags.Function) == 0)
                throw new KernelFunctionGeneratorException("Attempt to call variable `{0}` as a function!", func.name);

            ((FunctionDef)func).handler(nArgs);
        }

        /// <summary>
        /// Applies a scalar operator element by element. Operands are materialized first because
        /// each one is read once per element. The result vector takes the left operand's type.
        /// </summary>
        private void opScalarVec(OperatorTypes op, int vectorLength)
        {
            if(op == OperatorTypes.OP_NEGATE || op == OperatorTypes.OP_INVERT)
            {
                // Unary operators read one materialized operand once per element.
                var tag = alloc(this.stack.Pop());

                for(int i=0; i<vectorLength; i++)
                {
                    this.stack.Push(tag);
                    this.readVecX(i);
                    this.opScalar(op);
                }
                
                // make_vecX pops the vectorLength element results just pushed, in element order;
                // typing the result as the operand's type keeps a vec3 a vec3.
                this.make_vecX(tag.typeRef, vectorLength, false);
            }
            else
            {
                // The right operand is on top, so it is popped first; elements are then read left
                // before right, keeping opScalar's operand order.
                var rtag = alloc(this.stack.Pop());
                var ltag = alloc(this.stack.Pop());

                for(int i=0; i<vectorLength; i++)
                {
                    this.stack.Push(ltag);
                    this.readVecX(i);
                    this.stack.Push(rtag);
                    this.readVecX(i);
                    this.opScalar(op);
                }
                
                this.make_vecX(ltag.typeRef, vectorLength, false);
            }
        }

        /// <summary>
        /// Without vectorLength both operands are scalars and one C expression is pushed; with it
        /// the work goes element by element through opScalarVec.
        /// </summary>
        public void opScalar(OperatorTypes op, int? vectorLength = null)
        {
            if(vectorLength != null)
            {
                this.opScalarVec(op, vectorLength.Value);
                return;
            }

            if(op == OperatorTypes.OP_NEGATE)
            {
                // Unary forms wrap the popped value directly, without alloc, and mark the result
                // Simple; GetFlags still lowers that to None when the operand itself is not
                // Simple.
                push(new ParametricExpression(scalar_TYPE, "(-{0})", Expression.Flags.Simple, stack.Pop()));
                return;
            }
            else if(op == OperatorTypes.OP_INVERT)
            {
                // Invert on a scalar is a zero test: "(x == 0)" gives 1 for 0 and 0 otherwise.
                push(new ParametricExpression(scalar_TYPE, "({0} == 0)", Expression.Flags.Simple, stack.Pop()));
                return;
            }

            // The right operand is on top of the stack, so a is the right-hand side and b the
            // left. The expression is built as (b, a), which makes {0} the left operand. For
            // example, pushing x then y with Sub yields "(x - y)".
            string format;
            var a = alloc(stack.Pop());
            var b = alloc(stack.Pop());

            
            switch(op)
            {
                case OperatorTypes.OP_ADD:
                    format = "({0} + {1})";
                    break;

                case OperatorTypes.OP_SUB:
                    format = "({0} - {1})";
                    break;

                case OperatorTypes.OP_MULTIPLY:
                case OperatorTypes.OP_PW_MULTIPLY:
                    format = "({0} * {1})";
                    break;
                    
                case OperatorTypes.OP_DIVIDE:
                case OperatorTypes.OP_PW_DIVIDE:
                    format = "({0} / {1})";
                    break;

                case OperatorTypes.OP_POW:
                case OperatorTypes.OP_PW_POW:
                    // The casts to scalar make pow, fmod, min and max pick the scalar overload
                    // even when an operand is an integer.
                    format = "pow((scalar){0}, (scalar){1})";
                    break;

                case OperatorTypes.OP_REMAINDER:
                    format = "fmod((scalar){0}, (scalar){1})";
                    break;

                case OperatorTypes.OP_MIN:
                    format = "min((scalar){0}, (scalar){1})";
                    break;

                case OperatorTypes.OP_MAX:
                    format = "max((scalar){0}, (scalar){1})";
                    break;

                case OperatorTypes.OP_LESS:
                    format = "({0} < {1})";
                    break;

                case OperatorTypes.OP_LESSOREQ:
                    format = "({0} <= {1})";
                    break;

                case OperatorTypes.OP_GREATER:
                    format = "({0} > {1})";
                    break;

                case OperatorTypes.OP_GREATEROREQ:
                    format = "({0} >= {1})";
                    break;

                case OperatorTypes.OP_EQUAL:
                    format = "({0} == {1})";
                    break;

                case OperatorTypes.OP_NOTEQUAL:
                    format = "({0} != {1})";
                    break;

                // Scalars are normalized to truth values with "!= 0" so that Xor on two nonzero
                // values gives 0.
                case OperatorTypes.OP_LOG_AND:
                    format = "(({0} != 0) && ({1} != 0))";
                    break;

                case OperatorTypes.OP_LOG_OR:
                    format = "(({0} != 0) || ({1} != 0))";
                    break;

                case OperatorTypes.OP_LOG_XOR:
                    format = "(({0} != 0) ^ ({1} != 0))";
                    break;

                default:
                    throw new NotSupportedException();
            }

            // Every result, comparisons included, is typed scalar and marked Simple. Both operands
            // went through alloc, so repeating the result inline repeats only names and Simple
            // subexpressions.
            push(new ParametricExpression(scalar_TYPE, format, Expression.Flags.Simple, b, a));
        }

        /// <summary>
        /// Leaves the stack unchanged; the value keeps its current C type. The two downcasts below
        /// behave the same way.
        /// </summary>
        public void upcastI1toI32(int? vectorLength = null)
        {
        }

        public void downcastI32toI1()
        {
        }

        public void downcastToInt()
        {
        }

        /// <summary>
        /// Same element-wise scheme as opScalarVec, using the integer operators.
        /// </summary>
        private void opIntVec(OperatorTypes op, int vectorLength)
        {
            if(op == OperatorTypes.OP_NEGATE || op == OperatorTypes.OP_INVERT)
            {
                var tag = alloc(stack.Pop());

                for(int i=0; i<vectorLength; i++)
                {
                    this.stack.Push(tag);
                    readVecX(i);
                    opInt(op);
                }
                
                this.make_vecX(tag.typeRef, vectorLength, false);
            }
            else
            {
                var rtag = alloc(this.stack.Pop());
                var ltag = alloc(this.stack.Pop());

                for(int i=0; i<vectorLength; i++)
                {
                    this.stack.Push(ltag);
                    readVecX(i);
                    this.stack.Push(rtag);
                    readVecX(i);
                    opInt(op);
                }
                
                this.make_vecX(ltag.typeRef, vectorLength, false);
            }
        }

        public void opInt(OperatorTypes op, int? vectorLength = null)
        {
            if(vectorLength != null)
            {
                opIntVec(op, vectorLength.Value);
                return;
            }
            else
            {
                if(op == OperatorTypes.OP_NEGATE)
                {
                    push(new ParametricExpression(int_TYPE, "(-{0})", Expression.Flags.Simple, stack.Pop()));
                    return;
                }
                else if(op == OperatorTypes.OP_INVERT)
                {
                    // Integer invert is logical not, "(!x)", which gives 1 for 0 and 0 for any
                    // other value.
                    push(new ParametricExpression(int_TYPE, "(!{0})", Expression.Flags.Simple, stack.Pop()));
                    return;
                }
            }

            // Same operand order as opScalar: a is the top of the stack (right-hand side) and b is
            // the left-hand side, so {0} is b.
            string format;
            var a = alloc(stack.Pop());
            var b = alloc(stack.Pop());

            switch(op)
            {
                case OperatorTypes.OP_ADD:
                    format = "({0} + {1})";
                    break;

                case OperatorTypes.OP_SUB:
                    format = "({0} - {1})";
                    break;

                case OperatorTypes.OP_MULTIPLY:
                case OperatorTypes.OP_PW_MULTIPLY:
                    format = "({0} * {1})";
                    break;
                    
                case OperatorTypes.OP_DIVIDE:
                case OperatorTypes.OP_PW_DIVIDE:
                    format = "({0} / {1})";
                    break;

                // For integers these operators map to bitwise &, | and ^, so 2 And 1 gives 0 here,
                // while opLogical would give 1.
                case OperatorTypes.OP_LOG_AND:
                    format = "({0} & {1})";
                    break;

                case OperatorTypes.OP_LOG_OR:
                    format = "({0} | {1})";
                    break;

                case OperatorTypes.OP_LOG_XOR:
                    format = "({0} ^ {1})";
                    break;

                case OperatorTypes.OP_REMAINDER:
                    format = "({0} % {1})";
                    break;

                case OperatorTypes.OP_POW:
                case OperatorTypes.OP_PW_POW:
                    // powii is called by name here. It is expected from the included header, since
                    // this generator never declares it.
                    format = "powii({0}, {1})";
                    break;

                case OperatorTypes.OP_LESS:
                    format = "({0} < {1})";
                    break;

                case OperatorTypes.OP_LESSOREQ:
                    format = "({0} <= {1})";
                    break;

                case OperatorTypes.OP_GREATER:
                    format = "({0} > {1})";
                    break;

                case OperatorTypes.OP_GREATEROREQ:
                    format = "({0} >= {1})";
                    break;

                case OperatorTypes.OP_EQUAL:
                    format = "({0} == {1})";
                    break;

                case OperatorTypes.OP_NOTEQUAL:
                    format = "({0} != {1})";
                    break;

                case OperatorTypes.OP_SHIFTLEFT:
                    format = "({0} << {1})";
                    break;

                case OperatorTypes.OP_SHIFTRIGHT:
                    format = "({0} >> {1})";
                    break;

                // The casts to int make both operands the same integer type for min and max.
                case OperatorTypes.OP_MIN:
                    format = "min((int){0}, (int){1})";
                    break;

                case OperatorTypes.OP_MAX:
                    format = "max((int){0}, (int){1})";
                    break;

                default:
                    throw new NotSupportedException();
            }

            // Results are int-typed and Simple, as in the scalar forms, and {0} is the left
            // operand.
            push(new ParametricExpression(int_TYPE, format, Expression.Flags.Simple, b, a));
        }

        /// <summary>
        /// Only Not, And, Or and Xor get logical forms here. Every other operator falls through to
        /// opInt with both operands restored to their original stack positions.
        /// </summary>
        public void opLogical(OperatorTypes op)
        {
            if(op == OperatorTypes.OP_INVERT)
            {
                push(new ParametricExpression(int_TYPE, "(!{0})", Expression.Flags.Simple, stack.Pop()));
                return;
            }

            string format;
            // Operands are materialized before the operator is known, so the fall-through to opInt
            // receives these temporaries, not the original expressions; opInt keeps them as they
            // are, since alloc returns variable references unchanged.
            var a = alloc(stack.Pop());
            var b = alloc(stack.Pop());

            switch(op)
            {
                case OperatorTypes.OP_LOG_AND:
                    format = "({0} && {1})";
                    break;

                case OperatorTypes.OP_LOG_OR:
                    format = "({0} || {1})";
                    break;

                case OperatorTypes.OP_LOG_XOR:
                    format = "({0} ^ {1})";
                    break;

                default:
                    stack.Push(b);
                    stack.Push(a);
                    opInt(op);
                    return;
            }

            push(new ParametricExpression(int_TYPE, format, Expression.Flags.Simple, b, a));
        }

        public void makeComplex()
        {
            // The stack holds the real part with the imaginary part on top.
            var imag = stack.Pop();
            var real = stack.Pop();

            stack.Push(new ParametricExpression(complex_TYPE, "make_complex({0}, {1})", real, imag));
        }

        public void realPart()
        {
            // real() and imag() are called by name; this generator writes no definition for them,
            // nor for make_complex or the cplx_ helpers.
            stack.Push(new ParametricExpression(scalar_TYPE, "real({0})", stack.Pop()));
        }

        public void imaginaryPart()
        {
            stack.Push(new ParametricExpression(scalar_TYPE, "imag({0})", stack.Pop()));
        }

        public bool isConst(ValueRef value)
        {
            // constScalar wraps every value in a cast template, so scalar constants report false
            // here, while integer, bool and string constants report true.
            return value is ConstantExprBase;
        }

        /// <summary>
        /// Builds one printf statement, with one format specifier per argument and a trailing
        /// newline. Complex values print as "re+imi". vec, cvec and ivec structs print as a
        /// bracketed list of their elements. Any other type throws.
        /// </summary>
        public void print(params ValueRef[] args)
        {
            var sb = new StringBuilder();
            var args_s = new StringBuilder();
            var args_l = new List<Expression>();

            sb.Append("printf(\"");

            for(int i=0; i<args.Length; i++)
            {
                var arg = args[i];
                var argtype = (ClangTypeRef)this.typeOf(arg);

                // Each argument adds ", " plus its values to args_s. The placeholder index is
                // args_l.Count before the add, so indices stay aligned with args_l even when one
                // argument needs two values.
                args_s.Append(", ");

                if(argtype.Equals(scalar_TYPE) || argtype.Equals(float32_TYPE) || argtype.Equals(float64_TYPE))
                {
                    sb.Append("%g");
                    args_s.AppendFormat("{{{0}}}", args_l.Count);
                    args_l.Add((Expression)arg);
                }
                else if(argtype.Equals(int_TYPE) || argtype.Equals(byte_TYPE) ||
                        argtype.Equals(word_TYPE) || argtype.Equals(long_TYPE) ||
                        argtype.Equals(sbyte_TYPE) || argtype.Equals(short_TYPE) ||
                        argtype.Equals(uint_TYPE) || argtype.Equals(ulong_TYPE) ||
                        argtype.Equals(bool_TYPE))
                {
                    sb.Append("%d");
                    args_s.AppendFormat("{{{0}}}", args_l.Count);
                    args_l.Add((Expression)arg);
                }
                else if(argtype.Equals(complex_TYPE))
                {
                    sb.Append("%g+%gi");
                    // Both uses refer to the same child, which is printed twice. Example: x
                    // (scalar) and n (int) give printf("%g%d\n", x, n); with no separator between
                    // the two specifiers.
                    args_s.AppendFormat("({{{0}}}).x,({{{0}}}).y", args_l.Count);
                    args_l.Add((Expression)arg);
                }
                else if(argtype.Equals(string_TYPE))
                {
                    sb.Append("%s");
                    args_s.AppendFormat("{{{0}}}", args_l.Count);
                    args_l.Add((Expression)arg);
                }
                else
                {
                    if(argtype is ClangStructTypeRef)
                    {
                        if(argtype.baseName.StartsWith("vec") ||
                            argtype.baseName.StartsWith("cvec") ||
                            argtype.baseName.StartsWith("ivec"))
                        {
                            if(((ClangStructTypeRef)argtype).fields.Count == 1 &&
                                ((ClangStructTypeRef)argtype).fields[0].fieldName == "el")
                            {
                                var elType = ((ClangStructTypeRef)argtype).fields[0];

                                sb.Append("[");

                                for(int j=0; j<elType.arrayCount; j++)
                                {
                                    if(j > 0)
                                    {
                                        sb.Append(",");
                                        args_s.Append(",");
                                    }
                                    
                                    if(elType.fieldType.Equals(int_TYPE))
                                    {
                                        sb.Append("%d");
                                        // Example for a vec3 argument v: specifiers "[%g,%g,%g]"
                                        // and values "v.el[0],v.el[1],v.el[2]".
                                        args_s.AppendFormat("{{{0}}}.el[{1}]", args_l.Count, j);
                                    }
                                    else if(elType.fieldType.Equals(scalar_TYPE))
                                    {
                                        sb.Append("%g");
                                        args_s.AppendFormat("{{{0}}}.el[{1}]", args_l.Count, j);
                                    }
                                    else if(elType.fieldType.Equals(complex_TYPE))
                                    {
                                        sb.Append("%g+%gi");
                                        args_s.AppendFormat("{{{0}}}.el[{1}].x, {{{0}}}.el[{1}].y", args_l.Count, j);
                                    }
                                }

                                sb.Append("]");
                                args_l.Add((Expression)arg);

                                // continue skips the throw below, so only types that fail every
                                // check above reach it.
                                continue;
                            }
                        }
                    }

                    throw new KernelFunctionGeneratorException("print function: variables of type `{0}` can currently not be printed from within kernel/device functions!", argtype.typeAlias);
                }
            }

            // The newline is written as the two characters backslash and n, which the C compiler
            // turns into a newline inside the literal.
            sb.Append("\\n\"");
            sb.Append(args_s);
            sb.Append(")");

            // Arguments stay as children of the one statement, so each prints as its own
            // expression text inside the printf call.
            statements.Add(new MiscStatement(sb.ToString(), args_l.ToArray()));
        }

        /// <summary>
        /// The first argument is used as the format string and must be of string type. Complex
        /// arguments expand into two values, x then y, so the format needs two specifiers for each.
        /// </summary>
        public void printf(params ValueRef[] args)
        {
            // An empty call throws before any statement is added.
            if(args.Length < 1)
                throw new InvalidOperationException("printf: expecting at least 1 argument!");

            if(!(((ClangTypeRef)typeOf(args[0]))).Equals(string_TYPE))
                throw new InvalidOperationException("printf: first argument needs to be a string!");

            var sb = new StringBuilder();
            var args_l = new List<Expression>();

            sb.Append("printf(");
            sb.AppendFormat("{{{0}}}", args_l.Count);
            args_l.Add((Expression)args[0]);
            
            for(int i=1; i<args.Length; i++)
            {
                var arg = args[i];
                var argtype = (ClangTypeRef)this.typeOf(arg);

                sb.Append(", ");

                // Only string, scalar and int arguments pass through as they are; any other type
                // throws NotImplementedException. The caller's format string must supply matching
                // specifiers.
                if(argtype.Equals(string_TYPE) || argtype.Equals(scalar_TYPE) || argtype.Equals(int_TYPE))
                {
                    sb.AppendFormat("{{{0}}}", args_l.Count);
                    args_l.Add((Expression)arg);
                }
                else if(argtype.Equals(complex_TYPE))
                {
                    sb.AppendFormat("({{{0}}}).x, ({{{0}}}).y", args_l.Count);
                    args_l.Add((Expression)arg);
                }
                else
                    throw new NotImplementedException();
            }

            sb.Append(")");
            statements.Add(new MiscStatement(sb.ToString(), args_l.ToArray()));
        }

        /// <summary>
        /// Every handled type ends by adding a "{" statement, which endControlStructureBlock, or
        /// the next ElseIf or Else, closes. Headers use the Expression overload with no semicolon,
        /// and the condition stays a child node.
        /// </summary>
        public void beginControlStructureBlock(ControlStructures type, ValueRef condition)
        {
            switch(type)
            {
                case ControlStructures.If:
                    statements.Add(new MiscStatement(
                            new ParametricExpression(void_TYPE, "if ({0})", (Expression)condition), false));
                    break;

                // ElseIf and Else first close the brace opened for the preceding branch, then open
                // their own.
                case ControlStructures.ElseIf:
                    statements.Add(new MiscStatement("}"));
                    statements.Add(new MiscStatement(
                            new ParametricExpression(void_TYPE, "else if ({0})", (Expression)condition), false));
                    break;

                case ControlStructures.Else:
                    statements.Add(new MiscStatement("}"));
                    statements.Add(new MiscStatement(new ParametricExpression(void_TYPE, "else"), false));
                    break;

                case ControlStructures.While:
                    statements.Add(new MiscStatement(
                            new ParametricExpression(void_TYPE, "while ({0})", (Expression)condition), false));
                    break;

                // Repeat opens as "do {"; its condition is supplied only when the block ends.
                case ControlStructures.Repeat:
                    statements.Add(new MiscStatement(
                            new ParametricExpression(void_TYPE, "do"), false));
                    break;

                case ControlStructures.Switch:
                    statements.Add(new MiscStatement(
                            new ParametricExpression(void_TYPE, "switch ({0})", (Expression)condition), false));
                    break;

                case ControlStructures.SwitchCase:
                    throw new NotImplementedException();

                default:
                    break;
            }

            statements.Add(new MiscStatement("{"));
        }

        /// <summary>
        /// A Repeat block closes as "do { ... } while (!cond)", so the body runs again until the
        /// condition becomes true.
        /// </summary>
        public void endControlStructureBlock(ControlStructures type, ValueRef condition)
        {
            statements.Add(new MiscStatement("}"));

            switch(type)
            {
                case ControlStructures.Repeat:
                    // The while clause takes a semicolon, as the do-while form requires. Example:
                    // condition done gives the lines "}" and "while (!done);".
                    statements.Add(new MiscStatement(
                            new ParametricExpression(bool_TYPE, "while (!{0})", (Expression)condition), true));
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// With a positive step assumed, the loop uses a plain "&lt;=" bound, inclusive of the
        /// upper bound. Otherwise both sides are multiplied by sign(step) so one test covers both
        /// directions. Worked example: with step -1, lower bound 10 and upper bound 1, the test
        /// becomes -i &lt;= -1, which means i &gt;= 1, and the loop runs i = 10 down to 1.
        /// </summary>
        public void beginForLoop(
            ValueRef iteratorName,
            ValueRef lbound,
            ValueRef ubound,
            ValueRef step,
            bool assumePositiveStepValue)
        {
            // The header is built through the string constructor, whose "for (" rule drops the
            // semicolon. Iterator, bounds and step are children, so each is printed at every place
            // it appears in the header.
            statements.Add(new MiscStatement(
                    (assumePositiveStepValue
                    ? "for ({0} = {1}; {0} <= {2}; {0} += {3})"
                    : "for ({0} = {1}; sign({3})*{0} <= sign({3})*{2}; {0} += {3})"),
                    (Expression)iteratorName, (Expression)lbound,
                    (Expression)ubound, (Expression)step));
            statements.Add(new MiscStatement("{"));
        }

        public void endForLoop()
        {
            statements.Add(new MiscStatement("}"));
        }

        public void opComplex(OperatorTypes op)
        {
            if(op == OperatorTypes.OP_NEGATE)
            {
                // Negation skips alloc and sets no flags, so the call is copied into a temporary
                // when used as an operand.
                push(new ParametricExpression(complex_TYPE, "cplx_negate({0})", stack.Pop()));
                return;
            }

            // {0} is the left operand, popped second, so x then y with Sub gives "cplx_sub(x, y)".
            // Equality tests return int, every other operator complex_t.
            string format;
            var a = alloc(this.stack.Pop());
            var b = alloc(this.stack.Pop());
            var retval = complex_TYPE;

            switch(op)
            {
                case OperatorTypes.OP_ADD:
                    format = "cplx_add({0}, {1})";
                    break;

                case OperatorTypes.OP_SUB:
                    format = "cplx_sub({0}, {1})";
                    break;

                case OperatorTypes.OP_MULTIPLY:
                case OperatorTypes.OP_PW_MULTIPLY:
                    format = "cplx_mul({0}, {1})";
                    break;
                    
                case OperatorTypes.OP_DIVIDE:
                case OperatorTypes.OP_PW_DIVIDE:
                    format = "cplx_div({0}, {1})";
                    break;

                case OperatorTypes.OP_POW:
                case OperatorTypes.OP_PW_POW:
                    format = "cplx_pow({0}, {1})";
                    break;

                case OperatorTypes.OP_EQUAL:
                    format = "cplx_equal({0}, {1})";
                    retval = int_TYPE;
                    break;

                case OperatorTypes.OP_NOTEQUAL:
                    format = "cplx_notequal({0}, {1})";
                    retval = int_TYPE;
                    break;
                default:
                    throw new NotSupportedException();
            }

            push(new ParametricExpression(retval, format, Expression.Flags.Simple, b, a));
        }

        /// <summary>
        /// Same placeholder order as opComplex: {0} is the left operand, popped second. No operand
        /// types are checked here; the cplx_ helpers with the cr suffix are called by name and not
        /// defined by this generator.
        /// </summary>
        public void opComplexReal(OperatorTypes op)
        {
            string format;
            var a = alloc(this.stack.Pop());
            var b = alloc(this.stack.Pop());
            var retval = complex_TYPE;

            switch(op)
            {
                case OperatorTypes.OP_ADD:
                    format = "cplx_addcr({0}, {1})";
                    break;

                case OperatorTypes.OP_SUB:
                    format = "cplx_subcr({0}, {1})";
                    break;

                case OperatorTypes.OP_MULTIPLY:
                case OperatorTypes.OP_PW_MULTIPLY:
                    format = "cplx_mulcr({0}, {1})";
                    break;
                    
                case OperatorTypes.OP_DIVIDE:
                case OperatorTypes.OP_PW_DIVIDE:
                    format = "cplx_divcr({0}, {1})";
                    break;

                case OperatorTypes.OP_POW:
                case OperatorTypes.OP_PW_POW:
                    format = "cplx_powcr({0}, {1})";
                    break;

                case OperatorTypes.OP_EQUAL:
                    format = "cplx_equalcr({0}, {1})";
                    retval = int_TYPE;
                    break;

                case OperatorTypes.OP_NOTEQUAL:
                    format = "cplx_notequalcr({0}, {1})";
                    retval = int_TYPE;
                    break;

                default:
                    throw new NotSupportedException();
            }

            push(new ParametricExpression(retval, format, Expression.Flags.Simple, b, a));
        }

        /// <summary>
        /// Counterpart of opComplexReal using the rc helpers; operands are materialized and {0} is
        /// again the left operand.
        /// </summary>
        public void opRealComplex(OperatorTypes op)
        {
            string format;
            var a = alloc(this.stack.Pop());
            var b = alloc(this.stack.Pop());
            var retval = complex_TYPE;

            switch(op)
            {
                case OperatorTypes.OP_ADD:
                    format = "cplx_addrc({0}, {1})";
                    break;

                case OperatorTypes.OP_SUB:
                    format = "cplx_subrc({0}, {1})";
                    break;

                case OperatorTypes.OP_MULTIPLY:
                case OperatorTypes.OP_PW_MULTIPLY:
                    format = "cplx_mulrc({0}, {1})";
                    break;
                    
                case OperatorTypes.OP_DIVIDE:
                case OperatorTypes.OP_PW_DIVIDE:
                    format = "cplx_divrc({0}, {1})";
                    break;

                case OperatorTypes.OP_POW:
                case OperatorTypes.OP_PW_POW:
                    format = "cplx_powrc({0}, {1})";
                    break;

                case OperatorTypes.OP_EQUAL:
                    format = "cplx_equalrc({0}, {1})";
                    retval = int_TYPE;
                    break;

                case OperatorTypes.OP_NOTEQUAL:
                    format = "cplx_notequalrc({0}, {1})";
                    retval = int_TYPE;
                    break;

                default:
                    throw new NotSupportedException();
            }

            push(new ParametricExpression(retval, format, Expression.Flags.Simple, b, a));
        }
        
        /// <summary>
        /// A new location is a statement boundary: side-effecting expressions still on the stack
        /// are emitted, the rest are dropped, and statements added afterwards carry the new
        /// location.
        /// </summary>
        public void debugLocation(int location)
        {
            _debugLocation = location;
            clearStack();
        }

        /// <summary>
        /// Empties the expression stack at statement boundaries, such as a debug location, return
        /// or barrier. Pending values whose flags are exactly ChangesProgramState are emitted as
        /// standalone statements so their side effects are not lost. Pure expressions are simply
        /// discarded. The ToArray snapshot is in pop order, top of stack first, so the emitted
        /// statements come out in that order.
        /// </summary>
        private void clearStack()
        {
            var expressions = stack.ToArray();
            stack.Clear();

            foreach(var expr in expressions)
            {
                // Constants and variable references never report ChangesProgramState, so only
                // ParametricExpressions are emitted here.
                if(expr.GetFlags() == Expression.Flags.ChangesProgramState)
                    addMiscStatement(expr, true);
            }
        }

        /// <summary>
        /// complex_t maps to scalar; any other vector type must be a struct whose first field holds
        /// the elements.
        /// </summary>
        private TypeRef vecElemType(TypeRef typeRef)
        {
            if(typeRef.Equals(complex_TYPE))
                return scalar_TYPE;
            else
            {
                var structType = ((ClangStructTypeRef)typeRef);
                // Example: vec3 has the single field el of scalar, so its element type is scalar.
                // A type that is not a struct throws InvalidCastException.
                return structType.fields[0].fieldType;
            }
                 
        }
        
        /// <summary>
        /// Reads element index of a vec-like struct, with "-&gt;" when indirect is set. A pointer
        /// to a vector resolves to the pointee's element type.
        /// </summary>
        public void readVecX(bool indirect)
        {
            var index = this.stack.Pop();
            var vec = this.stack.Pop();

            TypeRef vecType = vec.typeRef;

            var ptrVecType = vecType as ClangPointerTypeRef;

            if(ptrVecType != null)
                vecType = ptrVecType.baseClass;
            
            // Example: v and 2 on the stack give "v.el[2]", or "v->el[2]" with indirect set. The
            // operator follows the flag alone, even when v has pointer type.
            stack.Push(new ParametricExpression(vecElemType(vecType), (!indirect ? "{0}.el[{1}]" : "{0}->el[{1}]"), Expression.Flags.Simple, vec, index));
        }

        /// <summary>
        /// Direct member access; callers holding a pointer to a vector use readVecXIndirect
        /// instead.
        /// </summary>
        public void readVecX()
        {
            readVecX(false);
        }

        /// <summary>
        /// The index is pushed as an int constant, so element 3 reads as "v.el[3]".
        /// </summary>
        public void readVecX(int index)
        {
            this.constInt32(index);
            this.readVecX();
        }

        public void readCVecX(bool pack)
        {
            readCVecX(pack, false);
        }

        public void readCVecX(int index, bool pack)
        {
            this.constInt32(index);
            this.readCVecX(pack, false);
        }

        /// <summary>
        /// Reads the element the same way as readVecX. Both public overloads pass indirect as
        /// false, so "." is used.
        /// </summary>
        private void readCVecX(bool pack, bool indirect)
        {
            var index = this.stack.Pop();
            var vec = this.stack.Pop();

            TypeRef vecType = vec.typeRef;

            var ptrVecType = vecType as ClangPointerTypeRef;

            if(ptrVecType != null)
                vecType = ptrVecType.baseClass;
            
            stack.Push(new ParametricExpression(vecElemType(vecType), (!indirect ? "{0}.el[{1}]" : "{0}->el[{1}]"), Expression.Flags.Simple, vec, index));
            
            if(!pack)
                this.unpackComplex();
        }

        

        /// <summary>
        /// Pointer plus index is expressed as the address of an element, "(&amp;p[i])", typed as
        /// p's pointer type.
        /// </summary>
        public void addPtrIndex()
        {
            readVecByRef();
        }

        /// <summary>
        /// Example: v and i give "(&amp;v-&gt;el[i])". Taking the address with Generic yields an
        /// unqualified pointer such as "scalar*".
        /// </summary>
        public void readVecXIndirectByRef()
        {
            readVecX(true);
            indirect(AddressSpace.Generic);
        }

        /// <summary>
        /// The result type is a new unnamed pointer type, so it is not added to clangTypes; with
        /// Generic it prints with no qualifier.
        /// </summary>
        private void indirect(AddressSpace addressSpace = AddressSpace.Generic)
        {
            var expr = stack.Pop();
            stack.Push(new ParametricExpression(pointerType(null, expr.typeRef, addressSpace), "(&{0})", expr));
        }
        
        public void readVecXIndirectByRef(int index)
        {
            constInt(index);
            readVecXIndirectByRef();
        }
        
        public void readVecXIndirect()
        {
            readVecX(true);
        }

        public void readVecXIndirect(int index)
        {
            constInt(index);
            readVecXIndirect();
        }

        /// <summary>
        /// Example: indices 2 and 0 on a vec3 v with dstType vec2 give "qcl_make_scalar2(v.el[2],
        /// v.el[0])". The source is materialized first because it is read once per index.
        /// </summary>
        public void readVecXslice(TypeRef dstType, params int[] indices)
        {
            var lhsVar = alloc(stack.Pop());

            foreach(var index in indices)
            {
                this.stack.Push(lhsVar);
                this.readVecX(index);
            }
            
            make_vecX(dstType, indices.Length);
        }

        /// <summary>
        /// Same as writeVecX, which picks "-&gt;" itself when the vector has pointer type.
        /// </summary>
        public void writeVecXIndirect()
        {
            this.writeVecX();
        }

        /// <summary>
        /// Puts the constant index below the already-pushed value, giving the stack order writeVecX
        /// expects: vector, index, value.
        /// </summary>
        public void writeVecXIndirect(int index)
        {
            var val = this.stack.Pop();
            this.constInt(index);
            this.stack.Push(val);
            
            this.writeVecXIndirect();
        }

        /// <summary>
        /// Stack: vector, index, value on top. Writes "v.el[i] = x", or "v-&gt;el[i] = x" for a
        /// pointer-typed vector, and pushes the materialized value back as the result.
        /// </summary>
        public void writeCVecXIndirect()
        {
            var value = alloc(stack.Pop());
            var index = stack.Pop();
            var vec = stack.Pop();

            TypeRef vecType = vec.typeRef;

            var ptrVecType = vecType as ClangPointerTypeRef;

            var indirect = ptrVecType != null;

            if(indirect)
                vecType = ptrVecType.baseClass;

            addMiscStatement(new ParametricExpression(vecElemType(vecType), (!indirect ? "{0}.el[{1}] = {2}" : "{0}->el[{1}] = {2}"), vec, index, value), true);
            stack.Push(value);
        }

        public void writeCVecXIndirect(int index)
        {
            var val = this.stack.Pop();
            this.constInt(index);
            this.stack.Push(val);
            
            this.writeCVecXIndirect();
        }

        /// <summary>
        /// Convenience form that discards the reported address space.
        /// </summary>
        public void readStructField(int index)
        {
            AddressSpace addressSpace;
            readStructField(index, out addressSpace);
        }

        /// <summary>
        /// Pointer operands use "-&gt;" and report their address space, which
        /// readStructFieldIndirectByRef passes on to the resulting address.
        /// </summary>
        private void readStructField(int index, out AddressSpace addressSpace)
        {
            bool indirect;
            var vec = this.stack.Pop();
            var vecType = GetStructType(vec.typeRef, out indirect);

            // index is the field's position in the struct; an out-of-range index throws
            // ArgumentOutOfRangeException from the list.
            var field = vecType.fields[index];
            addressSpace = AddressSpace.Generic;

            var ptrVecType = vec.typeRef as ClangPointerTypeRef;
            if(ptrVecType != null)
                addressSpace = ptrVecType.addressSpace;

            // Example: field 1 of a vecType value a is "a.dim1", and of a pointer p it is
            // "p->dim1".
            stack.Push(new ParametricExpression(field.fieldType, string.Format(indirect ? "{{0}}->{0}" : "{{0}}.{0}", field.fieldName), Expression.Flags.Simple, vec));
        }

        /// <summary>
        /// Stack: struct or struct pointer, value on top. The value is materialized so the stored
        /// value and the pushed result are one evaluation, and "-&gt;" is chosen for pointer
        /// operands. Example: "s.dim1 = x;".
        /// </summary>
        public void writeStructField(int index)
        {
            bool indirect;
            var value = alloc(this.stack.Pop());
            var vec = this.stack.Pop();
            var vecType = GetStructType(vec.typeRef, out indirect);

            var field = vecType.fields[index];

            addMiscStatement(string.Format(indirect ? "{{0}}->{0} = {{1}}" : "{{0}}.{0} = {{1}}", field.fieldName), new[] { vec, value });

            stack.Push(value);
        }

        /// <summary>
        /// Unwraps one pointer level; a type that is not a struct, or a pointer to one, throws
        /// InvalidCastException.
        /// </summary>
        private static ClangStructTypeRef GetStructType(ClangTypeRef typeRef, out bool indirect)
        {
            var ptrVecType = typeRef as ClangPointerTypeRef;
            indirect = ptrVecType != null;
            
            if(ptrVecType != null)
                return (ClangStructTypeRef)ptrVecType.baseClass;
            else
                return (ClangStructTypeRef)typeRef;
        }

        /// <summary>
        /// The operand's pointer type already selects "-&gt;", so this is the same as
        /// readStructField.
        /// </summary>
        public void readStructFieldIndirect(int index)
        {
            readStructField(index);
        }

        /// <summary>
        /// Example: field 1 of p typed "global struct NAME*" gives "(&amp;p-&gt;dim1)" typed
        /// "global int*", because the pointer's address space carries over.
        /// </summary>
        public void readStructFieldIndirectByRef(int index)
        {
            AddressSpace addressSpace;
            readStructField(index, out addressSpace);

            indirect(addressSpace);
        }

        public void writeStructFieldIndirect(int index)
        {
            writeStructField(index);
        }

        /// <summary>
        /// Stack: vector, index, value on top. The value is materialized, the element assignment is
        /// emitted as a statement, and the value is pushed back so the store can serve as an
        /// expression result.
        /// </summary>
        public void writeVecX()
        {
            var value = alloc(this.stack.Pop());
            var index = this.stack.Pop();
            var vec = this.stack.Pop();

            TypeRef vecType = vec.typeRef;

            var ptrVecType = vecType as ClangPointerTypeRef;

            var indirect = ptrVecType != null;

            if(indirect)
                vecType = ptrVecType.baseClass;

            addMiscStatement(new ParametricExpression(vecElemType(vecType), (!indirect ? "{0}.el[{1}] = {2}" : "{0}->el[{1}] = {2}"), vec, index, value), true);
            stack.Push(value);
        }

        /// <summary>
        /// Puts the constant index below the already-pushed value, as writeVecXIndirect(int) does.
        /// </summary>
        public void writeVecX(int index)
        {
            var val = this.stack.Pop();
            this.constInt(index);
            this.stack.Push(val);
            
            this.writeVecX();
        }

        public void writeCVecX()
        {
            throw new NotImplementedException();
        }

        public void writeCVecX(int index)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Example: p and i give "(*(&amp;p[i]))" typed as p's element type: readVecByRef builds
        /// the address and load dereferences it.
        /// </summary>
        public void readVec()
        {
            readVecByRef();
            load(); //this is our result
        }

        public void readVecAligned()
        {
            readVecByRef();
            loadAligned();
        }

        /// <summary>
        /// Produces the address of element index, as in "(&amp;p[i])", and keeps the pointer type
        /// of p.
        /// </summary>
        public void readVecByRef()
        {
            var index = this.stack.Pop();
            var vec = this.stack.Pop();

            stack.Push(new ParametricExpression(vec.typeRef, "(&{0}[{1}])", vec, index));
        }

        /// <summary>
        /// Example: index 3 gives "(*(&amp;p[3]))".
        /// </summary>
        public void readVec(int index)
        {
            this.constInt(index);

            readVec();
        }

        /// <summary>
        /// Pops the value, index and pointer in that order; the value is materialized first so it
        /// is evaluated once. A literal int index of 0 is written as "*p = v", anything else as
        /// "p[i] = v". The value is pushed back as the result of the store.
        /// </summary>
        public void writeVec()
        {
            var value = alloc(this.stack.Pop());
            var index = this.stack.Pop();
            var vec = this.stack.Pop();
            // The cast requires a pointer type; a vector operand without one throws
            // InvalidCastException.
            var vecType = (ClangPointerTypeRef)vec.typeRef;

            // Example: constant index 0 gives "*p = x;" and index 2 gives "p[2] = x;". An index
            // that is 0 only at run time still uses the second form.
            if(index is ConstantExpr<int> && ((ConstantExpr<int>)index).value == 0)
                addMiscStatement(new ParametricExpression(value.typeRef, "*{0} = {1}", vec, value), true);
            else
                addMiscStatement(new ParametricExpression(value.typeRef, "{0}[{1}] = {2}", vec, index, value), true);

            stack.Push(value);
        }

        public void writeVecAligned()
        {
            writeVec();
        }

        public void writeVec(int index)
        {
            var val = this.stack.Pop();
            this.constInt(index);
            this.stack.Push(val);
            
            this.writeVec();
        }
        
        public void writeVecSlice(TypeRef vecXtype)
        {
            throw new NotImplementedException();
        }

        public void unpackComplex()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Signed and unsigned predicates map to the same C operator. Signedness comes from the
        /// operand types, not from the predicate.
        /// </summary>
        public void compareInt(IntPredicate op)
        {
            string format;

            switch(op)
            {
                case IntPredicate.IntEQ: /// equal
                    format = "({0} == {1})";
                    break;

                case IntPredicate.IntNE: /// not equal
                    format = "({0} != {1})";
                    break;

                case IntPredicate.IntUGE: /// unsigned greater or equal
                case IntPredicate.IntSGE: /// signed greater or equal
                    format = "({0} >= {1})";
                    break;
                    
                case IntPredicate.IntULE: /// unsigned less or equal
                case IntPredicate.IntSLE: /// signed less or equal
                    format = "({0} <= {1})";
                    break;
                    
                case IntPredicate.IntUGT: /// unsigned greater than
                case IntPredicate.IntSGT: /// signed greater than
                    format = "({0} > {1})";
                    break;
                    
                case IntPredicate.IntULT: /// unsigned less than
                case IntPredicate.IntSLT: /// signed less than
                    format = "({0} < {1})";
                    break;

                default:
                    throw new NotSupportedException();
            }

            // Operands are popped after the format is chosen and are not materialized; lhs was
            // pushed first. Example: a then b with IntSLT gives "(a < b)", typed int and Simple.
            var rhs = this.stack.Pop();
            var lhs = this.stack.Pop();
            
            push(new ParametricExpression(int_TYPE, format, Expression.Flags.Simple, lhs, rhs));
        }

        /// <summary>
        /// Ordered and unordered predicates map to the same C operator, so the ordered-or-unordered
        /// distinction for NaN is not encoded.
        /// </summary>
        public void compareScalar(RealPredicate op)
        {
            string format;

            switch(op)
            {
                case RealPredicate.RealOEQ: /// ordered and equal
                case RealPredicate.RealUEQ: /// equal
                    format = "({0} == {1})";
                    break;

                case RealPredicate.RealONE: /// ordered and not equal
                case RealPredicate.RealUNE: /// not equal
                    format = "({0} != {1})";
                    break;

                case RealPredicate.RealOGE: /// ordered and greater or equal
                case RealPredicate.RealUGE: /// greater or equal
                    format = "({0} >= {1})";
                    break;
                    
                case RealPredicate.RealOLE: /// ordered and less or equal
                case RealPredicate.RealULE: /// less or equal
                    format = "({0} <= {1})";
                    break;
                    
                case RealPredicate.RealOGT: /// ordered and greater than
                case RealPredicate.RealUGT: /// greater than
                    format = "({0} > {1})";
                    break;
                    
                case RealPredicate.RealOLT: /// ordered and less than
                case RealPredicate.RealULT: /// less than
                    format = "({0} < {1})";
                    break;

                default:
                    throw new NotSupportedException();
            }

            // Same operand order as compareInt: lhs was pushed first. The result is int-typed and
            // Simple.
            var rhs = this.stack.Pop();
            var lhs = this.stack.Pop();

            push(new ParametricExpression(int_TYPE, format, Expression.Flags.Simple, lhs, rhs));
        }

        public void compareExchange()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// When the block was registered as a switch target, it opens with its case label (or
        /// "default:" for the null entry) instead of a goto label. The entry is removed, so each
        /// case label is emitted once.
        /// </summary>
        public void beginBlock(string blockName, bool addNop = true, bool addBranch = true)
        {
            Expression _case;
            if(this.caseLabels.Count > 0 && this.caseLabels.TryGetValue(blockName, out _case))
            {
                this.caseLabels.Remove(blockName);
                statements.Add(new SwitchCaseStatement(_case));
            }
            else
            {
                // Example: block "B4" prints as "B4:", written one indent level out by
                // endFunction.
                statements.Add(new LabelStatement(blockName));
            }
            // phi reads this to find the value variable of the block being opened.
            currentBlockName = blockName;
        }

        /// <summary>
        /// A non-void value left on the stack when jumping is the incoming value for the target
        /// block's phi node. It is stored into "&lt;block&gt;_ret", which is created on first use
        /// and shared by every branch into that block. A void value on top of the stack is left
        /// where it is.
        /// </summary>
        public void branch(string blockName)
        {
            if(this.stack.Count > 0 && this.stack.Peek().typeRef.typeAlias != "void")
            {
                var value = stack.Pop();
                // Example: branching to B5 with x on top emits "B5_ret = x;" then "goto B5;". The
                // name is neither decorated nor made unique, and endFunction declares it with the
                // other locals.
                var phi_ret = blockName+"_ret";

                Variable lhs;
                if(!localVariables.TryGetValue(phi_ret, out lhs))
                {
                     lhs = new Variable() {
                        name = blockName + "_ret",
                        type = value.typeRef
                    };
                    localVariables.Add(phi_ret, lhs);
                }

                addAssignmentStatement(lhs, value);
            }

            // The goto is emitted whether or not a value was stored.
            addMiscStatement(string.Format("goto {0}", blockName));
        }

        public void branchIf(string blockName, bool val)
        {
            if(val)
                branchIfTrue(blockName);
            else
                branchIfFalse(blockName);
        }

        /// <summary>
        /// Example: condition c and block B2 give "if (c) goto B2;". The condition is a child node
        /// and is printed where it stands, not copied first.
        /// </summary>
        public void branchIfTrue(string blockName)
        {
            var cond = stack.Pop();

            addMiscStatement(string.Format("if ({{0}}) goto {0}", blockName), cond);
        }

        /// <summary>
        /// Example: condition c and block B2 give "if (!c) goto B2;".
        /// </summary>
        public void branchIfFalse(string blockName)
        {
            var cond = stack.Pop();

            addMiscStatement(string.Format("if (!{{0}}) goto {0}", blockName), cond);
        }

        /// <summary>
        /// Reads the "&lt;block&gt;_ret" variable filled by branch. This relies on beginBlock
        /// having already set currentBlockName to the block that holds the phi, and on at least one
        /// branch into it having carried a value. Otherwise the lookup fails and this throws. The
        /// name and branches parameters are not consulted.
        /// </summary>
        public void phi(string name, params string[] branches)
        {
            Variable phi_ret;
            if(!localVariables.TryGetValue(currentBlockName+"_ret", out phi_ret))
            {
                // We didn't find the variable declaration for the phi node!?
                // Look at your program logic, there is something wrong.
                throw new InvalidOperationException("C language back-end - internal error in phi expression!");
            }

            stack.Push(new VariableRefExpression(phi_ret));
        }

        /// <summary>
        /// Emits the switch header from the value on top of the stack. The default block is
        /// recorded with a null case value, which SwitchCaseStatement renders as "default:". Blocks
        /// are later matched to these labels by name in beginBlock. The returned handle is always
        /// null.
        /// </summary>
        public ValueRef beginSwitch(string defaultBlockName, int numCases)
        {
            // Neither statement gets a semicolon: the header uses the Expression overload with
            // false, and "{" falls under the brace rule.
            addMiscStatement(new ParametricExpression(void_TYPE, "switch ({0})", stack.Pop()), false);
            addMiscStatement("{");

            caseLabels.Add(defaultBlockName, null);

            return null;
        }

        public void endSwitch(ValueRef @switch)
        {
            // Closes the brace opened by beginSwitch.
            addMiscStatement("}");
        }

        /// <summary>
        /// Pops the case value and then a second value beneath it, which is discarded. Registering
        /// the same block name twice throws ArgumentException from the dictionary.
        /// </summary>
        public void addCase(string blockName)
        {
            var _case = stack.Pop();
            var switchExpr = stack.Pop();

            // The case expression is held until beginBlock formats it, once, through its ToString.
            caseLabels.Add(blockName, _case);
        }

        /// <summary>
        /// The stack holds the condition at the bottom, then the true value, then the false value
        /// on top. The result takes the type of the true value.
        /// </summary>
        public void condIf()
        {
            var b = stack.Pop();
            var a = stack.Pop();
            var c = stack.Pop();

            // Example: c, a, b pushed in that order give "(c ? a : b)". No flags are set, so alloc
            // copies it into a temporary when used as an operand.
            stack.Push(new ParametricExpression(a.typeRef, "({0} ? {1} : {2})", c, a, b));
        }

        /// <summary>
        /// Pushes the same node again, not a copy, so a later Substitute that changes one entry
        /// changes the other too.
        /// </summary>
        public void dup()
        {
            stack.Push(stack.Peek());
        }

        public void swap()
        {
            var n_2 = stack.Pop();
            var n_1 = stack.Pop();

            stack.Push(n_2);
            stack.Push(n_1);
        }

        /// <summary>
        /// Returns the top without popping; an empty stack throws InvalidOperationException.
        /// </summary>
        public ValueRef tag()
        {
            return this.stack.Peek();
        }

        public TypeRef tagType()
        {
            return typeOf(tag());
        }

        /// <summary>
        /// Side-effecting expressions still pending are flushed before the return so they run.
        /// </summary>
        public void ret()
        {
            clearStack();
            addMiscStatement("return");
        }

        public void retArg()
        {
            // The return value is popped before clearStack runs, so it is not dropped; it prints
            // as "return x;".
            var arg = stack.Pop();
            
            clearStack();
            addMiscStatement(new ParametricExpression(null, "return {0}", arg), true);
        }

        /// <summary>
        /// These shorthands run the two-operand forms on operands already on the stack.
        /// </summary>
        public void mulScalar()
        {
            opScalar(OperatorTypes.OP_MULTIPLY);
        }

        public void addScalar()
        {
            opScalar(OperatorTypes.OP_ADD);
        }

        public void mulInt()
        {
            opInt(OperatorTypes.OP_MULTIPLY);
        }

        public void addInt()
        {
            opInt(OperatorTypes.OP_ADD);
        }

        public void addComplex()
        {
            opComplex(OperatorTypes.OP_ADD);
        }

        public void mulComplex()
        {
            opComplex(OperatorTypes.OP_MULTIPLY);
        }

        /// <summary>
        /// Struct-typed globals are stored as global pointers to the struct.
        /// </summary>
        public ValueRef declGlobal(TypeRef type, string name)
        {
            if(type is ClangStructTypeRef)
                type = pointerType(null, type, AddressSpace.CUDA_Global);

            Variable var;
            // Dictionary.Add throws ArgumentException when the name is already taken, including by
            // a built-in or a function.
            globalVariables.Add(name, var = new Variable()
                {
                    name = name,
                    type = (ClangTypeRef)type,
                    flags = VariableFlags.IsGlobal,
                });

            return new VariableRefExpression(var);
        }

        /// <summary>
        /// Stores value as the global's initialValue and sets DllExport when requested; as in
        /// declGlobal, a repeated name throws.
        /// </summary>
        public ValueRef declGlobalWithValue(TypeRef type, string name, ValueRef value,
            AddressSpace addressSpace, bool dllExport = false)
        {
            Variable var;
            globalVariables.Add(name, var = new Variable()
                {
                    name = name,
                    type = (ClangTypeRef)type,
                    initialValue = (Expression)value,
                    flags = (dllExport ? VariableFlags.DllExport : VariableFlags.None) | VariableFlags.IsGlobal
                });

            return new VariableRefExpression(var);
        }

        /// <summary>
        /// Declares nothing: the result is the quoted string literal itself, taken back off the
        /// stack.
        /// </summary>
        public ValueRef declGlobalString(string text, AddressSpace addressSpace)
        {
            constString(text);
            return this.stack.Pop();
        }

        /// <summary>
        /// Works only on struct types; a pointer to a struct throws InvalidCastException.
        /// </summary>
        public TypeRef structFieldType(TypeRef type, int index)
        {
            return ((ClangStructTypeRef)type).fields[index].fieldType;
        }

        public TypeRef changePointerTypeAS(TypeRef type, AddressSpace addressSpace)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Variables report Generic and every other expression reports global memory.
        /// </summary>
        public AddressSpace addressSpaceOf(ValueRef valueRef)
        {
            var varRef = valueRef as VariableRefExpression;
            if(varRef != null)
            {
                return AddressSpace.Generic;
            }
            else
            {
                return AddressSpace.CUDA_Global;
            }
        }

        /// <summary>
        /// Pushes the shared-memory argument. This requires beginFunction to have added it via
        /// UsesSharedMemory; otherwise the pushed value is null.
        /// </summary>
        public void shared(TypeRef elemType)
        {
            this.push(kernel.opencl11_sharedmem);

            // Example: shared(float) in a kernel gives "((local float*)_sharedmem)".
            if(!elemType.Equals(byte_TYPE))
                bitCast(pointerType(null, elemType, AddressSpace.CUDA_Shared));
        }

        public string uniqueblockName()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The counter starts at 0 and is incremented before use, so names run B1, B2, B3; it is
        /// not reset between functions.
        /// </summary>
        public string blockName()
        {
            return "B" + (++_blockCounter);
        }

        public void verify()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Does nothing; generated text is written as built.
        /// </summary>
        public void optimize()
        {
        }

        public void link(string bitcodeFile)
        {
            throw new NotImplementedException();
        }

        public void link(Assembly assembly, string resourceName)
        {
            throw new NotImplementedException();
        }

        public void Dump()
        {
            throw new NotImplementedException();
        }

        public void SaveBitcodeToFile(string fileName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// By-value struct members, including arrays of structs; for a cvec3 this yields complex_t,
        /// because arrayCount is not consulted.
        /// </summary>
        private static IEnumerable<ClangStructTypeRef> GetStructDependencies(ClangStructTypeRef structType)
        {
            return structType.fields.Select(field => field.fieldType).OfType<ClangStructTypeRef>();
        }
                 
        /// <summary>
        /// Structs reached through one pointer field, such as a data member pointing to a struct
        /// element type.
        /// </summary>
        private static IEnumerable<ClangStructTypeRef> GetStructPointerDependencies(ClangStructTypeRef structType)
        {
            return structType.fields.Select(field => field.fieldType).OfType<ClangPointerTypeRef>().Select(p => p.baseClass).OfType<ClangStructTypeRef>();
        }

        /// <summary>
        /// Writes nothing when the OpenCL target produced no kernels. Otherwise it writes the
        /// include line, the struct definitions and then the accumulated function text to the
        /// in-memory stream, and copies that stream to the file. FileMode.Create truncates any
        /// existing file.
        /// </summary>
        public void SaveSourceCodeToFile(string outputFile)
        {
            if(target == LLVMTarget.Generic_OpenCL && kernelFunctions.Count == 0)
                return;

            streamWriter.WriteLine("#include \"quasar.cl\"");
            streamWriter.WriteLine();

            // Orders struct definitions so each struct appears after every struct it contains by
            // value. A type whose by-value dependencies are not yet written is re-queued.
            // complex_t is pre-marked as done, so it is never written here, while structs
            // containing it can still be written. Pointer-only dependencies do not block a type,
            // because a pointer to an incomplete struct is legal C.
            var writtenTypeDefs = new List<ClangStructTypeRef>();
            var done = new HashSet<ClangStructTypeRef>();
            // Only named structs live in clangTypes, so structs built with a null name are never
            // written here.
            var q = new Queue<ClangStructTypeRef>(clangTypes.Values.OfType<ClangStructTypeRef>());
            var forwardDeclarations = new List<ClangStructTypeRef>();

            done.Add((ClangStructTypeRef)complex_TYPE);
            int i = 0;
            while(q.Count > 0)
            {
                var depType = q.Dequeue();

                if(GetStructDependencies(depType).All(done.Contains))
                {
                    done.Add(depType);
                    writtenTypeDefs.Add(depType);

                    var ptrDeps = GetStructPointerDependencies(depType).Where(p => !done.Contains(p)).ToArray();
                    if(ptrDeps.Any())
                    {
                        forwardDeclarations.AddRange(ptrDeps.Where(p=>!forwardDeclarations.Contains(p)));
                    }
                }
                else
                {
                    // A re-queued type is retried after every other entry still in the queue.
                    q.Enqueue(depType);
                }

                i++;
            }

            foreach(var tt in writtenTypeDefs)
            {
                // Example: the lines "struct vec3", "{", a tab plus "scalar el[3];", then "};".
                streamWriter.WriteLine("{0}", tt.typeAlias);
                streamWriter.WriteLine("{");
                
                foreach(var field in tt.fields)
                {
                    if(field.arrayCount != null)
                        streamWriter.WriteLine("\t{0} {1}[{2}];", field.fieldType.typeAlias, field.fieldName, field.arrayCount.Value);
                    else
                        streamWriter.WriteLine("\t{0} {1};", field.fieldType.typeAlias, field.fieldName);
                }

                // The "}}" is a format escape that produces "}", so the line written is "};".
                streamWriter.WriteLine("}};", tt.typeAlias);
                streamWriter.WriteLine();
            }
    
            streamWriter.WriteLine();
            // Function text follows all struct definitions, so prototypes, helpers and kernels can
            // use every written struct by value.
            streamWriter.WriteLine(contentBuilder.ToString());
            streamWriter.Flush();

            using(var fs = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
            {
                outputStream.Seek(0, SeekOrigin.Begin);
                // GetBuffer can be larger than the data written, so only Length bytes are copied.
                fs.Write(this.outputStream.GetBuffer(), 0, (int)outputStream.Length);
                fs.Flush();
                fs.Close();
            }
        }

        /// <summary>
        /// Generating an assembly is not supported by this generator.
        /// </summary>
        public void GenerateAssembly(string outputFile)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns what SaveSourceCodeToFile wrote into the memory stream; nothing else writes
        /// there, so before that call the result is empty. Bytes outside ASCII decode as '?'.
        /// </summary>
        public string GetOutputString()
        {
            return Encoding.ASCII.GetString(outputStream.GetBuffer(), 0, (int)outputStream.Length);
        }

        /// <summary>
        /// Example: dstType int gives "((int)x)", marked Simple.
        /// </summary>
        public void f2i(TypeRef dstType, bool signed = true)
        {
            stack.Push(new ParametricExpression(dstType, string.Format("(({0}){{0}})",((ClangTypeRef)dstType).typeAlias),Expression.Flags.Simple, stack.Pop()));
        }

        /// <summary>
        /// signed selects int or unsigned int as the destination.
        /// </summary>
        public ValueRef f2i(ValueRef fVal, bool signed = true)
        {
            push(fVal);
            f2i(signed ? int_TYPE : uint_TYPE, signed);
            return Pop();
        }

        /// <summary>
        /// Example: n becomes "((scalar)n)", marked Simple.
        /// </summary>
        public void i2f(TypeRef dstType, bool signed = true)
        {
            stack.Push(new ParametricExpression(dstType, "((scalar){0})", Expression.Flags.Simple, stack.Pop()));
        }
        
        public ValueRef i2f(ValueRef iVal, bool signed = true)
        {
            push(iVal);
            i2f(scalar_TYPE, signed);
            return Pop();
        }
        
        /// <summary>
        /// No cast is emitted when the source and destination C type names already match.
        /// </summary>
        public void i2i(TypeRef dstType)
        {
            if(stack.Peek().typeRef.typeAlias == ((ClangTypeRef)dstType).typeAlias)
                return;

            // Example: a short value cast to int gives "((int)s)".
            stack.Push(new ParametricExpression(dstType, string.Format("(({0}){{0}})", ((ClangTypeRef)dstType).typeAlias), Expression.Flags.Simple, stack.Pop()));
        }

        /// <summary>
        /// Example: casting to float gives "((float)x)".
        /// </summary>
        public void fpCast(TypeRef dstType)
        {
            stack.Push(new ParametricExpression(dstType, string.Format("(({0}){{0}})", ((ClangTypeRef)dstType).typeAlias), Expression.Flags.Simple, stack.Pop()));
        }

        /// <summary>
        /// A non-pointer value cast to a pointer type has its address taken first, as in
        /// "((T*)&amp;x)". In every other combination a plain C cast is emitted.
        /// </summary>
        public void bitCast(TypeRef dstType)
        {
            var expr = stack.Pop();

            if(expr.typeRef is ClangPointerTypeRef || !(dstType is ClangPointerTypeRef))
                stack.Push(new ParametricExpression(
                               dstType,
                               string.Format("(({0}){{0}})", ((ClangTypeRef)dstType).typeAlias),
                               Expression.Flags.Simple, expr));
            else
                stack.Push(new ParametricExpression(
                    dstType,
                    string.Format("(({0})&{{0}})", ((ClangTypeRef)dstType).typeAlias),
                    Expression.Flags.Simple, expr));
        }

        /// <summary>
        /// Vector structs have one array member named el. Named ones are cached, so "ivec2" is
        /// built once; on a cache hit elemType and count are not compared.
        /// </summary>
        public TypeRef vecXtype(string name, TypeRef elemType, int count)
        {
            ClangTypeRef result;
            
            if(name != null && clangTypes.TryGetValue(name, out result))
                return result;
            
            result = new ClangStructTypeRef(name, new ClangStructField(elemType, "el", count));

            if(name != null)
                clangTypes.Add(name, result);

            return result;
        }

        /// <summary>
        /// Example: length 3 gives "struct ivec3" with member "int el[3]"; vecXtype uses scalar and
        /// cvecXtype complex_t the same way.
        /// </summary>
        public TypeRef ivecXtype(int length)
        {
            return vecXtype(string.Format("ivec{0}", length), int_TYPE, length);
        }

        public TypeRef vecXtype(int length)
        {
            return vecXtype(string.Format("vec{0}", length), scalar_TYPE, length);
        }

        public TypeRef cvecXtype(int length)
        {
            return vecXtype(string.Format("cvec{0}", length), complex_TYPE, length);
        }

        /// <summary>
        /// The trampoline variants return the same types as the ordinary vector types.
        /// </summary>
        public TypeRef ivecX_trampolinetype(int length)
        {
            return ivecXtype(length);
        }

        public TypeRef vecX_trampolinetype(int length)
        {
            return vecXtype(length);
        }

        public TypeRef cvecX_trampolinetype(int length)
        {
            return cvecXtype(length);
        }

        /// <summary>
        /// Unnamed pointer types are built on each call; equality compares spellings, so two of
        /// them with the same pointee and space still compare equal.
        /// </summary>
        public TypeRef pointerType(string name, TypeRef dstType, AddressSpace addressSpace)
        {
            ClangTypeRef result;
            
            if(name != null && clangTypes.TryGetValue(name, out result))
                return result;

            result = new ClangPointerTypeRef(dstType, addressSpace);

            if(name != null)
                clangTypes.Add(name, result);

            return result;
        }

        /// <summary>
        /// Elements that are not ClangTypeRef are dropped by OfType, and the rest get GenerateName
        /// member names, so two ints become "int L_a" and "int L_b".
        /// </summary>
        public TypeRef structType(string name, params TypeRef[] elemTypes)
        {
            ClangTypeRef result;
            if(name != null && clangTypes.TryGetValue(name, out result))
                return result;

            result = new ClangStructTypeRef(name, elemTypes.OfType<ClangTypeRef>());

            if(name != null)
                clangTypes.Add(name, result);

            return result;
        }

        /// <summary>
        /// The struct object keeps its identity, so pointers and other structs already referring to
        /// it see the new members.
        /// </summary>
        public void structSetBody(TypeRef @struct, params TypeRef[] elemTypes)
        {
            var structTypeRef = (ClangStructTypeRef)@struct;
            structTypeRef.SetBody(elemTypes.OfType<ClangTypeRef>());
        }

        /// <summary>
        /// Shared-memory variants get a "_shared" suffix, so the same element type yields distinct
        /// struct types for local and global pointers.
        /// </summary>
        public TypeRef vecType(string name, TypeRef elemTypeRef, AddressSpace addressSpace)
        {
            name = DecorateTypeName(name);

            if(addressSpace == AddressSpace.CUDA_Shared)
                name = name + "_shared";

            if(addressSpace == AddressSpace.Default)
                addressSpace = AddressSpace.CUDA_Global;

            ClangTypeRef result;
            
            if(name != null && clangTypes.TryGetValue(name, out result))
                return result;

            // Example: name "vec" with float elements in global memory gives "struct vec" with
            // "global float* data" and "int dim1".
            result = new ClangStructTypeRef(name,
                new ClangStructField(pointerType(null, elemTypeRef, addressSpace), "data"),
                new ClangStructField(int_TYPE, "dim1"));

            if(name != null)
                clangTypes.Add(name, result);

            return result;
        }

        /// <summary>
        /// Same naming and caching rules as vecType, with members data, dim1 and dim2.
        /// </summary>
        public TypeRef matType(string name, TypeRef elemTypeRef, AddressSpace addressSpace)
        {
            name = DecorateTypeName(name);

            if(addressSpace == AddressSpace.CUDA_Shared)
                name = name + "_shared";

            if(addressSpace == AddressSpace.Default)
                addressSpace = AddressSpace.CUDA_Global;

            ClangTypeRef result;
            
            if(name != null && clangTypes.TryGetValue(name, out result))
                return result;

            result = new ClangStructTypeRef(name,
                new ClangStructField(pointerType(null, elemTypeRef, addressSpace), "data"),
                new ClangStructField(int_TYPE, "dim1"),
                new ClangStructField(int_TYPE, "dim2"));

            if(name != null)
                clangTypes.Add(name, result);

            return result;
        }

        /// <summary>
        /// Same rules again, with data followed by dim1 through dim3.
        /// </summary>
        public TypeRef cubeType(string name, TypeRef elemTypeRef, AddressSpace addressSpace)
        {
            name = DecorateTypeName(name);

            if(addressSpace == AddressSpace.CUDA_Shared)
                name = name + "_shared";

            if(addressSpace == AddressSpace.Default)
                addressSpace = AddressSpace.CUDA_Global;

            ClangTypeRef result;
            if(name != null && clangTypes.TryGetValue(name, out result))
                return result;

            result = new ClangStructTypeRef(name,
                new ClangStructField(pointerType(null, elemTypeRef, addressSpace), "data"),
                new ClangStructField(int_TYPE, "dim1"),
                new ClangStructField(int_TYPE, "dim2"),
                new ClangStructField(int_TYPE, "dim3"));

            if(name != null)
                clangTypes.Add(name, result);

            return result;
        }

        /// <summary>
        /// The generated fields are data followed by dim1 through dimN. With numDims = 0 the struct
        /// holds only the data pointer.
        /// </summary>
        public TypeRef ncubeType(string name, TypeRef elemTypeRef, int numDims, AddressSpace addressSpace = AddressSpace.Default)
        {
            name = DecorateTypeName(name);

            if(addressSpace == AddressSpace.CUDA_Shared)
                name = name + "_shared";

            if(addressSpace == AddressSpace.Default)
                addressSpace = AddressSpace.CUDA_Global;

            ClangTypeRef result;
            if(name != null && clangTypes.TryGetValue(name, out result))
                return result;

            var fields = new List<ClangStructField>() {
                    new ClangStructField(pointerType(null, elemTypeRef, addressSpace), "data")};

            for(int i=0; i<numDims; i++)
            {
                // Example: numDims 4 adds dim1, dim2, dim3 and dim4 after data.
                fields.Add(new ClangStructField(int_TYPE, string.Format("dim{0}", i+1)));
            }

            result = new ClangStructTypeRef(name, fields.ToArray());

            if(name != null)
                clangTypes.Add(name, result);

            return result;
        }

        /// <summary>
        /// Non-word characters become '_', so "vec&lt;float&gt;" becomes "vec_float_".
        /// </summary>
        private static string DecorateTypeName(string name)
        {
            return Regex.Replace(name, @"[^\w]", "_");
        }

        /// <summary>
        /// Named function types are cached. Unnamed ones are built each time as a C
        /// function-pointer spelling such as "int (*)(global int*,int)".
        /// </summary>
        public TypeRef functionType(string name, TypeRef retType, params TypeRef[] argTypes)
        {
            TypeAlias result;
            if(name != null && typeAliases.TryGetValue(name, out result))
                return result;

            var sb = new StringBuilder();
            // A null return type prints as void.
            sb.Append(retType != null ? ((ClangTypeRef)retType).typeAlias : "void");
            sb.Append(" (*)(");

            for(int i=0; i<argTypes.Length; i++)
            {
                var arg = (ClangTypeRef)argTypes[i];

                if(i > 0)
                    sb.Append(",");

                sb.Append(arg.typeAlias);
            }
            sb.Append(")");

            result = new TypeAlias(name, sb.ToString());

            if(name != null)
                typeAliases.Add(name, result);
            
            return result;
        }

        /// <summary>
        /// Only the argument types are used, in declaration order.
        /// </summary>
        public TypeRef functionType(string name, TypeRef retType, LLVMArgumentDecl[] args)
        {
            return functionType(name, retType, args.Map(arg => arg.type));
        }

        /// <summary>
        /// Any registered global resolves, function or not; an unknown name throws
        /// KernelFunctionGeneratorException.
        /// </summary>
        public ValueRef declareExtFunction(string name, TypeRef typeRef)
        {
            Variable func;
            if(!globalVariables.TryGetValue(name, out func))
            {
                throw new KernelFunctionGeneratorException("The function `{0}` is not known by the C language back-end!", name);
            }

            return new VariableRefExpression(func);
        }

        /// <summary>
        /// Builds the right-hand side from a template typed as the target variable.
        /// </summary>
        protected void addAssignmentStatement(Variable ret, Expression.Flags flags, string value, params Expression[] args)
        {
            addAssignmentStatement(ret, new ParametricExpression(ret.type, value, flags, args));
        }

        protected void addAssignmentStatement(Variable ret, string value, params Expression[] args)
        {
            addAssignmentStatement(ret, Expression.Flags.None, value, args);
        }

        /// <summary>
        /// Records the first assignment to a variable as its definition. Input arguments never get
        /// one. Every statement is tagged with the current debug location.
        /// </summary>
        protected void addAssignmentStatement(Variable ret, Expression expr)
        {
            var assignment = new AssignmentStatement(ret, expr)
            {
                debugLocation = _debugLocation
            };
            
            statements.Add(assignment);

            if(ret != null && ret.definition == null && (ret.flags & VariableFlags.IsInputArg) == 0)
                ret.definition = assignment;
        }

        /// <summary>
        /// All three overloads stamp the statement with the current debug location.
        /// </summary>
        protected void addMiscStatement(string value, params Expression[] args)
        {
            statements.Add(new MiscStatement(value, args) { debugLocation = _debugLocation });
        }

        protected void addMiscStatement(Expression expr, bool requiresSemiColon = true)
        {
            statements.Add(new MiscStatement(expr, requiresSemiColon) { debugLocation = _debugLocation });
        }

        protected void addMiscStatement(string value)
        {
            statements.Add(new MiscStatement(value) { debugLocation = _debugLocation });
        }

        /// <summary>
        /// Same rules as bitCast.
        /// </summary>
        public void constPointerCast(TypeRef typeRef)
        {
            bitCast(typeRef);
        }

        public LLVMTarget target { get; set; }
        public GenericCSubTargets subTarget { get; set; }
        public string targetPlatform { get; set; }

        /// <summary>
        /// Named types only. GetUniqueVariableName consults it as well, so a variable never gets a
        /// name equal to one of its keys.
        /// </summary>
        private readonly Dictionary<string, ClangTypeRef> clangTypes = new Dictionary<string, ClangTypeRef>();
        /// <summary>
        /// Lives across functions: built-ins, function entries, qcl_make_ helper markers and
        /// declared globals.
        /// </summary>
        private readonly Dictionary<string, Variable> globalVariables = new Dictionary<string, Variable>();
        /// <summary>
        /// Named function types created by functionType.
        /// </summary>
        private readonly Dictionary<string, TypeAlias> typeAliases = new Dictionary<string, TypeAlias>();
        /// <summary>
        /// Per function, keyed by C name, and cleared by endFunction and declareFunction. Holds
        /// temporaries, argument entries flagged IsInputArg, the _sharedmem parameter and the _ret
        /// variables created by branch.
        /// </summary>
        private readonly Dictionary<string, Variable> localVariables = new Dictionary<string, Variable>();
        /// <summary>
        /// Block name to case expression, null for the default block; beginBlock removes each entry
        /// as it emits the label.
        /// </summary>
        private readonly Dictionary<string, Expression> caseLabels = new Dictionary<string, Expression>();
        /// <summary>
        /// Names passed to beginKernel; an empty list makes SaveSourceCodeToFile write nothing for
        /// the OpenCL target.
        /// </summary>
        private readonly List<string> kernelFunctions = new List<string>();

        private FunctionWriter writer;

        /// <summary>
        /// Last block opened by beginBlock; phi uses it.
        /// </summary>
        private string currentBlockName;

        private Variable[] functionArgs;

        public KernelVariables kernel { get; set; }
        /// <summary>
        /// Operand stack shared by every emitting method; the top holds the most recently pushed
        /// value, usually the right-hand operand.
        /// </summary>
        private readonly Stack<Expression> stack = new Stack<Expression>();
        /// <summary>
        /// Body lines of the current function in emission order, printed and then cleared by
        /// endFunction.
        /// </summary>
        private readonly List<Statement> statements = new List<Statement>();
        /// <summary>
        /// Module text so far: prototypes, helper functions and finished function bodies, in the
        /// order they were completed.
        /// </summary>
        private readonly StringBuilder contentBuilder = new StringBuilder();

        public bool structPassedByRef
        {
            get;
            set;
        }

        public LLVMIntrinsicFunctionGen func
        {
            get { return intrinsFunc; }
        }

        /// <summary>
        /// Writes into outputStream; only SaveSourceCodeToFile uses it, and GetOutputString reads
        /// the stream back.
        /// </summary>
        private readonly StreamWriter streamWriter;
        private readonly MemoryStream outputStream;

        #region Misc
        /// <summary>
        /// Copied onto every statement added after debugLocation sets it.
        /// </summary>
        private int _debugLocation;

        #endregion

        /// <summary>
        /// Counter for GenerateName, shared by all functions of the module.
        /// </summary>
        private int varId = 0;
        /// <summary>
        /// Counter for blockName, also shared across functions.
        /// </summary>
        private int _blockCounter = 0;

        private readonly LLVMIntrinsicFunctionGen intrinsFunc;
        private readonly TypeEnvironment typeEnv;

        #region OpenCL compilation
        /// <summary>
        /// Test-builds generated source on a single device chosen by OpenCLGetDevice. Any failure
        /// to create the context or program throws a GenericCompilerException through
        /// VerifyErrorCode. A failed build throws InvalidOperationException carrying the build log
        /// of the first device, so the caller sees the compiler's own messages. The "-I../include"
        /// option is relative to the process working directory.
        /// </summary>
        private void OpenCLCompilation(string sourceText)
        {
            ErrorCode ret;
            var devices = new Device[] { OpenCLGetDevice() };

            var context = Cl.CreateContext(
                null,
                (uint)devices.Length,
                devices,
                ContextNotify,
                IntPtr.Zero,
                out ret);

            VerifyErrorCode(ret);

            // One source string, with its length passed explicitly.
            using(var program = Cl.CreateProgramWithSource(context, 1, new string[] { sourceText }, new IntPtr[] { new IntPtr(sourceText.Length) }, out ret))
            {
                VerifyErrorCode(ret);

                // Compile the program
                var sb = new System.Text.StringBuilder();
                sb.Append("-I../include");

                // The include option is the only build option passed.
                ret = Cl.BuildProgram(program, (uint)devices.Length, devices, sb.ToString(), null, IntPtr.Zero);
                if (ret != ErrorCode.Success)
                {
                    var buildLog = Cl.GetProgramBuildInfo(program, devices[0], ProgramBuildInfo.Log, out ret);

                    throw new InvalidOperationException(buildLog.ToString());
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns the first device whose name contains "HD Graphics", and otherwise the first
        /// device of any platform. With no devices at all it returns default(Device).
        /// </summary>
        private static OpenCL.Net.Device OpenCLGetDevice()
        {
            ErrorCode ret;
            foreach(var platform in Cl.GetPlatformIDs(out ret))
            {
                foreach(var device in Cl.GetDeviceIDs(platform, DeviceType.All, out ret))
                {
                    var devName = Cl.GetDeviceInfo(device, DeviceInfo.Name, out ret).ToString();
                    if(devName.Contains("HD Graphics"))
                    {
                        return device;
                    }
                }
            }

            // This second pass runs only when no device matched in the first, and returns the
            // first device found.
            foreach(var platform in Cl.GetPlatformIDs(out ret))
            {
                foreach(var device in Cl.GetDeviceIDs(platform, DeviceType.All, out ret))
                {
                    return device;
                }
            }

            return default(Device);
        }

        /// <summary>
        /// Context errors reported by the OpenCL runtime are ignored here; failures still surface
        /// through the error codes checked by VerifyErrorCode.
        /// </summary>
        private void ContextNotify(string errInfo, byte[] data, IntPtr cb, IntPtr userData)
        {

        }

        /// <summary>
        /// Any code other than Success becomes a GenericCompilerException whose message names the
        /// code.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        private static void VerifyErrorCode(ErrorCode errorCode)
        {
            if (errorCode != ErrorCode.Success)
                throw new GenericCompilerException("OpenCL error: " + errorCode.ToString());
        }

        #region IDisposable implementation
        /// <summary>
        /// Releases nothing; the memory stream and its writer stay usable.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion

        #region Reserved Keywords
        /// <summary>
        /// C keywords that generated names must avoid. GetUniqueVariableName adds a numeric suffix
        /// whenever a name collides with one of them.
        /// </summary>
        private readonly HashSet<string> reservedNames = new HashSet<string>() {
            //C89 (ANSI) Keywords
            "auto",
            "break", "case", "char", "const", "continue",
            "default", "do", "double", "else", "entry", "enum", "extern",
            "float", "for", "goto", "if", "int", "long",
            "register", "return",
            "short", "signed", "sizeof", "static", "struct", "switch",
            "typedef", "union", "unsigned", "void", "volatile", "while",
            //C++ Keywords
            "or", "and", "xor"
        };
        #endregion
        #region OpenCL Extensions
        /// <summary>
        /// OpenCL qualifier spellings; beginFunction prefixes kernel functions with Kernel.
        /// </summary>
        private static class OpenCLKeywords
        {
            public const string Kernel = "kernel";
            public const string Device = "device";
            public const string Global = "global";
            public const string Local = "local";
            public const string Constant = "constant";
        }
        #endregion
    }
}
