/*
 * Holds one TcpClient behind a lock, so reading Client, replacing the client and disposing do not
 * interleave. RecreateClient disposes the current client and installs a new, unconnected one.
 */
using System.Net.Sockets;

namespace NetworkProtocolLibrary;

public class TcpClientWrapper : ITcpClientWrapper, IDisposable
{
    private readonly object _lock = new();

    private TcpClient _client;

    public TcpClient Client
    {
        get
        {
            lock (_lock)
            {
                return _client;
            }
        }
        private set
        {
            lock (_lock)
            {
                _client = value;
            }
        }
    }

    public TcpClientWrapper()
    {
        _client = new TcpClient();
    }

    public void RecreateClient()
    {
        lock (_lock)
        {
            // Any caller still holding the previous reference now has a disposed client and must
            // fetch Client again.
            _client?.Dispose();
            _client = new TcpClient();
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _client?.Dispose();
        }
    }
}
