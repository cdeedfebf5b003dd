using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.Compiler.CodeFactory;

namespace Quasar.Compiler.FunctionTransforms
{
    /// <summary>
    /// Converts lambda expressions to regular functions. This is necessary
    /// for the uniform handling (at compiler level) of lambda expressions
    /// and functions.
    /// </summary>
    [FunctionTransform("Lambda conversion transform")]
    [Description(@"Converts lambda expressions to regular functions. This is necessary
           for the uniform handling (at compiler level) of lambda expressions
           and functions.")]
    sealed class ConvertLambdasToRegular : FunctionTransformBase
    {
        /// <summary>
        /// Gets or sets the lambda resolver.
        /// </summary>
        /// <value>
        /// The lambda resolver.
        /// </value>
        public LambdaExpressionResolverDelegate lambdaResolver;

        /// <summary>
        /// This counter is shared across every function this instance handles, so anonymous names
        /// stay unique. For example, the first two lambdas in f become f_anonymous$1 and
        /// f_anonymous$2.
        /// </summary>
        private int anonymousKernelFunctionIdentifier = 1; // identifies the kernel function

        /// <summary>
        /// Initializes a new instance of the <see cref="ConvertLambdasToRegular"/> class.
        /// </summary>
        /// <param name="lambdaResolver">The lambda resolver.</param>
        public ConvertLambdasToRegular(LambdaExpressionResolverDelegate lambdaResolver)
        {
            this.lambdaResolver = lambdaResolver;
        }

        /// <summary>
        /// Converts lambda expressions to regular functions.
        /// </summary>
        /// <param name="ftd">The function transform data.</param>
        public override bool StreamProcess(FunctionTransformData ftd)
        {
            //all instruction nodes in the function function
            bool globalChanged = false;
            if (ftd.compiler.Settings.DisableLambdaToRegularConversion)
                return false;

            foreach (var node in ftd.codeBlock.Range)
            {
                if (node.Type == InstructionTypes.II_EXPRESSION && node.Expr != null)
                {
                    var ast = node.Expr;
                    var uast = node.UnoptimizedExpr;
                    bool changed = false;
                    var newInstructionNode = node;
                    // A lambda is converted in preorder. The callback returns false for lambda
                    // nodes, so their bodies are not visited by this walk.
                    ast.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, n =>
                          n.symbol.IsOperator(OperatorTypes.OP_LAMBDADEFEND) ? ConvertLambdaToFunction(ftd.compiler, n, node.LineNumber, ref newInstructionNode, ref changed) : true);
                    // The unoptimized expression is replaced with a copy of the rewritten tree so
                    // that both stay in step.
                    if (changed)
                        uast.CopyFrom(ast.DeepCopy());
                    globalChanged |= changed;
                }
            }
            return globalChanged;
        }

        private bool ConvertLambdaToFunction(Compiler compiler, ExpressionTreeNode node, LineNumberRange linenumber, ref InstructionNode ins, ref bool changed)
        {
            var lambdaExpr = lambdaResolver(node.children[0].symbol);

            if (lambdaExpr == null)
                return false;

            string lambdaName = lambdaExpr.name;
            if (string.IsNullOrEmpty(lambdaName))
            {
                string template = "{0}_anonymous${1}";
                string parent = !compiler.LocalContext.IsGlobalContext ?
                    compiler.LocalContext.fd.name :
                    "global";
                lambdaName = string.Format(template, parent, anonymousKernelFunctionIdentifier++);
            }


           

            // rename lambda function name so that it doesn't conflict with outer variables 
            // from a different context
            var latestName = lambdaName;
            // A name that is taken by an entry defined at another instruction gets $1, $2 and so
            // on appended until it is free.
            lambdaName = GetUniqueNameForLambda(compiler, ins, latestName);

            // remove existing accesses for conversion.. Otherwise the function 
            // can be incorrectly inlined
            if (lambdaName == latestName)
                compiler.LocalContext.Remove(lambdaName);

            var r = CodeFactory.Transforms.ConvertLambdasToRegular.ConvertLambdaToFunction(
                lambdaExpr,
                new CompilerContextProvider(compiler),
                node, linenumber, lambdaName, ref ins, ref changed);

            // The generated instructions need basic blocks assigned before phase II compiles them.
            InstructionList.AssignBasicBlocks(compiler, r.Content, null, false);
            compiler.PhaseII_CompileRange(r.Content, true);

            Compiler.VariableInfo varInfo;
            // An access is recorded only when the lambda's variable is defined in the current
            // context. The call then counts as a read of it.
            if (compiler.LocateVariable(lambdaName, out varInfo)
                && object.ReferenceEquals(varInfo.definingContext, compiler.LocalContext))
            {
                varInfo.accesses.Add(ins);
                varInfo.writeAccesses.Add(false);
            }

            // Returning false stops the preorder walk from descending into the converted node.
            return false;
        }

        private static string GetUniqueNameForLambda(Compiler compiler, InstructionNode ins, string baseName)
        {
            var newName = baseName;
            int uniqueCounter = 1;
            while (compiler.LocalContext.ContainsKey(newName)
                && compiler.LocalContext[newName].definingInstruction != ins)
            {
                newName = string.Format("{0}${1}", baseName, uniqueCounter);
                uniqueCounter++;
            }
            return newName;
        }
    }
}
