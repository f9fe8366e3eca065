namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECEntryError
    {
        none = 0,
        jammed,
        objectInPath,
        manuallyStopped,
        unknown
    }
}
