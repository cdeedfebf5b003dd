% Imports a native module (native_module.so, built from native_module.cpp) and calls its function.
import "native_module.so"

function [] = main()
    print "triple(4) = ", triple(4)
end
