using DataTransferLibrary;
using System;
using System.IO;
using System.Security;
using System.Threading.Tasks;

namespace SharedLibrary
{
    /// <summary>
    /// Absender-DataInfos für den Abgabe-Download nach <see cref="OpCodesList.TransmittingAbgabeDownloadToServer"/> /
    /// <see cref="OpCodesList.TransmittingAbgabeDownloadToConsole"/>.
    /// </summary>
    public static class AbgabeDownloadSignal
    {
        public const int Ende = -1;
        public static DataInfo NichtVorhanden() => new DataInfo();

        /// <summary>
        /// Ziel vorhanden, aber ohne Nutzdaten (leere Datei bzw. leere
        /// Ordner/Unterordner-Struktur).
        /// </summary>
        public static DataInfo Leer(string zielPfad, bool istOrdner)
        {
            // Trimming the trailing separator first makes a folder path such as "abgabe\" yield
            // the name "abgabe" instead of an empty name.
            return new DataInfo
            {
                Name = Path.GetFileName(Path.TrimEndingDirectorySeparator(zielPfad)),
                IsFolder = istOrdner,
                TotalSize = 0,
            };
        }

        public static bool IstNichtVorhanden(DataInfo? info) =>
            info == null || (string.IsNullOrEmpty(info.Name) && string.IsNullOrEmpty(info.SourcePath) && info.TotalSize == 0);

        /// <summary>
        /// Das Ziel hat einen Namen, enthält aber keine Nutzdaten.
        /// </summary>
        public static bool IstLeer(DataInfo? info) => info != null && !string.IsNullOrEmpty(info.Name) && info.TotalSize == 0;

        /// <summary>
        /// Runs the file-system scan on the thread pool so callers can await it without blocking.
        /// </summary>
        public static Task<DataInfo?> AntwortOhneUebertragungAsync(string? zielPfad) =>
            Task.Run(() => AntwortOhneUebertragung(zielPfad));

        /// <summary>
        /// Liefert <c>null</c>, wenn das Ziel so beschaffen ist, dass die bestehende
        /// Nutzdaten-Übertragung (<c>UploadRekursiv</c>) gestartet oder fortgesetzt werden soll.
        /// </summary>
        private static DataInfo? AntwortOhneUebertragung(string? zielPfad)
        {
            // Directory.Exists and File.Exists return false for null, so a null path ends as
            // NichtVorhanden and the later uses of zielPfad never see null.
            bool istOrdner = Directory.Exists(zielPfad);
            if (!istOrdner && !File.Exists(zielPfad))
                return NichtVorhanden();

            // The empty check never follows a link. A null result hands it to the normal transfer.
            if (SichereDateiAufzaehlung.IstLink(zielPfad))
                return null;

            try
            {
                if (!istOrdner) return new FileInfo(zielPfad!).Length == 0 ? Leer(zielPfad!, false) : null;

                foreach (string datei in SichereDateiAufzaehlung.DateienRekursivOhneLinks(zielPfad))
                {
                    if (new FileInfo(datei).Length > 0)
                        return null; // Hat echte Nutzdaten -> volle Übertragung, auch bei gemischter Struktur.
                }

                // Reached only when every file found has length 0, which includes a folder with no
                // files at all.
                return Leer(zielPfad!, true);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException)
            {
                // Access and I/O errors fall back to the normal transfer instead of reporting the
                // target as empty or missing.
                return null;
            }
        }
    }
}
