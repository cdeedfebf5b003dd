using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

namespace AltSerialize
{
    /// <summary>
    /// Binary serializer for object graphs. A type that implements IAltSerializable itself writes
    /// and reads its own state; every other object is stored field by field (fields marked
    /// [NonSerialized] and delegates are left out), lists and dictionaries element by element.
    /// Every object carries its type (stored once per stream, then by number), and an object
    /// that occurs twice is stored once and referenced afterwards, so shared objects and cycles
    /// survive a round trip. The primitive Write/Read methods let IAltSerializable types write
    /// their own fields.
    /// </summary>
    public class AltSerializer
    {
        enum Tag : byte { Null = 0, Reference = 1, Value = 2, NewType = 3, KnownType = 4 }

        private Stream stream;
        private BinaryWriter writer;
        private BinaryReader reader;

        private readonly Dictionary<object, int> writtenObjects = new Dictionary<object, int>(ReferenceComparer.Instance);
        private readonly List<object> readObjects = new List<object>();
        private readonly Dictionary<Type, int> writtenTypes = new Dictionary<Type, int>();
        private readonly List<Type> readTypes = new List<Type>();

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// Caller-defined state available to IAltSerializable implementations (for example the
        /// module pool that deserialized programs refer to).
        /// </summary>
        public object Context { get; set; }

        /// <summary>
        /// Version of the file being read, for types whose layout changed between versions.
        /// </summary>
        public int FileVersion { get; set; }

        /// <summary>
        /// A serializer over a new memory stream.
        /// </summary>
        public AltSerializer() : this(new MemoryStream())
        {
        }

        /// <summary>
        /// A serializer that writes to and reads from stream, starting at its current position;
        /// a stream that only writes (or only reads) serves for writing (or reading) alone.
        /// </summary>
        public AltSerializer(Stream stream)
        {
            this.stream = stream;
            if (stream.CanWrite)
                writer = new BinaryWriter(stream, Encoding.UTF8);
            if (stream.CanRead)
                reader = new BinaryReader(stream, Encoding.UTF8);
        }

        /// <summary>
        /// The stream that is written or read.
        /// </summary>
        public Stream Stream { get { return stream; } }

        #region Primitive values

        public void Write(string value)
        {
            if (value == null)
            {
                WriteVarLen(0);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            WriteVarLen((uint)bytes.Length + 1);
            writer.Write(bytes);
        }

        public void Write(bool value) { writer.Write(value); }
        public void Write(byte value) { writer.Write(value); }
        public void Write(short value) { writer.Write(value); }
        public void Write(ushort value) { writer.Write(value); }
        public void Write(int value) { writer.Write(value); }
        public void Write(uint value) { writer.Write(value); }
        public void Write(long value) { writer.Write(value); }
        public void Write(ulong value) { writer.Write(value); }
        public void Write(float value) { writer.Write(value); }
        public void Write(double value) { writer.Write(value); }

        /// <summary>
        /// Writes an unsigned number in 1 to 5 bytes, 7 bits a byte (small numbers take 1 byte).
        /// </summary>
        public void WriteVarLen(uint value)
        {
            while (value >= 0x80)
            {
                writer.Write((byte)(value | 0x80));
                value >>= 7;
            }
            writer.Write((byte)value);
        }

        /// <summary>
        /// Reads a string written by Write(string); null comes back as null.
        /// </summary>
        public string ReadString()
        {
            uint length = ReadVarLen();
            if (length == 0)
                return null;
            return Encoding.UTF8.GetString(ReadBytes((int)length - 1));
        }

        public bool ReadBoolean() { return reader.ReadBoolean(); }
        public byte ReadByte() { return reader.ReadByte(); }
        public short ReadInt16() { return reader.ReadInt16(); }
        public ushort ReadUInt16() { return reader.ReadUInt16(); }
        public int ReadInt32() { return reader.ReadInt32(); }
        public uint ReadUInt32() { return reader.ReadUInt32(); }
        public long ReadInt64() { return reader.ReadInt64(); }
        public ulong ReadUInt64() { return reader.ReadUInt64(); }
        public float ReadSingle() { return reader.ReadSingle(); }
        public double ReadDouble() { return reader.ReadDouble(); }

        /// <summary>
        /// Reads a number written by WriteVarLen.
        /// </summary>
        public uint ReadVarLen()
        {
            uint value = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = reader.ReadByte();
                value |= (uint)(b & 0x7f) << shift;
                if ((b & 0x80) == 0)
                    return value;
                if (shift > 28)
                    throw new AltSerializeException("Invalid variable-length number in the stream.");
            }
        }

        private byte[] ReadBytes(int count)
        {
            byte[] bytes = reader.ReadBytes(count);
            if (bytes.Length != count)
                throw new AltSerializeException("Unexpected end of the serialized data.");
            return bytes;
        }

        #endregion

        #region Objects

        /// <summary>
        /// Writes obj (which may be null) together with its type.
        /// </summary>
        public void Serialize(object obj)
        {
            WriteObject(obj, typeof(object));
            writer.Flush();
        }

        /// <summary>
        /// Reads an object written by Serialize.
        /// </summary>
        public object Deserialize()
        {
            return ReadObject(typeof(object));
        }

        /// <summary>
        /// Reads an object written by Serialize and checks that it is a type (or null).
        /// </summary>
        public object Deserialize(Type type)
        {
            object result = ReadObject(typeof(object));
            if (result != null && !type.IsInstanceOfType(result))
                throw new AltSerializeException(string.Format("Expected an object of type '{0}' but found '{1}'.", type.FullName, result.GetType().FullName));
            return result;
        }

        private void WriteObject(object obj, Type declared)
        {
            if (obj == null || obj is Delegate || obj is Pointer)
            {
                writer.Write((byte)Tag.Null);
                return;
            }
            Type type = obj.GetType();
            int id;
            if (!type.IsValueType && writtenObjects.TryGetValue(obj, out id))
            {
                writer.Write((byte)Tag.Reference);
                WriteVarLen((uint)id);
                return;
            }
            if (type == declared)
                writer.Write((byte)Tag.Value);
            else if (writtenTypes.TryGetValue(type, out id))
            {
                writer.Write((byte)Tag.KnownType);
                WriteVarLen((uint)id);
            }
            else
            {
                writer.Write((byte)Tag.NewType);
                Write(TypeName(type));
                writtenTypes[type] = writtenTypes.Count;
            }
            if (!type.IsValueType && type != typeof(string) && type != typeof(Type) && !type.IsSubclassOf(typeof(Type)))
                writtenObjects[obj] = writtenObjects.Count;
            WriteContents(obj, type);
        }

        private object ReadObject(Type declared)
        {
            Tag tag = (Tag)reader.ReadByte();
            Type type;
            switch (tag)
            {
                case Tag.Null:
                    return null;
                case Tag.Reference:
                    return readObjects[(int)ReadVarLen()];
                case Tag.Value:
                    type = declared;
                    break;
                case Tag.KnownType:
                    type = readTypes[(int)ReadVarLen()];
                    break;
                case Tag.NewType:
                    type = ResolveType(ReadString());
                    readTypes.Add(type);
                    break;
                default:
                    throw new AltSerializeException(string.Format("Invalid object tag {0} in the serialized data.", (int)tag));
            }
            return ReadContents(type);
        }

        private void WriteContents(object obj, Type type)
        {
            if (type.IsEnum)
            {
                WritePrimitive(Convert.ChangeType(obj, Enum.GetUnderlyingType(type)));
                return;
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                WritePrimitive(obj);
                return;
            }
            if (type == typeof(string))
            {
                Write((string)obj);
                return;
            }
            if (obj is Type)
            {
                Write(TypeName((Type)obj));
                return;
            }
            if (type == typeof(DateTime))
            {
                writer.Write(((DateTime)obj).ToBinary());
                return;
            }
            if (type == typeof(TimeSpan))
            {
                writer.Write(((TimeSpan)obj).Ticks);
                return;
            }
            if (type == typeof(Guid))
            {
                writer.Write(((Guid)obj).ToByteArray());
                return;
            }
            if (type.IsArray)
            {
                WriteArray((Array)obj, type.GetElementType());
                return;
            }
            if (obj is MemberInfo)
            {
                WriteMember((MemberInfo)obj);
                return;
            }
            if (obj is Assembly)
            {
                Write(((Assembly)obj).FullName);
                return;
            }
            if (OwnsSerialization(type))
            {
                ((IAltSerializable)obj).Serialize(this);
                return;
            }
            if (obj is IDictionary && type.IsGenericType)
            {
                var dict = (IDictionary)obj;
                Type[] args = type.GetGenericArguments();
                WriteVarLen((uint)dict.Count);
                foreach (DictionaryEntry entry in dict)
                {
                    WriteObject(entry.Key, args[0]);
                    WriteObject(entry.Value, args[1]);
                }
                return;
            }
            if (obj is IList && type.IsGenericType)
            {
                var list = (IList)obj;
                Type elemType = type.GetGenericArguments()[0];
                WriteVarLen((uint)list.Count);
                foreach (object item in list)
                    WriteObject(item, elemType);
                return;
            }
            Type itemType = CollectionItemType(type);
            if (itemType != null)
            {
                var items = ((IEnumerable)obj).Cast<object>().ToList();
                WriteVarLen((uint)items.Count);
                foreach (object item in items)
                    WriteObject(item, itemType);
                return;
            }
            foreach (FieldInfo field in GetFields(type))
                WriteObject(field.GetValue(obj), field.FieldType);
        }

        private object ReadContents(Type type)
        {
            if (type.IsEnum)
                return Enum.ToObject(type, ReadPrimitive(Enum.GetUnderlyingType(type)));
            if (type.IsPrimitive || type == typeof(decimal))
                return ReadPrimitive(type);
            if (type == typeof(string))
                return ReadString();
            if (typeof(Type).IsAssignableFrom(type))
                return ResolveType(ReadString());
            if (type == typeof(DateTime))
                return DateTime.FromBinary(reader.ReadInt64());
            if (type == typeof(TimeSpan))
                return new TimeSpan(reader.ReadInt64());
            if (type == typeof(Guid))
                return new Guid(ReadBytes(16));
            if (type.IsArray)
                return ReadArray(type.GetElementType(), type.GetArrayRank());
            if (typeof(MemberInfo).IsAssignableFrom(type))
            {
                MemberInfo member = ReadMember();
                readObjects.Add(member);
                return member;
            }
            if (typeof(Assembly).IsAssignableFrom(type))
            {
                Assembly assembly = LoadAssembly(new AssemblyName(ReadString()));
                readObjects.Add(assembly);
                return assembly;
            }

            object obj = CreateInstance(type);
            if (!type.IsValueType)
                readObjects.Add(obj);
            if (OwnsSerialization(type))
            {
                ((IAltSerializable)obj).Deserialize(this);
                return obj;
            }
            if (obj is IDictionary && type.IsGenericType)
            {
                var dict = (IDictionary)obj;
                Type[] args = type.GetGenericArguments();
                dict.Clear();
                int count = (int)ReadVarLen();
                for (int i = 0; i < count; i++)
                {
                    object key = ReadObject(args[0]);
                    dict[key] = ReadObject(args[1]);
                }
                return obj;
            }
            if (obj is IList && type.IsGenericType)
            {
                var list = (IList)obj;
                Type elemType = type.GetGenericArguments()[0];
                list.Clear();
                int count = (int)ReadVarLen();
                for (int i = 0; i < count; i++)
                    list.Add(ReadObject(elemType));
                return obj;
            }
            Type collectionItemType = CollectionItemType(type);
            if (collectionItemType != null)
            {
                Type collection = typeof(ICollection<>).MakeGenericType(collectionItemType);
                collection.GetMethod("Clear").Invoke(obj, null);
                MethodInfo add = collection.GetMethod("Add");
                int count = (int)ReadVarLen();
                for (int i = 0; i < count; i++)
                    add.Invoke(obj, new object[] { ReadObject(collectionItemType) });
                return obj;
            }
            foreach (FieldInfo field in GetFields(type))
                field.SetValue(obj, ReadObject(field.FieldType));
            return obj;
        }

        /// <summary>
        /// The item type of a generic collection class (HashSet, LinkedList, SortedSet ...) that
        /// is stored item by item, or null.
        /// </summary>
        private static Type CollectionItemType(Type type)
        {
            if (!type.IsGenericType || type.IsValueType)
                return null;
            Type collection = type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICollection<>));
            return collection != null ? collection.GetGenericArguments()[0] : null;
        }

        private void WriteArray(Array array, Type elemType)
        {
            WriteVarLen((uint)array.Rank);
            for (int d = 0; d < array.Rank; d++)
                WriteVarLen((uint)array.GetLength(d));
            if (elemType.IsPrimitive)
            {
                int size = Buffer.ByteLength(array);
                byte[] bytes = new byte[size];
                Buffer.BlockCopy(array, 0, bytes, 0, size);
                writer.Write(bytes);
                return;
            }
            foreach (object item in array)
                WriteObject(item, elemType);
        }

        private Array ReadArray(Type elemType, int expectedRank)
        {
            int rank = (int)ReadVarLen();
            if (rank != expectedRank)
                throw new AltSerializeException("Array rank in the serialized data does not match the array type.");
            int[] lengths = new int[rank];
            for (int d = 0; d < rank; d++)
                lengths[d] = (int)ReadVarLen();
            Array array = Array.CreateInstance(elemType, lengths);
            readObjects.Add(array);
            if (elemType.IsPrimitive)
            {
                int size = Buffer.ByteLength(array);
                Buffer.BlockCopy(ReadBytes(size), 0, array, 0, size);
                return array;
            }
            if (rank == 1)
            {
                for (int i = 0; i < lengths[0]; i++)
                    array.SetValue(ReadObject(elemType), i);
                return array;
            }
            // elements follow in row-major order, as foreach enumerates them
            int[] index = new int[rank];
            for (long n = 0; n < array.LongLength; n++)
            {
                array.SetValue(ReadObject(elemType), index);
                for (int d = rank - 1; d >= 0; d--)
                {
                    if (++index[d] < lengths[d])
                        break;
                    index[d] = 0;
                }
            }
            return array;
        }

        private void WritePrimitive(object value)
        {
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Boolean: writer.Write((bool)value); break;
                case TypeCode.Char: writer.Write((ushort)(char)value); break;
                case TypeCode.SByte: writer.Write((sbyte)value); break;
                case TypeCode.Byte: writer.Write((byte)value); break;
                case TypeCode.Int16: writer.Write((short)value); break;
                case TypeCode.UInt16: writer.Write((ushort)value); break;
                case TypeCode.Int32: writer.Write((int)value); break;
                case TypeCode.UInt32: writer.Write((uint)value); break;
                case TypeCode.Int64: writer.Write((long)value); break;
                case TypeCode.UInt64: writer.Write((ulong)value); break;
                case TypeCode.Single: writer.Write((float)value); break;
                case TypeCode.Double: writer.Write((double)value); break;
                case TypeCode.Decimal: writer.Write((decimal)value); break;
                default:
                    if (value is IntPtr)
                        writer.Write(((IntPtr)value).ToInt64());
                    else if (value is UIntPtr)
                        writer.Write(((UIntPtr)value).ToUInt64());
                    else
                        throw new AltSerializeException("Cannot serialize values of type " + value.GetType().FullName);
                    break;
            }
        }

        private object ReadPrimitive(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return reader.ReadBoolean();
                case TypeCode.Char: return (char)reader.ReadUInt16();
                case TypeCode.SByte: return reader.ReadSByte();
                case TypeCode.Byte: return reader.ReadByte();
                case TypeCode.Int16: return reader.ReadInt16();
                case TypeCode.UInt16: return reader.ReadUInt16();
                case TypeCode.Int32: return reader.ReadInt32();
                case TypeCode.UInt32: return reader.ReadUInt32();
                case TypeCode.Int64: return reader.ReadInt64();
                case TypeCode.UInt64: return reader.ReadUInt64();
                case TypeCode.Single: return reader.ReadSingle();
                case TypeCode.Double: return reader.ReadDouble();
                case TypeCode.Decimal: return reader.ReadDecimal();
                default:
                    if (type == typeof(IntPtr))
                        return new IntPtr(reader.ReadInt64());
                    if (type == typeof(UIntPtr))
                        return new UIntPtr(reader.ReadUInt64());
                    throw new AltSerializeException("Cannot deserialize values of type " + type.FullName);
            }
        }

        const BindingFlags AllMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Fields, properties, methods and constructors are stored by declaring type, name and (for
        /// methods) parameter types, and looked up again when read.
        /// </summary>
        private void WriteMember(MemberInfo member)
        {
            Write(TypeName(member.DeclaringType));
            Write(member.Name);
            var method = member as MethodBase;
            if (method == null)
                return;
            var generic = method as MethodInfo;
            Type[] typeArgs = generic != null && generic.IsGenericMethod && !generic.IsGenericMethodDefinition ? generic.GetGenericArguments() : Type.EmptyTypes;
            MethodBase definition = typeArgs.Length > 0 ? generic.GetGenericMethodDefinition() : method;
            WriteVarLen((uint)typeArgs.Length);
            foreach (Type t in typeArgs)
                Write(TypeName(t));
            ParameterInfo[] ps = definition.GetParameters();
            WriteVarLen((uint)ps.Length);
            foreach (ParameterInfo p in ps)
                Write(p.ParameterType.ToString());
        }

        private MemberInfo ReadMember()
        {
            Type declaringType = ResolveType(ReadString());
            string name = ReadString();
            MemberInfo[] candidates = declaringType.GetMember(name, AllMembers);
            if (candidates.Length > 0 && !(candidates[0] is MethodBase))
                return candidates[0];
            Type[] typeArgs = new Type[ReadVarLen()];
            for (int i = 0; i < typeArgs.Length; i++)
                typeArgs[i] = ResolveType(ReadString());
            string[] parameterTypes = new string[ReadVarLen()];
            for (int i = 0; i < parameterTypes.Length; i++)
                parameterTypes[i] = ReadString();
            foreach (MethodBase method in candidates.OfType<MethodBase>())
            {
                ParameterInfo[] ps = method.GetParameters();
                if (ps.Length == parameterTypes.Length && (method.IsGenericMethodDefinition ? method.GetGenericArguments().Length : 0) == typeArgs.Length &&
                    ps.Select(p => p.ParameterType.ToString()).SequenceEqual(parameterTypes))
                    return typeArgs.Length > 0 ? ((MethodInfo)method).MakeGenericMethod(typeArgs) : method;
            }
            throw new AltSerializeException(string.Format("Unknown member '{0}' of type '{1}' in the serialized data.", name, declaringType.FullName));
        }

        #endregion

        #region Types

        /// <summary>
        /// True when type itself (not only a base type) implements IAltSerializable. A derived type
        /// that adds fields is stored field by field, base-class fields included.
        /// </summary>
        private static bool OwnsSerialization(Type type)
        {
            if (!typeof(IAltSerializable).IsAssignableFrom(type))
                return false;
            InterfaceMapping map = type.GetInterfaceMap(typeof(IAltSerializable));
            return map.TargetMethods.All(m => m.DeclaringType == type);
        }

        /// <summary>
        /// The instance fields of type and its base types (base first) that are stored: not
        /// [NonSerialized], not delegates or pointers, and not fields of the runtime's own base
        /// classes (object, MarshalByRefObject, ValueType).
        /// </summary>
        private static FieldInfo[] GetFields(Type type)
        {
            lock (fieldCache)
            {
                FieldInfo[] fields;
                if (fieldCache.TryGetValue(type, out fields))
                    return fields;
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(MarshalByRefObject) && t != typeof(ValueType); t = t.BaseType)
                    chain.Insert(0, t);
                fields = chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .OrderBy(f => f.MetadataToken))
                    .Where(f => !f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType) && !f.FieldType.IsPointer)
                    .ToArray();
                fieldCache[type] = fields;
                return fields;
            }
        }

        private static object CreateInstance(Type type)
        {
            if (type.IsValueType)
                return Activator.CreateInstance(type);
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor != null && !type.IsAbstract)
                return ctor.Invoke(null);
            return FormatterServices.GetUninitializedObject(type);
        }

        private static string TypeName(Type type)
        {
            return type.AssemblyQualifiedName ?? type.FullName;
        }

        /// <summary>
        /// Finds a type by its assembly-qualified name, matching assemblies by simple name only
        /// (so data written by another build of an assembly can be read).
        /// </summary>
        private static Type ResolveType(string name)
        {
            Type type = Type.GetType(name, LoadAssembly,
                (assembly, typeName, ignoreCase) => assembly != null ? assembly.GetType(typeName, false, ignoreCase) : Type.GetType(typeName, false, ignoreCase),
                false);
            if (type == null)
                throw new AltSerializeException("Unknown type in the serialized data: " + name);
            return type;
        }

        /// <summary>
        /// A loaded assembly with the same simple name, or else the assembly loaded by name.
        /// </summary>
        private static Assembly LoadAssembly(AssemblyName name)
        {
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name) ?? Assembly.Load(name);
        }

        /// <summary>
        /// Compares objects by identity, so that each object is stored once.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            bool IEqualityComparer<object>.Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            int IEqualityComparer<object>.GetHashCode(object obj)
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
            }
        }

        #endregion
    }
}
