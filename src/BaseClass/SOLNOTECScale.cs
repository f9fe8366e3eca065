namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The range a device uses for a level the host shows as 0 .. 1
    /// </summary>
    public class SOLNOTECScale
    {
        public SOLNOTECScale() { }

        /// <summary>
        /// Both bounds are 0 until a device sets them.
        /// </summary>
        public double deviceMin { get; set; }

        public double deviceMax { get; set; }
    }
}
