/*
 * Shows a label over one to three text lines. The label and lines are kept in fields, and
 * initializeUI writes them to their properties; setText replaces them and then calls initializeUI,
 * so each change is pushed at once. Only the lines up to Lines get properties and UI entries.
 */
using System;

namespace SOLNOTEC.SDK.Extension
{
	public class CPLLCSDKExtensionUITextDisplay : CPLLCSDKExtensionUIBase
	{
		public const int totalIDs = 1;

		private string _label;
		private int _lines;

		/// <summary>
		/// Always three slots whatever Lines is, so setText and initializeUI can index all of them.
		/// </summary>
		private string[] _text = new string[3] { string.Empty, string.Empty, string.Empty };

		public CPLLCSDKExtensionUITextDisplay(ICPLLCOwner owner, string type, int id, int lines = 1)
		{
			//--------------------------------------------------------------------------
			//	constructor
			//--------------------------------------------------------------------------
			establishConfiguration(owner);
			establishConfiguration(type);
			establishConfiguration(id);

			Prefix = "Text";

			Label = type;
			// Clamped to 1 to 3: 0 gives 1, 5 gives 3, 2 stays 2.
			_lines = Math.Max(1, Math.Min(lines, 3));
		}

		public string Label
		{
			get { return _label; }
			set { _label = value; }
		}

		public int Lines
		{
			get { return _lines; }
		}

		/// <summary>
		/// Returns the array itself, so a caller's writes change what the next initializeUI sends.
		/// </summary>
		public string[] Text
		{
			get { return _text; }
		}

		public string prLabel { get { return pr(sfLabel); } }
		public string prLine1 { get { return pr(sfLine1); } }
		public string prLine2 { get { return pr(sfLine2); } }
		public string prLine3 { get { return pr(sfLine3); } }

		//----------------------------------------------------------------------------------------
		//	Entity Model
		//----------------------------------------------------------------------------------------

		public override void establishProperties()
		{
			onConsole?.Invoke(Id + ": " + getName() + ", Establish properties, lines " + Lines);

			base.establishProperties();

			addProperty<string>(prLabel);
			addProperty<string>(prLine1);
			if (Lines > 1) { addProperty<string>(prLine2); }
			if (Lines > 2) { addProperty<string>(prLine3); }
		}

		//---------------------------------------------------------------------------------
		//	UI
		//---------------------------------------------------------------------------------

		public override string createUI(int indent = 15)
		{
			onConsole?.Invoke(string.Format("{0}: {1}, Create UI, indent: {2} ...", Id, getName(), indent));
			return
				CPLLCSDKUIX.uiBeginOfLine("textdisplay", indent) +
				CPLLCSDKUIX.uiId(Id) +
				CPLLCSDKUIX.uiLabel(prLabel) +
				CPLLCSDKUIX.uiLine1Label(prLine1) +
				(Lines > 1 ? CPLLCSDKUIX.uiLine2Label(prLine2) : string.Empty) +
				(Lines > 2 ? CPLLCSDKUIX.uiLine3Label(prLine3) : string.Empty) +
				uiCommon() +
				CPLLCSDKUIX.uiEndofLine(true);
		}

		public override void initializeUI()
		{
			onConsole?.Invoke(Id + ": " + getName() + ", Initialize UI " + Label);
			this.setProperty<string>(prLabel, Label);
			this.setProperty<string>(prLine1, Text[0]);
			this.setProperty<string>(prLine2, Text[1]);
			this.setProperty<string>(prLine3, Text[2]);
		}

		public void setText(string label, string line1, string line2 = "", string line3 = "")
		{
			onConsole?.Invoke(Id + ": " + getName() + ", Set text " + label + " | " + line1 + " | " + line2 + " | " + line3);
			Label = label;
			// Null lines become "", and lines left out of the call are cleared to "".
			Text[0] = line1 ?? string.Empty;
			Text[1] = line2 ?? string.Empty;
			Text[2] = line3 ?? string.Empty;
			// Reuses initializeUI to push the new label and all three lines.
			initializeUI();
		}
	}
}
