using Quasar.Remoting;
using Quasar.Compiler;
using Quasar.Interpreter;

namespace Quasar.Computations
{
    /// <summary>
    /// Interface for evaluation stacks. 
    /// </summary>
    /// <remarks>
    /// They are used for stack-based virtual machines which QCRuntime parser generates.
    /// </remarks>
    public interface IEvaluationStack
    {
        /// <summary>
        /// Pops QValue from evaluation stack.
        /// </summary>
        QValue PopValue();

        /// <summary>
        /// Pushes a QValue onto evaluation stack.
        /// </summary>
        /// <param name="value">Input QValue.</param>
        void PushValue(QValue value);

        /// <summary>
        /// Pop&lt;T&gt; returns the top entry as T, while Pop and PopValue return it as a QValue.
        /// </summary>
        QValue Pop();
        T Pop<T>();
        /// <summary>
        /// The object[] overloads are obsolete; use the QValue[] counterparts PopValue(int) and
        /// Push(QValue[]).
        /// </summary>
        [System.Obsolete]
        object[] Pop(int count);
        QValue[] PopValue(int count);
        void Push(QValue value);
        void Push(double value);
        void Push(string value);
        void Push(QRemoteObj remoteObj);
        [System.Obsolete]
        void Push(object[] value);
        void Push(QValue[] value);
        void PushRef(QValue value);
        void PushRef(QValue[] value);
        void Clear();
        /// <summary>
        /// Match each PushContext with exactly one PopContext or PopContextIgnoreReturn. The latter
        /// discards the return value.
        /// </summary>
        void PushContext();
        void PopContext();
        void PopContextIgnoreReturn();

        QValue Evaluate(QValue value);

        int Count { get; }
		void Process(OperatorTypes op);
        void FunctionCall(string function_name, int num_args);
        void ArrayGetAt(QValue x, int num_indices, BoundaryAccessMode boundsMode);
        void ArraySetAt(QValue x, int num_indices, BoundaryAccessMode boundsMode);

        InterpreterAux Aux { get; }
        /// <summary>
        /// Controls whether a lookup of a variable that does not exist throws an exception.
        /// </summary>
        bool GenerateExceptionWhenVariableNotExists { get; set; }
    }
}
