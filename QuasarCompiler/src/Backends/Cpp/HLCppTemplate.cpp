// C++ source of a Quasar module, filled in by HLCppBackend.EmitGlueCode (see TemplateEngine for the
// ${...} syntax): insert_content writes the module (global variables, functions, run and cleanup),
// insert_main the entry point of a native program, which starts the runtime through the host API.
@function [] = insert_content(computation_target, module_name, module_file_name, decorated_module_name)
// ${module_file_name}.cpp: the Quasar module ${module_name}, written by the HLC++ back-end.
${if(use_pch)}
#include "${pch_filename}"
${endif}
#include "${module_file_name}.h"

${INSERT_GLOBALTYPEIMPL}
namespace quasar_impl
{
namespace ${decorated_module_name}
{
// The host, the core library and the runtime control that ${decorated_module_name}_run was given.
static IQuasarHost* host;
static CoreLib* coreLib;
static IRuntimeControl* runtimeCtl;

${INSERT_GLOBALVARDECL}
${INSERT_GLOBALFUNCTIONDECL}

void ${decorated_module_name}_run(IQuasarHost* host_, CoreLib* coreLib_, IRuntimeControl* runtimeCtl_)
{
	host = host_;
	coreLib = coreLib_;
	runtimeCtl = runtimeCtl_;
	${INSERT_MODULEIMPORTS}
	${INSERT_STATEMENTS}
	${INSERT_GLOBALVAREXPORTS}
}

void ${decorated_module_name}_cleanup(IQuasarHost* host)
{
	${INSERT_GLOBALVARCLEANUP}
	${INSERT_USINGS_CLEANUP(host)}
}
}
}
@end
@function [] = insert_main(computation_target, module_name, decorated_module_name)

namespace quasar_impl
{
namespace ${decorated_module_name}
{
// Calls the main function of the program with the command line arguments.
static void ${decorated_module_name}_main()
{
	${INSERT_MAINCALL}
}
}
}

int main(int argc, char* argv[])
{
	using namespace quasar;
	try
	{
		CommandLine::Init(argc, argv);
#if defined(DBL_SCALAR)
		IQuasarHost* host = IQuasarHost::Create(_T("${computation_target}"), SCALAR_DOUBLE);
#else
		IQuasarHost* host = IQuasarHost::Create(_T("${computation_target}"), SCALAR_SINGLE);
#endif
		// The kernels of the program are exported by the program itself, where LoadFunction finds them.
		host->RegisterModule(RM_CALLING_MODULE, _T("${module_name}"), nullptr, RMF_NONE);
		CoreLib coreLib(host);
		IRuntimeControl runtimeCtl(host);
		quasar_impl::${decorated_module_name}::${decorated_module_name}_run(host, &coreLib, &runtimeCtl);
		quasar_impl::${decorated_module_name}::${decorated_module_name}_main();
		host->Synchronize();
		quasar_impl::${decorated_module_name}::${decorated_module_name}_cleanup(host);
		delete host;
		return 0;
	}
	catch (const quasar::exception& e)
	{
		std::fprintf(stderr, "%s\n", e.what());
		return 1;
	}
}
@end
