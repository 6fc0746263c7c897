namespace SharedLibrary;

/// <summary>
/// Windows-Anmeldenamen, wie sie als Besitzer einer Vorlage gespeichert und verglichen werden.
/// </summary>
public static class Anmeldename
{
    /// <summary>
    /// Der Anmeldename ohne umgebende Leerzeichen; null oder leer ergibt "" (keine Anmeldung).
    /// </summary>
    public static string Normalize(string? anmeldename)
    {
        return string.IsNullOrWhiteSpace(anmeldename) ? string.Empty : anmeldename.Trim();
    }

    /// <summary>
    /// Wahr, wenn beide Namen dieselbe Person meinen: ohne Rücksicht auf Groß-/Kleinschreibung
    /// und mit oder ohne Domäne ("DOM\anna" ist "anna"). Ohne Anmeldung ist niemand gleich.
    /// </summary>
    public static bool Gleich(string? a, string? b)
    {
        var links = KonsolenNutzer.NameOhneDomaene(Normalize(a));
        var rechts = KonsolenNutzer.NameOhneDomaene(Normalize(b));
        return links.Length > 0 && string.Equals(links, rechts, StringComparison.OrdinalIgnoreCase);
    }
}
