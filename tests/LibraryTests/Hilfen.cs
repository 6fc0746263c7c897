using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace LibraryTests;

/// <summary>Sammelt, was protokolliert wird, damit Tests es prüfen können.</summary>
public class ListLogger : ILogger
{
    public List<(LogLevel Stufe, string Text)> Eintraege { get; } = new();

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        // Loggers may be called from several threads at once, and List is not thread-safe.
        lock (Eintraege)
            Eintraege.Add((logLevel, formatter(state, exception)));
    }
}

public sealed class ListLogger<T> : ListLogger, ILogger<T>
{
}

/// <summary>Ein temporärer Ordner, der am Ende samt Inhalt gelöscht wird.</summary>
public sealed class TempOrdner : IDisposable
{
    public string Pfad { get; } = Directory.CreateTempSubdirectory("libtests-").FullName;

    public string Datei(string relativ, int bytes, byte wert = 1) =>
        Schreibe(relativ, Enumerable.Repeat(wert, bytes).ToArray());

    /// <summary>Zufällige, also kaum packbare Bytes.</summary>
    public string Zufall(string relativ, int bytes)
    {
        var daten = new byte[bytes];
        // Seeding with the length makes equal sizes yield identical content on every run, so tests
        // stay reproducible.
        new Random(bytes).NextBytes(daten);
        return Schreibe(relativ, daten);
    }

    private string Schreibe(string relativ, byte[] daten)
    {
        var pfad = Path.Combine(Pfad, relativ);
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        File.WriteAllBytes(pfad, daten);
        return pfad;
    }

    public string Unterordner(string relativ) => Directory.CreateDirectory(Path.Combine(Pfad, relativ)).FullName;

    public void Dispose()
    {
        // Files are reset to Normal first because Directory.Delete fails on read-only files.
        // Errors are swallowed so cleanup never fails a test.
        foreach (var datei in Directory.EnumerateFiles(Pfad, "*", SearchOption.AllDirectories))
            try { File.SetAttributes(datei, FileAttributes.Normal); } catch { }
        try { Directory.Delete(Pfad, true); } catch { }
    }
}

public static class Netz
{
    public static int FreierPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The listener is stopped so the caller can bind the port the OS just handed out.
        listener.Stop();
        return port;
    }

    /// <summary>Selbst signiertes Zertifikat mit privatem Schlüssel.</summary>
    public static X509Certificate2 Zertifikat(string name)
    {
        using var rsa = RSA.Create(2048);
        var anfrage = new CertificateRequest("CN=" + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Backdated five minutes so small clock differences do not make it not yet valid.
        using var zertifikat = anfrage.CreateSelfSigned(DateTimeOffset.Now.AddMinutes(-5), DateTimeOffset.Now.AddDays(1));
        // Exporting and reloading as PKCS#12 gives a certificate that owns its private key, apart
        // from the rsa and zertifikat objects disposed on return.
        return X509CertificateLoader.LoadPkcs12(zertifikat.Export(X509ContentType.Pfx, "pw"), "pw");
    }

    public static readonly TimeSpan Frist = TimeSpan.FromSeconds(10);

    /// <summary>Wartet höchstens <see cref="Frist"/>, bis die Bedingung gilt.</summary>
    public static async Task Bis(Func<bool> bedingung)
    {
        var ende = DateTime.UtcNow + Frist;
        while (!bedingung() && DateTime.UtcNow < ende)
            await Task.Delay(20);
        // Checked once more after the loop, so a condition met right at the deadline still passes.
        Assert.True(bedingung());
    }
}
