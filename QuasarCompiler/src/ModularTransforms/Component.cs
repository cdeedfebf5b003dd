/*
 * Base class for schematic nodes. Each node keeps ordered input and output buses, where a bus's
 * index equals its position in its list, and the wires attached to them. Subclasses turn the node
 * into expression trees, and GenerateAssignment helps by writing results into variables named
 * after the output buses. Predicates such as IsUsedOnce and IsResultUnused combine the output
 * buses' counters, the node's flags and the wiring. Destroy nulls every collection, so nothing
 * that touches buses or wires may run on the node afterwards.
 */
using System;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;

using Quasar.Computations;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory;
using Quasar.TypeSystem;
using static Quasar.Compiler.ModularTransforms.Components;

using Gdk;

namespace Quasar.Compiler.ModularTransforms
{
    public abstract class Component : ICloneable{
        public string name;
        public int sequenceIndex;
        public LineNumberRange lineNumber;
		public Rectangle rectangle;

		public List<BusInstance> inputBuses = new List<BusInstance>();
		public List<BusInstance> outputBuses = new List<BusInstance>();
		public List<Wire> inputWires = new List<Wire>();
		public List<Wire> outputWires = new List<Wire>();
        
        public abstract ExpressionTreeNode GenerateExpression();
        public abstract ExpressionTreeNode GenerateVariableReference(int outputBusIndex);
        
		public Component(LineNumberRange lineNumber){
			this.lineNumber = lineNumber;
		}

		protected Component(){
		}

		public ComponentFlags flags{get;set;}
        
		public override string ToString(){
			return String.Format("[{3}] {0}: inputs [[{1}]] outputs [[{2}]] flags {4}",
				name,
                String.Join(", ", inputBuses.Map(i => i.ToString(true))),
                String.Join(", ", outputBuses.Map(o => o.ToString())),
                this.GetType().Name,
                this.flags
            );
		}

        [Conditional("DEBUG")]
        public void Print(TextWriter writer) {
			writer.WriteLine(this.ToString());
		}
        [Conditional("DEBUG")]
        public void Print() {
        }

		public BusInstance CreateOutputBus(string name, QTypeInfo typeInfo, BusInstance dependency = null, BusInstance.Flags flags = BusInstance.Flags.None){
			// The index is the current count, so the first bus gets 0. IsOutputBus is always added
			// to the caller's flags.
			var bus = new BusInstance(this, outputBuses.Count, name, typeInfo, BusInstance.Flags.IsOutputBus | flags);
			bus.Dependency = dependency;
			outputBuses.Add(bus);
			return bus;
		}

		public BusInstance CreateInputBus(string name, QTypeInfo typeInfo, BusInstance.Flags flags = BusInstance.Flags.None){
			var bus = new BusInstance(this, inputBuses.Count, name, typeInfo, flags);
			inputBuses.Add(bus);
			return bus;
		}

        /// <summary>
        /// Buses after the removed one move down one index so indices keep matching list positions.
        /// For example, removing index 1 from buses 0, 1 and 2 turns the old index 2 into 1.
        /// </summary>
        static void RemoveBus(List<BusInstance> buses, BusInstance bus){
            foreach(var busInstance in buses)
                if(busInstance.index > bus.index)
                    busInstance.index--;
            buses.Remove(bus);
        }

        public void RemoveInputBus(BusInstance bus){
            RemoveBus(inputBuses, bus);
        }

        public void RemoveOutputBus(BusInstance bus){
            RemoveBus(outputBuses, bus);
        }

		public BusInstance GetInputBusByName(string name){
			return inputBuses.Find(b => b.name == name);
		}

		public BusInstance GetOutputBusByName(string name){
			return outputBuses.Find(b => b.name == name);
		}

		public virtual bool IsUsedOnce{
			get{
                // The checks are: exactly one output bus, used exactly once, deletion not
                // prevented, the node is not an InputArgument, and no output wire ends at an
                // OutputArgument.
                return outputBuses.Count == 1 && outputBuses[0].counter == 1 && 
                    (flags & ComponentFlags.PreventDeletion) == 0 &&
                    !(this is InputArgument) &&
					!outputBuses.SelectMany(b => GetOutputBusWires(b)).Any(w => w.end.component is OutputArgument)
				;
			}
		}

        public bool MustBeExpanded {
            get {
                // The count check runs first, so Single cannot throw.
                return outputWires.Count == 1 && (outputWires.Single().end.component.flags & ComponentFlags.NoSubstitution) > 0;
            }
        }

		public bool IsResultUnused{
			get{
                // All returns true on an empty list, so a node with no output buses counts as
                // unused unless one of the other two checks excludes it.
                return outputBuses.All(b => b.counter == 0) &&
                    !(this is OutputArgument) &&
                    (flags & ComponentFlags.HasSideEffects) == 0
                ;
			}
		}

		public bool IsDestroyed{
			get{
                return flags.HasFlag(ComponentFlags.Destroyed);
			}
		}

		public void Destroy(){
			inputBuses = null;
			outputBuses = null;
			inputWires = null;
			outputWires = null;
			// Assignment replaces every earlier flag rather than adding Destroyed to them.
			flags = ComponentFlags.Destroyed;
		}

        public Wire GetInputBusWire(BusInstance b){
            return b.inputWire;
        }

		public IEnumerable<Wire> GetOutputBusWires(BusInstance b){
			// Matching uses reference identity, not equality, against the wire's start bus.
			return this.outputWires.Where(w => ReferenceEquals(w.start, b));
		}

        protected ExpressionTreeNode GenerateAssignment(ExpressionTreeNode expr, int numOutputs){
            // With 0 outputs the bare expression is returned. With 1, the expression is assigned
            // to the first bus's variable. With more, the builder pushes a variable reference for
            // each of the first numOutputs buses, combines them with referencer, then assigns the
            // value. For numOutputs 2 that is ref0, ref1, referencer(2), val, assign.
            switch(numOutputs){
            case 0:
                return expr;
            case 1:
                return this.outputBuses[0].name.MakeVariableRef(expr.TypeInfo).Assign(expr);
            default:
                var pf = new PostFixExpressionBuilder();
                foreach(var o in this.outputBuses.Take(numOutputs)) {
                    pf.variableRef(o.name, o.dataType);
                }
                pf.referencer(numOutputs);
                pf.val(expr);
                pf.assign(expr.TypeInfo);
                return pf;
            }
        }

        public virtual void RenameBuses(Func<BusInstance, string> renamer, Dictionary<string,ExpressionTreeNode> mapping){
            foreach(var bus in this.inputBuses.Concat(this.outputBuses)) {
                var busPin = renamer(bus);
                // The mapping key is the bus's old name, read before the rename. If two buses
                // share a name, the later one's entry overwrites the earlier one's.
                mapping[bus.name] = busPin.MakeVariableRef(bus.dataType);
                bus.name = busPin;
            }
        }

        public virtual void GenerateCodeBlock(CodeBlock codeBlock, InstructionNode insertBefore, Schematics schematics) {
        }

        public virtual Schematics GetSubschematics(){
            return null;
        }

        #region ICloneable implementation

        public virtual object Clone() {
            // MemberwiseClone is shallow, so the copy shares its bus and wire lists with the
            // original.
            return this.MemberwiseClone();
        }

        #endregion
	}
}
