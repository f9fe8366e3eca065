using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// The driver or extension that device models, widgets, properties, actions and events belong to;
    /// <see cref="CPLLCSDKExtensionBase"/> is the one implementation.
    /// </summary>
    public interface ICPLLCOwner
    {
        CPLLCSDKDeviceSettings Settings { get; }
        bool isTesting { get; }
        bool isLicensed { get; }
        bool isEnabled { get; }
        /// <summary>
        /// This is the only flag here with a setter, so the device side can mark the owner as
        /// initialized.
        /// </summary>
        bool isInitialized { get; set; }
        bool initializing { get; }
        string Name { get; }
        Dictionary<string, ICPLLCProperty> Properties { get; }
        Dictionary<string, SOLNOTECAction> Actions { get; }
        Dictionary<string, SOLNOTECEvent> Events { get; }
        Dictionary<string, ICPLLCTypeDefinition> TypeDefinitions { get; }
        ReflectedAttributeDriverEntity Entity { get; }
        CPLLCSDKExtensionBase Base { get; }
        DataDrivenConfigurationController ConfigurationController { get; }
        /// <summary>The configuration values (the owner's io).</summary>
        CPLLCIO nd { get; }
        /// <summary>The configuration values (the owner's io).</summary>
        CPLLCIO fields { get; }
        /// <summary>
        /// By default the extension is linked and SOLNOTEC is not established.
        /// </summary>
        void beginExtension(bool establishSOLNOTEC = false, bool link = true);
        void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
        void standardPromptsExtension();
        void startPolling();
        void stopPolling();
        void updateState();
        void beginActions(string item = "");
        void beginEvents(string item = "");
    }

    /// <summary>An entity that the host configures through its configuration controller.</summary>
    public interface ICPLLCConfigurable
    {
        DataDrivenConfigurationController ConfigurationController { get; }
    }

    /// <summary>A property of an owner, as the owner keeps it.</summary>
    public interface ICPLLCProperty
    {
        string Name { get; }
        void Resend();
        void Remove();
    }

    /// <summary>A property with a value of type T.</summary>
    public interface ICPLLCProperty<T>
    {
        T Value { get; set; }
    }

    /// <summary>A configuration value kept by <see cref="CPLLCIO"/>.</summary>
    public interface ICPLLCAttribute
    {
        bool Changed { get; set; }
        PropertyTypes Type { get; }
    }

    /// <summary>A data type the owner has described to the host.</summary>
    public interface ICPLLCTypeDefinition
    {
        string Id { get; }
    }

    /// <summary>The lifecycle every device model has.</summary>
    public interface ICPLLCDevice
    {
        /// <summary>
        /// CPLLCSDKPairedAppliance runs this lifecycle in order. The constructor calls
        /// establishAttributes. Then Link runs. Once the configuration is applied,
        /// RetrieveAttributes, establishActions, establishEvents and handleInitialization follow.
        /// </summary>
        void Link();
        void licenseStateChanged(bool state);
        void RetrieveAttributes();
        void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
        void establishActions();
        void establishEvents();
        void handleInitialization();
        void Dispose();
    }

    /// <summary>A device model that also shows its own UI.</summary>
    public interface ICPLLCDeviceExtension
    {
        void establishProperties();
        void enableDisableUI(bool state);
        void update();
        void updateUI();
        void updateUIInitialize();
    }
}
