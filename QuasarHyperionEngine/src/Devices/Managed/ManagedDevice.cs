/*
 * Implements IComputationDevice as an in-process device whose memory lives in managed objects. It
 * owns one ManagedMemoryMgr and one DeviceContext, both created in the constructor, and it loads
 * no modules and exposes no computation units. Copies to and from the host, stream creation,
 * kernel launches, pointer marshalling and OpenGL interop all throw NotSupportedException or
 * NotImplementedException. The working parts are the struct layout calculator and CopyToDevice.
 * CalculateLayout walks a DataLayout field by field, asks GetSizeOfPrimitiveType for each size and
 * recurses into nested typed objects. CopyToDevice copies between two managed arrays held by this
 * same device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Utils;
using Quasar.HyperionEngine.MemoryMgr;
using Quasar.HyperionEngine.DataLayouts;

namespace Quasar.HyperionEngine.Devices.Managed
{
	/// <summary>
	/// Represents a dummy device which doesn't do anything.
	/// </summary>
	public sealed class ManagedDevice : IComputationDevice, IDisposable
	{
		/// <summary>
		/// Message carried by the NotSupportedException thrown from the host copy, stream creation,
		/// kernel and pointer marshalling members.
		/// </summary>
		private string DONT_CALL_ME = "Sapper de nondedju de pattatjes!";

		/// <summary>
		/// Single memory manager, built in the constructor with a reference back to this device and
		/// handed out by GetMemoryManagers.
		/// </summary>
		Quasar.HyperionEngine.MemoryMgr.ManagedMemoryMgr memoryMgr;
		DeviceContext deviceContext;

		/// <summary>
		/// Creates the memory manager and device context once; both stay for the life of the device
		/// and are returned by GetMemoryManagers and the DeviceContext property.
		/// </summary>
		public ManagedDevice()
		{
			memoryMgr = new ManagedMemoryMgr(this);
			deviceContext = new DeviceContext(0,0, 16, HyperionEngine.Devices.DeviceContext.Flags.None);
		}

		

		#region IComputationDevice Members

		public string Name
		{
			get { return "Managed computation device"; }
		}

		/// <summary>
		/// Module loading does nothing on this device: both loaders return null whatever their
		/// arguments, so callers get a null IModule.
		/// </summary>
		public IModule LoadModuleFromData(string moduleName, byte[] data, LoadModuleOptions options, DateTime timeStamp)
		{
			return null;
		}

		public IModule LoadModuleFromFile(string moduleName, string fileName, string callingModulePath, LoadModuleOptions options)
		{
			return null;
		}

		public void UnloadModule(IModule module)
		{
		}

		/// <summary>
		/// Returns null for every pool, size and flag combination, and EstimateAvailableMemory
		/// reports 0 bytes, so neither member provides memory for this device.
		/// </summary>
		public IMemChunk AllocateMemoryResource(MemoryPool memoryPool, long bytes, AllocateMemoryFlags flags) { return null; }

		public long EstimateAvailableMemory(MemoryPool pool)
		{
			return 0;
		}

		/// <summary>
		/// Builds a new one-element array on each call, holding the manager created in the
		/// constructor.
		/// </summary>
		public IMemoryMgr[] GetMemoryManagers()
		{
			return new ManagedMemoryMgr[]{ memoryMgr };
		}

		/// <summary>
		/// An iterator containing only yield break, so enumerating it produces no units.
		/// </summary>
		public IEnumerable<IComputationUnit> Units
		{
			get { yield break; }
		}

		#endregion

		#region at the end
        /// <summary>
        /// None of the three OpenGL buffer members is implemented; each throws
        /// NotImplementedException.
        /// </summary>
        public void TransferBufferToOpenGL(uint bufferId, MatrixElemTypeId elemTypeId, UnifiedPtr devicePtr, long srcBytes, IExecutionStream stream)
        {
            throw new NotImplementedException();
        }

        public void RegisterOpenGLBuffer(uint bufferId)
        {
            throw new NotImplementedException();
        }

        public void UnregisterOpenGLBuffer(uint bufferId)
        {
            throw new NotImplementedException();
        }

		/// <summary>
		/// This overload passes true, so RemoteObj, QValue and TypeInfo fields count at their full
		/// size; nested typed objects are also laid out through this overload.
		/// </summary>
		public FormattedLayout CalculateLayout(DataLayout layout)
		{
			return CalculateLayout(layout, true);
		}

		/// <summary>
		/// Lays out the fields in enumeration order like a C struct. Each field's offset is rounded
		/// with Utils.AlignOffset to that field's alignment and its OffsetSize is recorded; the
		/// running size is then advanced and realigned. The largest alignment seen becomes
		/// alignmentSize. The final size is rounded to the type environment's packing size once the
		/// total reaches it; otherwise it is rounded to 4, unless the layout is a SimpleDataLayout,
		/// which keeps its raw total.
		/// </summary>
		public unsafe FormattedLayout CalculateLayout(DataLayout layout, bool enableNonMarshallableTypes)
		{
			int currAlignment;
			int totalSize = 0;
			int currFieldWithLayout = 0;
			int structAlignment = 1;
			// The packing size comes from the current engine's type environment, so
			// ComputationEngine.Current must be set before any layout is calculated.
			int minimumAlignment = (int)ComputationEngine.Current.TypeEnvironment.PackingSize;
			// The array is sized by layout.Count() and filled in foreach order, so the layout must
			// yield the same fields both times.
			FormattedLayout formatInfo = new FormattedLayout {
				offsetSize = new OffsetSize[layout.Count()]
			};

			foreach (var field in layout) {
				// The size is taken before the alignment switch, so an element type missing from
				// GetSizeOfPrimitiveType throws NotImplementedException here, before any alignment
				// is chosen.
				int structSize = GetSizeOfPrimitiveType(field, enableNonMarshallableTypes);

				switch (field.dataType) {
					case MatrixElemTypeId.String:
					case MatrixElemTypeId.Matrix:
					case MatrixElemTypeId.ComplexMatrix:
					case MatrixElemTypeId.QValue:
					case MatrixElemTypeId.FunctionPointer:
						{
							// Reference-like fields align to the host pointer size: 8 bytes in a
							// 64-bit process, 4 in a 32-bit one.
							currAlignment = IntPtr.Size;
							break;
						}
					case MatrixElemTypeId.FVecX:
						{
							// Float vectors with 2, 4 or 8 components align to their full size (8,
							// 16 or 32 bytes). Any other count falls back to 4-byte alignment; for
							// example, 3 components give 4-byte alignment for a 12-byte field.
							currAlignment = field.maxDims == 2 ? 2 * 4 : (field.maxDims == 4 ? 4 * 4 : field.maxDims == 8 ? 8 * 4 : 4);
							break;
						}
					case MatrixElemTypeId.DVecX:
						{
							// Double vectors of 2 or 4 components align to 16 bytes and every
							// other count to 8, so a 4-component vector is 32 bytes long but only
							// 16-aligned.
							currAlignment = (field.maxDims == 2 || field.maxDims == 4) ? 4 * 4 : 8;
							break;
						}
					case MatrixElemTypeId.IVecX:
						{
							// Integer vectors follow the same rule as float vectors, since both
							// are sized at 4 bytes per component.
							currAlignment = field.maxDims == 2 ? 2 * 4 : (field.maxDims == 4 ? 4 * 4 : field.maxDims == 8 ? 8 * 4 : 4);
							break;
						}
					case MatrixElemTypeId.HVecX:
						{
							currAlignment = sizeof(HalfFloat);
							break;
						}
					case MatrixElemTypeId.CFVecX:
						{
							currAlignment = 8;
							break;
						}
					case MatrixElemTypeId.CDVecX:
						{
							currAlignment = 4 * 4;
							break;
						}
					case MatrixElemTypeId.CHVecX:
						{
							// Unlike the other vector cases, this alignment grows with the
							// component count, at sizeof(HalfFloat) times 2 per component.
							currAlignment = sizeof(HalfFloat) * 2 * field.maxDims;
							break;
						}
					case MatrixElemTypeId.SingleComplex:
						{
							currAlignment = 4;
							break;
						}
					case MatrixElemTypeId.DoubleComplex:
						{
							currAlignment = 8;
							break;
						}
					case MatrixElemTypeId.HalfComplex:
						{
							currAlignment = sizeof(HalfFloat);
							break;
						}
					case MatrixElemTypeId.TypedObject:
						{
							// Recurses through the one-argument overload, so the nested layout is
							// formatted with non-marshallable types enabled whatever this call's
							// flag is. GetSizeOfPrimitiveType has already formatted the same
							// nested layout once to get its size.
							FormattedLayout nestedInfo = CalculateLayout(field.layout);
							currAlignment = nestedInfo.alignmentSize;
							break;
						}
					default:
						// Scalars and pointer-sized object fields align to their own size, e.g.
						// Int64 to 8 and Int16 to 2.
						currAlignment = structSize;
						break;
				}

				// The running total is aligned before placing the field and again after adding its
				// size, so every field ends on a multiple of its own alignment.
				totalSize = Utils.AlignOffset(totalSize, currAlignment);
				formatInfo.offsetSize[currFieldWithLayout++] = new OffsetSize(totalSize, structSize);
				// The strictest field alignment becomes the struct alignment; it starts at 1,
				// which is what an empty layout reports.
				structAlignment = Math.Max(structAlignment, currAlignment);
				totalSize += structSize;

				totalSize = Utils.AlignOffset(totalSize, currAlignment);
			}

			// A non-simple struct smaller than the packing size is still padded to a multiple of
			// 4, while a SimpleDataLayout of that size keeps its unpadded total.
			if (totalSize >= minimumAlignment)
				formatInfo.size = Utils.AlignOffset(totalSize, minimumAlignment);
			else if (!(layout is SimpleDataLayout))
				formatInfo.size = Utils.AlignOffset(totalSize, 4);
			else
				formatInfo.size = totalSize;

			formatInfo.alignmentSize = structAlignment;
			return formatInfo;
		}

		/// <summary>
		/// Returns the marshalled byte size of one field. RemoteObj, QValue and TypeInfo give
		/// 0 when enableNonMarshallableTypes is false. Any type not listed throws
		/// NotImplementedException.
		/// </summary>
		private unsafe int GetSizeOfPrimitiveType(FieldLayout field, bool enableNonMarshallableTypes)
		{
			int marshalledSize;

			switch (field.dataType) {
				case MatrixElemTypeId.Matrix:
				case MatrixElemTypeId.ComplexMatrix:
					{
						// A maxDims of 0 counts as 3 dimensions. On a 64-bit host that gives 8 + 3
						// * 4 = 20 bytes, which the mask below rounds up to 24; on a 32-bit host 4
						// + 12 = 16 needs no padding.
						marshalledSize = IntPtr.Size + ((field.maxDims == 0 ? 3 : field.maxDims) * 4);
						// Align to pointer size in order to have 8 byte alignment in 64 bit environments
						marshalledSize = ((marshalledSize + (IntPtr.Size - 1)) & (~(IntPtr.Size - 1)));
						break;
					}
				case MatrixElemTypeId.String:
					marshalledSize = IntPtr.Size;
					break;
				case MatrixElemTypeId.TypedObject:
					// A nested typed object is embedded by value and takes its full formatted
					// size, not the size of a pointer.
					marshalledSize = CalculateLayout(field.layout).size;
					break;
				case MatrixElemTypeId.FunctionPointer:
					// Two pointer-sized slots, 16 bytes on a 64-bit host.
					marshalledSize = 2 * IntPtr.Size;
					break;
				case MatrixElemTypeId.UInt8:
				case MatrixElemTypeId.Int8:
					marshalledSize = 1;
					break;
				case MatrixElemTypeId.Int16:
				case MatrixElemTypeId.UInt16:
					marshalledSize = 2;
					break;
				case MatrixElemTypeId.Int32:
				case MatrixElemTypeId.UInt32:
					marshalledSize = 4;
					break;
				case MatrixElemTypeId.Int64:
				case MatrixElemTypeId.UInt64:
					marshalledSize = 8;
					break;
				case MatrixElemTypeId.Half:
					marshalledSize = 2;
					break;
				case MatrixElemTypeId.Single:
					marshalledSize = 4;
					break;
				case MatrixElemTypeId.Double:
					marshalledSize = 8;
					break;
				case MatrixElemTypeId.TypedObjectPtr:
				case MatrixElemTypeId.UntypedObject:
					marshalledSize = IntPtr.Size;
					break;
				case MatrixElemTypeId.RemoteObj:
					// When the flag is off these kinds take zero bytes, so they get an offset but
					// occupy no space in the layout.
					marshalledSize = enableNonMarshallableTypes ? (IntPtr.Size) : 0;
					break;
				case MatrixElemTypeId.QValue:
					// A pointer plus 4 bytes, e.g. 12 on a 64-bit host.
					marshalledSize = enableNonMarshallableTypes ? (IntPtr.Size + 4) : 0;
					break;
				case MatrixElemTypeId.FVecX:
					// Vector sizes scale with maxDims, e.g. a 3-component FVecX is 12 bytes and a
					// 4-component DVecX is 32 bytes.
					marshalledSize = 4 * field.maxDims;
					break;
				case MatrixElemTypeId.DVecX:
					marshalledSize = 8 * field.maxDims;
					break;
				case MatrixElemTypeId.IVecX:
					marshalledSize = 4 * field.maxDims;
					break;
				case MatrixElemTypeId.CFVecX:
					marshalledSize = 8 * field.maxDims;
					break;
				case MatrixElemTypeId.CDVecX:
					marshalledSize = 16 * field.maxDims;
					break;
				case MatrixElemTypeId.SingleComplex:
					marshalledSize = 8;
					break;
				case MatrixElemTypeId.DoubleComplex:
					marshalledSize = 16;
					break;
				case MatrixElemTypeId.HalfComplex:
					marshalledSize = sizeof(HalfFltComplex);
					break;
				case MatrixElemTypeId.HVecX:
					// Half vectors scale with maxDims like the other vector types.
					marshalledSize = sizeof(HalfFloat) * field.maxDims;
					break;
				case MatrixElemTypeId.CHVecX:
					marshalledSize = sizeof(HalfFltComplex) * field.maxDims;
					break;
				case MatrixElemTypeId.TypeInfo:
					marshalledSize = enableNonMarshallableTypes ? IntPtr.Size : 0;
					break;
				default:
					throw new NotImplementedException();
			}

			return marshalledSize;
		}

		public void CopyFromHost(UnifiedPtr srcPtr, UnifiedPtr dstPtr, long bytes, IExecutionStream stream)
		{
			throw new NotSupportedException(DONT_CALL_ME);
		}

		public void CopyToHost(UnifiedPtr srcPtr, UnifiedPtr dstPtr, long bytes, IExecutionStream stream)
		{
			throw new NotSupportedException(DONT_CALL_ME);
		}

		public void MultiCopyFromHost(UnifiedPtr srcPtr, UnifiedPtr[] dstPtrs, long[] bytes, int alignment, IExecutionStream stream)
		{
			throw new NotSupportedException(DONT_CALL_ME);
		}

		public void MultiCopyToHost(UnifiedPtr[] srcPtrs, UnifiedPtr dstPtr, long[] bytes, int alignment, IExecutionStream stream)
		{
			throw new NotSupportedException(DONT_CALL_ME);
		}

		public void CopyToDevice(UnifiedPtr srcPtr, IComputationDevice dstDevice, UnifiedPtr dstPtr, long bytes, IExecutionStream stream)
		{
			// Copies stay within this device: any other destination is rejected, which matches
			// what SupportsCopyToDevice reports.
			if (dstDevice != this)
				throw new NotSupportedException("Memory copy operation not supported!");

			// These are direct casts, so a chunk that is not a ManagedMemBlock throws
			// InvalidCastException before the held objects are checked.
			ManagedMemBlock srcChunk = ((ManagedMemBlock)srcPtr.chunk);
            ManagedMemBlock dstChunk = ((ManagedMemBlock)dstPtr.chunk);

			object src = srcChunk.obj;
			object dst = dstChunk.obj;
			var srcArray = src as System.Array;
            var dstArray = dst as System.Array;

			if (srcArray != null && dstArray != null) {
				// Byte offsets and counts are converted to element indices using the source
				// element's marshalled size. For double arrays, offsets of 16 and a count of 24
				// bytes copy 3 elements starting at index 2. Integer division drops any remainder,
				// and Array.Copy throws on incompatible element types or out-of-range indices.
				var elemSize = System.Runtime.InteropServices.Marshal.SizeOf(srcArray.GetType().GetElementType());
				var srcIndex = srcPtr.offset / elemSize;
				var dstIndex = dstPtr.offset / elemSize;
				var length = bytes / elemSize;

				System.Array.Copy(srcArray, srcIndex, dstArray, dstIndex, length);
			} else {
				throw new NotSupportedException("Memory copy operation not supported!");
			}
		}

		public void CopyFromDevice(IComputationDevice srcDevice, UnifiedPtr srcPtr, UnifiedPtr dstPtr, long bytes, IExecutionStream stream)
		{
			throw new NotSupportedException();
		}

		public bool SupportsCopyToDevice(IComputationDevice dstDevice, CopyDirections direction)
		{
			// Reports support only for copies to this same device in the To direction, which is
			// the one path CopyToDevice implements.
			return (dstDevice == this) && (direction == CopyDirections.To);
		}

		public bool SupportsCopyToDevice(IComputationDevice dstDevice, MemoryPool dstPool, UnifiedPtr srcPtr, CopyDirections direction)
		{
			// The pool and source pointer are ignored; the answer depends only on the device and
			// the direction.
			return SupportsCopyToDevice(dstDevice, direction);
		}

		public void ZeroMemory(UnifiedPtr dstPtr, long bytes, IExecutionStream stream)
		{
			throw new NotSupportedException();
		}

		public IExecutionStream CreateExecutionStream(IComputationUnit unit, int id)
		{
			throw new NotSupportedException(DONT_CALL_ME);
		}

		/// <summary>
		/// Returns at once: CopyToDevice completes synchronously and no stream or kernel can be
		/// created, so there is no pending work.
		/// </summary>
		public void SynchronizeHost()
		{
			// empty
		}

		public IKernelLaunchParams CreateKernelLaunchParams(IComputeKernel kernel, FunctionDescriptor fd, IComputationUnit unit)
		{
			throw new NotSupportedException(DONT_CALL_ME);
		}

		public void LaunchKernel(IKernelLaunchParams @params, IExecutionStream stream, Action<IKernelLaunchParams, Exception> callback)
		{
			throw new NotSupportedException(DONT_CALL_ME);
		}

		public byte[] MarshalPointer(QValue obj)
		{
			throw new NotSupportedException(DONT_CALL_ME);
		}

		public byte[] MarshalPointer(UnifiedPtr ptr)
		{
			throw new NotSupportedException(DONT_CALL_ME);
		}

		public QValue UnmarshalPointer(MemorySpan<byte> src, long offset, Quasar.TypeSystem.QTypeInfo type, HashSet<IPinnableObject> createList)
		{
			throw new NotSupportedException(DONT_CALL_ME);
		}

		public object UnifiedPointerToRaw(UnifiedPtr ptr)
		{
			throw new NotSupportedException(DONT_CALL_ME);
		}

		public DeviceContext DeviceContext {
			get { return deviceContext; }
		}

		/// <summary>
		/// Reports every property as unsupported and leaves arg untouched.
		/// </summary>
		public bool QueryProperty(DeviceProperties caps, QueryPropertyArgs arg)
		{
			return false;
		}

		#endregion

		/// <summary>
		/// Disposing does nothing; the memory manager and device context are not released here.
		/// </summary>
		public void Dispose()
		{}
	}
}
