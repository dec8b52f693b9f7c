using NAudio.Wave;
using MBMPlayer.MBM;

namespace MBMPlayer.Audio
{
    /// <summary>
    /// Provides audio samples for MBM playback
    /// </summary>
    public class MBMSampleProvider : ISampleProvider
    {
        /// <summary>
        /// Both the output stream and the scope buffers are filled only from Read, so the engine is
        /// driven entirely by the audio playback thread.
        /// </summary>
        private readonly MBMEngine _engine;
        private readonly int _sampleRate;
        /// <summary>
        /// At the default 44100 Hz and 60 Hz this is 735 frames per register update.
        /// </summary>
        private int _samplesPerUpdate; // How many samples between each register update
        /// <summary>
        /// Counts frames generated since the last register update, carried across Read calls so
        /// update timing stays even at buffer boundaries.
        /// </summary>
        private int _sampleCounter;
        private int _readCallCount;
        private const int ScopeBufferSamples = 2048;
        /// <summary>
        /// Holds interleaved left/right floats, so 4096 entries hold the most recent 2048 stereo
        /// frames.
        /// </summary>
        private readonly float[] _scopeBuffer = new float[ScopeBufferSamples * 2]; // Circular buffer for scope display
        private int _scopeWritePos = 0;
        /// <summary>
        /// Guards the aggregate scope buffer and write position between the audio thread and scope
        /// readers.
        /// </summary>
        private readonly object _scopeLock = new object();

        // Per-channel scope buffers
        public const int ChannelCount = 3;
        /// <summary>
        /// Each per-channel buffer is also interleaved stereo with 4096 entries, allocated in the
        /// constructor.
        /// </summary>
        private readonly float[][] _channelScopeBuffers = new float[ChannelCount][];
        private readonly int[] _channelScopeWritePos = new int[ChannelCount];
        private readonly object _channelScopeLock = new object();

        public WaveFormat WaveFormat { get; }

        public int ReadCallCount => _readCallCount;

        public MBMSampleProvider(MBMEngine engine, int sampleRate = 44100)
        {
            _engine = engine;
            _sampleRate = sampleRate;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2); // Stereo
            // Integer division truncates, so 44100 / 60 gives 735 frames and the actual update
            // rate is slightly off for rates that don't divide evenly.
            _samplesPerUpdate = sampleRate / 60; // Start with 60Hz
            _sampleCounter = 0;
            _readCallCount = 0;
            
            // Initialize per-channel scope buffers
            for (int i = 0; i < ChannelCount; i++)
            {
                _channelScopeBuffers[i] = new float[ScopeBufferSamples * 2];
            }
        }

        /// <summary>
        /// Set the refresh rate in Hz
        /// This changes how often registers are updated
        /// Sample generation rate is independent - always uses sample rate
        /// </summary>
        public void SetRefreshRate(int hz)
        {
            // Faster refresh = register updates more frequently
            _samplesPerUpdate = _sampleRate / hz;
        }

        /// <summary>
        /// Generate audio samples - called by NAudio playback thread
        /// </summary>
        /// <param name="buffer">Output buffer to fill</param>
        /// <param name="offset">Offset in buffer to start writing</param>
        /// <param name="count">Number of samples to generate</param>
        /// <returns>Number of samples written</returns>
        public int Read(float[] buffer, int offset, int count)
        {
            // This counter is never reset after construction and is incremented without
            // synchronization.
            _readCallCount++;

            try
            {
                int samplesGenerated = 0;
                // NAudio counts floats, not frames; for example a count of 2048 asks for 1024
                // stereo frames.
                int samplesToGenerate = count / 2; // Stereo = 2 samples per frame

                // Each batch stops at the next register update boundary, so Update runs between
                // the right frames even when a boundary falls mid-buffer.
                while (samplesGenerated < samplesToGenerate)
                {
                    // Calculate how many samples until next register update
                    int samplesUntilUpdate = Math.Min(
                        samplesToGenerate - samplesGenerated,
                        _samplesPerUpdate - _sampleCounter
                    );

                    // Reached when the update rate was raised so that the counter already passed
                    // the new period; the counter restarts instead of producing an empty batch.
                    if (samplesUntilUpdate <= 0)
                    {
                        // Time to update - this happens every _samplesPerUpdate samples
                        _sampleCounter = 0;
                        samplesUntilUpdate = Math.Min(samplesToGenerate - samplesGenerated, _samplesPerUpdate);
                    }

                    // Generate aggregate samples + per-channel samples for this batch
                    var tempBuffer = new float[samplesUntilUpdate * 2];
                    var channelBuffers = new float[ChannelCount][];
                    for (int c = 0; c < ChannelCount; c++)
                        channelBuffers[c] = new float[samplesUntilUpdate * 2];

                    // The engine fills tempBuffer with interleaved stereo and each channelBuffers
                    // entry with its own interleaved stereo for the same frames.
                    _engine.GenerateSamples(tempBuffer, samplesUntilUpdate, channelBuffers);

                    // Copy to output buffer
                    int startIdx = offset + samplesGenerated * 2;
                    // BlockCopy works in bytes, so both the destination index and the length are
                    // scaled by sizeof(float).
                    Buffer.BlockCopy(tempBuffer, 0, buffer, startIdx * sizeof(float), samplesUntilUpdate * 2 * sizeof(float));

                    // Append aggregate scope data
                    int totalInterleaved = samplesUntilUpdate * 2;
                    lock (_scopeLock)
                    {
                        int remaining = totalInterleaved;
                        int srcPos = 0;
                        while (remaining > 0)
                        {
                            // Copies in up to two pieces so a batch that crosses the end of the
                            // ring wraps to index 0.
                            int chunk = Math.Min(remaining, _scopeBuffer.Length - _scopeWritePos);
                            Array.Copy(tempBuffer, srcPos, _scopeBuffer, _scopeWritePos, chunk);
                            _scopeWritePos = (_scopeWritePos + chunk) % _scopeBuffer.Length;
                            srcPos += chunk;
                            remaining -= chunk;
                        }
                    }

                    // Append per-channel scope data
                    lock (_channelScopeLock)
                    {
                        // All channel buffers share one length, so the first one's length serves
                        // for every channel.
                        int bufSize = _channelScopeBuffers[0].Length;
                        for (int c = 0; c < ChannelCount; c++)
                        {
                            int remaining = totalInterleaved;
                            int srcPos = 0;
                            int writePos = _channelScopeWritePos[c];
                            while (remaining > 0)
                            {
                                int chunk = Math.Min(remaining, bufSize - writePos);
                                Array.Copy(channelBuffers[c], srcPos, _channelScopeBuffers[c], writePos, chunk);
                                writePos = (writePos + chunk) % bufSize;
                                srcPos += chunk;
                                remaining -= chunk;
                            }
                            _channelScopeWritePos[c] = writePos;
                        }
                    }

                    samplesGenerated += samplesUntilUpdate;
                    _sampleCounter += samplesUntilUpdate;

                    // Check if we need to update registers
                    if (_sampleCounter >= _samplesPerUpdate)
                    {
                        _sampleCounter = 0;
                        // Registers advance only after a full period of frames, so the next batch
                        // is rendered with the updated state.
                        _engine.Update();
                    }
                }

                // Returning count keeps NAudio playing; a returned value below count would be
                // taken as end of stream.
                return count; // Always return all requested samples
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Audio generation error: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
                // On failure the unwritten part of the buffer keeps whatever it held before, but
                // playback continues.
                return count;
            }
        }

        /// <summary>
        /// Get recent audio data for scope display
        /// </summary>
        public float[] GetScopeData(int sampleCount)
        {
            // The request is capped at the ring size, so at most 2048 stereo frames are returned.
            int neededBuffer = Math.Min(sampleCount * 2, _scopeBuffer.Length);
            var data = new float[neededBuffer];

            lock (_scopeLock)
            {
                // Start reading from (writePos - neededBuffer) in interleaved terms
                int startPos = (_scopeWritePos - neededBuffer + _scopeBuffer.Length) % _scopeBuffer.Length;

                int remaining = neededBuffer;
                int dstPos = 0;
                while (remaining > 0)
                {
                    int chunk = Math.Min(remaining, _scopeBuffer.Length - startPos);
                    Array.Copy(_scopeBuffer, startPos, data, dstPos, chunk);
                    startPos = (startPos + chunk) % _scopeBuffer.Length;
                    dstPos += chunk;
                    remaining -= chunk;
                }
            }

            return data;
        }

        /// <summary>
        /// Get recent audio data for a specific channel's scope display
        /// </summary>
        public float[] GetChannelScopeData(int channel, int sampleCount)
        {
            // An out-of-range channel yields a silent buffer of the requested size instead of
            // throwing.
            if (channel < 0 || channel >= ChannelCount)
                return new float[sampleCount * 2];

            int bufSize = _channelScopeBuffers[channel].Length;
            int neededBuffer = Math.Min(sampleCount * 2, bufSize);
            var data = new float[neededBuffer];

            lock (_channelScopeLock)
            {
                int startPos = (_channelScopeWritePos[channel] - neededBuffer + bufSize) % bufSize;
                int remaining = neededBuffer;
                int dstPos = 0;
                while (remaining > 0)
                {
                    int chunk = Math.Min(remaining, bufSize - startPos);
                    Array.Copy(_channelScopeBuffers[channel], startPos, data, dstPos, chunk);
                    startPos = (startPos + chunk) % bufSize;
                    dstPos += chunk;
                    remaining -= chunk;
                }
            }

            return data;
        }
    }
}
