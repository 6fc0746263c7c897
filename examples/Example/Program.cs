// Beispiel: ein Server und ein Client auf diesem Rechner tauschen eine Prüfung und einen
// eingesammelten Ordner aus. Aufruf: dotnet run --project examples/Example -- <ordner> [port]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ClientLibrary;
using DataTransferLibrary;
using Microsoft.Extensions.Logging;
using NetworkProtocolLibrary;
using ServerLibrary;
using SharedLibrary;

// Exit code 2 means a missing folder argument, 1 means a timeout and 0 means success.
if (args.Length < 1)
{
    Console.Error.WriteLine("Aufruf: Example <ordner> [port]");
    return 2;
}
string ordner = Path.GetFullPath(args[0]);
int port = args.Length > 1 ? int.Parse(args[1]) : 50443;
// One bound that applies to each awaited step on its own. When a step runs out, WaitAsync throws a
// TimeoutException, which the catch below turns into exit code 1.
var wartezeit = TimeSpan.FromSeconds(15);

using var loggerFactory = LoggerFactory.Create(b => b.AddSimpleConsole(o => o.SingleLine = true).SetMinimumLevel(LogLevel.Warning));
var logger = loggerFactory.CreateLogger("Example");

// Selbst signiertes Zertifikat für 127.0.0.1, als .pfx in eine temporäre Datei geschrieben.
const string kennwort = "beispiel";
using var rsa = RSA.Create(2048);
var anfrage = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var san = new SubjectAlternativeNameBuilder();
san.AddIpAddress(IPAddress.Loopback);
anfrage.CertificateExtensions.Add(san.Build());
// The start is five minutes in the past so that small clock differences do not reject the
// certificate. It is valid for one day.
using var zertifikat = anfrage.CreateSelfSigned(DateTimeOffset.Now.AddMinutes(-5), DateTimeOffset.Now.AddDays(1));
string pfxPfad = Path.Combine(Path.GetTempPath(), $"example-{Guid.NewGuid():N}.pfx");
// The server loads its certificate from a file path and a password, so the certificate is written
// to disk. The finally block deletes the file.
File.WriteAllBytes(pfxPfad, zertifikat.Export(X509ContentType.Pfx, kennwort));

using var serverCts = new CancellationTokenSource();
using var clientCts = new CancellationTokenSource();
var server = new Server(loggerFactory.CreateLogger<Server>());
string zipPfad = Path.Combine(Path.GetTempPath(), $"example-{Guid.NewGuid():N}.zip");
// Continuations run asynchronously, so TrySetResult inside the server handler does not run the
// waiting main code inline on the receive path. The same applies to the two sources below.
var einsammelnFertig = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

server.ConnectionEstablishedEvent += (clientId, verbindung) =>
{
    Console.WriteLine($"Server: {verbindung.ConnectionKind} von {verbindung.PCName} ({verbindung.IP}) verbunden");
    verbindung.HeartbeatService.Start(30, info => logger.LogWarning("Kein Lebenszeichen seit {Alter}", info.Alter));
    return Task.CompletedTask;
};
server.OpCodeReceivedEvent += async (opCode, messageId, clientId, verbindung, token) =>
{
    switch (opCode)
    {
        case OpCodesList.Heartbeat:
            verbindung.HeartbeatService.LastHeartbeat = DateTime.Now;
            break;

        case OpCodesList.CreateExam:
            var exam = JsonSerializer.Deserialize<Exam>(await verbindung.PacketReader.ReadJsonStringAsync(token))!;
            Console.WriteLine($"Server: Prüfung „{exam.Name}“, Status {exam.Status}, {exam.ParticipantsCount} Teilnehmer");
            foreach (var teilnehmer in exam.GetParticipantsCopy())
                Console.WriteLine($"  - {teilnehmer.DisplayName} ({teilnehmer.UserName}) an {teilnehmer.PCName}");
            var antwort = new PacketBuilder();
            antwort.WriteOpCode(OpCodesList.ExamCreationFeedback);
            antwort.SerializeData($"Prüfung „{exam.Name}“ angelegt");
            await server.SendPacketAsync(antwort.Build(), clientId);
            break;

        case OpCodesList.TransmittingCollectedFilesToServer:
            var block = await verbindung.PacketReader.DeserializeJsonStringAsync<Block>(token);
            // Data blocks carry no offset and are appended as they arrive. The zip file is only
            // valid if blocks arrive in the order they were sent.
            if (block.ChunkIndex != -1)
            {
                // Append creates the file if it is missing, so the first block creates it.
                await using var zip = new FileStream(zipPfad, FileMode.Append);
                await zip.WriteAsync(block.Daten, token);
                break;
            }
            // An end signal with no file means no data block arrived, for example when the folder
            // holds only empty files.
            if (!File.Exists(zipPfad))
            {
                Console.WriteLine("Server: Ende-Signal ohne Daten – nichts ist angekommen");
            }
            else
            {
                string ausgabe = Path.Combine(Path.GetTempPath(), $"example-eingang-{Guid.NewGuid():N}");
                await ZipHelper.UnzipAsync(zipPfad, ausgabe, cancellationToken: token);
                Console.WriteLine($"Server: „{block.DataInfo.Name}“ entpackt nach {ausgabe}");
                foreach (var datei in Directory.EnumerateFiles(ausgabe, "*", SearchOption.AllDirectories).Order())
                    Console.WriteLine($"  - {Path.GetRelativePath(ausgabe, datei)}: {new FileInfo(datei).Length} Bytes");
                // After the zip is unpacked it is removed. The File.Delete in finally then has
                // nothing left to delete, which does not throw.
                File.Delete(zipPfad);
            }
            // This is set on both paths, so the main code does not wait out the timeout when no
            // data was sent.
            einsammelnFertig.TrySetResult();
            break;
    }
};
var serverTask = server.StartServerAsync("127.0.0.1", port, pfxPfad, kennwort, serverCts.Token);

var client = new Client(loggerFactory.CreateLogger<Client>(), new TcpClientWrapper()) { IP = "127.0.0.1", Port = port };
var verbunden = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
var rueckmeldung = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
client.OpCodeReceivedEvent += async (leser, opCode, messageId, token) =>
{
    if (opCode == OpCodesList.ExamCreationFeedback)
    {
        Console.WriteLine($"Client: Antwort des Servers: {await leser.DeserializeJsonStringAsync<string>(token)}");
        rueckmeldung.TrySetResult();
    }
};
// The client does not check the chain. It accepts only this exact self-signed certificate,
// compared by hash.
var clientTask = client.ConnectAsync("Beispiel-Konsole", clientCts.Token,
    () => { verbunden.TrySetResult(); return Task.CompletedTask; }, null, null, "Console",
    (sender, cert, chain, fehler) => cert != null && cert.GetCertHashString() == zertifikat.GetCertHashString(),
    200, 500);

int ergebnis = 0;
try
{
    await verbunden.Task.WaitAsync(wartezeit);

    var pruefung = new Exam { Name = "Mathematik 10b" };
    pruefung.AddParticipant(new ExamParticipant { FullName = "Anna Muster", UserName = "amuster", PCName = "PC01" });
    pruefung.AddParticipant(new ExamParticipant { FullName = "Ben Beispiel", UserName = "bbeispiel", PCName = "PC02" });
    var paket = new PacketBuilder();
    paket.WriteOpCode(OpCodesList.CreateExam);
    paket.SendJsonString(pruefung.SnapshotForWire().ToJson());
    await client.SendPacketAsync(paket.Build());
    // The code waits for the server's answer before collecting, so the exam output comes before
    // the folder output.
    await rueckmeldung.Task.WaitAsync(wartezeit);

    bool uebertragen = await new EinsammelUebertragung(new PaketSender(client), logger).UebertrageAsync("00:00:00:00:00:01", ordner);
    // The sender always ends with an end signal, even when it sends no data, so this wait also
    // finishes for an empty folder.
    await einsammelnFertig.Task.WaitAsync(wartezeit);
    // uebertragen is false when the folder has no data or a block was not sent.
    Console.WriteLine(uebertragen ? "Client: Ordner übertragen" : "Client: nichts übertragen");
}
catch (TimeoutException)
{
    Console.Error.WriteLine("Ein erwartetes Paket kam nicht rechtzeitig an");
    ergebnis = 1;
}
finally
{
    // Erst den Client trennen, dann den Server anhalten.
    clientCts.Cancel();
    // Exceptions from the cancelled tasks are dropped so that the rest of the cleanup still runs.
    try { await clientTask; } catch (Exception) { }
    server.Stop();
    serverCts.Cancel();
    try { await serverTask; } catch (Exception) { }
    File.Delete(pfxPfad);
    File.Delete(zipPfad);
}
return ergebnis;

/// <summary>Ein Block des eingesammelten Ordners; ChunkIndex -1 ist das Ende-Signal.</summary>
record Block(int ChunkIndex, DataInfo DataInfo, byte[] Daten);

/// <summary>Sendet jeden Block als eigenes Paket TransmittingCollectedFilesToServer.</summary>
sealed class PaketSender(IClient client) : IEinsammelSender
{
    /// <summary>
    /// Send errors arrive through the callback rather than as an exception. A set error turns into
    /// false.
    /// </summary>
    public async Task<bool> SendeBlockAsync(string consoleMac, DataInfo dataInfo, int chunkIndex, byte[] daten)
    {
        Exception? fehler = null;
        var paket = new PacketBuilder();
        paket.WriteOpCode(OpCodesList.TransmittingCollectedFilesToServer);
        paket.SerializeData(new Block(chunkIndex, dataInfo, daten));
        await client.SendPacketAsync(paket.Build(), ex => fehler = ex);
        return fehler == null;
    }

    /// <summary>
    /// The end signal is a block with index -1 and no data, which is what the server's check above
    /// expects.
    /// </summary>
    public Task SendeEndeSignalAsync(string consoleMac, DataInfo dataInfo) =>
        SendeBlockAsync(consoleMac, dataInfo, -1, []);
}
