% A program: main runs when the program starts.

function [] = main()
    print "Hello, world!"
endfunction
