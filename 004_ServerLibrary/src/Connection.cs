/*
 * Holds one peer's transport stream, the reader that parses packets from it, its lifetime adapter
 * and heartbeat monitor, plus descriptive fields the server fills from the client's first message.
 * Both constructors wire the same chain: the lifetime comes first, the heartbeat monitor gets that
 * lifetime so a timeout closes the transport, and the packet reader wraps the same stream that the
 * server later writes to. The monitor is created here but not started.
 */
using NetworkProtocolLibrary;
using System.Net.Security;
using System.Net.Sockets;

namespace ServerLibrary;

public class Connection : IConnection
{

    public string MacAddress { get; set; } = string.Empty;
    public string PCName { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string ConnectionKind { get; set; } = string.Empty;
    public string IP { get; set; } = string.Empty;

    public IPacketReader PacketReader { get; set; }
    public TcpClient Client { get; set; }
    public Stream Transport { get; set; }
    public IConnectionLifetime Lifetime { get; set; }
    public bool ConsoleConnected { get; set; }
    public bool ClientConnected { get; set; }
    public string Version { get; set; } = string.Empty;
    public System.Security.Principal.IIdentity? VerifiedIdentity { get; set; }
    public HeartbeatService HeartbeatService { get; set; }

    /// <summary>
    /// Standard-Konstruktor für TCP-Verbindungen (bestehendes Verhalten).
    /// </summary>
    public Connection(TcpClient tcpClient, SslStream sslStream)
    {
        Client = tcpClient;
        Transport = sslStream;
        Lifetime = new TcpConnectionLifetime(tcpClient);
        HeartbeatService = new HeartbeatService(Lifetime);
        PacketReader = new PacketReader(Transport);
    }

    /// <summary>
    /// Konstruktor für externe Transports (z.B. Named Pipes). TCP-Client ist null,
    /// der transport liefert bereits die verschlüsselten Daten.
    /// </summary>
    public Connection(Stream transport, IConnectionLifetime lifetime)
    {
        // Client stays null for non-TCP transports, so callers must go through Lifetime and
        // Transport, not Client.
        Client = null!;
        Transport = transport;
        Lifetime = lifetime;
        HeartbeatService = new HeartbeatService(Lifetime);
        PacketReader = new PacketReader(Transport);
    }
}
