using System.Management.Automation;
using System.Text.Json.Nodes;
using Xunit;

namespace GarsaRel.Tests;

/// <summary>The port diagnostic tests (Start-/Reset-...DiagnosticTest) and the RDP read, each run the three ways.</summary>
[Collection("FcHost")]
public sealed class DiagnosticsTests(HostFixture host)
{
    const string Wwpn = "50:06:01:68:08:20:1a:01"; // the target of port 2001 in host.json

    /// <summary>Runs the command the three ways; each way gives one object, which is checked.</summary>
    void ThreeWays(string command, Action<PSObject> check)
    {
        // The label names the way in the failure message; the count is checked before output[0] is
        // read, so a way that gives nothing fails with that message rather than an index error.
        foreach (var (way, output) in host.ThreeWays(command))
        {
            Assert.True(output.Count == 1, way + " gave " + output.Count + " objects");
            check(output[0]);
        }
    }

    static object P(PSObject o, string name) => o.Properties[name].Value;

    /// <summary>
    /// Widens any integer property to long, so that uint, ushort and int outputs all compare with
    /// the same long expectations.
    /// </summary>
    static long N(PSObject o, string name) => Convert.ToInt64(P(o, name));

    /// <summary>
    /// The port argument is the instance position in host.json, not the PhyPortHandle.
    /// </summary>
    JsonNode Defaults(string className, int port) => host.Model["Classes"][className]["Instances"][port];

    /// <summary>
    /// Joins every property but the two handles as "Name=Value" with ", ", e.g. "A=1, B=2"; the
    /// Reset facts expect ResultMessage to end with this list of defaults.
    /// </summary>
    string Settings(string className, int port)
        => string.Join(", ", Defaults(className, port).AsObject().Where(p => p.Key is not ("HostHandle" or "PhyPortHandle")).Select(p => p.Key + "=" + p.Value));

    [Fact]
    public void StartLoopbackTestRunsThePassesAsked() => ThreeWays(
        "Start-MRVLFCPortLoopbackDiagnosticTest 1 2001 -iNumberOfTest 3 -iTestType STOP -iPatternType USER -iLoopBackType INTERNAL_LOOPBACK -iDataSize DataSize_64 -acTestPattern A1B2", o =>
        {
            // Three passes of DataSize_64 account for the "3 passes of 64 bytes" in the message.
            Assert.Equal("COMPLETE", P(o, "iLoopbackTestStatus").ToString());
            Assert.Equal(0, N(o, "lCRCError"));
            Assert.Contains("3 passes of 64 bytes, 0 bytes differed", (string)P(o, "ResultMessage"));
        });

    [Fact]
    public void ResetLoopbackTestRestoresTheDefaults()
    {
        // Runs once, over $s only, to change port 2003 away from its defaults; instance 2 holds
        // those defaults.
        host.Run("Start-MRVLFCPortLoopbackDiagnosticTest 1 2003 -iNumberOfTest 7 -iTestType LOOP -iPatternType PATTERN_00 -iLoopBackType MAX_IO -iDataSize DataSize_8 -CimSession $s");
        var d = Defaults("MiviBexFC_Port_Loopback_DiagTest", 2);
        ThreeWays("Reset-MRVLFCPortLoopbackDiagnosticTest 1 2003", o =>
        {
            Assert.Equal((long)d["iNumberOfTest"], N(o, "iNumberOfTest"));
            Assert.Equal((long)d["iPatternType"], N(o, "iPatternType"));
            Assert.Equal((long)d["iLoopBackType"], N(o, "iLoopBackType"));
            Assert.Equal((long)d["iDataSize"], N(o, "iDataSize"));
        });
    }

    [Fact]
    public void StartEchoTestEchoesEachIteration() => ThreeWays(
        $"Start-MRVLFCPortEchoDiagnosticTest 1 2001 -TargetWWPN {Wwpn} -iIteration 4 -iStopOnError IGNORE -iAddressType ADDRESSTYPE_PORT", o =>
        {
            Assert.Equal(0, N(o, "ReturnValue"));
            // Four iterations must send and receive four frames.
            Assert.Equal(4, N(o, "FrameSent"));
            Assert.Equal(4, N(o, "FrameReceived"));
            Assert.Contains(Wwpn, (string)P(o, "ElsEchoTestMessage"));
        });

    [Fact]
    public void ResetEchoTestRestoresTheDefaults()
    {
        // Changes port 2002, instance 1, before the reset so that the restored values are checked
        // against the defaults.
        host.Run($"Start-MRVLFCPortEchoDiagnosticTest 1 2002 -TargetWWPN {Wwpn} -iIteration 9 -iStopOnError STOP -iAddressType ADDRESSTYPE_PORTID -CimSession $s");
        ThreeWays("Reset-MRVLFCPortEchoDiagnosticTest 1 2002",
            o => Assert.EndsWith(Settings("MiviBexFC_Port_FCEcho_DiagTest", 1), (string)P(o, "ResultMessage")));
    }

    [Fact]
    public void StartPingTestPingsTheTarget() => ThreeWays(
        $"Start-MRVLFCPortPingDiagnosticTest 1 2001 -TargetWWPN {Wwpn} -iIteration 4 -iStopOnError IGNORE", o =>
        {
            Assert.Equal(0, N(o, "ReturnValue"));
            Assert.Equal($"4 of 4 pings to {Wwpn} answered", P(o, "Message"));
            // FCPortInstanceID of port 2001 is expected to equal the PortName of instance 0 of
            // MiviBexFC_Port.
            Assert.Equal((string)host.Model["Classes"]["MiviBexFC_Port"]["Instances"][0]["PortName"], P(o, "FCPortInstanceID"));
        });

    [Fact]
    public void ResetPingTestRestoresTheDefaults()
    {
        host.Run($"Start-MRVLFCPortPingDiagnosticTest 1 2002 -TargetWWPN {Wwpn} -iIteration 9 -iStopOnError STOP -CimSession $s");
        ThreeWays("Reset-MRVLFCPortPingDiagnosticTest 1 2002",
            o => Assert.EndsWith(Settings("MiviBexFC_Port_FCPing_DiagTest", 1), (string)P(o, "ResultMessage")));
    }

    [Fact]
    public void StartLinkStatusTestListsTheDevicesOfThePort()
    {
        // Instance 1 of MiviBexFC_Port_Target is taken as the only device of port 2002, so each
        // array holds one element.
        var target = host.Model["Classes"]["MiviBexFC_Port_Target"]["Instances"][1];
        var counts = Defaults("MiviBexFC_Port_LinkStatus_DiagTest", 1);
        ThreeWays("Start-MRVLFCPortLinkStatusDiagnosticTest 1 2002", o =>
        {
            Assert.Equal("Up", P(o, "LinkStatus"));
            Assert.Equal(new[] { (string)target["PortWWN"] }, (string[])P(o, "acPortWWN"));
            // The per-device counters come from the LinkStatus defaults of instance 1.
            Assert.Equal(new[] { (uint)counts["lInvalidCRCCount"] }, (uint[])P(o, "lInvalidCRCCount"));
        });
    }

    [Fact]
    public void ResetLinkStatusTestRestoresTheDefaults()
    {
        host.Run("Start-MRVLFCPortLinkStatusDiagnosticTest 1 2001 -CimSession $s");
        ThreeWays("Reset-MRVLFCPortLinkStatusDiagnosticTest 1 2001",
            o => Assert.EndsWith(Settings("MiviBexFC_Port_LinkStatus_DiagTest", 0), (string)P(o, "ResultMessage")));
    }

    [Fact]
    public void StartReadWriteBufferTestRunsEachTest() => ThreeWays(
        "Start-MRVLFCPortReadWriteBufferDiagnosticTest 1 2001 -iNumberOfTest 2 -iTestIncrement 4 -iPatternType PATTERN_AA_10101010 -iDataSize DataSize_8", o =>
        {
            // DataSize_8 with increment 4: test 1 moves 8 bytes and test 2 moves 8 + 4 = 12; two
            // tests give two miscompare counts.
            Assert.Equal(new uint[] { 0, 0 }, (uint[])P(o, "lDataMiscompare"));
            Assert.Equal(new[] { "Test 1: 8 bytes written and read back, 0 differed", "Test 2: 12 bytes written and read back, 0 differed" },
                (string[])P(o, "acReadWriteBufferTestMessage"));
        });

    [Fact]
    public void EachUserRunTakesTheNextPatternLocallyAsOverSessions()
    {
        // Runs once without a session and once with $s twice, one session for each handle pair.
        foreach (var way in new[] { "", " -CimSession $s,$s" })
        {
            var runs = host.Run("Start-MRVLFCPortReadWriteBufferDiagnosticTest 1,1 2001,2002 -iNumberOfTest 1,1 -iTestIncrement 1,1 -iPatternType USER,USER -iDataSize DataSize_8,DataSize_8 -acTestPattern A1,ZZ" + way);
            // The two USER runs carry patterns A1 and ZZ; the second is expected to return 1,
            // which shows that each run used its own pattern.
            Assert.Equal(new[] { 0L, 1L }, runs.Select(o => N(o, "ReturnValue")));
        }
    }

    [Fact]
    public void ResetReadWriteBufferTestRestoresTheDefaults()
    {
        // Moves port 2003 to a USER pattern and other sizes, so that each field the reset restores
        // differs from its default.
        host.Run("Start-MRVLFCPortReadWriteBufferDiagnosticTest 1 2003 -iNumberOfTest 1 -iTestIncrement 3 -iPatternType USER -iDataSize DataSize_16 -acTestPattern 0A0B -CimSession $s");
        var d = Defaults("MiviBexFC_Port_ReadWriteBuffer_DiagTest", 2);
        ThreeWays("Reset-MRVLFCPortReadWriteBufferDiagnosticTest 1 2003", o =>
        {
            Assert.Equal((long)d["iNumberOfTest"], N(o, "iNumberOfTest"));
            Assert.Equal((long)d["iTestIncrement"], N(o, "iTestIncrement"));
            Assert.Equal((long)d["iPatternType"], N(o, "iPatternType"));
            Assert.Equal((string)d["acTestPattern"], P(o, "acTestPattern"));
        });
    }

    [Fact]
    public void StartCTCommandTestSendsTheIterations() => ThreeWays(
        $"Start-MRVLFCPortCTCommandDiagnosticTest 1 2001 -TargetWWPN {Wwpn} -iIteration 2 -iStopOnError STOP -CTDiagType CT_FABRIC_TRACEROUTE_REQUEST", o =>
        {
            Assert.Equal(0, N(o, "ReturnValue"));
            // CT_FABRIC_TRACEROUTE_REQUEST shows up as "CT fabric trace route" in the message,
            // with both iterations answered.
            Assert.Equal($"CT fabric trace route to {Wwpn}: 2 of 2 answered", P(o, "ResultMessage"));
        });

    [Fact]
    public void ResetCTCommandTestRestoresTheDefaults()
    {
        host.Run($"Start-MRVLFCPortCTCommandDiagnosticTest 1 2001 -TargetWWPN {Wwpn} -iIteration 8 -iStopOnError LOOP -CTDiagType CT_PING_REQUEST -CimSession $s");
        var d = Defaults("MiviBexFC_Port_CTCommand_Diag", 0);
        ThreeWays("Reset-MRVLFCPortCTCommandDiagnosticTest 1 2001", o =>
        {
            Assert.Equal((long)d["iIteration"], N(o, "iIteration"));
            Assert.Equal((long)d["iStopOnError"], N(o, "iStopOnError"));
        });
    }

    [Fact]
    public void StartRDPTestReadsThePortsDiagnosticParameters()
    {
        var port = host.Model["Classes"]["MiviBexFC_Port"]["Instances"][1];
        // The RDP output is an array of "Name: value" lines, checked against port 2002's PortName
        // and its stored SFP temperature.
        var rdp = Defaults("MiviBexFC_Port_FCRDP_DiagTest", 1);
        ThreeWays("Start-MRVLFCPortRDPDiagnosticTest 1 2002", o =>
        {
            var data = (string[])P(o, "RdpData");
            Assert.Contains("PortName: " + port["PortName"], data);
            Assert.Contains("SfpTemperature: " + rdp["SfpTemperature"], data);
        });
    }

    /// <summary>The message of the terminating error that a command ends with.</summary>
    string Fails(string command)
        => Assert.ThrowsAny<RuntimeException>(() => host.Run(command)).Message;

    [Fact]
    public void UnknownHandleAndCountMismatchEndTheCommand()
    {
        // Runs the three ways itself, since the command is expected to end with an error; every
        // way must report the same handle filter for host 1 and port 9999.
        foreach (var suffix in new[] { "", " -CimSession $s", " -ComputerName 127.0.0.1 -Credential $cred" })
            Assert.Contains("((HostHandle LIKE '1')) AND ((PhyPortHandle LIKE '9999'))", Fails("Reset-MRVLFCPortPingDiagnosticTest 1 9999" + suffix));
        // Two sessions against one handle pair is a count that does not pair up.
        Assert.Contains("does not match", Fails("Start-MRVLFCPortRDPDiagnosticTest 1 2001 -CimSession $s,$s"));
        // Two handle pairs against one ComputerName ends the command the same way.
        Assert.Contains("does not match", Fails("Start-MRVLFCPortRDPDiagnosticTest 1,1 2001,2002 -ComputerName 127.0.0.1 -Credential $cred"));
    }
}
