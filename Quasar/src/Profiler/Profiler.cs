using Quasar.Computations.CUDA;

namespace Quasar.Profiler
{ 
}
