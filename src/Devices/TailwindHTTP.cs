namespace SOLNOTEC.Devices
{
	/// <summary>
	///	TailwindHTTP
	/// 
	/// Keys and values of the Tailwind local JSON API (POST /json, TOKEN header) as TailwindController builds and reads them.
	/// 
	/// </summary>
	public static class TailwindHTTP
	{
		//transport
		public const string user_code = "";				//the POST goes to the linked /json URL itself
		public const string cookie = "TOKEN";				//local control key header
		public const string application_json = "application/json";

		//request envelope
		public const string product = "product";
		public const string result_true = "iQ3";
		public const string response_type = "version";
		public const string response_type_all = "0.1";
		public const string header = "data";
		public const string cmd = "type";
		public const string cmd_info = "get";
		public const string cmd_action = "set";
		public const string id = "name";
		public const string cmd_info_id = "dev_st";
		public const string cmd_action_door = "door_op";
		public const string cmd_reg_id = "notify_url";
		public const string dev = "value";

		//answer
		public const string type = "result";
		public const string type_success = "OK";
		public const string type_error = "Fail";
		public const string message = "message";
		public const string result = "info";
		public const string msgBody = "dev_id";
		public const string firmware = "fw_ver";
		public const string maxDoor = "door_num";
		/// <summary>
		/// This is a format pattern for a per-door key. For example, string.Format(msgBodyAction,
		/// 1) gives "door1".
		/// </summary>
		public const string msgBodyAction = "door{0}";
		public const string msgBodyDoorState = "status";
		public const string msgBodyLockState = "lockup";
		public const string msgBodyLockOut = "disabled";
		/// <summary>
		/// The door state is lowercased before it is compared with these, so both values must stay
		/// lowercase.
		/// </summary>
		public const string door_open = "open";
		public const string door_closed = "close";

		//door_op value
		public const string msgActionSegment = "door_idx";
		public const string msgActionState = "cmd";

		//notify_url value
		public const string msgTokenFields = "url";
		public const string msgTokenRole = "proto";
		public const string msgTokenMaster = "udp";
		public const string msgTokenName = "enable";
	}
}
