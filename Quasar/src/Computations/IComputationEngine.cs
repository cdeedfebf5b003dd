using System;
using System.Reflection;
using Quasar.Computations.Math;
using Quasar.Compiler;
using Quasar.Remoting;
using Quasar.TypeSystem;
using Quasar.Utils;

namespace Quasar.Computations
{
	/// <summary>
	/// The base interface for computation engines.
	/// </summary>
	[Obfuscation(Exclude = true, ApplyToMembers = true)]
	public interface IComputationEngine : IDisposable
	{
        /// <summary>
        /// Gets the name of the engine.
        /// </summary>
        /// <value>The name of the engine.</value>
		string Name { get; }
        /// <summary>
        /// Gets the evaluation stack.
        /// </summary>
        /// <value>The evaluation stack.</value>
		IEvaluationStack EvaluationStack { get; }
        /// <summary>
        /// Gets the matrix factory.
        /// </summary>
        /// <value>The matrix factory.</value>
		IMatrixFactory MatrixFactory { get; }

        /// <summary>
        /// Gets the type environment.
        /// </summary>
        /// <value>The type environment.</value>
		TypeEnvironment TypeEnvironment { get; } 

        /// <summary>
        /// Gets the flt type.
        /// </summary>
        /// <value>The type of the flt.</value>
		Type FltType { get; }
        /// <summary>
        /// Gets the type of the complex flt.
        /// </summary>
        /// <value>The type of the complex flt.</value>
		Type ComplexFltType { get; }

        /// <summary>
        /// Processes the specified operator.
        /// </summary>
        /// <param name="op">The operator.</param>
        void Process(OperatorTypes op);
        /// <summary>
        /// Constructs the new matrix.
        /// </summary>
        /// <param name="num_rows_cols">The num_rows_cols.</param>
		void ConstructMatrix(int num_rows_cols);
        /// <summary>
        /// Constructs the new cell matrix.
        /// </summary>
        /// <param name="length">The length.</param>
		void ConstructCellMatrix(int length);
        /// <summary>
        /// Calls the function.
        /// </summary>
        /// <param name="function_name">Name of the function.</param>
        /// <param name="num_args">The num_args.</param>
		void FunctionCall(string function_name, int num_args);
        /// <summary>
        /// Determines whether a function with the specified name and number of args exists.
        /// </summary>
        /// <param name="function_name">Name of the function.</param>
        /// <param name="num_args">The num_args.</param>
        /// <returns>
        /// <c>true</c> if a function with such name and number of arguments exists; otherwise, <c>false</c>.
        /// </returns>
		bool FunctionExists(string function_name, int num_args);
        /// <summary>
        /// Gets array element at given address specified by indices.
        /// </summary>
        /// <param name="x">An QValue representing array on which to perform 'get' operation.</param>
        /// <param name="indices">An array of int designating element indices.</param>
        /// <param name="boundsMode">Bounding checking mode.</param>
        /// <returns>An QValue representing accessed element.</returns>
        QValue ArrayGetAt(QValue x, int [] indices, BoundaryAccessMode boundsMode);
        /// <summary>
        /// Sets array element at given address specified by indices.
        /// </summary>
        /// <param name="x">An QValue representing array on which to perform 'set' operation.</param>
        /// <param name="indices">An array of int designating element indices.</param>
        /// <param name="val">An QValue representing that to be set.</param>
        /// <param name="boundsMode">Bounding checking mode.</param>
        void ArraySetAt(QValue x, int [] indices, QValue val, BoundaryAccessMode boundsMode);

        /// <summary>
        /// Gets array elements at given address specified by indices.
        /// </summary>
        /// <param name="x">An QValue representing array on which to perform 'get' operation.</param>
        /// <param name="indices">An array of int designating element range.</param>
        /// <param name="boundsMode">Bounding checking mode.</param>
        /// <returns>
        /// An QValue representing accessed elements.
        /// </returns>
        QValue ArrayGetSliceAt(QValue x, QValue [] indices, BoundaryAccessMode boundsMode);
		/// <summary>
		/// Sets array elements at given address specified by indices.
		/// </summary>
		/// <param name="x">An QValue representing array on which to perform 'set' operation.</param>
		/// <param name="indices">An array of int designating element ranges.</param>
		/// <param name="val">An QValue representing that to be set.</param>
		/// <param name="boundsMode">Bounding checking mode.</param>
		void ArraySetSliceAt(QValue x, QValue[] indices, QValue val, BoundaryAccessMode boundsMode);

        /// <summary>
        /// Implements optimized ArrayGetAt operator.
        /// </summary>
        /// <param name="x">An QValue representing array.</param>
        /// <param name="num_indices">Number of indices to be popped from evaluation stack.</param>
        /// <param name="boundsMode">Bounds-checking mode.</param>
        void ArrayGetAt(QValue x, int num_indices, BoundaryAccessMode boundsMode);

        /// <summary>
        /// Implements optimized ArraySetAt operator.
        /// </summary>
        /// <param name="x">An QValue representing array.</param>
        /// <param name="num_indices">Number of indices to be popped from evaluation stack.</param>
        /// <param name="boundsMode">Bounds-checking mode.</param>
        void ArraySetAt(QValue x, int num_indices, BoundaryAccessMode boundsMode);

        /// <summary>
        /// Loads the module.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="moduleName">Name of the module.</param>
        /// <param name="flags">The flags.</param>
        /// <param name="callingModulePath">Full path of the calling module.</param>
        bool LoadModule(Assembly assembly, string fileName, string moduleName, RegisterModuleFlags flags, string callingModulePath = null);
        /// <summary>
        /// Loads a module from an in-memory byte image instead of an assembly file. Unlike
        /// LoadModule, it reports no success value.
        /// </summary>
        void LoadModuleFromData(byte[] data, string moduleName, RegisterModuleFlags flags, RegisterModuleOptions options);
        /// <summary>
        /// Unloads the module.
        /// </summary>
        /// <param name="moduleName">Name of the module.</param>
        void UnloadModule(string moduleName);

        /// <summary>
        /// The descriptor overload accepts what UnaryFunctor and BinaryFunctor return.
        /// </summary>
        void RegisterBuiltinFunction(BuiltinFunctionDescriptor descriptor);
		/// <summary>
		/// Registers a delegate under the given name. BuiltInFunctionFlags describes what kind of
		/// function it is.
		/// </summary>
		void RegisterBuiltinFunction(string name, Delegate functor, BuiltInFunctionFlags functionType);

        /// <summary>
        /// Executes multiple assignment.
        /// </summary>
        /// <param name="num_args">Number of variables to be assigned</param>
        void MVAssign(int num_args);
        
        /// <summary>
        /// Gets the runtime reduction engine.
        /// </summary>
        /// <value>The runtime reduction engine.</value>
        RuntimeReductionEngine RuntimeReductionEngine { get; }

        /// <summary>
        /// Finalizes the type.
        /// </summary>
        /// <param name="classDef">The class definition.</param>
        /// <param name="rawType">The raw type.</param>
        void FinalizeType(QTypeInfo classDef, Type rawType);

		/// <summary>
		/// Attaches the profiler.
		/// </summary>
		/// <param name="profiler">The profiler.</param>
		void AttachProfiler(Profiler.ProfilerBase profiler);

        /// <summary>
        /// Finds the type by name.
        /// </summary>
        /// <param name="typeName">Name of the type.</param>
        /// <param name="flags">The flags.</param>
        /// <param name="isLocal">if set to <c>true</c> then the type is found inside the current executable or library; otherwise, <c>false</c>.</param>
        QTypeInfo FindType(string typeName, TypeResolverFlags flags, out bool isLocal);


        /// <summary>
        /// Performs a native (.NET) call.
        /// </summary>
        /// <remarks>
        /// Note that command must have been created with CreateCommand() and function must be scheduled before using this function.
        ///</remarks>
        /// <param name="fd">Function descriptor</param>
        /// <param name="args">Arguments</param>
        /// <param name="closureVars">Closure in which to perform function call</param>
        /// <returns>An array of return variable or null on error.</returns>
        QValue[] NativeCall(FunctionDescriptor fd, QValue[] args, QTypedObject closureVars);

        /// <summary>
        /// SerialDo and ParallelDo take a variable number of arguments and return a single QValue.
        /// </summary>
        QValue SerialDo(params QValue[] args);
        QValue ParallelDo(params QValue[] args);

        /// <summary>
        /// Each engine exposes a CPU engine, so host-side work can be reached from any engine,
        /// including GPU engines.
        /// </summary>
        IComputationEngine CpuEngine { get; }
        Runtime.RuntimeAPI RuntimeAPI { get; }
        Runtime.RuntimeSettings RuntimeSettings { get; }
        TypeCache TypeCache { get; }

        /// <summary>
        /// Synchronizes with work scheduled on this engine. NativeCall requires the function to be
        /// scheduled before it is called.
        /// </summary>
        void Synchronize();

        void DebugHelp(string fileName, LineNumberRange lineNumber, object message);
        /// <summary>
        /// The returned pin is IDisposable; dispose it to end the pin. readWriteMode states how the
        /// pinned memory will be accessed.
        /// </summary>
        IPin PinObject(IRefCountable obj, PinningTargets target, ReadWriteModes readWriteMode);
		/// <summary>
		/// NativeCall requires a command created here before it is used.
		/// </summary>
		ICommand CreateCommand();
        /// <summary>
        /// Follows the Try pattern: value is only meaningful when this returns true.
        /// </summary>
        bool QueryProperty(EngineProperties property, int index, out object value);
        QEventTimer CreateEventTimer();
    
        /// <summary>
        /// Builds a descriptor from separate real and complex operator types, ready to pass to
        /// RegisterBuiltinFunction.
        /// </summary>
        BuiltinFunctionDescriptor UnaryFunctor(string name, Type realOp, Type complexOp, BuiltInFunctionResultFlags flags);
        BuiltinFunctionDescriptor BinaryFunctor(string name, Type realOp, Type complexOp, BuiltInFunctionResultFlags flags);
    }
}
