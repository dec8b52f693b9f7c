/*
 * Checks the readers behind file opening: the FAT12 disk reader, zip archives, the LHA reader and
 * the MBK kit loader. Songs, kits and disk images are built in memory by TestData. The .lzh
 * fixtures are read from a data folder next to the test assembly. The disk and archive tests then
 * compare extracted bytes against freshly built copies.
 */
using System.IO.Compression;
using MBMPlayer.MBM;
using static MBMPlayer.Tests.TestData;

namespace MBMPlayer.Tests;

/// <summary>
/// What the player opens: disk images (DskReader), archives (ZipFile, LhaReader) and MBK kits.
/// The .lzh files in data/ were packed by an LHA archiver from the songs and disks built here.
/// </summary>
public class ReaderTests
{
    private static byte[] Fixture(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", name));

    /// <summary>
    /// A 720K image holding two one-pattern songs that differ only in their note, so extracting the
    /// wrong file shows up.
    /// </summary>
    private static readonly byte[] DemoDisk = Dsk(("SONG1.MBM", NoteSong(37)), ("SONG2.MBM", NoteSong(49)));

    [Fact]
    public void A_disk_image_lists_its_songs_and_extracts_the_one_picked()
    {
        string path = WriteFile(TempDir(), "DEMO.dsk", DemoDisk);
        Assert.True(DskReader.IsDskFile(path));

        var dsk = new DskReader(File.ReadAllBytes(path));
        // Names come back upper case, in directory order, filtered by extension.
        Assert.Equal(["SONG1.MBM", "SONG2.MBM"], dsk.ListFiles(".mbm"));
        // A lower-case name still finds SONG2.MBM, so the lookup ignores case.
        Assert.Equal(NoteSong(49), dsk.ExtractFile("song2.mbm"));
    }

    [Fact]
    public void The_disk_reader_follows_cluster_chains_and_skips_deleted_files_and_labels()
    {
        // 56 + 500 * 8 = 4056 bytes; with 1024-byte clusters, (4056 + 1023) / 1024 = 4.
        byte[] kit = Kit(500);  // four clusters
        byte[] image = Dsk(("GONE.MBM", [1]), ("LABEL", []), ("KIT.MBK", kit), ("README", [2]));
        // Root directory entries start at sector 7, 32 bytes each. 0xE5 in the first name byte is
        // FAT's deleted mark, and 0x08 at offset 11 is the volume label attribute.
        image[7 * 512] = 0xE5;               // GONE.MBM deleted
        image[7 * 512 + 32 + 11] = 0x08;     // LABEL is the volume label

        var dsk = new DskReader(image);

        Assert.Equal(["KIT.MBK", "README"], dsk.ListFiles());
        // The kit sits in clusters 4 to 7, after one cluster each for GONE.MBM and LABEL.
        // Extraction has to walk that FAT chain and cut the result to the 4056-byte size.
        Assert.Equal(kit, dsk.ExtractFile("KIT.MBK"));
        Assert.Throws<FileNotFoundException>(() => dsk.ExtractFile("GONE.MBM"));
    }

    [Fact]
    public void Only_a_dsk_file_of_360K_or_720K_is_a_disk_image()
    {
        string dir = TempDir();
        // 368640 bytes is 360K. One byte more fails, the right size under a .IMG name fails, and a
        // missing path returns false instead of throwing.
        Assert.True(DskReader.IsDskFile(WriteFile(dir, "HALF.DSK", new byte[368640])));
        Assert.False(DskReader.IsDskFile(WriteFile(dir, "ODD.DSK", new byte[368641])));
        Assert.False(DskReader.IsDskFile(WriteFile(dir, "DEMO.IMG", DemoDisk)));
        Assert.False(DskReader.IsDskFile(Path.Combine(dir, "MISSING.DSK")));
    }

    [Fact]
    public void A_zip_archive_gives_up_its_disk_image()
    {
        string zipPath = Path.Combine(TempDir(), "demo.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        using (var entry = zip.CreateEntry("disks/DEMO.DSK").Open())
            entry.Write(DemoDisk);

        using var archive = ZipFile.OpenRead(zipPath);
        // Name drops the folder, so the .dsk entry is found anywhere in the archive; FullName
        // keeps the folder.
        var dsk = archive.Entries.Single(e => e.Name.EndsWith(".dsk", StringComparison.OrdinalIgnoreCase));
        using var data = new MemoryStream();
        // DskReader takes a byte array, so the entry stream is copied into memory first.
        dsk.Open().CopyTo(data);

        Assert.Equal("disks/DEMO.DSK", dsk.FullName);
        Assert.Equal(["SONG1.MBM", "SONG2.MBM"], new DskReader(data.ToArray()).ListFiles(".mbm"));
    }

    [Fact]
    public void An_lzh_archive_gives_up_its_lh5_packed_disk_image()
    {
        var entry = Assert.Single(LhaReader.Read(Fixture("disk.lzh")));

        // Length is the unpacked size, 737280 for a 720K image.
        Assert.Equal(("-lh5-", "DEMO.DSK", 737280), (entry.PackMethod, entry.Name, entry.Length));
        Assert.Equal(DemoDisk, LhaReader.Unpack(entry));
    }

    [Fact]
    public void Lzh_level_0_stored_and_level_1_packed_entries_unpack()
    {
        var stored = Assert.Single(LhaReader.Read(Fixture("stored.lzh")));
        var level1 = Assert.Single(LhaReader.Read(Fixture("level1.lzh")));

        Assert.Equal(("-lh0-", "SONG.MBM"), (stored.PackMethod, stored.Name));
        Assert.Equal(("-lh5-", "SONG.MBM"), (level1.PackMethod, level1.Name));
        Assert.Equal(NoteSong(37), LhaReader.Unpack(stored));
        Assert.Equal(NoteSong(37), LhaReader.Unpack(level1));
    }

    [Fact]
    public async Task A_broken_lzh_archive_or_an_unknown_method_is_refused()
    {
        byte[] archive = Fixture("stored.lzh");
        // An archive cut to its first 100 bytes fails in Read, before any entry is returned.
        Assert.Throws<InvalidDataException>(() => LhaReader.Read(archive[..100]));

        var entry = LhaReader.Read(archive)[0];
        // The entry reads fine; only Unpack looks at the pack method.
        entry.PackMethod = "-lzs-";
        var error = Assert.Throws<InvalidDataException>(() => LhaReader.Unpack(entry));
        Assert.Contains("unsupported pack method", error.Message);

        // Packed data cut short reads on as zero bits: it is refused rather than decoded forever.
        var truncated = LhaReader.Read(Fixture("level1.lzh"))[0];
        truncated.Data = truncated.Data[..27];
        // The 10-second WaitAsync turns a decoder that never ends into a TimeoutException. That is
        // not the exact exception type asked for, so a hang fails the test instead of blocking the
        // run.
        await Assert.ThrowsAsync<InvalidDataException>(() => Task.Run(() => LhaReader.Unpack(truncated)).WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void A_kit_reads_its_sample_blocks_from_8_byte_addresses()
    {
        // The 56-byte header is followed by 100 data bytes whose values equal their index, so
        // returned bytes show exactly where a sample was cut from.
        var kit = new byte[56 + 100];
        kit[0] = 0; kit[2] = 3;      // sample 1: 0..3, an odd end: bytes 0..31
        kit[4] = 4; kit[6] = 6;      // sample 2: 4..6, bytes 32..48
        for (int i = 0; i < 100; i++) kit[56 + i] = (byte)i;
        var loader = new MBKLoader();

        Assert.True(loader.Load(WriteFile(TempDir(), "DRUMS.MBK", kit)));

        Assert.Equal("DRUMS", loader.KitName);
        Assert.Equal((0, 31), (loader.Samples[0].DataOffset, loader.Samples[0].DataLength));
        Assert.Equal((31, 16), (loader.Samples[1].DataOffset, loader.Samples[1].DataLength));
        // GetSampleData is 1-based: sample 2 returns Samples[1]'s 16 bytes starting at data offset
        // 31.
        Assert.Equal(Enumerable.Range(31, 16).Select(i => (byte)i), loader.GetSampleData(2)!);
        Assert.Null(loader.GetSampleData(3));   // empty
        Assert.Null(loader.GetSampleData(15));  // no such sample
    }

    [Fact]
    public void A_kit_is_found_by_the_songs_kit_name_then_by_the_songs_own_name()
    {
        string dir = TempDir();
        string song = Path.Combine(dir, "TUNE.MBM");
        var loader = new MBKLoader();

        // The song file itself is never opened. Only its folder and name are used to look for a
        // kit.
        Assert.False(loader.LoadFromMbmContext(song, "DRUMS"));
        WriteFile(dir, "TUNE.MBK", Kit(1));
        Assert.True(loader.LoadFromMbmContext(song, "DRUMS"));
        Assert.Equal("TUNE", loader.KitName);
        WriteFile(dir, "DRUMS.MBK", Kit(1));
        // Once DRUMS.MBK exists, the kit name wins over the song's own name.
        Assert.True(loader.LoadFromMbmContext(song, "DRUMS"));
        Assert.Equal("DRUMS", loader.KitName);

        // 55 bytes is one short of the 56-byte header, so Load returns false.
        Assert.False(loader.Load(WriteFile(dir, "SHORT.MBK", new byte[55])));
    }
}
