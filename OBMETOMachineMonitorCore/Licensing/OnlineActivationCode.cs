/*
 * Outcome codes for an online license activation attempt, with Success as zero.
 */
namespace OBMETO.MachineMonitor.Core.Licensing;

public enum OnlineActivationCode
{
    Success,
    PaymentRequired,
    EntitlementPending,
    PastDue,
    Revoked,
    NotFound,
    NetworkError,
    InvalidResponse,
    LocalActivateFailed
}
