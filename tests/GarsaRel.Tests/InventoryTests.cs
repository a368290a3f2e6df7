/*
 * Checks the listing cmdlets for hosts, adapters, ports, virtual ports, targets and LUNs against
 * host.json, mostly through the fixture's ThreeWays. Lists are compared in order as "handle field"
 * strings. Further tests cover selection by handle or by a single property, the counts reported by
 * a host sync, errors for selections that match nothing, and a REST call with a wrong password
 * that returns nothing.
 */
using System.Management.Automation;
using System.Text.Json.Nodes;
using Xunit;

namespace GarsaRel.Tests;

[Collection("FcHost")]
public sealed class InventoryTests(HostFixture host)
{
    /// <summary>
    /// Model instances of a class, in the order host.json lists them.
    /// </summary>
    JsonArray Instances(string className) => host.Model["Classes"][className]["Instances"].AsArray();

    static string Value(PSObject o, string name) => Convert.ToString(o.Properties[name].Value);

    [Theory]
    [InlineData("Get-MRVLFCManagedLocalHost", "MiviBexFC_ManagedLocalHost", "HostHandle", "HostName")]
    [InlineData("Get-MRVLFCAdapter", "MiviBexFC_Adapter", "AdapterHandle", "SerialNumber")]
    [InlineData("Get-MRVLFCPort", "MiviBexFC_Port", "PhyPortHandle", "PortName")]
    [InlineData("Get-MRVLFCVPort", "MiviBexFC_VPort", "VirtualPortHandle", "VPortAlias")]
    [InlineData("Get-MRVLFCPortTarget", "MiviBexFC_Port_Target", "TargetHandle", "PortWWN")]
    [InlineData("Get-MRVLFCPortTargetLUN", "MiviBexFC_Port_Target_LUN", "LunHandle", "WWULN")]
    public void ListsWhatHostJsonHolds(string command, string className, string handle, string field)
    {
        // Each instance becomes a "handle field" string, such as "1001 <serial>"; SequenceEqual
        // then checks the count, the values and the order, with the way as the failure message.
        var expected = Instances(className).Select(i => $"{i[handle]} {i[field]}").ToList();
        foreach (var (way, output) in host.ThreeWays(command))
            Assert.True(expected.SequenceEqual(output.Select(o => $"{Value(o, handle)} {Value(o, field)}")), way);
    }

    [Fact]
    public void AdapterListsItsPortsTheThreeWays()
    {
        foreach (var (way, output) in host.ThreeWays("Get-MRVLFCAdapter -AdapterHandle 1001"))
        {
            var adapter = Assert.Single(output);
            Assert.Equal(new[] { "2001", "2002" }, ((IEnumerable<string>)adapter.Properties["PortList"].Value).ToArray());
            // The count is unboxed as uint, so the cmdlet must return that type.
            Assert.Equal(2u, (uint)adapter.Properties["PhysicalPortCount"].Value);
        }
    }

    [Fact]
    public void PortSelectionKeepsOnlyTheHandlesGiven()
    {
        // The aliases must come back in the order of the handles given: 2002 gives "san-b", then
        // 2003 gives "backup".
        foreach (var (way, output) in host.ThreeWays("Get-MRVLFCPort -PhyPortHandle 2002,2003"))
            Assert.Equal(new[] { "san-b", "backup" }, output.Select(o => Value(o, "PortAlias")));
    }

    [Theory]
    [InlineData("Get-MRVLFCManagedLocalHost -CimSession $s", "PlatformId", "2", "HostHandle", "1")]
    [InlineData("Get-MRVLFCPortTarget", "TargetRevision", "H9C1", "TargetHandle", "4002")]
    public void SelectionGivenAloneKeepsOnlyItsMatch(string command, string selection, string value, string handle, string expected)
    {
        // For example, -PlatformId 2 must yield only host 1, and -TargetRevision H9C1 must yield
        // only target 4002.
        Assert.Equal(new[] { expected }, host.Run($"{command} -{selection} {value}").Select(o => Value(o, handle)));
        var e = Assert.ThrowsAny<RuntimeException>(() => host.Run($"{command} -{selection} nope"));
        Assert.Equal("NoMatchingObject," + selection, e.ErrorRecord.FullyQualifiedErrorId.Split(",GarsaRel")[0]);
    }

    [Fact]
    public void SyncRebuildsTheHostListsFromTheModel()
    {
        foreach (var (way, output) in host.ThreeWays("Sync-MRVLFCHost -HostHandle 1"))
        {
            var result = Assert.Single(output);
            Assert.Equal("0", Value(result, "ReturnValue"));
            // The sync result must report the counts rebuilt from the model.
            Assert.Contains("2 adapters, 3 ports, 2 targets, 4 LUNs", Value(result, "ResultMessage"));
        }
        // After the syncs, the host read through $s must list adapters 1001 and 1002.
        Assert.Equal(new[] { "1001", "1002" }, (IEnumerable<string>)host.Run("Get-MRVLFCManagedLocalHost -CimSession $s")[0].Properties["AdapterList"].Value);
    }

    [Fact]
    public void SelectionThatMatchesNothingEndsTheCmdlet()
    {
        foreach (var ways in new[] { "", " -CimSession $s", " -ComputerName 127.0.0.1 -Credential $cred" })
        {
            var e = Assert.ThrowsAny<RuntimeException>(() => host.Run("Get-MRVLFCAdapter -AdapterHandle 999" + ways));
            Assert.Equal("NoMatchingObject,AdapterHandle", e.ErrorRecord.FullyQualifiedErrorId.Split(",GarsaRel")[0]);
        }
        // Host handle 7 is unknown, so the REST sync must throw.
        Assert.ThrowsAny<RuntimeException>(() => host.Run("Sync-MRVLFCHost -HostHandle 7 -ComputerName 127.0.0.1 -Credential $cred"));
    }

    [Fact]
    public void WrongPasswordWritesNothing()
    {
        // Run stops on any error, so passing shows that a bad REST credential gives neither
        // objects nor an error.
        var output = host.Run("Get-MRVLFCAdapter -ComputerName 127.0.0.1 -Credential ([pscredential]::new('fcadmin', (ConvertTo-SecureString 'wrong' -AsPlainText -Force)))");
        Assert.Empty(output);
    }
}
