/*
 * Announces the end of a session in two stages, an announcement and then the end itself. Stage
 * holds one of the two constants, and SessionId names the session.
 */
using System.Text.Json.Serialization;

namespace SharedLibrary;

/// <summary>
/// Zweistufiger Hinweis auf das Ende einer Sitzung.
/// </summary>
public class SessionEndingNotice
{
    public const string StufeAnkuendigung = "Ankuendigung";
    public const string StufeEnde = "Ende";

    [JsonPropertyName("SessionId")]
    public int SessionId { get; set; }

    [JsonPropertyName("Reason")]
    public string Reason { get; set; } = "";

    [JsonPropertyName("Stage")]
    public string Stage { get; set; } = "";
}
