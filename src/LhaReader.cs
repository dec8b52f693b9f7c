using System;
using System.Collections.Generic;
using System.IO;

namespace MBMPlayer
{
    public static class LhaReader
    {
        public class LhaEntry
        {
            public string PackMethod { get; set; } = "";
            public int PackedLength { get; set; }
            public int Length { get; set; }
            public string Name { get; set; } = "";
            public byte[] Data { get; set; } = Array.Empty<byte>();
        }

        public static List<LhaEntry> Read(byte[] data)
        {
            void Chk(int position, int length)
            {
                if (position < 0 || length < 0 || (long)position + length > data.Length) throw new InvalidDataException("LHA: read out of bounds");
            }

            byte U8(int position) { Chk(position, 1); return data[position]; }
            int U16(int position) { Chk(position, 2); return data[position] | (data[position + 1] << 8); }
            int U32(int position) { Chk(position, 4); return data[position] | (data[position + 1] << 8) | (data[position + 2] << 16) | (data[position + 3] << 24); }
            string Str(int position, int length) { Chk(position, length); var c = new char[length]; for (int i = 0; i < length; i++) c[i] = (char)data[position + i]; return new string(c); }

            int position0 = 0;
            var result = new List<LhaEntry>();
            // A header size byte of 0 marks the end of the archive; any padding after it is not read.
            while (data.Length - position0 >= 24 && data[position0] != 0)
            {
                int level = U8(position0 + 20);
                if (level > 3) throw new InvalidDataException("LHA: unknown header level " + level);
                if (level == 3 && U16(position0) != 4) throw new InvalidDataException("LHA: header level 3 with unknown word size");
                int nameLength = U8(position0 + 21);
                LhaEntry entry = new LhaEntry
                {
                    PackMethod = Str(position0 + 2, 5),
                    PackedLength = U32(position0 + 7),
                    Length = U32(position0 + 11)
                };
                if (level < 2 && nameLength > 0)
                {
                    string tempName = Str(position0 + 22, nameLength);
                    int tempNameEnd = tempName.IndexOf('\0');
                    entry.Name = tempNameEnd >= 0 ? tempName.Substring(0, tempNameEnd) : tempName;
                }
                if (level > 0)
                {
                    int extPosition = level switch { 3 => 28, 2 => 24, _ => U8(position0) };
                    int extUnit = level == 3 ? 4 : 2;
                    int extLength;
                    string windowsDirectory = null;
                    while ((extLength = level == 3 ? U32(position0 + extPosition) : U16(position0 + extPosition)) > 0)
                    {
                        int extContent = position0 + extPosition + extUnit + 1;
                        int extContentLength = extLength - extUnit - 1;
                        switch (U8(extContent - 1)) // extended header type
                        {
                            case 0x01: // file name
                                entry.Name = Str(extContent, extContentLength);
                                break;
                            case 0x02: // windows directory name
                                windowsDirectory = Str(extContent, extContentLength);
                                break;
                        }
                        extPosition += extLength;
                    }
                    extPosition += extUnit;
                    if (windowsDirectory != null)
                    {
                        entry.Name = windowsDirectory.Replace('\xFF', '\\') + entry.Name;
                    }
                }
                int dataPosition = level < 2 ? U8(position0) + 2 : level == 2 ? U16(position0) : U32(position0 + 24);
                // Level 1: skip the extended headers that follow the base header
                if (level == 1)
                {
                    int skipLength = U8(position0);
                    int skipExtLength;
                    while ((skipExtLength = U16(position0 + skipLength)) > 0) skipLength += skipExtLength;
                    skipLength += 2;
                    entry.PackedLength -= skipLength - dataPosition;
                    dataPosition = skipLength;
                }
                if (dataPosition < 0) throw new InvalidDataException("LHA: invalid header size");
                if (entry.Length < 0) throw new InvalidDataException("LHA: invalid original size");
                Chk(position0 + dataPosition, entry.PackedLength);
                entry.Data = new byte[entry.PackedLength];
                Array.Copy(data, position0 + dataPosition, entry.Data, 0, entry.PackedLength);
                result.Add(entry);
                position0 += dataPosition + entry.PackedLength;
            }
            return result;
        }

        public static byte[] Unpack(LhaEntry entry)
        {
            switch (entry.PackMethod)
            {
                case "-lh0-":
                case "-pm0-":
                case "-lz4-":
                case "-lhd-":
                    return entry.Data; // Store (no compression)
                case "-lh4-":
                    return UnpackLha2(13, entry.Data, entry.Length);
                case "-lh5-":
                    return UnpackLha2(14, entry.Data, entry.Length);
                case "-lh6-":
                    return UnpackLha2(16, entry.Data, entry.Length);
                case "-lh7-":
                    return UnpackLha2(17, entry.Data, entry.Length);
                default:
                    throw new InvalidDataException("LHA: unsupported pack method: " + entry.PackMethod);
            }
        }

        // LZHLIB.C implementation
        private struct DecoderState
        {
            public int bitBuffer;
            public int inputPos;
            public byte[] input;
            public int bitsLeft;
            public int outputPos;
            public int length;
            public byte[] output;
            public byte[] window;
            public int windowPos;
            public int windowMask;
        }

        private static int PeekBits(int count, ref DecoderState b) // get_bits
        {
            while (b.bitsLeft < count)
            {
                b.bitBuffer = (b.bitBuffer << 8) | (b.inputPos < b.input.Length ? b.input[b.inputPos++] : 0);
                b.bitsLeft += 8;
            }
            return (b.bitBuffer >> (b.bitsLeft - count)) & ((1 << count) - 1);
        }

        private static void SkipBits(int count, ref DecoderState b) // fill_bits
        {
            b.bitsLeft -= count;
        }

        private static int ReadBits(int count, ref DecoderState b) // read_bits
        {
            int bits = PeekBits(count, ref b);
            SkipBits(count, ref b);
            return bits;
        }

        private static void OutputByte(byte value, ref DecoderState b) // output_byte
        {
            if (b.outputPos < b.length) b.output[b.outputPos++] = value;
            b.window[b.windowPos++] = value;
            b.windowPos &= b.windowMask;
        }

        // LZHUF.C implementation
        internal static void InitTree(int maxCodes, int lookupBits, out int[] lookup, out byte[] codeLengths, out int mc, out int lb) // init_structures
        {
            mc = maxCodes;
            lb = lookupBits;
            codeLengths = new byte[maxCodes];
            int lookupSize = System.Math.Max(1 << lookupBits, maxCodes << 1) + (maxCodes << 1);
            lookup = new int[lookupSize];
        }

        private static int DecodeValue(int[] lookup, byte[] codeLengths, int maxCodes, int lookupBits, ref DecoderState b) // decode_value
        {
            int n = lookupBits;
            int value = lookup[PeekBits(n, ref b)];
            while (value >= maxCodes) value = lookup[(value << 1) | (PeekBits(++n, ref b) & 1)];
            SkipBits(codeLengths[value], ref b);
            return value;
        }

        // DECODE.C implementation (lha2only)
        private static void BuildSingleCodeTree(int[] lookup, byte[] codeLengths, int maxCodes, int lookupBits, int code)
        {
            // Fill lookup table with the single valid code
            int lookupSize = 1 << lookupBits;
            for (int i = 0; i < lookupSize; i++)
                lookup[i] = code;
            // Mark all code lengths as 0 (these codes are never used anyway)
            for (int i = 0; i < maxCodes; i++)
                codeLengths[i] = 0;
        }

        private static void BuildTree(int[] lookup, byte[] codeLengths, int maxCodes, int lookupBits)
        {
            int lookupSize = 1 << lookupBits;
            int lookupPos = 0;
            int mc, maxLength;
            int length = 1, length2 = (lookupSize >> 1);

            // Fill lookup table for code lengths up to lookupBits bits
            while (length <= lookupBits)
            {
                for (int i = 0; i < maxCodes; i++)
                {
                    if (codeLengths[i] == length)
                    {
                        int repeatCount = length2;
                        while (repeatCount-- > 0)
                            lookup[lookupPos++] = i;
                    }
                }
                length++;
                length2 >>= 1;
            }

            // If we've already used all slots, we're done
            if (lookupPos == lookupSize) return;

            // Mark unused slots
            for (int i = lookupPos; i < lookupSize; i++)
                lookup[i] = 65535;

            mc = Math.Max(lookupSize >> 1, maxCodes);
            lookupPos <<= 16;
            maxLength = 0;
            for (int i = 0; i < maxCodes; i++)
                maxLength = Math.Max(maxLength, codeLengths[i]);

            // Build tree for longer codes (beyond lookupBits -> prefix-free tree)
            length = lookupBits + 1;
            length2 = 32768;
            while (length <= maxLength)
            {
                for (int i = 0; i < maxCodes; i++)
                {
                    if (codeLengths[i] == length)
                    {
                        int leafPos = lookupPos >> 16;
                        for (int j = 0; j < length - lookupBits; j++)
                        {
                            if (lookup[leafPos] == 65535)
                            {
                                lookup[mc << 1] = 65535;
                                lookup[(mc << 1) + 1] = 65535;
                                lookup[leafPos] = mc++;
                            }
                            leafPos = lookup[leafPos] << 1 | ((lookupPos >> (15 - j)) & 1);
                        }
                        lookup[leafPos] = i;
                        lookupPos += length2;
                    }
                }
                length++;
                length2 >>= 1;
            }
        }

        private static byte[] UnpackLha2(int windowBits, byte[] input, int length)
        {
            var b = new DecoderState
            {
                input = input,
                length = length,
                output = new byte[length],
                window = new byte[1 << windowBits],
                inputPos = 0,
                outputPos = 0,
                windowPos = 0,
                windowMask = (1 << windowBits) - 1,
                bitBuffer = 0,
                bitsLeft = 0
            };
            Array.Fill(b.window, (byte)' ');

            InitTree(20, 7, out int[] codeTree, out byte[] codeTreeLengths, out int codeTreeCount, out int codeTreeLookupBits);
            InitTree(510, 9, out int[] characterTree, out byte[] characterTreeLengths, out int characterTreeCount, out int characterTreeLookupBits);
            InitTree(windowBits, 7, out int[] positionTree, out byte[] positionTreeLengths, out int positionTreeCount, out int positionTreeLookupBits);

            while (b.outputPos < b.length)
            {
                int blocksize = ReadBits(16, ref b);
                // Data that ends early reads as zero bits, and a block of no symbols would never end.
                if (blocksize == 0) throw new InvalidDataException("LHA: corrupt data");

                // Clear code tree with 0's
                { int x2 = codeTreeCount; while (x2-- > 0) codeTreeLengths[x2] = 0; }

                // Read code tree
                int codeTreeBits = (int)System.Math.Ceiling(System.Math.Log2(codeTreeCount + 1));
                int v2 = System.Math.Min(ReadBits(codeTreeBits, ref b), codeTreeCount);

                if (v2 == 0) // code tree using lookup only
                {
                    BuildSingleCodeTree(codeTree, codeTreeLengths, codeTreeCount, codeTreeLookupBits, ReadBits(codeTreeBits, ref b));
                }
                else
                {
                    for (int x2 = 0; x2 < v2; x2++)
                    {
                        codeTreeLengths[x2] = (byte)ReadBits(3, ref b);
                        if (codeTreeLengths[x2] == 7)
                        {
                            while (ReadBits(1, ref b) != 0)
                                codeTreeLengths[x2]++;
                        }
                        if (x2 == 2) x2 += ReadBits(2, ref b);
                    }
                    BuildTree(codeTree, codeTreeLengths, codeTreeCount, codeTreeLookupBits);
                }

                // Clear character/length tree with 0's
                { int x3 = characterTreeCount; while (x3-- > 0) characterTreeLengths[x3] = 0; }

                // Read character/length tree
                int characterTreeBits = (int)System.Math.Ceiling(System.Math.Log2(characterTreeCount + 1));
                int v3 = System.Math.Min(ReadBits(characterTreeBits, ref b), characterTreeCount);

                if (v3 == 0) // character/length tree using lookup only
                {
                    BuildSingleCodeTree(characterTree, characterTreeLengths, characterTreeCount, characterTreeLookupBits, ReadBits(characterTreeBits, ref b));
                }
                else
                {
                    for (int x3 = 0; x3 < v3; x3++)
                    {
                        int t = DecodeValue(codeTree, codeTreeLengths, codeTreeCount, codeTreeLookupBits, ref b);
                        if (t == 1) x3 += ReadBits(4, ref b) + 2;
                        else if (t == 2) x3 += ReadBits(9, ref b) + 19;
                        else if (t > 2) characterTreeLengths[x3] = (byte)(t - 2);
                    }
                    BuildTree(characterTree, characterTreeLengths, characterTreeCount, characterTreeLookupBits);
                }

                // Clear position tree with 0's
                { int x4 = positionTreeCount; while (x4-- > 0) positionTreeLengths[x4] = 0; }

                // Read position tree
                int positionTreeBits = (int)System.Math.Ceiling(System.Math.Log2(positionTreeCount + 1));
                int v4 = System.Math.Min(ReadBits(positionTreeBits, ref b), positionTreeCount);

                if (v4 == 0) // position tree using lookup only
                {
                    BuildSingleCodeTree(positionTree, positionTreeLengths, positionTreeCount, positionTreeLookupBits, ReadBits(positionTreeBits, ref b));
                }
                else
                {
                    for (int x4 = 0; x4 < v4; x4++)
                    {
                        positionTreeLengths[x4] = (byte)ReadBits(3, ref b);
                        if (positionTreeLengths[x4] == 7)
                        {
                            while (ReadBits(1, ref b) != 0)
                                positionTreeLengths[x4]++;
                        }
                    }
                    BuildTree(positionTree, positionTreeLengths, positionTreeCount, positionTreeLookupBits);
                }

                // Decode symbols and match sequences
                while (blocksize-- > 0 && b.outputPos < b.length)
                {
                    int character = DecodeValue(characterTree, characterTreeLengths, characterTreeCount, characterTreeLookupBits, ref b);

                    if (character < 256)
                    {
                        // Output byte as is
                        OutputByte((byte)character, ref b);
                    }
                    else
                    {
                        int matchLength = character - 256 + 3;
                        int v5 = DecodeValue(positionTree, positionTreeLengths, positionTreeCount, positionTreeLookupBits, ref b);
                        int matchDistance = v5 switch
                        {
                            0 => 0, // window[b.windowPos-1]
                            1 => 1, // window[b.windowPos-2]
                            _ => (1 << (v5 - 1)) + ReadBits(v5 - 1, ref b)
                        };

                        // Output match
                        int matchPos = b.windowPos - matchDistance - 1;
                        while (matchLength-- > 0)
                            OutputByte(b.window[matchPos++ & b.windowMask], ref b);
                    }
                }
            }

            return b.output;
        }
    }
}
