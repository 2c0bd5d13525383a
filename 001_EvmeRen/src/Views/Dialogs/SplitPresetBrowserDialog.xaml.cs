using System.Windows;
using System.Windows.Input;
using EvmeRen.ViewModels.Speedrun;
using EvmeRen.Services.Speedrun;

namespace EvmeRen.Views.Dialogs;

public partial class SplitPresetBrowserDialog : Window
{
    private readonly SplitPresetBrowserViewModel _vm;

    public bool Load { get; private set; }
    /// <summary>
    /// Reads through to the view model, so it reflects the current selection even after closing.
    /// </summary>
    public Models.Speedrun.SpeedrunSplitPreset? SelectedPreset => _vm.SelectedPreset;

    /// <summary>
    /// Shows the presets offered by the registered split preset service for the user to pick from.
    /// Load becomes true only when a preset was selected and confirmed; the caller checks Load,
    /// then reads SelectedPreset.
    /// </summary>
    public SplitPresetBrowserDialog()
    {
        InitializeComponent();
        _vm = new SplitPresetBrowserViewModel(App.Services.GetService<SplitPresetService>());
        DataContext = _vm;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            DragMove();
        }
        catch
        {
        }
    }

    private void Load_Click(object sender, RoutedEventArgs e)
    {
        // With no preset selected, the click does nothing and the dialog stays open.
        if (_vm.SelectedPreset == null)
            return;
        Load = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
