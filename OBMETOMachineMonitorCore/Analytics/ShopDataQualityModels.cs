/*
 * Enumerations for choosing a reporting date range and for grading data quality and overall shop
 * health.
 */
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Analytics;

public enum DateRangePreset
{
    Today,
    Yesterday,
    ThisWeek,
    LastWeek,
    ThisMonth,
    LastMonth,
    Custom
}

public enum DataQualityGrade
{
    Excellent,
    Good,
    Limited,
    Insufficient
}

public enum ShopHealthStatus
{
    Healthy,
    Watch,
    NeedsAttention,
    InsufficientData
}
