using System;
using System.Collections.Generic;
using System.Globalization;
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

		/// <summary>
		/// A module of the generated program: its C++ source file and the modules it imports,
		/// which are linked with it.
		/// </summary>
		internal sealed class ModuleInfo : CodeGenerator.ModuleInfo
		{
			public string fileName;
			public List<ModuleInfo> imports = new List<ModuleInfo>();
		}

		/// <summary>
		/// A literal, together with the constant value that it stands for.
		/// </summary>
		protected sealed class ConstantExpression : Expression
		{
			public readonly object constantValue;

			public ConstantExpression(QTypeInfo typeInfo, string value, object constantValue) :
				base(typeInfo, value)
			{
				this.constantValue = constantValue;
			}
		}

		/// <summary>
		/// A slice of a fixed-length vector indexed by an integer vector; assigning to it is
		/// written with vecX_set_slice.
		/// </summary>
		protected sealed class VecXSliceReference : ParametrizedExpression
		{
			public readonly Expression vector;
			public readonly Expression index;

			public VecXSliceReference(QTypeInfo typeInfo, Expression vector, Expression index, string format, params Expression[] args) :
				base(typeInfo, format, args)
			{
				this.vector = vector;
				this.index = index;
			}
		}

		/// <summary>
		/// A field of an object, accessed by name: obj.GetField(_T("name")), followed by the
		/// indices when there are any.
		/// </summary>
		protected sealed class MemberReference : Reference
		{
			public readonly Expression obj;
			public readonly Expression[] indices;

			/// <summary>
			/// True when the field is read; false when it is assigned to.
			/// </summary>
			public readonly bool isRead;

			public MemberReference(Expression obj, Symbol s, Expression[] indices, QTypeInfo typeInfo, bool isRead) :
				base(typeInfo, s)
			{
				this.obj = obj;
				this.indices = indices;
				this.isRead = isRead;
			}

			public string fieldName { get { return (string)symbol.value; } }

			public override bool IsComplex { get { return false; } }

			public override void Build(StringBuilder sb)
			{
				if (obj.IsComplex) sb.Append('(');
				obj.Build(sb);
				if (obj.IsComplex) sb.Append(')');
				sb.AppendFormat(".GetField(_T(\"{0}\"))", EscapeCString(fieldName));
				if (indices.Length > 0)
				{
					sb.Append('(');
					for (int i = 0; i < indices.Length; i++)
					{
						if (i > 0) sb.Append(", ");
						indices[i].Build(sb);
					}
					sb.Append(')');
				}
			}
		}

		/// <summary>
		/// An in-place operation on a variable or element: a compound assignment (lhs += rhs),
		/// a member function (lhs.InplaceAdd(rhs)) or a function (lhs = pow(lhs, rhs)).
		/// </summary>
		protected sealed partial class AtomicOperationReference : Reference
		{
			readonly HLCppBackend backend;
			readonly Reference lhs;
			readonly Expression rhs;
			readonly string op;

			public AtomicOperationReference(HLCppBackend backend, Reference lhs, Expression rhs, string op) :
				base(lhs.typeInfo, lhs.symbol)
			{
				this.backend = backend;
				this.lhs = lhs;
				this.rhs = rhs;
				this.op = op;
				HasEffect = true;
			}

			public override bool IsComplex { get { return true; } }

			public override void Build(StringBuilder sb)
			{
				lhs.Build(sb);
				if (op.StartsWith("."))
				{
					sb.Append(op).Append('(');
					rhs.Build(sb);
					sb.Append(')');
				}
				else if (op.EndsWith("="))
				{
					sb.Append(' ').Append(op).Append(' ');
					AutomaticCast(sb);
				}
				else
				{
					sb.Append(" = ").Append(op).Append('(');
					lhs.Build(sb);
					sb.Append(", ");
					AutomaticCast(sb);
					sb.Append(')');
				}
			}
		}

		#endregion

		#region Shared code generator parts

		protected internal override string GetVariableTypeName(QTypeInfo typeInfo)
		{
			return GetCppTypeName(typeInfo);
		}

		protected internal override Dictionary<string, string> GlobalConstants
		{
			get { return globalConstants; }
		}

		#endregion

		#region Name decorators

		static HLCppBackend()
		{
			CppKeywords = new HashSet<string>
			{
				"alignas", "alignof", "and", "and_eq", "asm", "auto", "bitand", "bitor", "bool", "break", "case", "catch",
				"char", "char16_t", "char32_t", "class", "compl", "const", "constexpr", "const_cast", "continue",
				"decltype", "default", "delete", "do", "double", "dynamic_cast", "else", "enum", "explicit", "export",
				"extern", "false", "float", "for", "friend", "goto", "if", "inline", "int", "long", "mutable",
				"namespace", "new", "noexcept", "not", "not_eq", "nullptr", "operator", "or", "or_eq", "private",
				"protected", "public", "register", "reinterpret_cast", "return", "short", "signed", "sizeof", "static",
				"static_assert", "static_cast", "struct", "switch", "template", "this", "thread_local", "throw", "true",
				"try", "typedef", "typeid", "typename", "union", "unsigned", "using", "virtual", "void", "volatile",
				"wchar_t", "while", "xor", "xor_eq"
			};
		}

		/// <summary>
		/// A C++ identifier for a Quasar name: characters that C++ does not allow become '_', a
		/// leading '@' (compiler generated names) becomes "q_", and keywords and reserved words
		/// get a trailing '_'.
		/// </summary>
		static string DecorateIdentifier(string name)
		{
			var sb = new StringBuilder(name.Length + 2);
			if (name.StartsWith("@"))
			{
				sb.Append("q_");
				name = name.Substring(1);
			}
			foreach (char c in name)
				sb.Append(c < 128 && (char.IsLetterOrDigit(c) || c == '_') ? c : '_');
			if (sb.Length == 0 || char.IsDigit(sb[0]))
				sb.Insert(0, '_');
			var result = sb.ToString();
			if (CppKeywords.Contains(result) || AdditionalReservedWords.Contains(result))
				result += "_";
			return result;
		}

		/// <summary>
		/// The namespace of a module below quasar_impl.
		/// </summary>
		static string DecorateModuleName(string moduleName)
		{
			return DecorateIdentifier(moduleName);
		}

		/// <summary>
		/// A class of this module (or a type parameter, without module) by its name; a class of
		/// another module with the namespace of that module.
		/// </summary>
		string DecorateClassName(string className, string moduleName)
		{
			if (moduleName == null || moduleName == program.module_name)
				return DecorateIdentifier(className);
			return string.Format("quasar_impl::{0}::{1}", DecorateModuleName(moduleName), DecorateIdentifier(className));
		}

		static string DecorateMemberName(string memberName)
		{
			return DecorateIdentifier(memberName);
		}

		/// <summary>
		/// The prefix of a kernel's CPU entry point as the kernel generator writes it: empty for a
		/// kernel of the global context.
		/// </summary>
		static string DecorateContextName(string contextName)
		{
			return string.IsNullOrEmpty(contextName) ? string.Empty : DecorateIdentifier(contextName);
		}

		static string DecorateVariableName(string variableName)
		{
			return DecorateIdentifier(variableName);
		}

		/// <summary>
		/// Variables keep their own name in every context: C++ scopes and the using declarations
		/// of the imported modules (SkeletonWriteUsings) resolve them.
		/// </summary>
		protected internal override string DecorateVariableName(CodeGenerator gen, string x, string module_name)
		{
			return DecorateIdentifier(x);
		}

		/// <summary>
		/// Functions of imported modules are brought in with using declarations, so the name is
		/// not qualified with the module.
		/// </summary>
		protected internal override string DecorateFunctionName(string function_name, string module_name)
		{
			return DecorateIdentifier(function_name);
		}

		/// <summary>
		/// Arguments keep their own name, as the function signatures declare them (C++ scopes
		/// separate the arguments of nested lambdas).
		/// </summary>
		protected internal override string DecorateLambdaExpressionArgName(string argName, int depth)
		{
			return DecorateIdentifier(argName);
		}

		private readonly HashSet<string> uniqueVariableNames = new HashSet<string>();

		/// <summary>
		/// A variable name based on name that is not used in the context (nor, with
		/// inEnclosingContexts, in the contexts around it) and that was not handed out before.
		/// </summary>
		string GetUniqueVariableName(Context context, string name, bool inEnclosingContexts)
		{
			name = DecorateIdentifier(name);
			var result = name;
			for (int k = 1; ; k++)
			{
				CodeGenerator.Context ctx;
				bool used = context.ContainsKey(result) || uniqueVariableNames.Contains(result) ||
					(inEnclosingContexts && context.findVar(result, out ctx, false) != null);
				if (!used)
					break;
				result = name + "_" + k;
			}
			uniqueVariableNames.Add(result);
			return result;
		}

		#endregion

		/// <summary>
		/// The names with the bound ones replaced by the names they are bound to.
		/// </summary>
		static IEnumerable<string> TryMap(IEnumerable<string> names, IDictionary<string, string> bindings)
		{
			foreach (var name in names)
			{
				string boundName;
				yield return bindings != null && bindings.TryGetValue(name, out boundName) ? boundName : name;
			}
		}

		#region Type names

		/// <summary>
		/// Inside a class definition, a type parameter of the class is the local Type variable
		/// that the TypeBuilder code declares for it.
		/// </summary>
		bool LocalTypeNameLookup(QTypeInfo typeInfo, out Expression expr)
		{
			var typeParameter = typeInfo as TypeParameter;
			expr = typeParameter == null ? null : new Expression(QTypeInfo.TypeInfo, DecorateClassName(typeParameter.name, null));
			return expr != null;
		}

		static IEnumerable<TypeParameter> GetGenericTypeParams(TypedObjectInfo classDef)
		{
			return classDef.genericTypeParams ?? Enumerable.Empty<TypeParameter>();
		}

		/// <summary>
		/// Emits the code that gives an argument its default value when the caller passed none
		/// (an empty value).
		/// </summary>
		void SetupParam(CodeBlock cb, ArgumentDecl arg)
		{
			var argVi = (VariableInfo)cb.context[arg.name];
			EmitStatement(cb, "if ({0}.IsEmpty()) {{", ExprFromVariable(argVi));
			cb.stack.Push(ExprFromVariable(argVi));
			codeGen.PushExpression(cb, arg.defaultValue, new PostFixExpressionTypeInfo(arg.defaultValue), 1, false);
			EmitAssignment(cb, false, arg.type);
			EmitStatement(cb, "}}");
		}

		/// <summary>
		/// The C++ type of the elements of a matrix or vector type.
		/// </summary>
		string GetCppElementTypeName(QTypeInfo typeInfo, bool lockedType)
		{
			return GetCppTypeName(typeInfo.GetElementType(), lockedType);
		}

		/// <summary>
		/// The C++ return type of a function: an empty QValue when it has no outputs (see the
		/// return keyword), the type of its one output, or a std::tuple of the types of its outputs
		/// (which callers unpack with std::tie).
		/// </summary>
		string GetCppReturnTypeName(ArgumentDecl[] outArgs)
		{
			if (outArgs.Length == 0)
				return "QValue";
			if (outArgs.Length == 1)
				return GetCppTypeName(outArgs[0].type);
			return "std::tuple<" + string.Join(", ", outArgs.Select(arg => GetCppTypeName(arg.type))) + ">";
		}

		/// <summary>
		/// The std::function type of a function type, e.g. std::function&lt;scalar(scalar, int)&gt;.
		/// </summary>
		string GetCppStdFunctionName(FunctionTypeInfo typeInfo)
		{
			var returnType = typeInfo.outArgTypes.Length == 0 ? "QValue"
				: typeInfo.outArgTypes.Length == 1 ? GetCppTypeName(typeInfo.outArgTypes[0])
				: "std::tuple<" + string.Join(", ", typeInfo.outArgTypes.Select(t => GetCppTypeName(t))) + ">";
			return string.Format("std::function<{0}({1})>", returnType, string.Join(", ", typeInfo.inArgTypes.Select(t => GetCppTypeName(t))));
		}

		/// <summary>
		/// The C++ type of a function argument, as written in the function's signature.
		/// </summary>
		string AddLocalCppTypeName(ArgumentDecl arg)
		{
			return GetCppTypeName(arg.type);
		}

		#endregion

		#region Default values

		Expression DefaultValue(CodeGenerator.VariableInfo varInfo, bool useConstantValue = false)
		{
			var vi = (VariableInfo)varInfo;
			return DefaultValue(vi.isStaticallyTyped ? vi.typeInfo : QTypeInfo.Unspecified, useConstantValue);
		}

		/// <summary>
		/// The initial value of a variable of the given type: its constant value (with
		/// useConstantValue, for scalars and strings), zero for scalars, a value-initialized object
		/// of the C++ type for other known types, and an empty QValue for an unspecified type (or
		/// when the value need not have the C++ type, typed = false).
		/// </summary>
		Expression DefaultValue(QTypeInfo typeInfo, bool useConstantValue, bool typed = true)
		{
			if (useConstantValue && typeInfo.constantValue.HasValue)
			{
				var value = typeInfo.constantValue.Value;
				switch (value.type)
				{
					case QValue.Types.QVT_SCALAR:
						return new ConstantExpression(typeInfo, value.ToDouble().ToString("R", CultureInfo.InvariantCulture), value.value);
					case QValue.Types.QVT_STRING:
						return new ConstantExpression(typeInfo, string.Format("_T(\"{0}\")", EscapeCString((string)value.value)), value.value);
				}
			}

			if (!typed || typeInfo.typeSpec == QValue.Types.QVT_VOID)
				return new Expression(QTypeInfo.Unspecified, "QValue()");

			switch (typeInfo.typeSpec)
			{
				case QValue.Types.QVT_SCALAR:
					return new Expression(typeInfo, "0");
				case QValue.Types.QVT_COMPLEXSCALAR:
					return new Expression(typeInfo, "make_cscalar(0, 0)");
				default:
					return new Expression(typeInfo, GetCppTypeName(typeInfo) + "()");
			}
		}

		#endregion
	}
}
