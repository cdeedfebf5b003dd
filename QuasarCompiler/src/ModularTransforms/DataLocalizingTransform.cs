/*
 * For each kernel local function, finds matrix input arguments accessed in a single grid block
 * only at the element given by that block's position index, apart from assert calls. Those
 * arguments must also be read and not exposed as wired outputs. A first scan over the grid blocks
 * classifies every access of each candidate. A second scan rewrites the position-indexed accesses
 * of qualifying arguments into plain variable references and erases their assert instructions.
 * Finally, the arguments are dropped from the kernel descriptor, and the matching wires and buses
 * are removed from the ParallelSerialDo components that use the kernel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.CodeFactory;
using Quasar.Computations;
using Quasar.Compiler.Expressions;
using System.ComponentModel;
using Quasar.Utils;
using Quasar.TypeSystem;

namespace Quasar.Compiler.ModularTransforms
{
    [ModularTransformAttribute("Data localization")]
    [Description("Moves data stored in global memory locally (e.g., registers), reducing the memory latency.")]
    public class DataLocalizingTransform:ModularTransformBase
    {
        public DataLocalizingTransform()
        {
                    
        }

        public override bool Process(ModularTransformData mtd)
        {
            bool success = false;

            // Only local functions whose descriptor marks them as kernel functions are processed.
            foreach (Components.LocalFunction localFunction in mtd.schematics.components.OfType<Components.LocalFunction>().Where(
                comp => comp.function.descriptor.functionType == FunctionTypes.KernelFunction))
            {
                var code = new CodeBlock(localFunction.function.Body);
                int dims = Compiler.GetKernelFunctionDims(localFunction.function.descriptor);

                // isConstInRanges maps an argument name to the grid block where its valid accesses
                // lie, or to null once it is disqualified. A name that is absent has not been seen
                // yet. isRead collects names that appear on the right side of an assignment.
                var isConstInRanges = new Dictionary<string, InstructionRange>();
                var isRead = new HashSet<string>();

                var descriptor = localFunction.function.descriptor;

                HashSet<string> matrixArgNameSet = new HashSet<string>(descriptor.inArgs.Where(arg => arg.type.IsMatrixType()).Select(arg => arg.name));

                //remove dependent
                var dependentDoComponents = mtd.schematics.components.OfType<Components.ParallelSerialDo>().Where(comp => object.ReferenceEquals(comp.GetKernelFunction(), localFunction));
                // Arguments whose name matches an output bus with wires on any ParallelSerialDo
                // using this kernel are excluded. The lazy query is enumerated again when it is
                // used after the rewrite.
                foreach (var comp in dependentDoComponents)
                {
                    foreach (BusInstance outputBus in comp.outputBuses)
                    {
                        if (comp.GetOutputBusWires(outputBus).Any())
                            matrixArgNameSet.Remove(outputBus.name);
                    }
                }            

                foreach (var instRange in code.EnumGridBlocks())
                {
                    code.PushRange(instRange);
                    int tmp=dims;
                    // tmp is passed by ref, and the call may change it; the value it leaves is the
                    // index count used to recognise position-dependent accesses.
                    string posName = KernelFusionTransform.GetPositionVariableNameForGridBlock(code, ref tmp);

                    foreach (ExpressionTreeNode expr in code.EnumVariableAccesses(null, false))
                    {
                        if (expr.IsVariableRef() || expr.IsVariableDecl() || expr.IsArrayIndexer())
                        {
                            string name = expr.GetVariableName();
                            if (matrixArgNameSet.Contains(name))
                            {
                                if (IsPositionDependentArrayIndexer(expr, tmp, posName))
                                {
                                    InstructionRange curRange;
                                    bool isRangeValid = isConstInRanges.TryGetValue(name, out curRange);
                                    if (isRangeValid)
                                    {
                                        // A second grid block accessing the same argument, or an
                                        // earlier disqualification, sets the entry to null for
                                        // good.
                                        if (curRange==null || !object.ReferenceEquals(curRange, instRange))
                                        {
                                            isConstInRanges[name]=null;
                                            continue;
                                        }
                                    }
                                    // Records this block only when the access is the array operand
                                    // of an index operator and does not appear in that operator's
                                    // own index; otherwise a first sighting is marked null.
                                    if (expr.parent != null && expr.parent.symbol.IsOperator(OperatorTypes.OP_INDEX) && object.ReferenceEquals(expr.parent.children[0], expr)
                                        && !expr.parent.children[1].Contains(expr, new CodeFactory.TypelessExpressionTreeNodeEqualityComparer()))
                                    {
                                        isConstInRanges[name] = instRange;
                                    }
                                    else if(!isRangeValid)
                                    {
                                        isConstInRanges[name] = null;
                                    }
                                }
                                else if (expr.parent == null ||
                                    !IsAssertionExpression(expr))
                                {
                                    isConstInRanges[name] = null;
                                }

                                if (expr.IsInAssignmentRHS())
                                    isRead.Add(name);

                            }
                        }
                    }

                    code.PopRange();
                }

                //remove output only
                var isConstAndRead = new HashSet<string>(isConstInRanges.Where(delegate(KeyValuePair<string, InstructionRange> g) {return g.Value!=null && isRead.Contains(g.Key);}).Select(delegate(KeyValuePair<string, InstructionRange> g){return g.Key;}));

                // Only arguments that keep a block and are read qualify; write-only arguments are
                // dropped here.
                if (isConstAndRead.Count > 0)
                {
                    foreach (var instRange in code.EnumGridBlocks())
                    {
                        code.PushRange(instRange);
                        int tmp = dims;
                        string posName = KernelFusionTransform.GetPositionVariableNameForGridBlock(code, ref tmp);

                        foreach (var pair in code.EnumVariableAccessesByInstruction(null, false))
                        {
                            var expr = pair.Expr;
                            var instNode = pair.Ins;
                            if (expr.IsVariableRef() || expr.IsVariableDecl() || expr.IsArrayIndexer())
                            {
                                string name = expr.GetVariableName();
                                InstructionRange curRange;
                                // An access such as A indexed by each position component becomes a
                                // plain reference to A, typed by the context's local variable type
                                // for that name.
                                if (IsPositionDependentArrayIndexer(expr, tmp, posName) && isConstAndRead.Contains(name) && isConstInRanges.TryGetValue(name, out curRange) && curRange!=null)
                                {
                                    expr.CopyFrom(ExpressionTreeNodeUtils.MakeVariableRef(name, mtd.contextProvider.GetLocalVariableType(name)));                                    
                                    success = true;
                                }
                                // The whole instruction is erased when it is an assert on a
                                // qualifying argument.
                                if (IsAssertionExpression(expr) && isConstAndRead.Contains(name))
                                {
                                    instNode.Erase();
                                    success = true;
                                }
                            }
                        }

                        code.PopRange();
                    }

                    //change local function definition
                    descriptor.inArgs = descriptor.inArgs.Where(arg => !isConstAndRead.Contains(arg.name)).ToArray();
                    // Called after the argument list has been narrowed.
                    localFunction.function.UpdateExpression();                    

                    //change local component
                    foreach (var comp in dependentDoComponents)
                    {
                        // Removes every wire touching a dropped name at either end on this
                        // component, then filters the buses and renumbers the remaining ones.
                        // Example: buses at indices 0, 1 and 2 with index 1 removed become 0 and
                        // 1.
                        mtd.schematics.Unconnect(mtd.schematics.wires.Where(w => (object.ReferenceEquals(w.end.component, comp) && isConstAndRead.Contains(w.end.name)) || (object.ReferenceEquals(w.start.component, comp) && isConstAndRead.Contains(w.start.name))).ToArray());
                        comp.inputBuses = comp.inputBuses.Where(delegate(BusInstance b) { return !isConstAndRead.Contains(b.name); }).ToList();
                        comp.outputBuses = comp.outputBuses.Where(delegate(BusInstance b) { return !isConstAndRead.Contains(b.name); }).ToList();
                        comp.inputBuses.ForEach((b, index) => { b.index = index; });
                        comp.outputBuses.ForEach((b, index) => { b.index = index; });
                    }
                }
            }
            
            return success;
        }

        /// <summary>
        /// Tests the root of the whole expression tree, not the node itself, so any access nested
        /// anywhere in an assert call counts.
        /// </summary>
        static private bool IsAssertionExpression(ExpressionTreeNode node)
        {
            return node.Root.IsFunction("assert");
        }

        /// <summary>
        /// True when arg indexes with exactly dims indices and index i is posName indexed by the
        /// constant i alone. Example: with dims 2, the two indices must be posName at 0 and posName
        /// at 1.
        /// </summary>
        static private bool IsPositionDependentArrayIndexer(ExpressionTreeNode arg, int dims, string posName)
        {
            string arrayName;
            return arg.IsArrayIndexer() && arg.children.Length == dims && arg.children.Select((ExpressionTreeNode child, int index) => child.IsArrayIndexer(out arrayName) && arrayName == posName && child.children.Length == 1 && child.children[0].IsConstantScalarWithValue(index)).All(a => a);
        }
    }
}
