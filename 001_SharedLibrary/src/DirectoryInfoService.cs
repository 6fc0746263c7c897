/*
 * Logs one summary line for a directory: its total file size in binary units, the number of
 * immediate subfolders and how many items could not be read. Files in the root are summed
 * directly, then each first-level subfolder is counted and its whole subtree summed. Every failure
 * is caught locally and only raises the inaccessible count, so one bad item never stops the total.
 */
using Microsoft.Extensions.Logging;
using System.IO;

namespace SharedLibrary;

public static class DirectoryInfoService
{
    public static void LogDirectorySize(ILogger logger, string path)
    {
        try
        {
            // A missing path logs a warning and returns before anything is counted, so no summary
            // line is written.
            if (!Directory.Exists(path))
            {
                logger.LogWarning("Verzeichnis nicht gefunden: {Path}", path);
                return;
            }

            var directory = new DirectoryInfo(path);
            long totalBytes = 0;
            int subDirCount = 0;
            // Counts each file whose length cannot be read and each listing that throws; a failing
            // listing counts once, however many entries it hid.
            int inaccessibleCount = 0;

            // Dateien direkt im Stammverzeichnis
            try
            {
                foreach (var file in directory.EnumerateFiles())
                {
                    try
                    {
                        totalBytes += file.Length;
                    }
                    catch
                    {
                        inaccessibleCount++;
                    }
                }
            }
            catch
            {
                // StammVerzeichnis selbst nicht auflistbar
                inaccessibleCount++;
            }

            // Unterordner zählen und deren Inhalt rekursiv aufsummieren
            try
            {
                foreach (var subDir in directory.EnumerateDirectories())
                {
                    subDirCount++;
                    try
                    {
                        // Enumeration is lazy, so an error part way through a subtree ends that
                        // subtree with one count, while the bytes already added stay in the total.
                        foreach (var file in subDir.EnumerateFiles("*", SearchOption.AllDirectories))
                        {
                            try
                            {
                                totalBytes += file.Length;
                            }
                            catch
                            {
                                inaccessibleCount++;
                            }
                        }
                    }
                    catch
                    {
                        inaccessibleCount++;
                    }
                }
            }
            catch
            {
                inaccessibleCount++;
            }

            // Lesbare Einheit wählen
            string sizeDisplay = FormatSize(totalBytes);

            logger.LogInformation(
                "Verzeichnis: {Path} | Größe: {Size} | Unterordner (1. Ebene): {SubDirCount} | Nicht zugreifbare Elemente: {Inaccessible}",
                path, sizeDisplay, subDirCount, inaccessibleCount);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Fehler beim Ermitteln der Verzeichnisgröße für: {Path}", path);
        }
    }

    // Formatiert Bytes als lesbare Größe (1024er-Basis).
    private static string FormatSize(long bytes) => bytes switch
    {
        >= 1_073_741_824 => $"{bytes / 1_073_741_824.0:F2} GB",
        >= 1_048_576 => $"{bytes / 1_048_576.0:F2} MB",
        >= 1_024 => $"{bytes / 1024.0:F2} KB",
        _ => $"{bytes} Bytes"
    };
}
