// Stand-in for the managed server (see README.md): each physical port's HBA parameters, kept in the
// NVRAM section "PortParameters" of host.json (by PhyPortHandle): shown by GetPortParameters, saved to
// and set from an XML file (SaveHBAParametersConfig, SetHBAParametersConfig) or a plain Name=Value
// NVRAM file (SaveNVRAMtoFile, SetNVRAMFromFile), and put back to host.json's values (RestoreDefaultNvram).
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace FcHost;

public sealed class NvramAndParameters : IOperations
{
    const string Param = "MiviBexFC_Port_Parameter", Ops = "MiviBexFC_Port_Operations", Section = "PortParameters";

    Server server;

    public void Register(Server server)
    {
        this.server = server;
        server.Method(Param, "GetPortParameters", (port, _) => Get(port));
        server.Rest("GET", "fcport", "portparameters", q => OnPort(q, Get));
        server.Method(Param, "SaveHBAParametersConfig", (port, a) => Save(port, a.Str("hbaConfigXMLFile"), true));
        server.Rest("POST", "fcport", "portparametersoperations", q => OnPort(q, port => Save(port, q.Str("FileName"), true)));
        server.Method(Param, "SetHBAParametersConfig", (port, a) => Load(port, a.Str("hbaConfigXMLFile"), true));
        server.Rest("PUT", "fcport", "portparametersoperations", q => OnPort(q, port => Load(port, q.Str("FileName"), true)));
        server.Method(Ops, "SaveNVRAMtoFile", (port, a) => Save(port, a.Str("FilePath"), false));
        server.Rest("POST", "fcport", "portnvramoperations", q => OnPort(q, port => Save(port, q.Str("FilePath"), false)));
        server.Method(Ops, "SetNVRAMFromFile", (port, a) => Load(port, a.Str("FilePath"), false));
        server.Rest("PUT", "fcport", "portnvramoperations", q => OnPort(q, port => Load(port, q.Str("FilePath"), false)));
        server.Method(Ops, "RestoreDefaultNvram", (port, _) => Restore(port));
        server.Rest("POST", "fcport", "nvram", q => OnPort(q, Restore));
    }

    /// <summary>A REST call: the operation on the port that the query's handles name.</summary>
    object OnPort(Args q, Func<Instance, Result> operation)
        => server.OnInstance(Inventory.Port, q, operation, "HostHandle", "PhyPortHandle").ToRecord();

    JsonObject Params(Instance port, JsonObject root = null) => (root ?? server.Model.Json)[Section][port["PhyPortHandle"].ToString()].AsObject();


    static string Type(JsonNode value) => value.GetValueKind() == JsonValueKind.Number ? "UInt32" : "String";

    Result Get(Instance port)
    {
        var result = new Result();
        foreach (var (name, value) in Params(port)) result.With(name, Type(value), value.ToString());
        return result.With("ResultMessage", "String", "Port parameters of port " + port["PhyPortHandle"]);
    }

    Result Save(Instance port, string path, bool xml)
    {
        var values = Params(port);
        try
        {
            if (xml)
                new XElement("HBAParameters", new XAttribute("PhyPortHandle", port["PhyPortHandle"]),
                    values.Select(v => new XElement(v.Key, v.Value.ToString()))).Save(path);
            else
                File.WriteAllLines(path, values.Select(v => v.Key + "=" + v.Value));
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
        {
            return Result.Message(1, "Cannot write " + path + ": " + e.Message);
        }
        return Result.Message(0, "Saved " + values.Count + " parameters of port " + port["PhyPortHandle"] + " to " + path);
    }

    Result Load(Instance port, string path, bool xml)
    {
        if (!File.Exists(path)) return Result.Message(1, "File not found: " + path);
        List<(string Name, string Value)> read;
        try
        {
            read = xml ? XElement.Load(path).Elements().Select(e => (e.Name.LocalName, e.Value)).ToList()
                : File.ReadAllLines(path).Where(l => l.Trim() != "").Select(l => l.Split('=', 2)).Select(p => (p[0].Trim(), p.Length > 1 ? p[1].Trim() : null)).ToList();
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Xml.XmlException)
        {
            return Result.Message(1, "Cannot read " + path + ": " + e.Message);
        }
        var values = Params(port);
        var parsed = new List<(string, JsonNode)>();
        foreach (var (name, text) in read)
        {
            if (!values.ContainsKey(name) || text == null) return Result.Message(1, "Not a port parameter in " + path + ": " + name);
            if (Type(values[name]) == "String") parsed.Add((name, JsonValue.Create(text)));
            else if (uint.TryParse(text, out uint n)) parsed.Add((name, JsonValue.Create(n)));
            else return Result.Message(1, "Not a number in " + path + ": " + name + "=" + text);
        }
        foreach (var (name, value) in parsed) values[name] = value;
        return Result.Message(0, "Set " + parsed.Count + " parameters of port " + port["PhyPortHandle"] + " from " + path);
    }

    Result Restore(Instance port)
    {
        server.Model.Json[Section][port["PhyPortHandle"].ToString()] = Params(port, server.Model.Defaults).DeepClone();
        return Result.Message(0, "NVRAM of port " + port["PhyPortHandle"] + " restored to defaults");
    }
}
