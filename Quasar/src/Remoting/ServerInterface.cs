using System;

using Quasar.Computations;
using Quasar.Computations.CUDA;
using Quasar.Compiler;

namespace Quasar.Remoting
{
    /// <summary>
    /// Explicit values fix each mode's number regardless of member order.
    /// </summary>
    public enum ServerIncomingConnectionFilterModes
    {
        AcceptAll = 0,
        AcceptLocalOnly = 1,
        DenyAll = 2,
    }

    public delegate Computations.QValue[] RemoteCallbackDelegate(int deviceId,
        string functionName, QValue[] argsIn);

    /// <summary>
    /// Matches IServer.RemoteCall parameter for parameter, so that method can be bound to this
    /// delegate and invoked asynchronously.
    /// </summary>
    public delegate Computations.QValue[] RemoteCallAsyncDelegate(IProgramData program, int deviceId,
        string functionName, int argsOut, IteratorValue itValue, Computations.QValue[] argsIn);

    public delegate object ActionDelegate();

    /// <summary>
    /// Serializable, so remoting can copy the struct by value.
    /// </summary>
    [Serializable]
    public struct DeviceLoadInfo
    {
        public int deviceId;
        
        /// <summary>
        /// Indicates whether the device has been opened and is up and running.
        ///  When the remoting server is up and running, this field should always equal to 'true'
        /// </summary>
        public bool upAndRunning;

        /// <summary>
        /// Indicates whether the device is available for remote use. If set to false,
        ///  all remote calls will fall back to local mode even if the device is up and running.
        /// </summary>
        public bool available;

        /// <summary>
        /// Indicates the number of threads that interact with the device (queue work, transfer data, etc.).
        /// </summary>
        public int threadCount;

        /// <summary>
        /// Indicates the number of users that interact with the device (queue work, transfer data, query status, etc.).
        /// </summary>
        public int userCount;
    }

    public interface IRemoteSessionContext
    {
        object PerformAction(ActionDelegate action);
        /// <summary>
        /// Mirrors IServer.CreateRemoteCallable with the roles swapped: this one takes the server,
        /// the server's method takes the session context.
        /// </summary>
        Delegate CreateRemoteCallable(Delegate @delegate, IServer server);
    }

    public interface IServer
    {
        /// <summary>
        /// Gets machine info of a remote server, must be called before authorization
        /// </summary>
        MachineInfo GetMachineInfo();

        /// <summary>
        /// Authenticates remotely current user
        /// </summary>
        IAuthenticationInfo AuthenticateUser(string userName,
            string machineName, string domainName, string token, string sourceIP);

        /// <summary>
        /// Each inner array holds one module's bytes. Both overloads return the IProgramData handle
        /// that RemoteCall, LocalCall and Dispose take.
        /// </summary>
        IProgramData TransmitProgramData(IAuthenticationInfo authInfo, byte[][] qbinModules);
        IProgramData TransmitProgramData(IAuthenticationInfo authInfo, CompiledProgram[] programs);

        /// <summary>
        /// Calls a remote program
        /// </summary>
        Quasar.Computations.QValue[] RemoteCall(IProgramData program,
            int deviceId, string functionName, int argsOut,
            IteratorValue itValue, Quasar.Computations.QValue[] argsIn);

        /// <summary>
        /// Used to enforce by-value variable passing semantics
        /// </summary>
        Quasar.Computations.QValue[] LocalCall(IProgramData program,
            int deviceId, string functionName, int argsOut,
            IteratorValue itValue, Quasar.Computations.QValue[] argsIn);

        /// <summary>
        /// Creates a callback on remote server so server can pass its external calls
        /// to the client.
        /// </summary>
        Delegate CreateRemoteCallable(Delegate @delegate, IRemoteSessionContext remoteSessionContext);

        /// <summary>
        /// Takes a handle returned by TransmitProgramData.
        /// </summary>
        void Dispose(IProgramData program);
        /// <summary>
        /// One DeviceLoadInfo per device.
        /// </summary>
        DeviceLoadInfo[] QueryDeviceLoad();

        void EnableDevice(int deviceId, bool status);
        
        event RemoteCallbackDelegate RemoteCallback;
    }

    /// <summary>
    /// A stream form writes into an existing stream; a byte-array form returns a self-contained
    /// buffer.
    /// </summary>
    public interface ITransferable
    {
        void SerializeToStream(System.IO.Stream stream);
        byte[] SerializeToByteArray();
    }
}
