/*
 * Decides whether a signed release on the launcher channel should be installed, and installs it
 * over the launcher's own folder. NeedsUpdate compares the manifest sequence with the sequence
 * built into this binary and with the last applied sequence in the local store. When those
 * disagree, it hashes the running binary to tell a restart loop from a rolled-back replacement.
 * ApplyAsync fetches the blobs and stages every file as a verified .new beside its target. It then
 * saves the manifest, the signature and the applied sequence, and only after that swaps the files
 * in. On Windows the swap goes through SwapWithBackup, which keeps .old backups and rolls back on
 * failure. CleanupOld removes those backups on a later start.
 */
using EvneVio.Core.Install;
using EvneVio.Core.Manifests;
using EvneVio.Core.Security;

namespace EvneVio.Core.Update;

/// <summary>
/// Se actualiza a si mismo cuando el canal <c>launcher</c> saca algo nuevo.
/// </summary>
public sealed class LauncherSelfUpdater
{
    private readonly LauncherConfig _config;
    private readonly Install.InstallLayout _layout;
    private readonly Install.LocalStore _store;
    private readonly BlobFetcher _blobs;
    private readonly ILauncherLog _log;
    /// <summary>
    /// Used only when a macos-universal manifest needs one of its two binaries picked.
    /// </summary>
    private readonly IMachineArchitecture _architecture;

    /// <summary>
    /// Nombres de los ejecutables por arquitectura en el manifiesto <c>macos-universal</c>.
    /// </summary>
    public const string MacArm64Executable = "EvneVio-arm64";

    /// <inheritdoc cref="MacArm64Executable"/>
    public const string MacX64Executable = "EvneVio-x86_64";

    public LauncherSelfUpdater(LauncherConfig config, Install.InstallLayout layout,
        Install.LocalStore store, BlobFetcher blobs, ILauncherLog log,
        IMachineArchitecture? architecture = null)
    {
        _config = config;
        _layout = layout;
        _store = store;
        _blobs = blobs;
        _log = log;
        // Without an injected architecture it reads the real machine, so tests can pass a fixed
        // one.
        _architecture = architecture ?? SystemMachineArchitecture.Instance;
    }

    /// <summary>
    /// Que fichero del manifiesto es el ejecutable de lanzamiento en este sistema.
    /// </summary>
    /// <remarks>
    /// En <c>macos-universal</c> el manifiesto trae los dos ejecutables y se elige por la
    /// arquitectura de la maquina; en el resto manda <c>EntryFile</c>.
    /// </remarks>
    public ManifestFile ResolveExecutable(Manifest manifest)
    {
        // Matches Path exactly and also requires Exec, so an entry with the right name but no Exec
        // flag counts as missing and raises a Manifest failure.
        ManifestFile Required(string name) =>
            manifest.Files.FirstOrDefault(f => f.Path == name && f.Exec)
            ?? throw new LauncherException(FailureKind.Manifest,
                "El manifiesto del launcher de macOS no trae " + name +
                " como ejecutable; se necesitan los dos (arm64 y x86_64).");

        if (manifest.Platform != LauncherPlatform.MacosUniversal)
        {
            return manifest.EntryFile;
        }

        // Both binaries are looked up before choosing, so a manifest missing either one is
        // rejected on every Mac, not just on the machine that would need it.
        var arm = Required(MacArm64Executable);
        var intel = Required(MacX64Executable);
        // Any architecture other than Arm64 gets the x86_64 binary.
        return _architecture.Current == CpuArchitecture.Arm64 ? arm : intel;
    }

    /// <summary>
    /// Si hay que aplicar esta entrega del canal <c>launcher</c>.
    /// </summary>
    /// <remarks>
    /// Una secuencia ya aplicada solo se vuelve a aplicar si el binario en marcha no es el del
    /// manifiesto; si no se puede comprobar, no se reaplica.
    /// </remarks>
    public bool NeedsUpdate(VerifiedRelease release, string? runningExecutable)
    {
        // Resolving first makes a malformed macos-universal manifest throw here, before any
        // sequence comparison.
        var executable = ResolveExecutable(release.Manifest);
        var state = _store.LoadState();
        var sequence = release.Manifest.Sequence;

        // Example: this binary has LauncherSequence 12, so a manifest at 12 or 11 is not applied.
        if (sequence <= _config.LauncherSequence)
        {
            return false;
        }

        // Example: the manifest is 13, this binary says 12, and the store says 13 was applied.
        // Either the new binary reports a stale sequence, or the old one is running again, so the
        // file hash decides.
        if (sequence <= state.AppliedLauncherSequence)
        {
            // IsRunningExecutable answers true when it cannot check, so an unknown binary is
            // treated as the expected one and nothing is reapplied.
            if (IsRunningExecutable(executable, runningExecutable))
            {
                _log.Warn($"El launcher {sequence} ya se aplico y este binario (que es ese) dice ser el {_config.LauncherSequence}: "
                          + "no se reaplica (evita un loop).");
                return false;
            }

            _log.Warn($"El launcher {sequence} figura como aplicado, pero el que corre no es ese "
                      + "(un launcher viejo bajado otra vez, o un reemplazo que volvio atras): se aplica de nuevo.");
        }

        return true;
    }

    /// <summary>
    /// Si el binario en marcha tiene el tamano y la huella del ejecutable del manifiesto.
    /// Si no hay ruta o no se puede leer, se da por bueno.
    /// </summary>
    private bool IsRunningExecutable(ManifestFile expected, string? runningExecutable)
    {
        // A null or missing path counts as a match; NeedsUpdate then declines to reapply.
        if (runningExecutable == null || !File.Exists(runningExecutable))
        {
            return true;
        }

        try
        {
            // The size comparison runs first and short-circuits, so the whole file is hashed only
            // when the sizes agree.
            return new FileInfo(runningExecutable).Length == expected.Size
                   && FileOps.Sha256OfFile(runningExecutable) == expected.Sha256;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn("No se pudo leer el ejecutable que corre para compararlo: " + ex.Message);
            return true;
        }
    }

    /// <summary>
    /// Borra los <c>.old</c> de un reemplazo anterior. En Windows no se podian borrar mientras
    /// el programa estaba abierto, asi que se borran al arrancar.
    /// </summary>
    public void CleanupOld(string launcherDir)
    {
        if (!Directory.Exists(launcherDir))
        {
            return;
        }

        // Throws before anything is deleted if launcherDir lies outside the installation root.
        PathPolicy.EnsureContained(_layout.Root, launcherDir);

        // .old y no .new: los .new que quedan de una caida se reintentan y se sobreescriben.
        foreach (var file in new DirectoryInfo(launcherDir).EnumerateFiles("*.old", SearchOption.TopDirectoryOnly))
        {
            // Links and reparse points are skipped rather than deleted, so nothing is removed
            // through a link.
            if (file.LinkTarget != null || file.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                continue;
            }

            // El .old solo nace junto a su reemplazado (SwapWithBackup lo mueve alli en el
            // intercambio), asi que si ese no existe el .old es la unica copia de lo que habia.
            var primary = new FileInfo(file.FullName[..^".old".Length]);
            // Example: for EvneVio-arm64.old the primary is EvneVio-arm64. If that file is missing
            // or is a link, the backup is kept.
            if (!primary.Exists
                || primary.LinkTarget != null
                || primary.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                _log.Warn($"No se borra {file.Name}: falta {primary.Name} (o es un enlace), y el .old es la unica copia.");
                continue;
            }

            try
            {
                // A failed delete is logged and the loop moves on, so a locked .old is retried on
                // the next start.
                file.Delete();
                _log.Info("Borrado " + file.Name + " del reemplazo anterior.");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _log.Warn("No se pudo borrar " + file.Name + ": " + e.Message);
            }
        }
    }

    /// <summary>
    /// Descarga el nuevo launcher y deja listo el reemplazo. Devuelve la ruta del ejecutable
    /// nuevo, que el que lo lanza debe arrancar justo antes de cerrarse.
    /// </summary>
    public async Task<string> ApplyAsync(VerifiedRelease release, string launcherDir,
        IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        var manifest = release.Manifest;
        if (manifest.Channel != ManifestParser.ChannelLauncher)
        {
            // Un manifiesto de otro canal reemplazaria el launcher con ficheros que no son suyos.
            throw new LauncherException(FailureKind.Manifest, "El manifiesto no es del canal launcher.");
        }

        var executable = ResolveExecutable(manifest);

        // Full path without a trailing separator, so "…/launcher/" and "…/launcher" compare equal.
        // Only Linux compares case-sensitively.
        var dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(launcherDir));
        if (!string.Equals(dir, _layout.LauncherDir,
                OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
        {
            throw new LauncherException(FailureKind.LauncherTooOld,
                "El launcher no esta en su carpeta de instalacion; no se puede actualizar solo.");
        }

        _layout.EnsureCreated();
        _layout.EnsureDirectory(dir);

        // Asks for twice the summed file sizes. Example: three files of 40 MB each need 240 MB
        // free, which covers the blobs plus the .new copies LinkOrCopy may make.
        _blobs.EnsureDiskSpace(manifest.Files.Sum(f => f.Size) * 2);
        await _blobs.FetchAsync(manifest.Files, progress, ct).ConfigureAwait(false);

        progress?.Report(new UpdateProgress(UpdatePhase.Applying, 0, manifest.Files.Count, "Actualizando el launcher"));

        // Todos los ficheros nuevos al lado de los viejos antes de tocar ninguno: si algo falla
        // mientras se preparan, no quedan versiones mezcladas. Los .new que quedan de un
        // intento anterior se borran y se vuelven a preparar abajo.
        var staged = new List<(string Live, string Prepared)>();

        foreach (var file in manifest.Files)
        {
            // ResolveInside keeps each manifest path within dir. The link checks cover both the
            // live name and the .new name before anything is written.
            var target = PathPolicy.ResolveInside(dir, file.Path);
            var tmp = target + ".new";
            _layout.EnsureDirectory(Path.GetDirectoryName(target));
            PathPolicy.EnsureNoLinks(_layout.Root, target);
            PathPolicy.EnsureNoLinks(_layout.Root, tmp);
            // A .new left over from an interrupted attempt is removed, so LinkOrCopy always starts
            // from nothing.
            if (File.Exists(tmp))
            {
                File.Delete(tmp);
            }

            // The blob is read from staging by its SHA-256. The copy is checked again for exact
            // size and hash, so a bad blob stops the update before any live file is touched.
            FileOps.LinkOrCopy(_layout.StagedBlob(file.Sha256), tmp, file.Exec);
            if (!FileOps.MatchesExactly(tmp, file.Size, file.Sha256, ct))
            {
                throw new LauncherException(FailureKind.Integrity, file.Path + ".new no coincide con su huella.");
            }

            staged.Add((target, tmp));
        }

        // Manifiesto y estado antes del intercambio: si el intercambio se queda a medias, el
        // siguiente arranque ya sabe que entrega se estaba aplicando.
        StoreManifest(release);

        var state = _store.LoadState();
        // Math.Max keeps the stored sequence from going backwards. Example: stored 15 and applying
        // 14 leaves 15.
        state.AppliedLauncherSequence = Math.Max(state.AppliedLauncherSequence, manifest.Sequence);
        _store.SaveState(state);

        if (OperatingSystem.IsWindows())
        {
            // Windows: en uso no se puede reemplazar, pero si se puede renombrar.
            SwapWithBackup(staged, File.Move, _log);
        }
        else
        {
            // En Unix, el rename de un fichero en uso es seguro: el proceso sigue con la imagen
            // que abrio. Con overwrite: una segunda pasada tras una caida encontraria el
            // destino ya puesto.
            foreach (var (live, prepared) in staged)
            {
                File.Move(prepared, live, overwrite: true);
            }
        }

        _log.Info($"Launcher actualizado a {manifest.Sequence} ({manifest.Version}).");
        progress?.Report(new UpdateProgress(UpdatePhase.Done, 1, 1, "Launcher actualizado"));
        // Returns the absolute path of the resolved executable; the session later checks it again
        // in Relaunch before starting it.
        return PathPolicy.ResolveInside(dir, executable.Path);
    }

    /// <summary>
    /// Mueve cada <c>live</c> a su <c>.old</c> y coloca encima cada <c>.new</c>. Si falla, vuelve
    /// todo a sitio y lanza, para que el que llama avise de que el programa no se ha cambiado.
    /// </summary>
    internal static void SwapWithBackup(IReadOnlyList<(string Live, string Prepared)> staged,
        Action<string, string> move, ILauncherLog log)
    {
        // Old is null when there was no live file to back up. Replaced turns true only once the
        // .new is in place. Together they tell the rollback exactly which steps happened.
        var moved = new List<(string Live, string? Old, bool Replaced)>();
        try
        {
            foreach (var (live, prepared) in staged)
            {
                string? old = null;
                // A file that is new in this release gets no backup.
                if (File.Exists(live))
                {
                    old = live + ".old";
                    // A stale .old is removed first, because File.Move without overwrite throws if
                    // the destination exists.
                    if (File.Exists(old))
                    {
                        File.Delete(old);
                    }

                    move(live, old);
                }

                // The entry is recorded before the .new move, so if that move fails the rollback
                // still restores the .old.
                moved.Add((live, old, false));
                move(prepared, live);
                moved[^1] = (live, old, true);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.Error("Fallo el reemplazo del launcher (" + e.Message + "): se vuelve al anterior.");
            // Undoes the newest entries first. Example: files A and B, where B's .new move fails.
            // B's .old goes back to B. Then A is moved back to A.new, and A.old is moved back to
            // A.
            for (var i = moved.Count - 1; i >= 0; i--)
            {
                var (live, old, replaced) = moved[i];
                try
                {
                    if (replaced)
                    {
                        // Moving the new version back to its .new name frees the live name for the
                        // backup.
                        move(live, live + ".new");
                    }

                    if (old != null)
                    {
                        move(old, live);
                    }
                }
                catch (Exception e2) when (e2 is IOException or UnauthorizedAccessException)
                {
                    // A failed undo step is logged and the loop goes on with the remaining
                    // entries.
                    log.Error($"No se pudo volver atras {Path.GetFileName(live)}: {e2.Message}. El anterior quedo como {Path.GetFileName(live)}.old.");
                }
            }

            // Rethrows the original exception. AppliedLauncherSequence is already saved, so on the
            // next start NeedsUpdate finds that the running hash differs and applies the release
            // again.
            throw;
        }
    }

    /// <summary>
    /// Guarda el manifiesto y su firma ANTES de mover los ficheros, en el canal <c>launcher</c>.
    /// </summary>
    private void StoreManifest(VerifiedRelease release)
    {
        var sequence = release.Manifest.Sequence;
        // Stored by channel and sequence; WriteAtomic is given the root so it can keep the write
        // inside the installation.
        var path = _layout.StoredManifest(ManifestParser.ChannelLauncher, sequence);
        _layout.EnsureDirectory(Path.GetDirectoryName(path));
        FileOps.WriteAtomic(_layout.Root, path, release.ManifestBytes);
        FileOps.WriteAtomic(_layout.Root, _layout.StoredSignature(ManifestParser.ChannelLauncher, sequence),
            System.Text.Encoding.UTF8.GetBytes(release.Signature));
    }
}
