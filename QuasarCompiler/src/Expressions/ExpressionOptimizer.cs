/*
 * Keeps a set of rewrite rules, called reductions, and applies them to expression trees. Each rule
 * is a search pattern with typed pattern variables plus either a replacement tree or an optimizer
 * callback. Add parses or copies a pattern, normalises it with ConvertToRNF and files it in a
 * prefix index of Node objects keyed by the symbols along the pattern's first-child path; Remove
 * walks the same path back. Process asks FindMatches for candidates, which are pruned through that
 * index and confirmed by the full Compare, runs the best-scoring optimizer and rescans after every
 * successful rewrite. Compare binds pattern variables to subtrees in a map, which Instantiate
 * later substitutes into a replacement.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using Quasar.Computations.CPU;
using Quasar.Computations.Runtime;
using Quasar.TypeSystem;
using Quasar.Utils;

namespace Quasar.Compiler.Expressions
{
	public sealed partial class ExpressionOptimizer
	{
		/// <summary>
		/// Options for Compare. TreatVecXAsVec lets a ReplacePerTypeCast type result count as a
		/// match, and it turns off the check that rejects a fixed-length operand against a matrix
		/// pattern that has no fixed length.
		/// </summary>
		[Flags]
		public enum ComparisonFlags
		{
			None = 0,
			TreatVecXAsVec = 0x1
		}

		/// <summary>
		/// Receives a format string and its arguments. Add reports malformed variadic reductions
		/// through it and then returns null.
		/// </summary>
		public delegate void OnErrorDelegate(string msg, params object[] args);

		/// <summary>
		/// Process calls this before each rewrite with the chosen match and every match of the
		/// current scan; returning false drops that match without running its optimizer.
		/// </summary>
		public delegate bool ReductionCallback(MatchResult matchResult, List<MatchResult> allMatches);

		public delegate Symbol SymbolReplacer(params Symbol[] symbols);

		/// <summary>
		/// Outcome of CompareVariadically. NoMatch ends the comparison as a failure,
		/// NoVariadicMatch means the variadic path does not apply and the caller falls back to
		/// ordinary matching, and Success means the arguments were bound.
		/// </summary>
		private enum VariadicCompareResult
		{
			NoMatch,
			NoVariadicMatch,
			Success
		}

		/// <summary>
		/// One pattern stored in the index. node is the part of the reduction's search expression
		/// at the depth where the entry sits, so QuickNondeepCompare can test its top symbol, while
		/// variables come from the whole search expression.
		/// </summary>
		[DebuggerDisplay("{reduction.ToString()}")]
		private sealed class Entry
		{
			public readonly ExpressionTreeNode node;

			public readonly ReductionDefinition reduction;

			public OrderedDictionary<string, QTypeInfo> variables
			{
				get
				{
					return reduction.searchExpression.variables;
				}
			}

			public bool IsLeaf
			{
				get
				{
					return node.IsLeaf;
				}
			}

			public Entry(ReductionDefinition reduction, ExpressionTreeNode node)
			{
				this.reduction = reduction;
				this.node = node;
			}
		}

		/// <summary>
		/// Child map of the index, keyed through the shared symbolEqualityComparer so that Merge,
		/// FindMatches and Remove use the same symbol equality as the static matching code.
		/// </summary>
		private sealed class NodeDictionary : Dictionary<Symbol, Node>
		{
			public NodeDictionary()
				: base((IEqualityComparer<Symbol>)symbolEqualityComparer)
			{
			}
		}

		/// <summary>
		/// A level of the pattern index. options holds entries whose patterns are not told apart
		/// any further here, and children, keyed by symbol, continue along each pattern's first
		/// child. A node built for a single reduction starts as a leaf (children null) that holds
		/// its entry even when the pattern goes deeper, and it only branches when Promote is
		/// called.
		/// </summary>
		private sealed class Node
		{
			public readonly List<Entry> options = new List<Entry>();

			public NodeDictionary children;

			public bool IsLeaf => children == null;

			public Node()
			{
			}

			public Node(ReductionDefinition reduction, ExpressionTreeNode node)
			{
				Entry item = new Entry(reduction, node);
				options.Add(item);
			}

			/// <summary>
			/// Turns a leaf into a branching node when Merge must file a deeper pattern here. Every
			/// entry whose node still has children moves into a child keyed by that node's symbol,
			/// and that child holds the node's first child; only real leaf entries stay in options.
			/// </summary>
			public void Promote()
			{
				children = new NodeDictionary();
				foreach (Entry option in options)
				{
					if (!option.IsLeaf)
					{
						children[option.node.symbol] = new Node(option.reduction, option.node.children[0]);
					}
				}
				options.RemoveAll((Entry p) => !p.IsLeaf);
			}
		}

		/// <summary>
		/// Shared by all instances and by the static matching code, both for symbol comparisons and
		/// as the comparer for index keys.
		/// </summary>
		public static SymbolEqualityComparer symbolEqualityComparer = new SymbolEqualityComparer();

		/// <summary>
		/// Parsed search patterns keyed by "clauses -&gt; expression", shared across all optimizer
		/// instances.
		/// </summary>
		private static readonly Cache<string, ExpressionTreeNode> _cache = new Cache<string, ExpressionTreeNode>();

		/// <summary>
		/// Set only by the constructor that takes a type environment; the parameterless constructor
		/// leaves it null.
		/// </summary>
		public CpuEngine cpuEngine;

		/// <summary>
		/// Gates every information and warning message that Process sends to its infoCallback.
		/// </summary>
		public bool verboseMode = true;

		private readonly TypeCache typeCache;

		/// <summary>
		/// Index root. It is created with a child map and so is never a leaf, which lets Merge and
		/// FindMatches look up its children directly.
		/// </summary>
		private readonly Node root = new Node
		{
			children = new NodeDictionary()
		};

		/// <summary>
		/// Process, FunctionExists and MethodExists turn this into ComparisonFlags.TreatVecXAsVec.
		/// The parameterless constructor sets it to true, while the other constructor leaves it at
		/// false.
		/// </summary>
		public bool TreatVecXAsVec
		{
			get;
			set;
		}

		public TypeCache TypeCache => typeCache;

		/// <summary>
		/// Creates its own type cache and turns on TreatVecXAsVec; cpuEngine stays null.
		/// </summary>
		public ExpressionOptimizer()
		{
			typeCache = new TypeCache();
			TreatVecXAsVec = true;
		}

		/// <summary>
		/// Builds a CPU engine for the given type environment with KernelDynamicMemory 0, and uses
		/// the caller's type cache instead of creating one.
		/// </summary>
		public ExpressionOptimizer(TypeEnvironment typeEnvironment, TypeCache typeCache)
		{
			RuntimeSettings settings = new RuntimeSettings
			{
				TypeEnvironment = typeEnvironment,
				KernelDynamicMemory = 0
			};
			cpuEngine = new CpuEngine(settings, false);
			root.children = new NodeDictionary();
			this.typeCache = typeCache;
		}

		/// <summary>
		/// Registers a pattern whose rewrite is done by optimize. The pattern comes from
		/// ParseSearchExpression, so repeated calls with the same text reuse the cached parse.
		/// </summary>
		public ReductionDefinition Add(string expression, string clauses, ExpressionTreeNode.Flags flags, MetaFunction optimize, bool acceptInternalVars = false)
		{
			ExpressionTreeNode searchExpr = ParseSearchExpression(expression, clauses, acceptInternalVars);
			return Add(searchExpr, flags, optimize);
		}

		/// <summary>
		/// Parses expression and replaces its variable table with the declarations in clauses, a
		/// comma-separated list of name or name:type items in which a leading ... marks a variadic
		/// variable; empty items are skipped. For example, "x:int,...ys" declares x with type int
		/// and ys as an untyped variable whose type gets the Variadic flag. Declaration order is
		/// kept, because later code treats the last declared variable as the default variadic one.
		/// </summary>
		private ExpressionTreeNode ParseSearchExpression(string expression, string clauses, bool acceptInternalVars)
		{
			// The key combines both strings, so the same expression with different clauses is
			// parsed and cached separately.
			string key = string.Format("{0} -> {1}", clauses, expression);
			if (_cache.TryGetValue(key, out var value))
			{
				// A cache hit returns a deep copy, so the caller can change the tree without
				// touching the cached one.
				return value.DeepCopy();
			}

			ExpressionTreeNode expressionTreeNode = ExpressionTree.Parse(expression, acceptInternalVars);
			// Names found while parsing are dropped, so only the clauses declare pattern
			// variables; any other name in the pattern must then match literally.
			expressionTreeNode.variables.Clear();
			string[] source = clauses.Split(',');
			foreach (string item in source.Where((string v) => v != string.Empty))
			{
				string[] array = item.Split(':');
				string text = array[0];
				bool flag = false;
				// The ... prefix is removed before the name is declared.
				if (text.StartsWith("..."))
				{
					flag = true;
					text = text.Substring(3);
				}
				// A bare name becomes a plain variable symbol. A name:type item becomes a
				// declaration, which ParseArgumentDeclaration resolves through the type cache.
				ArgumentDecl argumentDecl = ExpressionCompiler.ParseArgumentDeclaration((array.Length == 1) ? new Symbol(SymbolTypes.Variable, text) : new Symbol(SymbolTypes.VariableDecl, new VariableDeclaration(text, array[1])), null, typeCache);
				expressionTreeNode.variables.Add(argumentDecl.name, argumentDecl.type);
				if (flag)
				{
					// The flag is set on the same type object just stored in variables, so it
					// takes effect there.
					argumentDecl.type.flags |= QTypeInfo.Flags.Variadic;
				}
			}
			_cache[key] = expressionTreeNode;
			return expressionTreeNode;
		}

		/// <summary>
		/// Registers a text-to-text rewrite. The replacement is parsed, normalised with
		/// ConvertToRNF and given replacementResultType, and the optimizer is a ReplaceBy closure
		/// over it. The return value is the reduction this one displaced, or null; the new
		/// reduction itself comes back only through the out argument of the inner Add.
		/// </summary>
		public ReductionDefinition Add(string expression, string clauses, ExpressionTreeNode.Flags flags, string replacement, QTypeInfo replacementResultType, bool acceptInternalVars = false)
		{
			ExpressionTreeNode searchExpr = ParseSearchExpression(expression, clauses, acceptInternalVars);
			ExpressionTreeNode expressionTreeNode = ExpressionTree.Parse(replacement);
			expressionTreeNode.ConvertToRNF(null, false);
			expressionTreeNode.TypeInfo = replacementResultType;
			searchExpr.flags = flags;
			ReductionDefinition result = null;
			ReductionDefinition result3 = Add(out result, null, searchExpr, expressionTreeNode, null, ReplaceBy(expressionTreeNode));
			// result is the newly stored reduction, whose search expression is the inner Add's
			// copy; it is null when Add rejected a variadic pattern.
			if (result != null)
			{
				result.searchExpression.flags = flags;
			}
			return result3;
		}

		/// <summary>
		/// Same as the overload above, with an unspecified result type for the replacement.
		/// </summary>
		public ReductionDefinition Add(string expression, string clauses, ExpressionTreeNode.Flags flags, string replacement, bool acceptInternalVars = false)
		{
			return Add(expression, clauses, flags, replacement, QTypeInfo.Unspecified, acceptInternalVars);
		}

		/// <summary>
		/// Registers a pattern tree built by the caller. The inner Add copies the tree, so later
		/// changes to searchExpr do not reach the index.
		/// </summary>
		public ReductionDefinition Add(ExpressionTreeNode searchExpr, ExpressionTreeNode.Flags flags, MetaFunction optimize)
		{
			ReductionDefinition reduction = null;
			searchExpr.flags = flags;
			return Add(out reduction, null, searchExpr, null, null, optimize);
		}

		/// <summary>
		/// Copies and normalises the search pattern, attaches source metadata, checks variadic
		/// patterns and files the reduction in the index through Merge. reduction receives the new
		/// definition, or null when a check fails. The return value is an older reduction that
		/// Merge removed because its pattern, where clause and variables were equal, or null.
		/// </summary>
		public ReductionDefinition Add(out ReductionDefinition reduction, CodeAttributeParameters parameters, ExpressionTreeNode searchExpr, ExpressionTreeNode replacementExpr = null, ExpressionTreeNode whereClause = null, MetaFunction optimize = null, string source_filename = null, string declaring_module = null, LineNumberRange line_number = default(LineNumberRange), OnErrorDelegate onError = null)
		{
			// ConvertToRNF runs on a copy, and the caller's flags are put back afterwards so the
			// stored pattern still carries them.
			ExpressionTreeNode.Flags flags = searchExpr.flags;
			searchExpr = searchExpr.DeepCopy();
			searchExpr.ConvertToRNF(null, false);
			searchExpr.flags = flags;
			ExpressionTree.AddTypeSpec(searchExpr, searchExpr);
			// The source file name and line range are kept on the pattern under the keys src and
			// ln.
			searchExpr.metadata = new Dictionary<string, object>
			{
				{
					"src",
					source_filename
				},
				{
					"ln",
					line_number
				}
			};
			// When the call's function name is itself a declared pattern variable, as in f(x) with
			// f declared, the call is rebuilt as a call through a variable reference typed with
			// f's declared type.
			if (searchExpr.symbol.type == SymbolTypes.Function && searchExpr.variables.ContainsKey(searchExpr.GetFunctionName()))
			{
				PostFixExpressionBuilder postFixExpressionBuilder = new PostFixExpressionBuilder();
				QTypeInfo qTypeInfo = searchExpr.variables[searchExpr.GetFunctionName()];
				postFixExpressionBuilder.variableRef(searchExpr.GetFunctionName(), qTypeInfo);
				ExpressionTreeNode[] children = searchExpr.children;
				foreach (ExpressionTreeNode expr in children)
				{
					postFixExpressionBuilder.val(expr);
				}
				postFixExpressionBuilder.function(searchExpr.children.Length, searchExpr.TypeInfo);
				searchExpr.CopyFrom((ExpressionTreeNode)postFixExpressionBuilder);
			}
			// Counts declared variables that have an inferable matrix size or a constrained
			// dimension expression. CalcReductionSignificanceValue gives patterns with more such
			// variables a slightly higher score.
			int numFixedMatrixDims = searchExpr.variables.Values.Count((QTypeInfo var) => var.InferMatrixSize() != null || (var as ConstrainedMatrixTypeInfo)?.dimsExpr != null);
			// For a variadic pattern, the variadic variable is the last one flagged Variadic, or
			// the last declared variable when none is flagged. It must occur exactly once anywhere
			// in the pattern.
			if (searchExpr.flags.HasFlag(ExpressionTreeNode.Flags.IsVariadic))
			{
				OrderedDictionary<string, QTypeInfo> variables = searchExpr.variables;
				string[] array = (from b in variables
					where b.Value.flags.HasFlag(QTypeInfo.Flags.Variadic)
					select b.Key).ToArray();
				if (array.Length == 0)
				{
					array = new string[1]
					{
						searchExpr.variables.Last().Key
					};
				}
				string variadicArgName = array.Last();
				Func<ExpressionTreeNode, bool> predicate = (ExpressionTreeNode c) => (c.symbol.type == SymbolTypes.Variable || c.symbol.type == SymbolTypes.Function) && (string)c.symbol.value == variadicArgName;
				if (searchExpr.Count(predicate) != 1)
				{
					onError?.Invoke((searchExpr.Count(predicate) == 0) ? "Improper variadic reduction `{0}`: the variadic variable does not appear in the expression" : "Improper variadic reduction `{0}`: the variadic variable appears multiple times in the expression", searchExpr.ToString(true, true, true));
					reduction = null;
					return null;
				}
				// When the variadic variable is a direct argument of the pattern root, only one
				// variadic parameter is allowed, and the root symbol must be one that
				// IsVariadicReductionSupportedFor accepts.
				ExpressionTreeNode expressionTreeNode = searchExpr.children.FirstOrDefault(predicate);
				if (expressionTreeNode != null)
				{
					if (array.Length > 1)
					{
						onError?.Invoke("Variadic reduction `{0}` can only have one variadic parameter", searchExpr.ToString(true, true, true));
						reduction = null;
						return null;
					}
					if (!IsVariadicReductionSupportedFor(searchExpr))
					{
						onError?.Invoke("Variadic reduction `{0}` is not expandable", searchExpr.ToString(true, true, true));
						reduction = null;
						return null;
					}
				}
				else
				{
					// Otherwise the variadic variable sits deeper, inside a direct argument that
					// serves as a per-element pattern.
					expressionTreeNode = searchExpr.FirstOrDefault(predicate);
					if (expressionTreeNode != null)
					{
						OrderedDictionary<string, QTypeInfo> orderedDictionary = searchExpr.variables;
						// If that occurrence is a call, at least one of the other variables (every
						// declared variable except the last) must appear inside it.
						if (expressionTreeNode.symbol.type == SymbolTypes.Function)
						{
							bool flag = !orderedDictionary.Keys.Take(orderedDictionary.Count - 1).Aggregate(false, (bool current, string boundVariable) => current | expressionTreeNode.Any((ExpressionTreeNode p) => p.symbol.type == SymbolTypes.Variable && p.GetVariableName() == boundVariable));
							if (flag)
							{
								onError?.Invoke("Improper variadic reduction `{0}`: lambda capture `{1}` should contain at least 1 bound variable (`{2}`)", searchExpr.ToString(true, true, true), expressionTreeNode.ToString(), string.Join("`, `", orderedDictionary.Keys.Take(orderedDictionary.Count - 1)));
								reduction = null;
								return null;
							}
						}
						// Walks up from the occurrence to the first sum or prod that has one
						// argument accepted by IsVectorExpr. There, an extra reduction is filed in
						// which that call becomes a + or * node whose children are the vector's
						// elements, so that copy can match the operator form. The main reduction
						// is still filed afterwards.
						for (expressionTreeNode = expressionTreeNode.parent; expressionTreeNode != null; expressionTreeNode = expressionTreeNode.parent)
						{
							bool flag2 = expressionTreeNode.IsFunction("sum", 1);
							if ((flag2 || expressionTreeNode.IsFunction("prod", 1)) && expressionTreeNode.children[0].IsVectorExpr())
							{
								ExpressionTreeNode expressionTreeNode2 = searchExpr.DeepCopy();
								ExpressionTreeNode nodeByPath = expressionTreeNode2.GetNodeByPath(searchExpr.GetPath(expressionTreeNode));
								nodeByPath.symbol.Set(new Symbol(SymbolTypes.Function, flag2 ? OperatorTypes.OP_ADD : OperatorTypes.OP_MULTIPLY, 1));
								nodeByPath.children = nodeByPath.children[0].children;
								ExpressionTree.SetParent(nodeByPath);
								reduction = new ReductionDefinition
								{
									searchExpression = expressionTreeNode2,
									replacementExpression = replacementExpr,
									whereClause = whereClause,
									moduleFileName = source_filename,
									declaringModule = declaring_module,
									lineNumber = line_number,
									optimizer = optimize,
									numFixedMatrixDims = numFixedMatrixDims
								};
								ReductionDefinition reductionDefinition = reduction;
								Merge(root, expressionTreeNode2, reductionDefinition);
								break;
							}
						}
					}
				}
			}
			// The main reduction. In the sum/prod case this replaces the out value, so the caller
			// only sees this one.
			reduction = new ReductionDefinition
			{
				parameters = parameters,
				searchExpression = searchExpr,
				replacementExpression = replacementExpr,
				whereClause = whereClause,
				moduleFileName = source_filename,
				declaringModule = declaring_module,
				lineNumber = line_number,
				optimizer = optimize,
				numFixedMatrixDims = numFixedMatrixDims
			};
			return Merge(root, searchExpr, reduction);
		}

		/// <summary>
		/// Files reduction along searchExpr's first-child path, starting at root. A leaf pattern
		/// node goes into options and replaces any entry whose whole search expression and where
		/// clause are equal ignoring types and whose variables are equal; the replaced reduction is
		/// returned. A non-leaf node is looked up by GetReductionKey and the walk goes on with its
		/// first child. If no child exists for that key, a new one is created to hold the rest of
		/// the pattern.
		/// </summary>
		private static ReductionDefinition Merge(Node root, ExpressionTreeNode searchExpr, ReductionDefinition reduction)
		{
			ReductionDefinition result = null;
			// A leaf index node has to branch before a deeper pattern can be placed below it.
			if (root.IsLeaf && !searchExpr.IsLeaf)
			{
				root.Promote();
			}
			if (searchExpr.IsLeaf)
			{
				TypelessExpressionTreeNodeEqualityComparer typelessExpressionTreeNodeEqualityComparer = default(TypelessExpressionTreeNodeEqualityComparer);
				for (int i = 0; i < root.options.Count; i++)
				{
					Entry entry = root.options[i];
					// The reference test stops the same reduction from replacing itself when Merge
					// files it again under another argument path. The i-- keeps the loop index in
					// step after RemoveAt.
					if (!object.ReferenceEquals(entry.reduction.searchExpression, reduction.searchExpression) && typelessExpressionTreeNodeEqualityComparer.Equals(entry.reduction.searchExpression, reduction.searchExpression) && typelessExpressionTreeNodeEqualityComparer.Equals(entry.reduction.whereClause, reduction.whereClause) && entry.reduction.variables.Equals(reduction.variables))
					{
						result = entry.reduction;
						root.options.RemoveAt(i--);
					}
				}
				root.options.Add(new Entry(reduction, searchExpr));
			}
			else
			{
				Symbol reductionKey = GetReductionKey(searchExpr);
				if (!root.children.TryGetValue(reductionKey, out var value))
				{
					root.children[reductionKey] = new Node(reduction, searchExpr.children[0]);
				}
				else if (searchExpr.symbol.IsCommutativeOperator())
				{
					// For a commutative operator whose arguments are not interchangeable, as in a
					// + 2, the reduction is filed once under each argument, because a matching
					// expression may list them in any order. When every argument is a variable of
					// one type, as in a + b, the first argument alone is enough.
					if (!IsCommOrderDependentExpr(searchExpr))
					{
						result = Merge(value, searchExpr.children[0], reduction);
					}
					else
					{
						ExpressionTreeNode[] children = searchExpr.children;
						foreach (ExpressionTreeNode searchExpr2 in children)
						{
							// Keeps the last non-null displaced reduction found across the
							// argument paths.
							result = (Merge(value, searchExpr2, reduction) ?? result);
						}
					}
				}
				else
				{
					result = Merge(value, searchExpr.children[0], reduction);
				}
			}
			return result;
		}

		/// <summary>
		/// Variadic patterns are keyed with argument count -1, so one entry serves calls of any
		/// length. FindFunction and FindMatches look them up under that key next to the exact
		/// count.
		/// </summary>
		private static Symbol GetReductionKey(ExpressionTreeNode searchExpr)
		{
			if (searchExpr.flags.HasFlag(ExpressionTreeNode.Flags.IsVariadic))
			{
				return new Symbol(searchExpr.symbol.type, searchExpr.symbol.value, -1);
			}
			return searchExpr.symbol;
		}

		/// <summary>
		/// Returns true unless every argument is a variable whose type equals the first argument's
		/// type. For a + b with both of one type it returns false; for a + 2, or for two variables
		/// of different types, it returns true.
		/// </summary>
		private static bool IsCommOrderDependentExpr(ExpressionTreeNode searchExpr)
		{
			bool flag = false;
			ExpressionTreeNode expressionTreeNode = searchExpr.children[0];
			flag |= expressionTreeNode.symbol.type != SymbolTypes.Variable;
			for (int i = 1; i < searchExpr.children.Length && !flag; i++)
			{
				if (searchExpr.children[i].symbol.type != SymbolTypes.Variable || !searchExpr.children[i].type.Equals(expressionTreeNode.type))
				{
					flag = true;
				}
			}
			return flag;
		}

		/// <summary>
		/// The reductions whose search pattern is a call of the function `name` with num_args
		/// arguments, then the variadic ones of that name (stored under the argument count -1).
		/// </summary>
		public IEnumerable<ReductionDefinition> FindFunction(string name, int num_args)
		{
			// A zero-argument call pattern is a leaf, so it sits in the root's options rather than
			// under a child key.
			var found = new List<ReductionDefinition>();
			if (num_args == 0)
				found.AddRange(from option in root.options
					where option.reduction.searchExpression.IsFunction(name, 0)
					select option.reduction);
			foreach (int key in new[] { num_args, -1 })
			{
				if (root.children.TryGetValue(new Symbol(SymbolTypes.Function, name, key), out var value))
					CollectReductions(value, found);
			}
			// A reduction filed under several paths is collected more than once, so duplicates are
			// dropped here.
			return found.Distinct();
		}

		/// <summary>
		/// Adds the reductions of a search tree node and of all nodes below it.
		/// </summary>
		private static void CollectReductions(Node node, List<ReductionDefinition> found)
		{
			found.AddRange(node.options.Select(option => option.reduction));
			if (!node.IsLeaf)
				foreach (Node child in node.children.Values)
					CollectReductions(child, found);
		}

		/// <summary>
		/// Checks arity only, not argument types. results is a lazy projection of the list from
		/// FindFunction.
		/// </summary>
		public bool FunctionExists(string name, int num_args, out IEnumerable<ExpressionTreeNode> results)
		{
			IEnumerable<ReductionDefinition> source = FindFunction(name, num_args);
			results = source.Select((ReductionDefinition reductionInfo) => reductionInfo.searchExpression);
			return results.Any();
		}

		/// <summary>
		/// Keeps only the candidate reductions whose search pattern Compare accepts against caller.
		/// Each check uses a fresh map in which every pattern variable starts unbound.
		/// </summary>
		public bool FunctionExists(string name, ExpressionTreeNode caller, out IEnumerable<ReductionDefinition> value)
		{
			ComparisonFlags comparisonFlags = ((!TreatVecXAsVec) ? ComparisonFlags.None : ComparisonFlags.TreatVecXAsVec);
			IEnumerable<ReductionDefinition> enumerable = FindFunction(name, caller.children.Length);
			List<ReductionDefinition> list = new List<ReductionDefinition>();
			foreach (ReductionDefinition item in enumerable)
			{
				Dictionary<string, ExpressionTreeNode> dictionary = new Dictionary<string, ExpressionTreeNode>();
				foreach (string current2 in item.searchExpression.variables.Keys)
				{
					dictionary[current2] = null;
				}
				if (Compare(caller, item.searchExpression, dictionary, comparisonFlags))
				{
					list.Add(item);
				}
			}
			value = list;
			return list.Count > 0;
		}

		/// <summary>
		/// Looks only at the entries directly under the member-reference key for name. An entry
		/// counts when its node, the object part of the pattern, is typed QVT_UNTYPEDOBJECT and its
		/// typed-object definition equals type.
		/// </summary>
		public bool FieldExists(TypedObjectInfo type, string name)
		{
			Symbol key = new Symbol(SymbolTypes.MemberReference, name);
			if (root.children.TryGetValue(key, out var value))
			{
				foreach (Entry option in value.options)
				{
					if (option.node.type.type == QValue.Types.QVT_UNTYPEDOBJECT && option.node.TypeInfo.typedObjectDef.Equals(type))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Lazily yields reductions for a member call named name. It first yields those filed under
		/// exactly num_args whose object part has the given typed-object definition, then variadic
		/// ones filed under argument count 1 whose object node carries IsVariadic. Because it is an
		/// iterator, it reads the index each time the result is enumerated.
		/// </summary>
		public IEnumerable<ReductionDefinition> FindMethod(TypedObjectInfo type, string name, int num_args)
		{
			Symbol key = new Symbol(SymbolTypes.MemberFunction, name, num_args);
			if (root.children.TryGetValue(key, out var value))
			{
				foreach (Entry item in from option in value.options
					where (option.node.type.type == QValue.Types.QVT_UNTYPEDOBJECT || option.node.type.type == QValue.Types.QVT_TYPEDOBJECT) && option.node.TypeInfo.typedObjectDef.Equals(type)
					select option)
				{
					yield return item.reduction;
				}
			}
			key = new Symbol(SymbolTypes.MemberFunction, name, 1);
			if (!root.children.TryGetValue(key, out var value2))
			{
				yield break;
			}
			foreach (Entry item2 in from option in value2.options
				where (option.node.type.type == QValue.Types.QVT_UNTYPEDOBJECT || option.node.type.type == QValue.Types.QVT_TYPEDOBJECT) && option.node.flags.HasFlag(ExpressionTreeNode.Flags.IsVariadic) && option.node.TypeInfo.typedObjectDef.Equals(type)
				select option)
			{
				yield return item2.reduction;
			}
		}

		public bool MethodExists(TypedObjectInfo type, string name, int num_args)
		{
			IEnumerable<ReductionDefinition> source = FindMethod(type, name, num_args);
			return source.Any();
		}

		/// <summary>
		/// caller's first child is the object, so the argument count passed on leaves it out. The
		/// method returns the first search pattern that Compare accepts.
		/// </summary>
		public bool MethodExists(TypedObjectInfo type, string name, ExpressionTreeNode caller, out ExpressionTreeNode value)
		{
			IEnumerable<ReductionDefinition> source = FindMethod(type, name, caller.children.Length - 1);
			ComparisonFlags comparisonFlags = ((!TreatVecXAsVec) ? ComparisonFlags.None : ComparisonFlags.TreatVecXAsVec);
			value = null;
			foreach (ReductionDefinition item in source)
			{
				ExpressionTreeNode searchExpression = item.searchExpression;
				Dictionary<string, ExpressionTreeNode> dictionary = new Dictionary<string, ExpressionTreeNode>();
				foreach (string current2 in searchExpression.variables.Keys)
				{
					dictionary[current2] = null;
				}
				if (Compare(caller, searchExpression, dictionary, comparisonFlags))
				{
					value = searchExpression;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// reductions is the lazy sequence from FindMethod. Any enumerates it once here, and the
		/// caller enumerates it again.
		/// </summary>
		public bool MethodExists(TypedObjectInfo type, string name, int numArgs, out IEnumerable<ReductionDefinition> reductions)
		{
			reductions = FindMethod(type, name, numArgs);
			return reductions.Any();
		}

		/// <summary>
		/// Adds type specifications to searchExpr. It then walks the index by searchExpr's exact
		/// symbols, following first children, and returns the first reduction whose search
		/// expression equals searchExpr's root.
		/// </summary>
		public ReductionDefinition FindExact(ExpressionTreeNode searchExpr)
		{
			ExpressionTree.AddTypeSpec(searchExpr, searchExpr);
			return FindExact(root, searchExpr);
		}

		private static ReductionDefinition FindExact(Node root, ExpressionTreeNode searchExpr)
		{
			ReductionDefinition reductionDefinition = null;
			for (int i = 0; i < root.options.Count && reductionDefinition == null; i++)
			{
				if (root.options[i].reduction.searchExpression.Equals(searchExpr.Root))
				{
					return root.options[i].reduction;
				}
			}
			if (!root.IsLeaf && root.children.TryGetValue(searchExpr.symbol, out var value))
			{
				reductionDefinition = FindExact(value, searchExpr.children[0]);
			}
			return reductionDefinition;
		}

		/// <summary>
		/// Parses and normalises value, then wraps it in the same way as the overload below.
		/// </summary>
		public MetaFunction ReplaceBy(string value)
		{
			ExpressionTreeNode expressionTreeNode = ExpressionTree.Parse(value);
			expressionTreeNode.ConvertToRNF(null, false);
			return ReplaceBy(expressionTreeNode);
		}

		/// <summary>
		/// The returned optimizer matches the reduction's search expression again inside the
		/// matched node, replaces the first match with the instantiated replacement, and reports
		/// whether anything was replaced.
		/// </summary>
		public MetaFunction ReplaceBy(ExpressionTreeNode replacement)
		{
			return delegate(MatchResult result)
			{
				return Replace(result.node, result.reduction.searchExpression, replacement, typeCache, result.contextProvider);
			};
		}

		/// <summary>
		/// An optimizer that marks the matched node BlockOptimization and reports no change, so
		/// FindMatches skips that node and its subtree in later scans. Process clears the flag
		/// again on every ancestor of a node it later rewrites.
		/// </summary>
		public static bool DoNothing(MatchResult match)
		{
			match.node.flags |= ExpressionTreeNode.Flags.BlockOptimization;
			return false;
		}

		/// <summary>
		/// Applies reductions to node until none match or all remaining candidates fail. Each round
		/// takes the best-scoring match, lets callback veto it and runs its optimizer; if that
		/// fails, the other matches are tried in descending score. A success is reported when
		/// verbose, clears the block flag on the rewritten node's ancestors and triggers a full
		/// rescan. Returns whether at least one reduction was applied.
		/// </summary>
		public bool Process(ExpressionTreeNode node, bool enableUserReductions, bool showMissedOpportunities, bool scanInsideLambdaExpr, ReductionInfoCallback infoCallback, ReductionCallback callback, TruthValueSystem tvs, IContextProvider contextProvider)
		{
			ComparisonFlags comparisonFlags = ((!TreatVecXAsVec) ? ComparisonFlags.None : ComparisonFlags.TreatVecXAsVec);
			List<MatchResult> list = new List<MatchResult>();
			List<MatchResult> list2 = new List<MatchResult>();
			FindMatches(node, list, list2, enableUserReductions, scanInsideLambdaExpr, comparisonFlags, contextProvider);
			int num = 0;
			bool flag = true;
			// A snapshot of every match from the latest scan. It is passed to callback even after
			// vetoed matches have been removed from list.
			List<MatchResult> list3 = new List<MatchResult>(list);
			while (list.Count > 0)
			{
				MatchResult maximum = list.GetMaximum(CalcReductionSignificanceValue);
				maximum.TVS = tvs;
				maximum.infoCallback = infoCallback;
				// A vetoed match is dropped and the next best one is considered, without a rescan.
				if (callback != null && !callback(maximum, list3))
				{
					list.Remove(maximum);
					continue;
				}
				// The matched text is captured before the optimizer rewrites the node, for the
				// message below.
				string text = maximum.node.ToString();
				bool flag2 = maximum.reduction.optimizer(maximum);
				// When the best match fails, the others are tried in descending score, skipping
				// the one just tried. If all of them fail, the loop ends with no further rounds.
				if (!flag2 && list.Count > 1)
				{
					MatchResult matchResult = maximum;
					list.Sort(SignificanceComparer);
					for (int i = 0; i < list.Count && !flag2; i++)
					{
						if ((object)matchResult != list[i])
						{
							maximum = list[i];
							maximum.TVS = tvs;
							maximum.infoCallback = infoCallback;
							flag2 = maximum.reduction.optimizer(maximum);
						}
					}
					if (!flag2)
					{
						break;
					}
				}
				// The message is suppressed when SuppressMessage is set on the reduction's
				// pattern, the processed root or the matched node. It names the reduction's name
				// parameter when there is one, and otherwise shows the text before and after the
				// rewrite.
				if (flag2 && verboseMode && ((maximum.reduction.searchExpression.flags | node.flags | maximum.node.flags) & ExpressionTreeNode.Flags.SuppressMessage) == 0 && infoCallback != null)
				{
					string text2 = ((maximum.reduction.parameters != null && maximum.reduction.parameters.Has("name")) ? $"`{maximum.reduction.parameters["name"]}`" : $"`{text} -> {maximum.node.ToString()}`");
					infoCallback(CompilerMessage.Types.Information, 0, $"Applied reduction {text2} (with result type `{maximum.node.TypeInfo.ToString()}`) (see {Path.GetFileName(maximum.reduction.moduleFileName)} line {maximum.reduction.lineNumber})");
					// Records that at least one success was reported, which the final summary
					// requires.
					flag = false;
				}
				// Both lists are cleared before the next round. After a single failed candidate
				// this leaves list empty, which ends the loop.
				list.Clear();
				list2.Clear();
				if (!flag2)
				{
					continue;
				}
				// Nodes above the rewrite may carry BlockOptimization, for example from DoNothing.
				// The flag is cleared so the rescan can match them against the rewritten subtree.
				for (ExpressionTreeNode expressionTreeNode = maximum.node.parent; expressionTreeNode != null; expressionTreeNode = expressionTreeNode.parent)
				{
					expressionTreeNode.flags &= ~ExpressionTreeNode.Flags.BlockOptimization;
				}
				FindMatches(node, list, list2, enableUserReductions, scanInsideLambdaExpr, comparisonFlags, contextProvider);
				list3 = new List<MatchResult>(list);
				num++;
			}
			// list2 holds the failures from the last scan. Each one is compared again to find
			// where matching stopped. A warning is given only when the expression node there has
			// typeSpec QVT_VOID, the expected node's type is not a parametric matrix, and the
			// expected node is either not a variable reference or is a declared pattern variable.
			if (verboseMode && list2.Count > 0 && showMissedOpportunities && (node.flags & ExpressionTreeNode.Flags.SuppressMessage) == 0)
			{
				list2 = list2.Where((MatchResult f) => (f.reduction.searchExpression.flags & ExpressionTreeNode.Flags.SuppressMessage) == 0).ToList();
				if (list2.Count > 0)
				{
					foreach (MatchResult item in list2)
					{
						Dictionary<string, ExpressionTreeNode> map = new Dictionary<string, ExpressionTreeNode>();
						item.reduction.searchExpression.InitializeVariableMapping(map);
						bool isExactMatch = true;
						Compare(item.node, item.reduction.searchExpression, item.reduction.searchExpression.variables, map, out var nonMatchingNode, out var expectedNode, ref isExactMatch, comparisonFlags);
						if (expectedNode != null && ExpressionTree.TypeInfoFromValue(nonMatchingNode.type).typeSpec == QValue.Types.QVT_VOID && !expectedNode.TypeInfo.IsParametricMatrixType(out QTypeInfo elementType) && (!expectedNode.IsVariableRef() || item.reduction.variables.ContainsKey(expectedNode.GetVariableName())))
						{
							infoCallback(CompilerMessage.Types.Warning, 3, $"Warning: missed optimization opportunity of {item.node.ToString()}, reason: {GetReasonForFailureText(item, nonMatchingNode, expectedNode)} ({Path.GetFileName(item.reduction.moduleFileName)} line {item.reduction.lineNumber})");
						}
					}
				}
			}
			// The summary needs more than one applied reduction and at least one reported success.
			if (verboseMode && num > 1 && !flag && (node.flags & ExpressionTreeNode.Flags.SuppressMessage) == 0)
			{
				infoCallback(CompilerMessage.Types.Information, 0, $"Result after {num} reductions: `{node.ToString(false, false, true)}` ");
			}
			return num > 0;
		}

		/// <summary>
		/// Runs with user reductions on, no missed-opportunity warnings, no scanning inside lambda
		/// bodies and no info callback.
		/// </summary>
		public bool Process(ExpressionTreeNode node, ReductionCallback callback, TruthValueSystem tvs, IContextProvider contextProvider)
		{
			return Process(node, enableUserReductions: true, showMissedOpportunities: false, scanInsideLambdaExpr: false, null, callback, tvs, contextProvider);
		}

		/// <summary>
		/// Runs every reduction with no callback, truth value system or context provider.
		/// </summary>
		public bool Process(ExpressionTreeNode node)
		{
			return Process(node, null, null, null);
		}

		/// <summary>
		/// Scores a match for Process. The terms are priority times 8192, 4096 for an assignment,
		/// up to 16 for a deeper pattern, 8 per depth level of the matched node, 4 for an exact
		/// type match, under 2 for fixed-size matrix variables and under 1 for more bindings. For
		/// example, priority 1, no assignment, pattern depth 2, node depth 3, an exact match, one
		/// fixed matrix variable and two bindings give 8192 + 8 + 24 + 4 + 1 + 0.67, about 8229.67.
		/// </summary>
		private double CalcReductionSignificanceValue(MatchResult s)
		{
			return (GetPriority(s.reduction.searchExpression) << 13) + (s.node.symbol.IsAssignmentOperator() ? 4096 : 0) + 16.0 * (1.0 - 1.0 / s.reduction.searchExpression.MaxDepth) + 8.0 * s.node.Depth + 4 * (s.isExactMatch ? 1 : 0) + 2.0 * (1.0 - 1.0 / (1 + s.reduction.numFixedMatrixDims)) + (1.0 - 1.0 / (1 + s.assignments.Count));
		}

		/// <summary>
		/// Sorts higher scores first when passed to List.Sort.
		/// </summary>
		private int SignificanceComparer(MatchResult s, MatchResult t)
		{
			return CalcReductionSignificanceValue(t).CompareTo(CalcReductionSignificanceValue(s));
		}

		/// <summary>
		/// Reads bits 4 to 6 of the pattern's flags as a priority from 0 to 7; for example, flags
		/// 0x20 give priority 2.
		/// </summary>
		private static int GetPriority(ExpressionTreeNode node)
		{
			int num = (int)node.flags & 0x70;
			if (num <= 0)
			{
				return 0;
			}
			return num >> 4;
		}

		/// <summary>
		/// Walks node's tree top-down and collects full matches and variable failures. Nodes
		/// flagged BlockOptimization are skipped together with their subtrees, and so are lambda
		/// bodies unless scanInsideLambdaExpr is set. At a node with a usable symbol, candidates
		/// come from the index walk, and the static FindMatches confirms each one.
		/// </summary>
		public void FindMatches(ExpressionTreeNode node, List<MatchResult> matches, List<MatchResult> failures, bool enableUserReductions, bool scanInsideLambdaExpr, ComparisonFlags comparisonFlags, IContextProvider contextProvider)
		{
			if ((node.flags & ExpressionTreeNode.Flags.BlockOptimization) != 0)
			{
				return;
			}
			if (!scanInsideLambdaExpr && node.symbol.IsOperator(OperatorTypes.OP_LAMBDADEFEND))
			{
				return;
			}
			// A cheap check before walking the index. A leaf symbol may match options at the root;
			// otherwise the root needs a child for this symbol or, for kinds that allow variadic
			// patterns, for its -1 key.
			if (node.symbol.num_args == 0 || root.children.ContainsKey(node.symbol) || (IsVariadicReductionSupportedFor(node) && root.children.ContainsKey(new Symbol(node.symbol.type, node.symbol.value, -1))))
			{
				List<ReductionDefinition> list = new List<ReductionDefinition>();
				FindMatches(root, node, list, enableUserReductions);
				foreach (ReductionDefinition item in list)
				{
					ComparisonFlags comparisonFlags2 = comparisonFlags;
					// A pattern flagged NoVecXToVecUpconversion is compared without
					// TreatVecXAsVec, whatever the caller asked for.
					if (item.searchExpression.flags.HasFlag(ExpressionTreeNode.Flags.NoVecXToVecUpconversion))
					{
						comparisonFlags2 &= ~ComparisonFlags.TreatVecXAsVec;
					}
					// The variables are passed as a deep copy because comparison overwrites type
					// entries when it binds type parameters or variadic arguments. The stored
					// reduction has to keep its declared types.
					FindMatches(node, item.searchExpression, item.variables.DeepCopy(), item, matches, failures, comparisonFlags2, contextProvider);
				}
			}
			if (node.IsLeaf)
			{
				return;
			}
			ExpressionTreeNode[] children = node.children;
			foreach (ExpressionTreeNode node2 in children)
			{
				FindMatches(node2, matches, failures, enableUserReductions, scanInsideLambdaExpr, comparisonFlags, contextProvider);
			}
		}

		/// <summary>
		/// Collects candidate reductions from the index for an expression node. An entry at this
		/// level is kept when user reductions are allowed or the pattern is not flagged User, and
		/// when QuickNondeepCompare accepts the node against the entry's stored node. The walk then
		/// follows node's first child under the exact symbol key, under the variadic -1 key, and,
		/// for calls and variables, under every other key of the same kind and argument count.
		/// </summary>
		private void FindMatches(Node root, ExpressionTreeNode node, List<ReductionDefinition> matches, bool enableUserReductions)
		{
			foreach (Entry option in root.options)
			{
				ExpressionTreeNode searchExpression = option.reduction.searchExpression;
				if ((enableUserReductions || (searchExpression.flags & ExpressionTreeNode.Flags.User) == 0) && QuickNondeepCompare(node, option.node, searchExpression.variables))
				{
					matches.Add(option.reduction);
				}
			}
			if (root.IsLeaf)
			{
				return;
			}
			if (!root.IsLeaf && !node.IsLeaf)
			{
				if (root.children.TryGetValue(node.symbol, out var value))
				{
					FindMatches(value, node.children[0], matches, enableUserReductions);
				}
				if (IsVariadicReductionSupportedFor(node) && root.children.TryGetValue(new Symbol(node.symbol.type, node.symbol.value, -1), out var value2))
				{
					FindMatches(value2, node.children[0], matches, enableUserReductions);
				}
				if (node.symbol.type == SymbolTypes.Function || node.symbol.type == SymbolTypes.Function || node.symbol.type == SymbolTypes.Variable)
				{
					foreach (Symbol key in root.children.Keys)
					{
						// For calls, keys with the node's own name are skipped here, since the
						// exact lookup above already followed them.
						if (key.type == node.symbol.type && key.num_args == node.symbol.num_args && (key.type != SymbolTypes.Function || (string)key.value != (string)node.symbol.value))
						{
							value = root.children[key];
							FindMatches(value, node.children[0], matches, enableUserReductions);
						}
					}
				}
			}
		}

		/// <summary>
		/// Removes a reduction by walking the index the way Merge filed it. It deletes every entry
		/// whose search expression and where clause are equal ignoring types and whose variables
		/// are equal, and returns whether anything was removed.
		/// </summary>
		public bool Remove(ReductionDefinition reductionDef)
		{
			return Remove(null, root, reductionDef.searchExpression, reductionDef.whereClause, reductionDef.variables);
		}

		private bool Remove(Node parent, Node root, ExpressionTreeNode searchExpr, ExpressionTreeNode whereClause, OrderedDictionary<string, QTypeInfo> searchVariables)
		{
			TypelessExpressionTreeNodeEqualityComparer typelessExpressionTreeNodeEqualityComparer = default(TypelessExpressionTreeNodeEqualityComparer);
			bool result = false;
			for (int i = 0; i < root.options.Count; i++)
			{
				Entry entry = root.options[i];
				if (!typelessExpressionTreeNodeEqualityComparer.Equals(entry.reduction.searchExpression, searchExpr.Root) || !typelessExpressionTreeNodeEqualityComparer.Equals(entry.reduction.whereClause, whereClause) || !entry.reduction.variables.Equals(searchVariables))
				{
					continue;
				}
				root.options.RemoveAt(i--);
				// An index node left with no entries is detached from its parent, using the symbol
				// of searchExpr's parent, which led to this node.
				if (parent != null && root.options.Count == 0)
				{
					parent.children.Remove(searchExpr.parent.symbol);
				}
				result = true;
			}
			// The walk stops once any entry at this level matched. Otherwise the path is followed
			// as Merge built it, including one path per argument for order-dependent commutative
			// operators.
			if (result)
			{
				return result;
			}
			Symbol reductionKey = GetReductionKey(searchExpr);
			if (root.children == null || !root.children.TryGetValue(reductionKey, out var value))
			{
				return false;
			}
			if (searchExpr.symbol.IsCommutativeOperator())
			{
				if (!IsCommOrderDependentExpr(searchExpr))
				{
					return Remove(root, value, searchExpr.children[0], whereClause, searchVariables);
				}
				result = false;
				ExpressionTreeNode[] children = searchExpr.children;
				foreach (ExpressionTreeNode searchExpr2 in children)
				{
					result |= Remove(root, value, searchExpr2, whereClause, searchVariables);
				}
				return result;
			}
			return Remove(root, value, searchExpr.children[0], whereClause, searchVariables);
		}

		/// <summary>
		/// A type object stored in a QValue; any other value counts as unspecified.
		/// </summary>
		private static QTypeInfo TypeInfoFromValue(QValue value)
		{
			return (value.value as QTypeInfo) ?? QTypeInfo.Unspecified;
		}

		/// <summary>
		/// Used to type the variable node that Compare binds for an indexed name.
		/// </summary>
		private static QValue ValueFromTypeInfo(QTypeInfo typeInfo)
		{
			return Compiler.ValueFromTypeInfo(typeInfo);
		}

		/// <summary>
		/// Tries reduction's pattern against expression and against each node below it. results
		/// lists full matches in top-down order.
		/// </summary>
		public static bool IsMatch(ExpressionTreeNode expression, ReductionDefinition reduction, out MatchResult[] results, ComparisonFlags comparisonFlags, IContextProvider contextProvider)
		{
			List<MatchResult> list = new List<MatchResult>();
			List<MatchResult> failures = new List<MatchResult>();
			FindMatches(expression, reduction.searchExpression, reduction.variables, reduction, list, failures, comparisonFlags, contextProvider);
			results = list.ToArray();
			return list.Count > 0;
		}

		/// <summary>
		/// Tries search at expression and then at every node below it. A node is tried when its
		/// symbol equals the pattern root's symbol. For a variadic pattern root, it is also tried
		/// when the symbol is equal ignoring argument count and has at least the pattern's count
		/// minus one: f(a, ...xs) with two arguments accepts f(p) as well as f(p, q, r). A match
		/// needs Compare to succeed with every pattern variable bound. A failure is kept only when
		/// it stopped at a pattern variable or reported no expected node.
		/// </summary>
		public static void FindMatches(ExpressionTreeNode expression, ExpressionTreeNode search, OrderedDictionary<string, QTypeInfo> boundVariables, ReductionDefinition reduction, List<MatchResult> matches, List<MatchResult> failures, ComparisonFlags comparisonFlags, IContextProvider contextProvider)
		{
			if ((expression.flags & ExpressionTreeNode.Flags.BlockOptimization) != 0)
			{
				return;
			}
			bool flag = search.parent == null && search.flags.HasFlag(ExpressionTreeNode.Flags.IsVariadic);
			if (symbolEqualityComparer.Equals(expression.symbol, search.symbol) || (flag && symbolEqualityComparer.Equals(new Symbol(expression.symbol.type, expression.symbol.value, search.symbol.num_args), search.symbol) && expression.symbol.num_args >= search.symbol.num_args - 1))
			{
				Dictionary<string, ExpressionTreeNode> map = new Dictionary<string, ExpressionTreeNode>();
				search.InitializeVariableMapping(map);
				MatchResult item = new MatchResult(expression, reduction, map, contextProvider);
				if (Compare(expression, search, boundVariables, map, out item.nonMatchingNode, out item.expectedNode, ref item.isExactMatch, comparisonFlags) && map.Values.All((ExpressionTreeNode m) => m != null))
				{
					matches.Add(item);
				}
				else if (item.expectedNode == null || item.expectedNode.symbol.type == SymbolTypes.Variable)
				{
					failures.Add(item);
				}
			}
			if (expression.IsLeaf)
			{
				return;
			}
			ExpressionTreeNode[] children = expression.children;
			foreach (ExpressionTreeNode expression2 in children)
			{
				FindMatches(expression2, search, boundVariables, reduction, matches, failures, comparisonFlags, contextProvider);
			}
		}

		/// <summary>
		/// Works on a deep copy of search's variables, so binding type parameters or variadic types
		/// does not change the pattern. map must already hold a key for every declared pattern
		/// variable, because Compare reads entries by name.
		/// </summary>
		public static bool Compare(ExpressionTreeNode expression, ExpressionTreeNode search, Dictionary<string, ExpressionTreeNode> map, ComparisonFlags comparisonFlags)
		{
			ExpressionTreeNode nonMatchingNode;
			ExpressionTreeNode expectedNode;
			bool isExactMatch = true;
			OrderedDictionary<string, QTypeInfo> boundVariables = search.variables.DeepCopy();
			return Compare(expression, search, boundVariables, map, out nonMatchingNode, out expectedNode, ref isExactMatch, comparisonFlags);
		}

		/// <summary>
		/// Checks only the top node, for pruning during the index walk. When both nodes sit under
		/// the same commutative operator and the pattern's operator has no more arguments, it
		/// accepts at once, since the index followed only first children and argument order may
		/// differ. Declared variables pass on Comply, Replace or ApproximateIndeterminate. Calls
		/// only need equal argument counts unless the pattern is variadic. Everything else,
		/// undeclared variables included, needs equal symbols.
		/// </summary>
		public static bool QuickNondeepCompare(ExpressionTreeNode expression, ExpressionTreeNode search, OrderedDictionary<string, QTypeInfo> matchInfo)
		{
			ExpressionTreeNode parent = search.parent;
			ExpressionTreeNode parent2 = expression.parent;
			if (parent != null && parent2 != null && parent2.children != null && parent.children.Length <= parent2.children.Length && parent.symbol.IsCommutativeOperator() && parent2.symbol.IsOperator((OperatorTypes)parent.symbol.value))
			{
				return true;
			}
			switch (search.symbol.type)
			{
			case SymbolTypes.Variable:
			{
				string text = (string)search.symbol.value;
				if (matchInfo.TryGetValue(text, out var value))
				{
					switch (TypeInfoFromValue(expression.type).CompareToSpecification(value))
					{
					case TypeComparisonResult.Comply:
					case TypeComparisonResult.Replace:
					case TypeComparisonResult.ApproximateIndeterminate:
						return true;
					}
					return false;
				}
				break;
			}
			case SymbolTypes.Function:
				if (search.symbol.num_args != expression.symbol.num_args && !search.flags.HasFlag(ExpressionTreeNode.Flags.IsVariadic))
				{
					return false;
				}
				return true;
			}
			if (!symbolEqualityComparer.Equals(expression.symbol, search.symbol))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Matches expression against search recursively, binding declared pattern variables in map
		/// and narrowing boundVariables as type parameters get bound. On failure, nonMatchingNode
		/// and expectedNode name the pair where matching stopped. isExactMatch is cleared when any
		/// type matched only through a conversion or with different max_dims. Kinds without a
		/// special case below, and cases that break out, fall to an exact symbol check followed by
		/// an in-order comparison of equally many children.
		/// </summary>
		public static bool Compare(ExpressionTreeNode expression, ExpressionTreeNode search, OrderedDictionary<string, QTypeInfo> boundVariables, Dictionary<string, ExpressionTreeNode> map, out ExpressionTreeNode nonMatchingNode, out ExpressionTreeNode expectedNode, ref bool isExactMatch, ComparisonFlags comparisonFlags)
		{
			bool skipSymbolCheck = false;
			switch (search.symbol.type)
			{
			case SymbolTypes.Variable:
			{
				string text = (string)search.symbol.value;
				// A pattern variable under an assignment never binds the assigned-to side unless
				// the pattern carries ALP_EnableAssignmentMatching.
				if ((object)expression.parent != null && expression.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && search.parent != null && search.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && object.ReferenceEquals(expression, expression.parent.children[0]) && (search.flags & ExpressionTreeNode.Flags.ALP_EnableAssignmentMatching) == 0)
				{
					expectedNode = search;
					nonMatchingNode = expression;
					return false;
				}
				// A range (OP_DOTDOT) is never bound to a pattern variable that is an argument of
				// a call or of a QValue node.
				if (expression.symbol.IsOperator(OperatorTypes.OP_DOTDOT) && ((search.parent?.symbol.type == SymbolTypes.Function) || (search.parent?.symbol.type == SymbolTypes.QValue)))
				{
					nonMatchingNode = expression;
					expectedNode = search;
					return false;
				}
				// An undeclared name in the pattern matches only the same symbol, through the
				// check after the switch.
				if (!boundVariables.TryGetValue(text, out var value))
				{
					break;
				}
				QTypeInfo qTypeInfo = TypeInfoFromValue(expression.type);
				TypeComparisonResult typeComparisonResult = qTypeInfo.CompareToSpecification(value);
				// The accepted type outcomes are Comply, Replace, Cast, Indeterminate and
				// ApproximateIndeterminate, plus ReplacePerTypeCast when TreatVecXAsVec is on.
				// Only Comply keeps the match exact.
				if (typeComparisonResult != TypeComparisonResult.Comply && typeComparisonResult != TypeComparisonResult.Replace && typeComparisonResult != TypeComparisonResult.Cast && (!comparisonFlags.HasFlag(ComparisonFlags.TreatVecXAsVec) || typeComparisonResult != TypeComparisonResult.ReplacePerTypeCast) && typeComparisonResult != TypeComparisonResult.Indeterminate && typeComparisonResult != TypeComparisonResult.ApproximateIndeterminate)
				{
					expectedNode = search;
					nonMatchingNode = expression;
					return false;
				}
				isExactMatch = isExactMatch && typeComparisonResult == TypeComparisonResult.Comply;
				// A variable named ":" in the expression never binds.
				if (expression.symbol.type == SymbolTypes.Variable && (string)expression.symbol.value == ":")
				{
					expectedNode = search;
					nonMatchingNode = expression;
					return false;
				}
				// A variable declared with a type parameter T binds T to the expression's type
				// unless that type is QVT_VOID, and an incompatible type fails the match. An
				// existing binding of T in map is kept. UpdateBoundVariableTypeParam then
				// re-specialises the other dynamic variable types with T's new value.
				TypeParameter typeParameter = value as TypeParameter;
				if (typeParameter != null && qTypeInfo.typeSpec != QValue.Types.QVT_VOID)
				{
					switch (qTypeInfo.CompareToSpecification(boundVariables[typeParameter.name]))
					{
					case TypeComparisonResult.Comply:
					case TypeComparisonResult.Replace:
						if (map[typeParameter.name] == null)
						{
							UpdateBoundVariableTypeParam(boundVariables, typeParameter.name, qTypeInfo);
							map[typeParameter.name] = ExpressionTreeNodeUtils.Type(qTypeInfo);
						}
						break;
					default:
						expectedNode = search;
						nonMatchingNode = expression;
						return false;
					}
				}
				else if (value.IsGeneric && (value.typeSpec == QValue.Types.QVT_MATRIX || value.typeSpec == QValue.Types.QVT_MATRIX) && value.typeParameters.Length > 0 && (typeParameter = value.typeParameters[0] as TypeParameter) != null)
				{
					// A generic matrix pattern type whose first type argument is a parameter T
					// binds T to the expression's element type, which must comply with T's current
					// entry.
					QTypeInfo elementType = qTypeInfo.GetElementType();
					if (!boundVariables.TryGetValue(typeParameter.name, out var value2) || elementType.CompareToSpecification(value2) != TypeComparisonResult.Comply)
					{
						expectedNode = search;
						nonMatchingNode = expression;
						return false;
					}
					if (map[typeParameter.name] == null)
					{
						UpdateBoundVariableTypeParam(boundVariables, typeParameter.name, elementType);
						map[typeParameter.name] = ExpressionTreeNodeUtils.Type(elementType);
					}
				}
				else if (value.IsGeneric && (value.typeSpec == QValue.Types.QVT_UNTYPEDOBJECT || value.typeSpec == QValue.Types.QVT_TYPEDOBJECT) && value.typeParameters.Length > 0)
				{
					// For a generic object type, each parameter position takes the expression's
					// own type argument, or the typed object's generic parameter when the
					// expression type has none. Comply or ForwardCast is accepted, and the binding
					// is overwritten each time.
					for (int i = 0; i < value.typeParameters.Length; i++)
					{
						QTypeInfo qTypeInfo3 = ((qTypeInfo.typeParameters.Length > 0) ? qTypeInfo.typeParameters[i] : ((qTypeInfo.typeParameters.Length > 0) ? qTypeInfo.typeParameters[i] : qTypeInfo.GetTypedObjectInfo().genericTypeParams[i]));
						typeParameter = value.typeParameters[i] as TypeParameter;
						if (typeParameter != null)
						{
							if (!boundVariables.TryGetValue(typeParameter.name, out var value4) || (qTypeInfo3.CompareToSpecification(value4) != TypeComparisonResult.Comply && qTypeInfo3.CompareToSpecification(value4) != TypeComparisonResult.ForwardCast))
							{
								expectedNode = search;
								nonMatchingNode = expression;
								return false;
							}
							UpdateBoundVariableTypeParam(boundVariables, typeParameter.name, qTypeInfo3);
							map[typeParameter.name] = ExpressionTreeNodeUtils.Type(qTypeInfo3);
						}
					}
				}
				// An exact match also needs equal max_dims.
				isExactMatch = isExactMatch && qTypeInfo.max_dims == value.max_dims;
				// A variable seen before must meet a subtree equal to its first binding. For x + x
				// against a + a, x binds to a first, and the second a is then compared with that
				// binding.
				ExpressionTreeNode boundNode = map[text];
				if (boundNode != null)
				{
					expectedNode = search;
					nonMatchingNode = expression;
					return boundNode.Equals(expression);
				}
				map[text] = expression;
				nonMatchingNode = null;
				expectedNode = null;
				return true;
			}
			case SymbolTypes.ArrayIndexer:
			{
				// A variadic indexer pattern is tried first; NoVariadicMatch falls back to the
				// fixed-length rules below.
				if (search.flags.HasFlag(ExpressionTreeNode.Flags.IsVariadic))
				{
					VariadicCompareResult variadicCompareResult = CompareVariadically(expression, search, boundVariables, map, out nonMatchingNode, out expectedNode, ref isExactMatch, comparisonFlags);
					if (variadicCompareResult == VariadicCompareResult.Success)
					{
						return true;
					}
					if (variadicCompareResult == VariadicCompareResult.NoMatch)
					{
						return false;
					}
				}
				if (expression.symbol.type != search.symbol.type || expression.symbol.num_args != search.symbol.num_args)
				{
					expectedNode = search;
					nonMatchingNode = expression;
					return false;
				}
				// An indexer pattern at the search root never matches the target side of an
				// assignment.
				if (search.parent == null && search.symbol.type == SymbolTypes.ArrayIndexer && expression.parent != null && expression.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && object.ReferenceEquals(expression, expression.parent.children[0]))
				{
					expectedNode = search;
					nonMatchingNode = expression;
					return false;
				}
				string text = (string)search.symbol.value;
				string text2 = (string)expression.symbol.value;
				// An indexed name (i in i[2]) that is not declared as a pattern variable, or not
				// recorded in the expression's variables, falls through to the plain symbol check.
				if (!boundVariables.TryGetValue(text, out var value5) || (object)expression.Root.variables == null || !expression.Root.variables.TryGetValue(text2, out var value6))
				{
					break;
				}
				// The indexed name's declared type in the expression must comply exactly with the
				// pattern's type.
				if (value6.CompareToSpecification(value5) != TypeComparisonResult.Comply)
				{
					expectedNode = search;
					nonMatchingNode = expression;
					return false;
				}
				if (value5.typeSpec != QValue.Types.QVT_VOID)
				{
					isExactMatch = isExactMatch && value6.max_dims == value5.max_dims;
				}
				// An indexer name seen before must refer to the same variable again. A new one
				// binds to a variable node that carries the expression's name and declared type.
				if (map[text] != null)
				{
					expectedNode = search;
					nonMatchingNode = expression;
					if (!map[text].symbol.value.Equals(expression.symbol.value))
					{
						return false;
					}
				}
				else
				{
					map[text] = new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, text2), ValueFromTypeInfo(value6));
				}
				// The index arguments must be equally many and are compared in order.
				if (!expression.IsLeaf)
				{
					if (search.IsLeaf || expression.children.Length != search.children.Length)
					{
						nonMatchingNode = expression;
						expectedNode = search;
						return false;
					}
					for (int j = 0; j < expression.children.Length; j++)
					{
						if (!Compare(expression.children[j], search.children[j], boundVariables, map, out nonMatchingNode, out expectedNode, ref isExactMatch, comparisonFlags))
						{
							return false;
						}
					}
				}
				nonMatchingNode = null;
				expectedNode = null;
				return true;
			}
			case SymbolTypes.GenericArgumentName:
				// A generic-argument-name pattern at the root never matches an assignment target;
				// in every other case it goes on to the shared symbol check.
				if ((object)search.parent == null && search.symbol.type == SymbolTypes.GenericArgumentName && (object)expression.parent != null && expression.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && object.ReferenceEquals(expression, expression.parent.children[0]))
				{
					expectedNode = search;
					nonMatchingNode = expression;
					return false;
				}
				break;
			{
				string functionName = search.GetFunctionName();
				map.TryGetValue(functionName, out var value7);
				if (expression.symbol.type == SymbolTypes.Function && !string.IsNullOrEmpty(expression.GetFunctionName()) && !Compare(ExpressionTreeNodeUtils.MakeVariableRef(expression.GetFunctionName()), ExpressionTreeNodeUtils.MakeVariableRef(search.GetFunctionName()), boundVariables, map, out nonMatchingNode, out expectedNode, ref isExactMatch, comparisonFlags))
				{
					return false;
				}
				if (functionName != string.Empty && boundVariables.ContainsKey(functionName) && (boundVariables[functionName].typeSpec == QValue.Types.QVT_VOID || boundVariables[functionName].typeSpec == QValue.Types.QVT_FUNCTION))
				{
					ExpressionTreeNode[] array = CoreUtils.Map(search.children, (ExpressionTreeNode c) => c.DeepCopy());
					if (!array.All((ExpressionTreeNode arg) => arg.IsVariableDecl() || arg.IsVariableRef()))
					{
						break;
					}
					foreach (ExpressionTreeNode item in CodeBlock.EnumVariableAccesses(expression, null))
					{
						string argName;
						if (item.IsVariableRef(out argName))
						{
							int num = Array.FindIndex(array, (ExpressionTreeNode n) => n.IsVariableRef() && n.GetVariableName() == argName);
							if (num >= 0 && array[num].TypeInfo.typeSpec == QValue.Types.QVT_VOID)
							{
								array[num].TypeInfo = item.TypeInfo;
							}
						}
					}
					Compiler.StripInliningMetaFunction(ref expression);
					ExpressionTreeNode expressionTreeNode = ExpressionTreeNodeUtils.MakeLambdaExpr(expression, array);
					if (value7 != null)
					{
						expectedNode = search;
						nonMatchingNode = expression;
						return value7.Equals(expressionTreeNode);
					}
					map[functionName] = expressionTreeNode;
					if (expression.children == null || expression.children.Any((ExpressionTreeNode c) => c.symbol.type == SymbolTypes.Variable && boundVariables.ContainsKey(c.GetVariableName())))
					{
						nonMatchingNode = null;
						expectedNode = null;
						return true;
					}
					skipSymbolCheck = true;
				}
				break;
			}
			case SymbolTypes.Operator:
			{
				// A variadic + or * pattern is tried first; any outcome other than Success
				// continues with the rules below.
				if (search.symbol.IsOperator(OperatorTypes.OP_ADD) || search.symbol.IsOperator(OperatorTypes.OP_MULTIPLY))
				{
					if (search.flags.HasFlag(ExpressionTreeNode.Flags.IsVariadic))
					{
						VariadicCompareResult variadicCompareResult2 = CompareVariadically(expression, search, boundVariables, map, out nonMatchingNode, out expectedNode, ref isExactMatch, comparisonFlags);
						if (variadicCompareResult2 == VariadicCompareResult.Success)
						{
							return true;
						}
					}
				}
				// Without TreatVecXAsVec, an operand with a fixed typeLength does not match a
				// matrix-typed pattern that lacks one.
				if (expression.TypeInfo.typeLength.HasValue && search.TypeInfo.IsMatrixType() && !search.TypeInfo.typeLength.HasValue && (comparisonFlags & ComparisonFlags.TreatVecXAsVec) == 0)
				{
					nonMatchingNode = expression;
					expectedNode = search;
					return false;
				}
				// Order-free matching applies only to a commutative operator matched against the
				// same operator with at least as many arguments. Anything else falls to the
				// ordered comparison after the switch.
				if (!(expression.children != null && search.children.Length <= expression.children.Length && search.symbol.IsCommutativeOperator() && expression.symbol.IsOperator((OperatorTypes)search.symbol.value)))
				{
					break;
				}
				ExpressionTreeNode expressionTreeNode2 = null;
				ExpressionTreeNode expressionTreeNode3 = null;
				// When the expression has more arguments, the pattern's first variable argument
				// becomes a rest variable that also absorbs the surplus. Its binding from before
				// this operator is saved so the combined result can be checked against it. A
				// pattern with no variable argument cannot absorb extra arguments and fails.
				if (search.children.Length < expression.children.Length)
				{
					expressionTreeNode2 = search.children.FirstOrDefault((ExpressionTreeNode node) => node.symbol.type == SymbolTypes.Variable);
					if (expressionTreeNode2 == null)
					{
						nonMatchingNode = expression;
						expectedNode = search;
						return false;
					}
					map.TryGetValue(expressionTreeNode2.GetVariableName(), out expressionTreeNode3);
				}
				int num2 = expression.children.Length;
				int num3 = search.children.Length;
				int?[] array2 = new int?[num3];
				// Each of the first num3 expression arguments is paired with an unused pattern
				// argument. Every trial runs on its own copy of map, so a failed try leaves no
				// bindings behind. The first exact match ends the search; otherwise the last
				// inexact one is taken and the whole match becomes inexact. The chosen trial's
				// bindings are then copied back into map.
				for (int k = 0; k < num3; k++)
				{
					int? inexactIndex = null;
					int? exactIndex = null;
					bool isExactMatch2 = true;
					Dictionary<string, ExpressionTreeNode>[] array3 = new Dictionary<string, ExpressionTreeNode>[num3];
					for (int l = 0; l < num3; l++)
					{
						if (array2[l].HasValue || exactIndex.HasValue)
						{
							continue;
						}
						array3[l] = map.Copy();
						if (expressionTreeNode2 != null)
						{
							// The rest variable starts unbound in every trial, so its first
							// pairing is free.
							array3[l][expressionTreeNode2.GetVariableName()] = null;
						}
						if (Compare(expression.children[k], search.children[l], boundVariables, array3[l], out nonMatchingNode, out expectedNode, ref isExactMatch2, comparisonFlags))
						{
							if (isExactMatch2)
							{
								exactIndex = l;
							}
							else
							{
								inexactIndex = l;
							}
						}
					}
					int index;
					if (exactIndex.HasValue)
					{
						index = exactIndex.Value;
					}
					else if (inexactIndex.HasValue)
					{
						index = inexactIndex.Value;
						isExactMatch = false;
					}
					else
					{
						nonMatchingNode = expression;
						expectedNode = search;
						return false;
					}
					array2[index] = k;
					foreach (string item2 in array3[index].Keys)
					{
						if (array3[index].TryGetValue(item2, out var value3) && value3 != null)
						{
							map[item2] = value3.DeepCopy();
						}
					}
				}
				// Each surplus argument is checked against the rest variable's pattern and joined
				// with the rest variable's first binding into one node of the same operator,
				// flattening nested uses of that operator. For example, pattern k * x against a *
				// b * c binds k to a and x to b; c is then checked against k, and k becomes a * c.
				if (expressionTreeNode2 != null)
				{
					string variableName = (string)expressionTreeNode2.symbol.value;
					OperatorTypes op = (OperatorTypes)search.symbol.value;
					if (!map.TryGetValue(variableName, out var value4) || value4 == null)
					{
						nonMatchingNode = null;
						expectedNode = null;
						return true;
					}
					ExpressionTreeNode expressionTreeNode4 = new ExpressionTreeNode(new Symbol(SymbolTypes.Function, op));
					List<ExpressionTreeNode> list = new List<ExpressionTreeNode>();
					if (value4.symbol.IsOperator(op))
					{
						list.AddRange(value4.children);
					}
					else
					{
						list.Add(value4);
					}
					map[variableName] = null;
					for (int m = num3; m < num2; m++)
					{
						ExpressionTreeNode expressionTreeNode5 = expression.children[m].DeepCopy();
						if (!Compare(expressionTreeNode5, expressionTreeNode2, boundVariables, map.Copy(), out nonMatchingNode, out expectedNode, ref isExactMatch, comparisonFlags))
						{
							nonMatchingNode = expression;
							expectedNode = search;
							return false;
						}
						if (expressionTreeNode5.symbol.IsOperator(op))
						{
							list.AddRange(expressionTreeNode5.children);
						}
						else
						{
							list.Add(expressionTreeNode5);
						}
					}
					expressionTreeNode4.children = list.ToArray();
					ExpressionTree.SetParent(expressionTreeNode4);
					if (expressionTreeNode3 != null && !expressionTreeNode3.Equals(expressionTreeNode4))
					{
						nonMatchingNode = expression;
						expectedNode = search;
						return false;
					}
					map[variableName] = expressionTreeNode4;
				}
				nonMatchingNode = null;
				expectedNode = null;
				return true;
			}
			}
			// Shared tail for kinds that did not return. A variadic pattern gets one more variadic
			// try, and then the symbols must be equal under symbolEqualityComparer.
			if (!skipSymbolCheck)
			{
				if (search.flags.HasFlag(ExpressionTreeNode.Flags.IsVariadic))
				{
					VariadicCompareResult variadicCompareResult3 = CompareVariadically(expression, search, boundVariables, map, out nonMatchingNode, out expectedNode, ref isExactMatch, comparisonFlags);
					if (variadicCompareResult3 == VariadicCompareResult.Success)
					{
						return true;
					}
				}
				if (!symbolEqualityComparer.Equals(expression.symbol, search.symbol))
				{
					nonMatchingNode = expression;
					expectedNode = search;
					return false;
				}
			}
			// A leaf expression ends the comparison here. Otherwise both sides need the same
			// number of children, which are compared pairwise in order.
			if (!expression.IsLeaf)
			{
				if (search.IsLeaf || expression.children.Length != search.children.Length)
				{
					nonMatchingNode = expression;
					expectedNode = search;
					return false;
				}
				for (int num8 = 0; num8 < expression.children.Length; num8++)
				{
					if (!Compare(expression.children[num8], search.children[num8], boundVariables, map, out nonMatchingNode, out expectedNode, ref isExactMatch, comparisonFlags))
					{
						return false;
					}
				}
			}
			nonMatchingNode = null;
			expectedNode = null;
			return true;
		}

		/// <summary>
		/// Matches an expression whose arguments run over a variadic pattern position. The primary
		/// variadic variable is the last one flagged Variadic, or else the last declared variable.
		/// The pattern argument that is, or contains, that variable becomes the element pattern.
		/// Each expression argument in the span is matched against it separately, and each variadic
		/// variable's bindings are gathered into a list. Every list is then bound as an unnamed
		/// ArrayIndexer node whose children are the elements.
		/// </summary>
		private static VariadicCompareResult CompareVariadically(ExpressionTreeNode expression, ExpressionTreeNode search, OrderedDictionary<string, QTypeInfo> boundVariables, Dictionary<string, ExpressionTreeNode> map, out ExpressionTreeNode nonMatchingNode, out ExpressionTreeNode expectedNode, ref bool isExactMatch, ComparisonFlags comparisonFlags)
		{
			string[] array3 = (from b in boundVariables
				where b.Value.flags.HasFlag(QTypeInfo.Flags.Variadic)
				select b.Key).ToArray();
			string primaryVariadicArgName = (array3.Length != 0) ? array3.Last() : boundVariables.Keys.Last();
			Func<ExpressionTreeNode, bool> predicate = (ExpressionTreeNode c) => (c.symbol.type == SymbolTypes.Variable || c.symbol.type == SymbolTypes.Function) && (string)c.symbol.value == primaryVariadicArgName;
			ExpressionTreeNode expressionTreeNode;
			ExpressionTreeNode expressionTreeNode2 = null;
			// The variadic variable is either a direct argument of search or nested inside one.
			if ((expressionTreeNode = search.children.FirstOrDefault(predicate)) != null || (expressionTreeNode2 = search.FirstOrDefault(predicate)) != null)
			{
				bool flag = expressionTreeNode != null;
				// In the nested case, the element pattern is the direct argument of search that
				// contains the occurrence. The first other variable, taken from all but the last
				// declared, that occurs in the expression must have occurrences whose lowest
				// common ancestor is the expression node itself; otherwise the variadic path does
				// not apply.
				if (!flag)
				{
					expressionTreeNode = expressionTreeNode2.parent;
					while (!object.ReferenceEquals(expressionTreeNode.parent, search))
					{
						expressionTreeNode = expressionTreeNode.parent;
					}
					ExpressionTreeNode expressionTreeNode3 = null;
					foreach (string boundCandidate in boundVariables.Keys.Take(boundVariables.Count - 1))
					{
						ExpressionTreeNode[] array = expression.Where((ExpressionTreeNode p) => p.symbol.type == SymbolTypes.Variable && p.GetVariableName() == boundCandidate).ToArray();
						if (array.Length > 0)
						{
							expressionTreeNode3 = FindLCA(array);
							break;
						}
					}
					if ((object)expressionTreeNode3 == null || !object.ReferenceEquals(expressionTreeNode3, expression))
					{
						nonMatchingNode = null;
						expectedNode = null;
						return VariadicCompareResult.NoVariadicMatch;
					}
				}
				// The symbol must match ignoring argument count, and the expression may have at
				// most one argument fewer than the pattern.
				if (!symbolEqualityComparer.Equals(expression.symbol, new Symbol(search.symbol.type, search.symbol.value, expression.symbol.num_args)) || expression.symbol.num_args < search.symbol.num_args - 1)
				{
					nonMatchingNode = expression;
					expectedNode = search;
					return VariadicCompareResult.NoVariadicMatch;
				}
				List<List<ExpressionTreeNode>> variadicArgValues = new List<List<ExpressionTreeNode>>();
				QTypeInfo qTypeInfo = boundVariables[primaryVariadicArgName].GetElementType();
				// A direct variadic argument is matched element by element as a reference to the
				// variadic variable, typed with its element type.
				ExpressionTreeNode variadicPattern = ((expressionTreeNode2 == null) ? ExpressionTreeNodeUtils.MakeVariableRef(primaryVariadicArgName, qTypeInfo) : expressionTreeNode);
				// num is the variadic position, num2 the end of the span it covers and num3 the
				// span length. For example, pattern f(a, xs, b) against f(p, q, r, s) gives num 1,
				// num2 3 and num3 2, so p goes to a, q and r go to xs and s goes to b. Against
				// f(p, b) the span is empty.
				int num = Array.IndexOf(search.children, expressionTreeNode);
				int num2 = num + (expression.children.Length - search.children.Length + 1);
				int num3 = num2 - num;
				// Cleared here so the element loop can tell whether an element comparison ran a
				// nested variadic comparison to its end, which sets the flag again.
				expression.Root.flags &= ~ExpressionTreeNode.Flags.FixedReplacement;
				// Each variadic variable's declared type is replaced by a copy of its element type
				// flagged Variadic, so each element is checked against the element type.
				foreach (string varArg in array3)
				{
					QTypeInfo value = boundVariables[varArg].GetElementType().Copy();
					value.flags |= QTypeInfo.Flags.Variadic;
					boundVariables[varArg] = value;
					variadicArgValues.Add(new List<ExpressionTreeNode>());
				}
				for (int i = 0; i < num; i++)
				{
					if (!Compare(expression.children[i], search.children[i], boundVariables, map, out nonMatchingNode, out expectedNode, ref isExactMatch, comparisonFlags))
					{
						return VariadicCompareResult.NoMatch;
					}
				}
				for (int j = num2; j < expression.children.Length; j++)
				{
					if (!Compare(expression.children[j], search.children[j - num3 + 1], boundVariables, map, out nonMatchingNode, out expectedNode, ref isExactMatch, comparisonFlags))
					{
						return VariadicCompareResult.NoMatch;
					}
				}
				for (int k = num; k < num2; k++)
				{
					if (!Compare(expression.children[k], variadicPattern, boundVariables, map, out nonMatchingNode, out expectedNode, ref isExactMatch, comparisonFlags))
					{
						return VariadicCompareResult.NoMatch;
					}
					// If the element comparison ran a nested variadic comparison to its end, that
					// result stands. With equal argument counts, the remaining positions are
					// compared against their own pattern arguments, and the match succeeds at
					// once.
					if (expression.Root.flags.HasFlag(ExpressionTreeNode.Flags.FixedReplacement))
					{
						if (search.children.Length == expression.children.Length)
						{
							for (k++; k < search.children.Length; k++)
							{
								if (!Compare(expression.children[k], search.children[k], boundVariables, map, out nonMatchingNode, out expectedNode, ref isExactMatch, comparisonFlags))
								{
									return VariadicCompareResult.NoMatch;
								}
							}
						}
						nonMatchingNode = null;
						expectedNode = null;
						return VariadicCompareResult.Success;
					}
					// Each variadic variable's binding for this element is saved as a copy and
					// then reset, so the next element can bind it afresh.
					array3.ForEach(delegate(string varArg, int index)
					{
						variadicArgValues[index].Add((map[varArg] == null) ? null : map[varArg].DeepCopy());
						map[varArg] = null;
					});
				}
				bool success = true;
				// If a variadic variable is missing from any element, the whole match fails. An
				// empty span binds each variadic variable to an indexer with no children.
				array3.ForEach(delegate(string varArg, int index)
				{
					if (variadicArgValues[index].All((ExpressionTreeNode p) => p != null))
					{
						// The list node takes the variable's declared type from the pattern root's
						// variables, not the narrowed element type.
						ExpressionTreeNode root = new ExpressionTreeNode(new Symbol(SymbolTypes.ArrayIndexer, string.Empty, variadicArgValues[index].Count), search.Root.variables[varArg])
						{
							children = variadicArgValues[index].ToArray()
						};
						variadicArgValues[index].ForEach(delegate(ExpressionTreeNode arg)
						{
							arg.parent = root;
						});
						map[varArg] = root;
					}
					else
					{
						success = false;
					}
				});
				nonMatchingNode = null;
				expectedNode = null;
				expression.Root.flags |= ExpressionTreeNode.Flags.FixedReplacement;
				if (!success)
				{
					return VariadicCompareResult.NoMatch;
				}
				return VariadicCompareResult.Success;
			}
			nonMatchingNode = null;
			expectedNode = null;
			return VariadicCompareResult.NoVariadicMatch;
		}

		/// <summary>
		/// Matches search within source without comparison flags and rewrites only the first match
		/// found, which is the topmost one, by copying the instantiated replacement into that node.
		/// </summary>
		public static bool Replace(ExpressionTreeNode source, ExpressionTreeNode search, ExpressionTreeNode replacement, TypeCache typeCache, IContextProvider contextProvider)
		{
			ReductionDefinition reduction = new ReductionDefinition
			{
				searchExpression = search,
				replacementExpression = replacement
			};
			if (!IsMatch(source, reduction, out var results, ComparisonFlags.None, contextProvider))
			{
				return false;
			}
			MatchResult matchResult = results[0];
			ExpressionTreeNode expr = Instantiate(replacement, matchResult.assignments, typeCache);
			matchResult.node.CopyFrom(expr);
			return true;
		}

		/// <summary>
		/// Builds a fresh tree from a replacement pattern. A variable with an entry in
		/// variableMapping becomes a copy of its binding, or a bare variable of that name when the
		/// entry is null. A call through a variable bound to a lambda is inlined: the lambda's
		/// parameters map to the instantiated arguments, and the body is instantiated with that map
		/// alone. A call through any other binding takes that binding's symbol value as its
		/// function.
		/// </summary>
		public static ExpressionTreeNode Instantiate(ExpressionTreeNode expression, Dictionary<string, ExpressionTreeNode> variableMapping, TypeCache typeCache)
		{
			ExpressionTreeNode value;
			if (expression.symbol.type == SymbolTypes.Variable)
			{
				string text = (string)expression.symbol.value;
				if (variableMapping.TryGetValue(text, out value))
				{
					value = ((value != null) ? value.DeepCopy() : new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, text)));
					return value;
				}
			}
			// Lambda parameter lists are parsed with every type name reported as local and
			// unspecified.
			TypeResolverDelegate typeResolver = delegate(string typeName, TypeResolverFlags flags, out bool isLocal)
			{
				isLocal = true;
				return QTypeInfo.Unspecified;
			};
			if (expression.symbol.type == SymbolTypes.Function && variableMapping.TryGetValue(expression.GetVariableName(), out var value2) && value2 != null)
			{
				if (value2.symbol.IsOperator(OperatorTypes.OP_LAMBDADEFEND))
				{
					ArgumentDecl[] lambdaExpressionParameterList = CodeBlock.GetLambdaExpressionParameterList(value2, typeResolver, typeCache);
					Dictionary<string, ExpressionTreeNode> dictionary = new Dictionary<string, ExpressionTreeNode>();
					for (int i = 0; i < expression.children.Length; i++)
					{
						dictionary[lambdaExpressionParameterList[i].name] = Instantiate(expression.children[i], variableMapping, typeCache);
					}
					return Instantiate(value2.children.Last(), dictionary, typeCache);
				}
				value = new ExpressionTreeNode(new Symbol(SymbolTypes.Function, value2.symbol.value, expression.symbol.num_args), expression.type);
			}
			else
			{
				value = new ExpressionTreeNode(expression.symbol, expression.type);
			}
			if (expression.children != null)
			{
				value.children = new ExpressionTreeNode[expression.children.Length];
				for (int j = 0; j < value.children.Length; j++)
				{
					Dictionary<string, ExpressionTreeNode> dictionary2 = variableMapping;
					// Inside a lambda in the replacement, the lambda's own parameters are removed
					// from the mapping, so a pattern variable with the same name does not replace
					// them.
					if (expression.children[j].symbol.IsOperator(OperatorTypes.OP_LAMBDADEFEND))
					{
						FunctionDescriptor functionDescriptor = ExpressionCompiler.ParseLambdaExpression((PostFixExpression)expression.children[j], string.Empty, 0, typeResolver, typeCache);
						dictionary2 = new Dictionary<string, ExpressionTreeNode>(variableMapping);
						ArgumentDecl[] inArgs = functionDescriptor.inArgs;
						for (int k = 0; k < inArgs.Length; k++)
						{
							ArgumentDecl argumentDecl = inArgs[k];
							dictionary2.Remove(argumentDecl.name);
						}
					}
					value.children[j] = Instantiate(expression.children[j], dictionary2, typeCache);
					value.children[j].parent = value;
				}
			}
			return value;
		}

		/// <summary>
		/// Wraps node as OP_LAZYEXPR_START, with an empty OP_COMMA as the first child, typed like
		/// node.
		/// </summary>
		private static ExpressionTreeNode BuildLazyExpression(ExpressionTreeNode node)
		{
			ExpressionTreeNode expressionTreeNode = new ExpressionTreeNode(new Symbol(SymbolTypes.Function, OperatorTypes.OP_LAZYEXPR_START), node.type);
			expressionTreeNode.children = new ExpressionTreeNode[2]
			{
				new ExpressionTreeNode(new Symbol(SymbolTypes.Function, OperatorTypes.OP_COMMA)),
				node
			};
			ExpressionTree.SetParent(expressionTreeNode);
			return expressionTreeNode;
		}

		/// <summary>
		/// Makes a rewrite conditional as OP_COND_IF(whereClause, lazy replacement, lazy original).
		/// The original branch and the node inside it are flagged BlockOptimization, so FindMatches
		/// skips them and no reduction is applied to the fallback. A null whereClause returns
		/// expression unchanged.
		/// </summary>
		public static ExpressionTreeNode WrapWhereClause(ExpressionTreeNode expression, ExpressionTreeNode original, ExpressionTreeNode whereClause)
		{
			if (whereClause == null)
			{
				return expression;
			}
			ExpressionTreeNode expressionTreeNode = new ExpressionTreeNode(new Symbol(SymbolTypes.Function, OperatorTypes.OP_COND_IF), expression.type)
			{
				children = new ExpressionTreeNode[3]
				{
					whereClause,
					BuildLazyExpression(expression),
					BuildLazyExpression(original)
				}
			};
			expressionTreeNode.children.Last().flags |= ExpressionTreeNode.Flags.BlockOptimization;
			expressionTreeNode.children.Last().children.Last().flags |= ExpressionTreeNode.Flags.BlockOptimization;
			ExpressionTree.SetParent(expressionTreeNode);
			return expressionTreeNode;
		}

		/// <summary>
		/// Finds the deepest common ancestor of nodes, which must not be empty. Every node is
		/// lifted to the smallest depth among them and then walked up minD further steps. levels[i]
		/// holds the node seen i steps above that depth, or a marker once two walks disagree, and
		/// the first unmarked level is the answer. For example, two siblings at one depth disagree
		/// at level 0 and share their parent at level 1.
		/// </summary>
		private static ExpressionTreeNode FindLCA(ExpressionTreeNode[] nodes)
		{
			ExpressionTreeNode root = nodes[0].Root;
			int[] array = CoreUtils.Map(nodes, (ExpressionTreeNode node) => node.Depth);
			int minD = array.Min();
			ExpressionTreeNode[] levels = new ExpressionTreeNode[minD + 1];
			ExpressionTreeNode marker = new ExpressionTreeNode(new Symbol(0));
			for (int i = 0; i < nodes.Length; i++)
			{
				ExpressionTreeNode expressionTreeNode = nodes[i];
				for (int j = minD; j < array[i]; j++)
				{
					expressionTreeNode = expressionTreeNode.parent;
				}
				int num = 0;
				while (num <= minD)
				{
					if (levels[num] == null)
					{
						levels[num] = expressionTreeNode;
					}
					else if (!object.ReferenceEquals(levels[num], expressionTreeNode))
					{
						levels[num] = marker;
					}
					num++;
					expressionTreeNode = expressionTreeNode.parent;
				}
			}
			return levels.First((ExpressionTreeNode lca) => !object.ReferenceEquals(lca, marker));
		}

		private static IEnumerable<ExpressionTreeNode> GetFreeVariables(ExpressionTreeNode search, OrderedDictionary<string, QTypeInfo> boundVariables)
		{
			ExpressionTreeNode searchExpression = search;
			return from p in searchExpression.Where((ExpressionTreeNode n) => n.symbol.type == SymbolTypes.Variable).Distinct()
				where !boundVariables.ContainsKey(p.GetVariableName())
				select p;
		}

		/// <summary>
		/// The symbol kinds that can take a variadic pattern: calls, QValue nodes, generic argument
		/// names, member calls, and the + and * operators.
		/// </summary>
		public static bool IsVariadicReductionSupportedFor(ExpressionTreeNode expr)
		{
			return expr.symbol.type == SymbolTypes.Function || expr.symbol.type == SymbolTypes.QValue || expr.symbol.type == SymbolTypes.Function || expr.symbol.type == SymbolTypes.GenericArgumentName || expr.symbol.type == SymbolTypes.MemberFunction || expr.symbol.IsOperator(OperatorTypes.OP_ADD) || expr.symbol.IsOperator(OperatorTypes.OP_MULTIPLY);
		}

		/// <summary>
		/// Sets type parameter typeName to typeValue. It then re-specialises every other entry
		/// whose type IsDynamic, using a resolver that knows only typeName.
		/// </summary>
		private static void UpdateBoundVariableTypeParam(OrderedDictionary<string, QTypeInfo> boundVariables, string typeName, QTypeInfo typeValue)
		{
			boundVariables[typeName] = typeValue;
			QTypeInfo.ParametericTypeResolver lookupResolver = delegate(TypeParameter typeParam, out QTypeInfo typeInfo)
			{
				if (typeParam.name == typeName)
				{
					typeInfo = typeValue;
					return true;
				}
				typeInfo = QTypeInfo.Unspecified;
				return false;
			};
			KeyValuePair<string, QTypeInfo>[] array = boundVariables.Where((KeyValuePair<string, QTypeInfo> k) => k.Key != typeName).ToArray();
			foreach (KeyValuePair<string, QTypeInfo> keyValuePair in array)
			{
				if (keyValuePair.Value.IsDynamic)
				{
					boundVariables[keyValuePair.Key] = keyValuePair.Value.SpecializeType(lookupResolver, null);
				}
			}
		}

		/// <summary>
		/// Builds the text of a missed-opportunity warning from the types of the two nodes where
		/// Compare stopped.
		/// </summary>
		public static string GetReasonForFailureText(MatchResult failure, ExpressionTreeNode nonMatchingNode, ExpressionTreeNode expectedNode)
		{
			return $"`{nonMatchingNode.ToString()}` has the wrong type (`{nonMatchingNode.type.ToString()}`), expected `{expectedNode.type.ToString()}`!";
		}
	}
}
