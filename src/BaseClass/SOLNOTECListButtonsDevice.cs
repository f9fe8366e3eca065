using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Provides a device with a list of named buttons
    /// </summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        /// <summary>
        /// Gets or sets the button names
        /// </summary>
        public List<string> buttons { get; set; } = new List<string>();

        /// <summary>
        /// setPress takes an index into buttons. The base method does nothing and does not check
        /// the range.
        /// </summary>
        public SOLNOTECListButtonsDevice()
        {

        }

        /// <summary>
        /// Press a button
        /// </summary>
        /// <param name="index">The index of the button in buttons</param>
        public virtual void setPress(int index)
        {
        }
    }
}
