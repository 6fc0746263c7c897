namespace SharedLibrary;

/// <summary>
/// Ein Rechner, der einer Prüfung oder einem Raum zugeordnet ist; die MAC-Adresse ist sein Schlüssel.
/// </summary>
public class ClientInfo
{
    public string MacAddress { get; set; } = string.Empty;
}
