using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Threading.Tasks.Dataflow;
using System.Threading;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DataTransferLibrary;

public class DataInfo : INotifyPropertyChanged
{
    public static class Options
    {
        /// <summary>
        /// Konfigurations-Option: Standardwert false, da das Laden der Icons aller Dateien sehr langsam ist.
        /// Dateien können, im Vergleich zu Ordnern, inkl. Subordnern und Subdateien, sehr groß sein.
        /// Außerdem ist zumindest auf der Konsole für dieses Feature WinForms nötig, was bei der Konsole auf dem Decode!
        /// </summary>
        public static bool LoadIconsForFiles { get; set; } = false; // Standardwert: false

        /// <summary>
        /// Konfigurations-Option: Maximaler Parallelitätsgrad für Fileprocessing.
        /// </summary>
        public static int MaxDegreeOfParallelism { get; set; } = Environment.ProcessorCount;

        /// <summary>
        /// Konfigurations-Option: Aktiviert Icon-Caching
        /// </summary>
        public static bool UseCachedIcons { get; set; } = true;
    }

    // Icon-Cache als statische Property
    private static readonly ConcurrentDictionary<string, byte[]> IconCache = new ConcurrentDictionary<string, byte[]>();


    /// <summary>
    /// Quellpfad der Datei oder des Ordners.
    /// </summary>
    public string SourcePath { get; set; } = string.Empty;

    private string _name = string.Empty;

    private byte[]? _iconBitmapBytes;

    public event PropertyChangedEventHandler? PropertyChanged;

    public void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    ///<summary>
    /// Auch der Dateiname soll mit dem Notify-Mechanismus beobachtet werden
    ///</summary>
    public string Name
    {
        get => _name;
        set
        {
            _name = value;
            OnPropertyChanged(nameof(Name));
        }
    }

    /// <summary>
    /// Bei einem Ordner die enthaltenen Dateien inkl. der Dateien aus Subordnern.
    /// Der Hash bleibt bei einem Ordner leer.
    /// </summary>
    public List<DataInfo> FilesInDirectory { get; set; } = new List<DataInfo>();

    /// <summary>
    /// Hashwert der Datei
    /// </summary>
    public string Hash { get; set; } = string.Empty;

    public string Extension { get; set; } = string.Empty;

    public DateTime DateCreated { get; set; } = DateTime.Now;
    public DateTime DateModified { get; set; } = DateTime.Now;

    /// <summary>
    /// Bei einem Ordner die Gesamtgröße aller enthaltenen Dateien inkl. Subordnern.
    /// </summary>
    public long TotalSize { get; set; } = 0;
    public bool IsFolder { get; set; } = false;

    /// <summary>
    /// https://stackoverflow.com/questions/58067952/extracting-associated-icon-produces-low-resolution-images
    /// Maybe try again with a newer .NET version,
    /// because they said it is because system.drawing is based on System.Windows.Forms.
    /// Whether 32x32 is sufficient may depend on the intended use.
    /// -----------
    /// in .NET Core 3.1: Icon.ExtractAssociatedIcon extracts icon at 16x16 size.
    /// In .NET 5: ExtractAssociatedIcon is marked SupportedOSPlatform("windows"), and seems to extract 32x32 size icon.
    /// Verhält es sich auch so ein .NET 9?
    /// </summary>
    public byte[]? IconBitmapBytes
    {
        set
        {
            _iconBitmapBytes = value;
            OnPropertyChanged(nameof(IconBitmapBytes));
        }

        get => _iconBitmapBytes;
    }

    /// <summary>
    /// Strings für die Konsole
    /// </summary>
    public string SizeString => ConvertSize(TotalSize);

    // Event für Fortschritt
    public event EventHandler<ProgressEventArgs>? ProgressChanged;
    
    public async Task CreateHashAsync()
    {
        if (File.Exists(SourcePath))
            Hash = await Task.Run(() => Hashes.GetFileHash(SourcePath));
    }

    private static string ConvertSize(long sizeBytes)
    {
        var sizes = new[] { "B", "KB", "MB", "GB", "TB" };
        int suffixIndex = 0;
        double doubleSize = sizeBytes;

        // Each pass divides by 1024 and moves one unit up, and the loop stops at TB, so larger
        // values stay in TB. Example: 1536 bytes gives "1.5 KB", 1023 stays "1023 B".
        while (doubleSize >= 1024 && suffixIndex < sizes.Length - 1)
        {
            suffixIndex++;
            doubleSize /= 1024;
        }

        // The format "0.##" keeps at most two decimals and drops trailing zeros, so 1048576 bytes
        // prints "1 MB".
        return $"{doubleSize:0.##} {sizes[suffixIndex]}";
    }

    /// <summary>
    /// Für das asynchrone Laden der Icons. Standardkonfig: KEINE Dateien
    /// </summary>
    /// <param name="path"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static async Task<DataInfo?> CreateAsync(string path, CancellationToken cancellationToken = default)
    {
        // Returns null for an empty path or for a path that is neither a file nor a folder, so
        // callers must handle a null result.
        if (string.IsNullOrEmpty(path) || (!File.Exists(path) && !Directory.Exists(path)))
            return null;

        var dataInfo = new DataInfo { SourcePath = path };

        if (Directory.Exists(path))
        {
            dataInfo.IsFolder = true;
            dataInfo.Name = Path.GetFileName(path);
            dataInfo.IconBitmapBytes = await Task.Run(() => GetIconBitmapBytes(path), cancellationToken);

            // The folder icon is loaded without the cache, and only after that are the size and
            // the file list filled in.
            await dataInfo.CalculateFolderSizeOptimizedAsync(cancellationToken);

            // A folder whose readable files add up to zero bytes yields null, just like an empty
            // file, so nothing without data is cataloged.
            if(dataInfo.TotalSize == 0)
                return null;

        }
        else
        {
            dataInfo.Name = Path.GetFileName(path);
            var fileInfo = new FileInfo(path);
            dataInfo.TotalSize = fileInfo.Length;
            dataInfo.DateCreated = fileInfo.CreationTime;
            dataInfo.DateModified = fileInfo.LastWriteTime;
            dataInfo.Extension = Path.GetExtension(path);
            
            if(dataInfo.TotalSize == 0)
                return null;

            // Nur laden wenn Option aktiviert
            if (Options.LoadIconsForFiles)
            {
                dataInfo.IconBitmapBytes = await Task.Run(() => GetCachedIconBitmapBytes(path), cancellationToken);
            }
        }

        return dataInfo;
    }

    /// <summary>
    /// Fills FilesInDirectory and TotalSize only when every step succeeds. On any exception,
    /// including cancellation, both keep their old values and nothing is thrown.
    /// </summary>
    private async Task CalculateFolderSizeOptimizedAsync(CancellationToken cancellationToken = default)
    {
        var filesInDirectory = new ConcurrentBag<DataInfo>();
        long totalSize = 0;
        int processedFiles = 0;

        try
        {
            // Alle Dateien auf einmal enumerieren
            var dateien = await Task.Run(() =>
            {
                try
                {
                    // If the enumeration throws UnauthorizedAccessException, the folder counts as
                    // having no files at all, rather than as partly read.
                    return SichereDateiAufzaehlung.DateienRekursivOhneLinks(SourcePath).ToList();
                }
                catch (UnauthorizedAccessException)
                {
                    return new List<string>();
                }
            }, cancellationToken);

            var totalFiles = dateien.Count;

            // Parallel verarbeiten mit ActionBlock (wie beim Encodieren)
            var processBlock = new ActionBlock<string>(async filePath =>
            {
                // Files that are still queued after cancellation are skipped without being
                // counted.
                if (cancellationToken.IsCancellationRequested)
                    return;

                try
                {
                    var fileInfo = new FileInfo(filePath);
                    // Empty files are left out of the list and the count, so progress numbers may
                    // never reach totalFiles.
                    if (fileInfo.Length == 0)
                        return;

                    var fileData = new DataInfo
                    {
                        SourcePath = filePath,
                        Name = fileInfo.Name,
                        TotalSize = fileInfo.Length,
                        DateCreated = fileInfo.CreationTime,
                        DateModified = fileInfo.LastWriteTime,
                        Extension = fileInfo.Extension
                    };

                    // Icon nur laden wenn aktiviert
                    if (Options.LoadIconsForFiles)
                    {
                        fileData.IconBitmapBytes = GetCachedIconBitmapBytes(filePath);
                    }

                    filesInDirectory.Add(fileData);
                    // Several blocks run at once, so the sum and the counter are only updated
                    // through Interlocked.
                    Interlocked.Add(ref totalSize, fileInfo.Length);

                    var current = Interlocked.Increment(ref processedFiles);

                    // Progress reporting
                    if (current % 100 == 0)
                    {
                        ProgressChanged?.Invoke(this, new ProgressEventArgs
                        {
                            ProcessedFiles = current,
                            TotalFiles = totalFiles,
                            CurrentFile = filePath
                        });
                    }
                }
                catch (Exception)
                {
                    // Datei überspringen bei Fehlern
                }
            }, new ExecutionDataflowBlockOptions
            {
                MaxDegreeOfParallelism = Options.MaxDegreeOfParallelism,
                CancellationToken = cancellationToken
            });

            // Alle Dateien an den Block senden
            foreach (var dateiPfad in dateien)
            {
                // SendAsync waits while the block is full, and the token ends the send loop on
                // cancellation.
                await processBlock.SendAsync(dateiPfad, cancellationToken);
            }

            // Block beenden
            processBlock.Complete();
            // The list and the size are read only after Completion, so every worker has finished
            // adding before they are copied.
            await processBlock.Completion;

            FilesInDirectory = filesInDirectory.ToList();
            TotalSize = totalSize;
        }
        catch (Exception)
        {
            // Fehlerbehandlung
        }
    }

    public async Task LoadIconAsync()
    {
        // Loads the icon only once, and only when none is set yet. A null result leaves the next
        // call free to try again.
        if (IconBitmapBytes == null && !string.IsNullOrEmpty(SourcePath))
        {
            IconBitmapBytes = await Task.Run(() => GetCachedIconBitmapBytes(SourcePath));
        }
    }

    // Icons im Cache verarbeiten (für Performance)
    private static byte[] GetCachedIconBitmapBytes(string path)
    {
        if (!Options.UseCachedIcons)
            return GetIconBitmapBytes(path);

        // Cache basierend auf Extension oder Ordner-Status
        string cacheKey;
        // The key groups files by lowercase extension, so every ".txt" shares the icon of the
        // first ".txt" that was loaded. All folders share a single key.
        if (Directory.Exists(path))
            cacheKey = "::folder::";
        else
        {
            var extension = Path.GetExtension(path).ToLower();
            cacheKey = string.IsNullOrEmpty(extension) ? "::noext::" : extension;
        }

        // A null from GetIconBitmapBytes is cached as well, so a failed extraction stays failed
        // for that extension.
        return IconCache.GetOrAdd(cacheKey, _ => GetIconBitmapBytes(path));
    }

    // -------------------
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        /// <summary>
        /// SizeConst 260 and 80 set the fixed field lengths that SHGetFileInfo writes into. The
        /// struct size passed to it must match this layout.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    private const uint SHGFI_ICON = 0x000000100;
    private const uint SHGFI_LARGEICON = 0x000000000; // Große Icons
    private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;

    // -------------------

    private static System.Drawing.Icon? GetFolderIcon(string path)
    {
        SHFILEINFO shFileInfo = new SHFILEINFO();
        SHGetFileInfo(path, 0, ref shFileInfo, (uint)Marshal.SizeOf(shFileInfo), SHGFI_ICON | SHGFI_LARGEICON);

        try
        {
            // Clone copies the icon, so the copy stays usable after the handle is freed in
            // finally.
            return (System.Drawing.Icon)System.Drawing.Icon.FromHandle(shFileInfo.hIcon).Clone();
        }
        finally
        {
            // DestroyIcon must run even if FromHandle or Clone throws, otherwise the native icon
            // handle leaks.
            if (shFileInfo.hIcon != IntPtr.Zero)
                DestroyIcon(shFileInfo.hIcon); // Freigabe zur Vermeidung von Speicherlecks
        }
    }

    private static byte[]? GetIconBitmapBytes(string path)
    {
        try
        {
            System.Drawing.Icon? iconDrawingFromFile = null;

            // Any failure in extraction or conversion returns null instead of throwing, so a
            // missing icon never stops cataloging.
            if (File.Exists(path))
                iconDrawingFromFile = System.Drawing.Icon.ExtractAssociatedIcon(path);
            else if (Directory.Exists(path))
                iconDrawingFromFile = GetFolderIcon(path);
            else
                return null;

            if (iconDrawingFromFile == null)
                return null;

            // Disposes the icon and its bitmap once the PNG bytes are written.
            using (var icon = iconDrawingFromFile)
            using (var bitmap = icon.ToBitmap())
                return ConvertBitmapToBytes(bitmap);
        }
        catch (Exception)
        {
            return null;
        }
    }
    
    private static byte[] ConvertBitmapToBytes(System.Drawing.Bitmap bitmap)
    {
        using (var memoryStream = new MemoryStream())
        {
            bitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
            return memoryStream.ToArray();
        }
    }

// async enumerator
    public async IAsyncEnumerable<byte[]> GetFileChunksAsync()
    {
        if (IsFolder)
        {
            // Ordner: Chunks aus allen Unterdateien sammeln
            foreach (var file in FilesInDirectory)
            {
                // A folder streams its files one after another in list order, so the receiver sees
                // the chunks of one file before the next file begins.
                await foreach (var chunk in file.GetFileChunksAsync())
                {
                    yield return chunk;
                }
            }
        }
        else
        {
            // Einzelne Datei: Chunks in Blöcken lesen
            using var fileStream = new FileStream(
                SourcePath, 
                FileMode.Open, 
                FileAccess.Read, 
                FileShare.Read, 
                BufferSize, 
                useAsync: true);

            var buffer = new byte[BufferSize];
            int bytesRead;

            while ((bytesRead = await fileStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                // Genaue Blockgröße erstellen
                var chunk = new byte[bytesRead];
                Array.Copy(buffer, chunk, bytesRead);
                yield return chunk;
            }
        }
    }

    /// <summary>
    /// 1024000 bytes is 1000 × 1024, which is a little less than 1 MiB.
    /// </summary>
    private const int BufferSize = 1024000; // 1024 KB (1MB)

    // Event-Args Klasse
    public class ProgressEventArgs : EventArgs
    {
        public int ProcessedFiles { get; set; }
        public int TotalFiles { get; set; }
        public string CurrentFile { get; set; } = string.Empty;
    }
}
