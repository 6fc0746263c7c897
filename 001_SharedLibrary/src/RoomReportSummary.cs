namespace SharedLibrary;

/// <summary>
/// Anzahl der Meldungen je Raum.
/// </summary>
public class RoomReportSummary
{
    public string RoomName { get; set; } = string.Empty;

    /// <summary>
    /// Number of reports for the room named in RoomName.
    /// </summary>
    public int Count { get; set; }
}
