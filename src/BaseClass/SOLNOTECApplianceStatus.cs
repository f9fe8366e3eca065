/*
 * Appliance states; unknown and none both equal 0, so off is 1.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECApplianceStatus
    {
        unknown = 0,
        none = unknown,
        off,
        idle,
        running,
        paused,
        delayed,
        finished,
        offline
    }
}
