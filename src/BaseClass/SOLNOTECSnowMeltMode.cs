/*
 * Snow melt modes: unknown 0, off 1, idle 2, melting 3.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECSnowMeltMode
    {
        unknown = 0,
        off,
        idle,
        melting
    }
}
