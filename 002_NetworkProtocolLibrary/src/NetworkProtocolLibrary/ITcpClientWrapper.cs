/*
 * Exposes a current TcpClient and a way to replace it with a new one.
 */
using System.Net.Sockets;

namespace NetworkProtocolLibrary; 

public interface ITcpClientWrapper {
    TcpClient Client { get; }

    void RecreateClient();
}
