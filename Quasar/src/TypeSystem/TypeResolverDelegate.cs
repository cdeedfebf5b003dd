
/*
 * Declares the callback signature that resolves a type name, under the given resolver flags, to
 * type information.
 */
namespace Quasar.TypeSystem
{
    public delegate QTypeInfo TypeResolverDelegate(string typeName, TypeResolverFlags flags, out bool isLocal);
}
