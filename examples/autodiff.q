% Automatic differentiation with the compiler plug-in Quasar.CompMath.dll: $diff and $hessian
% are resolved symbolically when the program is compiled.
import "Quasar.CompMath.dll"

% d/dx (sin(x) x^2) = cos(x) x^2 + 2 x sin(x)
function y = dsin(x)
    y = $diff(sin(x)*x^2, x)
end

% gradient of sum(x.^3 + 2x): 3 x.^2 + 2
function y = dsum(x : vec)
    y = $diff(sum(x.^3 + 2*x), x)
end

% Hessian of the quadratic form x A x': A + A'
function H = hquad(x : vec, A : mat)
    H = $hessian(x*A*transpose(x), x)
end

% derivative of a user function: the compiler generates f_deriv$x from the code of f
function y : scalar = f(x : scalar)
    y = cos(x) - x^2
end
function y = df(x : scalar)
    y = $diff(f(x), x)
end

function [] = main()
    print "diff sin(x)*x^2 at 1.5: ", dsin(1.5)
    print "analytic: ", cos(1.5)*1.5^2 + 2*1.5*sin(1.5)
    print "gradient of sum(x.^3+2x) at [1,2,3]: ", dsum([1.0, 2.0, 3.0])
    print "hessian of x*A*x': ", hquad([1.0, 2.0], [[2.0, 1.0], [0.0, 3.0]])
    print "d/dx (cos(x) - x^2) at 2: ", df(2.0), " analytic: ", -sin(2.0) - 4
end
