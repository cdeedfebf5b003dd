% Imports a C++ source module (cpp_module.cpp) and calls its device function and its kernel.
import "cpp_module.cpp"

function [] = main()
    print "cube3(3) = ", cube3(3)
    x = [1.0, 2.0, 3.0, 4.0]
    parallel_do(numel(x), x, 10, scale_kernel)
    print "scaled: ", x
end
