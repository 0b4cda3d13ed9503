/*
 * Unix permission sets for installed content: regular files get owner read-write and read for
 * everyone else (0644), executables and directories add execute for all (0755), and For picks one
 * of the two file modes.
 */
using System.Security.Cryptography;

using EvneVio.Core.Security;

namespace EvneVio.Core.Install;

public static class FileModes
{
    public const UnixFileMode Regular = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead;
    public const UnixFileMode Executable = Regular | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;
    public const UnixFileMode Directory = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute;

    public static UnixFileMode For(bool exec) => exec ? Executable : Regular;
}
