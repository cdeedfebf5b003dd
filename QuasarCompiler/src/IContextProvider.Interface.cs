using System;
using System.Collections.Generic;

using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.TypeSystem;
using static Quasar.Compiler.InstructionNodes;
using Quasar.Computations;

namespace Quasar.Compiler
{
    /// <summary>
    /// Scope of local variables and functions during compilation. Together with the type providers
    /// it lets the type checker resolve names.
    /// </summary>
    public interface IContextProvider : ILocalVariableTypeProvider
    {
        #region Local variables
        /// <summary>
        /// Tests on, whether a local variable with specified name already exists.
        /// </summary>
        /// <param name="varName">The name of local variable.</param>
        /// <returns>
        ///   <c>true</c> if a local variable with specified name exists; otherwise, <c>false</c>.
        /// </returns>
        bool LocalVariableExists(String varName);

        /// <summary>
        /// Adds the local variable.
        /// </summary>
        /// <param name="varName">Name of the variable.</param>
        /// <param name="type">The type.</param>
        void AddLocalVariable(String varName, QTypeInfo type);

        /// <summary>
        /// Adds the local function.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="fd">The function definition.</param>
        /// <param name="definingIns">The defining instruction.</param>
        void AddLocalFunction(String name, FunctionDescriptor fd, InstructionNode definingIns);


        /// <summary>
        /// Removes the local variable.
        /// </summary>
        /// <param name="varName">Name of the variable.</param>
        void RemoveLocalVariable(String varName);

        /// <summary>
        /// paramType is a flags value, so FunctionParameterTypes.All matches any kind of parameter.
        /// </summary>
        bool IsFunctionParameter(String varName, FunctionParameterTypes paramType);

        bool IsLocalVariableConstant(String varName);

        IEnumerable<String> EnumLocalVariableNames();

        /// <summary>
        /// Returns the instruction that defined the variable, for use in data-flow analysis.
        /// </summary>
        InstructionNode GetLocalVariableDefiningInstruction(String varName);
        #endregion
        
        Compiler Compiler { get; }
        TypeCache TypeCache { get; }
        TypeResolverDelegate TypeResolver { get; }

        /// <summary>
        /// Each call must return a name that does not clash with earlier ones in this context.
        /// </summary>
        string GenerateClosureVarName();
    }
}
