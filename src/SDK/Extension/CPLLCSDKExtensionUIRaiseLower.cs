/*
 * Extends the generic value control with a format string that is published as an extra
 * entity-model property and UI attribute. The constructor hands the base a fixed prefix and then
 * sets units and the format, which defaults to "%s". establishProperties and initializeUI each run
 * the base logic first and then add or push the format property. setFormat updates the stored
 * format and pushes it immediately.
 */
namespace SOLNOTEC.SDK.Extension
{
	public class CPLLCSDKExtensionUIRaiseLower<T> : CPLLCSDKExtensionUIValue<T>
	{
		private string _format = ab.ka(843482421);

		public CPLLCSDKExtensionUIRaiseLower(ICPLLCOwner owner, string type, int id, string units = null, string format = "%s") : base(owner, type, id, ab.ka(843453950))
		{
			//----------------------------------------------------------------------------------------
			//	constructor
			//----------------------------------------------------------------------------------------
			Units = units;
			// This overwrites the field initializer, so the format actually used comes from the
			// constructor argument; a null argument stores null.
			Format = format;
		}

		public string Format
		{
			get { return _format; }
			set { _format = value; }
		}

		public string prFormat { get { return pr(ab.ka(843508680)); } }

		//----------------------------------------------------------------------------------------
		//	Entity Model
		//----------------------------------------------------------------------------------------

		public override void establishProperties()
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843489546));

			base.establishProperties();
			// Added after the base properties, so the label and value properties already exist
			// when the format property joins them.
			addProperty<string>(prFormat);
		}

		//----------------------------------------------------------------------------------------
		//	UI
		//----------------------------------------------------------------------------------------

		public override string createUI(int indent = 15)
		{
			onConsole?.Invoke(string.Format(ab.ka(843463904), Id, getName(), indent));
			// Emits id, label, value and format between the begin and end markers, followed by the
			// base common attributes.
			return
				CPLLCSDKUIX.uiBeginOfLine(ab.ka(843453921), indent) +
				CPLLCSDKUIX.uiId(Id) +
				CPLLCSDKUIX.uiLabel(prLabel) +
				CPLLCSDKUIX.uiValue(prValue) +
				CPLLCSDKUIX.uiFormat(prFormat) +
				uiCommon() +
				CPLLCSDKUIX.uiEndofLine(true);
		}

		public override void initializeUI()
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843463848) + Format);
			base.initializeUI();
			// The format is pushed after the base values, so base.initializeUI must not depend on
			// it.
			this.setProperty<string>(prFormat, Format);
		}

		public void setFormat(string format)
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843453848) + format);
			Format = format;
			this.setProperty<string>(prFormat, Format);
		}
	}
}
