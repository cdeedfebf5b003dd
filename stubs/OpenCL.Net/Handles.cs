// Stands in for the handle types of OpenCL.Net (Platform, Device, Context, CommandQueue, Program, Kernel,
// Event, IMem) and its small structs (ContextProperty, BufferRegion): each wraps the native OpenCL handle.
using System;
using System.Runtime.InteropServices;

namespace OpenCL.Net
{
	/// <summary>cl_platform_id.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Platform { internal IntPtr handle; internal Platform(IntPtr h) { handle = h; } }

	/// <summary>cl_device_id.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Device { internal IntPtr handle; internal Device(IntPtr h) { handle = h; } }

	/// <summary>cl_context.</summary>
	public struct Context { internal IntPtr handle; internal Context(IntPtr h) { handle = h; } }

	/// <summary>cl_command_queue.</summary>
	public struct CommandQueue { internal IntPtr handle; internal CommandQueue(IntPtr h) { handle = h; } }

	/// <summary>cl_kernel.</summary>
	public struct Kernel { internal IntPtr handle; internal Kernel(IntPtr h) { handle = h; } }

	/// <summary>cl_event.</summary>
	public struct Event { internal IntPtr handle; internal Event(IntPtr h) { handle = h; } }

	/// <summary>cl_program; disposing releases it.</summary>
	public struct Program : IDisposable
	{
		internal IntPtr handle;
		internal Program(IntPtr h) { handle = h; }

		public void Dispose()
		{
			if (handle != IntPtr.Zero)
				Cl.ReleaseProgram(this);
		}
	}

	/// <summary>A cl_mem memory object; disposing releases it.</summary>
	public interface IMem : IDisposable
	{
		/// <summary>The native cl_mem handle.</summary>
		IntPtr Handle { get; }
	}

	sealed class Mem : IMem
	{
		IntPtr handle;
		internal Mem(IntPtr h) { handle = h; }
		public IntPtr Handle { get { return handle; } }

		public void Dispose()
		{
			if (handle != IntPtr.Zero)
			{
				Cl.Api.ReleaseMemObject(handle);
				handle = IntPtr.Zero;
			}
		}
	}

	/// <summary>One key/value entry of a context property list; a zero key ends the list.</summary>
	public struct ContextProperty
	{
		internal readonly ContextProperties property;
		internal readonly IntPtr value;

		public ContextProperty(ContextProperties property, IntPtr value)
		{
			this.property = property;
			this.value = value;
		}
	}

	/// <summary>cl_buffer_region: origin and size of a sub-buffer.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct BufferRegion
	{
		public IntPtr Origin;
		public IntPtr Size;

		public BufferRegion(IntPtr origin, IntPtr size)
		{
			Origin = origin;
			Size = size;
		}
	}
}
