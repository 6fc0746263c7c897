/*
 * Sends a collected folder to a console through UploadData, passing SendeAsync as the per-block
 * callback. SendeAsync forwards blocks and the end signal (-1) to IEinsammelSender. If a block is
 * not acknowledged, it sends the end signal itself. After the upload, UebertrageAsync sends a
 * fallback end signal with an empty DataInfo only if the upload failed and no signal went out yet,
 * and logs why. The two mutable fields are reset at the start of each call.
 */
using Microsoft.Extensions.Logging;

namespace DataTransferLibrary;

/// <summary>
/// Überträgt einen eingesammelten Ordner an die Konsole und sorgt dafür,
/// dass das Ende-Signal (-1) auch nach einem Abbruch gesendet wird.
/// </summary>
public sealed class EinsammelUebertragung
{
    private readonly IEinsammelSender _sender;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    /// <summary>
    /// Set by every path that sends the end signal, so UebertrageAsync can skip the fallback when
    /// SendeAsync already sent one.
    /// </summary>
    private bool _endeSignalGesendet;
    /// <summary>
    /// Counts block sends (every chunkIndex other than -1); zero tells MeldeNachholgrund that the
    /// upload stopped before any block.
    /// </summary>
    private int _bloeckeVersucht;

    public EinsammelUebertragung(IEinsammelSender sender,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        _sender = sender;
        _logger = logger;
    }

    public bool EndeSignalGesendet => _endeSignalGesendet;

    public async Task<bool> UebertrageAsync(string consoleMac, string ordner,
        CancellationToken cancellationToken = default)
    {
        // Reset so a previous run on the same instance neither suppresses the fallback signal nor
        // changes the logged reason.
        _endeSignalGesendet = false;
        _bloeckeVersucht = 0;

        UploadData upload = new UploadData(_logger);
        upload.FilesSkippedEvent += (dateien) =>
        {
            _logger.LogError("Einsammeln für Konsole {ConsoleMac}: {Anzahl} Datei(en) aus {Ordner} nicht übertragen (für SYSTEM nicht lesbar oder gesperrt), sie bleiben auf dem PC: {Dateien}",
                consoleMac, dateien.Count, ordner, string.Join(", ", dateien));
        };

        bool lief = await upload.UploadCollectedFilesToServerAsync(
            consoleMac, ordner, SendeAsync, null, cancellationToken);

        // Unlike in SendeAsync, a failing SendeEndeSignalAsync here is not caught and propagates
        // to the caller.
        if (!lief && !_endeSignalGesendet)
        {
            MeldeNachholgrund(consoleMac, ordner);
            await _sender.SendeEndeSignalAsync(consoleMac, new DataInfo());
            _endeSignalGesendet = true;
        }

        return lief;
    }

    private async Task<bool> SendeAsync(string consoleMac, DataInfo dataInfo,
        int chunkIndex, byte[] daten)
    {
        // The end signal travels through the same callback with index -1; a send error is logged
        // and reported as false.
        if (chunkIndex == -1)
        {
            try
            {
                await _sender.SendeEndeSignalAsync(consoleMac, dataInfo);
                _endeSignalGesendet = true;
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ende-Signal an die Konsole ließ sich nicht senden");
                return false;
            }
        }

        _bloeckeVersucht++;
        if (await _sender.SendeBlockAsync(consoleMac, dataInfo, chunkIndex, daten))
            return true;

        // A block that was not acknowledged still gets the end signal sent, and false is returned
        // either way.
        try
        {
            await _sender.SendeEndeSignalAsync(consoleMac, dataInfo);
            _endeSignalGesendet = true;
            _logger.LogWarning(
                "Einsammeln abgebrochen: Block {Block} wurde nicht quittiert, Ende-Signal an die Konsole gesendet",
                chunkIndex);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ende-Signal nach dem Abbruch ließ sich nicht senden");
        }
        return false;
    }

    /// <summary>
    /// Protokolliert, warum das Ende-Signal nachgeholt wird.
    /// </summary>
    private void MeldeNachholgrund(string consoleMac, string ordner)
    {
        // Any attempted block means the transfer was cut off partway through.
        if (_bloeckeVersucht > 0)
        {
            _logger.LogWarning("Einsammeln für Konsole {ConsoleMac}: Übertragung von {Ordner} abgebrochen, Ende-Signal (-1) nachgeholt",
                consoleMac, ordner);
            return;
        }

        // With no block attempted, the folder is enumerated again to tell an empty folder apart
        // from one with an unreadable subfolder.
        if (AbgabeVollstaendigLesbar(ordner))
        {
            _logger.LogInformation("Einsammeln für Konsole {ConsoleMac}: {Ordner} enthält keine Daten (nur leere Dateien oder Ordner), Ende-Signal (-1) gesendet",
                consoleMac, ordner);
            return;
        }

        _logger.LogError("Einsammeln für Konsole {ConsoleMac}: Abgabe {Ordner} nicht vollständig lesbar (ein Unterordner bleibt für SYSTEM gesperrt), Ende-Signal (-1) nachgeholt. Die Konsole hakt den PC als leer ab, die Dateien bleiben auf dem PC",
            consoleMac, ordner);
    }

    private static bool AbgabeVollstaendigLesbar(string ordner)
    {
        // A folder that no longer exists counts as readable, so it is logged as holding no data.
        if (!Directory.Exists(ordner))
            return true;
        try
        {
            // The loop runs only to see whether enumeration throws; any exception yields false.
            foreach (var _ in SichereDateiAufzaehlung.DateienRekursivOhneLinks(ordner)) { }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
