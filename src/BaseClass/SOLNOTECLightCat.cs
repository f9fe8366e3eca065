/*
 * Light categories from unknown at 0 through colorHSVTunable at 5.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECLightCat
    {
        unknown = 0,
        switched,
        dimmable,
        dimmableTunable,
        colorHSV,
        colorHSVTunable
    }
}
