// Stands in for LLVM.Generated.Target, LLVM.Generated.TargetMachine, LLVM.Generated.BitWriter and
// LLVM.Generated.Transforms (llvm-fs): target data, target machines, bitcode output and the legacy pass
// manager builder of the LLVM C API (libLLVM-14).
using System;
using System.Collections.Generic;

namespace LLVM.Generated
{
	/// <summary>Target data layouts.</summary>
	public class Target
	{
		protected Target() { }

		public sealed class TargetDataRef : Handle { public TargetDataRef(IntPtr ptr) : base(ptr) { } }

		// The data layout each pass manager gives the modules it runs on (Core.runPassManager).
		internal static readonly Dictionary<IntPtr, TargetDataRef> passManagerData = new Dictionary<IntPtr, TargetDataRef>();

		/// <summary>The size of a type in memory (with its padding), in bytes.</summary>
		public static ulong aBISizeOfType(TargetDataRef td, Core.TypeRef t) { return Native.LLVMABISizeOfType(td.Ptr, t.Ptr); }

		/// <summary>The offset of a struct field, in bytes.</summary>
		public static ulong offsetOfElement(TargetDataRef td, Core.TypeRef structType, uint element) { return Native.LLVMOffsetOfElement(td.Ptr, structType.Ptr, element); }

		public static string copyStringRepOfTargetData(TargetDataRef td)
		{
			return Native.TakeMessage(Native.LLVMCopyStringRepOfTargetData(td.Ptr));
		}

		/// <summary>Makes the pass manager run with this data layout. LLVM keeps the layout on the module now,
		/// so it is set on each module the pass manager runs on.</summary>
		public static void addTargetData(TargetDataRef td, Core.PassManagerRef pm)
		{
			lock (passManagerData)
				passManagerData[pm.Ptr] = td;
		}
	}

	/// <summary>Target machines.</summary>
	public class TargetMachine
	{
		protected TargetMachine() { }

		public sealed class TargetRef : Handle { public TargetRef(IntPtr ptr) : base(ptr) { } }
		public sealed class TargetMachineRef : Handle { public TargetMachineRef(IntPtr ptr) : base(ptr) { } }

		/// <summary>LLVMCodeGenOptLevel.</summary>
		public enum CodeGenOptLevel { Default = 2 }

		/// <summary>LLVMRelocMode.</summary>
		public enum RelocMode { PIC = 2 }

		/// <summary>LLVMCodeModel.</summary>
		public enum CodeModel { Default = 0 }

		public static TargetMachineRef createTargetMachine(TargetRef target, string triple, string cpu, string features,
			CodeGenOptLevel level, RelocMode reloc, CodeModel codeModel)
		{
			return new TargetMachineRef(Native.LLVMCreateTargetMachine(target.Ptr, triple, cpu, features, (int)level, (int)reloc, (int)codeModel));
		}

		/// <summary>The data layout of the target machine.</summary>
		public static Target.TargetDataRef getTargetMachineData(TargetMachineRef tm)
		{
			return new Target.TargetDataRef(Native.LLVMCreateTargetDataLayout(tm.Ptr));
		}
	}

	/// <summary>Bitcode output.</summary>
	public class BitWriter
	{
		protected BitWriter() { }

		/// <summary>Writes the module as bitcode; 0 on success.</summary>
		public static int writeBitcodeToFile(Core.ModuleRef m, string path)
		{
			return Native.LLVMWriteBitcodeToFile(m.Ptr, path);
		}
	}

	namespace Transforms
	{
		/// <summary>The legacy pass manager builder (standard -O pipelines).</summary>
		public class PassManagerBuilder
		{
			protected PassManagerBuilder() { }

			public sealed class PassManagerBuilderRef : Handle { public PassManagerBuilderRef(IntPtr ptr) : base(ptr) { } }

			public static PassManagerBuilderRef passManagerBuilderCreate() { return new PassManagerBuilderRef(Native.LLVMPassManagerBuilderCreate()); }

			public static void passManagerBuilderSetOptLevel(PassManagerBuilderRef pmb, uint level) { Native.LLVMPassManagerBuilderSetOptLevel(pmb.Ptr, level); }

			public static void passManagerBuilderPopulateModulePassManager(PassManagerBuilderRef pmb, Core.PassManagerRef pm)
			{
				Native.LLVMPassManagerBuilderPopulateModulePassManager(pmb.Ptr, pm.Ptr);
			}

			public static void passManagerBuilderDispose(PassManagerBuilderRef pmb) { Native.LLVMPassManagerBuilderDispose(pmb.Ptr); }
		}

		/// <summary>Scalar transform passes.</summary>
		public class Scalar
		{
			protected Scalar() { }

			/// <summary>Adds the IR verifier: running the pass manager on an invalid module fails.</summary>
			public static void addVerifierPass(Core.PassManagerRef pm) { Native.LLVMAddVerifierPass(pm.Ptr); }
		}
	}
}
