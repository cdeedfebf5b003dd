// quasar_host.cpp - the classes of quasar_host.h over the runtime's function table. Linked into
// every native module built with USE_HOST_API (CppExtCompilerInterface) and into programs that
// host the runtime. Starting the runtime (IQuasarHost::Create) embeds Mono: it is compiled in
// when Mono's headers are on the include path (`pkg-config --cflags --libs mono-2`).
#include "quasar_host.h"
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <fcntl.h>
#include <sys/file.h>
#include <unistd.h>

#if defined(__has_include)
#if __has_include(<mono/jit/jit.h>)
#define QUASAR_EMBED_MONO
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/mono-config.h>
#include <mono/metadata/object.h>
#endif
#endif

namespace quasar
{
	static IQuasarHost* instance = nullptr;

	std::string to_utf8(const string_t& s)
	{
		std::string r(quasar_wcs_to_utf8(s.c_str(), nullptr, 0), '\0');
		quasar_wcs_to_utf8(s.c_str(), &r[0], r.size() + 1);
		return r;
	}

	string_t from_utf8(const char* s)
	{
		string_t r(quasar_utf8_to_wcs(s, nullptr, 0), L'\0');
		quasar_utf8_to_wcs(s, &r[0], r.size() + 1);
		return r;
	}

	static bool HasHandle(int dataType)
	{
		return dataType != TYPE_VOID && dataType != TYPE_SCALAR && dataType != TYPE_COMPLEXSCALAR && dataType != TYPE_INT && dataType != 0;
	}

	static bool DoublePrecision()
	{
		return instance != nullptr && instance->GetScalarType() == SCALAR_DOUBLE;
	}

	//------------------------------------------------------------------ QValue
	const QValue QValue::TypedNullptr = QValue::FromHandle(TYPE_TYPEDOBJECT, nullptr);
	const QValue QValue::UntypedNullptr = QValue::FromHandle(TYPE_UNTYPEDOBJECT, nullptr);

	QValue::QValue() { std::memset(&value, 0, sizeof(value)); }

	QValue::QValue(double v)
	{
		std::memset(&value, 0, sizeof(value));
		value.dataType = TYPE_SCALAR;
		if (DoublePrecision()) value.dblVal = v; else value.fltVal = (float)v;
	}

	QValue::QValue(int v)
	{
		std::memset(&value, 0, sizeof(value));
		value.dataType = TYPE_INT;
		value.intVal = v;
	}

	QValue::QValue(const qchar* text) : QValue(IQuasarHost::GetInstance()->CreateString(text)) {}

	QValue::QValue(const qvalue_t& v) : value(v)
	{
		if (HasHandle(value.dataType) && value.privateObj != nullptr)
			instance->Context().addRef(value.privateObj);
	}

	QValue::QValue(const QValue& other) : QValue(other.value) {}

	QValue& QValue::operator=(const QValue& other)
	{
		if (this != &other)
		{
			QValue copy(other);
			std::swap(value, copy.value);
		}
		return *this;
	}

	// Every QValue that holds an object adds a reference to it and gives it back when destroyed.
	// The runtime keeps the handle it gave out (its handle table holds the first reference, which
	// a release would take from the object itself).
	QValue::~QValue()
	{
		if (HasHandle(value.dataType) && value.privateObj != nullptr && instance != nullptr)
			instance->Context().release(value.privateObj);
	}

	QValue QValue::FromHandle(DataTypes dataType, void* handle)
	{
		qvalue_t v;
		std::memset(&v, 0, sizeof(v));
		v.dataType = dataType;
		v.privateObj = handle;
		return QValue(v);
	}

	double QValue::ToDouble() const
	{
		switch (value.dataType)
		{
			case TYPE_SCALAR: return DoublePrecision() ? value.dblVal : value.fltVal;
			case TYPE_INT: return value.intVal;
			default: throw exception("QValue: the value is not a number");
		}
	}

	QValue QValue::GetField(const qchar* fieldName) const
	{
		qvalue_t v;
		std::memset(&v, 0, sizeof(v));
		if (!instance->Context().getField(value.privateObj, fieldName, &v))
			throw exception("QValue::GetField: no field " + to_utf8(fieldName));
		return QValue(v);
	}

	void QValue::SetField(const qchar* fieldName, const QValue& fieldValue) const
	{
		if (!instance->Context().setField(value.privateObj, fieldName, &fieldValue.value))
			throw exception("QValue::SetField: cannot set field " + to_utf8(fieldName));
	}

	QValue QValue::CreateObject(const QValue& classType)
	{
		return IQuasarHost::GetInstance()->CreateTypedObject(classType);
	}

	void QValue::WriteHostVariable(IQuasarHost* host, const qchar* name, const QValue& value)
	{
		host->WriteVariable(name, value);
	}

	//------------------------------------------------------------------ operations of the engine
	// The engine's operations take their operands from its evaluation stack and leave their result
	// there: operation(engine) runs between pushing the operands and popping the result.
	template<class F> static QValue Evaluate(const char* name, std::initializer_list<QValue> operands, F operation)
	{
		IQuasarHost* host = IQuasarHost::GetInstance();
		const QuasarContext& ctx = host->Context();
		void* engine = ctx.getComputationEngine(nullptr);
		void* stack = ctx.computationEngine_GetEvaluationStack(engine, nullptr);
		std::vector<qvalue_t> in;
		for (const QValue& a : operands) in.push_back(a.raw());
		qvalue_t out;
		std::memset(&out, 0, sizeof(out));
		if (!ctx.stack_PushMultiple(stack, in.data(), (int)in.size()) || !operation(ctx, engine) || !ctx.stack_PopMultiple(stack, &out, 1))
			host->ThrowLastError(name);
		return QValue(out);
	}

	QValue QValue::CreateMatrix(std::initializer_list<QValue> elements)
	{
		int n = (int)elements.size();
		return Evaluate("CreateMatrix", elements, [n](const QuasarContext& ctx, void* engine) { return ctx.computationEngine_ConstructMatrix(engine, n, 0); });
	}

	QValue QValue::CreateCellMatrix(std::initializer_list<QValue> elements)
	{
		int n = (int)elements.size();
		return Evaluate("CreateCellMatrix", elements, [n](const QuasarContext& ctx, void* engine) { return ctx.computationEngine_ConstructCellMatrix(engine, n, 0); });
	}

	// The index is on the stack, the value is an argument (BoundaryAccessMode Default: an index
	// outside is an error).
	QValue QValue::GetAt(int i) const
	{
		const qvalue_t* x = &value;
		return Evaluate("GetAt", { QValue(i) }, [x](const QuasarContext& ctx, void* engine) { return ctx.computationEngine_ArrayGetAt(engine, x, 1, 0); });
	}

	QValue QValue::GetAt(std::initializer_list<QValue> indices) const
	{
		const qvalue_t* x = &value;
		int n = (int)indices.size();
		return Evaluate("GetAt", indices, [x, n](const QuasarContext& ctx, void* engine) { return ctx.computationEngine_ArrayGetAt(engine, x, n, 0); });
	}

	void QValue::SetAt(const std::vector<QValue>& indices, const QValue& v) const
	{
		IQuasarHost* host = IQuasarHost::GetInstance();
		const QuasarContext& ctx = host->Context();
		void* engine = ctx.getComputationEngine(nullptr);
		std::vector<qvalue_t> in;
		for (const QValue& a : indices) in.push_back(a.raw());
		in.push_back(v.raw());
		if (!ctx.stack_PushMultiple(ctx.computationEngine_GetEvaluationStack(engine, nullptr), in.data(), (int)in.size()) ||
			!ctx.computationEngine_ArraySetAt(engine, &value, (int)indices.size(), 0))
			host->ThrowLastError("SetAt");
	}

	// The runtime's OperatorTypes.
	enum Operators { OP_ADD = 0, OP_SUB = 1, OP_MULTIPLY = 2, OP_DIVIDE = 3, OP_LESS = 14, OP_LESSOREQ = 15, OP_GREATER = 16, OP_GREATEROREQ = 17, OP_EQUAL = 18, OP_NOTEQUAL = 19, OP_DOTDOT = 23, OP_DOTDOTDOT = 24 };

	static QValue Operation(Operators op, const QValue& a, const QValue& b)
	{
		return Evaluate("operator", { a, b }, [op](const QuasarContext& ctx, void* engine) { return ctx.computationEngine_Process(engine, op); });
	}

	QValue operator+(const QValue& a, const QValue& b) { return Operation(OP_ADD, a, b); }
	QValue operator-(const QValue& a, const QValue& b) { return Operation(OP_SUB, a, b); }
	QValue operator*(const QValue& a, const QValue& b) { return Operation(OP_MULTIPLY, a, b); }
	QValue operator/(const QValue& a, const QValue& b) { return Operation(OP_DIVIDE, a, b); }
	QValue operator<(const QValue& a, const QValue& b) { return Operation(OP_LESS, a, b); }
	QValue operator<=(const QValue& a, const QValue& b) { return Operation(OP_LESSOREQ, a, b); }
	QValue operator>(const QValue& a, const QValue& b) { return Operation(OP_GREATER, a, b); }
	QValue operator>=(const QValue& a, const QValue& b) { return Operation(OP_GREATEROREQ, a, b); }
	QValue operator==(const QValue& a, const QValue& b) { return Operation(OP_EQUAL, a, b); }
	QValue operator!=(const QValue& a, const QValue& b) { return Operation(OP_NOTEQUAL, a, b); }

	// The engine pops a, then the step (a..step..b only), then b.
	Range::Range(const QValue& a, const QValue& b) : QValue(Operation(OP_DOTDOT, a, b)) {}
	Range::Range(const QValue& a, const QValue& b, const QValue& step)
		: QValue(Evaluate("Range", { a, step, b }, [](const QuasarContext& ctx, void* engine) { return ctx.computationEngine_Process(engine, OP_DOTDOTDOT); })) {}

	//------------------------------------------------------------------ Type, Function
	Type::Type(const qchar* typeName)
		: QValue(FromHandle(TYPE_TYPEINFO, IQuasarHost::GetInstance()->Context().parseType(typeName)))
	{
		if (handle() == nullptr)
			IQuasarHost::GetInstance()->ThrowLastError("Type");
	}

	static std::vector<QValue> TakeResults(const std::vector<qvalue_t>& out)
	{
		return std::vector<QValue>(out.begin(), out.end());
	}

	std::vector<QValue> Function::Call(std::initializer_list<QValue> args, int numOut) const
	{
		std::vector<qvalue_t> in;
		for (const QValue& a : args) in.push_back(a.raw());
		std::vector<qvalue_t> out(numOut < 1 ? 1 : numOut);
		std::memset(out.data(), 0, out.size() * sizeof(qvalue_t));
		IQuasarHost* host = IQuasarHost::GetInstance();
		if (!host->Context().functionCallIndirect(handle(), in.data(), (int)in.size(), out.data(), (int)out.size()))
			host->ThrowLastError("Function call");
		return TakeResults(out);
	}

	//------------------------------------------------------------------ IQuasarHost
	IQuasarHost::IQuasarHost(const QuasarContext& ctx, bool created) : context(ctx), created(created)
	{
		instance = this;
	}

	IQuasarHost::~IQuasarHost()
	{
		if (created)
			context.close();
		if (instance == this)
			instance = nullptr;
	}

	IQuasarHost* IQuasarHost::GetInstance()
	{
		if (instance == nullptr)
			throw exception("Quasar host API: no host (IQuasarHost::Connect or IQuasarHost::Create first)");
		return instance;
	}

	IQuasarHost* IQuasarHost::Connect(LPCVOID hostprivParams, LPCVOID moduleDetails, int flags)
	{
		(void)moduleDetails; (void)flags;
		return new IQuasarHost(*(const QuasarContext*)hostprivParams, false);
	}

	void IQuasarHost::ThrowLastError(const char* function)
	{
		qchar *source = nullptr, *message = nullptr, *stackTrace = nullptr;
		int sourceLen = 0, messageLen = 0, stackTraceLen = 0;
		std::string text = std::string(function) + " failed";
		if (context.getLastError(&source, &sourceLen, &message, &messageLen, &stackTrace, &stackTraceLen) && message != nullptr)
			text += ": " + to_utf8(message);
		for (qchar* s : { source, message, stackTrace })
			if (s != nullptr) context.freeString(s);
		throw exception(text);
	}

	static void ThrowModuleError(const char* function, const qchar* fileName, qchar* errorMsg, const QuasarContext& context)
	{
		std::string text = std::string(function) + "(" + to_utf8(fileName) + ") failed";
		if (errorMsg != nullptr)
		{
			text += ": " + to_utf8(errorMsg);
			context.freeString(errorMsg);
		}
		throw exception(text);
	}

	void IQuasarHost::LoadSourceModule(const qchar* fileName)
	{
		qchar* errorMsg = nullptr;
		if (!context.loadSourceModule(fileName, &errorMsg, nullptr))
			ThrowModuleError("LoadSourceModule", fileName, errorMsg, context);
	}

	void IQuasarHost::LoadBinaryModule(const qchar* fileName, void* reserved)
	{
		qchar* errorMsg = nullptr;
		if (!context.loadBinaryModule(fileName, &errorMsg, reserved))
			ThrowModuleError("LoadBinaryModule", fileName, errorMsg, context);
	}

	void IQuasarHost::RegisterModule(RegisterModuleOptions options, const qchar* moduleName, const qchar* fileName, RegisterModuleFlags flags)
	{
		if (!context.registerModule(options, moduleName, fileName, flags))
			ThrowLastError("RegisterModule");
	}

	bool IQuasarHost::FunctionExists(const qchar* functionName)
	{
		return context.functionExists(functionName) != 0;
	}

	std::vector<QValue> IQuasarHost::FunctionCall(const qchar* functionName, std::initializer_list<QValue> args, int numOut)
	{
		std::vector<qvalue_t> in;
		for (const QValue& a : args) in.push_back(a.raw());
		std::vector<qvalue_t> out(numOut < 1 ? 1 : numOut);
		std::memset(out.data(), 0, out.size() * sizeof(qvalue_t));
		if (!context.functionCall(functionName, in.data(), (int)in.size(), out.data(), (int)out.size()))
			ThrowLastError(("FunctionCall(" + to_utf8(functionName) + ")").c_str());
		return TakeResults(out);
	}

	Function IQuasarHost::LoadFunction(const QValue& closureArgs, const qchar* moduleName, const qchar* functionDeclaration, const qchar* symbolName,
		long long functionFlags, int platformTargets, LoadFunctionParams& params)
	{
		qvalue_t v;
		std::memset(&v, 0, sizeof(v));
		if (!context.loadFunction(&v, closureArgs.handle(), moduleName, functionDeclaration, symbolName, (int)functionFlags, platformTargets, &params))
			ThrowLastError("LoadFunction");
		return Function(QValue(v));
	}

	void IQuasarHost::WriteVariable(const qchar* varName, const QValue& value)
	{
		if (!context.writeVariable(varName, &value.raw()))
			ThrowLastError("WriteVariable");
	}

	QValue IQuasarHost::CreateString(const qchar* text)
	{
		return QValue::FromHandle(TYPE_STRING, context.createString(text, (int)std::wcslen(text)));
	}

	QValue IQuasarHost::CreateLambda(const Type& functionType, void* closure, LambdaFunction fn)
	{
		void* h = context.createLambda(functionType.handle(), closure, fn);
		if (h == nullptr)
			ThrowLastError("CreateLambda");
		return QValue::FromHandle(TYPE_LAMBDAEXPR, h);
	}

	QValue IQuasarHost::CreateTypedObject(const QValue& classType)
	{
		void* h = context.createObject(classType.handle());
		if (h == nullptr)
			ThrowLastError("CreateTypedObject");
		return QValue::FromHandle(TYPE_TYPEDOBJECT, h);
	}

	QValue IQuasarHost::CreateNDMatrix(const qchar* elemType, DataTypes dataType, std::initializer_list<int> dims)
	{
		Type t(elemType);
		std::vector<int> d(dims);
		void* h = context.createNDMatrix(t.handle(), d.data(), (int)d.size());
		if (h == nullptr)
			ThrowLastError("CreateNDMatrix");
		return QValue::FromHandle(dataType, h);
	}

	void IQuasarHost::Synchronize()
	{
		void* engine = context.getComputationEngine(nullptr);
		if (!context.computationEngine_Synchronize(engine, 0))
			ThrowLastError("Synchronize");
	}

	void IQuasarHost::AddReduction(const qchar* searchExpression, const QValue& action, const QValue& whereClause)
	{
		void* rre = context.computationEngine_GetRuntimeReductionEngine(context.getComputationEngine(nullptr));
		if (!context.runtimeReductionEngine_Add(rre, searchExpression, action.handle(), whereClause.handle(), 0))
			ThrowLastError("Reduction");
	}

	//------------------------------------------------------------------ starting the runtime
	// The runtime reads the context from the file /tmp/quasar_init (NativeInterface.
	// AccessSharedMemory), starts the host for its device and scalar type, and writes the context
	// back with the function table filled in. The file is one for the machine: a program holds a
	// lock on it from writing its context to reading it back, so that programs that start at the
	// same moment take turns.
	struct SharedFile
	{
		int fd;
		~SharedFile() { if (fd >= 0) close(fd); }	// closing releases the lock
	};

	IQuasarHost* IQuasarHost::Create(const qchar* deviceName, ScalarTypes scalarType)
	{
#if defined(QUASAR_EMBED_MONO)
		const char* quasarPath = std::getenv("QUASAR_PATH");
		if (quasarPath == nullptr || *quasarPath == '\0')
			throw exception("IQuasarHost::Create: set QUASAR_PATH to the Quasar bin folder (the one with Quasar.exe)");
		std::string dir(quasarPath);
		dir = dir.substr(0, dir.find(':'));
		std::string exe = dir + "/Quasar.exe";

		QuasarContext ctx;
		std::memset(&ctx, 0, sizeof(ctx));
		std::wcsncpy((qchar*)ctx.deviceName, deviceName, sizeof(ctx.deviceName) / sizeof(qchar) - 1);
		ctx.scalarType = scalarType;
		ctx.structSize = sizeof(ctx);
		const char* sharedFile = "/tmp/quasar_init";
		SharedFile f{ open(sharedFile, O_RDWR | O_CREAT, 0666) };
		if (f.fd < 0 || flock(f.fd, LOCK_EX) != 0 || pwrite(f.fd, &ctx, sizeof(ctx), 0) != (ssize_t)sizeof(ctx))
			throw exception(std::string("IQuasarHost::Create: cannot write ") + sharedFile);

		MonoDomain* domain = mono_get_root_domain();
		if (domain == nullptr)
		{
			mono_config_parse(nullptr);
			domain = mono_jit_init_version("Quasar", "v4.0.30319");
			// The assemblies next to Quasar.exe are found from its folder.
			mono_domain_set_config(domain, (dir + "/").c_str(), (exe + ".config").c_str());
			// The command line reads as `mono Quasar.exe` (GTK# takes the program name from it).
			static std::string programName = exe;
			static char* argv[] = { &programName[0], nullptr };
			mono_runtime_set_main_args(1, argv);
		}
		MonoAssembly* assembly = mono_domain_assembly_open(domain, exe.c_str());
		if (assembly == nullptr)
			throw exception("IQuasarHost::Create: cannot load " + exe);
		MonoClass* cls = mono_class_from_name(mono_assembly_get_image(assembly), "Quasar", "NativeInterfaceExt");
		MonoMethod* initHost = cls == nullptr ? nullptr : mono_class_get_method_from_name(cls, "InitHost", 1);
		if (initHost == nullptr)
			throw exception("IQuasarHost::Create: Quasar.NativeInterfaceExt.InitHost not found in " + exe);
		void* args[1] = { mono_string_new(domain, "") };
		MonoObject* exc = nullptr;
		MonoObject* ret = mono_runtime_invoke(initHost, nullptr, args, &exc);
		if (exc != nullptr || ret == nullptr || *(int*)mono_object_unbox(ret) != 0)
			throw exception("IQuasarHost::Create: NativeInterfaceExt.InitHost failed");

		if (pread(f.fd, &ctx, sizeof(ctx), 0) != (ssize_t)sizeof(ctx))
			throw exception(std::string("IQuasarHost::Create: cannot read ") + sharedFile);
		string_t error((const qchar*)ctx.errorMsg);
		if (!error.empty() || ctx.functionCall == nullptr)
			throw exception("IQuasarHost::Create: " + to_utf8(error));
		return new IQuasarHost(ctx, true);
#else
		(void)deviceName; (void)scalarType;
		throw exception("IQuasarHost::Create: this program was built without Mono (pkg-config --cflags --libs mono-2)");
#endif
	}
}
