/*
 * Runtime of the LLVM CPU back-end: the functions that generated kernels declare and call by name
 * (LLVMIntrinsicFunctionGen). The build compiles this file with clang to bitcode, embedded as
 * quasar_llvm_x86_64.bc (for the host's target); LLVMKernelFunctionGen links it into every CPU
 * kernel module, together with quasar_llvm_dynmem.c or quasar_llvm_nodynmem.c (pm_alloc ...).
 *
 * Names that libm already has (fabsf, erff, tanf, lgammaf ...) and the llvm.* intrinsics are
 * resolved when the kernel module is linked with -lm; this file defines the double precision
 * names (suffix d), the functions libm lacks, atomics and the vector and matrix helpers.
 * int is the kernels' 32-bit integer; matrices are stored row by row.
 */
#include <math.h>
#include <string.h>

void *pm_alloc(int size);

/* ---- math: double precision names and what libm lacks ---- */

double fabsd(double x) { return fabs(x); }
double erfd(double x) { return erf(x); }
double erfcd(double x) { return erfc(x); }
double lgammad(double x) { return lgamma(x); }
double tgammad(double x) { return tgamma(x); }
double asind(double x) { return asin(x); }
double acosd(double x) { return acos(x); }
double atand(double x) { return atan(x); }
double tand(double x) { return tan(x); }
double acoshd(double x) { return acosh(x); }
double asinhd(double x) { return asinh(x); }
double atanhd(double x) { return atanh(x); }

/* Inverse error function: a closed-form first guess, refined by Newton steps on erf(x) - y. */
double erfinvd(double y)
{
	if (y <= -1.0) return y == -1.0 ? -INFINITY : NAN;
	if (y >= 1.0) return y == 1.0 ? INFINITY : NAN;
	double a = 0.147, l = log(1.0 - y * y), t = 2.0 / (M_PI * a) + l / 2.0;
	double x = copysign(sqrt(sqrt(t * t - l / a) - t), y);
	for (int i = 0; i < 3; i++)
		x -= (erf(x) - y) / (2.0 / sqrt(M_PI) * exp(-x * x));
	return x;
}
double erfcinvd(double y) { return erfinvd(1.0 - y); }
float erfinvf(float y) { return (float)erfinvd(y); }
float erfcinvf(float y) { return (float)erfinvd(1.0 - y); }

/* Reciprocals with a rounding direction and the fast divide, on the (single precision) scalar.
   e = r*x - 1 is exact, and r - 1/x = e/x. */
float rcp_rn(float x) { return 1.0f / x; }
float rcp_ru(float x)
{
	float r = 1.0f / x, e = fmaf(r, x, -1.0f);
	return (e != 0.0f && (e < 0.0f) == (x > 0.0f)) ? nextafterf(r, INFINITY) : r;
}
float rcp_rz(float x)
{
	float r = 1.0f / x, e = fmaf(r, x, -1.0f);
	return e > 0.0f ? nextafterf(r, 0.0f) : r; /* |r*x| > 1: |r| too large */
}
float div_approx(float a, float b) { return a / b; }

/* ---- atomics: each returns the old value ---- */

#define ATOMIC_RMW(name, T, expr) \
	T name(T *p, T v) \
	{ \
		T old, nv; \
		__atomic_load(p, &old, __ATOMIC_RELAXED); \
		do { nv = (expr); } while (!__atomic_compare_exchange(p, &old, &nv, 0, __ATOMIC_SEQ_CST, __ATOMIC_RELAXED)); \
		return old; \
	}

int atomicadd(int *p, int v) { return __atomic_fetch_add(p, v, __ATOMIC_SEQ_CST); }
int atomicand(int *p, int v) { return __atomic_fetch_and(p, v, __ATOMIC_SEQ_CST); }
int atomicor(int *p, int v) { return __atomic_fetch_or(p, v, __ATOMIC_SEQ_CST); }
int atomicxor(int *p, int v) { return __atomic_fetch_xor(p, v, __ATOMIC_SEQ_CST); }
ATOMIC_RMW(atomicmul, int, old * v)
ATOMIC_RMW(atomicdiv, int, old / v)
ATOMIC_RMW(atomicpow, int, (int)pow(old, v))
ATOMIC_RMW(atomicmin, int, old < v ? old : v)
ATOMIC_RMW(atomicmax, int, old > v ? old : v)

ATOMIC_RMW(fatomicadd, float, old + v)
ATOMIC_RMW(fatomicmul, float, old * v)
ATOMIC_RMW(fatomicdiv, float, old / v)
ATOMIC_RMW(fatomicpow, float, powf(old, v))
ATOMIC_RMW(fatomicmin, float, fminf(old, v))
ATOMIC_RMW(fatomicmax, float, fmaxf(old, v))
ATOMIC_RMW(datomicadd, double, old + v)
ATOMIC_RMW(datomicmul, double, old * v)
ATOMIC_RMW(datomicdiv, double, old / v)
ATOMIC_RMW(datomicpow, double, pow(old, v))
ATOMIC_RMW(datomicmin, double, fmin(old, v))
ATOMIC_RMW(datomicmax, double, fmax(old, v))

void *atomicset(void **p, void *v) { return __atomic_exchange_n(p, v, __ATOMIC_SEQ_CST); }

/* ---- vectors and matrices, in both precisions (suffix f and d) ---- */

#define VECTOR_FUNCTIONS(T, s) \
	T vsum##s(T *x, int n) { T r = 0; for (int i = 0; i < n; i++) r += x[i]; return r; } \
	T vmean##s(T *x, int n) { return vsum##s(x, n) / n; } \
	T vprod##s(T *x, int n) { T r = 1; for (int i = 0; i < n; i++) r *= x[i]; return r; } \
	T vmin##s(T *x, int n) { T r = INFINITY; for (int i = 0; i < n; i++) if (x[i] < r) r = x[i]; return r; } \
	T vmax##s(T *x, int n) { T r = -INFINITY; for (int i = 0; i < n; i++) if (x[i] > r) r = x[i]; return r; } \
	T vdotprod##s(T *x, int n, T *y, int m) { T r = 0; for (int i = 0; i < n && i < m; i++) r += x[i] * y[i]; return r; } \
	/* fills n elements with v */ \
	void constm##s(T *x, T v, int n) { for (int i = 0; i < n; i++) x[i] = v; } \
	/* the n elements start, start + step, ... (the last is end) */ \
	T *seq##s(T start, T end, T step, int n) \
	{ \
		T *r = pm_alloc(n * (int)sizeof(T)); \
		if (r) for (int i = 0; i < n; i++) r[i] = start + i * step; \
		return r; \
	} \
	T *copy##s(T *x, int n) \
	{ \
		T *r = pm_alloc(n * (int)sizeof(T)); \
		if (r) memcpy(r, x, n * sizeof(T)); \
		return r; \
	} \
	/* n elements copied from x (numel m); beyond m they are zero */ \
	T *reshape##s(T *x, int m, int n) \
	{ \
		T *r = pm_alloc(n * (int)sizeof(T)); \
		if (r) for (int i = 0; i < n; i++) r[i] = i < m ? x[i] : 0; \
		return r; \
	} \
	/* the ra x cb product of a (ra x ca) and b (rb x cb) */ \
	T *mmult##s(T *a, T *b, int ra, int ca, int rb, int cb) \
	{ \
		T *r = pm_alloc(ra * cb * (int)sizeof(T)); \
		if (r) \
			for (int i = 0; i < ra; i++) \
				for (int j = 0; j < cb; j++) \
				{ \
					T t = 0; \
					for (int k = 0; k < ca && k < rb; k++) t += a[i * ca + k] * b[k * cb + j]; \
					r[i * cb + j] = t; \
				} \
		return r; \
	}

VECTOR_FUNCTIONS(float, f)
VECTOR_FUNCTIONS(double, d)

void memzero(void *p, int size) { memset(p, 0, size); }
