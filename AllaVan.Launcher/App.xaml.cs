/*
 * Picks one of three startup modes from the command-line arguments, and each mode ends the process
 * with its own exit code. The render-preview mode lays out the main window off screen and saves it
 * as a PNG. The check and prepare modes run LauncherService without showing a window and report
 * readiness through the exit code. With no arguments, or only --configure, the interactive window
 * opens. Retry reporting is hooked up first, so every mode logs network retries under the same
 * LauncherPaths.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using AllaVan.Core;

namespace AllaVan.Launcher
{
    public partial class App : Application
    {
        /// <summary>
        /// Called once at startup; the HRESULT it returns is ignored.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

        /// <summary>
        /// Exit codes: 0 success, 1 preview or startup failure, 2 unrecognised arguments, 20 update
        /// or repair needed, 21 pre-launch error.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var paths = new LauncherPaths();
            // Only the exact three-argument form overrides the install root, for example
            // ["--check", "--install-root", "D:\\Games"]; any other form keeps the default paths.
            if (e.Args is ["--check" or "--prepare-game", "--install-root", var installRoot])
            {
                paths = new LauncherPaths(installRoot);
            }

            // Subscribed before branching so retries in preview, check and interactive modes all
            // reach the same log.
            NetworkRetry.Retrying += (stage, host, attempt, reason) =>
                LauncherLog.Write(
                    paths,
                    $"Retrying: {stage} at {host} failed (attempt {attempt} of {NetworkRetry.MaxAttempts}): {reason}.");

            if (e.Args is ["--render-preview", var previewTarget])
            {
                var rendered = false;
                try
                {
                    var window = new MainWindow(paths, forceConfigure: false, preview: true);
                    var previewRoot = (FrameworkElement)window.Content;

                    // The canvas is 650x480 and the content is drawn into 590x432 at (30,24),
                    // which leaves 30 px side margins (30+590+30=650) and 24 px top and bottom
                    // margins (24+432+24=480) filled with the window background.
                    var outputSize = new Size(650, 480);
                    // The window is never shown, so layout must be forced by hand; otherwise the
                    // VisualBrush would capture an unsized element.
                    previewRoot.Measure(outputSize);
                    previewRoot.Arrange(new Rect(0, 0, outputSize.Width, outputSize.Height));
                    previewRoot.UpdateLayout();

                    var visual = new System.Windows.Media.DrawingVisual();
                    using (var dc = visual.RenderOpen())
                    {
                        dc.DrawRectangle(window.Background, null, new Rect(0, 0, outputSize.Width, outputSize.Height));
                        dc.DrawRectangle(
                            new System.Windows.Media.VisualBrush(previewRoot),
                            null,
                            new Rect(30, 24, 590, 432));
                    }

                    // At 96 DPI, one pixel equals one device-independent unit, so the bitmap
                    // matches the layout size.
                    var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                        (int)outputSize.Width,
                        (int)outputSize.Height,
                        96,
                        96,
                        System.Windows.Media.PixelFormats.Pbgra32);
                    bitmap.Render(visual);
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                    // Resolving to a full path makes sure GetDirectoryName has a parent folder
                    // even for a bare file name.
                    var previewPath = Path.GetFullPath(previewTarget);
                    Directory.CreateDirectory(Path.GetDirectoryName(previewPath)!);
                    using var file = File.Create(previewPath);
                    encoder.Save(file);
                    rendered = true;
                }
                catch (Exception exception)
                {
                    LauncherLog.Write(paths, "Preview failed: " + LauncherLog.SafeMessage(exception));
                }

                Shutdown(rendered ? 0 : 1);
                return;
            }

            // The flags are first found anywhere in the arguments and then checked strictly inside
            // the try, so malformed usage is logged and exits with 21 rather than reaching the
            // interactive branch.
            if (e.Args.Contains("--check", StringComparer.Ordinal)
                || e.Args.Contains("--prepare-game", StringComparer.Ordinal))
            {
                try
                {
                    if (e.Args is not
                        (["--check"] or ["--prepare-game"]
                         or ["--check", "--install-root", _]
                         or ["--prepare-game", "--install-root", _]))
                    {
                        throw new InvalidDataException("Invalid pre-launch check arguments.");
                    }

                    var settings = LauncherSettings.Load(paths);
                    using var client = LauncherService.CreateHttpClient(settings);
                    var service = new LauncherService(client, paths, settings);
                    // The first argument alone selects prepare or check-only; both return whether
                    // the game is ready to launch.
                    var ready = e.Args[0] == "--prepare-game"
                        ? await service.PrepareGameAsync()
                        : await service.CheckOnlyAsync();
                    if (!ready)
                    {
                        LauncherLog.Write(paths, "Pre-launch check: update or repair required.");
                    }

                    Shutdown(ready ? 0 : 20);
                }
                catch (Exception exception)
                {
                    LauncherLog.Write(paths, "Pre-launch verification failed.");
                    LauncherLog.Write(paths, "Pre-launch check failed: " + LauncherLog.SafeMessage(exception));
                    LauncherLog.Write(paths, "Details: " + LauncherLog.Describe(exception));
                    Shutdown(21);
                }

                return;
            }

            // Any argument other than --configure is rejected, and an empty argument list passes
            // through to the window.
            if (e.Args.Length > 0 && e.Args.Any(arg => arg != "--configure"))
            {
                MessageBox.Show("This launcher accepts --configure or --check.", "AllaVan",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown(2);
                return;
            }

            try
            {
                ApplyTaskbarIdentity();
                LegacyShortcutMigration.RetireOwnedShortcut(paths);
                var window = new MainWindow(paths, e.Args.Contains("--configure"));
                MainWindow = window;
                // The application exits when this window closes rather than when the last window
                // closes.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                window.Show();
            }
            catch (Exception exception)
            {
                LauncherLog.Write(paths, "Startup failed: " + LauncherLog.SafeMessage(exception));
                MessageBox.Show(LauncherLog.SafeMessage(exception), "AllaVan couldn't start",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        private static void ApplyTaskbarIdentity()
        {
            // Give the process a stable AppUserModelID so the taskbar groups the
            // launcher under its own identity rather than the generic WPF one.
            if (OperatingSystem.IsWindows())
            {
                _ = SetCurrentProcessExplicitAppUserModelID("AllaVan.Launcher");
            }
        }
    }
}
