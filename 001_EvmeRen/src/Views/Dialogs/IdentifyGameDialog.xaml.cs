using System.Windows;
using System.Windows.Input;
using EvmeRen.ViewModels.Dialogs;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Names the game in a folder the user picked: the view model looks the name up, shows the
    /// match and adds the game; the dialog closes when the view model asks to.
    /// </summary>
    public partial class IdentifyGameDialog : Window
    {
        private readonly IdentifyGameDialogViewModel _vm;

        public IdentifyGameDialog(IdentifyGameDialogViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = vm;
            vm.CloseRequested += (_, _) => Close();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void NameBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && _vm.RetryFetchCommand.CanExecute(null)) _vm.RetryFetchCommand.Execute(null);
        }
    }
}
