// quasar_host.h - the Quasar host API for C/C++: the function table that the runtime's
// NativeInterface hands out (struct QuasarContext) and the classes over it (IQuasarHost, QValue,
// Type, Function). Two kinds of programs use it:
//   - a native module (.so/.dll, or a C++ source module, built with USE_HOST_API): Quasar loads it
//     and calls its module_init(hostprivParams, moduleDetails, flags), which connects to the
//     running Quasar with IQuasarHost::Connect; module_term deletes the host;
//   - a C/C++ program that hosts the runtime: IQuasarHost::Create starts the runtime (Mono, the
//     Quasar.exe of QUASAR_PATH, NativeInterfaceExt.InitHost) and then loads .q modules and calls
//     their functions. Build it with quasar_host.cpp, quasar_dsl.cpp, char16_string.c and
//     `pkg-config --cflags --libs mono-2`.
// Strings are the runtime's wide strings (StringMarshaler: wchar_t, UTF-32 here, UTF-16 on
// Windows); write literals as _T("..."). A call that fails throws quasar::exception with the
// runtime's error message.
#ifndef QUASAR_HOST_H_INCLUDED
#define QUASAR_HOST_H_INCLUDED

#include <cstddef>
#include <cstdint>
#include <cwchar>
#include <string>
#include <stdexcept>
#include <initializer_list>
#include <vector>
#include <functional>
#include <tuple>
#include <utility>

#ifndef EXPORT
#if defined(_WIN32)
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif
#endif
#ifndef _T
#define _T(x) L##x
#endif
typedef const void* LPCVOID;

extern "C"
{
	// char16_string.c: conversions between the runtime's wide strings and UTF-8 that do not
	// depend on the C locale. Each returns the length of the result (without the terminating 0)
	// and writes at most dstLen units including the terminating 0 (nothing when dst is NULL).
	size_t quasar_wcs_to_utf8(const wchar_t* src, char* dst, size_t dstLen);
	size_t quasar_utf8_to_wcs(const char* src, wchar_t* dst, size_t dstLen);
}

namespace quasar
{
	typedef wchar_t qchar;
	typedef std::basic_string<qchar> string_t;

	//------------------------------------------------------------------ values shared with the runtime
	// The numbers are the runtime's (DataTypes, ScalarTypes, HostEnums.cs, HostModuleAndProfilingTypes.cs ...).
	enum DataTypes
	{
		TYPE_VOID = 0, TYPE_SCALAR = 1, TYPE_COMPLEXSCALAR = 2, TYPE_INT = 3,
		TYPE_VEC = 4, TYPE_MAT = 5, TYPE_CUBE = 6, TYPE_CVEC = 7, TYPE_CMAT = 8, TYPE_CCUBE = 9,
		TYPE_STRING = 10, TYPE_TYPEINFO = 11, TYPE_LAMBDAEXPR = 12,
		TYPE_TYPEDOBJECT = 20, TYPE_UNTYPEDOBJECT = 21, TYPE_NCUBE = 22, TYPE_NCCUBE = 23,
		TYPE_NAMEDPARAM = 31
	};
	enum ScalarTypes { SCALAR_SINGLE = 0, SCALAR_DOUBLE = 1, SCALAR_HALF = 2 };
	enum RegisterModuleOptions { RM_CALLING_MODULE = 0, RM_CPU_MODULE = 1, RM_PTX_MODULE = 2, RM_OPENCL_MODULE = 3 };
	enum RegisterModuleFlags { RMF_NONE = 0, RMF_LZMA_COMPRESSION = 1, RMF_LOAD_CPUMODULE = 2, RMF_LOAD_CUDAMODULE = 4 };
	enum LoadFunctionParamsSet { LFP_COMPLEXITY_SET = 1, LFP_SHAREDMEMSIZE_SET = 2 };
	// Function flags and platform targets of a function loaded from a module (LoadFunction); the
	// names are those the C++ back-end writes (FF_ and TARG_ + the runtime's member names).
	enum FunctionFlagsSet : long long
	{
		FF_NONE = 0, FF_VIRTUAL = 16384, FF_STUBONLY = 65536, FF_NATIVE = 536870912, FF_SPECIALIZED = 1073741824
	};
	enum PlatformTargetsSet
	{
		TARG_NONE = 0, TARG_CPU = 1, TARG_NVIDIA_CUDA = 2, TARG_NVIDIA_OPENCL = 4, TARG_AMD_OPENCL = 8,
		TARG_GENERIC_OPENCL = 16, TARG_ARM_OPENCL = 32, TARG_XILINX_FPGA_HLS = 128, TARG_DEFAULT = 0x7FFFFFFF
	};

	struct LoadFunctionParams
	{
		int flags;	// LFP_COMPLEXITY_SET | LFP_SHAREDMEMSIZE_SET: which of the two fields are set
		int complexity;
		int sharedMemSize;
	};

	// A value as the runtime passes it (QValue_t64): a type code, the handle of an object
	// (matrix, string, function, type ...) and a number. The complex value of a double precision
	// runtime takes the 16 bytes from offset 16, over dim1 and dim2, as in the runtime's layout.
	struct qvalue_t
	{
		int dataType;
		int elemType;
		void* privateObj;
		union
		{
			float fltVal;
			double dblVal;
			int intVal;
			float fltCplxVal[2];
			void* dataPtr;
		};
		int dim1, dim2, dim3;
	};

	// The signature of a function that Quasar calls through CreateLambda: the arguments and room
	// for the results (at least one slot).
	typedef void (*LambdaFunction)(void* closure, const qvalue_t* argsIn, int nArgsIn, qvalue_t* argsOut, int nArgsOut);

	// The function table (NativeInterface.QuasarContext): the order and the signatures are the
	// runtime's; a BOOL is a 4-byte int. Entries that this header does not call are kept as
	// plain pointers so that the layout stays right.
	typedef void* QuasarFunctionPtr;
	struct QuasarContext
	{
		char deviceName[512];	// a wide string: "cpu", "cuda" or a Hyperion *.device.xml
		int scalarType;
		char errorMsg[3568];	// a wide string written by the runtime
		int64_t hostPtr;
		int64_t structSize;
		char runtimeName[512];

		int (*functionExists)(const qchar* functionName);
		int (*functionCall)(const qchar* functionName, const qvalue_t* argsIn, int nArgsIn, qvalue_t* argsOut, int nArgsOut);
		int (*functionCallIndirect)(void* functionHandle, const qvalue_t* argsIn, int nArgsIn, qvalue_t* argsOut, int nArgsOut);
		int (*close)();
		void* (*parseType)(const qchar* typeName);
		QuasarFunctionPtr deleteHandle;
		void* (*createNDMatrix)(void* elemType, const int* dims, int numDims);
		void* (*createString)(const qchar* text, int length);
		void* (*createObject)(void* typeHandle);
		void* (*createLambda)(void* functionTypeHandle, void* closure, LambdaFunction lambda);
		void (*addRef)(void* handle);
		int (*release)(void* handle);
		QuasarFunctionPtr lock, unlock, runApp, doEvents;
		int (*readVariable)(const qchar* varName, qvalue_t* value);
		int (*writeVariable)(const qchar* varName, const qvalue_t* value);
		int (*getField)(void* obj, const qchar* fieldName, qvalue_t* value);
		int (*setField)(void* obj, const qchar* fieldName, const qvalue_t* value);
		void* (*createType)(const qchar* moduleName, const qchar* typeName, int flags);
		int (*addField)(void* typeHandle, const qchar* fieldName, void* fieldType);
		QuasarFunctionPtr addParameter;
		int (*finalizeType)(void* typeHandle);
		int (*loadSourceModule)(const qchar* moduleName, qchar** errorMsg, void* reserved);
		int (*loadBinaryModule)(const qchar* moduleName, qchar** errorMsg, void* reserved);
		QuasarFunctionPtr loadModuleFromSource, lookupFunction, getType, lookupMethod, methodCall, enableProfiling;
		void* (*getComputationEngine)(void* reserved);
		QuasarFunctionPtr computationEngine_GetName;
		void* (*computationEngine_GetEvaluationStack)(void* engine, void* reserved);
		QuasarFunctionPtr computationEngine_GetMatrixFactory, computationEngine_GetTypeEnvironment;
		void* (*computationEngine_GetRuntimeReductionEngine)(void* engine);
		// The engine's operations work on its evaluation stack (stack_PushMultiple/PopMultiple):
		// Process pops two operands and pushes the result of an operator (OperatorTypes), the
		// constructors pop their elements and push the matrix.
		int (*computationEngine_Process)(void* engine, int op);
		int (*computationEngine_ConstructMatrix)(void* engine, int numRowsOrCols, int unusedFlags);
		int (*computationEngine_ConstructCellMatrix)(void* engine, int length, int unusedFlags);
		QuasarFunctionPtr computationEngine_FunctionCall, computationEngine_FunctionExists;
		int (*computationEngine_ArrayGetAt)(void* engine, const qvalue_t* x, int numIndices, int boundsMode);
		int (*computationEngine_ArraySetAt)(void* engine, const qvalue_t* x, int numIndices, int boundsMode);
		int (*computationEngine_Synchronize)(void* engine, int unusedFlags);
		int (*stack_PushMultiple)(void* stack, const qvalue_t* values, int count);
		int (*stack_PopMultiple)(void* stack, qvalue_t* values, int count);
		QuasarFunctionPtr stack_Clear, stack_PushContext, stack_PopContext, stack_Process,
			stack_FunctionCall, stack_ArrayGetAt, stack_ArraySetAt, stack_Evaluate, stack_GetCount, matrixFactory_New,
			typeEnvironment_GetScalarType;
		int (*runtimeReductionEngine_Add)(void* rre, const qchar* searchExpr, void* action, void* whereClause, int unusedFlags);
		QuasarFunctionPtr runtimeReductionEngine_Remove, queryProperty, unloadModule, computationEngine_parallelDo,
			computationEngine_serialDo, getNDims;
		int (*getLastError)(qchar** source, int* sourceLen, qchar** errorMessage, int* errorMessageLen, qchar** stackTrace, int* stackTraceLen);
		QuasarFunctionPtr getString;
		int (*registerModule)(int options, const qchar* moduleName, const qchar* fileName, int flags);
		int (*loadFunction)(qvalue_t* value, void* closureArgs, const qchar* moduleName, const qchar* functionSignature, const qchar* funcName,
			int flags, int platformTargets, LoadFunctionParams* params);
		QuasarFunctionPtr typeGetString, typeGetInfo, typeIsStatic, typeGetElementTypeAtPosition, typeCompareToSpecification;
		void* (*createNamedParam)(const qchar* paramName, const qvalue_t* value);
		int (*methodCallDirect)(const qchar* methodName, void* objHandle, int objType, const qvalue_t* argsIn, int nArgsIn, qvalue_t* argsOut, int nArgsOut);
		QuasarFunctionPtr getMachineInfo, freeMachineInfo, openDevice, closeDevice, createGeneric,
			addLambdaDestroyCallback, addFieldWithOffset, addProperty, inheritType, setContructor, typeInstantiateType,
			typeGetElementType, createTypeClass, createPointerType, createFunctionType, createTypeParameter,
			runtimeReductionEngine_Add_V2, typeGetClassInfo, enumRegisteredTypes, enumFields, enumFunctions, enumMethods,
			getMemResourceForDevice, setupKernelFunction, setupDeviceFunction, launchKernel, isKernelInitialized, getDataPtr,
			getLambdaFunctionPtr, unmarshalPointer, unmarshalTypedObject, registerInstance, registerModuleFromData, enumFields2,
			setDynamicDispatcher, parseNamedParam;
		void (*freeString)(qchar* str);
		QuasarFunctionPtr enumVariables, getRawSizeOfType;
	};

#if UINTPTR_MAX == 0xFFFFFFFFFFFFFFFF
	static_assert(sizeof(qvalue_t) == 40 && sizeof(QuasarContext) == 5544, "the runtime's 64-bit layout of QValue_t64 and QuasarContext");
#endif

	// UTF-8 form of a runtime string (for printing with printf/std::cout).
	std::string to_utf8(const string_t& s);
	// Runtime string of a UTF-8 string.
	string_t from_utf8(const char* s);

	// The error a call of the host API reported (the runtime's message, in UTF-8).
	class exception : public std::runtime_error
	{
	public:
		explicit exception(const std::string& message) : std::runtime_error(message) {}
	};

	//------------------------------------------------------------------ QValue
	class IQuasarHost;
	class QValueAt;
	// The small vectors of quasar.h (scalar3, int2 ...).
	template<class T> struct vec2T;
	template<class T> struct vec3T;
	template<class T> struct vec4T;
	template<class T, int N> struct vecTN;

	// A value of the runtime: a number, or an object (matrix, string, function, typed object ...)
	// referred to by its handle. Copies add a reference to the object, destruction releases it.
	// The operators are the runtime's (a matrix times a scalar ...); a comparison gives 0 or 1.
	class QValue
	{
	public:
		QValue();
		QValue(double value);
		QValue(int value);
		QValue(const qchar* text);
		// A small vector as a row vector of the runtime.
		template<class T> QValue(const vec2T<T>& v) : QValue(CreateMatrix({ QValue(v.x), QValue(v.y) })) {}
		template<class T> QValue(const vec3T<T>& v) : QValue(CreateMatrix({ QValue(v.x), QValue(v.y), QValue(v.z) })) {}
		template<class T> QValue(const vec4T<T>& v) : QValue(CreateMatrix({ QValue(v.x), QValue(v.y), QValue(v.z), QValue(v.w) })) {}
		template<class T, int N> QValue(const vecTN<T, N>& v) : QValue(CreateMatrixOf(v, std::make_index_sequence<N>())) {}
		// Takes a value the runtime wrote (adds a reference for this copy).
		QValue(const qvalue_t& value);
		QValue(const QValue& other);
		QValue& operator=(const QValue& other);
		~QValue();

		DataTypes type() const { return (DataTypes)value.dataType; }
		// No value (void), e.g. an argument that was not passed or a type not built yet.
		bool IsEmpty() const { return value.dataType == TYPE_VOID; }
		const qvalue_t& raw() const { return value; }
		void* handle() const { return value.privateObj; }

		// The number held (a scalar or an integer).
		double ToDouble() const;
		operator double() const { return ToDouble(); }
		// A vector of the runtime as a small vector ((scalar4)coreLib->zeros(4)).
		template<class T> operator vec2T<T>() const { return { (T)GetAt(0).ToDouble(), (T)GetAt(1).ToDouble() }; }
		template<class T> operator vec3T<T>() const { return { (T)GetAt(0).ToDouble(), (T)GetAt(1).ToDouble(), (T)GetAt(2).ToDouble() }; }
		template<class T> operator vec4T<T>() const { return { (T)GetAt(0).ToDouble(), (T)GetAt(1).ToDouble(), (T)GetAt(2).ToDouble(), (T)GetAt(3).ToDouble() }; }
		template<class T, int N> operator vecTN<T, N>() const
		{
			vecTN<T, N> v;
			for (int i = 0; i < N; i++) v[i] = (T)GetAt(i).ToDouble();
			return v;
		}

		QValue GetField(const qchar* fieldName) const;
		void SetField(const qchar* fieldName, const QValue& fieldValue) const;

		// The null object a function without closure variables is loaded with (nullptr), and the
		// untyped null object (null).
		static const QValue TypedNullptr;
		static const QValue UntypedNullptr;

		// [a, b, ...] as Quasar builds it: a row vector of scalars, or a matrix of rows; {a, b, ...}:
		// a cell matrix.
		static QValue CreateMatrix(std::initializer_list<QValue> elements);
		static QValue CreateCellMatrix(std::initializer_list<QValue> elements);
		// The elements of a vector or a cell matrix as C++ values: std::tie(a, b) = v.Unpack<scalar, QValue>().
		template<class... T> std::tuple<T...> Unpack() const { return UnpackAt<T...>(std::index_sequence_for<T...>()); }
		// The element at position i (from 0) of a vector or cell matrix.
		QValue GetAt(int i) const;
		// x(i, j, ...) as Quasar's x[i, j, ...]: an element, or a part where an index is a vector
		// or a Range (Range() is ':').
		QValue GetAt(std::initializer_list<QValue> indices) const;
		template<class... I> QValueAt operator()(const I&... indices) const;
		// x[i, j, ...] = v: writes into the object x holds (the value is pushed after the indices).
		void SetAt(const std::vector<QValue>& indices, const QValue& v) const;
		// Makes a global variable of a module visible to Quasar code under its name.
		static void WriteHostVariable(IQuasarHost* host, const qchar* name, const QValue& value);

		// New vectors, matrices and cubes (all elements 0) of element type T (scalar or int; see
		// type_name).
		template<class T> static QValue CreateVector(int numel);
		template<class T> static QValue CreateMatrix(int dim1, int dim2);
		template<class T> static QValue CreateCube(int dim1, int dim2, int dim3);
		// A new object of the given class (a type value).
		static QValue CreateObject(const QValue& classType);
		// The value of an object that the runtime handed out a handle for.
		static QValue FromHandle(DataTypes dataType, void* handle);

	private:
		template<class V, size_t... I> static QValue CreateMatrixOf(const V& v, std::index_sequence<I...>) { return CreateMatrix({ QValue(v[I])... }); }
		template<class... T, size_t... I> std::tuple<T...> UnpackAt(std::index_sequence<I...>) const { return std::tuple<T...>(T(GetAt((int)I))...); }
		qvalue_t value;
	};

	QValue operator+(const QValue& a, const QValue& b);
	QValue operator-(const QValue& a, const QValue& b);
	QValue operator*(const QValue& a, const QValue& b);
	QValue operator/(const QValue& a, const QValue& b);
	QValue operator<(const QValue& a, const QValue& b);
	QValue operator<=(const QValue& a, const QValue& b);
	QValue operator>(const QValue& a, const QValue& b);
	QValue operator>=(const QValue& a, const QValue& b);
	QValue operator==(const QValue& a, const QValue& b);
	QValue operator!=(const QValue& a, const QValue& b);

	// x(i, j, ...): the element or part (GetAt), which writes into x when assigned to (SetAt).
	class QValueAt : public QValue
	{
	public:
		QValueAt(const QValue& x, std::initializer_list<QValue> indices) : QValue(x.GetAt(indices)), x(x), indices(indices) {}
		QValueAt& operator=(const QValue& v) { x.SetAt(indices, v); QValue::operator=(v); return *this; }
		QValueAt& operator=(const QValueAt& v) { return *this = (const QValue&)v; }
		// x[i, j] += v ...
		QValueAt& InplaceAdd(const QValue& v) { return *this = (const QValue&)*this + v; }
		QValueAt& InplaceSubtract(const QValue& v) { return *this = (const QValue&)*this - v; }
		QValueAt& InplaceMultiply(const QValue& v) { return *this = (const QValue&)*this * v; }
		QValueAt& InplaceDivide(const QValue& v) { return *this = (const QValue&)*this / v; }
	private:
		QValue x;
		std::vector<QValue> indices;
	};
	template<class... I> QValueAt QValue::operator()(const I&... indices) const { return QValueAt(*this, { QValue(indices)... }); }

	// a..b and a..step..b (Range(a, b, step)) as Quasar evaluates them: the row vector
	// [a, a + step, ..., b]. Range() is the index ':' (all of a dimension).
	class Range : public QValue
	{
	public:
		Range() {}
		Range(const QValue& a, const QValue& b);
		Range(const QValue& a, const QValue& b, const QValue& step);
	};

	// The Quasar name of the element types of CreateVector/Matrix/Cube.
	template<class T> struct type_name;
	template<> struct type_name<float> { static const qchar* get() { return _T("scalar"); } };
	template<> struct type_name<double> { static const qchar* get() { return _T("scalar"); } };
	template<> struct type_name<int> { static const qchar* get() { return _T("int"); } };

	//------------------------------------------------------------------ Type
	// A type of the runtime (vec, mat, a class, a function type "[scalar -> scalar]" ...).
	class Type : public QValue
	{
	public:
		explicit Type(const qchar* typeName);
		explicit Type(const QValue& typeValue) : QValue(typeValue) {}
	};

	//------------------------------------------------------------------ Function
	// A function value (a Quasar function, a lambda or a function loaded from a module) that can
	// be called: f(arg1, arg2) gives the first result.
	class Function : public QValue
	{
	public:
		Function() {}
		Function(const QValue& functionValue) : QValue(functionValue) {}
		std::vector<QValue> Call(std::initializer_list<QValue> args, int numOut) const;
		// Calls a function by name (a built-in or a function of a loaded module): its first result.
		template<class... A> static QValue DirectCall(const qchar* functionName, const A&... args);
		// A C++ function as a function value of the given type: Quasar calls fn with its
		// arguments converted to A..., a tuple result gives several results.
		template<class R, class... A> static Function CreateLambda(const Type& functionType, std::function<R(A...)> fn);
		template<class... A> QValue operator()(const A&... args) const
		{
			std::vector<QValue> out = Call({ QValue(args)... }, 1);
			return out[0];
		}
	};

	//------------------------------------------------------------------ IQuasarHost
	class IQuasarHost
	{
	public:
		// A native module connects to the Quasar that loads it: module_init hands on its
		// arguments (the function table is copied; the runtime frees its copy after init).
		static IQuasarHost* Connect(LPCVOID hostprivParams, LPCVOID moduleDetails, int flags);
		// A program starts the runtime on a device ("cpu", "cuda" or a *.device.xml) with the
		// compiler, from the Quasar bin folder named by QUASAR_PATH.
		static IQuasarHost* Create(const qchar* deviceName, ScalarTypes scalarType = SCALAR_SINGLE);
		// The host that was connected or created last (QValue and the DSL use it).
		static IQuasarHost* GetInstance();
		// A host from Create closes the runtime's host (its interpreter and engine).
		~IQuasarHost();

		// Compiles and runs a .q module (its functions become callable) / imports a compiled one.
		void LoadSourceModule(const qchar* fileName);
		void LoadBinaryModule(const qchar* fileName, void* reserved = nullptr);
		// Registers a native module file with the engine.
		void RegisterModule(RegisterModuleOptions options, const qchar* moduleName, const qchar* fileName, RegisterModuleFlags flags);

		bool FunctionExists(const qchar* functionName);
		// Calls a function by name; gives numOut results.
		std::vector<QValue> FunctionCall(const qchar* functionName, std::initializer_list<QValue> args, int numOut = 1);
		template<class... A> QValue FunctionCall(const qchar* functionName, const A&... args)
		{
			return FunctionCall(functionName, { QValue(args)... }, 1)[0];
		}
		// A function of a native module (symbolName in moduleName) with its Quasar declaration,
		// e.g. "[y : scalar] = __device__ f(x : scalar)".
		Function LoadFunction(const QValue& closureArgs, const qchar* moduleName, const qchar* functionDeclaration, const qchar* symbolName,
			long long functionFlags, int platformTargets, LoadFunctionParams& params);

		void WriteVariable(const qchar* varName, const QValue& value);

		QValue CreateString(const qchar* text);
		// A function value that Quasar calls through fn (see LambdaFunction).
		QValue CreateLambda(const Type& functionType, void* closure, LambdaFunction fn);
		QValue CreateTypedObject(const QValue& classType);
		template<class T> QValue CreateVector(int numel) { return CreateNDMatrix(type_name<T>::get(), TYPE_VEC, { numel }); }
		template<class T> QValue CreateMatrix(int dim1, int dim2) { return CreateNDMatrix(type_name<T>::get(), TYPE_MAT, { dim1, dim2 }); }
		template<class T> QValue CreateCube(int dim1, int dim2, int dim3) { return CreateNDMatrix(type_name<T>::get(), TYPE_CUBE, { dim1, dim2, dim3 }); }

		// Waits for the computation engine.
		void Synchronize();
		// Adds a reduction to the runtime's reduction engine.
		void AddReduction(const qchar* searchExpression, const QValue& action, const QValue& whereClause);

		// The runtime's scalar type (the precision of the scalars in a qvalue_t).
		ScalarTypes GetScalarType() const { return (ScalarTypes)context.scalarType; }
		const QuasarContext& Context() const { return context; }
		// Throws the error the runtime reported for a failed call of function.
		[[noreturn]] void ThrowLastError(const char* function);

	private:
		IQuasarHost(const QuasarContext& context, bool created);
		QValue CreateNDMatrix(const qchar* elemType, DataTypes dataType, std::initializer_list<int> dims);
		QuasarContext context;
		bool created;
	};

	template<class... A> QValue Function::DirectCall(const qchar* functionName, const A&... args)
	{
		return IQuasarHost::GetInstance()->FunctionCall(functionName, { QValue(args)... }, 1)[0];
	}

	// The closure of a lambda from Function::CreateLambda: the C++ function and the conversions
	// of the arguments and results (the runtime holds one reference to each result).
	template<class R, class... A> struct LambdaClosure
	{
		std::function<R(A...)> fn;

		static void Put(qvalue_t* out, int nOut, int i, const QValue& result)
		{
			if (i >= nOut) return;
			out[i] = result.raw();
			if (result.handle() != nullptr) IQuasarHost::GetInstance()->Context().addRef(result.handle());
		}
		template<class T> static void PutAll(qvalue_t* out, int nOut, const T& result) { Put(out, nOut, 0, QValue(result)); }
		template<class... T> static void PutAll(qvalue_t* out, int nOut, const std::tuple<T...>& results)
		{
			PutTuple(out, nOut, results, std::index_sequence_for<T...>());
		}
		template<class Tuple, size_t... I> static void PutTuple(qvalue_t* out, int nOut, const Tuple& results, std::index_sequence<I...>)
		{
			int unused[] = { 0, (Put(out, nOut, (int)I, QValue(std::get<I>(results))), 0)... };
			(void)unused;
		}
		template<size_t... I> void Invoke(const qvalue_t* in, qvalue_t* out, int nOut, std::index_sequence<I...>)
		{
			PutAll(out, nOut, fn(A(QValue(in[I]))...));
		}
		// The runtime checks the number of arguments against the function type.
		static void Call(void* closure, const qvalue_t* argsIn, int nArgsIn, qvalue_t* argsOut, int nArgsOut)
		{
			(void)nArgsIn;
			((LambdaClosure*)closure)->Invoke(argsIn, argsOut, nArgsOut, std::index_sequence_for<A...>());
		}
	};

	template<class R, class... A> Function Function::CreateLambda(const Type& functionType, std::function<R(A...)> fn)
	{
		return Function(IQuasarHost::GetInstance()->CreateLambda(functionType, new LambdaClosure<R, A...>{ fn }, &LambdaClosure<R, A...>::Call));
	}

	template<class T> QValue QValue::CreateVector(int numel) { return IQuasarHost::GetInstance()->CreateVector<T>(numel); }
	template<class T> QValue QValue::CreateMatrix(int dim1, int dim2) { return IQuasarHost::GetInstance()->CreateMatrix<T>(dim1, dim2); }
	template<class T> QValue QValue::CreateCube(int dim1, int dim2, int dim3) { return IQuasarHost::GetInstance()->CreateCube<T>(dim1, dim2, dim3); }
}

#endif
