#!/bin/bash
# CC_PATH script of the Quasar CPU back-end (CppExtCompilerInterface): builds the C++/OpenMP
# kernel file that the compiler generated into a shared library that CpuEngine loads.
#
#   bash cc_linux.sh <input.cpp> <output.so> <-m64|-m32> <SNG_SCALAR|DBL_SCALAR|HALF_SCALAR>
#                    <NO_DYNAMIC_KERNEL_MEM|ENABLE_DYNAMIC_KERNEL_MEM> <CPUBackEndCompiler>
#
# Environment set by the caller: CPPFLAGS (host sources to link, -D defines, -std=...), CPATH
# (the CPP_INCLUDE_DIRS, where quasar.h is found). CXX may name another compiler.
# It runs in the intermediate directory.
set -e

if [ $# -lt 4 ]; then
	echo "usage: $0 input.cpp output.so -m64 SNG_SCALAR|DBL_SCALAR [NO_DYNAMIC_KERNEL_MEM] [compiler]" >&2
	exit 2
fi

INPUT="$1"
OUTPUT="$2"
MACHINE="$3"
PRECISION="$4"
DYNMEM="${5:-NO_DYNAMIC_KERNEL_MEM}"
BACKEND="${6:-Default}"

# The compiler: CXX, else clang++ when asked for, else g++.
if [ -z "$CXX" ]; then
	if [ "$BACKEND" = "Clang" ] && command -v clang++ >/dev/null 2>&1; then
		CXX=clang++
	else
		CXX=g++
	fi
fi

# -m64/-m32 and the SSE/AVX options of CPU_BACKEND_ARCHITECTURE exist only for x86 compilers;
# elsewhere (e.g. aarch64) the word size is the host's and these options are left out.
case "$(uname -m)" in
	x86_64|i?86|amd64) ;;
	*) MACHINE=""
	   FLAGS=""
	   for f in $CPPFLAGS; do
		case "$f" in -msse*|-mssse*|-mavx*) ;; *) FLAGS="$FLAGS $f" ;; esac
	   done
	   CPPFLAGS="$FLAGS" ;;
esac

# DefaultDebug builds without optimization and with debugging information.
if [ "$BACKEND" = "DefaultDebug" ]; then
	OPT="-O0 -g"
else
	OPT="-O2"
fi

# A library (.so) is linked shared; any other output is a program (HLC++ back-end, --make_native),
# which starts the runtime by embedding Mono (quasar_host.cpp) and exports its kernels to it.
case "$OUTPUT" in
	*.so|*.dylib|*.dll) KIND="-shared -fPIC" ;;
	*) KIND="-rdynamic" ; LIBS="$(pkg-config --cflags --libs mono-2)" ;;
esac

# A CUDA source module (.cu) is built for the CPU as C++: g++ does not know the extension and
# would hand the file to the linker. -x none lets the host sources in CPPFLAGS go by their own.
case "$INPUT" in
	*.cu) LANGUAGE="-x c++" ;;
	*) LANGUAGE="" ;;
esac

# -fpermissive: the generator predeclares each kernel `extern "C" EXPORT` and defines it
# `static`; g++ then keeps the exported symbol and only warns.
# CPPFLAGS comes last, so its -std=... overrides the default standard.
exec $CXX $KIND $MACHINE $OPT -fopenmp -std=c++17 -fpermissive -w \
	-D "$PRECISION" -D "$DYNMEM" \
	-o "$OUTPUT" $LANGUAGE "$INPUT" ${LANGUAGE:+-x none} $CPPFLAGS $LIBS
