/*
 * Builds an in-memory listing of a folder tree. CreateSnapshot walks the folder through
 * CollectEntries, which recurses into subfolders, appends one AbgabeFileInfo per folder and file
 * to a shared list, and adds up file bytes and file count through ref parameters. The list and
 * totals are then stored in an AbgabeSnapshot. Each entry's IsUnchanged and IsBackedUp flags raise
 * PropertyChanged when they change, so bindings can follow per-entry state after the walk.
 */
using DataTransferLibrary;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace SharedLibrary
{
    /// <summary>
    /// Result of CreateSnapshot. TotalSize and FileCount count files only, never folders. Timestamp
    /// is local time taken when the object is constructed, which happens before the walk starts.
    /// </summary>
    public class AbgabeSnapshot
    {
        public long TotalSize { get; set; }
        public int FileCount { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public List<AbgabeFileInfo> Files { get; set; } = [];
    }

    /// <summary>
    /// Only IsUnchanged and IsBackedUp raise notifications. The other properties are set once by
    /// CollectEntries, and SizeString is derived from Size without any notification.
    /// </summary>
    public class AbgabeFileInfo : INotifyPropertyChanged
    {
        private bool _isUnchanged;
        private bool _isBackedUp;

        public string RelativePath { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;

        public bool IsUnchanged
        {
            get => _isUnchanged;
            set
            {
                if (_isUnchanged != value)
                {
                    _isUnchanged = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUnchanged)));
                }
            }
        }

        public long Size { get; set; }
        public DateTime DateModified { get; set; }
        public string Extension { get; set; } = string.Empty;
        public bool IsDirectory { get; set; }
        public int Depth { get; set; }
        public string SizeString => FormatSize(Size);

        public bool IsBackedUp
        {
            get => _isBackedUp;
            set
            {
                if (_isBackedUp != value)
                {
                    _isBackedUp = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBackedUp)));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Format bytes into human-readable size.
        /// </summary>
        private static string FormatSize(long sizeBytes)
        {
            // Zero yields an empty string, so folders (Size 0) and empty files show no size.
            // Otherwise the value is divided by 1024 until it drops below 1024 or reaches GB: 1536
            // gives "1.5 KB", while 2 TB stays as "2048 GB". The number is shown with up to two
            // decimals and the current culture's separator.
            if (sizeBytes == 0)
                return "";
            string[] units = ["B", "KB", "MB", "GB"];
            int unitIndex = 0;
            double size = sizeBytes;
            while (size >= 1024 && unitIndex < units.Length - 1)
            {
                size /= 1024;
                unitIndex++;
            }
            return $"{size:0.##} {units[unitIndex]}";
        }

        // Create a snapshot of the current folder state
        public static AbgabeSnapshot CreateSnapshot(string folderPath)
        {
            var snapshot = new AbgabeSnapshot();

            // A missing folder produces an empty snapshot with zero totals instead of an
            // exception.
            if (!Directory.Exists(folderPath))
                return snapshot;

            var entries = new List<AbgabeFileInfo>();
            long totalSize = 0;
            int fileCount = 0;

            // Recursively collect all files and folders (depth-first for tree order)
            CollectEntries(folderPath, folderPath, entries, ref totalSize, ref fileCount);

            snapshot.Files = entries;
            snapshot.TotalSize = totalSize;
            snapshot.FileCount = fileCount;

            return snapshot;
        }

        /// <summary>
        /// All subdirectories of currentPath come first, each folder entry directly followed by its
        /// whole subtree, and then the files of currentPath, so a folder's contents follow it in
        /// the list. Each call has its own try, so an access or I/O failure drops only the rest of
        /// that one directory. Entries and totals added before the failure are kept.
        /// </summary>
        private static void CollectEntries(string rootPath, string currentPath,
            List<AbgabeFileInfo> files, ref long totalSize, ref int fileCount)
        {
            try
            {
                // Process subdirectories depth-first for tree ordering
                foreach (var dir in Directory.GetDirectories(currentPath))
                {
                    // A skipped folder, including one for which SichereDateiAufzaehlung.IstLink is
                    // true, is not descended into, so its whole subtree is left out of the list
                    // and the totals.
                    var dirInfo = new DirectoryInfo(dir);

                    // Skip hidden/system folders that are typically cache or config
                    if (dirInfo.Name.StartsWith("~$") || dirInfo.Name.StartsWith("$") ||
                        SichereDateiAufzaehlung.IstLink(dir))
                        continue;

                    // Depth counts separators in the path relative to the root: a top-level folder
                    // has depth 0, and A\B\c.txt has depth 2.
                    string relativePath = Path.GetRelativePath(rootPath, dir);

                    // Add folder entry
                    files.Add(new AbgabeFileInfo
                    {
                        RelativePath = relativePath,
                        Name = dirInfo.Name,
                        Size = 0,
                        DateModified = dirInfo.LastWriteTime,
                        IsDirectory = true,
                        Extension = string.Empty,
                        Depth = relativePath.Count(c => c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar)
                    });

                    // Recursively collect from this directory
                    CollectEntries(rootPath, dir, files, ref totalSize, ref fileCount);
                }

                // Then files
                foreach (var file in Directory.GetFiles(currentPath))
                {
                    var fileInfo = new FileInfo(file);

                    // Skip temp/lock files
                    if (fileInfo.Name.StartsWith("~$") || fileInfo.Name.StartsWith("$"))
                        continue;

                    string relativePath = Path.GetRelativePath(rootPath, file);

                    files.Add(new AbgabeFileInfo
                    {
                        RelativePath = relativePath,
                        Name = fileInfo.Name,
                        Size = fileInfo.Length,
                        DateModified = fileInfo.LastWriteTime,
                        IsDirectory = false,
                        Extension = fileInfo.Extension.ToLower(),
                        Depth = relativePath.Count(c => c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar)
                    });
                    // Only files that pass the name filter add to the sums. The ref parameters
                    // carry these sums through every recursive call.
                    totalSize += fileInfo.Length;
                    fileCount++;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Skip directories we can't access
            }
            catch (IOException)
            {
                // Skip directories with I/O errors
            }
        }

    }
}
