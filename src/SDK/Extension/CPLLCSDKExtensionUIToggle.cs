namespace SOLNOTEC.SDK.Extension
{
	/// <summary>
	/// An on/off toggle of a device: a relay whose UI can be shown again as it stands.
	/// </summary>
	public class CPLLCSDKExtensionUIToggle : CPLLCSDKExtensionUIRelay
	{
		public CPLLCSDKExtensionUIToggle(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int id, CPLLCSDKUIXButton on, CPLLCSDKUIXButton off, bool isList = false, bool alwaysTrigger = false)
			: base(owner, device, settings, id, on, off, isList, alwaysTrigger)
		{
		}

		//----------------------------------------------------------------------------------------
		//	UI shown again for the current value (after the pin code locks or unlocks)
		//----------------------------------------------------------------------------------------

		public void resetUi()
		{
			// Logs the current value before the UI is rebuilt, so the log shows which state is
			// shown again.
			onConsole?.Invoke(Id + ": " + getName() + ", Reset UI " + Value);
			// Label and value first, then shown visible and enabled, and only then are listeners
			// given the icon and feedback for that state.
			initializeUI();
			updateUI(true, true);
			onStateChanged?.Invoke(getIcon(), getFB());
		}
	}
}
