/*
 * Receives the parts of an imported module as callbacks: functions, variables, classes, and the
 * methods and fields of a class, each of the last two paired with its .NET reflection member.
 */
using System;
using System.Reflection;

using Quasar.TypeSystem;

namespace Quasar.Computations.Runtime
{
    public interface IModuleImportInterface
    {
        void OnFunctionImport(string name, TypedMethodInfo methodInfo, string moduleFileName, bool isOverloaded);
        void OnVariableImport(string name, QValue value, QTypeInfo type);
        void OnClassImport(TypedObjectInfo objectInfo);
        void OnMethodImport(TypedObjectInfo objectInfo, TypedMethodInfo methodInfo, MethodInfo dotNetMethod);
        void OnFieldImport(TypedObjectInfo objectInfo, TypedFieldInfo fieldInfo, MemberInfo dotNetField);

        /// <summary>
        /// Uses the try pattern: the result tells whether typeName resolved, and typeInfo is set
        /// through the out parameter.
        /// </summary>
        bool FindType(string typeName, out QTypeInfo typeInfo);
        T QueryObject<T>() where T : class;
        void OnBeginModule(Type type);
        void OnEndModule();
    }
}
