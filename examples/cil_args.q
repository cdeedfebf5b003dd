% main takes an argument from the command line: `Quasar.exe --make_exe cil_args.q 21`.
function [] = main(n)
    print "n * 2 = ", n * 2
end
