/*
 * Switch categories: unknown 0, switched 1, outlet 2.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECSwitchCat
    {
        unknown = 0,
        switched,
        outlet
    }
}
