using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace SharedLibrary;

// -------------------------------------------------------------------------
// Die Regeln, wer Programmvorlagen sehen, speichern und löschen darf,
// stehen hier einmal für alle Aufrufer.
// -------------------------------------------------------------------------

/// <summary>Warum eine Speicherung oder Löschung einer Vorlage abgelehnt wird.</summary>
public enum VorlagenAblehnung
{
    /// <summary>
    /// Keine has the value 0, so a default VorlagenAblehnung reads as allowed. Erlaubt is true only
    /// for Keine.
    /// </summary>
    Keine,
    KeineIdentitaet,

    /// <summary>Eine Schulvorlage legt nur ein Admin an.</summary>
    NurAdminsSchulvorlagen,

    /// <summary>Den Namen trägt schon eine Schulvorlage.</summary>
    NameTraegtSchulvorlage,

    /// <summary>Den Namen trägt die Vorlage einer anderen Lehrkraft.</summary>
    NameTraegtAndereLehrkraft,

    /// <summary>Die vorhandene Vorlage steht im Besitz einer anderen Lehrkraft oder der Schule.</summary>
    KeinRecht,

    NichtGefunden,

    /// <summary>Diese Version von RoomControl kann Vorlagen nicht mehr speichern oder löschen.</summary>
    AlteKonsole,
}

/// <summary>
/// Ergebnis der Prüfung: ob der Auftrag erlaubt ist und wem die Vorlage danach gehört.
/// Ein leerer Besitzer steht für eine Schulvorlage.
/// </summary>
public sealed record VorlagenEntscheidung(VorlagenAblehnung Ablehnung, string NeuerBesitzer)
{
    public bool Erlaubt => Ablehnung == VorlagenAblehnung.Keine;
}

public static class ProgrammvorlagenRechte
{
    /// <summary>Eine Vorlage ohne Besitzer ist eine Schulvorlage.</summary>
    public static bool IstSchulvorlage(ProgramLockTemplate vorlage)
    {
        // An owner made only of whitespace also counts as a school template.
        return string.IsNullOrWhiteSpace(vorlage.Owner);
    }

    public static bool GehoertZu(ProgramLockTemplate vorlage, string benutzer)
    {
        // A school template never belongs to anyone, so an empty login cannot match an empty owner
        // here.
        return !IstSchulvorlage(vorlage) && Anmeldename.Gleich(vorlage.Owner, benutzer);
    }

    /// <summary>
    /// Sichtbar sind Schulvorlagen und eigene Vorlagen; Admins sehen alle.
    /// </summary>
    public static bool DarfSehen(ProgramLockTemplate vorlage, string benutzer, bool admin)
    {
        return admin || IstSchulvorlage(vorlage) || GehoertZu(vorlage, benutzer);
    }

    public static bool DarfAendern(ProgramLockTemplate vorlage, string benutzer, bool admin)
    {
        return admin || GehoertZu(vorlage, benutzer);
    }

    /// <remarks>
    /// Eine leere Anmeldung ist kein Besitzer; ohne Anmeldung darf nur ein Admin
    /// eine Schulvorlage speichern.
    /// </remarks>
    public static VorlagenEntscheidung Speichern(ProgramLockTemplate? vorhanden, string benutzer,
        bool admin, bool schulweit)
    {
        var anmeldung = Anmeldename.Normalize(benutzer);
        // Without a login, only an admin's school-wide save passes, because its result has no
        // owner anyway.
        if (anmeldung.Length == 0 && !(admin && schulweit))
            return new VorlagenEntscheidung(VorlagenAblehnung.KeineIdentitaet, string.Empty);

        // This check must come before the school-wide shortcut below, or any user could create
        // school templates.
        if (schulweit && !admin)
            return new VorlagenEntscheidung(VorlagenAblehnung.NurAdminsSchulvorlagen, string.Empty);
        if (schulweit)
            return new VorlagenEntscheidung(VorlagenAblehnung.Keine, string.Empty);
        // A new name, or the user's own template, is stored under the normalized login.
        if (vorhanden is null || GehoertZu(vorhanden, anmeldung))
            return new VorlagenEntscheidung(VorlagenAblehnung.Keine, anmeldung);

        if (admin)
        {
            // Die Vorlage einer anderen Lehrkraft behält ihren Besitzer.
            if (!IstSchulvorlage(vorhanden))
                return new VorlagenEntscheidung(VorlagenAblehnung.Keine,
                    Anmeldename.Normalize(vorhanden.Owner));
            // An admin saving over a school template without the school-wide flag makes it the
            // admin's own. The login cannot be empty here, because the first check refused that
            // case.
            return new VorlagenEntscheidung(VorlagenAblehnung.Keine, anmeldung);
        }

        // Both rejections leave the template unchanged; they differ only in the message shown.
        if (!IstSchulvorlage(vorhanden))
            return new VorlagenEntscheidung(VorlagenAblehnung.NameTraegtAndereLehrkraft, string.Empty);
        return new VorlagenEntscheidung(VorlagenAblehnung.NameTraegtSchulvorlage, string.Empty);
    }

    public static VorlagenAblehnung Loeschen(ProgramLockTemplate? vorhanden, string benutzer, bool admin)
    {
        if (vorhanden is null) return VorlagenAblehnung.NichtGefunden;
        // Admins may delete without a login; other users without one are refused before ownership
        // is checked.
        if (!admin && Anmeldename.Normalize(benutzer).Length == 0) return VorlagenAblehnung.KeineIdentitaet;
        // Non-admins may delete only their own templates, never school templates.
        if (!DarfAendern(vorhanden, benutzer, admin)) return VorlagenAblehnung.KeinRecht;
        return VorlagenAblehnung.Keine;
    }

    /// <summary>Die Meldung zu einer Ablehnung; für Keine bleibt sie leer.</summary>
    public static string Text(VorlagenAblehnung ablehnung, string name) => ablehnung switch
    {
        VorlagenAblehnung.NurAdminsSchulvorlagen =>
            $"Vorlage „{name}“ nicht gespeichert: Schulvorlagen legen nur Admins an.",
        VorlagenAblehnung.NameTraegtSchulvorlage =>
            $"Vorlage „{name}“ nicht gespeichert: Diesen Namen trägt schon eine Schulvorlage. "
            + "Bitte einen anderen Namen wählen.",
        VorlagenAblehnung.NameTraegtAndereLehrkraft =>
            $"Vorlage „{name}“ nicht gespeichert: Diesen Namen verwendet schon eine andere Lehrkraft. "
            + "Bitte einen anderen Namen wählen.",
        VorlagenAblehnung.KeinRecht =>
            $"Vorlage „{name}“ nicht geändert: Sie gehört der Schule oder einer anderen Lehrkraft.",
        VorlagenAblehnung.NichtGefunden => $"Die Vorlage „{name}“ gibt es nicht mehr.",
        VorlagenAblehnung.KeineIdentitaet =>
            $"Vorlage „{name}“ nicht geändert: Ihre Windows-Anmeldung konnte nicht geprüft werden.",
        VorlagenAblehnung.AlteKonsole =>
            "Vorlagen speichern und löschen geht mit dieser Version von RoomControl nicht mehr. "
            + "Bitte RoomControl schließen und neu öffnen; hilft das nicht, RoomControl aktualisieren. "
            + "Benutzen können Sie die Vorlagen weiterhin.",
        _ => string.Empty,
    };
}
