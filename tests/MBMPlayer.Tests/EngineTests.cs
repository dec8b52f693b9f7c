using MBMPlayer.MBM;
using static MBMPlayer.Tests.TestData;

namespace MBMPlayer.Tests;

/// <summary>
/// The song engines: MBMEngine (the player's), MBMPlayerEngine and MBMPlayerEngineNative, on the
/// emulib stand-in.
/// </summary>
[Collection("Console")]
public class EngineTests
{
    private const int FramesPerTick = 735;

    private static MBMEngine LoadEngine(byte[] song, params (string Name, byte[] Data)[] beside)
    {
        string dir = TempDir();
        foreach (var (name, data) in beside) WriteFile(dir, name, data);
        var engine = new MBMEngine();
        engine.Load(WriteFile(dir, "SONG.MBM", song));
        return engine;
    }

    /// <summary>Runs the engine a tick at a time at 60 Hz: the mix and the OPL, OPLL and PSG buffers.</summary>
    private static (float[] Mix, float[][] Chips) Play(MBMEngine engine, int ticks)
    {
        var mix = new float[ticks * FramesPerTick * 2];
        float[][] chips = [new float[mix.Length], new float[mix.Length], new float[mix.Length]];
        var buffer = new float[FramesPerTick * 2];
        float[][] chipBuffers = [new float[buffer.Length], new float[buffer.Length], new float[buffer.Length]];
        for (int t = 0; t < ticks; t++)
        {
            engine.Update();
            engine.GenerateSamples(buffer, FramesPerTick, chipBuffers);
            buffer.CopyTo(mix, t * buffer.Length);
            for (int c = 0; c < 3; c++) chipBuffers[c].CopyTo(chips[c], t * buffer.Length);
        }
        return (mix, chips);
    }

    /// <summary>The peak of ticks first..last (1-based, as Play runs them).</summary>
    private static float TickPeak(float[] stereo, int first, int last) =>
        Peak(stereo, 0, (first - 1) * FramesPerTick, last * FramesPerTick);

    private static int SignChanges(float[] stereo, int first, int last)
    {
        int changes = 0;
        for (int i = (first - 1) * FramesPerTick + 1; i < last * FramesPerTick; i++)
            if (Math.Sign(stereo[i * 2]) != Math.Sign(stereo[(i - 1) * 2])) changes++;
        return changes;
    }

    // At speed 4 the first step plays on tick 5 and step 8 on tick 37.
    private static readonly byte[] PsgDrumSong =
        Song([Pattern((0, Step((11, 1))), (8, Step((11, 2))))], [1], drumSetup: [0x20, 0x40]);

    [Fact]
    public void A_psg_drum_sounds_then_dies_away_within_its_ticks_and_noise_differs_from_tone()
    {
        using var engine = LoadEngine(PsgDrumSong);
        var (mix, chips) = Play(engine, 50);
        float[] psg = chips[2];

        // Patch 0x20 is PsgDrums[0], a tone drum of 5 ticks; 0x40 is PsgDrums[1], a noise drum of 6.
        Assert.True(TickPeak(psg, 5, 9) > 0.01f);
        Assert.True(TickPeak(mix, 5, 9) > 0.01f);
        Assert.Equal(0f, TickPeak(psg, 10, 36));
        Assert.True(TickPeak(psg, 37, 42) > 0.01f);
        Assert.Equal(0f, TickPeak(psg, 43, 50));
        Assert.True(SignChanges(psg, 37, 42) > 10 * SignChanges(psg, 5, 9));
    }

    [Fact]
    public void A_muted_psg_sounds_no_drum()
    {
        using var engine = LoadEngine(PsgDrumSong);
        engine.SetChannelMute(15, true);

        var (mix, chips) = Play(engine, 50);

        Assert.Equal(0f, Peak(chips[2]));
        Assert.Equal(0f, Peak(mix));
        Assert.Equal(0, engine.GetChannelActivity()[15]);
    }

    [Fact]
    public void Rhythm_drums_sound_on_the_music_chip_unless_muted()
    {
        // Patch 0x10 keys the bass drum alone.
        byte[] song = Song([Pattern((0, Step((11, 1))))], [1], drumMode: true, drumSetup: [0x10]);
        using var engine = LoadEngine(song);
        Assert.True(TickPeak(Play(engine, 10).Chips[1], 5, 10) > 0.01f);

        using var muted = LoadEngine(song);
        muted.SetChannelMute(9, true);
        Assert.Equal(0f, Peak(Play(muted, 10).Chips[1]));
    }

    [Fact]
    public void A_kit_is_written_to_the_adpcm_ram_and_its_sample_plays_when_a_step_triggers_it()
    {
        // Sample 1 at frequency 30, volume 100, from the kit the header names, beside the song.
        byte[] song = Song([Pattern((0, Step((9, 30), (10, 100), (11, 0x10))))], [1], kit: "KIT");
        MBMEngine engine = null!;
        MBMDebug.Enabled = true;
        string log;
        try { log = CaptureConsole(() => engine = LoadEngine(song, ("KIT.MBK", Kit(64)))); }
        finally { MBMDebug.Enabled = false; }
        using var _ = engine;

        // The engine reads the RAM back after the upload and again after the reset of Rewind.
        Assert.Contains("[ADPCM] RAM verify (first 32 bytes): OK", log);
        Assert.Contains("[ADPCM] After Rewind verify: OK", log);
        Assert.True(engine.HasSamples);
        Assert.Equal("KIT", engine.SampleKitName);

        var (_, chips) = Play(engine, 10);

        Assert.Equal(0f, TickPeak(chips[0], 1, 4));
        Assert.True(TickPeak(chips[0], 5, 10) > 0.01f);
        Assert.Equal(4, engine.GetChannelActivity()[14]);

        using var muted = LoadEngine(song, ("KIT.MBK", Kit(64)));
        muted.SetChannelMute(14, true);
        Assert.Equal(0f, Peak(Play(muted, 10).Chips[0]));
    }

    [Fact]
    public void A_pattern_end_command_moves_to_the_next_position()
    {
        // Step 3 ends pattern 1: fetched on tick 16, played on tick 17, and tick 20 fetches position 1.
        byte[] song = Song([Pattern((3, Step((12, 0x18)))), Pattern()], [1, 2]);
        using var engine = LoadEngine(song);

        Play(engine, 16);
        Assert.Equal((0, 3), (engine.Position, engine.Step));
        Play(engine, 4);
        Assert.Equal((1, 0, 2), (engine.Position, engine.Step, engine.CurrentPattern));
    }

    [Fact]
    public void At_the_song_end_playback_goes_to_the_loop_position_or_stops()
    {
        byte[][][] patterns = [Pattern(), Pattern()];
        using var looping = LoadEngine(Song(patterns, [1, 2, 1], loop: 1, tempo: 2));
        using var ending = LoadEngine(Song(patterns, [1, 2, 1], tempo: 2));

        // At speed 2 a position lasts 32 ticks, so the third ends on tick 98.
        Play(looping, 120);
        Play(ending, 120);
        Assert.True(looping.HasFinished);
        Assert.True(looping.IsPlaying);
        Assert.Equal(1, looping.Position);
        Assert.True(ending.HasFinished);
        Assert.False(ending.IsPlaying);
        Assert.False(ending.Update());
    }

    [Fact]
    public void An_edit_mode_file_is_read_one_byte_on_by_both_parsers()
    {
        byte[] song = Song([Pattern((0, Step((0, 37))))], [1, 1], name: "EDIT SONG", editMode: true);
        using var engine = LoadEngine(song);
        var file = MBMFile.Load(WriteFile(TempDir(), "EDIT.MBM", song));

        Assert.Equal(("EDIT SONG", 1), (engine.TrackName, engine.SongLength));
        Assert.True(file.IsEditMode);
        Assert.Equal(("EDIT SONG", 1, 201), (file.Header.TrackName, (int)file.Header.SongLength, file.PositionTable.Length));
        Assert.True(TickPeak(Play(engine, 10).Mix, 5, 10) > 0.01f);

        // A pattern's bytes start with its first step: C-4, then a run of 12 empty slots.
        var regular = MBMFile.Load(WriteFile(TempDir(), "SONG.MBM", Song([Pattern((0, Step((0, 37))))], [1, 1])));
        Assert.Equal([37, 254], regular.GetPatternData(1)[..2]);
        Assert.Equal([37, 254], file.GetPatternData(1)[..2]);
    }

    [Fact]
    public void Dump_lists_the_header_and_patterns_and_the_debug_writer_logs_register_writes()
    {
        byte[] song = Song([Pattern((0, Step((0, 37), (12, 4))), (1, Step((1, 0x61))), (2, Step((12, 0x18))))], [1],
            name: "DUMP SONG");
        using var engine = LoadEngine(song);

        var dump = new StringWriter();
        engine.DumpPatternData(dump);
        string text = dump.ToString();
        Assert.Contains("Track:       DUMP SONG", text);
        Assert.Contains("Chip Mode:   STEREO (xchip=2)", text);
        Assert.Contains("│  0 │ C-4  │ ---- │", text);
        Assert.Contains("│  1 │ ---- │ OFF  │", text);
        Assert.Contains("T21│", text);
        Assert.Contains("END│", text);

        var log = new StringWriter();
        engine.SetDebugWriter(log);
        Play(engine, 6);
        Assert.Contains("Channel Settings:", log.ToString());
        Assert.Contains("--- Pos=0 Step=0", log.ToString());
        Assert.Contains("OPL write: reg=0xB0, val=0x2D", log.ToString());
        Assert.Contains("OPLL write: reg=0x20, val=0x16", log.ToString());
    }

    /// <summary>
    /// Channel 1 plays C-4 (about 131 Hz) at position 0 and C-5 (about 262 Hz) at position 1, and
    /// a bass drum at the last steps: each note holds its own pitch more strongly than the other
    /// or a low drone, and the drum brings the broad sound of noise.
    /// </summary>
    private static void AssertPlaysOctaveAndDrum(Action<string> load, Func<bool> update, Action<float[], int> generate, byte tempo,
        byte channelChips = 3)
    {
        var c5 = Pattern((0, Step((0, 49))), (14, Step((11, 1))));
        load(WriteFile(TempDir(), "OCTAVE.MBM", Song([Pattern((0, Step((0, 37)))), c5], [1, 2],
            channelChips: channelChips, tempo: tempo, drumMode: true, drumSetup: [0x10])));

        // At speed 2 a step is fetched every other tick from tick 1, and played on the next.
        float[] output = RenderTicks(update, generate, 70);
        int c4From = 10 * FramesPerTick, c4To = 30 * FramesPerTick, c5From = 40 * FramesPerTick, c5To = 60 * FramesPerTick;

        Assert.True(Strength(output, c4From, c4To, 131) > 0.01);
        Assert.True(Strength(output, c4From, c4To, 131) > 5 * Strength(output, c4From, c4To, 262));
        Assert.True(Strength(output, c4From, c4To, 131) > 5 * Strength(output, c4From, c4To, 24));
        Assert.True(Strength(output, c5From, c5To, 262) > 5 * Strength(output, c5From, c5To, 131));
        Assert.True(Strength(output, 62 * FramesPerTick, 70 * FramesPerTick, 5000) > 10 * Strength(output, c5From, c5To, 5000));
    }

    /// <summary>
    /// C-4 on the MSX-MUSIC chip alone, linked up by 7 semitones (code 196) at step 4: from then on
    /// G-4 (about 196 Hz) sounds, not C-4.
    /// </summary>
    private static void AssertLinksTheMusicNote(Action<string> load, Func<bool> update, Action<float[], int> generate, byte tempo)
    {
        load(WriteFile(TempDir(), "LINK.MBM", Song([Pattern((0, Step((0, 37))), (4, Step((0, 196))))], [1],
            channelChips: 2, tempo: tempo)));
        float[] output = RenderTicks(update, generate, 30);
        int from = 14 * FramesPerTick, to = 30 * FramesPerTick;
        Assert.True(Strength(output, from, to, 196) > 5 * Strength(output, from, to, 131));
    }

    /// <summary>At a speed of 1 every tick fetches a step, so 20 ticks reach step 3 of position 1.</summary>
    private static void AssertStepsEveryTick(Action<string> load, Func<bool> update, Func<(int, int)> positionAndStep, byte tempo)
    {
        load(WriteFile(TempDir(), "FAST.MBM", Song([Pattern(), Pattern()], [1, 2], tempo: tempo)));
        for (int t = 0; t < 20; t++) update();
        Assert.Equal((1, 3), positionAndStep());
    }

    [Fact]
    public void MBMPlayerEngine_plays_the_msx_music_notes_at_their_pitch_and_the_drums()
    {
        using var engine = new MBMPlayerEngine();
        AssertPlaysOctaveAndDrum(engine.Load, engine.Update, engine.GenerateSamples, tempo: 15, channelChips: 2);  // speed 17 - 15
        Assert.Equal("TEST SONG", engine.TrackName);
        AssertLinksTheMusicNote(engine.Load, engine.Update, engine.GenerateSamples, tempo: 15);
        AssertStepsEveryTick(engine.Load, engine.Update, () => (engine.Position, engine.Step), tempo: 16);
    }

    [Fact]
    public void MBMPlayerEngineNative_plays_the_notes_at_their_pitch_and_the_drums()
    {
        using var engine = new MBMPlayerEngineNative();
        AssertPlaysOctaveAndDrum(engine.Load, engine.Update, engine.GenerateSamples, tempo: 2);
        AssertLinksTheMusicNote(engine.Load, engine.Update, engine.GenerateSamples, tempo: 2);
        AssertStepsEveryTick(engine.Load, engine.Update, () => (engine.Position, engine.Step), tempo: 1);

        // A reverb of -3 (code 224) lowers the next C-4 on the MSX-AUDIO chip a little (to about
        // 129 Hz), borrowing from the high byte rather than jumping to about 323 Hz.
        engine.Load(WriteFile(TempDir(), "REVERB.MBM", Song([Pattern((0, Step((0, 224))), (1, Step((0, 37))))], [1],
            channelChips: 1, tempo: 2)));
        float[] output = RenderTicks(engine.Update, engine.GenerateSamples, 30);
        int from = 10 * FramesPerTick, to = 30 * FramesPerTick;
        Assert.True(Strength(output, from, to, 129) > 5 * Strength(output, from, to, 323));
    }
}
