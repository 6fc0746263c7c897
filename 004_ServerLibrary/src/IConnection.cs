using NetworkProtocolLibrary;
using System.Net.Security;
using System.Net.Sockets;

namespace ServerLibrary;
/// <summary>
/// Represents a client connection with all associated network resources
/// </summary>

public interface IConnection
{
    /// <summary>
    /// Null for pipe connections. Use Lifetime to test or close a connection regardless of
    /// transport.
    /// </summary>
    TcpClient Client { get; set; }
    Stream Transport { get; set; }
    IConnectionLifetime Lifetime { get; set; }
    bool ConsoleConnected { get; set; }
    bool ClientConnected { get; set; }
    string ConnectionKind { get; set; }
    string FullName { get; set; }
    HeartbeatService HeartbeatService { get; set; }
    string MacAddress { get; set; }
    /// <summary>
    /// The server reads a message id and then an opcode from it for every message. The rest of each
    /// message is left for the OpCodeReceivedEvent handler to consume.
    /// </summary>
    IPacketReader PacketReader { get; set; }
    string PCName { get; set; }
    string Version { get; set; }
    string IP { get; set; }
    /// <summary>
    /// Verifizierte Identität des Clients, falls der Transport diese bereitstellt
    /// (z.B. Windows-Pipe: WindowsIdentity des verbundenen Clients). Null, falls
    /// keine verifizierte Identität vorliegt (TCP/TLS-Verbindungen).
    /// </summary>
    System.Security.Principal.IIdentity? VerifiedIdentity { get; set; }
}
