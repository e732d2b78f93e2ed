/*
 * Decides whether moving to a plan with a lower machine cap is allowed and builds the message that
 * says how many machines to disconnect first.
 */
namespace OBMETO.MachineMonitor.Core.Licensing;

/// <summary>Prevents silent data loss when downgrading machine count.</summary>
public static class PlanDowngradePolicy
{
    /// <summary>
    /// Equal counts pass: 5 machines fit a limit of 5, while 6 do not.
    /// </summary>
    public static bool CanDowngrade(int currentMachineCount, int targetMachineLimit) =>
        currentMachineCount <= targetMachineLimit;

    public static string BlockedMessage(int currentMachineCount, int targetMachineLimit)
    {
        // The allowed case also returns text, so callers can show the result without checking
        // first.
        if (CanDowngrade(currentMachineCount, targetMachineLimit))
            return "Downgrade allowed for current machine count.";
        // For example, 7 machines against a limit of 5 asks the user to disconnect 2.
        var over = currentMachineCount - targetMachineLimit;
        return
            $"Your current installation has {currentMachineCount} machines. " +
            $"The selected plan allows {targetMachineLimit}. " +
            $"Disconnect {over} machines before downgrading.";
    }
}
