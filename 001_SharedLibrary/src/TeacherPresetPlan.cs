/*
 * Describes the locks a teacher preset would apply in one room: separate MAC address lists for
 * screen, internet, printer and program locks, the program entries, and counts of targeted,
 * unconnected and excluded PCs. Explicit JsonPropertyName attributes fix each JSON key.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SharedLibrary
{
    public class TeacherPresetPlan
    {
        [JsonPropertyName("KillRunning")]
        public bool KillRunning { get; set; }

        [JsonPropertyName("TemplateMissing")]
        public bool TemplateMissing { get; set; }

        [JsonPropertyName("Targets")]
        public int Targets { get; set; }

        [JsonPropertyName("NotConnected")]
        public int NotConnected { get; set; }

        [JsonPropertyName("ExcludedTeacherPcs")]
        public int ExcludedTeacherPcs { get; set; }

        [JsonPropertyName("ExcludedExamPcs")]
        public int ExcludedExamPcs { get; set; }

        /// <summary>
        /// Empty only when all four MAC lists are empty; Programs and the counters are not
        /// considered. Each list must be non-null, because Count is read on every one.
        /// </summary>
        [JsonIgnore]
        public bool IstLeer => ScreenMacs.Count == 0 && InternetMacs.Count == 0 && PrinterMacs.Count == 0 && ProgramMacs.Count == 0;

        [JsonPropertyName("Room")]
        public string Room { get; set; } = "";

        [JsonPropertyName("ScreenMacs")]
        public List<string> ScreenMacs { get; set; } = new List<string>();

        [JsonPropertyName("InternetMacs")]
        public List<string> InternetMacs { get; set; } = new List<string>();

        [JsonPropertyName("PrinterMacs")]
        public List<string> PrinterMacs { get; set; } = new List<string>();

        [JsonPropertyName("ProgramMacs")]
        public List<string> ProgramMacs { get; set; } = new List<string>();

        [JsonPropertyName("Programs")]
        public List<ProgramLockEntry> Programs { get; set; } = new List<ProgramLockEntry>();

        /// <summary>
        /// Defaults to an empty string; TemplateMissing is kept as a separate flag.
        /// </summary>
        [JsonPropertyName("MissingTemplate")]
        public string MissingTemplate { get; set; } = "";
    }
}
