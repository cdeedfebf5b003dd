using System;
using Quasar.Computations;

namespace Quasar.Remoting
{
    /// <summary>
    /// Local stand-in for a QRemoteObj of another process: the evaluation stack reads the
    /// remote value (Evaluate) when the value is used. Disposing drops the remote reference.
    /// </summary>
    public class QRemoteObjProxy : IRefCountable, IDisposable
    {
        private QRemoteObj remoteObj;
        private int refCount = 1;

        public QRemoteObjProxy(QRemoteObj remoteObj)
        {
            this.remoteObj = remoteObj;
        }

        /// <summary>
        /// The remote reference.
        /// </summary>
        public QRemoteObj UnderlyingObject
        {
            get { return remoteObj; }
        }

        /// <summary>
        /// Reads the remote value.
        /// </summary>
        public QValue Evaluate()
        {
            if (remoteObj == null)
                throw new ObjectDisposedException("QRemoteObjProxy");
            return remoteObj.Evaluate();
        }

        public void Addref()
        {
            System.Threading.Interlocked.Increment(ref refCount);
        }

        public void Release()
        {
            if (System.Threading.Interlocked.Decrement(ref refCount) == 0)
                Dispose();
        }

        public void Dispose()
        {
            if (remoteObj != null)
            {
                remoteObj.Release();
                remoteObj = null;
            }
        }

        public static implicit operator QValue(QRemoteObjProxy obj)
        {
            return new QValue(QValue.Types.QVT_REMOTEOBJ, obj);
        }
    }
}
