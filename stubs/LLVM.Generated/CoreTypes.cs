// Stands in for the types of LLVM.Generated.Core (llvm-fs): the handle classes over LLVM's C API
// references and the enums the project uses, with the values of the LLVM C API (llvm-c/Core.h).
using System;

namespace LLVM.Generated
{
	/// <summary>A native LLVM reference; two handles are equal when they refer to the same object, and a zero
	/// handle equals null. TypeRef and ValueRef may be derived outside the bindings (the OpenCL generator builds
	/// its own type and value objects with no native pointer): such objects are compared by identity.</summary>
	public abstract class Handle
	{
		protected Handle(IntPtr ptr) { Ptr = ptr; }

		/// <summary>The native pointer.</summary>
		public IntPtr Ptr { get; private set; }

		bool Native { get { return GetType().Assembly == typeof(Handle).Assembly; } }

		static bool Same(Handle a, Handle b)
		{
			if (ReferenceEquals(a, b)) return true;
			if (ReferenceEquals(a, null)) return b.Native && b.Ptr == IntPtr.Zero;
			if (ReferenceEquals(b, null)) return a.Native && a.Ptr == IntPtr.Zero;
			return a.Native && b.Native && a.Ptr == b.Ptr;
		}

		public static bool operator ==(Handle a, Handle b) { return Same(a, b); }

		public static bool operator !=(Handle a, Handle b) { return !Same(a, b); }

		public override bool Equals(object obj) { return obj is Handle && Same(this, (Handle)obj); }

		public override int GetHashCode() { return Native ? Ptr.GetHashCode() : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
	}

	public partial class Core
	{
		protected Core() { }

		public class TypeRef : Handle { public TypeRef(IntPtr ptr) : base(ptr) { } }
		public class ValueRef : Handle { public ValueRef(IntPtr ptr) : base(ptr) { } }
		public sealed class BuilderRef : Handle { public BuilderRef(IntPtr ptr) : base(ptr) { } }
		public sealed class ModuleRef : Handle { public ModuleRef(IntPtr ptr) : base(ptr) { } }
		public sealed class ContextRef : Handle { public ContextRef(IntPtr ptr) : base(ptr) { } }
		public sealed class BasicBlockRef : Handle { public BasicBlockRef(IntPtr ptr) : base(ptr) { } }
		public sealed class PassManagerRef : Handle { public PassManagerRef(IntPtr ptr) : base(ptr) { } }
		public sealed class MemoryBufferRef : Handle { public MemoryBufferRef(IntPtr ptr) : base(ptr) { } }

		/// <summary>Integer comparisons (LLVMIntPredicate); NE is read for IntNE.</summary>
		public enum IntPredicate
		{
			IntEQ = 32, IntNE, IntUGT, IntUGE, IntULT, IntULE, IntSGT, IntSGE, IntSLT, IntSLE, NE = IntNE
		}

		/// <summary>Floating point comparisons (LLVMRealPredicate).</summary>
		public enum RealPredicate
		{
			RealOEQ = 1, RealOGT, RealOGE, RealOLT, RealOLE, RealONE, RealUEQ = 9, RealUGT, RealUGE, RealULT, RealULE, RealUNE
		}

		/// <summary>The old LLVMAttribute bit flags; the wrappers turn them into attributes by name.</summary>
		[Flags]
		public enum Attribute
		{
			NoUnwind = 1 << 5, ByVal = 1 << 7, ReadNone = 1 << 9, AlwaysInline = 1 << 12, NoCapture = 1 << 21
		}

		/// <summary>LLVMLinkage.</summary>
		public enum Linkage { ExternalLinkage = 0, DLLExportLinkage = 11 }

		/// <summary>LLVMCallConv.</summary>
		public enum CallingConvention { CCallingConv = 0, PTXKernel = 71, PTXDevice = 72 }

		/// <summary>LLVMTypeKind.</summary>
		public enum TypeKind { FloatTypeKind = 2, DoubleTypeKind = 3, IntegerTypeKind = 8, StructTypeKind = 10, ArrayTypeKind = 11, PointerTypeKind = 12, VectorTypeKind = 13 }

		/// <summary>LLVMOpcode.</summary>
		public enum Opcode { Br = 2, Switch = 3 }
	}
}
