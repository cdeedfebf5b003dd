/*
 * Holds what a modular transform's Process receives: the framework, the schematics to change, a
 * context provider, a logger and the kernel-fusion settings. The constructor sets every field
 * except requireFusion, which starts true. All fields stay public and can be changed.
 */
using Quasar.Compiler;
using Quasar.Compiler.FunctionTransforms;
using Quasar.Compiler.Interactivity;

namespace Quasar.Compiler.ModularTransforms
{
	public class ModularTransformData
	{
		public ModularOptimizationFw mfw;
		public Schematics schematics;
		public IContextProvider contextProvider;
		public ITransformLogger log;
		public int maxFusions;
		public KernelFusionStrategy fusionStrategy;
		public bool requireFusion = true;

		public ModularTransformData(ModularOptimizationFw mfw, Schematics schematics, IContextProvider contextProvider, ITransformLogger log, int maxFusions, KernelFusionStrategy kernelFusionStrategy)
		{
			this.mfw = mfw;
			this.schematics = schematics;
			this.contextProvider = contextProvider;
			this.log = log;
			this.maxFusions = maxFusions;
			fusionStrategy = kernelFusionStrategy;
		}
	}
}
