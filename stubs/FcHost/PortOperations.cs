// Stand-in for the managed server (see README.md): port operations of MiviBexFC_Port_Operations — alias,
// beacon, VPD and SFP (DMI) data, trace buffer, FEC mode, FEC statistics and BB credit recovery — and
// their REST paths under fcport. Each port's own state is the "PortOperations" section of host.json.
using System.Text.Json.Nodes;

namespace FcHost;

public sealed class PortOperations : IOperations
{
    const string Ops = "MiviBexFC_Port_Operations";
    Server server;

    public void Register(Server server)
    {
        this.server = server;
        Both("GetPortAlias", null, null, GetPortAlias);
        Both("UpdatePortAlias", null, null, UpdatePortAlias);
        Both("GetAdapterBeaconStatus", "GET", "beacon", GetBeacon);
        Both("UpdateAdapterBeaconStatus", "PUT", "beacon", UpdateBeacon);
        Both("GetVPDData", "GET", "vpddata", (p, a) => Lines(p, "VPDData"));
        Both("GetSFPData", "GET", "dmidata", (p, a) => Lines(p, "SFPData"));
        Both("GetTraceBuffer", null, null, GetTraceBuffer);
        Both("GetFEC", "GET", "fec", GetFec);
        Both("SetFEC", "PUT", "fec", SetFec);
        Both("GetFECStats", "GET", "FECStats", GetFecStats);
        Both("ResetFECCounters", "POST", "FECCounters", ResetFecCounters);
        Both("GetBBCrCreditRecoveryStatus", "GET", "bbcr", GetBbcr);
        Both("EnableBBCrCreditRecovery", "PUT", "enablebbcr", EnableBbcr);
        Both("DisableBBCrCreditRecovery", "PUT", "disablebbcr", DisableBbcr);
    }

    /// <summary>Registers one operation on the port it is called for: as a CIM method and, if a REST path is given, there.</summary>
    void Both(string method, string httpMethod, string action, Func<Instance, Args, Result> op)
    {
        server.Method(Ops, method, (target, inArgs) => op(Port(target.ToArgs()), inArgs));
        if (action != null)
            server.Rest(httpMethod, "fcport", action, q => server.OnInstance(Inventory.Port, q, port => op(port, q), "HostHandle", "PhyPortHandle").ToRecord());
    }

    Instance Port(Args handles) => server.Find(Inventory.Port, handles, "HostHandle", "PhyPortHandle");



    JsonObject State(Instance port) => server.Model.Json["PortOperations"][port["PhyPortHandle"].ToString()].AsObject();

    static string[] Strings(JsonNode node) => node.AsArray().Select(n => (string)n).ToArray();

    Result GetPortAlias(Instance port, Args a)
        => Result.Message(0, "Alias of port " + port["PhyPortHandle"] + " read").With("AliasName", "String", port["PortAlias"]);

    Result UpdatePortAlias(Instance port, Args a)
    {
        string alias = a.Str("AliasName");
        if (string.IsNullOrWhiteSpace(alias)) return Result.Message(1, "The alias name is empty");
        port["PortAlias"] = alias;
        foreach (var v in server.Instances(Inventory.VPort).Where(v => Equals(v["PhyPortHandle"], port["PhyPortHandle"]))) v["PortAlias"] = alias;
        return Result.Message(0, "Alias of port " + port["PhyPortHandle"] + " set to " + alias);
    }

    Result GetBeacon(Instance port, Args a)
        => Result.Message(0, "Beacon status of port " + port["PhyPortHandle"] + " read").With("BeaconStatus", "UInt32", (uint)State(port)["BeaconStatus"]);

    Result UpdateBeacon(Instance port, Args a)
    {
        uint status = a.U32("BeaconStatus");
        if (status > 1) return Result.Message(1, "Invalid beacon status " + status + ": 0 is off, 1 is on");
        State(port)["BeaconStatus"] = status;
        return Result.Message(0, "Beacon of port " + port["PhyPortHandle"] + " turned " + (status == 1 ? "on" : "off"));
    }

    Result Lines(Instance port, string name)
        => Result.Message(0, name + " of port " + port["PhyPortHandle"] + " read").With(name, "StringArray", Strings(State(port)[name]));

    Result GetTraceBuffer(Instance port, Args a)
    {
        string path = a.Str("FilePath");
        try { File.WriteAllLines(path, Strings(State(port)["TraceBuffer"])); }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
        { return Result.Message(1, "Cannot write the trace buffer to " + path + ": " + e.Message); }
        return Result.Message(0, "Trace buffer of port " + port["PhyPortHandle"] + " saved to " + path);
    }

    Result GetFec(Instance port, Args a)
        => Result.Message(0, "FEC mode of port " + port["PhyPortHandle"] + " read").With("Mode", "UInt8", (byte)State(port)["FECMode"]);

    Result SetFec(Instance port, Args a)
    {
        byte mode = a.Get<byte>("Mode");
        if (mode > 1) return Result.Message(1, "Invalid FEC mode " + mode + ": 0 disables, 1 enables");
        if ((string)port["FECSupport"] != "Supported") return Result.Message(1, "Port " + port["PhyPortHandle"] + " does not support FEC");
        State(port)["FECMode"] = mode;
        return Result.Message(0, "FEC of port " + port["PhyPortHandle"] + (mode == 1 ? " enabled" : " disabled"));
    }

    Result GetFecStats(Instance port, Args a)
        => Result.Message(0, "FEC statistics of port " + port["PhyPortHandle"] + " read")
            .With("StatsNames", "StringArray", Strings(State(port)["FECStatsNames"]))
            .With("StatsValues", "StringArray", Strings(State(port)["FECStatsValues"]));

    Result ResetFecCounters(Instance port, Args a)
    {
        var values = State(port)["FECStatsValues"].AsArray();
        for (int i = 0; i < values.Count; i++) values[i] = "0";
        return Result.Message(0, values.Count + " FEC counters of port " + port["PhyPortHandle"] + " reset");
    }

    Result GetBbcr(Instance port, Args a)
    {
        bool on = (string)State(port)["BBCRecovery"] == "Enabled";
        bool online = on && (string)port["HBAStatus"] == "Online";
        return Result.Message(0, "BB credit recovery status of port " + port["PhyPortHandle"] + " read")
            .With("BBCRRecoveryStatus", "String", on ? "Enabled" : "Disabled")
            .With("BBCRRecoveryConfigured", "String", port["BBCRConfiguredSCN"])
            .With("BBCRRecoveryState", "String", online ? "Online" : "Offline")
            .With("BBCRRecoveryNegotiated", "String", online ? port["BBCRConfiguredSCN"] : "0")
            .With("BBCRRecoveryOfflineReason", "String", online ? "None" : on ? "Port " + port["HBAStatus"] : "Disabled");
    }

    Result EnableBbcr(Instance port, Args a)
    {
        ushort count = a.Get<ushort>("BBCreditRecoveryCount");
        if ((string)port["BBCRSupport"] != "Supported") return Result.Message(1, "Port " + port["PhyPortHandle"] + " does not support BB credit recovery");
        if (count < 1 || count > 15) return Result.Message(1, "Invalid BB credit recovery count " + count + ": it must be 1 to 15");
        State(port)["BBCRecovery"] = "Enabled";
        port["BBCRConfiguredSCN"] = count.ToString();
        return Result.Message(0, "BB credit recovery of port " + port["PhyPortHandle"] + " enabled with count " + count);
    }

    Result DisableBbcr(Instance port, Args a)
    {
        State(port)["BBCRecovery"] = "Disabled";
        return Result.Message(0, "BB credit recovery of port " + port["PhyPortHandle"] + " disabled");
    }
}
