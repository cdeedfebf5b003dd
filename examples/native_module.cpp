// A native module built from C++ on the host API:
//   g++ -std=c++17 -shared -fPIC -I bin/include native_module.cpp bin/include/quasar_host.cpp \
//       bin/include/quasar_dsl.cpp bin/include/char16_string.c -o native_module.so
// Quasar calls module_init when a program imports native_module.so; it defines triple(x) = 3 x.
#include "quasar_host.h"
using namespace quasar;

static IQuasarHost* host;

static void triple(void* closure, const qvalue_t* argsIn, int nArgsIn, qvalue_t* argsOut, int nArgsOut)
{
	argsOut[0] = QValue(3 * QValue(argsIn[0]).ToDouble()).raw();
}

extern "C" EXPORT void module_init(LPCVOID hostprivParams, LPCVOID moduleDetails, int flags)
{
	host = IQuasarHost::Connect(hostprivParams, moduleDetails, flags);
	host->WriteVariable(_T("triple"), host->CreateLambda(Type(_T("[scalar -> scalar]")), nullptr, triple));
}

extern "C" EXPORT void module_term()
{
	delete host;
	host = nullptr;
}
