using System;
using System.Runtime.InteropServices;

namespace Quasar.Utils
{
	/// <summary>
	/// This class contains a pointer to a memory span specified at runtime with a given
	/// size. As such, this class can be used as a replacement for statically sized arrays
	/// specified at compile-time. The generic type parameter T specifies the unit element 
	/// type of the memory span and hence has to be a value type for blittable types. 
	/// 
	/// It is also possible to pin a given generic array via the first constructor in order
	/// to expose address arithmetic in C#. This is the generic class template for single
	/// precision, double precision, int, long, and handle pointers.
	/// </summary>
	public sealed class MemorySpan<T> : IDisposable where T : struct
	{
		/// <summary>
		/// Backup managed array as reference location.
		/// </summary>
		private T[] array;

		/// <summary>
		/// We need to pin the array object for total lifetime to make use
		/// of direct pointer accesses outside managed code.
		/// </summary>
		private GCHandle handle;

		/// <summary>
		/// pointer to memory span.
		/// </summary>
		private IntPtr ptr;

		/// <summary>
		/// amount of elements inside the buffer.
		/// </summary>
		private long length;

		/// <summary>
		/// amount of bytes per element.
		/// </summary>
		private int elemSize;

		/// <summary>
		/// Constructor for pinning a given managed array. 
		/// </summary>
		/// <param name="array"></param>
		public MemorySpan(T[] array)
		{
			this.array = array;
			elemSize = Marshal.SizeOf(typeof(T));
			// Here length holds the element count of the array, for example 10 floats give 10.
			length = array.Length;
			
			// pin memory span, so we can point to it
			handle = GCHandle.Alloc(array, GCHandleType.Pinned);
			ptr = handle.AddrOfPinnedObject();
		}

		/// <summary>
		/// Creates a memory span of the initial given byte size.
		/// </summary>
		/// <param name="ptr">Pointer to memory span.</param>
		/// <param name="length">Amount of elements inside the memory span.</param>
		public MemorySpan(IntPtr ptr, long length)
		{
			this.ptr = ptr;
			// This is stored as given; the span neither allocates nor copies the memory behind
			// ptr.
			this.length = length;
			this.elemSize = Marshal.SizeOf(typeof(T));
		}

		/// <summary>
		/// Returns the pointer to the memory span.
		/// </summary>
		public IntPtr Pointer
		{
			get { return ptr; }
		}

		/// <summary>
		/// Amount of elements inside the allocated buffer.
		/// </summary>
		public long Length
		{
			get { return length; }
		}

		/// <summary>
		/// Amount of bytes to allocate for the buffer.
		/// </summary>
		public long SizeBytes
		{
			// The stored length times the element size, for example 10 times 4 gives 40.
			get { return length * elemSize; }
		}

		/// <summary>
		/// Indexer for the memory span. The given index is multiplied
		/// by the byte size of the generic unit element.
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public T this[int index]
		{
			get
			{
				// index * elemSize is computed as int before widening, and no bounds check is
				// made; index 3 of a double span lands at byte 24.
				IntPtr offset = new IntPtr(ptr.ToInt64() + (index * elemSize));
				return (T)Marshal.PtrToStructure(offset, typeof(T));
			}
			set
			{
				IntPtr offset = new IntPtr(ptr.ToInt64() + (index * elemSize));
				// fDeleteOld is false, so any structure previously stored at this slot is
				// overwritten without being released first.
				Marshal.StructureToPtr(value, offset, false);
			}
		}

		/// <summary>
		/// Block copies from source array at given offset with specified
		/// amount of elements into the managed memory span. The given offsets
		/// are multiplied by the byte size of the generic unit element.
		/// </summary>
		/// <param name="srcArray"></param>
		/// <param name="srcOffset"></param>
		/// <param name="dstOffset"></param>
		/// <param name="count"></param>
		public void BlockCopyFromArray(T[] srcArray, long srcOffset, long dstOffset, long count)
		{
			// The source array is pinned only for the copy so the garbage collector cannot move it
			// while the raw address is in use.
			GCHandle handle = GCHandle.Alloc(srcArray, GCHandleType.Pinned); // pin the source array

			// Both offsets and the count are in elements of T and become bytes here; copying 5
			// elements of size 4 from srcOffset 2 reads bytes 8 to 27 of the source.
			Computations.Unsafe.UnsafeCopyMemory(
				new IntPtr(ptr.ToInt64() + dstOffset * elemSize),
				new IntPtr(handle.AddrOfPinnedObject().ToInt64() + srcOffset * elemSize),
				count * elemSize);

            // Each call pins and unpins once, so the array is free to move again after the copy.
            handle.Free(); // free the pinned memory
		}

		/// <summary>
		/// Block copies the given user structure into the managed memory span at
		/// given offset. The given offset is multiplied by the byte size of the
		/// unit element. Once called, the marshalling layer pins the address of 
		/// the specified structure, and copies the data from the buffer to the
		/// structure.
		/// </summary>
		/// <param name="struct"></param>
		/// <param name="offset"></param>
		public void BlockCopyFromStructure(object @struct, long dstOffset)
		{
			// The destination offset counts elements of T, while the structure's own layout
			// decides how many bytes are written.
			IntPtr dstPtr = new IntPtr(ptr.ToInt64() + dstOffset * elemSize);
			Marshal.StructureToPtr(@struct, dstPtr, false);
		}

		/// <summary>
		/// Block copies the user structure from the managed memory span at given
		/// offset. The given offset is multiplied by the byte size of the unit
		/// element.
		/// </summary>
		/// <param name="type"></param>
		/// <param name="offset"></param>
		/// <returns></returns>
		public object BlockCopyToStructure(Type type, long srcOffset)
		{
			IntPtr srcPtr = new IntPtr(ptr.ToInt64() + srcOffset * elemSize);
			// The structure is read with the layout of type, which may span several elements of T
			// or only part of one.
			return Marshal.PtrToStructure(srcPtr, type);
		}

		/// <summary>
		/// Block copies from given array into the managed memory span at given
		/// offset. The given offset is multiplied by the byte size of the
		/// unit element. All elements of the source array are copied up to
		/// specified source count. The source array has to be of blittable type.
		/// </summary>
		/// <param name="srcArray"></param>
		/// <param name="srcOffset"></param>
		/// <param name="dstOffset"></param>
		/// <param name="srcCount"></param>
		public void BlockCopyFromArray(Array srcArray, long srcOffset, long dstOffset, long srcCount)
		{
			// Source offset and count are scaled by the source element size, while the destination
			// offset is scaled by the size of T; copying 3 doubles into a float span at dstOffset
			// 2 writes 24 bytes starting at byte 8.
			int sizeSrcElem = Marshal.SizeOf(srcArray.GetType().GetElementType());
			GCHandle handle = GCHandle.Alloc(srcArray, GCHandleType.Pinned);

			Computations.Unsafe.UnsafeCopyMemory(
				new IntPtr(ptr.ToInt64() + dstOffset * elemSize),
				new IntPtr(handle.AddrOfPinnedObject().ToInt64() + srcOffset * sizeSrcElem),
				sizeSrcElem * srcCount);

			handle.Free();
		}

		/// <summary>
		/// Block copies destination count elements from managed memory span
		/// at given offset into the void array at given destination offset. 
		/// The source offset is multiplied by the byte size of the unit
		/// element. All elements of the destination array are copied.
		/// The destination array also has to be of blittable type and an
		/// instance of type Array must be allocated to ensure correct
		/// memory layout of the target array.
		/// </summary>
		/// <param name="dstArray"></param>
		/// <param name="dstOffset"></param>
		/// <param name="srcOffset"></param>
		/// <param name="dstCount"></param>
		public void BlockCopyToArray(Array dstArray, long dstOffset, long srcOffset, long dstCount)
		{
			// The destination offset and count use the destination element size, and the source
			// offset uses the size of T.
			int sizeDstElem = Marshal.SizeOf(dstArray.GetType().GetElementType());
			GCHandle handle = GCHandle.Alloc(dstArray, GCHandleType.Pinned);

			Computations.Unsafe.UnsafeCopyMemory(
				new IntPtr(handle.AddrOfPinnedObject().ToInt64() + dstOffset * sizeDstElem),
				new IntPtr(ptr.ToInt64() + srcOffset * elemSize),
				sizeDstElem * dstCount);

			handle.Free();
		}


		// Unsafe Access/Update Section
		//
		// Neither read nor write methods are checking for valid byte
		// offsets which are outside of your allocated memory space.
		//
		// Basically, these methods are identical with the de-/reference
		// methods since the runtime is translating reference writes to
		// indirection-stores and reference reads to indirection-loads.
		//
		// The offsets specified by the client are not yet being multiplied
		// by the byte size of the type in order to make direct template
		// instantiations with these methods possible
		// e.g. speedup suggestions for vectors by removing multiplication
		//


		public unsafe float ReadSingle(long byteOffset)
		{
			// byteOffset is a raw byte count, not an element index: reading the third float of a
			// float span takes byteOffset 8, not 2. No bounds or alignment check is made.
			return *((float*)((byte*)ptr.ToPointer() + byteOffset));
		}

		public unsafe double ReadDouble(long byteOffset)
		{
			return *((double*)((byte*)ptr.ToPointer() + byteOffset));
		}

		public unsafe sbyte ReadInt8(long byteOffset)
		{
			return *((sbyte*)((byte*)ptr.ToPointer() + byteOffset));
		}

		public unsafe Int16 ReadInt16(long byteOffset)
		{
			return *((Int16*)((byte*)ptr.ToPointer() + byteOffset));
		}

		public unsafe Int32 ReadInt32(long byteOffset)
		{
			return *((Int32*)((byte*)ptr.ToPointer() + byteOffset));
		}

		public unsafe Int64 ReadInt64(long byteOffset)
		{
			return *((Int64*)((byte*)ptr.ToPointer() + byteOffset));
		}

		public unsafe byte ReadUInt8(long byteOffset)
		{
			return *((byte*)ptr.ToPointer() + byteOffset);
		}

		public unsafe UInt16 ReadUInt16(long byteOffset)
		{
			return *((UInt16*)((byte*)ptr.ToPointer() + byteOffset));
		}

		public unsafe UInt32 ReadUInt32(long byteOffset)
		{
			return *((UInt32*)((byte*)ptr.ToPointer() + byteOffset));
		}

		public unsafe UInt64 ReadUInt64(long byteOffset)
		{
			return *((UInt64*)((byte*)ptr.ToPointer() + byteOffset));
		}

		public unsafe IntPtr ReadIntPtr(long byteOffset)
		{
			// The slot is read as a native pointer, so its width follows the process: 4 bytes in a
			// 32-bit process and 8 in a 64-bit one.
			return new IntPtr(*((void**)((byte*)ptr.ToPointer() + byteOffset)));
		}

		public unsafe void WriteSingle(long byteOffset, float value)
		{
			*((float*)((byte*)ptr.ToPointer() + byteOffset)) = value;
		}

		public unsafe void WriteDouble(long byteOffset, double value)
		{
			*((double*)((byte*)ptr.ToPointer() + byteOffset)) = value;
		}

		public unsafe void WriteInt8(long byteOffset, sbyte value)
		{
			*((sbyte*)((byte*)ptr.ToPointer() + byteOffset)) = value;
		}

		public unsafe void WriteInt16(long byteOffset, Int16 value)
		{
			*((Int16*)((byte*)ptr.ToPointer() + byteOffset)) = value;
		}

		public unsafe void WriteInt32(long byteOffset, Int32 value)
		{
			*((Int32*)((byte*)ptr.ToPointer() + byteOffset)) = value;
		}

		public unsafe void WriteInt64(long byteOffset, Int64 value)
		{
			*((Int64*)((byte*)ptr.ToPointer() + byteOffset)) = value;
		}

		public unsafe void WriteUInt8(long byteOffset, byte value)
		{
			*((byte*)ptr.ToPointer() + byteOffset) = value;
		}

		public unsafe void WriteUInt16(long byteOffset, UInt16 value)
		{
			*((UInt16*)((byte*)ptr.ToPointer() + byteOffset)) = value;
		}

		/// <summary>
		/// The unsigned value is stored through an Int32 pointer; the cast keeps the same 32 bits,
		/// so 0xFFFFFFFF is written as -1 and reads back as 4294967295 through ReadUInt32.
		/// </summary>
		public unsafe void WriteUInt32(long byteOffset, UInt32 value)
		{
			*((Int32*)((byte*)ptr.ToPointer() + byteOffset)) = (Int32)value;
		}

		/// <summary>
		/// The same bit-preserving cast as WriteUInt32, widened to 64 bits.
		/// </summary>
		public unsafe void WriteUInt64(long byteOffset, UInt64 value)
		{
			*((Int64*)((byte*)ptr.ToPointer() + byteOffset)) = (Int64)value;
		}

		/// <summary>
		/// The parameter named ptr hides the field, so the field has to be reached as this.ptr
		/// here; the address is stored with native pointer width, 4 or 8 bytes.
		/// </summary>
		public unsafe void WriteIntPtr(long byteOffset, IntPtr ptr)
		{
			*((void**)((byte*)this.ptr.ToPointer() + byteOffset)) = ptr.ToPointer();
		}

		/// <summary>
		/// Returns reference array, which is type T. When setting new array
		/// the old handler is freed and new array is handled by the instance.
		/// </summary>
		public T[] Array
		{
			get { return array; }
			// The old pin is released before the new array is pinned, so the span never holds two
			// handles at once; ptr is refreshed last because the new array has a different
			// address.
			set {
				handle.Free();
				array = value;
				// As in the array constructor, this stores the element count.
				this.length = array.Length;
				handle = GCHandle.Alloc(array, GCHandleType.Pinned);
				ptr = handle.AddrOfPinnedObject();
			}
		}

		/// <summary>
		/// Only call dispose if we have a handle to a managed array where
		/// the pinning of the object is being done in the constructor of
		/// this class. Unmanaged memory spans are always be kept alive
		/// until release is being called by the client e.g. when 
		/// NativeObjects are introduced.
		/// </summary>
		public void Dispose()
		{
			// Only a span built from or assigned a managed array owns a pin; a span over a native
			// address leaves that memory to whoever supplied it.
			if(array != null) handle.Free(); // free pinned memory of backup array
		}
	}
}
