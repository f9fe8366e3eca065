namespace SOLNOTEC.SDK.UX { }

namespace SOLNOTEC.SDK.Attributes
{
    /// <summary>Names the paired extensions share.</summary>
    public static class SOLNOTECLiterals
    {
        /// <summary>The closing step of a configuration: nothing to apply.</summary>
        public const string STEP_POLLING = "Finish";

        /// <summary>The property that says the device is available (and licensed).</summary>
        public const string PROPERTY_IS_LICENSED = SOLNOTECProperty.property_available;
    }
}
