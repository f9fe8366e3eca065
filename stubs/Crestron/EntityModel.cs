// Stand-in for the Crestron host SDK's driver entities (Crestron.DeviceDrivers.SDK.EntityModel and its Attributes),
// written from the driver's calls. An entity keeps the properties, commands and events the driver adds, evaluates
// the property getters for its state, passes change notifications (held while a batch is open) to the host, runs
// commands for the host, raises events to the host and keeps the sub-controllers the driver publishes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    /// <summary>Publishes a CLR property of a <see cref="ReflectedAttributeDriverEntity"/> as an entity property.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
    }

    /// <summary>The id a data type is known by.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum)]
    public class EntityDataTypeAttribute : Attribute
    {
        public string Id { get; set; }
    }

    /// <summary>The key a member travels under.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class EntityValueAttribute : Attribute
    {
        public string Id { get; set; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public delegate EntityTypeInstance EntityTypeLookup(string id);

    /// <summary>A data type known to the host by id, and how its values convert.</summary>
    public class EntityTypeInstance
    {
        public string Id { get; set; }
        public DriverEntityTypeDefinition Definition { get; set; }
        public Type CorrespondingType { get; set; }

        public virtual DriverEntityValue ToValue(object value, EntityTypeLookup lookup) => DriverEntityValue.From(value);
    }

    public record DriverEntityTypeDefinition(DriverEntityValueType ValueType, DriverEntityValueType ItemValueType, string ItemTypeRef,
        DriverEntityValueRange Range, string Units, ICollection<DriverEntityAvailableValue> AvailableValues,
        IDictionary<string, DriverEntityTypeDefinition> Properties);

    public record DriverEntityPropertyDefinition(DriverEntityLocalizedString FriendlyName, string TypeRef, DriverEntityTypeDefinition Type,
        string RangeProperty, string RelativeRangeProperty, string UnitsProperty, string AvailableValuesProperty);

    public record DriverEntityPropertyMetadata(bool Programmable, bool VisibleInUi, bool Refresh);

    public record DriverEntityEventDefinition(IDictionary<string, DriverEntityTypeDefinition> Parameters, DriverEntityLocalizedString FriendlyName);

    public record DriverEntityEventMetadata(bool Programmable, ICollection<string> Tags);

    /// <summary>A property whose value the host reads through the driver's getter.</summary>
    public class DelegatePropertyInstance
    {
        public delegate DriverEntityValue? ValueGetter(object owner, EntityTypeLookup lookup);

        private readonly ValueGetter getter;

        public DelegatePropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata, ValueGetter getter)
        {
            Definition = definition;
            Metadata = metadata;
            this.getter = getter;
        }

        public DriverEntityPropertyDefinition Definition { get; }
        public DriverEntityPropertyMetadata Metadata { get; }

        internal DriverEntityValue? GetValue(object owner, EntityTypeLookup lookup) => getter(owner, lookup);
    }

    /// <summary>An event the driver raises itself; it reaches the host through the entity it was added to.</summary>
    public class ManuallyRaisedEventInstance
    {
        internal Action<IDictionary<string, DriverEntityValue>> raise;

        public ManuallyRaisedEventInstance(string name, DriverEntityEventDefinition definition, DriverEntityEventMetadata metadata)
        {
            Name = name;
            Definition = definition;
            Metadata = metadata;
        }

        public string Name { get; }
        public DriverEntityEventDefinition Definition { get; }
        public DriverEntityEventMetadata Metadata { get; }

        public void RaiseEvent(IDictionary<string, DriverEntityValue> parameters) => raise?.Invoke(parameters);
    }

    /// <summary>A property change as the host receives it: a new value, or an update to a list value.</summary>
    public record DriverEntityPropertyChange(string Name, DriverEntityValue? Value, DriverEntityValueUpdate Update);

    /// <summary>The values of an entity's properties, read from their getters.</summary>
    public record DriverEntityState(IDictionary<string, DriverEntityValue> PropertyValues);

    /// <summary>Holds an entity's change notifications while a batch is open and passes them on when the last batch ends.</summary>
    public class PropertyChangeTracker
    {
        private readonly Action<DriverEntityPropertyChange> deliver;
        private readonly List<DriverEntityPropertyChange> held = new List<DriverEntityPropertyChange>();
        private int depth;
        private bool coalesce;

        internal PropertyChangeTracker(Action<DriverEntityPropertyChange> deliver) { this.deliver = deliver; }

        /// <summary>
        /// Opens a batch (batches nest) that ends when disposed. With coalesce, a property given several new values in
        /// the batch is passed on once, with the last; list updates are always passed on in order.
        /// </summary>
        public IDisposable StartBatchedUpdate(bool coalesce = true)
        {
            lock (held)
            {
                if (depth++ == 0) this.coalesce = coalesce;
            }
            return new Batch(this);
        }

        internal void Add(DriverEntityPropertyChange change)
        {
            lock (held)
            {
                if (depth > 0)
                {
                    if (coalesce && change.Update == null) held.RemoveAll(c => c.Name == change.Name && c.Update == null);
                    held.Add(change);
                    return;
                }
            }
            deliver(change);
        }

        private void end()
        {
            List<DriverEntityPropertyChange> ready;
            lock (held)
            {
                if (--depth > 0) return;
                ready = held.ToList();
                held.Clear();
            }
            ready.ForEach(deliver);
        }

        private sealed class Batch : IDisposable
        {
            private PropertyChangeTracker tracker;

            public Batch(PropertyChangeTracker tracker) { this.tracker = tracker; }

            public void Dispose()
            {
                tracker?.end();
                tracker = null;
            }
        }
    }

    /// <summary>The bookkeeping of a driver entity, and the host's side of it.</summary>
    public class BaseDriverEntity : IDisposable
    {
        private readonly object sync = new object();
        private readonly Dictionary<string, KeyValuePair<object, DelegatePropertyInstance>> properties = new Dictionary<string, KeyValuePair<object, DelegatePropertyInstance>>();
        private readonly Dictionary<string, DriverEntityCommandExecutor> commands = new Dictionary<string, DriverEntityCommandExecutor>();
        private readonly Dictionary<string, ManuallyRaisedEventInstance> events = new Dictionary<string, ManuallyRaisedEventInstance>();
        private readonly Dictionary<string, ConfigurableDriverEntity> subControllers = new Dictionary<string, ConfigurableDriverEntity>();
        private readonly Dictionary<string, EntityTypeInstance> types = new Dictionary<string, EntityTypeInstance>();

        protected BaseDriverEntity(string controllerId)
        {
            ControllerId = controllerId;
            PropertyChangeTracker = new PropertyChangeTracker(change => PropertyChanged?.Invoke(change));
        }

        public string ControllerId { get; }
        public PropertyChangeTracker PropertyChangeTracker { get; }

        /// <summary>Host side: each change the driver notifies, once its batch has ended.</summary>
        public event Action<DriverEntityPropertyChange> PropertyChanged;

        /// <summary>Host side: the driver changed the definition of its properties, commands or events.</summary>
        public event Action DefinitionChanged;

        /// <summary>Host side: the driver raised the named event.</summary>
        public event Action<string, IDictionary<string, DriverEntityValue>> EventRaised;

        public void AddProperty(object owner, string name, DelegatePropertyInstance instance)
        {
            lock (sync) properties[name] = new KeyValuePair<object, DelegatePropertyInstance>(owner, instance);
        }

        public void RemoveProperty(string name)
        {
            lock (sync) properties.Remove(name);
        }

        public void AddCommand(object owner, string name, DriverEntityCommandExecutor executor)
        {
            lock (sync) commands[name] = executor;
        }

        public void AddEvent(object owner, string name, ManuallyRaisedEventInstance instance)
        {
            instance.raise = parameters => EventRaised?.Invoke(name, parameters);
            lock (sync) events[name] = instance;
        }

        public void RemoveEvent(string name)
        {
            lock (sync)
            {
                if (events.TryGetValue(name, out ManuallyRaisedEventInstance instance)) instance.raise = null;
                events.Remove(name);
            }
        }

        public void NotifyPropertyChanged(string name, DriverEntityValue value) => PropertyChangeTracker.Add(new DriverEntityPropertyChange(name, value, null));

        public void NotifyPropertyChanged(string name, DriverEntityValueUpdate update) => PropertyChangeTracker.Add(new DriverEntityPropertyChange(name, null, update));

        public void RaiseDefinitionChangedEvent() => DefinitionChanged?.Invoke();

        /// <summary>Keeps the sub-controllers added, and drops those removed (by controller id).</summary>
        public void UpdateSubControllers(IEnumerable<ConfigurableDriverEntity> added, IEnumerable<string> removed)
        {
            lock (sync)
            {
                foreach (string id in removed ?? Enumerable.Empty<string>()) subControllers.Remove(id);
                foreach (ConfigurableDriverEntity entity in added ?? Enumerable.Empty<ConfigurableDriverEntity>()) subControllers[entity.ControllerId] = entity;
            }
        }

        /// <summary>The current value of every property, from its getter (a getter giving nothing gives a null value).</summary>
        public DriverEntityState GetState()
        {
            List<KeyValuePair<string, KeyValuePair<object, DelegatePropertyInstance>>> all;
            lock (sync) all = properties.ToList();
            return new DriverEntityState(all.ToDictionary(p => p.Key, p => p.Value.Value.GetValue(p.Value.Key, TypeLookup) ?? default(DriverEntityValue)));
        }

        public DriverEntityValue CreateValueForObject(object value) => DriverEntityValue.From(value);

        public DriverEntityValue CreateValueForObjects<T>(IEnumerable<T> values) => DriverEntityValue.From(values);

        public DriverEntityValue CreateValueForEntries<T>(IEnumerable<KeyValuePair<string, T>> entries) =>
            new DriverEntityValue(entries?.Select(e => new KeyValuePair<string, DriverEntityValue>(e.Key, DriverEntityValue.From(e.Value))));

        /// <summary>Registers a data type for <see cref="TypeLookup"/>.</summary>
        public void AddTypeInstance(EntityTypeInstance instance)
        {
            lock (sync) types[instance.Id] = instance;
        }

        /// <summary>A registered data type, else one of the host's own data types, by id; null when neither has it.</summary>
        public EntityTypeInstance TypeLookup(string id)
        {
            lock (sync)
            {
                if (id != null && types.TryGetValue(id, out EntityTypeInstance found)) return found;
            }
            Type hostType = typeof(BaseDriverEntity).Assembly.GetExportedTypes()
                .FirstOrDefault(t => (t.GetCustomAttribute<EntityDataTypeAttribute>()?.Id ?? t.Name) == id);
            return hostType == null ? null : new EntityTypeInstance { Id = id, CorrespondingType = hostType };
        }

        /// <summary>Host side: the properties with their definitions.</summary>
        public IDictionary<string, DelegatePropertyInstance> GetPropertyInstances()
        {
            lock (sync) return properties.ToDictionary(p => p.Key, p => p.Value.Value);
        }

        /// <summary>Host side: the events the driver added.</summary>
        public IDictionary<string, ManuallyRaisedEventInstance> GetEventInstances()
        {
            lock (sync) return new Dictionary<string, ManuallyRaisedEventInstance>(events);
        }

        /// <summary>Host side: the sub-controllers the driver published.</summary>
        public IList<ConfigurableDriverEntity> GetSubControllers()
        {
            lock (sync) return subControllers.Values.ToList();
        }

        /// <summary>Host side: runs the driver's command through its do-command executor.</summary>
        public DriverEntityValue? ExecuteCommand(string command, IDictionary<string, DriverEntityValue> parameters) =>
            run<ExtensionDoCommandExecutor>(command, parameters ?? new Dictionary<string, DriverEntityValue>());

        /// <summary>Host side: sets the driver's property through its set-property-value executor.</summary>
        public DriverEntityValue? SetPropertyValue(string property, DriverEntityValue value) =>
            run<ExtensionSetPropertyValueExecutor>(property, new Dictionary<string, DriverEntityValue> { { property, value } });

        private DriverEntityValue? run<TExecutor>(string name, IDictionary<string, DriverEntityValue> parameters) where TExecutor : DriverEntityCommandExecutor
        {
            List<TExecutor> executors;
            lock (sync) executors = commands.Values.OfType<TExecutor>().ToList();
            foreach (TExecutor executor in executors)
            {
                if (executor.TryRun(name, parameters, out DriverEntityValue? result)) return result;
            }
            throw new KeyNotFoundException("The driver has no command for " + name);
        }

        public virtual void Dispose() { }
    }

    /// <summary>An entity that also publishes its CLR properties marked with <see cref="EntityPropertyAttribute"/>.</summary>
    public class ReflectedAttributeDriverEntity : BaseDriverEntity
    {
        public ReflectedAttributeDriverEntity(string controllerId) : base(controllerId)
        {
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                EntityPropertyAttribute attribute = property.GetCustomAttribute<EntityPropertyAttribute>();
                if (attribute == null) continue;
                var definition = new DriverEntityPropertyDefinition(default(DriverEntityLocalizedString), null, null, null, null, null, null);
                AddProperty(this, attribute.Id ?? property.Name, new DelegatePropertyInstance(definition, null, (owner, lookup) => CreateValueForObject(property.GetValue(owner))));
            }
        }
    }

    /// <summary>A driver command: the driver's handler, run with the command's parameters.</summary>
    public delegate DriverEntityValue? CommandHandler(IDictionary<string, DriverEntityValue> parameters);

    /// <summary>Finds the driver's handler for a command name; null when it has none.</summary>
    public delegate CommandHandler CommandLookup(string name);

    /// <summary>Runs the host's requests through the handlers the driver's lookup finds.</summary>
    public abstract class DriverEntityCommandExecutor
    {
        private readonly CommandLookup lookup;

        protected DriverEntityCommandExecutor(CommandLookup lookup, IComponentLogger logger)
        {
            this.lookup = lookup;
            Logger = logger;
        }

        public IComponentLogger Logger { get; }

        internal bool TryRun(string name, IDictionary<string, DriverEntityValue> parameters, out DriverEntityValue? result)
        {
            CommandHandler handler = lookup(name);
            result = handler?.Invoke(parameters);
            return handler != null;
        }
    }

    /// <summary>Runs a driver command by name, with the host's parameters.</summary>
    public class ExtensionDoCommandExecutor : DriverEntityCommandExecutor
    {
        public ExtensionDoCommandExecutor(CommandLookup lookup, IComponentLogger logger) : base(lookup, logger) { }
    }

    /// <summary>Sets a driver property: runs the handler found for the property name, with the value keyed by that name.</summary>
    public class ExtensionSetPropertyValueExecutor : DriverEntityCommandExecutor
    {
        public ExtensionSetPropertyValueExecutor(CommandLookup lookup, IComponentLogger logger) : base(lookup, logger) { }
    }

    /// <summary>An entity with its controller id and its configuration controller, as the host keeps it.</summary>
    public class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, BaseDriverEntity entity, DataDrivenConfigurationController configurationController)
        {
            ControllerId = controllerId;
            Entity = entity;
            ConfigurationController = configurationController;
        }

        public string ControllerId { get; }
        public BaseDriverEntity Entity { get; }
        public DataDrivenConfigurationController ConfigurationController { get; }
    }
}
