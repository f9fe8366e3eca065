namespace SOLNOTEC.SDK.Extension
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Crestron.DeviceDrivers.EntityModel.Data;

    // This class defines a labelled value the UI sets, with an optional range or list of available values
    public class CPLLCSDKExtensionUIValue<T> : CPLLCSDKExtensionUIBase
    {
        /// <summary>
        /// One controller command id per value.
        /// </summary>
        public const int totalIDs = 1;      // the table of controller command ids

        public Action<T> onValueChanged;    // the value changed callback

        protected List<string> _available = new List<string>();    // the available values
        protected bool _hasAvailable = false;                       // the value is one of the available values
        protected DriverEntityValueRange _range;                    // the range, null when none

        protected T tValue;                 // the value
        protected string csLabel;           // the label
        protected string csUnits;           // the units
        protected string csSequence;        // the sequence action name
        protected bool bHasSave = true;     // the value is saved
        protected bool bHasSequence = true; // the value has a sequence action

        // the initializer
        public CPLLCSDKExtensionUIValue(ICPLLCOwner owner, string type, int id, string prefix)
        {
            // store configuration
            establishConfiguration(owner);
            establishConfiguration(type);
            establishConfiguration(id);

            Prefix = prefix;

            // The label is the type until setLabel or initializeUI(label) gives another.
            Label = type;
        }

        // accessors

        public T Value { get { return tValue; } set { tValue = value; } }
        public string Label { get { return csLabel; } set { csLabel = value; } }
        public string Units { get { return csUnits; } set { csUnits = value; } }
        /// <summary>
        /// Without a name set, the sequence is named "Set " followed by the owner.
        /// </summary>
        public string SequenceName { get { return csSequence ?? "Set " + Owner; } set { csSequence = value; } }
        public bool hasSave { get { return bHasSave; } set { bHasSave = value; } }
        public bool hasSequence { get { return bHasSequence; } set { bHasSequence = value; } }

        // the saved value key
        public string ioSave { get { return Prefix + CPLLCSDKUIX.uiRemoveSpaces(Owner) + "_Save"; } }

        // property accessors

        public string prLabel { get { return property(sfLabel); } }
        public string prValue { get { return property(sfValue); } }
        public string prRange { get { return property(sfRange); } }
        public string prAvailable { get { return property(sfAvailable); } }

        // establish command properties
        public override void establishAttributes()
        {
            // The current value, usually the initial default, is the saved default. hasSave must
            // be set before this runs.
            establishAttributes(Value);
        }
        // establish command attribute with the value saved at first
        public void establishAttributes(T value)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIValue.establishAttributes({0})({1}): called with save:{2} default:{3}", Id, Owner, hasSave, value));

            if (hasSave) addSaved<T>(ioSave, value);
        }
        // retrieve command attribute
        public override void retrieveAttributes()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIValue.retrieveAttributes({0})({1}): called with save:{2}", Id, Owner, hasSave));

            // When nothing is saved, the value in memory is kept.
            if (hasSave) Value = getSaved<T>(ioSave, Value);
        }
        // set the range
        public void setRange(double minimum, double maximum, double step)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIValue.setRange({0})({1}): {2} to {3} by {4}", Id, Owner, minimum, maximum, step));

            // Only stored. The range property is added only when a range exists at
            // establishProperties, so set the range before that.
            _range = new DriverEntityValueRange(minimum, maximum, step);
        }
        // set the range, shown at once
        public void updateRange(double minimum, double maximum, double step)
        {
            setRange(minimum, maximum, step);
            setProperty<DriverEntityValueRange>(prRange, _range);
        }
        // set the available values
        public void setAvailable(List<string> available)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIValue.setAvailable({0})({1}): {2} values", Id, Owner, available?.Count));

            // Null becomes an empty list. An empty list means no available values, the same as
            // none.
            _available = available ?? new List<string>();
            _hasAvailable = _available.Count > 0;
        }
        // set the available values, shown at once
        public void updateAvailable(List<string> available)
        {
            setAvailable(available);
            setProperty<IEnumerable<DriverEntityAvailableValue>>(prAvailable, availableValues());
        }
        // the available values as the host takes them
        IEnumerable<DriverEntityAvailableValue> availableValues()
        {
            // ToList evaluates now, so the property holds the values as they are at this call.
            return _available.Select(a => CPLLCIO.CreateAvailableValue(a, a)).ToList();
        }
        // establish command properties
        public override void establishProperties()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIValue.establishProperties({0})({1}): called with range:{2} available:{3}", Id, Owner, _range, _hasAvailable));

            base.establishProperties();

            addProperty<string>(prLabel);
            // The range and available properties are added before the value property, which refers
            // to them by name.
            if (_range != null) addProperty<DriverEntityValueRange>(prRange).Value = _range;
            if (_hasAvailable) addProperty<IEnumerable<DriverEntityAvailableValue>>(prAvailable).Value = availableValues();
            // The value is bound to the range and available lists only when those properties
            // exist.
            addProperty<T>(prValue, _range != null ? prRange : null, _hasAvailable ? prAvailable : null, true, Owner).Value = Value;
        }
        // establish command actions
        public override void establishActions()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIValue.establishActions({0})({1}): called with sequence:{2}", Id, Owner, hasSequence));

            // remove old sequence action
            removeAction(SequenceName);

            // The UI and sequences go through handleValue, so both respect isActive.
            addSetAction<T>(prValue, handleValue);
            // The sequence action gets the same units, range and available values as the value
            // property.
            if (hasSequence) addSequenceAction<T>(SequenceName, SequenceName, CPLLCSDKUIX.pValue, handleValue, Units, _range != null ? prRange : null, _hasAvailable ? prAvailable : null);
        }
        // handle a new value from the UI or a sequence
        protected virtual void handleValue(T value)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIValue.handleValue({0})({1}): called with value:{2} active:{3}", Id, Owner, value, isActive));

            // While inactive the value is dropped: not stored, saved, shown or passed to
            // listeners.
            if (!isActive) return;

            storeValue(value);

            // Raised after storing, so listeners already see the new Value.
            onValueChanged?.Invoke(value);
        }
        // store, save and show the value
        protected virtual void storeValue(T value)
        {
            Value = value;

            if (hasSave) storeSaved<T>(ioSave, value);

            setProperty<T>(prValue, value);
        }
        // set the value as the device reports it
        public void setValue(T value)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIValue.setValue({0})({1}): {2}", Id, Owner, value));

            // Stores without the active check and without onValueChanged, so a device report is
            // not passed back to listeners.
            storeValue(value);
        }
        // initialize properties
        public override void initializeUI()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIValue.initializeUI({0})({1}): {2} = {3}", Id, Owner, Label, Value));

            setProperty<string>(prLabel, Label);
            setProperty<T>(prValue, Value);
        }
        // initialize properties with a new label
        public void initializeUI(string label)
        {
            Label = label;
            initializeUI();
        }
        // update the UI
        public override void updateUI(bool visible = true, bool enabled = true)
        {
            // The value is pushed before base.updateUI sets visibility and enabled state.
            setProperty<T>(prValue, Value);

            base.updateUI(visible, enabled);
        }
    }
}
