// Stand-in for the Crestron host SDK's configuration side (Crestron.DeviceDrivers.SDK.EntityModel), written from the
// driver's calls: the configuration steps and items a driver defines, and the controller through which the host
// hands its values to the driver, gets the driver's errors back, and keeps the values the driver saves.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>One configuration item shown to the user.</summary>
    public class ConfigurationItemDefinition
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string ValueType { get; set; }
        public string UsageContext { get; set; }
        public string DefaultValue { get; set; }
        public string CurrentValue { get; set; }
        public string CurrentValueDisplayOverride { get; set; }
        public bool Persistent { get; set; }
        public bool Required { get; set; }
        public bool Masked { get; set; }
        public bool ReadOnly { get; set; }
        public double? MinValue { get; set; }
        public double? MaxValue { get; set; }
        public IList<string> AvailableValues { get; set; }
    }

    /// <summary>One configuration step: the ids of its items, and the step after it.</summary>
    public class ConfigurationStepDefinition
    {
        public string StepId { get; set; }
        public List<string> Items { get; set; }
        public string NextStep { get; set; }
    }

    /// <summary>A driver's configuration: its items and its steps, from the first.</summary>
    public class ConfigurationStepsDefinition
    {
        public List<ConfigurationItemDefinition> Items { get; set; }
        public List<ConfigurationStepDefinition> Steps { get; set; }
        public string FirstStep { get; set; }
    }

    /// <summary>The errors of a configuration: messages by item id, and the message shown first.</summary>
    public class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(IDictionary<string, string> itemErrors, string message)
        {
            ItemErrors = itemErrors;
            Message = message;
        }

        public IDictionary<string, string> ItemErrors { get; }
        public string Message { get; }
    }

    /// <summary>What a configuration controller is made from.</summary>
    public class DataDrivenConfigurationControllerArgs
    {
        public DataDrivenConfigurationControllerArgs(string deviceModel, string controllerId, ConfigurationStepsDefinition definition,
            List<ConfigurationItemDefinition> transportConfigurationItems, object conditionLookup, object transformationLookup, IComponentLogger logger)
        {
            DeviceModel = deviceModel;
            ControllerId = controllerId;
            Definition = definition;
            TransportConfigurationItems = transportConfigurationItems;
            ConditionLookup = conditionLookup;
            TransformationLookup = transformationLookup;
            Logger = logger;
        }

        public string DeviceModel { get; }
        public string ControllerId { get; }
        public ConfigurationStepsDefinition Definition { get; }
        public List<ConfigurationItemDefinition> TransportConfigurationItems { get; }

        /// <summary>Handed through unchanged; nothing here reads it.</summary>
        public object ConditionLookup { get; }

        /// <summary>Handed through unchanged; nothing here reads it.</summary>
        public object TransformationLookup { get; }

        public IComponentLogger Logger { get; }

        /// <summary>Arguments for an entity of the driver: its device model and an empty definition the driver fills in.</summary>
        public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args, DriverImplementationResources resources, string controllerId)
        {
            var definition = new ConfigurationStepsDefinition
            {
                Items = new List<ConfigurationItemDefinition>(),
                Steps = new List<ConfigurationStepDefinition>()
            };
            return new DataDrivenConfigurationControllerArgs(args?.DeviceModel, controllerId, definition, null, null, null, resources?.Logger ?? args?.Logger);
        }
    }

    /// <summary>Hands the host's configuration values to the driver and keeps the values the host holds for it.</summary>
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { OnLoad, UserSelection, Added, Edited, Cancel, HttpRequest }

        private readonly Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>();

        protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args) { Args = args; }

        public DataDrivenConfigurationControllerArgs Args { get; }

        /// <summary>The driver saves values with the host.</summary>
        public void NotifyValuesChanged(IEnumerable<KeyValuePair<string, DriverEntityValue?>> changed)
        {
            lock (values)
            {
                foreach (KeyValuePair<string, DriverEntityValue?> value in changed) values[value.Key] = value.Value;
            }
        }

        /// <summary>Host side: the values the host holds for the driver, those it applied and those the driver saved.</summary>
        public IDictionary<string, DriverEntityValue?> GetValues()
        {
            lock (values) return new Dictionary<string, DriverEntityValue?>(values);
        }

        /// <summary>Host side: hands values of a step to the driver (kept unless cancelled) and returns the driver's errors.</summary>
        public ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> applied)
        {
            if (action != ApplyConfigurationAction.Cancel) NotifyValuesChanged(applied);
            return Apply(action, stepId, applied);
        }

        protected abstract ConfigurationItemErrors Apply(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> applied);
    }

    /// <summary>A configuration controller that hands the values to the driver's function, and the host's transport to the driver.</summary>
    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyConfigurationItemValuesFunc apply;
        private readonly Action<ITransport> setTransport;
        private readonly Action unsetTransport;

        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args, ApplyConfigurationItemValuesFunc apply,
            Action<ITransport> setTransport = null, Action unsetTransport = null) : base(args)
        {
            this.apply = apply;
            this.setTransport = setTransport;
            this.unsetTransport = unsetTransport;
        }

        protected override ConfigurationItemErrors Apply(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> applied) =>
            apply(action, stepId, applied);

        /// <summary>Host side: gives the driver the transport its configuration chose.</summary>
        public void SetTransport(ITransport transport) => setTransport?.Invoke(transport);

        /// <summary>Host side: takes the transport away again.</summary>
        public void UnsetTransport() => unsetTransport?.Invoke();
    }
}
