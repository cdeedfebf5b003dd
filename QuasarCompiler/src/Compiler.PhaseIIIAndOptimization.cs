/*
 * Drives the kernel-compilation pass and the expression optimization around it for the compiler's
 * instruction stream. PhaseIII_CompileRange walks an instruction range, pushing and popping a
 * Context per function so that LocalContext always describes the function being compiled.
 * TypeInferenceForBlock runs type inference over a range and can follow branches whose conditions
 * reduce to constant truth values. PerformReductionBasedExprOptimization converts an expression to
 * RNF, runs PreProcessNode and the ExpressionOptimizer, re-infers types and converts back. Errors
 * go through HandleException, which either records them and lets the walk continue or rethrows,
 * depending on settings.ReportMultipleErrors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quasar.Computations;
using Quasar.Computations.Runtime;
using Quasar.TypeSystem;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Formatters;
using Quasar.Compiler.Logic;

namespace Quasar.Compiler
{
    public sealed partial class Compiler : IDisposable, IModuleImportInterface, IValidityChecker, ITypeInferenceCallback
    {
        /// <summary>
        /// Only the exception kinds listed below are logged and replaced by a
        /// GenericCompilerException; any other exception leaves ex untouched and reaches the caller
        /// as it was.
        /// </summary>
        static void HandleInternalException(ref Exception ex)
        {
            if (ex is NullReferenceException || ex is IndexOutOfRangeException || ex is InvalidOperationException ||
                ex is ArgumentException || ex is NotImplementedException || ex is InvalidCastException ||
                ex is KeyNotFoundException || ex is FormatException || ex is ArithmeticException)
            {
                // The log sits in the application directory and is opened in append mode, so each
                // internal error adds a new entry below the earlier ones.
                var path = Path.Combine(RuntimeSystem.GetApplicationDir(), "internal_error.log");
                
                // An IOException while writing the log is swallowed, so a failed write never hides
                // the original error from the caller.
                try
                {
                    var writer = new StreamWriter(path, true);
                    writer.Write(DateTime.Now);
                    writer.WriteLine(" - Internal compiler error:");
                    writer.WriteLine(ex.Message);
                    writer.WriteLine(ex.StackTrace);

                    // Each inner exception is written after a "--->" separator. Because ex is
                    // reassigned inside the loop, the wrapper built below takes the last exception
                    // reached here as its inner exception.
                    while (ex.InnerException != null)
                    {
                        ex = ex.InnerException;
                        writer.WriteLine("--->");
                        writer.WriteLine(ex.Message);
                        writer.WriteLine(ex.StackTrace);
                    }

                    writer.WriteLine(string.Empty);
                    writer.Close();
                }
                catch (IOException)
                {
                }

                // Replacing the caller's variable through ref makes the caller report this generic
                // message instead of the raw runtime exception.
                ex = new GenericCompilerException(
                    "An internal error occurred in the Quasar compiler (see `internal_error.log`). " +
                    "Please report this problem at your earliest convenience at quasar-support.example/q&a", ex);
            }
        }

        /// <summary>
        /// Compiles every instruction from range.First up to, but not including, range.End.
        /// Function entry pushes a Context and the function's own return node pops it, so the
        /// context stack must balance across the range.
        /// </summary>
        public void PhaseIII_CompileRange(InstructionRange range)
        {
            CompilationPhase = CompilationPhases.KernelCompilation;
            // The local context is first reset to span the whole instruction list. Function
            // keywords met in the range then push narrower contexts on top of it.
            LocalContext.First = instructions.First;
            LocalContext.Body = instructions.First;
            LocalContext.Last = instructions.Last;

            InstructionNode next = null;

            for (InstructionNode curInstr = range.First; curInstr != range.End; curInstr = next)
            {
                if (curInstr.IsNop())
                {
                    next = curInstr.Next;
                    continue;
                }
                // A macro body is not compiled here: the walk jumps straight to the macro's
                // ExitJump.
                if (curInstr.IsMacro())
                {
                    next = ((InstructionNodes.Macro)curInstr).ExitJump;
                    continue;
                }

                SetCurrentInstruction(curInstr);

                // Stream transforms run before the successor is read, so a transform that rewrites
                // the list is reflected in the next instruction visited.
                ApplyFunctionStreamTransforms(curInstr);

                next = curInstr.Next;

                try
                {
                    // push scope context in LocalContext
                    if (curInstr.Type == InstructionTypes.II_KEYWORD)
                    {
                        var curKeyword = (InstructionNodes.Keyword)curInstr;
                        if (curKeyword.keyword == KeywordTypes.KW_FUNCTION)
                        {
                            var function = ((InstructionNodes.Function)curKeyword);
                            // The pushed context becomes LocalContext for the function's body and
                            // stays until that function's ReturnNode is reached.
                            PushContextFromFunction(function);
                        }
                        else if (curKeyword.keyword == KeywordTypes.KW_RETURN &&
                                 LocalContext.First is InstructionNodes.Function &&
                                 ((InstructionNodes.Function)LocalContext.First).ReturnNode == curInstr)
                        {
                            try
                            {
                                // On the last keyword (END), post-process the context.
                                ApplyFunctionPostProcessingTransforms(null);
                            }
                            finally
                            {
                                // The pop sits in finally so that the stack stays balanced even
                                // when post-processing throws.
                                contexts.Pop(true);
                            }
                        }
                    }

                    // Errors collected on the local context during this instruction are raised
                    // here, which leads into the catch blocks below.
                    ThrowErrors(true);
                    // `next` is set again inside the try. If the try throws and HandleException
                    // only records the message, `next` still holds this instruction's successor.
                    next = curInstr.Next;

                    // A null successor means the end of the whole instruction list, so the last
                    // context is post-processed even without a matching return keyword.
                    if (next == null)
                    {
                        // On the last instruction in the range, post-process the context.
                        ApplyFunctionPostProcessingTransforms(null);
                    }
                    
                }
                catch (CompilerException ex)
                {
                    // The error is recorded here with its target symbol, and HandleException then
                    // records it again and decides whether to rethrow.
                    messages.Add(new CompilerMessage(program, ex.line_number, CompilerMessage.Types.Error, 4,
                        ex.targetSymbol, ex.description));
                    HandleException(ex);
                }
                catch (CompilerMultipleErrorException ex)
                {
                    // The errors in the aggregate are joined into one message, one per line, and
                    // attached to the current instruction's line.
                    var builder = new System.Text.StringBuilder();

                    foreach (var m in ex.errors)
                        builder.AppendLine(m.ToString());

                    messages.Add(new CompilerMessage(program, LocalContext.currentInstruction.LineNumber,
                          CompilerMessage.Types.Error, 4, builder.ToString()));

                    HandleException(ex);
                }
                catch (CompilationAbortedException)
                {
                    // An abort is never recorded as a message; it always stops the walk.
                    throw;
                }
                catch (Exception ex)
                {
                    // Runtime exceptions of the listed kinds become a generic internal-error
                    // exception before the message is built.
                    HandleInternalException(ref ex);
                    // Adding a message only when the last one is on a different line keeps a
                    // single line from collecting several messages for one failure.
                    if (messages.Count == 0 || messages.Last().line_number != LocalContext.currentInstruction.LineNumber)
                    {
                        messages.Add(new CompilerMessage(program, LocalContext.currentInstruction.LineNumber,
                              CompilerMessage.Types.Error, 4, ex.Message));
                    }
                    HandleException(ex);
                }
            }
        }

        /// <summary>
        /// Each local variable of the function is bound to the new context as its defining context,
        /// which is what lets closure variables later be resolved through definingContext.
        /// </summary>
        public void PushContextFromFunction(InstructionNodes.Function function)
        {
            var context = new Context(this, function);

            foreach (var localVariable in function.localVariables)
            {
                localVariable.Value.definingContext = context;
                context.Add(localVariable.Key, localVariable.Value);
            }

            contexts.Push(context);
        }


        /// <summary>
        /// When ReportMultipleErrors is off, this optionally dumps the optimized program, converts
        /// the error into a CompilerException and throws it. When it is on, the error is only added
        /// to messages and the caller goes on with the next instruction.
        /// </summary>
        void HandleException(Exception ex)
        {
            var ce = ex as CompilerException;

            if (!settings.ReportMultipleErrors)
            {
                if (settings.OutputOptimizedFile)
                {
                    try
                    {
                        // The instruction array is stored into the program before the dump, so the
                        // dump shows the program as it stood when the error hit.
                        instructions.StoreInstructionArray(false, program);

                        using (var writer = Utils_II.CreateStreamWriter(program.GetFileName(CompiledProgram.FileTypes.OptimizedProgramDump)))
                        {
                            program.Dump(new NiceQILFormatter(writer, false, false));
                            writer.Close();
                        }
                    }
                    catch (Exception)
                    {
                        // ignore
                    }
                }

                if (ce != null)
                {
                    // A fresh CompilerException is built from the original's source file, line,
                    // description and line text, and thrown right away.
                    throw new CompilerException(ce.source_filename, ce.line_number, ce.description, ce.line_text);
                }

                // With no current instruction, a nop on the compiler's current line number
                // supplies the line for the message.
                var es = LocalContext.currentInstruction ?? InstructionNodes.CreateNop(linenumber);
                // Assigning both ex and ce means the branch below records the converted exception,
                // and the final throw throws it.
                ex = ce = new CompilerException(program.source_filename, es.LineNumber, ex.Message, program.GetCodeLine(es.LineNumber));
            }

            if (ce != null)
            {
                messages.Add(new CompilerMessage(program, ce.line_number, CompilerMessage.Types.Error, 4, 
                    ce.targetSymbol, ce.Message));
            }
            else
            {
                messages.Add(new CompilerMessage(program, linenumber, CompilerMessage.Types.Error, 4, ex.Message));
            }

            if (!settings.ReportMultipleErrors)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Type-infers every instruction in the range and returns the context that was current
        /// after the first function keyword met, or null when the range holds no function keyword.
        /// With followBranches set, a conditional jump whose condition reduces to a constant truth
        /// value makes the walk skip the branch that cannot run.
        /// </summary>
        internal Context TypeInferenceForBlock(InstructionRange range, bool followBranches, bool recursive = false)
        {
            // The optimizer is created lazily on first use and then kept for later calls,
            // including the reduction passes in PerformReductionBasedExprOptimization.
            if (expressionOptimizer == null)
                expressionOptimizer = new ExpressionOptimizer(
                    settings.typeEnvironment, contexts.typeCache) { verboseMode = showReductions };

            // Holds unconditional jumps that close a branch proven to run. When the walk reaches
            // one, it follows the jump instead of going on into the alternative branch.
            var bypass_list = new HashSet<InstructionNode>();
            Context beginContext = null;

            bool firstBegin = true;

            for (InstructionNode curInstr = range.First; curInstr != range.End; curInstr = curInstr.Next)
            {
                if (curInstr.IsNop()) continue;
                SetCurrentInstruction(curInstr);
               
                try
                {
                    switch (curInstr.Type)
                    {
                        case InstructionTypes.II_EXPRESSION:
                            var expr = curInstr.Expr;
                            // Code attributes are not type-inferred.
                            if (expr.IsCodeAttribute())
                                break;
                            TypeInferenceForExpression(ref expr);
                            // Type inference may replace the root node, so the result is written
                            // back to the instruction.
                            curInstr.Expr = expr;

                            break;

                        case InstructionTypes.II_JUMP_FALSE:
                            
                            PerformReductionBasedExprOptimization(curInstr, true, settings.SimplifyExpressions);
                            if (followBranches)
                            {
                                // A condition that is provably false means the guarded block never
                                // runs. Moving to the target's predecessor makes the loop's Next
                                // step land exactly on the jump target.
                                if (TruthValueSystem.IsFalse(curInstr.Expr) == Validity.Valid)
                                {
                                    curInstr = ((InstructionNodes.JumpIfFalse)curInstr).JumpTarget.Previous;
                                }
                                else if (TruthValueSystem.IsTrue(curInstr.Expr) == Validity.Valid)
                                {
                                    // For a provably true condition, the instruction just before
                                    // the false-branch target is checked: an unconditional local
                                    // jump there closes the taken branch.
                                    var jumpBackInstr = ((InstructionNodes.JumpIfFalse)curInstr).JumpTarget.Previous;

                                    // The jump is added only when InstructionList.Distance from
                                    // both the conditional and the jump itself to its target is
                                    // positive.
                                    if (jumpBackInstr.Type == InstructionTypes.II_JUMP_LOCAL &&
                                        InstructionList.Distance(curInstr, ((InstructionNodes.JumpAlways)jumpBackInstr).JumpTarget) > 0 &&
                                        InstructionList.Distance(jumpBackInstr, ((InstructionNodes.JumpAlways)jumpBackInstr).JumpTarget) > 0)
                                    {
                                        bypass_list.Add(jumpBackInstr);
                                    }
                                }
                            }

                            break;

                        case InstructionTypes.II_JUMP_LOCAL:
                            if (followBranches && bypass_list.Contains(curInstr))
                            {
                                // Following a recorded jump skips the code between it and its
                                // target.
                                curInstr = ((InstructionNodes.JumpAlways)curInstr).JumpTarget.Previous;
                            }

                            break;

                        case InstructionTypes.II_SWITCH:
                            {
                                var curJIT = (InstructionNodes.Switch)curInstr;
                                PerformReductionBasedExprOptimization(curJIT, true, settings.SimplifyExpressions);
                                break;
                            }

                        case InstructionTypes.II_KEYWORD:
                            var curKeyword = (InstructionNodes.Keyword)curInstr;

                            if (curKeyword.keyword == KeywordTypes.KW_FUNCTION)
                            {
                                // ProcessKeyword takes curInstr by reference, so it can move the
                                // walk position.
                                ProcessKeyword(ref curInstr,true);
                                // Stopping the context from being pushed for the first time (first context is already pushed before this function is called on a function which is a reason why necessity of flags was introduced)
                                if (!recursive && !firstBegin)
                                {
                                    // Unless recursive is set, a function met after the first one
                                    // is not inferred here: its context is popped again and the
                                    // walk resumes at its ExitJump.
                                    contexts.Pop(true);
                                    // Skipping to the end keyword
                                    curInstr = ((InstructionNodes.Function)curKeyword).ExitJump.Previous;
                                }

                                if (firstBegin)
                                {
                                    // The first function's context is kept as the return value, so
                                    // the caller gets the context of the function the block begins
                                    // with.
                                    beginContext = LocalContext;
                                    firstBegin = false;
                                }
                            }

                            else if (curKeyword.keyword == KeywordTypes.KW_END || curKeyword.keyword == KeywordTypes.KW_RETURN)
                            {
                                ProcessKeyword(ref curInstr, true);
                                // The context is popped only when this return is the last
                                // instruction of the current context.
                                if (curKeyword.IsReturn() && curInstr == LocalContext.Last)
                                    contexts.Pop(true);
                            }

                            break;
                    }

                }
                catch (CompilerException ex)
                {
                    // Compiler errors are only recorded here, and the walk goes on with the next
                    // instruction.
                    messages.Add(new CompilerMessage(program, ex.line_number, CompilerMessage.Types.Error, 4, ex.description));
                }
                catch (CompilerMultipleErrorException ex)
                {
                    var builder = new System.Text.StringBuilder();

                    foreach (var m in ex.errors)
                        builder.AppendLine(m.ToString());

                    messages.Add(new CompilerMessage(program, LocalContext.currentInstruction.LineNumber,
                          CompilerMessage.Types.Error, 4, builder.ToString()));
                }
                catch (CompilationAbortedException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    HandleInternalException(ref ex);
                    
                    // As in PhaseIII_CompileRange, a message is added only when the last recorded
                    // message is on a different line.
                    if (messages.Count == 0 || messages.Last().line_number != LocalContext.currentInstruction.LineNumber)
                    {
                        messages.Add(new CompilerMessage(program, LocalContext.currentInstruction.LineNumber,
                              CompilerMessage.Types.Error, 4, ex.Message));
                    }
                    
                    // Unlike compiler errors, an unexpected exception ends the walk: the caught
                    // exception is rethrown after being recorded.
                    throw;
                }
            }

            return beginContext;
        }


        /// <summary>
        /// Optimizes the expression of one instruction and stores the result in OptimizedExpr. Two
        /// optimizer passes run when the first one changed anything, with type inference redone
        /// after each change. hasOutput marks the root as LHS, which suppresses the
        /// ignored-return-value hint in PreProcessNode.
        /// </summary>
        void PerformReductionBasedExprOptimization(InstructionNode ins, bool hasOutput,
            bool simplifyExpression = false, bool addBoundaryAccessors = false)
        {
            if (ins.Expr == null || ins.IsNop()) return;

            // The depth counter is shared by nested calls. For example, the 17th nested call
            // raises an error and returns, undoing its own increment first because the finally
            // below is never reached.
            if (++optimizeExpressionCallDepth > 16)
            {
                optimizeExpressionCallDepth--;
                LocalContext.RaiseError("Optimize expression: internal maximum recursion depth has been reached!");
                return;
            }

            try
            {
                bool modified = false;
                LocalContext.variableHistory.Clear();

                var expr = ins.Expr;
                TypeInferenceForExpression(ref expr);

                // The first call on an instruction keeps a deep copy of the typed expression as
                // its unoptimized form. Later calls store their pre-optimization copy in
                // OptimizedExpr, which is overwritten again further down.
                if (!ins.UnoptimizedExprSet)
                {
                    ins.UnoptimizedExpr = expr.DeepCopy();
                    ins.UnoptimizedExprSet = true;
                }
                else
                {
                    ins.OptimizedExpr = expr.DeepCopy();
                }

                // Convert to RNF.
                expr.ConvertToRNF(CoreMetaFunctions.ContextProvider);
                // Setting LHS on the root tells the preprocessing that the call's results are
                // captured.
                if (hasOutput) expr.flags |= ExpressionTreeNode.Flags.LHS;

                if (PreProcessNode(expr))
                    modified = true;

                modified |=
                    expressionOptimizer.Process(expr, enableReductions, settings.ShowMissedOptOpportunities, false, ReductionInfoCallback, ReductionCallback,
                        LocalContext.TVS, coreMetaFunctions.ContextProvider);

                // If preprocessing or reductions turned the instruction into a nop, there is no
                // expression left to store, so only pending errors are raised.
                if (modified && ins.IsNop())
                {
                    ThrowErrors(true); // nothing to store      
                    return;
                }

                if (simplifyExpression && coreMetaFunctions != null)
                {
                    var simplify = coreMetaFunctions.Simplify(expr);
                    modified |= simplify;
                }

                if (addBoundaryAccessors)    
                    modified |= KernelTransforms.BoundaryAccessorTransform.AddExplicitBoundaryAccessors(expr, 
                        new CompilerContextProvider(this), LocalContext.fd.functionType, settings, ins.LineNumber);

                // After any change, the variable history is undone and the stack cleared before
                // types are inferred again, so the new tree is typed from a clean state.
                if (modified)
                {
                    UndoHistory();

                    stack.Clear();
                    TypeInferenceForExpression(ref expr);
                }

                // Check if the instruction was removed
                if (ins.IsNop()) return;

                ins.OptimizedExpr = expr;
                ThrowErrors(true);

                
                // A second optimizer pass runs only when something changed, so that rewrites from
                // simplification or boundary accessors can still be reduced. The RNF form is
                // undone before the final type inference.
                if (modified)
                {
                    expressionOptimizer.Process(expr, enableReductions, settings.ShowMissedOptOpportunities, false, ReductionInfoCallback, ReductionCallback, LocalContext.TVS, coreMetaFunctions.ContextProvider);
                    UndoHistory();

                    stack.Clear();
                    expr.UnconvertToRNF();
                    TypeInferenceForExpression(ref expr);

                    ins.OptimizedExpr = expr;
                }
                else
                {
                    expr.UnconvertToRNF();
                    ins.OptimizedExpr = expr;
                }

                // PostProcessNode always receives the expression after it has left RNF form.
                PostProcessNode(ins, expr);
                ThrowErrors(true);
            }
            finally
            {
                optimizeExpressionCallDepth--;
            }
        }

        /// <summary>
        /// Runs one RNF reduction pass on a standalone expression and returns the same node after
        /// converting it back. A null contextProvider falls back to the core meta functions'
        /// provider.
        /// </summary>
        internal ExpressionTreeNode PerformReductionBasedExprOptimization(ExpressionTreeNode node, bool enableUserReductions, TruthValueSystem tvs, IContextProvider contextProvider = null)
        {
            contextProvider = contextProvider ?? coreMetaFunctions.ContextProvider;

            node.ConvertToRNF(contextProvider);
            expressionOptimizer.Process(node, enableUserReductions, false, false, ReductionInfoCallback, ReductionCallback, tvs, contextProvider);
            node.UnconvertToRNF();
            return node;
        }

        /// <summary>
        /// Same pass with user reductions always enabled, but the result is whether the optimizer
        /// reported a change.
        /// </summary>
        internal bool PerformReductionBasedExprOptimization(ExpressionTreeNode node, TruthValueSystem tvs, IContextProvider contextProvider = null)
        {
            contextProvider = contextProvider ?? coreMetaFunctions.ContextProvider;

            node.ConvertToRNF(contextProvider);
            var ret=  expressionOptimizer.Process(node, true, false, false, ReductionInfoCallback, ReductionCallback, tvs, contextProvider);
            node.UnconvertToRNF();
            return ret;
        }

        /// <summary>
        /// Wraps the compiler's own ReductionCallback so the caller can veto a reduction. A
        /// reduction goes ahead only when the built-in callback accepts it and the caller's
        /// callback is null or returns true.
        /// </summary>
        internal bool PerformReductionBasedExprOptimization(ExpressionTreeNode node, TruthValueSystem tvs, Func<MatchResult, bool> callback, ReductionInfoCallback reductionInfoCallback, IContextProvider contextProvider = null)
        {
            contextProvider = contextProvider ?? coreMetaFunctions.ContextProvider;

            ExpressionOptimizer.ReductionCallback cb = (match, matches) =>
            {
                if (ReductionCallback(match, matches))
                {
                    // callback?.Invoke yields a nullable bool, so a missing callback gives null,
                    // which counts as acceptance.
                    var result = callback?.Invoke(match);
                    return !result.HasValue || result.Value;
                }
                else return false;
            };

            node.ConvertToRNF(contextProvider);
            var ret = expressionOptimizer.Process(node, true, false, false, reductionInfoCallback ?? ReductionInfoCallback, cb, tvs, contextProvider);
            node.UnconvertToRNF();
            return ret;
        }

        /// <summary>
        /// Visits the tree children first and rewrites calls before reduction: named-argument
        /// resolution, automatic inlining and by-value copies of scalar references. It also issues
        /// typo warnings and ignored-result hints. Returns whether anything was rewritten.
        /// </summary>
        private bool PreProcessNode(ExpressionTreeNode node, bool isInReduction= false)
        {
            bool modified = false;
            // Shared by every call site in this tree, so inlining stops once eight inlines have
            // been made in one PreProcessNode call, whatever their nesting.
            int inliningDepth = 0;

            ExpressionTreeNode.VisitorDelegate visitor = null;
            visitor = (n) =>
            {
                switch (n.symbol.type)
                {
                    case SymbolTypes.Function:

                        // handle anonymous delegation: []( expression )
                        if (String.IsNullOrEmpty((string)n.symbol.value) && n.children != null)
                        {
                            // Ignore if:
                            // * it is a part of a reduction (e.g. _.transpose([0,2,1]) -> _.transpose[0,2,1])
                            // * it a call to a intrinsic inlined by a JIT interface (e.g. [return].abs([0.5]) -> [return].abs[0.5]), or
                            // * it is a call to a #pragma
                            if (!isInReduction && LocalContext.currentInstruction.Type != InstructionTypes.II_KEYWORD)
                            {
                                // [!] Issue a warning.
                                if (n.children.Take(n.children.Length - 1).Any(c => c.IsLeaf)) // Handle call exprs with > 1 args; e.g. exp([0.5], 0.5)
                                {
                                    if (n.children.Length <= 1 || n.children[0].symbol.type != SymbolTypes.Variable ||
                                        (string)n.children[0].symbol.value != "#pragma")
                                    {
                                        // The warning is issued only when at least one argument
                                        // has a non-void type.
                                        if (n.children.Any(c => c.TypeInfo.typeSpec != QValue.Types.QVT_VOID))
                                        {
                                            ShowWarning(linenumber, n.symbol, false, WarningTypes.PossibleTypo,
                                                "Expression `{0}`: are you sure you did not intend to use brackets []?", n);
                                        }
                                    }
                                }

                            }
                            return true; // do not process this node any further
                        }

                        if (n.children != null)
                        {
                            VariableInfo vinfo;
                            // Calls whose name is not a known variable are left for later phases
                            // to report.
                            if (!LocateVariable(n.GetFunctionName(), out vinfo))
                                return true;

                            // A closure variable is looked up again in the context that defined
                            // it, to reach the variable that holds the actual function type.
                            if (vinfo.isClosureVariable)
                                vinfo = vinfo.definingContext[n.GetFunctionName()];

                            FunctionDescriptor fd = vinfo.type.value as FunctionDescriptor;
                            if (fd == null)
                                return true;

                            // handle named arguments
                            if (n.children.Any(c => c.symbol.IsOperator(OperatorTypes.OP_DEF_ASSIGN) || c.symbol.IsOperator(OperatorTypes.OP_ASSIGN) || c.symbol.IsOperator(OperatorTypes.OP_DEF_ASSIGN)))
                            {
                                if (!PreProcessNode_NamedArgumentResolution(fd, n))
                                    return false;

                                modified = true;
                            }

                            // handle automatic function inlining
                            if (vinfo.type.type == QValue.Types.QVT_FUNCTION || vinfo.type.type == QValue.Types.QVT_LAMBDAEXPRESSION)
                            {
                                // A call that was inlined skips the by-value conversion and the
                                // output-parameter hint, since the call node has been replaced.
                                if (
                                    !isInReduction &&
                                    PreProcessNode_AutomaticFunctionInlining(
                                        vinfo.type, 8, n, fd, ref inliningDepth, ref modified)
                                )
                                    break;
                            }
                            
                            // Process any calls with scalar types (int, long, float, bool) that are passed by reference.
                            // Ensure that these calls are passing by value e.g. eq([i], 0) -> eq(copy(i), 0)
                            PreProcessNodeByValConversion(n, fd, ref modified);

                            // Handle output (reference) parameters producing side-effects (especially: new(...) etc.)
                            PreProcessNodeHandleUncapturedOutputParameters(node, isInReduction, n, fd);
                        }

                        break;

                    case SymbolTypes.Operator:

                        if (n.symbol.IsOperator(OperatorTypes.OP_LAMBDADEFEND))
                        {
                            // Lambda bodies are visited inside their own context, whose input
                            // arguments are declared as variables. This lets calls inside the body
                            // resolve against the lambda's parameters.
                            var fd = ExpressionCompiler.ParseLambdaExpression(
                                (PostFixExpression) n, program.module_name, 0, typeResolver: TypeResolver, typeCache: contexts.typeCache);
                            
                            var innerContext = new Context(this, fd);
                            try
                            {
                                contexts.Push(innerContext);

                                foreach (var arg in fd.inArgs)
                                {
                                    string name = arg.name;
                                    innerContext[name] = new VariableInfo(name, arg.type,
                                        LocalContext.currentInstruction, innerContext);
                                }

                                foreach (var child in n.children)
                                    child.Visit(ExpressionTreeNode.VisitingStrategy.ChildrenFirst, visitor);
                            }
                            finally
                            {
                                // The lambda context is popped even if visiting its body throws,
                                // so the caller's context stays current.
                                contexts.Pop(true);
                            }
                            
                            return false; // skip
                        }

                        break;
                }

                return true;
            };

            node.Visit(ExpressionTreeNode.VisitingStrategy.ChildrenFirst, visitor);
            
            return modified;
        }

        /// <summary>
        /// Wraps each scalar, non-pointer argument that is passed as a referencer in a copy(...)
        /// call; for example, eq([i], 0) becomes eq(copy(i), 0). Only positions present both in the
        /// call and in fd.inArgs are checked.
        /// </summary>
        private static void PreProcessNodeByValConversion(ExpressionTreeNode n, FunctionDescriptor fd, ref bool modified)
        {
            for (int i = 0; n.children != null && i < n.children.Length && i < fd.inArgs.Length; i++)
            {
                var child = n.children[i];
                var expectedType = fd.inArgs[i].type;

                if (child.symbol.type == SymbolTypes.Referencer && expectedType.typeSpec == QValue.Types.QVT_SCALAR && !expectedType.IsPointer)
                {
                    // The copy node takes the child's type, so the argument type seen by the
                    // callee does not change.
                    var copyNodeExpr = new ExpressionTreeNode(new Symbol(SymbolTypes.Function, "copy", 1), child.type)
                    {
                        children = new[] { child },
                        parent = n
                    };

                    n.children[i] = copyNodeExpr;
                    modified = true;
                }
            }
        }

        /// <summary>
        /// Issues a performance hint for a top-level call whose output arguments are not captured.
        /// It applies only when the call has no parent, is outside a reduction and the root is not
        /// marked LHS.
        /// </summary>
        private void PreProcessNodeHandleUncapturedOutputParameters(ExpressionTreeNode node, bool isInReduction, ExpressionTreeNode n, FunctionDescriptor fd)
        {
            if (n.parent == null && fd.outArgs.Length > 0 && !isInReduction && (node.flags & ExpressionTreeNode.Flags.LHS) == 0)
            {
                var builder = new System.Text.StringBuilder();

                // The suggested capture pattern has one placeholder per output. For example, one
                // output gives "_" and three give "[_,_,_]".
                if (fd.outArgs.Length == 1)
                    builder.Append("_");
                else
                {
                    builder.Append("["); builder.Append("_");

                    for (int i = 1; i < fd.outArgs.Length; i++)
                    {
                        builder.Append(",");
                        builder.Append("_");
                    }

                    builder.Append("]");
                }

                // Format argument {3} adds the plural "s" and {4} picks "is" or "are". For two
                // outputs the hint reads "returns 2 values that are ignored" and suggests "[_,_]".
                ShowPerformanceHint(linenumber, node.symbol, PerformanceHints.ReturnValueIgnored,
                    "Function `{0}` returns {1} value{3} that {4} ignored here. Please eliminate the return values in the function signature (when possible) or use the '{2}={0}(.)` to explicitly capture the unused return values.",
                    fd.name, fd.outArgs.Length, builder.ToString(), fd.outArgs.Length != 1 ? "s" : string.Empty, fd.outArgs.Length != 1 ? "are" : "is");
            }
        }

        /// <summary>
        /// Inlines a lambda-expression call when every condition holds and returns true only in
        /// that case. Otherwise it checks that a concealed function from another module is not
        /// being called, and returns false.
        /// </summary>
        private bool PreProcessNode_AutomaticFunctionInlining(QValue function, int maxInliningDepth, ExpressionTreeNode n, FunctionDescriptor fd, ref int inliningDepth, ref bool modified)
        {
            // Inline function calls
            if (function.type == QValue.Types.QVT_LAMBDAEXPRESSION &&
                autoInlining &&
                !fd.flags.HasFlag(FunctionFlags.NoInlining) &&
                !fd.flags.HasFlag(FunctionFlags.Optional) &&
                (fd.flags.HasFlag(FunctionFlags.AutoInline) ||
                 (fd.functionType == FunctionTypes.HostFunction && fd.declaring_module != program.module_name)) &&
                inliningDepth < maxInliningDepth &&
                (settings.LambdaExpressionInlining == LambdaExpressionInlining.Always ||
                 settings.LambdaExpressionInlining == LambdaExpressionInlining.OnlySuitable && CheckInliningConditions(fd, n)))
            {
                coreMetaFunctions.Inline(n);
                modified = true;
                // Counting each inline in the shared depth is what stops repeated inlining within
                // one tree.
                inliningDepth++;

                return true;
            }


            // Check if the use of the function is permitted (concealed functions of other modules)
            if (n.symbol.type == SymbolTypes.Function &&
                fd.flags.HasFlag(FunctionFlags.Concealed) &&
                fd.declaring_module != program.module_name)
            {
                // The error is raised on the local context, not thrown, and the call is still
                // reported as not inlined.
                this.LocalContext.RaiseError(n.symbol, "Function `{0}`: is concealed in module `{1}` and cannot be called!", fd.name, fd.declaring_module);
            }

            return false;
        }
    }
}
