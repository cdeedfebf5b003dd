using System;

namespace Quasar.Compiler.Backends.CUDA
{
    public partial class CuKernelFunctionGen
    {
        /// <summary>
        /// Drops the function being built. Nothing of it has reached the output yet (EndFunction
        /// writes it), so its state is discarded; the next BeginFunction starts afresh.
        /// </summary>
        public void CancelFunction()
        {
            writer = null;
            statements = null;
            inArgs = null;
            outArgs = null;
            variables = null;
        }

        /// <summary>
        /// The built-in functions made by CreateCoreFunctions, by name (overloads in order).
        /// </summary>
        private SortedListEx<string, KFunction[]> FunctionsGlobal { get; set; }

        /// <summary>
        /// The namespace that qualifies the names of the built-in functions of this back-end.
        /// </summary>
        private string FunctionNamespace
        {
            get { return GetType().Name; }
        }

        /// <summary>
        /// Emits a call of a built-in function of FunctionsGlobal, which is built on first use.
        /// </summary>
        private KRef[] EmitCoreFunction(string name, KRef[] args)
        {
            if (FunctionsGlobal == null)
                CreateCoreFunctions();
            KFunction[] overloads;
            if (!FunctionsGlobal.TryGetValue(name, out overloads))
                throw new InvalidOperationException(string.Format("Built-in function `{0}` is not available in kernel functions!", name));
            return overloads[0].Emit(args);
        }

        private KRef[] EmitSizeFunction(KRef[] args) { return EmitCoreFunction("size", args); }
        private KRef[] EmitPrintfFunction(KRef[] args) { return EmitCoreFunction("printf", args); }
        private KRef[] EmitZerosFunction(KRef[] args) { return EmitCoreFunction("zeros", args); }
        private KRef[] EmitCZerosFunction(KRef[] args) { return EmitCoreFunction("czeros", args); }
        private KRef[] EmitOnesFunction(KRef[] args) { return EmitCoreFunction("ones", args); }
        private KRef[] EmitSharedFunction(KRef[] args) { return EmitCoreFunction("shared", args); }
        private KRef[] EmitSharedZerosFunction(KRef[] args) { return EmitCoreFunction("shared_zeros", args); }
        private KRef[] EmitCSharedFunction(KRef[] args) { return EmitCoreFunction("cshared", args); }
        private KRef[] EmitCSharedZerosFunction(KRef[] args) { return EmitCoreFunction("cshared_zeros", args); }
        private KRef[] EmitUninitFunction(KRef[] args) { return EmitCoreFunction("uninit", args); }
        private KRef[] EmitUninitTmatFunction(KRef[] args) { return EmitCoreFunction("uninit[T]", args); }
        private KRef[] EmitCUninitFunction(KRef[] args) { return EmitCoreFunction("cuninit", args); }
        private KRef[] EmitSharedTmatFunction(KRef[] args) { return EmitCoreFunction("shared[T]", args); }
        private KRef[] EmitSharedZerosTmatFunction(KRef[] args) { return EmitCoreFunction("shared_zeros[T]", args); }
        private KRef[] EmitSumFunction(KRef[] args) { return EmitCoreFunction("sum", args); }
        private KRef[] EmitProdFunction(KRef[] args) { return EmitCoreFunction("prod", args); }
        private KRef[] EmitMeanFunction(KRef[] args) { return EmitCoreFunction("mean", args); }
        private KRef[] EmitAssertFunction(KRef[] args) { return EmitCoreFunction("assert", args); }
        private KRef[] EmitReshapeFunction(KRef[] args) { return EmitCoreFunction("reshape", args); }
        private KRef[] EmitStaticReshapeFunction(KRef[] args) { return EmitCoreFunction("static_reshape", args); }
        private KRef[] EmitInd2PosFunction(KRef[] args) { return EmitCoreFunction("ind2pos", args); }
        private KRef[] EmitPos2IndFunction(KRef[] args) { return EmitCoreFunction("pos2ind", args); }
        private KRef[] EmitPos2IndChkFunction(KRef[] args) { return EmitCoreFunction("pos2indchk", args); }

        /// <summary>
        /// pow(x, y): an integer base is raised as a float.
        /// </summary>
        private KRef[] EmitPowFunction(KRef[] args)
        {
            if (args.Length != 2) throw new KernelFunctionGeneratorException("pow expects two arguments!");
            var x = GetVariable(args[0]);
            var y = GetVariable(args[1]);
            var resType = x.data.is_integer() ? x.data.as_float() : x.data;
            return new[] { EmitExpression("pow({0}, {1})", resType, x, y) };
        }

        /// <summary>
        /// numel(x): known at compile time for scalars and fixed-length vectors.
        /// </summary>
        private KRef[] EmitNumelFunction(KRef[] args)
        {
            if (args.Length != 1) throw new KernelFunctionGeneratorException("numel expects one argument!");
            var x = GetVariable(args[0]);
            if (x.data.is_scalar()) return new[] { EmitConstant(1) };
            if (x.data.type == KTypeId.vecX || x.data.type == KTypeId.ivecX || x.data.type == KTypeId.cvecX) return new[] { EmitConstant(x.data.length) };
            return new[] { EmitIntScalarExpression("numel({0})", x) };
        }

        /// <summary>
        /// ndims(x): the number of dimensions of the type of x, known at compile time.
        /// </summary>
        private KRef[] EmitNdimsFunction(KRef[] args)
        {
            if (args.Length != 1) throw new KernelFunctionGeneratorException("ndims expects one argument!");
            return new[] { EmitConstant(GetVariable(args[0]).data.GetTypeInfo().max_dims) };
        }

        private KRef[] EmitIntFunction(KRef[] args)
        {
            return EmitConversion("int", args, x => x.as_integer(), x => x.is_integer());
        }

        private KRef[] EmitFloatFunction(KRef[] args)
        {
            return EmitConversion("float", args, x => x.as_float(), x => x.is_float());
        }

        /// <summary>
        /// int(x), float(x): a cast, unless x already has the type.
        /// </summary>
        private KRef[] EmitConversion(string name, KRef[] args, Func<KRef, KRef> target, Func<KRef, bool> hasType)
        {
            if (args.Length != 1) throw new KernelFunctionGeneratorException("{0} expects one argument!", name);
            if (hasType(args[0])) return args;
            CastTypes castType;
            return new[] { EmitCast(args[0].ref_id, target(args[0]), out castType) };
        }

        /// <summary>
        /// print(a, b, ...): one printf call with a conversion per value, separated by spaces.
        /// </summary>
        private KRef[] EmitPrintFunction(KRef[] args)
        {
            var format = new System.Text.StringBuilder();
            var printCall = new ExpressionBuilder();
            foreach (var arg in args)
            {
                if (format.Length > 0) format.Append(' ');
                string conv = arg.type == KTypeId.iscalar || arg.type == KTypeId.ivecX ? "%d" : arg.type == KTypeId.@string || arg.type == KTypeId.type_info ? "%s" : "%g";
                if (arg.type == KTypeId.cscalar)
                    format.Append("%g+%gi");
                else if (arg.type == KTypeId.vecX || arg.type == KTypeId.ivecX || arg.type == KTypeId.cvecX)
                    format.Append("[" + string.Join(",", System.Linq.Enumerable.Repeat(arg.type == KTypeId.cvecX ? "%g+%gi" : conv, arg.length)) + "]");
                else
                    format.Append(conv);
            }
            printCall.Append("printf(\"" + format + "\\n\"");
            foreach (var arg in args)
            {
                printCall.Append(", ");
                PrintElement(printCall, arg);
            }
            printCall.Append(")");
            AddMiscStatement(printCall, true);
            return new KRef[0];
        }

        private KRef[] EmitMaxValueFunction(KRef[] args)
        {
            return EmitNumericLimit("maxvalue", "max", args);
        }

        private KRef[] EmitMinValueFunction(KRef[] args)
        {
            return EmitNumericLimit("minvalue", "lowest", args);
        }

        /// <summary>
        /// maxvalue(T), minvalue(T): the limits of a type, or of the type of a value.
        /// </summary>
        private KRef[] EmitNumericLimit(string name, string limit, KRef[] args)
        {
            if (args.Length != 1) throw new KernelFunctionGeneratorException("{0} expects one argument!", name);
            var type = args[0].type == KTypeId.type_info ? TypeConverter(args[0].type_info.GetElementType()) : args[0].get_elem_type();
            return new[] { EmitExpression(string.Format("std::numeric_limits<{0}>::{1}()", TranslateTypeName(type, TypeConverter), limit), type) };
        }

        /// <summary>
        /// [s, c] = sincos(x): both results from one call.
        /// </summary>
        private KRef[] EmitSinCosFunction(KRef[] args)
        {
            if (args.Length != 1) throw new KernelFunctionGeneratorException("sincos expects one argument!");
            var x = GetVariable(args[0]);
            var resType = x.data.is_integer() ? x.data.as_float() : x.data;
            var s = CreateVariable(resType);
            var c = CreateVariable(resType);
            AddMiscStatement("sincos({0}, &{1}, &{2})", x, s, c);
            return new[] { s.data, c.data };
        }

        /// <summary>
        /// The launch parameters of a CPU kernel: the arguments _gridDim, _blockDim (int3) and
        /// _nThreads (int) of the generated function.
        /// </summary>
        private KRef[] EmitCPU_gridDim(KRef[] args) { return new[] { EmitExpression("_gridDim", new KRef(KTypeId.ivecX, 3)) }; }
        private KRef[] EmitCPU_blockDim(KRef[] args) { return new[] { EmitExpression("_blockDim", new KRef(KTypeId.ivecX, 3)) }; }
        private KRef[] EmitCPU_nThreads(KRef[] args) { return new[] { EmitExpression("_nThreads", new KRef(KTypeId.iscalar)) }; }

        private KRef[] EmitCPU_stackalloc(KRef[] args) { throw UnsupportedCpuFunction("$cpu_stackalloc"); }
        private KRef[] EmitCPU_setupsharedmem(KRef[] args) { throw UnsupportedCpuFunction("$cpu_setupsharedmem"); }
        private KRef[] EmitCPU_tls(KRef[] args) { throw UnsupportedCpuFunction("$cpu_tls"); }

        /// <summary>
        /// $cpu_release(x): the CPU skeleton releases a reference-counted local at the end of the
        /// kernel body.
        /// </summary>
        private KRef[] EmitCPU_release(KRef[] args)
        {
            if (args.Length != 1) throw new KernelFunctionGeneratorException("$cpu_release expects one argument!");
            EmitRelease(args[0]);
            return new KRef[0];
        }

        /// <summary>
        /// The thread-block state machine of the CPU skeleton (per-thread records: $cpu_stackalloc,
        /// $cpu_tls, $cpu_setupsharedmem) needs runtime support that this generator does not have.
        /// </summary>
        private Exception UnsupportedCpuFunction(string name)
        {
            return new KernelFunctionGeneratorException("{0}: kernels with per-thread block state are not supported by the CPU back-end!", name);
        }

        /// <summary>
        /// shared_init: the start of a block of shared memory that reuses the memory of the block
        /// before it, so the threads of the block synchronize first.
        /// </summary>
        private KRef[] EmitSharedInit(KRef[] args)
        {
            EmitKeyword(KeywordTypes.KW_SYNCTHREADS, new KRef[0]);
            return new KRef[0];
        }
    }
}
