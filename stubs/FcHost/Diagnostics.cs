// Stand-in for the managed server (see README.md): the port diagnostic tests — loopback, FC echo, FC
// ping, link status, read/write buffer, CT command — and the RDP read. Each test class keeps its
// settings as instance properties: RunDiagTest stores the settings it is given and runs with them,
// ResetToDefaultSettings puts back those of host.json. REST: POST fcport/{test} runs, PUT resets.
namespace FcHost;

public sealed class Diagnostics : IOperations
{
    const string Loopback = "MiviBexFC_Port_Loopback_DiagTest", Echo = "MiviBexFC_Port_FCEcho_DiagTest",
        Ping = "MiviBexFC_Port_FCPing_DiagTest", LinkStatus = "MiviBexFC_Port_LinkStatus_DiagTest",
        ReadWrite = "MiviBexFC_Port_ReadWriteBuffer_DiagTest", CT = "MiviBexFC_Port_CTCommand_Diag", Rdp = "MiviBexFC_Port_FCRDP_DiagTest";

    Server server;

    public void Register(Server server)
    {
        this.server = server;
        var tests = new (string Class, string Action, Func<Instance, Result> Run, string List)[]
        {
            (Loopback, "portloopbackdiagtest", RunLoopback, null), (Echo, "portechodiagtest", RunEcho, null),
            (Ping, "portpingdiagtest", RunPing, null), (LinkStatus, "portlinkstatusdiagtest", RunLinkStatus, "LinkStatusTestList"),
            (ReadWrite, "portreadwritebufferdiagtest", RunReadWrite, "ReadWriteDiagTestList"), (CT, "portctdiagtest", RunCT, null),
        };
        foreach (var (cls, action, run, list) in tests)
        {
            server.Method(cls, "RunDiagTest", (t, args) => Start(t, args, run));
            server.Method(cls, "ResetToDefaultSettings", (t, _) => Reset(t));
            server.Rest("POST", "fcport", action, q => Record(server.OnInstance(cls, q, t => Start(t, q, run), "HostHandle", "PhyPortHandle"), list));
            server.Rest("PUT", "fcport", action, q => Record(server.OnInstance(cls, q, Reset, "HostHandle", "PhyPortHandle"), null));
        }
        server.Method(Rdp, "RunDiagTest", (t, _) => RunRdp(t));
        server.Rest("GET", "fcport", "rdpdata", q => Record(server.OnInstance(Rdp, q, RunRdp, "HostHandle", "PhyPortHandle"), null));
    }

    /// <summary>The REST record; with a list name, the array out-parameters become one row for each element.</summary>
    static Dictionary<string, object> Record(Result result, string list)
    {
        var record = result.ToRecord();
        if (list == null) return record;
        var arrays = result.Out.Where(p => p.Value is Array && p.Value is not string).ToList();
        int count = arrays.Select(p => ((Array)p.Value).Length).DefaultIfEmpty(0).Max();
        foreach (var p in arrays) record.Remove(p.Name);
        record[list] = Enumerable.Range(0, count).Select(i => arrays.ToDictionary(p => p.Name, p => ((Array)p.Value).GetValue(i))).ToList();
        return record;
    }

    /// <summary>Stores the settings given (those the class keeps) and runs the test with them.</summary>
    static Result Start(Instance t, Args args, Func<Instance, Result> run)
    {
        foreach (var name in args.Names.Where(n => t.Has(n) && !t.Prop(n).Key && args.Has(n)))
            t[name] = args[name];
        return run(t);
    }

    Result Reset(Instance t)
    {
        var defaults = server.Model.StoredDefaults(t.Class).First(d => Equals(d["HostHandle"], t["HostHandle"]) && Equals(d["PhyPortHandle"], t["PhyPortHandle"]));
        var settings = t.Props.Where(p => !p.Key).ToList();
        foreach (var p in settings) p.Value = defaults[p.Name];
        var result = Result.Message(0,
            $"Settings of port {t["PhyPortHandle"]} reset to defaults: " + string.Join(", ", settings.Select(p => p.Name + "=" + p.Value)));
        foreach (var p in settings) result.With(p.Name, p.Type, p.Value);
        return result;
    }

    Instance Port(Instance t) => server.Instances(Inventory.Port).First(p => Equals(p["PhyPortHandle"], t["PhyPortHandle"]));

    IEnumerable<Instance> Targets(Instance t) => server.Instances(Inventory.Target).Where(x => Equals(x["PortHandle"], t["PhyPortHandle"]));

    /// <summary>The bytes of a test pattern; null when a USER pattern is not hex.</summary>
    static byte[] Pattern(int type, string user, int pass)
    {
        switch (type)
        {
            case 0: var random = new byte[16]; new Random(pass).NextBytes(random); return random;
            case 1: return new byte[] { 0xBC, 0xBC, 0x23, 0x47, 0x6B, 0x8F, 0xB3, 0xD7 };
            case 2: return new byte[] { 0xBC, 0xB5, 0xD7, 0x4A, 0x7E, 0x7E, 0x7E, 0x7E };
            case 3: return new byte[] { 0x7F, 0x7F, 0x7F, 0x7F, 0x80, 0x80, 0x80, 0x80 };
            case 4: try { return string.IsNullOrEmpty(user) ? null : Convert.FromHexString(user); } catch (FormatException) { return null; }
            default: return new byte[] { new byte[] { 0x00, 0x55, 0x5A, 0xA5, 0xAA, 0xFF }[type - 5] };
        }
    }

    static byte[] Fill(byte[] pattern, int size) => Enumerable.Range(0, size).Select(i => pattern[i % pattern.Length]).ToArray();

    /// <summary>Sends the pattern round the loop once for each test and compares what came back.</summary>
    Result RunLoopback(Instance t)
    {
        int type = t.Get<int>("iPatternType"), size = t.Get<int>("iDataSize");
        uint tests = t.Get<uint>("iNumberOfTest");
        bool online = (string)Port(t)["HBAStatus"] == "Online";
        if (Pattern(type, (string)t["acTestPattern"], 0) == null || tests == 0)
            return Result.Message(1, "Invalid test parameters: iNumberOfTest must be above 0 and a USER pattern must be hex")
                .With("iLoopbackTestStatus", "SInt32", 2).With("lCRCError", "SInt32", 0).With("lDisparityError", "SInt32", 0).With("lFrameLengthError", "SInt32", 0);
        int mismatches = 0, lengthErrors = 0;
        for (int pass = 0; pass < tests && online; pass++)
        {
            byte[] sent = Fill(Pattern(type, (string)t["acTestPattern"], pass), size);
            // back is a clone of sent, so in this stub mismatches and length errors always stay 0;
            // a real loopback compares the bytes that return through the port.
            byte[] back = (byte[])sent.Clone();
            mismatches += sent.Zip(back).Count(b => b.First != b.Second);
            lengthErrors += sent.Length == back.Length ? 0 : 1;
        }
        return new Result(online ? 0u : 3u)
            .With("ResultMessage", "String", online ? $"Loopback test complete: {tests} passes of {size} bytes, {mismatches} bytes differed" : "Loop down: port is " + Port(t)["HBAStatus"])
            .With("iLoopbackTestStatus", "SInt32", online ? 1 : 3).With("lCRCError", "SInt32", mismatches)
            .With("lDisparityError", "SInt32", 0).With("lFrameLengthError", "SInt32", lengthErrors);
    }

    /// <summary>The target of the port that a WWPN (or, for address type PORTID, a port ID) names.</summary>
    Instance FindTarget(Instance t, string address, bool byPortId = false)
        => Targets(t).FirstOrDefault(x => string.Equals((string)x[byPortId ? "PortID" : "PortWWN"], address, StringComparison.OrdinalIgnoreCase));

    Result RunEcho(Instance t)
    {
        int iterations = t.Get<int>("iIteration");
        string wwpn = (string)t["TargetWWPN"];
        var target = FindTarget(t, wwpn, t.Get<int>("iAddressType") == 3);
        // No frames go out in this stub: when a target is found every iteration counts as
        // received, and the elapsed time is derived from the count rather than measured.
        int sent = target == null && t.Get<int>("iStopOnError") == 1 ? Math.Min(1, iterations) : iterations, received = target == null ? 0 : iterations;
        return new Result(target == null ? 2u : 0u)
            .With("ResultMessage", "String", target == null ? $"No target {wwpn} on port {t["PhyPortHandle"]}" : "Echo test complete")
            .With("FrameSent", "UInt32", sent).With("FrameReceived", "UInt32", received).With("ResponseLength", "UInt32", received * 12)
            .With("ElsEchoTestStatus", "SInt32", target == null ? 1 : 0)
            .With("ElsEchoTestMessage", "String", $"{received} of {sent} echo frames returned by {wwpn}")
            .With("uElapsedTime", "UInt32", sent * 2).With("Status", "UInt32", target == null ? 1 : 0);
    }

    Result RunPing(Instance t)
    {
        int iterations = t.Get<int>("iIteration");
        string wwpn = (string)t["TargetWWPN"];
        var target = FindTarget(t, wwpn);
        int sent = target == null && t.Get<int>("iStopOnError") == 1 ? Math.Min(1, iterations) : iterations;
        return new Result(target == null ? 2u : 0u)
            .With("ResultMessage", "String", target == null ? $"No target {wwpn} on port {t["PhyPortHandle"]}" : "Ping test complete")
            .With("uElapsedTime", "UInt32", sent * 3).With("FCPortInstanceID", "String", Port(t)["PortName"])
            .With("Message", "String", $"{(target == null ? 0 : sent)} of {sent} pings to {wwpn} answered");
    }

    Result RunCT(Instance t)
    {
        int iterations = t.Get<int>("iIteration"), type = t.Get<int>("CTDiagType");
        string wwpn = (string)t["TargetWWPN"];
        var target = FindTarget(t, wwpn);
        if (type != 1 && type != 2)
            return Result.Message(1, $"Invalid CTDiagType {type}").With("uElapsedTime", "UInt32", 0);
        string kind = type == 1 ? "CT ping" : "CT fabric trace route";
        return new Result(target == null ? 2u : 0u)
            .With("ResultMessage", "String", target == null ? $"No target {wwpn} on port {t["PhyPortHandle"]}" : $"{kind} to {wwpn}: {iterations} of {iterations} answered")
            .With("uElapsedTime", "UInt32", target == null ? 0 : iterations * type * 4);
    }

    /// <summary>One row for each device the port sees, with the counters the class keeps; each run counts one I/O for each device.</summary>
    Result RunLinkStatus(Instance t)
    {
        var targets = Targets(t).ToList();
        var port = Port(t);
        t["lIOCount"] = t.Get<uint>("lIOCount") + (uint)targets.Count;
        bool up = (string)port["HBAStatus"] == "Online";
        uint[] Each(string name) => targets.Select(_ => t.Get<uint>(name)).ToArray();
        uint[] zeros = targets.Select(_ => 0u).ToArray();
        return new Result(up ? 0u : 1u)
            .With("ResultMessage", "String", $"Link status of {targets.Count} devices read")
            .With("LinkStatus", "String", up ? "Up" : "Down")
            .With("iLinkStatus", "SInt32Array", targets.Select(x => (string)x["LinkStatus"] == "Up" ? 1 : 0).ToArray())
            .With("iLoopID", "UInt32Array", targets.Select(x => (uint)x.Get<int>("TargetID")).ToArray())
            .With("lControllerErrorCount", "UInt32Array", zeros).With("lDeviceErrorCount", "UInt32Array", zeros)
            .With("lIOCount", "UInt32Array", Each("lIOCount")).With("lMegabyteCount", "UInt32Array", Each("lMegabyteCount"))
            .With("lLipResetCount", "UInt32Array", zeros).With("lInterruptCount", "UInt32Array", zeros)
            .With("lLossOfSyncCount", "UInt32Array", Each("lLossOfSyncCount")).With("lLossOfSignalCount", "UInt32Array", Each("lLossOfSignalCount"))
            .With("lPrimitiveSeqProtocolErrorCount", "UInt32Array", zeros).With("lInvalidTranmissionWordCount", "UInt32Array", zeros)
            .With("lInvalidCRCCount", "UInt32Array", Each("lInvalidCRCCount"))
            .With("acPortID", "StringArray", targets.Select(x => (string)x["PortID"]).ToArray())
            .With("acNodeWWN", "StringArray", targets.Select(x => (string)x["NodeWWN"]).ToArray())
            .With("acPortWWN", "StringArray", targets.Select(x => (string)x["PortWWN"]).ToArray())
            .With("acDevType", "StringArray", targets.Select(x => (string)x["RemoteType"]).ToArray())
            .With("iStatus", "SInt32Array", targets.Select(x => (string)x["Status"] == "Online" ? 0 : 1).ToArray())
            .With("acStatus", "StringArray", targets.Select(x => (string)x["Status"]).ToArray())
            .With("acReservedStatus", "StringArray", targets.Select(_ => "").ToArray())
            .With("acLinkStatusMessage", "StringArray", targets.Select(x => $"Link {x["LinkStatus"]} to {x["PortWWN"]}").ToArray())
            .With("lLinkFailureCount", "UInt32Array", Each("lLinkFailureCount"));
    }

    /// <summary>One row for each test: the buffer is written, read back and compared; each test grows by iTestIncrement.</summary>
    Result RunReadWrite(Instance t)
    {
        int type = t.Get<int>("iPatternType"), size = t.Get<int>("iDataSize");
        uint tests = t.Get<uint>("iNumberOfTest"), step = t.Get<uint>("iTestIncrement");
        if (Pattern(type, (string)t["acTestPattern"], 0) == null)
            return Result.Message(1, "Invalid test parameters: a USER pattern must be hex")
                .With("iReadWriteBufferTestStatus", "UInt32Array", new uint[0]).With("acReadWriteBufferTestMessage", "StringArray", new string[0])
                .With("lDataMiscompare", "UInt32Array", new uint[0]).With("lLinkFailure", "UInt32Array", new uint[0]).With("lSyncLoss", "UInt32Array", new uint[0])
                .With("lSignalLoss", "UInt32Array", new uint[0]).With("lInvalidCRC", "UInt32Array", new uint[0]).With("iStatus", "SInt32Array", new int[0]);
        var miscompares = new List<uint>();
        var messages = new List<string>();
        for (int pass = 0; pass < tests; pass++)
        {
            int length = size + (int)(pass * step);
            byte[] written = Fill(Pattern(type, (string)t["acTestPattern"], pass), length);
            byte[] buffer = new byte[length];
            // The buffer is copied in memory rather than written to the adapter and read back, so
            // in this stub every test reports 0 miscompares.
            Array.Copy(written, buffer, length);
            miscompares.Add((uint)written.Zip(buffer).Count(b => b.First != b.Second));
            messages.Add($"Test {pass + 1}: {length} bytes written and read back, {miscompares[^1]} differed");
        }
        uint[] zeros = miscompares.Select(_ => 0u).ToArray();
        return Result.Message(0, $"Read/write buffer test complete: {tests} tests")
            .With("iReadWriteBufferTestStatus", "UInt32Array", miscompares.Select(m => m == 0 ? 1u : 4u).ToArray())
            .With("acReadWriteBufferTestMessage", "StringArray", messages.ToArray())
            .With("lDataMiscompare", "UInt32Array", miscompares.ToArray()).With("lLinkFailure", "UInt32Array", zeros)
            .With("lSyncLoss", "UInt32Array", zeros).With("lSignalLoss", "UInt32Array", zeros).With("lInvalidCRC", "UInt32Array", zeros)
            .With("iStatus", "SInt32Array", miscompares.Select(m => m == 0 ? 0 : 1).ToArray());
    }

    /// <summary>The read diagnostic parameters of the port: its identity and speed, and the optics values the class keeps.</summary>
    Result RunRdp(Instance t)
    {
        var port = Port(t);
        var data = new[] { "PortName", "PortID", "ActualDataRate", "SupportedSpeed" }.Select(n => $"{n}: {port[n]}")
            .Concat(t.Props.Where(p => !p.Key).Select(p => $"{p.Name}: {p.Value}")).ToArray();
        return Result.Message(0, $"RDP data of port {port["PortName"]}").With("RdpData", "StringArray", data);
    }
}
