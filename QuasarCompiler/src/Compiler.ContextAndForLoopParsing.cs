/*
 * Keeps the per-scope state of compilation and lowers `for` loop headers into plain instructions.
 * A nested context holds a scope's variable table, its errors, reductions and macros, its
 * first-to-last instruction range, and a truth-value system that is either borrowed from the entry
 * basic block or created for the context itself. CompileForLoop parses the header and rejects an
 * iterator name that an enclosing `for` already uses. It then appends setup and JumpIfFalse
 * instructions and pushes one CTL_FOR control statement per iterator, carrying the iterator or
 * counter name and a step expression. ParseAttributeExpression rewrites `name args` text into a
 * postfix member call on `$rt`, together with the source ranges of its parts. The remaining
 * members walk the context stack, reload variable tables from interpreter contexts and release
 * resources in Dispose.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Ref = System.IntPtr;
using Enum = System.Enum;
using Exception = System.Exception;
using Array = System.Array;

using SZ = System.Int32;

using Quasar.Compiler.Expressions;
using Quasar.Compiler.Interactivity;
using Quasar.Compiler.Logic;

using Quasar.Computations;
using Quasar.Computations.Runtime;
using Quasar.Runtime;

using Quasar.Interpreter;


namespace Quasar.Compiler
{
	/// <summary>
	/// The base compiler class. It is responsible for the compilation
	/// of both global and nested instructions. It relies on more specialized
	/// compiler classes for Quasar-specific keywords and code generation. 
	/// </summary>
	public sealed partial class Compiler : IDisposable, IModuleImportInterface, Quasar.Compiler.Logic.IValidityChecker, Quasar.Computations.ITypeInferenceCallback
	{
		#region context
		public sealed partial class Context : Quasar.Computations.IContext, ICloneable, IEnumerable<KeyValuePair<string, VariableInfo>>
		{
			/// <summary>
			/// These mark the instruction range of the context; Range and the IContext line-number
			/// range read both, so both must be set before those are used.
			/// </summary>
			InstructionNode first, last;
			public InstructionNode currentInstruction = null;
			public Quasar.Computations.FunctionDescriptor fd = null;
			readonly EvaluationStack stack;
			public readonly Compiler compiler;
			/// <summary> The maximum number of threads per block of the targeted GPU. </summary>
			public int maxThreadsPerBlock;
			
			/// <summary>
			/// Set only through MakeOwnTVS; while set it takes precedence over the entry basic
			/// block's truth-value system.
			/// </summary>
			private Quasar.Compiler.Logic.TruthValueSystem privateTVS;
			
			/// <summary>
			/// The delegated constructor runs first, so the compiler's current instruction and
			/// evaluation stack are captured before the GPU limit is read from the settings.
			/// </summary>
			public Context(Compiler compiler)
			: this(compiler, new FunctionDescriptor() { functionType = Quasar.TypeSystem.FunctionTypes.HostFunction })
			{
				this.maxThreadsPerBlock = compiler.settings.GetCUDATargetGPUMaxThreadsPerBlock();
			}

			/// <summary>
			/// Every Add overload goes through Dictionary.Add, so adding a name that is already
			/// present throws; the indexer setter overwrites instead.
			/// </summary>
			Dictionary<string,VariableInfo> dict = new Dictionary<string,VariableInfo>();
			public readonly List<ReductionDefinition> reductions = new List<ReductionDefinition>();
			readonly List<Error> errors = new List<Error>();

			public Stack<VariableHistoryItem> variableHistory = new Stack<VariableHistoryItem>();
			public Dictionary<string, InstructionNodes.Macro> macros = new Dictionary<string, InstructionNodes.Macro>();

			public HashSet<string> importedModules = new HashSet<string>();

			/// <summary>
			/// The evaluation stack is shared with the compiler rather than created, so every
			/// context of one compiler pushes to the same stack.
			/// </summary>
			public Context(Compiler compiler, FunctionDescriptor fd)
			{
				this.fd = fd;
				this.compiler = compiler;
				this.stack = (compiler == null) ? null : compiler.stack;
				currentInstruction = compiler.CurrentInstruction;
			}
			/// <summary>
			/// The range runs from the function node to its return node, and the loop then steps
			/// back over trailing Nop nodes, stopping at the first node that has no predecessor.
			/// </summary>
			public Context(Compiler compiler, InstructionNodes.Function function)
			: this(compiler)
			{
				this.fd = function.descriptor;
				this.First = (InstructionNode)function;
				this.Last = function.ReturnNode;
				while (this.last.Previous != null && this.last.IsNop())
					this.last = this.last.Previous;
			}
			

			
			/// <summary>
			/// Builds a module's global context; each symbol definition is re-registered with its
			/// defining instruction, so two definitions with the same name make Add throw.
			/// </summary>
			public Context(Compiler compiler, List<CompiledProgram.SymbolDefinition> symbolDefinitions, string moduleName)
				: this(compiler)
			{
				this.fd = new FunctionDescriptor() {
						name = GLOBAL_CONTEXT_NAME,
						declaring_module = moduleName,
				};

				foreach (var def in symbolDefinitions)
					this.Add(def.name, def.value, (InstructionNode)def.definingInstruction);
			}			
			
			/// <summary>
			/// Needs First to be set; the block comes from the first instruction.
			/// </summary>
			public BasicBlock EntryBasicBlock
			{
				get
				{
					return first.BasicBlock;
				}
			}

			public bool IsGlobalContext {
				get {
					return fd != null && fd.name == Quasar.Compiler.Compiler.GLOBAL_CONTEXT_NAME;
				}
			}
			
			
			/// <summary>
			/// Checks run in order. With no first instruction, or a first instruction that has no
			/// basic block and no private system yet, a private system is created. Otherwise an
			/// existing private system wins over the block's. A context whose first node later
			/// gains a basic block keeps the private system it made earlier.
			/// </summary>
			public Quasar.Compiler.Logic.TruthValueSystem TVS
			{
				get
				{
					if (first == null || (first.BasicBlock == null && privateTVS == null))
					{
						MakeOwnTVS();
						return privateTVS;
					}
					
					if (privateTVS != null)
						return privateTVS;
					else
						return first.BasicBlock.TVS;
				}
			}

			/// <summary>
			/// Calling this again does nothing; the new system gets a fresh basic block named BB0
			/// and a weak validity checker bound to the compiler.
			/// </summary>
			internal void MakeOwnTVS()
			{
				if (privateTVS == null)
				{
					privateTVS = new Quasar.Compiler.Logic.TruthValueSystem(new WeakValidityChecker(compiler), new BasicBlock(compiler, "BB0"));
				}
			}
			
			/// <summary>
			/// When no override is set, the body starts at the instruction after First.
			/// </summary>
			private InstructionNode bodyOverridden = null;
			public InstructionNode Body
			{
				get {
					return bodyOverridden ?? first?.Next;
				}
				set {
					this.bodyOverridden = value;
				}
			}
			public InstructionNode First
			{
				get {
					return first;
				}
				set
				{
					first = value;
				}
			}
			/// <summary>
			/// Trailing Nop nodes are skipped on assignment, but a chain made only of Nops stops at
			/// its first node because that node has no Previous.
			/// </summary>
			public InstructionNode Last {
				get {
					return last;
				}
				set {
					last = value;
					while (this.last.IsNop() && this.last.Previous != null)
						this.last = this.last.Previous;			
				}
			}
			
			/// <summary>
			/// Reading a missing name throws KeyNotFoundException; use TryGetValue or ContainsKey
			/// to probe.
			/// </summary>
			public VariableInfo this[string varName]
			{
				get {
					return dict[varName];
				}
				set
				{
					dict[varName] = value;
				}
			}
			
			public InstructionRange Range
			{
				get {
					return new InstructionRange(first, last);
				}
			}
			
			public void RaiseError(string format, params object[] args)
			{
				RaiseError(string.Format(format, args));
			}
			/// <summary>
			/// The expression text is appended here, and RaiseError(string) then appends the
			/// current instruction's expression as well, so a message can carry two `in` lines.
			/// </summary>
			public void RaiseError(ExpressionTreeNode expr, string format, params object[] args)
			{
				RaiseError(string.Format(format, args) + (expr == null ? string.Empty : string.Format("\nin `{0}`", expr.ToString())));
			}
			/// <summary>
			/// The text is passed as the argument of "{0}" rather than as the format, so braces
			/// inside a message are not read as format items.
			/// </summary>
			public void RaiseError(string text)
			{
				RaiseError(null, (currentInstruction != null) ? currentInstruction.Expr : null, "{0}", text);
			}
			public void RaiseError(Quasar.Compiler.Expressions.Symbol target, string text)
			{
				RaiseError(target, "{0}", text);
			}
			public void RaiseError(Quasar.Compiler.Expressions.Symbol target, string format, params object[] args)
			{
				RaiseError(target, (currentInstruction != null) ? currentInstruction.Expr : null, format, args);
			}
			/// <summary>
			/// Every overload ends here; errors pile up with type UnspecifiedError until
			/// ClearErrors is called.
			/// </summary>
			public void RaiseError(Quasar.Compiler.Expressions.Symbol target, ExpressionTreeNode expr, string format, params object[] args)
			{
				errors.Add(new Error(string.Format(format, args) + (expr == null ? string.Empty : string.Format("\nin `{0}`", expr.ToString())), ErrorTypes.UnspecifiedError, target));
			}			
			
			public void ClearErrors()
			{
				errors.Clear();
			}
			
			public bool HasErrors
			{
				get {
					return errors.Count > 0;
				}
			}
			
			public IEnumerable<Error> GetErrors()
			{
				return errors;
			}
			
			public void Add(string name, VariableInfo varInfo)
			{
				dict.Add(name, varInfo);
			}
			
			public void Add(string name, Quasar.Computations.QValue type, InstructionNode definingInstruction)
			{
				dict.Add(name, new VariableInfo(name, type, definingInstruction, this));
			}
			
			public void Add(string name, Quasar.TypeSystem.QTypeInfo type, InstructionNode definingInstruction)
			{
				dict.Add(name, new VariableInfo(name, type, definingInstruction, this));
			}
			
			public void Add(string name, Quasar.TypeSystem.QTypeInfo type, InstructionNode definingInstruction, VariableInfo.Flags flags)
			{
				dict.Add(name, new VariableInfo(name, type, definingInstruction, this, flags));
			}			

			public void Add(string name, Quasar.Computations.QValue type, InstructionNode definingInstruction, VariableInfo.Flags flags)
			{
				dict.Add(name, new VariableInfo(name, type, definingInstruction, this, flags));
			}			
			
			public void Remove(string name)
			{
				dict.Remove(name);
			}

			/// <summary>
			/// Scalars and strings become a type carrying the value as constantValue, so later
			/// passes can treat them as known constants. Other kinds are stored as the value
			/// itself. Neither case records a defining instruction.
			/// </summary>
			public void Add(string name, Quasar.Computations.QValue value)
			{
				switch (value.type)
				{
				case QValue.Types.QVT_SCALAR:
				case QValue.Types.QVT_STRING:
					dict.Add(name, new VariableInfo(name, new Quasar.TypeSystem.QTypeInfo(value.type) { constantValue = value }, null, this));
					break;
				default:
					dict.Add(name, new VariableInfo(name, value, null, this));
					break;
				}
			}

			/// <summary>
			/// This and the name indexer below throw, because a compile-time context holds types
			/// and not runtime values.
			/// </summary>
			int Quasar.Computations.IContext.Ip {
				get {
					throw new System.NotSupportedException();
				}
			}
			Quasar.Computations.FunctionDescriptor Quasar.Computations.IContext.Descriptor {
				get {
					return this.fd;
				}
			}
			/// <summary>
			/// Requires both First and Last to be set; the range spans from the start line of the
			/// first node to the end line of the last.
			/// </summary>
			LineNumberRange Quasar.Computations.IContext.LineNumber {
				get {
					return new LineNumberRange(first.LineNumber.start, last.LineNumber.end);
				}
			}
			string Quasar.Computations.IContext.SourceFileName {
				get {
					return compiler.program.source_filename;
				}
			}
			string[] Quasar.Computations.IContext.Keys {
				get {
					return dict.Keys.ToArray();
				}
			}
			int Quasar.Computations.IContext.Count {
				get {
					return dict.Count;
				}
			}

			Quasar.Computations.QValue Quasar.Computations.IContext.this[string varName] {
				get {
					throw new System.NotSupportedException();
				}
				set {
					throw new System.NotSupportedException();
				}
			}

			/// <summary>
			/// The copy shares the compiler, descriptor and instruction range, and clones each
			/// VariableInfo. Reductions, macros, errors, history, imported modules, the private
			/// truth-value system and the body override start empty. maxThreadsPerBlock keeps its
			/// default of zero, because this constructor does not read the settings.
			/// </summary>
			public object Clone()
			{
				var cloned = new Context(this.compiler, this.fd);
				cloned.first = this.first;
				cloned.last = this.last;

				foreach (var varInfo in this.dict.Values)
				{	
					cloned.dict.Add(varInfo.name, (VariableInfo)varInfo.Clone());
				}
				
				return cloned;
			}
		    
			/// <summary>
			/// Gives output such as `name (module) [count:3]`; only a null descriptor prints
			/// `[global]`, since a global context has a named descriptor.
			/// </summary>
			public override string ToString()
			{
				return string.Format("{0} [count:{1}]", (fd != null) ? fd.name + " (" + fd.declaring_module + ")" : "[global]", dict.Count);
			}
			
			/// <summary>
			/// Produces the same SymbolDefinition shape that the module-context constructor takes,
			/// with the defining instruction boxed as object.
			/// </summary>
			public List<CompiledProgram.SymbolDefinition> GetSymbolDefinitions()
			{
				return dict.Select((varInfo) => new CompiledProgram.SymbolDefinition(varInfo.Key, varInfo.Value.type, (object)varInfo.Value.definingInstruction)).ToList();
			}
			
			/// <summary>
			/// Parameters are wrapped in a `params` attribute expression only when present;
			/// otherwise null is passed.
			/// </summary>
			public List<CompiledProgram.ReductionDefinition> GetReductions()
			{
				return reductions.Select((red) => new CompiledProgram.ReductionDefinition(
					red.searchExpression,
					red.replacementExpression,
					red.whereClause,
					red.variables,
					(red.parameters == null) ? null : new CodeFactory.CodeAttribute("params", red.parameters).ToExpression(),
					red.lineNumber
					)).ToList(); ;
			}
			
			public bool TryGetValue(string varName, out VariableInfo value)
			{
				return dict.TryGetValue(varName, out value);
			}
			
			/// <summary>
			/// On success this yields the variable's stored type field, not a runtime value; on a
			/// miss it yields the default QValue.
			/// </summary>
			public bool TryGetValue(string varName, out Quasar.Computations.QValue value)
			{
				VariableInfo var;
				if(!dict.TryGetValue(varName, out var))
				{
					value = default(QValue);
					return false;
				}
				else
				{
					value = var.type;
					return true;
				}
			}
			
			public bool ContainsKey(string varName)
			{
				return dict.ContainsKey(varName);
			}
			
			public void Clear()
			{
				dict.Clear();
			}
			
			IEnumerator<KeyValuePair<string, VariableInfo>> IEnumerable<KeyValuePair<string, VariableInfo>>.GetEnumerator()
			{
				return dict.GetEnumerator();
			}
			System.Collections.IEnumerator IEnumerable.GetEnumerator()
			{
				return ((IEnumerable<KeyValuePair<string, VariableInfo>>)this).GetEnumerator();
			}
			public System.Collections.Generic.IEnumerable<VariableInfo> Values
			{
				get {
					return dict.Values;
				}
			}
		}
		#endregion
		
		/// <summary>
		/// The pattern is anchored by \G at the match start. Group i takes a keyword, a `|`, `{!`,
		/// `!` or a whole line `name:` (the label name goes to group l), and group j takes the
		/// remainder after any whitespace. For example `for i=0..9` gives i=`for` and j=`i=0..9`.
		/// </summary>
		static readonly Regex regex = new Regex(@"\G(?<i>(\b(if|elseif|else|endif|for|while|until|function|macro|endfor|endwhile|endfunction|endmatch|endtype|endtry|endmacro|reduction|do|try|catch|throw|match|end|break|continue|import|print|using|locate|type|return|function|syncthreads|error|reduction|operator|symbolic|stop|repeat|memfence)\b|\||(\{\!)|\!|((?<l>[a-zA-Z_\$]\w*)\:$)))\s*(?<j>.*)$", RegexOptions.Compiled);
		internal readonly static string[] operatorList = ExpressionCompiler.operatorList;
		internal readonly static string[] keywordList = ExpressionCompiler.keywordList;
		internal readonly static KeywordHasArgument[] keywordHasArgument = ExpressionCompiler.keywordHasArgument;
		/// <summary>
		/// These are the whitespace characters stripped from source lines: space, tab, CR and LF.
		/// </summary>
		private readonly static char[] trimChars = " \t\r\n".ToCharArray();
		
		public readonly static string[] FullKeywordList = new string[]{
			"if","elseif","endif",                         // if- and else-constructions
				"for","while","until",                          // loops
				"function","reduction","do",
			"try", "catch", "throw",
			"match","end","break","continue",
			"import","print",
			"type","return",
			"function","syncthreads","error","reduction",
			"operator", "symbolic",
			"stop","repeat",
			"endfor","endwhile","endfunction","endtry","endtype","endmatch",
			"macro","endmacro",
			"memfence",
		};
		
		/// <summary>
		/// Splits an attribute into a leading word (group a) and an optional remainder after
		/// whitespace (group b); `unroll 4` gives a=`unroll` and b=`4`.
		/// </summary>
		private static readonly Regex attributeRegex = new Regex(@"\G(?<a>\w+)(\s+(?<b>.*))?$", RegexOptions.Compiled);

		/// <summary>
		/// parts[1] must hold the header, and it must be an assignment. The left side is either one
		/// variable or a bracketed list of variables. A list gives one nested loop dimension per
		/// name and requires a `..` or `...` range on the right.
		/// </summary>
		private void CompileForLoop(string[] parts)
		{
			// The loop attribute is attached before any header instruction is appended.
			AddLoopAttribute();

			var expr = (ExpressionTreeNode)ExpressionCompiler.CompileExpression(parts[1], symbolCache, settings.ParserAcceptsInternalVariableNames);
			if (!(expr.symbol.type == SymbolTypes.Operator && expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN)))
				throw new GenericCompilerException("For loop: assignment expression expected!");

			string[] iterVariableNames;
			switch (expr.children[0].symbol.type)
			{
			case SymbolTypes.Variable:
				iterVariableNames = new[] { expr.children[0].GetVariableName() };
				break;
			case SymbolTypes.ArrayIndexer:
				if (expr.children[0].children.All(ExpressionTreeNodeExt.IsVariableRef))
				{
					iterVariableNames = expr.children[0].children.Map(ExpressionTreeNodeExt.GetVariableName);
					if (!expr.children[1].symbol.IsOperator(OperatorTypes.OP_DOTDOT) && !expr.children[1].symbol.IsOperator(OperatorTypes.OP_DOTDOTDOT))
						throw new GenericCompilerException("For loop: invalid right handed side of the assignment");
				}
				else
					goto default;
				
				break;
			default:
				throw new GenericCompilerException("For loop: invalid expression `{0}`!", expr.children[0]);
			}

			// Each iterator works on a fresh deep copy of the original header, so rewriting one
			// dimension leaves the next copy untouched.
			var subexprList = expr;
			for (int k = 0; k < iterVariableNames.Length; k++)
			{
				expr = subexprList.DeepCopy();

				// With several iterators, each child of the right side is replaced by an
				// expression that combines it with a vector of ones of the iterator count, then
				// selects component k. The left side becomes an unnamed variable, which is renamed
				// below.
				if (iterVariableNames.Length > 1)
				{
					for (int i = 0; i < expr.children[1].children.Length; ++i)
					{
						var builder = new PostFixExpressionBuilder();
						
						for (int j = 0; j < iterVariableNames.Length; ++j)
							builder.constant(1);
							
						builder.vectorCtor(iterVariableNames.Length);
						builder.val(expr.children[1].children[i]);
						builder.op(OperatorTypes.OP_COMMA);
						builder.constant(k);
						builder.arrayIndexer(1);
						
						expr.children[1].children[i].CopyFrom(builder);
					}
					
					expr.children[0].CopyFrom(ExpressionTreeNodeUtils.MakeVariableRef(string.Empty));
				}

				instructions.AddLast(new InstructionNodes.Expression(linenumber, expr));

				var iterVariableName = iterVariableNames[k];
				
				// A hidden name is taken from loopPrefix plus a running counter, so each iterator
				// of each loop stores its range under its own name.
				var loopVars = loopPrefix + loopCounter++;
				expr.children[0].symbol.value = loopVars;

				// Only CTL_FOR entries whose recorded name equals this iterator are rejected, and
				// the error reports the line of the outer loop.
				foreach (var x in cs)
				{
					if (x.type == ControlTypes.CTL_FOR && x.auxVariableName == iterVariableName) {
						throw new GenericCompilerException("The iterator `{0}` is already used for an outer loop (see line {1})!", iterVariableName, x.instruction.LineNumber);
					}
				}
				
				// The root symbol of the right side is edited in place below, changing a range
				// operator into an unnamed vector constructor.
				var iterVars = expr.children[1].symbol;

				// For a:b the range is rewritten into a two-element vector assigned to the iterator
				// and the loop variable together, and the step is fixed at 1.
				if (iterVars.IsOperator(OperatorTypes.OP_DOTDOT))
				{
					iterVars.type = SymbolTypes.ArrayIndexer;
					iterVars.value = string.Empty;
					iterVars.num_args = 2;

					{
						var builder = new PostFixExpressionBuilder();
						builder.variableRef(iterVariableName);
						builder.variableRef(loopVars);
						builder.referencer(2);
						builder.val(expr.children[1]);
						builder.assign();
						
						expr.CopyFrom(builder);
					}
					
					{
						// The test compares the iterator with the hidden variable, which holds the
						// stop value after the destructuring above; `i = 0..9` keeps running while
						// i <= 9, with a stored step of 1.
						var builder = new PostFixExpressionBuilder();
						builder.variableRef(iterVariableName);
						builder.variableRef(loopVars);
						builder.op(OperatorTypes.OP_LESSOREQ);
						instructions.AddLast(new InstructionNodes.JumpIfFalse(linenumber, null, builder));
						
						// The JumpIfFalse is recorded as the statement's instruction. For k > 0,
						// nextDim links to the dimension pushed just before, so one header can
						// leave several CTL_FOR entries on the stack.
						cs.Push(new ControlStatement(ControlTypes.CTL_FOR, instructions.Last, cs.currentLabel) {
							auxVariableName = iterVariableName,
							auxStepValue = PostFixExpressionBuilder.Constant(1),
							nextDim = (k == 0) ? null : cs.Peek(),
						});
					}
				}
				else if (iterVars.IsOperator(OperatorTypes.OP_DOTDOTDOT))
				{
					// `...` becomes a three-element vector in the hidden variable: element 0 is
					// the start, element 1 the step and element 2 the stop, and the iterator
					// starts at element 0.
					iterVars.type = SymbolTypes.ArrayIndexer;
					iterVars.value = string.Empty;
					iterVars.num_args = 3;
					
					{
						var builder = new PostFixExpressionBuilder();
						builder.variableRef(iterVariableName);
						builder.constant(0);
						builder.arrayIndexer(loopVars, 1);
						builder.op(OperatorTypes.OP_ASSIGN);
						
						instructions.AddLast(new InstructionNodes.Expression(linenumber, builder));
					}

					{
						// The loop condition is sign(step)*i <= sign(step)*stop, so one comparison
						// covers both directions; e.g. 10:-2:0 gives -i <= 0, which holds down to
						// i = 0.
						var builder = new PostFixExpressionBuilder();
						builder.constant(1);
						builder.arrayIndexer(loopVars, 1);
						builder.function("sign", 1);
						builder.variableRef(iterVariableName);
						builder.op(OperatorTypes.OP_MULTIPLY);
						builder.constant(1);
						builder.arrayIndexer(loopVars, 1);
						builder.function("sign", 1);
						builder.constant(2);
						builder.arrayIndexer(loopVars, 1);
						builder.op(OperatorTypes.OP_MULTIPLY);
						// The stop value itself is included.
						builder.op(OperatorTypes.OP_LESSOREQ);

						expr = builder;
		
						// The step is kept as the expression `hidden[1]`, not as a constant,
						// because its value is known only at run time.
						builder = new PostFixExpressionBuilder();
						builder.constant(1);
						builder.arrayIndexer(loopVars, 1);

						instructions.AddLast(new InstructionNodes.JumpIfFalse(linenumber, null, expr));

						cs.Push(new ControlStatement(ControlTypes.CTL_FOR, instructions.Last, cs.currentLabel) {
							auxVariableName = iterVariableName,
							auxStepValue = builder,
							nextDim = (k == 0) ? null : cs.Peek(),
						});
					}
				}
				else
				{
					// Any other right side is walked element by element with a counter named after
					// the line number; a bare scalar is rejected so that the right side is a
					// bracketed array.
					var index = "@i" + linenumber;
					if (iterVars.type == SymbolTypes.Scalar)
						throw new GenericCompilerException("For loop: please enclose the right hand side with brackets []");
					
					{
						var builder = new PostFixExpressionBuilder();

						builder.variableRef(index);
						builder.constant(0);
						builder.op(OperatorTypes.OP_ASSIGN);
						instructions.AddLast(new InstructionNodes.Expression(linenumber, builder));
					}
					{
						// Array loops run while the counter is at most numel minus one; an empty
						// array gives -1, so the body is skipped.
						var builder = new PostFixExpressionBuilder();
						builder.variableRef(index);
						builder.variableRef(loopVars);
						builder.function("numel", 1);
						builder.constant(1);
						builder.op(OperatorTypes.OP_SUB);
						builder.op(OperatorTypes.OP_LESSOREQ);
						instructions.AddLast(new InstructionNodes.JumpIfFalse(linenumber, null, builder));
						// This entry tracks the counter and not the iterator, with step 1, and it
						// has no nextDim link.
						cs.Push(new ControlStatement(ControlTypes.CTL_FOR, instructions.Last, cs.currentLabel)
						        {
						        	auxVariableName = index,
						        	auxStepValue = PostFixExpressionBuilder.Constant(1)
						        });
					}
					{
						// At the top of each pass the iterator is loaded from the element at the
						// counter, so the body sees values and not positions.
						var builder = new PostFixExpressionBuilder();
						builder.variableRef(iterVariableName);
						builder.variableRef(index);
						builder.arrayIndexer(loopVars, 1);
						builder.op(OperatorTypes.OP_ASSIGN);
						instructions.AddLast(new InstructionNodes.Expression(linenumber, builder));
					}
				}
			}
		}

		/// <summary>
		/// Produces `$rt.name(args)` in postfix form, with charRanges parallel to its output. The
		/// first range is an empty one for `$rt`, then one range per argument node in parent-first
		/// order, then the range of the name. A failed match throws, or returns false with both
		/// outputs null when raiseException is false.
		/// </summary>
		public static bool ParseAttributeExpression(string exprString, SymbolCache symbolCache, out PostFixExpression postFixExpr, out Range[] charRanges, bool raiseException = true)
		{
			Match m = attributeRegex.Match(exprString);
			if (!m.Success)
			{
				if (raiseException)
					throw new GenericCompilerException("Invalid syntax for attribute: `{0}`!", exprString);
				else
				{
					charRanges = null;
					postFixExpr = null;
					return false;
				}
			}

			var attributeName = m.Groups["a"].Value;
			var attributeExpr = m.Groups["b"].Value;

			var postfixParser = new PostFixExpressionParser();
			PostFixExpression expr2;
			Range[] exprCharRanges;
			// Argument ranges come from parsing only the text after the name, while the name's
			// range is measured in the whole attribute string.
			postfixParser.Parse(attributeExpr, out expr2, out exprCharRanges);
			
			var charRangeList = new List<Range>();
			var rawBuilder = new PostFixExpressionBuilder();
			
            // A root that is not already an unnamed function is wrapped in one with a single
            // child, so one argument and an argument list are both walked through expr.children.
            var expr = (ExpressionTreeNode)expr2;
			if (expr != null)
			{
				if (!(expr.symbol.type == SymbolTypes.Function && String.IsNullOrEmpty(expr.symbol.value as String)))
				{
					var token = new ExpressionTreeNode(new Symbol(SymbolTypes.Function, null, 1));
					token.children = new[] { expr };
					expr = token;
				}
			}
			
			rawBuilder.variableRef("$rt");
			charRangeList.Add(new Range());
			
			// With no argument text, the attribute becomes a member call with zero arguments.
			if (expr == null)
			{
				rawBuilder.memberFunc(symbolCache.GetCachedString(attributeName), 0);
				var group1 = m.Groups["a"];
				charRangeList.Add(new Range(group1.Index, group1.Index + group1.Length));
			}
			else
			{
				foreach (var subexpr in expr.children)
				{
					foreach (var node in subexpr.GetEnumerator(ExpressionTreeNode.VisitingStrategy.ParentFirst))
					{
						// The parser's range for each node is found by matching the node's symbol
						// reference in the parsed symbol array.
						var i = Array.IndexOf(expr2.symbols, node.symbol);
						charRangeList.Add(exprCharRanges[i]);
					}
						
					switch (subexpr.symbol.type)
					{
					case SymbolTypes.Operator:
						// Inside an attribute, name=value is turned into a named parameter so it
						// is passed as an argument rather than run as an assignment.
						if (subexpr.symbol.IsOperator (OperatorTypes.OP_ASSIGN)) {
							subexpr.symbol.Set(new Symbol(SymbolTypes.Operator, OperatorTypes.OP_DEF_ASSIGN, 2));
							rawBuilder.val (subexpr);
						} else {
							rawBuilder.val (subexpr);
						}
						break;
					default:
						rawBuilder.val (subexpr);
						break;
					}
				}
				// The argument count of the call is the number of children of the wrapped root;
				// `unroll 4` yields `$rt`, `4` and a member call `unroll` with one argument.
				rawBuilder.memberFunc(symbolCache.GetCachedString(attributeName), expr.children.Length);
				var group1 = m.Groups["a"];
				charRangeList.Add(new Range(group1.Index, group1.Index + group1.Length));
			}
			
			postFixExpr = rawBuilder;
			charRanges = charRangeList.ToArray();
			return true;
		}
		
		/// <summary>
		/// Collects function names from index start, skipping the last stack element. Collection
		/// stops at a global context, or at a context that shares its descriptor with the one
		/// before it, except at start. The list is then reversed and joined with underscores, so
		/// names collected as a then b give `b_a`.
		/// </summary>
		internal string GetContextName(int start = 0)
		{
			var stack = contexts.ToArray();

			var names = new List<string>();
			for (int i = start; i < stack.Length - 1; ++i) {
				if (!stack[i].IsGlobalContext) {
					if (i == start || stack[i].fd != stack[i-1].fd)
						names.Add(stack[i].fd.name);
					else
						break;
				} else {
					break;
				}
			}
			names.Reverse();
			return string.Join("_", names.ToArray());
		}
		
		/// <summary>
		/// Keeps the first instruction of the last context with a descriptor seen before the global
		/// one, and falls back to the global context's first instruction. Leading import
		/// instructions are then skipped while a next node exists.
		/// </summary>
		public InstructionNode GetContainingFunctionAtGlobalScope()
		{
			var stack = contexts.ToArray();

			InstructionNode node = null;
			for (int i = 0; i < stack.Length; ++i) {
				if (stack[i].IsGlobalContext) {
					if (node == null)
						node = stack[i].First;
					break;
				} else if (stack[i].fd != null) {
					node = stack[i].First;
				}
			}
			while (node.IsKeyword(KeywordTypes.KW_IMPORT) && node.Next != null)
				node = node.Next;
			return node;
		}
		
		/// <summary>
		/// Setting this only pops, down to the given depth; a value larger than the current depth
		/// changes nothing.
		/// </summary>
		public int ControlStackDepth {
			get {
				return cs.Depth;
			}
			set {
				while (cs.Depth > value)
					cs.Pop();
			}
		}
		
		/// <summary>
		/// Only names missing from the local context are added, so existing entries keep their
		/// types. A type that throws when read becomes Unspecified.
		/// </summary>
		public void SynchronizeContext(DirectInterpreter.Context context)
		{
			foreach (var varName in context) {
				if (!LocalContext.ContainsKey(varName))
				{
					Quasar.TypeSystem.QTypeInfo varType;
					try {
						varType = context[varName].Type.Copy();
					} catch (Exception) {
						varType = Quasar.TypeSystem.QTypeInfo.Unspecified;
					}
					LocalContext[varName] = new VariableInfo(
						varName, varType,
						LocalContext.currentInstruction,
						LocalContext);
				}
			}
		}
		
		/// <summary>
		/// Unlike the overload above, this empties the local context first, so it ends up holding
		/// exactly the given names. It also creates the expression optimizer the first time.
		/// </summary>
		public void SynchronizeContext(IEnumerable<KeyValuePair<string, Quasar.TypeSystem.QTypeInfo>> context)
		{
			LocalContext.Clear();
			foreach(var pair in context) {
				LocalContext[pair.Key] = new VariableInfo(
					pair.Key, pair.Value,
					LocalContext.currentInstruction,
					LocalContext);
			}
			
			if (expressionOptimizer == null)
				expressionOptimizer = new ExpressionOptimizer(settings.typeEnvironment, this.contexts.typeCache) { verboseMode = showReductions };
		}
		
		/// <summary>
		/// Clears the compiler messages and the error list of every context on the stack.
		/// </summary>
		public void ResetErrors()
		{
			messages.Clear();
			foreach (var ctx in contexts)
				ctx.ClearErrors();
		}
		
		/// <summary>
		/// Returns the first generator whose platform flags share at least one bit with targets, or
		/// null when none does.
		/// </summary>
		public IKernelFunctionGenerator GetKernelFunctionGenerator(PlatformTargets targets)
		{
			var comp = kernelFunctionCompilers.FirstOrDefault(c => (c.Generator.PlatformTarget & targets) > 0);
			return (comp == null) ? null : comp.Generator;
		}
		
		#region internal
		/// <summary>
		/// True for any size other than 1.
		/// </summary>
		private static bool cas(SZ sz) { return (sz != 1); }
		
		internal EvaluationStack Stack { get { return this.stack; } }
		#endregion
		#region IDisposable methods
		/// <summary>
		/// Disposes the kernel compilers, the meta functions and the logger, then drops references.
		/// The context stack, type cache and symbol cache are cleared only when this compiler owns
		/// the context stack, since another compiler may share them.
		/// </summary>
		public void Dispose()
		{ 
			if (kernelFunctionCompilers != null)
			{
				foreach (var comp in kernelFunctionCompilers)
					comp.Dispose();
				kernelFunctionCompilers = null;
			}
			if (coreMetaFunctions != null)
			{
				coreMetaFunctions.Dispose();
				coreMetaFunctions = null;
			}
			if (isContextstackOwner)
			{
				contexts.Clear(false);
				contexts.typeCache.Clear();
				symbolCache.Clear();
			}
			if (transformLogger != null)
			{
				transformLogger.Dispose();
				transformLogger = null;
			}
			this.expressionOptimizer = null;
			this.settings = null;
			this.program = null;
			this.globalContext = null;
			is_std_binary_operator = null;
			globalContext = null;
			globalBasicBlock = null;
			markers = null;
			overloadData = null;
			lambdaFunctionDescriptors = null;
			unsureFunctionCalls = null;
			messages = null;
		}
		#endregion
	}
}
