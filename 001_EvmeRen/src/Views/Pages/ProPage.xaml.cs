/*
 * Code-behind for a page that sets a new view model as its data context and disposes the current
 * context on unload.
 */
using EvmeRen.ViewModels.Pages;
using System;
using System.Windows.Controls;
using System.Windows;

namespace EvmeRen.Views.Pages;

/// <summary>
/// ProPage.xaml 的交互逻辑
/// </summary>
public partial class ProPage : UserControl
{
    public ProPage()
    {
        InitializeComponent();
        DataContext = new ProPageViewModel();
        Unloaded += OnUnloaded;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Exceptions from disposal are swallowed, so unloading the page never fails because of
        // them.
        try
        {
            (DataContext as IDisposable)?.Dispose();
        }
        catch
        {
        }
    }
}
