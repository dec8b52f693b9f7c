/*
 * Drives AudioPlayer the way the window does, with no sound card. Each test builds a song in
 * memory, writes it to a fresh temporary folder, loads it, then pulls audio from the player's
 * sample provider in 2048-float buffers. After each render it checks what the player reports:
 * position, pattern, step, tempo, meters, scopes and chip modes. Rendering is what moves playback
 * forward, so each assertion depends on how much audio was rendered before it.
 */
using MBMPlayer.Audio;
using static MBMPlayer.Tests.TestData;

namespace MBMPlayer.Tests;

/// <summary>
/// The player as MainWindow drives it: AudioPlayer, with its MBMSampleProvider read as NAudio's
/// playback thread reads it (the sound card itself exists only on Windows).
/// </summary>
public class PlayerTests
{
    private static AudioPlayer Load(byte[] song) => LoadPlayer(WriteFile(TempDir(), "SONG.MBM", song));

    [Fact]
    public void Load_reports_the_songs_details()
    {
        // SongLength is the header's last position index, not the count of positions: four
        // positions give 4 - 1 = 3.
        using var player = Load(Song([Pattern()], [1, 1, 1, 1], name: "PLAYER TEST", chipMode: 1, drumMode: true));

        Assert.True(player.IsLoaded);
        Assert.Equal("PLAYER TEST", player.TrackName);
        Assert.Equal(3, player.SongLength);
        Assert.True(player.IsDrumMode);
        Assert.Equal(1, player.GlobalChipMode);
    }

    [Fact]
    public void Playback_shows_position_pattern_step_and_tempo_then_finishes_and_stop_unloads()
    {
        var second = Pattern((0, Step((12, 0x17))));  // tempo command: speed 2
        using var player = Load(Song([Pattern(), second], [1, 2], tempo: 4));
        var provider = ProviderOf(player);

        // 0.5 s renders (int)(0.5 * 44100 / 1024) = 21 buffers, about 0.49 s. CurrentPattern is
        // the 1-based pattern number taken from the position list. The step is given as a range
        // because tick timing is checked elsewhere.
        Render(provider, 0.5);
        Assert.Equal((0, 1, 21), (player.Position, player.CurrentPattern, player.Tempo));
        Assert.InRange(player.Step, 5, 9);

        // Another 30 buffers, about 1.18 s in all, reach position 1. There the step-0 command of
        // pattern 2 has already changed the reported tempo.
        Render(provider, 0.7);
        Assert.Equal((1, 2, 23), (player.Position, player.CurrentPattern, player.Tempo));
        Assert.False(player.HasFinished);

        // 25 more buffers, about 1.76 s in all, run past the last position.
        Render(provider, 0.6);
        Assert.True(player.HasFinished);

        player.Stop();
        Assert.False(player.IsLoaded);
    }

    [Fact]
    public void Seek_lands_on_the_position()
    {
        // Position i plays pattern i + 1, so seeking to position 3 shows pattern 4.
        var patterns = Enumerable.Range(0, 6).Select(_ => Pattern()).ToArray();
        using var player = Load(Song(patterns, [1, 2, 3, 4, 5, 6]));

        player.Seek(3);

        Assert.Equal(3, player.Position);
        Assert.Equal(4, player.CurrentPattern);
    }

    [Fact]
    public void Mixer_pans_and_sets_the_volume_of_a_chip()
    {
        using var player = Load(NoteSong(37, channelChips: 2));
        player.MusicLeftMix = 0f;
        player.MusicRightMix = 1f;

        // Right mix 1 and left mix 0: the left side must be exactly silent, not merely quiet.
        float[] panned = Render(ProviderOf(player), 0.3);
        Assert.Equal(0f, Peak(panned, 0));
        Assert.True(Peak(panned, 1) > 0.1f);

        player.MusicVolume = 0f;
        // The volume change takes effect on the very next render, which carries on from where the
        // previous one stopped.
        Assert.Equal(0f, Peak(Render(ProviderOf(player), 0.1), 1));
    }

    [Fact]
    public void Meters_show_a_playing_channel_and_a_click_mutes_it()
    {
        // Only channel 0 has notes, so all of the output comes from that one channel.
        var song = Song([Pattern((0, Step((0, 37))), (8, Step((0, 49))))], [1]);
        using var player = Load(song);
        var provider = ProviderOf(player);

        Render(provider, 0.1);
        int[] activity = player.GetChannelActivity();
        // Sixteen meters are returned, although a step holds only nine note channels.
        Assert.Equal(16, activity.Length);
        Assert.True(activity[0] > 0);
        Assert.Equal(0, activity[1]);

        player.SetChannelMute(0, true);
        // Muting the only sounding channel has to make the whole mix exactly zero.
        Assert.Equal(0f, Peak(Render(provider, 0.4)));

        player.SetChannelMute(0, false);
        Assert.True(Peak(Render(provider, 0.1)) > 0.1f);
    }

    [Fact]
    public void Fifty_hertz_advances_the_song_more_slowly_than_sixty()
    {
        // A fresh player for each rate, so both runs start from the top. Position * 16 + Step
        // counts steps, since every pattern has 16.
        int StepsAfterOneSecond(int hz)
        {
            using var player = Load(Song([Pattern(), Pattern()], [1, 2], tempo: 2));
            player.SetRefreshRate(hz);
            Render(ProviderOf(player), 1.0);
            return player.Position * 16 + player.Step;
        }

        // About 60 and 50 ticks: a step every two ticks, after the first two ticks.
        Assert.Equal(28, StepsAfterOneSecond(60));
        Assert.Equal(23, StepsAfterOneSecond(50));
    }

    [Fact]
    public void Chip_badge_override_changes_the_chip_of_each_channel_and_minus_one_restores_the_file()
    {
        var song = Song([Pattern((0, Step((0, 37))), (8, Step((0, 49))))], [1], chipMode: 2, channelChips: 3);
        using var player = Load(song);
        var provider = ProviderOf(player);

        // SetChipMode numbers differ from the reported ones: 1 reports global 1 with channel chips
        // 2, 2 reports 0 with 1, and 0 brings back the file's 2 and 3. With every channel on chip
        // 2, the sound shows up in scope 1 only.
        player.SetChipMode(1);  // MSX-Music
        Assert.Equal(1, player.GlobalChipMode);
        Assert.All(player.GetChannelChipModes(), mode => Assert.Equal(2, mode));
        Render(provider, 0.5);
        Assert.Equal(0f, Peak(player.GetChannelScopeData(0, 512)));
        Assert.True(Peak(player.GetChannelScopeData(1, 512)) > 0.1f);

        player.SetChipMode(2);  // MSX-Audio
        Assert.Equal(0, player.GlobalChipMode);
        Assert.All(player.GetChannelChipModes(), mode => Assert.Equal(1, mode));

        player.SetChipMode(0);  // Stereo: the file's own channel chips
        Assert.Equal(2, player.GlobalChipMode);
        Assert.All(player.GetChannelChipModes(), mode => Assert.Equal(3, mode));

        player.SetChipMode(1);
        // -1 drops an override that is still in force and brings back the file's header values.
        player.SetChipMode(-1);
        Assert.Equal(2, player.GlobalChipMode);
        Assert.All(player.GetChannelChipModes(), mode => Assert.Equal(3, mode));
    }

    [Fact]
    public void Scopes_show_the_latest_output_and_each_chip_apart()
    {
        using var player = Load(Song([Pattern((0, Step((0, 37))))], [1], channelChips: 1));
        float[] output = Render(ProviderOf(player), 0.25);

        // Asking for 512 frames returns 1024 interleaved floats, equal to the last 1024 floats
        // that Read wrote.
        float[] scope = player.GetScopeData(512);
        Assert.Equal(output[^1024..], scope);

        float[] audio = player.GetChannelScopeData(0, 512);
        Assert.Equal(1024, audio.Length);
        Assert.True(Peak(audio) > 0.1f);
        // With channel chip byte 1, only scope 0 carries sound.
        Assert.Equal(0f, Peak(player.GetChannelScopeData(1, 512)));
        Assert.Equal(0f, Peak(player.GetChannelScopeData(2, 512)));
    }

    [Fact]
    public void Before_a_load_the_player_gives_empty_values_of_the_sizes_the_window_draws()
    {
        // The player is never loaded. Every getter still returns an array of the size the window
        // draws (twice the frames asked for, 10 chip modes, 16 meters). The setters do not throw,
        // and the chip mode stays at 2.
        using var player = new AudioPlayer();

        Assert.False(player.IsLoaded);
        Assert.Equal(200, player.GetScopeData(100).Length);
        Assert.Equal(200, player.GetChannelScopeData(2, 100).Length);
        Assert.Equal(10, player.GetChannelChipModes().Length);
        Assert.Equal(16, player.GetChannelActivity().Length);
        player.SetChipMode(1);
        player.Seek(2);
        player.SetChannelMute(3, true);
        Assert.Equal(2, player.GlobalChipMode);
    }
}
