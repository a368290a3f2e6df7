// Stand-in for the managed server (see README.md): the in-memory model loaded from host.json.
// "Classes" holds the stored CIM classes, each with its property types, its key properties and
// its instances; any other top-level section is state that the operations keep for themselves.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FcHost;

/// <summary>One property of an instance, or one in- or out-parameter: a name, a CIM type and a value.</summary>
public sealed class Prop
{
    public Prop(string name, string type, object value, bool key = false)
    {
        Name = name; Type = type; Key = key; Value = CimTypes.Convert(value, type);
    }

    public string Name { get; }
    public string Type { get; }
    public bool Key { get; }
    public object Value { get; set; }
}

/// <summary>An instance of a CIM class: its properties in order.</summary>
public sealed class Instance
{
    public Instance(string className, IEnumerable<Prop> props) { Class = className; Props = props.ToList(); }

    public string Class { get; }
    public List<Prop> Props { get; }

    public Prop Prop(string name) => Props.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    public bool Has(string name) => Prop(name) != null;

    /// <summary>The value of a property; setting it converts the value to the property's CIM type.</summary>
    public object this[string name]
    {
        get => (Prop(name) ?? throw new KeyNotFoundException(Class + " has no property " + name)).Value;
        set { var p = Prop(name) ?? throw new KeyNotFoundException(Class + " has no property " + name); p.Value = CimTypes.Convert(value, p.Type); }
    }

    public T Get<T>(string name) => (T)System.Convert.ChangeType(this[name], typeof(T));

    /// <summary>The properties as arguments, e.g. to find the instances of other classes with the same handles.</summary>
    public Args ToArgs() => new(Props.Select(p => KeyValuePair.Create(p.Name, p.Value)));

    /// <summary>The properties as a record for the REST front, in their CIM types.</summary>
    public Dictionary<string, object> ToRecord() => Props.ToDictionary(p => p.Name, p => p.Value);
}

public sealed class Model
{
    readonly Dictionary<string, List<Instance>> stored = new(StringComparer.OrdinalIgnoreCase);

    public Model(string path)
    {
        string text = File.ReadAllText(path);
        Json = JsonNode.Parse(text).AsObject();
        Defaults = JsonNode.Parse(text).AsObject();
        foreach (var (name, node) in Json["Classes"].AsObject())
            stored[name] = LoadClass(name, node.AsObject());
    }

    /// <summary>host.json as loaded; operations keep their own sections in it up to date.</summary>
    public JsonObject Json { get; }

    /// <summary>host.json as it was at start, for operations that restore defaults.</summary>
    public JsonObject Defaults { get; }

    public string User => (string)Json["RestUser"];
    public string Password => (string)Json["RestPassword"];

    public bool IsStored(string className) => stored.ContainsKey(className);

    public List<Instance> Stored(string className) => stored[className];

    /// <summary>The instances of a stored class as they were at start.</summary>
    public List<Instance> StoredDefaults(string className)
        => LoadClass(className, Defaults["Classes"][className].AsObject());

    static List<Instance> LoadClass(string name, JsonObject cls)
    {
        var types = cls["Types"].AsObject();
        var keys = cls["Keys"].AsArray().Select(k => (string)k).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return cls["Instances"].AsArray().Select(i => new Instance(name, types.Select(t =>
            new Prop(t.Key, (string)t.Value, CimTypes.FromJson(i[t.Key], (string)t.Value), keys.Contains(t.Key))))).ToList();
    }
}

/// <summary>CIM type names and the .NET types that carry their values.</summary>
public static class CimTypes
{
    static readonly Dictionary<string, Type> Scalars = new()
    {
        ["Boolean"] = typeof(bool), ["UInt8"] = typeof(byte), ["SInt8"] = typeof(sbyte), ["UInt16"] = typeof(ushort),
        ["SInt16"] = typeof(short), ["UInt32"] = typeof(uint), ["SInt32"] = typeof(int), ["UInt64"] = typeof(ulong),
        ["SInt64"] = typeof(long), ["Real32"] = typeof(float), ["Real64"] = typeof(double), ["Char16"] = typeof(char),
        ["DateTime"] = typeof(DateTime), ["String"] = typeof(string),
    };

    public static string Name(Type clr)
        => clr.IsArray ? Name(clr.GetElementType()) + "Array" : Scalars.First(s => s.Value == clr).Key;

    public static Type Clr(string type)
        => type.EndsWith("Array") ? Scalars[type[..^5]].MakeArrayType() : Scalars[type];

    /// <summary>A value converted to the .NET type of a CIM type; arrays element by element.</summary>
    public static object Convert(object value, string type)
    {
        if (value == null) return null;
        Type clr = Clr(type);
        if (clr.IsInstanceOfType(value)) return value;
        if (clr.IsArray)
        {
            var items = value is System.Collections.IEnumerable list && value is not string
                ? list.Cast<object>().ToList() : new List<object> { value };
            Array array = Array.CreateInstance(clr.GetElementType(), items.Count);
            for (int i = 0; i < items.Count; i++) array.SetValue(Convert(items[i], type[..^5]), i);
            return array;
        }
        if (clr == typeof(bool) && value is string s) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        return System.Convert.ChangeType(value, clr, System.Globalization.CultureInfo.InvariantCulture);
    }

    public static object FromJson(JsonNode node, string type)
    {
        if (node == null) return null;
        if (node is JsonArray a) return Convert(a.Select(n => FromJson(n, type.EndsWith("Array") ? type[..^5] : type)).ToList(), type);
        return Convert(node.Deserialize(Clr(type.EndsWith("Array") ? type[..^5] : type)), type);
    }
}
