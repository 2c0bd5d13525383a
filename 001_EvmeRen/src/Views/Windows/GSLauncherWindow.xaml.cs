/*
 * Shows a single launcher window that outside code opens or closes through static members, keeps
 * it above other windows, and lets the user pick, edit and launch game slots with keys or the
 * mouse. The view model raises requests (close, browse, rename, restore the main window, show a
 * game, start a launch), and the window answers them with dialogs, calls on the main window, or a
 * hand-off to the launching overlay. A _closing flag makes every close path run the close-out
 * animation only once. A _launching flag freezes keys and dragging once a launch begins. When the
 * window closes it clears the static instance, releases the view model and reports false through
 * ShowingReporter, which received true on load.
 */
using System;
using System.Linq;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EvmeRen.Controls;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Win32;
using EvmeRen.Models;
using EvmeRen.ViewModels;
#nullable enable
namespace EvmeRen.Views.Windows;
public partial class GSLauncherWindow : Window {
  /// <summary>
  /// Holds the open launcher, or null. ToggleInstance sets it, and OnClosed clears it only while it
  /// still points at this window, so a later toggle builds a fresh one.
  /// </summary>
  private static GSLauncherWindow _instance = null!;
  /// <summary>
  /// Receives true once the launcher has loaded and false once it has closed; exceptions thrown by
  /// it are swallowed.
  /// </summary>
  internal static System.Action<bool>? ShowingReporter;
  private GSLauncherViewModel _vm = null!;
  private DispatcherTimer _topmostTimer = null!;
  private bool _closing = false;
  /// <summary>
  /// Pointer position, relative to the window, where the left button went down; null when no drag
  /// is pending.
  /// </summary>
  private System.Windows.Point? _dragStart;
  private bool _dragging;
  private const double DragThreshold=4;
  private bool _launching = false;
  public GSLauncherWindow() {
      InitializeComponent();
      _vm=new GSLauncherViewModel();
      DataContext=_vm;
      _vm.CloseRequested+=AnimateOutAndClose;
      _vm.BrowseRequested+=OnBrowseRequested;
      _vm.RestoreMainRequested+=OnRestoreMainRequested;
      _vm.ShowGameRequested+=OnShowGameRequested;
      _vm.ChangeNameRequested+=OnChangeNameRequested;
      _vm.LaunchingStarted+=OnLaunchingStarted;
      SourceInitialized+=OnSourceInitialized;
      Loaded+=OnLoaded;
      Closed+=OnClosed;
      PreviewKeyDown+=OnPreviewKeyDown;
      PreviewMouseLeftButtonDown+=OnPreviewMouseLeftButtonDown;
      PreviewMouseMove+=OnPreviewMouseMove;
      PreviewMouseLeftButtonUp+=OnPreviewMouseLeftButtonUp;
    }
  /// <summary>
  /// Closes the launcher if one is open, otherwise creates and shows one. If construction or Show
  /// throws, the static reference is reset so the next call tries again.
  /// </summary>
  public static void ToggleInstance() {
      try {
        if(_instance!=null)
          _instance.AnimateOutAndClose();
        else {
          GSLauncherWindow window=new GSLauncherWindow();
          _instance=window;
          window.Show();
        }
      }
      catch {
        _instance=null!;
      }
    }
  public static void CloseInstanceIfOpen() {
      try {GSLauncherWindow? inst=_instance;
        if(inst==null)
          return;
        // Closing must run on the window's own thread; from any other thread the call is queued
        // there and its errors are swallowed.
        if(inst.Dispatcher.CheckAccess())
          inst.AnimateOutAndClose();
        else
          inst.Dispatcher.BeginInvoke(() => {
            try {
              inst.AnimateOutAndClose();
            }
            catch {}
          }, Array.Empty<object>());
      }
      catch {}
    }
  private void OnSourceInitialized(object? sender, EventArgs e) {
      try {
        LauncherWindowInterop.MarkTopmostToolWindow(this);
        // This constructor starts the timer at once, so topmost is reasserted every second while
        // the launcher is open; AnimateOutAndClose, OnClosed and the rename dialog stop it.
        _topmostTimer=new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, (s,ev) => {
            try {
              LauncherWindowInterop.ReassertTopmost(this);
            }
            catch {}
          }, Dispatcher);
      }
      catch {}
    }
  /// <summary>
  /// Each step has its own try, so a failed foreground call, for example, still lets the open
  /// animation run and the showing report go out.
  /// </summary>
  private void OnLoaded(object sender, RoutedEventArgs e) {
      try {
        RestorePosition();
        try {
          LauncherWindowInterop.ForceForegroundActivate(this);
        }
        catch {}
        try {
          Activate();
        }
        catch {}
        try {
          Focus();
        }
        catch {}
        try {
          ((Storyboard) Resources["OpenIn"]).Begin(this);
        }
        catch {}
        try {
          ShowingReporter?.Invoke(true);
        }
        catch {}
      }
      catch {}
    }
  private void RestorePosition() {
      // Before layout ActualWidth is zero, so the explicit Width is used instead, falling back to
      // 540 by 380 when no size is set.
      try {double width=ActualWidth>0 ? ActualWidth : double.IsNaN(Width) ? 540 : Width;
        double height=ActualHeight>0 ? ActualHeight : double.IsNaN(Height) ? 380 : Height;
        double x;
        double y;
        if(GSLauncherPreferences.HasSavedPosition) {
          x=GSLauncherPreferences.PositionX;
          y=GSLauncherPreferences.PositionY;
        }
        else {
          // Without a saved position the window is centred in the primary work area: a 1920 by
          // 1040 area at the origin and a 540 by 380 window give x=690, y=330.
          System.Windows.Rect workArea=SystemParameters.WorkArea;
          x=workArea.Left+((workArea.Width-width)/2);
          y=workArea.Top+((workArea.Height-height)/2);
        }
        double vLeft=SystemParameters.VirtualScreenLeft;
        double vTop=SystemParameters.VirtualScreenTop;
        double vRight=vLeft+SystemParameters.VirtualScreenWidth;
        double vBottom=vTop+SystemParameters.VirtualScreenHeight;
        // Clamps the window inside the virtual screen so a saved position that lies outside the
        // current screens still lands visible. With vLeft=0, vRight=1920 and width 540, a saved x
        // of 1700 becomes 1380; Math.Max keeps the left edge on screen when the window is wider
        // than the desktop.
        if(x<vLeft)
          x=vLeft;
        if(y<vTop)
          y=vTop;
        if(x+width>vRight)
          x=Math.Max(vLeft, vRight-width);
        if(y+height>vBottom)
          y=Math.Max(vTop, vBottom-height);
        Left=x;
        Top=y;
      }
      catch {}
    }
  private void OnPreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e) {
      if(_launching)
        return;
      // Only records where a drag might begin. The drag itself starts later, after enough
      // movement, so a plain click on a slot does not move the window.
      _dragStart=e.GetPosition(this);
      _dragging=false;
    }
  private void OnPreviewMouseMove(object? sender, System.Windows.Input.MouseEventArgs e) {
      if(!_launching&&_dragStart.HasValue&&(!_dragging&&e.LeftButton==MouseButtonState.Pressed)) {
        System.Windows.Point position=e.GetPosition(this);
        // A move of more than 4 units on either axis turns the press into a window drag.
        if(Math.Abs(position.X-_dragStart.Value.X)>4||Math.Abs(position.Y-_dragStart.Value.Y)>4) {
          _dragging=true;
          try {
            // DragMove returns once the button is released, so the new Left and Top are final and
            // can be saved right after.
            DragMove();
          }
          catch {}
          try {
            GSLauncherPreferences.SavePosition(Left, Top);
          }
          catch {}
          // Resetting here keeps the release that ended DragMove from starting another drag.
          _dragging=false;
          _dragStart=null;
        }
      }
    }
  private void OnPreviewMouseLeftButtonUp(object? sender, MouseButtonEventArgs e) {
      _dragStart=null;
      _dragging=false;
    }
  private void OnPreviewKeyDown(object? sender, System.Windows.Input.KeyEventArgs e) {
      if(_vm==null)
        return;
      // While a launch runs, every key is swallowed, so selection and Escape can no longer change
      // state.
      if(_launching) {
        e.Handled=true;
      }
      else {
        switch(e.Key) {
          case System.Windows.Input.Key.Up:
            _vm.MoveSelection(LauncherSlotDirection.Up);
            e.Handled=true;
            break;
          case System.Windows.Input.Key.Down:
            _vm.MoveSelection(LauncherSlotDirection.Down);
            e.Handled=true;
            break;
          case System.Windows.Input.Key.Left:
            _vm.MoveSelection(LauncherSlotDirection.Left);
            e.Handled=true;
            break;
          case System.Windows.Input.Key.Right:
            _vm.MoveSelection(LauncherSlotDirection.Right);
            e.Handled=true;
            break;
          case System.Windows.Input.Key.Enter:
            _vm.ActivateSelected();
            e.Handled=true;
            break;
          case System.Windows.Input.Key.Escape:
            e.Handled=true;
            // Escape first leaves edit mode and closes the launcher only when no edit is active.
            if(_vm.IsEditMode)
              _vm.ExitEdit();
            else
              AnimateOutAndClose();
            break;
        }
      }
    }
  /// <summary>
  /// A confirmed pick hands the path to the view model for the slot in that direction; cancelling
  /// or any failure leaves edit mode instead.
  /// </summary>
  private async void OnBrowseRequested(LauncherSlotDirection direction) {
      try {Microsoft.Win32.OpenFileDialog dlg=new Microsoft.Win32.OpenFileDialog() {
          Title=Helpers.Localization.LocalizationManager.Tr("Choose a game's .exe"),
          Filter="Programs (*.exe)|*.exe|All files (*.*)|*.*",
          CheckFileExists=true
        };
        bool? ok=dlg.ShowDialog(this);
        if(ok.GetValueOrDefault()&&_vm!=null)
          await _vm.ApplyBrowsedExeAsync(direction, dlg.FileName);
        else
          _vm?.ExitEdit();
      }
      catch {
        try {
          _vm?.ExitEdit();
        }
        catch {}
      }
    }
  private void OnLaunchingStarted(GSLauncherSlotViewModel slot, ImageSource? logo) {
      try {
        // Runs at most once, and never after closing has begun; a second launch request while the
        // overlay is running is ignored.
        if(!(!_launching&&!_closing)||slot==null)
          return;
        _launching=true;
        double width=ActualWidth>0 ? ActualWidth : double.IsNaN(Width) ? 0 : Width;
        double height=ActualHeight>0 ? ActualHeight : double.IsNaN(Height) ? 0 : Height;
        // The launcher's centre is passed on so the overlay appears where the launcher was.
        double centerX=Left+(width/2);
        double centerY=Top+(height/2);
        // The view model is captured in a local because OnClosed clears _vm, and the overlay's
        // callback fires only after this window has closed.
        GSLauncherViewModel? vm=_vm;
        GSLaunchingWindow.ShowLaunching(logo, Helpers.Localization.LocalizationManager.Tr("LAUNCHING NOW"), slot.DisplayName, centerX, centerY,() => {
            try {
              vm?.PerformLaunch(slot);
            }
            catch {}
          });
        AnimateOutAndClose();
      }
      catch {
        // If the overlay cannot be set up, the game is launched at once without it.
        try {
          _vm?.PerformLaunch(slot);
        }
        catch {}
      }
    }
  private void OnRestoreMainRequested() {
      // The launcher closes whether or not a main window is found.
      try {MainWindow? main=Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        if(main!=null)
          main.RestoreAndFocusFromLauncher();
      }
      catch {}
      AnimateOutAndClose();
    }
  private void OnShowGameRequested(string gameId) {
      try {MainWindow? main=Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        if(main!=null) {
          main.RestoreAndFocusFromLauncher();
          main.ShowGameInLibrary(gameId);
        }
      }
      catch {}
      AnimateOutAndClose();
    }
  private void OnChangeNameRequested(LauncherSlotDirection dir) {
      try {string existingName=GSLauncherPreferences.GetSlot(dir).DisplayName??string.Empty;
        Views.Dialogs.TextInputDialog dialog=new Views.Dialogs.TextInputDialog(Helpers.Localization.LocalizationManager.Tr("Change Name"), Helpers.Localization.LocalizationManager.Tr("Enter a name to show in the launcher:"), existingName, false)
        {
          Owner=this,
          Topmost=true
        };
        // Holds the Topmost value from before the dialog so it can be restored afterwards.
        bool didToggleTopmost=Topmost;
        try {
          _topmostTimer?.Stop();
        }
        catch {}
        // The reassert timer is stopped and Topmost cleared while the modal dialog is open, so the
        // launcher is not pushed back above it; both are restored once the dialog returns.
        Topmost=false;
        bool? ok=dialog.ShowDialog();
        Topmost=didToggleTopmost;
        try {
          _topmostTimer?.Start();
        }
        catch {}
        // A confirmed name is trimmed, and a null input becomes empty, before it is stored for the
        // slot.
        if(ok.GetValueOrDefault())
          _vm?.ApplySlotName(dir,(dialog.InputValue??string.Empty).Trim());
      }
      catch {}
    }
  /// <summary>
  /// Every close path goes through here. The _closing flag turns repeated calls into no-ops so the
  /// CloseOut storyboard runs only once. If the storyboard is missing or fails, the window closes
  /// immediately.
  /// </summary>
  private void AnimateOutAndClose() {
      if(_closing)
        return;
      _closing=true;
      try {
        _topmostTimer?.Stop();
      }
      catch {}
      try {Storyboard sb=(Storyboard) Resources["CloseOut"];
        sb.Completed+=(s,e) => {
          try {
            Close();
          }
          catch {}
        }
        ;
        sb.Begin(this);
      }
      catch {
        try {
          Close();
        }
        catch {}
      }
    }
  private void OnClosed(object? sender, EventArgs e) {
      try {
        _topmostTimer?.Stop();
      }
      catch {}
      try {
        _vm?.Cleanup();
      }
      catch {}
      // With _vm cleared, OnPreviewKeyDown ignores any key that arrives after close.
      _vm=null!;
      if(_instance==this)
        _instance=null!;
      try {
        ShowingReporter?.Invoke(false);
      }
      catch {}
    }
}
