// quasar_dsl.h - helpers that generated host code (and hand-written modules) use over the host
// API of quasar_host.h: named parameters, the arguments of main, reductions. Part of the host
// API: the CPU back-end includes it after quasar_host.h when it builds with USE_HOST_API.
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
}

#endif
