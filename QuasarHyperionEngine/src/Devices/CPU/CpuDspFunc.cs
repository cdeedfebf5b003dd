using System;

namespace Quasar.HyperionEngine.Devices.CPU
{
	/// <summary>
	/// Converts raw buffers element by element; count elements are read and written, so both
	/// buffers must hold at least count items and must not overlap in a way that overwrites unread
	/// source.
	/// </summary>
	public static class CpuDspFunc
	{
		public static unsafe void UnsafeConvertDoubleToFloat(IntPtr dstPtr, IntPtr srcPtr, int count)
		{
			float* dst = (float*)dstPtr.ToPointer();
			double* src = (double*)srcPtr.ToPointer();
			
			for (int i = 0; i < count; i++)
				dst[i] = (float)src[i];
		}
		
		/// <summary>
		/// Reads each float as its bit pattern and builds a 16-bit half by shifting, truncating the
		/// low 13 mantissa bits rather than rounding.
		/// </summary>
		public static unsafe void UnsafeConvertFloatToHalf(IntPtr dstPtr, IntPtr srcPtr, int count)
		{
			ushort* dst = (ushort*)dstPtr.ToPointer();
			uint* src = (uint*)srcPtr.ToPointer();
			
			for (int i = 0; i < count; i++)
			{
				uint x = src[i];
				
				uint u = x & 0x7FFFFFFF;			// determine unsigned (_u)
			    uint s = x & 0x80000000;			// determine sign bit (_s)
			    uint m = x & 0x7F800000;			// determine exponent
		
			    u >>= 13;							// scale the magnitude by the exponent-adjustment
			    s >>= 16;							// shift sign bit from bit-32 down to bit-16
		
				// Moves the exponent bias from 127 to 15; after the 13-bit shift that is 112 <<
				// 10, i.e. 0x1C000.
				u -= 0x0001C000;					// re-bias		    
			    // Results below the smallest normal half become zero, so half subnormals are never
			    // produced.
			    u = (m < 0x38800000) ? 0 : u;		// flash underflow to zero
			    // Large magnitudes, including infinity and NaN, clamp to 0x7BFF, the largest
			    // finite half, instead of producing infinity.
			    u = (m > 0x47000000) ? 0x7BFF : u;  // cap overflow (+max)
			    u = (m == 0) ? 0 : u;				// explicit zero check
			    
			    u |= s;								// re-apply the sign 
				
				dst[i] = (ushort)u;
			}
		}
		
		
		// half -> float
		public static unsafe void UnsafeConvertHalfToFloat(IntPtr dstPtr, IntPtr srcPtr, int count)
		{
			float* dst = (float*)dstPtr.ToPointer();
			ushort* src = (ushort*)srcPtr.ToPointer();
			
			for (int i = 0; i < count; i++)
			{
				uint x = src[i];
				
				uint u = x & 0x7FFFU;		// determine unsigned (_u)
			    uint s = x & 0x8000U;		// determine sign bit (_s)
			    uint m = x & 0x7C00U;		// determine exponent
		
			    u <<= 13;					// scale the magnitude by the exponent-adjustment
			    s <<= 16;					// shift sign bit from bit-16 up to bit-32
		
				// Adds 112 << 23 to restore the float exponent bias; half 1.0 (0x3C00) becomes
				// 0x07800000 + 0x38000000 = 0x3F800000.
				u += 0x38000000U;			// re-bias
				// A zero exponent field maps to signed zero, so half subnormals read back as zero.
				u = (m == 0) ? 0 : u;		// explicit zero
			    u |= s;						// re-apply the sign
				
				((uint*)dst)[i] = u;
			}
		}
	}
}
