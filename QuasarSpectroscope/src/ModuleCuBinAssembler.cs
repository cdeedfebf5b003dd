using System;
using System.Diagnostics;
using System.IO;
using GASS.CUDA;
using Quasar.Compiler;
using Quasar.Computations;

namespace Quasar.Spectroscope
{
    /// <summary>
    /// Assembles the PTX code of a module into a CUDA binary (cubin) for the GPU of a computation
    /// engine, with ptxas of the CUDA toolkit.
    /// </summary>
    internal sealed class ModuleCuBinAssembler
    {
        private readonly IComputationEngine engine;

        public ModuleCuBinAssembler(IComputationEngine engine)
        {
            this.engine = engine;
        }

        /// <summary>
        /// Writes cubinFile for the compute capability of the engine's current device; the output
        /// of ptxas goes to the console. Throws when the engine has no CUDA device or ptxas fails.
        /// </summary>
        public void AssembleModule(string ptxFile, string cubinFile)
        {
            object cudaObj;
            CUDA cuda;
            if (!engine.QueryProperty(EngineProperties.CUDAContext, 0, out cudaObj) || (cuda = cudaObj as CUDA) == null)
                throw new InvalidOperationException("Assembling PTX code requires a CUDA computation engine!");

            Version computeCapability = cuda.CurrentDevice.ComputeCapability;
            ProcessStartInfo psi = new ProcessStartInfo("ptxas", string.Format("-arch=sm_{0}{1} -o \"{2}\" \"{3}\"",
                computeCapability.Major, computeCapability.Minor, cubinFile, ptxFile));
            psi.WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(ptxFile));

            using (Process process = Utils_II.InvokeProcess(psi, Console.Out, true))
            {
                if (process.ExitCode != 0)
                    throw new ApplicationException(string.Format("ptxas failed with exit code {0} for {1}", process.ExitCode, ptxFile));
            }
        }
    }
}
