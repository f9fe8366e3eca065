namespace SOLNOTEC.Support
{
    /// <summary>What happened to a watched file.</summary>
    public enum SOLNOTECFileChange
    {
        Created,
        Changed,
        Deleted,
        /// <summary>
        /// Only Renamed is raised with an old path as well as the new one.
        /// </summary>
        Renamed
    }
}
