/*
 * Holds the current user and raises Changed after every sign-in or sign-out, so subscribers can
 * re-read the derived properties.
 */
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Services;

public sealed class AuthSession
{
    public AppUser? User { get; private set; }
    public bool IsAuthenticated => User is not null;
    public string DisplayName => User?.DisplayName ?? "Guest";
    public string Role => User?.Role ?? "";

    public event Action? Changed;

    public void SignIn(AppUser user)
    {
        User = user;
        Changed?.Invoke();
    }

    public void SignOut()
    {
        User = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Roles must match these exact strings, case included, and any other role gets neither
    /// permission.
    /// </summary>
    public bool CanOperate => IsAuthenticated && User!.Role is "Operator" or "Supervisor" or "Admin";
    public bool CanAdmin   => IsAuthenticated && User!.Role is "Admin" or "Supervisor";
}
