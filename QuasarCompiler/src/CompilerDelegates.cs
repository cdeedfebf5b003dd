/*
 * Delegate signatures for reporting a compiler message at a line range with format arguments,
 * converting a QTypeInfo to a KRef, and pushing a postfix expression into a CodeBlock.
 */
using static Quasar.Compiler.CodeGenerator;
using Quasar.Compiler.Expressions;
using Quasar.TypeSystem;

namespace Quasar.Compiler
{
    public delegate void
    ShowInformationDelegate(LineNumberRange linenumber, bool printToConsole, CompilerMessage.Types type,
                            int subType,
                            string text, params object[] args);

    public delegate KRef TypeConverterDelegate(QTypeInfo typeInfo);

    public delegate void PushExpressionDelegate(CodeBlock cb, PostFixExpression expr,
                                                PostFixExpressionTypeInfo exprTypeInfo);
}
