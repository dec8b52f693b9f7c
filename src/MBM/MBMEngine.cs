/*
 * Plays MoonBlaster MBM songs by driving an emulated Y8950 (OPL with ADPCM RAM), an OPLL and a
 * PSG, then mixing their output into interleaved stereo floats. Load reads the whole file and
 * ParseFile takes the header, position table and pattern offsets from it. Load then attaches a
 * sample kit and uploads its ADPCM data, and Rewind resets the chips and the per-channel state.
 * After that the caller calls Update once per tick and GenerateSamples to pull audio. Update plays
 * the 13-byte step held in _stepBuffer and decodes the next step one tick before it is due. Every
 * mix, volume and mute setter calls UpdateAllPanning again, so the emulators' per-channel pans
 * always follow these fields.
 */
using MBMPlayer.Emulators;
using MBMPlayer.Native;
using System.Runtime.InteropServices;

namespace MBMPlayer.MBM;

/// <summary>
/// MBM Music Player Engine - MoonBlaster sound files
/// </summary>
public class MBMEngine : IDisposable
{
    #region Constants

    /// <summary>
    /// FM channels 0-8. Each is routed to the OPL, the OPLL, both or neither through
    /// _stereoSettings.
    /// </summary>
    private const int NumChannels = 9;
    /// <summary>
    /// A decoded step has 13 bytes: nine channel events, then a sample frequency index (9), a
    /// sample volume (10), the sample number and drum patch (11), and a command (12).
    /// </summary>
    private const int StepBufferSize = 13;
    /// <summary>
    /// Rewind sets _position to this value so that the first NextPosition call takes its start
    /// branch and lands on position 0. A LoopPosition of 255 means the song does not loop.
    /// </summary>
    private const int MaxPosition = 255;
    private const int MaxStep = 15;
    /// <summary>
    /// A transpose of 48 leaves notes unchanged. PrepareNote* add the current transpose and then
    /// subtract this value.
    /// </summary>
    private const int DefaultTranspose = 48;
    private const int FirstDrumChannel = 6;
    /// <summary>
    /// Index of the step byte whose high nibble is the sample number and whose low nibble is the
    /// drum patch (1-15).
    /// </summary>
    private const int DrumChannel = 11;
    private const int ActivityBD = 9;
    private const int ActivitySD = 10;
    private const int ActivityTOM = 11;
    private const int ActivityCYM = 12;
    private const int ActivityHH = 13;
    private const int ActivitySample = 14;
    private const int ActivityPSG = 15;
    /// <summary>
    /// Activity and mute slots: 0-8 are the FM channels, 9-13 are the five OPLL rhythm drums, 14 is
    /// the ADPCM sample channel and 15 is the PSG.
    /// </summary>
    public const int TotalActivitySlots = ActivityPSG + 1; // 16: 9 FM + 5 Rhythm + 1 Sample + 1 PSG

    /// <summary>
    /// Index of the step byte that holds the row command (tempo, pattern end, drum set or
    /// transpose). ProcessCommand decodes it.
    /// </summary>
    private const int CommandChannel = 12;
    /// <summary>
    /// Channel event byte ranges, as ProcessChannelEvent reads them: 1-0x60 note, 0x61 off,
    /// 0x62-0x71 instrument 1-16, 0x72-0xB0 volume, 0xB1-0xB3 stereo, 0xB4-0xC6 link, 0xC7-0xD9
    /// pitch, 0xDA-0xDF and 0xE7-0xEC brightness, 0xE0-0xE6 reverb, 0xED sustain, and anything
    /// above that is modulation.
    /// </summary>
    private const int NoteOn = 0x60;
    private const int NoteOff = 0x61;
    private const int InstrumentChange = 0x62;
    private const int VolumeChange = 0x72;
    private const int StereoSet = 0xB1;
    private const int NoteLink = 0xB4;
    private const int Pitch = 0xC7;
    private const int BrightnessNegative = 0xDA;
    private const int Reverb = 0xE0;
    private const int BrightnessPositive = 0xE7;
    private const int Sustain = 0xED;
    private const int Modulation = 0xEE;

    /// <summary>
    /// Command ranges: 1-0x17 set speed to 0x19 minus the value, 0x18 ends the pattern, 0x19-0x1B
    /// choose drum set 1-3, 0x1C-0x30 are ignored, and 0x31 and above set the transpose.
    /// </summary>
    private const int CommandTempo = 0x17;
    private const int CommandPatternEnd = 0x18;
    private const int CommandDrumSetMusic = 0x19;
    private const int CommandStatusByte = 0x1C;
    private const int CommandTranspose = 0x31;

    /// <summary>
    /// Per-channel routing values held in _stereoSettings. Bit 0 selects the OPL (audio) and bit 1
    /// the OPLL (music), so 3 plays on both.
    /// </summary>
    private const int ChipModeOff = 0;
    private const int ChipModeAudio = 1;
    private const int ChipModeMusic = 2;
    private const int ChipModeBoth = 3;

    #endregion

    #region OPL2/OPLL Register Tables

    /// <summary>
    /// 96 note frequencies in eight rows of 12. Each row is the previous one plus 512, which raises
    /// the OPLL block field (bits 9 and up) by one over the same 9-bit F-number. The OPL path
    /// shifts a value left by one to fit its 10-bit F-number and block at bit 10.
    /// </summary>
    private static readonly ushort[] FrequencyTable =
    {
        173, 183, 194, 205, 217, 230, 244, 259, 274, 290, 308, 326,
        685, 695, 706, 717, 729, 742, 756, 771, 786, 802, 820, 838,
        1197, 1207, 1218, 1229, 1241, 1254, 1268, 1283, 1298, 1314, 1332, 1350,
        1709, 1719, 1730, 1741, 1753, 1766, 1780, 1795, 1810, 1826, 1844, 1862,
        2221, 2231, 2242, 2253, 2265, 2278, 2292, 2307, 2322, 2338, 2356, 2374,
        2733, 2743, 2754, 2765, 2777, 2790, 2804, 2819, 2834, 2850, 2868, 2886,
        3245, 3255, 3266, 3277, 3289, 3302, 3316, 3331, 3346, 3362, 3380, 3398,
        3757, 3767, 3778, 3789, 3801, 3814, 3828, 3843, 3858, 3874, 3892, 3910
    };

    /// <summary>
    /// OPL F-number low registers for channels 0-8. Adding 0x10 gives the matching 0xB0 register,
    /// which holds the F-number high bits, the block and the key-on bit 0x20.
    /// </summary>
    private static readonly byte[] FreqRegs = { 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0xA6, 0xA7, 0xA8 };
    /// <summary>
    /// Carrier total-level registers of the nine OPL channels. The modulator register of the same
    /// channel is 3 lower, and BrightnessEvent writes there.
    /// </summary>
    private static readonly byte[] VolRegs = { 0x43, 0x44, 0x45, 0x4B, 0x4C, 0x4D, 0x53, 0x54, 0x55 };

    /// <summary>
    /// One row per channel with the nine OPL registers that a voice's nine bytes are written to, in
    /// order: modulator and carrier for 0x20, 0x40, 0x60 and 0x80, then the channel's 0xC0
    /// register. Column 2 is the modulator level, which UpdateInstrumentAudio copies into
    /// Brightness.
    /// </summary>
    private static readonly byte[,] InstrumentRegs =
    {
        { 0x20, 0x23, 0x40, 0x43, 0x60, 0x63, 0x80, 0x83, 0xC0 },
        { 0x21, 0x24, 0x41, 0x44, 0x61, 0x64, 0x81, 0x84, 0xC1 },
        { 0x22, 0x25, 0x42, 0x45, 0x62, 0x65, 0x82, 0x85, 0xC2 },
        { 0x28, 0x2B, 0x48, 0x4B, 0x68, 0x6B, 0x88, 0x8B, 0xC3 },
        { 0x29, 0x2C, 0x49, 0x4C, 0x69, 0x6C, 0x89, 0x8C, 0xC4 },
        { 0x2A, 0x2D, 0x4A, 0x4D, 0x6A, 0x6D, 0x8A, 0x8D, 0xC5 },
        { 0x30, 0x33, 0x50, 0x53, 0x70, 0x73, 0x90, 0x93, 0xC6 },
        { 0x31, 0x34, 0x51, 0x54, 0x71, 0x74, 0x91, 0x94, 0xC7 },
        { 0x32, 0x35, 0x52, 0x55, 0x72, 0x75, 0x92, 0x95, 0xC8 }
    };

    /// <summary>
    /// Frequency offsets that HandleModulation applies one per tick, cycling. The ten values sum to
    /// 0, so the pitch returns to its start value every ten ticks.
    /// </summary>
    private static readonly sbyte[] ModulationValues = { 1, 2, 2, -2, -2, -1, -2, -2, 2, 2 };

    /// <summary>Y8950 ADPCM DELTA-N values indexed by sample frequency</summary>
    private static readonly ushort[] AdpcmDeltaN =
    {
        1314, 1386, 1466, 1554, 1651, 1747, 1851, 1963, 2075, 2204, 2340, 2476,
        2621, 2773, 2941, 3117, 3302, 3494, 3711, 3927, 4159, 4408, 4672, 4945,
        5242, 5546, 5883, 6235, 6596, 6989, 7422, 7862, 8311, 8816, 9345, 9898,
        10492, 11101, 11766, 12463, 13193, 13986, 14836, 15718, 16631, 17633,
        18699, 19789, 20976, 22194, 23532, 24927, 26394, 27973, 29672, 31435,
        33264, 35268, 37400, 39588
    };

    /// <summary>Maps MBM activity channels 9-13 to OPLL rhythm channel indices</summary>
    private static readonly Dictionary<int, uint> ActivityToOpllRhythm = new()
    {
        { ActivityBD,  9 },
        { ActivitySD,  11 },
        { ActivityTOM, 12 },
        { ActivityCYM, 13 },
        { ActivityHH,  10 },
    };

    #endregion

    #region Data Structures

    /// <summary>
    /// Header fields in file order as ParseFile reads them. Arrays are indexed by channel (0-8,
    /// plus 9 for the drum/sample column in ChannelChipSet) or by instrument number minus 1.
    /// </summary>
    private struct Header
    {
        public byte SongLength;
        public ushort Id;
        public byte[,] VoiceDataAudio;
        public byte[] InstrumentListAudio;
        public byte[] InstrumentMusic;
        public byte[] VolumeMusic;
        public byte[] ChannelChipSet;
        public byte StartTempo;
        public byte SustainFlags;
        public string TrackName;
        public byte[] StartInstrumentsAudio;
        public byte[] StartInstrumentsMusic;
        public byte[,] OriginalInstrumentData;
        public byte[] OriginalInstrumentProg;
        public string SampleKitName;
        public byte[] DrumSetupMusicPsg;
        public byte[] DrumVolumesMusic;
        public ushort[,] DrumFrequenciesMusic;
        public byte[] StartReverb;
        public byte LoopPosition;
        /// <summary>
        /// ApplyChipMode reads this through GlobalChipMode, where a SetChipMode override takes
        /// precedence over it.
        /// </summary>
        public byte GlobalChipMode; // xchip: 0=MSX-AUDIO, 1=MSX-MUSIC, 2=STEREO
        /// <summary>
        /// Bit 5 of SustainFlags switches on drum mode. OPLL channels 6-8 then serve the rhythm
        /// section and carry no melody.
        /// </summary>
        public bool IsDrumMode => (SustainFlags & (1 << 5)) != 0;
    }

    /// <summary>
    /// Per-channel playback state. Audio and Music hold separate frequency memories for the OPL and
    /// OPLL, because the two chips use different register layouts.
    /// </summary>
    private struct ChannelState
    {
        /// <summary>
        /// 0 means no frequency effect, 1 means pitch bend, and 2 or more means modulation, where
        /// the value minus 2 indexes ModulationValues.
        /// </summary>
        public byte FrequencyMode;
        /// <summary>
        /// Signed amount added to the frequency word on every tick while FrequencyMode is 1. It is
        /// doubled on the OPL.
        /// </summary>
        public sbyte PitchBendValue;
        /// <summary>
        /// Signed fine offset added to the low frequency byte whenever a note is prepared or
        /// linked. It is doubled on the OPL and has no effect on a note already sounding.
        /// </summary>
        public sbyte ReverbValue;
        public NoteData Audio;
        public NoteData Music;
    }

    /// <summary>
    /// Next* hold the frequency precomputed one tick before a note plays. Last* hold what is
    /// currently in the chip's registers, including the key-on bit, and pitch effects, note-off and
    /// sustain work from them.
    /// </summary>
    private struct NoteData
    {
        public byte LastNote;
        public byte LastInstrument;
        public byte LastFreqLow;
        public byte LastFreqHigh;
        /// <summary>
        /// Stays unchanged when PrepareNote* returns early for an out-of-range note, so NoteOnEvent
        /// then replays the previous pitch.
        /// </summary>
        public byte NextFreqLow;
        public byte NextFreqHigh;
        /// <summary>
        /// OPL modulator level byte (KSL and TL). BrightnessEvent adds to it and writes it back.
        /// </summary>
        public byte Brightness;
    }

    #endregion

    #region Fields

    private IntPtr _opl;
    private IntPtr _opll;
    private EmuPSG _psg;
    private MBKLoader? _sampleKit;
    private bool _playSamples;
    private Header _header;
    private bool _isEditMode;
    private byte? _chipModeOverride;

    private byte[] _rawData = Array.Empty<byte>();
    private byte[] _positionTable = Array.Empty<byte>();
    private ushort[] _patternAddresses = Array.Empty<ushort>();

    private int _patternDataBaseOffset;
    private int _patternDataIndex;
    private int _speed;
    private int _speedCount;
    private int _position;
    private int _step;

    private ChannelState[] _channels = new ChannelState[NumChannels];
    /// <summary>
    /// Routing per channel (0-8) plus entry 9, whose bit 1 lets PlayMusicDrum trigger the OPLL and
    /// PSG drums.
    /// </summary>
    private byte[] _stereoSettings = new byte[10];
    /// <summary>
    /// Zero-filled by Rewind and refilled by DecrunchStep. A 0 in any slot means nothing happens in
    /// that column for the step.
    /// </summary>
    private byte[] _stepBuffer = new byte[StepBufferSize];
    /// <summary>
    /// Current transpose. Commands 0x31 and up set it to the command value minus 7, so 0x37
    /// restores the default 48.
    /// </summary>
    private int _transposeValue;

    private bool _isPlaying;

    // Last known sample playback parameters
    // In MBM patterns, sample triggers use frq field for frequency index
    private byte _lastSampleFreq = 49;     // Frequency index (1-48 valid, 0=no change)
    private byte _lastSampleVol = 127;     // Volume MBM scale 0-127 (0=no change)
    private bool _disposed;
    private byte[] _currentPatternData = Array.Empty<byte>();
    private bool _hasFinished;
    private bool _hasStarted;
    private bool _drumsOnly; // Only output OPLL drums, no FM melody
    /// <summary>
    /// Set to 4 when a note, drum or sample triggers. GetChannelActivity reports the value and
    /// lowers it by one on each read.
    /// </summary>
    private int[] _channelActivity = new int[TotalActivitySlots]; // activity countdown per platform channel (0=off, 4=active)
    private readonly bool[] _channelMuted = new bool[TotalActivitySlots];
    private float _audioLeftMix = 1.0f;
    private float _audioRightMix = 1.0f;
    private float _musicLeftMix = 1.0f;
    private float _musicRightMix = 1.0f;
    private float _psgLeftMix = 1.0f;
    private float _psgRightMix = 1.0f;
    private float _rhythmLeftMix = 1.0f;
    private float _rhythmRightMix = 1.0f;
    private float _pcmLeftMix = 1.0f;
    private float _pcmRightMix = 1.0f;
    private float _audioVolume = 1.0f;
    private float _musicVolume = 1.0f;
    private float _psgVolume = 1.0f;
    private float _rhythmVolume = 1.0f;
    private float _pcmVolume = 1.0f;

    #endregion

    #region Constructor

    /// <summary>
    /// The PSG gets its own clock and sample rate. The OPL is switched to Y8950 mode so it has
    /// ADPCM playback and sample RAM. All 16 pan slots of both chips start at 3, which is both
    /// sides.
    /// </summary>
    public MBMEngine(uint sampleRate = 44100)
    {
        _opl = EmuLib.OPL_new(EmuLib.OPL_CLOCK, sampleRate);
        _opll = EmuLib.OPLL_new(EmuLib.OPLL_CLOCK, sampleRate);
        _psg = new EmuPSG(sampleRate, 1789772.5);
        EmuLib.OPL_setChipType(_opl, EmuLib.OPL_TYPE_Y8950);

        for (uint i = 0; i < 16; i++)
        {
            EmuLib.OPL_setPan(_opl, i, 3);
            EmuLib.OPLL_setPan(_opll, i, 3);
        }
    }

    #endregion

    #region File Loading

    public void Load(string filename)
    {
        // ParseFile keeps _rawData as the source of pattern bytes, so the whole file stays in
        // memory while the song plays.
        _rawData = File.ReadAllBytes(filename);
        ParseFile();

        // Load sample kit if needed (before Rewind, since Rewind may use ADPCM data)
        _sampleKit = new MBKLoader();
        // The kit is looked up from the song's own filename and the kit name in the header.
        // ParseFile must run first to supply that name.
        _playSamples = _sampleKit.LoadFromMbmContext(filename, _header.SampleKitName);

        // Upload ADPCM data to the Y8950 RAM.
        if (_playSamples && _sampleKit.AdpcmData.Length > 0)
        {
            if (MBMDebug.Enabled)
            {
                Console.WriteLine($"[ADPCM] Uploading {_sampleKit.AdpcmData.Length} bytes to Y8950 RAM at address 0");
                Console.WriteLine($"[ADPCM] First 16 bytes: {BitConverter.ToString(_sampleKit.AdpcmData, 0, Math.Min(16, _sampleKit.AdpcmData.Length))}");
            }

            // Uploads the whole kit to RAM address 0. PlaySample's start and end addresses are
            // relative to it.
            EmuLib.OPL_writeADPCMData(_opl, 0, 0, (uint)_sampleKit.AdpcmData.Length, _sampleKit.AdpcmData);

            if (MBMDebug.Enabled)
            {
                // Verify by reading back
                byte[] verify = new byte[Math.Min(32, _sampleKit.AdpcmData.Length)];
                EmuLib.OPL_readADPCMData(_opl, 0, (uint)verify.Length, verify);
                bool ok = true;
                for (int idx = 0; idx < verify.Length; idx++)
                {
                    if (verify[idx] != _sampleKit.AdpcmData[idx]) { ok = false; break; }
                }
                Console.WriteLine($"[ADPCM] RAM verify (first {verify.Length} bytes): {(ok ? "OK" : "MISMATCH!")}");
                Console.WriteLine($"[ADPCM] RAM read:  {BitConverter.ToString(verify)}");
                Console.WriteLine($"[ADPCM] Expected:  {BitConverter.ToString(_sampleKit.AdpcmData, 0, verify.Length)}");
            }
        }

        // Rewind resets the chips and rebuilds all channel state from the header. It must come
        // after ParseFile because it reads the start instruments, reverb, tempo and drum tables.
        Rewind();

        // Re-upload ADPCM data AFTER Rewind, because OPL_reset may clear RAM.
        if (_playSamples && _sampleKit != null && _sampleKit.AdpcmData.Length > 0)
        {
            // Uploads the same data again after the reset, so the samples are in RAM whether or
            // not the reset cleared it.
            EmuLib.OPL_writeADPCMData(_opl, 0, 0, (uint)_sampleKit.AdpcmData.Length, _sampleKit.AdpcmData);
        }

        // Verify ADPCM data survived Rewind (which may call OPL_reset)
        if (_playSamples && _sampleKit != null && _sampleKit.AdpcmData.Length > 0 && MBMDebug.Enabled)
        {
            byte[] verify = new byte[Math.Min(32, _sampleKit.AdpcmData.Length)];
            EmuLib.OPL_readADPCMData(_opl, 0, (uint)verify.Length, verify);
            bool ok = true;
            for (int idx = 0; idx < verify.Length; idx++)
                if (verify[idx] != _sampleKit.AdpcmData[idx]) { ok = false; break; }
            Console.WriteLine($"[ADPCM] After Rewind verify: {(ok ? "OK" : "MISMATCH! RAM was cleared by reset!")}");
            if (!ok)
            {
                Console.WriteLine($"[ADPCM] RAM after reset:  {BitConverter.ToString(verify)}");
                Console.WriteLine($"[ADPCM] Expected:         {BitConverter.ToString(_sampleKit.AdpcmData, 0, verify.Length)}");
            }
        }
    }

    /// <summary>
    /// Replaces any kit attached by Load and uploads its ADPCM data at once. It does not rewind, so
    /// the song position is kept.
    /// </summary>
    public bool LoadSampleKit(string kitFilename)
    {
        _sampleKit = new MBKLoader();
        // A false result turns sample playback off. Update and PlaySample then skip all sample
        // triggers.
        _playSamples = _sampleKit.Load(kitFilename);

        if (_playSamples)
        {
            // ADPCM data MUST be uploaded to Y8950 RAM before VOX/TE can play.
            // Without this, the ADPCM decoder reads zeros and produces no sound.
            EmuLib.OPL_writeADPCMData(_opl, 0, 0, (uint)_sampleKit.AdpcmData.Length, _sampleKit.AdpcmData);
        }

        return _playSamples;
    }

    public bool HasSamples => _playSamples;
    /// <summary>
    /// A loaded kit's own name comes first. The header's name is used only when no kit object
    /// exists.
    /// </summary>
    public string SampleKitName => _sampleKit?.KitName ?? _header.SampleKitName ?? "";

    /// <summary>
    /// Reads the header in strict file order, so every field's position depends on all the reads
    /// before it. A file too short for the header makes ReadByte or ReadUInt16 throw
    /// EndOfStreamException, while ReadBytes just returns fewer bytes.
    /// </summary>
    private void ParseFile()
    {
        using var ms = new MemoryStream(_rawData);
        using var br = new BinaryReader(ms);

        byte firstByte = br.ReadByte();
        // Edit files start with a 0xFF marker, and the song length follows it. In user files the
        // first byte is the song length itself.
        _isEditMode = firstByte == 0xFF;
        if (_isEditMode)
        {
            _header.SongLength = br.ReadByte();
        }
        else
        {
            _header.SongLength = firstByte;
        }

        _header.Id = br.ReadUInt16();

        _header.VoiceDataAudio = new byte[16, 9];
        for (int i = 0; i < 16; i++)
            for (int j = 0; j < 9; j++)
                _header.VoiceDataAudio[i, j] = br.ReadByte();

        _header.InstrumentListAudio = br.ReadBytes(16);

        _header.InstrumentMusic = new byte[16];
        _header.VolumeMusic = new byte[16];
        for (int i = 0; i < 16; i++)
        {
            _header.InstrumentMusic[i] = br.ReadByte();
            _header.VolumeMusic[i] = br.ReadByte();
        }

        _header.ChannelChipSet = br.ReadBytes(10);
        _header.StartTempo = br.ReadByte();
        _header.SustainFlags = br.ReadByte();
        // Both text fields are fixed-width ASCII, with trailing NULs and spaces trimmed off.
        _header.TrackName = System.Text.Encoding.ASCII.GetString(br.ReadBytes(40)).TrimEnd('\0', ' ');
        _header.GlobalChipMode = br.ReadByte(); // xchip

        _header.StartInstrumentsAudio = br.ReadBytes(9);
        _header.StartInstrumentsMusic = br.ReadBytes(9);

        _header.OriginalInstrumentData = new byte[6, 8];
        for (int i = 0; i < 6; i++)
            for (int j = 0; j < 8; j++)
                _header.OriginalInstrumentData[i, j] = br.ReadByte();

        _header.OriginalInstrumentProg = br.ReadBytes(6);
        _header.SampleKitName = System.Text.Encoding.ASCII.GetString(br.ReadBytes(8)).TrimEnd('\0', ' ');
        _header.DrumSetupMusicPsg = br.ReadBytes(15);
        _header.DrumVolumesMusic = br.ReadBytes(3);

        _header.DrumFrequenciesMusic = new ushort[3, 3];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                _header.DrumFrequenciesMusic[i, j] = br.ReadUInt16();

        // Two bytes between the drum frequencies and the start reverb are read and discarded to
        // keep the following fields aligned.
        br.ReadBytes(2);
        _header.StartReverb = br.ReadBytes(9);
        _header.LoopPosition = br.ReadByte();

        // Position table - edit files hold the full table, user files only the used portion
        int positionTableSize = _isEditMode ? 201 : (_header.SongLength + 1);
        // One byte per position, each a 1-based pattern number. For a user file with SongLength 10
        // this reads 11 bytes.
        _positionTable = br.ReadBytes(positionTableSize);

        // The highest pattern number used decides how many pattern offsets follow. For positions
        // using patterns 1, 4 and 2, four offsets are read.
        int maxPattern = 0;
        for (int i = 0; i <= _header.SongLength && i < _positionTable.Length; i++)
            if (_positionTable[i] > maxPattern) maxPattern = _positionTable[i];

        // Pattern addresses are pointers INTO raw file data - must keep the whole file
        _patternAddresses = new ushort[maxPattern];
        // Each offset points into _rawData. NextPosition and DumpPatternData add 1 to it for edit
        // files, matching the one extra marker byte read first here.
        for (int i = 0; i < maxPattern; i++)
            _patternAddresses[i] = br.ReadUInt16();

        _patternDataBaseOffset = (int)ms.Position;
    }

    #endregion

    #region Playback

    public void Rewind()
    {
        // Resetting the emulators clears their registers, so pans, the user instrument, rhythm
        // setup and channel instruments are all written again below.
        EmuLib.OPL_reset(_opl);
        EmuLib.OPLL_reset(_opll);
        for (uint i = 0; i < 16; i++)
        {
            EmuLib.OPL_setPan(_opl, i, 3);
            EmuLib.OPLL_setPan(_opll, i, 3);
        }

        // Sends user patch 0 to OPLL registers 0-7 so that instrument 0 has a defined sound before
        // any channel selects one.
        LoadUserInstrumentToOPLL(0);
        // Masks to bit 6 only, so OPL register 0xBD keeps its rhythm bit (bit 5) clear even when
        // SustainFlags bit 5 marks drum mode.
        WriteOPL(0xBD, (byte)(_header.SustainFlags & 0x40));

        if (_header.IsDrumMode)
        {
            // Clears all OPLL rhythm keys before the drum levels and frequencies are set.
            WriteOPLL(0x0E, 0);
            // OPLL drum volumes
            if (_header.DrumVolumesMusic != null && _header.DrumVolumesMusic.Length >= 3)
            {
                // Raw OPLL drum volume registers from the header. ApplyOpllDrumVolume later
                // rewrites them with the rhythm volume applied.
                WriteOPLL(0x36, _header.DrumVolumesMusic[0]);
                WriteOPLL(0x37, _header.DrumVolumesMusic[1]);
                WriteOPLL(0x38, _header.DrumVolumesMusic[2]);
            }
            // Drum frequencies for channels 6-8
            if (_header.DrumFrequenciesMusic != null)
            {
                for (int i = FirstDrumChannel; i < NumChannels; i++)
                {
                    // Drum set 1 (row 0) is the starting tuning for channels 6-8. Command
                    // 0x19-0x1B switches rows through UpdateDrumSet.
                    ushort freq = _header.DrumFrequenciesMusic[0, i - FirstDrumChannel];
                    WriteOPLL((uint)(0x10 + i), (byte)(freq & 0xFF));
                    WriteOPLL((uint)(0x20 + i), (byte)(freq >> 8));
                }
            }
        }

        // Routing must be known before the loop below, because UpdateInstrumentAudio and
        // UpdateInstrumentMusic write to both chips regardless of routing. Note events later check
        // IsAudioActive and IsMusicActive.
        ApplyChipMode();

        for (int i = 0; i < NumChannels; i++)
        {
            // Replacing the whole struct zeroes both NoteData memories, so no stale frequency or
            // instrument survives a rewind or seek.
            _channels[i] = new ChannelState
            {
                FrequencyMode = 0,
                PitchBendValue = 0,
                ReverbValue = (sbyte)_header.StartReverb[i]
            };

            // Every channel gets its OPL voice. In drum mode the OPLL instrument is skipped for
            // channels 6-8, because those channels are the rhythm section there.
            UpdateInstrumentAudio(i, _header.StartInstrumentsAudio[i]);
            if (i < FirstDrumChannel || !_header.IsDrumMode)
            {
                UpdateInstrumentMusic(i, _header.StartInstrumentsMusic[i]);
            }
        }

        _transposeValue = DefaultTranspose;
        _speed = _header.StartTempo;
        // A tempo of 0 would give a zero speed, and the counter check in Update would then never
        // reach the fetch branch, so speed is at least 1. At speed 1 each tick plays a step and
        // then fetches the next.
        if (_speed < 1) _speed = 1;
        // The cleared buffer plays first. With speed 4, the first Update plays the empty buffer
        // and resets the count to 0, the fourth Update reaches count 3 and fetches step 0, and the
        // fifth Update plays it.
        _speedCount = _speed - 1; // trigger fetch on first Update() call
        // Start at step MaxStep so first Update() pre-increments to 0 and fetches pattern data
        _position = MaxPosition;
        // The first fetch raises the step past MaxStep to 0 and calls NextPosition, which starts
        // position 0.
        _step = MaxStep;
        // _patternDataIndex set by NextPosition() on first fetch
        _isPlaying = true;
        _hasFinished = false;
        _hasStarted = false;

        Array.Clear(_stepBuffer);
        // The reset cleared the fine pans, so the mix, volume and mute settings are applied to the
        // chips again.
        UpdateAllPanning();
    }

    /// <summary>
    /// Derives each channel's chip (_stereoSettings) from the global chip mode in force.
    /// </summary>
    private void ApplyChipMode()
    {
        // MSX-AUDIO mode plays all channels on the audio chip
        if (GlobalChipMode == ChipModeOff)
        {
            // Global mode 0 (MSX-AUDIO) sends every channel and the drum column to the OPL only.
            for (int i = 0; i < 10; i++)
                _stereoSettings[i] = ChipModeAudio;
        }
        else if (GlobalChipMode == ChipModeAudio)
        {
            // Global mode 1 (MSX-MUSIC) sends everything to the OPLL. In drum mode, channels 6-8
            // are set to off, because their OPLL channels are busy with rhythm.
            for (int i = 0; i < 10; i++)
            {
                if (i >= FirstDrumChannel && i < NumChannels && _header.IsDrumMode)
                    _stereoSettings[i] = ChipModeOff;
                else
                    _stereoSettings[i] = ChipModeMusic;
            }
        }
        else
        {
            // Any other global mode takes the per-channel routing stored in the file.
            for (int i = 0; i < 10; i++)
                _stereoSettings[i] = _header.ChannelChipSet[i];
        }
    }

    /// <summary>
    /// Plays the song in another global chip mode (0 MSX-AUDIO, 1 MSX-MUSIC, 2 STEREO), or in the
    /// file's own when the mode is negative. Held notes are released first, so none keeps sounding
    /// on a chip that the channel leaves.
    /// </summary>
    public void SetChipMode(int globalMode)
    {
        // NoteOffEvent only releases notes on the chips the current routing selects, so it must
        // run before the routing changes.
        for (int ch = 0; ch < NumChannels; ch++) NoteOffEvent(ch);
        // A negative mode clears the override, so GlobalChipMode falls back to the file's own
        // value.
        _chipModeOverride = globalMode < 0 ? null : (byte)globalMode;
        ApplyChipMode();
    }

    /// <summary>
    /// Advances playback by one tick and returns false once stopped. Each call does four things in
    /// order: PSG decay, per-tick pitch effects, playing the buffered step when the speed counter
    /// wraps, and fetching the next step one tick before the next play.
    /// </summary>
    public bool Update()
    {
        if (!_isPlaying) return false;

        // PSG volume decay
        if (_psg.IsActive)
        {
            // The PSG drum envelope decays once per tick, not once per step.
            _psg.DecayVolume();
        }

        // Pitch bend and modulation run on every tick, so their speed does not depend on song
        // speed.
        HandleFrequencyEffects();

        _speedCount++;
        // Speed is the number of ticks per step. With speed 6, steps play on ticks 6, 12, 18 and
        // so on.
        if (_speedCount >= _speed)
        {
            _speedCount = 0;
            _debugWriter?.WriteLine($"--- Pos={_position} Step={_step} StepBuf=[{string.Join(",", _stepBuffer.Select(b => b.ToString("X2")))}] ---");

            // FM events and drums are skipped in SamplesOnly mode. Samples and commands still run.
            if (!SamplesOnly)
            {
                // Process FM channel events (notes, instruments, effects) - not in SamplesOnly mode
                for (int ch = 0; ch < NumChannels; ch++)
                {
                    if (_stepBuffer[ch] != 0)
                        ProcessChannelEvent(ch);
                }
                // Rhythm: OPLL drums and PSG drums
                PlayMusicDrum();
            }

            // Sample playback (independent layer, always on regardless of SamplesOnly)
            // frq=stepBuffer[9] (freq index), vol=stepBuffer[10] (vol), sam=stepBuffer[11] (high nibble)
            if (_playSamples)
            {
                // The frequency index and volume are always passed on. PlaySample keeps them as
                // the new defaults when they are non-zero, even on rows with no sample number.
                byte sampleFreq = _stepBuffer[9];       // frequency index (1-48)
                byte sampleVol = _stepBuffer[10];       // volume 0-127 (MBM scale)
                byte sampleNr = (byte)(_stepBuffer[11] >> 4); // sample number
                PlaySample(sampleFreq, sampleVol, sampleNr);
            }

            // The command runs after the events, so a tempo or pattern-end command from this row
            // affects only the fetch check below and later rows.
            if (_stepBuffer[CommandChannel] != 0)
                ProcessCommand();
        }
        // Fetches the next step one tick before it is due, so notes can be prepared ahead. With
        // speed 1, the count is 0 here on every call, so each Update plays a step and fetches the
        // next.
        if (_speedCount == _speed - 1)
        {
            // A pattern-end command sets _step to MaxStep, so this increment moves to the next
            // position at once.
            _step++;
            if (_step > MaxStep)
            {
                _step = 0;
                NextPosition();
            }
            // Decoding relies on _patternDataIndex continuing from the previous step, so steps
            // must be decoded in order.
            DecrunchStep();

            // New note preparation (not in SamplesOnly mode)
            if (!SamplesOnly)
            {
                for (int ch = 0; ch < NumChannels; ch++)
                {
                    // Only note bytes (1-0x60) are prepared. Setting FrequencyMode to 0 stops any
                    // pitch bend or modulation before the new note sounds.
                    if (_stepBuffer[ch] != 0 && _stepBuffer[ch] <= NoteOn)
                    {
                        _channels[ch].FrequencyMode = 0;
                        if (IsAudioActive(ch)) PrepareNoteAudio(ch, ref _channels[ch].Audio);
                        if (IsMusicActive(ch)) PrepareNoteMusic(ch, ref _channels[ch].Music);
                    }
                }
            }
        }

        return true;
    }

    #endregion

    #region Rendering

    /// <summary>Route only OPLL output (plus PSG) to the mix; skip OPL.</summary>
    public bool OpllOnly { get; set; }

    /// <summary>Route only OPL output (plus PSG) to the mix; skip OPLL.</summary>
    public bool OplOnly { get; set; }

    /// <summary>Only play PCM samples (from .mbk file); skip FM channel events and drums.</summary>
    public bool SamplesOnly { get; set; }

    /// <summary>Mute the PSG channel completely.</summary>
    public bool MutePsg { get; set; }

    /// <summary>Silence FM melody channels on both chips; rhythm, PCM and PSG keep playing.</summary>
    public bool DrumsOnly
    {
        // The setter re-applies panning, because drums-only works by giving the melody channels a
        // zero pan.
        get => _drumsOnly;
        set { _drumsOnly = value; UpdateAllPanning(); }
    }

    public float AudioLeftMix
    {
        get => _audioLeftMix;
        set { _audioLeftMix = value; UpdateAllPanning(); }
    }

    public float AudioRightMix
    {
        get => _audioRightMix;
        set { _audioRightMix = value; UpdateAllPanning(); }
    }

    public float MusicLeftMix
    {
        get => _musicLeftMix;
        set { _musicLeftMix = value; UpdateAllPanning(); }
    }

    public float MusicRightMix
    {
        get => _musicRightMix;
        set { _musicRightMix = value; UpdateAllPanning(); }
    }

    public float PsgLeftMix
    {
        get => _psgLeftMix;
        // The PSG setters do not touch the emulator pans, because GenerateSamples applies the PSG
        // mix itself on every sample.
        set { _psgLeftMix = value; }
    }

    public float PsgRightMix
    {
        get => _psgRightMix;
        set { _psgRightMix = value; }
    }

    public float RhythmLeftMix
    {
        get => _rhythmLeftMix;
        set { _rhythmLeftMix = value; UpdateAllPanning(); }
    }

    public float RhythmRightMix
    {
        get => _rhythmRightMix;
        set { _rhythmRightMix = value; UpdateAllPanning(); }
    }

    public float PcmLeftMix
    {
        get => _pcmLeftMix;
        set { _pcmLeftMix = value; UpdateAllPanning(); }
    }

    public float PcmRightMix
    {
        get => _pcmRightMix;
        set { _pcmRightMix = value; UpdateAllPanning(); }
    }

    public float AudioVolume
    {
        get => _audioVolume;
        // Volumes are clamped to 0-1. The mix properties are not clamped, because MakePanFine
        // normalises them.
        set { _audioVolume = Math.Clamp(value, 0f, 1f); UpdateAllPanning(); }
    }

    public float MusicVolume
    {
        get => _musicVolume;
        set { _musicVolume = Math.Clamp(value, 0f, 1f); UpdateAllPanning(); }
    }

    public float PsgVolume
    {
        get => _psgVolume;
        set { _psgVolume = Math.Clamp(value, 0f, 1f); }
    }

    public float RhythmVolume
    {
        get => _rhythmVolume;
        set { _rhythmVolume = Math.Clamp(value, 0f, 1f); UpdateAllPanning(); }
    }

    public float PcmVolume
    {
        get => _pcmVolume;
        set { _pcmVolume = Math.Clamp(value, 0f, 1f); UpdateAllPanning(); }
    }

    /// <summary>
    /// Returns false for out-of-range slots instead of throwing.
    /// </summary>
    public bool IsChannelMuted(int activityChannel) =>
        activityChannel >= 0 && activityChannel < TotalActivitySlots && _channelMuted[activityChannel];

    /// <summary>
    /// Stores the flag first, so PlayMusicDrum and PlaySample honour it even when the chips are
    /// already deleted. The pan change below only applies while both emulators exist.
    /// </summary>
    public void SetChannelMute(int activityChannel, bool muted)
    {
        if (activityChannel < 0 || activityChannel >= TotalActivitySlots)
            return;

        _channelMuted[activityChannel] = muted;
        if (_opl == nint.Zero || _opll == nint.Zero)
            return;

        // FM slots mute the channel on both chips. Unmuting recomputes every pan instead of one,
        // so DrumsOnly and other mutes stay in force.
        if (activityChannel < NumChannels)
        {
            if (muted)
            {
                EmuLib.OPL_setPanFine(_opl, (uint)activityChannel, new float[] { 0f, 0f });
                EmuLib.OPLL_setPanFine(_opll, (uint)activityChannel, new float[] { 0f, 0f });
            }
            else
            {
                UpdateAllPanning();
            }
            return;
        }

        // Rhythm slots map to the OPLL pan index in ActivityToOpllRhythm.
        if (activityChannel >= ActivityBD && activityChannel <= ActivityHH &&
            ActivityToOpllRhythm.TryGetValue(activityChannel, out var opllIndex))
        {
            if (muted)
                EmuLib.OPLL_setPanFine(_opll, opllIndex, new float[] { 0f, 0f });
            else
                UpdateAllPanning();
            return;
        }

        if (activityChannel == ActivitySample)
        {
            if (muted)
            {
                // The sample slot silences OPL pan slots 9-15, which UpdateAllPanning also treats
                // as the PCM output.
                for (uint ch = 9; ch < 16; ch++)
                    EmuLib.OPL_setPanFine(_opl, ch, new float[] { 0f, 0f });
            }
            else
            {
                UpdateAllPanning();
            }
            return;
        }

        if (activityChannel == ActivityPSG)
        {
            // The PSG is muted through MutePsg, which GenerateSamples checks, because the PSG has
            // no emulator pan.
            MutePsg = muted;
        }
    }

    /// <summary>
    /// Scales the OPLL rhythm attenuation by _rhythmVolume. Each drum has a 4-bit level where 15 is
    /// quietest. The steps added are (1 - volume) × 15, truncated, and the level is clamped at 15.
    /// </summary>
    private void ApplyOpllDrumVolume()
    {
        if (_opll == nint.Zero || !_header.IsDrumMode || _header.DrumVolumesMusic == null || _header.DrumVolumesMusic.Length < 3)
            return;

        // Example: a rhythm volume of 0.5 gives 7 steps, so a bass drum level of 3 becomes 10 and
        // a level of 12 is clamped to 15.
        int attenuationSteps = (int)((1f - _rhythmVolume) * 15f);
        byte reg0x36 = _header.DrumVolumesMusic[0];
        // Register 0x36 holds the bass drum in its low nibble and keeps its high nibble. In 0x37
        // the high nibble is the hi-hat and the low is the snare. In 0x38 they are the tom and the
        // cymbal.
        int bassDrumLevel = Math.Min(15, (reg0x36 & 0x0F) + attenuationSteps);
        WriteOPLL(0x36, (byte)(reg0x36 & 0xF0 | bassDrumLevel));

        byte reg0x37 = _header.DrumVolumesMusic[1];
        int hiHatLevel = Math.Min(15, ((reg0x37 >> 4) & 0x0F) + attenuationSteps);
        int snareDrumLevel = Math.Min(15, (reg0x37 & 0x0F) + attenuationSteps);
        WriteOPLL(0x37, (byte)(hiHatLevel << 4 | snareDrumLevel));

        byte reg0x38 = _header.DrumVolumesMusic[2];
        int tomLevel = Math.Min(15, ((reg0x38 >> 4) & 0x0F) + attenuationSteps);
        int cymbalLevel = Math.Min(15, (reg0x38 & 0x0F) + attenuationSteps);
        WriteOPLL(0x38, (byte)(tomLevel << 4 | cymbalLevel));
    }

    /// <summary>
    /// Converts a left/right mix into the coarse pan code used by OPL_setPan and OPLL_setPan: 0 for
    /// none, 1 for right, 2 for left, 3 for both. A side below 0.01 counts as silent.
    /// </summary>
    private static byte MixToPan(float leftMix, float rightMix)
    {
        if (leftMix < 0.01f && rightMix < 0.01f) return 0; // mute
        if (leftMix < 0.01f) return 1; // right only
        if (rightMix < 0.01f) return 2; // left only
        return 3; // both
    }

    /// <summary>
    /// Scales the pair so the louder side equals volume and keeps the ratio. For example, left 1,
    /// right 0.5 and volume 0.8 give {0.8, 0.4}. When both sides are near zero the result is
    /// silence, which avoids a division by zero.
    /// </summary>
    private static float[] MakePanFine(float leftMix, float rightMix, float volume)
    {
        float max = Math.Max(leftMix, rightMix);
        if (max < 0.001f)
            return new float[] { 0f, 0f };

        float scale = volume / max;
        return new float[] { leftMix * scale, rightMix * scale };
    }

    /// <summary>
    /// Recomputes every fine pan on both chips from the mix, volume, DrumsOnly and mute fields.
    /// Every setter and Rewind call it, so the emulator pans never depend on earlier calls.
    /// </summary>
    private void UpdateAllPanning()
    {
        // After Dispose the handles are zero, and the method then returns without touching the
        // chips.
        if (_opll == nint.Zero || _opl == nint.Zero) return;
        float[] muted = new float[] { 0f, 0f };

        // OPLL base channels 0-8 (music FM melody + instruments)
        float[] musicPan = DrumsOnly ? muted : MakePanFine(_musicLeftMix, _musicRightMix, _musicVolume);
        // A per-channel mute overrides the shared music pan for that channel only.
        for (uint ch = 0; ch < NumChannels; ch++)
            EmuLib.OPLL_setPanFine(_opll, ch, _channelMuted[ch] ? muted : musicPan);

        // OPLL rhythm channels 9-13 (if drum mode is in use)
        float[] rhythmPan = MakePanFine(_rhythmLeftMix, _rhythmRightMix, _rhythmVolume);
        // Each rhythm drum gets the shared rhythm pan unless its own activity slot is muted.
        foreach (var (activityCh, opllCh) in ActivityToOpllRhythm)
        {
            EmuLib.OPLL_setPanFine(_opll, opllCh, _channelMuted[activityCh] ? muted : rhythmPan);
        }
        // Rhythm volume is also written to the OPLL drum level registers, in addition to the pan.
        ApplyOpllDrumVolume();

        // OPL FM channels 0-8 (audio synth voices + FM rhythm)
        float[] audioPan = DrumsOnly ? muted : MakePanFine(_audioLeftMix, _audioRightMix, _audioVolume);
        // OPL channels 0-8 share the audio pan. FM channel mutes use the same slot numbers on both
        // chips.
        for (uint ch = 0; ch < NumChannels; ch++)
            EmuLib.OPL_setPanFine(_opl, ch, _channelMuted[ch] ? muted : audioPan);

        // OPL PCM channels 9-15 (PCM samples) - DrumsOnly doesn't zero these out
        float[] pcmPan = _channelMuted[ActivitySample] ? muted : MakePanFine(_pcmLeftMix, _pcmRightMix, _pcmVolume);
        // PCM pan slots 9-15 share one setting. DrumsOnly does not affect them.
        for (uint ch = 9; ch < 16; ch++)
            EmuLib.OPL_setPanFine(_opl, ch, pcmPan);
    }

    /// <summary>Refresh drum panning (applies all panning).</summary>
    private void UpdateDrumPanning()
    {
        UpdateAllPanning();
    }

    /// <summary>Generate stereo audio. Optionally also generate per-chip buffers (interleaved float stereo: OPL, OPLL, PSG).</summary>
    public void GenerateSamples(float[] buffer, int sampleCount, float[][]? channelBuffers = null)
    {
        // Writes sampleCount interleaved stereo frames, so buffer needs 2 × sampleCount floats.
        // Each channelBuffers array (OPL, OPLL, PSG) needs the same length, and those values are
        // not clamped.
        int[] oplOut = new int[2];
        int[] opllOut = new int[2];
        int[] psgOut = new int[2];

        for (int i = 0; i < sampleCount; i++)
        {
            // Each frame steps all three emulators by one sample. Emulator time only advances
            // here, not in Update.
            EmuLib.OPL_calcStereo(_opl, oplOut);
            EmuLib.OPLL_calcStereo(_opll, opllOut);

            // A muted PSG is not stepped at all, so it is frozen rather than kept running
            // silently.
            if (MutePsg)
                psgOut[0] = psgOut[1] = 0;
            else
                _psg.CalcStereo(psgOut);

            // PSG is taken from the first output and scaled down for the mix
            float psg = psgOut[0] / 32768.0f * 0.4f;
            // The PSG contributes mono: its left output drives both sides, scaled by 0.4, the PSG
            // volume, the per-side mix and 2.
            float psgL;
            float psgR;

            float oplL = oplOut[0] / 32768.0f;
            float oplR = oplOut[1] / 32768.0f;
            float opllL = opllOut[0] / 32768.0f;
            float opllR = opllOut[1] / 32768.0f;

            // Example: a PSG output of 16384 with volume 1 gives 0.2 per side before the mix
            // factor.
            psgL = psg * _psgVolume;
            psgR = psg * _psgVolume;

            float leftSample;
            float rightSample;

            // Drums-only sums both chips like the default branch, because the melody is already
            // silenced through zero pans. It is checked first, so OpllOnly and OplOnly have no
            // effect while it is on.
            if (DrumsOnly)
            {
                leftSample = (oplL + opllL + psgL * PsgLeftMix * 2.0f) * 1.5f;
                rightSample = (oplR + opllR + psgR * PsgRightMix * 2.0f) * 1.5f;
            }
            else if (OpllOnly)
            {
                leftSample = (opllL + psgL * PsgLeftMix * 2.0f) * 1.5f;
                rightSample = (opllR + psgR * PsgRightMix * 2.0f) * 1.5f;
            }
            else if (OplOnly)
            {
                leftSample = (oplL + psgL * PsgLeftMix * 2.0f) * 1.5f;
                rightSample = (oplR + psgR * PsgRightMix * 2.0f) * 1.5f;
            }
            else
            {
                leftSample = (oplL + opllL + psgL * PsgLeftMix * 2.0f) * 1.5f;
                rightSample = (oplR + opllR + psgR * PsgRightMix * 2.0f) * 1.5f;
            }

            // Example: OPL left 16384 (0.5) plus OPLL left 8192 (0.25) times 1.5 gives 1.125,
            // which is clamped to 1.0.
            buffer[i * 2]     = Math.Clamp(leftSample, -1f, 1f);
            buffer[i * 2 + 1] = Math.Clamp(rightSample, -1f, 1f);

            // Per-chip outputs get the same 1.5 gain and PSG factors as the main mix, without
            // clamping.
            if (channelBuffers != null)
            {
                channelBuffers[0][i * 2]     = oplL  * 1.5f;
                channelBuffers[0][i * 2 + 1] = oplR  * 1.5f;
                channelBuffers[1][i * 2]     = opllL * 1.5f;
                channelBuffers[1][i * 2 + 1] = opllR * 1.5f;
                channelBuffers[2][i * 2]     = psgL  * PsgLeftMix * 2.0f * 1.5f;
                channelBuffers[2][i * 2 + 1] = psgR  * PsgRightMix * 2.0f * 1.5f;
            }
        }
    }

    #endregion

    #region OPL/OPLL Register Writes

    /// <summary>
    /// All register writes go through here so that debug logging sees them. Only ADPCM control
    /// registers (0x07-0x12) and FM frequency registers are logged, and the write itself always
    /// happens.
    /// </summary>
    private void WriteOPL(uint reg, byte val)
    {
        if (_debugWriter != null)
        {
            // ADPCM control regs
            if (reg >= 7 && reg <= 0x12)
                _debugWriter.WriteLine($"    OPL ADPCM: reg=0x{reg:X2}, val=0x{val:X2}");
            // FM frequency regs
            else if ((reg >= 0xA0 && reg <= 0xA8) || (reg >= 0xB0 && reg <= 0xB8))
                _debugWriter.WriteLine($"    OPL write: reg=0x{reg:X2}, val=0x{val:X2}");
        }
        EmuLib.OPL_writeReg(_opl, reg, val);
    }

    /// <summary>
    /// Logs only registers 0x10-0x38. For instrument/volume registers the value is split into the
    /// instrument (high nibble) and a volume printed as 15 minus the attenuation.
    /// </summary>
    private void WriteOPLL(uint reg, byte val)
    {
        if (_debugWriter != null && reg >= 0x10 && reg <= 0x38)
        {
            // Instrument/volume regs (0x30-0x38): channel = reg - 0x30
            if (reg >= 0x30 && reg <= 0x38)
            {
                int ch = (int)reg - 48;
                int inst = val >> 4;
                int vol = val & 0x0F;
                _debugWriter.WriteLine($"    OPLL ch{ch} inst: {inst}, vol: {(15 - vol)}");
            }
            else
            {
                // Freq regs etc.
                _debugWriter.WriteLine($"    OPLL write: reg=0x{reg:X2}, val=0x{val:X2}");
            }
        }
        EmuLib.OPLL_writeReg(_opll, reg, val);
    }

    #endregion

    #region Pattern Decompression & Dump

    /// <summary>
    /// Pattern dump naming: step value 1 is C-1, and every 12 values raise the octave by one.
    /// </summary>
    private static readonly string[] NoteNames = { "C-", "C#", "D-", "D#", "E-", "F-", "F#", "G-", "G#", "A-", "A#", "B-" };

    /// <summary>
    /// Example: 13 gives index 12, octave 2, note C, so "C-2". 0x60 gives "B-8". Values outside
    /// 1-0x60 give "???".
    /// </summary>
    private static string GetNoteName(int stepValue)
    {
        if (stepValue < 1 || stepValue > NoteOn) return "???";
        int noteIndex = stepValue - 1; // 0-95
        int octave = noteIndex / 12 + 1;
        int note = noteIndex % 12;
        return $"{NoteNames[note]}{octave}";
    }

    /// <summary>
    /// While non-null, register writes and sample triggers are traced to it.
    /// </summary>
    private TextWriter? _debugWriter;
    /// <summary>
    /// Writes a settings summary at once from _stereoSettings and the header. A file must be loaded
    /// first, because the header arrays are null before Load.
    /// </summary>
    public void SetDebugWriter(TextWriter? writer)
    {
        _debugWriter = writer;
        if (writer != null)
        {
            // Log channel settings header
            string[] chipModes = { "OFF", "AUDIO", "MUSIC", "BOTH" };
            string[] instNames = { "User", "Violin", "Guitar", "Piano", "Flute", "Clarinet", "Oboe", "Trumpet", "Organ", "Horn", "Synth", "Harpsi", "Vibes", "SynBass", "AcBass", "Elec.Gtr" };
            writer.WriteLine("Channel Settings:");
            for (int ch = 0; ch < NumChannels; ch++)
            {
                int mode = _stereoSettings[ch];
                string chipMode = mode < 4 ? chipModes[mode] : $"?{mode}";
                int instMus = _header.StartInstrumentsMusic[ch];
                string instInfo = "";
                // Music instrument numbers 1-16 index the header tables. The OPLL preset number
                // found there is named, and values of 16 and up are shown as Custom 1 and upward.
                if (instMus >= 1 && instMus <= 16)
                {
                    int opllInst = _header.InstrumentMusic[instMus - 1];
                    int vol = 15 - _header.VolumeMusic[instMus - 1];
                    string instName = opllInst < 16 ? instNames[opllInst] : $"Custom{opllInst - 15}";
                    instInfo = $" -> OPLL: {instName}(vol={vol})";
                }
                writer.WriteLine($"  Ch{ch}: {chipMode}, AudioInst={_header.StartInstrumentsAudio[ch]}, MusicInst={instMus}, Reverb={(sbyte)_header.StartReverb[ch]}{instInfo}");
            }
            writer.WriteLine($"  Tempo: {_header.StartTempo} -> Speed: {_speed}");
            // Decode and log chip mode
            string globalChipMode;
            switch (_header.GlobalChipMode)
            {
                case 0: globalChipMode = "MSX-AUDIO"; break;
                case 1: globalChipMode = "MSX-MUSIC"; break;
                case 2: globalChipMode = "STEREO"; break;
                default: globalChipMode = $"?({_header.GlobalChipMode})"; break;
            }
            writer.WriteLine($"  Global Chip Mode (xchip): {_header.GlobalChipMode} ({globalChipMode})");
            writer.WriteLine();
        }
    }

    /// <summary>
    /// Routing modes 1 and 3 play on the OPL. Every event handler checks this first, so a channel
    /// routed away from the OPL never writes to its registers.
    /// </summary>
    private bool IsAudioActive(int ch) => _stereoSettings[ch] == ChipModeAudio || _stereoSettings[ch] == ChipModeBoth;
    /// <summary>
    /// Routing modes 2 and 3 play on the OPLL, except that in drum mode channels 6-8 never do,
    /// because those OPLL channels belong to the rhythm section.
    /// </summary>
    private bool IsMusicActive(int ch) => (_stereoSettings[ch] == ChipModeMusic || _stereoSettings[ch] == ChipModeBoth) && (!_header.IsDrumMode || ch < FirstDrumChannel);

    /// <summary>
    /// Moves to the next position and points the pattern reader at its data. At the end of the song
    /// it jumps to LoopPosition, or stops when the song does not loop.
    /// </summary>
    private void NextPosition()
    {
        // SongLength is the last valid index, so a song with SongLength 3 plays positions 0-3.
        if (_position < _header.SongLength)
        {
            _position++;
            _hasStarted = true;
        }
        else
        {
            // The very first call after Rewind also arrives here, with _position at 255 and
            // _hasStarted false. It neither finishes nor stops and starts at position 0.
            if (_hasStarted) _hasFinished = true;
            // The _position check keeps the start case from jumping to the loop point.
            if (_header.LoopPosition != MaxPosition && _position != MaxPosition)
                _position = _header.LoopPosition;
            else
            {
                if (_hasStarted) { Stop(); return; }
                _position = 0;
            }
            _hasStarted = true;
        }

        // A pattern number of 0, one above the parsed count, or an offset past the end of the file
        // leaves the reader empty, so DecrunchStep fills that position's steps with zeros.
        int patternNum = _positionTable[_position];
        if (patternNum >= 1 && patternNum <= _patternAddresses.Length)
        {
            int offset = _patternAddresses[patternNum - 1];
            // Edit files carry one extra leading marker byte, so their offsets are shifted by one.
            if (_isEditMode) offset++;
            if (offset >= 0 && offset < _rawData.Length)
            {
                _currentPatternData = _rawData;
                _patternDataIndex = offset;
            }
            else
            {
                _currentPatternData = Array.Empty<byte>();
                _patternDataIndex = 0;
            }
        }
        else
        {
            _currentPatternData = Array.Empty<byte>();
            _patternDataIndex = 0;
        }
    }

    /// <summary>
    /// Decodes one step from the run-length packed pattern stream into _stepBuffer, advancing
    /// _patternDataIndex past exactly the bytes used.
    /// </summary>
    private void DecrunchStep()
    {
        int bufIdx = 0;
        while (bufIdx < StepBufferSize && _patternDataIndex < _currentPatternData.Length)
        {
            byte packed = _currentPatternData[_patternDataIndex++];
            // A byte of 243 or more stands for a run of (byte − 242) empty slots, so 243 is one
            // zero and 255 is thirteen. Other bytes are stored as they are. A run longer than the
            // slots left is cut at the end of the step.
            if (packed >= 243)
            {
                int count = packed - 242;
                for (int i = 0; i < count && bufIdx < StepBufferSize; i++)
                    _stepBuffer[bufIdx++] = 0;
            }
            else
                _stepBuffer[bufIdx++] = packed;
        }
        // When the stream runs out, the rest of the step becomes empty.
        while (bufIdx < StepBufferSize)
            _stepBuffer[bufIdx++] = 0;
    }

    /// <summary>
    /// Precomputes the OPL frequency for the note in this channel's step byte, so NoteOnEvent only
    /// has to write it.
    /// </summary>
    private void PrepareNoteAudio(int channel, ref NoteData note)
    {
        // Adding the transpose and wrapping into 49-144 keeps the result within the 96 notes. With
        // transpose 42, note 1 gives 43, which wraps to 139 and then to 91 after the 48 is
        // subtracted. With the default transpose 48, note n stays n.
        int transposedNote = _stepBuffer[channel] + _transposeValue;
        if (transposedNote > CommandTranspose + NoteOn - 1) transposedNote -= NoteOn;
        else if (transposedNote < CommandTranspose) transposedNote += NoteOn;
        transposedNote -= DefaultTranspose;
        note.LastNote = (byte)transposedNote;
        // LastNote is stored even when it falls outside the table, and NoteLinkEvent starts from
        // it. The Next values are then left unchanged.
        if (transposedNote < 1 || transposedNote > FrequencyTable.Length) return;
        // The OPL value is the table value doubled. Note 1 gives 173 × 2 = 0x15A.
        ushort freq = (ushort)(FrequencyTable[transposedNote - 1] << 1);
        // The reverb offset, doubled, is added to the low byte only, so it wraps within the byte
        // without carrying into the high byte.
        byte freqLow = (byte)((freq & 0xFF) + (_channels[channel].ReverbValue << 1));
        int freqWord = (byte)(freq >> 8) << 8 | freqLow;
        // The minus 1 applies to the whole word and can borrow from the high byte. With reverb 0,
        // 0x15A becomes low 0x59 and high 0x01.
        freqWord--;
        note.NextFreqLow = (byte)(freqWord & 0xFF);
        note.NextFreqHigh = (byte)((freqWord >> 8) & 0xFF);
    }

    /// <summary>
    /// Same transposition as PrepareNoteAudio. The OPLL takes the table value as it is, so note 13
    /// (685 = 0x2AD) becomes low 0xAD and high 0x02, which is F-number 173 at block 1.
    /// </summary>
    private void PrepareNoteMusic(int channel, ref NoteData note)
    {
        int transposedNote = _stepBuffer[channel] + _transposeValue;
        if (transposedNote > CommandTranspose + NoteOn - 1) transposedNote -= NoteOn;
        else if (transposedNote < CommandTranspose) transposedNote += NoteOn;
        transposedNote -= DefaultTranspose;
        note.LastNote = (byte)transposedNote;
        if (transposedNote < 1 || transposedNote > FrequencyTable.Length) return;
        ushort freq = FrequencyTable[transposedNote - 1];
        // The reverb offset is added to the low byte only and wraps within the byte.
        note.NextFreqLow = (byte)((freq & 0xFF) + _channels[channel].ReverbValue);
        note.NextFreqHigh = (byte)(freq >> 8);
    }

    /// <summary>
    /// The caller skips zero bytes. The ranges are tested in ascending order, so each comparison
    /// only needs the upper bound of its range.
    /// </summary>
    private void ProcessChannelEvent(int ch)
    {
        byte value = _stepBuffer[ch];
        if (value <= NoteOn) NoteOnEvent(ch);
        else if (value == NoteOff) NoteOffEvent(ch);
        else if (value < VolumeChange) InstrumentChangeEvent(ch);
        else if (value < StereoSet) VolumeChangeEvent(ch);
        else if (value < NoteLink) StereoChangeEvent(ch);
        else if (value < Pitch) NoteLinkEvent(ch);
        else if (value < BrightnessNegative) PitchEvent(ch);
        else if (value < Reverb) BrightnessEvent(ch, false);
        else if (value < BrightnessPositive) ReverbEvent(ch);
        else if (value < Sustain) BrightnessEvent(ch, true);
        else if (value == Sustain) SustainEvent(ch);
        else ModulationEvent(ch);
    }

    /// <summary>
    /// Example: 0x01 gives speed 24 and 0x17 gives speed 2. 0x19-0x1B pick drum sets 1-3. 0x37 sets
    /// transpose 48.
    /// </summary>
    private void ProcessCommand()
    {
        byte cmd = _stepBuffer[CommandChannel];
        if (cmd <= CommandTempo) { _speed = CommandDrumSetMusic - cmd; return; }
        // The next fetch then raises _step past MaxStep and starts the next position, which skips
        // the pattern's remaining rows.
        if (cmd == CommandPatternEnd) { _step = MaxStep; return; }
        if (cmd < CommandStatusByte) { UpdateDrumSet(cmd - CommandDrumSetMusic + 1); return; }
        if (cmd >= CommandTranspose) _transposeValue = cmd - 55 + DefaultTranspose;
    }

    /// <summary>
    /// Triggers the drum patch from the low nibble of step byte 11. Patch n takes its settings from
    /// DrumSetupMusicPsg[n − 1].
    /// </summary>
    private void PlayMusicDrum()
    {
        if (SamplesOnly) return;
        byte drumPatch = (byte)(_stepBuffer[DrumChannel] & 0x0F);
        if (drumPatch == 0) return;
        byte patch = _header.DrumSetupMusicPsg[drumPatch - 1];
        // Both the OPLL rhythm and the PSG drums only fire when the drum column's routing (entry
        // 9) has the music bit 1 set.
        bool hasMusic = (_stereoSettings[9] & 2) != 0;

        // PSG drum trigger
        if (patch >= 0x20 && hasMusic && !MutePsg && !_channelMuted[ActivityPSG])
        {
            // (patch << 3) & 7 is always 0, so this is the top three bits minus 1. For example,
            // patch 0x45 gives 2 − 1 = 1. Patches below 0x20 play no PSG drum.
            int psgIdx = (((patch << 3) | (patch >> 5)) & 7) - 1;
            if (psgIdx >= 0 && psgIdx < MBMConstants.PsgDrums.Length)
            {
                var (drum, psgDrum, data, volume) = MBMConstants.PsgDrums[psgIdx];
                _psg.TriggerDrum(drum, data, psgDrum, volume);
                _channelActivity[ActivityPSG] = 4;
            }
        }

        // OPLL (FM) rhythm drums
        if (_header.IsDrumMode && hasMusic)
        {
            // The low five bits are the OPLL rhythm keys: bass drum 0x10, snare 0x08, tom 0x04,
            // cymbal 0x02, hi-hat 0x01. A muted drum has its key cleared so it does not sound.
            byte rhythmKeys = (byte)(patch & 0x1F);
            if (_channelMuted[ActivityBD]) rhythmKeys &= unchecked((byte)~(1 << 4));  // BD bit 4
            if (_channelMuted[ActivitySD]) rhythmKeys &= unchecked((byte)~(1 << 3));  // SD bit 3
            if (_channelMuted[ActivityTOM]) rhythmKeys &= unchecked((byte)~(1 << 2)); // TOM bit 2
            if (_channelMuted[ActivityCYM]) rhythmKeys &= unchecked((byte)~(1 << 1)); // CYM bit 1
            if (_channelMuted[ActivityHH]) rhythmKeys &= unchecked((byte)~(1 << 0));  // HH bit 0

            // Drums left out of the patch are keyed off by both writes. The second write adds
            // rhythm-mode bit 5.
            WriteOPLL(0x0E, rhythmKeys);
            WriteOPLL(0x0E, (byte)(rhythmKeys | 0x20));

            if ((rhythmKeys & 0x10) != 0) _channelActivity[ActivityBD] = 4;
            if ((rhythmKeys & 0x08) != 0) _channelActivity[ActivitySD] = 4;
            if ((rhythmKeys & 0x04) != 0) _channelActivity[ActivityTOM] = 4;
            if ((rhythmKeys & 0x02) != 0) _channelActivity[ActivityCYM] = 4;
            if ((rhythmKeys & 0x01) != 0) _channelActivity[ActivityHH] = 4;
        }
    }

    /// <summary>
    /// Starts ADPCM sample sampleNumber (1-based) on the Y8950 with the remembered frequency and
    /// volume. A sample number of 0 only updates those remembered values.
    /// </summary>
    private void PlaySample(byte frequency, byte volume, byte sampleNumber)
    {
        if (!_playSamples || _sampleKit == null || _channelMuted[ActivitySample])
            return;

        // Only update if valid values
        if (frequency > 0) _lastSampleFreq = frequency;
        // A zero frequency or volume means no change, so a sample triggered without them reuses
        // the last values, or 49 and 127 at first.
        if (volume > 0) _lastSampleVol = volume;

        // Sample number 0 means no sample to play
        if (sampleNumber == 0 || sampleNumber > MBKLoader.NumSampleBlocks)
            return;

        // Mark the sample channel active
        _channelActivity[ActivitySample] = 4;

        // Sample data from .MBK is addressed at 4-byte granularity.
        // Blocks are uploaded at sampleNumber-1 index (0-based in array).
        var block = _sampleKit.Samples[sampleNumber - 1];

        // The kit stores start and end addresses in 4-byte units of RAM. The debug line shows the
        // byte addresses as address × 4.
        if (MBMDebug.Enabled)
        {
            Console.WriteLine($"[SAMPLE] Trigger #{sampleNumber}: frq={_lastSampleFreq}, vol={_lastSampleVol}, addr=0x{block.StartAddress:X4}-0x{block.EndAddress:X4}");
        }
        _debugWriter?.WriteLine($"  PlaySample: frq={_lastSampleFreq}, vol={_lastSampleVol}, sam={sampleNumber}, addr=0x{block.StartAddress:X4}-0x{block.EndAddress:X4}, ramByte={block.StartAddress * 4}-{block.EndAddress * 4}");

        // Convert frequency index to Y8950 DELTA-N
        int freqIndex = _lastSampleFreq - 1;  // 1-based to 0-based
        // The index is clamped to the 60 table entries, so out-of-range values play at the nearest
        // end.
        if (freqIndex < 0) freqIndex = 0;
        if (freqIndex >= AdpcmDeltaN.Length) freqIndex = AdpcmDeltaN.Length - 1;

        // DELTA-N is the Y8950's playback rate. It is split across registers 0x11 (high byte) and
        // 0x10 (low byte).
        ushort deltaN = AdpcmDeltaN[freqIndex];
        WriteOPL(0x11, (byte)((deltaN >> 8) & 0xFF));
        WriteOPL(0x10, (byte)(deltaN & 0xFF));

        // Volume 0-127 scaled to the ADPCM level register
        int adpcmLevel = (int)(_lastSampleVol * 3 * _pcmVolume);
        // Example: volume 127 at full PCM volume gives 381, which is capped at 255. Volume 60 at
        // PCM volume 0.5 gives 90.
        if (adpcmLevel > 0xFF) adpcmLevel = 0xFF;
        WriteOPL(0x12, (byte)adpcmLevel);

        // Start and end addresses
        WriteOPL(0x09, (byte)(block.StartAddress & 0xFF));
        // Start address goes in 0x09/0x0A and end address in 0x0B/0x0C, each low byte first.
        WriteOPL(0x0A, (byte)((block.StartAddress >> 8) & 0xFF));
        WriteOPL(0x0B, (byte)(block.EndAddress & 0xFF));
        WriteOPL(0x0C, (byte)((block.EndAddress >> 8) & 0xFF));

        // Reset, then start playback
        WriteOPL(0x07, 0x01);
        // Writing the reset first restarts a sample that is still playing from its new start
        // address.
        WriteOPL(0x07, 0xA0);
    }

    /// <summary>
    /// Sounds the note that Update prepared on the previous fetch tick, on every chip the channel
    /// is routed to.
    /// </summary>
    private void NoteOnEvent(int ch)
    {
        _channelActivity[ch] = 4; // active (countdown to 0)
        if (IsAudioActive(ch))
        {
            // Low byte first, then the high byte with key bit 0x20 cleared and then set. A held
            // note therefore gets a fresh off-to-on edge and restarts its attack.
            byte reg = FreqRegs[ch];
            WriteOPL(reg, _channels[ch].Audio.NextFreqLow);
            _channels[ch].Audio.LastFreqLow = _channels[ch].Audio.NextFreqLow;
            reg += 0x10;
            WriteOPL(reg, (byte)(_channels[ch].Audio.NextFreqHigh & 0xDF));
            WriteOPL(reg, (byte)(_channels[ch].Audio.NextFreqHigh | 0x20));
            _channels[ch].Audio.LastFreqHigh = (byte)(_channels[ch].Audio.NextFreqHigh | 0x20);
        }
        if (IsMusicActive(ch))
        {
            // The OPLL uses 0x10+ch for the low byte and 0x20+ch for the high byte, with the key
            // bit at 0x10. Last* store the key-on value so that later effects keep the note
            // sounding.
            byte reg = (byte)(0x10 + ch);
            WriteOPLL(reg, _channels[ch].Music.NextFreqLow);
            _channels[ch].Music.LastFreqLow = _channels[ch].Music.NextFreqLow;
            reg = (byte)(0x20 + ch);
            byte keyOff = (byte)(_channels[ch].Music.NextFreqHigh & 0xEF);
            byte keyOn = (byte)(_channels[ch].Music.NextFreqHigh | 0x10);
            WriteOPLL(reg, keyOff);
            WriteOPLL(reg, keyOn);
            _channels[ch].Music.LastFreqHigh = keyOn;
        }
    }

    /// <summary>
    /// Releases the note at its current pitch by rewriting the last frequency with the key bit
    /// cleared. The pitch effect is stopped first so the release is not bent.
    /// </summary>
    private void NoteOffEvent(int ch)
    {
        _channels[ch].FrequencyMode = 0;
        if (IsAudioActive(ch))
        {
            byte reg = FreqRegs[ch];
            WriteOPL(reg, _channels[ch].Audio.LastFreqLow);
            // Only the OPL key bit 0x20 is cleared. The block and F-number stay so the release
            // tail keeps its pitch.
            byte val = (byte)(_channels[ch].Audio.LastFreqHigh & 0xDF);
            WriteOPL((uint)(reg + 0x10), val);
            _channels[ch].Audio.LastFreqHigh = val;
        }
        if (IsMusicActive(ch))
        {
            WriteOPLL((uint)(0x10 + ch), _channels[ch].Music.LastFreqLow);
            byte val = (byte)(_channels[ch].Music.LastFreqHigh & 0xEF);
            WriteOPLL((uint)(0x20 + ch), val);
            _channels[ch].Music.LastFreqHigh = val;
        }
    }

    /// <summary>
    /// 0x62 selects instrument 1 and 0x71 selects 16. The same number picks the OPL voice and,
    /// through the header's music table, the OPLL instrument.
    /// </summary>
    private void InstrumentChangeEvent(int ch)
    {
        _channels[ch].FrequencyMode = 0;
        int newInstrument = _stepBuffer[ch] - InstrumentChange + 1;
        if (IsAudioActive(ch)) UpdateInstrumentAudio(ch, (byte)newInstrument);
        if (IsMusicActive(ch)) UpdateInstrumentMusic(ch, (byte)newInstrument);
    }

    /// <summary>
    /// The volume step is 0-0x3E, where larger is quieter. The OPL carrier level gets it directly,
    /// which also sets the register's top two bits to 0. The OPLL gets it divided by 4.
    /// </summary>
    private void VolumeChangeEvent(int ch)
    {
        byte newVolume = (byte)(_stepBuffer[ch] - VolumeChange);
        if (IsAudioActive(ch)) WriteOPL(VolRegs[ch], newVolume);
        if (IsMusicActive(ch))
        {
            int instrument = _channels[ch].Music.LastInstrument;
            // The OPLL register only has a 4-bit instrument field. Custom patches (stored as 16
            // and up) sound through instrument 0, the user patch slot.
            if (instrument > 0x0F) instrument = 0x00;
            // Example: byte 0x92 gives 0x20, so the OPL level is 32 and the OPLL attenuation is 8.
            int attenuation = newVolume >> 2;
            WriteOPLL((uint)(0x30 + ch), (byte)(instrument << 4 | attenuation));
        }
    }

    /// <summary>
    /// Changes the channel's routing mid-song. 0xB1 gives 1 (audio), 0xB2 gives 2 (music) and 0xB3
    /// gives 3 (both).
    /// </summary>
    private void StereoChangeEvent(int ch)
    {
        _channels[ch].FrequencyMode = 0;
        _stereoSettings[ch] = (byte)(_stepBuffer[ch] - StereoSet + 1);
        // A chip the channel no longer uses gets its frequency registers zeroed, which also clears
        // its key bit so a held note stops there.
        if (!IsAudioActive(ch))
        {
            WriteOPL(FreqRegs[ch], 0);
            WriteOPL((uint)(FreqRegs[ch] + 0x10), 0);
        }
        if (!IsMusicActive(ch))
        {
            WriteOPLL((uint)(0x10 + ch), 0);
            WriteOPLL((uint)(0x20 + ch), 0);
        }
    }

    /// <summary>
    /// Slides the sounding note by −9 to +9 semitones (0xB4-0xC6 minus 189) without restarting it.
    /// The key bit is written set with no off-to-on edge.
    /// </summary>
    private void NoteLinkEvent(int ch)
    {
        int linkValue = _stepBuffer[ch] - 189;
        if (IsAudioActive(ch))
        {
            // LastNote wraps as a byte. When the result leaves the 1-96 table range, the note
            // moves but no register is written.
            _channels[ch].Audio.LastNote = (byte)(_channels[ch].Audio.LastNote + linkValue);
            int tnote = _channels[ch].Audio.LastNote;
            if (tnote >= 1 && tnote <= FrequencyTable.Length)
            {
                // Here the minus 1 applies before the reverb offset is added, and the low byte
                // wraps without carry, the same as PrepareNoteAudio.
                ushort freq = (ushort)((FrequencyTable[tnote - 1] << 1) - 1);
                byte freqLow = (byte)((freq & 0xFF) + (_channels[ch].ReverbValue << 1));
                byte freqHigh = (byte)((freq >> 8) | 0x20);
                WriteOPL(FreqRegs[ch], freqLow);
                WriteOPL((uint)(FreqRegs[ch] + 0x10), freqHigh);
                _channels[ch].Audio.LastFreqLow = freqLow;
                _channels[ch].Audio.LastFreqHigh = freqHigh;
            }
        }
        if (IsMusicActive(ch))
        {
            _channels[ch].Music.LastNote = (byte)(_channels[ch].Music.LastNote + linkValue);
            int tnote = _channels[ch].Music.LastNote;
            if (tnote >= 1 && tnote <= FrequencyTable.Length)
            {
                ushort freq = FrequencyTable[tnote - 1];
                byte freqLow = (byte)((freq & 0xFF) + _channels[ch].ReverbValue);
                byte freqHigh = (byte)((freq >> 8) | 0x10);
                WriteOPLL((uint)(0x10 + ch), freqLow);
                WriteOPLL((uint)(0x20 + ch), freqHigh);
                _channels[ch].Music.LastFreqLow = freqLow;
                _channels[ch].Music.LastFreqHigh = freqHigh;
            }
        }
    }

    /// <summary>
    /// From the next tick on, HandlePitchBend adds the signed amount to the sounding frequency on
    /// every tick, until a new note, note-off, instrument, stereo or sustain event resets
    /// FrequencyMode.
    /// </summary>
    private void PitchEvent(int ch)
    {
        _channels[ch].FrequencyMode = 1;
        // 0xC7-0xD9 give −9 to +9. For example, 0xD3 gives +3: +6 per tick on the OPL and +3 on
        // the OPLL.
        _channels[ch].PitchBendValue = (sbyte)(_stepBuffer[ch] - 0xD0);
    }

    /// <summary>
    /// Only the OPL is affected. The signed increment (−6 to −1 for 0xDA-0xDF, +1 to +6 for
    /// 0xE7-0xEC) is added to the modulator level byte, which is stored and written to the
    /// modulator register.
    /// </summary>
    private void BrightnessEvent(int ch, bool positive)
    {
        int brightnessInc = positive ? _stepBuffer[ch] - 0xE6 : _stepBuffer[ch] - 0xE0;
        if (IsAudioActive(ch))
        {
            // Adding the low six bits and the top two bits separately gives the same sum as adding
            // the whole byte.
            brightnessInc += _channels[ch].Audio.Brightness & 0x3F;
            brightnessInc += _channels[ch].Audio.Brightness & 0xC0;
            _channels[ch].Audio.Brightness = (byte)brightnessInc;
            WriteOPL((uint)(VolRegs[ch] - 3), (byte)brightnessInc);
        }
    }

    /// <summary>
    /// 0xE0-0xE6 give −3 to +3. The value is only stored and takes effect at the next prepared or
    /// linked note.
    /// </summary>
    private void ReverbEvent(int ch)
    {
        _channels[ch].ReverbValue = (sbyte)(_stepBuffer[ch] - 0xE3);
    }

    /// <summary>
    /// The OPL gets a plain key-off. The OPLL gets a key-off with sustain bit 0x20 set, so its
    /// release uses the OPLL sustain setting.
    /// </summary>
    private void SustainEvent(int ch)
    {
        _channels[ch].FrequencyMode = 0;
        if (IsAudioActive(ch))
        {
            WriteOPL(FreqRegs[ch], _channels[ch].Audio.LastFreqLow);
            byte val = (byte)(_channels[ch].Audio.LastFreqHigh & 0xDF);
            WriteOPL((uint)(FreqRegs[ch] + 0x10), val);
            _channels[ch].Audio.LastFreqHigh = val;
        }
        if (IsMusicActive(ch))
        {
            WriteOPLL((uint)(0x10 + ch), _channels[ch].Music.LastFreqLow);
            byte val = (byte)((_channels[ch].Music.LastFreqHigh & 0xEF) | 0x20);
            WriteOPLL((uint)(0x20 + ch), val);
            _channels[ch].Music.LastFreqHigh = val;
        }
    }

    /// <summary>
    /// Starts the modulation cycle at the first entry of ModulationValues. HandleModulation then
    /// moves the mode forward on every tick.
    /// </summary>
    private void ModulationEvent(int ch)
    {
        _channels[ch].FrequencyMode = 2;
    }

    /// <summary>
    /// Runs once per tick from Update for all nine channels, whether or not a step is played.
    /// </summary>
    private void HandleFrequencyEffects()
    {
        for (int ch = 0; ch < NumChannels; ch++)
        {
            if (_channels[ch].FrequencyMode == 1) HandlePitchBend(ch);
            else if (_channels[ch].FrequencyMode >= 2) HandleModulation(ch);
        }
    }

    /// <summary>
    /// Adds the bend to the full 16-bit value from Last*, so a carry moves into the high byte and
    /// the key bit stored there stays set. The OPL step is doubled to match its doubled F-numbers.
    /// </summary>
    private void HandlePitchBend(int ch)
    {
        if (IsAudioActive(ch))
        {
            int val = (_channels[ch].Audio.LastFreqHigh << 8) + _channels[ch].Audio.LastFreqLow;
            val += _channels[ch].PitchBendValue * 2;
            _channels[ch].Audio.LastFreqLow = (byte)(val & 0xFF);
            _channels[ch].Audio.LastFreqHigh = (byte)(val >> 8);
            WriteOPL(FreqRegs[ch], _channels[ch].Audio.LastFreqLow);
            WriteOPL((uint)(FreqRegs[ch] + 0x10), _channels[ch].Audio.LastFreqHigh);
        }
        if (IsMusicActive(ch))
        {
            int val = (_channels[ch].Music.LastFreqHigh << 8) + _channels[ch].Music.LastFreqLow;
            val += _channels[ch].PitchBendValue;
            _channels[ch].Music.LastFreqLow = (byte)(val & 0xFF);
            _channels[ch].Music.LastFreqHigh = (byte)(val >> 8);
            WriteOPLL((uint)(0x10 + ch), _channels[ch].Music.LastFreqLow);
            WriteOPLL((uint)(0x20 + ch), _channels[ch].Music.LastFreqHigh);
        }
    }

    /// <summary>
    /// Applies ModulationValues[FrequencyMode − 2] in the same way as a pitch bend, then moves to
    /// the next entry and wraps after ten. Modes 2-11 therefore cycle and return the pitch to where
    /// it started.
    /// </summary>
    private void HandleModulation(int ch)
    {
        int param = _channels[ch].FrequencyMode - 2;
        int modValue = ModulationValues[param];

        if (IsAudioActive(ch))
        {
            int val = (_channels[ch].Audio.LastFreqHigh << 8) + _channels[ch].Audio.LastFreqLow;
            val += modValue * 2;
            _channels[ch].Audio.LastFreqLow = (byte)(val & 0xFF);
            _channels[ch].Audio.LastFreqHigh = (byte)(val >> 8);
            WriteOPL(FreqRegs[ch], _channels[ch].Audio.LastFreqLow);
            WriteOPL((uint)(FreqRegs[ch] + 0x10), _channels[ch].Audio.LastFreqHigh);
        }
        if (IsMusicActive(ch))
        {
            int val = (_channels[ch].Music.LastFreqHigh << 8) + _channels[ch].Music.LastFreqLow;
            val += modValue;
            _channels[ch].Music.LastFreqLow = (byte)(val & 0xFF);
            _channels[ch].Music.LastFreqHigh = (byte)(val >> 8);
            WriteOPLL((uint)(0x10 + ch), _channels[ch].Music.LastFreqLow);
            WriteOPLL((uint)(0x20 + ch), _channels[ch].Music.LastFreqHigh);
        }

        _channels[ch].FrequencyMode++;
        if (_channels[ch].FrequencyMode >= 2 + ModulationValues.Length)
            _channels[ch].FrequencyMode = 2;
    }

    /// <summary>
    /// Voice numbers outside 1-16 are ignored. The nine voice bytes are written to this channel's
    /// registers from InstrumentRegs, and the modulator level is kept as the base for brightness
    /// changes.
    /// </summary>
    private void UpdateInstrumentAudio(int ch, byte instrument)
    {
        if (instrument < 1 || instrument > 16) return;
        _channels[ch].Audio.LastInstrument = instrument;
        _channels[ch].Audio.Brightness = _header.VoiceDataAudio[instrument - 1, 2];
        for (int i = 0; i < 9; i++)
        {
            byte reg = InstrumentRegs[ch, i];
            byte val = _header.VoiceDataAudio[instrument - 1, i];
            WriteOPL(reg, val);
        }
    }

    /// <summary>
    /// Looks up the OPLL instrument and volume for this index in the header. Preset numbers 1-15
    /// are written directly. 0 loads user patch 0, and 16 and up load user patch (value − 16) and
    /// select instrument 0.
    /// </summary>
    private void UpdateInstrumentMusic(int ch, byte instrumentIndex)
    {
        if (instrumentIndex < 1 || instrumentIndex > 16) return;
        int instrument = _header.InstrumentMusic[instrumentIndex - 1];
        int volume = _header.VolumeMusic[instrumentIndex - 1];
        _channels[ch].Music.LastInstrument = (byte)instrument;
        // The OPLL has one user patch slot shared by every channel, so loading a patch here also
        // changes any other channel currently on instrument 0.
        if (instrument == 0) LoadUserInstrumentToOPLL(0);
        else if (instrument >= 16) { LoadUserInstrumentToOPLL(instrument - 16); instrument = 0; }
        // Only the low nibble of the header volume is used, as the OPLL attenuation.
        WriteOPLL((uint)(0x30 + ch), (byte)(instrument << 4 | (volume & 0x0F)));
    }

    /// <summary>
    /// Writes the eight bytes of one of the six header patches into OPLL registers 0-7, the user
    /// patch slot. Indexes outside 0-5 are ignored.
    /// </summary>
    private void LoadUserInstrumentToOPLL(int instrumentIndex)
    {
        if (instrumentIndex < 0 || instrumentIndex >= 6) return;
        if (_header.OriginalInstrumentData == null) return;
        for (int i = 0; i < 8; i++)
        {
            byte val = _header.OriginalInstrumentData[instrumentIndex, i];
            WriteOPLL((uint)i, val);
        }
    }

    /// <summary>
    /// drumSet 1-3 from commands 0x19-0x1B selects a row of drum frequencies for OPLL channels 6-8.
    /// </summary>
    private void UpdateDrumSet(int drumSet)
    {
        for (int i = FirstDrumChannel; i < NumChannels; i++)
        {
            ushort freq = _header.DrumFrequenciesMusic[drumSet - 1, i - FirstDrumChannel];
            WriteOPLL((uint)(0x10 + i), (byte)(freq & 0xFF));
            WriteOPLL((uint)(0x20 + i), (byte)(freq >> 8));
        }
    }

    /// <summary>
    /// Stops Update from advancing and zeroes every channel's key/block register on both chips.
    /// ADPCM playback and the PSG are left as they are.
    /// </summary>
    public void Stop()
    {
        _isPlaying = false;
        for (int i = 0; i < NumChannels; i++)
        {
            WriteOPL((uint)(FreqRegs[i] + 0x10), 0);
            WriteOPLL((uint)(0x20 + i), 0);
        }
    }

    /// <summary>Get per-channel activity levels (0-4), decaying one step per call.</summary>
    public int[] GetChannelActivity()
    {
        // Returns the current levels, then lowers each by one, so a hit reads 4, 3, 2, 1 and then
        // 0 over five calls.
        var result = new int[_channelActivity.Length];
        for (int i = 0; i < _channelActivity.Length; i++)
        {
            // Map to 0-4 scale: 0=off, 4=hit. Decay 1 per call for a quick flash.
            result[i] = Math.Min(_channelActivity[i], 4);
            if (_channelActivity[i] > 0)
                _channelActivity[i]--;
        }
        return result;
    }

    /// <summary>
    /// Writes a text report of the loaded header, the tables and every pattern decoded step by
    /// step. It uses its own read pointer, so playback state is not touched.
    /// </summary>
    public void DumpPatternData(TextWriter output)
    {
        output.WriteLine("╔════════════════════════════════════════════════════════════════════════════════╗");
        output.WriteLine("║                         MBM FILE DUMP (MoonBlaster Style)                      ║");
        output.WriteLine("╚════════════════════════════════════════════════════════════════════════════════╝");
        output.WriteLine();
        output.WriteLine($"Track:       {_header.TrackName}");
        output.WriteLine($"Song Length: {_header.SongLength} positions");
        // A loop position past the last song position, such as 255, is shown as no loop.
        bool hasLoop = _header.LoopPosition <= _header.SongLength;
        output.WriteLine($"Loop At:     {(hasLoop ? _header.LoopPosition.ToString() : "None")}");
        // Tempo is shown as 0x19 minus the stored value, the same conversion the Tempo property
        // applies to speed.
        output.WriteLine($"Tempo:       {CommandDrumSetMusic - _header.StartTempo}");
        output.WriteLine($"Mode:        {(_isEditMode ? "EDIT" : "USER")}");
        // Decode global chip mode
        string chipMode;
        switch (_header.GlobalChipMode)
        {
            case 0: chipMode = "MSX-AUDIO"; break;
            case 1: chipMode = "MSX-MUSIC"; break;
            case 2: chipMode = "STEREO"; break;
            default: chipMode = $"?({_header.GlobalChipMode})"; break;
        }
        output.WriteLine($"Chip Mode:   {chipMode} (xchip={_header.GlobalChipMode})");
        output.WriteLine($"Drum Mode:   {(_header.IsDrumMode ? "Yes (6 FM + 3 Drum)" : "No (9 FM)")}");

        // Determine chips from per-channel chipset settings
        bool hasAudio = false, hasMusic = false;
        // The chips line is derived from the per-channel routing bytes, including the drum column
        // (index 9), rather than from the global mode.
        for (int ch = 0; ch < 10; ch++)
        {
            var t = _header.ChannelChipSet[ch];
            if (t == 1 || t == 3) hasAudio = true;
            if (t == 2 || t == 3) hasMusic = true;
        }
        string chipsDesc = hasAudio && hasMusic ? "STEREO" : (hasAudio ? "MSX-AUDIO" : (hasMusic ? "MSX-MUSIC" : "OFF"));
        output.WriteLine($"Chips:       {chipsDesc}");
        output.WriteLine();

        output.WriteLine("┌────────────────────────────────────────────────────────────────────────────────┐");
        output.WriteLine("│ CHANNEL SETTINGS                                                               │");
        output.WriteLine("├─────┬─────────────┬──────────────┬──────────────┬──────────────────────────────┤");
        output.WriteLine("│ CH  │ Chip Mode   │ Audio Inst   │ Music Inst   │ Status                       │");
        output.WriteLine("├─────┼─────────────┼──────────────┼──────────────┼──────────────────────────────┤");
        for (int ch = 0; ch < NumChannels; ch++)
        {
            var t = _header.ChannelChipSet[ch];
            string mode = t switch { 0 => "OFF        ", 1 => "MSX-AUDIO  ", 2 => "MSX-MUSIC  ", 3 => "BOTH       ", _ => $"?{_header.ChannelChipSet[ch],-10}" };
            string info = (_header.IsDrumMode && ch >= FirstDrumChannel) ? "(Drum channel)" : "";
            output.WriteLine($"│ {ch + 1,-3} │ {mode} │ {_header.StartInstrumentsAudio[ch],12} │ {_header.StartInstrumentsMusic[ch],12} │ {info,-28} │");
        }
        // Drum channel - no instrument (uses global drum switch)
        {
            var t = _header.ChannelChipSet[9];
            string mode = t switch { 0 => "OFF        ", 1 => "MSX-AUDIO  ", 2 => "MSX-MUSIC  ", 3 => "BOTH       ", _ => $"?{_header.ChannelChipSet[9],-10}" };
            output.WriteLine($"│ DRM │ {mode} │          n/a │          n/a │                              │");
        }
        output.WriteLine("└─────┴─────────────┴──────────────┴──────────────┴──────────────────────────────┘");
        output.WriteLine();

        output.WriteLine("┌─────────────────────────────────────────────────────────────────────────────────┐");
        output.WriteLine("│ AUDIO VOICE LIST (OPL/Y8950 custom voices)                                      │");
        output.WriteLine("├─────┬─────────────────────────────────┬─────────────────────────────────────────┤");
        output.WriteLine("│ Idx │ Voice Data                      │ Preset Name                             │");
        output.WriteLine("├─────┼─────────────────────────────────┼─────────────────────────────────────────┤");
        for (int i = 0; i < 16; i++)
        {
            byte[] voice = new byte[9];
            for (int j = 0; j < 9; j++) voice[j] = _header.VoiceDataAudio[i, j];
            // The header's preset list is 1-based, with 0 presumably meaning no preset. A null
            // name is shown as custom.
            string presetName = MBMConstants.GetAudioVoiceNameByIndex(_header.InstrumentListAudio[i] - 1) ?? "(custom)";
            string voiceHex = $"{voice[0]:X2} {voice[1]:X2} {voice[2]:X2} {voice[3]:X2} {voice[4]:X2} {voice[5]:X2} {voice[6]:X2} {voice[7]:X2} {voice[8]:X2}";
            output.WriteLine($"│ {i + 1,3} │ {voiceHex,-31} │ {presetName,-39} │");
        }
        output.WriteLine("└─────┴─────────────────────────────────┴─────────────────────────────────────────┘");
        output.WriteLine();

        output.WriteLine("┌────────────────────────────────────────────────────────────────────────────────┐");
        output.WriteLine("│ MUSIC VOICE LIST (OPLL instruments)                                            │");
        output.WriteLine("├─────┬───────────────┬─────────┬────────────────────────────────────────────────┤");
        output.WriteLine("│ Idx │ OPLL Inst     │ Volume  │ Description                                    │");
        output.WriteLine("├─────┼───────────────┼─────────┼────────────────────────────────────────────────┤");
        string[] oplInstNames = { "User", "Violin", "Guitar", "Piano", "Flute", "Clarinet", "Oboe", "Trumpet", "Organ", "Horn", "Synth", "Harpsi", "Vibes", "SynBass", "AcBass", "Elec.Gtr" };
        for (int i = 0; i < 16; i++)
        {
            int inst = _header.InstrumentMusic[i];
            int vol = 15 - _header.VolumeMusic[i];
            string instName = inst < 16 ? oplInstNames[inst] : $"Custom {inst - 15}";
            output.WriteLine($"│ {i + 1,3} │ {inst,2} {instName,-10} │ {vol,7} │ {(inst == 0 ? "User-defined patch" : ""),46} │");
        }
        output.WriteLine("└─────┴───────────────┴─────────┴────────────────────────────────────────────────┘");
        output.WriteLine();

        output.WriteLine("┌─────────────────────────────────────────────────────────────────────────────────┐");
        output.WriteLine("│ CUSTOM INSTRUMENTS (User OPLL patches)                                          │");
        output.WriteLine("├─────┬──────┬────────────────────────────────────────────────────────────────────┤");
        output.WriteLine("│ Num │ Prog │ Patch Data (M:AMVEMKM C:AMVEMKM KSL TL FB AR DR SL RR)             │");
        output.WriteLine("├─────┼──────┼────────────────────────────────────────────────────────────────────┤");
        for (int i = 0; i < 6; i++)
        {
            byte[] patch = new byte[8];
            for (int j = 0; j < 8; j++) patch[j] = _header.OriginalInstrumentData[i, j];
            string patchHex = $"{patch[0]:X2} {patch[1]:X2} {patch[2]:X2} {patch[3]:X2} {patch[4]:X2} {patch[5]:X2} {patch[6]:X2} {patch[7]:X2}";
            output.WriteLine($"│ {i + 1,3} │ 0x{_header.OriginalInstrumentProg[i]:X2} │ {patchHex,-66} │");
        }
        output.WriteLine("└─────┴──────┴────────────────────────────────────────────────────────────────────┘");
        output.WriteLine();

        output.WriteLine("┌─────────────────────────────────────────────────────────────────────────────────┐");
        output.WriteLine("│ POSITION TABLE (Pattern Order)                                                  │");
        output.WriteLine("└─────────────────────────────────────────────────────────────────────────────────┘");
        // Ten positions per row, covering indexes 0 to SongLength inclusive.
        for (int row = 0; row <= _header.SongLength / 10; row++)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"  {row * 10,3}: ");
            for (int col = 0; col < 10; col++)
            {
                int idx = row * 10 + col;
                if (idx <= _header.SongLength)
                {
                    int pat = _positionTable[idx];
                    sb.Append($"{pat,3} ");
                }
            }
            output.WriteLine(sb.ToString());
        }
        output.WriteLine();

        output.WriteLine("╔════════════════════════════════════════════════════════════════════════════════╗");
        output.WriteLine("║ PATTERN DATA                                                                   ║");
        output.WriteLine("╚════════════════════════════════════════════════════════════════════════════════╝");
        output.WriteLine();
        output.WriteLine("Legend: Note=C-1..B-8, ---=empty, OFF=note off, Ixx=instrument, Vxx=volume");
        output.WriteLine("        Sxx=stereo, L±x=link, P±x=pitch, X±x=brightness, Mxx=modulation");
        output.WriteLine();

        for (int patIdx = 0; patIdx < _patternAddresses.Length; patIdx++)
        {
            int patternNum = patIdx + 1;
            int patternOffset = _patternAddresses[patIdx];
            // Offsets beyond the file or above 0xF000 are skipped, so such a pattern produces no
            // table.
            if (patternOffset >= _rawData.Length || patternOffset > 0xF000)
                continue;

            output.WriteLine($"┌── Pattern {patternNum,3} ──────────────────────────────────────────────────────────────────────────┐");
            output.WriteLine("│Step│ CH1  │ CH2  │ CH3  │ CH4  │ CH5  │ CH6  │ CH7  │ CH8  │ CH9  │ FRQ │ VOL │SAM│DRM│CMD│");
            output.WriteLine("├────┼──────┼──────┼──────┼──────┼──────┼──────┼──────┼──────┼──────┼─────┼─────┼───┼───┼───┤");

            // Same edit-file shift and the same run-length decoding as NextPosition and
            // DecrunchStep, so the dump shows the bytes playback would read.
            int dataPtr = patternOffset;
            if (_isEditMode) dataPtr++;

            for (int step = 0; step < 16; step++)
            {
                byte[] buffer = new byte[StepBufferSize];
                int bufIdx = 0;
                while (bufIdx < StepBufferSize && dataPtr < _rawData.Length)
                {
                    byte packed = _rawData[dataPtr++];
                    if (packed >= 243)
                    {
                        int count = packed - 242;
                        for (int i = 0; i < count && bufIdx < StepBufferSize; i++) buffer[bufIdx++] = 0;
                    }
                    else buffer[bufIdx++] = packed;
                }
                while (bufIdx < StepBufferSize) buffer[bufIdx++] = 0;

                var sb = new System.Text.StringBuilder();
                sb.Append($"│{step,3} │");

                for (int ch = 0; ch < NumChannels; ch++)
                {
                    byte val = buffer[ch];
                    string noteStr;
                    if (val == 0)
                        noteStr = " ---- ";
                    else if (val <= NoteOn)
                        noteStr = $" {GetNoteName(val),-4} ";
                    else if (val == NoteOff)
                        noteStr = " OFF  ";
                    else if (val < VolumeChange)
                        noteStr = $" I{val - InstrumentChange + 1:D2}  ";
                    else if (val < StereoSet)
                        noteStr = $" V{0x3F - (val - VolumeChange):D2}  ";
                    else if (val < NoteLink)
                        noteStr = $" S{val - StereoSet + 1:D2}  ";
                    else if (val < Pitch)
                    {
                        // Link, pitch and the other value columns use the same offsets as the
                        // event handlers. Volume is shown as 0x3F minus the step value, so larger
                        // means louder.
                        int link = val - 0xBD;
                        noteStr = $" L{((link >= 0) ? "+" : "")}{link,-2} ";
                    }
                    else if (val < BrightnessNegative)
                    {
                        int pitch = val - 0xD0;
                        noteStr = $" P{((pitch >= 0) ? "+" : "")}{pitch,-2} ";
                    }
                    else if (val < Reverb)
                        noteStr = $" X+{Reverb - val}  ";
                    else if (val < BrightnessPositive)
                        noteStr = $" R{val - Reverb:D2}  ";
                    else if (val < Sustain)
                        noteStr = $" X-{val - 0xE6}  ";
                    else if (val == Sustain)
                        noteStr = " SUS  ";
                    else if (val == Modulation)
                        noteStr = " MOD  ";
                    else
                        noteStr = $" ?{val:X2}  ";
                    sb.Append($"{noteStr}│");
                }

                // Byte 11 is split the same way as in playback: the high nibble is the sample
                // number and the low nibble is the drum patch.
                int sam = buffer[DrumChannel] >> 4;
                int drum = buffer[DrumChannel] & 0x0F;
                sb.Append($" {buffer[9]:X2}  │ {buffer[10]:X2}  │{(sam > 0 ? $"{sam:D2} " : "---")}│{(drum > 0 ? $"{drum:X2} " : "---")}│");
                byte cmd = buffer[CommandChannel];
                string cmdStr;
                if (cmd == 0)
                    cmdStr = "   ";
                else if (cmd <= CommandTempo)
                    cmdStr = $"T{CommandDrumSetMusic - cmd:D2}";
                else if (cmd == CommandPatternEnd)
                    cmdStr = "END";
                else if (cmd >= CommandDrumSetMusic && cmd < CommandStatusByte)
                    cmdStr = $"D{cmd - CommandDrumSetMusic + 1:D2}";
                else if (cmd >= CommandTranspose)
                    cmdStr = $"Tr{cmd - 55 + DefaultTranspose}";
                else
                    cmdStr = $"{cmd:X2}{" ",-1}";
                sb.Append($"{cmdStr}│");

                output.WriteLine(sb.ToString());
                // Rows after a pattern-end command are not shown, matching playback, which jumps
                // to the next position there.
                if (cmd == CommandPatternEnd) break;
            }
            output.WriteLine("└────┴──────┴──────┴──────┴──────┴──────┴──────┴──────┴──────┴──────┴─────┴─────┴───┴───┴───┘");
            output.WriteLine();
        }
    }

    #endregion

    #region Status Properties

    public string TrackName => _header.TrackName ?? "";
    public int Position => _position;
    /// <summary>
    /// Returns 0 when the position is outside the table, which includes the value 255 right after
    /// Rewind.
    /// </summary>
    public int CurrentPattern
    {
        get
        {
            if (_position < 0 || _position >= _positionTable.Length) return 0;
            return _positionTable[_position];
        }
    }
    public int Step => _step;
    public int SongLength => _header.SongLength;
    public bool IsPlaying => _isPlaying;
    public bool HasFinished => _hasFinished;
    public int LoopPosition => _header.LoopPosition;
    /// <summary>
    /// Turns speed back into the tempo numbering used by tempo commands. Speed 6 shows as 19.
    /// </summary>
    public int Tempo => CommandDrumSetMusic - _speed;
    /// <summary>
    /// A SetChipMode override takes precedence over the file's value.
    /// </summary>
    public byte GlobalChipMode => _chipModeOverride ?? _header.GlobalChipMode;
    public bool IsDrumMode => _header.IsDrumMode;
    /// <summary>
    /// Returns a copy, so callers cannot change the routing.
    /// </summary>
    public byte[] GetChannelChipModes()
    {
        var modes = new byte[10];
        Array.Copy(_stereoSettings, modes, 10);
        return modes;
    }

    /// <summary>Skip to the first step of the specified pattern position by running playback up to it.</summary>
    public void SeekToPosition(int targetPosition)
    {
        // Clamps the target to 0 through SongLength before seeking.
        if (targetPosition < 0) targetPosition = 0;
        if (targetPosition > _header.SongLength) targetPosition = _header.SongLength;
        // Seeks by rewinding and running Update without generating audio. Instruments, tempo,
        // transpose and routing therefore reach the state they would have at the target position.
        Rewind();
        // Iterate Update() steps until we reach the target position (16 steps per position)
        int maxSteps = (targetPosition * (MaxStep + 1) * (_speed + 1)) + 500;
        // The limit allows 16 steps per position at the starting speed plus one, plus a margin of
        // 500 for tempo changes. Target 3 at speed 6 gives 3 × 16 × 7 + 500 = 836 calls.
        int safety = 0;
        while (_isPlaying && safety < maxSteps)
        {
            Update();
            safety++;
            // Stops as soon as the first step of the target position has been fetched. A song that
            // loops back or stops before reaching it ends the loop through the limit or through
            // _isPlaying.
            if (_hasStarted && _position >= targetPosition)
                break;
        }
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// A second call returns at once. Zeroing the handles makes later panning and mute calls skip
    /// the chips.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        if (_opl != IntPtr.Zero) { EmuLib.OPL_delete(_opl); _opl = IntPtr.Zero; }
        if (_opll != IntPtr.Zero) { EmuLib.OPLL_delete(_opll); _opll = IntPtr.Zero; }
        GC.SuppressFinalize(this);
    }

    #endregion
}
