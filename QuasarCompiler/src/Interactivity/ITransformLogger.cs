using System;
using System.Collections.Generic;
using System.Xml;
using Quasar.Compiler.CodeFactory;
using Quasar.Computations;
using Quasar.Compiler.Frontends.Cpp;
using Quasar.TypeSystem;

namespace Quasar.Compiler.Interactivity
{
    public interface ITransformLogger : IDisposable
    {
		/// <summary>
		/// Completely closes the log, dumping out its data
		/// </summary>
        void Close();

        /// <summary>
        /// Toggles log on/off
        /// </summary>
        bool Active { get; set; }

        /// <summary>
        /// Creates a new kernel context in the logger
        /// </summary>
        void BeginKernel(string kernelName, string contextName, FunctionTypes functionType, LineNumberRange lineNumber);
        /// <summary>
        /// Closes the context opened by the matching BeginKernel, so calls must pair up.
        /// </summary>
        void EndKernel();
        void BeginFunction(string functionName, string contextName, string description, string reference, LineNumberRange lineNumber);
        /// <summary>
        /// Closes the context opened by the matching BeginFunction.
        /// </summary>
        void EndFunction();

        /// <summary>
        /// Creates a new pass or branch in the logger
        /// </summary>
        void BeginPass(string passName, string description, PlatformTargets targetPlatform);
        /// <summary>
        /// Closes the current pass or branch, with the stored result flag
        /// </summary>
        void EndPass(bool result, CodeBlock codeBlock);

        /// <summary>
        /// Indicates the start of a series of branches
        /// </summary>
        void BeginBranch();
        /// <summary>
        /// Splits to a new branch
        /// </summary>
        void NextBranch();
        /// <summary>
        /// End the branch series
        /// </summary>
        void EndBranch();

        /// <summary>
        /// Plain text overload, so the text is not parsed as a format string and braces in it are
        /// safe.
        /// </summary>
        void Log(string text);
        /// <summary>
        /// Composite format string with arguments, as in string.Format.
        /// </summary>
        void Log(string format, params object[] args);
        void WriteSchematics(string schematics);

        /// <summary>
        /// All passes that terminated succesfully in order, formatted in CamelCase
        /// </summary>
        IEnumerable<string> SuccessfulPasses { get; }

        void SetProgram(CompiledProgram program);

        /// <summary>
        /// Returns the log contents as an XML document.
        /// </summary>
        XmlDocument OpenXml();
    }

}
