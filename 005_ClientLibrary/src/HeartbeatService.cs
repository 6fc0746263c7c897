/*
 * Sends a packet holding only opcode 2 every 5 seconds through a send delegate supplied by its
 * owner, starting at once when Start is called and ending when Stop disposes the timer. Sends are
 * not awaited, and failures reach only the optional observer.
 */
using NetworkProtocolLibrary;
using Timer = System.Threading.Timer;

namespace ClientLibrary
{
    public class HeartbeatService
    {
        private Timer? _heartbeatCheckTimer;
        private Func<byte[], Action<Exception?>?, Task> _sendPacketAsync;
        // Optional observer for failed heartbeat sends
        private readonly Action<Exception?>? _onSendFailed;

        public HeartbeatService(Func<byte[], Action<Exception?>?, Task> sendPacketAsync, Action<Exception?>? onSendFailed = null)
        {
            _sendPacketAsync = sendPacketAsync;
            _onSendFailed = onSendFailed;
        }

        public void Start()
        {
            _heartbeatCheckTimer = new Timer(Heartbeat, null, 0, 5000);
        }

        public void Stop()
        {
            // Dispose the timer so no further heartbeats are scheduled.
            _heartbeatCheckTimer?.Dispose();
        }

        private void Heartbeat(object? state)
        {
            var packetBuilder = new PacketBuilder();
            packetBuilder.WriteOpCode(2);
            // The task is discarded, so the timer never waits for a send.
            _ = _sendPacketAsync(packetBuilder.Build(), _onSendFailed);
        }
    }
}
