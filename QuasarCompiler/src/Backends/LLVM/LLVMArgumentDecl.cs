/*
 * Bundles one argument's name, LLVM type handle, KRef type and flags into a value type with
 * public, writable fields.
 */
using System;
using System.Diagnostics;
using LLVM;
using LLVM.Generated;

using LExecutionContext = System.IntPtr;

namespace Quasar.Compiler.Backends.LLVM
{
    [DebuggerDisplay("{name} : {typeRef} ({flags})")]
    public struct LLVMArgumentDecl
    {
        public string name;
        public global::LLVM.Generated.Core.TypeRef type;
        public KRef typeRef;
        public LLVMArgumentFlags flags;

        /// <summary>
        /// The LLVM type comes first and the name third, and flags is None when omitted.
        /// </summary>
        public LLVMArgumentDecl(global::LLVM.Generated.Core.TypeRef type, KRef typeRef, string name, LLVMArgumentFlags flags = LLVMArgumentFlags.None)
        {
            this.type = type;
            this.typeRef = typeRef;
            this.name = name;
            this.flags = flags;
        }
    }
}
