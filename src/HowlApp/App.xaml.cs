/*
 * Starts the WPF app in one of three ways, chosen by the arguments: the elevated
 * service-authorization mode, a -- command-line mode that runs a check or screenshot and ends with
 * an exit code, or the normal single-instance window. On the normal path the brushes and language
 * are set before the view model and window are created. A second instance forwards its link and
 * quits, and the first listens for links from later starts. Closing the window waits until the
 * view model's exit cleanup finishes.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Howl.Core;

namespace HowlApp;

public partial class App : Application
{
    // Screenshot and self-check modes work on fictional data in a throw-away folder, never in the user's.
    private static readonly string[] PreviewModes =
        ["--screenshot", "--check-editor", "--check-updates", "--check-health", "--check-server-checks", "--check-qr"];

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Resources["Mint"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Branding.ColorMint));
        Resources["Ink"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Branding.ColorInk));
        string[] args = e.Args;
        // This mode ends with the exit code RunElevated returns, without creating a window or an
        // instance lock.
        if (args is [ServiceAuthorization.Mode, ..]) { Shutdown(ServiceAuthorization.RunElevated(args)); return; }
        if (args is [var flag, ..] && flag.StartsWith("--"))
        {
            // An exception from any mode is printed to stderr and exits with code 1.
            try { await RunModeAsync(args); }
            catch (Exception ex) { Console.Error.WriteLine(ex); Shutdown(1); }
            return;
        }
        var instance = new SingleInstance();
        if (!instance.IsFirstInstance)
        {
            // A second start hands its howl:// link to the running copy and leaves.
            if (args is [var link]) SingleInstance.SendToRunning(link);
            Shutdown();
            return;
        }
        Loc.Use(AppSettings.Load().Language);
        var viewModel = new MainViewModel();
        var window = new MainWindow(viewModel);
        // Links from later starts reach the view model through the UI dispatcher.
        instance.Listen(link => Dispatcher.InvokeAsync(() => viewModel.ApplyDeepLink(link)));
        var exiting = false;
        window.Closing += async (_, closing) =>
        {
            // The second Closing, raised when Shutdown closes the window, passes straight through.
            if (exiting) return;
            // The window stays until the exit cleanup is done: a pending start cancelled, the system proxy restored.
            closing.Cancel = exiting = true;
            try { await viewModel.OnAppExitAsync(); }
            finally { instance.Dispose(); Shutdown(); }
        };
        window.Show();
        // A link given to the first start is applied only after the window is shown.
        if (args is [var started]) viewModel.ApplyDeepLink(started);
    }

    // The command-line modes; each writes its result and sets the exit code.
    private async Task RunModeAsync(string[] args)
    {
        // Preview modes switch to the isolated directory before the settings load, so
        // AppSettings.Load reads the throw-away folder.
        if (PreviewModes.Contains(args[0]))
        {
            HowlPaths.UseIsolatedPreviewDirectory();
            MainViewModel.ScreenshotMode = true;
        }
        Loc.Use(AppSettings.Load().Language);
        switch (args)
        {
            case ["--screenshot", var preview, var png, ..]:
                var shown = new MainViewModel();
                shown.ApplyPreview(preview);
                new MainWindow(shown) { ScrollSettingsToEnd = args.Contains("--end") }.SaveScreenshotAndExit(png);
                break;
            case ["--e2e", var png, ..]:
                // The optional third argument is parsed as an integer and defaults to 0.
                new MainWindow(new MainViewModel()).RunE2EAndExit(png, args.Length > 2 ? int.Parse(args[2]) : 0);
                break;
            case ["--check-editor", var report]: Shutdown(await new MainViewModel().CheckConfigurationEditorAsync(report)); break;
            case ["--check-updates", var report]: Shutdown(await new MainViewModel().CheckUpdatesAsync(report)); break;
            case ["--check-health", var report]: Shutdown(await new MainViewModel().CheckConnectionHealthUiAsync(report)); break;
            case ["--check-server-checks", var report]: Shutdown(await new MainViewModel().CheckServerChecksAsync(report)); break;
            case ["--check-qr", var report]: Shutdown(await QrImportChecks.RunAsync(report)); break;
            case ["--check-programs", var report]:
                ProgramPickerChecks.Run(report);
                // The exit code is the failed count, read back from the report JSON that Run
                // wrote.
                Shutdown(JsonDocument.Parse(File.ReadAllText(report)).RootElement.GetProperty("failed").GetInt32());
                break;
            default:
                Console.Error.WriteLine("unknown mode: " + string.Join(' ', args));
                // Exit code 2 marks an unknown mode, apart from the 1 that a failed mode gives.
                Shutdown(2);
                break;
        }
    }
}
