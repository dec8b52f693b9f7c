using MBMPlayer.Native;

namespace MBMPlayer.Emulators;

/// <summary>
/// The MSX-MUSIC part of MBMPlayerEngine, played on emulib's OPL set to the YM3812 (OPL2), since
/// its only caller writes the YM2413 voices in the OPL2 register layout (0xA0/0xB0 notes, 0xBD rhythm).
/// </summary>
public class Emu2413 : Emu8950
{
    public Emu2413(uint clock, uint sampleRate) : base(clock, sampleRate) => SetChipType(EmuLib.OPL_TYPE_YM3812);
}
