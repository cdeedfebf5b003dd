/*
 * Records the compiler's transform work as an indented UTF-8 XML document held in memory, then
 * writes it to the program's compile-log file. The writer is created on the first BeginKernel or
 * BeginFunction call. Kernel, function, pass and branch calls then open and close nested elements,
 * and Close ends the root elements, flushes the writer and saves the file. Active only gates the
 * XML output; the list of successful passes is kept regardless and is reset at each kernel or
 * function start. OpenXml reads the finished document back and works only after Close.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Quasar.Compiler.CodeFactory;

namespace Quasar.Compiler.Interactivity
{
    public class TransformLogger : ITransformLogger, IDisposable
    {
        /// <summary>
        /// Holds the whole log. It stays open after the writer closes because
        /// XmlWriterSettings.CloseOutput defaults to false, which lets Close and OpenXml read it
        /// back.
        /// </summary>
        private System.IO.MemoryStream memStream;
        private XmlWriter writer;
        private List<string> successfulPasses = new List<string>();
        private CompiledProgram program;
        private string currentPassName;
        private Computations.PlatformTargets currentTargetPlatform;
        /// <summary>
        /// Stops Close from ending the root elements twice, and lets OpenXml check that the log is
        /// complete.
        /// </summary>
        private bool isClosed;

        public TransformLogger()
        {
            this.Active = true;
        }

        public void Dispose()
        {
            // Dispose does not call Close, so a log that is still open at this point is never
            // written to the file.
            this.successfulPasses = null;
            this.program = null;
            if (this.writer != null)
            {
                this.writer.Dispose();
                this.writer = null;
            }
            if (this.memStream != null)
            {
                this.memStream.Dispose();
                this.memStream = null;
            }
        }

        /// <summary>
        /// Leaves quasar and compile-log open for Close to end, while compiler-info and module-info
        /// are closed at once. module-info is written only if SetProgram ran before the first Begin
        /// call.
        /// </summary>
        void Initialize()
        {
            XmlWriterSettings xmlSettings = new XmlWriterSettings()
            {
                Indent = true,
                IndentChars = "  ",
                Encoding = Encoding.UTF8
            };
            memStream = new System.IO.MemoryStream();
            writer = XmlWriter.Create(memStream, xmlSettings);
            writer.WriteStartElement("quasar");
            writer.WriteStartElement("compile-log");
            writer.WriteStartElement("compiler-info");
            writer.WriteAttributeString("build-date", RuntimeSystem.GetBuildDate().ToString());
            writer.WriteEndElement();
            if (program != null)
            {
                writer.WriteStartElement("module-info");
                writer.WriteAttributeString("module-name", program.module_name);
                writer.WriteAttributeString("src", program.source_filename);
                writer.WriteEndElement();
            }
        }

        public void Close()
        {
            if (writer != null && !this.isClosed)
            {
                // These two end elements match the compile-log and quasar elements opened in
                // Initialize, so any kernel, function or pass elements must already be closed.
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.Close();
                if (program != null)
                {
                    // GetBuffer returns the stream's internal array, which can be longer than the
                    // data, so only Length bytes are written; FileMode.Create replaces an existing
                    // log.
                    using (System.IO.FileStream fileStream = new System.IO.FileStream(
                        program.GetFileName(CompiledProgram.FileTypes.CompileLog),
                        System.IO.FileMode.Create, System.IO.FileAccess.Write))
                        fileStream.Write(memStream.GetBuffer(), 0, (int)memStream.Length);
                }
                this.isClosed = true;
            }
        }

        public bool Active { get; set; }

        public void BeginKernel(string kernelName, string contextName, Quasar.TypeSystem.FunctionTypes functionType, LineNumberRange lineNumber)
        {
            if (writer == null) Initialize();
            // Each Begin call and its matching End call must see the same Active value; toggling
            // it in between leaves an element open or writes an end element with no matching
            // start.
            if (Active)
            {
                writer.WriteStartElement("kernel");
                writer.WriteAttributeString("name", kernelName);
                writer.WriteAttributeString("context-name", contextName);
                writer.WriteAttributeString("line-start", lineNumber.start.ToString());
                writer.WriteAttributeString("line-end", lineNumber.end.ToString());
                writer.WriteAttributeString("function-type", functionType.ToString());
            }
            // Because of this clear, SuccessfulPasses covers only the passes since the latest
            // kernel or function start.
            this.successfulPasses.Clear();
        }
        public void EndKernel()
        {
            if (Active)
            {
                writer.WriteEndElement();
            }
        }
        public void BeginFunction(string functionName, string contextName, string description, string reference, LineNumberRange lineNumber)
        {
            if (writer == null) Initialize();
            if (Active)
            {
                writer.WriteStartElement("function");
                writer.WriteAttributeString("name", functionName);
                writer.WriteAttributeString("context-name", contextName);
                if (!String.IsNullOrEmpty(description))
                    writer.WriteAttributeString("desc", description);
                if (!String.IsNullOrEmpty(reference))
                    writer.WriteAttributeString("ref", reference);
                writer.WriteAttributeString("line-start", lineNumber.start.ToString());
                writer.WriteAttributeString("line-end", lineNumber.end.ToString());
            }
            this.successfulPasses.Clear();
        }
        public void EndFunction()
        {
            if (Active)
            {
                writer.WriteEndElement();
            }
        }

        public void BeginPass(string passName, string description, Computations.PlatformTargets targetPlatform)
        {
            // Unlike BeginKernel and BeginFunction, this does not create the writer, so when
            // Active is set a kernel or function must already have been started.
            if (Active)
            {
                writer.WriteStartElement("pass");
                writer.WriteAttributeString("name", passName);
                writer.WriteAttributeString("platform", Utils_II.GetDescription(targetPlatform));
                if (!String.IsNullOrEmpty(description))
                    writer.WriteElementString("desc", description);
            }
            // Kept for EndPass, which names the pass in the success list without being given the
            // name again.
            currentPassName = passName;
            currentTargetPlatform = targetPlatform;
        }

        public void EndPass(bool result, CodeBlock codeBlock)
        {
            if (Active)
            {
                writer.WriteElementString("result", result.ToString());
                if (codeBlock != null)
                    writer.WriteElementString("code", codeBlock.ToString(0, false));
                writer.WriteEndElement();
            }
            // Success is recorded even when Active is false; for example, pass "Inline" on CPU is
            // stored as "Inline (CPU)".
            if (result) 
                this.successfulPasses.Add(String.Format("{0} ({1})", 
                    currentPassName, 
                    FormatPlatformName(currentTargetPlatform)));
        }
        public void BeginBranch()
        {
            if (Active)
            {
                // Each branch is a sequence inside one parallel element: calling BeginBranch,
                // NextBranch and EndBranch yields a parallel element holding two sequences.
                writer.WriteStartElement("parallel");
                writer.WriteStartElement("sequence");
            }
        }
        public void NextBranch()
        {
            if (Active)
            {
                writer.WriteEndElement();
                writer.WriteStartElement("sequence");
            }
        }
        public void EndBranch()
        {
            if (Active)
            {
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
        public void Log(string text)
        {
            if (Active)
                writer.WriteElementString("log", text);
        }
        public void Log(string format, params object[] args)
        {
            // Formatting happens before the Active check, so it runs even when nothing is written.
            this.Log(String.Format(format, args));
        }
        public void WriteSchematics(string schematics)
        {
            if (Active)
                writer.WriteElementString("schematics", schematics);
        }

        /// <summary>
        /// Returns the live list, so callers see later additions and the clear at the next kernel
        /// or function start.
        /// </summary>
        public IEnumerable<string> SuccessfulPasses { get { return successfulPasses; } }

        public void SetProgram(CompiledProgram program)
        { this.program = program; }

        public static string FormatPlatformName(Computations.PlatformTargets platformTargets)
        {
            // HasFlag with the combined value is true only when both bits are set. It must
            // therefore come before the single-flag checks, which would also match CPU|GPU. Values
            // with neither flag fall back to the enum's text.
            if (platformTargets.HasFlag(Computations.PlatformTargets.CPU | Computations.PlatformTargets.GPU))
                return "CPU+GPU";
            else  if (platformTargets.HasFlag(Computations.PlatformTargets.CPU))
                return "CPU";
            else if (platformTargets.HasFlag(Computations.PlatformTargets.GPU))
                return "GPU";
            else
                return platformTargets.ToString();
        }

        public System.Xml.XmlDocument OpenXml()
        {
            if (!isClosed) throw new InvalidOperationException("TransformLogger.OpenXml: not closed yet!");

            // Rewinds because writing left the position at the end, and Load then parses the whole
            // buffered log.
            memStream.Position = 0;
            XmlDocument doc = new XmlDocument();
            doc.Load(memStream);
           
            return doc;
        }
    }
}
