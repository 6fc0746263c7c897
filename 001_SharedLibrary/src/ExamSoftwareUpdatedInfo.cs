using System.Text.Json.Serialization;

namespace SharedLibrary
{
    /// <summary>
    /// Represents an overview of the result of importing exam software updates.
    /// </summary>
    public class ExamSoftwareUpdatedInfo
    {
        /// <summary>
        /// The JSON names are pinned explicitly, so renaming a property leaves the serialized field
        /// names unchanged.
        /// </summary>
        [JsonPropertyName("ExamName")]
        public string ExamName { get; set; } = string.Empty;

        /// <summary>
        /// Number of files that were sent into the exam software folder.
        /// </summary>
        [JsonPropertyName("Sent")]
        public int Sent { get; set; }

        /// <summary>
        /// Both lists start empty, not null, after construction.
        /// </summary>
        [JsonPropertyName("Programs")]
        public List<ProgramLockEntry> Programs { get; set; } = [];

        [JsonPropertyName("Skipped")]
        public List<string> Skipped { get; set; } = [];
    }
}
