// Stands in for OpenCL.Net's Cl class: the OpenCL calls the project makes (QuasarHyperionEngine Devices/OpenCL, QuasarCompiler
// OpenCLCodeGenerator), handed on to Silk.NET.OpenCL, which loads the system's libOpenCL (ocl-icd; the
// device here is Debian's pocl-opencl-icd). The three OpenGL-sharing calls are not in Silk.NET.OpenCL's
// core API and go straight to libOpenCL.so.1.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Silk.NET.OpenCL;

namespace OpenCL.Net
{
	/// <summary>Called by OpenCL when an error happens in a context.</summary>
	public delegate void ContextNotify(string errInfo, byte[] data, IntPtr cb, IntPtr userData);

	/// <summary>Called by OpenCL when a program build ends.</summary>
	public delegate void ProgramNotify(IntPtr program, IntPtr userData);

	/// <summary>The OpenCL API.</summary>
	public static unsafe class Cl
	{
		static readonly Lazy<CL> api = new Lazy<CL>(CL.GetApi);
		// Callbacks handed to OpenCL must outlive the native objects that call them.
		static readonly List<object> keepAlive = new List<object>();

		internal static CL Api { get { return api.Value; } }

		/// <summary>An OpenCL call failed.</summary>
		public class Exception : System.Exception
		{
			public Exception(ErrorCode error, string message) : base(message)
			{
				Error = error;
			}

			/// <summary>The OpenCL error code.</summary>
			public ErrorCode Error { get; private set; }
		}

		/// <summary>Called by OpenCL when an event reaches the status it was registered for.</summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void EventNotifyDelegate(IntPtr eventHandle, ExecutionStatus status, IntPtr userData);

		#region platforms and devices
		public static Platform[] GetPlatformIDs(out ErrorCode error)
		{
			uint n;
			error = (ErrorCode)Api.GetPlatformIDs(0, null, &n);
			if (error != ErrorCode.Success || n == 0)
				return new Platform[0];
			var ids = new IntPtr[n];
			fixed (IntPtr* p = ids)
				error = (ErrorCode)Api.GetPlatformIDs(n, p, null);
			return ids.Select(h => new Platform(h)).ToArray();
		}

		public static Device[] GetDeviceIDs(Platform platform, DeviceType deviceType, out ErrorCode error)
		{
			uint n;
			var type = (Silk.NET.OpenCL.DeviceType)(ulong)deviceType;
			error = (ErrorCode)Api.GetDeviceIDs(platform.handle, type, 0, null, &n);
			if (error != ErrorCode.Success || n == 0)
				return new Device[0];
			var ids = new IntPtr[n];
			fixed (IntPtr* p = ids)
				error = (ErrorCode)Api.GetDeviceIDs(platform.handle, type, n, p, null);
			return ids.Select(h => new Device(h)).ToArray();
		}

		/// <summary>Tells whether a platform handle is set.</summary>
		public static bool IsValid(Platform platform)
		{
			return platform.handle != IntPtr.Zero;
		}

		delegate int InfoQuery(UIntPtr size, void* value, UIntPtr* sizeRet);

		// Asks for the size, then for the value, the way every clGet*Info call works.
		static InfoBuffer GetInfo(InfoQuery query, out ErrorCode error)
		{
			UIntPtr size;
			error = (ErrorCode)query(UIntPtr.Zero, null, &size);
			if (error != ErrorCode.Success)
				return new InfoBuffer(IntPtr.Zero);
			var buf = new InfoBuffer(new IntPtr((long)size.ToUInt64()));
			error = (ErrorCode)query(size, (void*)buf.Address, null);
			return buf;
		}

		public static InfoBuffer GetDeviceInfo(Device device, DeviceInfo info, out ErrorCode error)
		{
			return GetInfo((s, v, r) => Api.GetDeviceInfo(device.handle, (uint)info, s, v, r), out error);
		}

		public static InfoBuffer GetPlatformInfo(Platform platform, PlatformInfo info, out ErrorCode error)
		{
			return GetInfo((s, v, r) => Api.GetPlatformInfo(platform.handle, (uint)info, s, v, r), out error);
		}
		#endregion

		#region contexts, queues, memory
		public static Context CreateContext(ContextProperty[] properties, uint numDevices, Device[] devices, ContextNotify notify,
			IntPtr userData, out ErrorCode error)
		{
			IntPtr[] props = null;
			if (properties != null)
			{
				var list = new List<IntPtr>();
				foreach (var p in properties.TakeWhile(p => p.property != 0))
				{
					list.Add(new IntPtr((long)p.property));
					list.Add(p.value);
				}
				list.Add(IntPtr.Zero);
				props = list.ToArray();
			}
			NotifyCallback callback = null;
			if (notify != null)
			{
				callback = (errInfo, privateInfo, cb, user) =>
				{
					var data = new byte[(int)(ulong)cb];
					if (data.Length > 0)
						Marshal.Copy((IntPtr)privateInfo, data, 0, data.Length);
					notify(Marshal.PtrToStringAnsi((IntPtr)errInfo), data, new IntPtr((long)(ulong)cb), (IntPtr)user);
				};
				lock (keepAlive)
					keepAlive.Add(callback);
			}
			var ids = devices.Select(d => d.handle).ToArray();
			int err;
			IntPtr ctx;
			fixed (IntPtr* pp = props)
			fixed (IntPtr* pd = ids)
				ctx = Api.CreateContext(pp, numDevices, pd, callback, (void*)userData, &err);
			error = (ErrorCode)err;
			return new Context(ctx);
		}

		public static ErrorCode ReleaseContext(Context context)
		{
			return (ErrorCode)Api.ReleaseContext(context.handle);
		}

		public static CommandQueue CreateCommandQueue(Context context, Device device, CommandQueueProperties properties, out ErrorCode error)
		{
			int err;
			var q = Api.CreateCommandQueue(context.handle, device.handle, (Silk.NET.OpenCL.CommandQueueProperties)(ulong)properties, &err);
			error = (ErrorCode)err;
			return new CommandQueue(q);
		}

		public static ErrorCode ReleaseCommandQueue(CommandQueue queue)
		{
			return (ErrorCode)Api.ReleaseCommandQueue(queue.handle);
		}

		/// <summary>Creates a buffer of size bytes.</summary>
		public static IMem CreateBuffer(Context context, MemFlags flags, int size, out ErrorCode error)
		{
			return CreateBuffer(context, flags, new IntPtr(size), IntPtr.Zero, out error);
		}

		/// <summary>Creates a buffer of size bytes, over hostPtr when the flags ask for it.</summary>
		public static IMem CreateBuffer(Context context, MemFlags flags, IntPtr size, IntPtr hostPtr, out ErrorCode error)
		{
			int err;
			var m = Api.CreateBuffer(context.handle, (Silk.NET.OpenCL.MemFlags)(ulong)flags, new UIntPtr((ulong)size.ToInt64()), (void*)hostPtr, &err);
			error = (ErrorCode)err;
			return new Mem(m);
		}

		public static IMem CreateSubBuffer(IMem buffer, MemFlags flags, BufferCreateTypes type, BufferRegion region, out ErrorCode error)
		{
			int err;
			var m = Api.CreateSubBuffer(buffer.Handle, (Silk.NET.OpenCL.MemFlags)(ulong)flags, (BufferCreateType)type, &region, &err);
			error = (ErrorCode)err;
			return new Mem(m);
		}

		public static ErrorCode ReleaseMemObject(IMem mem)
		{
			return (ErrorCode)Api.ReleaseMemObject(mem.Handle);
		}

		[DllImport("libOpenCL.so.1", EntryPoint = "clCreateFromGLBuffer")]
		static extern IntPtr clCreateFromGLBuffer(IntPtr context, ulong flags, uint bufobj, out int errcode);

		[DllImport("libOpenCL.so.1", EntryPoint = "clEnqueueAcquireGLObjects")]
		static extern int clEnqueueAcquireGLObjects(IntPtr queue, uint numObjects, IntPtr[] objects, uint numEvents, IntPtr[] waitList, out IntPtr evt);

		[DllImport("libOpenCL.so.1", EntryPoint = "clEnqueueReleaseGLObjects")]
		static extern int clEnqueueReleaseGLObjects(IntPtr queue, uint numObjects, IntPtr[] objects, uint numEvents, IntPtr[] waitList, out IntPtr evt);

		/// <summary>Wraps an OpenGL buffer object as an OpenCL buffer.</summary>
		public static IMem CreateFromGLBuffer(Context context, MemFlags flags, uint bufferId, out ErrorCode error)
		{
			int err;
			var m = clCreateFromGLBuffer(context.handle, (ulong)flags, bufferId, out err);
			error = (ErrorCode)err;
			return new Mem(m);
		}

		public static ErrorCode EnqueueAcquireGLObjects(CommandQueue queue, IMem[] objects, uint numWait, Event[] waitList, out Event evt)
		{
			IntPtr e;
			var err = clEnqueueAcquireGLObjects(queue.handle, (uint)objects.Length, objects.Select(o => o.Handle).ToArray(), numWait, Handles(waitList), out e);
			evt = new Event(e);
			return (ErrorCode)err;
		}

		public static ErrorCode EnqueueReleaseGLObjects(CommandQueue queue, IMem[] objects, uint numWait, Event[] waitList, out Event evt)
		{
			IntPtr e;
			var err = clEnqueueReleaseGLObjects(queue.handle, (uint)objects.Length, objects.Select(o => o.Handle).ToArray(), numWait, Handles(waitList), out e);
			evt = new Event(e);
			return (ErrorCode)err;
		}

		public static IntPtr GetHandle(Context context) { return context.handle; }

		public static IntPtr GetHandle(CommandQueue queue) { return queue.handle; }

		public static IntPtr GetHandle(IMem mem) { return mem.Handle; }
		#endregion

		#region transfers and kernel launches
		static IntPtr[] Handles(Event[] events)
		{
			return events == null ? null : events.Select(e => e.handle).ToArray();
		}

		static UIntPtr Size(IntPtr n) { return new UIntPtr((ulong)n.ToInt64()); }

		public static ErrorCode EnqueueWriteBuffer(CommandQueue queue, IMem buffer, Bool blocking, IntPtr offset, IntPtr size, IntPtr source,
			uint numWait, Event[] waitList, out Event evt)
		{
			IntPtr e;
			int err;
			fixed (IntPtr* w = Handles(waitList))
				err = Api.EnqueueWriteBuffer(queue.handle, buffer.Handle, blocking == Bool.True, Size(offset), Size(size), (void*)source, numWait, w, &e);
			evt = new Event(e);
			return (ErrorCode)err;
		}

		public static ErrorCode EnqueueReadBuffer(CommandQueue queue, IMem buffer, Bool blocking, IntPtr offset, IntPtr size, IntPtr target,
			uint numWait, Event[] waitList, out Event evt)
		{
			IntPtr e;
			int err;
			fixed (IntPtr* w = Handles(waitList))
				err = Api.EnqueueReadBuffer(queue.handle, buffer.Handle, blocking == Bool.True, Size(offset), Size(size), (void*)target, numWait, w, &e);
			evt = new Event(e);
			return (ErrorCode)err;
		}

		public static ErrorCode EnqueueCopyBuffer(CommandQueue queue, IMem source, IMem target, IntPtr sourceOffset, IntPtr targetOffset, IntPtr size,
			uint numWait, Event[] waitList, out Event evt)
		{
			IntPtr e;
			int err;
			fixed (IntPtr* w = Handles(waitList))
				err = Api.EnqueueCopyBuffer(queue.handle, source.Handle, target.Handle, Size(sourceOffset), Size(targetOffset), Size(size), numWait, w, &e);
			evt = new Event(e);
			return (ErrorCode)err;
		}

		/// <summary>Launches a kernel over workDim dimensions; a null offset or local size lets OpenCL choose.</summary>
		public static ErrorCode EnqueueNDRangeKernel(CommandQueue queue, Kernel kernel, uint workDim, IntPtr[] globalOffset, IntPtr[] globalSize,
			IntPtr[] localSize, uint numWait, Event[] waitList, out Event evt)
		{
			Func<IntPtr[], UIntPtr[]> sizes = a => a == null ? null : a.Select(Size).ToArray();
			IntPtr e;
			int err;
			fixed (UIntPtr* o = sizes(globalOffset))
			fixed (UIntPtr* g = sizes(globalSize))
			fixed (UIntPtr* l = sizes(localSize))
			fixed (IntPtr* w = Handles(waitList))
				err = Api.EnqueueNdrangeKernel(queue.handle, kernel.handle, workDim, o, g, l, numWait, w, &e);
			evt = new Event(e);
			return (ErrorCode)err;
		}
		#endregion

		#region events
		public static Event CreateUserEvent(Context context, out ErrorCode error)
		{
			int err;
			var e = Api.CreateUserEvent(context.handle, &err);
			error = (ErrorCode)err;
			return new Event(e);
		}

		public static ErrorCode SetUserEventStatus(Event evt, ExecutionStatus status)
		{
			return (ErrorCode)Api.SetUserEventStatus(evt.handle, (int)status);
		}

		public static ErrorCode RetainEvent(Event evt) { return (ErrorCode)Api.RetainEvent(evt.handle); }

		public static ErrorCode ReleaseEvent(Event evt) { return (ErrorCode)Api.ReleaseEvent(evt.handle); }

		public static IntPtr GetEventHandle(Event evt) { return evt.handle; }

		public static ErrorCode WaitForEvents(uint numEvents, Event[] events)
		{
			fixed (IntPtr* w = Handles(events))
				return (ErrorCode)Api.WaitForEvents(numEvents, w);
		}

		/// <summary>
		/// Makes the commands enqueued next wait for the events. clEnqueueWaitForEvents is deprecated since
		/// OpenCL 1.2 (pocl does not implement it), so this enqueues its replacement, a barrier with a wait list.
		/// </summary>
		public static ErrorCode EnqueueWaitForEvents(CommandQueue queue, uint numEvents, Event[] events)
		{
			fixed (IntPtr* w = Handles(events))
				return (ErrorCode)Api.EnqueueBarrierWithWaitList(queue.handle, numEvents, w, null);
		}

		/// <summary>
		/// Registers a callback for the event. The caller keeps the delegate alive (a GCHandle) until it has run.
		/// </summary>
		public static ErrorCode SetEventCallback(Event evt, ExecutionStatus status, EventNotifyDelegate notify, IntPtr userData)
		{
			EventNotifyCallback callback = (e, s, u) => notify(e, (ExecutionStatus)s, (IntPtr)u);
			lock (keepAlive)
				keepAlive.Add(callback);
			EventNotifyCallback once = null;
			once = (e, s, u) =>
			{
				lock (keepAlive)
				{
					keepAlive.Remove(callback);
					keepAlive.Remove(once);
				}
				callback(e, s, u);
			};
			lock (keepAlive)
				keepAlive.Add(once);
			return (ErrorCode)Api.SetEventCallback(evt.handle, (int)status, once, (void*)userData);
		}
		#endregion

		#region programs and kernels
		public static Program CreateProgramWithSource(Context context, uint count, string[] sources, IntPtr[] lengths, out ErrorCode error)
		{
			var bytes = sources.Select(s => Encoding.ASCII.GetBytes(s)).ToArray();
			var handles = bytes.Select(b => GCHandle.Alloc(b, GCHandleType.Pinned)).ToArray();
			try
			{
				var ptrs = handles.Select(h => h.AddrOfPinnedObject()).ToArray();
				// The lengths are taken from the encoded text, so they always match what is passed.
				var lens = bytes.Select(b => new UIntPtr((ulong)b.Length)).ToArray();
				int err;
				IntPtr program;
				fixed (IntPtr* p = ptrs)
				fixed (UIntPtr* l = lens)
					program = Api.CreateProgramWithSource(context.handle, count, (byte**)p, l, &err);
				error = (ErrorCode)err;
				return new Program(program);
			}
			finally
			{
				foreach (var h in handles)
					h.Free();
			}
		}

		public static Program CreateProgramWithBinary(Context context, uint numDevices, Device[] devices, IntPtr[] lengths,
			InfoBufferArray binaries, InfoBufferArray<ErrorCode> binaryStatus, out ErrorCode error)
		{
			var ids = devices.Select(d => d.handle).ToArray();
			var lens = lengths.Select(Size).ToArray();
			var status = new int[Math.Max(numDevices, 1)];
			int err;
			IntPtr program;
			fixed (IntPtr* d = ids)
			fixed (UIntPtr* l = lens)
			fixed (int* s = status)
				program = Api.CreateProgramWithBinary(context.handle, numDevices, d, l, (byte**)binaries.Address, s, &err);
			for (int i = 0; i < binaryStatus.Length && i < status.Length; i++)
				binaryStatus[i] = (ErrorCode)status[i];
			error = (ErrorCode)err;
			return new Program(program);
		}

		public static ErrorCode BuildProgram(Program program, uint numDevices, Device[] devices, string options, ProgramNotify notify, IntPtr userData)
		{
			ObjectNotifyCallback callback = null;
			if (notify != null)
			{
				callback = (p, u) => notify(p, (IntPtr)u);
				lock (keepAlive)
					keepAlive.Add(callback);
			}
			var ids = devices.Select(d => d.handle).ToArray();
			fixed (IntPtr* d = ids)
				return (ErrorCode)Api.BuildProgram(program.handle, numDevices, d, options, callback, (void*)userData);
		}

		public static InfoBuffer GetProgramBuildInfo(Program program, Device device, ProgramBuildInfo info, out ErrorCode error)
		{
			return GetInfo((s, v, r) => Api.GetProgramBuildInfo(program.handle, device.handle, (uint)info, s, v, r), out error);
		}

		public static InfoBuffer GetProgramInfo(Program program, ProgramInfo info, out ErrorCode error)
		{
			return GetInfo((s, v, r) => Api.GetProgramInfo(program.handle, (uint)info, s, v, r), out error);
		}

		/// <summary>Reads program info into the buffers of an array (ProgramInfo.Binaries).</summary>
		public static ErrorCode GetProgramInfo(Program program, ProgramInfo info, IntPtr size, InfoBufferArray buffers, out IntPtr sizeRet)
		{
			UIntPtr ret;
			var err = (ErrorCode)Api.GetProgramInfo(program.handle, (uint)info, Size(size), (void*)buffers.Address, &ret);
			sizeRet = new IntPtr((long)ret.ToUInt64());
			return err;
		}

		public static ErrorCode ReleaseProgram(Program program)
		{
			return (ErrorCode)Api.ReleaseProgram(program.handle);
		}

		/// <summary>Counts the kernels of a built program.</summary>
		public static ErrorCode CountKernelsInProgram(Program program, out uint numKernels)
		{
			uint n;
			var err = (ErrorCode)Api.CreateKernelsInProgram(program.handle, 0, null, &n);
			numKernels = n;
			return err;
		}

		public static ErrorCode CreateKernelsInProgram(Program program, uint numKernels, Kernel[] kernels, out uint numKernelsRet)
		{
			var ids = new IntPtr[Math.Max(numKernels, 1)];
			uint n;
			ErrorCode err;
			fixed (IntPtr* k = ids)
				err = (ErrorCode)Api.CreateKernelsInProgram(program.handle, numKernels, k, &n);
			for (int i = 0; i < n && i < kernels.Length; i++)
				kernels[i] = new Kernel(ids[i]);
			numKernelsRet = n;
			return err;
		}

		public static ErrorCode ReleaseKernel(Kernel kernel)
		{
			return (ErrorCode)Api.ReleaseKernel(kernel.handle);
		}

		public static InfoBuffer GetKernelInfo(Kernel kernel, KernelInfo info, out ErrorCode error)
		{
			return GetInfo((s, v, r) => Api.GetKernelInfo(kernel.handle, (uint)info, s, v, r), out error);
		}

		public static InfoBuffer GetKernelWorkGroupInfo(Kernel kernel, Device device, KernelWorkGroupInfo info, out ErrorCode error)
		{
			return GetInfo((s, v, r) => Api.GetKernelWorkGroupInfo(kernel.handle, device.handle, (uint)info, s, v, r), out error);
		}

		/// <summary>Sets a value argument; its size is that of T.</summary>
		public static ErrorCode SetKernelArg<T>(Kernel kernel, uint index, T value) where T : struct
		{
			return SetKernelArg(kernel, index, new IntPtr(System.Runtime.CompilerServices.Unsafe.SizeOf<T>()), value);
		}

		/// <summary>Sets a value argument of the given size.</summary>
		public static ErrorCode SetKernelArg<T>(Kernel kernel, uint index, IntPtr size, T value) where T : struct
		{
			var copy = new T[] { value };
			var h = GCHandle.Alloc(copy, GCHandleType.Pinned);
			try
			{
				return (ErrorCode)Api.SetKernelArg(kernel.handle, index, Size(size), (void*)h.AddrOfPinnedObject());
			}
			finally
			{
				h.Free();
			}
		}

		/// <summary>Sets a memory object argument.</summary>
		public static ErrorCode SetKernelArg(Kernel kernel, uint index, IMem mem)
		{
			IntPtr handle = mem.Handle;
			return (ErrorCode)Api.SetKernelArg(kernel.handle, index, new UIntPtr((ulong)IntPtr.Size), &handle);
		}

		/// <summary>With a null value, reserves size bytes of local memory for the argument.</summary>
		public static ErrorCode SetKernelArg(Kernel kernel, uint index, IntPtr size, object value)
		{
			if (value == null)
				return (ErrorCode)Api.SetKernelArg(kernel.handle, index, Size(size), null);
			var h = GCHandle.Alloc(value, GCHandleType.Pinned);
			try
			{
				return (ErrorCode)Api.SetKernelArg(kernel.handle, index, Size(size), (void*)h.AddrOfPinnedObject());
			}
			finally
			{
				h.Free();
			}
		}
		#endregion
	}
}
