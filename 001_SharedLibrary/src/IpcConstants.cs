using System;

/// <summary>
/// Konstanten für die lokale Interprozess-Kommunikation.
/// </summary>
public static class IpcConstants
{
    /// <summary>
    /// Name der lokalen IPC-Pipe.
    /// Per Umgebungsvariable <c>ROOMCONTROL_IPC_PIPE</c> überschreibbar.
    /// </summary>
    public static string LocalIpcPipeName
    {
        get
        {
            // A value that is only whitespace counts as unset, so the default pipe name is used.
            string? overridePipe = Environment.GetEnvironmentVariable("ROOMCONTROL_IPC_PIPE");
            if (!string.IsNullOrWhiteSpace(overridePipe))
                return overridePipe;

            return "RoomControl.LocalIPC";
        }
    }
}
