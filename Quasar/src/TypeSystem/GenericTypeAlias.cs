/*
 * A type alias with its own generic parameters, built from the fields of a base type. Instantiate
 * requires exactly one argument per parameter and throws InvalidOperationException otherwise. It
 * binds each parameter to the argument at the same position, specializes and normalizes the type,
 * and passes the result to the optional callback before returning it.
 */
using System;

namespace Quasar.TypeSystem
{
    [Serializable]
    public class GenericTypeAlias : QTypeInfo
    {
        public TypeParameter[] genericTypeParams;

        public GenericTypeAlias(QTypeInfo baseType, TypeParameter[] genericTypeParams)
            : base(baseType)
        {
            this.genericTypeParams = genericTypeParams;
        }

        public override QTypeInfo Instantiate(Action<QTypeInfo> registerType, TypeCache typeCache, params QTypeInfo[] instanceTypeParams)
        {
            if (instanceTypeParams.Length != genericTypeParams.Length)
                throw new InvalidOperationException(string.Format("Type '{0}': incorrect number of generic parameters (expected: {1}, got: {2})!", ToString(), genericTypeParams.Length, instanceTypeParams.Length));
            // else:

            ParametericTypeResolver typeResolver = (TypeParameter typeParam, out QTypeInfo typeInfo) => {
                // Parameters are found by position with default equality; a parameter not in this
                // alias resolves to Unspecified and reports false.
                int index = Array.IndexOf(genericTypeParams, typeParam);
                if (index >= 0)
                {
                    typeInfo = instanceTypeParams[index];
                    return true;
                }
                else
                {
                    typeInfo = QTypeInfo.Unspecified;
                    return false;
                }
            };

            QTypeInfo result = SpecializeType(typeResolver, typeCache).Normalize();

            registerType?.Invoke(result);

            return result;
        }

        public override bool IsGeneric
        {
            get { return true; }
        }

        public override int GenericTypeParamCount
        {
            get { return genericTypeParams.Length; }
        }
    }
}
