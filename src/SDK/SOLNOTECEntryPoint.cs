/*
 * Builds the controller for driver type T. It gathers implementation resources from the creation
 * arguments, constructs T by reflection from those arguments and resources, and wraps the new
 * driver in a ConfigurableDriverEntity inside a DispatchingDeviceController.
 */
using System;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Configuration;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;


namespace SOLNOTEC.SDK
{
    /// <summary>
    /// Driver assembly entry point that creates the controller for a configurable driver.
    /// </summary>
    public sealed class SOLNOTECEntryPoint<T> : DriverAssemblyEntryPoint
                                                where T : ReflectedAttributeDriverEntity, ICPLLCConfigurable
    {
        public SOLNOTECEntryPoint() {}

        public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            DriverImplementationResources implementationResources = DriverImplementationResources.FromCreationArgs(args, typeof(T));
                
            // T must have a public constructor taking the creation arguments and the
            // implementation resources in that order, because Activator.CreateInstance throws
            // MissingMethodException when no constructor matches and the generic constraint cannot
            // enforce this.
            T SOLNOTECDriver = (T)Activator.CreateInstance(typeof(T), args, implementationResources);

            // ControllerId and ConfigurationController are read right after construction, so T's
            // constructor must leave them usable.
            return new DispatchingDeviceController(
                        new ConfigurableDriverEntity(SOLNOTECDriver.ControllerId, SOLNOTECDriver, SOLNOTECDriver.ConfigurationController), args, null);
        }
    }
}
