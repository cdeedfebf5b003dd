/*
 * Answers compiler-context and local-variable queries for one Function instruction. The compiler,
 * type cache and type resolver come from the compiler reference. Every local-variable lookup,
 * insertion and removal goes through that function's localVariables collection, so changes made
 * here show up on the function. Parameter checks read the descriptor's in and out argument lists.
 */
using System.Collections.Generic;
using System.Linq;

using Quasar.Computations;
using Quasar.Compiler;
using static Quasar.Compiler.InstructionNodes;
using Quasar.TypeSystem;

namespace Quasar.CompMath
{
    using Compiler = Quasar.Compiler.Compiler;

    /// <summary>
    /// An IContextProvider implementation tailored for the Runtime.Function instruction, used in
    /// capture mode; used for capturing the function structure.
    /// </summary>
    class FunctionContextProvider : IContextProvider, ILocalVariableTypeProvider
    {
        #region Fields

        /// <summary>
        /// Every local-variable and parameter query reads or writes this function's collections.
        /// </summary>
        readonly Function function;
        readonly Compiler compilerRef;

        #endregion // Fields

        #region Construction

        /// <summary>
        /// Creates a new instance.
        /// <param name="function">Function instruction.</param>
        /// <param name="compilerRef">Related compiler instance.</param>
        /// </summary>
        public FunctionContextProvider(Function function, Compiler compilerRef)
        {
            this.function = function;
            this.compilerRef = compilerRef;
        }

        #endregion // Construction

        #region IContextProvider Members

        Compiler IContextProvider.Compiler { get { return this.compilerRef; } }

        TypeCache IContextProvider.TypeCache { get { return this.compilerRef.TypeCache; } }

        /// <summary>
        /// Each read of this property wraps the compiler's TypeResolver method in a new delegate.
        /// </summary>
        TypeResolverDelegate IContextProvider.TypeResolver { get { return new TypeResolverDelegate(this.compilerRef.TypeResolver); } }

        string IContextProvider.GenerateClosureVarName()
        {
            // This provider never generates closure variable names, so it returns null.
            return null;
        }

        #endregion // IContextProvider Members

        #region ILocalVariableTypeProvider Members

        public bool LocalVariableExists(string varName)
        {
            return this.function.localVariables.ContainsKey(varName);
        }

        public void AddLocalVariable(string varName, QTypeInfo type)
        {
            // Assigning through the indexer replaces an existing entry of the same name instead of
            // rejecting the duplicate.
            this.function.localVariables[varName] = new Compiler.VariableInfo(varName, type, null, null);
        }

        public void AddLocalFunction(string name, FunctionDescriptor fd, InstructionNode definingIns)
        {
            // The function is stored as a QVT_FUNCTION value. definingIns must not be null,
            // because its BasicBlock is read to set basicBlockLastWritten.
            this.function.localVariables[name] = new Compiler.VariableInfo(name, new QValue(QValue.Types.QVT_FUNCTION, fd), definingIns, null)
            {
                basicBlockLastWritten = definingIns.BasicBlock
            };
        }

        public void RemoveLocalVariable(string varName)
        {
            this.function.localVariables.Remove(varName);
        }

        public bool IsFunctionParameter(string varName, FunctionParameterTypes paramType)
        {
            // Returns true only for a name that matches a requested direction. For example, an
            // input argument queried with only the Out flag gives false.
            return (this.function.descriptor.inArgs.Any(arg => arg.name == varName) && paramType.HasFlag(FunctionParameterTypes.In)) ||
                   (this.function.descriptor.outArgs.Any(arg => arg.name == varName) && paramType.HasFlag(FunctionParameterTypes.Out));
        }

        public bool IsLocalVariableConstant(string varName)
        {
            // The name must already exist, because this lookup uses the indexer and not
            // TryGetValue. A closure variable counts as constant.
            return this.function.localVariables[varName].isClosureVariable;
        }

        public IEnumerable<string> EnumLocalVariableNames()
        {
            return function.localVariables.Keys;
        }

        public QTypeInfo GetLocalVariableType(string varName)
        {
            Compiler.VariableInfo vi;
            if (this.function.localVariables.TryGetValue(varName, out vi))
            {
                return vi.TypeInfo;
            }
            // An unknown name gives Unspecified rather than an exception.
            return QTypeInfo.Unspecified;
        }

        public InstructionNode GetLocalVariableDefiningInstruction(string varName)
        {
            Compiler.VariableInfo vi;
            if (this.function.localVariables.TryGetValue(varName, out vi))
            {
                return vi.definingInstruction;
            }
            return null;
        }

        #endregion // ILocalVariableTypeProvider Members
    }
}
