/*
 * Describes a room as Rows by Columns with its clients and the strings listed in ClientsInExam,
 * and is serialised as JSON. Property setters raise no events; callers raise them through the
 * public OnPropertyChanged. OwnRoom is marked JsonIgnore, so it is never serialised and is false
 * after deserialising.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.ComponentModel;
namespace SharedLibrary;
/// <summary>
/// Data model of a room layout.
/// </summary>
public class RoomLayout : INotifyPropertyChanged
{
    public string Name { get; set; } = string.Empty;
    public int Rows { get; set; }
    public int Columns { get; set; }
    public List<string> ClientsInExam { get; set; } = new List<string>();
    public List<ClientInfo> Clients { get; set; }
    public event PropertyChangedEventHandler? PropertyChanged;
    public RoomLayout()
    {
        Clients = new List<ClientInfo>();
    }
    public void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    [JsonIgnore]
    public bool OwnRoom { get; set; }
}
