/*
 * Condenses machines, issues and the date range into one grade plus up to ten distinct readable
 * reasons. Reasons come from missing inputs, a short window, the first six issues and a count of
 * urgent issues. The grade is the first matching rung, from Insufficient down to Excellent.
 */
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Analytics;

public static class DataQualitySummaryEvaluator
{
    public static DataQualitySummary Evaluate(
        IReadOnlyList<MachineRecord> machines,
        IReadOnlyList<DataQualityIssue> issues,
        AnalyticsDateRange range,
        bool qualityDataAvailable,
        bool shiftConfigurationPresent,
        int machinesWithEvents)
    {
        var reasons = new List<string>();
        var hours = range.Duration.TotalHours;

        if (machines.Count == 0)
            reasons.Add("No machines in the active shop mode.");
        if (machinesWithEvents == 0)
            reasons.Add("Missing machine event data for the selected period.");
        if (!qualityDataAvailable)
            reasons.Add("Missing quality/reject data — Quality component unavailable.");
        if (hours < 4)
            reasons.Add("Short observation period (< 4 hours).");
        if (!shiftConfigurationPresent)
            reasons.Add("Missing shift configuration for shift comparisons.");

        // Only the first six issues are quoted. Together with the five general reasons and the
        // urgent count, this can reach 12 lines before the cap of ten applies.
        foreach (var issue in issues.Take(6))
            reasons.Add($"{issue.MachineName}: {issue.Message}");

        // An issue counts as urgent when its kind contains OFFLINE or STALE, or its message
        // mentions disconnect, all matched case-insensitively.
        var urgent = issues.Count(i => i.Kind.Contains("OFFLINE", StringComparison.OrdinalIgnoreCase) ||
                                       i.Kind.Contains("STALE", StringComparison.OrdinalIgnoreCase) ||
                                       i.Message.Contains("disconnect", StringComparison.OrdinalIgnoreCase));
        if (urgent > 0)
            reasons.Add($"{urgent} disconnected/stale machine signal(s).");

        DataQualityGrade grade;
        if (machines.Count == 0 || machinesWithEvents == 0 || hours < 1)
            grade = DataQualityGrade.Insufficient;
        else if (issues.Count >= 4 || machinesWithEvents < Math.Max(1, machines.Count / 2) || hours < 8)
            grade = DataQualityGrade.Limited;
        else if (issues.Count >= 1 || !qualityDataAvailable || !shiftConfigurationPresent)
            grade = DataQualityGrade.Good;
        else
            grade = DataQualityGrade.Excellent;

        return new DataQualitySummary
        {
            Grade = grade,
            Label = grade.ToString(),
            Reasons = reasons.Distinct().Take(10).ToList(),
            MachineIssueCount = issues.Count,
            QualityDataAvailable = qualityDataAvailable,
            ShiftConfigurationPresent = shiftConfigurationPresent
        };
    }
}
