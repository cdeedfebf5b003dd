/*
 * Finds which variables in a code block depend on a set of up to 64 differentiation variables by
 * giving each one a bit and OR-ing these masks through assignments until no mask changes, and can
 * also map each dependent variable to its derivative variables. Around that core are helpers for
 * automatic differentiation: a backward search for producing variables, derivative, function and
 * iterator name builders, substitution with flattening of nested indexers, and dimension queries
 * on function descriptors. DeltaElimination rewrites delta-function factors inside tagged for
 * loops in place and then reassigns the block's basic blocks. AutoDiff finds the differentiation
 * argument by name and passes the work to BackwardDiff.
 */
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.Expressions;
using static Quasar.Compiler.InstructionNodes;
using Quasar.Computations;
using Quasar.TypeSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Quasar.CompMath
{
    public partial class AutoDiffProvider
    {
        /// <summary>
        /// Matches "_deriv" with an optional run of digits captured as d, e.g. "f_deriv3" gives d =
        /// "3", while "f_deriv" leaves d unsuccessful.
        /// </summary>
        private static readonly Regex derivativeNameRegex = new Regex(@"_deriv(?<d>\d+)?", RegexOptions.Compiled);
        /// <summary>
        /// Pattern for names of the form base_deriv$ followed by word characters captured as w and
        /// optional digits captured as d.
        /// </summary>
        private static readonly Regex derivativeFunctionNameRegex = new Regex(@"_deriv\$(?<w>\w+)(?<d>\d+)?", RegexOptions.Compiled);

        /// <summary>
        /// Returns every variable assigned from a differentiation variable, from an already
        /// dependent variable or from an entry in outputVars (which may be null). When
        /// dependentVarDerivs is given, each result is added there with the derivative variables
        /// its mask names.
        /// </summary>
        public static HashSet<ExpressionTreeNode> GetDependentVariables(CodeBlock codeBlock,
            IEnumerable<ExpressionTreeNode> derivVars,
            HashSet<ExpressionTreeNode> outputVars,
            IContextProvider contextProvider,
            Dictionary<ExpressionTreeNode, ExpressionTreeNode[]> dependentVarDerivs = null)
        {
            // All lookups share this comparer, so a node returned by GetVariableName and a
            // DataFlow node for the same variable resolve to one key.
            var comp = new TypelessExpressionTreeNodeEqualityComparer();
            // Each value is a bitmask: bit i set means the key depends on derivVarsArray[i].
            var dependentVariables = new Dictionary<ExpressionTreeNode, ulong>(comp);

            // Bit indices follow first-occurrence order after Distinct, e.g. derivVars [a, b, a]
            // gives a → 0 and b → 1.
            var derivVarsDict = derivVars.Distinct().Select((n, index) => new { n, index }).ToDictionary(v => v.n, v => v.index, comp);
            // This array is de-duplicated the same way, so its positions match the bit indices in
            // derivVarsDict.
            var derivVarsArray = derivVars.Distinct().ToArray();
            // The latest sched attribute and its async flag are kept across instructions, so they
            // apply to the assignments that follow.
            CodeAttribute codeAttr = null;
            bool asyncBlock = false;

            // The mask is a ulong, which limits it to one bit for each of at most 64 variables.
            if (derivVarsDict.Count > 64)
                throw new System.ApplicationException("Too many derivative variables (currently only up to 64 is supported!)");

            // The block is walked repeatedly until no mask changes, so a variable assigned before
            // the line that reads a dependent value still picks up that dependency, e.g. a loop
            // body where x is read before it is updated from y, however long the chain is.
            bool changed;
            do
            {
            // Masks only gain bits and keys are only added, so the passes stop once a full pass
            // changes nothing.
            changed = false;
            foreach (var instr in codeBlock.Range.Where(ins => !ins.IsNop()))
            {
                var dfa = instr.DataFlow;
                // A "sched" attribute applies to every assignment after it until the next one, and
                // the flagged variables carry it as metadata; {!sched async} also marks them as an async block.
                if (instr.IsCodeAttribute("sched"))
                {
                    codeAttr = new CodeAttribute(instr.Expr);
                    asyncBlock = codeAttr.@params.Has("async");
                }
                else if (dfa != null && instr.Expr.symbol.IsAssignmentOperator() && 
                    // at least one of dya.inputs lie in a differentiable variable's dependency chain
                    dfa.inputs.Any(n => derivVarsDict.ContainsKey(n) || dependentVariables.ContainsKey(n) || (outputVars != null && outputVars.Contains(n))))
                {
                    // children[1] is the right-hand side. The DataFlow check above only shows that
                    // some input matters, so the individual occurrences are found here and can
                    // each be tested for being inside a dimensions query.
                    var prod = instr.Expr.children[1];
                    // get all occurences of interesting variables within the context of the assignment
                    var paramOccurences = CodeBlock.EnumVariableAccesses(prod).Where(n => 
                        derivVarsDict.ContainsKey(GetVariableName(n))
                        || dependentVariables.ContainsKey(GetVariableName(n))
                        || (outputVars != null && outputVars.Contains(GetVariableName(n))))
                        .ToArray();

                    // With no relevant occurrences at all, All returns true, so the assignment is
                    // skipped in that case as well.
                    if (!paramOccurences.All(IsInsideDimensionsFunction)) // we can safely ignore these since these are constant
                    {
                        // construct a bitfield from the operands in paramOccurences
                        var bitfield = paramOccurences.Aggregate(0ul, (val, n) =>
                        {
                            int ix;
                            // A differentiation variable adds its own bit and a dependent variable
                            // adds its whole mask, e.g. x with mask 0b01 in y = x*b, where b has
                            // index 1, gives y the mask 0b11. An output variable that is in
                            // neither dictionary adds nothing, but it still causes the assigned
                            // variables to be recorded.
                            if (derivVarsDict.TryGetValue(GetVariableName(n), out ix))
                                return val | (1ul << ix);
                            ulong vval;
                            if (dependentVariables.TryGetValue(GetVariableName(n), out vval))
                                return val | vval;
                            return val;
                        });

                        // Each output is stored twice, as a copy of the accessed node and as its
                        // name resolved through contextProvider, so a later lookup by either form
                        // finds a mask.
                        var variables = dfa.outputs
                            .Select(p => p.DeepCopy())
                            .Concat(dfa.outputs.Select(p => GetVariableName(p, contextProvider))).ToArray(); // those would be the variables x assigned to (potentially of an elementwise operator type)

                        if (codeAttr != null)
                        {
                            // The metadata goes on the nodes that are about to be used as
                            // dictionary keys.
                            foreach (var v in variables)
                                v.SetMetaData("sched", codeAttr);
                            if (asyncBlock)
                                foreach (var v in variables)
                                    v.SetMetaData("asyncBlock", codeAttr);
                        }

                        ulong b;
                        foreach (var v in variables)
                        {
                            if (dependentVariables.TryGetValue(v, out b))
                            {
                                // A change is flagged only when the OR adds a bit, e.g. b = 0b01
                                // and bitfield = 0b10 gives 0b11 ≠ b. Repeating the same bitfield
                                // changes nothing, which lets the outer loop end.
                                changed |= (bitfield | b) != b;
                                dependentVariables[v] = bitfield | b;
                            }
                            else
                            {
                                // A first sighting counts as a change even if its mask is 0, so
                                // the next pass can use the new key.
                                dependentVariables.Add(v, bitfield);
                                changed = true;
                            }
                        }
                    }
                }
            }
            } while (changed);

            // Dictionary<ExpressionTreeNode, ExpressionTreeNode[]> dependentVarDerivs --> map: dependent var -> list of derivatives
            if (dependentVarDerivs != null)
            {
                // Turns each mask back into the derivative variables it names.
                foreach (var pairs in dependentVariables)
                {
                    ulong value = pairs.Value;
                    int count = Unsafe.CountBits((uint)value);

                    // The array length comes from the set bits of the low 32 bits, plus those of
                    // the high 32 bits when there are at least 32 derivative variables.
                    if (derivVarsArray.Length >= 32)
                        count += Unsafe.CountBits((uint)(value >> 32));

                    var outVars = new ExpressionTreeNode[count];
                    int j = 0;

                    // Bits are scanned in ascending order, so outVars keeps derivVarsArray order,
                    // e.g. mask 0b101 over [a, b, c] gives [a, c].
                    for (int index = 0; index < derivVarsArray.Length; index++)
                    {
                        if ((value & 1ul << index) > 0)
                            outVars[j++] = derivVarsArray[index];
                    }

                    // Dictionary.Add throws if the caller's map already holds this key.
                    dependentVarDerivs.Add(pairs.Key, outVars);
                }
            }

            // Only the keys are returned; the masks reach the caller through dependentVarDerivs
            // alone.
            return new HashSet<ExpressionTreeNode>(dependentVariables.Keys, comp);
        }

        /// <summary>
        /// Tests n and each ancestor below the root for being an argument of a dimensions function;
        /// the root itself is never tested.
        /// </summary>
        private static bool IsInsideDimensionsFunction(ExpressionTreeNode n)
        {
            while (n.parent != null)
            {
                if (ExpressionTreeNodeUtils.IsArgOfDimensionsFunction(n))
                    return true;
                n = n.parent;
            }
            return false;
        }

        /// <summary>
        /// Walks the block backwards and collects the inputs, both as raw nodes and as names, of
        /// any assignment that writes x or an already collected variable. Because it runs from the
        /// end, a chain that flows forward in program order is gathered in a single pass.
        /// </summary>
        private static HashSet<ExpressionTreeNode> GetProducingVariables(CodeBlock codeBlock, ExpressionTreeNode x)
        {
            var comparer = new TypelessExpressionTreeNodeEqualityComparer();
            var producingVariables = new HashSet<ExpressionTreeNode>(comparer);
            foreach (var instr in codeBlock.Range.Reverse())
            {
                var f = instr.DataFlow;
                if (f != null && instr.Expr.symbol.IsAssignmentOperator() && f.outputs.Any(n => comparer.Equals(GetVariableName(n), x) || producingVariables.Contains(GetVariableName(n))))
                {
                    producingVariables.AddRange(f.inputs);
                    producingVariables.AddRange(f.inputs.Select(GetVariableName));
                }
            }
            return producingVariables;
        }

        private static HashSet<ExpressionTreeNode> GetProducingVariables(CodeBlock codeBlock, IEnumerable<ExpressionTreeNode> x)
        {
            // Union of the producing variables of each element of x.
            return new HashSet<ExpressionTreeNode>(x.SelectMany(p => GetProducingVariables(codeBlock, p)), new TypelessExpressionTreeNodeEqualityComparer());
        }

        internal static HashSet<ExpressionTreeNode> GetOutputParameters(FunctionDescriptor fd)
        {
            // Builds one variable reference, with name and type, for each output argument of the
            // descriptor.
            return new HashSet<ExpressionTreeNode>(fd.outArgs.Select(arg => ExpressionTreeNodeUtils.MakeVariableRef(arg.name, arg.type)), new TypelessExpressionTreeNodeEqualityComparer());
        }

        /// <summary>
        /// Appends _1, _2, … until the name is free, e.g. "t" with {"t", "t_1"} gives "t_2".
        /// localVars is not updated, so the caller must add the result before asking again.
        /// </summary>
        internal static string GetUniqueVariableName(string name, HashSet<string> localVars)
        {
            if (!localVars.Contains(name))
                return name;
            int i = 1;
            while (true)
            {
                var s = string.Format("{0}_{1}", name, i);
                if (!localVars.Contains(s))
                    return s;
                i++;
            }
        }

        /// <summary>
        /// Only the first "_deriv" match counts, and everything from it on is replaced: "f" →
        /// "f_deriv", "f_deriv" → "f_deriv2", "f_deriv2" → "f_deriv3", "g_deriv_x" → "g_deriv2".
        /// </summary>
        internal string GetDerivativeName(string name)
        {
            var matches = derivativeNameRegex.Matches(name);

            if (matches.Count > 0)
            {
                var groupD = matches[0].Groups["d"];
                int derivIndex = 2;
                if (groupD.Success)
                    derivIndex = int.Parse(groupD.Value) + 1;

                return string.Format("{0}_deriv{1}", name.Substring(0, matches[0].Index), derivIndex);
            }

            return string.Format("{0}_deriv", name);
        }

        /// <summary>
        /// A name without "_deriv" gets "_deriv$" and the variable name, e.g. "f" and "x" give
        /// "f_deriv$x". A name that already contains "_deriv" and reaches the else branch gets "$"
        /// and the variable appended, e.g. "f_deriv$x" and "y" give "f_deriv$x$y".
        /// </summary>
        internal static string GetDerivativeFunctionName(string name, string derivVarName)
        {
            var matches = derivativeNameRegex.Matches(name);

            if (matches.Count > 0)
            {
                var groupD = matches[0].Groups["d"];
                var groupW = matches[0].Groups["w"];
                if (groupW.Success && groupD.Success && groupW.Value == derivVarName)
                {
                    int derivIndex = int.Parse(groupD.Value) + 1;
                    return string.Format("{0}_deriv${1}{2}", name.Substring(0, matches[0].Index), derivVarName, derivIndex);
                }
                else
                    return string.Format("{0}${1}", name, derivVarName); // we better make the new name longer than shorter
            }

            return string.Format("{0}_deriv${1}", name, derivVarName);
        }

        /// <summary>
        /// Returns the first of "i$0", "i$1", … not in localVars; like GetUniqueVariableName, it
        /// does not reserve the name.
        /// </summary>
        internal static string GetUniqueIteratorName(ICollection<string> localVars)
        {
            int i = 0;
            while (true)
            {
                var s = string.Format("i${0}", i);
                if (!localVars.Contains(s))
                    return s;
                i++;
            }
        }

        /// <summary>
        /// Applies the map to node in place. If the result is an indexer whose base is itself an
        /// indexer, it merges them into one indexer on the inner name with the inner arguments
        /// followed by the outer ones, e.g. x[i] indexed by [j] becomes x[i, j] with the outer
        /// node's type.
        /// </summary>
        internal static ExpressionTreeNode Substitute(ExpressionTreeNode node, Dictionary<string, ExpressionTreeNode> derivativeMap)
        {
            CodeBlock.SubstituteExpressions(derivativeMap, node, false, false);
            if (node.symbol.type == SymbolTypes.ArrayIndexer
                && node.children[0].symbol.type == SymbolTypes.ArrayIndexer)
            {
                var args1 = node.children[0].children.ToArray();
                var args2 = node.children.Skip(1).ToArray();
                string name = (string)node.children[0].symbol.value;
                node = ExpressionTreeNodeUtils.MakeArrayIndExpr(name, node.TypeInfo, args1.Concat(args2).ToArray());
            }

            return node;
        }

        /// <summary>
        /// True for complex scalars and complex matrices.
        /// </summary>
        private static bool IsComplexValued(QTypeInfo typeInfo)
        {
            var typeSpec = typeInfo.typeSpec;
            return typeSpec == QValue.Types.QVT_COMPLEXSCALAR || typeSpec == QValue.Types.QVT_COMPLEXMATRIX;
        }

        /// <summary>
        /// True only for cell matrices.
        /// </summary>
        private static bool IsCellValued(QTypeInfo typeInfo)
        {
            return typeInfo.typeSpec == QValue.Types.QVT_CELLMATRIX;
        }

        /// <summary>
        /// Rank of the named input argument: 0 for a real or complex scalar, max_dims for a real or
        /// complex matrix. It throws AutoDiffException if the type is void (unknown) or anything
        /// else.
        /// </summary>
        private static int GetInArgsDims(Quasar.Compiler.InstructionNodes.Function function, string derivVarName)
        {
            FunctionDescriptor descriptor = function.descriptor;
            var derivVarArg = descriptor.inArgs.FirstOrDefault(arg => arg.name == derivVarName);
            int deriv_dims;
            switch (derivVarArg.type.typeSpec)
            {
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_COMPLEXSCALAR:
                    deriv_dims = 0;
                    break;
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                    deriv_dims = derivVarArg.type.max_dims;
                    break;
                case QValue.Types.QVT_VOID:
                    throw new AutoDiffException(function, "Type of the variable `{0}` must be known!", derivVarName);
                default:
                    throw new AutoDiffException(function, "Type of the variable `{0}` must be a scalar or a matrix!", derivVarName);
            }

            return deriv_dims;
        }

        /// <summary>
        /// Same mapping as GetInArgsDims, applied to each output argument and returned in outArgs
        /// order.
        /// </summary>
        private static int[] GetOutArgsDims(Quasar.Compiler.InstructionNodes.Function function)
        {
            FunctionDescriptor descriptor = function.descriptor;
            int[] result = new int[descriptor.outArgs.Length];
            for (int i = 0; i < descriptor.outArgs.Length; i++)
            {
                var outArg = descriptor.outArgs[i];
                switch (outArg.type.typeSpec)
                {
                    case QValue.Types.QVT_SCALAR:
                    case QValue.Types.QVT_COMPLEXSCALAR:
                        result[i] = 0;
                        break;
                    case QValue.Types.QVT_MATRIX:
                    case QValue.Types.QVT_COMPLEXMATRIX:
                        result[i] = outArg.type.max_dims;
                        break;
                    case QValue.Types.QVT_VOID:
                        throw new AutoDiffException(function, "Type of output argument `{0}` must be known!", outArg.name);
                    default:
                        throw new AutoDiffException(function, "Type of output argument `{0}` must be a scalar or a matrix!", outArg.name);
                }
            }

            return result;
        }

        /// <summary>
        /// For each instruction tagged as part of a for loop and containing delta calls, it looks
        /// for a delta argument of the form v - d or v + d, where v is a loop iterator. When the
        /// delta sits in a product, it replaces the delta with 1 and substitutes d (or -d) for v
        /// throughout that product.
        /// </summary>
        private void DeltaElimination(CodeBlock codeBlock, int numDims)
        {
            Dictionary<InstructionNode, ForLoop> loopInstrToForLoopMap = new Dictionary<InstructionNode, ForLoop>();
            var comp = new TypelessExpressionTreeNodeEqualityComparer();
            ForLoop[] loops;
            codeBlock.TagForLoops(loopInstrToForLoopMap, out loops);

            var instrRange = codeBlock.Range;
            for (var instr = instrRange.First; instr != instrRange.End; )
            {
                // The successor is saved before the instruction is rewritten, so the walk does not
                // depend on the edited node.
                var nextInstr = instr.Next;
                ForLoop loop;
                if (!ReferenceEquals(instr.Expr, null) && loopInstrToForLoopMap.TryGetValue(instr, out loop))
                {
                    var loopVars = new List<ExpressionTreeNode>();
                    // Collected innermost first, from this instruction's loop outwards through its
                    // parents.
                    for (var current = loop; current != null; current = current.ParentLoop)
                        loopVars.Add(current.iteratorNode);

                    bool processed = false;
                    if (CodeBlock.EnumVariableAccesses(instr.Expr, DeltaFunction).Any())
                    {
                        processed |= opt.Process(instr.Expr);

                        foreach (var node in CodeBlock.EnumVariableAccesses(instr.Expr, DeltaFunction))
                        {
                            // Reversing gives outermost first, and Skip drops the outermost
                            // numDims iterators, e.g. loops i ⊃ j ⊃ k with numDims 1 try j and
                            // then k.
                            foreach (var loopVar in loopVars.AsEnumerable().Reverse().Skip(numDims))
                            {
                                bool hasNonNegDiff;
                                var diff = SymMath.Group(node.children[0], loopVar, out hasNonNegDiff);
                                if (ReferenceEquals(diff, null)) continue;
                                if (diff.symbol.IsOperator(OperatorTypes.OP_SUB) || diff.symbol.IsOperator(OperatorTypes.OP_ADD))
                                {
                                    if (comp.Equals(diff.children[0], loopVar))
                                    {
                                        // v + d means the delta argument is zero at v = -d, so d
                                        // is negated before substitution.
                                        bool hasNegDiff = diff.symbol.IsOperator(OperatorTypes.OP_ADD);
                                        var times = node.parent;
                                        // Climbs to the top of the chain of ordinary or pointwise
                                        // multiplications, so the substitution covers the whole
                                        // product holding the delta.
                                        while (times.parent != null && (times.parent.symbol.IsOperator(OperatorTypes.OP_MULTIPLY) || times.parent.symbol.IsOperator(OperatorTypes.OP_PW_MULTIPLY)))
                                            times = times.parent;

                                        if (times.symbol.IsOperator(OperatorTypes.OP_MULTIPLY) || times.symbol.IsOperator(OperatorTypes.OP_PW_MULTIPLY))
                                        {
                                            var varNode = diff.children[0];
                                            var diffNode = diff.children[1];
                                            // CopyFrom overwrites the delta node in place, so the
                                            // tree keeps its shape while the factor becomes the
                                            // constant 1.
                                            node.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(1.0, false));
                                            if (hasNegDiff)
                                                diffNode = ExpressionTreeNodeUtils.Minus(diffNode, diffNode.TypeInfo);

                                            Dictionary<string, ExpressionTreeNode> dictionary = new Dictionary<string, ExpressionTreeNode>
                                            {
                                                { (string)varNode.symbol.value, diffNode }
                                            };
                                            CodeBlock.SubstituteExpressions(dictionary, times, false, false);
                                        }

                                        processed = true;
                                        // Stops at the first iterator that matches this delta,
                                        // even if no product was found to rewrite.
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // Folds the constants left by the rewrite, such as the factor 1.
                    if (processed)
                        processed |= CodeBlock.PrecalculateConstants(instr.Expr);
                }
                instr = nextInstr;
            }

            // Instructions were edited in place, so the basic blocks are rebuilt.
            codeBlock.ReassignBasicBlocks(null, false);
        }

        /// <summary>
        /// Finds derivVar among args by name and reads the matching input argument, then passes
        /// everything to BackwardDiff. If the name is not in args, arg_index is -1 and indexing
        /// inArgs throws IndexOutOfRangeException.
        /// </summary>
        private CodeBlock AutoDiff(DiffFunction diffFunction,
            CodeBlock codeBlock,
            Quasar.Compiler.InstructionNodes.Function function,
            ExpressionTreeNode[] args,
            ExpressionTreeNode derivVar,
            ExpressionTreeNode mulVar,
            ReductionInfoCallback infoCallback,
            IContextProvider contextProvider,
            DiffOptions diffOptions)
        {
            string derivVarName = derivVar.GetVariableName();
            int arg_index = Array.FindIndex(args, arg => arg.GetVariableName() == derivVarName);
            var ArgType = function.descriptor.inArgs[arg_index];
            bool isScalar = ArgType.type.IsScalar();

            return BackwardDiff(diffFunction, codeBlock, function, args, derivVar, mulVar, infoCallback, contextProvider, diffOptions);
        }
    }
}
