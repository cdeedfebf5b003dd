/*
 * Supplies the automatic-differentiation provider with small predicate and mapping helpers, the
 * parsed differentiation options, and a set of small holder classes whose fields are read by their
 * own methods so that an instance's method can be passed as a callback. DiffOptions turns a vector
 * of key:=value assignments, or a spread constant object, into a Jacobian transform mode plus
 * integer dimension arrays, checks the required combinations, and can encode itself back into
 * assignment expressions. DerivativeScope differentiates a variable or indexed-variable reference
 * with respect to another, using delta functions for equal names and a map of known derivatives
 * for other names. DependencyScope folds per-variable dependency bits into a ulong mask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Compiler.Expressions;
using static Quasar.Compiler.InstructionNodes;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Logic;
using Quasar.TypeSystem;
using Quasar.CompMath.CodeBlockTransforms;

namespace Quasar.CompMath
{
    public partial class AutoDiffProvider
    {
        /// <summary>
        /// True for any node that ExpressionTreeNodeUtils.IsZero does not report as zero.
        /// </summary>
        static bool IsNonZero(Quasar.Compiler.Expressions.ExpressionTreeNode c)
        {
            return !ExpressionTreeNodeUtils.IsZero(c);
        }
        static bool IsAdSupportAttribute(CodeAttribute attr)
        {
            return attr.name == "ad_support";
        }
        /// <summary>
        /// Takes the signature of a message reporter and discards every message.
        /// </summary>
        static void IgnoreMessage(LineNumberRange range, string format, object[] args)
        {
        }
        static ArgumentDecl CloneArgument(ArgumentDecl arg)
        {
            return (ArgumentDecl)arg.Clone();
        }
        static ExpressionTreeNode DeepCopyNode(ExpressionTreeNode c)
        {
            return c.DeepCopy();
        }
        /// <summary>
        /// Pairs a node with an integer position; the two getters below read the pair back.
        /// </summary>
        static IndexedNode<ExpressionTreeNode, int> MakeIndexedNode(ExpressionTreeNode n, int index)
        {
            return new IndexedNode<ExpressionTreeNode, int>(n, index);
        }
        static ExpressionTreeNode GetIndexedNode(IndexedNode<ExpressionTreeNode, int> v)
        {
            return v.n;
        }
        static int GetIndexedNodeIndex(IndexedNode<ExpressionTreeNode, int> v)
        {
            return v.index;
        }
        static bool IsNotNop(InstructionNode ins)
        {
            return !ins.IsNop();
        }
        static ExpressionTreeNode CopyNode(ExpressionTreeNode p)
        {
            return p.DeepCopy();
        }
        
        /// <summary>
        /// Holds the options of a differentiation request: which Jacobian transform to apply and
        /// the batch and window dimension arrays that some modes need.
        /// </summary>
        public sealed class DiffOptions
        {
            /// <summary>
            /// Stays at the enum's default value unless a `mode` option parses; ToExpressionArray
            /// treats `none` as unset.
            /// </summary>
            public JacobianTransform.Modes jacobianTransformMode;
            /// <summary>
            /// Each of the three arrays stays null until its option is given, and Validate and
            /// ExpandVector use null to mean "not given".
            /// </summary>
            public int[] batchDimensions;
            public int[] windowSizeMin;
            public int[] windowSizeMax;

            static CoreUtils.MappingFunction<ExpressionTreeNode, int> dimsMapper = (ExpressionTreeNodeExt.GetConstantIntValue);
            static CoreUtils.MappingFunction<ExpressionTreeNode, int> minMapper = (ExpressionTreeNodeExt.GetConstantIntValue);
            static CoreUtils.MappingFunction<ExpressionTreeNode, int> maxMapper = (ExpressionTreeNodeExt.GetConstantIntValue);
            static Func<string, string> lowerCaseSelector = (v => v.ToLower());

            private DiffOptions()
            { }

            public DiffOptions(DiffOptions parentOptions)
            { }

            private void ParseParameter(string optionName, ExpressionTreeNode val)
            {
                switch (optionName)
                {
                    case "mode":
                        string mode = val.symbol.value.ToString();
                        // Parsing ignores case, so `Batched_MM` selects batched_mm; on failure
                        // TryParse also resets the out field to the enum default before the throw.
                        if(!Enum.TryParse<JacobianTransform.Modes>(mode, true, out jacobianTransformMode))
                            throw new AutoDiffException("Invalid mode: `{0}`. The following options are allowed: {1}", mode, string.Join("', '",
                                Enum.GetNames(typeof(JacobianTransform.Modes)).Select(v => v.ToLower())));
                        break;
                    case "dims":
                        // Only a constant vector is accepted; for `dims:=[2,3]` each child is read
                        // as a constant int, giving {2, 3}. A repeated key overwrites the earlier
                        // array.
                        if (val.IsConstantVector())
                            batchDimensions = val.children.Map(ExpressionTreeNodeExt.GetConstantIntValue); // convert the expression back into an int[]
                        else
                            throw new AutoDiffException("Invalid option: " + optionName);
                        break;
                    case "min":
                        if (val.IsConstantVector())
                            windowSizeMin = val.children.Map(ExpressionTreeNodeExt.GetConstantIntValue); // convert the expression back into an int[]
                        else
                            throw new AutoDiffException("Invalid option: " + optionName);
                        break;
                    case "max":
                        if (val.IsConstantVector())
                            windowSizeMax = val.children.Map(ExpressionTreeNodeExt.GetConstantIntValue); // convert the expression back into an int[]
                        else
                            throw new AutoDiffException("Invalid option: " + optionName);
                        break;
                    default:
                        // Any key other than mode, dims, min or max is rejected.
                        throw new AutoDiffException("Invalid option: " + optionName);
                }
            }

            /// <summary>
            /// Builds options from a cell vector whose children are either `key:=value` assignments
            /// or a spread of a constant object, then validates the combined result once at the
            /// end, so the order of the keys does not matter.
            /// </summary>
            public static DiffOptions Parse(ExpressionTreeNode node)
            {
                DiffOptions options = new DiffOptions();
                // A missing (null) or non-vector node or an empty vector leaves every option at its
                // default and skips validation, so the mode stays at the enum's default value.
                if (node != null && node.IsCellVectorExpr() && node.children.Length > 0)
                {
                    foreach (var param in node.children)
                    {
                        if (param.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
                        {
                            // The left child of the assignment supplies the option name and the
                            // right child its value.
                            options.ParseParameter(param.children[0].GetVariableName(), param.children[1]);
                        }
                        else if (param.symbol.IsOperator(OperatorTypes.OP_SPREAD))
                        {
                            // A spread is accepted only if its type carries a compile-time
                            // constant; each member of that constant object becomes one option,
                            // with its value turned back into an expression.
                            var constDescriptor = ExpressionCompiler.TypeInfoFromValue(param.type);
                            if (constDescriptor.constantValue != null)
                            {
                                var cons = (QObject)constDescriptor.constantValue.Value;
                                foreach (string paramName in cons)
                                {
                                    options.ParseParameter(paramName, Compiler.Compiler.GetExpressionForConstant(cons[paramName], QTypeInfo.Unspecified));
                                }
                            }
                            else
                            {
                                throw new AutoDiffException("Spread operator can only be applied to a constant parameter packing in this context.");
                            }
                        }
                        else
                        {
                            throw new AutoDiffException("Invalid option specified. Should be key:=value.");
                        }
                    }
                    // Runs only when at least one option was parsed, after every key has been
                    // applied.
                    options.Validate();
                }
                return options;
            }

            /// <summary>
            /// Encodes the options as a vector expression containing assignments.
            /// </summary>
            public ExpressionTreeNode[] ToExpressionArray()
            {
                // Emits each set option as a postfix sequence of name, value and assignment; an
                // unset mode (`none`) and any null array are left out, so an empty result means no
                // options were set.
                List<ExpressionTreeNode> expressions = new List<ExpressionTreeNode>();
                PostFixExpressionBuilder builder = new PostFixExpressionBuilder();

                if (jacobianTransformMode != JacobianTransform.Modes.none)
                {
                    builder.variableRef("mode");
                    builder.constant(jacobianTransformMode.ToString());
                    builder.op(OperatorTypes.OP_ASSIGN);
                    expressions.Add(builder);
                }

                ExpandVector(builder, expressions, batchDimensions, "dims");
                ExpandVector(builder, expressions, windowSizeMin, "min");
                ExpandVector(builder, expressions, windowSizeMax, "max");

                return expressions.ToArray();
            }

            void ExpandVector(PostFixExpressionBuilder builder, List<ExpressionTreeNode> list, int[] vector, string vectorName)
            {
                if (vector != null)
                {
                    // For dims {2,3} the postfix sequence is `dims`, 2, 3, a two-element vector
                    // constructor, then the assignment, which reads as `dims:=[2,3]`.
                    builder.variableRef(vectorName);

                    foreach (var i in vector)
                    {
                        builder.constant(i);
                    }

                    // The vector constructor takes the element count, so it must follow the
                    // element constants.
                    builder.vectorCtor(vector.Length);
                    builder.op(OperatorTypes.OP_ASSIGN);
                    list.Add(builder);
                }
            }

            /// <summary>
            /// Ensures that all matrix dimensions are set or throws an exception otherwise.
            /// </summary>
            public void Validate()
            {
                // check mandatory parameters
                switch (jacobianTransformMode)
                {
                    // batched_mm needs only `dims`; the convolution modes below need `dims`, `min`
                    // and `max`. Only presence is checked, not array lengths, and any other mode
                    // passes without checks.
                    case JacobianTransform.Modes.batched_mm:
                        if (batchDimensions == null)
                        {
                            throw new AutoDiffException("Jacobian transform/batched_mm: `dims` parameter is missing!");
                        }
                        break;
                    case JacobianTransform.Modes.toeplitz_conv:
                    case JacobianTransform.Modes.circular_conv:
                    case JacobianTransform.Modes.mirror_conv:
                    case JacobianTransform.Modes.clamp_conv:
                        if (batchDimensions == null)
                        {
                            throw new AutoDiffException("Jacobian transform/{0}: `dims` parameter is missing!", jacobianTransformMode.ToString());
                        }
                        if (windowSizeMin == null)
                        {
                            throw new AutoDiffException("Jacobian transform/{0}: `min` parameter is missing!", jacobianTransformMode.ToString());
                        }
                        if (windowSizeMax == null)
                        {
                            throw new AutoDiffException("Jacobian transform/{0}: `max` parameter is missing!", jacobianTransformMode.ToString());
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Kinds a variable can have in a differentiated function: input argument, output argument
        /// or intermediate.
        /// </summary>
        public enum VariableClassifiers
        {
            InputArg,
            OutputArg,
            IntermediateVar
        }

        /// <summary>
        /// Groups an operator symbol, a flag for whether the operand is on the left-hand side, and
        /// the other argument node.
        /// </summary>
        struct InversionData
        {
            public Symbol op;
            public bool lefthand;
            public ExpressionTreeNode arg;
            public InversionData(Symbol op, bool lefthand, ExpressionTreeNode arg)
            {
                this.op = op;
                this.lefthand = lefthand;
                this.arg = arg;
            }
        }

        /// <summary>
        /// Signature shared by handlers that transform a code block for one function call, given
        /// the argument expressions, the variable to differentiate by, a multiplier variable, a
        /// reduction callback, a context and the options.
        /// </summary>
        delegate CodeBlock CodeTransformHandler(DiffFunction diffFunction, CodeBlock codeBlock, Function function, ExpressionTreeNode[] args, ExpressionTreeNode derivVar, ExpressionTreeNode mulVar, 
            ReductionInfoCallback infoCallback, IContextProvider contextProvider, DiffOptions diffOptions);
        
        /// <summary>
        /// DerivativeScope.DifferentiateVariable has exactly this signature, so it can be bound as
        /// one of these delegates.
        /// </summary>
        internal delegate ExpressionTreeNode DiffProviderDelegate(ExpressionTreeNode expr, ExpressionTreeNode var, TruthValueSystem tvs, DiffOptions diffOptions);

        class NodeArgAccessor
        {
            public ExpressionTreeNode node;

            /// <summary>
            /// Indices are one-based: GetArg(1) returns children[0], and GetArg(0) is out of range.
            /// </summary>
            internal ExpressionTreeNode GetArg(int index)
            {
                return node.children[index - 1];
            }
        }

        class VarReplacer
        {
            public ExpressionTreeNode @var;
            public ExpressionTreeNode op;

            internal void ReplaceVar(ExpressionTreeNode node)
            {
                // On a match the node is overwritten in place, so every parent that holds this
                // node sees the plain variable reference built from var's function name and type
                // info.
                if (node.Equals(@var))
                {
                    node.CopyFrom(ExpressionTreeNodeUtils.MakeVariableRef(@var.GetFunctionName(),  @var.TypeInfo));
                }
            }
        }

        class DerivationFailureCheck
        {
            public bool[] dependsOnDerivVar;

            internal bool IsFailedDependent(IndexedDerivative<int, ExpressionTreeNode> d)
            {
                // Flags an entry whose slot depends on the derivation variable but whose
                // derivative value IsDerivationSuccessful rejects; entries that do not depend on
                // it are never flagged.
                return dependsOnDerivVar[d.index] && !IsDerivationSuccessful(d.derivVal);
            }
        }

        class OperandAccessCheck
        {
            public int i;
            public VarReplacer replacer;


            internal bool AccessesVariable(string v)
            {
                // True as soon as the i-th operand of replacer.op yields one access of variable v.
                return CodeBlock.EnumVariableAccesses(replacer.op.children[i], v).Any();
            }
        }

        class FunctionProviderScope
        {
            public AutoDiffProvider provider;
            public IContextProvider contextProvider;
            public CodeBlock GetProvidedCodeBlock(string funcName)
            {
                // Forwards to the provider's FunctionProvider with the stored context, so only the
                // function name is needed at the call site.
                return provider.FunctionProvider(contextProvider, funcName);
            }
        }

        class DerivativeScope
        {
            public string derivVarName;
            public Dictionary<string, ExpressionTreeNode> derivativeMap;

            internal bool IsNotDerivVar(ExpressionTreeNode arg)
            {
                // The (string) cast throws if the symbol's value is a non-string object.
                return (string)arg.symbol.value != derivVarName;
            }

            internal bool IsDerivVar(ExpressionTreeNode arg)
            {
                return (string)arg.symbol.value == derivVarName;
            }

            /// <summary>
            /// Returns the derivative of a variable or indexed-variable reference expr with respect
            /// to var, or null when the pair of symbol kinds is not one of the three handled here.
            /// </summary>
            internal ExpressionTreeNode DifferentiateVariable(ExpressionTreeNode expr, ExpressionTreeNode var, TruthValueSystem tvs, DiffOptions options)
            {
                // attempt to compute the derivative df/dx, where f = x_i(...) and v = y_j(...)
                if (expr.symbol.type == SymbolTypes.ArrayIndexer && var.symbol.type == SymbolTypes.ArrayIndexer)
                {
                    string exprName = expr.GetVariableName();
                    string varName = var.GetVariableName();

                    if (varName == exprName)
                    {
                        // With one index, x[i] by x[j] gives delta(i - j): the result is one only
                        // where the indices coincide.
                        if (expr.children.Length == 1)
                        {
                            // if the expression evaluates to the vector notation, we have to check for equality of individual elements as
                            // expressed through the delta function.
                            return ExpressionTreeNodeUtils.MakeFunctionExpr(DeltaFunction, QTypeInfo.Scalar, new ExpressionTreeNode[] { expr.children[0].Subtract(var.children[0]) });
                        }
                        else
                        {
                            // otherwise use the product notation
                            var deltaLookup = new ExpressionTreeNode[expr.children.Length];
                            // With several indices each position is paired with the same position
                            // of var, so x[i,k] by x[j,l] gives delta(i - j) * delta(k - l).
                            for (int i = 0; i < expr.children.Length; i++)
                            {
                                deltaLookup[i] = ExpressionTreeNodeUtils.MakeFunctionExpr(DeltaFunction, QTypeInfo.Scalar, new ExpressionTreeNode[] { expr.children[i].Subtract(var.children[i]) });
                            }
                            return ExpressionTreeNodeUtils.Multiply(deltaLookup, QTypeInfo.Scalar);
                        }
                    }
                    else
                    {
                        ExpressionTreeNode node;
                        // If we can get the derivative of an intermediate variable, return it, 
                        // otherwise the variable we want is unrelated...
                        if (derivativeMap.TryGetValue(exprName, out node))
                        {
                            // The stored derivative of another array is re-indexed with expr's own
                            // indices: for y[i] with y mapped to dy, the result is dy[i]. A name
                            // without an entry contributes the constant 0.0.
                            return ExpressionTreeNodeUtils.MakeArrayIndExpr(node, expr.TypeInfo, expr.children);
                        }
                        else
                            return ExpressionTreeNodeUtils.MakeConstant(0.0, false);
                    }
                }
                else if (expr.symbol.type == SymbolTypes.Variable && var.symbol.type == SymbolTypes.ArrayIndexer)
                {
                    // variable refs refer to derivatives, get the variable by name in this case. 
                    string exprName = expr.GetVariableName();
                    string varName = var.GetVariableName();

                    ExpressionTreeNode node;
                    // A plain variable taken with respect to an indexed variable uses the stored
                    // derivative as is, without indexing.
                    if (derivativeMap.TryGetValue(exprName, out node))
                    {
                        return node;
                    }
                    else
                    {
                        return ExpressionTreeNodeUtils.MakeConstant(0.0, false);
                    }
                }
                else if (expr.symbol.type == SymbolTypes.Variable && var.symbol.type == SymbolTypes.Variable)
                {
                    // variable refs refer to derivatives, get the variable by name in this case. 
                    string exprName = expr.GetVariableName();
                    string varName = var.GetVariableName();

                    if (varName == exprName)
                    {
                        // A plain variable with respect to itself gives 1.0; any other name gives
                        // its stored derivative or 0.0.
                        return ExpressionTreeNodeUtils.MakeConstant(1.0, false);
                    }
                    else
                    {
                        ExpressionTreeNode node;
                        if (derivativeMap.TryGetValue(exprName, out node))
                        {
                            return node;
                        }
                        else
                        {
                            return ExpressionTreeNodeUtils.MakeConstant(0.0, false);
                        }
                    }
                }
                return null;
            }
        }

        class DependencyScope
        {
            public Dictionary<ExpressionTreeNode, int> derivVarsDict;
            public Dictionary<ExpressionTreeNode, ulong> dependentVariables;
            public HashSet<ExpressionTreeNode> outputVars;
            public IContextProvider contextProvider;

            internal bool IsTracked(ExpressionTreeNode n)
            {
                // A node counts as tracked if it is a derivation variable, a dependent variable
                // or, when outputVars is not null, an output variable.
                return derivVarsDict.ContainsKey(n) || dependentVariables.ContainsKey(n) || (outputVars != null && outputVars.Contains(n));
            }

            internal bool IsTrackedByName(ExpressionTreeNode n)
            {
                return
                    derivVarsDict.ContainsKey(AutoDiffProvider.GetVariableName(n)) || 
                    dependentVariables.ContainsKey(AutoDiffProvider.GetVariableName(n)) || 
                    (outputVars != null && outputVars.Contains(AutoDiffProvider.GetVariableName(n)));
            }

            /// <summary>
            /// Its (accumulator, node) signature suits a fold over nodes into one ulong mask.
            /// </summary>
            internal ulong AccumulateFlags(ulong val, ExpressionTreeNode n)
            {
                int d;
                // A derivation variable contributes its own bit: index 3 ORs in 8. The lookup
                // checks derivVarsDict first, so a name found there never uses dependentVariables.
                if (derivVarsDict.TryGetValue(AutoDiffProvider.GetVariableName(n), out d))
                {
                    return val | (1UL << d);
                }
                else
                {
                    ulong postflag;
                    if(dependentVariables.TryGetValue(AutoDiffProvider.GetVariableName(n), out postflag))
                    {
                        // A dependent variable contributes its whole stored mask, so the
                        // dependencies it carries pass on to the result.
                        return val | postflag;
                    }
                }
                // Unknown names leave the mask unchanged.
                return val; 
            }

            internal ExpressionTreeNode ResolveVariable(ExpressionTreeNode p)
            {
                return AutoDiffProvider.GetVariableName(p, contextProvider);
            }
        }

        class SuspiciousAccessMatcher
        {
            public VarNameHolder holder;
            public string suspiciousAccessVarName;

            internal bool Matches(ExpressionTreeNode ass)
            {
                // Tests the assignment target: the name of an indexed or plain variable is written
                // into the shared holder as a side effect, and the match compares that name with
                // suspiciousAccessVarName. The || stops at the first test that succeeds.
                return (ass.children[0].IsArrayIndexer(out holder.varName) || ass.children[0].IsVariableRef(out holder.varName)) && suspiciousAccessVarName == holder.varName;
            }
        }

        class IteratorDependencyFilter
        {
            public IEnumerable<ExpressionTreeNode> outerIterators;
            public AutoDiffProvider provider;

            internal bool DoesNotDependOnAllIterators(ExpressionTreeNode p)
            {
                // Keeps nodes that do not depend on every one of the outer iterators, by negating
                // the provider's check.
                return !provider.DependsOnAllIterators(p, outerIterators);
            }
        }

        class VarNameHolder
        {
            /// <summary>
            /// Written by SuspiciousAccessMatcher.Matches, so after each call it holds the name of
            /// the last assignment target it recognized.
            /// </summary>
            public string varName;
        }

        class OccurrenceScope
        {
            public string varName;
            public ExpressionTreeNode varOccurence;
            public ExpressionTreeNode varFactor;

            internal IEnumerable<ExpressionTreeNode> EnumAccesses(ExpressionTreeNode u)
            {
                // Lists every access of varName within u; HasAccess below only asks whether there
                // is at least one.
                return CodeBlock.EnumVariableAccesses(u, varName);
            }

            internal bool HasAccess(ExpressionTreeNode u)
            {
                return CodeBlock.EnumVariableAccesses(u, varName).Any();
            }
        }

        class ReorderScope
        {
            public ExpressionTreeNode[] args;

            internal bool IsIndependent(ExpressionTreeNode u)
            {
                // True when FindVariables finds no occurrence of the tracked variable in u;
                // IsIndependentArg below gives the same result.
                return FindVariables(u, occurrence.varName).Any() == false;
            }
            public OccurrenceScope occurrence;

            internal bool ContainsOccurrence(ExpressionTreeNode p)
            {
                // Treats p as a sequence of nodes and checks, with default equality, whether the
                // recorded occurrence is one of its elements.
                return Enumerable.Contains(p, occurrence.varOccurence);
            }

            internal string GetArgName(int index)
            {
                return args[index].GetVariableName();
            }
            /// <summary>
            /// Reads a child of the factor recorded in the occurrence scope, which must be set
            /// before this call.
            /// </summary>
            internal ExpressionTreeNode GetFactorChild(int index)
            {
                return occurrence.varFactor.children[index];
            }

            internal bool IsIndependentArg(ExpressionTreeNode u)
            {
                return !FindVariables(u, occurrence.varName).Any();
            }
        }
    }
}
