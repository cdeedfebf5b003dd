using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization;
using System.Threading;
using Quasar.Computations.Math;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// Describes the scalar precision and pointer sizes used when generating types.
    /// </summary>
    [Serializable]
    public sealed class TypeEnvironment
    {
        /// <summary>
        /// Serialized along with the public fields. Every derived scalar member is computed from it
        /// in the ScalarType setter, so assign through ScalarType instead of writing this field
        /// directly.
        /// </summary>
        private ScalarTypes scalarType;
        public bool targetGPU;
        /// <summary>
        /// Static, so one dynamic assembly is shared by every environment in the process until
        /// Reset clears it. It is created lazily under syncRoot in GetModuleBuilder.
        /// </summary>
        private static AssemblyBuilder assemblyBuilder;
        [NonSerialized]
        private ModuleBuilder moduleBuilder;
        /// <summary>
        /// Process-wide counter that gives each new module its name suffix within the shared
        /// assembly.
        /// </summary>
        private static int moduleIndex;
        /// <summary>
        /// Each size defaults to the host process's pointer size, for example 8 in a 64-bit
        /// process. targetPtrSize picks devicePtrSize over intPtrSize when targetGPU is set.
        /// </summary>
        public int intPtrSize = IntPtr.Size;
        public int devicePtrSize = IntPtr.Size;
        public int packingSize = IntPtr.Size;
        public Type matrixType = typeof(Matrix);
        public Type complexMatrixType = typeof(ComplexMatrix);

        public TypeEnvironment()
        {
            // Goes through the setter so the derived types, limits and element ids are filled in;
            // otherwise they would stay null or zero.
            ScalarType = ScalarTypes.Single;
        }

        public int targetPtrSize
        {
            get { return targetGPU ? devicePtrSize : intPtrSize; }
        }

        public ScalarTypes ScalarType
        {
            get { return scalarType; }
            set
            {
                scalarType = value;
                // Each case sets the whole group of derived members. Any unlisted value, such as
                // Any, throws, but by then scalarType has already been stored.
                switch (scalarType)
                {
                    case ScalarTypes.Single:
                        NativeScalarType = typeof(float);
                        NativeComplexType = typeof(FltComplex);
                        NativeVectorTypes = BuiltinTypes.vecFloat;
                        NativeComplexVectorTypes = BuiltinTypes.vecFltComplex;
                        // Limits are kept as double whatever the precision: the largest finite
                        // float and its negation, and 2^-23, the gap between 1 and the next float.
                        ScalarMaxValue = 3.4028234663852886e+38;
                        ScalarMinValue = -3.4028234663852886e+38;
                        ScalarEpsValue = 1.192092896e-07;
                        ScalarMatrixElemTypeId = MatrixElemTypeId.Single;
                        VectorMatrixElemTypeId = MatrixElemTypeId.FVecX;
                        ComplexVectorMatrixElemTypeId = MatrixElemTypeId.CFVecX;
                        ComplexMatrixElemTypeId = MatrixElemTypeId.SingleComplex;
                        break;
                    case ScalarTypes.Double:
                        NativeScalarType = typeof(double);
                        NativeComplexType = typeof(Complex);
                        NativeVectorTypes = BuiltinTypes.vecDouble;
                        NativeComplexVectorTypes = BuiltinTypes.vecComplex;
                        ScalarMatrixElemTypeId = MatrixElemTypeId.Double;
                        ScalarMaxValue = double.MaxValue;
                        ScalarMinValue = double.MinValue;
                        // 2^-52, the gap between 1 and the next double.
                        ScalarEpsValue = 2.220446049250313e-16;
                        VectorMatrixElemTypeId = MatrixElemTypeId.DVecX;
                        ComplexVectorMatrixElemTypeId = MatrixElemTypeId.CDVecX;
                        ComplexMatrixElemTypeId = MatrixElemTypeId.DoubleComplex;
                        break;
                    case ScalarTypes.Half:
                        NativeScalarType = typeof(HalfFloat);
                        NativeComplexType = typeof(HalfFltComplex);
                        NativeVectorTypes = BuiltinTypes.vecHalf;
                        NativeComplexVectorTypes = BuiltinTypes.vecHalfFltComplex;
                        // 65504 is the largest finite half value, and 0.00097656 approximates
                        // 2^-10, the half-precision epsilon.
                        ScalarMaxValue = 65504d;
                        ScalarMinValue = 5.96046448e-08;
                        ScalarEpsValue = 0.00097656;
                        ScalarMatrixElemTypeId = MatrixElemTypeId.Half;
                        VectorMatrixElemTypeId = MatrixElemTypeId.HVecX;
                        ComplexVectorMatrixElemTypeId = MatrixElemTypeId.CHVecX;
                        ComplexMatrixElemTypeId = MatrixElemTypeId.HalfComplex;
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
        }

        public TypeEnvironment Copy()
        {
            // Shallow copy: moduleBuilder and the vector type arrays are shared with the original,
            // while value fields such as the pointer sizes can be changed independently.
            return (TypeEnvironment)MemberwiseClone();
        }

        public PackingSize PackingSize
        {
            // The int is reinterpreted as the Reflection.Emit enum, whose members equal their byte
            // counts, so 8 becomes PackingSize.Size8.
            get { return (PackingSize)packingSize; }
        }

        public Type NativeScalarType { get; private set; }

        public Type NativeComplexType { get; private set; }

        public Type GetNativeVectorType(int N)
        {
            // N is a 1-based lane count: N = 1 reads index 0 and N = 4 reads index 3. N below 1 or
            // past the array length throws.
            return NativeVectorTypes[N - 1];
        }

        /// <summary>
        /// Built in memory (BuiltinTypes), so not serialized: a deserialized environment builds
        /// them again from its scalar type.
        /// </summary>
        [field: NonSerialized]
        public Type[] NativeVectorTypes { get; private set; }

        public Type GetNativeComplexVectorType(int N)
        {
            // Same 1-based indexing as GetNativeVectorType, over the complex vector table.
            return NativeComplexVectorTypes[N - 1];
        }

        [field: NonSerialized]
        public Type[] NativeComplexVectorTypes { get; private set; }

        [OnDeserialized]
        private void RebuildNativeVectorTypes(StreamingContext context)
        {
            // Assigning the deserialized value back to itself runs the setter, which rebuilds the
            // NonSerialized arrays and recomputes the other derived values.
            ScalarType = scalarType;
        }

        internal ModuleBuilder GetModuleBuilder()
        {
            // The lock lets only one thread create the shared assembly. The module check below
            // runs outside it and touches only this instance's field.
            lock (syncRoot)
            {
                if (assemblyBuilder == null)
                {
                    var assemblyName = new AssemblyName("Quasar.StaticTypeSystem");
                    // Run access keeps the assembly in memory only; it is never saved.
                    assemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);
                }
            }
            if (moduleBuilder == null)
            {
                // The incremented counter names the module, so in a single thread the first module
                // is STS1 and the next STS2.
                Interlocked.Increment(ref moduleIndex);
                moduleBuilder = assemblyBuilder.DefineDynamicModule("STS" + moduleIndex);
            }
            return moduleBuilder;
        }

        internal void Reset()
        {
            // Clearing the static field affects every environment. The next GetModuleBuilder call
            // from any of them creates a new assembly, while other instances keep the modules they
            // already hold.
            assemblyBuilder = null;
            moduleBuilder = null;
        }

        public double ScalarMaxValue { get; private set; }

        public double ScalarMinValue { get; private set; }

        public double ScalarEpsValue { get; private set; }

        public MatrixElemTypeId ScalarMatrixElemTypeId { get; private set; }

        public MatrixElemTypeId ComplexMatrixElemTypeId { get; private set; }

        public MatrixElemTypeId VectorMatrixElemTypeId { get; private set; }

        public MatrixElemTypeId ComplexVectorMatrixElemTypeId { get; private set; }

        public static string GetSuffix(ScalarTypes scalarType)
        {
            string suffix;
            switch (scalarType)
            {
                case ScalarTypes.Single:
                    // Single carries no suffix.
                    suffix = string.Empty;
                    break;
                case ScalarTypes.Half:
                    suffix = "H";
                    break;
                case ScalarTypes.Double:
                    suffix = "D";
                    break;
                case ScalarTypes.Any:
                    suffix = "*";
                    break;
                default:
                    throw new NotSupportedException();
            }
            return suffix;
        }

        public string ScalarSuffix
        {
            get { return GetSuffix(ScalarType); }
        }

        public static string GetLibrarySuffix(ScalarTypes scalarType)
        {
            // Adds a dot before non-empty suffixes: Double gives ".D", Half gives ".H", and Single
            // gives an empty string.
            return scalarType == ScalarTypes.Single ? string.Empty : "." + GetSuffix(scalarType);
        }

        public string ScalarLibrarySuffix
        {
            get { return GetLibrarySuffix(ScalarType); }
        }

        /// <summary>
        /// Static lock shared by all instances; it guards only the lazy creation of
        /// assemblyBuilder.
        /// </summary>
        private static object syncRoot = new object();
    }
}
