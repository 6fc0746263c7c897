/*
 * Ties connection lifetime to a named pipe server stream; closing disconnects the pipe, then
 * disposes it.
 */
using System.IO.Pipes;

namespace ServerLibrary;

/// <summary>
/// IConnectionLifetime-Adapter für Named Pipes (lokaler No-TCP-Transport).
/// </summary>
public sealed class PipeConnectionLifetime : IConnectionLifetime
{
    private readonly NamedPipeServerStream _pipe;

    public PipeConnectionLifetime(NamedPipeServerStream pipe)
    {
        _pipe = pipe;
    }

    public bool IsConnected => _pipe.IsConnected;

    public void Close()
    {
        // Disconnect and Dispose are guarded separately so a failing disconnect still lets the
        // pipe be disposed.
        try
        {
            if (_pipe.IsConnected)
                _pipe.Disconnect();
        }
        catch { }

        try
        {
            _pipe.Dispose();
        }
        catch { }
    }
}
