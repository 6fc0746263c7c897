/*
 * Result of a printer test page request, serialized under short lowercase JSON keys; its strings
 * default to empty.
 */
using System.Text.Json.Serialization;

namespace SharedLibrary
{
    public class TestPageResult
    {
        [JsonPropertyName("accepted")]
        public bool Accepted { get; set; }

        [JsonPropertyName("queue")]
        public string QueueId { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string PrinterName { get; set; } = string.Empty;

        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;
    }
}
