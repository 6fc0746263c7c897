/*
 * Holds one escalated ticket: room, affected PCs, category, mail target, comments, attachments and
 * status timestamps. It is serialised with System.Text.Json and also bound to a UI. Only
 * MailTarget, Status and IsExpanded raise PropertyChanged, and each also raises the events of the
 * computed properties that read it, so bound views refresh those too. All other properties change
 * without notice. Properties marked JsonIgnore exist only for display and are left out of the
 * JSON.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace SharedLibrary;

/// <summary>
/// Data model for an escalated ticket.
/// </summary>
public class Report : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Eindeutige ID des Reports
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Name des gemeldeten Raums
    /// </summary>
    public string RoomName { get; set; } = string.Empty;

    /// <summary>
    /// Von der Meldung erfasste Einzelrechner
    /// </summary>
    public List<ReportPC> AffectedPCs { get; set; } = new();

    /// <summary>
    /// Problemkategorie der Meldung
    /// </summary>
    public ReportCategory Category { get; set; } = ReportCategory.Other;

    /// <summary>
    /// IT-Störungsgebiet (Display, Tastatur, ...) vs. Haustechnik/Liegenschaft
    /// (Licht, Heizung, ...).
    /// </summary>
    public ReportKind Kind { get; set; }

    private ReportMailTarget _mailTarget = ReportMailTarget.External;

    /// <summary>
    /// An wen die Ticketmail eines Berichts geht
    /// </summary>
    public ReportMailTarget MailTarget
    {
        get => _mailTarget;
        // MailTargetDisplay is derived from this value, so its change event is raised too.
        set
        {
            _mailTarget = value;
            OnPropertyChanged(nameof(MailTarget));
            OnPropertyChanged(nameof(MailTargetDisplay));
        }
    }

    /// <summary>
    /// Freitextbeschreibung des Problems oder der Bitte
    /// </summary>
    public string Comment { get; set; } = string.Empty;

    public string ReportedBy { get; set; } = string.Empty;

    /// <summary>
    /// Set from local time when the object is created. Deserialising replaces it when the JSON
    /// carries a value.
    /// </summary>
    public DateTime ReportedAt { get; set; } = DateTime.Now;

    public List<ReportAttachment> Attachments { get; set; } = new();

    /// <summary>
    /// Has no initializer, so it is null on a new Report. HasAdminNote treats null and blank text
    /// alike.
    /// </summary>
    public string AdminNote { get; set; }

    public string ApprovedBy { get; set; }

    public DateTime? ApprovedAt { get; set; }

    public DateTime? SentAt { get; set; }

    public DateTime? ResolvedAt { get; set; }

    private ReportStatus _status;

    public ReportStatus Status
    {
        get => _status;
        // CanBeApproved, CanBeEdited and CanBeResolved all read Status, so their change events are
        // raised here. A new computed property based on Status needs its own line here to refresh
        // in the UI.
        set
        {
            _status = value;
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(CanBeApproved));
            OnPropertyChanged(nameof(CanBeEdited));
            OnPropertyChanged(nameof(CanBeResolved));
        }
    }

    public string? SeatingPlanScreenshotBase64 { get; set; }

    private bool _isExpanded;

    /// <summary>
    /// View state only. JsonIgnore keeps whether the details are open out of stored and transmitted
    /// reports.
    /// </summary>
    [JsonIgnore]
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            _isExpanded = value;
            OnPropertyChanged(nameof(IsExpanded));
            OnPropertyChanged(nameof(ExpandText));
        }
    }

    [JsonIgnore]
    public string ExpandText => IsExpanded ? "Details ausblenden" : "Details anzeigen";

    [JsonIgnore]
    public bool CanBeApproved => Status == ReportStatus.Open;

    [JsonIgnore]
    public bool CanBeEdited => Status == ReportStatus.Open;

    /// <summary>
    /// A report can still be resolved after it was sent, but only an Open report can be approved or
    /// edited.
    /// </summary>
    [JsonIgnore]
    public bool CanBeResolved => Status == ReportStatus.Open || Status == ReportStatus.Sent;

    [JsonIgnore]
    public bool HasComment => !string.IsNullOrWhiteSpace(Comment);

    [JsonIgnore]
    public bool HasAdminNote => !string.IsNullOrWhiteSpace(AdminNote);

    [JsonIgnore]
    public bool HasAffectedPCs => AffectedPCs != null && AffectedPCs.Count > 0;

    [JsonIgnore]
    public bool HasAttachments => Attachments != null && Attachments.Count > 0;

    [JsonIgnore]
    public bool HasApprover => !string.IsNullOrEmpty(ApprovedBy);

    /// <summary>
    /// Anzeigetext des Mail-Ziels
    /// </summary>
    [JsonIgnore]
    public string MailTargetDisplay => MailTarget switch
    {
        ReportMailTarget.Internal => "Schulintern (Schuladmin, Hausmeister)",
        ReportMailTarget.Both => "IT-Dienstleister + schulintern",
        _ => "IT-Dienstleister"
    };

    /// <summary>
    /// Deep copy of the report
    /// </summary>
    public Report DeepClone()
    {
        // Scalars and strings are copied as they are. AffectedPCs and Attachments get new lists of
        // new element objects, so editing the copy's PCs or attachments leaves the original
        // untouched. Id is kept, so the copy still refers to the same report. IsExpanded is not
        // copied and starts false. Setting MailTarget and Status here raises events on the new
        // object before anyone has subscribed.
        return new Report
        {
            Id = Id,
            RoomName = RoomName,
            Category = Category,
            Kind = Kind,
            MailTarget = MailTarget,
            Comment = Comment,
            AdminNote = AdminNote,
            ReportedBy = ReportedBy,
            ReportedAt = ReportedAt,
            ApprovedBy = ApprovedBy,
            ApprovedAt = ApprovedAt,
            SentAt = SentAt,
            ResolvedAt = ResolvedAt,
            Status = Status,
            SeatingPlanScreenshotBase64 = SeatingPlanScreenshotBase64,

            AffectedPCs = AffectedPCs.Select(p => new ReportPC
            {
                PCName = p.PCName,
                MacAddress = p.MacAddress,
                IP = p.IP,
                Row = p.Row,
                Column = p.Column,
                IsOnline = p.IsOnline,
                UserName = p.UserName,
            }).ToList(),

            Attachments = Attachments.Select(a => new ReportAttachment
            {
                FileName = a.FileName,
                Base64Data = a.Base64Data,
                SizeBytes = a.SizeBytes,
            }).ToList(),
        };
    }
}
