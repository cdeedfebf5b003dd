namespace Quasar.Computations
{
	/// <summary>
	/// Return type inference delegate.
	/// </summary>
	public delegate QValue TypeInferenceDelegate(QValue[] args);
}
