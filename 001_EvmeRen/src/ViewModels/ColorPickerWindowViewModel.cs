/*
 * Backs the color picker window with ten custom color slots and eight custom gradient slots. It
 * loads them through CustomColorPersistence and saves the whole list after each single-slot
 * change. Whenever the color list is normalized, slot 0 is forced to the theme's default
 * background, and that slot cannot be written or cleared. SelectedBrush and the gradient settings
 * carry the current choice for binding, and IsColorPickerUnlocked reports whether the theme
 * upgrade item is owned.
 */
using EvmeRen.Helpers;
using EvmeRen.Services.Core;
using EvmeRen.Services.Economy;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace EvmeRen.ViewModels
{
    public class ColorPickerWindowViewModel : INotifyPropertyChanged
    {
        public const string FeatureColorPicker = "color_picker_window";
        public const int CustomColorSlotCount = 10;
        public const int CustomGradientSlotCount = 8;
        public static readonly Color ReservedFirstSlotColor = ThemeSettings.DefaultBackgroundColor;

        public List<Color> CustomColors { get; private set; } = new List<Color>();
        public List<List<Color>> CustomGradients { get; private set; } = new List<List<Color>>();
        public ObservableCollection<Color> GradientColors { get; } = new ObservableCollection<Color>();

        private Brush _selectedBrush = new SolidColorBrush(Colors.White);
        public Brush SelectedBrush
        {
            get => _selectedBrush;
            set
            {
                _selectedBrush = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SelectedColor));
            }
        }

        /// <summary>
        /// A gradient or other non-solid brush yields Transparent, so a color read here cannot tell
        /// a gradient from a chosen transparent color.
        /// </summary>
        public Color SelectedColor => (_selectedBrush as SolidColorBrush)?.Color ?? Colors.Transparent;

        private string _gradientDirection = "Horizontal";
        public string GradientDirection
        {
            get => _gradientDirection;
            set { _gradientDirection = value; OnPropertyChanged(); }
        }

        private string _gradientSpread = "Pad";
        public string GradientSpread
        {
            get => _gradientSpread;
            set { _gradientSpread = value; OnPropertyChanged(); }
        }

        public ColorPickerWindowViewModel() { }

        public bool IsColorPickerUnlocked()
        {
            try
            {
                // A missing service, a null result or any exception all come out as false, so a
                // failure reads as locked.
                return App.Services.GetService<EntitlementsService>()?.IsOwned("theme_upgrade") ?? false;
            }
            catch
            {
                return false;
            }
        }

        public void LoadCustomColors()
        {
            CustomColors = NormalizeColors(CustomColorPersistence.LoadColors());
        }

        public void LoadCustomGradients()
        {
            CustomGradients = NormalizeGradients(CustomColorPersistence.LoadGradients());
        }

        public bool TrySaveCustomColor(int index, Color color)
        {
            // index <= 0 rejects slot 0 as well as negatives, so with ten slots only indexes 1 to
            // 9 are writable.
            if (index <= 0 || index >= CustomColorSlotCount) return false;
            // Pads or trims the list and resets slot 0 before writing, so saving works even if
            // LoadCustomColors was never called.
            EnsureColorSlots();
            CustomColors[index] = color;
            CustomColorPersistence.SaveColors(CustomColors);
            return true;
        }

        public bool TryDeleteCustomColor(int index)
        {
            if (index <= 0 || index >= CustomColorSlotCount) return false;
            EnsureColorSlots();
            CustomColors[index] = Colors.Transparent;
            CustomColorPersistence.SaveColors(CustomColors);
            return true;
        }

        public bool TrySaveCustomGradient(int index, IList<Color> gradient)
        {
            // Gradients allow slot 0 and need at least two stops; the list is copied so later
            // edits to the caller's list do not change the stored slot.
            if (index < 0 || index >= CustomGradientSlotCount || gradient == null || gradient.Count < 2) return false;
            EnsureGradientSlots();
            CustomGradients[index] = new List<Color>(gradient);
            CustomColorPersistence.SaveGradients(CustomGradients);
            return true;
        }

        public bool TryDeleteCustomGradient(int index)
        {
            if (index < 0 || index >= CustomGradientSlotCount) return false;
            EnsureGradientSlots();
            // An empty list marks a free gradient slot, the same value NormalizeGradients pads
            // with.
            CustomGradients[index] = new List<Color>();
            CustomColorPersistence.SaveGradients(CustomGradients);
            return true;
        }

        public void LoadGradientColorsFrom(IList<Color> source)
        {
            // Cleared first, so a null source leaves the editor empty instead of keeping the old
            // stops.
            GradientColors.Clear();
            if (source == null) return;
            foreach (var c in source)
            {
                GradientColors.Add(c);
            }
        }

        private void EnsureColorSlots()
        {
            while (CustomColors.Count < CustomColorSlotCount)
                CustomColors.Add(Colors.Transparent);
            // GetRange returns a new list, so trimming replaces CustomColors with a copy of its
            // first ten entries.
            if (CustomColors.Count > CustomColorSlotCount)
                CustomColors = CustomColors.GetRange(0, CustomColorSlotCount);
            if (CustomColors.Count > 0)
                CustomColors[0] = ReservedFirstSlotColor;
        }

        private void EnsureGradientSlots()
        {
            while (CustomGradients.Count < CustomGradientSlotCount)
                CustomGradients.Add(new List<Color>());
            if (CustomGradients.Count > CustomGradientSlotCount)
                CustomGradients = CustomGradients.GetRange(0, CustomGradientSlotCount);
        }

        private static List<Color> NormalizeColors(List<Color> loaded)
        {
            // A non-null loaded list is padded and its slot 0 overwritten in place; for example,
            // three loaded colors become ten with seven Transparent entries, and the first loaded
            // color is replaced.
            var colors = loaded ?? new List<Color>();
            while (colors.Count < CustomColorSlotCount)
                colors.Add(Colors.Transparent);
            if (colors.Count > CustomColorSlotCount)
                colors = colors.GetRange(0, CustomColorSlotCount);
            if (colors.Count > 0)
                colors[0] = ReservedFirstSlotColor;
            return colors;
        }

        private static List<List<Color>> NormalizeGradients(List<List<Color>> loaded)
        {
            var gradients = loaded ?? new List<List<Color>>();
            while (gradients.Count < CustomGradientSlotCount)
                gradients.Add(new List<Color>());
            if (gradients.Count > CustomGradientSlotCount)
                gradients = gradients.GetRange(0, CustomGradientSlotCount);
            return gradients;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, so the setters above call this
        /// with no argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
