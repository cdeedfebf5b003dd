// quasar_dsl.cpp - the helpers of quasar_dsl.h.
#include "quasar_dsl.h"
#include <cstdlib>
#include <cstring>
#include <vector>
#include <dlfcn.h>

namespace quasar
{
	NamedParam::NamedParam(const qchar* name, const QValue& value)
		: QValue(FromHandle(TYPE_NAMEDPARAM, IQuasarHost::GetInstance()->Context().createNamedParam(name, &value.raw())))
	{
	}

	static std::vector<std::string> arguments;

	void CommandLine::Init(int argc, char** argv)
	{
		arguments.assign(argv + (argc > 0 ? 1 : 0), argv + argc);
	}

	QValue CommandLine::GetArgument(int i)
	{
		if (i < 0 || i >= (int)arguments.size())
			return QValue();
		const char* text = arguments[i].c_str();
		char* end = nullptr;
		double d = std::strtod(text, &end);
		if (*text != '\0' && *end == '\0')
			return QValue(d);
		return QValue(from_utf8(text).c_str());
	}

	void CommandLine::CheckCount(int numRequired)
	{
		if ((int)arguments.size() < numRequired)
			throw exception("main expects " + std::to_string(numRequired) + " arguments, the command line has " + std::to_string(arguments.size()));
	}

	void Reduction(const qchar* pattern, const QValue& action, const QValue& whereClause)
	{
		IQuasarHost::GetInstance()->AddReduction(pattern, action, whereClause);
	}

#define QUASAR_CORELIB_INIT(name) name(host, _T(#name)),
	CoreLib::CoreLib(IQuasarHost* host)
		: QUASAR_CORELIB_FUNCTIONS(QUASAR_CORELIB_INIT) scalar(_T("scalar"))
	{
	}
#undef QUASAR_CORELIB_INIT

	// The runtime control is the global variable $rt of the runtime.
	IRuntimeControl::IRuntimeControl(IQuasarHost* host) : host(host)
	{
		qvalue_t v;
		std::memset(&v, 0, sizeof(v));
		if (!host->Context().readVariable(_T("$rt"), &v))
			host->ThrowLastError("IRuntimeControl");
		runtimeObject = QValue(v);
	}

	QValue IRuntimeControl::Invoke(const qchar* methodName, std::initializer_list<QValue> args)
	{
		std::vector<qvalue_t> in;
		for (const QValue& a : args) in.push_back(a.raw());
		qvalue_t out;
		std::memset(&out, 0, sizeof(out));
		if (!host->Context().methodCallDirect(methodName, runtimeObject.handle(), runtimeObject.type(), in.data(), (int)in.size(), &out, 1))
			host->ThrowLastError(("IRuntimeControl::InvokeMethod(" + to_utf8(methodName) + ")").c_str());
		return QValue(out);
	}

	TypeBuilder::TypeBuilder(const qchar* moduleName, const qchar* typeName, TypeFlags flags)
		: type(QValue::FromHandle(TYPE_TYPEINFO, IQuasarHost::GetInstance()->Context().createType(moduleName, typeName, flags)))
	{
		if (type.handle() == nullptr)
			IQuasarHost::GetInstance()->ThrowLastError("TypeBuilder");
	}

	void TypeBuilder::AddField(const qchar* fieldName, const Type& fieldType)
	{
		if (!IQuasarHost::GetInstance()->Context().addField(type.handle(), fieldName, fieldType.handle()))
			IQuasarHost::GetInstance()->ThrowLastError(("TypeBuilder::AddField(" + to_utf8(fieldName) + ")").c_str());
	}

	Type TypeBuilder::CreateType()
	{
		if (!IQuasarHost::GetInstance()->Context().finalizeType(type.handle()))
			IQuasarHost::GetInstance()->ThrowLastError("TypeBuilder::CreateType");
		return type;
	}

	// The runtime finds a kernel by name in a registered module: the symbol at the entry point,
	// in the program (the calling module, whose exported symbols are global) or in the library
	// that holds it.
	Function bindings::LoadKernelEntry(const QValue& closure, const qchar* moduleName, const qchar* declaration, const qchar* symbolName,
		long long functionFlags, int platformTargets, LoadFunctionParams& params, void* entry)
	{
		IQuasarHost* host = IQuasarHost::GetInstance();
		if (entry == nullptr)
			return host->LoadFunction(closure, moduleName, declaration, symbolName, functionFlags, platformTargets, params);
		Dl_info info;
		if (dladdr(entry, &info) == 0 || info.dli_sname == nullptr || info.dli_saddr != entry)
			throw exception("LoadKernelFunction: the entry point of " + to_utf8(declaration) + " is not an exported symbol (link with -rdynamic)");
		bool inProgram = dlsym(RTLD_DEFAULT, info.dli_sname) == entry;
		host->RegisterModule(inProgram ? RM_CALLING_MODULE : RM_CPU_MODULE, moduleName, inProgram ? nullptr : from_utf8(info.dli_fname).c_str(), RMF_NONE);
		return host->LoadFunction(closure, moduleName, declaration, from_utf8(info.dli_sname).c_str(), functionFlags, platformTargets, params);
	}
}
