namespace SharedLibrary
{
    public interface IKonsolenNutzerErmittlung
    {
        KonsolenNutzer Ermittle();
        KonsolenNutzer ErmittleMitGeladenemProfil();
        string ErmittleSid();
    }

    public interface IKonsolenNutzerQuelle
    {
        QuellenAntwort Lies();
    }

    public interface IProfilPruefung
    {
        /// <summary>
        /// Takes a SID string such as ErmittleSid returns.
        /// </summary>
        bool HiveGeladen(string sid);
    }

    /// <summary>
    /// The positive values match the Win32 error codes of the same meaning. The negative ones are
    /// local and cannot collide with them.
    /// </summary>
    public static class KonsolenNutzerFehler
    {
        public const int Ausnahme = -1;
        public const int Namensuebersetzung = -2;
        public const int OhneSid = -3;
        public const int Intern = -4;
        public const int ZugriffVerweigert = 5;
        public const int KeinToken = 1008;
        public const int PrivilegFehlt = 1314;
    }

    public enum KonsolenNutzerQuelle
    {
        Sitzungstoken,
        Wmi,
    }

    /// <summary>
    /// "Nobody logged in" is kept apart from Fehler, so an empty console is not treated as a
    /// failure.
    /// </summary>
    public enum QuellenStatus
    {
        Angemeldet,
        NiemandAngemeldet,
        Fehler,
    }

    public enum SitzungszustandQuelle
    {
        Sitzungsinformation,
        Sitzungsaufzaehlung,
        Unbekannt,
    }
}
