/*
 * Replaces calls in a code block with a renamed copy of the called function's body, placed before
 * the calling instruction. Transform walks call sites from functionCallProvider and fetches each
 * body through functionContentProvider. It gives written variables, some parameters, outputs and
 * nested functions fresh locals, and turns returns into jumps to the end. Each argument is either
 * bound by an assignment or substituted as an expression. Left-hand sibling expressions that
 * HasSideEffects does not rule out are moved into temporaries, and the call node is replaced by
 * the output. Passes repeat until one inlines nothing, then `x = x` assignments are removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Utils;

namespace Quasar.Compiler.CodeFactory.Transforms {
	[CodeBlockTransform("Function inlining", "INLINE")]
	public class FunctionInlining : ICodeBlockTransform {
		/// <summary>
		/// Maps a function name to its body block, whose first instruction must be a Function node.
		/// A null result means the body is unavailable.
		/// </summary>
		protected Func<string, CodeBlock> functionContentProvider;
		protected TypeResolverDelegate typeResolver;
		protected TypeCache typeCache;
		/// <summary>
		/// When true, a call whose body cannot be found has its `$inline` wrapper replaced by the
		/// plain function name and a warning is shown. Otherwise the call is left untouched.
		/// </summary>
		protected bool dissolveInlineMacros;
		/// <summary>
		/// Receives the name of each inlined function, duplicates included. The constructor may set
		/// it to null, in which case nothing is recorded.
		/// </summary>
		protected List<string> inlinedFunctions = new List<string>();
		/// <summary>
		/// Pairs of call expression and owning instruction. When null, Transform builds a default
		/// lazy query on its first run and keeps it for later runs.
		/// </summary>
		protected IEnumerable<CodeBlock.EnumByInstructionResult> functionCallProvider;

		/// <summary>
		/// Suffix handed to AddUniqueLocalVariable for every renamed local: "_inline" or empty.
		/// </summary>
		public string INLINE_POSTFIX;

		public FunctionInlining(Func<string, CodeBlock> functionContentProvider, TypeResolverDelegate typeResolver, TypeCache typeCache, bool dissolveInlineMacros, bool useVariablePostfix, List<string> inlinedFunctions, IEnumerable<CodeBlock.EnumByInstructionResult> functionCallProvider = null) {
			this.functionContentProvider = functionContentProvider;
			this.typeResolver = typeResolver;
			this.typeCache = typeCache;
			this.dissolveInlineMacros = dissolveInlineMacros;
			this.functionCallProvider = functionCallProvider;
			this.inlinedFunctions = inlinedFunctions;
			this.INLINE_POSTFIX = useVariablePostfix ? "_inline" : string.Empty;
		}

		public CodeBlockTransformFlags Flags {
			get { return CodeBlockTransformFlags.None; }
		}

		#region ICodeBlockTransform Members
		/// <summary>
		/// Applicability is decided per call site inside Transform, so the block as a whole is
		/// accepted.
		/// </summary>
		public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider) {
			return Validity.Valid;
		}

		public bool Transform(CodeBlock cb, IContextProvider contextProvider) {
			if (this.functionCallProvider == null) {
				// Children-first visiting yields inner calls before outer ones. Because the query
				// is lazy, each pass of the retry loop sees the block as it is after the previous
				// inlinings.
				this.functionCallProvider = cb.Range.Where(ins => !ins.IsNop() && ins.Expr != null).Where(ins => !ins.IsReduction()).SelectMany(ins => cb.EnumFunctionCalls(ins.Expr, "$inline", ExpressionTreeNode.VisitingStrategy.ChildrenFirst), (ins, node) => new CodeBlock.EnumByInstructionResult(node, ins));
			}

			bool transformed = false;
			bool retryTransform = true;
			// A pass that inlines at least one call asks for another pass. The loop ends after a
			// full pass with no inlining.
			while (retryTransform) {
				retryTransform = false;
				foreach (var res in this.functionCallProvider) {
					ExpressionTreeNode expr = res.Expr;
					InstructionNode val = res.Ins;
					ExpressionTreeNode funcCallNode;
					ExpressionTreeNode[] args;
					string funcName;

					// Wrapped form `$inline(g)(x, 2)`: expr is `$inline(g)`, so funcName is g,
					// args are [x, 2], and the call node is the surrounding eval node.
					if (expr.IsFunction("$inline", 1) && expr.children[0].IsVariableRef(out funcName) && expr.parent != null && expr.parent.symbol.type == SymbolTypes.Function2ndLevelEval) {
						args = expr.parent.children.Skip(1).ToArray();
						funcCallNode = expr.parent;
					} else if (expr.symbol.type == SymbolTypes.Function2ndLevelEval && expr.children[0].IsVariableRef(out funcName)) {
						args = expr.children.Skip(1).ToArray();
						funcCallNode = expr;
					} else if (expr.symbol.type == SymbolTypes.Function) {
						continue;
					} else {
						continue;
					}

					// Arguments are matched to parameters by position, which a `...` argument
					// would break.
					if (args.Any(arg => arg.symbol.IsOperator(OperatorTypes.OP_DOTDOTDOT))) {
						continue;
					}

					CodeBlock fnContent = this.functionContentProvider(funcName);
					if (fnContent == null) {
						if (this.dissolveInlineMacros) {
							if(contextProvider.Compiler != null)
								contextProvider.Compiler.ShowWarning(res.Ins.LineNumber, true, WarningTypes.Generic,
														  "Warning: could not inline the function call `{0}` because the function body for `{1}` could not be retrieved!", expr.ToString(), funcName);
							// Unwraps `$inline(g)(...)` into an ordinary call to g. This counts as
							// a transformation but does not trigger another pass.
							funcCallNode.children[0].CopyFrom(ExpressionTreeNodeUtils.MakeVariableRef(funcName));
							funcCallNode.UnconvertToRNF();
							transformed = true;
						}
						continue;
					}

					if (inlinedFunctions != null)
						inlinedFunctions.Add(funcName);

					// The function being compiled supplies the context name under which nested
					// functions from the inlined body are registered.
					var function = contextProvider.Compiler == null ? null : (contextProvider.Compiler.LocalContext.First as InstructionNodes.Function);
					string parentContext = function == null ? string.Empty : Compiler.BuildContextName(function.descriptor.contextName, function.descriptor.name);
					FunctionDescriptor fd = ((InstructionNodes.Function)fnContent.First).descriptor;
					// Computed on the original call tree before any edits. When true, no parameter
					// gets its own local, so every argument is substituted directly.
					bool dangerousInlining = DetectDangerousInlining(expr, args);

					// Later edits act on this new block. A trailing return is dropped because
					// control reaches the end anyway.
					fnContent = new CodeBlock((InstructionList)fnContent.CopyRange(fnContent.Range), true, true);
					if (fnContent.Last.IsReturn())
						fnContent.RemoveRange(InstructionRange.Single(fnContent.Last));
					try {
						// Restricts later enumerations to the function body. The matching pop is
						// in the finally block.
						fnContent.PushFunctionBody(fnContent.First);
						fnContent.ApplyTransform(new StripTargetSpecificKernels(), contextProvider);

						// Each remaining return becomes a jump to the end of the copied block, so
						// execution continues with the caller's code.
						foreach (InstructionNode retIns in fnContent.EnumKeywordInstructions(true).Where(ins2 => ins2.IsReturn())) {
							retIns.ReplaceBy(new InstructionNodes.JumpAlways(LineNumberRange.Empty, fnContent.End));
						}

						// Only these four attribute kinds survive; every other code attribute is
						// deleted.
						fnContent.FilterCodeAttributes(attr => attr.name == "ad_support" ||
															   attr.name == "meta" ||
															   attr.name == "auto_inline" ||
															   attr.name == "no_inline" ? CodeAttributeAction.None : CodeAttributeAction.Delete);

						// Maps names used in the body to fresh unique caller locals.
						// SubstituteVariables applies it once every entry is known.
						Dictionary<string, string> varNameMap = new Dictionary<string, string>();

						fd.inArgs.ForEach((arg, index) => {
							// Constant scalar arguments are substituted in place, so they never
							// need a local.
							if (args[index].IsConstantScalar() || dangerousInlining)
								return;

							// A parameter gets its own local when any of these holds: a
							// non-variable argument is read more than once, the parameter is used
							// in a function-valued expression, or the address-space bits of
							// parameter and argument differ. The last case only counts when the
							// parameter has an address space that is neither local nor global.
							if (!args[index].IsVariableRef() && fnContent.EnumVariableAccessesByInstruction(arg.name).Count() > 1 ||
								fnContent.EnumVariableAccessesByInstruction(arg.name).Any(ins2 => ins2.Expr.IsFunction()) ||
								((arg.type.access_modifier ^ args[index].TypeInfo.access_modifier) & AccessModifiers.address_space) != 0 && (arg.type.access_modifier & AccessModifiers.address_space) != 0 &&
								(arg.type.access_modifier & AccessModifiers.address_space) != AccessModifiers.local &&
								(arg.type.access_modifier & AccessModifiers.address_space) != AccessModifiers.global) {

								varNameMap.Add(arg.name, contextProvider.AddUniqueLocalVariable(arg.name, arg.type, this.INLINE_POSTFIX));
							}
						});
						// An output parameter gets a local only if the body touches it.
						fd.outArgs.ForEach((arg, index) => {
							if (fnContent.EnumVariableAccessesByInstruction(arg.name).Any()) {
								varNameMap.Add(arg.name, contextProvider.AddUniqueLocalVariable(arg.name, arg.type, this.INLINE_POSTFIX));
							}
						});

						// Any name written in the body, whether as the left side of an assignment
						// or under a referencer, gets a fresh local so that it cannot clobber a
						// caller variable of the same name.
						foreach (var varAccess in fnContent.EnumVariableAccesses(null)) {
							string varName = varAccess.GetVariableName();
							if (!varNameMap.ContainsKey(varName) &&
								varAccess.symbol.type != SymbolTypes.TypeName &&
								varAccess.symbol.type != SymbolTypes.Function &&
								varAccess.parent != null &&
								(varAccess.parent.symbol.IsAssignmentOperator() && ReferenceEquals(varAccess, varAccess.parent.children[0]) || varAccess.parent.IsReferencer())) {
								varNameMap.Add(varName, contextProvider.AddUniqueLocalVariable(varName, varAccess.TypeInfo, this.INLINE_POSTFIX));
							}
						}

						// Each nested function is renamed, given a new closure variable, moved
						// into the caller's context and registered with the context provider.
						foreach (InstructionNodes.Function fi in fnContent.EnumLocalFunctions()) {
							if (!varNameMap.ContainsKey(fi.Name))
								varNameMap.Add(fi.Name, contextProvider.AddUniqueLocalVariable(Compiler.BuildContextName(fi.descriptor.contextName, fi.Name), fi.descriptor.typeInfo, this.INLINE_POSTFIX));

							fi.descriptor.closureVars.name = contextProvider.GenerateClosureVarName();
							fi.descriptor.name = varNameMap[fi.Name];
							fi.descriptor.contextName = parentContext;
							fi.descriptor.SetDefiningInstruction(fi);
							fi.UpdateExpression();

							fnContent.PushRange(fi.Body);
							// Functions nested deeper take their context from their defining
							// parent. Direct children of fi use parentContext plus fi's new name.
							foreach (var nestedFi in fnContent.EnumLocalFunctionsRecursively(true)) {
								nestedFi.child.descriptor.contextName = nestedFi.parent != null ? Compiler.BuildContextName(nestedFi.parent.descriptor.contextName, nestedFi.parent.descriptor.name) : Compiler.BuildContextName(parentContext, fi.descriptor.name);
							}
							fnContent.PopRange();

							contextProvider.AddLocalFunction(fi.descriptor.name, fi.descriptor, fi);
						}
						fnContent.SubstituteVariables(varNameMap);

						// Collects, in order: a comment, hoisted temporaries, argument
						// assignments, closure loads, and finally the body.
						CodeBlock inlinedFunction = new CodeBlock(true);
						inlinedFunction.AppendInstruction(new InstructionNodes.CommentMetadata(fnContent.First.LineNumber,
							string.Format(fd.HasClosureVariables() ? "Inlining of function `{0}` with parameters {1} and closure {2}" : "Inlining of function `{0}` with parameters {1}", fd.name,
							string.Join(", ", fd.inArgs.Select((arg, index) => "`" + arg.name + "`=" + args[index].ToString())),
							string.Join(", ", fd.closureVars.fields.Values.Select(f => "`" + f.name + "`")))));

						// Walks from the call up to the root, looking at siblings to the left of
						// the current node. For `y = g() + f(x)`, g() becomes `tmp = g()` ahead of
						// f's body, so it still runs before the inlined code.
						var topmostExpr = funcCallNode;
						while (topmostExpr.parent != null && topmostExpr.parent.children != null) {
							for (int i = 0; i < topmostExpr.parent.children.Length && !ReferenceEquals(topmostExpr.parent.children[i], topmostExpr); i++) {
								var node = topmostExpr.parent.children[i];
								if ((node.symbol.type == SymbolTypes.Operator ||
									node.symbol.type == SymbolTypes.Function ||
									node.symbol.type == SymbolTypes.ArrayIndexer) && node.children != null) {
									// A node is hoisted unless HasSideEffects returns
									// Unsatisfiable.
									if (HasSideEffects(contextProvider, node) != Validity.Unsatisfiable) {
										// For a conditional operator only its second child is hoisted,
										// not the whole node.
										if (node.symbol.IsOperator(OperatorTypes.OP_COND_IF)) {
											// For a conditional operator only its second child is
											// moved into the temporary.
											node = node.children[1];
										}
										string tempName = contextProvider.AddUniqueLocalVariable("tmp", node.TypeInfo, "inline");
										var tempAssignment = ExpressionTreeNodeUtils.MakeVariableRef(tempName, node.TypeInfo).Assign(node.DeepCopy());
										node.CopyFrom(ExpressionTreeNodeUtils.MakeVariableRef(tempName, node.TypeInfo));
										inlinedFunction.AppendExpressionInstruction(0, tempAssignment);
									}
								}
							}
							topmostExpr = topmostExpr.parent;
						}

						var expressionMapping = new Dictionary<string, ExpressionTreeNode>();
						fd.inArgs.ForEach((arg, index) => {
							string newVarName;
							ExpressionTreeNode arg2 = args[index];
							if (varNameMap.TryGetValue(arg.name, out newVarName)) {
								ExpressionTreeNode var;
								// A parameter without an address space binds through a plain
								// reference typed like the argument. Otherwise a declaration with
								// the parameter's type is used.
								if ((arg.type.access_modifier & AccessModifiers.address_space) == 0) {
									var = ExpressionTreeNodeUtils.MakeVariableRef(newVarName, arg2.TypeInfo);
								} else {
									var = ExpressionTreeNodeUtils.MakeVariableDecl(newVarName, arg.type);
								}
								var asgnIns = inlinedFunction.AppendExpressionInstruction(0, var.Assign(arg2, arg2.TypeInfo));
								asgnIns.Flags |= DebuggingFlags.AutoGenerated;
							} else {
								// Parameters without a local are replaced by a deep copy of the
								// argument expression wherever they appear in the body.
								expressionMapping.Add(arg.name, arg2.DeepCopy());
							}
						});
						// Closure variables are loaded from the function value's `$closure` field
						// into fresh locals before the body runs. The output arguments, which a host
						// function also keeps in its closure, were renamed above.
						fd.closureVars.fields.Values.Where(f => !fd.outArgs.Any(o => o.name == f.name)).ForEach(arg => {
							string newVarName = contextProvider.AddUniqueLocalVariable(arg.name, arg.type, this.INLINE_POSTFIX);
							varNameMap.Add(arg.name, newVarName);
							expressionMapping.Add(arg.name, ExpressionTreeNodeUtils.MakeVariableRef(newVarName, arg.type));

							// Builds `tmp = $closure(f).name`, reading the captured value from the
							// function value's closure.
							var closureAsgnExpr = new PostFixExpressionBuilder();
							closureAsgnExpr.variableRef(newVarName, arg.type);
							closureAsgnExpr.variableRef(fd.name, fd.typeInfo);
							closureAsgnExpr.function("$closure", 1);
							closureAsgnExpr.memberRef(arg.name, arg.type, 0);
							closureAsgnExpr.assign(arg.type);
							var asgnIns = inlinedFunction.AppendExpressionInstruction(0, closureAsgnExpr);
							asgnIns.Flags |= DebuggingFlags.AutoGenerated;
						});

						if (expressionMapping.Count > 0) {
							string calleeName;
							// Substituted arguments that are function calls, other than size,
							// numel and ndims, are candidates for evaluation ahead of the body.
							var selection = expressionMapping.ToArray().Where(p => p.Value.IsFunction(out calleeName) && !IsDimensionsFunction(calleeName));
							if (selection.Any()) {
								// Control flow must be current for IsInsideLoop to see each
								// instruction's enclosing control structure.
								fnContent.UpdateControlFlow();
								foreach (var pair in selection) {
									string key = pair.Key;
									ExpressionTreeNode value = pair.Value;
									// If such an argument is used inside a loop in the body, it is
									// evaluated once into a local before the body, instead of
									// being re-evaluated on every iteration.
									if (fnContent.EnumVariableAccessesByInstruction(key).Any(result => IsInsideLoop(result.Ins))) {
										string newVarName = contextProvider.AddUniqueLocalVariable(key, value.TypeInfo, INLINE_POSTFIX);
										varNameMap.Add(key, newVarName);
										var varFuncAsgnExpr = new PostFixExpressionBuilder();
										varFuncAsgnExpr.variableRef(newVarName, value.TypeInfo);
										varFuncAsgnExpr.val(value);
										varFuncAsgnExpr.assign(value.TypeInfo);
										InstructionNode ins = inlinedFunction.AppendExpressionInstruction(0, varFuncAsgnExpr);
										ins.Flags |= DebuggingFlags.AutoGenerated;
										expressionMapping[key] = ExpressionTreeNodeUtils.MakeVariableRef(newVarName, value.TypeInfo);
									}
								}
							}
							fnContent.SubstituteExpressions(expressionMapping, substituteAssignLhs: true);
						}

						InstructionNode lastIns = fnContent.Range.Last;
						// True when the body is a single assignment to the output variable plus
						// only code attributes or metadata. For a body `r = a*2` and argument x,
						// the call becomes `x*2`, while the prepared assignments are still
						// inserted.
						bool singleAssignment = fnContent.Range.All(myIns => ReferenceEquals(myIns, lastIns) || myIns.Expr != null && myIns.Expr.IsCodeAttribute() || myIns.Type == InstructionTypes.II_METADATA) &&
							lastIns is InstructionNodes.Expression && lastIns.Expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN) &&
							(lastIns.Expr.children[0].IsVariableRef() || lastIns.Expr.children[0].IsVariableDecl()) &&
							lastIns.Expr.children[0].GetVariableName() == varNameMap[fd.outArgs[0].name];

						if (singleAssignment) {
							// the body only assigns the output: use its right hand side directly
							funcCallNode.CopyFrom(lastIns.Expr.children[1]);
						} else {
							inlinedFunction.InsertBlock(inlinedFunction.End, fnContent);
							inlinedFunction.SetLineNumber(val.LineNumber);

							ExpressionTreeNode outputArg;
							switch (fd.outArgs.Length) {
								case 0:
									// With no outputs the call stands as a statement, so the
									// calling instruction is removed.
									cb.FastRemoveRange(InstructionRange.Single(val));
									break;
								case 1:
									outputArg = ExpressionTreeNodeUtils.MakeVariableRef(varNameMap[fd.outArgs[0].name], fd.outArgs[0].type);
									// For `x = f(4)` the body writes x directly, which leaves `x =
									// x`; the elimination pass at the end removes it.
									if (funcCallNode.parent != null && funcCallNode.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && funcCallNode.parent.children[0].IsVariableRef()) {
										// call into variable assignment, e.g. `x = f(4)`
										// the output variable of the inlined body is replaced by `x`
										contextProvider.RemoveLocalVariable(outputArg.GetVariableName());
										inlinedFunction.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode> { { outputArg.GetVariableName(), funcCallNode.parent.children[0].DeepCopy() } }, true, true);
										foreach (var fi in inlinedFunction.EnumLocalFunctions().Where(func => func.Name == outputArg.GetVariableName())) {
											fi.descriptor.name = funcCallNode.parent.children[0].GetVariableName();
											fi.UpdateExpression();
										}
										funcCallNode.CopyFrom(funcCallNode.parent.children[0].DeepCopy());
									} else
										funcCallNode.CopyFrom(outputArg);
									break;
								default:
									// Several outputs become a vector of their locals when all are
									// scalar, otherwise a cell array.
									if (fd.outArgs.All(arg => arg.type.IsScalar())) {
										funcCallNode.CopyFrom(ExpressionTreeNodeUtils.MakeVectorExpr(QTypeInfo.Unspecified, fd.outArgs.Select(arg => ExpressionTreeNodeUtils.MakeVariableRef(varNameMap[arg.name], arg.type)).ToArray()));
									} else {
										funcCallNode.CopyFrom(ExpressionTreeNodeUtils.MakeCellArrayExpr(QTypeInfo.Unspecified, fd.outArgs.Select(arg => ExpressionTreeNodeUtils.MakeVariableRef(varNameMap[arg.name], arg.type)).ToArray()));
									}
									break;
							}
						}

						// Control-flow data is rebuilt for the new block before it is spliced in
						// ahead of the calling instruction.
						inlinedFunction.ReassignBasicBlocks(); ControlFlowAnalyzer.Analyze(inlinedFunction);
						cb.InsertBlock(val, inlinedFunction);

						transformed = true;
						retryTransform = true;
					} finally {
						// Undoes the range push from the try block, even if inlining throws.
						fnContent.PopRange();
					}
				}
			}
			if (transformed) {
				// Removes assignments whose target and source name the same variable, such as the
				// `x = x` produced by the assignment case.
				cb.EliminationPass(arg => arg.symbol.IsOperator(OperatorTypes.OP_ASSIGN) &&
					   (arg.children[0].symbol.type == SymbolTypes.Variable || arg.children[0].symbol.type == SymbolTypes.VariableDecl) && arg.children[1].symbol.type == SymbolTypes.Variable && arg.children[0].GetVariableName() == arg.children[1].GetVariableName());
			}
			return transformed;
		}

		/// <summary>
		/// Returns true when, on the path from the call up to the root, a sibling assignment
		/// targets something that equals, ignoring types, a node enumerated from the arguments.
		/// Cell-array targets are checked element by element. For `(x = 3) + f(x)` the sibling `x =
		/// 3` writes x, so the result is true.
		/// </summary>
		private static bool DetectDangerousInlining(ExpressionTreeNode node, ExpressionTreeNode[] args) {
			ExpressionTreeNode oldNode = node;
			var cmp = new TypelessExpressionTreeNodeEqualityComparer();
			var referers = new Quasar.Utils.CachedEnumerable<ExpressionTreeNode>(args.SelectMany(a => a), () => true);
			// For the wrapped form the search starts at the eval node, so the call's own arguments
			// are not treated as siblings.
			if (node.parent != null && node.parent.symbol.type == SymbolTypes.Function2ndLevelEval)
				node = node.parent;
			for (ExpressionTreeNode parent = node.parent; parent != null; parent = parent.parent) {
				foreach (ExpressionTreeNode sibling in parent.children ?? Enumerable.Empty<ExpressionTreeNode>()) {
					if (!ReferenceEquals(sibling, oldNode) && sibling.symbol.IsAssignmentOperator()) {
						if (sibling.children[0].symbol.type != SymbolTypes.CellArrayConstructor) {
							if (referers.Contains(sibling.children[0], cmp))
								return true;
						} else {
							foreach (var target in sibling.children[0].children) {
								if (referers.Contains(target, cmp))
									return true;
							}
						}
					}
				}
				oldNode = parent;
			}
			return false;
		}

		/// <summary>
		/// Three-valued check. Known side-effect-free builtins and size primitives give Valid.
		/// Builtins flagged with side effects, increments, decrements, assignments, variables and
		/// scalars give Unsatisfiable. Function values held in locals and anything unrecognised
		/// give Satisfiable.
		/// </summary>
		public static Validity HasSideEffects(IContextProvider contextProvider, ExpressionTreeNode node) {
			string functionName;
			if (node.IsFunction(out functionName)) {
				if (contextProvider.LocalVariableExists(node.GetFunctionName()))
					return Validity.Satisfiable;
				if (contextProvider.Compiler != null) {
					var builtinFn = contextProvider.Compiler.LookupBuiltinFunction(node.GetFunctionName(), node.children.Length);
					if (builtinFn != null) {
						if (!builtinFn.type.HasFlag(BuiltInFunctionFlags.HasSideEffects) || builtinFn.type.HasFlag(BuiltInFunctionFlags.IsSizePrimitive))
							return Validity.Valid;
						else
							return Validity.Unsatisfiable;
					}
				}
			} else {
				if (node.symbol.type == SymbolTypes.Operator) {
					if (node.symbol.IsOperator(OperatorTypes.OP_DECREMENT) || node.symbol.IsOperator(OperatorTypes.OP_INCREMENT) ||
						node.symbol.IsOperator(OperatorTypes.OP_DECREMENT) || node.symbol.IsOperator(OperatorTypes.OP_INCREMENT))
						return Validity.Unsatisfiable;
					if (node.symbol.IsAssignmentOperator())
						return Validity.Unsatisfiable;
					// Operators and vector or cell expressions combine their children's results
					// with Kleene OR.
					return node.children.Select(n => HasSideEffects(contextProvider, n)).Aggregate(TruthValueSystem.Or_Kleene);
				} else if (node.IsVectorExpr() || node.IsCellVectorExpr()) {
					return node.children.Select(n => HasSideEffects(contextProvider, n)).Aggregate(TruthValueSystem.Or_Kleene);
				} else if (node.symbol.type == SymbolTypes.Variable || node.symbol.type == SymbolTypes.Scalar ||
						   node.symbol.type == SymbolTypes.Scalar || node.symbol.type == SymbolTypes.Scalar) {
					return Validity.Unsatisfiable;
				}
			}
			return Validity.Satisfiable;
		}
		#endregion

		private static bool IsDimensionsFunction(string name) {
			// Dimension queries stay substituted even when they are used inside loops.
			return name == "size" || name == "numel" || name == "ndims";
		}

		private static bool IsInsideLoop(InstructionNode ins) {
			// Walks outward through the enclosing control structures; any for, repeat or while
			// loop along the way counts.
			for (ControlStructure ctrlStruct = ins.ControlStructure; ctrlStruct != null; ctrlStruct = ctrlStruct.parent) {
				if (ctrlStruct.Type == ControlStructureTypes.ForLoop || ctrlStruct.Type == ControlStructureTypes.RepeatLoop || ctrlStruct.Type == ControlStructureTypes.WhileLoop)
					return true;
			}
			return false;
		}
	}
}
