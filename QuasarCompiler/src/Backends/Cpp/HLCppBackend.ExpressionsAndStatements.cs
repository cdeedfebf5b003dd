/*
 * Generates C++ source text for the expression and statement nodes of the high-level C++ backend,
 * each node appending its text to a shared StringBuilder through Build. Assignments and
 * multi-declarations pass their right-hand side through FormatValue, which adds a C-style cast
 * when the target is non-void and the value is void or of a different type by
 * ConstInvariantEqualType. AutomaticCast applies a similar rule inside atomic operations, but
 * leaves a scalar assigned to a matrix or vector target uncast. Block expressions emit their
 * statements one per line.
 */
using System;
using System.Linq;
using System.Text;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.Backends.Cpp
{
	internal partial class HLCppBackend : ICodeGeneratorBackend
	{
		#region Helpers and Types

		protected sealed partial class AtomicOperationReference :
			Reference
		{
			/// <summary>
			/// Writes rhs, wrapped as "(T)(rhs)" when the non-void lhs type T differs from rhs; for
			/// example an int lhs with a float rhs gives "(int)(rhs)", while a matrix lhs with a
			/// scalar rhs, or a void lhs, emits rhs unchanged.
			/// </summary>
			void AutomaticCast(StringBuilder sb)
			{
				if (lhs.typeInfo.typeSpec != QValue.Types.QVT_VOID &&
					rhs.typeInfo.typeSpec == QValue.Types.QVT_VOID)
				{
					sb.AppendFormat("({0})(", backend.GetCppTypeName(lhs.typeInfo));
					rhs.Build(sb);
					sb.Append(")");
				}
				else if (lhs.typeInfo.typeSpec != QValue.Types.QVT_VOID &&
							rhs.typeInfo.typeSpec != QValue.Types.QVT_VOID &&
							!HLCppBackend.ConstInvariantEqualType(lhs.typeInfo, rhs.typeInfo) &&
							(!(HLCppBackend.IsMatrix(lhs.typeInfo) || HLCppBackend.IsVecX(lhs.typeInfo, true)) ||
							 !HLCppBackend.IsScalar(rhs.typeInfo)))
				{
					sb.AppendFormat("({0})(", backend.GetCppTypeName(lhs.typeInfo));
					rhs.Build(sb);
					sb.Append(")");
				}
				else
				{
					rhs.Build(sb);
				}
			}
		}

		/// <summary>
		/// Groups several references under one Symbol whose count is the number of grouped
		/// references; it is only printable through ToString as "[a, b, ...]".
		/// </summary>
		protected sealed class MultiReference :
			Reference
		{
			public readonly Reference[] references;

			public MultiReference(Reference[] references) :
				base((VariableInfo)null, new Symbol(SymbolTypes.Referencer, string.Empty, references.Length))
			{
				this.references = references;
			}

			public override void Build(StringBuilder sb)
			{
				// A MultiReference cannot be emitted directly, so any code that generates output
				// must unpack its references first.
				throw new NotSupportedException();
			}

			public override string ToString()
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("[");
				for (int i = 0; i < references.Length; ++i)
				{
					if (i > 0) sb.Append(", ");
					references[i].Build(sb);
				}
				sb.Append("]");
				return sb.ToString();
			}
		}

		protected sealed class VariableDefAssignExpression :
			Expression
		{
			public readonly string name;
			public readonly Expression value;

			public VariableDefAssignExpression(string name, Expression value) :
				base(value.typeInfo)
			{
				this.name = name;
				this.value = value;
			}

			public override void Build(StringBuilder sb)
			{
				// Emits a named argument as NamedParam(_T("name"), value), keeping the value's
				// type as the expression type.
				sb.AppendFormat("NamedParam(_T(\"{0}\"), ", name);
				value.Build(sb);
				sb.Append(")");
			}
		}

		protected sealed class BlockExpression :
			Expression
		{
			Statement[] statements;

			public BlockExpression(QTypeInfo typeInfo, Statement[] statements) :
				base(typeInfo)
			{
				this.statements = statements;
			}

			public override void Build(StringBuilder sb)
			{
				// Each statement is followed by a line break; an empty array produces no text.
				foreach (Statement statement in statements)
				{
					statement.Build(sb);
					sb.AppendLine();
				}
			}
		}

		protected sealed class MiscStatement :
			Statement
		{
			readonly string text;

			public MiscStatement(int localAddress, string text) :
				base(localAddress)
			{
				this.text = text;
			}

			public override void Build(StringBuilder sb)
			{
				sb.Append(text);
			}
		}

		protected sealed class ExpressionStatement :
			Statement
		{
			Expression arg;
			/// <summary>
			/// Defaults to false, so the creator must set it when the expression stands alone as a
			/// C++ statement.
			/// </summary>
			public bool addSemicolon;

			public ExpressionStatement(int localAddress, Expression arg) :
				base(localAddress)
			{
				this.arg = arg;
			}

			public ExpressionStatement(int localAddress, QTypeInfo typeInfo, string format, params Expression[] args) :
				base(localAddress)
			{
				this.arg = new ParametrizedExpression(typeInfo, format, args);
			}

			public override void Build(StringBuilder sb)
			{
				arg.Build(sb);
				if (addSemicolon) sb.Append(';');
			}

			public void Optimize()
			{
				// Unwraps every nested AutoCastExpression layer, since a cast on an expression
				// used only as a statement has no effect on output.
				while (arg is AutoCastExpression)
					arg = ((AutoCastExpression)arg).Uncast;
			}
		}

		protected sealed class VariableAssignmentStatement :
			Statement
		{
			public readonly VariableInfo varInfo;
			public readonly Expression value;
			readonly bool setType;
			readonly HLCppBackend backend;

			/// <summary>
			/// Resolved at most once, on first use: the C++ type for statically typed variables,
			/// otherwise "QValue".
			/// </summary>
			public Lazy<string> TypeName;

			public VariableAssignmentStatement(int localAddress, HLCppBackend backend, VariableInfo varInfo, Expression value, bool setType = false) :
				base(localAddress)
			{
				this.varInfo = varInfo;
				this.value = value;
				this.setType = setType;
				this.backend = backend;
				TypeName = new Lazy<string>(() => varInfo.isStaticallyTyped ? backend.GetCppTypeName(varInfo.typeInfo) : "QValue");
			}

			public override void Build(StringBuilder sb)
			{
				if (setType)
				{
					sb.Append(TypeName.Value);
					sb.Append(" ");
				}

				sb.Append(varInfo.alias);
				FormatValue(backend, sb, varInfo, value);
				sb.Append(";");
			}

			/// <summary>
			/// Appends nothing when value is null, leaving a declaration without initializer;
			/// otherwise " = " plus an optional "(T)" prefix, so an int variable given a float
			/// value yields " = (int)value". Unlike AutomaticCast, the value is not parenthesised
			/// and scalar-to-matrix values are still cast.
			/// </summary>
			internal static void FormatValue(HLCppBackend backend, StringBuilder sb, VariableInfo varInfo, Expression value)
			{
				if (value != null)
				{
					sb.Append(" = ");
					if (varInfo.typeInfo.typeSpec != QValue.Types.QVT_VOID &&
						value.typeInfo.typeSpec == QValue.Types.QVT_VOID)
					{
						sb.AppendFormat("({0})", backend.GetCppTypeName(varInfo.typeInfo));
					}
					else if (varInfo.typeInfo.typeSpec != QValue.Types.QVT_VOID &&
								value.typeInfo.typeSpec != QValue.Types.QVT_VOID &&
								!HLCppBackend.ConstInvariantEqualType(varInfo.typeInfo, value.typeInfo))
					{
						sb.AppendFormat("({0})", backend.GetCppTypeName(varInfo.typeInfo));
					}

					value.Build(sb);
				}
			}
		}

		protected sealed class VariableMultiDeclarationStatement :
			Statement
		{
			HLCppBackend backend;
			string typeName;
			VariableInfo[] variables;
			Expression[] values;

			public VariableMultiDeclarationStatement(int localAddress, HLCppBackend backend, string typeName, VariableInfo[] variables, Expression[] values) :
				base(localAddress)
			{
				this.backend = backend;
				this.typeName = typeName;
				this.variables = variables;
				this.values = values;
			}

			public override void Build(StringBuilder sb)
			{
				sb.Append(typeName);
				sb.Append(" ");
				// With type "int", aliases a and b and values null and 1, this writes "int a, b =
				// 1;"; values needs an entry for each variable.
				for (int i = 0; i < variables.Length; ++i)
				{
					if (i > 0) sb.Append(", ");
					sb.Append(variables[i].alias);
					VariableAssignmentStatement.FormatValue(backend, sb, variables[i], values[i]);
				}
				sb.Append(";");
			}
		}
		#endregion
		#region Function Definitions

		/// <summary>
		/// Reports whether a type could be translated, returning the resulting expression through
		/// the out parameter.
		/// </summary>
		delegate bool TypeTranslatorDelegate(QTypeInfo typeInfo, out Expression expr);

		#endregion
	}
}
