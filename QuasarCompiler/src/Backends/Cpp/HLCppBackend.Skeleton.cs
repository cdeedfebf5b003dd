/*
 * Emits the C++ skeleton of a generated module: forward declarations of structs and enum classes,
 * struct bodies with constructors, reflection macros, global variable declarations, exports and
 * cleanup, function bodies, and a call to a user main function. The same partial class also
 * implements backend interface members that define variables, contexts, modules and code blocks,
 * finish generation, and run the built binary. Every global-variable helper applies the same
 * filter: the caller's predicate plus membership in program.module_name. That way the extern,
 * definition, export and cleanup lists stay in step. BeginCodeBlock and SetCodeBlockIp both reset
 * the shared lazyExpressions counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;

using Quasar.Utils;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.Backends.Cpp
{
	using VariableTypes = CodeGenerator.VariableTypes;

	internal partial class HLCppBackend : ICodeGeneratorBackend 
	{	
		#region Private Methods
		
		/// <summary>
		/// Emits a struct forward declaration for each typed user type and an enum class
		/// declaration, with enumPostFix appended, for each user enum. It then writes one
		/// reflection declaration per typed type. The forward declarations come before any struct
		/// body, so later bodies can name each other before those types are complete.
		/// </summary>
		void SkeletonWriteGlobalTypeForwardDecls (IndentedWriter writer)
		{
			writer.WriteLine ("// Forward class definitions");
			foreach(var typeInfo in userTypeDefinitions.Values.Where(t => !t.IsUntyped)) {
				StringBuilder sb = new StringBuilder ();
				string decorated_typename = DecorateClassName (typeInfo.name, typeInfo.module_name);
				sb.AppendFormat ("struct {0};", decorated_typename);
				writer.WriteLine (sb.ToString());
			}
			foreach (var enumInfo in userEnumDefinitions) {
				StringBuilder sb = new StringBuilder();
				sb.AppendFormat ("enum class {0}{1};", DecorateClassName (enumInfo.name, enumInfo.module_name), enumPostFix);
				writer.WriteLine (sb.ToString ());
			}
			
			writer.WriteLine (); 
			writer.WriteLine ("// The following definitions enable reflection for this type.");
			
			// Uses the same IsUntyped filter as the first loop, so each forward-declared struct
			// gets exactly one DECLARE_STRUCT_TYPE_NS line inside
			// quasar_impl::<decorated_module_name>.
			foreach (var typeInfo in userTypeDefinitions.Values.Where(t => !t.IsUntyped)) {
				string decorated_typename = DecorateClassName (typeInfo.name, typeInfo.module_name);
				writer.WriteLine("DECLARE_STRUCT_TYPE_NS(quasar_impl::{0}, {1});",
				                 decorated_module_name, decorated_typename);

			}
		}

		
		/// <summary>
		/// Writes one extern declaration per selected global, using the variable's alias as the C++
		/// name. Globals whose module_name differs from this program's module are skipped, so only
		/// this module's globals are declared.
		/// </summary>
		void SkeletonWriteGlobalVarForwardDecl(IndentedWriter writer, Context localContext, Predicate<VariableInfo> globalVarDecl)
		{
			foreach(VariableInfo varInfo in from varInfo in localContext.Values.Cast<VariableInfo>() where globalVarDecl(varInfo) where varInfo.module_name.Equals(program.module_name) select varInfo){
					StringBuilder sb = new StringBuilder ();
					sb.AppendFormat("extern {0} {1};", GetCppTypeName(varInfo.typeInfo, false, false), varInfo.alias);
					writer.WriteLine(sb.ToString());
			}
		}

		/// <summary>
		/// Writes full struct bodies for typed user types that cppKernelFunctionGen has not already
		/// defined, followed by enum class bodies. Each struct gets one member per GetFields(false)
		/// entry and an empty default constructor. A struct with at least one field also gets an
		/// all-fields constructor and a copy constructor.
		/// </summary>
		void SkeletonWriteGlobalTypeDecls(IndentedWriter writer)
		{
			StringBuilder sb;

			writer.WriteLine ("// Class declarations");
			foreach (var typeInfo in userTypeDefinitions.Values.Where(t => !t.IsUntyped).Where(t => !cppKernelFunctionGen.IsUserTypeDefined(t.name))) {
				string decorated_typename = DecorateClassName (typeInfo.name, typeInfo.module_name);
				sb = new StringBuilder ();
				sb.AppendFormat ("struct {0}", decorated_typename);
				if (typeInfo.BaseClass != null)
					sb.AppendFormat (" : public {0}", DecorateClassName (typeInfo.BaseClass.name, typeInfo.BaseClass.module_name));
				sb.AppendLine (); 
				sb.AppendLine ("{");
				var fields = typeInfo.GetFields (false).ToArray ();
				foreach (TypedFieldInfo fieldInfo in fields) {
					sb.Append ("\t");
					// A type-mapping failure is rethrown with the field name in backticks, so the
					// message points at the field whose type could not be converted.
					try {
						string fieldTypeDecorated = GetCppTypeName (fieldInfo.type, true, true);
						// When an untyped-object field's C++ type name also appears as a key in
						// the type's fields, the elaborated "struct" prefix is added. That lets
						// C++ resolve the name as a type rather than as the member of the same
						// name.
						if (typeInfo.fields.ContainsKey(fieldTypeDecorated) && fieldInfo.type.typeSpec == QValue.Types.QVT_UNTYPEDOBJECT) {
							sb.Append("struct ");
						}
						sb.Append (fieldTypeDecorated);
					} catch (KernelFunctionGeneratorException kfgExp) {
						throw new KernelFunctionGeneratorException ("`{0}`: {1}", fieldInfo.name, kfgExp.Message);
					}
					sb.Append (" ");
					sb.Append (DecorateMemberName (fieldInfo.name));
					sb.Append (";");
					sb.AppendLine ();
				}
				// The braces are doubled because AppendFormat treats single braces as format
				// placeholders; the output is "INLINE T(){}".
				sb.AppendFormat ("\tINLINE {0}(){{}}", decorated_typename);
				sb.AppendLine ();
				// For fields a and b of types A and B, this builds "INLINE T(A a, B
				// b):Base(),a(a), b(b) {}" with decorated names. Inside a member initializer, a(a)
				// sets the member from the parameter of the same name.
				if (fields.Length > 0) {
					// Constructor for all fields
					sb.AppendFormat ("\tINLINE {0}(", decorated_typename);
					foreach (TypedFieldInfo fieldInfo in fields) {
						// The separator is skipped only for the element that is the same object as
						// fields[0], so the list has no leading comma.
						if (fieldInfo != fields[0])
							sb.Append (", ");
						string fieldTypeDecorated = GetCppTypeName(fieldInfo.type, true, true);
						// Repeats the "struct" prefix rule from the member declarations, so each
						// parameter type is spelled exactly like its member type.
						if (typeInfo.fields.ContainsKey(fieldTypeDecorated) && fieldInfo.type.typeSpec == QValue.Types.QVT_UNTYPEDOBJECT) {
							sb.Append("struct ");
						}
						sb.Append(fieldTypeDecorated);
						sb.Append (" ");
						sb.Append (DecorateMemberName (fieldInfo.name));
					}
					sb.Append ("):");
					// The base class is default-constructed first. Its trailing comma is followed
					// directly by the first member initializer.
					if (typeInfo.BaseClass != null)
						sb.AppendFormat ("{0}(),", DecorateClassName (typeInfo.BaseClass.name, typeInfo.BaseClass.module_name));
					foreach (TypedFieldInfo fieldInfo in fields) {
						if (fieldInfo != fields[0])
							sb.Append (", ");
						sb.AppendFormat ("{0}({0})", DecorateMemberName (fieldInfo.name));
					}
					sb.AppendLine (" {}");
				}

				// Copy constructor & Destructor
				if (fields.Length > 0) {
					bool needsDestructor = false;
					sb.AppendFormat ("\tINLINE {0}(const {0} & orig)", decorated_typename);
					if (typeInfo.BaseClass != null)
						sb.AppendFormat (":{0}(orig)", DecorateClassName (typeInfo.BaseClass.name, typeInfo.BaseClass.module_name));
					sb.Append ("{");
					foreach (TypedFieldInfo fieldInfo in fields) {
						sb.AppendLine();
						string fieldName = DecorateMemberName (fieldInfo.name);
						sb.AppendFormat ("\t\t{0} = orig.{0};", fieldName);
					}
					sb.AppendLine();
					sb.AppendLine ("\t}");

					if (needsDestructor) {
						sb.AppendFormat ("\t~{0}() {{", decorated_typename);
						sb.AppendLine ();

						sb.AppendLine ("\t}");
					}
				}
				sb.AppendLine ("};");
				writer.WriteLine (sb.ToString ());
			}
			// Each enum key is written as "Name = value," using DecorateIdentifier and GetValue.
			// C++ accepts the trailing comma after the last enumerator.
			foreach (var enumInfo in userEnumDefinitions)
			{
				sb = new StringBuilder();
				sb.AppendFormat ("enum class {0}{1}", DecorateClassName (enumInfo.name, enumInfo.module_name), enumPostFix);
				sb.AppendLine ();
				sb.AppendLine ("{");
				foreach (string key in enumInfo.Keys)
					sb.AppendFormat ("{0} = {1},\n", DecorateIdentifier (key), enumInfo.GetValue (key)); 
				sb.AppendLine ("};");
				writer.WriteLine (sb.ToString ());
			}
		}
		/// <summary>
		/// Writes one IMPLEMENT_TYPE_NS line per typed user type. The _T string carries the
		/// undecorated source name, while the macro's type arguments use decorated names. The
		/// trailing blank line is written only if at least one type was emitted.
		/// </summary>
		void SkeletonWriteGlobalTypeImpls(IndentedWriter writer)
		{
			bool typesExported = false;
			writer.WriteLine("// The following macros enable reflection for this type");
			foreach (var typeInfo in userTypeDefinitions.Values.Where(t => !t.IsUntyped)) {
				string decorated_typename = DecorateClassName (typeInfo.name, typeInfo.module_name);
				writer.WriteLine ("IMPLEMENT_TYPE_NS(quasar_impl::{0}, TYPE_TYPEDOBJECT, {1}, _T(\"{2}\"));",
				                  decorated_module_name, decorated_typename, typeInfo.name);
				typesExported = true;
			}
			if (typesExported)
				writer.WriteLine ();
		}
		
		/// <summary>
		/// Defines each selected global by building a VariableAssignmentStatement at ip 0 with the
		/// variable's default value and rendering it through Build. The filter matches
		/// SkeletonWriteGlobalVarForwardDecl, so every extern written there has a definition here.
		/// </summary>
		void SkeletonWriteGlobalVarDecl(IndentedWriter writer, Context localContext, Predicate<VariableInfo> globalVarDecl)
		{
			writer.WriteLine("// Global variable declarations");
			foreach(VariableAssignmentStatement varAssignmentStat in from varInfo in localContext.Values.Cast<VariableInfo>() where globalVarDecl(varInfo) where varInfo.module_name.Equals(program.module_name) select new VariableAssignmentStatement(0, this, varInfo, DefaultValue(varInfo), true)){
					StringBuilder sb = new StringBuilder ();
					varAssignmentStat.Build(sb);
					writer.WriteLine(sb.ToString());
			}
		}

		/// <summary>
		/// Each selected global is published on the generated code's host object. The source name
		/// is the key and the C++ alias is the value.
		/// </summary>
		void SkeletonWriteGlobalVarExports(IndentedWriter writer, Context localContext, Predicate<VariableInfo> globalVarDecl)
		{
			writer.WriteLine("// Global variable exports");
			foreach(VariableInfo varInfo in from varInfo in localContext.Values.Cast<VariableInfo>() where globalVarDecl(varInfo) where varInfo.module_name.Equals(program.module_name) select varInfo){
				writer.WriteLine("QValue::WriteHostVariable(host, _T(\"{0}\"), {1});", varInfo.name, varInfo.alias);
					
			}
		}
		
		/// <summary>
		/// Resets each selected global to the default value of its type with "alias = default;".
		/// All statements are collected first and written in a single call, so with no globals just
		/// an empty line is written.
		/// </summary>
		void SkeletonWriteGlobalVarCleanup(IndentedWriter writer, Context localContext, Predicate<VariableInfo> globalVarDecl)
		{
			var body = new StringBuilder();
			foreach(var varInfo in from varInfo in localContext.Values.Cast<VariableInfo>() where globalVarDecl(varInfo) where varInfo.module_name.Equals(program.module_name) select varInfo) {
				// Assign the variable to its default value... somewhat costly if the original value is not default, but we'll optimize that later...
				var expressionStatement = new ExpressionStatement(0,QTypeInfo.Unspecified, "{0} = {1};", ExprFromVariable(varInfo), DefaultValue(varInfo.typeInfo, true));
				expressionStatement.Build(body);
				body.AppendLine();
			}
			writer.WriteLine(body.ToString());
		}

		void SkeletonWriteUsingsCleanup(IndentedWriter indentedWriter, string hostVarName)
		{
			// Cleanup runs in reverse import order, for source-code modules and native libraries
			// only. For example, imports A then B produce quasar_impl::B::B_cleanup(host) before
			// quasar_impl::A::A_cleanup(host).
			foreach (var import in GetNonAssemblyImports ().Reverse()) {
				if (import.moduleType == ModuleTypes.SourceCodeModule || import.moduleType == ModuleTypes.NativeLibrary)
					indentedWriter.WriteLine (string.Format ("quasar_impl::{0}::{0}_cleanup({1});", DecorateModuleName (import.moduleName), hostVarName));
			}
		}

		/// <summary>
		/// Writes function bodies for this module's functions, kernel functions, device functions
		/// and function-typed output arguments. A null context ends the recursion. Each function's
		/// own context is handled first, so functions defined inside another function are written
		/// before the enclosing one.
		/// </summary>
		void SkeletonWriteGlobalFuncDecl(IndentedWriter writer, HLCppBackend.Context localContext)
		{
			if (localContext == null)
				return;
			foreach (var vi in from varName in localContext.Keys
			                   where localContext[varName].type == VariableTypes.Function || localContext[varName].type == VariableTypes.KernelFunction || localContext[varName].type == VariableTypes.DeviceFunction ||
									(localContext[varName].type == VariableTypes.OutputArgument && localContext[varName].typeInfo.typeSpec == QValue.Types.QVT_FUNCTION) 
			                   select (VariableInfo)localContext[varName] into vi
			                   where vi.module_name == program.module_name
			                   select vi) 
			{
				// Write the functions declared in other functions first
				
				SkeletonWriteGlobalFuncDecl(writer, (HLCppBackend.Context)vi.context);					

				if (vi.statements != null) 
				{
					if (!string.IsNullOrEmpty(vi.userComment)) {
						if (!vi.userComment.StartsWith("Function:"))
							writer.WriteLine("/*{0}*/", vi.userComment);
						else
						{
							writer.WriteLine("/*");
							writer.WriteLine("{0}*/", vi.userComment);
						}
					}
					
					// For an ordinary function, the first two statements are written before the
					// declarations of its local variables, and the remaining statements after
					// them. This needs at least two statements. Locals are those not marked as
					// input arguments but marked declared, initialised to their default values and
					// grouped through GroupVariableAssignments.
					if (vi.type == VariableTypes.Function) {
						writer.WriteLine (vi.statements [0].ToString ());
						writer.WriteLine (vi.statements [1].ToString ());
						foreach (var stat in GroupVariableAssignments (from varInfo in vi.context.Values.Cast<VariableInfo> ()
							where varInfo.type != VariableTypes.InputArgument && varInfo.declared 
						            select new VariableAssignmentStatement (vi.context.ip, this, varInfo, DefaultValue (varInfo, true), true))) {
							writer.WriteLine (stat.ToString ());
						}
						WriteStatements (writer, vi.statements.GetRange (2, vi.statements.Count - 2), false);
					}
					else if (vi.type == VariableTypes.KernelFunction || vi.type == VariableTypes.DeviceFunction)
						WriteStatements(writer, vi.statements, false);
				}
			}
		}

		/// <summary>
		/// A Stack enumerates from the top down, so Reverse writes the outermost context's
		/// statements first. Each list is cleared after writing, so a second call does not emit the
		/// same statements again.
		/// </summary>
		void SkeletonWriteBodyStatements(IndentedWriter writer, Stack<CodeGenerator.Context> contexts)
		{
			foreach(Context _ctx in contexts.Reverse().OfType<HLCppBackend.Context>()) {
				if(_ctx.statements.Count > 0) {
					WriteStatements(writer, _ctx.statements, true);
					_ctx.statements.Clear();
				}
			}
		}
		
		/// <summary>
		/// Emits a call to the user's main function when MAIN_MODULE is a function of this module,
		/// and sets hasMain. With no inputs it writes a direct call. Otherwise one QValue per
		/// argument is filled through std::tie from CommandLine::GetArguments.
		/// </summary>
		void SkeletonWriteMainCall(IndentedWriter writer,HLCppBackend.Context localContext)
		{
			if (localContext.ContainsKey (MAIN_MODULE) && localContext [MAIN_MODULE].module_name == program.module_name
			    && localContext [MAIN_MODULE].type == VariableTypes.Function) {
				// Call the user-provided main function
				VariableInfo mainVarInfo = (VariableInfo)localContext [MAIN_MODULE];
				writer.WriteLine ("// Call the user-provided main function");
				if (mainVarInfo.fd.inArgs.Length == 0)
					writer.WriteLine ("{0}();", mainVarInfo.alias);
				else {
					// Counts the arguments without defaults. For example, three inputs with one
					// default give 2 required. With variadic arguments the count passed is one
					// less, so 1 here, and the flag argument is "true".
					int numRequiredArguments = mainVarInfo.fd.inArgs.Length - mainVarInfo.fd.inArgs.Count (arg => arg.defaultValue != null);
					bool hasVarArgs = mainVarInfo.fd.flags.HasFlag (FunctionFlags.VariadicArguments);
					string[] argNames = mainVarInfo.fd.inArgs.Select (arg => DecorateVariableName (arg.name)).ToArray ();
					writer.WriteLine ("QValue {0};", string.Join (", ", argNames));
					writer.WriteLine ("std::tie({0}) = CommandLine::GetArguments<{1}>({2}, {3});",
					                  string.Join (", ", argNames),
					                  string.Join (", ", Enumerable.Repeat ("QValue", argNames.Length)),
					                  hasVarArgs ? numRequiredArguments - 1 : numRequiredArguments,
					                  hasVarArgs ? "true" : "false");
					writer.WriteLine ("{0}({1});", mainVarInfo.alias, string.Join (", ", argNames));
				}
				hasMain = true;
			}
		}
		#endregion

		#region ICodeGeneratorBackend Members

		/// <summary>
		/// Fills in this module's ModuleInfo and closes the writer, so the generated source is
		/// complete before any compiler runs. An executable build compiles with every transitively
		/// imported non-assembly module file. Otherwise an existing PTX file is copied next to the
		/// output source with a .ptx extension, replacing any file already there.
		/// </summary>
		public CodeGenerator.ModuleInfo EndCodeGeneration()
		{
			// Write the module
			var module = (ModuleInfo)codeGen.Modules.Find(m => m.moduleName == program.module_name);
			module.program = this.program;
			module.imports = this.imports;
			module.fileName = outputSourceCodeFileName;
			
			if (writer != null) {
				writer.Close ();
				writer = null;
			}

			if (generateExecutable)
			{
				// Find all necessary module source files for the linking process
				HashSet<string> linkModules = new HashSet<string> ();
				// The delegate is declared as null before it is assigned, so the lambda can call
				// itself. The HashSet check stops revisits, which also ends the recursion when
				// imports form a cycle.
				Action<List<ModuleInfo>> addLinkModules = null;
				addLinkModules = (modules) =>
				{
					foreach (var m in modules)
					{
						if (!m.isAssembly && !linkModules.Contains (m.fileName))
						{
							linkModules.Add (m.fileName);
							addLinkModules (m.imports);
						}
					}
				};
				addLinkModules (this.imports);
				this.CallCppCompiler (null, this.outputSourceCodeFileName, linkModules.ToArray ());
			}
			else
			{
				if (File.Exists (program.GetFileName(CompiledProgram.FileTypes.CudaPTXFile)))
					File.Copy (program.GetFileName(CompiledProgram.FileTypes.CudaPTXFile), Path.ChangeExtension (outputSourceCodeFileName, ".ptx"), true);
			}

			return module;

		}

		/// <summary>
		/// Input arguments are statically typed only when their QTypeInfo is static. Every other
		/// variable kind is always marked statically typed.
		/// </summary>
		public CodeGenerator.VariableInfo DefineVariable(CodeGenerator.VariableTypes type, string name, string declaringModule, QTypeInfo typeInfo, CodeGenerator.VariableFlags flags = CodeGenerator.VariableFlags.None)
		{
			VariableInfo varInfo = new VariableInfo (codeGen, this, type, name, declaringModule, typeInfo, flags);

			if(type == VariableTypes.InputArgument) {
				if(typeInfo.IsStatic)
					varInfo.isStaticallyTyped = true;
			} else {
				varInfo.isStaticallyTyped = true;
			}

			return varInfo;
		}

		public CodeGenerator.VariableInfo DefineVariable(CodeGenerator.VariableTypes type, string name, QTypeInfo typeInfo)
		{
			return DefineVariable(type, name, program.module_name, typeInfo, CodeGenerator.VariableFlags.None);
		}

		/// <summary>
		/// Parses the type name and wraps the parsed type as the constant value of a QVT_TYPEINFO
		/// variable marked builtinType, declared in the current module.
		/// </summary>
		public CodeGenerator.VariableInfo DefineBuiltinType (string typeName)
		{
			var type = QTypeInfo.Parse (typeName);
			VariableInfo varInfo = new VariableInfo (codeGen, this, VariableTypes.TypeName, typeName, program.module_name,
			                                         new QTypeInfo (QValue.Types.QVT_TYPEINFO) {constantValue = Compiler.ValueFromTypeInfo (type)}, CodeGenerator.VariableFlags.None);
			varInfo.builtinType = true;
			return varInfo;
		}

		public CodeGenerator.VariableInfo DuplicateVariable(CodeGenerator codeGen, CodeGenerator.VariableInfo variable)
		{
			return new VariableInfo(codeGen, this, (VariableInfo) variable);
		}

		public CodeGenerator.Context CreateContext(CodeGenerator.ContextTypes contextType, CodeGenerator.FindVarDelegate findVar, string contextName)
		{
			return new Context(contextType, findVar, contextName);
		}

		public CodeGenerator.ModuleInfo CreateModule(ModuleImportInfo moduleImportInfo)
		{
			var moduleInfo = new ModuleInfo();
			moduleInfo.moduleName = moduleImportInfo.moduleName;
			moduleInfo.fullFileName = moduleInfo.fileName = moduleImportInfo.moduleFileName;
			moduleInfo.moduleType = moduleImportInfo.type;

			return moduleInfo;
		}

		/// <summary>
		/// The new backend keeps this instance's heliosTarget. It has profiling off and null for
		/// the other optional arguments.
		/// </summary>
		public ICodeGeneratorBackend CreateNew(Compiler compiler)
		{
			return new HLCppBackend (compiler, false, heliosTarget, null, ProfilingModes.None, null);
		}

		/// <summary>
		/// Gets or sets the output source code file name. Setting it marks the name as custom.
		/// </summary>
		/// <value>The output source code file name.</value>
		public string OutputSourceCodeFileName 
		{
			get { return outputSourceCodeFileName; }
			// Any assignment, even the value already stored, sets
			// CustomOutputSourceCodeFileNameSet to true.
			set 
			{ 
				outputSourceCodeFileName = value; 
				CustomOutputSourceCodeFileNameSet = true; 
			}
		}

		/// <summary>
		/// Gets a value indicating whether a custom output source code file name was specified
		/// </summary>
		/// <value><c>true</c> if a custom output source code file name set; otherwise, <c>false</c>.</value>
		public bool CustomOutputSourceCodeFileNameSet { get; set; } 

		public CodeGenerator.CodeBlock BeginCodeBlock(CodeGenerator.Context context, int ip)
		{
			// lazyExpressions is reset whenever a block starts or its ip changes, so the count
			// covers only the current block position.
			lazyExpressions = 0;
			return new CodeBlock((Context)context, ip);
		}

		/// <summary>
		/// Pops every remaining stack entry as an expression after the block's statements have been
		/// appended to the context. Leftover expressions with an effect become standalone
		/// statements ending in a semicolon, and effect-free ones are dropped.
		/// </summary>
		public void EndCodeBlock(CodeGenerator.CodeBlock _cb)
		{
			HLCppBackend.CodeBlock cb = (HLCppBackend.CodeBlock)_cb;
			Expression[] args = ReadArgs (cb, cb.stack.Count);
			
			cb.context.statements.AddRange (cb.statements);

			foreach (var expr in args)
				if (expr.HasEffect)
					cb.context.statements.Add (new ExpressionStatement(cb.ip, expr) {addSemicolon = true});
		}

		public void SetCodeBlockIp(CodeGenerator.CodeBlock codeBlock, int ip)
		{
			HLCppBackend.CodeBlock cb = (HLCppBackend.CodeBlock)codeBlock;
			cb.ip = ip;
			lazyExpressions = 0;
		}

		/// <summary>
		/// Starts the built binary with no arguments, using its own directory as the working
		/// directory. QUASAR_PATH points to the runtime base directory, and the output is passed on
		/// to Console.Out with no window opened.
		/// </summary>
		public void RunGeneratedProgram(Computations.IComputationEngine computationEngine, RunFlags flags)
		{
			string filePath = Path.GetFullPath(outputBinaryFileName);
			ProcessStartInfo psInfo = new ProcessStartInfo ();
			psInfo.FileName = filePath;
			psInfo.WorkingDirectory = Path.GetDirectoryName (filePath);
			psInfo.Arguments = string.Empty;

			// The program starts the runtime of this Quasar.exe (see IQuasarHost::Create).
			psInfo.EnvironmentVariables["QUASAR_PATH"] = RuntimeSystem.BaseDirectory;

			psInfo.RedirectStandardOutput = true;
			psInfo.RedirectStandardInput = true;
			psInfo.UseShellExecute = false;
			psInfo.CreateNoWindow = true;

			// Invoke process explicitly redirecting standard outputs to console
			Utils_II.InvokeProcess (psInfo, Console.Out, true);
		}

		/// <summary>
		/// Only ExpressionStatement entries are optimized; other statement kinds are left
		/// unchanged.
		/// </summary>
		public void Optimize(CodeGenerator.Context _ctx)
		{
			Context ctx = (Context)_ctx;

			foreach(var statement in ctx.statements) {
				if(statement is ExpressionStatement)
					((ExpressionStatement)statement).Optimize();
			}
		}

		public void EmitClosureTypeDefinition (CodeGenerator.CodeBlock cb, TypedObjectInfo typedObjectInfo)
		{
		}
		
		#endregion
		#region ICodeGeneratorBackend2 Members
		
		
		/// <summary>
		/// The asQValue and regenerate arguments are ignored; both this overload and
		/// PushTypeParameter delegate to the three-argument PushTypeName with null.
		/// </summary>
		void ICodeGeneratorBackend.PushTypeName(CodeGenerator.CodeBlock _cb, QTypeInfo typeInfo,
		                                        bool asQValue, bool regenerate)
		{
			this.PushTypeName(_cb, typeInfo, null);
		}
		
		public void PushTypeParameter(CodeGenerator.CodeBlock _cb, TypeParameter p)
		{
			this.PushTypeName(_cb, p, null);
		}
		#endregion
	}
}
