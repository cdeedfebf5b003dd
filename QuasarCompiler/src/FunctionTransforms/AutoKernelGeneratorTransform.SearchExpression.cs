/*
 * Builds a generalized search expression for kernel generation from a labelled expression tree,
 * and picks the kernel algorithm and generator type for it. ExtractSearchExpression recurses only
 * into children that carry the same label as their parent. Other children become constants copied
 * into the tree, or named parameters recorded in one shared ordered variables dictionary, and
 * variableLookup lets identical child subtrees reuse a parameter name.
 * AutoKernelGenerationForMatch then takes a matched expression and its search expression to the
 * generator for the chosen algorithm, inserts the generated code before the insertion point and
 * marks the matched nodes as processed. The remaining helpers classify types, trees and function
 * calls for these two steps.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Quasar.Compiler.Expressions;
using Quasar.TypeSystem;
using Quasar.Computations;

using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.Tools;
using Quasar.Utils;

namespace Quasar.Compiler.FunctionTransforms
{
    public partial class AutoKernelGeneratorTransform : FunctionTransformBase
    {
        #region AutoKernelGeneratorTransform Interface
        /// <summary>
        /// Result nodes keep the source child positions. Children with a different label are
        /// replaced by a literal copy or by a parameter variable, so the search expression only
        /// describes the region that shares the root's label. The variables dictionary and
        /// variableLookup are passed unchanged through the recursion, so parameter names accumulate
        /// across the whole tree; labels must contain an entry for the node, every child and, for
        /// assignment targets, the parent.
        /// </summary>
        public static ExpressionTreeNode ExtractSearchExpression(AutoKernelGeneratorTransform.ICallback callback, ExpressionTreeNode node, Dictionary<ExpressionTreeNode, int> labels,
            OrderedDictionary<string, QTypeInfo> variables, Dictionary<ExpressionTreeNode, string> variableLookup, bool isHostFunction,
            AutoKernelGeneratorTransform.GeneratorTypes defaultGeneratorType, bool noSentinel,
            out AutoKernelGeneratorTransform.Algorithms algorithm, out AutoKernelGeneratorTransform.GeneratorTypes generatorType)
        {
            // Children are compared against this label to decide whether they belong to the same
            // search region or must become inputs.
            int label = labels[node];
            // Constrained matrix types are fully widened, so the search expression matches by
            // general type rather than by the exact constraint of this occurrence.
            ExpressionTreeNode node_searchExpr = new ExpressionTreeNode(node.symbol, GeneralizeType(node.TypeInfo));
            // This context is used only to look up the argument filter for the node, and it marks
            // whether the code runs on the device or in a kernel.
            AutoKernelGeneratorTransform.AKGContext node_ctx = new AutoKernelGeneratorTransform.AKGContext()
            {
                isDeviceOrKernelFunction = !isHostFunction,
            };

            // Only the outermost call normally arrives with null variables; the new dictionary is
            // attached to the root result and then shared by all recursive calls.
            if (variables == null)
            {
                node_searchExpr.variables = variables = new OrderedDictionary<string, QTypeInfo>();
            }

            switch (node.symbol.type)
            {
                case SymbolTypes.Variable:
                    // A variable named ":" is the slice-all marker, not a real variable, so it is
                    // flagged as a slicer instead of being recorded as an input.
                    string variableName = node.GetVariableName();
                    if (variableName != ":")
                    {
                        variables[variableName] = GeneralizeType(node.TypeInfo);
                    }
                    else
                    {
                        node_searchExpr.flags |= ExpressionTreeNode.Flags.Slicer;
                    }
                    break;
                case SymbolTypes.ArrayIndexer:
                    // For indexers, the variable type comes from the callback rather than from the
                    // node, and an indexer without a name adds no entry.
                    variableName = node.GetVariableName();
                    if (variableName != string.Empty)
                    {
                        variables[variableName] = callback.GetVariableType(variableName);
                    }
                    break;
            }

            if (!node.IsLeaf)
            {
                node_searchExpr.children = new ExpressionTreeNode[node.children.Length];
                if (!object.ReferenceEquals(node, node.Root))
                {
                    node_searchExpr.flags |= ExpressionTreeNode.Flags.None;
                }

                for (int i = 0; i < node.children.Length; i++)
                {
                    ExpressionTreeNode child = node.children[i];
                    // A child in the same labelled region is recursed into and becomes part of the
                    // search expression itself; any other child is cut off below.
                    if (labels[child] == label)
                    {
                        AutoKernelGeneratorTransform.Algorithms child_Algorithm;
                        AutoKernelGeneratorTransform.GeneratorTypes child_GeneratorType;
                        ExpressionTreeNode child_node = ExtractSearchExpression(callback, child, labels, variables, variableLookup, isHostFunction, defaultGeneratorType, noSentinel, out child_Algorithm, out child_GeneratorType);
                        child_node.parent = node_searchExpr;
                        node_searchExpr.children[i] = child_node;

                        // Slicer status bubbles upward, so an ancestor knows that some descendant
                        // in the same region contains a ":" slice.
                        if ((child_node.flags & ExpressionTreeNode.Flags.Slicer) > 0)
                        {
                            node_searchExpr.flags |= ExpressionTreeNode.Flags.Slicer;
                        }
                    }
                    else
                    {
                        AKGFilter filter;
                        // Arguments that the node's filter declares constant leaves, or allocation
                        // sizes of a result whose matrix size can be inferred, are copied
                        // literally so they stay part of the pattern instead of becoming
                        // parameters.
                        if (GetFilterForNode(node_ctx, node, out filter) &&
                            (filter.GetArgType(i) == AutoKernelGeneratorTransform.FilterArgTypes.ConstantLeaf ||
                             (filter.IsAllocationSizeArg(i) && node.TypeInfo.InferMatrixSize() != null)))
                        {
                            node_searchExpr.children[i] = child.DeepCopy();
                        }
                        else
                        {

                            string variableName = null;
                            // A reference to self becomes the fixed parameter "$self", keeping the
                            // child's own type without generalization.
                            if (child.IsVariableRef(out variableName) && variableName == "self")
                            {
                                variables["$self"] = child.TypeInfo;
                                node_searchExpr.children[i] = new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, "$self"), child.type)
                                {
                                    parent = node_searchExpr
                                };
                            }
                            else if (IsFixedSizedArraySlice(node))
                            {
                                // Inside a fixed-size indexed array, the slice expression is
                                // copied as it stands. Every free variable it uses is added as a
                                // parameter typed by the callback, unless that name is already
                                // recorded.
                                node_searchExpr.children[i] = child.DeepCopy();
                                child.CaptureVariables();
                                foreach (string varName in child.variables.Keys)
                                {
                                    if (!variables.ContainsKey(varName))
                                    {
                                        variables[varName] = callback.GetVariableType(varName);
                                    }
                                }
                            }
                            else
                            {
                                // A constant scalar exponent of pow or the power operator stays
                                // literal; for example x^2 keeps the 2 in the pattern, and
                                // continue skips parameter creation for it.
                                if (node.IsFunction("pow", 2) ||
                                    node.symbol.IsOperator(OperatorTypes.OP_POW))
                                {
                                    if (i == 1 && node.children[i].IsConstantScalar())
                                    {
                                        node_searchExpr.children[i] = child.DeepCopy();
                                        continue;
                                    }
                                }

                                // With noSentinel set, any constant scalar argument is kept
                                // literal instead of being turned into a parameter.
                                if (noSentinel && child.IsConstantScalar())
                                {
                                    node_searchExpr.children[i] = child.DeepCopy();
                                }
                                else
                                {
                                    // A fresh parameter is made when the child contains a function
                                    // call that passes the side-effect check, any operator, or a
                                    // node under an array indexer. It is also made when the lookup
                                    // has no name for the child; because of short-circuiting, the
                                    // lookup is only consulted when none of the structural
                                    // conditions hold.
                                    if (child.Any(n => (n.symbol.type == SymbolTypes.Function && CanHaveSideEffects(callback, n)) || n.symbol.type == SymbolTypes.Operator || HasArrayIndexerParent(n)) ||
                                        !variableLookup.TryGetValue(child, out variableName))
                                    {
                                        // Plain variables keep their own name; any other child
                                        // gets a temporary name from the current parameter count,
                                        // for example "$t2" when two variables are already
                                        // recorded.
                                        variableName = child.symbol.type == SymbolTypes.Variable ? child.GetVariableName() : string.Format("$t{0}", variables.Count);
                                        QTypeInfo typeInfo = child.TypeInfo;
                                        // Void or matrix-typed inputs that are not assigned to are
                                        // marked const.
                                        if (typeInfo.typeSpec == QValue.Types.QVT_VOID || Utils_II.IsMatrixType(typeInfo))
                                        {
                                            if (!IsAssignmentLHS(child))
                                            {
                                                typeInfo = Utils_II.AddAccessModifier(typeInfo, AccessModifiers.@const);
                                            }
                                        }
                                        // A compile-time constant value is cleared on a copy, not
                                        // on the child's type info, so the parameter is typed as a
                                        // general value of that type.
                                        if (typeInfo.constantValue != null)
                                        {
                                            typeInfo = typeInfo.Copy();
                                            typeInfo.constantValue = null;
                                        }
                                        variables[variableName] = typeInfo;
                                        // Recording the name lets a later lookup of the same child
                                        // key reuse this parameter instead of creating another.
                                        variableLookup[child] = variableName;
                                    }
                                    node_searchExpr.children[i] = new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, variableName), child.type)
                                    {
                                        parent = node_searchExpr
                                    };
                                }
                            }
                        }
                    }
                }

                // When this node is the target of an assignment that lies outside the region, the
                // search expression is rebuilt in postfix as "target op $a". Here $a stands for
                // the right-hand side, typed like it, so the generated code performs the
                // assignment.
                if (node.parent != null &&
                    node.parent.symbol.IsAssignmentOperator() &&
                    object.ReferenceEquals(node.parent.children[0], node) && labels[node.parent] != label)
                {
                    PostFixExpressionBuilder builder = new PostFixExpressionBuilder();
                    builder.val(node_searchExpr); //add the left hand side
                    builder.variableRef("$a", node.parent.children[1].TypeInfo);
                    variables["$a"] = node.parent.children[1].TypeInfo;
                    builder.op((OperatorTypes)node.parent.symbol.value, node.parent.TypeInfo);

                    // The builder produces a new root, so the shared variables dictionary is
                    // attached again to keep it reachable from the returned node.
                    node_searchExpr = (ExpressionTreeNode)builder;
                    node_searchExpr.variables = variables;
                }

                // A function node whose first argument is a variable is rewritten as an indexer on
                // that variable's symbol value, and the first child is dropped from the argument
                // list.
                if (node_searchExpr.symbol.type == SymbolTypes.Function && node_searchExpr.children.First().symbol.type == SymbolTypes.Variable)
                {
                    node_searchExpr.symbol = new Symbol(SymbolTypes.ArrayIndexer, node_searchExpr.children.First().symbol.value, node_searchExpr.symbol.num_args);
                    node_searchExpr.children = Utils.Subarray(node_searchExpr.children, 1, node_searchExpr.symbol.num_args);
                }
            }

            bool isAutoSIMDEnabled = false;
            // Algorithm selection tests cases in order, and the first match wins: vector
            // construction, expandable typed objects, vector–matrix–vector product, general
            // product, dotprod, reductions, prefix scans, and finally the default. Every branch
            // starts from the default generator type.
            if (node.IsVectorExpr())
            {
                algorithm = AutoKernelGeneratorTransform.Algorithms.MatrixConstructor;
                generatorType = defaultGeneratorType;
                isAutoSIMDEnabled = false;
            }
            else
            {
                if (node.TypeInfo.typeSpec == QValue.Types.QVT_TYPEDOBJECT && IsExpandableTypedObject(node.TypeInfo.typedObjectDef))
                {
                    algorithm = AutoKernelGeneratorTransform.Algorithms.TypedObjectArithmetic;
                    generatorType = defaultGeneratorType;
                    isAutoSIMDEnabled = false;
                }
                else
                {
                    bool isVectorMatrixVectorProduct = false;
                    // For x' * A * y parsed as (x' * A) * y, EnumFactors yields x', A and y. The
                    // pattern needs three matrix-typed factors, a left operand with a
                    // non-singleton second dimension, a right operand with a non-singleton first
                    // dimension, and a scalar result.
                    if (node.symbol.IsOperator(OperatorTypes.OP_MULTIPLY) &&
                        (node.children[0].symbol.IsOperator(OperatorTypes.OP_MULTIPLY) ||
                         node.children[1].symbol.IsOperator(OperatorTypes.OP_MULTIPLY)) &&
                        Utils_II.IsVector(node.children[0].TypeInfo) &&
                        Utils_II.IsVector(node.children[1].TypeInfo))
                    {
                        IEnumerable<ExpressionTreeNode> factors = EnumFactors(node);
                        isVectorMatrixVectorProduct = factors.Count(factor => Utils_II.IsMatrixType(factor.TypeInfo)) == 3 &&
                            node.children[0].TypeInfo.sizeFlags == QTypeInfo.SizeFlags.NonSingletonDim2 &&
                            node.children[1].TypeInfo.sizeFlags == QTypeInfo.SizeFlags.NonSingletonDim1 &&
                            Utils_II.IsScalar(node.TypeInfo);
                    }

                    if (isVectorMatrixVectorProduct)
                    {
                        algorithm = AutoKernelGeneratorTransform.Algorithms.VectorMatrixVectorMultiplication;
                        generatorType = defaultGeneratorType;
                        isAutoSIMDEnabled = IsEligableForSIMDProcessing(node.children[0].TypeInfo) && IsEligableForSIMDProcessing(node.children[1].TypeInfo);
                    }
                    else if (node.symbol.IsOperator(OperatorTypes.OP_MULTIPLY) &&
                             !Utils_II.IsScalar(node.children[0].TypeInfo) &&
                             !Utils_II.IsScalar(node.children[1].TypeInfo))
                    {
                        algorithm = AutoKernelGeneratorTransform.Algorithms.MatrixMultiplication;
                        generatorType = defaultGeneratorType;
                        isAutoSIMDEnabled = IsEligableForSIMDProcessing(node.TypeInfo);
                    }
                    else if (node.IsFunction("dotprod", 2))
                    {
                        algorithm = AutoKernelGeneratorTransform.Algorithms.MatrixMultiplication;
                        generatorType = defaultGeneratorType;
                        isAutoSIMDEnabled = IsEligableForSIMDProcessing(node.children[0].TypeInfo) && IsEligableForSIMDProcessing(node.children[1].TypeInfo);
                    }
                    else if (node.IsFunction("sum", 1) ||
                             node.IsFunction("prod", 1) ||
                             node.IsFunction("max", 1) ||
                             node.IsFunction("min", 1) ||
                             node.IsFunction("mean", 1))
                    {
                        algorithm = AutoKernelGeneratorTransform.Algorithms.ParallelReduction;
                        generatorType = defaultGeneratorType;
                        isAutoSIMDEnabled = IsEligableForSIMDProcessing(node.children[0].TypeInfo);
                    }
                    else if ((node.IsFunction("sum", 2) ||
                              node.IsFunction("prod", 2) ||
                              node.IsFunction("maxdim", 2) ||
                              node.IsFunction("mindim", 2) ||
                              node.IsFunction("mean", 2)) &&
                             node.children[1].IsConstantScalar())
                    {
                        algorithm = AutoKernelGeneratorTransform.Algorithms.ParallelReduction;
                        generatorType = defaultGeneratorType;
                        isAutoSIMDEnabled = IsEligableForSIMDProcessing(node.children[0].TypeInfo);
                    }
                    else if (node.IsFunction("cumsum") || node.IsFunction("cumprod") || node.IsFunction("cummax") || node.IsFunction("cummin"))
                    {
                        algorithm = AutoKernelGeneratorTransform.Algorithms.ParallelPrefix;
                        generatorType = defaultGeneratorType;
                        isAutoSIMDEnabled = IsEligableForSIMDProcessing(node.children[0].TypeInfo);
                    }
                    else
                    {
                        algorithm = AutoKernelGeneratorTransform.Algorithms.Default;
                        generatorType = defaultGeneratorType;
                        isAutoSIMDEnabled = IsEligableForSIMDProcessing(node.TypeInfo);
                    }
                }
            }

            // An Auto generator becomes a generated loop only in device or kernel code with small
            // inferable sizes; host code always gets a kernel function.
            if (generatorType == AutoKernelGeneratorTransform.GeneratorTypes.Auto)
            {
                if (isAutoSIMDEnabled && !isHostFunction)
                {
                    generatorType = AutoKernelGeneratorTransform.GeneratorTypes.GenerateForLoop;
                }
                else
                {
                    generatorType = AutoKernelGeneratorTransform.GeneratorTypes.GenerateKernelFunction;
                }
            }

            // Children were replaced or rebuilt above, so parent links are set again over the
            // whole result before it is returned.
            ExpressionTree.SetParent(node_searchExpr);
            return node_searchExpr;
        }

        /// <summary>
        /// True when some enclosing indexer has a fixed matrix size and this node has a known type
        /// length; the node's own indexer status is not considered.
        /// </summary>
        private static bool IsFixedSizedArraySlice(ExpressionTreeNode node)
        {
            ExpressionTreeNode arrayIndexer = GetArrayIndexerParent(node);
            if (arrayIndexer != null && arrayIndexer.TypeInfo.fixedMatrixSize != null && node.TypeInfo.typeLength != null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// An indexer counts as a fixed-size slicer when each index is scalar or is itself a
        /// fixed-size slice.
        /// </summary>
        private static bool IsFixedSizedArraySlicer(ExpressionTreeNode node)
        {
            if (node.IsArrayIndexer() && node.children.All(c => Utils_II.IsScalar(c.TypeInfo) || IsFixedSizedArraySlice(c)))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Flattens only one level of multiplication: a product whose left operand is a product
        /// yields three factors, as does one whose right operand is; otherwise the two operands are
        /// returned.
        /// </summary>
        private static IEnumerable<ExpressionTreeNode> EnumFactors(ExpressionTreeNode node)
        {
            if (node.children[0].symbol.IsOperator(OperatorTypes.OP_MULTIPLY))
            {
                yield return node.children[0].children[0];
                yield return node.children[0].children[1];
                yield return node.children[1];
            }
            else if (node.children[1].symbol.IsOperator(OperatorTypes.OP_MULTIPLY))
            {
                yield return node.children[0];
                yield return node.children[1].children[0];
                yield return node.children[1].children[1];
            }
            else
            {
                yield return node.children[0];
                yield return node.children[1];
            }
        }

        private static QTypeInfo GeneralizeType(QTypeInfo typeInfo)
        {
            if (typeInfo is ConstrainedMatrixTypeInfo)
            {
                return typeInfo.GetWidenedType(QTypeInfo.WideningModes.Full);
            }
            else
            {
                return typeInfo;
            }
        }

        /// <summary>
        /// The search starts at the parent, so an indexer node never returns itself; the result is
        /// null when no ancestor is an indexer.
        /// </summary>
        private static ExpressionTreeNode GetArrayIndexerParent(ExpressionTreeNode node)
        {
            node = node.parent;
            while (node != null && node.symbol.type != SymbolTypes.ArrayIndexer)
            {
                node = node.parent;
            }

            return node;
        }

        /// <summary>
        /// A node is an assignment target only when it is the first child of an assignment
        /// operator; the right-hand side does not count.
        /// </summary>
        private static bool IsAssignmentLHS(ExpressionTreeNode node)
        {
            return (node.parent != null &&
                    node.parent.symbol.IsAssignmentOperator() &&
                    object.ReferenceEquals(node.parent.children[0], node));
        }

        private static bool CanHaveSideEffects(AutoKernelGeneratorTransform.ICallback callback, ExpressionTreeNode n)
        {
            if (n.symbol.type == SymbolTypes.Function)
            {
                BuiltinFunctionDescriptor desc = callback.LookupBuiltinFunction(n.GetVariableName(), n.children.Length);
                if (desc != null && desc.type.HasFlag(BuiltInFunctionFlags.HasSideEffects))
                {
                    return false;
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Compares two indexers position by position. It returns true as soon as the symbolic
        /// index ranges at any one position are proven to have an empty intersection, which is
        /// enough for the two indexed regions to be disjoint. Variable references or different
        /// index counts give false.
        /// </summary>
        private static bool HasEmptyDomainIntersection(ExpressionTreeNode m, ExpressionTreeNode n)
        {
            if (m.IsVariableRef() || n.IsVariableRef() || m.children.Length != n.children.Length)
            {
                return false;
            }

            bool emptyDomainIntersection = false;
            for (int i = 0; i < m.children.Length; i++)
            {
                SymSequence pathI = SymSequence.FromExpr(m.children[i]);
                SymSequence pathJ = SymSequence.FromExpr(n.children[i]);

                emptyDomainIntersection |= (SymSequence.Intersection(pathI, pathJ).IsEmpty == Logic.Validity.Valid);
            }

            return emptyDomainIntersection;
        }

        /// <summary>
        /// Sizes must be inferable and hold at most 64 elements in all, taking the product of the
        /// dimensions; for example 4x4 gives 16 and qualifies, while 8x16 gives 128 and does not.
        /// </summary>
        private static bool IsEligableForSIMDProcessing(QTypeInfo typeInfo)
        {
            int[] matchMatrixSizes = typeInfo.InferMatrixSize();
            if (matchMatrixSizes == null ||
                CoreUtils.Prod(matchMatrixSizes) > 64)
            {
                return false;
            }

            return true;
        }

        private static bool AutoKernelGenerationForMatch(
            Compiler compiler, ExpressionTreeNode match, ExpressionTreeNode searchExpr, LineNumberRange line_number, ref InstructionNode insertionPoint,
            bool addToGlobalContext, bool isHostFunction, IContextProvider contextProvider, AutoKernelGeneratorTransform.Algorithms algorithm = AutoKernelGeneratorTransform.Algorithms.Default,
            AutoKernelGeneratorTransform.GeneratorTypes generatorType = AutoKernelGeneratorTransform.GeneratorTypes.GenerateKernelFunction, bool performChecks = true,
            bool autoInlining = false, bool compileGeneratedKernels = true, bool reportInfoAndWarnings = true, AutoKernelGeneratorTransform.GenerateReductionModes generateReduction = AutoKernelGeneratorTransform.GenerateReductionModes.Global,
            int simdWidth = 1, string candidateName = null, List<InstructionNode> generatedKernels = null)
        {
            AutoKernelGeneratorTransform.GeneratorBase kernelFactory;
            // Each algorithm maps to one generator class built with identical arguments, so adding
            // an algorithm needs a case here; any value without a case throws.
            switch (algorithm)
            {
                case AutoKernelGeneratorTransform.Algorithms.Default:
                    kernelFactory = new AutoKernelGeneratorTransform.DefaultGenerator(compiler, match, searchExpr, line_number, insertionPoint, addToGlobalContext, isHostFunction, performChecks, autoInlining, reportInfoAndWarnings, generateReduction, simdWidth, candidateName, contextProvider, generatorType);
                    break;
                case AutoKernelGeneratorTransform.Algorithms.ParallelReduction:
                    kernelFactory = new AutoKernelGeneratorTransform.ParallelReductionGenerator(compiler, match, searchExpr, line_number, insertionPoint, addToGlobalContext, isHostFunction, performChecks, autoInlining, reportInfoAndWarnings, generateReduction, simdWidth, candidateName, contextProvider, generatorType);
                    break;
                case AutoKernelGeneratorTransform.Algorithms.MatrixMultiplication:
                    kernelFactory = new AutoKernelGeneratorTransform.MatrixMultiplicationGenerator(compiler, match, searchExpr, line_number, insertionPoint, addToGlobalContext, isHostFunction, performChecks, autoInlining, reportInfoAndWarnings, generateReduction, simdWidth, candidateName, contextProvider, generatorType);
                    break;
                case AutoKernelGeneratorTransform.Algorithms.ParallelPrefix:
                    kernelFactory = new AutoKernelGeneratorTransform.ParallelPrefixGenerator(compiler, match, searchExpr, line_number, insertionPoint, addToGlobalContext, isHostFunction, performChecks, autoInlining, reportInfoAndWarnings, generateReduction, simdWidth, candidateName, contextProvider, generatorType);
                    break;
                case AutoKernelGeneratorTransform.Algorithms.VectorMatrixVectorMultiplication:
                    kernelFactory = new AutoKernelGeneratorTransform.VectorMatrixVectorMultiplicationGenerator(compiler, match, searchExpr, line_number, insertionPoint, addToGlobalContext, isHostFunction, performChecks, autoInlining, reportInfoAndWarnings, generateReduction, simdWidth, candidateName, contextProvider, generatorType);
                    break;
                case AutoKernelGeneratorTransform.Algorithms.TypedObjectArithmetic:
                    kernelFactory = new AutoKernelGeneratorTransform.TypedObjectArithmeticGenerator(compiler, match, searchExpr, line_number, insertionPoint, addToGlobalContext, isHostFunction, performChecks, autoInlining, reportInfoAndWarnings, generateReduction, simdWidth, candidateName, contextProvider, generatorType);
                    break;
                case AutoKernelGeneratorTransform.Algorithms.MatrixConstructor:
                    kernelFactory = new AutoKernelGeneratorTransform.MatrixConstructorGenerator(compiler, match, searchExpr, line_number, insertionPoint, addToGlobalContext, isHostFunction, performChecks, autoInlining, reportInfoAndWarnings, generateReduction, simdWidth, candidateName, contextProvider, generatorType);
                    break;
                default:
                    throw new NotSupportedException("Unknown generator");
            }

            // Initialize must run before GenerateSkeleton, whose code block is spliced in front of
            // the insertion point as one instruction range.
            kernelFactory.Initialize();

            CodeBlock code;
            kernelFactory.GenerateSkeleton(out code);
            InstructionNode code_instrNode = insertionPoint.List.InsertBefore(insertionPoint, new InstructionRange(code.First, code.Last));

            if (generatedKernels != null)
            {
                // The caller's list receives the instruction node holding the inserted range, not
                // the code block.
                generatedKernels.Add(code_instrNode);
            }

            // Each node the match enumerates is flagged Processed after the skeleton is inserted.
            foreach (ExpressionTreeNode node in match)
            {
                node.flags |= ExpressionTreeNode.Flags.Processed;
            }

            // Compile receives the inverse of compileGeneratedKernels. In the shown code the
            // method returns true after compiling or throws for an unknown algorithm.
            kernelFactory.Compile(!compileGeneratedKernels);
            return true;
        }

        /// <summary>
        /// Global access leaves the modifiers as they are; any other combination gains unchecked.
        /// </summary>
        private static void SetDefaultUncheckedModifier(ref AccessModifiers accessModifiers)
        {
            if ((accessModifiers & AccessModifiers.global) == 0)
            {
                accessModifiers = (accessModifiers | AccessModifiers.@unchecked);
            }
        }
        #endregion

        #region Misc Utils

        private static bool IsMatrixType(QTypeInfo typeInfo)
        {
            return (typeInfo.typeSpec != QValue.Types.QVT_VOID && (typeInfo.typeSpec == QValue.Types.QVT_MATRIX || typeInfo.typeSpec == QValue.Types.QVT_MATRIX));
        }

        private static bool IsScalar(QValue b)
        {
            return (b.type == QValue.Types.QVT_SCALAR || b.type == QValue.Types.QVT_SCALAR);
        }

        private static bool IsScalar(QValue.Types? b)
        {
            // A null type is not scalar.
            return (b != null && (b.Value == QValue.Types.QVT_SCALAR || b.Value == QValue.Types.QVT_SCALAR));
        }

        /// <summary>
        /// Scalars count as length 1; other types give their type length, or 0 when it is unknown.
        /// </summary>
        private static int GetVectorLength(QTypeInfo typeInfo)
        {
            if (typeInfo.typeSpec == QValue.Types.QVT_SCALAR)
            {
                return 1;
            }
            else
            {
                return typeInfo.typeLength ?? 0;
            }
        }

        /// <summary>
        /// Marshalling needs every field to have a static type that is not a variable reference,
        /// and the typed object must have no generic type parameters.
        /// </summary>
        private static bool SupportsMarshalling(TypedObjectInfo typedObjectInfo)
        {
            return typedObjectInfo.fields.Values.All(fieldInfo => fieldInfo.type.IsStatic && fieldInfo.type.typeSpec != QValue.Types.QVT_VARIABLE_REF) && 
                   Utils.IsNullOrEmpty(typedObjectInfo.genericTypeParams);
        }
        #endregion
    }
}
