/*
 * Accepts TLS-over-TCP clients and externally supplied streams such as named pipes, runs a
 * per-connection handshake, and then runs a read loop that raises an event for each received
 * opcode. Each connection gets a fresh Guid; after the client's initial five-string info message,
 * the connection and a one-slot semaphore are stored under that Guid. When the MAC rule is
 * enabled, storing it replaces any earlier connection with the same MAC. SendPacketAsync
 * serializes writes per client through that semaphore. Every connection handler ends in
 * CloseConnection, which raises the disconnect event, stops the heartbeat, closes the lifetime and
 * removes both dictionary entries.
 */
using Microsoft.Extensions.Logging;
using NetworkProtocolLibrary;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

[assembly: InternalsVisibleTo("ServerLibraryTests")]

namespace ServerLibrary;

public class Server : IServer
{
    private ILogger<Server> _logger;
    private TcpListener _server;
    private X509Certificate2 _certificate;
    /// <summary>
    /// Keyed by the same per-connection Guid as _clientLocks; both entries are added together after
    /// the handshake, and the lock is removed only when its connection entry is removed.
    /// </summary>
    private ConcurrentDictionary<Guid, IConnection> _connections;
    private ConcurrentDictionary<Guid, SemaphoreSlim> _clientLocks;
    /// <summary>
    /// Set when the accept loop starts and cleared by Stop; it is checked before each accept.
    /// </summary>
    private bool _running;
    /// <summary>
    /// When true, a new connection with a non-blank MAC closes any registered connection whose MAC
    /// matches case-insensitively.
    /// </summary>
    private readonly bool _enforceSingleConnectionPerMac;

    public event Func<Guid, IConnection, Task>? ConnectionEstablishedEvent;
    /// <summary>
    /// Awaited once per message with opcode, message id, connection id, connection and token. The
    /// loop reads a new message id right afterwards, so any payload after the opcode is left for
    /// this handler to read from the connection's PacketReader.
    /// </summary>
    public event Func<int, Guid, Guid, IConnection, CancellationToken, Task>? OpCodeReceivedEvent;
    public event Func<Guid, IConnection, Task>? ConnectionDisconnectedEvent;

    public ConcurrentDictionary<Guid, IConnection> Connections {
        get => _connections;
        set => _connections = value;
    }

    /// <summary>
    /// Wenn true, führt der Server nach TLS-Authentifizierung einen nachträglichen
    /// Windows-Integrated-Auth-Handshake (NegotiateStream über den signierten SslStream)
    /// mit dem Client durch und füllt <see cref="IConnection.VerifiedIdentity"/> mit der
    /// Windows-Identität. Wird nur für Console/Client-Verbindungen durchgeführt.
    /// Standardmäßig aus, damit bestehende Server/Konfigurationen unverändert bleiben.
    /// </summary>
    public bool AuthenticateConsoleIdentity { get; set; } = false;

    /// <summary>
    /// Wenn true, wird im TLS-Handshake ein Client-Zertifikat verlangt und validiert.
    /// Standardmäßig aus, damit bestehende Client-Connects ohne Client-Zertifikat weiterhin akzeptiert werden.
    /// </summary>
    public bool RequireClientCertificate { get; set; } = false;

    /// <summary>
    /// Optionale Client-Zertifikatsvalidierung.
    /// Wird nur angewendet, wenn RequireClientCertificate auf true steht.
    /// </summary>
    public RemoteCertificateValidationCallback? ClientCertificateValidationCallback { get; set; }

    /// <summary>
    /// enforceSingleConnectionPerMac defaults to true, so by default a reconnecting MAC displaces
    /// its older connection.
    /// </summary>
    public Server(ILogger<Server> logger, bool enforceSingleConnectionPerMac = true)
    {
        _logger = logger;
        _connections = new ConcurrentDictionary<Guid, IConnection>();
        _clientLocks = new ConcurrentDictionary<Guid, SemaphoreSlim>();
        _enforceSingleConnectionPerMac = enforceSingleConnectionPerMac;
    }
    
    public async Task StartServerAsync(string ip, int port, string pfxPath, string certPassword, CancellationToken token)
    {
        // The certificate is loaded before listening, which lets ProcessClientAsync rely on it;
        // this method only returns when the accept loop ends.
        _certificate = new X509Certificate2(File.ReadAllBytes(pfxPath), certPassword);

        IPAddress address = IPAddress.Parse(ip);
        _server = new TcpListener(address, port);
        // Up to 500 pending connections may wait in the listen backlog.
        _server.Start(500);

        _logger.LogInformation("Server lauscht auf {IP}:{Port}", ip, port);

        await ListenerThreadAsync(token);
    }

    private async Task ListenerThreadAsync(CancellationToken token)
    {
        _running = true;

        while (!token.IsCancellationRequested && _running)
        {
            TcpClient client = await _server.AcceptTcpClientAsync(token);

            // Each client is handled on its own task and not awaited, so a slow TLS handshake does
            // not hold up further accepts; exceptions escaping the handler are only logged.
            _ = Task.Run(async () =>
            {
                try { await ProcessClientAsync(client, token); }
                catch (Exception ex) { _logger.LogError(ex, "Annehmen der Verbindung fehlgeschlagen"); }
            }, token);

        }
    }

    private async Task ProcessClientAsync(TcpClient client, CancellationToken token)
    {
        if (_certificate == null)
        {
            _logger.LogError("TLS-Zertifikat fehlt – Verbindung abgewiesen");
            return;
        }

        // Disposes the TcpClient when the method exits, which comes after the finally block below
        // has already run CloseConnection.
        using var _ = client;
            
        string ip = "";
        // ip stays empty when the remote endpoint is not an IPEndPoint.
        if (client?.Client?.RemoteEndPoint is IPEndPoint endpoint)
        {
            ip = endpoint.Address.ToString();
        }

        Guid clientId = Guid.NewGuid();
        // The log scope tags every entry with the first 8 of the 32 hex digits of the Guid, e.g.
        // "3f2a9c1e".
        using var _connScope = _logger.BeginScope(new Dictionary<string, object>
        {
            ["Conn"] = clientId.ToString("N")[..8]
        });

        if (client == null)
        {
            _logger.LogWarning("TcpClient-Instanz ist null – Verbindung abgebrochen");
            return;
        }

        _logger.LogDebug("Neue Verbindung wird aufgebaut");

        using SslStream sslStream = RequireClientCertificate
            ? new SslStream(client.GetStream(), false, ClientCertificateValidationCallback)
            : new SslStream(client.GetStream(), false);

        // The connection wraps the SslStream rather than the raw network stream, so packet reads
        // and SendPacketAsync writes both go through TLS.
        Connection connection = new Connection(client, sslStream);

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The 10-second limit covers only the TLS handshake; all later reads use the outer
            // token with no timeout.
            cts.CancelAfter(TimeSpan.FromSeconds(10));

            _logger.LogDebug("TLS-Authentifizierung läuft");
            // Only TLS 1.2 is allowed, and a client certificate is requested only when
            // RequireClientCertificate is set.
            await sslStream.AuthenticateAsServerAsync(_certificate, RequireClientCertificate, SslProtocols.Tls12, false).WaitAsync(cts.Token);
            _logger.LogDebug("TLS-Authentifizierung erfolgreich");

            _logger.LogDebug("Lese initiale Nachricht vom Client");
            // The message id of the initial message is read and discarded; only its JSON body is
            // used.
            await connection.PacketReader.ReadMessageIdAsync(token);

            Tuple<string, string, string, string, string>? initialData
                = await connection.PacketReader.DeserializeJsonStringAsync<Tuple<string, string, string, string, string>>(token);

            // A null body aborts through the generic catch; nothing is registered yet, so
            // CloseConnection in the finally block only logs.
            if (initialData == null)
            {
                _logger.LogWarning("Basisinformationen des Clients nicht empfangen");
                throw new Exception("Failed to receive basic information!");
            }

            //extract client info from initial message
            var pcName = initialData.Item1;
            // Tuple order is fixed by the client: PC name, MAC, full name, connection kind,
            // version.
            var macAddress = initialData.Item2;
            var fullName = initialData.Item3;
            var connectionType = initialData.Item4;
            var clientVersion = initialData.Item5;

            connection.PCName = pcName;
            connection.MacAddress = macAddress;
            connection.FullName = fullName;
            connection.ConnectionKind = connectionType;
            connection.IP = ip;
            connection.Version = clientVersion;

            using var _macScope = _logger.BeginScope(new Dictionary<string, object>
            {
                ["Mac"] = connection.MacAddress
            });

            _logger.LogDebug("Client-Informationen empfangen: PC {PCName}, Benutzer {User}, Typ {Type}", pcName, fullName, connectionType);

            // Optionaler integrierter Auth-Handshake (Windows Integrated Auth) fuer Console-Verbindungen.
            // Liegt hinter AuthenticateConsoleIdentity (Default off) und laeuft nach der Client-Info-Exchange.
            if (AuthenticateConsoleIdentity)
            {
                // Only the kinds "Console" and "Client" (exact, case-sensitive) do the extra
                // handshake; a failure rethrows and ends the connection before it is registered.
                if (connectionType == "Console" ||
                    connectionType == "Client")
                {
                    await AuthenticateConsoleIdentityAsync(connection, sslStream, clientId, token);
                }
            }

            // Vor dem Hinzufügen prüfen, ob eine Verbindung mit gleicher MAC bereits existiert
            if (_enforceSingleConnectionPerMac && !string.IsNullOrWhiteSpace(macAddress))
            {
                // The scan runs before this connection is added. Matching ignores case, so a new
                // "00-1a-2b" displaces a stored "00-1A-2B".
                var existing = FindEntryByMacAddress(_connections, macAddress);
                if (existing != null)
                {
                    var existingId = existing.Value.Key;
                    if (existingId != clientId)
                    {
                        _logger.LogInformation("Bestehende Verbindung gleicher MAC gefunden – alte Verbindung wird geschlossen");
                        // The old connection is removed here, so its own handler's later
                        // CloseConnection call finds no entry and only logs.
                        CloseConnection(existingId);
                    }
                }
            }

            // The connection is registered only after the handshake and the MAC check, so
            // SendPacketAsync cannot reach a connection whose info has not been read.
            _connections[clientId] = connection;
            _clientLocks.TryAdd(clientId, new SemaphoreSlim(1, 1));

            // Awaited before the read loop starts, so the handler can already send to the
            // registered client.
            if (ConnectionEstablishedEvent != null)
                await ConnectionEstablishedEvent(clientId, connection);

            _logger.LogInformation("Client verbunden: PC {PC}, Typ {Type}", connection.PCName, connection.ConnectionKind);

            //Now wait for client to send some data:

            while (connection.Lifetime.IsConnected && !token.IsCancellationRequested)
            {
                // Each message begins with a message id and then an opcode; the loop condition is
                // only rechecked after the opcode handler returns.
                Guid messageId = await connection.PacketReader.ReadMessageIdAsync(token);
                int opNr = await connection.PacketReader.ReadOpCodeAsync(token);

                _logger.LogTrace("Opcode {OpNr} empfangen", opNr);

                if (OpCodeReceivedEvent != null)
                    await OpCodeReceivedEvent(opNr, messageId, clientId, connection, token);
            }
        }
        catch (IOException ex)
        {
            // Peer resets, aborts, timeouts or the message "Connection closed" count as a normal
            // disconnect and are logged at information level.
            if (IsDisconnection(ex))
                _logger.LogInformation("Client getrennt (IO-Exception)");
            else
                _logger.LogError(ex, "Unerwartete IO-Exception");
        }
        catch (SocketException ex)
        {
            _logger.LogError(ex, "Socket-Exception aufgetreten");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unerwartete Exception im Server");
        }
        finally
        {
            _logger.LogDebug("Verbindung wird geschlossen");
            // Runs on every outcome, including failures before registration.
            CloseConnection(clientId);
        }
    }

    /// <summary>
    /// Behandelt eine externe Verbindung (aktuell Named Pipe-Transport).
    /// Die Verbindung wird mit <paramref name="verifiedIdentity"/> versehen, es wird weder
    /// TLS-Handshake noch TCP-Client verwendet. Der weitere Lebenszyklus
    /// (Opcodes) läuft identisch zu ProcessClientAsync.
    /// </summary>
    public async Task HandleExternalConnectionAsync(Stream transport, IConnectionLifetime lifetime,
        System.Security.Principal.IIdentity verifiedIdentity, CancellationToken token)
    {
        Guid clientId = Guid.NewGuid();
        using var _connScope = _logger.BeginScope(new Dictionary<string, object>
        {
            ["Conn"] = clientId.ToString("N")[..8]
        });

        // The identity is set before the initial read, so event handlers see it from the start; no
        // TLS or integrated handshake runs on this path.
        var connection = new Connection(transport, lifetime);
        connection.VerifiedIdentity = verifiedIdentity;

        try
        {
            _logger.LogDebug("Lese initiale Nachricht vom Pipe-Client");
            await connection.PacketReader.ReadMessageIdAsync(token);

            Tuple<string, string, string, string, string>? initialData =
                await connection.PacketReader.DeserializeJsonStringAsync<Tuple<string, string, string, string, string>>(token);

            if (initialData == null)
            {
                _logger.LogWarning("Basisinformationen des Pipe-Clients nicht empfangen");
                throw new Exception("Failed to receive basic information!");
            }

            var pcName = initialData.Item1;
            var macAddress = initialData.Item2;
            var fullName = initialData.Item3;
            var connectionType = initialData.Item4;
            var clientVersion = initialData.Item5;

            connection.PCName = pcName;
            connection.MacAddress = macAddress;
            connection.FullName = fullName;
            connection.ConnectionKind = connectionType;
            // Pipe peers are local, so the IP is fixed to the loopback address.
            connection.IP = "127.0.0.1";
            connection.Version = clientVersion;

            using var _macScope = _logger.BeginScope(new Dictionary<string, object>
            {
                ["Mac"] = connection.MacAddress
            });

            _logger.LogDebug("Pipe-Client-Informationen empfangen: PC {PCName}, Benutzer {User}, Typ {Type}", pcName, fullName, connectionType);

            if (_enforceSingleConnectionPerMac && !string.IsNullOrWhiteSpace(macAddress))
            {
                var existing = FindEntryByMacAddress(_connections, macAddress);
                if (existing != null && existing.Value.Key != clientId)
                {
                    _logger.LogInformation("Bestehende Verbindung gleicher MAC gefunden – alte Verbindung wird geschlossen");
                    CloseConnection(existing.Value.Key);
                }
            }

            _connections[clientId] = connection;
            _clientLocks.TryAdd(clientId, new SemaphoreSlim(1, 1));

            if (ConnectionEstablishedEvent != null)
                await ConnectionEstablishedEvent(clientId, connection);

            _logger.LogInformation("Pipe-Client verbunden: PC {PC}, Typ {Type}", connection.PCName, connection.ConnectionKind);

            while (connection.Lifetime.IsConnected && !token.IsCancellationRequested)
            {
                Guid messageId = await connection.PacketReader.ReadMessageIdAsync(token);
                int opNr = await connection.PacketReader.ReadOpCodeAsync(token);

                if (OpCodeReceivedEvent != null)
                    await OpCodeReceivedEvent(opNr, messageId, clientId, connection, token);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // Disposed streams and cancellation count as an ordinary disconnect here, whereas on
            // the TCP path cancellation reaches the generic catch and is logged as an error.
            _logger.LogInformation("Pipe-Client getrennt");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unerwartete Exception auf Pipe-Verbindung");
        }
        finally
        {
            _logger.LogDebug("Pipe-Verbindung wird geschlossen");
            CloseConnection(clientId);
        }
    }

    /// <summary>
    /// Integrierter Auth-Handshake (Windows NegotiateStream) ueber den bereits authentifizierten SslStream.
    /// Die ermittelte Client-Identitaet wird in <see cref="IConnection.VerifiedIdentity"/> abgelegt.
    /// </summary>
    private async Task AuthenticateConsoleIdentityAsync(Connection connection, SslStream sslStream,
        Guid clientId, CancellationToken token)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(TimeSpan.FromSeconds(15));

            // The true flag leaves the SslStream open for the packet reader; the NegotiateStream
            // is used only for this handshake.
            var negStream = new NegotiateStream(sslStream, true);
            // The handshake gets at most 15 seconds in addition to the outer token.
            await negStream.AuthenticateAsServerAsync().WaitAsync(cts.Token);

            connection.VerifiedIdentity = negStream.RemoteIdentity;

            _logger.LogInformation("Integrierte Authentifizierung erfolgreich: Identität {User} (authentifiziert={Auth}, Typ {Type})",
                negStream.RemoteIdentity?.Name, negStream.RemoteIdentity?.IsAuthenticated, negStream.RemoteIdentity?.AuthenticationType);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Handshake der integrierten Authentifizierung fehlgeschlagen");
            // Rethrown so ProcessClientAsync ends the connection instead of registering it without
            // an identity.
            throw;
        }
    }

    private bool IsDisconnection(IOException ex)
    {
        // A SocketException inner exception is classified by its error code; the message text is
        // compared only when there is no such inner exception.
        if (ex.InnerException is SocketException socketEx)
        {
            if (socketEx.SocketErrorCode == SocketError.ConnectionReset ||
                socketEx.SocketErrorCode == SocketError.OperationAborted ||
                socketEx.SocketErrorCode == SocketError.TimedOut ||
                socketEx.SocketErrorCode == SocketError.ConnectionAborted)
            {
                return true;
            }
        }
        else if (ex.Message == "Connection closed")
        {
            return true;
        }
        return false;
    }

    private void CloseConnection(Guid clientId)
    {
        // A call for an id that is not registered only logs and returns.
        if (!_connections.TryGetValue(clientId, out var value))
        {
            _logger.LogDebug("Verbindung bereits entfernt – nichts zu schließen");
            return;
        }

        if (value != null)
        {
            // Invoked before the lifetime is closed; the returned Task is not awaited here.
            ConnectionDisconnectedEvent?.Invoke(clientId, value);
            _logger.LogInformation("Client getrennt: PC {PCName}, Typ {Type}", value?.PCName, value?.ConnectionKind);

            // Errors from stopping the heartbeat are swallowed so the transport is still closed.
            try { value?.HeartbeatService?.Stop(); } catch { }

            value?.Lifetime?.Close();
        }

        // The semaphore is removed and disposed only by the call that actually removed the
        // connection entry.
        if (_connections.TryRemove(clientId, out var _))
            if (_clientLocks.TryRemove(clientId, out var semaphore))
                semaphore?.Dispose();
    }

    /// <summary>
    /// Sends a packet to a specific client with proper synchronization and error handling
    /// </summary>
    /// <param name="packet">The serialized packet to send</param>
    /// <param name="clientId">The target client ID</param>
    /// <returns>True if send was successful, false otherwise</returns>
    public async Task<bool> SendPacketAsync(byte[] packet, Guid clientId)
    {
        if (!_connections.TryGetValue(clientId, out var connection))
        {
            _logger.LogWarning("Paket nicht gesendet – Verbindung nicht gefunden");
            return false;
        }
        
        // If the connection was closed between the lookup and this point, the lock lookup or wait
        // throws, and the catch turns that into false, as it does for write failures.
        try
        {
            // Acquire the client lock to prevent concurrent writes to the same client
            await _clientLocks[clientId].WaitAsync();
            try
            {
                await connection.Transport.WriteAsync(packet);
                return true;
            }
            finally
            {
                // Released even when the write throws, so later sends to this client are not
                // blocked.
                _clientLocks[clientId].Release();
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Stop()
    {
        _logger.LogInformation("Server wird gestoppt");
        if (_connections != null)
        {
            // Closing each lifetime makes that connection's read loop fail and run its own
            // CloseConnection; entries are not removed here.
            foreach (var connection in _connections.Values)
                connection.Lifetime.Close();
        }

        _server?.Stop();
        _running = false;
        _logger.LogInformation("Server gestoppt");
    }

    /// <summary>
    /// Linear scan that returns the first matching entry in enumeration order, or null when no MAC
    /// matches.
    /// </summary>
    public static KeyValuePair<Guid, IConnection>? FindEntryByMacAddress(
        ConcurrentDictionary<Guid, IConnection> dictionary,
        string macAddress)
    {
        foreach (var kvp in dictionary)
        {
            if (string.Equals(kvp.Value.MacAddress, macAddress, StringComparison.OrdinalIgnoreCase))
            {
                return kvp;
            }
        }
        return null; 
    }
}
