/*
 * Reorders a control structure's children for reverse-mode differentiation and builds derivative
 * functions that call adjoint rules. ReverseOrder lifts matrix and vector initializations out of
 * each instruction block into a definitions block. It rewrites output-argument initializations to
 * define the input argument, with sizes solved back through InvertDimensionCalculation and
 * InvertSymbol or rebuilt as zeros calls by ZeroInitConstructor. It then reverses the remaining
 * children and reinserts each definition after the blocks that first assign its inputs, using
 * GetInsertionPoint. BackwardDiffLinear asks IsAdjointDefined whether the expression optimizer has
 * a rule for $adjoint(f(a0, ...), ai), then emits a new function whose single body assignment
 * calls the adjoint.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Quasar.Compiler;
using Quasar.Compiler.Logic;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.DataFlow;
using static Quasar.Compiler.InstructionNodes;
using Quasar.Computations;
using Quasar.TypeSystem;
using ControlFlow = Quasar.CompMath.ControlFlow_v1;
using Expression = Quasar.Compiler.InstructionNodes.Expression;


namespace Quasar.CompMath
{
    public partial class AutoDiffProvider
    {

        /// <summary>
        /// Mutates cs.children in place and always returns true; if and switch structures are
        /// returned unchanged. adjointOnly decides whether inactive blocks are pinned to the front
        /// instead of being reversed.
        /// </summary>
        internal static bool ReverseOrder(ControlFlow.ControlStructure cs, IDictionary<ExpressionTreeNode, VariableClassifiers> varClassifiers, IContextProvider contextProvider, bool adjointOnly)
        {
            if (cs.Type == ControlFlow.ControlStructureTypes.IfBlock || cs.Type == ControlFlow.ControlStructureTypes.Switch) {
                return true;
            }
            CodeBlock definitions = new CodeBlock(true);
            Dictionary<string, string> outputArgToInputArg = new Dictionary<string, string>();
            // Only the first InputArg and the first OutputArg classifier are used; the input name
            // is the key and the output name the value, and the map is later passed to
            // SubstituteVariables on moved right-hand sides.
            if (varClassifiers.Any(v => v.Value == VariableClassifiers.InputArg)) {
                string inputArg = varClassifiers.First(v => v.Value == VariableClassifiers.InputArg).Key.GetVariableName();
                string outputArg = varClassifiers.First(v => v.Value == VariableClassifiers.OutputArg).Key.GetVariableName();
                outputArgToInputArg[inputArg] = outputArg;
            }

            var instructions = cs.children.OfType<ControlFlow.InstructionBlock>();
            foreach (var ib in instructions) {

                // Handle initializations of standard row vector mat and cube matrices separately
                for (var instr = ib.First; instr != ib.End;) {
                    // The successor is captured before the instruction is removed, so the walk
                    // resumes from the original next node after the removal.
                    var nextinstr = instr.Next;
                    if (!IsVariableInitialization(instr, false)) {
                        instr = nextinstr;
                        continue;
                    }
                    // Every initialization found is detached here and ends up in definitions
                    // through one of the two branches below.
                    ib.Remove(instr);

                    VariableClassifiers classification;
                    if (varClassifiers.TryGetValue(instr.Expr.children[0], out classification) && classification == VariableClassifiers.OutputArg) {
                        // CopyFrom overwrites the left-hand node in place, so this initialization
                        // now defines the input argument.
                        instr.Expr.children[0].CopyFrom(varClassifiers.First(p => p.Value == VariableClassifiers.InputArg).Key);

                        CodeBlock.SubstituteVariables(outputArgToInputArg, instr.Expr.children[1]);
                        // Only the first argument of the right-hand side is rewritten, solving any
                        // size expression written in terms of the output argument.
                        InvertDimensionCalculation(instr.Expr.children[1].children[0], varClassifiers);

                        // Deduce size of output arg from usage of zeros(.) function in the
                        // expression.
                        if (instr.Expr.children[1].TypeInfo.CompareToSpecification(instr.Expr.children[0].TypeInfo) >= TypeComparisonResult.ConstantMismatch) {
                            // When the right-hand type compares to the left-hand type at
                            // ConstantMismatch or worse, the whole right-hand side is replaced by
                            // a zeros call sized from the left-hand type.
                            int[] size = null;
                            // A size is looked up from the type when the right-hand side is an
                            // allocation call or a matrix creation.
                            if (instr.Expr.children[1].symbol.type == SymbolTypes.Function || instr.Expr.children[1].symbol.type == SymbolTypes.CellArrayConstructor) {
                                size = instr.Expr.children[0].TypeInfo.InferMatrixSize();
                            }
                            if (size == null) {
                                // Any other right-hand kind, or a type whose size cannot be
                                // inferred, stops the transformation here.
                                throw new AutoDiffException("$adjoint: could not determine the size of the output matrix");
                            }
                            var builder = new PostFixExpressionBuilder();
                            // The builder receives the dimension constants and the zeros call, and
                            // its result then overwrites the right-hand node in place.
                            ZeroInitConstructor(instr.Expr.children[0].TypeInfo, builder);
                            instr.Expr.children[1].CopyFrom(builder);
                        }

                        // The instruction is generally not sortable (its
                        // corresponding output arg may appear in other
                        // instructions). Put it to the front.
                        definitions.InsertInstruction(definitions.First, instr);
                    } else {
                        // Other initializations are appended and keep their encounter order;
                        // output-arg ones inserted at the front end up in reverse encounter order.
                        definitions.InsertInstruction(definitions.End, instr);
                    }

                    instr = nextinstr;
                }
            }

            // Prepend inactive blocks and "sched" attribute blocks such that
            // we can sort the remaining instruction blocks correctly.
            List<ControlFlow.ControlStructure> active = new List<ControlFlow.ControlStructure>();
            // Iterates over a snapshot array because matching blocks are removed from cs.children
            // inside the loop.
            foreach (var ib in cs.children.ToArray()) {
                // With adjointOnly false every block enters this branch, so only blocks starting
                // with a sched attribute are moved. With it true, inactive blocks are moved, as
                // are active blocks starting with sched. Non-instruction blocks yield null, which
                // counts as not sched.
                if (!adjointOnly || IsActive(ib, varClassifiers.Keys, true, true)) {
                    var instrBlock = ib as ControlFlow.InstructionBlock;
                    bool? isSched = instrBlock != null ? instrBlock.First.IsCodeAttribute("sched") : (bool?)null;
                    if (!(isSched ?? false)) {
                        continue;
                    }
                }
                cs.children.Remove(ib);
                active.Add(ib);
            }

            // Only the blocks still in cs.children are reversed; the moved ones go back in front
            // of them in their original relative order.
            cs.children.Reverse();
            cs.children.InsertRange(0, active);
            
            if (definitions.First.Next != null) {
                // Fills each definition's DataFlow inputs, which GetInsertionPoint reads to place
                // it.
                DataFlowAnalyzer.Analyze(definitions, contextProvider, false);

                // Maps each assigned variable name to the first block, in the already reversed
                // order, that assigns it. Example: x assigned in children[2] and again in
                // children[5] maps to children[2].
                var firstAssignment = new Dictionary<string, ControlFlow.ControlStructure>();
                foreach (var instrCf in cs.children.OfType<ControlFlow.InstructionBlock>()) {
                    foreach (var subinstr in instrCf.Range.OfType<Expression>()) {
                        string lhs;
                        if (subinstr.Expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN)
                            && subinstr.Expr.children[0].IsVariableRef(out lhs)
                            && !firstAssignment.ContainsKey(lhs)) {
                            
                            firstAssignment[lhs] = instrCf;
                        }
                    }
                }
                
                // Sort the definitions at the correct place
                foreach (var subinstr in definitions.Range.OfType<Expression>().Reverse()) {
                    string lhs = subinstr.Expr.children[0].GetVariableName();
                    int insertionPoint = GetInsertionPoint(lhs, firstAssignment, cs, subinstr.DataFlow);
                    var block = new CodeBlock(true);
                    block.AppendExpressionInstruction(subinstr.LineNumber, subinstr.Expr);
                    // Each definition is wrapped in its own new instruction block so it can sit
                    // between existing blocks.
                    cs.children.Insert(insertionPoint, new ControlFlow.InstructionBlock(block));
                }
            }
            return true;
        }

        /// <summary>
        /// Rewrites n in place so that a size expression built on the output argument's dimensions
        /// is solved back. Vector expressions and one-argument int, floor and ceil calls are
        /// descended into; any other node is inverted along the operator path from the dimensions
        /// call up to n.
        /// </summary>
        private static void InvertDimensionCalculation(ExpressionTreeNode n, IDictionary<ExpressionTreeNode, VariableClassifiers> varClassifiers)
        {
            if (n.IsVectorExpr()) {
                foreach (var arg in n.children) {
                    InvertDimensionCalculation(arg, varClassifiers);
                }
           
            } else if (n.IsFunction("int", 1) || n.IsFunction("floor", 1) || n.IsFunction("ceil", 1)) {
                InvertDimensionCalculation(n.children[0], varClassifiers);
           
            } else {
                var varAccesses = CodeBlock.EnumVariableAccesses(n)
                                              .Where(varAccess => varAccess.IsVariableRef());
                // At most one output-arg reference may occur in n, since SingleOrDefault throws on
                // more. The indexer also throws for a reference absent from varClassifiers.
                var firstOutputArg = varAccesses.SingleOrDefault(varAccess => varClassifiers[varAccess] == VariableClassifiers.OutputArg);

                // Proceeds only when the output arg sits directly inside a dimensions function
                // that itself has a parent; otherwise n is left unchanged.
                if (firstOutputArg != null && firstOutputArg.parent != null && firstOutputArg.parent.IsDimensionsFunction() && firstOutputArg.parent.parent != null) {

                    var path = new Stack<InversionData>();
                    // Walks from the dimensions call up to n, recording each enclosing operator,
                    // the side the path enters from, and the sibling operand. A non-operator
                    // anywhere on the way aborts with n unchanged. The operator directly under n
                    // ends on top of the stack.
                    for (var curr = firstOutputArg.parent; curr != n && curr.parent != null; curr = curr.parent) {
                        bool lefthand = object.ReferenceEquals(curr.parent.children[0], curr);
                        if (curr.parent.symbol.type != SymbolTypes.Operator) {
                            return;
                        }
                        // For a binary operator entered from the left, the recorded operand is the
                        // right child; in every other case it is the first child.
                        path.Push(new InversionData(curr.parent.symbol, lefthand, curr.parent.children[curr.parent.children.Length == 2 && lefthand ? 1 : 0]));
                    }

                    // Example, with D as the dimensions call on the output arg: n = D*2 + 1 pushes
                    // (*, left, 2) then (+, left, 1). Popping + gives D - 1, and popping * gives
                    // (D - 1) / 2, which replaces n.
                    var inv = firstOutputArg.parent.DeepCopy();
                    while (path.Count > 0) {
                        var p = path.Pop();
                        var sub = new ExpressionTreeNode(InvertSymbol(p.op));
                        sub.children = new ExpressionTreeNode[sub.symbol.num_args];
                        if (p.lefthand) {
                            sub.children[0] = inv;
                            if (sub.children.Length > 1) {
                                sub.children[1] = p.arg;
                            }
                            // The inverse of x^a is x^(1/a).
                            if (p.op.IsOperator(OperatorTypes.OP_POW)) {
                                sub.children[1] = new ExpressionTreeNode(new Symbol(SymbolTypes.Operator, OperatorTypes.OP_DIVIDE, 2)) { children = new[] { new ExpressionTreeNode(new Symbol(1.0)), p.arg } };
                            }
                        } else {
                            // An entry reached from the right keeps the recorded operand first and
                            // the expression built so far second.
                            sub.children[0] = p.arg;
                            sub.children[1] = inv;
                        }
                        inv = sub;
                    }
                    // CopyFrom overwrites n itself, so the rewritten expression stays in the same
                    // position within its parent.
                    n.CopyFrom(inv);
                }
            }
        }

        /// <summary>
        /// Swaps add with subtract and multiply with divide, and keeps power as power, because the
        /// caller inverts the exponent. Any other symbol comes back unchanged.
        /// </summary>
        private static Symbol InvertSymbol(Symbol sym)
        {
            if (sym.IsOperator(OperatorTypes.OP_ADD)) {
                return new Symbol(SymbolTypes.Operator, OperatorTypes.OP_SUB, 2);
            } else if (sym.IsOperator(OperatorTypes.OP_SUB)) {
                return new Symbol(SymbolTypes.Operator, OperatorTypes.OP_ADD, 2);
            } else if (sym.IsOperator(OperatorTypes.OP_MULTIPLY)) {
                return new Symbol(SymbolTypes.Operator, OperatorTypes.OP_DIVIDE, 2);
            } else if (sym.IsOperator(OperatorTypes.OP_DIVIDE)) {
                return new Symbol(SymbolTypes.Operator, OperatorTypes.OP_MULTIPLY, 2);
            } else if (sym.IsOperator(OperatorTypes.OP_POW)) {
                return new Symbol(SymbolTypes.Operator, OperatorTypes.OP_POW, 2);
            } else {
                return sym;
            }
        }


        /// <summary>
        /// Appends in postfix order one constant per dimension, then a zeros call with that many
        /// arguments typed as typeInfo. Throws when no size can be inferred.
        /// </summary>
        internal static void ZeroInitConstructor(QTypeInfo typeInfo, PostFixExpressionBuilder builder)
        {
            var size = typeInfo.InferMatrixSize();
            if (size == null) {
                throw new AutoDiffException("Not possible to initialize expression.");
            }
            // One-dimensional types collapse the inferred size to its product, so [3, 4] becomes
            // the single argument 12.
            if (typeInfo.max_dims == 1) {
                size = new[]{ size.Prod() };
            }
            foreach (int dim in size) {
                builder.constant(dim);
            }
            builder.function("zeros", size.Length, typeInfo);
        }


        /// <summary>
        /// Returns the index just after the latest block that first assigns any of the definition's
        /// data-flow inputs, or 0 when none is assigned in cs. Example: inputs first assigned at
        /// indices 1 and 3 give 4.
        /// </summary>
        private static int GetInsertionPoint(string varName, Dictionary<string, ControlFlow.ControlStructure> firstAssignment, ControlFlow.ControlStructure cs, DataFlowAnalysisNode dataFlow)
        {
            int insertionPoint = 0;
            foreach (var input in dataFlow.inputs) {
                ControlFlow.ControlStructure inputAssignment;
                string invar;
                if (input.IsVariableRef(out invar) && firstAssignment.TryGetValue(invar, out inputAssignment)) {
                    insertionPoint = Math.Max(insertionPoint, cs.children.IndexOf(inputAssignment) + 1);
                }
            }

            // Continue moving the insertion point by one as long as there is
            // a code attribute (e.g. #pragma).
            while (insertionPoint < cs.children.Count &&
                (cs.children[insertionPoint].Type == ControlFlow.ControlStructureTypes.InstructionBlock
                && ((ControlFlow.InstructionBlock)cs.children[insertionPoint]).First != null 
                && (IsCodeAttribute(((ControlFlow.InstructionBlock)cs.children[insertionPoint]).First)
                || ((ControlFlow.InstructionBlock)cs.children[insertionPoint]).IsEmpty)))
            {
                insertionPoint++;
            }

            return insertionPoint;
        }


        /// <summary>
        /// Tells whether a specific instruction node is a matrix or vector initialization
        /// </summary>
        /// <param name="n">The instruction node</param>
        internal static bool IsVariableInitialization(InstructionNode n, bool allowScalar)
        {
            // Three shapes are accepted, each an assignment to a variable: an allocation-function
            // call on the right, a cell-array constructor whose first child is a type name
            // accepted by IsArrayTypeName, or, only with allowScalar, a scalar.
            if (n.Type == InstructionTypes.II_EXPRESSION && n.Expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN)) {
                if (n.Expr.children[0].symbol.type == SymbolTypes.Variable || n.Expr.children[0].symbol.type == SymbolTypes.Variable) {
                    if (n.Expr.children[1].symbol.type == SymbolTypes.Function && IsAllocationFunction(n.Expr.children[1].GetFunctionName())) {
                        return true;
                    }
                }
            }
            if (n.Type == InstructionTypes.II_EXPRESSION && n.Expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN)) {
                if (n.Expr.children[0].symbol.type == SymbolTypes.Variable || n.Expr.children[0].symbol.type == SymbolTypes.Variable) {
                    if (n.Expr.children[1].symbol.type == SymbolTypes.CellArrayConstructor
                        && n.Expr.children[1].children[0].symbol.type == SymbolTypes.TypeName 
                        && IsArrayTypeName(n.Expr.children[1].children[0]))
                    {
                        return true;
                    }
                }
            }
            if (n.Type == InstructionTypes.II_EXPRESSION && allowScalar && n.Expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN)) {
                if (n.Expr.children[0].symbol.type == SymbolTypes.Variable || n.Expr.children[0].symbol.type == SymbolTypes.Variable) {
                    if (n.Expr.children[1].symbol.type == SymbolTypes.Scalar) {
                        return true;
                    }
                }
            }
            return false;
        }

        
        private static bool IsArrayTypeName(ExpressionTreeNode node)
        {
            string invar = null;
            // Accepts vec, mat and cube whether written as a plain reference or indexed, as well
            // as any type name that parses to a matrix type.
            if ((node.IsVariableRef(out invar) || node.IsArrayIndexer(out invar)) && (invar == "vec" || invar == "mat" || invar == "cube")) {
                return true;
            }
            string typeName = null;
            if (node.IsTypeNameRef(out typeName) && Utils_II.IsMatrixType(QTypeInfo.Parse(typeName))) {
                return true;
            }
            return false;
        }


        private static bool IsCodeAttribute(InstructionNode n)
        {
            // GetInsertionPoint uses this to step over attribute instructions.
            return n.Type == InstructionTypes.II_EXPRESSION && n.Expr.IsCodeAttribute();
        }
        

        #region AutoDiff impl

        /// <summary>
        /// A regex match replaces everything from its start with _adjoint plus the number in group
        /// d incremented, or 2 when d did not capture. Without a match, _adjoint is appended.
        /// Example: a match whose d captured 3 yields the prefix followed by _adjoint4.
        /// </summary>
        private string GetAdjointName(string name)
        {
            var matches = adjointNameRegex.Matches(name);
            if (matches.Count > 0) {
                var m = matches[0];
                var gr = m.Groups["d"];
                int dim = 2; // Suffixes begin with 2 (_adjoint2, _adjoint3)
                if (gr.Success) {
                    dim = int.Parse(gr.Value) + 1;
                }

                return string.Format("{0}_adjoint{1}", name.Substring(0, m.Index), dim);
            } else {
                return string.Format("{0}_adjoint", name);
            }
        }

        /// <summary>
        /// Builds $adjoint(name(a0, ..., aN-1), aK) with placeholder argument names, and result is
        /// set from the builder before matching. True is returned only when FindMatches yields more
        /// than one match. In that case the match with the fewest assignments gets tvs and its
        /// reduction optimizer runs on it.
        /// </summary>
        public bool IsAdjointDefined(string name, int numArgs, int argIndex, TruthValueSystem tvs, out ExpressionTreeNode result, IContextProvider contextProvider)
        {
            var builder = new PostFixExpressionBuilder();
            for (int i = 0; i < numArgs; i++) {
                builder.variableRef(string.Format("a{0}", i));
            }

            builder.function(name, numArgs);
            builder.variableRef(string.Format("a{0}", argIndex));
            builder.function("$adjoint", 2);

            result = builder;
            var matches = new List<MatchResult>();
            var excluded = new List<MatchResult>();
            contextProvider.Compiler.ExpressionOptimizer.FindMatches(result, matches, excluded, true, false, 0, contextProvider);

            if (matches.Count > 1) {
                // Only keep the best match. There will be cases where some
                // optimization pattern will result in overwriting some variable
                // before it has been fully evaluated. This is similar to the
                // scalar gradients for derivative descriptors where we do the
                // same thing. If overwriting occurs for more than one match we
                // just pick the one with the lowest number of assignments and
                // hope for the best (actually we could also choose the one with
                // the highest cost change...)
                var bestMatch = GetMatchWithLowestNumAssignments(matches);
                
                bestMatch.TVS = tvs;
                bestMatch.reduction.optimizer(bestMatch);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Picks the fewest assignments; ties keep the earliest match. matches must be non-empty.
        /// </summary>
        private static MatchResult GetMatchWithLowestNumAssignments(List<MatchResult> matches)
        {
            MatchResult bestMatch = matches[0];
            foreach (var m in matches.Skip(1)) {
                if (m.assignments.Count < bestMatch.assignments.Count) {
                    bestMatch = m;
                }
            }
            return bestMatch;
        }


        /// <summary>
        /// Generates a standalone derivative function of function with respect to derivVar. It
        /// checks that an adjoint rule exists and that derivVar is an argument, then clones and
        /// renames the descriptor. It returns a new code block whose body assigns fresh output
        /// variables from the adjoint call.
        /// </summary>
        private CodeBlock BackwardDiffLinear(DiffFunction diffFunction, CodeBlock codeBlock, Function function, ExpressionTreeNode[] args, ExpressionTreeNode derivVar, ExpressionTreeNode mulVar, ReductionInfoCallback infoCallback, IContextProvider contextProvider, DiffOptions diffOptions)
        {
            ExpressionTreeNode foundAdjointMethod;
            // The comparer ignores types; the index chooses which placeholder argument the
            // $adjoint pattern differentiates.
            int derivVarIdx = Utils_II.IndexOf(args, derivVar, new TypelessExpressionTreeNodeEqualityComparer());

            var compiler = contextProvider.Compiler;
            var tvs = compiler.LocalContext.TVS;

            bool foundAdjoint = IsAdjointDefined(function.Name, args.Length, derivVarIdx, tvs, out foundAdjointMethod, contextProvider);
            if (!foundAdjoint) {
                throw new AutoDiffException(function, "no adjoint is defined for function `{0}`!", function.Name);
            }

            // Find out which argument we need to diff
            string derivVarName = derivVar.GetVariableName();

            if (args.All(arg => (string)arg.symbol.value != derivVarName)) {
                throw new AutoDiffException(function, "variable `{0}` is not an input argument!", derivVarName);
            }

            // Create the new descriptor. It is a copy of the original one
            // with the derivative name.
            var originalDesc = function.descriptor;
            var diffDesc = (FunctionDescriptor)originalDesc.Clone();
            diffDesc.name = GetDerivativeName(diffDesc.name);

            // multiplication mode needs an extra argument at the end
            if (diffFunction == DiffFunction.DiffMul || diffFunction == DiffFunction.DiffMulEval) {
                // The multiplier argument takes the type of the first output argument, and the
                // descriptor name gains an m suffix.
                var derivVarTypeInfo = diffDesc.outArgs[0].type;

                diffDesc.name += "m";
                diffDesc.inArgs = diffDesc.inArgs.Append(new ArgumentDecl((string)mulVar.symbol.value, derivVarTypeInfo)).ToArray();
            }

            // A parsed empty dummy function supplies the Function node, and its descriptor is then
            // replaced by diffDesc.
            codeBlock = new CodeBlock("function [] = dummy()\n                  end");
            function = (Function)codeBlock.First;

            // assign descriptor
            function.descriptor = diffDesc;

            // Used below to give each output argument a unique local name inside the new function.
            var diffContextProvider = new FunctionContextProvider(function, contextProvider.Compiler);

            // Push the function body on the code block's stack, and store a copy
            // of all variable (identifier) accesses.
            try {
                // The finally keeps PushFunctionBody and PopRange balanced even if the enumeration
                // throws.
                codeBlock.PushFunctionBody(codeBlock.First);
                var outVarSet = new HashSet<string>(codeBlock.EnumVariableAccesses(null, false).Select(ExpressionTreeNodeExt.GetVariableName).Distinct());
            } finally {
                codeBlock.PopRange();
            }

            foreach (var outputArg in diffDesc.outArgs) {
                // Every output argument starts from the same derivative-based name, made unique by
                // the context provider, and its type is left unspecified.
                outputArg.name = diffContextProvider.AddUniqueLocalVariable(GetDerivativeName(derivVarName), QTypeInfo.Unspecified, string.Empty);
                outputArg.type = QTypeInfo.Unspecified;
            }
            function.UpdateExpression();

            // Append an instruction linking the input args and the output args
            var instructionExpr = new PostFixExpressionBuilder();
            
            // Assign the output args to the ref
            foreach (var outputArg in diffDesc.outArgs) {
                instructionExpr.variableRef(outputArg.name);
            }
            if (diffDesc.outArgs.Length > 1) {
                // With several outputs, referencer combines the pushed output references into one
                // left-hand side.
                instructionExpr.referencer(diffDesc.outArgs.Length);
            }

            // call adjoint function (y_adjoint)
            instructionExpr.val(mulVar);
            // The call passes mulVar first, then inArgs[1] up to the second-to-last input,
            // skipping inArgs[0] and the last one. That makes 1 + (Length - 2) = Length - 1
            // arguments, the count given to function below. Example: inputs x, y, z, m produce
            // call(mulVar, y, z).
            for (int i = 1; i < diffDesc.inArgs.Length - 1; i++) {
                instructionExpr.variableRef(diffDesc.inArgs[i].name);
            }
            // foundAdjointMethod is the call node produced by the applied adjoint rule.
            instructionExpr.function((string)foundAdjointMethod.symbol.value, diffDesc.inArgs.Length - 1);
            instructionExpr.assign();

            codeBlock.InsertExpressionInstruction(codeBlock.Last, default(LineNumberRange), instructionExpr);

            return codeBlock;
        }

        #endregion
    }
}
