namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Provides an open/close/stop device with position and tilt (0 closed .. 1 open)
    /// </summary>
    public class SOLNOTECTriStateDevice : SOLNOTECBaseDeviceOpenCloseStop
    {
        /// <summary>
        /// Determines if the device reports and accepts a position
        /// </summary>
        public bool hasPosition { get; set; } = false;

        /// <summary>
        /// Gets or sets the position (0 closed .. 1 open)
        /// </summary>
        public double position { get; set; } = 0;

        /// <summary>
        /// Determines if the device reports and accepts a tilt
        /// </summary>
        public bool hasTilt { get; set; } = false;

        /// <summary>
        /// Determines if the device can tilt open
        /// </summary>
        public bool hasOpenTilt { get; set; } = false;

        /// <summary>
        /// Determines if the device can tilt closed
        /// </summary>
        public bool hasCloseTilt { get; set; } = false;

        /// <summary>
        /// Gets or sets the tilt (0 closed .. 1 open)
        /// </summary>
        public double tilt { get; set; } = 0;

        /// <summary>
        /// Position and tilt run from 0 closed to 1 open, e.g. 0.25 is a quarter open. hasPosition
        /// and hasTilt start false, and hasOpenTilt and hasCloseTilt are separate capabilities. All
        /// the set methods do nothing here; a device type overrides them.
        /// </summary>
        public SOLNOTECTriStateDevice()
        {

        }

        /// <summary>
        /// Open the device
        /// </summary>
        public virtual void setOpen()
        {
        }

        /// <summary>
        /// Close the device
        /// </summary>
        public virtual void setClose()
        {
        }

        /// <summary>
        /// Stop the device
        /// </summary>
        public virtual void setStop()
        {
        }

        /// <summary>
        /// Move the device to a position
        /// </summary>
        /// <param name="value">The position (0 closed .. 1 open)</param>
        public virtual void setPosition(double value)
        {
        }

        /// <summary>
        /// Tilt the device open
        /// </summary>
        public virtual void setTiltOpen()
        {
        }

        /// <summary>
        /// Tilt the device closed
        /// </summary>
        public virtual void setTiltClose()
        {
        }

        /// <summary>
        /// Tilt the device to a position
        /// </summary>
        /// <param name="value">The tilt (0 closed .. 1 open)</param>
        public virtual void setTiltPosition(double value)
        {
        }
    }
}
