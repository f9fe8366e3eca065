/*
 * Power states: off 0, poweringOn 1, on 2, poweringOff 3.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECPowerState
    {
        off = 0,
        poweringOn,
        on,
        poweringOff
    }
}
