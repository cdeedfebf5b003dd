namespace Quasar.Utils.Compress.LZMA
{
    using System;
    using System.IO;

    /// <summary>
    /// LZMA decoder. SetDecoderProperties takes the 5 property bytes written by
    /// Encoder.WriteCoderProperties; Code then decompresses the stream that follows.
    /// </summary>
    public class Decoder : ISetDecoderProperties
    {
        private int lc = 3, lp = 0, pb = 2;
        private uint dictionarySize = 1 << 22;

        public void SetDecoderProperties(byte[] properties)
        {
            LzmaModel.ParseProperties(properties, out lc, out lp, out pb, out dictionarySize);
        }

        /// <summary>
        /// Decompresses from inStream into outStream. outSize is the number of bytes to produce;
        /// -1 decodes up to the end marker. inSize is informative (the compressed length).
        /// </summary>
        public void Code(Stream inStream, Stream outStream, Int64 inSize, Int64 outSize, ICodeProgress progress)
        {
            var model = new LzmaModel(lc, lp, pb);
            var rc = new RangeDecoder();
            long inStart = inStream.CanSeek ? inStream.Position : 0;
            rc.Init(inStream);

            // sliding window (at least 4 KB, never larger than the output when that is known)
            long windowSize = Math.Max(dictionarySize, 1u << 12);
            if (outSize >= 0)
                windowSize = Math.Max(1, Math.Min(windowSize, outSize));
            byte[] window = new byte[windowSize];
            int windowPos = 0;
            int flushed = 0;

            uint posStateMask = (1u << pb) - 1;
            int state = 0;
            uint rep0 = 0, rep1 = 0, rep2 = 0, rep3 = 0;
            long pos = 0;
            byte prevByte = 0;
            long nextProgress = 1 << 20;

            Func<uint, byte> getByte = dist =>
            {
                long i = windowPos - dist - 1;
                if (i < 0)
                    i += window.Length;
                return window[i];
            };
            Action<byte> putByte = b =>
            {
                window[windowPos++] = b;
                if (windowPos == window.Length)
                {
                    outStream.Write(window, flushed, windowPos - flushed);
                    windowPos = 0;
                    flushed = 0;
                }
            };

            while (outSize < 0 || pos < outSize)
            {
                int posState = (int)(pos & posStateMask);
                if (rc.DecodeBit(model.isMatch, (state << 4) + posState) == 0)
                {
                    // literal
                    int offset = model.LiteralOffset(pos, prevByte);
                    uint symbol = 1;
                    if (state >= 7)
                    {
                        uint matchByte = getByte(rep0);
                        do
                        {
                            uint matchBit = (matchByte >> 7) & 1;
                            matchByte <<= 1;
                            uint bit = rc.DecodeBit(model.literal, offset + (int)(((1 + matchBit) << 8) + symbol));
                            symbol = (symbol << 1) | bit;
                            if (matchBit != bit)
                                break;
                        }
                        while (symbol < 0x100);
                    }
                    while (symbol < 0x100)
                        symbol = (symbol << 1) | rc.DecodeBit(model.literal, offset + (int)symbol);
                    prevByte = (byte)symbol;
                    putByte(prevByte);
                    pos++;
                    state = LzmaModel.UpdateChar(state);
                    continue;
                }

                int len;
                if (rc.DecodeBit(model.isRep, state) == 1)
                {
                    if (pos == 0)
                        throw new InvalidDataException("LZMA: corrupted data (repeat before any data).");
                    if (rc.DecodeBit(model.isRepG0, state) == 0)
                    {
                        if (rc.DecodeBit(model.isRep0Long, (state << 4) + posState) == 0)
                        {
                            // short rep: one byte at distance rep0
                            if (rep0 >= pos)
                                throw new InvalidDataException("LZMA: corrupted data (distance beyond the data).");
                            state = LzmaModel.UpdateShortRep(state);
                            prevByte = getByte(rep0);
                            putByte(prevByte);
                            pos++;
                            continue;
                        }
                    }
                    else
                    {
                        uint dist;
                        if (rc.DecodeBit(model.isRepG1, state) == 0)
                            dist = rep1;
                        else
                        {
                            if (rc.DecodeBit(model.isRepG2, state) == 0)
                                dist = rep2;
                            else
                            {
                                dist = rep3;
                                rep3 = rep2;
                            }
                            rep2 = rep1;
                        }
                        rep1 = rep0;
                        rep0 = dist;
                    }
                    len = DecodeLength(rc, model.repLen, posState);
                    state = LzmaModel.UpdateRep(state);
                }
                else
                {
                    rep3 = rep2;
                    rep2 = rep1;
                    rep1 = rep0;
                    len = DecodeLength(rc, model.matchLen, posState);
                    state = LzmaModel.UpdateMatch(state);
                    uint posSlot = rc.DecodeTree(model.posSlot, LzmaModel.LenToPosState(len) << LzmaModel.NumPosSlotBits, LzmaModel.NumPosSlotBits);
                    if (posSlot < LzmaModel.StartPosModelIndex)
                        rep0 = posSlot;
                    else
                    {
                        int numDirectBits = (int)(posSlot >> 1) - 1;
                        rep0 = (2 | (posSlot & 1)) << numDirectBits;
                        if (posSlot < LzmaModel.EndPosModelIndex)
                            rep0 += rc.DecodeReverseTree(model.posSpecial, (int)(rep0 - posSlot - 1), numDirectBits);
                        else
                        {
                            rep0 += rc.DecodeDirectBits(numDirectBits - LzmaModel.NumAlignBits) << LzmaModel.NumAlignBits;
                            rep0 += rc.DecodeReverseTree(model.align, 0, LzmaModel.NumAlignBits);
                        }
                    }
                    if (rep0 == 0xFFFFFFFF)
                        break;  // end marker
                }

                if (rep0 >= pos || rep0 >= window.Length)
                    throw new InvalidDataException("LZMA: corrupted data (distance beyond the data).");
                for (int i = 0; i < len && (outSize < 0 || pos < outSize); i++)
                {
                    prevByte = getByte(rep0);
                    putByte(prevByte);
                    pos++;
                }

                if (progress != null && pos >= nextProgress)
                {
                    progress.SetProgress(inStream.CanSeek ? inStream.Position - inStart : -1, pos);
                    nextProgress = pos + (1 << 20);
                }
            }
            if (windowPos > flushed)
                outStream.Write(window, flushed, windowPos - flushed);
            if (progress != null)
                progress.SetProgress(inStream.CanSeek ? inStream.Position - inStart : -1, pos);
        }

        private static int DecodeLength(RangeDecoder rc, ushort[] probs, int posState)
        {
            if (rc.DecodeBit(probs, LzmaModel.LenChoice) == 0)
                return LzmaModel.MatchMinLen + (int)rc.DecodeTree(probs, LzmaModel.LenLow + (posState << 3), 3);
            if (rc.DecodeBit(probs, LzmaModel.LenChoice2) == 0)
                return LzmaModel.MatchMinLen + 8 + (int)rc.DecodeTree(probs, LzmaModel.LenMid + (posState << 3), 3);
            return LzmaModel.MatchMinLen + 16 + (int)rc.DecodeTree(probs, LzmaModel.LenHigh, 8);
        }
    }
}
