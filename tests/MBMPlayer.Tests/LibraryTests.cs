/*
 * Tests the online song library end to end, and SongStorage's saved favourites, recent songs and
 * last tab. The first test loads the song list from the built program's embedded XML and serves
 * stubs/library over an HttpListener on localhost:8421. It then downloads each archive with
 * HttpClient and unpacks it into a temp folder with Extract: zip or LHA first, then the DSK image
 * inside when one is named. Each song is played through an AudioPlayer the way the window does it.
 * The other tests call SongStorage directly and check its lists and settings file.
 */
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Xml.Linq;
using MBMPlayer.MBM;
using static MBMPlayer.Tests.TestData;

namespace MBMPlayer.Tests;

/// <summary>
/// The online library (the song list the program carries, the archives of stubs/library served
/// on this machine) and SongStorage's favourites, recent songs and last tab. SongStorage keeps
/// one set of files, so its tests share this class and run one at a time.
/// </summary>
public class LibraryTests
{
    /// <summary>The entries as MainWindow.LoadMusicLibrary reads them from the program's resource.</summary>
    private static List<SongEntry> LoadMusicLibrary()
    {
        // The parent of the test output folder is taken as the build configuration, so the
        // MBMPlayer.dll of the same build is loaded from src/bin.
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var program = Assembly.LoadFile(Path.Combine(RepoRoot, "src", "bin", configuration, "net10.0-windows", "MBMPlayer.dll"));
        using var stream = program.GetManifestResourceStream("MBMPlayer.music_library.xml");
        Assert.NotNull(stream);
        // Only "MoonBlaster 1.4" entries are kept. A missing attribute becomes an empty string,
        // and a missing or non-numeric hertz becomes 60.
        return XDocument.Load(stream).Descendants("Song")
            .Where(song => song.Attribute("format")?.Value == "MoonBlaster 1.4")
            .Select(song => new SongEntry
            {
                Name = song.Attribute("name")?.Value ?? "",
                FileName = song.Attribute("fileName")?.Value ?? "",
                DskName = song.Attribute("dskName")?.Value ?? "",
                ArchiveName = song.Attribute("archiveName")?.Value ?? "",
                ArchiveUrl = song.Attribute("archiveUrl")?.Value ?? "",
                Hertz = int.TryParse(song.Attribute("hertz")?.Value, out var hz) ? hz : 60,
                MbkFile = song.Attribute("mbkfile")?.Value ?? "",
            }).ToList();
    }

    /// <summary>
    /// The steps of MainWindow.HandleArchiveFileForSong and HandleDskFileForSong: the song and
    /// every kit, from the archive or from the disk image in it, into one folder.
    /// </summary>
    private static string Extract(byte[] archive, SongEntry song, string dir)
    {
        Dictionary<string, byte[]> files;
        // The archive type is chosen by ArchiveName alone. Anything not ending in ".zip" (a
        // case-sensitive test) is read as LHA.
        if (song.ArchiveName.EndsWith(".zip"))
        {
            using var zip = new ZipArchive(new MemoryStream(archive));
            // Keys are bare entry names compared without case, so lookups by FileName or DskName
            // match whatever case the archive uses. Two entries with one name would make
            // ToDictionary throw.
            files = zip.Entries.ToDictionary(e => e.Name, e =>
            {
                using var data = new MemoryStream();
                e.Open().CopyTo(data);
                return data.ToArray();
            }, StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            files = LhaReader.Read(archive).ToDictionary(e => Path.GetFileName(e.Name), LhaReader.Unpack, StringComparer.OrdinalIgnoreCase);
        }

        // When a disk image is named, its file list replaces the archive's, so the song and its
        // kits are then looked up inside the image.
        if (song.DskName != "")
        {
            string dskPath = WriteFile(dir, song.DskName, files[song.DskName]);
            Assert.True(DskReader.IsDskFile(dskPath));
            var dsk = new DskReader(files[song.DskName]);
            files = dsk.ListFiles().ToDictionary(name => name, dsk.ExtractFile, StringComparer.OrdinalIgnoreCase);
        }
        // Every .mbk kit is written beside the song, in the folder the song is loaded from.
        foreach (var kit in files.Keys.Where(name => name.EndsWith(".mbk", StringComparison.OrdinalIgnoreCase)))
            WriteFile(dir, kit, files[kit]);
        return WriteFile(dir, song.FileName, files[song.FileName]);
    }

    [Fact]
    public async Task The_program_carries_the_song_list_and_every_entry_downloads_extracts_and_plays_from_the_local_server()
    {
        var songs = LoadMusicLibrary();
        Assert.Equal(["Demo One", "Demo Two", "Demo Three", "Demo Four", "Demo Five"], songs.Select(s => s.Name));
        Assert.All(songs, s => Assert.StartsWith("http://localhost:8421/", s.ArchiveUrl));

        // The stand-in server: the files of stubs/library over HTTP on this machine.
        using var server = new HttpListener();
        server.Prefixes.Add("http://localhost:8421/");
        server.Start();
        // Requests are served from stubs/library by the last segment of the URL path only, with
        // 404 for a missing file. The loop's task is never awaited.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                string file = Path.Combine(RepoRoot, "stubs", "library", Path.GetFileName(context.Request.Url!.LocalPath));
                context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                if (File.Exists(file)) context.Response.OutputStream.Write(File.ReadAllBytes(file));
                context.Response.Close();
            }
        });
        using var http = new HttpClient();

        foreach (var song in songs)
        {
            string dir = TempDir();
            string path = Extract(await http.GetByteArrayAsync(song.ArchiveUrl), song, dir);

            // As MainWindow.LoadFile plays a library entry: its rate, its kit, the recent list.
            using var player = LoadPlayer(path);
            // The refresh rate is set before the kit loads, and the kit file is MbkFile with
            // ".MBK" appended.
            player.SetRefreshRate(song.Hertz);
            if (song.MbkFile != "")
                Assert.True(player.LoadSampleKit(Path.Combine(dir, song.MbkFile + ".MBK")));
            SongStorage.AddRecent(song);

            float[] output = Render(ProviderOf(player), 1.0);
            Assert.True(Peak(output) > 0.05f, song.Name);
            // Samples from a kit sound at the level of the other voices: the mix is not clipped.
            Assert.True(output.Count(v => Math.Abs(v) >= 1f) < output.Length / 100, song.Name);
            // Each listed name, upper-cased, must equal the track name stored in the song file.
            Assert.Equal(song.Name.ToUpperInvariant(), player.TrackName);
            // The newest recent entry is matched by key, not by reference.
            Assert.Equal(SongStorage.GetSongKey(song), SongStorage.GetSongKey(SongStorage.GetRecent()[0]));
        }
        Assert.Equal(404, (int)(await http.GetAsync("http://localhost:8421/none.zip")).StatusCode);
    }

    /// <summary>
    /// Entries differ only in file name and display name; disk and archive URL are the same for
    /// all.
    /// </summary>
    private static SongEntry Entry(string file) =>
        new() { Name = file, FileName = file, DskName = "D.DSK", ArchiveUrl = "http://localhost:8421/d.zip" };

    [Fact]
    public void A_favourite_is_kept_once_by_its_archive_disk_and_file_and_can_be_removed()
    {
        var song = Entry("FAV.MBM");
        SongStorage.AddFavorite(song);
        // This second add differs from the first only in Name. It must not create a second
        // favourite, so Name is not part of the key.
        SongStorage.AddFavorite(new SongEntry { Name = "Other name", FileName = "FAV.MBM", DskName = "D.DSK", ArchiveUrl = song.ArchiveUrl });

        Assert.True(SongStorage.IsFavorite(song));
        Assert.Single(SongStorage.GetFavorites(), s => s.FileName == "FAV.MBM");
        Assert.False(SongStorage.IsFavorite(Entry("OTHER.MBM")));

        SongStorage.RemoveFavorite(song);
        Assert.False(SongStorage.IsFavorite(song));
    }

    [Fact]
    public void The_recent_list_keeps_the_twenty_latest_newest_first_without_repeats()
    {
        // Adding R0 to R21 pushes R0 and R1 out past twenty. Adding R5 again moves it to the
        // front: R5, R21, R20, and so on, still twenty entries.
        for (int i = 0; i < 22; i++) SongStorage.AddRecent(Entry($"R{i}.MBM"));
        SongStorage.AddRecent(Entry("R5.MBM"));

        var recent = SongStorage.GetRecent().Select(s => s.FileName).ToList();
        Assert.Equal(20, recent.Count);
        Assert.Equal(["R5.MBM", "R21.MBM", "R20.MBM"], recent.Take(3));
        Assert.Single(recent, "R5.MBM");
        Assert.DoesNotContain("R1.MBM", recent);
    }

    [Fact]
    public void The_last_library_tab_is_remembered_and_a_broken_settings_file_falls_back_to_all()
    {
        SongStorage.SetLastTab("recent");
        Assert.Equal("recent", SongStorage.GetLastTab());

        string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MBMPlayer", "settings.json");
        // The settings file is overwritten with text that is not JSON. GetLastTab must then return
        // "all" rather than throw.
        File.WriteAllText(settings, "{ not json");
        Assert.Equal("all", SongStorage.GetLastTab());
    }
}
