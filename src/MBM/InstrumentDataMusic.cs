namespace MBMPlayer.MBM
{
    /// <summary>
    /// Per-instrument parameters
    /// </summary>
    public struct InstrumentDataMusic
    {
        /// <summary>
        /// Instrument number for this entry.
        /// </summary>
        public byte Instrument;
        public byte Volume;
    }
}
