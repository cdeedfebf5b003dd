/*
 * Gives the CPU engine its FFT entry points and its block-size queries for parallel_do. Each
 * public fft/ifft function forwards to a direction-taking overload with fftw_direction.Forward or
 * Backward, so a forward transform and its inverse share one implementation. The compiler finds
 * the static type-inference methods by the names given in the ReturnValue attributes.
 * max_block_size derives a block shape from maxThreadsPerBlock, and opt_block_size either
 * delegates to it or asks IsSizeSupported. AttachProfiler passes one profiler to both the engine
 * and rre.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Quasar.Compiler;
using System.CodeDom.Compiler;
using Quasar.TypeSystem;
using Quasar.Profiler;
using Quasar.Computations.Math;

namespace Quasar.Computations.CPU
{
	public sealed partial class CpuEngine : IComputationEngine, IDisposable
	{
		#region MatrixOperations
		#region FFT
		#region Type inference

		/// <summary>
		/// Only args[0] is read. A real or complex matrix yields its own type info with the spec
		/// switched to complex matrix, so the rest of the input's type info is kept while the
		/// element type becomes complex. Void input yields Unspecified, and any other type throws.
		/// </summary>
		[MethodUsedByReflection]
		static QTypeInfo fft_typeinference(ITypeInferenceCallback cb, QValue[] args)
		{
			QValue value = args[0];

			QTypeInfo rslt;
			switch (value.type)
			{
				case QValue.Types.QVT_COMPLEXMATRIX:
				case QValue.Types.QVT_MATRIX:
					// The copy is what gets changed, so setting typeSpec leaves the object
					// returned by TypeInfoFromValue untouched.
					rslt = ExpressionCompiler.TypeInfoFromValue(value).Copy();
					rslt.typeSpec = QValue.Types.QVT_COMPLEXMATRIX;
					break;
				case QValue.Types.QVT_VOID:
					return QTypeInfo.Unspecified;
				default:
					throw new ApplicationException("fft expects a matrix as input!");
			}

			return rslt;
		}

		/// <summary>
		/// Same rule as fft_typeinference: an inverse transform of either a real or a complex
		/// matrix is also typed as a complex matrix.
		/// </summary>
		[MethodUsedByReflection]
		static QTypeInfo ifft_typeinference(ITypeInferenceCallback cb, QValue[] args)
		{
			QValue value = args[0];

			QTypeInfo rslt;
			switch (value.type)
			{
				case QValue.Types.QVT_COMPLEXMATRIX:
				case QValue.Types.QVT_MATRIX:
					rslt = ExpressionCompiler.TypeInfoFromValue(value).Copy();
					rslt.typeSpec = QValue.Types.QVT_COMPLEXMATRIX;
					break;
				case QValue.Types.QVT_VOID:
					return QTypeInfo.Unspecified;
				default:
					throw new ApplicationException("ifft expects a matrix as input!");
			}

			return rslt;
		}

		#endregion

		#region Methods


		/// <summary>
		/// The Description string is the user-facing help text. The ReturnValue attribute names the
		/// static method that computes the result type.
		/// </summary>
		[ReturnValue(typeof(CpuEngine), "fft_typeinference"),
		Description("Function: fft1\n\nComputes the 1D Discrete Fourier Transform (DFT) of x along the last dimension\nthat has size != 1. \n\n:function y = fft1(x)\n\nParameters:\nx - a real-valued or complex-valued input matrix.\n\nNotes:\nThe DFT is implemented using:\no CuFFT for the CUDA computation engine\no FFTW for the CPU computation engine\n\nSee also: \n  <fft2>, <fft3>"),
		Category("Mathematics")]
		public QValue fft1(QValue x) { return fft1(x, fftw_direction.Forward); }


		[ReturnValue(typeof(CpuEngine), "fft_typeinference"),
		Description("Function: fft2\n\nComputes the 2D Discrete Fourier Transform (DFT) of x along the first (0) and\nsecond (1) dimension of x\n\n:function y = fft2(x)\n\nParameters:\nx - a real-valued or complex-valued input matrix.\n\nNotes:\nThe DFT is implemented using:\no CuFFT for the CUDA computation engine\no FFTW for the CPU computation engine\n\nSee also: \n  <fft1>, <fft3>"),
		Category("Mathematics")]
		public QValue fft2(QValue x) { return fft2(x, fftw_direction.Forward); }


		[ReturnValue(typeof(CpuEngine), "fft_typeinference"),
		Description("Function: fft3\n\nComputes the 3D Discrete Fourier Transform (DFT) of x.\n\n:function y = fft3(x)\n\nParameters:\nx - a real-valued or complex-valued input matrix.\n\nNotes:\nThe DFT is implemented using:\no CuFFT for the CUDA computation engine\no FFTW for the CPU computation engine\n\nSee also: \n  <fft1>, <fft2>\n"),
		Category("Mathematics")]
		public QValue fft3(QValue x) { return fft3(x, fftw_direction.Forward); }


		[ReturnValue(typeof(CpuEngine), "fft_typeinference"),
		Description("Function: fftn\n\nComputes the N-D Discrete Fourier Transform (DFT) of x.\n\n:function y = fftn(x,d=[])\n\nParameters:\nx - a real-valued or complex-valued input matrix.\nd - a vector of length N containing the dimensions to be transformed\n\nNotes:\nThe DFT is implemented using:\no CuFFT for the CUDA computation engine\no FFTW for the CPU computation engine\n\nSee also: \n  <fft1>, <fft2>, <fft3>\n"),
		Category("Mathematics")]
		public QValue fftn(QValue[] args) { return fftn(fftw_direction.Forward, args); }


		/// <summary>
		/// The inverse transforms reuse the forward overloads and only change the direction
		/// argument.
		/// </summary>
		[ReturnValue(typeof(CpuEngine), "ifft_typeinference"),
		Description("Function: ifft1\n\nComputes the 1D inverse Discrete Fourier Transform (DFT) of x along the last dimension\nthat has size != 1. \n\n:function y = ifft1(x)\n\nParameters:\nx - a real-valued or complex-valued input matrix.\n\nSee also:\n   <fft1>"),
		Category("Mathematics")]
		public QValue ifft1(QValue x) { return fft1(x, fftw_direction.Backward); }


		[ReturnValue(typeof(CpuEngine), "ifft_typeinference"),
		Description("Function: ifft2\n\nComputes the 2D inverse Discrete Fourier Transform (DFT) of x along the first (0) and\nsecond (1) dimension of x\n\n:function y = ifft2(x)\n\nParameters:\nx - a complex-valued input matrix.\n\nSee also: \n  <fft2>"),
		Category("Mathematics")]
		public QValue ifft2(QValue x) { return fft2(x, fftw_direction.Backward); }


		[ReturnValue(typeof(CpuEngine), "ifft_typeinference"),
		Description("Function: ifft3\n\nComputes the 3D inverse Discrete Fourier Transform (DFT) of x.\n\n:function y = ifft3(x)\n\nParameters:\nx - a complex-valued input matrix.\n\nSee also: \n  <fft3>"),
		Category("Mathematics")]
		public QValue ifft3(QValue x) { return fft3(x, fftw_direction.Backward); }


		[ReturnValue(typeof(CpuEngine), "ifft_typeinference"),
		Description("Function: ifftn\n\nComputes the N-D inverse Discrete Fourier Transform (DFT) of x.\n\n:function y = ifftn(x, d=[])\n\nParameters:\nx - a complex-valued input matrix.\nd - a vector of length N containing the dimensions to be transformed\n\nSee also: \n  <fftn>"),
		Category("Mathematics")]
		public QValue ifftn(QValue[] args) { return fftn(fftw_direction.Backward, args); }

		#region real-valued FFTs
		#region Type inference

		/// <summary>
		/// Keeps the input's type info but types the result as a real matrix. Both real and complex
		/// matrices are accepted here, void gives Unspecified, and anything else throws.
		/// </summary>
		[MethodUsedByReflection]
		static QTypeInfo irealfft_typeinference(ITypeInferenceCallback cb, QValue[] args)
		{
			QValue value = args[0];

			QTypeInfo rslt;
			switch (value.type)
			{
				case QValue.Types.QVT_COMPLEXMATRIX:
				case QValue.Types.QVT_MATRIX:
					rslt = ExpressionCompiler.TypeInfoFromValue(value).Copy();
					rslt.typeSpec = QValue.Types.QVT_MATRIX;
					break;
				case QValue.Types.QVT_VOID:
					return QTypeInfo.Unspecified;
				default:
					throw new ApplicationException("ifft expects a complex-valued matrix as input!");
			}

			return rslt;
		}

		#endregion

		#endregion
		#endregion
		#endregion
		#region parallel do
		/// <summary>
		/// Dispatches on argument count. None gives a default 2D shape, one gives a shape bounded
		/// by the requested size, and two checks the kernel first. Three arguments pass the
		/// Function attribute but throw below.
		/// </summary>
		[ReturnValue(QValue.Types.QVT_MATRIX, 1), Function(maxArguments = 3), 
		Description("Function: max_block_size\n\nReturns the maximum block size that can be used for the \nfunction <parallel_do>.\n\n: function y = max_block_size()\n: function y = max_block_size(sz)\n: function y = max_block_size(fn : kernel_function, sz)\n\nParameters:\nsz - the upper bound for the size returned by `max_block_size`. A vector of length\n     1, 2 or 3.\nfn - the kernel function for which the maximum block size is determined. Depending\n     on the register usage (see below), the actual maximal block size can be lower\n     than the maximal block size of the device.\n\nThe block size (`blkdim`) can be manually specified, through the function <parallel_do>. \n`sz` depends on the amount of shared memory you want to use within the kernel. The \nfunction `max_block_size` computes the maximally allowed block size for the given kernel \nfunction. Note that for:\no The CUDA computation engine, the maximum block size is limited by the maximum number \n  of threads per block. For CUDA compute capability 2.0, we should have that the maximum \n  number of elements <= 1024. In practice, this number is even lower, due to register \n  usage and other internal details. \no For the CPU computation engine, the maximum block size is unlimited, unless \n  synchronization (`syncthreads`) is used. In this case, the block size is limited \n  depending on the number of multi-processors in the system.\nNote that the above behavior is handled transparently by the function `max_block_size(.)`. \nHence one should always call max_block_size, to determine the maximal block size for a given \nkernel function.\n\nSee also:\n   <opt_block_size>, <opt_block_cnt>")]
		[Category("Parallel Programming")]
		public QValue max_block_size(params QValue[] args) 
		{ 
			// CPU engine
			var maxThreads = maxThreadsPerBlock;

			// Integer division can leave dx*dy below maxThreads when dx does not divide it. For
			// maxThreads = 1000, if dx comes out as 32, dy = 31 and the block holds 992 threads.
			if (args.Length == 0) 
			{
				// use 2D blocks
				var dx = Math2.NextPow2((int)System.Math.Sqrt((double)maxThreads));
				var dy = maxThreads / dx;
				return CoreLibrary.vec3(dx, dy, 1);
			}
			else if (args.Length == 1) 
			{
				// The array passed as the second argument supplies [1, 1, 1] as the default.
				var sz = CoreLibrary.ParseDims(args[0], new[] { 1, 1, 1 });
				
				// trivial case: sufficient nr of threads
				if (sz[0] * sz[1] * sz[2] <= maxThreadsPerBlock) 
				{
					return CoreLibrary.vec3(sz[0], sz[1], sz[2]);
				}

				// otherwise: use either 1D or 2D blocks
				while (sz[1] * sz[2] > maxThreadsPerBlock) 
				{ 
					// avoid 3D blocks
					if (sz[1] > 1) sz[1] /= Math2.smallest_divisor(sz[1]);
					else sz[2] /= Math2.smallest_divisor(sz[2]);
				}
				// Integer quotient; the requested x is discarded. For a request of [2, 600, 1]
				// with a budget of 1024, 1200 exceeds 1024, y*z = 600 already fits, and x =
				// 1024/600 = 1, giving [1, 600, 1].
				sz[0] = maxThreadsPerBlock / (sz[1] * sz[2]);
				return CoreLibrary.vec3(sz[0], sz[1], sz[2]);
			}
			else if (args.Length == 2) 
			{
				// The type test comes first and || short-circuits, so kernelfun is only
				// dereferenced when `as` produced a lambda. The kernel is only validated; the
				// result depends on args[1] alone.
				var kernelfun = args[0].value as QLambdaExpression;
				if (args[0].type != QValue.Types.QVT_LAMBDAEXPRESSION 
					|| kernelfun.functionDescriptor.functionType != FunctionTypes.KernelFunction) {
					throw new InvalidOperationException("max_block_size: kernel function expected!"); 
				}

				return max_block_size(new[] { args[1] });
			}
			// Any other argument count, including three, ends here.
			throw new InvalidOperationException();
		}


		[ReturnValue(QValue.Types.QVT_MATRIX, 1), Function(maxArguments = 3), 
		Description("Function: opt_block_size\n\nReturns the optiomal block size that can be used for the \nfunction <parallel_do>.\n\n: function y = opt_block_size(fn : kernel_function)\n: function y = opt_block_size(fn : kernel_function, datadim)\n\nParameters:\nfn - the kernel function for which the optimal block size is determined.\ndatadim - the dimensions of the data (as passed to the `parallel_do` function)\n\nThe block size (`blkdim`) can be manually specified, through the function <parallel_do>.\n\nSee also:\n   <max_block_size>, <opt_block_cnt>, <parallel_do>")]
		[Category("Parallel Programming")]
		public QValue opt_block_size(params QValue[] args) 
		{
			// A lone kernel function gets the default 2D shape from the no-argument form.
			if (args.Length == 1 && args[0].type == QValue.Types.QVT_LAMBDAEXPRESSION)
			{
				return max_block_size();
			}
			if (args.Length == 1) 
			{
				var dims = CoreLibrary.ParseDims(args[0], new[] { 1, 1, 1 });	
			
				int blkx, blky, blkz;
				// The 3 and true are passed unchanged into IsSizeSupported, and its out values are
				// returned as the block size. A single argument that is not a kernel function is
				// treated as the data dimensions.
				IsSizeSupported(dims[0], dims[1], dims[2], 3, true, 
					out blkx, out blky, out blkz);

				// Built from doubles with vec, where max_block_size builds its result with vec3.
				return CoreLibrary.vec(new[] { (double)blkx, (double)blky, (double)blkz });
			}
			else if (args.Length == 2) 
			{
				// Same kernel check as max_block_size. The data dimensions then go through
				// max_block_size's single-size path, so the result never exceeds
				// maxThreadsPerBlock threads.
				var kernelfun = args[0].value as QLambdaExpression;
				if (args[0].type != QValue.Types.QVT_LAMBDAEXPRESSION 
					|| kernelfun.functionDescriptor.functionType != FunctionTypes.KernelFunction) {
					throw new InvalidOperationException("opt_block_size: kernel function expected!"); 
				}
				return max_block_size(new[] { args[1] });
			}

			// Zero arguments, or three, throw without a message.
			throw new InvalidOperationException();
		}


		[ReturnValue(QValue.Types.QVT_MATRIX, 1), Function(maxArguments = 3),
		Description("Function: opt_block_cnt\n\nCalculates the minimal number of blocks such that maximum occupancyis reached on the target device. This function is particularly useful for kernel function that use either grid-strided loops, grid synchronization or both\n\n: function y = opt_block_cnt(fn)\n: function y = opt_block_cnt(fn, blkdim)\n: function y = opt_block_cnt(fn, blkdim, datadim)\n\nParameters:\nfn - the kernel function for which the optimal block count is determined\ndatadim - the dimensions of the data (as passed to the `parallel_do` function)\nblkdim - the block dimensions to be used.\n\nNotes:\nUsually the function is used together with <opt_block_size>.\n\nSee also:\n   <opt_block_size>, <max_block_size>, <parallel_do>")]
		[Category("Parallel Programming")]
		public QValue opt_block_cnt(params QValue[] args) 
		{
			// Always [1, 1, 1], whatever the arguments are. The attribute declares a vector return
			// type.
			return CoreLibrary.vec(new [] { 1.0, 1.0, 1.0 });
		}

		#endregion
		#endregion
		
		/// <summary>
		/// Stores the profiler on the engine and on rre, so both report to the same instance. No
		/// null check is made before assigning.
		/// </summary>
		public void AttachProfiler(ProfilerBase profiler) 
		{
			this.profiler = profiler;
			this.rre.Profiler = profiler;
		}
	}
}
