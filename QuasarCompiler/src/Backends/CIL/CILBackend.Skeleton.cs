/*
 * Writes the C# glue source for the module being compiled by filling in a C# template that is
 * embedded as a resource. Each insertion marker in the template is bound to a writer method that
 * emits type declarations, global and temporary variables, function bodies, kernel module load and
 * unload, top-level statements, cleanup, the main call or the dynamic kernel bindings.
 * EmitGlueCode builds two predicates, one for global variables and one for temporary variables of
 * this module. Each predicate is passed to both the declaring writer and the disposing writer, so
 * the same set of variables is declared and cleaned up. The class also implements part of the code
 * generator backend interface: creating modules, contexts and code blocks, where EndCodeBlock
 * moves a block's statements into its context. EmitClosureTypeDefinition adds to
 * userTypeDefinitions, so closure types registered before EmitGlueCode runs are declared by it.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.Backends.CIL
{
    using Quasar.Compiler.Backends.Templates;
    using System.Reflection;
    using System.ComponentModel;

    public partial class CILBackend : ICodeGeneratorBackend
    {
        public void EmitGlueCode()
        {
            // Every callback below writes through this one writer, which wraps the backend's
            // output writer at indent level 0.
            IndentedWriter writer = new IndentedWriter( this.writer, 0 );

            // The name must match the full manifest name of the embedded template exactly, or no
            // stream is found.
            Stream templateStream = this.GetType().Assembly.GetManifestResourceStream("Quasar.src.Compiler.Backends.CIL.CSharpTemplate.cs");
            TemplateEngine te;
            // The reader is disposed as soon as the constructor returns, so the engine must take
            // in the template text there, before Process runs.
            using (var reader = new StreamReader(templateStream))
            {
                te = new TemplateEngine(reader, writer);
            }
            var localContext = (Context)codeGen.LocalContext;
             
            // Selects kernel functions, device functions, functions flagged UseLambdaExpression,
            // and plain variables, but only if they belong to this module and are not temporary.
            // The inner parentheses group the lambda-function test and the Variable test together.
            Predicate<CodeGenerator.VariableInfo> globalVarDecl = (vi) =>
                (vi.type == CodeGenerator.VariableTypes.KernelFunction ||
                 vi.type == CodeGenerator.VariableTypes.DeviceFunction ||
                 (vi.type == CodeGenerator.VariableTypes.Function && vi.flags.HasFlag( CodeGenerator.VariableFlags.UseLambdaExpression ) ||
                 vi.type == CodeGenerator.VariableTypes.Variable)) &&
                 vi.module_name == program.module_name && !vi.temporary;

            // Selects the same kinds of entry as globalVarDecl except lambda-flagged functions,
            // and only temporary ones. Because of the temporary test, no entry can match both
            // predicates.
            Predicate<CodeGenerator.VariableInfo> tempVarDecl = (vi) =>
               (vi.type == CodeGenerator.VariableTypes.KernelFunction ||
                vi.type == CodeGenerator.VariableTypes.DeviceFunction ||
                vi.type == CodeGenerator.VariableTypes.Variable) &&
                vi.module_name == program.module_name && vi.temporary;
            
            // Each callback ignores its parent and content arguments and writes straight to
            // writer. Where its output appears is set by the marker's place in the template, not
            // by the order of these Add calls.
            te.Add("INSERT_MODULEDIR", 0, delegate(string parent, string[] content) { SkeletonWriteModuleDir(writer); });           
            te.Add("INSERT_GLOBALTYPEDECL", 0, delegate(string parent, string[] content) { SkeletonWriteGlobalTypeDecls(writer);});
            te.Add("INSERT_GLOBALVARDECL", 0, delegate(string parent, string[] content) { SkeletonWriteGlobalVarDecl(writer, localContext, globalVarDecl);});
            te.Add("INSERT_PRIVATEVARDECL", 0, delegate(string parent, string[] content) { SkeletonWritePrivateVarDecl(writer);});
            te.Add("INSERT_RESETUSERTYPES", 0, delegate(string parent, string[] content) { SkeletonWriteResetUserTypes(writer); });
            te.Add("INSERT_GLOBALFUNCTIONDECL", 0, delegate(string parent, string[] content) { SkeletonWriteGlobalFuncDecl(writer, localContext); });
            te.Add("INSERT_TEMPVARDECL", 0, delegate(string parent, string[] content) { SkeletonWriteTempDecl(writer, localContext, tempVarDecl); });
            te.Add("INSERT_LOADKERNELMODULE", 0, delegate(string parent, string[] content) { SkeletonWriteKernelModuleLoad(writer); });
            te.Add("INSERT_UNLOADKERNELMODULE", 0, delegate(string parent, string[] content) { SkeletonWriteKernelModuleUnload(writer); });
            // SkeletonWriteBodyStatements empties each context's statement list as it writes it,
            // so this marker yields its statements only once.
            te.Add("INSERT_STATEMENTS", 0, delegate(string parent, string[] content) { SkeletonWriteBodyStatements(writer, codeGen.Contexts); });
            // Disposal reuses the declaration predicates, so cleanup covers exactly the variables
            // declared under INSERT_TEMPVARDECL and INSERT_GLOBALVARDECL.
            te.Add("INSERT_TEMPVARDISPOSAL", 0, delegate(string parent, string[] content) { SkeletonWriteTempVarCleanup(writer, localContext, tempVarDecl); });
            te.Add("INSERT_GLOBALVARDISPOSAL", 0, delegate(string parent, string[] content) { SkeletonWriteGlobalCleanup(writer, localContext, globalVarDecl); });
            te.Add("INSERT_MAINCALL", 0, delegate(string parent, string[] content) { SkeletonWriteMainCall(writer, localContext); });
            te.Add("INSERT_DYNAMICBINDINGS", 0, delegate(string parent, string[] content) { this.SkeletonWriteDynamicBindings(writer); });

            // The configuration value is unboxed as bool, which throws if it holds any other type.
            // It is then written as quoted text, so true becomes "True" including the quotes.
            te.Settings.Add("runtimeSetting.RUNTIME_CONCURRENTKERNEL_ENABLE", "\"" + (bool)Quasar.ConfigurationSystem.Compiler["CIL_BACKEND_CONCURRENTKERNEL_ENABLE"] + "\"");

            // Every runtime configuration entry is copied under a "runtimeSetting." prefix, with
            // its value cast to string and wrapped in double quotes.
            foreach( string key in Quasar.ConfigurationSystem.Runtime )
            {
                te.Settings.Add("runtimeSetting." +  key, "\"" + (string)Quasar.ConfigurationSystem.Runtime[key] + "\"");
            }

            // Starts expansion at the insert_content entry. The decorated program name and the
            // scalar type's name are passed as the template arguments.
            te.Process("insert_content", new string[] { 
                DecorateProgramName( this.program.module_name ),
                this.typeEnvironment.ScalarType.ToString(),
            });
        }

        /// <summary>
        /// For each user type of this module, writes a struct if the type is typed, or a class
        /// deriving from QObject if it is untyped, with RAW_TYPE appended to the name. It then
        /// declares a static TypedObjectInfo field for every user type and a static EnumTypeInfo
        /// field for every user enum, from any module.
        /// </summary>
        private void SkeletonWriteGlobalTypeDecls(IndentedWriter writer)
        {
            foreach (TypedObjectInfo userObjectTypeInfo in this.userTypeDefinitions)
            {
                if (userObjectTypeInfo.module_name == program.module_name)
                {
                    // Typed objects are finalized with QTypedObject as the base before their
                    // fields and field offsets are read below.
                    if( !userObjectTypeInfo.IsUntyped )
                        userObjectTypeInfo.Finalize(typeof(Quasar.Computations.QTypedObject), null, new QTypeInfo[0], typeEnvironment);

                    // Explicit layout is used only for typed objects that are neither vtable
                    // definitions nor interfaces. The other types get default layout and no
                    // FieldOffset attributes.
                    bool useExplicitLayout = !userObjectTypeInfo.IsUntyped && (userObjectTypeInfo.flags & (TypedObjectInfo.TypedObjectFlags.IsVTableDefinition | TypedObjectInfo.TypedObjectFlags.IsInterface)) == 0;

                    System.Text.StringBuilder sb = new System.Text.StringBuilder();

                    if (useExplicitLayout)
                        sb.Append("[StructLayout(LayoutKind.Explicit)]\n");

                    // For a typed object named X this produces "public struct X" followed by
                    // RAW_TYPE. An untyped one gets "public class", the same name and suffix, and
                    // ": QObject".
                    sb.AppendFormat( !userObjectTypeInfo.IsUntyped ? "public struct {0}{1}\n" : "public class {0}{1} : QObject\n", 
                        DecorateClassName(userObjectTypeInfo.module_name, userObjectTypeInfo.name), CILBackend.RAW_TYPE );
                    sb.Append("{\n");
                    foreach (TypedFieldInfo fieldInfo in userObjectTypeInfo.fields.Values)
                    {
                        // Under explicit layout, each field is placed at the offset stored in its
                        // TypedFieldInfo.
                        if( useExplicitLayout ) 
                            sb.AppendFormat( "[FieldOffset({0})] ", fieldInfo.offset );

                        switch (fieldInfo.type.typeSpec)
                        {
                            case QValue.Types.QVT_TYPEDOBJECT:
                                // A typed-object field is named through its TypedObjectInfo unless
                                // that info exists and is a vtable definition. In that case it is
                                // named through the field's QTypeInfo instead.
                                if( fieldInfo.type.GetTypedObjectInfo() == null || !fieldInfo.type.GetTypedObjectInfo().flags.HasFlag( TypedObjectInfo.TypedObjectFlags.IsVTableDefinition) )
                                    sb.AppendFormat("public {0} {1};\n", GetCSharpTypeName(fieldInfo.type.GetTypedObjectInfo(), true), DecorateMemberName(fieldInfo.name));
                                else
                                    sb.AppendFormat("public {0} {1};\n", GetCSharpTypeName(fieldInfo.type, true), DecorateMemberName(fieldInfo.name));

                                break;

                            case QValue.Types.QVT_TYPEINFO:
                                // A type-info field is named through the typed object it
                                // describes.
                                sb.AppendFormat("public {0} {1};\n", GetCSharpTypeName(fieldInfo.type.GetTypedObjectInfo(), true), DecorateMemberName(fieldInfo.name));
                                break;

                            default:
                                sb.AppendFormat("public {0} {1};\n", GetCSharpTypeName(fieldInfo.type, true), DecorateMemberName(fieldInfo.name));
                                break;
                        }
                    }
                    sb.Append("}\n");

                    writer.WriteLine(sb.ToString());
                }
            }

            // This loop and the enum loop are not filtered by module, so they declare a field for
            // every user type and enum, including those from other modules.
            foreach (TypedObjectInfo userObjectTypeInfo in this.userTypeDefinitions)
            {
                writer.WriteLine("public static TypedObjectInfo {0};", DecorateClassName(userObjectTypeInfo.module_name, userObjectTypeInfo.name));
            }

            foreach (EnumTypeInfo userEnumTypeInfo in this.userEnumDefinitions)
            {
                writer.WriteLine("public static EnumTypeInfo {0};", DecorateClassName(userEnumTypeInfo.module_name, userEnumTypeInfo.name));
            }
        }

        /// <summary>
        /// Builds the ModuleDirs string array from several sources: each module directory under the
        /// runtime base directory, the runtime assembly directory, and the directory of the source
        /// file. Duplicates are removed by exact string comparison, before the paths are made
        /// relative to the base directory.
        /// </summary>
        private void SkeletonWriteModuleDir( IndentedWriter writer )
        {
            IEnumerable<string> moduleDirs = RuntimeSystem.EnumModuleDirs()
                .Select( x => System.IO.Path.Combine( RuntimeSystem.BaseDirectory, x ) )
                .Append( RuntimeSystem.GetAssemblyDir() )
                .Append( System.IO.Path.GetDirectoryName(this.program.source_filename) )
                .Distinct();
            
            // Every path is made relative to RuntimeSystem.BaseDirectory. The list always holds at
            // least one entry, because two directories are always appended before Distinct.
            var directories = new System.Collections.Generic.List<string>( moduleDirs
                .Select( x => Utils_II.GetRelativePath( x, RuntimeSystem.BaseDirectory ) ) );
                

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("static string[] ModuleDirs = {\n");
            // Each directory is quoted and the entries are joined with ",\n", so two directories
            // become two quoted lines separated by a comma inside the braces.
            sb.Append(String.Join(",\n", directories.Select(QuoteText)));
            sb.Append("\n};");

            writer.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Declares module-level variables as public static fields with default initial values.
        /// Only entries with a known type are included. It also declares one field per
        /// linked builtin, and per distinct linked kernel alias.
        /// </summary>
        private void SkeletonWriteGlobalVarDecl(IndentedWriter writer, Context localContext, Predicate<CodeGenerator.VariableInfo> globalVarDecl)
        {
            // The query runs at once through ToList. Every entry that passes the predicate is cast
            // to CILBackend.VariableInfo and turned into a Variable with a decorated alias by
            // ToVariable, so a kernel or lambda function is declared as a field too.
            var localVariables = (
                from c in (IEnumerable<CodeGenerator.VariableInfo>)localContext.Values where globalVarDecl(c) 
                where c.typeInfo != null
                  let variable = this.ToVariable((CILBackend.VariableInfo)c)
                  select new VariableAssignmentStatement(variable.context.ip, this, variable, DefaultValue(variable), true, false) ).ToList();

            foreach( VariableAssignmentStatement stmt in localVariables )
            {
                // Build appends the declaration with its default value after "public static ",
                // giving one static field per variable.
                var sb = new System.Text.StringBuilder( "public static ");
                stmt.Build(sb);

                writer.WriteLine("[QObject.MemberVisible]");
                writer.WriteLine(sb.ToString());
            }

            foreach (System.Collections.Generic.KeyValuePair<string, LinkedKernelFunction> linkedKernel in this.linkedBuiltinFunctions)
            {
                // Builtins are declared as QLambdaDelegate fields, which
                // SkeletonWriteDynamicBindings later assigns through DynamicBind.
                writer.WriteLine( "private static QLambdaDelegate {0};", linkedKernel.Value.alias );
            }

            // Kernels are grouped by alias and only the first of each group is kept, so kernels
            // that share an alias produce one field rather than a repeated declaration.
            foreach (System.Collections.Generic.KeyValuePair<string, LinkedKernelFunction> linkedKernel in this.linkedKernelFunctions.GroupBy(x => x.Value.alias, x => x).Select(x => x.First()))
            {
                writer.WriteLine("private static QLambdaExpression {0};", linkedKernel.Value.alias);
            }
        }

        /// <summary>
        /// Renames and retypes the result of DuplicateVariable rather than the argument, so the
        /// entry in the context keeps its own type and alias. The returned variable is always of
        /// type Variable, with an alias built from its name and module.
        /// </summary>
        private CILBackend.VariableInfo ToVariable(CILBackend.VariableInfo variableInfo)
        {
            CILBackend.VariableInfo variable = (CILBackend.VariableInfo)DuplicateVariable(codeGen, variableInfo);

            variable.type = CodeGenerator.VariableTypes.Variable;
            variable.alias = DecorateVariableName(codeGen, variable.name, variable.module_name);

            return variable;
        }

        private void SkeletonWritePrivateVarDecl(IndentedWriter writer)
        {
            // Each stored declaration line is written unchanged, in list order.
            foreach (string varDecl in this.privateVarDecl)
            {
                writer.WriteLine(varDecl);
            }
        }
        
        private void SkeletonWriteResetUserTypes(IndentedWriter writer)
        {
            // Assigns null to the same static fields that SkeletonWriteGlobalTypeDecls declares,
            // covering every user type and enum.
            foreach (TypedObjectInfo userObjectTypeInfo in this.userTypeDefinitions)
            {
                writer.WriteLine("{0} = null;", DecorateClassName(userObjectTypeInfo.module_name, userObjectTypeInfo.name));
            }

            foreach (EnumTypeInfo userEnumTypeInfo in this.userEnumDefinitions)
            {
                writer.WriteLine("{0} = null;", DecorateClassName(userEnumTypeInfo.module_name, userEnumTypeInfo.name));
            }
        }

        /// <summary>
        /// Writes each function of this module that has statements. The first statement is written
        /// alone, then a default-valued declaration for every non-argument local of the function's
        /// context, then the remaining statements. The list must hold at least one statement for
        /// statements[0] and the GetRange call to work.
        /// </summary>
        private void SkeletonWriteGlobalFuncDecl(IndentedWriter writer, Context localContext)
        {
            var visibleFunctions = from varName in localContext.Keys
                                        where localContext[varName].type == CodeGenerator.VariableTypes.Function
                                        let vi = (CILBackend.VariableInfo)localContext[varName]
                                        where vi.module_name == program.module_name
                                        where vi.statements != null
                                        select vi;

            foreach (CILBackend.VariableInfo vi in visibleFunctions)
            {
                // A user comment becomes a Description attribute on the function, quoted so it may
                // span several lines.
                if (!string.IsNullOrEmpty(vi.userComment))
                    writer.WriteLine("[Description({0})]", QuoteMultilineText(vi.userComment));

                writer.WriteLine(vi.statements[0].ToString());

                // The "from CILBackend.VariableInfo v in" form casts every context value to the
                // backend type. Each local is declared with its default value at the context's ip.
                var valueList = from CILBackend.VariableInfo v in vi.context.Values 
                                where v.type != CodeGenerator.VariableTypes.InputArgument
                                select new VariableAssignmentStatement(vi.context.ip, this, v, DefaultValue(v), true, false);

                foreach (var local in valueList)
                    writer.WriteLine("{0} // {1}: {2}", local.ToString(), local.varInfo.alias, local.varInfo.typeInfo.ToString() );
                
                WriteStatements(writer, vi.statements.GetRange(1, vi.statements.Count - 1), false);
            }
        }

        private void SkeletonWriteTempDecl(IndentedWriter writer, Context localContext, Predicate<CodeGenerator.VariableInfo> tempVarDecl)
        {
            // Only backend VariableInfo entries pass. Any other kind would fail the cast inside
            // ToVariable.
            var localTempVariables = from c in (IEnumerable<CodeGenerator.VariableInfo>)localContext.Values where tempVarDecl(c) 
                                     where c is CILBackend.VariableInfo
                                     let variable = this.ToVariable( (CILBackend.VariableInfo)c )
                                     select new VariableAssignmentStatement( variable.context.ip, this, variable, DefaultValue( variable ), true, false );

            // These declarations use ToString, not Build with a "public static " prefix, so they
            // are written as plain local declarations. The lazy query is evaluated here.
            foreach (VariableAssignmentStatement stmt in localTempVariables)
                writer.WriteLine(stmt.ToString());
        }

        private void SkeletonWriteKernelModuleLoad(IndentedWriter writer)
        {
            // A module is loaded only if the program defines kernel functions, using the generated
            // program class's assembly and the mangled module name inside a verbatim string.
            if (this.program.kernelFunctions.Count > 0)
            {
                writer.WriteLine("ce.LoadModule(typeof({0}).Assembly, null, @\"{1}\", RegisterModuleFlags.RMF_NONE);", 
                    DecorateProgramName( this.program.module_name), this.mangledModuleName);
            }
        }

        private void SkeletonWriteKernelModuleUnload(IndentedWriter writer)
        {
            // Uses the same condition as SkeletonWriteKernelModuleLoad, so an unload is emitted
            // exactly when a load was.
            if (this.program.kernelFunctions.Count > 0)
                writer.WriteLine("ce.UnloadModule(@\"{0}\");", this.mangledModuleName);
        }

        private void SkeletonWriteBodyStatements(IndentedWriter writer, Stack<CodeGenerator.Context> contexts)
        {
            // A Stack enumerates from top to bottom, so Reverse writes the oldest (bottom) context
            // first. Only backend contexts are written.
            foreach (CILBackend.Context context in contexts.Reverse().OfType<CILBackend.Context>() )
            {
                if (context.statements.Count > 0)
                {
                    WriteStatements(writer, context.statements, true);
                    // The list is cleared once written, so the same statements cannot be emitted
                    // again.
                    context.statements.Clear();
                }
            }
        }

        private void SkeletonWriteTempVarCleanup(IndentedWriter writer, CILBackend.Context localContext, Predicate<CodeGenerator.VariableInfo> tempVarDecl)
        {
            // A fresh block at ip 0 collects the cleanup statements. EndCodeBlock is never called
            // on it, so they are written here without being added to the context's statement list.
            CodeBlock block = (CodeBlock)this.BeginCodeBlock(localContext, 0);

            this.EmitCleanup(block, tempVarDecl);

            WriteStatements(writer, block.statements, false);
        }

        private void SkeletonWriteGlobalCleanup(IndentedWriter writer, Context localContext, Predicate<CodeGenerator.VariableInfo> globalVarDecl)
        {
            CodeBlock block = (CodeBlock)this.BeginCodeBlock(localContext, 0);

            // Cleanup statements come before null assignments, and both are written before any
            // module cleanup function is called.
            this.EmitCleanup(block, globalVarDecl);
            this.EmitAssignNull(block, globalVarDecl);

            WriteStatements(writer, block.statements, false);

            // call the cleanup functions after the variables have been cleared
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            // Modules are visited in reverse list order, so the module listed last has its cleanup
            // called first.
            foreach (ModuleInfo moduleInfo in this.codeGen.Modules.OfType<CILBackend.ModuleInfo>().Reverse())
            {
                if (!moduleInfo.isAssembly)
                {
                    // A source module's cleanup is called by its decorated name. Modules other
                    // than the current program get a global:: prefix.
                    sb.AppendFormat("{0}();\n", moduleInfo.moduleName != this.program.module_name ? "global::" +  DecorateFunctionName("cleanup", moduleInfo.moduleName) : DecorateFunctionName("cleanup", moduleInfo.moduleName));
                }
                else
                {
                    // For an assembly module, every type that has a public static method named
                    // cleanup gets a call written as global::Full.Type.Name.@cleanup().
                    var cleanupMethods = moduleInfo.assemblyTypes.Where(t => t.GetMethod("cleanup", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod) != null);

                    foreach (Type rt in cleanupMethods)
                    {
                        sb.AppendFormat("global::{0}.@cleanup();\n", rt.FullName);
                    }
                }
            }
            writer.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Emits the call to main only if the local context has a main entry that belongs to this
        /// module and is a Function, and only then sets hasMain. With no parameters, main is called
        /// with no arguments.
        /// </summary>
        private void SkeletonWriteMainCall(IndentedWriter writer, Context localContext)
        {
            if (localContext.ContainsKey("main") && localContext["main"].module_name == program.module_name)
            {
                if (localContext["main"].type == CodeGenerator.VariableTypes.Function)
                {
                    var function = (CILBackend.VariableInfo)localContext["main"];

                    // check how we need to translate the program arguments into parameters that can be passed on to
                    // program's main function.
                    if (function.fd.inArgs.Length == 0)
                    {
                        writer.WriteLine( "\t\t\tglobal::{0}.{1}();", DecorateProgramName(this.program.module_name), DecorateFunctionName("main", this.program.module_name));
                    }
                    else
                    {
                        // qv_args holds the converted program arguments. Each parameter is cast to
                        // its C# type and taken from qv_args by position.
                        writer.WriteLine("\t\t\tvar qv_args = Quasar.RuntimeSystem.GetProgramArguments(args);");
                        writer.Write("\t\t\tglobal::{0}.{1}(", DecorateProgramName(this.program.module_name), DecorateFunctionName("main", this.program.module_name));

                        for (int i = 0; i < function.fd.inArgs.Length; i++)
                        {
                            ArgumentDecl decl = function.fd.inArgs[i];

                            // A variadic last parameter is built from the process command line.
                            // Skip(i + 1) drops the executable path at index 0 and the i fixed
                            // arguments before it, then element [0] of the converted result is
                            // passed. The loop stops there.
                            if (function.fd.flags.HasFlag( FunctionFlags.VariadicArguments ) && i == function.fd.inArgs.Length - 1)
                            {
                                if (i > 0)
                                    writer.Write(", ");

                                writer.Write("({0})", GetCSharpVariableTypeName(decl.type));
                                writer.WriteLine("Quasar.RuntimeSystem.GetProgramArguments(Environment.GetCommandLineArgs().Skip({0}).ToArray(), true)[0]", i + 1);

                                break;
                            }
                            else
                            {
                                if (i > 0)
                                    writer.Write(", ");

                                writer.Write("({0})", GetCSharpVariableTypeName(decl.type));

                                // A parameter without a default reads qv_args[i] directly. With a
                                // default, a parameter at index 1 becomes "(qv_args.Length > 1 ?
                                // qv_args[1] : <default>)", so it still works when fewer arguments
                                // are given.
                                if (decl.defaultValue == null)
                                    writer.Write("qv_args[{0}]", i);
                                else
                                    writer.Write("(qv_args.Length > {0} ? qv_args[{0}] : {1})", i, decl.defaultValue.ToString());
                            }
                        }
                        // The variadic branch already ended its line with WriteLine, so in that
                        // case the closing parenthesis lands on a line of its own.
                        writer.WriteLine( ");");
                    }

                    this.hasMain = true;
                }
            }
        }

        private void SkeletonWriteDynamicBindings(IndentedWriter writer)
        {
            // dynamically bind the built-in kernel function that we are using in our system
            foreach (System.Collections.Generic.KeyValuePair<string, LinkedKernelFunction> linkedKernel in this.linkedBuiltinFunctions)
            {
                // Each builtin field is bound at run time by passing its dictionary key, in
                // quotes, to DynamicBind.
                writer.WriteLine("{0} = ce.RuntimeReductionEngine.DynamicBind(\"{1}\");", linkedKernel.Value.alias, linkedKernel.Key);
            }

            foreach (System.Collections.Generic.KeyValuePair<string, LinkedKernelFunction> linkedKernel in this.linkedKernelFunctions)
            {
                // Every linked kernel is assigned its rhs text, even kernels sharing an alias, so
                // for a shared field the later assignment wins.
                writer.WriteLine("{0} = {1};", linkedKernel.Value.alias, linkedKernel.Value.rhs);
            }
        }


        /* implements the code generator backend interface designed to create sources for the CIL target */
        #region "interface implementation"
        public CodeGenerator.ModuleInfo CreateModule(ModuleImportInfo moduleImportInfo)
        {
            // The backend's module record copies only the name, file name and module type from the
            // import info.
            var module = new CILBackend.ModuleInfo();

            module.moduleName = moduleImportInfo.moduleName;
            module.fullFileName = moduleImportInfo.moduleFileName;
            module.moduleType = moduleImportInfo.type;

            return module;
        }

        public CodeGenerator.Context CreateContext(CodeGenerator.ContextTypes contextType, CodeGenerator.FindVarDelegate findVar, string contextName)
        {
            return new Context(contextType, findVar, contextName);
        }

        public CodeGenerator.CodeBlock BeginCodeBlock(CodeGenerator.Context context, int ip)
        {
            // The block keeps its own statement list until EndCodeBlock moves it into the context.
            return new CodeBlock((Context)context, ip);
        }

        public void EndCodeBlock(CodeGenerator.CodeBlock codeBlock)
        {
            CodeBlock code_block = (CodeBlock)codeBlock;

            // The block's statements are appended in order after those already in the context.
            code_block.context.statements.AddRange(code_block.statements);

            // An empty block still adds an empty MiscStatement at its ip, so every ended block
            // leaves at least one statement in its context.
            if (code_block.statements.Count == 0)
                code_block.context.statements.Add(new MiscStatement(code_block.ip, string.Empty));
        }

        public void SetCodeBlockIp(CodeGenerator.CodeBlock codeBlock, int ip)
        {
            ((CodeBlock)codeBlock).ip = ip;
        }

        /// <summary>
        /// Emits code that builds a closure type's TypedObjectInfo at run time, then registers the
        /// type so the skeleton writers later declare its struct and static field. Types are looked
        /// up by name alone, so a second closure with the same name, even from another module, is
        /// skipped.
        /// </summary>
        public void EmitClosureTypeDefinition(CodeGenerator.CodeBlock _cb, TypedObjectInfo closureTypeDef)
        {
            if( this.userTypeLookup.ContainsKey( closureTypeDef.name ) )
                return; // already emitted

            CodeBlock cb = (CodeBlock)_cb;
            
            string varName = DecorateClassName( closureTypeDef.module_name, closureTypeDef.name );
            
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The construction is guarded by a null check, so the static field is built once.
            // FinalizeType is written after the closing brace and runs each time this statement
            // executes.
            sb.AppendFormat("if ({0} == null)\n{{\n", varName);
            sb.AppendFormat("// class {0}\n", varName);
            // The runtime type info takes the program's module name, while varName is built from
            // the closure's own module name.
            sb.AppendFormat("{0} = new TypedObjectInfo(\"{1}\", \"{2}\");\n", varName, program.module_name, closureTypeDef.name);
            
            foreach (TypedFieldInfo typedField in closureTypeDef.fields.Values)
            {
                // PushTypeName leaves an expression for the field type on the block's stack. It is
                // popped at once and used only for its text.
                PushTypeName(cb, typedField.type, false);

                var expression = cb.stack.Pop();

                // The type expression is format argument 3 and the flags are argument 2, giving
                // AddField(new TypedFieldInfo("name", type, flags)). TrimStart removes a leading @
                // from the decorated name, so "@class" is recorded as "class".
                sb.AppendFormat("{0}.AddField(new TypedFieldInfo(\"{1}\", {3}, {2}));\n", 
                    varName, DecorateMemberName( typedField.name ).TrimStart( '@' ), TypedFieldFlagsToString(typedField.flags), expression.ToString());
            }
            
            sb.Append("}\n");
            // The instance type of the runtime type info is paired with the raw C# type written by
            // SkeletonWriteGlobalTypeDecls.
            sb.AppendFormat("ce.FinalizeType({0}.GetInstanceType(), typeof({1}));\n", GetCSharpTypeName( closureTypeDef, false ), GetCSharpTypeName(closureTypeDef, true));
            
            cb.statements.Add(new MiscStatement(cb.ip, sb.ToString()));

            this.userTypeDefinitions.Add(closureTypeDef);
            this.userTypeLookup.Add(closureTypeDef.name, closureTypeDef);
        }

        /// <summary>
        /// Returns the CLR raw type only when the type info carries a constant whose QTypeInfo
        /// refers to an untyped object definition. Every other case returns null.
        /// </summary>
        private static Type GetRawType( QTypeInfo typeInfo )
        {
            if (typeInfo.constantValue != null)
            {
                var typeExplicitVal = (QTypeInfo)typeInfo.constantValue.Value.value; // RAWTYPE(string) => QTypeInfo(QTYPEINFO) Constant Value = QTypeInfo(STRING)
                TypedObjectInfo typeExplicitTyped = typeExplicitVal.typedObjectDef;
                if( typeExplicitTyped != null && typeExplicitTyped.IsUntyped )
                    return typeExplicitTyped.rawType;
            }

            return null;
        }

        public void PushTypeName(CodeGenerator.CodeBlock _cb, QTypeInfo typeInfo, bool asQValue = false, bool regenerate = false)
        {
            CodeBlock cb = (CodeBlock)_cb;

            // A type value that wraps a CLR type is named by that C# type directly; every other
            // type returns false and is built as a QTypeInfo expression by PushTypeName.
            TypeTranslatorDelegate translatorFunc = delegate(QTypeInfo typeInfoItem, out Expression expr)
            {
                // Only QVT_TYPEINFO items are checked for a raw type. All others fall through to
                // the default translation.
                var rawType = typeInfoItem.typeSpec == QValue.Types.QVT_TYPEINFO ? GetRawType(typeInfoItem) : null;
                expr = null;
                if (rawType == null)
                    return false;

                // For a raw type of System.String this gives "aux.TypeFor(typeof(System.String))".
                expr = new Expression(typeInfoItem, String.Format("aux.TypeFor(typeof({0}))", rawType.FullName));
                // When the caller asked for a QValue, which this delegate picks up from the
                // enclosing call, the type expression is wrapped in a QVT_TYPEINFO QValue
                // constructor.
                if (asQValue)
                    expr = new ParametrizedExpression(typeInfoItem, "new QValue(QValue.Types.QVT_TYPEINFO, {0})", expr);
                return true;
            };

            // Forwards to the overload that accepts a translator, which uses this delegate for the
            // items it is handed.
            PushTypeName(cb, typeInfo, asQValue, regenerate, translatorFunc);
        }
        #endregion
    }
}
