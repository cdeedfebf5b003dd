/*
 * Defines a serializable exception that carries only a message, and sets the assembly version to
 * 1.0 with automatically generated build and revision numbers.
 */
using System;
using System.Reflection;
using Quasar.Compiler.Expressions;
using Mono.Options;
using Quasar.Utils;

[assembly: AssemblyVersion ("1.0.*")]
namespace Quasar.Compiler
{
    [Serializable]
    public class CompilationAbortedException : Exception
    {
        public CompilationAbortedException(string msg) : base(msg) { }
    }
}
