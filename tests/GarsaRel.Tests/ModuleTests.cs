using System.Management.Automation;
using Xunit;

namespace GarsaRel.Tests;

[Collection("FcHost")]
public sealed class ModuleTests(HostFixture host)
{
    [Fact]
    public void ModuleExposesTheCmdletsOfJobsTsv()
    {
        // Skip(1) drops the header row, and the second tab field is the cmdlet name. Both sides
        // are sorted, so file order does not matter but a duplicate name does.
        var expected = File.ReadLines(Path.Combine(HostFixture.Root, "../shared/jobs.tsv")).Skip(1).Select(l => l.Split('\t')[1]).Order();
        var names = host.Run("Get-Command -Module GarsaRel | ForEach-Object Name").Select(o => o.ToString()).Order();
        Assert.Equal(expected, names);
    }

    [Fact]
    public void ASessionThatCannotConnectGivesACimExceptionErrorRecord()
    {
        // This session's host name cannot be reached, so every cmdlet below must fail on
        // connecting.
        host.Run("$unreachable = ([type]'Microsoft.Management.Infrastructure.CimSession, CimStandIn')::Create('nohost.invalid')");
        foreach (var command in new[] { "Get-MRVLFCAdapter", "Get-MRVLFCPortDriverStats 1 2001", "Set-MRVLFCFECMode 1 2001 -Mode FEC_ENABLE", "New-MRVLFCVPort 1 2001 -NoOfVPortsToBeCreated 1" })
        {
            var e = Assert.ThrowsAny<RuntimeException>(() => host.Run(command + " -CimSession $unreachable"));
            // The same id prefix is expected from a getter, a setter and a creating cmdlet alike.
            Assert.StartsWith("CimException,", e.ErrorRecord.FullyQualifiedErrorId);
            Assert.Contains("nohost.invalid", e.Message);
        }
    }
}
