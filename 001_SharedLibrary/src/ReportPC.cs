using System.Text.Json.Serialization;

namespace SharedLibrary;

/// <summary>
/// Data model of a PC assigned to an escalated ticket.
/// </summary>
public class ReportPC
{
    public string PCName { get; set; } = string.Empty;

    /// <summary>
    /// MAC-Adresse des Einzelrechners
    /// </summary>
    public string MacAddress { get; set; } = string.Empty;

    /// <summary>
    /// IP-Adresse des Einzelrechners
    /// </summary>
    public string IP { get; set; } = string.Empty;

    /// <summary>
    /// Reihe des Einzelrechners im Lageplan
    /// </summary>
    public int Row { get; set; }

    /// <summary>
    /// Spalte des Einzelrechners im Lageplan
    /// </summary>
    public int Column { get; set; }

    public bool IsOnline { get; set; }

    public string UserName { get; set; } = string.Empty;

    /// <summary>
    /// Row and Column are zero-based, but the display is one-based, e.g. Row 0, Column 2 gives
    /// "Reihe 1, Platz 3".
    /// </summary>
    [JsonIgnore]
    public string PositionDisplay => $"Reihe {Row + 1}, Platz {Column + 1}";

    [JsonIgnore]
    public string StatusDisplay => IsOnline ? "Online" : "Offline";

    /// <summary>
    /// "nicht zugewiesen" is a placeholder name and counts as no user.
    /// </summary>
    [JsonIgnore]
    public bool HasUser => !string.IsNullOrEmpty(UserName) && UserName != "nicht zugewiesen";
}
