% Kernel fusion on the CPU: {!kernel_fusion strategy="smart"} fuses the two consecutive parallel_do
% kernels (local functions of main) into one kernel; the values are the same as unfused.

function [] = main()
    x = [1.0, 2.0, 3.0, 4.0]
    y = zeros(4)
    z = zeros(4)
    {!kernel_fusion strategy="smart"}
    function [] = __kernel__ k1(a : vec, b : vec, pos : int)
        b[pos] = a[pos] * 2
    endfunction
    function [] = __kernel__ k2(c : vec, d : vec, pos : int)
        d[pos] = c[pos] + 1
    endfunction
    parallel_do(size(x), x, y, k1)
    parallel_do(size(y), y, z, k2)
    print "y: ", y, " z: ", z
endfunction
