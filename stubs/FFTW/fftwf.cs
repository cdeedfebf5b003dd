// Stands in for the fftwf class of the FFTW .NET wrapper (single precision): the members the project
// calls, as P/Invoke to Debian's libfftw3f.so.3 (and libfftw3f_threads.so.3 for the thread functions).
// The callers (Quasar: Quasar.Computations.CPU, QuasarHyperionEngine: Quasar.HyperionEngine.Devices.CPU) each declare their own
// internal fftw_direction / fftw_flags enums, so the planner methods take any enum and pass its value on.
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Single precision FFTW planner and executor.
/// </summary>
public static class fftwf
{
	const string Lib = "libfftw3f.so.3";
	const string ThreadsLib = "libfftw3f_threads.so.3";

	[DllImport(Lib, EntryPoint = "fftwf_plan_dft")]
	static extern IntPtr plan_dft(int rank, int[] n, IntPtr input, IntPtr output, int sign, uint flags);

	[DllImport(Lib, EntryPoint = "fftwf_plan_many_dft")]
	static extern IntPtr plan_many_dft(int rank, int[] n, int howmany, IntPtr input, IntPtr inembed, int istride, int idist,
		IntPtr output, IntPtr onembed, int ostride, int odist, int sign, uint flags);

	[DllImport(Lib, EntryPoint = "fftwf_plan_dft_r2c")]
	static extern IntPtr plan_dft_r2c(int rank, int[] n, IntPtr input, IntPtr output, uint flags);

	[DllImport(Lib, EntryPoint = "fftwf_plan_many_dft_r2c")]
	static extern IntPtr plan_many_dft_r2c(int rank, int[] n, int howmany, IntPtr input, IntPtr inembed, int istride, int idist,
		IntPtr output, IntPtr onembed, int ostride, int odist, uint flags);

	[DllImport(Lib, EntryPoint = "fftwf_plan_dft_c2r")]
	static extern IntPtr plan_dft_c2r(int rank, int[] n, IntPtr input, IntPtr output, uint flags);

	[DllImport(Lib, EntryPoint = "fftwf_plan_many_dft_c2r")]
	static extern IntPtr plan_many_dft_c2r(int rank, int[] n, int howmany, IntPtr input, IntPtr inembed, int istride, int idist,
		IntPtr output, IntPtr onembed, int ostride, int odist, uint flags);

	/// <summary>Runs a plan on the arrays it was made for.</summary>
	[DllImport(Lib, EntryPoint = "fftwf_execute")]
	public static extern void execute(IntPtr plan);

	/// <summary>Frees a plan.</summary>
	[DllImport(Lib, EntryPoint = "fftwf_destroy_plan")]
	public static extern void destroy_plan(IntPtr plan);

	/// <summary>Sets up thread support; nonzero on success.</summary>
	[DllImport(ThreadsLib, EntryPoint = "fftwf_init_threads")]
	public static extern int init_threads();

	/// <summary>Sets the number of threads of the plans made next.</summary>
	[DllImport(ThreadsLib, EntryPoint = "fftwf_plan_with_nthreads")]
	public static extern void plan_with_nthreads(int nthreads);

	/// <summary>Frees the thread support.</summary>
	[DllImport(ThreadsLib, EntryPoint = "fftwf_cleanup_threads")]
	public static extern void cleanup_threads();

	/// <summary>Plans a complex-to-complex transform of rank dimensions n.</summary>
	public static IntPtr dft<TDir, TFlags>(int rank, int[] n, IntPtr input, IntPtr output, TDir direction, TFlags flags)
		where TDir : struct, Enum where TFlags : struct, Enum
	{
		return Check(plan_dft(rank, n, input, output, Convert.ToInt32(direction), Convert.ToUInt32(flags)));
	}

	/// <summary>Plans howmany complex-to-complex transforms with the given strides and distances.</summary>
	public static IntPtr many_dft<TDir, TFlags>(int rank, int[] n, int howmany, IntPtr input, IntPtr inembed, int istride, int idist,
		IntPtr output, IntPtr onembed, int ostride, int odist, TDir direction, TFlags flags)
		where TDir : struct, Enum where TFlags : struct, Enum
	{
		return Check(plan_many_dft(rank, n, howmany, input, inembed, istride, idist, output, onembed, ostride, odist,
			Convert.ToInt32(direction), Convert.ToUInt32(flags)));
	}

	/// <summary>Plans a real-to-complex transform.</summary>
	public static IntPtr dft_r2c<TFlags>(int rank, int[] n, IntPtr input, IntPtr output, TFlags flags) where TFlags : struct, Enum
	{
		return Check(plan_dft_r2c(rank, n, input, output, Convert.ToUInt32(flags)));
	}

	/// <summary>Plans howmany real-to-complex transforms.</summary>
	public static IntPtr many_dft_r2c<TFlags>(int rank, int[] n, int howmany, IntPtr input, IntPtr inembed, int istride, int idist,
		IntPtr output, IntPtr onembed, int ostride, int odist, TFlags flags) where TFlags : struct, Enum
	{
		return Check(plan_many_dft_r2c(rank, n, howmany, input, inembed, istride, idist, output, onembed, ostride, odist, Convert.ToUInt32(flags)));
	}

	/// <summary>Plans a complex-to-real transform.</summary>
	public static IntPtr dft_c2r<TFlags>(int rank, int[] n, IntPtr input, IntPtr output, TFlags flags) where TFlags : struct, Enum
	{
		return Check(plan_dft_c2r(rank, n, input, output, Convert.ToUInt32(flags)));
	}

	/// <summary>Plans howmany complex-to-real transforms.</summary>
	public static IntPtr many_dft_c2r<TFlags>(int rank, int[] n, int howmany, IntPtr input, IntPtr inembed, int istride, int idist,
		IntPtr output, IntPtr onembed, int ostride, int odist, TFlags flags) where TFlags : struct, Enum
	{
		return Check(plan_many_dft_c2r(rank, n, howmany, input, inembed, istride, idist, output, onembed, ostride, odist, Convert.ToUInt32(flags)));
	}

	static IntPtr Check(IntPtr plan)
	{
		if (plan == IntPtr.Zero)
			throw new InvalidOperationException("FFTW could not create a plan for this transform");
		return plan;
	}
}
