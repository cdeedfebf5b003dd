using System;
using System.Collections.Generic;
using System.Text;

using Quasar.TypeSystem;
using Quasar.Computations;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.Backends {
/// <summary>
/// Common part of the back-ends that write the program as source code (CILBackend: C#,
/// HLCppBackend: C++): the expressions and references on the code block stack, the statements,
/// variables, contexts and code blocks, and the name decorations that the variables need.
/// </summary>
public abstract partial class SourceCodeBackend {

	protected internal class Expression
	{
		public readonly QTypeInfo typeInfo;
		public string value;

		public Expression(QTypeInfo typeInfo, string value) {
			this.typeInfo = typeInfo;
			this.value = value;
		}

		/// <summary>
		/// An expression whose text is produced by Build.
		/// </summary>
		public Expression(QTypeInfo typeInfo) : this(typeInfo, null) {}

		/// <summary>
		/// True if evaluating the expression has side effects (a call, an assignment), so that it
		/// must be emitted as a statement even when its value is not used.
		/// </summary>
		public bool HasEffect { get; set; }

		/// <summary>
		/// The expression without the automatic casts around it.
		/// </summary>
		public virtual Expression Uncast { get { return this; } }

		public virtual void Build(StringBuilder sb)
		{
			sb.Append(value);
		}
		/// <summary>
		/// Set by a back-end to override whether the expression is bracketed when it is nested.
		/// </summary>
		protected bool? complexOverride;

		public virtual bool IsComplex { get { return complexOverride ?? false; } set { complexOverride = value; } }
		public override string ToString()
		{
			var sb = new StringBuilder();
			Build(sb);
			return sb.ToString();
		}
	}

	protected internal class ParametrizedExpression : Expression
	{
		public readonly Expression[] args;

		public ParametrizedExpression(QTypeInfo typeInfo, string format, params Expression[] args) : base(typeInfo, format) {
			this.args = args;
		}

		/// <summary>
		/// An expression of unspecified type, e.g. an assignment or a condition.
		/// </summary>
		public ParametrizedExpression(string format, params Expression[] args) : this(QTypeInfo.Unspecified, format, args) {}
		public override void Build(StringBuilder sb)
		{
			// Each argument is built into its own buffer so complex sub-expressions can be
			// parenthesized before being substituted into the format. For example, format "{0} *
			// {1}" with a complex "a + b" gives "(a + b) * c".
			var sb_args = new object[args.Length];
			for (int i = 0; i < args.Length; i++) {
				var tmp_sb = new StringBuilder();
				if (args[i].IsComplex) tmp_sb.Append('(');
				args[i].Build(tmp_sb);
				if (args[i].IsComplex) tmp_sb.Append(')');
				sb_args[i] = tmp_sb.ToString();
			}
			sb.AppendFormat(value, sb_args);
		}
		public override bool IsComplex { get { return complexOverride ?? true; } }

		/// <summary>
		/// Depth-first, pre-order: each argument is yielded before its own nested arguments.
		/// </summary>
		public IEnumerable<Expression> GetSubExpressions() {
			foreach (var expr in args) {
				yield return expr;
				var p_expr = expr as ParametrizedExpression;
				if (p_expr != null)
					foreach (var subExpr in p_expr.GetSubExpressions())
						yield return subExpr;
			}
		}
	}

	protected internal sealed class BooleanExpression : ParametrizedExpression
	{
		public BooleanExpression(QTypeInfo typeInfo, string format, params Expression[] args) : base(typeInfo, format, args) { }

		public override void Build(StringBuilder sb)
		{
			base.Build(sb);
			// The comparison is built first and then turned into a numeric 1 or 0. The caller's
			// IsComplex=true wraps the whole thing in parentheses when it is nested.
			sb.Append("? 1 : 0");
		}
	}

	protected internal class Reference : Expression
	{
		public readonly VariableInfo varInfo;
		public readonly Symbol symbol;

		public Reference(VariableInfo varInfo, Symbol symbol) : base (varInfo == null ? null : varInfo.typeInfo, varInfo == null ? null : varInfo.alias) {
			this.varInfo = varInfo; this.symbol = symbol;
		}

		/// <summary>
		/// A reference to a variable of the given type by its name in the generated code (the
		/// value of the symbol), e.g. to a temporary.
		/// </summary>
		public Reference(QTypeInfo typeInfo, Symbol symbol) : base(typeInfo, (string)symbol.value) {
			this.symbol = symbol;
		}
	}

	protected internal sealed class MatrixElemReference : Reference
	{
		public readonly Reference matrix;
		public readonly Expression[] indices;

		/// <summary>
		/// The element expression, when the element is written through an expression of the
		/// back-end (an lvalue) rather than through the matrix reference.
		/// </summary>
		public readonly Expression matrixElem;

		public MatrixElemReference(Reference matrix, Expression[] indices) : base(matrix.varInfo, new Symbol(SymbolTypes.ArrayIndexer, matrix.symbol.value, indices.Length)) {
			this.matrix = matrix;
			this.indices = indices;
		}

		public MatrixElemReference(Expression matrixElem, Expression[] indices) : base(matrixElem.typeInfo, new Symbol(SymbolTypes.ArrayIndexer, string.Empty, indices.Length)) {
			this.matrixElem = matrixElem;
			this.matrix = matrixElem as Reference;
			this.indices = indices;
		}
		/// <summary>
		/// A reference built on the matrix reference has no direct expression form (only ToString
		/// is usable, for diagnostics); one built on an element expression is written as it.
		/// </summary>
		public override void Build(StringBuilder sb)
		{
			if (matrixElem == null)
				throw new NotSupportedException();
			matrixElem.Build(sb);
		}
		public override bool IsComplex { get { return matrixElem != null && matrixElem.IsComplex; } }
		public override string ToString()
		{
			if (matrixElem != null)
				return matrixElem.ToString();
			var sb = new StringBuilder();
			matrix.Build(sb); sb.Append("[");
			for(int i = 0; i < indices.Length; i++)
			{
				if (i > 0) sb.Append(", ");
				indices[i].Build(sb);
			}
			sb.Append("]");
			return sb.ToString();
		}
	}

	protected internal sealed partial class AutoCastExpression : ParametrizedExpression
	{
		private readonly SourceCodeBackend backend;
		private readonly bool omitIfEqual;

		public AutoCastExpression(SourceCodeBackend backend, Expression value, QTypeInfo newType) : this(backend, value, newType, true) {}

		/// <summary>
		/// With omitIfEqual, no cast is written when the value already has the new type; without
		/// it, the cast is always written (for values whose type is not known statically).
		/// </summary>
		public AutoCastExpression(SourceCodeBackend backend, Expression value, QTypeInfo newType, bool omitIfEqual) : base(newType, null, value) {
			this.backend = backend;
			this.omitIfEqual = omitIfEqual;
		}

		public override Expression Uncast { get { return args[0].Uncast; } }
	}

	/// <summary>
	/// The C# or C++ name of the type of a variable, as written in a cast.
	/// </summary>
	protected internal abstract string GetVariableTypeName(QTypeInfo typeInfo);

	/// <summary>
	/// The source code of the global constants (pi, true, eps ...), by name.
	/// </summary>
	protected internal abstract Dictionary<string, string> GlobalConstants { get; }

	protected internal abstract string DecorateFunctionName(string function_name, string module_name);

	protected internal abstract string DecorateVariableName(CodeGenerator gen, string x, string module_name);

	/// <summary>
	/// Auxilary function for generating a lambda expression argument name (avoid name clash).
	/// The depth of the lambda's context is part of the name, so that the arguments of nested
	/// lambdas differ.
	/// </summary>
	protected internal virtual string DecorateLambdaExpressionArgName(string argName, int depth)
	{
		argName = argName.Replace('$', '_');
		if (argName.StartsWith("@"))
		{
			return string.Format("A{0}_{1}", depth, argName.Substring(1));
		}
		else
		{
			return string.Format("A{0}_{1}", depth, argName);
		}
	}
}
}
