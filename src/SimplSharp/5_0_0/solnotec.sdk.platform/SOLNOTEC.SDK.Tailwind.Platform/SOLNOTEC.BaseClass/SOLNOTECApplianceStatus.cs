namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECApplianceStatus
    {
        unknown = 0,
        off,
        idle,
        running,
        paused,
        delayed,
        finished,
        offline
    }
}
