/*
 * Resolves a method once from a type and a signature. It then calls that method on any target
 * through the current host, folding the output arguments into a single value.
 */
namespace Quasar
{
    using Computations;

    public class QMethod
    {
        private readonly MethodRef methodRef;

        public QMethod(QValue type, string signature)
        {
            // The lookup happens once at construction, so every Apply reuses the same MethodRef.
            methodRef = QuasarHost.Current.LookupMethod(type, signature);
        }

        public QValue Apply(QValue target, params QValue[] args)
        {
            QValue[] outArgs;
            QuasarHost host = QuasarHost.Current;
            host.MethodCall(methodRef, target, args, out outArgs);
            // No outputs give Empty and one output is returned as it is. With three outputs, all
            // three are pushed, combined into a cell matrix and popped back as the single result.
            switch(outArgs.Length)
            {
                case 0:
                    return QValue.Empty;
                case 1:
                    return outArgs[0];
                default:
                    // constructing dimensional output matrix
                    host.ComputationEngine.EvaluationStack.Push(outArgs);
                    host.ComputationEngine.ConstructCellMatrix(outArgs.Length);
                    return host.ComputationEngine.EvaluationStack.Pop();
            }
        }

    }

}
