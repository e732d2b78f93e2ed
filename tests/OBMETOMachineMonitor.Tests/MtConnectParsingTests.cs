/*
 * Tests cover parsing of MTConnect probe and current documents, and turning current values into a
 * MachineState. The probe declares one device with AVAILABILITY at device level and EXECUTION and
 * EMERGENCY_STOP under a controller component. Current fills those items and adds one condition
 * whose element name is the condition level. Parsed observations are reduced to a type-to-value
 * map by ObservationNormalizer, and StateMapper.Map chooses the state from that map plus the
 * connection flag.
 */
using OBMETO.MachineMonitor.Core.Collection;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Engines;
using OBMETO.MachineMonitor.Core.MtConnect;

namespace OBMETO.MachineMonitor.Tests;

public class MtConnectParsingTests
{
    private const string Probe = """
        <MTConnectDevices xmlns="urn:mtconnect.org:MTConnectDevices:1.7">
          <Header instanceId="7" version="1.7.0" />
          <Devices>
            <Device id="d1" name="VMC-1" uuid="u-1">
              <Description manufacturer="Acme" model="V5" />
              <DataItems><DataItem id="avail" type="AVAILABILITY" category="EVENT" /></DataItems>
              <Components><Controller id="c1" name="controller"><DataItems>
                <DataItem id="exec" type="EXECUTION" category="EVENT" />
                <DataItem id="estop" type="EMERGENCY_STOP" category="EVENT" />
              </DataItems></Controller></Components>
            </Device>
          </Devices>
        </MTConnectDevices>
        """;

    /// <summary>
    /// The cond parameter becomes the element name of the condition, such as Normal, Fault or
    /// Warning, so it sets the condition level.
    /// </summary>
    private static string Current(string avail, string exec, string estop, string cond) => $"""
        <MTConnectStreams xmlns="urn:mtconnect.org:MTConnectStreams:1.7">
          <Header instanceId="7" nextSequence="12" firstSequence="1" lastSequence="11" />
          <Streams><DeviceStream name="VMC-1">
            <ComponentStream component="Device"><Events><Availability dataItemId="avail" sequence="3">{avail}</Availability></Events></ComponentStream>
            <ComponentStream component="Controller">
              <Events>
                <Execution dataItemId="exec" sequence="9">{exec}</Execution>
                <EmergencyStop dataItemId="estop" sequence="10">{estop}</EmergencyStop>
              </Events>
              <Condition><{cond} dataItemId="logic" type="LOGIC_PROGRAM" sequence="11">Overtravel</{cond}></Condition>
            </ComponentStream>
          </DeviceStream></Streams>
        </MTConnectStreams>
        """;

    [Fact]
    public void Probe_gives_the_device_identity_and_its_data_items()
    {
        var r = MtConnectXmlParser.ParseProbe("http://127.0.0.1:5000", Probe);
        Assert.True(r.Success);
        var d = Assert.Single(r.Devices);
        Assert.Equal(("VMC-1", "u-1", "Acme", "V5"), (d.Name, d.Uuid, d.Manufacturer, d.Model));
        Assert.Equal(new[] { "AVAILABILITY", "EXECUTION", "EMERGENCY_STOP" }, d.DataItems.Select(i => i.Type));
        // The EXECUTION item takes its component from the enclosing controller's name attribute.
        Assert.Equal("controller", d.DataItems[1].Component);
        Assert.Equal("7", r.AgentInstanceId);
    }

    [Fact]
    public void Probe_error_documents_and_broken_xml_are_failures()
    {
        // An MTConnectError document fails, and the first error text becomes Error.
        var err = MtConnectXmlParser.ParseProbe("e", "<MTConnectError><Errors><Error>No device</Error></Errors></MTConnectError>");
        Assert.False(err.Success);
        Assert.Equal("No device", err.Error);
        Assert.False(MtConnectXmlParser.ParseProbe("e", "<html><body>").Success);
        Assert.False(MtConnectXmlParser.ParseCurrent("e", "not xml").Success);
    }

    /// <summary>
    /// Running needs availability, ACTIVE, ARMED and no fault. READY gives Idle. TRIGGERED or Fault
    /// gives Alarm, while Warning does not. Unavailable or disconnected gives Offline even when
    /// executing.
    /// </summary>
    [Theory]
    [InlineData("AVAILABLE", "ACTIVE", "ARMED", "Normal", true, MachineState.Running)]
    [InlineData("AVAILABLE", "READY", "ARMED", "Normal", true, MachineState.Idle)]
    [InlineData("AVAILABLE", "ACTIVE", "TRIGGERED", "Normal", true, MachineState.Alarm)]
    [InlineData("AVAILABLE", "ACTIVE", "ARMED", "Fault", true, MachineState.Alarm)]
    [InlineData("AVAILABLE", "ACTIVE", "ARMED", "Warning", true, MachineState.Running)]
    [InlineData("UNAVAILABLE", "ACTIVE", "ARMED", "Normal", true, MachineState.Offline)]
    [InlineData("AVAILABLE", "ACTIVE", "ARMED", "Normal", false, MachineState.Offline)]
    public void Current_values_map_to_a_machine_state(string avail, string exec, string estop, string cond, bool connected, MachineState expected)
    {
        var cur = MtConnectXmlParser.ParseCurrent("e", Current(avail, exec, estop, cond));
        Assert.True(cur.Success);
        // NextSequence is taken from the header as a string.
        Assert.Equal("12", cur.NextSequence);
        var map = ObservationNormalizer.ToTypeMap(cur.Observations);
        Assert.Equal(exec, map["EXECUTION"]);
        Assert.Equal(estop, map["EMERGENCY_STOP"]);
        Assert.Equal(expected, StateMapper.Map(map, connected));
    }

    [Fact]
    public void The_highest_sequence_wins_when_components_report_the_same_type()
    {
        // Sequence 40 beats 7 although "7" sorts after "40" as text, so the comparison must be
        // numeric, not ordinal.
        var map = ObservationNormalizer.ToTypeMap(new[]
        {
            new MtConnectObservation { DataItemId = "path1_exec", Type = "EXECUTION", Sequence = "40", Value = "ACTIVE" },
            new MtConnectObservation { DataItemId = "path2_exec", Type = "EXECUTION", Sequence = "7", Value = "READY" },
        });
        Assert.Equal("ACTIVE", map["EXECUTION"]);
    }
}
