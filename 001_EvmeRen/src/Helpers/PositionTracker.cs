/*
 * Saves, restores and reports the canvas layout of named WPF elements, keeping it as an encrypted
 * JSON list in the user data folder. Callers pass a name-to-element dictionary. SavePositions
 * reads each element's Canvas offsets, size, Z-order and visibility into ContainerPosition
 * records. LoadPositions decrypts the file, caches the records in a static list and writes them
 * back onto the elements whose names match. GetSavedPosition reads only that cache, so it returns
 * nothing until a load has succeeded. Save, load and delete catch their own exceptions and report
 * them on the console instead of throwing.
 */
using EvmeRen.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// All members are static, so every caller in the process shares one cached layout and one file
    /// path.
    /// </summary>
    public class PositionTracker
    {
        // List to store saved positions
        private static readonly List<ContainerPosition> _savedPositions = new List<ContainerPosition>();

        // Positions file, kept in the user's data folder.
        private static string _positionsFilePath =>
            Path.Combine(EvmeRen.Services.Core.SettingsService.GetDataFolderPath(), "WP2KE.sysdat");

        // Older file name in the install directory. If it exists and the
        // current file does not, it is moved once to the current path.
        private const string _legacyPositionsFileName = "rsm910.sysdat";

        /// <summary>
        /// Runs once, before the first use of any member. The old file is moved only when it exists
        /// and no current file does, so an existing current file is never overwritten. Any
        /// exception, such as a denied move, is swallowed and the old file stays where it was.
        /// </summary>
        static PositionTracker()
        {
            try
            {
                string oldPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _legacyPositionsFileName);
                if (File.Exists(oldPath) && !File.Exists(_positionsFilePath))
                {
                    File.Move(oldPath, _positionsFilePath);
                }
            }
            catch { /* first run / permissions → nothing to migrate */ }
        }

        /// <summary>
        /// The private property is computed on every access, so each read asks SettingsService for
        /// the data folder again.
        /// </summary>
        public static string PositionsFilePath => _positionsFilePath;

        // Method to log current positions to console
        public static void LogCurrentPositions(Dictionary<string, FrameworkElement> containers)
        {
            Console.WriteLine("=== Current Container Positions ===");
            foreach (var kvp in containers)
            {
                var container = kvp.Value;
                // The declared Width and Height are logged rather than the rendered size, so an
                // element with no explicit size shows NaN. Canvas.GetLeft and GetTop also give NaN
                // when no offset was ever set.
                var position = new ContainerPosition
                {
                    ContainerName = kvp.Key,
                    CanvasLeft = Canvas.GetLeft(container),
                    CanvasTop = Canvas.GetTop(container),
                    Width = container.Width,
                    Height = container.Height,
                    ZIndex = Panel.GetZIndex(container),
                    IsVisible = container.Visibility == Visibility.Visible
                };

                Console.WriteLine(position.ToString());
            }
            Console.WriteLine("====================================");
        }

        // Method to save positions to JSON file
        public static void SavePositions(Dictionary<string, FrameworkElement> containers)
        {
            try
            {
                // A fresh list is built on every save, so the file holds exactly the elements in
                // this call's dictionary; any element left out of the dictionary drops out of the
                // file.
                var positions = new List<ContainerPosition>();

                foreach (var kvp in containers)
                {
                    var container = kvp.Value;
                    // The rendered size is preferred. ActualWidth is still 0 before the first
                    // layout pass, and in that case the declared Width, which may be NaN for auto
                    // sizing, is stored. Example: a panel laid out at 320 wide saves 320, while
                    // one not yet rendered with Width=200 saves 200.
                    var position = new ContainerPosition
                    {
                        ContainerName = kvp.Key,
                        CanvasLeft = Canvas.GetLeft(container),
                        CanvasTop = Canvas.GetTop(container),
                        Width = container.ActualWidth > 0 ? container.ActualWidth : container.Width,
                        Height = container.ActualHeight > 0 ? container.ActualHeight : container.Height,
                        ZIndex = Panel.GetZIndex(container),
                        IsVisible = container.Visibility == Visibility.Visible
                    };

                    positions.Add(position);
                }

                // The whole list is serialized with the shared indented options and encrypted as
                // one string. WriteAllText then replaces the file rather than merging with it.
                string json = JsonSerializer.Serialize(positions, JsonOptionsProvider.Indented);
                // Encrypt before writing
                string encrypted = EvmeRen.Services.Security.EncryptionService.EncryptString(json);
                File.WriteAllText(PositionsFilePath, encrypted);

                Console.WriteLine($"Positions saved to: {PositionsFilePath}");
                Console.WriteLine($"Saved {positions.Count} container positions");
            }
            catch (Exception ex)
            {
                // Errors are only logged; callers get no signal that the save failed.
                Console.WriteLine($"Error saving positions: {ex.Message}");
            }
        }

        // Method to load positions from JSON file AND apply them
        public static void LoadPositions(Dictionary<string, FrameworkElement> containers)
        {
            try
            {
                // A missing file is a normal first-run case: nothing is applied and the cache
                // keeps whatever it held before.
                if (!File.Exists(PositionsFilePath))
                {
                    Console.WriteLine($"Positions file not found: {PositionsFilePath}");
                    return;
                }

                string encrypted = File.ReadAllText(PositionsFilePath);
                string json = EvmeRen.Services.Security.EncryptionService.DecryptString(encrypted);
                // An empty or whitespace decryption result returns silently, before the cache is
                // touched.
                if (string.IsNullOrWhiteSpace(json)) return;
                var positions = JsonSerializer.Deserialize<List<ContainerPosition>>(json);
                
                // A null or empty list also leaves both the cache and the elements unchanged.
                if (positions == null || positions.Count == 0)
                {
                    Console.WriteLine("No positions found in file");
                    return;
                }

                // The cache is replaced only once a non-empty list has been read. It also keeps
                // entries whose element is not in this dictionary, and GetSavedPosition can still
                // return those.
                _savedPositions.Clear();
                _savedPositions.AddRange(positions);

                int appliedCount = 0;
                
                // Apply loaded positions to containers
                foreach (var position in positions)
                {
                    // Entries are matched by dictionary key. File entries with no element, and
                    // elements with no entry, are left alone. If a name appears twice in the file,
                    // both entries are applied in order, so the later one wins.
                    if (containers.TryGetValue(position.ContainerName, out var container))
                    {
                        Canvas.SetLeft(container, position.CanvasLeft);
                        Canvas.SetTop(container, position.CanvasTop);
                        // Width and Height are applied only when positive, so a stored 0 or NaN
                        // keeps the element's current size.
                        if (position.Width > 0) container.Width = position.Width;
                        if (position.Height > 0) container.Height = position.Height;
                        Panel.SetZIndex(container, position.ZIndex);
                        // Every saved non-visible state comes back as Collapsed, so an element
                        // that was Hidden no longer reserves layout space after a load.
                        container.Visibility = position.IsVisible ? Visibility.Visible : Visibility.Collapsed;
                        appliedCount++;
                        
                        Console.WriteLine($"Applied position for: {position.ContainerName}");
                    }
                }

                Console.WriteLine($"Loaded and applied {appliedCount} container positions from: {PositionsFilePath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading positions: {ex.Message}");
            }
        }

        // Method to get saved position for specific container
        public static ContainerPosition GetSavedPosition(string containerName)
        {
            // Searches only the cache filled by LoadPositions. Before a successful load, or for an
            // unknown name, it returns the default value. With duplicate names the first entry
            // wins here.
            return _savedPositions.FirstOrDefault(p => p.ContainerName == containerName);
        }

        // Method to check if file exists
        public static bool PositionsFileExists()
        {
            return File.Exists(PositionsFilePath);
        }

        // Method to delete positions file
        public static void DeletePositionsFile()
        {
            try
            {
                // Deleting the file leaves the in-memory cache as it is, so GetSavedPosition keeps
                // answering from the last load.
                if (File.Exists(PositionsFilePath))
                {
                    File.Delete(PositionsFilePath);
                    Console.WriteLine($"Deleted positions file: {PositionsFilePath}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting positions file: {ex.Message}");
            }
        }
    }
}
