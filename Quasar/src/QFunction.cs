/*
 * Wraps a function signature so host code can call it. The first Apply or delegate conversion
 * resolves it lazily to a lambda. Each later call invokes that lambda and takes its result from
 * the evaluation stack.
 */
namespace Quasar
{
    using System;

    using Computations;

    public class QFunction
    {
        /// <summary>
        /// Stays null until the first Apply or conversion. After binding it is reused, so a later
        /// reassignment of the script variable is not seen.
        /// </summary>
        private QLambdaExpression lambdaExpr = null;

        private readonly string signature;

        public QFunction(string signature)
        {
            this.signature = signature;
        }

        public QValue Apply(params QValue[] args)
        {
            if (lambdaExpr == null)
            {
                BindFunction();
            }
            lambdaExpr.Invoke(args);
            // Invoke leaves its result on the current host's evaluation stack rather than
            // returning it, so the value is popped here.
            return QuasarHost.Current.ComputationEngine.EvaluationStack.PopValue();
        }

        private void BindFunction()
        {
            QuasarHost host = QuasarHost.Current;
            // The name is the text before the first '(', e.g. "f(x, y)" gives "f".
            string funcName = signature.Substring(0, signature.IndexOf('('));
            QValue lambda;
            // A script variable holding a lambda takes precedence over a host function registered
            // under the same signature.
            if (host.ReadVariable(funcName, out lambda) && lambda.type == QValue.Types.QVT_LAMBDAEXPRESSION)
            {
                this.lambdaExpr = (QLambdaExpression)lambda; // lambda expression inside a quasar script, e.g. 'f = lambda(x, y) x + y'; 'f(..) ..'
            }
            else
            {
                this.lambdaExpr = (QLambdaExpression)QuasarHost.Current.LookupFunction(this.signature);
            }
        }

        public static implicit operator QLambdaDelegate(QFunction func)
        {
            if (func.lambdaExpr == null)
            {
                func.BindFunction();
            }
            return (QLambdaDelegate)func.lambdaExpr;
        }

    }

}
