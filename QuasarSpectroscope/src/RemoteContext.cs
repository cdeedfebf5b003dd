/*
 * Lets remote debugger clients read and write the variables of another context. Values leaving
 * through the indexer or TryGetValue are wrapped for the remote session. Values arriving through
 * the indexer or Add are unwrapped first, so the inner context holds only unwrapped values. All
 * other members read straight through to the inner context, and UnderlyingContext exposes that
 * context for callers who need unwrapped access.
 */
using System;
using Quasar.Computations;
using Quasar.Compiler;
using Quasar.Remoting;

namespace Quasar.Spectroscope
{
    internal class RemoteContext : MarshalByRefObject, IContext
    {
        private readonly IContext ctx;
        /// <summary>
        /// Passed to every wrap call, so each value handed out is tied to the session this context
        /// was created for.
        /// </summary>
        private readonly IRemoteSessionContext remoteSession;

        public RemoteContext(IContext ctx, IRemoteSessionContext remoteSession)
        {
            this.ctx = ctx;
            this.remoteSession = remoteSession;
        }

        public QValue this[string varName]
        {
            get
            {
                return QRemoteObj.WrapAsRemoteObj(ctx[varName], remoteSession);
            }
            set
            {
                ctx[varName] = QRemoteObj.UnwrapRemoteObj(value);
            }
        }

        public int Ip
        {
            get
            {
                return ctx.Ip;
            }
        }

        public FunctionDescriptor Descriptor
        {
            get
            {
                return ctx.Descriptor;
            }
        }

        public LineNumberRange LineNumber
        {
            get
            {
                return ctx.LineNumber;
            }
        }

        public bool IsGlobalContext
        {
            get
            {
                return ctx.IsGlobalContext;
            }
        }

        public string SourceFileName
        {
            get
            {
                return ctx.SourceFileName;
            }
        }

        public int Count
        {
            get
            {
                return ctx.Count;
            }
        }

        public string[] Keys
        {
            get
            {
                return ctx.Keys;
            }
        }

        public IContext UnderlyingContext
        {
            get
            {
                return ctx;
            }
        }

        public void Add(string name, QValue value)
        {
            ctx.Add(name, QRemoteObj.UnwrapRemoteObj(value));
        }

        public bool TryGetValue(string varName, out QValue value)
        {
            if (ctx.TryGetValue(varName, out value))
            {
                // A hit is rewrapped before returning, just as the indexer getter does, so both
                // read paths give remote callers the same kind of value.
                value = QRemoteObj.WrapAsRemoteObj(value, remoteSession);
                return true;
            }

            // On a miss the out value is reset to default, so whatever the inner lookup wrote is
            // never returned unwrapped.
            value = default(QValue);
            return false;
        }
    }
}
