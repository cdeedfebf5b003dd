/*
 * Declares the contract for emitting a kernel function's code, along with the small types it uses:
 * a reference-info struct, cast, branch and call-mode enums, and a function-resolver delegate. A
 * function is opened with BeginFunction, or only declared with DeclareFunction. Arguments and
 * closure variables are registered for KRefId handles; Emit methods then take KRef operands and
 * return KRef or KRefId results that feed later calls. EndFunction takes the return values and
 * yields a FunctionDescriptor, with CancelFunction as its counterpart. Close, GenerateOutputFile
 * and CallExternalCompiler deal with the produced source, and the interface is IDisposable.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Quasar.Compiler;
using Quasar.TypeSystem;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory;


#pragma warning disable 675 // Disable warning: Assignment to self.
namespace Quasar.Compiler
{ 
    /// <summary>
    /// Implicit reference.
    /// </summary>
    public struct KRefInfo
    {
        /// <summary>
        /// Only field; GetRefInfo returns this struct for a KRef.
        /// </summary>
        public string originalVarName;
    }

    /// <summary>
    /// Kind of conversion performed by a cast.
    /// </summary>
    public enum CastTypes
    {
        /// <summary>
        /// None is 0; EmitCast reports the kind of conversion through its out castType.
        /// </summary>
        None = 0,
        DynamicMemory,
        PointerIndirection,
        ScalarToIntConversion,
        IntToScalarConversion,
        IntToIntConversion,
        ScalarToComplexConversion,
        ScalarToVecXConversion,
        DimensionConversion,
        PrecisionConversion
    }

    /// <summary>
    /// Branch types.
    /// </summary>
    public enum BranchTypes
    {
        /// <summary>
        /// Passed to EmitBranch together with a branch address and a condition KRef.
        /// </summary>
        BRANCH_LOCAL = 0,
        BRANCH_IF_FALSE
    }

    /// <summary>
    /// Kernel function call modes.
    /// </summary>
    public enum KernelCallModes
    {
        /// <summary>
        /// Parallel is 0, the default; it is passed as loopType to EmitKernelFunctionCall.
        /// </summary>
        Parallel = 0,
        Serial
    }

    /// <summary>
    /// Kernel function generator.
    /// </summary>
    public interface IKernelFunctionGenerator : IDisposable
    {
        /// <summary>
        /// numDims is an int count given at the start; DeclareFunction has the same signature minus
        /// numDims.
        /// </summary>
        void BeginFunction(string context_name, string function_name, FunctionTypeInfo functionSignature, FunctionFlags functionFlags, TypedObjectInfo closureVars, int numDims);
        FunctionDescriptor EndFunction(KRef[] retValues);
        void DeclareFunction(string context_name, string function_name, FunctionTypeInfo functionSignature, FunctionFlags functionFlags, TypedObjectInfo closureVars);
        void CancelFunction();
        void SetLocalAddress(int ip);
        void SetLineNumber(LineNumberRange lineNumber);

        KRefId EmitInputArgument(String arg_name, KRef type);
        KRefId EmitOutputArgument(String arg_name, KRef type);
        KRefId EmitClosureVariable(String name, KRef type);

        /// <summary>
        /// Overloads are picked by argument type at compile time: EmitConstant(2) binds to int,
        /// EmitConstant(2.0) to double, and a string literal to String.
        /// </summary>
        KRef EmitConstant(double value);
        KRef EmitConstant(int value);
        KRef EmitConstant(Complex value);
        KRef EmitConstant(String value);

        KRef EmitVariableDef(string name, KRefId varId, bool releaseOldValue);
        KRef EmitCast(KRefId varId, KRef tgtType, out CastTypes castType);
        KRef EmitMatrixElementRead(KRef matrix, KRef[] indices);
        KRef EmitVariableWrite(KRefId varid, KRef value);
        KRef EmitVariableInplaceOperation(KRefId varid, KRef value, KRef refvalue, OperatorTypes op);
        KRef EmitMatrixElementWrite(KRef matrix, KRef[] indices, KRefId value);
        /// <summary>
        /// Here both the written value and the reference value are KRefIds, while the slice and
        /// struct-field forms take KRefs.
        /// </summary>
        KRef EmitMatrixElementInplaceOperation(KRef matrix, KRef[] indices, KRefId value, KRefId refvalue, OperatorTypes op);
        /// <summary>
        /// aligned is a flag the caller passes on each slice read, write and in-place operation.
        /// </summary>
        KRef EmitMatrixSliceRead(KRef matrix, KRef[] indices, bool aligned);
        KRef EmitMatrixSliceWrite(KRef matrix, KRef[] indices, KRef value, bool aligned);
        KRef EmitMatrixSliceInplaceOperation(KRef matrix, KRef[] indices, KRef value, KRef refvalue, OperatorTypes op, bool aligned);
        KRef EmitStructFieldRead(KRef obj, TypedFieldInfo field);
        KRef EmitStructFieldWrite(KRef obj, TypedFieldInfo field, KRef value);
        KRef EmitStructFieldInplaceOperation(KRef obj, TypedFieldInfo typedFieldInfo, KRef value, KRef refvalue, OperatorTypes op);
        /// <summary>
        /// Returns an array, so a member function can yield several results; EmitFunctionCall,
        /// EmitFunctionPointerCall and EmitKernelFunctionCall do likewise.
        /// </summary>
        KRef[] EmitMemberFunction(KRef obj, TypedMethodInfo method, KRef[] args);

        KRefId EmitUnaryOperation(OperatorTypes op, KRef val);
        /// <summary>
        /// Unary and binary operations return KRefId; the binary form also takes typeR as a third
        /// operand.
        /// </summary>
        KRefId EmitBinaryOperation(OperatorTypes op, KRef val1, KRef val2, KRef typeR);
        KRef EmitMatrixConstructor(KRef[] items);
        KRef EmitMatrixConstructor(QTypeInfo matrixType, KRef[] dims);
        KRef EmitSequence(KRef start, KRef end, KRef step);

        KRef EmitConditionalIf(KRef condition, KRef expr_true, KRef expr_false);
        void EmitKeyword(KeywordTypes keyword, KRef[] args);
        void EmitBranch(BranchTypes branchTypes, int branch_address, KRef condition);

        void EmitSwitch(Case[] cases, KRef condition, int exitLabel);
        KRef EmitClassDef(QTypeInfo classDefTypeInfo);
        KRef EmitClassConstructor(QTypeInfo classDef, KRef[] args);
        void EmitFunctionPointerDef(FunctionTypeInfo functionPtrDef, TypedObjectInfo functionClosureVars);
        KRef[] EmitFunctionCall(String function_name, KRef[] args);
        KRef[] EmitFunctionPointerCall(KRef func, KRef[] args);
        /// <summary>
        /// kernelDims and closureVariables are supplied here alongside the context and function
        /// names that BeginFunction also takes.
        /// </summary>
        KRef EmitFunctionPointerConstr(FunctionTypeInfo functionTypeInfo, TypedObjectInfo typedObjectInfo, string context_name, string function_name, int kernelDims, KRef[] closureVariables);
        KRef EmitType(QTypeInfo typeInfo);
        void EmitAddref(KRef obj);
        void EmitRelease(KRef obj);
        KRef[] EmitKernelFunctionCall(KRef dims, KRef kernelFunction, KernelCallModes loopType, KRef[] args);

        KRef EmitRuntimeLoadBalancerCall(KRef blockDim, KRef gridDim, int kernelComplexity);

        KRef DeclareGlobalVariable(string expression, KRef type);

        void BranchLabelHint(IEnumerable<int> labels);
        

        /// <summary>
        /// BeginForLoop and EndForLoop bracket a loop body; assumePositiveStepValue is the caller's
        /// statement about the sign of step.
        /// </summary>
        void BeginForLoop(KRef iterator, KRef lbound, KRef ubound, KRef step, bool assumePositiveStepValue);
        void EndForLoop();
        void BeginControlStructureBlock(ControlStructures type, KRef[] args);
        void EndControlStructureBlock(ControlStructures type, KRef condition);


        void Close();
        /// <summary>
        /// linkModules is params, so the call may list zero or more modules after sourceFile.
        /// </summary>
        void CallExternalCompiler(BackEndTaskQueue taskQueue, string sourceFile, params string[] linkModules);
        void GenerateOutputFile(string sourceFile);
        void FunctionEpilogue(FunctionEpilogueArgs args);
        /// <summary>
        /// flags is a FunctionImplementedFlags value; CheckAll (3) sets both CheckBuiltinFunctions
        /// (1) and CheckUserFunctions (2).
        /// </summary>
        bool IsFunctionImplemented(string function_name, int num_args, FunctionImplementedFlags flags);
        bool IsConstantValue(KRef value);
        AccessModifiers ChangeAccessModifier(KRef matrix, AccessModifiers newModifier);

        /// <summary>
        /// The <see cref="KernelMemoryModels" />.
        /// </summary>
        KernelMemoryModels MemoryModel
        {
            get;
            set;
        }

        /// <summary>
        /// The <see cref="TypeConverterDelegate" />.
        /// </summary>
        TypeConverterDelegate TypeConverter
        {
            get;
            set;
        }

        /// <summary>
        /// The <see cref="FunctionResolverDelegate" />.
        /// </summary>
        FunctionResolverDelegate FunctionResolver
        {
            get;
            set;
        }

        /// <summary>
        /// The <see cref="ShowInformationDelegate" />.
        /// </summary>
        ShowInformationDelegate ShowInformation
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the target of the generator.
        /// </summary>
        /// <value>
        /// The target.
        /// </value>
        PlatformTargets PlatformTarget
        {
            // Read-only: PlatformTarget has no setter, unlike the other properties here.
            get;
        }

        /// <summary>
        /// The output writer.
        /// </summary>
        TextWriter OutputWriter
        {
            get;
            set;
        }

        /// <summary>
        /// Properties are keyed by KernelFunctionGenProperties; both calls return bool, and
        /// GetProperty passes the value out.
        /// </summary>
        bool SetProperty(KernelFunctionGenProperties property, object value);
        bool GetProperty(KernelFunctionGenProperties property, out object value);
        KRefInfo GetRefInfo(KRef arg);
        bool ProcessCodeAttribute(CodeAttribute attr);
        bool IsUserVariable(KRef value);

        void EndFunctionHeader();

        void Discard(KRef kRef);
    }

    /// <summary>
    /// Maps a function name to its FunctionDescriptor; the FunctionResolver property holds one.
    /// </summary>
    public delegate Computations.FunctionDescriptor FunctionResolverDelegate(string functionName);
}
#pragma warning restore 675
