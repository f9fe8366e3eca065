// Stand-in for the Crestron host SDK's Crestron.DeviceDrivers.EntityModel.Data namespace, written from the driver's
// calls: the values that travel between a driver and its host, with real conversions to and from CLR values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>Kind of a value; the names after Dictionary are other names the driver uses for the same kinds.</summary>
    public enum DriverEntityValueType
    {
        Null, Unknown, String, Boolean, Integer, Double, Range, RelativeRange, AvailableValue, List, Dictionary,
        Int = Integer, Int64 = Integer, Collection = List, Object = Dictionary,
        DriverEntityValueRange = Range, DriverEntityValueRelativeRange = RelativeRange, DriverEntityAvailableValue = AvailableValue
    }

    /// <summary>A value as the host carries it: null, text, boolean, integer, double, range, available value, list or dictionary.</summary>
    public readonly struct DriverEntityValue
    {
        private readonly object value;

        private DriverEntityValue(DriverEntityValueType type, object value)
        {
            Type = value == null ? DriverEntityValueType.Null : type;
            this.value = value;
        }

        public DriverEntityValue(string value) : this(DriverEntityValueType.String, value) { }
        public DriverEntityValue(bool value) : this(DriverEntityValueType.Boolean, value) { }
        public DriverEntityValue(long value) : this(DriverEntityValueType.Integer, value) { }
        public DriverEntityValue(double value) : this(DriverEntityValueType.Double, value) { }
        public DriverEntityValue(DriverEntityValueRange value) : this(DriverEntityValueType.Range, value) { }
        public DriverEntityValue(DriverEntityValueRelativeRange value) : this(DriverEntityValueType.RelativeRange, value) { }
        public DriverEntityValue(DriverEntityAvailableValue value) : this(DriverEntityValueType.AvailableValue, value) { }
        public DriverEntityValue(IEnumerable<DriverEntityAvailableValue> values) : this(values?.Select(v => new DriverEntityValue(v))) { }
        public DriverEntityValue(IEnumerable<DriverEntityValue> values)
            : this(DriverEntityValueType.List, values == null ? null : new DriverEntityValueList(values)) { }
        public DriverEntityValue(IEnumerable<KeyValuePair<string, DriverEntityValue>> entries)
            : this(DriverEntityValueType.Dictionary, entries == null ? null : new DriverEntityValueDictionary(entries)) { }

        public DriverEntityValueType Type { get; }

        /// <summary>The value as T; throws when it does not convert.</summary>
        public T GetValue<T>()
        {
            if (TryGetValue(out T result)) return result;
            throw new InvalidCastException("Value " + this + " is not a " + typeof(T).Name);
        }

        /// <summary>The value as T, or T's default when it does not convert.</summary>
        public T GetValueAs<T>()
        {
            TryGetValue(out T result);
            return result;
        }

        /// <summary>The value as text; throws when it is none.</summary>
        public string StringValue => GetValue<string>();

        /// <summary>The value as a double; throws when it is no number.</summary>
        public double DoubleValue => GetValue<double>();

        /// <summary>The items of a list value as T, or null when it is no list of T.</summary>
        public List<T> GetValueAsList<T>()
        {
            TryGetValueAsList(out List<T> result);
            return result;
        }

        public bool TryGetValueAsList<T>(out List<T> result)
        {
            bool ok = convert(typeof(List<T>), out object o);
            result = ok ? (List<T>) o : null;
            return ok;
        }

        /// <summary>
        /// Converts to T: the same kind as carried, integers and doubles to any number type (a double to an integer
        /// type only when whole), text or integer to an enum, lists to lists or arrays, dictionaries to objects.
        /// </summary>
        public bool TryGetValue<T>(out T result)
        {
            bool ok = convert(typeof(T), out object o);
            result = ok && o != null ? (T) o : default(T);
            return ok;
        }

        public bool TryGetValue(ref string value) => tryGet(ref value);
        public bool TryGetValue(ref bool value) => tryGet(ref value);
        public bool TryGetValue(ref long value) => tryGet(ref value);
        public bool TryGetValue(ref double value) => tryGet(ref value);
        public bool TryGetValue(ref DriverEntityValueRange value) => tryGet(ref value);
        public bool TryGetValue(ref DriverEntityAvailableValue value) => tryGet(ref value);
        public bool TryGetValue(ref DriverEntityValueList value) => tryGet(ref value);
        public bool TryGetValue(ref DriverEntityValueDictionary value) => tryGet(ref value);

        private bool tryGet<T>(ref T target)
        {
            if (!TryGetValue(out T result)) return false;
            target = result;
            return true;
        }

        private bool convert(Type t, out object result)
        {
            result = null;
            if (t == typeof(DriverEntityValue)) { result = this; return true; }
            Type underlying = Nullable.GetUnderlyingType(t);
            if (value == null) return underlying != null;
            t = underlying ?? t;
            if (t.IsInstanceOfType(value)) { result = value; return true; }
            if (t.IsEnum)
            {
                if (value is long l) { result = Enum.ToObject(t, l); return true; }
                string text = value as string;
                string name = Enum.GetNames(t).FirstOrDefault(n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase));
                if (name != null) result = Enum.Parse(t, name);
                return name != null;
            }
            if ((value is long || value is double) && (t.IsPrimitive && t != typeof(bool) && t != typeof(char) || t == typeof(decimal)))
            {
                bool whole = t == typeof(double) || t == typeof(float) || t == typeof(decimal) || !(value is double d) || d == Math.Truncate(d);
                try { result = whole ? Convert.ChangeType(value, t, CultureInfo.InvariantCulture) : null; }
                catch (OverflowException) { return false; }
                return whole;
            }
            if (value is DriverEntityValueList list) return toList(list, t, out result);
            if (value is DriverEntityValueDictionary entries) return toObject(entries, t, out result);
            return false;
        }

        private static bool toList(DriverEntityValueList list, Type t, out object result)
        {
            result = null;
            Type itemType = t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericArguments().Length == 1 ? t.GetGenericArguments()[0] : null;
            Type listType = itemType == null ? null : typeof(List<>).MakeGenericType(itemType);
            if (itemType == null || !t.IsArray && !t.IsAssignableFrom(listType)) return false;
            var items = (IList) Activator.CreateInstance(listType);
            foreach (DriverEntityValue element in list)
            {
                if (!element.convert(itemType, out object o)) return false;
                items.Add(o);
            }
            if (!t.IsArray) { result = items; return true; }
            Array array = Array.CreateInstance(itemType, items.Count);
            items.CopyTo(array, 0);
            result = array;
            return true;
        }

        /// <summary>Builds an object from entries keyed by its constructor parameters and writable properties (any case).</summary>
        private static bool toObject(DriverEntityValueDictionary entries, Type t, out object result)
        {
            result = null;
            if (t.IsPrimitive || t == typeof(string) || t.IsInterface || t.IsAbstract) return false;
            ConstructorInfo ctor = t.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
            if (ctor == null && !t.IsValueType) return false;
            var args = new List<object>();
            foreach (ParameterInfo p in ctor?.GetParameters() ?? new ParameterInfo[0])
            {
                object a = null;
                if (find(entries, p.Name, out DriverEntityValue e) && !e.convert(p.ParameterType, out a)) return false;
                args.Add(a ?? (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null));
            }
            result = ctor != null ? ctor.Invoke(args.ToArray()) : Activator.CreateInstance(t);
            foreach (PropertyInfo p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (p.CanWrite && p.GetIndexParameters().Length == 0 && find(entries, key(p), out DriverEntityValue e) && e.convert(p.PropertyType, out object a))
                    p.SetValue(result, a);
            }
            return true;
        }

        private static bool find(DriverEntityValueDictionary entries, string name, out DriverEntityValue found)
        {
            KeyValuePair<string, DriverEntityValue> entry = entries.FirstOrDefault(e => string.Equals(e.Key, name, StringComparison.OrdinalIgnoreCase));
            found = entry.Value;
            return entry.Key != null;
        }

        private static string key(PropertyInfo p) => p.GetCustomAttribute<EntityValueAttribute>()?.Id ?? camelCase(p.Name);

        internal static string camelCase(string name) => string.IsNullOrEmpty(name) ? name : char.ToLowerInvariant(name[0]) + name.Substring(1);

        /// <summary>
        /// The host's value for a CLR value: numbers, text, booleans, enums (camelCase names), the value types above,
        /// dictionaries, lists, and other objects as dictionaries of their public properties (camelCase keys).
        /// </summary>
        internal static DriverEntityValue From(object value)
        {
            switch (value)
            {
                case null: return default(DriverEntityValue);
                case DriverEntityValue v: return v;
                case string s: return new DriverEntityValue(s);
                case bool b: return new DriverEntityValue(b);
                case DriverEntityValueRange r: return new DriverEntityValue(r);
                case DriverEntityValueRelativeRange r: return new DriverEntityValue(r);
                case DriverEntityAvailableValue a: return new DriverEntityValue(a);
                case Enum e: return new DriverEntityValue(camelCase(e.ToString()));
                case double _: case float _: case decimal _: return new DriverEntityValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                case IConvertible _ when value.GetType().IsPrimitive && !(value is char): return new DriverEntityValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                case IDictionary d:
                    var entries = new List<KeyValuePair<string, DriverEntityValue>>();
                    for (IDictionaryEnumerator e = d.GetEnumerator(); e.MoveNext();)
                        entries.Add(new KeyValuePair<string, DriverEntityValue>(Convert.ToString(e.Key, CultureInfo.InvariantCulture), From(e.Value)));
                    return new DriverEntityValue(entries);
                case IEnumerable items: return new DriverEntityValue(items.Cast<object>().Select(From));
            }
            return new DriverEntityValue(value.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.GetIndexParameters().Length == 0 && p.GetValue(value) != null)
                .Select(p => new KeyValuePair<string, DriverEntityValue>(key(p), From(p.GetValue(value)))));
        }

        public override string ToString()
        {
            switch (value)
            {
                case null: return "null";
                case bool b: return b ? "true" : "false";
                case double d: return d.ToString(CultureInfo.InvariantCulture);
                case DriverEntityValueList l: return "[" + string.Join(", ", l) + "]";
                case DriverEntityValueDictionary d: return "{" + string.Join(", ", d.Select(e => e.Key + ": " + e.Value)) + "}";
                default: return value.ToString();
            }
        }
    }

    /// <summary>The items of a list value.</summary>
    public class DriverEntityValueList : List<DriverEntityValue>
    {
        public DriverEntityValueList(IEnumerable<DriverEntityValue> items) : base(items) { }
    }

    /// <summary>The entries of a dictionary value.</summary>
    public class DriverEntityValueDictionary : Dictionary<string, DriverEntityValue>
    {
        public DriverEntityValueDictionary(IEnumerable<KeyValuePair<string, DriverEntityValue>> entries)
        {
            foreach (var entry in entries) this[entry.Key] = entry.Value;
        }
    }

    /// <summary>A range; a missing bound or step is null.</summary>
    public record DriverEntityValueRange(double? Minimum, double? Maximum, double? StepSize);

    /// <summary>A relative range: the step of a relative change.</summary>
    public record DriverEntityValueRelativeRange(double StepSize);

    /// <summary>Text with its localization key.</summary>
    public readonly record struct DriverEntityLocalizedString(string Text, string Key);

    /// <summary>One of the values a property or parameter offers.</summary>
    public record DriverEntityAvailableValue(string Value, DriverEntityLocalizedString DisplayName, bool IsDefault)
    {
        public string DisplayText => DisplayName.Text;
    }

    /// <summary>A change to a list value: an item replaced, inserted or deleted at an index, or a batch of such changes.</summary>
    public class DriverEntityValueUpdate
    {
        public enum UpdateKind { Replace, Insert, Delete, Batch }

        private DriverEntityValueUpdate(UpdateKind kind, int index, DriverEntityValue value, IList<DriverEntityValueUpdate> updates)
        {
            Kind = kind;
            Index = index;
            Value = value;
            Updates = updates;
        }

        public UpdateKind Kind { get; }
        public int Index { get; }
        public DriverEntityValue Value { get; }
        public IList<DriverEntityValueUpdate> Updates { get; }

        public static DriverEntityValueUpdate Create(int index, DriverEntityValue value) => new DriverEntityValueUpdate(UpdateKind.Replace, index, value, null);
        public static DriverEntityValueUpdate CreateListInsertion(int index, DriverEntityValue value) => new DriverEntityValueUpdate(UpdateKind.Insert, index, value, null);
        public static DriverEntityValueUpdate CreateDeletion(int index) => new DriverEntityValueUpdate(UpdateKind.Delete, index, default(DriverEntityValue), null);
        public static DriverEntityValueUpdate Create(IEnumerable<DriverEntityValueUpdate> updates) => new DriverEntityValueUpdate(UpdateKind.Batch, -1, default(DriverEntityValue), updates.ToList());
    }
}
