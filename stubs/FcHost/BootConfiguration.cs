// Stand-in for the managed server (see README.md): each port's BIOS, UEFI and NVMe boot configuration,
// shown, saved to an XML file and set from one. The settings are the stored classes of host.json
// (MiviBexFC_Port_BootConfig, _UEFIBootConfig, _NVMEBootConfig), one instance per port; a saved file
// holds one element per setting under a root element named after the class.
using System.Xml;
using System.Xml.Linq;

namespace FcHost;

public sealed class BootConfiguration : IOperations
{
    /// <summary>Each class, its three methods, its REST resource and the in-parameter that names the file.</summary>
    static readonly (string Class, string Kind, string Get, string Save, string Set, string Resource, string FileArg)[] Kinds =
    {
        ("MiviBexFC_Port_BootConfig", "BIOS", "GetBootConfig", "SaveBootConfig", "SetBootConfig", "biosbootconfig", "bootConfigXMLFile"),
        ("MiviBexFC_Port_UEFIBootConfig", "UEFI", "GetUEFIBootConfig", "SaveUEFIBootConfig", "SetUEFIBootConfig", "uefibootconfig", "UEFIConfigXMLFile"),
        ("MiviBexFC_Port_NVMEBootConfig", "NVMe", "GetNVMEBootConfig", "SaveNVMEBootConfig", "SetNVMEBootConfig", "nvmebootconfig", "NVMeConfigXMLFile"),
    };

    Server server;

    public void Register(Server server)
    {
        this.server = server;
        foreach (var k in Kinds)
        {
            server.Method(k.Class, k.Get, (port, _) => Get(port, k.Kind));
            server.Method(k.Class, k.Save, (port, a) => Save(port, k.Kind, a.Str(k.FileArg)));
            server.Method(k.Class, k.Set, (port, a) => Set(port, k.Kind, a.Str(k.FileArg)));
            server.Rest("GET", "fcport", k.Resource, q => OnPort(k.Class, q, port => Get(port, k.Kind)));
            server.Rest("POST", "fcport", k.Resource + "operations", q => OnPort(k.Class, q, port => Save(port, k.Kind, q.Str("FileName"))));
            server.Rest("PUT", "fcport", k.Resource + "operations", q => OnPort(k.Class, q, port => Set(port, k.Kind, q.Str("FileName"))));
        }
    }

    /// <summary>A REST call: the port's instance of the class named by the query's handles, or a failure.</summary>
    object OnPort(string className, Args q, Func<Instance, Result> operation)
        => server.OnInstance(className, q, operation, "HostHandle", "PhyPortHandle").ToRecord();

    static IEnumerable<Prop> Settings(Instance port) => port.Props.Where(p => !p.Key);


    static Result Get(Instance port, string kind)
    {
        var result = new Result();
        foreach (var p in Settings(port)) result.With(p.Name, p.Type, p.Value);
        return result.With("ResultMessage", "String", $"{kind} boot configuration of port {port["PhyPortHandle"]}");
    }

    static Result Save(Instance port, string kind, string file)
    {
        if (string.IsNullOrEmpty(file)) return Result.Message(1, "No file name given");
        try
        {
            new XElement(port.Class, Settings(port).Select(p => new XElement(p.Name, p.Value))).Save(file);
            return Result.Message(0, $"{kind} boot configuration of port {port["PhyPortHandle"]} saved to {file}");
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return Result.Message(2, $"Cannot write {file}: {e.Message}");
        }
    }

    /// <summary>Reads every setting from the file first, so that a bad file changes nothing.</summary>
    static Result Set(Instance port, string kind, string file)
    {
        if (string.IsNullOrEmpty(file)) return Result.Message(1, "No file name given");
        if (!File.Exists(file)) return Result.Message(2, $"File not found: {file}");
        XElement root;
        try { root = XElement.Load(file); }
        catch (Exception e) when (e is XmlException || e is IOException || e is UnauthorizedAccessException)
        {
            return Result.Message(3, $"Cannot read {file}: {e.Message}");
        }
        if (root.Name.LocalName != port.Class) return Result.Message(3, $"{file} holds {root.Name.LocalName}, not {port.Class}");
        var names = Settings(port).Select(p => p.Name).ToHashSet();
        var unknown = root.Elements().FirstOrDefault(e => !names.Contains(e.Name.LocalName));
        if (unknown != null) return Result.Message(3, $"{file}: unknown setting {unknown.Name.LocalName}");
        foreach (var e in root.Elements()) port[e.Name.LocalName] = e.Value;
        return Result.Message(0, $"{kind} boot configuration of port {port["PhyPortHandle"]} set from {file}");
    }
}
