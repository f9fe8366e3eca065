namespace SOLNOTEC.SDK.Extension
{
    using System;

    // This class defines a slider over a range, plain or segmented, on its own or within a control group
    public class CPLLCSDKExtensionUISlider<T> : CPLLCSDKExtensionUIValue<T>
    {
        protected string csFormat;          // the value format
        protected bool bUseSegmented;       // segmented slider
        protected bool bUseGroup = true;    // wrapped in its own control group

        // the initializer
        public CPLLCSDKExtensionUISlider(ICPLLCOwner owner, string type, int id, string units = null) : base(owner, type, id, "UI.SLIDER")
        {
            Units = units;
            // The format starts out equal to the units until Format is set separately.
            Format = units;
        }

        // accessors

        public string Format { get { return csFormat; } set { csFormat = value; } }
        public bool useSegmented { get { return bUseSegmented; } set { bUseSegmented = value; } }
        public bool useGroup { get { return bUseGroup; } set { bUseGroup = value; } }

        // the format property
        public string prFormat { get { return property(sfFormat); } }

        // the value of a number as T
        protected T fromDouble(double value)
        {
            // Convert.ChangeType throws for a T without IConvertible or for an out-of-range value.
            // For an integral T it rounds half to even, so 2.5 gives 2 and 3.5 gives 4.
            return (T)Convert.ChangeType(value, typeof(T));
        }
        // establish command attribute with the value saved at first
        public void establishAttributes(double value)
        {
            base.establishAttributes(fromDouble(value));
        }
        // set the value as the device reports it
        public void setValue(double value)
        {
            base.setValue(fromDouble(value));
        }
        // establish command properties
        public override void establishProperties()
        {
            base.establishProperties();

            addProperty<string>(prFormat);
        }
        // create UI fragment
        public override string createUI(int indent = 15)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUISlider.createUI({0})({1}): called with indent:{2} segmented:{3} group:{4}", Id, Owner, indent, useSegmented, useGroup));

            string slider =
                CPLLCSDKUIX.uiBeginOfLine(useSegmented ? "segmentedslider" : "slider", useGroup ? indent + 3 : indent) + CPLLCSDKUIX.uiId(Id) +
                CPLLCSDKUIX.uiLabel(prLabel) + CPLLCSDKUIX.uiSliderValue(prValue) + CPLLCSDKUIX.uiFormat(prFormat) +
                uiCommon() +
                CPLLCSDKUIX.uiEndofLine();

            // Without a group only the slider line is returned, at the plain indent.
            return useGroup ? CPLLCSDKUIX.uiControlGroupBegin(indent) + slider + CPLLCSDKUIX.uiControlGroupEnd(indent) : slider;
        }
        // initialize properties
        public override void initializeUI()
        {
            base.initializeUI();

            // Format is pushed on every initialization, so a later change to Format shows only
            // after the next initializeUI.
            setProperty<string>(prFormat, Format);
        }
    }
}
