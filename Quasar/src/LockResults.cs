namespace Quasar
{
    /// <summary>
    /// Result of IQuasarHost.Lock. LOCKRESULT_OK is 0, and pData is usable only for that result.
    /// </summary>
    public enum LockResults
    {
        /// <summary>
        /// The lock request succeeded
        /// </summary>
        LOCKRESULT_OK,

        /// <summary>
        /// Resource is in-use, but requested resource state is not fine with current resource allocations
        /// </summary>
        LOCKRESULT_RES_NOT_AVAILABLE,

        /// <summary>
        /// Out of memory
        /// </summary>
        LOCKRESULT_OUT_OF_MEM,

        /// <summary>
        /// Locking cannot be achieved because it conflicts with an existing lock from another thread.
        /// </summary>
        LOCKRESULT_INUSE,

        /// <summary>
        /// Invalid lock mode or target.
        /// </summary>
        LOCKRESULT_INVALID
    }
}
