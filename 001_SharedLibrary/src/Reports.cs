/*
 * Report states, and whether report mail goes to internal, external or both recipients.
 */
namespace SharedLibrary
{
    public enum PCReportStatus
    {
        None,
        Open,
        Sent,
    }

    public enum ReportMailTarget
    {
        Internal,
        External,
        Both,
    }

    public enum ReportStatus
    {
        Open,
        Approved,
        Sent,
        Resolved,
    }
}
