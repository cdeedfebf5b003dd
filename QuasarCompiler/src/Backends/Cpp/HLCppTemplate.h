// C++ header of a Quasar module, filled in by HLCppBackend.EmitGlueCode (see TemplateEngine for the
// ${...} syntax): the classes, functions and global variables of the module, in the namespace
// quasar_impl::<module>, over the kernel header quasar.h and the native host API quasar_host.h.
@function [] = insert_content(module_name, module_file_name, decorated_module_name)
// ${module_file_name}.h: the Quasar module ${module_name}, written by the HLC++ back-end.
#pragma once
#include <cstdio>
#include <functional>
#include <tuple>
#include "quasar.h"
#include "quasar_ncube.h"
#include "quasar_host.h"
#include "quasar_dsl.h"
${INSERT_IMPORTS}

namespace quasar_impl
{
namespace ${decorated_module_name}
{
using namespace quasar;
${INSERT_USINGS}
${INSERT_GLOBALTYPEFORWARDDECL}
${INSERT_GLOBALTYPEDECL}
${INSERT_GLOBALFUNCTIONFORWARDDECL}
${INSERT_GLOBALVARFORWARDDECL}
// Runs the statements of the module; cleans up its global variables and imported modules.
void ${decorated_module_name}_run(IQuasarHost* host, CoreLib* coreLib, IRuntimeControl* runtimeCtl);
void ${decorated_module_name}_cleanup(IQuasarHost* host);
}
}
@end
