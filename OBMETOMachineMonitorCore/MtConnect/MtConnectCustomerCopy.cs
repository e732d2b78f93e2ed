/*
 * Customer-facing text for connecting to MTConnect endpoints: a requirement summary, a connection
 * intro, notes on ports and LAN scanning, and three headline-and-guidance pairs. The pairs cover
 * three probe outcomes: no endpoint reached, an endpoint that answered without a recognizable
 * device, and a connection that is ready.
 */
namespace OBMETO.MachineMonitor.Core.MtConnect;

/// <summary>
/// Customer-facing product copy for MTConnect connection + discovery.
/// </summary>
public static class MtConnectCustomerCopy
{
    public const string ShortRequirement =
        "OBMETO Machine Monitor reads supported CNC machine data through MTConnect. "
        + "Your machine must provide an accessible MTConnect Agent or compatible MTConnect endpoint.";

    /// <summary>
    /// The lines are joined with newline characters, so each requirement appears on its own line
    /// wherever the UI keeps line breaks.
    /// </summary>
    public const string ConnectIntro =
        "OBMETO Machine Monitor reads machine data through MTConnect.\n"
        + "You'll need an accessible MTConnect endpoint on your shop network.\n"
        + "You may need: IP address, Port, and Path.\n"
        + "Depending on your CNC/controller, an MTConnect Agent, adapter, or machine-side configuration may be required.\n"
        + "OBMETO is read-only — it does not modify CNC controller settings.";

    /// <summary>
    /// Names port 5000 only as a common choice and leaves the actual port to the shop's
    /// configuration.
    /// </summary>
    public const string PortNote =
        "Many MTConnect installations use port 5000, but the correct port depends on the shop's configuration.";

    /// <summary>
    /// Reminds users they can still enter the IP address, port and path by hand when a scan misses
    /// a machine.
    /// </summary>
    public const string ScanNote =
        "Scan LAN performs a read-only local probe for MTConnect endpoints on the selected network. "
        + "It may not find every CNC. You can always enter the endpoint IP, port, and path manually.";

    public const string HeadlineNoEndpoint = "No MTConnect Endpoint Found";
    public const string HeadlineRespondedNoDevice = "MTConnect Endpoint Responded";
    public const string HeadlineReady = "MTConnect Connection Ready";

    /// <summary>
    /// After the newlines, each checklist line starts with a hyphen, which forms a plain-text list
    /// with no markup.
    /// </summary>
    public const string GuidanceNoEndpoint =
        "OBMETO could not connect to an MTConnect endpoint at the address provided.\n"
        + "Check:\n"
        + "- IP address\n"
        + "- Port\n"
        + "- Path\n"
        + "- Network connectivity\n"
        + "- Firewall rules\n"
        + "- MTConnect Agent availability\n"
        + "- Machine-side configuration\n"
        + "OBMETO does not modify CNC controller settings.";

    /// <summary>
    /// Used when the endpoint answered but no supported device was found in the data it returned.
    /// </summary>
    public const string GuidanceRespondedNoDevice =
        "The endpoint responded, but OBMETO could not identify a supported machine/device in the returned data.\n"
        + "Check the MTConnect configuration and available device/data items.";

    public const string GuidanceReady =
        "OBMETO successfully reached the MTConnect endpoint and found machine data. "
        + "Review the device details below, then Add Machine if this is the correct endpoint.";

    public const string NeedHelp =
        "Need help connecting? OBMETO includes connection diagnostics for common MTConnect/network issues. "
        + "For machine-side configuration or controller changes, your CNC service provider, controls integrator, "
        + "or qualified shop IT/automation personnel may need to assist.";
}
