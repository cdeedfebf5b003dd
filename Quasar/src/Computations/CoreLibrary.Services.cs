using System;
using System.Collections.Generic;
using System.IO;

namespace Quasar.Computations
{
    public static partial class CoreLibrary
    {
        /// <summary>
        /// The writer that library functions print to: slot 6 of the runtime context when a host
        /// (IDE, debugger) has set one, the console otherwise.
        /// </summary>
        public static TextWriter StdOut
        {
            get { return RuntimeSystem.GetThreadPoolObj<TextWriter>(6) ?? Console.Out; }
        }

        /// <summary>
        /// Resolves the name of a file a library function writes: a relative name is taken
        /// relative to the runtime's current directory (RuntimeSystem.CurrentDirectory), like mkdir
        /// and dir do.
        /// </summary>
        public static void AdjustSavingDirectory(ref string fileName)
        {
            if (!string.IsNullOrEmpty(fileName) && !Path.IsPathRooted(fileName))
                fileName = Path.Combine(RuntimeSystem.CurrentDirectory, fileName);
        }

        /// <summary>
        /// Returns the resolved name of a file a library function writes (see
        /// AdjustSavingDirectory(ref string)).
        /// </summary>
        public static string AdjustSavingDirectory(string fileName)
        {
            AdjustSavingDirectory(ref fileName);
            return fileName;
        }

        /// <summary>
        /// Locates an input file for a library function: a name that does not exist as given is
        /// looked up in the program, Quasar and module directories (RuntimeSystem.LocateFile).
        /// On success fileName holds the full path; otherwise FileNotFoundException is thrown,
        /// naming the function and the directories searched.
        /// </summary>
        public static void LocateFileService(ref string fileName, string functionName)
        {
            var searched = new List<string>();
            RuntimeSystem.LocateFileDirs foundInDir;
            if (!RuntimeSystem.LocateFile(ref fileName, ref searched, RuntimeSystem.LocateFileDirs.All, out foundInDir))
                throw new FileNotFoundException(string.Format("{0}: file '{1}' not found! Searched in:\n{2}", functionName, fileName, string.Join("\n", searched)), fileName);
        }
    }
}
