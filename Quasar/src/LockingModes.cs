/*
 * Lock access flags; LOCK_READWRITE is LOCK_READ | LOCK_WRITE.
 */
using System;

namespace Quasar
{
    [Flags]
    public enum LockingModes
    {
        LOCK_READ = 1,
        LOCK_WRITE = 2,
        LOCK_READWRITE = 3
    }

}
