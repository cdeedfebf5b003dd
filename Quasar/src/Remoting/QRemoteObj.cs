using System;
using System.Runtime.Remoting;
using System.Threading;
using Quasar.Computations;

namespace Quasar.Remoting
{
    /// <summary>
    /// Reference to a value that lives in another session (a remote server, a debugger thread).
    /// The value stays where it is; the reference travels by remoting (MarshalByRefObject), and
    /// the value is read back on its own session through IRemoteSessionContext.PerformAction.
    /// Scalars, complex scalars and strings are copied instead of wrapped.
    /// </summary>
    public class QRemoteObj : MarshalByRefObject, IRefCountable
    {
        private QValue value;
        private readonly IRemoteSessionContext context;
        private readonly string typeName;
        private int refCount = 1;

        protected QRemoteObj(QValue value, IRemoteSessionContext context)
        {
            this.value = value;
            this.context = context;
            this.typeName = value.TypeName;
            value.Retain();
        }

        /// <summary>
        /// Wraps a value of the session 'context' for use in another session. Values that can
        /// be copied are returned unchanged; a value that is already a remote reference is not
        /// wrapped twice.
        /// </summary>
        public static QValue WrapAsRemoteObj(QValue value, IRemoteSessionContext context)
        {
            switch (value.type)
            {
                case QValue.Types.QVT_VOID:
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_COMPLEXSCALAR:
                case QValue.Types.QVT_STRING:
                case QValue.Types.QVT_REMOTEOBJ:
                    return value;
                default:
                    return new QValue(QValue.Types.QVT_REMOTEOBJ, new QRemoteObj(value, context));
            }
        }

        /// <summary>
        /// Inverse of WrapAsRemoteObj: a reference to a value of this process gives back the
        /// value itself; a reference to a value of another process is kept as a remote value,
        /// read on demand through a QRemoteObjProxy.
        /// </summary>
        public static QValue UnwrapRemoteObj(QValue value)
        {
            if (value.type != QValue.Types.QVT_REMOTEOBJ)
                return value;
            var remoteObj = value.value as QRemoteObj;
            if (remoteObj == null)
                return value;
            if (!RemotingServices.IsTransparentProxy(remoteObj))
                return remoteObj.value;
            return new QValue(QValue.Types.QVT_REMOTEOBJ, new QRemoteObjProxy(remoteObj));
        }

        /// <summary>
        /// Name of the type of the referenced value.
        /// </summary>
        public string GetTypeName()
        {
            return typeName;
        }

        /// <summary>
        /// Reads the referenced value on its own session.
        /// </summary>
        public QValue Evaluate()
        {
            return (QValue)context.PerformAction(() => value);
        }

        public void Addref()
        {
            Interlocked.Increment(ref refCount);
        }

        /// <summary>
        /// Dropping the last reference releases the referenced value on its own session.
        /// </summary>
        public void Release()
        {
            if (Interlocked.Decrement(ref refCount) == 0)
            {
                context.PerformAction(() => { value.Dispose(); return null; });
                value = QValue.Empty;
            }
        }

        public override object InitializeLifetimeService()
        {
            // The reference lives as long as its holders keep it (reference counted), not for a
            // lease period.
            return null;
        }

        public static implicit operator QValue(QRemoteObj obj)
        {
            return new QValue(QValue.Types.QVT_REMOTEOBJ, obj);
        }
    }
}
