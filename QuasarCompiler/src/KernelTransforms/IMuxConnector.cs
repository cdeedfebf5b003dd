/*
 * Declares a boolean transform from an array of kernel transform data to one.
 */
namespace Quasar.Compiler.KernelTransforms
{
	public interface IMuxConnector
	{
  	  	bool Transform(KernelTransformData[] inKtd, out Quasar.Compiler.KernelTransforms.KernelTransformData outKtd);
	}
}
