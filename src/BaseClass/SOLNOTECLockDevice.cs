using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Provides a lock: isOn is locked, state opening/closing while it moves
    /// </summary>
    public class SOLNOTECLockDevice : SOLNOTECBaseDeviceOpenCloseStop
    {
        /// <summary>
        /// Gets or sets whether the lock is jammed
        /// </summary>
        public bool isJammed { get; set; } = false;

        /// <summary>
        /// Determines if the lock reports its own moves (lock/unlock events)
        /// </summary>
        public bool hasTracking { get; set; } = false;

        /// <summary>
        /// hasAutoLock tells whether the lock offers auto lock at all; autoLockEnabled holds
        /// whether it is switched on now.
        /// </summary>
        public bool hasAutoLock { get; set; } = false;
        public bool autoLockEnabled { get; set; } = false;

        /// <summary>
        /// Gets or sets the auto lock delay in seconds and its range
        /// </summary>
        public SOLNOTECRange autoLockDelay { get; set; } = new SOLNOTECRange();
        /// <summary>
        /// Same pair as auto lock: hasPrivacyMode is the capability, privacyModeEnabled the current
        /// setting.
        /// </summary>
        public bool hasPrivacyMode { get; set; } = false;
        public bool privacyModeEnabled { get; set; } = false;
        /// <summary>
        /// volume is a SOLNOTECRange, so once its max is above its min, a value set outside it is
        /// clamped to the ends.
        /// </summary>
        public bool hasVolume { get; set; } = false;
        public SOLNOTECRange volume { get; set; } = new SOLNOTECRange();
        public bool hasDoorbell { get; set; } = false;
        public bool hasOverride { get; set; } = false;

        /// <summary>
        /// Determines if the lock has PIN code users
        /// </summary>
        public bool hasPinCodes { get; set; } = false;
        /// <summary>
        /// The limit of wrong PIN entries, with its range; setWrongPinCodeLimit asks the lock to
        /// change it.
        /// </summary>
        public SOLNOTECRange wrongPinCodeLimit { get; set; } = new SOLNOTECRange();

        /// <summary>
        /// Gets or sets the PIN code length range
        /// </summary>
        public SOLNOTECRange pinLength { get; set; } = new SOLNOTECRange();
        /// <summary>
        /// maxUsers stays 0 until a lock reports how many PIN code users it can hold.
        /// </summary>
        public long maxUsers { get; set; } = 0;

        /// <summary>
        /// Gets or sets the schedule access types the lock supports
        /// </summary>
        public List<SOLNOTECLockAccess> scheduleTypes { get; set; } = new List<SOLNOTECLockAccess>();

        /// <summary>
        /// Gets or sets the PIN code users
        /// </summary>
        public List<SOLNOTECLockUser> users { get; set; } = new List<SOLNOTECLockUser>();

        public SOLNOTECLockDevice()
        {

        }

        /// <summary>
        /// These setters do nothing here; a lock type overrides the ones its capability flags
        /// allow.
        /// </summary>
        public virtual void setLock()
        {
        }

        public virtual void setUnlock()
        {
        }

        public virtual void setAutoLock(bool on)
        {
        }

        public virtual void setAutoLockDelay(long seconds)
        {
        }

        public virtual void setPrivacyMode(bool on)
        {
        }

        public virtual void setWrongPinCodeLimit(long limit)
        {
        }

        public virtual void setVolume(long volume)
        {
        }

        /// <summary>
        /// Add a PIN code user to the lock; on success the lock sets user.id
        /// </summary>
        /// <returns>none on success</returns>
        public virtual SOLNOTECLockError addUser(SOLNOTECLockUser user, string pin)
        {
            // The base reports other, so a lock that does not override the user calls fails every
            // one of them.
            return SOLNOTECLockError.other;
        }

        /// <summary>
        /// Remove a PIN code user from the lock
        /// </summary>
        /// <returns>none on success</returns>
        public virtual SOLNOTECLockError removeUser(string id)
        {
            return SOLNOTECLockError.other;
        }

        /// <summary>
        /// Modify a PIN code user; null arguments stay as they are
        /// </summary>
        /// <returns>none on success</returns>
        public virtual SOLNOTECLockError modifyUser(string id, string name, string pin, SOLNOTECLockSchedule schedule, bool? enabled)
        {
            return SOLNOTECLockError.other;
        }
    }

    /// <summary>
    /// A PIN code user of a lock
    /// </summary>
    public class SOLNOTECLockUser
    {
        /// <summary>
        /// id stays empty until addUser succeeds and the lock sets it; removeUser and modifyUser go
        /// by this id.
        /// </summary>
        public string id { get; set; } = string.Empty;
        public string name { get; set; } = string.Empty;
        public bool enabled { get; set; } = true;

        /// <summary>
        /// Gets or sets the access schedule; null is always
        /// </summary>
        public SOLNOTECLockSchedule schedule { get; set; }
    }

    /// <summary>
    /// The access schedule of a lock user
    /// </summary>
    public class SOLNOTECLockSchedule
    {
        /// <summary>
        /// Defaults to always; days and the minute fields apply to weekly access, start and stop to
        /// temporary access.
        /// </summary>
        public SOLNOTECLockAccess access { get; set; } = SOLNOTECLockAccess.always;

        /// <summary>
        /// Gets or sets the days of a weekly access
        /// </summary>
        public List<DayOfWeek> days { get; set; } = new List<DayOfWeek>();

        /// <summary>
        /// Gets or sets the weekly access start in minutes after midnight
        /// </summary>
        public int startMinutes { get; set; } = 0;

        /// <summary>
        /// Gets or sets the weekly access stop in minutes after midnight
        /// </summary>
        public int stopMinutes { get; set; } = 0;

        /// <summary>
        /// Gets or sets the start time of a temporary access
        /// </summary>
        public string start { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the stop time of a temporary access
        /// </summary>
        public string stop { get; set; } = string.Empty;
    }
}
