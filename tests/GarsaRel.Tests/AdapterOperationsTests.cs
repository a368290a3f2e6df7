/*
 * Checks the adapter cmdlets against the host.json model of the stub host, running each one three
 * ways: locally, through the $s CIM session and over REST with $cred, as listed in Ways. Each
 * writer is followed by a reader on the same connection. try/finally blocks put the alias,
 * personality type and flash tool ID back to their host.json values, so later tests in the shared
 * collection start from the same state. File-producing cmdlets write to temp-folder paths. The
 * last test sends an unknown handle, and counts of handles and connections that do not match, to
 * every cmdlet and expects terminating errors.
 */
using System.Management.Automation;
using System.Text.Json.Nodes;
using Xunit;

namespace GarsaRel.Tests;

/// <summary>Adapter operations: alias, personality type, flash, configuration files and firmware dumps.</summary>
[Collection("FcHost")]
public sealed class AdapterOperationsTests(HostFixture host)
{
    /// <summary>
    /// Each entry pairs a label with the suffix appended to a command: nothing for local CIM, the
    /// $s session, or the REST host with the credential set up by the fixture.
    /// </summary>
    static readonly (string Way, string Args)[] Ways =
        { ("local", ""), ("cim", " -CimSession $s"), ("rest", " -ComputerName 127.0.0.1 -Credential $cred") };

    /// <summary>
    /// The tests read index 0 as the adapter with handle 1001 and index 1 as handle 1002.
    /// </summary>
    JsonObject Adapter(int i) => host.Model["Classes"]["MiviBexFC_Adapter"]["Instances"][i].AsObject();

    /// <summary>
    /// Per-adapter state in host.json, keyed by the handle as text (for example "1002").
    /// </summary>
    JsonObject State(string adapter) => host.Model["AdapterOperations"][adapter].AsObject();

    /// <summary>
    /// Converts any property value to text, so numeric return codes compare against strings such as
    /// "0" or "38".
    /// </summary>
    static string V(PSObject o, string name) => Convert.ToString(o.Properties[name].Value);

    /// <summary>
    /// Fails unless the command emits exactly one object, and returns that object.
    /// </summary>
    PSObject One(string command) => Assert.Single(host.Run(command));

    /// <summary>
    /// For example, Temp("image.bin") gives "&lt;temp&gt;/groupC-image.bin".
    /// </summary>
    static string Temp(string name) => Path.Combine(Path.GetTempPath(), "groupC-" + name);

    [Fact]
    public void AdapterAliasWrittenIsReadBack()
    {
        // The finally block restores the host.json alias locally, so the writes made here do not
        // leak into other tests.
        try
        {
            foreach (var (way, args) in Ways)
            {
                var set = One($"Update-MRVLFCAdapterAlias -HostHandle 1 -AdapterHandle 1001 -AliasName 'alias-{way}'{args}");
                var get = One("Get-MRVLFCAdapterAlias -HostHandle 1 -AdapterHandle 1001" + args);
                if (way == "rest")
                {
                    // The REST path answers "not supported" (38) after checking the handles.
                    Assert.Equal(("38", "38", "N/A"), (V(set, "ReturnValue"), V(get, "ReturnValue"), V(get, "Alias")));
                    continue;
                }
                Assert.Equal(("0", "0", $"alias-{way}"), (V(set, "ReturnValue"), V(get, "ReturnValue"), V(get, "Alias")));
                // The new alias must also show up as HBAAlias in the general adapter listing on
                // the same connection.
                Assert.Equal($"alias-{way}", V(One("Get-MRVLFCAdapter -AdapterHandle 1001" + args), "HBAAlias"));
            }
        }
        finally { host.Run($"Update-MRVLFCAdapterAlias -HostHandle 1 -AdapterHandle 1001 -AliasName '{Adapter(0)["HBAAlias"]}'"); }
    }

    [Fact]
    public void PersonalityTypeWrittenIsReadBack()
    {
        // The target value is the other of the two types: "FC" becomes "CNA", and any other value
        // becomes "FC".
        string initial = (string)State("1002")["PersonalityType"], other = initial == "FC" ? "CNA" : "FC";
        try
        {
            foreach (var (way, args) in Ways)
            {
                Assert.Equal(initial, V(One("Get-MRVLFCAdapterPersonalityType -HostHandle 1 -AdapterHandle 1002" + args), "PersonalityType"));
                Assert.Equal("0", V(One($"Update-MRVLFCAdapterPersonalityType -HostHandle 1 -AdapterHandle 1002 -PersonalityType {other}{args}"), "ReturnValue"));
                Assert.Equal(other, V(One("Get-MRVLFCAdapterPersonalityType -HostHandle 1 -AdapterHandle 1002" + args), "PersonalityType"));
                // Restoring locally after each way lets the next way's first read again expect the
                // initial value.
                host.Run($"Update-MRVLFCAdapterPersonalityType -HostHandle 1 -AdapterHandle 1002 -PersonalityType {initial}");
            }
        }
        finally { host.Run($"Update-MRVLFCAdapterPersonalityType -HostHandle 1 -AdapterHandle 1002 -PersonalityType {initial}"); }
    }

    [Fact]
    public void FlashInformationComesFromTheAdapter()
    {
        // The build date and tool version come from the adapter's flash memo block, while the two
        // versions come from the adapter class instance.
        var memo = State("1002")["FlashMemoBlock"];
        foreach (var (way, output) in host.ThreeWays("Get-MRVLFCAdapterFlashInformation -HostHandle 1 -AdapterHandle 1002"))
        {
            var info = Assert.Single(output);
            // Comparing as tuples checks all four fields in one assertion and shows every mismatch
            // together.
            Assert.Equal(((string)Adapter(1)["FamilyFirmwareVersion"], (string)Adapter(1)["FlashMultiBootVersion"], (string)memo["MBIBuildDate"], (string)memo["FlashToolVersion"]),
                (V(info, "FamilyFWVersion"), V(info, "MBIVersion"), V(info, "MBIBuildDate"), V(info, "FlashToolVersion")));
        }
    }

    [Fact]
    public void FlashUpdateReadsTheImageFile()
    {
        string image = Temp("image.bin"), missing = Temp("missing.bin");
        // The image is 1234 zero bytes; the success message must report that byte count.
        File.WriteAllBytes(image, new byte[1234]);
        // Deleting the file first makes sure the second call gets a path that does not exist.
        File.Delete(missing);
        foreach (var (way, args) in Ways)
        {
            var done = One($"Update-MRVLFCFlashFromFile -HostHandle 1 -AdapterHandle 1001 -FileName '{image}'{args}");
            Assert.Equal("0", V(done, "ReturnValue"));
            Assert.Contains("1234 bytes written", V(done, "ResultMessage"));
            var failed = One($"Update-MRVLFCFlashFromFile -HostHandle 1 -AdapterHandle 1001 -FileName '{missing}'{args}");
            Assert.NotEqual("0", V(failed, "ReturnValue"));
            Assert.Contains("not found", V(failed, "ResultMessage"));
        }
    }

    [Fact]
    public void ConfigIsSavedToTheFileGiven()
    {
        foreach (var (way, args) in Ways)
        {
            string file = Temp($"serdes-{way}.cfg");
            // Deleting first ensures the lines read below were written by this call.
            File.Delete(file);
            Assert.Equal("0", V(One($"Save-MRVLFCAdapterConfigToFile -HostHandle 1 -AdapterHandle 1001 -ConfigFileName '{file}' -ConfigType SERDES_REGION{args}"), "ReturnValue"));
            // The saved file must contain a line "TxAmplitude=<value>" that matches the
            // SerdesRegion value in host.json for adapter 1001.
            Assert.Contains("TxAmplitude=" + State("1001")["SerdesRegion"]["TxAmplitude"], File.ReadAllLines(file));
        }
    }

    [Fact]
    public void ConfigFromFileShowsInTheGetter()
    {
        string file = Temp("table.cfg");
        // Writes a two-line FIRMWARE_TABLE file that carries the given tool ID, then loads it and
        // expects return code 0.
        void Apply(string tool, string args)
        {
            File.WriteAllText(file, "ConfigType=FIRMWARE_TABLE\nFlashToolID=" + tool + "\n");
            Assert.Equal("0", V(One($"Set-MRVLFCAdapterConfigFromFile -HostHandle 1 -AdapterHandle 1001 -ConfigFileName '{file}' -ConfigType FIRMWARE_TABLE{args}"), "ReturnValue"));
        }
        try
        {
            foreach (var (way, args) in Ways)
            {
                // Each way gets its own ID, such as "FT-cim", so the getter proves that this way's
                // write took effect.
                Apply("FT-" + way, args);
                Assert.Equal("FT-" + way, V(One("Get-MRVLFCAdapterFlashInformation -HostHandle 1 -AdapterHandle 1001" + args), "FlashToolID"));
            }
        }
        finally { Apply((string)State("1001")["FlashMemoBlock"]["FlashToolID"], ""); }
    }

    /// <summary>
    /// The MPI dump runs on adapter index 0 and should list ports 2001 and 2002. The RISC dump runs
    /// on index 1 and should list port 2003.
    /// </summary>
    [Theory]
    [InlineData("Save-MRVLFCMPIFirmwareDumpToFile", 0, "MPIFirmwareVersion", new[] { "2001", "2002" })]
    [InlineData("Save-MRVLFCRISCFirmwareDumpToFile", 1, "ActiveFirmwareVersion", new[] { "2003" })]
    public void FirmwareDumpIsWrittenFromTheAdapter(string command, int adapter, string version, string[] ports)
    {
        var a = Adapter(adapter);
        foreach (var (way, args) in Ways)
        {
            string file = Temp($"{command}-{way}.dmp");
            File.Delete(file);
            // The handle comes from the model instance, so each case targets the adapter whose
            // serial number and version it checks below.
            var dump = One($"{command} -HostHandle 1 -AdapterHandle {a["AdapterHandle"]} -FirmwareDumpFile '{file}'{args}");
            Assert.Equal("0", V(dump, "ReturnValue"));
            Assert.Equal(ports, ((IEnumerable<string>)dump.Properties["PhyPortHandles"].Value).ToArray());
            string text = File.ReadAllText(file);
            Assert.Contains((string)a["SerialNumber"], text);
            Assert.Contains((string)a[version], text);
        }
    }

    [Fact]
    public void UnknownHandleOrCountMismatchEndsTheCmdlet()
    {
        string file = Temp("errors.out");
        var commands = new[]
        {
            "Get-MRVLFCAdapterAlias", "Update-MRVLFCAdapterAlias -AliasName x", "Get-MRVLFCAdapterPersonalityType",
            "Update-MRVLFCAdapterPersonalityType -PersonalityType FC", "Get-MRVLFCAdapterFlashInformation",
            $"Update-MRVLFCFlashFromFile -FileName '{file}'", $"Save-MRVLFCAdapterConfigToFile -ConfigFileName '{file}' -ConfigType SERDES_REGION",
            $"Set-MRVLFCAdapterConfigFromFile -ConfigFileName '{file}' -ConfigType SERDES_REGION",
            $"Save-MRVLFCMPIFirmwareDumpToFile -FirmwareDumpFile '{file}'", $"Save-MRVLFCRISCFirmwareDumpToFile -FirmwareDumpFile '{file}'",
        };
        foreach (var command in commands)
        {
            foreach (var (way, args) in Ways)
            {
                // Handle 9999 matches no adapter, so every way must stop with a NoObjectFound
                // error that names the handle.
                var e = Assert.ThrowsAny<RuntimeException>(() => host.Run($"{command} -HostHandle 1 -AdapterHandle 9999{args}"));
                Assert.Contains("9999", e.Message);
                Assert.StartsWith("NoObjectFound", e.ErrorRecord.FullyQualifiedErrorId);
            }
            // The local way is skipped here: with one -CimSession or -ComputerName value, two host
            // and adapter handles must be refused as a count mismatch.
            foreach (var (way, args) in Ways.Skip(1))
            {
                var e = Assert.ThrowsAny<RuntimeException>(() => host.Run($"{command} -HostHandle 1,1 -AdapterHandle 1001,1002{args}"));
                Assert.StartsWith("InvalidArgumentCount", e.ErrorRecord.FullyQualifiedErrorId);
            }
            // one value for two adapters is refused before the first adapter is changed
            foreach (var two in command.Contains(" -") ? new[] { " -CimSession $s,$s", " -ComputerName 127.0.0.1,127.0.0.1 -Credential $cred" } : [])
            {
                var e = Assert.ThrowsAny<RuntimeException>(() => host.Run($"{command} -HostHandle 1,1 -AdapterHandle 1001,1002{two}"));
                Assert.StartsWith("InvalidArgumentCount", e.ErrorRecord.FullyQualifiedErrorId);
            }
        }
    }
}
