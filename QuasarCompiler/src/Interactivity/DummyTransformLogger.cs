/*
 * Implements the transform logger interface with members that do nothing, so compilation can run
 * without producing a log. SuccessfulPasses is always empty, Active is a stored flag that no
 * member reads, and OpenXml returns a new empty XmlDocument rather than a recorded log.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Quasar.Compiler.Interactivity
{
    public class DummyTransformLogger : Interactivity.ITransformLogger, IDisposable
    {
        public DummyTransformLogger()
        { }

        public void Close()
        { }

        public bool Active { get; set; }

        public void BeginKernel(string kernelName, string contextName, TypeSystem.FunctionTypes functionType, LineNumberRange lineNumber)
        { }

        public void EndKernel()
        { }

        public void BeginFunction(string functionName, string contextName, string description, string reference, LineNumberRange lineNumber)
        { }

        public void EndFunction()
        { }
        public void BeginPass(string passName, string description, Computations.PlatformTargets targetPlatform)
        { }

        public void EndPass(bool result, CodeFactory.CodeBlock codeBlock)
        { }

        public void BeginBranch()
        { }
        public void NextBranch()
        { }
        public void EndBranch()
        { }

        public void Log(string text)
        { }

        public void Log(string format, params object[] args)
        { }

        public void WriteSchematics(string schematics)
        { }

        /// <summary>
        /// yield break makes this an empty sequence on every read.
        /// </summary>
        public IEnumerable<string> SuccessfulPasses { get { yield break; } }

        public void SetProgram(CompiledProgram program)
        { }

        public void Dispose()
        { }

        public System.Xml.XmlDocument OpenXml()
        { return new System.Xml.XmlDocument(); }
    }
}
