using System;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// Internal flags for TypeResolver method
    /// </summary>
    [Flags]
    public enum TypeResolverFlags
    {
        /// <summary>
        /// Combine flags with |; None requests the default behavior.
        /// </summary>
        None = 0,

        /// <summary>
        /// Generates an error if expression under TypeResolver hasn't been resolved to any existing type
        /// </summary>
        GenerateErrorIfNotExists = (1 << 0), 
        /// <summary>
        /// Allow integer values for type parameters.
        /// For instance, some declared GenericType has a type parameter of this form:
        /// T[2]
        /// Here, T is a type parameter, already associated with some previously defined type.
        /// [2] specifies that integer value should be there.
        /// Otherwise, the match would fail even if 2 is allowed value for the parameterless GenericType instantiation.
        /// </summary>
        AllowIntegerTypeParamValues = (1 << 1), 
        /// <summary>
        /// Type names are compared without regard to case.
        /// </summary>
        IgnoreCase = (1 << 2),
        /// <summary>
        /// Names bound to constant values in the local mapping are resolved as well.
        /// </summary>
        ParseVariables = (1 << 3),
    }
}
