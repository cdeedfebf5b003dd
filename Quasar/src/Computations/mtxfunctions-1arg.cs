using Quasar.Computations.Math;

namespace Quasar.Computations
{
	/// <summary>
	/// Matrix function that takes one matrix as an argument.
	/// </summary>
	public delegate Matrix mtx_function_1arg(Matrix a);
}
