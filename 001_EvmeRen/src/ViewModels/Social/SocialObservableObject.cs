/*
 * Base for the social view models. It implements property change notification, and on any app
 * language change it raises PropertyChanged with an empty name, which tells bindings to re-read
 * every property and pick up new translations. The subscription uses PropertyChangedEventManager,
 * a weak event, so the localization singleton does not keep view models alive.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.ViewModels.Social
{
    public abstract class SocialObservableObject : INotifyPropertyChanged
    {
        protected SocialObservableObject()
            => PropertyChangedEventManager.AddHandler(LocalizationManager.Instance,
                OnAppLanguageChanged, nameof(LocalizationManager.CurrentLanguage));

        private void OnAppLanguageChanged(object? sender, PropertyChangedEventArgs e)
            => OnPropertyChanged(string.Empty);

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Returns false and raises nothing when the new value equals the current one.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
    }
}
