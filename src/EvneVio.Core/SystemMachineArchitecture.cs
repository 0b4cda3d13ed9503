/*
 * Reports the CPU architecture through the Current property, which checks the process, the OS and,
 * on macOS only, Rosetta translation. Any Arm64 signal wins; otherwise X64 is returned, and any
 * other architecture throws a Configuration error.
 */
using System.Runtime.InteropServices;

namespace EvneVio.Core;

public enum CpuArchitecture { X64, Arm64 }

/// <summary>La arquitectura de la máquina, para elegir el binario de macOS.</summary>
public interface IMachineArchitecture
{
    CpuArchitecture Current { get; }
}

public sealed class SystemMachineArchitecture : IMachineArchitecture
{
    public static readonly SystemMachineArchitecture Instance = new();

    private SystemMachineArchitecture() { }

    public CpuArchitecture Current
    {
        get
        {
            // Under Rosetta an Arm64 Mac can look like X64, so the sysctl query catches that case.
            // The OS check short-circuits it on other systems.
            if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ||
                RuntimeInformation.OSArchitecture == Architecture.Arm64 ||
                (OperatingSystem.IsMacOS() && IsTranslatedByRosetta()))
            {
                return CpuArchitecture.Arm64;
            }
            if (RuntimeInformation.OSArchitecture == Architecture.X64) return CpuArchitecture.X64;
            throw new LauncherException(FailureKind.Configuration,
                $"Arquitectura no soportada: {RuntimeInformation.OSArchitecture}.");
        }
    }

    [DllImport("libc", EntryPoint = "sysctlbyname", SetLastError = true)]
    private static extern int SysctlByName(
        string name, ref int oldp, ref nint oldlenp, nint newp, nint newlen);

    private static bool IsTranslatedByRosetta()
    {
        try
        {
            var value = 0;
            nint length = sizeof(int);
            // Translated only when the call succeeds (returns 0) and writes 1. On failure or 0 it
            // counts as native.
            return SysctlByName(
                "sysctl.proc_translated", ref value, ref length, nint.Zero, 0) == 0 &&
                value == 1;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // If libc or the symbol is missing, the process counts as untranslated.
            return false;
        }
    }
}
