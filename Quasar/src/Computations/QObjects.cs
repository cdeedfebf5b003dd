/*
 * Small value types that become QValue instances through implicit conversions, each tagged with
 * its own QValue.Types code: multi-variable references, matrix element and slice references,
 * member references, references to members of matrix elements, named parameters and checked
 * variable references. QMultiVarRef and QNamedParam carry reference counts and forward Addref and
 * Release to the values they wrap. The file also holds a sequence description (start, step,
 * count), a lazily evaluated expression, a builtin function record, and a function key that pairs
 * a name with an arity in which -1 acts as a wildcard.
 */
using System;
using System.Linq;
using Quasar.Computations;
using Quasar.Compiler;
using Quasar.TypeSystem;
using System.Text;
using Quasar.Compiler.Expressions;

namespace Quasar.Computations
{
    public struct QMultiVarRef : IRefCountable
    {
        /// <summary>
        /// The params array is stored as it is, not copied; ToString, Addref and Release all throw
        /// if it is null.
        /// </summary>
        public QValue[] refs;

        public QMultiVarRef(params QValue[] refs)
        {
            this.refs = refs;
        }

        public override string ToString()
        {
            StringBuilder r = new StringBuilder();
            r.Append("[");
            for (int i = 0; i < refs.Length; i++)
            {
                if (i > 0)
                    r.Append(", ");
                r.Append(refs[i].ToString());
            }
            r.Append("]");
            return r.ToString();
        }

        public static implicit operator QValue(QMultiVarRef r)
        {
            return new QValue(QValue.Types.QVT_MULTIVAR_REF, r);
        }

        public void Addref()
        {
            // Each wrapped value gets its own Addref, so a single call adds one count to every
            // element, and Release undoes it element by element.
            for (int i = 0; i < refs.Length; i++)
                CoreLibrary.Addref(refs[i]);
        }

        public void Release()
        {
            for (int i = 0; i < refs.Length; i++)
                CoreLibrary.Release(refs[i]);
        }
    }

    public struct QSequenceObject
    {
        public AllocationFlags allocationFlags;
        public Type elemType;
        public double start, step;
        public int count;

        public QSequenceObject(AllocationFlags allocationFlags, Type elemType, double start, double step, int count)
        {
            this.allocationFlags = allocationFlags;
            this.elemType = elemType;
            this.start = start;
            this.step = step;
            this.count = count;
        }
    }	

	public struct QMatrixElemRef
	{
		public QValue matrix;
		public int[] indices;
		public bool readOnly;

		public QMatrixElemRef(QValue matrix, int[] indices, bool readOnly = false)
		{
			this.matrix = matrix;
			this.indices = indices;
			this.readOnly = readOnly;
		}

		public static implicit operator QValue(QMatrixElemRef x)
		{
			return new QValue(QValue.Types.QVT_MATRIXEL_REF, x);
		}
	}

    public struct QMatrixSliceRef
    {
		public QValue matrix;
        public QValue[] indices;
		/// <summary>
		/// A combination of the bits below; ReadOnly and the two SIMD bits can be set together.
		/// </summary>
		public Flags flags;

		[Flags]
		public enum Flags : byte
		{
			None = 0,
			ReadOnly = 1,
			NoSIMDUpCast = 2,
			/// <summary>
			/// The reference reads a closure variable of fixed vector length from device code,
			/// whose elements may be upcast to SIMD vectors.
			/// </summary>
			SIMDUpcast = 4
		}

        public QMatrixSliceRef(QValue matrix, QValue[] indices, Flags flags = Flags.None)
        {
            this.matrix = matrix;
            this.indices = indices;
			this.flags = flags;
        }

        public static implicit operator QValue(QMatrixSliceRef x)
        {
            return new QValue(QValue.Types.QVT_MATRIXSLICE_REF, x);			
        }
    }

	public struct QMemberRef
	{
		public QValue obj;
        public QValue[] indices;
		public string memberName;

		public QMemberRef(QValue obj, QValue[] indices, string memberName)
		{
			this.obj = obj;
			this.memberName = memberName;
            this.indices = indices;
		}

		public static implicit operator QValue(QMemberRef x)
		{
			return new QValue(QValue.Types.QVT_MEMBER_REF, x);
		}
	}

    public struct QMatrixElemMemberRef
    {
        public QValue matrix;
        public int[] indices;
        public string memberName;

        public QMatrixElemMemberRef(QValue matrix, int[] indices, string memberName)
        {
            this.matrix = matrix;
            this.indices = indices;
            this.memberName = memberName;
        }

        public static implicit operator QValue(QMatrixElemMemberRef x)
        {
            return new QValue(QValue.Types.QVT_MATRIXELMEMBER_REF, x);
        }
    }

	[System.Diagnostics.DebuggerDisplay("{paramName} = {value.ToString()}")]
	public struct QNamedParam : IRefCountable
	{
		public string paramName;
		public QValue value;

		/// <summary>
		/// This overload always retains the value, so each struct built this way needs a matching
		/// Release.
		/// </summary>
		public QNamedParam(string paramName, QValue value) : this(paramName, value, true) { }

		public QNamedParam(string paramName, QValue value, bool addRef)
		{
			this.paramName = paramName;
			this.value = value;
			     
			// Passing false takes no retain, so the struct holds the value without adding a count
			// of its own.
			if (addRef)
				value.Retain();
		}

		public static implicit operator QValue(QNamedParam x)
		{
			return new QValue(QValue.Types.QVT_NAMED_PARAM, x);
		}

        public void Addref()
        {
            value.Retain();
        }

        public void Release()
        {
            // Pairs with the Retain in Addref and in the constructor by disposing the wrapped
            // value once.
            value.Dispose();
        }

		public override string ToString()
		{
			return paramName + ":" + value.ToString();
		}
	}

    public class QLazyExpression : PostFixExpression
    {
        public function_0args Evaluate;

        public QLazyExpression(Symbol[] symbols)
            : base(symbols)
        {            
        }
    }

    public sealed class BuiltinFunctionDescriptor
    {
        public string name;
        public Delegate functor;
        public BuiltInFunctionFlags type;
        public BuiltInFunctionResultFlags flags;
        public Type realOp, complexOp;
    }

	[Serializable]
	public struct QFunctionKey
	{
		public string name;
		public int args;

		public QFunctionKey(string name, int args)
		{
			this.name = name;
			this.args = args;
		}

		public override string ToString()
		{
			return this.name + "@" + this.args;
		}

		public override int GetHashCode()
		{
			// Both the hash and Equals use the exact arity, so a hashed lookup with arity -1 finds
			// only keys stored with -1; wildcard matching needs WeakEquals. A null name throws
			// here.
			return this.name.GetHashCode() ^ this.args;
		}

		public override bool Equals(object obj)
		{
            if (obj == null)
                return false;

			// The cast throws InvalidCastException when obj is not a QFunctionKey.
			QFunctionKey kf = (QFunctionKey)obj;
			return kf.args == args && kf.name == name;
		}

		/// <summary>
		/// Example: ("sin",-1) weakly equals ("sin",2), but ("sin",1) does not weakly equal
		/// ("sin",2), and a different name never matches.
		/// </summary>
		public bool WeakEquals(QFunctionKey kf)
		{
			// A weak equation is when one function has arity -1 and the other is compatible
			return (kf.name == name) && (kf.args == -1 || args == -1 || kf.args == args);
		}

		/// <summary>
		/// A bare string converts to a key with arity -1, so it weakly matches a function of that
		/// name at any arity.
		/// </summary>
		public static implicit operator QFunctionKey(string name)
		{
			return new QFunctionKey(name, -1);
		}

		public QFunctionKey ToVariadic()
		{
			return new QFunctionKey(this.name, -1);
		}
	}

	public struct QCheckedVarRef
	{
		public string varName;
		public QTypeInfo type;

		public QCheckedVarRef(string varName, QTypeInfo type)
		{
			this.varName = varName;
			this.type = type;
		}

		public static implicit operator QValue(QCheckedVarRef varRef)
		{
			return new QValue(QValue.Types.QVT_CHECKED_VARIABLE_REF, varRef);
		}
	}
}
