/*
 * Runs an async action again and again on a background task, waiting the interval before each run,
 * until Stop cancels it. Start and Stop share _cts and _runningTask under _lock. Start creates a
 * new token source for each run, and Stop cancels it and releases it. RunAsync checks the token
 * between runs, so cancelling ends either the delay or an action that watches the token. Dispose
 * only calls Stop.
 */
using Microsoft.Extensions.Logging;

namespace SharedLibrary;

public class PeriodicJob : IDisposable
{
    private readonly TimeSpan _interval;
    private readonly Func<CancellationToken, Task> _action;
    private readonly ILogger _logger;
    /// <summary>
    /// Null means stopped; Stop sets it back to null after cancelling.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _runningTask;
    private readonly object _lock = new();

    public string Name { get; set; } = "PeriodicJob";

    public PeriodicJob(TimeSpan interval, Func<CancellationToken, Task> action, ILogger logger)
    {
        _interval = interval;
        _action = action ?? throw new ArgumentNullException(nameof(action));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void Start()
    {
        CancellationToken token;
        lock (_lock)
        {
            // A finished task counts as not running, so Start can restart once the old loop has
            // ended after Stop. A Start that comes before that point is refused with a warning.
            if (_runningTask is not null && !_runningTask.IsCompleted)
            {
                _logger.LogWarning("PeriodicJob wurde versucht zu starten, läuft aber bereits.");
                return;
            }

            _cts = new CancellationTokenSource();
            token = _cts.Token;
            _logger.LogInformation("PeriodicJob wird gestartet.");
            _runningTask = Task.Run(() => RunAsync(token), token);
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (_cts is null)
            {
                _logger.LogWarning("PeriodicJob wurde versucht zu stoppen, läuft aber nicht.");
                return;
            }

            _logger.LogInformation("PeriodicJob wird gestoppt.");
            _cts.Cancel();
            _cts.Dispose();
            _cts = null;
        }
    }

    private async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // The first run comes only after one full interval; cancelling during the delay throws
            // and ends the loop.
            try { await Task.Delay(_interval, token); }
            catch (OperationCanceledException) { break; }

            try { await _action(token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Sicherungsnetz; erwartete Fehler werden in der Aktion selbst behandelt
                _logger.LogError(ex, "Fehler in PeriodicJob während der Aktionsausführung.");
            }
        }
        _logger.LogInformation("PeriodicJob beendet.");
    }

    public void Dispose() => Stop();
}
