/*
 * Tags a value's origin, from directly observed through inferred.
 */
namespace OBMETO.MachineMonitor.Core.Domain;

public enum DataProvenance
{
    Observed,
    Calculated,
    Configured,
    Estimated,
    Inferred
}
