namespace SharedLibrary;

/// <summary>
/// Nutzer der lokalen Konsole.
/// </summary>
/// <param name="Sitzung">Kennung der Sitzung.</param>
/// <param name="Konto">Kontoname in der Form <c>DOMAENE\Name</c>.</param>
/// <param name="Name">Anmeldename ohne Domäne.</param>
/// <param name="Sid">SID als Text, sofern sie verfügbar ist.</param>
/// <param name="Quelle">Quelle, aus der der Nutzer stammt.</param>
public sealed record KonsolenNutzer(uint Sitzung, string Konto, string Name, string? Sid, KonsolenNutzerQuelle Quelle)
{
    /// <summary>
    /// Länge, auf die WMI den Anmeldenamen kürzt.
    /// </summary>
    public const int WindowsNamensgrenze = 20;

    /// <summary>
    /// Liefert den Namen ohne Domänenanteil; ohne Trennzeichen oder bei leerem Rest den Kontonamen unverändert.
    /// </summary>
    /// <param name="konto">Kontoname.</param>
    public static string NameOhneDomaene(string konto)
    {
        // Null and empty both give an empty string.
        if (string.IsNullOrEmpty(konto))
        {
            return string.Empty;
        }

        var trennung = konto.IndexOf('\\');

        // The split is at the first backslash. For example, "DOM\anna" gives "anna", "DOM\" stays
        // "DOM\", and "anna" stays "anna".
        return trennung >= 0 && trennung < konto.Length - 1 ? konto[(trennung + 1)..] : konto;
    }
}

public interface IKonsolenNutzerErmittlung
{
    KonsolenNutzer Ermittle();
    KonsolenNutzer ErmittleMitGeladenemProfil();
    string ErmittleSid();
}

public interface IKonsolenNutzerQuelle
{
    QuellenAntwort Lies();
}

public interface IProfilPruefung
{
    /// <summary>
    /// Takes a SID string such as ErmittleSid returns.
    /// </summary>
    bool HiveGeladen(string sid);
}

/// <summary>
/// The positive values match the Win32 error codes of the same meaning. The negative ones are
/// local and cannot collide with them.
/// </summary>
public static class KonsolenNutzerFehler
{
    public const int Ausnahme = -1;
    public const int Namensuebersetzung = -2;
    public const int OhneSid = -3;
    public const int Intern = -4;
    public const int ZugriffVerweigert = 5;
    public const int KeinToken = 1008;
    public const int PrivilegFehlt = 1314;
}

public enum SitzungszustandQuelle
{
    Sitzungsinformation,
    Sitzungsaufzaehlung,
    Unbekannt,
}
