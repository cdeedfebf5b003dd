/*
 * Registers named delegates, enumerates functions through a callback with userData, and looks up
 * lambda expressions by key.
 */
using System;

namespace Quasar.Computations
{
    public interface IRuntimeReductionEngine
    {
        void AddFunction(string name, Delegate function, bool @override = true, bool @protected = false);
	    void EnumFunctions(EnumFunctionsDelegate callback, object userData);
        QLambdaExpression[] LookupFunction(QFunctionKey function);
    }
}
