/*
 * Signature for calling a method on a target with object arguments, returning an object.
 */
namespace Quasar.Computations.Runtime.Dynamic
{
    public delegate object FastInvokeHandler(object target, params object[] parameters);
}
