// Stands in for OpenCL.Net's InfoBuffer, InfoBufferArray and InfoBufferArray<T>: native memory blocks that
// receive the results of the clGet*Info calls or hold program binaries.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace OpenCL.Net
{
	/// <summary>
	/// A zero-filled native block. It is allocated 8 bytes longer than asked, so a value read as a wider
	/// type than OpenCL wrote (a cl_uint read as long) keeps its value.
	/// </summary>
	public sealed class InfoBuffer : IDisposable
	{
		IntPtr ptr;
		readonly int size;

		/// <summary>Allocates a block of the given size in bytes.</summary>
		public InfoBuffer(IntPtr size)
		{
			this.size = (int)size.ToInt64();
			ptr = Marshal.AllocHGlobal(this.size + 8);
			for (int i = 0; i < this.size + 8; i++)
				Marshal.WriteByte(ptr, i, 0);
		}

		/// <summary>Allocates a block holding a copy of the data.</summary>
		public InfoBuffer(byte[] data) : this(new IntPtr(data.Length))
		{
			Marshal.Copy(data, 0, ptr, data.Length);
		}

		~InfoBuffer() { Dispose(); }

		internal IntPtr Address { get { return ptr; } }

		/// <summary>The size in bytes.</summary>
		public IntPtr Size { get { return new IntPtr(size); } }

		/// <summary>Reads the start of the block as a T.</summary>
		public unsafe T CastTo<T>() where T : struct
		{
			return Unsafe.ReadUnaligned<T>((void*)ptr);
		}

		/// <summary>Reads the block as an array of length T's.</summary>
		public unsafe T[] CastToArray<T>(int length) where T : struct
		{
			int elemSize = Unsafe.SizeOf<T>();
			if (length * elemSize > size + 8)
				throw new ArgumentOutOfRangeException("length");
			var result = new T[length];
			for (int i = 0; i < length; i++)
				result[i] = Unsafe.ReadUnaligned<T>((byte*)ptr + i * elemSize);
			return result;
		}

		/// <summary>The block read as a zero-terminated ASCII string.</summary>
		public override string ToString()
		{
			var bytes = new byte[size];
			Marshal.Copy(ptr, bytes, 0, size);
			int n = Array.IndexOf(bytes, (byte)0);
			return Encoding.ASCII.GetString(bytes, 0, n < 0 ? size : n);
		}

		public void Dispose()
		{
			if (ptr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(ptr);
				ptr = IntPtr.Zero;
			}
			GC.SuppressFinalize(this);
		}
	}

	/// <summary>A native array of pointers to info buffers (program binaries); disposing frees the buffers too.</summary>
	public sealed class InfoBufferArray : IDisposable
	{
		readonly InfoBuffer[] buffers;
		IntPtr ptr;

		public InfoBufferArray(params InfoBuffer[] buffers)
		{
			this.buffers = buffers;
			ptr = Marshal.AllocHGlobal(IntPtr.Size * Math.Max(1, buffers.Length));
			for (int i = 0; i < buffers.Length; i++)
				Marshal.WriteIntPtr(ptr, i * IntPtr.Size, buffers[i].Address);
		}

		internal IntPtr Address { get { return ptr; } }

		internal int Length { get { return buffers.Length; } }

		/// <summary>The size in bytes of the pointer array.</summary>
		public IntPtr Size { get { return new IntPtr(IntPtr.Size * buffers.Length); } }

		public void Dispose()
		{
			if (ptr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(ptr);
				ptr = IntPtr.Zero;
				foreach (var b in buffers)
					b.Dispose();
			}
		}
	}

	/// <summary>An array of values that an OpenCL call fills (one per device).</summary>
	public sealed class InfoBufferArray<T> where T : struct
	{
		readonly T[] values;

		public InfoBufferArray(int length)
		{
			values = new T[length];
		}

		internal int Length { get { return values.Length; } }

		public T this[int index] { get { return values[index]; } internal set { values[index] = value; } }
	}
}
