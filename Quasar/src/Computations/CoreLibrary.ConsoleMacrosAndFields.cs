/*
 * Implements a group of built-in functions for the runtime. They convert raw element arrays into
 * GDI+ bitmaps and Cairo surfaces, time and pause execution, print and raise errors, evaluate
 * source strings at runtime, answer target and function-type macros, choose a kernel
 * implementation, convert between cell and ordinary matrices, access object fields and split
 * linear indices into positions. Almost every built-in takes and returns QValue, and its
 * attributes carry the help text, return-type hints and flags such as side effects. Several
 * functions read the static ComputationEngine for engine properties, the evaluation stack or the
 * type environment. error() serves as a helper that always throws.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Drawing.Imaging;
using System.ComponentModel;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.Interpreter;
using Quasar.TypeSystem;
namespace Quasar.Computations
{
    public static partial class CoreLibrary
    {
        /// <summary>
        /// Builds a 64-bit-per-pixel ARGB bitmap from a row-major element array, with dims[0] as
        /// the height and dims[1] as the width. A missing or unit third dimension gives grayscale,
        /// and 3 or 4 channels give RGB or RGBA. Each output pixel takes four 16-bit words.
        /// Elements pass through Clip16 and are written row by row into the locked pixel memory.
        /// </summary>
        public unsafe static Bitmap BitmapFromData_16bpp<T>(T[] data, int[] dims)
        {
            // Grayscale when the array is two-dimensional or has a single channel, e.g. dims [480,
            // 640] or [480, 640, 1].
            bool flag = ((dims.Length == 2) || (dims[2] == 1));
            int num = dims[0];
            int num2 = dims[1];
            // Rectangle and Bitmap take width before height, so num2 (dims[1]) comes first here
            // although dims stores rows first.
            Rectangle rect = new Rectangle(0, 0, num2, num);
            Bitmap bitmap = new Bitmap(num2, num, PixelFormat.Format64bppArgb);
            BitmapData bitmapdata = bitmap.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format64bppArgb);
            // Rejects every channel count other than 1, 3 or 4; for example dims [h, w, 2] throws
            // here.
            if ((!flag && (dims[2] != 3)) && (dims[2] != 4))
            {
                throw new InvalidOperationException("An RGB/RGBA image with three or four colour channels is expected!");
            }
            for (int i = 0; i < num; i++)
            {
                // Rows start Stride bytes apart, and Stride may exceed 8 * width, so the row
                // pointer is computed in bytes before being viewed as 16-bit words.
                ushort* numPtr = (ushort*) (((byte*) bitmapdata.Scan0.ToPointer()) + (i * bitmapdata.Stride));
                if (!flag && (dims[2] == 3))
                {
                    for (int j = 0; j < num2; j++)
                    {
                        // The source holds three consecutive elements per pixel; for row i = 1,
                        // column j = 2 and width 4 the base index is 3 * (1 * 4 + 2) = 18, and
                        // element 20 goes to word 0 while element 18 goes to word 2.
                        numPtr[4 * j] = Clip16<T>(data[3 * ((i * num2) + j) + 2]);
                        numPtr[(4 * j) + 1] = Clip16<T>(data[3 * ((i * num2) + j) + 1]);
                        numPtr[(4 * j) + 2] = Clip16<T>(data[3 * ((i * num2) + j)]);
                        // RGB input has no alpha, so the fourth word is set to its maximum and the
                        // pixel is fully opaque.
                        numPtr[(4 * j) + 3] = 0xffff;
                    }
                    continue;
                }
                if (!flag && (dims[2] == 4))
                {
                    for (int k = 0; k < num2; k++)
                    {
                        // The four-channel path writes source channels 2, 1 and 0 into words 0, 1
                        // and 2, as the RGB path does, and takes alpha from source channel 3.
                        numPtr[4 * k] = Clip16<T>(data[(4 * ((i * num2) + k)) + 2]);
                        numPtr[(4 * k) + 1] = Clip16<T>(data[(4 * ((i * num2) + k)) + 1]);
                        numPtr[(4 * k) + 2] = Clip16<T>(data[4 * ((i * num2) + k)]);
                        numPtr[(4 * k) + 3] = Clip16<T>(data[(4 * ((i * num2) + k)) + 3]);
                    }
                    continue;
                }
                for (int m = 0; m < num2; m++)
                {
                    // One element per pixel at index i * num2 + m is copied into all three colour
                    // words, e.g. row 2, column 5 of a 10-wide image reads element 25; alpha is
                    // again fully opaque.
                    numPtr[4 * m] = numPtr[(4 * m) + 1] = numPtr[(4 * m) + 2] = Clip16<T>(data[(i * num2) + m]);
                    numPtr[(4 * m) + 3] = 0xffff;
                }
            }
            // The pixel writes are committed by unlocking before the bitmap is handed to the
            // caller, who then owns it.
            bitmap.UnlockBits(bitmapdata);
            return bitmap;
        }

        /// <summary>
        /// Dispatches on the element type: the two 16-bit integer types use the 16-bit path, while
        /// the 8-bit integer and floating-point types use BitmapFromData_8bpp. The Array is cast to
        /// the matching element array, so it must really have that element type.
        /// </summary>
        public static Bitmap BitmapFromData(MatrixElemTypeId elemTypeId, Array data, int[] dims)
        {
            switch (elemTypeId)
            {
                case MatrixElemTypeId.Int8:
                    return BitmapFromData_8bpp<sbyte>((sbyte[])data, dims, 0);
                case MatrixElemTypeId.Int16:
                    return BitmapFromData_16bpp<short>((short[]) data, dims);
                case MatrixElemTypeId.UInt8:
                    return BitmapFromData_8bpp<byte>((byte[]) data, dims, 0);
                case MatrixElemTypeId.UInt16:
                    return BitmapFromData_16bpp<ushort>((ushort[]) data, dims);
                case MatrixElemTypeId.Single:
                    return BitmapFromData_8bpp<float>((float[]) data, dims, 0);
                case MatrixElemTypeId.Double:
                    return BitmapFromData_8bpp<double>((double[]) data, dims, 0);
            }
            // Any other element type, for example a cell matrix of QValues, ends here with
            // NotImplementedException.
            throw new NotImplementedException(string.Format("Data type ({0}) not supported for this operation!", elemTypeId.ToString()));
        }

        /// <summary>
        /// Same dispatch as BitmapFromData but with no 16-bit cases, so Int16 and UInt16 data throw
        /// here even though BitmapFromData accepts them.
        /// </summary>
        public static Cairo.ImageSurface CairoSurfaceFromData(MatrixElemTypeId elemTypeId, Array data, int[] dims)
        {
            switch (elemTypeId)
            {
                case MatrixElemTypeId.Int8:
                    return CairoSurfaceFromData_8bpp<sbyte>((sbyte[]) data, dims, 0);
                case MatrixElemTypeId.UInt8:
                    return CairoSurfaceFromData_8bpp<byte>((byte[]) data, dims, 0);
                case MatrixElemTypeId.Single:
                    return CairoSurfaceFromData_8bpp<float>((float[]) data, dims, 0);
                case MatrixElemTypeId.Double:
                    return CairoSurfaceFromData_8bpp<double>((double[]) data, dims, 0);
            }
            throw new NotImplementedException(string.Format("Data type ({0}) not supported for this operation!", elemTypeId.ToString()));
        }

        [Category("Built-in functions"), Description("Function: tic\n\nSet a timer to be read by the next call to toc.\n\n:function [] = tic()\n\nSee also:\n<toc>\n\n"), Function(flags=BuiltInFunctionFlags.HintNonParallelizable | BuiltInFunctionFlags.HasSideEffects, maxArguments=0)]
        public static QValue tic()
        {
            // Starts the timer kept by CoreUtils, which the next toc call reads.
            CoreUtils.Tic();
            return QValue.Empty;
        }

        [ReturnValue(QValue.Types.QVT_SCALAR), Category("Built-in functions"), Function(flags=BuiltInFunctionFlags.HintNonParallelizable | BuiltInFunctionFlags.HasSideEffects), Description("Function: toc\n\nPrint and return the time elapsed since the last tic\n\n:function y = toc(varargs)\n\nParameters:\nvarargs - the message to print to the console\ny - the number of seconds passed since the last tic\n\nNotes:\n+By default `toc()` writes to the console. This can be avoided by passing an empty string as parameter `toc(\"\")`.\n\nSee also:\n<tic>\n\n")]
        public static QValue toc(params QValue[] args)
        {
            // Label passed to CoreUtils.Toc when the caller gives none.
            string str = "Operation";
            // Only a call with exactly one string argument replaces the label; no arguments,
            // several arguments or a non-string argument keep "Operation". The scalar returned is
            // whatever CoreUtils.Toc reports.
            if ((args.Length == 1) && (args[0].type == QValue.Types.QVT_STRING))
            {
                str = (string) args[0].value;
            }
            return new QValue(CoreUtils.Toc(str));
        }

        [ReturnValue(QValue.Types.QVT_UNTYPEDOBJECT), Category("Built-in functions"), Description("Function: struct\n\nCreates an empty untyped object, which can be used to store data.\nNote that this function is deprecated. Please use object() instead.\n\n: function y = struct()\n\n")]
        public static QValue @struct()
        {
            // Behaves the same as object() below; the two differ only in the ReturnValue attribute
            // used for type inference.
            return new QValue(QValue.Types.QVT_UNTYPEDOBJECT, new QObject());
        }

        [ReturnValue(typeof(TypeInference), "object_speculator"), Category("Built-in functions"), Description("Function: object\n\nCreates an empty untyped object, which can be used to store data.\n\n: function y = object()\n\n")]
        public static QValue @object()
        {
            return new QValue(QValue.Types.QVT_UNTYPEDOBJECT, new QObject());
        }

        [Category("Built-in functions"), Function(flags=BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.HasSideEffects), Description("Function: print\n\nPrints text to the console\n\n:function [] = print(varargs)\n\n")]
        public static QValue print(params QValue[] vals)
        {
            // All arguments are joined into one builder and written as a single console line, so
            // print() with no arguments writes an empty line.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < vals.Length; i++)
            {
                // Void values, such as results of functions that return nothing, contribute no
                // text.
                if (vals[i].type == QValue.Types.QVT_VOID)
                {
                    continue;
                }
                // Values that implement ISafeStringConvertible print themselves into the shared
                // builder with fixed arguments; every other value falls back to ToString.
                if (vals[i].value is ISafeStringConvertible)
                {
                    ((ISafeStringConvertible) vals[i].value).PrintToStringBuilder(sb, 0x400, true, true, null);
                    continue;
                }
                // Arguments are appended with no separator, so print("a", 1) yields "a1".
                sb.Append(vals[i].ToString());
            }
            StdOut.WriteLine(sb.ToString());
            return QValue.Empty;
        }

        [Category("Built-in functions"), Function(flags=BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.HasSideEffects), Description("Function: error\n\nGenerates an error with the specified message\n\n:function [] = error(varargs)\n\n")]
        public static QValue error(params QValue[] vals)
        {
            // The message is every argument's ToString joined with no separator, the same way
            // strcat joins its arguments.
            StringBuilder builder = new StringBuilder();
            foreach (QValue val in vals)
            {
                builder.Append(val.ToString());
            }
            // Always throws, so calls to error() never return; other built-ins here rely on that.
            throw new QException(builder.ToString()).GetThrowable();
        }

        [Function(flags=BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.HasSideEffects), Description("Function: assert\n\nAsserts that x is true, and generates an error otherwise (if x is false)\n\n:function [] = assert(x)\n\nParameters:\nx - the condition to test.\n\nNotes:\no The function assert() may trigger a compiler error, if the compiler is already\nsure that x will always be false.\no The function assert() may also be used to give certain hints to the compiler,\nfor example, about the type of a given variable.\n\nExample:\n: function y = do_something(x : ??)\n:     assert(type(x, \"vec[int]\"))\n: end\n\n"), Category("Built-in functions")]
        public static QValue assert(params QValue[] vals)
        {
            // An assert with no arguments passes silently.
            if (vals.Length == 0)
            {
                return QValue.Empty;
            }
            QValue value2 = vals[0];
            // Only scalars, real matrices and complex matrices are tested; strings, objects and
            // other types are rejected as an argument error rather than treated as a failed
            // assertion.
            if (((value2.type != QValue.Types.QVT_SCALAR) && (value2.type != QValue.Types.QVT_MATRIX)) && (value2.type != QValue.Types.QVT_COMPLEXMATRIX))
            {
                throw new ArgumentException("assert: Invalid argument type!");
            }
            bool flag = true;
            switch (value2.type)
            {
                case QValue.Types.QVT_SCALAR:
                    flag = value2.ToBoolean();
                    break;

                case QValue.Types.QVT_MATRIX:
                {
                    Matrix matrix = (Matrix) value2.value;
                    matrix.BeginRead();
                    // A matrix fails as soon as one element equals zero, and the scan stops at
                    // that element. An empty matrix has no elements to check, so it passes.
                    for (int k = 0; (k < matrix.numel) && flag; k++)
                    {
                        if (matrix[k] == 0.0)
                        {
                            flag = false;
                        }
                    }
                    break;
                }
                case QValue.Types.QVT_COMPLEXMATRIX:
                {
                    ComplexMatrix cMat = (ComplexMatrix) value2.value;
                    cMat.BeginRead();
                    // Complex elements are compared against 0.0 in the same way, so only an
                    // element equal to zero fails the assertion.
                    for (int k = 0; (k < cMat.numel) && flag; k++)
                    {
                        if (cMat[k] == 0.0)
                        {
                            flag = false;
                        }
                    }
                    break;
                }
            }
            if (!flag)
            {
                // The tested value is overwritten with a message prefix so that the remaining
                // arguments become the message text. For example, assert(x > 0, "x must be
                // positive") raises "Assertion failed. x must be positive". The caller's argument
                // array is modified in place.
                vals[0].type = QValue.Types.QVT_STRING;
                vals[0].value = "Assertion failed. ";
                // error() always throws, so the Empty return below is reached only when the
                // assertion holds.
                error(vals);
            }
            return QValue.Empty;
        }

        [Description("Function: strcat\n\nConcatenates strings\n\n:function y = strcat(varargs)\n\n"), Category("Built-in functions"), ReturnValue(QValue.Types.QVT_STRING)]
        public static QValue strcat(params QValue[] value)
        {
            // Non-string arguments are converted with ToString, so strcat("n=", 3) produces a
            // string that ends in 3.
            StringBuilder builder = new StringBuilder();
            foreach (QValue val in value)
            {
                builder.Append(val.ToString());
            }
            return new QValue(QValue.Types.QVT_STRING, builder.ToString());
        }

        [Description("Function: factorial\n\nReturns x!\n\n:function y = factorial(x)\n\n"), Category("Built-in functions"), ReturnValue(QValue.Types.QVT_SCALAR)]
        public static QValue factorial(QValue a)
        {
            // The argument is converted with ToInt before Math2.Fac computes the factorial.
            return new QValue(Quasar.Computations.Math.Math2.Fac(a.ToInt()));
        }

        [Function(flags=BuiltInFunctionFlags.HasSideEffects), Description("Function: eval\n\nDynamic expression evaluation\n\n:function y = eval(expr : string)\n\nString expressions can be parsed and evaluated at runtime using the eval(.) function. For example:\n:val = eval(\"(x) -> 3*eye(x)\")(8)\nHere, the eval function parses the string expression `(x) -> 3*eye(x)` and returns a corresponding\nlambda expression. This lambda expression can then be evaluated at the same speed as 'regular' lambda\nexpressions. This can be useful for simulations (e.g. passing functions through the command line).\n\n"), Category("Built-in functions")]
        public static QValue eval(QValue x)
        {
            // Without an engine there is no evaluation stack, and the function returns Empty
            // instead of evaluating.
            IComputationEngine computationEngine = ComputationEngine;
            if (computationEngine == null)
            {
                return QValue.Empty;
            }
            if (x.type != QValue.Types.QVT_STRING)
            {
                // A non-string argument is returned as the result. Retain counts the extra
                // reference the caller now holds.
                x.Retain();
                return x;
            }
            string key = (string) x.value;
            PostFixExpression expression;
            // Compiled expressions are cached by their exact source text, so repeated eval calls
            // on the same string skip ExpressionCompiler.
            if (!expressionCache.TryGetValue(key, out expression))
            {
                expression = ExpressionCompiler.CompileExpression(key);
                expressionCache[key] = expression;
            }
            IEvaluationStack evaluationStack = computationEngine.EvaluationStack;
            // The stack depth is recorded before evaluation so the number of results the
            // expression pushed can be read from the difference afterwards.
            int count = evaluationStack.Count;
            CompiledProgram prog = new CompiledProgram();
            DirectInterpreter interpreter = new DirectInterpreter(prog, computationEngine, false, false);
            interpreter.EvaluateExpression(expression);
            QValue qVar;
            // A difference of 0 means no result and 1 means one result, which is popped. Anything
            // larger is reported as multiple outputs.
            switch ((evaluationStack.Count - count))
            {
                case 0:
                    qVar = QValue.Empty;
                    break;

                case 1:
                    qVar = evaluationStack.PopValue();
                    break;

                default:
                    throw new InvalidOperationException("eval: only single output arguments are supported!");
            }
            // The interpreter is disposed only for results that hold plain data: scalars, complex
            // values, strings and matrices whose elements are not reference-counted. Other
            // results, such as a lambda returned by an expression like the one in the description,
            // leave it undisposed.
            switch (qVar.type)
            {
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_COMPLEXSCALAR:
                case QValue.Types.QVT_COMPLEXMATRIX:
                case QValue.Types.QVT_STRING:
                    interpreter.Dispose();
                    break;

                case QValue.Types.QVT_MATRIX:
                    if (!((Matrix) qVar.value).IsElemRefCountable)
                    {
                        interpreter.Dispose();
                    }
                    break;
            }
            return qVar;
        }

        [Function(flags=BuiltInFunctionFlags.HasSideEffects), Description("Function: pause\n\nDelays the program for \"delay\" milliseconds\n\n:function [] = pause(delay)\n\nParameters:\ndelay - the delay time, in milliseconds\n\n"), Category("Built-in functions")]
        public static QValue pause(QValue delay)
        {
            // The delay is in milliseconds and one DateTime tick is 100 ns, so it is multiplied by
            // 10000. For example, 250 ms becomes 2,500,000 ticks past the current UTC time.
            double num = delay.ToDouble();
            long ticks = DateTime.UtcNow.Ticks;
            DateTime now;
            long num3 = ticks + ((long) (num * 10000.0));
            // The do-while pumps the message loop at least once, even for a zero or negative
            // delay. It then keeps pumping until the deadline passes, so the UI stays responsive.
            // The wait is a polling loop, not a sleep.
            do
            {
                RuntimeSystem.HandleMessageLoop(false);
                now = DateTime.UtcNow;
            }
            while (now.Ticks < num3);
            return QValue.Empty;
        }

        [Function(alias="$ftype"), Description("Function: $ftype\n\nMacro function for checking the type of the function in which the macro is used. Possible options are:\n* $ftype(\"__kernel__\") returns true if we are inside a kernel function\n* $ftype(\"__device__\"): true if inside a device function\n* $ftype(\"__host__\"): true if inside a host function.\nThe macro is mainly useful in combination with reductions.\n\n:function y = $ftype(type: string)\n\nParameters:\ntype - the function type that needs to be checked."), ReturnValue(QValue.Types.QVT_SCALAR), Category("Built-in functions")]
        public static QValue ftype(QValue value)
        {
            // At runtime only the string "__host__" yields true; "__kernel__", "__device__" and
            // any other text yield false.
            return new QValue((value.ToString() == "__host__"));
        }

        [Function(alias="$target", flags=BuiltInFunctionFlags.Parallelizable), Category("Built-in functions"), Description("Function: $target\n\nMacro function for checking whether the specified target is currently active.\n\nUsage:\n\n:function result = $target(name : string)\n\nParamters:\nname - the name of the target platform being checked: \"cpu\", \"nvidia_cuda\", \"nvidia_opencl\", \"amd_opencl\", \"nvidia\", \"amd\", \"gpu\", \"opencl\")"), ReturnValue(QValue.Types.QVT_SCALAR)]
        public static QValue target(QValue name)
        {
            // error() throws, so a non-string name never reaches the parse below.
            if (name.type != QValue.Types.QVT_STRING)
            {
                error(new QValue[] { (QValue) "($target) First parameter must be a string!" });
            }
            PlatformTargets targets;
            // Parsing ignores case, so "CPU" and "cpu" name the same target; an unknown name
            // throws through error().
            if (!Enum.TryParse<PlatformTargets>(name.ToString(), true, out targets))
            {
                error(new QValue[] { (QValue) "($target) Invalid target platform identifier: ", name });
            }
            object obj2;
            // An engine that does not report its supported targets is treated as supporting none
            // of them.
            if (!ComputationEngine.QueryProperty(EngineProperties.SupportedPlatformTargets, 0, out obj2))
            {
                return new QValue(0.0);
            }
            PlatformTargets targets2 = (PlatformTargets) obj2;
            // True when the requested target shares any flag with the engine's supported targets.
            if ((targets2 & targets) > 0)
            {
                return new QValue(1.0);
            }
            return new QValue(0.0);
        }

        /// <summary>
        /// The host side of a kernel compiled for several targets: the compiler passes the leading
        /// arguments of the parallel_do (the dimensions and the kernel arguments) and a cell with
        /// the implementations, and launches the one whose index is returned. Only implementations
        /// compiled for a target of the engine can run; when several can, an engine with a load
        /// balancer (CUDA) chooses among them, otherwise the first is taken.
        /// </summary>
        [Function(alias="schedule"), Category("Parallel Programming"), Description("Function: schedule\n\nSelects which implementation of a kernel function a parallel_do launches on the current computation engine (and device). Calls to this function are generated by the compiler for kernels that were compiled for several targets.\n\n:function index = schedule(dim, varargs, impls : cell)\n\nParameters:\ndim - the dimensions of the parallel_do (optionally with the block dimensions as second row)\nvarargs - the arguments of the kernel function\nimpls - the implementations of the kernel function, one for each target"), ReturnValue(QValue.Types.QVT_SCALAR)]
        public static QValue schedule(params QValue[] args)
        {
            // The first argument is the parallel_do dimension specification and the last is the
            // cell of kernel implementations. Everything in between is the kernel's arguments.
            Matrix impls = (Matrix)args[args.Length - 1].value, spec = args[0].value as Matrix;
            QLambdaExpression[] kernelFunctions = Enumerable.Range(0, (int)impls.numel).Select(i => (QLambdaExpression)impls.GetAt(i).value).ToArray();
            object obj;
            // If the engine does not report its targets, only CPU implementations count as
            // runnable.
            PlatformTargets targets = ComputationEngine.QueryProperty(EngineProperties.SupportedPlatformTargets, 0, out obj) ? (PlatformTargets)obj : PlatformTargets.CPU;
            // Collects the positions in impls of implementations whose targets overlap the
            // engine's. For example, with impls [cpu version, cuda version] on a CPU-only engine
            // this gives {0}.
            int[] runnable = Enumerable.Range(0, kernelFunctions.Length).Where(i => (kernelFunctions[i].functionDescriptor.platformTargets & targets) != 0).ToArray();
            if (runnable.Length == 0)
            {
                throw new InvalidOperationException(string.Format("schedule: no implementation of kernel function '{0}' was compiled for a target of the {1} engine ({2})!",
                    kernelFunctions[0].functionDescriptor.name, ComputationEngine.Name, targets));
            }
            // With a single candidate, no load balancer, or a null balancer, the first runnable
            // position is returned. That position is not necessarily 0.
            if (runnable.Length == 1 || !ComputationEngine.QueryProperty(EngineProperties.HasLoadBalancer, 0, out obj) || obj == null)
            {
                return new QValue((double)runnable[0]);
            }

            // [dims; block dims], as parallel_do reads it, gives both; dims alone leave the block size to the engine
            int[] dim, blkdim = new int[3];
            // A 2-row specification supplies dimensions in row 0 and block dimensions in row 1,
            // column by column.
            if (spec != null && spec.numdims == 2 && spec.dim1 == 2)
            {
                spec.BeginRead();
                dim = Enumerable.Range(0, spec.dim2).Select(i => Convert.ToInt32(spec[0, i])).ToArray();
                blkdim = Enumerable.Range(0, spec.dim2).Select(i => Convert.ToInt32(spec[1, i])).ToArray();
            }
            else
            {
                // Otherwise the dimensions are parsed with a default of 1, 1, 1. blkdim stays
                // three zeros, which leaves the block size to the engine.
                dim = ParseDims(args[0], new int[] { 1, 1, 1 });
            }
            // The balancer receives the dimensions, the block dimensions, the kernel arguments
            // between the first and last argument, and every implementation, including ones that
            // cannot run. Its chosen index is returned as a scalar.
            return new QValue((double)((IBasicLoadBalancer)obj).LoadBalance(dim, blkdim, args.Subarray(1, args.Length - 2), kernelFunctions));
        }

        [Function(alias="$inline", flags=BuiltInFunctionFlags.IsInlineMetaFunction), ReturnValue(typeof(TypeInference), "inline_speculator"), Description("Function: $inline\n\nGives a hint to the compiler that the specified invocation of the function `func` needs to be inlined whenever possible.\n:function inlined_func = $inline(func)\n\nParameters:\nfunc - the function to be inlined."), Category("Built-in functions")]
        public static QValue inline(QValue value)
        {
            // At runtime this is an identity function: the value comes back with one more
            // reference. The inlining hint itself is carried by the IsInlineMetaFunction flag.
            Addref(value);
            return value;
        }

        /// <summary>
        /// Returns true when all elements of the matrix share one type, which is placed in type. On
        /// the first mismatch it returns false with type holding the first element's type and
        /// nonUniqueType the mismatching one. elemMaxDims is taken from the first element only.
        /// </summary>
        private static bool GetCellMatrixUniqueElementType(Matrix x, out QTypeInfo type, out QTypeInfo nonUniqueType, out int elemMaxDims)
        {
            type = null;
            nonUniqueType = null;
            elemMaxDims = 0;
            if (x.elemTypeId == MatrixElemTypeId.QValue)
            {
                QValue[] qValArray = x.raw_ptr<QValue>();
                for (long i = 0L; i < x.numel; i++)
                {
                    QValue value2 = qValArray[i];
                    if (i == 0L)
                    {
                        type = value2.Type;
                        // Max against the initial 0 just stores the dimension count of element 0;
                        // later elements do not change it.
                        elemMaxDims = System.Math.Max(elemMaxDims, (int) ndims(value2));
                    }
                    else if (!type.Equals(value2.Type))
                    {
                        nonUniqueType = value2.Type;
                        return false;
                    }
                }
                // An empty cell matrix has no elements to decide its type, so it reports
                // Unspecified and still returns true.
                if (x.numel == 0L)
                {
                    type = QTypeInfo.Unspecified;
                }
            }
            else
            {
                // Matrices without QValue elements are uniform by construction: the element type
                // comes from the matrix's type info and elemMaxDims stays 0.
                type = x.GetTypeInfo().GetElementType();
            }
            return true;
        }

        private static bool GetCellMatrixUniqueElementType(Matrix x, out QTypeInfo type, out QTypeInfo nonUniqueType)
        {
            int num;
            // Convenience overload for callers that do not need elemMaxDims.
            return GetCellMatrixUniqueElementType(x, out type, out nonUniqueType, out num);
        }

        [Description("Function: cell2mat\n\nConverts a cell matrix to an ordinary matrix. All elements of the cell matrix\nmust have the same data type\n\nUsage:\n: function y = cell2mat(x)"), Category("Built-in functions")]
        public static QValue cell2mat(QValue value)
        {
            if (value.type != QValue.Types.QVT_CELLMATRIX)
            {
                throw new ArgumentException($"cell2mat: a cell matrix is expected (got '{value.TypeName}')!");
            }
            Matrix x = (Matrix) value.value;
            // BeginRead is called before the elements are read for the type check and the copy.
            x.BeginRead();
            Quasar.TypeSystem.QTypeInfo info;
            Quasar.TypeSystem.QTypeInfo type;
            int num;
            // Mixed element types are rejected, and the message names the first type and the first
            // one that differs.
            if (!GetCellMatrixUniqueElementType(x, out info, out type, out num))
            {
                throw new ArgumentException($"cell2mat: all matrix elements must have the same type (got '{info}' and '{type}')!");
            }
            // The common element type is mapped to a CLR type through the engine's type
            // environment, and that choice selects one of the four copy paths below.
            System.Type rawType = info.GetRawType(ComputationEngine.TypeEnvironment, false);
            // Either complex element type goes into a complex matrix. Each element is read through
            // GetAt and stored as Complex.
            if ((rawType == typeof(Quasar.Computations.Math.Complex)) || (rawType == typeof(FltComplex)))
            {
                ComplexMatrix matrix = Factory.CAlloc(AllocationFlags.ForceCPUTarget, rawType, x.dims);
                for (int j = 0; j < x.numel; j++)
                {
                    QValue arg = x.GetAt(j);
                    matrix[j] = (Quasar.Computations.Math.Complex) arg.value;
                }
                return matrix;
            }
            // Scalar-like fast path: the raw QValue array is read directly and each element is
            // converted with ToFloat. For example, a cell {1, 2, 3} of float values becomes a
            // float matrix with the same dims.
            if (rawType == typeof(float))
            {
                QValue[] valArray = x.raw_ptr<QValue>();
                Matrix matrix2 = Factory.Alloc(AllocationFlags.ForceCPUTarget, rawType, new ElemMaxDims(info.max_dims), x.dims);
                matrix2.BeginWrite();
                float[] numArray = matrix2.raw_ptr<float>();
                for (int k = 0; k < valArray.Length; k++)
                {
                    numArray[k] = valArray[k].ToFloat();
                }
                return (QValue) matrix2;
            }
            if (rawType == typeof(double))
            {
                QValue[] valArray2 = x.raw_ptr<QValue>();
                Matrix matrix3 = Factory.Alloc(AllocationFlags.ForceCPUTarget, rawType, new ElemMaxDims(info.max_dims), x.dims);
                matrix3.BeginWrite();
                double[] numArray2 = matrix3.raw_ptr<double>();
                for (int m = 0; m < valArray2.Length; m++)
                {
                    numArray2[m] = valArray2[m].ToDouble();
                }
                return (QValue) matrix3;
            }
            // Any other element type is copied through a freshly created array of that type.
            // ElemMaxDims uses the dimension count of the first element, as reported by
            // GetCellMatrixUniqueElementType.
            System.Array data = GenericTypes.NewArray(rawType, x.numel);
            Matrix matrix4 = Factory.New(AllocationFlags.ForceCPUTarget, data, new ElemMaxDims(num), x.dims);
            for (int i = 0; i < x.numel; i++)
            {
                QValue value3 = x.GetAt(i);
                matrix4.SetAt(i, value3);
                // Each value fetched with GetAt is released once SetAt has stored it, so copying
                // does not leave an extra reference behind.
                Release(value3);
            }
            return (QValue) matrix4;
        }

        [Category("Built-in functions"), Description("Function: mat2cell\n\nConverts a matrix to a cell matrix\n\nUsage:\n: function y = mat2cell(x)"), ReturnValue(typeof(TypeInference), "mat2cell_speculator")]
        public static QValue mat2cell(QValue x)
        {
            Matrix matrix2;
            switch (x.type)
            {
                case QValue.Types.QVT_MATRIX:
                {
                    Matrix matrix = (Matrix) x.value;
                    // The result is a cell matrix of QValues with the same dims as the input.
                    // Unlike cell2mat, it is allocated without forcing the CPU target.
                    matrix2 = Factory.Alloc(AllocationFlags.None, typeof(QValue), matrix.dims);
                    for (int j = 0; j < matrix2.numel; j++)
                    {
                        QValue value2 = matrix.GetAt(j);
                        matrix2.SetAt(j, value2);
                        Release(value2);
                    }
                    break;
                }
                case QValue.Types.QVT_COMPLEXMATRIX:
                {
                    ComplexMatrix matrix4 = (ComplexMatrix) x.value;
                    matrix2 = Factory.Alloc(AllocationFlags.None, typeof(QValue), matrix4.dims);
                    for (int i = 0; i < matrix2.numel; i++)
                    {
                        // Complex elements are assigned straight from the indexer, so no GetAt or
                        // Release pair is needed.
                        matrix2.SetAt(i, matrix4[i]);
                    }
                    break;
                }
                default:
                    // Scalars, strings, cell matrices and every other non-matrix type are
                    // rejected.
                    throw new ArgumentException("mat2cell: a matrix is expected!");
            }
            return matrix2;
        }

        [Description("Function: hasfield\n\nChecks whether object `obj` has a field with name `field_name`.\n\nUsage:\n: function value = hasfield(obj, field_name : string)\nSee also:\n    <setfield>, <getfield>, <getfieldnames>, <deletefield>"), Category("Built-in functions")]
        public static QValue hasfield(QValue x, QValue fieldName)
        {
            // The name must be a string for both object kinds; the object kind is checked
            // afterwards.
            if (fieldName.type != QValue.Types.QVT_STRING)
            {
                throw new ArgumentException("hasfield: field name should be a string!");
            }
            switch (x.type)
            {
                case QValue.Types.QVT_TYPEDOBJECT:
                {
                    Quasar.TypeSystem.QTypeInfo info = ((QTypedObject) x.value).TypeInfo;
                    // Typed objects are checked against their class definition's field table, so
                    // the answer depends only on the type, not on the instance.
                    return info.typedObjectDef.fields.ContainsKey((string) fieldName.value);
                }
                case QValue.Types.QVT_UNTYPEDOBJECT:
                {
                    QObject obj2 = (QObject) x.value;
                    return obj2.HasField((string) fieldName.value);
                }
            }
            throw new ArgumentException("hasfield: an object is expected!");
        }

        [Description("Function: getfield\n\nGets the value of the field with name `field_name` of `obj`\n\nUsage:\n: function value = getfield(obj, field_name : string)\nSee also:\n    <setfield>, <getfieldnames>, <hasfield>, <deletefield>"), Category("Built-in functions")]
        public static QValue getfield(QValue x, QValue fieldName)
        {
            if (fieldName.type != QValue.Types.QVT_STRING)
            {
                throw new ArgumentException("getfield: field name should be a string!");
            }
            switch (x.type)
            {
                case QValue.Types.QVT_TYPEDOBJECT:
                {
                    Quasar.TypeSystem.QTypeInfo info = ((QTypedObject) x.value).TypeInfo;
                    // Typed objects resolve the field through GetValue with the current engine.
                    return ((QTypedObject) x.value).GetValue(ComputationEngine, (string) fieldName.value);
                }
                case QValue.Types.QVT_UNTYPEDOBJECT:
                {
                    // The untyped object keeps its own reference to the field value, so Retain
                    // accounts for the copy returned to the caller.
                    QValue item = ((QObject) x.value)[(string) fieldName.value];
                    item.Retain();
                    return item;
                }
            }
            throw new ArgumentException("getfield: an object is expected!");
        }

        [Category("Built-in functions"), Description("Function: setfield\n\nSets the value of the field with name `field_name` of `obj`.\n\nUsage:\n: function value_out = setfield(obj, field_name : string, value)\nSee also:\n    <getfield>, <getfieldnames>, <hasfield>, <deletefield>")]
        public static QValue setfield(QValue x, QValue fieldName, QValue value)
        {
            if (fieldName.type != QValue.Types.QVT_STRING)
            {
                throw new ArgumentException("setfield: field name should be a string!");
            }
            switch (x.type)
            {
                case QValue.Types.QVT_TYPEDOBJECT:
                {
                    Quasar.TypeSystem.QTypeInfo info = ((QTypedObject) x.value).TypeInfo;
                    QTypedObject obj3 = (QTypedObject) x.value;
                    // Typed objects store the value through SetValue with the engine; untyped
                    // objects assign through the indexer, adding the field if needed.
                    obj3.SetValue(ComputationEngine, (string) fieldName.value, value);
                    break;
                }
                case QValue.Types.QVT_UNTYPEDOBJECT:
                {
                    QObject obj2 = (QObject) x.value;
                    obj2[(string) fieldName.value] = value;
                    break;
                }
                default:
                    throw new ArgumentException("setfield: an object is expected!");
            }
            // The stored value, not the object, is returned. Retain gives the caller its own
            // reference alongside the one now held by the object.
            value.Retain();
            return value;
        }

        [Description("Function: getfieldnames\n\nGets a vector of all field names of `obj`.\n\nUsage:\n: function field_names : vec[string] = getfieldnames(obj)\nSee also:\n    <getfield>, <setfield>, <hasfield>, <deletefield>"), Category("Built-in functions")]
        public static QValue getfieldnames(QValue x)
        {
            string[] array;
            switch (x.type)
            {
                case QValue.Types.QVT_TYPEDOBJECT:
                {
                    Quasar.TypeSystem.QTypeInfo info = ((QTypedObject) x.value).TypeInfo;
                    // For typed objects the names are the keys of the class definition's field
                    // table.
                    array = (from field in info.typedObjectDef.fields select field.Key).ToArray<string>();
                    break;
                }
                case QValue.Types.QVT_UNTYPEDOBJECT:
                    // Untyped objects enumerate as their field names.
                    array = ((QObject) x.value).ToArray<string>();
                    break;

                default:
                    throw new ArgumentException("getfieldnames: an object is expected!");
            }
            // The names are returned as a 1-by-N string matrix, and an object with no fields gives
            // 1-by-0.
            return Factory.New(AllocationFlags.None, array, new int[] { 1, array.Length });
        }

        [Description("Function: deletefield\n\nDeletes the field with name `field_name` of `obj`.\nThe field should not be part of the class definition\nOptionally also a vector of field names can be passed (in order to remove multiple fields at once)\n\nUsage:\n: function value_out = deletefield(obj, field_name : [string|vec[string]])\nSee also:\n    <getfield>, <setfield>, <getfieldnames>, <hasfield>"), Category("Built-in functions")]
        public static QValue deletefield(QValue x, QValue qvFieldName)
        {
            string[] strArray;
            // Accepts either a single name or a cell matrix whose elements are stored as strings;
            // any other form is rejected before the object is examined.
            if (qvFieldName.type == QValue.Types.QVT_STRING)
            {
                strArray = new string[] { (string) qvFieldName.value };
            }
            else if ((qvFieldName.type == QValue.Types.QVT_CELLMATRIX) && (((Matrix) qvFieldName).elemTypeId == MatrixElemTypeId.String))
            {
                // The name vector's underlying string array is iterated directly.
                strArray = ((Matrix) qvFieldName).raw_ptr<string>();
            }
            else
            {
                throw new ArgumentException("deletefield: field name should be a string or a vector of strings!");
            }
            // The object kind is checked per name. With an empty name vector the loop never runs,
            // and the call returns Empty without checking x.
            foreach (string str in strArray)
            {
                if (x.type == QValue.Types.QVT_UNTYPEDOBJECT)
                {
                    QObject obj2 = (QObject) x.value;
                    obj2.DeleteField(str);
                    continue;
                }
                // Typed objects cannot lose fields here, because their fields belong to the class
                // definition.
                throw new ArgumentException("deletefield: an object of type `dynamic class` is expected!");
            }
            return QValue.Empty;
        }

        [ReturnValue(typeof(TypeInference), "ind2pos_speculator"), Category("Built-in functions"), Description("Function: ind2pos\n\nConverts a linear index to a position vector of length N (for indexing an N-dimensional matrix of size `sz`).\nHere, `N = numdims(zeros(sz))`.\n\nUsage:\n: function y = ind2pos(sz, ind)"), Function(flags=BuiltInFunctionFlags.Parallelizable)]
        public static QValue ind2pos(QValue sz, QValue ind)
        {
            // The index must be a scalar or a matrix that passes the numdims check, and this is
            // enforced before the size argument is examined.
            if (((ind.type != QValue.Types.QVT_SCALAR) && (ind.type != QValue.Types.QVT_MATRIX)) || ((ind.type == QValue.Types.QVT_MATRIX) && (((Matrix) ind.value).numdims > 1)))
            {
                throw new ArgumentException("ind2pos: index argument must be a scalar or a vector!");
            }
            switch (sz.type)
            {
                case QValue.Types.QVT_SCALAR:
                    // A scalar size means a one-dimensional matrix, where the position equals the
                    // linear index, so the index is returned with an added reference.
                    Addref(ind);
                    return ind;

                case QValue.Types.QVT_MATRIX:
                {
                    Matrix matrix = (Matrix) sz.value;
                    if (matrix.numdims > 1)
                    {
                        // A size matrix that fails the numdims check leaves the switch and is
                        // reported as an invalid size argument.
                        break;
                    }
                    if (ind.type != QValue.Types.QVT_SCALAR)
                    {
                        throw new NotSupportedException("ind2pos: operation is not supported for matrices.");
                    }
                    double[] data = new double[matrix.numel];
                    // Rejects non-integer indices, e.g. 2.5, which would otherwise be truncated by
                    // ToInt32.
                    if (ind.ToDouble() != ind.ToInt32())
                    {
                        throw new ArgumentException($"ind2pos: the index must be an integer (got: {ind.ToString()})");
                    }
                    int num = ind.ToInt32();
                    matrix.BeginRead();
                    // Splits the index from the last dimension backwards. Each coordinate is the
                    // remainder, and the quotient carries to the next dimension. For size [3, 4]
                    // and index 7: 7 % 4 = 3, leaving 1, then 1 % 3 = 1, giving [1, 3].
                    // Zero-based, 1 * 4 + 3 = 7. The first coordinate is also reduced modulo its
                    // size, so an out-of-range index wraps; a zero size entry throws
                    // DivideByZeroException.
                    for (int i = Quasar.Computations.Math.Math2.LongToInt(matrix.numel) - 1; i >= 0; i--)
                    {
                        int num3 = (int) matrix[(long) i];
                        data[i] = num % num3;
                        num /= num3;
                    }
                    // The coordinates are returned as a vector with one entry per size element.
                    return vec(data);
                }
            }
            // Reached when the size is neither a scalar nor a matrix, or when a size matrix fails
            // the numdims check.
            throw new ArgumentException("ind2pos: size argument must be a scalar or a vector!");
        }
    }
}
