/*
 * Runs forward and inverse FFTs on Hy matrices through the cuFFT library on the pool's primary
 * CUDA device. Each public transform picks a cuFFT type from the element types of its input and
 * output, fetches or builds a cached plan keyed by type, batch and sizes, pins both operands
 * inside a Command, binds the plan to that command's stream and executes it. Real-to-complex and
 * complex-to-real paths go through a temporary complex matrix and engine functions called by name
 * on the evaluation stack. Inverse paths scale the result by one over the transform length, since
 * cuFFT's inverse is unnormalized. Cached plans live until Dispose destroys them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GASS.CUDA.FFT;
using GASS.CUDA.FFT.Types;
using GASS.CUDA.Types;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.HyperionEngine.DataFlow;
using Quasar.HyperionEngine.DataStructures;
using Quasar.HyperionEngine.Interfaces;
using Quasar.HyperionEngine.MemoryResourceMgr;

namespace Quasar.HyperionEngine.Devices.CUDA
{
sealed class CuFFTProvider: IFFTProvider, IDisposable
{
		private readonly CUFFT fft;
		/// <summary>
		/// Plans built by GetPlan, reused for every later call with an equal description; their
		/// handles are destroyed only in Dispose.
		/// </summary>
		private readonly Dictionary<CUFFTPlanDescription, cufftHandle> planCache;
		/// <summary>
		/// Plans built by GetManyPlan for batched 2-D transforms over matrices with three or more
		/// dimensions; kept apart from planCache because the keys hold different fields.
		/// </summary>
		private readonly Dictionary<CUFFTManyPlanDescription, cufftHandle> manyPlanCache;
		
		private readonly DeviceMemoryPool devMemPool;
		private readonly ComputationEngine engine;
		
		public CuFFTProvider(ComputationEngine engine, DeviceMemoryPool devMemPool)
		{
				this.devMemPool = devMemPool;
				this.engine=engine;
				// The cuFFT wrapper is bound to the primary device's CUDA context, so every plan
				// and execution in this class targets that one device.
				this.fft = new CUFFT(((CuDevice)devMemPool.PrimaryDevice).cuda);
				this.planCache = new Dictionary<CUFFTPlanDescription, cufftHandle>();
				this.manyPlanCache = new Dictionary<CUFFTManyPlanDescription, cufftHandle>();
		}
		
		private void SelectDevice()
		{
				// Plan creation, stream binding and plan destruction all act on the current CUDA
				// context, so each of them calls this first to make the primary device's first
				// unit current.
				CuComputationUnit unit = (CuComputationUnit) devMemPool.PrimaryDevice.Units.First();
				unit.Select();
		}
		
		private cufftHandle GetPlan(CUFFTType type, int batch, params int[] dims)
		{
				// For 1-D plans, batch is the number of independent rows transformed together;
				// Plan2D and Plan3D ignore it, but it is still part of the key.
				CUFFTPlanDescription desc = new CUFFTPlanDescription(type,batch,dims);
				cufftHandle plan;
				
				// A cached plan is returned without selecting the device, because the handle
				// already belongs to the primary device's context.
				if (planCache.TryGetValue(desc, out plan))
						return plan;

				SelectDevice();
				
				try
				{
				switch (dims.Length)
				{
					case 1:
							plan = fft.Plan1D(dims[0], type, batch);
							break;				
					case 2:
							plan = fft.Plan2D(dims[0], dims[1], type);
							break;
					case 3:
							plan = fft.Plan3D(dims[0], dims[1], dims[2], type);
							break;
					default:
							// Only one, two or three dimensions are supported; a longer dims array
							// throws here and nothing is cached.
							throw new InvalidOperationException();
				}
				}
				catch (CUFFTException ex)
				{
					if(ex.CUFFTError == CUFFTResult.SetupFailed)
						{
							CoreLibrary.StdOut.WriteLine("Error: the CUFFT library failed to initialize. Check whether you are "); 
							CoreLibrary.StdOut.WriteLine("using the correct CUDA.NET.dll version (for 32-bit or 64-bit GPU).");	
						}
					// The exception is rethrown after the hint, and because caching happens only
					// after success, the next call with the same description tries to build the
					// plan again.
					throw;
				}
				
				planCache[desc]=plan;
				
				return plan;
		}
		
		private cufftHandle GetManyPlan(CUFFTType type, int ndims, int lsdims, int batch, params int[] dims)
		{
				CUFFTManyPlanDescription desc = new CUFFTManyPlanDescription(type, ndims, lsdims, batch, dims);
				cufftHandle plan;
				
				if (manyPlanCache.TryGetValue(desc, out plan))
						return plan;

				SelectDevice();
				
				try
				{
				// idims holds the first lsdims sizes, which are transformed; the sizes after them
				// are folded into istride. Example: dims [4,6,3] with lsdims 2 gives idims [4,6]
				// and istride 3.
				int[] idims = dims.Take(lsdims).ToArray();
				int[] odims = (int[])idims.Clone();
				int istride = CoreUtils.Prod(dims.Skip(lsdims));
				int ostride = 1;
				
				switch (type)
				{
						case CUFFTType.C2R:
						case CUFFTType.Z2D:
								break;
						case CUFFTType.R2C:
						case CUFFTType.D2Z:
								// Real-to-complex output keeps only the non-redundant half of the
								// last transformed dimension: 6 becomes 6/2+1 = 4. Complex-to-real
								// types leave odims equal to idims.
								odims[1] = odims[1]/2 + 1;
								break;
				}
				
				// The input and output layouts both use istride and ostride, so only the stored
				// extents differ between them.
				plan = fft.PlanMany(ndims, dims, idims, istride, ostride, odims, istride, ostride, type, batch);
				}
				catch (CUFFTException ex)
				{
					if(ex.CUFFTError == CUFFTResult.SetupFailed)
						{
							CoreLibrary.StdOut.WriteLine("Error: the CUFFT library failed to initialize. Check whether you are "); 
							CoreLibrary.StdOut.WriteLine("using the correct CUDA.NET.dll version (for 32-bit or 64-bit GPU).");	
						}
					throw;
				}
				
				manyPlanCache[desc]=plan;
				
				return plan;
		}
		
		
		private static CUFFTType GetPlanType(HyComplexMatrix x, HyComplexMatrix y)
		{
				CUFFTType type;
				// Both operands must share the same precision: double gives Z2Z, single gives C2C,
				// and any mix throws NotSupportedException.
				if(x.is_doubleprec_cplx_mtx && y.is_doubleprec_cplx_mtx)
						type=CUFFTType.Z2Z;
				else if(x.is_singleprec_cplx_mtx && y.is_singleprec_cplx_mtx)
						type=CUFFTType.C2C;
				else
						throw new NotSupportedException();
				
				return type;
		}
		
		private static CUFFTType GetPlanType(HyComplexMatrix x, HyMatrix y)
		{
				CUFFTType type;
				// The complex input's precision must match the real output's element type, giving
				// Z2D for double and C2R for single.
				if(x.is_doubleprec_cplx_mtx && y.elemTypeId==MatrixElemTypeId.Double)
						type=CUFFTType.Z2D;
				else if(x.is_singleprec_cplx_mtx && y.elemTypeId==MatrixElemTypeId.Single)
						type=CUFFTType.C2R;
				else
						throw new NotSupportedException();
				
				return type;
		}
		
		private static CUFFTType GetPlanType(HyMatrix x, HyComplexMatrix y)
		{
				CUFFTType type;
				// The real input's element type must match the complex output's precision, giving
				// D2Z for double and R2C for single.
				if(x.elemTypeId==MatrixElemTypeId.Double && y.is_doubleprec_cplx_mtx)
						type=CUFFTType.D2Z;
				else if(x.elemTypeId==MatrixElemTypeId.Single && y.is_singleprec_cplx_mtx)
						type=CUFFTType.R2C;
				else
						throw new NotSupportedException();
				
				return type;
		}
		
		/// <summary>
		/// Returns null for synchronous commands and for streams already on the command's device;
		/// `using` accepts null, so callers may always wrap the call.
		/// </summary>
		private IDisposable SetStream(cufftHandle handle, Command cmd)
		{
				IDisposable ret = null;
				
				SelectDevice();
				
				if(cmd.IsAsync)
				{
						CuExecutionStream stream = (CuExecutionStream)cmd.GetExecutionStream();
						
						// The command's stream lives on another device, so a helper Command on the
						// command's device provides a stream there, made to wait for the original
						// stream before the FFT is queued on it.
						if(stream.Unit.Device!=cmd.Device)
						{
								Command prng_cmd = new Command(this.engine, cmd.Device);
								CuExecutionStream newStream = (CuExecutionStream)prng_cmd.GetExecutionStream();
								
								newStream.SynchronizeToStream(stream);
								
								fft.SetStream(handle, newStream);
								
								// On disposal the original stream waits for the helper stream, so
								// later work on it sees the FFT result; then the helper stream and
								// command are released.
								ret = new Disposable(()=>{
										stream.SynchronizeToStream(newStream);
										newStream.Release();
										prng_cmd.Dispose();	
								});
						}
						else
								fft.SetStream(handle, stream);
				}
				
				return ret;
		}
		
		
		
		private CUdeviceptr GetPointer(IPinnableObject x)
		{ return CuDevice.UnifiedPointerToRaw(x.MemResource.GetRawPointer(devMemPool.id_first)); }
		
		
		private void InplaceMultiply(QValue y, double x)
		{
				// Scales y in place through the engine's multiply-assign operator: y is pushed by
				// reference, the scalar by value, and the result popped afterwards is disposed.
				IEvaluationStack evalStack = engine.EvaluationStack;
				evalStack.PushRef(y);
				evalStack.Push(x);
				evalStack.Process(OperatorTypes.OP_MULTIPLY_ASSIGN);
				evalStack.Pop().Dispose();
		}
		
		private HyMatrix Seq(int min, int max)
		{
				IEvaluationStack evalStack = engine.EvaluationStack;
				// Builds the range min..max with the engine's range operator; both bounds are
				// pushed as doubles.
				evalStack.Push((double)min);
				evalStack.Push((double)max);
				evalStack.Process(OperatorTypes.OP_DOTDOT);
				return (HyMatrix)(Matrix)evalStack.Pop();
		}
		
		private QValue Call(string functionName, params QValue[] args)
		{
				IEvaluationStack evalStack = engine.EvaluationStack;
				// The arguments go onto the evaluation stack by reference so the named engine
				// function can write into output matrices passed among them.
				evalStack.PushRef(args);
				evalStack.FunctionCall(functionName, args.Length);
				return evalStack.Pop();
		}
		
		public void fft1(HyComplexMatrix x, HyComplexMatrix y, int dir)
		{
				ComplexMatrix.CheckCompatibleDimensions(x,y); 
				
				CUFFTType type = GetPlanType(x,y);
				cufftHandle plan;
				
				// Transforms run along the last dimension with all earlier dimensions folded into
				// the batch. Example: a 4x8 matrix gives batch 4 and length 8; a 2x3x5 matrix
				// gives batch 6 and length 5.
				switch (x.numdims)
				{
					case 1:
						plan = GetPlan(type, 1, Math2.LongToInt(x.numel));
						break;
					case 2:
						plan = GetPlan(type, Math2.LongToInt(x.dim1), Math2.LongToInt(x.dim2));
						break;
					case 3:
						plan = GetPlan(type, Math2.LongToInt(x.dim1 * x.dim2), Math2.LongToInt(x.dim3));
						break;
					default:
						plan = GetPlan(type, Math2.LongToInt(x.numel / x.dims[x.numdims-1]),  x.dims[x.numdims-1]);
						break;
				}
				// The flag passed to Pin.Get is true for the operand the transform writes.
				// Wrapping SetStream in `using` makes any cross-device synchronization run before
				// the command is disposed.
				using (Command cmd = engine.CreateCommand(devMemPool.PrimaryDevice, Pin.Get(x, devMemPool, false), Pin.Get(y, devMemPool, true)))
				using (SetStream(plan, cmd))
				fft.ExecuteComplexToComplex(plan, GetPointer(x), GetPointer(y), 
				                            dir==1 ? CUFFTDirection.Forward : CUFFTDirection.Inverse, x.is_doubleprec_cplx_mtx);

				// The inverse is scaled by the same transform length chosen above: numel for
				// vectors, dim2 for matrices, and the last dimension otherwise.
				if (dir==-1)
						InplaceMultiply(y, 
								y.numdims == 1 ?  1.0 / (double)y.numel :
								y.numdims < 3 ?   1.0 / (double)y.dim2 : 
								/* else */      1.0 / (double)y.dims[y.numdims-1]);
		}
		
		public void fft2(HyComplexMatrix x, HyComplexMatrix y, int dir)
		{
				ComplexMatrix.CheckCompatibleDimensions(x,y); 
				
				cufftHandle plan;
				// Up to two dimensions use a single 2-D plan; otherwise each dim1 x dim2 slice is
				// transformed, with the batch set to the product of the remaining dimensions.
				if (x.numdims < 3)
						plan=GetPlan(GetPlanType(x,y), 1, x.dim1, x.dim2);
				else
						plan=GetManyPlan(GetPlanType(x,y), 2, 2, CoreUtils.Prod(x.dims.Skip(2)), x.dims);
				
				using (Command cmd = engine.CreateCommand(devMemPool.PrimaryDevice, Pin.Get(x, devMemPool, false), Pin.Get(y, devMemPool, true)))
				{
				SetStream(plan, cmd);
				fft.ExecuteComplexToComplex(plan, GetPointer(x), GetPointer(y), 
				                            dir==1 ? CUFFTDirection.Forward : CUFFTDirection.Inverse, x.is_doubleprec_cplx_mtx);
				}
				
				// Both branches scale by dim1*dim2, the size of one 2-D slice, regardless of how
				// many slices were batched.
				if (dir==-1)
						InplaceMultiply(y, 1.0 / (double)(y.dim1*y.dim2));
						
				y.MarkDirty(this.devMemPool);
		}
		
		public void fft3(HyComplexMatrix x, HyComplexMatrix y, int dir)
		{
				ComplexMatrix.CheckCompatibleDimensions(x,y); 
				
				// A single 3-D plan over dim1 x dim2 x dim3; any dimensions past the third are not
				// part of the transform.
				cufftHandle plan = GetPlan(GetPlanType(x,y), 1, x.dim1, x.dim2, x.dim3);
				
				using (Command cmd = engine.CreateCommand(devMemPool.PrimaryDevice, Pin.Get(x, devMemPool, false), Pin.Get(y, devMemPool, true)))
				{
				SetStream(plan, cmd);
				fft.ExecuteComplexToComplex(plan, GetPointer(x), GetPointer(y), 
				                            dir==1 ? CUFFTDirection.Forward : CUFFTDirection.Inverse, x.is_doubleprec_cplx_mtx);
				}
				
				if (dir==-1)
						InplaceMultiply(y, 1.0 / (double)(y.dim1*y.dim2*y.dim3));
		}
		
		
		public void fft1(HyMatrix x, HyComplexMatrix y)
		{
				// The argument order is reversed here because the complex matrix comes first in
				// CheckCompatibleDimensions.
				ComplexMatrix.CheckCompatibleDimensions(y,x); 
				
				
				CUFFTType type = GetPlanType(x,y);
				cufftHandle plan;
				int nx, xstride;
				// Same batching as the complex fft1, except the batch count and length are kept in
				// xstride and nx for the engine call below.
				switch (x.numdims)
				{
					case 1:
						plan = GetPlan(type, xstride = 1, nx = Math2.LongToInt(x.numel));
						break;
					case 2:
						plan = GetPlan(type, xstride = Math2.LongToInt(x.dim1), nx = Math2.LongToInt(x.dim2));
						break;
					case 3:
						plan = GetPlan(type, xstride = Math2.LongToInt(x.dim1 * x.dim2), nx = Math2.LongToInt(x.dim3));
						break;
					default:
						plan = GetPlan(type, xstride = Math2.LongToInt(x.numel / x.dims[x.numdims-1]),  nx = x.dims[x.numdims-1]);
						break;
				}
				
				// y is prepared on the primary device before the engine function writes into it.
				AcquireResources(y);
				
				// The real-to-complex result goes into a temporary full-size complex matrix t, not
				// into y directly; y is filled from t afterwards.
				HyComplexMatrix t = new HyComplexMatrix(engine, null, x.dims);
				
				using (Command cmd = engine.CreateCommand(devMemPool.PrimaryDevice, Pin.Get(x, devMemPool, false), Pin.Get(t, devMemPool, true)))
				{
						// BeginLibCall and EndLibCall bracket the cuFFT execution on the command,
						// tagged with the library name and the exec name for this type.
						cmd.BeginLibCall("cufft", "cufftExec"+type);
						SetStream(plan, cmd);
						fft.ExecuteRealToComplex(plan, GetPointer(x), GetPointer(t), x.elemTypeId==MatrixElemTypeId.Double);
						cmd.EndLibCall();
				}
				
				// The engine function writes y from t, given the transform length nx and the batch
				// count xstride.
				Call("fft1d_conjsymmetry",
				     (ComplexMatrix)y, (ComplexMatrix)t, nx, xstride
				     );
				
				// t is released once y has been filled.
				t.Release();
		}
		
		private void AcquireResources(HyComplexMatrix y)
		{
				y.AcquireDeviceResourcesForDevice(engine, devMemPool.PrimaryDevice, (int)devMemPool);
		}
		
		private void AcquireResources(HyMatrix y)
		{
				y.AcquireDeviceResourcesForDevice(engine, devMemPool.PrimaryDevice, (int)devMemPool);
		}
		
		/// <summary>
		/// Reverses the real fft1: the engine function rebuilds a complex input t from x, then a
		/// complex-to-real transform writes y.
		/// </summary>
		public void ifft1(HyComplexMatrix x, HyMatrix y)
		{
				ComplexMatrix.CheckCompatibleDimensions(x,y); 
				
				CUFFTType type = GetPlanType(x,y);
				cufftHandle plan;
				int nx,xstride;
				switch (x.numdims)
				{
					case 1:
						plan = GetPlan(type, xstride=1, nx=Math2.LongToInt(x.numel));
						break;
					case 2:
						plan = GetPlan(type, xstride=Math2.LongToInt(x.dim1), nx=Math2.LongToInt(x.dim2));
						break;
					case 3:
						plan = GetPlan(type, xstride=Math2.LongToInt(x.dim1 * x.dim2), nx=Math2.LongToInt(x.dim3));
						break;
					default:
						plan = GetPlan(type, xstride=Math2.LongToInt(x.numel / x.dims[x.numdims-1]),  nx=x.dims[x.numdims-1]);
						break;
				}
				
				AcquireResources(y);

				HyComplexMatrix t = new HyComplexMatrix(engine, null, x.dims);
				
				Call("ifft1d_conjsymmetry",
				     (ComplexMatrix)t, (ComplexMatrix)x, nx, xstride
				     );
				
				using (Command cmd = engine.CreateCommand(devMemPool.PrimaryDevice, Pin.Get(y, devMemPool, true), Pin.Get(t, devMemPool, false)))
				{
						cmd.BeginLibCall("cufft", "cufftExec"+type);
						SetStream(plan, cmd);
						fft.ExecuteComplexToReal(plan, GetPointer(t), GetPointer(y), x.is_doubleprec_cplx_mtx);
						cmd.EndLibCall();
				}

				// The complex-to-real output is unnormalized, so y is divided by the transform
				// length; a length-8 transform scales by 0.125.
				InplaceMultiply(y, 1.0/(double)nx );
		}
		
		public void fft2(HyMatrix x, HyComplexMatrix y)
		{
				ComplexMatrix.CheckCompatibleDimensions(y,x); 
				
				
				CUFFTType type = GetPlanType(x,y);
				cufftHandle plan;
				
				// batch stays 1 for a single 2-D plan and is set to the slice count only on the
				// many-plan path, where the multislice engine function needs it.
				int batch=1;
				if (x.numdims < 3)
						plan=GetPlan(type, 1, x.dim1, x.dim2);
				else
						plan=GetManyPlan(type, 2, 2, batch=CoreUtils.Prod(x.dims.Skip(2)), x.dims);
				
				
				AcquireResources(y);
				HyComplexMatrix t = new HyComplexMatrix(engine, null, x.dims);
				
				
				using (Command cmd = engine.CreateCommand(devMemPool.PrimaryDevice, Pin.Get(x, devMemPool, false), Pin.Get(t, devMemPool, true)))
				{
						cmd.BeginLibCall("cufft", "cufftExec"+type);
						SetStream(plan, cmd);
						fft.ExecuteRealToComplex(plan, GetPointer(x), GetPointer(t), x.elemTypeId==MatrixElemTypeId.Double);
						cmd.EndLibCall();
				}
				
				// The engine functions receive y's sizes as dim2 then dim1; the multislice version
				// also receives the slice count.
				if (x.numdims < 3)
						Call("fft2d_conjsymmetry",
							(ComplexMatrix)y, (ComplexMatrix)t, y.dim2, y.dim1);
				else
						Call("fft2d_conjsymmetry_multislice",
							(ComplexMatrix)y, (ComplexMatrix)t, batch, y.dim2, y.dim1);
				
				t.Release();
		}
		
		
		public void ifft2(HyComplexMatrix x, HyMatrix y)
		{
				ComplexMatrix.CheckCompatibleDimensions(x,y); 
				
				CUFFTType type = GetPlanType(x,y);
				cufftHandle plan;
				
				if (x.numdims < 3)
						plan=GetPlan(type, 1, x.dim1, x.dim2);
				else
						plan=GetManyPlan(type, 2, 2, CoreUtils.Prod(x.dims.Skip(2)), x.dims);
				
				AcquireResources(y);
								
				HyComplexMatrix t;
				// For one 2-D slice, t is rebuilt from x by the engine function; with more
				// dimensions, t is a plain copy of x, so x is not touched by the transform.
				if (x.numdims < 3)
				{
						t = new HyComplexMatrix(engine, null, x.dim1, x.dim2);
						Call("ifft2d_conjsymmetry",
						     (ComplexMatrix)t, (ComplexMatrix)x, x.dim2, x.dim1);
				}
				else
				{
						// cuFFT's complex-to-real transforms may overwrite their input, so running
						// on a copy leaves x unchanged.
						t = (HyComplexMatrix)x.Copy();
				}
				
				using (Command cmd = engine.CreateCommand(devMemPool.PrimaryDevice, Pin.Get(y, devMemPool, true), Pin.Get(t, devMemPool, false)))
				{
						cmd.BeginLibCall("cufft", "cufftExec"+type);
						SetStream(plan, cmd);
						fft.ExecuteComplexToReal(plan, GetPointer(t), GetPointer(y), x.is_doubleprec_cplx_mtx);
						cmd.EndLibCall();
				}

				// One over the size of a single 2-D slice, whatever the number of slices.
				InplaceMultiply(y, 1.0/(double)(y.dim1*y.dim2) );
				
				t.Release();
		}
		
		public void fft3(HyMatrix x, HyComplexMatrix y)
		{
				ComplexMatrix.CheckCompatibleDimensions(y,x); 
				
				
				CUFFTType type = GetPlanType(x,y);
				cufftHandle plan = GetPlan(type, 1, x.dim1, x.dim2, x.dim3);
				
				AcquireResources(y);
				// t gets only the first three dimensions, matching the 3-D plan.
				HyComplexMatrix t = new HyComplexMatrix(engine, null, x.dim1, x.dim2, x.dim3);
				
				using (Command cmd = engine.CreateCommand(devMemPool.PrimaryDevice, Pin.Get(x, devMemPool, false), Pin.Get(t, devMemPool, true)))
				{
						cmd.BeginLibCall("cufft", "cufftExec"+type);
						SetStream(plan, cmd);
						fft.ExecuteRealToComplex(plan, GetPointer(x), GetPointer(t), x.elemTypeId==MatrixElemTypeId.Double);
						cmd.EndLibCall();
				}
				
				// The engine function receives y's three sizes to write y from t.
				Call("fft3d_conjsymmetry",
				     (ComplexMatrix)y, (ComplexMatrix)t, y.dim1, y.dim2, y.dim3
				     );
				
				t.Release();
		}
		
		public void ifft3(HyComplexMatrix x, HyMatrix y)
		{
				ComplexMatrix.CheckCompatibleDimensions(x,y); 
				
				CUFFTType type = GetPlanType(x,y);
				cufftHandle plan = GetPlan(type, 1, x.dim1, x.dim2, x.dim3);
				
				
				AcquireResources(y);
				HyComplexMatrix t = new HyComplexMatrix(engine, null, x.dim1, x.dim2, x.dim3);
				
				
				// t is filled from x by the engine function before the complex-to-real transform
				// runs on it.
				Call("ifft3d_conjsymmetry",
				     (ComplexMatrix)t, (ComplexMatrix)x, x.dim1, x.dim2, x.dim3
				     );

				
				using (Command cmd = engine.CreateCommand(devMemPool.PrimaryDevice, Pin.Get(y, devMemPool, true), Pin.Get(t, devMemPool, false)))
				{
						cmd.BeginLibCall("cufft", "cufftExec"+type);
						SetStream(plan, cmd);
						fft.ExecuteComplexToReal(plan, GetPointer(t), GetPointer(y), x.is_doubleprec_cplx_mtx);
						cmd.EndLibCall();
				}

				// Divides by the voxel count dim1*dim2*dim3 of the 3-D transform.
				InplaceMultiply(y, 1.0/(double)(y.dim1*y.dim2*y.dim3) );
				
				t.Release();
		}
		
		public void Dispose()
		{
				// Plan handles belong to the primary device's context, so it must be current
				// before any of them are destroyed.
				SelectDevice();
		
			foreach (cufftHandle h in planCache.Values)
			{
					fft.Destroy(h);
			}
			
			foreach (cufftHandle h in manyPlanCache.Values)
			{
					fft.Destroy(h);
			}
			
			// Clearing both caches after destroying the handles means a later transform builds
			// fresh plans instead of reusing a destroyed handle.
			planCache.Clear();
			manyPlanCache.Clear();
		}

		public PlatformTargets Targets
		{
		  get { return PlatformTargets.NVidia_CUDA; }
		}
		
		


		/// <summary>
		/// Cache key for GetPlan. Missing sizes default to 1, and num_dims is stored separately, so
		/// a length-n 1-D plan and an n x 1 2-D plan get different keys.
		/// </summary>
		private sealed class CUFFTPlanDescription
		{
				private readonly int dim1;
				private readonly int dim2;
				private readonly int dim3;
				private readonly int num_dims;
				private readonly int batch;
				private readonly CUFFTType type;
				private readonly int hashcode;

				public CUFFTPlanDescription(CUFFTType type, int batch, params int[] dims)
				{
						this.num_dims=dims.Length;
						this.dim1 = dims[0];
						this.dim2 = num_dims > 1 ? dims[1] : 1;
						this.dim3 = num_dims > 2 ? dims[2] : 1;
						this.type = type;
						this.batch = batch;
					
						// The hash is computed once, since every field is readonly; it combines
						// all fields with XOR.
						this.hashcode = dim1.GetHashCode() ^ dim2.GetHashCode() ^ dim3.GetHashCode() ^
							num_dims.GetHashCode() ^ type.GetHashCode() ^ batch.GetHashCode();
				}

				public override int GetHashCode()
				{
						return hashcode;
				}

				public override bool Equals(Object obj)
				{
						// Equal only when every stored field matches, the same fields the hash
						// uses.
						CUFFTPlanDescription other = (CUFFTPlanDescription)obj;
						return 
								other.dim1 == dim1 && 
								other.dim2 == dim2 && 
								other.dim3 == dim3 &&
								other.num_dims == num_dims &&
								other.batch == batch &&
								other.type == type;
				}
		}
		

		/// <summary>
		/// Cache key for GetManyPlan. Up to five sizes are kept, and sizes past num_dims default to
		/// 1. With num_dims 2, the trailing sizes enter the key only through batch, which fft2 and
		/// ifft2 set to their product.
		/// </summary>
		private sealed class CUFFTManyPlanDescription
		{
				private readonly int num_dims;
				private readonly int lsdims;
				private readonly int batch;
				private readonly int dim1;
				private readonly int dim2;
				private readonly int dim3;
				private readonly int dim4;
				private readonly int dim5;
				private readonly CUFFTType type;
				private readonly int hashcode;

				public CUFFTManyPlanDescription(CUFFTType type, int num_dims, int lsdims, int batch, int[] dims)
				{
						this.type = type;
					 this.num_dims=num_dims;
					 this.lsdims=lsdims;
					 this.batch=batch;
					 
						this.dim1 = dims[0];
						this.dim2 = num_dims > 1 ? dims[1] : 1;
						this.dim3 = num_dims > 2 ? dims[2] : 1;
						this.dim4 = num_dims > 3 ? dims[3] : 1;
						this.dim5 = num_dims > 4 ? dims[4] : 1;
					
						this.hashcode = dim1.GetHashCode() ^ dim2.GetHashCode() ^ dim3.GetHashCode() 
							^ dim4.GetHashCode() ^ dim5.GetHashCode() ^ type.GetHashCode() ^ num_dims.GetHashCode() 
							^ lsdims.GetHashCode() ^ batch.GetHashCode();
				}

				public override int GetHashCode()
				{
						return hashcode;
				}

				public override bool Equals(Object obj)
				{
						// Compares every field that enters the hash, including lsdims and batch.
						CUFFTManyPlanDescription other = (CUFFTManyPlanDescription)obj;
						return 
								other.dim1 == dim1 && 
								other.dim2 == dim2 && 
								other.dim3 == dim3 && 
								other.dim4 == dim4 && 
								other.dim5 == dim5 &&
								other.lsdims == lsdims &&
								other.num_dims == num_dims &&
								other.batch == batch && 
								other.type == type;
				}
		}
		
		/// <summary>
		/// Wraps an action as an IDisposable so SetStream's cleanup can run at the end of a `using`
		/// block.
		/// </summary>
		private sealed class Disposable : IDisposable
		{
				private readonly Action action;
				public Disposable(Action action) { this.action=action; }
				
				public void Dispose()
				{ action(); }
		}
}
}
