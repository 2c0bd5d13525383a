using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Career;

/// <summary>Buffered, encrypted-at-rest telemetry. Never throws.</summary>
public class AnalyticsService
{
    private readonly SecureFileService _secureFileService;
    private List<AnalyticsEvent> _eventBuffer;
    private readonly object _bufferLock = new object();
    private readonly SemaphoreSlim _flushLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Reaching this many buffered events forces an immediate flush from TrackEventAsync, without
    /// waiting for the timer.
    /// </summary>
    private const int BufferFlushThreshold = 50;
    private readonly Timer _flushTimer;
    // Obfuscated name - machine-written telemetry file, not something a player reads or edits.
    private string _analyticsLogPath => Path.Combine(SettingsService.GetDataFolderPath(), "AN8CS.sysdat");

    public AnalyticsService(SecureFileService secureFileService)
    {
        _secureFileService = secureFileService ?? throw new ArgumentNullException(nameof(secureFileService));
        _eventBuffer = new List<AnalyticsEvent>();

        // Fires every 60 seconds, with the first tick 60 seconds after construction. The returned
        // task is discarded because FlushBufferAsync swallows its own exceptions.
        _flushTimer = new Timer(_ => _ = FlushBufferAsync(), null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));

        // Hooked once for the service's lifetime. If hooking fails, only the exit-time flush is
        // lost.
        try { AppDomain.CurrentDomain.ProcessExit += OnProcessExit; } catch { }
    }

    /// <summary>
    /// Fires on clean app exit so events still below the 50-event buffer threshold that the
    /// 60s timer hasn't flushed yet still land on disk. Bound synchronously because .NET
    /// doesn't await async callbacks on ProcessExit.
    /// </summary>
    private void OnProcessExit(object sender, EventArgs e)
    {
        // This blocks the exiting thread until the write finishes. Any failure is dropped because
        // the process is ending anyway.
        try { FlushBufferAsync().GetAwaiter().GetResult(); } catch { }
    }

    /// <summary>
    /// Public flush entry point - writes already-buffered events now instead of waiting up to
    /// 60s for the next timer tick.
    /// </summary>
    public Task FlushAsync() => FlushBufferAsync();

    /// <summary>Tracks an analytics event.</summary>
    public async Task TrackEventAsync(string eventName, Dictionary<string, string> properties)
    {
        try
        {
            var analyticsEvent = new AnalyticsEvent
            {
                EventId = Guid.NewGuid(),
                EventName = eventName,
                Properties = properties ?? new Dictionary<string, string>(),
                Timestamp = DateTime.UtcNow
            };

            // The event only sits in memory until a flush writes it, so it is lost if the process
            // dies before then.
            bool shouldFlush;
            lock (_bufferLock)
            {
                _eventBuffer.Add(analyticsEvent);
                shouldFlush = _eventBuffer.Count >= BufferFlushThreshold;
            }

            if (shouldFlush)
            {
                // With a threshold of 50, the 50th tracked event writes all 50 buffered events at
                // once.
                await FlushBufferAsync();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Flushes buffered events to the encrypted log.</summary>
    public async Task FlushBufferAsync()
    {
        await _flushLock.WaitAsync();
        try
        {
            // An empty buffer skips the read-modify-write on the log file entirely.
            List<AnalyticsEvent> pending;
            lock (_bufferLock)
            {
                if (_eventBuffer.Count == 0)
                    return;
                pending = new List<AnalyticsEvent>(_eventBuffer);
            }

            // The whole log is rewritten on each flush: the stored events are read, the buffered
            // ones appended, and the result written back.
            var existingEvents = await LoadAnalyticsEventsAsync();
            existingEvents.AddRange(pending);

            // Cap the local analytics log at the last 1000 events so a long-running install
            // can't grow it without bound. Trim is applied before the write so the on-disk
            // file never holds more than the cap.
            if (existingEvents.Count > 1000)
                existingEvents = existingEvents.Skip(existingEvents.Count - 1000).ToList();

            await _secureFileService.WriteSecure(_analyticsLogPath, existingEvents);
            // Written events leave the buffer only after a successful write. If the write throws, the events
            // stay buffered and the next flush retries them.
            lock (_bufferLock)
            {
                _eventBuffer.RemoveRange(0, pending.Count);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            _flushLock.Release();
        }
    }

    /// <summary>Loads analytics events within a date range.</summary>
    public async Task<List<AnalyticsEvent>> GetEventsAsync(DateTime startDate, DateTime endDate)
    {
        try
        {
            var allEvents = await LoadAnalyticsEventsAsync();
            // Both bounds are inclusive and are compared against UTC timestamps, so callers must
            // pass UTC dates.
            return allEvents.FindAll(e => e.Timestamp >= startDate && e.Timestamp <= endDate);
        }
        catch (Exception)
        {
            return new List<AnalyticsEvent>();
        }
    }

    /// <summary>Loads analytics events by name.</summary>
    public async Task<List<AnalyticsEvent>> GetEventsByNameAsync(string eventName)
    {
        try
        {
            var allEvents = await LoadAnalyticsEventsAsync();
            return allEvents.FindAll(e => e.EventName == eventName);
        }
        catch (Exception)
        {
            return new List<AnalyticsEvent>();
        }
    }

    /// <summary>Loads all analytics events from the log file.</summary>
    private async Task<List<AnalyticsEvent>> LoadAnalyticsEventsAsync()
    {
        try
        {
            // A missing or unreadable log yields an empty list, so a failed read followed by a
            // flush starts a fresh log.
            var events = await _secureFileService.ReadSecure<List<AnalyticsEvent>>(_analyticsLogPath);
            return events ?? new List<AnalyticsEvent>();
        }
        catch (Exception)
        {
            return new List<AnalyticsEvent>();
        }
    }
}
