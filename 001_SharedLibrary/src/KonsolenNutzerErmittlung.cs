using Microsoft.Extensions.Logging;

namespace SharedLibrary;

/// <summary>
/// Antwort einer einzelnen Quelle für den Konsolennutzer.
/// </summary>
public enum QuellenStatus
{
    /// <summary>Die Quelle nennt einen angemeldeten Nutzer.</summary>
    Angemeldet,
    /// <summary>Die Quelle kennt keinen angemeldeten Nutzer.</summary>
    NiemandAngemeldet,
    /// <summary>Die Quelle ist derzeit nicht benutzbar; eine andere wird gefragt.</summary>
    Fehler
}

/// <summary>
/// Herkunft der Antwort einer Quelle für den Konsolennutzer.
/// </summary>
public enum KonsolenNutzerQuelle
{
    /// <summary>Das Token der Konsolensitzung.</summary>
    Sitzungstoken,
    /// <summary>Die Windows-Verwaltungsschnittstelle.</summary>
    Wmi
}

/// <summary>
/// Antwort einer einzelnen Quelle für den Konsolennutzer.
/// </summary>
/// <param name="Status">Ergebnis der Abfrage.</param>
/// <param name="Nutzer">Konsolennutzer, sofern angemeldet; sonst <see langword="null"/>.</param>
/// <param name="Fehlercode">Fehlercode der Quelle; bei <see cref="QuellenStatus.Angemeldet"/> 0.</param>
/// <param name="Sitzung">Bekannte Sitzung; kann gesetzt sein, auch wenn die Bestimmung des Nutzers scheitert.</param>
/// <param name="Sid">Aus dem Sitzungstoken abgelesene SID; kann gesetzt sein, auch wenn die Übersetzung zum Kontonamen scheitert.</param>
/// <param name="Ausnahme">Ausgelöste Ausnahme, sofern vorhanden.</param>
public readonly record struct QuellenAntwort(
    QuellenStatus Status,
    KonsolenNutzer? Nutzer,
    int Fehlercode,
    uint? Sitzung,
    string? Sid,
    Exception? Ausnahme)
{
    /// <summary>
    /// The session and SID are copied from the user, so a logged-in answer always carries both the
    /// session and the SID the user has.
    /// </summary>
    public static QuellenAntwort Angemeldet(KonsolenNutzer nutzer) =>
        new(QuellenStatus.Angemeldet, nutzer, 0, nutzer.Sitzung, nutzer.Sid, null);

    public static QuellenAntwort Niemand() =>
        new(QuellenStatus.NiemandAngemeldet, null, 0, null, null, null);

    /// <summary>
    /// Session and SID may be set even when this reports an error; the fallback uses them to wait
    /// for the profile before asking WMI.
    /// </summary>
    public static QuellenAntwort Fehler(int code, uint? sitzung = null, string? sid = null, Exception? ausnahme = null) =>
        new(QuellenStatus.Fehler, null, code, sitzung, sid, ausnahme);
}

/// <summary>
/// Ermittelt den Benutzer an der lokalen Konsole.
/// </summary>
/// <remarks>
/// <para>
/// Erste Quelle ist das Sitzungstoken der Konsolensitzung; es liefert den vollständigen Anmeldenamen.
/// WMI führt Anmeldenamen nur bis <see cref="KonsolenNutzer.WindowsNamensgrenze"/> Zeichen.
/// </para>
/// <para>
/// Scheitert das Sitzungstoken, wird der Nutzer über WMI ermittelt; nennt das Token niemanden,
/// gilt niemand als angemeldet.
/// </para>
/// <para>
/// Wer auf das geladene Profil wartet, erhält den Nutzer erst, wenn dessen Profil geladen ist,
/// spätestens aber nach <see cref="ProfilDeckel"/>.
/// </para>
/// </remarks>
public sealed class KonsolenNutzerErmittlung : IKonsolenNutzerErmittlung
{
    /// <summary>Höchstens so lange wird auf das Laden des Profils gewartet.</summary>
    public static readonly TimeSpan ProfilDeckel = TimeSpan.FromSeconds(30);

    private readonly IKonsolenNutzerQuelle _sitzungstoken;
    private readonly IKonsolenNutzerQuelle _wmi;
    private readonly IProfilPruefung _profil;
    private readonly ILogger _protokoll;
    private readonly TimeProvider _uhr;
    private readonly Func<Action, Task> _hintergrund;

    private readonly object _sperre = new();
    private readonly HashSet<int> _gemeldeteFehler = [];
    private const int HoechstensGemerkteFehler = 32;
    private Anmeldung? _verglichen;
    private Anmeldung? _wartetAufProfil;
    private long _wartetSeit;
    private bool _deckelGemeldet;

    public KonsolenNutzerErmittlung(IKonsolenNutzerQuelle sitzungstoken, IKonsolenNutzerQuelle wmi, IProfilPruefung profil,
        ILogger protokoll, TimeProvider? uhr = null, Func<Action, Task>? hintergrund = null)
    {
        _sitzungstoken = sitzungstoken;
        _wmi = wmi;
        _profil = profil;
        _protokoll = protokoll;
        _uhr = uhr ?? TimeProvider.System;
        // With no delegate, the comparison runs on the thread pool. The returned task is
        // discarded, so failures inside it never reach the caller.
        _hintergrund = hintergrund ?? (aktion => Task.Run(aktion));
    }

    public KonsolenNutzer? Ermittle() => Werte(false).Nutzer;

    public KonsolenNutzer? ErmittleMitGeladenemProfil() => Werte(true).Nutzer;

    /// <summary>
    /// This waits for the profile like ErmittleMitGeladenemProfil. It returns null until the
    /// profile is loaded or ProfilDeckel has passed.
    /// </summary>
    public string? ErmittleSid() => Werte(true).Sid;

    private Auswertung Werte(bool profilAbwarten)
    {
        try
        {
            var token = Rufe(_sitzungstoken);

            switch (token.Status)
            {
                // A logged-in answer without a user does not match here. It goes to the fallback
                // like an error.
                case QuellenStatus.Angemeldet when token.Nutzer is { } nutzer:
                    // Without a SID there is nothing to check the profile against, so the user is
                    // returned at once.
                    if (profilAbwarten && nutzer.Sid is { } sid && !ProfilBereit(nutzer.Sitzung, sid, nutzer.Konto))
                    {
                        // No user and no SID while the profile is loading. The caller must ask
                        // again; the wait clock started on the first call.
                        return default;
                    }

                    // The comparison starts only once the token's user is actually returned, never
                    // while waiting for the profile.
                    StarteVergleichsprobe(nutzer);
                    return new Auswertung(nutzer, nutzer.Sid);

                // When the token names nobody, WMI is not asked. Only a failing token leads to
                // WMI.
                case QuellenStatus.NiemandAngemeldet:
                    return default;

                default:
                    return Rueckfall(token, profilAbwarten);
            }
        }
        catch (Exception ausnahme)
        {
            // Intern goes into the same once-only set as the source error codes, so this is
            // logged at most once per lifetime.
            MeldeEinmal(KonsolenNutzerFehler.Intern, LogLevel.Warning, ausnahme,
                "Konsolennutzer nicht ermittelbar (Fehler in der Auswahl); gilt als nicht angemeldet");

            return default;
        }
    }

    /// <summary>Bestimmt den Konsolennutzer ersatzweise über WMI.</summary>
    private Auswertung Rueckfall(QuellenAntwort token, bool profilAbwarten)
    {
        MeldeTokenFehler(token);
        var sid = token.Sid;

        // Waiting needs both the SID and the session from the failed token. Otherwise WMI is asked
        // without waiting.
        if (profilAbwarten && sid is not null && token.Sitzung is { } sitzung
            && !ProfilBereit(sitzung, sid, null))
        {
            return default;
        }

        var wmi = Rufe(_wmi);
        // Whether WMI names nobody or fails, the result has no user, but the token's SID may still
        // be returned.
        var nutzer = wmi.Status == QuellenStatus.Angemeldet ? wmi.Nutzer : null;

        // Die SID, nicht der oft gekürzte Anmeldename, ist die verwendbare Kennung des Nutzers.
        if (nutzer is { Sid: null } && sid is not null)
        {
            nutzer = nutzer with { Sid = sid };
        }

        // The token's SID wins over the one WMI reports.
        return new Auswertung(nutzer, sid ?? nutzer?.Sid);
    }

    /// <summary>Fragt eine Quelle; fängt deren Ausnahmen ab.</summary>
    private static QuellenAntwort Rufe(IKonsolenNutzerQuelle quelle)
    {
        try
        {
            return quelle.Lies();
        }
        catch (Exception ausnahme)
        {
            // Ausnahme is logged by MeldeTokenFehler as an unexpected exception.
            return QuellenAntwort.Fehler(KonsolenNutzerFehler.Ausnahme, ausnahme: ausnahme);
        }
    }

    /// <summary>
    /// Prueft, ob das Profil zur Anmeldung geladen ist; ist <see cref="ProfilDeckel"/>
    /// nach dem ersten Sehen der Anmeldung verstrichen, wird trotzdem gemeldet.
    /// </summary>
    private bool ProfilBereit(uint sitzung, string sid, string? konto)
    {
        bool geladen;

        try
        {
            geladen = _profil.HiveGeladen(sid);
        }
        catch (Exception)
        {
            // A failing hive check counts as loaded, so it cannot hold back the user.
            geladen = true;
        }

        var anmeldung = new Anmeldung(sitzung, sid);

        lock (_sperre)
        {
            if (geladen)
            {
                // The wait state is cleared only for the same login. A loaded profile of another
                // login leaves it untouched.
                if (_wartetAufProfil == anmeldung)
                {
                    _wartetAufProfil = null;
                }

                return true;
            }

            // A new session or SID restarts the clock and allows the warning again. The first
            // sight of an unloaded profile always returns false.
            if (_wartetAufProfil != anmeldung)
            {
                _wartetAufProfil = anmeldung;
                _wartetSeit = _uhr.GetTimestamp();
                _deckelGemeldet = false;
                return false;
            }

            // For example, first seen at t=0: a call at t=10 s returns false, and a call at t=30 s
            // passes the cap.
            if (_uhr.GetElapsedTime(_wartetSeit) < ProfilDeckel)
            {
                return false;
            }

            // After the cap, later calls return true without logging again.
            if (_deckelGemeldet)
            {
                return true;
            }

            _deckelGemeldet = true;
        }

        // This is logged outside the lock, once per login.
        _protokoll.LogWarning(
            "Profil des Konsolennutzers {Konto} (SID {Sid}) ist in Sitzung {Sitzung} nach {Sekunden} s noch nicht geladen; der Nutzer wird trotzdem gemeldet",
            konto ?? sid, sid, sitzung, (int)ProfilDeckel.TotalSeconds);

        return true;
    }

    /// <summary>Startet im Hintergrund einen Vergleich mit WMI, einmal je Anmeldung.</summary>
    private void StarteVergleichsprobe(KonsolenNutzer nutzer)
    {
        // The comparison only produces log entries. Debug is below Information, so when
        // Information is off nothing it writes would appear.
        if (nutzer.Sid is null || !_protokoll.IsEnabled(LogLevel.Information))
        {
            return;
        }

        var anmeldung = new Anmeldung(nutzer.Sitzung, nutzer.Sid);

        lock (_sperre)
        {
            // Only the latest login is remembered. Alternating between two logins repeats the
            // comparison on each switch.
            if (_verglichen == anmeldung)
            {
                return;
            }

            // The login is marked before starting, so a failed start is not retried for it.
            _verglichen = anmeldung;
        }

        try
        {
            _ = _hintergrund(() => Vergleiche(nutzer));
        }
        catch (Exception ausnahme)
        {
            _protokoll.LogDebug(ausnahme, "WMI-Vergleich für den Konsolennutzer {Konto} nicht gestartet", nutzer.Konto);
        }
    }

    private void Vergleiche(KonsolenNutzer nutzer)
    {
        try
        {
            var wmi = Rufe(_wmi);

            if (wmi.Status == QuellenStatus.Angemeldet && wmi.Nutzer is { } wmiNutzer)
            {
                MeldeWmiAntwort(nutzer, wmiNutzer);
            }
            else if (wmi.Status == QuellenStatus.Fehler)
            {
                _protokoll.LogDebug(wmi.Ausnahme,
                    "Konsolennutzer {Konto} in Sitzung {Sitzung} über das Sitzungstoken erkannt; WMI-Vergleich nicht möglich (Fehler {Fehlercode})",
                    nutzer.Konto, nutzer.Sitzung, wmi.Fehlercode);
            }
            else if (nutzer.Name.Length > KonsolenNutzer.WindowsNamensgrenze)
            {
                _protokoll.LogInformation(
                    "Konsolennutzer {Konto} ({Laenge} Zeichen) in Sitzung {Sitzung} über das Sitzungstoken erkannt; WMI meldet keinen Anmeldenamen (Windows führt dort keine Anmeldenamen über 20 Zeichen)",
                    nutzer.Konto, nutzer.Name.Length, nutzer.Sitzung);
            }
            else
            {
                _protokoll.LogDebug(
                    "Konsolennutzer {Konto} in Sitzung {Sitzung} über das Sitzungstoken erkannt; WMI meldet noch keinen Anmeldenamen",
                    nutzer.Konto, nutzer.Sitzung);
            }
        }
        catch (Exception)
        {
        }
    }

    private void MeldeWmiAntwort(KonsolenNutzer nutzer, KonsolenNutzer wmiNutzer)
    {
        // Account names are compared without regard to case.
        if (string.Equals(wmiNutzer.Konto, nutzer.Konto, StringComparison.OrdinalIgnoreCase))
        {
            _protokoll.LogDebug("Konsolennutzer {Konto} in Sitzung {Sitzung} über das Sitzungstoken erkannt, WMI meldet {WmiKonto}",
                nutzer.Konto, nutzer.Sitzung, wmiNutzer.Konto);
        }
        else if (IstAufDieNamensgrenzeGekuerzt(nutzer.Name, wmiNutzer.Name))
        {
            // WMI führt nur die ersten 20 Zeichen des Anmeldenamens.
            _protokoll.LogInformation(
                "Konsolennutzer {Konto} ({Laenge} Zeichen) in Sitzung {Sitzung} über das Sitzungstoken erkannt; WMI meldet abweichend {WmiKonto}, die ersten 20 Zeichen des Anmeldenamens und womöglich ein anderes Konto (Windows führt dort keine Anmeldenamen über 20 Zeichen); maßgeblich ist das Sitzungstoken",
                nutzer.Konto, nutzer.Name.Length, nutzer.Sitzung, wmiNutzer.Konto);
        }
        else
        {
            _protokoll.LogInformation(
                "Konsolennutzer {Konto} in Sitzung {Sitzung} über das Sitzungstoken erkannt; WMI meldet abweichend {WmiKonto}; maßgeblich ist das Sitzungstoken",
                nutzer.Konto, nutzer.Sitzung, wmiNutzer.Konto);
        }
    }

    /// <summary>Prüft, ob der WMI-Name bloß der an der <see cref="KonsolenNutzer.WindowsNamensgrenze"/>-Zeichen-Grenze gekürzte Anmeldename ist.</summary>
    private static bool IstAufDieNamensgrenzeGekuerzt(string name, string wmiName) =>
        name.Length > KonsolenNutzer.WindowsNamensgrenze
        && wmiName.Length == KonsolenNutzer.WindowsNamensgrenze
        && name.StartsWith(wmiName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Meldet, warum die Sitzung nicht als Grundlage taugte.</summary>
    private void MeldeTokenFehler(QuellenAntwort token)
    {
        // Negative codes come from the sources and this class. ZugriffVerweigert and PrivilegFehlt
        // are Windows error codes for denied access and a missing privilege.
        switch (token.Fehlercode)
        {
            case KonsolenNutzerFehler.OhneSid:
            case KonsolenNutzerFehler.Namensuebersetzung:
            case KonsolenNutzerFehler.Ausnahme:
                var grund = token.Fehlercode switch
                {
                    KonsolenNutzerFehler.OhneSid => "Token ohne Nutzer-SID",
                    KonsolenNutzerFehler.Namensuebersetzung => "Kontoname zur SID nicht übersetzbar",
                    _ => "unerwartete Ausnahme"
                };

                MeldeEinmal(token.Fehlercode, LogLevel.Warning, token.Ausnahme,
                    "Konsolennutzer aus dem Sitzungstoken nicht bestimmbar ({Grund}); Rückfall auf WMI", grund);
                break;

            case KonsolenNutzerFehler.ZugriffVerweigert:
            case KonsolenNutzerFehler.PrivilegFehlt:
                MeldeEinmal(token.Fehlercode, LogLevel.Warning, null,
                    "Sitzungstoken der Konsolensitzung nicht lesbar (Fehler {Fehlercode}: {Grund}); Konsolennutzer wird über WMI ermittelt, Anmeldenamen über 20 Zeichen bleiben dann unerkannt",
                    token.Fehlercode, token.Fehlercode == KonsolenNutzerFehler.PrivilegFehlt
                        ? "Prozess ohne SE_TCB, läuft nicht als SYSTEM"
                        : "Zugriff verweigert");
                break;

            default:
                MeldeEinmal(token.Fehlercode, LogLevel.Debug, token.Ausnahme,
                    "Konsolennutzer aus dem Sitzungstoken nicht bestimmbar (Fehler {Fehlercode}); Rückfall auf WMI", token.Fehlercode);
                break;
        }
    }

    /// <summary>Meldet jeden Fehlercode nur einmal pro Lebensdauer; begrenzt die Zahl der gemerkten Fehlercodes.</summary>
    private void MeldeEinmal(int code, LogLevel stufe, Exception? ausnahme, string vorlage, params object[] werte)
    {
        lock (_sperre)
        {
            // Once 32 distinct codes are stored, nothing more is logged, not even new codes. All
            // messages share one set of codes.
            if (_gemeldeteFehler.Count >= HoechstensGemerkteFehler || !_gemeldeteFehler.Add(code))
            {
                return;
            }
        }

        try
        {
            // A failing logger must not break the determination.
            _protokoll.Log(stufe, ausnahme, vorlage, werte);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Anmeldung aus Sitzung und SID; eine andere Anmeldung erbt die Wartezeit nicht.</summary>
    private readonly record struct Anmeldung(uint Sitzung, string Sid);

    /// <summary>
    /// The default value means no user and no SID.
    /// </summary>
    private readonly record struct Auswertung(KonsolenNutzer? Nutzer, string? Sid);
}
