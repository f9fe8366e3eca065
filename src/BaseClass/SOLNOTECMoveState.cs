/*
 * Movement states; open aliases opened at 3, so closing is 4.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECMoveState
    {
        unknown = 0,
        closed,
        opening,
        opened,
        open = opened,
        closing,
        stopped
    }
}
