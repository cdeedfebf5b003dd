% A small library for the CIL back-end: `Quasar.exe --make_lib cil_library.q` builds
% cil_library.qlib, which a program imports with `import "cil_library.qlib"`.
function y = mycube(x)
    y = x * x * x
end
