/*
 * Defines the component kinds that make up an execution graph: function input and output
 * arguments, local function bodies, direct function calls, parallel_do/serial_do calls, standalone
 * expressions, code attributes, keywords and for-loop control structures. Each component owns
 * input and output buses, and code generation walks backwards from an input bus through
 * GetInputBusWire(bus).start to the producing bus to get the value that feeds it. Components
 * flagged SupportsGenerateExpression build an expression tree, while those flagged
 * SupportsGenerateCodeBlock insert instructions into a CodeBlock before a given instruction.
 * GenerateVariableReference mostly chooses between inlining the producer's expression when
 * IsUsedOnce holds and referencing the named output variable otherwise. Flags such as
 * PreventDeletion, NonMoveable and NoSubstitution limit what graph transforms may do with a
 * component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.FunctionTransforms;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Utils;

namespace Quasar.Compiler.ModularTransforms
{
    /// <summary>
    /// Class that holds subclasses of building blocks for execution graphs.
    /// </summary>
    public static class Components
    {
        /// <summary>
        /// Component represeting an input argument to a column-wise computation.
        /// </summary>
        public class InputArgument : Component
        {
            private readonly ArgumentDecl argDecl;
            public readonly int argIndex;
            public ArgumentTypes argType;

            /// <summary>
            /// Creates one output bus named and typed after the declaration and no input buses.
            /// </summary>
            internal InputArgument(LineNumberRange lineNumber, ArgumentDecl argDecl, int argIndex, ArgumentTypes argType) : base(lineNumber)
            {
                this.argDecl = argDecl;
                CreateOutputBus(argDecl.name, argDecl.type);
                this.name = argDecl.name;
                this.argIndex = argIndex;
                this.argType = argType;
                // Uses |= so that flags already set by the base constructor are kept, unlike
                // OutputArgument, which overwrites them.
                flags |= ComponentFlags.ConstantExpression;
            }

            private InputArgument() { }

            public override ExpressionTreeNode GenerateExpression()
            {
                // An input argument's value is just its variable, so the full expression and the
                // reference are the same node.
                return GenerateVariableReference(0);
            }

            public override ExpressionTreeNode GenerateVariableReference(int outputBusIndex)
            {
                // The bus index is ignored: the reference is always the argument name, typed by
                // the single output bus.
                return ExpressionTreeNodeUtils.MakeVariableRef(name, outputBuses[0].dataType);
            }

            public override string ToString()
            {
                // The placeholders are out of order on purpose: {3} (runtime type name) and {4}
                // (argType) come first, e.g. "[InputArgument, <argType>] a: inputs [[]] outputs
                // [[...]]".
                return string.Format("[{3}, {4}] {0}: inputs [[{1}]] outputs [[{2}]]", name, string.Join(", ", inputBuses.Map(i => i.ToString(true))), string.Join(", ", outputBuses.Map(o => o.ToString())), GetType().Name, argType);
            }
        }

        /// <summary>
        /// Component representing an output argument to a column-wise computation.
        /// </summary>
        public class OutputArgument : Component
        {
            private ArgumentDecl argDecl;

            public readonly int argIndex;
            public readonly ArgumentTypes argType;

            /// <summary>
            /// Creates a single input bus "in" with the declared type and no output buses.
            /// </summary>
            internal OutputArgument(LineNumberRange lineNumber, ArgumentDecl argDecl, int argIndex, ArgumentTypes argType) : base(lineNumber)
            {
                this.argDecl = argDecl;
                CreateInputBus("in", argDecl.type);
                this.name = argDecl.name;
                this.argIndex = argIndex;
                this.argType = argType;
                // Plain assignment replaces any base flags, so only FunctionParameter arguments
                // are protected from deletion and every other argument type ends with no flags at
                // all.
                flags = argType == ArgumentTypes.FunctionParameter ? ComponentFlags.PreventDeletion : 0;
            }

            private OutputArgument() { }

            /// <summary>
            /// Builds "name = source", where source is whatever reference the wired producer
            /// exposes.
            /// </summary>
            public override ExpressionTreeNode GenerateExpression()
            {
                var lhs = ExpressionTreeNodeUtils.MakeVariableRef(argDecl.name, argDecl.type);
                var rhs = GenerateVariableReference(0);
                // When the producer already exposes the argument variable itself, the assignment
                // would be a self-assignment such as x = x, so null is returned and no expression
                // is emitted.
                if (lhs.Equals(rhs))
                    return null;
                return lhs.Assign(rhs, argDecl.type);
            }

            public override ExpressionTreeNode GenerateVariableReference(int outputBusIndex)
            {
                // An output argument has no output bus of its own; its reference is taken from the
                // wired producer, and outputBusIndex is ignored. The input bus is expected to be
                // connected.
                return GetInputBusWire(inputBuses[0]).start.GetVariableReference();
            }

            public override string ToString()
            {
                return string.Format("[{3}, {4}] {0}: inputs [[{1}]] outputs [[{2}]]", name, string.Join(", ", inputBuses.Map(i => i.ToString(true))), string.Join(", ", outputBuses.Map(o => o.ToString())), GetType().Name, argType);
            }
        }

        /// <summary>
        /// Component representing a local function call. Always has one output bus.
        /// </summary>
        public class LocalFunction : Component
        {
            /// <summary>
            /// Function to wrap.
            /// </summary>
            [NonSerialized]
            public InstructionNodes.Function function;

            /// <summary>
            /// One input bus per closure variable that is not a kernel output argument, taken in
            /// the enumeration order of fields.Values and flagged IsClosureVar, plus one output bus
            /// carrying the function's type as an expression return value. GenerateCodeBlock
            /// filters with the same predicate and pairs fields with buses by position, so both
            /// places must keep the same order and filter.
            /// </summary>
            internal LocalFunction(InstructionNodes.Function function)
                : base(function.LineNumber)
            {
                this.function = function;
                inputBuses.AddRange(
                    function.descriptor.closureVars.fields.Values
                        .Where(field => !ModularOptimizationFw.IsKernelOutputArgument(field))
                        .Select(
                            (arg, index) => new BusInstance(this, index, arg.name, arg.type, BusInstance.Flags.IsClosureVar)
                        )
                );
                
                CreateOutputBus("out", function.descriptor.typeInfo, null, BusInstance.Flags.IsExprReturnValue);
                this.name = function.Name;
                // Only code-block generation is offered; GenerateExpression throws.
                flags = ComponentFlags.SupportsGenerateCodeBlock | ComponentFlags.NoSubstitution;
            }

            private LocalFunction() { }

            public override ExpressionTreeNode GenerateExpression()
            {
                throw new NotSupportedException();
            }

            public override ExpressionTreeNode GenerateVariableReference(int outputBusIndex)
            {
                return ExpressionTreeNodeUtils.MakeVariableRef(name, outputBuses[outputBusIndex].dataType);
            }

            public override void GenerateCodeBlock(CodeBlock codeBlock, InstructionNode insertBefore, Schematics schematics)
            {
                // Substitution and renaming below act on the block built from
                // function.Content.Copy(), not on function.Content itself.
                var block = new CodeBlock(function.Content.Copy());

                // Maps each closure variable name to a reference of the producer wired into the
                // matching input bus. Example: closure variable "a" fed by a producer exposing
                // "t1" gives a -> t1, so "a" in the body becomes t1. If every entry maps a name to
                // itself (a -> a), IsIdentityMapping returns true and the substitution is skipped.
                var mapping = function.descriptor.closureVars.fields.Values
                    .Where(field => !ModularOptimizationFw.IsKernelOutputArgument(field))
                    .ZipCheckLength(inputBuses, (field, bus) => new { field, bus })
                    .ToDictionary(pair => pair.field.name, pair => pair.bus.inputWire.start.GenerateRef());

                // we don't need to substitute anything in in and save the memory operations, if possible
                if (mapping.Count > 0 && !IsIdentityMapping(mapping))
                    block.SubstituteExpressions(mapping, true, true);
                // update name and context
                var copiedFunction = ((InstructionNodes.Function)block.First);
                // The first instruction of the block is the function node; it takes the
                // component's name, which may differ from the function's original name.
                copiedFunction.Name = name;
                copiedFunction.descriptor.contextName = schematics.name; // ...and finally, the schematic with the component in it encloses the local function call
                copiedFunction.UpdateExpression();
                // A no-op carrying the component's line number closes the block before it is
                // inserted ahead of insertBefore.
                block.AppendInstruction(InstructionNodes.CreateNop(lineNumber), true);
                codeBlock.InsertBlock(insertBefore, block);
            }

            /// <summary>
            /// Tests if a mapping is an identity mapping, i.e., all renames just reintroduce the name already in use.
            /// </summary>
            private static bool IsIdentityMapping(Dictionary<string, ExpressionTreeNode> mapping)
            {
                // All() on an empty dictionary returns true; the caller tests Count > 0 first, so
                // an empty mapping skips substitution anyway.
                return mapping.All(pair => pair.Value.IsVariableRefWithName(pair.Key));
            }
        }

        /// <summary>
        /// Special kind of LocalFunction that directly calls a function with one or more result value.
        /// </summary>
        public class FunctionCall : Component
        {
            public InstructionNodes.Function function;

            /// <summary>
            /// Input buses follow the descriptor's in-args and output buses its out-args, each
            /// indexed by position; the out-arg buses are flagged IsOutputBus.
            /// </summary>
            internal FunctionCall(InstructionNodes.Function function) : base(function.LineNumber)
            {
                this.function = function;
                 inputBuses.AddRange(function.descriptor.inArgs.Map((arg, index) => new BusInstance(this, index, arg.name, arg.type)));
                 outputBuses.AddRange(function.descriptor.outArgs.Map((arg, index) => new BusInstance(this, index, arg.name, arg.type, 
                     BusInstance.Flags.IsOutputBus)));
                this.name = function.Name;
                flags = ComponentFlags.SupportsGenerateExpression;
            }

            private FunctionCall() { }

            public override ExpressionTreeNode GenerateExpression()
            {
                // The call's type is the single output's type only when there is exactly one
                // output; with zero or several outputs it is Unspecified. Arguments are the
                // producers' references in input-bus order.
                var expr = ExpressionTreeNodeUtils.MakeFunctionExpr(function.Name,
                    outputBuses.Count == 1 ? outputBuses[0].dataType : QTypeInfo.Unspecified,
                    inputBuses.Map(b => GetInputBusWire(b).start.GetVariableReference()));
                // The constructor sets only SupportsGenerateExpression, so this wrapping happens
                // only if SupportsGenerateCodeBlock is added to flags elsewhere. The call is then
                // assigned to its outArgs.Length outputs whenever its result is reused and
                // expansion is not forced.
                if (!IsUsedOnce && !MustBeExpanded && (flags & ComponentFlags.SupportsGenerateCodeBlock) > 0)
                    expr = this.GenerateAssignment(expr, function.descriptor.outArgs.Length);
                return expr;
            }

            public override ExpressionTreeNode GenerateVariableReference(int outputBusIndex)
            {
                // A call used once is inlined whole into its consumer; otherwise consumers read
                // the named variable of the requested output bus.
                return this.IsUsedOnce ? this.GenerateExpression() : outputBuses[outputBusIndex].GenerateRef();
            }
        }


        /// <summary>
        /// Component representing a call of a parallel_do/serial_do function.
        /// </summary>
        public class ParallelSerialDo : Component
        {
            public enum Types
            {
                ParallelDo,
                SerialDo
            }

            public Types type;
            public FunctionDescriptor kfd; // if this is parallel_do or serial_do (!) then this references the kernel function (main kernel)

            private ParallelSerialDo() { }

            /// <summary>
            /// With createBuses, outputs are one per kernel out-arg, flagged IsOutputBus and
            /// IsKernelOutputArg. Inputs are "$datadims" at index 0, then each kernel in-arg that
            /// is not a special argument, then "$kernel" last. Example: a kernel with non-special
            /// in-args x and y gives inputs [$datadims, x, y, $kernel]. GetKernelFunction relies on
            /// "$kernel" being last. Without createBuses the component starts with no buses.
            /// </summary>
            internal ParallelSerialDo(LineNumberRange lineNumber, Types type, FunctionDescriptor kfd, bool createBuses = true) : base(lineNumber)
            {
                this.type = type;
                this.name = FunctionName;
                this.kfd = kfd;
                flags = ComponentFlags.SupportsGenerateExpression;

                var kernelArgs = kfd.inArgs.Where(KernelFunctionDefs.IsNotSpecialArg).ToArray();
                    // do not include datadims, kernel, and self
                if (createBuses) {
                    outputBuses.AddRange(
                        kfd.outArgs.Map(
                            (arg, index) =>
                                new PrivateBusInstance(this, index, arg,
                                    BusInstance.Flags.IsOutputBus | BusInstance.Flags.IsKernelOutputArg)));
                    CreateInputBus("$datadims", QTypeInfo.Unspecified);
                    foreach (var arg in kernelArgs)
                        inputBuses.Add(new PrivateBusInstance(this, inputBuses.Count, arg));
                    CreateInputBus("$kernel", QTypeInfo.Lambda_expr);
                }
            }

            /// <summary>
            /// Appends an extra output whose index is the current output count. It has IsOutputBus
            /// but not IsKernelOutputArg, and it records the given bus as its Dependency.
            /// </summary>
            public BusInstance CreateDependentOutputBus(ArgumentDecl argDecl, BusInstance dependency) {
                var bus = new PrivateBusInstance(this, outputBuses.Count, argDecl, BusInstance.Flags.IsOutputBus) {
                    Dependency = dependency
                };
                outputBuses.Add(bus);
                return bus;
            }

            private static bool IsPassedByRef(QTypeInfo typeInfo)
            {
                // True for matrix types unless they carry the literal access modifier.
                return Utils_II.IsMatrixType(typeInfo) && !typeInfo.access_modifier.HasFlag(AccessModifiers.literal);
            }

            /// <summary>
            /// Appends at the end of the input list. Called after the constructor has built the
            /// buses, the new bus lands after "$kernel", which then is no longer the last input
            /// read by GetKernelFunction.
            /// </summary>
            public BusInstance CreateInputBus(ArgumentDecl argDecl, BusInstance.Flags flags = BusInstance.Flags.None)
            {
                var bus = new PrivateBusInstance(this, inputBuses.Count, argDecl, flags);
                inputBuses.Add(bus);
                return bus;
            }

            public ArgumentDecl GetArgDeclForInputBus(BusInstance bus)
            {
                // Yields null for any bus that is not a PrivateBusInstance, and for a null bus.
                return (bus as PrivateBusInstance)?.argDecl;
            }

            public ArgumentDecl GetArgDeclForOutputBus(BusInstance bus) {
                return (bus as PrivateBusInstance)?.argDecl;
            }

            /// <summary>
            /// Bus subclass that keeps the full ArgumentDecl next to the name and type stored by
            /// BusInstance, so the declaration can be recovered from a bus.
            /// </summary>
            private sealed class PrivateBusInstance : BusInstance
            {
                public ArgumentDecl argDecl;

                public PrivateBusInstance(ParallelSerialDo component, int index, ArgumentDecl argDecl, Flags flags = Flags.None)
                    : base(component, index, argDecl.name, argDecl.type, flags)
                {
                    this.argDecl = argDecl;
                }

                private PrivateBusInstance() { }
            }

            public string FunctionName
            {
                // Any type other than ParallelDo maps to "serial_do".
                get { return type == Types.ParallelDo ? "parallel_do" : "serial_do"; }
            }

            public override string ToString()
            {
                return string.Format("{0}: {1}", base.ToString(), type);
            }

            public override bool IsUsedOnce
            {
                // Never reports single use, so GenerateVariableReference always returns the named
                // output reference and the call is never inlined into its consumers.
                get { return false; }
            }

            public ExpressionTreeNode GetInputValue(int index) {
               // Returns null for an unwired input instead of failing.
               return GetInputBusWire(inputBuses[index]) != null ? GetInputBusWire(inputBuses[index]).start.GenerateRef() : null;
            }

            public override ExpressionTreeNode GenerateExpression()
            {
                // Unwired inputs become a variable reference "null", so each argument keeps the
                // position of its bus.
                var parallelDoCall = ExpressionTreeNodeUtils.MakeFunctionExpr(FunctionName,
                    outputBuses.Count == 1 ? outputBuses[0].dataType : QTypeInfo.Unspecified,
                    inputBuses.Select(b => GetInputBusWire(b) != null ? GetInputBusWire(b).start.GetVariableReference() : ExpressionTreeNodeUtils.MakeVariableRef("null")).ToArray());
                // Assignment is added only when the kernel has outputs and the first
                // outArgs.Length output buses all carry IsKernelOutputArg. Dependent outputs added
                // later lack that flag but sit after them, so Take leaves them out: with 2 kernel
                // outputs and 1 dependent output, only the first two are checked.
                if (kfd.outArgs.Length > 0 && outputBuses.Take(kfd.outArgs.Length).All(b => (b.flags & BusInstance.Flags.IsKernelOutputArg) > 0)) // if this parallel_do is a result value of the schematics, then assign the return value to compatible function output arguments of this schematics
                    parallelDoCall = GenerateAssignment(parallelDoCall, kfd.outArgs.Length);
                return parallelDoCall;
            }


            public override ExpressionTreeNode GenerateVariableReference(int outputBusIndex)
            {
                // Because IsUsedOnce is always false here, this always returns the output bus
                // reference.
                return this.IsUsedOnce ? this.GenerateExpression() : outputBuses[outputBusIndex].GenerateRef();
            }

            public LocalFunction GetKernelFunction() {
                // Reads the wire into the last input bus ("$kernel" when the constructor built the
                // buses) and returns its producer if that is a LocalFunction. It returns null when
                // the input is unwired or the producer has another type.
                return (GetInputBusWire(inputBuses.Last()))?.start.component as LocalFunction;
            }
        }

        /// <summary>
        /// Component holding a standalone expression referencing input and potentially output buses.
        /// </summary>
        public class Expression : Component
        {
            public ExpressionTreeNode expr;

            /// <summary>
            /// Only stores the expression and the flag; no buses are created here.
            /// </summary>
            internal Expression(LineNumberRange lineNumber, ExpressionTreeNode expr) : base(lineNumber)
            {
                this.expr = expr;
                flags = ComponentFlags.SupportsGenerateExpression;
            }

            protected Expression() { }

            public override object Clone()
            {
                var n = (Expression)base.Clone();
                // The tree is deep-copied, so substitutions on the clone's expr do not reach the
                // original's tree.
                n.expr = expr.DeepCopy();
                return n;
            }

            public override string ToString()
            {
                // The "[=] " marker appears only when SupportsGenerateCodeBlock is set.
                return string.Format("{0} :expr: {1}'{2}'", base.ToString(),
                    (flags & ComponentFlags.SupportsGenerateCodeBlock) > 0 ? "[=] " : string.Empty, expr);
            }

            public override ExpressionTreeNode GenerateExpression()
            {
                // Maps each input bus name to its producer's reference, or to "null" when the bus
                // is unwired. Example: for expr "a + b", with a fed by a producer exposing t3 and
                // b unwired, the result is "t3 + null".
                var mapping = new Dictionary<string, ExpressionTreeNode>();
                foreach (var bus in inputBuses) {
                    var wire = GetInputBusWire(bus);
                    if (wire == null)
                        mapping[bus.name] = ExpressionTreeNodeUtils.MakeVariableRef("null");
                    else
                        mapping[bus.name] = wire.start.GetVariableReference();
                }

                // Substitution runs on a deep copy so the stored expr keeps the bus names and can
                // be generated again.
                var expr = this.expr.DeepCopy();
                CodeBlock.SubstituteExpressions(mapping, expr, false, false); // replace previously linked in variable references into the call HEAD position variable references (we are already in the sub-schematics here!)
                // The expression is wrapped in an assignment only when GenerateAssignment is set
                // and the result is either reused or must be expanded. The number of targets is
                // the count of outputs flagged IsOutputBus.
                if ((!this.IsUsedOnce || this.MustBeExpanded) && (flags & ComponentFlags.GenerateAssignment) > 0) // MustBeExpanded is true, if this gets called for a multi-valued component in expression generation mode (non CodeBlock)
                    expr = this.GenerateAssignment(expr, outputBuses.Count(b => (b.flags & BusInstance.Flags.IsOutputBus) > 0));
                return expr;
            }

            public override void RenameBuses(Func<BusInstance, string> renamer, Dictionary<string, ExpressionTreeNode> mapping)
            {
                base.RenameBuses(renamer, mapping);
                // After the base class renames the buses, the same name mapping is applied to the
                // stored expr so that it refers to the new bus names.
                CodeBlock.SubstituteExpressions(mapping, expr, false, true);
            }

            public override ExpressionTreeNode GenerateVariableReference(int outputBusIndex)
            {
                // A single-use expression is inlined into its consumer; otherwise the named output
                // variable is referenced.
                return IsUsedOnce ? GenerateExpression() : outputBuses[outputBusIndex].GenerateRef();
            }
        }

        /// <summary>
        /// Component representing a code attribute.
        /// </summary>
        public class CodeAttribute : Expression
        {
            protected CodeAttribute() { }

            public CodeAttribute(LineNumberRange lineNumber, ExpressionTreeNode expr)
                : base(lineNumber, expr)
            {
                // Code attributes are never deleted. The expression is parsed into a
                // CodeFactory.CodeAttribute only to read its name: any attribute not named "meta"
                // is also pinned in place.
                flags |= ComponentFlags.PreventDeletion;
                var attr = new Quasar.Compiler.CodeFactory.CodeAttribute(expr);
                if (attr.name != "meta")
                    flags |= ComponentFlags.NonMoveable;
            }
        }

        public class KernelFusionBarrier : Components.CodeAttribute
        {
            private KernelFusionBarrier() { }

            public KernelFusionBarrier(LineNumberRange lineNumber, ExpressionTreeNode expr)
                : base(lineNumber, expr)
            {
                // Unlike a plain CodeAttribute, a fusion barrier is NonMoveable even when its
                // attribute is named "meta".
                flags |= ComponentFlags.NonMoveable;
            }
        }

        /// <summary>
        /// Component representing a keyword that is directly injected into the AST
        /// during code generation.
        /// </summary>
        public class Keyword : Component
        {
            InstructionNode instruction;

            public Keyword(InstructionNode instruction) : base(instruction.LineNumber)
            {
                // Plain assignment replaces the base flags: a keyword is emitted only as code, and
                // is never moved or deleted.
                this.flags = ComponentFlags.SupportsGenerateCodeBlock | ComponentFlags.NonMoveable | ComponentFlags.PreventDeletion;
                this.instruction = instruction;
            }

            private Keyword() { }

            public override ExpressionTreeNode GenerateExpression()
            {
                // A keyword has no value, so both expression generation and references throw.
                throw new InvalidOperationException();
            }

            public override ExpressionTreeNode GenerateVariableReference(int outputBusIndex)
            {
                throw new InvalidOperationException();
            }

            public override void GenerateCodeBlock(CodeBlock codeBlock, InstructionNode insertBefore, Schematics schematics)
            {
                // A clone of the stored instruction is inserted, not the stored node itself.
                codeBlock.PrependInstruction(ref insertBefore, instruction.Clone());
            }
        }

        /// <summary>
        /// Component representing a composite ast node.
        /// </summary>
        public class ControlStructureComponent : Component
        {
            private Schematics subSchematics;
            private ControlStructure controlStructure;

            /// <summary>
            /// The line range runs from the start of the structure's first instruction to the end
            /// of its last one. |= keeps the base flags.
            /// </summary>
            public ControlStructureComponent(Schematics subSchematics, ControlStructure controlStructure, string name) : base(new LineNumberRange(controlStructure.first.LineNumber.start, controlStructure.last.LineNumber.end)) {
                this.subSchematics = subSchematics;
                this.controlStructure = controlStructure;
                this.name = name;
                flags |= ComponentFlags.SupportsGenerateCodeBlock | ComponentFlags.HasSubschematics;
            }

            private ControlStructureComponent() { }

            public ControlStructureTypes Type {
                get { return controlStructure.Type; }
            }

            public override void GenerateCodeBlock(CodeBlock codeBlock, InstructionNode insertBefore, Schematics schematics)
            {
                // Only for loops are generated; any other control structure type throws
                // NotImplementedException.
                switch (this.controlStructure.Type)
                {
                    case ControlStructureTypes.ForLoop:
                    {
                        var block = new CodeBlock(true);
                        var forLoop = (ForLoop) this.controlStructure;

                        var headLineNumber = forLoop.first.LineNumber;
                        // For each input bus whose producer reference is not a plain variable with
                        // the bus's own name, "busName = producerRef" is emitted at the loop head
                        // before the loop. This lets the loop body, generated from subSchematics,
                        // use the bus names directly. Example: bus "n" fed by "t5" emits "n = t5",
                        // while bus "n" fed by "n" emits nothing.
                        foreach (var bus in inputBuses)
                        {
                            string varRef;
                            if (!GetInputBusWire(bus).start.GetVariableReference().IsVariableRef(out varRef) ||
                                varRef != bus.name)
                            {
                                // The postfix builder takes the target first, then the value, then
                                // the assignment operator.
                                var builder = new PostFixExpressionBuilder();
                                builder.variableRef(bus.name, bus.dataType);
                                builder.val(GetInputBusWire(bus).start.GetVariableReference());
                                builder.op(OperatorTypes.OP_ASSIGN, bus.dataType);
                                block.AppendExpressionInstruction(headLineNumber, builder);
                            }
                        }

                        // The loop is rebuilt from the original iterator, bounds and step, with
                        // the head's line number.
                        var forLoopInst = new ForLoop(forLoop.iteratorNode, forLoop.lowerboundNode, forLoop.upperboundNode, forLoop.stepValue,
                            (int)headLineNumber.start, headLineNumber, false);
                        var codeBlockForLoopBody = this.subSchematics.GenerateCodeBlock(false);
                        // Every instruction of the generated body block except the last is
                        // appended to the loop.
                        forLoopInst.Append(codeBlockForLoopBody.Range.WithoutLast);
                        
                        // The result is the input assignments followed by the loop, inserted as
                        // one block before insertBefore.
                        block.AppendBlock(new CodeBlock(forLoopInst.Range));
                        codeBlock.InsertBlock(insertBefore, block);
                        break;
                    }
                    default:
                        throw new NotImplementedException();
                }
            }

            public override ExpressionTreeNode GenerateExpression() {
                throw new NotSupportedException();
            }

            public override ExpressionTreeNode GenerateVariableReference(int outputBusIndex) {
                // Outputs of a control structure are always referenced by name and never inlined.
                return outputBuses[outputBusIndex].GenerateRef();
            }

            public override Schematics GetSubschematics()
            {
                return subSchematics;
            }

            public static implicit operator ForLoop(ControlStructureComponent self) {
                // The cast throws InvalidCastException when the wrapped control structure is not a
                // ForLoop.
                return (ForLoop) self.controlStructure;
            }
        }
    }
}
