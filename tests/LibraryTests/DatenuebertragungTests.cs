using System.IO.Compression;
using System.Security.Cryptography;
using DataTransferLibrary;
using Microsoft.Extensions.Logging.Abstractions;

namespace LibraryTests;

/// <summary>Zeichnet Fortschritt sofort auf, anders als Progress&lt;T&gt;.</summary>
file sealed class Mitschrift<T> : IProgress<T>
{
    public List<T> Werte { get; } = new();
    public void Report(T value) { lock (Werte) Werte.Add(value); }
}

public sealed class KatalogTests : IDisposable
{
    private readonly TempOrdner _tmp = new();
    public void Dispose() => _tmp.Dispose();

    [Fact]
    public async Task Datei_liefert_Name_Groesse_Endung_und_Daten()
    {
        var pfad = _tmp.Zufall("bericht.docx", 1500);
        File.SetLastWriteTime(pfad, new DateTime(2026, 3, 4, 5, 6, 7));

        var info = await DataInfo.CreateAsync(pfad);

        Assert.NotNull(info);
        Assert.Equal("bericht.docx", info.Name);
        Assert.Equal(1500, info.TotalSize);
        Assert.Equal(".docx", info.Extension);
        Assert.False(info.IsFolder);
        Assert.Equal(new DateTime(2026, 3, 4, 5, 6, 7), info.DateModified);
        Assert.Equal(File.GetCreationTime(pfad), info.DateCreated);
    }

    [Fact]
    public async Task Ordner_zaehlt_nichtleere_Dateien_in_Unterordnern_ohne_Links()
    {
        // The link targets live in a second temporary folder outside _tmp. That folder is not a
        // field, so it is disposed in finally.
        var fremd = new TempOrdner();
        try
        {
            _tmp.Datei("abgabe/a.txt", 10);
            _tmp.Datei("abgabe/sub/tief/b.txt", 20);
            _tmp.Datei("abgabe/leer.txt", 0);
            fremd.Datei("geheim.txt", 1000);
            Directory.CreateSymbolicLink(Path.Combine(_tmp.Pfad, "abgabe", "link"), fremd.Pfad);
            File.CreateSymbolicLink(Path.Combine(_tmp.Pfad, "abgabe", "datei-link"), Path.Combine(fremd.Pfad, "geheim.txt"));

            var info = await DataInfo.CreateAsync(Path.Combine(_tmp.Pfad, "abgabe"));

            Assert.NotNull(info);
            Assert.True(info.IsFolder);
            Assert.Equal("abgabe", info.Name);
            // 30 = 10 + 20. The empty file and the 1000-byte file behind the link are not counted.
            Assert.Equal(30, info.TotalSize);
            Assert.Equal(["a.txt", "b.txt"], info.FilesInDirectory.Select(f => f.Name).Order());
        }
        finally
        {
            fremd.Dispose();
        }
    }

    [Fact]
    public async Task Ohne_Daten_oder_ohne_Pfad_gibt_es_keinen_Katalog()
    {
        Assert.Null(await DataInfo.CreateAsync(_tmp.Datei("leer.txt", 0)));
        _tmp.Datei("nurleer/a.txt", 0);
        _tmp.Datei("nurleer/sub/b.txt", 0);
        Assert.Null(await DataInfo.CreateAsync(Path.Combine(_tmp.Pfad, "nurleer")));
        Assert.Null(await DataInfo.CreateAsync(Path.Combine(_tmp.Pfad, "fehlt")));
        Assert.Null(await DataInfo.CreateAsync(""));
    }

    [Fact]
    public async Task Hash_und_Bloecke_geben_die_Bytes_der_Datei_wieder()
    {
        // With blocks of 1_024_000 bytes, 2_100_000 splits into 1_024_000 + 1_024_000 + 52_000.
        var gross = _tmp.Zufall("ordner/gross.bin", 2_100_000);
        var klein = _tmp.Zufall("ordner/klein.bin", 300);
        var info = (await DataInfo.CreateAsync(gross))!;

        await info.CreateHashAsync();
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(gross))), info.Hash);
        Assert.Equal(info.Hash, Hashes.GetFileHash(gross));

        var bloecke = new List<byte[]>();
        await foreach (var block in info.GetFileChunksAsync())
            bloecke.Add(block);
        Assert.Equal([1_024_000, 1_024_000, 52_000], bloecke.Select(b => b.Length));
        Assert.Equal(File.ReadAllBytes(gross), bloecke.SelectMany(b => b));

        var ordner = (await DataInfo.CreateAsync(Path.GetDirectoryName(gross)!))!;
        var alles = new List<byte>();
        await foreach (var block in ordner.GetFileChunksAsync())
            alles.AddRange(block);
        // A folder's blocks are its files' bytes joined in FilesInDirectory order; 2_100_000 + 300
        // = 2_100_300.
        Assert.Equal(ordner.FilesInDirectory.SelectMany(f => File.ReadAllBytes(f.SourcePath)), alles);
        Assert.Equal(2_100_300, alles.Count);
        // CreateHashAsync was not called on the folder catalog, so its Hash stays the empty
        // string.
        Assert.Equal("", ordner.Hash);
    }
}

public sealed class ZipTests : IDisposable
{
    private readonly TempOrdner _tmp = new();
    public void Dispose() => _tmp.Dispose();

    internal static async Task<List<(int Nummer, byte[] Daten)>> Bloecke(ZipChunker chunker)
    {
        var bloecke = new List<(int, byte[])>();
        await foreach (var block in chunker.ChunkZipAsync())
            bloecke.Add(block);
        return bloecke;
    }

    /// <summary>
    /// The entry names are sorted, so the comparison does not depend on the order of entries in the
    /// archive.
    /// </summary>
    internal static List<string> Eintraege(IEnumerable<byte> zip)
    {
        using var archiv = new ZipArchive(new MemoryStream(zip.ToArray()), ZipArchiveMode.Read);
        return archiv.Entries.Select(e => e.FullName).Order().ToList();
    }

    [Fact]
    public async Task Ordner_kommt_in_nummerierten_Bloecken_und_dann_minus_eins()
    {
        // 1_600_000 random bytes give a zip larger than one 1_024_000-byte block but smaller than
        // two, so the indices are 0, 1 and then -1 with no data.
        _tmp.Zufall("quelle/a.bin", 700_000);
        _tmp.Zufall("quelle/sub/b.bin", 900_000);
        using var chunker = new ZipChunker(Path.Combine(_tmp.Pfad, "quelle"));

        await chunker.InitializeAsync();
        var bloecke = await Bloecke(chunker);

        Assert.Equal([0, 1, -1], bloecke.Select(b => b.Nummer));
        Assert.Equal(1_024_000, bloecke[0].Daten.Length);
        Assert.Empty(bloecke[2].Daten);
        var zip = bloecke.SelectMany(b => b.Daten).ToList();
        // GetZipSize equals the bytes of all blocks together, because the end marker adds none.
        Assert.Equal(chunker.GetZipSize(), zip.Count);
        Assert.Equal(["a.bin", Path.Combine("sub", "b.bin")], Eintraege(zip));
    }

    [Fact]
    public async Task Vor_InitializeAsync_werfen_Groesse_und_Bloecke()
    {
        using var chunker = new ZipChunker(_tmp.Datei("a.txt", 5));
        Assert.Throws<InvalidOperationException>(() => chunker.GetZipSize());
        // The exception only shows up when the blocks are enumerated, which Bloecke does.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Bloecke(chunker));
    }

    [Fact]
    public async Task Gesperrte_Datei_landet_in_FailedFiles_der_Rest_wird_gepackt()
    {
        _tmp.Datei("quelle/frei.txt", 10);
        var gesperrt = _tmp.Datei("quelle/gesperrt.txt", 10);
        // An exclusive handle is held on the file while InitializeAsync runs.
        using var sperre = new FileStream(gesperrt, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        using var chunker = new ZipChunker(Path.Combine(_tmp.Pfad, "quelle"));

        await chunker.InitializeAsync();

        Assert.Equal([gesperrt], chunker.FailedFiles);
        Assert.Contains("frei.txt", Eintraege((await Bloecke(chunker)).SelectMany(b => b.Daten)));
    }

    [Fact]
    public async Task Lesefehler_in_der_Datei_hinterlaesst_keinen_Eintrag()
    {
        // Lesen ab Adresse 0 des eigenen Speichers scheitert mit einem E/A-Fehler.
        using var chunker = new ZipChunker("/proc/self/mem");

        await chunker.InitializeAsync();

        // A read that fails part way leaves no entry at all, not a truncated one.
        Assert.Equal(["/proc/self/mem"], chunker.FailedFiles);
        Assert.Empty(Eintraege((await Bloecke(chunker)).SelectMany(b => b.Daten)));
    }

    [Fact]
    public async Task UnzipAsync_legt_Dateien_und_Ordner_an_und_meldet_100_Prozent()
    {
        var zip = Path.Combine(_tmp.Pfad, "test.zip");
        using (var archiv = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var schreiber = new StreamWriter(archiv.CreateEntry("a.txt").Open())) schreiber.Write("hallo");
            using (var schreiber = new StreamWriter(archiv.CreateEntry("sub/b.txt").Open())) schreiber.Write("welt!!");
            archiv.CreateEntry("leer/");
        }
        var ziel = Path.Combine(_tmp.Pfad, "ziel");
        var fortschritt = new Mitschrift<ZipHelper.ZipProgress>();

        await ZipHelper.UnzipAsync(zip, ziel, fortschritt);

        Assert.Equal("hallo", File.ReadAllText(Path.Combine(ziel, "a.txt")));
        Assert.Equal("welt!!", File.ReadAllText(Path.Combine(ziel, "sub", "b.txt")));
        Assert.True(Directory.Exists(Path.Combine(ziel, "leer")));
        Assert.Equal(100, fortschritt.Werte[^1].PercentComplete);
        // 11 = 5 bytes of "hallo" + 6 bytes of "welt!!".
        Assert.Equal(11, fortschritt.Werte[^1].ExtractedBytes);

        // Unzip blockiert einen Thread, dessen Kontext nichts mehr ausführt, solange er wartet.
        var zweitesZiel = Path.Combine(_tmp.Pfad, "ziel2");
        // The thread's context never runs posted work. If Unzip waited on a continuation posted
        // there, Join would time out.
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new BlockierterKontext());
            ZipHelper.Unzip(zip, zweitesZiel);
        }) { IsBackground = true };
        thread.Start();
        Assert.True(thread.Join(Netz.Frist));
        Assert.Equal("welt!!", File.ReadAllText(Path.Combine(zweitesZiel, "sub", "b.txt")));
    }

    /// <summary>Wie ein blockierter UI-Thread: Eingereihtes läuft nie.</summary>
    private sealed class BlockierterKontext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) { }
    }

    [Fact]
    public async Task UnzipAsync_weist_Wege_nach_draussen_und_fehlende_Archive_ab()
    {
        var zip = Path.Combine(_tmp.Pfad, "boese.zip");
        using (var archiv = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var schreiber = new StreamWriter(archiv.CreateEntry("../x").Open())) schreiber.Write("x");
        var ziel = Path.Combine(_tmp.Pfad, "ziel");

        await Assert.ThrowsAsync<IOException>(() => ZipHelper.UnzipAsync(zip, ziel));
        // Nothing is written outside the target before the exception.
        Assert.False(File.Exists(Path.Combine(_tmp.Pfad, "x")));

        await Assert.ThrowsAsync<FileNotFoundException>(() => ZipHelper.UnzipAsync(Path.Combine(_tmp.Pfad, "fehlt.zip"), ziel));
    }
}

public sealed class UploadTests : IDisposable
{
    private readonly TempOrdner _tmp = new();
    private readonly UploadData _upload = new(NullLogger.Instance);
    private readonly List<(object Zustand, DataInfo Info, int Nummer, byte[] Daten)> _gesendet = new();
    public void Dispose() => _tmp.Dispose();

    private string Quelle()
    {
        // 1_500_000 + 100 = 1_500_100, the TotalSize checked below. The random file pushes the zip
        // past one block.
        _tmp.Zufall("quelle/a.bin", 1_500_000);
        _tmp.Datei("quelle/sub/b.txt", 100);
        return Path.Combine(_tmp.Pfad, "quelle");
    }

    private Task<bool> Sende(object zustand, DataInfo info, int nummer, byte[] daten)
    {
        _gesendet.Add((zustand, info, nummer, daten.ToArray()));
        return Task.FromResult(true);
    }

    private void PruefeVollstaendig(object zustand, string quelle)
    {
        Assert.Equal([0, 1, -1], _gesendet.Select(g => g.Nummer));
        // The state passed in (client list, MAC, exam name, list) reaches every send unchanged.
        Assert.All(_gesendet, g => Assert.Same(zustand, g.Zustand));
        Assert.All(_gesendet, g => Assert.Same(_gesendet[0].Info, g.Info));
        Assert.Equal(quelle, _gesendet[0].Info.SourcePath);
        Assert.Equal(1_500_100, _gesendet[0].Info.TotalSize);
        Assert.Equal(["a.bin", Path.Combine("sub", "b.txt")], ZipTests.Eintraege(_gesendet.SelectMany(g => g.Daten)));
        _gesendet.Clear();
    }

    [Fact]
    public async Task Uploads_geben_ihren_Zustand_den_Katalog_und_alle_Bloecke_weiter()
    {
        var quelle = Quelle();
        var clients = new List<string> { "mac1" };
        var dataInfos = new List<DataInfo>();

        // The first callback is the space check; true lets the upload go ahead.
        await _upload.UploadDistributionToServerAsync(clients, quelle, _ => Task.FromResult(true),
            (info, nummer, daten, ziele) => Sende(ziele, info, nummer, daten));
        PruefeVollstaendig(clients, quelle);

        await _upload.UploadDistributionToClientAsync("mac2", quelle, (_, _) => Task.FromResult(true),
            (info, nummer, daten, mac) => Sende(mac, info, nummer, daten));
        PruefeVollstaendig("mac2", quelle);

        await _upload.UploadExamDataToServerAsync("Mathe", quelle, _ => Task.FromResult(true),
            (name, info, nummer, daten) => Sende(name, info, nummer, daten));
        PruefeVollstaendig("Mathe", quelle);

        await _upload.UploadAdditionalExamDataToServerAsync("Physik", true, dataInfos, quelle, _ => Task.FromResult(true),
            (name, ordner, infos, info, nummer, daten) =>
            {
                Assert.True(ordner);
                return Sende(infos, info, nummer, daten);
            });
        PruefeVollstaendig(dataInfos, quelle);
    }

    [Fact]
    public async Task Ohne_Platz_oder_ohne_Pfad_wird_nichts_gesendet()
    {
        var quelle = Quelle();
        DataInfo? ohnePlatz = null;
        string? fehlt = null;
        _upload.NoSpaceLeftAtTargetEvent += info => ohnePlatz = info;
        _upload.PathNotExistingEvent += pfad => fehlt = pfad;

        // When the space check returns false, the event receives the catalog and no block is sent.
        await _upload.UploadDistributionToClientAsync("mac", quelle, (_, _) => Task.FromResult(false),
            (info, nummer, daten, mac) => Sende(mac, info, nummer, daten));
        Assert.Equal(quelle, ohnePlatz?.SourcePath);

        var gibtsNicht = Path.Combine(_tmp.Pfad, "fehlt");
        await _upload.UploadExamDataToServerAsync("Mathe", gibtsNicht, _ => Task.FromResult(true),
            (name, info, nummer, daten) => Sende(name, info, nummer, daten));
        Assert.Equal(gibtsNicht, fehlt);
        Assert.Empty(_gesendet);
    }

    [Fact]
    public async Task Ein_nicht_gesendeter_Block_beendet_den_Upload()
    {
        var quelle = Quelle();
        var nummern = new List<int>();

        // A block that is not sent ends the upload after block 0. No end signal follows.
        await _upload.UploadDistributionToServerAsync(["mac"], quelle, _ => Task.FromResult(true),
            (info, nummer, daten, ziele) => { nummern.Add(nummer); return Task.FromResult(false); });

        Assert.Equal([0], nummern);
    }

    [Fact]
    public async Task Rohes_Zip_geht_in_Bloecken_und_dann_minus_eins()
    {
        // The raw zip is sent as it is: 2_500_000 = 1_024_000 + 1_024_000 + 452_000 gives blocks
        // 0, 1, 2 and then -1.
        var zip = _tmp.Zufall("paket.zip", 2_500_000);
        var original = new DataInfo { Name = "original" };

        await _upload.UploadRawZipToClientAsync("mac", zip, original, (_, _) => Task.FromResult(true),
            (info, nummer, daten, mac) => Sende(mac, info, nummer, daten));

        Assert.Equal([0, 1, 2, -1], _gesendet.Select(g => g.Nummer));
        Assert.All(_gesendet, g => Assert.Same(original, g.Info));
        Assert.Equal(File.ReadAllBytes(zip), _gesendet.SelectMany(g => g.Daten));
    }

    [Fact]
    public async Task Ungelesene_Datei_stoppt_Ergebnisse_aber_nicht_das_Einsammeln()
    {
        var quelle = Quelle();
        using var sperre = new FileStream(Path.Combine(quelle, "sub", "b.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        IReadOnlyList<string>? uebersprungen = null;
        _upload.FilesSkippedEvent += dateien => uebersprungen = dateien;

        // Results upload sends nothing when one file cannot be read. Collecting skips that file,
        // reports it through FilesSkippedEvent and sends the rest.
        Assert.False(await _upload.UploadExamResultsFilesToServerAsync("mac", quelle,
            (mac, info, nummer, daten) => Sende(mac, info, nummer, daten)));
        Assert.Empty(_gesendet);

        uebersprungen = null;
        Assert.True(await _upload.UploadCollectedFilesToServerAsync("mac", quelle,
            (mac, info, nummer, daten) => Sende(mac, info, nummer, daten)));
        Assert.Equal([Path.Combine(quelle, "sub", "b.txt")], uebersprungen);
        Assert.Equal([0, 1, -1], _gesendet.Select(g => g.Nummer));
    }
}

public sealed class EinsammelTests : IDisposable
{
    private readonly TempOrdner _tmp = new();
    public void Dispose() => _tmp.Dispose();

    private sealed class Sender(bool quittieren) : IEinsammelSender
    {
        public List<int> Bloecke { get; } = new();
        public int EndeSignale { get; private set; }

        public Task<bool> SendeBlockAsync(string consoleMac, DataInfo dataInfo, int chunkIndex, byte[] daten)
        {
            Bloecke.Add(chunkIndex);
            return Task.FromResult(quittieren);
        }

        public Task SendeEndeSignalAsync(string consoleMac, DataInfo dataInfo)
        {
            EndeSignale++;
            return Task.CompletedTask;
        }
    }

    [Theory]
    [InlineData(true, true, new[] { 0, 1 })]
    [InlineData(false, false, new[] { 0 })]
    public async Task Ende_Signal_geht_genau_einmal_hinaus(bool quittieren, bool erwartet, int[] bloecke)
    {
        _tmp.Zufall("abgabe/a.bin", 1_500_000);
        var sender = new Sender(quittieren);
        var uebertragung = new EinsammelUebertragung(sender, NullLogger.Instance);

        Assert.Equal(erwartet, await uebertragung.UebertrageAsync("mac", Path.Combine(_tmp.Pfad, "abgabe")));

        Assert.Equal(bloecke, sender.Bloecke);
        Assert.Equal(1, sender.EndeSignale);
        Assert.True(uebertragung.EndeSignalGesendet);
    }

    [Fact]
    public async Task Ordner_ohne_Daten_sendet_nur_das_Ende_Signal()
    {
        // A folder with only empty files sends no block and returns false, but still sends the end
        // signal.
        _tmp.Datei("abgabe/leer.txt", 0);
        var sender = new Sender(true);

        Assert.False(await new EinsammelUebertragung(sender, NullLogger.Instance).UebertrageAsync("mac", Path.Combine(_tmp.Pfad, "abgabe")));

        Assert.Empty(sender.Bloecke);
        Assert.Equal(1, sender.EndeSignale);
    }
}

public sealed class LinkTests : IDisposable
{
    private readonly TempOrdner _tmp = new();
    public void Dispose() => _tmp.Dispose();

    [Fact]
    public void Links_werden_weder_betreten_noch_gelistet()
    {
        var basis = _tmp.Unterordner("basis");
        var aussen = _tmp.Datei("aussen/x.txt", 1);
        _tmp.Datei("basis/sub/echt.txt", 1);
        var ordnerLink = Path.Combine(basis, "ordnerlink");
        var dateiLink = Path.Combine(basis, "dateilink.txt");
        Directory.CreateSymbolicLink(ordnerLink, Path.GetDirectoryName(aussen)!);
        File.CreateSymbolicLink(dateiLink, aussen);

        Assert.Equal([Path.Combine(basis, "sub", "echt.txt")], SichereDateiAufzaehlung.DateienRekursivOhneLinks(basis));
        // The folder link appears in the folder list but is not entered.
        Assert.Equal([ordnerLink, Path.Combine(basis, "sub")], SichereDateiAufzaehlung.OrdnerRekursivOhneLinksZuBetreten(basis).Order());

        Assert.True(SichereDateiAufzaehlung.IstLink(ordnerLink));
        Assert.True(SichereDateiAufzaehlung.IstLink(dateiLink));
        Assert.False(SichereDateiAufzaehlung.IstLink(Path.Combine(basis, "sub")));
        // A missing path is not a link and does not throw.
        Assert.False(SichereDateiAufzaehlung.IstLink(Path.Combine(basis, "fehlt")));

        // A path outside basis counts as true. basis itself counts as false.
        Assert.True(SichereDateiAufzaehlung.FuehrtUeberLink(basis, aussen));
        Assert.True(SichereDateiAufzaehlung.FuehrtUeberLink(basis, Path.Combine(ordnerLink, "x.txt")));
        Assert.False(SichereDateiAufzaehlung.FuehrtUeberLink(basis, Path.Combine(basis, "sub", "echt.txt")));
        Assert.False(SichereDateiAufzaehlung.FuehrtUeberLink(basis, basis));
    }

    [Fact]
    public void Abgabe_Wurzel_wird_ohne_Windows_nur_angelegt()
    {
        var rechte = new WindowsAbgabeWurzelRechte(NullLogger<WindowsAbgabeWurzelRechte>.Instance);
        var wurzel = Path.Combine(_tmp.Pfad, "abgabe");

        Assert.Equal(AbgabeWurzelErgebnis.OhneSollAngelegt, rechte.LegeAnOderSetze(wurzel));
        Assert.True(Directory.Exists(wurzel));
        Assert.Equal(AbgabeWurzelErgebnis.Vorhanden, rechte.LegeAnFallsFehlt(wurzel));
        Assert.Equal(AbgabeWurzelErgebnis.OhneSollAngelegt, rechte.LegeAnFallsFehlt(Path.Combine(_tmp.Pfad, "neu")));
    }
}
