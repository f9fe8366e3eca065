/*
 * Entry errors; none and None both equal 0, so jammed is 1.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECEntryError
    {
        none = 0,
        None = none,
        jammed,
        objectInPath,
        manuallyStopped,
        lockCloseFail,
        unknown
    }
}
