using System;

namespace Quasar.Interpreter
{
    /// <summary>
    /// A deferred implementation of IEvaluationStack for indexed computations.
    /// </summary>
    internal sealed class DeferredEvaluationStack : Computations.IEvaluationStack
    {
        /// <summary>
        /// Initializes an instance of a deferred evaluation stack.
        /// </summary>
        public DeferredEvaluationStack()
        {
        }


        /// <summary>
        /// !! Not supported!
        /// </summary>
        public Computations.QValue PopValue()
        {
            // Every stack operation here throws NotImplementedException; only
            // GenerateExceptionWhenVariableNotExists can be used.
            throw new NotImplementedException();
        }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public void PushValue(Computations.QValue value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public Computations.QValue Pop()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public T Pop<T>()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public object[] Pop(int count)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public Computations.QValue[] PopValue(int count)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public void Push(Computations.QValue value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public void Push(double value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public void Push(string value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public void Push(object[] value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public void Push(Computations.QValue[] value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public void PushRef(Computations.QValue value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public void PushRef(Computations.QValue[] value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public void Clear()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public void PushContext()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public void PopContext()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public void PopContextIgnoreReturn()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public Computations.QValue Evaluate(Computations.QValue value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public int Count
        {
            // Throws as well, so callers cannot probe the stack depth.
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public InterpreterAux Aux
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Raises Quasar.Interpreter.EvaluationStack.UnsetVariableException if an evaluation variable was not set.
        /// Is disabled by default for deferred evaluation stack.
        /// </summary>
        public bool GenerateExceptionWhenVariableNotExists { get; set; }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public void Process(Compiler.OperatorTypes op)
        { throw new NotImplementedException(); }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public void FunctionCall(String function_name, int num_args)
        { throw new NotImplementedException(); }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public void ArrayGetAt(Computations.QValue x, int num_indices, Computations.BoundaryAccessMode boundsMode)
        { throw new NotImplementedException(); }

        /// <summary>
        /// !! Not supported!
        /// </summary>
        public void ArraySetAt(Computations.QValue x, int num_indices, Computations.BoundaryAccessMode boundsMode)
        { throw new NotImplementedException(); }

        /// <summary>
        /// Throws NotImplementedException like the other members.
        /// </summary>
        public void Push(Remoting.QRemoteObj remoteObj)
        { throw new NotImplementedException(); }
    }
}
