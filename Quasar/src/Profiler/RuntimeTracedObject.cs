using Quasar.Computations;
using Quasar.Computations.CUDA;
using Quasar.Compiler;
using Quasar.Interpreter;
using Quasar.TypeSystem;

namespace Quasar.Profiler
{
}
