/*
 * Declares JSON message shapes for changing which programs an exam allows, each property bound to
 * a fixed JSON name. An order or request names the exam, lists ProgramLockEntry items and carries
 * a KillRunning flag; the result reports whether it was applied, allowed and blocked counts,
 * rejected strings and a message.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SharedLibrary;

public class ExamSoftwareUpdateOrder
{
    [JsonPropertyName("ExamName")]
    public string ExamName { get; set; } = string.Empty;

    [JsonPropertyName("Programs")]
    public List<ProgramLockEntry> Programs { get; set; } = new();

    [JsonPropertyName("KillRunning")]
    public bool KillRunning { get; set; }
}

public class ExamSoftwareUpdateResult
{
    [JsonPropertyName("Applied")]
    public bool Applied { get; set; }

    [JsonPropertyName("ExamName")]
    public string ExamName { get; set; } = string.Empty;

    [JsonPropertyName("Allowed")]
    public int Allowed { get; set; }

    [JsonPropertyName("Blocked")]
    public int Blocked { get; set; }

    [JsonPropertyName("Rejected")]
    public List<string> Rejected { get; set; } = new();

    [JsonPropertyName("Message")]
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Request for updating exam software
/// </summary>
public class UpdateExamSoftwareRequest
{
    [JsonPropertyName("ExamName")]
    public string ExamName { get; set; } = string.Empty;

    [JsonPropertyName("Programs")]
    public List<ProgramLockEntry> Programs { get; set; } = new();

    [JsonPropertyName("KillRunning")]
    public bool KillRunning { get; set; }

    /// <summary>
    /// Nullable with no default, so a request may omit it, unlike Programs, which starts as an
    /// empty list.
    /// </summary>
    [JsonPropertyName("BasePrograms")]
    public List<string>? BasePrograms { get; set; }
}
