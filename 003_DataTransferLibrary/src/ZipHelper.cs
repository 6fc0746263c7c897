/*
 * Extracts a ZIP archive into a target directory on a thread-pool task, reporting byte-based
 * progress and honouring cancellation between entries. UnzipAsync checks that the archive exists,
 * creates the target, sums the uncompressed entry lengths and then walks the entries in order. It
 * rejects any entry that resolves outside the target root, creates parent folders, and hands file
 * entries to ExtractEntryAsync. Unzip is a blocking wrapper that passes no progress or token.
 */
using System.IO.Compression;

namespace DataTransferLibrary;

public static class ZipHelper
{
    public class ZipProgress
    {
        public int CurrentFile { get; set; }
        public int TotalFiles { get; set; }
        public string CurrentFileName { get; set; } = "";
        public long ExtractedBytes { get; set; }
        public long TotalBytes { get; set; }
        /// <summary>
        /// The multiplication runs in long before the cast, so large archives do not overflow; for
        /// example, 50 of 200 bytes gives 25. A total of zero gives 0 instead of dividing by zero.
        /// </summary>
        public int PercentComplete => TotalBytes > 0
            ? (int)((ExtractedBytes * 100) / TotalBytes)
            : 0;
    }

    /// <summary>
    /// Entpackt ein ZIP-Archiv asynchron und unterstützt Fortschrittsberichterstattung und Abbruch
    /// </summary>
    /// <param name="zipPath">Pfad zur ZIP-Datei</param>
    /// <param name="extractPath">Zielverzeichnis</param>
    /// <param name="progress">Fortschrittsberichterstattung (optional)</param>
    /// <param name="cancellationToken">Abbruchtoken (optional)</param>
    /// <exception cref="Exception">Wird bei Problemen wie fehlende Datei, Sicherheitsprobleme etc. geworfen</exception>
    public static async Task UnzipAsync(
        string zipPath, 
        string extractPath,
        IProgress<ZipProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(zipPath))
            throw new FileNotFoundException($"Die ZIP-Datei '{zipPath}' wurde nicht gefunden.");

        if (!Directory.Exists(extractPath))
            Directory.CreateDirectory(extractPath);

        await Task.Run(async () =>
        {
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                var entries = archive.Entries;
                var totalFiles = entries.Count;
                // These are uncompressed lengths, the same figure added to extractedBytes after
                // each file, so the percentage tracks bytes written and reaches 100 at the end.
                var totalBytes = entries.Sum(e => e.Length);
                var extractedBytes = 0L;
                var currentFile = 0;
                var lastProgressReport = DateTime.MinValue;
                // Archives with more than 1000 entries use a 100 ms minimum spacing between
                // reports, smaller ones 50 ms.
                var progressReportInterval = TimeSpan.FromMilliseconds(totalFiles > 1000 ? 100 : 50);
                var lastReportedPercent = -1;

                foreach (var entry in entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    currentFile++;

                    // Path-Traversal-Schutz: Ziel muss unter extractPath liegen.
                    var destinationPath = Path.GetFullPath(Path.Combine(extractPath, entry.FullName));
                    // The root is normalised and given a trailing separator so a sibling folder
                    // that shares the prefix does not pass. For example, with root /data/out, the
                    // entry "../out2/x" resolves to /data/out2/x, which does not start with
                    // "/data/out/" and throws. Entries extracted before that point remain on disk.
                    var extractRoot = Path.GetFullPath(extractPath);
                    if (!Path.EndsInDirectorySeparator(extractRoot))
                        extractRoot += Path.DirectorySeparatorChar;
                    if (!destinationPath.StartsWith(extractRoot))
                        throw new IOException($"Entry is outside the target dir: {entry.FullName}");
                    // The parent folder is created for every entry, including directory entries,
                    // so empty folders from the archive also appear.
                    var directory = Path.GetDirectoryName(destinationPath);

                    if (!string.IsNullOrEmpty(directory))
                        Directory.CreateDirectory(directory);

                    // An entry with an empty Name is a directory entry whose FullName ends in a
                    // slash. It gets only the folder created above and adds no bytes.
                    if (!string.IsNullOrEmpty(entry.Name))
                    {
                        await ExtractEntryAsync(entry, destinationPath, cancellationToken);
                        extractedBytes += entry.Length;

                        // Calculate progress percentage
                        var percent = totalBytes > 0 
                            ? (int)((extractedBytes * 100) / totalBytes) 
                            : 0;
                        
                        // Time-based throttling with lower minimum threshold
                        var now = DateTime.UtcNow;
                        // A report is sent for the last entry, whenever the whole percent changes,
                        // or once the interval has passed. Because lastProgressReport starts at
                        // DateTime.MinValue, the first extracted file always qualifies.
                        var shouldReport = currentFile == totalFiles ||
                                          percent != lastReportedPercent ||
                                          (now - lastProgressReport >= progressReportInterval);
                
                        if (shouldReport && progress != null)
                        {
                            lastProgressReport = now;
                            lastReportedPercent = percent;
                            progress.Report(new ZipProgress
                            {
                                CurrentFile = currentFile,
                                TotalFiles = totalFiles,
                                CurrentFileName = entry.Name,
                                ExtractedBytes = extractedBytes,
                                TotalBytes = totalBytes
                            });
                        }
                    }
                }
                
                // Final progress report
                progress?.Report(new ZipProgress
                {
                    CurrentFile = totalFiles,
                    TotalFiles = totalFiles,
                    CurrentFileName = "",
                    ExtractedBytes = totalBytes,
                    TotalBytes = totalBytes
                });
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// FileMode.Create overwrites an existing file at the destination. The stream is opened for
    /// asynchronous I/O with an 81920-byte buffer, and it is flushed before disposal so write
    /// errors surface inside the awaited call.
    /// </summary>
    private static async Task ExtractEntryAsync(
        ZipArchiveEntry entry, 
        string destinationPath, 
        CancellationToken cancellationToken)
    {
        using (var entryStream = entry.Open())
        using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
        {
            await entryStream.CopyToAsync(fileStream, 81920, cancellationToken);
            await fileStream.FlushAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Synchrone Version von UnzipAsync (blockiert den aufrufenden Thread)
    /// </summary>
    /// <param name="zipPath">Pfad zur ZIP-Datei</param>
    /// <param name="extractPath">Zielverzeichnis</param>
    public static void Unzip(string zipPath, string extractPath)
    {
        // This blocks the caller until extraction finishes, and any exception from UnzipAsync is
        // rethrown directly rather than wrapped.
        UnzipAsync(zipPath, extractPath).GetAwaiter().GetResult();
    }
}
