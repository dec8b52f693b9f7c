/*
 * Checks from the command line whether a WAV file holds non-silent samples, taking the path from
 * the first argument or a default name. It skips 44 header bytes without parsing them and reads
 * the rest as pairs of 32-bit floats. Any file with more than 1000 pairs holding a non-zero value
 * is reported as audio.
 */
using System;
using System.IO;

class WavChecker
{
    static void Main(string[] args)
    {
        var wav = args.Length > 0 ? args[0] : "test_output.wav";
        if (!File.Exists(wav))
        {
            Console.WriteLine("File not found: " + wav);
            return;
        }

        var bytes = File.ReadAllBytes(wav);
        Console.WriteLine($"File size: {bytes.Length} bytes");

        // Check for non-zero data after header (first 44 bytes)
        int nonZeroCount = 0;
        int maxVal = 0;
        int minVal = 0;

        // Each step reads one stereo frame: a left and a right float.
        for (int i = 44; i < bytes.Length - 3; i += 8)
        {
            float leftSample = BitConverter.ToSingle(bytes, i);
            float rightSample = i + 8 <= bytes.Length ? BitConverter.ToSingle(bytes, i + 4) : 0;

            if (leftSample != 0 || rightSample != 0) nonZeroCount++;

            // Only the left channel feeds max and min, scaled to the 16-bit range and truncated.
            // Both start at 0.
            int leftInt = (int)(leftSample * 32768);
            if (leftInt > maxVal) maxVal = leftInt;
            if (leftInt < minVal) minVal = leftInt;
        }

        Console.WriteLine($"Non-zero samples: {nonZeroCount}");
        Console.WriteLine($"Max value: {maxVal}, Min value: {minVal}");
        Console.WriteLine(nonZeroCount > 1000 ? "WAV contains audio data!" : "WAV appears to be silent/empty");
    }
}
