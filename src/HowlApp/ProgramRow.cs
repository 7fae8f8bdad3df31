/*
 * One row of a program picker. It wraps a catalog entry, loads the entry's icon once at
 * construction, and reports real selection changes to the owner's callback.
 */
using System;
using System.ComponentModel;
using System.IO;
using Howl.Core;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace HowlApp;

public sealed class ProgramRow(ProgramCatalogEntry entry, bool selected, Action changed) : INotifyPropertyChanged
{
    private bool _selected = selected;
    public ProgramCatalogEntry Entry { get; } = entry;
    public string Name => Entry.Name;
    public string Detail => Entry.Value;
    public ImageSource? Icon { get; } = Load(entry.Path);
    public bool Selected
    {
        get => _selected;
        set
        {
            if (_selected == value) return;
            _selected = value;
            PropertyChanged?.Invoke(this, new(nameof(Selected)));
            // Runs after the change notification and only when the value actually changes, so
            // setting the same value twice does not call it twice.
            changed();
        }
    }

    private static ImageSource? Load(string? path)
    {
        try
        {
            // A missing path or missing file gives no icon. Any exception while extracting or
            // converting also yields null.
            if (path is null || !File.Exists(path)) return null;
            // У exe может быть несколько ресурсных иконок; берём OS-ассоциацию, а не произвольный индекс 0
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon is null) return null;
            var source = Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(32, 32));
            // Freezing makes the bitmap read-only, so it can be shared across threads.
            source.Freeze();
            return source;
        }
        catch { return null; }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
