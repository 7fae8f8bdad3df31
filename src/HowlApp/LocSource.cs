/*
 * Exposes localized strings through an indexer on one shared instance, and re-raises Loc.Changed
 * so that XAML bindings to it update.
 */
using System.ComponentModel;
using Howl.Core;

namespace HowlApp
{
    // Источник для `{Binding [Key], Source={x:Static local:LocSource.Current}}` в XAML.
    public sealed class LocSource : INotifyPropertyChanged
    {
        public static LocSource Current { get; } = new();

        private LocSource() => Loc.Changed += Refresh;

        public string this[string key] => Loc.T(key);

        /// <summary>
        /// The name "Item[]" makes WPF re-read every indexer binding on this source at once.
        /// </summary>
        public void Refresh() =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
