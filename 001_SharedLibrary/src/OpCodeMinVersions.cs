namespace SharedLibrary;

// Diese Klasse nennt je OpCode die Mindestversion einer Konsole, die den Code
// noch versteht.
//
// Kein Eintrag heißt, dass der Code seit der ersten Version besteht.
public static class OpCodeMinVersions
{
    /// <summary>
    /// For returns this for any op code it does not list, meaning the code needs no minimum
    /// version.
    /// </summary>
    public const string Ungegatet = "0.0.0.0";

    public const string ExamAndPrintFeedback = "1.6.3.0";
    public const string Meldesystem = "1.6.3.0";
    public const string Sperrzustand = "1.6.3.2";
    public const string Testseite = "1.6.3.4";

    public const string Programmsperre = "1.6.4.0";
    public const string PruefungErweitern = "1.6.4.0";
    public const string PruefungSoftware = "1.6.4.0";
    public const string LizenzzustandAnKonsole = "1.6.4.0";

    // Die erste Version, die überhaupt an Schulen gegangen ist.
    public const string ErsteAusgelieferteVersion = "1.6.4.1";

    public const string Lehrervoreinstellungen = "1.6.4.3";

    public const string ProgrammvorlagenBesitzer = "1.6.4.3";

    public static string For(int opCode) => opCode switch
    {
        OpCodesList.ExamResultsUploadAck => ExamAndPrintFeedback,
        OpCodesList.PrintJobFailedToClient => Meldesystem,

        OpCodesList.LockStates => Sperrzustand,
        OpCodesList.TestPageFeedback => Testseite,
        OpCodesList.ServerVollVersion => Testseite,

        OpCodesList.ProgramLockTemplates => Programmsperre,
        OpCodesList.LockPrograms => Programmsperre,
        OpCodesList.ClientsAddedToExam => Programmsperre,
        OpCodesList.ExamSoftwareUpdated => Programmsperre,
        OpCodesList.UpdateExamSoftwareOrder => Programmsperre,

        OpCodesList.TeacherPresets => Lehrervoreinstellungen,

        OpCodesList.ReportCreated => Meldesystem,
        OpCodesList.ReportUpdated => Meldesystem,
        OpCodesList.ReportDeleted => Meldesystem,
        OpCodesList.ReportApproved => Meldesystem,
        OpCodesList.ReportMailSent => Meldesystem,
        OpCodesList.ReportMailFailed => Meldesystem,

        _ => Ungegatet
    };
}
