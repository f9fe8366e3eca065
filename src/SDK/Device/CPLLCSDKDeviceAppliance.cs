/*
 * Presents one appliance as a driver extension. The constructor turns the appliance's settings,
 * commands, programs and modes into UI controls, each with a fixed index range. Link then wires
 * control callbacks back into device calls such as setSetting, setMode and setCommand. The host
 * calls establishAttributes, establishProperties, establishActions and establishEvents to register
 * those controls and events with the owner. After that, update and updateUI push device state into
 * owner properties, status lines and enable flags, and fire the paired change events. alert
 * triggers per-alert events built from the device's alert names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
	public class CPLLCSDKDeviceAppliance : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
	{
		public Action<string, Exception> onException;

		/// <summary>
		/// The getter hands back the stored delegate only while the owner is testing, or when no
		/// owner is set; otherwise it returns null, so every onConsole?.Invoke here does nothing.
		/// Child controls are given _onConsole directly in Link, so they are not gated this way.
		/// </summary>
		public Action<string> onConsole { get { return ownerExtension?.isTesting ?? true ? _onConsole : null; } set { _onConsole = value; } }

		/// <summary>
		/// Invoked inside establishAttributes after every built-in control has added its attributes
		/// and before endExtension, so extra attributes join the same batch.
		/// </summary>
		public Action addAttributes;

		#region alerts        
		/// <summary>
		/// Fixed names of the built-in cycle, door and connectivity events; establishEvents removes
		/// and re-creates them. ceSetting and ceAlert are only prefixes for names built by
		/// settingEventName and alertEventName.
		/// </summary>
		public const string ceStarted = "ceCycleStarted";
		public const string ceEnded = "ceCycleEnded";
		public const string cePaused = "ceCyclePaused";
		public const string ceResumed = "ceCycleResumed";
		public const string ceFinished = "ceCycleFinished";
		public const string ceUnloaded = "ceLoadRemoved";
		public const string ceDoorOpened = "ceDoorOpened";
		public const string ceDoorClosed = "ceDoorClosed";
		public const string ceOffline = "ceOffline";
		public const string ceOnline = "ceOnline";
		public const string ceAlert = "ceAlert";
		public const string ceSetting = "ceSet";
		#endregion        

		#region public
		/// <summary>
		/// Index layout used below: enable/disable 0, screen 10, pin 20, program dropdown 30,
		/// start/stop 40 and 41, command buttons 42-47, mode dropdowns 50-59, toggles 60-69,
		/// sliders 70-79, status text 100. The Take limits keep each group inside its range, so the
		/// ranges never overlap.
		/// </summary>
		public CPLLCSDKDeviceAppliance(ICPLLCOwner owner, SOLNOTECApplianceDevice device)
		{
			try
			{
				SOLNOTECApplianceDevice = device;
				ownerExtension = owner;
				settings = owner.Settings;

				// With no enable/disable control the field stays null, and every later check reads
				// it as enabled through the "?.State ?? true" pattern.
				if (settings.hasEnableDisable)
					enableDisableExtension = new CPLLCSDKExtensionUIEnableDisable(ownerExtension, "EnableDisable", 0);

				screenExtension = new CPLLCSDKExtensionUIScreen(ownerExtension, SOLNOTECApplianceDevice, settings, 10);
				pinExtension = new CPLLCSDKExtensionUIPinCode(ownerExtension, SOLNOTECApplianceDevice, settings, 20);

				startButton = BuildSoftButton(40, "Start", "Button_Play");
				stopButton = BuildSoftButton(41, "Stop", "Button_Stop");
				textExtension = new CPLLCSDKExtensionUITextList(ownerExtension, "Status", 100, 20, false, false);

				var toggleIndex = 60;
				// Only the first ten boolean settings get switches. This keeps indices within
				// 60-69 so they stop short of the slider range at 70.
				foreach (var setting in SOLNOTECApplianceDevice.settings.Where(s => s.isBooleanSwitch).Take(10))
				{
					stoggles.Add(new ToggleItem
					{
						Setting = setting,
						UI = new CPLLCSDKExtensionUIToggleSwitch(ownerExtension, setting.name, toggleIndex++, "On", "Off") { hasSequence = true, hasSave = false }
					});
				}

				var sliderIndex = 70;
				foreach (var setting in SOLNOTECApplianceDevice.settings.Where(s => s.isNumeric).Take(10))
				{
					// Units are appended to the label, so a setting "Temperature" with units "°F"
					// becomes "Temperature °F" and its sequence "Set Temperature °F".
					var sliderName = string.IsNullOrEmpty(setting.units) ? setting.name : setting.name + " " + setting.units;

					var slider = new CPLLCSDKExtensionUISlider<double>(ownerExtension, sliderName, sliderIndex++, string.Empty)
					{
						SequenceName = $"Set {sliderName}",
						hasSave = false,
						useGroup = false,
					};

					// A step of zero or less is sent to the UI as 1.0. The SliderItem below keeps
					// the raw step so updateAvailabilityMetadata compares like with like.
					slider.setRange(setting.min, setting.max, setting.step > 0.0 ? setting.step : 1.0);

					sliders.Add(new SliderItem
					{
						Setting = setting,
						UI = slider,
						sliderName = sliderName,
						min = setting.min,
						max = setting.max,
						step = setting.step
					});
				}

				var buttonIndex = 42;
				// At most six commands flagged for the UI become buttons, giving indices 42-47 and
				// stopping before the mode range at 50. A command without an icon falls back to
				// "Button_Play".
				foreach (var cmd in SOLNOTECApplianceDevice.commands.Where(c => c.uiPreference).Take(6))
				{
					buttons.Add(new CommandItem
					{
						Command = cmd,
						UI = BuildSoftButton(buttonIndex++,
											 cmd.name,
											 string.IsNullOrEmpty(cmd.icon) ? "Button_Play" : cmd.icon)
					});
				}

				// ---------------------------------------------------------------------------
				// DropDown
				// ---------------------------------------------------------------------------
				if (SOLNOTECApplianceDevice.programs.Count > 0)
				{
					// The program dropdown exists only when the device lists at least one program.
					// Later code reaches it through ddProgram?. for that reason.
					ddProgram = new CPLLCSDKExtensionUIDropDown(ownerExtension, "Program", 30, settings)
					{
						SequenceName = "Set Program",
						hasChoiceEvents = true,
						hasSave = false
					};
				}

				// Mode dropdowns take indices 50-59. Their choice lists are filled later, in
				// establishProperties.
				var ddModeIndex = 50;
				foreach (var mode in SOLNOTECApplianceDevice.modes.Where(m => m.uiPreference).Take(10))
				{
					modes.Add(new ModeItem
					{
						Mode = mode,
						UI = new CPLLCSDKExtensionUIDropDown(ownerExtension,
															 mode.name,
															 ddModeIndex++, settings)
						{
							SequenceName = $"Set {mode.name}",
							hasChoiceEvents = true,
							hasSave = false
						}
					});
				}
			}
			catch (Exception ex)
			{
				// The exception is reported and then rethrown, so a bad configuration aborts
				// construction instead of leaving a half-built object.
				onException?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice?.Name}:  Exception trapped in constructor.  Check your configuration data.", ex);
				throw;
			}
		}

		#region Internal Properties and Methods

		/// <summary>
		/// The appliance model that every control reads from and writes commands to.
		/// </summary>
		internal SOLNOTECApplianceDevice SOLNOTECApplianceDevice { get; set; }

		/// <summary>
		/// The owning extension. It supplies settings, the Properties and Events collections,
		/// license, enable and initialization flags, and the attribute batch calls.
		/// </summary>
		internal ICPLLCOwner ownerExtension { get; set; }

		// Holds CPLLCSDKDeviceSettings partial settings for this device
		internal CPLLCSDKDeviceSettings settings { get; set; }

		#endregion
		#endregion

		#region private

		/// <summary>
		/// Backing store for onConsole. Child controls and change events receive this raw value.
		/// </summary>
		private Action<string> _onConsole;

		// ------------------------------------------------------------------
		// UI elements (Pin screen, enable/disable, device screen, etc.)
		// ------------------------------------------------------------------
		private CPLLCSDKExtensionUIScreen screenExtension;
		/// <summary>
		/// Null unless settings.hasEnableDisable was set at construction.
		/// </summary>
		private CPLLCSDKExtensionUIEnableDisable enableDisableExtension;
		private CPLLCSDKExtensionUIPinCode pinExtension;
		// Free‑form status / diagnostic lines on the device page
		private CPLLCSDKExtensionUITextList textExtension;

		// Header buttons
		private CPLLCSDKExtensionUIButton startButton;
		private CPLLCSDKExtensionUIButton stopButton;

		// custom command buttons
		private readonly List<CommandItem> buttons = new List<CommandItem>();

		// ---------------------------------------------------------------
		// Modal controls	
		// ---------------------------------------------------------------

		private CPLLCSDKExtensionUIDropDown ddProgram;            // program selector
		/// <summary>
		/// One dropdown per UI-flagged mode. Each keeps its own snapshot of the available choices.
		/// </summary>
		private readonly List<ModeItem> modes = new List<ModeItem>();

		/*
		 * on/off switches defined in the Settings[] array
		 */
		private readonly List<ToggleItem> stoggles = new List<ToggleItem>();

		/*
		 * Numeric range sliders (e.g., temperature, speed)
		 */
		private readonly List<SliderItem> sliders = new List<SliderItem>();


		// ------------------------------------------------------------
		// Local UI Alerts (Entities) that route to ICPLLCDeviceExtension
		// ------------------------------------------------------------
		private SOLNOTECChangeEvent eventStatusChanged;
		private SOLNOTECChangeEvent eventPausedChanged;
		private SOLNOTECChangeEvent eventFinishedChanged;
		private SOLNOTECChangeEvent eventDoorStatusChanged;
		private SOLNOTECChangeEvent eventConnectedChanged;

		// --------------------------------------------------------------
		// Alerts subscribed on the hub (created during establishEvents)
		private readonly List<string> hubSubscribedEvents = new List<string>();

		/// <summary>
		/// Pairs a boolean setting with its switch. ChangeEvent stays null until establishEvents
		/// runs with events enabled.
		/// </summary>
		private sealed class ToggleItem
		{
			public SOLNOTECApplianceSetting Setting;
			public CPLLCSDKExtensionUIToggleSwitch UI;
			public SOLNOTECChangeEvent ChangeEvent;
		}

		/// <summary>
		/// min, max and step are the values last applied to the slider. updateAvailabilityMetadata
		/// compares them with the live setting to detect a range change.
		/// </summary>
		private sealed class SliderItem
		{
			public SOLNOTECApplianceSetting Setting;
			public CPLLCSDKExtensionUISlider<double> UI;
			public string sliderName;
			public double min;
			public double max;
			public double step;
		}

		private sealed class CommandItem
		{
			public SOLNOTECApplianceCommand Command;
			public CPLLCSDKExtensionUIButton UI;
		}

		/// <summary>
		/// Available is null until establishProperties copies the mode's choices, so
		/// updateAvailabilityMetadata skips the mode before then.
		/// </summary>
		private sealed class ModeItem
		{
			public SOLNOTECApplianceMode Mode;
			public CPLLCSDKExtensionUIDropDown UI;
			public List<string> Available;
		}

		/// <summary>
		/// Builds a header or command button with no attributes and an active action, labelled and
		/// iconed as given.
		/// </summary>
		private CPLLCSDKExtensionUIButton BuildSoftButton(int index, string text, string icon) =>
			new CPLLCSDKExtensionUIButton(ownerExtension, null, index, new CPLLCSDKUIXButton
			{
				text = text,
				uiText = text,
				icon = icon,
				active = true,
				hasAction = true,
				noAttributes = true
			});
		#endregion        

		#region ICPLLCDevice
		/// <summary>
		/// Disposes every child control the constructor created. Optional ones are null-checked.
		/// </summary>
		public void Dispose()
		{
			enableDisableExtension?.Dispose();
			screenExtension?.Dispose();
			pinExtension?.Dispose();
			textExtension?.Dispose();

			startButton?.Dispose();
			stopButton?.Dispose();

			foreach (var cmd in buttons)
				cmd.UI.Dispose();

			foreach (var sToggle in stoggles)
				sToggle.UI.Dispose();

			foreach (var slider in sliders)
				slider.UI.Dispose();

			ddProgram?.Dispose();

			foreach (var mode in modes)
				mode.UI.Dispose();
		}

		/// <summary>
		/// Wires logging, exceptions and value-changed handlers into every control and seeds each
		/// with the current device value. It then runs updateUIInitialize followed by updateUI.
		/// Exceptions are reported but not rethrown.
		/// </summary>
		public void Link()
		{
			try
			{
				onConsole?.Invoke($"DeviceAppliance.Link: {SOLNOTECApplianceDevice.Name} testing={settings.isTesting}");

				if (enableDisableExtension != null)
				{
					enableDisableExtension.onConsole = _onConsole;
					enableDisableExtension.onException += onException;
					enableDisableExtension.onValueChanged += enableDisable;
				}
				else
				{
					// Without an enable/disable control nothing will ever call enableDisable, so
					// the main UI is built here as enabled.
					enableDisableUI(true);
				}

				screenExtension.onConsole = _onConsole;
				screenExtension.onException += onException;

				textExtension.onConsole = _onConsole;
				// Text list, pin and controls that are linked here get the raw _onConsole, not the
				// testing-gated property.
				textExtension.onException = onException;
				textExtension.Link(settings.isTesting);

				pinExtension.onConsole = _onConsole;
				pinExtension.onException += onException;
				pinExtension.Link(settings.isTesting);
				pinExtension.onPinLocked += onPinLocked;
				pinExtension.onPinUnLocked += onPinUnLocked;

				button_Link(startButton, DeviceStartPressed);
				button_Link(stopButton, DeviceStopPressed);

				// button_Link assigns onButtonPressed, replacing any earlier handler. The
				// setCommand handler must therefore be added with += after it, or it would be
				// overwritten.
				foreach (var cmd in buttons)
					button_Link(cmd.UI, () =>
						onConsole?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}:  Command '{cmd.Command.name}' button press."));
				// Each lambda captures its own loop variable, so every button sends its own
				// command id.
				foreach (var cmd in buttons) cmd.UI.onButtonPressed += () => SOLNOTECApplianceDevice.setCommand(cmd.Command.id);

				foreach (var item in stoggles)
				{
					// Each toggle's handlers log and then call setSetting with the setting id and
					// the new boolean.
					stoggle_Link(item.Setting, item.UI);
				}

				foreach (var item in sliders)
				{
					// Slider handlers validate the value before writing it to the device.
					slider_Link(item.Setting, item.UI);
				}

				if (ddProgram != null)
				{
					ddProgram.onConsole = _onConsole;
					ddProgram.onException = onException;
					// A program choice goes through ProgramChanged, which writes to the device
					// only when settings.isDevice is set.
					ddProgram.onValueChanged = ProgramChanged;
					ddProgram.setValue(SOLNOTECApplianceDevice.program ?? string.Empty);
				}

				foreach (var mode in modes)
				{
					// Mode dropdowns forward their selection to setMode with the mode id.
					dropdown_mode_Link(mode);
				}

				// updateUIInitialize sets isInitialized, so the updateUI call right after it skips
				// re-initializing and goes straight to the value update.
				updateUIInitialize();
				updateUI();
			}
			catch (Exception ex)
			{
				onException?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}:  Exception trapped in Link.  You may have encountered a crash!", ex);
			}
		}

		#region Delegate Methods

		/// <summary>
		/// Assigns rather than adds the press handler, so each call replaces the button's action.
		/// </summary>
		private void button_Link(CPLLCSDKExtensionUIButton btn, Action action)
		{
			btn.onConsole = _onConsole;
			btn.onException += onException;
			btn.onButtonPressed = action;
		}

		private void stoggle_Link(SOLNOTECApplianceSetting setting, CPLLCSDKExtensionUIToggleSwitch toggle)
		{
			toggle.onConsole = _onConsole;
			toggle.onException += onException;
			toggle.onValueChanged += b =>
				onConsole?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}:  Switch '{setting.name}' changed to '{b}'.");
			toggle.onValueChanged += b => SOLNOTECApplianceDevice.setSetting(setting.id, b);
			// Seeds the switch with the setting's current on/off state once the handlers are in
			// place.
			toggle.setValue(setting.isOn);
		}

		private void slider_Link(SOLNOTECApplianceSetting setting, CPLLCSDKExtensionUISlider<double> slider)
		{
			slider.onConsole = _onConsole;
			slider.onException += onException;
			slider.onValueChanged += v =>
			{
				try
				{
					onConsole?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}:  Slider '{setting.name}' value is changing to '{v}'.");

					// Values are checked against the setting's live min and max, not the snapshot.
					// With a range of 0-100, a value of 150 or NaN is logged and dropped without
					// calling the device.
					if (double.IsNaN(v) || double.IsInfinity(v) || v < setting.min || v > setting.max)
					{
						onConsole?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}:  Slider '{setting.name}' value '{v}' is outside the allowed range ({setting.min}-{setting.max}); ignoring.");
						return;
					}

					// Sliders address the device by setting name, while toggles and modes use the
					// id.
					SOLNOTECApplianceDevice.setValue(setting.name, v);

					onConsole?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}:  Slider '{setting.name}' value changed to '{v}'.");
				}
				catch (Exception ex)
				{
					onException?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}:  Exception in slider value changed callback for setting '{setting.name}'.", ex);
				}
			};
			// Seeds the slider with the setting's current numeric value.
			slider.setValue(setting.value);
		}

		private void dropdown_mode_Link(ModeItem item)
		{
			item.UI.onConsole = _onConsole;
			item.UI.onException = onException;
			// The first handler is assigned, clearing any earlier one, and the setMode handler is
			// added after it. Reversing the two lines would drop the device call.
			item.UI.onValueChanged = v =>
				onConsole?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}:  mode '{item.Mode.name}' changed -=> '{v}'");
			item.UI.onValueChanged += v => SOLNOTECApplianceDevice.setMode(item.Mode.id, v);
			item.UI.setValue(item.Mode.value ?? string.Empty);
		}
		#endregion

		/// <summary>
		/// Publishes availability as the license state ANDed with the device's own availability. It
		/// relies on establishProperties having created the IsAvailable property.
		/// </summary>
		public void licenseStateChanged(bool state)
		{
			onConsole?.Invoke($"DeviceAppliance.licenseStateChanged: {SOLNOTECApplianceDevice.Name} state={state}");

			((SOLNOTECProperty<bool>)ownerExtension.Properties["IsAvailable"]).Value = state && SOLNOTECApplianceDevice.isAvailable;
		}

		//
		// Must call ownerExtension.isTesting, ownerExtension.beginExtension and ownerExtension.endExtension methods
		// 
		public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
		{
			try
			{
				onConsole?.Invoke($"DeviceAppliance.establishAttributes: {SOLNOTECApplianceDevice.Name} testing={ownerExtension.isTesting}");

				ownerExtension.beginExtension(true, false);

				// build UIElements
				screenExtension.establishAttributes();
				pinExtension.establishAttributes();

				foreach (var sToggle in stoggles)
				{
					sToggle.UI.establishAttributes();
				}

				foreach (var slider in sliders)
					slider.UI.establishAttributes();

				ddProgram?.establishAttributes();

				foreach (var mode in modes)
				{
					mode.UI.establishAttributes();
				}

				if (enableDisableExtension != null)
					enableDisableExtension.establishAttributes();

				addAttributes?.Invoke();

				// finalize and send to database (beginExtension must be called prior)
				ownerExtension.endExtension(func);
			}
			catch (Exception ex)
			{
				onException?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}.establishAttributes exception trapped!", ex);
			}
		}

		/// <summary>
		/// Re-reads stored attributes from the pin, screen and enable/disable controls. It copies
		/// the pin state into settings.hasPin and rebuilds the UI for the enable state, treated as
		/// true when there is no control.
		/// </summary>
		public void RetrieveAttributes()
		{
			onConsole?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}: RetrieveAttributes");

			pinExtension?.retrieveAttributes();
			settings.hasPin = pinExtension?.hasPinCode ?? false;

			screenExtension?.retrieveAttributes();

			enableDisableExtension?.retrieveAttributes();
			enableDisableUI(enableDisableExtension?.State ?? true);

			// Resets every change event, including per-toggle ones, so the next update takes the
			// current state as a new baseline. Events that were never created are null and
			// skipped.
			foreach (var cEvent in new[] { eventStatusChanged, eventPausedChanged, eventFinishedChanged, eventDoorStatusChanged, eventConnectedChanged }
									.Concat(stoggles.Select(t => t.ChangeEvent)))
			{
				cEvent?.Reset();
			}

			// Pushes current device state once the attributes are loaded.
			update();
		}

		/// <summary>
		/// The base UI and main properties are created first, then IsAvailable, defaulting to true,
		/// then each control's properties. Choice lists are set before each dropdown registers its
		/// properties.
		/// </summary>
		public void establishProperties()
		{
			try
			{
				onConsole?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}: establishProperties");

				ownerExtension.Base.establishPropertiesUI();

				ownerExtension.Base.establishPropertiesMain();

				ownerExtension.Properties["IsAvailable"] = new SOLNOTECProperty<bool>(ownerExtension, "IsAvailable",
																				  null, null, null, null,
																				  false, true, false,
																				  null, null, null, null, null)
				{
					Value = true
				};

				enableDisableExtension?.establishProperties();
				pinExtension?.establishProperties();

				startButton.establishProperties();
				stopButton.establishProperties();

				foreach (var cmd in buttons)
					cmd.UI.establishProperties();

				textExtension.establishProperties();

				foreach (var sToggle in stoggles)
				{
					sToggle.UI.establishProperties();
				}

				foreach (var slider in sliders)
					slider.UI.establishProperties();

				// Program choices come straight from the device's program list.
				ddProgram?.setAvailable(SOLNOTECApplianceDevice.programs);
				ddProgram?.establishProperties();

				foreach (var mode in modes)
				{
					// A separate copy of the choices, so an in-place change to the device's list
					// still shows up as a difference in updateAvailabilityMetadata.
					mode.Available = new List<string>(mode.Mode.choices);
					mode.UI.setAvailable(mode.Available);
					mode.UI.establishProperties();
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}: establishProperties", ex);
			}
		}

		/// <summary>
		/// Start and stop actions are registered through deviceUIElementsWithControls whether or
		/// not hasStart or hasStop is set.
		/// </summary>
		public void establishActions()
		{
			onConsole?.Invoke($"DeviceAppliance.establishActions: {SOLNOTECApplianceDevice.Name} hasStart={SOLNOTECApplianceDevice.hasStart} hasStop={SOLNOTECApplianceDevice.hasStop}");

			enableDisableExtension?.establishActions();
			pinExtension?.establishActions();

			foreach (var element in deviceUIElementsWithControls())
				element.establishActions();

			foreach (var cmd in buttons)
				cmd.UI.establishActions();

			foreach (var sToggle in stoggles)
			{
				sToggle.UI.establishActions();
			}

			foreach (var slider in sliders)
				slider.UI.establishActions();

			ddProgram?.establishActions();

			foreach (var mode in modes)
			{
				mode.UI.establishActions();
			}
		}

		/// <summary>
		/// First removes every event this class may have created earlier: the fixed names,
		/// alert-derived names and per-switch On/Off names. It also drops the change-event
		/// references, so calling it again does not duplicate events.
		/// </summary>
		public void establishEvents()
		{
			try
			{
				onConsole?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}: establishEvents");

				/*
				 * Events managed by subobjects
				 */
				enableDisableExtension?.establishEvents();
				pinExtension?.establishEvents();

				// 
				// Remove primary DeviceAppliance events
				// 
				foreach (var eventName in new[] { ceStarted, ceEnded, cePaused, ceResumed, ceFinished, ceUnloaded, ceDoorOpened, ceDoorClosed, ceOffline, ceOnline })
				{
					SOLNOTECEvent.Remove(ownerExtension, eventName);
				}

				//
				// Remove dynamic events created from hub alerts
				//
				foreach (var eventName in hubSubscribedEvents)
				{
					SOLNOTECEvent.Remove(ownerExtension, eventName);
				}

				hubSubscribedEvents.Clear();

				foreach (var item in stoggles)
				{
					SOLNOTECEvent.Remove(ownerExtension, settingEventName(item.Setting, "On"));
					SOLNOTECEvent.Remove(ownerExtension, settingEventName(item.Setting, "Off"));
				}

				foreach (var item in stoggles)
				{
					item.ChangeEvent = null;
				}

				eventStatusChanged = null;
				eventPausedChanged = null;
				eventFinishedChanged = null;
				eventDoorStatusChanged = null;
				eventConnectedChanged = null;

				// With events turned off the method stops here. All change events stay null and
				// update_Alerts then only passes over null references.
				if (!settings.hasEvents)
					return;

				foreach (var element in deviceUIElementsWithControls())
				{
					element.establishEvents();
				}

				foreach (var cmd in buttons)
					cmd.UI.establishEvents();

				ddProgram?.establishEvents();

				foreach (var mode in modes)
				{
					mode.UI.establishEvents();
				}

				// In each pair, the first name matches the condition update_Alerts passes to
				// Update: running, paused, finished, offline, door open, and later switch on.
				eventStatusChanged = changeEvent(ceStarted, "Cycle Started", ceEnded, "Cycle Ended");
				eventPausedChanged = changeEvent(cePaused, "Cycle Paused", ceResumed, "Cycle Resumed");
				eventFinishedChanged = changeEvent(ceFinished, "Cycle Finished", ceUnloaded, "Load Removed");
				eventConnectedChanged = changeEvent(ceOffline, "Offline", ceOnline, "Online");

				// The door event pair exists only for devices that report having a door.
				if (SOLNOTECApplianceDevice.hasDoor)
					eventDoorStatusChanged = changeEvent(ceDoorOpened, "Door Opened", ceDoorClosed, "Door Closed");

				// --------------------------------------------------------------------------------
				// Switch (on/off) events
				// --------------------------------------------------------------------------------
				foreach (var sToggle in stoggles)
				{
					// Per-switch events use names such as "ceSetChildLockOn" and
					// "ceSetChildLockOff", and display names like "Child Lock On".
					sToggle.ChangeEvent = changeEvent(
						settingEventName(sToggle.Setting, "On"),
						sToggle.Setting.name + " On",
						settingEventName(sToggle.Setting, "Off"),
						sToggle.Setting.name + " Off");
				}

				// Display names of the built-in events, compared without case. A device alert with
				// one of these names is shown with " (Custom)", so "cycle finished" appears as
				// "cycle finished (Custom)".
				var alertTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
				{
					"Cycle Started",
					"Cycle Ended",
					"Cycle Paused",
					"Cycle Resumed",
					"Cycle Finished",
					"Load Removed",
					"Offline",
					"Online",
					"Door Opened",
					"Door Closed"
				};

				// Alert names are de-duplicated without case. Names that differ only in
				// punctuation, such as "Door Ajar" and "Door-Ajar", reduce to the same event name,
				// so the Contains check keeps the first and skips the rest.
				foreach (var alert in SOLNOTECApplianceDevice.alerts.Distinct(StringComparer.OrdinalIgnoreCase))
				{
					var evtName = alertEventName(alert);

					if (!hubSubscribedEvents.Contains(evtName))
					{
						ownerExtension.Events[evtName] =
											 new SOLNOTECEvent(
												ownerExtension, evtName,
												alertTypes.Contains(alert) ? $"{alert} (Custom)" : alert,
												true);

						hubSubscribedEvents.Add(evtName);
					}
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}: establishEvents", ex);
			}
		}

		/// <summary>
		/// Creates a paired change event on the owner that logs and reports through this object's
		/// delegates.
		/// </summary>
		private SOLNOTECChangeEvent changeEvent(string eventName, string displayName, string altEventName, string altDisplayName) =>
			new SOLNOTECChangeEvent(ownerExtension, eventName, displayName, altEventName, altDisplayName)
			{
				onConsole = _onConsole,
				onException = onException
			};

		// ================================================================
		// Per-setting event name: setting prefix + alphanumeric setting name + suffix
		// ================================================================
		private static string settingEventName(SOLNOTECApplianceSetting setting, string suffix)
		{
			// Keeps only letters and digits of the setting name. "Child Lock" with suffix "On"
			// gives "ceSetChildLockOn", and a null name gives "ceSetOn".
			var sb = new StringBuilder(ceSetting);
			foreach (var c in setting.name ?? string.Empty)
				if (char.IsLetterOrDigit(c)) sb.Append(c);
			return sb.Append(suffix).ToString();
		}

		// ================================================================
		// Derive an event name from an alert name: alert prefix + the
		// alphanumeric characters of the alert name.
		// ================================================================
		private static string alertEventName(string alert)
		{
			// "Filter Change!" becomes "ceAlertFilterChange". alert uses the same mapping, so a
			// name matches only if it reduces to a registered event.
			var sb = new StringBuilder(ceAlert);
			foreach (var c in alert ?? string.Empty)
				if (char.IsLetterOrDigit(c)) sb.Append(c);
			return sb.ToString();
		}

		/// <summary>
		/// Returns true only when the owner is licensed and enabled, the enable/disable state is on
		/// or absent, and an event was registered under the derived name. It returns false for
		/// unknown alerts, when events are off, or when an exception occurs.
		/// </summary>
		public bool alert(string name)
		{
			onConsole?.Invoke($"DeviceAppliance.alert: {SOLNOTECApplianceDevice.Name} name={name} isLicensed={ownerExtension.isLicensed} isEnabled={ownerExtension.isEnabled}");

			try
			{
				if (ownerExtension.isLicensed &&
					ownerExtension.isEnabled &&
					(enableDisableExtension?.State ?? true))
				{
					var evtName = alertEventName(name);

					if (ownerExtension.Events.ContainsKey(evtName))
					{
						ownerExtension.Events[evtName].Trigger();
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}: Exception trapped processing alert", ex);
			}
			return false;
		}

		/*
		 *	Called following driver initialization
		 */
		public void handleInitialization()
		{
			// Runs after driver initialization. update itself does nothing while the owner is
			// still initializing, unlicensed or in error.
			onConsole?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}: handleInitialization");
			update();
		}

		//
		// when establishing attributes, much of the sensor info is hidden.
		//
		public void enableDisableUI(bool state)
		{
			onConsole?.Invoke($"DeviceAppliance.enableDisableUI: {SOLNOTECApplianceDevice.Name} state={state}");

			// When enabled the full control page is built. When disabled an empty page is used and
			// iosUICmd carries a helper note.
			var ui = state ? UI_MainFromSettings() : UI_Disabled;
			var uiCmd = state ? string.Empty : "<p class=\"text-helper-text\">Cannot disable device - main device is disabled</p>";

			// Both UI strings change inside one batched update so they are published together.
			using (ownerExtension.Base.PropertyChangeTracker.StartBatchedUpdate(false))
			{
				((SOLNOTECProperty<string>)ownerExtension.Properties["iosUI"]).Value = ui;
				((SOLNOTECProperty<string>)ownerExtension.Properties["iosUICmd"]).Value = uiCmd;
			}

			updateUIControls(state);
		}

		/*
		 *   The primary UI is incrementally built based on hasXXX settings
		 *   
		 *   	 Header        		   * always shown
		 *   	 	 			
		 *   		Program / Mode dropdowns  * if there is a program or modes
		 *   		StartButton / StopButton  * if hasStart / hasStop
		 *   		Command Buttons           * if there are command buttons
		 *   		Switches / Sliders        * if there are boolean or numeric settings
		 *   	 
		 *   	 Pin Screen            * if hasPin
		 *   
		 */
		private string UI_MainFromSettings()
		{
			// Builds the markup in a fixed order: header, pin screen, then a Controls group, then
			// status text. The Controls group holds paired dropdowns, start/stop, command buttons
			// in rows of three, switches and sliders.
			onConsole?.Invoke($"DeviceAppliance.UI_MainFromSettings: {SOLNOTECApplianceDevice.Name} hasHome={settings.hasHome} hasRoom={settings.hasRoom} hasTileOnly={settings.hasTileOnly} hasPin={settings.hasPin} hasStart={SOLNOTECApplianceDevice.hasStart} hasStop={SOLNOTECApplianceDevice.hasStop}");

			var result = string.Empty;

			// put all dynamic child elements into a single stream
			// to create a consistent sizing

			var splitDropDowns = new List<CPLLCSDKExtensionUIDropDown>();

			if (ddProgram != null)
				splitDropDowns.Add(ddProgram);

			splitDropDowns.AddRange(modes.Select(m => m.UI));

			// Dropdowns are laid out two per row. A program plus three modes gives four dropdowns
			// in two rows, and three dropdowns give rows of two and one.
			for (int i = 0; i < splitDropDowns.Count; i += 2)
			{
				result += CPLLCSDKUIX.uiButtonGroupBegin(15)
					   + string.Concat(splitDropDowns.Skip(i).Take(2).Select(e => e.uiString()))
					   + CPLLCSDKUIX.uiButtonGroupEnd(15);
			}

			/* --------------------------------------------------------------
			 * Start / stop buttons
			 * ------------------------------------------------------------ */
			if (hasStartOrStop())
			{
				// When either flag is set, both start and stop buttons are rendered.
				// setDeviceUIStatus updates only the ones whose flag is set.
				result += CPLLCSDKUIX.uiButtonGroupBegin(15);

				foreach (var element in deviceUIElementsWithControls())
				{
					result += element.createUI(18);
				}

				result += CPLLCSDKUIX.uiButtonGroupEnd(15);
			}

			/* Command buttons (custom) */
			for (int i = 0; i < buttons.Count; i += 3)
			{
				// Five command buttons give one row of three and one row of two.
				result += CPLLCSDKUIX.uiButtonGroupBegin(15)
						   + string.Concat(buttons.Skip(i).Take(3).Select(c => c.UI.uiString()))
						   + CPLLCSDKUIX.uiButtonGroupEnd(15);
			}

			// ------------------------------------------------------------------
			// On/off switches
			// ------------------------------------------------------------------
			foreach (var item in stoggles)
			{
				result += item.UI.createUI(12);
			}

			// ------------------------------------------------------------------
			// Numeric sliders (temperature, speed, etc.)
			// ------------------------------------------------------------------
			foreach (var item in sliders)
			{
				result += item.UI.createUI(12);
			}

			if (result.Length > 0)
			{
				// The Controls group is added only if at least one control produced markup, so a
				// plain device shows no empty group.
				result = CPLLCSDKUIX.uiControlGroupBegin("Controls", 12)
						 + result
						 + CPLLCSDKUIX.uiControlGroupEnd(12);
			}

			// A null pin extension adds nothing to the concatenation. The header receives
			// settings.hasPin, which the pin handlers keep current.
			return CPLLCSDKUIX.uiHeader(settings.hasHome, settings.hasRoom, false, settings.hasTileOnly, settings.hasPin)
				   + CPLLCSDKUIX.uiPageBegin("screenMain", true)
				   + pinExtension?.createUI(15)
				   + result
				   + textExtension.createUI(12)
				   + CPLLCSDKUIX.uiPageEnd()
				   + CPLLCSDKUIX.uiFooter(string.Empty);
		}

		private string UI_Disabled
		{
			get
			{
				onConsole?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}: UI_Disabled building UI");

				// Header and an empty main page with no controls or status lines.
				return CPLLCSDKUIX.uiHeader(settings.hasHome, settings.hasRoom)
							 + CPLLCSDKUIX.uiPageBegin("screenMain", true)
							 + CPLLCSDKUIX.uiPageEnd()
							 + CPLLCSDKUIX.uiFooter(string.Empty);
			}
		}

		/*
		 *	Called when 'enable / disable' UI element state changes 
		 */
		private void updateUIControls(bool state)
		{
			// The text is "Disabled" when the state is off. Otherwise it is the offline, state or
			// timer text from UI_DeviceButton.
			var text = state ? UI_DeviceButton : "Disabled";
			// The close icon is used only while running and when one is configured; otherwise the
			// open icon is used.
			var icon = SOLNOTECApplianceDevice.isRunning && !string.IsNullOrEmpty(settings.iconClose) ? settings.iconClose : settings.iconOpen;

			onConsole?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}: updateUIControls text={text} line1={icon}");

			// State icon, title and the same text for both the state and action properties are
			// written in one batch.
			using (ownerExtension.Base.PropertyChangeTracker.StartBatchedUpdate(false))
			{
				((SOLNOTECProperty<string>)ownerExtension.Properties["iosUIState"]).Value = icon;
				((SOLNOTECProperty<string>)ownerExtension.Properties["coverType"]).Value = settings.uiTitle;
				((SOLNOTECProperty<string>)ownerExtension.Properties["iosUIAState"]).Value = text;
				((SOLNOTECProperty<string>)ownerExtension.Properties["iosUIAAction"]).Value = text;
			}
		}

		// Is device in error/offline state?
		private bool deviceOffline() =>
			!SOLNOTECApplianceDevice.isAvailable ||
			(SOLNOTECApplianceDevice.status == SOLNOTECApplianceStatus.offline);

		/*
		 *	State text, with the remaining time while running or paused
		 */
		private string UI_DeviceButton
		{
			get
			{
				// An offline device shows "Offline" regardless of statusText.
				if (deviceOffline())
					return "Offline";

				string timer = TimerString;

				// && binds before ||. The plain state is shown when the device is neither running
				// nor paused, or when there is no timer. Running with 125 seconds left shows
				// "Running 3 minutes".
				return !SOLNOTECApplianceDevice.isRunning &&
					   SOLNOTECApplianceDevice.status != SOLNOTECApplianceStatus.paused
					   || timer.Length == 0
					   ? StateString
					   : StateString + " " + timer;
			}
		}

		/*
		 *	Display a state driven text string, allow override
		 */
		private string StateString
		{
			get
			{
				// A non-empty device status text overrides the built-in labels.
				if (!string.IsNullOrEmpty(SOLNOTECApplianceDevice.statusText))
					return SOLNOTECApplianceDevice.statusText;

				switch (SOLNOTECApplianceDevice.status)
				{
					case SOLNOTECApplianceStatus.off: return "Off";
					case SOLNOTECApplianceStatus.idle: return "Idle";
					case SOLNOTECApplianceStatus.running: return "Running";
					case SOLNOTECApplianceStatus.paused: return "Paused";
					case SOLNOTECApplianceStatus.delayed: return "Start Later";
					case SOLNOTECApplianceStatus.finished: return "Finished";
					case SOLNOTECApplianceStatus.offline: return "Offline";
					// Any status without its own case, including none, shows "Error".
					default: return "Error";
				}
			}
		}

		/*
		 *	Display a timer string based on the "hasTimer" and "secondsRemaining" fields
		 */
		private string TimerString
		{
			get
			{
				// No timer text when the device has no timer or no positive remaining time.
				if (!SOLNOTECApplianceDevice.hasTimer || SOLNOTECApplianceDevice.secondsRemaining <= 0)
					return string.Empty;

				// Rounds up to whole minutes, so 1 second gives "1 minutes" and 3540 seconds gives
				// "59 minutes". The 60L divisor keeps the arithmetic in long.
				long minutes = (SOLNOTECApplianceDevice.secondsRemaining + 59) / 60L;
				if (minutes < 60L)
				{
					return $"{minutes} minutes";
				}

				// From 60 minutes the text switches to hours and minutes: 3600 seconds gives "1h
				// 0m" and 3661 seconds rounds to 62 minutes, "1h 2m".
				return $"{minutes / 60L}h {minutes % 60L}m";
			}
		}

		/*
		 *	Called when a device is updated, typically from Hub.Update().
		 */
		public void update()
		{
			onConsole?.Invoke($"DeviceAppliance.update: {SOLNOTECApplianceDevice.Name} state={SOLNOTECApplianceDevice}");

			if (ownerExtension.Base._hasError ||
				ownerExtension.initializing ||
				!ownerExtension.isLicensed)
				return;

			try
			{
				/* ---------------------------------------------------------- *
				 * 1 ▸ refresh AVAILABLE list for every dropdown and slider   *
				 * ---------------------------------------------------------- */
				updateAvailabilityMetadata();

				// --------------- 2 ▸ push UI‑facing values --------------------
				using (ownerExtension.Base.PropertyChangeTracker.StartBatchedUpdate(false))
				{
					((SOLNOTECProperty<bool>)ownerExtension.Properties["IsAvailable"]).Value = SOLNOTECApplianceDevice.isAvailable;

					/* a) status text lines */
					textExtension.setLines(uiLines());

					/* b) control enable states */
					setDeviceUIStatus();

					/* c) on/off toggles */
					foreach (var item in stoggles)
					{
						item.UI.setValue(item.Setting.isOn);
					}

					/* d) number sliders */
					foreach (var slider in sliders)
					{
						slider.UI.setValue(slider.Setting.value);
					}

					/* e) drop‑downs (program + modes) */
					ddProgram?.setValue(SOLNOTECApplianceDevice.program ?? string.Empty);

					foreach (var mode in modes)
					{
						mode.UI.setValue(mode.Mode.value ?? string.Empty);
					}
				}

				// Runs outside the batch above and uses the enable/disable state, treated as true
				// without a control.
				updateUIControls(enableDisableExtension?.State ?? true);

				// Change events are evaluated last, against the state just published.
				update_Alerts();
			}
			catch (Exception ex)
			{
				onException?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}:  Exception trapped in update.", ex);
			}
		}

		/*	Synchronize mode and slider metadata for changes
		 */
		private void updateAvailabilityMetadata()
		{
			// Set when any mode list or slider range changed. A single definition-changed event is
			// raised at the end instead of one per control.
			bool needRedefine = false;

			// ──────────────────────────────────────────────────────────────────
			// A. mode listings
			// ──────────────────────────────────────────────────────────────────
			foreach (var mode in modes)
			{
				if (mode.Available != null)
				{
					// SequenceEqual is order- and case-sensitive, so a reordered choice list also
					// counts as a change.
					if (!mode.Available.SequenceEqual(mode.Mode.choices))
					{
						onConsole?.Invoke($"DeviceAppliance.updateAvailabilityMetadata: {SOLNOTECApplianceDevice.Name}: Mode Choice for {mode.Mode.name} has changed {mode.Mode.choices.Count} choices");
						mode.Available = new List<string>(mode.Mode.choices);
						mode.UI.updateAvailable(mode.Available);
						needRedefine = true;
					}
				}
			}

			// ──────────────────────────────────────────────────────────────────
			//  B. slider – range checking
			// ──────────────────────────────────────────────────────────────────
			foreach (var item in sliders)
			{
				var s = item.Setting;

				// Compares raw values, so a step staying at 0 is not seen as a change even though
				// the UI receives 1.0.
				if (item.min != s.min || item.max != s.max || item.step != s.step)
				{
					onConsole?.Invoke($"DeviceAppliance.updateAvailabilityMetadata: {SOLNOTECApplianceDevice.Name}: Slider {s.name} range has changed to {s.min}-{s.max} step {s.step}.");

					item.min = s.min;
					item.max = s.max;
					item.step = s.step;

					item.UI.updateRange(s.min, s.max, s.step > 0.0 ? s.step : 1.0);
					needRedefine = true;
				}
			}

			if (needRedefine)
				ownerExtension.Entity.RaiseDefinitionChangedEvent();
		}

		/*
		 *	Update the status UI elements
		 */
		private void setDeviceUIStatus()
		{
			// "running" also covers paused and delayed, so stop and the program lock apply in
			// those states too.
			bool online = !deviceOffline();
			bool running = SOLNOTECApplianceDevice.isRunning ||
						   SOLNOTECApplianceDevice.status == SOLNOTECApplianceStatus.paused ||
						   SOLNOTECApplianceDevice.status == SOLNOTECApplianceStatus.delayed;

			// Commands, modes, switches and sliders need the device online and controllable, plus
			// each item's own enabled flag.
			bool commandsOn = online && SOLNOTECApplianceDevice.canControl;

			if (SOLNOTECApplianceDevice.hasStart)
				startButton.updateUI(startButton.Value.text, startButton.Value.icon, true, online && SOLNOTECApplianceDevice.canStart && !SOLNOTECApplianceDevice.isRunning);

			if (SOLNOTECApplianceDevice.hasStop)
				stopButton.updateUI(stopButton.Value.text, stopButton.Value.icon, true, online && SOLNOTECApplianceDevice.canStop && running);

			/* enable/disable custom command buttons by device.enabled */
			foreach (var cmd in buttons)
				cmd.UI.updateUI(cmd.UI.Value.text,
								cmd.UI.Value.icon,
								true,
								commandsOn && cmd.Command.enabled);

			/* enable/disable program dropdown */
			ddProgram?.updateUI(true, online && SOLNOTECApplianceDevice.canStart && !running);

			/* enable/disable mode dropdowns by device.enabled */
			foreach (var mode in modes)
			{
				mode.UI.updateUI(true,
								 commandsOn && mode.Mode.enabled);
			}

			/* enable/disable behavior on the sliders/toggles */
			foreach (var sw in stoggles)
				sw.UI.updateUI(true, commandsOn && sw.Setting.enabled);

			foreach (var slider in sliders)
				slider.UI.updateUI(true, commandsOn && slider.Setting.enabled);
		}

		/*
		 *	Time only for today, date and time otherwise
		 */
		private static string formatTimeString(DateTime whenTime) =>
			 whenTime.Date == DateTime.Today
						  ? $"{whenTime:h:mm tt}"
						  : $"{whenTime:MM/dd/yy h:mm tt}";

		/*
		 *	Returns latest Line Items of status
		 */
		private List<string> uiLines()
		{
			// Builds the status lines in order: status, cycle, stage, temperature, remaining time,
			// door, device details, last alert, identity and last seen.
			var lines = new List<string>();

			var device = SOLNOTECApplianceDevice;

			// ---------------------------------------------------------------
			// Core data rows
			// ---------------------------------------------------------------
			lines.Add("<b>Status: </b>" + (deviceOffline() ? "Offline" : StateString));

			// Cycle and stage lines need both the capability flag and a non-empty value.
			if (device.hasCycle && !string.IsNullOrEmpty(device.cycle))
				lines.Add("<b>Cycle: </b>" + device.cycle);

			if (device.hasStage && !string.IsNullOrEmpty(device.stage))
				lines.Add("<b>Stage: </b>" + device.stage);

			// The unit letter follows isCelsius; the value is printed as the device reports it.
			if (device.hasTemperature)
				lines.Add($"<b>Temperature:</b> {device.temperature} °{(device.isCelsius ? "C" : "F")}");

			// countdown row
			string eta = TimerString;
			if (eta.Length > 0)
				lines.Add("<b>Remaining Time: </b>" + eta);

			if (device.hasDoor)
				lines.Add("<b>Loading Door: </b>" + (device.isDoorOpen ? "Open" : "Closed"));

			/* ---------------------------------------------------------------
			 * Device-specific detail lines
			 * ------------------------------------------------------------ */
			foreach (var detail in device.details.Where(s => !string.IsNullOrEmpty(s)))
			{
				lines.Add(detail);
			}

			/* ---------------------------------------------------------------
			 * Last alert (show time if known)
			 * ------------------------------------------------------------ */
			if (!string.IsNullOrEmpty(device.lastAlert))
			{
				// DateTime.MinValue marks an unknown alert time, so the time suffix is left off.
				lines.Add(device.lastAlertTime != DateTime.MinValue
								? "<b>Last Alert:</b> " + device.lastAlert + " (" + formatTimeString(device.lastAlertTime) + ")"
								: "<b>Last Alert:</b> " + device.lastAlert);
			}

			// Trim removes the gaps left by empty parts. The second Trim also strips commas, so an
			// empty identity with serial "123" becomes "SN: 123".
			var manufacturer = (device.Manufacturer + " " + device.applianceType + " " + device.Model).Trim();

			if (!string.IsNullOrEmpty(device.SerialNumber))
				manufacturer = (manufacturer + " SN: " + device.SerialNumber).Trim(',', ' ');

			// without 'length' PWA will not show remaining text
			if (manufacturer.Length > 0)
				lines.Add(manufacturer);

			// Last seen is shown only when a real timestamp is known.
			if (device.lastSeen != DateTime.MinValue)
				lines.Add("Last seen: " + formatTimeString(device.lastSeen));

			return lines;
		}

		private void update_Alerts()
		{
			// With the enable/disable control switched off, no change events are evaluated.
			if (!(enableDisableExtension?.State ?? true))
				return;

			// always update connected
			eventConnectedChanged?.Update(deviceOffline());

			// skip further testing if offline or typeless
			if (deviceOffline() ||
				 SOLNOTECApplianceDevice.status == SOLNOTECApplianceStatus.none)
				return;

			// update simple events only if available and typed
			eventStatusChanged?.Update(SOLNOTECApplianceDevice.isRunning);
			eventPausedChanged?.Update(SOLNOTECApplianceDevice.status == SOLNOTECApplianceStatus.paused);
			eventFinishedChanged?.Update(SOLNOTECApplianceDevice.status == SOLNOTECApplianceStatus.finished);

			if (SOLNOTECApplianceDevice.hasDoor)
				eventDoorStatusChanged?.Update(SOLNOTECApplianceDevice.isDoorOpen);

			// update custom switch events w/ current state
			foreach (var item in stoggles)
			{
				// Switch events exist only when establishEvents ran with events enabled; otherwise
				// ChangeEvent is null.
				item.ChangeEvent?.Update(item.Setting.isOn);
			}
		}


		/// <summary>
		/// Sets the title and initializes every control with its label inside one batch, applies
		/// enable states, then updates the state text and icon. Setting isInitialized last keeps
		/// updateUI from repeating this work.
		/// </summary>
		public void updateUIInitialize()
		{
			onConsole?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}: updateUIInitialize uiTitle={settings.uiTitle}");

			using (ownerExtension.Base.PropertyChangeTracker.StartBatchedUpdate(false))
			{
				((SOLNOTECProperty<string>)ownerExtension.Properties["coverType"]).Value = settings.uiTitle;
				enableDisableExtension?.initializeUI();
				pinExtension?.initializeUI();

				startButton.initializeUI();
				stopButton.initializeUI();

				buttons.ForEach(c => c.UI.initializeUI());

				textExtension.initializeUI();

				foreach (var item in stoggles)
				{
					item.UI.initializeUI(item.Setting.name);
				}

				sliders.ForEach(s => s.UI.initializeUI(s.sliderName));

				ddProgram?.initializeUI("Program");
				modes.ForEach(m => m.UI.initializeUI(m.Mode.name));

				setDeviceUIStatus();
			}

			updateUIControls(enableDisableExtension?.State ?? true);

			ownerExtension.isInitialized = true;
		}

		public void updateUI()
		{
			// IsAvailable is refreshed before the guards below, so it changes even while the owner
			// is unlicensed. It is written only when the property exists and the value differs.
			var state = ownerExtension.isLicensed && SOLNOTECApplianceDevice.isAvailable;

			if (ownerExtension.Properties.ContainsKey("IsAvailable") &&
				((SOLNOTECProperty<bool>)ownerExtension.Properties["IsAvailable"]).Value != state)
				((SOLNOTECProperty<bool>)ownerExtension.Properties["IsAvailable"]).Value = state;

			try
			{
				onConsole?.Invoke($"DeviceAppliance.updateUI: {SOLNOTECApplianceDevice.Name} hasError={ownerExtension.Base._hasError} initializing={ownerExtension.initializing} isLicensed={ownerExtension.isLicensed} isEnabled={ownerExtension.isEnabled}");

				if (ownerExtension.Base._hasError ||
					ownerExtension.initializing ||
					!ownerExtension.isLicensed)
					return;

				// Initializes on the first update that passes the guards if Link has not already
				// done so.
				if (!ownerExtension.isInitialized)
					updateUIInitialize();

				using (ownerExtension.Base.PropertyChangeTracker.StartBatchedUpdate(false))
				{
					pinExtension?.updateUI(true, true);
				}

				// update repeats the same guards and then pushes all current device values.
				update();
			}
			catch (Exception ex)
			{
				onException?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}:  Exception trapped in updateUI.", ex);
			}
		}
		#endregion

		#region UI delegates

		/*
		 *	'Device' UI Handling
		 */
		private void enableDisable(bool state)
		{
			// Value-changed handler of the enable/disable control. It rebuilds the UI for the new
			// state.
			onConsole?.Invoke($"DeviceAppliance.enableDisable: {SOLNOTECApplianceDevice.Name} state={state}");
			enableDisableUI(state);
		}

		// triggered when pin is changed
		void onPinLocked()
		{
			onConsole?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}: onPinLocked");
			// Keeps settings.hasPin in step with the pin control so the next UI build shows the
			// correct header.
			settings.hasPin = pinExtension.hasPinCode;
		}
		void onPinUnLocked()
		{
			onConsole?.Invoke($"DeviceAppliance {SOLNOTECApplianceDevice.Name}: onPinUnLocked");
			settings.hasPin = pinExtension.hasPinCode;
		}


		// Stop button is triggered
		private void DeviceStopPressed()
		{
			// The stop button's press handler, wired in Link.
			SOLNOTECApplianceDevice.setStop();
		}

		// Start button is triggered
		private void DeviceStartPressed()
		{
			// The start button's press handler, wired in Link.
			SOLNOTECApplianceDevice.setStart();
		}

		void ProgramChanged(string program)
		{
			onConsole?.Invoke($"DeviceAppliance.ProgramChanged: {SOLNOTECApplianceDevice.Name}:  Program changed to {program} isDevice={settings.isDevice}");

			// A program choice extends the pin timer before it is forwarded to the device.
			pinExtension?.timerExtend();

			if (settings.isDevice)
				SOLNOTECApplianceDevice.setProgram(program);
		}
		#endregion


		/// <summary>
		/// Decides whether the start/stop group is rendered in the main UI.
		/// </summary>
		private bool hasStartOrStop() => SOLNOTECApplianceDevice.hasStart || SOLNOTECApplianceDevice.hasStop;

		/// <summary>
		/// Yields start and then stop, whatever the device's hasStart and hasStop flags, for
		/// actions, events and UI building.
		/// </summary>
		private IEnumerable<CPLLCSDKExtensionUIButton> deviceUIElementsWithControls()
		{
			yield return startButton;
			yield return stopButton;
		}
	}
}
