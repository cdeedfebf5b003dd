/*
 * Treats two pinnable objects as equal when their GetOid values match, and hashes each one by that
 * oid.
 */
using System.Collections.Generic;

namespace Quasar.HyperionEngine.DataFlow
{
    using Quasar.Computations;

    public class PinnableComparer
        : EqualityComparer<IPinnable>
    {
        public PinnableComparer()
        {
        }

        public override bool Equals(IPinnable x, IPinnable y)
        {
            return x.GetOid() == y.GetOid();
        }

        public override int GetHashCode(IPinnable obj)
        {
            return obj.GetOid();
        }
    }
}
