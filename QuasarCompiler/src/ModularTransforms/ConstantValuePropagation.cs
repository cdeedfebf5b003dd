/*
 * Runs several passes over the schematic's components and returns true if any pass changed
 * something. The first pass folds input-free constant expression components into the expression
 * components they feed. It deletes a constant's component once every one of its output wires has
 * been substituted. Next, common subexpression elimination merges side-effect-free expression
 * components that have equal expressions and the same input sources. A further pass bypasses
 * components that only forward variables. Last, each dimensions-function component registers
 * patterns with an ExpressionOptimizer, so that later components computing the same size are
 * rewritten to reference a shared "_const" variable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.Expressions;
using Quasar.Utils;
using System.ComponentModel;
using Quasar.Compiler.CodeFactory;

namespace Quasar.Compiler.ModularTransforms
{
    [ModularTransformAttribute("Constant value propagation")]
    [Description("Propagates constants in order to allow subsequent optimizations to be more easily applied.")]
    public class ConstantValuePropagation:ModularTransformBase
    {
        /// <summary>
        /// Holds the expression component currently being visited. The optimizer callbacks read it
        /// when a match fires, so it must be set before each opt.Process call.
        /// </summary>
        private class State
        {
            public Components.Expression curExprComp;
        }

        public ConstantValuePropagation()
        {
                 
        }

        public override bool Process(ModularTransformData mtd)
        {
            bool success = false;

            ExpressionOptimizer opt = new ExpressionOptimizer();
            State state=new State();

            foreach (var node in mtd.schematics.components.GetNodeEnumerator(true))
            {
                var comp = node.Value as Components.Expression;
                if (comp == null)
                    continue;
                state.curExprComp = comp;

                // Only a component with no inputs qualifies, and its expression must be a constant
                // scalar or a vector whose elements are all constant scalars.
                if (IsConstantValueExpr(comp.expr) && comp.inputWires.Count==0)
                {
                    int propagatedWireCount = 0;
                    int outputWireCount = comp.outputWires.Count;
                    // Iterates over a copy of the wire list, since wires are disconnected inside
                    // the loop.
                    foreach (var wire in comp.outputWires.ToArray())
                    {
                        Components.Expression targetComp = wire.end.component as Components.Expression;
                        if (targetComp != null)
                        {
                            var substitutions = new Dictionary<string, ExpressionTreeNode>();
                            // The key is the target bus name, which is the variable the target
                            // expression reads. Each target gets its own deep copy, so no two
                            // expressions share nodes.
                            substitutions.Add(wire.end.name, comp.expr.DeepCopy());
                            if(CodeBlock.SubstituteExpressions(substitutions, targetComp.expr, false, false))
                            {
                                // Only after a reported substitution are the wire and the
                                // now-unused target input bus removed; failed targets keep their
                                // wire.
                                mtd.schematics.Unconnect(wire);
                                targetComp.RemoveInputBus(wire.end);
                                propagatedWireCount++;
                                success = true;
                            }
                        }
                    }

                    // Example: with 3 output wires, where 2 go to expression components that
                    // substituted and 1 does not, the count is 2 against 3, so the constant stays.
                    // A constant with no output wires matches 0 == 0 and is removed.
                    if (propagatedWireCount == outputWireCount)
                    {
                        mtd.schematics.components.Remove(node);
                    }
                }

            }

            {
                //common subexpression elimination
                Dictionary<ExpressionTreeNode, Components.Expression> exprVisitedCompMap = new Dictionary<ExpressionTreeNode,Components.Expression>(new CodeFactory.TypelessExpressionTreeNodeEqualityComparer());
                // The map uses a typeless comparer, so expressions that differ only in type
                // information count as equal. It maps each expression to the first component kept
                // for it.
                foreach (var node in mtd.schematics.components.GetNodeEnumerator(true))
                {
                    var comp = node.Value as Components.Expression;
                    if (comp == null)
                        continue;
                    state.curExprComp = comp;

                    // Skips a component if any wire it drives ends at a bus that some output bus
                    // of the receiving component declares as its Dependency.
                    if(comp.outputWires.Any(DependentComponentsHasSideEffects))
                        continue;

                    // Only expressions proven free of side effects, with the result Unsatisfiable,
                    // are merge candidates.
                    if (FunctionInlining.HasSideEffects(mtd.contextProvider, comp.expr) != Logic.Validity.Unsatisfiable)
                        continue;

                    // Renames each input bus to the name of the bus feeding it, so two
                    // dimensions-function components reading the same source get the same variable
                    // names and compare equal. This requires every input bus to have an inputWire.
                    if(comp.expr.IsDimensionsFunction())
                    {
                        comp.RenameBuses(
                            delegate(BusInstance bus)
                            {
                                return bus.IsInputBus ? bus.inputWire.start.name : bus.name;
                            }, 
                            new Dictionary<string, ExpressionTreeNode>()
                            );
                    }

                    Components.Expression visitedComp;
                    // A merge needs equal expressions and needs each input bus of this component
                    // to match a same-named bus of the kept one that is fed from the same source
                    // bus.
                    if (exprVisitedCompMap.TryGetValue(comp.expr, out visitedComp) && HasIdenticalInputs(node.Value, visitedComp))
                    {
                        // Every consumer of the duplicate is rewired to the kept component's first
                        // output bus.
                        foreach (Wire wire in comp.outputWires.ToArray())
                        {
                            mtd.schematics.Unconnect(wire);
                            mtd.schematics.Connect(visitedComp.outputBuses[0], wire.end);
                        }

                        mtd.schematics.Unconnect(comp.inputWires.ToArray());
                        mtd.schematics.components.Remove(node);

                        // The surviving component is flagged GenerateAssignment now that it also
                        // serves the removed component's consumers.
                        visitedComp.flags |= ComponentFlags.GenerateAssignment;

                        success = true;           
                    }
                    else
                    {
                        // The indexer assignment means an equal expression with different inputs
                        // replaces the earlier component as the representative.
                        exprVisitedCompMap[comp.expr] = comp;
                    }
                }


                //remove variable access components
                foreach (var node in mtd.schematics.components.GetNodeEnumerator(true))
                {
                    var comp = node.Value as Components.Expression;
                    // A component that only reads a variable is bypassed: each consumer is
                    // connected straight to the source of its single input bus. Once it has no
                    // outputs left, its input wire is dropped and the component is removed.
                    if(comp != null && comp.expr.IsVariableRef())
                    {
                        foreach (var wire in node.Value.outputWires.ToArray())
                        {
                            mtd.schematics.Unconnect(wire);
                            mtd.schematics.Connect(comp.inputBuses[0].inputWire.start, wire.end);
                            success = true;
                        }
                        if (comp.outputWires.Count == 0)
                        {
                            mtd.schematics.Unconnect(comp.inputBuses[0].inputWire);
                            mtd.schematics.components.Remove(comp);
                        }
                    }
                    else if (comp != null && comp.expr.symbol.IsOperator(OperatorTypes.OP_INDEX)
                        && comp.expr.children[0].IsReferencer() && comp.expr.children[1].IsCellVectorExpr() 
                        && comp.expr.children[1].children.All(Expressions.ExpressionTreeNodeExt.IsVariableRef))
                    {
                        // This case handles an index over a referencer with a cell vector of plain
                        // variable references. Element i of children[0] names an output bus and
                        // element i of children[1] names an input bus. Example: for referencer
                        // elements a and b with vector elements x and y, the consumers of output a
                        // move to the source of input x, and the consumers of b move to the source
                        // of y.
                        for (int index = 0; index < comp.expr.children[0].children.Length; index++)
                        {
                            string inputname = comp.expr.children[0].children[index].GetVariableName();
                            string outputname = comp.expr.children[1].children[index].GetVariableName();
                            BusInstance inputBus = comp.GetInputBusByName(outputname);
                            BusInstance outputBus = comp.GetOutputBusByName(inputname);
                            foreach (var wire in outputBus.outputWires.ToArray())
                            {
                                mtd.schematics.Unconnect(wire);
                                mtd.schematics.Connect(inputBus.inputWire.start, wire.end);
                                success = true;
                            }
                        }
                        
                        // The component is removed only when every output has been redirected.
                        if (comp.outputWires.Count == 0)
                        {
                            mtd.schematics.Unconnect(comp.inputWires);
                            mtd.schematics.components.Remove(comp);
                        }
                    }
                }

                // A fresh optimizer collects only the dimensions-function patterns registered in
                // the loop below.
                opt = new ExpressionOptimizer();

                foreach (var node in mtd.schematics.components.GetNodeEnumerator(true))
                {
                    var comp = node.Value as Components.Expression;
                    if (comp == null)
                        continue;
                    state.curExprComp = comp;

                    // Matching expressions are replaced by a reference named after the component
                    // plus "_const", with the type of its output. The pattern copy's variable
                    // table is rebuilt from the component's input buses, so those names act as
                    // pattern variables.
                    if (comp.expr.IsDimensionsFunction())
                    {
                        var newNode = ExpressionTreeNodeUtils.MakeVariableRef(comp.name + "_const", comp.outputBuses[0].dataType);
                        var comp2 = comp;
                        var expr=comp.expr.DeepCopy();
                        expr.variables = new OrderedDictionary<string,Quasar.TypeSystem.QTypeInfo>();
                        foreach (var bus in comp.inputBuses)
                        {
                            expr.variables[bus.name] = bus.dataType;
                        }
                        // comp2 captures this component for the callback. When the input sources
                        // match, the node is replaced and wiring is adjusted. Whether or not the
                        // sources match, the node is marked Processed and success is set.
                        opt.Add(expr, ExpressionTreeNode.Flags.None, delegate(MatchResult result)
                        {
                            if (CompareInputBuses(result, comp2.inputBuses, state.curExprComp.inputBuses))
                            {
                                result.node.CopyFrom(newNode);
                                comp2.flags |= ComponentFlags.GenerateAssignment;
                                RemoveUnusedWiresAndConnectToExprRef(mtd, state, newNode, comp2);
                            }
                            result.node.flags |= ExpressionTreeNode.Flags.Processed;
                            success = true;
                            return true;
                        });

                        // With exactly one argument, a second pattern size(arg, $index) is added.
                        // A match becomes an index into the "_const" variable using the expression
                        // bound to $index.
                        if (comp.expr.children.Length == 1)
                        {
                            var expr2 = new PostFixExpressionBuilder();
                            expr2.val(comp.expr.children[0]);
                            expr2.variableRef("$index", Quasar.TypeSystem.QTypeInfo.Int);
                            expr2.function("size", 2, Quasar.TypeSystem.QTypeInfo.Int);
                            expr = (ExpressionTreeNode)expr2;
                            expr.variables = new OrderedDictionary<string, Quasar.TypeSystem.QTypeInfo>();
                            expr.variables["$index"] = Quasar.TypeSystem.QTypeInfo.Int;
                            foreach (var bus in comp.inputBuses)
                            {
                                expr.variables[bus.name] = bus.dataType;
                            }
                            opt.Add(expr, ExpressionTreeNode.Flags.None, delegate(MatchResult result)
                            {
                                if (CompareInputBuses(result, comp2.inputBuses, state.curExprComp.inputBuses))
                                {
                                    result.node.CopyFrom(ExpressionTreeNodeUtils.MakeArrayIndExpr(newNode, Quasar.TypeSystem.QTypeInfo.Int, result.assignments["$index"]));
                                    comp2.flags |= ComponentFlags.GenerateAssignment;
                                    RemoveUnusedWiresAndConnectToExprRef(mtd, state, newNode, comp2);
                                }
                                result.node.flags |= ExpressionTreeNode.Flags.Processed;
                                success = true;
                                return true;
                            });
                        }
                    }
                    else
                    {
                        // Only non-dimensions components are scanned. Because patterns are added
                        // as the enumeration goes, only those from components visited earlier can
                        // match.
                        opt.Process(comp.expr);
                    }
                }
            }

            return success;
        }

        private bool IsConstantValueExpr(ExpressionTreeNode expr)
        {
            return expr.IsConstantScalar() || 
                   (expr.IsVectorExpr() && expr.children.All(ExpressionTreeNodeExt.IsConstantScalar));
        }

        /// <summary>
        /// True when the wire ends at a bus that some output bus of the receiving component has as
        /// its Dependency.
        /// </summary>
        private bool DependentComponentsHasSideEffects(Wire arg)
        {
            return arg.end.component.outputBuses.Any(delegate(BusInstance bus) { return bus.Dependency == arg.end; });
        }

        /// <summary>
        /// Every pattern variable must be bound to a plain variable reference. The pattern name
        /// must resolve to a bus on the reference component and the bound name to a bus on the
        /// current component, both fed from the same start bus. An empty assignment set yields
        /// true.
        /// </summary>
        static private bool CompareInputBuses(MatchResult result, List<BusInstance> refInputBuses, List<BusInstance> curInputBuses)
        {
            foreach (var pair in result.assignments)
            {
                if (!pair.Value.IsVariableRef())
                    return false;
                BusInstance refBus = refInputBuses.Find(delegate(BusInstance b) { return b.name == pair.Key; });
                BusInstance curBus = curInputBuses.Find(delegate(BusInstance b) { return b.name == pair.Value.GetVariableName(); });
                if (refBus == null || curBus==null || !object.ReferenceEquals(refBus.inputWire.start, curBus.inputWire.start))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// First drops input buses of the current component that its rewritten expression no longer
        /// reads. The index-- keeps the loop from skipping the bus that shifts into the removed
        /// slot. Then, if no wire yet comes from exprRef's first output, the bus named after the
        /// reference variable is reused or created and connected to it.
        /// </summary>
        static private void RemoveUnusedWiresAndConnectToExprRef(ModularTransformData mtd, State state, ExpressionTreeNode nodeRef, Components.Expression exprRef)
        {
            //remove unused input wires
            var usedvarset = new HashSet<string>(CodeBlock.EnumVariableAccesses(state.curExprComp.expr, null).Select(Expressions.ExpressionTreeNodeExt.GetVariableName));
            for (int index = 0; index < state.curExprComp.inputBuses.Count; index++)
            {
                var bus = state.curExprComp.inputBuses[index];
                if (!usedvarset.Contains(bus.name))
                {
                    mtd.schematics.Unconnect(state.curExprComp.GetInputBusWire(bus));
                    state.curExprComp.RemoveInputBus(bus);
                    index--;
                }
            }

            //connect expr node to new output wire
            if (!state.curExprComp.inputWires.Any(w => object.ReferenceEquals(w.start, exprRef.outputBuses[0])))
            {
                BusInstance targetBus = state.curExprComp.GetInputBusByName(nodeRef.GetVariableName())
                    ?? state.curExprComp.CreateInputBus(nodeRef.GetVariableName(), nodeRef.TypeInfo);
                mtd.schematics.Connect(exprRef.outputBuses[0], targetBus);
            }
        }

        /// <summary>
        /// The check is one-directional: each input bus of compA must have a same-named bus in
        /// compB with the same source, but extra buses on compB are not examined.
        /// </summary>
        static private bool HasIdenticalInputs(Component compA, Component compB)
        {
            foreach (var inputBusA in compA.inputBuses)
            {
                var inputBusB = compB.inputBuses.FirstOrDefault(bus => bus.name == inputBusA.name);
                if (inputBusB == null)
                    return false;
                if (!object.ReferenceEquals(compA.GetInputBusWire(inputBusA).start, compB.GetInputBusWire(inputBusB).start))
                    return false;
            }
            return true;
        }
    }
}
