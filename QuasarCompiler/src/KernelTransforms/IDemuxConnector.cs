/*
 * Declares a boolean transform from one kernel transform data to an array.
 */
namespace Quasar.Compiler.KernelTransforms
{
	public interface IDemuxConnector
	{
	   	bool Transform(KernelTransformData inKtd, out Quasar.Compiler.KernelTransforms.KernelTransformData[] outKtd);
	}
}
