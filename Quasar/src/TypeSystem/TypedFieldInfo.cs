using System;
using System.Reflection;
using Quasar.Computations;
using Quasar.Computations.Math;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// Describes one field of a typed object: its name and type, its place in the native layout
    /// and the adapter that reads and writes it.
    /// </summary>
    [Serializable]
    public class TypedFieldInfo : ICloneable
    {
        public string name;
        public QTypeInfo type;
        public TypedFieldFlags flags;
        /// <summary>
        /// Position of the field among the fields of its object, set by TypedObjectInfo.AddField.
        /// </summary>
        public int index;
        /// <summary>
        /// Offset and size in bytes within the native layout, set when the object is finalized.
        /// </summary>
        public int offset;
        public int size;
        /// <summary>
        /// The .NET field or property an imported field is bound to (null for fields declared in
        /// Quasar code).
        /// </summary>
        [NonSerialized]
        public MemberInfo boundField;
        /// <summary>
        /// Getter and setter, built on first use.
        /// </summary>
        [NonSerialized]
        public Lazy<GenericTypes.FieldAdapter> adapter;

        public TypedFieldInfo(string name, QTypeInfo type)
            : this(name, type, TypedFieldFlags.None)
        {
        }

        public TypedFieldInfo(string name, QTypeInfo type, TypedFieldFlags flags)
        {
            this.name = name;
            this.type = type;
            this.flags = flags;
        }

        /// <summary>
        /// Reads the field of a given object; null while the field has no adapter.
        /// </summary>
        public FieldGetDelegate get
        {
            get { return adapter == null ? null : adapter.Value.get; }
        }

        /// <summary>
        /// Writes the field of a given object; null while the field has no adapter.
        /// </summary>
        public FieldSetDelegate set
        {
            get { return adapter == null ? null : adapter.Value.set; }
        }

        /// <summary>
        /// Copies the description; the type is shared, the adapter is kept until it is cleared.
        /// </summary>
        public TypedFieldInfo Copy()
        {
            return (TypedFieldInfo)MemberwiseClone();
        }

        public object Clone()
        {
            return Copy();
        }

        public override string ToString()
        {
            return string.Format("{0}:{1}", name, type);
        }
    }
}
