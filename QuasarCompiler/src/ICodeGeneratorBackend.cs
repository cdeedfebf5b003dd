/*
 * Declares the contract a code-generation back end fulfils, plus enums naming control structures
 * and control statements. A session opens with BeginCodeGeneration, which receives the program,
 * the driving CodeGenerator and the type environment. It closes with EndCodeGeneration, which
 * returns a ModuleInfo. Code is produced in CodeBlock objects: BeginCodeBlock hands one out for a
 * Context and instruction pointer, most Push and Emit methods take it as their first argument, and
 * EndCodeBlock receives it back. BeginControlStructureBlock and EndControlStructureBlock bracket
 * structured code with a ControlStructures member.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;

using Quasar.Compiler.Expressions;
using static Quasar.Compiler.InstructionNodes;
using Quasar.Compiler.CodeFactory;

namespace Quasar.Compiler
{
    public interface ICodeGeneratorBackend
    {
        void BeginCodeGeneration(CompiledProgram program, CodeGenerator codeGen, TypeSystem.TypeEnvironment typeEnvironment);
        void EmitGlueCode();
        CodeGenerator.ModuleInfo EndCodeGeneration();
        string OutputSourceCodeFileName { get; set; }
        bool CustomOutputSourceCodeFileNameSet { get; set; }

        CodeGenerator.VariableInfo DefineVariable(CodeGenerator.VariableTypes type, string name, TypeSystem.QTypeInfo typeInfo);
        /// <summary>
        /// Overload taking the declaring module name; flags default to None when omitted, and the
        /// shorter overload lacks both.
        /// </summary>
        CodeGenerator.VariableInfo DefineVariable(CodeGenerator.VariableTypes type, string name, string declaringModule, TypeSystem.QTypeInfo typeInfo, CodeGenerator.VariableFlags flags = CodeGenerator.VariableFlags.None);
        CodeGenerator.VariableInfo DefineBuiltinType(string name);
        CodeGenerator.VariableInfo DuplicateVariable(CodeGenerator codeGen, CodeGenerator.VariableInfo variable);

        /// <summary>
        /// Variable lookup for the new context goes through the supplied FindVarDelegate.
        /// </summary>
        CodeGenerator.Context CreateContext(CodeGenerator.ContextTypes contextType, CodeGenerator.FindVarDelegate findVar, string contextName);
        CodeGenerator.ModuleInfo CreateModule(ModuleImportInfo moduleImportInfo);
        /// <summary>
        /// Creates another back end for a given Compiler from an existing instance, so a fresh one
        /// can be made without knowing the concrete class.
        /// </summary>
        ICodeGeneratorBackend CreateNew(Compiler compiler);


        /// <summary>
        /// SetCodeBlockIp takes the same block to set its ip after creation.
        /// </summary>
        CodeGenerator.CodeBlock BeginCodeBlock(CodeGenerator.Context context, int ip);
        void EndCodeBlock(CodeGenerator.CodeBlock codeBlock);
        void SetCodeBlockIp(CodeGenerator.CodeBlock codeBlock, int ip);


        void RunGeneratedProgram(Computations.IComputationEngine computationEngine, RunFlags flags);


        void Optimize(CodeGenerator.Context ctx);

        void EmitClosureTypeDefinition(CodeGenerator.CodeBlock cb, TypeSystem.TypedObjectInfo typedObjectInfo);

        /// <summary>
        /// regenerate defaults to false; asQValue has no default and must always be given.
        /// </summary>
        void PushTypeName(CodeGenerator.CodeBlock cb, TypeSystem.QTypeInfo typeInfo, bool asQValue, bool regenerate = false);

        void PushTypeParameter(CodeGenerator.CodeBlock cb, TypeSystem.TypeParameter p);


        void PushSymbol(CodeGenerator.CodeBlock cb, Expressions.Symbol symbol, TypeSystem.QTypeInfo sType);

        void PushReference(CodeGenerator.CodeBlock cb, Expressions.Symbol symbol);


        void EmitAssignment(CodeGenerator.CodeBlock cb, bool pushToStack, TypeSystem.QTypeInfo sType);

        void EmitVariableRelease(CodeGenerator.CodeBlock cb, CodeGenerator.VariableInfo variable);

        void EmitComment(CodeGenerator.CodeBlock cb, string text, bool userComment = false);

        void ConvertToBoolean(CodeGenerator.CodeBlock cb);

        /// <summary>
        /// Branch targets are given as int offsets, not labels.
        /// </summary>
        void EmitBranchIfFalse(CodeGenerator.CodeBlock cb, int offset);

        void EmitBranch(CodeGenerator.CodeBlock cb, int offset);

        void PushAtomicOperation(CodeGenerator.CodeBlock cb, OperatorTypes op, TypeSystem.QTypeInfo sType);

        void PushOperator(CodeGenerator.CodeBlock cb, OperatorTypes op, TypeSystem.QTypeInfo sType);

        void PushDefAssign(CodeGenerator.CodeBlock cb);

        void PushMatrixConstructor(CodeGenerator.CodeBlock cb, int num_args, TypeSystem.QTypeInfo resultType);

        /// <summary>
        /// The named form receives the array name; PushArray2ndLevelIndexer has no name parameter
        /// and otherwise matches it.
        /// </summary>
        void PushArrayIndexer(CodeGenerator.CodeBlock cb, string arrayName, int num_args, bool isAssignment, Expressions.Symbol s, TypeSystem.QTypeInfo resultType);

        void PushArray2ndLevelIndexer(CodeGenerator.CodeBlock cb, int num_args, bool isAssignment, Expressions.Symbol s, TypeSystem.QTypeInfo resultType);

        /// <summary>
        /// Likewise PushFunction2ndLevelCall drops the function name but keeps num_args and the
        /// result type.
        /// </summary>
        void PushFunctionCall(CodeGenerator.CodeBlock cb, string functionName, int num_args, TypeSystem.QTypeInfo resultType);

        void PushFunction2ndLevelCall(CodeGenerator.CodeBlock cb, int num_args, TypeSystem.QTypeInfo resultType);


        void PushCellConstructor(CodeGenerator.CodeBlock cb, int num_args, TypeSystem.QTypeInfo resultType);

        void PushMemberReference(CodeGenerator.CodeBlock cb, string memberName, int num_indices, bool isAssignment, Expressions.Symbol s, TypeSystem.QTypeInfo resultType);

        void PushMemberFunctionCall(CodeGenerator.CodeBlock cb, string methodName, int num_args, TypeSystem.QTypeInfo resultType);

        void PushDynamicTypeName(CodeGenerator.CodeBlock cb, string typeName);

        /// <summary>
        /// closureNameBindings is a string-to-string map, the same type EmitClosureVarAssignment
        /// takes.
        /// </summary>
        void PushLambdaExpression(CodeGenerator.CodeBlock cb, Computations.FunctionDescriptor ld, Expressions.PostFixExpression expression, PostFixExpressionTypeInfo expressionTypeInfo, TypeSystem.QTypeInfo sType, IDictionary<string, string> closureNameBindings);

        void PushLazyExpression(CodeGenerator.CodeBlock cb, Expressions.PostFixExpression expression, PostFixExpressionTypeInfo lazyExpr, TypeSystem.QTypeInfo sType);

        void EndLazyExpression(CodeGenerator.CodeBlock cb);

        void PushBlockResult(CodeGenerator.CodeBlock cb, int numElem , TypeSystem.QTypeInfo sType);


        /// <summary>
        /// The Predicate decides which VariableInfo entries the cleanup covers.
        /// </summary>
        void EmitCleanup(CodeGenerator.CodeBlock cb, Predicate<CodeGenerator.VariableInfo> filter);

        /// <summary>
        /// Two overloads: one takes a generated ModuleInfo, the other a System.Type.
        /// </summary>
        void EmitRun(CodeGenerator.CodeBlock cb, CodeGenerator.ModuleInfo module);

        void EmitRun(CodeGenerator.CodeBlock cb, Type type);

        void EmitSwitch(CodeGenerator.CodeBlock cb, Case[] cases);

        void EmitBuiltinFunctionCall(CodeGenerator.CodeBlock cb, string functionName);

        void EmitStop(CodeGenerator.CodeBlock cb);

        void EmitReduction(CodeGenerator.CodeBlock cb, string searchPattern, ExpressionTreeNode searchExpr, bool hasWhereClause);

        void EmitClassDefinition(CodeGenerator.CodeBlock cb, TypeSystem.QTypeInfo classDef);
       
        void EmitEnumDefinition(CodeGenerator.CodeBlock cb, TypeSystem.EnumTypeInfo enumDef);

        /// <summary>
        /// Global and local function definitions take the same argument kinds: variable info,
        /// descriptor, local context and Function.
        /// </summary>
        void EmitGlobalFunctionDefinition(CodeGenerator.CodeBlock cb, CodeGenerator.VariableInfo varInfo, Computations.FunctionDescriptor fd, CodeGenerator.Context localContext, Function function);

        void EmitLocalFunctionDefinition(CodeGenerator.CodeBlock cb, CodeGenerator.VariableInfo vi, Computations.FunctionDescriptor fd, CodeGenerator.Context localContext, Function function);

        void EmitSynchronize(CodeGenerator.CodeBlock cb);

        void EmitImport(CodeGenerator.CodeBlock cb, CodeGenerator.ModuleInfo moduleInfo);

        void EmitClosureVarAssignment(CodeGenerator.CodeBlock cb, TypeSystem.TypedObjectInfo closureVars, IDictionary<string, string> closureNameBindings);

        void EmitKeyword(CodeGenerator.CodeBlock cb, KeywordTypes keywordType);

        void BeginControlStructureBlock(ControlStructures controlStructures, CodeGenerator.CodeBlock cb);
        void EndControlStructureBlock(ControlStructures controlStructures, CodeGenerator.CodeBlock cb);


        /// <summary>
        /// Both return bool; GetProperty also hands the stored object out through value.
        /// </summary>
        bool SetProperty(CodeGeneratorProperties property, object value);
        bool GetProperty(CodeGeneratorProperties property, out object value);

        /// <summary>
        /// Event of PushExpressionDelegate that implementations expose for subscribers.
        /// </summary>
        event PushExpressionDelegate PushExpression;
    }

    /// <summary>
    /// High-level control structures.
    /// </summary>
    public enum ControlStructures
    {
        /// <summary>
        /// If is 0 and later members count up: ElseIf 1, Else 2, While 3, Repeat 4, For 5, Switch
        /// 6, SwitchCase 7, Try 8, Catch 9.
        /// </summary>
        If = 0,
        ElseIf,
        Else,
        While,
        Repeat,
        For,
        Switch,
        SwitchCase,
        Try,
        Catch
    }

    /// <summary>
    /// Control statement types.
    /// </summary>
    public enum ControlTypes
    {
        /// <summary>
        /// CTL_IF is 0, up to CTL_MACRO at 13. Values 0, 1, 3, 4 and 5 name the same constructs as
        /// in ControlStructures, but 2 is Else there and CTL_GOTO_ENDIF here. From 6 on, Switch
        /// meets CTL_FUNCTION, so a plain cast between the two enums does not preserve meaning.
        /// </summary>
        CTL_IF = 0,
        CTL_ELIF,
        CTL_GOTO_ENDIF,
        CTL_WHILE,
        CTL_REPEAT,
        CTL_FOR,
        CTL_FUNCTION,
        CTL_DO,
        CTL_TRY,
        CTL_CATCH,
        CTL_MATCH,
        CTL_CASE,
        CTL_TYPE,
        CTL_MACRO
    }
}
