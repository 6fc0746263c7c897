namespace ServerLibrary;

/// <summary>
/// Kontext-Informationen für ein Heartbeat-Timeout.
/// Ereignis-Arg von <see cref="HeartbeatService"/>, das es erlaubt, ein Timeout differenziert zu melden.
/// </summary>
public readonly record struct HeartbeatTimeoutInfo(TimeSpan Alter, DateTime LetztesLebenszeichen, DateTime Gestartet);

/// <summary>
/// Überwacht den Heartbeat einer Verbindung und schließt diese per <see cref="IConnectionLifetime"/>,
/// falls kein (oder ein veralteter) Heartbeat innerhalb des konfigurierten Zeitraums empfangen wird.
/// </summary>
public class HeartbeatService
{
    /// <summary>
    /// Created only by Start. Stop before Start does nothing.
    /// </summary>
    private System.Threading.Timer? _heartbeatCheckTimer;
    private readonly IConnectionLifetime _lifetime;
    private System.Action<HeartbeatTimeoutInfo>? _onTimeout;

    /// <summary>
    /// Wall-clock-Zeit des letzten empfangenen Heartbeats.
    /// </summary>
    public DateTime LastHeartbeat
    {
        get => _letztesLebenszeichenWanduhr;
        set
        {
            _letztesLebenszeichenWanduhr = value;
            // Monotone Uhr atomar per Volatile.Write publizieren, die der Heartbeat-Timer
            // per Volatile.Read auf einem anderen Thread liest.
            System.Threading.Volatile.Write(ref _letztesLebenszeichenTicks, Environment.TickCount64);
        }
    }

    /// <summary>
    /// Wall-clock time is kept only for reporting. The timeout is measured on TickCount64, so
    /// changes to the system clock cannot cause or hide a timeout.
    /// </summary>
    private DateTime _letztesLebenszeichenWanduhr = DateTime.Now;
    private long _letztesLebenszeichenTicks = Environment.TickCount64;
    private int _heartbeatTimeoutSeconds = 30;
    private DateTime _gestartet = DateTime.Now;

    public HeartbeatService(IConnectionLifetime lifetime)
    {
        _lifetime = lifetime;
    }

    /// <summary>
    /// Startet den 10s-Intervall-Timer, der das Timeout prüft.
    /// </summary>
    public void Start(int heartbeatTimeoutSeconds, System.Action<HeartbeatTimeoutInfo>? onTimeout = null)
    {
        _heartbeatTimeoutSeconds = heartbeatTimeoutSeconds;
        _onTimeout = onTimeout;
        _gestartet = DateTime.Now;
        LastHeartbeat = DateTime.Now;

        // The first check runs at once, then every 10 s. A timeout is therefore noticed up to 10 s
        // late: with 30 s, the connection closes after between 30 and 40 s of silence.
        _heartbeatCheckTimer = new Timer(CheckHeartbeat, null, 0, 10000);
    }

    private void CheckHeartbeat(object? state)
    {
        var letztesLebenszeichen = _letztesLebenszeichenWanduhr;
        var inaktiv = TimeSpan.FromMilliseconds(Environment.TickCount64 - Volatile.Read(ref _letztesLebenszeichenTicks));

        if (inaktiv.TotalSeconds > _heartbeatTimeoutSeconds)
        {
            // The callback runs before Close, while the connection is still open.
            try { _onTimeout?.Invoke(new HeartbeatTimeoutInfo(inaktiv, letztesLebenszeichen, _gestartet)); }
            catch { /* Fehler im Timeout-Callback dürfen das Schließen nicht verhindern */ }
            _lifetime.Close();
            // Ends further checks once the connection has been closed.
            Stop();
        }
    }

    public void Stop()
    {
        _heartbeatCheckTimer?.Dispose();
    }
}
