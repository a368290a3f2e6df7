/*
 * Checks port statistics and SCM cmdlets against the counters, port properties and SCM entries of
 * host.json, each found by PhyPortHandle. Most checks run the same command with each suffix in
 * Ways, and each way must return exactly one object. Values are compared as strings on both sides.
 * Reset tests first confirm that the model holds a nonzero counter, then reset it and read back
 * zeros through every way. Setter tests read the profile back through the same way, and the
 * activation test sets a fixed level at the end.
 */
using System.Management.Automation;
using System.Text.Json.Nodes;
using Xunit;

namespace GarsaRel.Tests;

/// <summary>Port statistics and port SCM cmdlets, each run the three ways.</summary>
[Collection("FcHost")]
public sealed class PortStatisticsTests(HostFixture host)
{
    static readonly string[] Ways = { "", " -CimSession $s", " -ComputerName 127.0.0.1 -Credential $cred" };

    /// <summary>
    /// The six firmware counters that a firmware statistics reset must bring to zero.
    /// </summary>
    static readonly string[] FWCounters = { "LinkFailureCount", "LossOfSyncCount", "LossOfSignalCount", "PrimitiveSeqProtocolErrorCount", "InvalidTransmissionWordCount", "InvalidCRCCount" };

    /// <summary>
    /// Returns the first entry whose PhyPortHandle, read as a number, equals port; First throws if
    /// none matches, so a wrong handle fails the test.
    /// </summary>
    JsonNode Find(JsonNode list, ulong port) => list.AsArray().First(i => (ulong)i["PhyPortHandle"] == port);
    JsonNode Stats(ulong port) => Find(host.Model["Classes"]["MiviBexFC_Port_Stats"]["Instances"], port);
    JsonNode Port(ulong port) => Find(host.Model["Classes"]["MiviBexFC_Port"]["Instances"], port);
    /// <summary>
    /// SCM data sits in the top-level PortUSCM list of host.json, not under Classes.
    /// </summary>
    JsonNode Scm(ulong port) => Find(host.Model["PortUSCM"], port);

    /// <summary>
    /// Together with ToString on JSON numbers this lets counts meet as text: a JSON 12 and a uint
    /// 12 both become "12".
    /// </summary>
    static string Value(PSObject o, string name) => Convert.ToString(o.Properties[name].Value);

    /// <summary>Runs a command the three ways; each way gives one object, which is checked.</summary>
    void Each(string command, Action<PSObject> check)
    {
        // Assert.Single fails if a way returns no object or more than one.
        foreach (var way in Ways) check(Assert.Single(host.Run(command + way)));
    }

    /// <summary>Runs a command whose terminating error must end the script, so that Run throws it.</summary>
    void Throws(string command, string message)
        => Assert.Contains(message, Assert.ThrowsAny<RuntimeException>(() => host.Run(command)).Message);

    /// <summary>
    /// Compares the raw ReturnValue with uint 0 rather than its string form.
    /// </summary>
    static void Succeeded(PSObject o) => Assert.Equal(0u, o.Properties["ReturnValue"].Value);

    [Fact]
    public void GetPortStatsGivesTheCountersOfTheModel()
        => Each("Get-MRVLFCPortStats -PhyPortHandle 2002", o =>
        {
            foreach (var name in new[] { "IOCount", "MegabyteCount", "InterruptCount", "InvalidCRCCount" })
                Assert.Equal(Stats(2002)[name].ToString(), Value(o, name));
        });

    [Fact]
    public void GetPortFWStatsGivesTheFirmwareCountersOfThePort()
        => Each("Get-MRVLFCPortFWStats -HostHandle 1 -PhyPortHandle 2002", o =>
        {
            // The port name comes from the port class and the counters from the statistics class,
            // so the cmdlet must join both by handle.
            Assert.Equal((string)Port(2002)["PortName"], Value(o, "PortName"));
            Assert.Equal(Stats(2002)["InvalidTransmissionWordCount"].ToString(), Value(o, "InvalidTransmissionWordCount"));
            Assert.Equal(Stats(2002)["LossOfSyncCount"].ToString(), Value(o, "LossOfSyncCount"));
        });

    /// <summary>
    /// Host handle 1 given twice with two ports must give two objects, one per port, in the order
    /// requested.
    /// </summary>
    [Fact]
    public void GetPortFWStatsGivesEachPortOnceWhenTheHostHandleRepeats()
        => Assert.Equal(new[] { (string)Port(2001)["PortName"], (string)Port(2002)["PortName"] },
            host.Run("Get-MRVLFCPortFWStats -HostHandle 1,1 -PhyPortHandle 2001,2002").Select(o => Value(o, "PortName")));

    [Fact]
    public void GetPortDriverStatsGivesTheDriverCountersOfThePort()
        => Each("Get-MRVLFCPortDriverStats -HostHandle 1 -PhyPortHandle 2001", o =>
        {
            Assert.Equal((string)Port(2001)["PortID"], Value(o, "PortID"));
            Assert.Equal(Stats(2001)["IOCount"].ToString(), Value(o, "IOCount"));
            Assert.Equal(Stats(2001)["MegabyteCount"].ToString(), Value(o, "MegabyteCount"));
        });

    [Fact]
    public void GetPortDriverStatsGivesEachRequestedPairOnceFromItsOwnSession()
    {
        var rows = host.Run("$localhost = ([type]'Microsoft.Management.Infrastructure.CimSession, CimStandIn')::Create('localhost')\n"
            + "Get-MRVLFCPortDriverStats -HostHandle 1,1 -PhyPortHandle 2001,2002 -CimSession $s,$localhost");
        Assert.Equal(new[] { $"{Port(2001)["PortName"]} 127.0.0.1", $"{Port(2002)["PortName"]} localhost" },
            rows.Select(o => Value(o, "PortName") + " " + Value(o, "PSComputerName")));
    }

    [Fact]
    public void ResetPortFWStatsZeroesTheFirmwareCounters()
    {
        // Guards the test: a counter already at 0 in host.json could not show the reset.
        Assert.NotEqual("0", Stats(2003)["LinkFailureCount"].ToString());
        foreach (var way in Ways)
        {
            Succeeded(Assert.Single(host.Run("Reset-MRVLFCPortFWStats -HostHandle 1 -PhyPortHandle 2003" + way)));
            var stats = Assert.Single(host.Run("Get-MRVLFCPortFWStats -HostHandle 1 -PhyPortHandle 2003" + way));
            Assert.All(FWCounters, name => Assert.Equal("0", Value(stats, name)));
        }
    }

    [Fact]
    public void GetPortSCMCheckGivesThePortStateAndItsEventCounts()
        => Each("Get-MRVLFCPortSCMCheck -HostHandle 1 -PhyPortHandle 2001", o =>
        {
            Succeeded(o);
            Assert.Equal((string)Port(2001)["HBAStatus"], Value(o, "HBAStatus"));
            Assert.Equal((string)Scm(2001)["IOThrottling"], Value(o, "IOThrottling"));
            // Sums every Stats entry whose key starts with Delivery; two such entries of 3 and 4
            // would give 7.
            long delivery = Scm(2001)["Stats"].AsObject().Where(s => s.Key.StartsWith("Delivery")).Sum(s => (long)s.Value);
            Assert.Equal(delivery.ToString(), Value(o, "DeliveryNotificationEvents"));
        });

    [Fact]
    public void GetPortSCMStatsGivesTheSCMCountersOfThePort()
        => Each("Get-MRVLFCPortSCMStats -HostHandle 1 -PhyPortHandle 2003", o =>
        {
            Succeeded(o);
            Assert.Equal((string)Scm(2003)["TimeStamp"], Value(o, "TimeStamp"));
            // SCM counters come from PortUSCM, not MiviBexFC_Port_Stats, although some names are
            // the same in both.
            Assert.Equal(Scm(2003)["Stats"]["LossOfSyncCount"].ToString(), Value(o, "LossOfSyncCount"));
            Assert.Equal(Scm(2003)["Stats"]["InvalidTransmissionWordCount"].ToString(), Value(o, "InvalidTransmissionWordCount"));
        });

    [Fact]
    public void GetPortSCMProfileGivesTheProfileOfThePort()
        => Each("Get-MRVLFCPortSCMProfile -HostHandle 1 -PhyPortHandle 2002", o =>
        {
            Succeeded(o);
            foreach (var name in new[] { "USCMConfigurationStatus", "USCMCongestionProfileManagement", "USCMCongestionProfileActivation" })
                Assert.Equal((string)Scm(2002)[name], Value(o, name));
        });

    [Fact]
    public void SetPortSCMProfileDriverSettingsIsShownByTheProfile()
    {
        foreach (var way in Ways)
        {
            Succeeded(Assert.Single(host.Run("Set-MRVLFCPortSCMProfileDriverSettings -HostHandle 1 -PhyPortHandle 2001" + way)));
            // After the driver-settings setter, the profile's management field must read Driver
            // through the same way.
            Assert.Equal("Driver", Value(Assert.Single(host.Run("Get-MRVLFCPortSCMProfile -HostHandle 1 -PhyPortHandle 2001" + way)), "USCMCongestionProfileManagement"));
        }
    }

    [Fact]
    public void SetPortSCMActivationIsShownByTheProfile()
    {
        // The setter takes upper-case names and the profile shows them in title case; each way
        // sets a different level, so a read cannot pass on the previous way's value.
        var levels = new[] { ("CONSERVATIVE", "Conservative"), ("MODERATE", "Moderate"), ("AGGRESSIVE", "Aggressive") };
        for (int i = 0; i < Ways.Length; i++)
        {
            Succeeded(Assert.Single(host.Run($"Set-MRVLFCPortSCMActivation -HostHandle 1 -PhyPortHandle 2001 -CongestionProfileActivation {levels[i].Item1}" + Ways[i])));
            Assert.Equal(levels[i].Item2, Value(Assert.Single(host.Run("Get-MRVLFCPortSCMProfile -HostHandle 1 -PhyPortHandle 2001" + Ways[i])), "USCMCongestionProfileActivation"));
        }
        // Leaves port 2001 at MONITOR_ONLY, whatever level the loop set last.
        host.Run("Set-MRVLFCPortSCMActivation -HostHandle 1 -PhyPortHandle 2001 -CongestionProfileActivation MONITOR_ONLY");
    }

    [Fact]
    public void ResetPortSCMStatisticsZeroesTheSCMCounters()
    {
        // Guards the test: port 2002 must start with a nonzero CongestionWarningCount for the
        // reset to be seen.
        Assert.NotEqual("0", Scm(2002)["Stats"]["CongestionWarningCount"].ToString());
        foreach (var way in Ways)
        {
            Succeeded(Assert.Single(host.Run("Reset-MRVLFCPortSCMStatistics -HostHandle 1 -PhyPortHandle 2002" + way)));
            var stats = Assert.Single(host.Run("Get-MRVLFCPortSCMStats -HostHandle 1 -PhyPortHandle 2002" + way));
            // Each key of port 2002's SCM Stats object in host.json must appear as a property
            // reading "0", so any counter the reset misses fails.
            Assert.All(Scm(2002)["Stats"].AsObject().Select(s => s.Key), name => Assert.Equal("0", Value(stats, name)));
        }
    }

    [Fact]
    public void UnknownHandleAndCountMismatchGiveTerminatingErrors()
    {
        // Port handle 9999 must be refused by every way, with the handle quoted in the message.
        foreach (var way in Ways)
            Throws("Get-MRVLFCPortSCMProfile -HostHandle 1 -PhyPortHandle 9999" + way, "'9999'");
        // Two host handles with one port handle must be refused with the message about the
        // argument count.
        foreach (var way in Ways)
            Throws("Get-MRVLFCPortSCMStats -HostHandle 1,1 -PhyPortHandle 2001" + way, "arguments does not match");
    }
}
