using System;
using System.Linq;
using Quasar.Computations;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// A set of alternative types, written "a|b" (e.g. "scalar'half|scalar"): a value complies
    /// when it complies with one of the options.
    /// </summary>
    [Serializable]
    public class TypeClass : QTypeInfo
    {
        public readonly QTypeInfo[] options;

        public TypeClass(params QTypeInfo[] options)
            : base(QValue.Types.QVT_VOID)
        {
            this.options = options;
        }

        /// <summary>
        /// The narrowest type that holds values of all given types: Unspecified for none, the type
        /// itself when all are equal, a real (integer when all are) or complex scalar for scalars,
        /// and otherwise a type class of the distinct types.
        /// </summary>
        public static QTypeInfo Merge(params QTypeInfo[] types)
        {
            if (types.Length == 0)
                return Unspecified;
            if (types.Skip(1).All(t => t.Equals(types[0])))
                return types[0];
            if (types.All(t => t.typeSpec == QValue.Types.QVT_SCALAR && !(t is TypeParameter) && !(t is TypeClass)))
                return types.All(t => (t.flags & Flags.Integer) != 0) ? Int : Scalar;
            if (types.All(t => (t.typeSpec == QValue.Types.QVT_SCALAR || t.typeSpec == QValue.Types.QVT_COMPLEXSCALAR) && !(t is TypeParameter) && !(t is TypeClass)))
                return Cscalar;
            var distinct = types.SelectMany(t => t is TypeClass ? ((TypeClass)t).options : new[] { t }).Distinct().ToArray();
            return distinct.Length == 1 ? distinct[0] : new TypeClass(distinct);
        }

        public static QTypeInfo Merge(System.Collections.Generic.IEnumerable<QTypeInfo> types)
        {
            return Merge(types.ToArray());
        }

        public override QTypeInfo Copy()
        {
            return new TypeClass(options.Select(o => o.Copy()).ToArray()) { access_modifier = access_modifier, flags = flags };
        }

        public override bool IsDynamic
        {
            get { return options.Any(o => o.IsDynamic); }
        }

        public override TypeComparisonResult SpecificationMatches(QTypeInfo b)
        {
            var other = b as TypeClass;
            if (other != null)
                return other.options.All(o => SpecificationMatches(o) == TypeComparisonResult.Comply) ? TypeComparisonResult.Comply : TypeComparisonResult.TypeMismatch;
            return options.Any(o => o.SpecificationMatches(b) == TypeComparisonResult.Comply) ? TypeComparisonResult.Comply : TypeComparisonResult.TypeMismatch;
        }

        public override QTypeInfo SpecializeType(ParametericTypeResolver typeResolver, TypeCache typeCache)
        {
            return new TypeClass(options.Select(o => o.SpecializeType(typeResolver, typeCache)).ToArray()) { access_modifier = access_modifier, flags = flags };
        }

        public override QTypeInfo GetWidenedType(WideningModes wideningMode)
        {
            return new TypeClass(options.Select(o => o.GetWidenedType(wideningMode)).ToArray()) { access_modifier = access_modifier, flags = flags };
        }

        public override bool Equals(object obj)
        {
            var other = obj as TypeClass;
            return other != null && other.options.Length == options.Length && options.All(o => other.options.Contains(o));
        }

        public override int GetHashCode()
        {
            return options.Aggregate(0x5a17, (h, o) => h ^ o.GetHashCode());
        }

        public override string ToString()
        {
            return string.Join("|", options.Select(o => o.ToString()));
        }
    }
}
