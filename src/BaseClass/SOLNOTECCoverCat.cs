/*
 * Cover categories, with unknown at 0 ahead of shade through gate.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECCoverCat
    {
        unknown = 0,
        shade,
        curtain,
        garagedoor,
        door,
        gate
    }
}
