/*
 * Holds a T without keeping it alive for the garbage collector. Implicit conversions let a T be
 * assigned in and read back out, and reading yields null once the target is collected.
 */
using System;

namespace Quasar.Redshift.GUI
{
    public class WeakRef<T> where T : class
    {
        readonly WeakReference weakRef;

        public WeakRef(T t)
        {
            this.weakRef = new WeakReference(t);
        }

        public T Value
        {
            get
            {
                return this.weakRef.IsAlive ? (T)this.weakRef.Target : null;
            }
        }

        /// <summary>
        /// A null wrapper converts to null.
        /// </summary>
        public static implicit operator T(WeakRef<T> r)
        {
            return r == null ? null : r.Value;
        }

        public static implicit operator WeakRef<T>(T r)
        {
            return new WeakRef<T>(r);
        }

        /// <summary>
        /// True only while the target is alive and is the same object as b, or when both sides are
        /// null.
        /// </summary>
        public static bool operator ==(WeakRef<T> a, T b)
        {
            if ((object)a == null)
                return (object)b == null;
            return a.weakRef.IsAlive && a.weakRef.Target == b;
        }

        public static bool operator !=(WeakRef<T> a, T b)
        {
            if ((object)a == null)
                return (object)b != null;
            return !a.weakRef.IsAlive || !(a.weakRef.Target == b);
        }

        public override bool Equals (object obj)
        {
            var wr = obj as WeakRef<T>;
            // Equality and the hash code go through the wrapped WeakReference instances, not
            // through the targets.
            return wr != null && this.weakRef.Equals(wr.weakRef);
        }

        public override int GetHashCode ()
        {
            return this.weakRef.GetHashCode ();
        }
    }
}
