/*
 * Tests the BIOS, UEFI and NVMe boot-configuration cmdlets against host.json. Each kind runs
 * through one table entry, giving its getter, save and set cmdlets, file parameter, model class,
 * port and the field that is compared. A setting is read three ways, saved to XML and parsed back,
 * and written from a generated XML file and read back. A setting is also restored from a file
 * saved before the test, so the port ends with its host.json value. The last test feeds an unknown
 * port and mismatched handle counts to all nine cmdlets.
 */
using System.Management.Automation;
using System.Xml.Linq;
using Xunit;

namespace GarsaRel.Tests;

/// <summary>BIOS, UEFI and NVMe boot configuration: get, save to an XML file, set from one.</summary>
[Collection("FcHost")]
public sealed class BootConfigurationTests(HostFixture host)
{
    /// <summary>
    /// Suffixes for local CIM, the $s session and REST, indexed by w in the loops below.
    /// </summary>
    static readonly string[] Ways = { "", " -CimSession $s", " -ComputerName 127.0.0.1 -Credential $cred" };

    /// <summary>Each kind: its cmdlet noun, the setters' file parameter, its class, a port and a setting.</summary>
    static readonly Dictionary<string, (string Get, string Save, string Set, string FileParam, string Class, int Port, string Field)> Kinds = new()
    {
        ["BIOS"] = ("Get-MRVLFCBootConfig", "Save-MRVLFCBootConfigToXMLFile", "Set-MRVLFCBootConfigFromXMLFile", "bootConfigXMLFile", "MiviBexFC_Port_BootConfig", 2001, "Drive0WWPN"),
        ["UEFI"] = ("Get-MRVLFCUEFIBootConfig", "Save-MRVLFCUEFIBootConfigToXMLFile", "Set-MRVLFCUEFIBootConfigFromXMLFile", "UEFIConfigXMLFile", "MiviBexFC_Port_UEFIBootConfig", 2002, "Drive0WWPN"),
        ["NVMe"] = ("Get-MRVLFCNVMeBootConfig", "Save-MRVLFCNVMeBootConfigToXMLFile", "Set-MRVLFCNVMeBootConfigFromXMLFile", "NVMeConfigXMLFile", "MiviBexFC_Port_NVMEBootConfig", 2003, "HostNQN"),
    };

    string FromHostJson(string kind)
    {
        var k = Kinds[kind];
        // Finds the instance whose PhyPortHandle equals the kind's port; First throws if the model
        // has none.
        return (string)host.Model["Classes"][k.Class]["Instances"].AsArray().First(i => (int)i["PhyPortHandle"] == k.Port)[k.Field];
    }

    PSObject One(string command)
    {
        var output = host.Run(command);
        Assert.Single(output);
        return output[0];
    }

    /// <summary>The message of the terminating error a command gives.</summary>
    string Error(string command) => Assert.ThrowsAny<RuntimeException>(() => host.Run(command)).Message;

    /// <summary>
    /// For example, ("BIOS", "save0") gives "&lt;temp&gt;/groupG-BIOS-save0.xml".
    /// </summary>
    static string TempFile(string kind, string name) => Path.Combine(Path.GetTempPath(), $"groupG-{kind}-{name}.xml");

    [Theory, InlineData("BIOS"), InlineData("UEFI"), InlineData("NVMe")]
    public void GetterShowsTheSettingsOfHostJson(string kind)
    {
        // The two positional arguments are the host handle 1 and the kind's port.
        foreach (var (way, output) in host.ThreeWays($"{Kinds[kind].Get} 1 {Kinds[kind].Port}"))
        {
            var result = Assert.Single(output);
            Assert.Equal(FromHostJson(kind), result.Properties[Kinds[kind].Field].Value);
            // The expected value is written as 0u because the cmdlet is expected to return a uint,
            // and the boxed int 0 would not compare equal to it.
            Assert.Equal(0u, result.Properties["ReturnValue"].Value);
            // Only the remote ways are expected to tag results with PSComputerName.
            if (way != "local") Assert.Equal("127.0.0.1", result.Properties["PSComputerName"].Value);
        }
    }

    [Theory, InlineData("BIOS"), InlineData("UEFI"), InlineData("NVMe")]
    public void SaveWritesTheSettingsToTheFile(string kind)
    {
        var k = Kinds[kind];
        for (int w = 0; w < Ways.Length; w++)
        {
            string file = TempFile(kind, "save" + w);
            var result = One($"{k.Save} 1 {k.Port} -{k.FileParam} {file}{Ways[w]}");
            Assert.Equal(0u, result.Properties["ReturnValue"].Value);
            // The field is read as a direct child of the root; if it is missing, ?.Value yields
            // null and the assertion fails.
            Assert.Equal(FromHostJson(kind), XElement.Load(file).Element(k.Field)?.Value);
            File.Delete(file);
        }
    }

    [Theory, InlineData("BIOS"), InlineData("UEFI"), InlineData("NVMe")]
    public void SetFromFileIsReadBackByTheGetter(string kind)
    {
        var k = Kinds[kind];
        string original = TempFile(kind, "original");
        // Saves the current settings locally, so the finally block can put them back whatever the
        // loop changes.
        Assert.Equal(0u, One($"{k.Save} 1 {k.Port} -{k.FileParam} {original}").Properties["ReturnValue"].Value);
        try
        {
            for (int w = 0; w < Ways.Length; w++)
            {
                string file = TempFile(kind, "set" + w), value = $"{kind}-set-{w}";
                // The generated file has a root element named after the class and one child
                // holding a value unique to this way, for example "UEFI-set-1".
                new XElement(k.Class, new XElement(k.Field, value)).Save(file);
                Assert.Equal(0u, One($"{k.Set} 1 {k.Port} -{k.FileParam} {file}{Ways[w]}").Properties["ReturnValue"].Value);
                Assert.Equal(value, One($"{k.Get} 1 {k.Port}{Ways[w]}").Properties[k.Field].Value);
                File.Delete(file);

                // The file was just deleted, so the same path now exercises the missing-file
                // result, which must be nonzero and name the path.
                var missing = One($"{k.Set} 1 {k.Port} -{k.FileParam} {file}{Ways[w]}");
                Assert.NotEqual(0u, missing.Properties["ReturnValue"].Value);
                Assert.Contains("not found: " + file, (string)missing.Properties["ResultMessage"].Value);
            }
        }
        finally
        {
            Assert.Equal(0u, One($"{k.Set} 1 {k.Port} -{k.FileParam} {original}").Properties["ReturnValue"].Value);
            File.Delete(original);
        }
        // After the restore, the getter must match host.json again.
        Assert.Equal(FromHostJson(kind), One($"{k.Get} 1 {k.Port}").Properties[k.Field].Value);
    }

    [Fact]
    public void UnknownPortOrMismatchedCountsStopEveryCmdlet()
    {
        // Each kind is checked with its getter, save and set, giving nine commands in all.
        foreach (var (kind, k) in Kinds)
            foreach (var command in new[] { k.Get, $"{k.Save} -{k.FileParam} {TempFile(kind, "x")}", $"{k.Set} -{k.FileParam} {TempFile(kind, "x")}" })
            {
                foreach (var way in Ways)
                    Assert.Contains("PhyPortHandle LIKE '9999'", Error($"{command} -HostHandle 1 -PhyPortHandle 9999{way}"));
                // Two port handles with a single session or computer name must fail with a message
                // about the count of that parameter.
                Assert.Contains("Number of 'CimSession'", Error($"{command} -HostHandle 1,1 -PhyPortHandle 2001,2002 -CimSession $s"));
                Assert.Contains("Number of 'ComputerName'", Error($"{command} -HostHandle 1,1 -PhyPortHandle 2001,2002 -ComputerName 127.0.0.1 -Credential $cred"));
            }
    }
}
