/*
 * Maps CLR types to the entity model's PropertyTypes and DriverEntityValueType, and converts
 * values into DriverEntityValue. getPropertyType chooses a PropertyTypes for T.
 * getDriverEntityValue converts a value according to that choice, and getDriverEntityValueType
 * gives the value type that goes with it. The collection helpers drive getPropertyType's fallback,
 * and convertToIEnumerable turns a single value into a sequence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.SimplSharp;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// For discerning the SOLNOTECParam type by Generic type.
    /// </summary>
    public static class SOLNOTECGetType
    {
        /// <summary>
        /// Gets the property type based on the generic type parameter.
        /// </summary>
        public static PropertyTypes getPropertyType<T>()
        {
            Type t              = typeof(T);
            Type underlyingType = Nullable.GetUnderlyingType(t);
            // effectiveType strips Nullable, so float and float? are handled alike by the first
            // checks. The bool, double, short, int and long checks test underlyingType, so only
            // the nullable forms match there. For example, int? gives Int32 there, while plain int
            // falls through to the name parse below, where "Int32" also yields Int32.
            Type effectiveType  = underlyingType ?? t;

            if (effectiveType == typeof(float) || effectiveType == typeof(decimal))
                return PropertyTypes.Double;

            // Byte-sized and unsigned integers all widen to Int64, so a uint such as 4000000000
            // still fits.
            if (effectiveType == typeof(byte) || effectiveType == typeof(sbyte) || effectiveType == typeof(ushort) || effectiveType == typeof(uint) || effectiveType == typeof(ulong))
                return PropertyTypes.Int64;

            if (effectiveType == typeof(SOLNOTECRange))
                return PropertyTypes.DriverEntityValueRange;

            // Whatever SOLNOTECEntityConvert.isText accepts becomes String, and this is checked
            // before the nullable primitive cases.
            if (SOLNOTECEntityConvert.isText(effectiveType))
                return PropertyTypes.String;

            if (underlyingType == typeof(bool))
                return PropertyTypes.Boolean;

            if (underlyingType == typeof(double))
                return PropertyTypes.Double;

            if (underlyingType == typeof(short))
                return PropertyTypes.Int16;

            if (underlyingType == typeof(int))
                return PropertyTypes.Int32;

            if (underlyingType == typeof(long))
                return PropertyTypes.Int64;

            try
            {
                // Matches the type's simple name against the PropertyTypes member names.
                // Enum.Parse is case-sensitive here and throws when nothing matches, which leads
                // into the catch. A nullable type is named Nullable`1, which is why the nullable
                // cases are handled above.
                return (PropertyTypes)Enum.Parse(typeof(PropertyTypes), typeof(T).Name);
            }
            catch (Exception)
            {                
                // Order matters here. Enums come first. Whatever isDictionary accepts becomes
                // Object before the enumerable checks run, and any other non-enumerable type is
                // also Object. Enumerables of SOLNOTECEntry become DriverEntityAvailableValue, and
                // every other enumerable becomes Objects.
                if (t.IsEnum)
                    return PropertyTypes.Enum;

                if (SOLNOTECEntityConvert.isDictionary(t))
                    return PropertyTypes.Object;

                if(!determineIEnumerable<T>())
                    return PropertyTypes.Object;

                // getCollectionType returns null for generic collections other than the three it
                // recognises. For example, HashSet<SOLNOTECEntry> gives null here and ends up as
                // Objects.
                if (getCollectionType<T>() == "SOLNOTECEntry")
                    return PropertyTypes.DriverEntityAvailableValue;

                return PropertyTypes.Objects;
            }
        }
        /// <summary>
        /// Determines if the object is IEnumerable.
        /// </summary>
        public static bool determineIEnumerable<T>()
        {
            // Matches on the text of the interface name, so any implemented interface whose name
            // contains IEnumerable, generic or not, counts.
            return typeof(T).GetInterfaces().Any(b => b.Name.Contains("IEnumerable"));
        }

        /// <summary>
        /// Returns the type of collection, null if not collection.
        /// </summary>
        public static string getCollectionType<T>()
        {
            Type t = typeof(T);

            if (t.IsArray)
            {
                // Returns only the simple element name, so SOLNOTECEntry[] yields "SOLNOTECEntry"
                // whatever its namespace.
                return t.GetElementType()?.Name;
            }

            if (t.IsGenericType)
            {
                Type definition = t.GetGenericTypeDefinition();

                // Compares the generic definition itself, so only ICollection<T>, IEnumerable<T>
                // and List<T> as T are recognised, not classes that merely implement them.
                if (definition == typeof(ICollection<>) || definition == typeof(IEnumerable<>) || definition == typeof(List<>))                
                    return t.GetGenericArguments()[0]?.Name; 
            }
            return null;
        }

        /// <summary>
        /// Encapsulates return value of DriverEntityValue.
        /// </summary>
        public static DriverEntityValue getDriverEntityValue<T>(ICPLLCOwner owner, PropertyTypes pt, T value, string name = "", bool isTesting = false)
        {
            if(isTesting)
                CrestronConsole.PrintLine($"SOLNOTEC Property: {name}, Property Type: {pt.ToString()}" );

            DriverEntityValue driverValue = new DriverEntityValue();
            try
            {
                // A nullable T holding no value, such as an empty int?, returns the default
                // DriverEntityValue before the switch. A null reference-type value is not stopped
                // here and goes on to conversion.
                if (value == null && Nullable.GetUnderlyingType(typeof(T)) != null)
                    return driverValue;

                switch (pt)
                {
                    case PropertyTypes.String:

                        // Text types are converted by SOLNOTECEntityConvert.toValue with no
                        // lookup. Any other value sent as String, such as a number, is turned into
                        // text with Convert.ToString.
                        if (SOLNOTECEntityConvert.isText(Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T)))
                            driverValue = SOLNOTECEntityConvert.toValue(value, null);
                        else
                            driverValue = new DriverEntityValue(Convert.ToString(value));
                        break;

                    case PropertyTypes.Double:

                        driverValue = new DriverEntityValue(Convert.ToDouble(value));
                        break;

                    case PropertyTypes.Int16:

                        // Int16 and Int32 are widened to long so every integer is stored as
                        // 64-bit, matching getDriverEntityValueType. Convert.ToInt16 throws
                        // OverflowException for a value such as 40000, and the catch then leaves
                        // the default value.
                        driverValue = new DriverEntityValue((long)Convert.ToInt16(value));
                        break;

                    case PropertyTypes.Int32:

                        driverValue = new DriverEntityValue((long)Convert.ToInt32(value));
                        break;

                    case PropertyTypes.Int64:

                        driverValue = new DriverEntityValue(Convert.ToInt64(value));
                        break;

                    case PropertyTypes.Boolean:

                        driverValue = new DriverEntityValue(Convert.ToBoolean(value));
                        break;

                    case PropertyTypes.Enum:
                                                
                        // Enums are converted with the lookup obtained for this owner, the same
                        // route Object and Objects take below.
                        driverValue = SOLNOTECEntityConvert.toValue(value, SOLNOTECEntityConvert.lookupFor(owner));
                        break;

                    case PropertyTypes.DriverEntityValueRange:

                        if (value is SOLNOTECRange)
                        {                            
                            //Value is already SOLNOTECRange
                            driverValue = SOLNOTECEntityConvert.toValue(value, null);
                        }
                        else
                        {
                            // Convert.ChangeType succeeds only when value already is a
                            // DriverEntityValueRange or converts to one through IConvertible.
                            // Otherwise it throws and the catch leaves the default value.
                            var range = (DriverEntityValueRange)Convert.ChangeType(value, typeof(DriverEntityValueRange));

                            driverValue = new DriverEntityValue(range);
                        }                            
                        break;

                    case PropertyTypes.DriverEntityValueRelativeRange:

                        {
                            var range = (DriverEntityValueRelativeRange)Convert.ChangeType(value, typeof(DriverEntityValueRelativeRange));

                            driverValue = new DriverEntityValue(range);
                        }                        
                        break;

                    case PropertyTypes.DriverEntityAvailableValue:

                        // The cast works only when value already is a sequence of
                        // DriverEntityAvailableValue; anything else throws into the catch.
                        driverValue = new DriverEntityValue((IEnumerable<DriverEntityAvailableValue>)value);
                        break;

                    case PropertyTypes.Object:
                    case PropertyTypes.Objects:
                        
                        driverValue = SOLNOTECEntityConvert.toValue(value, SOLNOTECEntityConvert.lookupFor(owner));
                        break;

                    case PropertyTypes.Entries:
                        // Casts value to string-keyed pairs whose values are of type T and hands
                        // the conversion to the owner's Base.
                        driverValue = owner.Base.getDriverEntity<T>((IEnumerable<KeyValuePair<string,T>>)value);
                        break;
                }
            }
            catch (Exception e)
            {
                // Conversion failures are swallowed. The caller receives driverValue as it stood
                // before the failed step, normally the default-constructed value, and the failure
                // is reported only in testing mode.
                if (isTesting)
                    CrestronConsole.PrintLine($"Cannot determine DriverEntityValue for {name}, value, {pt}, Error: {e.Message}");
            }

            if (isTesting)
                CrestronConsole.PrintLine($"SOLNOTEC DriverEntityValue for {name} = {driverValue}");

            return driverValue;
        }
        /// <summary>
        /// Returns a DriverEntityValueType based on Type.
        /// </summary>
        public static DriverEntityValueType getDriverEntityValueType<T>(ICPLLCOwner owner, PropertyTypes pt)
        {
            // PropertyTypes with no case below, such as Entries, return this default-constructed
            // value.
            DriverEntityValueType driverTypeValue = new DriverEntityValueType();

            switch (pt)
            {
                case PropertyTypes.String:

                    driverTypeValue = DriverEntityValueType.String;
                    break;

                case PropertyTypes.Double:

                    driverTypeValue = DriverEntityValueType.Double;
                    break;

                case PropertyTypes.Int16:
                case PropertyTypes.Int32:
                case PropertyTypes.Int64:

                    driverTypeValue = DriverEntityValueType.Int64;
                    break;

                case PropertyTypes.Boolean:

                    driverTypeValue = DriverEntityValueType.Boolean;
                    break;

                case PropertyTypes.DriverEntityValueRange:

                    driverTypeValue = DriverEntityValueType.DriverEntityValueRange;
                    break;

                case PropertyTypes.DriverEntityValueRelativeRange:

                    driverTypeValue = DriverEntityValueType.DriverEntityValueRelativeRange;
                    break;

                case PropertyTypes.DriverEntityAvailableValue:

                    driverTypeValue = DriverEntityValueType.DriverEntityAvailableValue;
                    break;

                case PropertyTypes.Enum:

                    // Enum reports String and Objects reports DriverEntityAvailableValue, so for
                    // these two the value type differs from the PropertyTypes name.
                    driverTypeValue = DriverEntityValueType.String;
                    break;

                case PropertyTypes.Object:

                    driverTypeValue = DriverEntityValueType.Object;
                    break;

                case PropertyTypes.Objects:

                    driverTypeValue = DriverEntityValueType.DriverEntityAvailableValue;
                    break;
            }
            return driverTypeValue;
        }

        /// <summary>
        /// Converts a T to an IEnumerable<T>  
        /// </summary>
        public static IEnumerable<T> convertToIEnumerable<T>(T input)
        {
            // A null input yields an empty sequence rather than one holding null.
            if (input == null)
                return Enumerable.Empty<T>();

            // An enumerable input is returned element by element when every element is a T, or is
            // null where T allows null. For example, with T as object, a list holding 1 and 2
            // gives 1, 2. With T as string, "ab" enumerates chars, fails the test, and becomes a
            // one-item sequence. An empty enumerable passes All and comes back empty.
            if (input is IEnumerable enumerable && enumerable.Cast<object>().All(e => e == null ? default(T) == null : e is T))
                return enumerable.Cast<T>();

            return Enumerable.Repeat(input, 1);
        }
    }
}
