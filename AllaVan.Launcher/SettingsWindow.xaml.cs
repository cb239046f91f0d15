/*
 * Settings dialog. The constructor fills the controls from the given settings, and Edited builds a
 * changed copy of the original record from them. Save validates that copy and only then sets
 * Result and DialogResult. Repair and sign-out instead set flags that the caller reads after the
 * window closes. The memory list and plan text come from ClientMemory, using the PC's memory read
 * once at construction.
 */
using System.Security.Cryptography;
using System.Windows;
using Microsoft.Win32;

namespace AllaVan.Launcher;

public partial class SettingsWindow : Window
{
    private readonly LauncherSettings original;
    private readonly IManagedProcessProbe? processes;
    private readonly LauncherPaths paths;
    private readonly MachineMemory machine = MachineMemory.Read();

    /// <summary>
    /// Result starts as the given settings, so a window closed without saving hands back the
    /// original unchanged.
    /// </summary>
    public LauncherSettings Result { get; private set; }
    public bool RepairRequested { get; private set; }
    public bool SignedOut { get; private set; }

    public SettingsWindow(LauncherSettings settings, IManagedProcessProbe? processes, LauncherPaths paths)
    {
        InitializeComponent();
        original = Result = settings;
        this.processes = processes;
        this.paths = paths;
        AddressBox.Text = settings.ServiceBaseUrl;
        KeyBox.Text = settings.PublicKeyPem;
        FingerprintBox.Text = settings.ServerCertificateSha256 ?? "";
        // A manual size runs from the pack's 4 GB minimum up to the limit for this PC.
        var limit = Math.Max(4, ClientMemory.Resolve(settings, machine).CapacityLimitMiB / 1024);
        for (var gigabytes = 4; gigabytes <= limit; gigabytes++)
            MemoryBox.Items.Add(gigabytes);
        // A saved size outside the list is pulled into range: 20480 MiB with a limit of 13 selects
        // 13.
        MemoryBox.SelectedItem = Math.Clamp(settings.MemoryMiB / 1024, 4, limit);
        AutomaticMemoryBox.IsChecked = settings.UseAutomaticMemory;
        ShowMemoryPlan();
    }

    private LauncherSettings Edited()
    {
        var automatic = AutomaticMemoryBox.IsChecked == true;
        return original with
        {
            ServiceBaseUrl = AddressBox.Text.Trim(),
            PublicKeyPem = KeyBox.Text.Trim(),
            ServerCertificateSha256 = string.IsNullOrWhiteSpace(FingerprintBox.Text) ? null : FingerprintBox.Text.Trim(),
            AutomaticMemory = automatic,
            MemoryMiB = automatic || MemoryBox.SelectedItem is not int gigabytes ? original.MemoryMiB : gigabytes * 1024,
        };
    }

    private void ShowMemoryPlan()
    {
        var plan = ClientMemory.Resolve(Edited(), machine);
        MemoryBox.IsEnabled = AutomaticMemoryBox.IsChecked != true;
        MemoryLabel.Text = plan.Label;
        MemoryDescription.Text = plan.Description;
    }

    private void Memory_Changed(object sender, RoutedEventArgs e)
    {
        // Change events raised before the window has finished initializing are skipped.
        if (IsInitialized) ShowMemoryPlan();
    }

    private void LoadKey_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Owner's public key", Filter = "Public key (*.pem)|*.pem|All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // A public key is a few hundred bytes; a larger file is not one.
            if (new FileInfo(dialog.FileName).Length > 8192)
                throw new InvalidDataException("That file is too large to be the owner's public key.");
            KeyBox.Text = File.ReadAllText(dialog.FileName).Trim();
            MessageText.Text = "";
        }
        catch (Exception error) { MessageText.Text = LauncherLog.SafeMessage(error); }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var edited = Edited();
            edited.Validate();
            Result = edited;
            DialogResult = true;
        }
        catch (Exception error) when (error is ArgumentException or CryptographicException)
        {
            // ArgumentException and CryptographicException from Validate are reported as an
            // unreadable key. Any other error shows LauncherLog.SafeMessage.
            MessageText.Text = "The public key could not be read. Paste the owner's public key, including its BEGIN and END lines.";
        }
        catch (Exception error) { MessageText.Text = LauncherLog.SafeMessage(error); }
    }

    private void Repair_Click(object sender, RoutedEventArgs e)
    {
        // DialogResult is left unset, so the caller must read RepairRequested rather than the
        // dialog's return value.
        RepairRequested = true;
        Close();
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // The three buttons stay disabled while the sign-out is awaited, and finally re-enables
        // them even if it fails.
        SignOutButton.IsEnabled = RepairButton.IsEnabled = SaveButton.IsEnabled = false;
        try
        {
            var removed = await new PrismAccountSignOut(paths, processes).SignOutAsync();
            // |= keeps SignedOut true after a later attempt that removes nothing.
            SignedOut |= removed > 0;
            MessageText.Text = removed == 0
                ? "No Microsoft account was signed in."
                : $"Signed out of {removed} Microsoft account{(removed == 1 ? "" : "s")}. Your pack and worlds are still here.";
        }
        catch (Exception error)
        {
            LauncherLog.Write(paths, "Sign-out failed: " + LauncherLog.Describe(error));
            MessageText.Text = LauncherLog.SafeMessage(error);
        }
        finally { SignOutButton.IsEnabled = RepairButton.IsEnabled = SaveButton.IsEnabled = true; }
    }
}
