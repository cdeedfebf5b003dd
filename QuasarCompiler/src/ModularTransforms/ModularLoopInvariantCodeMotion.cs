/*
 * Moves calls to uninit and size out of a component's subschematics and into the enclosing
 * schematic. Process scans each subschematic from its start, skipping argument components and
 * assertions, and stops at the first remaining component that reads from anything but an input
 * argument. PromoteComponent moves a candidate only when all of its inputs come from non-iterator
 * input arguments. The moved component then feeds a new input bus on the parent component, and a
 * new InputArgument takes its place inside the subschematic.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;

using Quasar.Compiler;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.ModularTransforms
{
	[ModularTransform("ModularLoopInvariantCodeMotion")]
	[Description("Moves invariant code outside a loop")]
	internal class ModularLoopInvariantCodeMotion: ModularTransformBase
	{
		public ModularLoopInvariantCodeMotion()
		{
		}

		public override bool Process(ModularTransformData mtd)
		{
			bool modified = false;
			foreach (var compamnd in mtd.schematics.components.GetNodeEnumerator(true))
			{
				var component = compamnd.Value;
				if (component.flags.HasFlag(ComponentFlags.HasSubschematics))
				{
					foreach (var subcompamnd in component.GetSubschematics().components.GetNodeEnumerator(true))
					{
						var subcomponent = subcompamnd.Value;
						if (subcomponent is Components.InputArgument || subcomponent is Components.OutputArgument)
							continue;
						
						var expr = subcomponent as Components.Expression;
						// Only uninit and size calls are moved. A failed promotion returns false
						// and the scan goes on.
						if (expr != null && (expr.expr.IsFunction("uninit") || expr.expr.IsFunction("size")))
						{
							modified |= PromoteComponent(subcompamnd, compamnd, component.GetSubschematics(), mtd.schematics);
						}
						else if (expr != null && expr.expr.IsFunction("assert"))
						{
							// Assertions do not stop the motion of the components that follow them.
						}
						else if (!subcomponent.inputWires.All(wire => wire.start.component is Components.InputArgument))
							break;
					}
				}
			}
			return modified;
		}

		private bool PromoteComponent(LinkedListNode<Component> node, 
			LinkedListNode<Component> parentNode, Schematics schematics, Schematics parentSchematics)
		{
			var component = node.Value;
			// Each input wire is traced through its argument's argIndex to the wire that feeds the
			// matching input bus of the parent, so that outer source can be wired straight to the
			// component once it moves. Wires from loop iterators are dropped here.
			var connect = component.inputWires.
				Select(wire => new { inputArg = wire.start.component as Components.InputArgument, end = wire.end}).
				Where(wire => wire.inputArg != null && wire.inputArg.argType != ArgumentTypes.LoopIterator).
				Select(wire => new { inputArg = wire.inputArg, end = wire.end, start = parentNode.Value.GetInputBusWire(parentNode.Value.inputBuses[wire.inputArg.argIndex]).start }).
				ToArray();
			// An input from a non-argument or from the loop iterator makes the counts differ, and
			// the component is left as it was.
			if (connect.Length != component.inputWires.Count)
				return false;
			
			Wire[] outputs = component.outputWires.ToArray();
			schematics.Unconnect(component.inputWires.ToArray());
			schematics.Unconnect(outputs);
			
			// argIndex is the parent's input bus count before CreateInputBus adds a bus. With
			// three existing buses and an output named "sz", the new argument is "sz$3" at index
			// 3.
			int argIndex = parentNode.Value.inputBuses.Count;
			var decl = new Computations.ArgumentDecl(component.outputBuses[0].name + "$" + argIndex, component.outputBuses[0].dataType);
			Components.InputArgument arg = new Components.InputArgument(component.lineNumber, decl, argIndex, ArgumentTypes.FunctionParameter);
			
			schematics.components.AddBefore(node, arg);
			schematics.components.Remove(node);
			
			foreach (var wire in connect)
				parentSchematics.Connect(wire.start, wire.end);
			
			foreach (var wire in outputs)
				schematics.Connect(arg.outputBuses[0], wire.end);
				
			// Only outputBuses[0] is carried outward. It drives the new input bus on the parent,
			// and the component sits just before the parent in the list.
			parentSchematics.components.AddBefore(parentNode, component);
			BusInstance busInstance = parentNode.Value.CreateInputBus(decl.name, decl.type, BusInstance.Flags.None);
			parentSchematics.Connect(component.outputBuses[0], busInstance);
			
			return true;
		}
	}
}
