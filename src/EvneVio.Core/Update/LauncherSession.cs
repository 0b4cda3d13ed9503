/*
 * Runs the launcher's start-up flow: it takes an exclusive lock for the installation, replaces the
 * launcher when a newer release needs it, then brings the game up to date. The constructor builds
 * every collaborator from one config and one layout, and the game updater, the launcher updater
 * and the verifier share one BlobFetcher. CheckAndUpdateAsync turns launcher and disk failures
 * into a SessionResult instead of throwing. When the launcher was replaced, it returns early with
 * a path that the caller passes to Relaunch before exiting. PlayAsync verifies and repairs the
 * installed game, then starts it without waiting. Dispose releases the lock and the remote
 * repository.
 */
using System.Net.Http;
using EvneVio.Core.Install;
using EvneVio.Core.Manifests;
using EvneVio.Core.Net;
using EvneVio.Core.Security;

namespace EvneVio.Core.Update;

/// <summary>
/// Lo que devuelve el lanzamiento del juego.
/// </summary>
/// <param name="Game">La version que se ha lanzado.</param>
/// <param name="Verify">El resultado de la verificacion previa.</param>
public sealed record PlayResult(InstalledGame Game, VerifyReport Verify);

/// <summary>
/// Lo que hay que darle al lanzador para pintar el resultado sin volver a preguntar.
/// </summary>
/// <param name="Outcome">Que ha pasado, visto desde el usuario.</param>
/// <param name="Installed">La version instalada, o <c>null</c> si no hay ninguna.</param>
/// <param name="Error">El fallo, si lo hubo; el mismo que el lanzador escribe en su log.</param>
/// <param name="RelaunchPath">El ejecutable nuevo del lanzador, cuando se ha actualizado el.</param>
/// <param name="AvailableVersion">La version del juego que se acaba de instalar, cuando se ha actualizado.</param>
public sealed record SessionResult(
    SessionOutcome Outcome,
    InstalledGame? Installed,
    LauncherException? Error = null,
    string? RelaunchPath = null,
    string? AvailableVersion = null);

/// <summary>
/// Secuencia completa del inicio: actualizar el launcher, luego el juego, y lanzarlo.
/// </summary>
public sealed class LauncherSession : IDisposable
{
    private readonly LauncherConfig _config;
    private readonly InstallLayout _layout;
    private readonly LocalStore _store;
    private readonly RemoteRepository _remote;
    private readonly ReleaseSource _source;
    private readonly GameUpdater _game;
    private readonly LauncherSelfUpdater _self;
    private readonly GameVerifier _verifier;
    private readonly IProcessStarter _processes;
    private readonly ILauncherLog _log;
    /// <summary>
    /// Null when the caller does not know it; a null path blocks self-replacement in
    /// TrySelfUpdateAsync.
    /// </summary>
    private readonly string? _runningExecutable;
    /// <summary>
    /// Non-null while this session holds the installation lock.
    /// </summary>
    private FileStream? _lock;

    public LauncherSession(LauncherConfig config, ILauncherLog? log = null,
        IDiskSpace? disk = null, IProcessStarter? processes = null,
        HttpMessageHandler? handler = null, string? runningExecutable = null,
        IMachineArchitecture? architecture = null)
    {
        _config = config;
        _layout = new InstallLayout(config.InstallRoot);
        _log = log ?? NullLog.Instance;
        _store = new LocalStore(_layout);
        _remote = new RemoteRepository(config, handler);
        _source = new ReleaseSource(config, _remote, _store, _log);
        // One fetcher for blobs and disk-space checks, shared by all three components built below.
        var blobs = new BlobFetcher(config, _layout, _remote, disk ?? SystemDiskSpace.Instance, _log);
        _game = new GameUpdater(config, _layout, _store, blobs, _log);
        _self = new LauncherSelfUpdater(config, _layout, _store, blobs, _log, architecture);
        _verifier = new GameVerifier(_layout, _game, blobs, _log);
        _processes = processes ?? SystemProcessStarter.Instance;
        _runningExecutable = runningExecutable;
    }

    public InstallLayout Layout => _layout;
    public GameUpdater Game => _game;
    /// <summary>
    /// Reads the installation again on every access; nothing is cached.
    /// </summary>
    public InstalledGame? Installed => _game.GetInstalled();

    /// <summary>
    /// Un lanzador a la vez sobre la misma instalacion: se abre el fichero de bloqueo en
    /// exclusiva y se mantiene abierto mientras dura la sesion.
    /// </summary>
    public void AcquireLock()
    {
        // Repeat calls are no-ops, so CheckAndUpdateAsync and PlayAsync can both call it in one
        // session.
        if (_lock != null)
        {
            return;
        }

        _layout.EnsureCreated();
        try
        {
            // FileShare.None makes any other open of the same file fail with IOException, which
            // becomes a Busy failure.
            _lock = new FileStream(_layout.LockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException e)
        {
            throw new LauncherException(FailureKind.Busy,
                "Ya hay otro launcher de Zaltetra Online abierto.", e);
        }
    }

    /// <summary>
    /// La secuencia completa: se actualiza a si mismo si el canal <c>launcher</c> trae algo nuevo,
    /// y luego pone el juego al dia.
    /// Los fallos del launcher y de disco no se lanzan: vuelven en el resultado.
    /// </summary>
    public async Task<SessionResult> CheckAndUpdateAsync(IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        try
        {
            AcquireLock();

            // Checked after the lock is taken; a Configuration failure always maps to
            // SessionOutcome.Failed below.
            if (_config.TrustedKeys.Count == 0)
            {
                throw new LauncherException(FailureKind.Configuration,
                    "Este launcher no tiene claves de confianza compiladas. No se puede verificar nada.");
            }

            // Old backups are cleared before a new swap can create more.
            _self.CleanupOld(_layout.LauncherDir);

            progress?.Report(new UpdateProgress(UpdatePhase.Checking, 0, 0, "Buscando actualizaciones"));

            // 1) El propio lanzador.
            var selfUpdated = await TrySelfUpdateAsync(progress, ct).ConfigureAwait(false);
            // The game update is skipped in this run; the restarted launcher does it.
            if (selfUpdated != null)
            {
                return new SessionResult(SessionOutcome.LauncherRestartRequired, _game.GetInstalled(), RelaunchPath: selfUpdated);
            }

            // 2) El juego.
            var release = await _source.FetchGameAsync(ct).ConfigureAwait(false);

            // Example: a game release that requires launcher sequence 20 is refused by a launcher
            // built as 19.
            if (release.Manifest.MinLauncherSequence > _config.LauncherSequence)
            {
                throw new LauncherException(FailureKind.LauncherTooOld,
                    "Esta version del juego necesita un launcher mas nuevo. Baja el launcher otra vez desde la web.");
            }

            if (_game.IsUpToDate(release))
            {
                return new SessionResult(SessionOutcome.UpToDate, _game.GetInstalled());
            }

            var result = await _game.ApplyAsync(release, progress, ct).ConfigureAwait(false);
            return new SessionResult(SessionOutcome.Updated, result.Installed, AvailableVersion: release.Manifest.Version);
        }
        catch (LauncherException e)
        {
            _log.Error($"[{e.Kind}] {e.Message}");
            // SafeInstalled swallows a LauncherException from reading the installation, so this
            // handler cannot throw a second one.
            var installed = SafeInstalled();
            // Busy and Configuration always give Failed. Otherwise, with a game installed, Network
            // gives OfflineOk and any other kind gives RecoverableFailure. Without an installed
            // game the outcome is Failed. Example: offline with a game installed gives OfflineOk.
            if (installed != null && e.Kind != FailureKind.Busy && e.Kind != FailureKind.Configuration)
            {
                var outcome = e.Kind == FailureKind.Network
                    ? SessionOutcome.OfflineOk
                    : SessionOutcome.RecoverableFailure;
                return new SessionResult(outcome, installed, Error: e);
            }

            return new SessionResult(SessionOutcome.Failed, installed, Error: e);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Error("Error de disco: " + e.Message);
            // Disk errors are wrapped with kind Io and give Failed even when a game is installed.
            // Other exceptions, including cancellation, are not caught.
            var wrapped = new LauncherException(FailureKind.Io, "Error de disco durante la actualizacion.", e);
            return new SessionResult(SessionOutcome.Failed, SafeInstalled(), Error: wrapped);
        }
    }

    /// <summary>
    /// Si no hay que reiniciar, devuelve <c>null</c>; si el lanzador
    /// se ha actualizado y hay que reiniciarlo, devuelve la ruta del ejecutable nuevo.
    /// </summary>
    private async Task<string?> TrySelfUpdateAsync(IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        VerifiedRelease release;
        try
        {
            release = await _source.FetchLauncherAsync(ct).ConfigureAwait(false);
        }
        catch (LauncherException e) when (e.Kind == FailureKind.NotFound)
        {
            _log.Info("El canal launcher no tiene nada publicado.");
            return null;
        }

        if (!_self.NeedsUpdate(release, _runningExecutable))
        {
            return null;
        }

        // Un lanzador abierto desde otro sitio no reemplaza la carpeta de instalacion.
        if (_runningExecutable == null || !IsInside(_layout.LauncherDir, _runningExecutable))
        {
            _log.Warn("Hay un launcher nuevo pero este no corre desde su carpeta de instalacion: no se reemplaza.");
            return null;
        }

        return await _self.ApplyAsync(release, _layout.LauncherDir, progress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Lanza el launcher nuevo. El que lo llama cierra su ventana y se sale.
    /// </summary>
    public void Relaunch(string executable)
    {
        // The path is checked against the launcher folder and for links before starting, with the
        // launcher folder as working directory.
        PathPolicy.EnsureContained(_layout.LauncherDir, executable);
        PathPolicy.EnsureNoLinks(_layout.Root, executable);
        _processes.Start(executable, _layout.LauncherDir);
    }

    /// <summary>Lanza el juego. No espera a que se cierre.</summary>
    public async Task<PlayResult> PlayAsync(IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        AcquireLock();

        var installed = _game.GetInstalled()
            ?? throw new LauncherException(FailureKind.Manifest, "No hay una version del juego instalada.");

        // Verificar (y reparar) antes de lanzar.
        var verify = await _verifier.VerifyAndRepairAsync(installed, progress, ct).ConfigureAwait(false);

        // After repair, the entry is checked only for existence and for the size in the manifest.
        var exe = PathPolicy.ResolveInside(installed.Directory, installed.Manifest.Entry);
        PathPolicy.EnsureNoLinks(_layout.Root, exe);
        var file = new FileInfo(exe);
        if (!file.Exists || file.Length != installed.Manifest.EntryFile.Size)
        {
            throw new LauncherException(FailureKind.Integrity, "El ejecutable del juego no esta o cambio. Actualiza de nuevo.");
        }

        // Gives the entry the same exec flag that FileOps uses for manifest files marked Exec.
        if (!OperatingSystem.IsWindows())
        {
            Install.FileOps.SetMode(exe, true);
        }

        _log.Info($"Abriendo el juego {installed.Manifest.Version} ({installed.Manifest.Sequence}).");
        // The lock stays held after the game starts, until Dispose.
        _processes.Start(exe, installed.Directory);
        return new PlayResult(installed, verify);
    }

    private InstalledGame? SafeInstalled()
    {
        try
        {
            return _game.GetInstalled();
        }
        catch (LauncherException)
        {
            return null;
        }
    }

    /// <summary>
    /// Turns EnsureContained's exception into false.
    /// </summary>
    private static bool IsInside(string dir, string file)
    {
        try
        {
            Security.PathPolicy.EnsureContained(dir, file);
            return true;
        }
        catch (LauncherException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        // Setting null lets a later AcquireLock open the lock again.
        _lock?.Dispose();
        _lock = null;
        _remote.Dispose();
    }
}
