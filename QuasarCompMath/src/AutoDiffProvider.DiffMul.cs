/*
 * Computes products of a derivative with a given multiplier for the automatic differentiation
 * provider, and holds helpers around that work. Rule callbacks read the operand, the variable and
 * the multiplier from a pattern match, call DiffMul or DiffRMul, fold constants and hand the
 * result to Yield. DiffMul picks a rule by the kind of the operand node; DiffRMul runs DiffMul and
 * then applies RecursiveAdjoint to its result. RecursiveDiffMul swaps array, member and
 * non-variable argument expressions for fresh variable references, lets the expression optimizer
 * reduce a meta-function call, and then puts the original expressions back. The remaining methods
 * prepare a function body for differentiation, find the first logged optimization pass whose code
 * fails to compile, and build a workbench reference from that result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.Expressions;
using static Quasar.Compiler.InstructionNodes;
using Quasar.Compiler.Logic;
using Quasar.Compiler.Interactivity;
using Quasar.TypeSystem;

namespace Quasar.CompMath
{
	public partial class AutoDiffProvider
	{
		/// <summary>
		/// Rule callback that reads the operand, variable and multiplier from the match slots a, x
		/// and y, and the optional opt slot, which DiffOptions.Parse receives as null when it is
		/// absent. Constant folding runs only on a non-null result, but a null result is still
		/// passed to Yield.
		/// </summary>
		private bool DiffMulEval(MatchResult matchResult)
		{
			var diff = DiffMul(DiffFunction.DiffMulEval,
				matchResult.assignments["a"], matchResult.assignments["x"], matchResult.assignments["y"],
				matchResult.TVS,
				matchResult.infoCallback, matchResult.contextProvider,
				DiffOptions.Parse(Utils_II.GetValueOrDefault(matchResult.assignments, "opt", null))
			);
			if (diff != null)
				CodeBlock.PrecalculateConstants(diff);
			return Yield(matchResult, diff);
		}
		/// <summary>
		/// Same flow as DiffMulEval, but it goes through DiffRMul, so the adjoint step is applied
		/// to the product before constants are folded.
		/// </summary>
		private bool DiffRMulEval(MatchResult matchResult)
		{
			var diff = DiffRMul(DiffFunction.DiffRMulEval,
				matchResult.assignments["a"], matchResult.assignments["x"], matchResult.assignments["y"],
				matchResult.TVS,
				matchResult.infoCallback, matchResult.contextProvider,
				DiffOptions.Parse(Utils_II.GetValueOrDefault(matchResult.assignments, "opt", null))
			);
			if (diff != null)
				CodeBlock.PrecalculateConstants(diff);
			return Yield(matchResult, diff);
		}
		
		/// <summary>
		/// Returns the derivative of op with respect to var multiplied by mulVar, with the kind of
		/// product chosen by the rule for op's node kind; every non-throwing branch except the
		/// $inline one goes through CheckResult.
		/// </summary>
		public ExpressionTreeNode DiffMul(DiffFunction diffFunction, ExpressionTreeNode op, ExpressionTreeNode var, ExpressionTreeNode mulVar,
			TruthValueSystem tvs, ReductionInfoCallback infoCallback, IContextProvider contextProvider, DiffOptions diffOptions)
		{
			// A plain variable is always accepted, and an array indexer only for DiffMul and
			// DiffMulEval. DiffRMul maps its own values to these two before calling, so indexers
			// it accepts also pass here.
			if (var.symbol.type != SymbolTypes.Variable &&
				(diffFunction != DiffFunction.DiffMul && diffFunction != DiffFunction.DiffMulEval || var.symbol.type != SymbolTypes.ArrayIndexer))
			{
				throw new AutoDiffException("`$diffmul({0}, {1}, {2})`: second argument must be a variable!",
					op, var, mulVar);
			}
			
			if (op.symbol.type == SymbolTypes.ArrayIndexer)
			{
				// The copy keeps the caller's tree unchanged, because UnconvertToRNF rewrites the
				// node in place before the switch reads its type.
				op = op.DeepCopy();
				// un-convert to use RNF indexing
				op.UnconvertToRNF();
			}
			
			ExpressionTreeNode res;
			switch (op.symbol.type)
			{
				case SymbolTypes.Scalar:
				case SymbolTypes.String:
				{ // a constant does not depend on var
					res = ExpressionTreeNodeUtils.MakeConstant((double) 0);
					break;
				}
				
				case SymbolTypes.Variable:
				{ // DMUL1, DMUL4: Diff(i, a) = delta(i, a)
					// Example: op = x and var = x gives a copy of mulVar, while op = y gives the
					// constant 0.
					if (op.Equals(var))
						res = mulVar.DeepCopy();
					else
						res = ExpressionTreeNodeUtils.MakeConstant((double) 0);
					break;
				}
				
				case SymbolTypes.Function:
				{ // DIFFCODE_A/B/C/D: D[f(g1(x),...,gn(x))] = f_J_g1(x)(g_j1(x), ...) * g_j(x)^T * ...
					var functionName = op.GetFunctionName();
					
					// The linear backward transform is tried only when var appears verbatim as an
					// argument (compared without types) and an adjoint is defined for that
					// argument position. For example, f(a, x, b) with var x gives position 1.
					if (!IsDimensionsFunction(functionName) && !var.IsCellVectorExpr())
					{
						var pos = Utils_II.IndexOf(op.children, var,
							new Compiler.CodeFactory.TypelessExpressionTreeNodeEqualityComparer());
						
						ExpressionTreeNode dWrtNto;
						if (pos >= 0 && IsAdjointDefined(functionName, op.children.Length, pos, tvs, out dWrtNto, contextProvider))
						{
							res = CodeTransform(op, var, mulVar,
								infoCallback, functionName, diffFunction, BackwardDiffLinear, contextProvider, diffOptions, true);
							break;
						}
					}
					
					// A built-in function has no code to transform: like an operator, it is
					// differentiated in full (e.g. by its $diff rule) and then multiplied by mulVar.
					if (!LocateFunction(functionName, contextProvider, out _, out _))
						goto case SymbolTypes.Operator;
					// A function that can be located has its code transformed with BackwardDiff
					// instead of the linear transform.
					res = CodeTransform(op, var, mulVar,
						infoCallback, functionName, diffFunction, BackwardDiff, contextProvider, diffOptions);
					break;
				}
					
				case SymbolTypes.Operator:
				{ // DIFFCODE_F
					// The full derivative is computed with DiffFunction.Diff whatever diffFunction
					// is, and only afterwards combined with mulVar.
					res = Diff(DiffFunction.Diff, op, var, tvs, infoCallback, contextProvider, diffOptions);
					// Without a product of two non-scalars in op, its derivative is element-wise (the
					// diagonal of the Jacobian) and scales mulVar element by element.
					if (op.Any(n => (n.symbol.IsOperator(OperatorTypes.OP_MULTIPLY) || n.symbol.IsOperator(OperatorTypes.OP_DIVIDE)) &&
						n.children.All(c => !c.TypeInfo.IsScalar() && !c.IsConstantScalar())))
						res = res.Multiply(mulVar, null);
					else
						res = res.PointwiseMultiply(mulVar, null);
					break;
				}
				
				{ // DIFF_PASS
					string functionName;
					if (op.children[0].IsFunction("$inline") && op.children[0].children[0].IsVariableRef(out functionName))
					{
						op = ExpressionTreeNodeUtils.MakeFunctionExpr(functionName, op.TypeInfo,
							op.children.Skip(1).ToArray());
						res = RecursiveDiffMul(diffFunction, op, var, mulVar, tvs, infoCallback, contextProvider, diffOptions);
						PreserveInline(res, functionName);
						return res;
					}
					throw new AutoDiffException("Don't know how to calculate $diffmul({0}, {1}, {2})!",
						op, var, mulVar);
				}
				
				default:
					throw new AutoDiffException("Don't know how to calculate $diffmul({0}, {1}, {2})!",
						op, var, mulVar);
			}
			
			return CheckResult("$diffmul", op, var, mulVar, infoCallback, contextProvider, res);
		}
		
		/// <summary>
		/// Computes the product as DiffMul does, then applies RecursiveAdjoint with mulVar to it; a
		/// null product is returned as null.
		/// </summary>
		public ExpressionTreeNode DiffRMul(DiffFunction diffFunction, ExpressionTreeNode op, ExpressionTreeNode var, ExpressionTreeNode mulVar,
			TruthValueSystem tvs, ReductionInfoCallback infoCallback, IContextProvider contextProvider, DiffOptions diffOptions)
		{
			if (var.symbol.type != SymbolTypes.Variable &&
				(diffFunction != DiffFunction.DiffRMul && diffFunction != DiffFunction.DiffRMulEval || var.symbol.type != SymbolTypes.ArrayIndexer))
			{
				throw new AutoDiffException("`$diffrmul({0}, {1}, {2})`: second argument must be a variable!",
					op, var, mulVar);
			}
			
			// DiffRMul maps to DiffMul, and every other value, DiffRMulEval included, maps to
			// DiffMulEval.
			var diff = DiffMul(diffFunction == DiffFunction.DiffRMul ? DiffFunction.DiffMul : DiffFunction.DiffMulEval,
				op, var, mulVar, tvs, infoCallback, contextProvider, diffOptions);
			if (diff == null)
				return null;
			
			string functionName;
			switch (diff.symbol.type)
			{
				case SymbolTypes.Function:
				{ // DIFF_PASS
					// A call whose first argument is $inline naming a function is rebuilt as a
					// call to that function with the remaining arguments, so the adjoint sees the
					// named function. PreserveInline is then applied with that name to the adjoint
					// result.
					if (diff.children[0].IsFunction("$inline") && diff.children[0].children[0].IsVariableRef(out functionName))
					{
						diff = ExpressionTreeNodeUtils.MakeFunctionExpr(functionName, diff.TypeInfo,
							diff.children.Skip(1).ToArray());
						diff = RecursiveAdjoint(diff, mulVar, infoCallback, tvs, contextProvider);
						PreserveInline(diff, functionName);
						return diff;
					}
					break;
				}
			}
			
			return RecursiveAdjoint(diff, mulVar, infoCallback, tvs, contextProvider);
		}
		
		/// <summary>
		/// Rewrites op so that the derivative target and each non-variable function argument become
		/// plain variable references. It then builds a call to the meta-function for diffFunction,
		/// lets the expression optimizer reduce it, and substitutes the original expressions back.
		/// Strings, scalars and variables go straight to DiffMul with DiffMul as the function.
		/// </summary>
		internal ExpressionTreeNode RecursiveDiffMul(DiffFunction diffFunction, ExpressionTreeNode op, ExpressionTreeNode var, ExpressionTreeNode mulVar,
			TruthValueSystem tvs, ReductionInfoCallback infoCallback, IContextProvider contextProvider, DiffOptions diffOptions)
		{
			if (op.symbol.type == SymbolTypes.String || op.symbol.type == SymbolTypes.Scalar || op.symbol.type == SymbolTypes.Variable)
				return DiffMul(DiffFunction.DiffMul, op, var, mulVar, tvs, infoCallback, contextProvider, diffOptions);
			
			var dict = new Dictionary<string, ExpressionTreeNode>();
			// After this call var may be a new $-prefixed variable reference, and the matching
			// accesses in op have been overwritten in place; dict maps the new name to the
			// original expression.
			HandleNonVariableDerivVar(ref var, op, contextProvider, dict);
			
			if (op.symbol.type == SymbolTypes.Function)
			{
				foreach (var ch in op.children)
				{
					// Each non-variable argument is overwritten in place with $a followed by its
					// position, and a copy of the original is kept in dict. For example, the
					// second argument of f(x, A[i]+1) becomes $a1.
					if (ch.symbol.type != SymbolTypes.Variable)
					{
						var pos = Utils_II.IndexOf(op.children, ch,
							new Compiler.CodeFactory.ReferenceExpressionTreeNodeEqualityComparer());
						var varRef = ExpressionTreeNodeUtils.MakeVariableRef(string.Format("$a{0}", pos), ch.TypeInfo);
						dict[varRef.GetVariableName()] = ch.DeepCopy();
						ch.CopyFrom(varRef);
					}
				}
			}
			
			var diffOpt = diffOptions.ToExpressionArray();
			
			// The call takes op, var and mulVar, followed by the option expressions, and its type
			// is left unspecified. The result of Process is not captured, so the reduced
			// expression is read from diffMul itself.
			var diffMul = ExpressionTreeNodeUtils.MakeFunctionExpr(GetMetaFunctionName(diffFunction), QTypeInfo.Unspecified,
				Utils_II.Concat(new[] {op, var, mulVar}, diffOpt));
			contextProvider.Compiler.ExpressionOptimizer.Process(diffMul, true, false, false,
				infoCallback, null, tvs, contextProvider);
			
			// The substitution restores both the derivative target and the $a arguments, since
			// both were recorded in dict.
			if (dict.Count > 0)
			{
				// subtitute back arrayindex expressions
				CodeBlock.SubstituteExpressions(dict, diffMul, false, false);
			}
			
			return diffMul;
		}
		
		/// <summary>
		/// A plain variable is left as it is. Array indexers and member references are swapped
		/// through the helpers below, with the new name mapped to the original node in dict. Any
		/// other kind throws.
		/// </summary>
		private static void HandleNonVariableDerivVar(ref ExpressionTreeNode var,
			ExpressionTreeNode op, IContextProvider contextProvider, Dictionary<string, ExpressionTreeNode> dict)
		{
			switch (var.symbol.type)
			{
				case SymbolTypes.Variable:
					break;
				case SymbolTypes.ArrayIndexer:
				{
					var origVar = var;
					var = HandleDiffWrtArrayIndexer(op, var, origVar);
					dict[var.GetVariableName()] = origVar;
					break;
				}
				case SymbolTypes.MemberReference:
				{
					var origVar = var;
					var = HandleDiffWrtMemberReference(op, var, origVar);
					dict[var.GetVariableName()] = origVar;
					break;
				}
				{
					var origVar = var;
					var = HandleDiffWrtArray2ndLevelIndexer(op, var, origVar, contextProvider);
					dict[var.GetVariableName()] = origVar;
					break;
				}
				{
					if (var.parent != null)
						throw new AutoDiffException("Invalid derivative ({0})", var);
					
					for (int i = 0; i < var.children.Length; ++i)
						HandleNonVariableDerivVar(ref var.children[i], op, contextProvider, dict);
					break;
				}
				default:
					throw new AutoDiffException("Invalid derivative ({0})", var);
			}
		}
		
		/// <summary>
		/// The fresh name is the variable's name with a leading $. Only accesses equal to the full
		/// indexer are overwritten: for var A[i] named A, A[i] in op becomes $A, while A[j] is left
		/// alone.
		/// </summary>
		private static ExpressionTreeNode HandleDiffWrtArrayIndexer(ExpressionTreeNode op, ExpressionTreeNode var, ExpressionTreeNode origVar)
		{
			var = ExpressionTreeNodeUtils.MakeVariableRef(string.Format("${0}", var.GetVariableName()), var.TypeInfo);
			// find in op all ArrayIndexer expr to the given variable, match them using
			// full var expr
			foreach (var expr in CodeBlock.EnumVariableAccesses(op, origVar.GetVariableName()))
			{
				if (expr.Equals(origVar))
					expr.CopyFrom(var);
			}
			
			return var;
		}
		
		/// <summary>
		/// Works like HandleDiffWrtArrayIndexer, but an access that differs from the full
		/// expression is also checked at the node GetArrayIndexerRootNode returns for it, and that
		/// node is overwritten when it matches.
		/// </summary>
		private static ExpressionTreeNode HandleDiffWrtArray2ndLevelIndexer(ExpressionTreeNode op, ExpressionTreeNode var,
			ExpressionTreeNode origVar, IContextProvider contextProvider)
		{
			var = ExpressionTreeNodeUtils.MakeVariableRef(string.Format("${0}", GetVariableName(var, contextProvider)), var.TypeInfo);
			// find in op all ArrayIndexer expr to the given variable, match them using
			// full var expr
			foreach (var expr in CodeBlock.EnumVariableAccesses(op, GetVariableName(origVar).GetVariableName()))
			{
				if (expr.Equals(origVar))
					expr.CopyFrom(var);
				else
				{
					var exprRoot = GetArrayIndexerRootNode(expr);
					if (exprRoot.Equals(origVar))
						exprRoot.CopyFrom(var);
				}
			}
			
			return var;
		}
		
		/// <summary>
		/// Accesses are enumerated by the base variable of the member reference, and one is
		/// replaced through its parent when that parent equals the whole reference. For var s.w,
		/// the s.w node in op becomes a $-prefixed reference.
		/// </summary>
		private static ExpressionTreeNode HandleDiffWrtMemberReference(ExpressionTreeNode op, ExpressionTreeNode var, ExpressionTreeNode origVar)
		{
			var = ExpressionTreeNodeUtils.MakeVariableRef(string.Format("${0}", var.GetVariableName()), var.TypeInfo);
			// find in op all member reference expr to the given variable, match them using
			// full var expr
			foreach (var expr in CodeBlock.EnumVariableAccesses(op, origVar.children[0].GetVariableName()))
			{
				if (expr.parent?.Equals(origVar) == true)
					expr.parent.CopyFrom(var);
			}
			
			return var;
		}
		
		/// <summary>
		/// Exact, case-sensitive match against five fixed names.
		/// </summary>
		internal static bool IsAllocationFunction(string functionName)
		{
			return
				functionName == "zeros" ||
				functionName == "czeros" ||
				functionName == "uninit" ||
				functionName == "cuninit" ||
				functionName == "uninit_T";
		}
		
		/// <summary>
		/// Returns the name of the first logged pass whose code yields an error, or null, and
		/// passes the start line of that error through the out parameter, which is -1 when there is
		/// none.
		/// </summary>
		private static string AnalyzeErrorOrigin(Function function, Compiler.Compiler compiler, string message, out int _fragmentLineNumber)
		{
			int fragmentLineNumber = -1;
			string passName = null;
			
			// abort logging xml output
			var logger = compiler.TransformLogger;
			// The logger is closed before its XML is read, and it is replaced by a dummy so that
			// the test compilation below adds nothing to the log.
			logger.Close();
			var doc = logger.OpenXml();
			
			// don't write errors of diagnostic call
			compiler.TransformLogger = new DummyTransformLogger();
			
			// Only passes with result True for the function's name and context name are checked,
			// in document order.
			foreach (XmlElement passElement in doc.SelectNodes(
				string.Format(
					".//function[@name=\"{0}\" and @context-name=\"{1}\"]/pass[result=\"True\"]",
					function.descriptor.name,
					function.descriptor.contextName
				)
			).OfType<XmlElement>())
			{
				var cb = new CodeBlock(passElement.SelectSingleNode("code").InnerText);
				
				Compiler.Compiler.OnShowInformationCallback onMessage = (CompilerMessage msg, bool isTopHandler) =>
				{
					// Errors about an unset output argument are ignored. Any other error records
					// the pass name and the start line, and a later error in the same pass
					// overwrites that line.
					if (msg.type == CompilerMessage.Types.Error &&
						!Regex.IsMatch(msg.message, "output argument `(\\w+)` was not set")
					)
					{
						passName = passElement.GetAttribute("name");
						var l = msg.line_number;
						fragmentLineNumber = l.start;
					}
					
					return false;
				};
				bool oldReport = compiler.Settings.ReportMultipleErrors;
				compiler.Settings.ReportMultipleErrors = true;
				try
				{
					int numOfPreviousMessages = compiler.messages.Count;
					
					var f = (Function) cb.First;
					compiler.Contexts.Push(new Compiler.Compiler.Context(compiler, f.descriptor));
					compiler.PushInformationCallback(onMessage);
					compiler.PhaseII_CompileRange(f.Content, true);
					// Messages added since the count was taken are also replayed through the
					// callback, so errors that were stored and not only reported are seen.
					for (int i = numOfPreviousMessages; i < compiler.messages.Count; ++i)
						onMessage(compiler.messages[i], true);
					
					if (passName != null)
						break;
				}
				catch (CompilerException ex)
				{
					// A compile exception is fed to the callback as an error and ends the search,
					// even when the callback ignores it.
					onMessage(new CompilerMessage(
						compiler.Program,
						ex.line_number,
						CompilerMessage.Types.Error,
						0,
						ex.Message
					), true);
					
					break;
				}
				finally
				{
					// Undoes the context and callback pushes and restores the setting, also when
					// the loop breaks.
					compiler.PopInformationCallback();
					compiler.Contexts.Pop(true);
					compiler.Settings.ReportMultipleErrors = oldReport;
				}
			}
			
			_fragmentLineNumber = fragmentLineNumber;
			return passName;
		}
		
		/// <summary>
		/// Builds a bracketed kernelopt reference whose m, f and c parameters carry the file,
		/// function and context. The p parameter is added only for a non-null pass name, and r only
		/// for a line of 0 or more, which matches the -1 default of AnalyzeErrorOrigin.
		/// </summary>
		private static string GenerateCodeWorkBenchLink(string sourceFileName, string name, string contextName,
			string passName, int fragmentLineNumber)
		{
			var sb = new StringBuilder();
			sb.Append("[link:kernelopt");
			sb.Append("?m=");
			sb.Append(sourceFileName);
			sb.Append("&f=");
			sb.Append(name);
			sb.Append("&c=");
			sb.Append(contextName);
			if (passName != null)
			{
				sb.Append("&p=");
				sb.Append(passName);
			}
			if (fragmentLineNumber >= 0)
			{
				sb.Append("&r=");
				sb.Append(fragmentLineNumber);
			}
			sb.Append("]");
			return sb.ToString();
		}
		
		/// <summary>
		/// Rejects a function whose ad_support attribute sets no_diff, infers types, then runs a
		/// fixed transform pipeline over the body, with extra steps switched on by ad_support
		/// parameters.
		/// </summary>
		private void PrepareADSupport(CodeBlock cb, IContextProvider contextProvider)
		{
			var func = (Function) cb.First;
			var compiler = contextProvider.Compiler;
			var funcProvider = new FunctionContextProvider(func, compiler);
			
			cb.SetAutoGenerated();
			// The attribute is looked up within the function body only, and that range is popped
			// again before type inference.
			cb.PushFunctionBody(func);
			var ad_support = cb.EnumCodeAttributes().FirstOrDefault(attr => attr.name == "ad_support");
			cb.PopRange();
			
			if (ad_support != null)
			{
				if ((bool?) ad_support.@params["no_diff"] == true)
					throw new AutoDiffException("Function `{0}` has code attribute `{{!ad_support no_diff=true}}` set and does not support automatic differentiation!",
						func.Name);
			}
			
			cb.PerformTypeInference(compiler);
			
			// The body range and the compiler context are pushed here and popped in reverse order
			// in finally, after the pipeline ends.
			cb.PushRange(func.Body);
			compiler.Contexts.Push(new Compiler.Compiler.Context(compiler, func));
			ITransformPipelineData data;
			cb.BeginTransformPipeline(out data, funcProvider, null);
			try
			{
				cb.ApplyTransform(new SimpleConstantValuePropagation(), data);
				cb.ApplyTransform(new OptimizeExpressions(compiler.ExpressionOptimizer, null,
					compiler.ReductionCallback, func.Body.First.BasicBlock.TVS), data);
				
				cb.ApplyTransform(new FunctionInlining(funcName => FunctionProvider(contextProvider, funcName),
					contextProvider.TypeResolver, contextProvider.TypeCache, false, false, new List<string>()), data);
				cb.ApplyTransform(new SimpleAlgebraicSimplification(true), data);
				
				// convert MatVec codes to loops
				if (ad_support != null && (bool?) ad_support.@params["convert_matrix_ops_to_loops"] == true)
				{
					// Matrix slicing becomes loops. The follow-up steps run only when the pipeline
					// reports CMSLP, and dead code elimination runs only when it reports AUTOVEC.
					cb.ApplyTransform(new ConvertMatrixSlicingToLoops
					{
						removeReductions = true,
						removeKernels = true,
						expandVecXLoops = true,
						atomizeFullRange = true
					}, data);
					if (data.GetResult("CMSLP"))
						cb.ApplyTransform(new OptimizeConstantVectorIndices(), data);
					cb.ApplyTransform(new SimpleConstantValuePropagation(), data);
					cb.ApplyTransform(new SimpleAlgebraicSimplification(true), data);
					
					if (data.GetResult("CMSLP"))
						cb.ApplyTransform(new AutoVectorization(AutoVectorization.Modes.None,
							AutoVectorization.Modes.DeclaredOnly,
							(l, f, a) => { }), data);
					if (data.GetResult("AUTOVEC"))
						cb.ApplyTransform(new EliminateDeadCode(null, false, EliminateDeadCode.Modes.Default), data);
					
					// Types are inferred again over the function content after these loop
					// rewrites.
					cb.PushRange(func.Content);
					cb.PerformTypeInference(compiler);
					cb.PopRange();
				}
				
				cb.ApplyTransform(new ConvertTernaryCondIfToRegularIf(), data);
				
				if (ad_support != null && (bool?) ad_support.@params["kernel_fusion"] == true)
				{
					// A missing fusion_strategy falls back to min_syncgrid in the inserted
					// kernel_fusion attribute.
					var strategyStr = (string) ad_support.@params["fusion_strategy"];
					cb.InsertCodeAttribute(
						cb.First, cb.First.LineNumber,
						new CodeAttribute("kernel_fusion",
							new CodeAttributeParameters {
								{"strategy", ExpressionTreeNodeUtils.MakeConstant(strategyStr ?? "min_syncgrid")}
							}
						)
					);
				}
			}
			finally
			{
				cb.EndTransformPipeline(data);
				compiler.Contexts.Pop(true);
				cb.PopRange();
			}
		}
		
		/// <summary>
		/// Writes only when enableLogging is set, and Debug.WriteLine itself is compiled in only
		/// for builds that define DEBUG.
		/// </summary>
		internal void Log(string format, params object[] args)
		{
			if (this.enableLogging)
				Debug.WriteLine(format, args);
		}
	}
}
