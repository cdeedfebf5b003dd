/*
 * The memory functions of the LLVM CPU runtime for kernels compiled without dynamic kernel memory:
 * embedded as quasar_llvm_nodynmem_x86_64.bc. Such a kernel has nothing to allocate, so an
 * allocation reports DynMemOutOfMemory in the module's _error record (read by the CPU engine after
 * the launch) and gives a null pointer; there is then nothing to free or count.
 */

/* the module's error record (LLVMKernelFunctionGen: _ERRORARGS) */
extern struct { void *info; int line; int code; } _error;

enum { DynMemOutOfMemory = 8 };

void *pm_alloc(int size)
{
	_error.code = DynMemOutOfMemory;
	return 0;
}

void pm_free(void *p) { (void)p; }
void pm_addref(void *p) { (void)p; }
void pm_release(void *p) { (void)p; }
