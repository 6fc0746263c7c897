namespace ServerLibrary;

/// <summary>
/// Transport-agnostische Lebenszeitverwaltung für eine logische Verbindung.
/// Kapselt den TCP-spezifischen <see cref="System.Net.Sockets.TcpClient"/> aus
/// <see cref="IConnection"/>, ohne das TCP-Verhalten zu ändern:
/// TCP-Verbindungen werden weiterhin über <see cref="TcpConnectionLifetime"/> bereitgestellt.
/// </summary>
public interface IConnectionLifetime
{
    /// <summary>
    /// True, solange die zugrundeliegende Transport-Verbindung aufrecht ist.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Schließt die zugrundeliegende Transport-Verbindung (synchron-blockend,
    /// wie das bisherige <c>TcpClient.Client.Close()</c>-Verhalten).
    /// </summary>
    void Close();
}
