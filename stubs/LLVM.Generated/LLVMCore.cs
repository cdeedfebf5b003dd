// Stands in for the hand-written helper modules of llvm-fs in namespace LLVM (LLVM.Core, LLVM.Target,
// LLVM.TargetMachine, LLVM.BitReader, LLVM.Support): array, integer and error-handling conveniences over the
// LLVM C API of libLLVM-14. LLVM.Core also gives access to every LLVM.Generated.Core function.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using LLVM.Generated;

namespace LLVM
{
	/// <summary>LLVM.Generated.Core with helpers that take arrays and .NET values.</summary>
	public class Core : Generated.Core
	{
		protected Core() { }

		/// <summary>How linkModules treats the source module.</summary>
		public enum LinkerMode { PreserveSource = 1 }

		/// <summary>LLVMAtomicOrdering; AtomicOrderingMonotonic is read for Monotonic.</summary>
		public enum AtomicOrdering { Unordered = 1, Monotonic = 2, AtomicOrderingMonotonic = Monotonic }

		/// <summary>Whether an atomic operation synchronizes with other threads.</summary>
		public enum SynchronizationScope { SingleThread = 0, CrossThread = 1 }

		static ValueRef V(IntPtr p) { return new ValueRef(p); }

		/// <summary>The version of the LLVM library these functions are bound to (libLLVM-14).</summary>
		public static Version getVersion() { return new Version(14, 0); }

		public static TypeRef[] getStructElementTypes(TypeRef t)
		{
			var elems = new IntPtr[Native.LLVMCountStructElementTypes(t.Ptr)];
			Native.LLVMGetStructElementTypes(t.Ptr, elems);
			return elems.Select(p => new TypeRef(p)).ToArray();
		}

		public static TypeRef functionType(TypeRef ret, TypeRef[] parameters)
		{
			return new TypeRef(Native.LLVMFunctionType(ret.Ptr, Ptrs(parameters), (uint)parameters.Length, 0));
		}

		public static TypeRef structType(TypeRef[] elems, bool packed)
		{
			return new TypeRef(Native.LLVMStructType(Ptrs(elems), (uint)elems.Length, packed ? 1 : 0));
		}

		public static void structSetBody(TypeRef t, TypeRef[] elems, bool packed)
		{
			Native.LLVMStructSetBody(t.Ptr, Ptrs(elems), (uint)elems.Length, packed ? 1 : 0);
		}

		static ValueRef Int(TypeRef t, ulong n, bool signExtend) { return constInt(t, n, signExtend); }

		public static ValueRef constInt1(bool b) { return Int(int1Type(), b ? 1UL : 0UL, false); }
		public static ValueRef constInt8(sbyte n) { return Int(int8Type(), (ulong)n, true); }
		public static ValueRef constInt16(short n) { return Int(int16Type(), (ulong)n, true); }
		public static ValueRef constInt32(int n) { return Int(int32Type(), (ulong)n, true); }
		public static ValueRef constInt64(long n) { return Int(int64Type(), (ulong)n, true); }
		public static ValueRef constUInt8(byte n) { return Int(int8Type(), n, false); }
		public static ValueRef constUInt16(ushort n) { return Int(int16Type(), n, false); }
		public static ValueRef constUInt32(uint n) { return Int(int32Type(), n, false); }
		public static ValueRef constUInt64(ulong n) { return Int(int64Type(), n, false); }
		public static ValueRef constFloat(float x) { return V(Native.LLVMConstReal(floatType().Ptr, x)); }
		public static ValueRef constDouble(double x) { return V(Native.LLVMConstReal(doubleType().Ptr, x)); }

		/// <summary>The value of a floating point constant.</summary>
		public static double constRealGetValue(ValueRef v)
		{
			int losesInfo;
			return Native.LLVMConstRealGetDouble(v.Ptr, out losesInfo);
		}

		public static ValueRef constVector(ValueRef[] vals) { return V(Native.LLVMConstVector(Ptrs(vals), (uint)vals.Length)); }
		public static ValueRef constStruct(ValueRef[] vals, bool packed) { return V(Native.LLVMConstStruct(Ptrs(vals), (uint)vals.Length, packed ? 1 : 0)); }
		public static ValueRef constNamedStruct(TypeRef t, ValueRef[] vals) { return V(Native.LLVMConstNamedStruct(t.Ptr, Ptrs(vals), (uint)vals.Length)); }
		public static ValueRef constArray(TypeRef elem, ValueRef[] vals) { return V(Native.LLVMConstArray(elem.Ptr, Ptrs(vals), (uint)vals.Length)); }

		public static ValueRef buildGEP(BuilderRef b, ValueRef ptr, ValueRef[] indices, string name)
		{
			return V(Native.LLVMBuildGEP(b.Ptr, ptr.Ptr, Ptrs(indices), (uint)indices.Length, name));
		}

		public static ValueRef buildCall(BuilderRef b, ValueRef fn, ValueRef[] args, string name)
		{
			return V(Native.LLVMBuildCall(b.Ptr, fn.Ptr, Ptrs(args), (uint)args.Length, name));
		}

		/// <summary>A phi node with its incoming (value, block) pairs.</summary>
		public static ValueRef buildPhiWithIncoming(BuilderRef b, TypeRef t, Tuple<ValueRef, BasicBlockRef>[] incoming, string name)
		{
			var phi = Native.LLVMBuildPhi(b.Ptr, t.Ptr, name);
			Native.LLVMAddIncoming(phi, incoming.Select(i => i.Item1.Ptr).ToArray(), incoming.Select(i => i.Item2.Ptr).ToArray(), (uint)incoming.Length);
			return V(phi);
		}

		/// <summary>
		/// A compare-and-exchange; its value is the {old value, success} pair. cmpxchg must be at least
		/// monotonic, so a weaker ordering is raised to monotonic; the failure ordering is monotonic.
		/// </summary>
		public static ValueRef buildCmpXchg(BuilderRef b, ValueRef ptr, ValueRef cmp, ValueRef newVal, AtomicOrdering ordering, SynchronizationScope scope)
		{
			int success = Math.Max((int)ordering, (int)AtomicOrdering.Monotonic);
			return V(Native.LLVMBuildAtomicCmpXchg(b.Ptr, ptr.Ptr, cmp.Ptr, newVal.Ptr, success, (int)AtomicOrdering.Monotonic,
				scope == SynchronizationScope.SingleThread ? 1 : 0));
		}

		/// <summary>Links src into dest; true on failure, with error set. PreserveSource links a copy of src.</summary>
		public static bool linkModules(ModuleRef dest, ModuleRef src, LinkerMode mode, ref string error)
		{
			IntPtr source = mode == LinkerMode.PreserveSource ? Native.LLVMCloneModule(src.Ptr) : src.Ptr;
			if (Native.LLVMLinkModules2(dest.Ptr, source) == 0)
				return false;
			error = "the modules could not be linked (see the LLVM diagnostics)";
			return true;
		}

		public static MemoryBufferRef createMemoryBufferWithContentsOfFile(string path)
		{
			IntPtr buffer, message;
			if (Native.LLVMCreateMemoryBufferWithContentsOfFile(path, out buffer, out message) != 0)
				throw new System.IO.IOException(string.Format("LLVM: cannot read '{0}': {1}", path, Native.TakeMessage(message)));
			return new MemoryBufferRef(buffer);
		}

		/// <summary>A memory buffer holding a copy of the bytes.</summary>
		public static MemoryBufferRef createMemoryBufferWithMemoryRange(byte[] bytes, string name, bool requiresNullTerminator)
		{
			return new MemoryBufferRef(Native.LLVMCreateMemoryBufferWithMemoryRangeCopy(bytes, new UIntPtr((uint)bytes.Length), name));
		}
	}

	/// <summary>Target initialization.</summary>
	public class Target : Generated.Target
	{
		protected Target() { }

		public static void initializeX86Target()
		{
			Native.LLVMInitializeX86TargetInfo();
			Native.LLVMInitializeX86Target();
			Native.LLVMInitializeX86TargetMC();
		}

		public static void initializeX86AsmPrinter() { Native.LLVMInitializeX86AsmPrinter(); }

		/// <summary>The target of the host (LLVMInitializeNativeTarget, an inline function of the C API): the one
		/// of LLVM's default target triple.</summary>
		public static void initializeNativeTarget()
		{
			switch (NativeArchitecture())
			{
				case "X86": initializeX86Target(); break;
				case "AArch64": Native.LLVMInitializeAArch64TargetInfo(); Native.LLVMInitializeAArch64Target(); Native.LLVMInitializeAArch64TargetMC(); break;
			}
		}

		/// <summary>The asm printer (code emission) of the host's target (LLVMInitializeNativeAsmPrinter).</summary>
		public static void initializeNativeAsmPrinter()
		{
			switch (NativeArchitecture())
			{
				case "X86": initializeX86AsmPrinter(); break;
				case "AArch64": Native.LLVMInitializeAArch64AsmPrinter(); break;
			}
		}

		static string NativeArchitecture()
		{
			string triple = TargetMachine.getDefaultTargetTriple();
			string arch = triple.Substring(0, triple.IndexOf('-'));
			if (arch == "x86_64" || arch == "i386" || arch == "i486" || arch == "i586" || arch == "i686")
				return "X86";
			if (arch == "aarch64")
				return "AArch64";
			throw new PlatformNotSupportedException("LLVM: no native target is bound for " + triple);
		}

		public static void initializeNVPTXTarget()
		{
			Native.LLVMInitializeNVPTXTargetInfo();
			Native.LLVMInitializeNVPTXTarget();
			Native.LLVMInitializeNVPTXTargetMC();
			Native.LLVMInitializeNVPTXAsmPrinter();
		}
	}

	/// <summary>Target lookup and code emission.</summary>
	public class TargetMachine : Generated.TargetMachine
	{
		protected TargetMachine() { }

		/// <summary>LLVMCodeGenFileType.</summary>
		public enum CodeGenFileType { AssemblyFile = 0, ObjectFile = 1 }

		/// <summary>The triple of the host, e.g. x86_64-pc-linux-gnu or aarch64-unknown-linux-gnu.</summary>
		public static string getDefaultTargetTriple() { return Native.TakeMessage(Native.LLVMGetDefaultTargetTriple()); }

		public static TargetRef getTargetFromTriple(string triple)
		{
			IntPtr target, message;
			if (Native.LLVMGetTargetFromTriple(triple, out target, out message) != 0)
				throw new InvalidOperationException(string.Format("LLVM: no target for '{0}': {1}", triple, Native.TakeMessage(message)));
			return new TargetRef(target);
		}

		/// <summary>Compiles the module to an assembly or object file.</summary>
		public static void targetMachineEmitToFile(TargetMachineRef tm, Generated.Core.ModuleRef m, string path, CodeGenFileType fileType)
		{
			IntPtr message;
			if (Native.LLVMTargetMachineEmitToFile(tm.Ptr, m.Ptr, path, (int)fileType, out message) != 0)
				throw new InvalidOperationException("LLVM: " + Native.TakeMessage(message));
		}
	}

	/// <summary>Bitcode input.</summary>
	public class BitReader
	{
		protected BitReader() { }

		public static Generated.Core.ModuleRef parseBitcode(Generated.Core.MemoryBufferRef buffer)
		{
			IntPtr module;
			if (Native.LLVMParseBitcode2(buffer.Ptr, out module) != 0)
				throw new InvalidOperationException("LLVM: the bitcode cannot be read");
			return new Generated.Core.ModuleRef(module);
		}
	}

	/// <summary>LLVM's command line options and fatal error handler.</summary>
	public class Support
	{
		protected Support() { }

		static readonly Native.FatalErrorHandler handler = reason => Console.Error.WriteLine("LLVM fatal error: " + reason);

		/// <summary>Reports LLVM's fatal errors on the standard error (LLVM then ends the process).</summary>
		public static void installErrorHandlers() { Native.LLVMInstallFatalErrorHandler(handler); }

		public static void removeErrorHandlers() { Native.LLVMResetFatalErrorHandler(); }

		/// <summary>Parses LLVM options from the environment variable, as if given on the command line of program.</summary>
		public static void parseEnvironmentOptions(string program, string variable, string overview)
		{
			string value = Environment.GetEnvironmentVariable(variable);
			if (string.IsNullOrEmpty(value))
				return;
			var args = new[] { program }.Concat(value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToArray();
			Native.LLVMParseCommandLineOptions(args.Length, args, overview);
		}
	}
}
