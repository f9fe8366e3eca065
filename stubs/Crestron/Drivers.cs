// Stand-in for the Crestron host SDK's driver loading and transport (Crestron.DeviceDrivers.EntityModel,
// .EntityModel.Configuration, .SDK and .SDK.Events), written from the driver's calls: what the host hands a driver
// when it creates it, the controller it gets back, and the channel a driver sends its serial data through.
using System;
using System.Linq;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.Events;

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>What the host hands a driver when it creates it.</summary>
    public class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(string deviceModel, string driverDataDirectoryPath, IComponentLogger logger = null)
        {
            DeviceModel = deviceModel;
            DriverDataDirectoryPath = driverDataDirectoryPath;
            Logger = logger;
        }

        public string DeviceModel { get; }
        public string DriverDataDirectoryPath { get; }
        public IComponentLogger Logger { get; }
    }

    /// <summary>The host's resources for one driver type.</summary>
    public class DriverImplementationResources
    {
        private DriverImplementationResources(Type driverType, IComponentLogger logger)
        {
            DriverType = driverType;
            Logger = logger;
        }

        public Type DriverType { get; }
        public IComponentLogger Logger { get; }

        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type driverType) =>
            new DriverImplementationResources(driverType, args?.Logger);
    }

    /// <summary>The entry point the host calls to create a driver.</summary>
    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    /// <summary>What the host holds of a created driver: its root entity.</summary>
    public abstract class DriverController : IDisposable
    {
        protected DriverController(ConfigurableDriverEntity root) { Root = root; }

        public ConfigurableDriverEntity Root { get; }

        public virtual void Dispose() => Root?.Entity?.Dispose();
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Configuration
{
    /// <summary>A driver controller that finds the root entity or any sub-controller it published, by controller id.</summary>
    public class DispatchingDeviceController : DriverController
    {
        public DispatchingDeviceController(ConfigurableDriverEntity root, DriverControllerCreationArgs args, IComponentLogger logger) : base(root) { }

        /// <summary>Host side: the entity with this controller id, among the root and its sub-controllers (at any depth); null when none.</summary>
        public ConfigurableDriverEntity GetController(string controllerId) => find(Root, controllerId);

        private static ConfigurableDriverEntity find(ConfigurableDriverEntity entity, string controllerId)
        {
            if (entity == null || entity.ControllerId == controllerId) return entity;
            return entity.Entity?.GetSubControllers().Select(sub => find(sub, controllerId)).FirstOrDefault(found => found != null);
        }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>The host's logger for a driver; the driver only hands it on.</summary>
    public interface IComponentLogger
    {
    }

    /// <summary>Host side: a transport the host gives a driver's channel, sending data on a channel id.</summary>
    public interface ITransport
    {
        void Send(string channelId, string data);
    }

    /// <summary>A driver's serial channel: sends through the transport the host set, and raises the data the host received.</summary>
    public class DriverEntityTransportTxChannel
    {
        private ITransport transport;
        private string channelId;

        public event EventHandler<GenericEventArgs<string>> DataReceived;

        public void SetTransportImplementation(ITransport implementation) => transport = implementation;

        public void UnsetTransportImplementation() => transport = null;

        public void SetChannelId(string id) => channelId = id;

        public void Send(string data)
        {
            ITransport current = transport ?? throw new InvalidOperationException("No transport is set for channel " + channelId);
            current.Send(channelId, data);
        }

        /// <summary>Host side: data arrived on the channel.</summary>
        public void Receive(string data) => DataReceived?.Invoke(this, new GenericEventArgs<string>(data));
    }
}

namespace Crestron.DeviceDrivers.SDK.Events
{
    public class GenericEventArgs<T> : EventArgs
    {
        public GenericEventArgs(T data) { Data = data; }

        public T Data { get; }
    }
}
