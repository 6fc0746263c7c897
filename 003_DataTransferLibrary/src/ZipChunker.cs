using System.IO.Compression;
using Microsoft.Extensions.Logging;

namespace DataTransferLibrary;

public class ZipChunker : IDisposable
{
    public class ZipProgress
    {
        public int ProcessedFiles { get; set; }
        public int TotalFiles { get; set; }
        public string CurrentFile { get; set; } = "";
        /// <summary>
        /// Integer division truncates, so 2 of 3 files reports 66; with no files the result is 0
        /// rather than a division by zero.
        /// </summary>
        public int PercentComplete => TotalFiles > 0
            ? (ProcessedFiles * 100) / TotalFiles
            : 0;
    }

    /// <summary>
    /// Chunk size is 1,024,000 bytes, not 1 MiB; a 2,500,000-byte ZIP yields chunks 0 and 1 of
    /// 1,024,000 bytes and chunk 2 of 452,000.
    /// </summary>
    private const int _chunkSize = 1024 * 1000;
    private readonly string _sourcePath;
    private readonly string _tempFilePath;
    private readonly Func<string, bool>? _fileFilter; // null = alle Dateien aufnehmen
    private readonly ILogger? _logger; // optional — aufrufende Seite darf ohne Logger weiterarbeiten
    private bool _disposed;
    private bool _isInitialized;
    private long _zipSize;

    // Dateien, die trotz Wiederholung nicht ins ZIP aufgenommen werden konnten
    // (z. B. Quell-Datei von anderem Prozess exklusiv gesperrt).
    public List<string> FailedFiles { get; } = new();

    /// <summary>
    /// The temp file is created here, so even an instance that is never initialized leaves a file
    /// that only Dispose removes.
    /// </summary>
    public ZipChunker(string path, Func<string, bool>? fileFilter = null, ILogger? logger = null)
    {
        _sourcePath = path;
        _tempFilePath = Path.GetTempFileName();
        _fileFilter = fileFilter;
        _logger = logger;
    }

    /// <summary>
    /// Creates a ZIP file from the source directory or file.
    /// Must be called before using ChunkZipAsync() or GetZipSize().
    /// </summary>
    /// <exception cref="OperationCanceledException">If cancellationToken is cancelled</exception>
    public async Task InitializeAsync(IProgress<ZipProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Repeat calls are ignored, so the archive is built once and a second call cannot rebuild
        // it with different progress or filter.
        if (_isInitialized)
            return;

        // The archive is disposed before the file length is read, because the ZIP central
        // directory is only written on dispose.
        using (var fs = new FileStream(_tempFilePath, FileMode.Create, FileAccess.Write))
        using (var archive = new ZipArchive(fs, ZipArchiveMode.Create, true))
        {
            if (Directory.Exists(_sourcePath))
            {
                // Only files are enumerated, so empty subfolders do not appear in the archive.
                var allFiles = SichereDateiAufzaehlung.DateienRekursivOhneLinks(_sourcePath);
                if (_fileFilter != null)
                    allFiles = allFiles.Where(_fileFilter);
                // Materialized once so the total is known for progress and the enumeration is not
                // repeated.
                var files = allFiles.ToList();

                var processedFiles = 0;
                var totalFiles = files.Count;

                // Report initial progress with total count
                progress?.Report(
                    new ZipProgress
                    {
                        ProcessedFiles = 0,
                        TotalFiles = totalFiles,
                        CurrentFile = "Starte...",
                    }
                );

                // A file that fails is skipped and not counted, so ProcessedFiles can end below
                // TotalFiles; FailedFiles lists the gaps.
                foreach (var file in files)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Entry names are relative to the source folder, so the archive holds no
                    // absolute paths.
                    var relativePath = Path.GetRelativePath(_sourcePath, file);
                    if (await TryAddFileWithRetryAsync(archive, file, relativePath, cancellationToken))
                    {
                        processedFiles++;
                        progress?.Report(
                            new ZipProgress
                            {
                                ProcessedFiles = processedFiles,
                                TotalFiles = totalFiles,
                                CurrentFile = Path.GetFileName(file),
                            }
                        );
                    }
                }
            }
            else if (File.Exists(_sourcePath))
            {
                // A single file is stored under its bare name; if the path is neither folder nor
                // file, the result is an empty archive.
                progress?.Report(
                    new ZipProgress
                    {
                        ProcessedFiles = 0,
                        TotalFiles = 1,
                        CurrentFile = Path.GetFileName(_sourcePath),
                    }
                );

                if (await TryAddFileWithRetryAsync(archive, _sourcePath, Path.GetFileName(_sourcePath), cancellationToken))
                    progress?.Report(
                        new ZipProgress
                        {
                            ProcessedFiles = 1,
                            TotalFiles = 1,
                            CurrentFile = Path.GetFileName(_sourcePath),
                        }
                    );
            }
        }

        // The size is taken after the archive is closed and is what GetZipSize reports.
        _zipSize = new FileInfo(_tempFilePath).Length;
        _isInitialized = true;
    }

    // Eine Datei ins ZIP aufnehmen; bei kurzzeitiger Sperrung (IOException) wiederholen
    // (3 Versuche, 700 ms Abstand). Gelingt es nie, wandert sie nach FailedFiles.
    // Stopp-Signal: OperationCanceledException durchreichen.
    private async Task<bool> TryAddFileWithRetryAsync(
        ZipArchive archive, string filePath, string entryName, CancellationToken cancellationToken)
    {
        // Three attempts with two 700 ms waits between them, about 1.4 s at most per locked file.
        const int maxVersuche = 3;
        for (int versuch = 1; versuch <= maxVersuche; versuch++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // FileShare.ReadWrite lets files that another process still has open for writing
                // be read.
                using var originalFileStream = new FileStream(
                    filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // The file is read whole into a temporary copy first, so the entry is created only
                // after the last read: a failed read leaves no partial entry for a retry to double.
                using var kopie = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite,
                    FileShare.None, 81920, FileOptions.DeleteOnClose);
                await originalFileStream.CopyToAsync(kopie, 81920, cancellationToken);
                kopie.Position = 0;
                var entry = archive.CreateEntry(entryName, CompressionLevel.Fastest);
                using var entryStream = entry.Open();
                await kopie.CopyToAsync(entryStream, 81920, cancellationToken);
                return true;
            }
            catch (IOException ex)
            {
                if (versuch < maxVersuche)
                {
                    _logger?.LogWarning(
                        "Datei gesperrt, Wiederholung {Attempt}/{Max}: {File} ({Msg})",
                        versuch, maxVersuche, filePath, ex.Message);
                    // Cancellation during the wait ends the whole run instead of counting the
                    // file as failed.
                    await Task.Delay(700, cancellationToken);
                }
                else
                {
                    FailedFiles.Add(filePath);
                    _logger?.LogError(ex,
                        "Datei konnte NICHT ins Prüfungs-ZIP übernommen werden (endgültig): {File}",
                        filePath);
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                // Caught before the general handler so cancellation is not recorded as a failed
                // file.
                throw;
            }
            catch (Exception ex)
            {
                // Errors other than IO are not retried; the file is recorded and packing
                // continues.
                FailedFiles.Add(filePath);
                _logger?.LogError(ex,
                    "Unerwarteter Fehler beim Einpacken der Datei: {File}", filePath);
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Gets the total size of the ZIP file in bytes.
    /// </summary>
    /// <returns>Size in bytes</returns>
    /// <exception cref="InvalidOperationException">If InitializeAsync has not been called yet</exception>
    public long GetZipSize()
    {
        if (!_isInitialized)
            throw new InvalidOperationException(
                "ZipChunker not initialized. Call InitializeAsync first."
            );

        return _zipSize;
    }

    /// <summary>
    /// Streams the ZIP file as chunks.
    /// InitializeAsync must be called before using this method.
    /// </summary>
    /// <exception cref="InvalidOperationException">If InitializeAsync has not been called yet</exception>
    public async IAsyncEnumerable<(int chunkNumber, byte[] data)> ChunkZipAsync()
    {
        if (!_isInitialized)
            throw new InvalidOperationException(
                "ZipChunker not initialized. Call InitializeAsync first."
            );

        // Reads the finished temp file, so it is only valid after InitializeAsync and before
        // Dispose.
        using var stream = new FileStream(_tempFilePath, FileMode.Open, FileAccess.Read);
        int chunkCount = 0;
        int bytesRead;

        while (true)
        {
            // A fresh buffer per chunk, because yielded arrays are handed to the consumer and must
            // not be overwritten.
            var buffer = new byte[_chunkSize];
            bytesRead = await stream.ReadAsync(buffer, 0, _chunkSize);

            if (bytesRead <= 0)
                break;

            // Only the last chunk is shorter; it is copied so the receiver gets exactly the bytes
            // read.
            if (bytesRead < _chunkSize)
            {
                var trimmedBuffer = new byte[bytesRead];

                Array.Copy(buffer, trimmedBuffer, bytesRead);
                yield return (chunkCount, trimmedBuffer);
            }
            else
            {
                // Chunk numbers start at 0 and rise by one; -1 is reserved for the end marker.
                yield return (chunkCount, buffer);
            }

            chunkCount++;
        }

        // Markiert das Ende der Übertragung
        yield return (-1, Array.Empty<byte>());
    }

    /// <summary>
    /// Disposes the object and deletes the temporary ZIP file if it exists.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Interne Logik zum Bereinigen von Ressourcen.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
            return;

        if (disposing)
        {
            // Temporäre Datei löschen, wenn sie noch existiert
            if (File.Exists(_tempFilePath))
            {
                try
                {
                    // Deletion failures are swallowed so Dispose never throws.
                    File.Delete(_tempFilePath);
                }
                catch
                {
                    // Ignorieren, falls die Datei noch gesperrt ist oder
                    // der Nutzer keine Berechtigung hat (z.B. nach Windows-Neustart)
                }
            }
        }

        _disposed = true;
    }

    /// <summary>
    /// Finalizer für den Fall, dass Dispose() vergessen wurde.
    /// </summary>
    ~ZipChunker()
    {
        // The finalizer passes false, so the temp file is not deleted when Dispose was not called.
        Dispose(false);
    }
}
