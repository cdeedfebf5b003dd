/*
 * Loads a .NET assembly and registers its public types with an `IModuleImportInterface`.
 * `ImportDllModule` makes two passes over the types. The first pass registers every type marked
 * `ClassVisible`, in order of inheritance depth. The second pass attaches instance members to
 * those classes. For other types that have a static `run` method, it calls `run` and, for static
 * classes, imports their visible static methods, type-info fields and marked static fields as one
 * module. `TranslateType` maps CLR types to script types through a fixed chain of checks.
 * Non-object results are kept in a process-wide cache, while object types are resolved by class
 * name through the given import interface. `UnloadDllModule` calls each static class's `cleanup`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.IO;

using Quasar.Compiler;
using Quasar.TypeSystem;

namespace Quasar.Computations.Runtime
{
    public static class ExternalInterface
    {
        /// <summary>
        /// Process-wide map from CLR type to script type, shared by all modules and import
        /// interfaces; class types are resolved per import and not kept here.
        /// </summary>
        private static readonly Cache<Type, QTypeInfo> _typeCache = new Cache<Type, QTypeInfo>();

        /// <summary>
        /// When `assembly` is null, it is loaded from `moduleFileName`, except that a path equal to
        /// this assembly's own location reuses the already loaded assembly. The returned assembly
        /// is what `UnloadDllModule` expects.
        /// </summary>
        public static Assembly ImportDllModule(string moduleFileName, IModuleImportInterface importInterface, IComputationEngine computationEngine, IEvaluationStack evaluationStack, Assembly assembly = null, bool importCoreLibrary = false, bool callRunFunction = true)
        {
            if (assembly == null)
            {
                if (moduleFileName == typeof(ExternalInterface).Assembly.Location)
                    assembly = typeof(ExternalInterface).Assembly;
                else
                    assembly = Assembly.LoadFrom(moduleFileName);
            }

            List<Type> types;
            // For example, "mods/foo.dll" gives the module name "foo", which every class imported
            // below carries.
            string moduleName = Path.GetFileNameWithoutExtension(moduleFileName);
            try
            {
                // `GetTypes` throws `ReflectionTypeLoadException` if any type fails to load. The
                // catch turns that into one exception listing each loader message.
                types = new List<Type>(assembly.GetTypes().Where(type => type.IsPublic));
            }
            catch (ReflectionTypeLoadException e)
            {
                var sb = new StringBuilder();
                
                sb.AppendFormat("Could not load module '{0}', for the following reasons:", moduleFileName);
                sb.AppendLine();

                foreach (var le in e.LoaderExceptions)
                {
                    sb.Append(" *");
                    sb.AppendLine(le.Message);
                    sb.AppendLine();
                }
                throw new ApplicationException(sb.ToString());
            }

            try
            {
                // Holds the CLR names of functions imported from earlier module types in this
                // assembly. A later module type with a method of the same name has that method
                // filtered out, so the first type wins. Hidden overloads are never added.
                var importedFunctionNames = new System.Collections.Generic.HashSet<string>();
                
                // import inheritance from the class types
                foreach (Type type in types.OrderBy(InheritanceDepth))
                {
                    // `inherit: false` means only types that carry the attribute themselves are
                    // registered, not types that merely derive from a visible class.
                    var attr = (QObject.ClassVisibleAttribute)Attribute.GetCustomAttribute(type, typeof(QObject.ClassVisibleAttribute), false);

                    if (attr == null)
                        continue;   // skip non-class types
                    
                    string className = attr.className;

                    // A base class is linked only if it was already registered; classes are taken
                    // in order of inheritance depth, so bases of this module come first.
                    TypedObjectInfo objectInfo = ImportClass(importInterface, moduleName, className, type);
                    if (attr.hidden)
                        objectInfo.flags |= TypedObjectInfo.TypedObjectFlags.Hidden;

                    // The class is published as a type-valued variable under its script name.
                    importInterface.OnVariableImport(className, (QValue)objectInfo, QTypeInfo.TypeInfo);
                }
                // The second pass walks the types in their original order, because all classes are
                // already registered.
                foreach (Type type in types)
                {
                    // import the class's functions and fields
                    var attr = (QObject.ClassVisibleAttribute)Attribute.GetCustomAttribute(type, typeof(QObject.ClassVisibleAttribute), false);

                    if (attr != null)
                    {
                        string className = attr.className;                        
                        // Members are attached only when the name resolves to a type that has an
                        // object definition. The `continue` below keeps class types from ever
                        // being treated as modules.
                        if (importInterface.FindType(className, out var typeInfo))
                        {
                            var objectInfo = typeInfo.typedObjectDef;

                            if (objectInfo != null)
                            {
                                ImportClassMembers(importInterface, type, objectInfo);
                                importInterface.OnClassImport(objectInfo);
                            }
                        }
                        continue;
                    }

                    // A non-class type without a public static `run` is skipped entirely, even
                    // when `callRunFunction` is false.
                    var method = type.GetMethod("run", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod);
                    if (method == null)
                        continue;

                    // `run` is called when `callRunFunction` is set and either the engine is
                    // non-null or the stack is null. A null engine with a non-null stack skips the
                    // call but still imports the module.
                    if (callRunFunction && (computationEngine != null || evaluationStack == null))
                    {
                        // call the 'run' method to initialize the module
                        switch (method.GetParameters().Length)
                        {
                            // Two parameters receive the engine and the stack; three also receive
                            // the import interface. Any other count makes `continue` skip the
                            // whole type, because `continue` applies to the enclosing `foreach`,
                            // not the switch.
                            case 2:
                                method.Invoke(null, new object[] { computationEngine, evaluationStack });
                                break;
                            case 3:
                                method.Invoke(null, new object[] { computationEngine, evaluationStack, importInterface });
                                break;
                            default:
                                continue;
                        }
                        
                    }

                    // `CoreLibrary`'s `run` has already been called at this point. Only its
                    // definitions are skipped.
                    if (!importCoreLibrary && type == typeof(CoreLibrary))  // already imported
                        continue;

                    // C# static classes appear in metadata as both abstract and sealed. Only such
                    // types are imported as modules.
                    if ((type.Attributes & TypeAttributes.Sealed) > 0 && (type.Attributes & TypeAttributes.Abstract) > 0)    // abstract sealed class
                    {
                        importInterface.OnBeginModule(type);

                        // functions
                        var functions = from function in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod)
                                        where IsMethodVisible(function) && !importedFunctionNames.Contains(function.Name)
                                        group function by function.Name;
                        foreach (var overloadGroup in functions)
                        {
                            // When a name has several overloads, the import interface is asked to
                            // generate overloaded stubs.
                            bool generateOverloadedStubs = overloadGroup.Count() > 1;
                            // handle overloads
                            foreach (MethodInfo methodInfo in overloadGroup)
                            {
                                bool enableAutoKernelGenerator = false;
                                var parameters = methodInfo.GetParameters();
                                var functionAttribute = (FunctionAttribute)Attribute.GetCustomAttribute(methodInfo, typeof(FunctionAttribute));
                            	
                                // Every module function is marked `PureFunction`. `VoidReturn` is
                                // set for void methods unless the attribute says the result is
                                // left on the stack.
                                var typedMethodInfo = new TypedMethodInfo
                                {
                                    name = methodInfo.Name,
                                    boundMethod = methodInfo,
                                    retType = TranslateReturnType(importInterface, methodInfo.ReturnType, methodInfo.ReturnTypeCustomAttributes),
                                    flags = ((methodInfo.ReturnType == typeof(void) && !(functionAttribute?.returnValueOnStack ?? false)) ? TypedMethodFlags.VoidReturn : 0) | TypedMethodFlags.PureFunction 
                                };

                                if (functionAttribute != null)
                                {
                                    // A hidden overload is skipped before it is recorded in
                                    // `importedFunctionNames`.
                                    if (functionAttribute.hidden)
                                        continue;
                                    if ((functionAttribute.flags & BuiltInFunctionFlags.Parallelizable) > 0)
                                        typedMethodInfo.flags |= TypedMethodFlags.Parallelizable;
                                    if ((functionAttribute.flags & BuiltInFunctionFlags.EnableAutokernelGenerator) > 0)
                                        typedMethodInfo.flags |= TypedMethodFlags.EnableAutoKernelGenerator;
                                    // The alias replaces only the script name.
                                    // `importedFunctionNames` still records the CLR name.
                                    if (functionAttribute.alias != null)
                                        typedMethodInfo.name = functionAttribute.alias;
                                    if (functionAttribute.returnValueOnStack)
                                        typedMethodInfo.flags |= TypedMethodFlags.ReturnValueOnStack;
                                    if (functionAttribute.overridable)
                                        typedMethodInfo.flags |= TypedMethodFlags.Overridable;
                                    if ((functionAttribute.flags & BuiltInFunctionFlags.HintNonParallelizable) > 0)
                                        typedMethodInfo.flags |= TypedMethodFlags.HintNonParallelizable;
                                    if ((functionAttribute.flags & BuiltInFunctionFlags.SupportsReorderedScheduling) > 0)
                                        typedMethodInfo.flags |= TypedMethodFlags.SupportsReorderedScheduling;
                                    // Unlike the `EnableAutokernelGenerator` bit above, this flag
                                    // only forces the overloaded-stub argument of
                                    // `OnFunctionImport` to true.
                                    if ((functionAttribute.flags & BuiltInFunctionFlags.AlwaysGenerateOverloadedMethodForGpu) > 0)
                                        enableAutoKernelGenerator = true;
                                }
                                typedMethodInfo.typeParameters = GetTypeParameters(methodInfo);

                                // A single `QValue[]` parameter makes the function variadic, with
                                // no declared arguments.
                                if (parameters.Length == 1 && parameters[0].ParameterType == typeof(QValue[]))
                                {
                                    typedMethodInfo.inArgs = new ArgumentDecl[0];
                                    typedMethodInfo.flags |= TypedMethodFlags.VariadicArguments;
                                }
                                else
                                {
                                    typedMethodInfo.inArgs = Array.ConvertAll(parameters, ParameterTranslator(importInterface, typedMethodInfo.typeParameters)).ToArray();
                                }

                                importInterface.OnFunctionImport(typedMethodInfo.name, typedMethodInfo, moduleFileName, generateOverloadedStubs || enableAutoKernelGenerator);
                                importedFunctionNames.Add(methodInfo.Name);
                            }
                        }

                        // global fields
                        Func<FieldInfo, bool> typeDefinitionSelector = f => (f.FieldType == typeof(TypedObjectInfo) || f.FieldType == typeof(QTypeInfo)) && (f.Name.StartsWith("TYPE_") || f.Name.StartsWith("_"));
                        // Selects static fields typed `TypedObjectInfo` or `QTypeInfo` whose names
                        // start with "TYPE_" or "_". These are published as type names.
                        foreach (var fieldInfo in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.GetField).Where(typeDefinitionSelector))
                        {
                            // The text after the first underscore becomes the name. For example,
                            // "TYPE_matrix" gives "matrix", "_foo" gives "foo", and "TYPE_MY_T"
                            // gives "MY_T".
                            string typeName = fieldInfo.Name.Substring(fieldInfo.Name.IndexOf('_') + 1);
                            object value = fieldInfo.GetValue(null);

                            if (value is TypedObjectInfo)
                            {
                                importInterface.OnVariableImport(typeName, new QValue(QValue.Types.QVT_TYPEINFO, (object)(TypedObjectInfo)value), QTypeInfo.TypeInfo);
                            }
                            else if (value is QTypeInfo)
                            {
                                importInterface.OnVariableImport(typeName, new QValue(QValue.Types.QVT_TYPEINFO, (object)(QTypeInfo)value), QTypeInfo.TypeInfo);
                            }
                            else
                                Console.WriteLine("(dll-import) Warning: type not initialized: '{0}'!", typeName);
                        }

                        // other global variables
                        foreach (var fieldInfo in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.GetField).Where(f => !typeDefinitionSelector(f) && f.GetCustomAttribute(typeof(QObject.MemberVisibleAttribute)) != null))
                        {
                            string fieldName = fieldInfo.Name;
                            object value = fieldInfo.GetValue(null);
                            // An unmappable field type makes `TranslateType` throw
                            // `NotSupportedException`, which propagates unchanged out of the
                            // import.
                            var type2 = TranslateType(importInterface, fieldInfo.FieldType);

                            QValue qValue;
                            // A value that is already a `QValue` is published as is. Anything else
                            // is wrapped using the translated type's `typeSpec`.
                            if (value is QValue)
                                qValue = (QValue)value;                            
                            else
                                qValue = new QValue(type2.typeSpec, value);
                            importInterface.OnVariableImport(fieldName, qValue, type2);
                        }

                        importInterface.OnEndModule();
                    }                   
                }
            }
            catch (TargetInvocationException e)
            {								
                // `MethodInfo.Invoke` wraps exceptions thrown by `run` in
                // `TargetInvocationException`. Only the inner message is kept in the new
                // exception.
                var sb = new StringBuilder();
                sb.AppendFormat("Error importing definitions from module '{0}': ", moduleFileName);

                var innerException = e.InnerException;
                sb.AppendLine(innerException.Message);                    
      
                throw new ApplicationException(sb.ToString());
            }

            return assembly;
        }

        /// <summary>
        /// Counts base-type links. For example, a class deriving directly from `object` gives 1,
        /// and `C : B : object` gives 2. The first pass sorts by this value, and `OrderBy` is
        /// stable, so bases in this assembly are registered before their derived classes.
        /// </summary>
        private static int InheritanceDepth(Type type)
        {
            int depth = 0;
            for (Type baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
                depth++;
            return depth;
        }

        private static TypeParameter[] GetTypeParameters(MethodInfo method)
        {
            // Each `TypeParameterAttribute` on the method becomes one `TypeParameter` carrying its
            // name.
            return CoreUtils.Map<Attribute, TypeParameter>(Attribute.GetCustomAttributes(method, typeof(TypeParameterAttribute)),
                t => new TypeParameter(((TypeParameterAttribute)t).name));
        }
        
        /// <summary>
        /// For each static class, invokes a public static `cleanup` with no arguments. Types
        /// without one are skipped.
        /// </summary>
        public static void UnloadDllModule(Assembly assembly)
        {
            var types = new List<Type>(assembly.GetTypes().Where(type => type.IsPublic));

            foreach (Type type in types)
            {
                if ((type.Attributes & TypeAttributes.Sealed) > 0 && (type.Attributes & TypeAttributes.Abstract) > 0)    // abstract sealed class
                {
                    var method = type.GetMethod("cleanup", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod);
                    if (method == null)
                        continue;

                    // call the 'cleanup' method to deinitialize the module
                    method.Invoke(null, new object[] { });
                }
            }
        }
        
        /// <summary>
        /// "main" and "cleanup" are never exported. `MemberVisible` exports anything else.
        /// Otherwise the signature decides: `QValue f()` qualifies, because `All` is true on no
        /// parameters, while `double f(double)` does not.
        /// </summary>
        private static bool IsMethodVisible(MethodInfo m)
        {
            if (m.Name == "main" || m.Name == "cleanup")
                return false;
            if (Attribute.IsDefined(m, typeof(QObject.MemberVisibleAttribute), true))
                return true;

            return (m.ReturnType == typeof(void) || m.ReturnType == typeof(QValue)) && (m.GetParameters().All(p => p.ParameterType == typeof(QValue)) || (m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(QValue[])));
        }

        /// <summary>
        /// Each new class is flagged `NoMarshalling` and `UntypedObject`. The loop stops at the
        /// nearest ancestor marked `ClassVisible` even when that name does not resolve, so a
        /// further ancestor is never linked.
        /// </summary>
        private static TypedObjectInfo ImportClass(IModuleImportInterface importInterface, string moduleName, string className, Type type)
        {
            var objectInfo = new TypedObjectInfo(moduleName, className)
            {
                flags = Quasar.TypeSystem.TypedObjectInfo.TypedObjectFlags.NoMarshalling | Quasar.TypeSystem.TypedObjectInfo.TypedObjectFlags.UntypedObject,
                containerType = type,
                rawType = type
            };

            // get the base class
            for (Type baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
            {
                var attr = (QObject.ClassVisibleAttribute)Attribute.GetCustomAttribute(baseType, typeof(QObject.ClassVisibleAttribute), false);

                if (attr != null)
                {
                    if (importInterface.FindType(attr.className, out var qTypeInfo) && qTypeInfo.typedObjectDef != null)
                        objectInfo.InheritFrom(qTypeInfo.typedObjectDef);
                    break;
                }
            }

            return objectInfo;
        }

        /// <summary>
        /// Reflection without `DeclaredOnly` also returns inherited public members, so visible
        /// members of a base class are added again to each derived class.
        /// </summary>
        private static void ImportClassMembers(IModuleImportInterface importInterface, Type type, TypedObjectInfo objectInfo)
        {
            // methods
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod;
            foreach (var method in type.GetMethods(flags))
            {
                if (GetMemberVisibleAttribute(method, out var memberVisibleAttribute))
                {
                    var methodInfo = new TypedMethodInfo
                    {
                        name = method.Name,
                        retType = TranslateReturnType(importInterface, method.ReturnType, method.ReturnTypeCustomAttributes),
                        flags = (method.ReturnType == typeof(void)) ? TypedMethodFlags.VoidReturn : 0,
                        boundMethod = method
                    };

                    // function arguments
                    var funcArgs = method.GetParameters();
                    if (funcArgs.Length == 1 && funcArgs[0].ParameterType == typeof(QValue[]))
                    {
                        methodInfo.inArgs = new ArgumentDecl[0];
                        methodInfo.flags |= TypedMethodFlags.VariadicArguments;
                    }
                    else
                    {
                        // Type parameters are read only for non-variadic methods, unlike the
                        // module path.
                        methodInfo.typeParameters = GetTypeParameters(method);
                        methodInfo.inArgs = Array.ConvertAll(funcArgs, ParameterTranslator(importInterface, methodInfo.typeParameters)).ToArray();
                    }

                    if (memberVisibleAttribute.callOnMainThread)
                        methodInfo.flags |= TypedMethodFlags.CallOnMainThread;

                    importInterface.OnMethodImport(objectInfo, methodInfo, method);
                    objectInfo.AddMethod(methodInfo);
                }
            }

            // fields
            flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetField;
            foreach (var field in type.GetFields(flags))
            {
                if (GetMemberVisibleAttribute(field, out var memberVisibleAttribute))
                {
                    // The attribute's script type name takes precedence when it resolves.
                    // Otherwise the CLR field type is mapped.
                    var fieldInfo = new TypedFieldInfo(field.Name, TranslateType(importInterface, field.FieldType, memberVisibleAttribute.quasarTypeName))
                    {
                        boundField = field
                    };

                    importInterface.OnFieldImport(objectInfo, fieldInfo, field);
                    objectInfo.AddField(fieldInfo);
                }
            }

            // properties
            flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty;
            foreach (var prop in type.GetProperties(flags))
            {
                if (GetMemberVisibleAttribute(prop, out var memberVisibleAttribute))
                {
                    // Properties are stored as fields, with `boundField` holding the
                    // `PropertyInfo`. Here only properties can be marked `CallOnMainThread`.
                    var fieldInfo = new TypedFieldInfo(prop.Name, TranslateType(importInterface, prop.PropertyType, memberVisibleAttribute.quasarTypeName))
                    {
                        boundField = prop
                    };
                    if (memberVisibleAttribute.callOnMainThread)
                        fieldInfo.flags |= TypedFieldFlags.CallOnMainThread;

                    importInterface.OnFieldImport(objectInfo, fieldInfo, prop);
                    objectInfo.AddField(fieldInfo);
                }
            }
        }

        /// <summary>
        /// Builds the converter that the import passes use for each method's parameters. An
        /// `ArgType` attribute names the script type directly, bypassing `TranslateType`.
        /// </summary>
        public static Converter<ParameterInfo, ArgumentDecl> ParameterTranslator(IModuleImportInterface importInterface, TypeParameter[] typeParams)
        {
            return p =>
            {
                var argTypeAttribute = p.GetCustomAttribute<QObject.ArgTypeAttribute>();
                if (argTypeAttribute != null)
                {                    
                    importInterface.FindType(argTypeAttribute.quasarTypeName, out QTypeInfo qTypeInfo);

                    return new ArgumentDecl(p.Name, qTypeInfo);
                }

                return new ArgumentDecl(p.Name, TranslateType(importInterface, p.ParameterType));
            };
        }

        private static bool GetMemberVisibleAttribute(MemberInfo member, out QObject.MemberVisibleAttribute attr)
        {
            attr = (QObject.MemberVisibleAttribute)Attribute.GetCustomAttribute(member, typeof(QObject.MemberVisibleAttribute), false);
            return attr != null;
        }

        /// <summary>
        /// Void maps to `Unspecified`. An `ArgType` attribute on the return value names the script
        /// type. An `IndexOutOfRangeException` during that lookup falls back to plain translation.
        /// </summary>
        public static QTypeInfo TranslateReturnType(IModuleImportInterface importInterface, Type type, System.Reflection.ICustomAttributeProvider customAttributes)
        {
            if (type == typeof(void))
                return QTypeInfo.Unspecified;

            if (customAttributes != null)
            {
                try
                {
                    object[] attrs = customAttributes.GetCustomAttributes(typeof(QObject.ArgTypeAttribute), true);
                    if (attrs.Length > 0)
                    {
                        // user-specified argument type

                        var argTypeAttr = (QObject.ArgTypeAttribute)attrs[0];                        
                        
                        importInterface.FindType(argTypeAttr.quasarTypeName, out QTypeInfo qTypeInfo);

                        return qTypeInfo;
                    }
                }
                catch (IndexOutOfRangeException) { }
            }

            return TranslateType(importInterface, type);
        }
        
        /// <summary>
        /// The checks run in order and the first match wins. Both `bool` and `int` map to `Int`,
        /// and both `float` and `double` map to `Scalar`. The matrix, lambda and object checks also
        /// accept derived types. A null import interface maps every `QObject` type to the generic
        /// `Object`.
        /// </summary>
        public static QTypeInfo TranslateType(IModuleImportInterface importInterface, Type type)
        {
            QTypeInfo qTypeInfo;
            if (_typeCache.TryGetValue(type, out qTypeInfo))
                return qTypeInfo;

            if (type == typeof(double) || type == typeof(float))
                qTypeInfo = QTypeInfo.Scalar;
            else if (type == typeof(Math.Complex))
                qTypeInfo = QTypeInfo.Cscalar;
            else if (type == typeof(string))
                qTypeInfo = QTypeInfo.String;
            else if (type == typeof(QValue))
                qTypeInfo = QTypeInfo.Unspecified;
            else if (type == typeof(bool))
                qTypeInfo = QTypeInfo.Int;
            else if (type == typeof(int))
                qTypeInfo = QTypeInfo.Int;
            else if (typeof(Math.Matrix).IsAssignableFrom(type))
                qTypeInfo = QTypeInfo.Cube;
            else if (typeof(Math.ComplexMatrix).IsAssignableFrom(type))
                qTypeInfo = QTypeInfo.Ccube;
            else if (typeof(QLambdaExpression).IsAssignableFrom(type))
                qTypeInfo = QTypeInfo.Lambda_expr;
            else if (typeof(QObject).IsAssignableFrom(type))
                qTypeInfo = importInterface == null ? QTypeInfo.Object : TypeFor(importInterface, type);
            else if (typeof(QTypeInfo).IsAssignableFrom(type))
                qTypeInfo = QTypeInfo.TypeInfo;
            else
                throw new NotSupportedException(string.Format("Type importer: cannot map type '{0}' onto a Quasar type!", type.FullName));

            // `QObject` types are not cached because their result depends on the import interface,
            // and one import's class must not leak into another.
            if (!typeof(QObject).IsAssignableFrom(type))
                _typeCache.Add(type, qTypeInfo);
            return qTypeInfo;
        }

        /// <summary>
        /// Used for members whose attribute gives a script type name. The name is tried first, and
        /// the CLR type mapping is used only if it does not resolve.
        /// </summary>
        private static QTypeInfo TranslateType(IModuleImportInterface importInterface, Type type, string typeName)
        {
            QTypeInfo qTypeInfo;
            if (typeName != null && importInterface.FindType(typeName, out qTypeInfo))
                return qTypeInfo;

            return TranslateType(importInterface, type);
        }

        /// <summary>
        /// Unlike the import passes, `ClassVisible` is looked up with `inherit: true` here. If the
        /// name does not resolve, the result is the generic `Object` type.
        /// </summary>
        private static QTypeInfo TypeFor(IModuleImportInterface importInterface, Type type)
        {
            string className = string.Empty;
            var attr = (QObject.ClassVisibleAttribute)Attribute.GetCustomAttribute(type, typeof(QObject.ClassVisibleAttribute), true);
            if (attr != null)
                className = attr.className;

            QTypeInfo qTypeInfo;
            if (importInterface.FindType(className, out qTypeInfo))
                return qTypeInfo;

            return QTypeInfo.Object;
        }
        #region DLL loader
        /// <summary>
        /// The engine and stack come from `CoreLibrary`. When no engine exists, the stack is null
        /// as well, so `run` is still called under the rule in the main overload.
        /// </summary>
        public static Assembly ImportDllModule(string moduleFileName, IModuleImportInterface importInterface, bool importCoreLibrary = false, bool callRunFunction = true) => ImportDllModule(moduleFileName, importInterface, CoreLibrary.ComputationEngine, CoreLibrary.ComputationEngine?.EvaluationStack, null, importCoreLibrary, callRunFunction);
        #endregion
    }
}
