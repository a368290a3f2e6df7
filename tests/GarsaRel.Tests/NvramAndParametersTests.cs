/*
 * Tests the port parameter and NVRAM cmdlets on ports 2001 to 2003 against the PortParameters
 * section of host.json, each way in Ways. The getter is compared field by field. HBA parameters go
 * through an XML round trip, and NVRAM goes through a key=value text round trip. Each round trip
 * changes one value, reads it back, tries a missing file and then restores from the saved copy. A
 * reset must bring changed values back to their host.json defaults, and handle 9 must fail for all
 * six cmdlets.
 */
using System.Management.Automation;
using System.Xml.Linq;
using Xunit;

namespace GarsaRel.Tests;

/// <summary>Port parameters and NVRAM: show, save to a file, set from a file, restore defaults.</summary>
[Collection("FcHost")]
public sealed class NvramAndParametersTests(HostFixture host)
{
    static readonly (string Way, string Args)[] Ways =
        { ("local", ""), ("cim", " -CimSession $s"), ("rest", " -ComputerName 127.0.0.1 -Credential $cred") };

    /// <summary>
    /// For example, Temp("hba-cim.xml") gives "&lt;temp&gt;/nvram-parameters-hba-cim.xml".
    /// </summary>
    static string Temp(string name) => Path.Combine(Path.GetTempPath(), "nvram-parameters-" + name);

    /// <summary>
    /// Reads the host.json value for a port and name as text, for example the DataRate of "2003".
    /// </summary>
    string Default(string port, string name) => host.Model["PortParameters"][port][name].ToString();

    PSObject One(string command) => Assert.Single(host.Run(command));

    /// <summary>
    /// The connection suffix runs the getter on the same way as the write it checks.
    /// </summary>
    string Param(string connection, string port, string name) => One($"Get-MRVLFCPortParameters 1 {port}{connection}").Properties[name].Value.ToString();

    void Ok(string command) => Assert.Equal(0u, One(command).Properties["ReturnValue"].Value);

    /// <summary>A setter given a file that is not there fails and says so.</summary>
    void Missing(string command)
    {
        var result = One(command);
        Assert.Equal(1u, result.Properties["ReturnValue"].Value);
        Assert.Contains("not found", result.Properties["ResultMessage"].Value.ToString());
    }

    [Fact]
    public void GetPortParametersShowsHostJson()
    {
        foreach (var (way, output) in host.ThreeWays("Get-MRVLFCPortParameters 1 2003"))
        {
            var p = Assert.Single(output);
            // 0u.Equals passes only when the boxed value is a uint 0; the way is given as the
            // failure message.
            Assert.True(0u.Equals(p.Properties["ReturnValue"].Value), way);
            foreach (var name in new[] { "DataRate", "ExecutionThrottle", "HardLoopId", "ConnectionOptions" })
                Assert.Equal(Default("2003", name), p.Properties[name].Value.ToString());
        }
    }

    [Fact]
    public void HbaParamsSavedToXmlAndSetFromXmlShowInGetter()
    {
        foreach (var (way, c) in Ways)
        {
            string saved = Temp($"hba-{way}.xml"), changed = Temp($"hba-{way}-changed.xml");
            Ok($"Save-MRVLFCHBAParamsToXMLFile 1 2002 -hbaConfigXMLFile '{saved}'{c}");
            var xml = XElement.Load(saved);
            Assert.Equal(Default("2002", "DataRate"), xml.Element("DataRate").Value);
            // Only LinkDownTimeout is changed, to 45; the other elements keep their saved values.
            xml.Element("LinkDownTimeout").Value = "45";
            xml.Save(changed);
            Ok($"Set-MRVLFCHBAParamsFromXMLFile 1 2002 -hbaConfigXMLFile '{changed}'{c}");
            Assert.Equal("45", Param(c, "2002", "LinkDownTimeout"));
            Missing($"Set-MRVLFCHBAParamsFromXMLFile 1 2002 -hbaConfigXMLFile '{Temp("none.xml")}'{c}");
            // Restoring from the saved file returns the port to host.json values before the next
            // way.
            Ok($"Set-MRVLFCHBAParamsFromXMLFile 1 2002 -hbaConfigXMLFile '{saved}'{c}");
            Assert.Equal(Default("2002", "LinkDownTimeout"), Param(c, "2002", "LinkDownTimeout"));
        }
    }

    [Fact]
    public void NvramSavedToFileAndSetFromFileShowsInGetter()
    {
        foreach (var (way, c) in Ways)
        {
            string saved = Temp($"nvram-{way}.txt"), changed = Temp($"nvram-{way}-changed.txt");
            Ok($"Save-MRVLFCPortNVRAMToFile 1 2001 -FilePath '{saved}'{c}");
            var lines = File.ReadAllLines(saved);
            Assert.Contains("FrameSize=" + Default("2001", "FrameSize"), lines);
            // Rewrites only the "FrameSize=" line, to 1024, and keeps every other line as saved.
            File.WriteAllLines(changed, lines.Select(l => l.StartsWith("FrameSize=") ? "FrameSize=1024" : l));
            Ok($"Set-MRVLFCPortNVRAMFromFile 1 2001 -FilePath '{changed}'{c}");
            Assert.Equal("1024", Param(c, "2001", "FrameSize"));
            Missing($"Set-MRVLFCPortNVRAMFromFile 1 2001 -FilePath '{Temp("none.txt")}'{c}");
            // Restores from the saved copy so the next way and later tests see the default frame
            // size.
            Ok($"Set-MRVLFCPortNVRAMFromFile 1 2001 -FilePath '{saved}'{c}");
            Assert.Equal(Default("2001", "FrameSize"), Param(c, "2001", "FrameSize"));
        }
    }

    [Fact]
    public void ResetDefaultNvramRestoresHostJson()
    {
        foreach (var (way, c) in Ways)
        {
            string file = Temp($"reset-{way}.txt");
            // DataRate differs per way, for example "4Gb-rest", and LoginRetryCount is set to 3,
            // so both fields are checked after the reset.
            File.WriteAllLines(file, new[] { "DataRate=4Gb-" + way, "LoginRetryCount=3" });
            Ok($"Set-MRVLFCPortNVRAMFromFile 1 2003 -FilePath '{file}'{c}");
            Assert.Equal("4Gb-" + way, Param(c, "2003", "DataRate"));
            Ok($"Reset-MRVLFCDefaultNVRAM 1 2003{c}");
            Assert.Equal(Default("2003", "DataRate"), Param(c, "2003", "DataRate"));
            Assert.Equal(Default("2003", "LoginRetryCount"), Param(c, "2003", "LoginRetryCount"));
        }
    }

    [Fact]
    public void HandlesThatMatchNoPortGiveTheNoObjectError()
    {
        // Handle 9 matches no port, so each of the six commands must stop with NoObjectFound on
        // every way.
        foreach (var command in new[] { "Get-MRVLFCPortParameters 1 9", $"Save-MRVLFCHBAParamsToXMLFile 1 9 -hbaConfigXMLFile '{Temp("x.xml")}'",
            $"Set-MRVLFCHBAParamsFromXMLFile 1 9 -hbaConfigXMLFile '{Temp("x.xml")}'", $"Save-MRVLFCPortNVRAMToFile 1 9 -FilePath '{Temp("x.txt")}'",
            $"Set-MRVLFCPortNVRAMFromFile 1 9 -FilePath '{Temp("x.txt")}'", "Reset-MRVLFCDefaultNVRAM 1 9" })
            foreach (var (way, c) in Ways)
            {
                var e = Assert.ThrowsAny<RuntimeException>(() => host.Run(command + c));
                Assert.StartsWith("NoObjectFound", e.ErrorRecord.FullyQualifiedErrorId);
            }
    }
}
