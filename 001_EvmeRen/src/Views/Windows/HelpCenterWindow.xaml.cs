/*
 * Hosts the help centre, whose view model switches between a home list, a scoped view, a search
 * result list and an article reader. The window groups the home rows, focuses the search box on
 * load and disposes the view model when closed. Window_PreviewKeyDown handles the keyboard: Ctrl+F
 * or Ctrl+K focuses search, Escape steps back one level at a time, and arrows and Enter move
 * through and open list rows, except while an article is being read. Clicks on list rows and on
 * page headings are mapped back to their data items and forwarded to the view model or the article
 * view.
 */
using System;
using System.ComponentModel;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using EvmeRen.Controls;
using EvmeRen.Helpers;
using EvmeRen.Models.Help;
using EvmeRen.ViewModels.Windows;
#nullable enable
namespace EvmeRen.Views.Windows;
public partial class HelpCenterWindow : Window {
  private readonly HelpCenterViewModel _vm;
  public HelpCenterWindow() {
      InitializeComponent();
      _vm=new HelpCenterViewModel();
      DataContext=_vm;
      // Home rows are grouped by their Group property; the count check keeps a second group
      // description off the default view if one is already there.
      try {ICollectionView view=CollectionViewSource.GetDefaultView(_vm.HomeRows);
        if(view!=null&&view.GroupDescriptions.Count==0)
          view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
      }
      catch {}
      Loaded+=OnLoaded;
      Closed+=OnClosed;
    }
  public HelpCenterViewModel ViewModel {
    get => _vm;
  }
  protected override void OnSourceInitialized(EventArgs e) {
      base.OnSourceInitialized(e);
      VerifyInstanceWindowCloak.ApplyIfVerifyInstance(this);
    }
  private void OnLoaded(object sender, RoutedEventArgs e) {
      try {
        SearchBox.Focus();
      }
      catch {}
    }
  private void OnClosed(object? sender, EventArgs e) {
      try {
        _vm.Dispose();
      }
      catch {}
    }
  private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
      try {
        if(e.ButtonState==MouseButtonState.Pressed)
          DragMove();
      }
      catch {}
    }
  private void Close_Click(object sender, RoutedEventArgs e) => Close();
  private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
      if((Keyboard.Modifiers&ModifierKeys.Control)!=0&&(e.Key==System.Windows.Input.Key.F||e.Key==System.Windows.Input.Key.K)) {
        FocusSearch();
        e.Handled=true;
        return;
      }
      // Ctrl+A and Ctrl+C act on the article only when reading, with no search active and the
      // pointer over the article; otherwise these keys fall through and are left unhandled here.
      if((Keyboard.Modifiers&ModifierKeys.Control)!=0&&_vm.Mode==HelpCenterMode.Reader&&(!_vm.IsSearchActive&&ReaderArticleView!=null&&ReaderArticleView.IsPointerOverArticle))
        switch(e.Key) {
          case System.Windows.Input.Key.A:
            ReaderArticleView.SelectAllText();
            e.Handled=true;
            return;
          case System.Windows.Input.Key.C:
            ReaderArticleView.CopySelection();
            e.Handled=true;
            return;
        }
      // In the reader without a search, Up, Down and Enter are left unhandled so the focused
      // control receives them.
      bool selectionNavigates=_vm.IsSearchActive||_vm.Mode!=HelpCenterMode.Reader;
      switch(e.Key) {
        case System.Windows.Input.Key.Escape:
          // Escape backs out one level per press: first it clears the search, then it leaves the
          // article, then it leaves a scoped view, and only at home does it close the window.
          if(_vm.IsSearchActive)
            _vm.SearchQuery=string.Empty;
          else if(_vm.Mode==HelpCenterMode.Reader)
            _vm.BackToScopeOrHome();
          else if(_vm.Mode==HelpCenterMode.Scoped)
            _vm.ReturnToHelpCenter();
          else
            Close();
          e.Handled=true;
          break;
        case System.Windows.Input.Key.Down:
          if(selectionNavigates) {
            _vm.MoveSelection(1);
            ScrollSelectionIntoView();
            e.Handled=true;
          }
          break;
        case System.Windows.Input.Key.Up:
          if(selectionNavigates) {
            _vm.MoveSelection(-1);
            ScrollSelectionIntoView();
            e.Handled=true;
          }
          break;
        case System.Windows.Input.Key.Enter:
          if(selectionNavigates) {
            _vm.OpenSelected();
            e.Handled=true;
          }
          break;
      }
    }
  private void FocusSearch() {
      try {
        SearchBox.Focus();
        SearchBox.SelectAll();
      }
      catch {}
    }
  private void ScrollSelectionIntoView() {
      // The results list holds the selection while a search is active; otherwise the home list
      // does.
      try {ListBox? list=_vm.IsSearchActive ? ResultsList : HomeList;
        if(list?.SelectedItem!=null)
          list.ScrollIntoView(list.SelectedItem);
      }
      catch {}
    }
  private void ResultRow_Click(object sender, MouseButtonEventArgs e) {
      // The click source is mapped to its containing ListBoxItem; a click on empty list space, or
      // on an item whose data is not a HelpCenterRow, does nothing.
      if(sender is ListBox list&&e.OriginalSource is DependencyObject src&&ItemsControl.ContainerFromElement(list, src) is ListBoxItem li&&li.DataContext is HelpCenterRow row)
        _vm.OpenArticle(row.Id);
    }
  private void OnThisPage_Click(object sender, MouseButtonEventArgs e) {
      // Scrolls the article to the heading whose text matches the clicked link.
      if(sender is ListBox list&&e.OriginalSource is DependencyObject src&&ItemsControl.ContainerFromElement(list, src) is ListBoxItem li&&li.DataContext is HelpSectionLink link)
        ReaderArticleView.ScrollToHeading(link.Text);
    }
  private void SearchClear_Click(object sender, RoutedEventArgs e) => SearchBoxClear.ClearSibling(sender);
}
