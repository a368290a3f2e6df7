// Stand-in for the managed server (see README.md): D_Port of each physical port — the NVRAM
// variable EnableDPort that EnableDPort/DisableDPort set and getAdapterNVRAMVarEnableDPortValue reads,
// and RunDiagTest, whose results are computed from the port and its stored optics and cable.
// CIM class MiviBexFC_DPort_DiagTest; REST GET|PUT|POST /fcport/dport?HostHandle&PhyPortHandle[&Value].
using System.Globalization;

namespace FcHost;

public sealed class DPort : IOperations
{
    const string Class = "MiviBexFC_DPort_DiagTest";
    Server server;

    public void Register(Server server)
    {
        this.server = server;
        server.Method(Class, "EnableDPort", (t, _) => Set(t, 1));
        server.Method(Class, "DisableDPort", (t, _) => Set(t, 0));
        server.Method(Class, "getAdapterNVRAMVarEnableDPortValue", (t, _) => Value(t));
        server.Method(Class, "RunDiagTest", (t, _) => RunDiagTest(t));
        server.Rest("PUT", "fcport", "dport", q => Rest(q, t => Set(t, q.U32("Value"))));
        server.Rest("GET", "fcport", "dport", q => Rest(q, t =>
        {
            var r = Value(t);
            return r.ReturnValue == 0 ? r.With("Value", "UInt32", r["NVRAMVarEnableDPort"]) : r;
        }));
        server.Rest("POST", "fcport", "dport", q => Rest(q, RunDiagTest));
    }

    /// <summary>The REST record of an operation on the D_Port instance that the query's handles name.</summary>
    Dictionary<string, object> Rest(Args q, Func<Instance, Result> op)
        => server.OnInstance(Class, q, op, "HostHandle", "PhyPortHandle").ToRecord();

    Instance PortOf(Instance t) => server.Instances(Inventory.Port).First(p => Equals(p["PhyPortHandle"], t["PhyPortHandle"]));

    Result Set(Instance t, uint value)
    {
        if (value > 1) return Result.Message(1, "Invalid value " + value + ": 0 disables D_Port, 1 enables it");
        t["NVRAMVarEnableDPort"] = value;
        return Result.Message(0, "D_Port " + (value == 1 ? "enabled" : "disabled") + " on port " + PortOf(t)["PortName"]);
    }

    Result Value(Instance t)
        => new Result().With("NVRAMVarEnableDPort", "UInt32", t["NVRAMVarEnableDPort"])
            .With("ResultMessage", "String", "NVRAM variable EnableDPort of port " + PortOf(t)["PortName"] + " is " + t["NVRAMVarEnableDPort"]);

    Result RunDiagTest(Instance t)
    {
        var port = PortOf(t);
        bool enabled = t.Get<uint>("NVRAMVarEnableDPort") == 1;
        double tx = t.Get<double>("TxPowerDbm"), rx = t.Get<double>("RxPowerDbm"), allowed = t.Get<double>("AllowablePowerLossDb"), loss = tx - rx;
        uint meters = t.Get<uint>("CableLengthMeters");
        var adapters = server.Instances(Inventory.Adapter).Select(a => a["AdapterHandle"]).ToList();
        string Dbm(double v) => v.ToString("F1", CultureInfo.InvariantCulture) + " dBm";
        // Each test passes (0) or fails (1); none runs while D_Port is disabled.
        byte electrical = (byte)(enabled ? 0 : 1);
        byte optical = (byte)(enabled && loss <= allowed ? 0 : 1);
        byte traffic = (byte)(enabled && (string)port["HBAStatus"] == "Online" ? 0 : 1);
        byte overall = (byte)(electrical | optical | traffic);
        string Message(byte r, string why) => !enabled ? "Not run: D_Port is not enabled" : r == 0 ? "Passed" : "Failed: " + why;
        // StopTime is StartTime plus a fixed 3 seconds when enabled (0 when not) and no test
        // actually runs here, unlike a real test, whose times are those the test took.
        var start = DateTime.Now;
        return new Result(enabled ? 0u : 1u)
            .With("HBAPortName", "String", port["PortName"])
            .With("HBANodeName", "String", port["NodeName"])
            .With("HBAPortId", "String", port["PortID"])
            .With("HBAInstanceNo", "UInt32", adapters.IndexOf(port["AdapterHandle"]))
            .With("HBAPort", "UInt32", port["HBAPortNumber"])
            .With("HBAElectricalLoopbackTestType", "String", "Electrical loopback")
            .With("HBAElectricalLoopbackTestResult", "UInt8", electrical)
            .With("HBAElectricalLoopbackTestResultMessage", "String", Message(electrical, "no loopback"))
            .With("HBAOpticalLoopbackTestType", "String", "Optical loopback")
            .With("HBAOpticalLoopbackTestResult", "UInt8", optical)
            .With("HBAOpticalLoopbackTestResultMessage", "String", Message(optical, $"power loss {loss.ToString("F1", CultureInfo.InvariantCulture)} dB exceeds {allowed.ToString("F1", CultureInfo.InvariantCulture)} dB"))
            .With("HBAOveralTestResult", "UInt8", overall)
            .With("HBAOveralTestResultMessage", "String", Message(overall, "see the failed tests"))
            .With("HBALinkTrafficTestType", "String", "Link traffic")
            .With("HBALinkTrafficTestResult", "UInt8", traffic)
            .With("HBALinkTrafficTestResultMessage", "String", Message(traffic, "port is " + port["HBAStatus"]))
            .With("StartTime", "String", start.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
            .With("StopTime", "String", start.AddSeconds(enabled ? 3 : 0).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
            .With("Mbx1", "String", overall == 0 ? "0x4000" : "0x4005")
            .With("Mbx2", "String", "0x" + (electrical | optical << 1 | traffic << 2).ToString("X4"))
            .With("TxPower", "String", Dbm(tx))
            .With("RxPower", "String", Dbm(rx))
            .With("RoundtripLinkLatency", "String", enabled ? meters * 10 + " ns" : "")
            .With("CableLinkDistance", "String", enabled ? meters + " m" : "")
            .With("AllowablePowerLoss", "String", allowed.ToString("F1", CultureInfo.InvariantCulture) + " dB")
            .With("EgressPower", "String", Dbm(tx))
            .With("IngressPower", "String", Dbm(rx))
            .With("Details", "String", $"Port {port["PortName"]} at {port["ActualDataRate"]}: power loss {loss.ToString("F1", CultureInfo.InvariantCulture)} dB over {meters} m")
            .With("ResultMessage", "String", !enabled ? "D_Port is not enabled on port " + port["PortName"]
                : overall == 0 ? "D_Port diagnostic test passed" : "D_Port diagnostic test failed");
    }
}
