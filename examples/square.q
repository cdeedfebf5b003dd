% The module that examples/native_host.cpp loads.
function y = square(x : scalar)
    y = x * x
end
