% A module: other programs import it (import "module.q") and call its functions.

function y = square(x)
    y = x .* x
endfunction
