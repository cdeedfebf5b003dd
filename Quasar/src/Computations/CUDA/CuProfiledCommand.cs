/*
 * Wraps CuCommand so that each operation it issues is reported to a profiler. The constructor
 * polls finished events and opens a profiling record. Each override stores the command type with
 * its launch geometry or byte count, calls the base operation, then goes through AfterLaunch,
 * which closes the record at once in synchronous mode. In async mode the record is closed from
 * WaitForCompletion or Completed, and onCompletedCalled limits each command to one closing report.
 * Stream and event synchronizations open and close their own separate records.
 */
using GASS.CUDA;
using GASS.CUDA.Types;
using GASS.Types;
using Quasar.Utils;
using System;
using System.Collections.Concurrent;
using Quasar.Profiler;
using System.Linq;
using System.Reflection;

namespace Quasar.Computations.CUDA
{
	public class CuProfiledCommand : CuCommand	
	{
		private GPUCommandTypes commandType;
        private ProfilerBase profiler;
        private long nBytes;		
		private int id, gridDim1, gridDim2, gridDim3;
		private string moduleName, functionName;
		/// <summary>
		/// Reported unchanged when no occupancy is computed, as on the BeginLibCall path.
		/// </summary>
		private float occupancy = 100.0f;
		private int maxBlocksPerSM;
        private bool onCompletedCalled = false;
        
		
		public CuProfiledCommand(CuEngine engine, ProfilerBase profiler, params CuPin[] pins)
			: base(engine, pins)
		{			
			PollCompletedEvents();
            this.profiler = profiler;
			profiler.GpuProfilingStart(out id);			
		}

        

        public void SetOwner(IPinnableObject owner)
        {
            items.Add(CuPin.Get(owner, ReadWriteModes.None, CuLockModes.DeviceMemory));
        }

		private void AfterLaunch()
		{
			// Synchronous commands close their record here; OnCompleted gets no stream, so these
			// records report the default stream.
			if (!asyncMode)
                OnCompleted();
		}

		#region CuCommand overrides
		public override void BeginLibCall(string moduleName, string functionName)
		{
            commandType = GPUCommandTypes.KernelLaunch;
            // Library calls compute no launch geometry, so unit grid and block sizes are reported.
            this.gridDim1 = this.gridDim2 = 1;
		    this.gridDim3 = 1;
		    this.blkdim1 = this.blkdim2 = this.blkdim3 = 1;
			this.moduleName = moduleName;
			this.functionName = functionName;
		}

		public override void EndLibCall()
		{
			AfterLaunch();
		}

		[Obfuscation(Exclude=true)]
		public override void Launch(int dim1, int dim2, int dim3)
		{
			commandType = GPUCommandTypes.KernelLaunch;
			moduleName = functionInfo == null ? null : functionInfo.moduleInfo.moduleName;
			functionName = functionInfo == null ? null : functionInfo.functionName;

			CuEngine.CalculateBlockShape(engine, functionInfo.maxThreadsPerBlock, sharedMemSize.HasValue,
				dim1, dim2, dim3, 2, out blkdim1, out blkdim2, out blkdim3);

			// Grid size is total size divided by block size, truncated, so 1000 over a block of
			// 256 gives 3. In three-dimensional mode the first dimension maps to the third grid
			// axis and the third to the first.
			if (threeDims)
			{
				gridDim3 = dim1 / blkdim1;
				gridDim2 = dim2 / blkdim2;
				gridDim1 = dim3 / blkdim3;
			}
			else
			{
				gridDim1 = dim1 / blkdim1;
				gridDim2 = dim2 / blkdim2;
				gridDim3 = dim3 / blkdim3;
			}

            profiler.GpuProfilingBeginKernelLaunch(id, functionName, moduleName, new int[] { gridDim1, gridDim2, gridDim3, blkdim1, blkdim2, blkdim3 }, sharedMemSize ?? 0, threeDims);
			base.Launch(dim1, dim2, dim3);
			CalculateOccupancy();
			AfterLaunch();
		}

		public override void LaunchGrid(int gridx, int gridy, int gridz)
		{
			commandType = GPUCommandTypes.KernelLaunch;
			moduleName = functionInfo == null ? null : functionInfo.moduleInfo.moduleName;
			functionName = functionInfo == null ? null : functionInfo.functionName;
			gridDim1 = gridx; gridDim2 = gridy; gridDim3 = gridz;

			// Grid sizes come straight from the caller, while the reported block sizes are
			// whatever the command already holds.
			profiler.GpuProfilingBeginKernelLaunch(id, functionName, moduleName, new int[] { gridDim1, gridDim2, gridDim3, blkdim1, blkdim2, blkdim3 }, sharedMemSize ?? 0, threeDims);
			base.LaunchGrid(gridx, gridy, gridz);
			CalculateOccupancy();
			AfterLaunch();			
		}

		public override void CopyDeviceToDevice(CUdeviceptr src, CUdeviceptr dst, SizeT bytes)
		{
			commandType = GPUCommandTypes.MemoryTransferDeviceToDevice;
			base.CopyDeviceToDevice(src, dst, bytes);
			// The byte count is stored before AfterLaunch so that a synchronous end record
			// includes it.
			nBytes = (long)bytes;
			AfterLaunch();
		}

		public override void CopyDeviceToHost(CUdeviceptr src, IntPtr dst, SizeT bytes)
		{
			commandType = GPUCommandTypes.MemoryTransferDeviceToHost;
			base.CopyDeviceToHost(src, dst, bytes);
			nBytes = (long)bytes;
			AfterLaunch();
		}

		public override void CopyHostToDevice(IntPtr src, CUdeviceptr dst, SizeT bytes, CuStream stream)
		{
			commandType = GPUCommandTypes.MemoryTransferHostToDevice;
			this.stream = stream;
			base.CopyHostToDevice(src, dst, bytes, stream);
			nBytes = (long)bytes;
			AfterLaunch();
		}

		public override void ZeroMemory(CUdeviceptr dst, SizeT bytes, CuStream stream)
		{
			commandType = GPUCommandTypes.ZeroMemory;
			this.stream = stream;
			base.ZeroMemory(dst, bytes, stream);
			nBytes = (long)bytes;
			AfterLaunch();
		}

		protected override void SynchronizeStream(CuStream waitingStream)
		{
			int syncId;
			profiler.GpuProfilingStart(out syncId);
			base.SynchronizeStream(waitingStream);
            // Null streams map to DefaultStream and others to UserStream1 plus their id, so id 2
            // gives UserStream1 + 2.
            DeviceStreamId streamId = (DeviceStreamId)(stream == null ? (int)DeviceStreamId.DefaultStream : (int)DeviceStreamId.UserStream1 + stream.id);
            DeviceStreamId waitingStreamId = (DeviceStreamId)(waitingStream == null ? (int)DeviceStreamId.DefaultStream : (int)DeviceStreamId.UserStream1 + waitingStream.id);
			profiler.GpuProfilingEndSynchronization(syncId, GPUCommandTypes.DeviceSynchronization, 
				streamId, waitingStreamId, "stream");
		}

		public override void SynchronizeEvent(CUevent @event = new CUevent())
		{
			int syncId;
			profiler.GpuProfilingStart(out syncId);
			base.SynchronizeEvent(@event);
			// A default CUevent has a zero pointer and is labelled a device-wide synchronization;
			// any other is labelled an event.
			profiler.GpuProfilingEndSynchronization(syncId, GPUCommandTypes.DeviceSynchronization, 
				DeviceStreamId.DefaultStream, DeviceStreamId.DefaultStream, @event.Pointer == IntPtr.Zero ? "device" : "event");
		}

		public override void WaitForCompletion(CuStream waitingStream)
		{
			if (!isCompleted)
			{
                // The stream is read before the base call, and that copy is what OnCompleted
                // reports.
                CuStream stream = this.stream;
				base.WaitForCompletion(waitingStream);
				OnCompleted(stream);
			}

			if (!IsDisposed)
				Dispose();
		}

		protected override void Completed()
		{
			if (!isCompleted)
			{
                CuStream stream = this.stream;
				base.Completed();
				OnCompleted(stream);
			}

			if (!IsDisposed)
				Dispose();			
		}

		private void OnCompleted(CuStream stream = null)
		{
            if (onCompletedCalled)
                return;

			// The Async bit is OR'ed onto the type here, and the Mask test below strips it again
			// when choosing between kernel and memory reporting.
			if (asyncMode)
				commandType |= GPUCommandTypes.Async;

            // When the profiler lacks CUDA tools profiling, a CUDA event timer is started and read
            // on the command's stream before the report is sent.
            if (profiler.QueryCaps(ProfilerCapabilities.CUDAToolsProfiling) == false)
            {
                using (var timer = new CuEventTimer(CuEventTimer.Modes.CUDAEvent, engine))
                {
                    timer.StartClock(stream);
                    timer.GetElapsedTicks(stream);
                }
            }

			DeviceStreamId streamId = (DeviceStreamId)(stream == null ? (int)DeviceStreamId.DefaultStream : (int)DeviceStreamId.UserStream1 + stream.id);
			var dependencies = GetDependencies();

			if ((commandType & GPUCommandTypes.Mask) == GPUCommandTypes.KernelLaunch)
                profiler.GpuProfilingEndKernelLaunch(id, commandType, streamId, sharedMemSize ?? 0, new[] { gridDim1, gridDim2, gridDim3, blkdim1, blkdim2, blkdim3 },
                   threeDims, occupancy, moduleName, functionName, dependencies);
			else
                profiler.GpuProfilingEndMemoryOperation(id, commandType, streamId, nBytes, 0, null, dependencies);

            onCompletedCalled = true;
		}

		private DependencyInfo[] GetDependencies()
		{
			// Only pins whose target is an IPinnableObject become dependencies, each carrying its
			// object id and read/write mode.
			return (from item in items where (item.Target as IPinnableObject) != null 
                   select new DependencyInfo((item.Target as IPinnableObject).GetOid(), item.readWriteMode)).ToArray();
		}

		private void CalculateOccupancy()
		{            
			// Thread and block counts are products of their dimensions, so a 16x16x1 block is 256
			// threads.
			if (engine == null)
				return;
			CuEngine.OccupancyLimits kernLmt, devLmt;
			engine.CalculateOccupancy(functionInfo, sharedMemSize, blkdim1 * blkdim2 * blkdim3, 
				gridDim1 * gridDim2 * gridDim3,
                out occupancy, out maxBlocksPerSM, out kernLmt, out devLmt);
		}
		#endregion
	}
}
