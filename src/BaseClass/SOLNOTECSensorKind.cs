/*
 * Enumerates sensor kinds; none is zero, so it is the default value, and the others count up from
 * one.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECSensorKind
    {
        none = 0,
        contactClosure,
        occupancy,
        water,
        proximity
    }
}
