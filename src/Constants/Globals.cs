namespace SOLNOTEC.Constants
{
    /// <summary>Values shared by the device models' log lines.</summary>
    public static class Globals
    {
        /// <summary>Heading of a console line.</summary>
        public const string consoleHeading = "[SOLNOTEC]";
    }
}
