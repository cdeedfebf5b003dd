/*
 * Holds a script-visible object: a dictionary of dynamic members plus typed fields and methods
 * described by a QTypeInfo. The QTypeInfo is looked up from a static table keyed by .NET type.
 * That table is filled by ModuleImporterCallback when a module is imported, and an object whose
 * type is missing triggers an import of its own assembly. Member reads, writes, and method calls
 * try the dynamic dictionary, then typed fields or methods, then the type's dynamic hooks,
 * exchanging results through the engine's evaluation stack. Members hold one reference on each
 * ref-counted value, and Dispose releases them. Serialization and enumeration also cover only the
 * dictionary plus declared field names.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections;
using System.ComponentModel;

using Quasar.TypeSystem;
using Quasar.Interpreter;
using Quasar.Computations.Runtime;

using AltSerialize;

namespace Quasar.Computations
{
    [QObject.ClassVisible("object")]
    [Category("General")]
    [Description("The base class for all objects in Quasar")]
    public class QObject : MarshalByRefObject, IRefCountable, IDisposable, IAltSerializable, ISafeStringConvertible, IEnumerable<string>
    {
        /// <summary>
        /// Raised by the indexer setter only for values stored in the member dictionary, and only
        /// when the value actually changed.
        /// </summary>
        public delegate void OnPropertyChangedDelegate(QObject src, string propertyName, QValue value);

        /// <summary>
        /// An untyped object value whose payload is a null reference.
        /// </summary>
        public static readonly QValue Null = new QValue(QValue.Types.QVT_UNTYPEDOBJECT, (QObject)null);

        [NonSerialized]
        private QTypeInfo typeInfo;

        /// <summary>
        /// Shared by every QObject, keyed by .NET type; filled by RegisterType during class imports
        /// and emptied by Reset.
        /// </summary>
        private static readonly Dictionary<Type, QTypeInfo> classTables = new Dictionary<Type, QTypeInfo>();

        [NonSerialized]
        internal int ref_count = 1;

        [NonSerialized]
        private readonly Dictionary<string, QValue> members = new Dictionary<string, QValue>();

        public event OnPropertyChangedDelegate onPropertyChanged;

        /// <summary>
        /// Receives import notifications. It registers static functions with the engine's reduction
        /// engine and caches type-valued variables and classes in a type cache. It also maps each
        /// class's .NET container type to its instance type in the class table, and it ignores
        /// method and field imports.
        /// </summary>
        private sealed class ModuleImporterCallback : IModuleImportInterface
        {
            /// <summary>
            /// Uses the shared CoreLibrary cache when one exists; otherwise the cache is private to
            /// this callback instance and is lost after the import.
            /// </summary>
            private readonly TypeCache typeCache = CoreLibrary.TypeCache ?? new TypeCache();

            public void OnFunctionImport(string name, TypedMethodInfo methodInfo, string moduleFileName, bool isOverloaded)
            {
                IComputationEngine engine = CoreLibrary.ComputationEngine;
                // Only static methods are registered, and only while an engine exists; instance
                // methods are reached later through the type's method table in CallMethod.
                if (engine != null && methodInfo.flags.HasFlag(TypedMethodFlags.Static))
                {
                    engine.RuntimeReductionEngine.AddFunction(name, methodInfo, methodInfo.BuildLambdaExpression(null));
                }
            }

            public void OnVariableImport(string name, QValue value, QTypeInfo type)
            {
                // Only variables holding a type are cached, under the variable's name; other
                // variables are dropped.
                if (value.type == QValue.Types.QVT_TYPEINFO)
                {
                    typeCache.Cache(name, (QTypeInfo)value);
                }
            }

            public void OnClassImport(TypedObjectInfo objectInfo)
            {
                // An untyped class is finalized with an empty type parameter list so that
                // GetInstanceType can produce a concrete type.
                if (objectInfo.IsUntyped)
                {
                    objectInfo.Finalize(
                        objectInfo.containerType,
                        objectInfo.rawType,
                        new QTypeInfo[0],
                        null);
                }

                QTypeInfo instanceType = objectInfo.GetInstanceType();
                typeCache.Cache(objectInfo.name, instanceType);
                // This is the entry that TypedObjectInfoFor finds when a QObject of this .NET type
                // is constructed.
                QObject.RegisterType(objectInfo.containerType, instanceType);
            }

            public void OnMethodImport(TypedObjectInfo objectInfo, TypedMethodInfo methodInfo, MethodInfo dotNetMethod)
            {
            }

            public void OnFieldImport(TypedObjectInfo objectInfo, TypedFieldInfo fieldInfo, MemberInfo dotNetField)
            {
            }

            /// <summary>
            /// Resolves nothing and reports no local types, so FindType depends entirely on the
            /// type cache.
            /// </summary>
            private QTypeInfo TypeResolver(string typeName, TypeResolverFlags flags, out bool isLocal)
            {
                isLocal = false;
                return null;
            }

            public bool FindType(string typeName, out QTypeInfo typeInfo)
            {
                typeInfo = QTypeInfo.Parse(typeName, TypeResolver, typeCache, false, false);
                return typeInfo != null;
            }

            /// <summary>
            /// Provides no query objects; every type T gets its default value.
            /// </summary>
            T IModuleImportInterface.QueryObject<T>()
            {
                return default(T);
            }
            void IModuleImportInterface.OnBeginModule(Type type) { }
            void IModuleImportInterface.OnEndModule() { }
        }

        [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
        public class MemberVisibleAttribute : Attribute
        {
            public readonly string quasarTypeName;
            /// <summary>
            /// If the method or property should be accessed on the main thread. Could be used
            /// to call imported functions that are not thread-safe
            /// </summary>
            public bool callOnMainThread = false;

            public MemberVisibleAttribute()
            {
            }

            /// <summary>
            /// The optional Quasar type name lets a member declare its script type explicitly.
            /// </summary>
            public MemberVisibleAttribute(string quasarTypeName)
            {
                this.quasarTypeName = quasarTypeName;
            }
        }

        [AttributeUsage(AttributeTargets.Class)]
        public class ClassVisibleAttribute : Attribute
        {
            public readonly string className;
            public readonly bool hidden;

            public ClassVisibleAttribute(string className)
            {
                this.className = className;
            }

            /// <summary>
            /// The single-argument constructor leaves hidden false.
            /// </summary>
            public ClassVisibleAttribute(string className, bool hidden)
            {
                this.className = className;
                this.hidden = hidden;
            }
        }

        [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
        public class ArgTypeAttribute : Attribute
        {
            public readonly string quasarTypeName;
            public ArgTypeAttribute(string quasarTypeName)
            {
                this.quasarTypeName = quasarTypeName;
            }
        }

        /// <summary>
        /// Resolves the type from the class table, importing this object's assembly if the first
        /// lookup misses.
        /// </summary>
        public QObject()
        {
            typeInfo = TypedObjectInfoFor(this.GetType());
        }

        /// <summary>
        /// With addref false the count starts at 0, so the holder's first Addref makes it 1. With
        /// initFields, the loop walks from the class to its bases: DefaultCtor pushes each field's
        /// default onto the evaluation stack and PopValue moves it into members. If a base declares
        /// a same-named field, the base default is written last and kept.
        /// </summary>
        internal QObject(IComputationEngine engine, QTypeInfo type, bool addref, bool initFields)
        {
            TypedObjectInfo typedObjectInfo = type.GetTypedObjectInfo();
            this.ref_count = addref ? 1 : 0;
            this.typeInfo = type;

            InterpreterAux auxInterfaceCall = engine.EvaluationStack.Aux;
            if (initFields)
            {
                for (TypedObjectInfo it = typedObjectInfo; it != null; it = it.BaseClass)
                {
                    foreach (var fieldInfo in it.fields.Values)
                    {
                        auxInterfaceCall.DefaultCtor(fieldInfo.type);
                        members[fieldInfo.name] = engine.EvaluationStack.PopValue();
                    }
                }
            }
        }

        public void Addref()
        {
            ref_count++;
        }

        public void Release()
        {
            // Using less than 1 rather than equal to 0 means an object created with count 0 is
            // disposed by a single Release, going from 0 to -1.
            if (--ref_count < 1)
            {
                Dispose();
            }
        }

        /// <summary>
        /// A later registration for the same .NET type replaces the earlier one.
        /// </summary>
        internal static void RegisterType(Type t, QTypeInfo obj)
        {
            classTables[t] = obj;
        }

        public static void Reset()
        {
            // reset global cache of inferred types
            // (as new modules get added due to #import)
            classTables.Clear();
        }

        /// <summary>
        /// Re-resolves the type, for example after Reset and a new import; objects created earlier
        /// keep their old type info until this is called.
        /// </summary>
        internal void UpdateType()
        {
            typeInfo = TypedObjectInfoFor(this.GetType());
        }

        /// <summary>
        /// Walks the .NET type and then each base type, so a class Derived : Base with only Base
        /// registered resolves to Base's info. On a miss, it imports the assembly at
        /// t.Assembly.Location and repeats the walk, returning null if that fails too.
        /// </summary>
        private static QTypeInfo TypedObjectInfoFor(Type t)
        {
            QTypeInfo ret;
            // begin from the inherited class and start traversing the hierarchy
            // an imported class will be found at some point (if any)
            for (Type _t = t; _t != null; _t = _t.BaseType)
            {
                if (classTables.TryGetValue(_t, out ret))
                {
                    return ret;
                }
            }

            // if we haven't found the type, then the corresponding module is probably not
            // imported. we can dynamically import the module and see if it works!
            ImportDllModule(t.Assembly.Location);

            // retry and scan the hierarchy to find the type again
            for (Type _t = t; _t != null; _t = _t.BaseType)
            {
                if (classTables.TryGetValue(_t, out ret))
                {
                    return ret;
                }
            }

            return null;
        }

        public static void ImportDllModule(string moduleFileName)
        {
            ExternalInterface.ImportDllModule(moduleFileName, new ModuleImporterCallback(), false, true);
        }

        /// <summary>
        /// Only values whose payload implements IRefCountable are counted; plain values pass
        /// through untouched.
        /// </summary>
        private static void InternalAddRef(QValue val)
        {
            IRefCountable refc = val.value as IRefCountable;
            if (refc != null)
            {
                refc.Addref();
            }
        }

        private static void InternalRelease(QValue val)
        {
            IRefCountable refc = val.value as IRefCountable;
            if (refc != null)
            {
                refc.Release();
            }
        }

        public static void AddDynamicMethod(Type type, string name, Delegate method)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Unlike the indexer, this has no dynamicFieldGet fallback and returns false instead of
        /// throwing. A hit in the member dictionary returns the stored value without an extra
        /// reference, while a typed field getter's result gets one.
        /// </summary>
        public bool TryGetValue(string name, out QValue result)
        {
            if (!members.TryGetValue(name, out result))
            {
                TypedFieldInfo fieldInfo;
                if (typeInfo != null && typeInfo.GetTypedObjectInfo().fields.TryGetValue(name, out fieldInfo))
                {
                    result = fieldInfo.get(CoreLibrary.ComputationEngine, this);
                    // add reference to return value since it will be beyond the scope of the current evaluation stack
                    CoreLibrary.Addref(result);
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The lookup order is dynamic members, then a typed field getter, then the type's
        /// dynamicFieldGet hook, whose result is popped from the evaluation stack; an unknown name
        /// throws InvalidOperationException.
        /// </summary>
        public QValue this[string name]
        {
            get
            {
                QValue result;
                if (!members.TryGetValue(name, out result))
                {
                    TypedFieldInfo fieldInfo;
                    if (typeInfo != null && typeInfo.GetTypedObjectInfo().fields.TryGetValue(name, out fieldInfo))
                    {
                        result = fieldInfo.get(CoreLibrary.ComputationEngine, this);
                        // do not add reference to return value, since it is added on the stack
                    }
                    else if (typeInfo != null && typeInfo.GetTypedObjectInfo().dynamicFieldGet != null)
                    {
                        IComputationEngine comp = CoreLibrary.ComputationEngine;
                        // do not add reference to return value, since it is added on the stack
                        typeInfo.GetTypedObjectInfo().dynamicFieldGet(comp, this, name, new QValue[0]);
                        result = comp.EvaluationStack.PopValue();
                    }
                    else
                        throw new InvalidOperationException(string.Format("Object does not have a member with name '{0}'!", name));
                }
                return result;
            }
            set
            {
                TypedFieldInfo fieldInfo;
                // A typed field without a setter is not written through its field info; the write
                // falls to dynamicFieldSet if present, else to the member dictionary.
                if (typeInfo != null && typeInfo.GetTypedObjectInfo().fields.TryGetValue(name, out fieldInfo) && fieldInfo.set != null)
                {
                    fieldInfo.set(CoreLibrary.ComputationEngine, this, value);
                }
                else if (typeInfo != null && typeInfo.GetTypedObjectInfo().dynamicFieldSet != null)
                {
                    typeInfo.GetTypedObjectInfo().dynamicFieldSet(CoreLibrary.ComputationEngine, this, name, new QValue[] { value });
                }
                else
                {
                    bool changed = true;
                    QValue prevValue;
                    // The new value gets its reference before the old one is released, so that
                    // assigning the object a member already holds (count 1) does not dispose it.
                    InternalAddRef(value);
                    if (members.TryGetValue(name, out prevValue))
                    {
                        InternalRelease(prevValue);
                        // A name not yet present counts as changed; an existing one fires the
                        // event only if the new value is not Equals to the old.
                        changed = !prevValue.Equals(value);
                    }
                    members[name] = value;

                    if (onPropertyChanged != null && changed)
                        onPropertyChanged(this, name, value);
                }
            }
        }

        /// <summary>
        /// Checks only the member dictionary and declared fields, so a name served solely by
        /// dynamicFieldGet reports false.
        /// </summary>
        public bool HasField(string fieldName)
        {
            return members.ContainsKey(fieldName) ||
                (typeInfo != null && typeInfo.GetTypedObjectInfo().fields.ContainsKey(fieldName));
        }

        /// <summary>
        /// Declared fields throw ArgumentException. A dynamic member is disposed through
        /// QValue.Dispose and removed, returning true, while an unknown name returns false.
        /// </summary>
        public bool DeleteField(string fieldName)
        {
            if (typeInfo != null && typeInfo.typedObjectDef.fields.ContainsKey(fieldName))
                throw new ArgumentException(string.Format("Field `{0}` cannot be deleted!", fieldName));

            QValue value;
            if (members.TryGetValue(fieldName, out value))
            {
                value.Dispose();
                members.Remove(fieldName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The lookup order is member dictionary, typed method, dynamicMethodCall, and then a
        /// RuntimeAPI object, which returns Empty without calling anything. Every other path ends
        /// by popping the callee's result from the evaluation stack.
        /// </summary>
        public QValue CallMethod(IComputationEngine engine, string methodName, params QValue[] args)
        {
            QValue method;
            TypedMethodInfo methodInfo;
            IEvaluationStack evalStack = engine.EvaluationStack;

            if (members.TryGetValue(methodName, out method))
            {
                switch (method.type)
                {
                    case QValue.Types.QVT_VOID:
                        throw new ApplicationException(string.Format("Class method '{0}' not found!", methodName));
                    case QValue.Types.QVT_LAMBDAEXPRESSION: 
                        ((QLambdaExpression)method.value).Invoke(args);
                        break;
                    // External functions receive this object pushed on the evaluation stack before
                    // the call, in addition to the arguments.
                    case QValue.Types.QVT_EXTERNAL_FUNCTION:
                        // chain this at the end
                        evalStack.Push(this);
                        ((QLambdaExpression)method.value).Invoke(args);
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }
            else if (typeInfo != null && typeInfo.GetTypedObjectInfo().methods.TryGetValue(methodName, out methodInfo))
            {
                methodInfo.call(engine, this, args);
            }
            else if (typeInfo != null && typeInfo.GetTypedObjectInfo().dynamicMethodCall != null)
            {
                bool ret = typeInfo.GetTypedObjectInfo().dynamicMethodCall(engine, this, methodName, args);
                if (!ret)
                    throw new ApplicationException(string.Format("Class method '{0}' not found!", methodName));
            }
            else if ((object)this is Runtime.RuntimeAPI)
            {
                return QValue.Empty;
            }
            else
            {
                throw new ApplicationException(string.Format("Class method '{0}' not found!", methodName));
            }

            return engine.EvaluationStack.Pop();
        }

        /// <summary>
        /// Compares name sets in both directions, including declared fields; for example, members
        /// {a, b} and {b, a} match, but {a} and {a, c} do not. Contains is a linear search, so the
        /// cost grows with the product of the two counts.
        /// </summary>
        public bool HasSameMembers(QObject b)
        {
            return this.All(key => b.Contains(key)) && b.All(key => this.Contains(key));
        }

        /// <summary>
        /// Releases one reference per dictionary entry; declared fields read through getters are
        /// not touched.
        /// </summary>
        public virtual void Dispose()
        {
            // release all values
            foreach (string key in members.Keys)
                InternalRelease(members[key]);
        }

        /// <summary>
        /// Writes keys joined by ", " inside object(...), reading values through the indexer so
        /// typed fields and dynamic getters are printed as well. The printed-object set is created
        /// when absent so nested values share it.
        /// </summary>
        void ISafeStringConvertible.PrintToStringBuilder(StringBuilder sb, int characterLimit, bool nicelyOrganized, bool copySystemMem, HashSet<ISafeStringConvertible> printedObjects)
        {
            printedObjects = printedObjects ?? new HashSet<ISafeStringConvertible>();

            sb.Append("object(");
            bool first = true;
            foreach (var key in this)
            {
                if (!first)
                    sb.Append(", ");
                first = false;
                sb.Append(key);
                sb.Append("=");
                sb.Append(ISafeStringConvertibleHelpers.PrintValueToStringBuilder(
                    this[key], printedObjects, characterLimit, nicelyOrganized, copySystemMem));
            }
            sb.Append(")");
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            ((ISafeStringConvertible)this).PrintToStringBuilder(sb, 32767, true, false, null);
            return sb.ToString();
        }

        /// <summary>
        /// The copy is a fresh QObject whose type is resolved for QObject itself, not this object's
        /// type. Only member dictionary entries are copied, each through CoreLibrary.copy.
        /// </summary>
        public QObject Copy()
        {
            QObject copy = new QObject();
            foreach (string key in members.Keys)
            {
                copy.members[key] = CoreLibrary.copy(members[key]);
            }
            return copy;
        }

        public QTypeInfo TypeInfo
        {
            get
            {
                return typeInfo ?? QTypeInfo.Object;
            }
        }

        public static implicit operator QValue(QObject obj)
        {
            return new QValue(QValue.Types.QVT_UNTYPEDOBJECT, obj);
        }

        public void Deserialize(AltSerializer deserializer)
        {
            // The version is read to advance past it; the layout mirrors Serialize: UInt16
            // version, variable-length count, then key and value pairs.
            UInt16 version = deserializer.ReadUInt16();

            int numMembers = (int)deserializer.ReadVarLen();
            for (int i = 0; i < numMembers; ++i)
            {
                string key = deserializer.ReadString();
                // Each deserialized value takes one reference, matching what the indexer setter
                // does for stored members.
                InternalAddRef(members[key] = (QValue)deserializer.Deserialize(typeof(QValue)));
            }
        }

        /// <summary>
        /// Writes version 0 and only the member dictionary; typed field values reached through
        /// getters are not written.
        /// </summary>
        public void Serialize(AltSerializer serializer)
        {
            serializer.Write((UInt16)0);

            serializer.WriteVarLen((uint)members.Count);
            foreach (string key in members.Keys)
            {
                serializer.Write(key);
                serializer.Serialize(members[key]);
            }
        }

        /// <summary>
        /// Yields each name once: dictionary members first, then declared fields not already in the
        /// dictionary. For example, members {x} with fields {x, y} yield x, y.
        /// </summary>
        public IEnumerator<string> GetEnumerator()
        {
            foreach (string key in members.Keys)
                yield return key;
            if (typeInfo != null)
            {
                // also include fields that will be present in the object but are default initialized
                foreach (string key in typeInfo.GetTypedObjectInfo().fields.Keys)
                    if (!members.ContainsKey(key))
                        yield return key;
            }
        }

        /// <summary>
        /// Yields the same sequence as the generic enumerator, for non-generic callers.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            foreach (string key in members.Keys)
                yield return key;
            if (typeInfo != null)
            {
                // also include fields that will be present in the object but are default initialized
                foreach (string key in typeInfo.GetTypedObjectInfo().fields.Keys)
                    if (!members.ContainsKey(key))
                        yield return key;
            }
        }

        /// <summary>
        /// Dictionary members report Unspecified, even when they shadow a declared field; only
        /// declared fields absent from the dictionary report their declared type.
        /// </summary>
        public IEnumerable<Tuple<string, QTypeInfo>> GetFieldTypeEnumerator()
        {
            foreach (string key in members.Keys)
                yield return new Tuple<string, QTypeInfo>(key, QTypeInfo.Unspecified);
            if (typeInfo != null)
            {
                // also include fields that will be present in the object but are default initialized
                foreach (var field in typeInfo.GetTypedObjectInfo().fields)
                    if (!members.ContainsKey(field.Key))
                        yield return new Tuple<string, QTypeInfo>(field.Key, field.Value.type);
            }
        }

        /// <summary>
        /// Owns a disposable .NET object and disposes it together with the wrapper.
        /// </summary>
        public class Wrapper<T> : QObject
            where T : class, IDisposable  // Can only be used with disposable types. Non disposable types should instead ref count
        {
            protected T obj;

            public Wrapper(T obj)
            {
                this.obj = obj;
            }

            /// <summary>
            /// A wrapped object that is not an R throws InvalidCastException; after Dispose this
            /// returns null.
            /// </summary>
            public R Get<R>() where R : T
            {
                return (R)(obj);
            }

            public static implicit operator T(Wrapper<T> x)
            {
                return x.obj;
            }

            public override void Dispose()
            {
                // The null check and reset make repeated Dispose calls dispose the wrapped object
                // only once.
                if (obj != null)
                {
                    obj.Dispose();
                    obj = null;
                }
            }
        }
    }
}
