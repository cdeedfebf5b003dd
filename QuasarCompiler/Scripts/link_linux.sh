#!/bin/bash
# LINK_PATH script of the Quasar LLVM CPU back-end (LLVMKernelFunctionGen): links the object file
# that LLVM generated into a shared library that CpuEngine loads.
#
#   link_linux.sh <input.o> <output.so> <-m64|-m32>
#
# The caller starts this script directly and wraps the two paths in backquotes; they are removed.
set -e

if [ $# -lt 2 ]; then
	echo "usage: $0 input.o output.so [-m64|-m32]" >&2
	exit 2
fi

INPUT="${1//\`/}"
OUTPUT="${2//\`/}"
MACHINE="${3:--m64}"

# -m64/-m32 exist only for x86 compilers.
case "$(uname -m)" in
	x86_64|i?86|amd64) ;;
	*) MACHINE="" ;;
esac

exec ${CXX:-g++} -shared -fPIC $MACHINE -fopenmp -o "$OUTPUT" "$INPUT" -lm
