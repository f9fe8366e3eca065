/*
 * Adds two boolean prompts for home and room options when the settings have a UI and request
 * screen prompting, and on retrieval writes the results into the shared settings as hasHome and
 * hasRoom. Without prompting, the settings defaults are copied instead, so both flags are always
 * assigned. It registers no entity-model properties of its own.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
	public class CPLLCSDKExtensionUIScreen : CPLLCSDKExtensionUIBase
	{
		public const int totalIDs = 1;
		public const string mpcPageDefault = "Control";

		public CPLLCSDKExtensionUIScreen(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int id)
		{
			//----------------------------------------------------------------------------------------
			//	constructor
			//----------------------------------------------------------------------------------------
			establishConfiguration(owner);
			establishConfiguration(device);
			establishConfiguration(settings);
			establishConfiguration(getSettings().coverType);
			establishConfiguration(id);

			Prefix = ab.ka(843574088);
		}

		//----------------------------------------------------------------------------------------
		//	Entity Model
		//----------------------------------------------------------------------------------------

		private string homeKey() { return string.Format(ab.ka(843574131), getVar()); }
		private string roomKey() { return string.Format(ab.ka(843574127), getVar()); }

		//----------------------------------------------------------------------------------------
		//	Dispose
		//----------------------------------------------------------------------------------------

		public override void Dispose()
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843505821));
		}

		public override void establishAttributes()
		{
			onConsole?.Invoke(string.Format(ab.ka(843452208), Id, getName(), getSettings().promptScreen, getSettings().hasUi));

			// Without a UI or screen prompting, no attributes are created; retrieveAttributes
			// applies the same condition, so it never reads prompts that do not exist.
			if (!getSettings().hasUi || !getSettings().promptScreen) { return; }

			// Each prompt defaults to the matching settings default.
			getOwner().nd.addBoolean(homeKey(), ab.ka(843497523), ab.ka(843497685), getSettings().defHome, true, false);
			getOwner().nd.addBoolean(roomKey(), ab.ka(843497783), ab.ka(843497769), getSettings().defRoom, true, false);
		}

		public override void retrieveAttributes()
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843464133));

			var prompted = getSettings().hasUi && getSettings().promptScreen;
			// When prompted, the stored answers are used; otherwise defHome and defRoom are
			// copied, so the flags are set either way.
			getSettings().hasHome = prompted ? getOwner().nd.getBool(homeKey()) : getSettings().defHome;
			getSettings().hasRoom = prompted ? getOwner().nd.getBool(roomKey()) : getSettings().defRoom;
		}

		public override void establishProperties()
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + getName() + ab.ka(843489546));
		}
	}
}
