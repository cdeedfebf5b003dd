using System;
using System.Collections.Generic;
using Quasar.Computations;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// A generic type parameter (such as T in "vec[T]" or in a generic class), optionally
    /// constrained to a type. Two parameters with the same name are equal.
    /// </summary>
    [Serializable]
    public class TypeParameter : QTypeInfo
    {
        public string name;
        /// <summary>
        /// The type the parameter is constrained to; Unspecified when any type is allowed.
        /// </summary>
        public QTypeInfo paramType;

        public TypeParameter(string name)
            : this(name, Unspecified)
        {
        }

        public TypeParameter(string name, QTypeInfo paramType)
            : base(paramType == null ? QValue.Types.QVT_VOID : paramType.typeSpec)
        {
            this.name = name;
            this.paramType = paramType ?? Unspecified;
        }

        /// <summary>
        /// The parameter declared by an argument declaration "name : type" (or "name" alone).
        /// </summary>
        public static TypeParameter New(ArgumentDecl decl)
        {
            return new TypeParameter(decl.name, decl.type);
        }

        /// <summary>
        /// True when the type uses the type parameter (by name), itself or in a type it contains.
        /// </summary>
        public static bool DependsOn(QTypeInfo type, TypeParameter typeParam)
        {
            bool found = false;
            TraverseType(type, t => { if (t is TypeParameter p && p.name == typeParam.name) found = true; });
            return found;
        }

        /// <summary>
        /// Compares type parameters by name only.
        /// </summary>
        public class NameEqualityComparer : IEqualityComparer<TypeParameter>
        {
            public bool Equals(TypeParameter a, TypeParameter b)
            {
                if (a == null || b == null)
                    return ReferenceEquals(a, b);
                return a.name == b.name;
            }

            public int GetHashCode(TypeParameter a)
            {
                return a == null || a.name == null ? 0 : a.name.GetHashCode();
            }
        }

        public override bool IsDynamic
        {
            get { return true; }
        }

        public override QTypeInfo Copy()
        {
            return new TypeParameter(name, paramType) { flags = flags, access_modifier = access_modifier, constantValue = constantValue };
        }

        /// <summary>
        /// The bound type, with the modifiers written on the parameter added; the parameter itself
        /// when it is not bound.
        /// </summary>
        public override QTypeInfo SpecializeType(ParametericTypeResolver typeResolver, TypeCache typeCache)
        {
            QTypeInfo bound;
            if (typeResolver == null || !typeResolver(this, out bound) || bound == null)
                return this;
            if (access_modifier == AccessModifiers.none)
                return bound;
            bound = bound.Copy();
            bound.access_modifier |= access_modifier;
            return bound;
        }

        /// <summary>
        /// A type complies with the parameter when it complies with its constraint.
        /// </summary>
        public override TypeComparisonResult SpecificationMatches(QTypeInfo b)
        {
            if (b is TypeParameter && Equals(b))
                return TypeComparisonResult.Comply;
            if (paramType == null || paramType.typeSpec == QValue.Types.QVT_VOID)
                return TypeComparisonResult.Comply;
            return paramType.SpecificationMatches(b);
        }

        public override bool Equals(object obj)
        {
            var other = obj as TypeParameter;
            return other != null && other.name == name;
        }

        public override int GetHashCode()
        {
            return name == null ? 0 : name.GetHashCode();
        }

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder(name);
            AddModifiersToStringBuilder(sb);
            return sb.ToString();
        }
    }
}
