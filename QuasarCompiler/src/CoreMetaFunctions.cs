/*
 * Registers compile-time rewrite rules and meta-functions with an ExpressionOptimizer, and
 * rewrites each matched expression node in place. Initialize, called from the constructor, pairs
 * every pattern with a handler or a replacement string. Handlers read named sub-expressions from
 * MatchResult.assignments, and those that produce a result pass it to one of the Yield overloads,
 * which copy it into match.node. Constant folding and $eval run on a private DirectInterpreter
 * whose local context is pushed and popped around each evaluation. $specialize and $typerecon
 * clone a function blueprint, deduce type substitutions from constraints, rebuild the body with
 * them and then compile it or infer its types, caching results per function, constraint and
 * context name, while contexts they push onto the compiler's stack are popped again in finally
 * blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using Quasar.Computations.CPU;
using Quasar.Runtime;
using Quasar.Utils;
using Quasar.Computations.Math;
using Quasar.Compiler.CodeFactory.Transforms;
using Extensions = System.Linq.Enumerable;
using System.Diagnostics;
using Quasar.TypeSystem;
using Quasar.Compiler.CodeFactory;
using static Quasar.Computations.CoreUtils;
using static Quasar.Compiler.Compiler;
using Quasar.Interpreter;
using SValue = Quasar.Computations.QValue;
using STypeInfo = Quasar.TypeSystem.QTypeInfo;
using System.Runtime.CompilerServices;

namespace Quasar.Compiler
{
	public sealed class CoreMetaFunctions : IDisposable
	{
		/// <summary>
		/// Optimizer that receives every rule from Initialize; its cpuEngine also backs the
		/// interpreter, so CompileTimeComputer and Eval pop their results from
		/// processor.cpuEngine.EvaluationStack.
		/// </summary>
		private	ExpressionOptimizer			processor;
		/// <summary>
		/// Shared with the compiler; LocalContext and Compiler are read from its top context, so
		/// both change as contexts are pushed and popped during specialization.
		/// </summary>
		private	ContextStack				contextStack;
		/// <summary>
		/// Private interpreter for compile-time evaluation; every use pushes a context before
		/// binding names and pops it in a finally block.
		/// </summary>
		private DirectInterpreter			interpreter;
		/// <summary>
		/// Cached provider, rebuilt by the ContextProvider property when the current compiler
		/// changes.
		/// </summary>
		private IContextProvider			contextProvider;

				/// <summary>
				/// Specialization results keyed by function, constraints and context name; the
				/// value is a variable node naming the generated function, and a null value marks a
				/// specialization still being built.
				/// </summary>
				Dictionary<SpecializationEntry, ExpressionTreeNode>
											specializationCache				=	new Dictionary<SpecializationEntry, ExpressionTreeNode>();
				/// <summary>
				/// Reconstructed function types per entry; a null value marks a reconstruction in
				/// progress or one that failed, and a null hit is answered with the unspecified
				/// type.
				/// </summary>
				Dictionary<SpecializationEntry, FunctionTypeInfo>
											typeReconstructionCache			=	new Dictionary<SpecializationEntry, FunctionTypeInfo>();
									static	int
											xcounter						=	0;
				/// <summary>
				/// Entries whose reductions were generated for device functions;
				/// EraseLocalSpecializations drops exactly these from specializationCache.
				/// </summary>
				List<SpecializationEntry>	localSpecializationFunctions	=	new List<SpecializationEntry>();
				/// <summary>
				/// Instruction used for error locations and for the lineNumber property; set at the
				/// start of Specialize and TypeReconstruction and per instruction while a
				/// specialized body is rewritten. Held weakly, so a collected instruction falls
				/// back to unknown location.
				/// </summary>
				WeakReference<InstructionNode>
											reportingIns					=	new WeakReference<InstructionNode>(null);
				/// <summary>
				/// Used by the node-valued Yield to detect a rewrite that leaves the node unchanged
				/// apart from types.
				/// </summary>
				TypelessExpressionTreeNodeEqualityComparer
											typelessComparer				=	new TypelessExpressionTreeNodeEqualityComparer();

		/// <summary>
		/// The interpreter is created before Initialize runs, since the rules registered there call
		/// handlers that use it.
		/// </summary>
		public CoreMetaFunctions(ExpressionOptimizer processor, ContextStack contextStack)
		{
			this.processor	=	processor;
			this.contextStack	=	contextStack;
			this.interpreter	=	new DirectInterpreter(null, processor.cpuEngine, false, false);

			Initialize();
		}

		[DebuggerHidden]
		Context LocalContext
		{
			get { return contextStack.LocalContext; }
		}

		[DebuggerHidden]
		internal Compiler Compiler
		{
			get { return contextStack.LocalContext.compiler; }
		}

		/// <summary>
		/// With no cached provider, the null-conditional yields null, which differs from the
		/// current compiler and forces a new provider, so the first access always builds one.
		/// </summary>
		internal IContextProvider ContextProvider
		{
			get
			{
				if (contextProvider?.Compiler != Compiler)
					contextProvider = new CompilerContextProvider(Compiler);

				return contextProvider;
			}
		}

		/// <summary>
		/// Constant-folding handler for the foldings table. Each pattern variable is bound in a
		/// fresh interpreter context to its constant value or literal, the reduction's search
		/// expression (for example `x+y`) is evaluated with those bindings, and the popped value
		/// replaces the matched node. Non-foldable inputs set DisableCache on the node and return
		/// false without rewriting.
		/// </summary>
		bool CompileTimeComputer(MatchResult match)
		{
			try
			{
				interpreter.PushContext();
				// Stays true only while every input is an integral scalar constant or an int
				// literal; for 6/3 the result 2.0 becomes int 2, while for 2.5*2 the result 5.0
				// stays a double.
				bool castToInt	=	true;

				foreach (string name in match.assignments.Keys)
				{
					ExpressionTreeNode node	=	match.assignments[name];

					// Non-leaf inputs: operator nodes have their operands bound as x and y and are
					// run through this method again, nameless variable wrappers are unwrapped to
					// their first child, and any other non-constant compound input throws.
					if (!node.IsLeaf)
					{
						if (node.symbol.type == SymbolTypes.Operator)
						{
							var	dict	=	new Dictionary<string, ExpressionTreeNode>();
							dict["x"]	=	node.children[0];

							if (node.children.Length > 1)
								dict["y"]	=	node.children[1];

							var	subMatch	=	new	MatchResult(node, null, dict, ContextProvider);

							CompileTimeComputer(subMatch);
						}
						else if (node.symbol.type == SymbolTypes.Variable && String.IsNullOrEmpty((string) node.symbol.value))
							node	=	node.children[0];
						else if (!node.TypeInfo.constantValue.HasValue)
							throw new NotSupportedException("Compile time computations: internal error!");
					}

					STypeInfo		typeInfo	=	node.TypeInfo;

					// A binding that is not a literal of a foldable kind and has no constant value
					// cannot be evaluated here.
					if (node.symbol.type != SymbolTypes.Scalar && node.symbol.type != SymbolTypes.Scalar
						&& node.symbol.type != SymbolTypes.String && !typeInfo.constantValue.HasValue)
					{
						match.node.flags	|=	ExpressionTreeNode.Flags.DisableCache;
						return false;
					}
					
					// Constant values take precedence over the node's own symbol when binding the
					// name.
					if (node.TypeInfo.constantValue.HasValue)
					{
						interpreter.LocalContext[name]	=	typeInfo.constantValue.Value;
						castToInt	&=	(typeInfo.typeSpec == SValue.Types.QVT_SCALAR) && Utils_II.IsInteger(typeInfo.constantValue.Value.ToDouble());
					}
					else
					{
						interpreter.LocalContext[name]	=	SValue.FromSymbol(node.symbol);
						castToInt	&=	node.symbol.value is int;
					}
				}

				// A match without a reduction has no expression to evaluate, so bindings were made
				// but nothing is rewritten.
				if (match.reduction == null)
					return false;

				// Compute

				interpreter.EvaluateExpression((PostFixExpression) match.reduction.searchExpression);
				SValue	result	=	processor.cpuEngine.EvaluationStack.Pop();

				Yield(match, result, castToInt);
			}
			finally
			{
				// Runs for the early returns above as well, keeping interpreter pushes and pops
				// balanced.
				interpreter.PopContext();
			}
			
			return true;
		}

		/// <summary>
		/// Evaluates a postfix expression with the given name bindings and returns the value. The
		/// interpreter's engine is installed as CpuMgr.Engine for the duration and the previous
		/// engine is restored in finally, even when evaluation throws.
		/// </summary>
		public SValue Evaluate(PostFixExpression postFixExpression, Dictionary<string, SValue> values)
		{
			CpuEngine	localEngine		=	CpuMgr.Engine;
			try
			{
				CpuMgr.Engine	=	(CpuEngine)interpreter.Engine;
				interpreter.PushContext();
				foreach (KeyValuePair<string, SValue> kvp in values)
					interpreter.LocalContext[kvp.Key]	=	kvp.Value;
				interpreter.EvaluateExpression(postFixExpression);
				IComputationEngine	engine	=	interpreter.Engine;
				// The popped stack entry is resolved through EvaluationStack.Evaluate before it is
				// returned.
				return engine.EvaluationStack.Evaluate(engine.EvaluationStack.Pop());
			}
			finally
			{
				CpuMgr.Engine	=	localEngine;
				interpreter.PopContext();
			}
		}

		/// <summary>
		/// $eval(x): evaluates the postfix expression in x with every const variable that has a
		/// known constant value bound by name, then yields the value with integral results cast to
		/// int.
		/// </summary>
		bool Eval(MatchResult match)
		{
			try
			{
				interpreter.PushContext();
			
				// When a name exists in several contexts, the binding made last during this
				// reversed walk is the one the evaluation sees.
				foreach (VariableInfo vi in contextStack.Reverse().SelectMany((Context ctx) => ctx.Values))
				{
					STypeInfo		typeInfo	=	vi.TypeInfo;

					if ((typeInfo.access_modifier & AccessModifiers.@const) > 0)
						if (typeInfo.constantValue.HasValue)
							interpreter.LocalContext[vi.name]	=	typeInfo.constantValue.Value;
				}

				// x must be a PostFixExpression node; the cast throws otherwise.
				interpreter.EvaluateExpression((PostFixExpression) match.assignments["x"]);
				SValue	result	=	processor.cpuEngine.EvaluationStack.Pop();
			
				return Yield(match, result, true);
			}
			finally
			{
				interpreter.PopContext();
			}
		}

		/// <summary>
		/// $str(x): replaces the call with a symbol built from the text of x, so `$str(a+b)` yields
		/// the text form of `a+b`.
		/// </summary>
		bool Str(MatchResult match)
		{
			return Yield(match, new ExpressionTreeNode(new Symbol(match.assignments["x"].ToString())));
		}

		/// <summary>
		/// $subs(p &gt; r, e): p is the search pattern, r its replacement and e the expression to
		/// rewrite. The pattern is deep-copied before it receives its own variable dictionary, and
		/// e itself is rewritten and then yielded.
		/// </summary>
		bool Subs(MatchResult match)
		{
			ExpressionTreeNode	left		=	match.assignments["x"];
			ExpressionTreeNode	right		=	match.assignments["y"];

			// Any first argument other than a `>` pair falls through to the syntax error below.
			if (left.symbol.IsOperator(OperatorTypes.OP_GREATER))
			{
				ExpressionTreeNode	searchExpression	=	left.children[0].DeepCopy();
				ExpressionTreeNode	resultExpression	=	left.children[1];
				List<MatchResult>	matches				=	new List<MatchResult>();
				List<MatchResult>	lintMatches			=	new List<MatchResult>();
				ReductionDefinition	reduction			=	new ReductionDefinition
				{
					searchExpression		=	searchExpression,
					replacementExpression	=	resultExpression
				};

				searchExpression.variables	=	new OrderedDictionary<string, STypeInfo>();

				ExpressionOptimizer.FindMatches(right, searchExpression, searchExpression.variables, reduction, matches, lintMatches,
					ExpressionOptimizer.ComparisonFlags.None, ContextProvider);

				// Only the first match found is replaced; the loop leaves after one replacement.
				while (matches.Count > 0)
				{
					MatchResult	m	=	matches[0];

					ExpressionOptimizer.Replace(m.node, searchExpression, resultExpression, contextStack.typeCache, ContextProvider);
					break;
				}

				return Yield(match, right);
			}

			throw new GenericCompilerException("Invalid syntax for $subs!");
		}

		/// <summary>
		/// $check(x): asks the current basic block's truth value system whether x can be satisfied
		/// and yields the answer as a string value.
		/// </summary>
		bool Check(MatchResult match)
		{
			ExpressionTreeNode	expr		=	match.assignments["x"];
			SValue				value		=	new SValue(Compiler.CurrentInstruction.BasicBlock.TVS.IsSatisfiable(expr).ToString());
			return Yield(match, value);
		}

		/// <summary>
		/// $assump(x): yields the conjunction of all assertions the current basic block knows about
		/// x.
		/// </summary>
		bool Assump(MatchResult match)
		{
			ExpressionTreeNode	expr		=	match.assignments["x"];
			return Yield(match, (ExpressionTreeNode) Compiler.CurrentInstruction.BasicBlock.TVS.GetAllAssertions(
				Compiler.CurrentInstruction.BasicBlock, new HashSet<ExpressionTreeNode> { expr }));
		}

		/// <summary>
		/// $ubound(x) and $lbound(x) below query the current block's truth value system for a bound
		/// and throw a compiler error when none is known.
		/// </summary>
		bool Ubound(MatchResult match)
		{
			ExpressionTreeNode	expr		=	match.assignments["x"];
			BasicBlock			block		=	Compiler.CurrentInstruction.BasicBlock;
			ExpressionTreeNode	upperBound	=	block.TVS.GetUpperBoundExpr(block, expr);

			// The bound is deep-copied so the tree returned by the truth value system is not the
			// one placed into the matched node.
			if (upperBound != null)
				return Yield(match, upperBound.DeepCopy());

			throw new GenericCompilerException("$ubound: Could not determine an upperbound for expression `{0}`!", expr.ToString());
		}

		bool Lbound(MatchResult match)
		{
			ExpressionTreeNode	expr		=	match.assignments["x"];
			BasicBlock			block		=	Compiler.CurrentInstruction.BasicBlock;
			ExpressionTreeNode	lowerBound	=	block.TVS.GetLowerBoundExpr(block, expr);

			if (lowerBound != null)
				return Yield(match, lowerBound.DeepCopy());

			throw new GenericCompilerException("$lbound: Could not determine a lowerbound for expression `{0}`!", expr.ToString());
		}

		/// <summary>
		/// $simplify(x): simplifies x with the current block's truth value system and its leaf
		/// optimizer.
		/// </summary>
		bool Simplify(MatchResult match)
		{
			// Without a basic block there is no truth value system, so the node is left as it is.
			if (Compiler.CurrentInstruction.BasicBlock == null)
				return false;

			return Yield(match, Compiler.CurrentInstruction.BasicBlock.TVS.SimplifyExpression(match.assignments["x"],
				Compiler.CurrentInstruction.BasicBlock.TVS.LeafOptimizer));
		}

		/// <summary>
		/// Binds x to the expression itself, so the simplified result overwrites the given node in
		/// place; returns false when nothing changed or there is no basic block.
		/// </summary>
		public bool Simplify(ExpressionTreeNode expression)
		{
			MatchResult	match	=	new MatchResult(expression, null, new Dictionary<string, ExpressionTreeNode>{ { "x", expression } }, ContextProvider);
			return Simplify(match);
		}

		/// <summary>
		/// $args[in](f) or $args[out](f): yields a nameless variable node with one VariableDecl
		/// child per input or output argument of f, carrying its name and type text; a function
		/// with inputs (a, b) gives two children.
		/// </summary>
		bool Args(MatchResult match)
		{
			ExpressionTreeNode	expr		=	match.assignments["x"];
			ExpressionTreeNode	type		=	match.assignments["t"];
			bool				directionIn	=	 type.symbol.value as string == "in";
			bool				directionOut=	 type.symbol.value as string == "out";

			if (!directionIn && !directionOut)
				throw new GenericCompilerException("$args[xx] metafunction expects: xx is either 'in' or 'out'!");

			// f must be typed as a function, and its descriptor is then read from the local
			// context by name.
			if (expr.type.type != SValue.Types.QVT_FUNCTION)
				throw new GenericCompilerException("$args[] expects a function name as input!");

			string				functionName	=	(string) expr.symbol.value;
			SValue				sValue			=	LocalContext[functionName].type;
			FunctionDescriptor	fd				=	sValue.value as FunctionDescriptor;

			if (fd == null)
				throw new GenericCompilerException("$args[]: cannot obtain function information!");

			// The nameless variable symbol is the same wrapper form that CompileTimeComputer
			// unwraps to its first child.
			ExpressionTreeNode	result	=	new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, string.Empty, 
				(directionIn ? fd.inArgs : fd.outArgs).Length));

			result.children	=	new ExpressionTreeNode[result.symbol.num_args];
			for (int i = 0; i < result.symbol.num_args; ++i)
			{
				var	arg			=	directionIn ? fd.inArgs[i] : fd.outArgs[i];

				result.children[i]	=	new ExpressionTreeNode(new Symbol(SymbolTypes.VariableDecl, 
					new VariableDeclaration(arg.name, arg.type.ToString())));
			}

			return Yield(match, result);
		}

		/// <summary>
		/// $nops(x): number of children of x, or 1 for a leaf; `$nops(a+b)` yields 2. The double is
		/// yielded without int casting.
		/// </summary>
		bool Nops(MatchResult match)
		{
			ExpressionTreeNode	expr		=	match.assignments["x"];
			return Yield(match, new SValue((double) (expr.children != null ? expr.children.Length : 1)), false);
		}

		/// <summary>
		/// $op(x, n): zero-based child n of x; a leaf counts as one operand and returns itself.
		/// `$op(a+b, 1)` yields b, `$op(a, 0)` yields a, `$op(a+b, 2)` throws.
		/// </summary>
		bool Op(MatchResult match)
		{
			ExpressionTreeNode	expr		=	match.assignments["x"];
			int index	=	ParseInt(match.assignments["n"]);

			// Same operand count rule as Nops, so both functions agree on valid indices.
			int nops	=	expr.children != null ? expr.children.Length : 1;

			if (index < 0 || index >= nops)
				throw new InvalidOperationException($"$op: index out of bounds (got {index}, range: 0..{nops - 1})!");

			return Yield(match, expr.children != null ? expr.children[index] : expr);
		}

		/// <summary>
		/// Builds the pattern that matches a call of fd with num_args arguments. Arguments with a
		/// substitution become a copy of it and the rest typed variable references; with
		/// setVariables the argument types, specialized when dynamic, are recorded as pattern
		/// variables.
		/// </summary>
		ExpressionTreeNode GetSearchExpressionForSpecialization(FunctionDescriptor fd, int num_args, Context newContext,
			Dictionary<Symbol, ExpressionTreeNode> substitutions, bool setVariables)
		{
			ExpressionTreeNode	searchExpr;
			// A non-generic function gives f(a, b); a generic one gives an indexer whose child 0
			// is f[T…] with known type substitutions applied, so arguments start at child 1.
			if (fd.typeArgs.IsNullOrEmpty())
			{
				searchExpr	=	new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, fd.name, num_args));
				searchExpr.children	=	new ExpressionTreeNode[num_args];
				searchExpr.variables	=	new OrderedDictionary<string, STypeInfo>();
			}
			else
			{
				// With T substituted by int, f[T](x, y) becomes children [f[int], x, y].
				ExpressionTreeNode[]	typeNodes	=	CoreUtils.Map(fd.typeArgs, (TypeParameter t) => t.name.MakeVariableRef());
	
				for (int i = 0; i < typeNodes.Length; ++i)
				{
					ExpressionTreeNode	subst;

					if (substitutions.TryGetValue(typeNodes[i].symbol, out subst))
						typeNodes[i]	=	subst.DeepCopy();
				}

				searchExpr	=	new ExpressionTreeNode(new Symbol(SymbolTypes.ArrayIndexer, fd.name, num_args));
				searchExpr.children	=	new ExpressionTreeNode[num_args + 1];
				searchExpr.variables	=	new OrderedDictionary<string, STypeInfo>();
				searchExpr.children[0]	=	ExpressionTreeNodeUtils.MakeArrayIndExpr(fd.name, STypeInfo.Unspecified,
					typeNodes);
			}

			// Reads argument types from newContext, so that context must already hold every input
			// argument.
			for (int i = 0; i < num_args; ++i)
			{
				string		varName		=	fd.inArgs[i].name;
				STypeInfo	type		=	newContext[varName].TypeInfo;
				int			childIndex	=	searchExpr.symbol.type == SymbolTypes.ArrayIndexer ? 1 + i : i;
				ExpressionTreeNode	substitution;

				if (substitutions.TryGetValue(new Symbol(SymbolTypes.Variable, varName), out substitution))
					searchExpr.children[childIndex]	=	substitution.DeepCopy();
				else
					searchExpr.children[childIndex]	=	varName.MakeVariableRef(type);

				if (setVariables)
				{
					if (type.IsDynamic)
						type	=	SpecializeType(type, newContext);

					searchExpr.variables[varName]	=	type;
				}
			}
			
			// All nodes share the root's variable dictionary and get parent links, as the pattern
			// matcher expects of a search expression.
			searchExpr.Visit(ExpressionTreeNode.VisitingStrategy.ChildrenFirst, (v) =>
			{
				v.variables	=	searchExpr.variables;
				ExpressionTree.SetParent(v);
				return true;
			});

			return searchExpr;
		}

		/// <summary>
		/// $specialize(f, constraints): generates a copy of f with types fixed by the constraints,
		/// compiles it, registers reductions so calls of f matching the constraints are redirected
		/// to the copy, and yields a variable node naming it. The optional "generic" assignment
		/// comes from the public overload.
		/// </summary>
		bool Specialize(MatchResult match)
		{
			ExpressionTreeNode	functionNameNode	=	match.assignments["x"];

			// Constraints are deep-copied because Unlazify below rewrites them and they then
			// become part of the cache key.
			ExpressionTreeNode	constraints			=	match.assignments["y"].DeepCopy();

			bool				allowGeneric		=	true;
			ExpressionTreeNode	generic;

			if (match.assignments.TryGetValue("generic", out generic))
				allowGeneric	=	Convert.ToBoolean(generic.symbol.value);

			// Later error reports point at the instruction that asked for this specialization.
			reportingIns.SetTarget(Compiler.CurrentInstruction);

			// Find existing specialization

			Context				functionDefiningContext;
			FunctionDescriptor	fd	=	LocateFunctionDescriptor(functionNameNode, out functionDefiningContext);

			// True when f is not found, has no defining instruction, or that instruction is a nop;
			// the node is marked uncacheable and returned unchanged.
			if (fd?.GetDefiningInstruction()?.IsNop() != false)
			{
				match.node.flags	|=	ExpressionTreeNode.Flags.DisableCache;
				return true;
			}

			// Check constraints

			fd	=	GetBluePrintFunctionDescClone(fd);
			Compiler.Unlazify(constraints);

			var					entry				=	new SpecializationEntry(functionNameNode, constraints, fd.contextName);
			ExpressionTreeNode	specializationEntry;

			// Cache hit: a null value means this same entry is being specialized further up the
			// call chain; otherwise closure variables are refreshed for the caller's contexts and
			// the cached node is yielded.
			if (specializationCache.TryGetValue(entry, out specializationEntry))
			{
				if (specializationEntry == null)
					throw new InvalidOperationException($"$specialize being called in an infinite recursive loop!");

				FunctionDescriptor	specializationFD	=	LocateFunctionDescriptor(specializationEntry, out var specializationContext);

				CorrectAndUpdateClosureVariables(specializationContext, specializationFD, constraints);
				return Yield(match, specializationEntry);
			}

			specializationCache[entry]	=	null;	// prevent specializing the same stuff multiple times @ once,
													// but catch compiler bugs that cause infinite loops

			bool	finalizePop			=	false;
			// Entries tied to local or closure contexts are not cached beyond this call.
			bool	shouldCache			=	true;
			try
			{
				var	blueprint			=	(InstructionNodes.Function) fd.GetDefiningInstruction();

				// Gather specialization substitutions

				Dictionary<Symbol, ExpressionTreeNode>
									substitutions;
				BooleanExpr			specializationAssertion;
				List<ArgumentDecl>	inArgs, outArgs;
				string				errorMsg;

				InstructionNode		currentInstruction	=	Compiler.CurrentInstruction;
				InstructionNode		targetInstruction;
				Context				targetContext;

				// Picks where the specialized function is inserted: before the current instruction
				// when a constraint names a non-global function variable; next to the blueprint
				// when f is defined in a non-global context of this module, or when the caller is
				// global and f is from this module; otherwise before the enclosing global-scope
				// function in the module context. Only the last two cases are cached.
				if (constraints.children != null && constraints.Any((c) =>
				{
					VariableInfo vinfo;

					return c.symbol.type == SymbolTypes.Variable && c.TypeInfo.typeSpec != 0
						 && c.TypeInfo.typeSpec == SValue.Types.QVT_FUNCTION
						 && Compiler.LocateVariable(c.GetVariableName(), out vinfo)
						 && !vinfo.definingContext.IsGlobalContext;
				}))
				{
					// handle closure variables in specialization constraints
					
					targetInstruction	=	currentInstruction;
					targetContext		=	LocalContext;

					shouldCache			=	false;
				}
				else if (!functionDefiningContext.IsGlobalContext && Compiler.Program.module_name == fd.declaring_module)
				{
					targetInstruction	=	blueprint;
					targetContext		=	functionDefiningContext;

					shouldCache			=	false;
				}
				else if (LocalContext.IsGlobalContext && Compiler.Program.module_name == fd.declaring_module)
				{
					targetInstruction	=	blueprint;
					targetContext		=	functionDefiningContext;
				}
				else
				{
					targetInstruction	=	Compiler.GetContainingFunctionAtGlobalScope();
					targetContext		=	Compiler.ModuleContext;
				}

				// newContext spans the blueprint from its head to the instruction before its exit
				// jump and gets its own truth value system for the deduction below.
				Context				newContext	=	new Context(Compiler, fd);

				this.Compiler.Contexts.Push(newContext);
				newContext.MakeOwnTVS();
				newContext.First	=	blueprint;					
				newContext.Last		=	blueprint.ExitJump.Previous;

				// Fills newContext with arguments and type parameters, asserts the constraints,
				// and splits them into substitutions, a remaining assertion and specialized
				// argument lists.
				if (!PerformTypeParameterDeduction(constraints, blueprint, fd, newContext, out substitutions,
					out specializationAssertion, out inArgs, out outArgs, out errorMsg, allowGeneric))
				{
						throw new GenericCompilerException(errorMsg);
				}

				// Finally create a new specialized function and register it, if no other function was matched before to this
				// constraint

				ExpressionTreeNode	searchExpr	=	GetSearchExpressionForSpecialization(fd, fd.inArgs.Length, newContext, substitutions, true);

				// If an existing reduction already has this exact pattern and the same where
				// clause (none when the remaining assertion is True), its replacement is reused
				// and no function is generated; the pending null cache entry is removed.
				ReductionDefinition	reduction	=	Compiler.ExpressionOptimizer.FindExact(searchExpr);

				if (reduction != null
					&& (reduction.whereClause == null && specializationAssertion.Equals(BooleanExpr.True)
						|| reduction.whereClause != null && reduction.whereClause.Equals(specializationAssertion)))
				{
					match.node.flags	|=	ExpressionTreeNode.Flags.DisableCache;

					specializationCache.Remove(entry);
					return Yield(match, reduction.replacementExpression);
				}

				// Any device where clause in the constraints makes the copy a device function;
				// non-kernel functions get unspecified output types, to be inferred when the copy
				// is compiled.
				FunctionDescriptor	newFd	=	new FunctionDescriptor
				{
					name	=	GenerateUniqueSpecializedFunctionName(Compiler.Program.module_name, functionNameNode.symbol.ToString()),

					functionType	=	constraints.Any(Compiler.IsDeviceWhereClause)
										? FunctionTypes.DeviceFunction : fd.functionType,
					declaring_module	=	targetContext.compiler.Program.module_name,
					contextName	=	fd.contextName,
					closureVars	=	fd.closureVars.Copy(),
					inArgs		=	inArgs.ToArray(),
					outArgs		=	fd.functionType != FunctionTypes.KernelFunction ? CoreUtils.Map(outArgs, (t) => new ArgumentDecl(t.name, STypeInfo.Unspecified)) : outArgs.ToArray(),
					typeArgs	=	new TypeParameter[0],
				};

				newFd.typeInfo	=	ExpressionCompiler.FunctionTypeInfoFromDescriptor(newFd, true);
				// Only the Unsafe and TargetSpecificKernel flags carry over. RequiresSpecialization and
				// MakeClosure are cleared, because they describe the generic blueprint, not this
				// specialization.
				newFd.flags	=	fd.flags & (FunctionFlags.Unsafe | FunctionFlags.TargetSpecificKernel)
								| (allowGeneric ? 0 : FunctionFlags.Specialized);
				newFd.flags	&=	~(FunctionFlags.RequiresSpecialization | FunctionFlags.MakeClosure);
				newFd.closureVars.name	=	Compiler.GenerateClosureVarName();

				// The range stops one instruction before the list's last node.
				InstructionList	specializedFunction	=	BuildSpecializedFunction(constraints, fd, newContext, blueprint, substitutions, specializationAssertion, newFd);
				InstructionNode	first				=	specializedFunction.First;
				InstructionNode	last				=	specializedFunction.Last.Previous;
				InstructionRange	range			=	new InstructionRange(first, last);

				// Register the specialized function for multiple dispatch

				if (fd.functionType != FunctionTypes.KernelFunction)
				{
					// One reduction per accepted call arity: with three inputs of which one has a
					// default, arities 2 and 3 are registered, the arity-2 one filling in the
					// default.
					int numOptionalArgs	=	fd.inArgs.Count(arg => arg.defaultValue != null);
					for (int i = fd.inArgs.Length - numOptionalArgs; i <= fd.inArgs.Length; ++i)
						GenerateSpecializationReduction(fd, entry, targetContext, blueprint, 
							newContext, substitutions, specializationAssertion, newFd, 
							specializedFunction, first, numOptionalArgs, i);
				}

				// Copies of functions from another module lose their line numbers.
				if (this.Compiler.Program.module_name != fd.declaring_module)
				{
					specializedFunction.ForEach(ins =>
					{
						ins.LineNumber	=	new LineNumberRange();
						ins.Flags	|=	DebuggingFlags.None;
					});
				}

				// Inserted before compiling, so the copy is part of the target program when
				// PhaseII_CompileRange runs.
				targetInstruction.List.InsertBefore(targetInstruction, specializedFunction, false);

				// With this done, analyze how if the function compiles at all and raise meaningful error messages if not.

				this.Compiler.Contexts.Pop(true);
				finalizePop					=	true;

				var	c	=	this.Compiler;

				// Cleared so that HasErrors below reflects only errors raised while compiling the
				// copy.
				LocalContext.ClearErrors();
				targetContext.ClearErrors();

				// The code text is rendered only if a message handler actually needs it.
				Lazy<string>	intermediateCodeString	=	new Lazy<string>(()
					=> new CodeBlock(range).ToString(0, false).TrimTrailingSpace());

				// State is saved and targetContext pushed; the finally block below pops and
				// restores both.
				c.Contexts.SaveState();
				c.Contexts.Push(targetContext);
				// Adds the function, the constraints and, for the top handler, the compiled code
				// to messages raised while compiling the copy; messages of the two kinds tested
				// first are passed through unchanged by returning false.
				c.PushInformationCallback((CompilerMessage message, bool isTopHandler) =>
				{
					// specialization error is insufficient - add more details

					if ((message.type == CompilerMessage.Types.Warning && message.subType == 7)
						|| (message.type == CompilerMessage.Types.Information && message.subType == 1)
					)
					{
						return false;
					}

					StringBuilder	stringBuilder	=	new StringBuilder();
			
					stringBuilder.AppendLine(message.message);
					stringBuilder.AppendFormat("--- During specialization of function `{0}` with constraint `{1}`", functionNameNode.ToString(), constraints.ToString());

					if (isTopHandler)
					{
						stringBuilder.AppendLine();		// <br />
						stringBuilder.AppendLine("--- In code fragment being compiled:");
						stringBuilder.Append("[`");
						stringBuilder.Append(intermediateCodeString.Value);
						stringBuilder.Append("']");
					}

					// The blueprint's require_specialization attribute, when present, supplies the
					// stated reason.
					var	cb	=	new CodeBlock(blueprint.List, false, false);
					cb.PushFunctionBody(blueprint);
					CodeAttribute specializationReason	=	cb.EnumCodeAttributes().
						FirstOrDefault((attr) => attr.name == "require_specialization");

					if (specializationReason != null)
					{
						stringBuilder.AppendLine();		// <br />
						stringBuilder.AppendFormat("--- Specialization reason: {0}",
							(string) specializationReason.@params["reason"]);
					}

					message.message	=	stringBuilder.ToString();
					
					return true;
				});

				try
				{
					// Compiles only the inserted range.
					c.PhaseII_CompileRange(range, true);
				}
				catch (Exception e)
				{
					StringBuilder	stringBuilder	=	new StringBuilder();

					// Rendering the code may itself fail; such failures are ignored so the
					// original message still reaches the exception below.
					try
					{
						stringBuilder.Append((e as CompilerException)?.description ?? e.Message);
						stringBuilder.AppendLine();		// <br />
						stringBuilder.AppendLine("--- In code fragment being compiled:");
						stringBuilder.Append("[`");
						stringBuilder.Append(new CodeBlock(range).ToString());
						stringBuilder.Append("']");
					}
					catch (Exception)
					{ }

					// Any failure is rethrown as one CompilerException located at reportingIns.
					ReportingInfo	info	=	GetReportingInfo();

					stringBuilder.AppendFormat("\n--- During specialization of function `{0}` with constraints `{1}` - see above.",
						functionNameNode.ToString(), constraints.ToString());

					var	cb	=	new CodeBlock(blueprint.List, false, false);
					cb.PushFunctionBody(blueprint);
					CodeAttribute specializationReason	=	cb.EnumCodeAttributes().
						FirstOrDefault((attr) => attr.name == "require_specialization");

					if (specializationReason != null)
					{
						stringBuilder.AppendFormat("\n--- Specialization reason: {0}",
							(string) specializationReason.@params["reason"]);
					}

					throw new CompilerException(info.source_filename, info.linenumber, stringBuilder.ToString(), info.text);
				}
				finally
				{
					// Undo order mirrors setup: callback, target context, current instruction,
					// then the saved stack state.
					c.PopInformationCallback();
	
					c.Contexts.Pop(false);

					c.SetCurrentInstruction(currentInstruction);
					c.Contexts.RestoreState(true);
				}

				// Errors raised rather than thrown during the compile are turned into a single
				// exception here.
				if (LocalContext.HasErrors)
				{
					LocalContext.ClearErrors();

					ReportingInfo	info	=	GetReportingInfo();

					throw new CompilerException(info.source_filename, info.linenumber,
						$"--- During specialization of function `{functionNameNode.ToString()}` with `{constraints.ToString()}` - see above.", info.text);
				}

				// Makes the new kernel or device function visible as a closure variable in the
				// contexts between the caller and targetContext.
				CorrectAndUpdateClosureVariables(targetContext, newFd, constraints);
			
				// The result names the new function and carries a value built from its type info,
				// so the call site sees the specialized type.
				specializationEntry	=	new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, newFd.name),
						Compiler.ValueFromTypeInfo(newFd.typeInfo));

				// For uncached cases the null in-progress marker is removed, so a later request
				// specializes again.
				if (shouldCache)
					specializationCache[entry]	=	specializationEntry;
				else
				{
					specializationCache.Remove(entry);
				}

				return Yield(match, specializationEntry);
			}
			finally
			{
				// Reached when an exception left newContext on the stack.
				if (!finalizePop)
				{
					this.Compiler.Contexts.Pop(true);
				}
			}
		}

		/// <summary>
		/// Only for kernel and device functions, and skipped when the constraints are the constant
		/// 1.0. Walks contextStack until the defining context; each context passed that lacks the
		/// name gets a closure-variable copy of its entry, and non-global ones also add it to their
		/// function's closure fields.
		/// </summary>
		void CorrectAndUpdateClosureVariables(Context definingContext, FunctionDescriptor fd, ExpressionTreeNode constraints)
		{
			// handle closure variables

			if (fd.functionType == FunctionTypes.KernelFunction || fd.functionType == FunctionTypes.DeviceFunction)
			{
				if (constraints.IsConstantScalarWithValue(1.0))
					return;

				VariableInfo	varInfo	=	definingContext[fd.name];

				foreach(Context ctx in contextStack)
				{
					if (ReferenceEquals(ctx, definingContext))
						break;

					if (!ctx.ContainsKey(fd.name))
					{
						ctx[fd.name]	=	new VariableInfo(varInfo.name, varInfo.type, varInfo.definingInstruction, definingContext, varInfo.flags)
											{ 	isClosureVariable = true };

						if (!ctx.IsGlobalContext)
							ctx.fd.closureVars.AddField(new TypedFieldInfo(varInfo.name, varInfo.TypeInfo));
					}
				}
			}
		}

		/// <summary>
		/// Requires a "blueprint" CodeBlock in fd.metadata whose first instruction is the function
		/// head. The clone gets the same metadata entry, so it can be passed to this method and to
		/// PrepareBlueprint again.
		/// </summary>
		static FunctionDescriptor GetBluePrintFunctionDescClone(FunctionDescriptor fd)
		{
			CodeBlock	blueprint	=	(CodeBlock) fd.metadata["blueprint"];

			fd	=	(FunctionDescriptor) ((InstructionNodes.Function) blueprint.First).descriptor.Clone();
			fd.metadata["blueprint"]	=	blueprint;

			return fd;
		}

		/// <summary>
		/// Adds one reduction for arity num_args: the search pattern calls fd with num_args
		/// arguments, and the replacement calls newFd with all of its inputs. It is placed in the
		/// body before the terminator and registered in definingContext.
		/// </summary>
		private void GenerateSpecializationReduction(FunctionDescriptor fd, SpecializationEntry entry, Context definingContext, InstructionNodes.Function definingInstruction,
			Context newContext, Dictionary<Symbol, ExpressionTreeNode> substitutions, BooleanExpr specializationAssumption, FunctionDescriptor newFd, InstructionList functionBody,
			InstructionNode first, int numOptionalArgs, int num_args)
		{
			// newFd.inArgs lacks the substituted arguments, so the replacement can have fewer
			// children than fd has inputs.
			ExpressionTreeNode	replacementExpr	=	new ExpressionTreeNode(new Symbol(SymbolTypes.Variable,
					newFd.name, newFd.inArgs.Length));
			
			replacementExpr.children	=	new ExpressionTreeNode[newFd.inArgs.Length];
			
			// setVariables is false here; pattern variables are recorded in the loop below, only
			// for arguments that are not defaulted.
			ExpressionTreeNode	searchExpr	=	GetSearchExpressionForSpecialization(fd, num_args, newContext, substitutions, false);
			List<string>		optionalArgs	=	new List<string>(Extensions.Select(
				fd.inArgs.Subarray(num_args, fd.inArgs.Length - num_args), arg => arg.name));

			for (int i = 0; i < newFd.inArgs.Length; ++i)
			{
				string		varName		=	newFd.inArgs[i].name;
				STypeInfo	type		=	newContext[varName].TypeInfo;
				// With inputs (a, b, c = 1) and num_args 2, c is defaulted and becomes the parsed
				// default 1 in the replacement.
				bool		defaultArg	=	num_args < fd.inArgs.Length && optionalArgs.Contains(varName);

				if (type.IsDynamic)
					type	=	SpecializeType(type, newContext);

				if (!defaultArg)
				{
					replacementExpr.children[i]	=	varName.MakeVariableRef(type);
					searchExpr.variables[varName]	=	type;
				}
				else
					replacementExpr.children[i]	=	ExpressionTree.Build(newFd.inArgs[i].defaultValue, null,
						Compiler.TypeResolver, contextStack.typeCache);
			}

			// A single output keeps its type; several outputs give a 1×n cell type built from the
			// output types.
			if (newFd.outArgs.Length == 1)
				replacementExpr.TypeInfo	=	newFd.outArgs[0].type;
			else
				replacementExpr.TypeInfo	=	FixedCellTypeInfo.Create(1, new int[]{1,newFd.typeInfo.outArgTypes.Length}, newFd.typeInfo.outArgTypes, true);

			// The terminator is removed here and added back at the end, so each call appends its
			// reduction right after the previous one.
			functionBody.RemoveLast();
			InstructionNode	reductionIns	;

			reductionIns	=	functionBody.AddLast(new InstructionNodes.Reduction(definingInstruction.LineNumber,
				searchExpr, replacementExpr, specializationAssumption == BooleanExpr.True ? null : (ExpressionTreeNode) specializationAssumption, 0));

			// The lowest arity is generated first, so the function's exit jump lands on the first
			// reduction after the body.
			if (num_args == fd.inArgs.Length - numOptionalArgs)
				((InstructionNodes.Function) first).ExitJump	=	reductionIns;

			// specialization reduction consists of the search expression (generated at the very beginning)
			// and the replacement expression, which is a call to the newly created specialized function

			Compiler.DefineReduction(
				definingInstruction.LineNumber, null, searchExpr,
				replacementExpr.DeepCopy(), null, definingContext,
				out ReductionDefinition	reduction
			);

			// Device-function reductions are flagged local, and their entries are recorded for
			// EraseLocalSpecializations.
			if (fd.functionType == FunctionTypes.DeviceFunction)
			{
				reduction.searchExpression.flags	|=	ExpressionTreeNode.Flags.LocalSpecialization;
				localSpecializationFunctions.Add(entry);
			}
			functionBody.AddTerminator(lineNumber);
		}

		/// <summary>
		/// Builds the specialized body: a head for newFd, a "meta" attribute naming the original, a
		/// fresh clone of the blueprint body, and an assert of the remaining assumption when it is
		/// not True. Then applies transforms, makes local copies of assigned substituted names,
		/// substitutes instruction by instruction and reassigns basic blocks.
		/// </summary>
		InstructionList BuildSpecializedFunction(ExpressionTreeNode constraints, FunctionDescriptor fd,
			Context newContext, InstructionNode definingInstruction, Dictionary<Symbol, ExpressionTreeNode> substitutions, BooleanExpr specializationAssumption,
			FunctionDescriptor newFd)
		{
			reportingIns.SetTarget(definingInstruction);

			// prepare a new function and replicate the original code with applied substitutions

			CodeBlock			functionBody	=	new CodeBlock(true);
			// lineNumber resolves through reportingIns, set to the defining instruction just
			// above.
			InstructionNodes.Function	head	=	functionBody.AppendInstruction(new InstructionNodes.Function(lineNumber, newFd));

			functionBody.AppendCodeAttribute(lineNumber,
				new CodeAttribute("meta", new CodeAttributeParameters{
						{ "ref", (fd.contextName + "::" + fd.name).MakeConstant() },
						{ "desc", $"Specialization of function `{fd.name}` with constraints `{constraints}`" }
				}));

			// The cloned body is appended after the head and the meta attribute.
			InstructionRange	blueprintRange	=	PrepareBlueprint(fd, functionBody);
			
			if (specializationAssumption != BooleanExpr.True)
			{
				PostFixExpressionBuilder	assertion	=	new PostFixExpressionBuilder();
				
				assertion.val((ExpressionTreeNode) specializationAssumption);
				assertion.constant("!Function specialization");
				assertion.function("assert", 2);

				// Anchored at the instruction after the meta attribute and given the basic block
				// of the first cloned instruction.
				InstructionNodes.Expression	insertedNode	=	functionBody.InsertExpressionInstruction(head.Next.Next, definingInstruction.LineNumber, (ExpressionTreeNode) assertion);
				insertedNode.BasicBlock	=	blueprintRange.First.BasicBlock;
			}

			// functionStack holds the function being entered, starting with head;
			// insFunctionReturnStack holds each nested function's last instruction, and reaching
			// it pops both.
			Stack<InstructionNode>	insFunctionReturnStack	=	new Stack<InstructionNode>();
			Stack<FunctionData>		functionStack			=	new Stack<FunctionData>();

			functionStack.Push(new FunctionData(head));

			// Decides whether SimpleSubs may replace a node. Names declared as locals of an
			// enclosing function keep their name, so a nested function's own T is untouched while
			// the outer T is substituted; names not local anywhere are replaced.
			Predicate<ExpressionTreeNode>	emitReplacementFilter	=	node =>
			{
				if (node.TypeInfo is TypeParameter)
					return true;

				if (node.parent != null)
				{
					// cannot do regular assigns, the compiler has the tendency to mix up the types so
					// we get `double = function_ptr`
					if (node.parent.symbol.IsOperator(OperatorTypes.OP_GREATER) || node.parent.symbol.IsOperator(OperatorTypes.OP_DOTDOT))
						if (object.ReferenceEquals(node.parent.children[0],node))
							return false;
				}

				// functionStack is searched from the innermost function outward.
				if (node.symbol.type == SymbolTypes.Function || node.symbol.type == SymbolTypes.Variable
					|| node.symbol.type == SymbolTypes.Variable)
				{
					foreach (FunctionData func in functionStack)
					{
						VariableInfo	finfo;

						if (func.function.localVariables.TryGetValue(node.GetVariableName(), out finfo))
						{
							if (finfo.isClosureVariable && finfo.definingContext != null && finfo.definingContext.fd != null
								&& finfo.definingContext.fd.name == fd.name
								&& finfo.definingContext.fd.declaring_module == fd.declaring_module
							)
							{
								// don't optimize variables which are defined as closure variables
								// because it destroys recursion

								return true;
							}

							return false;
						}
					}

					return true;
				}

				return true;
			};

			try
			{
				// Transforms see only the body after the head.
				functionBody.PushRange(new InstructionRange(head.Next, functionBody.Last));
				functionBody.ApplyTransform(new StripTargetSpecificKernels(), ContextProvider);
				functionBody.ApplyTransform(new ConvertLambdasToRegular(), ContextProvider);

				// substituted variables that are assigned to in the function body get a local copy

				foreach (Symbol key in substitutions.Keys.ToArray())
				{
					// Keys are snapshotted because the loop replaces values.
					string				name		=	(string) key.value;
					ExpressionTreeNode	variableRef	=	name.MakeVariableRef();

					// A substituted name that the body assigns to gets a fresh local initialized
					// from the substituted value, and the substitution maps to that local
					// afterwards; with n substituted by 4 and `n = n+1` in the body, the body then
					// writes to the local.
					if (functionBody.EnumAssignmentsTo(variableRef).Any())
					{
						string				uniqueName	=	Utils_II.GetUniqueName(new HashSet<string>(LocalContext.Keys), name, "$");
						ExpressionTreeNode	value		=	substitutions[key];
						PostFixExpressionBuilder	builder	=	new PostFixExpressionBuilder();

						builder.variableRef(uniqueName, value.TypeInfo);
						builder.val(value);
						builder.assign(value.TypeInfo);
						functionBody.InsertExpressionInstruction(functionBody.First, lineNumber, (ExpressionTreeNode) builder);

						substitutions[key]	=	uniqueName.MakeVariableRef(value.TypeInfo);
					}
				}
			}
			finally
			{
				functionBody.PopRange();
			}

			// Each instruction becomes the reporting location while it is rewritten.
			for (InstructionNode src = head.Next; src != functionBody.End; src = src.Next)
			{
				reportingIns.SetTarget(src);

				// substitute expression

				if (!src.IsFunction() && (!src.IsTypeDef() || ((InstructionNodes.TypeDef) src).IsAlias))
				{
					// Function heads are skipped because their signatures are handled in the
					// switch below; non-alias typedefs are left as they are.
					if (src.Expr != null)
						SimpleSubs(substitutions, src.Expr, emitReplacementFilter, newContext.TVS);
				}

				// Leaving a nested function's last instruction drops it from the local-name lookup
				// of the filter.
				if (insFunctionReturnStack.Count > 0 && insFunctionReturnStack.Peek() == src)
				{
					functionStack.Pop();
					insFunctionReturnStack.Pop();
				}

				// The parser only parses the expression tree and reads the function signature.
				// Closures also use the InstructionNodes.Function to avoid duplicating code of the
				// function signature (as the code is the same), hence a dedicated SignatureParser is needed.

				switch (src.Type)
				{
					case InstructionTypes.II_KEYWORD:
						// Nested function: closure fields are renamed, declaration types in the
						// signature re-parsed and the descriptor rebuilt, then the function is
						// entered.
						if (src.IsFunction())
						{
							InstructionNodes.Function	func	=	(InstructionNodes.Function) src;
	
							if (func.HasClosureVars())
							{
								RenameSubstituteClosureVariables(substitutions, func.descriptor.closureVars);
							}

							SimpleSignatureSubs(substitutions, func.Expr);
							func.descriptor	= ExpressionCompiler.ParseFunctionDeclaration((PostFixExpression) func.Expr,
								fd.declaring_module, this.Compiler.TypeResolver, this.Compiler.TypeCache, true);

							insFunctionReturnStack.Push(func.ExitJump.Previous);
							functionStack.Push(new FunctionData(func));
						}
						else if (src.IsTypeDef())
						{
							InstructionNodes.TypeDef	type	=	(InstructionNodes.TypeDef) src;

							// Moves to the end of the typedef body, so the loop's Next continues
							// at its exit jump and the body is skipped.
							if (type.HasExitJump)
								src	=	type.ExitJump.Previous;
						}

						continue;

					// Only expression instructions carry code attributes, which are checked
					// below; all other types continue.
					case InstructionTypes.II_EXPRESSION:
						break;
					default:
						continue;
				}

				// Resolve @specialize / @auto_specialize attributes

				if (src.Expr.IsCodeAttribute("specialize")
					|| (src.Expr.IsCodeAttribute("auto_specialize") && !Compiler.IsSpecializableFunction(newFd)))
				{
					// Specialization request attributes are removed from the copy, the
					// auto_specialize form only when newFd is not specializable.
					src.Erase();
				}
			}

			// The exit jump now targets the body's end, so reductions appended later are placed
			// after it.
			head.ExitJump	=	functionBody.End;

			// Generate code

			functionBody.ReassignBasicBlocks(this.Compiler, false);

			return (InstructionList)functionBody;
		}

		/// <summary>
		/// Clones the blueprint code, clears the Optimized flag on every cloned instruction after
		/// the head so the copy is optimized again, re-parses the nested function declarations and
		/// appends the clone to functionBody. Returns the range it occupies.
		/// </summary>
		InstructionRange PrepareBlueprint(FunctionDescriptor fd, CodeBlock functionBody)
		{
			var	clonedCodeBlock	=	(CodeBlock)fd.GetMetaData<CodeBlock>("blueprint").Clone();

			clonedCodeBlock.PushRange(new InstructionRange(clonedCodeBlock.First.Next, clonedCodeBlock.End));
			foreach (InstructionNode ins in clonedCodeBlock.Range)
			{
				ins.Flags	=	ins.Flags & ~DebuggingFlags.Optimized;
			}

			// Names the compiler resolves to void are treated as local type parameters, so
			// signatures that use T still parse.
			TypeResolverDelegate	resolver	=	(string varName, TypeResolverFlags flags, out bool isLocal) =>
			{
				STypeInfo	result		=	this.Compiler.TypeResolver(varName, flags, out isLocal);

				if (result.typeSpec != SValue.Types.QVT_VOID)
					return result;

				isLocal		=	true;
				return new TypeParameter(varName);
			};

			// Enable parsing of FunctionDeclaration expressions
			foreach (InstructionNodes.Function func in clonedCodeBlock.Range.OfType<InstructionNodes.Function>())
			{
				func.descriptor	=	ExpressionCompiler.ParseFunctionDeclaration((PostFixExpression)func.Expr, this.Compiler.Program.module_name,
					resolver, this.Compiler.TypeCache, false);
			}

			// The clone's range is popped only after it has been inserted.
			InstructionRange	range	=	functionBody.InsertBlock(functionBody.End, clonedCodeBlock);
			clonedCodeBlock.PopRange();

			return range;
		}

		class FunctionData
		{
			public FunctionData(InstructionNodes.Function function)
			{
				this.function			=	function;
				this.kernelDeviceFunctions	=	new Dictionary<string, InstructionNodes.Function>();
			}

			public readonly InstructionNodes.Function function;
			public Dictionary<string, InstructionNodes.Function> kernelDeviceFunctions;
		}
		
		/// <summary>
		/// Deduces the type parameter substitutions, the remaining assertions and the specialized argument
		/// declarations from the specialization constraints
		/// </summary>
		bool PerformTypeParameterDeduction(ExpressionTreeNode constraints, InstructionNodes.Function functionNode, FunctionDescriptor fd,
			Context newContext, out Dictionary<Symbol, ExpressionTreeNode> substitutions, out BooleanExpr specializationAssertion,
			out List<ArgumentDecl> inArgs, out List<ArgumentDecl> outArgs, out string errorMsg, bool allowGeneralization)
		{
			// establish new context with the types substituted from the specialization parameters

			FunctionDescriptor	blueprintFunc				=	GetBluePrintFunctionDescClone(fd);

			// Input arguments enter newContext without constant values; non-void typed ones are
			// flagged DynamicExpression.
			foreach (ArgumentDecl arg in fd.inArgs)
				newContext.Add(arg.name, RemoveConstantValue(arg.type), functionNode,
					(arg.type.typeSpec == SValue.Types.QVT_VOID ? VariableInfo.Flags.None : VariableInfo.Flags.DynamicExpression));

			// Resets the types on fd's own output declarations; blueprintFunc keeps the original
			// types used further down.
			foreach (ArgumentDecl arg in fd.outArgs)
			{
				arg.type	=	STypeInfo.Unspecified;
				newContext.Add(arg.name, arg.type, functionNode, VariableInfo.Flags.None);
			}

			// Type parameters are entered as variables so constraints such as `T == int` can bind
			// them.
			foreach(TypeParameter typeParam in fd.typeArgs)
				newContext.Add(typeParam.name, (QTypeInfo)typeParam, functionNode, VariableInfo.Flags.ForceNonPolymorphic);

			// Add constraint assertions to new context
			
			TruthValueSystem.Proposition	constraintProposition	=	newContext.TVS.ExpressionToPropositionSet(constraints, true);

			// Find propositions that define type parameters (constraintExpr := (typeParam1 == <evaluate here>) && (typeParam2 == ...))
			// assert TypeParameter check not false already
			if (constraintProposition.expr == BooleanExpr.False)
			{
				// The constraint set reduced to False before anything was asserted.
				inArgs	=	null;
				outArgs	=	null;
				specializationAssertion	=	null;
				substitutions	=	null;
				errorMsg	=	$"invalid constraint (the constraint set `{constraints}` evaluates to false)!";
				return false;
			}

			StringBuilder	errorBuilder	=	new StringBuilder();

			// A null result from AssertTrue means the constraints contradict what is known; the
			// collected text becomes the error.
			if (newContext.TVS.AssertTrue(null, constraintProposition, errorBuilder,
				true, false) == null)
			{
				throw new GenericCompilerException("$specialize: {0}", errorBuilder.ToString());
			}

			// Errors raised on newContext while asserting become the returned message.
			if (newContext.HasErrors)
			{
				inArgs	=	null;
				outArgs	=	null;
				specializationAssertion	=	null;
				substitutions	=	null;
				errorMsg	=	string.Join("\n", Extensions.Select(newContext.GetErrors(), (err) => err.message));
				return false;
			}

			// gather remaining type assertions into the specializationAssertion after the type substitutions have been performed

			// create where clause
			substitutions	=	new Dictionary<Symbol, ExpressionTreeNode>(ExpressionOptimizer.symbolEqualityComparer);

			List<BooleanExpr>					remainingAssertions		=	new List<BooleanExpr>();
			// Assertions are gathered only for type parameters and input arguments, the names a
			// specialization can fix.
			HashSet<ExpressionTreeNode>			neededTypes				=	new HashSet<ExpressionTreeNode>(
				Extensions.Concat(Extensions.Select(fd.typeArgs, (t) => t.name.MakeVariableRef()), Extensions.Select(fd.inArgs, (arg) => arg.name.MakeVariableRef())));
			BooleanExpr							propAssertions			=	newContext.TVS.GetAllAssertions(newContext.EntryBasicBlock, neededTypes);

			// `(T == int) && (n > 0)` gives the substitution T → int and the remaining assertion
			// `n > 0`.
			foreach (ExpressionTreeNode expr in BooleanExpr.GetConjunctions(propAssertions))
			{
				// get all type constraints

				VariableInfo	vinfo;

				// Conjunctions of the form type(x, s) add neither a substitution nor a remaining
				// assertion.
				if (expr.IsFunction("type", 2))
				{
					// type(x, static) or so
					LocateVariableByNode(newContext, expr.children[0], out vinfo);
				}
				else if (((expr.symbol.IsComparisonOperator()) && expr.children[0].symbol.type == SymbolTypes.Variable)
					 || (expr.symbol.IsOperator(OperatorTypes.OP_INVERT)
						&& expr.children[0].symbol.IsComparisonOperator() && expr.children[0].children[0].symbol.type == SymbolTypes.Variable)
				)
				{
					ExpressionTreeNode	left, right;

					// A negated comparison is unwrapped, but only `==` becomes a substitution;
					// negated forms stay as assertions.
					if (expr.symbol.IsOperator(OperatorTypes.OP_INVERT))
					{
						left	=	expr.children[0].children[0];
						right	=	expr.children[0].children[1];
					}
					else
					{
						left	=	expr.children[0];
						right	=	expr.children[1];
					}

					// For function-typed variables whose constraint names a different type, the
					// types must comply in at least one direction, otherwise a type mismatch is
					// thrown.
					if (LocateVariableByNode(newContext, left, out vinfo))
					{
						// type(x,static)
						if (vinfo.type.type == SValue.Types.QVT_FUNCTION || vinfo.type.type == SValue.Types.QVT_FUNCTION)
						{
							STypeInfo	oldType		=	vinfo.TypeInfo;
							STypeInfo	newType		=	right.TypeInfo;

							if (!newType.Equals(oldType))
							{
								var		varName		=	left.GetVariableName();

								if (oldType.IsDynamic)
									oldType	=	SpecializeType(oldType, newContext);

								if ((oldType.SpecificationMatches(newType) != TypeComparisonResult.Comply)
								     && (newType.SpecificationMatches(oldType) != TypeComparisonResult.Comply))
								{
									throw new GenericCompilerException("$specialize: type mismatch for substitution `{0}` (got type `{1}`, should be `{2}`!",
										varName, newType.ToString(), oldType.ToString());
								}

								FunctionDescriptor	funcDesc;
								SValue				value;
								if (right.symbol.type == SymbolTypes.Variable
									&& LocateVariable((string) right.symbol.value, out value)
									&& (funcDesc = value.value as FunctionDescriptor) != null
								)
								{
									// A generic function passed where a concrete function type is
									// declared is first specialized to that type.
									if (oldType.IsStatic && newType.IsDynamic)
										this.Specialize(right, (FunctionTypeInfo) oldType, allowGeneralization);
								}
							}
						}
					}

					// Later equalities for the same variable overwrite earlier ones.
					if (expr.symbol.IsOperator(OperatorTypes.OP_EQUAL))
					{
						substitutions[left.symbol]	=	right;
					}
					else
					{
						remainingAssertions.Add(new BooleanExpr(expr));
					}
				}
				else
				{
					remainingAssertions.Add(new BooleanExpr(expr));
				}
			}

			// Resolve unspecified type parameters
			// Such can happen if a type parameter is not associated with a function argument
			// Example: $specialize(fn, &(T = float3[] :: typeof(T)))

			foreach(TypeParameter typeParam in fd.typeArgs)
			{
				// Type parameters not fixed by any constraint are resolved from what newContext
				// now holds for them.
				SValue			paramValue		=	newContext[typeParam.name].type;

				Symbol	substitutionKey	=	new Symbol(SymbolTypes.Variable, typeParam.name);

				if (!substitutions.ContainsKey(substitutionKey))
				{
					// Only when the context still holds the type parameter object itself: a
					// scalar-kinded parameter fails with an error, any other gets a fixed TypeName
					// node.
					if (paramValue.type != SValue.Types.QVT_LAMBDAEXPRESSION)
						if (ReferenceEquals((paramValue.value as TypeParameter), typeParam))
							if (typeParam.paramType.IsScalar())
							{
								errorMsg	=	$"Could not determine a value for type parameter `{typeParam.name}` (possible cause is that the size of an array could not be determined at compile-time)!";
								inArgs		=	null;
								outArgs		=	null;
								specializationAssertion	=	null;
								substitutions	=	null;
								return false;
							}
							else
							{
								substitutions[substitutionKey]	=	new ExpressionTreeNode(new Symbol(SymbolTypes.TypeName,	"??"));
								newContext[typeParam.name].type	=	substitutions[substitutionKey].type;
							}
						else
						{
							// A deduced value is written as a TypeName from its text.
							substitutions[substitutionKey]	=	new ExpressionTreeNode(new Symbol(SymbolTypes.TypeName,	paramValue.value.ToString()));
						}
				}
				else
				{
					// The context takes the substituted type, so later SpecializeType calls
					// resolve T.
					newContext[typeParam.name].type	=	substitutions[substitutionKey].type;
				}
			}

			// Whatever was not turned into a substitution is checked at run time by the assert
			// inserted in BuildSpecializedFunction.
			specializationAssertion	=	BooleanExpr.CreateAnd(remainingAssertions);

			// create argument declaration


			inArgs	=	new List<ArgumentDecl>();
			foreach (ArgumentDecl arg in fd.inArgs)
			{
				// Substituted inputs are dropped; for f(T, x: T) with T = int the copy has the
				// single input x: int, const removed and default kept.
				if (!substitutions.ContainsKey(new Symbol(SymbolTypes.Variable, arg.name)))
				{
					inArgs.Add(new ArgumentDecl(arg.name,
						Unconst(SpecializeType(newContext[arg.name].TypeInfo, newContext)).Normalize(), arg.defaultValue)
					);
				}
			}

			outArgs	=	new List<ArgumentDecl>();
			for (int i = 0; i < fd.outArgs.Length; ++i)
			{
				// Output names come from the blueprint; types are specialized from fd, then from
				// the blueprint when still dynamic.
				ArgumentDecl	outArg		=	fd.outArgs[i];
				ArgumentDecl	blueprintOutArg	=	blueprintFunc.outArgs[i];
				string			outArgName	=	blueprintOutArg.name;
				ArgumentDecl	newOutArg	=	new ArgumentDecl(outArgName, outArg.type);
				TypedFieldInfo	fieldInfo;

				if (newOutArg.type.IsDynamic)
					newOutArg	=	new ArgumentDecl(outArgName, SpecializeType(outArg.type, newContext));

				if (newOutArg.type.IsDynamic)
					newOutArg	=	new ArgumentDecl(outArgName, SpecializeType(blueprintOutArg.type, newContext));

				// For kernels, a closure field named like the output takes the new type.
				if (fd.functionType == FunctionTypes.KernelFunction && fd.closureVars.fields.TryGetValue(outArgName, out fieldInfo))
					fieldInfo.type	=	newOutArg.type;

				outArgs.Add(newOutArg);
			}

			errorMsg	=	null;
			return true;
		}

		static STypeInfo RemoveConstantValue(STypeInfo typeInfo)
		{
			if (typeInfo.constantValue.HasValue)
			{
				// Copied before clearing, so the caller's type info keeps its constant.
				typeInfo	=	typeInfo.Copy();
				typeInfo.constantValue	=	null;
			}

			return typeInfo;
		}

		/// <summary>
		/// $typerecon(f, constraints): infers f's output types under the constraints without
		/// inserting code or registering reductions, and yields the resulting function type as a
		/// type name. Failures yield the unspecified type, and compiler messages added while it ran
		/// are discarded.
		/// </summary>
		bool TypeReconstruction(MatchResult match)
		{
			ExpressionTreeNode	functionNameNode	=	match.assignments["x"];
			ExpressionTreeNode	constraints			=	match.assignments["y"].DeepCopy();

			reportingIns.SetTarget(Compiler.CurrentInstruction);

			// Find existing specialization

			Context				functionDefiningContext;
			SValue.Types		functionType;
			// The located descriptor is cloned; a null result means the name does not denote a
			// function.
			FunctionDescriptor	fd					=	((FunctionDescriptor)LocateFunctionDescriptor(functionNameNode, out functionDefiningContext, out functionType)?.Clone());

			if (fd == null)
			{
				// can't specialize for datatypes
				return Yield(match, ExpressionTreeNodeUtils.Type(STypeInfo.Unspecified));
			}

			// Unlazified before it becomes part of the cache key, as in Specialize.
			Compiler.Unlazify(constraints);

			var					entry				=	new SpecializationEntry(functionNameNode, constraints, fd.contextName);
			FunctionTypeInfo	result;

			if (typeReconstructionCache.TryGetValue(entry, out result))
			{
				if (result == null)
					return Yield(match, ExpressionTreeNodeUtils.Type(STypeInfo.Unspecified));
				else
				{
					// Only cache hits set DisableCache, which the public overload reports as
					// resultFromCache.
					var	node	=	new ExpressionTreeNode(new Symbol(SymbolTypes.TypeName, result.ToString()),
						Compiler.ValueFromTypeInfo(result));
					node.flags	|=	ExpressionTreeNode.Flags.DisableCache;
					return Yield(match, node);
				}
			}

			// Stays null if any step below returns early, so later requests get the unspecified
			// type.
			typeReconstructionCache[entry]	=	null;	// prevent specializing the same stuff multiple times @ once

			Context		newContext = new Context(Compiler, fd);
			this.Compiler.Contexts.Push(newContext);
			bool		finalizePop			=	false;
			// Messages beyond this count are removed in finally.
			int			errorCount			=		Compiler.messages.Count;

			try
			{
				// Gather specialization substitutions

				var	blueprint	=	(InstructionNodes.Function) fd.GetDefiningInstruction();

				// Returns without yielding; the finally still pops newContext.
				if (blueprint == null || blueprint.List == null)
					return false;

				newContext.MakeOwnTVS();
				newContext.First	=	blueprint;					
				newContext.Last		=	blueprint.ExitJump.Previous;

				Dictionary<Symbol, ExpressionTreeNode>	substitutions;
				BooleanExpr			specializationAssertion;
				List<ArgumentDecl>	inArgs, outArgs;
				string				errorMsg;

				if (!PerformTypeParameterDeduction(constraints, blueprint, fd, newContext, out substitutions,
					out specializationAssertion, out inArgs, out outArgs, out errorMsg, true))
				{
					return Yield(match, ExpressionTreeNodeUtils.Type(STypeInfo.Unspecified));
				}

				// The trailing "$" keeps the name apart from those Specialize generates; node text
				// is used only when the located value is a function.
				FunctionDescriptor	newfd	=	new FunctionDescriptor
				{
					name	=	GenerateUniqueSpecializedFunctionName(Compiler.Program.module_name,
						functionType != SValue.Types.QVT_FUNCTION ? fd.name : functionNameNode.symbol.ToString()) + "$",

					functionType	=	fd.functionType,
					declaring_module	=	fd.declaring_module,
					closureVars	=	GetBluePrintFunctionDescClone(fd).closureVars,
					inArgs		=	inArgs.ToArray(),
					outArgs		=	CoreUtils.Map(outArgs, (t) => new ArgumentDecl(t.name, STypeInfo.Unspecified)),
					typeArgs	=	new TypeParameter[0],
				};

				newfd.typeInfo	=	ExpressionCompiler.FunctionTypeInfoFromDescriptor(newfd, true);

				InstructionList		reconstructionFunction	;

				// A body that cannot be built yields the unspecified type.
				try
				{
					reconstructionFunction	=	BuildSpecializedFunction(constraints, fd, newContext, blueprint, substitutions, specializationAssertion, newfd);
				}
				catch (Exception)
				{
					return Yield(match, ExpressionTreeNodeUtils.Type(STypeInfo.Unspecified));
				}

				// Unlike Specialize, this range includes the list's last node.
				InstructionRange	range				=	new InstructionRange(reconstructionFunction.First, reconstructionFunction.Last);

				this.Compiler.Contexts.Pop(true);
				finalizePop				=	true;

				var	c	=	this.Compiler;

				contextStack.SaveState();
				InstructionNode	instructionBackup	=	LocalContext.currentInstruction;
				// Inference runs in the context that defines f; for a closure variable that is its
				// defining context.
				c.Contexts.Push(GetContext(functionNameNode));

				try
				{
					// Paired with the pop in finally.
					c.PushUnsureFunctionCallStack();

					Context	typeReconstructionContext	=	c.TypeInferenceForBlock(range, false);

					for (int i = 0; i < newfd.outArgs.Length; ++i)
					{
						// Output types are the intersection of the declared, the deduced and,
						// inside a function, the inferred output types, with access modifiers
						// removed.
						STypeInfo		newOutArgType	=	STypeInfo.IntersectTypes(fd.outArgs[i].type, outArgs[i].type);

						if (!typeReconstructionContext.IsGlobalContext)
							newOutArgType	=	STypeInfo.IntersectTypes(newOutArgType, typeReconstructionContext.fd.outArgs[i].type);

						newfd.outArgs[i].type	=	Utils_II.RemoveAccessModifier(newOutArgType).Copy();
					}

					newfd.typeInfo	=	ExpressionCompiler.FunctionTypeInfoFromDescriptor(newfd, true);
				}
				catch (CompilerException ce)
				{
					// Compiler errors are rethrown with the reconstruction noted; any other
					// exception yields the unspecified type.
					ReportingInfo	info	=	GetReportingInfo();

					throw new CompilerException(info.source_filename, info.linenumber, $"{ce.Message}\n--- during type reconstruction of `{functionNameNode.ToString()}` with constraints `{constraints.ToString()}` - see above.", info.text);
				}
				catch (Exception)
				{
					return Yield(match, ExpressionTreeNodeUtils.Type(STypeInfo.Unspecified));
				}
				finally
				{
					c.PopUnsureFunctionCallStack();

					// The temporary function name is removed again from the local context.
					this.LocalContext.Remove(newfd.name);

					contextStack.RestoreState(false);
					c.SetCurrentInstruction(instructionBackup);
				}

				if (newfd.typeInfo == null)
				{
					return Yield(match, ExpressionTreeNodeUtils.Type(STypeInfo.Unspecified));
				}

				ExpressionTreeNode	specializationEntry	=	new ExpressionTreeNode(new Symbol(SymbolTypes.TypeName, newfd.typeInfo.ToString()),
					Compiler.ValueFromTypeInfo(newfd.typeInfo));

				// Replaces the null marker, so later identical requests hit the cache.
				typeReconstructionCache[entry]	=	newfd.typeInfo;
				return Yield(match, specializationEntry);
			}
			finally
			{
				if (!finalizePop)
				{
					this.Compiler.Contexts.Pop(true);
				}

				// Diagnostics from a speculative reconstruction do not reach the user.
				while (Compiler.messages.Count > errorCount)
					Compiler.messages.RemoveAt(Compiler.messages.Count - 1);
			}
		}

		/// <summary>
		/// Binds functionNameNode as the matched node, so it is overwritten in place by the
		/// resulting type name. fti is null when reconstruction produced no function type.
		/// </summary>
		public bool TypeReconstruction(ExpressionTreeNode functionNameNode, BooleanExpr constraintsExpr,
			out FunctionTypeInfo fti, out bool resultFromCache)
		{
			MatchResult	match	=	new MatchResult(functionNameNode, null, new Dictionary<string, ExpressionTreeNode>{
					{ "x", functionNameNode },
					{ "y", (ExpressionTreeNode) constraintsExpr }
				}, ContextProvider);

			TypeReconstruction(match);

			fti	=	match.node.TypeInfo as FunctionTypeInfo;
			resultFromCache	=	(match.node.flags & ExpressionTreeNode.Flags.DisableCache) > 0;

			return fti != null;
		}

		/// <summary>
		/// Counts cache keys for the same function name and appends the next number, retrying while
		/// a variable of that name exists; with two entries for f and f not optimized, it tries
		/// opt__f3, then opt__f4.
		/// </summary>
		string GenerateUniqueSpecializedFunctionName(string moduleName, string functionName)
		{
			int					cnt		=	specializationCache.Keys.Count(
				(SpecializationEntry a) => a.function.symbol.type == SymbolTypes.Variable && (string) a.function.symbol.value == functionName);

			SValue				value;
			string	varname;

			do
			{
				cnt++;

				if (Compiler.IsOptimizedFunction(functionName))
					varname	=	functionName + cnt;
				else
					varname	=	"opt__" + functionName + cnt;
			}
			while (LocateVariable(varname, out value));

			return varname;
		}

		/// <summary>
		/// Applies substitutions to a tree, children first, for nodes the filter accepts, and
		/// returns whether anything changed. Handles whole-variable replacement, $specialize calls,
		/// type names, variable declarations and lambda scopes.
		/// </summary>
		bool SimpleSubs(Dictionary<Symbol, ExpressionTreeNode> substitutions, ExpressionTreeNode et,
			Predicate<ExpressionTreeNode> filter, TruthValueSystem tvs)
		{
			bool	success	=	false;

			// With no substitutions nothing is visited.
			if (substitutions.Count == 0)
				return success;

			ExpressionTreeNode.VisitorDelegate	visitor	=	null;
			visitor	=	(ExpressionTreeNode node) =>
			{
				// substitute mathematical expressions and functions
				ExpressionTreeNode	replacement;

				// A direct hit replaces the whole node, and its subtree is not visited further.
				if (node.symbol.type == SymbolTypes.Variable && substitutions.TryGetValue(node.symbol, out replacement)
					&& filter(node))
				{
					node.CopyFrom(replacement);
					success	=	true;
					return false;
				}

				// In $specialize(f, c), f and the right sides of equalities in c are substituted,
				// nothing else.
				if (node.IsFunction("$specialize", 2) && filter(node))
				{
					visitor(node.children[0]);

					BooleanExpr		constraintSet	=	tvs.ExpressionToPropositionSet(node.children[1], true).expr;

					foreach (ExpressionTreeNode constraint in BooleanExpr.GetConjunctions(constraintSet))
					{
						if (constraint.symbol.IsOperator(OperatorTypes.OP_EQUAL))
						{
							visitor(constraint.children[1]);
						}
					}

					return false;	// don't resolve obfuscation for specialize(a, Obfuscated(TypeParam))
				}

				// substitute types if possible

				if (node.symbol.type == SymbolTypes.Variable || node.symbol.type == SymbolTypes.Function)
				{
					// Reached when the node's own symbol found no key, such as calls with
					// arguments.
					if (filter(node))
					{
						string		nodeSymbolName	=	(string) node.symbol.value;
						Symbol		symbol			=	new Symbol(SymbolTypes.Variable, nodeSymbolName);

						if (!string.IsNullOrEmpty(nodeSymbolName) && substitutions.TryGetValue(symbol, out replacement))
						{
							if (replacement.symbol.type == SymbolTypes.Variable || replacement.symbol.type == SymbolTypes.TypeName)
							{
								// A type or variable replacement is parsed as a type: pointer
								// types become a typed nullptr check, others only rename the
								// symbol while keeping its argument count, so T(x) with T → int
								// becomes int(x).
								STypeInfo	typeInfo	=	STypeInfo.Parse((string) replacement.symbol.value, Compiler.TypeResolver, Compiler.TypeCache);

								if (typeInfo.IsPointer)
								{
									node.CopyFrom(ExpressionTreeNodeUtils.TypeCheck(new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, "nullptr"), typeInfo), typeInfo));
								}
								else
								{
									node.symbol			=	new Symbol(node.symbol.type, replacement.symbol.value, node.symbol.num_args);
								}

								success	=	true;
							}
							else
							{
								// Any other replacement becomes the first child of an indexer or
								// call: v[i] with v → e becomes an indexer with children [e, i].
								ExpressionTreeNode	newNode	=	new ExpressionTreeNode(new Symbol(node.symbol.type == SymbolTypes.Variable
									? SymbolTypes.ArrayIndexer : SymbolTypes.Function, null, node.symbol.num_args));
								newNode.children	=	node.children.Prepend(replacement);
								node.CopyFrom(newNode);
								
								success	=	true;
							}
						}

						return true;
					}
				}

				// fix symbol declarations
				// Must be done after type substitutions as consequence of type changes

				if (node.symbol.type == SymbolTypes.VariableDecl)
				{
					// Declaration types are re-parsed, resolving names substituted above.
					var				varDecl			=	(VariableDeclaration) node.symbol.value;
					STypeInfo		newType			=	STypeInfo.Parse(varDecl.typeString, Compiler.TypeResolver, contextStack.typeCache);

					node.symbol		=	new Symbol(SymbolTypes.VariableDecl, new VariableDeclaration(varDecl.variableName, newType.ToString()));
					success			=	true;
				}
				else if (node.symbol.IsOperator(OperatorTypes.OP_LAMBDADEFEND))
				{
					// Lambda parameters shadow outer names: children between the context symbol
					// and the last two are removed from a copy of the substitutions.
					Dictionary<Symbol, ExpressionTreeNode>	restricted	=	Utils.Copy(substitutions);

					for (int i = 1; i < node.children.Length - 1; ++i)
					{
						restricted.Remove(node.children[i].symbol);
					}

					ExpressionTreeNode	contextSymbol	=	node.children[0];
					// Symbols are cloned so edits in this body do not reach symbols shared
					// elsewhere.
					contextSymbol.symbol.Set((Symbol) contextSymbol.symbol.Clone());
					
					ExpressionTreeNode	varSymbol		=	node.children[node.children.Length - 2];
					varSymbol.symbol		=	(Symbol) varSymbol.symbol.Clone();

					// Only the lambda body, the last child, is substituted with the restricted
					// set.
					SimpleSubs(restricted, node.children[node.children.Length - 1], filter, tvs);

					success	=	true;
					return false;
				}

				return true;
			};

			et.Visit(ExpressionTreeNode.VisitingStrategy.ChildrenFirst, visitor);
			return success;
		}

		/// <summary>
		/// Re-parses the declared type of every variable declaration in a signature; no other
		/// substitution is applied.
		/// </summary>
		void SimpleSignatureSubs(Dictionary<Symbol, ExpressionTreeNode> substitutions, ExpressionTreeNode et)
		{
			if (substitutions.Count == 0)
				return;

			et.Visit(ExpressionTreeNode.VisitingStrategy.ChildrenFirst, (ExpressionTreeNode node) =>
			{
				// fix symbol declarations

				if (node.symbol.type == SymbolTypes.VariableDecl)
				{
					var				varDecl			=	(VariableDeclaration) node.symbol.value;
					STypeInfo		newType			=	STypeInfo.Parse(varDecl.typeString, Compiler.TypeResolver, contextStack.typeCache);

					node.symbol.Set(new Symbol(node.symbol.type, new VariableDeclaration(varDecl.variableName,
						newType.ToString())));
				}

				return true;
			});
		}

		/// <summary>
		/// Re-parses each closure field's type and renames a field whose substitution is a
		/// variable, such as the local copies made in BuildSpecializedFunction.
		/// </summary>
		void RenameSubstituteClosureVariables(Dictionary<Symbol, ExpressionTreeNode> substitutions, TypedObjectInfo closureVars)
		{
			TypedFieldInfo[]	oldFields	=	closureVars.fields.Values.ToArray();

			// Emptied and refilled because field names can change and fields are looked up by
			// name.
			closureVars.fields.Clear();
			foreach (TypedFieldInfo field in oldFields)
			{
				field.type	=	STypeInfo.Parse(field.type.ToString(), Compiler.TypeResolver, contextStack.typeCache);

				ExpressionTreeNode	substitution;

				if (substitutions.TryGetValue(new Symbol(SymbolTypes.Variable, field.name), out substitution)
					&& (substitution.symbol.type == SymbolTypes.Variable))
				{
					field.name	=	substitution.GetVariableName();
				}

				closureVars.AddField(field);
			}
		}

		/// <summary>
		/// Specializes by constraints from outside the rule engine. Stack state is saved and
		/// restored around the call, and exceptions that are not compiler exceptions are rethrown
		/// as one with location and module line.
		/// </summary>
		public bool Specialize(ExpressionTreeNode functionNameNode, BooleanExpr constraintsExpr, bool allowGenericResult)
		{
			MatchResult	match	=	new MatchResult(functionNameNode, null, new Dictionary<string, ExpressionTreeNode>{
					{ "x", functionNameNode },
					{ "y", (ExpressionTreeNode) constraintsExpr },
					{ "generic", new ExpressionTreeNode((SValue) allowGenericResult) }
				}, ContextProvider);

			contextStack.SaveState();

			try
			{
				return Specialize(match);
			}
			catch (CompilerException)
			{
				throw;
			}
			catch (Exception e)
			{
				ReportingInfo	info	=	GetReportingInfo();

				throw new CompilerException(info.source_filename, info.linenumber, $"{e.Message}\n--- During specialization of function `{functionNameNode.ToString()}` with `{constraintsExpr.ToString()}` ({Compiler.Program.module_name}.q - Line {Compiler.CurrentInstruction.LineNumber})", info.text);
			}
			finally
			{
				contextStack.RestoreState(true);
			}
		}

		/// <summary>
		/// Specializes a function to a concrete function type by turning each dynamic input whose
		/// target type is static into a type constraint. Returns false without specializing when no
		/// such input exists or the function cannot be found.
		/// </summary>
		public bool Specialize(ExpressionTreeNode functionNameNode, FunctionTypeInfo functionType, bool allowGenericResult)
		{
			SValue.Types		outFunctionType;
			Context				contextOne;
			FunctionDescriptor	fd	=	LocateFunctionDescriptor(functionNameNode, out contextOne, out outFunctionType);

			if (fd == null)
			{
				this.LocalContext.RaiseError("$specialize expects a function as first argument!");
				functionNameNode.flags	|=	ExpressionTreeNode.Flags.DisableCache;
				return false;
			}

			// Kernel functions are compared without their special arguments.
			ArgumentDecl[]	inArgs	=	(fd.functionType ==	FunctionTypes.HostFunction ? fd.inArgs : fd.inArgs.Where(KernelFunctionDefs.IsNotSpecialArg).ToArray ());

			// An arity mismatch raises an error on the local context instead of throwing.
			if (inArgs.Length != functionType.inArgTypes.Length)
			{
				this.LocalContext.RaiseError("$specialize: invalid number of arguments for function {0} with type `{1}`, should be {2} (got {3})!",
					functionNameNode.ToString (), functionType.ToString (), functionType.inArgTypes.Length, inArgs.Length);
				functionNameNode.flags	|=	ExpressionTreeNode.Flags.DisableCache;
				return false;
			}

			var	constr	=	new List<BooleanExpr>();
			// For inputs (x: dynamic, y: int) and target [int, int], only x gets a constraint.
			for (int i = 0; i < inArgs.Length; ++i)
			{
				STypeInfo	fnArgType	=	inArgs[i].type;
					
				if (fnArgType.IsDynamic && functionType.inArgTypes[i].IsStatic)
					constr.Add(Compiler.TypeConstraint(inArgs[i].name, functionType.inArgTypes[i]));
			}

			if (constr.Count > 0)
			{
				return this.Specialize(functionNameNode, BooleanExpr.CreateAnd(constr), allowGenericResult);
			}

			return false;
		}
				
		/// <summary>
		/// Finds the descriptor for a lambda or a function variable. Lambdas get the level-0
		/// context name and function type; a closure variable whose own value is not a descriptor
		/// is looked up in its defining context. Unknown names give null, void type and a null
		/// context.
		/// </summary>
		FunctionDescriptor LocateFunctionDescriptor(ExpressionTreeNode functionNameNode, out Context functionDefiningContext, out SValue.Types functionType)
		{
			FunctionDescriptor	fd	=	null;
			VariableInfo		varInfo	=	null;

			if (functionNameNode.symbol.IsOperator(OperatorTypes.OP_LAMBDADEFEND))
			{
				fd				=	LambdaExpressionNodeToFunctionDescriptor(functionNameNode, Compiler.Program);
				fd.contextName	=	Compiler.GetContextName(0);
				functionType	=	SValue.Types.QVT_FUNCTION;
			}
			else
			{
				if (functionNameNode.symbol.type != SymbolTypes.Variable ||
					!Compiler.LocateVariable((string) functionNameNode.symbol.value, out varInfo)
					|| (fd	=	varInfo.type.value as FunctionDescriptor) == null)
				{
					if (varInfo != null && varInfo.isClosureVariable)
					{
						if ((fd	=	varInfo.definingContext[varInfo.name].type.value as FunctionDescriptor) != null)
							functionType	=	varInfo.type.type;
						else
							functionType	=	SValue.Types.QVT_VOID;
					}
					else
					{ 
						functionType	=	SValue.Types.QVT_VOID;
					}
				}
				else
				{
					functionType	=	varInfo.type.type;
				}
			}

			// Null for lambdas, since no variable was looked up.
			functionDefiningContext	=	varInfo == null ? null : varInfo.definingContext;
			return fd;
		}

		FunctionDescriptor LocateFunctionDescriptor(ExpressionTreeNode functionNameNode, out Context functionDefiningContext)
		{
			SValue.Types	functionType;
			return LocateFunctionDescriptor(functionNameNode, out functionDefiningContext, out functionType);
		}

		/// <summary>
		/// Wraps the node's first child in $inline(...), converting to RNF form and back around the
		/// edit. Returns false for nodes already inside $inline and for functions being compiled in
		/// the current context stack, which would inline themselves.
		/// </summary>
		public bool Inline(ExpressionTreeNode node)
		{
			string	functionName;

			if (node.IsFunction("$inline")
				|| (node.symbol.type == SymbolTypes.ArrayIndexer && node.children[0].IsFunction("$inline"))
				|| (node.symbol.type == SymbolTypes.Variable && node.parent != null && node.parent.IsFunction("$inline")))
			{
				return false;
			}

			if (node.IsFunction(out functionName))
			{
				// avoid cyclic inline
				if (LocalContext.fd.name == functionName || Compiler.Contexts.Any((c) => c.fd.name == functionName))
					return false;
			}

			node.ConvertToRNF();

			PostFixExpressionBuilder	builder	=	new PostFixExpressionBuilder();
			builder.val(node.children[0]);
			builder.function("$inline", 1);

			node.children[0].CopyFrom((ExpressionTreeNode) builder);

			node.UnconvertToRNF();
			return true;
		}

		/// <summary>
		/// Shared by parallel_do and serial_do. Checks the kernel, its arguments, the dimension
		/// argument, output types and closure variables, reporting errors or warnings and setting
		/// RequiresSpecialization or MakeClosure on the current function; every path returns false
		/// or throws, so the call is never rewritten.
		/// </summary>
		bool ParallelDo(MatchResult match)
		{
			ExpressionTreeNode[]	kernelArgs		=	match.assignments["args"].children;
			ExpressionTreeNode		kernel			=	match.assignments["kernel"];
			ExpressionTreeNode		dim				=	match.assignments["dim"];
			Symbol					errSym			=	match.node.symbol;

			match.node.flags	|=	ExpressionTreeNode.Flags.DisableCache;

			LocalContext.fd.flags	|=	FunctionFlags.None;

			FunctionDescriptor		fd				=	null;

			SValue	value;
			bool	kernelIsLambda	=	kernel.symbol.IsOperator(OperatorTypes.OP_LAMBDADEFEND);

			// The kernel may be a lambda or a variable holding a descriptor; a literal raises an
			// error and other forms return silently.
			if (kernelIsLambda)
			{
				fd				=	LambdaExpressionNodeToFunctionDescriptor(kernel, Compiler.Program);
			}
			else if (kernel.symbol.type == SymbolTypes.Variable
					 && LocateVariable((string) kernel.symbol.value, out value))
			{
				fd	=	value.value as FunctionDescriptor;

				if (fd == null)
					return false;
			}
			else if (kernel.symbol.type == SymbolTypes.Scalar || kernel.symbol.type == SymbolTypes.Scalar
					 || kernel.symbol.type == SymbolTypes.String || kernel.symbol.type == SymbolTypes.TypeName)
			{
				LocalContext.RaiseError(match.node.symbol, "({0}) The last argument should be a function!", match.node.symbol.value);
				return false;
			}
			else
				return false;

			if (fd.functionType != FunctionTypes.KernelFunction)
				throw new GenericCompilerException("({0}) The last argument should be a kernel function!", match.node.symbol.value);

			// Special kernel arguments are supplied by the launch, so the call must pass exactly
			// the remaining ones.
			ArgumentDecl[]			requiredArgs	=	fd.inArgs.Where(KernelFunctionDefs.IsNotSpecialArg).ToArray();

			if (kernelArgs.Length !=  requiredArgs.Length)
			{
				LocalContext.RaiseError(match.node.symbol, "({2}) Function `{3}`: expected: arguments (`{0}`), got (`{1}`)!",
					String.Join("`, `", requiredArgs.Select(ArgumentDecl.Name)),
					String.Join<ExpressionTreeNode>("`, `", kernelArgs),
					match.node.symbol.value, fd.name);
				return false;
			}

			// Closure variables without static types make the caller require specialization
			// instead of compiling now.
			var
				uninferrableClosureVars	=	from field in fd.closureVars.fields.Values
					where !field.type.IsStatic
					select field;

			if (uninferrableClosureVars.Any())
			{
				var	varNames	=	uninferrableClosureVars.Select((field) => field.name).ToArray();
				Compiler.ShowWarning(Compiler.CurrentInstruction.LineNumber, kernel.symbol, false, WarningTypes.RequireSpecialization,
					"Function `{0}` is marked as specializable because the type of argument{2} `{1}` could not be statically determined!",
					fd.name, string.Join("`, `", varNames), varNames.Length == 1 ? "" : "s");

				LocalContext.fd.flags	|=	FunctionFlags.RequiresSpecialization;
				return false;
			}

			int	kernelDims	=	Compiler.GetKernelFunctionDims(fd);

			STypeInfo	dimType			=	dim.TypeInfo;
			int			inferredSize	=	-1;

			// A dimension vector longer than the kernel's dimension count triggers a warning, for
			// instance a 3-element size for a 2-D kernel.
			if (dimType.typeSpec == SValue.Types.QVT_MATRIX && dimType.TryInferMatrixSizeAlongDim(1, out inferredSize) && inferredSize > kernelDims)
			{
				// The numel hint is added only for size(v) with one-dimensional v.
				bool	numelHint	=	dim.IsFunction("size", 1) && dim.children[0].TypeInfo.max_dims == 1;

				Compiler.ShowWarning(Compiler.CurrentInstruction.LineNumber, dim.symbol, false, WarningTypes.KernelDimsMismatch,
					"Warning: the number of dimensions of `{0}` (i.e. `{1}`) differs from the kernel function dimension ({2}), check the pos argument! " + (numelHint ? "Hint: use `numel({3})`." : string.Empty),
					inferredSize, dim.ToString(), kernelDims, dim.children?[0].ToString());
			}

			for (int i = 0; i < kernelArgs.Length; i++)
			{
				STypeInfo	argType	=	kernelArgs[i].TypeInfo;

				TypeComparisonResult	comparisonResult;
				// Results from DoesnotComply on count as mismatches, except for the listed
				// potential-instantiation cases, which are accepted. Reported argument numbers are
				// offset by 2 to account for the dim and kernel parameters.
				if (!(argType.Equals(STypeInfo.Unspecified))
					&& (int) (comparisonResult =	argType.CompareToSpecification(requiredArgs[i].type)) >= (int)TypeComparisonResult.DoesnotComply
					&& comparisonResult !=	TypeComparisonResult.PotentialMismatch_ScalarTypeInstantiation
					&& comparisonResult !=	TypeComparisonResult.PotentialMismatch_TypeInstantiation
					&& comparisonResult != TypeComparisonResult.PotentialMismatch_TypeExplicitation
					&& comparisonResult != TypeComparisonResult.TypeParameterMismatch
				)
				{
					LocalContext.RaiseError(match.node.symbol,
						$@"({match.node.symbol.value}) Argument {2 + i} (`{requiredArgs[i].name}`) should have type `{requiredArgs[i].type}` (and not `{argType.ToString()}`)!");
					return false;
				}

				STypeInfo	arg		=	requiredArgs[i].type;
				bool		isStatic	=	argType.IsStatic;

				// A void-typed kernel parameter accepts a static argument as it is; a non-static
				// one makes the calling function require specialization.
				if (arg.typeSpec == SValue.Types.QVT_VOID && isStatic)
					continue;
				else if (arg.typeSpec == SValue.Types.QVT_VOID && !isStatic)
					Compiler.RequireSpecialization(LocalContext.fd, $"`parallel_do`: type of parameter `{requiredArgs[i].name}` could not be determined statically.");
			}

			// Outputs may be void, scalar or complex; vectors and matrices need a compile-time
			// size; any other type raises an error.
			for (int i = 0; i < fd.outArgs.Length; ++i)
			{
				STypeInfo	result	=	fd.outArgs[i].type;

				switch(result.typeSpec)
				{
					case SValue.Types.QVT_VOID:
					case SValue.Types.QVT_SCALAR:
					case SValue.Types.QVT_COMPLEXSCALAR:
						continue;

					case SValue.Types.QVT_MATRIX:
					case SValue.Types.QVT_CELLMATRIX:
						if (result.fixedMatrixSize == null && !result.typeLength.HasValue)
						{
							LocalContext.RaiseError(match.node.symbol, $"`{fd.name}`: invalid type for output parameter: `{result}`. For vectors/matrices, the number of elements should be known at compile-time and less than {64}.");
						}
						continue;
				}
				
				LocalContext.RaiseError(match.node.symbol, $"`{fd.name}`: invalid type for output parameter: `{result}`");
			}

			if (LocalContext.fd.flags.HasFlag(FunctionFlags.RequiresSpecialization))
				return false;

			foreach (var field in fd.closureVars.fields.Values)
			{
				if (!field.type.IsStatic)
				{
					if ((LocalContext.fd.flags & FunctionFlags.Specialized) > 0)
					{
						LocalContext.RaiseError(errSym, $"Kernel function `{(string.IsNullOrEmpty(fd.name) ? "anonymous" : fd.name)}` "
							+ $"could not be compiled because the variable `{field.name}` has "
							+ $"no type specified or the type could not be deduced from the context.");
						return false;
					}

					LocalContext.fd.flags	|=	FunctionFlags.MakeClosure;
				}
			}

			return false;
		}

		/// <summary>
		/// type(x): yields a TypeName whose type info holds x's type as its constant value, named
		/// "type" when x is itself type information. Arguments flagged unused, and void or
		/// type-info typed values, are left alone.
		/// </summary>
		bool TypeFn(MatchResult match)
		{
			ExpressionTreeNode	node	=	match.assignments["x"];
			match.node.flags			|=	ExpressionTreeNode.Flags.DisableCache;

			VariableInfo		value;

			if (node.symbol.type == SymbolTypes.Variable && LocalContext.TryGetValue((string) node.symbol.value, out value)
				&& (value.flags & VariableInfo.Flags.UnusedArgument) > 0)
			{
				return false;
			}

			STypeInfo			typeInfo	=	node.TypeInfo;
			if (typeInfo.typeSpec != SValue.Types.QVT_VOID
				&& typeInfo.typeSpec != SValue.Types.QVT_TYPEINFO)
			{
				STypeInfo			expected	=	STypeInfo.TypeInfo;
				expected.constantValue	=	(SValue) typeInfo;

				var	expr	=	new ExpressionTreeNode(new Symbol(SymbolTypes.TypeName, (((typeInfo.flags & STypeInfo.Flags.TypeInfo) != 0) ? "type" : typeInfo.ToString())),
					expected);

				return Yield(match, expr);
			}

			return false;
		}

		/// <summary>
		/// type(x, s): turns a variable or string second argument into a TypeName node whose value
		/// is the parsed type, marked as a lambda-expression value. Returns true without Yield,
		/// since the node is edited in place.
		/// </summary>
		bool TypeChecker(MatchResult match)
		{
			match.node.flags	|=	ExpressionTreeNode.Flags.DisableCache;
			var	typeExpr		=	match.node.children[1];

			if (typeExpr.symbol.type == SymbolTypes.Variable || typeExpr.symbol.type == SymbolTypes.String)
			{
				typeExpr.symbol.Set(new Symbol(SymbolTypes.TypeName, typeExpr.symbol.value));
				typeExpr.type.value	=	STypeInfo.Parse((string)typeExpr.symbol.value, Compiler.TypeResolver, contextStack.typeCache);
				typeExpr.type.type	=	SValue.Types.QVT_LAMBDAEXPRESSION;
				return true;
			}

			return false;
		}

		/// <summary>
		/// numel(x): yields the product of x's inferred size when it is known; a 3×4 matrix gives
		/// 12. Calls whose argument is size(...) are skipped.
		/// </summary>
		bool Numel(MatchResult match)
		{
			ExpressionTreeNode	node	=	match.node;
			node.flags	|=	ExpressionTreeNode.Flags.DisableCache;

			if (node.children.Length == 1 && !node.children[0].IsFunction("size", 1))
			{
				int[]	size;

				if ((size	=	node.children[0].TypeInfo.InferMatrixSize())	!= null)
					return Yield(match, size.Prod().MakeConstant());
			}

			return false;
		}

		/// <summary>
		/// size(x) and size(x, a): yields the node's constant value when it is a scalar or a fully
		/// constant size, with integral values cast to int.
		/// </summary>
		bool Size(MatchResult match)
		{
			ExpressionTreeNode	node	=	match.node;
			node.flags	|=	ExpressionTreeNode.Flags.DisableCache;

			if (node.TypeInfo.constantValue.HasValue)
			{
				SValue				oldValue			=	node.TypeInfo.constantValue.Value;
				PartiallyConstantMatrix	partiallyConstant	=	null;

				if ((partiallyConstant = oldValue.value as PartiallyConstantMatrix) != null && partiallyConstant.IsConstant()
                    ||  oldValue.type == SValue.Types.QVT_SCALAR)
				{
					if (match.node.children.Length == 1 && partiallyConstant != null)
					{
						int		reqDims;
						// For size(x), reqDims is one more than GetMSB of x's size flags; if that
						// gives 1, reqDims is 2 and a constant [4,5,1] is cut to [4,5] as a 1×2
						// matrix.
						if ((reqDims = 1 + Unsafe.GetMSB((uint)node.children[0].TypeInfo.sizeFlags)) < partiallyConstant.numel)
						{
							oldValue	=	new PartiallyConstantMatrix(Utils.Subarray(partiallyConstant.GetIntValues(), 0, reqDims),
								new int[]{1,reqDims});
						}
					}

					return Yield(match, oldValue, true);
				}
			}

			return false;
		}

		/// <summary>
		/// vec[T], mat[T] and cube[T]: with T a plain real scalar type the call reduces to the bare
		/// name, and with a complex scalar to cvec, cmat or ccube. Type parameters and other types
		/// are left unchanged.
		/// </summary>
		bool CubeReducer(MatchResult match)
		{
			Symbol	func	=	match.node.children[0].symbol;
			Symbol	dim		=	match.node.children[1].symbol;

			match.node.flags	|=	ExpressionTreeNode.Flags.DisableCache;

			string	funcName	=	(string) func.value;

			if (dim.type == SymbolTypes.TypeName || dim.type == SymbolTypes.Variable)
			{
				if (!(dim.value is TypeParameter))
				{
					STypeInfo		dimType		=	STypeInfo.Parse((string) dim.value, Compiler.TypeResolver, contextStack.typeCache);

					switch(dimType.typeSpec)
					{
						case SValue.Types.QVT_SCALAR:
							// Scalar types carrying integer, precision or bool flags keep the
							// parameterized form.
							if ((dimType.flags & (STypeInfo.Flags.Integer | STypeInfo.Flags.PrecisionMask | STypeInfo.Flags.Bool)) == 0)
								return Yield(match, new ExpressionTreeNode(new Symbol(SymbolTypes.TypeName, funcName)));
							break;

						case SValue.Types.QVT_COMPLEXSCALAR:
							return Yield(match, new ExpressionTreeNode(new Symbol(SymbolTypes.TypeName, funcName == "cube" ? "ccube"
								: funcName == "mat" ? "cmat" : "cvec")));
					}
				}
			}

			return false;
		}

		/// <summary>
		/// assert on blkdim with a constant limit n is converted into a cuda_launch_bounds
		/// attribute with max_threads_per_block = n, applied to the current instruction and
		/// reported as information. A non-constant n leaves the assertion as it is.
		/// </summary>
		bool BlockDimAssertion(MatchResult matchResult)
		{
			ExpressionTreeNode	n	=	matchResult.assignments["n"];

			if (n.IsConstantScalar())
			{
				InstructionNode	ins	=	Compiler.CurrentInstruction;
				CodeAttribute codeAttribute	=	new CodeAttribute("cuda_launch_bounds", new CodeAttributeParameters{
						{ "max_threads_per_block", n }
				});

				Compiler.ShowInformation(ins.LineNumber, true, CompilerMessage.Types.Information, 0,
					"`blkdim` assertion has been converted to `{{!cuda_launch_bounds max_threads_per_block={0}}}`", n.ToString());
				
				Compiler.ProcessCodeAttribute(codeAttribute, ref ins);

				return Yield(matchResult, codeAttribute.ToExpression());
			}

			return false;
		}

		/// <summary>
		/// The lambda node must be a PostFixExpressionTypeInfo; type inference starts at its first
		/// postfix item.
		/// </summary>
		FunctionDescriptor LambdaExpressionNodeToFunctionDescriptor(ExpressionTreeNode root, CompiledProgram program)
		{
			PostFixExpressionTypeInfo	context	=	((PostFixExpressionTypeInfo) root);
			PostFixExpression			node	=	context.expression;
			int							ip		=	0;

			FunctionDescriptor			fd		=	Compiler.TypeInferenceForLambdaExpression(node, context, ref ip);

			return fd;
		}

		/// <summary>
		/// Replaces the node with the constant expression for result; with auto_cast_int an
		/// integral double such as 4.0 becomes int 4, while 4.5 stays. Returns true in every case.
		/// </summary>
		bool Yield(MatchResult match, SValue result, bool auto_cast_int = false)
		{
			match.node.CopyFrom(Compiler.GetExpressionForConstant(result, result.Type));

			double	d;
			if (auto_cast_int && match.node.IsConstantScalar(out d) && Utils_II.IsInteger(d))
				match.node.CopyFrom(((int) d).MakeConstant());

			return true;
		}

		/// <summary>
		/// Overwrites the node and returns false when the new value equals the old one apart from
		/// types, so an unchanged rewrite is not reported as a reduction.
		/// </summary>
		bool Yield(MatchResult matchResult, ExpressionTreeNode newValue)
		{
			bool	couldReduce		=	typelessComparer.Equals(matchResult.node, newValue);
			matchResult.node.CopyFrom(newValue);

			return !couldReduce;
		}

		/// <summary>
		/// Only scalar literals are accepted, so $op(x, k) with a variable k throws.
		/// </summary>
		static int ParseInt(ExpressionTreeNode node)
		{
			if (node.symbol.type == SymbolTypes.Scalar)
				return SValue.FromSymbol(node.symbol).ToInt();

			throw new InvalidOperationException($"Integer expected for `{node}`!");
		}

		/// <summary>
		/// Finds the context that defines a function name: the local context for lambdas and local
		/// names, a closure's defining context, or the first outer context holding the name. An
		/// unknown name throws.
		/// </summary>
		Context GetContext(ExpressionTreeNode functionNameNode)
		{
			if (functionNameNode.symbol.IsOperator(OperatorTypes.OP_LAMBDADEFEND))
				return LocalContext;

			string		name	=	(string) functionNameNode.symbol.value;

			VariableInfo	vinfo;
			if (LocalContext.TryGetValue(name, out vinfo))
				return vinfo.isClosureVariable ? vinfo.definingContext : LocalContext;

			Context[]	contexts	=	contextStack.ToArray();
			for (int i = 1; i < contexts.Length; ++i)
			{
				if (contexts[i].TryGetValue(name, out vinfo))
				{
					return vinfo.isClosureVariable ? vinfo.definingContext : contexts[i];
				}
			}

			throw new InvalidOperationException();
		}

		/// <summary>
		/// Returns the variable's type value, or SValue.Empty with false when the compiler cannot
		/// locate the name.
		/// </summary>
		bool LocateVariable(string varname, out SValue value)
		{
			VariableInfo vinfo;
			if (Compiler.LocateVariable(varname, out vinfo))
			{
				value	=	vinfo.type;
				return true;
			}

			value	=	SValue.Empty;
			return false;
		}

		/// <summary>
		/// Non-variable nodes are never looked up.
		/// </summary>
		static bool LocateVariableByNode(Context context, ExpressionTreeNode node, out VariableInfo value)
		{
			if (node.symbol.type != SymbolTypes.Variable)
			{
				value	=	null;
				return false;
			}

			return context.TryGetValue((string) node.symbol.value, out value);
		}

		/// <summary>
		/// Resolves type parameters by name from context; unknown parameters stay parametric.
		/// </summary>
		STypeInfo SpecializeType(STypeInfo type, Context context)
		{
			STypeInfo.ParametericTypeResolver	resolver	=	(TypeParameter tp, out STypeInfo typeInfo) =>
			{
				VariableInfo	value;
				if (context.TryGetValue(tp.name, out value))
				{
					typeInfo	=	value.TypeInfo;
					return true;
				}

				typeInfo	=	null;
				return false;
			};

			return SpecializeType(type, resolver);
		}

		/// <summary>
		/// After substitution, a generic typed object or lambda type whose type parameters are all
		/// static is replaced by its instantiated type from the type cache.
		/// </summary>
		public STypeInfo SpecializeType(STypeInfo type, STypeInfo.ParametericTypeResolver parametricTypeResolver)
		{
			STypeInfo	specializedType	=	type.SpecializeType(parametricTypeResolver, this.Compiler.TypeCache);

			if (specializedType.IsGeneric)
				if (specializedType.typeSpec == SValue.Types.QVT_TYPEDOBJECT || specializedType.typeSpec == SValue.Types.QVT_LAMBDAEXPRESSION)
				{
					if (specializedType.typeParameters.All(p => p.IsStatic))
					{
						var	typeParameters			=	specializedType.typeParameters;
						// The parameters are cleared on the specialized type before it is passed
						// as the base for instantiation.
						specializedType.typeParameters	=	new STypeInfo[0];

						specializedType	=	this.Compiler.TypeCache.GetInstantiatedType(specializedType, false, typeParameters);
					}
				}

			return	specializedType;
		}

		static STypeInfo Unconst(STypeInfo type)
		{
			return Utils_II.RemoveAccessModifier(type, AccessModifiers.@const);
		}

		/// <summary>
		/// Cache key for specializations. The function node is deep-copied because matched nodes
		/// are overwritten in place by Yield, and in the public overloads the matched node is the
		/// function node itself. A null context name is stored as the empty string.
		/// </summary>
		[DebuggerDisplay("{function}[{constraint}]")]
		struct SpecializationEntry
		{
			public readonly ExpressionTreeNode function;
			public readonly ExpressionTreeNode constraint;
			public readonly string contextName;

			public SpecializationEntry(ExpressionTreeNode function, ExpressionTreeNode constraint, string contextName)
			{
				this.function	=	function.DeepCopy();
				this.constraint	=	constraint;
				this.contextName	=	contextName ?? string.Empty;
			}

			/// <summary>
			/// Combines the symbol hash from symbolEqualityComparer with the constraint and context
			/// hashes, matching the fields Equals compares.
			/// </summary>
			public override int GetHashCode()
			{
				return ExpressionOptimizer.symbolEqualityComparer.GetHashCode(function.symbol) ^ constraint.GetHashCode() ^ contextName.GetHashCode();
			}

			public override bool Equals(object obj)
			{
				if (obj == null)
					return false;

				SpecializationEntry	entry	=	(SpecializationEntry)obj;
				return	ExpressionOptimizer.symbolEqualityComparer.Equals(entry.function.symbol, this.function.symbol)
						&& entry.constraint.Equals(this.constraint)
						&& entry.contextName == this.contextName;
			}

			public override string ToString()
			{
				return $"{contextName}:{function} [{constraint}]";
			}
		}

		/// <summary>
		/// Removes device-function specializations from the cache so they are generated again the
		/// next time they are requested.
		/// </summary>
		internal void EraseLocalSpecializations()
		{
			foreach (SpecializationEntry entry in localSpecializationFunctions)
			{
				specializationCache.Remove(entry);
			}

			localSpecializationFunctions.Clear();
		}

		/// <summary>
		/// Finds the program whose compiler owns the instruction's list; null when no context on
		/// the stack matches.
		/// </summary>
		CompiledProgram GetProgramFromInstruction(InstructionNode ins)
		{
			return
			(
				from c in Compiler.Contexts
				where ReferenceEquals(c.compiler.Instructions, ins.List)
				select c.compiler.Program
			).FirstOrDefault();
		}

		/// <summary>
		/// Falls back to "(Unknown)" and empty text when no reporting instruction is alive or its
		/// program cannot be found.
		/// </summary>
		ReportingInfo GetReportingInfo()
		{
			ReportingInfo	info	=	new ReportingInfo();
			InstructionNode	node;

			if (reportingIns.TryGetTarget(out node))
			{
				info.linenumber	=	node.LineNumber;
				info.program	=	GetProgramFromInstruction(node);
				info.text		=	info.program?.GetCodeLine(info.linenumber) ?? "";
				info.source_filename	=	info.program?.source_filename ?? "(Unknown)";
			}
			else
			{
				info.text	=	"";
				info.source_filename	=	"(Unknown)";
			}

			return info;
		}

		struct ReportingInfo
		{
			public string		source_filename;
			public CompiledProgram	program;
			public LineNumberRange	linenumber;
			public string		text;
		}

		/// <summary>
		/// Line number given to generated instructions; empty when no reporting instruction is set
		/// or it has been collected.
		/// </summary>
		LineNumberRange		lineNumber
		{
			get
			{
				InstructionNode node;

				if (reportingIns.TryGetTarget(out node))
					return node.LineNumber;

				return LineNumberRange.Empty;
			}
		}

		/// <summary>
		/// Registers all rules. Each foldings row pairs a pattern with constraints on its pattern
		/// variables and is handled by CompileTimeComputer; the meta-functions follow with their
		/// handlers, and the last group are plain pattern-to-replacement rewrites.
		/// </summary>
		void Initialize()
		{
			string[,] foldings	=
			{
				{"-x",			"x:scalar'const"},
				{"-x",			"x:cscalar'const"},

				{"x+y",			"x:scalar'const,y:scalar'const"},
				{"x+y",			"x:cscalar'const,y:scalar'const"},
				{"x+y",			"x:cscalar'const,y:cscalar'const"},

				{"x-y",			"x:scalar'const,y:scalar'const"},
				{"x-y",			"x:cscalar'const,y:scalar'const"},
				{"x-y",			"x:scalar'const,y:cscalar'const"},
				{"x-y",			"x:cscalar'const,y:cscalar'const"},

				{"x*y",			"x:scalar'const,y:scalar'const"},
				{"x*y",			"x:cscalar'const,y:scalar'const"},
				{"x*y",			"x:cscalar'const,y:cscalar'const"},

				{"x/y",			"x:scalar'const,y:scalar'const"},
				{"x/y",			"x:cscalar'const,y:scalar'const"},
				{"x/y",			"x:scalar'const,y:cscalar'const"},
				{"x/y",			"x:cscalar'const,y:cscalar'const"},

				{"x^y",			"x:scalar'const,y:scalar'const"},
				{"x^y",			"x:cscalar'const,y:scalar'const"},
				{"x^y",			"x:scalar'const,y:cscalar'const"},
				{"x^y",			"x:cscalar'const,y:cscalar'const"},

				{"log2(x)",		"x:scalar'const"},
				{"exp2(x)",		"x:scalar'const"},
				{"floor(x)",	"x:scalar'const"},
				{"ceil(x)",		"x:scalar'const"},
				{"round(x)",	"x:scalar'const"},
				{"abs(x)",		"x:scalar'const"},
				{"sqrt(x)",		"x:scalar'const"},
				{"sign(x)",		"x:scalar'const"},
				{"frac(x)",		"x:scalar'const"},
				{"min(x,y)",	"x:scalar'const,y:scalar'const"},
				{"max(x,y)",	"x:scalar'const,y:scalar'const"},
				{"mod(x,y)",	"x:scalar'const,y:scalar'const"},
				{"pow(x,y)",	"x:scalar'const,y:scalar'const"},

				{"isinf(x)",	"x:scalar'const"},
				{"isnan(x)",	"x:scalar'const"},
				{"isfinite(x)",	"x:scalar'const"},

				{"add(x,y)",	"x:scalar'const,y:scalar'const"},
				{"or(x,y)",		"x:scalar'const,y:scalar'const"},
				{"xor(x,y)",	"x:scalar'const,y:scalar'const"},
				{"shl(x,y)",	"x:scalar'const,y:scalar'const"},
				{"shr(x,y)",	"x:scalar'const,y:scalar'const"},
				{"not(x)",		"x:scalar'const"},
				
				{"complex(x)",	"x:scalar'const"},
			};


			// Row by row, column 0 is the pattern and column 1 its variable constraints.
			for (int i = 0; i < foldings.GetLength(0); ++i)
				processor.Add(foldings[i, 0], foldings[i, 1], ExpressionTreeNode.Flags.DisableCache,
					CompileTimeComputer);

			processor.Add("$eval(x)",			"x", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,				Eval);

			processor.Add("$str(x)",			"x",				ExpressionTreeNode.Flags.DisableCache,						Str);
			processor.Add("$subs(x,y)",			"x,y", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,				Subs);
			processor.Add("$check(x)",			"x", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,				Check);
			processor.Add("$assump(x)",			"x", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,				Assump);
			processor.Add("$simplify(x)",		"x", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,				Simplify);
			processor.Add("$args[t](x)",		"x,t", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,				Args);
			processor.Add("$specialize(x,y)",	"x,y", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,				Specialize);

			processor.Add("$nops(x)",			"x", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,				Nops);
			processor.Add("$op(x,n)",			"x,n", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,				Op);

			processor.Add("$ubound(x)",			"x", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,				Ubound);
			processor.Add("$lbound(x)",			"x", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,				Lbound);

			processor.Add("type(x)",			"x", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,				TypeFn);
			processor.Add("type(x,s)",			"x,s", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy | ExpressionTreeNode.Flags.Lazy,				TypeChecker);
			processor.Add("$typerecon(x,y)",	"x,y", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,				TypeReconstruction);

			processor.Add("numel(x)",			"x", ExpressionTreeNode.Flags.DisableCache,				Numel);
			processor.Add("size(x)",			"x", ExpressionTreeNode.Flags.DisableCache,				Size);
			processor.Add("size(x,a)",			"x,a", ExpressionTreeNode.Flags.DisableCache,				Size);

			// Both launch forms share one checking handler; the args pattern variable collects the
			// variadic arguments.
			processor.Add("parallel_do(dim, args, kernel)",		"dim,kernel,...args", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.IsVariadic,			ParallelDo);
			processor.Add("serial_do(dim, args, kernel)",	"dim,kernel,...args", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.IsVariadic,			ParallelDo);

			processor.Add("vec[x]",				"x", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,				CubeReducer);
			processor.Add("mat[x]",				"x", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,				CubeReducer);
			processor.Add("cube[x]",			"x", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,				CubeReducer);
	
			// Pure rewrites with no handler: the nested offset form collapses to x, a list of size
			// calls becomes one ranged size call, and `n+a..n+b` becomes `n+(a..b)`.
			processor.Add("((x-1)-0)+1",		"x", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,													"x",
				false);
			processor.Add("[size(x,0),size(x,1)]",	"x", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy, "size(x,0..1)", TypeUtils.VectorType(2, true), false);
			processor.Add("[size(x,0),size(x,1),size(x,2)]", "x", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy, "size(x,0..2)", TypeUtils.VectorType(3, true), false);
			processor.Add("[size(x,0),size(x,1),size(x,2),size(x,3)]", "x", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy, "size(x,0..3)", TypeUtils.VectorType(4, true), false);
			processor.Add("n+a..n+b", "n,a,b", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,	"n+(a..b)", false);
			processor.Add("n-a..n+b", "n,a,b", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,	"n+(-a..b)", false);

			// The four assert forms, with or without a message and with blkdim or prod(blkdim),
			// all go to BlockDimAssertion.
			processor.Add("assert(blkdim <= n)", "n", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,
				BlockDimAssertion);
			processor.Add("assert(blkdim <= n,s)", "n,s", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,
				BlockDimAssertion);

			processor.Add("assert(prod(blkdim) <= n)", "n", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,
				BlockDimAssertion);
			processor.Add("assert(prod(blkdim) <= n,s)", "n,s", ExpressionTreeNode.Flags.DisableCache | ExpressionTreeNode.Flags.Lazy,
				BlockDimAssertion);
		}

		/// <summary>
		/// Disposes the interpreter and drops references to the optimizer, the context stack and
		/// both caches.
		/// </summary>
		public void Dispose()
		{
			if (interpreter != null)
				interpreter.Dispose();

			processor					=	null;
			contextStack				=	null;
			interpreter					=	null;
			specializationCache			=	null;
			typeReconstructionCache		=	null;
		}
	}
}
