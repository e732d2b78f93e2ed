/*
 * Parses MTConnect agent XML into result objects. ParseProbe reads a device description into
 * devices and their data items, with ParseDevice building each device, and ParseCurrent flattens a
 * streams document into observations, with GuessCategory classifying each one. Both public methods
 * catch every exception and return a failed result that carries the message and raw XML, so
 * callers check Success instead of handling errors. Elements are matched largely by local name, so
 * agents with unexpected or missing namespaces still parse.
 */
using System.Xml.Linq;

namespace OBMETO.MachineMonitor.Core.MtConnect;

public static class MtConnectXmlParser
{
    /// <summary>
    /// Tried in this order, with XNamespace.None last to cover documents that have no namespace.
    /// </summary>
    private static readonly XNamespace[] DeviceNamespaces =
    {
        "urn:mtconnect.org:MTConnectDevices:1.3",
        "urn:mtconnect.org:MTConnectDevices:1.4",
        "urn:mtconnect.org:MTConnectDevices:1.5",
        "urn:mtconnect.org:MTConnectDevices:1.6",
        "urn:mtconnect.org:MTConnectDevices:1.7",
        "urn:mtconnect.org:MTConnectDevices:1.8",
        "urn:mtconnect.org:MTConnectDevices:2.0",
        "urn:mtconnect.org:MTConnectDevices:2.1",
        "urn:mtconnect.org:MTConnectDevices:2.2",
        XNamespace.None
    };

    public static MtConnectProbeResult ParseProbe(string endpoint, string xml)
    {
        try
        {
            var doc = XDocument.Parse(xml);
            var root = doc.Root ?? throw new InvalidOperationException("Empty XML document.");

            // An agent error document, whose root name contains Error, becomes a failure whose
            // message is all of the root's text.
            if (root.Name.LocalName.Contains("Error", StringComparison.OrdinalIgnoreCase))
            {
                return new MtConnectProbeResult
                {
                    Endpoint = endpoint,
                    Success = false,
                    Error = root.Value.Trim(),
                    RawXml = xml
                };
            }

            var header = root.Elements()
                .FirstOrDefault(e => e.Name.LocalName == "Header");

            var devices = new List<MtConnectDeviceInfo>();
            foreach (var ns in DeviceNamespaces)
            {
                foreach (var deviceEl in root.Descendants(ns + "Device"))
                    devices.Add(ParseDevice(deviceEl, ns));
                // Stops at the first namespace that yields any Device, so devices from different
                // namespaces in one document are never mixed.
                if (devices.Count > 0) break;
            }

            // Fallback: handle implementations that ignore namespaces
            if (devices.Count == 0)
            {
                // Matches Device by local name in any namespace, such as a version missing from
                // the list, and passes each element's own namespace on to ParseDevice.
                foreach (var deviceEl in root.Descendants().Where(e => e.Name.LocalName == "Device"))
                    devices.Add(ParseDevice(deviceEl, deviceEl.Name.Namespace));
            }

            // Success is also true when the root name mentions MTConnect, so a device-less
            // MTConnect document succeeds while still carrying the no-device Error text. Version
            // falls back to the sender attribute when version is missing.
            return new MtConnectProbeResult
            {
                Endpoint = endpoint,
                Success = devices.Count > 0 ||
                          root.Name.LocalName.Contains("MTConnect", StringComparison.OrdinalIgnoreCase),
                AgentInstanceId = header?.Attribute("instanceId")?.Value,
                Version = header?.Attribute("version")?.Value ?? header?.Attribute("sender")?.Value,
                RawXml = xml,
                Devices = devices,
                Error = devices.Count == 0 ? "Parsed XML but found no Device elements." : null
            };
        }
        catch (Exception ex)
        {
            return new MtConnectProbeResult
            {
                Endpoint = endpoint,
                Success = false,
                Error = ex.Message,
                RawXml = xml
            };
        }
    }

    public static MtConnectCurrentResult ParseCurrent(string endpoint, string xml)
    {
        try
        {
            var doc = XDocument.Parse(xml);
            var root = doc.Root ?? throw new InvalidOperationException("Empty XML document.");

            var header = root.Elements().FirstOrDefault(e => e.Name.LocalName == "Header");
            var observations = new List<MtConnectObservation>();

            // Every element at any depth with a non-empty dataItemId becomes an observation; the
            // container names listed below are skipped even if they carry one.
            foreach (var element in root.Descendants())
            {
                // Skip container nodes; look for leaf value nodes carrying dataItemId
                var dataItemId = element.Attribute("dataItemId")?.Value;
                if (string.IsNullOrEmpty(dataItemId)) continue;
                var localName = element.Name.LocalName;
                if (localName == "Header" || localName == "Events" || localName == "MTConnectStreams" || localName == "Streams" || localName == "Samples" ||
                    localName == "DeviceStream" || localName == "ComponentStream" || localName == "Conditions") continue;
                // Category comes from the parent element's name, so the same element is classified
                // by where it sits.
                var category = GuessCategory(element.Parent?.Name.LocalName);

                observations.Add(new MtConnectObservation
                {
                    DataItemId = dataItemId,
                    Name = element.Attribute("name")?.Value,
                    // Stream elements name the type in PascalCase (EmergencyStop = EMERGENCY_STOP).
                    Type = element.Attribute("type")?.Value ?? System.Text.RegularExpressions.Regex.Replace(localName, "(?<=[a-z0-9])(?=[A-Z])", "_").ToUpperInvariant(),
                    Category = category,
                    Timestamp = element.Attribute("timestamp")?.Value,
                    Sequence = element.Attribute("sequence")?.Value,
                    // A condition's level (Normal, Warning, Fault, Unavailable) is its element name;
                    // its text is only the message.
                    Value = category == "CONDITION" ? localName.ToUpperInvariant() : element.Value.Trim()
                });
            }

            // Success is true whenever the XML parses, even with no observations; the header's
            // sequence values are kept as strings.
            return new MtConnectCurrentResult
            {
                Endpoint = endpoint,
                Success = true,
                NextSequence = header?.Attribute("nextSequence")?.Value,
                InstanceId = header?.Attribute("instanceId")?.Value,
                FirstSequence = header?.Attribute("firstSequence")?.Value,
                LastSequence = header?.Attribute("lastSequence")?.Value,
                RawXml = xml,
                Observations = observations
            };
        }
        catch (Exception ex)
        {
            return new MtConnectCurrentResult
            {
                Endpoint = endpoint,
                Success = false,
                Error = ex.Message,
                RawXml = xml
            };
        }
    }

    private static MtConnectDeviceInfo ParseDevice(XElement device, XNamespace ns)
    {
        var items = new List<MtConnectDataItem>();
        // Collects DataItem elements at any depth under the device, matched by local name.
        foreach (var di in device.Descendants().Where(e => e.Name.LocalName == "DataItem"))
        {
            // The nearest ancestor with one of these names supplies the component name. If that
            // ancestor has no name attribute the result is null, even when a farther ancestor such
            // as Device has one, and the fallback below is used.
            var component = di.Ancestors()
                .FirstOrDefault(a => a.Name.LocalName is "Components" or "Controller" or "Device" or "Rotary" or "Linear" or "Axes" or "Path" or "Door" or "Systems")
                ?.Attribute("name")?.Value;

            if (component == null)
            {
                // Fall back to the enclosing component node name
                component = di.Parent?.Parent?.Attribute("name")?.Value;
            }

            items.Add(new MtConnectDataItem
            {
                Id = di.Attribute("id")?.Value ?? "",
                Name = di.Attribute("name")?.Value,
                Type = di.Attribute("type")?.Value ?? "",
                Category = di.Attribute("category")?.Value,
                SubType = di.Attribute("subType")?.Value,
                Units = di.Attribute("units")?.Value,
                Component = component
            });
        }

        // Description is looked up first as a direct child in the device's namespace, then as any
        // descendant by local name. A nested component's Description can therefore supply
        // manufacturer, model or serial number when the device has none of its own.
        return new MtConnectDeviceInfo
        {
            Name = device.Attribute("name")?.Value,
            Uuid = device.Attribute("uuid")?.Value,
            Manufacturer = device.Element(ns + "Description")?.Attribute("manufacturer")?.Value
                           ?? device.Descendants().FirstOrDefault(e => e.Name.LocalName == "Description")?.Attribute("manufacturer")?.Value,
            Model = device.Element(ns + "Description")?.Attribute("model")?.Value
                    ?? device.Descendants().FirstOrDefault(e => e.Name.LocalName == "Description")?.Attribute("model")?.Value,
            SerialNumber = device.Element(ns + "Description")?.Attribute("serialNumber")?.Value
                           ?? device.Descendants().FirstOrDefault(e => e.Name.LocalName == "Description")?.Attribute("serialNumber")?.Value,
            DataItems = items
        };
    }

    /// <summary>
    /// Any parent other than these gives a null category. Streams hold conditions in Condition.
    /// </summary>
    private static string? GuessCategory(string? parentLocalName) => parentLocalName switch
    {
        "Samples" => "SAMPLE",
        "Events" => "EVENT",
        "Condition" or "Conditions" => "CONDITION",
        _ => null
    };
}
