using System;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform.Interfaces
{
    /// <summary>A platform driver: the root entity that pairs each of its devices with a platform extension.</summary>
    public interface IPlatform
    {
        /// <summary>
        /// The root entity's configuration controller.
        /// </summary>
        DataDrivenConfigurationController ConfigurationController { get; }
    }

    /// <summary>A paired device as its platform drives it.</summary>
    public interface IPlatformExtension : IDisposable
    {
        event sendString onExtensionConsole;
        event sendException onExtensionException;
        string ControllerId { get; }
        SOLNOTECBaseDevice Device { get; }
        /// <summary>
        /// The platform sets these directly. The extension also changes them through
        /// onDebuggingStateChange and onLicenseStateChanged.
        /// </summary>
        bool isTesting { get; set; }
        bool isLicensed { get; set; }
        void Link();
        void Update();
        /// <summary>
        /// false takes the license-expired path and true the licensed path.
        /// </summary>
        void onLicenseStateChanged(bool state);
        void onDebuggingStateChange(bool state);
        void onPlatformDisconnect();
    }

    /// <summary>A paired device as the host configures it.</summary>
    public interface IPlatformDevice
    {
        DataDrivenConfigurationController ConfigurationController { get; }
    }
}
