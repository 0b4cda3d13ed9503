/*
 * Downloads the distinct content blobs of an update into staging, using a bounded set of workers
 * that drain one shared concurrent queue. FetchAsync deduplicates the blobs by hash, starts the
 * workers, waits for all of them, and then rethrows the failure that was recorded. Each worker
 * calls FetchOneAsync, which either keeps an exact staged copy or downloads the blob with network
 * retries. All workers share one FetchState for byte progress, the download count and the first
 * error. They also share one linked CancellationTokenSource, so one failing worker stops the rest.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using EvneVio.Core.Install;
using EvneVio.Core.Manifests;
using EvneVio.Core.Net;

namespace EvneVio.Core.Update;

/// <summary>
/// Descarga a staging los blobs que no están localmente. Trabajadores en paralelo que toman el siguiente de una
/// cola, con reintentos ante cortes de red.
/// <list type="bullet">
///   <item>
///     <description>
///     <b>Progreso</b>: un contador compartido que se reporta como mucho cada 50 ms.
///     </description>
///   </item>
///   <item>
///     <description>
///     <b>Reúso</b>: un blob ya presente en staging se reutiliza sólo si coincide en tamaño y hash.
///     </description>
///   </item>
///   <item>
///     <description>
///     <b>Cancelar baja la red</b>: el <c>CancellationToken</c> fluye hasta la descarga.
///     </description>
///   </item>
///   <item>
///     <description>
///     <b>Una sola falla corta a todos</b>: el primer error sale y se rethrowa; el resto termina.
///     </description>
///   </item>
/// </list>
/// </summary>
public sealed class BlobFetcher
{
    private readonly LauncherConfig _config;
    private readonly InstallLayout _layout;
    private readonly RemoteRepository _remote;
    private readonly IDiskSpace _disk;
    private readonly ILauncherLog _log;

    /// <summary>Intentos por blob ante un corte de red.</summary>
    public int NetworkAttempts { get; init; } = 3;

    public BlobFetcher(LauncherConfig config, InstallLayout layout, RemoteRepository remote, IDiskSpace disk, ILauncherLog log)
    {
        _config = config;
        _layout = layout;
        _remote = remote;
        _disk = disk;
        _log = log;
    }

    /// <summary>
    /// Verifica que haya lugar para <c>bytesToWrite</c> más el margen configurado antes de empezar.
    /// </summary>
    public void EnsureDiskSpace(long bytesToWrite)
    {
        long free = _disk.AvailableBytes(_layout.Root);
        // Example: 900 MB to write and a 100 MB margin give 1000 MB needed, so 950 MB free throws.
        long needed = bytesToWrite + _config.DiskMarginBytes;
        if (free < needed)
            throw new LauncherException(
                FailureKind.DiskSpace,
                $"No hay lugar en disco: hacen falta {Mb(needed)} MB y hay {Mb(free)} MB libres.");
    }

    /// <summary>Descarga los que falten y devuelve cuántos bajó de red.</summary>
    public async Task<int> FetchAsync(
        IReadOnlyCollection<ManifestFile> blobs,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct)
    {
        // Dos archivos del manifiesto pueden compartir blob (mismo contenido, otra ruta). Sin esto podían bajarlo
        // dos trabajadores a la vez al mismo staging/<hash>.blob.
        var unique = blobs
            .GroupBy(b => b.Sha256)
            .Select(g => g.First())
            .OrderByDescending(b => b.Size)
            .ThenBy(b => b.Sha256, StringComparer.Ordinal)
            .ToList();

        // Total counts only unique blobs, including ones that are later reused from staging,
        // because reused blobs also add their size to progress.
        var state = new FetchState(unique.Sum(b => b.Size), progress);
        state.Report(force: true);

        // Example: a setting of 32 with 5 blobs is clamped to 16, then limited to 5 workers. With
        // no blobs there are zero workers, and WhenAll over the empty array completes at once.
        int concurrency = Math.Clamp(_config.DownloadConcurrency, 1, LauncherConfig.MaxDownloadConcurrency);
        int workers = Math.Min(concurrency, unique.Count);

        // The queue keeps the largest-first order, so the biggest blobs are dequeued first.
        var queue = new ConcurrentQueue<ManifestFile>(unique);
        // Cancelled either by the caller's token or by a worker's abort.Cancel(). It is disposed
        // only after all workers have finished.
        using var abort = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var clock = Stopwatch.StartNew();

        var tasks = new Task[workers];
        for (int i = 0; i < workers; i++)
            tasks[i] = Task.Run(() => WorkerAsync(queue, state, abort), CancellationToken.None);

        // Se espera a todos los trabajadores, para que ninguno siga descargando después del rethrow.
        await Task.WhenAll(tasks)
            .ContinueWith(_ => { }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default)
            .ConfigureAwait(false);

        // The continuation above discards the WhenAll outcome, so errors surface only through
        // FirstError as recorded by the workers.
        Exception? error = state.FirstError;
        if (error is not null)
            // Preserva el stack a través de Task.Run/WhenAll. Sin esto el log dice dónde se levantó la excepción
            // (el rethrow) y no en qué paso del descargador ocurrió.
            ExceptionDispatchInfo.Capture(error).Throw();

        // Reached when the caller cancelled and workers swallowed their cancellations, so no
        // failure was stored.
        ct.ThrowIfCancellationRequested();
        state.Report(force: true);

        // Nothing is logged when there was nothing to fetch.
        if (unique.Count > 0)
            _log.Info($"Descarga: {state.Downloaded} blobs ({state.DownloadedBytes} bytes) en {clock.Elapsed.TotalSeconds:0.0} s, {workers} a la vez.");

        // Counts network downloads only; reused staged blobs are not included.
        return state.Downloaded;
    }

    /// <summary>Un trabajador: toma el siguiente de la cola hasta vaciarla. La primera falla mata a los demás.</summary>
    private async Task WorkerAsync(
        ConcurrentQueue<ManifestFile> queue,
        FetchState state,
        CancellationTokenSource abort)
    {
        var token = abort.Token;
        try
        {
            while (queue.TryDequeue(out ManifestFile? blob))
            {
                // Checked before each blob, so an abort stops workers between blobs as well as
                // during a download.
                token.ThrowIfCancellationRequested();
                await FetchOneAsync(blob, state, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Otro trabajador falló y abortó; el error real ya está en state. No dar de alta el segundo.
        }
        catch (Exception e)
        {
            // Records the failure before cancelling. The other workers' in-flight downloads and
            // delays then throw OperationCanceledException, which the filter above swallows. A
            // cancellation seen while the token is not cancelled lands here and is stored as a
            // failure.
            state.Fail(e);
            abort.Cancel();
        }
    }

    private async Task FetchOneAsync(ManifestFile blob, FetchState state, CancellationToken ct)
    {
        // The path is keyed by hash, and the deduplication in FetchAsync keeps two workers off the
        // same file.
        string dest = _layout.StagedBlob(blob.Sha256);

        // Sólo se reutiliza si coincide exactamente en tamaño y hash; si no, se borra y se baja de nuevo.
        if (System.IO.File.Exists(dest))
        {
            // A match counts toward byte progress but not toward Downloaded.
            if (FileOps.MatchesExactly(dest, blob.Size, blob.Sha256, ct))
            {
                state.Add(blob.Size);
                return;
            }

            // A mismatched leftover is removed so the download starts from an empty destination.
            System.IO.File.Delete(dest);
        }

        // With NetworkAttempts = 3, the first two network failures retry after 500 ms and then
        // 1000 ms. The third failure propagates. Errors of any other kind propagate immediately.
        int attempt = 1;
        while (true)
        {
            // Reset on every attempt so that it holds only the bytes this attempt reported.
            long partial = 0;
            try
            {
                await _remote.DownloadBlobAsync(
                    blob.Sha256, blob.Size, _layout.Root, dest,
                    onBytes: n => { partial += n; state.Add(n); },
                    ct).ConfigureAwait(false);

                // Counted only after the whole download returned without throwing.
                state.Completed(blob.Size);
                return;
            }
            catch (LauncherException e) when (e.Kind == FailureKind.Network && attempt < NetworkAttempts)
            {
                // Se baja todo de nuevo: devuelve lo que sumó este intento que no llegó a destino.
                state.Add(-partial);
                _log.Warn($"Corte de red bajando {blob.Sha256[..12]} (intento {attempt}): {e.Message}");
                // Cancellation during the backoff throws OperationCanceledException out of
                // FetchOneAsync.
                await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt), ct).ConfigureAwait(false);
            }

            attempt++;
        }
    }

    /// <summary>
    /// Integer division truncates, so 1.9 MB is shown as 1.
    /// </summary>
    private static long Mb(long bytes) => bytes / (1024L * 1024L);

    /// <summary>
    /// Progreso compartido por trabajadores, reportado como mucho cada 50 ms.
    /// </summary>
    private sealed class FetchState
    {
        private const long ReportEveryMs = 50;

        private readonly IProgress<UpdateProgress>? _progress;
        private readonly object _gate = new();
        /// <summary>
        /// Bytes counted so far; it can decrease when a retry returns its partial bytes.
        /// </summary>
        private long _done;
        /// <summary>
        /// TickCount64 of the last report; it starts at 0.
        /// </summary>
        private long _lastReport;
        private int _downloaded;
        private long _downloadedBytes;
        private Exception? _firstError;

        public FetchState(long total, IProgress<UpdateProgress>? progress)
        {
            Total = total;
            _progress = progress;
        }

        public long Total { get; }
        public int Downloaded => Volatile.Read(ref _downloaded);
        public long DownloadedBytes => Interlocked.Read(ref _downloadedBytes);

        public Exception? FirstError
        {
            get { lock (_gate) return _firstError; }
        }

        /// <summary>Suma bytes al avance. Negativo: se devuelve lo que un reintento perdió.</summary>
        public void Add(long bytes)
        {
            // Interlocked, because several workers' callbacks add at the same time.
            Interlocked.Add(ref _done, bytes);
            Report(force: false);
        }

        public void Completed(long size)
        {
            Interlocked.Increment(ref _downloaded);
            Interlocked.Add(ref _downloadedBytes, size);
        }

        /// <summary>
        /// Se queda con la primera falla; una falla de red guardada se reemplaza por una <c>LauncherException</c>
        /// de otro tipo.
        /// </summary>
        public void Fail(Exception e)
        {
            // Example: a network error followed by a disk error stores the disk error. A disk
            // error followed by a network error keeps the disk error.
            lock (_gate)
                if (_firstError is null || (_firstError is LauncherException { Kind: FailureKind.Network } && e is LauncherException { Kind: not FailureKind.Network }))
                    _firstError = e;
        }

        /// <summary>
        /// Con <paramref name="force"/> reporta siempre (inicio, fin). Sin él sólo si pasaron 50 ms y gana
        /// la compare-exchange: un trabajador; el resto se salta ese reporte.
        /// </summary>
        public void Report(bool force)
        {
            var sink = _progress;
            if (sink is null)
                return;

            long now = Environment.TickCount64;
            long last = Interlocked.Read(ref _lastReport);
            // Example: with last = 1000, a call at now = 1030 is skipped. At 1060, only the caller
            // whose compare-exchange still sees 1000 reports; the others return.
            if (!force && (now - last < ReportEveryMs || Interlocked.CompareExchange(ref _lastReport, now, last) != last))
                return;

            if (force)
                Interlocked.Exchange(ref _lastReport, now);

            // The value is read at report time, so it can include bytes added after the call that
            // triggered the report.
            sink.Report(new UpdateProgress(UpdatePhase.Downloading, Interlocked.Read(ref _done), Total, "Descargando"));
        }
    }
}
