/*
 * Runs forward and inverse FFTs on GPU matrices through the CUFFT library, covering
 * complex-to-complex, real-to-complex and complex-to-real cases. Each public transform first picks
 * a CUFFT plan type from the precision of its two operands. It then takes a plan from one of two
 * caches keyed by plan descriptions, and runs the transform inside a command that pins the device
 * buffers. Real-input forward transforms write CUFFT output into a temporary complex matrix, and a
 * core-library kernel then builds the result in y; real-output inverses run such a kernel before
 * the CUFFT call. Inverse results are scaled here, and Dispose destroys every cached plan handle.
 */
using System;
using static Quasar.Computations.CoreLibrary;
using math = System.Math;
using System.Linq;
using System.Collections.Generic;
using GASS.CUDA;
using GASS.CUDA.Types;
using GASS.Types;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.GUI;
using CUFFT = GASS.CUDA.FFT.CUFFT;
using CUFFTResult = GASS.CUDA.FFT.CUFFTResult;
using cufftHandle = GASS.CUDA.FFT.Types.cufftHandle;
using CUFFTType = GASS.CUDA.FFT.CUFFTType;
using CUFFTException = GASS.CUDA.FFT.CUFFTException;
using FuncParams = System.Collections.Generic.Dictionary<string, object>;
using CUFFTDirection = GASS.CUDA.FFT.CUFFTDirection;

namespace Quasar.Computations.CUDA
{
	/// <summary>
	/// Class for performing CUDA FFTs on CUDA arrays.
	/// </summary>
	sealed class CuFFT : IDisposable
	{
		/// <summary>
		/// Cache key for plans made with Plan1D, Plan2D or Plan3D. Missing dimensions are stored as
		/// 1, and the hash is computed once in the constructor.
		/// </summary>
		private class CUFFTPlanDescription
		{
			protected int dim1;
			protected int dim2;
			protected int dim3;
			protected int num_dims;
			protected int batch;
			protected CUFFTType type;
			protected int hashcode;

			/// <summary>
			/// dims must hold at least one entry, since dims[0] is read unconditionally. For
			/// example, dims {256} gives dim1 = 256, dim2 = dim3 = 1 and num_dims = 1.
			/// </summary>
			public CUFFTPlanDescription(CUFFTType type, int batch, params int[] dims)
			{
				num_dims = dims.Length;
				dim1 = dims[0];
				dim2 = (num_dims > 1) ? dims[1] : 1;
				dim3 = (num_dims > 2) ? dims[2] : 1;
				this.type = type;
				this.batch = batch;

				// The XOR hash only picks a bucket. Equals still compares every field, so keys
				// whose hashes collide stay distinct.
				hashcode = dim1.GetHashCode() ^ dim2.GetHashCode() ^ dim3.GetHashCode() ^ num_dims.GetHashCode() ^ type.GetHashCode() ^ batch.GetHashCode();
			}

			/// <summary>
			/// Lets the derived key set every field itself, including hashcode.
			/// </summary>
			protected CUFFTPlanDescription(){}

			public override int GetHashCode()
			{
				return hashcode;
			}

			/// <summary>
			/// obj is cast without a type check; each cache only ever compares keys of its own key
			/// type.
			/// </summary>
			public override bool Equals(object obj)
			{
				CUFFTPlanDescription plan = (CUFFTPlanDescription)obj;
				return plan.dim1 == dim1 && plan.dim2 == dim2 && plan.dim3 == dim3
					&& plan.num_dims == num_dims && plan.batch == batch && plan.type == type;
			}
		}

		/// <summary>
		/// Cache key for PlanMany plans. num_dims is passed explicitly rather than taken from
		/// dims.Length, so callers may pass a longer dims array; only its first num_dims entries,
		/// up to five, enter the key.
		/// </summary>
		private sealed class CUFFTManyPlanDescription : CUFFTPlanDescription
		{
			private readonly int dim4, dim5;
			private readonly int dist;

			public CUFFTManyPlanDescription(CUFFTType type, int num_dims, int batch, int dist, int[] dims)
			{
				this.type = type;
				this.num_dims = num_dims;
				this.batch = batch;
				this.dist = dist;

				dim1 = dims[0];
				dim2 = (num_dims > 1) ? dims[1] : 1;
				dim3 = (num_dims > 2) ? dims[2] : 1;
				dim4 = (num_dims > 3) ? dims[3] : 1;
				dim5 = (num_dims > 4) ? dims[4] : 1;

				hashcode = dim1.GetHashCode() ^ dim2.GetHashCode() ^ dim3.GetHashCode() ^ dim4.GetHashCode() ^ dim5.GetHashCode() ^ type.GetHashCode()
				           ^ num_dims.GetHashCode() ^ batch.GetHashCode() ^ dist.GetHashCode();
			}

			public override int GetHashCode()
			{
				return hashcode;
			}

			public override bool Equals(object obj)
			{
				CUFFTManyPlanDescription plan = (CUFFTManyPlanDescription)obj;
				return plan.dim1 == dim1 && plan.dim2 == dim2 && plan.dim3 == dim3 && plan.dim4 == dim4 && plan.dim5 == dim5
					&& plan.num_dims == num_dims && plan.batch == batch && plan.dist == dist && plan.type == type;
			}
		}

		/// <summary>
		/// CUFFT wrapper used to create, run and destroy plans. It is shared by every transform
		/// method and by CUFFTPlan.Dispose.
		/// </summary>
		private GASS.CUDA.FFT.CUFFT fft;
		/// <summary>
		/// Holds plans created by GetPlan. Each value is also a node in lruPlans, and the two are
		/// updated together.
		/// </summary>
		private readonly Dictionary<CUFFTPlanDescription, CUFFTPlan> planCache;
		/// <summary>
		/// Holds plans created by GetManyPlan, kept in step with lruManyPlans.
		/// </summary>
		private readonly Dictionary<CUFFTManyPlanDescription, CUFFTPlan> manyPlanCache;
		/// <summary>
		/// Recency order for planCache: the first node is the most recently used plan and the last
		/// node is the next one evicted.
		/// </summary>
		private LinkedList<CUFFTPlan> lruPlans = new LinkedList<CUFFTPlan>();
		private LinkedList<CUFFTPlan> lruManyPlans = new LinkedList<CUFFTPlan>();
		/// <summary>
		/// Size bound checked separately for each of the two caches.
		/// </summary>
		private int maxPlans;

		public CuFFT(RuntimeSettings settings)
		{
			fft = new CUFFT(CuMgr.cuda);
			planCache = new Dictionary<CUFFTPlanDescription, CUFFTPlan>();
			manyPlanCache = new Dictionary<CUFFTManyPlanDescription, CUFFTPlan>();
			maxPlans = settings.FFTPlanMaxCacheSize;
		}

		/// <summary>
		/// Returns a plan handle. If a plan with the requested parameters is already cached then uses that.
		/// </summary>
		private cufftHandle GetPlan(CUFFTType type, int batch, params int[] dims)
		{
			var key = new CUFFTPlanDescription(type, batch, dims);
			CUFFTPlan plan;
			if (planCache.TryGetValue(key, out plan))
			{
				plan.Touch(lruPlans);
				return plan;
			}
			try
			{
				// Only Plan1D receives batch; 2D and 3D plans are single transforms, and their
				// callers pass batch 1.
				switch (dims.Length)
				{
					case 1:
						plan = new CUFFTPlan(fft.Plan1D(dims[0], type, batch), key);
						break;
					case 2:
						plan = new CUFFTPlan(fft.Plan2D(dims[0], dims[1], type), key);
						break;
					case 3:
						plan = new CUFFTPlan(fft.Plan3D(dims[0], dims[1], dims[2], type), key);
						break;
					default:
						// More than three dims are rejected here; the many-plan path handles
						// batched multidimensional transforms.
						throw new InvalidOperationException();
				}
				// The new plan goes to the front of the list before eviction, so the eviction
				// below takes an older plan from the tail.
				plan.Register(lruPlans);
			}
			catch (CUFFTException ex)
			{
				// A setup failure prints a hint about the CUDA wrapper build before the exception
				// is rethrown.
				if (ex.CUFFTError == CUFFTResult.SetupFailed)
				{
					StdOut.WriteLine("Error: the CUFFT library failed to initialize. Check whether you are ");
					StdOut.WriteLine("using the correct CUDA.NET.dll version (for 32-bit or 64-bit GPU).");
				}
				throw ex;
			}
			// The count is checked before the new key is inserted. With maxPlans = 4, a fifth plan
			// is added without eviction; every later miss evicts one plan and adds one, so the
			// cache holds five.
			if (planCache.Count > maxPlans)
				EvictLRU(lruPlans, false);
			planCache[key] = plan;
			return plan;
		}

		/// <summary>
		/// Removes the tail plan from the list and from the matching dictionary, then destroys its
		/// CUFFT handle. The lruPlans parameter hides the field of the same name, so the list
		/// passed in is the one changed.
		/// </summary>
		private void EvictLRU(LinkedList<CuFFT.CUFFTPlan> lruPlans, bool isManyPlan)
		{
			var svPlan = lruPlans.Last.Value;
			svPlan.Unregister(lruPlans);
			if (isManyPlan)
				manyPlanCache.Remove((CUFFTManyPlanDescription)svPlan.desc);
			else
				planCache.Remove(svPlan.desc);
			svPlan.Dispose(this);
		}

		/// <summary>
		/// Returns a plan handle. If a plan with the requested parameters is already cached then uses that.
		/// </summary>
		private cufftHandle GetManyPlan(CUFFTType type, int ndims, int batch, int dist, params int[] dims)
		{
			var key = new CUFFTManyPlanDescription(type, ndims, batch, dist, dims);
			CUFFTPlan plan;
			if (manyPlanCache.TryGetValue(key, out plan))
			{
				plan.Touch(lruManyPlans);
				return plan;
			}
			try
			{
				var dimsInembed = dims.Take(ndims).ToArray();
				var dimsOnembed = (int[])dimsInembed.Clone();
				// For x.dims {64, 32, 10} with ndims 2, this product is 10. In cufftPlanMany's
				// argument order it fills both stride positions, so transform k reads elements k,
				// k+10, k+20 and so on, and batch 10 with dist 1 starts each transform one element
				// later.
				var idist = CoreUtils.Prod(dims.Skip(ndims));
				switch (type)
				{
					case CUFFTType.R2C:
					case CUFFTType.D2Z:
						// Real-to-complex output keeps only n/2+1 entries along the last
						// transformed dimension; for example, 64 becomes 33.
						dimsOnembed[ndims-1] = dimsOnembed[ndims-1]/2 + 1;
						break;
				}
				plan = new CUFFTPlan(fft.PlanMany(ndims, dims, dimsInembed, idist, dist, dimsOnembed, idist, dist, type, batch), key);
				plan.Register(lruManyPlans);
			}
			catch (CUFFTException ex)
			{
				if (ex.CUFFTError == CUFFTResult.SetupFailed)
				{
					StdOut.WriteLine("Error: the CUFFT library failed to initialize. Check whether you are ");
					StdOut.WriteLine("using the correct CUDA.NET.dll version (for 32-bit or 64-bit GPU).");
				}
				throw;
			}
			if (manyPlanCache.Count > maxPlans)
				EvictLRU(lruManyPlans, true);
			manyPlanCache[key] = plan;
			return plan;
		}

		/// <summary>
		/// Both operands double complex gives Z2Z, and both single complex gives C2C. Mixed
		/// precision throws NotSupportedException.
		/// </summary>
		private static CUFFTType GetPlanType(CuComplexMatrix x, CuComplexMatrix y)
		{
			CUFFTType plantype;
			if (x.is_doubleprec_cplx_mtx && y.is_doubleprec_cplx_mtx)
				plantype = CUFFTType.Z2Z;
			else if (x.is_singleprec_cplx_mtx && y.is_singleprec_cplx_mtx)
				plantype = CUFFTType.C2C;
			else
				throw new NotSupportedException();
			return plantype;
		}

		/// <summary>
		/// Complex input to real output gives Z2D for double or C2R for single. Any other pairing
		/// throws.
		/// </summary>
		private static CUFFTType GetPlanType(CuComplexMatrix x, CuMatrix y)
		{
			CUFFTType plantype;
			if (x.is_doubleprec_cplx_mtx && y.elemTypeId == MatrixElemTypeId.Double)
				plantype = CUFFTType.Z2D;
			else if (x.is_singleprec_cplx_mtx && y.elemTypeId == MatrixElemTypeId.Single)
				plantype = CUFFTType.C2R;
			else
				throw new NotSupportedException();
			return plantype;
		}

		/// <summary>
		/// Real input to complex output gives D2Z for double or R2C for single. Any other pairing
		/// throws.
		/// </summary>
		private static CUFFTType GetPlanType(CuMatrix x, CuComplexMatrix y)
		{
			CUFFTType plantype;
			if (x.elemTypeId == MatrixElemTypeId.Double && y.is_doubleprec_cplx_mtx)
				plantype = CUFFTType.D2Z;
			else if (x.elemTypeId == MatrixElemTypeId.Single && y.is_singleprec_cplx_mtx)
				plantype = CUFFTType.R2C;
			else
				throw new NotSupportedException();
			return plantype;
		}

		/// <summary>
		/// Performs forward fft on x and puts result in y.
		/// x is of type 1D
		/// </summary>
		public void fft1(CuComplexMatrix x, CuComplexMatrix y, int dir)
		{
			ComplexMatrix.CheckCompatibleDimensions(x, y);
			cufftHandle plan;
			var plantype = GetPlanType(x, y);
			// A 1D matrix is one transform of length dim1*dim2. A 2D matrix is dim1 transforms of
			// length dim2, and a 3D matrix is dim1*dim2 transforms of length dim3; for example, a
			// 2×8 matrix becomes 2 transforms of length 8.
			if (x.numdims == 1)
				plan = GetPlan(plantype, 1, x.dim1*x.dim2);
			else if (x.numdims == 2)
				plan = GetPlan(plantype, x.dim1, x.dim2);
			else // numdims == 3
				plan = GetPlan(plantype, x.dim1*x.dim2, x.dim3);

			// The command pins x as input and y as output for the duration of the library call.
			using (var cmd = CuMgr.CreateCommand(CuPin.Get(x), CuPin.Get(y, true)))
			{
				cmd.BeginLibCall("cufft", "cufftExec" + plantype);
				// Plans are cached and shared, so an asynchronous command's stream is attached to
				// the plan before every execution.
				if (cmd.IsAsync)
					fft.SetStream(plan, cmd.Stream);
				fft.ExecuteComplexToComplex(plan, x.deviceptr, y.deviceptr, dir == 1 ? CUFFTDirection.Forward : CUFFTDirection.Inverse, x.is_doubleprec_cplx_mtx);
				cmd.EndLibCall();
			}
			// CUFFT inverses are unnormalized. The scale factor is one over the transform length,
			// matching the choice above: for a 2×8 matrix it is 1/8.
			if (dir == -1)
				y.MultiplyConstant(new Complex(y.numdims == 1 ? 1.0 / (y.dim1 * y.dim2) : y.numdims < 3 ? 1.0 / y.dim2 : 1.0 / y.dim3));
		}

		/// <summary>
		/// Performs forward fft on x and puts result in y.
		/// x is of type 2D
		/// </summary>
		public void fft2(CuComplexMatrix x, CuComplexMatrix y, int dir)
		{
			ComplexMatrix.CheckCompatibleDimensions(x, y);
			cufftHandle plan;
			var plantype = GetPlanType(x, y);
			// Stacks of three or more dims use one batched plan with batch equal to the product of
			// dims from the third on. Their elements are interleaved, so dist is 1.
			if (x.numdims < 3)
				plan = GetPlan(plantype, 1, x.dim1, x.dim2);
			else
				plan = GetManyPlan(plantype, 2, CoreUtils.Prod(x.dims.Skip(2)), 1, x.dims);

			using (var cmd = CuMgr.CreateCommand(CuPin.Get(x), CuPin.Get(y, true)))
			{
				cmd.BeginLibCall("cufft", "cufftExec" + plantype);
				if (cmd.IsAsync)
					fft.SetStream(plan, cmd.Stream);
				fft.ExecuteComplexToComplex(plan, x.deviceptr, y.deviceptr, dir == 1 ? CUFFTDirection.Forward : CUFFTDirection.Inverse, x.is_doubleprec_cplx_mtx);
				cmd.EndLibCall();
			}
			if (dir == -1)
				y.MultiplyConstant(new Complex(1.0 / (y.dim1 * y.dim2)));
			// Marks y's device memory as holding the newest data.
			y.SetDirty(CuMemFlags.DirtyInDevMem);
		}

		/// <summary>
		/// Performs forward fft on x and puts result in y.
		/// x is of type 3D
		/// </summary>
		public void fft3(CuComplexMatrix x, CuComplexMatrix y, int dir)
		{
			ComplexMatrix.CheckCompatibleDimensions(x, y);
			var plantype = GetPlanType(x, y);
			// A single 3D plan over the first three dims; an inverse divides by their product.
			var plan = GetPlan(plantype, 1, x.dim1, x.dim2, x.dim3);

			using (var cmd = CuMgr.CreateCommand(CuPin.Get(x), CuPin.Get(y, true)))
			{
				cmd.BeginLibCall("cufft", "cufftExec" + plantype);
				if (cmd.IsAsync)
					fft.SetStream(plan, cmd.Stream);
				fft.ExecuteComplexToComplex(plan, x.deviceptr, y.deviceptr, dir == 1 ? CUFFTDirection.Forward : CUFFTDirection.Inverse, x.is_doubleprec_cplx_mtx);
				cmd.EndLibCall();
			}
			if (dir == -1)
				y.MultiplyConstant(new Complex(1.0 / (y.dim1 * y.dim2 * y.dim3)));
		}

		/// <summary>
		/// Performs forward FFTs on x (a stack of 2D matrices) and puts result in y (an equally sized stack).
		/// </summary>
		public void fftn(CuComplexMatrix x, CuComplexMatrix y, int first_dim, int last_dim, int dir)
		{
			ComplexMatrix.CheckCompatibleDimensions(x, y);
			var plantype = GetPlanType(x, y);
			cufftHandle plan;

			var num_slices = CoreUtils.Prod(x.dims.Take(first_dim));
			var dims_after = CoreUtils.Prod(x.dims.Skip(last_dim+1));
			var ndims = last_dim - first_dim + 1;
			// dimsN keeps the trailing dims after the transformed ones, so GetManyPlan can derive
			// the element stride from them.
			var dimsN = Quasar.Compiler.Utils.Subarray(x.dims, first_dim, x.dims.Length - first_dim);
			if (ndims > 3)
				throw new InvalidOperationException("fftn: up to 3 dimensions are currently supported!");
			int iterations;
			SizeT inc;
			// Do few batched FFTs if dims_after is smaller than num_slices
			if (num_slices < dims_after || dims_after < 4)
			{
				plan = GetManyPlan(plantype, ndims, dims_after, 1, dimsN);
				iterations = num_slices;
				inc = (SizeT)(CoreUtils.Prod64(dimsN) * x.ElemSize);
			}
			// Or do a lot of FFTs otherwise
			else
			{
				// For dims {8, 16, 16, 5}, neither test holds. The plan batches the 8 slices with
				// dist 16*16*5 = 1280, and 5 iterations step one element apiece.
				plan = GetManyPlan(plantype, ndims, num_slices, CoreUtils.Prod(dimsN), dimsN);
				iterations = dims_after;
				// If those are 2D FFTs we can advance pointer by 1 element
				inc = (SizeT)x.ElemSize;
			}
			for (int i = 0; i < iterations; i++)
			{
				using (var cmd = CuMgr.CreateCommand(CuPin.Get(x), CuPin.Get(y, true)))
				{
					cmd.BeginLibCall("cufft", "cufftExec" + plantype);
					if (cmd.IsAsync)
						fft.SetStream(plan, cmd.Stream);
					// The byte offset is computed in 64 bits, so large stacks get a valid offset.
					fft.ExecuteComplexToComplex(plan, x.deviceptr + (SizeT)((long)i * (long)inc), y.deviceptr + (SizeT)((long)i * (long)inc), dir == 1 ? CUFFTDirection.Forward : CUFFTDirection.Inverse, x.is_doubleprec_cplx_mtx);
					cmd.EndLibCall();
				}
			}
			if (dir == -1)
				y.MultiplyConstant(new Complex(1.0 / CoreUtils.Prod(Quasar.Compiler.Utils.Subarray(x.dims, first_dim, ndims))));
		}

		/// <summary>
		/// Performs forward fft on x and puts result in y.
		/// x is of type 1D
		/// </summary>
		public void fft1(CuMatrix x, CuComplexMatrix y)
		{
			ComplexMatrix.CheckCompatibleDimensions(x, y);
			cufftHandle plan;
			var plantype = GetPlanType(x, y);
			int cols, rows;
			switch (x.numdims)
			{
				// The assignments inside the calls record rows and cols for the kernel launch
				// below.
				case 1: plan = GetPlan(plantype, rows = 1, cols = x.numel.LongToInt());
					break;
				case 2: plan = GetPlan(plantype, rows = x.dim1, cols = x.dim2);
					break;
				case 3: plan = GetPlan(plantype, rows = x.dim1*x.dim2, cols = x.dim3);
					break;
				default: plan = GetPlan(plantype, rows = (x.numel/x.dims[x.numdims-1]).LongToInt(), cols = x.dims[x.numdims-1]);
					break;
			}
			// Complex temporary array
			var tmp = new CuComplexMatrix(y.elemType, x.dims);
			using (var cmd = CuMgr.CreateCommand(CuPin.Get(x), CuPin.Get(tmp, true)))
			{
				cmd.BeginLibCall("cufft", "cufftExec" + plantype);
				if (cmd.IsAsync)
					fft.SetStream(plan, cmd.Stream);
				fft.ExecuteRealToComplex(plan, x.deviceptr, tmp.deviceptr, x.elemTypeId == MatrixElemTypeId.Double);
				cmd.EndLibCall();
			}

			// Fix Matlab's arrangement of coefficients
			using (var cmd = CuMgr.CreateCommand(CuPin.Get(tmp), CuPin.Get(y, true)))
			{
				// fft1d_conjsymmetry reads tmp and writes y over a rows × cols grid. If the core
				// library does not provide it, the method throws ApplicationException.
				cmd.functionInfo = CuMgr.GetCoreLibFunction("fft1d_conjsymmetry");
				if (cmd.functionInfo == null)
					throw new ApplicationException("Function 'fft1d_conjsymmetry' is missing!");
				cmd.SetNumParameters(4);
				cmd.SetParameter(0, ParamTypes.IntPtr, y.deviceptr);
				cmd.SetParameter(1, ParamTypes.IntPtr, tmp.deviceptr);
				cmd.SetParameter(2, ParamTypes.Int, cols);
				cmd.SetParameter(3, ParamTypes.Int, rows);
				cmd.Launch(rows, cols, 1);
			}
			// tmp can be released only once the kernel command that reads it has finished.
			tmp.Release();
		}

		/// <summary>
		/// Performs forward fft on x and puts result in y.
		/// x is of type 2D
		/// </summary>
		public void fft2(CuMatrix x, CuComplexMatrix y)
		{
			ComplexMatrix.CheckCompatibleDimensions(x, y);
			cufftHandle plan;
			var plantype = GetPlanType(x, y);
			// numslices stays 1 for matrices of up to two dims. For stacks it is set inside the
			// GetManyPlan call and later sizes the kernel's third grid dimension.
			var numslices = 1;
			if (x.numdims < 3)
				plan = GetPlan(plantype, 1, x.dim1, x.dim2);
			else
				plan = GetManyPlan(plantype, 2, numslices = CoreUtils.Prod(x.dims.Skip(2)), 1, x.dims);

			var tmp = new CuComplexMatrix(y.elemType, x.dims);
			// tmp is pinned for writing in device memory only, because CUFFT fills it there.
			using (var cmd = CuMgr.CreateCommand(CuPin.Get(x), CuPin.Get(tmp, ReadWriteModes.Write, CuLockModes.DeviceMemory)))
			{
				cmd.BeginLibCall("cufft", "cufftExec" + plantype);
				if (cmd.IsAsync)
					fft.SetStream(plan, cmd.Stream);
				fft.ExecuteRealToComplex(plan, x.deviceptr, tmp.deviceptr, x.elemTypeId == MatrixElemTypeId.Double);
				cmd.EndLibCall();
			}

			// Fix coefficients for compatibility with Matlab.
			if (x.numdims < 3)
			{
				// Fix Matlab's arrangement of coefficients
				using (var cmd = CuMgr.CreateCommand(CuPin.Get(tmp), CuPin.Get(y, true)))
				{
					// Single 2D case: the kernel covers a dim1 × dim2 grid of y.
					cmd.functionInfo = CuMgr.GetCoreLibFunction("fft2d_conjsymmetry");
					cmd.SetNumParameters(4);
					cmd.SetParameter(0, ParamTypes.IntPtr, y.deviceptr);
					cmd.SetParameter(1, ParamTypes.IntPtr, tmp.deviceptr);
					cmd.SetParameter(2, ParamTypes.Int, y.dim2);
					cmd.SetParameter(3, ParamTypes.Int, y.dim1);
					cmd.Launch(y.dim1, y.dim2, 1);
				}
			}
			else
			{
				using (var cmd = CuMgr.CreateCommand(CuPin.Get(tmp), CuPin.Get(y, true)))
				{
					// Stacked case: the multislice kernel adds numslices as the third grid
					// dimension.
					cmd.functionInfo = CuMgr.GetCoreLibFunction("fft2d_conjsymmetry_multislice");
					cmd.SetNumParameters(5);
					cmd.SetParameter(0, ParamTypes.IntPtr, y.deviceptr);
					cmd.SetParameter(1, ParamTypes.IntPtr, tmp.deviceptr);
					cmd.SetParameter(2, ParamTypes.Int, numslices);
					cmd.SetParameter(3, ParamTypes.Int, y.dim2);
					cmd.SetParameter(4, ParamTypes.Int, y.dim1);
					cmd.Launch(y.dim1, y.dim2, numslices);
				}
			}
			tmp.Release();
		}

		/// <summary>
		/// Performs inverse fft on x and puts result in y.
		/// y is of type 1D
		/// </summary>
		public void ifft1(CuComplexMatrix x, CuMatrix y)
		{
			// The dimension check takes its arguments in reverse order here, because y is the real
			// operand.
			ComplexMatrix.CheckCompatibleDimensions(y, x);
			cufftHandle plan;
			var plantype = GetPlanType(x, y);
			int cols, rows;
			switch (x.numdims)
			{
				case 1: plan = GetPlan(plantype, rows = 1, cols = x.numel.LongToInt());
					break;
				case 2: plan = GetPlan(plantype, rows = x.dim1, cols = x.dim2);
					break;
				case 3: plan = GetPlan(plantype, rows = x.dim1*x.dim2, cols = x.dim3);
					break;
				default: plan = GetPlan(plantype, rows = (x.numel/x.dims[x.numdims-1]).LongToInt(), cols = x.dims[x.numdims-1]);
					break;
			}

			// Complex temporary array
			var tmp = new CuComplexMatrix(x.elemType, x.dims);
			using (var cmd = CuMgr.CreateCommand(CuPin.Get(tmp, true), CuPin.Get(x)))
			{
				// The kernel fills tmp from x before the complex-to-real transform runs. Its grid
				// covers only half of each row, so a column count of 8 launches 4 threads per row.
				cmd.functionInfo = CuMgr.GetCoreLibFunction("ifft1d_conjsymmetry");
				cmd.BeginLibCall("cufft", "cufftExec" + plantype);
				cmd.SetNumParameters(4);
				cmd.SetParameter(0, ParamTypes.IntPtr, tmp.deviceptr);
				cmd.SetParameter(1, ParamTypes.IntPtr, x.deviceptr);
				cmd.SetParameter(2, ParamTypes.Int, cols);
				cmd.SetParameter(3, ParamTypes.Int, rows);
				cmd.Launch(rows, cols/2, 1);
				cmd.EndLibCall();
			}
			using (var cmd = CuMgr.CreateCommand(CuPin.Get(y, true), CuPin.Get(tmp)))
			{
				if (cmd.IsAsync)
					fft.SetStream(plan, cmd.Stream);
				fft.ExecuteComplexToReal(plan, tmp.deviceptr, y.deviceptr, x.is_doubleprec_cplx_mtx);
			}
			// Divides by cols, the length of each 1D transform.
			y.MultiplyConstant(1.0/cols);
			tmp.Release();
		}

		/// <summary>
		/// Performs inverse fft on x and puts result in y.
		/// y is of type 2D
		/// </summary>
		public void ifft2(CuComplexMatrix x, CuMatrix y)
		{
			ComplexMatrix.CheckCompatibleDimensions(y, x);
			cufftHandle plan;
			var plantype = GetPlanType(x, y);
			if (x.numdims < 3)
				plan = GetPlan(plantype, 1, x.dim1, x.dim2);
			else
				plan = GetManyPlan(plantype, 2, CoreUtils.Prod(x.dims.Skip(2)), 1, x.dims);

			// Complex temporary array
			CuComplexMatrix tmp;
			// For a single matrix, a kernel rebuilds the CUFFT input layout in tmp over a dim1 ×
			// dim2/2 grid. Stacks go straight to the transform, using a copy of x as input.
			if (x.numdims < 3)
			{
				tmp = new CuComplexMatrix(x.elemType, x.dim1, x.dim2);
				using (var cmd = CuMgr.CreateCommand(CuPin.Get(tmp, true), CuPin.Get(x)))
				{
					cmd.BeginLibCall("cufft", "cufftExec" + plantype);
					// This function reconstructs the full Quasar.FFT coeffients as to
					// take into account the inplace Matlab arrangement of coefficients.
					cmd.functionInfo = CuMgr.GetCoreLibFunction("ifft2d_conjsymmetry");
					cmd.SetNumParameters(4);
					cmd.SetParameter(0, ParamTypes.IntPtr, tmp.deviceptr);
					cmd.SetParameter(1, ParamTypes.IntPtr, x.deviceptr);
					cmd.SetParameter(2, ParamTypes.Int, x.dim2);
					cmd.SetParameter(3, ParamTypes.Int, x.dim1);
					cmd.Launch(x.dim1, x.dim2/2, 1);
					cmd.EndLibCall();
				}
			}
			else
				tmp = (CuComplexMatrix)x.Copy();
			using (var cmd = CuMgr.CreateCommand(CuPin.Get(y, true), CuPin.Get(tmp)))
			{
				if (cmd.IsAsync)
					fft.SetStream(plan, cmd.Stream);
				fft.ExecuteComplexToReal(plan, tmp.deviceptr, y.deviceptr, x.is_doubleprec_cplx_mtx);
			}
			// Normalizes the inverse by dim1*dim2, the size of each 2D transform.
			y.MultiplyConstant(1.0/(y.dim1*y.dim2));
			tmp.Release();
		}

		/// <summary>
		/// Performs forward fft on x and puts result in y.
		/// x is of type 3D
		/// </summary>
		public void fft3(CuMatrix x, CuComplexMatrix y)
		{
			ComplexMatrix.CheckCompatibleDimensions(x, y);
			var plantype = GetPlanType(x, y);
			// A single 3D plan over the first three dims, whose output goes into a complex
			// temporary of the same size.
			var plan = GetPlan(plantype, 1, x.dim1, x.dim2, x.dim3);

			// Execute plan
			var tmp = new CuComplexMatrix(y.elemType, x.dim1, x.dim2, x.dim3);
			using (var cmd = CuMgr.CreateCommand(CuPin.Get(x), CuPin.Get(tmp, true)))
			{
				cmd.BeginLibCall("cufft", "cufftExec" + plantype);
				if (cmd.IsAsync)
					fft.SetStream(plan, cmd.Stream);
				fft.ExecuteRealToComplex(plan, x.deviceptr, tmp.deviceptr, x.elemTypeId == MatrixElemTypeId.Double);
				cmd.EndLibCall();
			}

			// Fix coefficients for compatibility with Matlab.
			// Complex temporary array
			using (var cmd = CuMgr.CreateCommand(CuPin.Get(tmp), CuPin.Get(y, true)))
			{
				// The kernel covers the full dim1 × dim2 × dim3 grid of y.
				cmd.functionInfo = CuMgr.GetCoreLibFunction("fft3d_conjsymmetry");
				cmd.SetNumParameters(5);
				cmd.SetParameter(0, ParamTypes.IntPtr, y.deviceptr);
				cmd.SetParameter(1, ParamTypes.IntPtr, tmp.deviceptr);
				cmd.SetParameter(2, ParamTypes.Int, y.dim1);
				cmd.SetParameter(3, ParamTypes.Int, y.dim2);
				cmd.SetParameter(4, ParamTypes.Int, y.dim3);
				cmd.Launch(y.dim1, y.dim2, y.dim3);
			}
			tmp.Release();
		}

		/// <summary>
		/// Performs inverse fft on x and puts result in y.
		/// y is of type 3D
		/// </summary>
		public void ifft3(CuComplexMatrix x, CuMatrix y)
		{
			ComplexMatrix.CheckCompatibleDimensions(y, x);
			var plantype = GetPlanType(x, y);
			// Same 3D plan shape as the forward real transform, but with type Z2D or C2R.
			var plan = GetPlan(plantype, 1, x.dim1, x.dim2, x.dim3);

			// Complex temporary array
			var tmp = new CuComplexMatrix(x.elemType, x.dim1, x.dim2, x.dim3);
			using (var cmd = CuMgr.CreateCommand(CuPin.Get(tmp, true), CuPin.Get(x)))
			{
				cmd.BeginLibCall("cufft", "cufftExec" + plantype);
				// This function reconstructs the full Quasar.FFT coeffients as to
				// take into account the inplace Matlab arrangement of coefficients.
				cmd.functionInfo = CuMgr.GetCoreLibFunction("ifft3d_conjsymmetry");
				cmd.SetNumParameters(5);
				cmd.SetParameter(0, ParamTypes.IntPtr, tmp.deviceptr);
				cmd.SetParameter(1, ParamTypes.IntPtr, x.deviceptr);
				cmd.SetParameter(2, ParamTypes.Int, x.dim1);
				cmd.SetParameter(3, ParamTypes.Int, x.dim2);
				cmd.SetParameter(4, ParamTypes.Int, x.dim3);
				// The third grid dimension is halved, so a dim3 of 10 launches 5.
				cmd.Launch(x.dim1, x.dim2, x.dim3 / 2);
				cmd.EndLibCall();
			}
			using (var cmd = CuMgr.CreateCommand(CuPin.Get(y, true), CuPin.Get(tmp)))
			{
				if (cmd.IsAsync)
					fft.SetStream(plan, cmd.Stream);
				fft.ExecuteComplexToReal(plan, tmp.deviceptr, y.deviceptr, x.is_doubleprec_cplx_mtx);
			}
			// The inverse divides by the full 3D size.
			y.MultiplyConstant(1.0/(y.dim1*y.dim2*y.dim3));
			tmp.Release();
		}

		/// <summary>
		/// Performs forward FFTs on x (a stack of 2D matrices) and puts result in y (an equally sized stack).
		/// </summary>
		public void fftn(CuMatrix x, CuComplexMatrix y, int first_dim, int last_dim)
		{
			ComplexMatrix.CheckCompatibleDimensions(x, y);
			var plantype = GetPlanType(x, y);
			cufftHandle plan;

			// Uses the same slice and trailing decomposition and the same branch rule as the
			// complex fftn, with real input elements.
			var num_slices = CoreUtils.Prod(x.dims.Take(first_dim));
			var dims_after = CoreUtils.Prod(x.dims.Skip(last_dim+1));
			var ndims = last_dim - first_dim + 1;
			var dimsN = Quasar.Compiler.Utils.Subarray(x.dims, first_dim, x.dims.Length - first_dim);
			if (ndims > 3)
				throw new InvalidOperationException("fftn: up to 3 dimensions are currently supported!");
			int iterations;
			SizeT inc;
			// Do few batched FFTs if dims_after is smaller than num_slices
			if (num_slices < dims_after || dims_after < 4)
			{
				plan = GetManyPlan(plantype, ndims, dims_after, 1, dimsN);
				iterations = num_slices;
				inc = (SizeT)(CoreUtils.Prod64(dimsN) * x.ElemSize);
			}
			// Or do a lot of FFTs otherwise
			else
			{
				plan = GetManyPlan(plantype, ndims, num_slices, CoreUtils.Prod(dimsN), dimsN);
				iterations = dims_after;
				// If those are 2D FFTs we can advance pointer by 1 element
				inc = (SizeT)x.ElemSize;
			}
			// tmp has x's dims but complex elements, so each of its elements takes twice the bytes
			// of x's.
			var tmp = new CuComplexMatrix(y.elemType, x.dims);
			for (int i = 0; i < iterations; i++)
			{
				using (var cmd = CuMgr.CreateCommand(CuPin.Get(x), CuPin.Get(tmp, true)))
				{
					cmd.BeginLibCall("cufft", "cufftExec" + plantype);
					if (cmd.IsAsync)
						fft.SetStream(plan, cmd.Stream);
					// inc is measured in real elements of x, so the offset into tmp is doubled to
					// land on the matching complex element. Precision is taken from y here.
					fft.ExecuteRealToComplex(plan, x.deviceptr + (SizeT)((long)i * (long)inc), tmp.deviceptr + (SizeT)((long)i * (long)inc * 2), y.is_doubleprec_cplx_mtx);
					cmd.EndLibCall();
				}
			}

			// Fix coefficients for compatibility with Matlab.
			using (var cmd = CuMgr.CreateCommand(CuPin.Get(tmp), CuPin.Get(y, true)))
			{
				// The kernel is chosen by the number of transformed dims. Each variant receives
				// dims_after, the transform sizes and the total element count of dimsN. ndims of
				// 1, 2 and 3 differ in how slices and trailing elements are folded into the launch
				// grid.
				switch (ndims)
				{
					case 1:
						cmd.functionInfo = CuMgr.GetCoreLibFunction("fft1d_conjsymmetry_batched_multislice");
						cmd.SetNumParameters(5);
						cmd.SetParameter(0, ParamTypes.IntPtr, y.deviceptr);
						cmd.SetParameter(1, ParamTypes.IntPtr, tmp.deviceptr);
						cmd.SetParameter(2, ParamTypes.Int, dims_after);
						cmd.SetParameter(3, ParamTypes.Int, dimsN[0]);
						cmd.SetParameter(4, ParamTypes.Int, (int)CoreUtils.Prod64(dimsN));
						cmd.Launch(num_slices, dimsN[0], dims_after);
						break;
					case 2:
						cmd.functionInfo = CuMgr.GetCoreLibFunction("fft2d_conjsymmetry_batched_multislice");
						cmd.SetNumParameters(6);
						cmd.SetParameter(0, ParamTypes.IntPtr, y.deviceptr);
						cmd.SetParameter(1, ParamTypes.IntPtr, tmp.deviceptr);
						cmd.SetParameter(2, ParamTypes.Int, dims_after);
						cmd.SetParameter(3, ParamTypes.Int, dimsN[0]);
						cmd.SetParameter(4, ParamTypes.Int, dimsN[1]);
						cmd.SetParameter(5, ParamTypes.Int, (int)CoreUtils.Prod64(dimsN));
						cmd.Launch(dimsN[0]*num_slices, dimsN[1] ,dims_after);
						break;
					case 3:
						cmd.functionInfo = CuMgr.GetCoreLibFunction("fft3d_conjsymmetry_batched_multislice");
						cmd.SetNumParameters(7);
						cmd.SetParameter(0, ParamTypes.IntPtr, y.deviceptr);
						cmd.SetParameter(1, ParamTypes.IntPtr, tmp.deviceptr);
						cmd.SetParameter(2, ParamTypes.Int, dims_after);
						cmd.SetParameter(3, ParamTypes.Int, dimsN[0]);
						cmd.SetParameter(4, ParamTypes.Int, dimsN[1]);
						cmd.SetParameter(5, ParamTypes.Int, dimsN[2]);
						cmd.SetParameter(6, ParamTypes.Int, (int)CoreUtils.Prod64(dimsN));
						cmd.Launch(dimsN[0]*num_slices, dimsN[1]*dims_after ,dimsN[2]);
						break;
				}
			}
			tmp.Release();
		}

		/// <summary>
		/// Performs inverse FFTs on x (a stack of 2D matrices) and puts result in y (an equally sized stack).
		/// </summary>
		public void ifftn(CuComplexMatrix x, CuMatrix y, int first_dim, int last_dim)
		{
			ComplexMatrix.CheckCompatibleDimensions(x, y);
			var plantype = GetPlanType(x, y);
			cufftHandle plan;

			var num_slices = CoreUtils.Prod(x.dims.Take(first_dim));
			var dims_after = CoreUtils.Prod(x.dims.Skip(last_dim + 1));
			var ndims = last_dim - first_dim + 1;
			// Uses the same decomposition as fftn. inc is measured in real elements of y, so the
			// offsets into tmp below are doubled.
			var dimsN = Quasar.Compiler.Utils.Subarray(x.dims, first_dim, x.dims.Length - first_dim);
			if (ndims > 3)
				throw new InvalidOperationException("fftn: up to 3 dimensions are currently supported!");
			int iterations;
			SizeT inc;
			// Do few batched FFTs if dims_after is smaller than num_slices
			if (num_slices < dims_after || dims_after < 4)
			{
				plan = GetManyPlan(plantype, ndims, dims_after, 1, dimsN);
				iterations = num_slices;
				inc = (SizeT)(CoreUtils.Prod64(dimsN) * y.ElemSize);
			}
			// Or do a lot of FFTs otherwise
			else
			{
				plan = GetManyPlan(plantype, ndims, num_slices, CoreUtils.Prod(dimsN), dimsN);
				iterations = dims_after;
				// If those are 2D FFTs we can advance pointer by 1 element
				inc = (SizeT)y.ElemSize;
			}

			// Complex temporary matrix
			var tmp = (CuComplexMatrix)x.Copy();
			for (int i = 0; i < iterations; i++)
			{
				using (var cmd = CuMgr.CreateCommand(CuPin.Get(tmp, true), CuPin.Get(y, true)))
				{
					cmd.BeginLibCall("cufft", "cufftExec" + plantype);
					if (cmd.IsAsync)
						fft.SetStream(plan, cmd.Stream);
					fft.ExecuteComplexToReal(plan, tmp.deviceptr + (SizeT)((long)i * (long)inc * 2), y.deviceptr + (SizeT)((long)i * (long)inc), x.is_doubleprec_cplx_mtx);
					cmd.EndLibCall();
				}
			}
			// The inverse is scaled by the product of the transformed dims only.
			y.MultiplyConstant(1.0/CoreUtils.Prod(Quasar.Compiler.Utils.Subarray(x.dims, first_dim, ndims)));
			tmp.Release();
		}

		/// <summary>
		/// Destroys the handle of every plan in both caches, then empties the dictionaries and both
		/// LRU lists so they do not keep destroyed plans.
		/// </summary>
		public void Dispose()
		{
			foreach (var plan in planCache.Values)
				plan.Dispose(this);
			foreach (var plan in manyPlanCache.Values)
				plan.Dispose(this);
			planCache.Clear();
			manyPlanCache.Clear();
			lruPlans.Clear();
			lruManyPlans.Clear();
		}
		
		/// <summary>
		/// Pairs a CUFFT handle with its cache key and with its node in an LRU list. Keeping the
		/// node lets the plan be unlinked without searching the list.
		/// </summary>
		sealed class CUFFTPlan
		{
			public readonly cufftHandle handle;
			public readonly CUFFTPlanDescription desc;
			public LinkedListNode<CUFFTPlan> node;

		    public CUFFTPlan(cufftHandle handle, CUFFTPlanDescription desc)
		    {
		        this.handle = handle;
				this.desc = desc;
		    }

			/// <summary>
			/// Takes the owning CuFFT so it can reach the CUFFT wrapper that destroys the handle.
			/// </summary>
			public void Dispose(CuFFT fft)
			{
				fft.fft.Destroy(handle);
			}

			/// <summary>
			/// Lets GetPlan and GetManyPlan return a cached plan where a cufftHandle is expected.
			/// </summary>
			public static implicit operator cufftHandle(CUFFTPlan plan)
			{
				return plan.handle;
			}

			/// <summary>
			/// Places the plan at the front of the list, the most recently used end.
			/// </summary>
			public void Register(LinkedList<CuFFT.CUFFTPlan> list)
			{
				node = list.AddFirst(this);
			}

			/// <summary>
			/// Removes the plan through its stored node; node must come from a matching Register
			/// call on the same list.
			/// </summary>
			public void Unregister(LinkedList<CuFFT.CUFFTPlan> list)
			{
				list.Remove(node);
				node = null;
			}

			/// <summary>
			/// Moves an existing plan to the front by unlinking and re-adding it.
			/// </summary>
			public void Touch(LinkedList<CuFFT.CUFFTPlan> list)
			{
				Unregister(list);
				Register(list);
			}

		}
	}
}
