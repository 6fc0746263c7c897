/*
 * Defines the JSON messages for locking programs on client computers. A request names a room, the
 * target MAC addresses and the program entries, while a command carries only the mode, the kill
 * flag and the programs. Templates store a named program list with an owner. The save and delete
 * messages add the sender's user name and verified groups. A field absent from the JSON keeps its
 * empty string or empty list default.
 */
namespace SharedLibrary;

public class ProgramLockEntry
{
    /// <summary>
    /// The fixed JSON names keep the wire format unchanged when a property is renamed or a naming
    /// policy is set.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("Name")]
    public string Name { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("ExecutablePath")]
    public string ExecutablePath { get; set; } = "";
}

public class ProgramLockRequest
{
    [System.Text.Json.Serialization.JsonPropertyName("Mode")]
    public bool Mode { get; set; } // true = Aus, false = An
    [System.Text.Json.Serialization.JsonPropertyName("KillRunning")]
    public bool KillRunning { get; set; } // true = Laufende Programme beenden
    [System.Text.Json.Serialization.JsonPropertyName("RoomName")]
    public string RoomName { get; set; } = "";
    /// <summary>
    /// Clients are addressed by MAC address, the same key ClientInfo uses for a computer.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("Macs")]
    public List<string> Macs { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("Programs")]
    public List<ProgramLockEntry> Programs { get; set; } = new();
}

/// <summary>
/// Carries the mode, kill flag and program list of ProgramLockRequest, without the room and MAC
/// addresses.
/// </summary>
public class ProgramLockCommand
{
    [System.Text.Json.Serialization.JsonPropertyName("Mode")]
    public bool Mode { get; set; } // true = Aus, false = An

    [System.Text.Json.Serialization.JsonPropertyName("KillRunning")]
    public bool KillRunning { get; set; } // true = Laufende Programme beenden

    [System.Text.Json.Serialization.JsonPropertyName("Programs")]
    public List<ProgramLockEntry> Programs { get; set; } = new();
}

/// <summary>
/// Anmeldename.Gleich matches a blank name with nobody, so an empty Owner is equal to no teacher's
/// name.
/// </summary>
public class ProgramLockTemplate
{
    [System.Text.Json.Serialization.JsonPropertyName("Name")]
    public string Name { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("Programs")]
    public List<ProgramLockEntry> Programs { get; set; } = new();

    // Anmeldename der Lehrkraft; leer bei einer Schulvorlage
    [System.Text.Json.Serialization.JsonPropertyName("Owner")]
    public string Owner { get; set; } = "";
}

public class ProgramLockTemplateSave : IMitAnmeldename
{
    // Nur Administratoren
    [System.Text.Json.Serialization.JsonPropertyName("SchoolWide")]
    public bool SchoolWide { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("Template")]
    public ProgramLockTemplate Template { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("UserName")]
    public string UserName { get; set; } = "";

    // Gruppen, in denen der Konsolennutzer Mitglied ist
    [System.Text.Json.Serialization.JsonPropertyName("VerifiedGroups")]
    public List<string> VerifiedGroups { get; set; } = new();
}

/// <summary>
/// The template to delete is named only by Name, sent with the sender's user name and groups.
/// </summary>
public class ProgramLockTemplateDelete : IMitAnmeldename
{
    [System.Text.Json.Serialization.JsonPropertyName("Name")]
    public string Name { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("UserName")]
    public string UserName { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("VerifiedGroups")]
    public List<string> VerifiedGroups { get; set; } = new();
}
