using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MBMPlayer.MBM;

/// <summary>
/// Reads files from an MSX 3.5" DSK image (FAT12, 720K or 360K).
/// </summary>
public class DskReader
{
    private readonly byte[] _data;
    private readonly int _sectorSize;
    private readonly int _sectorsPerCluster;
    private readonly int _reservedSectors;
    private readonly int _fatCopies;
    private readonly int _fatSectors;
    private readonly int _rootEntries;
    private readonly int _rootSectors;
    private readonly int _dataStartSector;

    /// <summary>
    /// Checks by extension and file size whether the path refers to an MSX 3.5" DSK image.
    /// </summary>
    public static bool IsDskFile(string path)
    {
        if (!path.EndsWith(".dsk", StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            var fi = new FileInfo(path);
            long len = fi.Length;
            // 368640 and 737280 bytes are 720 and 1440 sectors of 512 bytes, the 360K and 720K
            // layouts.
            return len == 368640 || len == 737280;
        }
        catch { return false; }
    }

    /// <summary>
    /// Opens a DSK image from in-memory data.
    /// </summary>
    public DskReader(byte[] data)
    {
        _data = data;
        _sectorSize = ReadUInt16(11);
        _sectorsPerCluster = data[13];
        _reservedSectors = ReadUInt16(14);
        _fatCopies = data[16];
        _rootEntries = ReadUInt16(17);
        _fatSectors = ReadUInt16(22);

        // Apply defaults if not set in BPB
        if (_sectorSize == 0) _sectorSize = 512;
        if (_sectorsPerCluster == 0) _sectorsPerCluster = 2;
        if (_reservedSectors == 0) _reservedSectors = 1;
        if (_fatCopies == 0) _fatCopies = 2;
        if (_rootEntries == 0) _rootEntries = 112;
        if (_fatSectors == 0) _fatSectors = 3;

        // Root entries are 32 bytes each, rounded up to whole sectors: 112 entries at 512 bytes
        // give 7 sectors.
        _rootSectors = (_rootEntries * 32 + _sectorSize - 1) / _sectorSize;
        // With the defaults this is 1 + 2*3 + 7 = 14, the first sector of cluster 2.
        _dataStartSector = _reservedSectors + (_fatCopies * _fatSectors) + _rootSectors;
    }

    /// <summary>
    /// Lists all files in the root directory, optionally filtered by extension.
    /// </summary>
    public List<string> ListFiles(string? extension = null)
    {
        var result = new List<string>();
        int rootSectorStart = _reservedSectors + (_fatCopies * _fatSectors);
        int rootOffset = rootSectorStart * _sectorSize;

        for (int i = 0; i < _rootEntries; i++)
        {
            int entryOffset = rootOffset + i * 32;
            // Stops quietly on a truncated image rather than reading past the end of the array.
            if (entryOffset + 32 > _data.Length) break;
            byte first = _data[entryOffset];
            // A zero first byte marks the end of the used directory; no later entry is examined.
            if (first == 0) break;
            // 0xE5 marks a deleted entry, which is skipped but does not end the scan.
            if (first == 0xE5) continue;
            byte attr = _data[entryOffset + 11];
            // Bit 0x08 is the volume label and 0x10 a subdirectory; only plain files in the root
            // are listed.
            if ((attr & 0x18) != 0) continue; // Skip volume labels and subdirectories

            string namePart = Encoding.Latin1.GetString(_data, entryOffset, 8).TrimEnd();
            string extPart = Encoding.Latin1.GetString(_data, entryOffset + 8, 3).TrimEnd();
            if (string.IsNullOrEmpty(namePart)) continue;
            string fullName = string.IsNullOrEmpty(extPart) ? namePart : namePart + "." + extPart;
            if (extension != null && !fullName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                continue;
            result.Add(fullName);
        }
        return result;
    }

    /// <summary>
    /// Extracts a single file by its FAT12 8.3 name from the root directory.
    /// Throws <see cref="FileNotFoundException"/> if not found.
    /// </summary>
    public byte[] ExtractFile(string filename)
    {
        int rootSectorStart = _reservedSectors + (_fatCopies * _fatSectors);
        int rootOffset = rootSectorStart * _sectorSize;

        // Parse target 8.3 DOS filename
        string targetName, targetExt;
        // The last dot splits name from extension, and both sides are upper-cased because
        // directory names are compared without regard to case.
        int dotIdx = filename.LastIndexOf('.');
        if (dotIdx >= 0)
        {
            targetName = filename.Substring(0, dotIdx).ToUpperInvariant();
            targetExt = filename.Substring(dotIdx + 1).ToUpperInvariant();
        }
        else
        {
            targetName = filename.ToUpperInvariant();
            targetExt = "";
        }

        for (int i = 0; i < _rootEntries; i++)
        {
            int entryOffset = rootOffset + i * 32;
            if (entryOffset + 32 > _data.Length) break;
            byte first = _data[entryOffset];
            if (first == 0) break;
            if (first == 0xE5) continue;
            byte attr = _data[entryOffset + 11];
            if ((attr & 0x18) != 0) continue;

            string namePart = Encoding.Latin1.GetString(_data, entryOffset, 8).TrimEnd().ToUpperInvariant();
            string extPart = Encoding.Latin1.GetString(_data, entryOffset + 8, 3).TrimEnd().ToUpperInvariant();

            if (namePart == targetName && extPart == targetExt)
            {
                int firstCluster = ReadUInt16(entryOffset + 26);
                // Size is stored as an unsigned 32-bit value; on a corrupt entry the cast can
                // produce a negative or huge int before allocation.
                int fileSize = (int)ReadUInt32(entryOffset + 28);
                return ReadClusterChain(firstCluster, fileSize);
            }
        }
        throw new FileNotFoundException("File '" + filename + "' not found in disk image.");
    }

    /// <summary>
    /// Reads data by following the FAT12 cluster chain starting from the specified cluster.
    /// </summary>
    private byte[] ReadClusterChain(int firstCluster, int fileSize)
    {
        var buffer = new byte[fileSize];
        int written = 0;
        int currentCluster = firstCluster;
        int clusterSize = _sectorsPerCluster * _sectorSize;

        // Cluster numbers below 2 are reserved and 0xFF8 and above mark end of chain, so either
        // ends the read.
        while (written < fileSize && currentCluster >= 2 && currentCluster < 0xFF8)
        {
            // Clusters are numbered from 2: with the defaults cluster 2 starts at sector 14, byte
            // 7168.
            int clusterOffset = (_dataStartSector + (currentCluster - 2) * _sectorsPerCluster) * _sectorSize;
            int toCopy = Math.Min(clusterSize, fileSize - written);
            // On a truncated image the rest of the buffer stays zero-filled and the full size is
            // still returned.
            if (clusterOffset + toCopy > _data.Length) break;
            Array.Copy(_data, clusterOffset, buffer, written, toCopy);
            written += toCopy;
            currentCluster = GetNextCluster(currentCluster);
        }
        return buffer;
    }

    /// <summary>
    /// Gets the next cluster number from the FAT12 table for the given cluster.
    /// Returns 0xFFF (end-of-chain) if the offset is out of bounds.
    /// </summary>
    private int GetNextCluster(int cluster)
    {
        int fatBase = _reservedSectors * _sectorSize;
        // FAT12 entries are 12 bits, so entry n starts at byte n*3/2: cluster 5 starts at byte 7.
        int fatOffset = fatBase + (cluster * 3) / 2;
        if (fatOffset + 1 >= _data.Length) return 0xFFF;

        int value;
        // Even clusters take the low byte plus the low nibble of the next; odd clusters take the
        // high nibble plus the whole next byte.
        if ((cluster & 1) == 0)
            value = _data[fatOffset] | ((_data[fatOffset + 1] & 0x0F) << 8);
        else
            value = (_data[fatOffset] >> 4) | (_data[fatOffset + 1] << 4);
        return value;
    }

    private ushort ReadUInt16(int offset) =>
        (ushort)(_data[offset] | (_data[offset + 1] << 8));

    private uint ReadUInt32(int offset) =>
        (uint)(_data[offset] | (_data[offset + 1] << 8) |
               (_data[offset + 2] << 16) | (_data[offset + 3] << 24));
}
