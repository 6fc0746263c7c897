using System.Runtime.Versioning;

namespace DataTransferLibrary
{
    /// <summary>
    /// Ergebnis der Reparatur der abgegebenen Ergebnisse.
    /// </summary>
    public sealed record AbgabeReparaturBericht(int Repariert, int UebersprungeneLinks, int Gescheitert)
    {
        /// <summary>
        /// Wahr, wenn die Reparatur etwas bewirkt hat.
        /// </summary>
        public bool EtwasBewirkt => Repariert > 0;

        /// <summary>
        /// Ergebnis, wenn nichts zu reparieren war.
        /// </summary>
        public static AbgabeReparaturBericht Nichts => new(0, 0, 0);
    }
}
