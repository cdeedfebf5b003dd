// Stands in for the functions of LLVM.Generated.Core (llvm-fs): each hands on to the LLVM C API function of
// the same name in libLLVM-14 (see Native.cs).
using System;
using System.Linq;

namespace LLVM.Generated
{
	public partial class Core
	{
		internal static IntPtr[] Ptrs(Handle[] handles) { return handles.Select(h => h.Ptr).ToArray(); }

		static TypeRef T(IntPtr p) { return new TypeRef(p); }
		static ValueRef V(IntPtr p) { return new ValueRef(p); }

		#region context, modules, types
		public static ContextRef getGlobalContext() { return new ContextRef(Native.LLVMGetGlobalContext()); }
		public static ModuleRef moduleCreateWithName(string name) { return new ModuleRef(Native.LLVMModuleCreateWithName(name)); }
		public static void setTarget(ModuleRef m, string triple) { Native.LLVMSetTarget(m.Ptr, triple); }
		public static void setDataLayout(ModuleRef m, string layout) { Native.LLVMSetDataLayout(m.Ptr, layout); }
		public static void dumpModule(ModuleRef m) { Native.LLVMDumpModule(m.Ptr); }
		public static TypeRef int1Type() { return T(Native.LLVMInt1Type()); }
		public static TypeRef int8Type() { return T(Native.LLVMInt8Type()); }
		public static TypeRef int16Type() { return T(Native.LLVMInt16Type()); }
		public static TypeRef int32Type() { return T(Native.LLVMInt32Type()); }
		public static TypeRef int64Type() { return T(Native.LLVMInt64Type()); }
		public static TypeRef floatType() { return T(Native.LLVMFloatType()); }
		public static TypeRef doubleType() { return T(Native.LLVMDoubleType()); }
		public static TypeRef voidType() { return T(Native.LLVMVoidType()); }
		public static TypeRef pointerType(TypeRef elem, uint addressSpace) { return T(Native.LLVMPointerType(elem.Ptr, addressSpace)); }
		public static TypeRef vectorType(TypeRef elem, uint count) { return T(Native.LLVMVectorType(elem.Ptr, count)); }
		public static TypeRef arrayType(TypeRef elem, uint count) { return T(Native.LLVMArrayType(elem.Ptr, count)); }
		public static uint getVectorSize(TypeRef t) { return Native.LLVMGetVectorSize(t.Ptr); }
		public static TypeRef getElementType(TypeRef t) { return T(Native.LLVMGetElementType(t.Ptr)); }
		public static TypeKind getTypeKind(TypeRef t) { return (TypeKind)Native.LLVMGetTypeKind(t.Ptr); }
		public static uint getArrayLength(TypeRef t) { return Native.LLVMGetArrayLength(t.Ptr); }
		public static TypeRef structCreateNamed(ContextRef ctx, string name) { return T(Native.LLVMStructCreateNamed(ctx.Ptr, name)); }
		public static TypeRef typeOf(ValueRef v) { return T(Native.LLVMTypeOf(v.Ptr)); }
		public static string printTypeToString(TypeRef t) { return Native.TakeMessage(Native.LLVMPrintTypeToString(t.Ptr)); }
		#endregion

		#region values, globals, functions
		public static ValueRef constInt(TypeRef t, ulong n, bool signExtend) { return V(Native.LLVMConstInt(t.Ptr, n, signExtend ? 1 : 0)); }
		public static ValueRef constPointerNull(TypeRef t) { return V(Native.LLVMConstPointerNull(t.Ptr)); }
		public static ValueRef constNull(TypeRef t) { return V(Native.LLVMConstNull(t.Ptr)); }
		public static ValueRef constPointerCast(ValueRef v, TypeRef t) { return V(Native.LLVMConstPointerCast(v.Ptr, t.Ptr)); }
		public static ValueRef getUndef(TypeRef t) { return V(Native.LLVMGetUndef(t.Ptr)); }
		public static ValueRef sizeOf(TypeRef t) { return V(Native.LLVMSizeOf(t.Ptr)); }
		public static bool isConstant(ValueRef v) { return Native.LLVMIsConstant(v.Ptr) != 0; }
		public static void setValueName(ValueRef v, string name) { Native.LLVMSetValueName2(v.Ptr, name, new UIntPtr((uint)System.Text.Encoding.UTF8.GetByteCount(name))); }
		public static void setAlignment(ValueRef v, uint bytes) { Native.LLVMSetAlignment(v.Ptr, bytes); }
		public static void setInitializer(ValueRef global, ValueRef value) { Native.LLVMSetInitializer(global.Ptr, value.Ptr); }
		public static ValueRef addGlobal(ModuleRef m, TypeRef t, string name) { return V(Native.LLVMAddGlobal(m.Ptr, t.Ptr, name)); }
		public static ValueRef addGlobalInAddressSpace(ModuleRef m, TypeRef t, string name, uint addressSpace) { return V(Native.LLVMAddGlobalInAddressSpace(m.Ptr, t.Ptr, name, addressSpace)); }
		public static ValueRef addFunction(ModuleRef m, string name, TypeRef fnType) { return V(Native.LLVMAddFunction(m.Ptr, name, fnType.Ptr)); }
		public static void deleteFunction(ValueRef fn) { Native.LLVMDeleteFunction(fn.Ptr); }
		public static ValueRef getParam(ValueRef fn, uint index) { return V(Native.LLVMGetParam(fn.Ptr, index)); }
		public static void setFunctionCallConv(ValueRef fn, uint cc) { Native.LLVMSetFunctionCallConv(fn.Ptr, cc); }

		/// <summary>Sets the linkage; DLL export, which LLVM now keeps as a storage class, is set as external
		/// linkage with the dllexport storage class.</summary>
		public static void setLinkage(ValueRef v, Linkage linkage)
		{
			if (linkage == Linkage.DLLExportLinkage)
			{
				Native.LLVMSetLinkage(v.Ptr, (int)Linkage.ExternalLinkage);
				Native.LLVMSetDLLStorageClass(v.Ptr, 2);
			}
			else
				Native.LLVMSetLinkage(v.Ptr, (int)linkage);
		}

		const uint FunctionIndex = uint.MaxValue;

		static readonly System.Collections.Generic.Dictionary<Attribute, string> attributeNames = new System.Collections.Generic.Dictionary<Attribute, string>
		{
			{ Attribute.NoUnwind, "nounwind" }, { Attribute.ByVal, "byval" }, { Attribute.ReadNone, "readnone" },
			{ Attribute.AlwaysInline, "alwaysinline" }, { Attribute.NoCapture, "nocapture" }
		};

		// The attribute kinds of the flags that are set.
		static System.Collections.Generic.IEnumerable<Tuple<Attribute, uint>> AttributeKinds(Attribute attributes)
		{
			foreach (var a in attributeNames)
				if ((attributes & a.Key) != 0)
					yield return Tuple.Create(a.Key, Native.LLVMGetEnumAttributeKindForName(a.Value, new UIntPtr((uint)a.Value.Length)));
		}

		static void AddAttributes(ValueRef fn, uint index, Attribute attributes, TypeRef pointee)
		{
			IntPtr ctx = Native.LLVMGetTypeContext(Native.LLVMTypeOf(fn.Ptr));
			foreach (var kind in AttributeKinds(attributes))
			{
				// byval names the type it copies (LLVM 12 and later).
				IntPtr attribute = kind.Item1 == Attribute.ByVal
					? Native.LLVMCreateTypeAttribute(ctx, kind.Item2, pointee.Ptr)
					: Native.LLVMCreateEnumAttribute(ctx, kind.Item2, 0);
				Native.LLVMAddAttributeAtIndex(fn.Ptr, index, attribute);
			}
		}

		/// <summary>Adds attributes to a function.</summary>
		public static void addFunctionAttr(ValueRef fn, Attribute attributes)
		{
			AddAttributes(fn, FunctionIndex, attributes, null);
		}

		/// <summary>Removes attributes from a function.</summary>
		public static void removeFunctionAttr(ValueRef fn, Attribute attributes)
		{
			foreach (var kind in AttributeKinds(attributes))
				Native.LLVMRemoveEnumAttributeAtIndex(fn.Ptr, FunctionIndex, kind.Item2);
		}

		/// <summary>Adds attributes to a function parameter.</summary>
		public static void addAttribute(ValueRef param, Attribute attributes)
		{
			var fn = V(Native.LLVMGetParamParent(param.Ptr));
			uint count = Native.LLVMCountParams(fn.Ptr);
			for (uint i = 0; i < count; i++)
				if (Native.LLVMGetParam(fn.Ptr, i) == param.Ptr)
				{
					AddAttributes(fn, i + 1, attributes, (attributes & Attribute.ByVal) != 0 ? getElementType(typeOf(param)) : null);
					return;
				}
			throw new ArgumentException("The value is not a function parameter", "param");
		}
		#endregion

		#region basic blocks and instructions
		public static BasicBlockRef appendBasicBlock(ValueRef fn, string name) { return new BasicBlockRef(Native.LLVMAppendBasicBlock(fn.Ptr, name)); }
		/// <summary>The last instruction of a block; a zero handle (equal to null) when the block is empty.</summary>
		public static ValueRef getLastInstruction(BasicBlockRef bb) { return V(Native.LLVMGetLastInstruction(bb.Ptr)); }
		public static Opcode getInstructionOpcode(ValueRef inst) { return (Opcode)Native.LLVMGetInstructionOpcode(inst.Ptr); }
		public static BuilderRef createBuilderInContext(ContextRef ctx) { return new BuilderRef(Native.LLVMCreateBuilderInContext(ctx.Ptr)); }
		public static void positionBuilderAtEnd(BuilderRef b, BasicBlockRef bb) { Native.LLVMPositionBuilderAtEnd(b.Ptr, bb.Ptr); }
		public static ValueRef buildRet(BuilderRef b, ValueRef v) { return V(Native.LLVMBuildRet(b.Ptr, v.Ptr)); }
		public static ValueRef buildRetVoid(BuilderRef b) { return V(Native.LLVMBuildRetVoid(b.Ptr)); }
		public static ValueRef buildBr(BuilderRef b, BasicBlockRef dest) { return V(Native.LLVMBuildBr(b.Ptr, dest.Ptr)); }
		public static ValueRef buildCondBr(BuilderRef b, ValueRef cond, BasicBlockRef then, BasicBlockRef otherwise) { return V(Native.LLVMBuildCondBr(b.Ptr, cond.Ptr, then.Ptr, otherwise.Ptr)); }
		public static ValueRef buildSwitch(BuilderRef b, ValueRef v, BasicBlockRef otherwise, uint numCases) { return V(Native.LLVMBuildSwitch(b.Ptr, v.Ptr, otherwise.Ptr, numCases)); }
		public static void addCase(ValueRef sw, ValueRef onVal, BasicBlockRef dest) { Native.LLVMAddCase(sw.Ptr, onVal.Ptr, dest.Ptr); }
		public static ValueRef buildSelect(BuilderRef b, ValueRef cond, ValueRef then, ValueRef otherwise, string name) { return V(Native.LLVMBuildSelect(b.Ptr, cond.Ptr, then.Ptr, otherwise.Ptr, name)); }
		public static ValueRef buildAlloca(BuilderRef b, TypeRef t, string name) { return V(Native.LLVMBuildAlloca(b.Ptr, t.Ptr, name)); }
		public static ValueRef buildArrayAlloca(BuilderRef b, TypeRef t, ValueRef size, string name) { return V(Native.LLVMBuildArrayAlloca(b.Ptr, t.Ptr, size.Ptr, name)); }
		public static ValueRef buildLoad(BuilderRef b, ValueRef ptr, string name) { return V(Native.LLVMBuildLoad(b.Ptr, ptr.Ptr, name)); }
		public static ValueRef buildStore(BuilderRef b, ValueRef v, ValueRef ptr) { return V(Native.LLVMBuildStore(b.Ptr, v.Ptr, ptr.Ptr)); }
		public static ValueRef buildStructGEP(BuilderRef b, ValueRef ptr, uint index, string name) { return V(Native.LLVMBuildStructGEP(b.Ptr, ptr.Ptr, index, name)); }
		public static ValueRef buildExtractElement(BuilderRef b, ValueRef vec, ValueRef index, string name) { return V(Native.LLVMBuildExtractElement(b.Ptr, vec.Ptr, index.Ptr, name)); }
		public static ValueRef buildInsertElement(BuilderRef b, ValueRef vec, ValueRef v, ValueRef index, string name) { return V(Native.LLVMBuildInsertElement(b.Ptr, vec.Ptr, v.Ptr, index.Ptr, name)); }
		public static ValueRef buildExtractValue(BuilderRef b, ValueRef agg, uint index, string name) { return V(Native.LLVMBuildExtractValue(b.Ptr, agg.Ptr, index, name)); }
		public static ValueRef buildInsertValue(BuilderRef b, ValueRef agg, ValueRef v, uint index, string name) { return V(Native.LLVMBuildInsertValue(b.Ptr, agg.Ptr, v.Ptr, index, name)); }
		public static ValueRef buildICmp(BuilderRef b, IntPredicate op, ValueRef lhs, ValueRef rhs, string name) { return V(Native.LLVMBuildICmp(b.Ptr, (int)op, lhs.Ptr, rhs.Ptr, name)); }
		public static ValueRef buildFCmp(BuilderRef b, RealPredicate op, ValueRef lhs, ValueRef rhs, string name) { return V(Native.LLVMBuildFCmp(b.Ptr, (int)op, lhs.Ptr, rhs.Ptr, name)); }
		public static ValueRef buildNeg(BuilderRef b, ValueRef v, string name) { return V(Native.LLVMBuildNeg(b.Ptr, v.Ptr, name)); }
		public static ValueRef buildFNeg(BuilderRef b, ValueRef v, string name) { return V(Native.LLVMBuildFNeg(b.Ptr, v.Ptr, name)); }
		public static ValueRef buildNSWAdd(BuilderRef b, ValueRef lhs, ValueRef rhs, string name) { return V(Native.LLVMBuildNSWAdd(b.Ptr, lhs.Ptr, rhs.Ptr, name)); }
		public static ValueRef buildNSWSub(BuilderRef b, ValueRef lhs, ValueRef rhs, string name) { return V(Native.LLVMBuildNSWSub(b.Ptr, lhs.Ptr, rhs.Ptr, name)); }
		public static ValueRef buildNSWMul(BuilderRef b, ValueRef lhs, ValueRef rhs, string name) { return V(Native.LLVMBuildNSWMul(b.Ptr, lhs.Ptr, rhs.Ptr, name)); }
		public static ValueRef buildSDiv(BuilderRef b, ValueRef lhs, ValueRef rhs, string name) { return V(Native.LLVMBuildSDiv(b.Ptr, lhs.Ptr, rhs.Ptr, name)); }
		public static ValueRef buildSRem(BuilderRef b, ValueRef lhs, ValueRef rhs, string name) { return V(Native.LLVMBuildSRem(b.Ptr, lhs.Ptr, rhs.Ptr, name)); }
		public static ValueRef buildFAdd(BuilderRef b, ValueRef lhs, ValueRef rhs, string name) { return V(Native.LLVMBuildFAdd(b.Ptr, lhs.Ptr, rhs.Ptr, name)); }
		public static ValueRef buildFSub(BuilderRef b, ValueRef lhs, ValueRef rhs, string name) { return V(Native.LLVMBuildFSub(b.Ptr, lhs.Ptr, rhs.Ptr, name)); }
		public static ValueRef buildFMul(BuilderRef b, ValueRef lhs, ValueRef rhs, string name) { return V(Native.LLVMBuildFMul(b.Ptr, lhs.Ptr, rhs.Ptr, name)); }
		public static ValueRef buildFDiv(BuilderRef b, ValueRef lhs, ValueRef rhs, string name) { return V(Native.LLVMBuildFDiv(b.Ptr, lhs.Ptr, rhs.Ptr, name)); }
		public static ValueRef buildFRem(BuilderRef b, ValueRef lhs, ValueRef rhs, string name) { return V(Native.LLVMBuildFRem(b.Ptr, lhs.Ptr, rhs.Ptr, name)); }
		public static ValueRef buildAnd(BuilderRef b, ValueRef lhs, ValueRef rhs, string name) { return V(Native.LLVMBuildAnd(b.Ptr, lhs.Ptr, rhs.Ptr, name)); }
		public static ValueRef buildOr(BuilderRef b, ValueRef lhs, ValueRef rhs, string name) { return V(Native.LLVMBuildOr(b.Ptr, lhs.Ptr, rhs.Ptr, name)); }
		public static ValueRef buildXor(BuilderRef b, ValueRef lhs, ValueRef rhs, string name) { return V(Native.LLVMBuildXor(b.Ptr, lhs.Ptr, rhs.Ptr, name)); }
		public static ValueRef buildShl(BuilderRef b, ValueRef lhs, ValueRef rhs, string name) { return V(Native.LLVMBuildShl(b.Ptr, lhs.Ptr, rhs.Ptr, name)); }
		public static ValueRef buildAShr(BuilderRef b, ValueRef lhs, ValueRef rhs, string name) { return V(Native.LLVMBuildAShr(b.Ptr, lhs.Ptr, rhs.Ptr, name)); }
		public static ValueRef buildZExt(BuilderRef b, ValueRef v, TypeRef t, string name) { return V(Native.LLVMBuildZExt(b.Ptr, v.Ptr, t.Ptr, name)); }
		public static ValueRef buildTrunc(BuilderRef b, ValueRef v, TypeRef t, string name) { return V(Native.LLVMBuildTrunc(b.Ptr, v.Ptr, t.Ptr, name)); }
		public static ValueRef buildSIToFP(BuilderRef b, ValueRef v, TypeRef t, string name) { return V(Native.LLVMBuildSIToFP(b.Ptr, v.Ptr, t.Ptr, name)); }
		public static ValueRef buildUIToFP(BuilderRef b, ValueRef v, TypeRef t, string name) { return V(Native.LLVMBuildUIToFP(b.Ptr, v.Ptr, t.Ptr, name)); }
		public static ValueRef buildFPToSI(BuilderRef b, ValueRef v, TypeRef t, string name) { return V(Native.LLVMBuildFPToSI(b.Ptr, v.Ptr, t.Ptr, name)); }
		public static ValueRef buildFPToUI(BuilderRef b, ValueRef v, TypeRef t, string name) { return V(Native.LLVMBuildFPToUI(b.Ptr, v.Ptr, t.Ptr, name)); }
		public static ValueRef buildBitCast(BuilderRef b, ValueRef v, TypeRef t, string name) { return V(Native.LLVMBuildBitCast(b.Ptr, v.Ptr, t.Ptr, name)); }
		public static ValueRef buildFPCast(BuilderRef b, ValueRef v, TypeRef t, string name) { return V(Native.LLVMBuildFPCast(b.Ptr, v.Ptr, t.Ptr, name)); }
		public static ValueRef buildIntCast(BuilderRef b, ValueRef v, TypeRef t, string name) { return V(Native.LLVMBuildIntCast(b.Ptr, v.Ptr, t.Ptr, name)); }
		#endregion

		#region pass managers
		public static PassManagerRef createPassManager() { return new PassManagerRef(Native.LLVMCreatePassManager()); }

		/// <summary>Runs the passes on the module, with the data layout given to Target.addTargetData if any;
		/// true when the module changed.</summary>
		public static bool runPassManager(PassManagerRef pm, ModuleRef m)
		{
			Target.TargetDataRef td;
			lock (Target.passManagerData)
				if (Target.passManagerData.TryGetValue(pm.Ptr, out td))
					Native.LLVMSetModuleDataLayout(m.Ptr, td.Ptr);
			return Native.LLVMRunPassManager(pm.Ptr, m.Ptr) != 0;
		}

		public static void disposePassManager(PassManagerRef pm)
		{
			lock (Target.passManagerData)
				Target.passManagerData.Remove(pm.Ptr);
			Native.LLVMDisposePassManager(pm.Ptr);
		}
		#endregion
	}
}
