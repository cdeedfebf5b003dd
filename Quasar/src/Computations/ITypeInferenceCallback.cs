/*
 * Resolves type names and creates anonymous instance types for type inference.
 */
using Quasar.TypeSystem;

namespace Quasar.Computations
{
	public interface ITypeInferenceCallback
	{
		QTypeInfo TypeResolver(string typeName, TypeResolverFlags flags, out bool isLocal);
		QTypeInfo CreateAnonymousInstanceType();
	}
}
