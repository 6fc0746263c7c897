/*
 * Maintains one persistent connection to a server over either TCP with TLS or a local named pipe,
 * and reconnects after a random delay whenever an attempt or session ends. Each attempt opens the
 * transport and stores it as the shared write stream, with a packet reader over it. It then sends
 * an identification packet, optionally runs integrated authentication, completes a handshake
 * signal and starts heartbeats. Outgoing packets from callers and from the heartbeat timer wait on
 * that signal and are written one at a time under a semaphore. Incoming messages are read as a
 * message id plus an opcode and are handed, with the reader, to OpCodeReceivedEvent until the
 * connection drops.
 */
using Microsoft.Extensions.Logging;
using NetworkProtocolLibrary;
using System.IO.Pipes;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace ClientLibrary
{
    public class Client : IClient
    {
        private readonly ILogger<Client> _logger;
        /// <summary>
        /// Supplies the TcpClient for each attempt; it is replaced with a fresh client through
        /// RecreateClient after every failed or closed TCP session.
        /// </summary>
        private TcpClientWrapper _tcpClientWrapper;
        public string IP { get; set; } = string.Empty;
        public int Port { get; set; }
        /// <summary>
        /// Set true once a session is established, and false at the start of each attempt and
        /// whenever a session ends.
        /// </summary>
        public bool IsConnected { get; set; }
        /// <summary>
        /// Copied from ConnectAsync and sent to the server in the identification packet on every
        /// attempt.
        /// </summary>
        private string _fullName = string.Empty;
        /// <summary>
        /// A single permit means only one write runs on the stream at a time, so packets from the
        /// heartbeat timer and from callers cannot interleave their bytes.
        /// </summary>
        private SemaphoreSlim _semaphoreSlim = new(1, 1);
        /// <summary>
        /// Replaced on every attempt with a reader over the new transport stream; the read loops
        /// use it with the null-forgiving operator because it is always set before they start.
        /// </summary>
        private IPacketReader? _packetReader;
        private HeartbeatService _heartbeatService;
        public bool AuthenticateUserIdentity { get; set; }
        public X509Certificate2? ClientCertificate { get; set; }

        /// <summary>
        /// Completed once a connection finishes identification, and integrated authentication when
        /// that is used; SendPacketAsync awaits it. A new one is created at the start of an attempt
        /// only if the old one is already completed, so a sender waiting during a failed attempt
        /// keeps waiting for the next success. It is volatile because timer and caller threads read
        /// it while the connect loop swaps it. Asynchronous continuations keep released senders
        /// from running inline inside TrySetResult.
        /// </summary>
        private volatile TaskCompletionSource _handshakeReady =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// The stream that every outgoing write targets: the SslStream in TCP mode or the pipe in
        /// pipe mode, overwritten by each new attempt.
        /// </summary>
        private Stream? _writeStream;

        // Named-Pipe-Transport für lokale IPC. UseNamedPipe=false nutzt TCP/TLS.
        public bool UseNamedPipe { get; set; }
        public string PipeName { get; set; } = string.Empty;
        // Overrides are passed in from the embedding app. MacAddressOverride is sent verbatim to the
        // server, MachineNameOverride replaces Environment.MachineName when set.
        public string? MachineNameOverride { get; set; }
        public string? MacAddressOverride { get; set; }

        /// <summary>
        /// Raised for each received message with the reader positioned after the opcode, plus the
        /// opcode and the message id; the read loop awaits the handler before it reads the next
        /// message.
        /// </summary>
        public event Func<IPacketReader, int, Guid, CancellationToken, Task>? OpCodeReceivedEvent;

        public Client(ILogger<Client> logger, TcpClientWrapper tcpClientWrapper)
        {
            _tcpClientWrapper = tcpClientWrapper;
            _logger = logger;
            // Heartbeats go through SendPacketAsync, so they wait for the handshake like any other
            // packet; a failed heartbeat send is only logged as a warning.
            _heartbeatService = new HeartbeatService(
                (packet, onError) => SendPacketAsync(packet, onError),
                (ex) => _logger.LogWarning(ex, "Lebenszeichen konnte nicht gesendet werden. Bleiben mehrere aus, trennt die Gegenseite die Verbindung.")
            );
        }

        /// <summary>
        /// Connects to the server and handles the connection lifecycle.
        /// Manages TCP connection establishment, SSL negotiation, and packet reception.
        /// Automatically reconnects on connection loss.
        /// </summary>
        /// <param name="fullName">The full name of the client application</param>
        /// <param name="stoppingToken">Cancellation token to stop the connection</param>
        /// <param name="ClientConnected">Optional callback invoked when connection is established</param>
        /// <param name="ClientDisconnected">Optional callback invoked when connection is lost</param>
        /// <param name="ClientIsReconnecting">Optional callback invoked before reconnection attempt</param>
        /// <param name="connectionKind">Type of connection (e.g., Console, Agent, CustomCode, Client)</param>
        /// <param name="remoteCertificateValidationCallback">SSL certificate validation callback</param>
        /// <param name="minReconnectDelayMs">Minimum milliseconds to wait before reconnecting</param>
        /// <param name="maxReconnectDelayMs">Maximum milliseconds to wait before reconnecting</param>
        public async Task ConnectAsync(string fullName, CancellationToken stoppingToken,
            Func<Task>? ClientConnected, Action<Exception?>? ClientDisconnected, Action? ClientIsReconnecting, string connectionKind,
            RemoteCertificateValidationCallback? remoteCertificateValidationCallback, int minReconnectDelayMs = 2000, int maxReconnectDelayMs = 8000)
        {
            _fullName = fullName;
            // Once stopped, senders still waiting in SendPacketAsync get an error instead of
            // waiting for a handshake that no longer comes.
            stoppingToken.Register(() => _handshakeReady.TrySetCanceled());

            // Lokaler Pipe-Pfad: kein TCP-Socket, kein SSL.
            if (UseNamedPipe)
            {
                await ConnectViaPipeAsync(fullName, stoppingToken, ClientConnected, ClientDisconnected,
                    ClientIsReconnecting, connectionKind, minReconnectDelayMs, maxReconnectDelayMs);
                return;
            }

            _logger.LogInformation("Connecting to server {IP}:{Port} as {FullName}...", IP, Port, _fullName);

            // Each iteration is one attempt: connect, TLS, identification, optional
            // authentication, then reading until the connection drops, followed by the wait in
            // finally.
            while (!stoppingToken.IsCancellationRequested)
            {
                // using for deterministic disposal of SslStream/NetworkStream on dispose/exception paths
                using var client = _tcpClientWrapper.Client;
                IsConnected = false;

                // Handshake-Signal pro Verbindungsversuch neu setzen.
                if (_handshakeReady.Task.IsCompleted)
                    _handshakeReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

                try
                {
                    _logger.LogInformation("Attempting to connect to {IP}:{Port}...", IP, Port);
                    // Cancelling stoppingToken aborts the connect; the catch then sees the
                    // cancellation and leaves the loop.
                    await client.ConnectAsync(IP, Port, stoppingToken);
                    _logger.LogDebug("TCP connection to {IP}:{Port} established. Initializing SSL...", IP, Port);

                    // leaveInnerStreamOpen is false, so disposing the SslStream at the end of the
                    // try block also disposes the network stream; the server certificate is
                    // checked by the supplied callback.
                    using var sslStream = new SslStream(client.GetStream(), false, remoteCertificateValidationCallback);
                    _logger.LogDebug("Authenticating SSL connection to {IP}:{Port} using TLS 1.2...", IP, Port);

                    // A client certificate is offered only when one is configured; otherwise none
                    // is sent.
                    var certificateCollection = ClientCertificate != null
                        ? new X509CertificateCollection { ClientCertificate }
                        : null;
                    // The IP string serves as the target host name, only TLS 1.2 is allowed, and
                    // certificate revocation is not checked.
                    await sslStream.AuthenticateAsClientAsync(
                        IP,
                        certificateCollection,
                        SslProtocols.Tls12,
                        false
                    );
                    // Both must be set before identification, because SendPacketDirectAsync writes
                    // to _writeStream.
                    _writeStream = sslStream;
                    _packetReader = new PacketReader(sslStream);
                    _logger.LogDebug("Sending basic information to server as '{ConnectionKind}'...", connectionKind);
                    // Sent directly rather than through SendPacketAsync, because the handshake
                    // signal is not complete yet and SendPacketAsync would wait forever on the
                    // attempt that is meant to complete it.
                    await SendBasicInformationToServerAsync(connectionKind);

                    // The pattern applies only to connectionKind, so this runs when the flag is
                    // set and the kind is "Console" or "Client"; negotiation happens over the TLS
                    // stream after identification.
                    if (AuthenticateUserIdentity && connectionKind is "Console" or "Client")
                    {
                        await new NegotiateStream(sslStream, true).AuthenticateAsClientAsync();
                        _logger.LogInformation("Integrated Auth Handshake abgeschlossen (als {User}).",
                            Environment.UserName);
                    }

                    // Handshake im Netstream abgeschlossen
                    _handshakeReady.TrySetResult();

                    IsConnected = true;
                    // Heartbeats start only after the handshake; the first one is sent at once.
                    _heartbeatService.Start();
                    _logger.LogInformation("Connection to {IP}:{Port} established successfully.", IP, Port);

                    // ClientConnected runs before the read loop starts, so no incoming message is
                    // read until it completes.
                    if (ClientConnected != null)
                    {
                        await ClientConnected();
                    }

                    if (_packetReader != null)
                    {
                        _logger.LogInformation("Client is now listening for incoming packets from {IP}:{Port}...", IP, Port);
                        // Returns only when the session ends; by then ConnectionClosed has stopped
                        // heartbeats, recreated the client and raised ClientDisconnected, and the
                        // finally below waits before the next attempt.
                        await HandleConnectionAsync(stoppingToken, ClientDisconnected);
                    }
                }
                catch (Exception ex)
                {
                    // Reached on failures in connect, TLS, identification, authentication or
                    // ClientConnected; exceptions inside the read loop are handled in
                    // HandleConnectionAsync instead.
                    _logger.LogWarning(ex, "Connection to {IP}:{Port} failed. Error: {Message}", IP, Port, ex.Message);
                    IsConnected = false;

                    // On shutdown the reconnect steps are skipped, and the finally also skips the
                    // delay.
                    if (stoppingToken.IsCancellationRequested)
                        break;

                    _logger.LogInformation("Preparing to reconnect to {IP}:{Port}...", IP, Port);
                    ClientIsReconnecting?.Invoke();
                    _heartbeatService.Stop();
                    // A new TcpClient is needed because the using declaration disposes the failed
                    // one when the iteration ends.
                    _tcpClientWrapper.RecreateClient();
                }
                finally
                {
                    if (!stoppingToken.IsCancellationRequested)
                    {
                        // Random.Next excludes the upper bound, so the defaults give a wait of
                        // 2000 to 7999 ms; a minimum above the maximum makes Next throw out of
                        // ConnectAsync. Cancellation during the wait also ends ConnectAsync with
                        // an OperationCanceledException.
                        int delay = Random.Shared.Next(minReconnectDelayMs, maxReconnectDelayMs);
                        _logger.LogInformation("Waiting {Delay}ms before next connection attempt...", delay);
                        await Task.Delay(delay, stoppingToken);
                    }
                }
            }
        }

        // Lokaler Pipe-Pfad: Basis-Infos → Heartbeat → OpCode-Schleife, ohne Integrated Auth;
        // der Transportstream ist eine NamedPipeClientStream statt SslStream.
        private async Task ConnectViaPipeAsync(string fullName, CancellationToken stoppingToken,
            Func<Task>? ClientConnected, Action<Exception?>? ClientDisconnected, Action? ClientIsReconnecting,
            string connectionKind, int minReconnectDelayMs, int maxReconnectDelayMs)
        {
            // An empty or whitespace PipeName falls back to a fixed default name.
            string pipeName = string.IsNullOrWhiteSpace(PipeName) ? "RoomControl.LocalIPC" : PipeName;
            _logger.LogInformation("Verbinde lokal via Named Pipe '{Pipe}' als {FullName}...", pipeName, fullName);

            while (!stoppingToken.IsCancellationRequested)
            {
                // Declared outside the try so that the finally can dispose it whether or not
                // connecting succeeded.
                NamedPipeClientStream? pipe = null;
                IsConnected = false;
                if (_handshakeReady.Task.IsCompleted)
                    _handshakeReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

                try
                {
                    // Identification lets the pipe server learn who the client is, but not act as
                    // the client, whichever process holds the pipe name.
                    pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
                        PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Identification);
                    // Gives up after 5000 ms; the resulting TimeoutException goes to the catch,
                    // and another attempt follows after the delay.
                    await pipe.ConnectAsync(5000, stoppingToken);

                    _writeStream = pipe;
                    _packetReader = new PacketReader(pipe);
                    _logger.LogDebug("Sende Basis-Infos über die Pipe als '{ConnectionKind}'...", connectionKind);
                    await SendBasicInformationToServerAsync(connectionKind);

                    // This path has no integrated authentication, so the handshake completes right
                    // after identification.
                    _handshakeReady.TrySetResult();
                    _logger.LogInformation("Lokale Pipe-Verbindung hergestellt.");
                    _heartbeatService.Start();

                    if (ClientConnected != null)
                        await ClientConnected();

                    // Unlike the TCP path, IsConnected turns true only after ClientConnected has
                    // returned.
                    IsConnected = true;
                    await HandlePipeConnectionAsync(pipe, stoppingToken, ClientDisconnected);
                }
                catch (Exception ex)
                {
                    // No client object has to be recreated here, since each iteration creates a
                    // fresh pipe stream.
                    _logger.LogWarning("Pipe-Verbindung fehlgeschlagen: {Message}", ex.Message);
                    IsConnected = false;
                    if (stoppingToken.IsCancellationRequested) break;
                    ClientIsReconnecting?.Invoke();
                    _heartbeatService.Stop();
                }
                finally
                {
                    // Disposal errors are ignored so that they cannot prevent the delay and the
                    // retry.
                    try { pipe?.Dispose(); } catch { }
                    if (!stoppingToken.IsCancellationRequested)
                    {
                        int delay = Random.Shared.Next(minReconnectDelayMs, maxReconnectDelayMs);
                        _logger.LogInformation("Warte {Delay}ms vor dem nächsten Pipe-Verbindungsversuch...", delay);
                        await Task.Delay(delay, stoppingToken);
                    }
                }
            }
        }

        // OpCode-Leseschleife für den Pipe-Transport. IOException, ObjectDisposedException und Abbruch
        // beenden die Schleife ohne Log und ohne Fehlermeldung an den Aufrufer.
        private async Task HandlePipeConnectionAsync(NamedPipeClientStream pipe, CancellationToken stoppingToken,
            Action<Exception?>? ClientDisconnected)
        {
            Exception? exception = null;
            try
            {
                // The loop also stops when the pipe no longer reports a connection, which ends the
                // session with a null exception.
                while (!stoppingToken.IsCancellationRequested && pipe.IsConnected)
                {
                    // For each message the reads happen in order: message id, opcode, then
                    // whatever the handler reads from the same reader.
                    Guid messageId = await _packetReader!.ReadMessageIdAsync(stoppingToken);
                    int opcode = await _packetReader.ReadOpCodeAsync(stoppingToken);
                    if (OpCodeReceivedEvent != null)
                        await OpCodeReceivedEvent(_packetReader, opcode, messageId, stoppingToken);
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
            {
                // Pipe geschlossen / Abbruch — normaler Verbindungsabbau.
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex, "Fehler in der Pipe-Client-Schleife.");
                // Only unexpected exceptions are passed to ClientDisconnected; a closed pipe or
                // cancellation passes null.
                exception = ex;
            }
            finally
            {
                IsConnected = false;
                _logger.LogWarning("Pipe-Verbindung getrennt.");
                // Runs however the loop ended; afterwards ConnectViaPipeAsync disposes the pipe
                // and waits before retrying.
                _heartbeatService.Stop();
                ClientDisconnected?.Invoke(exception);
            }
        }

        /// <summary>
        /// TCP read loop: it ends on cancellation, on a socket that no longer reports connected, or
        /// on any exception, and it always finishes through ConnectionClosed.
        /// </summary>
        private async Task HandleConnectionAsync(CancellationToken stoppingToken, Action<Exception?>? ClientDisconnected)
        {
            Exception? exception = null;
            try
            {
                while (!stoppingToken.IsCancellationRequested && _tcpClientWrapper.Client.Client.Connected)
                {
                    Guid messageId = await _packetReader!.ReadMessageIdAsync(stoppingToken);
                    int opcode = await _packetReader.ReadOpCodeAsync(stoppingToken);
                    if (OpCodeReceivedEvent != null)
                        await OpCodeReceivedEvent(_packetReader, opcode, messageId, stoppingToken);
                }
            }
            catch (IOException ex)
            {
                // Resets, aborts, time-outs and aborted operations count as an ordinary
                // disconnect, and null is passed on for them.
                if (!IsExDisconnect(ex))
                {
                    _logger.LogInformation(ex, "An IO error occurred in client!");
                    exception = ex;
                }
            }
            catch (SocketException ex)
            {
                _logger.LogInformation(ex, "A socket error occurred in client!");
                exception = ex;
            }
            catch (Exception ex)
            {
                // Cancellation is treated as a normal end and is not reported.
                if (ex is not OperationCanceledException)
                {
                    _logger.LogInformation(ex, "An error occurred in client!");
                    exception = ex;
                }
            }
            finally
            {
                IsConnected = false;
                _logger.LogWarning("Disconnected from server!");
                // Runs on every exit, so heartbeats are stopped and a new TcpClient exists before
                // the next attempt in ConnectAsync.
                ConnectionClosed(ClientDisconnected, exception);
            }
        }

        /// <summary>
        /// Stops heartbeats, closes the current socket, swaps in a fresh TcpClient and then raises
        /// ClientDisconnected with the given exception, which is null for a normal disconnect.
        /// </summary>
        public void ConnectionClosed(Action<Exception?>? ClientDisconnected, Exception? exception)
        {
            _heartbeatService.Stop();
            _tcpClientWrapper.Client.Close();
            _tcpClientWrapper?.RecreateClient();
            ClientDisconnected?.Invoke(exception);
        }

        /// <summary>
        /// True only when the IOException wraps a SocketException with one of the four listed
        /// codes; any other inner exception or code gives false.
        /// </summary>
        private bool IsExDisconnect(IOException ex)
        {
            if (ex.InnerException is SocketException socketEx)
            {
                if (socketEx.SocketErrorCode == SocketError.ConnectionReset ||
                    socketEx.SocketErrorCode == SocketError.ConnectionAborted ||
                    socketEx.SocketErrorCode == SocketError.TimedOut ||
                    socketEx.SocketErrorCode == SocketError.OperationAborted)
                {
                    return true;
                }
            }

            return false;
        }

        private async Task SendBasicInformationToServerAsync(string connectionKind)
        {
            // A non-empty override wins; otherwise the first qualifying adapter is used, and an
            // empty result is replaced by the literal "error".
            string macAddress = !string.IsNullOrEmpty(MacAddressOverride)
                ? MacAddressOverride
                : GetPrimaryNetworkInterfaceMacAddress();
            if (string.IsNullOrEmpty(macAddress)) macAddress = "error";
            string machineName = !string.IsNullOrEmpty(MachineNameOverride)
                ? MachineNameOverride
                : Environment.MachineName;
            var packetBuilder = new PacketBuilder();
            // Sent as one serialized tuple: machine name, MAC text, full name, connection kind and
            // the entry assembly's version string, which is null when there is no entry assembly
            // or version.
            packetBuilder.SerializeData(Tuple.Create(machineName, macAddress, _fullName, connectionKind, System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString()));
            await SendPacketDirectAsync(packetBuilder.Build());
            _logger.LogInformation("Basic information sent to server!");
        }

        /// <summary>
        /// Returns the address of the first adapter, in enumeration order, that is Ethernet or
        /// Wi-Fi, is up and is not described as virtual; returns an empty string when none
        /// qualifies.
        /// </summary>
        private static string GetPrimaryNetworkInterfaceMacAddress()
        {
            foreach (var networkInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                // Überspringt virtuelle Adapter und solche, die gerade nicht verbunden sind.
                if (networkInterface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet ||
                    networkInterface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                {
                    if (networkInterface.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                        !networkInterface.Description.ToLower().Contains("virtual") &&
                        !networkInterface.Description.ToLower().Contains("vmware") &&
                        !networkInterface.Description.ToLower().Contains("virtualbox"))
                    {
                        var mac = networkInterface.GetPhysicalAddress().GetAddressBytes();
                        // Each byte becomes two upper-case hex digits, joined by colons; for
                        // example, bytes 0x0A and 0xFF give "0A:FF".
                        return string.Join(":", mac.Select(b => b.ToString("X2")));
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Waits until the handshake is complete, then forwards the packet to SendPacketDirectAsync.
        /// </summary>
        public async Task SendPacketAsync(byte[] packet, Action<Exception>? errorCallback = null)
        {
            // If the signal is cancelled at shutdown or faulted, the exception goes to the
            // callback and the packet is dropped.
            try { await _handshakeReady.Task; }
            catch (Exception ex) { errorCallback?.Invoke(ex); return; }

            await SendPacketDirectAsync(packet, errorCallback);
        }

        // Maximum time a single write in SendPacketDirectAsync may take before the stream is disposed.
        private static readonly TimeSpan WriteIdleTimeout = TimeSpan.FromSeconds(120);

        /// <summary>
        /// Writes without waiting for the handshake; it is called directly only for identification,
        /// and otherwise by SendPacketAsync after its wait.
        /// </summary>
        private async Task SendPacketDirectAsync(byte[] packet, Action<Exception>? errorCallback = null)
        {
            // Waits with no token or timeout, so a stalled write holds up every other sender until
            // the 120-second deadline disposes its stream.
            await _semaphoreSlim.WaitAsync();
            try
            {
                // Snapshot the stream so the write operates on the stream current at this point.
                var stream = _writeStream;

                // Deadline covers this write; on overrun the stream is disposed, which aborts the write.
                // The registration is disposed with the using block to prevent late-firing callbacks after
                // the operation has already completed.
                using var cts = new CancellationTokenSource(WriteIdleTimeout);
                // The snapshot is passed as state, so the timeout disposes the stream this write
                // uses even if _writeStream has since been replaced.
                using var reg = cts.Token.Register(static s => { try { ((IDisposable)s!).Dispose(); } catch { } }, stream);
                await stream!.WriteAsync(packet, cts.Token);
            }
            catch (Exception ex)
            {
                // Every failure, including a write aborted by that disposal, goes to
                // errorCallback, or is dropped when no callback is given.
                errorCallback?.Invoke(ex);
            }
            finally
            {
                // Released in finally so that a failed write never leaves the semaphore held.
                _semaphoreSlim.Release();
            }
        }
    }
}
