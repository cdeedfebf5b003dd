// quasar.cl - OpenCL C run-time header for the kernels that the Quasar OpenCL back-end generates
// (OpenCLCodeGenerator, LLVMTarget.Generic_OpenCL). The generated source starts with
// #include "quasar.cl" and defines its own structs (vec, mat, ivecN ...); the OpenCL device
// (ClDevice, QuasarHyperionEngine) builds it with -I<CPP_INCLUDE_DIRS> and, in double precision, -DDBL_SCALAR.
// ClDevice sets the kernel arguments one by one: the closure pointer, then for a vec/mat/cube its
// data pointer followed by its dimensions, for a scalar its value and for a small vector (the
// size of a __prime kernel) its components.
#ifndef QUASAR_CL_INCLUDED
#define QUASAR_CL_INCLUDED

#if defined(DBL_SCALAR)
#pragma OPENCL EXTENSION cl_khr_fp64 : enable
typedef double scalar;
typedef long int_tt;
#else
typedef float scalar;
typedef int int_tt;
#endif

// the small helper functions that the generator writes itself (qcl_make_int2 ...)
#define INLINE static inline

//------------------------------------------------------------------ integers
// a^b for integers (the generator's ^ on int operands); b < 0 gives 0 unless |a| = 1
int powii(int a, int b)
{
	int r = 1;
	if (b < 0)
		return a == 1 ? 1 : a == -1 ? ((-b) & 1 ? -1 : 1) : 0;
	for (; b > 0; b >>= 1, a *= a)
		if (b & 1)
			r *= a;
	return r;
}

//------------------------------------------------------------------ complex scalars
// The generator writes struct complex_t (fields x, y) but leaves its definition to this header.
struct complex_t
{
	scalar x;
	scalar y;
};

struct complex_t make_complex(scalar x, scalar y)
{
	struct complex_t c;
	c.x = x;
	c.y = y;
	return c;
}

scalar real(struct complex_t a) { return a.x; }
scalar imag(struct complex_t a) { return a.y; }

struct complex_t cplx_negate(struct complex_t a) { return make_complex(-a.x, -a.y); }
struct complex_t cplx_add(struct complex_t a, struct complex_t b) { return make_complex(a.x + b.x, a.y + b.y); }
struct complex_t cplx_sub(struct complex_t a, struct complex_t b) { return make_complex(a.x - b.x, a.y - b.y); }
struct complex_t cplx_mul(struct complex_t a, struct complex_t b) { return make_complex(a.x * b.x - a.y * b.y, a.x * b.y + a.y * b.x); }

struct complex_t cplx_div(struct complex_t a, struct complex_t b)
{
	scalar d = b.x * b.x + b.y * b.y;
	return make_complex((a.x * b.x + a.y * b.y) / d, (a.y * b.x - a.x * b.y) / d);
}

// a^b = exp(b log a), with log a = log|a| + i arg(a)
struct complex_t cplx_pow(struct complex_t a, struct complex_t b)
{
	scalar lr = log(sqrt(a.x * a.x + a.y * a.y)), li = atan2(a.y, a.x);
	scalar er = exp(b.x * lr - b.y * li), ei = b.x * li + b.y * lr;
	return make_complex(er * cos(ei), er * sin(ei));
}

int cplx_equal(struct complex_t a, struct complex_t b) { return a.x == b.x && a.y == b.y; }
int cplx_notequal(struct complex_t a, struct complex_t b) { return a.x != b.x || a.y != b.y; }

// complex (left) with a real (right) operand
struct complex_t cplx_addcr(struct complex_t a, scalar b) { return make_complex(a.x + b, a.y); }
struct complex_t cplx_subcr(struct complex_t a, scalar b) { return make_complex(a.x - b, a.y); }
struct complex_t cplx_mulcr(struct complex_t a, scalar b) { return make_complex(a.x * b, a.y * b); }
struct complex_t cplx_divcr(struct complex_t a, scalar b) { return make_complex(a.x / b, a.y / b); }
struct complex_t cplx_powcr(struct complex_t a, scalar b) { return cplx_pow(a, make_complex(b, 0)); }
int cplx_equalcr(struct complex_t a, scalar b) { return a.x == b && a.y == 0; }
int cplx_notequalcr(struct complex_t a, scalar b) { return a.x != b || a.y != 0; }

// real (left) with a complex (right) operand
struct complex_t cplx_addrc(scalar a, struct complex_t b) { return make_complex(a + b.x, b.y); }
struct complex_t cplx_subrc(scalar a, struct complex_t b) { return make_complex(a - b.x, -b.y); }
struct complex_t cplx_mulrc(scalar a, struct complex_t b) { return make_complex(a * b.x, a * b.y); }
struct complex_t cplx_divrc(scalar a, struct complex_t b) { return cplx_div(make_complex(a, 0), b); }
struct complex_t cplx_powrc(scalar a, struct complex_t b) { return cplx_pow(make_complex(a, 0), b); }
int cplx_equalrc(scalar a, struct complex_t b) { return a == b.x && b.y == 0; }
int cplx_notequalrc(scalar a, struct complex_t b) { return a != b.x || b.y != 0; }

#endif
