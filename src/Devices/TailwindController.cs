/*
 * Drives one Tailwind controller by POSTing JSON envelopes to its endpoint, with the key sent in a
 * cookie header, and keeps one door object for each door it reports. update and scopedFetch post
 * an info command, and parse turns the reply into controller identity, online state and door
 * status. parse raises onDiscovered and onChanged only after it releases doorLock. move posts an
 * action command, then queues the door and restarts a single settle timer; when the timer fires,
 * settled fetches status for just the queued doors. httpLock serialises posts and client swaps,
 * doorLock guards the door and pending lists, and the disposed flag stops further work.
 */
extern alias gcl;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using gcl.Crestron.SimplSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
	
	/// <summary>
	///	TailwindController
	/// 
	/// Tailwind garage door controller: one per IP address.
	/// Transport == local JSON over HTTP POST, the key is sent as a cookie header.
	/// One TailwindDoor per door reported by the controller.
	/// 
	/// </summary>
	public class TailwindController : IDisposable
	{
		public const string cManufacturer = "Tailwind";
		public const string cPath = "json";			
		public const string cTokenFail = "token fail";
		public const int cTimeout = 5;
		/// <summary>
		/// Upper bound on the door keys parse scans, whatever maximum the controller reports.
		/// </summary>
		public const int cMaxDoors = 3;
		public const int cSettleSeconds = 20;

		/// <summary>
		/// Swapped under httpLock by changeAddress and nulled by Dispose; post treats null as no
		/// answer.
		/// </summary>
		private SOLNOTECHttp http;
		/// <summary>
		/// Only one settle timer exists at a time: queueSettle disposes and replaces it, so each
		/// new move postpones the fetch.
		/// </summary>
		private SOLNOTECTimer settleTimer;								
		/// <summary>
		/// volatile so a Dispose on one thread is seen by timer and poll threads checking it.
		/// </summary>
		private volatile bool disposed;												
		private readonly object doorLock = new object();
		private readonly object httpLock = new object();
		/// <summary>
		/// Doors are added only in parse and never removed; outside code reads a copy through
		/// Doors.
		/// </summary>
		private readonly List<TailwindDoor> doors = new List<TailwindDoor>();

		/// <summary>
		/// Doors moved since the last settled fetch, held without duplicates.
		/// </summary>
		private readonly List<TailwindDoor> pending = new List<TailwindDoor>();

		public Action<string> onConsole;
		public Action<string, Exception> onException;
		internal Action<SOLNOTECBaseDevice> onDiscovered;	
		internal Action<SOLNOTECBaseDevice> onChanged;
		private string address;					
		private string key = string.Empty;
		private string macAddress = string.Empty;		
		private string name = string.Empty;										
		private string model = string.Empty;						
		private string firmware = string.Empty;										
		private bool online;						
		private bool registered;						
		private bool refused;										
		private bool answered;										
		private int missedCount;						
		/// <summary>
		/// Count of doors whose status changed in the most recent parse, not counting scope doors
		/// merged in afterwards.
		/// </summary>
		private int changedCount;										
		private TailwindResult last = TailwindResult.noAnswer; 
		private string lastInfo = string.Empty;  									

		/// Constructor
		internal TailwindController(string address, string key, Action<string> console, Action<string, Exception> exception) 
		{
			setAddress(address);
			setKey(key ?? string.Empty);
			onConsole = console;
			onException = exception;
			// Created after the callbacks are set because createHttp copies onConsole and
			// onException into the client.
			http = createHttp(address);
		}

		public string Address	   
		{
			get { return address; }
		}	

		/// action
		private void setAddress(string value)
		{
			address = value;
		}

		public string Key	   
		{
			get { return key; }
		}

		/// action
		internal void setKey(string value)
		{
			key = value;
		}

		public string MAC			   							
		{
			get { return macAddress; }
			
		}

		/// action
		private void setMac(string value)
		{
			macAddress = value;
		}

		public string Name		   									
		{
			get { return name; }
		}

		/// action
		private void setName(string value)
		{
			name = value;
		}
		
		public string Model		   									
		{
			get { return model; }
		}

		/// action
		private void setModel(string value)
		{
			model = value;
		}

		public string Firmware		   							
		{
			get { return firmware; }
		}

		/// action
		private void setFirmware(string value)
		{
			firmware = value;
		}

		public bool isOnline	   
		{
			get { return online; }
		}

		/// action
		private void setOnline(bool value)
		{
			online = value;
		}

		public bool isRegistered	   
		{
			get { return registered; }
		}

		/// action
		internal void setRegistered(bool value)
		{
			registered = value;
		}

		public bool isRefused		   
		{
			get { return refused; }
		}

		/// action
		internal void setRefused(bool value)
		{
			refused = value;
		}

		public bool isAnswered		   
		{
			get { return answered; }
		}

		/// action
		private void setAnswered(bool value)
		{
			answered = value;
		}

		public int missed
		{
			get { return missedCount; }
		}

		/// action
		internal void setMissed(int value)
		{
			missedCount = value;
		}

		public int lastChanged		   
		{
			get { return changedCount; }
		}

		/// action
		private void setLastChanged(int value)
		{
			changedCount = value;
		}

		public TailwindResult Last	   
		{
			get { return last; }
		}

		/// action
		private void setLast(TailwindResult value)
		{
			last = value;
		}

		public string LastInfo		   
		{
			get { return lastInfo; }
		}

		/// action
		private void setLastInfo(string value)
		{
			lastInfo = value;
		}

		public List<TailwindDoor> Doors	   
		{
			get
			{
				lock (doorLock)
				{
					// A copy, so callers can iterate while parse adds doors under the lock.
					return doors.ToList();
				}
			}
		}

		public override string ToString() 
		{
			return "TailwindController(" + Address + "  '" + Name + "', " + Model + ", " + Firmware + ", " + (isOnline ? "online" : "offline") + (isRegistered ? ", registered" : string.Empty);
		}

		/// Disposable
		public void Dispose()
		{
			onConsole?.Invoke("TAILWIND CONTROLLER, " + Address + " Disposed");
			// Set first so post, parse, move, queueSettle and scopedFetch stop doing work.
			disposed = true;
			settleTimer?.Dispose();
			settleTimer = null;

			SOLNOTECHttp c = http;
			// The field is cleared before the client is disposed, so a later post finds null and
			// returns noAnswer.
			http = null;
			c?.Dispose();
		}

		/// switch console output of controller, http client and doors
		public void setConsole(Action<string> console)
		{
			console?.Invoke("TAILWIND CONTROLLER, " + Address + " Console Enabled");
			onConsole = console;
			SOLNOTECHttp c = http;
			if (c != null)
			{
				c.onConsole = console;
			}
			// Iterates the Doors copy, so doorLock is not held while the callbacks are switched.
			foreach (TailwindDoor door in Doors)
			{
				door.onConsole = console;
			}
		}

		/// http client for the controller's JSON endpoint
		private SOLNOTECHttp createHttp(string host)
		{
			SOLNOTECHttp client = new SOLNOTECHttp(false, true)
			{
				onConsole = onConsole   
				,onException = onException
			};
			client.Link("http://" + host + "/" + cPath, cTimeout, TailwindHTTP.application_json);
			return client;
		}

		/// action - controller moved to a new address
		internal void changeAddress(string address)
		{
			onConsole?.Invoke("TAILWIND CONTROLLER, " + Address + ", ADDRESS CHANGE: " + address);

			if (disposed)//HANDLE EXIT
			{
				return;
			}

			try
			{
				lock (httpLock)
				{
					// The new client is built before the old one is disposed, all under httpLock,
					// so no post runs against a half-swapped client; isRegistered reads false
					// afterwards.
					SOLNOTECHttp old = http;
					setAddress(address);
					http = createHttp(address);
					setRegistered(false);
					old?.Dispose();
				}
				//tell the children
				foreach (TailwindDoor door in Doors)
				{
					// Doors carry their own Address copy, which is not updated by the swap itself.
					door.Address = address;
				}
			}
			catch (Exception e)
			{
				onException?.Invoke("TAILWIND CONTROLLER, " + Address + ", aua!!", e);
			}
		}

		/// POST wrapper - JSON answer type, or 401/403 when refused
		private TailwindResult post(JObject body, out JObject response)
		{ 
			response = null;
			setAnswered(false);

			SOLNOTECHttp client;
			// Stays noAnswer for a non-JSON reply other than 401/403, so, for example, a
			// plain-text HTTP 500 is noAnswer, not failed.
			TailwindResult result = TailwindResult.noAnswer;
			string info = string.Empty;
			try
			{
				lock (httpLock)
				{
					client = http;
					if (client == null || disposed)
					{
						// Returning here skips setLast, so Last and LastInfo keep the previous
						// post's values.
						return TailwindResult.noAnswer;
					}

					//headers, JSON
					string answer = client.postString(TailwindHTTP.user_code, body.ToString(Formatting.None), new Dictionary<string, string>{ { TailwindHTTP.cookie, Key } }, TailwindHTTP.application_json);
					setAnswered(client.Answered);
					// Falls back to the raw content when postString gives blank text but the
					// controller did answer.
					if (string.IsNullOrWhiteSpace(answer) && client.Answered)
					{
						answer = client.getContentString();
					}
					//
					if (!string.IsNullOrWhiteSpace(answer) && answer.TrimStart().StartsWith("{"))
					{
						response = JObject.Parse(answer);
						string type    = jsonString(response, TailwindHTTP.type);
						info = jsonString(response, TailwindHTTP.message);
						// The message field is preferred; the result field fills in only when
						// message is blank or missing.
						if (info == string.Empty)
						{
							info = jsonString(response, TailwindHTTP.result);
						}
						// success maps to ok, error maps to refused, and any other non-empty type
						// maps to failed; a reply with no type stays noAnswer.
						if (type.Equals(TailwindHTTP.type_success, StringComparison.OrdinalIgnoreCase))	
						{
							result = TailwindResult.ok;
						}
						else if (type.Equals(TailwindHTTP.type_error, StringComparison.OrdinalIgnoreCase))
						{
							result = TailwindResult.refused; 
						}
						else if (type != string.Empty)
						{
							result = TailwindResult.failed;
						}
					}
					else if (client.Answered)
					{
						// Without a JSON body, only HTTP 401 or 403 counts as refused.
						if (client.Status == 401 || client.Status == 403)
						{
							result = TailwindResult.refused;
						}
					}
					if (result != TailwindResult.ok)
					{
						onConsole?.Invoke(string.Format("TAILWIND CONTROLLER, {0}, COMMAND FAIL: {1}, INFO: {2}, RETURN: {3}", Address, result, info, client.Answered ? string.Format("HTTP {0}", client.Status) : "NO ANSWER " + client.NoAnswerReason + " (LIFECYCLE )"));
					}
				}
			}
			catch (Exception e)
			{
				// A JObject.Parse failure lands here with result still noAnswer.
				onException?.Invoke("TAILWIND CONTROLLER, " + Address + ", DODGY POST!", e);
			}
			// Recorded after every post that passed the null and disposed check, including ones
			// that threw.
			setLast(result);
			setLastInfo(info);
			return result;
		}

		/// build: top-level envelope for info, register and action commands
		private static JObject envelope(string cmd, string id, JObject fields, bool withProduct)
		{
			// Builds the command and its id, with fields under the dev key when given, nested
			// under the header key. The root always carries response_type and carries product only
			// when withProduct is set.
			JObject arguments = new JObject();
			arguments.Add(TailwindHTTP.cmd, cmd);
			arguments.Add(TailwindHTTP.id, id);
			if (fields != null)
			{ 
				arguments.Add(TailwindHTTP.dev, fields);
			}
			
			JObject root = new JObject();
			if (withProduct) 
			{ 
				root.Add(TailwindHTTP.product, TailwindHTTP.result_true);
			}
			
			root.Add(TailwindHTTP.response_type, TailwindHTTP.response_type_all);
			root.Add(TailwindHTTP.header, arguments);
			return root;
		}

		/// ACTION - load model/firmware and door states
		internal TailwindResult update(List<TailwindDoor> found)
		{
			onConsole?.Invoke("TAILWIND CONTROLLER, " + Address + ", Update");

			JObject answerObj;
			TailwindResult result = post(envelope(TailwindHTTP.cmd_info, TailwindHTTP.cmd_info_id, null, false), out answerObj);
			// A success reply lacking msgBody is downgraded to noAnswer, so parse never runs on
			// it.
			if (result == TailwindResult.ok && jsonString(answerObj, TailwindHTTP.msgBody) == string.Empty)
			{
				result = TailwindResult.noAnswer;
			}

			if (result == TailwindResult.ok)
			{
				// scope is null here, so only doors whose status changed are reported.
				parse(answerObj, found, null);
			}

			return result;
		}

		/// Patch each known door, add new doors; report discovered and changed doors
		internal void parse(JObject answer, List<TailwindDoor> found, List<TailwindDoor> scope)
		{ 
			onConsole?.Invoke("TAILWIND CONTROLLER, " + Address + ", BODY");
			try
			{
				// Collected under the lock so the callbacks below run with doorLock released.
				List<TailwindDoor> changedDoors = new List<TailwindDoor>();
				List<TailwindDoor> addedDoors = new List<TailwindDoor>();
				lock (doorLock)
				{ 
					if (disposed)
					{
						return;
					}
					// MAC and name are set only once. For example, msgBody "ab_12_cd_34" gives MAC
					// "ab12cd34" and name "GDO 12cd34"; a MAC shorter than 6 characters is used
					// whole.
					if (MAC == string.Empty)
					{
						setMac(mac(jsonString(answer, TailwindHTTP.msgBody)));
						setName("GDO " + (MAC.Length >= 6 ? MAC.Substring(MAC.Length - 6) : MAC));
					}
					//
					string product = jsonString(answer, TailwindHTTP.product);
					// Model and firmware are overwritten only by non-empty values.
					if (product != string.Empty)
					{
						setModel(product);
					}
					string firmware = jsonString(answer, TailwindHTTP.firmware);
					if (firmware != string.Empty)
					{
						setFirmware(firmware);
					}
					// Any parsed reply brings the controller online and resets the missed count.
					setOnline(true);
					setMissed(0);
					//Pull the doorN keys from JSON
					JObject msg = answer[TailwindHTTP.header] as JObject;
					// A missing maxDoor falls back to cMaxDoors, and a fractional value is
					// truncated. It limits only the creation of new doors: with maxDoor 2, an
					// unknown third door key is ignored, but an already known door 3 is still
					// updated.
					int maxDoors = (int)(jsonNumber(answer, TailwindHTTP.maxDoor) ?? cMaxDoors);
					for (int i = 0; i < cMaxDoors && msg != null; i++)
					{
						// The key is formatted with i + 1, so i = 0 reads the first door's key.
						JObject fields = msg[string.Format(TailwindHTTP.msgBodyAction, i + 1)] as JObject;
						if (fields == null)
						{
							continue;
						}

						//get existing or add new
						TailwindDoor door = doors.FirstOrDefault(existing => existing.Number == i + 1);
						if (door == null)
						{
							if (i < maxDoors) //ignore if GREATER
							{
								door = new TailwindDoor(this, i);
								door.onConsole = onConsole;
								door.onException = onException;
								// A missing or non-numeric lock or lockout field gives null, and
								// null != 0 is true, so it counts as set.
								door.applyStatus(jsonString(fields, TailwindHTTP.msgBodyDoorState)
									   , jsonNumber(fields, TailwindHTTP.msgBodyLockState) != 0
									   , jsonNumber(fields, TailwindHTTP.msgBodyLockOut) != 0
									   , true);
								doors.Add(door);
								// With a found list, as on the update path, new doors go to the
								// caller and onDiscovered is not raised; otherwise they are
								// reported through onDiscovered.
								if (found != null)
								{
									found.Add(door);
								}
								else
								{
                                    addedDoors.Add(door);
								}
							}	
						}
						else
						{
							door.Model = Model;
							if (door.applyStatus(jsonString(fields, TailwindHTTP.msgBodyDoorState)
									   , jsonNumber(fields, TailwindHTTP.msgBodyLockState) != 0
									   , jsonNumber(fields, TailwindHTTP.msgBodyLockOut) != 0
									   , true))
							{
								// Only doors whose applyStatus reports a change are queued for
								// onChanged.
								changedDoors.Add(door);
							}
						}
					}
				}
				//
				setLastChanged(changedDoors.Count);
				if (scope != null)
				{
					// Scope doors are appended without duplicates, so every door in a scoped fetch
					// is reported, changed or not.
					changedDoors.AddRange(scope.Where(dev => !changedDoors.Contains(dev)));
				}
				//
				foreach (TailwindDoor discovered in addedDoors)
				{
					onDiscovered?.Invoke(discovered);
				}
				foreach (TailwindDoor changed in changedDoors)
				{
					onChanged?.Invoke(changed);
				}
			}
			catch (Exception e)
			{
				onException?.Invoke("TAILWIND CONTROLLER, " + Address + ", BODY", e);
			}
		}

		/// ACTION - poll missed: go offline and report doors that became unavailable
		internal void markMissed()
		{
			onConsole?.Invoke(string.Format("TAILWIND CONTROLLER, {0}, MISSED: {1}", Address, isOnline));
			// Registration is cleared on every miss, even when the controller is already offline.
			setRegistered(false);
			// Already offline: the doors were marked unavailable by an earlier miss and are not
			// reported again.
			if (!isOnline)
			{
				return;
			}
			setOnline(false);
			foreach (TailwindDoor door in Doors)
			{
				// Only doors whose availability actually flips are reported.
				if (door.setOnline(false))
				{
					onChanged?.Invoke(door);
				}
			}
		}

		/// register the notify URL with the controller
		internal bool register(string notifyUrl)
		{
			onConsole?.Invoke("TAILWIND CONTROLLER, " + Address + ", 'USER_CODE': " + (string.IsNullOrEmpty(notifyUrl) ? "(none)" : "****"));
			if (string.IsNullOrEmpty(notifyUrl))
			{
				return false;
			}
			JObject fields = new JObject();
			fields.Add(TailwindHTTP.msgTokenFields, notifyUrl);
			fields.Add(TailwindHTTP.msgTokenRole, TailwindHTTP.msgTokenMaster);
			fields.Add(TailwindHTTP.msgTokenName, 1);
			JObject ignore;
			// Only an ok result registers; refused, failed and noAnswer all leave isRegistered
			// false.
			setRegistered(post(envelope(TailwindHTTP.cmd_action, TailwindHTTP.cmd_reg_id, fields, true), out ignore) == TailwindResult.ok);
			return isRegistered;
		}

		/// ACTION - open or close a door
		internal bool move(TailwindDoor door, bool open)
		{
			onConsole?.Invoke(string.Format("TAILWIND CONTROLLER, {0}, DOOR: {1}, COMMAND: CLOSE?: {2}", Address, door?.Number, (open ? TailwindHTTP.door_open : TailwindHTTP.door_closed)));
			if (door == null || disposed)
			{
				return false;
			}
			try
			{
				// A disabled or locked-out door gets no command, and onChanged re-sends its
				// current state to listeners.
				if (door.isDisabled)
				{
					onConsole?.Invoke(string.Format("TAILWIND CONTROLLER, {0}, DOOR {1} LOCKED OUT.", Address, door.Number));
					onChanged?.Invoke(door);
					return false;
				}
				SOLNOTECMoveState target = open ? SOLNOTECMoveState.opened : SOLNOTECMoveState.closed;

				//already at target: refresh state first
				if (door.isInitialized && door.state == target)
				{
					update(null);
					reportChanged();
				}
				//still at target: no command
				if (door.isInitialized && door.state == target)
				{
					onConsole?.Invoke(string.Format("TAILWIND CONTROLLER, {0}, DOOR {1} ALREADY {2}", Address, door.Number, door.state));
					onChanged?.Invoke(door);  
					return true;
				}
				//send command
				JObject fields = new JObject();
				// The segment uses the zero-based Index, not Number.
				fields.Add(TailwindHTTP.msgActionSegment, door.Index);
				fields.Add(TailwindHTTP.msgActionState, open ? TailwindHTTP.door_open : TailwindHTTP.door_closed);
				JObject ignore;
				if (post(envelope(TailwindHTTP.cmd_action, TailwindHTTP.cmd_action_door, fields, true), out ignore) == TailwindResult.ok)
				{
					// The door's state is not changed here; it comes from the settled fetch.
					queueSettle(door); //settle then re-poll
					return true;
				}
				//command failed: fetch this door's status
				scopedFetch(new List<TailwindDoor> { door });
			}
			catch (Exception e)
			{
				onException?.Invoke("TAILWIND CONTROLLER, " + Address + ", 'OPEN/CLOSE' DOOR!", e);
			}
			return false;
		}

		/// ACTION - queue moved door and restart settle timer
		private void queueSettle(TailwindDoor door)
		{
			onConsole?.Invoke(string.Format("TAILWIND CONTROLLER, {0}, AS TO DOOR: {1}", Address, door.Number));
			if (disposed)
			{
				return;
			}
			lock (doorLock)
			{
				if (!pending.Contains(door))
				{
					pending.Add(door);
				}
				// Restarting the timer means doors moved in quick succession share one fetch,
				// cSettleSeconds after the last move.
				settleTimer?.Dispose();
				settleTimer = new SOLNOTECTimer(new SOLNOTECTimer.onElapsed(settled), cSettleSeconds, false, false);
			}
		}

		/// ACTION - Settled: scoped authoritative fetch
		private void settled()
		{
			onConsole?.Invoke("TAILWIND CONTROLLER, " + Address + ", SCOPED FETCH");
			List<TailwindDoor> scope;
			lock (doorLock)
			{
				// Snapshot and clear under the lock, so doors moved during the fetch queue up for
				// the next round.
				scope = pending.ToList();
				pending.Clear();
			}
			scopedFetch(scope);
		}

		/// SCOPED FETCH
		private void scopedFetch(List<TailwindDoor> scope)
		{
			onConsole?.Invoke(string.Format("TAILWIND CONTROLLER, {0}, Command, ({1} doors)", Address, scope.Count));
			if (disposed)
			{
				return;
			}
			try
			{
				JObject answerObj;
				
				if (post(envelope(TailwindHTTP.cmd_info, TailwindHTTP.cmd_info_id, null, false), out answerObj) == TailwindResult.ok)
				{
					parse(answerObj, null, scope); 
					reportChanged();
				}
				else
				{
					// When the fetch fails, each scoped door is still reported with its unchanged
					// state, so listeners get a callback.
					foreach (TailwindDoor door in scope)
					{
						onChanged?.Invoke(door);//signal... 
					}
				}
			}
			catch (Exception e)
			{ 
				onException?.Invoke("TAILWIND CONTROLLER, " + Address + ", SCOPED FETCH", e);
			}
		}

		/// report count of changed doors
		private void reportChanged()
		{
			if (lastChanged == 0)
			{
				return;
			}
			onConsole?.Invoke(string.Format("TAILWIND CONTROLLER, {0}, {1} DOOR(S) UPDATED", Address, lastChanged));
			// Any changed door from the last parse clears isRegistered.
			setRegistered(false);
		}

		// the names SOLNOTECTailwind calls these by
		internal TailwindResult Refresh(List<TailwindDoor> found) { return update(found); }
		internal void Refresh(JObject answer, List<TailwindDoor> found, List<TailwindDoor> scope) { parse(answer, found, scope); }
		internal void SetToken(string value) { setKey(value); }
		internal void SetToken(bool value) { setRegistered(value); }
		internal void SetRefused(bool value) { setRefused(value); }
		internal void SetMissed(int value) { setMissed(value); }
		internal void ClearToken() { markMissed(); }
		internal void ReHome(string address) { changeAddress(address); }
		internal bool SetNotifyUrl(string url) { return register(url); }
		internal Action<SOLNOTECBaseDevice> onDoorAdded { set { onDiscovered = value; } }
		internal Action<SOLNOTECBaseDevice> onDoorChanged { set { onChanged = value; } }
		public string Mac { get { return MAC; } }
		internal static string Prop(JObject answer, string name) { return jsonString(answer, name); }

		// ACTION - MAC EXTRACTION + FORMAT...
		public static string mac(string devId)
		{
			// Drops '_', ':' and '-' separators and lower-cases the parts, so "ab-12:CD" gives
			// "ab12cd" and null gives an empty string.
			return string.Concat((devId ?? string.Empty).Split(new[] { '_', ':', '-' }, StringSplitOptions.RemoveEmptyEntries).Select(part => part.ToLowerInvariant()));
		}

		/// ACTION - JSON, default blank
		internal static string jsonString(JObject answer, string name)
		{
			JToken token = answer?[name];
			// Only scalars are returned as text; missing keys, JSON null, objects and arrays give
			// an empty string.
			if (token != null && token.Type != JTokenType.Object && token.Type != JTokenType.Array && token.Type != JTokenType.Null)
			{
				return token.ToString();
			}
			return string.Empty;
		}

		/// numeric + "true"/"false"...
		internal static double? jsonNumber(JObject answer, string name)
		{
			JToken token = answer?[name];
			if (token == null)
			{
				return null;
			}
			if (token.Type == JTokenType.Boolean)
			{
				// Booleans map to 1 or 0 and integers or floats convert to double; anything else,
				// including a numeric string such as "1", gives null.
				return ((bool)((JValue)token).Value) ? 1 : 0;
			}
			if (token.Type != JTokenType.Integer && token.Type != JTokenType.Float)
			{
				return null;
			}
			return Convert.ToDouble(((JValue)token).Value, CultureInfo.InvariantCulture);
		}
	}
}
