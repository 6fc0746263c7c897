/*
 * Ties connection lifetime to a TcpClient: state reads Connected, and closing closes the
 * underlying socket.
 */
using System.Net.Sockets;

namespace ServerLibrary;

/// <summary>
/// IConnectionLifetime-Adapter für TcpClient (bestehendes TCP-Verhalten).
/// </summary>
public sealed class TcpConnectionLifetime : IConnectionLifetime
{
    private readonly TcpClient _tcpClient;

    public TcpConnectionLifetime(TcpClient tcpClient)
    {
        _tcpClient = tcpClient;
    }

    public bool IsConnected => _tcpClient.Connected;

    public void Close()
    {
        // Skips the close when no socket is attached.
        if (_tcpClient.Client != null)
            _tcpClient.Client.Close();
    }
}
