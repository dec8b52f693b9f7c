/*
 * Plain data holders for one FM operator: a patch of parameter values, and a slot that carries its
 * own patch plus phase generator state, envelope generator state and a two-entry output array.
 * Neither type has methods, and every field is public and can be changed.
 */
using System;

namespace MBMPlayer.Emulators
{
    public class OPLL_PATCH
    {
        public uint TL, FB, EG, ML, AR, DR, SL, RR, KR, KL, AM, PM, WS;
    }

    public class OPLL_SLOT
    {
        public byte Number;
        public byte Type; // 0:Modulator 1:Carrier
        /// <summary>
        /// Each slot builds its own patch instance, so two slots share parameters only if one patch
        /// object is assigned to both.
        /// </summary>
        public OPLL_PATCH Patch = new OPLL_PATCH();

        // OUTPUT
        public int[] Output = new int[2];

        // Phase Generator (PG)
        public ushort[] WaveTable;
        public uint PgPhase;
        public uint PgOut;
        public byte PgKeep; // bool

        // Envelope Generator (EG)
        public ushort BlkFnum;
        public ushort Fnum;
        public byte Blk;
        public byte EgState;
        public int Volume;
        public byte KeyFlag;      // Key On / Off
        public byte SusFlag;      // bool
        public ushort Tll;
        public byte Rks;
        public byte EgRateH;
        public byte EgRateL;
        public uint EgShift;
        public uint EgOut;
        public uint UpdateRequests;
    }
}
