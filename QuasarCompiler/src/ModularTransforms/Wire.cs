namespace Quasar.Compiler.ModularTransforms
{
    /// <summary>
    /// Links two bus instances of different components (start/end) with a direct connection.
    /// </summary>
    public class Wire
    {
        public readonly BusInstance start;
        public readonly BusInstance end;

        /// <summary>
        /// Values flow from start, an output of the producing component, to end, an input of the
        /// consumer.
        /// </summary>
        public Wire(BusInstance start, BusInstance end)
        {
            this.start = start;
            this.end = end;
        }

        public override string ToString()
        {
            return string.Format("{0}.{1} -> {2}.{3}", start.component.name, start.name, end.component.name, end.name);
        }

    }
}
