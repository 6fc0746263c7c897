/*
 * Defines the problem categories and the two kinds of report, IT and facility. It maps them to
 * German display texts, icon names, per-kind category lists and a default mail target. One enum
 * holds the categories of both kinds, and GetCategoriesForKind decides which of them a kind
 * offers; Network and Other are offered for both. Facility reports default to the internal mail
 * target, and any other kind to the external one.
 */
namespace SharedLibrary;

/// <summary>
/// Problemkategorien einer Meldung, IT-Technik und Haustechnik in einer Liste.
/// </summary>
public enum ReportCategory
{
    // IT-Schwerpunkt
    Screen,
    /// <summary>
    /// Members take implicit numbers in declaration order from 0, so Keyboard is 1 and Other is 15.
    /// Inserting a member shifts every later number wherever the values are stored as integers.
    /// </summary>
    Keyboard,
    Mouse,
    DoesNotStart,
    Network,
    Software,
    Audio,
    Printer,
    // Haustechnik (Liegenschaft)
    Lighting,
    Heating,
    WindowsDoors,
    Furniture,
    Sanitary,
    Electrical,
    PowerOutlet,
    // Sonstiges (beide Hälften)
    Other
}

/// <summary>
/// Art der Meldung.
/// </summary>
public enum ReportKind
{
    /// <summary>
    /// IT-Technik
    /// </summary>
    It,

    /// <summary>
    /// Haustechnik
    /// </summary>
    Facility
}

/// <summary>
/// Helper class for descriptive text of the report category.
/// </summary>
public static class ReportCategoryHelper
{
    /// <summary>
    /// Deutscher Anzeigetext der Kategorie
    /// </summary>
    public static string GetDisplayName(ReportCategory category)
    {
        // The fallback covers values outside the declared members, such as a cast integer like
        // (ReportCategory)99, which is shown as Unbekannt.
        return category switch
        {
            ReportCategory.Screen => "Bildschirm",
            ReportCategory.Keyboard => "Tastatur",
            ReportCategory.Mouse => "Maus",
            ReportCategory.DoesNotStart => "Startet nicht",
            ReportCategory.Network => "Netzwerk",
            ReportCategory.Software => "Software",
            ReportCategory.Audio => "Audio",
            ReportCategory.Printer => "Drucker",
            ReportCategory.Other => "Sonstiges",
            ReportCategory.Lighting => "Beleuchtung",
            ReportCategory.Heating => "Heizung / Klima",
            ReportCategory.WindowsDoors => "Fenster / Türen",
            ReportCategory.Furniture => "Mobiliar",
            ReportCategory.Sanitary => "Sanitär",
            ReportCategory.Electrical => "Elektrik",
            ReportCategory.PowerOutlet => "Steckdose",
            _ => "Unbekannt"
        };
    }

    /// <summary>
    /// Name des Symbols der Kategorie
    /// </summary>
    public static string GetIcon(ReportCategory category)
    {
        // Icons are returned as name strings. An undeclared value falls back to the same icon as
        // Other.
        return category switch
        {
            ReportCategory.Screen => "Monitor",
            ReportCategory.Keyboard => "Keyboard",
            ReportCategory.Mouse => "Mouse",
            ReportCategory.DoesNotStart => "PowerPlugOff",
            ReportCategory.Network => "Lan",
            ReportCategory.Software => "Application",
            ReportCategory.Audio => "VolumeHigh",
            ReportCategory.Printer => "Printer",
            ReportCategory.Other => "HelpCircle",
            ReportCategory.Lighting => "Lightbulb",
            ReportCategory.Heating => "Radiator",
            ReportCategory.WindowsDoors => "WindowClosedVariant",
            ReportCategory.Furniture => "Table",
            ReportCategory.Sanitary => "Water",
            ReportCategory.Electrical => "Flash",
            ReportCategory.PowerOutlet => "PowerSocketDe",
            _ => "HelpCircle"
        };
    }

    /// <summary>
    /// Die Problemkategorien der angegebenen Art
    /// </summary>
    public static IReadOnlyList<ReportCategory> GetCategoriesForKind(ReportKind kind)
    {
        // Any kind other than Facility gets the IT list. Each call builds a new array, so callers
        // never share one list, and Other comes last in both lists.
        if (kind == ReportKind.Facility)
            return new[]
            {
                ReportCategory.Lighting,
                ReportCategory.Heating,
                ReportCategory.WindowsDoors,
                ReportCategory.Furniture,
                ReportCategory.Sanitary,
                ReportCategory.Electrical,
                ReportCategory.PowerOutlet,
                ReportCategory.Network,
                ReportCategory.Other
            };

        return new[]
        {
            ReportCategory.Screen,
            ReportCategory.Keyboard,
            ReportCategory.Mouse,
            ReportCategory.DoesNotStart,
            ReportCategory.Network,
            ReportCategory.Software,
            ReportCategory.Audio,
            ReportCategory.Printer,
            ReportCategory.Other
        };
    }

    /// <summary>
    /// Deutscher Anzeigetext der Art
    /// </summary>
    public static string GetKindDisplayName(ReportKind kind) =>
        kind == ReportKind.Facility ? "Haustechnik" : "IT-Technik";

    /// <summary>
    /// Standard-Mailziel je Art: Haustechnik schulintern, sonst extern.
    /// </summary>
    public static ReportMailTarget DefaultTargetForKind(ReportKind kind) =>
        kind == ReportKind.Facility ? ReportMailTarget.Internal : ReportMailTarget.External;
}
