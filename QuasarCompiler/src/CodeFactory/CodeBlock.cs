/*
 * Wraps a list of compiled instructions together with a stack of instruction ranges, so that every
 * query and every edit works on the range at the top of the stack, or on the whole list when the
 * stack is empty. Constructors build a block from source text through a shared parse-only
 * compiler, from one expression, from a list or from a range, and most of them make sure a
 * terminator ends the list. Editing methods splice, insert or remove nodes and move the endpoints
 * of every stacked range so they stay on live nodes. Substitution methods rename variables or
 * replace them with expressions, both inside expression trees and in the closure metadata of local
 * functions. Enumerators walk the active range to find variable accesses, calls, assignments,
 * control structures and local functions. Transforms run through ApplyTransform, which first runs
 * the analyses that the transform's flags request; the pipeline variant reruns an analysis only
 * after a transform has reported a change.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Formatters;
using Quasar.Compiler.Logic;
using Quasar.TypeSystem;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Switch = Quasar.Compiler.CodeFactory.ControlFlow.Switch;
using Quasar.Compiler.CodeFactory.DataFlow;
using Quasar.Compiler.Interactivity;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Computations;

namespace Quasar.Compiler.CodeFactory
{
    /// <summary>
    /// The debugger proxy shows the raw instruction list first and then each line of the formatted
    /// text that ToString produces.
    /// </summary>
    [DebuggerTypeProxy(typeof(DebugView))]
    public sealed class CodeBlock : ICloneable
    {
        /// <summary>
        /// The top of this stack is the active range that Range, the enumerators and the editors
        /// all read. Editing methods go through every entry, not only the top one, so that each
        /// range's First and Last keep pointing at nodes that are still in the list. Push and pop
        /// calls have to be paired; several methods push a function body, do their work and pop it
        /// again.
        /// </summary>
        private Stack<InstructionRange> rangeStack = new Stack<InstructionRange>();

        /// <summary>
        /// When the block is built from a range, this is the range's own list, so edits made
        /// through this block change that list directly.
        /// </summary>
        readonly InstructionList items;
        /// <summary>
        /// Created lazily by GetCompiler and stored in a static field, so every CodeBlock instance
        /// shares this one compiler and its state.
        /// </summary>
        private static Compiler compiler;

        #region Constructors
        /// <summary>
        /// Parses the fragment with the shared compiler, takes a clone of the compiler's
        /// instruction list, splits it into basic blocks and runs control-flow analysis. After
        /// that, every function node that has no descriptor gets one by parsing its declaration
        /// expression.
        /// </summary>
        public CodeBlock(string codeFragment)
        {
            var compiler = GetCompiler();
            compiler.CompileStream(new StringReader(codeFragment));
            // The list is cloned so the block owns its own nodes and does not share the list held
            // by the shared compiler, which the next compilation through that compiler uses.
            items = (InstructionList) compiler.Instructions.Clone();
            items.ExtractBasicBlocks(compiler);
            ControlFlowAnalyzer.Analyze(this);
            foreach(var funcnode in this.items.OfType<InstructionNodes.Function>())
            {
                // The ?? keeps any descriptor that is already set, so only function nodes whose
                // descriptor is still null are parsed. Expr must be a PostFixExpression, because
                // the cast throws for any other type.
                funcnode.descriptor = funcnode.descriptor ?? ExpressionCompiler.ParseFunctionDeclaration((PostFixExpression)funcnode.Expr, string.Empty, compiler.TypeResolver, compiler.TypeCache, true);
            }
        }

        /// <summary>
        /// When resetLineNumbers is true, every instruction in the whole list gets the same default
        /// LineNumberRange. No range has been pushed at this point, so Range is the whole list.
        /// </summary>
        public CodeBlock(string codeFragment, bool resetLineNumbers) : this(codeFragment)
        {
            if (resetLineNumbers)
                this.SetLineNumber(new LineNumberRange());
        }

        /// <summary>
        /// Builds a two-node block: one expression instruction that carries the given line numbers,
        /// followed by a terminator.
        /// </summary>
        public CodeBlock(ExpressionTreeNode expr, LineNumberRange lineNumberRange)
        {
            items = new InstructionList();
            items.AddLast(new InstructionNodes.Expression(lineNumberRange, expr));
            items.First.Expr = expr;

            AddTerminator();
        }

        /// <summary>
        /// Uses the given list as it is, without copying it, so changes on either side show up on
        /// both. Clone passes false for both analysis flags because it runs control-flow analysis
        /// itself once it has rebuilt the range stack.
        /// </summary>
        public CodeBlock(InstructionList items, bool extractBasicBlocks = true,
            bool analyzeControlFlow = true)
        {
            this.items = items;

            // An empty list, or a list whose last node is not a terminator, gets a terminator
            // appended. The Count check runs first, so Last is never read on an empty list.
            if (items.Count == 0 || !IsTerminator(items.Last))
                AddTerminator();

            if (extractBasicBlocks)
            {
                var compiler = GetCompiler();
                items.ExtractBasicBlocks(compiler);
            }

            if (analyzeControlFlow)
                ControlFlowAnalyzer.Analyze(this);
        }

        /// <summary>
        /// For an empty range the block gets a fresh list that holds only a terminator. Otherwise
        /// the block shares the range's list and pushes the range, so all later work is limited to
        /// it; no terminator is added and no analysis runs in this case.
        /// </summary>
        public CodeBlock(InstructionRange range)
        {
            if (range.IsEmpty)
            {
                items = new InstructionList();
                AddTerminator();
            }
            else
            {
                this.items = range.List;
                PushRange(range);
            }
        }

        /// <summary>
        /// Creates a block with an empty list. With initTerminator set, the list holds just a
        /// terminator, and End then points at that node.
        /// </summary>
        public CodeBlock(bool initTerminator)
        {
            items = new InstructionList();

            if(initTerminator)
                AddTerminator();
        }
        #endregion

        public override string ToString()
        {
            return ToString(0, true);
        }

        /// <summary>
        /// Stores the instructions into a fresh CompiledProgram and passes them to
        /// NiceQILFormatter, which writes into sb. If a sub-range is active, only a copy of that
        /// range is stored, and when warnRangeSelected is set a marker line is written first.
        /// </summary>
        public string ToString(int level, bool warnRangeSelected)
        {
            var sb = new StringBuilder();
            var tw = new StringWriter(sb);
            var wf = new NiceQILFormatter(tw, /*isInline*/false, /*inlineVariables*/ false);
            CompiledProgram cp = new CompiledProgram();
            // FirstOrDefault on a Stack returns the most recently pushed range, which is the same
            // one Range returns, or null when the stack is empty.
            var activeRange = rangeStack.FirstOrDefault();
            if (activeRange == null || activeRange.Equals(this.items.All))
                    items.StoreInstructionArray(/*perturbVars*/false, cp);
            else
            {
                if (warnRangeSelected)
                    sb.AppendLine("%[Instruction range selected]");

                // The active range is copied before it is stored, so the nodes that this block
                // still uses are not passed directly to StoreInstructionArray.
                var copy = activeRange.Copy();
                copy.StoreInstructionArray(/*perturbVars*/ false, cp);
            }
            // wf writes through tw into sb, so the text is ready in sb once Process returns.
            wf.Process(cp.instructions);

            return sb.ToString();
        }

        /// <summary>
        /// The block treats the range's Last node as its end marker. For a list [a, b, T] with the
        /// whole range active, First is a, End is T and Last is b. This End is the range's Last
        /// node and is different from InstructionRange.End, which other methods use as their loop
        /// bound.
        /// </summary>
        public InstructionNode First { get { return this.Range.First; } }
        public InstructionNode Last { get { return this.Range.Last.Previous; } }
        public InstructionNode End { get { return this.Range.Last; } }

        /// <summary>
        /// The copied list goes through the list constructor, so it gets a terminator if it lacks
        /// one, is split into basic blocks and gets control-flow analysis.
        /// </summary>
        public CodeBlock CopyRange(InstructionRange range)
        {
            return new CodeBlock(items.CopyRange(range));
        }

        private static Compiler GetCompiler()
        {
            if (compiler == null)
            {
                var args = new CompilerSettings
                {
                    ParsingOnly = true,
                    typeEnvironment = new TypeEnvironment(),
                    OutputOptimizedFile = false,
                    ParserAcceptsInternalVariableNames = true,
                };

                // Messages from the shared compiler go to Console.Out.
                compiler = new Compiler(args, System.Console.Out);
                compiler.loopPrefix = "@t";
                compiler.InitializePhaseTwo();
            }
            return compiler;
        }

        public void PushRange(InstructionRange range)
        {
            rangeStack.Push(range);
        }

        /// <summary>
        /// Stack.Pop throws InvalidOperationException when the stack is empty, so every call must
        /// match an earlier push.
        /// </summary>
        public InstructionRange PopRange()
        {
            return rangeStack.Pop();
        }

        /// <summary>
        /// The cast throws if the node is not a function node. Its Body range becomes the active
        /// range until PopRange is called.
        /// </summary>
        public void PushFunctionBody(InstructionNode functionDefInst)
        {
            this.rangeStack.Push(((InstructionNodes.Function)functionDefInst).Body);
        }

        public InstructionRange Range
        {
            get { return rangeStack.Count > 0 ? rangeStack.Peek() : items.All; }
        }

        /// <summary>
        /// Collects the basic block of each local statement in the active range. Distinct keeps the
        /// first occurrence of each block, so they come out in statement order.
        /// </summary>
        public IEnumerable<BasicBlock> EnumBasicBlocks()
        {
            return Range.LocalStatements
                .Select(ins => ins.BasicBlock)
                .Distinct();
        }

        /// <summary>
        /// Finds expression instructions whose root is a bare variable named in mapping. For each
        /// one, it splices a clone of the mapped block's list in front of it and then removes the
        /// placeholder instruction. Cloning lets the same mapped block be inserted many times while
        /// the source block keeps its own nodes.
        /// </summary>
        public void SubstituteBlock(IDictionary<string, CodeBlock> mapping)
        {
            var it = this.Range.First;
            while(it != this.Range.End)
            {
                // SkipLocalFunctions moves it past a function definition and returns true, so the
                // loop continues without stepping forward a second time.
                if (this.Range.SkipLocalFunctions(ref it))
                    continue;

                if(it.Type == InstructionTypes.II_EXPRESSION)
                {
                    var expr = it.Expr;
                    if(expr.symbol.type == SymbolTypes.Variable)
                    {
                        CodeBlock subst;
                        if(mapping.TryGetValue((string)expr.symbol.value, out subst))
                        {
                            var block = (InstructionList)subst.items.Clone();
                            this.items.InsertBefore(it, block);
                            var toRemove = it;
                            // The iterator moves on before the removal, because the removed node
                            // cannot serve as a place to continue from.
                            it = it.Next;
                            // the statement previously initialized at this sym must be removed, otherwise we will have 
                            // multiple (conflicting) definitions for this variable!
                            RemoveRange(new InstructionRange(toRemove, toRemove));
                            continue;
                        }
                    }
                }
                it = it.Next;
            }
        }

        /// <summary>
        /// A null node counts as not a terminator, thanks to the ?. and the comparison with true.
        /// </summary>
        private static bool IsTerminator(InstructionNode node)
        {
            return node?.IsTerminator() == true;
        }


        /// <summary>
        /// Inserting before End places the appended code ahead of this block's terminator.
        /// </summary>
        public InstructionRange AppendBlock(CodeBlock block)
        {
            return InsertBlock(End, block);
        }

        /// <summary>
        /// Splices the other block's whole list, or only its active range when it has one, in front
        /// of before. It then extends the stacked ranges: a range that started at before now starts
        /// at the first inserted node, and a range that ended just before the insertion point now
        /// ends at the last inserted node. If a terminator sits right before before after the
        /// splice, it is deleted and its incoming jumps are sent on. The method returns the range
        /// from the first inserted node to the node now just before before.
        /// </summary>
        public InstructionRange InsertBlock(InstructionNode before, CodeBlock block)
        {
            // Debug-only checks: the insertion point must lie outside the inserted block, and
            // Contains must not count the active range's Last node, which is used here as the end
            // marker.
            Debug.Assert(!block.Range.Contains(before));
            Debug.Assert(!this.Range.Contains(this.Range.Last));

            InstructionNode first;
            // oldPrev is saved before the splice, so afterwards the code can still tell which
            // ranges ended just before the insertion point.
            var oldPrev = before.Previous;
            if (block.rangeStack.Count == 0)
            {
                first = this.items.InsertBefore(before, block.items);
            }
            else
            {
                first = this.items.InsertBefore(before, block.Range);
            }
            foreach (var range in rangeStack)
            {
                if (range.First == before)
                    range.First = first;
                if (range.Last == oldPrev)
                    range.Last = before.Previous; // NB: before == range.->Last || range.Contains(before)
            }

            var cursor = before.Previous;
            // Handles the inserted code's own terminator. For example, [x, T1] with [a, b, T2]
            // inserted before T1 would give [x, a, b, T2, T1]; T2 is deleted, its jumps are
            // redirected to T1, and the method returns the range (a, b).
            if (cursor != null && cursor.IsTerminator())
            {
                DeleteInstructionMoveNext(ref cursor);
                cursor = before.Previous;
            }

            return new InstructionRange(first, cursor);
        }

        /// <summary>
        /// Inserts a single node before before, and moves the start of any range that began at
        /// before onto the new node. Ranges ending at before need no change, because before is
        /// their end marker, so the new node already lands inside them.
        /// </summary>
        public InstructionNode InsertInstruction(InstructionNode before, InstructionNode instruction)
        {
            Debug.Assert(!this.Range.Contains(this.Range.Last));

            var ins = items.InsertBefore(before, instruction);
            foreach (var range in rangeStack)
            {
                if (range.First == before)
                    range.First = ins;
            }

            // The new node takes the control structure and basic block of before, so enumerators
            // that group by these see it right away, without a new analysis.
            ins.ControlStructure = before.ControlStructure;
            ins.BasicBlock = before.BasicBlock;
            return ins;
        }

        /// <summary>
        /// Appends right before End. Jumps that target End keep targeting the terminator, so they
        /// skip the new instruction.
        /// </summary>
        public T AppendInstruction<T>(T instruction)
            where T : InstructionNode
            => (T) InsertInstruction(End, instruction);

        public T AppendInstruction<T>(T instruction, bool redirectJumps)
            where T : InstructionNode
        {
            // Without redirection this is a plain append. With redirection the call goes through
            // PrependInstruction and its FastInsertBefore.
            if (!redirectJumps)
                return AppendInstruction(instruction);

            // End is copied into a local because a property cannot be passed by ref.
            var node = End;
            return (T) PrependInstruction(ref node, instruction);
        }

        public InstructionNodes.Expression InsertExpressionInstruction(InstructionNode before, LineNumberRange lineNumber, ExpressionTreeNode expr)
            => (InstructionNodes.Expression) InsertInstruction(before, new InstructionNodes.Expression(lineNumber, expr));

        public InstructionNode AppendExpressionInstruction(LineNumberRange lineNumber, ExpressionTreeNode expr)
            => InsertExpressionInstruction(End, lineNumber, expr);

        public InstructionNode AppendExpressionInstruction(LineNumberRange lineNumber, ExpressionTreeNode expr, bool redirectJumps)
        {
            if (!redirectJumps)
                return AppendExpressionInstruction(lineNumber, expr);

            var node = End;
            return PrependExpressionInstruction(ref node, lineNumber, expr);
        }

        /// <summary>
        /// Inserts through FastInsertBefore, which may assign a different node to before. The range
        /// starts are compared against before after that call. Unlike InsertInstruction, this
        /// method does not copy ControlStructure or BasicBlock onto the new node.
        /// </summary>
        public InstructionNode PrependInstruction(ref InstructionNode before, InstructionNode instruction)
        {
            Debug.Assert(!this.Range.Contains(this.Range.Last));

            var ins = items.FastInsertBefore(ref before, instruction);
            foreach (var range in rangeStack)
            {
                if (range.First == before)
                    range.First = ins;
            }
            return ins;
        }

        /// <summary>
        /// A ref argument must match the parameter type exactly, so before is moved into an
        /// InstructionNode local and cast back afterwards. The cast throws if FastInsertBefore put
        /// a node that is not a T into the local.
        /// </summary>
        public InstructionNode PrependInstruction<T>(ref T before, InstructionNode instruction)
            where T : InstructionNode
        {
            var temp = (InstructionNode) before;
            var node = PrependInstruction(ref temp, instruction);
            before = (T)temp;
            return node;
        }

        public InstructionNodes.Expression PrependExpressionInstruction(ref InstructionNode before, LineNumberRange lineNumber, ExpressionTreeNode expr)
            => (InstructionNodes.Expression) PrependInstruction(ref before, new InstructionNodes.Expression(lineNumber, expr));

        /// <summary>
        /// Each code-attribute helper turns the attribute into an expression with ToExpression and
        /// stores it as an ordinary expression instruction.
        /// </summary>
        public InstructionNode PrependCodeAttribute(ref InstructionNode before, LineNumberRange lineNumber, CodeAttribute attr)
            => PrependExpressionInstruction(ref before, lineNumber, attr.ToExpression());

        public InstructionNode InsertCodeAttribute(InstructionNode before, LineNumberRange lineNumber,
            string tag, CodeAttributeParameters @params)
            => InsertCodeAttribute(before, lineNumber, new CodeAttribute(tag, @params));

        public InstructionNode InsertCodeAttribute(InstructionNode before, LineNumberRange lineNumber, CodeAttribute attr)
            => InsertExpressionInstruction(before, lineNumber, attr.ToExpression());

        public InstructionNode AppendCodeAttribute(LineNumberRange lineNumber, string tag, CodeAttributeParameters @params)
            => AppendCodeAttribute(lineNumber, new CodeAttribute(tag, @params));

        public InstructionNode AppendCodeAttribute(LineNumberRange lineNumber, CodeAttribute attr)
            => AppendExpressionInstruction(lineNumber, attr.ToExpression());

        /// <summary>
        /// Renames the mapped names in every expression instruction of the range. For each local
        /// function it then renames the function itself if its name is mapped, and renames any
        /// mapped closure fields. The renamed fields go into a submap, which is applied again
        /// inside the function body. The method returns whether anything changed, and returns false
        /// straight away for an empty mapping.
        /// </summary>
        public bool SubstituteVariables(IDictionary<string, string> mapping)
        {
            if (mapping.Count == 0)
                return false;

            var changed = false;
            foreach (var ins in Range.Expressions)
            {
                changed |= SubstituteVariables(mapping, ins.Expr);
            }

            foreach(var fn in this.Range.LocalFunctions)
            {
                string mapped;
                if(mapping.TryGetValue(fn.Name, out mapped))
                {
                    fn.Name = mapped;
                    changed = true;
                }

                var closure = fn.descriptor.closureVars;
                var submap = new Dictionary<string, string>();
                // The keys are copied with ToArray, because RenameKey changes the dictionary while
                // the loop is going through its keys.
                foreach (var field in closure.fields.Keys.ToArray())
                {
                    if(mapping.TryGetValue(field, out mapped))
                    {
                        // Both the dictionary key and the field's own name are set to the new
                        // name, so the two stay the same.
                        closure.fields.RenameKey(field, mapped); closure.fields[mapped].name = mapped;
                        submap.Add(field, mapped);
                        changed = true;
                    }
                }

                if (submap.Count > 0)
                {
                    // Only the closure fields that were renamed are passed on, and they are
                    // applied with the function body as the active range.
                    this.PushRange(fn.Body);
                    changed |= this.SubstituteVariables((IDictionary<string, string>) submap);
                    this.PopRange();
                }
            }

            return changed;
        }

        /// <summary>
        /// Goes through every node of the tree and renames variable uses, function names, array
        /// indexers and declarations whose name is in mapping, using Rename. A lambda is handled
        /// with a submap that leaves out its parameters. The method returns whether any node was
        /// renamed.
        /// </summary>
        public static bool SubstituteVariables(IDictionary<string, string> mapping, ExpressionTreeNode expr)
        {
            if (mapping.Count == 0)
                return false;

            bool changed = false;
            foreach (ExpressionTreeNode child in expr)
            {
                Symbol sym = child.symbol;
                string mapped;
                switch(sym.type)
                {
                case SymbolTypes.Variable:
                    // The first operand of a dereference operator is left as it is. continue here
                    // goes on with the next node of the foreach, not with the switch.
                    if (child.parent != null && child.parent.symbol.IsOperator(OperatorTypes.OP_DEREFERENCE)
                        && object.ReferenceEquals(child, child.parent.children[0]))
                        continue;
                    else goto case SymbolTypes.Function;

                case SymbolTypes.Function:
                case SymbolTypes.ArrayIndexer:
                    string varname = (string)sym.value;
                    if (mapping.TryGetValue(varname, out mapped))
                    {
                        child.Rename(mapped);
                        changed = true;
                    }
                    break;

                case SymbolTypes.VariableDecl:
                    VariableDeclaration varDecl = (VariableDeclaration)sym.value;
                    if (mapping.TryGetValue(varDecl.variableName, out mapped))
                    {
                        child.Rename(mapped);
                        changed = true;
                    }
                    break;

                case SymbolTypes.Operator:
                    if (sym.IsOperator(OperatorTypes.OP_LAMBDADEFEND))
                    {
                        var lambdaExpr = child;
                        // Only the lambda's parameter names are needed here, so no type resolver
                        // or type cache is passed.
                        var args = GetLambdaExpressionParameterList(lambdaExpr, null, null);

                        // exlcude variable bindings of lambda parameters from the mapping:
                        var submap = mapping.Where(m => args.All(a => a.name != m.Key)).ToDictionary(m => m.Key, m => ExpressionTreeNodeUtils.MakeVariableRef(m.Value));
                        changed |= SubstituteExpressions(submap, lambdaExpr.children.Last());
                        var lambdaBlock = lambdaExpr.children[0];
                        // children[0] and children[Length-2] get clones of their own symbols in
                        // place of the originals.
                        lambdaBlock.symbol = (Symbol)lambdaBlock.symbol.Clone();

                        var lambdaBody = lambdaExpr.children[lambdaExpr.children.Length - 2];
                        lambdaBody.symbol = (Symbol)lambdaBody.symbol.Clone();
                    }
                    break;
                } 
            }
            return changed;
        }

        /// <summary>
        /// Applies mapping to every expression instruction of the active range and returns whether
        /// any expression changed. When optimizeMapping is set, the mapped values are first
        /// rewritten in terms of each other, and checkCycles then drops entries that refer back to
        /// themselves. With substituteInnerFunctions, the closure variables of local functions are
        /// rewritten as well. The caller's dictionary is changed in place.
        /// </summary>
        public bool SubstituteExpressions(IDictionary<string, ExpressionTreeNode> mapping,
            bool substituteAssignLhs = false, bool optimizeMapping = true, bool substituteInnerFunctions = false, bool checkCycles = false)
        {
            if (mapping.Count == 0)
                return false;
            
            if (optimizeMapping || checkCycles)
            {
                // Each entry is taken out, the other entries are substituted into its value, and
                // the entry is put back. For {a→b+1, b→c}, the entry a becomes a→c+1. The keys are
                // copied first because the loop removes and re-adds entries.
                foreach (var m in mapping.ToArray())
                {
                    mapping.Remove(m);
                    SubstituteExpressions(mapping, m.Value);
                    mapping.Add(m);
                }

                if(checkCycles)
                {
                    var comparer = default(TypelessExpressionTreeNodeEqualityComparer);
                    // Collects the keys whose value contains a reference to the key itself. For
                    // example, {x→x+1, y→x*2} becomes y→(x+1)*2 after the optimization step, and
                    // cycleVars is then {x}.
                    var cycleVars = new HashSet<ExpressionTreeNode>(mapping
                        .Where(v => v.Value.Contains(ExpressionTreeNodeUtils.MakeVariableRef(v.Key), comparer))
                        .Select(v => ExpressionTreeNodeUtils.MakeVariableRef(v.Key)), comparer);

                    if(cycleVars.Count > 0)
                    {
                        // Drops every entry whose value mentions any variable in the cycle set. In
                        // the example above, both x and y are removed.
                        mapping.RemoveWhere((key, value) => value.Any(n => cycleVars.Contains(n)));
                    }
                }
            }

            bool changed = false;

            foreach (var ins in Range.Expressions)
            {
                changed |= SubstituteExpressions(mapping, ins.Expr, substituteAssignLhs: substituteAssignLhs);
            }

            if(substituteInnerFunctions)
            {
                var opt = new ExpressionOptimizer();
                var renamedAny = false;

                // EnumLocalFunctions also updates each function's platformTargets from its
                // "kernel" attributes while it runs.
                foreach(var innerFunc in EnumLocalFunctions())
                {
                    // Only closure variables that appear in mapping can be replaced inside the
                    // function.
                    var replaceableInnerVars = innerFunc.descriptor.closureVars.fields.Keys.Intersect(mapping.Keys);

                    var inputVars = innerFunc.descriptor.inArgs.Select(ArgumentDecl.Name);
                    // An out argument stays out of the replacement unless substituteAssignLhs is
                    // set, the argument is not a kernel-input closure field, and its mapping, if
                    // any, is a plain variable reference.
                    var outputVars = innerFunc.descriptor.outArgs.Where(
                            arg => !substituteAssignLhs || IsKernelInputArg(innerFunc.descriptor, arg) || 
                                                            !IsMappedOntoVariable(mapping, arg.name))
                        .Select(ArgumentDecl.Name);

                    var replaceInnerVarsWith = replaceableInnerVars
                        .Except(inputVars)
                        .Except(outputVars)
                        .ToDictionary(key => key, key => mapping[key]);


                    if (replaceInnerVarsWith.Count > 0)
                    {
                        // Each replaced closure field is removed. A variable replacement takes
                        // over the old field's flags. An expression replacement adds each variable
                        // it accesses as a new field with that variable's type.
                        var submap = new Dictionary<ExpressionTreeNode, TypedFieldInfo>();
                        foreach(var subs in replaceInnerVarsWith)
                        {
                            TypedFieldInfo field;
                            if(innerFunc.descriptor.closureVars.fields.TryGetValue(subs.Key, out field))
                            {
                                innerFunc.descriptor.closureVars.fields.Remove(subs.Key);

                                if (subs.Value.IsVariableRef())
                                {
                                    submap.Add(subs.Value, field);
                                }
                                else
                                {
                                    foreach(var varname in EnumVariableAccesses(subs.Value))
                                    {
                                        submap.Add(varname, new TypedFieldInfo(varname.GetVariableName(), varname.TypeInfo));
                                    }
                                }
                            }
                        }

                        // The new closure fields are written back, each one carrying the flags
                        // stored for it in submap.
                        foreach(var replacement in submap)
                            innerFunc.descriptor.closureVars.AddField(new TypedFieldInfo(replacement.Key.GetVariableName(), replacement.Key.TypeInfo, replacement.Value.flags));

                        // The function body is processed with the same flags and with
                        // substituteInnerFunctions still set, so nested functions are handled the
                        // same way.
                        this.PushFunctionBody(innerFunc);
                        this.SubstituteExpressions(replaceInnerVarsWith, substituteAssignLhs: substituteAssignLhs, optimizeMapping: optimizeMapping, substituteInnerFunctions: true);
                        this.PopRange();

                        foreach(var mapping_ in replaceInnerVarsWith)
                        {
                            // Builds a pattern that applies "$closure" to the inner function's
                            // name and selects the member named by the mapped key. The optimizer
                            // is told to replace any match with the mapped expression.
                            var builder = new PostFixExpressionBuilder();
                            builder.variableRef(innerFunc.Name);
                            builder.function("$closure", 1);
                            builder.memberRef(mapping_.Key, 0);
                            opt.Add((ExpressionTreeNode)builder,
                                ExpressionTreeNode.Flags.None, opt.ReplaceBy(mapping_.Value));

                            renamedAny = true;
                        }

                        var hasChanges = false;
                        foreach (var output in innerFunc.descriptor.outArgs)
                        {
                            ExpressionTreeNode updated;
                            // Out arguments that were renamed take the variable name of their
                            // replacement, and UpdateExpression then rebuilds the function node's
                            // expression.
                            if (replaceInnerVarsWith.TryGetValue(output.name, out updated))
                            {
                                output.name = updated.GetVariableName();
                                hasChanges = true;
                            }
                        }
                        if (hasChanges)
                            innerFunc.UpdateExpression();
                    }
                }

                // The rewrite rules run once, after all functions have been handled, over every
                // non-nop expression in the active range.
                if (renamedAny)
                {
                    foreach(var instruction in this.Range)
                    {
                        if(instruction.IsExpression() && !instruction.IsNop())
                            opt.Process(instruction.Expr);
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// True when the name is not mapped at all, or when it is mapped to a plain variable
        /// reference.
        /// </summary>
        private bool IsMappedOntoVariable(IDictionary<string, ExpressionTreeNode> mapping, string name) =>
            !mapping.TryGetValue(name, out var mapExpr) || mapExpr.IsVariableRef();

        /// <summary>
        /// True only when the argument is also a closure field whose flags include
        /// KernelInputArgument.
        /// </summary>
        private static bool IsKernelInputArg(FunctionDescriptor fd, ArgumentDecl arg)
        {
            TypedFieldInfo field;
            return fd.closureVars.fields.TryGetValue(arg.name, out field) &&
                   (field.flags & TypedFieldFlags.KernelInputArgument) > 0;
        }

        /// <summary>
        /// Visits the tree parent first; when the callback returns false, the visitor does not go
        /// into that node's children. A matching node is overwritten in place with CopyFrom of a
        /// deep copy, so the parent keeps the same child object. For mapping {x→y+1}, z = x*2
        /// becomes z = (y+1)*2, while x = 3 stays as it is because x is the assignment target.
        /// </summary>
        public static bool SubstituteExpressions(IDictionary<string, ExpressionTreeNode> mapping,
            ExpressionTreeNode expr, bool substituteDefAssignLhs = false, 
            bool substituteAssignLhs = false)
        {
            if (mapping.Count == 0)
                return false;

            bool changed = false;

            expr.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, child =>
            {
                Symbol sym = child.symbol;
                string varname;
                ExpressionTreeNode mapExpr;
                switch (sym.type)
                {
                case SymbolTypes.Variable:
                    // The first operand of a dereference is kept unless substituteDefAssignLhs is
                    // set, and variables directly under a referencer are kept unless
                    // substituteAssignLhs is set.
                    if (!substituteDefAssignLhs && child.parent != null && 
                        child.parent.symbol.IsOperator(OperatorTypes.OP_DEREFERENCE) && 
                        object.ReferenceEquals(child, child.parent.children[0]))
                    {
                        return false;
                    }
                    if(!substituteAssignLhs && child.parent != null && 
                        child.parent.IsReferencer())
                    {
                        return false;
                    }
                    varname = (string)sym.value;
                    if (mapping.TryGetValue(varname, out mapExpr))
                    {
                        // The target of an assignment, or the first element of a referencer that
                        // is being assigned to, is only replaced when substituteAssignLhs is set
                        // and the mapped expression can itself be assigned to.
                        if (!substituteAssignLhs || !IsValidLHS(mapExpr))
                        {
                            if (child.parent != null)
                            {
                                if (child.parent.symbol.IsAssignmentOperator() ||
                                    (child.parent.IsReferencer() && child.parent.parent?.symbol.IsAssignmentOperator() == true))
                                {
                                    if (object.ReferenceEquals(child, child.parent.children[0]))
                                        return false;
                                }
                            }
                        }

                        child.CopyFrom(mapExpr.DeepCopy());
                        changed = true;
                        return false;
                    }
                    break;

                case SymbolTypes.VariableDecl:
                    VariableDeclaration varDecl = (VariableDeclaration)sym.value;
                    // A declaration under a referencer is only replaced when
                    // substituteDefAssignLhs is set.
                    if (!substituteDefAssignLhs && child.parent != null && child.parent.IsReferencer())
                        return false;
                    if (mapping.TryGetValue(varDecl.variableName, out mapExpr))
                    {
                        if(!substituteAssignLhs || mapExpr.symbol.type != SymbolTypes.Variable)
                        {
                            if (child.parent != null && child.parent.symbol.IsAssignmentOperator() && object.ReferenceEquals(child, child.parent.children[0]))
                                return false;
                        }

                        // A mapping to a variable renames the declaration through Rename; any
                        // other mapping copies the expression over the declaration node.
                        if (mapExpr.IsVariableRef())
                            child.Rename(mapExpr.GetVariableName());
                        else child.CopyFrom(mapExpr.DeepCopy());
                        changed = true;

                        return false;
                    }

                    // When the declaration's type string contains "(", the type is parsed again. A
                    // name inside it that is mapped to a constant integer resolves to a constant
                    // scalar type holding that value. For n→4, a size given as n becomes 4 and the
                    // declaration's type string is rebuilt from the parsed type.
                    const string arrayTypeQualifier = "(";
                    if (varDecl.typeString.Contains(arrayTypeQualifier))
                    {
                        bool success = false;
                        var typeString = QTypeInfo.Parse(varDecl.typeString, (string typeName, TypeResolverFlags flags, out bool isLocal) =>
                        {
                            if ((flags & TypeResolverFlags.ParseVariables) > 0 && mapping.TryGetValue(typeName, out var constExpr) && constExpr.IsConstantInt(out var value))
                            {
                                isLocal = true;
                                success = true;
                                return new QTypeInfo(QValue.Types.QVT_SCALAR, 1, QTypeInfo.Flags.Const, null)
                                {
                                    constantValue = new QValue(value)
                                };
                            }

                            // Names without a constant integer mapping resolve to Unspecified and
                            // are not marked local, so the type string is left unchanged unless
                            // some name was resolved.
                            isLocal = false;
                            return QTypeInfo.Unspecified;
                        });

                        if (success)
                        {
                            varDecl.typeString = typeString.ToString();
                            sym.value = varDecl;
                            changed = true;
                        }
                    }
                    break;

                // Array indexers follow the same dereference rule as variables.
                case SymbolTypes.ArrayIndexer:
                    if(!substituteDefAssignLhs && child.parent != null && child.parent.symbol.IsOperator(OperatorTypes.OP_DEREFERENCE)
                        && object.ReferenceEquals(child, child.parent.children[0]))
                    {
                        return false;
                    }

                    varname = (string)sym.value;
                    if (mapping.TryGetValue(varname, out mapExpr))
                    {
                        // After ConvertToRNF, children[0] holds the array and is replaced by the
                        // mapped expression. The remaining children go through the same mapping
                        // recursively, because the return false stops the visitor from going into
                        // them.
                        child.ConvertToRNF(null);
                        child.children[0].CopyFrom(mapExpr.DeepCopy());
                        child.children.Skip(1).ForEach(c =>
                           SubstituteExpressions(mapping, c, substituteDefAssignLhs, substituteDefAssignLhs));
                        changed = true;
                        return false;
                    }
                    break;

                case SymbolTypes.Function:
                    varname = (string)sym.value;
                    if (mapping.TryGetValue(varname, out mapExpr))
                    {
                        // A call whose callee is mapped to a lambda is expanded inline with
                        // SubstituteLambdaExpression. Any other mapped callee just replaces
                        // children[0].
                        child.ConvertToRNF(null, /*isFunction*/ true);
                        if(mapExpr.symbol.IsOperator(OperatorTypes.OP_LAMBDADEFEND))
                        {
                            SubstituteLambdaExpression(child, mapExpr);
                        }
                        else
                        {
                            child.children[0].CopyFrom(mapExpr.DeepCopy());
                        }
                        child.children.Skip(1).ForEach(c =>
                           SubstituteExpressions(mapping, c, substituteDefAssignLhs, substituteDefAssignLhs));
                        changed = true;
                        return false;
                    }
                    break;

                case SymbolTypes.Operator:
                    if (child.symbol.IsOperator(OperatorTypes.OP_LAMBDADEFEND))
                    {
                        var lambdaExpr = child;
                        var args = GetLambdaExpressionParameterList(lambdaExpr, null, null);
                        // As in the string overload, lambda parameters hide outer names, and
                        // substitution only reaches the lambda's last child. The return false
                        // keeps the visitor out of the lambda's parameters.
                        var submap = mapping.Where(m => args.All(a => a.name != m.Key)) // exlcude variable bindings of lambda parameters from the mapping
                            .ToDictionary(m => m.Key, m => m.Value);
                        if (submap.Count > 0)
                        {
                            changed |= SubstituteExpressions(submap, lambdaExpr.children.Last());
                            var lambdaBlock = lambdaExpr.children[0];
                            lambdaBlock.symbol = (Symbol)lambdaBlock.symbol.Clone();

                            var lambdaBody = lambdaExpr.children[lambdaExpr.children.Length - 2];
                            lambdaBody.symbol = (Symbol)lambdaBody.symbol.Clone();
                        }
                        return false; // don't go down into the lambda expression (already handled these cases)   
                    }
                    break;
                }
                return true;
            });

            return changed;
        }

        /// <summary>
        /// Lists the node kinds that can stand as the target of an assignment: variables, array
        /// indexers, referencers and variable declarations.
        /// </summary>
        private static bool IsValidLHS(ExpressionTreeNode expr) =>
               expr.symbol.type == SymbolTypes.Variable
            || expr.symbol.type == SymbolTypes.ArrayIndexer
            || expr.symbol.type == SymbolTypes.Variable
            || expr.symbol.type == SymbolTypes.Referencer
            || expr.symbol.type == SymbolTypes.Variable
            || expr.symbol.type == SymbolTypes.VariableDecl;


        /// <summary>
        /// Replaces a call node with the lambda's body, with the arguments filled in for the
        /// parameters. For a lambda with parameters (a, b) and body a*b, the call f(x, 2) has 3
        /// children, which equals 1 + 2, so the submap is {a→x, b→2} and the node becomes x*2. A
        /// different argument count throws InvalidOperationException.
        /// </summary>
        private static void SubstituteLambdaExpression(ExpressionTreeNode node, ExpressionTreeNode lambdaExpr)
        {
            var arguments = GetLambdaExpressionParameterList(lambdaExpr, null, null);
            // The body is deep-copied so the lambda itself, which may be used elsewhere, is not
            // changed by the substitution.
            var funExpr = lambdaExpr.children[lambdaExpr.children.Length-1].DeepCopy();
            if(node.children.Length != 1 + arguments.Length)
            {
                throw new InvalidOperationException(
                    $"Invalid number of arguments for lambda expression `{lambdaExpr.ToString()}` (got: {node.children.Length - 1})!");
            }
            var submap = new Dictionary<string, ExpressionTreeNode>();
            for (int i = 0; i < arguments.Length; i++)
            {
                submap[arguments[i].name] = node.children[1 + i].DeepCopy();
            }
            SubstituteExpressions(submap, funExpr);

            node.CopyFrom(funExpr.DeepCopy());
            node.variables.Clear();
        }

        /// <summary>
        /// A lambda node's first child is its block and its last child is its body, with the
        /// parameters after the first child. numArgs is Length-2, minus one more when that is above
        /// 1. Length 2 gives no parameters, Length 3 gives children[1], and Length 5 gives two
        /// children starting at index 1.
        /// </summary>
        internal static ArgumentDecl[] GetLambdaExpressionParameterList(ExpressionTreeNode lambdaExpr, TypeResolverDelegate typeResolver, TypeCache typeCache)
        {
            var numArgs = lambdaExpr.children.Length - 2;
            if (numArgs > 1)
                numArgs--;

            return lambdaExpr.children
                // children of lambdaExpr are at least 2 hit (lambda-block and lambda-expression) -> 
                .Subarray(1, numArgs)
                .Map(n => ExpressionCompiler.ParseArgumentDeclaration(n.symbol, typeResolver, typeCache));
        }

        /// <summary>
        /// Pairs a matched tree node with the instruction that holds it, so callers can change or
        /// remove that instruction.
        /// </summary>
        [DebuggerDisplay("{Expr}")]
        public struct EnumByInstructionResult
        {
            public readonly ExpressionTreeNode Expr; public readonly InstructionNode Ins;
            public EnumByInstructionResult(ExpressionTreeNode node, InstructionNode ins)
            { Expr = node; Ins = ins; }
        }

        /// <summary>
        /// Walks the active range and yields named variable uses, declarations, function names and
        /// array indexers, optionally only those named searchVar. A function definition yields
        /// newly made variable nodes for its closure fields. These nodes have no parent and no
        /// place in any tree. The results are produced lazily, so edits made while enumerating
        /// affect what comes next.
        /// </summary>
        public IEnumerable<EnumByInstructionResult> EnumVariableAccessesByInstruction(string searchVar = null, bool includeSubFunctions = false)
        {
            for (InstructionNode node = Range.First; node != Range.End; node = node.Next)
            {
                if (node.IsFunction())
                {
                    var function = (InstructionNodes.Function)node;
                    if (function.descriptor == null)
                        continue;

                    foreach (var field in function.descriptor.closureVars.fields.Values)
                    {
                        if (searchVar == null || field.name == searchVar)
                            yield return new EnumByInstructionResult(new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, field.name)), node);
                    }
                    if (!includeSubFunctions)
                        node = function.ExitJump.Previous;
                    continue;
                }

                // Type definitions, nops and instructions without an expression have nothing to
                // search.
                if (node.IsTypeDef() || node.IsNop() || node.Expr == null)
                    continue;

                foreach (ExpressionTreeNode child in node.Expr)
                {
                    Symbol sym = child.symbol;
                    switch(sym.type)
                    {
                    case SymbolTypes.Variable:
                        if (child.parent != null && child.parent.symbol.IsOperator(OperatorTypes.OP_DEREFERENCE) && object.ReferenceEquals(child.parent.children[0], child))
                            continue;
                        goto case SymbolTypes.Function;

                    case SymbolTypes.VariableDecl:
                        {
                            string varName = ((VariableDeclaration)sym.value).variableName;
                            if (searchVar == null || varName == searchVar)
                            {
                                // Unnamed matches are never yielded, even when searchVar is null.
                                if (!string.IsNullOrEmpty(varName))
                                    yield return new EnumByInstructionResult(child, node);
                            }
                        }
                        break;

                    case SymbolTypes.Function:
                    case SymbolTypes.ArrayIndexer:
                        {
                            string varName = (string)sym.value;
                            if (searchVar == null || varName == searchVar)
                            {
                                if (!string.IsNullOrEmpty(varName))
                                    yield return new EnumByInstructionResult(child, node);
                            }
                        }
                        break;
                    }
                }
            }
        }

        public IEnumerable<ExpressionTreeNode> EnumVariableAccesses(string searchVar = null, bool includeSubFunctions = false)
        {
            return this.EnumVariableAccessesByInstruction(searchVar, includeSubFunctions).Select(v => v.Expr);
        }

        /// <summary>
        /// Searches a single tree. Unlike the instance version, it skips declarations. It also
        /// yields Referencer and Array2ndLevelIndexer nodes whose first child refers to searchVar,
        /// but only when a searchVar is given.
        /// </summary>
        public static IEnumerable<ExpressionTreeNode> EnumVariableAccesses(ExpressionTreeNode parent, string searchVar = null)
        {
            foreach (ExpressionTreeNode child in parent)
            {
                Symbol sym = child.symbol;

                switch(sym.type)
                {
                case SymbolTypes.Variable:
                    if (child.parent != null && child.parent.symbol.IsOperator(OperatorTypes.OP_DEREFERENCE)
                        && object.ReferenceEquals(child.parent.children[0], child))
                        continue;
                    goto case SymbolTypes.Function;

                case SymbolTypes.Function:
                case SymbolTypes.ArrayIndexer:
                    {
                        string varName = (string)sym.value;
                        if (searchVar == null || varName == searchVar)
                        {
                            if (!string.IsNullOrEmpty(varName))
                                yield return child;
                        }
                    }
                    break;

                case SymbolTypes.Referencer:
                case SymbolTypes.Array2ndLevelIndexer:
                    if (searchVar != null && child.children[0].IsVariableRefWithName(searchVar))
                        yield return child;
                    break;
                }
            }
        }

        /// <summary>
        /// Yields direct calls by their symbol name, and Function2ndLevelEval nodes whose first
        /// child is a plain variable, using that variable's name.
        /// </summary>
        public IEnumerable<EnumByInstructionResult> EnumFunctionCallsByInstruction(string searchFn = null)
        {
            foreach (var node in Range.Expressions)
            {
                foreach (var child in node.Expr)
                {
                    var sym = child.symbol;
                    switch (sym.type)
                    {
                    case SymbolTypes.Function:
                        {
                            var varName = (string)sym.value;
                            if (searchFn == null || varName == searchFn)
                            {
                                if (!string.IsNullOrEmpty(varName))
                                    yield return new EnumByInstructionResult(child, node);
                            }
                        }
                        break;

                    case SymbolTypes.Function2ndLevelEval:
                        if (child.children[0].symbol.type == SymbolTypes.Variable)
                        {
                            var varName = (string)child.children[0].symbol.value;
                            if (searchFn == null || varName == searchFn)
                            {
                                if (!string.IsNullOrEmpty(varName))
                                    yield return new EnumByInstructionResult(child, node);
                            }
                        }
                        break;
                    }
                }
            }
        }

        public IEnumerable<ExpressionTreeNode> EnumFunctionCalls(string searchFn = null)
        {
            return this.EnumFunctionCallsByInstruction(searchFn).Select(n => n.Expr);
        }

        /// <summary>
        /// Same search over one subtree, with a choice of visiting order. The IsLeaf check makes
        /// sure children[0] exists before it is read.
        /// </summary>
        public IEnumerable<ExpressionTreeNode> EnumFunctionCalls(
            ExpressionTreeNode parent, string searchFn = null, ExpressionTreeNode.VisitingStrategy strategy = ExpressionTreeNode.VisitingStrategy.ParentFirst)
        {
            foreach (ExpressionTreeNode child in parent.GetEnumerator(strategy))
            {
                Symbol sym = child.symbol;
                switch (sym.type)
                {
                case SymbolTypes.Function:
                    {
                        string varName = (string)sym.value;
                        if (searchFn == null || varName == searchFn)
                        {
                            if (!string.IsNullOrEmpty(varName))
                                yield return child;
                        }
                    }
                    break;

                // NB: For the case of inline-function-reference, we explicitly do not
                //     allow dynamic name expressions here as the name should be known statically! 
                case SymbolTypes.Function2ndLevelEval:
                    if(!child.IsLeaf && child.children[0].symbol.type == SymbolTypes.Variable)
                    {
                        string varName = (string)child.children[0].symbol.value;
                        if (searchFn == null || varName == searchFn)
                        {
                            if (!string.IsNullOrEmpty(varName))
                                yield return child;
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Returns false as soon as any use of the name in the range is a direct child of an
        /// assignment operator or of a referencer. Only the parent is checked, not the child's
        /// position, so both x = 1 and y = x make x count as not constant. Closure-field entries
        /// have no parent and never count.
        /// </summary>
        public bool IsVariableLocallyConstant(string varName)
        {
            foreach (var n in this.EnumVariableAccesses(varName))
            {
                if (n.parent != null)
                {
                    if (n.parent.symbol.IsAssignmentOperator())
                        return false;
                    if (n.parent.IsReferencer())
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Every variable in node must be absent from outerNonLocalVariables and must also pass
        /// IsVariableLocallyConstant for this block.
        /// </summary>
        public bool IsExpressionLocallyConstant(ExpressionTreeNode node, HashSet<string> outerNonLocalVariables)
        {
            return EnumVariableAccesses(node).All(n => !outerNonLocalVariables.Contains(n.GetVariableName()) 
                                                            && this.IsVariableLocallyConstant(n.GetVariableName()));
        }

        /// <summary>
        /// Yields every subtree node, across all expression instructions in the range, that Equals
        /// expr.
        /// </summary>
        public IEnumerable<ExpressionTreeNode> EnumExpressions(ExpressionTreeNode expr)
        {
            return Range.Expressions
                .SelectMany(node => node.Expr, (node, child) => new { node, child })
                .Where(a => a.child.Equals(expr))
                .Select(a => a.child);
        }

        public IEnumerable<ExpressionTreeNode> EnumExpressions()
        {
            return Range.Expressions
                .SelectMany(node => node.Expr);
        }

        /// <summary>
        /// SkipLocalFunctions leaves function bodies alone, SkipControlFlow also steps over control
        /// structures, and EraseOnly stops the nop cleanup that runs afterwards.
        /// </summary>
        [Flags]
        public enum EliminationPassFlags
        {
            None = 0,
            SkipLocalFunctions = 1,
            SkipControlFlow = 2,
            EraseOnly = 4,
        }

        /// <summary>
        /// Erases every instruction that the filter accepts. After Erase the iterator does not
        /// move, so the filter runs again on the same node and must return false for an erased
        /// node, or the loop never ends. When anything was erased and EraseOnly is not set, nops
        /// are removed, and recursively only when local functions were not skipped.
        /// </summary>
        public bool EliminationPass(Predicate<InstructionNode> filter, EliminationPassFlags flags = EliminationPassFlags.SkipLocalFunctions)
        {
            var range = this.Range;
            var changed = false;
            var it = range.First;
            while (it != range.End)
            {
                if(flags.HasFlag(EliminationPassFlags.SkipLocalFunctions) && this.Range.SkipLocalFunctions(ref it))
                    continue;

                if(flags.HasFlag(EliminationPassFlags.SkipControlFlow) && this.Range.SkipLocalFunctionsAndControlFlow(ref it))
                    continue;

                if (filter(it))
                {
                    it.Erase();
                    changed = true;
                }
                else it = it.Next;
            }

            // only eliminate nops _after_ variables are not referenced anymore, so that the removal 
            // of variable uses does not introduce NOPs with code-attribute expressions (e.g. from file scoping)
            if (changed && !flags.HasFlag(EliminationPassFlags.EraseOnly))
                this.EliminateNops(recursively: !flags.HasFlag(EliminationPassFlags.SkipLocalFunctions));

            return changed;
        }

        /// <summary>
        /// True for assignments whose target Equals their value, such as x = x.
        /// </summary>
        public static bool IsRedundantAssignment(ExpressionTreeNode arg)
        {
            return arg.symbol.IsAssignmentOperator() && arg.children[0].Equals(arg.children[1]);
        }

        /// <summary>
        /// Both helpers read children[0], so they expect an assignment node with at least one
        /// child.
        /// </summary>
        public static bool IsVariableAssignment(ExpressionTreeNode node)
        {
            return node.children[0].IsVariableRef() || node.children[0].IsVariableDecl();
        }

        public static bool IsMultiVariableAssignment(ExpressionTreeNode node)
        {
            return node.children[0].IsReferencer();
        }

        /// <summary>
        /// Only non-nop expression instructions reach the predicate, and it is given the root
        /// expression.
        /// </summary>
        public void EliminationPass(Predicate<ExpressionTreeNode> filter)
        {
            this.EliminationPass(ins =>
                !ins.IsNop() &&
                ins.Type == InstructionTypes.II_EXPRESSION &&
                filter(ins.Expr), EliminationPassFlags.SkipLocalFunctions);
        }

        /// <summary>
        /// Does nothing for an empty range. Each other stacked range that starts where the removed
        /// range starts is moved to range.End, and each one that ends where it ends is moved to the
        /// node before it. Only then are the nodes unlinked from the list.
        /// </summary>
        public void RemoveRange(InstructionRange range)
        {
            if (range.IsEmpty)
                return;

            foreach(var item in rangeStack)
            {
                if(!object.ReferenceEquals(item, range))
                {
                    if (item.First == range.First)
                        item.First = range.End;
                    if (item.Last == range.Last)
                        item.Last = range.First.Previous;
                }
                else
                {
                    range = (InstructionRange)range.Clone(); // removed range is an item of the stack, so don't destruct extremities!
                    item.First = item.Last = null;
                }
            }
            items.RemoveRange(range);
        }

        /// <summary>
        /// Removes the nodes like RemoveRange, but through InstructionList.FastRemoveRange: the
        /// first node is erased, so its incoming jumps and control flow are preserved.
        /// </summary>
        public void FastRemoveRange(InstructionRange range)
        {
            if (range.IsEmpty)
                return;

            // Keeps the stacked ranges valid exactly as RemoveRange does, before handing the nodes
            // to FastRemoveRange.
            foreach (var item in rangeStack)
            {
                if (object.ReferenceEquals(item, range))
                {
                    range = (InstructionRange)range.Clone();
                    item.First = item.Last = null;
                }
                else
                {
                    if (item.First == range.First)
                        item.First = range.End;
                    if (item.Last == range.Last)
                        item.Last = range.First.Previous;
                }
            }
            items.FastRemoveRange(range);
        }

        /// <summary>
        /// Splices the contents of a list (without its terminator) in front of 'before' and
        /// extends the active ranges over the inserted code. Returns the first inserted node.
        /// </summary>
        public InstructionNode InsertBefore(InstructionNode before, InstructionList list)
        {
            // As in InsertBlock, the node that came before before is saved, so ranges ending there
            // can be extended over the new nodes.
            var oldPrev = before.Previous;
            var first = items.InsertBefore(before, list);
            foreach (var range in rangeStack)
            {
                if (range.First == before)
                    range.First = first;
                if (range.Last == oldPrev)
                    range.Last = before.Previous;
            }
            return first;
        }

        /// <summary>
        /// Sends every jump in the list that targets node on to node.Next, moves the caller's node
        /// forward, shrinks any range whose First or Last was the deleted node, and then unlinks
        /// it. The Obsolete attribute makes each call compile with a warning.
        /// </summary>
        [Obsolete]
        internal void DeleteInstructionMoveNext(ref InstructionNode node)
        {
            // search for incoming jumps and redirect them
            foreach(var it in node.List)
            {
                if (it.RedirectJumps(node, node.Next))
                {
                }
            }

            var curr = node;
            node = node.Next;
            foreach (var range in rangeStack)
            {
                if (curr == range.First)
                    range.First = node;
                if (curr == range.Last)
                    range.Last = range.Last.Previous;
            }
            items.Remove(curr);
        }

        /// <summary>
        /// provider is only read by ApplyTransform when the transform's flags ask for an analysis
        /// that needs it.
        /// </summary>
        public bool OptimizeExpressions(ExpressionOptimizer opt, ReductionInfoCallback infoCallback = null, 
            ExpressionOptimizer.ReductionCallback reductionCallback = null, TruthValueSystem tvs = null, IContextProvider contextProvider = null)
        {
            return ApplyTransform(new OptimizeExpressions(opt, infoCallback, reductionCallback, tvs), contextProvider);
        }

        /// <summary>
        /// Yields every assignment operator node inside the expression instructions of the active
        /// range, including nested ones.
        /// </summary>
        public IEnumerable<ExpressionTreeNode> EnumAssignments()
        {
            return this.Range.Expressions
                .SelectMany(node => node.Expr, (node, child) => new { node, child })
                .Where(a => a.child.symbol.IsAssignmentOperator())
                .Select(a => a.child);
        }

        public IEnumerable<EnumByInstructionResult> EnumAssignmentsByInstruction()
        {
            return this.Range.Expressions
                .SelectMany(node => node.Expr, (node, child) => new { node, child })
                .Where(a => a.child.symbol.IsAssignmentOperator())
                .Select(a => new EnumByInstructionResult(a.child, a.node));
        }

        /// <summary>
        /// Compares without types. It matches assignments whose target equals expr, and
        /// multi-target assignments whose referencer has a child equal to expr.
        /// </summary>
        public IEnumerable<ExpressionTreeNode> EnumAssignmentsTo(ExpressionTreeNode expr)
        {
            var comparer = default(TypelessExpressionTreeNodeEqualityComparer);
            return this.Range.Expressions
                .SelectMany(node => node.Expr, (node, child) => new { node, child })
                .Where(a => a.child.symbol.IsAssignmentOperator() && (
                        comparer.Equals(a.child.children[0], expr) ||
                        a.child.children[0].IsReferencer() && a.child.children[0].children.Any(c => comparer.Equals(c, expr))))
                .Select(a => a.child);
        }

        public IEnumerable<EnumByInstructionResult> EnumAssignmentsToByInstruction(ExpressionTreeNode expr)
        {
            var comparer = default(TypelessExpressionTreeNodeEqualityComparer);
            return this.Range.Expressions
                .SelectMany(node => node.Expr, (node, child) => new { node, child })
                .Where(a => a.child.symbol.IsAssignmentOperator() && (
                        comparer.Equals(a.child.children[0], expr) ||
                        a.child.children[0].IsReferencer() && a.child.children[0].children.Any(c => comparer.Equals(c, expr))))
                .Select(a => new EnumByInstructionResult(a.child, a.node));
        }

        /// <summary>
        /// Matches any subtree that equals expr without comparing types, and any referencer with a
        /// child that does.
        /// </summary>
        public IEnumerable<EnumByInstructionResult> EnumExpressionOccurencesByInstruction(ExpressionTreeNode expr)
        {
            var comparer = default(TypelessExpressionTreeNodeEqualityComparer);
            return this.Range.Expressions
                .SelectMany(node => node.Expr, (node, child) => new { node, child })
                .Where(a => comparer.Equals(a.child, expr) || 
                            (a.child.IsReferencer() && a.child.children.Any(c => comparer.Equals(c, expr))))
                .Select(a => new EnumByInstructionResult(a.child, a.node));
        }

        /// <summary>
        /// A structure is yielded only at its first node, so each one appears once. With topOnly,
        /// only structures whose parent is the control structure of the range's first node are
        /// yielded.
        /// </summary>
        public IEnumerable<ControlStructure> EnumControlStructures(ControlStructureTypes mask, bool topOnly = false)
        {
            return Range.LocalStatements.Select(node => new { node, cs = node.ControlStructure })
                .Where(a => (a.cs.Type & mask) > 0 && a.cs.first == a.node && (!topOnly || a.cs.parent == this.Range.First.ControlStructure))
                .Select(a => a.cs);
        }

        /// <summary>
        /// Climbs from the first node's structure while the parent begins at that same node, so it
        /// returns the outermost structure that starts at Range.First.
        /// </summary>
        public ControlStructure GetControlStructure()
        {
            var cs = this.Range.First.ControlStructure;
            while (cs.parent != null && cs.parent.first == this.Range.First)
                cs = cs.parent;
            return cs;
        }

        /// <summary>
        /// The loop, if, switch, while and repeat enumerators use the same test: the statement's
        /// structure has the wanted type and begins at that statement.
        /// </summary>
        public IEnumerable<ForLoop> EnumForLoops()
        {
            return Range.LocalStatements
                .Select(node => new { node, fl = node.ControlStructure as ForLoop })
                .Where(a => a.fl != null && a.fl.first == a.node)
                .Select(a => a.fl);
        }

        public IEnumerable<If> EnumIfBlocks()
        {
            return Range.LocalStatements
                .Select(node => new { node, @if = node.ControlStructure as If })
                .Where(a => a.@if != null && a.@if.first == a.node)
                .Select(a => a.@if);
        }

        public IEnumerable<Switch> EnumSwitchBlocks()
        {
            return Range.LocalStatements
                .Select(node => new { node, @switch = node.ControlStructure as Switch })
                .Where(a => a.@switch != null && a.@switch.first == a.node)
                .Select(a => a.@switch);
        }

        public IEnumerable<WhileLoop> EnumWhileLoops()
        {
            return Range.LocalStatements
                .Select(node => new { node, whileLoop = node.ControlStructure as WhileLoop })
                .Where(a => a.whileLoop != null && a.whileLoop.first == a.node)
                .Select(a => a.whileLoop);
        }

        public IEnumerable<RepeatLoop> EnumRepeatLoops()
        {
            return Range.LocalStatements
                .Select(node => new { node, repeatLoop = node.ControlStructure as RepeatLoop })
                .Where(a => a.repeatLoop != null && a.repeatLoop.first == a.node)
                .Select(a => a.repeatLoop);
        }

        /// <summary>
        /// Walks the top level of the range. For each function it pushes the body, applies every
        /// "kernel" attribute that has a "target" parameter to the descriptor's platformTargets
        /// (the last one wins), pops the body and yields the function. The pop runs before the
        /// yield, so the caller's loop body sees the unchanged active range.
        /// </summary>
        public IEnumerable<InstructionNodes.Function> EnumLocalFunctions()
        {
            var it = this.Range.First;
            while(it != null && it != this.Range.End)
            {
                if(it.IsFunction())
                {
                    var funcNode = (InstructionNodes.Function)it;
                    try
                    {
                        this.PushRange(funcNode.Body);
                        var targetsAttr = this.EnumCodeAttributes().Where(a => a.name == "kernel" && a.@params.Has("target"));
                        foreach(var attr in targetsAttr)
                        {
                            // Clear default PlatformTargets when we encounter a code attribute!
                            funcNode.descriptor.platformTargets = Compiler.ParsePlatformTargets((string)attr.@params["target"]);
                        }
                    }
                    finally { this.PopRange(); }
                    yield return funcNode;
                    // Continues from the exit jump, so functions nested inside this one are never
                    // yielded.
                    it = funcNode.ExitJump;
                }
                else it = it.Next;
            }
        }

        public class ParentChildFunction
        {
            /// <summary>
            /// parent is null for a function at the top level of the range.
            /// </summary>
            public InstructionNodes.Function parent;
            public InstructionNodes.Function child;
        }

        /// <summary>
        /// Keeps a stack of open functions and pops the innermost one when its exit jump is
        /// reached. For f containing g, parentsFirst yields (null,f) and then (f,g); otherwise it
        /// yields (f,g) and then (null,f). A function whose exit jump lies outside the range is
        /// never yielded in the children-first order.
        /// </summary>
        public IEnumerable<ParentChildFunction> EnumLocalFunctionsRecursively(bool parentsFirst = true)
        {
            var functionStack = new Stack<ParentChildFunction>();
            for (var it = this.Range.First; it != null && it != this.Range.End; it = it.Next)
            {
                if (functionStack.Count > 0 && object.ReferenceEquals(it, functionStack.Peek().child.ExitJump))
                {
                    var fn = functionStack.Pop();
                    if (!parentsFirst)
                        yield return fn;
                }

                if (it.IsFunction())
                {
                    var fn = new ParentChildFunction
                    {
                        parent = functionStack.Count <= 0 ? null : functionStack.Peek().child,
                        child = (InstructionNodes.Function)it,
                    };

                    if (parentsFirst)
                        yield return fn;

                    functionStack.Push(fn);
                }
            }
        }

        /// <summary>
        /// Splits the range at barrier instructions. Each piece runs from just after the previous
        /// barrier, or from First, to the barrier, and the last piece ends at Range.Last. For [a,
        /// B, c, T] with barrier B, the pieces are (a, B) and (c, T).
        /// </summary>
        public IEnumerable<InstructionRange> EnumBlocksWithBarrier(Predicate<InstructionNode> isBarrier)
        {
            InstructionNode returnNode = null;
            foreach (var inst in Range)
            {
                if (inst == Range.Last)
                    continue;
                if (isBarrier(inst))
                {
                    yield return new InstructionRange(returnNode ?? Range.First, inst);
                    returnNode = inst.Next;
                }
            }
            yield return new InstructionRange(returnNode ?? Range.First, Range.Last);
        }

        internal static ControlStructure GetGridBarrierControlStructure(InstructionNode ins)
        {
            // For a sync marker, the enclosing structure is returned instead of the marker.
            if (ins.ControlStructure is SyncMarker)
                return ins.ControlStructure.parent;
            return ins.ControlStructure;
        }

        public IEnumerable<InstructionRange> EnumGridBlocks() => EnumBlocksWithBarrier(InstructionNodes.Keyword.IsGridBarrier);

        public IEnumerable<InstructionRange> EnumThreadBlocks() => EnumBlocksWithBarrier(InstructionNodes.Keyword.IsThreadBlockBarrier);

        /// <summary>
        /// FirstOrDefault stops at the match, so only the functions before it and the match itself
        /// get their platformTargets updated by EnumLocalFunctions.
        /// </summary>
        public InstructionNodes.Function GetLocalFunctionByName(string functionName)
        {
            return EnumLocalFunctions().FirstOrDefault(func => func.Name == functionName);
        }

        public IEnumerable<InstructionNodes.TypeDef> EnumLocalTypeDefs()
        {
            var it = this.Range.First;
            while(it != null && it != this.Range.End)
            {
                if(it.IsTypeDef())
                {
                    var typeDef = (InstructionNodes.TypeDef)it;
                    yield return typeDef;
                    // Type definitions that have an exit jump are skipped as a whole, just like
                    // functions.
                    it = !typeDef.HasExitJump ? it.Next : typeDef.ExitJump;
                }
                else it = it.Next;
            }
        }

        public bool PackIndices(IContextProvider provider)
        {
            return ApplyTransform(new PackIndices(), provider);
        }

        public bool UnpackIndices(IContextProvider provider)
        {
            return ApplyTransform(new UnpackIndices(), provider);
        }

        public bool OptimizeConstantVectorIndices(IContextProvider contextProvider)
        {
            return ApplyTransform(new OptimizeConstantVectorIndices(), contextProvider);
        }

        public static bool OptimizeConstantVectorIndices(ExpressionTreeNode expr, IContextProvider contextProvider)
        {
            return Transforms.OptimizeConstantVectorIndices.Process(expr, contextProvider);
        }

        public static bool ExpandFixedLengthVectorArithmetic(ExpressionTreeNode expr, IContextProvider contextProvider)
        {
            return Transforms.ExpandFixedLengthVectorArithmetic.ProcessExpression(expr, contextProvider);
        }

        /// <summary>
        /// No provider is passed, so this only works while the transform's flags do not ask for an
        /// analysis that reads the provider.
        /// </summary>
        public bool PrecalculateConstants()
        {
            var transform = new SimpleAlgebraicSimplification(flattenExpr: false);
            return this.ApplyTransform(transform, provider: null);
        }

        public static bool PrecalculateConstants(ExpressionTreeNode node)
        {
            return SimpleAlgebraicSimplification.Process(node, flattenExpression: false);
        }

        public bool ExpandVectorArithmetic(IContextProvider provider)
        {
            return this.ApplyTransform(new ExpandFixedLengthVectorArithmetic(), provider);
        }

        public bool ExpandSliceIndices(IContextProvider provider)
        {
            return this.ApplyTransform(new ExpandFixedSizedMatrixSliceIndices(), provider);
        }

        public bool EliminateTrueAssertions(IContextProvider provider)
        {
            return this.ApplyTransform(new EliminateTrueAssertions(), provider);
        }

        /// <summary>
        /// The two options are set on the transform before it is applied.
        /// </summary>
        public bool AtomizeScalarOperations(bool variables = true, bool arrayIndexers = false)
        {
            var transform = new AtomizingScalarOperations();
            transform.variables = variables;
            transform.arrayIndexers = arrayIndexers;
            return this.ApplyTransform(transform, provider: null);
        }

        public bool SimplifyBranchConditions(TruthValueSystem priorKnowledge)
        {
            return this.ApplyTransform(new SimplifyBranchConditions(priorKnowledge), provider: null);
        }

        public bool EliminateDeadBranches(ShowWarningDelegate showWarning = null)
        {
            return this.ApplyTransform(new EliminateDeadBranches(showWarning), provider: null);
        }

        /// <summary>
        /// The trailing comments note that these transforms perform type inference.
        /// </summary>
        public bool EliminateUnreferencedClosureVars(InstructionNodes.Function function, IContextProvider contextProvider)
        {
            return this.ApplyTransform(new EliminateUnreferencedClosureVars(function), contextProvider); // NB: Performs type inference
        }

        public bool EliminateUnusedLocalFunctions(IContextProvider contextProvider)
        {
            return ApplyTransform(new EliminateUnusedLocalFunctions(), contextProvider); // might perform type inference!
        }

        /// <summary>
        /// Runs in two passes. The first sends each jump that targets a nop on to the next non-nop;
        /// for example, a jump to N1 in [N1, N2, S], where N1 and N2 are nops, now goes to S. The
        /// second pass removes every nop through RemoveRange, so the stacked ranges stay valid.
        /// Unless recursively is set, both passes step over local function bodies.
        /// </summary>
        public bool EliminateNops(bool recursively = false)
        {
            var result = false;
            var it = this.Range.First;
            while(it != this.Range.End)
            {
                if (!it.IsNop())
                {
                    foreach (var jt in it.JumpTargets)
                    {
                        var redirectTarget = jt;
                        for (; redirectTarget.IsNop(); redirectTarget = redirectTarget.Next);
                        it.RedirectJumps(jt, redirectTarget);
                        // result is set for every jump target that a non-nop has, whether or not
                        // the target actually moved.
                        result = true;
                    }
                    if (!recursively && Range.SkipLocalFunctions(ref it))
                        continue;
                }
                it = it.Next;
            }

            it = this.Range.First;
            while(it != this.Range.End && it != null)
            {
                // next is taken before the removal, because the current node leaves the list.
                var next = it.Next;
                if (it.IsNop())
                {
                    this.RemoveRange(InstructionRange.Single(it));
                    result = true;
                }

                if (!recursively && next != null && !next.IsNop() && next != this.Range.End)
                    Range.SkipLocalFunctions(ref next);
                it = next;
            }

            return result;
        }

        public static Quasar.Computations.FunctionDescriptor ModifyFunctionArgs(InstructionNodes.Function node, Func<ArgumentDecl, bool> filter = null, Func<ArgumentDecl, ArgumentDecl> map = null, params ArgumentDecl[] newArgs)
        {
            return ModifyFunctionArgs(node, filter, map, (IEnumerable<ArgumentDecl>)newArgs);
        }

        /// <summary>
        /// Rebuilds the input arguments: those that pass filter (all of them when filter is null),
        /// each run through map, which clones by default, followed by newArgs. The function type is
        /// then computed again and the node's expression rebuilt. Output arguments are not touched,
        /// and the same descriptor object is returned.
        /// </summary>
        public static Quasar.Computations.FunctionDescriptor ModifyFunctionArgs(InstructionNodes.Function node, Func<ArgumentDecl, bool> filter, Func<ArgumentDecl, ArgumentDecl> map, IEnumerable<ArgumentDecl> newArgs)
        {
            if(map == null)
            {
                map = arg => (ArgumentDecl)arg.Clone();
            }
            var args = new List<ArgumentDecl>();
            args.AddRange(filter == null ?
                /*      */node.descriptor.inArgs.Select(map) :
                /*      */node.descriptor.inArgs.Where(filter).Select(map));
            args.AddRange(newArgs);
            node.descriptor.inArgs = args.ToArray();
            node.descriptor.typeInfo = ExpressionCompiler.FunctionTypeInfoFromDescriptor(node.descriptor, true);
            node.UpdateExpression();
            return node.descriptor;
        }

        [Flags]
        public enum AddSpecialArgsFlags
        {
            None = 0,
            Pos = 1,
            BlkPos = 2,
            BlkDim = 4,
            BlkIdx = 8,
            BlkCnt = 16,
        }

        /// <summary>
        /// Adds the special arguments chosen by the flags, each with a vector type built from
        /// nDims. Any existing argument with one of those names is dropped first, so names never
        /// repeat. With Pos|BlkDim and inputs (x, pos), the result is (x, pos, blkdim), with the
        /// new pos at the end.
        /// </summary>
        public FunctionDescriptor AddSpecialArgsToKernelFunction(InstructionNodes.Function node, int nDims, AddSpecialArgsFlags flags = AddSpecialArgsFlags.Pos | AddSpecialArgsFlags.BlkPos | AddSpecialArgsFlags.BlkDim)
        {
            var newArgs = new List<ArgumentDecl>();
            if ((flags & AddSpecialArgsFlags.Pos) > 0)
                newArgs.Add(new ArgumentDecl("pos", TypeUtils.VectorType(nDims, AccessModifiers.local, true)));
            if ((flags & AddSpecialArgsFlags.BlkPos) > 0)
                newArgs.Add(new ArgumentDecl("blkpos", TypeUtils.VectorType(nDims, AccessModifiers.local, true)));
            if ((flags & AddSpecialArgsFlags.BlkDim) > 0)
                newArgs.Add(new ArgumentDecl("blkdim", TypeUtils.VectorType(nDims, AccessModifiers.local, true)));
            if ((flags & AddSpecialArgsFlags.BlkIdx) > 0)
                newArgs.Add(new ArgumentDecl("blkidx", TypeUtils.VectorType(nDims, AccessModifiers.local, true)));
            if ((flags & AddSpecialArgsFlags.BlkCnt) > 0)
                newArgs.Add(new ArgumentDecl("blkcnt", TypeUtils.VectorType(nDims, AccessModifiers.local, true)));
            return ModifyFunctionArgs(node, arg =>
                !((flags & AddSpecialArgsFlags.Pos) > 0 && arg.name == "pos") &&
                !((flags & AddSpecialArgsFlags.BlkPos) > 0 && arg.name == "blkpos") &&
                !((flags & AddSpecialArgsFlags.BlkDim) > 0 && arg.name == "blkdim") &&
                !((flags & AddSpecialArgsFlags.BlkIdx) > 0 && arg.name == "blkidx") &&
                !((flags & AddSpecialArgsFlags.BlkCnt) > 0 && arg.name == "blkcnt"), null, newArgs);
        }

        /// <summary>
        /// Returns the active range itself, so the result includes local function bodies and is
        /// read lazily.
        /// </summary>
        public IEnumerable<InstructionNode> EnumInstructions()
        {
            return Range;
        }

        public IEnumerable<InstructionNodes.Keyword> EnumKeywordInstructions(bool skipLocalFunctions = true)
        {
            return (skipLocalFunctions ? Range.LocalStatements : Range).Where(r => r.Type == InstructionTypes.II_KEYWORD)
                .OfType<InstructionNodes.Keyword>();
        }

        /// <summary>
        /// Parses each expression instruction that is a code attribute into a CodeAttribute.
        /// FilterCodeAttributes shows how to write a change back, through ToExpression.
        /// </summary>
        public IEnumerable<CodeAttribute> EnumCodeAttributes()
        {
            return this.Range.Expressions
                .Select(node => node.Expr)
                .Where(expr => expr.IsCodeAttribute())
                .Select(expr => new CodeAttribute(expr));
        }

        [DebuggerDisplay("{CodeAttribute}")]
        public class EnumCodeAttributeByInstructionResult
        {
            public readonly CodeAttribute CodeAttribute;
            public readonly InstructionNode Ins;
            public EnumCodeAttributeByInstructionResult(CodeAttribute codeAttribute, InstructionNode ins)
            { this.CodeAttribute = codeAttribute; Ins = ins; }
        }

        public IEnumerable<EnumCodeAttributeByInstructionResult> EnumCodeAttributesByInstruction()
        {
            return this.Range.Expressions
                .Where(node => node.Expr.IsCodeAttribute())
                .Select(node => new { node, codeAttribute = new CodeAttribute(node.Expr) })
                .Select(a => new EnumCodeAttributeByInstructionResult(a.codeAttribute, a.node));
        }

        /// <summary>
        /// Delete erases the attribute instruction and Update replaces its expression with the
        /// attribute's new form. Any other action keeps it unchanged. With eraseOnly, the nops left
        /// behind are not cleaned up.
        /// </summary>
        public void FilterCodeAttributes(Func<CodeAttribute, CodeAttributeAction> filter, bool eraseOnly = false)
        {
            this.EliminationPass(node =>
            {
                if(node.Type != InstructionTypes.II_EXPRESSION || !node.Expr.IsCodeAttribute())
                    return false;

                var codeAttribute = new CodeAttribute(node.Expr);
                var removed = false;
                switch (filter(codeAttribute))
                {
                case CodeAttributeAction.Delete:
                    removed = true;
                    break;
                case CodeAttributeAction.Update:
                    node.Expr = codeAttribute.ToExpression();
                    break;

                }
                return removed;
            }, EliminationPassFlags.SkipLocalFunctions | (eraseOnly ? EliminationPassFlags.EraseOnly : EliminationPassFlags.None));
        }

        #region Create's

        /// <summary>
        /// Each Make method builds a control structure, appends the given ranges to it and wraps
        /// the structure's range through the range constructor, so the new block shares the
        /// structure's list.
        /// </summary>
        public static CodeBlock MakeIf(ExpressionTreeNode condition, CodeBlock ifAction, CodeBlock elseAction)
        {
            var cs = new If(condition, new LineNumberRange());
            cs.Append(ifAction.Range);
            if (elseAction != null)
            {
                cs.AppendElse(new LineNumberRange());
                cs.Append(elseAction.Range);
            }
            return new CodeBlock(cs.Range);
        }

        public static CodeBlock MakeWhile(ExpressionTreeNode condition, CodeBlock body)
        {
            var cs = new WhileLoop(condition, new LineNumberRange());
            cs.Append(body.Range);
            return new CodeBlock(cs.Range);
        }

        public static CodeBlock MakeRepeat(ExpressionTreeNode condition, CodeBlock body)
        {
            var cs = new RepeatLoop(condition, new LineNumberRange());
            cs.Append(body.Range);
            return new CodeBlock(cs.Range);
        }

        public static CodeBlock MakeFor(CodeBlock body, ExpressionTreeNode iterator, ExpressionTreeNode minValue, ExpressionTreeNode stepValue, ExpressionTreeNode maxValue, int seed, out ExpressionTreeNode auxVarName, bool assumePositiveStepValue = false)
        {
            var cs = new ForLoop(iterator, minValue, maxValue, stepValue, seed, new LineNumberRange(), assumePositiveStepValue);
            // A trailing terminator in the body is left out, so only the body's statements go into
            // the loop.
            cs.Append(!IsTerminator(body.Range.Last) ? body.Range : body.Range.WithoutLast);
            auxVarName = cs.auxVarName;
            return new CodeBlock(cs.Range);
        }

        public static CodeBlock MakeFor(CodeBlock body, ExpressionTreeNode iterator, ExpressionTreeNode minValue, ExpressionTreeNode stepValue, ExpressionTreeNode maxValue, int seed, bool assumePositiveStepValue = false)
        {
            ExpressionTreeNode auxVarName;
            return MakeFor(body, iterator, minValue, stepValue, maxValue, seed, out auxVarName, assumePositiveStepValue);
        }

        public static CodeBlock MakeSwitch(SwitchGroup cases)
        {
            var cs = new Switch(cases.Selector, new LineNumberRange());
            foreach (var c in cases)
            {
                var sym = c.Item1;
                // A case whose symbol is the variable "_" becomes the default case.
                if (sym.type == SymbolTypes.Variable && (string)sym.value == "_")
                    cs.AddDefaultCase(new LineNumberRange());
                else cs.AddCase(sym, new LineNumberRange());
                cs.Append(c.Item2.Range);
            }
            // Jumps from the switch's first node that have a null target are redirected to the end
            // of the switch range.
            cs.first.RedirectJumps(null, cs.Range.End);
            return new CodeBlock(cs.Range);
        }

        #endregion

        public bool UnrollLoop(ref ForLoop forLoop, int n, bool interleave, IContextProvider provider, ReportingDelegate report)
        {
            var transform = new LoopUnrolling(forLoop, n, interleave, report);
            var changed = ApplyTransform(transform, provider);
            // The caller's reference is replaced with the loop as the transform left it.
            forLoop = transform.forLoop;
            return changed;
        }

        public bool AutoVectorize(AutoVectorization.Modes autoVectorizeMode, AutoVectorization.Modes autoUnrollMode, IContextProvider provider,
            ReportingDelegate report = null)
        {
            return this.ApplyTransform(new AutoVectorization(autoVectorizeMode, autoUnrollMode, report), provider);
        }

        /// <summary>
        /// Runs auto-vectorization with vectorizing turned off and unrolling limited to
        /// DeclaredOnly mode.
        /// </summary>
        public bool UnrollLoops(IContextProvider provider)
        {
            return this.AutoVectorize(
                AutoVectorization.Modes.None,
                AutoVectorization.Modes.DeclaredOnly,
                provider
                );
        }

        /// <summary>
        /// Only a plain variable that is the first child of OP_ASSIGN counts here.
        /// </summary>
        public static bool IsVariableAssignment(ExpressionTreeNode parent, ExpressionTreeNode node)
        {
            return parent != null && node.symbol.type == SymbolTypes.Variable
                && parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN)
                && object.ReferenceEquals(node, parent.children[0]);
        }

        #region Constant-Propagation

        public bool ConstantValuePropagation(IContextProvider contextProvider)
        {
            return ApplyTransform(new SimpleConstantValuePropagation(), contextProvider);
        }

        #endregion

        #region ForLoop-Optimization

        public bool OptimizeForLoops(IContextProvider provider, bool aggressive = false, bool preserve_iterator = true)
        {
            return ApplyTransform(new OptimizeForLoops(aggressive, preserve_iterator), provider);
        }

        #endregion

        #region Slice-Optimization

        public bool EliminateRedundantSlicing()
        {
            return ApplyTransform(new EliminateRedundantSlicing(), provider: null);
        }

        #endregion

        #region Inlining

        public bool InlineFunctions(Func<string, CodeBlock> functionContentProvider, 
            TypeResolverDelegate typeResolver, TypeCache typeCache,
            bool dissolveInlineMacros, bool useVariablePostfix, IContextProvider contextProvider, List<string> inlinedFunctions = null, IEnumerable<EnumByInstructionResult> functionCallProvider = null)
        {
            return ApplyTransform(new FunctionInlining(functionContentProvider, typeResolver, typeCache,
                dissolveInlineMacros, useVariablePostfix, inlinedFunctions, functionCallProvider), contextProvider);
        }



        #endregion

        /// <summary>
        /// Maps every node of each for-loop body to a loop. Later writes overwrite earlier ones, so
        /// a node inside nested loops ends up mapped to the last visited loop that contains it.
        /// </summary>
        public void TagForLoops(
            Dictionary<InstructionNode, ForLoop> forLoopLookup, 
            out ForLoop[] forLoopTree
            )
        {
            forLoopTree = EnumForLoops().ToArray();

            ControlStructure.VisitorDelegate<ForLoop> tagForLoop = (fl) =>
            {
                foreach (var node in fl.Body.Range)
                    forLoopLookup[node] = fl;
                return false;
            };

            foreach (var loop in forLoopTree)
                loop.Visit(ControlStructure.VisitingStrategy.ParentFirst, tagForLoop);
        }

        public bool AdvancedLoopInvariantCodeMotion(IContextProvider provider)
        {
            return ApplyTransform(new AdvancedLoopInvariantCodeMotion(), provider);
        }

        #region Loop-Invariant Code Motion
        public bool LoopInvariantCodeMotion(IContextProvider provider)
        { 
            return ApplyTransform(new SimpleLoopInvariantCodeMotion(), provider);
        }
        #endregion

        public bool EliminateDeadCode(IContextProvider provider, EliminateDeadCode.Callback callback = null, bool assumeNoSideEffects = false)
        {
            return ApplyTransform(new EliminateDeadCode(callback, assumeNoSideEffects), provider);
        }

        public bool EliminateCommonSubexpressions(IContextProvider provider, int depthThreshold)
        {
            return this.ApplyTransform(new CommonSubexpressionElimination(depthThreshold), provider);
        }

        public bool AdvancedConstantValuePropagation(IContextProvider provider)
        {
            return ApplyTransform(new AdvancedConstantValuePropagation(), provider);
        }

        /// <summary>
        /// Runs the analyses the transform asks for in a fixed order: type inference, basic blocks,
        /// data flow, control flow, then control-data flow. After that it runs the transform and
        /// returns whether it changed the block.
        /// </summary>
        public bool ApplyTransform(ICodeBlockTransform transform, IContextProvider provider)
        {
            var flags = transform.Flags;
            if (flags.HasFlag(CodeBlockTransformFlags.RequiresTypeInference))
            {
                this.PerformTypeInference(provider.Compiler);
            }
            if (flags.HasFlag(CodeBlockTransformFlags.RequiresBasicBlocks))
            {
                this.ReassignBasicBlocks(provider.Compiler, false);
            }
            if (flags.HasFlag(CodeBlockTransformFlags.RequiresDataFlow))
            {
                DataFlowAnalyzer.Analyze(this, provider);
            }
            if (flags.HasFlag(CodeBlockTransformFlags.RequiresControlFlow))
            {
                ControlFlowAnalyzer.Analyze(this);
            }
            if (flags.HasFlag(CodeBlockTransformFlags.RequiresControlDataFlow))
            {
                DataFlowAnalyzer.AddToControlStructures(this);
            }
            return transform.Transform(this, provider);
        }

        /// <summary>
        /// Useful when we conduct a chain of transforms which are aware of the analyses 
        /// they invoke/have already invoked and only perform analyses if some previous 
        /// pass has likely invalidated data of a certain type.
        /// </summary>
        public bool ApplyTransform(ICodeBlockTransform transform, ITransformPipelineData _pipelineData)
        {
            var pipelineData = _pipelineData as TransformPipelineData;
            var provider = pipelineData.contextProvider;
            var transformType = transform.GetType();

            CodeBlockTransformAttribute attr;
            // The transform's attribute is looked up once per type and kept in a static cache. Its
            // type must carry a CodeBlockTransformAttribute, because the first lookup reads
            // element [0].
            if(!CodeBlock.codeBlockTransformAttributeCache.TryGetValue(transformType, out attr))
            {
                attr = (CodeBlockTransformAttribute)transform.GetType().GetCustomAttributes(typeof(CodeBlockTransformAttribute), true)[0];
                CodeBlock.codeBlockTransformAttributeCache[transformType] = attr;
            }

            var transformIdent = attr.id;
            if (pipelineData.logger != null)
                BeginLog(pipelineData.logger, attr.name);
            var flags = transform.Flags;
            // An analysis runs only if the transform needs it and a change has made it stale, and
            // it is then marked fresh. If pass A changes the code, the next pass that needs data
            // flow recomputes it; if A reports no change, the earlier result is reused.
            if (flags.HasFlag(CodeBlockTransformFlags.RequiresTypeInference) && pipelineData.updateTypeInference)
            {
                this.PerformTypeInference(provider.Compiler);
                pipelineData.updateTypeInference = false;
            }
            if (flags.HasFlag(CodeBlockTransformFlags.RequiresBasicBlocks) && pipelineData.updateBasicBlocks)
            {
                this.ReassignBasicBlocks(provider.Compiler, false);
                pipelineData.updateBasicBlocks = false;
            }
            if (flags.HasFlag(CodeBlockTransformFlags.RequiresDataFlow) && pipelineData.updateDataFlow)
            {
                DataFlowAnalyzer.Analyze(this, provider);
                pipelineData.updateDataFlow = false;
            }
            if (flags.HasFlag(CodeBlockTransformFlags.RequiresControlFlow) && pipelineData.updateControlFlow)
            {
                ControlFlowAnalyzer.Analyze(this);
                pipelineData.updateControlFlow = false;
            }
            if (flags.HasFlag(CodeBlockTransformFlags.RequiresControlDataFlow) && pipelineData.updateControlDataFlow)
            {
                DataFlowAnalyzer.AddToControlStructures(this);
                pipelineData.updateControlDataFlow = false;
            }

            var result = transform.Transform(this, provider);
            // Results are stored under the attribute's id. Running a transform with the same id
            // again overwrites the earlier result.
            if (transformIdent != null)
                pipelineData.results[transformIdent] = result;
            if (result)
            {
                pipelineData.Invalidate();
                pipelineData.success = true;
            }

            if (pipelineData.logger != null)
                EndLog(pipelineData.logger, result);
            return result;
        }

        private class TransformPipelineData : ITransformPipelineData
        {
            public ITransformLogger logger;
            public IContextProvider contextProvider;
            public bool success;
            /// <summary>
            /// All the update flags start as true, so the first transform that needs an analysis
            /// always computes it.
            /// </summary>
            public bool updateTypeInference = true;
            public bool updateBasicBlocks = true;
            public bool updateDataFlow = true;
            public bool updateControlFlow = true;
            public bool updateControlDataFlow = true;

            public Dictionary<string, bool> results = new Dictionary<string, bool>();

            public TransformPipelineData()
            {
            }

            /// <summary>
            /// Called after any change, so every analysis is rerun the next time it is needed.
            /// </summary>
            public void Invalidate()
            {
                updateTypeInference = true;
                updateBasicBlocks = true;
                updateDataFlow = true;
                updateControlFlow = true;
                updateControlDataFlow = true;
            }

            /// <summary>
            /// Becomes true once any transform in the pipeline reports a change, and stays true.
            /// </summary>
            public bool Success => success;

            public bool GetResult(string transformCode)
            {
                bool result;
                // Ids that never ran return false.
                return results.TryGetValue(transformCode, out result) ? result : false;
            }
        }

        public void BeginTransformPipeline(out ITransformPipelineData pipelineData, IContextProvider contextProvider, ITransformLogger logger = null)
        {
            pipelineData = new TransformPipelineData
            {
                logger = logger,
                contextProvider = contextProvider
            };
        }

        public void EndTransformPipeline(ITransformPipelineData pipelineData)
        {
        }

        private void BeginLog(ITransformLogger logger, string transformName)
        {
            // The pass is always logged with an empty string and the default platform targets.
            logger.BeginPass(transformName, string.Empty, PlatformTargets.Default);
        }

        private void EndLog(ITransformLogger logger, bool result)
        {
            // The whole list is pushed, so the logger sees the entire block rather than only the
            // active range.
            PushRange(items.All);
            logger.EndPass(result, this);
            PopRange();
        }


        private static Dictionary<Type, CodeBlockTransformAttribute> codeBlockTransformAttributeCache = new Dictionary<Type, CodeBlockTransformAttribute>();

        /// <summary>
        /// Prepares the analyses (basic blocks keep their truth-value state, and type inference is
        /// not run) and asks the transform whether it can be applied, without applying it.
        /// </summary>
        public bool TestTransform(ICodeBlockTransform transform, IContextProvider provider)
        {
            var flags = transform.Flags;
            if (flags.HasFlag(CodeBlockTransformFlags.RequiresBasicBlocks))
            {
                this.ReassignBasicBlocks(provider.Compiler, true);
            }

            if (flags.HasFlag(CodeBlockTransformFlags.RequiresDataFlow))
            {
                DataFlowAnalyzer.Analyze(this, provider);
            }
            if (flags.HasFlag(CodeBlockTransformFlags.RequiresControlFlow))
            {
                ControlFlowAnalyzer.Analyze(this);
            }
            if (flags.HasFlag(CodeBlockTransformFlags.RequiresControlDataFlow))
            {
                DataFlowAnalyzer.AddToControlStructures(this);
            }

            return transform.CanBeApplied(this, provider) == Validity.Valid;
        }

        #region DebugView

        public class DebugView
        {
            private readonly List<object> enumerable;
            public DebugView(CodeBlock block)
            {
                var reader = new StringReader(block.ToString());
                enumerable = new List<object>(
                    new object[] { block.items });
                while(true)
                {
                    var str = reader.ReadLine();
                    if (str == null)
                        break;
                    enumerable.Add(str);
                }
            }

            [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
            public object[] Items => enumerable.ToArray();
        }
        #endregion

        /// <summary>
        /// Looks at the whole list, not the active range, and is true only when the list holds
        /// exactly one node and that node is an expression.
        /// </summary>
        public bool IsSingleExpression { get { return items.Count == 1 && items.First.Type == InstructionTypes.II_EXPRESSION; } }
        public ExpressionTreeNode Expression { get { return !IsSingleExpression ? null : items.First.Expr; } }

        internal void SetLineNumber(LineNumberRange range)
        {
            // Every instruction in the active range gets the same LineNumberRange object.
            foreach (var ins in this.Range)
                ins.LineNumber = range;
        }


        /// <summary>
        /// Clones the list without analyses and then rebuilds the range stack on the copy. Old
        /// endpoints are matched to new nodes by walking both lists side by side, so the clone must
        /// keep the same node order. Endpoints that are not in the list stay null.
        /// </summary>
        public object Clone()
        {
            var newBlock = new CodeBlock((InstructionList) items.Clone(), extractBasicBlocks: false, analyzeControlFlow: false);

            // update the range markers
            var offsetIdx = new Dictionary<InstructionNode, int>();
            var tailIdx = new Dictionary<InstructionNode, int>();
            // A stack is enumerated from the top, so the top range gets the highest index. With
            // stack [R2 on top, R1], R2 gets 1 and R1 gets 0. new Stack pushes R1' and then R2',
            // so R2' is on top again.
            var k = rangeStack.Count - 1;
            foreach (var range in rangeStack)
            {
                offsetIdx[range.First] = k; // NB: Might override existing assignments in theory, 
                tailIdx[range.Last] = k;    // but actually shouldn't as range First/Last stack must be orthogonal.
                --k;
            }

            var newRanges = new InstructionRange[rangeStack.Count];
            for (int i = 0; i < newRanges.Length; ++i)
                newRanges[i] = new InstructionRange(null, null);


            var newNode = newBlock.First;
            foreach(var oldNode in items)
            {
                if (offsetIdx.TryGetValue(oldNode, out k))
                    newRanges[k].First = newNode;
                if (tailIdx.TryGetValue(oldNode, out k))
                    newRanges[k].Last = newNode;
                newNode = newNode.Next;
            }

            newBlock.rangeStack = new Stack<InstructionRange>(newRanges);
            // Control-flow analysis runs only now, after the copied ranges exist.
            ControlFlowAnalyzer.Analyze(newBlock);

            return newBlock;
        }

        public void AddTerminator()
        {
            items.AddTerminator((LineNumberRange)0);
        }

        /// <summary>
        /// Falls back to a full reassignment when any node has no basic block. Otherwise the first
        /// loop sets each block's Last to its final node, and the second sets First to its first
        /// node. For n1 and n2 in B and n3 in C, this gives B=(n1,n2) and C=(n3,n3).
        /// </summary>
        public void UpdateBasicBlockRanges()
        {
            var range = Range;
            if(range.Any(bb => bb.BasicBlock == null))
            {
                this.ReassignBasicBlocks(null, true);
            }
            else
            {
                foreach (var node in Range)
                {
                    node.BasicBlock.First = null;
                    node.BasicBlock.Last = node;
                }

                foreach (var node in Range)
                {
                    if (node.BasicBlock.First == null)
                        node.BasicBlock.First = node;
                }
            }
        }

        public void UpdateControlFlow()
        {
            ControlFlowAnalyzer.Analyze(this);
        }

        /// <summary>
        /// Uses the shared compiler when none is given. The basic block of the node before the
        /// range is passed in, or null when the range starts the list.
        /// </summary>
        public void ReassignBasicBlocks(Compiler compiler = null, bool preserveTVS = false)
        {
            InstructionList.AssignBasicBlocks(compiler ?? GetCompiler(), Range,
                Range.First.Previous != null ? Range.First.Previous.BasicBlock : null, preserveTVS);
        }

        /// <summary>
        /// If the range starts with a function, inference runs over that function's content in a
        /// context built from its descriptor; otherwise a plain context over the range is used. A
        /// callback that returns false for every message is pushed for the duration. Both the
        /// callback and the context are removed in finally, and the popped context is returned.
        /// </summary>
        public Compiler.Context PerformTypeInference(Compiler compiler = null)
        {
            compiler = compiler ?? GetCompiler();
            var function = Range.First as InstructionNodes.Function;
            Compiler.OnShowInformationCallback onInformation = (msg, isTopHandler) => false;
            Compiler.Context retVal;
            try
            {
                compiler.Contexts.Push(function == null ? new Compiler.Context(compiler) :
                    new Compiler.Context(compiler, function.descriptor));

                compiler.PushInformationCallback(onInformation);

                compiler.TypeInferenceForBlock(function?.Content ?? this.Range, followBranches: false);
            }
            finally
            {
                compiler.PopInformationCallback();
                retVal = compiler.Contexts.Pop(true);
            }
            return retVal;
        }

        /// <summary>
        /// Builds a full compiler for this call alone and disposes of it at the end of the using
        /// block. The compiler receives this block's list and the active range's bounds. If the
        /// block starts with a function, its closure variables are declared through
        /// HandleClosureArgs. The range is then compiled in phase two under a "$global$" kernel
        /// descriptor with no arguments, and one context is popped in finally.
        /// </summary>
        public void PerformFunctionTransforms(IEnumerable<Quasar.Compiler.FunctionTransforms.FunctionTransformBase> functionTransforms, TextWriter stdOut = null)
        {
            var args = new CompilerSettings
            {
                typeEnvironment = new TypeEnvironment(),
                OutputOptimizedFile = false,
            };

            using (var compiler = new Compiler(args, stdOut ?? System.Console.Out))
            {
                compiler.FunctionTransforms = new List<Quasar.Compiler.FunctionTransforms.FunctionTransformBase>(functionTransforms);
                compiler.Instructions = items;
                compiler.LocalContext.First = this.Range.First;
                compiler.LocalContext.Last = this.Range.Last;
                compiler.SynchronizeContext(Enumerable.Empty<KeyValuePair<string, QTypeInfo>>());
                compiler.InitializePhaseTwo();
                if (First is InstructionNodes.Function)
                {
                    HandleClosureArgs(compiler, First as InstructionNodes.Function);
                }

                try
                {
                    compiler.LocalContext.fd = new FunctionDescriptor()
                    {
                        name = "$global$",
                        functionType = FunctionTypes.KernelFunction,
                        outArgs = new ArgumentDecl[0],
                        inArgs = new ArgumentDecl[0],
                    };
                    compiler.PhaseII_CompileRange(this.Range);
                }
                finally
                {
                    compiler.Contexts.Pop(true);
                }
            }
            
        }

        /// <summary>
        /// Pushes a context that spans the function's content and declares each captured closure
        /// variable with its type, the function as owner and no flags.
        /// </summary>
        private static void HandleClosureArgs(Compiler compiler, InstructionNodes.Function function)
        {
            var context = new Compiler.Context(compiler, new FunctionDescriptor())
            {
                First = function.Content.First,
                Last = function.Content.Last,
            };

            if (function != null)
            {
                foreach (var capturedVar in function.descriptor.closureVars.fields.Values)
                {
                    context.Add(capturedVar.name, capturedVar.type, function,
                        Compiler.VariableInfo.Flags.None);
                }
            }
            compiler.Contexts.Push(context);
        }

        public void SetAutoGenerated()
        {
            // Marks the whole list, not only the active range.
            this.items.SetAutoGenerated();
        }

        [Conditional("DEBUG")]
        public void Verify()
        {
            foreach(var range in rangeStack)
            {
                if (!range.IsEmpty)
                {
                }
            }
        }

        /// <summary>
        /// Returns the shared compiler, creating it on first access.
        /// </summary>
        public static Compiler Compiler => GetCompiler();

        /// <summary>
        /// Returns the block's own list, not a copy, whatever range is active.
        /// </summary>
        public static explicit operator InstructionList(CodeBlock block)
        {
            return block.items;
        }

        /// <summary>
        /// Signature for warning callbacks, such as the one EliminateDeadBranches hands to its
        /// transform.
        /// </summary>
        public delegate void ShowWarningDelegate(LineNumberRange linenumber,
            bool printToConsole, string warning, params object[] args);
    }
}
