using Quasar.Computations.Math;

namespace Quasar.Computations
{
	/// <summary>
	/// Complex matrix function that takes one complex matrix as an argument.
	/// </summary>
	public delegate ComplexMatrix cmtx_function_1arg(ComplexMatrix a);
}
