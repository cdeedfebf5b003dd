// A C++ program that hosts the Quasar runtime: it loads a .q module (square.q unless another is
// named), checks that it defines square and calls square(7).
//   g++ -std=c++17 -I bin/include native_host.cpp bin/include/quasar_host.cpp bin/include/quasar_dsl.cpp \
//       bin/include/char16_string.c $(pkg-config --cflags --libs mono-2) -o native_host
//   QUASAR_PATH=bin ./native_host square.q
#include "quasar_host.h"
#include <cstdio>
using namespace quasar;

int main(int argc, char** argv)
{
	try
	{
		IQuasarHost* host = IQuasarHost::Create(_T("cpu"));
		host->LoadSourceModule(from_utf8(argc > 1 ? argv[1] : "square.q").c_str());
		if (!host->FunctionExists(_T("square")))
		{
			std::printf("the module defines no function square\n");
			return 1;
		}
		QValue y = host->FunctionCall(_T("square"), 7.0);
		std::printf("square(7) = %g\n", y.ToDouble());
		delete host;
	}
	catch (const quasar::exception& e)
	{
		std::printf("%s\n", e.what());
		return 1;
	}
	return 0;
}
