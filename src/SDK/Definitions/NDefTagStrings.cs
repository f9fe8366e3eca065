namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>Configuration item keys the shade reads back (as CPLLCIO registers them).</summary>
    public static class NDefTagStrings
    {
        /// <summary>CPLLCIO.addDrapeType.</summary>
        public const string DefStringDrapeType = "DrapeType";
        /// <summary>CPLLCIO.addStop.</summary>
        public const string DefTagBoolShadeStop = "Stop";
    }
}
