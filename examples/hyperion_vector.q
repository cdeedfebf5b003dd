% Hyperion engine (run with --dev=cpu.device.xml): element-wise vector operations. With a device
% file the compiler imports the engine's core library compact_core.qlib, whose kernels make the
% vectors of more than 512 elements (here ones(1000)) and adds and multiplies them, and the
% 40x20 matrix.
function [] = main()
    a = [1, 2, 3, 4]
    b = [10, 20, 30, 40]
    print a + b
    print a .* b
    y = ones(1000)
    print numel(y), " ", y[0], " ", y[999]
    z = y + y
    w = z .* z
    print z[999], " ", w[999]
    m = ones(40, 20)
    print size(m), " ", m[39, 19] * 3
end
