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
