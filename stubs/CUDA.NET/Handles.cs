// Stand-in for CUDA.NET (GASS.CUDA.Types): plain handle and value types; no CUDA device on this machine,
// so no handle is ever filled in by a driver.
using System;
using System.Runtime.InteropServices;
using GASS.Types;

namespace GASS.CUDA
{
	/// <summary>A graphics interop resource handle (CUgraphicsResource).</summary>
	public struct CUGraphicsResource { public IntPtr Pointer; }
}

namespace GASS.CUDA.Types
{
	/// <summary>A device address.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct CUdeviceptr : IEquatable<CUdeviceptr>
	{
		public ulong Pointer;

		public CUdeviceptr(ulong pointer) { Pointer = pointer; }

		public static explicit operator CUdeviceptr(int v) { return new CUdeviceptr((ulong)v); }
		public static explicit operator CUdeviceptr(uint v) { return new CUdeviceptr(v); }
		public static explicit operator CUdeviceptr(long v) { return new CUdeviceptr((ulong)v); }
		public static explicit operator CUdeviceptr(ulong v) { return new CUdeviceptr(v); }
		public static explicit operator CUdeviceptr(IntPtr v) { return new CUdeviceptr((ulong)v.ToInt64()); }
		public static explicit operator CUdeviceptr(SizeT v) { return new CUdeviceptr((ulong)v); }
		public static explicit operator uint(CUdeviceptr v) { return (uint)v.Pointer; }
		public static explicit operator long(CUdeviceptr v) { return (long)v.Pointer; }
		public static explicit operator ulong(CUdeviceptr v) { return v.Pointer; }
		public static explicit operator IntPtr(CUdeviceptr v) { return new IntPtr((long)v.Pointer); }
		public static explicit operator UIntPtr(CUdeviceptr v) { return new UIntPtr(v.Pointer); }
		public static explicit operator SizeT(CUdeviceptr v) { return new SizeT(v.Pointer); }

		public static CUdeviceptr operator +(CUdeviceptr a, long b) { return new CUdeviceptr(a.Pointer + (ulong)b); }
		public static CUdeviceptr operator +(CUdeviceptr a, SizeT b) { return new CUdeviceptr(a.Pointer + (ulong)b); }
		public static CUdeviceptr operator -(CUdeviceptr a, long b) { return new CUdeviceptr(a.Pointer - (ulong)b); }
		public static long operator -(CUdeviceptr a, CUdeviceptr b) { return (long)(a.Pointer - b.Pointer); }
		public static bool operator ==(CUdeviceptr a, CUdeviceptr b) { return a.Pointer == b.Pointer; }
		public static bool operator !=(CUdeviceptr a, CUdeviceptr b) { return a.Pointer != b.Pointer; }
		public static bool operator ==(CUdeviceptr a, long b) { return a.Pointer == (ulong)b; }
		public static bool operator !=(CUdeviceptr a, long b) { return a.Pointer != (ulong)b; }
		public static bool operator <(CUdeviceptr a, CUdeviceptr b) { return a.Pointer < b.Pointer; }
		public static bool operator >(CUdeviceptr a, CUdeviceptr b) { return a.Pointer > b.Pointer; }
		public static bool operator <=(CUdeviceptr a, CUdeviceptr b) { return a.Pointer <= b.Pointer; }
		public static bool operator >=(CUdeviceptr a, CUdeviceptr b) { return a.Pointer >= b.Pointer; }

		public bool Equals(CUdeviceptr other) { return Pointer == other.Pointer; }
		public override bool Equals(object obj) { return obj is CUdeviceptr && ((CUdeviceptr)obj).Pointer == Pointer; }
		public override int GetHashCode() { return Pointer.GetHashCode(); }
		public override string ToString() { return "0x" + Pointer.ToString("x"); }
	}

	/// <summary>A context handle.</summary>
	public struct CUcontext { public IntPtr Pointer; }

	/// <summary>A device handle (ordinal).</summary>
	public struct CUdevice { public int Pointer; }

	/// <summary>A module handle.</summary>
	public struct CUmodule { public IntPtr Pointer; }

	/// <summary>A kernel function handle.</summary>
	public struct CUfunction { public IntPtr Pointer; }

	/// <summary>A stream handle.</summary>
	public struct CUstream { public IntPtr Pointer; }

	/// <summary>An event handle.</summary>
	public struct CUevent { public IntPtr Pointer; }

	/// <summary>A CUDA array handle.</summary>
	public struct CUarray { public IntPtr Pointer; }

	/// <summary>A texture reference handle.</summary>
	public struct CUtexref { public IntPtr Pointer; }

	/// <summary>A surface reference handle.</summary>
	public struct CUsurfref { public IntPtr Pointer; }

	/// <summary>A linker state handle.</summary>
	public struct CUlinkstate { public IntPtr Pointer; }

	/// <summary>A runtime stream handle.</summary>
	public struct cudaStream { public IntPtr Value; }

	/// <summary>Single precision complex value (cuComplex).</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct cuFloatComplex
	{
		public float real;
		public float imag;
	}

	/// <summary>Double precision complex value (cuDoubleComplex).</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct cuDoubleComplex
	{
		public double real;
		public double imag;
	}

	/// <summary>Four integers (int4).</summary>
	public struct Int4 : IEquatable<Int4>
	{
		public int x, y, z, w;

		public bool Equals(Int4 o) { return x == o.x && y == o.y && z == o.z && w == o.w; }
		public override bool Equals(object obj) { return obj is Int4 && Equals((Int4)obj); }
		public override int GetHashCode() { return ((x * 31 + y) * 31 + z) * 31 + w; }
	}
}
