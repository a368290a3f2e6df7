using System.Management.Automation;
using System.Text.Json.Nodes;
using Xunit;

namespace GarsaRel.Tests;

/// <summary>Port operations: alias, beacon, VPD/DMI data, trace, FEC and BB credit recovery, each the three ways.</summary>
[Collection("FcHost")]
public sealed class PortOperationsTests(HostFixture host)
{
    /// <summary>
    /// Each entry pairs a label with the text appended to a command; the empty suffix runs the
    /// cmdlet on the local machine.
    /// </summary>
    static readonly (string Way, string Args)[] Ways =
        [("local", ""), ("cim", " -CimSession $s"), ("rest", " -ComputerName 127.0.0.1 -Credential $cred")];

    /// <summary>Runs a command one way and returns its single output object.</summary>
    PSObject One(string command, string args) => Assert.Single(host.Run(command + args));

    /// <summary>
    /// Convert.ToString lets numbers, enum values and strings from the output all be compared as
    /// text.
    /// </summary>
    static string V(PSObject o, string name) => Convert.ToString(o.Properties[name].Value);

    /// <summary>
    /// The cast needs the property to hold a string array; any other type throws
    /// InvalidCastException and fails the test.
    /// </summary>
    static string[] Strings(PSObject o, string name) => (string[])o.Properties[name].Value;

    /// <summary>
    /// Reads the host.json snapshot, so after a cmdlet changes a port in FcHost this still returns
    /// the starting value.
    /// </summary>
    JsonNode State(string port) => host.Model["PortOperations"][port];

    static string[] Strings(JsonNode node) => node.AsArray().Select(n => (string)n).ToArray();

    /// <summary>
    /// Returns the named property of the first MiviBexFC_Port instance whose PhyPortHandle text
    /// equals port; First throws if no instance has that handle.
    /// </summary>
    string PortProp(string port, string name)
        => (string)host.Model["Classes"]["MiviBexFC_Port"]["Instances"].AsArray().First(p => p["PhyPortHandle"].ToString() == port)[name];

    [Fact]
    public void PortAliasWrittenIsReadBack()
    {
        string original = PortProp("2002", "PortAlias");
        // Confirms first that the live alias still matches host.json, so the value restored at the
        // end is the one the other tests expect.
        Assert.Equal(original, V(One("Get-MRVLFCPortAlias 1 2002", ""), "Alias"));
        foreach (var (way, args) in Ways)
        {
            // Each way writes its own alias, alias-local, alias-cim, alias-rest, so a read still
            // showing the previous way's write fails.
            var set = One("Update-MRVLFCPortAlias 1 2002 -AliasName alias-" + way, args);
            var get = One("Get-MRVLFCPortAlias 1 2002", args);
            if (way == "rest")
            {   // the cmdlets' own answer over REST: the feature is not supported there
                Assert.Equal("38", V(set, "ReturnValue"));
                // Over REST the getter also gives ReturnValue 38, and N/A in place of any alias.
                Assert.Equal(("38", "N/A"), (V(get, "ReturnValue"), V(get, "Alias")));
                continue;
            }
            Assert.Equal("0", V(set, "ReturnValue"));
            Assert.Equal("alias-" + way, V(get, "Alias"));
            // The alias must also show as PortAlias on the Get-MRVLFCPort object for handle 2002,
            // reached the same way, so the write reached the port and not only the alias getter.
            Assert.Equal("alias-" + way, host.Run("(Get-MRVLFCPort" + args + " | Where-Object PhyPortHandle -eq 2002).PortAlias").Single().ToString());
        }
        // Restores the alias locally; the single quotes keep an alias with spaces as one argument.
        host.Run($"Update-MRVLFCPortAlias 1 2002 -AliasName '{original}'");
    }

    [Fact]
    public void BeaconStatusSetIsRead()
    {
        // Here the raw value is converted to the number stored in host.json, while after each
        // update the same property is compared by its string form, the status name.
        Assert.Equal((uint)State("2002")["BeaconStatus"], Convert.ToUInt32(One("Get-MRVLFCPortBeaconStatus 1 2002", "").Properties["BeaconStatus"].Value));
        // Each way sets BEACON_ON and then BEACON_OFF, so every read must see a value different
        // from the one before it.
        foreach (var (_, args) in Ways)
            foreach (var status in new[] { "BEACON_ON", "BEACON_OFF" })
            {
                Assert.Equal("0", V(One("Update-MRVLFCPortBeaconStatus 1 2002 -BeaconStatus " + status, args), "ReturnValue"));
                Assert.Equal(status, V(One("Get-MRVLFCPortBeaconStatus 1 2002", args), "BeaconStatus"));
            }
    }

    [Fact]
    public void VPDDataIsThePortsData()
    {
        // ThreeWays builds its array before returning, so all three commands have run before the
        // first comparison; each must give one object whose VPDData lists port 2003's entries in
        // order.
        foreach (var (_, output) in host.ThreeWays("Get-MRVLFCPortVPDData 1 2003"))
            Assert.Equal(Strings(State("2003")["VPDData"]), Strings(Assert.Single(output), "VPDData"));
    }

    [Fact]
    public void DMIDataIsThePortsSFPData()
    {
        // The DMI cmdlet reports the port's SFPData list from host.json under the property
        // SFPData.
        foreach (var (_, output) in host.ThreeWays("Get-MRVLFCPortDMIData 1 2003"))
            Assert.Equal(Strings(State("2003")["SFPData"]), Strings(Assert.Single(output), "SFPData"));
    }

    [Fact]
    public void FCETraceIsWrittenToTheFile()
    {
        foreach (var (way, args) in Ways)
        {
            // A new Guid in N format, 32 hex digits, gives each way a fresh path, so no file from
            // an earlier way or run can satisfy the checks.
            string path = Path.Combine(Path.GetTempPath(), $"groupd-trace-{way}-{Guid.NewGuid():N}.txt");
            var result = One($"Get-MRVLFCPortFCETrace 1 2001 -FilePath '{path}'", args);
            if (way == "rest")
            {   // over REST the cmdlet answers "not supported" itself and writes no file
                Assert.Equal("2", V(result, "ReturnValue"));
                // The path must not exist afterwards.
                Assert.False(File.Exists(path));
                continue;
            }
            Assert.Equal("0", V(result, "ReturnValue"));
            // Each line of the file must equal the matching TraceBuffer entry of port 2001, and
            // the line counts must agree.
            Assert.Equal(Strings(State("2001")["TraceBuffer"]), File.ReadAllLines(path));
            // Deleted only for the local and CIM ways; the REST branch continues before any file
            // exists.
            File.Delete(path);
        }
    }

    [Fact]
    public void FECModeSetIsRead()
    {
        // The raw Mode converts to the byte stored as FECMode, while the loop below compares its
        // string form.
        Assert.Equal((byte)State("2001")["FECMode"], Convert.ToByte(One("Get-MRVLFCFECMode 1 2001", "").Properties["Mode"].Value));
        // The setter takes FEC_DISABLE or FEC_ENABLE and the getter reports the same word ending
        // in D; each way disables and then enables, so every read must follow the write just made.
        foreach (var (_, args) in Ways)
            foreach (var (set, read) in new[] { ("FEC_DISABLE", "FEC_DISABLED"), ("FEC_ENABLE", "FEC_ENABLED") })
            {
                Assert.Equal("0", V(One("Set-MRVLFCFECMode 1 2001 -Mode " + set, args), "ReturnValue"));
                Assert.Equal(read, V(One("Get-MRVLFCFECMode 1 2001", args), "Mode"));
            }
    }

    [Fact]
    public void FECStatsAreThePortsCounters()
    {
        foreach (var (_, output) in host.ThreeWays("Get-MRVLFCFECStats 1 2002"))
        {
            var stats = Assert.Single(output);
            // Names and values are parallel arrays, both compared in order against host.json.
            Assert.Equal(Strings(State("2002")["FECStatsNames"]), Strings(stats, "StatsNames"));
            Assert.Equal(Strings(State("2002")["FECStatsValues"]), Strings(stats, "StatsValues"));
        }
    }

    [Fact]
    public void FECCountersReadZeroAfterReset()
    {
        // Guards the test: if every FEC counter of port 2001 in host.json were already 0, the
        // reset would have nothing to show.
        Assert.Contains(Strings(State("2001")["FECStatsValues"]), v => v != "0");
        foreach (var (_, args) in Ways)
        {
            Assert.Equal("0", V(One("Reset-MRVLFCFECCounters 1 2001", args), "ReturnValue"));
            // Every entry of StatsValues must read "0", however many counters the port has.
            Assert.All(Strings(One("Get-MRVLFCFECStats 1 2001", args), "StatsValues"), v => Assert.Equal("0", v));
        }
    }

    [Fact]
    public void BBCRStatusIsThePortsConfiguration()
    {
        foreach (var (_, output) in host.ThreeWays("Get-MRVLFCPortBBCRCreditRecoveryStatus 1 2001"))
        {
            var status = Assert.Single(output);
            Assert.Equal((string)State("2001")["BBCRecovery"], V(status, "BBCRRecoveryStatus"));
            // The configured count comes from the MiviBexFC_Port property BBCRConfiguredSCN, while
            // the status comes from PortOperations.
            Assert.Equal(PortProp("2001", "BBCRConfiguredSCN"), V(status, "BBCRRecoveryConfigured"));
        }
    }

    [Fact]
    public void BBCRStatusFollowsEnableAndDisable()
    {
        // Index numbers the ways 0 to 2, so they enable with counts 5, 6 and 7, and each read must
        // show its own way's count, not the one left by the way before.
        foreach (var (i, (_, args)) in Ways.Index())
        {
            Assert.Equal("0", V(One($"Enable-MRVLFCPortBBCRCreditRecovery 1 2003 -BBCreditRecoveryCount {5 + i}", args), "ReturnValue"));
            var on = One("Get-MRVLFCPortBBCRCreditRecoveryStatus 1 2003", args);
            // Status and count are compared as one tuple, so a failure shows both.
            Assert.Equal(("Enabled", (5 + i).ToString()), (V(on, "BBCRRecoveryStatus"), V(on, "BBCRRecoveryConfigured")));
            Assert.Equal("0", V(One("Disable-MRVLFCPortBBCRCreditRecovery 1 2003", args), "ReturnValue"));
            Assert.Equal("Disabled", V(One("Get-MRVLFCPortBBCRCreditRecoveryStatus 1 2003", args), "BBCRRecoveryStatus"));
        }
        // Enables port 2003 with the count from host.json and then disables it, whatever the loop
        // left.
        host.Run($"Enable-MRVLFCPortBBCRCreditRecovery 1 2003 -BBCreditRecoveryCount {PortProp("2003", "BBCRConfiguredSCN")}; Disable-MRVLFCPortBBCRCreditRecovery 1 2003");
    }

    [Fact]
    public void UnknownPortAndCountMismatchAreTerminatingErrors()
    {
        // Each entry is a cmdlet name followed by any value parameter it needs; the handles and
        // the way's parameters are added later.
        string[] commands = ["Get-MRVLFCPortAlias", "Update-MRVLFCPortAlias -AliasName x", "Get-MRVLFCPortBeaconStatus",
            "Update-MRVLFCPortBeaconStatus -BeaconStatus BEACON_ON", "Get-MRVLFCPortVPDData", "Get-MRVLFCPortDMIData",
            "Get-MRVLFCPortFCETrace -FilePath x", "Get-MRVLFCFECMode", "Set-MRVLFCFECMode -Mode FEC_ENABLE", "Get-MRVLFCFECStats",
            "Reset-MRVLFCFECCounters", "Get-MRVLFCPortBBCRCreditRecoveryStatus", "Enable-MRVLFCPortBBCRCreditRecovery -BBCreditRecoveryCount 3",
            "Disable-MRVLFCPortBBCRCreditRecovery"];
        foreach (var command in commands)
        {
            // Splits at the first space: "Set-MRVLFCFECMode -Mode FEC_ENABLE" gives name
            // "Set-MRVLFCFECMode" and rest " -Mode FEC_ENABLE", with its leading space kept, so
            // the handles go between them.
            string name = command.Split(' ')[0], rest = command[name.Length..];
            foreach (var (way, args) in Ways)
            {
                var e = Assert.ThrowsAny<RuntimeException>(() => host.Run($"{name} -HostHandle 1 -PhyPortHandle 2999{rest}{args}"));
                // The trailing comma ties the match to the whole error id, so NoObjectFound cannot
                // pass for NoObjectFoundREST.
                Assert.StartsWith(way == "rest" ? "NoObjectFoundREST," : "NoObjectFound,", e.ErrorRecord.FullyQualifiedErrorId);
                Assert.Contains("2999", e.Message);
            }
            // Two sessions are given for one handle pair, which must be refused because the counts
            // differ.
            var count = Assert.ThrowsAny<RuntimeException>(() => host.Run($"{name} -HostHandle 1 -PhyPortHandle 2001{rest} -CimSession $s,$s"));
            Assert.StartsWith("InvalidArgumentCount,", count.ErrorRecord.FullyQualifiedErrorId);
        }
        // one value for two ports is refused before the first port is changed
        string mode = V(One("Get-MRVLFCFECMode 1 2001", ""), "Mode");
        // Keeps the commands with a value parameter except the trace cmdlet: the alias, beacon,
        // FEC mode and BBCR enable setters. Each runs with two handle pairs but one value:
        // locally, with two sessions and with two computer names.
        foreach (var command in commands.Where(c => c.Contains(" -") && !c.Contains("FCETrace")))
            foreach (var two in new[] { "", " -CimSession $s,$s", " -ComputerName 127.0.0.1,127.0.0.1 -Credential $cred" })
            {
                // For example "Set-MRVLFCFECMode -Mode FEC_ENABLE -HostHandle 1,1 -PhyPortHandle
                // 2001,2002" gives two pairs but only one mode.
                var e = Assert.ThrowsAny<RuntimeException>(() => host.Run($"{command} -HostHandle 1,1 -PhyPortHandle 2001,2002{two}"));
                Assert.StartsWith("InvalidArgumentCount,", e.ErrorRecord.FullyQualifiedErrorId);
            }
        // Port 2001's mode, read again locally, must equal the value read before the loop, so no
        // refused call changed it.
        Assert.Equal(mode, V(One("Get-MRVLFCFECMode 1 2001", ""), "Mode"));
    }
}
