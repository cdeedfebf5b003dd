/*
 * Statement and expression nodes that each render one line of C# source text into a StringBuilder
 * through Build, passing a local address to the base Statement. Argument expressions are rendered
 * and either spliced into a format string or placed on the right of an assignment. A parenthesized
 * cast to the target's C# type is added when the value's type is void or differs from the
 * target's. Reference-counted variables are written through aux.SetRef, host.Addref or
 * host.Release calls. GetSubExpressions exposes the held expressions, plus one more layer from
 * variable-definition or parametrized expressions, to callers that walk a statement's expressions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Quasar;
using Quasar.TypeSystem;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Computations;


namespace Quasar.Compiler.Backends.CIL
{
	public partial class CILBackend : ICodeGeneratorBackend
	{
		/// <summary>
		/// Emits its text verbatim, with no terminator or formatting added.
		/// </summary>
		private sealed class MiscStatement : CILBackend.Statement
		{
			private readonly string text;

			public MiscStatement(int localAddress, string text) : base(localAddress)
			{
				this.text = text;
			}

			public override void Build(System.Text.StringBuilder sb)
			{
				sb.Append(this.text);
			}
		}

		private class ExpressionStatement : CILBackend.Statement
		{
			/// <summary>
			/// Left writable because StackPushStatement assigns it inside Build, just before the
			/// base class formats with it.
			/// </summary>
			public string format;
			public readonly CILBackend.Expression[] args;

			public ExpressionStatement(int localAddress, string format, params CILBackend.Expression[] args) : base(localAddress)
			{
				this.format = format;
				this.args = args;
			}

			public override void Build(System.Text.StringBuilder sb)
			{
				object[] array = new object[this.args.Length];
				// Each argument is rendered into its own builder, and complex ones are wrapped in
				// parentheses so the surrounding format keeps their grouping: format "{0} * 2"
				// with an argument rendering as "a + b" yields "(a + b) * 2".
				for (int i = 0; i < this.args.Length; i++)
				{
					System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
					if(this.args[i].IsComplex) stringBuilder.Append('(');
					this.args[i].Build(stringBuilder);
					if(this.args[i].IsComplex) stringBuilder.Append(')');
					array[i] = stringBuilder.ToString();
				}
				// Literal braces in the format must be doubled, and a placeholder index at or
				// beyond args.Length makes AppendFormat throw FormatException.
				sb.AppendFormat(this.format, array);
			}

			public override IEnumerable<Expression> GetSubExpressions()
			{
				// Each argument is yielded first, then either the assigned value of a variable
				// definition or the sub-expressions of a parametrized expression, never both.
				foreach(Expression expr in args)
				{
					yield return expr;

					VariableDefAssignExpression varDef = expr as VariableDefAssignExpression;

					if(varDef != null)
					{
						yield return varDef.value;
					}
					else
					{
						ParametrizedExpression exprp = expr as ParametrizedExpression;

						if(exprp != null)
						{
							foreach (Expression subExpr in exprp.GetSubExpressions())
							{
								yield return subExpr;
							}
						}
					}
				}
			}
		}

		private sealed class StackPushStatement : ExpressionStatement
		{
			private readonly bool addRef;

			/// <summary>
			/// The base format starts as null, so Build must set it before calling base.Build,
			/// because AppendFormat throws on a null format.
			/// </summary>
			public StackPushStatement(int localAddress, bool addRef, CILBackend.Expression arg) : base(localAddress, null, arg)
			{
				this.addRef = addRef;
			}

			public override void Build(System.Text.StringBuilder sb)
			{
				this.format = !this.addRef ? "es.Push({0});" : "es.PushRef({0});";
				base.Build(sb);
			}
		}

		private sealed class VariableAssignmentStatement : CILBackend.Statement
		{
			public readonly CILBackend.VariableInfo varInfo;
			public CILBackend.Expression value;
			public string customType;
			private readonly bool setType;
			private readonly bool setRef;
			private readonly CILBackend backend;

			public VariableAssignmentStatement(int localAddress, CILBackend backend, CILBackend.VariableInfo varInfo, CILBackend.Expression value, bool setType = false, bool setRef = false) : base(localAddress)
			{
				this.varInfo = varInfo;
				this.value = value;
				this.setType = setType;
				this.setRef = setRef;
				this.backend = backend;
			}

			public override void Build(System.Text.StringBuilder sb)
			{
				// setType takes precedence over setRef: a declaration is written as the static C#
				// type name (customType overriding it) or QValue for dynamically typed variables,
				// and then the plain assignment below follows.
				if (this.setType)
				{
					if (this.varInfo.isStaticallyTyped)
					{
						if (this.customType != null)
						{
							sb.Append(this.customType);
						}
						else
						{
							sb.Append(this.backend.GetCSharpVariableTypeName(this.varInfo.typeInfo));
						}
					}
					else
					{
						sb.Append("QValue");
					}
					sb.Append(" ");
				}
				else
				if(this.setRef && IsRefCountable(varInfo) && value != null)
				{
					sb.Append("aux.SetRef(ref ");
					sb.Append(varInfo.alias);
					sb.Append(", ");

					AutomaticCast(sb);
					this.value.Build(sb);

					sb.Append(", ");
					sb.Append(value is StackPopExpression ? "false" : "true");
					sb.Append(");");
					return;
				}

				sb.Append(this.varInfo.alias);
				// A captured scalar is a field of the raw closure struct, of the type the runtime
				// lays out (float for single precision scalars).
				if (this.value != null && this.varInfo.flags.HasFlag(CodeGenerator.VariableFlags.IsClosureVariable) && this.varInfo.typeInfo.typeSpec == QValue.Types.QVT_SCALAR)
				{
					sb.AppendFormat(" = ({0})(", this.backend.GetCSharpTypeName(this.varInfo.typeInfo, false));
					this.value.Build(sb);
					sb.Append(");");
					return;
				}
				// A null value leaves a bare declaration or statement, such as "QValue x;".
				if (this.value != null)
				{
					sb.Append(" = ");
					AutomaticCast(sb);
					this.value.Build(sb);

				}
				sb.Append(";");
			}

			/// <summary>
			/// Prefixes a cast to the variable's C# type in two cases: the value is void-typed
			/// while the variable is not, or both are non-void but their type infos differ. A
			/// void-typed variable never gets a cast. value must be non-null, which both callers
			/// check first.
			/// </summary>
			private void AutomaticCast(StringBuilder sb)
			{
				if (this.varInfo.typeInfo.typeSpec != QValue.Types.QVT_VOID && this.value.typeInfo.typeSpec == QValue.Types.QVT_VOID)
				{
					sb.AppendFormat("({0})", this.backend.GetCSharpVariableTypeName(this.varInfo.typeInfo));
				}
				else
				if (this.varInfo.typeInfo.typeSpec != QValue.Types.QVT_VOID && this.value.typeInfo.typeSpec != QValue.Types.QVT_VOID
					&& !this.varInfo.typeInfo.Equals(this.value.typeInfo))
				{
					sb.AppendFormat("({0})", this.backend.GetCSharpVariableTypeName(this.varInfo.typeInfo));
				}
			}

			public override IEnumerable<Expression> GetSubExpressions()
			{
				// The value is yielded even when it is null.
				yield return value;

				ParametrizedExpression exprp = value as ParametrizedExpression;

				if (exprp != null)
				{
					foreach (Expression subExpr in exprp.GetSubExpressions())
					{
						yield return subExpr;
					}
				}
			}
		}

		private sealed class AssignmentStatement : ExpressionStatement
		{
			private readonly CILBackend.Expression lhs;
			private readonly CILBackend.Expression value;
			private readonly CILBackend backend;
			private readonly bool castToSingle;
			public bool castToBoolean;

			/// <summary>
			/// The base receives both expressions so its GetSubExpressions reports them, while the
			/// empty format is never used because Build is overridden.
			/// </summary>
			public AssignmentStatement(int localAddress, CILBackend backend, CILBackend.Expression lhs, CILBackend.Expression value, bool castToSingle = false) : base(localAddress, string.Empty, lhs, value)
			{
				this.lhs = lhs;
				this.value = value;
				this.backend = backend;
				this.castToSingle = castToSingle;
			}

			public override void Build(System.Text.StringBuilder sb)
			{
				this.lhs.Build(sb);
				if (this.value != null)
				{
					sb.Append(" = ");

					// castToSingle wins over castToBoolean. The "Convert.ToBoolean(" opened here
					// is closed after the value is built.
					if (this.castToSingle)
					{
						sb.Append("(float)");
					}
					else
					if(this.castToBoolean)
					{
						sb.Append("Convert.ToBoolean(");
					}

					// Same cast rules as VariableAssignmentStatement, keyed on the left-hand
					// expression's type, so casts can stack: "x = (float)(T)value;".
					if (this.lhs.typeInfo.typeSpec != QValue.Types.QVT_VOID && this.value.typeInfo.typeSpec == QValue.Types.QVT_VOID)
					{
						sb.AppendFormat("({0})", this.backend.GetCSharpVariableTypeName(this.lhs.typeInfo));
					}
					else
					if (this.lhs.typeInfo.typeSpec != QValue.Types.QVT_VOID && this.value.typeInfo.typeSpec != QValue.Types.QVT_VOID && !this.lhs.typeInfo.Equals(this.value.typeInfo))
					{
						sb.AppendFormat("({0})", this.backend.GetCSharpVariableTypeName(this.lhs.typeInfo));
					}

					// Complex values are parenthesized so the preceding cast applies to the whole
					// expression.
					if(value.IsComplex) sb.Append('(');
					this.value.Build(sb);
					if(value.IsComplex) sb.Append(')');

					if(this.castToBoolean)
					{
						sb.Append(")");
					}
				}
				sb.Append(";");
			}
		}

		private sealed class AtomicAssignmentStatement : CILBackend.Statement
		{
			private readonly CILBackend.VariableInfo varInfo;
			private readonly CILBackend.Expression value;
			private readonly CILBackend backend;
			private readonly string op;

			public AtomicAssignmentStatement(int localAddress, CILBackend backend, CILBackend.VariableInfo varInfo, CILBackend.Expression value, string op) : base(localAddress)
			{
				this.varInfo = varInfo;
				this.value = value;
				this.backend = backend;
				this.op = op;
			}

			public override void Build(System.Text.StringBuilder sb)
			{
				sb.Append(this.varInfo.alias);

				if (this.value != null)
				{
					// An operator ending in "=" is written as a compound assignment ("x += v;").
					// Any other operator is treated as a callable name, giving "x = (T)op(x, v);".
					if(op.EndsWith("="))
					{
						sb.AppendFormat(" {0} ", op);
					}
					else
					{
						sb.AppendFormat(" = ({2}){0}({1}, ", op, varInfo.alias,
							backend.GetCSharpVariableTypeName(varInfo.typeInfo)
						);
					}

					AutomaticCast(sb);

					// Closes the call opened for non-compound operators.
					if(!op.EndsWith("="))
						sb.Append(")");
				}

				sb.Append(";");
			}

			/// <summary>
			/// Unlike the helper in VariableAssignmentStatement, this one also renders the value,
			/// wrapping it in parentheses after a cast, e.g. "(T)(v)".
			/// </summary>
			private void AutomaticCast(StringBuilder sb)
			{
				if (varInfo.typeInfo.typeSpec != QValue.Types.QVT_VOID && value.typeInfo.typeSpec == QValue.Types.QVT_VOID)
				{
					sb.AppendFormat("({0})(", this.backend.GetCSharpVariableTypeName(this.varInfo.typeInfo));
					value.Build(sb);
					sb.Append(")");
				}
				else
				if (varInfo.typeInfo.typeSpec != QValue.Types.QVT_VOID && value.typeInfo.typeSpec != QValue.Types.QVT_VOID
					&& !varInfo.typeInfo.Equals(value.typeInfo))
				{
					sb.AppendFormat("({0})(", this.backend.GetCSharpVariableTypeName(this.varInfo.typeInfo));
					value.Build(sb);
					sb.Append(")");
				}
				else
				{
					value.Build(sb);
				}
			}

			public override IEnumerable<Expression> GetSubExpressions()
			{
				yield return value;

				ParametrizedExpression exprp = value as ParametrizedExpression;

				if (exprp != null)
				{
					foreach (Expression subExpr in exprp.GetSubExpressions())
					{
						yield return subExpr;
					}
				}
			}
		}

		private sealed class VoidExpression : CILBackend.Expression
		{
			/// <summary>
			/// Carries an unspecified type, so the assignment helpers treat it according to that
			/// type spec.
			/// </summary>
			public VoidExpression() : base(QTypeInfo.Unspecified, null){}

			public override void Build (StringBuilder sb)
			{
				sb.Append("QValue.Empty");
			}
		}

		private sealed class VariableRefCountStatement : ExpressionStatement
		{
			public readonly CILBackend.VariableInfo varInfo;

			/// <summary>
			/// addRef selects between Addref and Release, and the variable, turned into an
			/// expression, is the only format argument.
			/// </summary>
			public VariableRefCountStatement(int localAddress, CILBackend.VariableInfo varInfo, CILBackend backend, bool addRef) : base(localAddress, addRef ? "host.Addref({0});" : "host.Release({0});", ExprFromVariable(varInfo))
			{
				this.varInfo = varInfo;
			}
		}

		/// <summary>
		/// Mutable box, so several holders can share and update one value.
		/// </summary>
		private sealed class ByRef<T>
		{
			public T value;
		}

		private sealed class LinkedKernelFunction
		{
			public string alias;
			public string rhs;
			public FunctionFlags flags;
			public PlatformTargets platformTargets;
		}

		private sealed class ModuleInfo : CodeGenerator.ModuleInfo
		{
			public string mangledModuleName;
		}

		/// <summary>
		/// Both delegate types report success as a bool, and translators hand their produced
		/// expression back through the out parameter.
		/// </summary>
		delegate bool TypeTranslatorDelegate(QTypeInfo typeInfo, out Expression expr);
		delegate bool BuiltInFunctionHandler(CodeBlock cb, Quasar.TypeSystem.QTypeInfo resultType, CILBackend.Expression[] args);
	}
}
