/*
 * Converts the body of a host function into a graph of components whose buses are joined by wires,
 * optimizes that graph, and then regenerates and recompiles the body from it. PostProcess reads
 * the code attributes that switch the transform on. It builds the graph through
 * CreateModularLayout, which calls CreateModularLayoutForBlock for the function body. That method
 * calls CreateComponentForExpression, CreateComponentForKeyword and
 * CreateModularLayoutForControlStructure for each instruction. ProcessExpression visits each
 * expression tree and uses a ContextStack, which maps each variable name to the bus that currently
 * carries its value, to wire reads and writes. Calls to local functions are then inlined through
 * InlineFunctions and ExpandComponent, and the Transforms are run in order before the body is
 * replaced.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Interactivity;
using Quasar.Compiler.Logic;
using Quasar.Compiler.ModularTransforms;
using static Quasar.Compiler.ModularTransforms.Components;
using Quasar.Computations;
using Quasar.TypeSystem;
using Component = Quasar.Compiler.ModularTransforms.Component;
using Expression = Quasar.Compiler.ModularTransforms.Components.Expression;
using CodeAttribute = Quasar.Compiler.CodeFactory.CodeAttribute;

namespace Quasar.Compiler.FunctionTransforms
{
    /// <summary>
    /// Keeps two pieces of state for the lifetime of the instance: the cache of schematics built
    /// per function and the stack that guards recursive inlining.
    /// </summary>
    [FunctionTransform("Modular optimization framework")]
    [Description("Performs several interprocedural optimization techniques by converting\n" +
                 "           the functions to a modular framework.")]
    public class ModularOptimizationFw : FunctionTransformBase
    {
        /// <summary>
        /// ApplyTransformationPipeline runs these in array order. Each transform visits every
        /// nested schematics before the next transform starts, so reordering the array changes what
        /// each pass sees.
        /// </summary>
        public readonly ModularTransformBase[] Transforms;

        /// <summary>
        /// The default pipeline. ConstantValuePropagation and KernelFusionTransform each appear
        /// twice, so the second instance of each runs on the graph as left by the transforms
        /// between the two positions.
        /// </summary>
        public ModularOptimizationFw()
            : this(new ModularTransformBase[] 
            {
                new ConstantValuePropagation(),
                new ModularClosureVariablePromotion(),
                new ModularAsyncScalarValues(),
                new StaticScheduler(),
                new ModularPropagateArraySize(),
                new ConstantValuePropagation(),
                new UninitAllocationTransform(),
                new OptimizeMemoryResources(),
                new ModularLoopInvariantCodeMotion(),
                new KernelFusionTransform(),
                new DataLocalizingTransform(),
                new OffloadLoops(),
                new KernelFusionTransform()
            })
            {
            }

        /// <summary>
        /// Maps each function to the schematics built for it. CreateModularLayout stores the entry
        /// before it builds anything, so a recursive inline finds the graph that is still under
        /// construction. A failed layout stores null, and InlineFunctions then skips that callee
        /// without trying to build it again.
        /// </summary>
        private readonly Dictionary<InstructionNodes.Function, Schematics> schematicsCache = new Dictionary<InstructionNodes.Function, Schematics>();

        /// <summary>
        /// Holds the schematics that InlineFunctions is currently expanding. A nested call for a
        /// schematics already on the stack returns at once, which ends recursion between mutually
        /// calling functions.
        /// </summary>
        private Stack<Schematics> expansionStack = new Stack<Schematics>();

        /// <summary>
        /// Stores the given array as is, so the caller controls both the order and any repetition
        /// of the transforms.
        /// </summary>
        public ModularOptimizationFw(params ModularTransformBase[] transforms)
        {
            Transforms = transforms;
        }

        /// <summary>
        /// The FunctionCall component stands in for a call until InlineFunctions replaces it with
        /// the callee's own schematics.
        /// </summary>
        private Component CreateComponentForFunction(InstructionNodes.Function function)
        {
            return new FunctionCall(function);
        }

        /// <summary>
        /// Builds the component for an expression statement, for a call argument or for the right
        /// side of an assignment. It wires the component's inputs and binds any assigned variable
        /// in the local context. When hasReturnValue is true, callers read outputBuses[0] of the
        /// result, so a value-producing component must end up with an output bus. The method
        /// returns null for code attributes other than kernel_fusion barriers and for function
        /// calls whose result is not used.
        /// </summary>
        private Component CreateComponentForExpression(ExpressionTreeNode expr, Schematics schematics, ContextStack contexts, Compiler compiler, LineNumberRange lineNumber, bool hasReturnValue, Dictionary<ExpressionTreeNode, Component> encounteredExpressions)
        {
            Component component = null;
            // Works on a copy because ConvertToRNF and the CopyFrom rewrites made during visiting
            // change the tree in place. Folding constants first lets two equal expressions compare
            // equal as keys of encounteredExpressions.
            expr = expr.DeepCopy();
            CodeBlock.PrecalculateConstants(expr);
            // Reuses an earlier component for an equal expression. Only components marked
            // ConstantExpression at the end of this method are stored as keys. The reused
            // component is flagged GenerateAssignment so that its value is kept in a variable
            // instead of being substituted at each use.
            if (encounteredExpressions.TryGetValue(expr, out component))
            {
                component.flags |= ComponentFlags.GenerateAssignment;
                return component;
            }


            // A variable is a weak dependency only if every one of its accesses in this expression
            // passes IsWeakDependency. A single ordinary read of the same variable makes it a
            // normal dependency. Reads of weak variables are later wired through
            // TraceBackWeakReference.
            var variableAccesses = CodeBlock.EnumVariableAccesses(expr)
                                   .Where(n => n.symbol.type == SymbolTypes.Variable);

            var groupedVariableAccesses = variableAccesses.GroupBy(n => n.GetVariableName(), n => n);
            var weakDependencies = new HashSet<string>(
                groupedVariableAccesses
                .Where((variableSet) =>
                    variableSet.All(IsWeakDependency))
                .Select((variableSet) =>
                    variableSet.Key));

            if (expr.IsCodeAttribute())
            {
                // Only a kernel_fusion attribute with a barrier parameter gets a component. Any
                // other code attribute leaves component null, so nothing is added to the
                // schematics.
                if (expr.IsCodeAttribute("kernel_fusion") && new CodeAttribute(expr).@params["barrier"] != null)
                {
                    component = new KernelFusionBarrier(lineNumber, expr);
                    component.name = schematics.GetUniqueComponentName("codeattr");

                    // Every child except the first is visited as a read of the barrier component,
                    // so the barrier depends on the current buses of those variables.
                    foreach (var child in expr.children.Skip(1))
                    {
                        ProcessExpression(schematics, contexts, compiler, lineNumber, child, component,
                                                weakDependencies, encounteredExpressions);
                    }
                    // Returning here skips the ConstantExpression check at the end of the method,
                    // so a barrier is not cached for reuse.
                    schematics.components.AddLast(component);
                    return component;
                }
            }
            else
            {
                string variableName = null;
                string functionName;
                FunctionDescriptor functionDescriptor;
                var rnfExpression = expr;
                Compiler.VariableInfo varInfo;
                string ignored;

                bool assignment = false;

                // Create expression for specifying exact behavior
                // Assignment expressions simply output the result of the right subtree
                if (expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN) &&
                    (expr.children[0].IsVariableRef(out variableName) || expr.children[0].IsVariableDecl(out variableName, out ignored)))
                {
                    // convert assignment expression into variable declaration in the expression
                    component = new Expression(lineNumber, expr.children[1]);
                    // The component is named after the target variable. For example, x = a + b
                    // gives a name built from "x_expr".
                    component.name = schematics.GetUniqueComponentName(variableName + "_expr");
                    component.flags |= ComponentFlags.GenerateAssignment;
                    // Only the right side is converted and visited. The left-side variable is
                    // represented by the output bus that is created once visiting is done.
                    rnfExpression = expr.children[1];
                    assignment = true;
                }
                // Create expressions that perform static scheduling of parallel_do's and serial_do's
                else if (expr.IsFunction(out functionName) &&
                    expr.children.Length > 0 &&
                    expr.children.Last().IsVariableRef(out variableName) &&
                    compiler.LocateVariable(variableName, out varInfo) &&
                    (functionDescriptor = varInfo.type.value as FunctionDescriptor) != null)
                {
                    // Any call whose last argument names a local variable of function type becomes
                    // a ParallelSerialDo. The ParallelDo type is chosen only for the name
                    // parallel_do, and every other name gives SerialDo.
                    component = new ParallelSerialDo(lineNumber, functionName == "parallel_do" ? ParallelSerialDo.Types.ParallelDo : ParallelSerialDo.Types.SerialDo, functionDescriptor, true);
                    component.name = schematics.GetUniqueComponentName(functionName);
                }
                // Function calls whose return value is not used get no component of their own
                else if (expr.IsFunction() && !hasReturnValue)
                {
                }
                else
                {
                    // Any other value-producing expression becomes a generic Expression component
                    // named from "expr".
                    component = new Expression(lineNumber, expr);
                    component.name = schematics.GetUniqueComponentName("expr");
                }

                // Visiting happens even when component is null. A statement-level call with side
                // effects then gets its own component inside ProcessExpression.
                rnfExpression.ConvertToRNF();
                // Parent-first order: a call that is handled as a whole returns false, so its
                // arguments are not visited again as reads of the enclosing component.
                rnfExpression.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, (node) =>
                    ProcessExpression(schematics, contexts, compiler, lineNumber, node, component,
                                      weakDependencies, encounteredExpressions));

                // component is null for unused call results and for handled calls, and then
                // nothing is appended.
                if (component != null)
                {
                    schematics.components.AddLast(component);
                }

                if (assignment)
                {
                    // After visiting, the right side may have collapsed to a single variable
                    // reference. This happens for y = x, and for y = f(a) once the call has been
                    // replaced by a port reference. The pass-through component is then dropped,
                    // and y is bound straight to the bus that fed its first input. That input
                    // exists because each plain variable read creates exactly one input bus.
                    if (((Expression)component).expr.IsVariableRef())
                    {
                        // variable copy
                        // Let's be hacky: Remove the created expression and rewire its input to the actual output of the component
                        schematics.components.RemoveLast();
                        var priorComponent = component.GetInputBusWire(component.inputBuses[0]).start.component;
                        // The source bus is read from the wire before Unconnect, because the wire
                        // is the only link from this component back to its producer.
                        contexts.Local.Add(variableName, component.GetInputBusWire(component.inputBuses[0]).start);
                        schematics.Unconnect(component.inputWires.ToArray());
                        // The producer now supplies a named variable, so it is flagged to emit an
                        // assignment instead of being substituted inline.
                        priorComponent.flags |= ComponentFlags.GenerateAssignment;
                        component = priorComponent;
                    }
                    else
                    {
                        // Later statements that read this variable resolve it to this new output
                        // bus through the local context.
                        contexts.Local.Add(variableName, component.CreateOutputBus(variableName, expr.TypeInfo, null, BusInstance.Flags.IsExprReturnValue));
                    }
                }
                else if (hasReturnValue)
                {
                    // ParallelSerialDo is left as it is, because ProcessExpression reads
                    // psDo.outputBuses[0] directly and does not use an added return-value bus.
                    if (!(component is ParallelSerialDo))
                    {
                        // The same collapse as for assignments, except that no variable is bound.
                        // The caller uses the prior component's outputBuses[0] as the value.
                        if ((component as Expression)?.expr.IsVariableRef() ?? false)
                        {
                            // don't create an intermediate component for the value
                            // -> replace expression with source of value
                            schematics.components.RemoveLast();
                            var priorComponent = component.GetInputBusWire(component.inputBuses[0]).start.component;
                            schematics.Unconnect(component.inputWires.ToArray());
                            component = priorComponent;
                        }
                        else
                        {
                            // The return-value bus name is formed from the component name, for
                            // example "expr_output" when the component is named "expr".
                            component.CreateOutputBus(String.Format("{0}_{1}", component.name, "output"), expr.TypeInfo, null, BusInstance.Flags.IsExprReturnValue);
                        }
                    }
                }
            }

            if (component != null)
            {
                // A component is treated as constant when all of its input producers are flagged
                // GenerateAssignment (this is true when there are no inputs) and none of its
                // outputs carry a Dependency. Element-wise writes set a Dependency, so components
                // that update a matrix in place are never cached.
                if (component.inputWires.All(wire => (wire.start.component.flags & ComponentFlags.GenerateAssignment) != 0))
                {
                    if (component.outputBuses.All(b => b.Dependency == null))
                    {
                        component.flags |= ComponentFlags.ConstantExpression;
                        encounteredExpressions[expr] = component;
                    }
                }
            }
            return component;
        }

        /// <summary>
        /// Returns Valid when the call surely has side effects, Unsatisfiable when it surely has
        /// none, and Satisfiable when this is unknown. The checks run in a fixed order. For
        /// example, a call whose arguments are all scalar returns Unsatisfiable before the delegate
        /// lookup runs, even if the callee is a function-valued variable.
        /// </summary>
        private Validity FunctionCallHasSideEffects(ExpressionTreeNode call, Compiler compiler)
        {
            if (call.Any(arg => arg.symbol.IsAssignmentOperator()))
                return Validity.Valid;
            else if (string.IsNullOrEmpty(call.GetFunctionName()))
                return Validity.Unsatisfiable; // unresolved function name (e.g. given as lambda term)
            else if (call.children.All(arg => arg.TypeInfo.IsScalar()))
                return Validity.Unsatisfiable; // scalar functions without side effects are not relevant for schematics (except the ones above)

            Compiler.VariableInfo varInfo;

            // A name that resolves to a local variable is a call through a function value, so its
            // effects cannot be decided at compile time.
            if (compiler.LocateVariable(call.GetFunctionName(), out varInfo))
            {
                return Validity.Satisfiable; // Invocation of a method via delegate -> we cannot know the sideeffects until runtime
            }

            if (compiler != null)
            {
                // Built-in functions are matched by name and by argument count. The HasSideEffects
                // flag then decides the answer.
                var foundMethod = compiler.LookupBuiltinFunction(call.GetFunctionName(), call.children.Length);
                if (foundMethod != null)
                {
                    if (foundMethod.type.HasFlag(BuiltInFunctionFlags.HasSideEffects))
                    {
                        return Validity.Valid;
                    }
                    else
                    {
                        return Validity.Unsatisfiable;
                    }
                }
            }

            return Validity.Satisfiable; // the statement might have sideffects, but we cannot know for sure
        }

        /// <summary>
        /// Builds a Keyword component for a keyword instruction. A keyword with no expression gets
        /// a bare component with no wires, and no unique name is assigned on that path.
        /// </summary>
        private Component CreateComponentForKeyword(InstructionNodes.Keyword keywordIns, Schematics schematics, ContextStack contexts, Compiler compiler, LineNumberRange lineNumber, Dictionary<ExpressionTreeNode, Component> encounteredExpressions)
        {
            if (keywordIns.Expr == null)
            {
                var empty = new Keyword(keywordIns);
                schematics.components.AddLast(empty);
                return empty;
            }

            // Works on a copy so that the rewrites made by ProcessExpression do not alter the
            // keyword instruction itself.
            var expr = keywordIns.Expr.DeepCopy();
            var variableAccesses = CodeBlock.EnumVariableAccesses(expr)
                                   .Where(n => n.symbol.type == SymbolTypes.Variable);

            var groupedVariableAccesses = variableAccesses.GroupBy(n => n.GetVariableName(), n => n);
            // The weak-dependency rule is the same one used for expression statements: a variable
            // counts only if every one of its accesses is weak.
            var weakDependencies = new HashSet<string>(
                groupedVariableAccesses
                .Where((variableSet) =>
                    variableSet.All(IsWeakDependency))
                .Select((variableSet) =>
                    variableSet.Key));

            Component keywordComponent = new Keyword(keywordIns);

            // Children-first order wires the innermost nodes before their parents. Any component
            // created while visiting is appended before the keyword component itself.
            expr.Visit(ExpressionTreeNode.VisitingStrategy.ChildrenFirst, node =>
                ProcessExpression(schematics, contexts, compiler, lineNumber, node, keywordComponent,
                                  weakDependencies, encounteredExpressions));

            keywordComponent.name = schematics.GetUniqueComponentName("keyword");
            schematics.components.AddLast(keywordComponent);

            return keywordComponent;
        }

        /// <summary>
        /// The visitor callback that wires one node into exprComponent. It may rewrite the node in
        /// place into a reference to a port name. It returns false when the node has been fully
        /// handled, so the visitor does not descend into its arguments again. Any
        /// NotSupportedException thrown here reaches the catch in CreateModularLayout, which
        /// abandons the whole layout.
        /// </summary>
        private bool ProcessExpression(Schematics schematics, ContextStack contexts, Compiler compiler, LineNumberRange lineNumber, ExpressionTreeNode node, Component exprComponent, HashSet<string> weakDependencies, Dictionary<ExpressionTreeNode, Component> encounteredExpressions)
        {
            // Expand calls to local functions
            if (node.symbol.type == SymbolTypes.Function)
            {
                // On a function node, GetVariableName yields the called name. That name is then
                // looked up as a local variable holding a function value.
                string functionName = node.GetVariableName();
                Compiler.VariableInfo varInfo;
                if (compiler.LocateVariable(functionName, out varInfo))
                {
                    FunctionDescriptor functionDescriptor;
                    if ((functionDescriptor = varInfo.type.value as FunctionDescriptor) != null)
                    {
                        // Inline called function
                        var fnComponent = CreateComponentForFunction((InstructionNodes.Function)functionDescriptor.GetDefiningInstruction());
                        fnComponent.name = schematics.GetUniqueComponentName(fnComponent.name);
                        // Input buses are matched to arguments by position, so a call with a
                        // different argument count cannot be wired.
                        if (functionDescriptor.inArgs.Length != node.children.Length)
                        {
                            throw new NotSupportedException();
                        }

                        // Construct connections for input parameters
                        for (int i = 0; i < node.children.Length; ++i)
                        {
                            var parameter = node.children[i];
                            BusInstance parameterBus;
                            var functionBus = fnComponent.inputBuses[i];

                            string varName;
                            // A variable argument is connected from its current bus. A variable
                            // not yet seen in the top context becomes a new FunctionParameter
                            // input of the enclosing schematics, indexed by NumInputArguments.
                            if (parameter.IsVariableRef(out varName))
                            {
                                if (contexts.FindBusForVariableInTopContext(varName, out parameterBus))
                                {
                                    // connect existing bus with input bus of function
                                    schematics.Connect(parameterBus, functionBus);
                                }
                                else
                                {
                                    // create an new input for the parent component
                                    var dependency = new InputArgument(lineNumber, new ArgumentDecl(varName, parameter.TypeInfo), schematics.NumInputArguments, ArgumentTypes.FunctionParameter);
                                    parameterBus = dependency.outputBuses[0];
                                    // Registering the new bus lets later reads of the same
                                    // variable reuse it instead of creating another input.
                                    contexts.Local.Add(varName, parameterBus);

                                    schematics.components.AddLast(dependency);
                                    schematics.Connect(parameterBus, functionBus);
                                }
                            }
                            else
                            {
                                // Create new expression with assignment flag for the function's input
                                var originatingComponent = CreateComponentForExpression(parameter, schematics, contexts, compiler, lineNumber, true, encounteredExpressions);
                                
                                originatingComponent.flags |= ComponentFlags.GenerateAssignment;
                                parameterBus = originatingComponent.outputBuses[0];
                                schematics.Connect(parameterBus, functionBus);

                                parameter.CopyFrom(ExpressionTreeNodeUtils.MakeVariableRef(functionBus.name, functionBus.dataType)); // remove the argument from the function call
                            }
                        }

                        // Create copies for output parameters that are given as variables
                        for (int i = 0; i < node.children.Length; ++i)
                        {
                            var parameter = node.children[i];
                            var functionBus = fnComponent.inputBuses[i];

                            if (parameter.symbol.type == SymbolTypes.Variable &&
                                !IsConstantType(functionBus.dataType))
                            {
                                contexts.Local.Add(parameter.GetVariableName(),
                                    fnComponent.CreateOutputBus(functionBus.name, functionBus.dataType, functionBus, BusInstance.Flags.None));
                                parameter.CopyFrom(ExpressionTreeNodeUtils.MakeVariableRef(functionBus.name, functionBus.dataType));
                            }
                        }

                        // The call component is appended after any argument components created
                        // above, which keeps the list in creation order.
                        schematics.components.AddLast(fnComponent);

                        // link the function's output with the expression
                        for (int i = 0; i < functionDescriptor.outArgs.Length && exprComponent != null; ++i)
                        {
                            string portName = String.Format("input{0}", exprComponent.inputBuses.Count);
                            // A single output takes the call's type. With several outputs, each
                            // port takes the element type of the call's type.
                            var argType = functionDescriptor.outArgs.Length == 1 ? node.TypeInfo : node.TypeInfo.GetElementType();
                            node.CopyFrom(ExpressionTreeNodeUtils.MakeVariableRef(portName, argType));
                            schematics.Connect(fnComponent.outputBuses[i], exprComponent.CreateInputBus(portName, argType, BusInstance.Flags.None));
                        }
                        // The arguments are already wired, so the visitor must not treat them
                        // again as reads of the enclosing component.
                        return false;
                    }
                }

                if (functionName == "parallel_do" || functionName == "serial_do")
                {
                    // the last parameter in each of these functions is a function handle
                    if (node.children.Last().symbol.type != SymbolTypes.Variable)
                    {
                        throw new NotSupportedException();
                    }

                    // The kernel handle must already be bound in the top context, for example
                    // through the LocalFunction output registered when its definition was
                    // processed.
                    var arg = node.children.Last().GetVariableName();
                    // only kernels that are local functions of this block are laid out (fused)
                    if (!contexts.FindBusForVariableInTopContext(arg, out BusInstance kernelBus)) throw new NotSupportedException();

                    if (compiler.LocateVariable(arg, out varInfo))
                    {
                        FunctionDescriptor functionDescriptor;
                        if ((functionDescriptor = varInfo.type.value as FunctionDescriptor) != null)
                        {
                            // A statement-level call reuses the ParallelSerialDo made by
                            // CreateComponentForExpression. A nested call gets a new one, whose
                            // first output feeds exprComponent through an "inputN" port. The call
                            // node is then replaced by a reference to that port once wiring is
                            // done.
                            ParallelSerialDo psDo = exprComponent as ParallelSerialDo;
                            var priorExpr = node;

                            if (node.parent != null) // do not create a parallel_do for statement with ignored return value
                            {
                                psDo = new ParallelSerialDo(lineNumber, functionName == "parallel_do" ? ParallelSerialDo.Types.ParallelDo : ParallelSerialDo.Types.SerialDo, functionDescriptor, true);
                                psDo.name = schematics.GetUniqueComponentName(psDo.name);
                                schematics.components.AddLast(psDo);

                                string portName = String.Format("input{0}", exprComponent.inputBuses.Count);
                                priorExpr = ExpressionTreeNodeUtils.MakeVariableRef(portName, node.TypeInfo);
                                schematics.Connect(psDo.outputBuses[0], exprComponent.CreateInputBus(portName, node.TypeInfo, BusInstance.Flags.None));
                            }

                            // The call must pass one argument per non-special kernel parameter,
                            // plus the leading argument and the trailing handle. For example, a
                            // kernel with two ordinary parameters needs four call arguments.
                            var fnArguments = functionDescriptor.inArgs.Where(KernelFunctionDefs.IsNotSpecialArg).ToArray();
                            if (fnArguments.Length + 2 != node.children.Length)
                            {
                                throw new NotSupportedException(String.Format("Invalid number of arguments for `{0}`!", functionName));
                            }

                            // Every call argument, including the first one and the handle, is
                            // connected to the psDo input at the same position.
                            for (int i = 0; i < node.children.Length; ++i)
                            {
                                var parameter = node.children[i];
                                BusInstance connectedBus;
                                var functionBus = psDo.inputBuses[i];

                                string varName;
                                if (parameter.IsVariableRef(out varName))
                                {
                                    if (contexts.FindBusForVariableInTopContext(varName, out connectedBus))
                                    {
                                        // connect existing bus with input bus of parallel_do/serial_do
                                        schematics.Connect(connectedBus, functionBus);
                                    }
                                    else
                                    {
                                        // create an new input for the parent component
                                        var dependency = new InputArgument(lineNumber, new ArgumentDecl(varName, parameter.TypeInfo), -1, ArgumentTypes.Variable);
                                        connectedBus = dependency.outputBuses[0];
                                        contexts.Local.Add(varName, connectedBus);

                                        schematics.components.AddLast(dependency);
                                        schematics.Connect(connectedBus, functionBus);
                                    }
                                }
                                else
                                {
                                    // Create new anonymous expression for the function's input and connect it
                                    var originatingComponent = CreateComponentForExpression(parameter, schematics, contexts, compiler, lineNumber, true, encounteredExpressions);
                                    connectedBus = originatingComponent.outputBuses[0];
                                    schematics.Connect(connectedBus, functionBus);
                                }

                                // Create copies for output parameters that are given as variables
                                if (parameter.symbol.type == SymbolTypes.Variable &&
                                !IsConstantType(functionBus.dataType) &&
                                    i >= 1 && i < node.children.Length - 1)
                                {
                                    contexts.Local.Add(parameter.GetVariableName(), psDo.CreateDependentOutputBus(fnArguments[i - 1], functionBus));
                                }
                            }

                            // restore old expression tree
                            if (node.parent != null)
                            {
                                node.CopyFrom(priorExpr);
                            }

                            return false;
                        }
                    }
                }
                else if (functionName != "new" && FunctionCallHasSideEffects(node, compiler) != Validity.Unsatisfiable && node.parent == null)
                {
                    var nordExprComponent = new Expression(lineNumber, node); // create new component that captures the function call

                    nordExprComponent.name = schematics.GetUniqueComponentName("expr");
                    nordExprComponent.flags |= ComponentFlags.HasSideEffects;
                    schematics.components.AddLast(nordExprComponent);

                    // All ports are created first, so that inputBuses[i] matches argument i in the
                    // wiring loop below. A variable argument names its port after the variable.
                    // Any other argument gets "input" plus its position, for example "input2" for
                    // the third argument.
                    for (int i = 0; i < node.children.Length; ++i)
                    {
                        string varName;
                        if (node.children[i].IsVariableRef(out varName))
                            nordExprComponent.CreateInputBus(varName, node.children[i].TypeInfo, BusInstance.Flags.None);
                        else
                            nordExprComponent.CreateInputBus(String.Concat("input", i), node.children[i].TypeInfo, BusInstance.Flags.None);
                    }

                    for (int i = 0; i < node.children.Length; ++i)
                    {
                        var arg = node.children[i];
                        BusInstance fromBus;
                        var toBus = nordExprComponent.inputBuses[i];

                        string varName;
                        if (arg.IsVariableRef(out varName))
                        {
                            if (contexts.FindBusForVariableInTopContext(varName, out fromBus))
                            {
                                schematics.Connect(fromBus, toBus);
                            }
                            else
                            {
                                var dependency = new InputArgument(lineNumber, new ArgumentDecl(varName, arg.TypeInfo), -1, ArgumentTypes.Variable);
                                fromBus = dependency.outputBuses[0];
                                contexts.Local.Add(varName, fromBus);

                                schematics.components.AddLast(dependency);
                                schematics.Connect(fromBus, toBus);
                            }
                        }
                        else
                        {
                            var originatingComponent = CreateComponentForExpression(arg, schematics, contexts, compiler, lineNumber, true, encounteredExpressions);
                            originatingComponent.flags |= ComponentFlags.GenerateAssignment;

                            fromBus = originatingComponent.outputBuses[0];
                            schematics.Connect(fromBus, toBus);

                            // The nested argument is replaced by a reference to the port it now
                            // arrives on, so the kept call reads the computed value.
                            node.children[i].CopyFrom(ExpressionTreeNodeUtils.MakeVariableRef(toBus.name, toBus.dataType)); // remove the argument from the function call
                        }

                        // Create copies for arguments that are given as variables
                        if (arg.symbol.type == SymbolTypes.Variable &&
                            !IsConstantType(toBus.dataType))
                        {
                            contexts.Local.Add(arg.GetVariableName(), nordExprComponent.CreateOutputBus(toBus.name, toBus.dataType, toBus, BusInstance.Flags.None));
                        }
                    }
                    return false;
                }
            }
            // Expand variables pointing to other expressions
            else if (node.symbol.type == SymbolTypes.Variable || node.symbol.type == SymbolTypes.VariableDecl)
            {
                // The && binds before ||, so the first test is whether the parent node is a new
                // call. Type names under new, the name "uint8" and the range marker ":" are not
                // variables and get no wires.
                if (node.parent != null && node.parent.IsFunction("new") || node.IsVariableRefWithName("uint8") || node.IsVariableRefWithName(":"))
                {
                    // Don't create any wires for the "return type" of an object creation expression or the unnamed "uint8" type or for the range specifier ":"
                }
                else
                {
                    CreateBusForVariableReadAccess(schematics, contexts, node.GetVariableName(), node.TypeInfo, exprComponent, weakDependencies);
                }
            }
            else if (node.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
            {
                var lhs = node.children[0];
                var rhs = node.children[1];
                string variableName;

                if (lhs.IsVariableRef() || lhs.IsVariableDecl())
                {
                    // RHS contains an object factory
                    var originatingComponent = CreateComponentForExpression(rhs, schematics, contexts, compiler, lineNumber, true, encounteredExpressions);
                    originatingComponent.flags |= ComponentFlags.GenerateAssignment;

                    variableName = lhs.GetVariableName();
                    contexts.Local.Add(variableName, exprComponent.CreateOutputBus(variableName, lhs.TypeInfo, null, BusInstance.Flags.IsExprReturnValue));

                    // Create a new input argument for the rhs and redirect the expression
                    var portName = String.Format("rhs_input{0}", exprComponent.inputBuses.Count);
                    node.CopyFrom(ExpressionTreeNodeUtils.MakeVariableRef(portName, node.TypeInfo));

                    var rhsOutput = originatingComponent.outputBuses[0];

                    schematics.Connect(rhsOutput, exprComponent.CreateInputBus(portName, node.TypeInfo, BusInstance.Flags.None));
                    return false;
                }
                else if (lhs.IsReferencer())
                {
                    // RHS contains an object factory
                    var originatingComponent = CreateComponentForExpression(rhs, schematics, contexts, compiler, lineNumber, true, encounteredExpressions);
                    originatingComponent.flags |= ComponentFlags.GenerateAssignment;

                    // RHS contains a singular create expression that may contains a cell constructor
                    /// Example:      a, {b,c} = foo()  ,  foo: () -> Arr, (Arr, Arr)
                    if (lhs.children.Any(child => !child.IsVariableRef() && !child.IsVariableDecl()) || lhs.parent.parent != null)
                    {
                        throw new NotSupportedException();
                    }

                    foreach (var variable in lhs.children)
                    {
                        variableName = variable.GetVariableName();
                        var argType = node.TypeInfo.GetElementType();
                        contexts.Local.Add(variableName, exprComponent.CreateOutputBus(variableName, variable.TypeInfo, null, BusInstance.Flags.IsExprReturnValue));
                    }

                    // If the rhs provides multiple outputs, add expressions for extracting them
                    var newExpressions = new ExpressionTreeNode[originatingComponent.outputBuses.Count];
                    // Each rhs output is connected through its own "rhs_input" port. A single
                    // output replaces the right side with one reference. Several outputs are
                    // gathered into a cell vector of references, so the assignment itself is kept
                    // in the expression.
                    for (int i = 0; i < originatingComponent.outputBuses.Count; i++)
                    {
                        var outputBusType = originatingComponent.outputBuses[i].dataType;
                        var portName = String.Format("rhs_input{0}", exprComponent.inputBuses.Count);
                        newExpressions[i] = ExpressionTreeNodeUtils.MakeVariableRef(portName, outputBusType);

                        schematics.Connect(originatingComponent.outputBuses[i], exprComponent.CreateInputBus(portName, outputBusType, BusInstance.Flags.None));
                    }

                    if (newExpressions.Length == 1)
                    {
                        node.children[1].CopyFrom(newExpressions[0]);
                    }
                    else
                    {
                        node.children[1].CopyFrom(ExpressionTreeNodeUtils.MakeCellArrayExpr(QTypeInfo.CellVec, newExpressions));
                    }

                    return false;
                }
                else if (lhs.IsArray2ndLevelIndexer() && lhs.children[0].IsVariableRef(out variableName))
                {
                    // 2D element-wise matrix assignments create an explicit dependency from the matrix's former state to it's state
                    // after the operation.
                    var matrixTypeInfo = lhs.children[0].TypeInfo;

                    var outBus = CreateBusForVariableWriteAccess(schematics, contexts, exprComponent, variableName, matrixTypeInfo);

                    var inBus = CreateBusForVariableReadAccess(schematics, contexts, variableName, matrixTypeInfo, exprComponent, weakDependencies);
                    outBus.Dependency = inBus;

                    contexts.Local.Add(variableName, outBus);
                }
                else if (lhs.symbol.type == SymbolTypes.ArrayIndexer && lhs.children[0].IsVariableRef(out variableName))
                {
                    // element-wise matrix assignments create an explicit dependency from the matrix's former state to it's state
                    // after the operation.
                    var matrixTypeInfo = lhs.children[0].TypeInfo;

                    var outBus = CreateBusForVariableWriteAccess(schematics, contexts, exprComponent, variableName, matrixTypeInfo);

                    var inBus = CreateBusForVariableReadAccess(schematics, contexts, variableName, matrixTypeInfo, exprComponent, weakDependencies);
                    outBus.Dependency = inBus;

                    contexts.Local.Add(variableName, outBus);
                }
                else
                {
                    // Any other kind of target is unsupported, and the layout is abandoned.
                    throw new NotSupportedException();
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the output bus that carries a write to variableName. If the component already
        /// has an output bus with that name, it is reused, so two writes to A in one expression
        /// share one bus. Otherwise the bus is connected to the OutputArgument for the variable,
        /// which is created on first use with index -1 and kind Variable.
        /// </summary>
        private static BusInstance CreateBusForVariableWriteAccess(
            Schematics schematics, ContextStack contexts, Component exprComponent, string variableName, QTypeInfo variableTypeInfo)
        {
            var outBus = exprComponent.outputBuses.FirstOrDefault((b) => b.name == variableName);
            if (outBus != null) return outBus;

            OutputArgument outArg;
            if (!schematics.LookupOutputArgument(variableName, out outArg))
            {
                outArg = new OutputArgument(new LineNumberRange(), new ArgumentDecl(variableName, variableTypeInfo), -1, ArgumentTypes.Variable);
                schematics.components.AddLast(outArg);
            }

            outBus = exprComponent.CreateOutputBus(variableName, variableTypeInfo, null, BusInstance.Flags.None);
            schematics.Connect(outBus, outArg.inputBuses[0]);

            return outBus;
        }

        /// <summary>
        /// Returns the input bus of exprComponent that reads variableName, or null when there is no
        /// component, for example for an unused call result. Repeated reads share one port, so A +
        /// A gives a single input. A variable unknown in the top context becomes a fresh
        /// InputArgument, registered so that later reads reuse it.
        /// </summary>
        private static BusInstance CreateBusForVariableReadAccess(
            Schematics schematics, ContextStack contexts, string variableName, QTypeInfo variableType, Component exprComponent, HashSet<string> weakDependencies)
        {
            if (exprComponent == null) return null;

            BusInstance outBus;
            var inBus = exprComponent.inputBuses.FirstOrDefault(b => b.name == variableName);
            if (inBus != null) return inBus;

            InputArgument arg;
            if (!contexts.FindBusForVariableInTopContext(variableName, out outBus))
            {
                // outBus wasn't found in the same component -> Create a new InputArgument for the variable
                arg = new InputArgument(new LineNumberRange(), new ArgumentDecl(variableName, variableType), -1, ArgumentTypes.Variable);
                outBus = arg.outputBuses[0];
                contexts.Local.Add(variableName, outBus);

                schematics.components.AddLast(arg);
            }

            var flags = BusInstance.Flags.None;
            // A weak read is taken from the bus found by TraceBackWeakReference, and the input is
            // flagged so that ExpandComponent can repeat the trace when it rewires across an
            // inlined call.
            if (weakDependencies.Contains(variableName))
            {
                outBus = outBus.TraceBackWeakReference();
                flags = BusInstance.Flags.WeakDependency;
            }

            inBus = exprComponent.CreateInputBus(variableName, variableType, flags);
            schematics.Connect(outBus, inBus);

            return inBus;
        }

        /// <summary>
        /// Widens the input's type with the SizeFree mode and requires the output's type to comply
        /// with the result. ExpandComponent uses this to refuse an inline whose types do not fit.
        /// </summary>
        public static bool CheckBusDataTypes(BusInstance outputBus, BusInstance inputBus)
        {
            var widenedOutputBus = inputBus.dataType.GetWidenedType(QTypeInfo.WideningModes.SizeFree);
            return widenedOutputBus.SpecificationMatches(outputBus.dataType) == TypeComparisonResult.Comply;
        }

        private static bool IsWeakDependency(ExpressionTreeNode var)
        {
            return ExpressionTreeNodeUtils.IsArgOfDimensionsFunction(var);
        }

        /// <summary>
        /// Scalars and untyped objects count as constant whatever their flags say; any other type
        /// counts as constant only when IsConst is set. A non-constant argument passed to a call is
        /// assumed to be modifiable and is rebound to a call output.
        /// </summary>
        public static bool IsConstantType(QTypeInfo typeInfo)
        {
            switch (typeInfo.typeSpec)
            {
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_UNTYPEDOBJECT:
                    return true;
                default:
                    return typeInfo.IsConst;
            }
        }

        /// <summary>
        /// True for input or output arguments of kind FunctionParameter. These are the boundary
        /// components that ExpandComponent rewires and then drops.
        /// </summary>
        private static bool IsFunctionParameter(Component c)
        {
            InputArgument inArgument = c as InputArgument;
            OutputArgument outArgument = c as OutputArgument;

            return (inArgument != null && inArgument.argType == ArgumentTypes.FunctionParameter) ||
                   (outArgument != null && outArgument.argType == ArgumentTypes.FunctionParameter);
        }

        /// <summary>
        /// Replaces the component node with a clone of the callee's schematics and returns the
        /// inserted components. The clone keeps the cached schematics unchanged across repeated
        /// inlines. Parameter arguments are matched by argIndex to the call's buses at the same
        /// index. When any type check fails, null is returned before the parent has been changed.
        /// </summary>
        internal static List<Component> ExpandComponent(LinkedListNode<Component> component, Schematics schematics, Schematics subSchematics, ITransformLogger log)
        {
            Schematics subSchematics2 = (Schematics)subSchematics.Clone();

            // See which inputs and outputs we need to connect
            InputArgument[] inputArgs = subSchematics2.components.OfType<InputArgument>()
                                        .Where(c => c.argType == ArgumentTypes.FunctionParameter).ToArray();
            OutputArgument[] outputArgs = subSchematics2.components.OfType<OutputArgument>()
                                        .Where(c => c.argType == ArgumentTypes.FunctionParameter).ToArray();
            var outputArgsWithInputBus = new HashSet<OutputArgument>(outputArgs.Where(
                (arg) => arg.inputBuses[0].inputWire?.start.component is InputArgument
            ));

            List<Component> expandedComponents = new List<Component>();

            // Make sure types match
            foreach (var outputArg in outputArgs)
            {
                var fromWire = outputArg.GetInputBusWire(outputArg.inputBuses[0]);
                // The call's output at argIndex, and every wire leaving it, must accept the type
                // that the callee produces for that parameter.
                var toWires = component.Value.GetOutputBusWires(component.Value.outputBuses[outputArg.argIndex]).ToArray();
                if (fromWire != null)
                {
                    foreach (var wire in toWires)
                    {
                        if (!CheckBusDataTypes(fromWire.start, wire.end))
                        {
                            log.Log("Warning: component '{0}' cannot be expanded because it leads to an inconsistency in the type of parameter '{3}': '{1}' where '{2}' is expected!",
                                            component.Value.name, fromWire.start.dataType.ToString(), wire.end.dataType.ToString(), fromWire.start.name);
                            return null;
                        }
                    }
                }
            }

            var arraySizesInternal = new Dictionary<string, ExpressionTreeNode>();
            foreach (var c in subSchematics2.components)
            {
                // Bus names get the call's name as a prefix, for example bus tmp of a call named
                // fn becomes fn_tmp. arraySizesInternal collects the renames that the array-size
                // merge uses further down.
                Func<BusInstance, string> renameBus = (bus) => { return String.Format("{0}_{1}", component.Value.name, bus.name); };
                c.RenameBuses(renameBus, arraySizesInternal);
            }

            // Add all internal components to their desired location
            foreach (var c in subSchematics2.components.Where(c => !IsFunctionParameter(c)))
            {
                c.name = schematics.GetUniqueComponentName(String.Format("{0}_{1}", component.Value.name, c.name));
                schematics.components.AddBefore(component, c);
                expandedComponents.Add(c);
            }

            // Connect all parameter arguments appropriately and remove parameter arguments
            foreach (var inputArg in inputArgs)
            {
                var fromWire = component.Value.GetInputBusWire(component.Value.inputBuses[inputArg.argIndex]);
                var toWires = inputArg.GetOutputBusWires(inputArg.outputBuses[0]).ToArray();
                // The wires leaving the input parameter are cut, so the parameter can be dropped
                // and the wires rebuilt from the caller's source.
                subSchematics2.Unconnect(toWires);

                if (fromWire != null)
                {
                    schematics.Unconnect(fromWire);

                    // for i-kernel's that return the argument, chain them together
                    Func<Wire, IEnumerable<Wire>> expandWire = (wire) =>
                        {
                            if (wire.end.component is OutputArgument)
                            {
                                int outputArgIndex = ((OutputArgument)wire.end.component).argIndex;
                                var connectedWires = component.Value.GetOutputBusWires(component.Value.outputBuses[outputArgIndex]).ToArray();
                                schematics.Unconnect(connectedWires);
                                return connectedWires;
                            }
                            return wire.ToEnumerable();
                        };
                    foreach (var wire in toWires.SelectMany(expandWire))
                    {
                        BusInstance from;
                        // A weak consumer takes the source traced back through weak references
                        // instead of the caller's bus itself.
                        if (wire.end.flags.HasFlag(BusInstance.Flags.WeakDependency))
                        {
                            from = fromWire.start.TraceBackWeakReference();
                        }
                        else
                        {
                            from = fromWire.start;
                        }

                        schematics.Connect(from, wire.end);
                    }
                }
            }

            // merge array sizes
            schematics.arraySizes.Merge(subSchematics.arraySizes, arraySizesInternal);

            // Chain output arguments together
            foreach (var arg in outputArgs)
            {
                var fromWire = arg.GetInputBusWire(arg.inputBuses[0]);
                var toWires = component.Value.GetOutputBusWires(component.Value.outputBuses[arg.argIndex]).ToArray();
                schematics.Unconnect(toWires);

                if (fromWire != null)
                {
                    subSchematics2.Unconnect(fromWire);
                    foreach (var wire in toWires)
                    {
                        schematics.Connect(fromWire.start, wire.end);
                    }
                }
            }

            // Transfer all wires into parent subschematics
            schematics.wires.AddRange(subSchematics2.wires);

            // The call node is removed only at the end, because the insertions above are
            // positioned relative to it.
            schematics.components.Remove(component);
            component.Value.Destroy();
            return expandedComponents;
        }

        /// <summary>
        /// Builds a nested schematics for a control-structure body, wrapped in a
        /// ControlStructureComponent. A new Context is pushed so that the body binds its variables
        /// locally. FunctionParameter inputs of the body become inputs of the component. Body
        /// outputs that have no wires, or that share a name with such an input, become component
        /// outputs. The finally block pops the context and the code range on every exit.
        /// </summary>
        private bool CreateModularLayoutForControlStructure(Schematics schematics, Compiler compiler, CodeBlock codeBlock, InstructionRange bodyRange, ContextStack contexts, ControlStructure controlStructure, ref InstructionNode instruction)
        {
            string blockName = schematics.GetUniqueComponentName(controlStructure.Type.ToString().ToLower());
            Schematics subSchematics;
            Component component;
            Dictionary<string, BusInstance> inputBuses;
            BusInstance[] unconnectedInputVariables;

            try
            {
                codeBlock.PushRange(bodyRange);
                subSchematics = new Schematics(blockName, new LineNumberRange(controlStructure.first.LineNumber.start, controlStructure.last.LineNumber.end));
                component = new ControlStructureComponent(subSchematics, controlStructure, blockName);
                contexts.Push(new Context(subSchematics, component));

                if (!CreateModularLayoutForBlock(codeBlock, compiler, subSchematics, codeBlock.Range, contexts))
                {
                    return false;
                }

                // For-loop iterator variables have a special argument type
                var iterVariable = subSchematics.components.OfType<InputArgument>().Where(
                                                                arg => controlStructure is ForLoop &&
                                                                       ((ForLoop)controlStructure).iteratorNode.GetVariableName() == arg.name).FirstOrDefault();
                // The input named after the for-loop iterator is marked LoopIterator, which keeps
                // it out of the FunctionParameter inputs exposed below.
                if (iterVariable != null)
                {
                    iterVariable.argType = ArgumentTypes.LoopIterator;
                }

                inputBuses = subSchematics.components.OfType<InputArgument>().Where(b => b.argType == ArgumentTypes.FunctionParameter)
                                 .ToDictionary(b => b.name, b => b.outputBuses[0]);

                // Find unconnected output buses and expose them as outputs of the control structure
                unconnectedInputVariables = subSchematics.components.SelectMany(c =>
                                                            c.outputBuses.Where(b => c.GetOutputBusWires(b).Any() == false || inputBuses.ContainsKey(b.name)))
                                                .GroupBy(b =>
                                                {
                                                    BusInstance existingBus;
                                                    if (contexts.Local.LookupVariable(b.name, out existingBus))
                                                    {
                                                        return b.name;
                                                    }
                                                    string originalName;
                                                    contexts.Local.ReverseLookupBus(b, out originalName);
                                                    return originalName;
                                                })
                                                .Select(b => b.First()).ToArray();
                foreach (var unconnected in unconnectedInputVariables)
                {
                    string varName = unconnected.name;
                    BusInstance outputBus;

                    contexts.Local.LookupVariable(varName, out outputBus);

                    OutputArgument outputArg;
                    if (!subSchematics.LookupOutputArgument(varName, out outputArg))
                    {
                        outputArg = new OutputArgument(controlStructure.last.LineNumber, new ArgumentDecl(varName, unconnected.dataType),
                                                       Array.IndexOf(unconnectedInputVariables, unconnected),
                                                       ArgumentTypes.FunctionParameter);
                        subSchematics.components.AddLast(outputArg);
                    }
                    // The output argument is fed from the variable's final bus in the body
                    // context, not necessarily from the unconnected bus found above.
                    subSchematics.Connect(outputBus, outputArg.inputBuses[0]);
                }

                schematics.components.AddLast(component);
            }
            finally
            {
                contexts.Pop();
                codeBlock.PopRange();
            }

            // Expose control structure's input and output parameters to parent subschematics
            foreach (var kvp in inputBuses)
            {
                var bus = component.GetInputBusByName(kvp.Key) ??
                          component.CreateInputBus(kvp.Key, kvp.Value.dataType, BusInstance.Flags.None);

                List<ComponentSchematicsPair> list;
                BusInstance connectionBus;
                if (contexts.FindBusForVariable(kvp.Key, out connectionBus, out list))
                {
                    // A single entry means the variable is bound in the directly enclosing
                    // context, so it is connected directly.
                    if (list.Count == 1)
                    {
                        // Connect input with component
                        schematics.Connect(connectionBus, bus);
                    }
                    else
                    {
                        // We have to propagate the data from upper levels. In higher levels
                        // it may be assigned or not. We assume it was not assigned for the
                        // sake of simplicity -> The schematics may be suboptimal!
                        list.Reverse();

                        var fromSubschematics = list[0].subSchematics;
                        var fromBus = connectionBus;
                        var kvpValue = (InputArgument)kvp.Value.component;

                        foreach (var pair in list.Skip(1))
                        {
                            var newBus = pair.component.CreateInputBus(fromBus.name, fromBus.dataType, BusInstance.Flags.None);
                            fromSubschematics.Connect(fromBus, newBus);

                            var argument = new InputArgument(kvpValue.lineNumber, new ArgumentDecl(kvp.Value.name, kvp.Value.dataType), newBus.index, ArgumentTypes.FunctionParameter);
                            pair.subSchematics.components.AddFirst(argument);

                            fromSubschematics = pair.subSchematics;
                            fromBus = argument.outputBuses[0];
                        }
                        schematics.Connect(fromBus, bus);
                    }
                }
            }

            foreach (var outputBus in unconnectedInputVariables)
            {
                // Each exposed output becomes an output bus of the component, and the variable
                // rebinds to it for the instructions that follow.
                contexts.Local.Add(outputBus.name, component.CreateOutputBus(outputBus.name, outputBus.dataType, null, BusInstance.Flags.None));
            }

            var resultingExpression = component.GenerateVariableReference(0);


            // The caller's loop advances from the structure's last instruction, so the body is not
            // processed a second time.
            instruction = controlStructure.last;
            return true;
        }

        /// <summary>
        /// Walks the instructions of range and appends one component per statement. It returns
        /// false on any unsupported construct: control structures other than for loops and
        /// containers, and instruction types other than expression, keyword, function and metadata.
        /// Equal-expression reuse is limited to this block, because encounteredExpressions is
        /// created here and is compared without types.
        /// </summary>
        private bool CreateModularLayoutForBlock(CodeBlock codeBlock, Compiler compiler, Schematics schematics, InstructionRange range, ContextStack contexts)
        {
            var encounteredExpressions = new Dictionary<ExpressionTreeNode, Component>(new TypelessExpressionTreeNodeEqualityComparer());
            for (var instruction = range.First; instruction != range.End; instruction = instruction.Next)
            {
                if (instruction.IsNop()) continue;

                switch (instruction.ControlStructure.Type)
                {
                    case ControlStructureTypes.ForLoop:
                        {
                            var forLoop = (ForLoop)instruction.ControlStructure;
                            var range1 = forLoop.Body.Range;
                            if (!CreateModularLayoutForControlStructure(schematics, compiler, codeBlock, range1, contexts, forLoop, ref instruction))
                            {
                                return false;
                            }
                            continue;
                        }
                    case ControlStructureTypes.Container:
                        break;
                    default:
                        return false;
                }

                if (instruction.IsFunction())
                {
                    var function = (InstructionNodes.Function)instruction;
                    // The body of a nested function is skipped. The next iteration resumes at its
                    // exit jump.
                    instruction = function.ExitJump.Previous;
                    var closureContents = function.Content.Copy();
                    var closure = new LocalFunction((InstructionNodes.Function)closureContents.First);
                    schematics.components.AddLast(closure);
                    contexts.Local.Add(function.Name, closure.outputBuses[0]);

                    // Closure inputs are connected by position from the variables' current buses.
                    // Pure kernel outputs are skipped, so the input index advances only for the
                    // connected variables.
                    int i = 0;
                    foreach (var closureArg in function.descriptor.closureVars.fields.Values)
                    {
                        if (!IsKernelOutputArgument(closureArg))
                        {
                            schematics.Connect(contexts.Local[closureArg.name], closure.inputBuses[i++]);
                        }
                    }
                }
                else if (instruction.Type == InstructionTypes.II_EXPRESSION)
                {
                    CreateComponentForExpression(instruction.Expr, schematics, contexts, compiler, instruction.LineNumber, false, encounteredExpressions);
                }
                else if (instruction.Type == InstructionTypes.II_KEYWORD)
                {
                    if (instruction.IsReduction())
                    {
                        // Reduction keywords are erased from the instruction list and get no
                        // component.
                        instruction.Erase();
                        continue;
                    }
                    CreateComponentForKeyword((InstructionNodes.Keyword)instruction, schematics, contexts, compiler, instruction.LineNumber,
                                              encounteredExpressions);
                }
                else if (instruction.Type != InstructionTypes.II_METADATA)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True only when the output flag is set and the input flag is clear. A field flagged as
        /// both input and output returns false.
        /// </summary>
        public static bool IsKernelOutputArgument(TypedFieldInfo closureArg)
        {
            return (closureArg.flags & (TypedFieldFlags.KernelOutputArgument | TypedFieldFlags.KernelInputArgument)) ==
                   TypedFieldFlags.KernelOutputArgument;
        }

        /// <summary>
        /// Builds the schematics for mainFunction. Inputs are indexed in order: in-arguments first,
        /// then type arguments. Out-arguments get outputs indexed from 0, followed by in-arguments
        /// of non-constant type, so callers see in-place updates. Any failure, including an
        /// unsupported construct, stores null in the cache and returns false.
        /// </summary>
        private bool CreateModularLayout(CodeBlock codeBlock, Compiler compiler, InstructionNodes.Function mainFunction, ITransformLogger log, out Schematics schematics,
                                         ModularLayoutFlags flags = ModularLayoutFlags.None)
        {
            schematics = new Schematics(mainFunction.Name, mainFunction.LineNumber);
            schematicsCache[mainFunction] = schematics;

            var contexts = new ContextStack();

            try
            {
                contexts.Push(new Context(schematics));
                ControlFlowAnalyzer.Analyze(codeBlock);

                // Joins the TVS expressions of all basic blocks into one conjunction, starting
                // from True, so that each fact can be taken out as a separate term.
                var constantPropagationInformation = codeBlock.EnumBasicBlocks().Where(bb => bb != null).Select(bb => bb.TVS.Expression).Aggregate(BooleanExpr.True, BooleanExpr.CreateAnd);
                foreach (var term in BooleanExpr.GetConjunctions(constantPropagationInformation))
                {
                    string arrayName;
                    // A term of the form size(A) == e records e as the size expression of array A
                    // in arraySizes.
                    if (term != null && term.symbol.IsOperator(OperatorTypes.OP_EQUAL) &&
                        term.children[0].IsFunction("size", 1) &&
                        term.children[0].children[0].IsVariableRef(out arrayName))
                    {
                        schematics.arraySizes.Add(arrayName, term.children[1]);
                    }
                }

                var arguments = mainFunction.descriptor.inArgs;
                int argIndex = 0;
                foreach (var v in arguments)
                {
                    var input = new InputArgument(mainFunction.LineNumber, v, argIndex++, ArgumentTypes.FunctionParameter);
                    schematics.components.AddLast(input);
                    contexts.Local.Add(v.name, input.outputBuses[0]);
                }

                foreach (var v in mainFunction.descriptor.typeArgs)
                {
                    var input = new InputArgument(mainFunction.LineNumber, new ArgumentDecl(v.name, v.paramType), argIndex++, ArgumentTypes.GenericParameter);
                    schematics.components.AddLast(input);
                    contexts.Local.Add(v.name, input.outputBuses[0]);
                }

                // The last instruction of the range is left out of the layout.
                var bodyRange = codeBlock.Range.WithoutLast;
                if (!CreateModularLayoutForBlock(codeBlock, compiler, schematics, bodyRange, contexts))
                {
                    schematics = null;
                    schematicsCache[mainFunction] = null;
                    return false;
                }

                var outputArgs = mainFunction.descriptor.outArgs;

                // expose all arrays used as automatic output parameters by arg0-kernels or as initialized by parallel_do to the user for memory reuse
                var automaticOutputParameters = new HashSet<string>(outputArgs.Select(ArgumentDecl.Name));
                foreach (var expression in schematics.components.OfType<Expression>().Where((c) => c.outputBuses.Count == 1))
                {
                    // Expressions that produce a declared out-argument are kept and not
                    // substituted, and they lose GenerateAssignment. Matrix expressions that feed
                    // any ParallelSerialDo input other than the first are kept and assigned.
                    if (automaticOutputParameters.Contains(expression.outputBuses[0].name))
                    {
                        expression.flags |= ComponentFlags.PreventDeletion | ComponentFlags.NoSubstitution;
                        expression.flags &= ~ComponentFlags.GenerateAssignment;
                    }
                    else if (expression.outputBuses[0].dataType.IsMatrixType())
                    {
                         if (expression.outputWires.Any(wire => 
                                wire.end.component is ParallelSerialDo && wire.end.index > 0))
                        {
                            expression.flags |= (ComponentFlags.PreventDeletion | ComponentFlags.GenerateAssignment | ComponentFlags.NoSubstitution);
                        }
                    }
                }

                argIndex = 0;
                foreach (var v in outputArgs)
                {
                    var output = new OutputArgument(mainFunction.LineNumber, v, argIndex++, ArgumentTypes.FunctionParameter);
                    schematics.components.AddLast(output);

                    BusInstance from;
                    // An out-argument that is never bound in the body cannot be connected, so the
                    // layout fails.
                    if (contexts.Local.LookupVariable(v.name, out from))
                    {
                        schematics.Connect(from, output.inputBuses[0]);
                    }
                    else
                    {
                        schematics = null;
                        schematicsCache[mainFunction] = null;
                        return false;
                    }
                }

                // argIndex continues after the out-arguments. For example, with two out-arguments
                // the first non-constant in-argument gets output index 2, which is the index
                // ExpandComponent uses for the call's matching output bus.
                foreach (var v in mainFunction.descriptor.inArgs)
                {
                    if (!IsConstantType(v.type))
                    {
                        var outputArg = new OutputArgument(mainFunction.LineNumber, v, argIndex++, ArgumentTypes.FunctionParameter);
                        schematics.components.AddLast(outputArg);

                        schematics.Connect(contexts.Local[v.name], outputArg.inputBuses[0]);
                    }
                }

                if (flags.HasFlag(ModularLayoutFlags.ExpandFunctions))
                {
                    InlineFunctions(codeBlock, compiler, schematics, log, flags);
                }
            }
            catch (NotSupportedException)
            {
                schematics = null;
                schematicsCache[mainFunction] = null;
                return false;
            }
            finally
            {
                contexts.Pop();
            }

            return true;
        }

        /// <summary>
        /// Replaces non-virtual FunctionCall components with their callees' schematics, and
        /// recurses into nested schematics. A callee's layout is built on demand with the same
        /// flags, so the callee is itself inlined first. The callee's code range and compiler
        /// context are pushed for that build and popped afterwards.
        /// </summary>
        void InlineFunctions(CodeBlock codeBlock, Compiler compiler, Schematics schematics, ITransformLogger log, ModularLayoutFlags flags)
        {
            if (expansionStack.Contains(schematics))
            {
                return;
            }

            LinkedListNode<Component> next;
            try
            {
                expansionStack.Push(schematics);
                // Inline all function calls in this tree

                for (var node = schematics.components.First; node != null; node = next)
                {
                    // The next node is saved before expanding, because ExpandComponent removes the
                    // current node from the list.
                    next = node.Next;
                    var fnCall = node.Value as FunctionCall;
                    if (fnCall != null && !fnCall.function.descriptor.flags.HasFlag(FunctionFlags.Virtual))
                    {
                        Schematics calledSchematics;
                        var fn = fnCall.function;
                        // A cached null means an earlier build failed, so the call stays as it is.
                        // The same happens when ExpandComponent rejects the types.
                        if (!schematicsCache.TryGetValue(fn, out calledSchematics))
                        {
                            codeBlock.PushRange(fn.Body);

                            compiler.Contexts.Push(new Compiler.Context(compiler, fn));
                            try
                            {
                                fn.localVariables.ForEach(v => compiler.LocalContext.Add(v.Key, v.Value));
                                CreateModularLayout(codeBlock, compiler, fn, log, out calledSchematics, flags);
                            }
                            finally
                            {
                                compiler.Contexts.Pop(true);
                                codeBlock.PopRange();
                            }
                        }

                        if (calledSchematics != null)
                        {
                            ExpandComponent(node, schematics, calledSchematics, log);
                        }
                    }

                    if ((node.Value.flags & ComponentFlags.HasSubschematics) != 0)
                    {
                        InlineFunctions(codeBlock, compiler, node.Value.GetSubschematics(), log, flags);
                    }
                }

                for (var node = schematics.components.First; node != null; node = next)
                {
                    next = node.Next;
                    // LocalFunction components that no longer feed any wire are removed after
                    // inlining.
                    if (node.Value is LocalFunction && node.Value.outputWires.Count == 0)
                    {
                        schematics.components.Remove(node);
                    }
                }
            }
            finally
            {
                expansionStack.Pop();
            }
        }

        /// <summary>
        /// The entry point. It returns false for global contexts, for non-host functions, and when
        /// no attribute enables kernel fusion. Otherwise it builds the inlined layout, runs the
        /// pipeline, and, if anything changed, replaces the body with generated code and recompiles
        /// it. A compile failure is rethrown as a CompilerException that includes the function name
        /// and the code fragment.
        /// </summary>
        public override bool PostProcess(FunctionTransformData ftd)
        {
            if (ftd.context.IsGlobalContext)
            {
                return false;
            }

            bool processChanges = false;

            bool transformEnabled = false;
            int maxFusions = int.MaxValue;
            var kernelFusionStrategy = KernelFusionStrategy.MinSyncGrid;
            if (ftd.function.descriptor.functionType != FunctionTypes.HostFunction)
            {
                ftd.log.Log("Transform can only be applied to host functions.");
                return false;
            }

            ftd.codeBlock.PushRange(ftd.Body);
            ftd.codeBlock.FilterCodeAttributes(attr =>
            {
                // Both the function_transform form and a kernel_fusion attribute without a barrier
                // enable the transform. A missing max_fusions parameter keeps the current value.
                if (attr.name == "function_transform" && attr.@params["enable"] == "kernel_fusion")
                {
                    transformEnabled = true;
                    maxFusions = (int?)attr.@params["max_fusions"] ?? maxFusions;
                    return CodeAttributeAction.None;
                }
                else if (attr.name == "kernel_fusion" && attr.@params["barrier"] == null)
                {
                    transformEnabled = true;
                    maxFusions = (int?)attr.@params["max_fusions"] ?? maxFusions;
                    // An unrecognized or missing strategy keeps the previous choice, which starts
                    // as MinSyncGrid.
                    switch ((string)attr.@params["strategy"])
                    {
                        case "no_reordering":
                            kernelFusionStrategy = KernelFusionStrategy.NoReordering;
                            break;
                        case "smart":
                            kernelFusionStrategy = KernelFusionStrategy.Smart;
                            break;
                        case "min_syncgrid":
                            kernelFusionStrategy = KernelFusionStrategy.MinSyncGrid;
                            break;
                        case "min_workingmemory":
                            kernelFusionStrategy = KernelFusionStrategy.MinWorkingMemory;
                            break;
                        case "manual":
                            kernelFusionStrategy = KernelFusionStrategy.Manual;
                            break;
                    }
                }
                // For the parallel keyword we always have to inline first to avoid references to schematics outputs without a OutputArgument component
                else if (attr.name == "parallel" || attr.name == "serial")
                {
                    // Attributes are handled in order, so a kernel_fusion attribute that comes
                    // after a parallel or serial attribute in a lambda turns the transform back
                    // on.
                    if (ftd.function.descriptor.flags.HasFlag(FunctionFlags.Lambda))
                    {
                        transformEnabled = false;
                    }
                }
                return CodeAttributeAction.None;
            }, false);
            ftd.codeBlock.PopRange();

            if (!transformEnabled) return false;

            var oldLocalContext = ftd.compiler.LocalContext; // make host function's local memory persist for the transformations below
            ftd.compiler.Contexts.Pop(true);
            ftd.compiler.Contexts.Push(oldLocalContext);

            // At the most detailed log level, inlining and each modular transform are logged as
            // separate passes.
            bool enableSubPassSplit = ftd.compiler.Settings.TransformLogVerbosityLevel == TransformLogVerbosityLevel.PassAndSubpass;
            if (enableSubPassSplit)
            {
                ftd.log.EndPass(false, null);
                ftd.log.BeginPass("Inline functions", "Inlines functions to allow some interprocedural optimizations.", Computations.PlatformTargets.Default);
            }

            ftd.codeBlock.PushRange(ftd.Body);
            // Scalar operations are rewritten with UnatomizeScalarOperations before the layout is
            // built from the body.
            ftd.codeBlock.ApplyTransform(new UnatomizeScalarOperations(), ftd);
            if (CreateModularLayout(ftd.codeBlock, ftd.compiler, ftd.function, ftd.log, out Schematics schematics, ModularLayoutFlags.ExpandFunctions))
            {
                if (enableSubPassSplit)
                {
                    ftd.log.EndPass(true, schematics.GenerateCodeBlock(true));
                }

                processChanges = ApplyTransformationPipeline(ftd, ftd.log, schematics, enableSubPassSplit,
                                                             maxFusions, kernelFusionStrategy);
            }
            else if (enableSubPassSplit)
            {
                ftd.log.EndPass(false, null);
            }
            ftd.codeBlock.PopRange();

            if (processChanges)
            {
                ftd.log.EndPass(false, null);

                var range = ftd.Body.WithoutLast;
                // The generated code replaces the body except for its last instruction, which
                // matches the range the layout was built from.
                ReplaceBlock(ftd.codeBlock, ref range, schematics.GenerateCodeBlock(false));
                ftd.codeBlock.ReassignBasicBlocks(ftd.compiler, false);

                // Local variables and reductions are cleared so that recompilation rebinds them
                // from the regenerated code. The saved state is restored in the finally block.
                ftd.compiler.LocalContext.reductions.Clear();
                ftd.compiler.LocalContext.Clear();
                ftd.compiler.Contexts.SaveState();
                ftd.codeBlock.PushRange(ftd.function.Content);

                // An ad_support attribute with no_diff set to true is inserted after the first
                // instruction of the function content.
                ftd.codeBlock.InsertCodeAttribute(ftd.codeBlock.First.Next, ftd.codeBlock.First.LineNumber, new CodeAttribute("ad_support", new CodeAttributeParameters()
                {
                    {"no_diff", ExpressionTreeNodeUtils.MakeVariableRef("true")}
                }));

                ftd.codeBlock.EliminateNops(true);
                try
                {
                    ftd.compiler.PhaseII_CompileRange(ftd.function.Content, true);
                    ftd.log.BeginPass("Dummy", string.Empty, Computations.PlatformTargets.Default);
                }
                catch (Exception ex)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine(ex.Message);
                    sb.AppendFormat("--- During modular optimization (kernel fusion) of function `{0}`", ftd.function.Name);
                    sb.AppendLine();

                    sb.AppendLine("--- In code fragment being compiled:");
                    sb.Append("[`");
                    sb.Append(new CodeBlock(ftd.function.Content));
                    sb.Append("']");
                    ftd.log.BeginPass("Dummy", string.Empty, Computations.PlatformTargets.Default);
                    if (enableSubPassSplit)
                    {
                        ftd.log.BeginPass("Modular optimization framework", string.Empty, Computations.PlatformTargets.Default);
                    }
                    throw new CompilerException(ftd.compiler.Program.module_name, ftd.function.LineNumber, sb.ToString(), (ex as CompilerException)?.line_text ?? String.Empty);
                }
                finally
                {
                    ftd.compiler.Contexts.RestoreState(true);
                }
            }
            else
            {
                ftd.log.Log("Modular optimization transform was not successful.");
            }

            if (enableSubPassSplit)
            {
                ftd.log.BeginPass("Modular optimization framework", string.Empty, Computations.PlatformTargets.Default);
            }
            return processChanges;
        }

        /// <summary>
        /// Runs each transform over every schematics, children first, with a fresh
        /// ModularTransformData for each one. It returns true when any transform reported a change
        /// anywhere in the graph.
        /// </summary>
        private bool ApplyTransformationPipeline(IContextProvider contextProvider, ITransformLogger log, Schematics schematics, bool enableSubpassLogging,
                                                 int maxFusions, KernelFusionStrategy kernelFusionStrategy)
        {
            bool processChanges = false;

            var transformData = new ModularTransformData(this, schematics, contextProvider, log, maxFusions, kernelFusionStrategy);

            foreach (var modularTransform in Transforms)
            {
                if (enableSubpassLogging)
                {
                    var nameAttr = (ModularTransformAttribute)modularTransform.GetType()
                                   .GetCustomAttributes(typeof(ModularTransformAttribute), true)[0];
                    var descriptionAttr = ((DescriptionAttribute[])modularTransform.GetType()
                                           .GetCustomAttributes(typeof(DescriptionAttribute), true)).FirstOrDefault();

                    log.BeginPass(nameAttr.name, descriptionAttr?.Description, Computations.PlatformTargets.Default);
                }

                bool changesCurrentTransform = false;

                schematics.Visit(Schematics.VisitingStrategy.ChildrenFirst, subschematics =>
                {
                    transformData = new ModularTransformData(this, subschematics, contextProvider, log, maxFusions,
                                                             kernelFusionStrategy);
                    // The change flag is combined with OR across all subschematics, so one change
                    // anywhere marks this transform as changed.
                    changesCurrentTransform |= modularTransform.Process(transformData);
                    return true;
                });

                processChanges |= changesCurrentTransform;

                if (enableSubpassLogging)
                {
                    var sb = new StringBuilder();
                    using (StringWriter sw = new StringWriter(sb))
                    {
                    }
                    log.WriteSchematics(sb.ToString());
                    log.EndPass(changesCurrentTransform, schematics.GenerateCodeBlock(true));
                }
            }

            return processChanges;
        }

        /// <summary>
        /// Inserts the new block at the start of range, updates range to the inserted instructions,
        /// and then removes the old instructions. The original range is copied first because range
        /// is reassigned. An empty range has nothing to remove.
        /// </summary>
        private static void ReplaceBlock(CodeBlock codeBlock, ref InstructionRange range, CodeBlock nop)
        {
            nop.EliminateNops(false);
            var rng = range;
            bool emptyRange = rng.IsEmpty;

            range = codeBlock.InsertBlock(rng.First, nop);

            if (!emptyRange)
            {
                codeBlock.RemoveRange(rng);
            }
        }

        /// <summary>
        /// True for Expression components that call uninit, uninit_T, uninit_proto or zeros.
        /// </summary>
        internal static bool IsMemAllocation(Component node)
        {
            var expr = node as Expression;
            if (expr == null)
            {
                return false;
            }

            return expr.expr.IsFunction("uninit") ||
                   expr.expr.IsFunction("uninit_T") ||
                   expr.expr.IsFunction("uninit_proto") ||
                   expr.expr.IsFunction("zeros");
        }

        /// <summary>
        /// True for a vector expression whose elements are all variable references or constant
        /// scalars, such as [a, 1, 2].
        /// </summary>
        internal static bool IsConstantVectorConstruction(Component node)
        {
            var exprComponent = node as Expression;
            if (exprComponent == null) return false;

            return exprComponent.expr.IsVectorExpr() &&
                   exprComponent.expr.children.All(c => c.IsVariableRef() || c.IsConstantScalar());
        }

        /// <summary>
        /// True for a scalar expression that is a leaf, or whose direct children are scalar
        /// variable references, constants or non-assignment operators. Only direct children are
        /// checked, so a + (b * c) qualifies without looking inside the product, while a + f(x)
        /// does not.
        /// </summary>
        internal static bool IsConstantScalarExpression(Component node)
        {
            var exprComponent = node as Expression;
            if (exprComponent == null) return false;

            return exprComponent.expr.TypeInfo.IsScalar() &&
                   (exprComponent.expr.IsLeaf ||
                    exprComponent.expr.children.All(c =>
                        (c.IsVariableRef() || c.IsConstantScalar() || c.symbol.type == SymbolTypes.Operator && !c.symbol.IsAssignmentOperator()) && c.TypeInfo.IsScalar()
                    ));
        }

        /// <summary>
        /// True for an Expression component whose root is a call to size, numel or ndims.
        /// </summary>
        internal static bool IsDimFunctionAssignment(Component node)
        {
            var exprComponent = node as Expression;
            if (exprComponent == null) return false;

            string fnName;
            return exprComponent.expr.IsFunction(out fnName) && (fnName == "size" || fnName == "numel" || fnName == "ndims");
        }

        /// <summary>
        /// Builds a syncthreads keyword whose expression is the variable reference "grid".
        /// </summary>
        public static InstructionNode MakeGridBarrierInstruction()
        {
            var keyword = new InstructionNodes.Keyword(new LineNumberRange(), KeywordTypes.KW_SYNCTHREADS);
            keyword.Expr = ExpressionTreeNodeUtils.MakeVariableRef("grid");

            return keyword;
        }

        /// <summary>
        /// Scalars give 1. A matrix call size(x, d) with d a constant sequence gives its element
        /// count: start 1, end 4, step 2 gives (4-1)/2+1 = 2 with integer division. If d is not a
        /// constant sequence, d's typeLength is used. Every other case falls back to the node's
        /// typeLength.
        /// </summary>
        public static Nullable<int> GetVectorLength(ExpressionTreeNode node)
        {
            QTypeInfo outType = node.TypeInfo;
            switch (outType.typeSpec)
            {
                case QValue.Types.QVT_MATRIX:
                    if (node.IsFunction("size", 2))
                    {
                        int step, start, end;
                        if (node.children[1].IsConstantSequence(out start, out end, out step))
                        {
                            return ((end - start) / step) + 1;
                        }
                        else
                        {
                            return node.children[1].TypeInfo.typeLength;
                        }
                    }
                    break;
                case QValue.Types.QVT_SCALAR:
                    return 1;
            }
            return outType.typeLength;
        }

        /// <summary>
        /// ExpandFunctions tells CreateModularLayout to inline calls after building the graph.
        /// </summary>
        [Flags]
        private enum ModularLayoutFlags
        {
            None = 0,
            ExpandFunctions = 1
        }
    }
}
