using System;
using System.Collections.Generic;
using System.Text;
using Quasar.TypeSystem;
using Quasar.Compiler.Expressions;
using Quasar.Computations;

namespace Quasar.Compiler.Backends
{
	public abstract partial class SourceCodeBackend
	{
		/// <summary>
		/// Set when the next call reads a variadic argument list of variadicArgCount values in
		/// place of its last argument (HLCppBackend).
		/// </summary>
		protected bool hasVariadicArgs;
		protected int variadicArgCount;

		protected Expression[] ReadArgs(CodeGenerator.CodeBlock _cb, int num_args)
		{
			var cb = (CodeBlock)_cb;

			// A count of -1 takes the whole stack. When a variadic call is pending, the single
			// variadic slot expands to variadicArgCount entries, e.g. 3 declared args with 4
			// variadic values read 6. The flag is reset afterwards, so it applies to one read
			// only.
			int actalNumArgs = num_args == -1 ? cb.stack.Count : num_args + (hasVariadicArgs ? variadicArgCount - 1 : 0);
			var args = new Expression[actalNumArgs];

			// Filling from the back restores push order, so args[0] is the earliest pushed
			// operand.
			for (int i = actalNumArgs-1; i >= 0; --i) args[i] = cb.stack.Pop();

			hasVariadicArgs = false;

			return args;
		}

		public static string GetLabel(int localAddress)
		{
			// The address is zero-padded to three digits, so address 7 becomes "L007".
			return "L" + localAddress.ToString("000");
		}

		/// <summary>
		/// Base class for one emitted C# or C++ statement; localAddress records the position it was
		/// generated for.
		/// </summary>
		protected internal abstract class Statement
		{
			public readonly int localAddress;
			public bool optimized;

			protected Statement(int localAddress)
			{
				this.localAddress = localAddress;
			}

			public abstract void Build(System.Text.StringBuilder sb);

			/// <summary>
			/// Renders the statement through Build, so the text matches what is emitted.
			/// </summary>
			public override string ToString()
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				Build(sb);
				return sb.ToString();
			}

			public virtual IEnumerable<Expression> GetSubExpressions()
			{
				return System.Linq.Enumerable.Empty<Expression>();
			}
		}

		protected internal sealed partial class AutoCastExpression : ParametrizedExpression
		{
			public override void Build(System.Text.StringBuilder sb)
			{
				Expression expr = args[0];
				// Equal types need no cast; otherwise the C# type cast is written before the inner
				// expression, bracketed when it is complex.
				if (omitIfEqual && expr.typeInfo.Equals(typeInfo))
				{
					expr.Build(sb);
				}
				else
				{
					sb.AppendFormat("({0})", this.backend.GetVariableTypeName(this.typeInfo));
					if(expr.IsComplex) sb.Append('(');
					expr.Build(sb);
					if(expr.IsComplex) sb.Append(')');
				}
			}
		}

		protected internal sealed class Context : CodeGenerator.Context
		{
			public readonly List<Statement> statements;
			public readonly CodeGenerator.FindVarDelegate findVar;
			public readonly HashSet<string> definedClosureTypes;

			public Context(CodeGenerator.ContextTypes contextType, CodeGenerator.FindVarDelegate findVar, string contextName) : base(contextType, contextName)
			{
				this.statements = new List<Statement>();

				this.findVar = findVar;

				this.definedClosureTypes = new HashSet<string>();
			}
		}

		protected internal sealed class VariableInfo : CodeGenerator.VariableInfo
		{
			public string alias;
			public List<Statement> statements;
			public bool isStaticallyTyped;
			public int markerCount;

			/// <summary>
			/// True for the variable as defined in its own context; false for a copy made for
			/// another context (DuplicateVariable), which must not be declared again.
			/// </summary>
			public bool declared;

			/// <summary>
			/// Type definitions that the code of a device function needs (HLCppBackend).
			/// </summary>
			public string typeDefinitions;

			public VariableInfo(CodeGenerator codeGen, SourceCodeBackend backend, CodeGenerator.VariableTypes type, string name, string module_name, QTypeInfo typeInfo, CodeGenerator.VariableFlags flags) : base(codeGen, type, name, module_name, typeInfo, flags)
			{
				this.declared = true;
				switch (type)
				{
					case CodeGenerator.VariableTypes.Function:
					case CodeGenerator.VariableTypes.ExternalFunction:
					{
						this.alias = backend.DecorateFunctionName(name, module_name);
						break;
					}
					case CodeGenerator.VariableTypes.Constant:
					{
						// In the global context a constant that is already registered reuses its
						// stored alias; otherwise it gets a decorated variable name.
						if(codeGen.IsGlobalContext() && backend.GlobalConstants.TryGetValue(name, out alias))
						{
							break;
						}
						else
						{
							this.alias = backend.DecorateVariableName(codeGen, this.name, this.module_name);
							break;
						}
					}
					case CodeGenerator.VariableTypes.TypeName:
					{
						// An untyped TypedObjectInfo constant resolves its type at run time
						// through aux.TypeFor on the container type's full name.
						if (typeInfo.constantValue.HasValue && typeInfo.constantValue.Value.value is TypedObjectInfo && ((TypedObjectInfo)typeInfo.constantValue.Value.value).IsUntyped)
						{
							this.alias = string.Format("aux.TypeFor(typeof({0}))", ((TypedObjectInfo)typeInfo.constantValue.Value.value).containerType.FullName);
						}
						else
						{
							this.alias = backend.DecorateVariableName(codeGen, this.name, this.module_name);
						}
						break;
					}
					case CodeGenerator.VariableTypes.InputArgument:
					{
						// Input arguments are named by the back-end from the lambda depth of the
						// current local context, so nested lambdas can get different argument names.
						this.alias = backend.DecorateLambdaExpressionArgName(name, codeGen.LocalContext.depth);
						break;
					}
					default:
					{
						this.alias = backend.DecorateVariableName(codeGen, this.name, this.module_name);
						break;
					}
				}
			}

			/// <summary>
			/// Copy constructor for re-declaring a variable in another context: constants and
			/// untyped type names keep the source alias, while functions and all other kinds are
			/// decorated again for the new context. ExternalFunction and InputArgument have no case
			/// here and fall to the default.
			/// </summary>
			public VariableInfo(CodeGenerator codeGen, SourceCodeBackend backend, VariableInfo var) : base(codeGen, var.type, var.name, var.module_name, var.typeInfo, var.flags)
			{

				switch (type)
				{
					case CodeGenerator.VariableTypes.Function:
					{
						this.alias = backend.DecorateFunctionName(name, module_name);
						break;
					}
					case CodeGenerator.VariableTypes.Constant:
					{
						this.alias = var.alias;
						break;
					}
					case CodeGenerator.VariableTypes.TypeName:
					{
						if (typeInfo.constantValue.HasValue && typeInfo.constantValue.Value.value is TypedObjectInfo && ((TypedObjectInfo)typeInfo.constantValue.Value.value).IsUntyped)
						{
							this.alias = var.alias;
						}
						else
						{
							this.alias = backend.DecorateVariableName(codeGen, this.name, this.module_name);
						}
						break;
					}
					default:
					{
						this.alias = backend.DecorateVariableName(codeGen, this.name, this.module_name);
						break;
					}
				}

				// Carries the temporary flag and function descriptors over from the source
				// variable, since the base constructor does not receive them.
				this.temporary = var.temporary;
				this.fd = var.fd;
				this.efd = var.efd;
				// A global variable has no context of its own: it lives in the current one.
				this.context = var.context ?? codeGen.LocalContext;
			}
		}

		protected internal sealed class CodeBlock : CodeGenerator.CodeBlock
		{
			public int ip;
			public readonly Context context;
			public readonly List<Statement> statements = new List<Statement>();
			public readonly CodeBlock.MyStack stack = new CodeBlock.MyStack();
			public sealed class MyStack : Stack<Expression>
			{
				public MyStack() {}

				/// <summary>
				/// Hides Stack.Push only to forward it; calls made through a
				/// Stack&lt;Expression&gt; reference skip this method.
				/// </summary>
				public new void Push(Expression expr)
				{
					base.Push(expr);
				}
			}
			public CodeBlock(Context context, int ip)
			{
				this.context = context;
				this.ip = ip;
			}
		}
	}
}
