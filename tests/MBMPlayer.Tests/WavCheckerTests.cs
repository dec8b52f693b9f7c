/*
 * Runs the separate WavChecker program in-process. The assembly is loaded by name, its non-public
 * static Main is found by reflection, and its console output is captured as a string. A WAV of
 * rendered song audio, a silent one and a missing path are each checked against that report.
 */
using System.Reflection;
using NAudio.Wave;
using static MBMPlayer.Tests.TestData;

namespace MBMPlayer.Tests;

/// <summary>
/// WavChecker, run through its own Main on float WAV files written by NAudio.
/// </summary>
[Collection("Console")]
public class WavCheckerTests
{
    private static string Check(string path)
    {
        var main = Assembly.Load("WavChecker").GetType("WavChecker")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Main's only parameter is a string array, so that array is wrapped as the single invoke
        // argument.
        return CaptureConsole(() => main.Invoke(null, [new[] { path }]));
    }

    private static string WriteWav(float[] samples)
    {
        string path = Path.Combine(TempDir(), "out.wav");
        // Float stereo at 44100 Hz matches Render's interleaved layout.
        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(44100, 2));
        writer.WriteSamples(samples, 0, samples.Length);
        return path;
    }

    [Fact]
    public void It_reports_a_wav_with_sound_a_silent_one_and_a_missing_file()
    {
        using var player = LoadPlayer(WriteFile(TempDir(), "SONG.MBM", NoteSong(37)));
        string sound = WriteWav(Render(ProviderOf(player), 0.5));
        // 20000 zero floats is 10000 silent stereo frames.
        string silent = WriteWav(new float[20000]);

        string report = Check(sound);
        Assert.Contains($"File size: {new FileInfo(sound).Length} bytes", report);
        Assert.Matches(@"Non-zero samples: \d{4,}", report);
        Assert.Contains("WAV contains audio data!", report);

        Assert.Contains("WAV appears to be silent/empty", Check(silent));
        // For a missing path the whole report is that one line.
        Assert.Equal("File not found: /no/such.wav", Check("/no/such.wav").Trim());
    }
}
