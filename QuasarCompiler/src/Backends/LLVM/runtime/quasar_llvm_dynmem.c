/*
 * Dynamic kernel memory of the LLVM CPU back-end, linked into kernels that allocate
 * (zeros, copy, seq, matrix products ... in a kernel): embedded as quasar_llvm_dynmem_x86_64.bc.
 * A block is taken from the C heap with a reference count in front of it; the last release frees it.
 */
#include <stdlib.h>

#define HEADER 16 /* keeps the data 16-byte aligned */

void *pm_alloc(int size)
{
	char *p = malloc(HEADER + (size > 0 ? size : 0));
	if (!p)
		return 0;
	*(long *)p = 1;
	return p + HEADER;
}

void pm_free(void *p)
{
	if (p)
		free((char *)p - HEADER);
}

void pm_addref(void *p)
{
	if (p)
		__atomic_add_fetch((long *)((char *)p - HEADER), 1, __ATOMIC_SEQ_CST);
}

void pm_release(void *p)
{
	if (p && __atomic_sub_fetch((long *)((char *)p - HEADER), 1, __ATOMIC_SEQ_CST) == 0)
		pm_free(p);
}
