using System.Windows;
using Howl.Core;

namespace HowlApp.QrCapture;

/// <summary>Asks before a QR found on the screen is imported.</summary>
internal static class QrImportConfirmation
{
    /// <summary>
    /// An already-cancelled token declines without showing the dialog. An empty host shows as a
    /// dash.
    /// </summary>
    public static Task<bool> ShowAsync(QrPreview preview, CancellationToken ct) =>
        Task.FromResult(!ct.IsCancellationRequested && MessageBox.Show(
            Loc.T("qr_screen_confirm", preview.Kind, preview.Host.Length > 0 ? preview.Host : "—"), "Howl",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
}
