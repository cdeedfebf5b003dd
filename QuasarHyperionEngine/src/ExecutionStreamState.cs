namespace Quasar.HyperionEngine
{
    /// <summary>
    /// Snapshot of an execution stream (<see cref="IExecutionStream.GetState"/>).
    /// </summary>
    public struct ExecutionStreamState
    {
        /// <summary>
        /// Number of operations queued on the stream and not yet completed.
        /// </summary>
        public int Load;
    }
}
