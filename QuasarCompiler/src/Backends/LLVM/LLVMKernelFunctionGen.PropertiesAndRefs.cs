/*
 * Answers the generator's capability queries according to the LLVM target and subtarget, and
 * defines the helper types used while emitting kernel code. The Ref hierarchy models each kernel
 * value by how it reaches an ILLCodeGenerator's stack: pushTo pushes the value, and pushRefTo
 * pushes a writable address or throws. Variable-like refs hold the address of a slot in value and
 * load through it. Closure refs read fields of the struct passed as argument 0. Argument refs
 * start with a null value, and their Initialize must run before any push.
 */
using LLVM.Generated;
using Quasar.Compiler.CodeFactory;
using Quasar.Computations;
using Quasar.TypeSystem;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Quasar.Compiler.Backends.LLVM
{
    public partial class LLVMKernelFunctionGen : IKernelFunctionGenerator, IDisposable
    {
        /// <summary>
        /// Returns true for the six listed properties, with value set to a bool. Any other property
        /// returns false and leaves value null.
        /// </summary>
        bool IKernelFunctionGenerator.GetProperty(KernelFunctionGenProperties property, out object value)
        {
            bool hasProp = false;
            value = null;

            switch (property)
            {
                case KernelFunctionGenProperties.SupportsVariadicFunctionCall:
                case KernelFunctionGenProperties.SupportsDynKernelMemory:
                case KernelFunctionGenProperties.SupportsStructsWithPointers:
                case KernelFunctionGenProperties.SupportsFunctionPointerParameters:
                    // These four capabilities are true for every target except Generic_OpenCL and
                    // NVidia_OpenCL.
                    value = (target != LLVMTarget.Generic_OpenCL &&
                             target != LLVMTarget.NVidia_OpenCL);
                    hasProp = true;
                    break;
                case KernelFunctionGenProperties.SupportsHighlevelControlFlow:
                    value = SupportsHighlevelControlFlow();
                    hasProp = true;
                    break;
                case KernelFunctionGenProperties.SupportsNestedKernelFunctionCalls:
                    // Nested kernel function calls are reported as unsupported for every target.
                    value = false;
                    hasProp = true;
                    break;
            }

            return hasProp;
        }

        private bool SupportsHighlevelControlFlow()
        {
            // This is true only for Generic_OpenCL with a WebCL or WebGL subtarget. That is a
            // target where the four capabilities above are false.
            return target == LLVMTarget.Generic_OpenCL &&
                (subTarget == GenericCSubTargets.WebCL || subTarget == GenericCSubTargets.WebGL);
        }

        /// <summary>
        /// No code attribute is handled here; false is returned for every attribute.
        /// </summary>
        public bool ProcessCodeAttribute(CodeAttribute attr) { return false; }

        public KernelMemoryModels MemoryModel { get; set; }
        public TypeConverterDelegate TypeConverter { get; set; }
        public FunctionResolverDelegate FunctionResolver { get; set; }
        public ShowInformationDelegate ShowInformation { get; set; }
        /// <summary>
        /// Both accessors throw, so callers must not use OutputWriter with this generator.
        /// </summary>
        public TextWriter OutputWriter
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// A ref counts as a user variable when it carries an original variable name. The closure,
        /// in-argument and out-argument refs set one in their constructors.
        /// </summary>
        public bool IsUserVariable(KRef value)
        {
            Ref @ref = GetRef(value);
            return @ref.originalVarName != null;
        }

        /// <summary>
        /// Discarding a value emits nothing.
        /// </summary>
        public void Discard(KRef value) { }

        /// <summary>
        /// Pairs an LLVM argument declaration with the kernel type it was declared for.
        /// </summary>
        private struct ArgumentDecl
        {
            public LLVMArgumentDecl llvm;
            public KRef type;
            public ArgumentDecl(LLVMArgumentDecl llvm, KRef type) {
                this.llvm = llvm;
                this.type = type;
            }
        }

        public void Dispose()
        {
            // The gen field is passed by reference so that the helper can release it.
            CoreUtils.DisposeObj(ref gen);
        }

        private global::LLVM.Generated.Core.TypeRef ConvertFieldInfoType(TypedFieldInfo field)
        {
            // The field's type goes through the TypeConverter delegate first, so that delegate
            // must be assigned before this is called.
            return ConvertStructFieldType(TypeConverter(field.type));
        }

        private enum AllocationTypes { Zeros, Ones, ComplexZeros, SharedMemory, SharedMemoryZeros, Unitialized, ComplexUninitialized }
        private enum DataTypes { Complex, Real }
        /// <summary>
        /// The values are set explicitly, so reordering the members does not change their numbers.
        /// </summary>
        private enum ErrorCodes
        {
            None = 0,
            OutOfBounds = 1,
            Overflow = 2,
            UserError = 3,
            NanOrInf = 4,
            NaN = 5,
            AssertionFailed = 6,
            DynMemBlockSizeTooLarge = 7,
            DynMemOutOfMemory = 8,
            DynMemInvalidState = 9
        }

        public delegate KRef[] Generator(KRef[] args);

        private class LLVMFunctionDescriptor
        {
            public readonly string name;
            public readonly int numArgs;
            public readonly LLVMKernelFunctionGen.Generator generator;

            public LLVMFunctionDescriptor(string name, LLVMKernelFunctionGen.Generator generator) {
                this.name = name;
                this.generator = generator;
                // This is the only constructor, so numArgs is always -1.
                this.numArgs = -1;
            }
        }

        /// <summary>
        /// Base ref: pushTo pushes the LLVM value itself, and pushRefTo throws, so a plain value is
        /// read-only.
        /// </summary>
        protected class Ref
        {
            public KRef data;
            public global::LLVM.Generated.Core.ValueRef value;
            public string originalVarName;

            public Ref(KRef type, global::LLVM.Generated.Core.ValueRef value) {
                this.data = type;
                this.value = value;
            }

            public virtual void pushTo(ILLCodeGenerator gen) { gen.push(value); }
            public virtual void pushRefTo(ILLCodeGenerator gen) { throw new KernelFunctionGeneratorException("The specified value `{0}` cannot be written to!", data.ToString()); }
        }

        protected class ConstantRef : Ref
        {
            /// <summary>
            /// Keeps the managed constant next to its LLVM value.
            /// </summary>
            public object constValue;
            public ConstantRef(KRef type, global::LLVM.Generated.Core.ValueRef value, object constValue) : base(type, value) {
                this.constValue = constValue;
            }
        }

        protected class PackedVectorIndexRef : ConstantRef
        {
            /// <summary>
            /// Adds a second LLVM value, offset; the sequence value is stored as the constant.
            /// </summary>
            public global::LLVM.Generated.Core.ValueRef offset;
            public PackedVectorIndexRef(KRef type, global::LLVM.Generated.Core.ValueRef value, global::LLVM.Generated.Core.ValueRef offset, object sequenceValue) : base(type, value, sequenceValue) {
                this.offset = offset;
            }
        }

        /// <summary>
        /// Here value is the address of a storage slot. pushTo loads from it, and pushRefTo pushes
        /// the address so it can be stored to.
        /// </summary>
        protected class VariableRef : Ref
        {
            public bool isSharedMemAddr;
            public VariableRef(KRef type, global::LLVM.Generated.Core.ValueRef value) : base(type, value) { }
            public override void pushTo(ILLCodeGenerator gen) {
                gen.push(value);
                gen.load();
            }

            public override void pushRefTo(ILLCodeGenerator gen) {
                gen.push(value);
            }
        }

        protected class ClosureVariableRef : Ref
        {
            private readonly int index;
            private readonly LLVMKernelFunctionGen kfGen;

            /// <summary>
            /// The base value stays null; every access instead goes through field index of the
            /// struct passed as argument 0.
            /// </summary>
            public ClosureVariableRef(KRef type, int index, LLVMKernelFunctionGen kfGen, string name) : base(type, null) {
                this.kfGen = kfGen;
                this.index = index;
                this.originalVarName = name;
            }

            public override void pushTo(ILLCodeGenerator gen) {
                // Vector types are not read field by value; their address is taken and an aligned
                // load is done through it.
                if (data.is_vecX())
                {
                    pushRefTo(gen);     // vectors: always push a ref to XXXvecX type
                    gen.loadAligned();  // then load a '*XXXvecX' to a 'XXXvecX'
                }
                else
                {
                    gen.readArg(0);                                         // read the 1st argument
                    gen.readStructFieldIndirect(index);                     // get the field from the struct
                }
            }

            public override void pushRefTo(ILLCodeGenerator gen) {
                gen.readArg(0);                                         // read the 1st argument
                gen.readStructFieldIndirectByRef(index);                // get the address pointer onto the stack
                // The field pointer is cast to a pointer to the vecX type of the same length. For
                // example, a scalar of length 4 becomes a pointer to vecXtype(4). Other type ids
                // keep the field's own pointer type.
                switch (data.type)
                {
                    case KTypeId.scalar: gen.bitCast(gen.pointerType(null, gen.vecXtype(data.length), AddressSpace.Default)); break;
                    case KTypeId.iscalar: gen.bitCast(gen.pointerType(null, gen.ivecXtype(data.length), AddressSpace.Default)); break;
                    case KTypeId.cscalar: gen.bitCast(gen.pointerType(null, gen.cvecXtype(data.length), AddressSpace.Default)); break;
                }
            }
        }

        protected class InArgValueRef : VariableRef
        {
            public int index;
            public bool isByrefVecXArg;
            private readonly LLVMKernelFunctionGen kfGen;

            /// <summary>
            /// The value stays null until Initialize creates the slot.
            /// </summary>
            public InArgValueRef(int index, KRef type, string name, LLVMKernelFunctionGen kfGen) : base(type, null) {
                this.kfGen = kfGen;
                this.index = index;
                this.originalVarName = name;
            }

            /// <summary>
            /// Copies the incoming argument into a local slot, so later reads and writes act on
            /// that slot and not on the argument.
            /// </summary>
            public void Initialize(ILLCodeGenerator gen) {
                if (isByrefVecXArg) {
                    gen.alloc(gen.pointerType(null, kfGen.ConvertType(data), AddressSpace.Default));   // IMPORTANT: for byref vecX arguments, we alloc a pointer! Otherwise the actual type of the argument!
                }
                else {
                    gen.alloc(kfGen.ConvertType(data));
                }

                // The value of the slot just allocated becomes this ref's address, before the
                // argument is stored into it.
                value = gen.tag();
                gen.readArg(index);
                gen.store();
            }

            /// <summary>
            /// The slot of a by-reference vecX argument holds the vector's address: pushRefTo loads
            /// that address (the write target), pushTo loads the vector through it.
            /// </summary>
            public override void pushTo(ILLCodeGenerator gen) {
                base.pushTo(gen);
                if (isByrefVecXArg)
                    gen.load();
            }

            public override void pushRefTo(ILLCodeGenerator gen) {
                if (isByrefVecXArg)
                    base.pushTo(gen);
                else
                    base.pushRefTo(gen);
            }
        }

        protected class OutArgValueRef : VariableRef
        {
            public int index;
            public bool passedByRef;
            
            /// <summary>
            /// The value stays null until Initialize runs.
            /// </summary>
            public OutArgValueRef(int index, KRef type, string name) : base(type, null) {
                this.index = index;
                this.originalVarName = name;
            }

            /// <summary>
            /// When passedByRef is false, Initialize leaves value null.
            /// </summary>
            public void Initialize(ILLCodeGenerator gen) {
                if (passedByRef) {
                    gen.readArg(index);
                    // The caller's pointer argument itself becomes the slot address, so inherited
                    // loads and stores act directly on the caller's memory.
                    value = gen.Pop();
                }
            }
        }

        protected class NullRef : Ref
        {
            public readonly global::LLVM.Generated.Core.TypeRef typeRef;
            public readonly bool addPointer;

            /// <summary>
            /// The base value is null; pushTo emits a constant null pointer of typeRef instead. The
            /// inherited pushRefTo throws, so a null ref cannot be written.
            /// </summary>
            public NullRef(KRef type, global::LLVM.Generated.Core.TypeRef typeRef, bool addPointer) : base(type, null) {
                this.typeRef = typeRef;
                this.addPointer = addPointer;
            }

            public override void pushTo(ILLCodeGenerator gen) {
                gen.constNullPtr(typeRef, addPointer);
            }
        }
    }
}
