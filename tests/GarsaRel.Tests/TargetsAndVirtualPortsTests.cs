/*
 * Tests for the FC target link speed, target SCM check and statistics, virtual port, and virtual
 * port alias cmdlets, all run against one shared host fixture in the "FcHost" collection. Each
 * test runs commands through host.Run, or through host.ThreeWays for the plain, CimSession and
 * remote forms, and compares output properties, as strings, with values from host.Model. Tests
 * that write state undo it before they end, since later tests in the collection read the same
 * model.
 */
using System.Management.Automation;
using Xunit;

namespace GarsaRel.Tests;

/// <summary>Target link speed and SCM, and virtual ports: each cmdlet the three ways.</summary>
[Collection("FcHost")]
public sealed class TargetsAndVirtualPortsTests(HostFixture host)
{
    /// <summary>
    /// Writes go to target 4002, so target 4001 keeps its model value for the first read check in
    /// the link speed test.
    /// </summary>
    const string Target = "-HostHandle 1 -PortHandle 2002 -TargetHandle 4002";
    /// <summary>
    /// The leading space lets this be appended to any command to reach the host by computer name
    /// with $cred.
    /// </summary>
    const string Rest = " -ComputerName 127.0.0.1 -Credential $cred";

    /// <summary>
    /// A missing property value gives null, so assertions compare text rather than boxed values of
    /// differing types.
    /// </summary>
    static string P(PSObject o, string name) => o.Properties[name].Value?.ToString();

    static PSObject One(IEnumerable<PSObject> output) => Assert.Single(output);

    /// <summary>
    /// Lists every virtual port and keeps the PortName of those on the given physical port; the
    /// names serve both for counting and as the WWPN for removal.
    /// </summary>
    string[] VPortNames(int port) => host.Run($"Get-MRVLFCVPort | Where-Object PhyPortHandle -eq {port} | ForEach-Object PortName").Select(o => o.ToString()).ToArray();

    [Fact]
    public void TargetLinkSpeedSetIsReadBack()
    {
        Assert.All(host.ThreeWays("Get-MRVLFCTargetLinkSpeed -HostHandle 1 -PortHandle 2001 -TargetHandle 4001"),
            r => Assert.Equal(host.Model["TargetLinkSpeed"]["4001"].ToString(), P(One(r.Output), "LinkSpeed")));
        // Each way writes a different speed, so a read that still returned the previous write
        // fails; the read value is a code, e.g. SPEED_16GB reads back as 22.
        var ways = new[] { ("", "SPEED_8GB", "8"), (" -CimSession $s", "SPEED_4GB", "4"), (Rest, "SPEED_16GB", "22") };
        foreach (var (way, speed, code) in ways)
        {
            Assert.Equal("0", P(One(host.Run($"Set-MRVLFCTargetLinkSpeed {Target} -LinkSpeed {speed}{way}")), "ReturnValue"));
            // After each write, every way must read the new value, not only the one that wrote it.
            foreach (var (_, read) in host.ThreeWays("Get-MRVLFCTargetLinkSpeed " + Target))
                Assert.Equal(code, P(One(read), "LinkSpeed"));
        }
        // Restores target 4002 to its model speed for later tests.
        host.Run($"Set-MRVLFCTargetLinkSpeed {Target} -LinkSpeed {host.Model["TargetLinkSpeed"]["4002"]}");
    }

    [Fact]
    public void TargetSCMCheckGivesTheTargetsState()
    {
        var check = host.Model["TargetUSCM"]["4002"]["Check"];
        foreach (var (_, output) in host.ThreeWays("Get-MRVLFCTargetSCMCheck " + Target))
        {
            var o = One(output);
            // The port name is checked against a fixed literal, not the model.
            Assert.Equal("20:01:00:11:0d:44:55:02", P(o, "PortName"));
            Assert.Equal(check["CongestionCurrentState"].ToString(), P(o, "CongestionCurrentState"));
            Assert.Equal(check["SecondsSinceLastEvent"].ToString(), P(o, "SecondsSinceLastEvent"));
        }
    }

    [Fact]
    public void TargetSCMStatsGivesTheTargetsCounters()
    {
        var stats = host.Model["TargetUSCM"]["4002"]["Statistics"];
        foreach (var (_, output) in host.ThreeWays("Get-MRVLFCTargetSCMStats " + Target))
        {
            var o = One(output);
            Assert.Equal(stats["TimeStamp"].ToString(), P(o, "TimeStamp"));
            Assert.Equal(stats["InvalidCRCCount"].ToString(), P(o, "InvalidCRCCount"));
            Assert.Equal(stats["PUNCount"].ToString(), P(o, "PUNCount"));
        }
    }

    [Fact]
    public void AvailableVPortsIsTheLimitLessTheVPortsMade()
    {
        var results = host.ThreeWays("Get-MRVLFCAvailableVPorts -HostHandle 1 -PhyPortHandle 2001").Select(r => One(r.Output)).ToList();
        // The expected count is the model limit for port 2001 less one, so the test expects one
        // virtual port already on that port.
        string expected = ((int)host.Model["MaxVPorts"]["2001"] - 1).ToString();
        // The plain and CimSession forms both report the count, while the third result carries
        // only a message.
        Assert.Equal(expected, P(results[0], "NoOfAvailableVport"));
        Assert.Equal(expected, P(results[1], "NoOfAvailableVport"));
        Assert.Equal("Feature not applicable on ESXi !!", P(results[2], "ResultMessage"));
    }

    [Fact]
    public void NewVPortCreatesTheNumberAsked()
    {
        string available = "Get-MRVLFCAvailableVPorts -HostHandle 1 -PhyPortHandle 2002";
        // The cast needs the property to hold a boxed uint, or it throws.
        uint before = (uint)One(host.Run(available)).Properties["NoOfAvailableVport"].Value;
        Assert.Equal("0", P(One(host.Run("New-MRVLFCVPort -HostHandle 1 -PhyPortHandle 2002 -NoOfVPortsToBeCreated 2")), "ReturnValue"));
        Assert.Equal("0", P(One(host.Run("New-MRVLFCVPort -HostHandle 1 -PhyPortHandle 2002 -NoOfVPortsToBeCreated 1 -CimSession $s")), "ReturnValue"));
        // The remote form creates nothing, so only 2 + 1 = 3 ports exist afterwards.
        Assert.Equal("Feature not supported on ESXi !!!", P(One(host.Run("New-MRVLFCVPort -HostHandle 1 -PhyPortHandle 2002 -NoOfVPortsToBeCreated 1" + Rest)), "ResultMessage"));
        var made = VPortNames(2002);
        Assert.Equal(3, made.Length);
        // E.g. 10 available before gives "7" after the three were made.
        Assert.Equal((before - 3).ToString(), P(One(host.Run(available + " -CimSession $s")), "NoOfAvailableVport"));
        // Removes each created port so port 2002 ends empty.
        foreach (var wwpn in made) host.Run($"Remove-MRVLFCVPort -HostHandle 1 -PhyPortHandle 2002 -WWPN {wwpn}");
        Assert.Empty(VPortNames(2002));
    }

    [Fact]
    public void NewVPortSendsEachPortItsOwnCountOverCimSessions()
    {
        var before = VPortNames(2001);
        // The lists pair up by position: two ports on 2001 and one on 2002, each through the same
        // session.
        host.Run("New-MRVLFCVPort -HostHandle 1,1 -PhyPortHandle 2001,2002 -NoOfVPortsToBeCreated 2,1 -CimSession $s,$s");
        // Port 2001 already holds a port, so only names absent before count as new.
        var made = VPortNames(2001).Except(before).ToArray();
        Assert.Equal(2, made.Length);
        Assert.Single(VPortNames(2002));
        foreach (var wwpn in made) host.Run($"Remove-MRVLFCVPort -HostHandle 1 -PhyPortHandle 2001 -WWPN {wwpn}");
        host.Run($"Remove-MRVLFCVPort -HostHandle 1 -PhyPortHandle 2002 -WWPN {VPortNames(2002)[0]}");
        Assert.Equal(before, VPortNames(2001));
    }

    [Fact]
    public void NewAndRemoveVPortRunEachPairLocally()
    {
        var before = VPortNames(2001);
        // Without a session, each handle pair runs on its own and gives one output, so two pairs
        // give two.
        Assert.Equal(2, host.Run("New-MRVLFCVPort -HostHandle 1,1 -PhyPortHandle 2001,2002 -NoOfVPortsToBeCreated 2,1").Count);
        var made = VPortNames(2001).Except(before).ToArray();
        Assert.Equal(2, made.Length);
        // Assert.Single also proves port 2002 holds exactly one port; three pairs give three
        // outputs.
        Assert.Equal(3, host.Run($"Remove-MRVLFCVPort -HostHandle 1,1,1 -PhyPortHandle 2001,2001,2002 -WWPN {made[0]},{made[1]},{Assert.Single(VPortNames(2002))}").Count);
        Assert.Equal(before, VPortNames(2001));
        Assert.Empty(VPortNames(2002));
    }

    [Fact]
    public void RemoveVPortTakesTheNamedVPortAway()
    {
        host.Run("New-MRVLFCVPort -HostHandle 1 -PhyPortHandle 2002 -NoOfVPortsToBeCreated 2");
        var made = VPortNames(2002);
        Assert.Equal(2, made.Length);
        Assert.Equal("0", P(One(host.Run($"Remove-MRVLFCVPort -HostHandle 1 -PhyPortHandle 2002 -WWPN {made[0]}")), "ReturnValue"));
        Assert.Equal(new[] { made[1] }, VPortNames(2002));
        // The remote form refuses removal and the port stays.
        Assert.Equal("Feature not supported on ESXi !!!", P(One(host.Run($"Remove-MRVLFCVPort -HostHandle 1 -PhyPortHandle 2002 -WWPN {made[1]}" + Rest)), "ResultMessage"));
        Assert.Equal(new[] { made[1] }, VPortNames(2002));
        Assert.Equal("0", P(One(host.Run($"Remove-MRVLFCVPort -HostHandle 1 -PhyPortHandle 2002 -WWPN {made[1]} -CimSession $s")), "ReturnValue"));
        Assert.Empty(VPortNames(2002));
    }

    [Fact]
    public void VPortAliasWrittenIsReadBack()
    {
        const string vport = "-HostHandle 1 -PhyPortHandle 2003 -VirtualPortHandle 3002";
        foreach (var (way, alias) in new[] { ("", "db-local"), (" -CimSession $s", "db-cim") })
        {
            Assert.Equal("0", P(One(host.Run($"Update-MRVLFCVPortAlias {vport} -AliasName {alias}{way}")), "ReturnValue"));
            var read = host.ThreeWays("Get-MRVLFCVPortAlias " + vport).Select(r => One(r.Output)).ToList();
            Assert.Equal(alias, P(read[0], "Alias"));
            Assert.Equal(alias, P(read[1], "Alias"));
            // The remote read gives return value 38 instead of an alias.
            Assert.Equal("38", P(read[2], "ReturnValue"));
        }
        // A remote write also gives 38, and the alias stays "db-cim" from the last CimSession
        // write.
        Assert.Equal("38", P(One(host.Run($"Update-MRVLFCVPortAlias {vport} -AliasName rest{Rest}")), "ReturnValue"));
        Assert.Equal("db-cim", P(One(host.Run("Get-MRVLFCVPortAlias " + vport)), "Alias"));
        // Restores the alias that the second model instance holds.
        host.Run($"Update-MRVLFCVPortAlias {vport} -AliasName {host.Model["Classes"]["MiviBexFC_VPort"]["Instances"][1]["VPortAlias"]}");
    }

    /// <summary>The message of the terminating error that a command gives; a script would go on past it.</summary>
    string Failure(string command) => Assert.ThrowsAny<RuntimeException>(() => host.Run(command)).Message;

    [Fact]
    public void UnknownHandleOrCountMismatchIsATerminatingError()
    {
        const string missing = "Get-MRVLFCTargetSCMCheck -HostHandle 1 -PortHandle 2002 -TargetHandle 4999";
        foreach (var way in new[] { "", " -CimSession $s", Rest })
            Assert.Contains("4999", Failure(missing + way));
        const string two = "Get-MRVLFCTargetSCMCheck -HostHandle 1,1 -PortHandle 2001,2002 -TargetHandle 4001,4002";
        // One session or one computer given with two handle pairs stops with a count-mismatch
        // message; the plain form is not checked here.
        foreach (var way in new[] { " -CimSession $s", Rest })
            Assert.Contains("does not match", Failure(two + way));
    }
}
