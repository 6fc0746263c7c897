namespace SharedLibrary;

/// <summary>
/// Anfrage zur Freigabe einer Meldung.
/// </summary>
public class ApproveReportRequest
{
    /// <summary>
    /// Welches Ticket freigegeben wird
    /// </summary>
    public Guid ReportId { get; set; }

    /// <summary>
    /// Wer freigibt
    /// </summary>
    public string ApprovedBy { get; set; } = string.Empty;

    /// <summary>
    /// An wen die Mail gehen soll
    /// </summary>
    public ReportMailTarget Target { get; set; } = ReportMailTarget.External;
}
