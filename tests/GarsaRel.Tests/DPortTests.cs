/*
 * Tests the D_Port enable, disable, NVRAM read and diagnostic cmdlets against host.json, each way
 * in Ways. Stored looks up a model instance by port handle, and DPortValue reads the NVRAM flag
 * through the getter. SetAndReadBack applies a setter on one connection, confirms the flag on the
 * same connection, then undoes the change locally, so each way begins from the opposite state. The
 * last test expects unknown handles and mismatched counts to end every cmdlet.
 */
using System.Management.Automation;
using System.Text.Json.Nodes;
using Xunit;

namespace GarsaRel.Tests;

/// <summary>D_Port: Enable-/Disable-MRVLFCDPort, Get-MRVLFCAdapterNVRAMVarEnableDPortValue, Start-MRVLFCDPortDiagTest.</summary>
[Collection("FcHost")]
public sealed class DPortTests(HostFixture host)
{
    static readonly string[] Ways = { "", " -CimSession $s", " -ComputerName 127.0.0.1 -Credential $cred" };

    /// <summary>
    /// First throws if no instance of the class has that handle.
    /// </summary>
    JsonObject Stored(string className, ulong port) => host.Model["Classes"][className]["Instances"].AsArray()
        .Select(i => i.AsObject()).First(i => (ulong)i["PhyPortHandle"] == port);

    /// <summary>
    /// The two positional arguments are the host handle 1 and the port; the flag is returned as
    /// text, such as "1" or "0".
    /// </summary>
    string DPortValue(ulong port, string way) => host.Run($"Get-MRVLFCAdapterNVRAMVarEnableDPortValue 1 {port}{way}").Single().Properties["NVRAMVarEnableDPort"].Value.ToString();

    /// <summary>Runs a D_Port setter the three ways, each followed by the getter the same way.</summary>
    void SetAndReadBack(string setter, ulong port, string expected)
    {
        foreach (var way in Ways)
        {
            var result = host.Run($"{setter} 1 {port}{way}").Single();
            Assert.Equal(0u, result.Properties["ReturnValue"].Value);
            // The message is expected to say "enabled" for an expected value of "1" and "disabled"
            // otherwise.
            Assert.Contains(expected == "1" ? "enabled" : "disabled", (string)result.Properties["ResultMessage"].Value);
            Assert.Equal(expected, DPortValue(port, way));
            // The opposite cmdlet is run locally; otherwise the next way would find the flag
            // already set, and its write would prove nothing.
            host.Run($"{(setter.StartsWith("Enable") ? "Disable" : "Enable")}-MRVLFCDPort 1 {port}");
            // Confirms the undo before the next way.
            Assert.NotEqual(expected, DPortValue(port, ""));
        }
    }

    [Fact]
    public void GetDPortValueReadsHostJson()
    {
        foreach (ulong port in new ulong[] { 2001, 2002 })
            foreach (var way in Ways)
                Assert.Equal(Stored("MiviBexFC_DPort_DiagTest", port)["NVRAMVarEnableDPort"].ToString(), DPortValue(port, way));
    }

    [Fact]
    public void EnableDPortIsReadBack() => SetAndReadBack("Enable-MRVLFCDPort", 2002, "1");

    [Fact]
    public void DisableDPortIsReadBack() => SetAndReadBack("Disable-MRVLFCDPort", 2001, "0");

    [Fact]
    public void StartDPortDiagTestReportsThePortAndItsCable()
    {
        var port = Stored("MiviBexFC_Port", 2001);
        var dport = Stored("MiviBexFC_DPort_DiagTest", 2001);
        foreach (var (way, output) in host.ThreeWays("Start-MRVLFCDPortDiagTest 1 2001"))
        {
            var r = output.Single().Properties;
            Assert.Equal(0u, r["ReturnValue"].Value);
            Assert.Equal((string)port["PortName"], r["HBAPortName"].Value);
            Assert.Equal((string)port["PortID"], r["HBAPortId"].Value);
            Assert.Equal((byte)0, r["HBAOveralTestResult"].Value);
            // Both values derive from the stored cable length: 5 meters would give "5 m" and "50
            // ns", that is, 10 ns per meter.
            Assert.Equal((uint)dport["CableLengthMeters"] + " m", r["CableLinkDistance"].Value);
            Assert.Equal((uint)dport["CableLengthMeters"] * 10 + " ns", r["RoundtripLinkLatency"].Value);
        }
    }

    /// <summary>The message of the terminating error of a command (rethrown, as a script would see it).</summary>
    string Error(string command) => Assert.ThrowsAny<RuntimeException>(() => host.Run(command)).Message;

    [Fact]
    public void UnknownHandleOrCountMismatchIsTerminating()
    {
        foreach (var cmdlet in new[] { "Enable-MRVLFCDPort", "Disable-MRVLFCDPort", "Get-MRVLFCAdapterNVRAMVarEnableDPortValue", "Start-MRVLFCDPortDiagTest" })
        {
            foreach (var way in Ways)
                Assert.Contains("2999", Error($"{cmdlet} 1 2999{way}"));
            // With one session or computer name, the two handles must be refused as a mismatch.
            foreach (var way in Ways.Skip(1))
                Assert.Contains("does not match", Error($"{cmdlet} 1,1 2001,2002{way}"));
        }
    }
}
