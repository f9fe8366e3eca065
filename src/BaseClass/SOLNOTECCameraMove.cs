/*
 * Camera move commands starting at left as 0: eight directions, then zoom, focus and brightness
 * steps in pairs.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECCameraMove
    {
        left = 0,
        right,
        up,
        down,
        upLeft,
        upRight,
        downLeft,
        downRight,
        zoomIn,
        zoomOut,
        focusCloser,
        focusFarther,
        brightnessUp,
        brightnessDown
    }
}
