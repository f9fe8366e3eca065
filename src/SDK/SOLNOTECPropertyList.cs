/*
 * Exposes a List<T> as a list-typed property on the owner's driver entity. Link describes T
 * through SOLNOTECEntityConvert and registers a List type definition whose delegate returns the
 * whole list converted. Assigning Value, Clear and Resend send the full list. Insert, Add,
 * RemoveAt and Replace send a one-element update batch that describes only that change. _valueLock
 * guards every access to the backing list, while conversion and notification run outside the lock
 * on a snapshot or on the single item.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK
{
	public class SOLNOTECPropertyList<T> : ICPLLCProperty
	{
		private Action<String> _onConsole;
		public  Action<String, Exception> onException;

		private String                             _name;
		private ICPLLCOwner                        _owner;
		private ReflectedAttributeDriverEntity     _entity;
		private DelegatePropertyInstance           _propertyInstance;
		private String                             _driverEntityTypeRef;
		private DriverEntityValueType              _driverEntityValueType;
		/// <summary>
		/// The list object is never replaced, only mutated, and always under _valueLock.
		/// </summary>
		private readonly List<T>                   _value = new List<T>();
		private readonly object                    _valueLock = new object();

		public SOLNOTECPropertyList()
		{
		}

		/// <summary>
		/// The item value type is stored before Link because Link reads it to override the
		/// described type; Unknown keeps the described one.
		/// </summary>
		public SOLNOTECPropertyList(ICPLLCOwner owner, String name,
			String itemTypeRef = null, DriverEntityValueType itemValueType = DriverEntityValueType.Unknown)
		{
			this._driverEntityValueType = itemValueType;
			Link(owner, name, itemTypeRef);
		}

		public Action<String> onConsole { get { return getOwner()?.isTesting ?? true ? _onConsole : null; } set { _onConsole = value; } }

		public String Name { get { return _name; } set { _name = value; } }

		internal ICPLLCOwner getOwner() { return _owner; }
		internal void setOwner(ICPLLCOwner b) { _owner = b; }
		internal ReflectedAttributeDriverEntity getEntity() { return _entity; }
		internal void setEntity(ReflectedAttributeDriverEntity b) { _entity = b; }
		internal DelegatePropertyInstance getPropertyInstance() { return _propertyInstance; }
		internal void setPropertyInstance(DelegatePropertyInstance b) { _propertyInstance = b; }
		internal String getDriverEntityTypeRef() { return _driverEntityTypeRef; }
		internal void setDriverEntityTypeRef(String b) { _driverEntityTypeRef = b; }
		internal DriverEntityValueType getDriverEntityValueType() { return _driverEntityValueType; }
		internal void setDriverEntityValueType(DriverEntityValueType b) { _driverEntityValueType = b; }

		public override string ToString()
		{
		  return string.Format(@"List<{0}>: {1} items", typeof(T).Name, Count);
		}

		/// <summary>
		/// All parameters except owner, name and itemTypeRef are ignored. After the parameterless
		/// constructor the item value type stays Unknown unless setDriverEntityValueType is called
		/// before linking.
		/// </summary>
		public void Link(ICPLLCOwner owner, String name, String range = null, String avail = null, string units = null, string typeref = null, bool prog = false, bool ui = true, bool refresh = false, string itemTypeRef = null)
		{
			Link(owner, name, itemTypeRef);
		}

		private void Link(ICPLLCOwner owner, String name, String itemTypeRef)
		{
			try
			{
				onConsole?.Invoke(@"List " + name + @" type " + typeof(T).Name + @" itemTypeRef " + itemTypeRef);
				setOwner(owner); Name = name;
				setEntity(getOwner()?.Entity);

				DriverEntityValueType type;
				DriverEntityValueType itemValueType;
				String driverEntityTypeRef; String itemDriverEntityTypeRef;
				// The first output becomes the list's item value type unless it is overridden. The
				// third output is the item type ref fallback when itemTypeRef is null.
				SOLNOTECEntityConvert.describe(typeof(T), out type, out itemValueType, out driverEntityTypeRef, out itemDriverEntityTypeRef);
				if(getDriverEntityValueType() != DriverEntityValueType.Unknown)
					type = getDriverEntityValueType();
				if(getOwner() != null && itemTypeRef == null)
					SOLNOTECTypeDefinition.FromType(getOwner(), typeof(T), null);
				setDriverEntityTypeRef(itemTypeRef ?? driverEntityTypeRef);
				DriverEntityLocalizedString none = default(DriverEntityLocalizedString);
				// The definition has no friendly name, range, units, available values or metadata,
				// only a List of the chosen item type.
				var def = new DriverEntityPropertyDefinition(none, null,
					new DriverEntityTypeDefinition(DriverEntityValueType.List, type, getDriverEntityTypeRef(),
					null, null, null, null),
					null, null, null, null);
				setPropertyInstance(new DelegatePropertyInstance(def, null,
					getValue));
				getEntity()?.AddProperty(getEntity(), Name, getPropertyInstance());
			}
			catch (Exception ex) { onException?.Invoke(@"List " + name + @" Link", ex); }
		}

		public int Count { get { lock (_valueLock) { return _value.Count; } } }
		/// <summary>
		/// An out-of-range index throws from List&lt;T&gt;, and this indexer does not catch it.
		/// </summary>
		public T this[int index] { get { lock (_valueLock) { return _value[index]; } } }

		public IEnumerable<T> Value {
			// Returns a copy, so callers can enumerate it while other threads change the list.
			get { lock (_valueLock) { return new List<T>(_value); } }
			set
			{
				try
				{
					onConsole?.Invoke(@"List " + Name + @" Value");
					// A null assignment empties the list; a full notification is sent even if the
					// contents did not change.
					lock (_valueLock) { _value.Clear(); if (value != null) _value.AddRange(value); }
					getEntity()?.NotifyPropertyChanged(Name, getFullValue());
				}
				catch (Exception ex) { onException?.Invoke(@"List " + Name + @" Value", ex); }
			}
		}

		public void Resend()
		{
			try
			{
				onConsole?.Invoke(@"List " + Name + @" Resend");
				getEntity()?.NotifyPropertyChanged(Name, getFullValue());
			}
			catch (Exception ex) { onException?.Invoke(@"List " + Name + @" Resend", ex); }
		}

		public int IndexOf(T item) { lock (_valueLock) { return _value.IndexOf(item); } }
		/// <summary>
		/// Appends by inserting at the current Count, so an insertion update is sent rather than
		/// the full list.
		/// </summary>
		public void Add(T item) { onConsole?.Invoke(@"List " + Name + @" Add"); Insert(Count, item); }

		public void Insert(int index, T item)
		{
			try
			{
				onConsole?.Invoke(string.Format(@"Insert {0} {1}", Name, index));
				lock (_valueLock) { _value.Insert(index, item); }
				// If the index is invalid, List<T> throws before the notification; the exception
				// goes to onException and nothing is sent.
				notifyPropertyChanged(DriverEntityValueUpdate.CreateListInsertion(index, getDriverEntityValue(item)));
			}
			catch (Exception ex) { onException?.Invoke(@"List " + Name + @" Insert", ex); }
		}

		public void RemoveAt(int index)
		{
			try
			{
				onConsole?.Invoke(string.Format(@"RemoveAt {0} {1}", Name, index));
				lock (_valueLock) { _value.RemoveAt(index); }
				// A deletion update carries only the index; the entity side must remove the same
				// position.
				notifyPropertyChanged(DriverEntityValueUpdate.CreateDeletion(index));
			}
			catch (Exception ex) { onException?.Invoke(@"List " + Name + @" RemoveAt", ex); }
		}

		public void Replace(int index, T item)
		{
			try
			{
				onConsole?.Invoke(string.Format(@"Replace {0} {1}", Name, index));
				lock (_valueLock) { _value[index] = item; }
				notifyPropertyChanged(DriverEntityValueUpdate.Create(index, getDriverEntityValue(item)));
			}
			catch (Exception ex) { onException?.Invoke(@"List " + Name + @" Replace", ex); }
		}

		/// <summary>
		/// Goes through the Value setter, so the entity receives an empty full list rather than one
		/// deletion per item.
		/// </summary>
		public void Clear() { onConsole?.Invoke(@"List " + Name + @" Clear"); Value = new List<T>(); }

		private void notifyPropertyChanged(DriverEntityValueUpdate entityValueUpdate)
		{
			onConsole?.Invoke(@"List " + Name + @" Notify");
			// Every incremental change is wrapped in a batch containing just that one update.
			getEntity()?.NotifyPropertyChanged(Name, DriverEntityValueUpdate.Create(new DriverEntityValueUpdate[] { entityValueUpdate }));
		}

		private DriverEntityValue getDriverEntityValue(T item)
		{ return SOLNOTECEntityConvert.toValue(item, SOLNOTECEntityConvert.lookupFor(getOwner())); }
		private DriverEntityValue getFullValue()
		{
			List<T> temp;
			// Copies under the lock and converts outside it, so slow conversion never holds the
			// lock.
			lock (_valueLock) { temp = new List<T>(_value); }
			return SOLNOTECEntityConvert.toValue(temp, SOLNOTECEntityConvert.lookupFor(getOwner()));
		}

		/// <summary>
		/// Called through the DelegatePropertyInstance; both arguments are ignored and a fresh
		/// snapshot is converted.
		/// </summary>
		protected DriverEntityValue? getValue(Object o, EntityTypeLookup l)
		{
			onConsole?.Invoke(string.Format(@"getValue {0} count {1}", Name, Count));
			return getFullValue();
		}

		/// <summary>
		/// Only unregisters from the entity; the items stay in the list.
		/// </summary>
		public void Remove()
		{
			getEntity()?.RemoveProperty(Name);
		}
	}
}
