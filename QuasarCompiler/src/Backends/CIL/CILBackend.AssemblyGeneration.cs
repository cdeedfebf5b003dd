/*
 * Compiles a program's generated C# into an executable and runs the result. Optimize walks a
 * context's statements as a linked list: it recounts how often each variable is used, folds a pop
 * into a temporary followed by a copy or push of that temporary, then drops work done on
 * unreferenced temporaries and removes them from the context. GenerateAssembly compiles the C#
 * translation of every module that is not itself an assembly, references the assembly modules and
 * embeds each module's kernel files as resources, most of them LZMA-compressed first. It stores
 * the compiled assembly, which RunGeneratedProgram needs, and that method then calls run, main if
 * present, and cleanup by reflection. The PushExpression event keeps its handlers in one field
 * updated by compare-and-swap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

using Microsoft.CSharp;

using Quasar.TypeSystem;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Compiler.Expressions;
using Quasar.Utils.Compress.LZMA;

namespace Quasar.Compiler.Backends.CIL {
public partial class CILBackend : ICodeGeneratorBackend {

	/// <summary>
	/// Marks an assignment whose value is only a default; Optimize deletes such an assignment
	/// outright when its temporary is never read.
	/// </summary>
	private sealed class DefaultValueExpression : Expression
	{
		public DefaultValueExpression(QTypeInfo typeInfo, string value) : base(typeInfo, value) {}
	}

	/// <summary>
	/// Marks a value taken off the evaluation stack; Optimize looks for assignments of it to fold,
	/// and rewrites its text to es.Pop() or es.Pop().Dispose() when the popped value ends up
	/// unused.
	/// </summary>
	private sealed class StackPopExpression : Expression
	{
		public StackPopExpression(QTypeInfo typeInfo, string value) : base(typeInfo, value) {}
	}

	private sealed class VariableDefAssignExpression : Expression
	{
		public readonly string name;
		public readonly Expression value;

		/// <summary>
		/// The expression takes the type of the assigned value, so value must not be null.
		/// </summary>
		public VariableDefAssignExpression(string name, Expression value) : base(value.typeInfo, null) {
			this.name = name;
			this.value = value;
		}
		public override void Build(StringBuilder sb)
		{
			// Builds the named argument as new QNamedParam("name", value, false), with the name
			// inserted as it stands.
			sb.AppendFormat("new QNamedParam(\"{0}\", ", name);
			value.Build(sb);
			sb.Append(", false)");
		}
	}

	/// <summary>
	/// Shares the VariableInfo of obj, so when Optimize counts this reference it counts a use of
	/// the object's variable.
	/// </summary>
	private sealed class MemberReference : Reference
	{
		public readonly Reference obj;
		public readonly Expression[] indices;

		public MemberReference(Reference obj, Symbol s, params Expression[] indices) : base(obj.varInfo, s) {
			this.obj = obj;
			this.indices = indices;
		}

		/// <summary>
		/// The symbol's value must be a string, otherwise the cast throws InvalidCastException.
		/// </summary>
		public string fieldName { get { return (string)symbol.value; } }

		public override void Build(StringBuilder sb)
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// Build throws, so this is the only rendering; obj "a", field x and indices 1, 2 give
		/// "a.x[1, 2]".
		/// </summary>
		public override string ToString()
		{
			var sb = new StringBuilder();
			obj.Build(sb);
			sb.Append(".");
			sb.Append(fieldName);
			if (indices.Length > 0)
			{
				sb.Append("[");
				for (int i = 0; i < indices.Length; i++)
				{
					if (i > 0) sb.Append(", ");
					indices[i].Build(sb);
				}
				sb.Append("]");
			}
			return sb.ToString();
		}
	}

	private sealed class MultiReference : Reference
	{
		public readonly Reference[] references;

		/// <summary>
		/// Has no VariableInfo; its symbol has an empty name and carries the number of grouped
		/// references as its value.
		/// </summary>
		public MultiReference(Reference[] references) : base((VariableInfo)null, new Symbol(SymbolTypes.Referencer, string.Empty, references.Length)) {
			this.references = references;
		}
		public override void Build(StringBuilder sb)
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// Renders the grouped references in brackets, for example "[a, b]".
		/// </summary>
		public override string ToString()
		{
			var sb = new StringBuilder();
			sb.Append("[");
			for (int i = 0; i < references.Length; i++)
			{
				if (i > 0) sb.Append(", ");
				references[i].Build(sb);
			}
			sb.Append("]");
			return sb.ToString();
		}
	}

	public void Optimize(CodeGenerator.Context _ctx)
	{
		// The context must be this backend's Context, or the cast throws InvalidCastException.
		var ctx = (Context)_ctx;
		// Holds the nodes of pending pop-into-temporary assignments, the most recent one on top.
		var opt_stack = new Stack<LinkedListNode<Statement>>();
		// Works on a linked copy so nodes can be removed during the walks; the result replaces
		// ctx.statements at the end.
		var opt_statements = new LinkedList<Statement>(ctx.statements);

		// Unmark all variables
		foreach (VariableInfo varInfo in _ctx.Values)
			varInfo.markerCount = 0;

		// Re-calculate reference counts (including useless ones!)
		for (LinkedListNode<Statement> node = opt_statements.First; node != null; node = node.Next)
		{
			// AddRef/Release statements are not counted, so markerCount counts only real uses of a
			// variable.
			if (node.Value is VariableRefCountStatement)
				continue;

			foreach (var subExpr in node.Value.GetSubExpressions().OfType<Reference>())
				subExpr.varInfo.markerCount++;
		}

		// Optimization: Remove VariableDef(somevar, Pop) | AssignVariable(somevar, PushedReference) | AddRef(PushedReference.name) 
		// The next node is taken before the body runs (and moved past a removed AddRef), so a
		// folded Push/Pop pair, first or last included, leaves the walk on the statement after it.
		for (LinkedListNode<Statement> node = opt_statements.First, next_node; node != null; node = next_node)
		{
			next_node = node.Next;
			var ass_node = node.Value as VariableAssignmentStatement;
			
			// Statements marked by an earlier Optimize call are skipped, so repeated calls only
			// rework statements added since then.
			if (node.Value.optimized) continue;
			if (referencedLabels.Contains(node.Value.localAddress)) opt_stack.Clear(); // Do not optimize instructions that have something pointing to them

			if (ass_node != null && ass_node.value is StackPopExpression)
			{
				// Remembers the pop so a following copy or push of its temporary can be folded
				// into it.
				opt_stack.Push(node);
			}
			else if (ass_node != null && ass_node.value is Reference && opt_stack.Count > 0 && ((VariableAssignmentStatement)opt_stack.Peek().Value).varInfo == ((Reference)ass_node.value).varInfo)
			{
				// A copy out of the temporary last popped into takes over the pop: "t = pop; x =
				// t" becomes "x = pop" and the first statement is removed.
				var stack_node = opt_stack.Pop();
				var poppedValue = ((VariableAssignmentStatement)stack_node.Value).value;
				ass_node.value = poppedValue;
				
				// Remove the original "create stack element" instruction
				SafeRemove(opt_statements, stack_node);

				// Remove redundant AddRef instruction
				if (next_node != null)
				{
					// The AddRef right after the folded copy is dropped only when its format is
					// exactly host.Addref({0}); and it names the assigned variable.
					var addref_expr = next_node.Value as ExpressionStatement;
					if (addref_expr != null && addref_expr.format == "host.Addref({0});" && addref_expr.args[0] is Reference && ((Reference)addref_expr.args[0]).varInfo == ass_node.varInfo)
					{
						// next_node moves past the AddRef before it is removed, so the walk never
						// continues from a removed node.
						next_node = next_node.Next;
						SafeRemove(opt_statements, node.Next);
					}
				}
			}
			else if (node.Value is StackPushStatement)
			{
				// Annihilate "Push; PopDispose" instructions
				var push_expr = node.Value as StackPushStatement;
				// Only a pushed Reference can cancel a pending pop.
				var pushed_reference = push_expr.args[0] as Reference;
				// Pushing back a temporary that was just popped and is used nowhere else
				// (markerCount 1 counts only this push) cancels both statements; any other push
				// empties the pending stack.
				if (opt_stack.Count > 0 && pushed_reference != null && ((VariableAssignmentStatement)opt_stack.Peek().Value).varInfo == pushed_reference.varInfo && pushed_reference.varInfo.markerCount <= 1)
				{
					var stack_node = opt_stack.Pop();
					SafeRemove(opt_statements, stack_node);
					SafeRemove(opt_statements, node);
				}
				else
					opt_stack.Clear();
			}
		}

		// Unmark all variables
		foreach (VariableInfo varInfo in _ctx.Values)
			varInfo.markerCount = 0;

		// Re-calculate reference counts (including useless ones!)
		for (LinkedListNode<Statement> node = opt_statements.First; node != null; node = node.Next)
		{
			// Marks every surviving statement as optimized while recounting uses after the
			// removals above.
			node.Value.optimized = true;
			if (node.Value is VariableRefCountStatement)
				continue;
			foreach (var subExpr in node.Value.GetSubExpressions().OfType<Reference>())
				subExpr.varInfo.markerCount++;
		}

		// The next node is taken before the body runs, so removing the current node (first or
		// last included) leaves the walk on the statement that followed it.
		for (LinkedListNode<Statement> node = opt_statements.First, next_node; node != null; node = next_node)
		{
			next_node = node.Next;
			var ass_node = node.Value as VariableAssignmentStatement;

			// Remove useless things like double assignments 
			if (ass_node != null && ass_node.varInfo.markerCount == 0 && ass_node.varInfo.type == CodeGenerator.VariableTypes.Variable && ass_node.varInfo.temporary)
			{
				// An unreferenced temporary's default assignment has no effect and is removed; any
				// other value is kept as a bare statement "{0};" so its side effects, such as a
				// pop, still happen.
				if (ass_node.value is DefaultValueExpression)
				{
					SafeRemove(opt_statements, node);
				}
				else
				{
					var stack_pop_expr = ass_node.value as StackPopExpression;
					if (stack_pop_expr != null) {
						// Ref-countable popped values are disposed rather than simply dropped,
						// going by IsRefCountable for the interpreter layer.
						if (stack_pop_expr.typeInfo.IsRefCountable(ImplementationLayer.Interpreter)) stack_pop_expr.value = "es.Pop().Dispose()";
						else stack_pop_expr.value = "es.Pop()";
					}
					node.Value = new ExpressionStatement(ass_node.localAddress, "{0};", ass_node.value);
				}
			}
			else
			{
				var ref_node = node.Value as VariableRefCountStatement;

				// Remove dead AddRef's
				if (ref_node != null && ref_node.varInfo.markerCount == 0 && ref_node.varInfo.type == CodeGenerator.VariableTypes.Variable && ref_node.varInfo.temporary)
				{
					// AddRef/Release on a temporary with no remaining uses has nothing to act on
					// and is removed.
					opt_statements.Remove(node);
				}
			}
		}

		// Remove redundant temporary variable definition
		var rtv_query = ctx.Keys.ToArray().Select(varName => new { varName, varInfo = (VariableInfo)ctx[varName] });

		// Find definitions of dead temporary variables
		var dead_defs = rtv_query.Where(a => a.varInfo.markerCount == 0 && a.varInfo.type == CodeGenerator.VariableTypes.Variable && a.varInfo.temporary).Select(a => a.varName);

		// Remove them from context
		foreach (var varName in dead_defs)
			ctx.Remove(varName);

		// Statements are written back only after all passes have run.
		ctx.statements.Clear();
		ctx.statements.AddRange(opt_statements);
	}

	private void SafeRemove(LinkedList<Statement> statements, LinkedListNode<Statement> stat)
	{
		// LinkedList.Remove throws InvalidOperationException if the node does not belong to this
		// list.
		statements.Remove(stat);
	}

	public void GenerateAssembly(string outputFileName, string startupModule)
	{
		if (program.module_name.Equals("system", StringComparison.OrdinalIgnoreCase))
			throw new InvalidOperationException("Cannot compile the System module to EXE (.NET does not really like having a second assembly with the name System)!");

		var providerOptions = new Dictionary<string, string> {
		    {"CompilerVersion", "v4.0"}
		};

		// CompilerVersion v4.0 selects the C# compiler used for the build.
		var provider = new CSharpCodeProvider(providerOptions);
		var parms = new CompilerParameters();

		parms.GenerateExecutable = true;
		parms.GenerateInMemory = false;
		// The assembly is named after its file (vlib.qlib: vlib), so that a program built against
		// it finds it again (the generated Main looks for <name>.qlib).
		parms.OutputAssembly = outputFileName;
		parms.IncludeDebugInformation = false;

		parms.CompilerOptions = "/optimize";
		parms.TreatWarningsAsErrors = false;
		// /main picks the entry class named by an underscore followed by
		// DecorateProgramName(startupModule).
		parms.CompilerOptions = string.Format("/O /main:_{0}", DecorateProgramName(startupModule));

		// The generated code is compiled against the assembly that holds RuntimeSystem, found by
		// its location.
		parms.ReferencedAssemblies.Add(typeof(RuntimeSystem).Assembly.Location);
		parms.ReferencedAssemblies.Add("System.dll");
		parms.ReferencedAssemblies.Add("System.Core.dll");
		RuntimeSystem.AddGtkDependencies(parms.ReferencedAssemblies);

		Console.Write("Compressing binary data");
		// Collects the paths of the kernel files to embed as resources.
		var kernelModules = new List<string>();
		codeGen.Modules.ForEach(m =>
		{
			// Only modules with kernel functions contribute kernel files; a dot is printed for
			// each as progress.
			if (m.program != null && m.program.kernelFunctions.Count > 0)
			{
				var module_path = m.program.module_path;
				string[] kernelFileNames = new[] { m.program.GetFileName(CompiledProgram.FileTypes.CudaPTXFile, typeEnvironment.ScalarType), m.program.GetFileName(CompiledProgram.FileTypes.DynamicLinkLibrary, typeEnvironment.ScalarType), m.program.GetFileName(CompiledProgram.FileTypes.DynamicLinkLibrary, typeEnvironment.ScalarType), m.program.GetFileName(CompiledProgram.FileTypes.DynamicLinkLibrary, typeEnvironment.ScalarType) };
				// Each resource is named by the mangled module name plus the file's full
				// extension, taken from the first dot.
				string[] ext = kernelFileNames.Map(GetLongExtension);
				var moduleName = ((ModuleInfo)m).mangledModuleName;
				PlatformTargets platform = codeGen.CompilerSettings.PlatformTarget; 
				// The Default target embeds the PTX file and the first library; otherwise the
				// platform flags choose which files go in.
				if (platform == PlatformTargets.Default || platform.HasFlag(PlatformTargets.GPU))
					AddKernelModule(kernelModules, kernelFileNames[0], moduleName + ext[0]);
				if (platform == PlatformTargets.Default || platform.HasFlag(PlatformTargets.CPU))
					AddKernelModule(kernelModules, kernelFileNames[1], moduleName + ext[1]);
				if (platform.HasFlag(PlatformTargets.CPU))
					AddKernelModule(kernelModules, kernelFileNames[2], moduleName + ext[2]);
				if ((platform & (PlatformTargets.CPU | PlatformTargets.CPU | PlatformTargets.CPU)) > 0)
					AddKernelModule(kernelModules, kernelFileNames[3], moduleName + ext[3]);
				// The OpenCL source, which an OpenCL device compiles when it loads the module.
				if (platform == PlatformTargets.Default || (platform & PlatformTargets.OpenCL) > 0)
					AddKernelModule(kernelModules, m.program.GetFileName(CompiledProgram.FileTypes.OpenCLSourceFile, typeEnvironment.ScalarType), moduleName + ".cl");
				Console.Write(".");
			}
			// Modules that are assemblies are referenced rather than compiled from source.
			if (m.isAssembly)
				parms.ReferencedAssemblies.Add(m.fullFileName);
		});
		Console.WriteLine();
		if (kernelModules.Count > 0)
			foreach (var mod in kernelModules)
				parms.EmbeddedResources.Add(mod);

		var fileNames = new List<string>();
		List<string> warnings = new List<string>();
		Console.WriteLine("Generating binary...");
		codeGen.Modules.ForEach(m =>
		{
			// Each module that is not an assembly is compiled from its C# translation file.
			if (!m.isAssembly && m.program != null)
				fileNames.Add(m.program.GetFileName(CompiledProgram.FileTypes.CSharpTranslation));
		});
		var results = provider.CompileAssemblyFromFile(parms, fileNames.ToArray());

		if (results.Errors.HasErrors)
		{
			foreach (CompilerError err in results.Errors)
				if (!err.IsWarning) {
					Console.ForegroundColor = err.IsWarning ? ConsoleColor.DarkYellow : ConsoleColor.Red;
					Console.WriteLine("{0} LINE {1}: {2}", Path.GetFileName(err.FileName), err.Line, err.ErrorText);
					Console.ForegroundColor = ConsoleColor.Gray;
				}
			throw new GenericCompilerException("Assembly generation failed with compilation errors.");
		}

		// The output is copied over outputFileName when the compiler wrote it somewhere else.
		if (results.PathToAssembly != outputFileName)
			File.Copy(results.PathToAssembly, outputFileName, true);
		Console.WriteLine("Success! Output file: {0}, size {1} bytes", outputFileName, new FileInfo(outputFileName).Length);
		// RunGeneratedProgram returns without doing anything until this is set.
		assembly = results.CompiledAssembly;
	}

	/// <summary>
	/// Uses only the file name, so dots in directories are ignored: "dir/vlib.x64.dll" gives
	/// ".x64.dll", "README" gives an empty string.
	/// </summary>
	private static string GetLongExtension(string f)
	{
		f = Path.GetFileName(f);
		var index = f.IndexOf('.');
		if (index < 0)
			return string.Empty;
		else
			return f.Substring(index);
	}

	/// <summary>
	/// A missing file is skipped silently, and a file whose name already ends in z is embedded as
	/// it is.
	/// </summary>
	private static void AddKernelModule(List<string> kernelModules, string fileName, string fileName_wo_hash)
	{
		if (!File.Exists(fileName))
			return;

		if (fileName.EndsWith("z"))
		{
			kernelModules.Add(fileName);
			return;
		}

		var ext = Path.GetExtension(fileName_wo_hash);
		// Encode the compiled module file (.dll, .so, etc.)
		var tmp_path = RuntimeSystem.GetIntermediateDir();
		// The last character of the extension becomes z: "mod.dll" gives "mod.dlz" in the
		// intermediate directory, or in the temp directory if none is set; the name needs an
		// extension.
		var fileOut = Path.Combine(!string.IsNullOrEmpty(tmp_path) ? tmp_path : Path.GetTempPath(), Path.GetFileNameWithoutExtension(fileName_wo_hash) + ext.Substring(0, ext.Length - 1) + "z");
		// The CPU variants name one library, which is embedded once.
		if (kernelModules.Contains(fileOut))
			return;
		using (var input = new FileStream(fileName, FileMode.Open, FileAccess.Read))
		{
			var encoder = new Quasar.Utils.Compress.LZMA.Encoder();
			using (var output = new FileStream(fileOut, FileMode.Create, FileAccess.Write))
			{
				encoder.SetDefaultCoderProperties();
				// The output holds the LZMA coder properties, then the original length as 8 bytes
				// from BitConverter in machine byte order, then the compressed data.
				encoder.WriteCoderProperties(output);
				output.Write(BitConverter.GetBytes(input.Length), 0, 8);
				// Sizes of -1 encode to the end of the input, with no progress callback.
				encoder.Code(input, output, -1L, -1L, null);
				input.Close();
				output.Close();
			}
		}
		kernelModules.Add(fileOut);
	}

	public void RunGeneratedProgram(IComputationEngine computationEngine, RunFlags flags)
	{
		if (assembly == null) return;
		// The program class is found by the decorated name of the main module.
		var programType = assembly.GetType(DecorateProgramName(program.module_name));

		try
		{
			// as in the executable's Main: the interpreter imports the runtime, whose overloaded
			// and variadic functions (imshow, plot) the program calls through the engine
			new Quasar.Interpreter.DirectInterpreter(new CompiledProgram(), computationEngine, true, false);
			// In silent mode the GUI functions on the engine are replaced before any program code
			// runs.
			if (flags.HasFlag(RunFlags.SilentMode))
				Program.SilentModeOverrideGUIFunctions(computationEngine);
			// run receives the engine and its evaluation stack and executes the module's top-level
			// code before main.
			programType.InvokeMember("run", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, new object[] { computationEngine, computationEngine.EvaluationStack });

			var mainFunc = programType.GetMember("main", MemberTypes.Method, BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod);
			// main is optional and is called only when exactly one method of that name exists.
			if (mainFunc.Length == 1)
			{
				var methodInfo = (MethodInfo)mainFunc[0];
				var fattr = methodInfo.GetCustomAttribute<FunctionAttribute>();
				var isVariadic = fattr != null && fattr.isVariadic;
				var args_c = methodInfo.GetParameters().Length;
				var num_optional = methodInfo.GetParameters().Sum(m => m.GetCustomAttribute<OptionalAttribute>() == null ? 0 : 1);
				// The first program argument is skipped.
				var programArgs = RuntimeSystem.GetProgramArguments(RuntimeSystem.program_arguments.Skip(1).ToArray(), false);
				// Missing optional parameters are filled with QValue.Empty: for 3 parameters, 1 of
				// them optional, 2 arguments become 3, while 1 argument is too few and throws
				// below.
				while (!isVariadic && programArgs.Length >= args_c - num_optional && programArgs.Length < args_c)
					programArgs = programArgs.Append(QValue.Empty);
				if (!isVariadic && programArgs.Length < args_c)
					throw new GenericCompilerException(string.Format("Function `main`: wrong number of arguments (expected: {0}, got {1})", args_c, programArgs.Length));
				
				// The adapter turns the QValue arguments into a call of main, variadic or not.
				var invokeFunc = GenericTypes.BuildAdapter(methodInfo, null, isVariadic);
				invokeFunc(programArgs);
				// Each argument is released after main returns.
				foreach (var arg in programArgs)
					CoreLibrary.Release(arg);
			}

			// cleanup runs after main, but is not reached when run or main throws.
			programType.InvokeMember("cleanup", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, new object[] {  });
		}
		catch (TargetInvocationException ex)
		{
			// Reflection wraps exceptions thrown by the called method; the innermost one is
			// rethrown in their place.
			Exception realEx = ex;
			while (realEx.InnerException != null)
				realEx = realEx.InnerException;
			throw realEx;
		}
	}

	/// <summary>
	/// The handlers of the PushExpression event.
	/// </summary>
	private PushExpressionDelegate pushExpressionHandlers;

	public event PushExpressionDelegate PushExpression
	{
		add
		{
			var init = pushExpressionHandlers;
			PushExpressionDelegate oldValue;
			// This is a lock-free add: it retries until pushExpressionHandlers has not changed between the read and
			// the swap, so concurrent subscribers are not lost.
			do
			{
				oldValue = init;
				init = Interlocked.CompareExchange(ref pushExpressionHandlers, (PushExpressionDelegate)Delegate.Combine(oldValue, value), init);
			} while (init != oldValue);
		}
		remove
		{
			// Same retry loop as add, with Delegate.Remove; removing a handler that is not
			// subscribed leaves the list unchanged.
			var init = pushExpressionHandlers;
			PushExpressionDelegate oldValue;
			do
			{
				oldValue = init;
				init = Interlocked.CompareExchange(ref pushExpressionHandlers, (PushExpressionDelegate)Delegate.Remove(oldValue, value), init);
			} while (init != oldValue);
		}
	}

}
}
