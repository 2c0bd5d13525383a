/*
 * Answers purchase-history queries from a cache that is rebuilt from the server store client
 * before each read. Every public reader first awaits LoadPurchaseHistoryAsync, which replaces the
 * whole list, and then sorts, filters, groups or pages that fresh list. Recording a purchase only
 * raises an event and does not add to the list. The constructor also runs a one-time cleanup of
 * local files in the data folder, guarded by a marker file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Economy;

public class PurchaseHistoryService
{
    private readonly SecureFileService _secureFileService;
    private readonly string _historyPath;
    /// <summary>
    /// Replaced wholesale by each load, so any change made between loads lasts only until the next
    /// read.
    /// </summary>
    private List<PurchaseRecord> _purchaseHistory;
    /// <summary>
    /// Raised by RecordPurchaseAsync, the only place the service announces a new purchase.
    /// </summary>
    public event EventHandler<PurchaseRecordedEventArgs>? PurchaseRecorded;

    /// <summary>
    /// Runs the file cleanup synchronously, so constructing the service touches the disk once;
    /// errors inside the cleanup are swallowed and never reach the caller.
    /// </summary>
    public PurchaseHistoryService(SecureFileService secureFileService)
    {
        _secureFileService = secureFileService ?? throw new ArgumentNullException(nameof(secureFileService));

        // Use consolidated data folder for history and caches
        string dataDir = SettingsService.GetDataFolderPath();
        _historyPath = Path.Combine(dataDir, "KL5NP.sysdat");
        _purchaseHistory = new List<PurchaseRecord>();

        // Delete any KL5NP.deleted dormant file, then (once only) delete the old
        // KL5NP.sysdat file and write a marker (MG2KL.sysdat) so this runs only once.
        RunKL5NPMigration(dataDir);
    }

    /// <summary>
    /// The dormant-file delete runs on every start, while the history-file delete runs only until
    /// the marker exists. The marker is written after that delete, so a failed delete leaves no
    /// marker and the attempt repeats on the next start.
    /// </summary>
    private static void RunKL5NPMigration(string dataDir)
    {
        try
        {
            string migrationMarkerPath = Path.Combine(dataDir, "MG2KL.sysdat");

            // Best-effort: delete any dormant KL5NP.deleted file.
            try
            {
                string deletedPath = Path.Combine(dataDir, "KL5NP.deleted");
                // Has its own try so that a failure here still lets the marker check and
                // history-file delete run.
                if (File.Exists(deletedPath)) File.Delete(deletedPath);
            }
            catch { /* best-effort */ }

            // If marker already exists, migration already completed
            if (File.Exists(migrationMarkerPath))
                return;

            // Delete the old history file before creating the marker
            string deletedMarkerPath = Path.Combine(dataDir, "KL5NP.sysdat");
            // Same path as _historyPath, so the local history file is removed the first time this
            // runs.
            if (File.Exists(deletedMarkerPath))
                File.Delete(deletedMarkerPath);

            // Marker holding the encrypted migration time
            string dummyContent = DateTime.UtcNow.ToString("O");
            // The content is the UTC time in round-trip format; only the file's existence is
            // checked later.
            File.WriteAllText(migrationMarkerPath, EvmeRen.Services.Security.EncryptionService.EncryptString(dummyContent));
        }
        catch
        {
            // Silent fail - app continues normally
        }
    }

    /// <summary>
    /// The list is left unchanged, so TotalPurchases is the cached count plus one, reflecting
    /// whatever the last load returned.
    /// </summary>
    public Task RecordPurchaseAsync(PurchaseRecord purchase)
    {
        PurchaseRecorded?.Invoke(this, new PurchaseRecordedEventArgs { Purchase = purchase, TotalPurchases = _purchaseHistory.Count + 1 });
        return Task.CompletedTask;
    }

    public async Task<List<PurchaseRecord>> GetPurchaseHistoryAsync()
    {
        await LoadPurchaseHistoryAsync();
        return _purchaseHistory.OrderByDescending(p => p.PurchasedAt).ToList();
    }

    /// <summary>
    /// Pages are one-based. For example, 120 records with pageSize 50 give totalPages = ceil(2.4) =
    /// 3, and page 3 skips 100 and takes the last 20, with HasNextPage false and HasPreviousPage
    /// true. A page past the end returns no items but keeps the computed totals.
    /// </summary>
    public async Task<PagedPurchaseHistory> GetPagedPurchaseHistoryAsync(int page = 1, int pageSize = 50)
    {
        await LoadPurchaseHistoryAsync();

        var sortedHistory = _purchaseHistory.OrderByDescending(p => p.PurchasedAt).ToList();
        int totalCount = sortedHistory.Count;
        int totalPages = (int)Math.Ceiling((double)totalCount / pageSize);

        var pagedItems = sortedHistory
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToList();

        return new PagedPurchaseHistory
        {
            Items = pagedItems,
            CurrentPage = page,
            PageSize = pageSize,
            TotalItems = totalCount,
            TotalPages = totalPages,
            HasNextPage = page < totalPages,
            HasPreviousPage = page > 1
        };
    }

    /// <summary>
    /// With an empty history, sums are 0, averages are guarded to 0, both dates are
    /// DateTime.MinValue, the dictionaries are empty, and MostExpensivePurchase and
    /// MostPurchasedCategory are null.
    /// </summary>
    public async Task<PurchaseStatistics> GetPurchaseStatisticsAsync()
    {
        await LoadPurchaseHistoryAsync();

        var stats = new PurchaseStatistics
        {
            TotalPurchases = _purchaseHistory.Count,
            TotalCreditsSpent = _purchaseHistory.Sum(p => p.CostCredits),
            AveragePurchaseAmount = _purchaseHistory.Any() ? _purchaseHistory.Average(p => p.CostCredits) : 0,
            FirstPurchaseDate = _purchaseHistory.Any() ? _purchaseHistory.Min(p => p.PurchasedAt) : DateTime.MinValue,
            LastPurchaseDate = _purchaseHistory.Any() ? _purchaseHistory.Max(p => p.PurchasedAt) : DateTime.MinValue
        };

        stats.CategoryBreakdown = _purchaseHistory
            .GroupBy(p => p.Category)
            .ToDictionary(
                g => g.Key,
                g => new CategoryStats
                {
                    PurchaseCount = g.Count(),
                    TotalSpent = g.Sum(p => p.CostCredits),
                    AverageSpent = g.Average(p => p.CostCredits)
                });

        var now = DateTime.UtcNow;
        // Compared against PurchasedAt, which the load fills from server UTC times, so both sides
        // are UTC.
        var sixMonthsAgo = now.AddMonths(-6);
        var recentPurchases = _purchaseHistory.Where(p => p.PurchasedAt >= sixMonthsAgo);

        // Each key is the first of the purchase's month at midnight, so a purchase on the 17th at
        // 15:40 adds to that month's 1st. The oldest month may be partial because the cutoff falls
        // mid-month.
        stats.MonthlySpending = recentPurchases
            .GroupBy(p => new DateTime(p.PurchasedAt.Year, p.PurchasedAt.Month, 1))
            .ToDictionary(g => g.Key, g => g.Sum(p => p.CostCredits));

        stats.MostExpensivePurchase = _purchaseHistory.OrderByDescending(p => p.CostCredits).FirstOrDefault();
        // OrderByDescending is stable, so on a count tie the category grouped first (first met in
        // the list) wins.
        stats.MostPurchasedCategory = _purchaseHistory
            .GroupBy(p => p.Category)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault();

        return stats;
    }

    public async Task<List<PurchaseRecord>> SearchPurchaseHistoryAsync(string searchTerm)
    {
        await LoadPurchaseHistoryAsync();

        // A blank or whitespace term returns everything, newest first, rather than nothing.
        if (string.IsNullOrWhiteSpace(searchTerm))
            return _purchaseHistory.OrderByDescending(p => p.PurchasedAt).ToList();

        // Each record is tested on its name, category and item id together.
        var terms = SearchTerms.Parse(searchTerm);
        return _purchaseHistory
            .Where(p => terms.Matches(p.ItemName, p.Category, p.ItemId))
            .OrderByDescending(p => p.PurchasedAt)
            .ToList();
    }

    /// <summary>
    /// Only calendar dates are compared, so both ends are inclusive whole days and the time parts
    /// of startDate and endDate are ignored.
    /// </summary>
    public async Task<List<PurchaseRecord>> GetPurchasesByDateRangeAsync(DateTime startDate, DateTime endDate)
    {
        await LoadPurchaseHistoryAsync();
        return _purchaseHistory
            .Where(p => p.PurchasedAt.Date >= startDate.Date && p.PurchasedAt.Date <= endDate.Date)
            .OrderByDescending(p => p.PurchasedAt)
            .ToList();
    }

    public async Task<List<PurchaseRecord>> GetPurchasesByCategoryAsync(string category)
    {
        await LoadPurchaseHistoryAsync();
        // Ordinal, case-insensitive match; records built by the load all carry the category
        // "Store".
        return _purchaseHistory
            .Where(p => p.Category.Equals(category, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(p => p.PurchasedAt)
            .ToList();
    }

    public async Task<List<PurchaseRecord>> GetRecentPurchasesAsync(int count = 10)
    {
        await LoadPurchaseHistoryAsync();
        return _purchaseHistory
            .OrderByDescending(p => p.PurchasedAt)
            .Take(count)
            .ToList();
    }

    public async Task<SpendingSummary> GetSpendingSummaryAsync(DateTime startDate, DateTime endDate)
    {
        await LoadPurchaseHistoryAsync();

        // Uses the same inclusive whole-day filter as GetPurchasesByDateRangeAsync, so both give
        // the same records for the same range.
        var periodPurchases = _purchaseHistory
            .Where(p => p.PurchasedAt.Date >= startDate.Date && p.PurchasedAt.Date <= endDate.Date)
            .ToList();

        return new SpendingSummary
        {
            StartDate = startDate,
            EndDate = endDate,
            TotalPurchases = periodPurchases.Count,
            TotalCreditsSpent = periodPurchases.Sum(p => p.CostCredits),
            AveragePurchaseAmount = periodPurchases.Any() ? periodPurchases.Average(p => p.CostCredits) : 0,
            PurchasesByCategory = periodPurchases
                .GroupBy(p => p.Category)
                .ToDictionary(
                    g => g.Key,
                    g => new CategorySpending
                    {
                        Count = g.Count(),
                        Total = g.Sum(p => p.CostCredits),
                        Average = g.Average(p => p.CostCredits)
                    }),
            DailySpending = periodPurchases
                .GroupBy(p => p.PurchasedAt.Date)
                .ToDictionary(g => g.Key, g => g.Sum(p => p.CostCredits))
        };
    }

    public async Task<List<PurchaseRecord>> GetTopPurchasesAsync(int count = 10)
    {
        await LoadPurchaseHistoryAsync();
        return _purchaseHistory
            .OrderByDescending(p => p.CostCredits)
            .Take(count)
            .ToList();
    }

    /// <summary>
    /// An empty history returns fixed defaults (Monday, hour 12, zero average) instead of computing
    /// anything.
    /// </summary>
    public async Task<PurchaseFrequencyAnalysis> GetPurchaseFrequencyAnalysisAsync()
    {
        await LoadPurchaseHistoryAsync();

        if (!_purchaseHistory.Any())
        {
            return new PurchaseFrequencyAnalysis
            {
                TotalPurchases = 0,
                AverageDaysBetweenPurchases = 0,
                MostActiveDay = DayOfWeek.Monday,
                MostActiveHour = 12,
                PurchasesByDayOfWeek = new Dictionary<DayOfWeek, int>(),
                PurchasesByHour = new Dictionary<int, int>()
            };
        }

        var sortedPurchases = _purchaseHistory.OrderBy(p => p.PurchasedAt).ToList();

        var dayDifferences = new List<double>();
        // Gaps are between neighbours in time order. Purchases at day 0, day 2 and day 5 give gaps
        // 2 and 3, an average of 2.5. A single purchase gives no gaps and an average of 0.
        for (int i = 1; i < sortedPurchases.Count; i++)
        {
            var diff = (sortedPurchases[i].PurchasedAt - sortedPurchases[i - 1].PurchasedAt).TotalDays;
            dayDifferences.Add(diff);
        }

        var purchasesByDayOfWeek = sortedPurchases
            .GroupBy(p => p.PurchasedAt.DayOfWeek)
            .ToDictionary(g => g.Key, g => g.Count());

        // Hours run 0 to 23 of PurchasedAt, taken from server UTC times rather than local time.
        var purchasesByHour = sortedPurchases
            .GroupBy(p => p.PurchasedAt.Hour)
            .ToDictionary(g => g.Key, g => g.Count());

        return new PurchaseFrequencyAnalysis
        {
            TotalPurchases = sortedPurchases.Count,
            AverageDaysBetweenPurchases = dayDifferences.Any() ? dayDifferences.Average() : 0,
            MostActiveDay = purchasesByDayOfWeek.Any()
                ? purchasesByDayOfWeek.OrderByDescending(kvp => kvp.Value).First().Key
                : DayOfWeek.Monday,
            MostActiveHour = purchasesByHour.Any()
                ? purchasesByHour.OrderByDescending(kvp => kvp.Value).First().Key
                : 12,
            PurchasesByDayOfWeek = purchasesByDayOfWeek,
            PurchasesByHour = purchasesByHour
        };
    }

    /// <summary>
    /// Each call rebuilds the list from scratch: server records when a store client is registered,
    /// otherwise or on any exception an empty list.
    /// </summary>
    private async Task LoadPurchaseHistoryAsync()
    {
        // History lives on the server (authoritative, tamper-proof) and is
        // fetched on each refresh.
        try
        {
            var storeClient = App.Services?.GetService<EvmeRen.Services.Server.ServerStoreClient>();
            if (storeClient != null)
            {
                var serverRecords = await storeClient.GetServerPurchaseHistoryAsync(100);
                var keyMap = App.Services?.GetService<EvmeRen.Services.Economy.Store.StoreItemKeyMap>();
                _purchaseHistory = serverRecords.Select(s =>
                {
                    // Server stores an opaque-named purchase KEY; show the
                    // human local id (GiftGen3... -> Carrot) with its name.
                    string displayId = s.ItemKey;
                    // When the key map is missing or has no entry, the raw server key is shown as
                    // the id.
                    if (keyMap != null && keyMap.TryToLocalId(s.ItemKey, out var localId))
                        displayId = localId;
                    return new PurchaseRecord
                    {
                        ItemId = displayId,
                        ItemName = s.ItemName ?? displayId,
                        CostCredits = s.AmountCr,
                        PurchasedAt = s.CreatedUtc,
                        Category = "Store",
                        ServerId = s.Id,
                        ServerStatus = s.Status
                    };
                }).ToList();
                return;
            }
        }
        catch { /* server unreachable - fall back to empty history below */ }

        // No network/session: show empty — only records confirmed by the
        // server should surface, so nothing is ever shown optimistically.
        _purchaseHistory = new List<PurchaseRecord>();
    }

    /// <summary>
    /// Only empties the cache; the next read reloads from the server and fills it again.
    /// </summary>
    public Task ClearPurchaseHistoryAsync()
    {
        _purchaseHistory.Clear();
        return Task.CompletedTask;
    }

    public async Task<string> ExportToCsvAsync()
    {
        await LoadPurchaseHistoryAsync();

        var csvLines = new List<string>
        {
            "Date,Item ID,Item Name,Category,Cost Credits,Wallet Balance After"
        };

        foreach (var purchase in _purchaseHistory.OrderByDescending(p => p.PurchasedAt))
        {
            // Fields are written as is, without quoting, and WalletBalanceAfter is not set by the
            // load, so that column holds the record's default.
            csvLines.Add($"{purchase.PurchasedAt:yyyy-MM-dd HH:mm:ss},{purchase.ItemId},{purchase.ItemName},{purchase.Category},{purchase.CostCredits},{purchase.WalletBalanceAfter}");
        }

        // Lines are joined with the platform newline, and there is no trailing newline after the
        // last row.
        return string.Join(Environment.NewLine, csvLines);
    }
}
