/*
 * Defines the integer message codes used on the connections between console, server, client and
 * service, grouped by region, plus GetName, which maps a code back to its constant name. GetName
 * reads a dictionary built once, on first use of the class, by reflecting over the public const
 * int fields; non-constant fields such as the dictionary itself are filtered out. Fields are
 * grouped by value before the dictionary is built, so two constants sharing a value would not make
 * the initializer throw, and GetName would return whichever name reflection lists first. Unknown
 * values return "Unbekannt(n)" instead of throwing.
 */
using System.Linq;

/// <summary>
/// List of opcodes
/// </summary>
public static class OpCodesList
{
    #region general

    /// <summary>
    /// This region uses two ranges: small values starting at 2, and a second range starting at
    /// 1001. The names pair many lower-range codes with an upper-range counterpart, such as
    /// AskForRooms (4) and Rooms (1002), or AskForAllExams (10) and ListOfAllExams (1006).
    /// </summary>
    public const int AuthenticationFeedback = 1001;
    /// <summary>
    /// Each value is a const, so other assemblies compile the number into their own code. A changed
    /// value therefore only takes effect where every sender and receiver has been rebuilt. Renaming
    /// a constant changes what GetName reports, but not the number that is sent.
    /// </summary>
    public const int Heartbeat = 2;
    public const int TryAuthentication = 3;
    public const int AskForRooms = 4;
    public const int Rooms = 1002;
    public const int SaveRoomLayout = 5;
    public const int DeleteRoom = 6;
    public const int AddRoom = 7;
    public const int AskForListOfOnlineClients = 8;
    public const int ListOfOnlineClients = 1003;
    public const int CheckExamName = 9;
    public const int CheckExamNameFeedback = 1004;
    public const int ExamCreationFeedback = 1005;
    public const int AskForAllExams = 10;
    public const int ListOfAllExams = 1006;
    public const int PrepareExam = 11;
    public const int StartExam = 12;
    public const int PauseExam = 13;
    public const int StopExam = 14;
    public const int AskForRoomLayout = 15;
    public const int DeleteExam = 16;
    public const int AskForExamResults = 17;
    public const int ForwardScreenshotToConsoles = 1007;
    public const int WakeUpSelectedClientsOrder = 19;
    public const int ShutdownSelectedClientsOrder = 20;
    public const int RestartSelectedClientsOrder = 21;
    public const int NewExamParticipant = 1008;
    public const int LockScreensOfSelectedClientsOrder = 23;
    public const int InitializeNewScreenSharingSession = 24;
    public const int SendScreenSharingScreenshotToServer = 25;
    public const int StopScreenSharingSession = 26;
    public const int OpenScreenSharingWindow = 27;
    public const int OpenScreenSharingFull = 28;
    public const int RoomLayout = 1009;
    public const int LockScreenOfClientOrder = 29;
    public const int WakeUpClientOrder = 30;
    public const int ShutdownClientOrder = 31;
    public const int RestartClientOrder = 32;
    public const int StartTransmittingScreenOrder = 33;
    public const int StopTransmittingScreenOrder = 34;
    /// <summary>
    /// GetName reports names exactly as spelled, so 35 yields "LockUserInputOrdner".
    /// </summary>
    public const int LockUserInputOrdner = 35;
    public const int RemoteKey = 36;
    public const int MousePosition = 37;
    public const int RequestCollectingFilesToServer = 38;
    public const int AskForExamFiles = 39;
    public const int ConsoleConnected = 40;
    public const int ConsoleDisconnected = 41;
    public const int UpdateParticipantFiles = 42;
    public const int TransmittingExamResultChunkToServer = 43;
    public const int UploadExamResultsToConsole = 1010;
    public const int ExamFilesPresent = 44;
    public const int NotInvolvedInExam = 45;
    public const int SendUserName = 46;
    public const int ClientHasDisconnected = 47;
    public const int Goodbye = 48;
    public const int SendScreenshotToServer = 49;
    public const int ExamUserAuthentication = 50;
    public const int SendClientScreenshotToServer = 51;
    public const int ServerConnectionState = 1011;
    public const int ConnectionIsOnline = 1012;
    public const int ConnectionIsOffline = 1013;
    public const int CreateExam = 55;
    public const int AskServerForRunningExam = 56;
    public const int AskForSpecificRooms = 57;
    public const int TransmittingCollectedFilesToConsole = 1017;
    public const int TeacherGroupNames = 1018;
    public const int SpecificRooms = 1019;
    public const int Notification = 1020;
    public const int RoomActivated = 1021;
    public const int UpdateSoftwareList = 59;
    public const int SoftwareList = 1022;
    public const int AskForSoftwareList = 60;
    public const int ClientLoggedOut = 1024;
    public const int AuthenticatedMacs = 1025;
    public const int SendVersion = 61;
    public const int ChangeExamPC = 62;
    public const int ReceiveMovedExamResultsFolderToServer = 63;
    public const int AskForServerLogs = 64;
    public const int LockInternetOfSelectedClientsOrder = 65;
    public const int LockInternetOfClientOrder = 66;
    /// <summary>
    /// No constant here has the value 67. Gaps such as 18, 22, 52–54, 58, 76 and 77 are also
    /// unassigned. A new code must take a value no other constant uses, otherwise GetName can
    /// report only one of the names.
    /// </summary>
    public const int RenameRoom = 68;

    /// <summary>
    /// The distribution codes come in pairs: space check 69 with console feedback 1027, and chunk
    /// 70 with console feedback 1028. The client feedback codes 72 and 73 stay in the lower range,
    /// while the client-bound check and chunk codes, 2026 and 2027, sit in the client ←→ service
    /// region.
    /// </summary>
    public const int CheckForSpaceDistributionToServer = 69;
    public const int FeedbackCheckForSpaceDistributionServer = 1027;
    public const int TransmittingDistributionChunkToServer = 70;
    public const int FeedbackTransmittingDistributionChunkToConsole = 1028;

    public const int ClientIsConnected = 71;
    public const int FeedbackCheckForSpaceDistributionClient = 72;
    public const int FeedbackTransmittingDistributionChunkToClient = 73;

    public const int AskForDistributionQueue = 74;
    public const int DistributionQueue = 1029;
    public const int DeleteDistributionQueueItem = 75;
    public const int DistributionProgressInfoToConsole = 1030;
    public const int DistributedItemDeletedToConsole = 1031;

    /// <summary>
    /// The exam-files codes follow the same split. Codes 78, 79 and 81 are named toward the server
    /// and 80 is client feedback, all in the lower range. The console feedback codes are 1032 and
    /// 1033, and the client-bound check is 2029.
    /// </summary>
    public const int CheckForSpaceExamFilesToServer = 78;
    public const int TransmittingExamDataChunkToServer = 79;
    public const int FeedbackCheckForSpaceExamFilesClient = 80;
    public const int TransmittingAdditionalExamDataChunkToServer = 81;
    public const int FeedbackCheckForSpaceExamFilesServer = 1032;
    public const int FeedbackTransmittingExamFilesChunkToConsole = 1033;
    
    public const int DeleteExamFile = 82;

    public const int TransmittingCollectedFilesToServer = 83;
    public const int ClientHasNoSpaceForExamFiles = 1034;

    public const int RemoveClientFromExam = 84;

    public const int ExamDashboardOpend = 85;

    public const int ScreenshotStreamingToServer = 86;
    public const int InspectStreamingToServer = 87;
    public const int InspectStreamingToConsole = 1035;

    public const int LogoutSelectedClientsOrder = 88;
    public const int LogoutClientOrder = 89;
    public const int LockPrintersOfSelectedClientsOrder = 90;
    public const int LockPrintersOfClientOrder = 91;
    public const int ExamGuestAuthentication = 92;

    /// <summary>
    /// Named after AbgabeSnapshot: 93 is toward the server and 1036 toward the console. The related
    /// StartAbgabeWatching and StopAbgabeWatching codes are 2037 and 2038 in the client ←→ service
    /// region.
    /// </summary>
    public const int AbgabeSnapshotToServer = 93;
    public const int AbgabeSnapshotToConsole = 1036;

    /// <summary>
    /// AbgabeDownloadSignal refers to the two Transmitting codes for its DataInfo replies,
    /// including its NichtVorhanden and Leer markers. By name, the client-bound counterpart of the
    /// request is RequestAbgabeDownloadToClient (2036).
    /// </summary>
    public const int RequestAbgabeDownload = 94;
    public const int TransmittingAbgabeDownloadToServer = 95;
    public const int TransmittingAbgabeDownloadToConsole = 1037;

    public const int TriggerBackupNow = 96;
    public const int BackupStatusUpdate = 1038;

    public const int VerifiedConsoleGroups = 97;
    public const int VerifiedClientGroups = 98;

    public const int PrintJobToServer = 99;
    public const int AskForCupsPrinters = 100;
    public const int CupsPrintersList = 1039;

    public const int TransferExam = 101;

    public const int AskForTeacherGroupNames = 102;

    public const int CreateReport = 103;
    public const int AskForReports = 104;
    public const int ReportsReceived = 1040;

    public const int ApproveReport = 105;
    public const int DeleteReport = 106;
    public const int UpdateReport = 107;
    public const int ReportCreated = 1041;
    public const int ReportUpdated = 1042;
    public const int ReportDeleted = 1043;
    public const int ReportApproved = 1044;

    public const int AskForReplyToAddress = 108;
    public const int SaveReplyToAddress = 109;
    public const int ReportMailSent = 1045;
    public const int ReportMailFailed = 1046;
    public const int ReplyToAddressReceived = 1047;

    public const int ResolveReport = 110;

    public const int AskForServerConfig = 111;
    public const int ServerConfig = 1048;

    public const int LockProgramsOfSelectedClientsOrder = 112;
    public const int LockStates = 1049;

    public const int SaveProgramLockTemplate = 113;
    public const int DeleteProgramLockTemplate = 114;
    public const int AskForProgramLockTemplates = 115;
    public const int TestPageFeedback = 1050;
    public const int ProgramLockTemplates = 1051;
    public const int AddClientsToExam = 116;
    public const int ClientsAddedToExam = 1052;
    public const int UpdateExamSoftware = 117;
    public const int ExamSoftwareUpdated = 1053;

    public const int AskForTeacherPresets = 118;
    public const int SaveTeacherPresets = 119;
    public const int TeacherPresets = 1054;

    public const int SaveOwnedProgramLockTemplate = 120;
    /// <summary>
    /// The lower range of this region ends at 121 and the upper range at 1054, so 122 and 1055 are
    /// the next unused values above them.
    /// </summary>
    public const int DeleteOwnedProgramLockTemplate = 121;
    #endregion

    #region client ←→ service

    /// <summary>
    /// Client ←→ service codes use 2001–2039 and service ←→ service codes use 3001–3036, so a
    /// thousands digit of 2 or 3 identifies the region.
    /// </summary>
    public const int SetScreenshotMode = 2001;
    public const int ShowExamLoginScreen = 2002;

    public const int ExamStarted = 2003;
    public const int ExamPaused = 2004;
    public const int ExamStopped = 2005;
    public const int WaitForExamStart = 2006;
    public const int LockScreenOrder = 2007;
    public const int SendSceenSharingScreenshotToClient = 2008;
    public const int StopSceenSharingToClient = 2009;
    public const int ShowScreenSharingWindow = 2010;
    public const int ShowScreenSharingFull = 2011;
    public const int BeginTransmittingScreen = 2012;
    public const int EndTransmittingScreen = 2013;
    public const int LockUserInput = 2014;
    public const int SetMousePosition = 2015;
    public const int PressKey = 2016;
    public const int ExamParticipantLoggedIn = 2017;
    public const int ExamParticipantAlreadyExists = 2018;
    public const int WrongExamParticipantCredentials = 2019;
    public const int ShowExamReLoginScreen = 2020;
    /// <summary>
    /// No constant has the value 2021, 2023 or 2025.
    /// </summary>
    public const int RequestCollectingFilesToClient = 2022;
    public const int CurrentExam = 2024;
    public const int CheckForSpaceDistributionToClient = 2026;
    public const int TransmittingPendingDistributionChunkToClient = 2027;
    public const int DeleteDistributedDataToClient = 2028;

    public const int CheckForSpaceExamFilesToClient = 2029;
    public const int ReCheckForExamFiles = 2030;
    public const int DeleteExamFileToClient = 2031;
    public const int FeedbackTransmittingCollectedFilesToClient = 2032;
    public const int ScreenshotStreamingToClient = 2033;
    public const int CopyToAbgabe = 2034;

    public const int ExamGuestAlreadyRegisteredOnPC = 2035;

    public const int RequestAbgabeDownloadToClient = 2036;
    public const int StartAbgabeWatching = 2037;
    public const int StopAbgabeWatching = 2038;
    public const int PrintJobFailedToClient = 2039;

    #endregion

    #region service ←→ service

    /// <summary>
    /// Values 3010 and 3016 are not assigned in this range.
    /// </summary>
    public const int SetRunningExam = 3001;
    public const int PrepareExamOrder = 3002;
    public const int StartExamOrder = 3003;
    public const int PauseExamOrder = 3004;
    public const int StopExamOrder = 3005;
    public const int IdentifyAsConsole = 3006;
    public const int IdentifyAsClient = 3007;
    public const int ClientUserLoaded = 3008;
    public const int RunningExam = 3009;
    public const int ShutdownClient = 3011;
    public const int RestartClient = 3012;
    public const int LockScreen = 3013;
    public const int SendScreenSharingScreenshotToService = 3014;
    public const int ConsoleAuthenticated = 3015;
    public const int AskServiceForRunningExam = 3017;

    public const int VersionChecked = 3018;

    public const int ExamLoginScreenOpened = 3019;

    public const int MoveExamResultsFolder = 3020;
    public const int ReceiveMovedExamResultsFolderToService = 3021;
    public const int ResetExamLogin = 3022;

    public const int LockInternet = 3023;
    public const int DisableAutoProxy = 3024;
    public const int EnableAutoProxy = 3025;

    public const int LogoutClient = 3026;

    public const int LockPrinters = 3027;

    public const int SetClientProtected = 3028;
    public const int ExamResultsUploadAck = 3029;

    public const int PrintTestPageOrder = 3030;

    public const int ServerVollVersion = 3031;
    public const int LockPrograms = 3032;
    public const int ProgramLockRejected = 3033;
    public const int ClientSessionEnding = 3034;

    public const int UpdateExamSoftwareOrder = 3035;
    /// <summary>
    /// GetName(3036) returns "ExamSoftwareUpdateResult", while an unassigned value such as 3010
    /// returns "Unbekannt(3010)".
    /// </summary>
    public const int ExamSoftwareUpdateResult = 3036;

    #endregion

    /// <summary>
    /// Liefert den konstanten Namen eines OpCodes oder "Unbekannt(n)".
    /// Cache über Dictionary.
    /// </summary>
    public static string GetName(int opcode)
        => _names.TryGetValue(opcode, out string? name) ? name : $"Unbekannt({opcode})";

    #region names

    /// <summary>
    /// Reflection-Namensmap aller OpCode-Konstanten (pro Code der erste Konstantenname).
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, string> _names
        = typeof(OpCodesList).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static
                                      | System.Reflection.BindingFlags.FlattenHierarchy)
            .Where(f => f.IsLiteral && !f.IsInitOnly && f.FieldType == typeof(int))
            .GroupBy(f => (int)f.GetRawConstantValue()!)
            .ToDictionary(g => g.Key, g => g.First().Name);

    #endregion
}
