using System;

/// <summary>
/// Millisecond clock of the websocket transports: LastActivity and CPLLCWS's silent detection read it.
/// </summary>
internal static class TransportClock
{
    /// <summary>Milliseconds since the system started (monotonic).</summary>
    internal static long Milliseconds()
    {
        // The 64-bit count does not wrap, unlike the int TickCount, which turns negative after
        // about 24.9 days.
        return Environment.TickCount64;
    }
}
