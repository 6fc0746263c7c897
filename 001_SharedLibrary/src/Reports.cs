namespace SharedLibrary
{
    /// <summary>
    /// None is value 0, so an unset status means no report.
    /// </summary>
    public enum PCReportStatus
    {
        None,
        Open,
        Sent,
    }

    /// <summary>
    /// Numeric values follow declaration order. If they are stored as numbers, add members only at
    /// the end.
    /// </summary>
    public enum ReportCategory
    {
        Screen,
        Keyboard,
        Mouse,
        DoesNotStart,
        Network,
        Software,
        Audio,
        Printer,
        Other,
        Lighting,
        Heating,
        WindowsDoors,
        Furniture,
        Sanitary,
        Electrical,
        PowerOutlet,
    }

    public enum ReportKind
    {
        It,
        Facility,
    }

    public enum ReportMailTarget
    {
        Internal,
        External,
        Both,
    }

    /// <summary>
    /// Open is the default value.
    /// </summary>
    public enum ReportStatus
    {
        Open,
        Approved,
        Sent,
        Resolved,
    }
}
