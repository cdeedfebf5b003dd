/*
 * Rewrites a parallel kernel into a streaming form for the Vivado HLS backend. Transform adds a
 * $datadims argument, reads the kernel_arg attributes, and derives a per-dimension maximum window
 * size and minimum window offset over the local-window arguments. It then builds a root block that
 * sets the data dimensions, marks matrix arguments as streams, creates one line buffer per
 * local-window argument, and wraps the kernel body in loops over the data plus the window. Indexed
 * reads become hls_linebuf_getval calls on the buffer, and indexed writes become
 * hls_write_streamval calls. After constant folding and hls_condif expansion, the root block
 * replaces the old kernel body.
 */
namespace Quasar.Compiler.Backends.VivadoHLS {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Quasar.Compiler.CodeFactory;
  using Quasar.Compiler.CodeFactory.Transforms;
  using Quasar.Compiler.Expressions;
  using Quasar.Compiler.KernelTransforms;
  using Quasar.Compiler.KernelTransforms.CodeAttributes;
  using Quasar.Computations;
  using Quasar.TypeSystem;

  /// <summary>
  /// Implements a pass which prepares the kernel for the Vivado HLS backend
  /// </summary>
  public class VivadoHLSPreparationPass : KernelTransformBase {

    /// <summary>
    /// The expression optimizer
    /// </summary>
    readonly ExpressionOptimizer opt;

    /// <summary>
    /// Initializes a new instance of the <see cref="VivadoHLSPreparationPass"/> class.
    /// </summary>
    public VivadoHLSPreparationPass() {
      // Each pair of rules turns a difference of 2- or 3-element vector literals into a sum with
      // negated parts, then into one element-wise vector. For example, [i,j]-[1,2] becomes
      // [i,j]+[-1,-2] and then [i+-1,j+-2]. Index offsets can then fold per component.
      opt = new ExpressionOptimizer();
      opt.Add("[a,b]-[c,d]", "a,b,c,d", ExpressionTreeNode.Flags.None,
          opt.ReplaceBy("[a,b]+[-c,-d]"));
      opt.Add("[a,b]+[c,d]", "a,b,c,d", ExpressionTreeNode.Flags.None,
        opt.ReplaceBy("[a+c,b+d]"));
      opt.Add("[a,b,c]-[d,e,f]", "a,b,c,d,e,f", ExpressionTreeNode.Flags.None,
          opt.ReplaceBy("[a,b,c]+[-d,-e,-f]"));
      opt.Add("[a,b,c]+[d,e,f]", "a,b,c,d,e,f", ExpressionTreeNode.Flags.None,
        opt.ReplaceBy("[a+d,b+e,c+f]"));
    }

    /// <summary>
    /// Transforms the kernel specified in <paramref name="ktd"/>
    /// </summary>
    /// <param name="ktd">The transformation data</param>
    /// <returns>Returns true if the kernel was modified.</returns>
    public override bool Transform(KernelTransformData ktd) {
      var param = ReadTransformParameters(ktd);
      int dims = ktd.dims;
      // Without any parallel_do there is nothing to stream, so the kernel is left unchanged and
      // false is returned.
      if (ktd.parallelDos.Length == 0)
        return false;

      UpgradeKernelParameters(ktd, dims);

      ExpressionTreeNode globalWindowSizes, windowOffsetMin;
      var streamingArgs = param.Where(arg => arg.accessType == KernelArgAccessTypes.Localwindow).ToArray();
      if (streamingArgs.Length > 0) {
        // Example: windows [3,3] and [5,1] give [max([3,5]),max([3,1])], which folds to [5,3] when
        // the sizes are constants.
        globalWindowSizes = GetStat(dims, streamingArgs, "max", arg => arg.windowSize);
        windowOffsetMin = GetStat(dims, streamingArgs, "min", arg => arg.windowMin);
      } else {
        // With no local-window arguments, both vectors are all zeros. The loops then cover exactly
        // $datadims, and writes get no offset.
        var v = new PostFixExpressionBuilder();
        for (int i = 0; i < dims; ++i)
          v.constant(0);
        v.vectorCtor(dims);
        globalWindowSizes = v;
        windowOffsetMin = v;
      }

      // The copy excludes the body's last line. Edits go to this copy, and the original range is
      // removed at the end.
      var kbody = ktd.codeBlock.CopyRange(ktd.kernelBody.WithoutLast);
      CodeBlock rootBlock = new CodeBlock("", true);
      LineNumberRange fakeRange_DONTUSE = new LineNumberRange();

      rootBlock.AppendBlock(new CodeBlock("hls_setdatadims($datadims)"));

      // Only matrix-typed arguments that are not cells get an hls_setstream call.
      for (int m = 0; m < param.Length; ++m) {
        if (Utils_II.IsMatrixTypeButNoCell(param[m].typeInfo))
          rootBlock.AppendExpressionInstruction(fakeRange_DONTUSE,
            ExpressionTreeNodeUtils.MakeFunctionExpr("hls_setstream", QTypeInfo.Unspecified,
            ExpressionTreeNodeUtils.MakeVariableRef(param[m].name)));
      }

      // The buffer is $wndsize[0] rows high and hls_maxdim(1) plus $wndsize[1] columns wide. The
      // same global window size is used for every argument.
      var streamInit = new CodeBlock(
@"$buf = hls_new(""hls::LineBuffer<{0},{1},{2}>"", $wndsize[0], hls_maxdim(1) + $wndsize[1], $elem_type)
                  hls_init_linebuf($buf, $wndsize[0], $wndsize[1])", true);

      var putValStatement = new CodeBlock(
@"hls_linebuf_shift_up($buf, $n)
                 if $m < $datadims[0] && $n < $datadims[1]
                    hls_buffer_streamval($T, $data, $buf, $n)
            %    else
            %        hls_linebuf_insert_bottom($buf, 0, $n)
                  endif", true);
      ktd.AddLocalVariable("pos", TypeUtils.VectorType(dims), LoopVariableClassification.Temp);

      for (int k = 0; k < param.Length; ++k) {
        var a = param[k].name;
        var buf = a + "_buf";
        if (param[k].accessType == KernelArgAccessTypes.Localwindow) {
          {
            var temp = (CodeBlock)streamInit.Clone();
            temp.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode> {
                    { "$wndsize", globalWindowSizes },
                    { "$buf", ExpressionTreeNodeUtils.MakeVariableRef(buf) },
                    { "$type", ExpressionTreeNodeUtils.Type(param[k].typeInfo) },
                    { "$elem_type", ExpressionTreeNodeUtils.Type(param[k].typeInfo.GetElementType()) }
                }, true);
            // The buffer setup goes into the root block, so it runs once before the loops rather
            // than on each iteration.
            rootBlock.InsertBlock(rootBlock.End, temp);
          }
          {
            var temp = (CodeBlock)putValStatement.Clone();
            temp.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode> {
                    { "$data", ExpressionTreeNodeUtils.MakeVariableRef(a) },
                    { "$buf", ExpressionTreeNodeUtils.MakeVariableRef(buf) },
                    { "$T", ExpressionTreeNodeUtils.Type(param[k].typeInfo.GetElementType()) }
                }, true);
            // Inserted at the start of the loop body, so the buffer is shifted and filled before
            // the body reads it. Because each argument inserts at First, later arguments'
            // statements end up before earlier ones.
            kbody.InsertBlock(kbody.First, temp);
          }
        }

        // Only indexed accesses are rewritten; plain references to the argument stay as they are.
        foreach (var it in kbody.EnumVariableAccesses(a, false)) {
          if (it.symbol.type != SymbolTypes.ArrayIndexer)
            continue;

          // The indexed access is the left-hand side of an assignment.
          if (it.parent != null && it.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && ReferenceEquals(it.parent.children[0], it)) {
            // Assignment:
            UnpackIndices.Apply(it, ktd);
            AddOffset(it, windowOffsetMin);

            // Builds hls_write_streamval(element type, array, offsetMin[0], offsetMin[1], assigned
            // value, $datadims), which has six arguments. It replaces the whole assignment.
            PostFixExpressionBuilder b = new PostFixExpressionBuilder();
            b.typeName(param[k].typeInfo.GetElementType().ToString());
            b.variableRef(a);
            b.val(windowOffsetMin);
            b.constant(0);
            b.arrayIndexer(1);
            b.val(windowOffsetMin);
            b.constant(1);
            b.arrayIndexer(1);

            b.val(it.parent.children[1]);
            b.variableRef("$datadims");
            b.function("hls_write_streamval", 6);
            it.parent.CopyFrom(b);
          } else if (param[k].accessType == KernelArgAccessTypes.Localwindow) {
            // Evaluation:
            UnpackIndices.Apply(it, ktd);
            // Indices are made relative to the argument's own window minimum and to the current
            // row pos[0]; the column stays absolute. For example, with windowMin [-1,-1], an index
            // [i,j] becomes [i+1-pos[0], j+1] once the vector rules distribute the subtraction.
            SubtractOffset(it, param[k].windowMin);
            SubtractOffset(it, ExpressionTree.Parse("[pos[0],0]"));

            CodeBlock.OptimizeConstantVectorIndices(it, ktd);
            CodeBlock.PrecalculateConstants(it);
            OptimizeExpressions.Apply(it, opt);
            // If the indexer has a single argument that is itself an unnamed vector literal, that
            // literal's elements become separate arguments. Otherwise the indexer's own children
            // are used.
            var args = it.symbol.type == SymbolTypes.ArrayIndexer && it.symbol.num_args == 1
                       && it.children[0].symbol.type == SymbolTypes.ArrayIndexer && (string)it.children[0].symbol.value == string.Empty
                  ? it.children[0].children : it.children;
            it.CopyFrom(ExpressionTreeNodeUtils.MakeFunctionExpr("hls_linebuf_getval", it.TypeInfo,
              args.Prepend(ExpressionTreeNodeUtils.MakeVariableRef(buf)).ToArray()));
          }
        }
      }

      // Each loop runs to $datadims+$wndsize-1 so the window can drain past the data edge. For
      // example, 480 rows with a window of 3 give an upper bound of 482. Only the 2D form carries
      // the pipeline attribute.
      CodeBlock iterators = null;
      if (ktd.dims == 1) {
        iterators = new CodeBlock(
  @"for $m = 0..$datadims[0] + $wndsize[0]-1
                        pos = $m
                        loopBody
                    end
                    return", true);
      } else if (ktd.dims == 2) {
        iterators = new CodeBlock(
  @"for $m = 0..$datadims[0] + $wndsize[0]-1
                       for $n = 0..$datadims[1] + $wndsize[1] - 1
                          {!hls pipeline}
                          pos = [$m, $n]
                          loopBody
                       end
                    end
                    return", true);
      } else if (ktd.dims == 3) {
        iterators = new CodeBlock(
@"for $m = 0..$datadims[0] + $wndsize[0]-1
                       for $n = 0..$datadims[1] + $wndsize[1]-1
                           for $p = 0..$datadims[2] + $wndsize[2]-1
                               pos = [$m, $n, $p]
                               loopBody
                           end
                       end
                    end
                    return", true);
      }

      {
        var x = (CodeBlock)iterators.Clone();
        x.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode> {
                { "$wndsize", globalWindowSizes }
            }, true);
        // The loopBody placeholder is replaced by the rewritten body copy, which already contains
        // the buffer updates.
        x.SubstituteBlock(new Dictionary<string, CodeBlock> { { "loopBody", kbody } });
        rootBlock.InsertBlock(rootBlock.End, x);
      }

      // Folding runs after all substitutions so that window sizes and offsets collapse to
      // constants. The second index and precalculation round picks up terms that only became
      // constant in the first round.
      rootBlock.OptimizeConstantVectorIndices(ktd);
      rootBlock.OptimizeExpressions(opt);
      rootBlock.PrecalculateConstants();
      rootBlock.OptimizeConstantVectorIndices(ktd);
      rootBlock.PrecalculateConstants();
      // hls_condif calls are expanded last, once their arguments have been folded.
      ExpandConditionalIfBlocks(rootBlock);

      // The new block goes in at the start of the old body. The old range is then removed, and
      // kernelBody points at the inserted range.
      var kernelRange = ktd.codeBlock.InsertBlock(ktd.kernelBody.First, rootBlock);
      ktd.codeBlock.RemoveRange(ktd.kernelBody);
      ktd.kernelBody = kernelRange;
      return true;
    }

    /// <summary>
    /// Expands hls_condif(cond, target, value, alt) into "if cond then target = value else alt". No
    /// else branch is made when alt is the constant 0. Each if is inserted before its call, the
    /// call is erased, and EliminateNops clears what remains.
    /// </summary>
    void ExpandConditionalIfBlocks(CodeBlock mainBlock) {
      foreach (var it in mainBlock.Range.Expressions) {
        if (it.Expr.IsFunction("hls_condif")) {
          var cond = it.Expr.children[0];
          var action = it.Expr.children[1].Assign(it.Expr.children[2], it.Expr.children[1].TypeInfo);
          var alt = it.Expr.children[3];

          var newif = !alt.Equals(ExpressionTreeNodeUtils.MakeConstant(0))
                ? CodeBlock.MakeIf(cond, new CodeBlock(action, it.LineNumber),
                        new CodeBlock(alt, it.LineNumber))
                : CodeBlock.MakeIf(cond, new CodeBlock(action,
                                                                   it.LineNumber), null);
          mainBlock.InsertBlock(it, newif);
          it.Erase();
        }
      }
      mainBlock.EliminateNops();
    }

    /// <summary>
    /// For each dimension i, builds function([map(arg0)[i], ..., map(argN)[i]]), combines the
    /// results into a vector of length dims, and folds constants. For example, with dims 2 and
    /// "max" it builds [max([w0[0],w1[0]]), max([w0[1],w1[1]])].
    /// </summary>
    static ExpressionTreeNode GetStat(int dims, KernelArgCodeAttribute[] streamingArgs, string function, Func<KernelArgCodeAttribute, ExpressionTreeNode> map) {
      PostFixExpressionBuilder b = new PostFixExpressionBuilder();
      for (int i = 0; i < dims; ++i) {
        for (int j = 0; j < streamingArgs.Length; ++j) {
          b.val(map(streamingArgs[j]));
          b.constant(i);
          b.arrayIndexer(1);
        }
        b.vectorCtor(streamingArgs.Length);
        b.function(function, 1);
      }
      b.vectorCtor(dims);
      var x = (ExpressionTreeNode)b;
      CodeBlock.OptimizeConstantVectorIndices(x, null);
      CodeBlock.PrecalculateConstants(x);
      return x;
    }

    /// <summary>
    /// A single-argument indexer holds a vector index, so the whole offset vector is subtracted
    /// from it. Otherwise index k gets offset[k] subtracted.
    /// </summary>
    static void SubtractOffset(ExpressionTreeNode node, ExpressionTreeNode offset) {
      if (node.symbol.num_args == 1) {
        node.children[0].Subtract(offset, offset.TypeInfo);
      } else {
        int k = 0;
        foreach (var it in node.children)
          it.Subtract(ExpressionTreeNodeUtils.MakeArrayIndExpr(offset, QTypeInfo.Int32,
                                     ExpressionTreeNodeUtils.MakeConstant(k++, true)), offset.TypeInfo);
      }
    }

    /// <summary>
    /// Mirrors SubtractOffset with addition, used for written indices.
    /// </summary>
    static void AddOffset(ExpressionTreeNode node, ExpressionTreeNode offset) {
      if (node.symbol.num_args == 1) {
        node.children[0].Add(offset, offset.TypeInfo);
      } else {
        int k = 0;
        foreach (var it in node.children)
          it.Add(ExpressionTreeNodeUtils.MakeArrayIndExpr(offset, QTypeInfo.Int32,
                                     ExpressionTreeNodeUtils.MakeConstant(k++, true)), offset.TypeInfo);
      }
    }

    static void UpgradeKernelParameters(KernelTransformData ktd, int dims) {
      // Appends a $datadims vector argument, with one entry per dimension, to the kernel function.
      CodeBlock.ModifyFunctionArgs(ktd.function, null, null, new ArgumentDecl(
                                    "$datadims", TypeUtils.VectorType(dims)
                                ));
      for (int i = 0; i < ktd.NumParallelDoExpr; ++i) {
        var parallelDo = ktd.GetParallelDoExpr(i);
        // Each parallel_do is rebuilt with all arguments but the last, then the first argument
        // again, then the last. For example, parallel_do(a,b,f) becomes parallel_do(a,b,a,f), so n
        // equals the old argument count plus one.
        var numMatlabDims = parallelDo.children[0];
        var parp = new PostFixExpressionBuilder();
        int n = 0;
        for (int j = 0; j < parallelDo.children.Length - 1; ++j) {
          parp.val(parallelDo.children[j]);
          ++n;
        }
        parp.val(numMatlabDims);
        ++n;
        parp.val(parallelDo.children.Last());
        ++n;
        parp.function("parallel_do", n);

        parallelDo.CopyFrom(parp);
        // The rebuilt expression is written both into the tree node and back into ktd's
        // parallel_do list.
        ktd.SetParallelDoExpr(i, parp);
      }
    }

    /// <summary>
    /// Limits the code block to the kernel body and parses every kernel_arg attribute into a
    /// KernelArgCodeAttribute. Warnings are reported at the kernel's line. Attributes are left in
    /// place, and the range is popped in finally so the range stack stays balanced if parsing
    /// throws.
    /// </summary>
    KernelArgCodeAttribute[] ReadTransformParameters(KernelTransformData ktd) {
      List<KernelArgCodeAttribute> args = new List<KernelArgCodeAttribute>();
      KernelArgCodeAttribute.WarningCallbackDelegate warningCallback = (msg, e) => ktd.compiler.ShowWarning(ktd.lineNumber, true, WarningTypes.Generic, msg, e);
      try {
        ktd.codeBlock.PushRange(ktd.kernelBody);
        ktd.codeBlock.FilterCodeAttributes(attr => {
          if (attr.name == "kernel_arg") {
            args.Add(KernelArgCodeAttribute.Parse(attr, ktd.kernelBody, warningCallback, ktd));
            return CodeAttributeAction.None;
          }
          return CodeAttributeAction.None;
        });
      } finally {
        ktd.codeBlock.PopRange();
      }
      return args.ToArray();
    }
  }
}
