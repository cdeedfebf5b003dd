using System;

namespace Quasar.Remoting
{
    /// <summary>
    /// Handle of the programs a client transmitted to a server (IServer.TransmitProgramData);
    /// it is passed back with every call and disposed (IServer.Dispose) when the session ends.
    /// </summary>
    public interface IProgramData : IDisposable
    {
    }
}
