// quasar.h - C++ run-time header for the kernels that the Quasar CPU back-end generates
// (CuKernelFunctionGen with PlatformTargets.CPU). The generated file includes it first, then
// quasar_ncube.h, and says `using namespace quasar;`. Compiled by the CC_PATH script with one of
// SNG_SCALAR / DBL_SCALAR / HALF_SCALAR defined; the module is loaded by CpuEngine (Quasar) and its
// kernels are called through FastMethodInvoker (cdecl, arguments by value):
//   kernel(void* closure, <user arguments>, int3 _gridDim, int3 _blockDim, int _nThreads)
// where a vec/mat/cube argument is {data pointer, dim1[, dim2[, dim3]]} (MarshallableVector/
// MarshallableMatrix/MarshallableCube) and a small vector (ivec3 ...) is passed as its components.
#ifndef QUASAR_H_INCLUDED
#define QUASAR_H_INCLUDED

#include <cmath>
#include <cfloat>
#include <climits>
#include <cstdint>
#include <cstdio>
#include <cstring>
#include <cstdlib>
#include <limits>
#include <algorithm>
#include <type_traits>
#include <new>

#if defined(_WIN32)
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif
// CUDA qualifiers that the generator also writes for the CPU target
#define __device__
#define __host__
#define GPUCODE
#define INLINE inline
typedef const void* LPCVOID;
// Constants that the generator writes besides FLT_MAX, DBL_MAX, INFINITY, NAN, INT_MIN ...
#define NEG_INFINITY (-INFINITY)
typedef unsigned char uchar;

namespace quasar
{
#if defined(DBL_SCALAR)
	typedef double scalar;
#else
	// SNG_SCALAR; HALF_SCALAR kernels compute in single precision on the CPU
	typedef float scalar;
#endif

	//------------------------------------------------------------------ errors
	// Codes of the error record read by CpuEngine (ErrorCodes in CpuEngine.NativeModules.cs).
	enum ErrorCodes { ERR_NONE = 0, ERR_OUTOFBOUNDS = 1, ERR_OVERFLOW = 2, ERR_USERERROR = 3, ERR_NANORINF = 4, ERR_NAN = 5, ERR_ASSERTIONFAILED = 6 };
	struct ErrorArgs { const void* target; int target_bytes; int code; };
}

// The module's error record ("_error"): CpuEngine reads it after a call that failed or that has
// FunctionFlags.CheckError. Weak, so that linked host sources may include this header too.
extern "C" { EXPORT __attribute__((weak)) quasar::ErrorArgs _error; }

namespace quasar
{
	// Records an error and leaves the kernel body: the generated code catches `const char*`.
	inline void raise_error(int code, const void* target, int target_bytes, const char* msg)
	{
		#pragma omp critical(quasar_error)
		{
			if (_error.code == ERR_NONE) { _error.target = target; _error.target_bytes = target_bytes; _error.code = code; }
		}
		throw msg;
	}

	inline void user_assert(bool cond, const char* msg, int len)
	{
		(void)len;
		if (!cond) raise_error(ERR_ASSERTIONFAILED, msg, 0, msg);
	}

	// error("...") in a kernel
#define Q_RAISE_ERROR(msg) quasar::raise_error(quasar::ERR_USERERROR, msg, 0, msg)

	//------------------------------------------------------------------ small vectors
	template<class T> struct vec2T { T x, y; };
	template<class T> struct vec3T { T x, y, z; };
	template<class T> struct vec4T { T x, y, z, w; };
	// Vectors of other lengths (storage form and scalarN<N>, intN<N> ...)
	template<class T, int N> struct vecTN
	{
		T el[N];
		T& operator[](int i) { return el[i]; }
		const T& operator[](int i) const { return el[i]; }
	};

	typedef vec2T<int> int2;        typedef vec3T<int> int3;        typedef vec4T<int> int4;
	typedef vec2T<float> float2;    typedef vec3T<float> float3;    typedef vec4T<float> float4;
	typedef vec2T<double> double2;  typedef vec3T<double> double3;  typedef vec4T<double> double4;
	typedef vec2T<scalar> scalar2;  typedef vec3T<scalar> scalar3;  typedef vec4T<scalar> scalar4;
	template<int N> using intN = vecTN<int, N>;
	template<int N> using scalarN = vecTN<scalar, N>;
	template<int N> using floatN = vecTN<float, N>;

	inline int2 make_int2(int x, int y) { return int2{x, y}; }
	inline int3 make_int3(int x, int y, int z) { return int3{x, y, z}; }
	inline int4 make_int4(int x, int y, int z, int w) { return int4{x, y, z, w}; }
	inline scalar2 make_scalar2(scalar x, scalar y) { return scalar2{x, y}; }
	inline scalar3 make_scalar3(scalar x, scalar y, scalar z) { return scalar3{x, y, z}; }
	inline scalar4 make_scalar4(scalar x, scalar y, scalar z, scalar w) { return scalar4{x, y, z, w}; }
	inline float2 make_float2(float x, float y) { return float2{x, y}; }
	inline float3 make_float3(float x, float y, float z) { return float3{x, y, z}; }
	inline float4 make_float4(float x, float y, float z, float w) { return float4{x, y, z, w}; }
	inline double2 make_double2(double x, double y) { return double2{x, y}; }
	inline double3 make_double3(double x, double y, double z) { return double3{x, y, z}; }
	inline double4 make_double4(double x, double y, double z, double w) { return double4{x, y, z, w}; }
	template<class... A> inline intN<sizeof...(A)> make_intN(A... a) { return intN<sizeof...(A)>{{int(a)...}}; }
	template<class... A> inline scalarN<sizeof...(A)> make_scalarN(A... a) { return scalarN<sizeof...(A)>{{scalar(a)...}}; }

	// Component-wise operators (vector-vector, vector-scalar, scalar-vector).
#define QUASAR_VEC_OPS(OP) \
	template<class T, class U> inline auto operator OP(const vec2T<T>& a, const vec2T<U>& b) -> vec2T<decltype(a.x OP b.x)> { return {a.x OP b.x, a.y OP b.y}; } \
	template<class T, class U> inline auto operator OP(const vec3T<T>& a, const vec3T<U>& b) -> vec3T<decltype(a.x OP b.x)> { return {a.x OP b.x, a.y OP b.y, a.z OP b.z}; } \
	template<class T, class U> inline auto operator OP(const vec4T<T>& a, const vec4T<U>& b) -> vec4T<decltype(a.x OP b.x)> { return {a.x OP b.x, a.y OP b.y, a.z OP b.z, a.w OP b.w}; } \
	template<class T, class U, class = typename std::enable_if<std::is_arithmetic<U>::value>::type> inline auto operator OP(const vec2T<T>& a, U b) -> vec2T<decltype(a.x OP b)> { return {a.x OP b, a.y OP b}; } \
	template<class T, class U, class = typename std::enable_if<std::is_arithmetic<U>::value>::type> inline auto operator OP(const vec3T<T>& a, U b) -> vec3T<decltype(a.x OP b)> { return {a.x OP b, a.y OP b, a.z OP b}; } \
	template<class T, class U, class = typename std::enable_if<std::is_arithmetic<U>::value>::type> inline auto operator OP(const vec4T<T>& a, U b) -> vec4T<decltype(a.x OP b)> { return {a.x OP b, a.y OP b, a.z OP b, a.w OP b}; } \
	template<class T, class U, class = typename std::enable_if<std::is_arithmetic<T>::value>::type> inline auto operator OP(T a, const vec2T<U>& b) -> vec2T<decltype(a OP b.x)> { return {a OP b.x, a OP b.y}; } \
	template<class T, class U, class = typename std::enable_if<std::is_arithmetic<T>::value>::type> inline auto operator OP(T a, const vec3T<U>& b) -> vec3T<decltype(a OP b.x)> { return {a OP b.x, a OP b.y, a OP b.z}; } \
	template<class T, class U, class = typename std::enable_if<std::is_arithmetic<T>::value>::type> inline auto operator OP(T a, const vec4T<U>& b) -> vec4T<decltype(a OP b.x)> { return {a OP b.x, a OP b.y, a OP b.z, a OP b.w}; }
	QUASAR_VEC_OPS(+)
	QUASAR_VEC_OPS(-)
	QUASAR_VEC_OPS(*)
	QUASAR_VEC_OPS(/)
#undef QUASAR_VEC_OPS
	template<class T> inline vec2T<T> operator-(const vec2T<T>& a) { return {-a.x, -a.y}; }
	template<class T> inline vec3T<T> operator-(const vec3T<T>& a) { return {-a.x, -a.y, -a.z}; }
	template<class T> inline vec4T<T> operator-(const vec4T<T>& a) { return {-a.x, -a.y, -a.z, -a.w}; }

	// Reductions over the components of a small vector.
	template<class T> inline T sum(const vec2T<T>& a) { return a.x + a.y; }
	template<class T> inline T sum(const vec3T<T>& a) { return a.x + a.y + a.z; }
	template<class T> inline T sum(const vec4T<T>& a) { return a.x + a.y + a.z + a.w; }
	template<class T> inline T prod(const vec2T<T>& a) { return a.x * a.y; }
	template<class T> inline T prod(const vec3T<T>& a) { return a.x * a.y * a.z; }
	template<class T> inline T prod(const vec4T<T>& a) { return a.x * a.y * a.z * a.w; }
	template<class T, int N> inline T sum(const vecTN<T, N>& a) { T s = T(0); for (int i = 0; i < N; i++) s += a.el[i]; return s; }
	template<class T, int N> inline T prod(const vecTN<T, N>& a) { T s = T(1); for (int i = 0; i < N; i++) s *= a.el[i]; return s; }
	template<class V> inline scalar mean(const V& a) { return scalar(sum(a)) / scalar(sizeof(V) / sizeof(a.x)); }
	template<class T> inline T dotprod(const vec2T<T>& a, const vec2T<T>& b) { return sum(a * b); }
	template<class T> inline T dotprod(const vec3T<T>& a, const vec3T<T>& b) { return sum(a * b); }
	template<class T> inline T dotprod(const vec4T<T>& a, const vec4T<T>& b) { return sum(a * b); }

	//------------------------------------------------------------------ complex scalars
	template<class T> struct cscalar_t
	{
		T x, y;	// real, imaginary part (layout of Complex / FltComplex)
		cscalar_t() : x(0), y(0) {}
		cscalar_t(T re, T im = T(0)) : x(re), y(im) {}
	};
	typedef cscalar_t<scalar> cscalar;
	inline cscalar make_cscalar(scalar re, scalar im) { return cscalar(re, im); }
	template<class T> inline cscalar_t<T> operator+(const cscalar_t<T>& a, const cscalar_t<T>& b) { return {a.x + b.x, a.y + b.y}; }
	template<class T> inline cscalar_t<T> operator-(const cscalar_t<T>& a, const cscalar_t<T>& b) { return {a.x - b.x, a.y - b.y}; }
	template<class T> inline cscalar_t<T> operator*(const cscalar_t<T>& a, const cscalar_t<T>& b) { return {a.x * b.x - a.y * b.y, a.x * b.y + a.y * b.x}; }
	template<class T> inline cscalar_t<T> operator/(const cscalar_t<T>& a, const cscalar_t<T>& b) { T d = b.x * b.x + b.y * b.y; return {(a.x * b.x + a.y * b.y) / d, (a.y * b.x - a.x * b.y) / d}; }
	template<class T> inline cscalar_t<T> operator-(const cscalar_t<T>& a) { return {-a.x, -a.y}; }
	template<class T> inline T real(const cscalar_t<T>& a) { return a.x; }
	template<class T> inline T imag(const cscalar_t<T>& a) { return a.y; }
	template<class T> inline cscalar_t<T> conj(const cscalar_t<T>& a) { return {a.x, -a.y}; }
	template<class T> inline T abs(const cscalar_t<T>& a) { return std::sqrt(a.x * a.x + a.y * a.y); }
	template<class T> inline T angle(const cscalar_t<T>& a) { return std::atan2(a.y, a.x); }

	//------------------------------------------------------------------ matrices (argument layout)
	template<class T> struct VectorBase { T* data; int dim1; };
	template<class T> struct MatrixBase { T* data; int dim1, dim2; };
	template<class T> struct CubeBase { T* data; int dim1, dim2, dim3; };
	typedef VectorBase<scalar> Vector;   typedef MatrixBase<scalar> Matrix;   typedef CubeBase<scalar> Cube;
	typedef VectorBase<cscalar> CVector; typedef MatrixBase<cscalar> CMatrix; typedef CubeBase<cscalar> CCube;

	template<class T> inline int numel(const VectorBase<T>& a) { return a.dim1; }
	template<class T> inline int numel(const MatrixBase<T>& a) { return a.dim1 * a.dim2; }
	template<class T> inline int numel(const CubeBase<T>& a) { return a.dim1 * a.dim2 * a.dim3; }

	// Boundary modes of the accessors (GetModifierSuffix): Zero/ConstZero read 0 outside and
	// ignore writes outside, Default/ConstDefault raise an out-of-bounds error, Unchecked/
	// ConstUnchecked do not check.
	struct Zero { enum { check = 1 }; };
	struct ConstZero { enum { check = 1 }; };
	struct Default { enum { check = 2 }; };
	struct ConstDefault { enum { check = 2 }; };
	struct Unchecked { enum { check = 0 }; };
	struct ConstUnchecked { enum { check = 0 }; };

	// Linear index of an element, or -1 when it lies outside (raises the error in checked modes).
	template<class M, class T> inline long qindex(const T* data, int bytes, bool inside, long index)
	{
		if (M::check == 0 || inside) return index;
		if (M::check == 2) raise_error(ERR_OUTOFBOUNDS, data, bytes, "index out of bounds");
		return -1;
	}
	template<class M, class T> inline long qindex(const VectorBase<T>& a, int i)
	{ return qindex<M>(a.data, a.dim1 * (int)sizeof(T), (unsigned)i < (unsigned)a.dim1, (long)i); }
	template<class M, class T> inline long qindex(const MatrixBase<T>& a, int i, int j)
	{ return qindex<M>(a.data, a.dim1 * a.dim2 * (int)sizeof(T), (unsigned)i < (unsigned)a.dim1 && (unsigned)j < (unsigned)a.dim2, (long)i * a.dim2 + j); }
	template<class M, class T> inline long qindex(const CubeBase<T>& a, int i, int j, int k)
	{ return qindex<M>(a.data, a.dim1 * a.dim2 * a.dim3 * (int)sizeof(T), (unsigned)i < (unsigned)a.dim1 && (unsigned)j < (unsigned)a.dim2 && (unsigned)k < (unsigned)a.dim3, ((long)i * a.dim2 + j) * a.dim3 + k); }

	// vector_get_at<Mode[,T]>(v, i), matrix_get_at<Mode[,T]>(m, int2), cube_get_at<Mode[,T]>(c, int3)
	template<class M, class T = scalar> inline T vector_get_at(const VectorBase<T>& a, int i)
	{ long n = qindex<M>(a, i); return n < 0 ? T(0) : a.data[n]; }
	template<class M, class T = scalar> inline T matrix_get_at(const MatrixBase<T>& a, int2 p)
	{ long n = qindex<M>(a, p.x, p.y); return n < 0 ? T(0) : a.data[n]; }
	template<class M, class T = scalar> inline T cube_get_at(const CubeBase<T>& a, int3 p)
	{ long n = qindex<M>(a, p.x, p.y, p.z); return n < 0 ? T(0) : a.data[n]; }

	// ..._get_ref_at<Mode,T>(a, index): reference to the element (kept in an lref<T> variable);
	// outside the bounds (Zero mode) a reference to a per-thread zero.
	template<class T> inline T& qzero() { static thread_local T z; z = T(0); return z; }
	template<class M, class T = scalar> inline T& vector_get_ref_at(const VectorBase<T>& a, int i)
	{ long n = qindex<M>(a, i); return n < 0 ? qzero<T>() : a.data[n]; }
	template<class M, class T = scalar> inline T& matrix_get_ref_at(const MatrixBase<T>& a, int2 p)
	{ long n = qindex<M>(a, p.x, p.y); return n < 0 ? qzero<T>() : a.data[n]; }
	template<class M, class T = scalar> inline T& cube_get_ref_at(const CubeBase<T>& a, int3 p)
	{ long n = qindex<M>(a, p.x, p.y, p.z); return n < 0 ? qzero<T>() : a.data[n]; }

	// A local variable that refers to a value (the generator writes `lref<T> v;` and reads
	// v->field or v itself).
	template<class T> struct lref
	{
		T* p;
		lref() : p(nullptr) {}
		lref(T& r) : p(&r) {}
		lref& operator=(T& r) { p = &r; return *this; }
		T* operator->() const { return p; }
		operator T&() const { return *p; }
	};
	// Functions and operators of the referred value.
	template<class T> inline auto real(const lref<T>& a) -> decltype(real(*a.p)) { return real(*a.p); }
	template<class T> inline auto imag(const lref<T>& a) -> decltype(imag(*a.p)) { return imag(*a.p); }
	template<class T> inline auto conj(const lref<T>& a) -> decltype(conj(*a.p)) { return conj(*a.p); }
	template<class T> inline auto abs(const lref<T>& a) -> decltype(abs(*a.p)) { return abs(*a.p); }
	template<class T> inline auto angle(const lref<T>& a) -> decltype(angle(*a.p)) { return angle(*a.p); }
#define QUASAR_LREF_OPS(OP) \
	template<class T, class U> inline auto operator OP(const lref<T>& a, const U& b) -> decltype(*a.p OP b) { return *a.p OP b; } \
	template<class T, class U> inline auto operator OP(const U& a, const lref<T>& b) -> decltype(a OP *b.p) { return a OP *b.p; } \
	template<class T> inline auto operator OP(const lref<T>& a, const lref<T>& b) -> decltype(*a.p OP *b.p) { return *a.p OP *b.p; }
	QUASAR_LREF_OPS(+)
	QUASAR_LREF_OPS(-)
	QUASAR_LREF_OPS(*)
	QUASAR_LREF_OPS(/)
#undef QUASAR_LREF_OPS

	// ..._set_at<Mode,T>(a, index, value): returns the value written.
	template<class M, class T, class V> inline T vector_set_at(const VectorBase<T>& a, int i, const V& v)
	{ long n = qindex<M>(a, i); if (n >= 0) a.data[n] = T(v); return T(v); }
	template<class M, class T, class V> inline T matrix_set_at(const MatrixBase<T>& a, int2 p, const V& v)
	{ long n = qindex<M>(a, p.x, p.y); if (n >= 0) a.data[n] = T(v); return T(v); }
	template<class M, class T, class V> inline T cube_set_at(const CubeBase<T>& a, int3 p, const V& v)
	{ long n = qindex<M>(a, p.x, p.y, p.z); if (n >= 0) a.data[n] = T(v); return T(v); }

	// Atomic read-modify-write operations, used as vector_at<Mode, T, _atomicAdd>(a, i, value)
	// (and matrix_at/cube_at), or on one variable as _atomicAdd(&x, value): each returns the old
	// value, like the CUDA atomics. A number is kept as a double (it may be read as another
	// number type); any other value (a small vector, a complex number) is kept as it is.
	template<class Op> struct qatomic_call
	{
		double old;
		alignas(16) unsigned char bytes[256];
		template<class T, class V> qatomic_call(T* p, const V& v)
		{
			static_assert(sizeof(T) <= sizeof(bytes), "atomic operation on a value that is too large");
			#pragma omp critical(quasar_atomic)
			{
				keep(*p);
				Op::apply(*p, v);
			}
		}
		template<class T> typename std::enable_if<std::is_arithmetic<T>::value>::type keep(const T& a) { old = double(a); }
		template<class T> typename std::enable_if<!std::is_arithmetic<T>::value>::type keep(const T& a) { new (bytes) T(a); }
		template<class T, typename std::enable_if<std::is_arithmetic<T>::value, int>::type = 0> operator T() const { return T(old); }
		template<class T, typename std::enable_if<!std::is_arithmetic<T>::value, int>::type = 0> operator T() const { return *reinterpret_cast<const T*>(bytes); }
	};
	struct _atomicAdd : qatomic_call<_atomicAdd> { using qatomic_call<_atomicAdd>::qatomic_call; template<class T, class V> static void apply(T& a, const V& v) { a = T(a + v); } };
	struct _atomicSub : qatomic_call<_atomicSub> { using qatomic_call<_atomicSub>::qatomic_call; template<class T, class V> static void apply(T& a, const V& v) { a = T(a - v); } };
	struct _atomicMul : qatomic_call<_atomicMul> { using qatomic_call<_atomicMul>::qatomic_call; template<class T, class V> static void apply(T& a, const V& v) { a = T(a * v); } };
	struct _atomicDiv : qatomic_call<_atomicDiv> { using qatomic_call<_atomicDiv>::qatomic_call; template<class T, class V> static void apply(T& a, const V& v) { a = T(a / v); } };
	struct _atomicPow : qatomic_call<_atomicPow> { using qatomic_call<_atomicPow>::qatomic_call; template<class T, class V> static void apply(T& a, const V& v) { a = T(std::pow(a, v)); } };
	struct _atomicMin : qatomic_call<_atomicMin> { using qatomic_call<_atomicMin>::qatomic_call; template<class T, class V> static void apply(T& a, const V& v) { if (v < a) a = T(v); } };
	struct _atomicMax : qatomic_call<_atomicMax> { using qatomic_call<_atomicMax>::qatomic_call; template<class T, class V> static void apply(T& a, const V& v) { if (v > a) a = T(v); } };
	struct _atomicXor : qatomic_call<_atomicXor> { using qatomic_call<_atomicXor>::qatomic_call; template<class T, class V> static void apply(T& a, const V& v) { a = T(a ^ v); } };
	struct _atomicAnd : qatomic_call<_atomicAnd> { using qatomic_call<_atomicAnd>::qatomic_call; template<class T, class V> static void apply(T& a, const V& v) { a = T(a & v); } };
	struct _atomicOr : qatomic_call<_atomicOr> { using qatomic_call<_atomicOr>::qatomic_call; template<class T, class V> static void apply(T& a, const V& v) { a = T(a | v); } };
	struct _atomicExch : qatomic_call<_atomicExch> { using qatomic_call<_atomicExch>::qatomic_call; template<class T, class V> static void apply(T& a, const V& v) { a = T(v); } };

	template<class Op, class T, class V> inline T atomic_apply(T* data, long n, const V& v)
	{
		if (n < 0) return T(0);
		T old;
		#pragma omp critical(quasar_atomic)
		{
			old = data[n];
			Op::apply(data[n], v);
		}
		return old;
	}
	template<class M, class T, class Op, class V> inline T vector_at(const VectorBase<T>& a, int i, const V& v)
	{ return atomic_apply<Op>(a.data, qindex<M>(a, i), v); }
	template<class M, class T, class Op, class V> inline T matrix_at(const MatrixBase<T>& a, int2 p, const V& v)
	{ return atomic_apply<Op>(a.data, qindex<M>(a, p.x, p.y), v); }
	template<class M, class T, class Op, class V> inline T cube_at(const CubeBase<T>& a, int3 p, const V& v)
	{ return atomic_apply<Op>(a.data, qindex<M>(a, p.x, p.y, p.z), v); }

	// vecX_get_at<T, N, Mode>(v, i) / vecX_set_at<T, N, Mode>(v, i, value): run-time index into a
	// small vector, or a linear index into a vector/matrix/cube argument.
	template<class T> inline T* qelems(vec2T<T>& a) { return &a.x; }
	template<class T> inline T* qelems(vec3T<T>& a) { return &a.x; }
	template<class T> inline T* qelems(vec4T<T>& a) { return &a.x; }
	template<class T, int N> inline T* qelems(vecTN<T, N>& a) { return a.el; }
	template<class V> struct qsmallvec : std::false_type {};
	template<class T> struct qsmallvec<vec2T<T> > : std::true_type {};
	template<class T> struct qsmallvec<vec3T<T> > : std::true_type {};
	template<class T> struct qsmallvec<vec4T<T> > : std::true_type {};
	template<class T, int N> struct qsmallvec<vecTN<T, N> > : std::true_type {};
	template<class T, int N, class M, class V, class = typename std::enable_if<qsmallvec<V>::value>::type> inline T vecX_get_at(const V& a, int i)
	{
		long n = qindex<M>(&a, N * (int)sizeof(T), (unsigned)i < (unsigned)N, (long)i);
		return n < 0 ? T(0) : qelems(const_cast<V&>(a))[n];
	}
	template<class T, int N, class M, class V, class W, class = typename std::enable_if<qsmallvec<V>::value>::type> inline T vecX_set_at(V& a, int i, const W& v)
	{
		long n = qindex<M>(&a, N * (int)sizeof(T), (unsigned)i < (unsigned)N, (long)i);
		if (n >= 0) qelems(a)[n] = T(v);
		return T(v);
	}
	// vecX_get_ref_at<T, N, Mode>(v, i): the element itself, e.g. for an atomic operation on it. An
	// index outside (no error in the mode) refers to a scratch element holding 0.
	template<class T, int N, class M, class V, class = typename std::enable_if<qsmallvec<V>::value>::type> inline T& vecX_get_ref_at(V& a, int i)
	{
		static thread_local T outside;
		long n = qindex<M>(&a, N * (int)sizeof(T), (unsigned)i < (unsigned)N, (long)i);
		if (n >= 0) return qelems(a)[n];
		outside = T(0);
		return outside;
	}
	// vector_get_at / vector_set_at on a small vector: the generator writes them for an index into
	// a one-dimensional vecX/ivecX value.
	template<class M, class T = scalar, class V, class = typename std::enable_if<qsmallvec<V>::value>::type> inline T vector_get_at(const V& a, int i)
	{ return vecX_get_at<T, sizeof(V) / sizeof(T), M>(a, i); }
	template<class M, class T = scalar, class V, class W, class = typename std::enable_if<qsmallvec<V>::value>::type> inline T vector_set_at(V& a, int i, const W& v)
	{ return vecX_set_at<T, sizeof(V) / sizeof(T), M>(a, i, v); }
	template<class T, int N, class M, class E> inline T vecX_get_at(const VectorBase<E>& a, int i)
	{ long n = qindex<M>(a, i); return n < 0 ? T(0) : T(a.data[n]); }
	template<class T, int N, class M, class E> inline T vecX_get_at(const MatrixBase<E>& a, int i)
	{ long n = qindex<M>(a.data, numel(a) * (int)sizeof(E), (unsigned)i < (unsigned)numel(a), (long)i); return n < 0 ? T(0) : T(a.data[n]); }
	template<class T, int N, class M, class E> inline T vecX_get_at(const CubeBase<E>& a, int i)
	{ long n = qindex<M>(a.data, numel(a) * (int)sizeof(E), (unsigned)i < (unsigned)numel(a), (long)i); return n < 0 ? T(0) : T(a.data[n]); }
	template<class T, int N, class M, class E, class W> inline T vecX_set_at(const VectorBase<E>& a, int i, const W& v)
	{ long n = qindex<M>(a, i); if (n >= 0) a.data[n] = E(v); return T(v); }
	template<class T, int N, class M, class E, class W> inline T vecX_set_at(const MatrixBase<E>& a, int i, const W& v)
	{ long n = qindex<M>(a.data, numel(a) * (int)sizeof(E), (unsigned)i < (unsigned)numel(a), (long)i); if (n >= 0) a.data[n] = E(v); return T(v); }
	template<class T, int N, class M, class E, class W> inline T vecX_set_at(const CubeBase<E>& a, int i, const W& v)
	{ long n = qindex<M>(a.data, numel(a) * (int)sizeof(E), (unsigned)i < (unsigned)numel(a), (long)i); if (n >= 0) a.data[n] = E(v); return T(v); }

	// pos2ind(size, pos): linear (row-major) index of a position in a matrix of the given size;
	// pos2indchk gives -1 for a position outside, so that a checked accessor reports it.
	inline int pos2ind(int n, int i) { (void)n; return i; }
	inline int pos2ind(int2 sz, int2 p) { return p.x * sz.y + p.y; }
	inline int pos2ind(int3 sz, int3 p) { return (p.x * sz.y + p.y) * sz.z + p.z; }
	inline int pos2indchk(int n, int i) { return (unsigned)i < (unsigned)n ? i : -1; }
	inline int pos2indchk(int2 sz, int2 p) { return (unsigned)p.x < (unsigned)sz.x && (unsigned)p.y < (unsigned)sz.y ? pos2ind(sz, p) : -1; }
	inline int pos2indchk(int3 sz, int3 p) { return (unsigned)p.x < (unsigned)sz.x && (unsigned)p.y < (unsigned)sz.y && (unsigned)p.z < (unsigned)sz.z ? pos2ind(sz, p) : -1; }

	//------------------------------------------------------------------ conversions
	struct ConvUnchecked {};
	struct ConvChecked {};
	struct ConvSaturated {};
	// autocast<T>(v): numeric conversion; small vectors convert component-wise, and a number
	// converts to a small vector by repeating it.
	template<class T> struct qconv { template<class V> static T from(const V& v) { return static_cast<T>(v); } };
	template<class T> struct qconv<vec2T<T> >
	{
		template<class U> static vec2T<T> from(const vec2T<U>& v) { return {T(v.x), T(v.y)}; }
		template<class U> static vec2T<T> from(const U& v) { return {T(v), T(v)}; }
	};
	template<class T> struct qconv<vec3T<T> >
	{
		template<class U> static vec3T<T> from(const vec3T<U>& v) { return {T(v.x), T(v.y), T(v.z)}; }
		template<class U> static vec3T<T> from(const U& v) { return {T(v), T(v), T(v)}; }
	};
	template<class T> struct qconv<vec4T<T> >
	{
		template<class U> static vec4T<T> from(const vec4T<U>& v) { return {T(v.x), T(v.y), T(v.z), T(v.w)}; }
		template<class U> static vec4T<T> from(const U& v) { return {T(v), T(v), T(v), T(v)}; }
	};
	template<class T, class V> inline T autocast(const V& v) { return qconv<T>::from(v); }
	template<class T, class Mode, class V> inline T autocast_int(const V& v)
	{
		if (std::is_same<Mode, ConvUnchecked>::value) return static_cast<T>(v);
		double d = static_cast<double>(v);
		double lo = (double)std::numeric_limits<T>::lowest(), hi = (double)std::numeric_limits<T>::max();
		if (d < lo || d > hi)
		{
			if (std::is_same<Mode, ConvChecked>::value) raise_error(ERR_OVERFLOW, "integer overflow", 0, "integer overflow");
			return d < lo ? std::numeric_limits<T>::lowest() : std::numeric_limits<T>::max();
		}
		return static_cast<T>(v);
	}
	// Small vectors convert element by element (e.g. a scalar2 index [m, k] to int2)
	template<class T, class Mode, class U> inline T autocast_int(const vec2T<U>& v) { return {autocast_int<decltype(T::x), Mode>(v.x), autocast_int<decltype(T::x), Mode>(v.y)}; }
	template<class T, class Mode, class U> inline T autocast_int(const vec3T<U>& v) { return {autocast_int<decltype(T::x), Mode>(v.x), autocast_int<decltype(T::x), Mode>(v.y), autocast_int<decltype(T::x), Mode>(v.z)}; }
	template<class T, class Mode, class U> inline T autocast_int(const vec4T<U>& v) { return {autocast_int<decltype(T::x), Mode>(v.x), autocast_int<decltype(T::x), Mode>(v.y), autocast_int<decltype(T::x), Mode>(v.z), autocast_int<decltype(T::x), Mode>(v.w)}; }

	//------------------------------------------------------------------ scalar functions
	using std::sin; using std::cos; using std::tan; using std::asin; using std::acos; using std::atan; using std::atan2;
	using std::sinh; using std::cosh; using std::tanh; using std::asinh; using std::acosh; using std::atanh;
	using std::exp; using std::exp2; using std::log; using std::log2; using std::log10; using std::sqrt; using std::pow;
	using std::floor; using std::ceil; using std::round; using std::erf; using std::erfc; using std::lgamma; using std::tgamma;
	using std::abs;

	// min/max of mixed int/float arguments take the common type.
	template<class A, class B, class = typename std::enable_if<std::is_arithmetic<A>::value && std::is_arithmetic<B>::value>::type>
	inline typename std::common_type<A, B>::type min(A a, B b) { typedef typename std::common_type<A, B>::type C; return C(a) < C(b) ? C(a) : C(b); }
	template<class A, class B, class = typename std::enable_if<std::is_arithmetic<A>::value && std::is_arithmetic<B>::value>::type>
	inline typename std::common_type<A, B>::type max(A a, B b) { typedef typename std::common_type<A, B>::type C; return C(a) > C(b) ? C(a) : C(b); }

	// Integer division rounds towards minus infinity; sdiv divides integers as scalars.
	inline int idiv(int a, int b) { int q = a / b; return (q * b != a && ((a < 0) != (b < 0))) ? q - 1 : q; }
	inline scalar sdiv(int a, int b) { return scalar(a) / scalar(b); }
	template<class T> inline T mod(T a, T b) { T r = std::fmod(a, b); return (r != T(0) && ((r < T(0)) != (b < T(0)))) ? r + b : r; }
	inline int mod(int a, int b) { int r = a % b; return (r != 0 && ((r < 0) != (b < 0))) ? r + b : r; }
	template<class T> inline T sign(T x) { return T((x > T(0)) - (x < T(0))); }
	template<class T> inline T frac(T x) { return x - std::floor(x); }
	template<class T> inline T saturate(T x) { return x < T(0) ? T(0) : (x > T(1) ? T(1) : x); }
	template<class T> inline T rsqrt(T x) { return T(1) / std::sqrt(x); }
	template<class T, class U> inline T lerp(T a, T b, U t) { return a + (b - a) * t; }
	template<class T> inline bool lognot(T x) { return !x; }
	template<class T> inline int _isnan_(T x) { return std::isnan(x) ? 1 : 0; }
	template<class T> inline int _isinf_(T x) { return std::isinf(x) ? 1 : 0; }
	template<class T> inline int _isfinite_(T x) { return std::isfinite(x) ? 1 : 0; }
	template<class T> inline T _and_(T a, T b) { return a & b; }
	template<class T> inline T _or_(T a, T b) { return a | b; }
	template<class T> inline T _xor_(T a, T b) { return a ^ b; }
	template<class T> inline T _not_(T a) { return ~a; }
	template<class T> inline T _shl_(T a, T b) { return a << b; }
	template<class T> inline T _shr_(T a, T b) { return a >> b; }
	inline void sincos(float x, float* s, float* c) { *s = std::sin(x); *c = std::cos(x); }
	inline void sincos(double x, double* s, double* c) { *s = std::sin(x); *c = std::cos(x); }

	// Boundary extension of an index into [0, n-1].
	inline int periodize(int i, int n) { return mod(i, n); }
	inline int mirror_ext(int i, int n) { if (i < 0) i = -i - 1; if (i >= n) i = 2 * n - i - 1; return i < 0 ? 0 : (i >= n ? n - 1 : i); }
	inline int clamp(int i, int n) { return i < 0 ? 0 : (i >= n ? n - 1 : i); }
	template<class T> inline T clamp(T x, T hi) { return x < T(0) ? T(0) : (x > hi ? hi : x); }
}

#endif
