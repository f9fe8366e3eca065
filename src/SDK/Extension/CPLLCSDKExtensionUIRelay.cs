/*
 * Presents an on/off relay as a group of two child button extensions (ids id and id+1) and keeps a
 * boolean Value that is persisted as a saved string and published as a bool state. Presses, the
 * toggle sequence action and the UI change action go through handlePress or toggle into the
 * private setValue as commands, while setFeedback enters it as feedback. When settings require
 * feedback only, a command sets isWaiting and leaves Value unchanged until feedback arrives.
 * lastIndex (0 unknown, 1 on, 2 off) makes triggerOn and triggerOff fire the child button events
 * only when the state changes, unless alwaysTrigger is set. Link must run before presses so the
 * children route to this relay, and establishEvents must run before any event is fired.
 */
using System;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
	public class CPLLCSDKExtensionUIRelay : CPLLCSDKExtensionUIBase
	{
		/// <summary>
		/// Two ids are consumed, one for each child button.
		/// </summary>
		public const int totalIDs = 2;

		/// <summary>
		/// Receives the current icon and feedback text after every accepted change, including
		/// feedback.
		/// </summary>
		public Action<string, string> onStateChanged;
		/// <summary>
		/// Raised only for commands, never for feedback.
		/// </summary>
		public Action<bool> onValueChanged;
		public Action onButtonPressed;

		private CPLLCSDKExtensionUIButton _buttonOn;
		private CPLLCSDKExtensionUIButton _buttonOff;

		private CPLLCSDKUIXButton _xOn;
		private CPLLCSDKUIXButton _xOff;

		private bool _value;
		/// <summary>
		/// True while a command is waiting for device feedback; it disables both buttons and
		/// changes the icon and feedback text.
		/// </summary>
		private bool _waiting;

		private bool _alwaysTrigger;
		private string _pageProperty;
		private bool _hasPage;
		/// <summary>
		/// Holds 0 before any state is known, 1 after on and 2 after off; trigger decisions compare
		/// against it.
		/// </summary>
		private int _lastIndex;
		/// <summary>
		/// Set during a command's batched update so the public setValue, reached through the entity
		/// model change, only stores the value and skips its passive trigger logic.
		/// </summary>
		private bool _suppressChanges;

		private bool _showsTile = true;

		public CPLLCSDKExtensionUIRelay(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int id, CPLLCSDKUIXButton on, CPLLCSDKUIXButton off, bool isList = false, bool alwaysTrigger = false)
		{
			//----------------------------------------------------------------------------------------
			//	constructor
			//----------------------------------------------------------------------------------------
			establishConfiguration(owner);
			establishConfiguration(device);
			establishConfiguration(settings);
			establishConfiguration(getSettings().coverType);
			establishConfiguration(id);
			establishConfiguration(isList);

			alwaysTriggers(alwaysTrigger);

			Prefix = ab.ka(843453950);

			On = on;
			Off = off;
			// The starting state comes from the device, not from saved data; retrieveAttributes
			// later replaces it with the saved value.
			Value = getDevice().isOn;

			// Set on both descriptors before the child buttons are built from them.
			On.noAttributes = true;
			Off.noAttributes = true;

			// triggerOnPress is false so a child press does not fire its own event directly; Link
			// routes the press to pressOn or pressOff, and triggerOn or triggerOff decides whether
			// the event fires.
			buttonOn(new CPLLCSDKExtensionUIButton(getOwner(), getName(), id, On) { triggerOnPress = false });
			buttonOff(new CPLLCSDKExtensionUIButton(getOwner(), getName(), id + 1, Off) { triggerOnPress = false });
		}

		public CPLLCSDKUIXButton On
		{
			get { return _xOn; }
			set { _xOn = value; }
		}

		public CPLLCSDKUIXButton Off
		{
			get { return _xOff; }
			set { _xOff = value; }
		}

		public bool Value
		{
			get { return _value; }
			set { _value = value; }
		}

		public bool isWaiting
		{
			get { return _waiting; }
			set { _waiting = value; }
		}

		public bool showsTile
		{
			get { return _showsTile; }
			set { _showsTile = value; }
		}

		private CPLLCSDKExtensionUIButton buttonOn() { return _buttonOn; }

		private void buttonOn(CPLLCSDKExtensionUIButton b) { _buttonOn = b; }

		private CPLLCSDKExtensionUIButton buttonOff() { return _buttonOff; }

		private void buttonOff(CPLLCSDKExtensionUIButton b) { _buttonOff = b; }

		private bool alwaysTriggers() { return _alwaysTrigger; }

		private void alwaysTriggers(bool b) { _alwaysTrigger = b; }

		private string pageProperty() { return _pageProperty; }

		private void pageProperty(string b) { _pageProperty = b; }

		private bool hasPage() { return _hasPage; }

		private void hasPage(bool b) { _hasPage = b; }

		private int lastIndex() { return _lastIndex; }

		private void lastIndex(int b) { _lastIndex = b; }

		private bool suppressChanges() { return _suppressChanges; }

		private void suppressChanges(bool b) { _suppressChanges = b; }

		/// <summary>
		/// Passive means there are no actions and no feedback actions, and clicks are consumed.
		/// </summary>
		private bool isPassive()
		{
			return !getSettings().hasActions && !getSettings().hasFeedbackActions && getSettings().eatClick;
		}

		/// <summary>
		/// All attribute and state keys are formatted from getVar(), so two relays with different
		/// vars never share keys.
		/// </summary>
		private string savedKey() { return string.Format(ab.ka(843453877), getVar()); }

		private string titleKey() { return string.Format(ab.ka(843453857), getVar()); }

		private string toggleActionKey() { return string.Format(ab.ka(843573855), getVar()); }

		private string stateKey() { return string.Format(ab.ka(843573832), getVar()); }

		private string iconKey(string state) { return string.Format(ab.ka(843573882), getVar(), state); }

		private string textKey(string state) { return string.Format(ab.ka(843573779), getVar(), state); }

		private string feedbackKey(string state) { return string.Format(ab.ka(843573768), getVar(), state); }

		public override string Name
		{
			get { return getName(); }
			set
			{
				// Renaming updates this control and both children, so their names stay in step.
				establishConfiguration(value);
				buttonOn().Name = value;
				buttonOff().Name = value;
			}
		}

		public string uiPage
		{
			set
			{
				// Stores the property name for the page subtitle; once set, initializeUI and
				// list-mode updateUI write the feedback text to it.
				pageProperty(CPLLCSDKUIX.uiPageSubTitle(value));
				hasPage(true);
			}
		}

		public string getLabel()
		{
			// Off text is shown whenever Value is false, including before any state has been
			// retrieved.
			if (!Value) { return Off.uiText; }
			return On.uiText;
		}

		public string getIcon()
		{
			if (!isWaiting)
			{
				if (!Value) { return Off.icon; }
				return On.icon;
			}

			// While waiting, a fixed icon replaces the state icon.
			return ab.ka(843463031);
		}

		public string getFB()
		{
			// While waiting, shows the feedback of the state being moved to, which is the opposite
			// of the current Value, between two fixed strings. For example, with Value false and
			// an on command pending, On.uiFeedback is shown.
			if (isWaiting) { return ab.ka(843455342) + (Value ? Off.uiFeedback : On.uiFeedback) + ab.ka(843503980); }
			if (!Value) { return Off.uiFeedback; }
			return On.uiFeedback;
		}

		//----------------------------------------------------------------------------------------
		//	Dispose
		//----------------------------------------------------------------------------------------

		public override void Dispose()
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843505821));
			// Null-conditional calls cover the case where the children were never created.
			buttonOn()?.Dispose();
			buttonOff()?.Dispose();
		}

		//----------------------------------------------------------------------------------------
		//	Setup
		//----------------------------------------------------------------------------------------

		public override void Link(bool isTesting = false)
		{
			onConsole?.Invoke(string.Format(ab.ka(843480155), Id, getName(), isTesting));
			base.Link(isTesting);

			// The children receive this relay's console and exception callbacks, and their presses
			// are redirected to pressOn and pressOff.
			buttonOn().onConsole = _onConsole;
			buttonOn().onException = onException;
			buttonOn().onButtonPressed = pressOn;

			buttonOff().onConsole = _onConsole;
			buttonOff().onException = onException;
			buttonOff().onButtonPressed = pressOff;
		}

		//----------------------------------------------------------------------------------------
		//	Entity Model
		//----------------------------------------------------------------------------------------

		public override void establishAttributes()
		{
			onConsole?.Invoke(string.Format(ab.ka(843489450), Id, getName(), getSettings().promptFields));

			// The saved slot is created before the promptFields check, so the value persists even
			// when no fields are prompted.
			addSaved<string>(savedKey(), ab.ka(843508704));

			if (!getSettings().promptFields) { return; }

			// List entries do not get their own title prompt.
			if (!getIsList())
			{
				var t = CPLLCIO.checkTranslation(getSettings().uiTitle);
				getOwner().nd.addString(titleKey(), ab.ka(843503631), ab.ka(843503654), t, true, false);
			}

			// Adds three prompted strings per state: icon, text and feedback, each defaulting to
			// the current descriptor value.
			getOwner().nd.addString(iconKey(ab.ka(843489823)), getName() + ab.ka(843508567) + On.uiText + ab.ka(843503869), ab.ka(843503841) + On.uiText, On.icon, true, false);
			getOwner().nd.addString(textKey(ab.ka(843489823)), getName() + ab.ka(843508567) + On.uiText + ab.ka(843503804), ab.ka(843503776) + On.uiText + ab.ka(843503939), On.uiText, true, false);
			getOwner().nd.addString(feedbackKey(ab.ka(843489823)), getName() + ab.ka(843508567) + On.uiText + ab.ka(843503980), ab.ka(843503900) + On.uiText, On.uiText, true, false);

			getOwner().nd.addString(iconKey(ab.ka(843489878)), getName() + ab.ka(843508567) + Off.uiText + ab.ka(843503869), ab.ka(843503841) + Off.uiText, Off.icon, true, false);
			getOwner().nd.addString(textKey(ab.ka(843489878)), getName() + ab.ka(843508567) + Off.uiText + ab.ka(843503804), ab.ka(843503776) + Off.uiText + ab.ka(843503939), Off.uiText, true, false);
			getOwner().nd.addString(feedbackKey(ab.ka(843489878)), getName() + ab.ka(843508567) + Off.uiText + ab.ka(843503980), ab.ka(843503900) + Off.uiText, Off.uiText, true, false);
		}

		public override void retrieveAttributes()
		{
			// Value becomes true only when the saved string matches the on marker; a missing or
			// any other value gives false. The state is republished straight away.
			Value = getSaved<string>(savedKey(), ab.ka(843508704)) == ab.ka(843508714);
			setState<bool>(stateKey(), Value);

			onConsole?.Invoke(string.Format(ab.ka(843452357), Id, getName(), Value, getSettings().promptFields));

			if (!getSettings().promptFields) { return; }

			if (!getIsList())
			{
				// When prompting is enabled, the prompted strings replace the constructor
				// descriptors, which affects later labels, icons and feedback.
				getSettings().uiTitle = getOwner().nd.getString(titleKey());
			}

			On.icon = getOwner().nd.getString(iconKey(ab.ka(843489823)));
			On.uiText = getOwner().nd.getString(textKey(ab.ka(843489823)));
			On.uiFeedback = getOwner().nd.getString(feedbackKey(ab.ka(843489823)));
			// Moving text mirrors the feedback text and text mirrors the UI text, so each state's
			// descriptor stays consistent.
			On.uiMoving = On.uiFeedback;
			On.text = On.uiText;

			Off.icon = getOwner().nd.getString(iconKey(ab.ka(843489878)));
			Off.uiText = getOwner().nd.getString(textKey(ab.ka(843489878)));
			Off.uiFeedback = getOwner().nd.getString(feedbackKey(ab.ka(843489878)));
			Off.uiMoving = Off.uiFeedback;
			Off.text = Off.uiText;
		}

		public override void establishProperties()
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843489546));

			buttonOn().establishProperties();
			buttonOff().establishProperties();

			// The boolean state is registered only outside lists, with the current Value as its
			// starting value.
			if (!getIsList()) { addState<bool>(stateKey(), friendlyName(getName(), ab.ka(843464468)), Value, null); }
		}

		public override void establishActions()
		{
			onConsole?.Invoke(string.Format(ab.ka(843479634), Id, getName(), getSettings().hasActions));

			// The children do not use plain press actions, and they get sequence actions only when
			// the settings allow actions.
			buttonOn().usePress = false;
			buttonOn().hasSequence = getSettings().hasActions;
			buttonOn().establishActions();

			buttonOff().usePress = false;
			buttonOff().hasSequence = getSettings().hasActions;
			buttonOff().establishActions();

			// The toggle action is removed first, so repeated calls do not duplicate it and it
			// disappears when actions are turned off.
			removeAction(toggleActionKey());

			if (getSettings().hasActions)
			{
				addSequenceAction(toggleActionKey(), friendlyName(getName(), ab.ka(843489994)), pressToggle);
			}

			addUIAction(ab.ka(843495481), handleUIChange);
		}

		private void handleUIChange()
		{
			onConsole?.Invoke(string.Format(ab.ka(843573793), Id, getName(), getSettings().hasClick, getSettings().eatClick));

			// A UI click toggles only when clicks are enabled, not consumed and not protected by a
			// pin.
			if (!getSettings().hasClick || getSettings().eatClick || getSettings().hasPin) { return; }

			toggle();
		}

		protected virtual void handlePress(bool state)
		{
			onConsole?.Invoke(string.Format(ab.ka(843462282), Id, getName(), state));
			// An inactive relay ignores presses; onButtonPressed fires before the value changes.
			if (!isActive) { return; }

			//--------------------------------------------------------------------------
			//	internal (UI)
			//--------------------------------------------------------------------------

			onButtonPressed?.Invoke();
			setValue(state, false);
		}

		public void toggle()
		{
			onConsole?.Invoke(string.Format(ab.ka(843573954), Id, getName(), Value));
			if (!isActive) { return; }

			//--------------------------------------------------------------------------
			//	internal (UI)
			//--------------------------------------------------------------------------

			onButtonPressed?.Invoke();
			setValue(!Value, false);
		}

		/// <summary>
		/// Unlike toggle, this does not raise onButtonPressed; the isActive check happens inside
		/// the private setValue.
		/// </summary>
		public void command(bool state)
		{
			onConsole?.Invoke(string.Format(ab.ka(843454677), Id, getName(), state));
			setValue(state, false);
		}

		public void setFeedback(bool state)
		{
			onConsole?.Invoke(string.Format(ab.ka(843454670), Id, getName(), state));
			setValue(state, true);
		}

		public void setValue(bool state)
		{
			//--------------------------------------------------------------------------
			//	entity model ui action "Change"
			//--------------------------------------------------------------------------

			onConsole?.Invoke(string.Format(ab.ka(843573988), Id, getName(), state, isWaiting));

			// A change arriving while a command is pending is treated as device feedback, which
			// clears the waiting state.
			if (isWaiting) 
			{ 
				setValue(state, true); 
				return; 
			}

			// The value is stored before the suppression check, so even suppressed changes update
			// Value, the saved slot and the state.
			storeValue(state);

			if (suppressChanges()) { return; }

			// The index mapping matches lastIndex: on is 1 and off is 2.
			var index = state ? 1 : 2;

			// In passive mode the first value, a repeated value or an inactive relay is only
			// recorded. A different value while active fires the matching trigger. For example,
			// with lastIndex 2 and state true, triggerOn runs, the event fires because 2 is not 1,
			// and lastIndex becomes 1.
			if (isPassive())
			{
				//----------------------------------------------------------------------------------------
				//	if new value is different and this is active, then perform action of new value
				//----------------------------------------------------------------------------------------

				if (lastIndex() == 0 || lastIndex() == index || !isActive) { lastIndex(index); }
				else
				{
					if (state) { triggerOn(); } else { triggerOff(); }
				}
			}
			else
			{
				//----------------------------------------------------------------------------------------
				//	just save new index
				//----------------------------------------------------------------------------------------

				lastIndex(index);
			}
		}

		//----------------------------------------------------------------------------------------
		//	<param name="state">native value</param>
		//----------------------------------------------------------------------------------------

		private void setValue(bool state, bool isFeedback)
		{
			try
			{
				onConsole?.Invoke(string.Format(ab.ka(843573892), Id, getName(), state, isFeedback, getSettings().useOnlyFeedback));

				// Inactive relays ignore both commands and feedback.
				if (!isActive) { return; }

				//--------------------------------------------------------------------------
				//	disable 'changed' event detection while synchronizing updates
				//--------------------------------------------------------------------------

				var wasSuppressed = suppressChanges();
				// The earlier flag is restored in the finally block, so a nested call cannot clear
				// an outer suppression and an exception cannot leave it set.
				if (!isFeedback) { suppressChanges(true); }
				try
				{
					// The batch groups the state, button and tile property writes into one update.
					using (getOwner().Base.PropertyChangeTracker.StartBatchedUpdate(false))
					{
						// Only a command under useOnlyFeedback waits. For example, command(true)
						// sets isWaiting and keeps Value false, and a later setFeedback(true)
						// clears isWaiting and stores true.
						isWaiting = getSettings().useOnlyFeedback && !isFeedback;
						if (!isWaiting) { storeValue(state); }

						updateUI(true, true);

						onStateChanged?.Invoke(getIcon(), getFB());

						if (!isFeedback) { onValueChanged?.Invoke(state); }
					}
				}
				finally
				{
					suppressChanges(wasSuppressed);
				}

				// Triggers run after the batch and after suppression is restored, and they use the
				// requested state even while waiting.
				if (state) { triggerOn(); } else { triggerOff(); }
			}
			catch (Exception ex) { onException?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843454792), ex); }
		}

		private void storeValue(bool state)
		{
			onConsole?.Invoke(string.Format(ab.ka(843454820), Id, getName(), state));
			Value = state;
			// One change updates Value, the saved string used by retrieveAttributes and the
			// published state together.
			storeSaved<string>(savedKey(), Value ? ab.ka(843508714) : ab.ka(843508704));
			setState<bool>(stateKey(), Value);
		}

		//----------------------------------------------------------------------------------------
		//	Events of Status Buttons
		//----------------------------------------------------------------------------------------

		public override void establishEvents()
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843489778));

			// setEventsReady is called last; until then triggerOn and triggerOff only update
			// lastIndex.
			buttonOn().usePressed = false;
			buttonOn().establishEvents();
			buttonOff().usePressed = false;
			buttonOff().establishEvents();

			setEventsReady(true);
		}

		private void triggerOn()
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843573933));

			//--------------------------------------------------------------------------
			//	execute only on index changes, unless always triggered
			//--------------------------------------------------------------------------

			if (lastIndex() != 1 || alwaysTriggers())
			{
				//--------------------------------------------------------------------------
				//	execute event
				//--------------------------------------------------------------------------

				if (eventsReady()) { buttonOn().triggerEvent(); }
			}

			// lastIndex is updated whether or not the event fired, so the next identical state is
			// skipped.
			lastIndex(1);
		}

		private void triggerOff()
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843574111));

			//--------------------------------------------------------------------------
			//	execute only on index changes, unless always triggered
			//--------------------------------------------------------------------------

			if (lastIndex() != 2 || alwaysTriggers())
			{
				//--------------------------------------------------------------------------
				//	execute event
				//--------------------------------------------------------------------------

				if (eventsReady()) { buttonOff().triggerEvent(); }
			}

			lastIndex(2);
		}

		//----------------------------------------------------------------------------------------
		//	UI
		//----------------------------------------------------------------------------------------

		public override string createUI(int indent = 15)
		{
			onConsole?.Invoke(string.Format(ab.ka(843463904), Id, getName(), indent));
			// Both child button lines are nested three columns deeper inside a button group.
			return
				CPLLCSDKUIX.uiButtonGroupBegin(indent) +
				buttonOn().createUI(indent + 3) +
				buttonOff().createUI(indent + 3) +
				CPLLCSDKUIX.uiButtonGroupEnd(indent);
		}

		public override void initializeUI()
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843463848) + On.text + ab.ka(843508750) + Off.text);

			// The tile title is written only when the relay shows a tile.
			if (showsTile)
			{
				this.setProperty<string>(ab.ka(843490444), getSettings().uiTitle);
			}

			//--------------------------------------------------------------------------
			//	initialize label/text
			//--------------------------------------------------------------------------

			buttonOn().initializeUI();
			buttonOff().initializeUI();

			//--------------------------------------------------------------------------
			//	initialize data/run-time properties not stored in Entity Model
			//--------------------------------------------------------------------------

			if (hasPage()) { this.setProperty<string>(pageProperty(), getFB()); }

			// Marks setup as done so updateUI stops calling initializeUI.
			initializeUICompleted(true);
		}

		public override void updateUI(bool visible = true, bool enabled = true)
		{
			onConsole?.Invoke(string.Format(ab.ka(843464624), Id, getName(), Value, getSettings().uiTitle));
			if (!isInitializeUICompleted()) { initializeUI(); }

			// Visibility follows each descriptor's active flag. Each button is enabled only when
			// not waiting and pressing it would change the state, so On is enabled only while off
			// and Off only while on.
			buttonOn().updateUI(On.active, !isWaiting && !Value);

			buttonOff().updateUI(Off.active, !isWaiting && Value);

			// In a list, the page subtitle carries the feedback; otherwise the tile title is
			// refreshed.
			if (getIsList())
			{
				if (hasPage()) { this.setProperty<string>(pageProperty(), getFB()); }
			}
			else
			{
				if (showsTile)
				{
					this.setProperty<string>(ab.ka(843490444), getSettings().uiTitle);
				}
			}

			// Without a tile, the icon and feedback properties are not written.
			if (!showsTile) { return; }

			this.setProperty<string>(ab.ka(843490463), getIcon());
			this.setProperty<string>(ab.ka(843490492), getFB());
			this.setProperty<string>(ab.ka(843490479), getFB());
		}

		private void pressOn() { handlePress(true); }
		private void pressOff() { handlePress(false); }
		/// <summary>
		/// The toggle sequence action asks for the opposite of the current Value through the same
		/// press path.
		/// </summary>
		private void pressToggle() { handlePress(!Value); }
	}
}
