/*
 * Plain data holders for paged purchase history, purchase and category statistics, spending
 * summaries, purchase-frequency breakdowns and the event raised when a purchase is recorded. None
 * of them computes anything: totals, averages, page counts and flags hold only what the producing
 * code assigns, and every collection starts empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Economy
{
    public class PagedPurchaseHistory
    {
        public List<PurchaseRecord> Items { get; set; } = new();
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
        public int TotalItems { get; set; }
        public int TotalPages { get; set; }
        /// <summary>
        /// HasNextPage and HasPreviousPage are stored separately from CurrentPage and TotalPages,
        /// so nothing here keeps them consistent.
        /// </summary>
        public bool HasNextPage { get; set; }
        public bool HasPreviousPage { get; set; }
    }

    public class PurchaseStatistics
    {
        public int TotalPurchases { get; set; }
        public long TotalCreditsSpent { get; set; }
        public double AveragePurchaseAmount { get; set; }
        /// <summary>
        /// Both dates are DateTime.MinValue until assigned.
        /// </summary>
        public DateTime FirstPurchaseDate { get; set; }
        public DateTime LastPurchaseDate { get; set; }
        /// <summary>
        /// Nullable, so readers must handle null when no record is set.
        /// </summary>
        public PurchaseRecord? MostExpensivePurchase { get; set; }
        public string? MostPurchasedCategory { get; set; }
        public Dictionary<string, CategoryStats> CategoryBreakdown { get; set; } = new();
        public Dictionary<DateTime, long> MonthlySpending { get; set; } = new();
    }

    public class CategoryStats
    {
        public int PurchaseCount { get; set; }
        public long TotalSpent { get; set; }
        /// <summary>
        /// Stored as a double while totals are long, so averages can keep fractions: for example,
        /// 250 over 3 purchases gives about 83.33.
        /// </summary>
        public double AverageSpent { get; set; }
    }

    public class SpendingSummary
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int TotalPurchases { get; set; }
        public long TotalCreditsSpent { get; set; }
        public double AveragePurchaseAmount { get; set; }
        public Dictionary<string, CategorySpending> PurchasesByCategory { get; set; } = new();
        public Dictionary<DateTime, long> DailySpending { get; set; } = new();
    }

    public class CategorySpending
    {
        public int Count { get; set; }
        public long Total { get; set; }
        public double Average { get; set; }
    }

    public class PurchaseFrequencyAnalysis
    {
        public int TotalPurchases { get; set; }
        public double AverageDaysBetweenPurchases { get; set; }
        /// <summary>
        /// This is Sunday, the enum's zero value, until assigned.
        /// </summary>
        public DayOfWeek MostActiveDay { get; set; }
        public int MostActiveHour { get; set; }
        public Dictionary<DayOfWeek, int> PurchasesByDayOfWeek { get; set; } = new();
        public Dictionary<int, int> PurchasesByHour { get; set; } = new();
    }

    public class PurchaseRecordedEventArgs : EventArgs
    {
        /// <summary>
        /// Starts as an empty record rather than null.
        /// </summary>
        public PurchaseRecord Purchase { get; set; } = new();
        public int TotalPurchases { get; set; }
    }
}
