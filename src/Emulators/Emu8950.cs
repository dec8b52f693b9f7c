using MBMPlayer.Native;

namespace MBMPlayer.Emulators;

/// <summary>
/// The Y8950 (OPL, MSX-AUDIO) emulator of emulib, as MBMPlayerEngine drives it.
/// </summary>
public class Emu8950 : IDisposable
{
    private nint _opl;

    public Emu8950(uint clock, uint sampleRate)
    {
        _opl = EmuLib.OPL_new(clock, sampleRate);
        if (_opl == nint.Zero)
            throw new InvalidOperationException("Failed to create the OPL emulator. Make sure emulib.dll is available.");
    }

    /// <summary>One of EmuLib's OPL_TYPE_* values.</summary>
    public void SetChipType(byte type) => EmuLib.OPL_setChipType(_opl, type);

    public void Reset() => EmuLib.OPL_reset(_opl);

    public void WriteReg(uint reg, byte data) => EmuLib.OPL_writeReg(_opl, reg, data);

    /// <summary>Writes the next left and right samples, in the 16-bit range, to output[0] and output[1].</summary>
    public void CalcStereo(int[] output) => EmuLib.OPL_calcStereo(_opl, output);

    public void Dispose()
    {
        if (_opl == nint.Zero) return;
        EmuLib.OPL_delete(_opl);
        _opl = nint.Zero;
        GC.SuppressFinalize(this);
    }
}
