using System;
using MBMPlayer.Emulators;
using MBMPlayer.Native;

namespace MBMPlayer.MBM;

/// <summary>
/// MBM file player using Emu8950 (OPL for audio FM synthesis) and Emu2413 (OPLL for music FM synthesis)
/// </summary>
public class MBMPlayerEngine : IDisposable
{
    private MBMFile? _mbmFile;
    private Emu2413? _opll;
    private Emu8950? _opl;
    private int _speed;
    private int _speedCount;
    private int _position;
    private int _step;
    private int _patternDataIndex;
    private byte _psgCount;
    private byte _psgVolume;
    private readonly ChannelStatus[] _statusTable = new ChannelStatus[MBMConstants.NumChannels];
    private readonly byte[] _stereoSettings = new byte[10];
    private readonly byte[] _stepBuffer = new byte[MBMConstants.StepBufferSize];
    private int _transposeValue = MBMConstants.DefaultTranspose;  // zero transpose
    private float _refreshRate = 60f;

    private byte[] _currentPatternData = Array.Empty<byte>();
    private bool _isPlaying;
    private bool _disposed;

    private const uint CHIP_CLOCK = 3579545;  // MSX OPLL clock

    /// <summary>
    /// Gets the track name from the loaded MBM file
    /// </summary>
    public string TrackName => _mbmFile?.Header.TrackName ?? "";

    /// <summary>
    /// Gets the refresh rate (60 Hz for NTSC, 50 Hz for PAL)
    /// </summary>
    public float RefreshRate => _refreshRate;

    /// <summary>
    /// Gets the current position in the song sequence (0-255)
    /// </summary>
    public int Position => _position;

    /// <summary>
    /// Gets the current step within the pattern (0-15)
    /// </summary>
    public int Step => _step;

    /// <summary>
    /// Gets the total length of the song in pattern positions
    /// </summary>
    public int SongLength => _mbmFile?.Header.SongLength ?? 0;

    /// <summary>
    /// Gets whether the player is currently playing
    /// </summary>
    public bool IsPlaying => _isPlaying;

    /// <summary>
    /// Initializes a new instance of the MBMPlayerEngine class
    /// </summary>
    /// <param name="sampleRate">Audio sample rate (default 44100 Hz)</param>
    public MBMPlayerEngine(uint sampleRate = 44100)
    {
        // OPLL and OPL initialization
        _opll = new Emu2413(CHIP_CLOCK, sampleRate);
        _opl = new Emu8950(CHIP_CLOCK, sampleRate);
        _opl.SetChipType(EmuLib.OPL_TYPE_Y8950);

        // Initialize status table
        for (int i = 0; i < MBMConstants.NumChannels; i++)
        {
            _statusTable[i] = new ChannelStatus();
        }
    }

    /// <summary>
    /// Loads an MBM file from disk
    /// </summary>
    /// <param name="filename">Path to the .mbm file</param>
    public void Load(string filename)
    {
        _mbmFile = MBMFile.Load(filename);
        // Rewinding resets both chips and sets IsPlaying, so the next Update starts the song.
        Rewind();
    }

    /// <summary>
    /// Loads an MBM file from a memory stream
    /// </summary>
    /// <param name="mbmFile">Pre-loaded MBM file</param>
    public void Load(MBMFile mbmFile)
    {
        _mbmFile = mbmFile;
        Rewind();
    }

    /// <summary>
    /// Resets the player to the beginning of the song
    /// </summary>
    public void Rewind()
    {
        if (_mbmFile == null) return;

        // Reset sound chips
        _opll!.Reset();
        _opl!.Reset();

        // Apply sustain bits to the rhythm register
        WriteOPLL(0xBD, (byte)(_mbmFile.Header.Sustain & 0xC0));

        _psgCount = 0;

        // Copy stereo settings
        Array.Copy(_mbmFile.Header.ChannelChipSet, _stereoSettings, 10);

        // Initialize all channels
        for (byte i = 0; i < MBMConstants.NumChannels; i++)
        {
            _statusTable[i].FrequencyMode = 0;
            _statusTable[i].PitchBendValue = 0;
            _statusTable[i].ReverbValue = _mbmFile.Header.StartReverb[i];
            UpdateInstrumentAudio(i, _mbmFile.Header.StartInstrumentsAudio[i]);

            // Music instruments only for non-drum mode channels or channels 6-8
            if (i < MBMConstants.FirstDrumChannel || !_mbmFile.Header.IsDrumMode)
            {
                // In drum mode this runs for channels 0-5 only, otherwise for all nine. In drum
                // mode channels 6-8 get the fixed drum registers below instead.
                UpdateInstrumentMusic(i, _mbmFile.Header.StartInstrumentsMusic[i]);
            }
        }

        // Setup drum mode
        if (_mbmFile.Header.IsDrumMode)
        {
            // Setup frequency registers for channels 6-8 in drum mode
            for (int channel = MBMConstants.FirstDrumChannel; channel < MBMConstants.NumChannels; channel++)
            {
                for (int i = 0; i < 9; i++)
                {
                    byte instrumentRegister = MBMConstants.InstrumentRegisters[channel, i];
                    byte drumValue = MBMConstants.MusicDrums[channel - MBMConstants.FirstDrumChannel, i];
                    WriteOPLL(instrumentRegister, drumValue);
                }
            }

            // Drum mode starts with drum set 1.
            UpdateDrumSetMusic(1);
        }

        _transposeValue = MBMConstants.DefaultTranspose;
        // StartTempo 12 gives 5 frames per step, and any StartTempo of 16 or above gives 1.
        _speed = 17 - _mbmFile.Header.StartTempo;
        if (_speed < 1) _speed = 1;

        _speedCount = 0;
        // Position 255 and step 15 make the first step advance wrap _step to 0 and call
        // NextSongPosition. When SongLength is below 255, that maps position 255 to 0 through its
        // last branch, not to LoopPosition.
        _position = MBMConstants.MaxPosition;
        _step = MBMConstants.MaxStep;
        _isPlaying = true;

        // Clear step buffer
        Array.Clear(_stepBuffer);
    }

    /// <summary>
    /// Sets the refresh rate (60.0 for NTSC, 50.0 for PAL)
    /// </summary>
    public void SetRefreshRate(float rate)
    {
        _refreshRate = rate;
    }

    /// <summary>
    /// Updates the player state by one frame
    /// </summary>
    /// <returns>True if the song is still playing, false if finished</returns>
    public bool Update()
    {
        if (_mbmFile == null || !_isPlaying)
            return false;

        // Pitch bend, modulation and the PSG countdown run every frame, whatever the tempo.
        HandlePsg();
        HandleFrequencyMode();

        _speedCount++;

        // The step advances on the frame where _speedCount reaches _speed - 1, and only pitches
        // are computed then. That step's events fire on the next frame, when the count reaches
        // _speed. With _speed 5 this is frame 4 and then frame 5 of each cycle. With _speed 1 the
        // step advances on every frame, right after the previous step's events.
        if (_speedCount >= _speed)
        {
            _speedCount = 0;

            // Play events
            for (int i = 0; i < MBMConstants.NumChannels; i++)
            {
                if (_stepBuffer[i] != 0)
                    ProcessChannelEvent(i);
            }

            // The drum and then the command are handled after the channel events, in the same
            // frame.
            PlayMusicDrum();

            // Process commands
            if (_stepBuffer[MBMConstants.CommandChannel] != 0)
                ProcessCommand();
        }
        if (_speedCount == _speed - 1)
        {
            _step++;
            if (_step > MBMConstants.MaxStep)
            {
                _step = 0;
                NextSongPosition();
            }

            DecrunchNextStep();

            // Play notes
            for (int i = 0; i < MBMConstants.NumChannels; i++)
            {
                // Only note codes 1-96 compute a pitch here; key-on follows on the event frame.
                if (_stepBuffer[i] != 0 && _stepBuffer[i] <= MBMConstants.NoteOn)
                {
                    // A new note cancels any bend or modulation before its pitch is set.
                    _statusTable[i].FrequencyMode = 0;
                    if (IsAudioChannelActive(i))
                        PlayEvent(i, _statusTable[i].Audio);
                    if (IsMusicChannelActive(i))
                        PlayEvent(i, _statusTable[i].Music);
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Generates audio samples
    /// </summary>
    /// <param name="buffer">Buffer to fill with audio samples (interleaved stereo)</param>
    /// <param name="sampleCount">Number of stereo sample pairs to generate</param>
    public void GenerateSamples(float[] buffer, int sampleCount)
    {
        // buffer must hold at least 2 * sampleCount floats, left sample then right.
        int[] oplSample = new int[2];
        int[] opllSample = new int[2];

        for (int i = 0; i < sampleCount; i++)
        {
            _opl!.CalcStereo(oplSample);
            _opll!.CalcStereo(opllSample);

            // Divide by 0x8000 to normalize 16-bit to -1.0 to 1.0 float
            int mixedLeft = oplSample[0] + opllSample[0];
            int mixedRight = oplSample[1] + opllSample[1];
            // Clamped because the sum of the two chips can exceed the 16-bit range.
            buffer[i * 2] = Math.Clamp(mixedLeft / 32768.0f, -1.0f, 1.0f);
            buffer[i * 2 + 1] = Math.Clamp(mixedRight / 32768.0f, -1.0f, 1.0f);
        }
    }

    private void WriteOPL(uint reg, byte val)
    {
        _opl!.WriteReg(reg, val);
    }

    private void WriteOPLL(uint reg, byte val)
    {
        _opll!.WriteReg(reg, val);
    }

    private bool IsAudioChannelActive(int channel)
    {
        return (_stereoSettings[channel] & 1) != 0;
    }

    /// <summary>
    /// In drum mode OPLL channels 6-8 carry the drums, so melodic events never reach them.
    /// </summary>
    private bool IsMusicChannelActive(int channel)
    {
        bool active = (_stereoSettings[channel] & 2) != 0;
        if (_mbmFile!.Header.IsDrumMode)
            active = active && (channel < MBMConstants.FirstDrumChannel);
        return active;
    }

    private void NextSongPosition()
    {
        // Positions run from 0 to SongLength inclusive. Past the end, playback jumps to
        // LoopPosition, or to 0 when LoopPosition is 0xFF. Nothing here ends the song.
        if (_position < _mbmFile!.Header.SongLength)
        {
            _position++;
        }
        else if ((_mbmFile.Header.LoopPosition != 0xFF) && (_position != 0xFF))
        {
            _position = _mbmFile.Header.LoopPosition;
        }
        else
        {
            _position = 0;
        }

        // Get pattern data for new position
        var patternData = _mbmFile.GetPatternDataForPosition(_position);
        // An empty pattern keeps the previous data and read index. If that index is at the end,
        // the following steps decode as all zeros.
        if (patternData.Length > 0)
        {
            _currentPatternData = patternData.ToArray();
            _patternDataIndex = 0;
        }
    }

    private void DecrunchNextStep()
    {
        // Fills the 13 step slots: 0-8 hold channel events, 11 the drum and 12 the command. Slots
        // 9 and 10 are filled but not read in this class.
        int bufferIndex = 0;

        while (bufferIndex < MBMConstants.StepBufferSize && _patternDataIndex < _currentPatternData.Length)
        {
            byte data = _currentPatternData[_patternDataIndex++];

            // Bytes 0xF3-0xFF encode a run of empty slots: 0xF3 gives 1 zero and 0xFF gives 13. A
            // run is cut at slot 12 and does not carry into the next step.
            if (data >= 0xF3)
            {
                int count = data - 0xF2;
                for (int i = 0; i < count && bufferIndex < MBMConstants.StepBufferSize; i++)
                {
                    _stepBuffer[bufferIndex++] = 0;
                }
            }
            else
            {
                _stepBuffer[bufferIndex++] = data;
            }
        }

        // If the data runs out mid-step, the rest of the step is empty rather than left over from
        // the previous step.
        while (bufferIndex < MBMConstants.StepBufferSize)
        {
            _stepBuffer[bufferIndex++] = 0;
        }
    }

    private void ProcessChannelEvent(int channel)
    {
        // Codes map to: 1-96 note, 97 off, 98-113 instrument 1-16, 114-176 volume 0-62, 177-179
        // stereo 1-3, 180-198 link -9..+9, 199-217 pitch -9..+9, 218-223 brightness down, 224-230
        // reverb -3..+3, 231-236 brightness up, 237 sustain, 238 and above modulation. Zero never
        // arrives here.
        byte eventByte = _stepBuffer[channel];

        if (eventByte <= MBMConstants.NoteOn)  // Note on
        {
            NoteOnEvent(channel);
        }
        else if (eventByte == MBMConstants.NoteOff)  // Note off
        {
            NoteOffEvent(channel);
        }
        else if (eventByte < MBMConstants.VolumeChange)  // Change instruments
        {
            InstrumentChangeEvent(channel);
        }
        else if (eventByte < MBMConstants.StereoSet)  // Change volumes
        {
            VolumeChangeEvent(channel);
        }
        else if (eventByte < MBMConstants.NoteLink)  // Change stereo
        {
            StereoChangeEvent(channel);
        }
        else if (eventByte < MBMConstants.Pitch)  // Note links
        {
            NoteLinkEvent(channel);
        }
        else if (eventByte < MBMConstants.BrightnessNegative)  // Pitch
        {
            PitchEvent(channel);
        }
        else if (eventByte < MBMConstants.Reverb)  // Brightness -
        {
            BrightnessNegativeEvent(channel);
        }
        else if (eventByte < MBMConstants.BrightnessPositive)  // Reverb
        {
            ReverbChangeEvent(channel);
        }
        else if (eventByte < MBMConstants.Sustain)  // Brightness +
        {
            BrightnessPositiveEvent(channel);
        }
        else if (eventByte == MBMConstants.Sustain)  // Sustain
        {
            SustainEvent(channel);
        }
        else  // Modulation
        {
            ModulationEvent(channel);
        }
    }

    private void ProcessCommand()
    {
        // Command is stored at index 12 after DecrunchNextStep() fills the buffer
        byte command = _stepBuffer[MBMConstants.CommandChannel];

        // Command codes: 0-23 tempo, 24 pattern end, 25-27 drum set, 49 and above transpose. Codes
        // 28-48 do nothing.
        if (command <= MBMConstants.CommandTempo)
        {
            TempoCommand();
        }
        else if (command == MBMConstants.CommandPatternEnd)
        {
            PatternEndCommand();
        }
        else if (command < MBMConstants.CommandStatusByte)
        {
            DrumSetMusicCommand();
        }
        else if (command >= MBMConstants.CommandTranspose)
        {
            TransposeCommand();
        }
    }

    private void PlayEvent(int channel, NoteData noteData)
    {
        // Event 1-96 plus the transpose is wrapped once by 96 into 49-144, then 48 is taken off to
        // give table entry 1-96. With transpose 60, event 96 gives 156, wraps to 60 and becomes
        // note 12. With transpose 42, event 1 gives 43, wraps to 139 and becomes note 91.
        int note = _stepBuffer[channel] + _transposeValue;

        // Apply transpose and octave wrapping
        if (note > 144)
            note -= 96;
        else if (note < 49)
            note += 96;

        note -= 48;  // Convert to 1-based index

        noteData.LastNote = (byte)note;

        // Update frequency
        if (note >= 1 && note <= MBMConstants.FrequencyTable.Length)
        {
            ushort freq = (ushort)(MBMConstants.FrequencyTable[note - 1] << 1);
            // ReverbValue holds -3..+3 as a byte, so doubling it and truncating adds -6..+6 to the
            // low byte modulo 256. For -3 it is stored as 253, 253 << 1 = 506, and 506 mod 256 =
            // 250, which acts as -6.
            noteData.NextFrequencyLow = (byte)((freq & 0xFF) + (_statusTable[channel].ReverbValue << 1));
            noteData.NextFrequencyHigh = (byte)(freq >> 8);
        }
    }

    private void NoteOnEvent(int channel)
    {
        if (IsAudioChannelActive(channel))
        {
            // Audio channel (OPL)
            byte baseAddr = MBMConstants.AudioRegisterData[channel].FrequencyRegister;

            // Write frequency low
            byte value = _statusTable[channel].Audio.NextFrequencyLow;
            WriteOPL(baseAddr, value);
            // The Last bytes are where pitch bend, modulation, note-off and sustain start from.
            _statusTable[channel].Audio.LastFrequencyLow = value;

            // Write frequency high (without and with key-on)
            baseAddr += 0x10;
            // Clearing and then setting bit 5 re-keys the channel even while the previous note is
            // still held.
            value = (byte)(_statusTable[channel].Audio.NextFrequencyHigh & 0xDF);
            WriteOPL(baseAddr, value);
            value = (byte)(_statusTable[channel].Audio.NextFrequencyHigh | 0x20);
            WriteOPL(baseAddr, value);
            _statusTable[channel].Audio.LastFrequencyHigh = value;
        }

        if (IsMusicChannelActive(channel))
        {
            // Music channel (OPLL)
            byte baseAddr = MBMConstants.AudioRegisterData[channel].FrequencyRegister;

            // Write frequency low
            byte value = _statusTable[channel].Music.NextFrequencyLow;
            WriteOPLL(baseAddr, value);
            _statusTable[channel].Music.LastFrequencyLow = value;

            // Write frequency high (without and with key-on)
            baseAddr += 0x10;
            value = (byte)(_statusTable[channel].Music.NextFrequencyHigh & 0xDF);
            WriteOPLL(baseAddr, value);
            value = (byte)(_statusTable[channel].Music.NextFrequencyHigh | 0x20);
            WriteOPLL(baseAddr, value);
            _statusTable[channel].Music.LastFrequencyHigh = value;
        }
    }

    private void NoteOffEvent(int channel)
    {
        _statusTable[channel].FrequencyMode = 0;

        if (IsAudioChannelActive(channel))
        {
            byte baseAddr = MBMConstants.AudioRegisterData[channel].FrequencyRegister;

            // Write frequency high without key-on bit (bit 5)
            WriteOPL(baseAddr, _statusTable[channel].Audio.LastFrequencyLow);
            baseAddr += 0x10;
            byte value = (byte)(_statusTable[channel].Audio.NextFrequencyHigh & 0xDF);  // Clear key-on bit
            WriteOPL(baseAddr, value);
            // Storing the key-off byte here means later bends start from a byte with bit 5 clear.
            _statusTable[channel].Audio.LastFrequencyHigh = value;
        }

        if (IsMusicChannelActive(channel))
        {
            byte baseAddr = MBMConstants.AudioRegisterData[channel].FrequencyRegister;

            // Write frequency high without key-on bit (bit 5)
            WriteOPLL(baseAddr, _statusTable[channel].Music.LastFrequencyLow);
            baseAddr += 0x10;
            byte value = (byte)(_statusTable[channel].Music.NextFrequencyHigh & 0xDF);  // Clear key-on bit
            WriteOPLL(baseAddr, value);
            _statusTable[channel].Music.LastFrequencyHigh = value;
        }
    }

    private void InstrumentChangeEvent(int channel)
    {
        _statusTable[channel].FrequencyMode = 0;

        int instrumentIndex = _stepBuffer[channel] - MBMConstants.InstrumentChange + 1;  // Index from 1

        if (IsAudioChannelActive(channel))
            UpdateInstrumentAudio(channel, (byte)instrumentIndex);

        if (IsMusicChannelActive(channel))
            UpdateInstrumentMusic(channel, (byte)instrumentIndex);
    }

    private void VolumeChangeEvent(int channel)
    {
        int volume = _stepBuffer[channel] - MBMConstants.VolumeChange;

        if (IsAudioChannelActive(channel))
        {
            WriteOPL(MBMConstants.AudioRegisterData[channel].VolumeRegister, (byte)volume);
        }

        if (IsMusicChannelActive(channel))
        {
            // Re-adjust instrument volume
            int lastInstrument = _statusTable[channel].Music.LastInstrument;
            // Original instruments have no preset number, so the high nibble is 0 for them.
            if (lastInstrument > 15) lastInstrument = 0;
            // The OPLL volume has four bits. Code 150 gives volume 36, 36 >> 2 = 9, and with
            // instrument 3 the byte becomes 0x39.
            int vol = volume >> 2;
            WriteOPLL(MBMConstants.MusicRegisterData[channel].VolumeRegister, (byte)((lastInstrument << 4) | vol));
        }
    }

    private void StereoChangeEvent(int channel)
    {
        _statusTable[channel].FrequencyMode = 0;
        // Codes 177-179 store 1, 2 or 3. Bit 0 routes the channel to the OPL and bit 1 to the
        // OPLL.
        _stereoSettings[channel] = (byte)(_stepBuffer[channel] - MBMConstants.StereoSet + 1);

        // A chip that no longer plays this channel gets both frequency bytes zeroed. This also
        // clears its key-on bit, so its note stops.
        if (!IsAudioChannelActive(channel))
        {
            // Clear low byte
            byte baseAddr = MBMConstants.AudioRegisterData[channel].FrequencyRegister;
            WriteOPL(baseAddr, 0x00);

            // Clear high byte
            baseAddr += 0x10;
            WriteOPL(baseAddr, 0x00);
        }

        if (!IsMusicChannelActive(channel))
        {
            // Clear low byte
            byte baseAddr = MBMConstants.AudioRegisterData[channel].FrequencyRegister;
            WriteOPLL(baseAddr, 0x00);

            // Clear high byte
            baseAddr += 0x10;
            WriteOPLL(baseAddr, 0x00);
        }
    }

    private void NoteLinkEvent(int channel)
    {
        // The offset is -9..+9. Casting a negative offset to byte wraps it, so the addition
        // subtracts: -2 becomes 254. LastNote already includes the transpose.
        int offset = _stepBuffer[channel] - 189;

        _statusTable[channel].Audio.LastNote += (byte)offset;
        _statusTable[channel].Music.LastNote += (byte)offset;

        if (IsAudioChannelActive(channel))
        {
            byte baseAddr = MBMConstants.AudioRegisterData[channel].FrequencyRegister;

            // Write frequency low byte
            int note = _statusTable[channel].Audio.LastNote - 1;
            if (note >= 0 && note < MBMConstants.FrequencyTable.Length)
            {
                ushort frequency = (ushort)(2 * MBMConstants.FrequencyTable[note]);
                byte registerValue = (byte)((frequency & 0xFF) + (_statusTable[channel].ReverbValue * 2));
                WriteOPL(baseAddr, registerValue);
                _statusTable[channel].Audio.LastFrequencyLow = registerValue;

                // Write frequency high byte with key-on bit set
                registerValue = (byte)((frequency >> 8) | 0x20);
                WriteOPL(baseAddr + 0x10u, registerValue);
                _statusTable[channel].Audio.LastFrequencyHigh = registerValue;
            }
        }

        if (IsMusicChannelActive(channel))
        {
            byte baseAddr = MBMConstants.AudioRegisterData[channel].FrequencyRegister;

            // Write frequency low byte
            int note = _statusTable[channel].Music.LastNote - 1;
            if (note >= 0 && note < MBMConstants.FrequencyTable.Length)
            {
                ushort frequency = (ushort)(2 * MBMConstants.FrequencyTable[note]);
                byte registerValue = (byte)((frequency & 0xFF) + (_statusTable[channel].ReverbValue * 2));
                WriteOPLL(baseAddr, registerValue);
                _statusTable[channel].Music.LastFrequencyLow = registerValue;

                // Write frequency high byte with key-on bit set
                registerValue = (byte)((frequency >> 8) | 0x20);
                WriteOPLL(baseAddr + 0x10u, registerValue);
                _statusTable[channel].Music.LastFrequencyHigh = registerValue;
            }
        }
    }

    private void PitchEvent(int channel)
    {
        int pitch = _stepBuffer[channel] - 208;
        _statusTable[channel].FrequencyMode = 1;
        // Mode 1 makes HandlePitchBend add this value every frame.
        _statusTable[channel].PitchBendValue = (sbyte)pitch;
    }

    private void BrightnessNegativeEvent(int channel)
    {
        // Codes 218-223 give -6..-1. The two masked adds below put back all eight bits, so the
        // offset applies to the whole byte. -2 on 0x40 gives 0x3E, borrowing from bit 6.
        int brightnessOffset = _stepBuffer[channel] - 224;

        if (IsAudioChannelActive(channel))
        {
            // Calculate and apply brightness modification
            brightnessOffset += _statusTable[channel].Audio.Brightness & 0x3F;
            brightnessOffset += _statusTable[channel].Audio.Brightness & 0xC0;
            _statusTable[channel].Audio.Brightness = (byte)brightnessOffset;
            WriteOPL(MBMConstants.AudioRegisterData[channel].VolumeRegister - 3u, (byte)brightnessOffset);
        }

        // On the OPLL only original instruments (above 15) take brightness changes.
        if (IsMusicChannelActive(channel) && _statusTable[channel].Music.LastInstrument > 15)
        {
            // Calculate and apply brightness modification for music channel
            brightnessOffset = _stepBuffer[channel] - 224;
            brightnessOffset += _statusTable[channel].Music.Brightness & 0x3F;
            brightnessOffset += _statusTable[channel].Music.Brightness & 0xC0;
            _statusTable[channel].Music.Brightness = (byte)brightnessOffset;
            WriteOPLL(MBMConstants.AudioRegisterData[channel].VolumeRegister - 3u, (byte)brightnessOffset);
        }
    }

    private void ReverbChangeEvent(int channel)
    {
        // This detunes the next note or link only, not the note already sounding.
        _statusTable[channel].ReverbValue = (byte)(_stepBuffer[channel] - 227);
    }

    private void BrightnessPositiveEvent(int channel)
    {
        // Codes 231-236 give +1..+6, applied to the whole byte as above. +3 on 0x3E gives 0x41,
        // carrying out of the low six bits.
        int brightnessOffset = _stepBuffer[channel] - 230;

        if (IsAudioChannelActive(channel))
        {
            // Calculate and apply brightness modification
            brightnessOffset += _statusTable[channel].Audio.Brightness & 0x3F;
            brightnessOffset += _statusTable[channel].Audio.Brightness & 0xC0;
            _statusTable[channel].Audio.Brightness = (byte)brightnessOffset;
            WriteOPL(MBMConstants.AudioRegisterData[channel].VolumeRegister - 3u, (byte)brightnessOffset);
        }

        if (IsMusicChannelActive(channel) && _statusTable[channel].Music.LastInstrument > 15)
        {
            // Calculate and apply brightness modification for music channel
            brightnessOffset = _stepBuffer[channel] - 230;
            brightnessOffset += _statusTable[channel].Music.Brightness & 0x3F;
            brightnessOffset += _statusTable[channel].Music.Brightness & 0xC0;
            _statusTable[channel].Music.Brightness = (byte)brightnessOffset;
            WriteOPLL(MBMConstants.AudioRegisterData[channel].VolumeRegister - 3u, (byte)brightnessOffset);
        }
    }

    private void SustainEvent(int channel)
    {
        // Releases the key the same way NoteOffEvent does, and stops any bend or modulation.
        _statusTable[channel].FrequencyMode = 0;

        if (IsAudioChannelActive(channel))
        {
            byte baseAddr = MBMConstants.AudioRegisterData[channel].FrequencyRegister;

            // Write frequency low byte
            WriteOPL(baseAddr, _statusTable[channel].Audio.LastFrequencyLow);
            baseAddr += 0x10;

            // Write frequency high byte without key-on bit
            byte value = (byte)(_statusTable[channel].Audio.NextFrequencyHigh & 0xDF);
            WriteOPL(baseAddr, value);
            _statusTable[channel].Audio.LastFrequencyHigh = value;
        }

        if (IsMusicChannelActive(channel))
        {
            byte baseAddr = MBMConstants.AudioRegisterData[channel].FrequencyRegister;

            // Write frequency low byte
            WriteOPLL(baseAddr, _statusTable[channel].Music.LastFrequencyLow);
            baseAddr += 0x10;

            // Write frequency high byte without key-on bit
            byte value = (byte)(_statusTable[channel].Music.NextFrequencyHigh & 0xDF);
            WriteOPLL(baseAddr, value);
            _statusTable[channel].Music.LastFrequencyHigh = value;
        }
    }

    private void ModulationEvent(int channel)
    {
        // FrequencyMode doubles as the modulation table cursor, with 2 meaning entry 0. Every
        // modulation code starts the same way.
        _statusTable[channel].FrequencyMode = 2;
        // Modulation is handled in HandleFrequencyMode()
    }

    // Command handlers

    private void TempoCommand()
    {
        // Commands 0-23 give 25 down to 2 frames per step.
        _speed = 25 - _stepBuffer[MBMConstants.CommandChannel];
    }

    private void PatternEndCommand()
    {
        // This runs in the event frame after the step has already advanced. The next advance
        // therefore wraps to 0 and moves to the next position, skipping the pattern's remaining
        // steps.
        _step = MBMConstants.MaxStep;  // Set step to end of current pattern
    }

    private void DrumSetMusicCommand()
    {
        // Commands 25, 26 and 27 select drum sets 1, 2 and 3.
        int drumSet = _stepBuffer[MBMConstants.CommandChannel] - MBMConstants.CommandDrumSetMusic + 1;
        UpdateDrumSetMusic(drumSet);
    }

    private void TransposeCommand()
    {
        // Command 55 yields 48, the neutral value. Each unit above or below moves notes by one
        // table entry.
        _transposeValue = _stepBuffer[MBMConstants.CommandChannel] - 7;
    }

    /// <summary>
    /// The PSG drum started in PlayMusicDrum decays here. Volume drops by 2 each frame and is
    /// forced to 0 on the frame the count runs out.
    /// </summary>
    private void HandlePsg()
    {
        if (_psgCount > 0)
        {
            _psgCount--;
            if (_psgCount == 0)
            {
                _psgVolume = 0;
            }
            else
            {
                if (_psgVolume >= 2)
                {
                    _psgVolume -= 2;
                }
            }
        }
    }

    private void HandleFrequencyMode()
    {
        for (int i = 0; i < MBMConstants.NumChannels; i++)
        {
            if (_statusTable[i].FrequencyMode == 1)  // Pitch mode
            {
                HandlePitchBend(i);
            }
            else if (_statusTable[i].FrequencyMode >= 2)  // Modulation mode
            {
                HandleModulation(i);
            }
        }
    }

    private void HandlePitchBend(int channel)
    {
        // Adding to the combined 16-bit value carries between the bytes: high 0x25 and low 0xFE
        // with +3 become 0x26 and 0x01. The bend repeats every frame until an event sets
        // FrequencyMode back to 0.
        if (IsAudioChannelActive(channel))
        {
            // Combine high and low frequency bytes
            int frequency = (_statusTable[channel].Audio.LastFrequencyHigh << 8) +
                           _statusTable[channel].Audio.LastFrequencyLow;

            // Apply pitch offset
            frequency += _statusTable[channel].PitchBendValue;

            // Split back into low and high bytes
            _statusTable[channel].Audio.LastFrequencyLow = (byte)(frequency & 0xFF);
            _statusTable[channel].Audio.LastFrequencyHigh = (byte)(frequency >> 8);

            // Write updated frequencies to OPL
            byte baseAddr = MBMConstants.AudioRegisterData[channel].FrequencyRegister;
            WriteOPL(baseAddr, _statusTable[channel].Audio.LastFrequencyLow);
            WriteOPL(baseAddr + 0x10u, _statusTable[channel].Audio.LastFrequencyHigh);
        }

        if (IsMusicChannelActive(channel))
        {
            // Combine high and low frequency bytes
            int frequency = (_statusTable[channel].Music.LastFrequencyHigh << 8) +
                           _statusTable[channel].Music.LastFrequencyLow;

            // Apply pitch offset
            frequency += _statusTable[channel].PitchBendValue;

            // Split back into low and high bytes
            _statusTable[channel].Music.LastFrequencyLow = (byte)(frequency & 0xFF);
            _statusTable[channel].Music.LastFrequencyHigh = (byte)(frequency >> 8);

            // Write updated frequencies to OPLL
            byte baseAddr = MBMConstants.AudioRegisterData[channel].FrequencyRegister;
            WriteOPLL(baseAddr, _statusTable[channel].Music.LastFrequencyLow);
            WriteOPLL(baseAddr + 0x10u, _statusTable[channel].Music.LastFrequencyHigh);
        }
    }

    private void HandleModulation(int channel)
    {
        // Offsets accumulate on the last written frequency rather than on the note's base pitch.
        // After one full cycle the pitch has moved by the sum of ModulationValues.
        int modulationIndex = _statusTable[channel].FrequencyMode - 2;
        int modulationOffset = MBMConstants.ModulationValues[modulationIndex];

        if (IsAudioChannelActive(channel))
        {
            // Combine high and low frequency bytes
            int frequency = (_statusTable[channel].Audio.LastFrequencyHigh << 8) +
                           _statusTable[channel].Audio.LastFrequencyLow;

            // Apply modulation offset
            frequency += modulationOffset;

            // Split back into low and high bytes
            _statusTable[channel].Audio.LastFrequencyLow = (byte)(frequency & 0xFF);
            _statusTable[channel].Audio.LastFrequencyHigh = (byte)(frequency >> 8);

            // Write updated frequencies to OPL
            byte baseAddr = MBMConstants.AudioRegisterData[channel].FrequencyRegister;
            WriteOPL(baseAddr, _statusTable[channel].Audio.LastFrequencyLow);
            WriteOPL(baseAddr + 0x10u, _statusTable[channel].Audio.LastFrequencyHigh);
        }

        if (IsMusicChannelActive(channel))
        {
            // Combine high and low frequency bytes
            int frequency = (_statusTable[channel].Music.LastFrequencyHigh << 8) +
                           _statusTable[channel].Music.LastFrequencyLow;

            // Apply modulation offset
            frequency += modulationOffset;

            // Split back into low and high bytes
            _statusTable[channel].Music.LastFrequencyLow = (byte)(frequency & 0xFF);
            _statusTable[channel].Music.LastFrequencyHigh = (byte)(frequency >> 8);

            // Write updated frequencies to OPLL
            byte baseAddr = MBMConstants.AudioRegisterData[channel].FrequencyRegister;
            WriteOPLL(baseAddr, _statusTable[channel].Music.LastFrequencyLow);
            WriteOPLL(baseAddr + 0x10u, _statusTable[channel].Music.LastFrequencyHigh);
        }

        // Update frequency mode for next step
        _statusTable[channel].FrequencyMode++;
        // Wraps back to entry 0 after the last table entry.
        if (_statusTable[channel].FrequencyMode >= 2 + MBMConstants.ModulationValues.Length)
        {
            _statusTable[channel].FrequencyMode = 2;
        }
    }

    private void UpdateInstrumentAudio(int channel, byte instrument)
    {
        // Instruments outside 1-16 are ignored, and the channel keeps its current patch.
        if (_mbmFile == null || instrument < 1 || instrument > 16)
            return;

        _statusTable[channel].Audio.LastInstrument = instrument;

        // Byte 2 of the patch is the base for later brightness events.
        byte brightness = _mbmFile.Header.VoiceDataAudio[instrument - 1, 2];
        _statusTable[channel].Audio.Brightness = brightness;

        // Execute voice patch
        for (int i = 0; i < 9; i++)
        {
            byte register = MBMConstants.InstrumentRegisters[channel, i];
            byte value = _mbmFile.Header.VoiceDataAudio[instrument - 1, i];

            // For the last register, keep the low nibble and set bit 5
            if (i == 8)
            {
                // 0x5A becomes 0x2A.
                value = (byte)((value & 0x0F) | 0x20);
            }

            // In drum mode, reduce level if register > 197
            if (register > 197 && _mbmFile.Header.IsDrumMode)
            {
                // In drum mode, bits 1-3 are capped at 4 and the other bits are kept: 0x0E becomes
                // 0x08.
                int feedback = (value & 0x0E) >> 1;
                if (feedback > 4)
                    feedback = 4;
                value = (byte)((value & 0xF1) | (feedback << 1));
            }

            WriteOPL(register, value);
        }
    }

    private void UpdateInstrumentMusic(int channel, byte instrumentIndex)
    {
        if (_mbmFile == null || instrumentIndex < 1 || instrumentIndex > 16)
            return;

        // Get music instrument
        int instrument = _mbmFile.Header.InstrumentListMusic[instrumentIndex - 1].Instrument;
        // The list volume moves up one bit and bit 0 is always set in byte 3: volume 0x15 gives
        // 0x2B.
        int volume = _mbmFile.Header.InstrumentListMusic[instrumentIndex - 1].Volume << 1;

        _statusTable[channel].Music.LastInstrument = (byte)instrument;

        byte[] instrumentDataBuffer = new byte[11];

        // Numbers 16-21 pick one of six voices from the file. Higher numbers leave the buffer all
        // zero, and those zeros are written.
        if (instrument > 15)  // Original instrument
        {
            int index = instrument - 16;
            if (index >= 0 && index < 6)
            {
                instrumentDataBuffer[0] = _mbmFile.Header.OriginalInstrumentData[index, 0];
                instrumentDataBuffer[1] = _mbmFile.Header.OriginalInstrumentData[index, 1];
                instrumentDataBuffer[2] = _mbmFile.Header.OriginalInstrumentData[index, 2];
                instrumentDataBuffer[3] = (byte)(volume | 0x01);
                instrumentDataBuffer[4] = _mbmFile.Header.OriginalInstrumentData[index, 4];
                instrumentDataBuffer[5] = _mbmFile.Header.OriginalInstrumentData[index, 5];
                instrumentDataBuffer[6] = _mbmFile.Header.OriginalInstrumentData[index, 6];
                instrumentDataBuffer[7] = _mbmFile.Header.OriginalInstrumentData[index, 7];
                // Source byte 3 is split. Bits 0-2 move to bits 1-3 of byte 8, with bit 4 set. Bit
                // 4 goes to byte 9 and bit 3 to byte 10. For 0x1D the results are 0x1A, 1 and 1.
                instrumentDataBuffer[8] = (byte)(((_mbmFile.Header.OriginalInstrumentData[index, 3] & 0x07) << 1) | 0x10);
                instrumentDataBuffer[9] = (byte)((_mbmFile.Header.OriginalInstrumentData[index, 3] & 0x10) >> 4);
                instrumentDataBuffer[10] = (byte)((_mbmFile.Header.OriginalInstrumentData[index, 3] & 0x08) >> 3);
            }
        }
        else  // Preset instrument
        {
            // Presets 0-15 come from the built-in table and are rearranged the same way as file
            // voices.
            instrumentDataBuffer[0] = MBMConstants.MusicVoicePatches[instrument, 0];
            instrumentDataBuffer[1] = MBMConstants.MusicVoicePatches[instrument, 1];
            instrumentDataBuffer[2] = MBMConstants.MusicVoicePatches[instrument, 2];
            instrumentDataBuffer[3] = (byte)(volume | 0x01);
            instrumentDataBuffer[4] = MBMConstants.MusicVoicePatches[instrument, 4];
            instrumentDataBuffer[5] = MBMConstants.MusicVoicePatches[instrument, 5];
            instrumentDataBuffer[6] = MBMConstants.MusicVoicePatches[instrument, 6];
            instrumentDataBuffer[7] = MBMConstants.MusicVoicePatches[instrument, 7];
            instrumentDataBuffer[8] = (byte)(((MBMConstants.MusicVoicePatches[instrument, 3] & 0x07) << 1) | 0x10);
            instrumentDataBuffer[9] = (byte)((MBMConstants.MusicVoicePatches[instrument, 3] & 0x10) >> 4);
            instrumentDataBuffer[10] = (byte)((MBMConstants.MusicVoicePatches[instrument, 3] & 0x08) >> 3);
        }

        _statusTable[channel].Music.Brightness = instrumentDataBuffer[2];

        // Execute voice patch
        for (int i = 0; i < 11; i++)
        {
            byte register = MBMConstants.PresetRegisters[channel, i];
            WriteOPLL(register, instrumentDataBuffer[i]);
        }
    }

    private void UpdateDrumSetMusic(int drumSet)
    {
        if (_mbmFile == null) return;  // Safety check

        // Execute drum set
        for (int i = MBMConstants.FirstDrumChannel; i < MBMConstants.NumChannels; i++)
        {
            // Drum sets are 1-based, so set 1 reads row 0. The high byte is masked to 0x1F, which
            // keeps bit 5 clear, so these writes never key a drum. Drums are keyed only through
            // 0xBD in PlayMusicDrum.
            ushort frequency = (ushort)(2 * _mbmFile.Header.DrumFrequenciesMusic[drumSet - 1, i - MBMConstants.FirstDrumChannel]);
            byte baseAddr = MBMConstants.AudioRegisterData[i].FrequencyRegister;
            WriteOPLL(baseAddr, (byte)(frequency & 0xFF));
            WriteOPLL(baseAddr + 0x10u, (byte)((frequency >> 8) & 0x1F));
        }
    }

    private void PlayMusicDrum()
    {
        if (_mbmFile == null)
            return;

        // The low nibble of slot 11 picks drum entry 1-15; 0 means no drum on this step.
        byte drumIndex = (byte)(_stepBuffer[MBMConstants.DrumChannel] & 0x0F);
        if (drumIndex == 0)
            return;

        byte psgByte = _mbmFile.Header.DrumSetupMusicPsg[drumIndex - 1];

        // PSG Drum handling
        if (psgByte >= 32)
        {
            // (psgByte << 3) adds nothing to the low three bits, so this is the top three bits
            // minus 1: 0x45 gives 2, so index 1. The >= 32 test keeps the index at 0 or above.
            int psgIndex = (((psgByte << 3) | (psgByte >> 5)) & 0x07) - 1;
            if (psgIndex >= 0 && psgIndex < MBMConstants.PsgDrums.Length)
            {
                _psgCount = MBMConstants.PsgDrums[psgIndex].Drum;
                _psgVolume = MBMConstants.PsgDrums[psgIndex].Volume;
            }
        }

        // OPLL Drum handling
        if (_mbmFile.Header.IsDrumMode)
        {
            // The low five bits select the drums. The register is written with bit 5 clear and
            // then set, so every step gives a fresh hit.
            psgByte &= 0x1F;
            WriteOPLL(0xBD, psgByte);
            WriteOPLL(0xBD, (byte)(psgByte | 0x20));
        }
    }

    /// <summary>
    /// Stops playback and resets all sound chips
    /// </summary>
    public void Stop()
    {
        // Clears the high frequency byte, and with it key-on, on every channel of both chips. The
        // position is kept, and Rewind is needed to play again.
        _isPlaying = false;

        // Silence all channels
        for (int i = 0; i < MBMConstants.NumChannels; i++)
        {
            byte baseAddr = MBMConstants.AudioRegisterData[i].FrequencyRegister;
            WriteOPL((uint)(baseAddr + 0x10), 0);
            WriteOPLL((uint)(baseAddr + 0x10), 0);
        }
    }

    public void Dispose()
    {
        // Repeat calls return here, so Stop and the chip disposal run only once.
        if (_disposed) return;

        _disposed = true;
        // Stop writes to both chips, so it must run before they are disposed.
        Stop();

        _opll?.Dispose();
        _opl?.Dispose();

        GC.SuppressFinalize(this);
    }

    ~MBMPlayerEngine()
    {
        Dispose();
    }
}
