using System;
using System.IO;

using QDataSet = System.Tuple<System.Action, System.Collections.Generic.HashSet<uint>, System.Collections.Generic.Dictionary<ulong, uint>, uint>;
using System.Collections.Generic;
using Quasar.TypeSystem;
using Quasar.Computations;

namespace Quasar.Compiler.Backends.CUDA
{
	public partial class CuKernelFunctionGen : IKernelFunctionGenerator, IDisposable
    {
        public CuKernelFunctionGen(
            CompiledProgram program,
            CompilerSettings compilerSettings,
            PlatformTargets platformTarget,
            TextWriter stdOut)
        {
            this.program = program;
            this.compilerSettings = compilerSettings;
            this.stdOut = stdOut;
            this.typeEnvironment = compilerSettings.typeEnvironment;
            this.outputStream = new MemoryStream();
            this.fileWriter = new StreamWriter(outputStream);
            this.userFunctions = new Dictionary<string, Computations.FunctionDescriptor>();
            this.printLineNumberInfo = (compilerSettings.BackEndCPUOptimizationMode == BackEndOptimizationModes.Debug && (platformTarget & PlatformTargets.CPU) > 0) || compilerSettings.BackEndOutputLineInfo;
            
			if (platformTarget == PlatformTargets.Default)
				platformTarget = PlatformTargets.CPU | PlatformTargets.NVidia_CUDA;
			
			this.platformTarget = platformTarget;
			
			this.backendSupportsDollarSign = false;

            if (compilerSettings.BackEndGenerateHumanReadableCode)
                EnableHumanReadableCode();

            WriteHeader();

            builtinFunctions = new Dictionary<QFunctionKey, BuiltinFunctionDescriptor>();

            RegisterFunction(new BuiltinFunctionDescriptor("asin")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("acos")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("atan")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("atan2")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat,
                numArgs = 2
            });

            RegisterFunction(new BuiltinFunctionDescriptor("ceil")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("round")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("cos")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("sin")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("exp")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("log")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("exp2")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("floor")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("frac")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("log2")
            {
                options = BuiltinFunctionDescriptor.Options.None
            });

            RegisterFunction(new BuiltinFunctionDescriptor("log10")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("max")
            {
                options = BuiltinFunctionDescriptor.Options.None,
                numArgs = 2
            });

            RegisterFunction(new BuiltinFunctionDescriptor("min")
            {
                options = BuiltinFunctionDescriptor.Options.None,
                numArgs = 2
            });

            RegisterFunction(new BuiltinFunctionDescriptor("max")
            {
                options = BuiltinFunctionDescriptor.Options.ScalarResult | BuiltinFunctionDescriptor.Options.EnableMatrixOp,
                numArgs = 1
            });

            RegisterFunction(new BuiltinFunctionDescriptor("min")
            {
                options = BuiltinFunctionDescriptor.Options.ScalarResult | BuiltinFunctionDescriptor.Options.EnableMatrixOp,
                numArgs = 1
            });

            RegisterFunction(new BuiltinFunctionDescriptor("saturate")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("sign")
            {
                options = BuiltinFunctionDescriptor.Options.None
            });

            RegisterFunction(new BuiltinFunctionDescriptor("sqrt")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("tan")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("rsqrt")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("rcp_rn")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });
            RegisterFunction(new BuiltinFunctionDescriptor("rcp_rz")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });
            RegisterFunction(new BuiltinFunctionDescriptor("rcp_ru")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });
            RegisterFunction(new BuiltinFunctionDescriptor("div_approx")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat,
                numArgs = 2
            });
            RegisterFunction(new BuiltinFunctionDescriptor("sinh")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("cosh")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("tanh")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("asinh")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("acosh")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("atanh")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("erf")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("erfc")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("erfinv")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("erfcinv")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("lgamma")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("tgamma")
            {
                options = BuiltinFunctionDescriptor.Options.CastToFloat
            });

            RegisterFunction(new BuiltinFunctionDescriptor("isnan")
            {
                mappedName = "_isnan_",
                options = BuiltinFunctionDescriptor.Options.IntegerResult
            });

            RegisterFunction(new BuiltinFunctionDescriptor("isinf")
            {
                mappedName = "_isinf_",
                options = BuiltinFunctionDescriptor.Options.IntegerResult
            });

            RegisterFunction(new BuiltinFunctionDescriptor("isfinite")
            {
                mappedName = "_isfinite_",
                options = BuiltinFunctionDescriptor.Options.IntegerResult
            });

            RegisterFunction(new BuiltinFunctionDescriptor("and")
            {
                mappedName = "_and_",
                options = BuiltinFunctionDescriptor.Options.IntegerOnly | BuiltinFunctionDescriptor.Options.PreservesPrecision,
                numArgs = 2
            });

            RegisterFunction(new BuiltinFunctionDescriptor("or")
            {
                mappedName = "_or_",
                options = BuiltinFunctionDescriptor.Options.IntegerOnly | BuiltinFunctionDescriptor.Options.PreservesPrecision,
                numArgs = 2
            });

            RegisterFunction(new BuiltinFunctionDescriptor("xor")
            {
                mappedName = "_xor_",
                options = BuiltinFunctionDescriptor.Options.IntegerOnly | BuiltinFunctionDescriptor.Options.PreservesPrecision,
                numArgs = 2
            });

            RegisterFunction(new BuiltinFunctionDescriptor("not")
            {
                mappedName = "_not_",
                options = BuiltinFunctionDescriptor.Options.IntegerOnly | BuiltinFunctionDescriptor.Options.PreservesPrecision,
                numArgs = 1
            });

            RegisterFunction(new BuiltinFunctionDescriptor("shl")
            {
                mappedName = "_shl_",
                options = BuiltinFunctionDescriptor.Options.IntegerOnly | BuiltinFunctionDescriptor.Options.PreservesPrecision,
                numArgs = 2
            });

            RegisterFunction(new BuiltinFunctionDescriptor("shr")
            {
                mappedName = "_shr_",
                options = BuiltinFunctionDescriptor.Options.IntegerOnly | BuiltinFunctionDescriptor.Options.PreservesPrecision,
                numArgs = 2
            });

            RegisterFunction(new BuiltinFunctionDescriptor("mirror_ext")
            {
                options = BuiltinFunctionDescriptor.Options.None,
                numArgs = 2
            });

            RegisterFunction(new BuiltinFunctionDescriptor("periodize")
            {
                options = BuiltinFunctionDescriptor.Options.None,
                numArgs = 2
            });

            RegisterFunction(new BuiltinFunctionDescriptor("clamp")
            {
                options = BuiltinFunctionDescriptor.Options.None,
                numArgs = 2
            });

            RegisterFunction(new BuiltinFunctionDescriptor("conj")
            {
                options = BuiltinFunctionDescriptor.Options.None
            });

            RegisterFunction(new BuiltinFunctionDescriptor("pow", EmitPowFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("dotprod")
            {
                options = BuiltinFunctionDescriptor.Options.EnableMatrixOp,
                numArgs = 2,
                retType = new KRef(KTypeId.scalar)
            });

            RegisterFunction(new BuiltinFunctionDescriptor("lerp")
            {
                options = BuiltinFunctionDescriptor.Options.None,
                numArgs = 3
            });

            RegisterFunction(new BuiltinFunctionDescriptor("numel", EmitNumelFunction));
            RegisterFunction(new BuiltinFunctionDescriptor("ndims", EmitNdimsFunction));
            
            RegisterFunction(new BuiltinFunctionDescriptor("int", EmitIntFunction));
            RegisterFunction(new BuiltinFunctionDescriptor("float", EmitFloatFunction));
            RegisterFunction(new BuiltinFunctionDescriptor("complex", EmitComplexFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("cast", EmitCastFunction));
            RegisterFunction(new BuiltinFunctionDescriptor("abs", EmitAbsFunction));
            RegisterFunction(new BuiltinFunctionDescriptor("copy", EmitCopyFunction));
            RegisterFunction(new BuiltinFunctionDescriptor("real", EmitRealFunction));
            RegisterFunction(new BuiltinFunctionDescriptor("imag", EmitImagFunction));
            RegisterFunction(new BuiltinFunctionDescriptor("angle", EmitAngleFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("mod")
            {
                numArgs = 2,
                options = BuiltinFunctionDescriptor.Options.None,
            });

            RegisterFunction(new BuiltinFunctionDescriptor("size", EmitSizeFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("printf", EmitPrintfFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("zeros", EmitZerosFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("czeros", EmitCZerosFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("ones", EmitOnesFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("shared", EmitSharedFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("shared_zeros", EmitSharedZerosFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("cshared", EmitCSharedFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("cshared_zeros", EmitCSharedZerosFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("uninit", EmitUninitFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("uninit_T", EmitUninitTmatFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("cuninit", EmitCUninitFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("shared_T", EmitSharedTmatFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("shared_zeros_T", EmitSharedZerosTmatFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("sum", EmitSumFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("prod", EmitProdFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("mean", EmitMeanFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("assert", EmitAssertFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("print", EmitPrintFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("reshape", EmitReshapeFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("static_reshape", EmitStaticReshapeFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("ind2pos", EmitInd2PosFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("pos2ind", EmitPos2IndFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("pos2indchk", EmitPos2IndChkFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("maxvalue", EmitMaxValueFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("minvalue", EmitMinValueFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("sincos", EmitSinCosFunction));

            RegisterFunction(new BuiltinFunctionDescriptor("$cpu_gridDim", EmitCPU_gridDim));

            RegisterFunction(new BuiltinFunctionDescriptor("$cpu_blockDim", EmitCPU_blockDim));

            RegisterFunction(new BuiltinFunctionDescriptor("$cpu_nThreads", EmitCPU_nThreads));

            RegisterFunction(new BuiltinFunctionDescriptor("$cpu_stackalloc", EmitCPU_stackalloc));
            
            RegisterFunction(new BuiltinFunctionDescriptor("$cpu_setupsharedmem", EmitCPU_setupsharedmem));
            
            RegisterFunction(new BuiltinFunctionDescriptor("$cpu_tls", EmitCPU_tls));

            RegisterFunction(new BuiltinFunctionDescriptor("$cpu_release", EmitCPU_release));

            RegisterFunction(new BuiltinFunctionDescriptor("shared_init", EmitSharedInit));
        }

        protected virtual void WriteHeader()
        {
            if ((this.platformTarget & ~(PlatformTargets.CPU | PlatformTargets.NVidia_CUDA)) > 0)
				throw new ArgumentException("The CUDA back-end can only handle CPU and NVidia PTX targets!");

            if (this.platformTarget == PlatformTargets.CPU)
                fileWriter.WriteLine("// Autogenerated C++ file.");
            else
                fileWriter.WriteLine("// Autogenerated CUDA C file.");

			fileWriter.WriteLine("// Generated by Quasar C++/CUDA back-end compiler (build date {0})", RuntimeSystem.GetBuildDate().ToString("yyyy/MM/dd"));
			fileWriter.WriteLine("// Please do not edit this file, as the content may automatically be overwritten");

            fileWriter.WriteLine("#define DYNAMIC_KERNEL_MEM_MB {0}", compilerSettings.KernelDynamicMemory);
            fileWriter.WriteLine("#define DYNAMIC_KERNEL_MAX_BS {0}", compilerSettings.KernelDynamicMemoryMaxBlocksize);

            if (compilerSettings.PerformOutOfBoundChecks)
                fileWriter.WriteLine("#define CHECK_UNSAFE_BOUNDS");

            if (compilerSettings.PerformNanOrInfChecks)
                fileWriter.WriteLine("#define CHECK_NAN_OR_INF");

            if (compilerSettings.PerformNanChecks)
                fileWriter.WriteLine("#define CHECK_NAN");

            fileWriter.WriteLine("#include \"quasar.h\"");
            fileWriter.WriteLine("#include \"quasar_ncube.h\"");

            if (this.platformTarget == PlatformTargets.CPU)
            {
                fileWriter.WriteLine("#ifdef USE_HOST_API");
                fileWriter.WriteLine("#include \"quasar_host.h\"");
                fileWriter.WriteLine("#include \"quasar_dsl.h\"");
                fileWriter.WriteLine("#include <utility>");
                if (this.platformTarget == PlatformTargets.CPU)
                    fileWriter.WriteLine("static quasar::IQuasarHost* host;");
                fileWriter.WriteLine("#endif");
            }
            else if (this.platformTarget == PlatformTargets.NVidia_CUDA)
            {
                fileWriter.WriteLine("#ifdef USE_COOPERATIVE_THREADING");
                fileWriter.WriteLine("#include <cooperative_groups.h>");
                fileWriter.WriteLine("namespace cg = cooperative_groups;");
                fileWriter.WriteLine("#endif");
            }


            fileWriter.WriteLine(String.Empty);

            fileWriter.WriteLine("using namespace quasar;");

            if (this.platformTarget == PlatformTargets.NVidia_CUDA)
            {
                fileWriter.WriteLine("#ifdef USE_TENSOR_CORE");
                fileWriter.WriteLine("#include <mma.h>");
                fileWriter.WriteLine("using namespace nvcuda;");
                fileWriter.WriteLine("#endif");
			}
        }

        private KRef EmitIntegerCast(KRef arg1, QTypeInfo resultType)
        {
            CuKernelFunctionGen.Variable var = GetVariable(arg1);

            if (var.constant != null && resultType.access_modifier == 0)
            {
                string postfix = string.Empty;
                string prefix = string.Empty;
                switch (resultType.flags & QTypeInfo.Flags.Integer_PrecisionMask)
                {
                    case QTypeInfo.Flags.Integer_int8:
                        prefix = "(char)";
                        break;

                    case QTypeInfo.Flags.Integer_uint8:
                        prefix = "(uchar)";
                        break;

                    case QTypeInfo.Flags.Integer_int16:
                        prefix = "(int16_t)";
                        break;

                    case QTypeInfo.Flags.Integer_uint16:
                        prefix = "(uint16_t)";
                        break;

                    case QTypeInfo.Flags.Integer_uint32:
                        postfix = "u";
                        break;

                    case QTypeInfo.Flags.Integer_int64:
                        postfix = "ll";
                        break;

                    case QTypeInfo.Flags.Integer_uint64:
                        postfix = "ull";
                        break;
                }
                return EmitExpression(string.Format($"{prefix}{var.constant.ToString()}{postfix}"), TypeConverter(resultType));
            }
            else
            {
                string castType = "ConvUnchecked";

                if ((resultType.access_modifier & ~AccessModifiers.none) == AccessModifiers.@checked)
                    castType = "ConvChecked";
                else if ((resultType.access_modifier & ~AccessModifiers.none) == AccessModifiers.@unchecked)
                    castType = "ConvUnchecked";
                else if ((resultType.access_modifier & ~AccessModifiers.none) == AccessModifiers.sat)
                    castType = "ConvSaturated";

                return EmitExpression("autocast_int<{0}, {1}>({2})", TypeConverter(resultType),
                    TranslateTypeName(resultType, TypeConverter, true, false, false), new ConstantExpr<string>(castType), var);
            }
        }

        public PlatformTargets PlatformTarget => platformTarget;

    }
}
