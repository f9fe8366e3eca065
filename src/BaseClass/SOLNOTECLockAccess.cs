/*
 * Lock access kinds; always is 0, which is also the default value.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECLockAccess
    {
        always = 0,
        weekly,
        weeklyWithDuration,
        temporary
    }
}
