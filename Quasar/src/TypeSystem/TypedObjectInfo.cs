/*
 * Describes one object type of the language and turns it into native and .NET form. Fields and
 * methods are kept in insertion order, and a base class's fields are copied in ahead of the
 * class's own fields. Finalize computes each field's byte offset, the total size and the
 * alignment. It then emits a sealed value-type struct for the raw data and a container class that
 * holds that struct in a public "data" field. It also builds delegates that create containers and
 * read or write the raw struct, and records both CLR types in a static cache so Get can map them
 * back. Generic types are turned into concrete ones by Instantiate, and the result must be
 * finalized separately before instances can be created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Compiler;
using Quasar.Utils;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// Serializable descriptor of one object type; runtime Types and delegates are marked
    /// NonSerialized, so a deserialized copy has them null until finalized again.
    /// </summary>
    [Serializable]
    public class TypedObjectInfo : ICloneable
    {
        [Flags]
        public enum TypedObjectFlags
        {
            None = 0,
            /// <summary>
            /// Set by the layout pass when a field is held through a pointer-sized reference
            /// (pointers, large matrices, cell matrices, device functions) or an embedded type has
            /// it.
            /// </summary>
            RequiresMarshalling = 1,
            /// <summary>
            /// Set by the layout pass when a field holds a managed-only value (void, string,
            /// untyped object, type info); the raw struct then gets sequential layout.
            /// </summary>
            NoMarshalling = 2,
            /// <summary>
            /// Tested by IsUntyped: such types skip layout and wrap an existing .NET type instead.
            /// </summary>
            UntypedObject = 4,
            Hidden = 8,
            DefaultConstructor = 16,
            Immutable = 32,
            Pinned = 64,
            /// <summary>
            /// A dynamic class: its members are resolved at run time, not analysed statically.
            /// </summary>
            Dynamic = 128,
            /// <summary>
            /// Every field can be handled by .NET operations (no class embedded by value lacks them).
            /// </summary>
            CanGenerateNetOperations = 256,
            /// <summary>
            /// The type is a table of virtual functions, respectively an interface: it gets no
            /// explicit field layout.
            /// </summary>
            IsVTableDefinition = 512,
            IsInterface = 1024,
            /// <summary>
            /// The type is a memory object (a typed array reached through full indirection).
            /// </summary>
            MemObject = 2048,
        }

        /// <summary>
        /// Name of the single public field in the container class that holds the raw struct.
        /// </summary>
        public const string DATA_NAME = "data";
        /// <summary>
        /// Suffix of the emitted container class name.
        /// </summary>
        public const string CONTAINER_NAME = "container";

		/// <summary>
		/// Maps both the container type and the raw type of every finalized typed object back to
		/// its descriptor; written under syncRoot.
		/// </summary>
		static Cache<Type, TypedObjectInfo> store = new Cache<Type, TypedObjectInfo>();
        private static object syncRoot = new object();

        /// <summary>
        /// The parameterless descriptor is named "nullptr"; SpecificationMatches accepts a type of
        /// that name wherever Match_CanBeZero is requested.
        /// </summary>
        public TypedObjectInfo()
        {
            this.name = "nullptr";
            this.fields = new OrderedDictionary<string, TypedFieldInfo>();
            this.methods = new OrderedDictionary<string, TypedMethodInfo>();
        }

		public TypedObjectInfo(string module_name, string name, int ip)
		{
			this.module_name = module_name;
			this.ip = ip;
			this.name = name;
            this.fields = new OrderedDictionary<string, TypedFieldInfo>();
            this.methods = new OrderedDictionary<string, TypedMethodInfo>();
		}

		public TypedObjectInfo(string module_name, string name)
			: this(module_name, name, 0)
		{
		}

        /// <summary>
        /// Copies identity, layout results, flags and raw accessors; the fields dictionary goes
        /// through its Clone, while the methods dictionary and generic data are shared with the
        /// original. baseClass, context_name, alignmentSize, layoutData, create and the dynamic
        /// delegates stay at their defaults.
        /// </summary>
        private TypedObjectInfo(TypedObjectInfo original)
        {
            this.module_name = original.module_name;
            this.ip = original.ip;
            this.name = original.name;
            this.fields = (OrderedDictionary<string, TypedFieldInfo>)original.fields.Clone();
            this.containerType = original.containerType;
            this.rawType = original.rawType;
            this.flags = original.flags;
            this.marshalledSize = original.marshalledSize;
            this.getRaw = original.getRaw;
            this.setRaw = original.setRaw;
            this.genericTypeParams = original.genericTypeParams;
            this.genericBaseClass = original.genericBaseClass;
            this.methods = original.methods;
        }

        public OrderedDictionary<string, TypedFieldInfo> fields { get; private set; }
        public OrderedDictionary<string, TypedMethodInfo> methods { get; private set; }

        public TypedObjectInfo Copy()
        {
            return new TypedObjectInfo(this);
        }

        public string module_name;
		public string name;
		public string context_name;
		public int ip;
		[NonSerialized]
		public Type containerType;
		[NonSerialized]
		public Type rawType;
        public TypedObjectFlags flags;
		/// <summary>
		/// Byte size of the native layout, rounded up to alignmentSize; set by
		/// UnsafeFinalizeCalculateFieldOffsets and used as the explicit struct size.
		/// </summary>
		public int marshalledSize;
        /// <summary>
        /// Largest alignment of any field laid out, at least 1; an embedding type uses it to align
        /// this type's field.
        /// </summary>
        public int alignmentSize;
		public TypeParameter[] genericTypeParams;
		public TypedObjectInfo genericBaseClass;
        /// <summary>
        /// Set once by InheritFrom; its container type becomes the parent class of this type's
        /// container at finalization.
        /// </summary>
        TypedObjectInfo baseClass;
	    [NonSerialized]
		public object layoutData;
		[NonSerialized]
		public GetRawDelegate getRaw;
		[NonSerialized]
		public SetRawDelegate setRaw;
		[NonSerialized]
		CreateDelegate create;
		[NonSerialized]
		public DynamicCallDelegate dynamicMethodCall;
		[NonSerialized]
		public DynamicCallDelegate dynamicFieldGet;
		[NonSerialized]
		public DynamicCallDelegate dynamicFieldSet;

		public override int GetHashCode()
		{
            // The hash uses only name and module, the same members that Equals compares.
            return (this.module_name == null ? 0 : this.module_name.GetHashCode()) ^ (this.name == null ? 0 : this.name.GetHashCode());
		}

		public int GenericTypeParamCount
		{
			get { 
                return genericTypeParams != null ? genericTypeParams.Length : 0; 
            }
		}

        public static Type GetType(TypeEnvironment typeEnvironment, string name)
		{
		    // Only the part before the first comma is looked up, e.g. "m_Vec, extra" searches the
		    // module for "m_Vec".
		    var nameParts = name.Split(',');
			var moduleName = nameParts [0];
			return typeEnvironment.GetModuleBuilder ().GetType (moduleName);
		}

		public TypedFieldInfo this [string name]
		{
			get
			{
				return this.fields[name];
			}
		}

		/// <summary>
		/// True once a container type exists; finalization of both typed and untyped objects sets
		/// it.
		/// </summary>
		public bool IsFinalized
		{
			get { return containerType != null; }
		}

		public bool IsUntyped
		{
			get { return (this.flags & TypedObjectFlags.UntypedObject) > 0; }
		}

        /// <summary>
        /// UnsafeFinalize locks syncRoot again to register the types; Monitor locks are reentrant,
        /// so the nested lock on the same thread does not block.
        /// </summary>
        public void Finalize(Type containerBaseType, Type rawType, QTypeInfo[] typeParameters, TypeEnvironment env)
		{
			lock (syncRoot)
				this.UnsafeFinalize (containerBaseType, rawType, env, typeParameters);
		}
		
        /// <summary>
        /// Builds the raw struct and container unless types with the generated names already exist
        /// in the dynamic module, in which case they are reused. The order matters: offsets before
        /// struct emission, container before the delegates, delegates before registration.
        /// </summary>
        private void UnsafeFinalize(Type containerBaseType, Type rawType, TypeEnvironment env, QTypeInfo[] typeParameters)
		{
			if (this.IsUntyped) 
			{
				UnsafeFinalizeUntypedObject(containerBaseType, rawType);
				return;
			}

		    // The container then derives from the base class's container, so the base must be
		    // finalized first.
		    if (this.baseClass != null)
		        containerBaseType = this.baseClass.containerType;

			string rawTypeName;
            bool typeExists = false;
            
            if (rawType == null)
            {
                // Example: module "m", name "Vec" and one type parameter whose raw type is Single
                // give "m_Vec$Single". With an empty array no suffix is added; the array itself
                // must not be null here.
                StringBuilder sb = new StringBuilder(this.module_name + "_" + this.name);
                if (typeParameters.Length > 0)
                {
                    foreach (var tp in typeParameters)
                    {
                        sb.Append("$");
                        sb.Append(tp.GetRawType(env, true).Name);
                    }
                }
                rawTypeName = sb.ToString();

                rawType = env.GetModuleBuilder().Assembly.GetType(rawTypeName);
                // Runs in both branches: the offsets, the size and the marshalling flags are
                // needed by UnsafeConstructType and by embedding types, even when the raw type
                // already exists.
                UnsafeFinalizeCalculateFieldOffsets(env);
                if (rawType != null)
                {
                    // Container names repeat the module prefix, e.g. "m_m_Vec$Single_container";
                    // reusing both types keeps the same names from being defined twice in the
                    // module.
                    this.containerType = env.GetModuleBuilder().Assembly.GetType(module_name + "_" + rawTypeName + "_" + CONTAINER_NAME);
                    this.rawType = rawType;
                    typeExists = true;
                }
                else
                    rawType = this.UnsafeConstructType(rawTypeName, env);
            }
            else
            {
                rawTypeName = rawType.Name;
                UnsafeFinalizeCalculateFieldOffsets(env);
            }

            this.rawType = rawType;
            
            if (!typeExists)
            {
                // A public class whose only added member is the raw struct in "data"; CreateType
                // also gives it the default parameterless constructor that the create delegate
                // calls.
                var proxyContainer = env.GetModuleBuilder().DefineType(this.module_name + "_" + rawTypeName + "_" + CONTAINER_NAME, TypeAttributes.Public | TypeAttributes.Serializable, containerBaseType);
                proxyContainer.DefineField(DATA_NAME, rawType, FieldAttributes.Public);
                this.containerType = proxyContainer.CreateType();
            }

            this.UnsafeSetGettersSetters(env);

            lock (syncRoot)
            {
                // Both keys are needed because callers may hold either the container or the raw
                // CLR type when calling Get.
                store[this.containerType] = this;
                store[this.rawType] = this;
            }
		}

	    void UnsafeSetGettersSetters(TypeEnvironment env)
	    {
	        // Each dynamic method is owned by containerType so its IL can reach the container's
	        // constructor and data field.
	        var cm = new DynamicMethod(name + "_ctor", typeof(QTypedObject), null, containerType);
            var gen = cm.GetILGenerator();
            gen.Emit(OpCodes.Newobj, containerType.GetConstructor(Type.EmptyTypes));
            gen.Emit(OpCodes.Ret);
            create = (CreateDelegate)cm.CreateDelegate(typeof(CreateDelegate));
	       
            var dataField = containerType.GetField(DATA_NAME, BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetField);
            var dyngr = new DynamicMethod(name + "_graw", typeof(object), new Type[] { typeof(QTypedObject) }, containerType);
            var gen2 = dyngr.GetILGenerator();
            gen2.Emit(OpCodes.Ldarg_0);
            gen2.Emit(OpCodes.Castclass, containerType);
            gen2.Emit(OpCodes.Ldfld, dataField);
            // For a value-type raw struct the result is a boxed copy; changing it does not affect
            // the object until it is written back with setRaw.
            gen2.Emit(OpCodes.Box, rawType);
            gen2.Emit(OpCodes.Ret);
            getRaw = (GetRawDelegate)dyngr.CreateDelegate(typeof(GetRawDelegate));

            var dynsr = new DynamicMethod(name + "_sraw", null, new Type[] { typeof(QTypedObject), typeof(object) }, containerType);
            var gen3 = dynsr.GetILGenerator();
            gen3.Emit(OpCodes.Ldarg_0);
            gen3.Emit(OpCodes.Castclass, containerType);
            gen3.Emit(OpCodes.Ldarg_1);
            // Unbox_Any needs the boxed value to be exactly rawType, otherwise the call throws
            // InvalidCastException.
            gen3.Emit(OpCodes.Unbox_Any, rawType);
            gen3.Emit(OpCodes.Stfld, dataField);
            gen3.Emit(OpCodes.Ret);
            setRaw = (SetRawDelegate)dynsr.CreateDelegate(typeof(SetRawDelegate));
	        
            foreach (var __field in fields.Values)
            {
                // A fresh local per iteration so each lazy adapter captures its own field;
                // existing adapters are kept.
                var _field = __field;
                if (_field.adapter == null)
                {
                    _field.adapter = new Lazy<GenericTypes.FieldAdapter>(() => GenericTypes.BuildFieldAdapter(this, _field, env));
                }
            }
	    }

	    private Type UnsafeConstructType(string typeName, TypeEnvironment env)
	    {
	        TypeBuilder proxyRaw;
	        TypeAttributes attribs;
	        bool manualPad = false;
	        // Explicit layout is used only when the layout pass set neither marshalling flag. Such
	        // types hold only scalars, small matrices and embedded structs of the same kind.
	        if ((this.flags & (TypedObjectFlags.RequiresMarshalling | TypedObjectFlags.NoMarshalling)) == 0)
	        {
	            // On Mono the struct gets sequential layout instead, with padding inserted by hand
	            // below; manualPad records that choice.
	            if (!(manualPad = RuntimeSystem.IsMono()))
	            {
	                attribs = TypeAttributes.ExplicitLayout;
	                
	                // The struct size is forced to marshalledSize, so trailing alignment padding
	                // is part of the type.
	                proxyRaw = env.GetModuleBuilder().DefineType(typeName, TypeAttributes.Public | TypeAttributes.Serializable | TypeAttributes.ExplicitLayout | TypeAttributes.Sealed, typeof(ValueType), env.PackingSize, marshalledSize);
	            }
	            else
	            {
	                attribs = TypeAttributes.SequentialLayout;
	                proxyRaw = env.GetModuleBuilder().DefineType(typeName, TypeAttributes.Public | TypeAttributes.Serializable | TypeAttributes.SequentialLayout | TypeAttributes.Sealed, typeof(ValueType), env.PackingSize);
	            }
	        }
	        else
	        {
	            attribs = TypeAttributes.SequentialLayout;
	            proxyRaw = env.GetModuleBuilder().DefineType(typeName, TypeAttributes.Public | TypeAttributes.Serializable | TypeAttributes.SequentialLayout | TypeAttributes.Sealed, typeof(ValueType), env.PackingSize);
	        }

	        ConstructorInfo marshallingConstructor = null;
	        // The FieldOffsetAttribute(int) constructor is needed only with explicit layout, to
	        // pin each field at its computed offset.
	        if (attribs == TypeAttributes.ExplicitLayout)
	            marshallingConstructor = typeof(FieldOffsetAttribute).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, new Type[] { typeof(Int32) }, null);

            int current = 0;
	        int pad = 0;
    	    foreach (var field in this.GetFields(false))
	        {
                if (manualPad)
                {
                    // Fills the gap before a field with private float fields in 4-byte steps.
                    // Example: previous field ends at 4 and the next offset is 16, giving
                    // $pad0..$pad2 at 4, 8 and 12. A gap smaller than 4 bytes is left to the
                    // packing.
                    while (current < field.offset)
                        if (field.offset - current >= 4)
                        {
                            proxyRaw.DefineField("$pad" + pad++, typeof(float), FieldAttributes.Private);
                            current += 4;
                        }
                        else
                            break;
                }

	            FieldBuilder fb;
	            switch (field.type.typeSpec)
	            {
                    case QValue.Types.QVT_VOID:
		                fb = proxyRaw.DefineField(field.name, typeof(QValue), FieldAttributes.Public);
		                break;

                    case QValue.Types.QVT_SCALAR:
                    case QValue.Types.QVT_COMPLEXSCALAR:
                    case QValue.Types.QVT_STRING:
		                fb = proxyRaw.DefineField(field.name, field.type.GetRawType(env, false), FieldAttributes.Public);
		                break;

                    case QValue.Types.QVT_MATRIX:
                    {
                        // The limit of 64 elements must stay the same as in
                        // UnsafeFinalizeCalculateFieldOffsets: small matrices are stored inline by
                        // value, larger or unsized ones as a Matrix reference.
                        var size = field.type.InferMatrixSize();
                        int prod;
                        if (size != null && (prod = CoreUtils.Prod(size)) <= 64)
                            fb = proxyRaw.DefineField(field.name, field.type.GetRawType(env, true), FieldAttributes.Public);
                        else
                            fb = proxyRaw.DefineField(field.name, typeof(Matrix), FieldAttributes.Public);
                        break;
                    }

                    case QValue.Types.QVT_COMPLEXMATRIX:
                    {
                        var size = field.type.InferMatrixSize();
                        int prod;
                        if (size != null && (prod = CoreUtils.Prod(size)) <= 64)
                            fb = proxyRaw.DefineField(field.name, field.type.GetRawType(env, true), FieldAttributes.Public);
                        else
                            fb = proxyRaw.DefineField(field.name, typeof(ComplexMatrix), FieldAttributes.Public);
                        break;
                    }

                    case QValue.Types.QVT_CELLMATRIX:
		                fb = proxyRaw.DefineField(field.name, typeof(Matrix), FieldAttributes.Public);
		                break;

	                case QValue.Types.QVT_TYPEDOBJECT:
	                    if (field.type.IsPointer)
	                        fb = proxyRaw.DefineField(field.name, typeof(QTypedObject), FieldAttributes.Public);
	                    else
	                    {
	                        var type = field.type.typedObjectDef as TypedObjectInfo;
                            // An embedded type must already be finalized to supply its raw struct;
                            // a type that embeds itself by value never is, so it is rejected here.
                            if (!type.IsFinalized)
                                throw new InvalidOperationException(String.Format("Could not layout the recursive data type '{0}', because its size appears to be infinite. Are you missing a pointer (^{0})?", type.name));
	                        fb = proxyRaw.DefineField(field.name, type.rawType, FieldAttributes.Public);
	                    }
	                    break;

					case QValue.Types.QVT_LAMBDAEXPRESSION:
						fb = proxyRaw.DefineField(field.name, typeof(QLambdaExpression), FieldAttributes.Public);
						break;

                    case QValue.Types.QVT_UNTYPEDOBJECT:
                        fb = proxyRaw.DefineField(field.name, typeof(QObject), FieldAttributes.Public);
		                break;

                    case QValue.Types.QVT_TYPEINFO:
                        fb = proxyRaw.DefineField(field.name, typeof(QTypeInfo), FieldAttributes.Public);
                        break;

		            default:
	                    throw new NotSupportedException();
	            }

	            // With explicit layout each field is pinned at its computed offset; with
	            // sequential layout the offsets only drive the padding above.
	            if (attribs == TypeAttributes.ExplicitLayout)
	            {
	                CustomAttributeBuilder attribBuilder = new CustomAttributeBuilder(marshallingConstructor,
	                                                                                   new object[] { field.offset });
	                fb.SetCustomAttribute(attribBuilder);
	            }

                // Tracks the end of the last field so the next padding run starts there.
                current = field.offset + field.size;
	        }
                     
	        return proxyRaw.CreateType();
	    }

        private void UnsafeFinalizeCalculateFieldOffsets(TypeEnvironment env)
        {
            int fieldAlignment;

            // Results are reset on every run, so recomputation after changes starts from scratch;
            // a base class's fields occupy the first marshalledSize bytes.
            this.marshalledSize = 0;
            flags &= ~(TypedObjectFlags.RequiresMarshalling | TypedObjectFlags.NoMarshalling);
            this.alignmentSize = 1;

            if (this.baseClass != null)
                this.marshalledSize = this.baseClass.marshalledSize;
            
            foreach (var field in GetFields(false))
            {
                // A fixed offset moves the cursor there, but the alignment steps below can still
                // push it further.
                if ((field.flags & TypedFieldFlags.HasFixedOffset) > 0)
                    (marshalledSize) = field.offset;

                field.offset = marshalledSize;

                switch (field.type.typeSpec)
	            {
                    case QValue.Types.QVT_SCALAR:
	                    if ((field.type.flags & QTypeInfo.Flags.Integer) == 0)
	                    {
	                        // Floating scalars take their width from the precision bits; without
	                        // explicit precision the environment's scalar type decides, and any
	                        // other setting falls back to the half-float size.
	                        switch (field.type.flags & QTypeInfo.Flags.Float_PrecisionMask)
	                        {
	                            case QTypeInfo.Flags.Float_Single:
	                                field.size = fieldAlignment = 4;
	                                break;

	                            case QTypeInfo.Flags.Float_Double:
	                                field.size = fieldAlignment = 8;
	                                break;

	                            case QTypeInfo.Flags.Float_Half:
	                                field.size = fieldAlignment = Marshal.SizeOf(typeof(HalfFloat));
	                                break;

	                            default:
	                                if (env.ScalarType == ScalarTypes.Single)
	                                    goto case QTypeInfo.Flags.Float_Single;
	                                else if (env.ScalarType == ScalarTypes.Double)
	                                    goto case QTypeInfo.Flags.Float_Double;
	                                goto case QTypeInfo.Flags.Float_Half;
	                        }
	                    }
	                    else
	                    {
	                        switch (field.type.flags & QTypeInfo.Flags.Integer_PrecisionMask)
	                        {
	                            case QTypeInfo.Flags.Integer_int8:
	                            case QTypeInfo.Flags.Integer_uint8:
	                                field.size = fieldAlignment = 1;
	                                break;
	                            case QTypeInfo.Flags.Integer_int16:
	                            case QTypeInfo.Flags.Integer_uint16:
	                                field.size = fieldAlignment = 2;
	                                break;

	                            // An integer with no precision bits counts as 32-bit.
	                            case QTypeInfo.Flags.None:
	                            case QTypeInfo.Flags.Integer_int32:
	                            case QTypeInfo.Flags.Integer_uint32:
	                                field.size = fieldAlignment = 4;
	                                break;

	                            case QTypeInfo.Flags.Integer_int64:
	                            case QTypeInfo.Flags.Integer_uint64:
	                                field.size = fieldAlignment = 8;
	                                break;

	                            default:
	                                throw new NotSupportedException();
	                        }
	                    }
	                    break;

                    case QValue.Types.QVT_COMPLEXSCALAR:
	                    // Aligned like one native scalar and twice as large, e.g. 8-byte alignment
	                    // and 16 bytes for a double-based environment.
	                    fieldAlignment = Marshal.SizeOf(env.NativeScalarType);
                        field.size = 2 * fieldAlignment;
	                    break;

                    case QValue.Types.QVT_MATRIX:
                        field.size = field.type.GetMarshalledSize(env);
                        var size = field.type.InferMatrixSize();
                        int prod;
                        // Inline matrices of 2, 4 or 8 elements align to their whole size, up to
                        // 16 bytes; other small sizes align to one element, e.g. a 3-element
                        // vector of 4-byte floats aligns to 4.
                        if (size != null && (prod = CoreUtils.Prod(size)) <= 64)
                        {
                            if (prod == 2 || prod == 4 || prod == 8)
	                            fieldAlignment = Math.Min(16, field.size);
                            else
                                fieldAlignment = field.type.GetElementType().GetMarshalledSize(env);

                            marshalledSize = field.offset = Align(marshalledSize, fieldAlignment);
                        }
                        else
                        {
                            // Larger or unsized matrices are held through a pointer-sized
                            // reference and mark the type as needing marshalling.
                            fieldAlignment = env.targetPtrSize;
                            marshalledSize = field.offset = QTypedObject.Align(marshalledSize, env);
                            flags |= TypedObjectFlags.RequiresMarshalling;
                        }
                        break;

                    case QValue.Types.QVT_COMPLEXMATRIX:
                        field.size = field.type.GetMarshalledSize(env);
                        var size2 = field.type.InferMatrixSize();
                        if (size2 != null && (prod = CoreUtils.Prod(size2)) <= 64)
                        {
                            fieldAlignment = Marshal.SizeOf(env.NativeScalarType);
                            marshalledSize = field.offset = Align(marshalledSize, fieldAlignment);
                        }
                        else
                        {
                            fieldAlignment = env.targetPtrSize;
                            marshalledSize = field.offset = QTypedObject.Align(marshalledSize, env);
                            flags |= TypedObjectFlags.RequiresMarshalling;
                        }
                        break;

                    case QValue.Types.QVT_CELLMATRIX:
                        field.size = field.type.GetMarshalledSize(env);
                        fieldAlignment = env.targetPtrSize;
                        marshalledSize = field.offset = QTypedObject.Align(marshalledSize, env);
                        flags |= TypedObjectFlags.RequiresMarshalling;
                        break;

	                case QValue.Types.QVT_TYPEDOBJECT:
	                    if (field.type.IsPointer)
	                    {
	                        fieldAlignment = field.size = env.targetPtrSize;
                            marshalledSize = field.offset = QTypedObject.Align(marshalledSize, env);

	                        flags |= TypedObjectFlags.RequiresMarshalling;
	                    }
	                    else
	                    {
	                        var type = field.type.typedObjectDef as TypedObjectInfo;
	                        field.size = type.marshalledSize;
	                        fieldAlignment = type.alignmentSize;

	                        marshalledSize = field.offset = Align(marshalledSize, fieldAlignment);

	                        // An embedded struct passes its marshalling requirement on to the type
	                        // containing it.
	                        flags |= type.flags & TypedObjectFlags.RequiresMarshalling;
	                    }
	                    break;

					case QValue.Types.QVT_LAMBDAEXPRESSION:
						// Only device functions get a pointer-sized native slot; other function
						// values are handled like the managed-only types below.
						if ((field.type as FunctionTypeInfo)?.functionType == FunctionTypes.DeviceFunction)
						{
							fieldAlignment = env.targetPtrSize;
							marshalledSize = field.offset = QTypedObject.Align(marshalledSize, env);
							field.size = field.type.GetMarshalledSize(env);
							flags |= TypedObjectFlags.RequiresMarshalling;
						}
						else
						{
							goto case QValue.Types.QVT_VOID;
						}
						break;

			        case QValue.Types.QVT_VOID:
			        case QValue.Types.QVT_STRING:
			        case QValue.Types.QVT_UNTYPEDOBJECT:
			        case QValue.Types.QVT_TYPEINFO:
	                    // A managed-only field ends the pass at once: later fields keep their
	                    // previous offsets, and the final round-up below is skipped.
	                    this.flags = (this.flags & ~TypedObjectFlags.RequiresMarshalling) | TypedObjectFlags.NoMarshalling;
			            return;

		            default:
			            throw new NotImplementedException();
	            }
                
                // With a packing size of 1, fields follow each other with no gaps.
                if (env.packingSize == 1)
                    fieldAlignment = 1;

                // Example with no base class and packing above 1: an int8 then a double. The int8
                // ends at 1; the double is placed at Align(1,8)=8 and ends at 16, and the final
                // size is Align(16,8)=16.
                marshalledSize = field.offset = Align(marshalledSize, fieldAlignment);
                marshalledSize += field.size;
                marshalledSize = Align(marshalledSize, fieldAlignment);
                alignmentSize = Math.Max(alignmentSize, fieldAlignment);
            }

            // Rounds the total to the largest field alignment so arrays of this type keep every
            // element aligned.
            marshalledSize = Align(marshalledSize, alignmentSize);
        }

	    /// <summary>
	    /// Untyped objects wrap an existing .NET type: container and raw type are taken as given,
	    /// and members are reached through adapters built from the bound .NET members.
	    /// </summary>
	    void UnsafeFinalizeUntypedObject (Type containerBaseType, Type rawType)
		{
			this.containerType = containerBaseType;
			this.rawType = rawType;
            foreach (var _field in fields.Values)
            {
                // Fields with no bound member are left without an adapter.
                if (_field.adapter == null)
                {
                    if (_field.boundField != null)
                    {
                        MemberInfo boundField = _field.boundField;
                        // boundField is copied to a local so the lazy adapter captures this
                        // field's member.
                        _field.adapter = new Lazy<GenericTypes.FieldAdapter>(() => GenericTypes.BuildFieldAdapter(containerBaseType, boundField));
                    }
                }
            }
            foreach (var _method in methods.Values)
            {
                if (_method.adapter == null)
                {
                    var __method = _method;
                    _method.adapter = new Lazy<MethodCallDelegate>(() => GenericTypes.BuildMethodAdapter<MethodCallDelegate>(containerBaseType, null, __method.boundMethod, __method.flags));
                }
            }
		}

		/// <summary>
		/// Rounds size up to a multiple of alignmentSize, which must be a power of two for the bit
		/// mask to work, e.g. Align(5,4)=(5+3)&amp;~3=8 and Align(8,4)=8.
		/// </summary>
		static int Align(int size, int alignmentSize)
        {
            size = (size + alignmentSize - 1) & ~(alignmentSize - 1);
            return size;
        }
        
        /// <summary>
        /// Size of the raw struct as the runtime lays it out; needs a finalized type, as rawType is
        /// null before.
        /// </summary>
        public int GetManagedSize()
        {
            return Marshal.SizeOf(rawType);
        }

		/// <summary>
		/// Typed objects come from the emitted create delegate, so the type must be finalized
		/// first. addRef increments the count only on IRefCountable results. T must fit the
		/// produced object, or the cast throws.
		/// </summary>
		public T CreateInstance<T>(IComputationEngine engine, bool addRef, QTypeInfo typeInfo = null)
		{
			if (!this.IsUntyped)
            {
				var obj = create();
                if (typeInfo != null)
                    obj.typeInfo = typeInfo;
                if (addRef && obj is IRefCountable)
					((IRefCountable)obj).Addref();
				return (T)(object)obj;
			}
		    
			// A bound .NET class (a QObject subclass) is built by its public parameterless
			// constructor, so that its members work on a real instance.
			if (containerType != null && containerType != typeof(QObject) && typeof(QObject).IsAssignableFrom(containerType) && containerType.GetConstructor(Type.EmptyTypes) != null)
			{
				var inst = (QObject)Activator.CreateInstance(containerType);
				if (addRef)
					inst.Addref();
				return (T)(object)inst;
			}
			// Otherwise a plain QObject is made, described by the given type info or a new untyped
			// one that points back at this descriptor.
			return (T)(object)new QObject(engine, typeInfo ?? new QTypeInfo { typeSpec = QValue.Types.QVT_UNTYPEDOBJECT, typedObjectDef = this }, addRef, true);
		}

	    public QTypedObject CreateInstanceFromRaw(object rawData, bool addRef)
	    {
	        // Creates the container, then overwrites its raw struct with rawData, which must be a
	        // boxed value of rawType, before the instance's OnCreatedFromRaw runs.
	        var inst = this.CreateInstance<QTypedObject>(CoreLibrary.ComputationEngine, addRef, null);
	        setRaw(inst, rawData);
	        inst.OnCreatedFromRaw();
	        return inst;
	    }

		public QTypeInfo GetInstanceType()
		{
            // Each call returns a new QTypeInfo, so changes to the result (as
            // GetPointerReferenceType makes) do not touch other callers.
            return new QTypeInfo((IsUntyped) ? QValue.Types.QVT_UNTYPEDOBJECT : QValue.Types.QVT_TYPEDOBJECT) {typedObjectDef = this};
		}

	    public Type GetRawType(TypeEnvironment env)
	    {
	        if (rawType == null)
	            throw new InvalidOperationException(string.Format("Internal runtime error: type not finalized: {0}!", name));

	        return rawType;
	    }

        public QTypeInfo GetPointerReferenceType()
        {
            var rv = this.GetInstanceType();
            rv.flags |= QTypeInfo.Flags.PointerReference;
            return rv;
        }

        /// <summary>
        /// The index is the dictionary count before insertion, e.g. the third field added gets
        /// index 2. A duplicate name leaves the dictionary unchanged and returns false.
        /// </summary>
        public bool AddField(TypedFieldInfo fieldInfo)
		{
			if (!this.fields.ContainsKey(fieldInfo.name))
			{
                fieldInfo.index = fields.Count;
				this.fields.Add(fieldInfo.name, fieldInfo);
				return true;
			}
			return false;
		}

		public bool AddMethod(TypedMethodInfo methodInfo)
		{
		    if (!methods.ContainsKey(methodInfo.name))
			{
				this.methods.Add(methodInfo.name, methodInfo);
				return true;
			}
			return false;
		}

		public bool IsGeneric
		{
			get 
			{
				return this.genericTypeParams != null && this.genericTypeParams.Length > 0; 
			}
		}

		public override string ToString()
		{
			return this.name;
		}

		public static implicit operator QValue(TypedObjectInfo info)
		{
			return new QValue(QValue.Types.QVT_TYPEINFO, info.GetInstanceType());
		}

		/// <summary>
		/// Only types registered by finalization are found; anything else throws ArgumentException.
		/// </summary>
		public static QTypeInfo Get(Type type)
		{
			TypedObjectInfo ti;
			if (store == null || !store.TryGetValue(type, out ti))
			{
				throw new ArgumentException("The specified type has not been registered!");
			}
			return ti.GetInstanceType();
		}

        public TypedObjectInfo BaseClass
        {
            get { return this.baseClass; }
        }

        /// <summary>
        /// The base's fields are appended to the current dictionary, and GetFields(false) later
        /// skips that many leading entries. So this must run before the class's own fields are
        /// added, and at most once. Untyped objects keep their own fields only.
        /// </summary>
        public void InheritFrom(TypedObjectInfo entity)
        {
            if (this.baseClass != null)
                throw new ArgumentException("This class already has a base class!");

            if ((this.flags & TypedObjectFlags.UntypedObject) == 0)
            {
                foreach (var kvp in entity.fields)
	                this.fields.Add(kvp.Key, kvp.Value);
            }

            this.baseClass = entity;
        }

        /// <summary>
        /// Yields the direct base first, then each ancestor up the chain.
        /// </summary>
        public IEnumerable<TypedObjectInfo> BaseClasses
        {
            get
            {
                var cur = this.baseClass;
                while (cur != null)
                {
                    yield return cur;
                    cur = cur.baseClass;
                }
            }
        }

        /// <summary>
        /// True whenever genericTypeParams is set, even to an empty array, whereas IsGeneric also
        /// requires at least one parameter.
        /// </summary>
        public bool IsDynamic
        {
            get { return this.genericTypeParams != null; }
        }

        /// <summary>
        /// Identity is name plus module only; copies and generic instantiations keep the name and
        /// module of their source, so Equals treats them as equal to it.
        /// </summary>
        public override bool Equals(object obj)
        {
            var tobj = obj as TypedObjectInfo;
            if (tobj == null)
                return false;

            if (tobj.name != name || tobj.module_name != module_name)
                return false;

            return true;
        }

        /// <summary>
        /// Checks, in order: same type; this type is an ancestor of b; b is "nullptr" and zero is
        /// allowed; b was instantiated from this generic; both were instantiated from the same
        /// generic. In the last case every argument pair must match better than
        /// TypeParameterMismatch, and differing argument counts give a mismatch. Anything else is a
        /// class mismatch.
        /// </summary>
        public TypeComparisonResult SpecificationMatches(TypedObjectInfo b, QTypeInfo[] aTypeParams, QTypeInfo[] bTypeParams, QTypeInfo.Flags flags)
        {
            var a = this;
            if (a.Equals(b))
                return TypeComparisonResult.Comply;
            if (b.BaseClasses.Contains(a))
                return TypeComparisonResult.Comply;
            if ((flags & QTypeInfo.Flags.Match_CanBeZero) > 0 && b.name == "nullptr")
                return TypeComparisonResult.Comply;

            if (b.genericBaseClass != null && b.genericBaseClass.Equals(a))
                return TypeComparisonResult.Comply;

            if (b.genericBaseClass != null && genericBaseClass != null && b.genericBaseClass.Equals(genericBaseClass))
            {
                if (aTypeParams.Length == bTypeParams.Length)
                {
                    for (int i = 0; i < aTypeParams.Length; i++)
                        if (aTypeParams[i].SpecificationMatches(bTypeParams[i]) >= TypeComparisonResult.TypeParameterMismatch)
                            return TypeComparisonResult.TypeParameterMismatch;
                    
                    return TypeComparisonResult.Comply;
                }

                return TypeComparisonResult.TypeParameterMismatch;
            }
            
            return TypeComparisonResult.ClassTypeMismatch;
        }
        
        /// <summary>
        /// Builds a concrete type from this generic definition. The copy loses its runtime types
        /// and parameters, points back through genericBaseClass, and gets fields re-created with
        /// each parameter name replaced by the given type. The result must be finalized before use.
        /// </summary>
        public QTypeInfo Instantiate(Action<QTypeInfo> registerType, TypeCache typeCache, params QTypeInfo[] instanceTypeParams)
        {
            if (!IsGeneric)
                throw new InvalidOperationException(String.Format("Type '{0}' is not a generic type and cannot contain parameters!", ToString()));

            if (instanceTypeParams.Length != GenericTypeParamCount)
                throw new InvalidOperationException(String.Format("Type '{0}': incorrect number of generic parameters (expected: {1})!", ToString(), GenericTypeParamCount));

            var newTypeInfo = Copy();
            newTypeInfo.containerType = null;
            newTypeInfo.rawType = null;
            newTypeInfo.genericTypeParams = null;
            newTypeInfo.getRaw = null;
            newTypeInfo.fields = new OrderedDictionary<string, TypedFieldInfo>();
            newTypeInfo.genericBaseClass = this;
            
            var rv = newTypeInfo.GetInstanceType();
            rv.typeParameters = instanceTypeParams;

            // The new type is handed to registerType before its fields are added.
            if (registerType != null)
                registerType(rv);

            var lookup = new Dictionary<string, QTypeInfo>();
            for (int i = 0; i < GenericTypeParamCount; i++)
                lookup.Add(genericTypeParams[i].name, instanceTypeParams[i]);

            // The resolver maps parameter names to arguments by position, e.g. parameter T at
            // position 0 maps to instanceTypeParams[0]; unknown names report false.
            var resolver = new QTypeInfo.ParametericTypeResolver((TypeParameter tp, out QTypeInfo typeInfo) =>
            {
                if (lookup.TryGetValue(tp.name, out typeInfo))
                    return true;
                return false;
            });

            // Fields come from this definition's dictionary and go through AddField, so the new
            // type numbers them again from 0.
            foreach (var field in fields.Values)
                newTypeInfo.AddField(new TypedFieldInfo(field.name, field.type.SpecializeType(resolver, typeCache), field.flags));

            return rv;
        }

        /// <summary>
        /// With no type parameters the same descriptor is returned. Otherwise a copy without
        /// runtime types, raw getter or field adapters is returned, so finalizing it builds them
        /// again.
        /// </summary>
        public TypedObjectInfo SpecializeType(QTypeInfo.ParametericTypeResolver typeResolver, QTypeInfo[] typeParameters, TypeCache typeCache)
        {
            if (typeParameters.Length == 0)
                return this;

            var newObject = Copy();
            newObject.rawType = null;
            newObject.containerType = null;
            newObject.getRaw = null;
            foreach (var field in newObject.fields.Values)
                field.adapter = null;
            return newObject;
        }

        public IEnumerable<TypedFieldInfo> GetFields(bool flattenHierarchy)
        {
            // Without flattening, the base class's fields, which InheritFrom placed first, are
            // skipped, e.g. 2 inherited of 5 total yields the last 3.
            if (flattenHierarchy || this.baseClass == null)
                return this.fields.Values;

            return this.fields.Values.Skip(this.baseClass.fields.Count);
        }

        /// <summary>
        /// Same as Copy, with the same members carried over or left at their defaults.
        /// </summary>
        public object Clone()
        {
            return Copy();
        }
    }
}
