/*
 * Plays an MBM song on two emulated FM chips reached through native calls: an OPL instance set to
 * the Y8950 type, which handles the "audio" part, and an OPLL instance, which handles the "music"
 * part. Load and Rewind reset both chips and write the song header's instruments, reverb, drum
 * setup and tempo. After that, the host calls Update once per tick and GenerateSamples to render
 * audio. Each Update applies per-tick bend and modulation, plays the buffered step every _speed
 * ticks, and one tick earlier unpacks the next step and works out the frequencies of its notes.
 * _statusTable and _stereoSettings are shared by every handler. _stereoSettings decides which chip
 * each channel drives, and _statusTable carries the pending and last-written frequency bytes
 * between ticks.
 */
using System;
using System.Linq;
using MBMPlayer.Native;

namespace MBMPlayer.MBM
{
    // Native P/Invoke to emuLib (OPLL + OPL)
    public class MBMPlayerEngineNative : IDisposable
    {
        /// <summary>
        /// Null until a Load call; Rewind and Update return at once while it is null.
        /// </summary>
        private MBMFile? _mbmFile;
        /// <summary>
        /// Native chip handles; Dispose sets both to zero after deleting them.
        /// </summary>
        private IntPtr _opll;
        private IntPtr _opl;
        
        /// <summary>
        /// Number of ticks per step; Rewind keeps it at least 1 so _speedCount can reach it.
        /// </summary>
        private int _speed;
        /// <summary>
        /// Counts ticks since the last executed step; it wraps to 0 when it reaches _speed.
        /// </summary>
        private int _speedCount;
        /// <summary>
        /// Index into the song's order list; NextSongPosition moves it and loads that position's
        /// pattern bytes.
        /// </summary>
        private int _position;
        /// <summary>
        /// Step within the current pattern; going past MaxStep moves to the next song position.
        /// </summary>
        private int _step;
        /// <summary>
        /// Read offset into _currentPatternData; DecrunchNextStep leaves it at the first byte of
        /// the following step.
        /// </summary>
        private int _patternDataIndex;
        
        /// <summary>
        /// PSG drum countdown and level, set by PlayMusicDrum and lowered once per tick by
        /// HandlePsg.
        /// </summary>
        private byte _psgCount;
        private byte _psgVolume;
        
        /// <summary>
        /// One status entry per channel, created in the constructor and reused across Rewind calls.
        /// </summary>
        private readonly ChannelStatus[] _statusTable = new ChannelStatus[MBMConstants.NumChannels];
        /// <summary>
        /// Per-channel routing bits: bit 0 sends events to the OPL, bit 1 to the OPLL, so 3 drives
        /// both and 0 drives neither.
        /// </summary>
        private readonly byte[] _stereoSettings = new byte[10];
        /// <summary>
        /// Unpacked bytes of one step, one per channel, plus the drum and command bytes at the
        /// DrumChannel and CommandChannel offsets; a zero byte means no event.
        /// </summary>
        private readonly byte[] _stepBuffer = new byte[MBMConstants.StepBufferSize];
        /// <summary>
        /// Added to each note byte in CalculateNote; TransposeCommand replaces it and Rewind
        /// restores the default.
        /// </summary>
        private int _transposeValue = MBMConstants.DefaultTranspose;
        private bool _isPlaying;
        
        /// <summary>
        /// Only stored and reported; Update advances one tick per call whatever this value is.
        /// </summary>
        private float _refreshRate = 60.0f; // default 60 Hz
        public string TrackName => _mbmFile?.Header.TrackName ?? "";
        public float RefreshRate => _refreshRate;

        // Raw pattern data for current position
        private byte[] _currentPatternData = Array.Empty<byte>();
        
        // Debug stats
        public int NoteOnCount { get; private set; }
        /// <summary>
        /// Byte length of the pattern loaded at the most recent position change; it is 0 when that
        /// position had no data.
        /// </summary>
        public int LastPatternDataLength { get; private set; }
        public int Position => _position;
        public int Step => _step;
        public int SongLength => _mbmFile?.Header.SongLength ?? 0;
        public bool IsPlaying => _isPlaying;

        /// <summary>
        /// Both chips render at sampleRate, and GenerateSamples takes one stereo frame from each
        /// for every output frame.
        /// </summary>
        public MBMPlayerEngineNative(uint sampleRate = 44100)
        {
            _opll = EmuLib.OPLL_new(EmuLib.OPLL_CLOCK, sampleRate);
            _opl = EmuLib.OPL_new(EmuLib.OPL_CLOCK, sampleRate);
            EmuLib.OPL_setChipType(_opl, EmuLib.OPL_TYPE_Y8950);
            
            // A zero handle from either native constructor stops construction here.
            if (_opll == IntPtr.Zero || _opl == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create emulator instances. Make sure emulib.dll is available.");

            // Pan all to both speakers initially
            for (uint i = 0; i < 16; i++)
            {
                EmuLib.OPLL_setPan(_opll, i, 0x03);
                EmuLib.OPL_setPan(_opl, i, 0x03);
            }

            // The entries must exist before Rewind, which reads and writes their fields.
            for (int i = 0; i < MBMConstants.NumChannels; i++) _statusTable[i] = new ChannelStatus();
        }

        /// <summary>
        /// Rewind runs right after loading, so playback is armed without a separate start call.
        /// </summary>
        public void Load(string filename)
        {
            _mbmFile = MBMFile.Load(filename);
            Rewind();
        }

        public void Load(MBMFile mbmFile)
        {
            _mbmFile = mbmFile;
            Rewind();
        }

        /// <summary>
        /// Brings chips and player state back to the song start. It returns early with nothing
        /// loaded, and it sets _isPlaying again, which also undoes Stop.
        /// </summary>
        public void Rewind()
        {
            if (_mbmFile == null) return;

            // Both chips are reset first, so every register write below starts from the power-on
            // state.
            EmuLib.OPLL_reset(_opll);
            EmuLib.OPL_reset(_opl);
            
            // Pan all to both speakers after reset
            for (uint i = 0; i < 16; i++)
            {
                EmuLib.OPLL_setPan(_opll, i, 0x03);
                EmuLib.OPL_setPan(_opl, i, 0x03);
            }
            
            // On the OPLL, bit 0x20 of register 0x0E turns on rhythm mode. That mode frees the
            // drum channels for the fixed drum voices written below.
            if (_mbmFile.Header.IsDrumMode) EmuLib.OPLL_writeReg(_opll, 0x0E, 0x20);
            
            // Cancels any PSG drum still counting down from before the rewind.
            _psgCount = 0;

            // GlobalChipMode values: 0=audio only, 1=music only, other=per-channel
            if (_mbmFile.Header.GlobalChipMode == 0)
            {
                // Audio on all channels
                for (int i = 0; i < 10; i++) _stereoSettings[i] = 1;
            }
            else if (_mbmFile.Header.GlobalChipMode == 1)
            {
                // Music on all channels
                for (int i = 0; i < 10; i++)
                {
                    if (i >= MBMConstants.FirstDrumChannel && i < MBMConstants.NumChannels && _mbmFile.Header.IsDrumMode)
                        _stereoSettings[i] = 0; // drum channels muted in drum mode
                    else _stereoSettings[i] = 2; // music only
                }
            }
            else
            {
                // Per-channel from ChannelChipSet
                for (int i = 0; i < 10; i++) _stereoSettings[i] = _mbmFile.Header.ChannelChipSet[i];
            }

            // In drum mode the OPLL instrument is skipped for drum channels, because the
            // MusicDrums bytes below set them instead.
            for (int i = 0; i < MBMConstants.NumChannels; i++)
            {
                _statusTable[i].FrequencyMode = 0;
                _statusTable[i].PitchBendValue = 0;
                _statusTable[i].ReverbValue = _mbmFile.Header.StartReverb[i];
                UpdateInstrumentAudio(i, _mbmFile.Header.StartInstrumentsAudio[i]);
                // UpdateInstrumentAudio and UpdateInstrumentMusic ignore header values outside 1
                // to 16, so a zero start instrument leaves that channel's registers as the reset
                // left them.
                if (i < MBMConstants.FirstDrumChannel || !_mbmFile.Header.IsDrumMode) 
                    UpdateInstrumentMusic(i, _mbmFile.Header.StartInstrumentsMusic[i]);
            }

            if (_mbmFile.Header.IsDrumMode)
            {
                // Writes nine fixed bytes for each drum channel, taking register addresses from
                // the same InstrumentRegisters table the OPL instrument code uses.
                for (int i = MBMConstants.FirstDrumChannel; i < MBMConstants.NumChannels; i++)
                {
                    for (int j = 0; j < 9; j++)
                    {
                        byte reg = MBMConstants.InstrumentRegisters[i, j];
                        byte val = MBMConstants.MusicDrums[i - MBMConstants.FirstDrumChannel, j];
                        WriteOPLL(reg, val);
                    }
                }
                // Starts from drum frequency set 1, which is row 0 of DrumFrequenciesMusic.
                UpdateDrumSetMusic(1);
            }

            _transposeValue = MBMConstants.DefaultTranspose;
            // A start tempo of 0 would leave _speed at 0, and _speedCount would then never equal
            // _speed - 1, so nothing would ever be preloaded.
            _speed = Math.Max(1, (int)_mbmFile.Header.StartTempo);
            _speedCount = 0;
            _position = MBMConstants.MaxPosition;  // first step advances to position 0
            _step = MBMConstants.MaxStep;  // first step wraps to step 0
            _isPlaying = true;
            // A cleared buffer means the first executed step has no events, and real data arrives
            // at the first preload.
            Array.Clear(_stepBuffer);
        }

        /// <summary>
        /// Set playback refresh rate (e.g., from MBM.INI Rate= setting).
        /// </summary>
        public void SetRefreshRate(float rate)
        {
            _refreshRate = rate;
        }

        /// <summary>
        /// Advance one tick. Returns false if nothing is playing.
        /// </summary>
        public bool Update()
        {
            // False once Stop has run or before any Load; the host can use this to stop calling.
            if (_mbmFile == null || !_isPlaying) return false;

            // Per-tick effects run before the step check, so a bend or modulation still active
            // moves the pitch on the same tick a new step executes.
            HandlePsg();
            HandleFrequencyMode();

            // Worked example at speed 3: ticks 1 and 2 raise the counter to 1 and 2, and tick 2
            // preloads because 2 equals _speed - 1. Tick 3 reaches 3, executes the step and resets
            // the counter to 0. The cycle then repeats every three ticks.
            _speedCount++;
            if (_speedCount >= _speed)
            {
                // Execute current step
                _speedCount = 0;
                // Channel events run in channel order, then the drum byte, then the command byte.
                // A tempo or pattern-end command therefore takes effect only after this step's
                // notes have been written.
                for (int channel = 0; channel < MBMConstants.NumChannels; channel++)
                {
                    if (_stepBuffer[channel] != 0)
                    {
                        ProcessChannelEvent(channel);
                    }
                }

                PlayMusicDrum();

                // A pattern-end command sets _step to MaxStep, so the next preload wraps to step 0
                // and moves to the next song position.
                if (_stepBuffer[MBMConstants.CommandChannel] != 0) ProcessCommand();
            }
            // Pre-load next step one tick early; at speed 1 this follows the step played above.
            if (_speedCount == _speed - 1)
            {
                // The step counter moves on at preload time, so Step already names the step about
                // to play.
                _step++;
                if (_step > MBMConstants.MaxStep) { _step = 0; NextSongPosition(); }
                DecrunchNextStep();
                // Only note bytes get their frequencies worked out here, so NoteOnEvent on the
                // next execution just writes the stored bytes. Setting FrequencyMode to 0 here
                // also stops any bend or modulation one tick before the new note.
                for (int channel = 0; channel < MBMConstants.NumChannels; channel++)
                {
                    if (_stepBuffer[channel] != 0 && _stepBuffer[channel] <= MBMConstants.NoteOn)
                    {
                        _statusTable[channel].FrequencyMode = 0;
                        if (IsAudioChannelActive(channel)) PlayEventAudio(channel);
                        if (IsMusicChannelActive(channel)) PlayEventMusic(channel);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Fills buffer as interleaved left/right floats, so it needs room for 2 × sampleCount
        /// values.
        /// </summary>
        public void GenerateSamples(float[] buffer, int sampleCount)
        {
            int[] oplOut = new int[2], opllOut = new int[2];
            for (int i = 0; i < sampleCount; i++)
            {
                EmuLib.OPL_calcStereo(_opl, oplOut);
                EmuLib.OPLL_calcStereo(_opll, opllOut);

                // The two chips are summed before scaling, so their combined swing shares a single
                // [-1, 1] range.
                int left = oplOut[0] + opllOut[0];
                int right = oplOut[1] + opllOut[1];

                // Scales by 1/32768 and then clamps. Example: a summed left value of 40000 gives
                // 1.22, which is clamped to 1.0.
                buffer[i * 2] = Math.Clamp(left / 32768.0f, -1.0f, 1.0f);
                buffer[i * 2 + 1] = Math.Clamp(right / 32768.0f, -1.0f, 1.0f);
            }
        }

        private void WriteOPL(uint reg, byte val) { EmuLib.OPL_writeReg(_opl, reg, val); }
        private void WriteOPLL(uint reg, byte val) { EmuLib.OPLL_writeReg(_opll, reg, val); }

        // stereoSettings values: 0=muted, 1=audio only, 2=music only, 3=both
        private bool IsAudioChannelActive(int channel) => (_stereoSettings[channel] & 1) != 0;
        /// <summary>
        /// In drum mode, channels from FirstDrumChannel up never count as music channels. Their
        /// OPLL sound comes only from PlayMusicDrum through register 0x0E.
        /// </summary>
        private bool IsMusicChannelActive(int channel) 
        {
            bool active = (_stereoSettings[channel] & 2) != 0;
            if (_mbmFile.Header.IsDrumMode) active = active && channel < MBMConstants.FirstDrumChannel;
            return active;
        }

        /// <summary>
        /// Moves to the next order-list entry. Example with SongLength 3: positions go 0, 1, 2, 3,
        /// and then jump to LoopPosition, or to 0 when LoopPosition is 0xFF.
        /// </summary>
        private void NextSongPosition()
        {
            // Advance song position in the song order list
            if (_position < _mbmFile.Header.SongLength) _position++;
            else if (_mbmFile.Header.LoopPosition != 0xFF && _position != 0xFF) _position = _mbmFile.Header.LoopPosition;
            else _position = 0;
            // Get raw pattern data for new position
            var patData = _mbmFile.GetPatternDataForPosition(_position);
            // The pattern bytes are copied into an array, and reading starts again at offset 0 for
            // the new position.
            if (patData.Length > 0) { _currentPatternData = patData.ToArray(); _patternDataIndex = 0; }
            else { _currentPatternData = Array.Empty<byte>(); _patternDataIndex = 0; }
            LastPatternDataLength = _currentPatternData.Length;
        }

        /// <summary>
        /// Unpacks one step. A byte of 243 or more stands for a run of (value − 242) zero bytes, so
        /// 243 gives 1 zero and 255 gives 13. Every other byte is copied as it is. Unpacking stops
        /// as soon as the buffer is full, so a zero run that crosses the end of the step is cut
        /// short and not carried into the next one. Pattern data that runs out leaves the rest of
        /// the buffer zero.
        /// </summary>
        private void DecrunchNextStep()
        {
            int bufferIndex = 0;
            while (bufferIndex < MBMConstants.StepBufferSize && _patternDataIndex < _currentPatternData.Length)
            {
                byte val = _currentPatternData[_patternDataIndex++];
                if (val >= 243)
                {
                    int count = val - 242;
                    for (int j = 0; j < count && bufferIndex < MBMConstants.StepBufferSize; j++) _stepBuffer[bufferIndex++] = 0;
                }
                else _stepBuffer[bufferIndex++] = val;
            }
            // Clear remaining buffer (end of pattern)
            while (bufferIndex < MBMConstants.StepBufferSize) _stepBuffer[bufferIndex++] = 0;
        }

        /// <summary>
        /// Sorts the event byte by range: each test picks the half-open range that reaches up to
        /// the next constant, so the order of the tests matters. Zero bytes never get here, because
        /// Update skips them.
        /// </summary>
        private void ProcessChannelEvent(int channel)
        {
            byte eventByte = _stepBuffer[channel];
            if (eventByte <= MBMConstants.NoteOn) NoteOnEvent(channel);
            else if (eventByte == MBMConstants.NoteOff) NoteOffEvent(channel);
            else if (eventByte < MBMConstants.VolumeChange) InstrumentChangeEvent(channel);
            else if (eventByte < MBMConstants.StereoSet) VolumeChangeEvent(channel);
            else if (eventByte < MBMConstants.NoteLink) StereoChangeEvent(channel);
            else if (eventByte < MBMConstants.Pitch) NoteLinkEvent(channel);
            else if (eventByte < MBMConstants.BrightnessNegative) PitchEvent(channel);
            else if (eventByte < MBMConstants.Reverb) BrightnessNegativeEvent(channel);
            else if (eventByte < MBMConstants.BrightnessPositive) ReverbChangeEvent(channel);
            else if (eventByte < MBMConstants.Sustain) BrightnessPositiveEvent(channel);
            else if (eventByte == MBMConstants.Sustain) SustainEvent(channel);
            else ModulationEvent(channel);
        }

        /// <summary>
        /// Command bytes that match none of the four tests are ignored.
        /// </summary>
        private void ProcessCommand()
        {
            byte command = _stepBuffer[MBMConstants.CommandChannel];
            if (command <= MBMConstants.CommandTempo) TempoCommand();
            else if (command == MBMConstants.CommandPatternEnd) PatternEndCommand();
            else if (command < MBMConstants.CommandStatusByte) DrumSetMusicCommand();
            else if (command >= MBMConstants.CommandTranspose) TransposeCommand();
        }

        /// <summary>
        /// Adds the transpose and then wraps once by 96, which brings sums in 49 to 144 to notes 1
        /// to 96. Example: a sum of 150 becomes 54, which gives note 6. A sum of 40 becomes 136,
        /// which gives note 88. Sums more than one octave-span out of range stay out of range, and
        /// callers check the result against the table length.
        /// </summary>
        private int CalculateNote(int channel)
        {
            int note = _stepBuffer[channel] + _transposeValue;
            if (note > 144) note -= 96;
            else if (note < 49) note += 96;
            return note - 48;
        }

        /// <summary>
        /// The OPL side uses twice the table value minus one, plus twice the signed reverb offset.
        /// A carry out of the low byte goes into the high byte, and a borrow comes from it. Example:
        /// a table value of 0x0157 gives 0x02AD.
        /// </summary>
        private void PlayEventAudio(int channel)
        {
            int note = CalculateNote(channel);
            // LastNote is stored even when it falls outside the table, because NoteLinkEvent
            // builds its offset from it.
            _statusTable[channel].Audio.LastNote = (byte)note;
            
            if (note >= 1 && note <= MBMConstants.FrequencyTable.Length)
            {
                ushort freq = (ushort)(MBMConstants.FrequencyTable[note - 1] * 2 - 1);
                int freqLow = (freq & 0xFF) + (sbyte)_statusTable[channel].ReverbValue * 2;
                _statusTable[channel].Audio.NextFrequencyLow = (byte)freqLow;
                _statusTable[channel].Audio.NextFrequencyHigh = (byte)((freq >> 8) + (freqLow >> 8));
            }
        }

        private void PlayEventMusic(int channel)
        {
            int note = CalculateNote(channel);
            _statusTable[channel].Music.LastNote = (byte)note;
            if (note >= 1 && note <= MBMConstants.FrequencyTable.Length)
            {
                ushort freq = MBMConstants.FrequencyTable[note - 1];
                // The reverb byte is added to the low byte only, and the byte cast wraps it with
                // no carry. Example: a low byte of 0xF0 plus a reverb of 0x20 gives 0x10, with the
                // high byte unchanged. A reverb of 0xFE behaves like −2.
                _statusTable[channel].Music.NextFrequencyLow = (byte)((freq & 0xFF) + _statusTable[channel].ReverbValue);
                _statusTable[channel].Music.NextFrequencyHigh = (byte)(freq >> 8);
            }
        }

        /// <summary>
        /// The high register, 16 above FrequencyRegister, holds the key bit (0x20 on OPL, 0x10 on
        /// OPLL). It is written first with the key off and then on, so the note restarts. The
        /// stored high byte keeps the key bit set for later bends.
        /// </summary>
        private void NoteOnEvent(int channel)
        {
            if (IsAudioChannelActive(channel))
            {
                byte reg = MBMConstants.AudioRegisterData[channel].FrequencyRegister;
                byte val = _statusTable[channel].Audio.NextFrequencyLow;
                WriteOPL(reg, val);
                _statusTable[channel].Audio.LastFrequencyLow = val;
                reg += 16;
                // Masking with 0xDF clears the OPL key bit for the first write. The OR with 0x20
                // below sets it again for the second write.
                val = (byte)(_statusTable[channel].Audio.NextFrequencyHigh & 0xDF);
                WriteOPL(reg, val);
                val = (byte)(_statusTable[channel].Audio.NextFrequencyHigh | 0x20);
                WriteOPL(reg, val);
                _statusTable[channel].Audio.LastFrequencyHigh = val;
                NoteOnCount++;
            }
            if (IsMusicChannelActive(channel))
            {
                byte reg = MBMConstants.MusicRegisterData[channel].FrequencyRegister;
                byte val = _statusTable[channel].Music.NextFrequencyLow;
                WriteOPLL(reg, val);
                _statusTable[channel].Music.LastFrequencyLow = val;
                reg += 16;
                val = (byte)(_statusTable[channel].Music.NextFrequencyHigh & 0xEF);
                WriteOPLL(reg, val);
                val = (byte)(_statusTable[channel].Music.NextFrequencyHigh | 0x10);
                WriteOPLL(reg, val);
                _statusTable[channel].Music.LastFrequencyHigh = val;
                NoteOnCount++;
            }
        }

        /// <summary>
        /// Writes the last low byte back and the pre-bend high byte with the key bit cleared, so
        /// the note goes into release at the pitch of the note itself rather than the bent pitch.
        /// Setting FrequencyMode to 0 stops later bend writes.
        /// </summary>
        private void NoteOffEvent(int channel)
        {
            _statusTable[channel].FrequencyMode = 0;
            if (IsAudioChannelActive(channel))
            {
                byte reg = MBMConstants.AudioRegisterData[channel].FrequencyRegister;
                WriteOPL(reg, _statusTable[channel].Audio.LastFrequencyLow);
                reg += 16;
                byte val = (byte)(_statusTable[channel].Audio.NextFrequencyHigh & 0xDF);
                WriteOPL(reg, val);
                _statusTable[channel].Audio.LastFrequencyHigh = val;
            }
            if (IsMusicChannelActive(channel))
            {
                byte reg = MBMConstants.MusicRegisterData[channel].FrequencyRegister;
                WriteOPLL(reg, _statusTable[channel].Music.LastFrequencyLow);
                reg += 16;
                byte val = (byte)(_statusTable[channel].Music.NextFrequencyHigh & 0xEF);
                WriteOPLL(reg, val);
                _statusTable[channel].Music.LastFrequencyHigh = val;
            }
        }

        private void InstrumentChangeEvent(int channel)
        {
            _statusTable[channel].FrequencyMode = 0;
            // The first instrument-change code maps to instrument 1. Results above 16 are ignored
            // by both update methods.
            int instrument = _stepBuffer[channel] - MBMConstants.InstrumentChange + 1;
            if (IsAudioChannelActive(channel)) UpdateInstrumentAudio(channel, (byte)instrument);
            if (IsMusicChannelActive(channel)) UpdateInstrumentMusic(channel, (byte)instrument);
        }

        private void VolumeChangeEvent(int channel)
        {
            // The raw offset goes straight to the OPL register. The OPLL takes it shifted right by
            // 2 as its 4-bit low nibble, with the instrument in the high nibble. Example: offset
            // 44 with instrument 3 gives 0x3B. Custom instruments above 15 use 0, which is the
            // OPLL user instrument.
            int volume = _stepBuffer[channel] - MBMConstants.VolumeChange;
            if (IsAudioChannelActive(channel)) WriteOPL(MBMConstants.AudioRegisterData[channel].VolumeRegister, (byte)volume);
            if (IsMusicChannelActive(channel))
            {
                int inst = _statusTable[channel].Music.LastInstrument;
                if (inst > 15) inst = 0;
                int vol = volume >> 2;
                WriteOPLL(MBMConstants.MusicRegisterData[channel].VolumeRegister, (byte)((inst << 4) | vol));
            }
        }

        private void StereoChangeEvent(int channel)
        {
            _statusTable[channel].FrequencyMode = 0;
            // The first stereo code maps to setting 1, which is audio only.
            _stereoSettings[channel] = (byte)(_stepBuffer[channel] - MBMConstants.StereoSet + 1);
            // A chip the channel no longer drives gets its frequency and key registers zeroed, so
            // a note already sounding there stops.
            if (!IsAudioChannelActive(channel))
            {
                byte reg = MBMConstants.AudioRegisterData[channel].FrequencyRegister;
                WriteOPL(reg, 0); WriteOPL(reg + 16u, 0);
            }
            if (!IsMusicChannelActive(channel))
            {
                byte reg = MBMConstants.MusicRegisterData[channel].FrequencyRegister;
                WriteOPLL(reg, 0); WriteOPLL(reg + 16u, 0);
            }
        }

        private void NoteLinkEvent(int channel)
        {
            // A signed semitone offset from the current note. Example: byte 191 moves up 2 and
            // byte 187 moves down 2. The new frequency is written with the key bit already set and
            // no key-off first, so the note changes pitch without restarting.
            int noteOffset = _stepBuffer[channel] - 189;
            _statusTable[channel].Audio.LastNote = (byte)(_statusTable[channel].Audio.LastNote + noteOffset);
            _statusTable[channel].Music.LastNote = (byte)(_statusTable[channel].Music.LastNote + noteOffset);
            if (IsAudioChannelActive(channel))
            {
                byte reg = MBMConstants.AudioRegisterData[channel].FrequencyRegister;
                int note = _statusTable[channel].Audio.LastNote;
                if (note >= 1 && note <= MBMConstants.FrequencyTable.Length)
                {
                    ushort freq = (ushort)(MBMConstants.FrequencyTable[note - 1] * 2 - 1);
                    byte val = (byte)((freq & 0xFF) + _statusTable[channel].ReverbValue * 2);
                    WriteOPL(reg, val);
                    _statusTable[channel].Audio.LastFrequencyLow = val;
                    val = (byte)((freq >> 8) | 0x20);
                    WriteOPL(reg + 16u, val);
                    _statusTable[channel].Audio.LastFrequencyHigh = val;
                }
            }
            if (IsMusicChannelActive(channel))
            {
                byte reg = MBMConstants.MusicRegisterData[channel].FrequencyRegister;
                int note = _statusTable[channel].Music.LastNote;
                if (note >= 1 && note <= MBMConstants.FrequencyTable.Length)
                {
                    ushort freq = MBMConstants.FrequencyTable[note - 1];
                    byte val = (byte)((freq & 0xFF) + _statusTable[channel].ReverbValue);
                    WriteOPLL(reg, val);
                    _statusTable[channel].Music.LastFrequencyLow = val;
                    val = (byte)((freq >> 8) | 0x10);
                    WriteOPLL(reg + 16u, val);
                    _statusTable[channel].Music.LastFrequencyHigh = val;
                }
            }
        }

        private void PitchEvent(int channel)
        {
            // Signed step added to the frequency on every tick by HandlePitchBend. Example: byte
            // 210 raises it by 2 per tick and byte 205 lowers it by 3.
            int pitchEffect = _stepBuffer[channel] - 208;
            _statusTable[channel].FrequencyMode = 1; // Pitch Bend
            _statusTable[channel].PitchBendValue = (sbyte)pitchEffect;
        }

        private void BrightnessNegativeEvent(int channel)
        {
            // The byte minus 224 is a change applied to the brightness byte kept from the
            // instrument data.
            int brightness = _stepBuffer[channel] - 224;
            if (IsAudioChannelActive(channel))
            {
                // The two masked parts add up to the whole stored byte, so the result is the
                // stored byte plus the change, cut to 8 bits. Example: a stored 0x12 with byte 222
                // gives 0x10.
                brightness += _statusTable[channel].Audio.Brightness & 0x3F;
                brightness += _statusTable[channel].Audio.Brightness & 0xC0;
                _statusTable[channel].Audio.Brightness = (byte)brightness;
                WriteOPL(MBMConstants.AudioRegisterData[channel].VolumeRegister - 3u, (byte)brightness);
            }
            // OPLL register 0x02 belongs to the user instrument, so brightness changes apply only
            // while a custom instrument (above 15) is set.
            if (IsMusicChannelActive(channel) && _statusTable[channel].Music.LastInstrument > 15)
            {
                brightness = _stepBuffer[channel] - 224;
                brightness += _statusTable[channel].Music.Brightness & 0x3F;
                brightness += _statusTable[channel].Music.Brightness & 0xC0;
                _statusTable[channel].Music.Brightness = (byte)brightness;
                WriteOPLL(0x02, (byte)brightness);
            }
        }

        private void ReverbChangeEvent(int channel)
        {
            // A negative result wraps, so byte 225 stores 0xFE. PlayEventAudio reads that as −2,
            // and PlayEventMusic adds 254, which is the same as −2 in the low byte.
            _statusTable[channel].ReverbValue = (byte)(_stepBuffer[channel] - 227);
        }

        private void BrightnessPositiveEvent(int channel)
        {
            int brightness = _stepBuffer[channel] - 230;
            if (IsAudioChannelActive(channel))
            {
                brightness += _statusTable[channel].Audio.Brightness & 0x3F;
                brightness += _statusTable[channel].Audio.Brightness & 0xC0;
                _statusTable[channel].Audio.Brightness = (byte)brightness;
                WriteOPL(MBMConstants.AudioRegisterData[channel].VolumeRegister - 3u, (byte)brightness);
            }
            if (IsMusicChannelActive(channel) && _statusTable[channel].Music.LastInstrument > 15)
            {
                brightness = _stepBuffer[channel] - 230;
                brightness += _statusTable[channel].Music.Brightness & 0x3F;
                brightness += _statusTable[channel].Music.Brightness & 0xC0;
                _statusTable[channel].Music.Brightness = (byte)brightness;
                WriteOPLL(0x02, (byte)brightness);
            }
        }

        /// <summary>
        /// Writes the same bytes as NoteOffEvent: the last low byte, then the pre-bend high byte
        /// with the key bit cleared.
        /// </summary>
        private void SustainEvent(int channel)
        {
            _statusTable[channel].FrequencyMode = 0;
            if (IsAudioChannelActive(channel))
            {
                byte reg = MBMConstants.AudioRegisterData[channel].FrequencyRegister;
                WriteOPL(reg, _statusTable[channel].Audio.LastFrequencyLow);
                byte val = (byte)(_statusTable[channel].Audio.NextFrequencyHigh & 0xDF);
                WriteOPL(reg + 16u, val);
                _statusTable[channel].Audio.LastFrequencyHigh = val;
            }
            if (IsMusicChannelActive(channel))
            {
                byte reg = MBMConstants.MusicRegisterData[channel].FrequencyRegister;
                WriteOPLL(reg, _statusTable[channel].Music.LastFrequencyLow);
                byte val = (byte)(_statusTable[channel].Music.NextFrequencyHigh & 0xEF);
                WriteOPLL(reg + 16u, val);
                _statusTable[channel].Music.LastFrequencyHigh = val;
            }
        }

        /// <summary>
        /// Mode 2 starts HandleModulation at the first entry of ModulationValues on the next tick.
        /// </summary>
        private void ModulationEvent(int channel)
        {
            _statusTable[channel].FrequencyMode = 2; // Start modulation
        }

        private void TempoCommand() 
        { 
            // Higher command bytes mean fewer ticks per step. Byte 0 gives 25 ticks and byte 24
            // gives 1.
            _speed = 25 - _stepBuffer[MBMConstants.CommandChannel]; 
        }
        
        /// <summary>
        /// Marks the pattern as finished, so the next preload wraps to step 0 and moves to the next
        /// song position.
        /// </summary>
        private void PatternEndCommand() 
        { 
            _step = MBMConstants.MaxStep; 
        }
        
        private void DrumSetMusicCommand() 
        { 
            // The first drum-set command maps to set 1, matching the 1-based row that
            // UpdateDrumSetMusic expects.
            int drumSet = _stepBuffer[MBMConstants.CommandChannel] - MBMConstants.CommandDrumSetMusic + 1; 
            UpdateDrumSetMusic(drumSet); 
        }
        
        private void TransposeCommand() 
        { 
            // Byte 7 gives zero transpose. Smaller bytes give a negative shift and larger ones a
            // positive shift.
            _transposeValue = _stepBuffer[MBMConstants.CommandChannel] - 7; 
        }

        /// <summary>
        /// Counts the PSG drum down once per tick, lowering its level by 2 each time and zeroing it
        /// on the final tick. Example: count 3 at level 10 gives level 8, then 6, then 0.
        /// </summary>
        private void HandlePsg()
        {
            if (_psgCount > 0)
            {
                _psgCount--;
                if (_psgCount == 0) _psgVolume = 0;
                else if (_psgVolume >= 2) _psgVolume -= 2;
            }
        }

        /// <summary>
        /// FrequencyMode 0 means idle, 1 means pitch bend, and 2 or more means modulation, with the
        /// value acting as a position in ModulationValues.
        /// </summary>
        private void HandleFrequencyMode()
        {
            for (int channel = 0; channel < MBMConstants.NumChannels; channel++)
            {
                if (_statusTable[channel].FrequencyMode == 1) HandlePitchBend(channel);
                else if (_statusTable[channel].FrequencyMode >= 2) HandleModulation(channel);
            }
        }

        /// <summary>
        /// Joins the last-written high and low bytes into one value and adds the bend, so carries
        /// cross from the low byte into the high byte. Example: 0x22FF plus 1 gives 0x2300. The key
        /// bit in the high byte is kept unless a carry changes it.
        /// </summary>
        private void HandlePitchBend(int channel)
        {
            if (IsAudioChannelActive(channel))
            {
                int freq = (_statusTable[channel].Audio.LastFrequencyHigh << 8) + _statusTable[channel].Audio.LastFrequencyLow;
                freq += _statusTable[channel].PitchBendValue;
                _statusTable[channel].Audio.LastFrequencyLow = (byte)(freq & 0xFF);
                _statusTable[channel].Audio.LastFrequencyHigh = (byte)(freq >> 8);
                byte reg = MBMConstants.AudioRegisterData[channel].FrequencyRegister;
                WriteOPL(reg, _statusTable[channel].Audio.LastFrequencyLow);
                WriteOPL(reg + 16u, _statusTable[channel].Audio.LastFrequencyHigh);
            }
            if (IsMusicChannelActive(channel))
            {
                int freq = (_statusTable[channel].Music.LastFrequencyHigh << 8) + _statusTable[channel].Music.LastFrequencyLow;
                freq += _statusTable[channel].PitchBendValue;
                _statusTable[channel].Music.LastFrequencyLow = (byte)(freq & 0xFF);
                _statusTable[channel].Music.LastFrequencyHigh = (byte)(freq >> 8);
                byte reg = MBMConstants.MusicRegisterData[channel].FrequencyRegister;
                WriteOPLL(reg, _statusTable[channel].Music.LastFrequencyLow);
                WriteOPLL(reg + 16u, _statusTable[channel].Music.LastFrequencyHigh);
            }
        }

        /// <summary>
        /// Adds one table entry per tick, using the same carry handling as the pitch bend. The mode
        /// then steps forward and goes back to 2 after the last entry. Example: with four values
        /// the mode runs 2, 3, 4, 5, 2.
        /// </summary>
        private void HandleModulation(int channel)
        {
            int modIndex = _statusTable[channel].FrequencyMode - 2;
            int modValue = MBMConstants.ModulationValues[modIndex];
            if (IsAudioChannelActive(channel))
            {
                int freq = (_statusTable[channel].Audio.LastFrequencyHigh << 8) + _statusTable[channel].Audio.LastFrequencyLow;
                freq += modValue;
                _statusTable[channel].Audio.LastFrequencyLow = (byte)(freq & 0xFF);
                _statusTable[channel].Audio.LastFrequencyHigh = (byte)(freq >> 8);
                byte reg = MBMConstants.AudioRegisterData[channel].FrequencyRegister;
                WriteOPL(reg, _statusTable[channel].Audio.LastFrequencyLow);
                WriteOPL(reg + 16u, _statusTable[channel].Audio.LastFrequencyHigh);
            }
            if (IsMusicChannelActive(channel))
            {
                int freq = (_statusTable[channel].Music.LastFrequencyHigh << 8) + _statusTable[channel].Music.LastFrequencyLow;
                freq += modValue;
                _statusTable[channel].Music.LastFrequencyLow = (byte)(freq & 0xFF);
                _statusTable[channel].Music.LastFrequencyHigh = (byte)(freq >> 8);
                byte reg = MBMConstants.MusicRegisterData[channel].FrequencyRegister;
                WriteOPLL(reg, _statusTable[channel].Music.LastFrequencyLow);
                WriteOPLL(reg + 16u, _statusTable[channel].Music.LastFrequencyHigh);
            }
            _statusTable[channel].FrequencyMode++;
            if (_statusTable[channel].FrequencyMode >= 2 + MBMConstants.ModulationValues.Length)
                _statusTable[channel].FrequencyMode = 2;
        }

        /// <summary>
        /// Writes nine voice bytes for instruments 1 to 16 to the channel's OPL registers. Byte 2
        /// of the voice is also kept as the starting point for brightness events.
        /// </summary>
        private void UpdateInstrumentAudio(int channel, byte instrument)
        {
            if (_mbmFile == null || instrument < 1 || instrument > 16) return;
            _statusTable[channel].Audio.LastInstrument = instrument;
            byte brightness = _mbmFile.Header.VoiceDataAudio[instrument - 1, 2];
            _statusTable[channel].Audio.Brightness = brightness;
            for (int i = 0; i < 9; i++)
            {
                byte reg = MBMConstants.InstrumentRegisters[channel, i];
                byte val = _mbmFile.Header.VoiceDataAudio[instrument - 1, i];
                // The last byte keeps only its low nibble and always has 0x20 set.
                if (i == 8) val = (byte)((val & 0x0F) | 0x20);
                // In drum mode, OPL registers above 0xC5 have their feedback field (bits 1 to 3)
                // capped at 4. Example: 0x0E has feedback 7 and is written as 0x08.
                if (reg > 0xC5 && _mbmFile.Header.IsDrumMode)
                {
                    int feedback = (val & 0x0E) >> 1;
                    if (feedback > 4) feedback = 4;
                    val = (byte)((val & 0xF1) | (feedback << 1));
                }
                WriteOPL(reg, val);
            }
        }

        /// <summary>
        /// Looks up list entry 1 to 16. Chip instruments 1 to 15 are built-in OPLL voices, and 16
        /// to 21 load one of six custom voices into registers 0x00 to 0x07. Values of 22 or more
        /// only update LastInstrument.
        /// </summary>
        private void UpdateInstrumentMusic(int channel, byte instrumentIndex)
        {
            if (_mbmFile == null || instrumentIndex < 1 || instrumentIndex > 16) return;
            int instrument = _mbmFile.Header.InstrumentListMusic[instrumentIndex - 1].Instrument;
            int volume = _mbmFile.Header.InstrumentListMusic[instrumentIndex - 1].Volume;
            // A stored volume of 0 is replaced by 8, so 0 cannot select a volume in the list.
            if (volume == 0) volume = 8; // default volume
            _statusTable[channel].Music.LastInstrument = (byte)instrument;
            if (instrument > 15)
            {
                int preset = instrument - 16;
                if (preset >= 0 && preset < 6)
                {
                    // User custom preset: write all 8 bytes from OriginalInstrumentData
                    WriteOPLL(0x00, _mbmFile.Header.OriginalInstrumentData[preset, 0]);
                    WriteOPLL(0x01, _mbmFile.Header.OriginalInstrumentData[preset, 1]);
                    WriteOPLL(0x02, _mbmFile.Header.OriginalInstrumentData[preset, 2]);
                    WriteOPLL(0x03, _mbmFile.Header.OriginalInstrumentData[preset, 3]);
                    WriteOPLL(0x04, _mbmFile.Header.OriginalInstrumentData[preset, 4]);
                    WriteOPLL(0x05, _mbmFile.Header.OriginalInstrumentData[preset, 5]);
                    WriteOPLL(0x06, _mbmFile.Header.OriginalInstrumentData[preset, 6]);
                    WriteOPLL(0x07, _mbmFile.Header.OriginalInstrumentData[preset, 7]);
                    _statusTable[channel].Music.Brightness = _mbmFile.Header.OriginalInstrumentData[preset, 2];
                    // Register $030+channel: high nibble=0 (custom instrument), low nibble=volume
                    WriteOPLL((uint)(0x30 + channel), (byte)((0 << 4) + (volume & 0x0F)));
                    return;
                }
            }
            else
            {
                // Instrument 0 is written to the chip as built-in instrument 1, while
                // LastInstrument stays 0.
                if (instrument == 0)
                {
                    _statusTable[channel].Music.Brightness = 0;
                    WriteOPLL((uint)(0x30 + channel), (byte)((1 << 4) + (volume & 0x0F)));
                    return;
                }
                _statusTable[channel].Music.Brightness = 0;
                // Built-in instrument: high nibble=instrument (1-15), low nibble=volume
                WriteOPLL((uint)(0x30 + channel), (byte)((instrument << 4) + (volume & 0x0F)));
            }
        }

        /// <summary>
        /// Sets the OPLL frequency of each drum channel from the 1-based drum set row. The values
        /// are not keyed here, because drums are triggered through register 0x0E.
        /// </summary>
        private void UpdateDrumSetMusic(int drumSet)
        {
            if (_mbmFile == null) return;
            for (int i = MBMConstants.FirstDrumChannel; i < MBMConstants.NumChannels; i++)
            {
                // The table value is doubled. Example: 0x150 gives 0x2A0, so the low byte is 0xA0
                // and the high byte is 0x02. The 0x1F mask below keeps the key bit clear.
                ushort freq = (ushort)(2 * _mbmFile.Header.DrumFrequenciesMusic[drumSet - 1, i - MBMConstants.FirstDrumChannel]);
                byte reg = MBMConstants.MusicRegisterData[i].FrequencyRegister;
                WriteOPLL(reg, (byte)(freq & 0xFF));
                WriteOPLL(reg + 16u, (byte)((freq >> 8) & 0x1F));
            }
        }

        private void PlayMusicDrum()
        {
            if (_mbmFile == null) return;
            // Only the low nibble of the drum byte picks the drum. 0 means no drum, and 1 to 15
            // index DrumSetupMusicPsg.
            byte drumNumber = (byte)(_stepBuffer[MBMConstants.DrumChannel] & 0x0F);
            if (drumNumber == 0) return;
            byte psgDrum = _mbmFile.Header.DrumSetupMusicPsg[drumNumber - 1];
            if (psgDrum >= 0x20)
            {
                // This reduces to the top three bits of psgDrum. Example: 0x65 gives PSG drum 3,
                // which selects PsgDrums[2]. Values of 0x20 and above always give a drum of at
                // least 1.
                int psgDrumNumber = ((psgDrum << 3) | (psgDrum >> 5)) & 0x07;
                if (psgDrumNumber >= 1 && psgDrumNumber - 1 < MBMConstants.PsgDrums.Length)
                {
                    _psgCount = MBMConstants.PsgDrums[psgDrumNumber - 1].Drum;
                    _psgVolume = MBMConstants.PsgDrums[psgDrumNumber - 1].Volume;
                }
            }
            // The low 5 bits of the setup byte are OPLL rhythm key bits, written together with the
            // 0x20 rhythm-mode bit so rhythm mode stays on.
            if (_mbmFile.Header.IsDrumMode)
            {
                psgDrum &= 0x1F;
                WriteOPLL(0x0E, (byte)(psgDrum | 0x20));
            }
        }

        /// <summary>
        /// Stops Update from advancing and keys off every channel on both chips by zeroing their
        /// high frequency registers. Rewind starts playback again.
        /// </summary>
        public void Stop()
        {
            _isPlaying = false;
            for (int channel = 0; channel < MBMConstants.NumChannels; channel++)
            {
                byte audioReg = MBMConstants.AudioRegisterData[channel].FrequencyRegister;
                // Zeroing the whole high register also clears the block and frequency bits, not
                // just the key bit.
                WriteOPL(audioReg + 16u, 0);
                byte musicReg = MBMConstants.MusicRegisterData[channel].FrequencyRegister;
                WriteOPLL(musicReg + 16u, 0);
            }
        }
        #region IDisposable & Cleanup
        private bool _disposed;

        /// <summary>
        /// The _disposed guard makes a second call, including the finalizer's, do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            
            // Stop writes chip registers, so it has to run while both handles are still valid.
            Stop();
            
            if (_opll != IntPtr.Zero)
            {
                EmuLib.OPLL_delete(_opll);
                _opll = IntPtr.Zero;
            }
            if (_opl != IntPtr.Zero)
            {
                EmuLib.OPL_delete(_opl);
                _opl = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Frees the native chips if Dispose was never called.
        /// </summary>
        ~MBMPlayerEngineNative() => Dispose();
        #endregion
    }
}
