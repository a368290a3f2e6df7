// Stand-in for the managed server (see README.md): the inventory — host, adapters, physical and
// virtual ports, targets and LUNs — its lists, RefreshHost, and the REST resources that list them.
namespace FcHost;

public sealed class Inventory : IOperations
{
    public const string Host = "MiviBexFC_ManagedLocalHost", Adapter = "MiviBexFC_Adapter", Port = "MiviBexFC_Port",
        VPort = "MiviBexFC_VPort", Target = "MiviBexFC_Port_Target", Lun = "MiviBexFC_Port_Target_LUN";

    /// <summary>The class that each REST resource lists, and whose handles its verifyhandles checks.</summary>
    static readonly Dictionary<string, (string Class, string ListName)> Resources = new()
    {
        ["host"] = (Host, "HostInfo"), ["fcadapter"] = (Adapter, "AdapterList"), ["fcport"] = (Port, "FcPortList"),
        ["fcvport"] = (VPort, "FcVPortList"), ["fctarget"] = (Target, "FcTargetList"), ["fclun"] = (Lun, "FcLunList"),
    };

    Server server;

    public void Register(Server server)
    {
        this.server = server;
        Refresh();
        server.Method(Host, "RefreshHost", (host, _) => Refresh());
        server.Rest("GET", "host", "sync", q => (Resolve(Host, q) == null ? new Result(1) : Refresh()).ToRecord());

        server.Class("MiviBexFC_Adapter_Operations", () => Keys(Adapter, "HostHandle", "AdapterHandle"));
        foreach (var name in new[] { "MiviBexFC_Port_Operations", "MiviBexFC_Port_Parameter", "MiviBexFC_Port_USCM" })
            server.Class(name, () => Keys(Port, "HostHandle", "PhyPortHandle"));
        server.Class("MiviBexFC_VPort_Operations", () => Keys(VPort, "HostHandle", "PhyPortHandle", "VirtualPortHandle"));

        foreach (var (resource, (className, listName)) in Resources)
        {
            server.Rest("GET", resource, "", _ => List(className, listName));
            server.Rest("GET", resource, "verifyhandles", q => new Result(Resolve(className, q) == null ? 1u : 0u).ToRecord());
        }
    }

    /// <summary>The instance of a class that every handle of the query that the class has names; null if none.</summary>
    public Instance Resolve(string className, Args query)
        => server.Find(className, query, query.Names.Where(n => server.Instances(className).FirstOrDefault()?.Has(n) == true).ToArray());

    /// <summary>Key-only instances, one for each instance of another class: how the operation classes are found.</summary>
    public IEnumerable<Instance> Keys(string className, params string[] keys)
        => server.Instances(className).Select(i => new Instance(className, keys.Select(k => new Prop(k, i.Prop(k).Type, i[k], true)))).ToList();

    object List(string className, string listName)
    {
        var records = server.Instances(className).Select(i => i.ToRecord()).ToList();
        if (className == Adapter)
            foreach (var r in records) r["PortList"] = ((string[])r["PortList"]).Select(long.Parse).ToArray();
        return className == Host ? records.Select(r => new Dictionary<string, object> { [listName] = r }) : new Dictionary<string, object> { [listName] = records };
    }

    /// <summary>Rebuilds the lists that each instance keeps of the instances below it.</summary>
    Result Refresh()
    {
        var adapters = server.Instances(Adapter);
        var ports = server.Instances(Port);
        var targets = server.Instances(Target);
        var luns = server.Instances(Lun);
        foreach (var h in server.Instances(Host))
        {
            var mine = adapters.Where(a => Equals(a["HostHandle"], h["HostHandle"])).ToList();
            h["AdapterList"] = mine.Select(a => a["AdapterHandle"].ToString()).ToArray();
            h["AdapterInfo"] = mine.Select(a => a["AdapterModel"] + " " + a["SerialNumber"]).ToArray();
        }
        foreach (var a in adapters)
        {
            var mine = ports.Where(p => Equals(p["AdapterHandle"], a["AdapterHandle"])).ToList();
            a["PortList"] = mine.Select(p => p["PhyPortHandle"].ToString()).ToArray();
            a["PortInfo"] = mine.Select(p => p["PortName"]).ToArray();
            a["PhysicalPortCount"] = mine.Count;
        }
        foreach (var p in ports.Concat(server.Instances(VPort)))
        {
            var mine = targets.Where(t => Equals(t["PortHandle"], p["PhyPortHandle"])).ToList();
            p["TargetList"] = mine.Select(t => t["TargetHandle"].ToString()).ToArray();
            p["TargetInfo"] = mine.Select(t => t["PortWWN"]).ToArray();
        }
        foreach (var t in targets)
        {
            var mine = luns.Where(l => Equals(l["TargetHandle"], t["TargetHandle"])).ToList();
            t["LunList"] = mine.Select(l => l["LunHandle"].ToString()).ToArray();
            t["LunInfo"] = mine.Select(l => l["LunID"] + " " + l["WWULN"]).ToArray();
            var spaces = mine.Where(l => !string.IsNullOrEmpty((string)l["NSID"])).ToList();
            t["NamespaceList"] = spaces.Select(l => l["NSID"]).ToArray();
            t["NamespaceInfo"] = spaces.Select(l => l["NSID"] + " " + l["WWULN"]).ToArray();
        }
        return Result.Message(0, $"Host refreshed: {adapters.Count()} adapters, {ports.Count()} ports, {targets.Count()} targets, {luns.Count()} LUNs");
    }
}
