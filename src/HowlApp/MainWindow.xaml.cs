/*
 * Code-behind for the main window. It turns three view-model requests into direct edits of the
 * profile TextBox: replacing the draft, selecting a search match, and focusing the search box. It
 * detaches these handlers when the window closes. Editor keys are mapped to view-model commands,
 * and minimizing cancels a screen QR import. Two hidden-window modes capture a PNG or run an
 * end-to-end connect check, then shut the application down.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Howl.Core;

namespace HowlApp;

public partial class MainWindow : Window
{
    public MainWindow() : this(new MainViewModel()) { }

    internal MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.ProfileDraftReplacementRequested += ReplaceProfileDraft;
        viewModel.ProfileMatchSelectionRequested += SelectProfileMatch;
        viewModel.ProfileSearchFocusRequested += FocusProfileSearch;
        // Detaches the three handlers so the view model keeps no references to this closed window.
        Closed += (_, _) =>
        {
            viewModel.ProfileDraftReplacementRequested -= ReplaceProfileDraft;
            viewModel.ProfileMatchSelectionRequested -= SelectProfileMatch;
            viewModel.ProfileSearchFocusRequested -= FocusProfileSearch;
        };
    }

    private void ReplaceProfileDraft(string text)
    {
        var caret = ProfileDraftBox.CaretIndex;
        // Replacing the selection inside one change block, instead of assigning Text, keeps the
        // whole replacement as a single undo step.
        ProfileDraftBox.BeginChange();
        try
        {
            ProfileDraftBox.SelectAll();
            ProfileDraftBox.SelectedText = text;
            // Writes the new text back to the bound property at once; the null check skips the
            // step when Text has no binding.
            ProfileDraftBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }
        finally
        {
            ProfileDraftBox.EndChange();
        }
        // Restores the old caret, clamped to the new length: a caret at 120 with 80 characters of
        // new text lands at 80.
        ProfileDraftBox.Select(Math.Min(caret, ProfileDraftBox.Text.Length), 0);
    }

    private void SelectProfileMatch(TextSpan span)
    {
        // Ignores spans that no longer fit the current text: with 10 characters, start 8 and
        // length 5 fail because 8 > 10 - 5.
        if (span.Start < 0 || span.Start > ProfileDraftBox.Text.Length - span.Length) return;
        ProfileDraftBox.Select(span.Start, span.Length);
        var line = ProfileDraftBox.GetLineIndexFromCharacterIndex(span.Start);
        // The line index is -1 when no layout is available, so scrolling is skipped.
        if (line >= 0) ProfileDraftBox.ScrollToLine(line);
    }

    private void FocusProfileSearch()
    {
        ProfileSearchBox.Focus();
        ProfileSearchBox.SelectAll();
    }

    /// <summary>
    /// Ctrl+F opens search. Escape closes it only while it is open and gives focus back to the
    /// draft. Enter inside the search box moves to the next match, and Shift+Enter to the previous
    /// one. Handled keys stop here.
    /// </summary>
    private void OnProfileEditorKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (e.Key == Key.F && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            vm.OpenProfileSearchCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && vm.ProfileSearchOpen)
        {
            vm.CloseProfileSearchCommand.Execute(null);
            ProfileDraftBox.Focus();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Enter && ProfileSearchBox.IsKeyboardFocusWithin)
        {
            (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
                ? vm.PreviousProfileMatchCommand : vm.NextProfileMatchCommand).Execute(null);
            e.Handled = true;
        }
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // Свёрнутое окно отменяет начатый импорт QR с экрана.
        if (WindowState == WindowState.Minimized && DataContext is MainViewModel vm)
            vm.CancelScreenQrImport();
        // В свёрнутом окне диск скрыт.
        DiscHost.Visibility = WindowState == WindowState.Minimized
            ? Visibility.Hidden : Visibility.Visible;
    }

    /// <summary>
    /// Read only by the screenshot mode below, to capture the settings and menu scrolled to their
    /// ends.
    /// </summary>
    public bool ScrollSettingsToEnd { get; set; }

    // Снимок окна в скрытом режиме, после чего приложение завершается.
    public void SaveScreenshotAndExit(string path)
    {
        // Zero opacity and no taskbar entry let the window lay out and render for capture without
        // being seen.
        Opacity = 0;
        ShowInTaskbar = false;
        Show();
        // ApplicationIdle priority runs the capture after pending layout and rendering, so that
        // ActualWidth and ActualHeight hold real sizes.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            // Shutdown sits in finally, so the process exits even when the capture throws.
            try
            {
                if (ScrollSettingsToEnd)
                {
                    // UpdateLayout after each scroll makes the captured frame show the new offset.
                    SettingsScroll.ScrollToEnd(); SettingsScroll.UpdateLayout();
                    MenuScroll.ScrollToEnd(); MenuScroll.UpdateLayout();
                }
                SaveScreenshot(path);
            }
            finally { Application.Current.Shutdown(); }
        }));
    }

    // Проверочное подключение в скрытом окне; код выхода 1 означает неудачу.
    public void RunE2EAndExit(string path, int holdSeconds = 0)
    {
        Opacity = 0;
        ShowInTaskbar = false;
        Show();
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Func<Task>(async () =>
        {
            // The exit code depends only on the connect result: a failure after a successful
            // connect is logged but still exits with 0.
            var ok = false; try
            {
                var vm = (MainViewModel)DataContext;
                ok = await vm.E2EConnectAsync();
                SaveScreenshot(path);
                Console.WriteLine(await vm.E2EReportAsync());
                // The hold keeps the connection up for holdSeconds only after a successful
                // connect.
                if (ok && holdSeconds > 0) await Task.Delay(TimeSpan.FromSeconds(holdSeconds));
                await vm.E2EDisconnectAsync();
                Console.WriteLine("e2e: disconnected");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("e2e: " + ex);
            }
            finally
            {
                Application.Current.Shutdown(ok ? 0 : 1);
            }
        }));
    }

    /// <summary>
    /// Builds the bitmap in device pixels: 800 DIPs at 150% scaling give 1200 pixels. The
    /// background rectangle is drawn first and the content over it. File.Create replaces any
    /// existing file.
    /// </summary>
    private void SaveScreenshot(string path)
    {
        var root = (FrameworkElement)Content!;
        var dpi = VisualTreeHelper.GetDpi(this);
        var bmp = new RenderTargetBitmap(
            (int)Math.Ceiling(root.ActualWidth * dpi.DpiScaleX),
            (int)Math.Ceiling(root.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        // углы закругления окна прозрачны, заливаем фоном
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
            dc.DrawRectangle(Background, null, new Rect(0, 0, root.ActualWidth, root.ActualHeight));
        bmp.Render(dv);
        bmp.Render(root);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        enc.Save(fs);
    }
}
