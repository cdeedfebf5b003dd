/*
 * Turns scalar variables into one-element vectors read and written as element 0. The variables are
 * those assigned from parallel_do or serial_do kernel calls, or returned from local host
 * functions. PostProcess first gathers candidate names, then walks every instruction of the body:
 * scalar assignments become one-element vector constructions, other uses become name[0], and
 * promoted kernel outputs move into the call's arguments while PatchKernelFunction rewrites the
 * kernel to match. Promoted output arguments of the function itself then get copy-back statements
 * before each return, the trailing pattern that GetIndicesOfPromotableOutputParameters and
 * PromoteHostFunction recognize in callees. All work runs inside a range pushed on ftd.codeBlock
 * and popped in a finally block.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using Quasar.TypeSystem;
using Quasar.Computations;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.FunctionTransforms
{

    /// <summary>
    /// Only PostProcess is overridden; every other member is a private helper that it calls,
    /// directly or through another helper.
    /// </summary>
    [FunctionTransform("AutoPassAsyncScalarValues")]
    [Description("To facilitate concurrent kernel execution, multi-GPU execution and kernel fusion, this transform " +
                 "transparently transforms scalar values to vectors of length 1, allowing transfers to be performed asynchronously.")]
    public class AutoPassAsyncScalarValues : FunctionTransformBase
    {

        /*
         * 0. Determines whether we have candidate parallel_do calls with a scalar-typed output parameter. If so, replace them with vectors of length 1.
         */
        public override bool PostProcess(FunctionTransformData ftd)
        {
            // Without a function there is no descriptor, argument list or body to rewrite, so the
            // transform reports that nothing changed.
            if (ftd.function == null)
            {
                return false;
            }

            // Later enumerations and substitutions on codeBlock work on this pushed range; the
            // PopRange in finally restores it on early returns and on exceptions.
            ftd.codeBlock.PushRange(ftd.Body);

            try
            {
                // funcName is scratch state set through out parameters inside lambdas and read by
                // later lambdas of the same query, which works because LINQ streams one element at
                // a time through the whole pipeline.
                string funcName = null;
                Compiler.VariableInfo varInfo;

                // A multi-dictionary is used because several local kernels may share one name, and
                // each of them is patched when a call by that name is promoted.
                var localKernelFunctions = ftd.codeBlock.EnumLocalFunctions()
                                                        .Where(func => func.descriptor.functionType == FunctionTypes.KernelFunction)
                                                        .ToMultiDictionary(func => func.Name, func => func);

                var localHostFunctions = ftd.codeBlock.EnumLocalFunctions()
                                                      .Where(func => func.descriptor.functionType == FunctionTypes.HostFunction)
                                                      .ToDictionary(func => func.Name, func => func);

                // Indexes parallel_do and serial_do calls by the kernel variable passed as their
                // last argument; the key selector reads the funcName set by the preceding Where
                // for the same element.
                var localParallelSerialDos = ftd.codeBlock.EnumFunctionCalls()
                                                          .Where(IsParallelOrSerialDo)
                                                          .Where(func => func.children.Last().IsVariableRef(out funcName))
                                                          .ToMultiDictionary(func => funcName, item => item);

                // Collects the names of variables that appear directly as operands of code
                // attributes; these names are excluded from promotion below.
                Func<InstructionRange, HashSet<string>> variablesInCodeAttributes = delegate(InstructionRange functionBody)
                {
                    return new HashSet<string>(functionBody
                                                   .Where(codeAttr => codeAttr.IsCodeAttribute())
                                                   .SelectMany(codeAttr => codeAttr.Expr, (codeAttr, varRef) => new { codeAttr, varRef })
                                                   .Where(a => a.varRef.IsVariableRef())
                                                   .Select(a => a.varRef.GetVariableName()));
                };


                // For each parallel_do/serial_do whose last argument names a local kernel and
                // whose result is plainly assigned, scalar output types are paired with the
                // assigned variables. Names are then grouped and kept only if not a polymorphic or
                // @-prefixed local, not a closure variable or input of this function, not used in
                // a code attribute, and every call of each kernel involved sits on the right of an
                // assignment. The first item of a group supplies the type.
                var candidates = ftd.codeBlock.EnumFunctionCalls()
                                              .Where(IsParallelOrSerialDo)
                                              .Where(c => c.children.Last().IsVariableRef(out funcName) && localKernelFunctions.ContainsKey(funcName) && c.children.Last().TypeInfo.typeSpec == Computations.QValue.Types.QVT_FUNCTION)
                                              .Select(c => new { c, outArgTypes = ((FunctionTypeInfo)c.children.Last().TypeInfo).outArgTypes })
                                              .Where(a => a.outArgTypes.Any(Utils_II.IsScalar))
                                              .Where(a => a.c.parent != null && a.c.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
                                              .Select(a =>
                                              {
                                                  // EnumOutputVariables makes a single target a
                                                  // one-element sequence, so x = parallel_do(dims, k)
                                                  // pairs x with k's first output type; only plain
                                                  // variable targets whose type is scalar are kept.
                                                  return Utils_II.ZipCheckLength(EnumOutputVariables(a.c.parent.children[0]), a.outArgTypes, (expr, type) => new { expr, type })
                                                              .Where(item => item.type.IsScalar() && item.expr.IsVariableRef())
                                                              .Select(resultForParellelDo => new { parallelDo = a.c, resultForParellelDo.expr, resultForParellelDo.type });
                                              })
                                              .SelectMany(resultForParallelDo => resultForParallelDo, (a, variable) => new { a, variable })
                                              .GroupBy(a => a.variable.expr.GetVariableName(), a => a.variable)
                                              .Where(g => !ftd.localVariables.TryGetValue(g.Key, out varInfo) || ((varInfo.flags & Compiler.VariableInfo.Flags.IsPolymorphic) == 0 && !g.Key.StartsWith("@")))
                                              .Where(g => ftd.function != null && !ftd.function.descriptor.closureVars.fields.ContainsKey(g.Key) && !ftd.function.descriptor.inArgs.Any(arg => arg.name == g.Key))
                                              .Where(g => !variablesInCodeAttributes(ftd.function.Body).Contains(g.Key))
                                              .Where(g => g.All(items => items.parallelDo.children.Last().IsVariableRef(out funcName) && localKernelFunctions.ContainsKey(funcName) && localParallelSerialDos[funcName].All(parallelDo => parallelDo.parent != null && parallelDo.parent.symbol.IsAssignmentOperator())))
                                              .ToDictionary(item => item.Key, item => item.First().type);
                
                /*
                 * 0.1 add candidates because of "scalarOutputVariable = function()"
                 */
                var functionAssignmentCalls = ftd.codeBlock.EnumAssignments()
                                                           .Where(functionAssignment => functionAssignment.children[1].IsFunction(out funcName))
                                                           .Select(functionAssignment => new { functionAssignment, indices = GetIndicesOfPromotableOutputParameters(localHostFunctions, funcName) })
                                                           .Where(a => a.indices.Count > 0)
                                                           .Select(a =>
                                                           {
                                                               // Keeps left-hand variables at the callee's
                                                               // promotable output indices; the funcName paired
                                                               // with each node is the callee of the current
                                                               // assignment, since its inner sequence is flattened
                                                               // before the outer query advances.
                                                               return EnumOutputVariables(a.functionAssignment.children[0])
                                                                                    .Where((node, index) => a.indices.Contains(index) && node.IsVariableRef());
                                                           })
                                                           .SelectMany(node => node, (node, n) => new { funcName, node = n })
                                                           .ToArray();

                var functionsOfInterest = new HashSet<string>(functionAssignmentCalls.Select(var => var.funcName));

                // GetFunctionName throws NotSupportedException for other node shapes, so every
                // call node enumerated here must be a direct call or a second-level evaluation
                // through a variable.
                var functionCallsByName = ftd.codeBlock.EnumFunctionCalls()
                                                       .Select(functionCall =>
                                                       {
                                                           return new
                                                           {
                                                               functionCall,
                                                               _funcName = GetFunctionName(functionCall)
                                                           };
                                                       })
                                                       .Where(a => functionsOfInterest.Contains(a._funcName))
                                                       .GroupBy(a => a._funcName, a => a.functionCall);

                // Counts every call of each callee of interest in the body, including calls whose
                // results are not assigned to promotable variables.
                var numFunctionCallsByName = functionCallsByName.Select(functionCallByName => new
                {
                    key = functionCallByName.Key,
                    count = functionCallByName.Count()
                })
                .ToDictionary(v => v.key, v => v.count);

                var variablesPerFunctionGroups = functionAssignmentCalls.GroupBy(var => var.funcName, var => var);

                // A callee's variables are promoted only when its call count equals the number of
                // variables collected for it: x = f() and y = f() give 2 == 2 and keep both, while
                // a third bare f() gives 3 != 2 and drops the group. Each kept variable must also
                // be assigned exactly once in the body.
                var scalarOutputVariables  = variablesPerFunctionGroups.Where(
                        variablesPerFunction
                            => numFunctionCallsByName[variablesPerFunction.Key] == variablesPerFunction.Count()).Select(node => node.ToArray())
                            .SelectMany(node => node, (node, n) => new { node, n })
                            .Where(a => ftd.codeBlock.EnumAssignmentsTo(a.n.node).Count() == 1)
                            .Select(a => a.n).Distinct().ToArray();

                // With nothing to promote the body is left untouched and false is returned; the
                // finally block still pops the range.
                if ((candidates.Count + scalarOutputVariables.Length) == 0)
                {
                    return false;
                }
                else
                {
                    // iterate over outargs of "by value" promoted function calls and extend list of local variables
                    // which need to be promoted accordingly:
                    // x = hostFunction(); <-- x must be promoted as well

                    foreach (var @var in scalarOutputVariables)
                    {
                        // Host-call results join the candidate map with their node's type, so the
                        // rewriting below treats them like kernel outputs.
                        candidates.Add(@var.node.GetVariableName(), @var.node.TypeInfo);
                    }
                }

                // Maps each candidate name to name[0] typed with the element type, e.g. s becomes
                // s[0]; this map drives the substitution of every remaining use.
                var vecCandidates       = candidates.ToDictionary(c => c.Key, c => ExpressionTreeNodeUtils.MakeArrayIndExpr(c.Key, c.Value.GetElementType(), ExpressionTreeNodeUtils.MakeConstant(0)));
                // Compares rebuilt variable references with the assigned outputs while ignoring
                // type information.
                var comparer            = default(TypelessExpressionTreeNodeEqualityComparer);
                   
                // 1. Substitute all occurrences of matching variables with vector[0] and convert all scalar assigns to vecCandidates to vector assigns
                foreach (var instruction in ftd.codeBlock.Range.Expressions.ToArray())
                {
                    // Iteration runs over a snapshot array because initializations are prepended
                    // to the instruction list inside this loop.
                    var root = instruction.Expr;
                    // Expressions belonging to for-loop control structures are skipped, so
                    // candidates in a loop header are not rewritten.
                    if (instruction.ControlStructure != null && instruction.ControlStructure.Type == ControlStructureTypes.ForLoop)
                    {
                        continue;
                    }

                    foreach (ExpressionTreeNode assign in root.Where(n => n.symbol.IsAssignmentOperator()))
                    {
                        string varName;
                        QTypeInfo varType;

                        // Plain assignments whose right side is a parallel_do/serial_do are left
                        // here and rewritten by the kernel loop below.
                        if (assign.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
                        {
                            if (assign.children[0].IsVariableRef(out varName) && candidates.TryGetValue(varName, out varType) && !IsParallelOrSerialDo(assign.children[1]))
                            {
                                // When the right side calls a local host function with promotable
                                // outputs, that function is changed to return the vector and the
                                // assignment stays as written.
                                if (assign.children[1].IsFunction(out funcName))
                                {          
                                    var indicesOfPromotableOutputParameters = GetIndicesOfPromotableOutputParameters(localHostFunctions, funcName);
                                    if (indicesOfPromotableOutputParameters.Count > 0)
                                    {
                                        PromoteHostFunction(localHostFunctions[funcName], indicesOfPromotableOutputParameters);
                                        continue;
                                    }
                                }

                                // In postfix order this builds target = [value]: target, value,
                                // optional complex(), one-element constructor, optional int(),
                                // then the assignment; a complex candidate z = 2 becomes z =
                                // [complex(2)].
                                var builder = new PostFixExpressionBuilder();
                                
                                // The vector type comes from the right side's type, not from the
                                // candidate's recorded type.
                                var outArgType = VectorTypeFor(assign.children[1].TypeInfo, 1);

                                builder.variableRef(assign.children[0].GetVariableName(), outArgType);
                                builder.val(assign.children[1]);

                                if (varType.typeSpec == Computations.QValue.Types.QVT_COMPLEXSCALAR && assign.children[1].TypeInfo.typeSpec == Computations.QValue.Types.QVT_SCALAR)
                                {
                                    builder.function("complex", 1, QTypeInfo.Cscalar);
                                }

                                builder.vectorCtor(1, outArgType);
                                
                                // Integer candidates wrap the vector in int(), keeping an integer
                                // element after promotion.
                                if (varType.flags.HasFlag(QTypeInfo.Flags.Integer))
                                {
                                    builder.function("int", 1, VectorTypeFor(QTypeInfo.Int, 1));
                                }

                                builder.assign(outArgType);

                                // The assignment node is rewritten in place, so the enclosing
                                // expression tree keeps its shape.
                                assign.CopyFrom(builder);
                                
                            }
                            else if (assign.children[0].IsReferencer() && !IsParallelOrSerialDo(assign.children[1]) && assign.children[0].children.Any(c => c.IsVariableRef(out varName) && candidates.TryGetValue(varName, out varType)) && assign.children[1].IsFunction(out funcName))
                            {
                                // For [x, y] = f() with a candidate among the targets, f's
                                // promotable outputs become vectors and the targets at those
                                // indices are retyped to match.
                                var indicesOfPromotableOutputParameters = GetIndicesOfPromotableOutputParameters(localHostFunctions, funcName);
                                if (indicesOfPromotableOutputParameters.Count > 0)
                                {
                                    PromoteHostFunction(localHostFunctions[funcName], indicesOfPromotableOutputParameters);

                                    var node = assign.children[0];

                                    foreach (var i in indicesOfPromotableOutputParameters)
                                    {
                                        // Indices are callee output positions, so they address
                                        // left-hand targets in the same order.
                                        node.children[i].TypeInfo = VectorTypeFor(node.children[i].TypeInfo, 1);
                                    }
                                }
                            }
                        }
                        else if (assign.children[0].IsVariableRef(out varName) && candidates.TryGetValue(varName, out varType))
                        {
                            // Assignment operators other than plain = that write a candidate now
                            // target name[0].
                            assign.children[0].CopyFrom(vecCandidates[varName]);
                        }
                    }

                    // Every remaining reference to a candidate in this instruction is replaced by
                    // its name[0] expression.
                    CodeBlock.SubstituteExpressions(vecCandidates, root, false, false);

                    foreach (var parallelDo in root.Where(IsParallelOrSerialDo)
                                                 .Where(c => c.children.Last().IsVariableRef(out funcName) && localKernelFunctions.ContainsKey(funcName))
                                                 .Where(c => c.parent != null && c.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && EnumOutputVariables(c.parent.children[0]).Any(e => e.IsVariableRef() && candidates.ContainsKey(e.GetVariableName()))))
                    {
                        var kernelName = parallelDo.children.Last().GetVariableName();

                        QTypeInfo typeInfo = null;
                        // typeInfo is set by TryGetValue in Where and read by Select for the same
                        // element before the next one is examined.
                        var promotedVars = EnumOutputVariables(parallelDo.parent.children[0])
                                               .Where(e => e.IsVariableRef() && candidates.TryGetValue(e.GetVariableName(), out typeInfo))
                                               .Select(e => ExpressionTreeNodeUtils.MakeVariableRef(e.GetVariableName(), typeInfo))
                                               .ToArray();

                        // Marks per output position whether it was promoted; for [s, v] with s
                        // promoted the mask is {true, false}, and PatchKernelFunction uses it to
                        // select the kernel's output arguments.
                        var outMask          = EnumOutputVariables(parallelDo.parent.children[0]).Select(n => promotedVars.Contains(n, comparer)).ToArray();
                        var remainingOutputs = EnumOutputVariables(parallelDo.parent.children[0]).Where(e => !e.IsVariableRef() || !candidates.ContainsKey(e.GetVariableName())).ToArray();

                        // Rebuilds the call so promoted vectors follow the original arguments: [s,
                        // v] = parallel_do(dims, k) with s promoted becomes [v] =
                        // parallel_do(dims, s, k), and with no outputs left only the bare call
                        // remains.
                        var builder = new PostFixExpressionBuilder();

                        foreach (var output in remainingOutputs)
                        {
                            builder.val(output);
                        }

                        if (remainingOutputs.Length > 0)
                        {
                            builder.referencer(remainingOutputs.Length);
                        }

                        for (int i = 0; i < parallelDo.children.Length - 1; i++)
                        {
                            builder.val(parallelDo.children[i]);
                        }

                        foreach (var promotedVar in promotedVars)
                        {
                            builder.variableRef(promotedVar.GetVariableName(), VectorTypeFor(promotedVar.TypeInfo, 1));
                        }

                        builder.val(parallelDo.children[parallelDo.children.Length - 1]);
                        // The argument count is the original count, kernel included, plus one per
                        // promoted vector.
                        builder.function(parallelDo.GetFunctionName(), parallelDo.children.Length + promotedVars.Length, QTypeInfo.Unspecified);

                        if (remainingOutputs.Length > 0)
                        {
                            builder.assign();
                        }

                        // The whole assignment is replaced, so the promoted variables now reach
                        // the kernel as inputs instead of results.
                        parallelDo.parent.CopyFrom(builder);

                        var kernelFunctions = localKernelFunctions[kernelName];

                        TypedFieldInfo fieldInfo;
                        foreach (var promotedVar in promotedVars)
                        {
                            // Unless every kernel of that name writes this variable as a closure
                            // variable, the vector is initialized with a zero element before the
                            // instruction, so the call receives a defined one-element vector.
                            if (kernelFunctions.Any(kernelFunction => kernelFunction.descriptor.closureVars == null ||
                                                                      !kernelFunction.descriptor.closureVars.fields.TryGetValue(promotedVar.GetVariableName(), out fieldInfo) ||
                                                                      (fieldInfo.flags & TypedFieldFlags.WriteAccessed) == 0))
                            {
                                var vecType = VectorTypeFor(promotedVar.TypeInfo, 1);

                                builder = new PostFixExpressionBuilder();
                                builder.variableRef(promotedVar.GetVariableName(), vecType);

                                // Complex vectors start from a complex zero, all others from 0.
                                if (vecType.typeSpec == Computations.QValue.Types.QVT_COMPLEXMATRIX)
                                {
                                    builder.constant(new Quasar.Computations.Math.Complex(0d));
                                }
                                else
                                {
                                    builder.constant(0);
                                }

                                builder.vectorCtor(1, vecType);

                                if (vecType.flags.HasFlag(QTypeInfo.Flags.Integer))
                                {
                                    builder.function("int", 1, vecType);
                                }

                                builder.assign(vecType);

                                // PrependExpressionInstruction takes the position by ref, so a
                                // separate local is passed and the loop variable stays unchanged.
                                InstructionNode insertPosition = instruction;
                                ftd.codeBlock.PrependExpressionInstruction(ref insertPosition, instruction.LineNumber, builder);
                            }
                        }

                        // Every kernel sharing the name is rewritten with the same output mask.
                        foreach (var kernelFunction in kernelFunctions)
                        {
                            PatchKernelFunction(ftd.codeBlock, kernelFunction, outMask);
                        }
                    }
                }

                /*
                 * 2. Copy promoted output arguments back to scalars before each return
                 */
                {
                    // Collects copy-back statements for output arguments of this function that
                    // became candidates, except variables filled from host calls.
                    var substituted = new CodeBlock(true);
                    bool hasSubstitutions = false;

                    foreach (var arg in ftd.function.descriptor.outArgs.Where(arg => candidates.ContainsKey(arg.name) && !(scalarOutputVariables.Any(@var => @var.node.IsVariableRefWithName(arg.name)))))
                    {
                        // The output argument is renamed to a fresh local and the old name keeps
                        // the vector, so the function still returns a scalar under the new name.
                        var varName = arg.name;

                        // get a new and temporary var name
                        arg.name = IContextProviderUtils.AddUniqueLocalVariable(ftd, arg.name, arg.type, string.Empty);

                        // Builds newName = oldName[0], the shape
                        // GetIndicesOfPromotableOutputParameters looks for right before a return.
                        var builder = new PostFixExpressionBuilder();
                        builder.variableRef(arg.name, arg.type);
                        builder.constant(0);
                        builder.arrayIndexer(varName, 1, arg.type);
                        builder.assign(arg.type);

                        substituted.AppendExpressionInstruction(LineNumberRange.Empty, builder);
                        hasSubstitutions = true;
                    }

                    if (hasSubstitutions)
                    {
                        // Each return receives its own clone of the copy-back block, so no
                        // instruction node is shared between positions.
                        foreach (var returnStatement in ftd.codeBlock.EnumKeywordInstructions(true).Where(kw => kw.IsReturn()).ToArray())
                        {
                            ftd.codeBlock.InsertBlock(returnStatement, (CodeBlock)substituted.Clone());
                        }

                        // Output argument names changed, so the function's type and expression are
                        // refreshed.
                        ftd.function.UpdateFunctionType();
                        ftd.function.UpdateExpression();
                    }
                }
            }
            finally
            {
                ftd.codeBlock.PopRange();
            }

            return true;
        }

        /// <summary>
        /// Returns the callee name of a direct call, or the variable's name for a second-level
        /// evaluation whose first child is a variable reference; any other node throws.
        /// </summary>
        private static string GetFunctionName(ExpressionTreeNode node)
        {
            if (node.symbol.type == SymbolTypes.Function)
            {
                return node.GetFunctionName();
            }
            else if (node.symbol.type == SymbolTypes.Function2ndLevelEval && node.children[0].IsVariableRef())
            {
                return node.children[0].GetVariableName();
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Walks backwards from the statement before the callee's return over the trailing run of
        /// out = vec[0] statements. For each one at a requested index, the output argument is
        /// redeclared as the vector variable with a one-element vector type and the copy is erased,
        /// so the callee returns the vector itself. The walk stops at the first non-matching
        /// statement or at the function node.
        /// </summary>
        private void PromoteHostFunction(InstructionNodes.Function function, List<int> indices)
        {
            // add a singleton dimension to .@out[index]
            InstructionNode node = function.ReturnNode.Previous;

            string varName;
            int    argIndex;

            // argIndex is assigned inside the condition and only holds a valid position while the
            // whole condition is true.
            while (node != function && node.IsExpression() && node.Expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && node.Expr.children[0].IsVariableRef(out varName) &&
                   node.Expr.children[0].TypeInfo.IsScalar() && node.Expr.children[1].IsArrayIndexer() && node.Expr.children[1].children[0].IsConstantScalarWithValue(0) &&
                   (argIndex = Array.FindIndex(function.descriptor.outArgs, arg => arg.name == varName)) >= 0)
            {
                if (indices.Contains(argIndex))
                {
                    var builder = node.Expr.children[1];

                    // Uses the indexed vector's name and type, e.g. a tail statement s = sv[0]
                    // makes sv the declared output.
                    function.descriptor.outArgs[argIndex] = new ArgumentDecl(builder.GetVariableName(), VectorTypeFor(builder.TypeInfo, 1));
                    function.UpdateExpression();
                    function.UpdateFunctionType();

                    node.Erase();
                }

                node = node.Previous;
            }
        }

        /// <summary>
        /// Returns the output positions the callee fills with trailing out = vec[0] statements just
        /// before its return, listed from the last statement backwards; a callee ending in a =
        /// av[0]; b = bv[0] with outputs (a, b) gives {1, 0}. An unknown name or no such tail gives
        /// an empty list.
        /// </summary>
        private List<int> GetIndicesOfPromotableOutputParameters(IDictionary<string, InstructionNodes.Function> functionLookup, string funcName)
        {
            string varName;

            InstructionNodes.Function function;
            if (functionLookup.TryGetValue(funcName, out function) == false)
            {
                return new List<int>();
            }

            var indices = new List<int>();

            int argIndex;
            var node = function.ReturnNode.Previous;

            // Same matching rule as PromoteHostFunction, so promotion touches exactly the indices
            // reported here.
            while ((node != function ) &&
                   (node.IsExpression() && node.Expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN)) &&
                   (node.Expr.children[0].IsVariableRef(out varName) && node.Expr.children[0].TypeInfo.IsScalar()) &&
                   (node.Expr.children[1].IsArrayIndexer() && node.Expr.children[1].children[0].IsConstantScalarWithValue(0)) &&
                   ((argIndex = Array.FindIndex(function.descriptor.outArgs, arg => arg.name == varName)) >= 0))
            {
                indices.Add(argIndex);

                node = node.Previous;
            }

            return indices;
        }

        /// <summary>
        /// Moves the masked output arguments into the input list as one-element vectors, after
        /// ordinary inputs and before special inputs, matching call sites where promoted vectors
        /// follow the original arguments. Their uses in the body become name[0], and the patched
        /// content is stored as blueprint metadata.
        /// </summary>
        private void PatchKernelFunction(CodeBlock cb, InstructionNodes.Function function, bool[] outputArgSelectionMask)
        {
            // The mask is indexed by output position, so it needs an entry for each of the
            // kernel's output arguments.
            var selectedArgs = function.descriptor.outArgs.Where((arg, index) => outputArgSelectionMask[index]).Select(arg => ExpressionTreeNodeUtils.MakeVariableRef(arg.name, arg.type)).ToArray();

            // Special inputs are set aside and appended last, so they keep trailing the argument
            // list.
            var specialArgs = function.descriptor.inArgs.Where(KernelFunctionDefs.IsSpecialArg).ToArray();

            function.descriptor.outArgs = function.descriptor.outArgs.Where((arg, index) => !outputArgSelectionMask[index]).ToArray();
            function.descriptor.inArgs = function.descriptor.inArgs.Where(KernelFunctionDefs.IsNotSpecialArg).Concat(selectedArgs.Select(v => new ArgumentDecl(v.GetVariableName(), VectorTypeFor(v.TypeInfo, 1)))).Concat(specialArgs).ToArray();

            foreach (var selectedArg in selectedArgs)
            {
                // Promoted names are now arguments, so their closure-variable entries are removed.
                function.descriptor.closureVars?.fields.Remove(selectedArg.GetVariableName());
            }

            function.UpdateFunctionType();
            function.UpdateExpression();

        
            // Here the index expression uses the argument's scalar type, e.g. output s becomes
            // s[0].
            var vecCandidates = selectedArgs.ToDictionary(k=> k.GetVariableName(), v=> ExpressionTreeNodeUtils.MakeArrayIndExpr(v, v.TypeInfo, ExpressionTreeNodeUtils.MakeConstant(0)));

            // Substitution is scoped to the kernel body by pushing its range and popping it right
            // after.
            cb.PushRange(function.Body);


            cb.SubstituteExpressions(vecCandidates, true, true, false, false);

            cb.PopRange();

            function.descriptor.SetMetaData("blueprint", new CodeBlock(function.List.CopyRange(function.Content), true, true));
        }

        private static bool IsParallelOrSerialDo(ExpressionTreeNode c)
        {
            return c.IsFunction("parallel_do") || c.IsFunction("serial_do");
        }

        /// <summary>
        /// A referencer [a, b] yields its elements and any other target yields itself, so single
        /// and multiple assignments are handled alike.
        /// </summary>
        private static IEnumerable<ExpressionTreeNode> EnumOutputVariables(ExpressionTreeNode n)
        {
            return n.IsReferencer() ? n.children : Enumerable.Repeat(n, 1);
        }

        /// <summary>
        /// Every promotion in this class goes through this wrapper with length 1 and the same third
        /// argument.
        /// </summary>
        private static QTypeInfo VectorTypeFor(QTypeInfo scalarType, int length)
        {
            return TypeUtils.VectorTypeFor(scalarType, length, false);
        }
    }
}
