/*
 * Replaces any open speedrun overlay window with a new one and tracks it in the single _window
 * field. OpenAsync closes the current window first and shows the new one only after it has loaded.
 * Both Close and the window's own Closed event clear _window, so IsOpen turns false however the
 * window goes away.
 */
using System;
using System.Threading.Tasks;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Core;
using EvmeRen.Views.Windows;

namespace EvmeRen.Services.Speedrun
{
	
	public sealed class SpeedrunOverlayController
	{
		private SpeedrunOverlayWindow _window;

		
		public bool IsOpen => _window != null;

		
		public async Task OpenAsync(SpeedrunTarget target, SpeedrunCategory category, bool anchorToGame = false)
		{
			if (target == null) return;
			Close();

			var w = new SpeedrunOverlayWindow();
			w.Closed += OnWindowClosed;
			try
			{
				// _window is assigned only after loading succeeds, so a failed load leaves IsOpen
				// false and the half-built window is closed in the catch.
				await w.LoadForTargetAsync(target, category, anchorToGame);
				_window = w;
				w.Show();
			}
			catch
			{
				try { w.Close(); } catch { }
				_window = null;
			}
		}

		
		public async Task ToggleAsync(SpeedrunTarget target, SpeedrunCategory category)
		{
			if (IsOpen) Close();
			else await OpenAsync(target, category);
		}

		
		public void Close()
		{
			var w = _window;
			_window = null;
			if (w != null)
			{
				// Unhooking first stops OnWindowClosed from running for a window this method is
				// already closing.
				try { w.Closed -= OnWindowClosed; } catch { }
				try { w.Close(); } catch { }
			}
		}

		
		private void OnWindowClosed(object sender, EventArgs e)
		{
			
			// The reference check lets a window that has already been replaced close late without
			// clearing the newer window.
			if (ReferenceEquals(sender, _window)) _window = null;
		}
	}
}
