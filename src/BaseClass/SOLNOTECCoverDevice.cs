using Crestron.DeviceDrivers.Common;
using Crestron.DeviceDrivers.Common.Tcp;
using Crestron.DeviceDrivers.SDK.DeviceProperty;
using Crestron.DeviceDrivers.Services.Command;
using Crestron.Logos.SplusObjects;
using Crestron.Logos.SplusLibrary;
using System.Collections.Generic;


namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Provides a cover class for device quality and entry agreement
    /// </summary>
    public class SOLNOTECCoverDevice : SOLNOTECTriStateDevice
    {
        /// <summary>
        /// Gets or sets the cover category
        /// </summary>
        public SOLNOTECCoverCat Category { get; set; }

        /// <summary>
        /// Gets or sets the entry error
        /// </summary>
        public SOLNOTECEntryError entryError { get; set; }

        /// <summary>
        /// Determines if the cover device has a hold open option
        /// </summary>
        public bool hasHoldOpen { get; set; } = false;

        /// <summary>
        /// Determines if the cover device has a jog open option
        /// </summary>
        public bool hasJog { get; set; } = false;

        /// <summary>
        /// Determines if the cover device has a speed feature
        /// </summary>
        public bool hasSpeed { get; set; } = false;

        /// <summary>
        /// Gets or sets a list of speeds 
        /// </summary>
        public List<long> speeds { get; set; } = new List<long>();

        /// <summary>
        /// Gets or sets the cover device's RPM rate
        /// </summary>
        public long rpm { get; set; } = 0;

        /// <summary>
        /// Gets or sets the cover device's default RPM rate
        /// </summary>
        public long defaultRpm { get; set; } = 0;

        /// <summary>
        /// Determines if the cover device has a saved favorite preset option
        /// </summary>
        public bool hasFavorite { get; set; } = false;

        /// <summary>
        /// Determines if the cover device has a save favorite preset option
        /// </summary>
        public bool hasSaveFavorite { get; set; } = false;

        /// <summary>
        /// Everything starts switched off: every has* flag false, speeds empty, and rpm and
        /// defaultRpm 0. Category and entryError keep their type defaults until set. The virtual
        /// methods below have empty bodies, so on this class they send nothing and change no
        /// property. Setting a has* flag to true without overriding the matching method leaves that
        /// action doing nothing. setRpm's parameter shadows the rpm property, so an override must
        /// write this.rpm to store the value.
        /// </summary>
        public SOLNOTECCoverDevice()
        {

        }

        /// <summary>
        /// Hold open the cover device
        /// </summary>
        public virtual void setHoldOpen()
        {
        }

        /// <summary>
        /// Jog open the cover device
        /// </summary>
        public virtual void setJogOpen()
        {
        }

        /// <summary>
        /// Jog close the cover device
        /// </summary>
        public virtual void setJogClose()
        {
        }

        /// <summary>
        /// Set the RPM of the cover device
        /// </summary>
        /// <param name="rpm">The rate in RPM</param>
        public virtual void setRpm(long rpm)
        {
        }

        /// <summary>
        /// Set the cover device to it's default position
        /// </summary>
        public virtual void setFavorite()
        {
        }

        /// <summary>
        /// Save the cover device's current position to it's default position
        /// </summary>
        public virtual void saveFavorite()
        {
        }
    }
}
