// Stand-in for the Crestron host SDK: namespaces the driver names in `using` lines but takes no type from. Each
// holds one internal marker type, only so that the namespace exists for the driver's `using` lines.

namespace Crestron.DeviceDrivers.Common
{
    internal static class NamespaceMarker { }
}

namespace Crestron.DeviceDrivers.Common.Tcp
{
    internal static class NamespaceMarker { }
}

namespace Crestron.DeviceDrivers.EntityModel.Drivers.Interfaces
{
    internal static class NamespaceMarker { }
}

namespace Crestron.DeviceDrivers.EntityModel.Messaging
{
    internal static class NamespaceMarker { }
}

namespace Crestron.DeviceDrivers.SDK.Attributes
{
    internal static class NamespaceMarker { }
}

namespace Crestron.DeviceDrivers.SDK.Collections
{
    internal static class NamespaceMarker { }
}

namespace Crestron.DeviceDrivers.SDK.DeviceProperty
{
    internal static class NamespaceMarker { }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Definitions
{
    internal static class NamespaceMarker { }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.MetadataProviders
{
    internal static class NamespaceMarker { }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Updater
{
    internal static class NamespaceMarker { }
}

namespace Crestron.DeviceDrivers.SDK.Logging
{
    internal static class NamespaceMarker { }
}

namespace Crestron.DeviceDrivers.SDK.Metatags
{
    internal static class NamespaceMarker { }
}

namespace Crestron.DeviceDrivers.Services.Command
{
    internal static class NamespaceMarker { }
}

namespace Crestron.Logos.SplusLibrary
{
    internal static class NamespaceMarker { }
}

namespace Crestron.Logos.SplusObjects
{
    internal static class NamespaceMarker { }
}

namespace SimplSharpHelperInterface
{
    internal static class NamespaceMarker { }
}
