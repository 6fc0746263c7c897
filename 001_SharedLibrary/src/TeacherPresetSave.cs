/*
 * Request to save a teacher preset, carrying the request id, the preset, and the user name with
 * verified groups that IMitAnmeldename requires.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SharedLibrary
{
    public class TeacherPresetSave : IMitAnmeldename
    {
        [JsonPropertyName("RequestId")]
        public Guid RequestId { get; set; }

        /// <summary>
        /// Starts with a new TeacherPreset, so a fresh request has a preset object.
        /// </summary>
        [JsonPropertyName("Preset")]
        public TeacherPreset Preset { get; set; } = new TeacherPreset();

        [JsonPropertyName("UserName")]
        public string UserName { get; set; } = "";

        [JsonPropertyName("VerifiedGroups")]
        public List<string> VerifiedGroups { get; set; } = new List<string>();
    }
}
