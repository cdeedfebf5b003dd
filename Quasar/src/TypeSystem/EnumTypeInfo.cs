/*
 * Describes an enum type: a name, an owning module and a map from key names to integer values. The
 * constructed object carries the type-level spec QVT_TYPEINFO. GetInstanceType builds the scalar
 * type of the enum's values, and that type shares the same value map. Copy instead builds a new
 * object with a map returned by Compiler.Utils.Copy. Equality and hashing look only at base
 * equality, the name and the module name, never at the values.
 */
using System;
using System.Collections.Generic;
using Quasar.Computations;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// Represents an enum type.
    /// </summary>
    [Serializable]
    public class EnumTypeInfo : QTypeInfo
    {
        public string module_name;
        public string name;
        public string context_name;
        /// <summary>
        /// Key-to-value map; Add on a type object is also seen by every instance type made from it
        /// by GetInstanceType, since they hold the same dictionary.
        /// </summary>
        Dictionary<string, int> values;

        /// <summary>
        /// Used only by the object initializers in GetInstanceType and Copy, which set every field
        /// they need themselves.
        /// </summary>
        private EnumTypeInfo()
        {
        }

        public EnumTypeInfo(string module_name, string name)
            : base(QValue.Types.QVT_TYPEINFO)
        {
            values = new Dictionary<string, int>();
            this.module_name = module_name;
            this.name = name;
            flags |= QTypeInfo.Flags.Integer;
            typeParameters = new QTypeInfo[0];
        }

        public bool Contains(string key)
        {
            return values.ContainsKey(key);
        }
        
        /// <summary>
        /// Dictionary.Add throws ArgumentException on a duplicate key, so check Contains first when
        /// a key may repeat.
        /// </summary>
        public void Add(string key, int value)
        {
            values.Add(key, value);
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for an unknown key.
        /// </summary>
        public int GetValue(string key)
        {
            return values[key];
        }

        public IEnumerable<string> Keys
        {
            get { return values.Keys; }
        }

        public bool IsEmpty
        {
            get { return values.Count == 0; }
        }

        /// <summary>
        /// The returned type has typeSpec QVT_SCALAR and only the Integer flag, so values of the
        /// enum type check as integer scalars.
        /// </summary>
        public QTypeInfo GetInstanceType()
        {
            return new EnumTypeInfo
                       {
                           typeSpec = QValue.Types.QVT_SCALAR,
                           flags = Flags.Integer,
                           module_name = module_name,
                           name = name,
                           context_name = context_name,
                           values = values,
                           typeParameters = new QTypeInfo[0],
                       };
        }

        public override QTypeInfo Copy()
        {
            return new EnumTypeInfo
                       {
                           typeSpec = typeSpec,
                           module_name = module_name,
                           name = name,
                           context_name = context_name,
                           flags = flags,
                           values = Compiler.Utils.Copy(values),
                           typeParameters = new QTypeInfo[0],
                       };
        }

        public override bool Equals(object obj)
        {
            if (!base.Equals(obj))
            {
                return false;
            }

            var e = (EnumTypeInfo)obj;
            if (e.name != name || e.module_name != module_name)
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() ^ (module_name == null ? 0 : module_name.GetHashCode()) ^ (name == null ? 0 : name.GetHashCode());
        }

        /// <summary>
        /// Anything other than an EnumTypeInfo is rejected before the base comparison runs.
        /// </summary>
        public override TypeComparisonResult SpecificationMatches(QTypeInfo b)
        {
            var other = b as EnumTypeInfo;
            if (other == null)
                return TypeComparisonResult.TypeMismatch;

            return base.SpecificationMatches(other);
        }

        public override string ToString()
        {
            var buffer = new System.Text.StringBuilder();
            buffer.Append(name);

            // A const-qualified enum named Color prints as "Color'const".
            if (access_modifier.HasFlag(AccessModifiers.@const))
                buffer.Append("'const");

            return buffer.ToString();
        }
    }
}
