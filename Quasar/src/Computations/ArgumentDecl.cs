/*
 * Holds one declared argument: a name, its type information, a type id that starts as void, and an
 * optional default-value expression. ToString builds a readable form, and Clone makes a copy whose
 * type information is copied separately.
 */
using System;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.TypeSystem;
using System.Diagnostics;

namespace Quasar.Computations
{
    [Serializable, DebuggerDisplay("{name} : {type}")]
    public class ArgumentDecl : ICloneable
    {
        /// <summary>
        /// The name is used as given, except that ToString rewrites a leading "$" or "_".
        /// </summary>
        public string name;
        public QTypeInfo type = new QTypeInfo();
        public KTypeId typeId = KTypeId.@void;
        public PostFixExpression defaultValue;

        public ArgumentDecl()
        {
        }

        public ArgumentDecl(string name, QTypeInfo type)
        {
            this.name = name;
            this.type = type;
        }

        public ArgumentDecl(string name, QTypeInfo type, PostFixExpression defaultValue)
        {
            this.name = name;
            this.type = type;
            this.defaultValue = defaultValue;
        }

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            // A first character of "$" or "_" is replaced by "u_", so "$x" prints as "u_x" and
            // "_n" prints as "u_n".
            if (name.StartsWith("$") || name.StartsWith("_"))
            {
                sb.Append("u_" + name.Substring(1));
            }
            else
            {
                sb.Append(name);
            }
            if (name == String.Empty)
            {
                sb.Append("arg");
            }
            // The type is printed only when it is set and is not QTypeInfo.Unspecified.
            if (type != null && !type.Equals(QTypeInfo.Unspecified))
            {
                sb.AppendFormat(": {0}", type);
            }
            if (defaultValue != null)
            {
                sb.AppendFormat("= {0}", defaultValue);
            }
            return sb.ToString();
        }

        /// <summary>
        /// A static accessor for the name, so it can be passed as a method group.
        /// </summary>
        public static string Name(ArgumentDecl a)
        {
            return a.name;
        }


        public object Clone()
        {
            // The type is copied with Copy, but the default-value expression is the same reference
            // in both objects; typeId is set in the initializer because no constructor sets it.
            return new ArgumentDecl(this.name, this.type.Copy(),this.defaultValue) {  typeId = this.typeId };
        }
    }
}
