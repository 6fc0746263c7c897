/*
 * Contract for a connection client that uses either TCP with TLS or a local pipe, chosen by
 * UseNamedPipe, while callers use the same connect, send and receive members either way.
 */
using NetworkProtocolLibrary;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace ClientLibrary
{
    public interface IClient
    {
        string IP { get; set; }
        bool IsConnected { get; set; }
        int Port { get; set; }
        X509Certificate2? ClientCertificate { get; set; }
        bool AuthenticateUserIdentity { get; set; }
        // Named-Pipe-Transport (lokale IPC): UseNamedPipe statt TCP/TLS — Aufrufer nutzen weiterhin
        // SendPacketAsync/OpCodeReceivedEvent/ConnectAsync, der Transport ist austauschbar.
        bool UseNamedPipe { get; set; }
        string PipeName { get; set; }
        event Func<IPacketReader, int, Guid, CancellationToken, Task>? OpCodeReceivedEvent;
        /// <summary>
        /// Runs the connect-and-reconnect loop until stoppingToken is cancelled, waiting a random
        /// time within the given bounds between attempts.
        /// </summary>
        Task ConnectAsync(string fullName, CancellationToken stoppingToken,
            Func<Task>? ClientConnected, Action<Exception?>? ClientDisconnected, Action? ClientIsReconnecting,
            string connectionKind, RemoteCertificateValidationCallback? remoteCertificateValidationCallback,
            int minReconnectDelayMs = 2000,
            int maxReconnectDelayMs = 8000);
        void ConnectionClosed(Action<Exception?>? ClientDisconnected, Exception? exception);
        /// <summary>
        /// Waits for the current connection's handshake before writing; failures go to
        /// errorCallback instead of being thrown.
        /// </summary>
        Task SendPacketAsync(byte[] packet, Action<Exception>? errorCallback = null);
    }
}
