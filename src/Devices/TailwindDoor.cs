/*
 * Represents one door of a Tailwind controller as a garage-door cover device. The constructor
 * copies its identity from the owning controller, applyStatus and setOnline turn the controller's
 * reports into the base device's state and availability, and open, close and position commands are
 * forwarded to the controller's move.
 */
extern alias gcl;
using SOLNOTEC.BaseClass;
using gcl.Crestron.SimplSharp;
using System;

namespace SOLNOTEC.Devices
{
	/// <summary>
	///	TailwindDoor: one door of a Tailwind controller as a garage door cover device
	/// 
	/// </summary>
	public class TailwindDoor : SOLNOTECCoverDevice
	{
		private readonly TailwindController controller;
		private bool lockedOut;
		private bool disabled;

		internal TailwindDoor(TailwindController owner, int index)
		{
			controller = owner;
			Index = index;
			Number = index + 1;
			// ID joins the owner's MAC and the one-based Number; for example, MAC "ab12cd34" and
			// door 2 give "ab12cd34_2".
			ID = string.Format("{0}_{1}", owner.MAC, Number);
			Name = string.Format("{0} Door {1}", owner.Name, Number);
			Address = owner.Address;
			MAC = owner.MAC;
			Manufacturer = TailwindController.cManufacturer;
			Model = owner.Model;
			Category = SOLNOTECCoverCat.garagedoor;
			hasStop = false;
			hasTransition = false;
		}

		public bool isLockedOut	   //extra
		{
			get { return lockedOut; }
			
		}

		/// action
		private void setLockedOut(bool value)
		{
			lockedOut = value;
		}

		public bool isDisabled	   //extra
		{
			get { return disabled; }
			
		}

		/// action
		private void setDisabled(bool value)
		{
			disabled = value;
		}
		
		public override string ToString() 
		{
			return string.Format("TailwindDoor: {0} '{1}', {2}, {3}{4}, {5}", ID, Name, state, entryError, isDisabled ? ", disabled" : string.Empty, isAvailable ? "online" : "offline");
		}

		/// ACTION - apply door status; returns true when anything changed or the door was not initialized
		internal bool applyStatus(string door_state, bool locked, bool lockOut, bool enabled)
		{
			onConsole?.Invoke(string.Format("TAILWIND DOOR, {0}, STATE: {1}, LOCKED: {2}, LOCKOUT: {3}, ENABLED: {4}", Name, door_state, locked, lockOut, enabled));
			// Starts from the current state, so a blank or unrecognised door_state keeps it.
			SOLNOTECMoveState newState = state; 
			SOLNOTECEntryError newEntryError;
			bool available;

            switch ((door_state ?? string.Empty).ToLowerInvariant())
			{
				case TailwindHTTP.door_open:
					newState = SOLNOTECMoveState.opened;
					break;
				case TailwindHTTP.door_closed:
					newState = SOLNOTECMoveState.closed;
					break;
				//blank and ANY unknown string -> LEAVE FINAL ANSWER THE SAME
			}

			newEntryError = locked ? SOLNOTECEntryError.lockCloseFail : SOLNOTECEntryError.None;
			available = enabled && !lockOut;  //locked out door is not available

			// Always true on the first call, so a new door's first status is reported; the lockout
			// flag counts only through its effect on availability.
			bool changed = !isInitialized || newState != state || newEntryError != entryError || available != isAvailable;

			state = newState;
			// Closed maps to position 0 and isOn true; any other state maps to position 1.
			position = newState == SOLNOTECMoveState.closed ? 0 : 1;
			isOn = newState == SOLNOTECMoveState.closed;
			entryError = newEntryError;
			setLockedOut(locked);
			// isLockedOut follows the locked flag, while disabled combines not enabled with
			// lockOut.
			setDisabled(!enabled || lockOut);
			isAvailable = available;

			isInitialized = true;
			return changed;
		}

		/// update from controller status
		internal bool setOnline(bool online)
		{
			onConsole?.Invoke(string.Format("TAILWIND DOOR, {0}, AVAILABLE: {1}", Name, online));
			// Coming online does not re-enable a disabled door; it stays unavailable.
			bool available = online && !isDisabled;
			bool changed = available != isAvailable;
			isAvailable = available;
			return changed;
		}

		public override void setOpen()
		{
			onConsole?.Invoke("TAILWIND DOOR, " + Name + ", 'setOpen'");
			controller.move(this, true);
		}

		public override void setClose()
		{
			onConsole?.Invoke("TAILWIND DOOR, " + Name + ", 'setClose'");
			controller.move(this, false);
		}

		public override void setStop()
		{
			onConsole?.Invoke("TAILWIND DOOR, " + Name + ", 'setStop' command not supported on Tailwind Door");
		}

		public override void setPosition(double value) //ignore intermediates
		{
			onConsole?.Invoke(string.Format("TAILWIND DOOR, {0}, 'setPosition' of: {1}%", Name, value));
			// Positions of 0.5 or more open the door and lower values close it, so 0.3 closes.
			if (value >= 0.5) 
			{ 
				setOpen();
			}
			else
			{
                setClose();
			}
		}
	}
}
