/*
 * Builds point-wise built-in function descriptors whose functors pick a scalar, complex, matrix,
 * cell-matrix or object path from the argument types. It also tears down the engine's managers and
 * devices, and looks up modules and kernels for a given device. Memory copies between host, device
 * and texture memory are routed either straight through the device API in fast mode or through
 * Command objects, with cross-stream synchronization. The remaining methods size kernel thread
 * blocks from a per-block thread budget and per-dimension limits.
 */
#define HYPERION_LOG
using System;
using System.Linq;
using System.Collections.Generic;
using Quasar.Utils;
using Quasar.Compiler;
using Quasar.Interpreter;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;

using Quasar.HyperionEngine;
using Quasar.HyperionEngine.MemoryResourceMgr;
using Quasar.HyperionEngine.MemoryMgr;
using Quasar.HyperionEngine.DataFlow;
using Quasar.HyperionEngine.DataStructures;
using Quasar.HyperionEngine.Devices.Managed;
using Quasar.HyperionEngine.LoadBalancer;

using Quasar.Profiler;
using System.Linq.Expressions;

namespace Quasar.HyperionEngine
{
    /// <summary>
    /// Implementation of the Hyperion computation engine
    /// </summary>
    public sealed partial class ComputationEngine : IComputationEngine, IComputationEngine_v2
    {
        /// <summary>
        /// Writes an interpreter log line built from the script file name with a ".q" suffix, the
        /// line range and the message.
        /// </summary>
        public void DebugHelp(string fileName, LineNumberRange lineNumber, object message)
        {
            Log(LogMsg.Interpreter, "{0}.q - line {1}: {2}", fileName, lineNumber, message);
        }

        /// <summary>
        /// Creates a one-argument descriptor. Scalars and matrices use realOp, and complex values
        /// use complexOp when one is given. Cell matrices and objects are handled recursively by
        /// calling this same function again by name.
        /// </summary>
        public BuiltinFunctionDescriptor UnaryFunctor(string name, Type realOp, Type complexOp, BuiltInFunctionResultFlags flags)
        {
            // Both handlers are resolved once here and captured by the closure, so each functor
            // call reuses them.
            GenericTypes.Handler realFunc = GenericTypes.GetHandler(realOp, false);
            GenericTypes.Handler complexFunc = GenericTypes.GetHandler(complexOp, true);

            var res = new BuiltinFunctionDescriptor()
            {
                name = name,
                type = BuiltInFunctionFlags.GenericPointWise1arg,
                flags = flags,
                realOp = realOp,
                complexOp = complexOp,
                functor = (function_1arg)(x =>
                {
                    QValue r = new QValue();

                    switch (x.type)
                    {
                        case QValue.Types.QVT_SCALAR:
                            r.type = QValue.Types.QVT_SCALAR;
                            // The value must be a boxed double for this unboxing cast to succeed.
                            r.value = realFunc.func(realFunc.obj, realFunc.calc, (double)x.value);
                            break;
                        // With no complex operation, complex scalars skip this case and reach the
                        // NotSupportedException in the default branch.
                        case QValue.Types.QVT_COMPLEXSCALAR when complexOp != null:
                            Complex c = (Complex)complexFunc.func(complexFunc.obj, complexFunc.calc, (Complex)x.value);
                            // The ComplexResult flag decides whether the complex answer is kept or
                            // cut down to its real part. For example, 3+4i becomes the real scalar
                            // 3 when the flag is clear.
                            r.type = (flags & BuiltInFunctionResultFlags.ComplexResult) > 0 ? QValue.Types.QVT_COMPLEXSCALAR : QValue.Types.QVT_SCALAR;
                            r.value = (flags & BuiltInFunctionResultFlags.ComplexResult) > 0 ? (object)c : c.re;
                            break;
                        case QValue.Types.QVT_CELLMATRIX:
                            // The thunk re-enters the interpreter with this function's name and
                            // one argument, so nested cells are mapped by this same functor.
                            r = CoreLibrary.RecursiveCellMatrixOperation(() => FunctionCall(name, 1), name, x);
                            break;
                        case QValue.Types.QVT_TYPEDOBJECT:
                        case QValue.Types.QVT_UNTYPEDOBJECT:
                            r = CoreLibrary.RecursiveObjectOperation(() => FunctionCall(name, 1), name, x);
                            break;
                        case QValue.Types.QVT_MATRIX:
                            r.type = QValue.Types.QVT_MATRIX;
                            HyMatrix m = (HyMatrix)x.value;
                            m.BeginRead();
                            // The IntegerResult flag forces int elements in the mapped matrix;
                            // otherwise the input's element type is kept.
                            r.value = CreateMatrix(m.Map(realOp, (flags & BuiltInFunctionResultFlags.IntegerResult) > 0 ? typeof(int) : m.elemType));
                            break;
                        case QValue.Types.QVT_COMPLEXMATRIX when complexOp != null:
                            r.type = (flags & BuiltInFunctionResultFlags.ComplexResult) > 0 ? QValue.Types.QVT_COMPLEXMATRIX : QValue.Types.QVT_MATRIX;
                            HyComplexMatrix cm = (HyComplexMatrix)x.value;
                            cm.BeginRead();
                            // Map keeps a complex matrix and MapR produces a real one, which
                            // matches the type chosen just above from the same flag.
                            r.value = (flags & BuiltInFunctionResultFlags.ComplexResult) > 0 ? CreateMatrix(cm.Map(complexOp)) : CreateMatrix(cm.MapR(complexOp));
                            break;
                        default:
                            // Reached for every other value type, and for complex inputs when
                            // complexOp is null.
                            throw new NotSupportedException(string.Format("Function '{0}' is not supported for data type '{1}' and a suitable reduction has not been defined! Did you forget to import 'inttypes.q'?", name, x.TypeName));
                    }

                    return r;
                })
            };

            return res;
        }

        /// <summary>
        /// Creates a two-argument descriptor whose functor classifies the pair of operand types
        /// through binary_op_lut and dispatches on the resulting code.
        /// </summary>
        public BuiltinFunctionDescriptor BinaryFunctor(string name, Type realOp, Type complexOp, BuiltInFunctionResultFlags flags)
        {
            GenericTypes.Handler realFunc = GenericTypes.GetHandler(realOp, false);
            GenericTypes.Handler complexFunc = GenericTypes.GetHandler(complexOp, true);

            var res = new BuiltinFunctionDescriptor()
            {
                name = name,
                type = BuiltInFunctionFlags.GenericPointWise2arg,
                flags = flags,
                realOp = realOp,
                complexOp = complexOp,
                functor = (function_2args)((x, w) =>
                {
                    QValue r = new QValue();

                    // The table is indexed by both type codes. The casts below show what each code
                    // means: 1 is scalar with scalar, 2 and 3 are matrix with scalar in either
                    // order, 4 is matrix with matrix, and 5 to 8 are the same pattern for complex
                    // values. Codes 17, 19 and 20 involve cell matrices, and 21, 23 and 24 involve
                    // objects; any other code throws.
                    switch (binary_op_lut[(int)x.type, (int)w.type])
                    {
                        case 1:
                            r.type = QValue.Types.QVT_SCALAR;
                            // Both operands must be boxed doubles for these casts.
                            r.value = realFunc.func(realFunc.obj, realFunc.calc, (double)x.value, (double)w.value);
                            break;
                        case 2:
                            r.type = QValue.Types.QVT_MATRIX;
                            // Like the other matrix cases, this one calls BeginRead on x
                            // before mapping.
                            ((HyMatrix)x.value).BeginRead();
                            // The scalar operand is broadcast over every element of the matrix by
                            // Matrix.binary_op with the real operation.
                            r.value = CreateMatrix(Matrix.binary_op((HyMatrix)x.value, (double)w.value, realOp));
                            break;
                        case 3:
                            r.type = QValue.Types.QVT_MATRIX;
                            ((HyMatrix)w.value).BeginRead();
                            // Operand order is kept, so scalar-on-the-left operations such as
                            // division get the scalar as their first input.
                            r.value = CreateMatrix(Matrix.binary_op((double)x.value, (HyMatrix)w.value, realOp));
                            break;
                        case 4:
                            r.type = QValue.Types.QVT_MATRIX;
                            ((HyMatrix)x.value).BeginRead();
                            ((HyMatrix)w.value).BeginRead();
                            r.value = CreateMatrix(Matrix.binary_op((HyMatrix)x.value, (HyMatrix)w.value, realOp));
                            break;
                        // Without a complex operation, every complex code falls to the default
                        // branch and throws.
                        case 5 when complexOp != null:
                            Complex c = (Complex)complexFunc.func(complexFunc.obj, complexFunc.calc, (Complex)x.value, (Complex)w.value);
                            r.type = (flags & BuiltInFunctionResultFlags.ComplexResult) > 0 ? QValue.Types.QVT_COMPLEXSCALAR : QValue.Types.QVT_SCALAR;
                            // As in the unary path, a clear ComplexResult flag keeps only the real
                            // part of the result.
                            r.value = (flags & BuiltInFunctionResultFlags.ComplexResult) > 0 ? (object)c : c.re;
                            break;
                        case 6 when complexOp != null:
                            // Unlike the scalar case, the complex matrix cases always return a
                            // complex matrix, whatever ComplexResult says.
                            r.type = QValue.Types.QVT_COMPLEXMATRIX;
                            ((HyComplexMatrix)x.value).BeginRead();
                            r.value = CreateMatrix(HyComplexMatrix.binary_op((HyComplexMatrix)x.value, (Complex)w.value, complexOp));
                            break;
                        case 7 when complexOp != null:
                            r.type = QValue.Types.QVT_COMPLEXMATRIX;
                            ((HyComplexMatrix)w.value).BeginRead();
                            r.value = CreateMatrix(HyComplexMatrix.binary_op((Complex)x.value, (HyComplexMatrix)w.value, complexOp));
                            break;
                        case 8 when complexOp != null:
                            r.type = QValue.Types.QVT_COMPLEXMATRIX;
                            ((HyComplexMatrix)x.value).BeginRead();
                            ((HyComplexMatrix)w.value).BeginRead();
                            r.value = CreateMatrix(HyComplexMatrix.binary_op((HyComplexMatrix)x.value, (HyComplexMatrix)w.value, complexOp));
                            break;
                        case 17:
                        case 19:
                        case 20:
                            // Both operands are passed on, so the recursion can pair up cells from
                            // either side.
                            r = CoreLibrary.RecursiveCellMatrixOperation(() => FunctionCall(name, 2), name, x, w);
                            break;
                        case 21:
                        case 23:
                        case 24:
                            r = CoreLibrary.RecursiveObjectOperation(() => FunctionCall(name, 2), name, x, w);
                            break;
                        default:
                            // The message names both operand types so the unsupported combination
                            // can be identified.
                            throw new NotSupportedException(string.Format("Function '{0}' is not supported for data type '({1}, {2})' and a suitable reduction has not been defined! Did you forget to import 'inttypes.q'?", name, x.TypeName, w.TypeName));
                    }

                    return r;
                })
            };

            return res;
        }

        /// <summary>
        /// Each manager and each device is disposed inside its own try block, so one failure is
        /// logged without stopping the rest of the teardown.
        /// </summary>
        public void Dispose()
        {
            #region dispose managers
            try
            {
                // Null checks let Dispose run even when construction stopped before these managers
                // were created.
                if (dynKernelMemoryMgr != null)
                    dynKernelMemoryMgr.Dispose();
            }
            catch (Exception e)
            {
                Log(LogMsg.Error, e.Message);
            }
            try
            {
                if (globalSchedulingQueue != null) globalSchedulingQueue.Dispose();
            }
            catch (Exception e)
            {
                Log(LogMsg.Error, e.Message);
            }
            #endregion

            #region release all device resources
            // All devices are synchronized and their queues drained before any device is disposed.
            // An exception in this pass stops the remaining waits, but disposal still goes ahead.
            if (devices != null)
            {
                try
                {
                    foreach (var device in devices)
                    {
                        device.SynchronizeHost();
                        if (device.DeviceContext.commandQueue != null)
                            device.DeviceContext.commandQueue.WaitAll();
                    }
                }
                catch (Exception e)
                {
                    Log(LogMsg.Error, e.Message);
                }
                foreach (IComputationDevice dev in devices)
                {
                    try
                    {
                        dev.Dispose();
                    }
                    catch (Exception e)
                    {
                        Log(LogMsg.Error, e.Message);
                    }
                }

                // Clearing the array makes a second Dispose call skip this whole block.
                devices = null;
            }
            // The runtime API and rre are released only after the devices.
            if (runtimeAPI != null)
                ((QObject)runtimeAPI).Dispose();
            if (rre != null)
                rre.Dispose();
            #endregion

            // The last diagnostics are printed before logging ends, so they can still be written.
            PrintDiagnostics();
            EndLogging();

            // The static Current reference is cleared only while it still points to this engine,
            // so disposing an older instance leaves a newer one in place.
            if (Current == this)
                Current = null;

            // make sure everything that uses the ce is finalized before this line (GC)
            matrixFactory = null;
            runtimeSettings = null;
            stack = null;
            rre = null;
            runtimeAPI = null;
            kernelLoadBalancer = null;
            cpuDevPool = null;
            dynKernelMemoryMgr = null;
        }

        private void PrintDiagnostics()
        {
        }

        /// <summary>
        /// A missing module throws when raiseException is true; otherwise this returns null.
        /// </summary>
        private ModuleInfo FindModule(string name, bool raiseException = true)
        {
            if (!modules.TryGetValue(name, out var module) && raiseException)
            {
                throw new InvalidOperationException(string.Format("A module with name '{0}' could not be found!", name));
            }

            return module;
        }

        public IModule FindModule(IComputationDevice device, string name)
        {
            // The device's position in the devices array is used as its index into moduleData.
            int deviceId = Array.IndexOf(devices, device);
            if (deviceId < 0)
                throw new NotSupportedException("FindModule: The specified device is not registered with the current computation engine!");

            // This overload always throws for an unknown module name.
            return FindModule(name).moduleData[deviceId];
        }

        /// <summary>
        /// Returns null instead of throwing only when raiseException is false, whether the module
        /// or the kernel is missing.
        /// </summary>
        public IComputeKernel FindKernel(IComputationDevice device, string declaring_module, string name, bool raiseException = true)
        {
            ModuleInfo modInfo = FindModule(declaring_module, raiseException);
            if (modInfo == null)
            {
                return null;
            }

            // Here the index comes from DeviceContext.deviceId rather than from a search of the
            // devices array.
            IModule module_data = modInfo.moduleData[device.DeviceContext.deviceId];
            if (module_data == null)
            {
                if (!raiseException)
                    return null;
                throw new InvalidOperationException(string.Format("{0}: no module was loaded for '{1}'!", Name, declaring_module));
            }
            return module_data.FindKernel(name, raiseException);
        }

        /// <summary>
        /// Searches every module without raising and returns the first kernel found, in the order
        /// modules.Keys yields them, or null if there is none.
        /// </summary>
        public IComputeKernel FindKernel(IComputationDevice device, string name)
        {
            // Select is lazy, so FirstOrDefault stops looking up modules once a match is found.
            IEnumerable<IComputeKernel> kernels = modules.Keys.Select(moduleName => FindKernel(device, moduleName, name, false));
            return kernels.FirstOrDefault(kernel => kernel != null);
        }

        /// <summary>
        /// Copies bytes from one device pointer to another. The checks run in this order: host on
        /// either end, then a direct copy by the source (or the same device), then a pull by the
        /// destination, and finally staging through host memory.
        /// </summary>
        public void CopyMemory(IPinnableObject pinnable, IComputationDevice fromDevice, UnifiedPtr fromPtr, IComputationDevice toDevice, UnifiedPtr toPtr, long bytes, IExecutionStream stream)
        {
            // In fast mode the device copy calls get a null stream, so the stream argument is not
            // used here.
            if (inFastMode)
            {
                if (toDevice == ManagedDevice && fromDevice != ManagedDevice)
                    fromDevice.CopyToHost(fromPtr, toPtr, bytes, null);
                else if (fromDevice == ManagedDevice && toDevice != ManagedDevice)
                    toDevice.CopyFromHost(fromPtr, toPtr, bytes, null);
                else if (fromDevice == toDevice || fromDevice.SupportsCopyToDevice(toDevice, CopyDirections.To))
                    fromDevice.CopyToDevice(fromPtr, toDevice, toPtr, bytes, null);
                else if (toDevice.SupportsCopyToDevice(fromDevice, CopyDirections.From))
                    toDevice.CopyFromDevice(fromDevice, fromPtr, toPtr, bytes, null);
                else
                {
                    // The staging path copies from the pinnable's host-side buffer, refreshed
                    // first if it is stale, rather than from fromPtr.
                    var managedPool = DeviceMemoryPool.GetManaged(ManagedDevice);
                    if (pinnable.IsTransferNeeded(managedPool))
                        pinnable.TransferTo(managedPool, null, false);
                    UnifiedPtr managedPtr = pinnable.GetUnifiedPointer(managedPool);
                    toDevice.CopyFromHost(managedPtr, toPtr, bytes, null);
                }
            }
            else
            {
                // The allocator pools show whether either end is in texture memory, which needs an
                // extra device-memory hop.
                MemoryPool fromPool = fromPtr.allocator.Pool;
                MemoryPool toPool = toPtr.allocator.Pool;

                if (fromPool == MemoryPool.TextureMem && (toPool == MemoryPool.Device || toPool == MemoryPool.Managed)
                    && toDevice != fromDevice && !fromDevice.SupportsCopyToDevice(toDevice, toPool, fromPtr, CopyDirections.To))
                {
                    // copy to device-memory first and then from device-memory to host here
                    DeviceMemoryPool devDevPool = GetDeviceMemoryPool(fromDevice, MemoryPool.Device);
                    UnifiedPtr deviceTransitPtr;
                    // The transit copy runs only when the device-memory buffer is missing or
                    // stale; otherwise the existing buffer is reused as it is.
                    if (!pinnable.IsAllocated(devDevPool) || pinnable.IsTransferNeeded(devDevPool))
                    {
                        pinnable.AcquireDeviceResources(devDevPool);
                        deviceTransitPtr = pinnable.GetUnifiedPointer(devDevPool);
                        using (Command cmd = CreateCommand(fromDevice))
                            cmd.CopyDeviceToDevice(fromPtr, fromDevice, deviceTransitPtr, bytes, stream, pinnable);
                    }
                    else
                        deviceTransitPtr = pinnable.GetUnifiedPointer(devDevPool);

                    using (Command cmd = CreateCommand(fromDevice))
                    {
                        // The second leg goes to the host when the target is the managed device,
                        // and to the other device otherwise.
                        if (toDevice == ManagedDevice) // from device to host
                            cmd.CopyDeviceToHost(deviceTransitPtr, toPtr, bytes, stream, pinnable);
                        else // from device to device
                            cmd.CopyDeviceToDevice(deviceTransitPtr, toDevice, toPtr, bytes, stream, pinnable);
                    }
                }
                else if (toPool == MemoryPool.TextureMem && toDevice != fromDevice && !toDevice.SupportsCopyToDevice(fromDevice, fromPool, toPtr, CopyDirections.From))
                {
                    //copy to device-memory first and then from device-memory to texture-memory here
                    DeviceMemoryPool devDevPool = GetDeviceMemoryPool(toDevice, MemoryPool.Device);
                    
                    // Unlike the source-texture case, the staging buffer is always refilled here,
                    // even when it is already allocated.
                    if (!pinnable.IsAllocated(devDevPool))
                        pinnable.AcquireDeviceResources(devDevPool);
                    UnifiedPtr deviceTransitPtr = pinnable.GetUnifiedPointer(devDevPool);

                    using (Command cmd = CreateCommand(toDevice))
                    {
                        if (fromDevice == ManagedDevice) // from host to device
                            cmd.CopyHostToDevice(fromPtr, deviceTransitPtr, bytes, stream, pinnable);
                        else // from device to device
                            cmd.CopyDeviceToDevice(fromDevice, fromPtr, deviceTransitPtr, bytes, stream, pinnable);
                    }
                    // The second command moves data from the staged device buffer into the
                    // texture-backed destination on the same device.
                    using (Command cmd = CreateCommand(toDevice))
                        cmd.CopyDeviceToDevice(deviceTransitPtr, toDevice, toPtr, bytes, stream, pinnable);
                }
                else if (toDevice == ManagedDevice && fromDevice != ManagedDevice)
                {
                    // With a caller stream, or with concurrent execution off, the copy is only
                    // queued. Otherwise the source buffer is pinned and the call blocks until the
                    // copy completes.
                    if ((stream != null || !runtimeSettings.EnableConcurrentKernelExecution))
                    {
                        using (Command cmd = CreateCommand(fromDevice))
                            cmd.CopyDeviceToHost(fromPtr, toPtr, bytes, stream, pinnable);
                    }
                    else
                    {
                        using (Command cmd = CreateCommand(fromDevice, Pin.Get(pinnable, fromPtr.allocator.DeviceMemoryPool, false)))
                        {
                            cmd.CopyDeviceToHost(fromPtr, toPtr, bytes, null, pinnable);
                            cmd.WaitForCommandCompletion(null);
                        }
                    }
                }
                else if (fromDevice == ManagedDevice && toDevice != ManagedDevice)
                {
                    // When the caller's stream belongs to another device, the command's own stream
                    // first waits on the caller's stream. After the copy, the caller's stream
                    // waits on the command's stream, which keeps the order across devices.
                    if (stream != null)
                        using (Command cmd = CreateCommand(toDevice))
                            if (stream.Unit.Device != toDevice)
                            {
                                var str = cmd.GetExecutionStream();
                                str.SynchronizeToStream(stream);
                                cmd.CopyHostToDevice(fromPtr, toPtr, bytes, str, pinnable);
                                stream.SynchronizeToStream(str);
                            }
                            else
                                cmd.CopyHostToDevice(fromPtr, toPtr, bytes, stream, pinnable);
                    else if ((stream != null || !runtimeSettings.EnableConcurrentKernelExecution))
                        using (Command cmd = CreateCommand(toDevice))
                            cmd.CopyHostToDevice(fromPtr, toPtr, bytes, null, pinnable);
                    else
                        using (Command cmd = CreateCommand(toDevice))
                        {
                            // In concurrent mode with no stream, the copy runs on the command's
                            // own stream and is awaited before returning.
                            cmd.CopyHostToDevice(fromPtr, toPtr, bytes, cmd.GetExecutionStream(), pinnable);
                            cmd.WaitForCommandCompletion(null);
                        }
                }
                else if (fromDevice == toDevice || fromDevice.SupportsCopyToDevice(toDevice, CopyDirections.To))
                {
                    // The same cross-device stream bridging as the host-to-device path, issued on
                    // the source device.
                    using (Command cmd = CreateCommand(fromDevice))
                        if (stream != null && stream.Unit.Device != fromDevice)
                        {
                            var str = cmd.GetExecutionStream();
                            str.SynchronizeToStream(stream);
                            cmd.CopyDeviceToDevice(fromPtr, toDevice, toPtr, bytes, str, pinnable);
                            stream.SynchronizeToStream(str);
                        }
                        else
                            cmd.CopyDeviceToDevice(fromPtr, toDevice, toPtr, bytes, stream, pinnable);
                }
                else if (toDevice.SupportsCopyToDevice(fromDevice, CopyDirections.From))
                {
                    // The destination device pulls the data, bridging streams when the caller's
                    // stream belongs to a different device.
                    using (Command cmd = CreateCommand(toDevice))
                        if (stream != null && stream.Unit.Device != toDevice)
                        {
                            var str = cmd.GetExecutionStream();
                            str.SynchronizeToStream(stream);
                            cmd.CopyDeviceToDevice(fromDevice, fromPtr, toPtr, bytes, str, pinnable);
                            stream.SynchronizeToStream(str);
                        }
                        else
                            cmd.CopyDeviceToDevice(fromDevice, fromPtr, toPtr, bytes, stream, pinnable);
                }
                else
                {
                    // copying from device to device is NOT supported, so we copy via the CPU first (we assume that the CPU always supports peer-to-peer copies)

                    DeviceMemoryPool managedPool = cpuDevPool;
                    UnifiedPtr managedPtr;
                    // The first leg into the CPU pool is skipped when the pinnable already holds a
                    // current copy there.
                    if (!pinnable.IsAllocated(managedPool) || pinnable.IsTransferNeeded(managedPool))
                    {
                        pinnable.AcquireDeviceResources(managedPool);
                        managedPtr = pinnable.GetUnifiedPointer(managedPool);
                        using (Command cmd = CreateCommand(fromDevice))
                            cmd.CopyDeviceToDevice(fromPtr, cpuDevPool.PrimaryDevice, managedPtr, bytes, stream, pinnable);
                    }
                    else
                        managedPtr = pinnable.GetUnifiedPointer(managedPool);

                    // The second leg pushes from the CPU pool's primary device to the destination.
                    using (Command cmd = CreateCommand(toDevice))
                        if (stream != null && stream.Unit.Device != toDevice)
                        {
                            var str = cmd.GetExecutionStream();
                            str.SynchronizeToStream(stream);
                            cmd.CopyDeviceToDevice(cpuDevPool.PrimaryDevice, managedPtr, toPtr, bytes, str, pinnable);
                            stream.SynchronizeToStream(str);
                        }
                        else
                            cmd.CopyDeviceToDevice(cpuDevPool.PrimaryDevice, managedPtr, toPtr, bytes, stream, pinnable);

                }
            }
        }

        /// <summary>
        /// Copies several device buffers into one host buffer with the given alignment, using the
        /// same blocking rules as the single device-to-host copy.
        /// </summary>
        internal void MultiCopyDeviceToHost(IComputationDevice device, UnifiedPtr[] srcPtrs, UnifiedPtr dstPtr, long[] bytes, int alignment, IExecutionStream stream)
        {
            if (inFastMode)
            {
                device.MultiCopyToHost(srcPtrs, dstPtr, bytes, alignment, stream);
            }
            else if (stream != null || !runtimeSettings.EnableConcurrentKernelExecution)
            {
                using (Command cmd = CreateCommand(device))
                    cmd.MultiCopyDeviceToHost(srcPtrs, dstPtr, bytes, alignment, stream);
            }
            else
            {
                using (Command cmd = CreateCommand(device))
                {
                    cmd.MultiCopyDeviceToHost(srcPtrs, dstPtr, bytes, alignment, null);
                    cmd.WaitForCommandCompletion(null);
                }
            }
        }

        /// <summary>
        /// Scatters one host buffer into several device buffers. Unlike the gather, the non-fast
        /// path never blocks and only bridges foreign streams.
        /// </summary>
        internal void MultiCopyDeviceFromHost(IComputationDevice device, UnifiedPtr srcPtr, UnifiedPtr[] dstPtrs, long[] bytes, int alignment, IExecutionStream stream)
        {
            if (inFastMode)
            {
                device.MultiCopyFromHost(srcPtr, dstPtrs, bytes, alignment, stream);
            }
            else
            {
                using (Command cmd = CreateCommand(device))
                    if (stream != null && stream.Unit.Device != device)
                    {
                        var str = cmd.GetExecutionStream();
                        str.SynchronizeToStream(stream);
                        cmd.MultiCopyHostToDevice(srcPtr, dstPtrs, bytes, alignment, str);
                        stream.SynchronizeToStream(str);
                    }
                    else
                        cmd.MultiCopyHostToDevice(srcPtr, dstPtrs, bytes, alignment, stream);
            }
        }

        /// <summary>
        /// Returns null when the device has no manager for the requested pool.
        /// </summary>
        public DeviceMemoryPool GetDeviceMemoryPool(IComputationDevice device, MemoryPool pool)
        {
            TryGetDeviceMemoryPool(device, pool, out DeviceMemoryPool devMemPool);
            return devMemPool;
        }

        public bool TryGetDeviceMemoryPool(IComputationDevice device, MemoryPool pool, out DeviceMemoryPool devMemPool)
        {
            // MemoryPool.All is answered with the shared All pool, without looking at the device.
            if (pool == MemoryPool.All)
            {
                devMemPool = DeviceMemoryPool.All;
                return true;
            }

            // The first memory manager whose pool matches wins.
            foreach (var memMgr in device.GetMemoryManagers())
            {
                if (memMgr.Pool == pool)
                {
                    devMemPool = memMgr.DeviceMemoryPool;
                    return true;
                }
            }
            devMemPool = null;
            return false;
        }

        /// <summary>
        /// Returns a ProfiledCommand whenever a profiler is attached, so copy and kernel commands
        /// are timed without any change at the call sites.
        /// </summary>
        public Command CreateCommand(IComputationDevice device)
        {
            return profiler == null ? new Command(this, device) : (Command)new ProfiledCommand(profiler, this, device);
        }

        public Command CreateCommand(IComputationDevice device, params Pin[] pins)
        {
            return profiler == null ? new Command(this, device, pins) : (Command)new ProfiledCommand(profiler, this, device, pins);
        }

        /// <summary>
        /// With no arguments this returns a default shape from a 1024-thread budget. With one
        /// argument it fits the requested dims under that budget. With two, the budget and limits
        /// come from the kernel's selected target. Any other count throws.
        /// </summary>
        [FunctionAttribute(maxArguments = 3)]
        public QValue max_block_size(params QValue[] args)
        {
            int maximumThreadsPerBlock = 1024;
            int expectedSquaredDimSize = Math2.NextPow2((int)System.Math.Sqrt(maximumThreadsPerBlock));
            // x times y equals the 1024 budget as long as the square dimension is a power of two
            // no larger than 1024.
            int expectedCubedDimSize = maximumThreadsPerBlock / expectedSquaredDimSize;

            switch (args.Length)
            {
                case 0:
                    return vec3(expectedSquaredDimSize, expectedCubedDimSize, 1);
                case 1:
                    // Here args[0] is the requested dims, each capped at 65535.
                    return max_block_size_helper(maximumThreadsPerBlock, args[0], new[] { 65535, 65535, 65535 });
                case 2:
                    QValue requestedDims = args[1];
                    if (args[0].type != QValue.Types.QVT_LAMBDAEXPRESSION)
                        throw new InvalidOperationException("max_block_size: kernel function expected!");
                    QLambdaExpression lambda = (QLambdaExpression)args[0].value;
                    // The helper always throws, so the lines below run only when a kernel and unit
                    // were found.
                    if (!kernelLoadBalancer.GetKernelByPlatform(lambda.functionDescriptor, PlatformTargets.Default, out var kernel, out var unit))
                        ThrowTargetImplementationError(lambda);
                    // Half the kernel's limit, rounded up, is used before rounding down to a power
                    // of two. For example, a limit of 1024 gives 512 before PrevPow2.
                    maximumThreadsPerBlock = (kernel.GetMaxThreadsPerBlock(unit) + 1) / 2;
                    maximumThreadsPerBlock = Math2.PrevPow2(maximumThreadsPerBlock);
                    return max_block_size_helper(maximumThreadsPerBlock, requestedDims, unit.CalculateMaxBlockSize(lambda.functionDescriptor.ndims));
            }

            throw new InvalidOperationException();
        }

        private void ThrowTargetImplementationError(QLambdaExpression lambda)
        {
            throw new InvalidOperationException(String.Format("max_block_size: could not determine a suitable target implementation for kernel '{0}' in module '{1}'!", lambda.functionDescriptor.name, lambda.functionDescriptor.declaring_module));
        }
        /// <summary>
        /// Shrinks the requested dims until they fit the thread budget. For example, (64, 64, 1)
        /// with a budget of 1024 keeps y=64 and z=1, since 64 already fits, and sets x to
        /// 1024/64=16, giving (16, 64, 1).
        /// </summary>
        private QValue max_block_size_helper(int maxThreadsPerBlock, QValue requestedDims, int[] maxBlockDim)
        {
            // Missing dims default to 1.
            int[] dims = ParseDims(requestedDims, new[] { 1, 1, 1 });

            // make sure we obey our max threads per block
            if (dims[0] * dims[1] * dims[2] <= maxThreadsPerBlock)
                return vec3(dims[0], dims[1], dims[2]);

            // A single-thread budget short-circuits to (1, 1, 1).
            if (maxThreadsPerBlock == 1)
                return vec3(1, 1, 1);

            // make sure, dimensions are in allowed ranges (x dim factorization has priority here)
            for (int i = 0; i <= 2; i++)
                while (dims[i] > maxBlockDim[i])
                    dims[i] /= Math2.smallest_divisor(dims[i]);

            // make sure, that the block dims are divisors of the grid dims
            while (dims[1] * dims[2] > maxThreadsPerBlock && dims[1] > 1) // just to make sure we don't divide by 1
                dims[1] /= Math2.smallest_divisor(dims[1]);
            // z is reduced only after y is down to 1 or y times z already fits.
            while (dims[1] * dims[2] > maxThreadsPerBlock && dims[2] > 1) // just to make sure we don't divide by 1
                dims[2] /= Math2.smallest_divisor(dims[2]);
            // x takes whatever the budget leaves after y and z, by integer division, replacing the
            // value from the range loop.
            dims[0] = maxThreadsPerBlock / (dims[1] * dims[2]);

            return vec3(dims[0], dims[1], dims[2]);
        }

        /// <summary>
        /// Like the two-argument form of max_block_size, but it uses the kernel's full thread limit
        /// plus one, rounded down to a power of two, and lets BlockDimensioning pick the shape from
        /// the kernel's dimensionality and its shared-memory flag.
        /// </summary>
        [FunctionAttribute(maxArguments = 2)]
        public QValue opt_block_size(params QValue[] args)
        {
            QValue requestedDims = args[1];
            if (args[0].type != QValue.Types.QVT_LAMBDAEXPRESSION)
                throw new InvalidOperationException("opt_block_size: kernel function expected!");
            QLambdaExpression lambda = (QLambdaExpression)args[0].value;
            if (!kernelLoadBalancer.GetKernelByPlatform(lambda.functionDescriptor, PlatformTargets.Default, out var kernel, out var unit))
                ThrowTargetImplementationError(lambda);
            int maximumThreadsPerBlock = (kernel.GetMaxThreadsPerBlock(unit) + 1);
            maximumThreadsPerBlock = Math2.PrevPow2(maximumThreadsPerBlock);
            int ndims = lambda.functionDescriptor.ndims;
            // The shared-memory flag is passed on so the block shape calculation can take it into
            // account.
            bool isSharedMemoryKernel = lambda.functionDescriptor.flags.HasFlag(FunctionFlags.UseSharedMemory);

            int[] requestedParsedDims = ParseDims(args[1], new[] { 1, 1, 1 });
            BlockDimensioning.CalculateBlockShape(unit, maximumThreadsPerBlock, isSharedMemoryKernel, ndims, requestedParsedDims[0], requestedParsedDims[1], requestedParsedDims[2], out int x, out int y, out int z);

            return vec(x, y, z);
        }

        /// <summary>
        /// Returns the prime factors of val in ascending order, with repeats. For example, 360
        /// gives 2, 2, 2, 3, 3, 5, and 14 gives 2, 7. Values of 0 and 1 give an empty list.
        /// </summary>
        internal  static List<int> Factors(int val)
        {
            List<int> factors = new List<int>();

            // The bound comes from the original value; the loop also stops early once val has been
            // divided down to 1.
            var max = (int)System.Math.Ceiling(System.Math.Sqrt(val));
            for (int i = 2; i <= max && val > 1; i++)
                while (val % i == 0)
                {
                    factors.Add(i);
                    val /= i;
                }
            // Whatever remains above 1 after trial division is a prime larger than every divisor
            // tried, such as the 7 left over from 14.
            if (val > 1) factors.Add(val);

            return factors;
        }

    }

}
