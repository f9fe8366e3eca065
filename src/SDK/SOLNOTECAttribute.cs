using System;

namespace SOLNOTEC.SDK
{
	/// <summary>
	/// Names of the value types a property or configuration value can carry; each equals its CLR type name.
	/// </summary>
	public enum PropertyTypes
	{
		String, Double, Int16, Int32, Int64, Boolean, DriverEntityValueRange, DriverEntityValueRelativeRange,
		DriverEntityAvailableValue, Enum, Object, Objects, Entries
	}

	/// <summary>
	/// One configuration value kept by <see cref="CPLLCIO"/>; Changed is set when a new value differs from the old.
	/// </summary>
	public class SOLNOTECAttribute<T> : ICPLLCAttribute
	{
		private T _value;

		public SOLNOTECAttribute(string id)
		{
			Id = id;
			Type = SOLNOTECGetType.getPropertyType<T>();
		}

		public string Id { get; }
		public PropertyTypes Type { get; }
		public bool Changed { get; set; }
		/// <summary>A secret (a password or key): its value is not shown.</summary>
		public bool isMasked { get; set; }

		public T Value
		{
			get { return _value; }
			set
			{
				// Assigning an equal value leaves Changed as it was. This class only ever sets the
				// flag; clearing it is up to the caller.
				if (!Equals(_value, value)) Changed = true;
				_value = value;
			}
		}

		public override string ToString()
		{
			// A masked value prints as five stars whatever its length.
			return string.Format("{0} = {1}{2}", Id, isMasked ? "*****" : Convert.ToString(Value), Changed ? " (changed)" : string.Empty);
		}
	}

	/// <summary>Names of the properties that several device models share.</summary>
	public static class SOLNOTECProperty
	{
		public const string property_available = "IsAvailable";
		public const string property_partsLink = "PartsLink";
		public const string property_supportedTuningModes = "SupportedTuningModes";
		public const string property_utility = "Utility";
		public const string property_variant = "Variant";
	}

	public delegate void sendBool(bool value);
	public delegate void sendNothing();
	public delegate void sendString(string message);
	public delegate void sendException(string area, Exception e);
}
