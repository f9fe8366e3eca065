/*
 * Shower modes from unknown at 0 through paused at 5.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECShowerMode
    {
        unknown = 0,
        off,
        adjusting,
        almostReady,
        ready,
        paused
    }
}
