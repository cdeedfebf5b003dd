namespace Quasar.HyperionEngine
{
    /// <summary>
    /// Answer of a memory manager to the question whether an allocation would succeed.
    /// </summary>
    public enum CanAllocateResults
    {
        /// <summary>Enough free memory: the allocation will succeed.</summary>
        Guaranteed,
        /// <summary>The allocation succeeds once memory held by queued work has been released.</summary>
        Likely,
        /// <summary>The allocation cannot succeed.</summary>
        Fail,
        /// <summary>Enough memory exists in total, but it cannot be gathered into one block.</summary>
        CannotGatherEnoughMem,
    }
}
