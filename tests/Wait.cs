using System;
using System.Diagnostics;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SOLNOTEC.Tests
{
    /// <summary>Waits for what another thread does.</summary>
    static class Wait
    {
        /// <summary>True once the condition holds, false when it still doesn't after the given seconds.</summary>
        public static bool Until(Func<bool> condition, double seconds = 10)
        {
            // The condition is always checked at least once, so zero or negative seconds means a
            // single check.
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.Elapsed.TotalSeconds > seconds) return false;
                // The 20 ms pause keeps the check from spinning; a result can be seen up to that
                // late.
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
