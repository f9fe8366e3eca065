// Stand-in for the Crestron host SDK's device data types (Crestron.DeviceDrivers.SDK.EntityModel and
// Crestron.DeviceDrivers.EntityModel.Behaviors), written from the driver's calls: only the members it uses. The
// entry-user-management names match the driver's own lock enums, which it converts to and from by name.
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public enum DeviceUxCategory { Other, Light, Shade, Hvac, Lock, Sensor, Outlet, Fan, Fireplace, Entry }

    /// <summary>A device a platform driver manages, as it lists them for the host.</summary>
    public class PlatformManagedDevice
    {
        public PlatformManagedDevice(DeviceUxCategory uxCategory, string name, string manufacturer, string model, string serialNumber)
        {
            UxCategory = uxCategory;
            Name = name;
            Manufacturer = manufacturer;
            Model = model;
            SerialNumber = serialNumber;
        }

        public DeviceUxCategory UxCategory { get; }
        public string Name { get; }
        public string Manufacturer { get; }
        public string Model { get; }
        public string SerialNumber { get; }
    }

    public enum FanSpeed { Off, Low, MediumLow, Medium, MediumHigh, High }

    public enum EntryState { Closed, Open, Opening, Closing }

    public enum EntryError { Unknown, Jammed, ObjectInPath, ManuallyStopped }

    /// <summary>The driver only hands on the default value.</summary>
    public enum LightTypeVariant { }

    public enum LightTunableTuningMode { White, Color }

    public enum ShadeType { Shade, Drape, Other }

    public enum ShadeMovementDirection { LeftToRight, RightToLeft, LeftRightToCenter }

    public enum ShadePositionLastMovementDirection { Open, Close }

    public enum ShadeMovementState { Idle, Opening, Closing }

    /// <summary>The member names are the driver's.</summary>
    public enum TemperatureScaleUnits { celsius, fahrenheit }

    public enum CommandFunction { Start, Stop, Step }

    /// <summary>A level on its way to a value over a time (ms), from a start value when known.</summary>
    public class LevelTransition
    {
        public LevelTransition(double value, long duration, double? startValue)
        {
            Value = value;
            Duration = duration;
            StartValue = startValue;
        }

        public double Value { get; }
        public long Duration { get; }
        public double? StartValue { get; }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Behaviors
{
    public enum DayOfWeek { Sunday, Monday, Tuesday, Wednesday, Thursday, Friday, Saturday }

    public enum LockState { Locked, Unlocked, Locking, Unlocking, Jammed }

    /// <summary>The member names are the driver's.</summary>
    public enum LockErrorCode { LOCK_SUCCEEDED, LOCK_OTHER }

    public enum LockEventType { Locked, Unlocked, LockedRemotely, UnlockedRemotely }

    /// <summary>What happened to a lock, and the user who did it when known.</summary>
    public class LockEvent
    {
        public LockEvent(LockEventType eventType, string userId)
        {
            EventType = eventType;
            UserId = userId;
        }

        public LockEventType EventType { get; }
        public string UserId { get; }
    }

    public enum EntryUserManagementAccessType { Always, Weekly, WeeklyWithDuration, Temporary }

    public enum EntryUserManagementErrorCode { Ok, TimedOut, InvalidPin, DuplicatePin, MaxUserLimitReached, UserNotFound, Other }

    public class EntryUserManagementWeeklyAccessTime
    {
        public EntryUserManagementWeeklyAccessTime(IList<DayOfWeek> activeDays, int startTimeInMinutes, int stopTimeInMinutes)
        {
            ActiveDays = activeDays;
            StartTimeInMinutes = startTimeInMinutes;
            StopTimeInMinutes = stopTimeInMinutes;
        }

        public IList<DayOfWeek> ActiveDays { get; }
        public int StartTimeInMinutes { get; }
        public int StopTimeInMinutes { get; }
    }

    public class EntryUserManagementTimeInterval
    {
        public EntryUserManagementTimeInterval(string startTime, string stopTime)
        {
            StartTime = startTime;
            StopTime = stopTime;
        }

        public string StartTime { get; }
        public string StopTime { get; }
    }

    public class EntryUserManagementSchedule
    {
        public EntryUserManagementSchedule(EntryUserManagementAccessType accessType, EntryUserManagementWeeklyAccessTime weeklyAccessSchedule, EntryUserManagementTimeInterval timeInterval)
        {
            AccessType = accessType;
            WeeklyAccessSchedule = weeklyAccessSchedule;
            TimeInterval = timeInterval;
        }

        public EntryUserManagementAccessType AccessType { get; }
        public EntryUserManagementWeeklyAccessTime WeeklyAccessSchedule { get; }
        public EntryUserManagementTimeInterval TimeInterval { get; }
    }

    public class EntryUserManagementUser
    {
        public EntryUserManagementUser(string id, string name, bool enabled, EntryUserManagementSchedule schedule)
        {
            Id = id;
            Name = name;
            Enabled = enabled;
            Schedule = schedule;
        }

        public string Id { get; }
        public string Name { get; }
        public bool Enabled { get; }
        public EntryUserManagementSchedule Schedule { get; }
    }

    public class EntryUserManagementAddUserResult
    {
        public EntryUserManagementAddUserResult(string userId, EntryUserManagementErrorCode errorCode)
        {
            UserId = userId;
            ErrorCode = errorCode;
        }

        public string UserId { get; }
        public EntryUserManagementErrorCode ErrorCode { get; }
    }
}
