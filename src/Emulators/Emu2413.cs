using MBMPlayer.Native;

namespace MBMPlayer.Emulators;

/// <summary>
/// The MSX-MUSIC part of MBMPlayerEngine, played on emulib's OPL set to the YM3812 (OPL2), since
/// its only caller writes the YM2413 voices in the OPL2 register layout (0xA0/0xB0 notes, 0xBD rhythm).
/// </summary>
public class Emu2413 : IDisposable
{
    private nint _opl;

    public Emu2413(uint clock, uint sampleRate)
    {
        _opl = EmuLib.OPL_new(clock, sampleRate);
        if (_opl == nint.Zero)
            throw new InvalidOperationException("Failed to create the OPL emulator. Make sure emulib.dll is available.");
        EmuLib.OPL_setChipType(_opl, EmuLib.OPL_TYPE_YM3812);
    }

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
