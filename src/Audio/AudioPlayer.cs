using NAudio.Wave;
using MBMPlayer.MBM;

namespace MBMPlayer.Audio
{
    /// <summary>
    /// Plays one MBM song at a time: an MBMEngine, rendered by an MBMSampleProvider, to the sound
    /// card through NAudio's WaveOutEvent. The refresh rate and the mixer settings are kept for
    /// the next song; the chip mode goes back to the file's own on every load.
    /// </summary>
    public class AudioPlayer : IDisposable
    {
        private MBMEngine? _engine;
        private MBMSampleProvider? _provider;
        /// <summary>
        /// Opened by the first Play after a load, so that nothing else needs the sound card.
        /// </summary>
        private WaveOutEvent? _output;
        private int _refreshRate = 60;

        public event EventHandler<StoppedEventArgs>? PlaybackStopped;

        public float AudioVolume { get; set { field = value; _engine?.AudioVolume = value; } } = 1f;
        public float MusicVolume { get; set { field = value; _engine?.MusicVolume = value; } } = 1f;
        public float PsgVolume { get; set { field = value; _engine?.PsgVolume = value; } } = 1f;
        public float RhythmVolume { get; set { field = value; _engine?.RhythmVolume = value; } } = 1f;
        public float PcmVolume { get; set { field = value; _engine?.PcmVolume = value; } } = 1f;
        public float AudioLeftMix { get; set { field = value; _engine?.AudioLeftMix = value; } } = 1f;
        public float AudioRightMix { get; set { field = value; _engine?.AudioRightMix = value; } } = 1f;
        public float MusicLeftMix { get; set { field = value; _engine?.MusicLeftMix = value; } } = 1f;
        public float MusicRightMix { get; set { field = value; _engine?.MusicRightMix = value; } } = 1f;
        public float PsgLeftMix { get; set { field = value; _engine?.PsgLeftMix = value; } } = 1f;
        public float PsgRightMix { get; set { field = value; _engine?.PsgRightMix = value; } } = 1f;
        public float RhythmLeftMix { get; set { field = value; _engine?.RhythmLeftMix = value; } } = 1f;
        public float RhythmRightMix { get; set { field = value; _engine?.RhythmRightMix = value; } } = 1f;
        public float PcmLeftMix { get; set { field = value; _engine?.PcmLeftMix = value; } } = 1f;
        public float PcmRightMix { get; set { field = value; _engine?.PcmRightMix = value; } } = 1f;

        /// <summary>
        /// True from Load until Stop; after Stop the song must be loaded again to play.
        /// </summary>
        public bool IsLoaded { get; private set; }
        public bool IsPlaying => _output?.PlaybackState == PlaybackState.Playing;
        public bool HasFinished => _engine?.HasFinished ?? false;

        public string TrackName => _engine?.TrackName ?? "";
        public bool IsDrumMode => _engine?.IsDrumMode ?? false;
        public int SongLength => _engine?.SongLength ?? 0;
        public int Position => _engine?.Position ?? 0;
        public int CurrentPattern => _engine?.CurrentPattern ?? 0;
        public int Step => _engine?.Step ?? 0;
        public int Tempo => _engine?.Tempo ?? 0;

        /// <summary>
        /// 0 MSX-Audio, 1 MSX-Music, 2 Stereo; Stereo, as the window first shows, before a load.
        /// </summary>
        public byte GlobalChipMode => _engine?.GlobalChipMode ?? 2;

        /// <summary>
        /// Replaces the current song with a new engine for the file, with these settings and the
        /// refresh rate and volumes already chosen.
        /// </summary>
        public void Load(string filename, bool opllOnly, bool oplOnly, TextWriter? debugWriter, bool samplesOnly,
            float audioLeftMix, float audioRightMix, float musicLeftMix, float musicRightMix,
            float psgLeftMix, float psgRightMix, float rhythmLeftMix, float rhythmRightMix,
            float pcmLeftMix, float pcmRightMix, bool drumsOnly)
        {
            var engine = new MBMEngine();
            try
            {
                engine.Load(filename);
            }
            catch
            {
                engine.Dispose();
                throw;
            }

            // The old output is closed before its engine goes, so the playback thread no longer
            // reads it.
            _output?.Dispose();
            _output = null;
            _engine?.Dispose();
            _engine = engine;

            engine.OpllOnly = opllOnly;
            engine.OplOnly = oplOnly;
            engine.SamplesOnly = samplesOnly;
            engine.DrumsOnly = drumsOnly;
            engine.SetDebugWriter(debugWriter);
            engine.AudioVolume = AudioVolume;
            engine.MusicVolume = MusicVolume;
            engine.PsgVolume = PsgVolume;
            engine.RhythmVolume = RhythmVolume;
            engine.PcmVolume = PcmVolume;
            AudioLeftMix = audioLeftMix;
            AudioRightMix = audioRightMix;
            MusicLeftMix = musicLeftMix;
            MusicRightMix = musicRightMix;
            PsgLeftMix = psgLeftMix;
            PsgRightMix = psgRightMix;
            RhythmLeftMix = rhythmLeftMix;
            RhythmRightMix = rhythmRightMix;
            PcmLeftMix = pcmLeftMix;
            PcmRightMix = pcmRightMix;

            _provider = new MBMSampleProvider(engine);
            _provider.SetRefreshRate(_refreshRate);
            IsLoaded = true;
        }

        /// <summary>
        /// Starts the loaded song, or resumes it after Pause.
        /// </summary>
        public void Play()
        {
            if (_provider == null) return;
            if (_output == null)
            {
                _output = new WaveOutEvent();
                _output.PlaybackStopped += (sender, e) => PlaybackStopped?.Invoke(sender, e);
                _output.Init(_provider);
            }
            _output.Play();
        }

        public void Pause() => _output?.Pause();

        /// <summary>
        /// Halts the output and the engine. The song is no longer loaded, so the next Play loads it
        /// again from the top.
        /// </summary>
        public void Stop()
        {
            _output?.Stop();
            _engine?.Stop();
            IsLoaded = false;
        }

        public void Seek(int position) => _engine?.SeekToPosition(position);

        public void SetRefreshRate(int hz)
        {
            _refreshRate = hz;
            _provider?.SetRefreshRate(hz);
        }

        public bool LoadSampleKit(string kitFilename) => _engine?.LoadSampleKit(kitFilename) ?? false;

        public void SetChannelMute(int activityChannel, bool muted) => _engine?.SetChannelMute(activityChannel, muted);

        /// <summary>
        /// Takes the window's override numbering: -1 the file's own mode, 0 Stereo, 1 MSX-Music,
        /// 2 MSX-Audio.
        /// </summary>
        public void SetChipMode(int chipModeOverride) =>
            _engine?.SetChipMode(chipModeOverride switch { 0 => 2, 1 => 1, 2 => 0, _ => -1 });

        public int[] GetChannelActivity() => _engine?.GetChannelActivity() ?? new int[MBMEngine.TotalActivitySlots];

        public byte[] GetChannelChipModes() => _engine?.GetChannelChipModes() ?? new byte[10];

        public float[] GetScopeData(int sampleCount) =>
            _provider?.GetScopeData(sampleCount) ?? new float[sampleCount * 2];

        public float[] GetChannelScopeData(int channel, int sampleCount) =>
            _provider?.GetChannelScopeData(channel, sampleCount) ?? new float[sampleCount * 2];

        public void Dispose()
        {
            _output?.Dispose();
            _output = null;
            _engine?.Dispose();
            _engine = null;
            _provider = null;
            IsLoaded = false;
        }
    }
}
