// quasar_dsl.h - helpers that generated host code (and hand-written modules) use over the host
// API of quasar_host.h: named parameters, the arguments of main, reductions, and what the C++ of
// the HLC++ back-end (--transpile, --make_native) calls: the core library, the runtime control,
// class types and kernels. Part of the host API: the CPU back-end includes it after
// quasar_host.h when it builds with USE_HOST_API.
#ifndef QUASAR_DSL_H_INCLUDED
#define QUASAR_DSL_H_INCLUDED

#include "quasar_host.h"
#include <tuple>

namespace quasar
{
	// A named parameter (name = value) as an argument of a function call: f(x, NamedParam(_T("a"), 2)).
	class NamedParam : public QValue
	{
	public:
		NamedParam(const qchar* name, const QValue& value);
	};

	// The command line of a generated program: main's arguments, numbers as scalars and other
	// arguments as strings (as Quasar.exe passes them).
	class CommandLine
	{
	public:
		// Keeps the program's arguments (argv[0] is the program itself).
		static void Init(int argc, char** argv);
		// The argument at position i (after the program name), or a void value.
		static QValue GetArgument(int i);
		// The first sizeof...(T) arguments as a tuple, for std::tie(a, b) = GetArguments<QValue,
		// QValue>(numRequired, hasVarArgs); fewer than numRequired arguments is an error.
		template<class... T> static std::tuple<T...> GetArguments(int numRequired, bool hasVarArgs)
		{
			(void)hasVarArgs;
			CheckCount(numRequired);
			int i = 0;
			// the elements of a braced list are evaluated from left to right
			return std::tuple<T...>{ T(GetArgument(i++))... };
		}

	private:
		static void CheckCount(int numRequired);
	};

	// Defines a reduction at run time: the expressions matching pattern are replaced by action
	// (a function value), if the where clause (a function value giving a scalar) holds.
	void Reduction(const qchar* pattern, const QValue& action, const QValue& whereClause = QValue());

	// A built-in function of the runtime, called by its name: coreLib->print(a, b).
	class BuiltinFunction
	{
	public:
		BuiltinFunction(IQuasarHost* host, const qchar* name) : host(host), name(name) {}
		template<class... A> QValue operator()(const A&... args) const
		{
			return host->FunctionCall(name, { QValue(args)... }, 1)[0];
		}

	private:
		IQuasarHost* host;
		const qchar* name;
	};

	// The built-in functions that the generated code calls as coreLib->name(...): print, error,
	// pow (x^y) and the built-ins of the kernel generator that the runtime has, when the
	// arguments are scalars or small vectors (names that are C++ keywords are left out).
#define QUASAR_CORELIB_FUNCTIONS(F) \
	F(print) F(error) F(pow) F(zeros) F(ones) F(czeros) F(sum) F(prod) F(mean) F(dotprod) F(min) F(max) \
	F(numel) F(ndims) F(reshape) F(copy) F(ind2pos) F(abs) F(sign) F(floor) F(ceil) F(round) F(frac) F(mod) \
	F(clamp) F(saturate) F(periodize) F(mirror_ext) F(sqrt) F(rsqrt) F(exp) F(exp2) F(log) F(log2) F(log10) \
	F(sin) F(cos) F(tan) F(asin) F(acos) F(atan) F(atan2) F(sinh) F(cosh) F(tanh) F(asinh) F(acosh) F(atanh) \
	F(erf) F(erfc) F(lgamma) F(isnan) F(isinf) F(isfinite) F(complex) F(real) F(imag) F(conj) F(angle) \
	F(shl) F(shr) F(div_approx) F(rcp_rn) F(rcp_ru) F(rcp_rz)

	// The core library as the generated code calls it (coreLib->...): its built-in functions,
	// each calling the runtime's function of its name, and types.
	class CoreLib
	{
	public:
		explicit CoreLib(IQuasarHost* host);
#define QUASAR_CORELIB_MEMBER(name) BuiltinFunction name;
		QUASAR_CORELIB_FUNCTIONS(QUASAR_CORELIB_MEMBER)
#undef QUASAR_CORELIB_MEMBER
		Type scalar;
	};

	// The runtime control of the engine ($rt in Quasar): code attributes call its methods, e.g.
	// runtimeCtl->InvokeMethod(_T("sched"), NamedParam(_T("mode"), _T("cpu"))). A method that
	// the engine does not know does nothing.
	class IRuntimeControl
	{
	public:
		explicit IRuntimeControl(IQuasarHost* host);
		template<class... A> QValue InvokeMethod(const qchar* methodName, const A&... args)
		{
			return Invoke(methodName, { QValue(args)... });
		}

	private:
		QValue Invoke(const qchar* methodName, std::initializer_list<QValue> args);
		IQuasarHost* host;
		QValue runtimeObject;
	};

	// The flags of a class type (the runtime's CreateTypeFlags).
	enum TypeFlags { TYPEFLAGS_NONE = 0, TYPEFLAGS_MUTABLE_CLASS = 0, TYPEFLAGS_IMMUTABLE_CLASS = 1, TYPEFLAGS_DYNAMIC_CLASS = 2 };

	// Builds a class type of a module: its fields in order, then CreateType.
	class TypeBuilder
	{
	public:
		TypeBuilder(const qchar* moduleName, const qchar* typeName, TypeFlags flags);
		void AddField(const qchar* fieldName, const Type& fieldType);
		// The finished type (the runtime lays out its fields).
		Type CreateType();

	private:
		Type type;
	};

	namespace bindings
	{
		Function LoadKernelEntry(const QValue& closure, const qchar* moduleName, const qchar* declaration, const qchar* symbolName,
			long long functionFlags, int platformTargets, LoadFunctionParams& params, void* entry);

		// A kernel of the program (its Quasar declaration) with its CPU entry point fn, which the
		// runtime calls from parallel_do: fn must be an exported symbol of the program (linked
		// with -rdynamic) or of a library. Without CPU code (fn null) the kernel is symbolName in
		// the module moduleName that was registered.
		template<class F> Function LoadKernelFunction(const QValue& closure, const qchar* moduleName, const qchar* declaration, const qchar* symbolName,
			long long functionFlags, int platformTargets, LoadFunctionParams& params, F* fn)
		{
			return LoadKernelEntry(closure, moduleName, declaration, symbolName, functionFlags, platformTargets, params, (void*)fn);
		}
	}
}

// Reflection of the classes of a module: the data type and the Quasar name of a struct T of
// namespace ns, found by argument-dependent lookup: DataTypeOf((T*)nullptr), TypeNameOf(...).
#define DECLARE_STRUCT_TYPE_NS(ns, T) quasar::DataTypes DataTypeOf(const T*); const quasar::qchar* TypeNameOf(const T*)
#define IMPLEMENT_TYPE_NS(ns, dataType, T, name) \
	quasar::DataTypes ns::DataTypeOf(const ns::T*) { return quasar::dataType; } \
	const quasar::qchar* ns::TypeNameOf(const ns::T*) { return name; }

#endif
