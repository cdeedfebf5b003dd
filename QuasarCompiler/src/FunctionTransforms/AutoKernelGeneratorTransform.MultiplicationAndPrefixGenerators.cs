/*
 * Generates kernel code for three kinds of matched expressions: matrix products (looped or fully
 * unrolled), a three-operand vector–matrix–vector product, and cumulative prefix operations such
 * as cumsum. Each generator overrides hooks of its base class. Initialize reads operand types from
 * the matched tree. ExpandExpression and GenerateSizeAssertions derive and check operand sizes.
 * PlaceExpression rewrites the kernel body around the per-element position variable "pos", and
 * PlaceParallelDo emits the parallel_do call that runs the kernel. The variable named by
 * OUTPUT_ARG_NAME is shared by the kernel arguments, the output setup and the generated body.
 */
using System;
using System.Collections.Generic;

using static Quasar.Compiler.InstructionNodes;
using Quasar.TypeSystem;
using Quasar.Computations;
using static Quasar.Computations.CoreUtils;
using Quasar.Computations.Math;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.FunctionTransforms
{
    public partial class AutoKernelGeneratorTransform : FunctionTransformBase
    {
        private sealed partial class MatrixMultiplicationGenerator : GeneratorBase
        {
            /// <summary>
            /// Rewrites both product operands so that each is indexed by the kernel position and
            /// the summation index. It then emits either an unrolled sum or a clone of the
            /// algorithm's template. The inner dimension comes from the left operand's size: for a
            /// size vector it is element 1, and a scalar size is used directly. Example: a left
            /// size of [4,3] gives outerDim = [4,3][1]; if that resolves to the constant 3, a
            /// MatrixMatrix product is unrolled into three terms.
            /// </summary>
            protected override void PlaceExpression(CodeBlock snippet, ExpressionTreeNode root)
            {
                // exprL is the right-hand child of root. Its children[0] and children[1] are the
                // two product operands, which are rewritten in place below.
                var exprL = root.children[1];

                ExpressionTreeNode outerDim;

                if (!Utils_II.IsScalar(leftDimExpr.TypeInfo))
                {
                    outerDim = ExpressionTreeNodeUtils.MakeArrayIndExpr(leftDimExpr, QTypeInfo.Int, new[] { ExpressionTreeNodeUtils.MakeConstant(1) });
                }
                else
                {
                    outerDim = leftDimExpr;
                }

                int unrollDim;
                // Unrolling needs the inner dimension to be a compile-time integer no larger than
                // 8. Otherwise unrollDim is ignored and the template's loop runs over $dims.
                bool unroll = outerDim.IsConstantInt(out unrollDim) && unrollDim <= 8;

                CodeBlock prodExpr;
                switch (this.mmAlgorithm)
                {
                    case MMAlgorithms.MatrixMatrix:
                    case MMAlgorithms.MatrixMatrixRed:
                    case MMAlgorithms.ColVecRowVec:
                        {
                            // The summation index comes from MakeK for two of the algorithms.
                            // MatrixMatrixRed instead uses the third position component pos[2], so
                            // its summation index is part of the kernel position.
                            ExpressionTreeNode kExpr = this.mmAlgorithm != MMAlgorithms.MatrixMatrixRed ? MakeK() : MakePos(2);

                            Dictionary<string, ExpressionTreeNode> substPosExprL;
                            // A two-dimensional left operand is indexed by the pair (row, k). The
                            // row is pos[0], or the unindexed pos when the product expression is
                            // not two-dimensional.
                            if (leftTypeInfo.max_dims == 2)
                            {
                                substPosExprL = new Dictionary<string, ExpressionTreeNode>
                                {
                                    {
                                        "$pos",
                                        ExpressionTreeNodeUtils.MakeVectorExpr(TypeUtils.VectorType(2, true),
                                            new ExpressionTreeNode[] { exprL.TypeInfo.max_dims != 2 ? MakePos() : MakePos(0), kExpr })
                                    }
                                };
                            }
                            else
                            {
                                // A one-dimensional left operand is indexed by k alone, except for
                                // ColVecRowVec, where it takes the row position and no summation
                                // index.
                                substPosExprL = new Dictionary<string, ExpressionTreeNode>
                                {
                                    {
                                        "$pos",
                                        this.mmAlgorithm != MMAlgorithms.ColVecRowVec
                                            ? kExpr
                                            : (exprL.TypeInfo.max_dims != 2 ? MakePos() : MakePos(0))
                                    }
                                };
                            }

                            Dictionary<string, ExpressionTreeNode> substPosExprR;
                            // The right operand mirrors the left. A two-dimensional one is indexed
                            // by (k, column), where the column is pos[1] or the unindexed pos. A
                            // one-dimensional one takes k for the two MatrixMatrix variants and
                            // the column position otherwise.
                            if (rightTypeInfo.max_dims == 2)
                            {
                                substPosExprR = new Dictionary<string, ExpressionTreeNode>
                                {
                                    {
                                        "$pos",
                                        ExpressionTreeNodeUtils.MakeVectorExpr(TypeUtils.VectorType(2, true),
                                            new ExpressionTreeNode[] { kExpr, exprL.TypeInfo.max_dims != 2 ? MakePos() : MakePos(1) })
                                    }
                                };
                            }
                            else
                            {
                                substPosExprR = new Dictionary<string, ExpressionTreeNode>
                                {
                                    {
                                        "$pos",
                                        this.mmAlgorithm != MMAlgorithms.MatrixMatrixRed && this.mmAlgorithm != MMAlgorithms.MatrixMatrix
                                            ? (exprL.TypeInfo.max_dims != 2 ? MakePos() : MakePos(1))
                                            : kExpr
                                    }
                                };
                            }

                            var substVarPos = new Dictionary<string, string> { { "pos", "$pos" } };

                            // Existing references to pos are first renamed to the placeholder $pos
                            // and only then replaced by the position expressions. In the reverse
                            // order, the pos references inside the inserted index expressions
                            // would also be renamed and stay unresolved.
                            CodeBlock.SubstituteVariables(substVarPos, exprL);
                            CodeBlock.SubstituteExpressions(substPosExprL, exprL.children[0], false, false);
                            CodeBlock.SubstituteExpressions(substPosExprR, exprL.children[1], false, false);
                        }
                        break;
                }

                // The unrolled form builds out[pos] = e0 + e1 + ... directly, without a template.
                // The output indexer is pushed first so that the final assign stores into it.
                if (this.mmAlgorithm == MMAlgorithms.MatrixMatrix && unroll)
                {
                    var pfb = new PostFixExpressionBuilder();
                    pfb.variableRef("pos");
                    pfb.arrayIndexer(OUTPUT_ARG_NAME, 1);
                    // In postfix, an add follows each term after the first, so for unrollDim 3 the
                    // stack evaluates as (e0 + e1) + e2.
                    for (int u = 0; u < unrollDim; u++)
                    {
                        // Each term needs its own deep copy because substitution mutates the tree,
                        // and exprL must stay untouched for the next value of u.
                        var exprClone = exprL.DeepCopy();
                        CodeBlock.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode>() { { "$k", ExpressionTreeNodeUtils.MakeConstant(u) } }, exprClone, false, false);
                        pfb.val(exprClone);
                        if (u > 0)
                        {
                            pfb.add();
                        }
                    }
                    pfb.assign();

                    prodExpr = new CodeBlock(true);
                    prodExpr.AppendExpressionInstruction(this.line_number, (ExpressionTreeNode)pfb);
                }
                else
                {
                    // The template at index (int)mmAlgorithm is cloned, so the enum values must
                    // match the order of templates. The placeholders receive a zero of the
                    // result's kind, the rewritten product, the inner dimension, the unroll flag
                    // and the output variable.
                    prodExpr = (CodeBlock)templates[(int)this.mmAlgorithm].Clone();
                    prodExpr.SubstituteExpressions(
                        new Dictionary<string, ExpressionTreeNode>
                    {
                        { "$initval", this.match.TypeInfo.typeSpec != QValue.Types.QVT_COMPLEXSCALAR && this.match.TypeInfo.typeSpec != QValue.Types.QVT_COMPLEXSCALAR ? ExpressionTreeNodeUtils.MakeConstant(0d, false) : ExpressionTreeNodeUtils.MakeConstant(new Complex(0d)) },
                        { "$expr", exprL },
                        { "$dims", outerDim },
                        { "$unroll", ExpressionTreeNodeUtils.MakeConstant(unroll) },
                        { "$out", ExpressionTreeNodeUtils.MakeVariableRef(OUTPUT_ARG_NAME, match.TypeInfo) }
                    }, true, false, false, false);
                }
                prodExpr.SetLineNumber(this.line_number);
                // Constant indices into position vectors can now be folded. Branches left with
                // constant conditions are removed, and the substituted $unroll flag is such a
                // constant.
                prodExpr.OptimizeConstantVectorIndices(null);
                prodExpr.EliminateDeadBranches(null);
                prodExpr.SetAutoGenerated();
                snippet.AppendBlock(prodExpr);
            }

            /// <summary>
            /// Emits the parallel_do call in postfix form. With a kernel return value it builds out
            /// = parallel_do(dims, vars..., kernel). Without one, out is passed as an argument
            /// right after dims and no assignment is made.
            /// </summary>
            protected override void PlaceParallelDo(CodeBlock snippet, Function kernelFuncDef)
            {
                var pfb = new PostFixExpressionBuilder();
                // When out is the assignment target it must be pushed before any call argument,
                // which is why it appears on two separate branches.
                if (has_kernel_retval)
                {
                    pfb.variableRef(OUTPUT_ARG_NAME);
                }

                pfb.val(this.GetParallelDoDimExpr());
                if (!has_kernel_retval)
                {
                    pfb.variableRef(OUTPUT_ARG_NAME);
                }

                // Free variables of the match are passed in the order of match.variables.Keys, and
                // that order must match the kernel's argument list.
                foreach (var nv in match.variables.Keys)
                {
                    pfb.variableRef(nv);
                }

                pfb.variableRef(kernelFuncDef.descriptor.name);

                // The argument count is taken from the kernel descriptor's input arguments plus
                // one, not from the number of values pushed above.
                pfb.function("parallel_do", 1 + kernelFuncDef.descriptor.inArgs.Length);
                if (has_kernel_retval)
                {
                    pfb.assign();
                }
                snippet.AppendExpressionInstruction(this.autoKernelLineNumber, (ExpressionTreeNode)pfb);
            }

            /// <summary>
            /// These values double as indices into templates in PlaceExpression, so renumbering
            /// them changes which template is cloned.
            /// </summary>
            enum MMAlgorithms
            {
                MatrixMatrix = 0,
                MatrixMatrixRed = 1,
                ColVecRowVec = 2,
                RowVecColVec = 3
            }
        }

        /// <summary>
        /// Generates a kernel for a product of three operands, grouped either as (a*b)*c or
        /// a*(b*c). Each position (i,j) of the middle operand's 2-D iteration space adds
        /// a[i]*B[i,j]*c[j] to the output, which the host function sets to zero first.
        /// </summary>
        private sealed class VectorMatrixVectorMultiplicationGenerator : GeneratorBase
        {
            /// <summary>
            /// Size vectors of each operand, as returned by base.ExpandExpression.
            /// </summary>
            ExpressionTreeNode[] leftDims, middleDims, rightDims;
            /// <summary>
            /// Deep copies of the base's dimExpr, saved after each operand is expanded.
            /// </summary>
            ExpressionTreeNode leftDimExpr, middleDimExpr, rightDimExpr;

            QTypeInfo leftTypeInfo, middleTypeInfo, rightTypeInfo;
            /// <summary>
            /// True when the match's first child is itself a multiplication, meaning the grouping
            /// is (a*b)*c. It selects the tree paths that hold the three operands in Initialize,
            /// ExpandExpression and PlaceExpression.
            /// </summary>
            bool leftUnbalanced;

            /// <summary>
            /// The kernel body only accumulates, so correctness depends on BeginHostFunction
            /// zeroing the output beforehand.
            /// </summary>
            static readonly CodeBlock template = new CodeBlock("$out += $expr");
            public VectorMatrixVectorMultiplicationGenerator(Compiler compiler, ExpressionTreeNode match, ExpressionTreeNode searchExpr, LineNumberRange line_number,
                InstructionNode insertionPoint, bool addToGlobalContext, bool isHostFunction, bool performChecks,
                bool autoInlining, bool reportInfoAndWarnings, GenerateReductionModes generateReduction, int simdWidth,
                string candidateName, IContextProvider contextProvider, GeneratorTypes generatorType)
                : base(compiler, match, searchExpr, line_number, insertionPoint, addToGlobalContext, isHostFunction, performChecks, autoInlining, reportInfoAndWarnings, generateReduction, simdWidth, candidateName, contextProvider, generatorType)
            {
                
            }

            /// <summary>
            /// Fixes a two-dimensional iteration space with an output, then reads the three operand
            /// types along whichever grouping the match uses.
            /// </summary>
            public override void Initialize()
            {
                base.Initialize();
                dimensionality = 2;
                has_output = true;
                leftUnbalanced = match.children[0].symbol.IsOperator(OperatorTypes.OP_MULTIPLY);
                if (leftUnbalanced)
                {
                    leftTypeInfo = match.children[0].children[0].TypeInfo;
                    middleTypeInfo = match.children[0].children[1].TypeInfo;
                    rightTypeInfo = match.children[1].TypeInfo;
                }
                else
                {
                    leftTypeInfo = match.children[0].TypeInfo;
                    middleTypeInfo = match.children[1].children[0].TypeInfo;
                    rightTypeInfo = match.children[1].children[1].TypeInfo;
                }
            }

            protected override void AppendCustomKernelFunctionArgs(FunctionDescriptor kfd, List<ArgumentDecl> inArgs, List<ArgumentDecl> outArgs)
            {
                // The output is declared as an output argument and also added to the closure
                // variables flagged as the kernel output. Each declaration gets its own copy of
                // the match type info.
                outArgs.Add(CreateArgumentDecl(OUTPUT_ARG_NAME, match.TypeInfo.Copy()));
                kfd.closureVars.AddField(new TypedFieldInfo(OUTPUT_ARG_NAME, match.TypeInfo.Copy()) { flags = TypedFieldFlags.KernelOutputArgument });
            }

            /// <summary>
            /// Builds out[pos] = match, which places the product at root.children[1].
            /// ExpandExpression and PlaceExpression look for it there.
            /// </summary>
            protected override ExpressionTreeNode GetRootExpression()
            {
                var exprBuilder = new PostFixExpressionBuilder();
                exprBuilder.variableRef("pos");
                exprBuilder.arrayIndexer(OUTPUT_ARG_NAME, 1);
                exprBuilder.val(match);
                exprBuilder.assign();
                return (ExpressionTreeNode)exprBuilder;
            }

            /// <summary>
            /// After the base's host prologue, sets out to zero so that the kernel's += starts from
            /// zero. Complex results get a complex zero and all others get 0.0.
            /// </summary>
            public override void BeginHostFunction(CodeBlock snippet, out Function hostFunctionDef)
            {
                base.BeginHostFunction(snippet, out hostFunctionDef);
                var exprBuilder = new PostFixExpressionBuilder();
                exprBuilder.variableRef(OUTPUT_ARG_NAME);
                if (Utils_II.IsComplexScalar(match.TypeInfo))
                {
                    exprBuilder.constant(new Complex(0d));
                }
                else
                {
                    exprBuilder.constant(0d);
                }
                exprBuilder.assign();
                snippet.AppendExpressionInstruction(this.autoKernelLineNumber, (ExpressionTreeNode)exprBuilder);
            }

            /// <summary>
            /// Expands each operand with its own number of dimensions. Because
            /// base.ExpandExpression overwrites this.dimExpr on every call, a deep copy is saved
            /// after each call. The iteration space then becomes the middle operand's size, giving
            /// one kernel position per matrix element.
            /// </summary>
            public override void ExpandExpression(CodeBlock snippet, ExpressionTreeNode root, int dimensionality, out ExpressionTreeNode[] _dimensions)
            {
                var children = root.children[1].children;
                if (leftUnbalanced)
                {
                    base.ExpandExpression(snippet, children[0].children[0], children[0].children[0].TypeInfo.max_dims, out leftDims);
                    leftDimExpr = this.dimExpr.DeepCopy();
                    base.ExpandExpression(snippet, children[0].children[1], children[0].children[1].TypeInfo.max_dims, out middleDims);
                    middleDimExpr = this.dimExpr.DeepCopy();
                    base.ExpandExpression(snippet, children[1], children[1].TypeInfo.max_dims, out rightDims);
                    rightDimExpr = this.dimExpr.DeepCopy();
                }
                else
                {
                    base.ExpandExpression(snippet, children[0], children[0].TypeInfo.max_dims, out leftDims);
                    leftDimExpr = this.dimExpr.DeepCopy();
                    base.ExpandExpression(snippet, children[1].children[0], children[1].children[0].TypeInfo.max_dims, out middleDims);
                    middleDimExpr = this.dimExpr.DeepCopy();
                    base.ExpandExpression(snippet, children[1].children[1], children[1].children[1].TypeInfo.max_dims, out rightDims);
                    rightDimExpr = this.dimExpr.DeepCopy();
                }

                this.dimExpr = middleDimExpr;
                _dimensions = new ExpressionTreeNode[] {this.dimExpr};
            }

            /// <summary>
            /// Conditions are chained with and. count holds how many terms are already on the
            /// stack, so the first term is pushed alone and each later one is joined to the
            /// previous. Example: left 1x3, middle 3x4 and right 4x1 produce 3 == 3 and 4 == 4.
            /// </summary>
            protected override void GenerateSizeAssertions(PostFixExpressionBuilder assertionBuilder, ref int count)
            {
                if (leftDims.Length > 1)
                {
                    GenerateSizeAssertions(assertionBuilder, ref count, leftDims, leftDims[0]);
                }
                if (middleDims.Length > 1)
                {
                    GenerateSizeAssertions(assertionBuilder, ref count, middleDims, middleDims[0]);
                }
                if (rightDims.Length > 1)
                {
                    GenerateSizeAssertions(assertionBuilder, ref count, rightDims, rightDims[0]);
                }

                // if left dim. is non-scalar, its second dimension should match the first dimension of the middle arg.
                assertionBuilder.val(leftDimExpr);
                // A scalar left size is compared as is. A size vector contributes its element 1,
                // which is compared with element 0 of the middle size.
                if (!Utils_II.IsScalar(leftDimExpr.TypeInfo))
                {
                    assertionBuilder.constant(1);
                    assertionBuilder.arrayIndexer(1, QTypeInfo.Int);
                }
                assertionBuilder.val(middleDimExpr);
                assertionBuilder.constant(0);
                assertionBuilder.arrayIndexer(1, QTypeInfo.Int);
                assertionBuilder.op(OperatorTypes.OP_EQUAL, QTypeInfo.Int);
                if (count > 0)
                {
                    assertionBuilder.and();
                }
                count++;

                // if right dim. is non-scalar, its first dimension should match the second dimension of the middle arg.
                assertionBuilder.val(rightDimExpr);
                // On the right side, element 0 of a size vector (or a scalar size as is) is
                // compared with element 1 of the middle size.
                if (!Utils_II.IsScalar(rightDimExpr.TypeInfo))
                {
                    assertionBuilder.constant(0);
                    assertionBuilder.arrayIndexer(1, QTypeInfo.Int);
                }
                assertionBuilder.val(middleDimExpr);
                assertionBuilder.constant(1);
                assertionBuilder.arrayIndexer(1, QTypeInfo.Int);
                assertionBuilder.op(OperatorTypes.OP_EQUAL, QTypeInfo.Int);
                if (count > 0)
                {
                    assertionBuilder.and();
                }
                count++;
            }

            /// <summary>
            /// Only registers the output as a local of the match type, and only when a context
            /// provider exists. No allocation is emitted here.
            /// </summary>
            protected override void GenerateOutputMatrix(CodeBlock snippet)
            {
                if (has_output && contextProvider != null)
                {
                    contextProvider.AddLocalVariable(OUTPUT_ARG_NAME, match.TypeInfo);
                }
            }

            /// <summary>
            /// Reference to the whole position as a two-component vector.
            /// </summary>
            static ExpressionTreeNode MakePos()
            {
                return
                    ExpressionTreeNodeUtils.MakeVariableRef("pos", TypeUtils.VectorType(2, true));
            }

            /// <summary>
            /// Single position component pos[index], typed as an integer.
            /// </summary>
            static ExpressionTreeNode MakePos(int index)
            {
                return
                    ExpressionTreeNodeUtils.MakeArrayIndExpr("pos", QTypeInfo.Int, new[] { ExpressionTreeNodeUtils.MakeConstant(index) });
            }

            /// <summary>
            /// Indexes the left operand by pos[0], the middle by the full pos and the right by
            /// pos[1]. As in the matrix generator, pos is renamed to $pos first so that the
            /// inserted pos references stay intact.
            /// </summary>
            protected override void PlaceExpression(CodeBlock snippet, ExpressionTreeNode root)
            {
                // The static template is cloned because SubstituteExpressions changes the block in
                // place.
                var expr = (CodeBlock)template.Clone();
                var prodExpr = root.children[1];

                var substPosExprL = new Dictionary<string, ExpressionTreeNode>() { { "$pos", MakePos(0) } };

                var substPosExprM = new Dictionary<string, ExpressionTreeNode>() { { "$pos", MakePos() } };

                var substPosExprR = new Dictionary<string, ExpressionTreeNode>() { { "$pos", MakePos(1)} };

                var substVarPos = new Dictionary<string, string>{{"pos", "$pos"}};

                CodeBlock.SubstituteVariables(substVarPos, prodExpr);

                if (leftUnbalanced)
                {
                    CodeBlock.SubstituteExpressions(substPosExprL, prodExpr.children[0].children[0], false, false);
                    CodeBlock.SubstituteExpressions(substPosExprM, prodExpr.children[0].children[1], false, false);
                    CodeBlock.SubstituteExpressions(substPosExprR, prodExpr.children[1], false, false);
                }
                else
                {
                    CodeBlock.SubstituteExpressions(substPosExprL, prodExpr.children[0], false, false);
                    CodeBlock.SubstituteExpressions(substPosExprM, prodExpr.children[1].children[0], false, false);
                    CodeBlock.SubstituteExpressions(substPosExprR, prodExpr.children[1].children[1], false, false);
                }

                expr.SubstituteExpressions(
                    new Dictionary<string, ExpressionTreeNode>
                        {
                            {
                                "$initval",
                                match.TypeInfo.typeSpec != QValue.Types.QVT_COMPLEXSCALAR
                                    ? ExpressionTreeNodeUtils.MakeConstant(0)
                                    : ExpressionTreeNodeUtils.MakeConstant(new Complex(0d))
                            },
                            {
                                "$expr",
                                prodExpr
                            },
                            {
                                "$dims",
                                !Utils_II.IsScalar(leftDimExpr.TypeInfo) ?
                                    ExpressionTreeNodeUtils.MakeArrayIndExpr(leftDimExpr, QTypeInfo.Int, new[] { ExpressionTreeNodeUtils.MakeConstant(1) }) :
                                    leftDimExpr
                            },
                            {
                                "$out",
                                ExpressionTreeNodeUtils.MakeVariableRef(OUTPUT_ARG_NAME, match.TypeInfo)
                            }
                        }
                    , true, false, false, false);
                expr.OptimizeConstantVectorIndices(null);
                expr.SetLineNumber(this.line_number);
                expr.SetAutoGenerated();
                snippet.AppendBlock(expr);
            }

            /// <summary>
            /// Always assigns the result: out = parallel_do(dims, vars..., kernel), with the
            /// argument count taken from the kernel's input arguments plus one.
            /// </summary>
            protected override void PlaceParallelDo(CodeBlock snippet, Function kernelFuncDef)
            {
                var pfb = new PostFixExpressionBuilder();

                pfb.variableRef(OUTPUT_ARG_NAME);

                pfb.val(this.GetParallelDoDimExpr());
                foreach (var nv in match.variables.Keys)
                {
                    pfb.variableRef(nv);
                }

                pfb.variableRef(kernelFuncDef.descriptor.name);

                pfb.function("parallel_do", 1 + kernelFuncDef.descriptor.inArgs.Length);
                pfb.assign();
                snippet.AppendExpressionInstruction(this.autoKernelLineNumber, (ExpressionTreeNode)pfb);
            }
        }

        /// <summary>
        /// Generates cumulative kernels in which each output element combines the previous output
        /// element along the prefix dimension with the current value. The assignment is marked with
        /// a kernel_accumulator attribute.
        /// </summary>
        private sealed class ParallelPrefixGenerator : DefaultGenerator
        {
            public ParallelPrefixGenerator(Compiler compiler, ExpressionTreeNode match, ExpressionTreeNode searchExpr, LineNumberRange line_number, InstructionNode insertionPoint, bool addToGlobalContext, bool isHostFunction, bool performChecks, bool autoInlining, bool reportInfoAndWarnings, GenerateReductionModes generateReduction, int simdWidth, string candidateName, IContextProvider contextProvider, GeneratorTypes generatorType) : base(compiler, match, searchExpr, line_number, insertionPoint, addToGlobalContext, isHostFunction, performChecks, autoInlining, reportInfoAndWarnings, generateReduction, simdWidth, candidateName, contextProvider, generatorType)
            {
            }

            int prefixDimension;
            OperatorTypes prefixOp;

            public override void Initialize()
            {
                base.Initialize();

                // With a second argument, the prefix dimension is read from it as a constant
                // integer. Otherwise the last dimension, dimensionality - 1, is used. Example:
                // cumsum on a 2-D array scans dimension 1.
                if (match.children.Length == 2)
                {
                    match.children[1].IsConstantInt(out prefixDimension);
                }
                else
                {
                    prefixDimension = dimensionality - 1;
                }

                // Maps the function name to the combining operator. Any name other than the four
                // listed throws NotSupportedException.
                switch (match.GetFunctionName())
                {
                    case "cumsum":
                        prefixOp = OperatorTypes.OP_ADD;
                        break;
                    case "cumprod":
                        prefixOp = OperatorTypes.OP_MULTIPLY;
                        break;
                    case "cummax":
                        prefixOp = OperatorTypes.OP_MAX;
                        break;
                    case "cummin":
                        prefixOp = OperatorTypes.OP_MIN;
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }

            /// <summary>
            /// When there is an output or a return value, emits out = an uninitialized allocation
            /// of the match type. Only the scalar and complex scalar type specs are handled; others
            /// throw NotImplementedException.
            /// </summary>
            protected override void GenerateOutputMatrix(CodeBlock snippet)
            {
                if (has_output || has_kernel_retval)
                {
                    PostFixExpressionBuilder outAssignBuilder = new PostFixExpressionBuilder();
                    switch(match.TypeInfo.typeSpec)
                    {
                        case QValue.Types.QVT_SCALAR:
                        case QValue.Types.QVT_COMPLEXSCALAR:
                            outAssignBuilder.variableRef(OUTPUT_ARG_NAME, match.TypeInfo);
                            GenerateUninitMemAlloc(outAssignBuilder, match.TypeInfo);
                            outAssignBuilder.op(OperatorTypes.OP_ASSIGN, match.TypeInfo);
                            break;
                        default:
                            throw new NotImplementedException();
                    }

                    snippet.AppendExpressionInstruction(this.autoKernelLineNumber, (ExpressionTreeNode)outAssignBuilder);
                }
                // With a kernel return value, out must also exist as a local in the surrounding
                // context.
                if (has_kernel_retval && this.contextProvider != null)
                {
                    this.contextProvider.AddLocalVariable(OUTPUT_ARG_NAME, this.match.TypeInfo);
                }
            }

            /// <summary>
            /// Marks the snippet end with a kernel_accumulator attribute that names the assignment
            /// target, the atomic form of the operator and the current prefix coordinate. It then
            /// builds target = out[pos shifted back by one along the prefix dimension] op value.
            /// </summary>
            protected override void PlaceExpression(CodeBlock snippet, ExpressionTreeNode root)
            {
                snippet.InsertCodeAttribute(snippet.End, autoKernelLineNumber, new CodeAttribute("kernel_accumulator",
                    new CodeAttributeParameters
                    {
                        { "name", root.children[0] },
                        { "type", ExpressionCompiler.operatorList[(int)Utils_II.ToAtomic(prefixOp)] },
                        { "prefixdim", dimensionality != 1 ? ExpressionTreeNodeUtils.MakeArrayIndExpr("pos",
                        QTypeInfo.Int, new[] { ExpressionTreeNodeUtils.MakeConstant(prefixDimension) }) :
                        ExpressionTreeNodeUtils.MakeVariableRef("pos", QTypeInfo.Int) }
                    }));

                
                var outAccBuilder = new PostFixExpressionBuilder();

                // The operation and the assignment both use root's type.
                QTypeInfo arrayConformedTypeInfo = root.TypeInfo;

                // The target is pushed first so that the final assign stores into it.
                outAccBuilder.val(root.children[0]);

                // For one dimension pos is used as an integer; otherwise component pos[i] is used.
                // The prefix coordinate has 1 subtracted. Example: 2-D with prefixDimension 1
                // gives out[pos[0], pos[1] - 1], and 1-D gives out[pos - 1].
                for (int i = 0; i < dimensionality; i++)
                {
                    if (dimensionality == 1)
                        outAccBuilder.variableRef("pos", QTypeInfo.Int);
                    else
                    {
                        outAccBuilder.constant(i);
                        outAccBuilder.arrayIndexer("pos", 1, QTypeInfo.Int);
                    }
                    if (i == this.prefixDimension)
                    {
                        outAccBuilder.constant(1);
                        outAccBuilder.op(OperatorTypes.OP_SUB, QTypeInfo.Int);
                    }
                }
                outAccBuilder.arrayIndexer(OUTPUT_ARG_NAME, this.dimensionality, TypeUtils.VectorType(dimensionality, true));

                
                outAccBuilder.val(root.children[1]);

                // min and max are emitted as two-argument function calls. Add and multiply are
                // applied as binary operators.
                switch (prefixOp)
                {
                    case OperatorTypes.OP_MIN:
                        outAccBuilder.function("min", 2, arrayConformedTypeInfo);
                        break;
                    case OperatorTypes.OP_MAX:
                        outAccBuilder.function("max", 2, arrayConformedTypeInfo);
                        break;
                    default:
                        outAccBuilder.op(prefixOp, arrayConformedTypeInfo);
                        break;
                }

                outAccBuilder.assign(arrayConformedTypeInfo);

                var assignmentNode = snippet.AppendExpressionInstruction(this.autoKernelLineNumber, (ExpressionTreeNode)outAccBuilder);
                // The built expression is also set as the instruction's optimized expression.
                assignmentNode.OptimizedExpr = assignmentNode.Expr;
            }

            /// <summary>
            /// With an output but no return value, out is passed as an input argument, and a
            /// matrix-typed first input gets the default unchecked access modifier. With a return
            /// value, out becomes an output argument instead.
            /// </summary>
            protected override void AppendCustomKernelFunctionArgs(FunctionDescriptor kfd, List<ArgumentDecl> inArgs, List<ArgumentDecl> outArgs)
            {
                if (has_output && !has_kernel_retval)
                {
                    inArgs.Add(CreateArgumentDecl(OUTPUT_ARG_NAME, match.TypeInfo.Copy()));

                    if(IsMatrixType(inArgs[0].type))
                        SetDefaultUncheckedModifier(ref inArgs[0].type.access_modifier);
                }
                else if (has_kernel_retval)
                {
                    outArgs.Add(CreateArgumentDecl(OUTPUT_ARG_NAME, match.TypeInfo.Copy()));
                }
            }

        }

        private partial class TypedObjectArithmeticGenerator : GeneratorBase
        {
            bool is_atomic_assignment;

            static MappingFunction<int, ExpressionTreeNode> cmm;
            static Func<ExpressionTreeNode, bool> cmn;
            static Func<ExpressionTreeNode, bool> cmo;
        }
    }

}
