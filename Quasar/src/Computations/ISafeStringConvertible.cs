using System.Text;
using System.Collections.Generic;
using System.Reflection;

namespace Quasar.Computations
{
    /// <summary>
    /// Nested values are printed through the same printedObjects set, so an object reached twice is
    /// detected instead of recursing forever. At the top level, leave the set null.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public interface ISafeStringConvertible
    {
        /// <summary>
        /// Prints underlying value to a provided string builder.
        /// </summary>
        /// <param name="sb">String builder.</param>
        /// <param name="characterLimit">Character limit.</param>
        /// <param name="nicelyOrganized">If set to <c>true</c> the content is organized in such a way that resembles that of MATLAB.</param>
        /// <param name="copyToSystemMem">If set to <c>true</c> the GPU-stored variables are copied to system memory before printing.</param>
        /// <param name="printedObjects">An instance of HashSet{ISafeStringConvertible} which stores all so-far printed objects. This enables cycles detection.</param>
        void PrintToStringBuilder(StringBuilder sb, int characterLimit = 1024, bool nicelyOrganized = true, bool copyToSystemMem = true, HashSet<ISafeStringConvertible> printedObjects = null);
    }
}
