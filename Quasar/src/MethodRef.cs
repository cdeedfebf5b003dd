using System;
using Quasar.Computations;

namespace Quasar
{
    /// <summary>
    /// Reference to a method of a Quasar type, as found by IQuasarHost.LookupMethod: the method
    /// name and its number of arguments (the object itself counts as the first argument).
    /// </summary>
    public class MethodRef
    {
        public readonly QFunctionKey key;

        public MethodRef(QFunctionKey key)
        {
            this.key = key;
        }

        public override string ToString()
        {
            return key.ToString();
        }
    }
}
