% A small Quasar program: a function and print (no parallel loops, no kernels).
function y = square(x)
    y = x * x
end

function [] = main()
    print "Hello from Quasar!"
    print "square(7) = ", square(7)
end
