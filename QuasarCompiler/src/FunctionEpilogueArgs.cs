/*
 * Groups everything about one function into a single object of public fields with no behaviour, so
 * it can be handed on as one argument: its compiler, context and function names, kind, input and
 * output arguments, closure variables, instructions, signature, source location, descriptor and
 * local variable types.
 */
using System.Collections.Generic;
using Quasar.TypeSystem;
using Quasar.Computations;

namespace Quasar.Compiler
{
    public class FunctionEpilogueArgs
    {
        public KernelFunctionCompiler compiler;
        public string contextName;
        public string functionName;
        public FunctionTypes functionType;
        public ArgumentDecl[] inArgs;
        public ArgumentDecl[] outArgs;
        public TypedObjectInfo closureVars;
        public InstructionNode[] instructions;
        public FunctionTypeInfo functionSignature;
        public string source_filename;
        public LineNumberRange lineNumber;
        public FunctionDescriptor functionDescriptor;
        public Dictionary<string, QTypeInfo> localVars;
    }
}
