using MBMPlayer.Native;

namespace MBMPlayer.Emulators;

/// <summary>
/// The YM2413 (OPLL, MSX-MUSIC) emulator of emulib, as MBMPlayerEngine drives it.
/// </summary>
public class Emu2413 : IDisposable
{
    private nint _opll;

    public Emu2413(uint clock, uint sampleRate)
    {
        _opll = EmuLib.OPLL_new(clock, sampleRate);
        if (_opll == nint.Zero)
            throw new InvalidOperationException("Failed to create the OPLL emulator. Make sure emulib.dll is available.");
    }

    public void Reset() => EmuLib.OPLL_reset(_opll);

    public void WriteReg(uint reg, byte data) => EmuLib.OPLL_writeReg(_opll, reg, data);

    /// <summary>Writes the next left and right samples, in the 16-bit range, to output[0] and output[1].</summary>
    public void CalcStereo(int[] output) => EmuLib.OPLL_calcStereo(_opll, output);

    public void Dispose()
    {
        if (_opll == nint.Zero) return;
        EmuLib.OPLL_delete(_opll);
        _opll = nint.Zero;
        GC.SuppressFinalize(this);
    }
}
