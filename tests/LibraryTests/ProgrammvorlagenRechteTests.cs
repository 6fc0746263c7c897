using SharedLibrary;

namespace LibraryTests;

public class ProgrammvorlagenRechteTests
{
    /// <summary>
    /// A null owner stands for "no template with this name yet". An empty owner marks a school
    /// template.
    /// </summary>
    private static ProgramLockTemplate? Vorlage(string? besitzer) =>
        besitzer is null ? null : new ProgramLockTemplate { Name = "Mathe", Owner = besitzer };

    /// <summary>
    /// Owner names are compared without case, surrounding spaces or a domain prefix. The new owner
    /// is the trimmed user name, an admin keeps a foreign owner, and school-wide saving leaves the
    /// owner empty.
    /// </summary>
    [Theory]
    // neuer Name, eigene Vorlage (andere Schreibung, mit Domäne), fremde und Schulvorlage
    [InlineData(null, " anna ", false, false, VorlagenAblehnung.Keine, "anna")]
    [InlineData("ANNA", "anna", false, false, VorlagenAblehnung.Keine, "anna")]
    [InlineData(@"SCHULE\anna", "Anna", false, false, VorlagenAblehnung.Keine, "Anna")]
    [InlineData("bernd", "anna", false, false, VorlagenAblehnung.NameTraegtAndereLehrkraft, "")]
    [InlineData("bernd", "anna", true, false, VorlagenAblehnung.Keine, "bernd")]
    [InlineData("", "anna", false, false, VorlagenAblehnung.NameTraegtSchulvorlage, "")]
    [InlineData("", "anna", true, false, VorlagenAblehnung.Keine, "anna")]
    // schulweit nur als Admin
    [InlineData(null, "anna", false, true, VorlagenAblehnung.NurAdminsSchulvorlagen, "")]
    [InlineData("bernd", "anna", true, true, VorlagenAblehnung.Keine, "")]
    // ohne Anmeldung
    [InlineData(null, "  ", false, false, VorlagenAblehnung.KeineIdentitaet, "")]
    [InlineData(null, "", true, false, VorlagenAblehnung.KeineIdentitaet, "")]
    [InlineData(null, "", true, true, VorlagenAblehnung.Keine, "")]
    public void Speichern_entscheidet_nach_Besitz_und_Rolle(string? besitzer, string benutzer, bool admin,
        bool schulweit, VorlagenAblehnung erwartet, string neuerBesitzer)
    {
        var entscheidung = ProgrammvorlagenRechte.Speichern(Vorlage(besitzer), benutzer, admin, schulweit);

        Assert.Equal(erwartet, entscheidung.Ablehnung);
        Assert.Equal(erwartet == VorlagenAblehnung.Keine, entscheidung.Erlaubt);
        Assert.Equal(neuerBesitzer, entscheidung.NeuerBesitzer);
    }

    /// <summary>
    /// School templates (empty owner) may be deleted only by admins, even when the admin's user
    /// name is empty.
    /// </summary>
    [Theory]
    [InlineData(null, "anna", false, VorlagenAblehnung.NichtGefunden)]
    [InlineData("Anna", "anna", false, VorlagenAblehnung.Keine)]
    [InlineData("anna", @"SCHULE\ANNA", false, VorlagenAblehnung.Keine)]
    [InlineData("bernd", "anna", false, VorlagenAblehnung.KeinRecht)]
    [InlineData("", "anna", false, VorlagenAblehnung.KeinRecht)]
    [InlineData("bernd", "anna", true, VorlagenAblehnung.Keine)]
    [InlineData("anna", " ", false, VorlagenAblehnung.KeineIdentitaet)]
    [InlineData("", "", true, VorlagenAblehnung.Keine)]
    public void Loeschen_erlaubt_nur_Eigenes_oder_Admins(string? besitzer, string benutzer, bool admin,
        VorlagenAblehnung erwartet)
    {
        Assert.Equal(erwartet, ProgrammvorlagenRechte.Loeschen(Vorlage(besitzer), benutzer, admin));
    }

    [Theory]
    [InlineData("", "anna", false, true)]
    [InlineData(@"SCHULE\Anna", "anna", false, true)]
    [InlineData("bernd", "anna", false, false)]
    [InlineData("bernd", "", false, false)]
    [InlineData("bernd", "anna", true, true)]
    public void DarfSehen_Schulvorlagen_Eigenes_und_als_Admin_alles(string besitzer, string benutzer, bool admin, bool erwartet)
    {
        // The owner here is never null, so Vorlage always returns a template.
        Assert.Equal(erwartet, ProgrammvorlagenRechte.DarfSehen(Vorlage(besitzer)!, benutzer, admin));
    }

    [Fact]
    public void Text_nennt_die_Vorlage_bei_Ablehnung_und_bleibt_leer_bei_Keine()
    {
        // AlteKonsole is the one rejection whose text need not name the template; it only has to
        // be non-empty.
        foreach (var ablehnung in Enum.GetValues<VorlagenAblehnung>().Where(a => a is not VorlagenAblehnung.Keine and not VorlagenAblehnung.AlteKonsole))
            Assert.Contains("„Mathe“", ProgrammvorlagenRechte.Text(ablehnung, "Mathe"));
        Assert.NotEmpty(ProgrammvorlagenRechte.Text(VorlagenAblehnung.AlteKonsole, "Mathe"));
        Assert.Equal(string.Empty, ProgrammvorlagenRechte.Text(VorlagenAblehnung.Keine, "Mathe"));
    }
}
