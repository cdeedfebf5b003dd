/*
 * Turns each lambda written inside an expression into a named local function placed just before
 * the instruction that contains it, and replaces the lambda with a reference to that function.
 * Transform visits expression instructions children first and passes every comma-operator node to
 * the private ConvertLambdaToFunction, which parses the node as a lambda, picks a unique name and
 * registers the result with the context provider. The static overload builds the function's
 * instructions: a header, a descriptive meta attribute, body statements with the last assigned to
 * the outputs, a return and a terminator. The lambda node is then rewritten in place, and an
 * instruction left as a redundant self-assignment is erased.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Utils;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    [CodeBlockTransform("Convert lambdas to functions", "CVTLAMBDA")]
    internal class ConvertLambdasToRegular : ICodeBlockTransform
    {
        public CodeBlockTransformFlags Flags
        {
            get { return CodeBlockTransformFlags.None; }
        }

        /// <summary>
        /// No precondition is checked; a block without lambdas simply reports no change.
        /// </summary>
        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Validity.Satisfiable;
        }

		public bool Transform(CodeBlock cb, IContextProvider contextProvider)
		{
            bool changed = false;
		    foreach (var node in cb.Range)
            {
                if (node.Type == InstructionTypes.II_EXPRESSION && node.Expr != null)
		        {
                    var expr = node.Expr;
                    var uexpr = node.UnoptimizedExpr;

                    bool _changed = false;
                    InstructionNode newIns = node;
                    // Children first, so inner lambdas are converted before the ones containing
                    // them; nodes other than the comma operator are passed over.
                    expr.Visit(ExpressionTreeNode.VisitingStrategy.ChildrenFirst, n => 
                        !n.symbol.IsOperator(OperatorTypes.OP_COMMA) || 
                        ConvertLambdaToFunction(contextProvider, 
                                                n, 
                                                node.LineNumber,
                                                ref newIns,
                                                ref _changed)
                     );

                    // The unoptimized copy is overwritten with the rewritten expression, so both
                    // forms refer to the new function.
                    if (_changed)
                        uexpr.CopyFrom(expr.DeepCopy());

                    changed |= _changed;
                }
            }

			return changed;
		}

        private bool ConvertLambdaToFunction(IContextProvider contextProvider, ExpressionTreeNode n, LineNumberRange lineNumber, ref InstructionNode ins, ref bool changed)
        {
            // Without a current program, the lambda is parsed under an empty module name.
            var currentModuleName = contextProvider.Compiler.Program?.module_name ?? string.Empty;
            var ld = ExpressionCompiler.ParseLambdaExpression((PostFixExpression)n, currentModuleName, 0, contextProvider.TypeResolver, contextProvider.TypeCache);

            string lambdaName = ld.name;
            
            if (string.IsNullOrEmpty(lambdaName))
                lambdaName = "lambda";

            // Unnamed lambdas start from `lambda` and receive a `$n` suffix if that name is taken.
            lambdaName = GetUniqueNameForLambda(contextProvider, ins, lambdaName);

            var func = ConvertLambdaToFunction(ld, contextProvider, n, lineNumber, lambdaName, ref ins, ref changed);

            // Registers the new function with the context under its final unique name.
            contextProvider.AddLocalFunction(lambdaName, ld, func);

            return true;
        }

        /// <summary>
        /// Builds the function's instruction list, inserts it before ins, rewrites node into a
        /// reference to the function, and may erase ins. changed is always set to true.
        /// </summary>
        public static InstructionNodes.Function ConvertLambdaToFunction(FunctionDescriptor ld, IContextProvider provider, ExpressionTreeNode node, LineNumberRange linenumber, string lambdaName, ref InstructionNode ins, ref bool changed)
        {
            ld.name = lambdaName;

            // There is a return value only for non-macro functions with outputs, excluding a single
            // output of generic type.
            var hasRetVal = ld.functionType != FunctionTypes.Macro && ld.outArgs.Length > 0 && !(ld.outArgs.Length == 1 && ld.outArgs[0].type.typeSpec != QValue.Types.QVT_VOID && ld.outArgs[0].type.typeSpec == QValue.Types.QVT_VOID);

            // Without a return value the outputs are dropped, so the last body statement is
            // emitted as a plain expression.
            if (!hasRetVal)
                ld.outArgs = new ArgumentDecl[0];

            var ib = new InstructionList();

            var func = (InstructionNodes.Function) ib.AddLast(new InstructionNodes.Function(linenumber, ld));

            ib.AddLast(new InstructionNodes.Expression(linenumber, new CodeAttribute("meta", new CodeAttributeParameters {{"desc", $"Lambda converted to function: `{node}`"}}).ToExpression()));

            ExpressionTreeNode expr = (ExpressionTreeNode)ld.expression;
            
            var exprs = new List<ExpressionTreeNode>();
            
            // A member-function node with an empty name holds a statement sequence, and each of
            // its children becomes its own instruction.
            if(expr.symbol.type == SymbolTypes.MemberFunction && string.IsNullOrEmpty((string)expr.symbol.value))
                 exprs.AddRange(expr.children);
            else exprs.Add(expr);
            
            foreach(var node1 in exprs)
            {   
                if(hasRetVal && ReferenceEquals(node1, exprs.Last()))
                {
                    var builder = new PostFixExpressionBuilder();
                    
                    // Outputs with a known type are declared; unspecified outputs are only
                    // referenced.
                    ld.outArgs.ForEach((outArg, index) => 
                    {
                       if(!outArg.type.Equals(QTypeInfo.Unspecified))
                       {
                           builder.variableDecl(outArg.name, outArg.type);
                       }
                       else
                       {
                           builder.variableRef(outArg.name);
                       }
                    });
                    
                    // Several outputs are grouped with referencer so that the last value is
                    // assigned to all of them as one target; for example, outputs x and y form a
                    // two-element target.
                    if(ld.outArgs.Length > 1)
                        builder.referencer(ld.outArgs.Length);
                    
                    builder.val (node1);
                    builder.assign ();
            
                    ib.AddLast(new InstructionNodes.Expression(linenumber, builder));
                }
                else
                {
                    var builder = new PostFixExpressionBuilder();
                    builder.val(node1);
                    ib.AddLast(new InstructionNodes.Expression(linenumber, builder));
                }
            }
            
            // An empty body still assigns 0 to the first output, so the output has a value on
            // return.
            if(exprs.Count == 0)
            {
                if (hasRetVal)
                {
                    var builder = new PostFixExpressionBuilder();

                    builder.variableRef(ld.outArgs[0].name);
                    builder.constant(0);
                    builder.assign();

                    ib.AddLast(new InstructionNodes.Expression(linenumber, builder));
                }
            }

            ib.AddLast(new InstructionNodes.Keyword(linenumber, KeywordTypes.KW_RETURN));
            ib.AddTerminator(linenumber);

            // The function's exit points at the terminator, the last instruction added.
            func.ExitJump = ib.Last;
            ld.SetDefiningInstruction(func);

            if (ld.flags.HasFlag(FunctionFlags.AutoInline))
                func.descriptor.flags |= FunctionFlags.AutoInline;
            
            // The list is spliced in before the instruction holding the lambda, and func is taken
            // from the insert's result.
            func = (InstructionNodes.Function) ins.List.InsertBefore(ins, ib);

            // The lambda node becomes a variable reference named after the function, carrying a
            // value of the function's type.
            node.CopyFrom(new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, ld.name), Compiler.ValueFromTypeInfo(ld.typeInfo)));

            // If the whole instruction is now an assignment of the function to a variable of the
            // same name, or to any variable for a native function, it is erased.
            if(node.parent != null && node.parent.parent == null && IsTautology(node.parent, ld.flags.HasFlag(FunctionFlags.Native)))
                ins.Erase();

            changed |= true;

            // The Lambda flag marks where the function came from; the expression is cleared
            // because the body now lives in instructions.
            func.descriptor.flags |= FunctionFlags.Lambda;
            func.descriptor.expression = null;
            
            return func;
        }

        /// <summary>
        /// Tries baseName, then baseName$1, baseName$2 and so on, stopping at a name that is free
        /// or already defined by ins itself. Example: if `lambda` is defined by another instruction
        /// and `lambda$1` is free, the method returns `lambda$1`.
        /// </summary>
        private static string GetUniqueNameForLambda(IContextProvider provider, InstructionNode ins, string baseName)
        {
            string func = baseName;
            int i = 1;
            while (provider.LocalVariableExists(func) && provider.GetLocalVariableDefiningInstruction(func) != ins)
            {
                func = $"{baseName}${i}";
                i++;
            }
            return func;
        }

        /// <summary>
        /// With concealed set, which happens for native functions, any variable-to-variable
        /// assignment qualifies; otherwise both sides must name the same variable, as in `f = f`.
        /// </summary>
        static bool IsTautology(ExpressionTreeNode node, bool concealed)
        {
            // Shape required: an assignment whose first child is a variable or
            // declaration and whose second child is a variable.
            return node.symbol.IsOperator(OperatorTypes.OP_ASSIGN) &&
                   (node.children[0].symbol.type == SymbolTypes.Variable || node.children[0].symbol.type == SymbolTypes.VariableDecl) &&
                   node.children[1].symbol.type == SymbolTypes.Variable &&
                   (concealed ||
                    node.children[0].GetVariableName() == node.children[1].GetVariableName());
        }
    }
}
