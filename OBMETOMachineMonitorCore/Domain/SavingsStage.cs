namespace OBMETO.MachineMonitor.Core.Domain;

/// <summary>
/// Ladder of an improvement opportunity from "found it" to "measured + verified savings".
/// </summary>
public enum SavingsStage
{
    /// <summary>OBMETO detected the loss in live data.</summary>
    Identified,
    /// <summary>A specific change has been recommended.</summary>
    Proposed,
    /// <summary>The shop has applied the change on the floor.</summary>
    Implemented,
    /// <summary>OBMETO is measuring before/after to confirm the gain.</summary>
    Measured,
    /// <summary>Counts as verified savings.</summary>
    Verified
}
