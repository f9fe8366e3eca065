/*
 * Wraps one named, manually raised event on a driver entity. The constructor registers the event
 * with the owner's driver entity under its name as soon as the object is built. Trigger raises it
 * with no payload and hands any exception to onException instead of throwing. The instance Remove
 * takes an event off the driver by name, while the static Remove also keeps the owner's Events map
 * in step. Console tracing goes through onConsole, which hands back the stored delegate only in
 * testing mode or when there is no owner.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// General class for Triggered Event
    /// </summary>
    public class SOLNOTECEvent
    {
        Action<string>              _onConsole;                          //Debug console   
        /// <summary>
        /// Receives a context message and the exception caught in Trigger; when left null, such
        /// failures pass silently.
        /// </summary>
        public Action<string, Exception>                                                                       
                                    onException;
        
        string                      _name;
        string                      _friendly;
        ReflectedAttributeDriverEntity
                                    _driver;
        ICPLLCOwner                 _owner;

        /// <summary>
        /// Entity Event instance.
        /// </summary>
        ManuallyRaisedEventInstance _Event;

        /// <summary>
        ///  Constructor
        /// </summary>
        public SOLNOTECEvent(ICPLLCOwner owner, string name, string friendly, bool prog = true)
        {
            Owner = owner;
                                    
            Name     = name;
            Friendly = friendly;

            // Owner must be non-null and its entity a ReflectedAttributeDriverEntity, because with
            // any other entity the as cast gives null and the AddEvent call below fails.
            Driver = Owner.Entity as ReflectedAttributeDriverEntity;

            DriverEntityLocalizedString localized = new DriverEntityLocalizedString( friendly, null);
            DriverEntityEventDefinition def       = new DriverEntityEventDefinition(null, localized);

            // The prog flag, true by default, goes into the event metadata together with an empty
            // list.
            DriverEntityEventMetadata meta        = new DriverEntityEventMetadata(prog, new List<string>());

            // The event is keyed by Name, so registering a second event with the same name on one
            // driver depends on how AddEvent treats duplicates.
            EventInstance = new ManuallyRaisedEventInstance(Name, def, meta);
            Driver.AddEvent(Owner, Name, EventInstance);

            onConsole?.Invoke("CPLLCEVENT: Event Created: " + name);
        }

        public Action<string> 
            onConsole { 
            get 
            {
                // Returns the stored delegate only while the owner reports isTesting, or when
                // Owner is null. In every other case callers get null, and each ?.Invoke call then
                // skips logging.
                if(Owner?.isTesting ?? true)
                    return _onConsole; 
                else
                    return null;
            } 

            set 
            {
                _onConsole = value;
            }
        }

        /// <summary>
        /// Name for this event
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }
        /// <summary>
        /// Friendly name for this event
        /// </summary>
        public string Friendly
        {
            get
            {
                return _friendly;
            }
            set
            {
                _friendly = value;
            }
        }

        /// <summary>
        /// Driver associated with this Event.
        /// </summary>
        private ReflectedAttributeDriverEntity Driver
        {
            get
            {
                return _driver;
            }
            set
            {
                _driver = value;
            }
        }
        /// <summary>
        /// Driver that supports this Event.
        /// </summary>
        internal ICPLLCOwner Owner
        {
            get
            {
                return _owner;
            }
            set
            {
                _owner = value;
            }
        }

        /// <summary>
        /// Entity Event instance.
        /// </summary>
        private ManuallyRaisedEventInstance EventInstance
        {
            get
            {
                return _Event;
            }
            set
            {
                _Event = value;
            }
        }

        /// <summary>
        /// Overrides the ToString() call to display info on this Event.
        /// </summary>
        public override string ToString()
        {
            return "SOLNOTECEvent: " + Name;
        }

        /// <summary>
        /// Entity Event instance.
        /// </summary>
        public ManuallyRaisedEventInstance Event { get { return EventInstance; } }

        /// <summary>
        /// Triggers an event for this event.
        /// </summary>
        public void Trigger()
        {
            try
            {
                onConsole?.Invoke("CPLLCEVENT: Trigger Event: " + Name);

                // RaiseEvent is given null, so the event carries no value.
                EventInstance.RaiseEvent(null);
            }
            catch (Exception e)
            {
                onException?.Invoke("Error in SOLNOTECEvent.Trigger", e);
            }
        }
        
        /// <summary>
        /// Removes the event from this driver.
        /// </summary>
        public void Remove(string name)
        {
            // Removes whatever name is passed, which need not be this instance's Name, and leaves
            // the owner's Events map unchanged.
            Driver.RemoveEvent(name);
        }
        /// <summary>
        /// Removes the event from this driver.
        /// </summary>
        static public void Remove(ICPLLCOwner owner, string name)
        {                     
            // Does nothing when the name is missing from the owner's Events map. Otherwise it
            // removes the event from the entity first and only then drops the map entry.
            if (!owner.Events.ContainsKey(name))
                return;

            owner.Entity.RemoveEvent(name);
            
            owner.Events.Remove(name);
        }
    }
}
