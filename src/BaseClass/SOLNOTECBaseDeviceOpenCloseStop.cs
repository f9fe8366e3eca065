/*
 * Base for devices that open, close and may stop, such as covers or doors, tracking movement state
 * and transition durations.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDeviceOpenCloseStop : SOLNOTECBaseDevice
    {
        public SOLNOTECBaseDeviceOpenCloseStop() { }

        public SOLNOTECMoveState state { get; set; }

        public bool hasStop { get; set; } = false;

        public bool hasEntry { get; set; } = false;

        public bool hasTransition { get; set; } = true;

        /// <summary>
        /// Both durations default to 5000 and are stored as long.
        /// </summary>
        public long transitionOpen { get; set; } = 5000;

        public long transitionClose { get; set; } = 5000;

        /// <summary>
        /// True only for the opening and closing states; any other state counts as not moving.
        /// </summary>
        public bool isMoving
        {
            get { return (state == SOLNOTECMoveState.opening || state == SOLNOTECMoveState.closing); }
        }
    }
}
