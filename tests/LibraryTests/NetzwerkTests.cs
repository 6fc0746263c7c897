using System.IO.Pipes;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using ClientLibrary;
using Microsoft.Extensions.Logging.Abstractions;
using NetworkProtocolLibrary;
using ServerLibrary;

namespace LibraryTests;

public class PaketTests
{
    [Fact]
    public async Task Builder_und_Reader_geben_Id_OpCode_und_Nutzlast_zurueck()
    {
        const string text = "{\"Name\":\"Prüfung – Größe €\"}";
        var erstes = new PacketBuilder();
        erstes.WriteOpCode(55);
        erstes.SendJsonString(text);
        var zweites = new PacketBuilder();
        zweites.WriteOpCode(56);
        zweites.SerializeData(Tuple.Create("PC01", "äöü"));
        byte[] paket = erstes.Build();

        // Die Länge zählt UTF-8-Bytes, nicht Zeichen.
        Assert.Equal(16 + 4 + 4 + Encoding.UTF8.GetByteCount(text), paket.Length);
        Assert.NotEqual(text.Length, Encoding.UTF8.GetByteCount(text));

        // Both packets share one stream, so the reader must stop exactly at the first payload's
        // length or the second id would be misread.
        var reader = new PacketReader(new MemoryStream([.. paket, .. zweites.Build()]));
        Assert.Equal(erstes.MessageID, await reader.ReadMessageIdAsync(default));
        Assert.Equal(55, await reader.ReadOpCodeAsync(default));
        Assert.Equal(text, await reader.ReadJsonStringAsync(default));
        Assert.Equal(zweites.MessageID, await reader.ReadMessageIdAsync(default));
        Assert.Equal(56, await reader.ReadOpCodeAsync(default));
        Assert.Equal(Tuple.Create("PC01", "äöü"), await reader.DeserializeJsonStringAsync<Tuple<string, string>>(default));
    }

    [Fact]
    public async Task SetMessageID_setzt_die_neue_Id_an_den_Anfang()
    {
        var builder = new PacketBuilder();
        builder.WriteOpCode(1);
        var id = Guid.NewGuid();
        // The 20-byte result (id plus one opcode) shows that SetMessageID starts the packet anew
        // and drops the opcode written before it.
        builder.SetMessageID(id);
        builder.WriteOpCode(7);
        byte[] paket = builder.Build();

        Assert.Equal(id, builder.MessageID);
        Assert.Equal(20, paket.Length);
        var reader = new PacketReader(new MemoryStream(paket));
        Assert.Equal(id, await reader.ReadMessageIdAsync(default));
        Assert.Equal(7, await reader.ReadOpCodeAsync(default));
    }

    [Fact]
    public async Task Negative_Laenge_und_abgebrochener_Strom_werden_abgewiesen()
    {
        // This header is built by hand with a length field of -5, which the builder never
        // produces; the reader has to reject it with InvalidDataException.
        byte[] negativ = [.. Guid.NewGuid().ToByteArray(), .. BitConverter.GetBytes(3), .. BitConverter.GetBytes(-5)];
        var reader = new PacketReader(new MemoryStream(negativ));
        await reader.ReadMessageIdAsync(default);
        await reader.ReadOpCodeAsync(default);
        await Assert.ThrowsAsync<InvalidDataException>(() => reader.ReadJsonStringAsync(default));

        var builder = new PacketBuilder();
        builder.WriteOpCode(3);
        builder.SendJsonString("\"abgeschnitten\"");
        byte[] paket = builder.Build();
        // Cutting the last 3 payload bytes has to end in an IOException with the message
        // "Connection closed", not in a partial string.
        var kurz = new PacketReader(new MemoryStream(paket[..^3]));
        await kurz.ReadMessageIdAsync(default);
        await kurz.ReadOpCodeAsync(default);
        var fehler = await Assert.ThrowsAsync<IOException>(() => kurz.ReadJsonStringAsync(default));
        Assert.Equal("Connection closed", fehler.Message);

        // Ten bytes are fewer than the 16 an id needs, so the read fails already at the id.
        var ohneId = new PacketReader(new MemoryStream(paket[..10]));
        Assert.Equal("Connection closed", (await Assert.ThrowsAsync<IOException>(() => ohneId.ReadMessageIdAsync(default))).Message);
    }
}

public sealed class ServerClientTests : IDisposable
{
    private static readonly X509Certificate2 ServerZertifikat = Netz.Zertifikat("127.0.0.1");
    private static readonly string PfxPfad = SchreibePfx();
    private readonly CancellationTokenSource _cts = new();
    private readonly List<Server> _server = new();

    private static string SchreibePfx()
    {
        var pfad = Path.Combine(Path.GetTempPath(), $"libtests-{Guid.NewGuid():N}.pfx");
        File.WriteAllBytes(pfad, ServerZertifikat.Export(X509ContentType.Pfx, "pw"));
        return pfad;
    }

    /// <summary>
    /// The token is cancelled first so that client loops stop reconnecting before the servers are
    /// stopped.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        foreach (var server in _server)
            server.Stop();
    }

    /// <summary>
    /// The port can be given explicitly so that a test can start a server on a port its client is
    /// already retrying.
    /// </summary>
    private (Server Server, int Port) StarteServer(Action<Server>? einrichten = null, int? port = null)
    {
        var server = new Server(NullLogger<Server>.Instance);
        einrichten?.Invoke(server);
        int p = port ?? Netz.FreierPort();
        // The start is not awaited. Tests wait for server events under Netz.Frist instead.
        _ = server.StartServerAsync("127.0.0.1", p, PfxPfad, "pw", _cts.Token);
        _server.Add(server);
        return (server, p);
    }

    /// <summary>
    /// The overrides make the reported machine name and MAC independent of the host running the
    /// tests.
    /// </summary>
    private static Client NeuerClient(int port, string mac = "AA:BB:CC:00:00:01") =>
        new(NullLogger<Client>.Instance, new TcpClientWrapper())
        {
            IP = "127.0.0.1", Port = port, MachineNameOverride = "PC-Test", MacAddressOverride = mac,
        };

    /// <summary>
    /// The callback accepts exactly the test server certificate by hash, whatever chain errors the
    /// self-signed certificate causes.
    /// </summary>
    private static Task Verbinde(Client client, CancellationToken token, Func<Task>? verbunden = null,
        Action<Exception?>? getrennt = null, Action? wiederholt = null) =>
        client.ConnectAsync("Anna Muster", token, verbunden, getrennt, wiederholt, "Console",
            (sender, zertifikat, kette, fehler) => zertifikat?.GetCertHashString() == ServerZertifikat.GetCertHashString(),
            50, 100);

    /// <summary>
    /// Continuations run asynchronously so that awaiting test code does not run inline inside a
    /// server or client event handler.
    /// </summary>
    private static TaskCompletionSource<T> Signal<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private static byte[] Paket(int opCode, string? json = null)
    {
        var builder = new PacketBuilder();
        builder.WriteOpCode(opCode);
        if (json != null)
            builder.SendJsonString(json);
        return builder.Build();
    }

    [Fact]
    public async Task Client_verbindet_sich_ueber_TLS_und_meldet_sich_an()
    {
        var angemeldet = Signal<(Guid Id, IConnection Verbindung)>();
        var (server, port) = StarteServer(s => s.ConnectionEstablishedEvent += (id, c) =>
        {
            angemeldet.TrySetResult((id, c));
            return Task.CompletedTask;
        });
        var client = NeuerClient(port);
        var verbunden = Signal<bool>();
        _ = Verbinde(client, _cts.Token, () => { verbunden.TrySetResult(true); return Task.CompletedTask; });

        var (id, verbindung) = await angemeldet.Task.WaitAsync(Netz.Frist);
        await verbunden.Task.WaitAsync(Netz.Frist);

        Assert.Equal("PC-Test", verbindung.PCName);
        Assert.Equal("AA:BB:CC:00:00:01", verbindung.MacAddress);
        Assert.Equal("Anna Muster", verbindung.FullName);
        Assert.Equal("Console", verbindung.ConnectionKind);
        // The version reported is the entry assembly's version, so it follows whatever host runs
        // the tests.
        Assert.Equal(Assembly.GetEntryAssembly()?.GetName().Version?.ToString(), verbindung.Version);
        Assert.Equal("127.0.0.1", verbindung.IP);
        Assert.Same(verbindung, server.Connections[id]);
        Assert.True(client.IsConnected);
    }

    [Fact]
    public async Task OpCodes_mit_Nutzlast_gehen_in_beide_Richtungen()
    {
        var angemeldet = Signal<Guid>();
        var amServer = Signal<string>();
        var (server, port) = StarteServer(s =>
        {
            s.ConnectionEstablishedEvent += (id, c) => { angemeldet.TrySetResult(id); return Task.CompletedTask; };
            s.OpCodeReceivedEvent += async (opCode, messageId, clientId, c, token) =>
            {
                // The handler reads the payload itself from the connection's PacketReader, so only
                // the subscriber consumes it.
                if (opCode == 4711)
                    amServer.TrySetResult(await c.PacketReader.ReadJsonStringAsync(token));
            };
        });
        var client = NeuerClient(port);
        var amClient = Signal<string>();
        client.OpCodeReceivedEvent += async (reader, opCode, messageId, token) =>
        {
            if (opCode == 4712)
                amClient.TrySetResult(await reader.ReadJsonStringAsync(token));
        };
        _ = Verbinde(client, _cts.Token);
        var id = await angemeldet.Task.WaitAsync(Netz.Frist);

        await client.SendPacketAsync(Paket(4711, "{\"an\":\"Server ü\"}"));
        Assert.Equal("{\"an\":\"Server ü\"}", await amServer.Task.WaitAsync(Netz.Frist));

        Assert.True(await server.SendPacketAsync(Paket(4712, "{\"an\":\"Client ß\"}"), id));
        Assert.Equal("{\"an\":\"Client ß\"}", await amClient.Task.WaitAsync(Netz.Frist));

        // An id with no connection behind it yields false rather than an exception.
        Assert.False(await server.SendPacketAsync(Paket(4712, "{}"), Guid.NewGuid()));
    }

    [Fact]
    public async Task Lebenszeichen_des_Clients_kommt_beim_Server_an()
    {
        var lebenszeichen = Signal<IConnection>();
        var (_, port) = StarteServer(s => s.OpCodeReceivedEvent += (opCode, messageId, clientId, c, token) =>
        {
            if (opCode == OpCodesList.Heartbeat)
            {
                // The handler refreshes LastHeartbeat itself; the test only needs the first
                // heartbeat to arrive.
                c.HeartbeatService.LastHeartbeat = DateTime.Now;
                lebenszeichen.TrySetResult(c);
            }
            return Task.CompletedTask;
        });
        _ = Verbinde(NeuerClient(port), _cts.Token);

        var verbindung = await lebenszeichen.Task.WaitAsync(Netz.Frist);
        Assert.Equal("PC-Test", verbindung.PCName);
    }

    [Fact]
    public async Task HeartbeatService_schliesst_eine_Verbindung_ohne_Lebenszeichen()
    {
        var zeitueberschreitung = Signal<HeartbeatTimeoutInfo>();
        var getrennt = Signal<IConnection>();
        var (_, port) = StarteServer(s =>
        {
            s.ConnectionEstablishedEvent += (id, c) =>
            {
                // Starting the service in the handler arms it for exactly this connection.
                c.HeartbeatService.Start(1, info => zeitueberschreitung.TrySetResult(info));
                return Task.CompletedTask;
            };
            s.ConnectionDisconnectedEvent += (id, c) => { getrennt.TrySetResult(c); return Task.CompletedTask; };
        });

        // Eine rohe TLS-Verbindung, die nur die Basisinformationen und nie ein Lebenszeichen schickt.
        using var tcp = new TcpClient();
        await tcp.ConnectAsync("127.0.0.1", port);
        // This raw client accepts any server certificate because it only has to reach the server,
        // not check it.
        using var ssl = new SslStream(tcp.GetStream(), false, (sender, zertifikat, kette, fehler) => true);
        await ssl.AuthenticateAsClientAsync("127.0.0.1");
        var basis = new PacketBuilder();
        // Only the base info tuple (PC name, MAC, full name, kind, version) is sent, with no
        // opcode and never a heartbeat.
        basis.SerializeData(Tuple.Create("PC-Stumm", "AA:BB:CC:00:00:09", "Stumm", "Agent", "1.0"));
        await ssl.WriteAsync(basis.Build());

        // The wait is longer than Netz.Frist so the heartbeat check has time to notice the missing
        // sign of life.
        var info = await zeitueberschreitung.Task.WaitAsync(TimeSpan.FromSeconds(15));
        Assert.True(info.Alter > TimeSpan.FromSeconds(1));
        Assert.Equal("PC-Stumm", (await getrennt.Task.WaitAsync(Netz.Frist)).PCName);
    }

    [Fact]
    public async Task Zweite_Verbindung_mit_gleicher_MAC_schliesst_die_erste()
    {
        var angemeldet = new List<Guid>();
        var ersteDa = Signal<bool>();
        var zweiteDa = Signal<bool>();
        var getrennt = Signal<Guid>();
        var (server, port) = StarteServer(s =>
        {
            s.ConnectionEstablishedEvent += (id, c) =>
            {
                // The lock keeps concurrent handler calls from both seeing the same count, since
                // the count decides which signal fires.
                lock (angemeldet)
                {
                    angemeldet.Add(id);
                    (angemeldet.Count == 1 ? ersteDa : zweiteDa).TrySetResult(true);
                }
                return Task.CompletedTask;
            };
            s.ConnectionDisconnectedEvent += (id, c) => { getrennt.TrySetResult(id); return Task.CompletedTask; };
        });
        // The first client's token is cancelled when it is disconnected. Otherwise it would
        // reconnect with the same MAC and in turn push out the second client.
        using var ersterStopp = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        var ersterGetrennt = Signal<bool>();
        _ = Verbinde(NeuerClient(port), ersterStopp.Token, null,
            _ => { ersterStopp.Cancel(); ersterGetrennt.TrySetResult(true); });
        await ersteDa.Task.WaitAsync(Netz.Frist);

        _ = Verbinde(NeuerClient(port), _cts.Token);
        await zweiteDa.Task.WaitAsync(Netz.Frist);

        Assert.Equal(angemeldet[0], await getrennt.Task.WaitAsync(Netz.Frist));
        await ersterGetrennt.Task.WaitAsync(Netz.Frist);
        // After the replacement, only the second connection is left in the server's table.
        Assert.Equal([angemeldet[1]], server.Connections.Keys);
    }

    [Fact]
    public void Verbindung_ohne_MAC_stoert_die_Suche_nach_einer_MAC_nicht()
    {
        var verbindungen = new System.Collections.Concurrent.ConcurrentDictionary<Guid, IConnection>();
        // A connection whose MAC is null must be skipped during the search without throwing.
        verbindungen[Guid.NewGuid()] = new Connection(Stream.Null, new TcpConnectionLifetime(new TcpClient())) { MacAddress = null! };
        var mitMac = new Connection(Stream.Null, new TcpConnectionLifetime(new TcpClient())) { MacAddress = "AA:BB:CC:00:00:01" };
        verbindungen[Guid.NewGuid()] = mitMac;

        // The lowercase query still finds the uppercase MAC, so the comparison ignores case.
        Assert.Same(mitMac, Server.FindEntryByMacAddress(verbindungen, "aa:bb:cc:00:00:01")?.Value);
        Assert.Null(Server.FindEntryByMacAddress(verbindungen, "AA:BB:CC:00:00:02"));
    }

    [Fact]
    public async Task Client_verbindet_sich_wenn_der_Server_da_ist_und_nach_dessen_Neustart()
    {
        int port = Netz.FreierPort();
        var client = NeuerClient(port);
        int wiederholt = 0;
        var verbunden = new SemaphoreSlim(0);
        var getrennt = new SemaphoreSlim(0);
        _ = Verbinde(client, _cts.Token, () => { verbunden.Release(); return Task.CompletedTask; },
            _ => getrennt.Release(), () => Interlocked.Increment(ref wiederholt));

        // No server is running yet; two retry callbacks show the client keeps trying without a
        // listener.
        await Netz.Bis(() => Volatile.Read(ref wiederholt) >= 2);
        Assert.False(client.IsConnected);

        var angemeldet = new SemaphoreSlim(0);
        // The server starts on the very port the client is already retrying.
        var (server, _) = StarteServer(s => s.ConnectionEstablishedEvent += (id, c) => { angemeldet.Release(); return Task.CompletedTask; }, port);
        Assert.True(await verbunden.WaitAsync(Netz.Frist));
        Assert.True(await angemeldet.WaitAsync(Netz.Frist));

        // The same Server instance is stopped and started again on that port, and the client has
        // to notice the loss and reconnect by itself.
        server.Stop();
        Assert.True(await getrennt.WaitAsync(Netz.Frist));
        _ = server.StartServerAsync("127.0.0.1", port, PfxPfad, "pw", _cts.Token);
        Assert.True(await verbunden.WaitAsync(Netz.Frist));
        Assert.True(await angemeldet.WaitAsync(Netz.Frist));
        Assert.True(client.IsConnected);
    }

    [Fact]
    public async Task Named_Pipe_traegt_Identitaet_und_OpCodes_in_beide_Richtungen()
    {
        string name = "libtests-" + Guid.NewGuid().ToString("N")[..8];
        var server = new Server(NullLogger<Server>.Instance);
        _server.Add(server);
        var angemeldet = Signal<(Guid Id, IConnection Verbindung)>();
        var amServer = Signal<string>();
        server.ConnectionEstablishedEvent += (id, c) => { angemeldet.TrySetResult((id, c)); return Task.CompletedTask; };
        server.OpCodeReceivedEvent += async (opCode, messageId, clientId, c, token) =>
        {
            if (opCode == 4711)
                amServer.TrySetResult(await c.PacketReader.ReadJsonStringAsync(token));
        };
        var client = new Client(NullLogger<Client>.Instance, new TcpClientWrapper())
        {
            UseNamedPipe = true, PipeName = name, MachineNameOverride = "PC-Pipe", MacAddressOverride = "AA:BB:CC:00:00:05",
        };
        var amClient = Signal<string>();
        client.OpCodeReceivedEvent += async (reader, opCode, messageId, token) =>
        {
            if (opCode == 4712)
                amClient.TrySetResult(await reader.ReadJsonStringAsync(token));
        };

        using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // No certificate callback is passed for the pipe connection.
        _ = client.ConnectAsync("Anna Muster", _cts.Token, null, null, null, "Client", null, 50, 100);
        await pipe.WaitForConnectionAsync(_cts.Token).WaitAsync(Netz.Frist);
        var identitaet = new GenericIdentity(@"SCHULE\anna");
        // The server takes over the already connected pipe together with an identity that it
        // exposes unchanged as VerifiedIdentity.
        _ = server.HandleExternalConnectionAsync(pipe, new PipeConnectionLifetime(pipe), identitaet, _cts.Token);

        var (id, verbindung) = await angemeldet.Task.WaitAsync(Netz.Frist);
        Assert.Equal("127.0.0.1", verbindung.IP);
        Assert.Same(identitaet, verbindung.VerifiedIdentity);
        Assert.Equal("PC-Pipe", verbindung.PCName);
        Assert.Equal("Client", verbindung.ConnectionKind);

        await client.SendPacketAsync(Paket(4711, "\"über die Pipe\""));
        Assert.Equal("\"über die Pipe\"", await amServer.Task.WaitAsync(Netz.Frist));
        Assert.True(await server.SendPacketAsync(Paket(4712, "\"zurück\""), id));
        Assert.Equal("\"zurück\"", await amClient.Task.WaitAsync(Netz.Frist));
    }

    [Fact]
    public async Task Mit_verlangtem_Client_Zertifikat_kommt_nur_der_Client_mit_Zertifikat_an()
    {
        using var clientZertifikat = Netz.Zertifikat("Konsole");
        var angemeldet = new List<string>();
        var mitZertifikatDa = Signal<bool>();
        var (_, port) = StarteServer(s =>
        {
            s.RequireClientCertificate = true;
            s.ClientCertificateValidationCallback = (sender, zertifikat, kette, fehler) =>
                zertifikat?.GetCertHashString() == clientZertifikat.GetCertHashString();
            s.ConnectionEstablishedEvent += (id, c) =>
            {
                lock (angemeldet) angemeldet.Add(c.MacAddress);
                if (c.MacAddress == "AA:BB:CC:00:00:01") mitZertifikatDa.TrySetResult(true);
                return Task.CompletedTask;
            };
        });
        var ohne = NeuerClient(port, "AA:BB:CC:00:00:02");
        // Der Client ohne Zertifikat wird abgewiesen: im Handshake oder gleich danach.
        int ohneVersuche = 0;
        // Disconnects and retries both count, because the rejection can happen either after or
        // during the handshake.
        _ = Verbinde(ohne, _cts.Token, null, _ => Interlocked.Increment(ref ohneVersuche), () => Interlocked.Increment(ref ohneVersuche));
        var mit = NeuerClient(port);
        mit.ClientCertificate = clientZertifikat;
        _ = Verbinde(mit, _cts.Token);

        await mitZertifikatDa.Task.WaitAsync(Netz.Frist);
        // Three rejected attempts have to pass before the assertion, so the client without a
        // certificate has had several chances to register.
        await Netz.Bis(() => Volatile.Read(ref ohneVersuche) >= 3);
        lock (angemeldet) Assert.Equal(["AA:BB:CC:00:00:01"], angemeldet);
        Assert.False(ohne.IsConnected);
    }

    [Fact]
    public async Task Stop_schliesst_die_offenen_Verbindungen()
    {
        var angemeldet = Signal<bool>();
        var serverGetrennt = Signal<bool>();
        var (server, port) = StarteServer(s =>
        {
            s.ConnectionEstablishedEvent += (id, c) => { angemeldet.TrySetResult(true); return Task.CompletedTask; };
            s.ConnectionDisconnectedEvent += (id, c) => { serverGetrennt.TrySetResult(true); return Task.CompletedTask; };
        });
        using var stopp = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        var clientGetrennt = Signal<bool>();
        // The token is cancelled on disconnect so the client does not reconnect to the stopped
        // server.
        _ = Verbinde(NeuerClient(port), stopp.Token, getrennt: _ => { stopp.Cancel(); clientGetrennt.TrySetResult(true); });
        await angemeldet.Task.WaitAsync(Netz.Frist);

        server.Stop();

        await serverGetrennt.Task.WaitAsync(Netz.Frist);
        await clientGetrennt.Task.WaitAsync(Netz.Frist);
        // The table may still be emptied after the disconnect event has fired, so it is polled.
        await Netz.Bis(() => server.Connections.IsEmpty);
    }
}
