using System.Runtime.InteropServices;

namespace AllaVan.Launcher;

/// <summary>
/// Installed RAM, and the part of it that Windows can use after hardware reservations.
/// </summary>
public sealed record MachineMemory(long InstalledMiB, long UsableMiB)
{
    // Usable RAM above installed RAM is treated as a bad reading, the same as a missing one.
    public bool Unreported => UsableMiB <= 0 || InstalledMiB < UsableMiB;

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetPhysicallyInstalledSystemMemory(out ulong totalKilobytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    /// <summary>
    /// Zeros where Windows does not answer, and ClientMemory then blocks the launch with its own
    /// message.
    /// </summary>
    public static MachineMemory Read()
    {
        if (!OperatingSystem.IsWindows()) return new MachineMemory(0, 0);
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        if (!GetPhysicallyInstalledSystemMemory(out var installed) || !GlobalMemoryStatusEx(ref status))
            return new MachineMemory(0, 0);
        return new MachineMemory((long)(installed / 1024), (long)(status.TotalPhysical / (1024 * 1024)));
    }
}
