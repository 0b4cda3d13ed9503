using EvneVio.Core.Install;
using EvneVio.Core.Manifests;
using EvneVio.Core.Net;

namespace EvneVio.Core.Update;

/// <summary>
/// Un juego ya instalado: su manifiesto local y el directorio donde vive.
/// </summary>
public sealed record InstalledGame(Manifest Manifest, string Directory);

/// <summary>Resultado total de una actualización.</summary>
public sealed record GameUpdateResult(InstalledGame Installed, bool Applied, int DownloadedBlobs, int ReusedBlobs);
