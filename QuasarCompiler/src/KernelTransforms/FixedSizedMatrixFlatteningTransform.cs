/*
 * Rewrites a kernel function so that fixed-size matrix types become one-dimensional vector types
 * whose length is the product of the sizes. These are matrix or complex matrix types with a
 * fixedMatrixSize and either no element type parameter or a scalar one. Transform visits each
 * expression of the body, children first, and rewrites declarations, type checks, indexers,
 * allocation calls, size queries and calls to user functions. Where a flattened value meets an
 * unsized matrix parameter, result or assignment target, it inserts reshape or cast nodes. After
 * the body it flattens the kernel input arguments, closure fields, loop variables and local
 * variable infos. Every helper builds its replacement with a PostFixExpressionBuilder and copies
 * it into the node in place through CopyFrom.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Serialization;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.TypeSystem;
using Quasar.Computations;
using Quasar.Computations.Math;

namespace Quasar.Compiler.KernelTransforms
{
    // Replaces fixed sized matrices with vector types.
    [KernelTransform("Fixed sized matrix flattening transform")]
    [Requires(typeof(OptimizationPassTransform))]
    [System.ComponentModel.Description("Flattens fixed sized matrices to vecX types, so that they can be supported\n           by the code generator back-ends and stored in stack memory/registers.")]
    [DependsOn(typeof(BoundaryHandlingTransform))]
    internal class FixedSizedMatrixFlatteningTransform : KernelTransformBase
    {
        public FixedSizedMatrixFlatteningTransform()
        {
        }

        /// <summary>
        /// Returns true when any body expression or the kernel input argument list was modified.
        /// Closure fields and local variable types are updated as well, but those updates do not
        /// set the result.
        /// </summary>
        public override bool Transform(KernelTransformData ktd)
        {
            // Accumulates the per-expression flags gathered at the end of each visit. It is also
            // set directly when the kernel input arguments are flattened.
            bool changed = false;
            // Transformation will be applied to the body, as well as all local variable declarations
            try
            {
                // Makes the function body the current range for the codeBlock. The finally block
                // pops it again, even when FlattenArrayIndexer throws a GenericCompilerException
                // for an out-of-bounds constant index.
                ktd.codeBlock.PushRange(ktd.function.Body);
                foreach(var expr in ktd.codeBlock.Range.Expressions)
                {
                    // Set from inside the visitor lambda, which captures it, and folded into
                    // changed once the whole expression has been walked.
                    bool exprChanged = false;
                    // applicable only to expressions in the form 'v = (expr)'
                    if(expr.Type != InstructionTypes.II_EXPRESSION && expr.Type != InstructionTypes.II_EXPRESSION 
                        && !expr.IsKeyword(KeywordTypes.KW_RETURN) && !expr.IsKeyword(KeywordTypes.KW_BREAK)
                        || expr.Expr == null)
                        continue;

                    // Resets the Processed marks so the guard at the top of the visitor starts
                    // clean for this expression. Marks set during the walk, including those put on
                    // children of newly inserted cast nodes, then stop those nodes from being
                    // handled twice.
                    expr.Expr.ClearProcessedFlag();

                    expr.Expr.Visit(ExpressionTreeNode.VisitingStrategy.ChildrenFirst, (node) => {
                        if(node.flags.HasFlag(ExpressionTreeNode.Flags.Processed))
                            return true; // continue
                        // Marked before any rewrite, so a node that CopyFrom has turned into a
                        // different expression is not processed again if the walk reaches it.
                        node.flags |= ExpressionTreeNode.Flags.Processed;
                        switch(node.symbol.type)
                        {
                            case SymbolTypes.VariableDecl: // in global/local scope
                            {
                                VariableDeclaration var = (VariableDeclaration)node.symbol.value;
                                // ParseType may return null when the type string cannot be
                                // resolved, and then the declaration is left as written.
                                QTypeInfo varType = IContextProviderUtils.ParseType(ktd, var.typeString);
                                if(varType != null && TypeCanBeFlattened(varType))
                                {
                                    // Keeps the variable name and swaps in the flattened type's
                                    // string form. For example, a 3x3 matrix declaration gets the
                                    // type FlattenType builds from the element count 9.
                                    node.symbol.value = new VariableDeclaration(var.variableName, FlattenType(varType).ToString());
                                    exprChanged = true;
                                }
                                return false;
                            }
                            case SymbolTypes.TypeCheck: // in argument list
                            {
                                TypeCheck argType = (TypeCheck)node.symbol.value;
                                QTypeInfo varType = IContextProviderUtils.ParseType(ktd, argType.typeString);
                                if(varType != null && TypeCanBeFlattened(varType))
                                {
                                    node.symbol.value = new TypeCheck(FlattenType(varType).ToString());
                                    exprChanged = true;
                                }
                                return false;
                            }
                            case SymbolTypes.ArrayIndexer: // indexer function matrix(i, j, ...)
                            {
                                string varName = node.GetVariableName();
                                // An empty variable name means the brackets are not applied to a
                                // named variable. Such a node is a matrix literal whose own type
                                // is fixed-size, and it is rebuilt as a single vector constructor.
                                if(string.IsNullOrEmpty(varName) && TypeCanBeFlattened(node.TypeInfo))
                                {
                                    // Indexer is in form [e1 o1 e2 o2 ... en] where oi are eventual type names
                                    // Flatten it by removing all type names, and flattening all expressions.
                                    FlattenMatrixConstructor(node);
                                    exprChanged = true;
                                }
                                else
                                {
                                    // A named indexer is tried against three cases, in order: the
                                    // variable is a flattenable matrix, the variable is a vecX
                                    // indexed with more subscripts than its max_dims, or the
                                    // indexing result is itself a fixed-size matrix on the
                                    // right-hand side of an assignment.
                                    QTypeInfo varType = ktd.GetLocalVariableType(varName);
                                    if(TypeCanBeFlattened(varType))
                                    {
                                        FlattenArrayIndexer(node, varType);
                                        exprChanged = true;
                                    }
                                    else if(Utils_II.IsVecXType(varType) && varType.max_dims < node.children.Length)
                                    {
                                        FlattenArrayIndexer(node, varType);
                                        exprChanged = true;
                                    }
                                    else if(TypeCanBeFlattened(node.TypeInfo) && node.IsInAssignmentRHS())
                                    {
                                        // Wraps the sliced result in a cast to a vector of the
                                        // same element count, so the value stored matches the
                                        // flattened left-hand side.
                                        bool childChanged = ReshapeToVector(node, node.TypeInfo);
                                        // After the rewrite, the original indexer sits at
                                        // children[0] of the cast node. Marking it Processed keeps
                                        // the visitor from wrapping or flattening it a second
                                        // time.
                                        if(childChanged)
                                            node.children[0].flags |= ExpressionTreeNode.Flags.Processed; // don't go inside typename-cast node
                                        exprChanged = true;
                                    }
                                }
                            } break;
                            case SymbolTypes.Function:
                            {
                                string functionName = node.GetFunctionName();
                                QTypeInfo fnNodeTi = node.TypeInfo;
                                // Records whether the call's own result type is a fixed-size
                                // matrix. This flag decides both whether an allocation is
                                // rewritten and whether a vecX result qualifies.
                                bool fnTypeFlattened = TypeCanBeFlattened(fnNodeTi);

                                var bfd = ktd.compiler.LookupBuiltinFunction(functionName, node.children.Length);
                                // An allocation builtin is rewritten only when its result is a
                                // fixed-size matrix, or when its result is a vecX whose size
                                // arguments are all 1 except one, as checked by
                                // IsFixedLengthVectorAllocator.
                                if(fnTypeFlattened || Utils_II.IsVecXType(fnNodeTi))
                                {
                                    bfd = ktd.compiler.LookupBuiltinFunction(functionName, node.children.Length);
                                    if(bfd != null && bfd.type.HasFlag(BuiltInFunctionFlags.IsAllocationFunction))
                                    {
                                        if(fnTypeFlattened || IsFixedLengthVectorAllocator(node))
                                        {
                                            // By default functions zeros/ones/nans/czeros/... are not valid functions in Quasar, so
                                            // depending transform will replace them with platform-specific versions
                                            FlattenAllocationFunction(node);
                                            exprChanged = true;
                                        }
                                    }
                                }

                                // For numel, size and ndims, queries on fixed-size arguments are
                                // folded into constants. For parallel_do and serial_do, the
                                // arguments passed to the kernel function are reshaped where its
                                // parameters are unsized.
                                if(bfd != null) switch(bfd.name)
                                {
                                    case "numel": exprChanged |= ProcessNumel(node); break;
                                    case "size": exprChanged |= ProcessSize(node); break;
                                    case "ndims": exprChanged |= ProcessNDims(node); break;
                                    case "parallel_do": case "serial_do":
                                        exprChanged |= ProcessParallelDo(ktd, node);
                                        break;
                                }

                                Compiler.VariableInfo vi;
                                // The name is not a builtin, so it is looked up as a variable that
                                // may hold a user function or a type value used as a constructor.
                                if(bfd == null && ktd.compiler.LocateVariable(functionName, out vi))
                                {
                                    var ft = vi.TypeInfo as FunctionTypeInfo;
                                    // Arguments are matched against parameter types only when the
                                    // call passes exactly as many arguments as the function type
                                    // declares inputs.
                                    if(ft != null && ft.inArgTypes.Length == node.children.Length)
                                    {
                                        for(int i = 0; i < node.children.Length; ++i)
                                        {
                                            // For a parameter declared as an unsized matrix, a
                                            // fixed-size argument is reshaped back to its original
                                            // sizes. ReshapeToMatrix leaves arguments whose type
                                            // cannot be flattened untouched.
                                            if((ft.inArgTypes[i].typeSpec == QValue.Types.QVT_MATRIX || ft.inArgTypes[i].typeSpec == QValue.Types.QVT_COMPLEXMATRIX)
                                                && ft.inArgTypes[i].fixedMatrixSize == null)
                                            {
                                                // cast input argument to non-fixed matrix type
                                                exprChanged |= ReshapeToMatrix(ktd, node.children[i], ft.inArgTypes[i]);
                                            }
                                            else if(ft.inArgTypes[i].IsMatrixType() && ft.inArgTypes[i].fixedMatrixSize != null // type is flattened, only metax has been kept
                                                && node.TypeInfo.InferMatrixSize() == null) // source return type is not flattened
                                            {
                                                // Passing false means the cast to the flattened
                                                // parameter type is added only when the argument's
                                                // inferred type is not itself flattenable.
                                                exprChanged |= CastToUnsizedMatrix(ktd, node.children[i], FlattenType(ft.inArgTypes[i]), false);
                                            }
                                        }
                                        // The function returns an unsized matrix, so the call node
                                        // is cast to the flattened form of its own type. This
                                        // happens only if that type is fixed-size, because
                                        // requireFixedSizedMatrixType is true.
                                        if(ft.outArgTypes.Length == 1 && ft.outArgTypes[0].IsMatrixType() && ft.outArgTypes[0].fixedMatrixSize == null)
                                        {
                                            bool wrapChanged = CastToUnsizedMatrix(ktd, node, FlattenType(node.TypeInfo), true);
                                            exprChanged |= wrapChanged;
                                            if(wrapChanged)
                                                node.children[0].flags |= ExpressionTreeNode.Flags.Processed; // don't go inside typename-cast node
                                        }
                                        else if(ft.outArgTypes.Length == 1 && ft.outArgTypes[0].IsMatrixType() && ft.outArgTypes[0].fixedMatrixSize != null // type is flattened
                                            && node.TypeInfo.fixedMatrixSize == null) // source return type is not flattened
                                        {
                                            // The function's declared single output keeps a fixed
                                            // size while the call node's type has none. The result
                                            // is therefore reshaped to the node's type, using the
                                            // output's sizes.
                                            bool wrapChanged = ReshapeToMatrix(node, node.TypeInfo, ft.outArgTypes[0]);
                                            exprChanged |= wrapChanged;
                                            if(wrapChanged)
                                                node.children[0].flags |= ExpressionTreeNode.Flags.Processed; // don't go inside cast node
                                        }
                                    }
                                    else if(vi.type.type == QValue.Types.QVT_TYPEINFO) // functor of type mat/vec/cstr
                                    {
                                        // Here the variable holds a type value that is called like
                                        // a function, such as a matrix type given sizes as
                                        // arguments. The call becomes an allocation of the
                                        // flattened type.
                                        var ti = vi.type.value as QTypeInfo;
                                        if(ti != null && (ti.typeSpec == QValue.Types.QVT_MATRIX || ti.typeSpec == QValue.Types.QVT_COMPLEXMATRIX))
                                        {
                                            // Without an element type parameter, the call turns
                                            // into zeros, or czeros for complex matrices, with the
                                            // same size arguments.
                                            if(ti.typeParameters.IsNullOrEmpty())
                                                FlattenAllocationFunction(node, ti.typeSpec == QValue.Types.QVT_COMPLEXMATRIX ? "czeros" : "zeros");
                                            else
                                            {
                                                // Builds an equivalent call whose callee is a
                                                // type-name reference, flattens that call, and
                                                // copies the result back into the node.
                                                // FlattenAllocationFunction only rewrites the node
                                                // it is given.
                                                var fnCall = ExpressionTreeNodeUtils.MakeFunctionExpr(ExpressionTreeNodeUtils.MakeTypeNameRef(ti), node.TypeInfo, node.children);
                                                FlattenAllocationFunction(fnCall);
                                                node.CopyFrom(fnCall);
                                            }
                                            exprChanged = true;
                                        }
                                    }
                                }
                            } break;
                            {
                                // Expression in the form c(expr, typeexpr) or c(expr, typeName)
                                ExpressionTreeNode castTarget = node.children[0];
                                if(castTarget.symbol.type == SymbolTypes.Function)
                                {
                                    // Replace typename symbolic expression with typename reference expression (gives out type size)
                                    QTypeInfo ti = IContextProviderUtils.ParseType(ktd, castTarget.ToString());
                                    if(ti != null)
                                        castTarget = ExpressionTreeNodeUtils.MakeTypeNameRef(ti);
                                }

                                if(castTarget.symbol.type == SymbolTypes.TypeName) // node in the form c(expr, _mat(r,c))
                                {
                                    QTypeInfo ti = IContextProviderUtils.ParseType(ktd, (string)castTarget.symbol.value);
                                    if(ti != null)
                                    {
                                        if(ti.typeSpec == QValue.Types.QVT_MATRIX || ti.typeSpec == QValue.Types.QVT_COMPLEXMATRIX) // cast to matrix
                                        {
                                            if(ti.typeParameters.IsNullOrEmpty() || ti.typeParameters[0].IsScalar()) // cast to size-only matrix type
                                            {
                                                ExpressionTreeNode allocExpr;
                                                if(ti.typeParameters.IsNullOrEmpty())
                                                    allocExpr = ExpressionTreeNodeUtils.MakeFunctionExpr(ti.typeSpec == QValue.Types.QVT_COMPLEXMATRIX ? "czeros" : "zeros", node.TypeInfo, node.children.Skip(1).ToArray());
                                                else
                                                    allocExpr = ExpressionTreeNodeUtils.MakeFunctionExpr(castTarget, node.TypeInfo, node.children.Skip(1).ToArray());

                                                // Replace cast node by matrix allocation node
                                                FlattenAllocationFunction(allocExpr);
                                                node.CopyFrom(allocExpr);
                                                exprChanged = true;
                                            }
                                        }
                                    }
                                }
                            }
                            break;

                            case SymbolTypes.Operator:
                            {
                                // For a plain assignment, this block handles two targets: a
                                // left-hand side that is not a simple variable, such as an indexed
                                // element, and an output argument of the kernel.
                                if(node.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
                                {
                                    if(!node.children[0].IsVariableRef() || IsOutputArgument(ktd.function.descriptor, node.children[0].GetVariableName()))
                                    {
                                        // If the lhs is not a variable or is an output argument of an unsized matrix type,
                                        // the rhs must be reshaped to a matrix.
                                        if(!TypeCanBeFlattened(node.children[0].TypeInfo) && node.children[0].TypeInfo.IsMatrixType() && node.children[0].TypeInfo.fixedMatrixSize == null)
                                        {
                                            exprChanged |= ReshapeToMatrix(ktd, node.children[1], node.children[0].TypeInfo);
                                            break;
                                        }
                                    }
                                }

                                // Allow automatic flattening of optional arguments
                                if(node.symbol.IsAssignmentOperator() && !TypeCanBeFlattened(node.children[1].TypeInfo)
                                    && node.children[0].TypeInfo.IsMatrixTypeButNoCell() && node.children[0].TypeInfo.fixedMatrixSize != null
                                    && node.children[1].TypeInfo.IsMatrixTypeButNoCell())
                                {
                                    exprChanged |= ReshapeToVector(node.children[1], node.children[0].TypeInfo, true);
                                }
                                else
                                {
                                    // Covers a plain assignment of a fixed-size value to a local
                                    // variable whose declared type is an unsized matrix. The value
                                    // is reshaped so the variable keeps its matrix form.
                                    if(node.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && node.children[1].TypeInfo.IsMatrixTypeButNoCell() && node.children[1].TypeInfo.fixedMatrixSize != null
                                        && node.children[0].IsVariableRef(out var varName))
                                    {
                                        QTypeInfo varType = ktd.GetLocalVariableType(varName);
                                        if(varType.IsMatrixTypeButNoCell() && varType.fixedMatrixSize == null) // unsized lhs but rhs has a fixed size
                                        {
                                            exprChanged |= ReshapeToMatrix(ktd, node.children[1], varType);
                                            break;
                                        }
                                    }
                                    // When the left-hand side is a function-call node, a
                                    // flattenable right-hand side is reshaped. The sizes come from
                                    // the value's own type, and the result type is taken from the
                                    // left-hand side.
                                    if(node.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && TypeCanBeFlattened(node.children[1].TypeInfo)
                                        && node.children[0].symbol.type == SymbolTypes.Function)
                                    {
                                        exprChanged |= ReshapeToMatrix(node.children[1], node.children[0].TypeInfo, node.children[1].TypeInfo);
                                    }
                                }
                            }
                            break;
                        }

                        // Every other symbol type is left as it is, and the walk continues to the
                        // next node.
                        return true; // continue
                    });
                    changed |= exprChanged;
                }

                // Flatten the kernel input argument types
                if(ktd.function.descriptor.inArgs.Any((arg) => TypeCanBeFlattened(arg.type)))
                {
                    ktd.ModifyKernelFunctionArgs(null, (ArgumentDecl argDecl) => {
                        return new ArgumentDecl(argDecl.name, FlattenType(argDecl.type), argDecl.defaultValue);
                    }, new ArgumentDecl[0]);
                    changed = true;
                }

                // Closure fields are updated in place, so any later lookup through the descriptor
                // sees the flattened types.
                if(Utils_II.HasClosureVariables(ktd.function.descriptor))
                {
                    foreach(var field in ktd.function.descriptor.closureVars.fields.Values)
                        field.type = FlattenType(field.type);
                }

                // In body local variables
                foreach(LoopVariable loopVar in ktd.EnumLocalVariables())
                    loopVar.typeInfo = FlattenType(loopVar.typeInfo);

                // Out-of-body local variables
                foreach(Compiler.VariableInfo var in ktd.function.localVariables.Values)
                    var.TypeInfo = FlattenType(var.TypeInfo);
            }
            finally
            {
                ktd.codeBlock.PopRange();
            }
            return changed;
        }

        /// <summary>
        /// Returns true for a vecX-typed allocation where all size arguments but one are the
        /// constant 1. For example, zeros(1, 4) has one of its two arguments equal to 1 and
        /// qualifies, while zeros(2, 4) does not.
        /// </summary>
        bool IsFixedLengthVectorAllocator(ExpressionTreeNode node)
        {
            // check if vector length is precalculated. i.e. it is inited by a vector of all-ones
            if(!Utils_II.IsVecXType(node.TypeInfo))
                return false;
            if(node.children.Length > 1)
                return node.children.Count((n) => n.IsConstantScalarWithValue(1)) == node.children.Length - 1;
            else if(node.children.Length == 1 && node.children[0].TypeInfo.constantValue.HasValue)
            {
                if(node.children[0].TypeInfo.constantValue.Value.type == QValue.Types.QVT_MATRIX)
                {
                    // With a single size argument, the sizes come from its constant matrix value.
                    // For a constant [1, 4], numel is 2 and one entry equals 1, so the check 1 ==
                    // 2-1 holds.
                    PartiallyConstantMatrix v = (PartiallyConstantMatrix)((Matrix)node.children[0].TypeInfo.constantValue.Value);
                    return v.GetIntValues().Count((n) => n == 1) == v.numel-1;
                }
            }
            return false;
        }

        static bool IsOutputArgument(FunctionDescriptor fd, string argName)
        {
            return fd.outArgs.Any((arg) => arg.name == argName);
        }

        // Cast a singular sized matrix to a fixed sized matrix.
        static bool ReshapeToMatrix(IContextProvider provider, ExpressionTreeNode node, QTypeInfo resultType)
        {
            QTypeInfo nodeType = node.TypeInfo;
            if(!TypeCanBeFlattened(nodeType))
                return false;

            return ReshapeToMatrix(node, resultType, nodeType);
        }

        /// <summary>
        /// Produces reshape(node, [sizes]) typed as resultType, where sizes are fromType's fixed
        /// sizes. For a 2x3 fromType this is reshape(x, [2, 3]), with the size vector typed as a
        /// length-2 vector. static_reshape is used instead when resultType carries the static_cast
        /// modifier. fromType must have a fixedMatrixSize.
        /// </summary>
        static bool ReshapeToMatrix(ExpressionTreeNode node, QTypeInfo resultType, QTypeInfo fromType)
        {
            var sizes = fromType.fixedMatrixSize;
            var replace = new PostFixExpressionBuilder();
            replace.val(node);
            replace.val(ExpressionTreeNodeUtils.MakeConstantVectorExpr(sizes.Length.VectorType(true), sizes));
            replace.function(IsStaticCastEnabled(resultType) ? "static_reshape" : "reshape", 2, resultType);
            node.CopyFrom(replace);
            return true;
        }

        // Cast a (non-singular) fixed sized matrix to a vector
        static bool ReshapeToVector(ExpressionTreeNode node, QTypeInfo fromType, bool staticCast = false)
        {
            var sizes = fromType.fixedMatrixSize;
            QTypeInfo resultType = QTypeInfo.VectorOfLength(fromType.typeSpec, sizes.Prod(), fromType.flags);
            if(!fromType.typeParameters.IsNullOrEmpty())
                resultType.typeParameters = new QTypeInfo[] { fromType.typeParameters[0].Copy() };
            if(staticCast)
                resultType.access_modifier |= TypeSystem.AccessModifiers.static_cast;

            var replace = new PostFixExpressionBuilder();
            replace.val(node);
            replace.typeName(resultType.ToString());
            replace.function("cast", 2, resultType);
            node.CopyFrom(replace);
            return true;
        }

        /// <summary>
        /// Variable references report their declared local type. Kernel input parameters without
        /// the checked modifier are reported in flattened form, matching how Transform rewrites the
        /// input argument list. A call to a local function variable with one output reports that
        /// output's type; anything else reports the node's TypeInfo.
        /// </summary>
        static QTypeInfo InferNodeType(IContextProvider provider, ExpressionTreeNode node)
        {
            if(node.IsVariableRef(out string name))
            {
                var varType = provider.GetLocalVariableType(name);
                if(provider.IsFunctionParameter(name, FunctionParameterTypes.In) && ((varType.access_modifier & TypeSystem.AccessModifiers.@checked) == 0))
                    return FlattenType(varType);
                return varType;
            }
            else if(node.IsFunction(out name))
            {
                var varType = provider.GetLocalVariableType(name) as FunctionTypeInfo;
                if(varType != null && varType.outArgTypes.Length == 1) // infer output argument type
                    return varType.outArgTypes[0];
            }
            return node.TypeInfo;
        }

        // Cast from a fixed size matrix to a sizeless matrix
        static bool CastToUnsizedMatrix(IContextProvider provider, ExpressionTreeNode node, QTypeInfo resultType, bool requireFixedSizedMatrixType = true)
        {
            var nodeType = InferNodeType(provider, node);
            if(requireFixedSizedMatrixType && !TypeCanBeFlattened(nodeType) || !requireFixedSizedMatrixType && TypeCanBeFlattened(nodeType))
                return false;

            var replace = new PostFixExpressionBuilder();
            replace.val(node);
            replace.typeName(resultType.ToString());
            replace.function("cast", 2, resultType);
            node.CopyFrom(replace);
            return true;
        }

        /// <summary>
        /// The static_cast modifier selects static_reshape in ReshapeToMatrix. ReshapeToVector sets
        /// the same modifier when asked for a static cast.
        /// </summary>
        static bool IsStaticCastEnabled(QTypeInfo typeInfo)
        {
            return (typeInfo.access_modifier & TypeSystem.AccessModifiers.static_cast) != 0;
        }

        /// <summary>
        /// A matrix or complex matrix qualifies when it has a fixed size and no element type
        /// parameter or a scalar one. A function type qualifies when any of its input argument
        /// types does, which is checked recursively. Output types are not considered.
        /// </summary>
        static bool TypeCanBeFlattened(QTypeInfo typeInfo)
        {
            if((typeInfo.typeSpec == QValue.Types.QVT_MATRIX || typeInfo.typeSpec == QValue.Types.QVT_COMPLEXMATRIX)
                && typeInfo.fixedMatrixSize != null
                && (typeInfo.typeParameters.IsNullOrEmpty() || typeInfo.typeParameters[0].IsScalar()))
                    return true;
            else if(typeInfo.typeSpec == QValue.Types.QVT_FUNCTION)
                return ((FunctionTypeInfo)typeInfo).inArgTypes.Any(TypeCanBeFlattened);
            return false;
        }

        /// <summary>
        /// A qualifying matrix type becomes a new QTypeInfo with the same typeSpec and flags, built
        /// with 1 and the element count. For a 3x3 matrix that count is 9. The access modifiers and
        /// a copy of the first type parameter are kept.
        /// </summary>
        public static QTypeInfo FlattenType(QTypeInfo typeInfo)
        {
            if(TypeCanBeFlattened(typeInfo))
            {
                var ft = typeInfo as FunctionTypeInfo;
                if(ft == null)
                {
                    var ti = new QTypeInfo(typeInfo.typeSpec, 1, typeInfo.flags, typeInfo.fixedMatrixSize.Prod());
                    ti.access_modifier = typeInfo.access_modifier;
                    ti.typeParameters = !typeInfo.typeParameters.IsNullOrEmpty() ? new QTypeInfo[] { typeInfo.typeParameters[0].Copy() } : new QTypeInfo[0];
                    return ti;
                }
                // A function type is copied before its input argument types are flattened, so the
                // original FunctionTypeInfo object is not modified. Its output types are left as
                // they are.
                ft = (FunctionTypeInfo)ft.Copy();
                for(int i = 0; i < ft.inArgTypes.Length; i++)
                    ft.inArgTypes[i] = FlattenType(ft.inArgTypes[i]);
                typeInfo = ft;
            }
            return typeInfo;
        }

        // OpenCL doesn't support sizeless vectors, so we have to flatten custom array types.
        void FlattenArrayIndexer(ExpressionTreeNode node, QTypeInfo arrayType)
        {
            int[] sizes = arrayType.InferMatrixSize();
            var replaceExpr = new PostFixExpressionBuilder();
            // This sizes vector becomes the first pos2ind argument in the position-vector and
            // all-scalar branches, and the first one in the mixed branch. The all-constant branch
            // discards it by starting a new builder.
            replaceExpr.val(ExpressionTreeNodeUtils.MakeConstantVectorExpr(sizes.Length.VectorType(true), sizes));
            if(node.children.Length == 1 && !node.children[0].TypeInfo.IsScalar()) // special case for linear indexing
            {
                replaceExpr.val(node.children[0]);
                // pos2indchk replaces pos2ind whenever IsCheckedArray holds for the array type.
                replaceExpr.function(!IsCheckedArray(arrayType) ? "pos2ind" : "pos2indchk", 2, QTypeInfo.Int);
                replaceExpr.arrayIndexer(node.GetVariableName(), 1, node.TypeInfo);
                node.CopyFrom(replaceExpr);
                CodeBlock.PrecalculateConstants(node);
            }
            else
            {
                int intVal;
                int[][] indices;
                // Each subscript must be a constant int, or a constant vector or range as
                // recognized by IsConstantVector. indices[k] receives its values, and valid is
                // true only when every subscript qualifies.
                bool valid = (indices = new int[node.children.Length][]).Select((n, index) => 
                    node.children[index].IsConstantInt(out intVal) ? (indices[index] = new int[] { intVal }) != null : IsConstantVector(node.children[index], out indices[index])).All(Utils_II.IsTrue);
                if(valid)
                {
                    // Enumerates every combination of the subscript values. With sizes [3, 3] and
                    // subscripts [0, 1] and 2, newIndexSizes is [2, 1] and there are 2
                    // combinations. These map to positions (0, 2) and (1, 2), and each is
                    // converted with pos2ind against the array sizes.
                    int[] newIndexSizes = indices.Map((ind) => ind.Length);
                    int newIndexNumel = newIndexSizes.Prod();
                    bool checkedArray = IsCheckedArray(arrayType);

                    int[] newIndexer = new int[newIndexNumel];
                    for(int i = 0; i < newIndexNumel; i++)
                    {
                        int[] ind = Utils_II.ind2pos(newIndexSizes, i);
                        for(int j = 0; j < ind.Length; j++) // convert new indexer to old indexer
                        {
                            ind[j] = indices[j][ind[j]];
                            // Out-of-range constant positions are examined only for checked
                            // arrays. They throw unless the array type carries the unchecked
                            // modifier.
                            if(checkedArray && (ind[j] < 0 || ind[j] >= sizes[j]))
                            {
                                if((arrayType.access_modifier & TypeSystem.AccessModifiers.@unchecked) == 0)
                                    throw new GenericCompilerException("Index out of bounds in expression `{0}` (array has dimensions `{1}`)!", node.ToString(), string.Join("x", (IEnumerable<int>)sizes));
                            }
                        }
                        newIndexer[i] = Utils_II.pos2ind(sizes, ind);
                    }

                    // Newindexer is constant array, make it so
                    replaceExpr = new PostFixExpressionBuilder();
                    // A single index becomes a constant. An increasing sequence becomes the range
                    // first..first+count-1, so 4, 5, 6 become 4..6. Any other set becomes a vector
                    // literal of the constants.
                    if(newIndexer.Length == 1)
                        replaceExpr.constant(newIndexer[0]);
                    else if(Utils_II.IsIncreasingSequence(newIndexer))
                    {
                        replaceExpr.constant(newIndexer[0]);
                        replaceExpr.constant(newIndexer[0]+newIndexer.Length-1);
                        replaceExpr.op(OperatorTypes.OP_DOTDOT, newIndexer.Length.VectorType(true));
                    }
                    else
                    {
                        for(int i = 0; i < newIndexer.Length; i++)
                            replaceExpr.constant(newIndexer[i]);
                        replaceExpr.vectorCtor(newIndexNumel, newIndexNumel.VectorType(true));
                    }

                    replaceExpr.arrayIndexer(node.GetVariableName(), 1, node.TypeInfo);
                    node.CopyFrom(replaceExpr);
                }
                else if(node.children.All((n) => n.TypeInfo.IsScalar()))
                {
                    // All subscripts are scalar but not all constant. They are packed into a
                    // position vector and converted at run time with pos2ind or pos2indchk.
                    for(int i = 0; i < node.children.Length; i++)
                        replaceExpr.val(node.children[i]);
                    replaceExpr.vectorCtor(node.children.Length, node.children.Length.VectorType(true));
                    replaceExpr.function(!IsCheckedArray(arrayType) ? "pos2ind" : "pos2indchk", 2, QTypeInfo.Int);
                    replaceExpr.arrayIndexer(node.GetVariableName(), 1, node.TypeInfo);
                    node.CopyFrom(replaceExpr);
                    CodeBlock.PrecalculateConstants(node);
                }
                else // similar to vararg operators, find the first non-scalar index
                {
                    // The first non-scalar subscript drives the expansion, and numValues is its
                    // length. One pos2ind call is emitted per element, with that subscript
                    // replaced by its element. For example, m(1, [0, 2]) produces two calls, whose
                    // results form a length-2 index vector.
                    int index = Array.FindIndex(node.children, (p) => !p.TypeInfo.IsScalar());
                    int numValues = node.children[index].TypeInfo.typeLength.Value;
                    for(int i = 0; i < numValues; i++)
                    {
                        // The sizes vector for the first element was already pushed before this
                        // branch was chosen, so it is pushed again only from the second element
                        // on.
                        if(i > 0) // do not repeat old result
                            replaceExpr.val(ExpressionTreeNodeUtils.MakeConstantVectorExpr(sizes.Length.VectorType(true), sizes));

                        for(int j = 0; j < node.children.Length; j++)
                        {
                            if(j == index)
                            {
                                replaceExpr.val(node.children[j]);
                                replaceExpr.constant(i);
                                replaceExpr.arrayIndexer(1, node.children[j].TypeInfo.GetElementType());
                            }
                            else
                                replaceExpr.val(node.children[j]);
                        }
                        replaceExpr.vectorCtor(node.children.Length, node.children.Length.VectorType(true));
                        replaceExpr.function(!IsCheckedArray(arrayType) ? "pos2ind" : "pos2indchk", 2, QTypeInfo.Int);
                    }
                    replaceExpr.vectorCtor(numValues, numValues.VectorType(true));

                    replaceExpr.arrayIndexer(node.GetVariableName(), 1, node.TypeInfo);
                    node.CopyFrom(replaceExpr);
                    CodeBlock.PrecalculateConstants(node);
                }
            }
        }

        void Flatten2ndLevelArrayIndexer(ExpressionTreeNode node, QTypeInfo arrayType)
        {
            // This code flattens arrays declared in form float m[][];
            var replaceExpr = new PostFixExpressionBuilder();
            replaceExpr.val(node.children[0]);
            replaceExpr.val(ExpressionTreeNodeUtils.MakeConstantVectorExpr(arrayType.fixedMatrixSize.Length.VectorType(true), arrayType.fixedMatrixSize));
            if(node.children.Length > 1)
            {
                for(int i = 0; i < node.children.Length; i++)
                    replaceExpr.val(node.children[i]);
                replaceExpr.vectorCtor(node.children.Length, node.children.Length.VectorType(true));
            }
            else if(!node.children[1].TypeInfo.IsScalar())
                replaceExpr.val(node.children[1]);

            replaceExpr.function(!IsCheckedArray(arrayType) ? "pos2ind" : "pos2indchk", 2, QTypeInfo.Int);
            replaceExpr.arrayIndexer(node.GetVariableName(), 1, node.TypeInfo);
            node.CopyFrom(replaceExpr);
            CodeBlock.PrecalculateConstants(node);
        }

        /// <summary>
        /// An array is checked when it carries unchecked or checked, or when it has no address
        /// space, Shared or RegisterSpace modifier.
        /// </summary>
        static bool IsCheckedArray(QTypeInfo arrayType)
        {
            // Returns true when either the checked or the unchecked modifier is present. It also
            // returns true when none of address_space, shared or local is set. This decides
            // between pos2ind and pos2indchk and whether constant subscripts are bounds-tested.
            return (arrayType.access_modifier
                & (TypeSystem.AccessModifiers.@unchecked | TypeSystem.AccessModifiers.@checked)) > 0 || (arrayType.access_modifier
                & (TypeSystem.AccessModifiers.address_space | TypeSystem.AccessModifiers.shared
                | TypeSystem.AccessModifiers.local)) == 0;
        }

        /// <summary>
        /// Rewrites an allocation of size (r, c, ...) into one of size prod([r, c, ...]) with the
        /// flattened result type. zeros(2, 3) becomes zeros(prod([2, 3])), and
        /// PrecalculateConstants is then run on the result. Nodes whose type is neither flattenable
        /// nor of known typeLength are left unchanged.
        /// </summary>
        void FlattenAllocationFunction(ExpressionTreeNode node, string functionName = null)
        {
            if(!TypeCanBeFlattened(node.TypeInfo) && !node.TypeInfo.typeLength.HasValue)
                return;

            var typeInfo = FlattenType(node.TypeInfo);

            var replace = new PostFixExpressionBuilder();
            var children = node.children;
            // For a type-check node, the first child is kept as the callee and receives the
            // product of the remaining children as its single argument. With exactly two children,
            // the second child is passed to prod directly.
            if(node.symbol.type == SymbolTypes.TypeCheck)
            {
                if(children.Length == 2)
                {
                    replace.val(children[0]);
                    replace.val(children[1]);
                    replace.function("prod", 1, QTypeInfo.Int);
                    replace.function(1, typeInfo);
                }
                else
                {
                    replace.val(children[0]);
                    foreach(var n in children.Skip(1))
                        replace.val(n);
                    replace.vectorCtor(children.Length-1, (children.Length-1).VectorType(true));
                    replace.function("prod", 1, QTypeInfo.Int);
                    replace.function(1, typeInfo);
                }
            }
            else
            {
                functionName = functionName ?? node.GetFunctionName();
                // uninit_T takes its element type as the first argument. That argument stays in
                // front, so the rewritten call has two arguments: the type and the element count.
                bool opencl_allocation = functionName == "uninit_T";
                if(opencl_allocation)
                {
                    replace.val(node.children[0]);
                    children = node.children.Subarray(1, node.children.Length-1);
                }
                // A single size argument is taken as already holding all the sizes and goes
                // straight to prod. Several arguments are first packed into a vector.
                if(children.Length == 1)
                {
                    replace.val(children[0]);
                    replace.function("prod", 1, QTypeInfo.Int);
                    replace.function(functionName, opencl_allocation ? 2 : 1, typeInfo);
                }
                else
                {
                    foreach(var n in children)
                        replace.val(n);
                    replace.vectorCtor(children.Length, children.Length.VectorType(true));
                    replace.function("prod", 1, QTypeInfo.Int);
                    replace.function(functionName, opencl_allocation ? 2 : 1, typeInfo);
                }
            }
            node.CopyFrom(replace);
            CodeBlock.PrecalculateConstants(node);
        }

        bool ProcessNDims(ExpressionTreeNode node)
        {
            // ndims of a fixed-size matrix argument becomes the constant max_dims of its type.
            if(node.children.Length == 1 && TypeCanBeFlattened(node.children[0].TypeInfo))
            {
                node.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(node.children[0].TypeInfo.max_dims));
                return true;
            }
            return false;
        }

        bool ProcessNumel(ExpressionTreeNode node)
        {
            // numel becomes the constant product of the sizes whenever InferMatrixSize returns
            // sizes for the single argument, without the flattenability test the other queries
            // use.
            if(node.children.Length == 1)
            {
                int[] sizes;
                if((sizes = node.children[0].TypeInfo.InferMatrixSize()) != null)
                {
                    node.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(sizes.Prod()));
                    return true;
                }
            }
            return false;
        }

        bool ProcessSize(ExpressionTreeNode node)
        {
            int ind;
            int[] inds;
            // With one argument, size of a fixed-size matrix becomes the constant vector of its
            // sizes. For a 3x4 matrix this is [3, 4].
            if(node.children.Length == 1 && TypeCanBeFlattened(node.children[0].TypeInfo))
            {
                var ti = node.children[0].TypeInfo;
                node.CopyFrom(ExpressionTreeNodeUtils.MakeConstantVectorExpr(ti.max_dims.VectorType(true), ti.fixedMatrixSize));
                return true;
            }
            else if(node.children.Length == 2 && node.children[1].IsConstantInt(out ind) && TypeCanBeFlattened(node.children[0].TypeInfo))
            {
                var ti = node.children[0].TypeInfo;
                int size;
                // A constant dimension index is used 0-based against fixedMatrixSize, and anything
                // outside 0..max_dims-1 gives 1. For a 3x4 matrix, index 1 gives 4 and index 2
                // gives 1.
                if(ind < 0 || ind >= ti.max_dims)
                    size = 1;
                else
                    size = ti.fixedMatrixSize[ind];
                node.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(size));
                return true;
            }
            else if(node.children.Length == 2 && TypeCanBeFlattened(node.children[0].TypeInfo) && IsConstantVector(node.children[1], out inds))
            {
                var ti = node.children[0].TypeInfo;
                PostFixExpressionBuilder replace = new PostFixExpressionBuilder();
                for(int i = 0; i < inds.Length; ++i)
                {
                    if(inds[i] < 0 || inds[i] >= ti.fixedMatrixSize.Length)
                        replace.constant(1);
                    else
                        replace.constant(ti.fixedMatrixSize[inds[i]]);
                }
                replace.vectorCtor(inds.Length, inds.Length.VectorType(true));
                node.CopyFrom(replace);
                return true;
            }
            else if(node.children.Length == 2 && TypeCanBeFlattened(node.children[0].TypeInfo))
            {
                // Produce a constant size vector and index it with the dimension argument
                var ti = node.children[0].TypeInfo;
                int maxDims = ti.fixedMatrixSize.Length;
                PostFixExpressionBuilder replace = new PostFixExpressionBuilder();
                for(int i = 0; i < maxDims; ++i)
                    replace.constant(ti.fixedMatrixSize[i]);
                replace.vectorCtor(maxDims, maxDims.VectorType(true));

                replace.val(node.children[1]);
                replace.arrayIndexer(1, node.TypeInfo);
                node.CopyFrom(replace);
            }

            return false;
        }

        /// <summary>
        /// Recognizes a literal vector of constant ints or a constant range, and returns its values
        /// in indices. Otherwise it returns false with indices set to null.
        /// </summary>
        static bool IsConstantVector(ExpressionTreeNode node, out int[] indices)
        {
            int rangeBegin, rangeEnd, rangeStep;
            if(node.IsConstantVector())
            {
                indices = new int[node.children.Length];
                for(int i = 0; i  < node.children.Length; ++i)
                    indices[i] = node.children[i].GetConstantIntValue();
                return true;
            }
            else if(node.IsConstantSequence(out rangeBegin, out rangeEnd, out rangeStep))
            {
                // The range length uses integer division. Begin 0, end 6, step 2 gives 4 values
                // (0, 2, 4, 6), while end 5 with step 2 gives 3 values (0, 2, 4).
                int rangeLen = (rangeEnd-rangeBegin)/rangeStep+1;
                indices = new int[rangeLen];
                for(int i = 0; i < rangeLen; ++i)
                    indices[i] = rangeBegin+rangeStep*i;
                return true;
            }
            indices = null;
            return false;
        }

        /// <summary>
        /// Splices vector children, such as matrix rows, into one flat element list, and pushes
        /// other children followed by an OP_CAST operator. The result is a single vector
        /// constructor of the flattened type; two rows of two elements give a length-4 constructor.
        /// </summary>
        void FlattenMatrixConstructor(ExpressionTreeNode node)
        {
            var sizes = node.TypeInfo.fixedMatrixSize;

            PostFixExpressionBuilder replace = new PostFixExpressionBuilder();
            int length = 0;
            foreach(var n in node.children)
            {
                if(n.IsVectorExpr())
                {
                    foreach(var nn in n.children)
                        replace.val(nn);
                    length += n.children.Length;
                }
                else
                {
                    replace.val(n);
                    replace.op(OperatorTypes.OP_CAST);
                    length++;
                }
            }
            replace.vectorCtor(length, FlattenType(node.TypeInfo));
            node.CopyFrom(replace);
        }

        /// <summary>
        /// When any input or output argument is flattenable, fd is replaced by a Clone whose
        /// argument types are flattened. Its typeInfo is then rebuilt from the modified arguments,
        /// so the function type matches the new signature. Otherwise fd is left as it was.
        /// </summary>
        public override void PreprocessFunctionDescriptor(ref FunctionDescriptor fd, PlatformTargets platformTarget)
        {
            if(fd.inArgs.Concat(fd.outArgs).Any((arg) => TypeCanBeFlattened(arg.type)))
            {
                // the runtime library will take care of the kernel input argument flattening.
                fd = (FunctionDescriptor)fd.Clone();
                fd.inArgs.Concat(fd.outArgs).ForEach((arg) => {
                    arg.type = FlattenType(arg.type);
                });
                fd.typeInfo = ExpressionCompiler.FunctionTypeInfoFromDescriptor(fd, true);
            }
        }

        bool ProcessParallelDo(KernelTransformData ktd, ExpressionTreeNode node)
        {
            // Requires more than two children and a last child that names a function-typed
            // variable. That function's input count must equal the number of children minus two,
            // with the first child not counted and the last child being the function.
            if(node.children.Length <= 2 || !node.children.Last().IsVariableRef(out string name) || !ktd.compiler.LocateVariable(name, out var varDecl) || !(varDecl.TypeInfo is FunctionTypeInfo) || ((FunctionTypeInfo)varDecl.TypeInfo).inArgTypes.Length != node.children.Length-2)
                return false;

            FunctionTypeInfo fnTypeInfo = (FunctionTypeInfo)varDecl.TypeInfo;
            bool changed = false;
            for(int i = 0; i < fnTypeInfo.inArgTypes.Length; ++i)
            {
                if((fnTypeInfo.inArgTypes[i].typeSpec == QValue.Types.QVT_MATRIX || fnTypeInfo.inArgTypes[i].typeSpec == QValue.Types.QVT_COMPLEXMATRIX)
                    && fnTypeInfo.inArgTypes[i].fixedMatrixSize == null)
                {
                    // Child i+1 corresponds to parameter i. For parallel_do(sz, a, b, f), a maps
                    // to parameter 0 and b to parameter 1. Only arguments whose inferred type has
                    // a fixed size are reshaped, and only for parameters declared as unsized
                    // matrices.
                    if(InferNodeType(ktd, node.children[i+1]).fixedMatrixSize != null)
                    {
                        // cast input argument to non-fixed matrix type
                        changed |= ReshapeToMatrix(ktd, node.children[i+1], fnTypeInfo.inArgTypes[i]);
                    }
                }
            }
            return changed;
        }
    }
}
