/*
 * Defines the contract for emitting LLVM IR: functions and kernels, constants, memory access,
 * arithmetic, control flow, globals and types, then verification, optimization, linking and
 * output. Most emitting members return void and take no operands; they work on a value stack that
 * push, Pop, dup and swap expose, and that constStruct and make_struct use too. Functions and
 * kernels open with beginFunction or beginKernel and close with endFunction, endKernel or
 * cancelFunction. Switches, for loops and control structure blocks likewise come as begin and end
 * pairs. The interface is IDisposable, so a generator is meant to be disposed when finished.
 */
using System;
using System.Reflection;
using Quasar.Computations.Math;
using LLVMValueRef = global::LLVM.Generated.Core.ValueRef;
using LLVMTypeRef = global::LLVM.Generated.Core.TypeRef;
using LLVMIntPredicate = global::LLVM.Generated.Core.IntPredicate;
using LLVMRealPredicate = global::LLVM.Generated.Core.RealPredicate;

namespace Quasar.Compiler.Backends.LLVM
{
    public interface ILLCodeGenerator : IDisposable
    {
        /// <summary>
        /// Returns the value of the function it opens; flags combine FunctionFlags bits, e.g.
        /// Inline | UsesSharedMemory is 0x02 | 0x08 = 0x0A.
        /// </summary>
        LLVMValueRef beginFunction(
            string functionName,
            LLVMTypeRef retType,
            AddressSpace paramsAddressSpace,
            FunctionFlags flags,
            params LLVMArgumentDecl[] args);

        /// <summary>
        /// raiseException defaults to true, so a caller that only wants to test whether the
        /// function exists must pass false.
        /// </summary>
        LLVMValueRef findFunction(string function_name, bool raiseException = true);

        LLVMTypeRef findType(string type_name);

        void name(string name);

        /// <summary>
        /// flags combine LLVMKernelFlags bits, e.g. has_pos | has_blkdim is 1 | 4 = 5.
        /// </summary>
        LLVMValueRef beginKernel(string kernelName, LLVMKernelFlags flags, int dims, params LLVMArgumentDecl[] args);

        void endFunction();

        void endKernel();

        /// <summary>
        /// The other way to leave a function opened by beginFunction, instead of endFunction.
        /// </summary>
        void cancelFunction();

        void readArg(int index);

        int argCount { get; }

        /// <summary>
        /// Each const member pushes one constant; constInt and constInt32 take the same C# int,
        /// while the UInt forms take unsigned C# types.
        /// </summary>
        void constInt(int val);
        void constInt1(bool val);
        void constInt8(sbyte val);
        void constInt16(short val);
        void constInt32(int val);
        void constInt64(long val);
        void constUInt8(byte val);
        void constUInt16(ushort val);
        void constUInt32(uint val);
        void constUInt64(ulong val);
        void constScalar(double val);
        void constComplex(Complex a);
        void constString(string val);
        void constNullPtr(LLVMTypeRef typeRef, bool addPointer = false);

        /// <summary>
        /// Construct a new unpacked struct which contains all undef.
        /// If typeRef is omitted the anonymous type (struct literal) will be used, 
        /// otherwise a named struct should be already existing by typeRef
        /// </summary>
        /// <param name="count">Number of field which will be created</param>
        void constStruct(int count);

        void constStruct(LLVMTypeRef typeRef, int count);

        void alloc(LLVMTypeRef valueType);
        void arrayAlloc(LLVMTypeRef elemType);

        LLVMTypeRef typeOf(LLVMValueRef valueRef);

        void sizeOf(LLVMTypeRef typeRef);
        void alloc();

        /// <summary>
        /// Pop(count) returns count values as an array, while the parameterless Pop returns a
        /// single value.
        /// </summary>
        LLVMValueRef[] Pop(int count);
        LLVMValueRef Pop();
        void push(LLVMValueRef val);

        /// <summary>
        /// complexValued defaults to false, so a complex vector has to be requested explicitly.
        /// </summary>
        void make_vecX(LLVMTypeRef vecXtype, int count, bool complexValued = false);
        void make_vecX_ptr(LLVMTypeRef vecXtype, int count);

        void make_struct_ptr(LLVMTypeRef structType, int count);

        ///<summary>
        /// Constructs a packed struct.
        /// Use constStruct() before pushing operators on stack.
        ///</summary>
        void make_struct(LLVMTypeRef structType, int count);

        void store();
        void storeAligned();

        void load();
        void loadAligned();

        void call(LLVMValueRef function, int nArgs);

        void opScalar(OperatorTypes op, int? vectorLength = null);

        /// <summary>
        /// LLVM comparisons yield a 1-bit i1; these convert between that form and a 32-bit integer.
        /// </summary>
        void upcastI1toI32(int? vectorLength = null);

        void downcastI32toI1();

        void downcastToInt();

        void constPointerCast(LLVMTypeRef typeRef);

        void opInt(OperatorTypes op, int? vectorLength = null);

        void opLogical(OperatorTypes op);
        void opComplex(OperatorTypes op);
        void opComplexReal(OperatorTypes op);
        void opRealComplex(OperatorTypes op);

        //Quasar specific

        void debugLocation(int location);

        /// <summary>
        /// Most read and write helpers below have an overload taking an int index, fixed when the
        /// code is generated, and an overload without one.
        /// </summary>
        void readVecX();
        void readVecX(int index);
        void readCVecX(bool pack);
        void readCVecX(int index, bool pack);
        void addPtrIndex();
        void readVecXIndirectByRef();
        void readVecXIndirectByRef(int index);
        void readVecXIndirect();
        void readVecXIndirect(int index);

        /// <summary>
        /// indices is a params array, so any number of element positions can follow dstType.
        /// </summary>
        void readVecXslice(LLVMTypeRef dstType, params int[] indices);

        void writeVecXIndirect();
        void writeVecXIndirect(int index);
        void writeCVecXIndirect();
        void writeCVecXIndirect(int index);

        void readStructField(int index);
        void writeStructField(int index);
        void readStructFieldIndirect(int index);
        void readStructFieldIndirectByRef(int index);
        void writeStructFieldIndirect(int index);

        void writeVecX();
        void writeVecX(int index);
        void writeCVecX();
        void writeCVecX(int index);

        void readVec();
        void readVecAligned();
        void readVecByRef();
        void readVec(int index);

        void writeVec();
        void writeVecAligned();
        void writeVec(int index);

        void writeVecSlice(LLVMTypeRef vecXtype);

        void unpackComplex();

        //Comparison

        void compareInt(LLVMIntPredicate op);
        /// <summary>
        /// Integer and real comparisons take LLVM's separate predicate enums, matching its icmp and
        /// fcmp instructions.
        /// </summary>
        void compareScalar(LLVMRealPredicate op);

        void compareExchange();

        //Flow control

        void beginBlock(string blockName, bool addNop = true, bool addBranch = true);

        void branch(string blockName);

        /// <summary>
        /// branchIfTrue and branchIfFalse are branchIf with val fixed to true or false.
        /// </summary>
        void branchIf(string blockName, bool val);

        void branchIfTrue(string blockName);

        void branchIfFalse(string blockName);

        /// <summary>
        /// branches is a params list of block names, one per incoming edge of the phi.
        /// </summary>
        void phi(string name, params string[] branches);

        /// <summary>
        /// Returns the switch value that endSwitch takes back; addCase adds case blocks in between,
        /// and numCases gives the expected case count.
        /// </summary>
        LLVMValueRef beginSwitch(string defaultBlockName, int numCases);
        void endSwitch(LLVMValueRef @switch);
        void addCase(string blockName);

        void condIf();

        void dup();

        void swap();

        //Return tag is used to jump to the return statement of function
        LLVMValueRef tag();

        //tag type will be registered to allow optimization mapping 
        LLVMTypeRef tagType();

        void ret();

        void retArg();

        void mulScalar();

        void addScalar();

        void mulInt();

        void addInt();

        void addComplex();

        void mulComplex();

        LLVMValueRef declGlobal(LLVMTypeRef type, string name);

        /// <summary>
        /// addressSpace defaults to Generic (0) and dllExport to false.
        /// </summary>
        LLVMValueRef declGlobalWithValue(LLVMTypeRef type, string name, LLVMValueRef value,
                                         AddressSpace addressSpace = AddressSpace.Generic, bool dllExport = false);

        LLVMValueRef declGlobalString(string text, AddressSpace addressSpace);

        void bitCast(LLVMTypeRef tgtType);

        LLVMTypeRef structFieldType(LLVMTypeRef functionPtrTypeRef, int index);

        /// <summary>
        /// Gives the pointer type moved to addressSpace, e.g. from Generic (0) to CUDA_Global (1).
        /// </summary>
        LLVMTypeRef changePointerTypeAS(LLVMTypeRef type, AddressSpace addressSpace);

        /// <summary>
        /// Declare a global variable in address space 3 as 'shared' to CUDA backend.
        /// addressspace_cast(3)
        /// </summary>
        void shared(LLVMTypeRef elemType);

        string uniqueblockName();

        string blockName();

        ///<summary>
        ///Verifies whether LLVM module is valid.
        /// </summary>
        void verify();

        /// <summary>
        /// Optimize (passmanager)
        /// </summary>
        void optimize();

        /// <summary>
        /// Link the current module with the specified bitcode file.
        /// </summary>
        void link(string bitcodeFile);

        /// <summary>
        /// Extracts the specified resource from assembly as bitcode module and links it with LLVM module.
        /// </summary>
        void link(Assembly assembly, string resourceName);

        void Dump();

        void SaveBitcodeToFile(string fileName);

        void SaveSourceCodeToFile(string outputFile);

        void GenerateAssembly(string outputFile);

        /// <summary>
        /// Each conversion has a void stack form; f2i and i2f also have a form taking and returning
        /// an LLVMValueRef. signed defaults to true.
        /// </summary>
        void f2i(LLVMTypeRef dstType, bool signed = true);
        LLVMValueRef f2i(LLVMValueRef fVal, bool signed = true);
        void i2f(LLVMTypeRef dstType, bool signed = true);

        LLVMValueRef i2f(LLVMValueRef iVal, bool signed = true);
        void i2i(LLVMTypeRef dstType);

        void fpCast(LLVMTypeRef dstType);

        /// <summary>
        /// The named overload builds a vector type from elemType and count; ivecXtype, vecXtype and
        /// cvecXtype return a type for a given length alone.
        /// </summary>
        LLVMTypeRef vecXtype(string name, LLVMTypeRef elemType, int count);

        LLVMTypeRef ivecXtype(int length);
        LLVMTypeRef vecXtype(int length);
        LLVMTypeRef cvecXtype(int length);

        LLVMTypeRef ivecX_trampolinetype(int length);
        LLVMTypeRef vecX_trampolinetype(int length);
        LLVMTypeRef cvecX_trampolinetype(int length);

        /// <summary>
        /// addressSpace defaults to AddressSpace.Default (999), not Generic (0); vecType, matType,
        /// cubeType and ncubeType share that default.
        /// </summary>
        LLVMTypeRef pointerType(string name, LLVMTypeRef dstType, AddressSpace addressSpace = AddressSpace.Default);

        LLVMTypeRef structType(string name, params LLVMTypeRef[] elemTypes);
        void structSetBody(LLVMTypeRef @struct, params LLVMTypeRef[] elemTypes);

        LLVMTypeRef vecType(string name, LLVMTypeRef typeRef, AddressSpace addressSpace = AddressSpace.Default);

        LLVMTypeRef matType(string name, LLVMTypeRef typeRef, AddressSpace addressSpace = AddressSpace.Default);

        LLVMTypeRef cubeType(string name, LLVMTypeRef typeRef, AddressSpace addressSpace = AddressSpace.Default);

        /// <summary>
        /// Unlike vecType, matType and cubeType, ncubeType takes its dimension count as numDims.
        /// </summary>
        LLVMTypeRef ncubeType(string name, LLVMTypeRef typeRef, int numDims,
                              AddressSpace addressSpace = AddressSpace.Default);

        LLVMTypeRef functionType(string name, LLVMTypeRef retType, params LLVMTypeRef[] argTypes);

        /// <summary>
        /// This overload reads the argument types from LLVMArgumentDecl entries rather than from
        /// bare type refs.
        /// </summary>
        LLVMTypeRef functionType(string name, LLVMTypeRef retType, LLVMArgumentDecl[] args);

        ///<summary>
        /// Declares an external function which finds implementation in .net or mscorlib assemblies.
        ///</summary>
        LLVMValueRef declareExtFunction(string name, LLVMTypeRef typeRef);

        ///<summary>
        /// Does the same as beginFunction, except it doesn't define any body for the function. Used for 
        /// declaring native/library functions.
        ///</summary>
        void declareFunction(
            string functionName,
            LLVMTypeRef retType,
            AddressSpace paramsAddressSpace,
            FunctionFlags flags,
            params LLVMArgumentDecl[] args);

        /// <summary>
        /// All four are settable, so the same generator can be pointed at another target, platform,
        /// sub-target or kernel set.
        /// </summary>
        LLVMTarget target { get; set; }
        string targetPlatform { get; set; }
        GenericCSubTargets subTarget { get; set; }
        KernelVariables kernel { get; set; }

        AddressSpace addressSpaceOf(LLVMValueRef valueRef);

        void print(params LLVMValueRef[] values);
        void printf(params LLVMValueRef[] values);

        LLVMTypeRef scalar_TYPE { get; }
        LLVMTypeRef byte_TYPE { get; }
        LLVMTypeRef sbyte_TYPE { get; }
        LLVMTypeRef word_TYPE { get; }
        LLVMTypeRef short_TYPE { get; }

        LLVMTypeRef int_TYPE { get; }
        //Address generation should be done with unsigned types.
        //E.g. there is only one (unsigned) add opcode, but signed multiplication and unsigned multiplication opcodes.
        LLVMTypeRef uint_TYPE { get; }

        LLVMTypeRef long_TYPE { get; }
        LLVMTypeRef ulong_TYPE { get; }
        LLVMTypeRef void_TYPE { get; }
        LLVMTypeRef bool_TYPE { get; }
        LLVMTypeRef complex_TYPE { get; }
        LLVMTypeRef float32_TYPE { get; }
        LLVMTypeRef float64_TYPE { get; }
        LLVMTypeRef pfloat32_TYPE { get; }
        LLVMTypeRef pfloat64_TYPE { get; }
        LLVMTypeRef pscalar_TYPE { get; }
        LLVMTypeRef pint_TYPE { get; }
        LLVMTypeRef plong_TYPE { get; }
        LLVMTypeRef pcomplex_TYPE { get; }
        LLVMTypeRef pvoid_TYPE { get; }
        LLVMTypeRef ppvoid_TYPE { get; }

        LLVMTypeRef scalar_intequiv_TYPE { get; }

        /// <summary>
        /// Sizes are unsigned; structPassedByRef is the only settable member of this group.
        /// </summary>
        uint scalar_SIZE { get; }
        uint pointer_SIZE { get; }
        bool structPassedByRef { get; set; }


        ///<summary>Intrinsic functions codegen.</summary>
        LLVMIntrinsicFunctionGen func { get; }

        void makeComplex();
        void realPart();
        void imaginaryPart();

        bool isConst(LLVMValueRef value);

        /// <summary>
        /// The same condition value is passed to both the begin and end calls of a control
        /// structure block.
        /// </summary>
        void beginControlStructureBlock(ControlStructures type, LLVMValueRef condition);

        void endControlStructureBlock(ControlStructures type, LLVMValueRef condition);

        /// <summary>
        /// Iterator, bounds and step are all passed as LLVM values; endForLoop closes the loop that
        /// beginForLoop opens.
        /// </summary>
        void beginForLoop(LLVMValueRef iteratorName, LLVMValueRef lbound, LLVMValueRef ubound, LLVMValueRef step,
                          bool assumePositiveStepValue);

        void endForLoop();
    }
}
