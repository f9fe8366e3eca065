/*
 * Builds a value control with a fixed prefix that warns when more selectable entries are available
 * than a segmented slider is meant to show, then emits a label-and-value UI line. Property setup
 * is otherwise left to the base class.
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
	public class CPLLCSDKExtensionUISegmentedSlider<T> : CPLLCSDKExtensionUIValue<T>
	{
		/// <summary>
		/// Upper bound checked against the base class's _available list when properties are
		/// established.
		/// </summary>
		public const int maxSegments = 5;

		public CPLLCSDKExtensionUISegmentedSlider(ICPLLCOwner owner, string type, int id, string units = null) : base(owner, type, id, ab.ka(843574043))
		{
			//----------------------------------------------------------------------------------------
			//	constructor
			//----------------------------------------------------------------------------------------
			Units = units;
		}

		//----------------------------------------------------------------------------------------
		//	Entity Model
		//----------------------------------------------------------------------------------------

		public override void establishProperties()
		{
			onConsole?.Invoke(string.Format(ab.ka(843463743), Id, getName(), _available.Count));
			// Reports through onException with a null exception, then continues setting up all
			// entries anyway. For example, 7 entries produce the report and still register every
			// entry.
			if (_available.Count > maxSegments) { onException?.Invoke(string.Format(ab.ka(843574018), Id, getName(), _available.Count, maxSegments), null); }
			base.establishProperties();
		}

		//----------------------------------------------------------------------------------------
		//	UI
		//----------------------------------------------------------------------------------------

		public override string createUI(int indent = 15)
		{
			onConsole?.Invoke(string.Format(ab.ka(843463904), Id, getName(), indent));
			// Emits id, label and value between the begin and end markers, followed by the base
			// common attributes.
			return
				CPLLCSDKUIX.uiBeginOfLine(ab.ka(843574260), indent) +
				CPLLCSDKUIX.uiId(Id) +
				CPLLCSDKUIX.uiLabel(prLabel) +
				CPLLCSDKUIX.uiValue(prValue) +
				uiCommon() +
				CPLLCSDKUIX.uiEndofLine(true);
		}
	}
}
