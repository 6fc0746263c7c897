using DataTransferLibrary;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SharedLibrary;

namespace LibraryTests;

public sealed class AbgabeTests : IDisposable
{
    private readonly TempOrdner _tmp = new();
    public void Dispose() => _tmp.Dispose();

    [Fact]
    public void Snapshot_listet_Ordner_vor_ihren_Dateien_und_zaehlt_nur_Dateien()
    {
        _tmp.Datei("a.txt", 10);
        _tmp.Datei("~$sperre.docx", 5);
        _tmp.Datei("$temp.txt", 3);
        _tmp.Datei("sub/b.txt", 20);
        _tmp.Datei("sub/deep/c.txt", 30);
        _tmp.Datei("$system/d.txt", 40);
        _tmp.Datei("~$x/e.txt", 50);

        var snapshot = AbgabeFileInfo.CreateSnapshot(_tmp.Pfad);

        // Each folder comes before its files, depth first. Names starting with "~$" or "$" are
        // skipped, and for folders so is their content.
        Assert.Equal(
            [("sub", 0, true), (Path.Combine("sub", "deep"), 1, true), (Path.Combine("sub", "deep", "c.txt"), 2, false),
             (Path.Combine("sub", "b.txt"), 1, false), ("a.txt", 0, false)],
            snapshot.Files.Select(f => (f.RelativePath, f.Depth, f.IsDirectory)));
        // Only files count: 3 files with 10 + 20 + 30 = 60 bytes. The depth starts at 0 for the
        // top level.
        Assert.Equal(3, snapshot.FileCount);
        Assert.Equal(60, snapshot.TotalSize);
        Assert.Equal(".txt", snapshot.Files[^1].Extension);

        // A missing folder gives an empty snapshot rather than an exception.
        var leer = AbgabeFileInfo.CreateSnapshot(Path.Combine(_tmp.Pfad, "fehlt"));
        Assert.Empty(leer.Files);
        Assert.Equal((0, 0L), (leer.FileCount, leer.TotalSize));
    }

    [Fact]
    public async Task Download_Antwort_ohne_Uebertragung()
    {
        Assert.Equal(-1, AbgabeDownloadSignal.Ende);
        Assert.True(AbgabeDownloadSignal.IstNichtVorhanden(await AbgabeDownloadSignal.AntwortOhneUebertragungAsync(Path.Combine(_tmp.Pfad, "fehlt"))));

        var leereDatei = await AbgabeDownloadSignal.AntwortOhneUebertragungAsync(_tmp.Datei("leer.txt", 0));
        Assert.True(AbgabeDownloadSignal.IstLeer(leereDatei));
        Assert.Equal(("leer.txt", false), (leereDatei!.Name, leereDatei.IsFolder));

        _tmp.Datei("abgabe/a.txt", 0);
        _tmp.Datei("abgabe/sub/b.txt", 0);
        // The trailing separator still yields the name "abgabe" and IsFolder.
        var leererOrdner = await AbgabeDownloadSignal.AntwortOhneUebertragungAsync(Path.Combine(_tmp.Pfad, "abgabe") + Path.DirectorySeparatorChar);
        Assert.True(AbgabeDownloadSignal.IstLeer(leererOrdner));
        Assert.Equal(("abgabe", true), (leererOrdner!.Name, leererOrdner.IsFolder));

        _tmp.Datei("abgabe/sub/c.txt", 1);
        // One non-empty file means a real transfer is needed, so there is no ready answer.
        Assert.Null(await AbgabeDownloadSignal.AntwortOhneUebertragungAsync(Path.Combine(_tmp.Pfad, "abgabe")));
    }
}

public sealed class KopierTests : IDisposable
{
    private readonly TempOrdner _tmp = new();
    public void Dispose() => _tmp.Dispose();

    private string Quelle()
    {
        _tmp.Datei("quelle/a.txt", 10, 1);
        _tmp.Datei("quelle/sub/b.txt", 20, 2);
        _tmp.Datei("quelle/~$c.docx", 5);
        return Path.Combine(_tmp.Pfad, "quelle");
    }

    [Fact]
    public async Task CopyDirectoryAsync_kopiert_prueft_und_laesst_Temporaeres_und_Links_aus()
    {
        var quelle = Quelle();
        File.CreateSymbolicLink(Path.Combine(quelle, "link.txt"), Path.Combine(quelle, "a.txt"));
        Directory.CreateSymbolicLink(Path.Combine(quelle, "ordnerlink"), Path.Combine(quelle, "sub"));
        var ziel = Path.Combine(_tmp.Pfad, "ziel");

        // Temporary "~$" files and both links are left out of the copy.
        Assert.True(await DirectoryCopyHelper.CopyDirectoryAsync(true, quelle, ziel, NullLogger.Instance));

        Assert.Equal(File.ReadAllBytes(Path.Combine(quelle, "sub", "b.txt")), File.ReadAllBytes(Path.Combine(ziel, "sub", "b.txt")));
        Assert.Equal(["a.txt", Path.Combine("sub", "b.txt")],
            Directory.EnumerateFiles(ziel, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(ziel, f)).Order());
        Assert.False(Directory.Exists(Path.Combine(ziel, "ordnerlink")));

        File.WriteAllText(Path.Combine(ziel, "extra.txt"), "x");
        // An extra file in the target makes the check after copying fail.
        Assert.False(await DirectoryCopyHelper.CopyDirectoryAsync(true, quelle, ziel, NullLogger.Instance));
    }

    [Fact]
    public async Task KopiereFehlendeAsync_kopiert_nur_Fehlendes()
    {
        var quelle = Quelle();
        _tmp.Datei("fremd/geheim.txt", 7);
        Directory.CreateSymbolicLink(Path.Combine(quelle, "ordnerlink"), Path.Combine(_tmp.Pfad, "fremd"));
        File.CreateSymbolicLink(Path.Combine(quelle, "link.txt"), Path.Combine(_tmp.Pfad, "fremd", "geheim.txt"));
        var ziel = _tmp.Unterordner("ziel");
        // A file already in the target is kept, not overwritten.
        File.WriteAllText(Path.Combine(ziel, "a.txt"), "eigene Fassung");

        var ergebnis = await DirectoryCopyHelper.KopiereFehlendeAsync(quelle, ziel, NullLogger.Instance);

        Assert.Equal(new DirectoryCopyHelper.KopierErgebnis(1, 1, 0), ergebnis);
        Assert.Equal("eigene Fassung", File.ReadAllText(Path.Combine(ziel, "a.txt")));
        Assert.Equal(20, new FileInfo(Path.Combine(ziel, "sub", "b.txt")).Length);
        Assert.False(File.Exists(Path.Combine(ziel, "~$c.docx")));
        Assert.False(Directory.Exists(Path.Combine(ziel, "ordnerlink")));
        Assert.False(File.Exists(Path.Combine(ziel, "link.txt")));
    }
}

public sealed class OrdnerHilfenTests : IDisposable
{
    private readonly TempOrdner _tmp = new();
    public void Dispose() => _tmp.Dispose();

    [Fact]
    public void Schreibrecht_Leere_und_Groesse()
    {
        Assert.True(FileSystemHelper.HasWriteAccess(_tmp.Pfad, out var keinFehler));
        // On success the error text is empty, and the check leaves nothing behind in the folder.
        Assert.Equal("", keinFehler);
        Assert.Empty(Directory.EnumerateFileSystemEntries(_tmp.Pfad));
        Assert.False(FileSystemHelper.HasWriteAccess(Path.Combine(_tmp.Pfad, "fehlt"), out var fehler));
        Assert.Equal("Der Pfad existiert nicht!", fehler);

        Assert.True(FileSystemHelper.IsDirectoryEmpty(_tmp.Pfad));
        _tmp.Unterordner("leer");
        // An empty subfolder is enough to make the folder count as not empty.
        Assert.False(FileSystemHelper.IsDirectoryEmpty(_tmp.Pfad));

        _tmp.Datei("a.txt", 10);
        _tmp.Datei("sub/tief/b.txt", 25);
        // The size includes files in subfolders: 10 + 25 = 35. A missing folder gives 0.
        Assert.Equal(35, FileSystemHelper.GetFolderSize(_tmp.Pfad));
        Assert.Equal(0, FileSystemHelper.GetFolderSize(Path.Combine(_tmp.Pfad, "fehlt")));
    }

    [Fact]
    public async Task Kopieren_und_Loeschen_mit_Rueckfall()
    {
        _tmp.Datei("quelle/a.txt", 10);
        var schreibgeschuetzt = _tmp.Datei("quelle/sub/b.txt", 20);
        _tmp.Unterordner("quelle/leer");
        // The read-only file is copied, and the deletion still removes it. Deleting a folder that
        // no longer exists also returns true.
        File.SetAttributes(schreibgeschuetzt, FileAttributes.ReadOnly);
        var ziel = Path.Combine(_tmp.Pfad, "ziel");

        await FileSystemHelper.CopyDirectoryAsync(Path.Combine(_tmp.Pfad, "quelle"), ziel);
        Assert.Equal(20, new FileInfo(Path.Combine(ziel, "sub", "b.txt")).Length);
        Assert.True(Directory.Exists(Path.Combine(ziel, "leer")));

        Assert.True(FileSystemHelper.LoescheOrdnerMitRueckfall(Path.Combine(_tmp.Pfad, "quelle"), NullLogger.Instance));
        Assert.False(Directory.Exists(Path.Combine(_tmp.Pfad, "quelle")));
        Assert.True(FileSystemHelper.LoescheOrdnerMitRueckfall(Path.Combine(_tmp.Pfad, "quelle"), NullLogger.Instance));
    }

    [Fact]
    public void Geschuetzte_Ordner_bekommen_ohne_Windows_Modus_700()
    {
        var system = Path.Combine(_tmp.Pfad, "system");
        var abgabe = Path.Combine(_tmp.Pfad, "abgabe");

        Assert.Null(FileSystemHelper.CreateSystemAndAdminOnlyDirectory(system));
        Assert.Null(FileSystemHelper.CreateUserWritableDirectory(abgabe));

        // Without Windows, both helpers return null and set mode 700, so only the owner may read,
        // write and enter.
        var nurBesitzer = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        Assert.Equal(nurBesitzer, File.GetUnixFileMode(system));
        Assert.Equal(nurBesitzer, File.GetUnixFileMode(abgabe));
    }

    [Fact]
    public void CleanProfileFolder_behaelt_NTUSER_DAT_und_AppData()
    {
        _tmp.Datei("ntuser.dat", 1);
        _tmp.Datei("notizen.txt", 1);
        _tmp.Datei("AppData/Local/x.txt", 1);
        _tmp.Datei("Desktop/y.txt", 1);

        // Only ntuser.dat and AppData, with its content, survive. A missing folder throws.
        FileSystemHelper.CleanProfileFolder(_tmp.Pfad, NullLogger.Instance);

        Assert.Equal(["AppData", "ntuser.dat"], Directory.EnumerateFileSystemEntries(_tmp.Pfad).Select(Path.GetFileName).Order());
        Assert.True(File.Exists(Path.Combine(_tmp.Pfad, "AppData", "Local", "x.txt")));
        Assert.Throws<DirectoryNotFoundException>(() => FileSystemHelper.CleanProfileFolder(Path.Combine(_tmp.Pfad, "fehlt"), NullLogger.Instance));
    }

    [Fact]
    public void LogDirectorySize_meldet_Groesse_und_Unterordner_der_ersten_Ebene()
    {
        _tmp.Datei("a.txt", 1000);
        _tmp.Datei("eins/b.txt", 1048);
        _tmp.Datei("eins/tief/c.txt", 2048);
        _tmp.Unterordner("zwei");
        var logger = new ListLogger();

        DirectoryInfoService.LogDirectorySize(logger, _tmp.Pfad);
        DirectoryInfoService.LogDirectorySize(logger, Path.Combine(_tmp.Pfad, "fehlt"));

        Assert.Equal(LogLevel.Information, logger.Eintraege[0].Stufe);
        // 1000 + 1048 + 2048 = 4096 bytes = 4.00 KB. The expected text uses the current culture's
        // decimal separator, as the log does.
        Assert.Contains($"Größe: {4.0:F2} KB", logger.Eintraege[0].Text);
        // Only "eins" and "zwei" count; "tief" lies one level deeper.
        Assert.Contains("Unterordner (1. Ebene): 2", logger.Eintraege[0].Text);
        Assert.Equal(LogLevel.Warning, logger.Eintraege[1].Stufe);
        Assert.Contains("fehlt", logger.Eintraege[1].Text);
    }
}

public class KonsolenNutzerTests
{
    private sealed class Quelle(Func<QuellenAntwort> antwort) : IKonsolenNutzerQuelle
    {
        public int Aufrufe;
        public QuellenAntwort Lies() { Aufrufe++; return antwort(); }
    }

    private sealed class Profil : IProfilPruefung
    {
        public bool Geladen;
        public bool HiveGeladen(string sid) => Geladen;
    }

    /// <summary>
    /// The frequency is ticks per second, so timestamps are ticks. Time moves only through Vor.
    /// </summary>
    private sealed class Uhr : TimeProvider
    {
        public long Jetzt;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => Jetzt;
        public void Vor(TimeSpan dauer) => Jetzt += dauer.Ticks;
    }

    private static readonly KonsolenNutzer Anna = new(1, @"SCHULE\anna.langer-name-ueber-zwanzig", "anna.langer-name-ueber-zwanzig", "S-1-5-21-1", KonsolenNutzerQuelle.Sitzungstoken);

    private static KonsolenNutzerErmittlung Ermittlung(Quelle token, Quelle wmi, Profil? profil = null, ListLogger? logger = null, Uhr? uhr = null) =>
        new(token, wmi, profil ?? new Profil { Geladen = true }, logger ?? new ListLogger(), uhr, aktion => Task.CompletedTask);

    [Fact]
    public void Token_Nutzer_wird_geliefert_und_niemand_fragt_kein_WMI()
    {
        // WMI throws if it is asked, so these calls show the token source alone decides, even when
        // nobody is logged on.
        var wmi = new Quelle(() => throw new InvalidOperationException());
        Assert.Same(Anna, Ermittlung(new Quelle(() => QuellenAntwort.Angemeldet(Anna)), wmi).Ermittle());
        Assert.Equal("S-1-5-21-1", Ermittlung(new Quelle(() => QuellenAntwort.Angemeldet(Anna)), wmi).ErmittleSid());

        Assert.Null(Ermittlung(new Quelle(QuellenAntwort.Niemand), wmi).Ermittle());
        Assert.Equal(0, wmi.Aufrufe);
    }

    [Fact]
    public void Scheiterndes_Token_faellt_auf_WMI_zurueck_und_behaelt_seine_SID()
    {
        var wmiNutzer = new KonsolenNutzer(1, @"SCHULE\anna.langer-name-u", "anna.langer-name-u", null, KonsolenNutzerQuelle.Wmi);
        var logger = new ListLogger();
        // The token source fails but supplies the SID. The WMI user takes that SID, and the
        // warning appears once across two calls.
        var ermittlung = Ermittlung(new Quelle(() => QuellenAntwort.Fehler(1314, 1, "S-1-5-21-1")),
            new Quelle(() => QuellenAntwort.Angemeldet(wmiNutzer)), logger: logger);

        var nutzer = ermittlung.Ermittle();
        ermittlung.Ermittle();

        Assert.Equal((wmiNutzer.Konto, "S-1-5-21-1", KonsolenNutzerQuelle.Wmi), (nutzer!.Konto, nutzer.Sid, nutzer.Quelle));
        Assert.Single(logger.Eintraege, e => e.Stufe == LogLevel.Warning && e.Text.Contains("1314"));
    }

    [Fact]
    public void Mit_geladenem_Profil_erst_wenn_es_geladen_ist_oder_30_s_vergangen_sind()
    {
        var profil = new Profil();
        var uhr = new Uhr();
        var ermittlung = Ermittlung(new Quelle(() => QuellenAntwort.Angemeldet(Anna)), new Quelle(QuellenAntwort.Niemand), profil, uhr: uhr);

        Assert.Null(ermittlung.ErmittleMitGeladenemProfil());
        uhr.Vor(TimeSpan.FromSeconds(10));
        Assert.Null(ermittlung.ErmittleMitGeladenemProfil());
        // Ermittle does not wait for the profile; only the profile-bound calls return null.
        Assert.Same(Anna, ermittlung.Ermittle());
        profil.Geladen = true;
        Assert.Same(Anna, ermittlung.ErmittleMitGeladenemProfil());

        profil.Geladen = false;
        var zweite = Ermittlung(new Quelle(() => QuellenAntwort.Angemeldet(Anna)), new Quelle(QuellenAntwort.Niemand), profil, uhr: uhr);
        // The 30 s count from this instance's start, not from clock zero. At 39 s on the shared
        // clock, ErmittleSid still gets null.
        Assert.Null(zweite.ErmittleMitGeladenemProfil());
        uhr.Vor(TimeSpan.FromSeconds(29));
        Assert.Null(zweite.ErmittleSid());
        uhr.Vor(TimeSpan.FromSeconds(1));
        Assert.Same(Anna, zweite.ErmittleMitGeladenemProfil());
    }

    [Theory]
    [InlineData(@"DOM\anna", "anna")]
    [InlineData(@"DOM\", @"DOM\")]
    [InlineData("anna", "anna")]
    [InlineData("", "")]
    public void NameOhneDomaene(string konto, string name) => Assert.Equal(name, KonsolenNutzer.NameOhneDomaene(konto));
}

public class NutzlastPfadTests
{
    [Theory]
    [InlineData("bericht.docx", true)]
    [InlineData(".a", true)]
    [InlineData("a/b", false)]
    [InlineData(@"a\b", false)]
    [InlineData("a\nb", false)]
    [InlineData("C:x", false)]
    [InlineData(".", false)]
    [InlineData("..", false)]
    [InlineData(" . ", false)]
    [InlineData("", false)]
    public void IstEinfacherName(string name, bool erwartet) => Assert.Equal(erwartet, NutzlastPfad.IstEinfacherName(name));

    [Fact]
    public void Unterordner_nur_ohne_Weg_hinaus()
    {
        var basis = Path.Combine(Path.GetTempPath(), "vorlagen");

        Assert.True(NutzlastPfad.TryUnterOrdner(basis, "mathe.json", out var voll));
        Assert.Equal(Path.Combine(basis, "mathe.json"), voll);
        // A sibling folder whose name starts with the base name must not pass.
        Assert.False(NutzlastPfad.TryUnterOrdner(basis, "../vorlagen-boese", out _));
        Assert.False(NutzlastPfad.TryUnterOrdner(basis, "..", out _));

        Assert.True(NutzlastPfad.TryRelativUnterOrdner(basis, "klasse/mathe.json", out var tief));
        Assert.Equal(Path.Combine(basis, "klasse", "mathe.json"), tief);
        Assert.False(NutzlastPfad.TryRelativUnterOrdner(basis, "../vorlagen-boese/x.json", out _));
        Assert.False(NutzlastPfad.TryRelativUnterOrdner(basis, "a//b", out _));
        Assert.False(NutzlastPfad.TryRelativUnterOrdner(basis, "/etc/passwd", out _));
        Assert.False(NutzlastPfad.TryRelativUnterOrdner(basis, "", out _));
    }

    [Fact]
    public void FuersProtokoll_kuerzt_und_ersetzt_Steuerzeichen()
    {
        // Control characters become "?", text is cut to 120 characters, and null becomes "(leer)".
        Assert.Equal("a?b?", NutzlastPfad.FuersProtokoll("a\nb\r"));
        Assert.Equal(new string('x', 120), NutzlastPfad.FuersProtokoll(new string('x', 200)));
        Assert.Equal("(leer)", NutzlastPfad.FuersProtokoll(null));
    }
}

public class PeriodicJobTests
{
    [Fact]
    public async Task Laeuft_nach_jedem_Intervall_uebersteht_Fehler_und_endet_mit_Stop()
    {
        int laeufe = 0;
        var logger = new ListLogger();
        using var job = new PeriodicJob(TimeSpan.FromMilliseconds(20), _ =>
        {
            // The first run throws. The job logs an error and keeps running.
            if (Interlocked.Increment(ref laeufe) == 1)
                throw new InvalidOperationException("erster Lauf scheitert");
            return Task.CompletedTask;
        }, logger);

        job.Start();
        // A second Start only logs a warning and does not start a second loop.
        job.Start();
        await Netz.Bis(() => Volatile.Read(ref laeufe) >= 3);
        job.Stop();
        // A run that is still in progress may finish here. After that the count must stay the same
        // for 200 ms.
        await Task.Delay(100);
        int nachStop = Volatile.Read(ref laeufe);
        await Task.Delay(200);

        Assert.True(nachStop >= 3);
        Assert.Equal(nachStop, Volatile.Read(ref laeufe));
        lock (logger.Eintraege)
        {
            Assert.Contains(logger.Eintraege, e => e.Stufe == LogLevel.Warning && e.Text.Contains("läuft aber bereits"));
            Assert.Contains(logger.Eintraege, e => e.Stufe == LogLevel.Error);
        }
    }

    [Fact]
    public async Task Erster_Lauf_erst_nach_einem_Intervall()
    {
        int laeufe = 0;
        // The first run comes only after a full interval, so nothing runs within 200 ms.
        using var job = new PeriodicJob(TimeSpan.FromSeconds(30), _ => { laeufe++; return Task.CompletedTask; }, NullLogger.Instance);
        job.Start();
        await Task.Delay(200);
        Assert.Equal(0, laeufe);
    }
}
