/*
 * Holds the fixed numbers and tables the MBM player reads: channel counts and step-buffer slots,
 * note effect and command codes, channel-type and panning values, frequency modes, an eight-octave
 * FM frequency table, default voice and drum patches, FM register address rows for each channel,
 * PSG drum patches and a table of named 9-byte audio voice presets. Every member is const or
 * static readonly, and the two methods keep no state, so they may be called in any order. Both
 * methods only read AudioVoicePresets: one turns a preset index into its name, the other scans for
 * the first preset whose bytes match given instrument data, skipping byte 3, and returns its name
 * or null.
 */
namespace MBMPlayer.MBM;

/// <summary>
/// Constants for the MBM music module format
/// Defines channel counts, effect codes, register addresses, and frequency tables
/// </summary>
public static class MBMConstants
{
    // Channel configuration
    public const int NumChannels = 9;
    /// <summary>
    /// Three of the nine FM channels are set aside for drums; FirstDrumChannel is derived from this
    /// count, so changing it moves where the drum channels start.
    /// </summary>
    public const int NumDrumChannels = 3;
    /// <summary>
    /// Computed rather than written out, so it follows both counts: 9 - 3 gives 6, which puts the
    /// drum channels at indices 6, 7 and 8, the last three of the nine.
    /// </summary>
    public const int FirstDrumChannel = NumChannels - NumDrumChannels; // 6
    /// <summary>
    /// Valid StepBuffer indices run from 0 to 12, so the two fixed slots below must stay under 13;
    /// growing the buffer without moving CommandChannel leaves it short of the last slot.
    /// </summary>
    public const int StepBufferSize = 13; // 12 music channels + 1 command channel

    // Drum channel mapping
    public const int DrumChannel = 11;      // StepBuffer index for drums
    /// <summary>
    /// 12 is StepBufferSize - 1, the last valid index, and DrumChannel 11 is the slot just before
    /// it, so drums take the highest of the twelve non-command slots.
    /// </summary>
    public const int CommandChannel = 12;   // StepBuffer index for commands

    // Pattern limits
    public const int MaxPosition = 0xFF;
    /// <summary>
    /// MaxPosition 0xFF (255) is the largest value a byte can hold, and MaxStep 15 is the largest
    /// value four bits can hold.
    /// </summary>
    public const int MaxStep = 15;
    /// <summary>
    /// 48 is also the index where the Octave 4 row of FrequencyTable begins, whose first entry is
    /// 2221.
    /// </summary>
    public const int DefaultTranspose = 48;

    // Audio data size
    public const int AudioInstrumentDataSize = 9;

    // Note effect codes
    public const int NoteOn = 96;           // $60
    /// <summary>
    /// NoteOn (96) equals the length of FrequencyTable (8 octaves × 12 notes), so NoteOn, NoteOff
    /// and every code after them lie above the table's highest index, 95.
    /// </summary>
    public const int NoteOff = 97;          // $61
    /// <summary>
    /// The codes are not contiguous: the gap from InstrumentChange 98 to VolumeChange 114 is 16,
    /// and values that fall between two codes match none of these constants.
    /// </summary>
    public const int InstrumentChange = 98; // $62 - Change instrument
    /// <summary>
    /// 114 sits 16 above InstrumentChange and 63 below StereoSet, the widest gap in the list.
    /// </summary>
    public const int VolumeChange = 114;    // $72 - Set output volume
    /// <summary>
    /// StereoSet and NoteLink are only three values apart: 177 and 180.
    /// </summary>
    public const int StereoSet = 177;       // $B1 - Set panning
    /// <summary>
    /// NoteLink 180 and Pitch 199 are 19 apart, the same gap as from Pitch to BrightnessNegative.
    /// </summary>
    public const int NoteLink = 180;        // $B4
    /// <summary>
    /// Pitch 199 sits between NoteLink and the two brightness codes.
    /// </summary>
    public const int Pitch = 199;           // $C7
    /// <summary>
    /// Brightness has one code for each direction rather than a signed value: 218 lowers it and
    /// BrightnessPositive 231 raises it.
    /// </summary>
    public const int BrightnessNegative = 218; // $DA - Brightness down
    /// <summary>
    /// Reverb 224 falls between the two brightness codes, 6 above the lower one and 7 below the
    /// upper one.
    /// </summary>
    public const int Reverb = 224;          // $E0 - Set reverb
    /// <summary>
    /// The upward brightness code, 13 above BrightnessNegative.
    /// </summary>
    public const int BrightnessPositive = 231; // $E7 - Brightness up
    /// <summary>
    /// Sustain 237 and Modulation 238 are the only two codes that are consecutive.
    /// </summary>
    public const int Sustain = 237;         // $ED - Set sustain
    /// <summary>
    /// 238 is the largest effect code, so every effect code fits in one unsigned byte (at most
    /// 255).
    /// </summary>
    public const int Modulation = 238;      // $EE - Set modulation

    // Command codes
    public const int CommandTempo = 23;         // $17 - Set tempo
    /// <summary>
    /// Command codes run from 23 to 49, wholly below the lowest effect code (96), so a single value
    /// never matches both a command constant and an effect constant.
    /// </summary>
    public const int CommandPatternEnd = 24;    // $18 - End of pattern
    /// <summary>
    /// PatternEnd 24 and DrumSetMusic 25 are consecutive; StatusByte follows three values later at
    /// 28.
    /// </summary>
    public const int CommandDrumSetMusic = 25;  // $19
    /// <summary>
    /// StatusByte 28 is the last code in the 23–28 cluster; Transpose jumps to 49.
    /// </summary>
    public const int CommandStatusByte = 28;    // $1C
    /// <summary>
    /// Transpose is the only command code outside the 23–28 range.
    /// </summary>
    public const int CommandTranspose = 49;     // $31 - Set transpose

    // Channel data types
    public const int ChannelAudio = 1;
    /// <summary>
    /// Channel types start at 1, so the zero that an int field holds by default matches none of
    /// them.
    /// </summary>
    public const int ChannelMusic = 2;
    /// <summary>
    /// The three types take the consecutive values 1, 2 and 3.
    /// </summary>
    public const int ChannelStereo = 3;

    // Panning values
    public const byte PanLeft = 0x10;
    /// <summary>
    /// PanMid 0x30 is PanLeft 0x10 combined with PanRight 0x20 (0x10 | 0x20), both panning bits
    /// set.
    /// </summary>
    public const byte PanMid = 0x30;
    /// <summary>
    /// The values are declared in the order left, mid, right, but their numeric order is left 0x10,
    /// right 0x20, mid 0x30.
    /// </summary>
    public const byte PanRight = 0x20;

    // Frequency modes
    public const int FrequencyModeNormal = 0;
    /// <summary>
    /// Normal is 0, so an int left at its default value already means Normal without being
    /// assigned.
    /// </summary>
    public const int FrequencyModePitchBend = 1;
    /// <summary>
    /// The three modes take the consecutive values 0, 1 and 2.
    /// </summary>
    public const int FrequencyModeModulation = 2;

    /// <summary>
    /// FM note frequency table (hardware-ready values), 8 octaves of 12 notes
    /// </summary>
    public static readonly ushort[] FrequencyTable = new ushort[]
    {
        // Octave 0: FnIndex 0-11
        173, 183, 194, 205, 217, 230, 244, 259, 274, 290, 308, 326,
        // Octave 1: FnIndex 12-23
        685, 695, 706, 717, 729, 742, 756, 771, 786, 802, 820, 838,
        // Octave 2: FnIndex 24-35
        1197, 1207, 1218, 1229, 1241, 1254, 1268, 1283, 1298, 1314, 1332, 1350,
        // Octave 3: FnIndex 36-47
        1709, 1719, 1730, 1741, 1753, 1766, 1780, 1795, 1810, 1826, 1844, 1862,
        // Octave 4: FnIndex 48-59
        2221, 2231, 2242, 2253, 2265, 2278, 2292, 2307, 2322, 2338, 2356, 2374,
        // Octave 5: FnIndex 60-71
        2733, 2743, 2754, 2765, 2777, 2790, 2804, 2819, 2834, 2850, 2868, 2886,
        // Octave 6: FnIndex 72-83
        3245, 3255, 3266, 3277, 3289, 3302, 3316, 3331, 3346, 3362, 3380, 3398,
        // Octave 7: FnIndex 84-95
        3757, 3767, 3778, 3789, 3801, 3814, 3828, 3843, 3858, 3874, 3892, 3910
    };

    /// <summary>
    /// Modulation values
    /// </summary>
    public static readonly sbyte[] ModulationValues = new sbyte[]
    {
        1, 2, 2, -2, -2, -1, -2, -2, 2, 2
    };

    // ─────────────────────────────────────────────────────────────────────
    // FM PATCH TABLES
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Default voice patches for Music mode
    /// 16 patches × 8 bytes
    /// </summary>
    public static readonly byte[,] MusicVoicePatches = new byte[,]
    {
        {  0,  0,  0,   0,    0,   0,   0,   0 }, // 0
        {113, 97, 30,  23,  208, 120,   0,  23 }, // 1
        { 19, 65, 26,  13,  216, 247,  35,  19 }, // 2
        { 19,  1,153,   0,  242, 196,  17,  35 }, // 3
        { 49, 97, 14,   7,  168, 100, 112,  39 }, // 4
        { 50, 33, 30,   6,  224, 118,   0,  40 }, // 5
        { 49, 34, 22,   5,  224, 113,   0,  24 }, // 6
        { 33, 97, 29,   7,  130, 129,  16,   7 }, // 7
        { 35, 33, 45,  20,  162, 114,   0,   7 }, // 8
        { 97, 97, 27,   6,  100, 101,  16,  23 }, // 9
        { 65, 97, 11,  24,  133, 247, 113,   7 }, // 10
        { 19,  1,131,  17,  250, 228,  16,   4 }, // 11
        { 23,193, 36,   7,  248, 248,  34,  18 }, // 12
        { 97, 80, 12,   5,  194, 245,  32,  66 }, // 13
        {  1,  1, 85,   3,  201, 149,   3,   2 }, // 14
        { 97, 65,137,   3,  241, 228,  64,  19 }, // 15
    };

    /// <summary>
    /// Default drum patches for Music mode (3 drums × 9 bytes)
    /// </summary>
    public static readonly byte[,] MusicDrums = new byte[,]
    {
        {   1,   1,  10, 2,  223, 248, 106, 109,  48 }, // Drum 0
        {   1,   1,  10, 2,  200, 216, 167,  72,  48 }, // Drum 1
        {   5,   1,   8, 8,  248, 170,  89,  85,  48 }, // Drum 2
    };

    /// <summary>
    /// FM instrument register addresses, one row of 9 registers per channel
    /// </summary>
    public static readonly byte[,] InstrumentRegisters = new byte[,]
    {
        {32,35,64,67,96,99,128,131,192}, // 0
        {33,36,65,68,97,100,129,132,193}, // 1
        {34,37,66,69,98,101,130,133,194}, // 2
        {40,43,72,75,104,107,136,139,195}, // 3
        {41,44,73,76,105,108,137,140,196}, // 4
        {42,45,74,77,106,109,138,141,197}, // 5
        {48,51,80,83,112,115,144,147,198}, // 6
        {49,52,81,84,113,116,145,148,199}, // 7
        {50,53,82,85,114,117,146,149,200}, // 8
    };

    /// <summary>
    /// FM instrument register addresses plus two extra registers, one row of 11 per channel
    /// </summary>
    public static readonly byte[,] PresetRegisters = new byte[,]
    {
        {32,35,64,67,96,99,128,131,192,224,227}, // 0
        {33,36,65,68,97,100,129,132,193,225,228}, // 1
        {34,37,66,69,98,101,130,133,194,226,229}, // 2
        {40,43,72,75,104,107,136,139,195,232,235}, // 3
        {41,44,73,76,105,108,137,140,196,233,236}, // 4
        {42,45,74,77,106,109,138,141,197,234,237}, // 5
        {48,51,80,83,112,115,144,147,198,240,243}, // 6
        {49,52,81,84,113,116,145,148,199,241,244}, // 7
        {50,53,82,85,114,117,146,149,200,242,245}, // 8
    };

    /// <summary>
    /// Register data for Audio playback mode
    /// Each tuple: (FrequencyRegister, VolumeRegister)
    /// </summary>
    public static readonly (byte FrequencyRegister, byte VolumeRegister)[] AudioRegisterData = new (byte, byte)[]
    {
        (0xA0, 0x43), // Ch 0
        (0xA1, 0x44), // Ch 1
        (0xA2, 0x45), // Ch 2
        (0xA3, 0x4B), // Ch 3
        (0xA4, 0x4C), // Ch 4
        (0xA5, 0x4D), // Ch 5
        (0xA6, 0x53), // Ch 6
        (0xA7, 0x54), // Ch 7
        (0xA8, 0x55), // Ch 8
    };

    /// <summary>
    /// Register data for Music playback mode
    /// Each tuple: (FrequencyRegister, VolumeRegister)
    /// </summary>
    public static readonly (byte FrequencyRegister, byte VolumeRegister)[] MusicRegisterData = new (byte, byte)[]
    {
        (0x10, 0x30), // Ch 0
        (0x11, 0x31), // Ch 1
        (0x12, 0x32), // Ch 2
        (0x13, 0x33), // Ch 3
        (0x14, 0x34), // Ch 4
        (0x15, 0x35), // Ch 5
        (0x16, 0x36), // Ch 6
        (0x17, 0x37), // Ch 7
        (0x18, 0x38), // Ch 8
    };

    /// <summary>Get audio voice name by preset index</summary>
    public static string? GetAudioVoiceNameByIndex(int index)
    {
        // Returns null for a negative index or one at or past the end of the table instead of
        // letting the array access throw; for example, index 0 gives "Bass 1" and index
        // AudioVoicePresets.Length gives null.
        if (index < 0 || index >= AudioVoicePresets.Length) return null;
        // Only the Name half of the tuple is returned, never the 9 data bytes.
        return AudioVoicePresets[index].Name;
    }

    /// <summary>Look up audio voice name by matching 9-byte AudioInstrumentData against known presets.</summary>
    public static string? LookupAudioVoiceName(byte[]? voiceData)
    {
        // Null input or fewer than 9 bytes returns null at once; longer arrays are accepted, and
        // any bytes after index 8 are never read.
        if (voiceData == null || voiceData.Length < AudioInstrumentDataSize) return null;
        // A linear scan in table order where the first match wins, so entries with equal data
        // resolve to the earlier name: "Space Piano" and "Piano 3" hold the same nine bytes, so
        // that data always returns "Space Piano".
        foreach (var (name, preset) in AudioVoicePresets)
        {
            // A preset is treated as a match until one of its compared bytes differs.
            bool match = true;
            // Reads indices 0 to 8 of both the preset and the input, so each preset's Data must
            // have at least AudioInstrumentDataSize bytes or the access throws.
            for (int i = 0; i < AudioInstrumentDataSize; i++)
            {
                // Byte 3 is not compared when identifying the patch
                if (i == 3) continue;
                // Stops at the first differing byte; for example, { 49, 33, 25, 0, 242, 242, 16,
                // 86, 12 } still matches "Bass 1", whose byte 3 is 128, because byte 3 is skipped
                // and the other eight bytes are equal.
                if (preset[i] != voiceData[i]) { match = false; break; }
            }
            // Reached with match still true only when all eight compared bytes agree.
            if (match) return name;
        }
        // No preset matched, which returns the same null as bad input, so a caller cannot tell an
        // unknown patch from data that is null or too short.
        return null;
    }

    /// <summary>PSG Drum patches</summary>
    public static readonly (byte Drum, byte PsgDrum, byte[,] Data, byte Volume)[] PsgDrums = new (byte, byte, byte[,], byte)[]
    {
        (5, 3, new byte[,] { { 0, 179 }, { 1,   6 }, { 7, 190 } }, 0x0F),
        (6, 2, new byte[,] { { 6,  19 }, { 7, 183 }, { 0,   0 } }, 0x0E),
        (6, 2, new byte[,] { { 6,   9 }, { 7, 183 }, { 0,   0 } }, 0x0E),
        (4, 3, new byte[,] { { 0, 173 }, { 1,   1 }, { 7, 190 } }, 0x0E),
        (4, 3, new byte[,] { { 0, 172 }, { 1,   0 }, { 7, 190 } }, 0x0E),
        (5, 2, new byte[,] { { 6,   0 }, { 7, 183 }, { 0,   0 } }, 0x0E),
        (5, 2, new byte[,] { { 6,   1 }, { 7, 183 }, { 0,   0 } }, 0x0D),
    };

    /// <summary>
    /// Named audio voice presets, each with 9 bytes of instrument data.
    /// Byte 3 is ignored when matching instrument data to a preset.
    /// </summary>
    public static readonly (string Name, byte[] Data)[] AudioVoicePresets = new (string, byte[])[]
    {
        ("Bass 1", new byte[] { 49, 33, 25, 128, 242, 242, 16, 86, 12 }),
        ("Bass 2", new byte[] { 33, 226, 209, 0, 134, 136, 55, 23, 12 }),
        ("Cool Bass 1", new byte[] { 33, 1, 10, 0, 245, 245, 245, 250, 6 }),
        ("Cool Bass 2", new byte[] { 1, 2, 7, 0, 203, 227, 54, 37, 0 }),
        ("Rasp Bass", new byte[] { 97, 49, 148, 0, 228, 193, 27, 235, 14 }),
        ("Slap Bass 1", new byte[] { 113, 1, 149, 0, 152, 212, 101, 86, 8 }),
        ("Slap Bass 2", new byte[] { 97, 49, 21, 0, 243, 243, 187, 236, 12 }),
        ("Slap Bass 3", new byte[] { 65, 97, 84, 0, 246, 242, 116, 89, 0 }),
        ("Short Bass", new byte[] { 49, 50, 15, 0, 242, 244, 35, 153, 10 }),
        ("Synth Bass 1", new byte[] { 33, 2, 15, 0, 245, 245, 245, 245, 6 }),
        ("Synth Bass 2", new byte[] { 1, 1, 70, 0, 229, 245, 244, 247, 4 }),
        ("Synth Bass 3", new byte[] { 33, 1, 8, 0, 150, 178, 73, 248, 0 }),
        ("Electric Bass 1", new byte[] { 49, 49, 23, 0, 211, 225, 187, 235, 12 }),
        ("Electric Bass 2", new byte[] { 1, 65, 18, 0, 148, 242, 249, 232, 8 }),
        ("Electric Bass 3", new byte[] { 65, 97, 84, 0, 246, 242, 116, 89, 12 }),
        ("Rock Bass", new byte[] { 50, 34, 12, 64, 242, 242, 16, 86, 12 }),
        ("Elastic Bass", new byte[] { 1, 16, 14, 0, 202, 230, 68, 36, 14 }),
        ("Strings 1", new byte[] { 97, 97, 27, 0, 148, 84, 20, 6, 14 }),
        ("Strings 2", new byte[] { 97, 178, 15, 64, 109, 76, 48, 6, 14 }),
        ("Strings 3", new byte[] { 66, 100, 23, 64, 161, 162, 51, 37, 14 }),
        ("Jarre String", new byte[] { 113, 113, 24, 0, 159, 48, 20, 6, 14 }),
        ("Synth String 1", new byte[] { 97, 97, 34, 0, 148, 84, 20, 6, 14 }),
        ("Synth String 2", new byte[] { 113, 49, 10, 5, 175, 199, 20, 36, 13 }),
        ("Synth String 3", new byte[] { 66, 66, 0, 0, 254, 253, 65, 1, 12 }),
        ("Plink String", new byte[] { 33, 4, 9, 0, 65, 166, 180, 198, 11 }),
        ("Heavy String", new byte[] { 97, 98, 143, 0, 245, 242, 47, 254, 14 }),
        ("Violin", new byte[] { 113, 113, 24, 0, 241, 65, 20, 22, 14 }),
        ("Synth Violin", new byte[] { 97, 161, 10, 0, 118, 84, 18, 7, 10 }),
        ("Harp", new byte[] { 50, 177, 41, 0, 244, 210, 52, 243, 14 }),
        ("Mouth Harp", new byte[] { 240, 243, 21, 128, 114, 241, 36, 116, 12 }),
        ("Laser Harp", new byte[] { 0, 32, 0, 0, 242, 255, 242, 4, 38 }),
        ("Bell Brass", new byte[] { 81, 114, 148, 0, 65, 98, 36, 2, 14 }),
        ("Brass 1", new byte[] { 113, 49, 28, 0, 81, 113, 36, 38, 14 }),
        ("Brass 2", new byte[] { 113, 113, 25, 0, 50, 68, 53, 42, 14 }),
        ("Brass 3", new byte[] { 48, 112, 25, 0, 66, 98, 38, 36, 14 }),
        ("Trumpet 1", new byte[] { 114, 114, 25, 0, 99, 143, 21, 14, 14 }),
        ("Trumpet 2", new byte[] { 113, 113, 21, 0, 99, 143, 21, 14, 14 }),
        ("Trumpet 3", new byte[] { 96, 97, 29, 0, 241, 113, 26, 218, 14 }),
        ("Synth Trumpet 1", new byte[] { 49, 97, 26, 0, 225, 193, 31, 31, 14 }),
        ("Synth Trumpet 2", new byte[] { 114, 114, 24, 0, 165, 192, 40, 38, 14 }),
        ("Synth Trumpet 3", new byte[] { 81, 97, 23, 0, 80, 241, 92, 220, 14 }),
        ("Trombone", new byte[] { 112, 112, 32, 0, 65, 111, 21, 14, 14 }),
        ("Saxophone 1", new byte[] { 112, 176, 135, 8, 111, 82, 3, 37, 8 }),
        ("Saxophone 2", new byte[] { 97, 97, 14, 0, 129, 117, 245, 5, 8 }),
        ("Saxophone 3", new byte[] { 96, 96, 64, 0, 129, 117, 245, 5, 8 }),
        ("Tuba 1", new byte[] { 112, 112, 20, 0, 66, 79, 99, 7, 8 }),
        ("Tuba 2", new byte[] { 49, 113, 22, 0, 81, 82, 38, 36, 0 }),
        ("Clarinet", new byte[] { 114, 49, 151, 0, 81, 111, 117, 9, 10 }),
        ("Horn", new byte[] { 112, 48, 77, 0, 66, 111, 37, 6, 6 }),
        ("Oboe", new byte[] { 113, 118, 147, 0, 64, 79, 244, 7, 10 }),
        ("Flute 1", new byte[] { 97, 113, 38, 0, 97, 80, 117, 246, 10 }),
        ("Flute 2", new byte[] { 36, 34, 36, 0, 168, 159, 23, 7, 2 }),
        ("Flute 3", new byte[] { 98, 113, 37, 0, 100, 67, 18, 38, 14 }),
        ("Flute 4", new byte[] { 97, 97, 92, 0, 86, 68, 29, 12, 10 }),
        ("Flute 5", new byte[] { 114, 49, 23, 0, 249, 97, 97, 83, 0 }),
        ("Synth Flute", new byte[] { 34, 225, 21, 128, 164, 98, 179, 148, 14 }),
        ("Piccolo", new byte[] { 98, 114, 38, 0, 97, 80, 117, 246, 0 }),
        ("Plucked 1", new byte[] { 97, 97, 27, 0, 197, 150, 245, 246, 14 }),
        ("Plucked 2", new byte[] { 97, 97, 24, 0, 197, 150, 245, 246, 14 }),
        ("Plucked 3", new byte[] { 97, 97, 31, 0, 197, 150, 245, 246, 14 }),
        ("Sitar", new byte[] { 113, 117, 6, 0, 241, 241, 114, 162, 0 }),
        ("Banjo", new byte[] { 49, 54, 13, 0, 242, 244, 35, 153, 10 }),
        ("Spanish Guitar 1", new byte[] { 179, 177, 82, 0, 243, 242, 168, 233, 8 }),
        ("Spanish Guitar 2", new byte[] { 243, 241, 160, 0, 179, 210, 166, 230, 14 }),
        ("Fuzz Guitar 1", new byte[] { 49, 18, 16, 0, 240, 241, 103, 149, 12 }),
        ("Fuzz Guitar 2", new byte[] { 96, 224, 16, 15, 113, 244, 182, 250, 13 }),
        ("Fuzz Guitar 3", new byte[] { 112, 240, 22, 0, 243, 255, 2, 6, 14 }),
        ("Blues Guitar", new byte[] { 179, 177, 22, 0, 243, 242, 168, 233, 8 }),
        ("Rock Guitar", new byte[] { 1, 17, 64, 0, 194, 209, 255, 255, 8 }),
        ("Hardrock Guitar", new byte[] { 32, 113, 13, 0, 193, 213, 86, 6, 12 }),
        ("Wanderer", new byte[] { 16, 20, 0, 0, 241, 241, 241, 17, 8 }),
        ("Funny Guitar", new byte[] { 97, 101, 64, 0, 244, 246, 26, 125, 8 }),
        ("Slide Guitar 1", new byte[] { 65, 100, 65, 0, 244, 255, 34, 31, 6 }),
        ("Slide Guitar 2", new byte[] { 18, 26, 6, 0, 161, 128, 33, 98, 0 }),
        ("Slide Guitar 3", new byte[] { 17, 24, 0, 0, 239, 241, 18, 32, 6 }),
        ("Koto 1", new byte[] { 115, 177, 77, 0, 228, 244, 132, 148, 0 }),
        ("Koto 2", new byte[] { 19, 17, 12, 0, 252, 210, 51, 131, 12 }),
        ("Space Piano", new byte[] { 48, 0, 65, 0, 241, 241, 160, 247, 4 }),
        ("Synth Piano", new byte[] { 96, 32, 26, 128, 243, 243, 36, 55, 10 }),
        ("Acid Piano", new byte[] { 240, 49, 10, 0, 128, 129, 48, 69, 8 }),
        ("Piano 1", new byte[] { 33, 34, 82, 64, 225, 211, 244, 246, 10 }),
        ("Piano 2", new byte[] { 1, 1, 18, 16, 227, 227, 243, 246, 6 }),
        ("Piano 3", new byte[] { 48, 0, 65, 0, 241, 241, 160, 247, 4 }),
        ("Piano 4", new byte[] { 17, 17, 8, 0, 250, 178, 32, 244, 8 }),
        ("DX-7 Piano 1", new byte[] { 48, 17, 14, 0, 217, 178, 17, 244, 2 }),
        ("DX-7 Piano 2", new byte[] { 48, 17, 14, 0, 217, 178, 17, 244, 10 }),
        ("DX-7 Piano 3", new byte[] { 48, 16, 15, 0, 217, 178, 16, 243, 8 }),
        ("Electric Piano 1", new byte[] { 51, 49, 208, 0, 145, 145, 130, 133, 6 }),
        ("Electric Piano 2", new byte[] { 96, 97, 137, 0, 242, 241, 90, 26, 0 }),
        ("Electric Piano 3", new byte[] { 19, 17, 17, 0, 250, 242, 33, 244, 0 }),
        ("Electric Piano 4", new byte[] { 0, 0, 18, 0, 227, 227, 243, 246, 6 }),
        ("Synth 1", new byte[] { 96, 32, 17, 128, 243, 243, 36, 53, 10 }),
        ("Synth 2", new byte[] { 96, 34, 13, 128, 243, 243, 36, 53, 10 }),
        ("Synth 3", new byte[] { 114, 116, 9, 0, 241, 241, 114, 162, 0 }),
        ("Synth 4", new byte[] { 0, 65, 83, 0, 224, 130, 248, 152, 14 }),
        ("Synth 5", new byte[] { 97, 97, 21, 0, 145, 145, 20, 22, 0 }),
        ("Synth Lead", new byte[] { 241, 50, 10, 1, 128, 129, 48, 66, 8 }),
        ("New Synth", new byte[] { 64, 66, 11, 0, 148, 176, 51, 246, 8 }),
        ("Wow Synth", new byte[] { 64, 64, 138, 0, 116, 225, 246, 246, 10 }),
        ("Wave Synth", new byte[] { 32, 96, 148, 71, 227, 210, 213, 197, 15 }),
        ("Synth Sweep 1", new byte[] { 97, 97, 32, 64, 33, 49, 34, 2, 14 }),
        ("Synth Sweep 2", new byte[] { 98, 34, 25, 0, 84, 18, 8, 214, 10 }),
        ("Heavy Synth", new byte[] { 96, 33, 9, 128, 243, 243, 36, 52, 10 }),
        ("Base Synth", new byte[] { 177, 34, 135, 192, 162, 68, 182, 102, 13 }),
        ("Smad Synth", new byte[] { 241, 242, 21, 128, 114, 241, 36, 116, 12 }),
        ("Dark Synth", new byte[] { 81, 66, 19, 0, 19, 16, 66, 1, 0 }),
        ("Marimba 1", new byte[] { 19, 16, 24, 0, 247, 243, 86, 133, 12 }),
        ("Marimba 2", new byte[] { 64, 0, 0, 0, 250, 217, 55, 4, 0 }),
        ("Marimba 3", new byte[] { 18, 17, 24, 0, 247, 243, 86, 140, 12 }),
        ("Marimba 4", new byte[] { 20, 17, 35, 0, 247, 243, 86, 140, 12 }),
        ("Marimba 5", new byte[] { 114, 113, 143, 128, 182, 178, 67, 183, 12 }),
        ("Marimba 6", new byte[] { 68, 97, 153, 0, 249, 245, 42, 237, 14 }),
        ("Vibraphone 1", new byte[] { 249, 241, 219, 0, 245, 243, 116, 242, 0 }),
        ("Vibraphone 2", new byte[] { 243, 241, 219, 0, 245, 243, 116, 247, 0 }),
        ("Vibraphone 3", new byte[] { 249, 241, 219, 0, 243, 242, 116, 242, 0 }),
        ("Vibraphone 4", new byte[] { 37, 96, 30, 0, 250, 195, 252, 135, 10 }),
        ("Xylophone 1", new byte[] { 56, 50, 8, 3, 249, 244, 246, 245, 7 }),
        ("Xylophone 2", new byte[] { 23, 82, 24, 0, 136, 217, 102, 36, 0 }),
        ("Bell 1", new byte[] { 50, 48, 148, 12, 241, 241, 33, 49, 10 }),
        ("Bell 2", new byte[] { 36, 40, 74, 0, 242, 241, 68, 86, 2 }),
        ("Bell 3", new byte[] { 181, 177, 21, 129, 150, 216, 99, 34, 14 }),
        ("Synth Bell", new byte[] { 115, 49, 15, 0, 193, 242, 207, 78, 12 }),
        ("Space Bell 1", new byte[] { 107, 99, 26, 0, 197, 150, 245, 244, 14 }),
        ("Space Bell 2", new byte[] { 165, 193, 4, 0, 103, 97, 184, 165, 4 }),
        ("Chimes 1", new byte[] { 62, 50, 87, 0, 245, 244, 116, 243, 0 }),
        ("Chimes 2", new byte[] { 67, 64, 146, 0, 244, 242, 170, 170, 14 }),
        ("Santool", new byte[] { 25, 83, 21, 0, 231, 149, 33, 3, 14 }),
        ("Celeste", new byte[] { 45, 34, 25, 0, 198, 198, 246, 245, 1 }),
        ("Harpsichord 1", new byte[] { 51, 17, 12, 0, 241, 243, 88, 201, 6 }),
        ("Harpsichord 2", new byte[] { 25, 83, 12, 0, 199, 245, 17, 3, 0 }),
        ("Harpsichord 3", new byte[] { 1, 1, 17, 0, 192, 180, 1, 246, 12 }),
        ("Clavicode 1", new byte[] { 3, 9, 17, 0, 210, 180, 244, 244, 12 }),
        ("Clavicode 2", new byte[] { 33, 3, 11, 0, 144, 212, 2, 245, 10 }),
        ("Organ", new byte[] { 115, 113, 22, 0, 169, 128, 17, 52, 8 }),
        ("SF Organ", new byte[] { 112, 97, 8, 133, 185, 249, 38, 6, 13 }),
        ("Funk Organ", new byte[] { 241, 50, 7, 0, 128, 129, 48, 73, 8 }),
        ("Pipe Organ 1", new byte[] { 115, 224, 87, 129, 134, 194, 102, 150, 2 }),
        ("Pipe Organ 2", new byte[] { 115, 226, 77, 129, 134, 194, 102, 150, 2 }),
        ("Pipe Organ 3", new byte[] { 33, 36, 16, 22, 137, 154, 31, 14, 11 }),
        ("Electric Organ 1", new byte[] { 240, 241, 18, 0, 248, 255, 63, 15, 8 }),
        ("Electric Organ 2", new byte[] { 240, 242, 7, 3, 248, 248, 24, 24, 9 }),
        ("Warmth 1", new byte[] { 114, 50, 25, 0, 132, 66, 1, 37, 10 }),
        ("Warmth 2", new byte[] { 96, 96, 23, 0, 240, 64, 0, 5, 0 }),
        ("Chord", new byte[] { 18, 18, 22, 0, 80, 64, 16, 26, 14 }),
        ("New Wave 1", new byte[] { 48, 48, 9, 196, 130, 107, 50, 2, 13 }),
        ("New Wave 2", new byte[] { 54, 48, 10, 196, 130, 107, 50, 2, 13 }),
        ("Accordion", new byte[] { 113, 116, 16, 0, 255, 95, 2, 7, 10 }),
        ("Harmonica", new byte[] { 113, 244, 27, 0, 115, 63, 2, 6, 14 }),
        ("MSX-PSG 1", new byte[] { 50, 161, 22, 0, 192, 192, 32, 23, 14 }),
        ("MSX-PSG 2", new byte[] { 114, 49, 146, 0, 81, 111, 117, 9, 14 }),
        ("Synth Perc. 1", new byte[] { 1, 3, 11, 0, 186, 217, 37, 6, 14 }),
        ("Synth Perc. 2", new byte[] { 0, 33, 1, 0, 218, 246, 95, 255, 14 }),
        ("Harm drum", new byte[] { 2, 3, 9, 0, 203, 255, 57, 6, 14 }),
        ("Bass Drum 1", new byte[] { 32, 32, 9, 0, 250, 246, 255, 255, 0 }),
        ("Bass Drum 2", new byte[] { 0, 1, 7, 0, 203, 227, 54, 37, 12 }),
        ("Chop 1", new byte[] { 67, 97, 65, 0, 249, 246, 252, 252, 0 }),
        ("Chop 2", new byte[] { 3, 0, 4, 0, 249, 244, 240, 250, 0 }),
        ("Electrons 1", new byte[] { 97, 97, 13, 0, 245, 244, 245, 245, 6 }),
        ("Electrons 2", new byte[] { 97, 97, 7, 0, 246, 245, 245, 245, 6 }),
        ("Electrons 3", new byte[] { 114, 49, 6, 0, 244, 242, 250, 253, 0 }),
        ("Bell Percussion", new byte[] { 82, 65, 44, 0, 69, 153, 250, 250, 0 }),
        ("Snare Drum", new byte[] { 32, 0, 0, 0, 241, 247, 0, 184, 14 }),
        ("Steel Drum 1", new byte[] { 179, 178, 40, 0, 243, 242, 146, 180, 14 }),
        ("Steel Drum 2", new byte[] { 97, 97, 0, 0, 197, 150, 229, 246, 16 }),
        ("Open Hihat", new byte[] { 47, 47, 0, 0, 241, 169, 0, 72, 14 }),
        ("Closed Hihat", new byte[] { 47, 15, 0, 0, 241, 153, 0, 184, 14 }),
        ("Comic", new byte[] { 1, 8, 13, 0, 120, 248, 127, 249, 14 }),
        ("Nice Sound", new byte[] { 0, 104, 2, 0, 229, 212, 181, 148, 11 }),
        ("Alien 1", new byte[] { 96, 118, 9, 0, 18, 33, 114, 33, 0 }),
        ("Alien 2", new byte[] { 96, 114, 13, 0, 18, 33, 114, 33, 0 }),
        ("Invasion", new byte[] { 97, 120, 13, 0, 133, 242, 20, 3, 0 }),
        ("SE-Star", new byte[] { 81, 66, 16, 0, 3, 16, 66, 1, 4 }),
        ("Sonic 1", new byte[] { 32, 160, 16, 0, 1, 244, 182, 250, 16 }),
        ("Sonic 2", new byte[] { 66, 100, 31, 64, 164, 114, 51, 36, 14 }),
        ("Lo Ho 1", new byte[] { 2, 99, 6, 2, 229, 212, 183, 151, 11 }),
        ("Lo Ho 2", new byte[] { 0, 97, 6, 2, 229, 212, 183, 151, 11 })
    };
}
