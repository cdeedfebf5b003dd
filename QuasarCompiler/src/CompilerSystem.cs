/*
 * Runs one-time setup for the compiler, fixing the thread culture, loading configuration tied to
 * this assembly and setting shell script permissions, and reports whether LLVM is available.
 */
using System.IO;
using System.Globalization;
using System.Threading;
using System.Linq;


namespace Quasar.Compiler
{
    public static class CompilerSystem
    {
        static bool isInitialized = false;
        public static void Initialize()
        {
            if (isInitialized)//Already initialized
                    return;
            isInitialized = true;

            
            // Using en-US makes number and date formatting on this thread the same whatever the
            // machine's locale.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

            ConfigurationSystem.LoadConfigurationFile(typeof(CompilerSystem).Assembly, "Quasar.Properties", "Quasar.config.xml");

            Utils_II.AutoSetShellScriptPermissions();

        }

        public static bool HasLLVMInstalled
        {
            get
            {
                // Only Windows is checked, for llvm_shared.dll in a DLL search directory; other
                // platforms report true.
                if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Windows)
                    return RuntimeSystem.GetDllSearchDirectories().Any(dir => File.Exists(Path.Combine(dir, "llvm_shared.dll")));
                else return true;
            }
        }
    }
}
