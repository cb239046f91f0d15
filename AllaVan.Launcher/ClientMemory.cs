/*
 * Turns reported machine RAM and the user's memory settings into a launch plan. Resolve derives a
 * capacity ceiling, chooses the heap limit within it and attaches warnings or a blocking reason;
 * the plan record formats that result for display and throws before launch when blocked.
 */
using System.IO;

namespace AllaVan.Launcher;

public sealed record ClientMemoryPlan(MachineMemory Machine, bool Automatic, int MaximumMiB, int CapacityLimitMiB, string? Warning, string? BlockingReason)
{
    public bool CanLaunch => BlockingReason is null;
    /// <summary>
    /// A blocked plan is labelled by cause: no usable RAM reported (or a bad reading), or too little.
    /// </summary>
    public string Label => CanLaunch ? (Automatic ? "Auto: " : "Client: ") + GB(MaximumMiB) + " GB" : Machine.Unreported ? "RAM unavailable" : "RAM too low";
    public string Description => Machine.Unreported ? BlockingReason! : GB(Machine.InstalledMiB) + " GB installed · " + GB(Machine.UsableMiB) + " GB usable. " + (CanLaunch ? "Minecraft limit: " + GB(MaximumMiB) + " GB. Maximum for this PC: " + GB(CapacityLimitMiB) + " GB." : BlockingReason!);
    public void RequireLaunchCapacity() { if (!CanLaunch) throw new IOException(BlockingReason!); }
    /// <summary>
    /// Converts MiB to GB with at most two decimals and invariant culture, e.g. 3840 becomes 3.75.
    /// </summary>
    public static string GB(long mib) => (mib / 1024.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}

public static class ClientMemory
{
    public static ClientMemoryPlan Resolve(LauncherSettings settings, MachineMemory machine)
    {
        var automatic = settings.UseAutomaticMemory;
        if (machine.Unreported)
            return new ClientMemoryPlan(machine, automatic, 0, 0, null, "Windows could not report usable RAM. Restart AllaVan before playing.");
        // Capacity is the smallest of 32 GiB, half of installed RAM and usable RAM minus 3 GiB,
        // rounded down to 256 MiB; e.g. 16384 installed and 15000 usable give min(8192, 11928) =
        // 8192.
        var capacity = (int)(Math.Min(32768L, Math.Min(machine.InstalledMiB / 2, Math.Max(0L, machine.UsableMiB - 3072L))) / 256 * 256);
        if (capacity < 4096)
            return new ClientMemoryPlan(machine, automatic, 0, capacity, null, "This PC has too little usable RAM for the pack's 4 GB minimum while leaving room for Windows. At least 8 GB of system RAM is needed; hardware reservations can require more.");
        // Automatic mode takes up to 10 GiB; otherwise the saved limit is clamped to capacity,
        // which the next warning reports.
        var maximum = automatic ? Math.Min(10240, capacity) : Math.Min(settings.MemoryMiB, capacity);
        var warnings = new List<string>();
        if (!automatic && maximum < settings.MemoryMiB) warnings.Add("Your saved limit was capped to " + ClientMemoryPlan.GB(maximum) + " GB to leave room for Windows.");
        if (maximum < 6144) warnings.Add("Low RAM: this large pack may still run out of memory. Close other apps before playing.");
        return new ClientMemoryPlan(machine, automatic, maximum, capacity, warnings.Count == 0 ? null : string.Join(" ", warnings), null);
    }
}
