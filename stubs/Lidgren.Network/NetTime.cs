// Stands in for the Lidgren.Network library (not served by any package registry here).
// A small replacement written for this project.

using System.Diagnostics;

namespace Lidgren.Network
{
    /// <summary>Time source shared by the networking code.</summary>
    public static class NetTime
    {
        private static readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        /// <summary>Seconds elapsed since the process started using this library.</summary>
        public static double Now => _stopwatch.Elapsed.TotalSeconds;
    }
}
