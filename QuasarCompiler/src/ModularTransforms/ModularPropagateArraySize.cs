/*
 * Records a size expression for each input of every single-output expression component and
 * rewrites that component's expression with the shared PropagateArraySize helpers. Components are
 * visited in list order while a name-to-bus context grows, first from the input arguments and then
 * from each visited component's outputs. A rewritten component is rewired from that context. The
 * collected sizes stay in schematics.arraySizes, and groups of variables that share a size are
 * logged when anything changed.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.ComponentModel;

using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.ModularTransforms
{
	[ModularTransform("Propagate array size")]
	[Description("Propagates size information from array to array. This is a preparation step that allows detecting arrays with potentially unknown but equal dimensions.")]
	public class ModularPropagateArraySize: ModularTransformBase
	{
		public ModularPropagateArraySize()
		{
		}

		public override bool Process(ModularTransformData mtd)
		{
			bool modified = false;
			var sizeDict = mtd.schematics.arraySizes;

			// Outputs are added to the context only after their component is handled, so a
			// component can see only producers listed before it.
			Context context = new Context(mtd.schematics);	
			foreach (var argument in mtd.schematics.components.OfType<Components.InputArgument>())
				foreach (BusInstance busInstance in argument.outputBuses)
					context.Add(busInstance.name, busInstance);

			foreach (var component in mtd.schematics.components)
			{
				var expr = component as Components.Expression;
				if (expr != null && expr.outputBuses.Count == 1)
				{
					string functionName;
					string outputBusName = expr.outputBuses[0].name;
					ExpressionTreeNode outputExpr = expr.expr;
					bool mod = false;

					// Maps each input bus name to the variable its wire comes from, so the copied
					// expression reads the source names instead of local bus names.
					var dict = expr.inputBuses.ToDictionary(b => b.name, b => component.GetInputBusWire(b).start.GetVariableReference());

					foreach (var bus in expr.inputBuses)
					{
						ExpressionTreeNode sizeExpr = ExpressionTreeNodeUtils.MakeFunctionExpr("size",
							GetSizeType(bus.dataType),
							new [] { expr.GetInputBusWire(bus).start.GetVariableReference() }
						);
						CodeFactory.Transforms.PropagateArraySize.SubstituteAllocationDimensions(sizeDict, sizeExpr, mtd.contextProvider);
						// Each entry is size() of the source variable with allocation dimensions
						// substituted. It is stored under the input bus name and overwrites any
						// earlier entry of that name.
						sizeDict[bus.name] = sizeExpr;
					}
			
					// Working on a deep copy leaves expr.expr untouched unless a change is
					// reported.
					outputExpr = outputExpr.DeepCopy();
					CodeFactory.CodeBlock.SubstituteExpressions(dict, outputExpr, false, false);

					if (outputExpr.IsFunction(out functionName))
					{
						mod = CodeFactory.Transforms.PropagateArraySize.ProcessAllocationInstruction(sizeDict, functionName, outputBusName, outputExpr, mtd.contextProvider);
					}
					else
					{
						mod = CodeFactory.Transforms.PropagateArraySize.SubstituteAllocationDimensions(sizeDict, outputExpr, mtd.contextProvider);
					}
	
					modified |= mod;

					if (mod)
					{
						expr.expr = outputExpr;
						// After a change all input wiring is rebuilt: the old wires and buses go,
						// then one bus is connected for each distinct variable or array name the
						// new expression reads.
						mtd.schematics.Unconnect(component.inputWires.ToArray());
						component.inputBuses.Clear();

						foreach (var access in CodeFactory.CodeBlock.EnumVariableAccesses(expr.expr).Where(access => access.IsVariableRef() || access.IsArrayIndexer()))
						{
							string name = access.GetVariableName();
							if (expr.GetInputBusByName(name) != null)
								continue;
							
							BusInstance bus;
							if (!context.LookupVariable(name, out bus))
							{
								// This should only happen if the code is processed out of order
								throw new GenericCompilerException("Internal error in ModularPropagateArraySize: the component order is not correct.");
							}
							
							mtd.schematics.Connect(bus, expr.CreateInputBus(name, bus.dataType, BusInstance.Flags.None));
						}
					}
				}

				foreach (var busInstance in component.outputBuses)
					context.Add(busInstance.name, busInstance);
			}

			if (modified)
			{
				// Entries are grouped by the text of their size expression, and the names in each
				// group are sorted and numbered from 1. For example, a and b sharing one size are
				// logged as "1. a" and "2. b".
				foreach (var grp in sizeDict.GroupBy(g => g.Value.ToString(), g => g.Key))
				{
					mtd.log.Log("The following variables have {0} as size:", grp.Key);
					mtd.log.Log(
						"{0}\n",
						string.Join("\n", grp.OrderBy(w => w).Select((val, index) => (1 + index) + ". " + val))
					);
				}
			}
			
			return modified;
		}
		
		private static QTypeInfo GetSizeType(QTypeInfo dataType)
		{
			// One-dimensional types get a size vector of length 1 plus GetMSB of sizeFlags. All
			// other types get a vector of length max_dims.
			if (dataType.max_dims == 1)
				return TypeUtils.VectorType(1 + Unsafe.GetMSB((uint) dataType.sizeFlags), true);
			else
				return TypeUtils.VectorType(dataType.max_dims, true);
		}
	}
}
