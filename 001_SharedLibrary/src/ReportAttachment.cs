/*
 * Holds one file attached to a report as Base64 text with its byte size. SizeDisplay rounds that
 * size for display: 1536 bytes give "1 KB" by integer division, and 1572864 give "1.5 MB" with the
 * current culture's decimal separator.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace SharedLibrary;
public class ReportAttachment : System.ComponentModel.INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string FileName { get; set; } = string.Empty;
    public string Base64Data { get; set; } = string.Empty;
    public long SizeBytes { get; set; }

    [JsonIgnore]
    public string SizeDisplay
    {
        get
        {
            if (SizeBytes >= 1048576)
                return $"{SizeBytes / 1048576.0:F1} MB";
            return $"{SizeBytes / 1024} KB";
        }
    }
}
