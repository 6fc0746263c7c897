using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace DataTransferLibrary;

/// <summary>
/// Ergebnis beim Anlegen bzw. Setzen der Rechte der Abgabe-Wurzel.
/// </summary>
public enum AbgabeWurzelErgebnis
{
    /// <summary>
    /// Each value tells the caller what LegeAnOderSetze or LegeAnFallsFehlt did with the root
    /// folder.
    /// </summary>
    Angelegt,
    Gesetzt,
    SchonSoll,
    Vorhanden,
    NichtGeaendert,
    OhneSollAngelegt,
}

/// <summary>
/// Legt die Abgabe-Wurzel an bzw. setzt ihre Rechte.
/// </summary>
public interface IAbgabeWurzelRechte
{
    /// <summary>
    /// Legt die Wurzel an, falls sie fehlt, sonst werden ihre Rechte gesetzt.
    /// </summary>
    AbgabeWurzelErgebnis LegeAnOderSetze(string wurzel);

    /// <summary>
    /// Wie LegeAnOderSetze — aber nur ANLEGEN, die Rechte eines bereits vorhandenen
    /// Ordners bleiben unangetastet.
    /// </summary>
    AbgabeWurzelErgebnis LegeAnFallsFehlt(string wurzel);
}

/// <summary>
/// Repairs permissions below the given root and returns a report; the async form lets callers avoid
/// blocking.
/// </summary>
public interface IAbgabeAclReparatur
{
    AbgabeReparaturBericht Repariere(string wurzel);

    Task<AbgabeReparaturBericht> RepariereAsync(string wurzel);
}
