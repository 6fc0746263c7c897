using DataTransferLibrary;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Security.Cryptography;

namespace SharedLibrary
{
    public static class DirectoryCopyHelper
    {
        /// <summary>
        /// Returns false at the first file or subfolder that fails, and anything already copied
        /// stays in place. Each recursion level compares its whole subtree again, so nested files
        /// are hashed once per ancestor level. Extra files already in the target also make the
        /// result false.
        /// </summary>
        public static async Task<bool> CopyDirectoryAsync(bool overwrite, string source, string target, ILogger logger)
        {
            try
            {
                Directory.CreateDirectory(target);

                foreach (string file in Directory.GetFiles(source))
                {
                    if (ShouldIgnoreFile(file))
                    {
                        logger.LogInformation("Skipped Office temp file: " + file);
                        continue;
                    }

                    // Symlinks überspringen.
                    if (UeberspringeLink(file, false, logger))
                        continue;

                    string filePath = Path.Combine(target, Path.GetFileName(file));
                    if (!await CopyFileAsync(overwrite, file, filePath, logger))
                        return false;
                }

                foreach (string directory in Directory.GetDirectories(source))
                {
                    // Junctions/Symlinks auf Verzeichnisebene überspringen.
                    if (UeberspringeLink(directory, true, logger))
                        continue;

                    string newDirectoryPath = Path.Combine(target, Path.GetFileName(directory));
                    if (!await CopyDirectoryAsync(overwrite, directory, newDirectoryPath, logger))
                        return false;
                }

                // Ziel vollstaendig mit Quelle vergleichen (Anzahl, Namen, Inhalt).
                return await DirectoriesEqualAsync(source, target, logger);
            }
            catch (Exception ex)
            {
                logger.LogError("Unhandled exception while copying directory. Source: {Source}, Target: {Target}, Error: {Message}", source, target, ex.Message);
                return false;
            }
        }

        // Kopiert eine Datei auf Ziel. Ohne Ueberschreiben wird eine vorhandene Zieldatei uebersprungen.
        private static async Task<bool> CopyFileAsync(bool overwrite, string source, string target, ILogger logger)
        {
            // Only the copy is inside this try. An exception from the verification below, such as
            // a file that has vanished, goes to the caller.
            try
            {
                // A skipped file returns true without any content check. In CopyDirectoryAsync
                // only the final folder comparison catches a differing existing file.
                if (!overwrite && File.Exists(target))
                {
                    logger.LogInformation("File already exists, skipped: " + target);
                    return true;
                }

                // FileShare.ReadWrite lets a file be read while another process writes it, and
                // such a file can then fail verification. FileMode.Create truncates an existing
                // target.
                await using (var sourceStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                await using (var destinationStream = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await sourceStream.CopyToAsync(destinationStream);
                }
            }
            catch (Exception ex)
            {
                logger.LogError("Failed to copy file. Source: {Source}, Target: {Target}, Error: {Error}", source, target, ex.Message);
                return false;
            }

            // Nach dem Kopieren sicherstellen, dass Ziel = Quelle (Groesse + Inhalt).
            return await FilesEqualAsync(source, target);
        }

        // Ergebnis des Nachholkopierens: kopiert, bereits vorhanden, fehlgeschlagen.
        public readonly record struct KopierErgebnis(int Kopiert, int Vorhanden, int Fehler);

        /// <summary>
        /// Kopiert rekursiv alle in "target" fehlenden Elemente aus "source" —
        /// ohne etwas zu loeschen. Bereits vorhandene Dateien werden nicht
        /// ueberschrieben, sondern nur gezaehlt.
        /// </summary>
        public static async Task<KopierErgebnis> KopiereFehlendeAsync(string source, string target, ILogger logger)
        {
            // One failing file does not stop the rest; it only raises the error count. If listing
            // a folder throws, that folder counts as one error and its remaining entries are not
            // visited. Ignored files and links in the source are not counted at all.
            int kopiert = 0, vorhanden = 0, fehler = 0;
            try
            {
                Directory.CreateDirectory(target);

                foreach (string file in Directory.GetFiles(source))
                {
                    if (ShouldIgnoreFile(file)) continue;
                    // Links in der Quelle werden nicht verfolgt, wie in CopyDirectoryAsync.
                    if (UeberspringeLink(file, false, logger))
                        continue;
                    string ziel = Path.Combine(target, Path.GetFileName(file));
                    try
                    {
                        // Existing files count as present without a content comparison. This check
                        // runs first, so the skip inside CopyFileAsync only matters if the file
                        // appears in between.
                        if (File.Exists(ziel))
                        {
                            vorhanden++;
                            continue;
                        }
                        if (await CopyFileAsync(overwrite: false, file, ziel, logger)) kopiert++;
                        else fehler++;
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Datei nicht kopierbar: {Quelle} -> {Ziel}", file, ziel);
                        fehler++;
                    }
                }

                foreach (string directory in Directory.GetDirectories(source))
                {
                    // Junctions/Symlinks der Quelle werden nicht betreten, sonst kaeme fremder Inhalt
                    // mit und ein Link auf einen Vorfahren liefe endlos.
                    if (UeberspringeLink(directory, true, logger))
                        continue;
                    string ziel = Path.Combine(target, Path.GetFileName(directory));
                    // A target folder that is a reparse point is not written through and counts as
                    // an error.
                    if (Directory.Exists(ziel) && new DirectoryInfo(ziel).Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        logger.LogWarning("Übersprungen: {Ziel} ist eine Verzeichnisverknüpfung und kein echter Ordner.", ziel);
                        fehler++;
                        continue;
                    }
                    var unter = await KopiereFehlendeAsync(directory, ziel, logger);
                    kopiert += unter.Kopiert;
                    vorhanden += unter.Vorhanden;
                    fehler += unter.Fehler;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kopieren fehlgeschlagen. Quelle: {Quelle}, Ziel: {Ziel}", source, target);
                fehler++;
            }
            return new KopierErgebnis(kopiert, vorhanden, fehler);
        }

        // Wahr, wenn der Eintrag der Quelle ein Link ist; er wird dann mit einer Warnung übersprungen.
        private static bool UeberspringeLink(string pfad, bool istOrdner, ILogger logger)
        {
            if (!SichereDateiAufzaehlung.IstLink(pfad))
                return false;
            if (istOrdner)
                logger.LogWarning("Übersprungen: {Ordner} ist eine Verzeichnisverbindung und kein echter Ordner.", pfad);
            else
                logger.LogWarning("Übersprungen: {Datei} ist ein Link und keine echte Datei.", pfad);
            return true;
        }

        private static bool ShouldIgnoreFile(string filePath)
        {
            string fileName = Path.GetFileName(filePath);
            // Example: "~$a.docx" and "$a.txt" are ignored, "a$.txt" is not.
            return fileName.StartsWith("~$") || fileName.StartsWith("$");
        }

        // Vergleicht zwei Ordner vollstaendig: gleiche Dateimenge (Namen inkl.
        // Unterordner) und bei Namensgleichheit auch identischer Inhalt.
        // Gibt true nur bei voller Uebereinstimmung.
        private static async Task<bool> DirectoriesEqualAsync(string dirA, string dirB, ILogger logger)
        {
            // Relative paths make both trees comparable by the same keys. Ignored files are left
            // out on both sides, so temp files never cause a mismatch.
            string[] relativeA = [.. SichereDateiAufzaehlung.DateienRekursivOhneLinks(dirA)
                .Where(f => !ShouldIgnoreFile(f))
                .Select(f => Path.GetRelativePath(dirA, f))
                .OrderBy(r => r)];

            string[] relativeB = [.. SichereDateiAufzaehlung.DateienRekursivOhneLinks(dirB)
                .Where(f => !ShouldIgnoreFile(f))
                .Select(f => Path.GetRelativePath(dirB, f))
                .OrderBy(r => r)];

            // Except and Intersect use case-sensitive string equality, so "A.txt" against "a.txt"
            // counts as missing on both sides.
            var onlyInA = relativeA.Except(relativeB).ToList();
            var onlyInB = relativeB.Except(relativeA).ToList();

            bool identical = true;

            // There is no early return, so every difference is logged before the result is given.
            if (onlyInA.Any() || onlyInB.Any())
            {
                identical = false;
                foreach (var f in onlyInA) logger.LogWarning("Nur in {Dir}: {RelPath}", dirA, f);
                foreach (var f in onlyInB) logger.LogWarning("Nur in {Dir}: {RelPath}", dirB, f);
            }

            // Nur Dateien vergleichen, die in beiden Ordnern vorhanden sind.
            var commonFiles = relativeA.Intersect(relativeB);

            foreach (var relative in commonFiles)
            {
                string fileA = Path.Combine(dirA, relative);
                string fileB = Path.Combine(dirB, relative);

                if (!await FilesEqualAsync(fileA, fileB))
                {
                    identical = false;
                    logger.LogWarning("Inhalt unterscheidet sich: {RelPath}\n  A: {FileA}\n  B: {FileB}",
                        relative, fileA, fileB);
                }
            }

            return identical;
        }

        // Vergleicht zwei Dateien: bei unterschiedlicher Groesse direkt false,
        // sonst SHA256-Hashvergleich.
        private static async Task<bool> FilesEqualAsync(string fileA, string fileB)
        {
            var infoA = new FileInfo(fileA);
            var infoB = new FileInfo(fileB);

            // Files of different length are never hashed. FileInfo.Length throws if a file does
            // not exist.
            if (infoA.Length != infoB.Length)
                return false;

            byte[] hashA = await ComputeHashAsync(fileA);
            byte[] hashB = await ComputeHashAsync(fileB);

            return hashA.SequenceEqual(hashB);
        }

        // Berechnet den SHA256-Hash einer Datei asynchron und gibt die Hash-Bytes zurueck.
        private static async Task<byte[]> ComputeHashAsync(string filePath)
        {
            await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sha = SHA256.Create();
            return await sha.ComputeHashAsync(stream);
        }
    }
}
