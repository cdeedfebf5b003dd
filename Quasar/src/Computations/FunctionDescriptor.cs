/*
 * Describes one function: its module, names, input and output argument declarations, type
 * parameters, body expression, closure variables, type info and target platforms, plus
 * runtime-only members marked NonSerialized. ToString renders a signature of the form "[outs] =
 * qualifier name(ins)". Clone deep-copies the mutable parts so that a copy can be changed without
 * touching the source. Metadata is a dictionary that is created lazily and read and written
 * through SetMetaData and GetMetaData.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.TypeSystem;

namespace Quasar.Computations
{
	[Serializable]
	[System.Diagnostics.DebuggerDisplay("{declaring_module} {symbol_name!=null?symbol_name:name} target={platformTargets}")]
	public class FunctionDescriptor : ICloneable
	{
		public string declaring_module, name, contextName, symbol_name;
		/// <summary>
		/// Reads the type of the first output argument, so it throws when outArgs is null or empty.
		/// </summary>
		public QTypeInfo retType { get { return outArgs[0].type; } }
		public FunctionTypes functionType;
		public FunctionFlags flags;
		public ArgumentDecl[] inArgs, outArgs;
		public TypeParameter[] typeArgs;
		public PostFixExpression expression;
		public TypedObjectInfo closureVars;
		public FunctionTypeInfo typeInfo;
		public Symbol refSymbol;
		public int ip, end_marker;
		public int complexity_level;
		public PlatformTargets platformTargets;
		public int sharedMemSize;
		/// <summary>
		/// NonSerialized, so after deserialization this field is 0 whatever it held before.
		/// </summary>
		[NonSerialized] public int sharedMemCheckHash;
		
		// runtime members
		[NonSerialized] public BuiltinFunctionDescriptor builtinFunction;
		[NonSerialized] public FunctionDebuggingFlags debuggingFlags;
		[NonSerialized] public Dictionary<string, object> metadata;
		[NonSerialized] public Interpreter.DirectInterpreter interpreter;

		public override string ToString()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();

			sb.Append("[");
			WriteArguments(sb, outArgs);
			sb.Append("] = ");

			if (functionType == FunctionTypes.KernelFunction)
				sb.AppendFormat("{0} ", "__kernel__");
			else if (functionType == FunctionTypes.DeviceFunction)
				sb.AppendFormat("{0} ", "__device__");

			sb.Append(name);
			sb.Append("(");

			// For variadic functions, every argument but the last is written normally, then "... "
			// and then the last argument. There is no comma before the "...", and at least one
			// input argument is needed, because Last throws on an empty array.
			if ((flags & FunctionFlags.VariadicArguments) > 0)
			{
				WriteArguments(sb, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(inArgs, inArgs.Length - 1)));
				sb.Append("... ");
				sb.Append(System.Linq.Enumerable.Last(inArgs));
			}
			else
			{
				WriteArguments(sb, inArgs);
			}
			sb.Append(")");
			return sb.ToString();
		}

		private static void WriteArguments(System.Text.StringBuilder sb, ArgumentDecl[] args)
		{
			// A null argument array writes nothing, so a descriptor without outputs prints "[] =
			// ".
			if (args == null)
				return;

			for (int i = 0; i < args.Length; i++)
			{
				if (i > 0)
					sb.Append(',');
				sb.Append(args[i]);
			}
		}

		public object Clone()
		{
			// MemberwiseClone copies only references; the lines below replace the mutable members,
			// while refSymbol, builtinFunction and interpreter stay shared with the source.
			// closureVars is copied without a null check, so it must be set before Clone is
			// called.
			FunctionDescriptor r = (FunctionDescriptor)MemberwiseClone();
			r.inArgs = CoreUtils.Map(inArgs, arg => (ArgumentDecl)arg.Clone());
			r.outArgs = CoreUtils.Map(outArgs, arg => (ArgumentDecl)arg.Clone());
            r.typeArgs = CoreUtils.Map(typeArgs, arg => (TypeParameter)arg.Copy());
            r.expression = expression == null ? null : (PostFixExpression)expression.Clone();
			r.closureVars = closureVars.Copy();
			r.typeInfo = typeInfo == null ? null : (FunctionTypeInfo)typeInfo.Copy();
			r.metadata = Compiler.Utils.Copy(metadata);
			return r;
		}

		public FunctionDescriptor()
		{
			// Starts as an empty array rather than null, so code that reads typeArgs on a fresh
			// descriptor sees a length of 0.
			typeArgs = new TypeParameter[0];
		}

        public void SetMetaData<T>(string key, T value)
        {
            if (metadata == null)
                metadata = new Dictionary<string,object>();
            metadata[key] = value;
        }

        public T GetMetaData<T>(string key)
        {
            // Reading from a descriptor that never had metadata written yields default(T) instead
            // of creating the dictionary.
            if (metadata == null)
                return default(T);
            object r;
            metadata.TryGetValue(key, out r);
            // A missing key, a null value or a value of another type all yield default(T); for
            // example, an int stored under a key and read back as string returns null.
            return r is T ? (T)r : default(T);
        }

		public int ndims
		{
			get
			{
				// Univariate takes precedence over Bivariate; with neither flag set the result
				// is 3.
				return (flags & FunctionFlags.Univariate) > 0 ? 1 :
					(flags & FunctionFlags.Bivariate) > 0 ? 2 :
						3;
			}
		}
	}
}
