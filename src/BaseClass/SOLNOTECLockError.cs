/*
 * Lock errors; none is 0, so a default value reads as none.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECLockError
    {
        none = 0,
        timedOut,
        invalidPin,
        duplicatePin,
        maxUserLimitReached,
        userNotFound,
        other
    }
}
