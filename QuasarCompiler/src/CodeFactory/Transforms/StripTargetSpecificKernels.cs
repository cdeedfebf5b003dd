/*
 * Removes debug-only instructions and duplicate-named local kernel functions from a code block,
 * then recurses into the body of each local function it keeps. Instructions between
 * dbg_optimized_region_start and dbg_optimized_region_end are erased along with both markers.
 * dbg_parallel_do and dbg_serial_do attributes are rebuilt into the expression they carry. Nops
 * are eliminated only in a range where something was erased.
 */
using System.Collections.Generic;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.TypeSystem;
using System.Linq;

namespace Quasar.Compiler.CodeFactory.Transforms {
	[CodeBlockTransform("Strip target specific kernels", "STRIP")]
	public class StripTargetSpecificKernels : ICodeBlockTransform {

		public CodeBlockTransformFlags Flags {
			get {
				return CodeBlockTransformFlags.None;
			}
		}

		public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider) {
			return Validity.Valid;
		}

		private static bool IsKernelOrDeviceFunction(InstructionNodes.Function function) {
			return function.descriptor.functionType == FunctionTypes.KernelFunction || function.descriptor.functionType == FunctionTypes.KernelFunction;
		}

		public bool Transform(CodeBlock cb, IContextProvider contextProvider) {
			bool changed = false;
			bool changed2 = false;
			var kernelCollisionSet = new HashSet<InstructionNodes.Function>(cb.EnumLocalFunctions().Where(IsKernelOrDeviceFunction)
				.GroupBy(function => function.Name, function => function).Select(group => group.Last()));
			bool debugOnly = false;
			foreach (var instr in cb.Range) {
				// This value is taken from the flag before the switch, so the end marker is still
				// erased. The start marker sets it explicitly.
				bool eraseInstr = debugOnly;
				if (instr.Type == InstructionTypes.II_EXPRESSION) {
					if (instr.Expr.IsCodeAttribute()) {
						var attr = new CodeAttribute(instr.Expr);
						switch (attr.name) {
							case "dbg_parallel_do":
							case "dbg_serial_do":
								var foreachNode = instr.Expr;
								// The attribute's expr parameter replaces the node's contents in
								// place, and the instruction survives even inside a debug-only
								// region.
								var foreachExpr = ExpressionCompiler.CompileExpression((string)attr.@params["expr"]);
								foreachNode.CopyFrom(ExpressionTree.Build(foreachExpr, null,
									contextProvider == null ? null : contextProvider.TypeResolver,
									contextProvider == null ? null : contextProvider.TypeCache
								));
								eraseInstr = false;
								break;
							case "dbg_optimized_region_start":
								eraseInstr = true;
								debugOnly = true;
								break;
							case "dbg_optimized_region_end":
								debugOnly = false;
								break;
						}
					}
				}

				if (eraseInstr) {
					instr.Erase();
					changed2 = true;
					changed = true;
				}
			}

			foreach (var function in cb.EnumLocalFunctions()) {
				if (IsKernelOrDeviceFunction(function) && !kernelCollisionSet.Contains(function)) {
					cb.RemoveRange(function.Content);
					changed = true;
					continue;
				}
				// The function body is pushed as the current range for the recursive call, and
				// finally pops it even if the call throws.
				try {
					cb.PushRange(function.Body);
					changed |= Transform(cb, contextProvider);
				}
				finally {
					cb.PopRange();
				}
			}

			if (changed2)
				cb.EliminateNops(false);

			return changed;
		}
	}
}
