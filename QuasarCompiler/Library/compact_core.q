% compact_core.q: the core library of the Hyperion engine (runtime target 1.1). Programs run
% with --dev import it as compact_core.qlib (compact_core.D.qlib in double precision), which
% --install=hyperion builds from this file. The engine's matrix factory calls zeros, ones and
% __const (the dimensions as scalars, or as one vector for more than three dimensions) and
% linspace for matrices of more than 512 elements; smaller ones are made on the host. These
% names are reserved or built in, so they are bound by reductions. Matrices and cubes are filled
% as vectors and reshaped (one-dimensional kernels). The engine hands element-wise
% operators on vectors of more than 512 elements to operator reductions (here + and .*), and
% so matrix products of more than 512 multiply-adds and matrix-scalar products of more than
% 512 elements (* on two matrices, a matrix and a scalar or a scalar and a matrix).

function [] = __kernel__ const_vec_kernel(y : vec, val : scalar, pos : int)
    y[pos] = val
end

function [] = __kernel__ linspace_kernel(y : vec, a : scalar, step : scalar, pos : int)
    y[pos] = a + step * pos
end

function [] = __kernel__ add_kernel(y : vec, a : vec, b : vec, pos : int)
    y[pos] = a[pos] + b[pos]
end

function [] = __kernel__ mul_kernel(y : vec, a : vec, b : vec, pos : int)
    y[pos] = a[pos] * b[pos]
end

function [] = __kernel__ matmul_kernel(y : mat, a : mat, b : mat, n : int, pos : ivec2)
    s = 0.0
    for k = 0..n-1
        s += a[pos[0], k] * b[k, pos[1]]
    end
    y[pos] = s
end

function [] = __kernel__ scale_kernel(y : mat, a : mat, val : scalar, pos : ivec2)
    y[pos] = a[pos] * val
end

function y = const_vec(n : int, val : scalar)
    y = uninit(n)
    parallel_do(n, y, val, const_vec_kernel)
end

function y = const_sz(val : scalar, sz : vec)
    y = reshape(const_vec(prod(sz), val), sz)
end

function y = linspace_vec(a : scalar, b : scalar, n : int)
    y = uninit(n)
    parallel_do(n, y, a, (b - a) / (n - 1), linspace_kernel)
end

function y = add_vec(a : vec, b : vec)
    y = uninit(numel(a))
    parallel_do(numel(a), y, a, b, add_kernel)
end

function y = mul_vec(a : vec, b : vec)
    y = uninit(numel(a))
    parallel_do(numel(a), y, a, b, mul_kernel)
end

function y = mul_mat(a : mat, b : mat)
    y = uninit(size(a, 0), size(b, 1))
    parallel_do(size(y), y, a, b, size(a, 1), matmul_kernel)
end

function y = scale_mat(a : mat, val : scalar)
    y = uninit(size(a, 0), size(a, 1))
    parallel_do(size(y), y, a, val, scale_kernel)
end

reduction (n : int, val : scalar) -> __const(n, val) = const_vec(n, val)
reduction (m : int, n : int, val : scalar) -> __const(m, n, val) = const_sz(val, [m, n])
reduction (m : int, n : int, p : int, val : scalar) -> __const(m, n, p, val) = const_sz(val, [m, n, p])
reduction (val : scalar, sz : vec) -> __const(val, sz) = const_sz(val, sz)

reduction (n : int) -> zeros(n) = const_vec(n, 0.0)
reduction (m : int, n : int) -> zeros(m, n) = const_sz(0.0, [m, n])
reduction (m : int, n : int, p : int) -> zeros(m, n, p) = const_sz(0.0, [m, n, p])
reduction (sz : vec) -> zeros(sz) = const_sz(0.0, sz)

reduction (n : int) -> ones(n) = const_vec(n, 1.0)
reduction (m : int, n : int) -> ones(m, n) = const_sz(1.0, [m, n])
reduction (m : int, n : int, p : int) -> ones(m, n, p) = const_sz(1.0, [m, n, p])
reduction (sz : vec) -> ones(sz) = const_sz(1.0, sz)

reduction (a : scalar, b : scalar, n : int) -> linspace(a, b, n) = linspace_vec(a, b, n)

reduction (a : vec, b : vec) -> a + b = add_vec(a, b)
reduction (a : vec, b : vec) -> a .* b = mul_vec(a, b)
reduction (a : mat, b : mat) -> a * b = mul_mat(a, b)
reduction (a : mat, b : scalar) -> a * b = scale_mat(a, b)
reduction (a : scalar, b : mat) -> a * b = scale_mat(b, a)
