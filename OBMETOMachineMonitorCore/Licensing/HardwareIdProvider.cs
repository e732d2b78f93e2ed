/*
 * Derives a short computer identifier by hashing the machine name together with the first usable
 * network adapter's physical address. GetPrimaryMac supplies that address, or null, in which case
 * a fixed placeholder is hashed instead.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace OBMETO.MachineMonitor.Core.Licensing;

/// <summary>Stable product activation id for this computer.</summary>
public static class HardwareIdProvider
{
    public static string GetHardwareId()
    {
        var machine = Environment.MachineName.Trim().ToUpperInvariant();
        var mac = GetPrimaryMac() ?? "NOMAC";
        var raw = $"{machine}|{mac}|OBMETO-MM";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // Keeps the first 8 hash bytes, which gives 16 hex characters split into four groups of
        // four.
        var hex = Convert.ToHexString(hash.AsSpan(0, 8));
        return $"{hex[..4]}-{hex[4..8]}-{hex[8..12]}-{hex[12..16]}";
    }

    private static string? GetPrimaryMac()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Down, loopback and tunnel adapters are skipped, so the result follows the
                // enumeration order of the remaining adapters.
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    continue;
                var bytes = nic.GetPhysicalAddress().GetAddressBytes();
                if (bytes.Length > 0)
                    return Convert.ToHexString(bytes);
            }
        }
        catch
        {
            // ignore
        }

        return null;
    }
}
