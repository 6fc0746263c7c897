namespace DataTransferLibrary;

/// <summary>
/// Abstraktion über den Sendeweg beim Einsammeln.
/// </summary>
public interface IEinsammelSender
{
    /// <summary>
    /// Sendet einen Datenblock an <paramref name="consoleMac"/>.
    /// </summary>
    Task<bool> SendeBlockAsync(string consoleMac, DataInfo dataInfo, int chunkIndex, byte[] daten);

    /// <summary>
    /// Signalisiert das Ende der Übertragung.
    /// </summary>
    Task SendeEndeSignalAsync(string consoleMac, DataInfo dataInfo);
}
