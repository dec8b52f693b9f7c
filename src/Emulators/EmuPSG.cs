namespace MBMPlayer.Emulators;

/// <summary>
/// The PSG (AY-3-8910) drum voice of MBMEngine: channel A's tone and noise, set by one
/// MBMConstants.PsgDrums entry and fading once a tick, as the other engines' HandlePsg does.
/// </summary>
public class EmuPSG
{
    private const double PeakLevel = 10000;

    private readonly uint _sampleRate;
    private readonly double _clock;
    private readonly byte[] _regs = new byte[16];
    private byte _count;
    private byte _volume;
    private double _tonePhase;
    private double _noisePhase;
    private int _noiseShift = 1;

    public EmuPSG(uint sampleRate, double clock)
    {
        _sampleRate = sampleRate;
        _clock = clock;
    }

    /// <summary>True while the drum still has ticks left to run.</summary>
    public bool IsActive => _count > 0;

    /// <summary>
    /// Starts a drum that lasts <paramref name="drum"/> ticks from level <paramref name="volume"/>
    /// (0-15). The first <paramref name="rows"/> (register, value) rows of data set registers 0
    /// and 1 (tone period of A), 6 (noise period) and 7 (mixer).
    /// </summary>
    public void TriggerDrum(byte drum, byte[,] data, byte rows, byte volume)
    {
        for (int i = 0; i < rows && i < data.GetLength(0); i++)
            _regs[data[i, 0] & 0x0F] = data[i, 1];
        _count = drum;
        _volume = volume;
    }

    /// <summary>One tick: the count runs down, the level falls by 2, and at 0 the drum is silent.</summary>
    public void DecayVolume()
    {
        if (_count == 0) return;
        _count--;
        if (_count == 0) _volume = 0;
        else if (_volume >= 2) _volume -= 2;
    }

    /// <summary>Writes the next sample, the same on both sides, in the 16-bit range.</summary>
    public void CalcStereo(int[] output)
    {
        int sample = 0;
        if (_volume > 0)
        {
            // Tone at clock / (16 x period); noise shifts at clock / (16 x noise period).
            int tonePeriod = Math.Max(1, _regs[0] | (_regs[1] & 0x0F) << 8);
            _tonePhase += _clock / (16.0 * tonePeriod) / _sampleRate;
            _tonePhase -= Math.Floor(_tonePhase);

            int noisePeriod = Math.Max(1, _regs[6] & 0x1F);
            _noisePhase += _clock / (16.0 * noisePeriod) / _sampleRate;
            for (; _noisePhase >= 1; _noisePhase--)
                _noiseShift = (_noiseShift >> 1) | (((_noiseShift ^ (_noiseShift >> 3)) & 1) << 16);

            // A 0 in bit 0 of the mixer turns tone A on, a 0 in bit 3 noise A; an off source counts as high.
            bool toneHigh = (_regs[7] & 0x01) != 0 || _tonePhase < 0.5;
            bool noiseHigh = (_regs[7] & 0x08) != 0 || (_noiseShift & 1) != 0;
            // Each PSG volume step is about 3 dB.
            double level = PeakLevel * Math.Pow(10, -3.0 * (15 - _volume) / 20);
            sample = (int)(toneHigh && noiseHigh ? level : -level);
        }
        output[0] = sample;
        output[1] = sample;
    }
}
