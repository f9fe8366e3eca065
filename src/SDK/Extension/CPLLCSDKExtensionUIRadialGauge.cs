/*
 * Holds a generic gauge value between a fixed minimum and maximum, along with a label, up to three
 * text lines and an optional fill color, and publishes them as entity-model properties and as one
 * UI description line. The constructor clamps the line count to 1–3 and starts the value at the
 * minimum. establishProperties and createUI apply the same conditions on Lines and FillColor, so
 * both must see the same settings, and FillColor must be set before they run for the color
 * property to exist. initializeUI pushes every stored value to its property. Each set method
 * updates its field first and then pushes that single property.
 */
using System;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
	public class CPLLCSDKExtensionUIRadialGauge<T> : CPLLCSDKExtensionUIBase
	{
		/// <summary>
		/// The control occupies a single id, unlike controls built from several child buttons.
		/// </summary>
		public const int totalIDs = 1;

		public const string colorDarkGray = "#DarkGray";
		public const string colorMidGray = "#MidGray";
		public const string colorBlue = "#Blue";
		public const string colorLightBlue = "#LightBlue";
		public const string colorRed = "#Red";
		public const string colorGreen = "#Green";
		public const string colorOrange = "#Orange";
		public const string colorPurple = "#Purple";
		public const string colorPink = "#Pink";
		public const string colorYellow = "#Yellow";

		private T _value;
		private T _minimum;
		private T _maximum;
		private string _label;
		private int _lines;

		private string _color = string.Empty;

		/// <summary>
		/// Always three entries whatever Lines is, so Text[0..2] can be read and written without
		/// bounds checks against Lines.
		/// </summary>
		private string[] _text = new string[3] { string.Empty, string.Empty, string.Empty };

		public CPLLCSDKExtensionUIRadialGauge(ICPLLCOwner owner, string type, int id, T minimum, T maximum, int lines = 1)
		{
			//--------------------------------------------------------------------------
			//	constructor
			//--------------------------------------------------------------------------
			establishConfiguration(owner);
			establishConfiguration(type);
			establishConfiguration(id);

			// The prefix is set before any pr... name is read, because those property names are
			// built through pr().
			Prefix = ab.ka(843453769);

			// The label starts as the type string passed in and can be replaced later through
			// Label or setLabel.
			Label = type;
			storeMinimum(minimum);
			storeMaximum(maximum);
			// A new gauge reads as its minimum until setValue is called.
			storeValue(minimum);
			// Clamps the requested line count into 1..3, so 0 or a negative count becomes 1 and 5
			// becomes 3.
			storeLines(Math.Max(1, Math.Min(lines, 3)));
		}

		public T Value
		{
			get { return _value; }
		}

		private void storeValue(T b) { _value = b; }

		public T Minimum
		{
			get { return _minimum; }
		}

		private void storeMinimum(T b) { _minimum = b; }

		public T Maximum
		{
			get { return _maximum; }
		}

		private void storeMaximum(T b) { _maximum = b; }

		public string Label
		{
			get { return _label; }
			set { _label = value; }
		}

		public int Lines
		{
			get { return _lines; }
		}

		private void storeLines(int b) { _lines = b; }

		public string FillColor
		{
			get { return _color; }
			set { _color = value; }
		}

		public string[] Text
		{
			// Returns the live array, so writing an element directly changes the stored text
			// without pushing the line properties; setLines does both.
			get { return _text; }
		}

		private void storeText(string[] b) { _text = b; }

		public string prLabel { get { return pr(ab.ka(843464436)); } }
		public string prValue { get { return pr(ab.ka(843469544)); } }
		public string prRange { get { return pr(ab.ka(843486384)); } }
		public string prLine1 { get { return pr(ab.ka(843499599)); } }
		public string prLine2 { get { return pr(ab.ka(843499639)); } }
		public string prLine3 { get { return pr(ab.ka(843453808)); } }
		public string prColor { get { return pr(ab.ka(843508720)); } }

		public override void Dispose()
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843505821));
		}

		//----------------------------------------------------------------------------------------
		//	Entity Model
		//----------------------------------------------------------------------------------------

		public override void establishProperties()
		{
			onConsole?.Invoke(string.Format(ab.ka(843450198), Id, getName(), Minimum, Maximum, Lines));

			base.establishProperties();

			addProperty<string>(prLabel);

			// For double the range uses a 0.1 step; any other T is converted to Int64 with a step
			// of 1. For example, int 0..100 gives the range 0..100 step 1. A T that
			// Convert.ToInt64 cannot handle throws here.
			var range = typeof(T) == typeof(double) ?
				new DriverEntityValueRange(Convert.ToDouble(Minimum), Convert.ToDouble(Maximum), 0.1) :
				new DriverEntityValueRange(Convert.ToInt64(Minimum), Convert.ToInt64(Maximum), 1);

			// The range property is added and given its value before the value property that
			// references it.
			addProperty<DriverEntityValueRange>(prRange).Value = range;
			// The value property is registered with prRange passed alongside it, so it takes the
			// range just assigned.
			addProperty<T>(prValue, prRange, null, true, getName());

			addProperty<string>(prLine1);
			if (Lines > 1) { addProperty<string>(prLine2); }
			if (Lines > 2) { addProperty<string>(prLine3); }
			// The color property is created only if FillColor is non-empty at the moment
			// properties are established.
			if (!string.IsNullOrEmpty(FillColor)) { addProperty<string>(prColor); }
		}

		//---------------------------------------------------------------------------------
		//	UI
		//---------------------------------------------------------------------------------

		public override string createUI(int indent = 15)
		{
			onConsole?.Invoke(string.Format(ab.ka(843463904), Id, getName(), indent));
			// Builds the UI line in a fixed order: id, label, radial value, line labels, optional
			// fill color, the common attributes, then the end of line.
			return
				CPLLCSDKUIX.uiBeginOfLine(ab.ka(843453816), indent) +
				CPLLCSDKUIX.uiId(Id) +
				CPLLCSDKUIX.uiLabel(prLabel) +
				CPLLCSDKUIX.uiRadialValue(prValue) +
				CPLLCSDKUIX.uiLine1Label(prLine1) +
				(Lines > 1 ? CPLLCSDKUIX.uiLine2Label(prLine2) : string.Empty) +
				(Lines > 2 ? CPLLCSDKUIX.uiLine3Label(prLine3) : string.Empty) +
				(!string.IsNullOrEmpty(FillColor) ? CPLLCSDKUIX.uiGaugeFillColor(prColor) : string.Empty) +
				uiCommon() +
				CPLLCSDKUIX.uiEndofLine(true);
		}

		public override void initializeUI()
		{
			onConsole?.Invoke(string.Format(ab.ka(843453802), Id, getName(), Label, Value));
			// Pushes the cached label, value, all three text entries and the color so the UI
			// matches the stored state after setup.
			this.setProperty<string>(prLabel, Label);
			this.setProperty<T>(prValue, Value);
			this.setProperty<string>(prLine1, Text[0]);
			this.setProperty<string>(prLine2, Text[1]);
			this.setProperty<string>(prLine3, Text[2]);
			this.setProperty<string>(prColor, FillColor);
		}

		public void setLabel(string label)
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843462561) + label);
			Label = label;
			// The field is stored before the property is pushed, so Label and the UI agree after
			// the call.
			this.setProperty<string>(prLabel, Label);
		}

		public void setValue(T value)
		{
			onConsole?.Invoke(string.Format(ab.ka(843453744), Id, getName(), value));
			storeValue(value);
			this.setProperty<T>(prValue, Value);
		}

		public void setLines(string line1, string line2 = "", string line3 = "")
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843453910) + line1 + ab.ka(843508750) + line2 + ab.ka(843508750) + line3);
			// Null arguments become empty strings, so Text never holds null; omitted lines clear
			// any earlier text.
			Text[0] = line1 ?? string.Empty;
			Text[1] = line2 ?? string.Empty;
			Text[2] = line3 ?? string.Empty;
			// All three line properties are pushed even when Lines is smaller.
			this.setProperty<string>(prLine1, Text[0]);
			this.setProperty<string>(prLine2, Text[1]);
			this.setProperty<string>(prLine3, Text[2]);
		}

		public void setFillColor(string color)
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843453888) + color);
			FillColor = color;
			this.setProperty<string>(prColor, FillColor);
		}
	}
}
