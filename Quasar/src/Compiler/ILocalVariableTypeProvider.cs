/*
 * Lets the compiler look up a local variable's type by name.
 */
using Quasar.TypeSystem;

namespace Quasar.Compiler
{
    public interface ILocalVariableTypeProvider
    {
        QTypeInfo GetLocalVariableType(string varName);
    }
}
