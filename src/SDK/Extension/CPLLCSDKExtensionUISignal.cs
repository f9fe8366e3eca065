/*
 * Represents a numbered signal as a status button whose name comes from a configured string
 * attribute and whose on/off State is kept in a saved bool. A signal with a blank name counts as
 * unused and its button is made inactive. Raise, lower and a button press go through changeState,
 * which ignores inactive or unused signals, then persists and refreshes through setState and
 * raises onStateChanged. The raise and lower actions that the base class creates are removed
 * again, so state changes arrive only through these methods and the button.
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
	public class CPLLCSDKExtensionUISignal : CPLLCSDKExtensionUIStatusButton
	{
		public const string iconActive = "icRemoteButtonGreen";
		public const string iconInactive = "icRemoteButtonRed";

		public Action<bool> onStateChanged;

		private int _number;
		private string _signalName = string.Empty;
		private bool _state;

		/// <summary>
		/// The button descriptor's index is number minus 1, so signal 1 has index 0; the displayed
		/// name is formatted from the number.
		/// </summary>
		public CPLLCSDKExtensionUISignal(ICPLLCOwner owner, int id, int number) : base(owner, string.Format(ab.ka(843574242), number), id, new CPLLCSDKUIXButton() { index = number - 1, hasAction = true, hasNavigation = false, hasStatusIcon = true, uiText = ab.ka(843574174) })
		{
			setNumber(number);

			// No sequence action or event is created, and a press does not trigger the button
			// event.
			hasSequence = false;
			hasEvent = false;

			triggerOnPress = false;

			// A press flips the current State through changeState, so unused or inactive signals
			// ignore it.
			onButtonPressed = toggleSignal;
		}

		public int Number
		{
			get  { return _number; }
		}

		private void setNumber(int number) { _number = number; }

		public string SignalName
		{
			get { return _signalName; }
		}

		private void setSignalName(string name) { _signalName = name; }

		public bool State
		{
			get { return _state; }
		}

		private void storeState(bool state) { _state = state; }

		public bool isUsed
		{
			// Used means the trimmed configured name is non-empty.
			get { return !string.IsNullOrEmpty(SignalName); }
		}

		public string ioName { get { return string.Format(ab.ka(843574156), Number); } }
		public string ioSaved { get { return string.Format(ab.ka(843574194), Number); } }

		//----------------------------------------------------------------------------------------
		//	Entity Model
		//----------------------------------------------------------------------------------------

		public override void establishAttributes()
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843489651));

			// The name attribute starts empty, so a new signal is unused until a name is entered.
			getOwner().nd.addString(ioName, string.Format(ab.ka(843574242), Number), ab.ka(843573320), string.Empty, false, false);
			addSaved<bool>(ioSaved, false);
		}

		public override void retrieveAttributes()
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843464133));

			// The name is trimmed and null becomes empty, so a whitespace-only name also marks the
			// signal as unused.
			setSignalName(getOwner().nd.getString(ioName)?.Trim() ?? string.Empty);
			storeState(getSaved<bool>(ioSaved, false));

			Label = SignalName;
			// The configured name also becomes the button text, and the button is active only when
			// the signal is used.
			Value.text = SignalName;
			Value.active = isUsed;
		}

		public string caRaise { get { return string.Format(ab.ka(843574188), Number); } }
		public string caLower { get { return string.Format(ab.ka(843573342), Number); } }

		public override void establishActions()
		{
			onConsole?.Invoke(string.Format(ab.ka(843479634), Id, getName(), isUsed));

			// After the base actions are created, raise and lower are removed, so they cannot be
			// invoked as actions.
			base.establishActions();

			removeAction(caRaise);
			removeAction(caLower);
		}

		//----------------------------------------------------------------------------------------
		//	changes
		//----------------------------------------------------------------------------------------

		public void raise()
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843573488));
			changeState(true);
		}

		public void lower()
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843573478));
			changeState(false);
		}

		private void changeState(bool state)
		{
			onConsole?.Invoke(string.Format(ab.ka(843573396), Id, getName(), state, isActive, isUsed));
			// Inactive or unnamed signals ignore raise, lower and toggle.
			if (!isActive || !isUsed) { return; }

			setState(state);

			// The callback runs after the state is saved and the UI is refreshed.
			onStateChanged?.Invoke(state);
		}

		public override void initializeUI()
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843464581));
			// The refresh pushes the name, two values chosen by State, the button text, and
			// visibility based on isUsed.
			refresh();
		}

		/// <summary>
		/// Unlike changeState, this does not check isActive or isUsed and does not raise
		/// onStateChanged; it is meant for applying known state.
		/// </summary>
		public void setState(bool state)
		{
			onConsole?.Invoke(string.Format(ab.ka(843573427), Id, getName(), state));
			storeState(state);
			// The state is saved so retrieveAttributes restores it on the next load.
			storeSaved<bool>(ioSaved, state);
			refresh();
		}

		//----------------------------------------------------------------------------------------
		//	UI
		//----------------------------------------------------------------------------------------

		private void refresh()
		{
			//----------------------------
			//	refresh values
			//----------------------------

			updateUI(SignalName, State ? ab.ka(843478052) : ab.ka(843478068), State ? ab.ka(843573583) : ab.ka(843573591), Value.uiText, isUsed, true);
		}

		//----------------------------------------------------------------------------------------
		//	Events of Status Buttons
		//----------------------------------------------------------------------------------------

		private void toggleSignal()
		{
			//----------------------------
			//	toggle signal
			//----------------------------

			changeState(!State);
		}
	}
}
