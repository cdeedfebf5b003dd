/*
 * Generates a forward-mode derivative of a compiled function with respect to one of its input
 * arguments, rewriting the function's own header and body in place. ForwardDiff renames the
 * function and its outputs and allocates one derivative array per output, sized by the input's
 * dimensions followed by the output's allocation sizes. It wraps a copy of the body in one for
 * loop per input dimension. After each assignment that depends on the input, it inserts the
 * matching derivative assignment built by RecursiveDiff, which calls back into the temporary
 * DiffProvider for leaf cases. Delta elimination and loop and constant optimizations then simplify
 * the result, and the GetVariableName helpers reduce an expression to a reference to its
 * underlying variable.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Quasar;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.DataFlow;

using FunctionInfo = Quasar.Compiler.InstructionNodes.Function;
using Quasar.Compiler.CodeFactory.Transforms;

namespace Quasar.CompMath
{
    public partial class AutoDiffProvider
    {
        #region Private Methods

        /// <summary>
        /// Returns the same codeBlock, mutated, and also changes function.descriptor in place.
        /// diffFunction chooses the name suffix and whether the original outputs are kept in front
        /// of the derivative outputs.
        /// </summary>
        private CodeBlock ForwardDiff(DiffFunction diffFunction, CodeBlock codeBlock, FunctionInfo function, ExpressionTreeNode[] args,
            ExpressionTreeNode derivVar, ExpressionTreeNode mulVar, ReductionInfoCallback infoCallback, IContextProvider contextProvider, DiffOptions diffOptions)
        {
            // The clone keeps the original header, because the descriptor itself is renamed and
            // given new outputs below while the original input and output names are still needed.
            FunctionDescriptor funcDesc = (FunctionDescriptor)function.descriptor.Clone();

            string derivVarName = (string)derivVar.symbol.value;

            // derivVar names the caller's actual argument, so it must match one of args by name or
            // differentiation fails.
            if (args.All(arg => (string)arg.symbol.value != derivVarName))
                throw new AutoDiffException(function, "variable `{0}` is not an input argument!", derivVarName);

            // Maps the actual argument to the formal parameter at the same position, because the
            // body refers to formal names; e.g. calling f(a, b) with derivVar b against a header
            // f(x, y) yields y.
            derivVarName = funcDesc.inArgs[Array.FindIndex(args, arg => (string)arg.symbol.value == derivVarName)].name;
            derivVar = ExpressionTreeNodeUtils.MakeVariableRef(derivVarName);

            IContextProvider diffFunctionContextProvider = new FunctionContextProvider(function, contextProvider.Compiler);

            // The body range is pushed only to check for local functions, and it is popped on both
            // paths so the push/pop stack stays balanced.
            codeBlock.PushFunctionBody(codeBlock.First);

            if (codeBlock.EnumLocalFunctions().Any())
            {
                codeBlock.PopRange();
                throw new AutoDiffException(function, "nested functions are currently not supported!", function.Name);
            }

            codeBlock.PopRange();

            Log("Started auto-differentiation of function `{0}` w.r.t. `{1}`", funcDesc.name, derivVarName);

            //
            // ########## CREATE DIFF FUNCTION ##########
            //

            int inArgDims = GetInArgsDims(function, derivVarName);
            ExpressionTreeNode[] inArgSizes = new ExpressionTreeNode[inArgDims];

            // A one-dimensional input uses a single numel size; otherwise each dimension i gets
            // size(x, i), and each of these sizes bounds one loop below.
            if (inArgDims == 1)
            {
                inArgSizes[0] = ExpressionTreeNodeUtils.MakeFunctionExpr("numel", QTypeInfo.Int, derivVar.DeepCopy());
            }
            else
            {
                for (int i = 0; i < inArgDims; i++)
                    inArgSizes[i] = ExpressionTreeNodeUtils.MakeFunctionExpr("size", QTypeInfo.Int, derivVar.DeepCopy(), ExpressionTreeNodeUtils.MakeConstant(i));
            }            

            // gather output argument dimensions
            int[] outArgDims = GetOutArgsDims(function);
            ExpressionTreeNode[][] outArgSizes = new ExpressionTreeNode[outArgDims.Length][];

            // create new function header
            FunctionDescriptor diffFunctionDescriptor = function.descriptor;
            diffFunctionDescriptor.name = GetDerivativeFunctionName(diffFunctionDescriptor.name, derivVarName);

            switch (diffFunction)
            {
                case DiffFunction.Diff:
                    break;
                case DiffFunction.DiffEval:
                    diffFunctionDescriptor.name += "_eval";
                    break;
                case DiffFunction.DiffMul:
                    diffFunctionDescriptor.name += "_mul";
                    break;
                case DiffFunction.DiffMulEval:
                    diffFunctionDescriptor.name += "_muleval";
                    break;
            }            

            List<ArgumentDecl> outArgs = new List<ArgumentDecl>();

            // Eval variants keep copies of the original outputs first so the function still
            // returns its values; the derivative outputs always come last, which the allocation
            // indexing below relies on.
            if (diffFunction == DiffFunction.DiffEval || diffFunction == DiffFunction.DiffMulEval)
            {                
                outArgs.AddRange(diffFunctionDescriptor.outArgs.Map(arg => (ArgumentDecl)arg.Clone()));
            }
            
            // Each original output is renamed to its derivative name with unspecified type and
            // registered with the function context; e.g. a single output y in DiffEval gives
            // outputs (y, derivative of y).
            foreach (var arg in diffFunctionDescriptor.outArgs)
            {
                outArgs.Add(arg);
                arg.name = GetDerivativeName(arg.name);
                arg.type = QTypeInfo.Unspecified;
                diffFunctionContextProvider.AddLocalVariable(arg.name, arg.type);
            }

            diffFunctionDescriptor.outArgs = outArgs.ToArray();
            // Refresh the function's expression and type after the header change.
            function.UpdateExpression();
            function.UpdateFunctionType();

            // create allocation statements for output arguments dimensions
            // + copy allocation instructions from original to new function

            codeBlock.PushFunctionBody(codeBlock.First);

            // Finds the first access of each original output, which must be a plain assignment.
            // Array outputs need an allocation call on the right side, whose arguments are copied
            // as that output's sizes, while scalars get an empty size list.
            for (int i = 0; i < funcDesc.outArgs.Length; i++)
            {
                var arg = funcDesc.outArgs[i];
                ExpressionTreeNode assignment = codeBlock.EnumVariableAccesses(arg.name).FirstOrDefault();

                if (assignment != null)
                {
                    if (assignment.parent == null || !assignment.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
                        throw new AutoDiffException("Output argument `{0}` must be assigned to.", arg.name);

                    if (outArgDims[i] > 0)
                    {
                        string allocFunctionName;

                        if (assignment.parent.children[1].symbol.type != SymbolTypes.Function || !assignment.parent.children[1].IsFunction(out allocFunctionName) || !IsAllocationFunction(allocFunctionName))
                            throw new AutoDiffException("Output argument `{0}`: first assignment must be a zero-initialized allocation (function zeros/czeros)! Consider adding `{{!ad_support convert_matrix_ops_to_loops=true}}` to convert matrix operations to loops and to initialize `{0}` automatically.", arg.name);
                    }

                    if (outArgDims[i] == 0) // scalar value
                    {
                        outArgSizes[i] = new ExpressionTreeNode[0];
                    }
                    else
                    {
                        outArgSizes[i] = assignment.parent.children[1].children.Map(c => c.DeepCopy());
                    }
                }
            }
            
            // insert allocation code for output arguments
            PostFixExpressionBuilder builder;
            InstructionNode last = codeBlock.First;

            // Each derivative output is allocated as zeros (czeros for complex outputs), with the
            // input sizes first and the output sizes after; e.g. a 2-D input x and y = zeros(3)
            // give zeros(size(x,0), size(x,1), 3). Derivative outputs sit at the end of the
            // header, hence the offset by the count of original outputs.
            for (int i = 0; i < funcDesc.outArgs.Length; i++)
            {
                if (inArgSizes.Length > 0)
                {
                    builder = new PostFixExpressionBuilder();                    
                    builder.variableRef(diffFunctionDescriptor.outArgs[diffFunctionDescriptor.outArgs.Length - funcDesc.outArgs.Length + i].name);
                    builder.vals(inArgSizes);
                    builder.vals(outArgSizes[i]);
                    builder.function(IsComplexValued(funcDesc.outArgs[i].type) ? "czeros" : "zeros", inArgSizes.Length + outArgSizes[i].Length);
                    builder.assign();
                    codeBlock.InsertExpressionInstruction(last, last.LineNumber, builder);
                }                
            }
            
            // Runs from the first instruction to the end of the body; it is copied into
            // outerCodeBlock and later removed from codeBlock and replaced by the loop nest.
            InstructionRange diffBodyRange = new InstructionRange(last, codeBlock.Last);

            // create intermediate code block, outermost for loop is inserted here
            CodeBlock outerCodeBlock = new CodeBlock(diffBodyRange.Copy(), true, true);

            // create for loops over the input argument dimensions
            HashSet<string> varSet = new HashSet<string>(
                codeBlock.EnumVariableAccesses().Select(ExpressionTreeNodeExt.GetVariableName).Distinct());

            builder = new PostFixExpressionBuilder();
            builder.val(derivVar);

            string[] iterVarsInArr = new string[inArgDims];

            // Loops are built from the last dimension outward, so dimension 0 ends up outermost;
            // each iterator runs from 0 to its size minus 1 in steps of 1.
            for (int i = inArgDims - 1; i >= 0; i--)
            {
                iterVarsInArr[i] = GetUniqueIteratorName(varSet);
                outerCodeBlock = CodeBlock.MakeFor(outerCodeBlock,
                    ExpressionTreeNodeUtils.MakeVariableRef(iterVarsInArr[i], QTypeInfo.Int),
                    ExpressionTreeNodeUtils.MakeConstant(0), ExpressionTreeNodeUtils.MakeConstant(1),
                    inArgSizes[i].Subtract(ExpressionTreeNodeUtils.MakeConstant(1), QTypeInfo.Int),
                    100 + i, false);
                varSet.Add(iterVarsInArr[i]);
            }

            // kthInArg is the input element the loop nest currently differentiates against, i.e.
            // the input indexed by all iterators in dimension order, or the plain input when there
            // are no dimensions.
            for (int i = 0; i < inArgDims; i++)
                builder.variableRef(iterVarsInArr[i]);
            
            if (inArgDims > 0)                
                builder.arrayIndexer(inArgDims);

            ExpressionTreeNode kthInArg = builder;

            // calculate data flow information
            DataFlowAnalyzer.Analyze(outerCodeBlock, diffFunctionContextProvider);

            // find dependent variables
            HashSet<ExpressionTreeNode> outputVars = GetOutputParameters(funcDesc);
            // Data flow must be computed first, because the dependent variables come from it and
            // the instruction loop below reads instr.DataFlow.
            HashSet<ExpressionTreeNode> dependentVars = GetDependentVariables(outerCodeBlock, CoreUtils.ToEnumerable(derivVar), outputVars, diffFunctionContextProvider);

            // define derivative mapping: e.g. x -> d_x
            Dictionary<string, ExpressionTreeNode> derivativeMap = new Dictionary<string, ExpressionTreeNode>();

            // Output variables map to their derivative output indexed by the loop iterators, so
            // each iteration fills its own slice; other dependent variables get a fresh unique
            // derivative name. Dependents that are not plain variables get no entry.
            foreach (var depVar in dependentVars)
            {
                if (depVar.symbol.type == SymbolTypes.Variable)
                {
                    string depVarName = (string)depVar.symbol.value;

                    if (outputVars.Contains(depVar) && iterVarsInArr.Length > 0) // VarN = ... (x);
                        derivativeMap[depVarName] = ExpressionTreeNodeUtils.MakeArrayIndExpr(GetDerivativeName(depVarName), depVar.TypeInfo, iterVarsInArr.Map(ExpressionTreeNodeUtils.MakeVariableRef));
                    else
                    {
                        string name = GetUniqueVariableName(GetDerivativeName(depVarName), varSet);
                        varSet.Add(name);
                        derivativeMap[depVarName] = ExpressionTreeNodeUtils.MakeVariableRef(name, depVar.TypeInfo);
                    }
                    
                }
            }

            //
            // ########## LOCAL DERIVATIVE COMPUTATION ##########
            //     

            try
            {
                // RecursiveDiff consults this callback for leaf cases; it is set only for the
                // duration of the try block and cleared in finally. Returning null means the
                // callback does not handle that pair.
                DiffProvider = (expr, var, tvs, options) =>
                {
                    // base case: d_expr(x) / d_var(x)

                    if (expr.symbol.type == SymbolTypes.ArrayIndexer &&
                         var.symbol.type == SymbolTypes.ArrayIndexer)
                    {
                        // The same array differentiated against itself gives one delta per index,
                        // e.g. d x[i] / d x[k] = delta(i - k), and two indices give delta(i - k) *
                        // delta(j - l). These deltas are later handled by DeltaElimination.
                        string baseExprName = expr.GetVariableName();
                        string baseVarName = var.GetVariableName();

                        // check if base case applies                                            
                        if (baseExprName == baseVarName)
                        {
                            if (expr.children.Length == 1)
                            {
                                // d_x(x) = delta(x - x)
                                return ExpressionTreeNodeUtils.MakeFunctionExpr(DeltaFunction, QTypeInfo.Scalar, expr.children[0].Subtract(var.children[0], null));
                            }
                            else
                            {
                                // d_f(args) / d_var(args) = delta(arg_1 - var_1) * ... * delta(arg_n - var_n)                                    

                                ExpressionTreeNode[] deltas = new ExpressionTreeNode[expr.children.Length];

                                for (int i = 0; i < expr.children.Length; i++)
                                {
                                    deltas[i] = ExpressionTreeNodeUtils.MakeFunctionExpr(DeltaFunction, QTypeInfo.Scalar, expr.children[i].Subtract(var.children[i], null));
                                }

                                return ExpressionTreeNodeUtils.Multiply(deltas, QTypeInfo.Scalar);
                            }
                        }

                        // check for derivative in derivative table                        
                        ExpressionTreeNode val;

                        // Any other array with a derivative entry becomes that derivative indexed
                        // the same way; arrays that do not depend on the input differentiate to 0.
                        if (derivativeMap.TryGetValue(baseExprName, out val))
                        {
                            return ExpressionTreeNodeUtils.MakeArrayIndExpr(val, expr.TypeInfo, expr.children);
                        }

                        // no entry found => return 0
                        return ExpressionTreeNodeUtils.MakeConstant(0.0);
                    }
                    else if (expr.symbol.type == SymbolTypes.Variable &&
                             var.symbol.type == SymbolTypes.ArrayIndexer)
                    {
                        // A scalar differentiated against an input element gives its derivative
                        // variable if it depends on the input, else 0.
                        string baseExprName = expr.GetVariableName();
                        string baseVarName = var.GetVariableName();

                        // check for derivative in derivative table                        
                        ExpressionTreeNode val;

                        if (derivativeMap.TryGetValue(baseExprName, out val))
                        {
                            return val;
                        }

                        // no entry found => return 0
                        return ExpressionTreeNodeUtils.MakeConstant(0.0);
                    }
                    else if (expr.symbol.type == SymbolTypes.Variable &&
                             var.symbol.type == SymbolTypes.Variable)
                    {
                        // base case: d_var(x) / d_var(x) = 1  
                        string baseExprName = expr.GetVariableName();
                        string baseVarName = var.GetVariableName();

                        // Identical names give 1; otherwise the derivative table decides, falling
                        // back to 0.
                        if (baseVarName == baseExprName)
                            return ExpressionTreeNodeUtils.MakeConstant(1.0);

                        // check for derivative in derivative table                        
                        ExpressionTreeNode val;

                        if (derivativeMap.TryGetValue(baseExprName, out val))
                        {
                            return val;
                        }

                        // no entry found => return 0
                        return ExpressionTreeNodeUtils.MakeConstant(0.0);
                    }

                    return null;
                };

                // iterate through the instructions
                for (InstructionNode instr = outerCodeBlock.Range.First; instr != outerCodeBlock.Range.End; instr = instr.Next)
                {
                    // Only assignments whose outputs depend on the input get a derivative
                    // statement; all other instructions are left as they are.
                    DataFlowAnalysisNode dataFlow = instr.DataFlow;

                    if (dataFlow != null && instr.Expr.symbol.IsAssignmentOperator() && dataFlow.outputs.Any(dependentVars.Contains))
                    {
                        // convert Var1 = f(x1,...,xn) to Var1_r = d_r Var1 = derivative of f(x) with respect to d_r Var1
                        OperatorTypes op = (OperatorTypes)instr.Expr.symbol.value;
                        // Copies are taken because the derivative statement is built from these
                        // parts while the original instruction stays in place.
                        ExpressionTreeNode left = instr.Expr.children[0].DeepCopy(); // store copies
                        ExpressionTreeNode right = instr.Expr.children[1].DeepCopy();

                        switch (op)
                        {
                            // Plain, add and subtract assignments carry over to the derivative
                            // with the same operator, since differentiation is linear; any other
                            // assignment operator aborts.
                            case OperatorTypes.OP_ASSIGN:
                            case OperatorTypes.OP_ADD_ASSIGN:
                            case OperatorTypes.OP_SUB_ASSIGN:

                                builder = new PostFixExpressionBuilder();

                                // An assignment to an output writes the derivative output at the
                                // current iterator position, or the plain derivative output when
                                // there are no iterators; other targets are rewritten through
                                // derivativeMap.
                                if (left.IsVariableRef() || left.IsVariableDecl())
                                {
                                    if (outputVars.Contains(GetVariableName(left)))
                                    {
                                        foreach (var ind in iterVarsInArr)
                                            builder.variableRef(ind);

                                        if (iterVarsInArr.Length > 0)
                                            builder.arrayIndexer(GetDerivativeName(left.GetVariableName()), iterVarsInArr.Length);
                                        else
                                            builder.variableRef(GetDerivativeName(left.GetVariableName()));
                                    }
                                    else
                                        builder.val(Substitute(left, derivativeMap));
                                }
                                else
                                    builder.val(Substitute(left, derivativeMap));

                                // Differentiate the right side against the current input element,
                                // using the basic block's TVS.
                                builder.val(RecursiveDiff(right, kthInArg, instr.BasicBlock.TVS,
                                    infoCallback, diffFunctionContextProvider, diffOptions));

                                builder.op(op);

                                // insert d_x = d_y * ... after function
                                outerCodeBlock.InsertExpressionInstruction(instr.Next, instr.LineNumber, builder);
                                // Step onto the inserted statement so that the loop's own advance
                                // skips it and it is never differentiated itself.
                                instr = instr.Next; // increase loop iterator by one
                                break;
                            default:
                                throw new AutoDiffException(function, "Unsupported assignment operator on line {0}", instr.LineNumber);
                        }
                    }                    
                }

                // Pop the body range, replace the original body with the loop nest, and push the
                // new body again; the finally block pops that one. Basic blocks are reassigned
                // because the instructions moved.
                codeBlock.PopRange();
                codeBlock.RemoveRange(diffBodyRange);
                codeBlock.PushFunctionBody(codeBlock.First);
                codeBlock.InsertBlock(codeBlock.End, outerCodeBlock);
                codeBlock.ReassignBasicBlocks();

                // implement delta function                
                DeltaElimination(codeBlock, inArgDims);

                // implement optimizing transforms                
                codeBlock.PrecalculateConstants();
                // These optimizations run after delta elimination, which needs the input dimension
                // count.
                codeBlock.AdvancedLoopInvariantCodeMotion(diffFunctionContextProvider);
                codeBlock.OptimizeForLoops(diffFunctionContextProvider);
                codeBlock.EliminateDeadCode(diffFunctionContextProvider);
                codeBlock.AdvancedConstantValuePropagation(diffFunctionContextProvider);
            }
            finally
            {
                // Clear the callback and pop whichever body range is current, even when
                // differentiation throws.
                DiffProvider = null;
                codeBlock.PopRange();
            }

            return codeBlock;
        }

        /// <summary>
        /// True for the dimension-query functions size, numel and ndims.
        /// </summary>
        private static bool IsDimensionsFunction(string name)
        {
            return name == "size" || name == "numel" || name == "ndims";
        }
        
        /// <summary>
        /// Reduces an expression to its underlying variable. Named nodes become a new untyped
        /// variable reference, second-level indexers and member references return their first child
        /// node itself, and an unnamed array indexer recurses into its leaf node; other node types
        /// give null.
        /// </summary>
        internal static ExpressionTreeNode GetVariableName(ExpressionTreeNode x)
        {
            switch (x.symbol.type)
            {
                case SymbolTypes.Function:
                case SymbolTypes.ArrayIndexer when !string.IsNullOrEmpty(x.symbol.value as string):
                case SymbolTypes.Variable:
                case SymbolTypes.VariableDecl:
                    return ExpressionTreeNodeUtils.MakeVariableRef(x.GetVariableName());
                case SymbolTypes.Array2ndLevelIndexer:
                case SymbolTypes.MemberReference:
                    return x.children[0];
                case SymbolTypes.ArrayIndexer:
                    return GetVariableName(GetArrayIndexerLeafNode(x));
            }

            return null;
        }

        /// <summary>
        /// Same reduction, except that new references take the variable's type from
        /// contextProvider, or Unspecified when the provider is null or gives no type.
        /// </summary>
        internal static ExpressionTreeNode GetVariableName(ExpressionTreeNode x, IContextProvider contextProvider)
        {
            switch (x.symbol.type)
            {
                case SymbolTypes.Function:
                case SymbolTypes.ArrayIndexer when !string.IsNullOrEmpty(x.symbol.value as string):
                case SymbolTypes.Variable:
                case SymbolTypes.VariableDecl:
                    string varName = x.GetVariableName();
                    return ExpressionTreeNodeUtils.MakeVariableRef(varName, contextProvider?.GetLocalVariableType(varName) ?? QTypeInfo.Unspecified);
                case SymbolTypes.Array2ndLevelIndexer:
                case SymbolTypes.MemberReference:
                    return x.children[0];
                case SymbolTypes.ArrayIndexer:
                    return GetVariableName(GetArrayIndexerLeafNode(x), contextProvider);
            }

            return null;
        }

        #endregion
    }
}
