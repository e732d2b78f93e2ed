/*
 * Display models for the main window: flat, read-only shapes that hold analytics and shop data
 * already turned into strings, brushes and visibilities, so bindings need no converters.
 * MachinePerfRowVm and SurfacedInsightVm are each filled from one core analytics object in a
 * single step. ShopBoardData gathers the machines, snapshot, counts and optional analytics that
 * MachineCardVm tiles and the grids are built from; Build is BuildLight with the analytics and
 * recent alerts filled in through a `with` copy.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using OBMETO.MachineMonitor.Core.Analytics;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Services;
using OBMETO.MachineMonitor.Core.UI;

namespace OBMETO.MachineMonitor;

public partial class MainWindow : Window
{
    /// <summary>One row of the machine performance grid, preformatted for display.</summary>
    private sealed class MachinePerfRowVm
    {
        /// <summary>
        /// All values are fixed here, since every property is get-only; a changed source row needs
        /// a new instance.
        /// </summary>
        public MachinePerfRowVm(MachinePerformanceRow m)
        {
            MachineName = m.MachineName;
            // The "0.0" format rounds to one decimal using the current culture, e.g. 7.26 becomes
            // "7.3" and zero becomes "0.0".
            RunMinutes = m.RunMinutes.ToString("0.0");
            IdleMinutes = m.IdleMinutes.ToString("0.0");
            DownMinutes = m.DownMinutes.ToString("0.0");
            UtilizationPercent = m.UtilizationPercent.ToString("0.0");
            OeeDisplay = PctOrNa(m.Oee);
            AvailDisplay = PctOrNa(m.Availability);
            PerfDisplay = PctOrNa(m.Performance);
            // When QualityAvailable is false, "n/a" is shown whatever Quality holds, and PctOrNa
            // is not called for it.
            QualityDisplay = m.QualityAvailable ? PctOrNa(m.Quality) : "n/a";
            // Counts are copied unchanged as integers, unlike the minute and percent values above.
            CycleCount = m.CycleCount;
            MicroStopEvents = m.MicroStopEvents;
            // Tier text passes through as it stands, with no fallback for a missing value.
            BenchmarkTier = m.BenchmarkTier;
        }

        public string MachineName { get; }
        public string RunMinutes { get; }
        public string IdleMinutes { get; }
        public string DownMinutes { get; }
        public string UtilizationPercent { get; }
        public string OeeDisplay { get; }
        public string AvailDisplay { get; }
        public string PerfDisplay { get; }
        public string QualityDisplay { get; }
        public int CycleCount { get; }
        public int MicroStopEvents { get; }
        public string BenchmarkTier { get; }
    }

    /// <summary>Insight card shown in the insights list.</summary>
    private sealed class SurfacedInsightVm
    {
        /// <summary>
        /// Machines falls back in order: the Machines text if it is not blank, then "Machine #42"
        /// for MachineId 42, then "Shop". Evidence ["a","b"] becomes "a · b". A blank WhyItMatters
        /// or RecommendedAction gives "" rather than a bare label prefix, and a null Confidence
        /// gives "".
        /// </summary>
        public static SurfacedInsightVm From(SurfacedInsight i) => new()
        {
            Title = i.Title,
            Severity = i.Severity,
            Machines = !string.IsNullOrWhiteSpace(i.Machines)
                ? i.Machines
                : i.MachineId is long id ? $"Machine #{id}" : "Shop",
            EvidenceText = i.Evidence.Count == 0 ? "No evidence listed." : string.Join(" · ", i.Evidence),
            WhyItMatters = string.IsNullOrWhiteSpace(i.WhyItMatters) ? "" : "Why it matters: " + i.WhyItMatters,
            RecommendedAction = string.IsNullOrWhiteSpace(i.RecommendedAction) ? "" : "Action: " + i.RecommendedAction,
            Confidence = i.Confidence ?? "",
        };

        /// <summary>
        /// The "" defaults mean that any property left out of an initializer binds as an empty
        /// string, not null.
        /// </summary>
        public string Title { get; init; } = "";
        public string Severity { get; init; } = "";
        public string Machines { get; init; } = "";
        public string EvidenceText { get; init; } = "";
        public string WhyItMatters { get; init; } = "";
        public string RecommendedAction { get; init; } = "";
        public string Confidence { get; init; } = "";
    }

    /// <summary>Shop board + selected machine analytics/detail, built off the UI thread.</summary>
    private sealed record ShopBoardData(
        ShopSnapshot Snap,
        IReadOnlyList<MachineRecord> AllMachines,
        string Mode,
        int DemoCount,
        int MachineCount,
        string CollectorStatus,
        CommandCenterSnapshot? Intel,
        PeriodAnalyticsSnapshot? Period,
        IReadOnlyList<MachineEventRecord>? DetailEvents,
        ViewPreferences Prefs,
        IReadOnlyList<AlertRecord>? Recent = null,
        long? DetailId = null)
    {
        /// <summary>Every machine, demo rows included, in id order.</summary>
        public static List<MachineRecord> LoadMachines(ShopService shop) => shop.Db.GetMachines();

        /// <summary>
        /// The board without analytics: the snapshot, the live machines for the machines grid, the
        /// mode and counts for the demo chrome, and the events already loaded for machine detailId.
        /// </summary>
        public static ShopBoardData BuildLight(ShopService shop, ViewPreferences prefs, List<MachineRecord> machines,
            long? detailId, IReadOnlyList<MachineEventRecord>? events) =>
            new(shop.GetShopSnapshot(), machines.Where(m => !m.IsDemo).ToList(), shop.ShopModeLabel,
                machines.Count(m => m.IsDemo), machines.Count, shop.Collector.Status, null, null,
                events, prefs, DetailId: detailId);

        /// <summary>The whole board: today's command center and period analytics, and the latest 200 alerts.</summary>
        public static ShopBoardData Build(ShopService shop, ViewPreferences prefs) =>
            BuildLight(shop, prefs, LoadMachines(shop), null, null) with
            {
                Intel = shop.GetCommandCenter(),
                Period = shop.GetPeriodAnalytics(DateRangePreset.Today),
                Recent = shop.Db.GetAlerts(200)
            };
    }

    /// <summary>One machine tile on the shop board.</summary>
    private sealed class MachineCardVm
    {
        /// <summary>
        /// Identifies the machine behind the tile; the four Visibility values below are set one for
        /// each of the optional text lines.
        /// </summary>
        public long Id { get; init; }
        public Visibility ProgramVisibility { get; init; }
        public Visibility UtilOeeVisibility { get; init; }
        public Visibility AlarmDtVisibility { get; init; }
        public Visibility ConnectivityVisibility { get; init; }
        public string Name { get; init; } = "";
        public string StateLabel { get; init; } = "";
        /// <summary>
        /// White is used when no StateBrush is given in the initializer.
        /// </summary>
        public Brush StateBrush { get; init; } = Brushes.White;
        public string Subtitle { get; init; } = "";
        public string ProgramLine { get; init; } = "";
        public string PartsCycleLine { get; init; } = "";
        public string UtilOeeLine { get; init; } = "";
        public string AlarmDtLine { get; init; } = "";
        public string ConnectivityLine { get; init; } = "";
    }
}
