namespace Quasar.Utils.Compress.LZMA
{
    using System;
    using System.IO;

    /// <summary>
    /// The binary range coder of LZMA: bits are coded with adaptive 11-bit probabilities, or
    /// directly (probability 1/2).
    /// </summary>
    internal static class RangeCoder
    {
        public const int NumBitModelTotalBits = 11;
        public const uint BitModelTotal = 1 << NumBitModelTotalBits;
        public const int NumMoveBits = 5;
        public const uint TopValue = 1 << 24;

        /// <summary>
        /// A fresh probability table (every bit equally likely).
        /// </summary>
        public static ushort[] NewProbs(int count)
        {
            var probs = new ushort[count];
            for (int i = 0; i < count; i++)
                probs[i] = (ushort)(BitModelTotal >> 1);
            return probs;
        }
    }

    internal sealed class RangeEncoder
    {
        private Stream stream;
        private ulong low;
        private uint range;
        private byte cache;
        private long cacheSize;
        private long written;

        public void Init(Stream stream)
        {
            this.stream = stream;
            low = 0;
            range = 0xFFFFFFFF;
            cache = 0;
            cacheSize = 1;
            written = 0;
        }

        /// <summary>
        /// Bytes written so far (the pending bytes excluded).
        /// </summary>
        public long BytesWritten { get { return written; } }

        private void ShiftLow()
        {
            if ((uint)low < 0xFF000000 || (uint)(low >> 32) == 1)
            {
                byte temp = cache;
                do
                {
                    stream.WriteByte((byte)(temp + (low >> 32)));
                    written++;
                    temp = 0xFF;
                }
                while (--cacheSize != 0);
                cache = (byte)((uint)low >> 24);
            }
            cacheSize++;
            low = (uint)low << 8;
        }

        public void EncodeBit(ushort[] probs, int index, uint bit)
        {
            uint prob = probs[index];
            uint bound = (range >> RangeCoder.NumBitModelTotalBits) * prob;
            if (bit == 0)
            {
                range = bound;
                probs[index] = (ushort)(prob + ((RangeCoder.BitModelTotal - prob) >> RangeCoder.NumMoveBits));
            }
            else
            {
                low += bound;
                range -= bound;
                probs[index] = (ushort)(prob - (prob >> RangeCoder.NumMoveBits));
            }
            while (range < RangeCoder.TopValue)
            {
                range <<= 8;
                ShiftLow();
            }
        }

        public void EncodeDirectBits(uint value, int numBits)
        {
            for (int i = numBits - 1; i >= 0; i--)
            {
                range >>= 1;
                if (((value >> i) & 1) != 0)
                    low += range;
                if (range < RangeCoder.TopValue)
                {
                    range <<= 8;
                    ShiftLow();
                }
            }
        }

        /// <summary>
        /// Codes numBits bits of symbol, most significant first, in a binary tree of probabilities
        /// starting at offset (the tree uses entries offset+1 .. offset+2^numBits-1).
        /// </summary>
        public void EncodeTree(ushort[] probs, int offset, int numBits, uint symbol)
        {
            uint m = 1;
            for (int i = numBits - 1; i >= 0; i--)
            {
                uint bit = (symbol >> i) & 1;
                EncodeBit(probs, offset + (int)m, bit);
                m = (m << 1) | bit;
            }
        }

        /// <summary>
        /// As EncodeTree, least significant bit first.
        /// </summary>
        public void EncodeReverseTree(ushort[] probs, int offset, int numBits, uint symbol)
        {
            uint m = 1;
            for (int i = 0; i < numBits; i++)
            {
                uint bit = symbol & 1;
                EncodeBit(probs, offset + (int)m, bit);
                m = (m << 1) | bit;
                symbol >>= 1;
            }
        }

        public void Flush()
        {
            for (int i = 0; i < 5; i++)
                ShiftLow();
        }
    }

    internal sealed class RangeDecoder
    {
        private Stream stream;
        private uint range;
        private uint code;

        public void Init(Stream stream)
        {
            this.stream = stream;
            range = 0xFFFFFFFF;
            code = 0;
            if (ReadByte() != 0)
                throw new InvalidDataException("LZMA: corrupted data (invalid range coder start).");
            for (int i = 0; i < 4; i++)
                code = (code << 8) | ReadByte();
            if (code == range)
                throw new InvalidDataException("LZMA: corrupted data (invalid range coder start).");
        }

        private uint ReadByte()
        {
            int b = stream.ReadByte();
            if (b < 0)
                throw new InvalidDataException("LZMA: unexpected end of the compressed data.");
            return (uint)b;
        }

        public uint DecodeBit(ushort[] probs, int index)
        {
            uint prob = probs[index];
            uint bound = (range >> RangeCoder.NumBitModelTotalBits) * prob;
            uint bit;
            if (code < bound)
            {
                range = bound;
                probs[index] = (ushort)(prob + ((RangeCoder.BitModelTotal - prob) >> RangeCoder.NumMoveBits));
                bit = 0;
            }
            else
            {
                range -= bound;
                code -= bound;
                probs[index] = (ushort)(prob - (prob >> RangeCoder.NumMoveBits));
                bit = 1;
            }
            if (range < RangeCoder.TopValue)
            {
                range <<= 8;
                code = (code << 8) | ReadByte();
            }
            return bit;
        }

        public uint DecodeDirectBits(int numBits)
        {
            uint result = 0;
            for (int i = 0; i < numBits; i++)
            {
                range >>= 1;
                uint t = (code - range) >> 31;
                code -= range & (t - 1);
                result = (result << 1) | (1 - t);
                if (range < RangeCoder.TopValue)
                {
                    range <<= 8;
                    code = (code << 8) | ReadByte();
                }
            }
            return result;
        }

        public uint DecodeTree(ushort[] probs, int offset, int numBits)
        {
            uint m = 1;
            for (int i = 0; i < numBits; i++)
                m = (m << 1) | DecodeBit(probs, offset + (int)m);
            return m - (1u << numBits);
        }

        public uint DecodeReverseTree(ushort[] probs, int offset, int numBits)
        {
            uint m = 1, symbol = 0;
            for (int i = 0; i < numBits; i++)
            {
                uint bit = DecodeBit(probs, offset + (int)m);
                m = (m << 1) | bit;
                symbol |= bit << i;
            }
            return symbol;
        }
    }
}
