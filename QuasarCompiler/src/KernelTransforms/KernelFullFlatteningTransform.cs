using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.Tools;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Quasar.Compiler.KernelTransforms
{
    /* 
     * Handles kernel transforms that rely on the default grid scheduler. Based on static information, the transform detects 
     * multi-dimensional kernels that can be collapsed to uni-dimensional kernels (loop flattening). 
     * 
     * Given that the dimensionality of the kernel is constant (i.e., not dependent on input arguments), it performs a static 
     * analysis of the kernel; looping over all position-dependent expressions, to determine whether they can be transformed into 
     * equivalent univariate expressions through substitution.
     * 
     * Additionally, it also detects when multiple matrix args are synchronized. In such cases, it performs slightly more aggressive 
     * flattening optimizations. For all matrix arguments affected, it replaces expressions of the type "arg[i j k ...]" 
     * with a row-major linear index computed from "pos" and the "$rdim" sizes of the argument.
     */
    [KernelTransform("Kernel full flattening pass")]
    [Requires(typeof(OptimizationPassTransform))]
    [Requires(typeof(StaticBlockSizeOptimizionTransform))]
    [Description(@"Flattens higher dimensional kernels to one dimensional kernels (whenever possible, i.e. when
          all operations are point-wise). This gives computational advantages when the kernels are
          univariate.")]
    sealed class KernelFullFlatteningTransform : KernelTransformBase
    {
        bool autoPerformTiling = true;

        private enum FlatteningModes { Automatic, FullFlattening }
        private sealed class FlatteningParams
        {
            public FlatteningModes flatteningMode;
            public int[] dims;
            public int numDims;
            public bool hasBlkPos;
            public bool hasBlkDim;
            public bool hasBlkIdx;
        }

        private const string DATADIMS_VAR = "$datadims";

        /*
         * Test whether the kernel is suitable for "full-flattening"
         */
        private bool CanDoFullFlattening(KernelTransformData ktd, out ExpressionTreeNode[] _matrixVars, out bool _aggressiveFlattening, out ExpressionTreeNode _strideSetup)
        {
            _matrixVars = null;
            _aggressiveFlattening = false;
            _strideSetup = null;

            // A one-dimensional kernel is already in the target form, so there is nothing to
            // flatten.
            if (ktd.dims == 1)
            {
                ktd.log.Log("The dimensionality of the loop is already 1.");
                return false; //nothing to do!
            }

            //-------------------------------------------------------------------------------------
            //  If there `parallel_do` statement could not be idenitified -> cannot use this transform
            //-------------------------------------------------------------------------------------
            if (ktd.parallelDos.Length == 0)
            {
                ktd.log.Log("`parallel_do` statement could not be identified.");
                return false;
            }

            //-------------------------------------------------------------------------------------
            //  If blkpos/blkidx/blkdim are used, the transform cannot be applied
            //-------------------------------------------------------------------------------------
            if (ktd.function.descriptor.inArgs.Any(arg => KernelFunctionDefs.IsSpecialArg(arg.name) 
                                                                    && arg.name != "pos"))
            {
                ktd.log.Log("Kernel function uses special arguments `blkpos`, `blkdim` or `blkidx` that are not supported by the transform.");
                return false;
            }

            //-------------------------------------------------------------------------------------
            //  Make sure texture arguments are not being used
            //-------------------------------------------------------------------------------------
            if (ktd.function.descriptor.inArgs.Any(arg => IsMatrixTypeButNotComplex(arg.type)
                                                                 && (arg.type.access_modifier &
                                                                 (AccessModifiers.hwtex_nearest | AccessModifiers.hwtex_linear)) != AccessModifiers.none))
            {
                ktd.log.Log("Kernel function uses the hardware texturing unit.");
                return false;
            }

            //-------------------------------------------------------------------------------------
            //  Functions are out of scope for this optimization
            //-------------------------------------------------------------------------------------
            if (ktd.outerFunctionType != FunctionTypes.KernelFunction)
            {
                ktd.log.Log($"This optimization cannot be applied within device functions!");
                return false;
            }

            //-------------------------------------------------------------------------------------
            //  If block dimension has been explicitly specified --> incompatible!
            //-------------------------------------------------------------------------------------
            if (ktd.HasBlockDimensionsSet)
            {
                ktd.log.Log("Cannot perform loop flattening because the block dimensions have explicitly been specified!");
                return false;
            }

            //-------------------------------------------------------------------------------------
            //  Scan the function by checking all "pos" variable references.
            //    1) Make sure they begin with "arg[pos[0] pos[1] ... dim]"
            //    2) Check if first position variable "pos" has been used all by itself 
            //-------------------------------------------------------------------------------------
            try
            {
                // Variable scans below are limited to the kernel body; the finally block pops this
                // range on every return path, including the early ones.
                ktd.codeBlock.PushRange(ktd.kernelBody);

                ExpressionTreeNode[] posInd = GetPositionIndices(ktd.dims);
                var matrixVars = new HashSet<ExpressionTreeNode>(new TypelessExpressionTreeNodeEqualityComparer());
                bool aggressiveFlattening = false;
                bool isFirst = true;
                ExpressionTreeNode strideSetup = null;

                //-------------------------------------------------------------------------------------
                //  Ensure all access patterns of "pos" are compatible with the transformation
                //-------------------------------------------------------------------------------------
                if (!ktd.codeBlock.EnumVariableAccesses("pos").All(p => CheckPositionArgument(ktd, posInd, p, matrixVars, ref strideSetup, ref isFirst, ref aggressiveFlattening)))
                {
                    ktd.log.Log("Kernel function is not suitable for this transform.");
                    return false;
                }

                //-------------------------------------------------------------------------------------
                //  Ensure all direct matrix accesses are flattened...
                //-------------------------------------------------------------------------------------
                foreach (ExpressionTreeNode varName in ktd.function.descriptor.inArgs.Where(arg => Utils_II.IsMatrixType(arg.type) && !arg.type.typeLength.HasValue && !matrixVars.Contains(ExpressionTreeNodeUtils.MakeVariableRef(arg.name))).Select(arg => ExpressionTreeNodeUtils.MakeVariableRef(arg.name, arg.type)))
                {
                    if (ktd.codeBlock.EnumVariableAccesses(varName.GetVariableName()).All(p => p.IsVariableRef() && p?.parent.IsFunction("size") == true))
                        matrixVars.Add(varName);
                }

                //------------------------------------------------------------------------------------
                //  Pass the results back to the caller
                //------------------------------------------------------------------------------------
                _aggressiveFlattening = aggressiveFlattening;
                _matrixVars = matrixVars.ToArray();
                _strideSetup = strideSetup;

                // Any remaining use of a flattened matrix other than a call, a size() query or a
                // code attribute would still assume the original shape, so the kernel is rejected.
                ExpressionTreeNode problematicStatement = ktd.codeBlock.EnumVariableAccesses(null).FirstOrDefault(p => matrixVars.Contains(ExpressionTreeNodeUtils.MakeVariableRef(p.GetVariableName())) && p.symbol.type != SymbolTypes.Function && !(p.IsVariableRef() && p?.parent.IsFunction("size") == true) && !p.Root.IsCodeAttribute());
                if (problematicStatement != null)
                {
                    ktd.log.Log("Kernel function is not suitable for this transform. Reason: expression `{0}` does not permit flattening.", problematicStatement);
                    return false;
                }

                // Closure matrices are bound outside the argument list, so their types and "$rdim"
                // sizes cannot be rewritten here.
                if (_matrixVars.Any(varName => IsClosureVariable(ktd, varName.GetVariableName()))) // Matrix Types with closure modifier are always constant during launch time
                {
                    ktd.log.Log("Kernel function should not have closure variables for this transform (`{0}`).Consider enabling " +
                        "the closure variable promotion transform.", String.Join("`, `", _matrixVars.Where(varName => IsClosureVariable(ktd, varName.GetVariableName()))));
                    return false; //cannot proceed with closure args... 
                }

                //-------------------------------------------------------------------------------------
                //  Check whether `parallel_do` statement supports simple flattening
                //-------------------------------------------------------------------------------------
                for (int i = 0; i < ktd.NumParallelDoExpr; i++)
                {
                    ExpressionTreeNode parallelDo = ktd.GetParallelDoExpr(i);
                    ExpressionTreeNode datadims = parallelDo.children[0];
                    // Accepted datadims forms are size(x), size(x, 0..dims-1), or a vector
                    // [size(x,0) size(x,1) ...] or one made only of constants.
                    if (!datadims.IsFunction("size", 1))
                    {
                        if (!datadims.IsFunction("size", 2) || !datadims.children[1].IsConstantSequence(0, ktd.dims - 1)) //case b [size(d,3),size(d,2)]
                        {
                            //    datadims format is wrong!
                            if (!datadims.IsVectorExpr() ||
                                datadims.children.Length != ktd.dims ||
                                (!datadims.children.Select((c, index) => c.IsFunction("size", 2)
                                                                       && c.children[1].IsConstantScalarWithValue(index))
                                                                       .All(x => x) &&
                                 !datadims.children.Select((c, index) => c.IsConstantScalar()).All(x => x)))
                            {
                                ktd.log.Log("The data dimensions passed to the `parallel_do` function should be either a `size()` function applied to the input data, or a vector constructor [...].");
                                return false;
                            }
                        }
                    }

                    // For the size(x) forms, x must be a local variable that is also passed to
                    // parallel_do; its position there, minus one for the datadims slot, must map
                    // to the kernel argument with the same name.
                    if (!datadims.IsVectorExpr())
                    {
                        //   if we cannot directly replace it, make sure it is just going to be possible to tack the "parent" matrix...
                        ExpressionTreeNode firstDatadim = datadims.children[0]; //because the if above, this MUST be an expression "size(argname)"
                        if (firstDatadim.symbol.type != SymbolTypes.Variable)
                            return false;
                        string targetVarName = (string)firstDatadim.symbol.value;
                        int cIndex = Array.FindIndex(parallelDo.children, v => v.IsVariableRefWithName(targetVarName));
                        if (cIndex <= 0)
                        {
                            ktd.log.Log("The data dimensions passed to the `parallel_do` function should be a `size()` function applied to the input data.");
                            return false;
                        }

                        // When several matrices are flattened together, the kernel is accepted
                        // only if tiling is always used.
                        if (ktd.function.descriptor.inArgs[cIndex- 1].name != targetVarName || // in single dimensional flattening, we flatten the first if!!
                           (_matrixVars.Length > 1 && (ktd.flags & KernelFlags.AlwaysUseTiling) == 0))       //   alternatively, we support it if tiling is always useds
                        { 
                            ktd.log.Log("Some variables can currently not be flattened");
                            return false;
                        }
                    }
                }

                return true;
            }
            finally
            {
                ktd.codeBlock.PopRange();
            }
        }

        /*
         * Return pos variables
         */
        private static ExpressionTreeNode[] GetPositionIndices(int dimensionality)
        {
            ExpressionTreeNode[] posInd = new ExpressionTreeNode[dimensionality];
            // In one dimension "pos" is a scalar; otherwise each component is pos[d], which is the
            // shape the polynomial matcher expects.
            if (dimensionality == 1)
            {
                posInd[0] = ExpressionTreeNodeUtils.MakeVariableRef("pos", QTypeInfo.Int);
                return posInd;
            }

            for (int d = 0; d < dimensionality; d++)
                posInd[d] = ExpressionTreeNodeUtils.MakeArrayIndExpr("pos", QTypeInfo.Int, new[] { ExpressionTreeNodeUtils.MakeConstant(d) });
            return posInd;
        }

        /*
         * Recognizes "pos[2 pos[0] pos[1] * 2 pos[2] * 1]"
         */
        private static bool RecognizeStridedAccessSetup(ExpressionTreeNode node, ref int[] stride)
        {
            // Matches a statement of the form pos = [pos[0]*s0 pos[1]*s1 ...]: a concatenation of
            // "pos" with a vector whose length equals the node's type length, where entry i refers
            // only to pos[i] and is optionally scaled by a constant integer.
            if (node.symbol.IsOperator(OperatorTypes.OP_CONCAT) && node.children[0].IsVariableRefWithName("pos")
                                                             && node.children[1].IsVectorExpr() && node.children[1].children.Length == (node.TypeInfo.typeLength ?? 0))
            {
                ExpressionTreeNode[] children = node.children[1].children;
                string varName;
                int strideVal;
                int[] _stride = new int[children.Length];
                for (int i = 0; i < children.Length; i++)
                {
                    // A bare pos[i] counts as stride 1; any other entry shape, or an entry using a
                    // different component than its own position i, rejects the whole setup.
                    if (children[i].IsArrayIndexer(out varName) && children[i].children.Length == 1 && children[i].children[0].IsConstantScalarWithValue(i) && varName == "pos")
                    {
                        _stride[i] = 1;
                    }
                    else if (children[i].symbol.IsOperator(OperatorTypes.OP_MULTIPLY) && children[i].children.Length == 2 && children[i].children[0].IsArrayIndexer(out varName) && children[i].children[0].children.Length == 1 && children[i].children[0].children[0].IsConstantScalarWithValue(i) && children[i].children[1].IsConstantInt(out strideVal) && varName == "pos")
                    {
                        _stride[i] = strideVal;
                    }
                    else
                    {
                        return false;
                    }
                }
                // The stride is only written back once every entry has been recognized, so a
                // failed match leaves the caller's array untouched.
                stride = _stride;
                return true;
            }
            return false;
        }

        /*
         * Check whether access pattern for "pos" is compatible with 
         */
        private static bool CheckPositionArgument(KernelTransformData ktd, ExpressionTreeNode[] posInd, ExpressionTreeNode posArg, HashSet<ExpressionTreeNode> matrixVars, ref ExpressionTreeNode strideSetup, ref bool isFirst, ref bool aggressiveFlattening)
        {
            // Only the first "pos" access visited may be the strided setup statement; every later
            // access sees haveStrideSetup as false.
            bool haveStrideSetup = isFirst;
            isFirst = false;

            //----------------------------------------------------------------------
            //  Make sure this position argument is either single use or the first 
            //  (special) use of the variable
            //----------------------------------------------------------------------
            if (!(posArg.IsVariableRef() || posArg.IsArrayIndexer()) || posArg.GetVariableName() != "pos")
                return false;

            //----------------------------------------------------------------------
            //  Locate the "parent" that uses this node
            //----------------------------------------------------------------------
            ExpressionTreeNode arrayIndexer = posArg.parent;
            // Walks up to the nearest array indexer or function call; operators in between, such
            // as pos[0] + 1, are skipped so offsets can be checked later.
            while (arrayIndexer != null && arrayIndexer.symbol.type != SymbolTypes.ArrayIndexer && arrayIndexer.symbol.type != SymbolTypes.Function)
                arrayIndexer = arrayIndexer.parent;

            //----------------------------------------------------------------------
            //  Check if it's the special setup
            //----------------------------------------------------------------------
            if (arrayIndexer == null)
            {
                int[] stride = null;
                if (haveStrideSetup && RecognizeStridedAccessSetup(posArg.Root, ref stride))
                {
                    strideSetup = posArg.Root;
                    return true;
                }
                return false;
            }

            //----------------------------------------------------------------------
            //  If parent is a code attribute, always proceed
            //----------------------------------------------------------------------
            if (String.IsNullOrEmpty(arrayIndexer.GetVariableName()))
            {
                // An enclosing node with no variable name, such as a vector constructor or
                // operator root, is accepted only inside the statement already taken as the
                // strided setup.
                if (ReferenceEquals(strideSetup, posArg.Root)) //must appear in the strided access setup...
                    return true;
                return false;
            }

            //----------------------------------------------------------------------
            //  Deal with properly formulated indexers a[row1 ... row2]
            //----------------------------------------------------------------------
            if (arrayIndexer.symbol.type == SymbolTypes.ArrayIndexer)
            {
                // Only direct indexing of a named variable is handled; indexing the result of
                // another expression rejects the kernel.
                if (!arrayIndexer.children[0].IsVariableRef())
                    return false;

                // The check runs on a copy because UnconvertToRNF rewrites the indexer; posArg is
                // re-found in the copy through its path so the later parent checks refer to the
                // same tree.
                ExpressionTreeNode accessIndexer = arrayIndexer.DeepCopy();
                accessIndexer.UnconvertToRNF();
                posArg = accessIndexer.GetNodeByPath(arrayIndexer.GetPath(posArg));
                arrayIndexer = accessIndexer;
            }

            //----------------------------------------------------------------------
            //  Check whether variable "pos" is arg[pos]
            //-----------------------------------------------------------------------
            if (object.ReferenceEquals(posArg.parent, arrayIndexer) && arrayIndexer.children.Length == 1 && posArg.IsVariableRef())
            {
                //-----------------------------------------------------------------------
                //  proceed only if the indexed variable is a kernel function argument
                //-----------------------------------------------------------------------
                if (ktd.function.descriptor.inArgs.Any(arg => arg.name == arrayIndexer.GetVariableName()))
                {
                    string name = arrayIndexer.GetVariableName();
                    matrixVars.Add(ExpressionTreeNodeUtils.MakeVariableRef(name, ktd.GetLocalVariableType(name)));
                    return true;
                }
                return false;
            }

            //----------------------------------------------------------------------
            //  Check whether variable indexer has enough args...
            //----------------------------------------------------------------------
            if (arrayIndexer.children.Length != posInd.Length)
                return false;

            string varName = arrayIndexer.GetVariableName();
            // Only matrices with the Local access modifier are accepted for offset accesses;
            // otherwise the kernel is rejected.
            if ((ktd.GetLocalVariableType(varName).access_modifier & AccessModifiers.local) == 0)
                return false; //we can only perform this transformation if we are working with local memory accesses!

            //----------------------------------------------------------------------
            //  Try to identify "pos" access of type a[i j k], where i j k are expressions
            //  of the form "pos" "pos + 1", "pos * 3 - 1", etc.
            //----------------------------------------------------------------------
            int[] offsets = new int[posInd.Length];
            // Each index n must be exactly pos[n] plus a constant integer, for example a[pos[0]+1
            // pos[1]-2] gives offsets {1, -2}; scaled or swapped components are rejected.
            if (!CheckIdentityOffsetAccessPattern(posInd, arrayIndexer, offsets))
                return false;

            //----------------------------------------------------------------------
            //  OK, we know the access is of type a[pos+1 pos] or similar. Need to 
            //  check the case when this access is to the parent matrix
            //----------------------------------------------------------------------
            if (ktd.function.descriptor.inArgs.Any(arg => arg.name == arrayIndexer.GetVariableName()))
            {
                string name = arrayIndexer.GetVariableName();
                matrixVars.Add(ExpressionTreeNodeUtils.MakeVariableRef(name, ktd.GetLocalVariableType(name)));
                // Offset accesses need the row-major rewrite with "$rdim" sizes, which only the
                // aggressive path produces.
                aggressiveFlattening = true; //trigger the aggresssive flattening mode
                return true;
            }
            return false;
        }

        /*
         * checks if target polynomial can be written in the form i = 1 x [pos[0] + c[0] pos[1] + c[1] pos[2] + c[2]]
         */
        private static bool CheckIdentityOffsetAccessPattern(ExpressionTreeNode[] posInd, ExpressionTreeNode arrayIndexer, int[] offsets)
        {
            // Index n is expanded as a polynomial in pos[0..dims-1]; the coefficient of pos[n]
            // must be 1 and every other coefficient 0.
            for (int n = 0; n < posInd.Length; n++)
            {
                SymMath.Polynomial poly = SymMath.GetPolynomialCoefficients(arrayIndexer.children[n], posInd);
                for (int k = 0; k < posInd.Length; k++)
                {
                    if (!poly.coeff[k].IsConstantScalarWithValue(k != n ? 0 : 1))
                        return false;
                }
                // The constant term is written into offsets[n]; a non-constant term, for example
                // pos[0]+k, rejects the match.
                if (!poly.offset.IsConstantInt(out offsets[n])) // accses single indexer a[ i + 1]
                    return false;
            }
            return true;
        }

        private void PerformFullFlattening(KernelTransformData ktd, ExpressionTreeNode[] matrixVars, bool aggressiveFlattening, ExpressionTreeNode strideSetup)
        {
            //-----------------------------------------------------------------
            //  Worker variables...
            //-----------------------------------------------------------------
            List<ArgumentDecl> extraKernelArgs = new List<ArgumentDecl>();

            //--------------------------------------------------------------------
            //  If we're performing _aggressive flattening_, then we need to 
            //  supply extra arguments to the kernel function that contains
            //  information about the matrix arguments being passed.
            //--------------------------------------------------------------------
            if (aggressiveFlattening)
            {
                // One "$rdim" argument is added for each matrix and each non-last dimension whose
                // size is not known at compile time; for a 3D kernel that means dimensions 1 and
                // 2.
                for (int v = 0; v < matrixVars.Length; v++)
                {
                    for (int d = 0; d < ktd.dims - 1; d++)
                    {
                        int intValue;
                        if (!matrixVars[v].TypeInfo.TryInferMatrixSizeAlongDim(d + 1, out intValue))
                        {
                            //   when matrix value is constant, there is no need to supply the information at runtime
                            extraKernelArgs.Add(new ArgumentDecl(matrixVars[v].GetVariableName() + "$rdim" + (d + 1), QTypeInfo.Int));
                        }
                    }
                }

                //--------------------------------------------------------------------------------------
                //  when first element is RowIndexer, we need to enhance
                //  the datadims for that argument to perform the aggressive flattening...
                //--------------------------------------------------------------------------------------
                if (strideSetup != null)
                {
                    // The stride remapping needs the original multi-dimensional grid size at run
                    // time, so it is passed in as "$datadims".
                    extraKernelArgs.Add(new ArgumentDecl(KernelFullFlatteningTransform.DATADIMS_VAR, TypeUtils.VectorType(ktd.dims, true)));
                }
            }

            TypelessExpressionTreeNodeEqualityComparer comparer = new TypelessExpressionTreeNodeEqualityComparer();

            // Modify kernel function arguments  [in this step, variables can now only use local/private data]
            //----------------------------------------------------------------------------------------------
            ktd.ModifyKernelFunctionArgs(null,
                                          arg =>  matrixVars.Contains(ExpressionTreeNodeUtils.MakeVariableRef(arg.name), comparer) ? 
                                                        new ArgumentDecl(arg.name, KernelFullFlatteningTransform.GetFlattenedType(arg.type)) : 
                                                            (KernelFunctionDefs.IsSpecialArg(arg.name) ? new ArgumentDecl(arg.name, QTypeInfo.Int) : (ArgumentDecl)arg.Clone()),
                                          extraKernelArgs);

            // Extend the paralleldo statements with information about loop unrolling...
            //----------------------------------------------------------------------------------------------
            for (int i = 0; i < ktd.NumParallelDoExpr; i++)
            {
                ExpressionTreeNode parallelDo = ktd.GetParallelDoExpr(i);
                ExpressionTreeNode dataDims   = parallelDo.children[0];
                PostFixExpressionBuilder builder = new PostFixExpressionBuilder();
                // The new launch size is the element count: numel(x) for size-based datadims,
                // otherwise the product of the vector, for example [4 5 6] gives 120.
                if (dataDims.IsFunction("size"))
                    builder.val(ExpressionTreeNodeUtils.MakeFunctionExpr("numel", QTypeInfo.Int, dataDims.children[0]));
                else
                    builder.val(ExpressionTreeNodeUtils.MakeFunctionExpr("prod", QTypeInfo.Int, dataDims));

                // The first and last children of parallel_do are the datadims and the kernel;
                // everything in between is passed through unchanged.
                for (int j = 1; j < parallelDo.children.Length - 1; j++)
                    builder.val(parallelDo.children[j]);

                if (aggressiveFlattening)
                {
                    //-------------------------------------------------------------------------
                    //   add arguments to "parallel_do" that tell us the dimensionality of each 
                    //   matrix arg dimension (this will be used by the "blocked" scheduler
                    //   to compute the (i, j, k, ...) position equivalent for a global pos linear position...
                    //-------------------------------------------------------------------------
                    for (int v = 0; v < matrixVars.Length; v++)
                    {
                        // These values are appended in the same matrix-then-dimension order and
                        // with the same skip rule as extraKernelArgs above, so each value lines up
                        // with its parameter.
                        for (int d = 0; d < ktd.dims - 1; d++) //in this version of the transform, pos==prod(dims) iff isPureLinear
                        {
                            int intValue;
                            if (!matrixVars[v].TypeInfo.TryInferMatrixSizeAlongDim(d + 1, out intValue))
                            {
                                builder.val(matrixVars[v]);
                                builder.constant(d + 1);
                                builder.function("size", 2, QTypeInfo.Int);
                            }
                        }
                    }

                    //-------------------------------------------------------------------------
                    //  add dimensionality of pos variable in case a strided access setup
                    //  of the position variable was recognized
                    //-------------------------------------------------------------------------
                    if (strideSetup != null)
                    {
                        // The original datadims is appended last to feed the "$datadims"
                        // parameter.
                        builder.val(dataDims);
                    }
                }

                builder.val(parallelDo.children.Last());
                // The argument count grows by the number of added kernel parameters, with the
                // kernel itself kept as the last child.
                builder.function(parallelDo.GetVariableName(), parallelDo.children.Length + extraKernelArgs.Count, parallelDo.TypeInfo);
                parallelDo = builder;

                CodeBlock.PrecalculateConstants(parallelDo);
                ktd.SetParallelDoExpr(i, parallelDo);
                // The cached data dimensions are updated to the new linear size so that later
                // passes see the flattened grid.
                ktd.dataDimensions[i] = parallelDo.children[0];
            }

            // Perform changes to all instruction nodes that contain a matrix type assignment (including the kernel function args)...
            //----------------------------------------------------------------------------------------------
            foreach (ArgumentDecl arg in ktd.function.descriptor.inArgs)
            {
                LoopVariable localVarInfo;

                if (matrixVars.Contains(ExpressionTreeNodeUtils.MakeVariableRef(arg.name), comparer))
                {
                    arg.type = KernelFullFlatteningTransform.GetFlattenedType(arg.type);
                    if (ktd.variables.TryGetValue(arg.name, out localVarInfo))
                    {
                        localVarInfo.typeInfo = arg.type;
                    }
                }
                else if (KernelFunctionDefs.IsSpecialArg(arg.name))
                {
                    arg.type = QTypeInfo.Int;
                    if (ktd.variables.TryGetValue(arg.name, out localVarInfo))
                        localVarInfo.typeInfo = QTypeInfo.Int;
                }
            }

            // Perform changes inside the kernel body 
            //----------------------------------------------------------------------------------------------
            if (aggressiveFlattening)
            {
                // Runs before dims is set to 1 because it needs the original dimensionality to
                // match index patterns.
                PerformAggressiveFlattening(ktd, strideSetup, matrixVars);
            }

            // Change the number of dimensions
            //----------------------------------------------------------------------------------------------
            ktd.dims = 1;

            // Update the code attributes 'kernel_tiling', 'kernel_tiling_datadims' and 'kernel_arg' to the flattened form
            //----------------------------------------------------------------------------------------------
            ktd.codeBlock.PushRange(ktd.kernelBody);
            ktd.codeBlock.FilterCodeAttributes(attr =>
            {
                if (attr.name == "kernel_tiling")
                {
                    ExpressionTreeNode dims = (ExpressionTreeNode)(attr.@params["dims"]);
                    if (dims.IsVectorExpr())
                    {
                        // A tiling vector such as [16 16] becomes the scalar 256, matching the
                        // one-dimensional grid.
                        dims.CopyFrom(ExpressionTreeNodeUtils.Multiply(dims.children, QTypeInfo.Int));
                        CodeBlock.PrecalculateConstants(dims);
                        return CodeAttributeAction.Update;
                    }
                }
                else if (attr.name == "kernel_tiling_datadims")
                {
                    //  The tiling datadims holds for the grid size max(grid gridsize ...)
                    //      and uses the vectortype.  Need to replace for numel.
                    ExpressionTreeNode dims = (ExpressionTreeNode)(attr.@params["dims"]);
                    if (dims != null)
                    {
                        attr.@params["dims"] = ExpressionTreeNodeUtils.MakeFunctionExpr("numel", QTypeInfo.Int, dims);
                        return CodeAttributeAction.Update;
                    }
                }
                else if (attr.name == "kernel_arg")
                {
                    // A local window assumes a multi-dimensional neighbourhood, which no longer
                    // exists after flattening, so it is widened to random access.
                    if (ProcessKernelArg(attr))
                        return CodeAttributeAction.Update;
                }
                return CodeAttributeAction.None;
            }, false);
            ktd.codeBlock.PopRange();

            // If thread tiling is not defined yet, make it such that the scheduler can execute multiple threads on a single thread...
            //----------------------------------------------------------------------------------------------
            if (autoPerformTiling && ktd.outerFunctionType == FunctionTypes.KernelFunction)
            {
                //  Invoke the 'kernel_tiling' transform through the annotation mechanism
                ktd.codeBlock.PushRange(ktd.kernelBody);
                ktd.codeBlock.InsertCodeAttribute(ktd.codeBlock.First, ktd.codeBlock.First.LineNumber,
                    new CodeAttribute("kernel_tiling", new CodeAttributeParameters { { "target", "gpu" }, { "mode", "global" }, { "dims", 65536 } })); //just use some large constant
                ktd.codeBlock.PopRange();
            }
        }

        /*
         * Performs a more aggressive variant of full flattening. Specifically, performs that when matrix args can be accessed
         * in a row-major fashion, indexing will be accelerated...
         */
        private void PerformAggressiveFlattening(KernelTransformData ktd, ExpressionTreeNode strideSetup, ExpressionTreeNode[] matrixVars)
        {
            ExpressionTreeNode[] posInd            = GetPositionIndices(ktd.dims);
            int[] offsets                          = new int[ktd.dims];
            int[] posInverseStride                 = null;

            ktd.codeBlock.PushRange(ktd.kernelBody);

            //------------------------------------------------------------------------------------------
            //   if remapping the position input is needed, put it into place here..
            //------------------------------------------------------------------------------------------
            if (strideSetup != null)
            {
                // Called again to recover the strides; the setup already passed recognition during
                // analysis.
                RecognizeStridedAccessSetup(strideSetup, ref posInverseStride);
                foreach (InstructionNode node in ktd.codeBlock.Range)
                {
                    if (ReferenceEquals(node.Expr, strideSetup))
                    {
                        //-----------------------------------------------------------------------
                        //  Yes, this is the code -> replace it with the forward transform
                        //  writing in the numerically heavy form... 
                        //-----------------------------------------------------------------------
                        QTypeInfo vecInt = TypeUtils.VectorType(ktd.dims, true);

                        // The setup statement is rebuilt as pos = pos2ind($datadims .* stride,
                        // ind2pos($datadims, pos) .* stride), which turns the linear thread index
                        // into the strided linear position.
                        PostFixExpressionBuilder postfix = new PostFixExpressionBuilder();
                        postfix.variableRef("pos", QTypeInfo.Int);
                        postfix.variableRef(DATADIMS_VAR, vecInt);
                        for (int j = 0; j < posInverseStride.Length; j++)
                            postfix.constant(posInverseStride[j]);
                        postfix.vectorCtor(posInverseStride.Length, vecInt);
                        postfix.op(OperatorTypes.OP_PW_MULTIPLY, vecInt); //now row-major strided representation of thread index
                        postfix.variableRef(DATADIMS_VAR, vecInt);
                        postfix.variableRef("pos", QTypeInfo.Int);
                        postfix.function("ind2pos", 2, vecInt);
                        for (int j = 0; j < posInverseStride.Length; j++)
                            postfix.constant(posInverseStride[j]);
                        postfix.vectorCtor(posInverseStride.Length, vecInt);
                        postfix.op(OperatorTypes.OP_PW_MULTIPLY, vecInt);
                        postfix.function("pos2ind", 2, QTypeInfo.Int);
                        postfix.op(OperatorTypes.OP_CONCAT, QTypeInfo.Int);

                        node.Expr.CopyFrom(postfix);
                    }
                }
            }

            //-------------------------------------------------------------------
            //  Write down the row-major computation of the indices...
            //-------------------------------------------------------------------
            foreach (ExpressionTreeNode node in ktd.codeBlock.EnumExpressions().Where(node => node.symbol.type == SymbolTypes.Function || node.symbol.type == SymbolTypes.ArrayIndexer))
            {
                // Indexers are put back into their plain form first so the polynomial match sees
                // one child per dimension.
                if (node.symbol.type == SymbolTypes.ArrayIndexer) node.UnconvertToRNF();

                // Only call-form nodes are rewritten; for a matching a[pos[0]+o0 pos[1]+o1],
                // Horner form gives ((o0)*rdim1 + o1) + pos, which is the row-major index of the
                // element plus the linear pos.
                if (node.symbol.type == SymbolTypes.Function && CheckIdentityOffsetAccessPattern(posInd, node, offsets))
                {
                    PostFixExpressionBuilder builder = new PostFixExpressionBuilder();
                    builder.variableRef("pos", QTypeInfo.Int);

                    //----------------------------------------------------------------------
                    //  Write down the row-major access indexer equation in postfix notation... 
                    //----------------------------------------------------------------------
                    for (int d = 0; d < ktd.dims; d++)
                    {
                        builder.constant(offsets[d]);
                        if (d > 0) builder.op(OperatorTypes.OP_ADD, QTypeInfo.Int);

                        // The innermost dimension has stride 1, so the sum is only scaled before a
                        // further dimension is added; a compile-time size replaces the "$rdim"
                        // variable.
                        if (d < ktd.dims - 1) //last matrix dimension does not require rdim
                        {
                            QTypeInfo varInfo = matrixVars.First(v => v.IsVariableRefWithName(node.GetVariableName()))
                                                          .TypeInfo;
                            int intValue;
                            if (varInfo.TryInferMatrixSizeAlongDim(d + 1, out intValue))
                                builder.constant(intValue); 
                            else
                                builder.variableRef(node.GetVariableName() + "$rdim" + (d + 1), QTypeInfo.Int);
                            builder.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
                        }
                    }

                    builder.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
                    builder.arrayIndexer(node.GetVariableName(), 1, node.TypeInfo);

                    //--------------------------------------------------------------------
                    //  apply optimizations and replace...
                    //--------------------------------------------------------------------
                    ExpressionTreeNode exprTree = builder;
                    CodeBlock.PrecalculateConstants(exprTree);
                    node.CopyFrom(exprTree);
                }
            }

            ktd.codeBlock.PopRange();
        }

        /*
         * Process a Kernel argument, converting it from "localwindow" to "randomaccess"
         */
        private static bool ProcessKernelArg(CodeAttribute attr)
        {
            if (attr.@params["@access"] == "localwindow")
            {
                attr.@params["@access"] = ExpressionTreeNodeUtils.MakeConstant("randomaccess");
                return true;
            }

            return false;
        }

        private static bool IsMatrixTypeButNotComplex(QTypeInfo typeInfo)
        {
            return typeInfo.typeSpec == QValue.Types.QVT_MATRIX || typeInfo.typeSpec == QValue.Types.QVT_MATRIX || typeInfo.typeSpec == QValue.Types.QVT_MATRIX;
        }

        private static bool IsClosureVariable(KernelTransformData ktd, string varName)
        {
            return ktd.function.descriptor.closureVars.fields.ContainsKey(varName);
        }

        public static QTypeInfo GetFlattenedType(QTypeInfo typeInfo)
        {
            // The total element count, for example 8x8 gives 64, becomes the fixed vector length
            // only up to 64; larger sizes become a constraint expression instead.
            int? typeLength = typeInfo.fixedMatrixSize?.Prod();
            QTypeInfo newType = typeInfo.GetWidenedType(QTypeInfo.WideningModes.Full).Copy();
            newType.max_dims = 1;
            newType.typeLength = (typeLength ?? 0) > 64 ? null : typeLength; // we do not have to be limited by constant fixed matrix port length if the matrix is large...
            newType.fixedMatrixSize = null;
            if (typeLength > 64) newType = new ConstrainedMatrixTypeInfo(newType, null, new[] { new ExpressionTreeNode(new Symbol(typeLength.Value)) });

            if (typeInfo as ConstrainedMatrixTypeInfo != null && ((ConstrainedMatrixTypeInfo) typeInfo).dimsExpr != null)
            {
                ExpressionTreeNode[] dimsExpr = null;
                // A dimension written as ":" is unknown, so the flat length is left unconstrained;
                // otherwise the dimensions are multiplied and folded to constants.
                if (((ConstrainedMatrixTypeInfo) typeInfo).dimsExpr.All(d => !d.IsVariableRefWithName(":")))
                {
                    dimsExpr = new[] {ExpressionTreeNodeUtils.Multiply(((ConstrainedMatrixTypeInfo) typeInfo).dimsExpr, QTypeInfo.Int)};
                    CodeBlock.PrecalculateConstants(dimsExpr[0]);
                }
                newType = new ConstrainedMatrixTypeInfo(newType, null, dimsExpr);
            }

            return newType;
        }

        private static bool True<T>(T dummy)
        {
            return true;
        }

        /*
         *  Transform implementation 
         */
        public override bool Transform(KernelTransformData ktd)
        {
            int intValue;

            //-------------------------------------------------------
            //  Save current dimensionality
            //-------------------------------------------------------
            int originalDims = ktd.dims; 

            //-------------------------------------------------------
            //  Tests whether transform should execute (based on code language)
            //-------------------------------------------------------
            bool shouldExecute;
            CodeAttributeParameters param;
            ReadTransformParameters(ktd,"kernel_flattening", true, out shouldExecute, out param);

            if (!shouldExecute)
            {
                ktd.log.Log("Kernel flattening transform disabled using code attribute.");
                return false;
            }

            //-------------------------------------------------------
            //  Read additional parameters set in the `@parallel_do`
            //  code attribute.
            //-------------------------------------------------------
            FlatteningParams flatteningParams = ReadFlatteningParams(ktd, param);

            //------------------------------------------------------------------------------
            //  Check if any of the datadims lists an explicit negative dimensionality...
            //      in this case, there is no need to attempt the flattening...
            //------------------------------------------------------------------------------
            if (ktd.dataDimensions.Where(d => d.IsVectorExpr())
                                      .SelectMany(d => d.children)
                                      .Any(d => d.IsConstantInt(out intValue) && intValue < 0))
            {
                ktd.log.Log("Kernel flattening transform disabled due to a negative dimension!");
                return false;
            }

            if (flatteningParams.flatteningMode == FlatteningModes.Automatic ||
                flatteningParams.flatteningMode == FlatteningModes.FullFlattening)
            {
                bool aggressiveFlattening;
                ExpressionTreeNode[] matrixVars;
                ExpressionTreeNode strideSetup;
                if (CanDoFullFlattening(ktd, out matrixVars, out aggressiveFlattening, out strideSetup))
                {
                    PerformFullFlattening(ktd, matrixVars, aggressiveFlattening, strideSetup);
                    ktd.log.Log("Successfully converted {0}D loop to {1}D loop (loop flattening).", originalDims, ktd.dims);
                    return true;
                }
            }

            return false;
        }

        private static FlatteningParams ReadFlatteningParams(KernelTransformData ktd, CodeAttributeParameters attrParams)
        {
            FlatteningParams flatteningParams = new FlatteningParams();

            // A "dims" key that is present but holds null switches to full flattening; in every
            // other case the default Automatic mode is kept.
            if (attrParams?["dims"] != null)
            {
                ExpressionTreeNode dims = (ExpressionTreeNode)attrParams["dims"];
                if (dims == null)
                {
                    flatteningParams.flatteningMode = FlatteningModes.FullFlattening;
                }
            }

            flatteningParams.hasBlkPos = ktd.function.descriptor.inArgs.Any(arg => arg.name == "blkpos");
            flatteningParams.hasBlkDim = ktd.function.descriptor.inArgs.Any(arg => arg.name == "blkdim");
            flatteningParams.hasBlkIdx = ktd.function.descriptor.inArgs.Any(arg => arg.name == "blkidx");

            return flatteningParams;
        }
    }
}
