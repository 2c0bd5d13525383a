/*
 * Reverts the settings window's pending changes on close unless the view model's OkWasClicked flag
 * is set.
 */
using EvmeRen.Models;
using EvmeRen.ViewModels;
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace EvmeRen.Views.Windows
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Never sets e.Cancel, so the window always closes, after any revert has run.
        /// </summary>
        private void SettingsWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // X button or Alt+F4 — revert everything
            if (!_vm.OkWasClicked)
            {
                RevertAllChanges();
            }
        }
    }
}
