using System;
using System.Linq;
using System.Runtime.InteropServices;
using Quasar.Computations.Runtime;

namespace Quasar.Computations
{
    /// <summary>
    /// Various unsafe helper operations.
    /// </summary>
    public static unsafe class Unsafe
    {
        #region Memory copy

        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        static extern void Win32CopyMemory(IntPtr dest, IntPtr src, IntPtr count);

        /// <summary>
        /// Copies numBytes bytes from srcPtr to tgtPtr. On Windows this goes to kernel32
        /// RtlMoveMemory. Elsewhere it copies 4 bytes at a time and then the 0-3 remaining bytes one
        /// by one. Example: 10 bytes gives two int copies and two byte copies. Zero or negative
        /// numBytes copies nothing on the managed path.
        /// </summary>
        unsafe public static void UnsafeCopyMemory(IntPtr tgtPtr, IntPtr srcPtr, int numBytes)
        {
            if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Windows)
            {
                Win32CopyMemory(tgtPtr, srcPtr, new IntPtr(numBytes)); 
                return;
            }

            // Int reads and writes here assume both pointers are usable for 4-byte access.
            int* src = (int*)srcPtr.ToPointer();
            int* tgt = (int*)tgtPtr.ToPointer();

            int i = 0;

            while (numBytes > 3)
            {
                *(tgt + i) = *(src + i);
                numBytes -= 4;
                i++;
            }

            // i counts ints copied, so i * 4 is the byte offset where the tail starts.
            byte* restSrc = ((byte*)src) + i * 4;
            byte* restTgt = ((byte*)tgt) + i * 4;
            i = 0;

            while (numBytes > 0)
            {
                *(restTgt + i) = *(restSrc + i);
                numBytes--;
                i++;
            }
        }

        /// <summary>
        /// Same as the int overload, but the count is a long. The word index i is still an int.
        /// </summary>
        unsafe public static void UnsafeCopyMemory(IntPtr tgtPtr, IntPtr srcPtr, long numBytes)
        {
            if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Windows)
            {
                Win32CopyMemory(tgtPtr, srcPtr, new IntPtr(numBytes));
                return;
            }

            int* src = (int*)srcPtr.ToPointer();
            int* tgt = (int*)tgtPtr.ToPointer();

            int i = 0;

            while (numBytes >= 4)
            {
                *(tgt + i) = *(src + i);
                numBytes -= 4L;
                i++;
            }

            byte* restSrc = ((byte*)src) + i * 4;
            byte* restTgt = ((byte*)tgt) + i * 4;
            i = 0;

            while (numBytes > 0)
            {
                *(restTgt + i) = *(restSrc + i);
                numBytes--;
                i++;
            }
        }

        /// <summary>
        /// Much faster memcpy from https://stackoverflow.com/questions/537573/how-to-quickly-copy-a-byte-array.
        /// </summary>
        unsafe public static void UnsafeCopyMemory(System.Array tgtArray, int tgtOffset, System.Array srcArray, int srcOffset, int numBytes)
        {
            // Buffer.BlockCopy only accepts arrays of primitive element types. Offsets and count
            // are in bytes, not elements.
            if (tgtArray.GetType().GetElementType().IsPrimitive && srcArray.GetType().GetElementType().IsPrimitive)
            {
                Buffer.BlockCopy(srcArray, srcOffset, tgtArray, tgtOffset, numBytes);
                return;
            }

            // Both arrays must stay pinned until the raw copy ends, so that their addresses stay
            // stable.
            GCHandle tgtHandle = GCHandle.Alloc(tgtArray, GCHandleType.Pinned);
            GCHandle srcHandle = GCHandle.Alloc(srcArray, GCHandleType.Pinned);

            // The offsets are added as bytes to the pinned base address.
            UnsafeCopyMemory(new IntPtr(tgtHandle.AddrOfPinnedObject().ToInt64() + tgtOffset), new IntPtr(srcHandle.AddrOfPinnedObject().ToInt64() + srcOffset), numBytes);
            srcHandle.Free();
            tgtHandle.Free();
        }

        /// <summary>
        /// Returns the number of bytes a System.Array has taken up in memory.
        /// </summary>
        public static int ByteLength(System.Array array)
        {
            // Uses the marshaled element size, which can differ from the managed size for some
            // types.
            return Marshal.SizeOf(array.GetType().GetElementType()) * array.Length;
        }

        /// <summary>
        /// Zeros numBytes bytes in 4-byte words, then zeros the 0-3 remaining bytes. Example: 7
        /// bytes gives one int write and three byte writes.
        /// </summary>
        unsafe public static void UnsafeZeroMemory(IntPtr tgtPtr, int numBytes)
        {
            int* tgt = (int*)tgtPtr.ToPointer();

            int i = 0;

            while (numBytes > 3)
            {
                *(tgt + i) = 0;
                numBytes -= 4;
                i++;
            }

            byte* restTgt = ((byte*)tgt) + i * 4;
            i = 0;

            while (numBytes > 0)
            {
                *(restTgt + i) = 0;
                numBytes--;
                i++;
            }
        }

        /// <summary>
        /// Zeros in 8-byte words, then the 0-7 remaining bytes. Example: 20 bytes gives two long
        /// writes and four byte writes.
        /// </summary>
        unsafe public static void UnsafeZeroMemory(IntPtr tgtPtr, long numBytes)
        {
            long* tgt = (long*)tgtPtr.ToPointer();

            int i = 0;

            while (numBytes > 7)
            {
                *(tgt + i) = 0;
                numBytes -= 8;
                i++;
            }

            byte* restTgt = ((byte*)tgt) + i * 8;
            i = 0;

            while (numBytes > 0)
            {
                *(restTgt + i) = 0;
                numBytes--;
                i++;
            }
        }

        #endregion

        #region Bit operations

        /// <summary>
        /// Counts the number of bits set in a 32-bit unsigned integer.
        /// </summary>
        public static int CountBits(UInt32 v)
        {
            // SWAR popcount. Each step sums bit counts over wider fields: 2 bits, then 4, then 8.
            // The multiply gathers the byte sums into the top byte. Example: 0xFF gives 8.
            v = v - ((v >> 1) & 0x55555555);
            v = (v & 0x33333333) + ((v >> 2) & 0x33333333);
            return (int)((((v + (v >> 4)) & 0xF0F0F0F) * 0x1010101) >> 24);
        }

        /// <summary>
        /// Returns the index of the most significant bit set in v.
        /// </summary>
        public static int GetMSB(UInt32 v)
        {
            // Counts shifts until v is zero. Example: v = 8 takes four shifts, giving 3. v = 0
            // returns -1.
            int msb = 0;

            while (v > 0)
            {
                v >>= 1;
                msb++;
            }

            return msb - 1;
        }

        /// <summary>
        /// Returns the index of the least significant bit set in v.
        /// </summary>
        public static int GetLSB(UInt32 v)
        {
            // Without this check the loop below would never end for zero.
            if (v == 0)
                return -1;

            int lsb = 0;

            while ((v & 1) == 0)
            {
                v >>= 1;
                lsb++;
            }

            return lsb;
        }

        /// <summary>
        /// Returns the index of the most significant bit set in v.
        /// </summary>
        public static int GetMSB(UInt64 v)
        {
            // 64-bit version. v = 0 returns -1.
            int msb = 0;

            while (v > 0)
            {
                v >>= 1;
                msb++;
            }

            return msb - 1;
        }

        /// <summary>
        /// Returns the index of the least significant bit set in v.
        /// </summary>
        public static int GetLSB(UInt64 v)
        {
            if (v == 0)
                return -1;

            int lsb = 0;

            while ((v & 1) == 0)
            {
                v >>= 1;
                lsb++;
            }

            return lsb;
        }

        #endregion
    }
}
