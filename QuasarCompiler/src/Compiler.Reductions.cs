using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.Compiler.CodeFactory;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Utils;
using Quasar.Computations.Runtime;

namespace Quasar.Compiler
{
	public sealed partial class Compiler : IDisposable, IModuleImportInterface, IValidityChecker, ITypeInferenceCallback
	{
		#region Function reductions

		/// <summary>
		/// Returns the rd produced through DefineReduction's out parameter and appends it to
		/// function.overloadReductions. It throws when redefinition is not allowed and a definition
		/// already exists, whether that definition came from the exact lookup or from
		/// DefineReduction.
		/// </summary>
		private ReductionDefinition GenerateFunctionReductionHelper(
			InstructionNodes.Function function,
			InstructionList snippet,
			string origFunctionName, string newFunctionName, ExpressionTreeNode[] searchArgs, ExpressionTreeNode[] replacementArgs, 
			TypeParameter[] typeParams,
			Symbol refSymbol,
			FunctionTypeInfo functionTypeInfo,
			ArgumentDecl[] outArgs, LineNumberRange lineNumber, bool define, bool redefiningAllowed, bool genericFunction,
            bool memberFunctionReduction)
		{
			ReductionDefinition rd = null;
			// Picks, from the elements of each search argument, the nodes whose symbol is a
			// variable or a type check; their names seed the set of generic type argument names.
			var nonSymbolArgs = searchArgs.SelectMany(t => t).Select(arg => new { t = arg, arg = arg })
				.Where(a => a.arg.symbol.type == SymbolTypes.Variable || a.arg.symbol.type == SymbolTypes.TypeCheck || a.arg.symbol.type == SymbolTypes.Variable);

			HashSet<string> genericTypeArgs = new HashSet<string>(nonSymbolArgs.Select(a => a.arg.GetVariableName()));

            // For a generic function every type parameter name is added, so all type parameters
            // enter the variables map below; otherwise only parameters whose name matches a
            // pattern variable do.
            foreach (TypeParameter param in typeParams)
            {
                if (genericFunction)
                    genericTypeArgs.Add(param.name);
			}

			// The same dictionary instance is given to both searchExpr and replacementExpr, so
			// entries written through searchExpr.variables in the loop below are also seen by the
			// replacement.
			OrderedDictionary<string, QTypeInfo> variables = new OrderedDictionary<string, QTypeInfo>();
			foreach (TypeParameter p in typeParams)
				if (genericTypeArgs.Contains(p.name))
					variables[p.name] = p.paramType;
			
			// A member-function pattern gets an arity one less than the number of search
			// arguments, so three search arguments give arity 2.
			var searchExpr = new ExpressionTreeNode(!memberFunctionReduction ? new Symbol(SymbolTypes.Function, origFunctionName, searchArgs.Length) : new Symbol(SymbolTypes.MemberFunction, origFunctionName, searchArgs.Length - 1))
			{
				children = searchArgs,
				variables = variables,
				flags = ExpressionTreeNode.Flags.StaticPreamble | ExpressionTreeNode.Flags.StaticPreamble
			};

			// Each search argument's type becomes the type that pattern variable must match.
			// Non-scalar types lose the ref modifier, and for a non-generic function that has type
			// parameters the type is widened with SizeFree mode; an existing entry from typeParams
			// with the same name is overwritten.
			foreach (var arg in searchArgs)
			{
				QTypeInfo ret = arg.TypeInfo;

				if (!ret.IsScalar())
					ret = ret.RemoveAccessModifier(AccessModifiers.@ref);

				if (typeParams.Length > 0 && !genericFunction)
					ret = ret.GetWidenedType(QTypeInfo.WideningModes.SizeFree);

				searchExpr.variables[arg.GetVariableName()] = ret;
			}

			searchExpr.flags |= ExpressionTreeNode.Flags.None;

			// These flags on the search pattern are also passed on to the Reduction instruction
			// appended below.
			if (functionTypeInfo.functionFlags.HasFlag(FunctionTypeFlags.MemberFunctionStatic))
				searchExpr.flags |= ExpressionTreeNode.Flags.StaticMemberFunction;
			if (function.descriptor.flags.HasFlag(FunctionFlags.OperatorOverload))
				searchExpr.flags |= ExpressionTreeNode.Flags.IsOverloadReduction;

			var replacementExpr = new ExpressionTreeNode(new Symbol(SymbolTypes.Function, newFunctionName, replacementArgs.Length))
			{
				children = replacementArgs,
				variables = variables
			};

			ExpressionTree.SetParent(searchExpr);
			ExpressionTree.SetParent(replacementExpr);

			// For generic functions both sides get a leading TypeCheck child listing every type
			// parameter as a variable, and the call symbol's name is set to null. Prepend puts the
			// type arguments ahead of the call arguments, while the arity stays at the original
			// argument count.
			if (genericFunction)
			{
				ExpressionTreeNode typeArgs = new ExpressionTreeNode(new Symbol(SymbolTypes.TypeCheck, origFunctionName, typeParams.Length)) { parent = searchExpr };
				typeArgs.children = CoreUtils.Map<TypeParameter, ExpressionTreeNode>(typeParams, p => new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, p.name)) { parent = typeArgs });

				searchExpr.symbol.Set(new Symbol(SymbolTypes.Function, null, searchArgs.Length));
				searchExpr.children = searchExpr.children.Prepend(typeArgs);

				// The replacement's type check is named after refSymbol.value instead of the
				// original function name and carries functionTypeInfo as a type-info value.
				typeArgs = new ExpressionTreeNode(new Symbol(SymbolTypes.TypeCheck, refSymbol.value, typeParams.Length)) { parent = searchExpr };
				typeArgs.type.type = QValue.Types.QVT_TYPEINFO;
				typeArgs.type.value = functionTypeInfo;
				typeArgs.children = typeParams.Select(p => new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, p.name)) { parent = typeArgs }).ToArray();

				replacementExpr.symbol.Set(new Symbol(SymbolTypes.Function, null, replacementArgs.Length));
				replacementExpr.children = replacementExpr.children.Prepend(typeArgs);
			}

			ExpressionTreeNode whereClause = null;
			// HasFlag with the combined value is true only when both the DeviceFunction and
			// HostFunction bits are set; in that case the where clause is $ftype("__device__").
			if (functionTypeInfo.functionType.HasFlag(FunctionTypes.DeviceFunction | FunctionTypes.HostFunction))
				whereClause = ExpressionTreeNodeUtils.MakeFunctionExpr("$ftype", QTypeInfo.Int, new[] { ExpressionTreeNodeUtils.MakeConstant("__device__") });

			// Both sides get the same return type: the single out argument's type, void when there
			// are none, or a cell type when there are several (see GetReturnTypeInfo).
			replacementExpr.TypeInfo = searchExpr.TypeInfo = GetReturnTypeInfo(outArgs);

			if (typeParams.Length > 0 && !genericFunction)
			{
				replacementExpr.TypeInfo = replacementExpr.TypeInfo.GetWidenedType(QTypeInfo.WideningModes.SizeFree);
				searchExpr.TypeInfo = searchExpr.TypeInfo.GetWidenedType(QTypeInfo.WideningModes.SizeFree);
			}

			snippet.AddLast(new InstructionNodes.Reduction(linenumber, searchExpr, replacementExpr, whereClause, searchExpr.flags));

			// With define false nothing is registered; the exact lookup serves only to detect an
			// existing definition for the check below.
			ReductionDefinition definition =
			   (!define ? 
					expressionOptimizer.FindExact(searchExpr) : 
					DefineReduction(lineNumber, null, searchExpr, replacementExpr, whereClause, LocalContext, out rd)
				);

			if (!redefiningAllowed && definition != null)
				throw new GenericCompilerException("Function overloading of {0} not possible - the specified definition already exists (see {1} line {2})!", origFunctionName, definition.moduleFileName, definition.lineNumber);

			if (function.overloadReductions == null)
				function.overloadReductions = new List<ReductionDefinition>();

			function.overloadReductions.Add(rd);

			return rd;
		}

		/// <summary>
		/// Example: three out arguments of types A, B and C give a fixed cell type with dimensions
		/// {1, 3} whose element types are A, B and C in declaration order.
		/// </summary>
		private static QTypeInfo GetReturnTypeInfo(ArgumentDecl[] outArgs)
		{
			switch (outArgs.Length)
			{
				case 1:
					return outArgs[0].type;
				case 0:
					return FixedCellTypeInfo.VoidType;
				default:
					return FixedCellTypeInfo.Create(1, new[] { 1, outArgs.Length }, CoreUtils.Map<ArgumentDecl, QTypeInfo>(outArgs, arg => arg.type), true);
			}
		}

		/// <summary>
		/// The optimizer sets rd, and DefineReduction returns the optimizer's result;
		/// GenerateFunctionReductionHelper treats a non-null return as an existing definition. A
		/// non-null rd is also recorded in the current context's reductions list.
		/// </summary>
		internal ReductionDefinition DefineReduction(LineNumberRange lineNumber, CodeFactory.CodeAttributeParameters parameters, ExpressionTreeNode searchExpr, ExpressionTreeNode replacementExpr, ExpressionTreeNode whereClause, Context currentContext, out ReductionDefinition rd)
		{
			ReductionDefinition definition = expressionOptimizer.Add(out rd, parameters, searchExpr, replacementExpr, whereClause,
				ReductionApplication(replacementExpr), program.source_filename, program.module_name, lineNumber, currentContext.RaiseError);

			if (rd != null) currentContext.reductions.Add(rd);

			return definition;
		}

		internal bool UndefineReduction(ReductionDefinition rd)
		{
			return expressionOptimizer.Remove(rd);
		}

		/// <summary>
		/// Because &amp;= does not short-circuit, every reduction is removed even after an earlier
		/// removal fails. The result is true only if all removals succeeded, and true for an empty
		/// sequence.
		/// </summary>
		internal bool UndefineReductions(IEnumerable<ReductionDefinition> reductions)
		{
			bool res = true;
			foreach (ReductionDefinition rd in reductions)
				res &= UndefineReduction(rd);

			return res;
		}

		/// <summary>
		/// Builds the delegate the optimizer calls for each match; returning false rejects the
		/// rewrite. The compiler is reached through a WeakReference, and the match is rejected if
		/// that compiler has been collected or the match has no truth value system.
		/// </summary>
		public MetaFunction ReductionApplication(ExpressionTreeNode replacement)
		{
			WeakReference selfRef = new WeakReference(this);
			
			return delegate(MatchResult result)
			{
				ExpressionTreeNode res = result.node;
				ExpressionTreeNode whereClause = result.reduction.whereClause;
				bool retVal = true;

				TruthValueSystem TVS = result.TVS;

				if (!selfRef.IsAlive)
					return false;

				Compiler self = (Compiler)selfRef.Target;

                if (TVS == null)
                    return false;

				// Works on a deep copy, so the stored replacement template is not itself the
				// object instantiated with this match's assignments.
				ExpressionTreeNode instantiatedReplacement = ExpressionOptimizer.Instantiate(replacement.DeepCopy(), result.assignments, self.contexts.typeCache);

				if (whereClause != null && !whereClause.IsConstantScalarWithValue(1)) // filter out trivial where clauses "where true" in e.g. "x where true"
				{
					whereClause = ExpressionOptimizer.Instantiate(whereClause.DeepCopy(), result.assignments, self.contexts.typeCache);
					ExpressionTreeNode originalWhereClause = whereClause;
					// The where clause is simplified, then optimized with reductions, then
					// simplified again, so rewrites exposed by the reductions can still fold to a
					// constant.
					whereClause = TVS.SimplifyExpression(whereClause, TVS.LeafOptimizer);


                    PerformReductionBasedExprOptimization(whereClause, TVS, null);
                    whereClause = TVS.SimplifyExpression(whereClause, TVS.LeafOptimizer);

					bool isTrivial = IsTrivialWhereClause(originalWhereClause);
					bool wasOptimized = !whereClause.Equals(originalWhereClause);
                    bool verdictFound = false;

                    // A where clause that reduces to the scalar false keeps the matched node as
                    // the result, flags it and returns false. A scalar true leaves the replacement
                    // as is, with no wrapping.
                    if (whereClause.IsLeaf && whereClause.symbol.type == SymbolTypes.Scalar)
                    {
                        if (Quasar.Computations.QValue.FromSymbol(whereClause.symbol).ToBoolean() == false)
                        {
                            instantiatedReplacement = res;
                            instantiatedReplacement.flags |= ExpressionTreeNode.Flags.Flagged;
                            verdictFound = true;
                            retVal = false;
						}
                    }
                    else
                    {
                        // For a where clause that does not reduce to a scalar, the matched node is
                        // instantiated with an empty assignment map and the replacement is wrapped
                        // with the residual where clause.
                        res = ExpressionOptimizer.Instantiate(res, new Dictionary<string, ExpressionTreeNode>(), self.contexts.typeCache);

                        instantiatedReplacement = ExpressionOptimizer.WrapWhereClause(instantiatedReplacement, res, whereClause);
					}

                    // Reports the simplification only when no false verdict was reached, the
                    // clause actually changed and the original was not trivial; a where clause
                    // folded to true can therefore still be reported.
                    if (!verdictFound)
                        if (wasOptimized && !isTrivial)
						    self.ShowInformation(self.linenumber, res.symbol, true, CompilerMessage.Types.Information, 2, "Reduction where clause `{0}` optimized to `{1}`", originalWhereClause.ToString(), whereClause.ToString());
				}

				// Overwrites the matched node in place with either the replacement or, after a
				// false verdict, the flagged original.
				result.node.CopyFrom(instantiatedReplacement);
				return retVal;
			};
		}

		internal void ReductionInfoCallback (CompilerMessage.Types type, int subType, string message)
		{
			ShowInformation(LocalContext.currentInstruction.LineNumber, true, type, subType, message);
		}

		/// <summary>
		/// Returning false vetoes applying this match; a conflict found by the safety check still
		/// returns true after the warning or error.
		/// </summary>
		public bool ReductionCallback(MatchResult result, List<MatchResult> allMatches)
		{
            // A node that is the left operand of an assignment is never rewritten.
            if (result.node.parent != null && result.node.parent.symbol.IsAssignmentOperator() && ReferenceEquals(result.node.parent.children[0], result.node))
                return false;

			// Reductions from a module outside this program's recursive dependencies are ignored,
			// while reductions with no module file name always pass this check.
			if (result.reduction.moduleFileName != null && !this.program.RecursiveDependencies.ContainsKey(result.reduction.moduleFileName))
				return false;
			
			var initDict = new Func<ExpressionTreeNode, Dictionary<string, ExpressionTreeNode>>(node =>
			{
				var varMapping = new Dictionary<string, ExpressionTreeNode>();
				foreach (var v in node.variables.Keys)
					varMapping[v] = null;
				return varMapping; 
			});

			var symbolComparer = new SymbolEqualityComparer();
			// Conflicts are matches whose search symbol equals this one's and whose search pattern
			// matches this one's, or is matched by it, in either direction. Each comparison starts
			// from a fresh mapping with every pattern variable unbound.
			var allConflicts = allMatches.Where(match => symbolComparer.Equals(match.reduction.searchExpression.symbol, result.reduction.searchExpression.symbol) && (ExpressionOptimizer.Compare(match.reduction.searchExpression, result.reduction.searchExpression, initDict(result.reduction.searchExpression), ExpressionOptimizer.ComparisonFlags.None) || ExpressionOptimizer.Compare(result.reduction.searchExpression, match.reduction.searchExpression, initDict(match.reduction.searchExpression), ExpressionOptimizer.ComparisonFlags.None))).ToArray();

			// Inside a device function, with two or more conflicts, this match is rejected when it
			// and another conflicting match differ in that one has a device where clause and the
			// other has none.
			if (LocalContext.fd.functionType == FunctionTypes.DeviceFunction && allConflicts.Length >= 2 && allConflicts.Any(match => !(ReferenceEquals(match, result)) && ((IsDeviceWhereClause(match.reduction.whereClause) && result.reduction.whereClause == null) || (IsDeviceWhereClause(result.reduction.whereClause) && match.reduction.whereClause == null))))
				return false;

			// Outside a device function, with two or more conflicts, this match is rejected only
			// when another conflicting match has a device where clause and this one has none.
			if (LocalContext.fd.functionType != FunctionTypes.DeviceFunction && allConflicts.Length >= 2 && allConflicts.Any(match => !(ReferenceEquals(match, result)) && ((IsDeviceWhereClause(match.reduction.whereClause) && result.reduction.whereClause == null))))
				return false;

			// For each other match on a static member-function pattern, the check applies that
			// reduction to a copy of this node at the corresponding path and tests whether the
			// result still matches this reduction's search expression. Paths that are null or
			// contain -1 are skipped.
			if (reductionSafetyLevel != ReductionSafetyLevels.Off && showReductions)
			{
				foreach (MatchResult m in allMatches)
					if (m != result && m.reduction.searchExpression.flags.HasFlag(ExpressionTreeNode.Flags.StaticMemberFunction))
					{
						ExpressionTreeNode resNode = result.node.DeepCopy();
						IEnumerable<int> path = result.node.GetPath(m.node);

						if (path == null || path.Any(p => p == -1))
						{
							continue;
						}

						resNode.variables = result.reduction.variables;
						MatchResult mr = new MatchResult(resNode.GetNodeByPath(path), m.reduction, m.assignments, new CompilerContextProvider(this), result.TVS, true);
						m.reduction.optimizer(mr);

						resNode.variables = result.reduction.variables;
						Dictionary<string, ExpressionTreeNode> forbidden = new Dictionary<string, ExpressionTreeNode>();
						result.reduction.searchExpression.InitializeVariableMapping(forbidden);
						bool ignoredForbidden = true;
						ExpressionTreeNode s1transf, s2transf;

						// A conflict exists only when the two search patterns differ typelessly
						// and the rewritten copy no longer matches. It is reported as a warning at
						// the Safe level and as an error at other levels.
						if (!new TypelessExpressionTreeNodeEqualityComparer().Equals(m.reduction.searchExpression, result.reduction.searchExpression) && !ExpressionOptimizer.Compare(resNode, result.reduction.searchExpression, result.reduction.variables, forbidden, out s1transf, out s2transf, ref ignoredForbidden, ExpressionOptimizer.ComparisonFlags.None))
						{
							string msg = String.Format("Application of reduction `{0}` is potentially unsafe due to conflict with `{1}`!", result, m.reduction.searchExpression);

							if (reductionSafetyLevel == ReductionSafetyLevels.Safe)
								ShowWarning(LocalContext.currentInstruction.LineNumber, true, WarningTypes.UnsafeReduction, "Warning: {0}", msg);
							else
								LocalContext.RaiseError("{0}", msg);

							return true;
						}
					}
			}
				
			return true;
		}

		private void ReinitExpressionOptimizer()
		{
			expressionOptimizer.Add("assert(x)", "x", ExpressionTreeNode.Flags.StaticPreamble, AssertionHandler, false);
			expressionOptimizer.Add("assert(x,y)", "x,y", ExpressionTreeNode.Flags.StaticPreamble, AssertionHandler, false);
			expressionOptimizer.Add("unassert(x)", "x", ExpressionTreeNode.Flags.StaticPreamble, AssertionUndoHandler, false);
			expressionOptimizer.Add("shared(dims)", "...dims", ExpressionTreeNode.Flags.StaticPreamble | ExpressionTreeNode.Flags.StaticPreamble, SharedMemHandler, false);
			expressionOptimizer.Add("shared_zeros(dims)", "...dims", ExpressionTreeNode.Flags.StaticPreamble | ExpressionTreeNode.Flags.StaticPreamble, SharedMemHandler, false);
			expressionOptimizer.Add("cshared(dims)", "...dims", ExpressionTreeNode.Flags.StaticPreamble | ExpressionTreeNode.Flags.StaticPreamble, SharedMemHandler, false);
			expressionOptimizer.Add("cshared_zeros(dims)", "...dims", ExpressionTreeNode.Flags.StaticPreamble | ExpressionTreeNode.Flags.StaticPreamble, SharedMemHandler, false);

			expressionOptimizer.Add("shared[T](dims)", "T,...dims", ExpressionTreeNode.Flags.StaticPreamble | ExpressionTreeNode.Flags.StaticPreamble, GenericSharedMemHandler, false);
			expressionOptimizer.Add("shared_zeros[T](dims)", "T,...dims", ExpressionTreeNode.Flags.StaticPreamble | ExpressionTreeNode.Flags.StaticPreamble, GenericSharedMemHandler, false);

			expressionOptimizer.Add("shared_T(T,dims)", "T,...dims", ExpressionTreeNode.Flags.StaticPreamble | ExpressionTreeNode.Flags.StaticPreamble, GenericSharedMemHandler2, false);
			expressionOptimizer.Add("shared_zeros_T(T,dims)", "T,...dims", ExpressionTreeNode.Flags.StaticPreamble | ExpressionTreeNode.Flags.StaticPreamble, GenericSharedMemHandler2, false);

			expressionOptimizer.Add("uninit[T](dims)", "T,...dims", ExpressionTreeNode.Flags.StaticPreamble | ExpressionTreeNode.Flags.StaticPreamble, GenericUninitHandler, false);

			expressionOptimizer.Add("size(a,b)", "a,b", ExpressionTreeNode.Flags.StaticPreamble, SizeHandler, false);

			expressionOptimizer.Add("#pragma loop_parallelizer(x)", "x", ExpressionTreeNode.Flags.StaticPreamble, PragmaLoopParallelizer, false);
			expressionOptimizer.Add("#pragma expression_optimizer(x)", "x", ExpressionTreeNode.Flags.StaticPreamble, PragmaExpressionOptimizer, false);
			expressionOptimizer.Add("#pragma reductions(x)", "x", ExpressionTreeNode.Flags.StaticPreamble, PragmaReductions, false);
			expressionOptimizer.Add("#pragma force_parallel", String.Empty, ExpressionTreeNode.Flags.StaticPreamble, PragmaForceParallel, false);
			expressionOptimizer.Add("#pragma force_serial", String.Empty, ExpressionTreeNode.Flags.StaticPreamble, PragmaForceSerial, false);
			expressionOptimizer.Add("#pragma show_reductions(x)", "x", ExpressionTreeNode.Flags.StaticPreamble, PragmaShowReductions, false);
			expressionOptimizer.Add("#pragma inline(x)", "x", ExpressionTreeNode.Flags.StaticPreamble, PragmaInline, false);
			expressionOptimizer.Add("#pragma unlock(x)", "x", ExpressionTreeNode.Flags.StaticPreamble, PragmaUnlock, false);	
			expressionOptimizer.Add("#pragma out_of_bounds_checks(x)", "x", ExpressionTreeNode.Flags.StaticPreamble, PragmaOutOfBoundsChecks, false);						
		}

        #endregion
	}
}
