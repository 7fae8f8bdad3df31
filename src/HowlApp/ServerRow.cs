/*
 * Immutable display model for one server row, with text, visibility, opacity and delay color all
 * derived from its fields.
 */
using System.Windows;
using System.Windows.Media;
using Howl.Core;

namespace HowlApp;

public sealed record ServerRow(string Name, string Display, string DelayText, bool Selected,
    bool Alive = true, string Reason = "", string Subtitle = "",
    RowProbe Probe = RowProbe.Idle, int DelayMs = 0, DateTimeOffset? CheckedAt = null)
{
    /// <summary>
    /// Parts that are empty are dropped before joining: Subtitle "A", no CheckedAt and Reason
    /// "timeout" give "A · timeout".
    /// </summary>
    public string Note => string.Join(" · ",
        new[] { Subtitle, CheckedAt is { } t ? Loc.T("checks_checked_at", t.LocalDateTime.ToString("HH:mm:ss")) : "", Reason }
            .Where(s => !string.IsNullOrEmpty(s)));
    public Visibility ReasonVisibility => Note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public string Check => Selected ? "\uE73E" : "";
    public double Dim => Alive ? 1.0 : 0.9;
    // Несколько ярких цветов в списке режут глаза: белый означает «сделано» (цвет уже говорит о качестве)
    public Brush DelayBrush => (Probe, Alive) switch
    {
        (not (RowProbe.Idle or RowProbe.Done), _) => (Brush)Application.Current.Resources["TextMuted"],
        (_, false) => (Brush)Application.Current.Resources["Danger"],
        (RowProbe.Done, _) when DelayMs is > 0 and < 300 => (Brush)Application.Current.Resources["Mint"],
        (RowProbe.Done, _) when DelayMs > 0 => (Brush)Application.Current.Resources["TextPrimary"],
        _ => (Brush)Application.Current.Resources["TextMuted"],
    };
}
