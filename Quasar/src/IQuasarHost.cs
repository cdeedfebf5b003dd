using System;

using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar 
{
    /// <summary>
    /// Quasar host class interface.
    /// </summary>
    public interface IQuasarHost
    {
        /// <summary>
        /// Loads a module from a source file path.
        /// </summary>
        void LoadSourceModule(string sourceModule);
        void LoadBinaryModule(string binaryModule);

        /// <summary>
        /// Compiles a module from source held in memory and registers it under moduleName.
        /// </summary>
        void LoadModuleFromSource(string moduleName, string sourceString);
        /// <summary>
        /// Returns false if the module could not be unloaded.
        /// </summary>
        bool UnloadModule(string moduleName);

        bool FunctionExists(string functionName);
        /// <summary>
        /// Calls a function by name. Output values are returned through outArgs.
        /// </summary>
        void FunctionCall(string functionName, QValue[] inArgs, out QValue[] outArgs);
        /// <summary>
        /// Calls a function given as a value, such as a lambda or a looked-up function.
        /// </summary>
        void FunctionCall(QValue functionValue, QValue[] inArgs, out QValue[] outArgs);

		QValue CreateVector(QTypeInfo elemType, int numel);
        /// <summary>
        /// Copies a managed array into a new vector; the element count is taken from the array
        /// length.
        /// </summary>
        QValue CreateVector<T>(QTypeInfo elemType, T[] array) where T : struct;

        QValue CreateMatrix(QTypeInfo elemType, int dim1, int dim2);
        /// <summary>
        /// elem holds dim1*dim2 elements; for example, a 2x3 matrix needs 6.
        /// </summary>
        QValue CreateMatrix<T>(QTypeInfo elemType, int dim1, int dim2, T[] elem);
        /// <summary>
        /// Builds a matrix by stacking the given row values.
        /// </summary>
        QValue CreateMatrix(QValue[] rows);

        QValue CreateCube(QTypeInfo elemType, int dim1, int dim2, int dim3);
        QValue CreateCube<T>(QTypeInfo elemType, int dim1, int dim2, int dim3, T[] elem);

        /// <summary>
        /// dim gives the size of each dimension, and the number of entries sets the rank.
        /// </summary>
        QValue CreateNCube(QTypeInfo elemType, params int[] dim);
        QValue CreateNCube<T>(QTypeInfo elemType, int[] dims, T[] elem);
        QValue CreateTypedObject(QTypeInfo objType);
        QValue CreateUntypedObject(QTypeInfo objType);

        QValue CreateString(string text);
        QValue CreateLambda(FunctionTypeInfo functionType, QLambdaDelegate del);

        /// <summary>
        /// Creates a QVAlue from the specific type and parameters.
        /// </summary>
        /// <param name="elemType"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        QValue CreateGeneric(QTypeInfo elemType, params QValue[] args);

        int[] GetNDims(QValue obj);

        /// <summary>
        /// Addref and Release adjust the reference count of a runtime value; every Addref must be
        /// paired with a Release.
        /// </summary>
        QValue Addref(QValue obj);
        QValue Release(QValue obj);

        /// <summary>
        /// Starts an open CPU/GPU/FPGA-aware application
        /// </summary>
        void RunApp();
        void DoEvents();
        bool Dispose();

        #region Low-level Access Methods
        /// <summary>
        /// Returns false when the variable cannot be read.
        /// </summary>
        bool ReadVariable(string varName, out QValue value);
        bool WriteVariable(string varName, QValue value);

        /// <summary>
        /// Returns false when the field cannot be read.
        /// </summary>
        bool GetField(QValue obj, string fieldName, out QValue value);
        bool SetField(QValue obj, string fieldName, QValue value);

        QValue LookupFunction(string functionSignature);
        QValue LookupType(string quasarTypeName);

        MethodRef LookupMethod(QValue classType, string functionSignature);
        void MethodCall(MethodRef function, QValue target, QValue[] inArgs, out QValue[] outArgs);


        /// <summary>
        /// Gives direct access to the value's storage on the chosen memory resource through pData.
        /// pData should only be used when the result is LOCKRESULT_OK.
        /// </summary>
        LockResults Lock(QValue value, LockingModes lockingMode, MemResources memResource, out IntPtr pData);
        /// <summary>
        /// Must be given the same mode and resource that were used for the matching Lock.
        /// </summary>
        void Unlock(QValue value, LockingModes lockingMode, MemResources memResource);

        QTypeInfo GetType(QValue value);

        #endregion
        #region TyeGen Functions
        /// <summary>
        /// Starts building a user-defined type. Fields and parameters are added next, and
        /// FinalizeType must be called last.
        /// </summary>
        QTypeInfo CreateType(string moduleName, string typeName, CreateTypeFlags createTypeFlags);
        bool AddField(QTypeInfo typeInfo, string fieldName, QTypeInfo fieldType);
        TypeParameter AddParameter(QTypeInfo typeInfo, TypeParameter typeParameter);
        /// <summary>
        /// Fields and parameters are added before this call, which completes the type.
        /// </summary>
        void FinalizeType(QTypeInfo typeInfo);
        #endregion

        #region Profiling Functions

        /// <summary>
        /// Enables the profiler for code execsuted by Quasar.
        /// All Quasar interpreter, PTX, CPU modules will be profiled.
        /// </summary>
        /// <param name="profilingModes"></param>
        /// <param name="outputFileName">File name where to dump the profiling logs or null for dumping it on screen.</param>
        /// <returns></returns>
        bool EnableProfiling(ProfilingModes profilingModes, string outputFileName=null);

        #endregion


        /// <summary>
        /// Computation Engine instance
        /// </summary>
        IComputationEngine ComputationEngine { get; }

        /// <summary>
        /// complexity, sharedMemSize and warpTimePrediction describe the compiled function's cost
        /// and memory use to the scheduler.
        /// </summary>
        Quasar.Computations.QLambdaExpression LoadFunction(QTypedObject closureArgs, string moduleName, string functionSignature, string symbolName, FunctionFlags functionFlags, PlatformTargets platformTargets,
            int complexity, int sharedMemSize, double warpTimePrediction);

        #region Non-Public Methods

        /// <summary>
        /// Creates a Quasar Computation Object used for tracking/recording operations.
        /// </summary>
        /// <returns></returns>
        IEvaluationStack CreateStack();


        /// <summary>
        /// Gets a host property value.
        /// </summary>
        /// <param name="prop">Property specification listed in the SDK under HostProperties</param>
        /// <param name="param">Optional additional parameter.</param>
        /// <param name="value">The property value.</param>
        /// <returns>True on success, false on failture setting the value</returns>
        bool QueryProperty(HostProperties prop, int param, out object value);


        /// <summary>
        /// Registers a module stored in a file.
        /// </summary>
        void RegisterModule(RegisterModuleOptions options, string moduleName, string fileName, RegisterModuleFlags flags);
        /// <summary>
        /// Registers a module from an in-memory buffer of dataSize bytes. RMF_LZMA_COMPRESSION
        /// marks a compressed buffer.
        /// </summary>
        void RegisterModuleFromData(RegisterModuleOptions options, IntPtr data, IntPtr dataSize, string moduleName, RegisterModuleFlags flags);

        #endregion
    }
}
