/*
 * Wraps one typed value as a property on the owner's driver entity. Link maps T to an entity value
 * type and builds a property definition from the optional range, available values, units and
 * metadata. It registers a delegate that reads the current value back on demand. Setting Value
 * stores the value, converts it through SOLNOTECGetType and pushes a change notification, but
 * skips the push when a comparable scalar equals the last value pushed. Resend pushes
 * unconditionally, and Remove unregisters the property by name.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK
{
	public class SOLNOTECProperty<T> : ICPLLCProperty<T>, ICPLLCProperty
	{
		private Action<String> _onConsole;
		public  Action<String, Exception> onException;

		private String                                        _name;
		private bool                                          _debug;
		private ICPLLCOwner                                   _owner;
		private ReflectedAttributeDriverEntity                _entity;
		private DelegatePropertyInstance                      _propertyInstance;
		private SOLNOTECProperty<DriverEntityValueRange>         _ranges;
		private PropertyTypes                                 _type;
		private T                                             _value;
		private String                                        _driverEntityCollectionRef;
		private String                                        _driverEntityTypeRef;
		/// <summary>
		/// Track the last value pushed to the entity and whether one exists; the Value setter uses
		/// them to suppress repeat notifications.
		/// </summary>
		private Boolean                                       _haveDelegatePropertyLast;
		private T                                             _delegatePropertyLast;

		public SOLNOTECProperty() { }

		/// <summary>
		/// Links immediately, so the property is registered on construction; the parameterless
		/// constructor leaves it unlinked until Link is called.
		/// </summary>
		public SOLNOTECProperty(ICPLLCOwner owner, String id,
			String range = null, String avail = null, string units = null, string typeref = null, bool prog = false, bool ui = true, bool refresh = false,
			String itemTypeRef = null, String relativeRange = null, String unitsProperty = null, DriverEntityValueRange fixedRange = null, String friendly = null)
		{
			Link(owner, id, range, avail, units, typeref, prog, ui, refresh, itemTypeRef, relativeRange, unitsProperty, fixedRange, friendly);
		}

		/// <summary>
		/// Logging only works when there is no owner or the owner reports isTesting; otherwise
		/// every onConsole?.Invoke in this class does nothing.
		/// </summary>
		public Action<String> onConsole { get { return getOwner()?.isTesting ?? true ? _onConsole : null; } set { _onConsole = value; } }

		public String Name { get { return _name; } set { _name = value; } }

		internal bool getDebug() { return _debug; }
		internal void setDebug(bool b) { _debug = b; }
		internal ICPLLCOwner getOwner() { return _owner; }
		internal void setOwner(ICPLLCOwner b) { _owner = b; }
		internal ReflectedAttributeDriverEntity getEntity() { return _entity; }
		internal void setEntity(ReflectedAttributeDriverEntity b) { _entity = b; }
		internal DelegatePropertyInstance getPropertyInstance() { return _propertyInstance; }
		internal void setPropertyInstance(DelegatePropertyInstance b) { _propertyInstance = b; }
		internal SOLNOTECProperty<DriverEntityValueRange> getRanges() { return _ranges; }
		internal void setRanges(SOLNOTECProperty<DriverEntityValueRange> b) { _ranges = b; }
		internal PropertyTypes getType() { return _type; }
		internal void setType(PropertyTypes b) { _type = b; }
		internal T getValue() { return _value; }
		internal void setValue(T b) { _value = b; }
		internal String getDriverEntityCollectionRef() { return _driverEntityCollectionRef; }
		internal void setDriverEntityCollectionRef(String b) { _driverEntityCollectionRef = b; }
		internal String getDriverEntityTypeRef() { return _driverEntityTypeRef; }
		internal void setDriverEntityTypeRef(String b) { _driverEntityTypeRef = b; }
		private bool getHaveDelegatePropertyLast() { return _haveDelegatePropertyLast; }
		private void setHaveDelegatePropertyLast(bool b) { _haveDelegatePropertyLast = b; }
		private T getDelegatePropertyLast() { return _delegatePropertyLast; }
		private void setDelegatePropertyLast(T b) { _delegatePropertyLast = b; }

		public override string ToString()
		{
		  return string.Format(@"Property<{0}>: {1}", getType(), getValue());
		}

		/// <summary>
		/// This interface overload passes null for relativeRange, unitsProperty, fixedRange and
		/// friendly, so those options are only reachable through the constructor.
		/// </summary>
		public void Link(ICPLLCOwner owner, String name, String range = null, String avail = null, string units = null, string typeref = null, bool prog = false, bool ui = true, bool refresh = false,
		                 String itemTypeRef = null)
		{
			Link(owner, name, range, avail, units, typeref, prog, ui, refresh, itemTypeRef, null, null, null, null);
		}

		private void Link(ICPLLCOwner owner, String name, String range = null, String avail = null, string units = null, string typeref = null, bool prog = false, bool ui = true, bool refresh = false,
			String itemTypeRef = null, String relativeRange = null, String unitsProperty = null, DriverEntityValueRange fixedRange = null, String friendly = null)
		{
			// Any failure is passed to onException and leaves the property partly set up, for
			// example with owner and name set but nothing added to the entity.
			try
			{
				onConsole?.Invoke(@"Property " + name + @" Link");
				setOwner(owner); Name = name;
				if(getOwner() != null) setEntity(getOwner()?.Entity);
				setDriverEntityCollectionRef(typeref);
				setDriverEntityTypeRef(itemTypeRef);
				// _debug records whether logging was active at link time; it does not follow later
				// changes to onConsole.
				setDebug(onConsole != null);
				setType(SOLNOTECGetType.getPropertyType<T>());
				onConsole?.Invoke(string.Format(@"Property {0} has type {1}", name, getType()));

				DriverEntityValueType objectType = DriverEntityValueType.Unknown;
				String tempCollectionRef = typeref;
				String tempTypeRef = itemTypeRef;
				DriverEntityValueRange linkRange = null;
				ICollection<DriverEntityAvailableValue> availableValues = null;
				DriverEntityValueType type = DriverEntityValueType.Unknown;
				// Maps the C# type category to an entity value type; any category not listed stays
				// Unknown. Enums are sent as strings, and a DriverEntityAvailableValue property
				// becomes a List whose items are AvailableValue.
				switch (this.getType())
				{
					case PropertyTypes.String: type = DriverEntityValueType.String; break;
					case PropertyTypes.Double: type = DriverEntityValueType.Double; break;
					case PropertyTypes.Int16: type = DriverEntityValueType.Int; break;
					case PropertyTypes.Int32: type = DriverEntityValueType.Int; break;
					case PropertyTypes.Int64: type = DriverEntityValueType.Int; break;
					case PropertyTypes.Boolean: type = DriverEntityValueType.Boolean; break;
					case PropertyTypes.DriverEntityValueRange: type = DriverEntityValueType.Range; break;
					case PropertyTypes.DriverEntityValueRelativeRange: type = DriverEntityValueType.RelativeRange; break;
					case PropertyTypes.DriverEntityAvailableValue: type = DriverEntityValueType.List; objectType = DriverEntityValueType.AvailableValue; break;
					case PropertyTypes.Enum: type = DriverEntityValueType.String; break;
					case PropertyTypes.Object: type = DriverEntityValueType.Object; break;
					case PropertyTypes.Objects: type = DriverEntityValueType.List; break;
				}
				// Enum, Object and Objects types take their references from describe(T);
				// references passed by the caller win through ??. FromType is only called when the
				// caller gave neither reference. Objects and dictionary types use the item value
				// type and item type ref, while all others use the collection ref.
				if (this.getType() == PropertyTypes.Enum || this.getType() == PropertyTypes.Object || this.getType() == PropertyTypes.Objects)
				{
					DriverEntityValueType valueType; DriverEntityValueType itemValueType; String driverEntityCollectionRef; String driverEntityTypeRef;
					SOLNOTECEntityConvert.describe(typeof(T), out valueType, out itemValueType, out driverEntityCollectionRef, out driverEntityTypeRef);
					if (owner != null && tempCollectionRef == null && tempTypeRef == null) SOLNOTECTypeDefinition.FromType(owner, typeof(T), null);
					if (this.getType() == PropertyTypes.Objects || SOLNOTECEntityConvert.isDictionary(typeof(T)))
					{
						objectType = itemValueType;
						tempTypeRef = tempTypeRef ?? driverEntityTypeRef;
					}
					else
						tempCollectionRef = tempCollectionRef ?? driverEntityCollectionRef;
					setDriverEntityCollectionRef(tempCollectionRef);
					setDriverEntityTypeRef(tempTypeRef);
				}
				#region FriendlyNames
				DriverEntityLocalizedString friendlyName;
				if(!string.IsNullOrEmpty(friendly)) friendlyName = new DriverEntityLocalizedString(friendly, null);
				else {
					friendlyName = default(DriverEntityLocalizedString);
				}
				#endregion
				#region Ranges
				// range and avail name other properties on the same entity. Their values are read
				// only if those keys already exist in the entity state, so those properties must
				// be linked first. Otherwise linkRange falls back to fixedRange below.
				if (getEntity() != null)
				{
					if (!string.IsNullOrEmpty(range) && getEntity().GetState().PropertyValues.ContainsKey(range))
					{
						linkRange = getEntity().GetState().PropertyValues[range].GetValueAs<DriverEntityValueRange>();
					}
					if (!string.IsNullOrEmpty(avail) && getEntity().GetState().PropertyValues.ContainsKey(avail))
					{
						availableValues = getEntity().GetState().PropertyValues[avail].GetValueAsList<DriverEntityAvailableValue>();
					}
				}
				if(linkRange == null)
					linkRange = fixedRange;
				#endregion
				// With a collection ref the definition refers to that type and no inline type
				// definition is built. Otherwise the inline definition carries the type, the item
				// type, the ref, the range, units and available values.
				var typedef = tempCollectionRef == null ? new DriverEntityTypeDefinition(type, objectType, tempTypeRef, linkRange, units, availableValues, null) : null;
				var property_def = new DriverEntityPropertyDefinition(friendlyName, tempCollectionRef, typedef, range, relativeRange, unitsProperty, avail);
				// Metadata is null only when prog, ui and refresh are all false; ui defaults to
				// true, so a default link gets metadata.
				DriverEntityPropertyMetadata metadata = (prog || ui || refresh) ? new DriverEntityPropertyMetadata(prog, ui, refresh) : null;
				// The delegate is the getValue(Object, EntityTypeLookup) overload, so each entity
				// read converts whatever is stored at that moment.
				setPropertyInstance(new DelegatePropertyInstance(property_def, metadata, getValue));
				// Without an entity nothing is registered and the value is only held locally.
				getEntity()?.AddProperty(getEntity(), Name, getPropertyInstance());
			}
			catch (Exception ex) { onException?.Invoke(@"Property " + name + @" Link", ex); }
		}

		public T Value
		{
			get { return getValue(); }
			set
			{
				try
				{
					onConsole?.Invoke(string.Format(@"Updating {0} to {1}", Name, value));
					// The push is skipped only when all of these hold: a previous push was
					// recorded, the type is a scalar or enum, the name is not "command-counter",
					// and the value equals the last push. Example: setting an Int32 to 5 twice
					// notifies once. The second set only stores 5. "command-counter" notifies
					// every time.
					if (getHaveDelegatePropertyLast() && canCompareToDelegateProperty() && Name != @"command-counter" &&
						EqualityComparer<T>.Default.Equals(getDelegatePropertyLast(), value))
					{
						setValue(value);
						return;
					}
					setValue(value);
					DriverEntityValue tempValue = SOLNOTECGetType.getDriverEntityValue<T>(getOwner(), getType(), getValue(), Name, onConsole != null);
					onConsole?.Invoke(string.Format(@"Updating {0} to {1}", Name, tempValue));
					getEntity()?.NotifyPropertyChanged(Name, tempValue);
					setDelegatePropertyLast(value);
					// The flag is set only when an entity exists, so without one no value is ever
					// treated as already sent. If conversion or notification throws, the last
					// value is not recorded, and an equal value set later is pushed again.
					setHaveDelegatePropertyLast(getEntity() != null);
				}
				catch (Exception ex) { onException?.Invoke(@"Property " + Name + @" Value", ex); }
			}
		}

		/// <summary>
		/// Skips the equality check and re-pushes the stored value, then records it as the last
		/// push; does nothing when there is no entity.
		/// </summary>
		public void Resend()
		{
			try
			{
				onConsole?.Invoke(string.Format(@"Resend {0} {1}", Name, getValue()));
				if (getEntity() == null) return;
				DriverEntityValue tempValue = SOLNOTECGetType.getDriverEntityValue<T>(getOwner(), getType(), getValue(), Name, onConsole != null);
				getEntity().NotifyPropertyChanged(Name, tempValue);
				setDelegatePropertyLast(getValue());
				setHaveDelegatePropertyLast(true);
			}
			catch (Exception ex) { onException?.Invoke(@"Property " + Name + @" Resend", ex); }
		}

		/// <summary>
		/// Only these types are compared by value before pushing; ranges, available values, objects
		/// and object lists are always pushed.
		/// </summary>
		private bool canCompareToDelegateProperty()
		{
			switch(getType())
			{
				case PropertyTypes.String:
				case PropertyTypes.Double:
				case PropertyTypes.Int16:
				case PropertyTypes.Int32:
				case PropertyTypes.Int64:
				case PropertyTypes.Boolean:
				case PropertyTypes.Enum:
					return true;
			}
			return false;
		}

		/// <summary>
		/// Called through the DelegatePropertyInstance; both arguments are ignored and the stored
		/// value is converted fresh.
		/// </summary>
		protected DriverEntityValue? getValue(Object o, EntityTypeLookup l)
		{
			onConsole?.Invoke(@"Property " + Name + @" getValue " + getDriverEntityCollectionRef() + @" type " + getDriverEntityTypeRef() + @" return");
			return SOLNOTECGetType.getDriverEntityValue<T>(getOwner(), getType(), getValue(), Name, onConsole != null);
		}

		/// <summary>
		/// Only unregisters from the entity; the stored value and links stay in place.
		/// </summary>
		public void Remove()
		{
			getEntity()?.RemoveProperty(Name);
		}
	}
}
