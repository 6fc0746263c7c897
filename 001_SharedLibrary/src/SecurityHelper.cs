using System.Security.Principal;

namespace SharedLibrary;

/// <summary>
/// Hilfsklasse für Sicherheitsabfragen
/// </summary>
public static class SecurityHelper
{
    /// <summary>
    /// Prüft, ob der aktuelle Benutzer Administratorrechte hat.
    /// </summary>
    public static bool IsRunAsAdmin()
    {
        // Windows-only API. Under UAC a non-elevated administrator gets false, because the
        // filtered token lacks the Administrators role.
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
}
