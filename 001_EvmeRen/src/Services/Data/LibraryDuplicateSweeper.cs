using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.ViewModels;
using WpfDispatcherTimer = System.Windows.Threading.DispatcherTimer;
using WpfDispatcherPriority = System.Windows.Threading.DispatcherPriority;

namespace EvmeRen.Services.Data
{
	/// <summary>
	/// Debounced redundancy sweep over the live library: whenever rows are added
	/// it runs <see cref="LibraryDeduplicator.FindRedundantDuplicates"/> over the
	/// library list, removes the redundant rows, logs them and saves.
	/// </summary>
	public sealed class LibraryDuplicateSweeper
	{
		private readonly MainWindow _mainWindow;
		private readonly WpfDispatcherTimer _debounce;
		private bool _sweeping;

		public LibraryDuplicateSweeper(MainWindow mainWindow)
		{
			_mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
			// 750 ms debounce: a burst of additions restarts the timer, so one sweep runs after
			// the burst ends.
			_debounce = UiTimer.Create(TimeSpan.FromMilliseconds(750), WpfDispatcherPriority.Normal);
			_debounce.Tick += OnDebounceTick;
		}

		public void Attach()
		{
			try
			{
				if (_mainWindow.ViewModel?.Games == null) return;
				_mainWindow.ViewModel.Games.CollectionChanged += OnGamesChanged;
				Schedule(); // initial sweep of the scanned library
			}
			catch { }
		}

		private void OnGamesChanged(object? sender, NotifyCollectionChangedEventArgs e)
		{
			// Our own removals are intentional; ignore them so the sweep doesn't loop on itself.
			if (_sweeping) return;
			// A REMOVAL is never a new duplicate.
			if (e.Action == NotifyCollectionChangedAction.Remove) return;
			Schedule();
		}

		private void Schedule()
		{
			// Stop then Start restarts the countdown instead of letting an earlier schedule fire
			// early.
			try { _debounce.Stop(); _debounce.Start(); } catch { }
		}

		private void OnDebounceTick(object? sender, EventArgs e)
		{
			try
			{
				_debounce.Stop();
				var vm = _mainWindow.ViewModel;
				if (vm?.Games == null) return;
				// Wait while a unified add is still in progress.
				if (vm.UnifiedAddInProgress) { Schedule(); return; }

				// Decide on a snapshot of the library list; removals go through
				// the live collections.
				var snapshot = new List<GameData>(vm.LibraryGames);
				// Groups are built from LibraryGames, while removals are applied to Games and
				// PendingGames.
				var redundant = LibraryDeduplicator.FindRedundantDuplicates(snapshot);
				if (redundant.Count == 0) return;

				_sweeping = true;
				try
				{
					foreach (var r in redundant)
					{
						vm.Games.Remove(r);
						vm.PendingGames?.Remove(r);
					}
				}
				finally { _sweeping = false; }

				// Forensic: record exactly which rows the sweeper purged and their state.
				try
				{
					var sb = new StringBuilder();
					foreach (var r in redundant) sb.Append("SWEEP-REMOVE '").Append(r?.Name).Append("' [").Append(r?.Platform).Append("] status=").Append(r?.Status).Append(" path=").Append(r?.Path).Append('\n');
					DebugLog.WriteToDebugFiles("dedup-debug.txt", DateTime.Now.ToString("HH:mm:ss") + " sweeper removed " + redundant.Count + ":\n" + sb);
				}
				catch { }
				// The save runs only when something was removed.
				try { _mainWindow.SaveGamesAsync(); } catch { }
			}
			catch { }
		}
	}
}
