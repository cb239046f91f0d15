using System.Globalization;
using AllaVan.Contracts;

namespace AllaVan.Launcher;

public sealed class OverallProgressDisplay
{
    private bool supportBundleSeen;
    private bool preparingBackups;

    public int Percentage { get; private set; }
    public string? FileCount { get; private set; }

    public void Reset()
    {
        supportBundleSeen = false;
        preparingBackups = false;
        Percentage = 0;
        FileCount = null;
    }

    public void Complete()
    {
        Percentage = 100;
        FileCount = null;
    }

    public void Update(UpdateProgress progress)
    {
        // Once Complete has set 100, later rows are ignored so a late update cannot pull the
        // display back.
        if (Percentage == 100) return;

        // Fraction of the current item, clamped to 0..1; with no total it counts as 0 rather than
        // dividing by zero.
        var itemFraction = progress.TotalBytes > 0
            ? Math.Clamp((double)progress.CompletedBytes / progress.TotalBytes, 0, 1)
            : 0;
        var fileAction = progress.Status switch
        {
            "Checking files" or "Checking defaults" => "checked",
            "Preparing" or "Preparing update" => "prepared",
            "Installing" => "installed",
            "Verifying" => "verified",
            _ => null
        };
        // The detailed row is local to the current item.
        FileCount = fileAction is not null && progress.TotalBytes > 0
            ? $"{Math.Clamp(progress.CompletedBytes, 0L, progress.TotalBytes).ToString("N0", CultureInfo.InvariantCulture)} / {progress.TotalBytes.ToString("N0", CultureInfo.InvariantCulture)} files {fileAction}"
            : null;

        // Backup preparation and file changes share one status, so the detail text picks which
        // band of the 65..80 range applies.
        if (progress.Status == "Preparing update")
        {
            if (progress.Detail == "Preparing recovery backups")
                preparingBackups = true;
            else if (progress.Detail is "Preparing file changes" or "Saving verified release metadata")
                preparingBackups = false;
        }

        // Bands: checking 0..20, downloading 20..65, preparing 65..80, installing 80..95,
        // verifying 95..99. For example, installing at half an item gives 80 + 15 * 0.5 = 87.
        var target = progress.Status switch
        {
            "Downloading" when progress.Detail == "Pack support files" =>
                // First-run helpers are useful but tiny. Do not let them make
                // a large update appear much more complete than it is.
                20 + 5 * itemFraction,
            "Downloading" => (supportBundleSeen ? 25 : 20) + (supportBundleSeen ? 40 : 45) * itemFraction,
            "Checking defaults" or "Checking files" => 20 * itemFraction,
            "Preparing" => 65 + 15 * itemFraction,
            "Preparing update" => preparingBackups ? 75 + 5 * itemFraction : 65 + 10 * itemFraction,
            "Installing" => 80 + 15 * itemFraction,
            "Verifying" => 95 + 4 * itemFraction,
            "Ready" or "Ready to play" => 99,
            // The Microsoft row deliberately means the temporary Prism setup
            // only. A repair can be running in the same overall operation, so
            // keep the overall checklist in control of modpack progress.
            "Setting up Microsoft sign-in" => 5 * itemFraction,
            "Microsoft sign-in" or "Finishing Microsoft sign-in" => 5,
            _ => Percentage
        };
        // Set after the target is computed, so the support row itself still uses the 20..25 band
        // and only later downloads start at 25.
        if (progress.Status == "Downloading" && progress.Detail == "Pack support files")
            supportBundleSeen = true;

        // Every action stays capped at 99% until Complete is called, preventing
        // a stale row from looking finished.
        Percentage = Math.Max(Percentage, (int)Math.Clamp(Math.Floor(target), 0, 99));
    }
}
