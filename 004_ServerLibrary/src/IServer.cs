using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace ServerLibrary
{
    public interface IServer
    {
        /// <summary>
        /// Keyed by client Guid, the same id SendPacketAsync takes.
        /// </summary>
        ConcurrentDictionary<Guid, IConnection> Connections { get; set; }

        bool AuthenticateConsoleIdentity { get; set; }

        bool RequireClientCertificate { get; set; }

        System.Net.Security.RemoteCertificateValidationCallback? ClientCertificateValidationCallback { get; set; }

        event Func<Guid, IConnection, Task> ConnectionDisconnectedEvent;
        event Func<Guid, IConnection, Task> ConnectionEstablishedEvent;
        /// <summary>
        /// Handlers get the int op code plus two Guids and the connection; the shown signature does
        /// not say which Guid is the client id.
        /// </summary>
        event Func<int, Guid, Guid, IConnection, CancellationToken, Task> OpCodeReceivedEvent;

        Task<bool> SendPacketAsync(byte[] packet, Guid clientId);
        Task StartServerAsync(string ip, int port, string pfxPath, string certPassword, CancellationToken token);

        /// <summary>
        /// Takes an already open stream, so no listen or accept happens here.
        /// </summary>
        Task HandleExternalConnectionAsync(System.IO.Stream transport, IConnectionLifetime lifetime, System.Security.Principal.IIdentity? verifiedIdentity, CancellationToken token);

        void Stop();
    }
}
