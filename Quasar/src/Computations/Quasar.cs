/*
 * Defines an exception type and attributes that mark methods as builtin functions and describe
 * them: flags, whether they can be overridden, their argument limits, aliases, type parameters and
 * return types. It also provides a printing helper that uses a shared set of visited objects to
 * stop cyclic object graphs from recursing forever.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Text;
using Quasar.Compiler;
using Quasar.TypeSystem;

namespace Quasar.Computations
{
	[Serializable]
	public class DebuggerException : Exception
	{
		public DebuggerException() { }
	}

    [System.Reflection.Obfuscation(Exclude = true)]
	[AttributeUsage(AttributeTargets.Method)]
	public class FunctionAttribute : Attribute
	{
		public BuiltInFunctionFlags flags;
		public bool overridable;
        public bool returnValueOnStack;
        public bool isVariadic;
		/// <summary>
		/// Bounds on how many arguments a call may pass; they default to 0 when the attribute does
		/// not set them.
		/// </summary>
		public int minArguments, maxArguments;
		public bool hidden = false;
		public string alias;

		public FunctionAttribute() { }
		/// <summary>
		/// Positional form of the flags, e.g. [Function(BuiltInFunctionFlags.Parallelizable)].
		/// </summary>
		public FunctionAttribute(BuiltInFunctionFlags flags)
		{
			this.flags = flags;
		}
	}

    [System.Reflection.Obfuscation(Exclude = true)]
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class TypeParameterAttribute : Attribute
	{
		public string name;

		public TypeParameterAttribute(string name)
		{
			this.name = name;
		}
	}

    [System.Reflection.Obfuscation(Exclude = true)]
    [AttributeUsage(AttributeTargets.Method)]
    public class ReturnValueAttribute : Attribute
    {
        public QTypeInfo type;
        public Type tgtType;
        public string tgtMethodName;

        public ReturnValueAttribute(QValue.Types qtype)
        {
            this.type = new QTypeInfo(qtype);
        }

        public ReturnValueAttribute(QValue.Types qtype, int dims)
        {
            this.type = new QTypeInfo(qtype, dims);
        }

        public ReturnValueAttribute(QValue.Types qtype, int dims, QTypeInfo.Flags flags)
        {
			this.type = new QTypeInfo(qtype, dims, flags, null);
        }

        /// <summary>
        /// This form names a target type and method instead of a fixed type, and leaves type null.
        /// </summary>
        public ReturnValueAttribute(Type tgtType, string tgtMethodName)
        {
            this.tgtType = tgtType;
            this.tgtMethodName = tgtMethodName;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MethodUsedByReflectionAttribute : Attribute
    {
    }

	public static class ISafeStringConvertibleHelpers
	{
		public static string PrintValueToStringBuilder(QValue val, HashSet<ISafeStringConvertible> printedObjects, int characterLimit, bool nicelyOrganized, bool copySystemMem)
		{
			ISafeStringConvertible s = val.value as ISafeStringConvertible;
			// An object that is already in the set prints as "..."; the set is never emptied, so
			// an object reached twice without a cycle also prints "..." the second time.
			if (s != null && printedObjects.Contains(s))
				return "...";

			if (s != null)
			{				
				StringBuilder sb = new StringBuilder();
                // The object is added before its own printing recurses, so nested references back
                // to it stop at the check above.
                printedObjects.Add(s);
                s.PrintToStringBuilder(sb, characterLimit, nicelyOrganized, copySystemMem, printedObjects);
				return sb.ToString();
			}			
			// Values that are not ISafeStringConvertible fall back to ToString, with no cycle
			// tracking.
			return val.ToString();
		}
	}
}
