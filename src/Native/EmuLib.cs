/*
 * Binds the native emulib library's OPLL and OPL emulator functions for use from C#. Each chip has
 * a constructor-style call that returns an opaque handle from a clock and sample rate, and that
 * handle is the first argument to every other function of the same chip. There are separate calls
 * to reset, write registers, render mono or stereo samples, set panning and masks, and, for OPL,
 * select the chip type and move ADPCM data.
 */
using System.Runtime.InteropServices;

namespace MBMPlayer.Native
{
    /// <summary>
    /// P/Invoke declarations for the OPLL and OPL emulators in emulib
    /// </summary>
    public static class EmuLib
    {
        /// <summary>
        /// The runtime resolves this bare name with its usual platform probing, so one native
        /// binary must be present for every import below.
        /// </summary>
        private const string DllName = "emulib";

        // OPLL clock: 3.579545 MHz
        public const uint OPLL_CLOCK = 3579545;

        // OPL clock: 3.579545 MHz
        public const uint OPL_CLOCK = 3579545;

        // Chip types for OPL_setChipType
        public const byte OPL_TYPE_Y8950 = 0;
        public const byte OPL_TYPE_YM3526 = 1;
        public const byte OPL_TYPE_YM3812 = 2;

        #region OPLL (YM2413) Functions

        /// <summary>
        /// The handle comes back as a native-sized integer; nothing here checks it for zero before
        /// it is passed to the other OPLL calls.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern nint OPLL_new(uint clk, uint rate);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void OPLL_delete(nint opll);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void OPLL_reset(nint opll);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void OPLL_writeReg(nint opll, uint reg, byte data);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern short OPLL_calc(nint opll);

        /// <summary>
        /// The caller allocates the array; [Out] copies whatever the native side writes back into
        /// it when the call returns.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void OPLL_calcStereo(nint opll, [Out] int[] output);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void OPLL_setPan(nint opll, uint ch, byte pan);

        /// <summary>
        /// [In] sends the pan values one way only, so any change the native side makes to them is
        /// not copied back.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void OPLL_setPanFine(nint opll, uint ch, [In] float[] pan); // float[2] pointer

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void OPLL_setMask(nint opll, uint mask);

        #endregion

        #region OPL (YM3812) Functions

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern nint OPL_new(uint clk, uint rate);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void OPL_delete(nint opl);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void OPL_reset(nint opl);

        /// <summary>
        /// The type byte is passed unchanged, so callers should use the OPL_TYPE constants above.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void OPL_setChipType(nint opl, byte type);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void OPL_writeReg(nint opl, uint reg, byte data);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern short OPL_calc(nint opl);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void OPL_calcStereo(nint opl, [Out] int[] output);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void OPL_setPan(nint opl, uint ch, byte pan);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void OPL_setPanFine(nint opl, uint ch, [In] float[] pan); // float[2] pointer

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void OPL_setMask(nint opl, uint mask);

        /// <summary>
        /// A byte array is blittable and is pinned during the call, so native code reads the
        /// caller's bytes in place.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void OPL_writeADPCMData(nint opl, byte type, uint start, uint length, byte[] data);

        /// <summary>
        /// The same pinning lets native code fill the caller's buffer directly; the caller sizes it
        /// for the requested length.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint OPL_readADPCMData(nint opl, uint start, uint length, byte[] buffer);

        #endregion
    }
}
