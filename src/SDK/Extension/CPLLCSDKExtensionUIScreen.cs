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
			cfe(owner);
			cfe(device);
			cfe(settings);
			cfe(fap().coverType);
			cfe(id);

			Prefix = ab.ka(843574088);
		}

		//----------------------------------------------------------------------------------------
		//	Entity Model
		//----------------------------------------------------------------------------------------

		private string homeKey() { return string.Format(ab.ka(843574131), faq()); }
		private string roomKey() { return string.Format(ab.ka(843574127), faq()); }

		//----------------------------------------------------------------------------------------
		//	Dispose
		//----------------------------------------------------------------------------------------

		public override void Dispose()
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + far() + ab.ka(843505821));
		}

		public override void establishAttributes()
		{
			onConsole?.Invoke(string.Format(ab.ka(843452208), Id, far(), fap().promptScreen, fap().hasUi));

			if (!fap().hasUi || !fap().promptScreen) { return; }

			cfe().nd.addBoolean(homeKey(), ab.ka(843497523), ab.ka(843497685), fap().defHome, true, false);
			cfe().nd.addBoolean(roomKey(), ab.ka(843497783), ab.ka(843497769), fap().defRoom, true, false);
		}

		public override void retrieveAttributes()
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + far() + ab.ka(843464133));

			var e = fap().hasUi && fap().promptScreen;
			fap().hasHome = e ? cfe().nd.getBool(homeKey()) : fap().defHome;
			fap().hasRoom = e ? cfe().nd.getBool(roomKey()) : fap().defRoom;
		}

		public override void establishProperties()
		{
			onConsole?.Invoke(Id + ab.ka(843464556) + far() + ab.ka(843489546));
		}
	}
}
