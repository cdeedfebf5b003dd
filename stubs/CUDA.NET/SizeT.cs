// Stand-in for CUDA.NET (GASS.Types.SizeT): a plain size_t value; no CUDA device on this machine.
using System;

namespace GASS.Types
{
	/// <summary>A native size_t value with the conversions and arithmetic the callers use.</summary>
	public struct SizeT : IComparable<SizeT>, IEquatable<SizeT>
	{
		private ulong value;

		public SizeT(int value) { this.value = (ulong)value; }
		public SizeT(uint value) { this.value = value; }
		public SizeT(long value) { this.value = (ulong)value; }
		public SizeT(ulong value) { this.value = value; }
		public SizeT(IntPtr value) { this.value = (ulong)value.ToInt64(); }
		public SizeT(UIntPtr value) { this.value = value.ToUInt64(); }

		public static implicit operator SizeT(int v) { return new SizeT(v); }
		public static implicit operator SizeT(uint v) { return new SizeT(v); }
		public static implicit operator SizeT(long v) { return new SizeT(v); }
		public static implicit operator SizeT(ulong v) { return new SizeT(v); }
		public static implicit operator SizeT(IntPtr v) { return new SizeT(v); }
		public static implicit operator SizeT(UIntPtr v) { return new SizeT(v); }
		public static implicit operator ulong(SizeT v) { return v.value; }
		public static explicit operator int(SizeT v) { return (int)v.value; }
		public static explicit operator uint(SizeT v) { return (uint)v.value; }
		public static explicit operator long(SizeT v) { return (long)v.value; }
		public static implicit operator IntPtr(SizeT v) { return new IntPtr((long)v.value); }
		public static implicit operator UIntPtr(SizeT v) { return new UIntPtr(v.value); }

		public static SizeT operator +(SizeT a, SizeT b) { return new SizeT(a.value + b.value); }
		public static SizeT operator -(SizeT a, SizeT b) { return new SizeT(a.value - b.value); }
		public static SizeT operator *(SizeT a, SizeT b) { return new SizeT(a.value * b.value); }
		public static SizeT operator /(SizeT a, SizeT b) { return new SizeT(a.value / b.value); }
		public static bool operator ==(SizeT a, SizeT b) { return a.value == b.value; }
		public static bool operator !=(SizeT a, SizeT b) { return a.value != b.value; }
		public static bool operator <(SizeT a, SizeT b) { return a.value < b.value; }
		public static bool operator >(SizeT a, SizeT b) { return a.value > b.value; }
		public static bool operator <=(SizeT a, SizeT b) { return a.value <= b.value; }
		public static bool operator >=(SizeT a, SizeT b) { return a.value >= b.value; }

		public int CompareTo(SizeT other) { return value.CompareTo(other.value); }
		public bool Equals(SizeT other) { return value == other.value; }
		public override bool Equals(object obj) { return obj is SizeT && ((SizeT)obj).value == value; }
		public override int GetHashCode() { return value.GetHashCode(); }
		public override string ToString() { return value.ToString(); }
	}
}
