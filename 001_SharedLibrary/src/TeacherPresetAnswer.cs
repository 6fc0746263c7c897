/*
 * Reply to a teacher preset request: it echoes the request id and trigger and returns the preset,
 * whether it was saved, the planned locks and any skip reason.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SharedLibrary
{
    public class TeacherPresetAnswer
    {
        [JsonPropertyName("RequestId")]
        public Guid RequestId { get; set; }

        [JsonPropertyName("Trigger")]
        public TeacherPresetTrigger Trigger { get; set; }

        [JsonPropertyName("Preset")]
        public TeacherPreset Preset { get; set; }

        [JsonPropertyName("Saved")]
        public bool Saved { get; set; }

        [JsonPropertyName("Plan")]
        public TeacherPresetPlan Plan { get; set; }

        [JsonPropertyName("SkipReason")]
        public TeacherPresetSkipReason SkipReason { get; set; }

        /// <summary>
        /// True only when SkipReason is ServerTooOld, NoIdentity or NoServerConnection; it is
        /// computed, so JsonIgnore keeps it out of the JSON.
        /// </summary>
        [JsonIgnore]
        public bool ProfilUnbekannt =>
            SkipReason is TeacherPresetSkipReason.ServerTooOld
                or TeacherPresetSkipReason.NoIdentity
                or TeacherPresetSkipReason.NoServerConnection;

        [JsonPropertyName("UserName")]
        public string UserName { get; set; } = "";

        /// <summary>
        /// Defaults to an empty list, so a new instance starts without a null list.
        /// </summary>
        [JsonPropertyName("OtherPcNames")]
        public List<string> OtherPcNames { get; set; } = new List<string>();
    }
}
