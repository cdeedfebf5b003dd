/*
 * Base class: Process takes the shared transform data and returns a bool.
 */
using Quasar.Compiler;

namespace Quasar.Compiler.ModularTransforms
{
	public abstract class ModularTransformBase
	{
		public abstract bool Process(ModularTransformData mtd);
	}
}
