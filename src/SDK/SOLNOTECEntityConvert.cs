using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// Converts SOLNOTEC object graphs to and from a Tailwind <see cref="DriverEntityValue"/> by reflection.
    /// Payloads deeper than <see cref="cMaxDepth"/> are truncated, and self-references are dropped.
    /// </summary>
    public static class SOLNOTECEntityConvert
    {
        #region Constants

        /// <summary>
        /// Maximum nesting depth converted; anything deeper is truncated.
        /// </summary>
        public const int cMaxDepth = 32;

        #endregion

        #region Methods

        /// <summary>
        /// Converts a SOLNOTEC member name (usually PascalCase) to the camelCase convention used on the wire.
        /// </summary>
        public static string camelCase (string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }

        /// <summary>
        /// External id for a type. The attribute override takes precedence, then the SOLNOTEC attribute, then the plain
        /// type name.
        /// </summary>
        public static string typeId (Type type)
        {
            var entity = Attribute.GetCustomAttribute (type, typeof (EntityDataTypeAttribute)) as EntityDataTypeAttribute;
            if (!string.IsNullOrEmpty (entity?.Id)) return entity.Id;

            var api = Attribute.GetCustomAttribute (type, typeof (SOLNOTECApiAttribute)) as SOLNOTECApiAttribute;
            if (!string.IsNullOrEmpty (api?.Id)) return api.Id;

            return type.Name;
        }

        #region Wire values

        /// <summary>
        /// Cached Name-to-Id map of a type's <see cref="SOLNOTECApiAttribute"/> constants; also its own lock.
        /// </summary>
        private static readonly Dictionary<Type, Dictionary<string, string>> wireValues = new Dictionary<Type, Dictionary<string, string>>();

        /// <summary>
        /// Wire value for a named value of a <see cref="SOLNOTECApiAttribute"/>-convention type, from the matching
        /// constant's attribute id; null when the constant has no id or the type declares no such constant.
        /// </summary>
        public static string wireValue (Type type, string name)
        {
            if (type == null || name == null) return null;

            Dictionary<string, string> map;

            lock (wireValues)
            {
                if (!wireValues.TryGetValue (type, out map))
                {
                    map = new Dictionary<string, string>();

                    foreach (FieldInfo field in type.GetFields (BindingFlags.Public | BindingFlags.Static))
                    {
                        var attr = Attribute.GetCustomAttribute (field, typeof (SOLNOTECApiAttribute)) as SOLNOTECApiAttribute;
                        if (!string.IsNullOrEmpty (attr?.Id)) map[field.Name] = attr.Id;
                    }

                    wireValues[type] = map;
                }
            }

            string value;
            return map.TryGetValue (name, out value) ? value : null;
        }

        #endregion


        /// <summary>
        /// Wire id for a member: an explicit <see cref="EntityValueAttribute"/> id wins, otherwise camelCase.
        /// </summary>
        public static string memberId (MemberInfo member)
        {
            var value = Attribute.GetCustomAttribute (member, typeof (EntityValueAttribute)) as EntityValueAttribute;
            if (!string.IsNullOrEmpty (value?.Id)) return value.Id;

            return camelCase (member.Name);
        }

        /// <summary>
        /// Converts an enum value to its wire id - the attribute id first, then the matching available value of the
        /// registered instance type definition, then camelCase.
        /// </summary>
        public static string enumValue (object value, EntityTypeLookup lookup = null)
        {
            string name = value.ToString();

            string attributed = wireValue (value.GetType(), name);
            if (attributed != null) return attributed;

            var instance = find (lookup, typeId (value.GetType()));
            DriverEntityAvailableValue match = instance?.Definition?.AvailableValues?.FirstOrDefault (entry => string.Equals (entry.DisplayText, name, StringComparison.Ordinal));

            return match != default(DriverEntityAvailableValue) ? match.Value : camelCase (name);
        }
        #endregion
        #region Text classification

        /// <summary>
        /// Whether the type is one of the integral primitives.
        /// </summary>
        public static bool isInteger (Type t)
        {
            return t == typeof (long) || t == typeof (int) || t == typeof (short) || t == typeof (byte)
                || t == typeof (ulong) || t == typeof (uint) || t == typeof (ushort) || t == typeof (sbyte);
        }

        /// <summary>
        /// Whether the type is one of the floating point primitives.
        /// </summary>
        public static bool isNumber (Type t)
        {
            return t == typeof (double) || t == typeof (float) || t == typeof (decimal);
        }

        /// <summary>
        /// T for a collection of T (array or IEnumerable-of-T), null when the type is not a collection of objects.
        /// String is IEnumerable but excluded - a string is a scalar value, not a list.
        /// </summary>
        public static Type itemType (Type t)
        {
            if (t == null || t == typeof (string)) return null;
            if (isDictionary (t)) return null;
            if (t.IsArray) return t.GetElementType ();
            if (t.IsGenericType && t.GetGenericTypeDefinition () == typeof (IEnumerable<>)) return t.GetGenericArguments ()[0];

            var match = t.GetInterfaces ().FirstOrDefault (i => i.IsGenericType && i.GetGenericTypeDefinition () == typeof (IEnumerable<>));
            return match?.GetGenericArguments ()[0];
        }

        /// <summary>
        /// Whether the type is a dictionary/map. IDictionary subtypes and IEnumerable-of-KeyValuePair both qualify.
        /// </summary>
        public static bool isDictionary (Type t)
        {
            if (t == null) return false;

            if (typeof (IDictionary).IsAssignableFrom (t)) return true;
            return keyValueType (t) != null;
        }

        /// <summary>
        /// V for IDictionary of K,V or IEnumerable-of-KeyValuePair, null when not a dictionary.
        /// </summary>
        public static Type keyValueType (Type t)
        {
            return keyValueArguments (t)?[1];
        }

        /// <summary>
        /// K and V for IDictionary of K,V or IEnumerable-of-KeyValuePair, null when not a dictionary.
        /// </summary>
        private static Type[] keyValueArguments (Type t)
        {
            if (t == null) return null;

            var match = new[] { t }.Concat (t.GetInterfaces ())
                .Where (i => i.IsGenericType
                    && (i.GetGenericTypeDefinition () == typeof (IDictionary<,>) || i.GetGenericTypeDefinition () == typeof (IEnumerable<>)))
                .Select (i => i.GetGenericTypeDefinition () == typeof (IEnumerable<>) ? i.GetGenericArguments ()[0] : i)
                .FirstOrDefault (i => i.IsGenericType
                    && (i.GetGenericTypeDefinition () == typeof (IDictionary<,>) || i.GetGenericTypeDefinition () == typeof (KeyValuePair<,>)));

            return match?.GetGenericArguments ();
        }

        /// <summary>
        /// Whether the value travels as a text scalar - the DateTime/Uri/Guid family, which serialize to strings.
        /// </summary>
        public static bool isText (Type t)
        {
            if (t == null) return false;
            return t == typeof (DateTime) || t == typeof (DateTimeOffset) || t == typeof (TimeSpan) || t == typeof (Guid)
                || typeof (Uri).IsAssignableFrom (t);
        }

        /// <summary>
        /// Wire text from a DateTime/Uri/Guid family value; null for any other type.
        /// </summary>
        public static string textValue (object value)
        {
            if (value is DateTime dateTime) return dateTime.ToString ("O", CultureInfo.InvariantCulture);
            if (value is DateTimeOffset offset) return offset.ToString ("O", CultureInfo.InvariantCulture);
            if (value is TimeSpan timeSpan) return timeSpan.ToString ("c", CultureInfo.InvariantCulture);

            if (value is Guid guid) return guid.ToString ("D");

            if (value is Uri uri) return uri.IsAbsoluteUri ? uri.AbsoluteUri : uri.OriginalString;
            return null;
        }

        /// <summary>
        /// A text value parsed back to its DateTime/Uri/Guid family type; null when unparseable. The inverse of
        /// <see cref="textValue(object)"/>.
        /// </summary>
        private static object textValue (string text, Type type)
        {
            if (type == typeof (DateTime))
            {
                return DateTime.TryParse (text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var result)
                    ? (object) result : null;
            }

            if (type == typeof (DateTimeOffset))
            {
                return DateTimeOffset.TryParse (text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result)
                    ? (object) result : null;
            }

            if (type == typeof (TimeSpan))
            {
                return TimeSpan.TryParse (text, CultureInfo.InvariantCulture, out var result) ? (object) result : null;
            }

            if (type == typeof (Guid))
            {
                return Guid.TryParse (text, out var result) ? (object) result : null;
            }

            if (type == typeof (Uri))
            {
                return Uri.TryCreate (text, UriKind.RelativeOrAbsolute, out var result) ? (object) result : null;
            }

            return null;
        }

        /// <summary>
        /// Whether the value travels as an object - a reference-style class needing cycle protection. Primitives,
        /// text, arrays, dictionaries, and SOLNOTEC framework types (range, available value) travel as scalars instead.
        /// </summary>
        public static bool isObject (Type t)
        {
            if (t == null || t == typeof (string) || t == typeof (object)) return false;
            if (t.IsPrimitive || t.IsEnum) return false;
            if (isText (t)) return false;
            if (isDictionary (t)) return false;
            if (isNumber (t) || itemType (t) != null) return false;
            if (t == typeof (SOLNOTECRange)) return false;
            if (t.Namespace != null && t.Namespace.StartsWith ("Crestron.DeviceDrivers.EntityModel")) return false;

            return t.IsClass || t.IsValueType;
        }
        #endregion
        #region Schema description

        /// <summary>
        /// The Tailwind valueType and, for enums and nested classes, the type id; for typed collections and
        /// dictionaries, the item value type and item type id. Nullable unwraps to the underlying type.
        /// </summary>
        public static void describe (Type type, out DriverEntityValueType valueType, out DriverEntityValueType itemValueType, out string typeRef, out string itemTypeRef)
        {
            Type t = Nullable.GetUnderlyingType (type) ?? type;

            valueType = DriverEntityValueType.Null;
            itemValueType = DriverEntityValueType.Null;
            typeRef = null;
            itemTypeRef = null;

            if (t == typeof (string))
            {
                valueType = DriverEntityValueType.String;
                return;
            }

            if (t == typeof (bool))
            {
                valueType = DriverEntityValueType.Boolean;
                return;
            }

            if (isInteger (t))
            {
                valueType = DriverEntityValueType.Integer;
                return;
            }

            if (isNumber (t))
            {
                valueType = DriverEntityValueType.Double;
                return;
            }

            if (t == typeof (DriverEntityValueRange) || t == typeof (SOLNOTECRange))
            {
                // SOLNOTECRange travels as a range - fromRange rebuilds it from min/max/step on the way in.
                valueType = DriverEntityValueType.Range;
                return;
            }

            if (t == typeof (DriverEntityValueRelativeRange))
            {
                valueType = DriverEntityValueType.RelativeRange;
                return;
            }

            if (t == typeof (DriverEntityAvailableValue))
            {
                valueType = DriverEntityValueType.AvailableValue;
                return;
            }

            if (isText (t))
            {
                // DateTime/Uri/Guid family - travels as text and parses back via textValue.
                valueType = DriverEntityValueType.String;
                return;
            }

            if (t.IsEnum)
            {
                valueType = DriverEntityValueType.String;
                typeRef = typeId (t);
                return;
            }

            if (isDictionary (t))
            {
                valueType = DriverEntityValueType.Dictionary;

                Type valueT = keyValueType (t);
                if (valueT != null && valueT != typeof (object)) describe (valueT, out itemValueType, out _, out itemTypeRef, out _);
                return;
            }

            Type item = itemType (t);
            if (item != null && item != t)
            {
                valueType = DriverEntityValueType.Collection;
                describe (item, out itemValueType, out _, out itemTypeRef, out _);
                return;
            }

            if (isObject (t))
            {
                valueType = DriverEntityValueType.Dictionary;
                typeRef = typeId (t);
            }
        }

        #endregion
        #region Reflection metadata

        /// <summary>
        /// Cached serializable members of a type, wire id to MemberInfo.
        /// </summary>
        private static readonly Dictionary<Type, List<KeyValuePair<string, MemberInfo>>> memberCache = new Dictionary<Type, List<KeyValuePair<string, MemberInfo>>>();

        /// <summary>
        /// Lock guarding <see cref="memberCache"/>.
        /// </summary>
        private static readonly object memberLock = new object();

        /// <summary>
        /// Serializable members of a type keyed by wire id, cached - its properties and fields, or its public
        /// properties when none qualify.
        /// </summary>
        public static List<KeyValuePair<string, MemberInfo>> members (Type type)
        {
            lock (memberLock)
            {
                if (memberCache.TryGetValue (type, out var cached)) return cached;

                List<MemberInfo> serializable = type.GetProperties (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where (p => p.GetIndexParameters ().Length == 0).Cast<MemberInfo>()
                    .Concat (type.GetFields (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)).ToList();

                if (serializable.Count == 0)
                {
                    serializable = type.GetProperties (BindingFlags.Instance | BindingFlags.Public).Where (p => p.CanWrite).Cast<MemberInfo>().ToList();
                }

                cached = serializable.Select (m => new KeyValuePair<string, MemberInfo> (memberId (m), m)).ToList();
                memberCache[type] = cached;

                return cached;
            }
        }

        /// <summary>
        /// The CLR type of a field or property member.
        /// </summary>
        public static Type memberType (MemberInfo member)
        {
            return member is PropertyInfo property ? property.PropertyType : ((FieldInfo) member).FieldType;
        }

        /// <summary>
        /// Value of a field or property member.
        /// </summary>
        private static object getMember (MemberInfo member, object instance)
        {
            return member is PropertyInfo property ? property.GetValue (instance, null) : ((FieldInfo) member).GetValue (instance);
        }

        /// <summary>
        /// Assigns a field or property member; a property without a setter is assigned through its compiler-generated
        /// backing field when there is one.
        /// </summary>
        private static void setMember (MemberInfo member, object instance, object value)
        {
            if (member is PropertyInfo property)
            {
                MethodInfo setter = property.GetSetMethod (true);

                if (setter != null) setter.Invoke (instance, new object[] { value });
                else
                {
                    FieldInfo backing = property.DeclaringType?.GetField ("<" + property.Name + ">k__BackingField",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    backing?.SetValue (instance, value);
                }
            }
            else
            {
                ((FieldInfo) member).SetValue (instance, value);
            }
        }

        /// <summary>
        /// New instance of a type - through its parameterless constructor when it has one, otherwise an
        /// uninitialized instance.
        /// </summary>
        private static object create (Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance (type);

            var constructor = type.GetConstructor (BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            return constructor != null ? constructor.Invoke (null) : FormatterServices.GetUninitializedObject (type);
        }

        #endregion
        #region Range conversion

        /// <summary>
        /// Tailwind range from framework range; a null range yields an unbounded range.
        /// </summary>
        public static DriverEntityValueRange toRange (SOLNOTECRange r)
        {
            if (r == null) return new DriverEntityValueRange (null, null, null);

            return new DriverEntityValueRange ((double?) r.min, (double?) r.max, r.step > 0 ? (double?) r.step : null);
        }

        /// <summary>
        /// Framework range from Tailwind range.
        /// </summary>
        public static SOLNOTECRange fromRange (DriverEntityValueRange r)
        {
            return new SOLNOTECRange { min = r?.Minimum ?? 0, max = r?.Maximum ?? 0, step = r?.StepSize ?? 0 };
        }

        #endregion
        #region Public conversion

        /// <summary>
        /// Resolves a registered entity type instance by external id; null when the lookup is missing or fails.
        /// </summary>
        public static EntityTypeInstance find (EntityTypeLookup lookup, string id)
        {
            if (lookup == null || string.IsNullOrEmpty (id)) return null;

            try
            {
                return lookup (id);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Lookup bound to an owner's entity type tree; null when the owner has no base.
        /// </summary>
        public static EntityTypeLookup lookupFor (ICPLLCOwner owner)
        {
            var root = owner?.Base;
            return root == null ? null : (EntityTypeLookup) root.getTypeInstance;
        }

        /// <summary>
        /// Converts any SOLNOTEC value to a DriverEntityValue. Registered entity types delegate to their own
        /// instance's conversion; framework CLR types are handled intrinsically.
        /// </summary>
        public static DriverEntityValue toValue (object value, EntityTypeLookup lookup = null)
        {
            return convert (value, lookup, null);
        }

        /// <summary>
        /// Converts a value by its runtime type - scalar, dictionary, collection, registered entity type or object.
        /// </summary>
        /// <param name="value">The value or <see langword="null"/>.</param>
        /// <param name="lookup">The entity type lookup.</param>
        /// <param name="visited">The visited instances on the current path.</param>
        /// <returns>The converted <see cref="DriverEntityValue"/>.</returns>
        private static DriverEntityValue convert (object value, EntityTypeLookup lookup, List<object> visited)
        {
            if (value == null) return default(DriverEntityValue);

            // Already Tailwind form - inline entity types carry their own value.
            if (value is DriverEntityValue tailwind) return tailwind;

            if (value is string s) return new DriverEntityValue (s);
            if (value is bool b) return new DriverEntityValue (b);
            if (value is DriverEntityValueRange range) return new DriverEntityValue (range);
            if (value is DriverEntityAvailableValue available) return new DriverEntityValue (available);
            if (value is SOLNOTECRange solnotecRange) return new DriverEntityValue (toRange (solnotecRange));

            Type type = value.GetType();

            if (type.IsEnum) return new DriverEntityValue (enumValue (value, lookup));

            if (isInteger (type)) return new DriverEntityValue (Convert.ToInt64 (value));
            if (isNumber (type)) return new DriverEntityValue (Convert.ToDouble (value));

            if (isText (type)) return new DriverEntityValue (textValue (value));

            if (isDictionary (type)) return convertDictionary (value, lookup, visited);

            // Collections before object conversion, guarded against self-reference.
            if (value is IEnumerable collection)
            {
                if (! guard (ref visited, value)) return default(DriverEntityValue);

                try
                {
                    var items = new List<DriverEntityValue>();
                    foreach (object item in collection) items.Add (convert (item, lookup, visited));

                    return new DriverEntityValue (items.ToArray());
                }
                finally { unguard (visited); }
            }

            // Defer to the instance the tree holds for the runtime type - it carries its own conversion.
            var instance = find (lookup, typeId (type));
            if (instance != null && ! (instance is CPLLCSDKEntityTypeInstance) && instance.CorrespondingType != null)
            {
                return instance.ToValue (value, lookup);
            }

            if (isObject (type)) return convertObject (value, type, lookup, visited);

            return default(DriverEntityValue);
        }

        /// <summary>
        /// Converts an object member by member, using the members of the given type.
        /// </summary>
        public static DriverEntityValue toObjectValue (object value, Type type, EntityTypeLookup lookup = null)
        {
            return convertObject (value, type, lookup, null);
        }

        /// <summary>
        /// Converts an object member by member, using the members of the given type.
        /// </summary>
        private static DriverEntityValue convertObject (object value, Type type, EntityTypeLookup lookup, List<object> visited)
        {
            if (value == null || type == null) return default(DriverEntityValue);

            // Types that are not objects convert as plain values.
            if (! isObject (type)) return convert (value, lookup, visited);

            if (! guard (ref visited, value)) return default(DriverEntityValue);

            try
            {
                var entries = new List<KeyValuePair<string, DriverEntityValue>>();

                foreach (KeyValuePair<string, MemberInfo> entry in members (type))
                {
                    object member = getMember (entry.Value, value);
                    if (member == null) continue;

                    entries.Add (new KeyValuePair<string, DriverEntityValue> (entry.Key, convert (member, lookup, visited)));
                }

                return new DriverEntityValue (entries.ToArray());
            }
            finally { unguard (visited); }
        }

        /// <summary>
        /// Converts a dictionary using actual entries - keyed by name, or pairs by their Key.
        /// </summary>
        public static DriverEntityValue toDictionaryValue (object value, EntityTypeLookup lookup = null)
        {
            return convertDictionary (value, lookup, null);
        }

        /// <summary>
        /// Converts a dictionary using actual entries - keyed by name, or pairs by their Key.
        /// </summary>
        private static DriverEntityValue convertDictionary (object value, EntityTypeLookup lookup, List<object> visited)
        {
            if (value == null) return default(DriverEntityValue);
            if (! guard (ref visited, value)) return default(DriverEntityValue);

            try
            {
                var entries = new List<KeyValuePair<string, DriverEntityValue>>();

                if (value is IDictionary dictionary)
                {
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        if (entry.Value != null) entries.Add (new KeyValuePair<string, DriverEntityValue> (Convert.ToString (entry.Key), convert (entry.Value, lookup, visited)));
                    }
                }
                else
                {
                    foreach (object pair in (IEnumerable) value)
                    {
                        Type pairType = pair.GetType();
                        string key = Convert.ToString (pairType.GetProperty ("Key").GetValue (pair, null));
                        object entryValue = pairType.GetProperty ("Value").GetValue (pair, null);

                        if (entryValue != null) entries.Add (new KeyValuePair<string, DriverEntityValue> (key, convert (entryValue, lookup, visited)));
                    }
                }

                return new DriverEntityValue (entries.ToArray());
            }
            finally { unguard (visited); }
        }

        /// <summary>
        /// Records a value on the current path. Returns false when the depth limit is reached or the same reference
        /// instance is already being converted on this path.
        /// </summary>
        private static bool guard (ref List<object> visited, object value)
        {
            if (visited == null) visited = new List<object>();
            if (visited.Count >= cMaxDepth) return false;

            if (! value.GetType().IsValueType)
            {
                foreach (object seen in visited)
                {
                    if (ReferenceEquals (seen, value)) return false;
                }
            }

            visited.Add (value);
            return true;
        }

        /// <summary>
        /// Undoes a successful <see cref="guard"/> call.
        /// </summary>
        private static void unguard (List<object> visited)
        {
            visited.RemoveAt (visited.Count - 1);
        }

        /// <summary>
        /// Creates an instance from a DriverEntityValue - inverse of <see cref="toValue"/>, driven by the
        /// static type.
        /// </summary>
        public static T fromValue<T> (DriverEntityValue value, EntityTypeLookup lookup = null)
        {
            object result = fromValue (value, typeof (T), lookup);
            return result != null ? (T) result : default(T);
        }

        /// <summary>
        /// Creates an instance of a type from a DriverEntityValue, driven by the static type rather than the value -
        /// the wire carries no class names, so polymorphic members on the wire degrade to their declared type. Values
        /// of unrelated scalar shape are declined, yielding the type's default value.
        /// </summary>
        public static object fromValue (DriverEntityValue value, Type type, EntityTypeLookup lookup = null)
        {
            if (type == typeof (DriverEntityValue)) return value;
            if (type == typeof (object)) return toNative (value);

            Type t = Nullable.GetUnderlyingType (type) ?? type;

            if (isDictionary (t)) return fromDictionaryValue (value, t, lookup);

            if (t == typeof (string))
            {
                string s = null;
                return value.TryGetValue (ref s) ? s : null;
            }

            if (t == typeof (bool))
            {
                bool b = false;
                return value.TryGetValue (ref b) ? (object) b : defaultOf (type);
            }

            if (t.IsEnum)
            {
                string name = null;
                if (! value.TryGetValue (ref name) || string.IsNullOrEmpty (name)) return defaultOf (type);

                string match = Enum.GetNames (t).FirstOrDefault (n => string.Equals (n, name, StringComparison.OrdinalIgnoreCase));
                return match != null ? Enum.Parse (t, match) : defaultOf (type);
            }

            if (isText (t))
            {
                string text = null;
                if (! value.TryGetValue (ref text) || string.IsNullOrEmpty (text)) return defaultOf (type);

                return textValue (text, t) ?? defaultOf (type);
            }

            if (isInteger (t) || isNumber (t))
            {
                long l = 0;
                if (value.TryGetValue (ref l)) return Convert.ChangeType (l, t);
                double d = 0;
                if (value.TryGetValue (ref d)) return Convert.ChangeType (d, t);

                return defaultOf (type);
            }

            if (t == typeof (DriverEntityValueRange))
            {
                DriverEntityValueRange range = null;
                return value.TryGetValue (ref range) ? (object) range : null;
            }

            if (t == typeof (SOLNOTECRange))
            {
                DriverEntityValueRange range = null;
                return value.TryGetValue (ref range) ? (object) fromRange (range) : null;
            }

            if (t == typeof (DriverEntityAvailableValue))
            {
                DriverEntityAvailableValue available = null;
                return value.TryGetValue (ref available) ? (object) available : null;
            }

            Type item = itemType (t);
            if (item != null)
            {
                DriverEntityValueList list = null;
                if (! value.TryGetValue (ref list) || list == null) return null;

                var items = (IList) Activator.CreateInstance (typeof (List<>).MakeGenericType (item));
                foreach (DriverEntityValue element in list) items.Add (fromValue (element, item, lookup));

                if (! t.IsArray)
                {
                    Type collectionType = typeof (ICollection<>).MakeGenericType (item);
                    if (t.IsAssignableFrom (items.GetType ()) || t.IsInterface || t.IsAbstract || ! collectionType.IsAssignableFrom (t)) return items;

                    object collection = create (t);
                    MethodInfo add = collectionType.GetMethod ("Add");
                    foreach (object element in items) add.Invoke (collection, new[] { element });
                    return collection;
                }

                var array = Array.CreateInstance (item, items.Count);
                items.CopyTo (array, 0);
                return array;
            }

            if (! isObject (t)) return null;
            DriverEntityValueDictionary entries = null;
            if (! value.TryGetValue (ref entries) || entries == null) return null;

            return fromDictionary (entries, t, lookup);
        }

        /// <summary>
        /// Creates an object instance of a type from its member entries.
        /// </summary>
        public static object fromDictionary (IDictionary<string, DriverEntityValue> entries, Type type, EntityTypeLookup lookup = null)
        {
            object instance = create (type);

            foreach (KeyValuePair<string, MemberInfo> entry in members (type))
            {
                if (! entries.TryGetValue (entry.Key, out DriverEntityValue element)) continue;

                setMember (entry.Value, instance, fromValue (element, memberType (entry.Value), lookup));
            }

            return instance;
        }

        /// <summary>
        /// Creates a dictionary instance from a Tailwind dictionary - keyed by the entries' own names, driven by the
        /// declared type's value type, covering dynamic-key collections.
        /// </summary>
        public static object fromDictionaryValue (DriverEntityValue value, Type type, EntityTypeLookup lookup = null)
        {
            DriverEntityValueDictionary dictionary = null;
            if (! value.TryGetValue (ref dictionary) || dictionary == null) return null;

            Type[] arguments = keyValueArguments (type);
            Type keyType = arguments?[0] ?? typeof (string);
            Type valueType = arguments?[1] ?? typeof (object);
            Type concrete = type.IsInterface || type.IsAbstract ? typeof (Dictionary<,>).MakeGenericType (keyType, valueType) : type;

            IDictionary instance = (IDictionary) Activator.CreateInstance (concrete);

            foreach (KeyValuePair<string, DriverEntityValue> entry in dictionary)
            {
                object key = keyType == typeof (string) || keyType == typeof (object) ? entry.Key
                    : keyType.IsEnum ? Enum.Parse (keyType, entry.Key)
                    : Convert.ChangeType (entry.Key, keyType, CultureInfo.InvariantCulture);
                instance[key] = fromValue (entry.Value, valueType, lookup);
            }

            return instance;
        }

        /// <summary>
        /// DriverEntityValue to a neutral native form - the fallback for object-typed members.
        /// </summary>
        public static object toNative (DriverEntityValue value)
        {
            string s = null;
            if (value.TryGetValue (ref s)) return s;
            bool b = false;
            if (value.TryGetValue (ref b)) return b;
            long l = 0;
            if (value.TryGetValue (ref l)) return l;
            double d = 0;
            if (value.TryGetValue (ref d)) return d;

            DriverEntityValueDictionary dictionary = null;
            if (value.TryGetValue (ref dictionary) && dictionary != null)
            {
                var document = new Dictionary<string, object>();
                foreach (KeyValuePair<string, DriverEntityValue> entry in dictionary) document[entry.Key] = toNative (entry.Value);

                return document;
            }

            DriverEntityValueList list = null;
            if (value.TryGetValue (ref list) && list != null)
            {
                var sequence = new List<object>();
                foreach (DriverEntityValue element in list) sequence.Add (toNative (element));

                return sequence;
            }

            DriverEntityValueRange range = null;
            if (value.TryGetValue (ref range)) return range;

            return null;
        }

        /// <summary>
        /// Default value of a non-nullable value type; null for any other type.
        /// </summary>
        private static object defaultOf (Type type)
        {
            return type.IsValueType && Nullable.GetUnderlyingType (type) == null ? Activator.CreateInstance (type) : (object) null;
        }
        #endregion
    }
}
