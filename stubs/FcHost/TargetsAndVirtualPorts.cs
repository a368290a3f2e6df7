// Stand-in for the managed server (see README.md): a target's link speed and SCM check and statistics
// (host.json "TargetLinkSpeed", "TargetUSCM"), and a port's virtual ports: how many more it can make
// (host.json "MaxVPorts"), creating and deleting them, and their aliases.
using System.Text.Json.Nodes;

namespace FcHost;

public sealed class TargetsAndVirtualPorts : IOperations
{
    const string PortOps = "MiviBexFC_Port_Operations", VPortOps = "MiviBexFC_VPort_Operations";
    static readonly string[] TargetKeys = { "HostHandle", "PortHandle", "TargetHandle" };

    Server server;

    public void Register(Server server)
    {
        this.server = server;
        Both("GetLinkSpeed", "GET", "linkspeed", GetLinkSpeed);
        Both("UpdateLinkSpeed", "PUT", "linkspeed", UpdateLinkSpeed);
        Both("GetTargetUSCMCheck", "GET", "uscmstatus", GetTargetUSCMCheck);
        Both("GetTargetUSCMStats", "GET", "uscmstatistics", GetTargetUSCMStats);
        server.Method(PortOps, "GetNumberOfAvailableVPort", (port, _) => new Result()
            .With("NoOfAvailableVport", "UInt32", Available(port)).With("ResultMessage", "String", "Success"));
        server.Method(PortOps, "CreateVirtualPort", CreateVirtualPort);
        server.Method(PortOps, "DeleteVirtualPort", DeleteVirtualPort);
        server.Method(VPortOps, "GetVPortAlias", (ops, _) => WithVPort(ops, v => new Result()
            .With("AliasName", "String", v["VPortAlias"]).With("ResultMessage", "String", "Success")));
        server.Method(VPortOps, "UpdateVPortAlias", (ops, args) => WithVPort(ops, v =>
        {
            v["VPortAlias"] = args.Str("AliasName");
            return Result.Message(0, $"Alias of virtual port {v["VirtualPortHandle"]} set to '{v["VPortAlias"]}'");
        }));
    }

    /// <summary>A target operation on the CIM front and on GET|PUT fctarget/{action} of the REST front.</summary>
    void Both(string method, string httpMethod, string action, Func<Instance, Args, Result> operation)
    {
        server.Method(Inventory.Target, method, operation);
        server.Rest(httpMethod, "fctarget", action, q => server.OnInstance(Inventory.Target, q, target => operation(target, q), TargetKeys).ToRecord());
    }


    JsonNode Section(string name, object handle) => server.Model.Json[name][handle.ToString()];

    Result GetLinkSpeed(Instance target, Args _)
        => new Result().With("LinkSpeed", "UInt16", (ushort)Section("TargetLinkSpeed", target["TargetHandle"]))
            .With("ResultMessage", "String", "Success");

    Result UpdateLinkSpeed(Instance target, Args args)
    {
        ushort speed = args.Get<ushort>("LinkSpeed");
        server.Model.Json["TargetLinkSpeed"][target["TargetHandle"].ToString()] = speed;
        return Result.Message(0, $"Link speed of target {target["TargetHandle"]} set to {speed}");
    }

    /// <summary>The target's names, then each value of its section in host.json "TargetUSCM".</summary>
    Result Uscm(Instance target, string part, Result result)
    {
        result.With("NodeName", "String", target["NodeWWN"]).With("PortName", "String", target["PortWWN"]).With("PortID", "String", target["PortID"]);
        foreach (var (name, value) in Section("TargetUSCM", target["TargetHandle"])[part].AsObject())
            result.With(name, value.GetValueKind() == System.Text.Json.JsonValueKind.Number ? "UInt64" : "String", value.ToString());
        return result.With("ResultMessage", "String", "Success");
    }

    Result GetTargetUSCMCheck(Instance target, Args _)
        => Uscm(target, "Check", new Result().With("VirtualLane", "String", target["VirtualLane"]).With("IOThrottling", "String", target["IOThrottling"]));

    Result GetTargetUSCMStats(Instance target, Args _)
        => Uscm(target, "Statistics", new Result().With("Message", "String", $"SCM statistics of target {target["PortWWN"]}"));

    List<Instance> VPortsOn(Instance port)
        => server.Model.Stored(Inventory.VPort).Where(v => Equals(v["PhyPortHandle"], port["PhyPortHandle"])).ToList();

    uint Available(Instance port)
        => (uint)Math.Max(0, (int)Section("MaxVPorts", port["PhyPortHandle"]) - VPortsOn(port).Count);

    Result CreateVirtualPort(Instance ops, Args args)
    {
        uint count = args.Has("NoOfVPortsToBeCreated") ? args.U32("NoOfVPortsToBeCreated") : 1;
        if (count > Available(ops))
            return Result.Message(1, $"Cannot create {count} virtual ports on port {ops["PhyPortHandle"]}: {Available(ops)} available");
        var port = server.Find(Inventory.Port, ops.ToArgs(), "HostHandle", "PhyPortHandle");
        var vports = server.Model.Stored(Inventory.VPort);
        var types = server.Model.Json["Classes"][Inventory.VPort]["Types"].AsObject();
        var keys = server.Model.Json["Classes"][Inventory.VPort]["Keys"].AsArray().Select(k => (string)k).ToList();
        var made = new List<string>();
        for (int n = 0; n < count; n++)
        {
            ushort number = Enumerable.Range(1, ushort.MaxValue).Select(i => (ushort)i).First(i => VPortsOn(port).All(v => !Equals(v["VirtualPortNumber"], i)));
            ulong handle = vports.Select(v => (ulong)v["VirtualPortHandle"]).DefaultIfEmpty(3000UL).Max() + 1;
            var vport = new Instance(Inventory.VPort, types.Select(t => new Prop(t.Key, (string)t.Value, port.Has(t.Key) ? port[t.Key] : null, keys.Contains(t.Key))));
            vport["VirtualPortHandle"] = handle;
            vport["VirtualPortNumber"] = number;
            vport["VPortAlias"] = "";
            vport["NodeName"] = WithNumber((string)port["NodeName"], number);
            vport["PortName"] = WithNumber((string)port["PortName"], number);
            vport["PortID"] = ((string)port["PortID"])[..4] + number.ToString("x2");
            vports.Add(vport);
            made.Add((string)vport["PortName"]);
        }
        return Result.Message(0, $"Created {count} virtual ports on port {port["PhyPortHandle"]}: {string.Join(", ", made)}");
    }

    /// <summary>A physical port's WWN with its second byte set to the virtual port number.</summary>
    static string WithNumber(string wwn, ushort number) => wwn[..3] + number.ToString("x2") + wwn[5..];

    Result DeleteVirtualPort(Instance ops, Args args)
    {
        string wwpn = args.Str("WWPN");
        var vport = VPortsOn(ops).FirstOrDefault(v => string.Equals((string)v["PortName"], wwpn, StringComparison.OrdinalIgnoreCase));
        if (vport == null) return Result.Message(1, $"No virtual port with WWPN {wwpn} on port {ops["PhyPortHandle"]}");
        server.Model.Stored(Inventory.VPort).Remove(vport);
        return Result.Message(0, $"Deleted virtual port {wwpn} (handle {vport["VirtualPortHandle"]}) from port {ops["PhyPortHandle"]}");
    }

    Result WithVPort(Instance ops, Func<Instance, Result> operation)
        => server.OnInstance(Inventory.VPort, ops.ToArgs(), operation, "HostHandle", "PhyPortHandle", "VirtualPortHandle");
}
