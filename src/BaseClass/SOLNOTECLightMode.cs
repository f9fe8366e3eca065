/*
 * Two light modes: hsv is 0 and cct is 1.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECLightMode
    {
        hsv = 0,
        cct
    }
}
