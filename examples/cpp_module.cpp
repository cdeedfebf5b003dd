// A C/C++ source module: `import "cpp_module.cpp"` builds it with the CPU back-end's script and
// makes its exported functions callable from Quasar.
#include "quasar.h"
using namespace quasar;

// A device function: the first argument (the closure) is not a Quasar argument.
extern "C" EXPORT __device__ scalar cube3(void* closure, scalar x)
{
	return x * x * x;
}

// A kernel for parallel_do: x[pos] = a * x[pos] + pos at every position.
extern "C" EXPORT void scale_kernel(void* closure, Vector x, scalar a, int3 _gridDim, int3 _blockDim, int _nThreads)
{
	int n = _gridDim.x * _blockDim.x;
	#pragma omp parallel for num_threads(_nThreads) if (_nThreads > 1)
	for (int pos = 0; pos < n; pos++)
		x.data[pos] = a * x.data[pos] + pos;
}
