// Stand-in for the managed server (see README.md): the adapter operations — alias, personality
// type, flash memo block and flash update, configuration files and firmware dumps — of
// MiviBexFC_Adapter_Operations and of the fcadapter REST resource. Each adapter's own state is
// kept in the "AdapterOperations" section of host.json, by adapter handle.
using System.Text;
using System.Text.Json.Nodes;

namespace FcHost;

public sealed class AdapterOperations : IOperations
{
    const string Ops = "MiviBexFC_Adapter_Operations";
    static readonly string[] Personalities = { "FC", "CNA" };
    static readonly string[] ConfigTypes = { "SERDES_REGION", "FIRMWARE_TABLE" };
    /// <summary>Flash memo block fields that are versions of the adapter instance itself.</summary>
    static readonly Dictionary<string, string> OnAdapter = new() { ["FamilyFWVersion"] = "FamilyFirmwareVersion", ["MBIVersion"] = "FlashMultiBootVersion" };

    Server server;

    public void Register(Server server)
    {
        this.server = server;
        Both("GetHBAAlias", null, null, GetAlias);
        Both("UpdateHBAAlias", null, null, UpdateAlias);
        Both("GetPersonalityType", "GET", "personality", GetPersonality);
        Both("UpdatePersonalityType", "PUT", "personality", UpdatePersonality);
        Both("GetFlashMemoBlock", "GET", "flashinformation", GetFlash);
        Both("UpdateFlashFromFile", "PUT", "updateflash", UpdateFlash);
        Both("SaveAdapterConfigToFile", "PUT", "saveconfig", SaveConfig);
        Both("UpdateAdapterConfigFromFile", "PUT", "setconfig", SetConfig);
        Both("SaveMPIFirmwareDumpToFile", "PUT", "savempifwdump", (a, q) => Dump(a, q, "MPI", "MPIFirmwareVersion"));
        Both("SaveFirmwareDumpToFile", "PUT", "saveriscfwdump", (a, q) => Dump(a, q, "RISC", "ActiveFirmwareVersion"));
    }

    /// <summary>An operation as a method of the operations class and, when an action is named, as a REST path of fcadapter.</summary>
    void Both(string method, string http, string action, Func<Instance, Args, Result> op)
    {
        server.Method(Ops, method, (target, a) => op(Adapter(target.ToArgs()), a));
        if (action != null) server.Rest(http, "fcadapter", action, q => op(Adapter(q), q).ToRecord());
    }

    Instance Adapter(Args keys) => server.Find(Inventory.Adapter, keys, "HostHandle", "AdapterHandle")
        ?? throw new NotFoundException("No adapter with HostHandle " + keys["HostHandle"] + " and AdapterHandle " + keys["AdapterHandle"]);

    JsonObject State(Instance a) => server.Model.Json["AdapterOperations"][a["AdapterHandle"].ToString()].AsObject();


    Result GetAlias(Instance a, Args q) => Result.Message(0, "Alias of adapter " + a["AdapterHandle"] + " read").With("AliasName", "String", a["HBAAlias"]);

    Result UpdateAlias(Instance a, Args q)
    {
        string alias = q.Str("AliasName");
        a["HBAAlias"] = alias;
        foreach (var port in server.Instances(Inventory.Port).Where(p => Equals(p["AdapterHandle"], a["AdapterHandle"]))) port["HBAAlias"] = alias;
        return Result.Message(0, "Alias of adapter " + a["AdapterHandle"] + " set to " + alias);
    }

    Result GetPersonality(Instance a, Args q)
        => Result.Message(0, "Personality type of adapter " + a["AdapterHandle"] + " read").With("PersonalityType", "String", (string)State(a)["PersonalityType"]);

    /// <summary>The CIM front sends the type's number, the REST front its name.</summary>
    Result UpdatePersonality(Instance a, Args q)
    {
        string value = q.Str("PersonalityType");
        int i = Array.FindIndex(Personalities, n => n.Equals(value, StringComparison.OrdinalIgnoreCase));
        if (i < 0 && int.TryParse(value, out int n) && n >= 0 && n < Personalities.Length) i = n;
        if (i < 0) return Result.Message(1, "Invalid personality type: " + value);
        State(a)["PersonalityType"] = Personalities[i];
        return Result.Message(0, "Personality type of adapter " + a["AdapterHandle"] + " set to " + Personalities[i]);
    }

    Dictionary<string, string> Flash(Instance a)
    {
        var block = OnAdapter.ToDictionary(f => f.Key, f => (string)a[f.Value]);
        foreach (var (name, value) in State(a)["FlashMemoBlock"].AsObject()) block[name] = (string)value;
        return block;
    }

    Result GetFlash(Instance a, Args q)
    {
        var result = Result.Message(0, "Flash memo block of adapter " + a["AdapterHandle"] + " read");
        foreach (var (name, value) in Flash(a)) result.With(name, "String", value);
        return result;
    }

    Result UpdateFlash(Instance a, Args q)
    {
        string path = q.Str("FileName");
        if (!File.Exists(path)) return Result.Message(1, "Flash image file not found: " + path);
        byte[] image = File.ReadAllBytes(path);
        if (image.Length == 0) return Result.Message(2, "Flash image file is empty: " + path);
        State(a)["FlashMemoBlock"]["LastUpdateTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        return Result.Message(0, $"Flash of adapter {a["AdapterHandle"]} updated from {path}: {image.Length} bytes written, checksum 0x{image.Sum(b => (int)b) & 0xFFFF:X4}");
    }

    /// <summary>The settings of a configuration region: SERDES_REGION from the state, FIRMWARE_TABLE is the flash memo block.</summary>
    Dictionary<string, string> Region(Instance a, uint type)
        => type == 0 ? State(a)["SerdesRegion"].AsObject().ToDictionary(s => s.Key, s => (string)s.Value) : Flash(a);

    Result SaveConfig(Instance a, Args q)
    {
        uint type = q.U32("ConfigType");
        string path = q.Str("ConfigFileName") ?? q.Str("FileName");
        if (type >= ConfigTypes.Length) return Result.Message(1, "Invalid configuration type: " + type);
        var lines = new[] { "ConfigType=" + ConfigTypes[type], "AdapterHandle=" + a["AdapterHandle"] }.Concat(Region(a, type).Select(s => s.Key + "=" + s.Value));
        try { File.WriteAllLines(path, lines); }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException) { return Result.Message(2, "Cannot write " + path + ": " + e.Message); }
        return Result.Message(0, ConfigTypes[type] + " of adapter " + a["AdapterHandle"] + " saved to " + path);
    }

    Result SetConfig(Instance a, Args q)
    {
        uint type = q.U32("ConfigType");
        string path = q.Str("ConfigFileName") ?? q.Str("FileName");
        if (type >= ConfigTypes.Length) return Result.Message(1, "Invalid configuration type: " + type);
        if (!File.Exists(path)) return Result.Message(2, "Configuration file not found: " + path);
        var values = File.ReadAllLines(path).Where(l => l.Contains('=')).Select(l => l.Split('=', 2)).ToDictionary(p => p[0].Trim(), p => p[1].Trim());
        if (values.GetValueOrDefault("ConfigType") != ConfigTypes[type]) return Result.Message(3, path + " is not a " + ConfigTypes[type] + " file");
        values.Remove("ConfigType");
        values.Remove("AdapterHandle");
        var region = Region(a, type);
        var unknown = values.Keys.Where(k => !region.ContainsKey(k)).ToList();
        if (unknown.Count > 0) return Result.Message(4, "Unknown settings in " + path + ": " + string.Join(", ", unknown));
        foreach (var (name, value) in values)
            if (type == 1 && OnAdapter.TryGetValue(name, out string prop)) a[prop] = value;
            else State(a)[type == 0 ? "SerdesRegion" : "FlashMemoBlock"][name] = value;
        return Result.Message(0, $"{values.Count} settings of {ConfigTypes[type]} applied to adapter {a["AdapterHandle"]} from {path}");
    }

    /// <summary>A dump file of the adapter's firmware state and of each of its ports.</summary>
    Result Dump(Instance a, Args q, string kind, string version)
    {
        string path = q.Str("FirmwareDumpFile") ?? q.Str("FileName");
        var ports = server.Instances(Inventory.Port).Where(p => Equals(p["AdapterHandle"], a["AdapterHandle"])).ToList();
        string[] handles = ports.Select(p => p["PhyPortHandle"].ToString()).ToArray();
        var text = new StringBuilder($"{kind} firmware dump of adapter {a["AdapterHandle"]} {a["AdapterModel"]} {a["SerialNumber"]}, firmware {a[version]}\n");
        foreach (var p in ports) text.AppendLine($"Port {p["PhyPortHandle"]} {p["PortName"]} ID {p["PortID"]} status {p["HBAStatus"]}");
        try { File.WriteAllText(path, text.ToString()); }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
        {
            return Result.Message(1, "Cannot write " + path + ": " + e.Message).With("PhyPortHandles", "StringArray", handles)
                .With("ResultPerPort", "StringArray", handles.Select(_ => "Failed").ToArray());
        }
        return Result.Message(0, $"{kind} firmware dump of adapter {a["AdapterHandle"]} written to {path} ({text.Length} bytes)")
            .With("PhyPortHandles", "StringArray", handles).With("ResultPerPort", "StringArray", handles.Select(_ => "Dumped").ToArray());
    }
}
