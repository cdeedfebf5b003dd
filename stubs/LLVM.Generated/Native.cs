// Stands in for the native layer of LLVM.Generated (the llvm-fs bindings): P/Invoke declarations of the
// LLVM C API functions the wrappers call, in Debian's libLLVM-14 (package libllvm14), whose C API still
// has typed pointers and the legacy pass manager builder.
using System;
using System.Runtime.InteropServices;

namespace LLVM.Generated
{
	static class Native
	{
		const string Lib = "libLLVM-14.so.1";

		// context, module, types
		[DllImport(Lib)] public static extern IntPtr LLVMGetGlobalContext();
		[DllImport(Lib)] public static extern IntPtr LLVMModuleCreateWithName(string name);
		[DllImport(Lib)] public static extern void LLVMSetTarget(IntPtr m, string triple);
		[DllImport(Lib)] public static extern void LLVMSetDataLayout(IntPtr m, string layout);
		[DllImport(Lib)] public static extern void LLVMSetModuleDataLayout(IntPtr m, IntPtr td);
		[DllImport(Lib)] public static extern void LLVMDumpModule(IntPtr m);
		[DllImport(Lib)] public static extern IntPtr LLVMCloneModule(IntPtr m);
		[DllImport(Lib)] public static extern int LLVMLinkModules2(IntPtr dest, IntPtr src);
		[DllImport(Lib)] public static extern IntPtr LLVMInt1Type();
		[DllImport(Lib)] public static extern IntPtr LLVMInt8Type();
		[DllImport(Lib)] public static extern IntPtr LLVMInt16Type();
		[DllImport(Lib)] public static extern IntPtr LLVMInt32Type();
		[DllImport(Lib)] public static extern IntPtr LLVMInt64Type();
		[DllImport(Lib)] public static extern IntPtr LLVMFloatType();
		[DllImport(Lib)] public static extern IntPtr LLVMDoubleType();
		[DllImport(Lib)] public static extern IntPtr LLVMVoidType();
		[DllImport(Lib)] public static extern IntPtr LLVMPointerType(IntPtr elem, uint addressSpace);
		[DllImport(Lib)] public static extern IntPtr LLVMVectorType(IntPtr elem, uint count);
		[DllImport(Lib)] public static extern IntPtr LLVMArrayType(IntPtr elem, uint count);
		[DllImport(Lib)] public static extern uint LLVMGetVectorSize(IntPtr t);
		[DllImport(Lib)] public static extern IntPtr LLVMGetElementType(IntPtr t);
		[DllImport(Lib)] public static extern int LLVMGetTypeKind(IntPtr t);
		[DllImport(Lib)] public static extern uint LLVMGetArrayLength(IntPtr t);
		[DllImport(Lib)] public static extern IntPtr LLVMFunctionType(IntPtr ret, IntPtr[] parameters, uint count, int isVarArg);
		[DllImport(Lib)] public static extern IntPtr LLVMStructType(IntPtr[] elems, uint count, int packed);
		[DllImport(Lib)] public static extern IntPtr LLVMStructCreateNamed(IntPtr ctx, string name);
		[DllImport(Lib)] public static extern void LLVMStructSetBody(IntPtr t, IntPtr[] elems, uint count, int packed);
		[DllImport(Lib)] public static extern uint LLVMCountStructElementTypes(IntPtr t);
		[DllImport(Lib)] public static extern void LLVMGetStructElementTypes(IntPtr t, IntPtr[] dest);
		[DllImport(Lib)] public static extern IntPtr LLVMTypeOf(IntPtr v);
		[DllImport(Lib)] public static extern IntPtr LLVMPrintTypeToString(IntPtr t);
		[DllImport(Lib)] public static extern void LLVMDisposeMessage(IntPtr message);

		// values, constants, globals, functions
		[DllImport(Lib)] public static extern IntPtr LLVMConstInt(IntPtr t, ulong n, int signExtend);
		[DllImport(Lib)] public static extern IntPtr LLVMConstReal(IntPtr t, double n);
		[DllImport(Lib)] public static extern double LLVMConstRealGetDouble(IntPtr v, out int losesInfo);
		[DllImport(Lib)] public static extern IntPtr LLVMConstVector(IntPtr[] vals, uint count);
		[DllImport(Lib)] public static extern IntPtr LLVMConstStruct(IntPtr[] vals, uint count, int packed);
		[DllImport(Lib)] public static extern IntPtr LLVMConstNamedStruct(IntPtr t, IntPtr[] vals, uint count);
		[DllImport(Lib)] public static extern IntPtr LLVMConstArray(IntPtr elem, IntPtr[] vals, uint count);
		[DllImport(Lib)] public static extern IntPtr LLVMConstNull(IntPtr t);
		[DllImport(Lib)] public static extern IntPtr LLVMConstPointerNull(IntPtr t);
		[DllImport(Lib)] public static extern IntPtr LLVMConstPointerCast(IntPtr v, IntPtr t);
		[DllImport(Lib)] public static extern IntPtr LLVMGetUndef(IntPtr t);
		[DllImport(Lib)] public static extern IntPtr LLVMSizeOf(IntPtr t);
		[DllImport(Lib)] public static extern int LLVMIsConstant(IntPtr v);
		[DllImport(Lib)] public static extern void LLVMSetValueName2(IntPtr v, string name, UIntPtr length);
		[DllImport(Lib)] public static extern void LLVMSetAlignment(IntPtr v, uint bytes);
		[DllImport(Lib)] public static extern void LLVMSetLinkage(IntPtr v, int linkage);
		[DllImport(Lib)] public static extern void LLVMSetDLLStorageClass(IntPtr v, int storageClass);
		[DllImport(Lib)] public static extern void LLVMSetInitializer(IntPtr global, IntPtr value);
		[DllImport(Lib)] public static extern IntPtr LLVMAddGlobal(IntPtr m, IntPtr t, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMAddGlobalInAddressSpace(IntPtr m, IntPtr t, string name, uint addressSpace);
		[DllImport(Lib)] public static extern IntPtr LLVMAddFunction(IntPtr m, string name, IntPtr fnType);
		[DllImport(Lib)] public static extern void LLVMDeleteFunction(IntPtr fn);
		[DllImport(Lib)] public static extern IntPtr LLVMGetParam(IntPtr fn, uint index);
		[DllImport(Lib)] public static extern uint LLVMCountParams(IntPtr fn);
		[DllImport(Lib)] public static extern IntPtr LLVMGetParamParent(IntPtr param);
		[DllImport(Lib)] public static extern void LLVMSetFunctionCallConv(IntPtr fn, uint cc);
		[DllImport(Lib)] public static extern uint LLVMGetEnumAttributeKindForName(string name, UIntPtr length);
		[DllImport(Lib)] public static extern IntPtr LLVMCreateEnumAttribute(IntPtr ctx, uint kind, ulong value);
		[DllImport(Lib)] public static extern IntPtr LLVMCreateTypeAttribute(IntPtr ctx, uint kind, IntPtr type);
		[DllImport(Lib)] public static extern void LLVMAddAttributeAtIndex(IntPtr fn, uint index, IntPtr attribute);
		[DllImport(Lib)] public static extern void LLVMRemoveEnumAttributeAtIndex(IntPtr fn, uint index, uint kind);
		[DllImport(Lib)] public static extern IntPtr LLVMGetTypeContext(IntPtr t);

		// basic blocks and instructions
		[DllImport(Lib)] public static extern IntPtr LLVMAppendBasicBlock(IntPtr fn, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMGetLastInstruction(IntPtr bb);
		[DllImport(Lib)] public static extern int LLVMGetInstructionOpcode(IntPtr inst);
		[DllImport(Lib)] public static extern IntPtr LLVMCreateBuilderInContext(IntPtr ctx);
		[DllImport(Lib)] public static extern void LLVMPositionBuilderAtEnd(IntPtr b, IntPtr bb);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildRet(IntPtr b, IntPtr v);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildRetVoid(IntPtr b);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildBr(IntPtr b, IntPtr dest);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildCondBr(IntPtr b, IntPtr cond, IntPtr then, IntPtr otherwise);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildSwitch(IntPtr b, IntPtr v, IntPtr otherwise, uint numCases);
		[DllImport(Lib)] public static extern void LLVMAddCase(IntPtr sw, IntPtr onVal, IntPtr dest);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildPhi(IntPtr b, IntPtr t, string name);
		[DllImport(Lib)] public static extern void LLVMAddIncoming(IntPtr phi, IntPtr[] values, IntPtr[] blocks, uint count);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildCall(IntPtr b, IntPtr fn, IntPtr[] args, uint count, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildSelect(IntPtr b, IntPtr cond, IntPtr then, IntPtr otherwise, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildAlloca(IntPtr b, IntPtr t, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildArrayAlloca(IntPtr b, IntPtr t, IntPtr size, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildLoad(IntPtr b, IntPtr ptr, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildStore(IntPtr b, IntPtr v, IntPtr ptr);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildGEP(IntPtr b, IntPtr ptr, IntPtr[] indices, uint count, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildStructGEP(IntPtr b, IntPtr ptr, uint index, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildAtomicCmpXchg(IntPtr b, IntPtr ptr, IntPtr cmp, IntPtr newVal, int success, int failure, int singleThread);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildExtractElement(IntPtr b, IntPtr vec, IntPtr index, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildInsertElement(IntPtr b, IntPtr vec, IntPtr v, IntPtr index, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildExtractValue(IntPtr b, IntPtr agg, uint index, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildInsertValue(IntPtr b, IntPtr agg, IntPtr v, uint index, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildICmp(IntPtr b, int op, IntPtr lhs, IntPtr rhs, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildFCmp(IntPtr b, int op, IntPtr lhs, IntPtr rhs, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildNeg(IntPtr b, IntPtr v, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildFNeg(IntPtr b, IntPtr v, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildNSWAdd(IntPtr b, IntPtr lhs, IntPtr rhs, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildNSWSub(IntPtr b, IntPtr lhs, IntPtr rhs, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildNSWMul(IntPtr b, IntPtr lhs, IntPtr rhs, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildSDiv(IntPtr b, IntPtr lhs, IntPtr rhs, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildSRem(IntPtr b, IntPtr lhs, IntPtr rhs, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildFAdd(IntPtr b, IntPtr lhs, IntPtr rhs, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildFSub(IntPtr b, IntPtr lhs, IntPtr rhs, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildFMul(IntPtr b, IntPtr lhs, IntPtr rhs, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildFDiv(IntPtr b, IntPtr lhs, IntPtr rhs, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildFRem(IntPtr b, IntPtr lhs, IntPtr rhs, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildAnd(IntPtr b, IntPtr lhs, IntPtr rhs, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildOr(IntPtr b, IntPtr lhs, IntPtr rhs, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildXor(IntPtr b, IntPtr lhs, IntPtr rhs, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildShl(IntPtr b, IntPtr lhs, IntPtr rhs, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildAShr(IntPtr b, IntPtr lhs, IntPtr rhs, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildZExt(IntPtr b, IntPtr v, IntPtr t, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildTrunc(IntPtr b, IntPtr v, IntPtr t, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildSIToFP(IntPtr b, IntPtr v, IntPtr t, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildUIToFP(IntPtr b, IntPtr v, IntPtr t, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildFPToSI(IntPtr b, IntPtr v, IntPtr t, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildFPToUI(IntPtr b, IntPtr v, IntPtr t, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildBitCast(IntPtr b, IntPtr v, IntPtr t, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildFPCast(IntPtr b, IntPtr v, IntPtr t, string name);
		[DllImport(Lib)] public static extern IntPtr LLVMBuildIntCast(IntPtr b, IntPtr v, IntPtr t, string name);

		// pass managers, analysis, memory buffers, bitcode
		[DllImport(Lib)] public static extern IntPtr LLVMCreatePassManager();
		[DllImport(Lib)] public static extern int LLVMRunPassManager(IntPtr pm, IntPtr m);
		[DllImport(Lib)] public static extern void LLVMDisposePassManager(IntPtr pm);
		[DllImport(Lib)] public static extern void LLVMAddVerifierPass(IntPtr pm);
		[DllImport(Lib)] public static extern IntPtr LLVMPassManagerBuilderCreate();
		[DllImport(Lib)] public static extern void LLVMPassManagerBuilderSetOptLevel(IntPtr pmb, uint level);
		[DllImport(Lib)] public static extern void LLVMPassManagerBuilderPopulateModulePassManager(IntPtr pmb, IntPtr pm);
		[DllImport(Lib)] public static extern void LLVMPassManagerBuilderDispose(IntPtr pmb);
		[DllImport(Lib)] public static extern int LLVMVerifyModule(IntPtr m, int action, out IntPtr message);
		[DllImport(Lib)] public static extern int LLVMCreateMemoryBufferWithContentsOfFile(string path, out IntPtr buffer, out IntPtr message);
		[DllImport(Lib)] public static extern IntPtr LLVMCreateMemoryBufferWithMemoryRangeCopy(byte[] data, UIntPtr length, string name);
		[DllImport(Lib)] public static extern int LLVMParseBitcode2(IntPtr buffer, out IntPtr module);
		[DllImport(Lib)] public static extern int LLVMWriteBitcodeToFile(IntPtr m, string path);

		// targets, support
		[DllImport(Lib)] public static extern int LLVMGetTargetFromTriple(string triple, out IntPtr target, out IntPtr message);
		[DllImport(Lib)] public static extern IntPtr LLVMCreateTargetMachine(IntPtr target, string triple, string cpu, string features, int level, int reloc, int codeModel);
		[DllImport(Lib)] public static extern IntPtr LLVMCreateTargetDataLayout(IntPtr tm);
		[DllImport(Lib)] public static extern IntPtr LLVMCopyStringRepOfTargetData(IntPtr td);
		[DllImport(Lib)] public static extern ulong LLVMABISizeOfType(IntPtr td, IntPtr t);
		[DllImport(Lib)] public static extern ulong LLVMOffsetOfElement(IntPtr td, IntPtr structType, uint element);
		[DllImport(Lib)] public static extern int LLVMTargetMachineEmitToFile(IntPtr tm, IntPtr m, string path, int fileType, out IntPtr message);
		[DllImport(Lib)] public static extern void LLVMInitializeX86TargetInfo();
		[DllImport(Lib)] public static extern void LLVMInitializeX86Target();
		[DllImport(Lib)] public static extern void LLVMInitializeX86TargetMC();
		[DllImport(Lib)] public static extern void LLVMInitializeX86AsmPrinter();
		[DllImport(Lib)] public static extern void LLVMInitializeAArch64TargetInfo();
		[DllImport(Lib)] public static extern void LLVMInitializeAArch64Target();
		[DllImport(Lib)] public static extern void LLVMInitializeAArch64TargetMC();
		[DllImport(Lib)] public static extern void LLVMInitializeAArch64AsmPrinter();
		[DllImport(Lib)] public static extern IntPtr LLVMGetDefaultTargetTriple();
		[DllImport(Lib)] public static extern void LLVMInitializeNVPTXTargetInfo();
		[DllImport(Lib)] public static extern void LLVMInitializeNVPTXTarget();
		[DllImport(Lib)] public static extern void LLVMInitializeNVPTXTargetMC();
		[DllImport(Lib)] public static extern void LLVMInitializeNVPTXAsmPrinter();
		[DllImport(Lib)] public static extern void LLVMInstallFatalErrorHandler(FatalErrorHandler handler);
		[DllImport(Lib)] public static extern void LLVMResetFatalErrorHandler();
		[DllImport(Lib)] public static extern void LLVMParseCommandLineOptions(int argc, string[] argv, string overview);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void FatalErrorHandler(string reason);

		/// <summary>Reads and frees a message LLVM allocated.</summary>
		public static string TakeMessage(IntPtr message)
		{
			if (message == IntPtr.Zero)
				return null;
			string text = Marshal.PtrToStringAnsi(message);
			LLVMDisposeMessage(message);
			return text;
		}
	}
}
