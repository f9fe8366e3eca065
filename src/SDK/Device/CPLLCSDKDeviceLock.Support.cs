using System;

namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceLock
    {
        /// <summary>Prefix of the lock's log lines.</summary>
        const String logPrefix = nameof(CPLLCSDKDeviceLock) + ": ";
    }
}
