namespace SharedLibrary;

// Diese Klasse nennt je OpCode die Mindestversion einer Konsole, die den Code
// noch versteht.
//
// Kein Eintrag heißt, dass der Code seit der ersten Version besteht.
public static class OpCodeMinVersions
{
    /// <summary>
    /// Returned for every code without an entry; it means any console version may send that code.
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

    /// <summary>
    /// Several codes share one constant, so changing a constant moves all of them. A code not
    /// listed here falls to Ungegatet rather than failing.
    /// </summary>
    public static string For(int opCode) => opCode switch
    {
        3029 => ExamAndPrintFeedback,
        2039 => Meldesystem,

        1049 => Sperrzustand,
        1050 => Testseite,
        3031 => Testseite,

        1051 => Programmsperre,
        3032 => Programmsperre,
        1052 => Programmsperre,
        1053 => Programmsperre,
        3035 => Programmsperre,

        1054 => Lehrervoreinstellungen,

        1041 => Meldesystem,
        1042 => Meldesystem,
        1043 => Meldesystem,
        1044 => Meldesystem,
        1045 => Meldesystem,
        1046 => Meldesystem,

        _ => Ungegatet
    };
}
