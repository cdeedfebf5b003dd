/*
 * Turns a local function definition into HL C++ statements, and handles module imports. Kernel
 * functions and non-virtual device functions are compiled by each matching data-parallel kernel
 * generator into a header buffer. That buffer is split into plain statements and struct
 * definitions. Then a runtime load call is assigned to the function variable, once per symbol,
 * with a closure object built first when the function has closure variables. Any other function
 * becomes a C++ std::function lambda whose captures, default-argument preamble and body go into
 * the current block, wrapped by Function::CreateLambda. Imports register native modules once and
 * reject managed libraries outside a fixed list.
 */
using Quasar.Compiler.Backends.CUDA;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;

namespace Quasar.Compiler.Backends.Cpp
{
  internal partial class HLCppBackend : ICodeGeneratorBackend
  {
    public void EmitLocalFunctionDefinition(CodeGenerator.CodeBlock _cb, CodeGenerator.VariableInfo _vi, FunctionDescriptor fd, CodeGenerator.Context _localContext, InstructionNodes.Function function)
    {
      // The casts assume the caller passes this backend's own CodeBlock, VariableInfo and Context
      // instances; any other subclass throws InvalidCastException here.
      CodeBlock cb = (CodeBlock)_cb;
      VariableInfo vi = (VariableInfo)_vi;
      Context localContext = (Context)_localContext;

      // Stub-only functions produce no code here.
      if ((fd.flags & FunctionFlags.StubOnly) > 0)
        return;

      // Kernel functions, and device functions without the Virtual flag, take the generator path;
      // every other function, including virtual device functions, falls through to the lambda
      // branch.
      if (fd.functionType == FunctionTypes.KernelFunction ||
        (fd.functionType==FunctionTypes.DeviceFunction && (fd.flags & (FunctionFlags.Virtual | FunctionFlags.Virtual)) == 0))
      {
        int ndims = fd.ndims;
        StringBuilder headerCodeBuilder = new StringBuilder();
        StringWriter outputWriter = new StringWriter(headerCodeBuilder);

        //Generate code for kernel functions
        PlatformTargets compileTargets = fd.platformTargets & PlatformTargets.Default; //only check for data-parallel targets here
        // When masking leaves no data-parallel target bits, no generator runs and the device
        // function is only soft-compiled in the else branch.
        if (compileTargets != PlatformTargets.Default)
        {
          // A generator is chosen when its target shares at least one bit with compileTargets, so
          // several generators can append code for the same function to one header buffer.
          foreach (var kgen in compiler.kernelFunctionCompilers.Where((kgen) => (kgen.Generator.PlatformTarget & compileTargets) != PlatformTargets.Default))
          {
            #region Generate kernel code for the specified platform

            // The CUDA generator is switched to readable output and cross-module calls; a static
            // local function (a device function without closure variables of the Helios target)
            // gets internal linkage, others (kernels) an exported C symbol, which the runtime finds
            // by name in the program (LoadFunction, LoadKernelFunction).
            if (kgen.Generator is CuKernelFunctionGen)
            {
              ((CuKernelFunctionGen)kgen.Generator).EnableHumanReadableCode();
              ((CuKernelFunctionGen)kgen.Generator).supportsCrossModuleCalls = true;
              if (heliosTarget && fd.functionType == FunctionTypes.DeviceFunction && !fd.HasClosureVariables())
                ((CuKernelFunctionGen)kgen.Generator).deviceReturnTypeCPU = ((CuKernelFunctionGen)kgen.Generator).kernelReturnTypeCPU = "static void";
              else
                ((CuKernelFunctionGen)kgen.Generator).deviceReturnTypeCPU = ((CuKernelFunctionGen)kgen.Generator).kernelReturnTypeCPU = "extern \"C\" EXPORT void";
            }

            // Each generator's output is preceded by this banner, so the header buffer is
            // non-empty whenever at least one generator ran.
            headerCodeBuilder.AppendLine("/*");
            headerCodeBuilder.AppendLine("Function: " + function.Name);
            headerCodeBuilder.AppendLine(String.Format("Code generated for kernel '{0}' with target '{1}'", fd.name, kgen.Generator.PlatformTarget & compileTargets));
            headerCodeBuilder.AppendLine("*/");

            //Predeclare function that is yet to be created
            kgen.Generator.OutputWriter = new StringWriter(functionPredeclarations);
            // The predeclaration goes to the functionPredeclarations writer, not to this
            // function's output; the writer is switched back just below before the real
            // generation.
            if (fd.functionType == FunctionTypes.DeviceFunction)
              kgen.PredeclareFunction(fd);
            //Call function generator
            kgen.Generator.OutputWriter = outputWriter;
            // The matching pop sits in the finally block, so the compiler's context stack stays
            // balanced even when generation throws.
            compiler.PushContextFromFunction(function);

            try
            {
              //Generate device code for all functions contained within this kernel function
              var ltFunctions = new Quasar.Compiler.CodeFactory.CodeBlock(function.Body).EnumLocalFunctionsRecursively(false).Where((fn) => (fn.child.descriptor.platformTargets & kgen.Generator.PlatformTarget) > 0);
              // Nested local functions for this generator's target are generated before the
              // enclosing function, so their code comes first in the output buffer.
              foreach (var ltFunction in ltFunctions.Select((fn) => fn.child))
              {
                var ltFd = ltFunction.descriptor;
                // Each nested function uses its own dimensionality from GetKernelFunctionDims, not
                // the outer function's ndims.
                kgen.GenerateFunction(ltFd, ltFunction.Body, ltFd.typeInfo, Compiler.GetKernelFunctionDims(ltFd), this.program.source_filename, ltFunction.Body.LineNumberRange);
              }

              kgen.GenerateFunction(fd, function.Body, fd.typeInfo, ndims, this.program.source_filename, function.Body.LineNumberRange);
            }
            catch (Exception ex)
            {
              // The note is appended to the header, then the exception is rethrown, so the caller
              // still sees the failure and the code after the loop does not run.
              headerCodeBuilder.AppendLine("// ERROR: " + ex.Message);
              throw;
            }
            finally
            {
              compiler.Contexts.Pop(true);
            }
            #endregion
          }
        }
        else
        {
          //soft-compile device functions
          cppKernelFunctionGen.OutputWriter = outputWriter;
          // Only the input argument type names are translated here; the returned names are not
          // used.
          fd.typeInfo.inArgTypes.ForEach((QTypeInfo arg) =>
          {
            cppKernelFunctionGen.TranslateTypeName(arg, cppKernelFunctionGen.TypeConverter, isArgType: true);
          });
        }

        if (headerCodeBuilder.Length > 0)
        {
          // Statements are created lazily, so a function that produces no header text leaves
          // vi.statements untouched.
          if (vi.statements == null)
            vi.statements = new List<Statement>();

          using (StringReader reader = new StringReader(headerCodeBuilder.ToString()))
          {
            // Small state machine: a line starting with "struct " (device function without closure
            // variables only) starts a region copied to typeDefinitions instead of statements.
            // Lines starting with "{" raise the nesting count and lines starting with "}" lower
            // it; reaching zero ends the region. Example: "struct A", "{", "int x;", "}" gives
            // counts 0, 1, 1, 0, and all four lines go to structDefs.
            bool is_class = false;
            int openSubScopeCount = 0;
            string line;
            // Starts from the existing typeDefinitions text, so repeated calls on the same
            // variable accumulate struct definitions.
            StringBuilder structDefs = new StringBuilder(vi.typeDefinitions ?? string.Empty);
            while ((line = reader.ReadLine()) != null)
            {
              if (line.StartsWith("struct ") && vi.type == CodeGenerator.VariableTypes.DeviceFunction &&
                vi.fd != null && !vi.fd.HasClosureVariables())
              {
                // A blank line separates this struct from earlier definitions.
                structDefs.AppendLine();
                is_class = true;
              }
              else if (line.StartsWith("{"))
                openSubScopeCount++;

              if (is_class)
                structDefs.AppendLine(line);
              else
                vi.statements.Add(new MiscStatement(cb.ip, line));

              // The closing line is copied before the region ends, so the struct keeps its final
              // brace.
              if (line.StartsWith("}"))
              {
                if ((openSubScopeCount -= 1) == 0)
                  is_class = false;
              }
            }
            vi.typeDefinitions = structDefs.ToString();
          }
        }


        // The context is popped before the aliasing check, so it is released even when that check
        // throws.
        codeGen.PopContext(cb);
        if (vi.fd == null)
          throw new KernelFunctionGeneratorException("Cannot generate code for function `{0}` because the function is aliased!", fd.name);

        string symbol = vi.fd.symbol_name;
        // processedFunctions is keyed by symbol name, so the load statements below are emitted at
        // most once per symbol.
        if (!processedFunctions.Contains(symbol))
        {
          string comment = function.MetaDescription;
          EmitComment(cb, "\nKernel function: " + symbol + (comment == string.Empty ? string.Empty : (" - " + function.MetaDescription)), true);
          // After this Format the quadruple braces are double braces. The statement emitter
          // reduces them to single ones, as with the "}}" passed to EmitStatement in the lambda
          // branch.
          EmitStatement(cb, string.Format("LoadFunctionParams {0}_params = {{{{ LFP_COMPLEXITY_SET | LFP_SHAREDMEMSIZE_SET, {1}, {2} }}}};", vi.alias, vi.fd.complexity_level, vi.fd.sharedMemSize));

          //Generate Q quasar computation statement for calling QLoadFunction
          Symbol targetSym;
          // The prototype has special kernel arguments, default values, optional markers and
          // virtual flags removed; its text is the signature string handed to the loader.
          var expr = InstructionNodes.Function.BuildFunctionDefinitionExpression(RemoveSpecialArgsAndOptValues(fd), out targetSym, true);
          List<Expression> finalComputationArgs = new List<Expression>();

          // "__kernel__=" becomes "= __kernel__ " (same for device). Braces are escaped because
          // the text ends up inside a ParametrizedExpression template whose {0} is the closure
          // argument.
          string escapedInvComp = EscapeBraces(expr.ToString().Replace("__kernel__=", "= __kernel__ ").Replace("__device__=", "= __device__ "));

          // Without closure variables the loader's first argument is a typed null pointer.
          if (!Utils_II.HasClosureVariables(vi.fd))
            finalComputationArgs.Add(new Expression(QTypeInfo.Object, "QValue::TypedNullptr"));
          else
          {
            TypedObjectInfo closureVars = vi.fd.closureVars;
            // The class for the closure's instance type is emitted first. The closure object is
            // then created with the top of the block's expression stack as argument, so the caller
            // must have pushed that expression.
            this.EmitClassDefinition(_cb, closureVars.GetInstanceType());

            string closureVarName = GetUniqueVariableName(cb.context, vi.fd.name + "_closure", true);
            var closureVi = (VariableInfo)DefineVariable(CodeGenerator.VariableTypes.Variable, closureVarName, closureVars.GetInstanceType());
            cb.context.Add(closureVi);
            cb.statements.Add(new VariableAssignmentStatement(cb.ip, this, closureVi, new ParametrizedExpression(closureVars.GetInstanceType(), "host->CreateTypedObject({0})",
              cb.stack.Pop()),
              setType: false));

            foreach (TypedFieldInfo fieldInfo in closureVars.fields.Values)
            {
              Expression valueExpr;
              // A field that is const but not static gets its default value at compile time. Every
              // other field reads the like-named local variable, which must then exist in
              // localContext. Example: const alone matches; static const masks to static|const,
              // which is not const alone, so it is read from the variable.
              if ((fieldInfo.type.access_modifier & (AccessModifiers.@static | AccessModifiers.@const)) == AccessModifiers.@const) //we can safely make a copy of a const field at compile-time
                valueExpr = DefaultValue(fieldInfo.type, true, false);
              else
                valueExpr = ExprFromVariable(localContext[fieldInfo.name]);

              // The doubled braces survive Format as the placeholders {0} and {1}, filled with the
              // closure variable and the field value.
              cb.statements.Add(new ExpressionStatement(cb.ip, fieldInfo.type, string.Format("{{0}}.SetField(_T(\"{0}\"), {{1}});", fieldInfo.name), ExprFromVariable(closureVi), valueExpr));
            }

            finalComputationArgs.Add(ExprFromVariable(closureVi));
          }

          ParametrizedExpression exec_expr;
          // Outside the Helios target the generic host->LoadFunction is used; Helios uses the
          // bindings loaders, which also take a native entry pointer.
          if (!heliosTarget)
          {
            StringBuilder execExprBuilder = new StringBuilder();
            execExprBuilder.Append("host->LoadFunction({0}");
            execExprBuilder.Append(", _T(\"");
            execExprBuilder.Append(program.module_name);
            execExprBuilder.Append("\"), \n\t_T(\"");
            execExprBuilder.Append(escapedInvComp);
            execExprBuilder.Append("\"),\n\t_T(\"");
            // The CPU entry point is the one written into this program (see the Helios branch).
            execExprBuilder.Append((vi.fd.platformTargets & PlatformTargets.CPU) != 0 ? DecorateContextName(fd.contextName) + "_" + vi.alias + "_cpu" : vi.fd.symbol_name);
            execExprBuilder.Append("\"), ");
            execExprBuilder.AppendLine();
            // Only the masked flag bits are passed, but all platform target bits are; EnumToString
            // renders each set with its FF or TARG prefix.
            execExprBuilder.Append(EnumToString("FF", fd.flags & (FunctionFlags.Virtual | FunctionFlags.StubOnly | FunctionFlags.Specialized | FunctionFlags.Native | FunctionFlags.Virtual | FunctionFlags.Virtual | FunctionFlags.Native)));
            execExprBuilder.Append(", ");
            execExprBuilder.Append(EnumToString("TARG", vi.fd.platformTargets));
            execExprBuilder.AppendFormat(", {0}_params)", vi.alias);

            exec_expr = new ParametrizedExpression(fd.typeInfo, execExprBuilder.ToString(), finalComputationArgs.ToArray());
            exec_expr.IsComplex = false;
            cb.statements.Add(new VariableAssignmentStatement(cb.ip, this, vi, exec_expr, setType: false));
          }
          else
          {
            StringBuilder execExprBuilder = new StringBuilder();
            // Kernel functions use LoadKernelFunction and device functions use LoadDeviceFunction.
            execExprBuilder.AppendFormat("quasar::bindings::{0}(", fd.functionType==FunctionTypes.KernelFunction ? "LoadKernelFunction" : "LoadDeviceFunction");
            execExprBuilder.Append("{0}");
            execExprBuilder.Append(", _T(\"");
            execExprBuilder.Append(program.module_name);
            execExprBuilder.Append("\"), \n\t_T(\"");
            execExprBuilder.Append(escapedInvComp);
            execExprBuilder.Append("\"),\n\t_T(\"");
            execExprBuilder.Append(vi.fd.symbol_name);
            execExprBuilder.Append("\"), ");
            execExprBuilder.AppendLine();
            execExprBuilder.Append(EnumToString("FF", fd.flags & (FunctionFlags.Virtual | FunctionFlags.StubOnly | FunctionFlags.Specialized | FunctionFlags.Native | FunctionFlags.Virtual | FunctionFlags.Virtual | FunctionFlags.Native)));
            execExprBuilder.Append(", ");
            execExprBuilder.Append(EnumToString("TARG", vi.fd.platformTargets));
            execExprBuilder.AppendFormat(", {0}_params, ", vi.alias);
            execExprBuilder.AppendLine();

            // With a CPU target the decorated CPU entry point is passed. Otherwise a null pointer
            // is cast to the entry's signature: void* followed by the translated argument types.
            // Kernels add three trailing parameters: int3, int3, int.
            if ((vi.fd.platformTargets & PlatformTargets.CPU) != 0)
            {
              execExprBuilder.AppendFormat("{0}_{1}_cpu", DecorateContextName(fd.contextName), vi.alias);
            }
            else
            {
              execExprBuilder.Append("(void(*)(void*, ");
              execExprBuilder.Append(string.Join(", ", fd.typeInfo.inArgTypes.Select((arg) => cppKernelFunctionGen.TranslateTypeName(arg, cppKernelFunctionGen.TypeConverter, true, false, true))));
              if (fd.functionType == FunctionTypes.KernelFunction)
                execExprBuilder.Append(", int3, int3, int))nullptr");
              else
                execExprBuilder.Append("))nullptr");
            }

            execExprBuilder.Append(")");


            exec_expr = new ParametrizedExpression(fd.typeInfo, execExprBuilder.ToString(), finalComputationArgs.ToArray());
            exec_expr.IsComplex = false;
            cb.statements.Add(new VariableAssignmentStatement(cb.ip, this, vi, exec_expr, setType: false));
          }

          // Recording the symbol only after its statements are added keeps a failed emission from
          // being marked as done.
          processedFunctions.Add(symbol);
        }
      }
      else //this is a lambda or a function that can be represented by a lambda expression
      {
        // Builds a header such as "std::function<R(A, B)> f_lambda = [x, y](A a, B b) mutable"
        // plus a newline and "{", where the return type comes from the output arguments.
        string varName = GetUniqueVariableName(cb.context, fd.name + "_lambda", false);
        StringBuilder lambdaCode = new StringBuilder();
        lambdaCode.AppendFormat("std::function<{0}(", GetCppReturnTypeName(fd.outArgs));
        lambdaCode.Append(string.Join(", ", fd.inArgs.Select((arg) => GetCppTypeName(arg.type))));
        lambdaCode.AppendFormat(")", new object[0]);
        lambdaCode.AppendFormat(">", new object[0]);
        lambdaCode.AppendFormat(" {0} = [", varName);

        //get closure variable captures
        lambdaCode.Append(String.Join(", ", EnumClosureVariables(localContext,fd.closureVars.fields.Keys).Where((v)=>!(cb.context.IsGlobalContext || v.flags.HasFlag(CodeGenerator.VariableFlags.IsGlobalVariable))).Select((v) => v.alias)));
        // The capture list is empty when the block's context is global; otherwise variables
        // flagged as global are left out.
        lambdaCode.Append("](");
        // Parameter names are the aliases from the local context, so every input argument must
        // already be defined there.
        lambdaCode.Append(string.Join(", ", fd.inArgs.Select((arg) => GetCppTypeName(arg.type) + " " + ((VariableInfo)localContext[arg.name]).alias)));
        lambdaCode.Append(")");

        //some C++ lambdas need to be defined as 'mutable' because they are modified inside, see C++ standard section 5.1.2-4 for more info
        if (fd.closureVars.fields.Values.Any((v) => LambdaCaptureRequiresMutableLambda(v.type)))
          lambdaCode.Append(" mutable");
        lambdaCode.AppendLine();
        lambdaCode.Append("{");

        cb.statements.Add(new MiscStatement(cb.ip, lambdaCode.ToString()));
        // The preamble block sits at the instruction pointer of the body's first node, so
        // default-argument fills come before the body code.
        int preambleBlockIp = codeGen.LookupIP(function.Body.First);
        CodeBlock preambleBlock = (CodeBlock)BeginCodeBlock(localContext, preambleBlockIp);
        SetCodeBlockIp(preambleBlock, preambleBlockIp);

        var inArgs = fd.inArgs;
        // Only arguments with a default value whose type maps to QValue get a fill; an empty value
        // is replaced by the default.
        inArgs.Where((arg) => arg.defaultValue != null && IsQValueCppMappedType(arg.type)).ForEach((arg) =>
        {
          var argVi = (VariableInfo)localContext[arg.name];
          EmitStatement(preambleBlock, "if ({0}.IsEmpty()) {{", ExprFromVariable(argVi));
          preambleBlock.stack.Push(ExprFromVariable(argVi));
          // The target variable is pushed before the default expression, so EmitAssignment
          // consumes both in that order.
          codeGen.PushExpression(preambleBlock, arg.defaultValue, new PostFixExpressionTypeInfo(arg.defaultValue), 1, false);
          EmitAssignment(preambleBlock, false, arg.type);
          EmitStatement(preambleBlock, "}}");
        });
        
        EndCodeBlock(preambleBlock);


        codeGen.EmitCodeForInstructionRange(function.Body);
        // Declared variables, other than input arguments and closure variables, get one
        // declaration per type name with default values. They are added after the lambda header
        // but before the body statements.
        cb.statements.AddRange(GroupVariableAssignments(localContext.Values.Cast<VariableInfo>().Where((varInfo) => varInfo.type != CodeGenerator.VariableTypes.InputArgument && varInfo.declared && !varInfo.flags.HasFlag(CodeGenerator.VariableFlags.IsClosureVariable)).Select((varInfo) => new VariableAssignmentStatement(vi.context.ip, this, varInfo, DefaultValue(varInfo, true), setType: true)))); //initialize all variables referenced in compiled blocks
        // The closing "};" joins the local context's statements, so it ends up after the body when
        // these are appended to the block.
        localContext.statements.Add(new MiscStatement(cb.ip, "};"));
        cb.statements.AddRange(localContext.statements);

        // The function type is widened in size-free mode before being written as the type string
        // passed to CreateLambda.
        var dwide_fntype = fd.typeInfo.GetWidenedType(QTypeInfo.WideningModes.SizeFree);
        cb.statements.Add(new VariableAssignmentStatement(cb.ip, this, vi, new ParametrizedExpression(vi.typeInfo, string.Format("Function::CreateLambda(Type(_T(\"{0}\")), {1})", FunctionTypeToString(dwide_fntype,true), varName)), setType: false));

        codeGen.PopContext(cb);
      }
    }

    /// <summary>
    /// Lambda captures here are by copy, and a non-mutable lambda makes such copies const.
    /// Unspecified types, untyped objects and anything mapped to QValue are therefore treated as
    /// needing a mutable lambda.
    /// </summary>
    bool LambdaCaptureRequiresMutableLambda(QTypeInfo typeInfo)
    {
      return typeInfo.Equals(QTypeInfo.Unspecified) || typeInfo.typeSpec == QValue.Types.QVT_UNTYPEDOBJECT || GetCppTypeName(typeInfo) == "QValue";
    }

    /// <summary>
    /// Names missing from the local context are skipped rather than reported.
    /// </summary>
    private static IEnumerable<HLCppBackend.VariableInfo> EnumClosureVariables(Context localContext, IEnumerable<string> closureVarNames)
    {
      return closureVarNames.Where((v) => localContext.ContainsKey(v)).Select((v) => (VariableInfo)localContext[v]);
    }

    /// <summary>
    /// The descriptor is cloned only when something must change; otherwise the caller's own
    /// instance is returned unmodified. In the clone, kernel special arguments are removed, default
    /// values and optional markers are stripped, and virtual flags are cleared.
    /// </summary>
    private static FunctionDescriptor RemoveSpecialArgsAndOptValues(FunctionDescriptor fd)
    {
      if ((fd.functionType == FunctionTypes.KernelFunction && fd.inArgs.Any(KernelFunctionDefs.IsSpecialArg)) ||
        fd.inArgs.Any((arg) => arg.defaultValue != null || ((uint)arg.type.access_modifier & Utils_II.QTYPE_ACCESSMODIFIER_OPTIONAL) != 0) ||
        (fd.flags & (FunctionFlags.Virtual | FunctionFlags.Virtual))>0) //create a prototype
      {
        fd = (FunctionDescriptor)fd.Clone();
        if (fd.functionType == FunctionTypes.KernelFunction)
          fd.inArgs = fd.inArgs.Where(KernelFunctionDefs.IsNotSpecialArg).ToArray();

        fd.inArgs = fd.inArgs.Map((arg) => (arg.defaultValue != null) ? new ArgumentDecl(arg.name, arg.type) : arg);
        fd.inArgs = fd.inArgs.Map((arg) => ((uint)arg.type.access_modifier & Utils_II.QTYPE_ACCESSMODIFIER_OPTIONAL) != 0 ? new ArgumentDecl(arg.name, arg.type.RemoveAccessModifier((AccessModifiers)Utils_II.QTYPE_ACCESSMODIFIER_OPTIONAL)) : arg); //remove 'optional' flags from the inargs
        fd.flags &= ~(FunctionFlags.Virtual | FunctionFlags.Virtual);
      }

      return fd;
    }

    /// <summary>
    /// Assignments are grouped by type name into one multi-declaration each, placed at the highest
    /// local address in the group. Example: three variables of two types give two statements.
    /// </summary>
    private IEnumerable<Statement> GroupVariableAssignments(IEnumerable<VariableAssignmentStatement> enumerable)
    {
      return from assignment in enumerable group assignment by assignment.TypeName.Value into g select new VariableMultiDeclarationStatement(g.Max((a) => a.localAddress),this,g.Key, g.Select((a) => a.varInfo).ToArray(),g.Select((a) => a.value).ToArray());
    }
    #region ICodeGeneratorBackend Members

    public void EmitSynchronize(CodeGenerator.CodeBlock cb)
    {
      // Emits a single host synchronization call into the block.
      EmitStatement(cb, "host->Synchronize();");
    }

    /// <summary>
    /// Modules already in imports are ignored. Accepted managed libraries return before being
    /// recorded, so a repeat import is checked again but still emits nothing. A native library
    /// emits one RegisterModule call, with its name as both name and display name. Other module
    /// types are only recorded.
    /// </summary>
    public void EmitImport(CodeGenerator.CodeBlock cb, CodeGenerator.ModuleInfo _moduleInfo)
    {
      ModuleInfo moduleInfo = (ModuleInfo)_moduleInfo;

      if (imports.Contains(moduleInfo))
        return; //avoid duplicates

      // The managed libraries that ImportHandler takes (the core library among them) come with
      // the native host; any other managed library cannot be called from C++.
      if (moduleInfo.moduleType == ModuleTypes.ManagedLibrary && ImportHandler(moduleInfo.moduleName))
        return;
      if (moduleInfo.moduleType == ModuleTypes.ManagedLibrary)
        throw new KernelFunctionGeneratorException("import \"{0}\" is not supported by HLC++ backend. Consider migrating to native Quasar modules (see External Interface Reference, topic \"Writing C++ libraries that can be used from Quasar\").", moduleInfo.fileName);
      if (moduleInfo.moduleType == ModuleTypes.NativeLibrary)
      {
        string moduleName = _moduleInfo.moduleName;
        string module_displayName = _moduleInfo.moduleName;
        // The name is escaped as a C++ string and then for braces, because EmitStatement treats
        // its text as a format string.
        EmitStatement(cb, string.Format("host->RegisterModule(RM_CALLING_MODULE, _T(\"{0}\"), _T(\"{1}\"), RMF_NONE);", EscapeBraces(Utils.Escape(moduleName)), EscapeBraces(Utils.Escape(module_displayName))));
      }

      imports.Add(moduleInfo);
    }

    bool ImportHandler(string module_name)
    {
      // Exact, case-sensitive matches against five fixed module names.
      return
          module_name == "Quasar.Runtime" ||
          module_name == "Quasar.UI" ||
          module_name == "Quasar.Video" ||
          module_name == "Quasar.CompMath" ||
          module_name == "Quasar.DNN";
    }
    #endregion





    /// <summary>
    /// Empty body, so closure assignment requests produce no code in this backend.
    /// </summary>
    public void EmitClosureVarAssignment(CodeGenerator.CodeBlock _cb, TypedObjectInfo closureVars, IDictionary<string, string> closureNameBindings)
    {
    }
  }
}
