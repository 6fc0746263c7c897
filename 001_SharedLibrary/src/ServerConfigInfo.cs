/*
 * Carries the server's configuration and feature flags to a client as JSON. Each JsonPropertyName
 * keeps the wire name equal to the property name, whatever naming policy the serializer uses.
 */
using System.Text.Json.Serialization;

namespace SharedLibrary;

/// <summary>
/// Konfigurations- und Funktionsauskunft des Servers.
/// </summary>
public class ServerConfigInfo
{
    /// <summary>
    /// Defaults to true, so JSON without this field reads as enabled. Every other flag here reads
    /// as false when absent.
    /// </summary>
    public bool MeldesystemEnabled { get; set; } = true;

    public bool ExamGuestLoginOnly { get; set; }

    [JsonPropertyName("TrialEndsAt")]
    public DateTime? TrialEndsAt { get; set; }

    [JsonPropertyName("ProgramLockSupported")]
    public bool ProgramLockSupported { get; set; }

    [JsonPropertyName("AddClientsToExamSupported")]
    public bool AddClientsToExamSupported { get; set; }

    [JsonPropertyName("UpdateExamSoftwareSupported")]
    public bool UpdateExamSoftwareSupported { get; set; }

    [JsonPropertyName("TeacherPresetsSupported")]
    public bool TeacherPresetsSupported { get; set; }

    [JsonPropertyName("ProgramLockTemplateOwnersSupported")]
    public bool ProgramLockTemplateOwnersSupported { get; set; }

    [JsonPropertyName("ExamModeBlocked")]
    public bool ExamModeBlocked { get; set; }

    [JsonPropertyName("ExamModeBlockedText")]
    public string? ExamModeBlockedText { get; set; }
}
