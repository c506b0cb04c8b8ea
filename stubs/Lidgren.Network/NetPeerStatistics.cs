// Stands in for the Lidgren.Network library (not served by any package registry here).
// A small replacement written for this project.

using System.Threading;

namespace Lidgren.Network
{
    /// <summary>Message counters of a <see cref="NetPeer"/>.</summary>
    public class NetPeerStatistics
    {
        private int _receivedMessages;
        private int _sentMessages;

        internal NetPeerStatistics()
        {
        }

        /// <summary>Number of data messages received from connected peers.</summary>
        public int ReceivedMessages => Volatile.Read(ref _receivedMessages);

        /// <summary>Number of data messages sent.</summary>
        public int SentMessages => Volatile.Read(ref _sentMessages);

        internal void CountReceived()
        {
            Interlocked.Increment(ref _receivedMessages);
        }

        internal void CountSent()
        {
            Interlocked.Increment(ref _sentMessages);
        }
    }
}
