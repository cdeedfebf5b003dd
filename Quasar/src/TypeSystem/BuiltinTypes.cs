using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Quasar.Computations.Math;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// The native fixed-length vector types: value types with N public fields of one element
    /// type, laid out sequentially, that hold small vectors and matrices inline (in typed
    /// objects and in arguments of native functions). They are generated once per element type
    /// and length.
    /// </summary>
    public static class BuiltinTypes
    {
        /// <summary>
        /// Length of the predefined vector type tables (vectors of 1 to 16 elements).
        /// </summary>
        public const int MaxVectorLength = 16;

        static readonly object syncRoot = new object();
        static readonly Dictionary<KeyValuePair<Type, int>, Type> vectorTypes = new Dictionary<KeyValuePair<Type, int>, Type>();
        static ModuleBuilder moduleBuilder;

        /// <summary>
        /// The .NET integer types.
        /// </summary>
        public static readonly HashSet<Type> isIntegerType = new HashSet<Type>
        {
            typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong),
        };

        public static Type[] vecFloat { get { return VectorTypes(typeof(float)); } }
        public static Type[] vecDouble { get { return VectorTypes(typeof(double)); } }
        public static Type[] vecHalf { get { return VectorTypes(typeof(HalfFloat)); } }
        public static Type[] vecFltComplex { get { return VectorTypes(typeof(FltComplex)); } }
        public static Type[] vecComplex { get { return VectorTypes(typeof(Complex)); } }
        public static Type[] vecHalfFltComplex { get { return VectorTypes(typeof(HalfFltComplex)); } }

        /// <summary>
        /// The vector types of 1 to MaxVectorLength elements of elemType; entry N-1 has N elements.
        /// </summary>
        static Type[] VectorTypes(Type elemType)
        {
            var result = new Type[MaxVectorLength];
            for (int i = 0; i < result.Length; i++)
                result[i] = GetVectorType(elemType, i + 1);
            return result;
        }

        /// <summary>
        /// The value type holding length elements of elemType, in fields e0, e1, ...
        /// </summary>
        public static Type GetVectorType(Type elemType, int length)
        {
            if (length < 1)
                throw new ArgumentOutOfRangeException("length");
            var key = new KeyValuePair<Type, int>(elemType, length);
            lock (syncRoot)
            {
                Type result;
                if (vectorTypes.TryGetValue(key, out result))
                    return result;
                if (moduleBuilder == null)
                {
                    var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Quasar.BuiltinTypes"), AssemblyBuilderAccess.Run);
                    moduleBuilder = assembly.DefineDynamicModule("BuiltinTypes");
                }
                var tb = moduleBuilder.DefineType(string.Format("vec{0}_{1}", length, elemType.Name),
                    TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.Serializable | TypeAttributes.SequentialLayout,
                    typeof(ValueType));
                for (int i = 0; i < length; i++)
                    tb.DefineField("e" + i, elemType, FieldAttributes.Public);
                result = tb.CreateType();
                vectorTypes.Add(key, result);
                return result;
            }
        }
    }
}
