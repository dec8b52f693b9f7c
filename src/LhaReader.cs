/*
 * Parses an LHA archive held in memory into entries and expands their data. Read walks headers
 * back to back, checking each field read against the buffer, and copies each entry's packed bytes.
 * Unpack returns those bytes for stored methods, or runs the block decoder with a window size
 * picked by the method string. The decoder passes one DecoderState through every bit read and byte
 * written, and rebuilds three prefix-code tables per block, which must exist before DecodeValue
 * reads through them.
 */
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
            // Throws before any access past the buffer. The sum is taken as long so that a huge
            // length from a header cannot wrap to a small value.
            void Chk(int position, int length)
            {
                if (position < 0 || length < 0 || (long)position + length > data.Length) throw new InvalidDataException("LHA: read out of bounds");
            }

            byte U8(int position) { Chk(position, 1); return data[position]; }
            // Fields are little-endian. A U32 with its top bit set comes back negative, which the
            // size checks further down reject.
            int U16(int position) { Chk(position, 2); return data[position] | (data[position + 1] << 8); }
            int U32(int position) { Chk(position, 4); return data[position] | (data[position + 1] << 8) | (data[position + 2] << 16) | (data[position + 3] << 24); }
            // Maps each byte to the char with the same code value, so names are not decoded
            // through any code page.
            string Str(int position, int length) { Chk(position, length); var c = new char[length]; for (int i = 0; i < length; i++) c[i] = (char)data[position + i]; return new string(c); }

            int headerPosition = 0;
            var result = new List<LhaEntry>();
            // A header size byte of 0 marks the end of the archive; any padding after it is not read.
            while (data.Length - headerPosition >= 24 && data[headerPosition] != 0)
            {
                // The byte at offset 20 selects the header layout. Levels 0 to 3 are accepted, and
                // level 3 must give a word size of 4 in its first two bytes.
                int level = U8(headerPosition + 20);
                if (level > 3) throw new InvalidDataException("LHA: unknown header level " + level);
                if (level == 3 && U16(headerPosition) != 4) throw new InvalidDataException("LHA: header level 3 with unknown word size");
                int nameLength = U8(headerPosition + 21);
                LhaEntry entry = new LhaEntry
                {
                    PackMethod = Str(headerPosition + 2, 5),
                    PackedLength = U32(headerPosition + 7),
                    Length = U32(headerPosition + 11)
                };
                // Only levels 0 and 1 carry an inline name at offset 22, cut at the first NUL.
                // Levels 2 and 3 get their name from extended records only.
                if (level < 2 && nameLength > 0)
                {
                    string name = Str(headerPosition + 22, nameLength);
                    int nameEnd = name.IndexOf('\0');
                    entry.Name = nameEnd >= 0 ? name.Substring(0, nameEnd) : name;
                }
                if (level > 0)
                {
                    // Records start at a fixed offset for levels 2 and 3, and at the offset given
                    // by the size byte for level 1. Each record begins with its own total size (2
                    // bytes, or 4 for level 3) and then a type byte, so its content is the size
                    // minus those fields. A size of 0 ends the chain.
                    int extPosition = level switch { 3 => 28, 2 => 24, _ => U8(headerPosition) };
                    int extUnit = level == 3 ? 4 : 2;
                    int extLength;
                    string? windowsDirectory = null;
                    while ((extLength = level == 3 ? U32(headerPosition + extPosition) : U16(headerPosition + extPosition)) > 0)
                    {
                        // Example for level 2: a record of size 12 at extPosition 24 has its type
                        // byte at 26 and 9 content bytes starting at 27.
                        int extContent = headerPosition + extPosition + extUnit + 1;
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
                    // The directory is prefixed only after the whole chain is read, so the order
                    // of the name and directory records does not matter. Its 0xFF separators
                    // become backslashes.
                    if (windowsDirectory != null)
                    {
                        entry.Name = windowsDirectory.Replace('\xFF', '\\') + entry.Name;
                    }
                }
                // This is the offset of the packed data from the header start: the size byte plus
                // 2 for levels 0 and 1, the 16-bit total size for level 2, or the 32-bit size at
                // offset 24 for level 3.
                int dataPosition = level < 2 ? U8(headerPosition) + 2 : level == 2 ? U16(headerPosition) : U32(headerPosition + 24);
                // Level 1: skip the extended headers that follow the base header
                if (level == 1)
                {
                    int skipLength = U8(headerPosition);
                    int skipExtLength;
                    while ((skipExtLength = U16(headerPosition + skipLength)) > 0) skipLength += skipExtLength;
                    skipLength += 2;
                    // Level 1 counts its extended records inside the packed size, so their bytes
                    // are taken off. Example: size byte 25 gives dataPosition 27. One 5-byte
                    // record makes skipLength 30, and the zero size there adds 2 to give 32.
                    // PackedLength then shrinks by 5, and the data starts at 32.
                    entry.PackedLength -= skipLength - dataPosition;
                    dataPosition = skipLength;
                }
                if (dataPosition < 0) throw new InvalidDataException("LHA: invalid header size");
                if (entry.Length < 0) throw new InvalidDataException("LHA: invalid original size");
                // This also rejects a negative PackedLength, including one that the level 1
                // subtraction made negative.
                Chk(headerPosition + dataPosition, entry.PackedLength);
                entry.Data = new byte[entry.PackedLength];
                Array.Copy(data, headerPosition + dataPosition, entry.Data, 0, entry.PackedLength);
                result.Add(entry);
                headerPosition += dataPosition + entry.PackedLength;
            }
            return result;
        }

        /// <summary>
        /// Stored methods return the entry's own Data array. The compressed methods differ only in
        /// window size, from 2^13 bytes for -lh4- to 2^17 for -lh7-.
        /// </summary>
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
            /// <summary>
            /// The unread bits are the low bitsLeft bits of bitBuffer, taken most significant
            /// first. Higher bits are stale and are masked off on each peek.
            /// </summary>
            public int bitBuffer;
            public int inputPos;
            public byte[] input;
            public int bitsLeft;
            public int outputPos;
            /// <summary>
            /// This is the expected original size. Bytes beyond it are not stored in output but
            /// still enter the window.
            /// </summary>
            public int length;
            public byte[] output;
            public byte[] window;
            public int windowPos;
            public int windowMask;
        }

        /// <summary>
        /// Loads whole bytes until count bits are buffered, feeding zeros once input is exhausted.
        /// It returns those bits without consuming them, so SkipBits must follow a peek of at least
        /// as many bits.
        /// </summary>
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
            int lookupSize = Math.Max(1 << lookupBits, maxCodes << 1) + (maxCodes << 1);
            lookup = new int[lookupSize];
        }

        /// <summary>
        /// The next lookupBits bits index the direct table. A value of maxCodes or more is an
        /// internal node, and each further bit picks one of its children until a symbol appears.
        /// Only then are the symbol's length bits consumed, so a zero-length code consumes none.
        /// </summary>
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

        /// <summary>
        /// Assigns canonical codes: shorter lengths first, and symbol order within a length. A
        /// symbol of length L up to lookupBits fills lookupSize &gt;&gt; L slots; for example, with
        /// 7 bits a length-2 code fills 32 of the 128 slots. Longer codes hang off the unused slots
        /// as binary nodes.
        /// </summary>
        private static void BuildTree(int[] lookup, byte[] codeLengths, int maxCodes, int lookupBits)
        {
            int lookupSize = 1 << lookupBits;
            int lookupPos = 0;
            int nextNode, maxLength;
            int length = 1, span = (lookupSize >> 1);

            // Fill lookup table for code lengths up to lookupBits bits
            while (length <= lookupBits)
            {
                for (int i = 0; i < maxCodes; i++)
                {
                    if (codeLengths[i] == length)
                    {
                        int repeatCount = span;
                        while (repeatCount-- > 0)
                            lookup[lookupPos++] = i;
                    }
                }
                length++;
                span >>= 1;
            }

            // If we've already used all slots, we're done
            if (lookupPos == lookupSize) return;

            // Mark unused slots
            for (int i = lookupPos; i < lookupSize; i++)
                lookup[i] = 65535;

            // Node numbers start at maxCodes or above, so DecodeValue can tell them from symbols.
            // They also start at half the table or above, so node*2 lands past the direct entries.
            nextNode = Math.Max(lookupSize >> 1, maxCodes);
            // From here lookupPos is a fixed-point code. The high part is the direct slot, and the
            // low 16 bits hold the code bits beyond lookupBits, most significant at bit 15.
            lookupPos <<= 16;
            maxLength = 0;
            for (int i = 0; i < maxCodes; i++)
                maxLength = Math.Max(maxLength, codeLengths[i]);

            // Build tree for longer codes (beyond lookupBits -> prefix-free tree)
            length = lookupBits + 1;
            // Adding 32768 advances a code of length lookupBits+1 by half a slot, and each longer
            // length adds half as much. Example: two 8-bit codes under 7 lookup bits share one
            // slot, one code per child.
            span = 32768;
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
                                lookup[nextNode << 1] = 65535;
                                lookup[(nextNode << 1) + 1] = 65535;
                                lookup[leafPos] = nextNode++;
                            }
                            leafPos = lookup[leafPos] << 1 | ((lookupPos >> (15 - j)) & 1);
                        }
                        lookup[leafPos] = i;
                        lookupPos += span;
                    }
                }
                length++;
                span >>= 1;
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
            // Matches that reach back before the first output byte copy these spaces.
            Array.Fill(b.window, (byte)' ');

            // The trees hold 20 code-length symbols, 510 literal/length symbols (256 literals plus
            // lengths 3 to 256), and windowBits position symbols.
            InitTree(20, 7, out int[] codeTree, out byte[] codeTreeLengths, out int codeTreeCount, out int codeTreeLookupBits);
            InitTree(510, 9, out int[] characterTree, out byte[] characterTreeLengths, out int characterTreeCount, out int characterTreeLookupBits);
            InitTree(windowBits, 7, out int[] positionTree, out byte[] positionTreeLengths, out int positionTreeCount, out int positionTreeLookupBits);

            while (b.outputPos < b.length)
            {
                int blockSize = ReadBits(16, ref b);
                // Data that ends early reads as zero bits, and a block of no symbols would never end.
                if (blockSize == 0) throw new InvalidDataException("LHA: corrupt data");

                // Clear code tree with 0's
                { int i = codeTreeCount; while (i-- > 0) codeTreeLengths[i] = 0; }

                // Read code tree
                int codeTreeBits = (int)Math.Ceiling(Math.Log2(codeTreeCount + 1));
                // Counts use the fewest bits that can hold the table size: 5 bits for 20 and 9
                // bits for 510. The position tree uses 4 bits for -lh4- and -lh5- and 5 bits for
                // -lh6- and -lh7-. A larger count is clamped.
                int codeCount = Math.Min(ReadBits(codeTreeBits, ref b), codeTreeCount);

                if (codeCount == 0) // code tree using lookup only
                {
                    // The next field, of the same width, is the only symbol. It then decodes from
                    // zero bits.
                    BuildSingleCodeTree(codeTree, codeTreeLengths, codeTreeCount, codeTreeLookupBits, ReadBits(codeTreeBits, ref b));
                }
                else
                {
                    for (int i = 0; i < codeCount; i++)
                    {
                        // Lengths are 3 bits, and a 7 grows by one for each following 1 bit until
                        // a 0, so 111 then 1,1,0 gives 9.
                        codeTreeLengths[i] = (byte)ReadBits(3, ref b);
                        if (codeTreeLengths[i] == 7)
                        {
                            while (ReadBits(1, ref b) != 0)
                                codeTreeLengths[i]++;
                        }
                        // After the third length, a 2-bit count of entries is skipped. Those
                        // entries stay 0 from the clearing above.
                        if (i == 2) i += ReadBits(2, ref b);
                    }
                    BuildTree(codeTree, codeTreeLengths, codeTreeCount, codeTreeLookupBits);
                }

                // Clear character/length tree with 0's
                { int i = characterTreeCount; while (i-- > 0) characterTreeLengths[i] = 0; }

                // Read character/length tree
                int characterTreeBits = (int)Math.Ceiling(Math.Log2(characterTreeCount + 1));
                int characterCount = Math.Min(ReadBits(characterTreeBits, ref b), characterTreeCount);

                if (characterCount == 0) // character/length tree using lookup only
                {
                    BuildSingleCodeTree(characterTree, characterTreeLengths, characterTreeCount, characterTreeLookupBits, ReadBits(characterTreeBits, ref b));
                }
                else
                {
                    for (int i = 0; i < characterCount; i++)
                    {
                        // Code 0 leaves the entry at 0, codes 1 and 2 skip runs of zero lengths,
                        // and code n of 3 or more means length n−2. Counting the loop's own
                        // increment, code 1 skips 3 to 18 entries and code 2 skips 20 to 531. For
                        // example, code 1 with a 4-bit value of 5 leaves 8 entries at 0.
                        int lengthCode = DecodeValue(codeTree, codeTreeLengths, codeTreeCount, codeTreeLookupBits, ref b);
                        if (lengthCode == 1) i += ReadBits(4, ref b) + 2;
                        else if (lengthCode == 2) i += ReadBits(9, ref b) + 19;
                        else if (lengthCode > 2) characterTreeLengths[i] = (byte)(lengthCode - 2);
                    }
                    BuildTree(characterTree, characterTreeLengths, characterTreeCount, characterTreeLookupBits);
                }

                // Clear position tree with 0's
                { int i = positionTreeCount; while (i-- > 0) positionTreeLengths[i] = 0; }

                // Read position tree
                int positionTreeBits = (int)Math.Ceiling(Math.Log2(positionTreeCount + 1));
                int positionCount = Math.Min(ReadBits(positionTreeBits, ref b), positionTreeCount);

                if (positionCount == 0) // position tree using lookup only
                {
                    BuildSingleCodeTree(positionTree, positionTreeLengths, positionTreeCount, positionTreeLookupBits, ReadBits(positionTreeBits, ref b));
                }
                else
                {
                    // Same length coding as the code-length tree, but without the skip after the
                    // third entry.
                    for (int i = 0; i < positionCount; i++)
                    {
                        positionTreeLengths[i] = (byte)ReadBits(3, ref b);
                        if (positionTreeLengths[i] == 7)
                        {
                            while (ReadBits(1, ref b) != 0)
                                positionTreeLengths[i]++;
                        }
                    }
                    BuildTree(positionTree, positionTreeLengths, positionTreeCount, positionTreeLookupBits);
                }

                // Decode symbols and match sequences
                while (blockSize-- > 0 && b.outputPos < b.length)
                {
                    int character = DecodeValue(characterTree, characterTreeLengths, characterTreeCount, characterTreeLookupBits, ref b);

                    if (character < 256)
                    {
                        // Output byte as is
                        OutputByte((byte)character, ref b);
                    }
                    else
                    {
                        // Symbols 256 to 509 give match lengths 3 to 256.
                        int matchLength = character - 256 + 3;
                        int positionCode = DecodeValue(positionTree, positionTreeLengths, positionTreeCount, positionTreeLookupBits, ref b);
                        // A code p above 1 reads p−1 extra bits for distances 2^(p−1) to 2^p−1;
                        // for example, p = 5 reads 4 bits for distances 16 to 31.
                        int matchDistance = positionCode switch
                        {
                            0 => 0, // window[b.windowPos-1]
                            1 => 1, // window[b.windowPos-2]
                            _ => (1 << (positionCode - 1)) + ReadBits(positionCode - 1, ref b)
                        };

                        // Output match
                        int matchPos = b.windowPos - matchDistance - 1;
                        // Copying one byte at a time lets a match overlap its own output; for
                        // example, distance 0 with length 5 repeats the last byte five times. The
                        // mask wraps negative positions into the ring.
                        while (matchLength-- > 0)
                            OutputByte(b.window[matchPos++ & b.windowMask], ref b);
                    }
                }
            }

            return b.output;
        }
    }
}
