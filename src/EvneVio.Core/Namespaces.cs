// Espacios de nombres que importan ManifestParser, RemoteRepository, BlobFetcher y GameUpdater;
// los tipos que usan viven en EvneVio.Core.
namespace EvneVio.Core.Diagnostics { }

namespace EvneVio.Core.Platform { }
