using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Quasar.Interpreter;
using Quasar.TypeSystem;

using Quasar.Computations;
using Quasar.Computations.Runtime;

using Quasar.Compiler.Interactivity;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;

namespace Quasar.Compiler
{
    public sealed partial class Compiler : IDisposable, IModuleImportInterface, IValidityChecker, ITypeInferenceCallback
    {
        // store function calls that could not resolved at compile-time
        void CheckUnsureFunctions()
        {
            var deps = this.program.Dependencies;
            if (deps.Any((dep) => dep.module_type == ModuleTypes.CppSourceCodeModule || dep.module_type == ModuleTypes.NativeLibrary) || this.program.importedDllLibraries.Count > 0) return;

            foreach (var ufc in unsureFunctionCalls)
            {
                VariableInfo functionInfo = null;
                if (!ufc.context_stack.Any((ctx) => ctx.TryGetValue(ufc.function_name, out functionInfo)))
                {
                    ShowInformation(ufc.line_number, ufc.targetSymbol, true, CompilerMessage.Types.Error,
                        5, String.Format("Function `{0}({1})` is not defined in module '{2}.q'!",
                            ufc.function_name,
                            String.Join(",", ufc.args.Select((arg_value) => TypeInfoFromValue(arg_value))), program.module_name));
                }
                else
                {
                    linenumber = ufc.line_number;
                    var fd = functionInfo.type.value as FunctionDescriptor;
                    if (fd != null)
                    {
                        CheckFunctionArguments(fd, ufc.args, ufc.targetSymbol);
                        ThrowErrors(false);
                    }
                }
            }
        }

        internal void ThrowErrors(bool throwException = true)
        {
            if (LocalContext.HasErrors)
            {
                foreach (var err in LocalContext.GetErrors())
                {

                    var m = new CompilerMessage(program, linenumber,
                        CompilerMessage.Types.Error, (int)err.errorType, err.targetSymbol, err.message);
                    if (messages.Count > 0 && messages.Last().Equals(m)) continue;
                    messages.Add(m);
                }
                var msg = LocalContext.GetErrors().First().message;
                LocalContext.ClearErrors();
                if (throwException)
                    throw new GenericCompilerException(msg);
            }
        }

        internal void SetCurrentInstruction(InstructionNode ins)
        {
            this.LocalContext.currentInstruction = this.stack.currentInstruction = ins;
            this.linenumber = ins.LineNumber;
        }

        public CoreMetaFunctions CoreMetaFunctions
        {
            get
            {
                return coreMetaFunctions;
            }
        }

        public bool RequireSpecialization(FunctionDescriptor fd, string specializationReason, bool checkSpecializationConditions = true, bool generateError = true)
        {
            if (fd.flags.HasFlag(FunctionFlags.ForceSeparateSignature) || fd.flags.HasFlag(FunctionFlags.RequiresSpecialization))
                return true;

            if (fd.flags.HasFlag(FunctionFlags.NotSpecializable))
            {
                if (generateError)
                {
                    this.LocalContext.RaiseError("Function `{0}` cannot be specialized because it is marked as non generizable! (Specialization attempt: {1})", fd.name, specializationReason);
                    ThrowErrors();
                }
                return false;
            }

            if (checkSpecializationConditions && !IsSpecializableFunction(fd))
            {
                if (generateError)
                {
                    this.LocalContext.RaiseError("Function `{0}` cannot be specialized because the parameter types are all static. (Specialization attempt: {1})", fd.name, specializationReason);
                    ThrowErrors();
                }
                return false;
            }

            fd.flags |= FunctionFlags.RequiresSpecialization;
            if (LocalContext.First != null)
            {
                var node = LocalContext.First.Next;
                var parameters = new CodeAttributeParameters();
                parameters.Add("reason", ExpressionTreeNodeUtils.MakeConstant(specializationReason));
                node.List.FastInsertBefore(ref node,
                    new InstructionNodes.Expression(node.LineNumber, new CodeAttribute("require_specialization", parameters).ToExpression()));
            }
            
            return true;
        }

        public CompiledProgram CompileStream(TextReader reader)
        {
            ProcessLineResults response = ProcessLineResults.OK;
            
            instructions.Clear();

            linenumber.start = 1;
            linenumber.end = 0;
            strictBlockClosingNames = false;

            Exception hold_exception = null;
            bool parsing_error = false;

            this.CompilationPhase = CompilationPhases.Parsing;

            if (settings.RuntimeTarget == QuasarRuntimeTarget.Quasar_1_1 && program.module_name != "compact_core")
            {
                this.ParseLine(String.Format("import \"compact_core{0}.qlib\" with(late_binding)", this.settings.typeEnvironment.ScalarLibrarySuffix));
            }
        
            while (response != ProcessLineResults.EndOfFile)
            {
                var line = reader.ReadLine();
                if (line == null)
                {
                    break;
                }
                ++linenumber.end;

                try
                {
                    line = line.Trim(trimChars);
                    int? missing_command_line = null;
                    string missing_command_text = null; // the statement as it was when the argument went missing
                    bool has_string_terminator = false;
                    
                    // section comment starts here
                    if (line.Length > 0 && line[0] == '%')
                    {
                        lastComment.AppendLine(line.Substring(1).TrimStart(trimChars));
                        continue;
                    }
                    response = PreprocessLine(ref line);
                    if (response == ProcessLineResults.Empty && linenumber.start == linenumber.end)
                    {
                        ++linenumber.start; continue;
                    }

                    bool parse_again;
                    do
                    {
                        parse_again = false;

                        while ((response & ProcessLineResults.ReadMore) > 0)
                        {
                            var line2 = reader.ReadLine();
                            if (line2 == null)
                            {
                                break;
                            }
                            line2 = line2.Trim(trimChars);
                            ++linenumber.end;
                            
                            response = PreprocessLine(ref line2);
                            line += line2;

                            if (line2.Length == 0)
                            {
                                if (missing_command_line != null)
                                {
                                    if (response == ProcessLineResults.Comment || has_string_terminator)
                                    {
                                        response = ProcessLineResults.ReadMore;
                                    }
                                    else
                                    {
                                        linenumber = (LineNumberRange)(Int16)missing_command_line;
                                        line = missing_command_text;
                                        throw hold_exception;
                                    }
                                }
                            }
                        }
                        if (line.Length == 0) response = ProcessLineResults.Skip;


                        if (lastComment.Length > 0)
                        {
                            if (sectionCommentRegex.IsMatch(lastComment.ToString()))
                                AddComment();

                            lastComment = new StringBuilder();
                            this.linenumber.start = this.linenumber.end;
                        }


                        switch (response)
                        {
                            case ProcessLineResults.Skip:
                                linenumber.start = (Int16)(linenumber.end + 1);
                                continue;
                            case ProcessLineResults.EndOfFile:
                                break;
                            case ProcessLineResults.OK:
                            case ProcessLineResults.Comment:
                                {
                                    try
                                    {
                                        ParseLine(line);
                                        linenumber.start = (Int16)(linenumber.end + 1);
                                    }
                                    catch (MissingArgumentException err)
                                    {
                                        if (missing_command_line == null)
                                        {
                                            missing_command_line = linenumber.end;
                                            missing_command_text = line;
                                            hold_exception = err;
                                        }
                                        if (err.op == "\"")
                                        {
                                            line += Environment.NewLine;
                                            has_string_terminator = true;
                                        }
                                        response = ProcessLineResults.ReadMore;
                                        parse_again = true;
                                    }
                                    break;
                                }
                            default:
                                {
                                    if (missing_command_line != null)
                                    {
                                        linenumber.end = (Int16)missing_command_line;
                                        line = missing_command_text;
                                        throw hold_exception;
                                    }
                                    continue;
                                }
                        }
                    } while (parse_again);

                }
                catch (Exception err)
                {
                    messages.Add(new CompilerMessage(program, linenumber, CompilerMessage.Types.Error, 4, err.Message));
                    parsing_error = true;
                    if (!settings.ReportMultipleErrors)
                        throw new CompilerException(program.source_filename, linenumber, err.Message, line, null);
                }
            }

            if (!settings.ReportMultipleErrors)
            {
                while (cs.Depth > 1)
                    cs.Pop();
            }
            while (!cs.IsEmpty)
            {
                linenumber = cs.Pop().instruction.LineNumber;                
                messages.Add(new CompilerMessage(program, linenumber, CompilerMessage.Types.Error, 4, "Parsing error: missing `end`!"));
                if (!settings.ReportMultipleErrors)
                    throw new CompilerException(program.source_filename, linenumber, "Parsing error: missing `end`!", string.Empty, null);
                parsing_error = true;
            }
            Instructions.AddTerminator(linenumber);
            instructions.TieStubs();

            if (parsing_error && settings.ReportMultipleErrors)
            {
                this.CompilationPhase = CompilationPhases.Finished;
                throw new CompilerMultipleErrorException(messages.Where(CompilerMessage.IsError));
            }

            if (this.settings.ParsingOnly)
            {
                program.line_count = linenumber.end;
                instructions.StoreInstructionArray(this.settings.SaveTypeInformation, this.program);
                return this.program;
            }

            PhaseII();
            program.line_count = linenumber.end;
            instructions.StoreInstructionArray(this.settings.SaveTypeInformation, this.program);

            if (!settings.EnableIncrementalCompilation)
            {
                foreach(var fd in program.kernelFunctions.Values)
                    fd.metadata = null;
            }

            if (settings.ReportMultipleErrors && messages.Any(CompilerMessage.IsError))
            {
                SortErrorMessages(messages);
                this.CompilationPhase = CompilationPhases.Finished;
                throw new CompilerMultipleErrorException(messages.Where(CompilerMessage.IsError));
            }

            if (settings.PerformReductions && settings.OutputOptimizedFile)
                try
                {
                    using (var sw = Utils_II.CreateStreamWriter(this.program.GetFileName(CompiledProgram.FileTypes.CompileLog)))
                    {
                        sw.WriteLine("% " + new string('-', 70));
                        sw.WriteLine("% Intermediate code generated by the Quasar compiler");
                        sw.WriteLine("% Automatically generated at {0}.", DateTime.Now.ToString());
                        sw.WriteLine("% Please do not edit this file, as the content may automatically ");
                        sw.WriteLine("% be overwritten. This file is mainly useful for diagnostic purposes");
                        sw.WriteLine("% (e.g., for finding compiler bugs.)");
                        sw.WriteLine("% " + new string('-', 70));
                        this.program.Dump(new Formatters.NiceQILFormatter(sw, false, false));
                        sw.Close();
                    }
                    if (TransformLogger != null)
                    {
                        TransformLogger.Close();
                    }
                }
                catch (Exception)
                {
                }

            this.CompilationPhase = CompilationPhases.KernelCompilation;
            if (!settings.SkipPhaseIIIandIV)
            {
                PhaseIV(true);
            }
            this.CompilationPhase = CompilationPhases.Finished;
            int errcount = messages.Count(CompilerMessage.IsError);
            if (errcount > 0)
            {
                SortErrorMessages(messages);
                if (settings.ReportMultipleErrors)
                {
                    throw new CompilerMultipleErrorException(messages.Where(CompilerMessage.IsError));
                }
                else 
                {
                    foreach (var msg in messages.Where(CompilerMessage.IsError))
                        stdOut.WriteLine(msg.ToString());

                    throw new CompilerException(this.program.source_filename, LineNumberRange.Empty,
                        String.Format("{0} compiler errors.", errcount), String.Empty, null);
                }
            }
            else
            {
                program.timestamp_compiled = DateTime.Now;
                program.compilation_successful = true;
                return program;
            }
        }

        private static void SortErrorMessages(List<CompilerMessage> messages)
        {
            int comp_error_pos = -1;
            for(int i=0; i<messages.Count; ++i)
            {
                if(i ==0 || messages[i].source_filename != messages[i-1].source_filename || messages[i].line_number != messages[i - 1].line_number)
                    comp_error_pos = i;
                if(i > comp_error_pos && messages[i].type == CompilerMessage.Types.Error && messages[comp_error_pos].type != CompilerMessage.Types.Error)
                {
                    var buf = messages[i];
                    messages[i] = messages[comp_error_pos];
                    messages[comp_error_pos] = buf;
                }
            }
        }

        public CompiledProgram Program
        {
            get
            {
                if (program.instructions.Length <= 1)
                {
                    this.instructions.StoreInstructionArray(false, this.program);
                }
                return program;
            }
        }

        public CompiledProgram CompileFile(string moduleFileName, CompiledProgram containingProgram = null, ModuleTypes moduleType = ModuleTypes.AutoDetect)
        {
            var moduleFilenameResolved = Path.IsPathRooted(moduleFileName) || containingProgram == null ? moduleFileName : Path.Combine(containingProgram.module_path, moduleFileName);

            this.program.source_filename = moduleFileName;
            this.program.module_name = Utils.RemoveFileExtension(RuntimeSystem.GetFileName(moduleFilenameResolved, settings.OSAgnosticPathHandling));
            this.program.module_path = RuntimeSystem.GetDirectoryName(moduleFilenameResolved, settings.OSAgnosticPathHandling);
            this.program.module_type = moduleType;
            
            if (moduleType == ModuleTypes.AutoDetect)
            {
                var m = ExpressionCompiler.GetModuleImportInfo(moduleFileName);
                moduleType = m.type;                
            }

            LocalContext.fd.declaring_module = this.program.module_name;
            lock(program.pool)
                ((Dictionary<string, CompiledProgram>)program.pool)[program.module_name] = program;

            TextReader sr = null;
            if (moduleType != ModuleTypes.NativeLibrary)
            {
                if (this.customFileLoader == null)
                {
                    sr = new StreamReader(moduleFilenameResolved);
                }
                else
                {
                    try
                    {
                        var res = this.customFileLoader(containingProgram, ref moduleFileName, program.module_name, out sr);
                        if (res == CustomFileLoaderResult.ModuleFileNameResolved)
                        {
                            this.program.source_filename = moduleFileName;
                        }
                    }
                    catch (GenericCompilerException err)
                    {
                        ShowInformation((LineNumberRange)0, true, CompilerMessage.Types.Error,
                            0, "{0}", err.Message);
                        throw;
                    }
                }
            }
            if(TransformLogger != null)
                TransformLogger.SetProgram(this.program);

            try
            {
                switch (moduleType)
                {
                    case ModuleTypes.CppSourceCodeModule:
                        return CompileCppStream(sr, true);
                    case ModuleTypes.CudaSourceCodeModule:
                        return CompileCppStream(sr, false);
                    case ModuleTypes.NativeLibrary:
                        return ImportNativeLibrary(moduleFileName);
                    case ModuleTypes.SourceCodeModule:
                        return CompileStream(sr);
                    default:
                        throw new NotSupportedException();
                }
            }
            finally
            {
                if (TransformLogger != null)
                {
                    TransformLogger.Close();
                }
                if (sr != null)
                {
                    sr.Close();
                    sr.Dispose();
                }
            }
        }

        public void CompileProgram(InstructionList list)
        {
            instructions = list;

            this.enableReductions = false;
            this.autoForLoopParallelization = false;
            this.autoWhileRepeatLoopSerialization = false;
            this.autoKernelGeneration = false;
            this.autoInlining = false;
            this.showReductions = false;
            this.stack.generateException = false;
            
            if (kernelFunctionCompilers == null)
            {
                SetupKernelFunctionGenerators();
            }

            PhaseII();

            if (!settings.SkipPhaseIIIandIV)
            {
                PhaseIV(true);
            }
            this.CompilationPhase = CompilationPhases.Finished;
            instructions.StoreInstructionArray(false, this.program);

            instructions.Clear();
        }

        public static ProcessLineResults PreprocessLine(ref string line)
        {
            int idx;
            bool string_terminal = false;
            int last_idx = -1;
            while (true)
            {
                idx = line.IndexOfAny(new[] { '"', '%' }, last_idx + 1);
                if (idx == -1) break;
                switch(line[idx])
                {
                    case '"':
                        string_terminal = !string_terminal;
                        break;
                    case '%':
                        {
                            if (!string_terminal)
                            {
                                line = line.Substring(0, idx).TrimEnd(trimChars);
                                // if comment was extended with an underline '_' from end of line, 
                                // consider this as a line continuation
                                if (line.EndsWith("_"))
                                {
                                    line = line.Substring(0, line.Length - 1).TrimEnd(trimChars);
                                    return ProcessLineResults.Comment |  ProcessLineResults.ReadMore;
                                }
                                return ProcessLineResults.Comment;
                            }
                            break;
                        }
                }
                last_idx = idx;
            }

            if (line.Length == 0)
            {
                return ProcessLineResults.Empty;
            }

            if (line.EndsWith("_"))
            {
                line = line.Substring(0, line.Length - 1).TrimEnd(trimChars);
                return ProcessLineResults.ReadMore;
            }
            
            return ProcessLineResults.OK;
        }

        public CompiledProgram CompileString(string fragment)
        {
            program.module_name = String.Format("string{0:X}", fragment.GetHashCode());
            program.code_lines = fragment.Split('\n');

            return CompileStream(new StringReader(fragment));
        }
    }
}
