using Xunit;

namespace GarsaRel.Tests;

[Collection("FcHost")]
public sealed class ModuleTests(HostFixture host)
{
    [Fact]
    public void ModuleExposesTheCmdletsOfJobsTsv()
    {
        var expected = File.ReadLines(Path.Combine(HostFixture.Root, "../shared/jobs.tsv")).Skip(1).Select(l => l.Split('\t')[1]).Order();
        var names = host.Run("Get-Command -Module GarsaRel | ForEach-Object Name").Select(o => o.ToString()).Order();
        Assert.Equal(expected, names);
    }
}
