/*
 * Disposable handle on a pinned IRefCountable Target, giving pointers by PointerTypes and locking
 * by read/write mode.
 */
using System;
using System.Reflection;

namespace Quasar.Computations
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public interface IPin : IDisposable
    {
		IntPtr GetPointer(PointerTypes pointerType);

        IRefCountable Target { get; }
		void Lock(ReadWriteModes readWriteMode);
		bool Unlock(ReadWriteModes readWriteMode);
    }
}
