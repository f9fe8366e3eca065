using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK
{
	/// <summary>
	/// A command of an owner that the host runs through the owner's command executor. Parameters are declared with
	/// AddParameter, the result with AddReturn; once Create()d, a run calls onExecuted (and onExecute, whose result is
	/// returned), and hands returnedValue back to the host.
	/// </summary>
	public class SOLNOTECAction
	{
		/// <summary>
		/// Callers reach this only through onConsole, which hides it while the owner is not
		/// testing.
		/// </summary>
		private Action<string> _onConsole;
		public Action<string, Exception> onException;
		/// <summary>Runs with the action id and the host's parameters.</summary>
		public Action<string, IDictionary<string, DriverEntityValue>> onExecuted;
		/// <summary>Runs with the action id and the host's parameters; what it returns goes back to the host.</summary>
		public Func<string, IDictionary<string, DriverEntityValue>, object> onExecute;
		/// <summary>What the last run gives back to the host.</summary>
		public object returnedValue;

		private readonly ICPLLCOwner _owner;
		private int _parameters;

		public SOLNOTECAction(ICPLLCOwner owner, string id, string friendly = null)
		{
			_owner = owner;
			Id = id;
		}

		/// <summary>
		/// With no owner, logging stays on (the ?? true). With an owner, it is on only while
		/// isTesting.
		/// </summary>
		public Action<string> onConsole { get { return _owner?.isTesting ?? true ? _onConsole : null; } set { _onConsole = value; } }
		public string Id { get; }
		public bool isCreated { get; private set; }

		public override string ToString() { return "SOLNOTECAction: " + Id; }

		/// <summary>Declares a parameter; range, linkId, avail, units name the owner's properties that describe it. An enum or class type is described to the host.</summary>
		public SOLNOTECAction AddParameter<T>(string name, string range = null, string linkId = null, string avail = null, bool nullable = false, bool optional = false,
			string units = null, string relativeRange = null, string typeRef = null, string itemTypeRef = null, DriverEntityValueType type = default(DriverEntityValueType))
		{
			// Only counted, for the Create log line.
			_parameters++;
			return describe<T>(typeRef ?? itemTypeRef);
		}

		/// <summary>A parameter whose values are the names of the enum E.</summary>
		public SOLNOTECAction AddEnumParameter<E>(string name, string friendly = null) where E : struct
		{
			return AddParameter<E>(name);
		}

		/// <summary>Declares what a run gives back; an enum or class type is described to the host.</summary>
		public SOLNOTECAction AddReturn<T>(string typeRef)
		{
			return describe<T>(typeRef);
		}

		private SOLNOTECAction describe<T>(string typeRef)
		{
			// Only enum and object types given without a type ref are registered with the owner.
			// Primitives, types that name their ref, and actions without an owner register
			// nothing.
			if (typeRef == null && _owner != null && (typeof(T).IsEnum || SOLNOTECEntityConvert.isObject(typeof(T))))
				SOLNOTECTypeDefinition.FromType(_owner, typeof(T), null);
			return this;
		}

		/// <summary>Makes the action available to the host (as a programmable sequence action and/or one shown in the UI).</summary>
		public void Create(bool programmable = true, bool visibleInUi = true)
		{
			onConsole?.Invoke(string.Format("SOLNOTECAction: Create {0} ({1} parameters, programmable {2}, UI {3})", Id, _parameters, programmable, visibleInUi));
			isCreated = true;
		}

		/// <summary>Runs the action for the host: the handlers get the parameters, the host gets returnedValue.</summary>
		public DriverEntityValue? Execute(IDictionary<string, DriverEntityValue> parameters)
		{
			onConsole?.Invoke("SOLNOTECAction: Execute " + Id);
			// Handlers never see null: a missing parameter set from the host becomes an empty
			// dictionary.
			parameters = parameters ?? new Dictionary<string, DriverEntityValue>();
			// Cleared first, so the previous run's value never leaks into this one. A throwing
			// handler or a missing onExecute returns null.
			returnedValue = null;
			try
			{
				// onExecuted runs first. If it throws, onExecute is skipped. Exceptions go to
				// onException and never reach the host.
				onExecuted?.Invoke(Id, parameters);
				if (onExecute != null) returnedValue = onExecute(Id, parameters);
			}
			catch (Exception e)
			{
				onException?.Invoke("SOLNOTECAction: Execute " + Id, e);
			}
			// A null result gives the host no value at all, not an empty DriverEntityValue.
			if (returnedValue == null) return null;
			return SOLNOTECEntityConvert.toValue(returnedValue, SOLNOTECEntityConvert.lookupFor(_owner));
		}

		#region Builders
		/// <summary>Replaces the owner's action <paramref name="id"/> with a new one shown in the UI.</summary>
		public static SOLNOTECAction UI(ICPLLCOwner owner, string id)
		{
			return make(owner, id, id, false, true);
		}

		/// <summary>Replaces the owner's action <paramref name="id"/> with a new programmable sequence action.</summary>
		public static SOLNOTECAction SQ(ICPLLCOwner owner, string id, string friendly)
		{
			return make(owner, id, friendly, true, false);
		}

		/// <summary>Replaces the owner's action <paramref name="id"/> with one that sets a value, its parameter "value".</summary>
		public static SOLNOTECAction set<T>(ICPLLCOwner owner, string id)
		{
			return make(owner, id, id, false, true, a => a.AddParameter<T>("value"));
		}

		/// <summary>Replaces the owner's action <paramref name="id"/> with a sequence action taking one parameter.</summary>
		public static SOLNOTECAction get<T>(ICPLLCOwner owner, string id, string friendly, string parameter, string units = null, string range = null, string avail = null)
		{
			return make(owner, id, friendly, true, false, a => a.AddParameter<T>(parameter, range, null, avail, false, false, units));
		}

		/// <summary>Removes the owner's action <paramref name="id"/>.</summary>
		public static void Remove(ICPLLCOwner owner, string id)
		{
			owner?.Actions.Remove(id);
		}

		/// <summary>
		/// Parameters are declared before Create. The indexer then replaces any action already
		/// stored under id. owner must not be null here, unlike in Remove.
		/// </summary>
		private static SOLNOTECAction make(ICPLLCOwner owner, string id, string friendly, bool programmable, bool visibleInUi, Action<SOLNOTECAction> declare = null)
		{
			SOLNOTECAction action = new SOLNOTECAction(owner, id, friendly);
			declare?.Invoke(action);
			action.Create(programmable, visibleInUi);
			owner.Actions[id] = action;
			return action;
		}
		#endregion

		#region Parameters
		/// <summary>The parameter <paramref name="key"/> as T (a host type as the host converts it); T's default when it is missing or does not convert.</summary>
		public static T getType<T>(IDictionary<string, DriverEntityValue> parameters, string key)
		{
			DriverEntityValue value;
			// A null dictionary, null key or missing key gives default(T): 0, false or null.
			if (parameters == null || key == null || !parameters.TryGetValue(key, out value)) return default(T);
			try
			{
				T result = SOLNOTECEntityConvert.fromValue<T>(value);
				// For a non-nullable value type T the result is never null, so the host's own
				// conversion is tried only for reference and nullable types.
				return result != null || !value.TryGetValue(out T host) ? result : host;    // the host's own types convert as the host does
			}
			catch (Exception) { return default(T); }
		}

		public static double getDouble(IDictionary<string, DriverEntityValue> parameters, string key) { return getType<double>(parameters, key); }
		public static long getLong(IDictionary<string, DriverEntityValue> parameters, string key) { return getType<long>(parameters, key); }
		public static bool getBool(IDictionary<string, DriverEntityValue> parameters, string key) { return getType<bool>(parameters, key); }
		public static string getString(IDictionary<string, DriverEntityValue> parameters, string key) { return getType<string>(parameters, key); }
		public static double? getDoubleNull(IDictionary<string, DriverEntityValue> parameters, string key) { return getType<double?>(parameters, key); }
		public static long? getLongNull(IDictionary<string, DriverEntityValue> parameters, string key) { return getType<long?>(parameters, key); }
		public static bool? getBoolNull(IDictionary<string, DriverEntityValue> parameters, string key) { return getType<bool?>(parameters, key); }

		/// <summary>A value for the console: the number, or "null".</summary>
		public static string getDoubleDisplay(double? value) { return value.HasValue ? value.Value.ToString() : "null"; }
		public static string getLongDisplay(long? value) { return value.HasValue ? value.Value.ToString() : "null"; }
		#endregion
	}
}
