using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;

using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Compiler;

namespace Quasar.Compiler
{
    /// <summary>
    /// Context provider over a plain variable dictionary. With a function, it shares that
    /// function's localVariables, so changes here show up there.
    /// </summary>
    public class DefaultContextProvider : Quasar.Compiler.IContextProvider, IEnumerable<KeyValuePair<string, QTypeInfo>>, ILocalVariableTypeProvider
    {
        private readonly Dictionary<string, Compiler.VariableInfo> varInfo;
        private readonly InstructionNodes.Function function;

        public DefaultContextProvider()
        {
            varInfo = new Dictionary<string, Compiler.VariableInfo>();
        }

        public DefaultContextProvider(InstructionNodes.Function function)
        {
            this.function = function;
            this.varInfo = function.localVariables;
        }

        /// <summary>
        /// Never assigned in this class; extension methods that go through Compiler need it set by
        /// the caller.
        /// </summary>
        public Compiler Compiler { get; set; }

        /// <summary>
        /// Always null here, so callers cannot rely on a type cache or resolver from this provider.
        /// </summary>
        TypeCache IContextProvider.TypeCache
        {
            get { return null; }
        }

        TypeResolverDelegate IContextProvider.TypeResolver
        {
            get { return null; }
        }

        public void AddLocalVariable(string varName, QTypeInfo type)
        {
            // Dictionary.Add throws on a name that already exists; use AddUniqueLocalVariable to
            // avoid clashes.
            varInfo.Add(varName, new Compiler.VariableInfo(varName, type, null, null));
        }

        public void AddLocalFunction(string name, FunctionDescriptor fd, InstructionNode definingIns)
        {
            // definingIns must not be null because its BasicBlock is read.
            varInfo.Add(name, new Compiler.VariableInfo(name, new QValue(QValue.Types.QVT_FUNCTION, fd), definingIns, null)
            { basicBlockLastWritten = definingIns.BasicBlock });
        }

        public void Add(string varName, QTypeInfo type)
        {
            AddLocalVariable(varName, type);
        }

        public void RemoveLocalVariable(string varName)
        {
            varInfo.Remove(varName);
        }

        public bool IsLocalVariableConstant(string varName)
        {
            // Throws KeyNotFoundException for an unknown name, unlike the TryGetValue lookups
            // below.
            return varInfo[varName].isClosureVariable;
        }

        public bool IsFunctionParameter(string varName, FunctionParameterTypes paramType)
        {
            // Without a function, no name counts as a parameter.
            if (function != null)
            {
                return (paramType.HasFlag(FunctionParameterTypes.In) && function.descriptor.inArgs.Any(arg => arg.name == varName)) ||
                    (paramType.HasFlag(FunctionParameterTypes.Out) && function.descriptor.outArgs.Any(arg => arg.name == varName)) ||
                    (paramType.HasFlag(FunctionParameterTypes.Closure) && function.descriptor.closureVars.fields.ContainsKey(varName));
            }
            else
                return false;
        }

        public IEnumerable<string> EnumLocalVariableNames()
        {
            return varInfo.Keys;
        }

        public bool LocalVariableExists(string varName)
        {
            return varInfo.ContainsKey(varName);
        }

        public QTypeInfo GetLocalVariableType(string varName)
        {
            Compiler.VariableInfo vi;
            if (varInfo.TryGetValue(varName, out vi))
                return vi.TypeInfo;
            else
                return QTypeInfo.Unspecified;
        }

        public InstructionNode GetLocalVariableDefiningInstruction(string varName)
        {
            Compiler.VariableInfo vi;
            if (varInfo.TryGetValue(varName, out vi))
                return vi.definingInstruction;

            return null;
        }

        public IEnumerator<KeyValuePair<string, QTypeInfo>> GetEnumerator()
        {
            return varInfo.Select(entry => new KeyValuePair<string, QTypeInfo>(entry.Key, entry.Value.TypeInfo)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public string GenerateClosureVarName()
        {
            // This provider cannot create closure variable names.
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Context provider that sends all variable operations to the compiler's local context.
    /// </summary>
    public class CompilerContextProvider : IContextProvider, ILocalVariableTypeProvider
    {
        private Compiler compiler;

        public CompilerContextProvider(Compiler compiler)
        {
            this.compiler = compiler;
        }

        public Compiler Compiler
        {
            get { return compiler; }
        }

        public TypeCache TypeCache
        {
            get { return compiler.TypeCache; }
        }

        public TypeResolverDelegate TypeResolver
        {
            get { return compiler.TypeResolver; }
        }

        public void AddLocalFunction(string name, FunctionDescriptor fd, InstructionNode definingIns)
        {
            compiler.LocalContext.Add(name, new Compiler.VariableInfo(name,
                new QValue(QValue.Types.QVT_FUNCTION, fd.typeInfo),
                definingIns, compiler.LocalContext));
        }

        public void AddLocalVariable(string varName, QTypeInfo type)
        {
            compiler.LocalContext.Add(varName, type);
        }

        public IEnumerable<string> EnumLocalVariableNames()
        {
            return compiler.LocalContext.Keys;
        }

        public string GenerateClosureVarName()
        {
            return compiler.GenerateClosureVarName();
        }

        public QTypeInfo GetLocalVariableType(string varName)
        {
            QTypeInfo type;
            if (compiler.GetVariableType(varName, out type))
                return type;
            else
                return QTypeInfo.Unspecified;
        }

        public InstructionNode GetLocalVariableDefiningInstruction(string varName)
        {
            Compiler.VariableInfo vi;
            if (compiler.LocateVariable(varName, out vi))
                return vi.definingInstruction;

            return null;
        }

        public bool IsFunctionParameter(string varName, FunctionParameterTypes paramType)
        {
            // A descriptor with a null name means there is no enclosing function, so nothing
            // counts as a parameter.
            if (compiler.LocalContext.fd.name != null)
            {
                return (paramType.HasFlag(FunctionParameterTypes.In) && compiler.LocalContext.fd.inArgs.Any(arg => arg.name == varName)) ||
                    (paramType.HasFlag(FunctionParameterTypes.Out) && compiler.LocalContext.fd.outArgs.Any(arg => arg.name == varName)) ||
                    (paramType.HasFlag(FunctionParameterTypes.Closure) && compiler.LocalContext.fd.closureVars.fields.ContainsKey(varName));
            }
            else
                return false;
        }

        public bool IsLocalVariableConstant(string varName)
        {
            Compiler.VariableInfo vi;
            // Unlike DefaultContextProvider, an unknown name returns false instead of throwing.
            return compiler.LocateVariable(varName, out vi) && vi.isClosureVariable;
        }

        public bool LocalVariableExists(string varName)
        {
            return compiler.LocalContext.ContainsKey(varName);
        }

        public void RemoveLocalVariable(string varName)
        {
            compiler.LocalContext.Remove(varName);
        }
    }

#if QUASAR_REPEATED_DECLARATION
    public interface ILocalVariableTypeProvider
    {
        QTypeInfo GetLocalVariableType(string varName);

        InstructionNode GetLocalVariableDefiningInstruction(string varName);

        bool IsFunctionParameter(string varName, FunctionParameterTypes paramType);

        bool IsLocalVariableConstant(string varName);
    }
#endif

#if QUASAR_REPEATED_DECLARATION
    /// <summary>
    /// Flags enum, so callers can combine kinds, e.g. In | Out asks about both in and out
    /// parameters.
    /// </summary>
    [Flags]
    public enum FunctionParameterTypes
    {
        In = 0x01,
        Out = 0x02,
        Closure = 0x04,
        All = In | Out | Closure,
    }
#endif

    public static class IContextProviderUtils
    {
        public static string AddUniqueLocalVariable(this IContextProvider provider, string name, QTypeInfo type, string identifier = "")
        {
            // The name is resolved before adding; the returned name may differ from the one passed
            // in.
            name = provider.GetUniqueLocalVariableName(name, identifier);
            provider.AddLocalVariable(name, type);

            return name;
        }

        public static string GetUniqueLocalVariableName(this IContextProvider provider, string name, string identifier = "")
        {
            // With no provider nothing can be checked, so the name comes back unchanged.
            if (provider == null)
                return name;

            string origName = name;
            int index = 0;

            // A trailing "$n" suffix is removed and counting restarts from n, so "a$2" tries "a2",
            // "a3" and so on rather than "a$20". iof > 0 leaves a leading "$" alone.
            int iof = name.LastIndexOf('$');
            if (iof > 0)
            {
                // If the text after "$" is not a number, TryParse sets index to 0 and the whole
                // name is kept as the base.
                if (int.TryParse(name.Substring(iof + 1), out index))
                    origName = name.Substring(0, iof);
            }

            // A number is always appended, even the first time: "tmp" with no clash becomes
            // "tmp0".
            do name = string.Format("{0}{1}{2}", origName, identifier, index++);
            while (provider.LocalVariableExists(name));

            return name;
        }

        public static QTypeInfo ParseType(this IContextProvider provider, string typeString, bool generateErrorIfNotFound = true)
        {
            return QTypeInfo.Parse(typeString, new TypeResolverDelegate(provider.Compiler.TypeResolver),
                provider.Compiler.TypeCache, generateErrorIfNotFound, false);
        }

        public static void DefineLocalStruct(this IContextProvider provider, QTypeInfo typeInfo)
        {
            TypedObjectInfo typedObjInfo = typeInfo.GetTypedObjectInfo();
            // The struct is registered both with the provider and directly in the compiler's local
            // context, so Compiler must not be null.
            provider.AddLocalVariable(typedObjInfo.name, typeInfo);

            var context = provider.Compiler.LocalContext;
            context.Add(typedObjInfo.name, new Compiler.VariableInfo(typedObjInfo.name, Compiler.ValueFromTypeInfo(typeInfo), context.currentInstruction, context));
        }
    }

    public struct KRefId
    {
        public int id;
        /// <summary>
        /// -1 marks a reference that has no id.
        /// </summary>
        public static readonly KRefId Undefined = new KRefId(-1);

        public KRefId(int id)
        {
            this.id = id;
        }

        public override string ToString()
        {
            return string.Format("#{0}", id);
        }
    }
}
