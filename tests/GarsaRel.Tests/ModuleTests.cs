using Xunit;

namespace GarsaRel.Tests;

[Collection("FcHost")]
public sealed class ModuleTests(HostFixture host)
{
    [Fact]
    public void ModuleExposesTheCmdletsOfJobsTsv()
    {
        var names = host.Run("Get-Command -Module GarsaRel | ForEach-Object Name").Select(o => o.ToString()).ToHashSet();
        Assert.Equal(82, names.Count);
        foreach (var name in new[] { "Get-MRVLFCAdapter", "Sync-MRVLFCHost", "Set-MRVLFCFECMode", "Start-MRVLFCDPortDiagTest", "Save-MRVLFCBootConfigToXMLFile" })
            Assert.Contains(name, names);
    }
}
