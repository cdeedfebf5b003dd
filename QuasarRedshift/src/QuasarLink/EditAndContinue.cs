/*
 * Checks whether a recompiled program can replace the one running in the debugger, and if so
 * builds instruction mappings for it. Update first requires both programs to import the same
 * modules in the same order, matched by source file name. It then asks GetMapping to align each
 * module pair's instructions by a windowed edit distance, with Compare deciding which instructions
 * match. The debugger gets the new program only when every module yields a mapping; otherwise one
 * error message is added and false is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Spectroscope;
using Quasar.Compiler;
using System.Diagnostics;
using Quasar.TypeSystem;
using Quasar.Tools.Algorithms;
using Quasar.Compiler.Expressions;
using Quasar.Computations;

namespace Quasar.Redshift.QuasarLink
{
  class EditAndContinue : IEqualityComparer<ICompiledProgram>, IComparer<Instruction>
  {
    public bool Update(ICompiledProgram oldProgram, ICompiledProgram newProgram, IDebugger debugger, List<CompilerMessage> messages)
    {
      // The same program object needs no mapping, so the update succeeds without touching the
      // debugger.
      if (oldProgram == newProgram)
        return true;

      // Reports the error at the current line of the first debugger context, in the module
      // declaring its function; the message is dropped if that module is not found. Always returns
      // false so callers can return its result directly.
      Func<string, bool> addErrorMsg = errorMsg =>
        {
          var declProgram = debugger.FindModule(newProgram, debugger.Contexts[0].Descriptor.declaring_module, false);
          if (declProgram != null)
            messages.Add(new CompilerMessage(declProgram, debugger.Contexts[0].LineNumber, CompilerMessage.Types.Error, 7, errorMsg));
          return false;
        };

      var oldModules = oldProgram.RecursiveDependencies.Values.Distinct().ToArray();
      var newModules = newProgram.RecursiveDependencies.Values.Distinct().ToArray();
      // Success here guarantees equal lengths and matching file order, so index i below pairs the
      // old and new version of the same module.
      if( !oldModules.SequenceEqual(newModules, this ))
        return addErrorMsg("Unable to continue: the list of module imports has been changed. Please restart the program.");

      var mappings = new Dictionary<string, int[]>();
      for (int i = 0; i < oldModules.Length; ++i)
      {
        var mapping = GetMapping(oldModules[i], newModules[i]);
        // A module with no mapping fails the whole update, since the execution position cannot be
        // carried over.
        if (mapping == null)
          return addErrorMsg("Unable to continue: the changes to module " + oldModules[i].module_name + " are too large. Please restart the program.");

        mappings.Add(oldModules[i].module_name, mapping);
      }

      debugger.UpdateProgram(newProgram, mappings);
      return true;
    }

    /// <summary>
    /// Instructions match when type, keyword and presence of data agree; expression instructions
    /// must also have equal postfix symbols one by one, so symbol lists of length 3 and 4 never
    /// match. Data of other instruction types is not inspected.
    /// </summary>
    bool Compare(Instruction a, Instruction b)
    {
      if (a.type != b.type)
        return false;
      if (a.keyword != b.keyword)
        return false;
      if((a.data == null) != (b.data == null))
        return false;

      if (a.data != null)
      {
        switch (a.type)
        {
          case InstructionTypes.II_EXPRESSION:
            var pfa = (PostFixExpression)a.data;
            var pfb = (PostFixExpression)b.data;
            if( pfa.symbols.Length != pfb.symbols.Length)
              return false;
            for (int i = 0; i < pfa.symbols.Length; ++i )
            {
              if (!ExpressionOptimizer.symbolEqualityComparer.Equals(pfa.symbols[i], pfb.symbols[i]))
                return false;
            }
            break;
        }
      }

      return true;
    }

    int IComparer<Instruction>.Compare(Instruction x, Instruction y)
    {
      // 0 signals a match and 1 a mismatch; no ordering is implied.
      return Compare(x, y) ? 0 : 1;
    }

    private int[] GetMapping(ICompiledProgram oldProgram, ICompiledProgram newProgram)
    {
      var oldInstructions = oldProgram.instructions;
      var newInstructions = newProgram.instructions;

      int endIndex;
      // Uses a window of 10 and this class as comparer; a null result means no alignment was
      // found, which Update reports as changes too large.
      var edits = Levenshtein.WindowedLevenshtein(oldInstructions, newInstructions, 10, this, out endIndex);
      if (edits == null)
        return null;

      return Levenshtein.GetMappingST(oldInstructions, newInstructions, edits);
    }

    bool IEqualityComparer<ICompiledProgram>.Equals(ICompiledProgram x, ICompiledProgram y)
    {
      // Modules are identified by source file name alone, so an edited module still counts as the
      // same import.
      return x.source_filename == y.source_filename;
    }

    int IEqualityComparer<ICompiledProgram>.GetHashCode(ICompiledProgram obj)
    {
      return obj.source_filename.GetHashCode();
    }

    [Conditional("DEBUG")]
    public static void Main(string[] args)
    {
      RuntimeSystem.Initialize();
      CompilerSystem.Initialize();

      var comp = new Compiler.Compiler(new CompilerSettings { typeEnvironment = new TypeEnvironment() }, Console.Out);
      var old = comp.CompileFile(@"Debug\slice_test.q");

      comp = new Compiler.Compiler(new CompilerSettings { typeEnvironment = new TypeEnvironment() }, Console.Out);
      var rep = comp.CompileFile(@"Debug\slice_test_insert.q");

      var baaa = new EditAndContinue();
      var edits = baaa.GetMapping(old, rep);
    }
  }
}
