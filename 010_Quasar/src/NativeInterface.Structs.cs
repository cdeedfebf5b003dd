using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Quasar
{
    public partial class NativeInterface
    {
        /// <summary>
        /// Creates a native interface structure with every inline buffer allocated: each array
        /// field marked [MarshalAs(ByValArray, SizeConst = n)] gets an array of n elements, also
        /// inside nested structures, so the structure can be filled (e.g. by
        /// StringMarshaler.WriteString) and marshalled as is.
        /// </summary>
        protected static T New<T>() where T : struct
        {
            return (T)AllocateInlineBuffers(typeof(T));
        }

        private static object AllocateInlineBuffers(Type type)
        {
            object value = Activator.CreateInstance(type);
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var marshalAs = field.GetCustomAttribute<MarshalAsAttribute>();
                if (field.FieldType.IsArray && marshalAs != null && marshalAs.Value == UnmanagedType.ByValArray)
                    field.SetValue(value, Array.CreateInstance(field.FieldType.GetElementType(), marshalAs.SizeConst));
                else if (field.FieldType.IsValueType && !field.FieldType.IsPrimitive && !field.FieldType.IsEnum &&
                         field.FieldType.Namespace == typeof(NativeInterface).Namespace)
                    field.SetValue(value, AllocateInlineBuffers(field.FieldType));
            }
            return value;
        }
    }
}
