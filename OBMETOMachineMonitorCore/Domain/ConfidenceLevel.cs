/*
 * Ordered from High to Low, so High has underlying value zero.
 */
namespace OBMETO.MachineMonitor.Core.Domain;

public enum ConfidenceLevel
{
    High,
    Medium,
    Low
}
