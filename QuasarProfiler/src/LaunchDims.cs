using System;
using System.Linq;

namespace Quasar.Profiler
{
	/// <summary>
	/// Identifies a kernel launch: module, kernel, launch dimensions (grid x, y, z, then block
	/// x, y, z) and dynamic shared memory. Two values are equal when all of these are equal, so
	/// the type serves as a dictionary key.
	/// </summary>
	public struct LaunchDims : IEquatable<LaunchDims>
	{
		public string moduleName;
		public string kernelName;
		public int[] launchDims;
		public int sharedMemBytes;

		/// <summary>
		/// A launch of unknown size: the dimensions are zero.
		/// </summary>
		public LaunchDims(string moduleName, string kernelName)
			: this(moduleName, kernelName, new int[6], 0)
		{
		}

		public LaunchDims(string moduleName, string kernelName, int[] launchDims, int sharedMemBytes)
		{
			this.moduleName = moduleName;
			this.kernelName = kernelName;
			this.launchDims = launchDims ?? new int[6];
			this.sharedMemBytes = sharedMemBytes;
		}

		/// <summary>
		/// Threads per block.
		/// </summary>
		public int NumThreads
		{
			get { return launchDims != null && launchDims.Length >= 6 ? launchDims[3] * launchDims[4] * launchDims[5] : 0; }
		}

		/// <summary>
		/// Blocks in the grid.
		/// </summary>
		public int MaxBlockLaunchDims
		{
			get { return launchDims != null && launchDims.Length >= 3 ? launchDims[0] * launchDims[1] * launchDims[2] : 0; }
		}

		/// <summary>
		/// The threads of the whole launch per dimension (grid times block) as "x x y x z".
		/// </summary>
		public string DataSizeString
		{
			get
			{
				if (launchDims == null || launchDims.Length < 6)
					return string.Empty;
				return string.Format("{0} x {1} x {2}", launchDims[0] * launchDims[3], launchDims[1] * launchDims[4], launchDims[2] * launchDims[5]);
			}
		}

		/// <summary>
		/// The grid size as "x x y x z".
		/// </summary>
		public string GridSizeString
		{
			get { return FormatDims(0); }
		}

		/// <summary>
		/// The block size as "x x y x z".
		/// </summary>
		public string BlockSizeString
		{
			get { return FormatDims(3); }
		}

		private string FormatDims(int offset)
		{
			if (launchDims == null || launchDims.Length < offset + 3)
				return string.Empty;
			return string.Format("{0} x {1} x {2}", launchDims[offset], launchDims[offset + 1], launchDims[offset + 2]);
		}

		public bool Equals(LaunchDims other)
		{
			return moduleName == other.moduleName && kernelName == other.kernelName &&
				sharedMemBytes == other.sharedMemBytes &&
				(launchDims ?? new int[0]).SequenceEqual(other.launchDims ?? new int[0]);
		}

		public override bool Equals(object obj)
		{
			return obj is LaunchDims && Equals((LaunchDims) obj);
		}

		public override int GetHashCode()
		{
			int hash = (moduleName ?? "").GetHashCode() * 31 + (kernelName ?? "").GetHashCode();
			hash = hash * 31 + sharedMemBytes;
			if (launchDims != null)
				foreach (int d in launchDims)
					hash = hash * 31 + d;
			return hash;
		}

		public override string ToString()
		{
			return string.Format("{0}.{1} <<<{2}; {3}>>>", moduleName, kernelName, GridSizeString, BlockSizeString);
		}
	}
}
