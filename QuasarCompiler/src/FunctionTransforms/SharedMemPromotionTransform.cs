/*
 * Moves kernel data into per-thread-block shared memory. It handles variables declared with the
 * shared modifier, and also large matrix arguments that are only read or only atomically
 * accumulated into. PostProcess first calls Preprocess, which renames such arguments to shared
 * temporaries. Each temporary is initialized at the start of a grid group and folded back into its
 * argument before the group ends. PostProcess then runs data-flow analysis, collects the shared
 * declarations and classifies every access, and each class is expanded into an allocation, a loop
 * spread over the block's threads, or a tree reduction. Thread index and count locals (or
 * this_thread_block references), block arguments, hoisted allocations and a fresh type inference
 * complete the function.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Quasar.Compiler;
using Quasar.Compiler.Backends.CPU;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.CodeFactory.DataFlow;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.CodeFactory.Tools;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;
using static Quasar.Compiler.CodeFactory.Transforms.AffineLoopTransformation;
using static Quasar.Compiler.CodeFactory.Tools.SymMath;

namespace Quasar.Compiler.FunctionTransforms
{
  /// <summary>
  /// Registered as a function transform. All work starts in PostProcess, which returns without
  /// changes unless the function is a kernel that is neither generic nor variadic.
  /// </summary>
  [FunctionTransform("Shared memory promotion")]
  [Description(@"The shared memory promotion transform automatically
          promotes temporary variables used in kernel functions to
          shared memory storage. The transform also translates variables with
          'shared modifiers to use shared memory.")]
  class SharedMemPromotionTransform : FunctionTransformBase {
    /// <summary>
    /// Access kinds returned by ClassifySharedVariableAccess. PostProcess expands FetchAllocate,
    /// FetchOverwrite, Store, ArrayCalculation and Aggregator, raises an error on Unknown, and
    /// leaves Array, SizeFunction and FunctionParameter accesses as they are.
    /// </summary>
    enum SharedVariableAccessModes {
      FetchAllocate, FetchOverwrite, Store, Array, SizeFunction, ArrayCalculation, FunctionParameter, Unknown, Aggregator
    }

    /// <summary>
    /// Chooses how thread position is written. When set, thread index, count and synchronization
    /// are member references on this_thread_block. Otherwise they are the $thread_idx and
    /// $thread_cnt locals and the syncthreads keyword. PostProcess resets it before each function,
    /// so its value only lasts for one run.
    /// </summary>
    bool enableCooperativeGroups = false;

    /// <summary>
    /// Names of the locals that PostProcess declares and assigns at the top of the function.
    /// GetThreadIdx and GetThreadCnt use them as the start and step of every loop distributed over
    /// the block.
    /// </summary>
    const string THREAD_IDX = "$thread_idx";
    const string THREAD_CNT = "$thread_cnt";

    public SharedMemPromotionTransform() { }

    /// <summary>
    /// Preprocess step. Large matrix arguments of the kernel that are only accumulated into are
    /// replaced by shared temporary variables, which are combined with the arguments at the end
    /// of a grid group.
    /// </summary>
    /// <returns>Returns true if any transformations were made to the code.</returns>
    bool Preprocess(FunctionTransformData ftd) {
      var changed = false;

      // Only the argument promotion depends on this option; explicitly shared variables are still
      // handled by PostProcess when it is off.
      if (!ftd.IsEnabled("sharedmempromotion"))
        return false;

      // Narrows the code block's working range to the function body. The PopRange in the finally
      // block restores the previous range even if an exception escapes.
      ftd.codeBlock.PushRange(ftd.Body);
      try {
        int numel;

        // An access counts as a read only for arguments with the local modifier whose access lies
        // on an assignment's right-hand side, so non-local arguments qualify only through atomic
        // accumulation. The query below keeps matrix arguments with an inferable element count
        // above 16. Every access that is not the argument of a dimensions function must be an
        // indexed read or the indexed first operand of an atomic operator. An atomic access whose
        // only index is a variable named pos does not qualify.
        bool isInRHS(ExpressionTreeNode access, ArgumentDecl arg) {
          return (arg.type.access_modifier & AccessModifiers.local) > 0 && access.IsInAssignmentRHS();
        }

        // find promotion candidates
        var candidates =
          (from arg in (ftd.function.descriptor.inArgs).Concat(ftd.function.descriptor.outArgs)
           where arg.type.IsMatrixType() && arg.type.TryInferNumel(out numel) && numel > 16
           where ftd.codeBlock.EnumVariableAccessesByInstruction(arg.name)
                              .Where(access => !access.Expr.IsArgOfDimensionsFunction())
                              .All(access =>
                                    access.Expr.IsArrayIndexer() && isInRHS(access.Expr, arg) ||
                                    access.Expr.IsArrayIndexer() && access.Expr.parent.symbol.type == SymbolTypes.Operator &&
                                              Utils_II.IsAtomicOperator((OperatorTypes)access.Expr.parent.symbol.value) &&
                                              ReferenceEquals(access.Expr.parent.children[0], access.Expr) &&
                                              !(access.Expr.children.Length == 1 && access.Expr.children[0].IsVariableRefWithName("pos")))
           let result = new {
             // opType collects the distinct operators under which the argument is indexed outside
             // a read. SingleOrDefaultNoException substitutes OP_ASSIGN or OP_LAMBDADEFSTART when
             // there is no single value, and candidates that end with OP_LAMBDADEFSTART are
             // dropped by the next where clause.
             varRef = ExpressionTreeNodeUtils.MakeVariableRef(arg.name, arg.type),
             opType = (from access in ftd.codeBlock.EnumVariableAccesses(arg.name)
                       where access.IsArrayIndexer() && !isInRHS(access, arg)
                       select (OperatorTypes)access.parent.symbol.value).Distinct().SingleOrDefaultNoException(OperatorTypes.OP_ASSIGN, OperatorTypes.OP_LAMBDADEFSTART)
           }
           where result.opType != OperatorTypes.OP_LAMBDADEFSTART
           select result
          ).ToArray();

        // Maps each argument name to a unique local name derived from it with the $sh marker.
        // SubstituteVariables then rewrites every use inside the body range, so afterwards the
        // argument appears only in the initialization and combine statements inserted below.
        var newSymbols =
          candidates.ToDictionary(
            candidate => candidate.varRef.GetVariableName(),
            candidate => ftd.GetUniqueLocalVariableName(candidate.varRef.GetVariableName(), "$sh"));

        ftd.codeBlock.SubstituteVariables(newSymbols);

        // Anchors for inserting at the start of the body and just before its end. The Prepend
        // helpers receive them by ref and may move them.
        var first = ftd.codeBlock.First;
        var end = ftd.codeBlock.End;

        if (candidates.Length > 0) {
          // Any candidate turns the body into a grid group. The start gets a global kernel_tiling
          // attribute with automatic dims, and the end gets an end_grid_group marker plus a
          // block-wide syncthreads.
          ftd.codeBlock.PrependCodeAttribute(ref first, first.LineNumber, new CodeAttribute("kernel_tiling", new CodeAttributeParameters {
            { "mode","global" },
            { "dims", ExpressionTreeNodeUtils.MakeConstant("auto") }
          }));
          ftd.codeBlock.PrependCodeAttribute(ref end, first.LineNumber, new CodeAttribute("end_grid_group"));
          ftd.codeBlock.PrependInstruction(ref end, new InstructionNodes.Keyword(end.LineNumber, KeywordTypes.KW_SYNCTHREADS));
          changed = true;
        }
        foreach (var candidate in candidates) {
          var oldName = candidate.varRef.GetVariableName();
          var tempName = newSymbols[oldName];

          var assignPb = new PostFixExpressionBuilder();
          // The temporary's type is a copy of the argument's type with the shared modifier added,
          // so the argument's own TypeInfo stays unmodified.
          var localType = candidate.varRef.TypeInfo.Copy();
          localType.access_modifier |= AccessModifiers.shared;

          assignPb.variableDecl(tempName, localType);
          // Takes this branch when the argument lacks the local modifier and a nonzero operator is
          // applied to it. Local arguments, and arguments with no such operator, take the else
          // branch and start as a copy of the argument.
          if ((candidate.varRef.TypeInfo.access_modifier & AccessModifiers.local) == 0 && candidate.opType > 0)
            // the result is accumulated in a shared variable, so initialize it with the default value
            assignPb.constant(CPUSkeletonCodeGeneratorPass.GetDefaultValueForAccumulator(candidate.opType, ftd.compiler.Settings.typeEnvironment.ScalarType));
          else
            assignPb.val(candidate.varRef);
          assignPb.assign(candidate.varRef.TypeInfo);
          ftd.codeBlock.PrependExpressionInstruction(ref first, first.LineNumber, assignPb);

          // In the same accumulated case, a statement before the end applies opType with the
          // argument on the left and the temporary on the right. For example, a += accumulation
          // becomes arg += temp, which merges the block's partial result into the argument.
          if ((candidate.varRef.TypeInfo.access_modifier & AccessModifiers.local) == 0 && candidate.opType > 0) {
            assignPb = new PostFixExpressionBuilder();
            assignPb.val(candidate.varRef);
            assignPb.variableRef(tempName, localType);
            assignPb.op(candidate.opType, candidate.varRef.TypeInfo);
            ftd.codeBlock.PrependExpressionInstruction(ref end, end.LineNumber, assignPb);
          }

          // Registered with the argument's original type, without the shared modifier that the
          // declaration itself carries.
          ftd.AddLocalVariable(tempName, candidate.varRef.TypeInfo);
        }

        // Pairs with the end_grid_group marker. MoveSharedAllocationsOutsideGridBlocks later
        // treats the two markers as the bounds of a group.
        if (candidates.Length > 0)
          ftd.codeBlock.PrependCodeAttribute(ref first, first.LineNumber, new CodeAttribute("begin_grid_group"));
      } finally {
        ftd.codeBlock.PopRange();
      }

      // remove newly introduced dead code
      if (changed)
        ftd.codeBlock.EliminateNops();

      // True only when at least one candidate was promoted. EliminateNops runs only in that case.
      return changed;
    }

    public override bool PostProcess(FunctionTransformData ftd) {
      // Runs the whole pipeline: Preprocess, analysis, classification and expansion per shared
      // variable, thread-position setup, then cleanup and type inference. Non-kernels are skipped
      // silently, while generic or variadic kernels are logged and skipped.
      if (ftd.FunctionDescriptor.functionType != FunctionTypes.KernelFunction)
        return false;

      if ((ftd.FunctionDescriptor.flags & (FunctionFlags.GenericFunction | FunctionFlags.VariadicArguments)) > 0) {
        ftd.log.Log("Function is generic - the shared memory promotion transform cannot be applied.");
        return false;
      }

      // Reset per function so a previous run cannot change how GetThreadIdx and GetThreadCnt build
      // loop bounds.
      enableCooperativeGroups = false;

      // Preprocess runs first so that promoted arguments already exist as shared declarations when
      // IdentifySharedVariables scans the body.
      var changed = Preprocess(ftd);

      // Kernel dimension count. It decides whether blkpos and blkdim are scalars (1) or vectors
      // and how $thread_idx and $thread_cnt are computed.
      var dims = Compiler.GetKernelFunctionDims(ftd.FunctionDescriptor);

      try {
        // Control flow and data flow are recomputed over the whole body. Classification needs loop
        // structures, and GetActiveVariables reads each instruction's DataFlow inputs and outputs.
        ftd.codeBlock.PushFunctionBody(ftd.function);
        ftd.codeBlock.UpdateControlFlow();
        DataFlowAnalyzer.Analyze(ftd.codeBlock, ftd);

        // Kept as a list because ExpandForLoop may append newly created matrix temporaries. The
        // index loop below reads Count on every pass, so the appended variables are processed as
        // well.
        var sharedVariables = IdentifySharedVariables(ftd.codeBlock, ftd).ToList();

        if (sharedVariables.Count == 0)
          return false;

        // Computed once before any expansion, from the analyzed code.
        var activeVariables = GetActiveVariables(ftd.codeBlock, ftd.FunctionDescriptor.inArgs, sharedVariables);

        for (int k = 0; k < sharedVariables.Count; k++) {
          var sharedVariable = sharedVariables[k];

          if (k > 255) {  // to prevent potential infinite loops...
            ftd.compiler.LocalContext.RaiseError("SharedMemPromotionTransform reached 255 iterations and needs to be stopped. (possible internal compiler error)!");
            return false;
          }

          // Each instruction that touches the variable is visited, starting from the last one. An
          // expansion may unlink statements, which the List check below detects.
          foreach (var access in ftd.codeBlock
                                    .EnumVariableAccessesByInstruction(sharedVariable.GetVariableName()).Reverse()) {
            if (access.Ins.List == null)  // possible if an expansion below touches this statement
              continue;

            object aux;
            // aux is set only for ArrayCalculation, where it holds the loop to flatten. Each
            // Expand helper reports whether it changed code, and the result is OR-ed into changed.
            switch (ClassifySharedVariableAccess(access.Expr, access.Ins, ftd, activeVariables, out aux)) {
              case SharedVariableAccessModes.Unknown:
                ftd.compiler.LocalContext.RaiseError("Shared variable `{0}`: cannot determine access pattern of expression `{1}`!", sharedVariable.GetVariableName(), access.Expr.Root.ToString());
                return false;
              case SharedVariableAccessModes.FetchAllocate:
                changed |= ExpandFetchAllocate(ftd.codeBlock, sharedVariable, access.Ins, ftd, ftd.context, sharedVariables);
                break;
              case SharedVariableAccessModes.FetchOverwrite:
                changed |= ExpandFetchOverwrite(ftd.codeBlock, sharedVariable, access.Ins, sharedVariables, ftd);
                break;
              case SharedVariableAccessModes.Store:
                changed |= ExpandStore(ftd.codeBlock, sharedVariable, access.Ins, sharedVariables, ftd);
                break;
              case SharedVariableAccessModes.ArrayCalculation:
                changed |= ExpandArrayCalculation(ftd.codeBlock, sharedVariable, access.Ins, ftd, (MultiDimForLoop)aux);
                break;
              case SharedVariableAccessModes.Aggregator:
                changed |= ExpandAggregator(ftd.codeBlock, sharedVariable, access.Ins, sharedVariables, ftd);
                break;
              default:
                break;
            }
          }

          // Once its accesses are expanded, the variable is registered as a local. Its type is
          // fully widened, the fixed length and matrix size are cleared, and the shared modifier
          // is removed.
          sharedVariable.TypeInfo = sharedVariable.TypeInfo.GetWidenedType(QTypeInfo.WideningModes.Full);
          sharedVariable.TypeInfo.typeLength = null;
          sharedVariable.TypeInfo.fixedMatrixSize = null;
          sharedVariable.TypeInfo.access_modifier &= ~AccessModifiers.shared;
          ftd.AddLocalVariable(sharedVariable.GetVariableName(), sharedVariable.TypeInfo);
        }

        // no need to insert calls to "this_thread_block, "thread_block" assigments etc. if no
        // loops were shared memory variables were sucessfully converted or if the transform was cancelled
        if (changed) {
          // Thread-position setup happens only if some expansion changed the code. In
          // cooperative-groups mode, a this_thread_block argument of the resolved thread_block
          // type is appended unless the kernel already has one.
          if (enableCooperativeGroups) {  // this_thread_block argument
            if (!ftd.FunctionDescriptor.inArgs.Any(arg => arg.name == "this_thread_block"))
              ftd.ModifyFunctionArgs(filter: null, map: null, newArgs: new[] {
                new ArgumentDecl("this_thread_block",
                  ftd.compiler.TypeResolver("thread_block", TypeResolverFlags.None, out _)) });
          }
          else {
            // If either blkpos or blkdim is missing, both are filtered out and appended again with
            // the kernel's dimension. This leaves exactly one argument of each name, with matching
            // types.
            if (!ftd.FunctionDescriptor.inArgs.Any(arg => arg.name == "blkpos") ||
              !ftd.FunctionDescriptor.inArgs.Any(arg => arg.name == "blkdim")) {
              ftd.ModifyFunctionArgs(arg => arg.name != "blkpos" && arg.name != "blkdim", map: null, newArgs: new[] {
    new ArgumentDecl("blkpos", TypeUtils.VectorType(dims, AccessModifiers.local, convertVec1ToScalar: true)),
    new ArgumentDecl("blkdim", TypeUtils.VectorType(dims, AccessModifiers.local, convertVec1ToScalar: true)) });
            }

            // $thread_idx is blkpos for a 1-D kernel and pos2ind(blkdim, blkpos) otherwise, giving
            // a single int index of the thread inside its block.
            ftd.AddLocalVariable(THREAD_IDX, QTypeInfo.Int);
            var threadIdxExprPb = new PostFixExpressionBuilder();
            threadIdxExprPb.variableRef(THREAD_IDX, QTypeInfo.Int);
            if (dims == 1)
              threadIdxExprPb.variableRef("blkpos", QTypeInfo.Int);
            else {
              threadIdxExprPb.variableRef("blkdim", TypeUtils.VectorType(dims, AccessModifiers.local, convertVec1ToScalar: true));
              threadIdxExprPb.variableRef("blkpos", TypeUtils.VectorType(dims, AccessModifiers.local, convertVec1ToScalar: true));
              threadIdxExprPb.function("pos2ind", 2, QTypeInfo.Int);
            }
            threadIdxExprPb.assign(QTypeInfo.Int);
            var first = ftd.codeBlock.First;
            // Each statement is inserted before the current first instruction and is given that
            // instruction's basic block.
            ftd.codeBlock.PrependExpressionInstruction(ref first, first.LineNumber, threadIdxExprPb).BasicBlock = first.BasicBlock;

            // $thread_cnt is blkdim for a 1-D kernel and prod(blkdim) otherwise. For example,
            // blkdim = [16,16] gives 256 threads per block.
            ftd.AddLocalVariable(THREAD_CNT, QTypeInfo.Int);
            threadIdxExprPb = new PostFixExpressionBuilder();
            threadIdxExprPb.variableRef(THREAD_CNT, QTypeInfo.Int);
            threadIdxExprPb.variableRef("blkdim", TypeUtils.VectorType(dims, convertVec1ToScalar: false));
            if (dims > 1)
              threadIdxExprPb.function("prod", 1, QTypeInfo.Int);
            threadIdxExprPb.assign(QTypeInfo.Int);
            ftd.codeBlock.PrependExpressionInstruction(ref first, first.LineNumber, threadIdxExprPb).BasicBlock = first.BasicBlock;
          }
        }

        if (changed) {
          // Cleanup order: hoist shared allocations within grid groups, drop trailing syncthreads,
          // propagate array sizes, and flag the function as using shared memory. Types and basic
          // blocks are then recomputed over the whole content range.
          MoveSharedAllocationsOutsideGridBlocks(ftd.codeBlock);
          RemoveRedundantSyncThreads(ftd.codeBlock);
          ftd.codeBlock.ApplyTransform(new PropagateArraySize(), ftd);
          ftd.FunctionDescriptor.flags |= FunctionFlags.UseSharedMemory;

          try {
            ftd.codeBlock.PushRange(ftd.Content);
            ftd.codeBlock.PerformTypeInference(ftd.compiler);
            ftd.codeBlock.ReassignBasicBlocks(ftd.compiler, true);
          } finally {
            ftd.codeBlock.PopRange();
          }
        }

      } finally {
        // Pops the range pushed by PushFunctionBody. Each early return inside the try block also
        // passes through this.
        ftd.codeBlock.PopRange();
      }

      return changed;
    }

    /// <summary>
    /// Scans all variable accesses and yields a typed reference for each declaration whose parsed
    /// type has the shared modifier, with the local modifier removed. Accesses that are not
    /// declarations, and types that fail to parse, yield nothing. The sequence is lazy, so
    /// PostProcess materializes it.
    /// </summary>
    IEnumerable<ExpressionTreeNode> IdentifySharedVariables(CodeBlock cb, IContextProvider contextProvider) {
      foreach (var access in cb.EnumVariableAccesses()) {
        string varName;
        string typeString;

        // mark declarations of local shared variables as local-shared type
        if (access.IsVariableDecl(out varName, out typeString)) {
          var typeInfo = QTypeInfo.Parse(typeString, contextProvider.TypeResolver, contextProvider.TypeCache, false);
          if (typeInfo != null && (typeInfo.access_modifier & AccessModifiers.shared) > 0)
            yield return ExpressionTreeNodeUtils.MakeVariableRef(varName, typeInfo.RemoveAccessModifier(AccessModifiers.local));
        }
      }
    }

    /// <summary>
    /// Tests ordered rules and returns the first match, so the order decides overlapping cases.
    /// Rule 1 matches s (or its declaration) as the left side of a top-level '=' whose right side
    /// does not mention s, for example s = a(:,1:4). A statement like s = s + 1 falls through to
    /// the later rules.
    /// </summary>
    SharedVariableAccessModes ClassifySharedVariableAccess(ExpressionTreeNode node, InstructionNode ins,
                                                           IContextProvider contextProvider, HashSet<ExpressionTreeNode> activeVariables, out object aux) {
      aux = null;

      // 1. var_name (+indexers) is first on LHS of assignment -> expand into a fetch and allocate call
      if ((node.IsVariableRef() || node.IsVariableDecl()) &&
          node.parent != null && node.parent.parent == null && node.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && ReferenceEquals(node.parent.children[0], node) &&
          !CodeBlock.EnumVariableAccesses(node.parent.children[1], node.GetVariableName()).Any())
        return SharedVariableAccessModes.FetchAllocate;

      // 2. args(:)
      if (node.IsVariableRef() && node.IsArgOfDimensionsFunction())
        return SharedVariableAccessModes.SizeFunction;

      // 3. array(indexers) = expr
      if ((node.IsVariableRef() || node.IsVariableDecl()) || node.IsArrayIndexer()) {
        // Store: a statement-level assignment to a non-cell matrix target that does not mention
        // the shared variable, while this exact node appears on the right. A plain '='
        // additionally needs an indexed target. For example, b(:) = s is a Store for s.
        var assignNode = GetParentAssignment(node.parent);
        if (assignNode != null && assignNode.parent == null &&
            assignNode.symbol.IsAssignmentOperator() && assignNode.children[0].TypeInfo.IsMatrixTypeButNoCell() &&
            (!assignNode.symbol.IsOperator(OperatorTypes.OP_ASSIGN) || assignNode.children[0].IsArrayIndexer()) &&
            !CodeBlock.EnumVariableAccesses(assignNode.children[0], node.GetVariableName()).Any() && // exclude non-load/stores, e.g.: a = a(range) <- this probably won't touch all cells of a...
            CodeBlock.EnumVariableAccesses(assignNode.children[1], node.GetVariableName()).Any(v => ReferenceEquals(v, node))) {
          // An indexed s(...) inside a for loop whose indices use that loop's iterators is passed
          // on to rule 4. Outside loops, or without iterator use, it is a Store.
          if (node.IsArrayIndexer()) {
            var forLoop = GetParentForLoop(ins.ControlStructure);
            if (forLoop != null && !NoIteratorDependency(GetContainingMultiDimLoop(forLoop), node)) {
              // see below
            } else
              return SharedVariableAccessModes.Store;
          } else
            return SharedVariableAccessModes.Store;
        }
      }

      // 4. <var_name>(pos) with pos = blkpos or pos = blkpos+blkdim*blkpos etc
      if (node.IsArrayIndexer()) {
        var forLoop = GetParentForLoop(ins.ControlStructure);
        if (forLoop != null) {
          var multiDimForLoop = GetContainingMultiDimLoop(forLoop);

          // A 1-D loop that already starts at the thread index and steps by the thread count is
          // already spread over the block. Its accesses count as plain Array and stay unchanged.
          if (multiDimForLoop.Dims == 1 && multiDimForLoop.elem[0].lowerboundNode.Equals(GetThreadIdx()) &&
              multiDimForLoop.elem[0].stepValue.Equals(GetThreadCnt()))
            return SharedVariableAccessModes.Array;


          // Each non-constant index is turned into polynomial coefficients over the iterators of
          // the enclosing multidimensional loop.
          var iterators = multiDimForLoop.elem.Map(elem => elem.iteratorNode);

          // Note: the symbolic rules also accept indexing expressions with no free iterator variables!
          var coeffSets = node.children
                              .Where(c => !c.TypeInfo.constantValue.HasValue)
                              .Select(c => c.GetPolynomialCoefficients(iterators))
                              .ToArray();

          if (coeffSets.Length > 0) {
            RationalMatrix A;
            // ArrayCalculation needs every coefficient set to exist, the resulting rational matrix
            // to be invertible, and the loop body to read no thread-dependent (active) variable.
            if (!coeffSets.Any(coeff => coeff == null) && TryGetMatrix(coeffSets, out A) && A.IsInvertible)
              if (!HasActiveVariables(multiDimForLoop.Body, activeVariables)) {
                aux = multiDimForLoop;
                return SharedVariableAccessModes.ArrayCalculation;
              }
          }
        }
      }

      // 5. <var_name>(indexers) = <vec_expr> (e.g. accumulators like a(pos) = b+c  or a(pos,:) = a(I,:) * a(:,I2))
      if (node.IsArrayIndexer() && node.parent != null && node.parent.parent == null &&
          node.parent.symbol.IsAssignmentOperator() && ReferenceEquals(node.parent.children[0], node)) {
        var localVarType = contextProvider.GetLocalVariableType(node.GetVariableName());  // the type of the array in PreFix (!), i.e. variable a in "a(i,j) = ..."
        // FetchOverwrite needs as many indices as the array has dimensions, no fixed element
        // length on the indexed result, and at least one vector-typed index. An example is s(1:n,
        // j) = expr.
        if (localVarType != null && localVarType.max_dims == node.children.Length && !node.TypeInfo.typeLength.HasValue) {
          // access is of form <var_name>(indexers) = <vec_expr>
          if (node.children.Any(c => c.TypeInfo.IsVector()))
            return SharedVariableAccessModes.FetchOverwrite;
        }
      }

      // 5.b. <var_name>(indexers..)
      if (node.IsArrayIndexer())
        return SharedVariableAccessModes.Array;

      // 6. sum(<var_name>), prod(<var_name>), min(<var_name>), max(<var_name>) or mean(<var_name>)
      if (node.parent != null && IsAggregationFunction(node.parent))
        return SharedVariableAccessModes.Aggregator;

      // Any other call that takes the variable as an argument is FunctionParameter and stays
      // unchanged. Whatever remains is Unknown, and PostProcess stops with an error.
      if (node.parent != null && (node.parent.IsFunction() || node.parent.IsMemberFunction()))
        return SharedVariableAccessModes.FunctionParameter;

      return SharedVariableAccessModes.Unknown;
    }

    /// <summary>
    /// True when no variable referenced inside node has the name of one of the loop's iterators.
    /// The comparison uses names only, not types.
    /// </summary>
    private static bool NoIteratorDependency(MultiDimForLoop multiDimForLoop, ExpressionTreeNode node) {
      var iterators = new HashSet<string>(multiDimForLoop.elem.Select(elem => elem.iteratorNode.GetVariableName()));
      return !CodeBlock.EnumVariableAccesses(node, null).Select(x => x.GetVariableName()).Any(iterators.Contains);
    }

    /// <summary>
    /// Only one-argument forms count, so for example sum(s, 2) is not treated as an aggregation.
    /// </summary>
    private static bool IsAggregationFunction(ExpressionTreeNode n) {
      return n.IsFunction("sum", 1) || n.IsFunction("prod", 1) || n.IsFunction("min", 1) || n.IsFunction("max", 1) || n.IsFunction("mean", 1);
    }

    /// <summary>
    /// Yields the node itself and then each ancestor up to the root.
    /// </summary>
    private static IEnumerable<ExpressionTreeNode> EnumParentNodes(ExpressionTreeNode expr) {
      while (expr != null) {
        yield return expr;
        expr = expr.parent;
      }
    }

    /// <summary>
    /// Climbs outward while the loop is the first statement of an enclosing for loop's body,
    /// reached through a Container. For example, called on the j loop of for i / for j / body, it
    /// climbs to the i loop, and RecognizeForMultidimLoop then sees both as one 2-D nest.
    /// </summary>
    static MultiDimForLoop GetContainingMultiDimLoop(ForLoop forLoop) {
      while (forLoop.parent != null && forLoop.parent.parent != null && forLoop.parent.Type == ControlStructureTypes.Container &&
             forLoop.parent.parent.Type == ControlStructureTypes.ForLoop && ReferenceEquals(((ForLoop)forLoop.parent.parent).Body.first, forLoop.first))
        forLoop = (ForLoop)forLoop.parent.parent;

      var multiDimForLoop = AffineLoopTransformation.RecognizeForMultidimLoop(forLoop.first);
      return multiDimForLoop;
    }

    /// <summary>
    /// Builds a matrix with one row per index and one column per coefficient of the first
    /// polynomial. It fails as soon as SetCell rejects a value. The caller makes sure coeffs is
    /// non-empty before calling.
    /// </summary>
    bool TryGetMatrix(Polynomial[] coeffs, out RationalMatrix A) {
      A = new RationalMatrix(coeffs.Length, coeffs[0].coeff.Length);
      for (int i = 0; i < A.rows; i++)
        for (int j = 0; j < A.cols; j++)
          if (!A.SetCell(i, j, coeffs[i].coeff[j]))
            return false;

      return true;
    }

    /// <summary>
    /// Returns the node itself or its nearest ancestor with an assignment operator, or null at the
    /// root. The classifier passes node.parent.
    /// </summary>
    ExpressionTreeNode GetParentAssignment(ExpressionTreeNode node) {
      while (node != null && !node.symbol.IsAssignmentOperator())
        node = node.parent;
      return node;
    }

    #region expand fetch allocate
    /// <summary>
    /// Expands a shared declaration s = rhs. Declarations inside any loop are rejected, as is
    /// shared() on the right. uninit(...) is rewritten into a direct allocation. Anything else
    /// becomes s(:,...,:) = rhs preceded by an allocation, and that copy is lowered to loops and
    /// spread over the block's threads.
    /// </summary>
    bool ExpandFetchAllocate(CodeBlock cb, ExpressionTreeNode sharedVariable, InstructionNode ins, IContextProvider contextProvider, Compiler.Context context, List<ExpressionTreeNode> sharedVariables) {
      string funcName;

      if (HasParentLoop(ins.ControlStructure)) {
        context.RaiseError("shared variables cannot be declared inside a loop!");
        return false;
      }

      if (ins.Expr.children[1].IsFunction(out funcName) && (funcName == "shared" || funcName == "shared_T")) {
        context.RaiseError("Cannot use `shared()` to initialize a shared variable! Use `uninit` instead.");
        return false;
      }

      if (ins.Expr.children[1].IsFunction(out funcName) && (funcName == "uninit" || funcName == "uninit_T")) {
        ins.Expr = GenerateSharedMemoryAllocationExpr(sharedVariable, ins.Expr.children[1], contextProvider);
        return true;
      }

      var indexers = new PostFixExpressionBuilder();
      var varName = sharedVariable.GetVariableName();
      var matrixType = sharedVariable.TypeInfo;

      // One ':' per dimension of the shared type, so a 3-D matrix becomes s(:,:,:).
      for (int i = 0; i < matrixType.max_dims; i++)  // one column index for each dimension
        indexers.variableRef(":", QTypeInfo.Vec);
      indexers.arrayIndexer(varName, matrixType.max_dims, matrixType);

      // The left side is overwritten in place, so the instruction keeps its position in the list.
      ins.Expr.children[0].CopyFrom(indexers);

      // The allocation is built from the original right-hand side, from which it infers the size.
      // The copy is then lowered and flattened within a single-instruction range.
      cb.PrependExpressionInstruction(ref ins, ins.LineNumber, GenerateSharedMemoryAllocationExpr(sharedVariable, ins.Expr.children[1], contextProvider));
      cb.PushRange(InstructionRange.Single(ins));
      ExpandForLoop(cb, sharedVariables, matrixType.GetElementType(), contextProvider);
      FlattenLoopDistributeOverThreadBlock(cb, cb.Range.First);
      cb.PopRange();
      return true;
    }

    /// <summary>
    /// Lowers matrix slicing in the current range to explicit loops. It first reduces size
    /// allocations, then converts slicing for device code with a SIMD width taken from the element
    /// type, and throws if conversion fails. A listener records the locals created meanwhile.
    /// </summary>
    void ExpandForLoop(CodeBlock cb, List<ExpressionTreeNode> sharedVariables, QTypeInfo elemType, IContextProvider contextProvider) {
      var addedVariables = new List<ExpressionTreeNode>();
      cb.ApplyTransform(new SizeAllocatorReduction(), contextProvider);

      VerifyMatrixSlicingToLoopConversion(cb, cb.Range.First,
        cb.ApplyTransform(
          new ConvertMatrixSlicingToLoops() {
            isHostFunction = false,
            simdWidth = GetSIMDWidthForElem(elemType),
            removeKernels = true,
            expandVecXLoops = true
          },
          new ContextProviderVariableAddListener(contextProvider, addedVariables)));
      cb.UpdateControlFlow();

      // restore MAT1 promotions
      foreach (var v in addedVariables.Where(v => v.TypeInfo.IsMatrixTypeButNoCell() && !v.GetVariableName().StartsWith("@"))) {
        var defIns = cb.EnumAssignmentsTo(v).FirstOrDefault();
        if (defIns != null) {
          var type = v.TypeInfo.Copy();
          type.access_modifier |= AccessModifiers.shared;

          defIns.children[0].CopyFrom(ExpressionTreeNodeUtils.MakeVariableDecl(v.GetVariableName(), type));
          sharedVariables.Add(v);
        }
      }

      if (addedVariables.Count > 0) {
        cb.EnumExpressions().ForEach(expr => expr.UnconvertToRNF());
      }
    }

    /// <summary>
    /// Single-precision floats give 4, complex scalars 2, integers 2, and everything else 1. The
    /// checks run in that order, so the single-precision flag takes priority.
    /// </summary>
    private static int GetSIMDWidthForElem(QTypeInfo elemType) {
      var simdWidth = 1;
      if ((elemType.flags & QTypeInfo.Flags.Float_Single) > 0)
        simdWidth = 4;
      else if (elemType.typeSpec == Computations.QValue.Types.QVT_COMPLEXSCALAR)
        simdWidth = 2;
      else if ((elemType.flags & QTypeInfo.Flags.Integer) > 0)
        simdWidth = 2;
      return simdWidth;
    }
    #endregion

    #region expand store
    /// <summary>
    /// Store, FetchOverwrite and Aggregator all start alike. They collapse one-element vector
    /// indices, lower the single statement to loops over its current range, and distribute the
    /// first resulting loop over the thread block.
    /// </summary>
    bool ExpandStore(CodeBlock cb, ExpressionTreeNode sharedVariable, InstructionNode ins, List<ExpressionTreeNode> sharedVariables, IContextProvider contextProvider) {
      // Collapsing [x] to x gives the index a scalar type before the slicing conversion runs.
      DissolveVec1Indices(ins.Expr);

      cb.PushRange(InstructionRange.Single(ins));
      ExpandForLoop(cb, sharedVariables, sharedVariable.TypeInfo.GetElementType(), contextProvider);
      FlattenLoopDistributeOverThreadBlock(cb, cb.Range.First);
      cb.PopRange();
      return true;
    }
    #endregion


    #region expand fetch overwrite
    private bool ExpandFetchOverwrite(CodeBlock cb, ExpressionTreeNode sharedVariable, InstructionNode ins, List<ExpressionTreeNode> sharedVariables, IContextProvider contextProvider) {
      DissolveVec1Indices(ins.Expr);
      cb.PushRange(InstructionRange.Single(ins));
      ExpandForLoop(cb, sharedVariables, sharedVariable.TypeInfo.GetElementType(), contextProvider);
      FlattenLoopDistributeOverThreadBlock(cb, cb.Range.First);
      cb.PopRange();
      return true;
    }
    #endregion

    #region expand array calculation
    /// <summary>
    /// The classifier has already shown that the loop's index mapping is invertible and that the
    /// loop reads no thread-dependent variable, so the recognized nest is flattened directly from
    /// its content's first instruction.
    /// </summary>
    bool ExpandArrayCalculation(CodeBlock cb, ExpressionTreeNode sharedVariable, InstructionNode ins, IContextProvider contextProvider, MultiDimForLoop multiDimLoop) {
      // attempt to flatten loop with array <var_name>(indexer/slicers...) and distribute over thread block
      FlattenLoopDistributeOverThreadBlock(cb, multiDimLoop.Content.First);
      return true;
    }
    #endregion

    #region expand aggregator
    /// <summary>
    /// Turns sum, prod, min, max or mean of a shared variable into a parallel tree reduction. The
    /// statement is first lowered and flattened like a Store, and the resulting single loop
    /// provides the accumulation used to build the reduction.
    /// </summary>
    bool ExpandAggregator(CodeBlock cb, ExpressionTreeNode sharedVariable, InstructionNode ins, List<ExpressionTreeNode> sharedVariables, IContextProvider contextProvider) {
      DissolveVec1Indices(ins.Expr);

      cb.PushRange(InstructionRange.Single(ins));
      ExpandForLoop(cb, sharedVariables, sharedVariable.TypeInfo.GetElementType(), contextProvider);
      FlattenLoopDistributeOverThreadBlock(cb, cb.Range.First);

      // Exactly one for loop must remain after lowering. Otherwise compilation stops with a
      // generic compiler exception.
      var forLoops = cb.EnumForLoops().Count();

      if (forLoops != 1)
        throw new GenericCompilerException("SharedMemPromotionTransform: aggregator expansion not supported.");

      // The current range is saved now because it is replaced as a whole by the reduction code at
      // the end.
      var range = cb.Range;
      var forLoop = cb.EnumForLoops().First();
      // The last statement of the loop body has the form target op= B(idx...). Its right-hand
      // indexer supplies the array B and its index expressions, and the compound operator gives
      // the pairwise operator accOp.
      var accumulator = forLoop.Body.last.Expr;
      // The range's last instruction. When its expression is null, a new final store is built
      // below.
      var bestStoreExpression = cb.Range.Last.Expr;
      var accumulations = accumulator.children[1];
      var accumulatorName = accumulations.GetVariableName();
      // compound assignment operator -> corresponding binary operator
      var accOp = (OperatorTypes)(byte)((byte)(OperatorTypes)accumulator.symbol.value - 28);
      var accumulationDepth = accumulations.children.Length;

      // start generating code for the parallel adder loops
      CodeBlock aggCb;
      // Template of a doubling loop. $bit takes the values 1, 2, 4, ... while it is below
      // numel($B), or below the extent along d for several indices, with a sync after each round.
      // For example, 8 elements give rounds with $bit 1, 2 and 4.
      if (accumulationDepth == 1)
        aggCb = new CodeBlock(@"
                    $bit = 1
                    while $bit < numel($B)
                        for_loop
                        syncthreads
                        $bit *= 2
                    end");
      else
        aggCb = new CodeBlock(@"
                    $bit = 1
                    while $bit < size($B, d)
                        for_loop
                        syncthreads
                        $bit *= 2
                    end");

      PostFixExpressionBuilder expr;
      var aggregatedCb = new CodeBlock(initTerminator: true);
      // One reduction loop per index of B, run one after another. dim selects which index is
      // shifted by $bit.
      for (int dim = 0; dim < accumulationDepth; dim++) {
        var expandedOutputExpr = accumulations.children[dim];

        // Each dimension works on a fresh clone of the template, with $B and d substituted and
        // for_loop replaced by a copy of the flattened loop.
        var mainBlock = (CodeBlock)aggCb.Clone();

        mainBlock.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode> {
          { "$B", ExpressionTreeNodeUtils.MakeVariableRef(accumulatorName) },
          { "d", ExpressionTreeNodeUtils.MakeConstant(dim) }
        });
        mainBlock.SubstituteBlock(new Dictionary<string, CodeBlock> {
          { "for_loop", new CodeBlock(forLoop.Range.Copy()) }
        });

        // Guard mod(i, 2*$bit) == 0 on the current index. For example, with $bit = 2, indices 0, 4
        // and 8 combine with 2, 6 and 10.
        expr = new PostFixExpressionBuilder();
        expr.val(expandedOutputExpr);
        expr.constant(2);
        expr.variableRef("$bit", QTypeInfo.Int);
        expr.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
        expr.function("mod", 2, QTypeInfo.Int);
        expr.constant(0);
        expr.op(OperatorTypes.OP_EQUAL, QTypeInfo.Int); // mod(i, 2*$bit) == 0

        var if_guard = new If(expr, ins.LineNumber);

        expr = new PostFixExpressionBuilder(); // B(i) = B(i) op B(i + $bit)
        for (int k = 0; k < accumulationDepth; k++)
          expr.val(accumulations.children[k]);
        expr.arrayIndexer(accumulatorName, accumulationDepth);

        for (int k = 0; k < accumulationDepth; k++)
          expr.val(accumulations.children[k]);
        expr.arrayIndexer(accumulatorName, accumulationDepth);

        // The third indexer copies every index but adds $bit to the one at position dim, which
        // addresses the partner element.
        for (int k = 0; k < accumulationDepth; k++) {
          expr.val(accumulations.children[k]);

          if (k == dim) {
            expr.variableRef("$bit", QTypeInfo.Int);
            expr.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
          }
        }
        expr.arrayIndexer(accumulatorName, accumulationDepth);

        expr.op(accOp);
        expr.assign();

        if_guard.Append(new InstructionNodes.Expression(ins.LineNumber, expr));

        mainBlock.UpdateControlFlow();
        var loop = mainBlock.EnumForLoops().First();
        // The template loop's body is replaced by the guarded statement. With several indices, the
        // body's first instruction is kept and only the rest is replaced.
        var replacedBlockRange = loop.Body.Range;
        if (accumulationDepth > 1)
          replacedBlockRange = replacedBlockRange.WithoutFirst;

        mainBlock.InsertBlock(replacedBlockRange.First, new CodeBlock(if_guard.Range));
        mainBlock.RemoveRange(replacedBlockRange);

        // A trailing nop gives the block a concrete last instruction, so jumps to the block's End
        // can be redirected to it before the block is appended.
        mainBlock.AppendInstruction(InstructionNodes.CreateNop(ins.LineNumber));

        // Redirect jumps to the end of the block to its last instruction.
        mainBlock.Range.ForEach(n => n.RedirectJumps(mainBlock.End, mainBlock.Last));

        aggregatedCb.AppendBlock(mainBlock);
      }

      // Without a final expression, the reduction target is assigned B(0,...,0). Index 0 passes
      // the guard in every round, so it ends up holding the combined value. An existing final
      // expression is kept instead, with its reference to the target replaced by B(0).
      if (bestStoreExpression == null) {
        expr = new PostFixExpressionBuilder();
        expr.val(accumulator.children[0]);
        for (int i = 0; i < accumulationDepth; i++)
          expr.constant(0);
        expr.arrayIndexer(accumulatorName, accumulationDepth);
        expr.assign();

        bestStoreExpression = expr;
      } else {
        expr = new PostFixExpressionBuilder();
        expr.constant(0);
        expr.arrayIndexer(accumulatorName, 1);

        CodeBlock.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode>() {
          { accumulator.children[0].GetVariableName(), expr },
        }, bestStoreExpression);
      }

      aggregatedCb.AppendExpressionInstruction(ins.LineNumber, bestStoreExpression);


      // Pops the single-instruction range first, because the reduction replaces the whole saved
      // range in the enclosing block.
      cb.PopRange();

      cb.InsertBlock(range.First, aggregatedCb);
      cb.RemoveRange(range);

      return true;
    }
    #endregion

    #region flatten loop and distribute over threads
    /// <summary>
    /// Collapses a recognized loop nest into one loop over a linear index that starts at the thread
    /// index and steps by the thread count. With several dimensions, the original iterators are
    /// recovered via ind2pos. The loop may be vectorized, and a block-wide sync follows it. Returns
    /// false when no for loop starts at loopIns.
    /// </summary>
    private bool FlattenLoopDistributeOverThreadBlock(CodeBlock cb, InstructionNode loopIns) {
      // A Container instruction right before a for loop is skipped, so callers may pass the first
      // instruction of a range.
      if (loopIns.ControlStructure.Type == ControlStructureTypes.Container &&
          loopIns.Next?.ControlStructure.Type == ControlStructureTypes.ForLoop)
        loopIns = loopIns.Next;

      if (loopIns.ControlStructure.Type != ControlStructureTypes.ForLoop)
        return false; // loop could not be flattened

      // locate sequence of multidimensional loops
      var multiDimForLoop = AffineLoopTransformation.RecognizeForMultidimLoop(loopIns);
      if (multiDimForLoop.Body.First.IsNop()) {
        cb.PushRange(multiDimForLoop.Content);
        ControlFlowAnalyzer.Analyze(cb);
        cb.PopRange();

        // get the new range, which has updated control structure information
        multiDimForLoop = AffineLoopTransformation.RecognizeForMultidimLoop(loopIns);
      }

      var simdWidth = 1;  // if loop body has "auto_vectorize" annotation
      var innermostTripCount = 1;  // trip count of the innermost loop
      // An auto_vectorize attribute on the body supplies simd_width, defaulting to 1. For nests
      // deeper than one level, the innermost trip count upper + 1 - lower must fold to a constant
      // multiple of the width. For example, 0..15 gives 16 and keeps width 4, while 0..9 gives 10
      // and falls back to 1.
      if (multiDimForLoop.Body.First.IsCodeAttribute("auto_vectorize")) {
        var vectorize_attr = new CodeAttribute(multiDimForLoop.Body.First.Expr);
        simdWidth = (int?)vectorize_attr.@params["simd_width"] ?? 1;

        if (multiDimForLoop.Dims > 1) {// there exist potential misaligned stores
          var innerLoop = multiDimForLoop.elem.Last();
          // trip_count = (innerLoop.upperboundNode + 1 - innerLoop.lowerboundNode)

          var innerLoopTripCount = new PostFixExpressionBuilder();
          innerLoopTripCount.val(innerLoop.upperboundNode);
          innerLoopTripCount.constant(1);
          innerLoopTripCount.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
          innerLoopTripCount.val(innerLoop.lowerboundNode);
          innerLoopTripCount.op(OperatorTypes.OP_SUB, QTypeInfo.Int);

          var loopBoundExpr = innerLoopTripCount.BuildNode();
          CodeBlock.PrecalculateConstants(loopBoundExpr);

          if (!loopBoundExpr.IsConstantInt(out innermostTripCount) || (innermostTripCount % simdWidth) != 0)
            // we must abort the SIMD vectorization when the trip count is not a multiple of the SIMD width
            simdWidth = 1;
        }
      }


      // (upperbound1+1)*(upperbound2+1)*...*(upperboundN+1)

      var loopBoundsProduct = ExpressionTreeNodeUtils.Multiply(
        multiDimForLoop.elem.Map(forLoop => ExpressionTreeNodeUtils.Add(new[] { forLoop.upperboundNode, ExpressionTreeNodeUtils.MakeConstant(1) }, QTypeInfo.Int)),
        QTypeInfo.Int);

      // Each dimension contributes upperbound + 1 iterations, and subtracting one gives the
      // flattened loop's inclusive bound. For example, upper bounds 3 and 7 give 4*8 - 1 = 31.
      ExpressionTreeNode expr = loopBoundsProduct;
      ExpressionTreeNodeExt.Subtract(expr, ExpressionTreeNodeUtils.MakeConstant(1), null);
      SimpleAlgebraicSimplification.Process(expr, true);

      // A single dimension reuses its own iterator, while a nest gets the fresh index $i.
      var loop_body_i_eq_expr = multiDimForLoop.Dims == 1 ? multiDimForLoop.elem[0].iteratorNode : ExpressionTreeNodeUtils.MakeVariableRef("$i", QTypeInfo.Int);
      // Each thread starts at its index and steps by the thread count up to int(bound /
      // simdWidth). For example, with 4 threads and bound 31, thread 1 visits 1, 5, ..., 29.
      var tmpFor = new ForLoop(loop_body_i_eq_expr, GetThreadIdx(), DivideInt(expr, simdWidth), GetThreadCnt(), 100, loopIns.LineNumber, assumePositiveStepValue: true);

      // The loop trip count is divided by the vectorization width.

      var loop = new CodeBlock(multiDimForLoop.Body.Copy());

      // The body copy gets the innermost iterator, or the single iterator, replaced by its
      // vectorized form. With width 4, iteration 2 then covers the slice 8 to 11. Constants are
      // then folded.
      if (simdWidth > 1) {
        ExpressionTreeNode loop_body_var;
        if (multiDimForLoop.Dims == 1)
          loop_body_var = loop_body_i_eq_expr;
        else
          loop_body_var = multiDimForLoop.elem.Last().iteratorNode;

        // substitute the loop variable for the multiplied form in the inner loop, i.e. i -> i*simdWidth + (0:simdWidth-1)
        var substExpr = new PostFixExpressionBuilder();
        substExpr.val(loop_body_var);
        substExpr.constant(simdWidth);
        substExpr.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
        substExpr.constantSlice(0, simdWidth);
        substExpr.op(OperatorTypes.OP_ADD, TypeUtils.VectorType(simdWidth, convertVec1ToScalar: false));

        loop.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode> {
          { loop_body_var.GetVariableName(), substExpr },
        });

        loop.PrecalculateConstants();
      }

      var tmpBlock = new CodeBlock(initTerminator: true);

      // With several dimensions, the first body statement recovers the iterators as [i1,...,iN] =
      // ind2pos([extents], linear index), with extents of upperbound + 1. Under vectorization the
      // last extent becomes innermostTripCount / width, so 16 and width 4 give 4.
      if (multiDimForLoop.Dims > 1) {
        var ind2posExpr = new PostFixExpressionBuilder();
        for (int i = 0; i < multiDimForLoop.elem.Length; i++)
          ind2posExpr.val(multiDimForLoop.elem[i].iteratorNode);

        ind2posExpr.referencer(multiDimForLoop.elem.Length);

        for (int i = 0; i < (simdWidth != 1 ? multiDimForLoop.elem.Length - 1 : multiDimForLoop.elem.Length); i++) {
          ind2posExpr.val(multiDimForLoop.elem[i].upperboundNode);
          ind2posExpr.constant(1);
          ind2posExpr.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
        }

        if (simdWidth > 1)
          ind2posExpr.constant(innermostTripCount / simdWidth);

        ind2posExpr.vectorCtor(multiDimForLoop.elem.Length, TypeUtils.VectorType(multiDimForLoop.elem.Length, convertVec1ToScalar: false));
        ind2posExpr.val(loop_body_i_eq_expr);
        ind2posExpr.function("ind2pos", 2, TypeUtils.VectorType(multiDimForLoop.elem.Length, convertVec1ToScalar: false));
        ind2posExpr.assign(TypeUtils.VectorType(multiDimForLoop.elem.Length, convertVec1ToScalar: false));

        tmpBlock.AppendExpressionInstruction(loopIns.LineNumber, ind2posExpr);
      }

      tmpBlock.AppendBlock(loop);
      // The body goes into the new loop without tmpBlock's terminator. outBlock is then built from
      // the list that holds the new loop.
      tmpFor.Append(tmpBlock.Range.WithoutLast);

      var outBlock = new CodeBlock(tmpFor.first.List);

      // A block-wide synchronization after the loop means every thread's writes are done before
      // the following statements run.
      var syncEnd = outBlock.End;
      if (enableCooperativeGroups)
        outBlock.PrependExpressionInstruction(ref syncEnd, loopIns.LineNumber, MakeThreadBlockMethod("sync", QTypeInfo.Unspecified));
      else
        outBlock.PrependInstruction(ref syncEnd, new InstructionNodes.Keyword(loopIns.LineNumber, KeywordTypes.KW_SYNCTHREADS));


      // the above operations should have preserved the set of instructions in the loop - removing them from the tree might
      // affect further transformations, since we traverse the loops in depth first order and merge ranges in this step.
      // We therefore remove the ranges after the for loop construction has taken place.

      cb.InsertBlock(loopIns, outBlock);
      // Removes the original nest's content after the new loop is inserted before it.
      cb.RemoveRange(multiDimForLoop.Content);

      return true;
    }

    /// <summary>
    /// Returns int(node / intVal) built on a deep copy, so node itself stays unchanged. With 1 it
    /// returns node as is. For example, 31 and 4 give int(31/4).
    /// </summary>
    private ExpressionTreeNode DivideInt(ExpressionTreeNode node, int intVal) {
      if (intVal != 1)
        return ExpressionTreeNodeUtils.MakeFunctionExpr("int", QTypeInfo.Int, node.DeepCopy().Divide(ExpressionTreeNodeUtils.MakeConstant(intVal)));

      return node;
    }
    #endregion


    /// <summary>
    /// Builds decl = shared(...), or shared_T(type, ...) for non-scalar elements. uninit and
    /// uninit_T pass their arguments straight through. Otherwise the size comes from the static
    /// matrix size when it is known, or is computed at run time from the right-hand side.
    /// </summary>
    private static ExpressionTreeNode GenerateSharedMemoryAllocationExpr(ExpressionTreeNode sharedVariable, ExpressionTreeNode rhs, IContextProvider contextProvider) {
      string funcName;

      var assignmentNode = new PostFixExpressionBuilder();
      var sharedType = sharedVariable.TypeInfo.RemoveAccessModifier(AccessModifiers.shared);
      if (rhs.IsFunction(out funcName) && (funcName == "uninit" || funcName == "uninit_T")) {
        assignmentNode.val(ExpressionTreeNodeUtils.MakeOptVariableDecl(sharedVariable));
        for (int i = 0; i < rhs.children.Length; i++)
          assignmentNode.val(rhs.children[i]);
        assignmentNode.function(funcName == "uninit" ? "shared" : "shared_T", rhs.children.Length, sharedType);
        assignmentNode.assign(sharedVariable.TypeInfo);

        return assignmentNode;
      }


      assignmentNode.val(ExpressionTreeNodeUtils.MakeOptVariableDecl(ExpressionTreeNodeUtils.MakeVariableRef(
        sharedVariable.GetVariableName(), sharedType)));

      // RHS, e.g. rhs = a(:,:), and we create the allocation expression shared();
      var size = sharedType.InferMatrixSize();
      int arguments;

      // Non-scalar element types pass their type name as an extra leading argument. arguments
      // counts only the size arguments, hence the +1 for shared_T below.
      var isScalarBase = sharedType.GetElementType().Equals(QTypeInfo.Scalar);
      if (!isScalarBase)
        assignmentNode.typeName(sharedType.GetElementType().ToString());

      if (size != null) {
        // With a static size, a 1-D type gets the product of all extents as a single argument, so
        // [1,64] becomes 64. Other types get one constant per dimension.
        if (sharedVariable.TypeInfo.max_dims == 1) {
          arguments = 1;
          assignmentNode.constant(CoreUtils.Prod(size));
        } else {
          arguments = size.Length;
          for (int i = 0; i < size.Length; i++)
            assignmentNode.constant(size[i]);
        }
      } else { // We need to calculate the size in runtime
        DissolveVec1Indices(rhs);

        arguments = 1;

        // Run-time size from an indexer whose indices are all scalars, one-element vectors, or
        // expressions with exactly one range. Several extents are packed into a vector.
        if (rhs.IsArrayIndexer() && rhs.children.All(c => c.TypeInfo.IsScalar() ||
                                                   (c.TypeInfo.IsVecXType() && c.TypeInfo.typeLength.Value == 1) ||
                                                   HasSequence(c))) {

          // Per index: a scalar gives extent 1, and a range a..s..b gives int((b-a)/s)+1, so
          // 1..2..7 yields 4.
          foreach (var expr in rhs.children) {
            if (expr.TypeInfo.IsScalar() || (expr.TypeInfo.IsVecXType() && expr.TypeInfo.typeLength.Value == 1))
              assignmentNode.constant(1);
            else {
              var sequence = GetSequence(expr);
              // A plain .. range has step 1 and needs no division. Any other range reads its step
              // from the middle child.
              var step = sequence.symbol.IsOperator(OperatorTypes.OP_DOTDOT) ? ExpressionTreeNodeUtils.MakeConstant(1) : sequence.children[1];
              assignmentNode.val(sequence.children.Last());
              assignmentNode.val(sequence.children.First());
              assignmentNode.op(OperatorTypes.OP_SUB, QTypeInfo.Int);
              if (!step.IsConstantScalarWithValue(1)) {
                assignmentNode.val(step);
                assignmentNode.op(OperatorTypes.OP_DIVIDE, QTypeInfo.Scalar);
                assignmentNode.function("int", 1, QTypeInfo.Int);
              }
              assignmentNode.constant(1);
              assignmentNode.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
            }
          }
          if (rhs.children.Length > 1)
            assignmentNode.vectorCtor(rhs.children.Length, TypeUtils.VectorType(rhs.children.Length, convertVec1ToScalar: false));


        } else if (rhs.IsArrayIndexer()) {
          // Other indexed right-hand sides take their size from the indexed array via size(a,
          // dims). The dimension numbers come from the set bits of sizeFlags, so bits 0 and 2 give
          // [0,2].
          var varName = rhs.GetVariableName();
          assignmentNode.variableRef(varName, contextProvider.GetLocalVariableType(varName));
          if (rhs.TypeInfo.max_dims == 1) {
            assignmentNode.constant(Unsafe.GetMSB((uint)(int)rhs.TypeInfo.sizeFlags));
            assignmentNode.function("size", 2, QTypeInfo.Int);
          } else {
            var sizeflags = (uint)(int)rhs.TypeInfo.sizeFlags;
            while (sizeflags > 0) {
              var idx = Unsafe.GetLSB(sizeflags);
              assignmentNode.constant(idx);
              sizeflags &= ~(1u << idx);
            }
            assignmentNode.vectorCtor(rhs.TypeInfo.max_dims, TypeUtils.VectorType(rhs.TypeInfo.max_dims, convertVec1ToScalar: false));

            assignmentNode.function("size", 2, TypeUtils.VectorType(rhs.TypeInfo.max_dims, convertVec1ToScalar: false));
          }
        } else {
          // Any other right-hand side uses numel(rhs) for 1-D types and size(rhs) otherwise.
          assignmentNode.val(rhs);
          assignmentNode.function(rhs.TypeInfo.max_dims == 1 ? "numel" : "size", 1, TypeUtils.VectorType(rhs.TypeInfo.max_dims, convertVec1ToScalar: false));
        }
      }

      if (isScalarBase)
        assignmentNode.function("shared", arguments, sharedType);
      else
        assignmentNode.function("shared_T", arguments + 1, sharedType);
      assignmentNode.assign(sharedType);

      var result = assignmentNode.BuildNode();

      // perform some post-op simplifications
      SimpleAlgebraicSimplification.Process(result, true);
      // Runs on the allocation call, the right child of the built assignment.
      SizeAllocatorReduction.Process(result.children[1], contextProvider);

      return result;
    }

    /// <summary>
    /// Replaces all constant vectors of length 1 by their single element.
    /// </summary>
    private static void DissolveVec1Indices(ExpressionTreeNode rhs) {
      // Parent-first visit, where returning false skips the children of the replaced node.
      // Ancestors up to the nearest array indexer take the element's type. For example, in
      // s([i]+1) the index [i] becomes i and the + node is retyped like i.
      rhs.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, node => {
        if (node.IsConstantVectorOfLength(1)) {
          node.CopyFrom(node.children[0]);

          for (var parent = node.parent; parent != null && !parent.IsArrayIndexer(); parent = parent.parent) {
            parent.TypeInfo = node.TypeInfo.Copy();
          }

          return false;
        }
        return true;
      });
    }

    /// <summary>
    /// Recognizes a range, or a sum in which exactly one operand contains a range, such as 1..n +
    /// k. A sum with two range operands does not count.
    /// </summary>
    private static bool HasSequence(ExpressionTreeNode c) {
      if (c.symbol.IsOperator(OperatorTypes.OP_ADD))
        return c.children.Count(HasSequence) == 1;

      return c.symbol.IsOperator(OperatorTypes.OP_DOTDOT) || c.symbol.IsOperator(OperatorTypes.OP_DOTDOTDOT);
    }

    /// <summary>
    /// Follows the operand that contains the range, so for 1..n + k the extent is taken from 1..n
    /// alone. Returns null when no range is present, but callers reach it only for indices that
    /// passed HasSequence.
    /// </summary>
    private static ExpressionTreeNode GetSequence(ExpressionTreeNode c) {
      if (c.symbol.IsOperator(OperatorTypes.OP_ADD))
        return GetSequence(c.children.First(HasSequence));

      if (c.symbol.IsOperator(OperatorTypes.OP_DOTDOT) || c.symbol.IsOperator(OperatorTypes.OP_DOTDOTDOT))
        return c;

      return null;
    }

    /// <summary>
    /// Checks cs and its ancestors for any kind of loop. The outermost structure, whose parent is
    /// null, is not examined.
    /// </summary>
    private bool HasParentLoop(ControlStructure cs) {
      while (cs.parent != null) {
        if (cs.Type == ControlStructureTypes.ForLoop ||
            cs.Type == ControlStructureTypes.WhileLoop ||
            cs.Type == ControlStructureTypes.RepeatLoop)
          return true;

        cs = cs.parent;
      }

      return false;
    }

    /// <summary>
    /// Nearest enclosing for loop, starting with cs itself. The outermost structure is not
    /// examined, and null means there is none.
    /// </summary>
    ForLoop GetParentForLoop(ControlStructure cs) {
      while (cs.parent != null) {
        if (cs.Type == ControlStructureTypes.ForLoop)
          return (ForLoop)cs;

        cs = cs.parent;
      }

      return null;
    }

    /// <summary>
    /// Thread-dependent variables, seeded with the blkpos and pos arguments. One forward pass then
    /// marks all variable outputs of any instruction that reads an active variable. Shared
    /// variables and names from an assume_blk_constant cell are excluded. For example, x = blkpos*2
    /// followed by y = x+1 makes both x and y active.
    /// </summary>
    HashSet<ExpressionTreeNode> GetActiveVariables(CodeBlock cb, ArgumentDecl[] inArgs, List<ExpressionTreeNode> sharedVariables) {
      // How to construct the active set of variables:
      // - collect variable decls of shared
      // - inArgs
      // - variable decl -> variable refs
      var noCodeAttributesEqualityComparer = new TypelessExpressionTreeNodeEqualityComparer();

      var activeVariables = new HashSet<ExpressionTreeNode>(
        // assume kernel, which is what the shared memory promotion transform currently only supports.
        inArgs.Where(arg => arg.name == "blkpos" ||
                            arg.name == "pos")
              .Select(arg => ExpressionTreeNodeUtils.MakeVariableRef(arg.name, arg.type)),
        noCodeAttributesEqualityComparer);

      var ignoredDependencies = new HashSet<ExpressionTreeNode>(sharedVariables, noCodeAttributesEqualityComparer);

      // shared_mem_promotion attributes are consumed here and deleted from the code whether or not
      // they list names.
      cb.FilterCodeAttributes(codeAttr => {
        if (codeAttr.name == "shared_mem_promotion") {
          var assume_thread_constant = (ExpressionTreeNode)codeAttr.@params["assume_blk_constant"];
          if (assume_thread_constant?.IsCellVectorExpr() == true)
            ignoredDependencies.AddRange(assume_thread_constant.children);
          return CodeAttributeAction.Delete;
        }
        return CodeAttributeAction.None;
      });

      // add any variable who's assignment statements have a data dependency on a currently active variable
      foreach (var ins in cb.Range) {
        // Note: we ignore instructions that have no dataflow analysis, nops and code attributes
        if (ins.DataFlow != null && ins.Expr != null && !ins.Expr.IsCodeAttribute()) {
          foreach (var inp in ins.DataFlow.inputs.Where(ExpressionTreeNodeExt.IsVariableRef))
            if (activeVariables.Contains(inp)) {
              activeVariables.AddRange(ins.DataFlow.outputs.Where(outp => outp.IsVariableRef() && !ignoredDependencies.Contains(outp)));
              break;
            }
        }
      }

      return activeVariables;
    }

    /// <summary>
    /// True when any instruction in the range has a data-flow input that equals an active variable,
    /// compared without types.
    /// </summary>
    bool HasActiveVariables(InstructionRange range, HashSet<ExpressionTreeNode> activeVariables) {
      var comparer = new TypelessExpressionTreeNodeEqualityComparer();
      return range.Any(ins => ins.DataFlow != null && ins.DataFlow.inputs.Intersect(activeVariables, comparer).Any());
    }

    /// <summary>
    /// Throws an internal error when the loop conversion returned false. Otherwise every expression
    /// in the block is converted back from RNF.
    /// </summary>
    void VerifyMatrixSlicingToLoopConversion(CodeBlock cb, InstructionNode ins, bool result) {
      if (result == false)
        throw new GenericCompilerException("Internal error in SharedMemPromotionTransform: failed to convert the high-level expression `{0}` to a for loop!", ins.Expr.ToString());

      cb.EnumExpressions().ForEach(expr => expr.UnconvertToRNF());
    }

    /// <summary>
    /// Walks backwards from the last instruction, skipping nops and erasing syncthreads keywords
    /// until it reaches any other instruction. The first instruction is not examined.
    /// </summary>
    private void RemoveRedundantSyncThreads(CodeBlock cb) {
      for (var ins = cb.Last; ins != cb.First && ins != null; ins = ins.Previous) {
        if (ins.IsNop()) {
          // no operation
        } else if (ins.IsKeyword(KeywordTypes.KW_SYNCTHREADS)) {
          ins.Erase();
        } else
          break;
      }
    }

    /// <summary>
    /// Tracks nested begin_grid_group and end_grid_group markers with two parallel stacks. Inside a
    /// group, shared allocations found before that group's shared_init() call are moved to the
    /// group's begin marker. Allocations after shared_init() stay where they are.
    /// </summary>
    private void MoveSharedAllocationsOutsideGridBlocks(CodeBlock cb) {
      var ranges = new Stack<InstructionNode>();
      var blockInitialized = new Stack<bool>();
      for (var ins = cb.First; ins != cb.End && ins != null; ins = ins.Next) {
        if (ins.IsNop()) {

        } else if (ins.IsCodeAttribute("begin_grid_group")) {
          ranges.Push(ins);
          blockInitialized.Push(false);
        } else if (ins.IsCodeAttribute("end_grid_group")) {
          ranges.Pop();
          blockInitialized.Pop();
        } else if (ranges.Count > 0) {
          if (ins.IsExpression()) {
            if (ins.Expr.IsFunction("shared_init",0)) {
              blockInitialized.Pop();
              blockInitialized.Push(true);
            }
            else if (IsSharedMemAllocation(ins.Expr)) {
              if (!blockInitialized.Peek()) {

                cb.RemoveRange(InstructionRange.Single(ins));
                cb.InsertInstruction(ranges.Peek(), ins);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Matches v = f(...) with plain assignment, a variable or declaration target, and f one of the
    /// shared allocation functions.
    /// </summary>
    private static bool IsSharedMemAllocation(ExpressionTreeNode expr) {
      string funcName;
      return
        expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN) &&
        (expr.children[0].IsVariableRef() || expr.children[0].IsVariableDecl()) &&
        expr.children[1].IsFunction(out funcName) &&
        IsSharedMemFunction(funcName);
    }

    public static bool IsSharedMemFunction(string funcName) {
      return funcName == "shared" || funcName == "cshared" || funcName == "shared_T" ||
             funcName == "shared_zeros" || funcName == "cshared_zeros" || funcName == "shared_zeros_T";
    }

    /// <summary>
    /// Used in cooperative-groups mode to build this_thread_block.sync() and the size and
    /// thread_idx field references.
    /// </summary>
    private ExpressionTreeNode MakeThreadBlockMethod(string methodName, QTypeInfo resultType) {
      return ExpressionTreeNodeUtils.MakeMethodCallExpr("this_thread_block", QTypeInfo.Unspecified, methodName, resultType);
    }

    private ExpressionTreeNode MakeThreadBlocFieldRef(string methodName, QTypeInfo resultType) {
      return ExpressionTreeNodeUtils.MakeFieldRefExpr("this_thread_block", QTypeInfo.Unspecified, methodName, resultType);
    }

    /// <summary>
    /// Step of every distributed loop, with GetThreadIdx below as the start. The form follows
    /// enableCooperativeGroups at call time, and the classifier compares existing loop bounds
    /// against these nodes with Equals.
    /// </summary>
    private ExpressionTreeNode GetThreadCnt() {
      if (enableCooperativeGroups)
        return MakeThreadBlocFieldRef("size", QTypeInfo.Int);
      return ExpressionTreeNodeUtils.MakeVariableRef(THREAD_CNT, QTypeInfo.Int);
    }

    private ExpressionTreeNode GetThreadIdx() {
      if (enableCooperativeGroups)
        return MakeThreadBlocFieldRef("thread_idx", QTypeInfo.Int);
      return ExpressionTreeNodeUtils.MakeVariableRef(THREAD_IDX, QTypeInfo.Int);
    }

    /// <summary>
    /// Passes every call through to the wrapped provider. AddLocalVariable also appends a typed
    /// reference to the shared list, which ExpandForLoop reads to find temporaries created during
    /// slicing conversion.
    /// </summary>
    private class ContextProviderVariableAddListener : IContextProvider, ILocalVariableTypeProvider {
      IContextProvider provider;
      List<ExpressionTreeNode> addedVariables;
      public ContextProviderVariableAddListener(IContextProvider provider, List<ExpressionTreeNode> addedVariables) {
        this.provider = provider;
        this.addedVariables = addedVariables;
      }

      Compiler IContextProvider.Compiler {
        get {
          return provider.Compiler;
        }
      }

      TypeCache IContextProvider.TypeCache {
        get {
          return provider.TypeCache;
        }
      }

      TypeResolverDelegate IContextProvider.TypeResolver {
        get {
          return provider.TypeResolver;
        }
      }

      void IContextProvider.AddLocalFunction(string name, FunctionDescriptor fd, InstructionNode definingIns) {
        provider.AddLocalFunction(name, fd, definingIns);
      }

      /// <summary>
      /// Records the variable before forwarding, so the list also holds names that the wrapped
      /// provider may handle in its own way.
      /// </summary>
      void IContextProvider.AddLocalVariable(string varName, QTypeInfo type) {
        addedVariables.Add(ExpressionTreeNodeUtils.MakeVariableRef(varName, type));
        provider.AddLocalVariable(varName, type);
      }

      IEnumerable<string> IContextProvider.EnumLocalVariableNames() {
        return provider.EnumLocalVariableNames();
      }

      string IContextProvider.GenerateClosureVarName() {
        return provider.GenerateClosureVarName();
      }

      QTypeInfo ILocalVariableTypeProvider.GetLocalVariableType(string varName) {
        return provider.GetLocalVariableType(varName);
      }

      public InstructionNode GetLocalVariableDefiningInstruction(string varName) {
        return provider.GetLocalVariableDefiningInstruction(varName);
      }

      bool IContextProvider.IsFunctionParameter(string varName, FunctionParameterTypes paramType) {
        return provider.IsFunctionParameter(varName, paramType);
      }

      bool IContextProvider.IsLocalVariableConstant(string varName) {
        return provider.IsLocalVariableConstant(varName);
      }

      bool IContextProvider.LocalVariableExists(string varName) {
        return provider.LocalVariableExists(varName);
      }

      void IContextProvider.RemoveLocalVariable(string varName) {
        provider.RemoveLocalVariable(varName);
      }
    }
  }
}
