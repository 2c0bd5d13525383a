using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.ViewModels;
using EvmeRen.Views.Windows;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// Manages window operations like fullscreen mode, positioning, and notification display
    /// </summary>
    public class WindowManagementService
    {
        /// <summary>
        /// Updates child window positions to follow their tracked offsets
        /// </summary>
        public static void UpdateChildWindowPositions(
            MainWindow mainWindow,
            Dictionary<Window, Point> childWindowOffsets)
        {
            try
            {
                var parentWindowPosition = new Point(mainWindow.Left, mainWindow.Top);
                
                // Use a list to track items that need removal
                var itemsToRemove = new List<Window>();
                
                // Iterate through child windows to update positions based on offsets
                foreach (var childWindow in childWindowOffsets)
                {
                    try
                    {
                        // Check if window is still valid before accessing properties
                        if (childWindow.Key.IsLoaded)
                        {
                            // Apply the stored child window offset
                            childWindow.Key.Left = parentWindowPosition.X + childWindow.Value.X;
                            childWindow.Key.Top = parentWindowPosition.Y + childWindow.Value.Y;
                        }
                        else
                        {
                            // Track closed windows for removal
                            itemsToRemove.Add(childWindow.Key);
                        }
                    }
                    catch (Exception)
                    {
                        // If window no longer exists or is disposed, mark for removal
                        itemsToRemove.Add(childWindow.Key);
                    }
                }
                
                // Remove windows that were closed or no longer exist
                foreach (var item in itemsToRemove)
                {
                    childWindowOffsets.Remove(item);
                }
            }
            catch (Exception)
            {
                // Silently ignore error when repositioning child windows
            }
        }

        /// <summary>
        /// Toggles fullscreen mode for a window with all associated UI updates
        /// </summary>
        public static void ToggleFullscreen(
            Window window,
            Border notificationText,
            TextBlock notificationTextInner,
            System.Windows.Shapes.Path? fullscreenIconPath,
            Button maximizeButton,
            ref bool isFullScreen,
            ref WindowState previousWindowState,
            ref WindowStyle previousWindowStyle,
            DispatcherTimer? fullscreenNotificationTextTimer,
            Action<DispatcherTimer?> setTimer)
        {
            try
            {
                if (isFullScreen)
                {
                    // Before exiting fullscreen
                    if (window is MainWindow startExitMw)
                        startExitMw.BeginFullscreenExit();

                    // Stop any existing notification timer when exiting fullscreen
                    if (fullscreenNotificationTextTimer != null)
                    {
                        fullscreenNotificationTextTimer.Stop();
                        fullscreenNotificationTextTimer = null;
                    }

                    isFullScreen = false;
                    window.WindowStyle = previousWindowStyle;
                    window.WindowState = previousWindowState;
                    window.ResizeMode = ResizeMode.CanResize;
                    
                    // Restore z-order when exiting fullscreen
                    if (window is MainWindow mwit)
                    {
                        mwit.SetFullscreenZOrder(false);
                    }
                    
                    if (window is MainWindow mw &&
                        window.WindowState == WindowState.Maximized)
                    {
                        mw.RestoreMaximizedWorkAreaBounds();
                    }
                    else if (window is MainWindow mwn)
                    {
                        mwn.RestoreNormalWindowedBounds();
                    }

                    if (window is MainWindow mwExit)
                        mwExit.EndFullscreenExit();

                    // Immediately hide notification text and clear translation
                    notificationText.Visibility = Visibility.Collapsed;
                    var notificationTransform = notificationText.RenderTransform as TranslateTransform;
                    if (notificationTransform != null)
                    {
                        notificationTransform.Y = -50;
                    }
                    
                    if (fullscreenIconPath != null)
                    {
                        fullscreenIconPath.Data = Geometry.Parse("M 15,3 L 21,3 21,9 M 21,3 L 14,10 M 9,21 L 3,21 3,15 M 3,21 L 10,14");
                    }

                    // Return keyboard/gamepad focus to normal control when leaving fullscreen
                    window.Focus();
                    
                    // Show hint indicating exit
                    if (window is MainWindow mwHint)
                    {
                        window.Dispatcher.BeginInvoke(
                            DispatcherPriority.Loaded,
                            new Action(() => mwHint.ShowFullscreenHint("EXITED FULLSCREEN", 3.0)));
                    }
                }
                else
                {
                    // Entering fullscreen
                    previousWindowState = window.WindowState;
                    previousWindowStyle = window.WindowStyle;
                    isFullScreen = true;
                    
                    window.WindowStyle = WindowStyle.None;
                    window.ResizeMode = ResizeMode.NoResize;
                    if (window is MainWindow fsEnter)
                        fsEnter.PrepareFullscreenRestoreBounds();
                    // Set WindowState=Normal first, then move the window to the target screen
                    // and size it exactly there.
                    window.WindowState = WindowState.Normal;
                    if (window is MainWindow mwFullscreenBounds)
                        mwFullscreenBounds.EnterFullscreenMonitorBounds();
                    
                    // Give keyboard focus immediately so F11 passthrough works before button click retakes ownership
                    window.Focus();
                    
                    // Switch the fullscreen indicator icon
                    if (fullscreenIconPath != null)
                    {
                        fullscreenIconPath.Data = Geometry.Parse("M 4,14 L 10,14 10,20 M 20,10 L 14,10 14,4 M 14,10 L 21,3 M 3,21 L 10,14");
                    }

                    // Show tips hint
                    if (window is MainWindow mw)
                    {
                        window.Dispatcher.BeginInvoke(
                            DispatcherPriority.Loaded,
                            new Action(() => mw.ShowFullscreenHint(
                                string.Format(LocalizationManager.Tr("ENTERED FULLSCREEN — %1 TO EXIT"), MainWindow.FullscreenGestureText()),
                                5.0)));
                    }
                }
            }
            catch (Exception)
            {
                // Silently ignore fullscreen toggle errors
            }
        }

        /// <summary>
        /// Scales element positions based on window size for responsive UI
        /// </summary>
        public static void ScaleContainerPositions(
            Window window,
            FrameworkElement? searchBoxContainer,
            FrameworkElement? gamesListContainer,
            FrameworkElement? gameDetailsMiddleColumn,
            FrameworkElement? gameDetailContainer,
            FrameworkElement? statsColumn,
            FrameworkElement? updateStatusText,
            double baseDesignWidth,
            double baseDesignHeight,
            Dictionary<string, (double X, double Y, double Width, double Height)> basePositions)
        {
            try
            {
                var actualWidth = window.ActualWidth;
                var actualHeight = window.ActualHeight;
                
                if (actualWidth <= 0 || actualHeight <= 0 || 
                    double.IsNaN(actualWidth) || double.IsNaN(actualHeight))
                    return;
                
                double scaleX = actualWidth / baseDesignWidth;
                double scaleY = actualHeight / baseDesignHeight;
                
                // Check if window is larger than the design size
                bool isMaximizedOrFullscreen = actualWidth > baseDesignWidth || actualHeight > baseDesignHeight;
                
                ScaleContainer(searchBoxContainer, scaleX, scaleY, basePositions, window, isMaximizedOrFullscreen);
                ScaleContainer(gamesListContainer, scaleX, scaleY, basePositions, window, isMaximizedOrFullscreen);
                ScaleContainer(gameDetailsMiddleColumn, scaleX, scaleY, basePositions, window, isMaximizedOrFullscreen);
                ScaleContainer(gameDetailContainer, scaleX, scaleY, basePositions, window, isMaximizedOrFullscreen);
                ScaleContainer(statsColumn, scaleX, scaleY, basePositions, window, isMaximizedOrFullscreen);
                ScaleContainer(updateStatusText, scaleX, scaleY, basePositions, window, isMaximizedOrFullscreen);
            }
            catch (Exception)
            {
                // Silently ignore UI scaling errors
            }
        }

        private static void ScaleContainer(
            FrameworkElement? container,
            double scaleX,
            double scaleY,
            Dictionary<string, (double X, double Y, double Width, double Height)> basePositions,
            Window window,
            bool isMaximizedOrFullscreen)
        {
            if (container == null) return;
            
            string containerName = DragAndResizeBehavior.GetContainerName(container);
            if (!basePositions.TryGetValue(containerName, out var baseData)) return;
            
            // Scale positions for proper responsive layout
            double originalX = baseData.X * scaleX;
            double scaledY = baseData.Y * scaleY;
            double scledWidth = baseData.Width * scaleX;
            double scledHeight = baseData.Height * scaleY;
            
            // For search box, games list and stats column, we want exact position without additional margins
            if (containerName == "GamesListContainer" || containerName == "SearchBoxContainer" || containerName == "StatsColumn")
            {
                originalX = baseData.X;
                scaledY = baseData.Y;
            }
            
            // Make the middle column larger when maximized
            if (containerName == "GameDetailsMiddleColumn" && isMaximizedOrFullscreen)
            {
                container.Margin = new Thickness(110, 0, 0, 0);
                
                // Calculate the scale to add 252 extra width and 250 (300 in fullscreen) extra height to the middle container
                double targetExtraWidth = 252;
                double currentWidth = baseData.Width * scaleX; 
                double widthScaleMultiplier = (currentWidth + targetExtraWidth) / currentWidth;
                
                bool isFull = false;
                if (window is MainWindow mainWin)
                {
                    isFull = mainWin._isFullScreen;
                }
                
                double targetExtraHeight = isFull ? 300 : 250;
                double currentHeight = baseData.Height * scaleY;
                double heightScaleMultiplier = (currentHeight + targetExtraHeight) / currentHeight;
                
                // Apply scale transform without triggering rebinding
                var existingTransform = container.RenderTransform as ScaleTransform;
                if (existingTransform != null && !existingTransform.IsFrozen)
                {
                    // Only update scale values and only if values changed
                    if (Math.Abs(existingTransform.ScaleX - widthScaleMultiplier) > 0.0001)
                        existingTransform.ScaleX = widthScaleMultiplier;
                    if (Math.Abs(existingTransform.ScaleY - heightScaleMultiplier) > 0.0001)
                        existingTransform.ScaleY = heightScaleMultiplier;
                }
                else
                {
                    container.RenderTransform = new ScaleTransform(widthScaleMultiplier, heightScaleMultiplier);
                }
            }
            else if (containerName == "GameDetailsMiddleColumn")
            {
                // Restore normal size when not maximized
                container.Margin = new Thickness(0, 0, 0, 0);
                container.RenderTransform = null;
            }
            
            // Add left margin for wider games list when maximized
            if (containerName == "GamesListContainer" && isMaximizedOrFullscreen)
            {
                container.Margin = new Thickness(-110, 0, 0, 0);
            }
            else if (containerName == "GamesListContainer")
            {
                container.Margin = new Thickness(0, 0, 0, 0);
            }
            
            Canvas.SetLeft(container, originalX);
            Canvas.SetTop(container, scaledY);
            
            // Keep search box width fixed at 760px when maximized/fullscreen
            if (containerName == "SearchBoxContainer")
            {
                if (isMaximizedOrFullscreen)
                {
                    // Keep width fixed at 760 when scaling
                    container.Width = 760.0;
                }
                else
                {
                    // Keep width fixed at 590 when not scaling
                    container.Width = 590.0;
                }
            }
            else
            {
                container.Width = scledWidth;
            }
            
            container.Height = scledHeight;
        }

        /// <summary>
        /// Shows the game details window for the specified game
        /// </summary>
        public static GameDetailsWindow? ShowGameDetailsWindow(
            EvmeRen.Models.GameData game,
            Window owner,
            GameDetailsWindow? currentDetailsWindow)
        {
            GameDetailsWindow? localCurrent = currentDetailsWindow;

            // Close any existing details window
            owner.Dispatcher.Invoke(() =>
            {
                if (localCurrent != null && localCurrent.IsLoaded)
                {
                    localCurrent.Close();
                }
            });

            // Create new details window
            var newDetailsWindow = new GameDetailsWindow(game);
            newDetailsWindow.Owner = owner;
            newDetailsWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            
            // Handle window closed event
            newDetailsWindow.Closed += (s, e) =>
            {
                // Window closed - can be handled by the caller
            };
            
            // Show the window
            newDetailsWindow.Show();
            
            return newDetailsWindow;
        }
    }
}
