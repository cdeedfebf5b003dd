// quasar_ncube.h - arrays of 4 to 16 dimensions (ncube, cncube) for the kernels of the Quasar
// CPU back-end; included by the generated file after quasar.h. An ncube argument is passed as
// {data pointer, dims} (MarshallableCube4 ... MarshallableCube16 in FastMethodInvoker).
#ifndef QUASAR_NCUBE_H_INCLUDED
#define QUASAR_NCUBE_H_INCLUDED

#include "quasar.h"

namespace quasar
{
	template<class T, int N> struct NCubeBase { T* data; intN<N> dims; };

	template<class T, int N> inline int numel(const NCubeBase<T, N>& a) { return prod(a.dims); }

	// Row-major linear index of p, or -1 outside (checked modes raise the error).
	template<class M, class T, int N> inline long qindex(const NCubeBase<T, N>& a, const intN<N>& p)
	{
		bool inside = true;
		long n = 0;
		for (int d = 0; d < N; d++)
		{
			inside = inside && (unsigned)p.el[d] < (unsigned)a.dims.el[d];
			n = n * a.dims.el[d] + p.el[d];
		}
		return qindex<M>(a.data, numel(a) * (int)sizeof(T), inside, n);
	}

	// ncube_get_at<Mode, T, N>(a, make_intN(...)), ncube_set_at<Mode, T, N>(a, p, value),
	// ncube_at<Mode, T, N, Op>(a, p, value)
	template<class M, class T, int N> inline T ncube_get_at(const NCubeBase<T, N>& a, const intN<N>& p)
	{ long n = qindex<M>(a, p); return n < 0 ? T(0) : a.data[n]; }
	template<class M, class T, int N, class V> inline T ncube_set_at(const NCubeBase<T, N>& a, const intN<N>& p, const V& v)
	{ long n = qindex<M>(a, p); if (n >= 0) a.data[n] = T(v); return T(v); }
	template<class M, class T, int N, class Op, class V> inline T ncube_at(const NCubeBase<T, N>& a, const intN<N>& p, const V& v)
	{ return atomic_apply<Op>(a.data, qindex<M>(a, p), v); }
}

#endif
