/*
 * Bit flags for licensed features; Standard is 1|2|4|8 = 15, and Pro and All are 15|16 = 31.
 */
namespace OBMETO.MachineMonitor.Core.Licensing;

[Flags]
public enum LicenseFeatures
{
    None = 0,
    Discovery = 1,
    Collect = 2,
    Oee = 4,
    Reports = 8,
    Intelligence = 16,
    Standard = Discovery | Collect | Oee | Reports,
    Pro = Standard | Intelligence,
    All = Pro
}
