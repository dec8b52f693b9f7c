using System;
using System.Diagnostics;
using System.IO;

namespace MBMPlayer.MBM;

/// <summary>
/// Debug logging switch.
/// Set <c>MBMDebug.Enabled = true</c> to write diagnostic output to the console.
/// </summary>
public static class MBMDebug
{
    public static bool Enabled { get; set; }
}

/// <summary>
/// Loads MBK sample kit files.
///
/// MBK file structure:
/// - 0-55: 14 sample blocks, each 4 bytes
///   (start address and end address, little-endian 16-bit)
/// - 56+: ADPCM data
///
/// Address calculation:
/// - byte_start = start_address * 8
/// - if (start_address &amp; 1) byte_start += 7
/// - byte_end = end_address * 8
/// - if (end_address &amp; 1) byte_end += 7
/// - length = byte_end - byte_start
/// </summary>
public class MBKLoader
{
    public struct SampleBlock
    {
        public ushort StartAddress;
        public ushort EndAddress;
        public int DataOffset;
        public int DataLength;
    }

    public SampleBlock[] Samples { get; private set; } = new SampleBlock[NumSampleBlocks];
    public byte[] AdpcmData { get; private set; } = Array.Empty<byte>();
    public string KitName { get; private set; } = "";
    public bool IsLoaded { get; private set; }
    public int TotalAdpcmSize { get; private set; }

    public const int NumSampleBlocks = 14;
    public const int HeaderSize = 56;

    /// <summary>
    /// Loads an MBK file from disk.
    /// </summary>
    public bool Load(string filename)
    {
        if (!File.Exists(filename)) return false;

        try
        {
            byte[] allData = File.ReadAllBytes(filename);
            if (allData.Length < HeaderSize) return false;

            using var ms = new MemoryStream(allData);
            using var reader = new BinaryReader(ms);

            int currentDataOffset = 0;

            // Sample data is packed back to back, so each block's offset is the running total of
            // the lengths before it, not its stored start address.
            for (int i = 0; i < NumSampleBlocks; i++)
            {
                Samples[i].StartAddress = reader.ReadUInt16();
                Samples[i].EndAddress = reader.ReadUInt16();

                // An odd address means the sample ends on the last byte of its 8-byte unit:
                // address 3 gives byte 31, address 4 gives byte 32.
                int byteStart = Samples[i].StartAddress * 8;
                if ((Samples[i].StartAddress & 0x0001) != 0)
                    byteStart += 7;

                int byteEnd = Samples[i].EndAddress * 8;
                if ((Samples[i].EndAddress & 0x0001) != 0)
                    byteEnd += 7;

                Samples[i].DataOffset = currentDataOffset;
                Samples[i].DataLength = byteEnd - byteStart;
                // An end before the start is treated as an empty sample rather than a negative
                // length.
                if (Samples[i].DataLength < 0) Samples[i].DataLength = 0;

                currentDataOffset += Samples[i].DataLength;
            }

            // This sum can differ from the bytes actually present; GetSampleData checks against
            // AdpcmData, not this total.
            TotalAdpcmSize = currentDataOffset;

            // A file of exactly 56 bytes is valid and loads with no sample data.
            int adpcmSize = allData.Length - HeaderSize;
            if (adpcmSize > 0)
            {
                AdpcmData = new byte[adpcmSize];
                Array.Copy(allData, HeaderSize, AdpcmData, 0, adpcmSize);
            }
            else
            {
                AdpcmData = Array.Empty<byte>();
            }

            // The kit is marked loaded only after every field is set; a failure on a later Load
            // resets IsLoaded but keeps the previous samples.
            KitName = Path.GetFileNameWithoutExtension(filename);
            IsLoaded = true;

            if (MBMDebug.Enabled)
            {
                Console.WriteLine("[MBK] Loaded: " + KitName);
                Console.WriteLine($"[MBK] File size: {allData.Length} bytes, ADPCM data: {AdpcmData.Length} bytes");
                for (int i = 0; i < NumSampleBlocks; i++)
                {
                    if (Samples[i].EndAddress > Samples[i].StartAddress)
                    {
                        Console.WriteLine($"[MBK] Sample {i + 1}: Start=0x{Samples[i].StartAddress:X4} End=0x{Samples[i].EndAddress:X4}");
                    }
                }
            }

            return true;
        }
        catch
        {
            IsLoaded = false;
            return false;
        }
    }

    /// <summary>
    /// Loads an MBK file from the MBM file's folder.
    /// Tries the kit name from the header first, then the MBM file's own base name.
    /// </summary>
    public bool LoadFromMbmContext(string mbmFilename, string kitNameFromHeader)
    {
        string? dir = Path.GetDirectoryName(mbmFilename);
        if (string.IsNullOrEmpty(dir)) dir = ".";

        if (!string.IsNullOrWhiteSpace(kitNameFromHeader))
        {
            // The ".MBK" suffix is added in upper case; on case-sensitive file systems a
            // lower-case file will not be found.
            string explicitPath = Path.Combine(dir, kitNameFromHeader.Trim() + ".MBK");
            if (Load(explicitPath)) return true;
        }

        string mbmBase = Path.GetFileNameWithoutExtension(mbmFilename);
        string fallbackPath = Path.Combine(dir, mbmBase + ".MBK");
        if (Load(fallbackPath)) return true;

        return false;
    }

    /// <summary>
    /// Gets the raw ADPCM data for a specific sample (1-14).
    /// </summary>
    public byte[]? GetSampleData(int sampleNumber)
    {
        if (!IsLoaded || sampleNumber < 1 || sampleNumber > NumSampleBlocks) return null;
        var block = Samples[sampleNumber - 1];
        // Samples that are empty or reach past the stored data give null rather than a shortened
        // copy.
        if (block.DataLength <= 0 || block.DataOffset + block.DataLength > AdpcmData.Length) return null;
        var data = new byte[block.DataLength];
        Array.Copy(AdpcmData, block.DataOffset, data, 0, block.DataLength);
        return data;
    }
}
