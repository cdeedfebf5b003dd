/*
 * Maps the compiler's math, atomic, address-space and barrier operations onto NVVM intrinsic calls
 * and runtime helper functions for the CUDA backend, working on the operand stack of the inherited
 * generator gen: each override pops its operands and leaves its result on that stack. The
 * inherited singleScalar flag picks the float or double variant. Where only a float variant is
 * called, operands are cast down with fpCast and the result is cast back up. Some operations are
 * built from others, such as log and exp on top of log2 and exp2, and atomic subtraction as
 * negation followed by atomic addition. defineExports emits small inline wrapper functions that
 * reuse these same emitters.
 */
using System;

using Quasar.Compiler;
using LLVM.Generated;
using TypeRef = global::LLVM.Generated.Core.TypeRef;
using ValueRef = global::LLVM.Generated.Core.ValueRef;

namespace Quasar.Compiler.Backends.LLVM
{
    internal class NVVMIntrinsicFunctionGen : LLVMIntrinsicFunctionGen
    {
        public NVVMIntrinsicFunctionGen()
            : base()
        { }

        public override void abs()
        {
            // Integer absolute value takes one operand, so no argument count is passed here,
            // unlike min and max.
            intrinsInt("llvm.nvvm.abs.i");
        }

        public override void fabs()
        {
            intrinsScalar(singleScalar ? "llvm.nvvm.fabs.f" : "llvm.nvvm.fabs.d");
        }

        public override void min()
        {
            intrinsInt("llvm.nvvm.min.i", nArgs: 2);
        }

        public override void max()
        {
            intrinsInt("llvm.nvvm.max.i", nArgs: 2);
        }

        public override void fmin()
        {
            intrinsScalar(singleScalar ? "llvm.nvvm.fmin.f" : "llvm.nvvm.fmin.d", nArgs: 2);
        }

        public override void fmax()
        {
            intrinsScalar(singleScalar ? "llvm.nvvm.fmax.f" : "llvm.nvvm.fmax.d", nArgs: 2);
        }

        /// <summary>
        /// Casts the value on top of the stack to 32-bit float. It is used around float-only
        /// intrinsics when the scalar type is double.
        /// </summary>
        void double2single()
        {
            gen.fpCast(gen.float32_TYPE);
        }
        /// <summary>
        /// Casts the value on top of the stack back to 64-bit float after a float-only intrinsic
        /// has run.
        /// </summary>
        void single2double()
        {
            gen.fpCast(gen.float64_TYPE);
        }

        /// <summary>
        /// Only a float approximate sine is called. In double mode the operand is narrowed first
        /// and the result widened afterwards, so the result carries only single precision.
        /// </summary>
        public override void sin()
        {
            if (singleScalar)
            {
                intrinsScalar("llvm.nvvm.sin.approx.f");
            }
            else
            {
                // The cast must come before the call because the intrinsic is declared with a
                // float32 argument and a float32 result.
                double2single();
                intrins("llvm.nvvm.sin.approx.f", gen.float32_TYPE, gen.float32_TYPE);
                single2double();
            }
        }

        public override void cos()
        {
            if (singleScalar)
            {
                intrinsScalar("llvm.nvvm.cos.approx.f");
            }
            else
            {
                double2single();
                intrins("llvm.nvvm.cos.approx.f", gen.float32_TYPE, gen.float32_TYPE);
                single2double();
            }
        }

        /// <summary>
        /// Both branches use the round-to-nearest sqrt variant and differ only in the float or
        /// double suffix.
        /// </summary>
        public override void fsqrt()
        {
            if (singleScalar)
            {
                intrinsScalar("llvm.nvvm.sqrt.rn.f");
            }
            else
            {
                intrinsScalar("llvm.nvvm.sqrt.rn.d");
            }
        }

        public override void frsqrt()
        {
            intrinsScalar(singleScalar ? "llvm.nvvm.rsqrt.approx.f" : "llvm.nvvm.rsqrt.approx.d");
        }

        public override void floor()
        {
            intrinsScalar(singleScalar ? "llvm.nvvm.floor.f" : "llvm.nvvm.floor.d");
        }

        public override void ceil()
        {
            intrinsScalar(singleScalar ? "llvm.nvvm.ceil.f" : "llvm.nvvm.ceil.d");
        }

        public override void round()
        {
            intrinsScalar(singleScalar ? "llvm.nvvm.round.f" : "llvm.nvvm.round.d");
        }

        /// <summary>
        /// Computes ln(x) as log2(x) * ln 2. For x = 8, log2 gives 3, and 3 * 0.6931 ≈ 2.079.
        /// </summary>
        public override void log()
        {
            log2();
            gen.constScalar(Math.Log(2));
            gen.mulScalar();
        }

        public override void log2()
        {
            intrinsScalar(singleScalar ? "llvm.nvvm.lg2.approx.f" : "llvm.nvvm.lg2.approx.d");
        }

        /// <summary>
        /// Computes log10(x) as log2(x) * log10(2). For x = 1000, log2 gives about 9.966, and 9.966
        /// * 0.30103 ≈ 3.
        /// </summary>
        public override void log10()
        {
            log2();
            gen.constScalar(Math.Log10(2));
            gen.mulScalar();
        }

        /// <summary>
        /// Computes e^x as 2^(x / ln 2). The operand is scaled before exp2 runs. For x = 1, x *
        /// 1.4427 = 1.4427, and 2^1.4427 ≈ 2.718.
        /// </summary>
        public override void exp()
        {
            gen.constScalar(1/Math.Log(2));
            gen.mulScalar();
            exp2();
        }

        public override void exp2()
        {
            intrinsScalar(singleScalar ? "llvm.nvvm.ex2.approx.f" : "llvm.nvvm.ex2.approx.d");
        }

        public override void fsaturate()
        {
            intrinsScalar(singleScalar ? "llvm.nvvm.saturate.f" : "llvm.nvvm.saturate.d");
        }

        /// <summary>
        /// Integer power goes through the scalar path. Both operands are converted to scalar, fpow
        /// runs, and the result is converted back to int. The exponent is popped first because it
        /// sits on top of the stack, and the base is pushed back first so fpow sees the same order.
        /// </summary>
        public override void pow()
        {
            var exp = gen.Pop();
            var expConst = global::LLVM.Generated.Core.isConstant(exp);
            var baseVal = gen.Pop();
            gen.push(baseVal);
            gen.i2f(gen.scalar_TYPE);
            gen.push(exp);
            gen.i2f(gen.scalar_TYPE);
            fpow();
            gen.f2i(gen.int_TYPE);
        }

        /// <summary>
        /// When the exponent is a constant positive whole number, the power is unrolled at compile
        /// time by repeated squaring. Any other exponent, including zero, negatives, fractions or a
        /// runtime value, becomes a call to the nvptx_pow helper.
        /// </summary>
        public override void fpow()
        {
            var exp = gen.Pop();
            var expConst = global::LLVM.Generated.Core.isConstant(exp);
            var baseVal = gen.Pop();

            if (expConst)
            { 
                // Reading the real value is only reached when isConstant returned true for the
                // popped exponent.
                double expVal = global::LLVM.Core.constRealGetValue(exp);
                int iExp = (int)expVal;
                // The check expVal == iExp rejects fractional exponents such as 2.5, because the
                // int cast truncates that to 2.
                if (expVal == iExp && expVal > 0)
                {
                    // The accumulator starts at 1.0 and stays on the stack. Each odd bit
                    // multiplies it by the current power of the base. For exponent 5: the
                    // accumulator becomes b, the base becomes b^2; then with bit 0 the base
                    // becomes b^4; then the accumulator becomes b * b^4 = b^5 and the loop ends.
                    gen.constScalar(1.0);
                    for (; iExp > 0; iExp /= 2)
                    {
                        if ((iExp & 1) > 0)
                        {
                            gen.push(baseVal);
                            gen.mulScalar();
                        }
                        // Squares the current base with dup and mul, then pops the square back
                        // into baseVal. This leaves only the accumulator on the stack for the next
                        // round.
                        gen.push(baseVal);
                        gen.dup();
                        gen.mulScalar();
                        baseVal = gen.Pop();
                    }
                    // Returning here skips the runtime call. The accumulator left on the stack is
                    // the result.
                    return;
                }
            }

            // The operands are pushed back in base-then-exponent order because both were popped
            // earlier for the constant check.
            gen.push(baseVal);
            gen.push(exp);
            intrinsScalar(!singleScalar ? "nvptx_powd" : "nvptx_powf", nArgs: 2);
        }
    
        /// <summary>
        /// Expects a pointer to scalar and a scalar operand on the stack. Each supported operator
        /// maps to an intrinsic or helper taking (pointer, scalar) and returning scalar. Any other
        /// operator throws NotImplementedException.
        /// </summary>
        public override void fatomicOp(OperatorTypes op)
        {
            var float2_TYPE = gen.pointerType("scalar*", gen.scalar_TYPE, AddressSpace.Default);
            switch (op)
            {
                case OperatorTypes.OP_ADD_ASSIGN: intrins(!singleScalar ? "datomicadd" : "llvm.nvvm.atomic.load.add.f32.p0f32", gen.scalar_TYPE, float2_TYPE, gen.scalar_TYPE); break;
                // Subtraction negates the operand on top of the stack and then recurses into the
                // add case. This reuses the atomic add.
                case OperatorTypes.OP_SUB_ASSIGN: gen.opScalar(OperatorTypes.OP_NEGATE); fatomicOp(OperatorTypes.OP_ADD_ASSIGN); break;
                case OperatorTypes.OP_MULTIPLY_ASSIGN: intrins(!singleScalar ? "datomicmul" : "fatomicmul", gen.scalar_TYPE, float2_TYPE, gen.scalar_TYPE); break;
                case OperatorTypes.OP_DIVIDE_ASSIGN: intrins(!singleScalar ? "datomicdiv" : "fatomicdiv", gen.scalar_TYPE, float2_TYPE, gen.scalar_TYPE); break;
                case OperatorTypes.OP_POW_ASSIGN: intrins(!singleScalar ? "datomicpow" : "fatomicpow", gen.scalar_TYPE, float2_TYPE, gen.scalar_TYPE); break;
                case OperatorTypes.OP_MIN_ASSIGN: intrins(!singleScalar ? "datomicmin" : "fatomicmin", gen.scalar_TYPE, float2_TYPE, gen.scalar_TYPE); break;
                case OperatorTypes.OP_MAX_ASSIGN: intrins(!singleScalar ? "datomicmax" : "fatomicmax", gen.scalar_TYPE, float2_TYPE, gen.scalar_TYPE); break;
                default: throw new NotImplementedException("Atomic operation has not been implemented!");
            }
        }

        /// <summary>
        /// Works like fatomicOp but for int operands and int pointers. The found flag is set in
        /// each handled case, so any operator not listed throws after the switch.
        /// </summary>
        public override void atomicOp(OperatorTypes op)
        {
            TypeRef int2_TYPE;

            bool found = false;
            switch (op)
            {
                case OperatorTypes.OP_ADD_ASSIGN: int2_TYPE = gen.pointerType("int*", gen.int_TYPE, AddressSpace.Default); intrins("llvm.nvvm.atomic.add.gen.i.sys.i32.p0i32", gen.int_TYPE, int2_TYPE, gen.int_TYPE); found = true; break;
                // Subtraction is negate-then-add, as in the float version.
                case OperatorTypes.OP_SUB_ASSIGN: gen.opInt(OperatorTypes.OP_NEGATE); atomicOp(OperatorTypes.OP_ADD_ASSIGN); found = true; break;
                case OperatorTypes.OP_MULTIPLY_ASSIGN: int2_TYPE = gen.pointerType("int*", gen.int_TYPE, AddressSpace.Default); intrins("atomicmul", gen.int_TYPE, int2_TYPE, gen.int_TYPE); found = true; break;
                case OperatorTypes.OP_DIVIDE_ASSIGN: int2_TYPE = gen.pointerType("int*", gen.int_TYPE, AddressSpace.Default); intrins("atomicdiv", gen.int_TYPE, int2_TYPE, gen.int_TYPE); found = true; break;
                case OperatorTypes.OP_POW_ASSIGN: int2_TYPE = gen.pointerType("int*", gen.int_TYPE, AddressSpace.Default); intrins("atomicpow", gen.int_TYPE, int2_TYPE, gen.int_TYPE); found = true; break;
                case OperatorTypes.OP_MIN_ASSIGN: int2_TYPE = gen.pointerType("int*", gen.int_TYPE, AddressSpace.Default); intrins("atomicmin", gen.int_TYPE, int2_TYPE, gen.int_TYPE); found = true; break;
                case OperatorTypes.OP_MAX_ASSIGN: int2_TYPE = gen.pointerType("int*", gen.int_TYPE, AddressSpace.Default); intrins("atomicmax", gen.int_TYPE, int2_TYPE, gen.int_TYPE); found = true; break;
                case OperatorTypes.OP_AND_ASSIGN: int2_TYPE = gen.pointerType("int*", gen.int_TYPE, AddressSpace.Default); intrins("atomicand", gen.int_TYPE, int2_TYPE, gen.int_TYPE); found = true; break;
                case OperatorTypes.OP_OR_ASSIGN: int2_TYPE = gen.pointerType("int*", gen.int_TYPE, AddressSpace.Default); intrins("atomicor", gen.int_TYPE, int2_TYPE, gen.int_TYPE); found = true; break;
                case OperatorTypes.OP_XOR_ASSIGN: int2_TYPE = gen.pointerType("int*", gen.int_TYPE, AddressSpace.Default); intrins("atomicxor", gen.int_TYPE, int2_TYPE, gen.int_TYPE); found = true; break;
            }
            if(!found) { throw new NotImplementedException("Atomic operation has not been implemented!"); }
        }

        /// <summary>
        /// Converts a shared-space pointer to a generic pointer. Pointers to scalar use the
        /// intrinsic directly, matched by comparing the underlying type handles. Other element
        /// types are bitcast to a shared scalar pointer, converted, then bitcast to a generic
        /// pointer of elemType.
        /// </summary>
        public override void ptrSharedToGeneric(TypeRef elemType)
        {
            if (elemType.Ptr == gen.scalar_TYPE.Ptr)
            {

                intrins(!singleScalar ? "llvm.nvvm.ptr.shared.to.gen.p0f64.p3f64" : "llvm.nvvm.ptr.shared.to.gen.p0f32.p3f32",
                    gen.pointerType(null, elemType, AddressSpace.Default), gen.pointerType(null, elemType, AddressSpace.CUDA_Shared));
            }
            else
            {
                var float3_TYPE = gen.pointerType(null, gen.scalar_TYPE, AddressSpace.CUDA_Shared);
                var float2_TYPE = gen.pointerType(null, gen.scalar_TYPE, AddressSpace.Default);
                var otherFloat2_TYPE = gen.pointerType(null, elemType, AddressSpace.Default);

                gen.bitCast(float3_TYPE);
                intrins(!singleScalar ? "llvm.nvvm.ptr.shared.to.gen.p0f64.p3f64" : "llvm.nvvm.ptr.shared.to.gen.p0f32.p3f32", float2_TYPE, float3_TYPE);
                gen.bitCast(otherFloat2_TYPE);
            }
        }

        /// <summary>
        /// Converts a global-space pointer to a generic pointer. Non-scalar element types go
        /// through the i8 pointer variant of the intrinsic instead of the scalar one.
        /// </summary>
        public override void ptrGlobalToGeneric(TypeRef elemType)
        {
            if (elemType.Ptr == gen.scalar_TYPE.Ptr)
            {

                intrins(!singleScalar ? "llvm.nvvm.ptr.global.to.gen.p0f64.p1f64" : "llvm.nvvm.ptr.global.to.gen.p0f32.p1f32",
                    gen.pointerType(null, elemType, AddressSpace.Default), gen.pointerType(null, elemType, AddressSpace.CUDA_Global));
            }
            else
            {
                var byte2_TYPE = gen.byte_TYPE;
                var byte3_TYPE = gen.pointerType(null, byte2_TYPE, AddressSpace.CUDA_Global);
                var byte1_TYPE = gen.pointerType(null, byte2_TYPE, AddressSpace.Default);
                var otherFloat2_TYPE = gen.pointerType(null, elemType, AddressSpace.Default);

                gen.bitCast(byte3_TYPE);
                intrins("llvm.nvvm.ptr.global.to.gen.p0i8.p1i8", byte1_TYPE, byte3_TYPE);
                // The final bitcast is skipped when the generic byte pointer and the target
                // pointer print as the same type. This happens when elemType is the byte type
                // itself.
                if (global::LLVM.Generated.Core.printTypeToString(byte1_TYPE) != global::LLVM.Generated.Core.printTypeToString(otherFloat2_TYPE))
                {
                    gen.bitCast(otherFloat2_TYPE);
                }
            }
        }

        /// <summary>
        /// Converts a generic pointer to a shared-space pointer, mirroring ptrSharedToGeneric in
        /// the other direction.
        /// </summary>
        public override void ptrGenericToShared(TypeRef elemType)
        {
            if (elemType.Ptr == gen.scalar_TYPE.Ptr)
            {

                intrins(!singleScalar ? "llvm.nvvm.ptr.gen.to.shared.p3f64.p0f64" : "llvm.nvvm.ptr.gen.to.shared.p3f32.p0f32",
                    gen.pointerType(null, elemType, AddressSpace.CUDA_Shared), gen.pointerType(null, elemType, AddressSpace.Default));
            }
            else
            {
                var float2_TYPE = gen.pointerType(null, gen.scalar_TYPE, AddressSpace.Default);
                var float3_TYPE = gen.pointerType(null, gen.scalar_TYPE, AddressSpace.CUDA_Shared);
                var otherFloat3_TYPE = gen.pointerType(null, elemType, AddressSpace.CUDA_Shared);

                gen.bitCast(float2_TYPE);
                intrins(!singleScalar ? "llvm.nvvm.ptr.gen.to.shared.p3f64.p0f64" : "llvm.nvvm.ptr.gen.to.shared.p3f32.p0f32", float3_TYPE, float2_TYPE);
                gen.bitCast(otherFloat3_TYPE);
            }
        }
        
        /// <summary>
        /// The barrier call takes no operands and produces a void result.
        /// </summary>
        public override void barrier()
        {
            intrins("llvm.nvvm.barrier0", gen.void_TYPE);
        }

        /// <summary>
        /// Every wrapper follows the same sequence: beginFunction, readArg for each parameter, the
        /// operation, retArg, then endFunction. The argument declarations are shared between
        /// wrappers of the same type. The local gen is the field cast to LLVMCodeGenerator, which
        /// is needed for beginFunction and the PTX register accessors used below.
        /// </summary>
        public override void defineExports()
        {
            var gen = (LLVMCodeGenerator)this.gen;
            var float2 = new LLVMArgumentDecl(gen.float32_TYPE, new KRef(KTypeId.scalar), "a");
            var float3 = new LLVMArgumentDecl(gen.float32_TYPE, new KRef(KTypeId.scalar), "b");
            var double2 = new LLVMArgumentDecl(gen.float64_TYPE, new KRef(KTypeId.scalar), "a");
            var double3 = new LLVMArgumentDecl(gen.float64_TYPE, new KRef(KTypeId.scalar), "b");
            var int2 = new LLVMArgumentDecl(gen.int_TYPE, new KRef(KTypeId.iscalar), "a");
            var int3 = new LLVMArgumentDecl(gen.int_TYPE, new KRef(KTypeId.iscalar), "b");

            var inline = FunctionFlags.Inline;

            gen.beginFunction("min", gen.int_TYPE, AddressSpace.Default, inline, int2, int3);
            gen.readArg(0); gen.readArg(1);
            // Calls the same emitter used for inline min, so the wrapper and inline code produce
            // identical instructions.
            min();
            gen.retArg();
            gen.endFunction();

            gen.beginFunction("max", gen.int_TYPE, AddressSpace.Default, inline, int2, int3);
            gen.readArg(0); gen.readArg(1);
            max();
            gen.retArg();
            gen.endFunction();

            gen.beginFunction("fmaxf", gen.float32_TYPE, AddressSpace.Default, inline, float2, float3);
            gen.readArg(0); gen.readArg(1);
            intrins("llvm.nvvm.fmax.f", gen.float32_TYPE, gen.float32_TYPE, gen.float32_TYPE);
            gen.retArg();
            gen.endFunction();

            gen.beginFunction("fminf", gen.float32_TYPE, AddressSpace.Default, inline, float2, float3);
            gen.readArg(0); gen.readArg(1);
            intrins("llvm.nvvm.fmin.f", gen.float32_TYPE, gen.float32_TYPE, gen.float32_TYPE);
            gen.retArg();
            gen.endFunction();

            gen.beginFunction("fmaxf", gen.float32_TYPE, AddressSpace.Default, inline, float2, float3);
            gen.readArg(0); gen.readArg(1);
            intrins("llvm.nvvm.fmax.f", gen.float32_TYPE, gen.float32_TYPE, gen.float32_TYPE);
            gen.retArg();
            gen.endFunction();

            gen.beginFunction("fmind", gen.float64_TYPE, AddressSpace.Default, inline, double2, double3);
            gen.readArg(0); gen.readArg(1);
            intrins("llvm.nvvm.fmin.d", gen.float64_TYPE, gen.float64_TYPE, gen.float64_TYPE);
            gen.retArg();
            gen.endFunction();

            gen.beginFunction("fmaxd", gen.float64_TYPE, AddressSpace.Default, inline, double2, double3);
            gen.readArg(0); gen.readArg(1);
            intrins("llvm.nvvm.fmax.d", gen.float64_TYPE, gen.float64_TYPE, gen.float64_TYPE);
            gen.retArg();
            gen.endFunction();

            gen.beginFunction("__sqrtf", gen.float32_TYPE, AddressSpace.Default, inline, float2);
            gen.readArg(0);
            intrins("llvm.nvvm.sqrt.rn.f", gen.float32_TYPE, gen.float32_TYPE);
            gen.retArg();
            gen.endFunction();

            declScalarMethod("__fabsf", "llvm.nvvm.fabs.f", gen.float32_TYPE, inline, float2);
            declScalarMethod("__fabsd", "llvm.nvvm.fabs.d", gen.float64_TYPE, inline, double2);
            declScalarMethod("__floorf", "llvm.nvvm.floor.f", gen.float32_TYPE, inline, float2);
            declScalarMethod("__floord", "llvm.nvvm.floor.d", gen.float64_TYPE, inline, double2);
            declScalarMethod("__fsinf_approx", "llvm.nvvm.sin.approx.f", gen.float32_TYPE, inline, float2);
            declScalarMethod("__fcosf_approx", "llvm.nvvm.cos.approx.f", gen.float32_TYPE, inline, float2);
            declScalarMethod("__lg2f", "llvm.nvvm.lg2.approx.f", gen.float32_TYPE, inline, float2);

            gen.beginFunction("__ex2f", gen.float32_TYPE, AddressSpace.Default, inline, float2);
            gen.readArg(0);
            intrins("llvm.nvvm.ex2.approx.f", gen.float32_TYPE, gen.float32_TYPE);
            gen.retArg();
            gen.endFunction();

            gen.beginFunction("__fmul_rz", gen.float32_TYPE, AddressSpace.Default, inline, float2, float3);
            gen.readArg(0); gen.readArg(1);
            intrins("llvm.nvvm.mul.rz.f", gen.float32_TYPE, gen.float32_TYPE, gen.float32_TYPE);
            gen.retArg();
            gen.endFunction();

            gen.beginFunction("__fadd_rn", gen.float32_TYPE, AddressSpace.Default, inline, float2, float3);
            gen.readArg(0); gen.readArg(1);
            intrins("llvm.nvvm.add.rn.f", gen.float32_TYPE, gen.float32_TYPE, gen.float32_TYPE);
            gen.retArg();
            gen.endFunction();

            gen.beginFunction("atomicCAS32", gen.int_TYPE, AddressSpace.Default, inline,
                new LLVMArgumentDecl(gen.pint_TYPE, new KRef(KTypeId.iscalar), "a"),
                new LLVMArgumentDecl(gen.int_TYPE, new KRef(KTypeId.iscalar), "b"),
                new LLVMArgumentDecl(gen.int_TYPE, new KRef(KTypeId.iscalar), "c"));
            gen.readArg(0); gen.readArg(1); gen.readArg(2);
            // compareExchange consumes the pointer, the compare value and the new value read from
            // the three arguments.
            gen.compareExchange();
            // On LLVM 3.6 or later, field 0 of the compare-exchange result is extracted. That
            // field is the value loaded from memory, so the function returns a plain int instead
            // of the pair.
            if (global::LLVM.Core.getVersion() >= new Version("3.6"))
            {
                gen.readStructField(0);
            }
            gen.retArg();
            gen.endFunction();

            gen.beginFunction("atomicCAS64", gen.long_TYPE, AddressSpace.Default, inline,
                new LLVMArgumentDecl(gen.plong_TYPE, new KRef(KTypeId.iscalar), "a"),
                new LLVMArgumentDecl(gen.long_TYPE, new KRef(KTypeId.iscalar), "b"),
                new LLVMArgumentDecl(gen.long_TYPE, new KRef(KTypeId.iscalar), "c"));
            gen.readArg(0); gen.readArg(1); gen.readArg(2);
            gen.compareExchange();
            if (global::LLVM.Core.getVersion() >= new Version("3.6"))
            {
                gen.readStructField(0);
            }
            gen.retArg();
            gen.endFunction();

            // Linearizes the three-dimensional thread index as (tid0 * bd1 + tid1) * bd2 + tid2.
            // For tid = (1,2,3) and blockDim = (4,5,6), this gives (1*5+2)*6+3 = 45. blockDim[0]
            // is never read here.
            gen.beginFunction("__threadidx", gen.int_TYPE, AddressSpace.Default, inline);
            gen.call(gen.PTX.threadIdx[0], 0);
            for (int i = 1; i < 3; i++)
            {
                gen.call(gen.PTX.blockDim[i], 0); gen.mulInt();
                gen.call(gen.PTX.threadIdx[i], 0); gen.addInt();
            }
            gen.retArg();
            gen.endFunction();
            // Linearizes the block index the same way, using blockCnt as the per-dimension sizes
            // instead of blockDim.
            gen.beginFunction("__blockidx", gen.int_TYPE, AddressSpace.Default, inline);
            gen.call(gen.PTX.blockIdx[0], 0);
            for (int i = 1; i < 3; i++)
            {
                gen.call(gen.PTX.blockCnt[i], 0); gen.mulInt();
                gen.call(gen.PTX.blockIdx[i], 0); gen.addInt();
            }
            gen.retArg();
            gen.endFunction();

            // Multiplies all three block dimensions. For blockDim = (4,5,6), this returns 120.
            gen.beginFunction("__threadcnt", gen.int_TYPE, AddressSpace.Default, inline);
            gen.call(gen.PTX.blockDim[0], 0);
            for (int i = 1; i < 3; i++)
            {
                gen.call(gen.PTX.blockDim[i], 0); gen.mulInt();
            }
            gen.retArg();
            gen.endFunction();
        }

        /// <summary>
        /// Emits a one-argument wrapper named name that calls intrinsName. The parameter type and
        /// the return type are both type.
        /// </summary>
        void declScalarMethod(string name, string intrinsName, TypeRef type, FunctionFlags flags, LLVMArgumentDecl arg1)
        {
            gen.beginFunction(name, type, AddressSpace.Default, flags, arg1);
            gen.readArg(0);
            intrins(intrinsName, type, type);
            gen.retArg();
            gen.endFunction();
        }

        /// <summary>
        /// Calls a float-only helper whatever the scalar type is. In double mode, the top nArgs
        /// values are narrowed to float32 and the result is widened back to double.
        /// </summary>
        void intrinsFloat32(string name, int nArgs = 1)
        {
            TypeRef[] argTypes = new TypeRef[nArgs];
            for (int i = 0; i < argTypes.Length; i++) { argTypes[i] = gen.float32_TYPE; }

            if (!singleScalar)
            {
                ValueRef[] args = new ValueRef[nArgs];
                // Pops into the array from its end so that args[0] holds the deepest value, which
                // is the first argument. For atan2 with a stack of [y, x], x goes to args[1] and y
                // to args[0]. Pushing them back in index order restores y then x.
                for (int i = 0; i < nArgs; i++) { args[nArgs - 1 - i] = gen.Pop(); }

                for (int i = 0; i < nArgs; i++)
                {
                    gen.push(args[i]);
                    double2single();
                }
            }
            intrins(name, gen.float32_TYPE, argTypes);

            if (!singleScalar)
            {
                single2double();
            }
        }

        public override void atan()
        {
            // Only the float helper is called for the inverse trigonometric and hyperbolic
            // functions, so double inputs lose precision through intrinsFloat32.
            intrinsFloat32("nvptx_atanf", 1);
        }
        public override void atan2()
        {
            intrinsFloat32("nvptx_atan2f", 2);
        }
        public override void asin()
        {
            intrinsFloat32("nvptx_asinf", 1);
        }
        public override void acos()
        {
            intrinsFloat32("nvptx_acosf", 1);
        }
        public override void asinh()
        {
            intrinsFloat32("nvptx_asinhf", 1);
        }
        public override void acosh()
        {
            intrinsFloat32("nvptx_acoshf", 1);
        }
        public override void atanh()
        {
            intrinsFloat32("nvptx_atanhf", 1);
        }
        public override void erf()
        {
            // The error function and gamma helpers each have separate double and float names, so
            // no narrowing is needed, unlike the atan family.
            intrinsScalar(!singleScalar ? "nvptx_erfd" : "nvptx_erff", 1);
        }
        public override void erfc()
        {
            intrinsScalar(!singleScalar ? "nvptx_erfcd" : "nvptx_erfcf", 1);
        }
        public override void erfinv()
        {
            intrinsScalar(!singleScalar ? "nvptx_erfinvd" : "nvptx_erfinvf", 1);
        }
        public override void erfcinv()
        {
            intrinsScalar(!singleScalar ? "nvptx_erfcinvd" : "nvptx_erfcinvf", 1);
        }
        public override void lgamma()
        {
            intrinsScalar(!singleScalar ? "nvptx_lgammad" : "nvptx_lgammaf", 1);
        }
        public override void tgamma()
        {
            intrinsScalar(!singleScalar ? "nvptx_tgammad" : "nvptx_tgammaf", 1);
        }
    }
}
