/*
 * Shows a short overlay centred on a given point while a progress bar fills, then runs a callback
 * and fades away. ShowLaunching builds the window with the logo, title and game name. On load the
 * window fades in and animates the bar's width from 0 to 380 over two seconds. After that,
 * Complete invokes the callback once, fades out over 160 ms and closes. A failure along the way
 * still invokes the callback, so the caller's action is not lost.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
#nullable enable
namespace EvmeRen.Views.Windows;
public partial class GSLaunchingWindow : Window {
  private Action _onComplete = null!;
  private bool _done;
  private double _centerX;
  private double _centerY;
  public GSLaunchingWindow() {
      InitializeComponent();
      Loaded+=OnLoaded;
    }
  public static void ShowLaunching(System.Windows.Media.ImageSource? logo, string title, string gameName, double centerX, double centerY, Action onComplete) {
      try {GSLaunchingWindow window=new GSLaunchingWindow() {
          _onComplete=onComplete,
          _centerX=centerX,
          _centerY=centerY
        };
        if(logo!=null)
          window.LogoImage.Source=logo;
        if(!string.IsNullOrWhiteSpace(title))
          window.TitleText.Text=title.ToUpperInvariant();
        window.GameNameText.Text=(gameName??string.Empty).ToUpperInvariant();
        window.Show();
      }
      catch {
        // If the window cannot be created or shown, the callback runs immediately.
        try {
          onComplete?.Invoke();
        }
        catch {}
      }
    }
  private void OnLoaded(object sender, RoutedEventArgs e) {
      try {
        PositionOverLauncher();
        BeginAnimation(OpacityProperty, new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(180)));
        DoubleAnimation anim=new DoubleAnimation(0, 380, TimeSpan.FromSeconds(2)) {
          EasingFunction=new CubicEase() {
            EasingMode=EasingMode.EaseInOut
          }
        }
        ;
        anim.Completed+=(_,_) => Complete();
        ProgressFill.BeginAnimation(FrameworkElement.WidthProperty, anim);
      }
      catch {
        Complete();
      }
    }
  private void PositionOverLauncher() {
      // Uses a fallback size of 480 by 320 when layout has not yet set ActualWidth and no Width is
      // given; the window is then clamped inside the virtual screen, just as the launcher is.
      try {double width=ActualWidth>0 ? ActualWidth : double.IsNaN(Width) ? 480 : Width;
        double height=ActualHeight>0 ? ActualHeight : double.IsNaN(Height) ? 320 : Height;
        double x=_centerX-(width/2);
        double y=_centerY-(height/2);
        double vLeft=SystemParameters.VirtualScreenLeft;
        double vTop=SystemParameters.VirtualScreenTop;
        double vRight=vLeft+SystemParameters.VirtualScreenWidth;
        double vBottom=vTop+SystemParameters.VirtualScreenHeight;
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
  /// <summary>
  /// Guarded by _done so that the animation's Completed event and the error path cannot both run
  /// the callback. The callback runs before the fade, so the launch starts while the overlay is
  /// still visible.
  /// </summary>
  private void Complete() {
      if(_done)
        return;
      _done=true;
      try {
        _onComplete?.Invoke();
      }
      catch {}
      try {DoubleAnimation fade=new DoubleAnimation(1,0,TimeSpan.FromMilliseconds(160));
        fade.Completed+=(_,_) => {
          try {
            Close();
          }
          catch {}
        }
        ;
        BeginAnimation(OpacityProperty, fade);
      }
      catch {
        try {
          Close();
        }
        catch {}
      }
    }
}
