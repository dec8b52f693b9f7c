/*
 * Stores favorite and recently played songs as JSON lists in a folder under the user's local
 * application data, plus the last selected library tab in a separate settings file. Songs are
 * matched by a key built from archive URL, disk name and file name, not by display name or object
 * identity. Each public list call reloads its file, changes the list and writes the whole list
 * back, so nothing is cached between calls. Read failures on a list file block writing to it,
 * while settings errors and save errors are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MBMPlayer;

public class SongEntry
{
    public string Name { get; set; } = "";
    public string FileName { get; set; } = "";
    public string DskName { get; set; } = "";
    public string ArchiveName { get; set; } = "";
    public string ArchiveUrl { get; set; } = "";
    public int Hertz { get; set; } = 60;
    public string MbkFile { get; set; } = "";
    public string DiskTitle { get; set; } = "";
    public string Publisher { get; set; } = "";

    /// <summary>.DSK suffix stripped for display; falls back to the archive name.</summary>
    public string DskDisplayName
    {
        get
        {
            if (string.IsNullOrEmpty(DskName))
                return ArchiveName;
            // Drops the last four characters only for a ".dsk" suffix in any case, so "GAME.DSK"
            // shows as "GAME" and "GAME.IMG" stays as is.
            return DskName.EndsWith(".dsk", StringComparison.OrdinalIgnoreCase)
                ? DskName[..^4]
                : DskName;
        }
    }

    /// <summary>Disk title if set, else the archive name.</summary>
    public string DiskTitleDisplay => !string.IsNullOrEmpty(DiskTitle) ? DiskTitle : ArchiveName;
}

public static class SongStorage
{
    private static readonly string StorageDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MBMPlayer");

    private static readonly string FavoritesPath = Path.Combine(StorageDir, "favorites.json");
    private static readonly string RecentPath = Path.Combine(StorageDir, "recent.json");
    private static readonly string SettingsPath = Path.Combine(StorageDir, "settings.json");
    private const int MaxRecent = 20;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Two entries that differ only in Name, Hertz or titles produce the same key and count as one
    /// song, for example "url|GAME.DSK|SONG.MBM".
    /// </summary>
    public static string GetSongKey(SongEntry song) =>
        $"{song.ArchiveUrl}|{song.DskName}|{song.FileName}";

    public static List<SongEntry> GetFavorites() => LoadList(FavoritesPath) ?? new List<SongEntry>();

    public static void AddFavorite(SongEntry song)
    {
        var list = LoadList(FavoritesPath);
        // A null list means the file exists but failed to load, so the call returns without
        // saving.
        if (list == null) return;
        var key = GetSongKey(song);
        // An existing entry with the same key keeps its stored fields; the new entry's metadata is
        // discarded.
        if (list.Any(s => GetSongKey(s) == key)) return;
        list.Add(song);
        SaveList(FavoritesPath, list);
    }

    public static void RemoveFavorite(SongEntry song)
    {
        var list = LoadList(FavoritesPath);
        if (list == null) return;
        var key = GetSongKey(song);
        list.RemoveAll(s => GetSongKey(s) == key);
        SaveList(FavoritesPath, list);
    }

    public static bool IsFavorite(SongEntry song)
    {
        var list = LoadList(FavoritesPath);
        var key = GetSongKey(song);
        // An unreadable favorites file reads as "not a favorite".
        return list?.Any(s => GetSongKey(s) == key) == true;
    }

    public static List<SongEntry> GetRecent() => LoadList(RecentPath) ?? new List<SongEntry>();

    public static void AddRecent(SongEntry song)
    {
        var list = LoadList(RecentPath);
        if (list == null) return;
        var key = GetSongKey(song);
        // Removing any earlier copy before inserting at index 0 moves a replayed song to the front
        // and keeps it listed once.
        list.RemoveAll(s => GetSongKey(s) == key);
        list.Insert(0, song);
        // With 20 stored entries a new song makes 21, and RemoveRange(20, 1) drops the oldest,
        // which sits at the end.
        if (list.Count > MaxRecent)
            list.RemoveRange(MaxRecent, list.Count - MaxRecent);
        SaveList(RecentPath, list);
    }

    public static string GetLastTab()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsPath));
                if (dict != null && dict.TryGetValue("lastLibraryTab", out var tab))
                    return tab;
            }
        }
        catch { }
        // Returned when the settings file is missing, unparsable or lacks the key.
        return "all";
    }

    public static void SetLastTab(string tab)
    {
        try
        {
            Directory.CreateDirectory(StorageDir);
            // The file is rewritten with only this key, so any other keys stored in it are lost.
            var dict = new Dictionary<string, string> { ["lastLibraryTab"] = tab };
            var json = JsonSerializer.Serialize(dict, JsonOptions);
            File.WriteAllText(SettingsPath, json);
        }
        catch { }
    }

    /// <summary>
    /// A missing file and a JSON null yield an empty list. A file that can't be read or parsed
    /// yields null, so that no change is saved over the entries it holds.
    /// </summary>
    private static List<SongEntry>? LoadList(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                return JsonSerializer.Deserialize<List<SongEntry>>(json) ?? new List<SongEntry>();
            }
        }
        catch { return null; }
        return new List<SongEntry>();
    }

    /// <summary>
    /// Replaces the whole file; any failure is ignored and the caller gets no signal.
    /// </summary>
    private static void SaveList(string path, List<SongEntry> list)
    {
        try
        {
            Directory.CreateDirectory(StorageDir);
            var json = JsonSerializer.Serialize(list, JsonOptions);
            File.WriteAllText(path, json);
        }
        catch { }
    }
}
