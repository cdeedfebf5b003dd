% Kernels and matrices on the CPU: parallel loops (one a reduction), kernels through parallel_do,
% a row slice, matrix arithmetic, transpose, a matrix literal and an integer conversion.

function [] = __kernel__ fill_kernel(A : mat, pos : ivec2)
    A[pos] = pos[0] * 10 + pos[1]
endfunction

function A = table(n : int)
    A = zeros(n, n)
    for m = 0..n-1
        for k = 0..n-1
            A[m, k] = m + k
        endfor
    endfor
endfunction

function y = vsum(x : vec)
    y = 0.0
    for i = 0..numel(x)-1
        y += x[i]
    endfor
endfunction

function [] = main()
    print "loop: ", table(3)
    v = [1.0, 2.0, 3.0]
    w = zeros(3)
    for i = 0..2
        w[i] = v[i] * v[i]
    endfor
    print "squares: ", w, " sum: ", vsum(w)
    B = zeros(2, 3)
    parallel_do(size(B), B, fill_kernel)
    print "kernel: ", B
    parallel_do(size(B), B, __kernel__ (B : mat, pos : ivec2) -> B[pos] = B[pos] + 100)
    print "lambda: ", B
    print "row: ", B[1,:]
    C = [[1.0, 2.0], [3.0, 4.0]]
    print "sum: ", C + C
    print "product: ", C * C
    print "transpose: ", transpose(C)
    print "uint8: ", uint8([7, 200])
endfunction
