using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace SharedLibrary;

// Diese Klasse prüft Namen und Pfade, die von außen kommen, bevor sie unter einem Ordner verwendet werden.
// Ein Name darf keinen Ordnerpfad mitbringen, sonst ließe sich eine andere Datei lesen.
public static class NutzlastPfad
{
    // Zeichen, die in einem einfachen Dateinamen nicht vorkommen dürfen.
    // Steuerzeichen prüft IstEinfacherName gesondert.
    private static readonly char[] Verboten = { '"', '<', '>', '|', ':', '*', '?', '\\', '/' };

    // Der Name muss als einfacher Dateiname taugen und darf keine Steuerzeichen enthalten.
    // "." und ".." sowie Namen nur aus Punkten und Leerzeichen gelten nicht als Name.
    public static bool IstEinfacherName([NotNullWhen(true)] string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        // The list holds both path separators, so any name that carries a folder part is refused
        // here.
        if (name.IndexOfAny(Verboten) >= 0) return false;
        if (name.Any(char.IsControl)) return false;
        // Names made only of dots and spaces are refused. "..", "..." and " . " trim to "" and
        // fail, while ".a" trims to "a" and passes.
        return name.Trim('.', ' ').Length > 0;
    }

    // Dieses Verfahren prüft einen von außen gelieferten Namen und setzt ihn hinter einen Ordner.
    // Der Aufrufer bekommt den vollen Pfad nur, wenn der Name unter diesem Ordner bleibt.
    public static bool TryUnterOrdner(string basisOrdner, string name,
        [NotNullWhen(true)] out string? vollerPfad)
    {
        vollerPfad = null;
        if (!IstEinfacherName(name)) return false;
        return TryAufloesen(basisOrdner, name, out vollerPfad);
    }

    // Dasselbe für einen relativen Pfad, der mehrere Ebenen haben darf.
    public static bool TryRelativUnterOrdner(string basisOrdner, string relativerPfad,
        [NotNullWhen(true)] out string? vollerPfad)
    {
        vollerPfad = null;
        if (string.IsNullOrEmpty(relativerPfad)) return false;
        // Splitting on both separators makes these fail: an empty part from "a//b", a leading "/"
        // or a trailing separator, and any "." or ".." part. A ':' in a part refuses drive
        // letters.
        foreach (var teil in relativerPfad.Split('\\', '/'))
            if (!IstEinfacherName(teil)) return false;
        return TryAufloesen(basisOrdner, relativerPfad, out vollerPfad);
    }

    // Ein Wert für eine Log- oder Fehlermeldung: höchstens 120 Zeichen,
    // Steuerzeichen wie „\n“ und „\r“ werden zu '?'.
    public static string FuersProtokoll(string? wert)
    {
        // Null yields a visible marker instead of an empty value in the message.
        if (wert is null) return "(leer)";
        return new string(wert.Take(120).Select(c => char.IsControl(c) ? '?' : c).ToArray());
    }

    // Dieses Verfahren setzt den Namen hinter den Ordner und prüft, ob der Pfad darunter bleibt.
    // Der Vergleich endet am Ende des Wurzelordners; ohne den Schlusstrenner ließe ein Ordner
    // „...\templates-evil“ durch, sobald er als Präfix des Zielpfades erscheint.
    private static bool TryAufloesen(string basisOrdner, string relativ,
        [NotNullWhen(true)] out string? vollerPfad)
    {
        vollerPfad = null;
        try
        {
            var wurzel = Path.GetFullPath(basisOrdner);
            // The trailing separator makes "C:\data\templates\" the prefix, so
            // "C:\data\templates-evil\x" no longer matches.
            if (!Path.EndsInDirectorySeparator(wurzel))
                wurzel += Path.DirectorySeparatorChar;

            var aufgeloest = Path.GetFullPath(Path.Combine(wurzel, relativ));
            // The length check refuses a path that resolves to the root folder itself. The prefix
            // is compared without regard to case.
            if (aufgeloest.Length <= wurzel.Length || !aufgeloest.StartsWith(wurzel, StringComparison.OrdinalIgnoreCase))
                return false;

            vollerPfad = aufgeloest;
            return true;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Only these path errors become false; any other exception still reaches the caller.
            return false;
        }
    }
}
