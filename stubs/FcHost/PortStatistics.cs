// Stand-in for the managed server (see README.md): port statistics (MiviBexFC_Port_Stats, REST
// fcportstats), the firmware statistics reset, and the port's SCM (MiviBexFC_Port_USCM, REST
// fcport/uscm*): its check, statistics, profile, profile settings and counter reset.
// The SCM state of each port is the "PortUSCM" section of host.json.
using System.Text.Json.Nodes;

namespace FcHost;

public sealed class PortStatistics : IOperations
{
    const string Stats = "MiviBexFC_Port_Stats", Uscm = "MiviBexFC_Port_USCM";
    static readonly string[] FWCounters = { "LinkFailureCount", "LossOfSyncCount", "LossOfSignalCount", "PrimitiveSeqProtocolErrorCount", "InvalidTransmissionWordCount", "InvalidCRCCount" };
    static readonly string[] Activations = { "Monitor Only", "Conservative", "Moderate", "Aggressive" };

    Server server;

    public void Register(Server server)
    {
        this.server = server;
        foreach (var s in server.Model.Stored(Stats))
        {
            var port = server.Find(Inventory.Port, s.ToArgs(), "HostHandle", "PhyPortHandle");
            foreach (var name in new[] { "PortName", "NodeName", "PortID" }) s[name] = port[name];
        }
        server.Rest("GET", "fcportstats", "", _ => new Dictionary<string, object> { ["FcPortStatsData"] = server.Instances(Stats).Select(i => i.ToRecord()).ToList() });
        server.Method("MiviBexFC_Port_Operations", "ResetFWStats", (t, a) => ResetFWStats(With(t, a)));
        server.Rest("PUT", "fcportstats", "", q => ResetFWStats(q).ToRecord());

        Both("GetPortUSCMCheck", "GET", "uscmcheck", Check);
        Both("GetPortUSCMStats", "GET", "uscmstats", GetStats);
        Both("ResetUSCMCounters", "POST", "uscmstats", ResetStats);
        Both("GetPortUSCMProfile", "GET", "uscmprofile", Profile);
        Both("SetPortUSCMProfileDriverSettings", "PUT", "uscmprofiledriversettings", SetDriverSettings);
        Both("SetPortUSCMProfileActivation", "PUT", "uscmprofileactivation", SetActivation);
    }

    /// <summary>One operation on both fronts: a method of MiviBexFC_Port_USCM and a REST path under fcport.</summary>
    void Both(string method, string httpMethod, string action, Func<Args, Result> op)
    {
        server.Method(Uscm, method, (t, a) => op(With(t, a)));
        server.Rest(httpMethod, "fcport", action, q => op(q).ToRecord());
    }

    /// <summary>The target's key properties and the method's in-parameters as one set of arguments.</summary>
    static Args With(Instance target, Args inArgs)
        => new(target.Props.Select(p => KeyValuePair.Create(p.Name, p.Value)).Concat(inArgs.Names.Select(n => KeyValuePair.Create(n, inArgs[n]))));



    Result ResetFWStats(Args a)
    {
        var stats = server.Find(Stats, a, "HostHandle", "PhyPortHandle");
        if (stats == null) return Result.Message(1, $"No statistics for port {a.Str("PhyPortHandle")} of host {a.Str("HostHandle")}");
        foreach (var name in FWCounters) stats[name] = 0u;
        return Result.Message(0, $"Firmware statistics of port {stats["PortName"]} reset");
    }

    /// <summary>The port and its SCM record, or null when the handles name no port.</summary>
    (Instance Port, JsonObject Scm) Port(Args a)
    {
        var port = server.Find(Inventory.Port, a, "HostHandle", "PhyPortHandle");
        var scm = port == null ? null : server.Model.Json["PortUSCM"].AsArray().Select(n => n.AsObject())
            .FirstOrDefault(n => (ulong)n["PhyPortHandle"] == (ulong)port["PhyPortHandle"] && (uint)n["HostHandle"] == (uint)port["HostHandle"]);
        return (port, scm);
    }

    /// <summary>Runs an operation on a port that has an SCM record; otherwise a failure saying which port.</summary>
    Result OnPort(Args a, Func<Instance, JsonObject, Result> op)
    {
        var (port, scm) = Port(a);
        return scm == null ? Result.Message(1, $"No SCM port with HostHandle {a.Str("HostHandle")} and PhyPortHandle {a.Str("PhyPortHandle")}") : op(port, scm);
    }

    static Result Named(Instance port, Result result, params string[] names)
    {
        foreach (var name in names) result.With(name, "String", port[name]);
        return result;
    }

    static uint Sum(JsonObject stats, string prefix) => (uint)stats.Where(s => s.Key.StartsWith(prefix)).Sum(s => (long)(uint)s.Value);

    Result Check(Args a) => OnPort(a, (port, scm) =>
    {
        var stats = scm["Stats"].AsObject();
        return Named(port, Result.Message(0, "Operation Successful"), "NodeName", "PortName", "PortID", "HBAStatus", "CongestionCurrentState",
                "CongestionSeverity", "SecondsSinceLastEvent", "FabricConnectionFlags")
            .With("LinkIntegrityEvents", "String", (Sum(stats, "Link") + Sum(stats, "Loss") + Sum(stats, "Primitive") + Sum(stats, "Invalid")).ToString())
            .With("DeliveryNotificationEvents", "String", Sum(stats, "Delivery").ToString())
            .With("VirtualLane", "String", (string)scm["VirtualLane"])
            .With("IOThrottling", "String", (string)scm["IOThrottling"]);
    });

    Result GetStats(Args a) => OnPort(a, (port, scm) =>
    {
        var result = Named(port, Result.Message(0, "Operation Successful"), "NodeName", "PortName", "PortID", "HBAStatus").With("TimeStamp", "String", (string)scm["TimeStamp"]);
        foreach (var (name, value) in scm["Stats"].AsObject()) result.With(name, "UInt32", (uint)value);
        return result;
    });

    Result ResetStats(Args a) => OnPort(a, (port, scm) =>
    {
        var stats = scm["Stats"].AsObject();
        foreach (var name in stats.Select(s => s.Key).ToList()) stats[name] = 0u;
        scm["TimeStamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        return Result.Message(0, $"SCM counters of port {port["PortName"]} reset");
    });

    Result Profile(Args a) => OnPort(a, (port, scm) =>
        Named(port, Result.Message(0, "Operation Successful"), "NodeName", "PortName", "PortID")
            .With("USCMConfigurationStatus", "String", (string)scm["USCMConfigurationStatus"])
            .With("USCMCongestionProfileManagement", "String", (string)scm["USCMCongestionProfileManagement"])
            .With("USCMCongestionProfileActivation", "String", (string)scm["USCMCongestionProfileActivation"]));

    /// <summary>A profile change, refused while SCM is not enabled on the port.</summary>
    static Result SetProfile(Instance port, JsonObject scm, string name, string value)
    {
        if ((string)scm["USCMConfigurationStatus"] != "Enabled")
            return Result.Message(1, $"SCM is {scm["USCMConfigurationStatus"]} on port {port["PortName"]}");
        scm[name] = value;
        return Result.Message(0, $"{name} of port {port["PortName"]} set to {value}");
    }

    Result SetDriverSettings(Args a) => OnPort(a, (port, scm) => SetProfile(port, scm, "USCMCongestionProfileManagement", "Driver"));

    Result SetActivation(Args a) => OnPort(a, (port, scm) =>
    {
        byte level = a.Get<byte>("CongestionProfileActivation");
        return level < Activations.Length ? SetProfile(port, scm, "USCMCongestionProfileActivation", Activations[level])
            : Result.Message(1, $"Invalid CongestionProfileActivation {level}");
    });
}
