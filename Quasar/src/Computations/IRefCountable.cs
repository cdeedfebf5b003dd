/*
 * Minimal reference-counting contract, also the target type of pinning.
 */
using System.Reflection;

namespace Quasar.Computations
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public interface IRefCountable
    {
        void Addref();
        void Release();
    }
}
