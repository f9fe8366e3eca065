/*
 * Models a camera as capability flags paired with settings. Pan, tilt, zoom, focus and brightness
 * are each a SOLNOTECRange carrying min, max, step and current value, with fixed defaults. The
 * camera also holds a list of streams, a power state and a preset count. Every command method is a
 * virtual no-op: unlike the appliance base, it neither logs nor changes state. A subclass must
 * override each one and update the matching range or flag itself.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECCameraDevice : SOLNOTECBaseDevice
    {
        /// <summary>
        /// All capability flags default to false, so a camera advertises nothing until a subclass
        /// sets the flags.
        /// </summary>
        private bool _hasPanTilt;
        private bool _hasDiagonal;
        private bool _hasOrientation;
        private bool _hasZoom;
        private bool _hasZoomLevel;
        private bool _hasFocus;
        private bool _hasFocusLevel;
        private bool _hasAutoFocus;
        /// <summary>
        /// autoFocus is the current state, while hasAutoFocus says whether the camera supports it
        /// at all; autoBrightness follows the same pattern.
        /// </summary>
        private bool _autoFocus;
        private bool _hasBrightness;
        private bool _hasAutoBrightness;
        private bool _autoBrightness;
        private bool _hasStep;
        private bool _hasCalibrate;
        private bool _hasPrivacy;
        private bool _isPrivacy;
        private bool _hasPower;
        /// <summary>
        /// The number of presets, default 0. setPresetRecall and setPresetSave take a preset
        /// number, which is not checked against this count here.
        /// </summary>
        private int _presets;
        private bool _hasPresetSave;
        private List<SOLNOTECCameraStream> _streams = new List<SOLNOTECCameraStream>();
        /// <summary>
        /// Pan covers -180 to 180 in steps of 1, starting centered at 0; tilt covers -90 to 90.
        /// </summary>
        private SOLNOTECRange _pan = new SOLNOTECRange() { min = -180.0, max = 180.0, step = 1.0, value = 0.0 };
        private SOLNOTECRange _tilt = new SOLNOTECRange() { min = -90.0, max = 90.0, step = 1.0, value = 0.0 };
        /// <summary>
        /// Zoom starts at 1.0, the bottom of its 1 to 10 range, and moves in steps of 0.1.
        /// </summary>
        private SOLNOTECRange _zoom = new SOLNOTECRange() { min = 1.0, max = 10.0, step = 0.1, value = 1.0 };
        private SOLNOTECRange _focus = new SOLNOTECRange() { min = 0.0, max = 100.0, step = 1.0, value = 0.0 };
        /// <summary>
        /// Brightness starts at 50, the midpoint of 0 to 100; focus starts at 0.
        /// </summary>
        private SOLNOTECRange _brightness = new SOLNOTECRange() { min = 0.0, max = 100.0, step = 1.0, value = 50.0 };
        /// <summary>
        /// Power starts on, while hasPower starts false.
        /// </summary>
        private SOLNOTECPowerState _power = SOLNOTECPowerState.on;

        public SOLNOTECCameraDevice() { }

        public List<SOLNOTECCameraStream> streams
        {
            get { return _streams; }
            set { _streams = value; }
        }

        public bool hasPanTilt
        {
            get { return _hasPanTilt; }
            set { _hasPanTilt = value; }
        }

        public bool hasDiagonal
        {
            get { return _hasDiagonal; }
            set { _hasDiagonal = value; }
        }

        public bool hasOrientation
        {
            get { return _hasOrientation; }
            set { _hasOrientation = value; }
        }

        /// <summary>
        /// The setter swaps in a whole new range object, so code holding the old instance keeps its
        /// values.
        /// </summary>
        public SOLNOTECRange pan
        {
            get { return _pan; }
            set { _pan = value; }
        }

        public SOLNOTECRange tilt
        {
            get { return _tilt; }
            set { _tilt = value; }
        }

        public bool hasZoom
        {
            get { return _hasZoom; }
            set { _hasZoom = value; }
        }

        public bool hasZoomLevel
        {
            get { return _hasZoomLevel; }
            set { _hasZoomLevel = value; }
        }

        public SOLNOTECRange zoom
        {
            get { return _zoom; }
            set { _zoom = value; }
        }

        public bool hasFocus
        {
            get { return _hasFocus; }
            set { _hasFocus = value; }
        }

        public bool hasFocusLevel
        {
            get { return _hasFocusLevel; }
            set { _hasFocusLevel = value; }
        }

        public SOLNOTECRange focus
        {
            get { return _focus; }
            set { _focus = value; }
        }

        public bool hasAutoFocus
        {
            get { return _hasAutoFocus; }
            set { _hasAutoFocus = value; }
        }

        public bool autoFocus
        {
            get { return _autoFocus; }
            set { _autoFocus = value; }
        }

        public bool hasBrightness
        {
            get { return _hasBrightness; }
            set { _hasBrightness = value; }
        }

        public SOLNOTECRange brightness
        {
            get { return _brightness; }
            set { _brightness = value; }
        }

        public bool hasAutoBrightness
        {
            get { return _hasAutoBrightness; }
            set { _hasAutoBrightness = value; }
        }

        public bool autoBrightness
        {
            get { return _autoBrightness; }
            set { _autoBrightness = value; }
        }

        public bool hasStep
        {
            get { return _hasStep; }
            set { _hasStep = value; }
        }

        public bool hasCalibrate
        {
            get { return _hasCalibrate; }
            set { _hasCalibrate = value; }
        }

        public bool hasPrivacy
        {
            get { return _hasPrivacy; }
            set { _hasPrivacy = value; }
        }

        public bool isPrivacy
        {
            get { return _isPrivacy; }
            set { _isPrivacy = value; }
        }

        public bool hasPower
        {
            get { return _hasPower; }
            set { _hasPower = value; }
        }

        public SOLNOTECPowerState power
        {
            get { return _power; }
            set { _power = value; }
        }

        public int presets
        {
            get { return _presets; }
            set { _presets = value; }
        }

        public bool hasPresetSave
        {
            get { return _hasPresetSave; }
            set { _hasPresetSave = value; }
        }

        /// <summary>
        /// move gives the direction; pan and tilt speeds are passed separately.
        /// </summary>
        public virtual void setMove(SOLNOTECCameraMove move, double speed, double tiltSpeed) { }

        /// <summary>
        /// Takes the same move value as setMove.
        /// </summary>
        public virtual void setMoveStop(SOLNOTECCameraMove move) { }

        /// <summary>
        /// Same arguments as setMove; hasStep says whether the camera supports stepping.
        /// </summary>
        public virtual void setStep(SOLNOTECCameraMove move, double speed, double tiltSpeed) { }

        /// <summary>
        /// The angles are nullable, so either axis can be passed as null; the base ignores all
        /// arguments.
        /// </summary>
        public virtual void setOrientation(double? panAngle, double? tiltAngle, double panSpeed, double tiltSpeed) { }

        /// <summary>
        /// speed is nullable, unlike the speeds in setMove.
        /// </summary>
        public virtual void setZoom(double level, double? speed) { }

        public virtual void setFocus(double level) { }

        public virtual void setFocusTrigger() { }

        public virtual void setCalibrate() { }

        public virtual void setAutoFocus(bool enable) { }

        public virtual void setBrightness(double level) { }

        public virtual void setAutoBrightness(bool enable) { }

        public virtual void setPrivacy(bool enable) { }

        public virtual void setPower(bool on) { }

        /// <summary>
        /// preset is an int index that is not range-checked in the base.
        /// </summary>
        public virtual void setPresetRecall(int preset) { }

        public virtual void setPresetSave(int preset) { }
    }
}
