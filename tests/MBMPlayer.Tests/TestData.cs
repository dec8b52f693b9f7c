using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using MBMPlayer.Audio;

namespace MBMPlayer.Tests;

/// <summary>
/// Builds the songs, kits and disk images the tests play, and finds the repository's files.
/// </summary>
internal static class TestData
{
    public const int HeaderSize = 0x178;

    /// <summary>
    /// SongStorage writes under the local application data folder, which on this machine follows
    /// XDG_DATA_HOME: it is pointed at a temporary folder before any test runs.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("mbm-appdata").FullName);

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir!.FullName, "MBMPlayer.sln"))) dir = dir.Parent;
            return dir.FullName;
        }
    }

    /// <summary>What the action writes to the console. Tests that read the console share the "Console" collection.</summary>
    public static string CaptureConsole(Action action)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    public static string TempDir() => Directory.CreateTempSubdirectory("mbm-test").FullName;

    public static string WriteFile(string dir, string name, byte[] data)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>One step of a pattern: 13 slots (0-8 channels, 9 sample frequency, 10 sample volume, 11 sample/drum, 12 command).</summary>
    public static byte[] Step(params (int Slot, byte Value)[] events)
    {
        var step = new byte[13];
        foreach (var (slot, value) in events) step[slot] = value;
        return step;
    }

    /// <summary>A pattern of 16 steps, with the given steps at their indices and the rest empty.</summary>
    public static byte[][] Pattern(params (int Index, byte[] Step)[] steps)
    {
        var pattern = Enumerable.Range(0, 16).Select(_ => new byte[13]).ToArray();
        foreach (var (index, step) in steps) pattern[index] = step;
        return pattern;
    }

    /// <summary>
    /// A user-mode MBM file: every channel starts on audio voice 1 and music instrument 1 at full
    /// volume, and plays the positions (1-based pattern numbers) in order.
    /// </summary>
    public static byte[] Song(byte[][][] patterns, byte[] positions, string name = "TEST SONG", byte chipMode = 2,
        byte channelChips = 3, bool drumMode = false, byte tempo = 4, byte loop = 0xFF, string kit = "",
        byte[]? drumSetup = null, bool editMode = false)
    {
        var header = new byte[HeaderSize];
        header[0] = (byte)(positions.Length - 1);
        for (int i = 0; i < 16; i++) header[163 + i * 2] = 1;       // music instrument 1, volume 0
        Array.Fill(header, channelChips, 195, 10);
        header[205] = tempo;
        header[206] = (byte)(drumMode ? 0x20 : 0);
        Encoding.ASCII.GetBytes(name.PadRight(40)).CopyTo(header, 207);
        header[247] = chipMode;
        Array.Fill(header, (byte)1, 248, 18);                      // start instruments, audio and music
        Encoding.ASCII.GetBytes(kit.PadRight(8)).CopyTo(header, 320);
        drumSetup?.CopyTo(header, 328);
        header[375] = loop;

        var data = new List<byte>(editMode ? [0xFF] : []);
        data.AddRange(header);
        data.AddRange(positions);
        if (editMode) data.AddRange(new byte[201 - positions.Length]);
        int addressTable = data.Count;
        data.AddRange(new byte[patterns.Length * 2]);
        for (int p = 0; p < patterns.Length; p++)
        {
            // Pattern addresses are offsets into the whole file; an edit-mode pattern starts one byte later.
            int address = data.Count - (editMode ? 1 : 0);
            data[addressTable + p * 2] = (byte)address;
            data[addressTable + p * 2 + 1] = (byte)(address >> 8);
            foreach (var step in patterns[p]) data.AddRange(Crunch(step));
        }
        return data.ToArray();
    }

    /// <summary>Packs a step as the format does: a run of n empty slots is the byte 242 + n.</summary>
    private static IEnumerable<byte> Crunch(byte[] step)
    {
        for (int k = 0; k < step.Length;)
        {
            if (step[k] != 0) { yield return step[k++]; continue; }
            int run = 0;
            while (k < step.Length && step[k] == 0) { run++; k++; }
            yield return (byte)(242 + run);
        }
    }

    /// <summary>A song of one pattern that plays the note on every channel at step 0.</summary>
    public static byte[] NoteSong(byte note, byte channelChips = 3, byte chipMode = 2) =>
        Song([Pattern((0, Step(Enumerable.Range(0, 9).Select(ch => (ch, note)).ToArray())))], [1],
            chipMode: chipMode, channelChips: channelChips);

    /// <summary>
    /// An MBK kit whose sample 1 spans the given number of 8-byte units from address 0, filled
    /// with ADPCM nibbles that swing both ways.
    /// </summary>
    public static byte[] Kit(int units)
    {
        var kit = new byte[56 + units * 8];
        kit[2] = (byte)units;
        kit[3] = (byte)(units >> 8);
        for (int i = 56; i < kit.Length; i++) kit[i] = (byte)((i / 16 % 2 == 0) ? 0x43 : 0xC5);
        return kit;
    }

    /// <summary>A 720K MSX disk image (FAT12) holding the files in its root folder.</summary>
    public static byte[] Dsk(params (string Name, byte[] Data)[] files)
    {
        var d = new byte[737280];
        void U16(int at, int v) { d[at] = (byte)v; d[at + 1] = (byte)(v >> 8); }
        void Fat(int n, int v)
        {
            for (int copy = 0; copy < 2; copy++)
            {
                int o = 512 + copy * 3 * 512 + n * 3 / 2;
                if ((n & 1) == 0) { d[o] = (byte)v; d[o + 1] = (byte)((d[o + 1] & 0xF0) | (v >> 8)); }
                else { d[o] = (byte)((d[o] & 0x0F) | ((v & 0x0F) << 4)); d[o + 1] = (byte)(v >> 4); }
            }
        }
        U16(11, 512); d[13] = 2; U16(14, 1); d[16] = 2; U16(17, 112); U16(19, 1440); d[21] = 0xF9; U16(22, 3);
        Fat(0, 0xFF9); Fat(1, 0xFFF);

        int cluster = 2;
        for (int f = 0; f < files.Length; f++)
        {
            var (name, data) = files[f];
            int entry = 7 * 512 + f * 32;
            string[] parts = name.Split('.');
            Encoding.ASCII.GetBytes(parts[0].PadRight(8) + (parts.Length > 1 ? parts[1] : "").PadRight(3)).CopyTo(d, entry);
            d[entry + 11] = 0x20;
            U16(entry + 26, cluster);
            U16(entry + 28, data.Length);
            U16(entry + 30, data.Length >> 16);
            int clusters = Math.Max(1, (data.Length + 1023) / 1024);
            data.CopyTo(d, (14 + (cluster - 2) * 2) * 512);
            for (int c = 0; c < clusters; c++, cluster++) Fat(cluster, c == clusters - 1 ? 0xFFF : cluster + 1);
        }
        return d;
    }

    /// <summary>Loads the song into a new AudioPlayer with centred pans, as MainWindow.LoadFile passes them.</summary>
    public static AudioPlayer LoadPlayer(string path)
    {
        var player = new AudioPlayer();
        player.Load(path, false, false, null, false, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, false);
        return player;
    }

    /// <summary>The player's sample provider, which NAudio's playback thread would read.</summary>
    public static MBMSampleProvider ProviderOf(AudioPlayer player) =>
        (MBMSampleProvider)typeof(AudioPlayer).GetField("_provider", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(player)!;

    /// <summary>Renders about that long as NAudio's playback thread does, reading the provider in buffers of 2048 floats.</summary>
    public static float[] Render(MBMSampleProvider provider, double seconds)
    {
        var output = new float[(int)(seconds * 44100 / 1024) * 2048];
        for (int at = 0; at < output.Length; at += 2048)
            provider.Read(output, at, 2048);
        return output;
    }

    /// <summary>Renders an engine that is driven by Update once per tick at 60 Hz.</summary>
    public static float[] RenderTicks(Func<bool> update, Action<float[], int> generate, int ticks)
    {
        var output = new float[ticks * 735 * 2];
        var buffer = new float[735 * 2];
        for (int t = 0; t < ticks; t++)
        {
            update();
            generate(buffer, 735);
            buffer.CopyTo(output, t * buffer.Length);
        }
        return output;
    }

    /// <summary>The peak of one side (0 left, 1 right) of interleaved stereo.</summary>
    public static float Peak(float[] stereo, int side = 0, int from = 0, int to = -1)
    {
        float peak = 0;
        for (int i = from * 2 + side; i < (to < 0 ? stereo.Length : to * 2); i += 2) peak = Math.Max(peak, Math.Abs(stereo[i]));
        return peak;
    }

    /// <summary>How strongly the left side holds the frequency (Goertzel), relative to its length.</summary>
    public static double Strength(float[] stereo, int from, int to, double hz)
    {
        double coefficient = 2 * Math.Cos(2 * Math.PI * hz / 44100), previous = 0, beforePrevious = 0;
        for (int i = from; i < to; i++)
        {
            double current = stereo[i * 2] + coefficient * previous - beforePrevious;
            beforePrevious = previous;
            previous = current;
        }
        return Math.Sqrt(previous * previous + beforePrevious * beforePrevious - coefficient * previous * beforePrevious) / (to - from);
    }
}
