// quasar_dsl.cpp - the helpers of quasar_dsl.h.
#include "quasar_dsl.h"
#include <cstdlib>
#include <vector>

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
}
