namespace Quasar.Utils.Compress.LZMA
{
    using System;
    using System.IO;

    /// <summary>
    /// LZMA encoder. It writes the standard LZMA bit stream (readable by any LZMA decoder given
    /// the properties from WriteCoderProperties); matches are found with hash chains and chosen
    /// greedily with one step of lookahead.
    /// </summary>
    public class Encoder : ISetCoderProperties, IWriteCoderProperties
    {
        private const int HashBits = 20;
        private const int MaxChainLength = 64;

        private int lc = 3, lp = 0, pb = 2;
        private uint dictionarySize = 1 << 22;
        private int numFastBytes = 64;
        private bool writeEndMark = false;

        private LzmaModel model;
        private RangeEncoder rc;
        private byte[] data;
        private int[] head, chain;
        private int state;
        private uint rep0, rep1, rep2, rep3;

        /// <summary>
        /// Selects the default settings: 4 MB dictionary, lc=3, lp=0, pb=2, no end marker.
        /// </summary>
        public void SetDefaultCoderProperties()
        {
            lc = 3;
            lp = 0;
            pb = 2;
            dictionarySize = 1 << 22;
            numFastBytes = 64;
            writeEndMark = false;
        }

        public void SetCoderProperties(CoderPropID[] propIDs, object[] properties)
        {
            for (int i = 0; i < propIDs.Length; i++)
            {
                object value = properties[i];
                switch (propIDs[i])
                {
                    case CoderPropID.DictionarySize:
                        int size = Convert.ToInt32(value);
                        if (size < 1 << 12 || size > 1 << 30)
                            throw new ArgumentOutOfRangeException("properties", "LZMA: dictionary size out of range.");
                        dictionarySize = (uint)size;
                        break;
                    case CoderPropID.PosStateBits:
                        pb = CheckRange(Convert.ToInt32(value), 0, 4);
                        break;
                    case CoderPropID.LitContextBits:
                        lc = CheckRange(Convert.ToInt32(value), 0, 8);
                        break;
                    case CoderPropID.LitPosBits:
                        lp = CheckRange(Convert.ToInt32(value), 0, 4);
                        break;
                    case CoderPropID.NumFastBytes:
                        numFastBytes = CheckRange(Convert.ToInt32(value), 5, LzmaModel.MatchMaxLen);
                        break;
                    case CoderPropID.EndMarker:
                        writeEndMark = Convert.ToBoolean(value);
                        break;
                }
            }
        }

        private static int CheckRange(int value, int min, int max)
        {
            if (value < min || value > max)
                throw new ArgumentOutOfRangeException("properties", string.Format("LZMA: property value {0} outside {1}..{2}.", value, min, max));
            return value;
        }

        /// <summary>
        /// Writes the 5 property bytes: (pb * 5 + lp) * 9 + lc, then the dictionary size.
        /// </summary>
        public void WriteCoderProperties(Stream outStream)
        {
            outStream.WriteByte((byte)((pb * 5 + lp) * 9 + lc));
            for (int i = 0; i < 4; i++)
                outStream.WriteByte((byte)(dictionarySize >> (8 * i)));
        }

        /// <summary>
        /// Compresses inStream (inSize bytes, or up to its end when -1) into outStream. outSize is
        /// not used by the encoder.
        /// </summary>
        public void Code(Stream inStream, Stream outStream, Int64 inSize, Int64 outSize, ICodeProgress progress)
        {
            data = ReadInput(inStream, inSize);
            model = new LzmaModel(lc, lp, pb);
            rc = new RangeEncoder();
            rc.Init(outStream);
            head = new int[1 << HashBits];
            for (int i = 0; i < head.Length; i++)
                head[i] = -1;
            chain = new int[data.Length];
            state = 0;
            rep0 = rep1 = rep2 = rep3 = 0;
            uint posStateMask = (1u << pb) - 1;
            long nextProgress = 1 << 20;

            int pos = 0;
            while (pos < data.Length)
            {
                int posState = (int)(pos & posStateMask);
                int repLen = pos > rep0 ? MatchLength(pos, (int)rep0 + 1) : 0;
                int dist;
                int len = FindMatch(pos, out dist);

                if (repLen >= LzmaModel.MatchMinLen && repLen + 1 >= len)
                {
                    EncodeRep0(posState, repLen);
                    Advance(ref pos, repLen);
                }
                else if (len >= 3 && (len > 3 || dist < (1 << 14)))
                {
                    // one step of lookahead: a clearly longer match at the next byte wins
                    int nextDist;
                    int nextLen = len < numFastBytes && pos + 1 < data.Length ? FindMatch(pos + 1, out nextDist) : 0;
                    if (nextLen > len + 1)
                    {
                        EncodeLiteralOrShortRep(pos, posState);
                        Advance(ref pos, 1);
                    }
                    else
                    {
                        EncodeMatch(posState, (uint)dist, len);
                        Advance(ref pos, len);
                    }
                }
                else
                {
                    EncodeLiteralOrShortRep(pos, posState);
                    Advance(ref pos, 1);
                }

                if (progress != null && pos >= nextProgress)
                {
                    progress.SetProgress(pos, rc.BytesWritten);
                    nextProgress = pos + (1 << 20);
                }
            }

            if (writeEndMark)
            {
                int posState = (int)(pos & posStateMask);
                rc.EncodeBit(model.isMatch, (state << 4) + posState, 1);
                rc.EncodeBit(model.isRep, state, 0);
                EncodeLength(model.matchLen, LzmaModel.MatchMinLen, posState);
                EncodeDistance(0xFFFFFFFF, LzmaModel.MatchMinLen);
            }
            rc.Flush();
            if (progress != null)
                progress.SetProgress(data.Length, rc.BytesWritten);
            data = null;
            head = chain = null;
        }

        private static byte[] ReadInput(Stream inStream, long inSize)
        {
            using (var buffer = new MemoryStream())
            {
                byte[] block = new byte[1 << 16];
                long remaining = inSize < 0 ? long.MaxValue : inSize;
                while (remaining > 0)
                {
                    int n = inStream.Read(block, 0, (int)Math.Min(block.Length, remaining));
                    if (n <= 0)
                        break;
                    buffer.Write(block, 0, n);
                    remaining -= n;
                }
                return buffer.ToArray();
            }
        }

        #region Match finding

        private int Hash(int pos)
        {
            uint key = (uint)(data[pos] | (data[pos + 1] << 8) | (data[pos + 2] << 16));
            return (int)((key * 2654435761u) >> (32 - HashBits));
        }

        private void Insert(int pos)
        {
            if (pos + 2 >= data.Length)
                return;
            int h = Hash(pos);
            chain[pos] = head[h];
            head[h] = pos;
        }

        private void Advance(ref int pos, int count)
        {
            for (int i = 0; i < count; i++)
                Insert(pos + i);
            pos += count;
        }

        /// <summary>
        /// Length of the common run at pos and pos - distance (at most MatchMaxLen).
        /// </summary>
        private int MatchLength(int pos, int distance)
        {
            int max = Math.Min(LzmaModel.MatchMaxLen, data.Length - pos);
            int len = 0;
            while (len < max && data[pos + len] == data[pos + len - distance])
                len++;
            return len;
        }

        /// <summary>
        /// The longest earlier match of at least 3 bytes within the dictionary (0 when none), and
        /// its LZMA distance (offset - 1).
        /// </summary>
        private int FindMatch(int pos, out int dist)
        {
            dist = 0;
            if (pos + 2 >= data.Length)
                return 0;
            int bestLen = 0;
            int candidate = head[Hash(pos)];
            for (int depth = 0; candidate >= 0 && depth < MaxChainLength; depth++)
            {
                int offset = pos - candidate;
                if (offset > dictionarySize)
                    break;
                if (bestLen == 0 || (pos + bestLen < data.Length && data[candidate + bestLen] == data[pos + bestLen]))
                {
                    int len = MatchLength(pos, offset);
                    if (len > bestLen)
                    {
                        bestLen = len;
                        dist = offset - 1;
                        if (len >= numFastBytes)
                            break;
                    }
                }
                candidate = chain[candidate];
            }
            return bestLen >= 3 ? bestLen : 0;
        }

        #endregion

        #region Coding

        private void EncodeLiteralOrShortRep(int pos, int posState)
        {
            byte current = data[pos];
            if (pos > rep0 && data[pos - rep0 - 1] == current)
            {
                // short rep: the byte at distance rep0
                rc.EncodeBit(model.isMatch, (state << 4) + posState, 1);
                rc.EncodeBit(model.isRep, state, 1);
                rc.EncodeBit(model.isRepG0, state, 0);
                rc.EncodeBit(model.isRep0Long, (state << 4) + posState, 0);
                state = LzmaModel.UpdateShortRep(state);
                return;
            }

            rc.EncodeBit(model.isMatch, (state << 4) + posState, 0);
            int offset = model.LiteralOffset(pos, pos > 0 ? data[pos - 1] : (byte)0);
            uint symbol = current;
            uint context = 1;
            if (state >= 7)
            {
                uint matchByte = data[pos - rep0 - 1];
                bool same = true;
                for (int i = 7; i >= 0; i--)
                {
                    uint bit = (symbol >> i) & 1;
                    int index = (int)context;
                    if (same)
                    {
                        uint matchBit = (matchByte >> i) & 1;
                        index += (int)((1 + matchBit) << 8);
                        same = matchBit == bit;
                    }
                    rc.EncodeBit(model.literal, offset + index, bit);
                    context = (context << 1) | bit;
                }
            }
            else
                rc.EncodeTree(model.literal, offset, 8, symbol);
            state = LzmaModel.UpdateChar(state);
        }

        private void EncodeRep0(int posState, int len)
        {
            rc.EncodeBit(model.isMatch, (state << 4) + posState, 1);
            rc.EncodeBit(model.isRep, state, 1);
            rc.EncodeBit(model.isRepG0, state, 0);
            rc.EncodeBit(model.isRep0Long, (state << 4) + posState, 1);
            EncodeLength(model.repLen, len, posState);
            state = LzmaModel.UpdateRep(state);
        }

        private void EncodeMatch(int posState, uint dist, int len)
        {
            rc.EncodeBit(model.isMatch, (state << 4) + posState, 1);
            rc.EncodeBit(model.isRep, state, 0);
            EncodeLength(model.matchLen, len, posState);
            EncodeDistance(dist, len);
            rep3 = rep2;
            rep2 = rep1;
            rep1 = rep0;
            rep0 = dist;
            state = LzmaModel.UpdateMatch(state);
        }

        private void EncodeLength(ushort[] probs, int len, int posState)
        {
            uint l = (uint)(len - LzmaModel.MatchMinLen);
            if (l < 8)
            {
                rc.EncodeBit(probs, LzmaModel.LenChoice, 0);
                rc.EncodeTree(probs, LzmaModel.LenLow + (posState << 3), 3, l);
            }
            else if (l < 16)
            {
                rc.EncodeBit(probs, LzmaModel.LenChoice, 1);
                rc.EncodeBit(probs, LzmaModel.LenChoice2, 0);
                rc.EncodeTree(probs, LzmaModel.LenMid + (posState << 3), 3, l - 8);
            }
            else
            {
                rc.EncodeBit(probs, LzmaModel.LenChoice, 1);
                rc.EncodeBit(probs, LzmaModel.LenChoice2, 1);
                rc.EncodeTree(probs, LzmaModel.LenHigh, 8, l - 16);
            }
        }

        private void EncodeDistance(uint dist, int len)
        {
            uint posSlot = GetPosSlot(dist);
            rc.EncodeTree(model.posSlot, LzmaModel.LenToPosState(len) << LzmaModel.NumPosSlotBits, LzmaModel.NumPosSlotBits, posSlot);
            if (posSlot < LzmaModel.StartPosModelIndex)
                return;
            int footerBits = (int)(posSlot >> 1) - 1;
            uint baseVal = (2 | (posSlot & 1)) << footerBits;
            uint reduced = dist - baseVal;
            if (posSlot < LzmaModel.EndPosModelIndex)
                rc.EncodeReverseTree(model.posSpecial, (int)(baseVal - posSlot - 1), footerBits, reduced);
            else
            {
                rc.EncodeDirectBits(reduced >> LzmaModel.NumAlignBits, footerBits - LzmaModel.NumAlignBits);
                rc.EncodeReverseTree(model.align, 0, LzmaModel.NumAlignBits, reduced & ((1u << LzmaModel.NumAlignBits) - 1));
            }
        }

        private static uint GetPosSlot(uint dist)
        {
            if (dist < 4)
                return dist;
            int n = 31;
            while ((dist >> n) == 0)
                n--;
            return (uint)(n << 1) | ((dist >> (n - 1)) & 1);
        }

        #endregion
    }
}
