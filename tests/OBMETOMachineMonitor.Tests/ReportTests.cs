using OBMETO.MachineMonitor.Core.Analytics;
using OBMETO.MachineMonitor.Core.Collection;
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Engines;
using OBMETO.MachineMonitor.Core.Reporting;
using UglyToad.PdfPig;
using Xunit;

namespace OBMETO.MachineMonitor.Tests;

public sealed class ReportTests : IDisposable
{
    private readonly string _path = TestSupport.TempPath();
    private readonly string _dir = TestSupport.TempPath("");
    private readonly MonitorDatabase _db;

    public ReportTests() => _db = new MonitorDatabase(_path);

    public void Dispose()
    {
        _db.Dispose();
        foreach (var suffix in new[] { "", "-wal", "-shm" })
            File.Delete(_path + suffix);
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private PeriodAnalyticsSnapshot Snapshot(bool demo = true)
    {
        if (demo) DemoShopBootstrapper.StartDemoShop(_db, 10);
        var oee = new OeeEngine(_db);
        return new PeriodAnalyticsService(_db, oee, new AnalyticsOrchestrator(_db, oee)).Build(PeriodAnalyticsTests.LastHours(8));
    }

    private static string PdfText(string path)
    {
        using var pdf = PdfDocument.Open(path);
        return string.Join("\n", pdf.GetPages().Select(p => p.Text));
    }

    [Fact]
    public void PreviewHasSectionsOrTheInsufficientMessage()
    {
        var empty = ReportBuilder.Build(Snapshot(demo: false), ReportKind.Executive, null);
        Assert.True(empty.InsufficientData);
        Assert.Equal("No machines in the active shop mode.", Assert.Single(empty.Sections).Summary);

        var doc = ReportBuilder.Build(Snapshot(), ReportKind.Executive, null);
        Assert.False(doc.InsufficientData);
        Assert.Equal("DEMO", doc.ModeLabel);
        Assert.Contains(doc.Sections, s => s.Title == "Machine performance" && s.Tables[0].Rows.Count == 4);
    }

    [Fact]
    public void CsvExportNamesTheDemoMachines()
    {
        var path = new ReportExporter(_db).ExportPeriodCsv(Snapshot(), ReportKind.Executive, _dir);
        var lines = File.ReadAllLines(path);
        foreach (var name in new[] { "Mazak #1", "Mazak #2", "Mazak #3", "Mazak #4" })
            Assert.Contains(lines, l => l.StartsWith(name + ","));

        // A path separator in a machine name stays out of the events file's path.
        var cell = _db.AddMachine(new MachineRecord { Name = "Cell 1/2", IpAddress = "127.0.0.1" });
        Assert.Equal(_dir, Path.GetDirectoryName(new ReportExporter(_db).ExportEventsCsv(cell, _dir)));
    }

    [Fact]
    public void PdfExportWritesEveryReportKindAsReadableText()
    {
        var snap = Snapshot();
        var exporter = new PdfReportExporter();
        foreach (var kind in Enum.GetValues<ReportKind>())
        {
            var doc = ReportBuilder.Build(snap, kind, null);
            var path = exporter.Export(doc, Path.Combine(_dir, kind.ToString()));
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 4));
            Assert.StartsWith($"obmeto-period-{kind.ToString().ToLowerInvariant()}-", Path.GetFileName(path));
            var text = PdfText(path);
            Assert.Contains(doc.Title, text);
            Assert.Contains(doc.Footer, text);
            if (kind == ReportKind.Executive) Assert.Contains("Mazak #1", text);
        }
    }

    [Fact]
    public void PdfExportWrapsLongTextOntoNewPages()
    {
        var longLine = string.Join(" ", Enumerable.Range(0, 60).Select(i => $"word{i}"));
        var doc = new ReportDocument
        {
            Title = "Long report",
            Sections = [new ReportSection { Title = "Many", Bullets = Enumerable.Range(0, 80).Select(i => $"bullet {i} ≈ ≥ → {longLine}").ToList() }],
        };
        var path = new PdfReportExporter().Export(doc, _dir);

        using var pdf = PdfDocument.Open(path);
        Assert.True(pdf.NumberOfPages > 3);
        var text = PdfText(path);
        Assert.Contains("bullet 79 ~ >= -> word0", text);
        Assert.Contains("word59", pdf.GetPage(pdf.NumberOfPages).Text);
        Assert.All(pdf.GetPages(), p => Assert.All(p.Letters, l => Assert.InRange(l.GlyphRectangle.Right, 0, p.Width)));
    }

    [Fact]
    public async Task DailyScheduleIsDueOncePerDayAndDeliversOnlyWhenPossible()
    {
        var delivered = 0;
        var canDeliver = false;
        var schedules = new ReportScheduleService(_db, () => canDeliver, (_, _, _) =>
        {
            delivered++;
            return delivered == 1 ? Task.CompletedTask : throw new InvalidOperationException("SMTP refused");
        });
        var saved = schedules.SaveSchedule(new ReportSchedule { Kind = ReportKind.Downtime, Cadence = ReportScheduleCadence.Daily, Enabled = true });
        schedules.SaveSchedule(new ReportSchedule { Kind = ReportKind.Oee, Cadence = ReportScheduleCadence.Monthly, Enabled = false });
        var now = DateTimeOffset.Now;

        Assert.Equal(saved.Id, Assert.Single(schedules.DueSchedules(now)).Id);
        schedules.MarkRan(saved.Id);
        Assert.Empty(schedules.DueSchedules(now));
        Assert.Equal(saved.Id, Assert.Single(schedules.DueSchedules(now.AddDays(1))).Id);

        var doc = new ReportDocument { Title = "Downtime Report" };
        var (ok, note) = await schedules.TryDeliverAsync(saved, doc, CancellationToken.None);
        Assert.False(ok);
        Assert.False(string.IsNullOrWhiteSpace(note));
        Assert.Equal(0, delivered);

        canDeliver = true;
        Assert.True((await schedules.TryDeliverAsync(saved, doc, CancellationToken.None)).Ok);
        var failed = await schedules.TryDeliverAsync(saved, doc, CancellationToken.None);
        Assert.False(failed.Ok);
        Assert.Contains("SMTP refused", failed.Note);
    }

    [Fact]
    public void PreferencesRoundTripThroughSettingsOrFile()
    {
        var prefs = new ReportPreferences { DefaultDateRangePreset = DateRangePreset.LastWeek, LastReportKind = ReportKind.Downtime, DefaultMachineId = 3, PreferredCadence = ReportScheduleCadence.Monthly };
        foreach (var store in new[] { new ReportPreferencesStore(_db, _dir), new ReportPreferencesStore(null, _dir) })
        {
            Assert.Equal(ReportKind.Executive, store.Load().LastReportKind);
            store.Save(prefs);
            var loaded = store.Load();
            Assert.Equal(DateRangePreset.LastWeek, loaded.DefaultDateRangePreset);
            Assert.Equal(ReportKind.Downtime, loaded.LastReportKind);
            Assert.Equal(3, loaded.DefaultMachineId);
            Assert.Equal(ReportScheduleCadence.Monthly, loaded.PreferredCadence);
        }
    }
}
