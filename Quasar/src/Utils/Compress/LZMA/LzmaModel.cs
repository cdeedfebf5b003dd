namespace Quasar.Utils.Compress.LZMA
{
    /// <summary>
    /// The LZMA constants and the adaptive probability model shared by encoder and decoder.
    /// </summary>
    internal sealed class LzmaModel
    {
        public const int NumStates = 12;
        public const int MatchMinLen = 2;
        public const int MatchMaxLen = MatchMinLen + 8 + 8 + 256 - 1;     // 273
        public const int NumLenToPosStates = 4;
        public const int NumPosSlotBits = 6;
        public const int StartPosModelIndex = 4;
        public const int EndPosModelIndex = 14;
        public const int NumFullDistances = 1 << (EndPosModelIndex >> 1);   // 128
        public const int NumAlignBits = 4;
        public const int PosStatesMax = 1 << 4;

        // length coder layout: choice, choice2, low[16][8], mid[16][8], high[256]
        public const int LenChoice = 0;
        public const int LenChoice2 = 1;
        public const int LenLow = 2;
        public const int LenMid = LenLow + (PosStatesMax << 3);
        public const int LenHigh = LenMid + (PosStatesMax << 3);
        public const int LenProbs = LenHigh + 256;

        public readonly int lc, lp, pb;
        public readonly ushort[] isMatch = RangeCoder.NewProbs(NumStates << 4);
        public readonly ushort[] isRep = RangeCoder.NewProbs(NumStates);
        public readonly ushort[] isRepG0 = RangeCoder.NewProbs(NumStates);
        public readonly ushort[] isRepG1 = RangeCoder.NewProbs(NumStates);
        public readonly ushort[] isRepG2 = RangeCoder.NewProbs(NumStates);
        public readonly ushort[] isRep0Long = RangeCoder.NewProbs(NumStates << 4);
        public readonly ushort[] posSlot = RangeCoder.NewProbs(NumLenToPosStates << NumPosSlotBits);
        public readonly ushort[] posSpecial = RangeCoder.NewProbs(NumFullDistances - EndPosModelIndex + 1);
        public readonly ushort[] align = RangeCoder.NewProbs(1 << NumAlignBits);
        public readonly ushort[] matchLen = RangeCoder.NewProbs(LenProbs);
        public readonly ushort[] repLen = RangeCoder.NewProbs(LenProbs);
        public readonly ushort[] literal;

        public LzmaModel(int lc, int lp, int pb)
        {
            this.lc = lc;
            this.lp = lp;
            this.pb = pb;
            literal = RangeCoder.NewProbs(0x300 << (lc + lp));
        }

        /// <summary>
        /// Offset of the literal coder for the byte at position pos that follows prevByte.
        /// </summary>
        public int LiteralOffset(long pos, byte prevByte)
        {
            return 0x300 * (int)((((uint)pos & ((1u << lp) - 1)) << lc) + ((uint)prevByte >> (8 - lc)));
        }

        public static int UpdateChar(int state) { return state < 4 ? 0 : state < 10 ? state - 3 : state - 6; }
        public static int UpdateMatch(int state) { return state < 7 ? 7 : 10; }
        public static int UpdateRep(int state) { return state < 7 ? 8 : 11; }
        public static int UpdateShortRep(int state) { return state < 7 ? 9 : 11; }

        public static int LenToPosState(int len)
        {
            len -= MatchMinLen;
            return len < NumLenToPosStates ? len : NumLenToPosStates - 1;
        }

        /// <summary>
        /// Decodes the properties byte (lc + 9 lp + 45 pb) and the dictionary size.
        /// </summary>
        public static void ParseProperties(byte[] properties, out int lc, out int lp, out int pb, out uint dictionarySize)
        {
            if (properties == null || properties.Length < 5)
                throw new System.ArgumentException("LZMA: 5 property bytes expected.");
            int d = properties[0];
            if (d >= 9 * 5 * 5)
                throw new System.ArgumentException("LZMA: invalid properties.");
            lc = d % 9;
            d /= 9;
            lp = d % 5;
            pb = d / 5;
            dictionarySize = 0;
            for (int i = 0; i < 4; i++)
                dictionarySize |= (uint)properties[1 + i] << (i * 8);
        }
    }
}
