/*
 * Validates a local file or folder, packs it into a ZIP through ZipChunker and hands the archive
 * to caller-supplied callbacks in numbered chunks, reporting progress and problems along the way.
 * Every public upload except the raw-ZIP one funnels into the generic UploadWithZipChunkerAsync.
 * Each passes its extra routing data as a tuple state, which an adapter lambda unpacks back into
 * the caller's callback signature. Validation failures are surfaced through the events rather than
 * exceptions, after which the methods return early, with false or without a result.
 * UploadRawZipToClientAsync instead reads an existing ZIP straight from disk and ends with an
 * extra callback of index -1.
 */
using Microsoft.Extensions.Logging;
using System.IO;

namespace DataTransferLibrary
{
    public class UploadData
    {
        // Properties
        private readonly ILogger _logger;
        /// <summary>
        /// Default size limit in megabytes; passing 0 or a negative value as maxFileSizeMb switches
        /// the size check off, as UploadExamResultsFilesToServerAsync does.
        /// </summary>
        private const int MaxFileSizeMb = 2000;

        /// <summary>
        /// Initializes a new instance of the <see cref="UploadData"/> class.
        /// </summary>
        /// <param name="logger">Der Logger.</param>
        public UploadData(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Handles the event triggered when a specified path does not exist.
        /// </summary>
        public event Action<string>? PathNotExistingEvent;

        /// <summary>
        /// Handles the event triggered when a processed file exceeds the maximum allowed size.
        /// </summary>
        public event Action<DataInfo>? FileSizeExceededEvent;

        /// <summary>
        /// Handles the event triggered when a directory is empty.
        /// </summary>
        public event Action<string>? DirectoryEmptyEvent;

        /// <summary>
        /// Handles the event triggered when there is no sufficient storage space left for transmitting the provided file.
        /// </summary>
        public event Action<DataInfo>? NoSpaceLeftAtTargetEvent;

        /// <summary>
        /// Handles the event triggered when the ZIP container consists only of folders and no files (empty container).
        /// </summary>
        public event Action<string>? TargetIsEmptyEvent;

        /// <summary>
        /// Handles the event triggered when one or more collected source files could not be read
        /// (e.g. locked by another process) and were consequently skipped.
        /// </summary>
        public event Action<IReadOnlyList<string>>? FilesSkippedEvent;

        /// <summary>
        /// Validates a file or directory path and creates a DataInfo. Fires events on validation failure.
        /// </summary>
        /// <returns>DataInfo if validation passes, null otherwise</returns>
        private async Task<DataInfo?> ValidateAndCreateDataInfoAsync(
            string path,
            int maxFileSizeMb = MaxFileSizeMb)
        {
            // Both files and directories are accepted; only when neither exists is
            // PathNotExistingEvent raised and null returned.
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                PathNotExistingEvent?.Invoke(path);
                return null;
            }

            // A null result from DataInfo.CreateAsync is only logged and raises no event, so
            // subscribers are not told about this case.
            var dataInfo = await DataInfo.CreateAsync(path);

            if (dataInfo == null)
            {
                _logger.LogError("Failed to create DataInfo for path: " + path);
                return null;
            }

            // The check is skipped entirely when maxFileSizeMb is 0 or below; otherwise
            // DataInfo.TotalSize is compared with the limit converted to bytes.
            if (maxFileSizeMb > 0 &&
                dataInfo.TotalSize > HelperMethods.ConvertMbToBytes(maxFileSizeMb))
            {
                FileSizeExceededEvent?.Invoke(dataInfo);
                _logger.LogError(
                    "Die zulässige maximale Größe wurde mit der Datei \"" + dataInfo.SourcePath + "\" überschritten.");
                return null;
            }

            // Runs after the size check, so an empty folder is reported as empty only once it has
            // passed the size limit; a single file never reaches this test.
            if (dataInfo.IsFolder && HelperMethods.IsDirectoryEmpty(path))
            {
                DirectoryEmptyEvent?.Invoke(dataInfo.SourcePath);
                return null;
            }

            return dataInfo;
        }

        /// <summary>
        /// Common upload logic using streaming ZIP creation.
        /// </summary>
        private async Task<bool> UploadWithZipChunkerAsync<TState>(
            string path,
            TState state,
            Func<TState, DataInfo, int, byte[], Task<bool>> transmitChunkAsync,
            IProgress<UploadProgress>? progress = null,
            CancellationToken cancellationToken = default,
            int maxFileSizeMb = MaxFileSizeMb,
            bool failIfAnyFileSkipped = false)
        {
            // When a public wrapper has already validated, this second pass repeats the same
            // checks and raises the same events if the path has changed in between.
            var dataInfo = await ValidateAndCreateDataInfoAsync(path, maxFileSizeMb);
            if (dataInfo == null) return false;

            // Stream ZIP from source path (handles both files and folders)
            using var chunkedZipStreamer = new ZipChunker(path, null, _logger);

            // The try covers ZIP building and transmission. OperationCanceledException is reported
            // as Failed and rethrown, while any other exception is logged, reported as Failed with
            // its message and turned into false.
            try
            {
                // Initialize ZIP
                progress?.Report(new UploadProgress
                {
                    Phase = UploadPhase.Initializing,
                    StatusText = "Vorbereitung..."
                });

                // Adapts ZipChunker progress to UploadProgress. Progress<T> invokes the handler on
                // the synchronization context captured when it is constructed here.
                var zipProgress = new Progress<ZipChunker.ZipProgress>(zp =>
                {
                    // With at most one file, a file count gives no useful percentage, so the
                    // status shows the current file name instead; for example, TotalFiles 1 yields
                    // "ZIP erstellen: name...".
                    bool isIndeterminate = zp.TotalFiles <= 1;
                    progress?.Report(new UploadProgress
                    {
                        Phase = UploadPhase.CreatingZip,
                        PercentComplete = zp.PercentComplete,
                        ProcessedFiles = zp.ProcessedFiles,
                        TotalFiles = zp.TotalFiles,
                        IsIndeterminate = isIndeterminate,
                        StatusText = isIndeterminate
                            ? $"ZIP erstellen: {zp.CurrentFile}..."
                            : $"ZIP erstellen: {zp.ProcessedFiles}/{zp.TotalFiles} Dateien ({zp.PercentComplete}%)"
                    });
                });

                // Awaited before FailedFiles, GetZipSize and ChunkZipAsync are used; the steps
                // below rely on this order.
                await chunkedZipStreamer.InitializeAsync(zipProgress, cancellationToken);

                // Report files that could not be read (locked etc.) and were left out of the archive.
                if (chunkedZipStreamer.FailedFiles.Count > 0)
                {
                    // ToList hands subscribers a copy of the skipped paths. The event fires
                    // whether or not the upload is aborted afterwards.
                    FilesSkippedEvent?.Invoke(chunkedZipStreamer.FailedFiles.ToList());
                }

                // Only UploadExamResultsFilesToServerAsync sets this flag; elsewhere, skipped
                // files leave a smaller archive that is still sent.
                if (failIfAnyFileSkipped && chunkedZipStreamer.FailedFiles.Count > 0)
                {
                    _logger.LogError(
                        "Upload abgebrochen: {Count} Datei(en) konnten nicht eingepackt werden ({Files})",
                        chunkedZipStreamer.FailedFiles.Count,
                        string.Join(", ", chunkedZipStreamer.FailedFiles));
                    progress?.Report(new UploadProgress
                    {
                        Phase = UploadPhase.Failed,
                        StatusText = "Unvollständig: gesperrte Datei(en)"
                    });
                    return false;
                }

                long totalSize = chunkedZipStreamer.GetZipSize();
                // The estimate uses 1,024,000 bytes per chunk, the same size as the raw-ZIP path;
                // for example, 2,500,000 bytes gives ceil(2.44) = 3 chunks. The value only feeds
                // progress and log text.
                int totalChunks = (int)Math.Ceiling(totalSize / 1024000.0);
                // Integer division truncates, so 2,500,000 bytes is logged as 2 MB.
                _logger.LogInformation($"Starting upload: {totalSize / (1024 * 1024)} MB in ~{totalChunks} chunks");

                // Stream and transmit chunks
                await foreach (var (chunkIndex, chunkData) in chunkedZipStreamer.ChunkZipAsync().WithCancellation(cancellationToken))
                {
                    // Checked per chunk so cancellation stops before the next transmit, regardless
                    // of whether the chunk sequence observes the token itself.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Calculate progress percentage
                    int chunkProgress = totalChunks > 0
                        ? (chunkIndex * 100 / totalChunks)
                        : 0;

                    // The percentage counts chunks already sent: with 3 chunks, indices 0, 1 and 2
                    // report 0, 33 and 66, and 100 arrives only with Completed. A totalChunks of 0
                    // yields 0 rather than a division by zero.
                    progress?.Report(new UploadProgress
                    {
                        Phase = UploadPhase.Transmitting,
                        PercentComplete = chunkProgress,
                        ChunkIndex = chunkIndex,
                        TotalBytes = totalSize,
                        IsIndeterminate = false,
                        StatusText = $"Transmitting chunk {chunkIndex + 1}/{totalChunks} ({chunkProgress}%)"
                    });

                    // A false from the callback stops the loop at once; no further chunks are
                    // requested, and the method returns false after a Failed report.
                    if (!await transmitChunkAsync(state, dataInfo, chunkIndex, chunkData))
                    {
                        _logger.LogError($"Failed to transmit chunk {chunkIndex}");
                        progress?.Report(new UploadProgress
                        {
                            Phase = UploadPhase.Failed,
                            StatusText = $"Transmission failed at chunk {chunkIndex}"
                        });
                        return false;
                    }
                }

                // Reached only after the callback has returned true for every chunk.
                progress?.Report(new UploadProgress
                {
                    Phase = UploadPhase.Completed,
                    PercentComplete = 100,
                    StatusText = "Upload completed successfully"
                });

                _logger.LogInformation($"Upload completed successfully: {path}");
                return true;
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning($"Upload cancelled: {path}");
                progress?.Report(new UploadProgress
                {
                    Phase = UploadPhase.Failed,
                    StatusText = "Upload cancelled"
                });
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Upload failed: {path}");
                progress?.Report(new UploadProgress
                {
                    Phase = UploadPhase.Failed,
                    StatusText = $"Error: {ex.Message}"
                });
                return false;
            }
        }

        /// <summary>
        /// Common upload logic using streaming ZIP creation, for transmit callbacks without a result.
        /// </summary>
        private async Task UploadWithZipChunkerAsync<TState>(
            string path,
            TState state,
            Func<TState, DataInfo, int, byte[], Task> transmitChunkAsync,
            IProgress<UploadProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Wraps a callback without a result so that each chunk counts as sent. Failures can
            // then only come as exceptions, which the generic overload turns into false; since
            // that bool is discarded here, callers see only cancellation.
            await UploadWithZipChunkerAsync<TState>(
                path: path,
                state: state,
                transmitChunkAsync: async (s, d, i, c) =>
                {
                    await transmitChunkAsync(s, d, i, c);
                    return true;
                },
                progress: progress,
                cancellationToken: cancellationToken,
                maxFileSizeMb: MaxFileSizeMb);
        }

        /// <summary>
        /// Sends an already existing ZIP without validating or repacking it. Only the existence of
        /// zipPath is checked, and space is checked against originalDataInfo, not against the ZIP's
        /// size on disk.
        /// </summary>
        public async Task UploadRawZipToClientAsync(
            string clientMac,
            string zipPath,
            DataInfo originalDataInfo,
            Func<DataInfo, string, Task<bool>> checkForSpaceAsync,
            Func<DataInfo, int, byte[], string, Task<bool>> transmitChunksAsync,
            IProgress<UploadProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            if (!File.Exists(zipPath))
            {
                PathNotExistingEvent?.Invoke(zipPath);
                return;
            }

            // The space check runs before the file is opened; a false result raises
            // NoSpaceLeftAtTargetEvent with the original DataInfo and nothing is sent.
            if (!await checkForSpaceAsync(originalDataInfo, clientMac))
            {
                NoSpaceLeftAtTargetEvent?.Invoke(originalDataInfo);
                return;
            }

            // Read ZIP file and chunk it
            var fileInfo = new FileInfo(zipPath);
            var totalSize = fileInfo.Length;
            const int chunkSize = 1024000;
            // For example, 2,500,000 bytes gives 3 chunks of 1,024,000, 1,024,000 and 452,000
            // bytes. An empty file gives 0 chunks, but the read loop then never runs, so the
            // percentage division below is never reached with zero.
            var totalChunks = (int)Math.Ceiling((double)totalSize / chunkSize);

            using var fileStream = new FileStream(zipPath, FileMode.Open, FileAccess.Read);
            var buffer = new byte[chunkSize];
            var chunkIndex = 0;

            try
            {
                int bytesRead;
                while ((bytesRead = await fileStream.ReadAsync(buffer, 0, chunkSize, cancellationToken)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // A full read sends the buffer itself, while a shorter read sends a copy
                    // trimmed to exactly bytesRead bytes.
                    var chunkData = bytesRead == chunkSize ? buffer : buffer.Take(bytesRead).ToArray();

                    progress?.Report(new UploadProgress
                    {
                        Phase = UploadPhase.Transmitting,
                        PercentComplete = (chunkIndex * 100) / totalChunks,
                        ChunkIndex = chunkIndex,
                        StatusText = $"Transmitting chunk {chunkIndex + 1}/{totalChunks}"
                    });

                    // On false, the method logs and returns without the closing -1 call and
                    // without a Failed progress report.
                    if (!await transmitChunksAsync(originalDataInfo, chunkIndex, chunkData, clientMac))
                    {
                        _logger.LogError($"Failed to transmit chunk {chunkIndex}");
                        return;
                    }

                    // The index advances only after a successful transmit, so the callback sees
                    // consecutive indices starting at 0.
                    chunkIndex++;
                }

                cancellationToken.ThrowIfCancellationRequested();
                // After the last data chunk, one more callback follows with index -1 and an empty
                // array, and its result is not checked. For an empty ZIP this is the only
                // callback.
                await transmitChunksAsync(originalDataInfo, -1, [], clientMac);
                progress?.Report(new UploadProgress { Phase = UploadPhase.Completed, PercentComplete = 100 });
            }
            catch (OperationCanceledException)
            {
                // Only cancellation is caught here; I/O and callback exceptions propagate to the
                // caller without being logged.
                _logger.LogInformation("Upload to " + clientMac + " was cancelled");
                throw;
            }
        }

        /// <summary>
        /// Validates and checks space once for the whole distribution, then streams one ZIP whose
        /// chunks go to the callback together with the full client list.
        /// </summary>
        public async Task UploadDistributionToServerAsync(
            IEnumerable<string> clients,
            string path,
            Func<DataInfo, Task<bool>> checkForSpaceAsync,
            Func<DataInfo, int, byte[], IEnumerable<string>, Task<bool>> transmitChunksAsync,
            IProgress<UploadProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var dataInfo = await ValidateAndCreateDataInfoAsync(path);
            if (dataInfo == null) return;

            if (!await checkForSpaceAsync(dataInfo))
            {
                NoSpaceLeftAtTargetEvent?.Invoke(dataInfo);
                return;
            }

            // The tuple carries the DataInfo validated here; the adapter ignores the helper's own
            // DataInfo argument and passes state.Item1 instead. The helper's bool result is
            // discarded.
            await UploadWithZipChunkerAsync(
                path: path,
                state: (dataInfo, clients),
                transmitChunkAsync: async (state, _, chunkIndex, chunkData) =>
                {
                    return await transmitChunksAsync(state.Item1, chunkIndex, chunkData, state.Item2);
                },
                progress: progress,
                cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Same flow as the distribution upload, except that the exam name is passed as the first
        /// callback argument.
        /// </summary>
        public async Task UploadExamDataToServerAsync(
            string examName,
            string path,
            Func<DataInfo, Task<bool>> checkForSpaceAsync,
            Func<string, DataInfo, int, byte[], Task<bool>> transmitChunksAsync,
            IProgress<UploadProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var dataInfo = await ValidateAndCreateDataInfoAsync(path);
            if (dataInfo == null) return;

            if (!await checkForSpaceAsync(dataInfo))
            {
                NoSpaceLeftAtTargetEvent?.Invoke(dataInfo);
                return;
            }

            await UploadWithZipChunkerAsync(
                path: path,
                state: (examName, dataInfo),
                transmitChunkAsync: async (state, _, chunkIndex, chunkData) =>
                {
                    return await transmitChunksAsync(state.Item1, state.Item2, chunkIndex, chunkData);
                },
                progress: progress,
                cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Passes examName, isFolder and the caller's dataInfos list unchanged to every chunk
        /// callback, alongside the DataInfo built for path.
        /// </summary>
        public async Task UploadAdditionalExamDataToServerAsync(
            string examName,
            bool isFolder,
            List<DataInfo> dataInfos,
            string path,
            Func<DataInfo, Task<bool>> checkForSpaceAsync,
            Func<string, bool, List<DataInfo>, DataInfo, int, byte[], Task<bool>> transmitChunksAsync,
            IProgress<UploadProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var dataInfo = await ValidateAndCreateDataInfoAsync(path);
            if (dataInfo == null) return;

            if (!await checkForSpaceAsync(dataInfo))
            {
                NoSpaceLeftAtTargetEvent?.Invoke(dataInfo);
                return;
            }

            await UploadWithZipChunkerAsync(
                path: path,
                state: (examName, isFolder, dataInfos, dataInfo),
                transmitChunkAsync: async (state, _, chunkIndex, chunkData) =>
                {
                    return await transmitChunksAsync(state.Item1, state.Item2, state.Item3, state.Item4, chunkIndex, chunkData);
                },
                progress: progress,
                cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Works like UploadDistributionToServerAsync, except that the space check and every chunk
        /// are addressed to a single client.
        /// </summary>
        public async Task UploadDistributionToClientAsync(
            string clientMac,
            string path,
            Func<DataInfo, string, Task<bool>> checkForSpaceAsync,
            Func<DataInfo, int, byte[], string, Task<bool>> transmitChunksAsync,
            IProgress<UploadProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var dataInfo = await ValidateAndCreateDataInfoAsync(path);
            if (dataInfo == null) return;

            if (!await checkForSpaceAsync(dataInfo, clientMac))
            {
                NoSpaceLeftAtTargetEvent?.Invoke(dataInfo);
                return;
            }

            await UploadWithZipChunkerAsync(
                path: path,
                state: (dataInfo, clientMac),
                transmitChunkAsync: async (state, _, chunkIndex, chunkData) =>
                {
                    return await transmitChunksAsync(state.Item1, chunkIndex, chunkData, state.Item2);
                },
                progress: progress,
                cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Takes no space callback and does not validate on its own. Validation happens inside the
        /// helper, whose DataInfo goes straight to the callback, and skipped files are reported
        /// through FilesSkippedEvent without stopping the upload.
        /// </summary>
        public async Task<bool> UploadCollectedFilesToServerAsync(
            string consoleMac,
            string path,
            Func<string, DataInfo, int, byte[], Task<bool>> transmitChunksAsync,
            IProgress<UploadProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            return await UploadWithZipChunkerAsync(
                path: path,
                state: consoleMac,
                transmitChunkAsync: async (mac, dataInfo, chunkIndex, chunkData) =>
                {
                    return await transmitChunksAsync(mac, dataInfo, chunkIndex, chunkData);
                },
                progress: progress,
                cancellationToken: cancellationToken,
                maxFileSizeMb: MaxFileSizeMb,
                failIfAnyFileSkipped: false);
        }

        /// <summary>
        /// Validates with a limit of 0, so no size limit applies either here or in the helper.
        /// Because failIfAnyFileSkipped is true, any file that could not be packed makes the upload
        /// return false before a chunk is sent.
        /// </summary>
        public async Task<bool> UploadExamResultsFilesToServerAsync(
            string consoleMac,
            string path,
            Func<string, DataInfo, int, byte[], Task> transmitChunksAsync,
            IProgress<UploadProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var dataInfo = await ValidateAndCreateDataInfoAsync(path, 0);
            if (dataInfo == null) return false;

            return await UploadWithZipChunkerAsync(
                path: path,
                state: (consoleMac, dataInfo),
                transmitChunkAsync: async (state, _, chunkIndex, chunkData) =>
                {
                    // The callback has no result, so a chunk counts as sent unless the callback
                    // throws.
                    await transmitChunksAsync(state.Item1, state.Item2, chunkIndex, chunkData);
                    return true;
                },
                progress: progress,
                cancellationToken: cancellationToken,
                maxFileSizeMb: 0,
                failIfAnyFileSkipped: true);
        }

        /// <summary>
        /// Each progress report is a new instance in which only the fields relevant to its Phase
        /// are set and the rest keep their defaults; for example, TotalBytes is filled only during
        /// Transmitting in the ZIP path.
        /// </summary>
        public class UploadProgress
        {
            public UploadPhase Phase { get; set; }
            public int PercentComplete { get; set; }
            public int ProcessedFiles { get; set; }
            public int TotalFiles { get; set; }
            /// <summary>
            /// Zero-based; the status texts display it plus one.
            /// </summary>
            public int ChunkIndex { get; set; }
            public long TotalBytes { get; set; }
            public bool IsIndeterminate { get; set; }
            public string StatusText { get; set; } = "";
        }

        /// <summary>
        /// Phases are listed in the order the ZIP path reports them. Failed is also used for
        /// cancellation and for aborts caused by skipped files.
        /// </summary>
        public enum UploadPhase
        {
            Initializing,
            CreatingZip,
            Transmitting,
            Completed,
            Failed
        }
    }
}
