/*
 * Generator states from unknown at 0 through offline at 6.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECGeneratorStatus
    {
        unknown = 0,
        ready,
        running,
        exercising,
        warning,
        stopped,
        offline
    }
}
