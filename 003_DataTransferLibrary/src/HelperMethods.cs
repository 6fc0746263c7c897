namespace DataTransferLibrary;

public static class HelperMethods
{
    /// <summary>
    /// Umrechnung von Megabytes in Bytes
    /// </summary>
    /// <param name="mb"></param>
    /// <returns></returns>
    public static long ConvertMbToBytes(int mb)
    {
        // The long literals make the multiplication run in 64 bits, so 4096 MB gives 4294967296
        // without int overflow.
        return mb * 1024L * 1024L;
    }

    /// <summary>
    /// Prüft ob ein Verzeichnis leer ist
    /// </summary>
    public static bool IsDirectoryEmpty(string path)
    {
        // Any entry, file or subfolder, counts as content. A missing path throws instead of
        // returning true.
        return !Directory.EnumerateFileSystemEntries(path).Any();
    }

}
