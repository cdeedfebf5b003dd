% A kernel function, run by parallel_do once for every pixel of an image.

function [] = __kernel__ scale_kernel(x : mat, y : mat, factor : scalar, pos : ivec2)
    y[pos] = factor * x[pos]
endfunction

function [] = main()
    x = ones(4, 4)
    y = zeros(size(x))
    parallel_do(size(x), x, y, 2.0, scale_kernel)
    print y
endfunction
