using System.Reflection;
using System.Text.Json;
using DataTransferLibrary;
using SharedLibrary;

namespace LibraryTests;

public class ExamTests
{
    private static ExamParticipant Teilnehmer(string name, string login, string mac = "", bool gast = false) =>
        new() { FullName = name, UserName = login, MAC = mac, PCName = "PC" + mac, IsGuest = gast };

    [Fact]
    public void Teilnehmer_hinzufuegen_entfernen_und_finden()
    {
        var exam = new Exam();
        var anna = Teilnehmer("Anna Muster", "amuster", "01");
        exam.AddParticipant(anna);
        // A null participant is ignored, so the count stays 2.
        exam.AddParticipant(null!);
        exam.AddParticipant(Teilnehmer("Ben", "", "02"));

        Assert.Equal(2, exam.ParticipantsCount);
        Assert.Same(anna, exam.FindParticipantByMac("01"));
        // The MAC lookup is exact: "1" does not match "01".
        Assert.Null(exam.FindParticipantByMac("1"));
        Assert.Same(anna, exam.FindParticipantByFullName("Anna Muster"));
        // Full-name lookup is case-sensitive; user-name lookup is not.
        Assert.Null(exam.FindParticipantByFullName("anna muster"));
        Assert.Same(anna, exam.FindParticipantByUserName("AMUSTER"));
        // An empty login never matches, even though Ben has one.
        Assert.Null(exam.FindParticipantByUserName(""));

        Assert.True(exam.RemoveParticipant(anna));
        Assert.False(exam.RemoveParticipant(anna));
        Assert.Null(exam.FindParticipantByMac("01"));
    }

    [Fact]
    public void Gleiche_Namen_bekommen_den_Login_Gaeste_bleiben_aussen_vor()
    {
        var exam = new Exam();
        var anna1 = Teilnehmer("Anna Muster", "amuster1", "01");
        // Leading and trailing spaces and case are ignored when detecting equal names.
        var anna2 = Teilnehmer(" anna muster ", "amuster2", "02");
        // The guest shares the name but is not counted as a duplicate. It gets the "(Gast)"
        // prefix, and its folder name takes the PC name in brackets.
        var gast = Teilnehmer("Anna Muster", "", "03", gast: true);
        var ben = Teilnehmer("Ben", "ben", "04");
        foreach (var t in new[] { anna1, anna2, gast, ben })
            exam.AddParticipant(t);

        exam.UpdateNameAmbiguity();

        Assert.Equal("Anna Muster (amuster1)", anna1.DisplayName);
        // The folder name keeps the original spelling, so the trailing space plus the separator
        // give two spaces.
        Assert.Equal(" anna muster  (amuster2)", anna2.ResultFolderName);
        Assert.Equal("Ben", ben.DisplayName);
        Assert.Equal("(Gast) Anna Muster", gast.DisplayName);
        Assert.Equal("(Gast) Anna Muster [PC03]", gast.ResultFolderName);

        // Removing a duplicate has no effect until UpdateNameAmbiguity runs again.
        exam.RemoveParticipant(anna2);
        exam.UpdateNameAmbiguity();
        Assert.Equal("Anna Muster", anna1.DisplayName);
    }

    [Fact]
    public void Clients_Raeume_und_Dateien_folgen_ihren_Schluesseln()
    {
        var exam = new Exam();
        // A client without a MAC is rejected, as is a duplicate MAC.
        Assert.False(exam.AddClient(new ClientInfo()));
        Assert.True(exam.AddClient(new ClientInfo { MacAddress = "01" }));
        Assert.False(exam.AddClient(new ClientInfo { MacAddress = "01" }));
        Assert.True(exam.HasClient("01"));
        Assert.True(exam.RemoveClientByMac("01"));
        Assert.Empty(exam.GetClientsCopy());

        Assert.True(exam.AddRoom("A101"));
        Assert.False(exam.AddRoom("A101"));
        Assert.True(exam.AddRoom("B2"));
        // Rooms are joined with ", " in insertion order.
        Assert.Equal("A101, B2", exam.RoomNames);

        var ordner = new DataInfo
        {
            Name = "Material", IsFolder = true, TotalSize = 999,
            FilesInDirectory = [new DataInfo { TotalSize = 20 }, new DataInfo { TotalSize = 30 }],
        };
        // Total 1686 = 100 + 1536 + 50. The folder counts as the sum of its children (20 + 30),
        // not its own 999. Two equal names are both kept because size tells them apart.
        exam.AddFiles([new DataInfo { Name = "a.pdf", TotalSize = 100 }, new DataInfo { Name = "a.pdf", TotalSize = 1536 }, ordner]);
        Assert.Equal(1686, exam.TotalSize);
        // Files are matched by name plus formatted size, so "200 B" finds nothing.
        Assert.True(exam.HasFile("a.pdf", "100 B"));
        Assert.False(exam.HasFile("a.pdf", "200 B"));
        Assert.False(exam.RemoveFile("a.pdf", "200 B"));
        Assert.True(exam.RemoveFile("a.pdf", "100 B"));
        exam.AddFiles([new DataInfo { Name = "a.pdf" }]);
        // The remaining 1536-byte file and the sizeless one added above both go. Only the folder's
        // 50 is left.
        Assert.Equal(2, exam.RemoveFilesByName("a.pdf"));
        Assert.Equal(0, exam.RemoveFilesByName("a.pdf"));
        Assert.Equal(50, exam.TotalSize);
    }

    [Fact]
    public void Zustaende_setzen_Status_und_Loeschbarkeit()
    {
        var exam = new Exam();
        Assert.Equal(("ausstehend", true), (exam.Status, exam.IsDeletable));
        exam.IsExamStopped = true;
        Assert.Equal(("beendet", true), (exam.Status, exam.IsDeletable));
        // Preparing outranks stopped and makes the exam non-deletable.
        exam.IsExamPreparing = true;
        Assert.Equal(("in Vorbereitung", false), (exam.Status, exam.IsDeletable));
        exam.IsExamStarted = true;
        Assert.Equal("läuft", exam.Status);
        exam.IsExamPaused = true;
        Assert.Equal("pausiert", exam.Status);
        exam.IsExamPaused = false;
        Assert.Equal("pausiert", exam.Status);
    }

    [Fact]
    public void SnapshotForWire_ist_eine_losgeloeste_Kopie_der_IExam_Mitglieder()
    {
        var exam = new Exam
        {
            Name = "Mathe 10b", BlockInternetAccess = false, CopyToAbgabe = true, HideUnterlagen = true,
            IsExamStarted = true, PrinterQueueId = "q1", PrinterDisplayName = "Drucker Raum 1",
        };
        exam.AddParticipant(Teilnehmer("Anna Muster", "amuster", "01"));
        exam.AddFiles([new DataInfo { Name = "a.pdf", TotalSize = 100 }]);
        exam.AddClient(new ClientInfo { MacAddress = "01" });
        exam.AddRoom("A101");

        var kopie = exam.SnapshotForWire();
        exam.Name = "geändert";
        // The snapshot must be detached: later changes to the original, including its
        // participants, do not reach it.
        exam.GetParticipantsCopy()[0].FullName = "geändert";

        Assert.IsType<Exam>(kopie);
        Assert.Equal("Mathe 10b", kopie.Name);
        Assert.Equal((false, true, true, true, "läuft", false),
            (kopie.BlockInternetAccess, kopie.CopyToAbgabe, kopie.HideUnterlagen, kopie.IsExamStarted, kopie.Status, kopie.IsDeletable));
        Assert.Equal("Anna Muster", Assert.Single(kopie.GetParticipantsCopy()).FullName);
        Assert.True(kopie.HasFile("a.pdf", "100 B"));
        Assert.True(kopie.HasClient("01"));
        Assert.Equal(["A101"], kopie.Rooms);
        Assert.Equal("Drucker Raum 1", kopie.PrinterLabel);
        // The queue id is written under its PascalCase name.
        Assert.Equal("q1", JsonDocument.Parse(kopie.ToJson()).RootElement.GetProperty("PrinterQueueId").GetString());

        Assert.True(UnterlagenRegel.IstAusgeblendet(kopie));
        Assert.False(UnterlagenRegel.Angleichen(kopie));
        kopie.CopyToAbgabe = false;
        // Hiding needs both flags; with CopyToAbgabe off, HideUnterlagen alone does not hide.
        Assert.False(UnterlagenRegel.IstAusgeblendet(kopie));
        // Angleichen returns whether it changed anything. Here it clears HideUnterlagen, and a
        // second call is a no-op.
        Assert.True(UnterlagenRegel.Angleichen(kopie));
        Assert.False(kopie.HideUnterlagen);
        Assert.False(UnterlagenRegel.Angleichen(kopie));
    }
}

public class TeilnehmerLiveTests
{
    private static AbgabeFileInfo Datei(DateTime geaendert, long groesse = 10, bool unveraendert = false) =>
        new() { Name = "d", DateModified = geaendert, Size = groesse, IsUnchanged = unveraendert };

    [Fact]
    public void Sicherung_markiert_Dateien_nach_ihrem_Aenderungsdatum()
    {
        // A fixed time keeps the backup comparisons deterministic.
        var t = new DateTime(2026, 5, 1, 10, 0, 0);
        var alt = Datei(t.AddHours(-1));
        var neu = Datei(t.AddHours(1));
        var ordner = new AbgabeFileInfo { IsDirectory = true, DateModified = t.AddHours(5) };
        var teilnehmer = new ExamParticipant
        {
            LiveSnapshot = new AbgabeSnapshot { FileCount = 2, TotalSize = 20, Files = [ordner, alt, neu] },
        };
        // Without a backup time nothing counts as backed up.
        Assert.False(teilnehmer.AllFilesBackedUp);

        teilnehmer.LastBackupTime = t;
        // A file counts as backed up only if it was modified before LastBackupTime.
        Assert.True(alt.IsBackedUp);
        Assert.False(neu.IsBackedUp);
        Assert.False(teilnehmer.AllFilesBackedUp);

        teilnehmer.LastBackupTime = t.AddHours(2);
        Assert.True(neu.IsBackedUp);
        // The folder is newer than the backup, yet all files count as backed up, so directories
        // are ignored.
        Assert.False(ordner.IsBackedUp);
        Assert.True(teilnehmer.AllFilesBackedUp);

        teilnehmer.LiveSnapshot = new AbgabeSnapshot();
        // An empty snapshot never counts as fully backed up.
        Assert.False(teilnehmer.AllFilesBackedUp);
    }

    [Fact]
    public void Abgabe_Stand_aus_der_letzten_Meldung()
    {
        var ohneMeldung = new ExamParticipant();
        // Without a snapshot the submission is not reported empty, and downloadability depends
        // only on FullName.
        Assert.False(ohneMeldung.AbgabeLautMeldungLeer);
        Assert.False(ohneMeldung.AbgabeHerunterladbar);
        ohneMeldung.FullName = "Anna Muster";
        Assert.True(ohneMeldung.AbgabeHerunterladbar);
        Assert.Equal("", ohneMeldung.LiveTotalSizeString);

        var leer = new ExamParticipant { FullName = "Anna", LiveSnapshot = new AbgabeSnapshot() };
        Assert.True(leer.AbgabeLautMeldungLeer);
        Assert.False(leer.AbgabeHerunterladbar);
        // With no files, AllFilesUnchanged is false.
        Assert.False(leer.AllFilesUnchanged);

        var t = DateTime.Now;
        var gefuellt = new ExamParticipant
        {
            LiveSnapshot = new AbgabeSnapshot
            {
                FileCount = 2, TotalSize = 1536,
                Files = [Datei(t, unveraendert: true), Datei(t), new AbgabeFileInfo { IsDirectory = true, IsUnchanged = true }],
            },
        };
        Assert.True(gefuellt.AbgabeHerunterladbar);
        Assert.False(gefuellt.AbgabeLautMeldungLeer);
        // The directory is not counted, although it is marked unchanged.
        Assert.Equal(1, gefuellt.UnchangedFileCount);
        Assert.False(gefuellt.AllFilesUnchanged);
        // 1536 / 1024 = 1.5 KB. The expected text is built with the same culture-dependent format,
        // so the decimal separator matches.
        Assert.Equal(1.5.ToString("0.##") + " KB", gefuellt.LiveTotalSizeString);

        gefuellt.LiveSnapshot!.Files[1].IsUnchanged = true;
        Assert.True(gefuellt.AllFilesUnchanged);
    }
}

public class MeldungTests
{
    [Fact]
    public void DeepClone_behaelt_die_Id_und_kopiert_die_Listen()
    {
        var bericht = new Report
        {
            RoomName = "A101", Comment = "Maus defekt", Status = ReportStatus.Sent, MailTarget = ReportMailTarget.Both,
            AffectedPCs = [new ReportPC { PCName = "PC01", Row = 0, Column = 2, UserName = "anna" }],
            Attachments = [new ReportAttachment { FileName = "foto.png", SizeBytes = 3 }],
        };

        var kopie = bericht.DeepClone();

        // The clone keeps the Id but gets new lists and new items, so edits do not flow back.
        Assert.Equal(bericht.Id, kopie.Id);
        Assert.Equal((ReportStatus.Sent, ReportMailTarget.Both, "Maus defekt"), (kopie.Status, kopie.MailTarget, kopie.Comment));
        Assert.NotSame(bericht.AffectedPCs, kopie.AffectedPCs);
        Assert.NotSame(bericht.AffectedPCs[0], kopie.AffectedPCs[0]);
        Assert.Equal("PC01", kopie.AffectedPCs[0].PCName);
        Assert.NotSame(bericht.Attachments[0], kopie.Attachments[0]);
        Assert.Equal("foto.png", kopie.Attachments[0].FileName);
        kopie.AffectedPCs[0].PCName = "PC99";
        Assert.Equal("PC01", bericht.AffectedPCs[0].PCName);
    }

    [Theory]
    [InlineData(ReportStatus.Open, true, true, true)]
    [InlineData(ReportStatus.Approved, false, false, false)]
    [InlineData(ReportStatus.Sent, false, false, true)]
    [InlineData(ReportStatus.Resolved, false, false, false)]
    public void Status_bestimmt_was_erlaubt_ist(ReportStatus status, bool freigeben, bool bearbeiten, bool erledigen)
    {
        var bericht = new Report { Status = status };
        Assert.Equal((freigeben, bearbeiten, erledigen), (bericht.CanBeApproved, bericht.CanBeEdited, bericht.CanBeResolved));
    }

    [Fact]
    public void Anzeigen_von_Mailziel_Kategorie_Art_und_Platz()
    {
        // The default MailTarget shows as the external provider.
        Assert.Equal("IT-Dienstleister", new Report().MailTargetDisplay);
        Assert.Equal("Schulintern (Schuladmin, Hausmeister)", new Report { MailTarget = ReportMailTarget.Internal }.MailTargetDisplay);
        Assert.Equal("IT-Dienstleister + schulintern", new Report { MailTarget = ReportMailTarget.Both }.MailTargetDisplay);

        // The numeric value of Other is pinned.
        Assert.Equal(15, (int)ReportCategory.Other);
        Assert.Equal("Heizung / Klima", ReportCategoryHelper.GetDisplayName(ReportCategory.Heating));
        // Unknown enum values fall back to "Unbekannt" and the HelpCircle icon.
        Assert.Equal("Unbekannt", ReportCategoryHelper.GetDisplayName((ReportCategory)99));
        Assert.Equal("PowerSocketDe", ReportCategoryHelper.GetIcon(ReportCategory.PowerOutlet));
        Assert.Equal("HelpCircle", ReportCategoryHelper.GetIcon((ReportCategory)99));
        var it = ReportCategoryHelper.GetCategoriesForKind(ReportKind.It);
        var haus = ReportCategoryHelper.GetCategoriesForKind(ReportKind.Facility);
        // Network and Other belong to both kinds; 16 categories in total.
        Assert.Equal([ReportCategory.Network, ReportCategory.Other], it.Intersect(haus));
        Assert.Contains(ReportCategory.Mouse, it);
        Assert.Contains(ReportCategory.Sanitary, haus);
        Assert.Equal(16, it.Union(haus).Count());
        Assert.Equal("Haustechnik", ReportCategoryHelper.GetKindDisplayName(ReportKind.Facility));
        Assert.Equal("IT-Technik", ReportCategoryHelper.GetKindDisplayName(ReportKind.It));
        Assert.Equal(ReportMailTarget.Internal, ReportCategoryHelper.DefaultTargetForKind(ReportKind.Facility));
        Assert.Equal(ReportMailTarget.External, ReportCategoryHelper.DefaultTargetForKind(ReportKind.It));

        // Row and Column are zero-based, the display one-based: Row 0, Column 2 gives "Reihe 1,
        // Platz 3".
        Assert.Equal("Reihe 1, Platz 3", new ReportPC { Row = 0, Column = 2 }.PositionDisplay);
        Assert.True(new ReportPC { UserName = "anna" }.HasUser);
        // The placeholder text counts as no user.
        Assert.False(new ReportPC { UserName = "nicht zugewiesen" }.HasUser);
        Assert.False(new ReportPC().HasUser);
    }
}

public class OpCodeTests
{
    [Fact]
    public void Namen_sind_eindeutig_und_unbekannte_Codes_benannt()
    {
        // Collects every public int constant so that duplicate opcode values fail the test.
        var werte = typeof(OpCodesList).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.IsLiteral && f.FieldType == typeof(int))
            .Select(f => (int)f.GetRawConstantValue()!)
            .ToList();

        Assert.Equal(werte.Count, werte.Distinct().Count());
        Assert.Equal("Heartbeat", OpCodesList.GetName(OpCodesList.Heartbeat));
        Assert.Equal("ExamSoftwareUpdateResult", OpCodesList.GetName(3036));
        // Codes without a name render as "Unbekannt(n)".
        Assert.Equal("Unbekannt(2021)", OpCodesList.GetName(2021));
    }

    [Fact]
    public void Mindestversionen_und_echte_Modifikatoren()
    {
        Assert.Equal("1.6.4.3", OpCodeMinVersions.For(OpCodesList.TeacherPresets));
        Assert.Equal("1.6.3.4", OpCodeMinVersions.For(OpCodesList.TestPageFeedback));
        Assert.Equal(OpCodeMinVersions.Ungegatet, OpCodeMinVersions.For(OpCodesList.Heartbeat));

        Assert.False(RemoteKeyProtocol.KenntEchteModifikatoren("1.6.3.9"));
        Assert.True(RemoteKeyProtocol.KenntEchteModifikatoren("1.6.4.0"));
        // Versions compare per numeric part, so 1.10.0 is above 1.6.4.0.
        Assert.True(RemoteKeyProtocol.KenntEchteModifikatoren("1.10.0"));
        // Unparseable or empty versions are treated as too old.
        Assert.False(RemoteKeyProtocol.KenntEchteModifikatoren("keine Version"));
        Assert.False(RemoteKeyProtocol.KenntEchteModifikatoren(""));
    }
}

public class DrahtTests
{
    /// <summary>
    /// Under a camelCase policy, PascalCase names can only appear if the members fix their names
    /// explicitly.
    /// </summary>
    private static readonly JsonSerializerOptions KamelSchrift = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>Schreibt mit camelCase-Richtlinie; die festgelegten Namen müssen trotzdem stehen.</summary>
    private static T Rundreise<T>(T wert, params string[] namen)
    {
        string json = JsonSerializer.Serialize(wert, KamelSchrift);
        var felder = JsonDocument.Parse(json).RootElement.EnumerateObject().Select(p => p.Name).ToList();
        foreach (var name in namen)
            Assert.Contains(name, felder);
        return JsonSerializer.Deserialize<T>(json, KamelSchrift)!;
    }

    [Fact]
    public void Vorlagen_und_Voreinstellungen_behalten_Namen_und_Werte()
    {
        var id = Guid.NewGuid();
        var save = Rundreise(new TeacherPresetSave { RequestId = id, UserName = "anna", VerifiedGroups = ["Lehrer"] },
            "RequestId", "Preset", "UserName", "VerifiedGroups");
        Assert.Equal((id, "anna", "Lehrer"), (save.RequestId, save.UserName, save.VerifiedGroups.Single()));
        // Preset is present after the round trip even though it was never set.
        Assert.NotNull(save.Preset);

        var antwort = Rundreise(new TeacherPresetAnswer
        {
            RequestId = id, Trigger = TeacherPresetTrigger.Manual, Saved = true, SkipReason = TeacherPresetSkipReason.NoIdentity,
            UserName = "anna", OtherPcNames = ["PC02"], Plan = new TeacherPresetPlan { Room = "A101", ScreenMacs = ["01"] },
        }, "RequestId", "Trigger", "Preset", "Saved", "Plan", "SkipReason", "UserName", "OtherPcNames");
        Assert.Equal((TeacherPresetTrigger.Manual, true, "A101", "PC02"), (antwort.Trigger, antwort.Saved, antwort.Plan.Room, antwort.OtherPcNames.Single()));
        Assert.True(antwort.ProfilUnbekannt);
        Assert.Equal(["01"], antwort.Plan.ScreenMacs);

        var vorlage = Rundreise(new ProgramLockTemplateSave
        {
            SchoolWide = true, UserName = "anna", VerifiedGroups = ["Admins"],
            Template = new ProgramLockTemplate { Name = "Mathe", Owner = "anna", Programs = [new ProgramLockEntry { Name = "Rechner", ExecutablePath = @"C:\calc.exe" }] },
        }, "SchoolWide", "Template", "UserName", "VerifiedGroups");
        Assert.True(vorlage.SchoolWide);
        Assert.Equal(("Mathe", "anna", @"C:\calc.exe"), (vorlage.Template.Name, vorlage.Template.Owner, vorlage.Template.Programs[0].ExecutablePath));
    }

    [Theory]
    [InlineData(TeacherPresetSkipReason.ServerTooOld, true)]
    [InlineData(TeacherPresetSkipReason.NoIdentity, true)]
    [InlineData(TeacherPresetSkipReason.NoServerConnection, true)]
    [InlineData(TeacherPresetSkipReason.NoProfile, false)]
    [InlineData(TeacherPresetSkipReason.None, false)]
    public void ProfilUnbekannt_nur_fuer_drei_Gruende(TeacherPresetSkipReason grund, bool erwartet)
    {
        Assert.Equal(erwartet, new TeacherPresetAnswer { SkipReason = grund }.ProfilUnbekannt);
    }

    [Fact]
    public void Software_Server_und_Testseite_behalten_Namen_und_Werte()
    {
        var anfrage = Rundreise(new UpdateExamSoftwareRequest
        {
            ExamName = "Mathe", KillRunning = true, BasePrograms = ["Rechner"], Programs = [new ProgramLockEntry { Name = "Geo" }],
        }, "ExamName", "Programs", "KillRunning", "BasePrograms");
        Assert.Equal(("Mathe", true, "Rechner", "Geo"), (anfrage.ExamName, anfrage.KillRunning, anfrage.BasePrograms!.Single(), anfrage.Programs[0].Name));

        var info = Rundreise(new ExamSoftwareUpdatedInfo { ExamName = "Mathe", Sent = 3, Skipped = ["x.exe"], Programs = [new ProgramLockEntry { Name = "Geo" }] },
            "ExamName", "Sent", "Programs", "Skipped");
        Assert.Equal(("Mathe", 3, "x.exe", "Geo"), (info.ExamName, info.Sent, info.Skipped.Single(), info.Programs[0].Name));

        var ende = new DateTime(2027, 1, 31, 0, 0, 0, DateTimeKind.Utc);
        var konfig = Rundreise(new ServerConfigInfo { TrialEndsAt = ende, TeacherPresetsSupported = true, ExamModeBlockedText = "gesperrt", MeldesystemEnabled = false },
            "TrialEndsAt", "ProgramLockSupported", "AddClientsToExamSupported", "UpdateExamSoftwareSupported",
            "TeacherPresetsSupported", "ProgramLockTemplateOwnersSupported", "ExamModeBlocked", "ExamModeBlockedText", "meldesystemEnabled");
        Assert.Equal((ende, true, "gesperrt", false), (konfig.TrialEndsAt, konfig.TeacherPresetsSupported, konfig.ExamModeBlockedText, konfig.MeldesystemEnabled));
        // A missing field defaults to enabled.
        Assert.True(JsonSerializer.Deserialize<ServerConfigInfo>("{}")!.MeldesystemEnabled);

        var seite = Rundreise(new TestPageResult { Accepted = true, QueueId = "q1", PrinterName = "Drucker", Message = "ok" },
            "accepted", "queue", "name", "message");
        Assert.Equal((true, "q1", "Drucker", "ok"), (seite.Accepted, seite.QueueId, seite.PrinterName, seite.Message));
    }

    [Fact]
    public void Plan_ist_leer_ohne_MAC_Listen()
    {
        var plan = new TeacherPresetPlan { Room = "A101", Targets = 3, Programs = [new ProgramLockEntry()] };
        // Room, Targets and Programs do not count; only the MAC lists make a plan non-empty.
        Assert.True(plan.IstLeer);
        plan.PrinterMacs.Add("01");
        Assert.False(plan.IstLeer);
    }

    [Fact]
    public void Pipe_Name_laesst_sich_per_Umgebung_ueberschreiben()
    {
        var vorher = Environment.GetEnvironmentVariable("ROOMCONTROL_IPC_PIPE");
        try
        {
            // A whitespace-only value is treated as unset, so this reads the default name.
            Environment.SetEnvironmentVariable("ROOMCONTROL_IPC_PIPE", "  ");
            string standard = IpcConstants.LocalIpcPipeName;
            Environment.SetEnvironmentVariable("ROOMCONTROL_IPC_PIPE", "Test.Pipe");
            // The name is read from the environment on each access, not cached.
            Assert.Equal("Test.Pipe", IpcConstants.LocalIpcPipeName);
            Environment.SetEnvironmentVariable("ROOMCONTROL_IPC_PIPE", null);
            Assert.Equal(standard, IpcConstants.LocalIpcPipeName);
            Assert.NotEqual("Test.Pipe", standard);
        }
        finally
        {
            // The variable is process-wide, so the previous value is restored even when an
            // assertion fails.
            Environment.SetEnvironmentVariable("ROOMCONTROL_IPC_PIPE", vorher);
        }
    }
}
