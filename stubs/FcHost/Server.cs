// Stand-in for the managed server (see README.md): its two fronts over one model.
// CIM front, port 5985, as stubs/CimStandIn speaks it:
//   GET  /root/qlgcfc/{Class}          -> [[{Name, Type, Value, Key}, ...], ...]
//   POST /root/qlgcfc/{Class}/{Method} {Keys: [...], In: [...]} -> {ReturnValue: {Type, Value}, Out: [...]}
// REST front, port Utils.RESTPort, with Basic authentication:
//   GET|PUT|POST /{resource}/{action}?{query} -> one JSON record or an array of them.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FcHost;

/// <summary>Arguments of an operation: a method's in-parameters or a REST query, by name.</summary>
public sealed class Args
{
    readonly Dictionary<string, object> values = new(StringComparer.OrdinalIgnoreCase);

    public Args(IEnumerable<KeyValuePair<string, object>> pairs) { foreach (var p in pairs) values[p.Key] = p.Value; }

    public IEnumerable<string> Names => values.Keys;
    public bool Has(string name) => values.ContainsKey(name) && values[name] != null;
    public object this[string name] => values.TryGetValue(name, out var v) ? v : null;
    public T Get<T>(string name) => (T)CimTypes.Convert(this[name] ?? throw new ArgumentException("missing argument " + name), CimTypes.Name(typeof(T)));
    public uint U32(string name) => Get<uint>(name);
    public ulong U64(string name) => Get<ulong>(name);
    public string Str(string name) => this[name] == null ? null : Convert.ToString(this[name], System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>What an operation returns: a ReturnValue (0 is success) and out-parameters.</summary>
public sealed class Result
{
    public Result(uint returnValue = 0) { ReturnValue = returnValue; }

    public uint ReturnValue { get; }
    public List<Prop> Out { get; } = new();

    /// <summary>A result that says why in its ResultMessage out-parameter.</summary>
    public static Result Message(uint returnValue, string message) => new Result(returnValue).With("ResultMessage", "String", message);

    public Result With(string name, string type, object value) { Out.Add(new Prop(name, type, value)); return this; }

    public object this[string name] => Out.First(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>The REST record: ReturnCode, then each out-parameter.</summary>
    public Dictionary<string, object> ToRecord()
    {
        var record = new Dictionary<string, object> { ["ReturnCode"] = ReturnValue };
        foreach (var p in Out) record[p.Name] = p.Value;
        return record;
    }
}

/// <summary>A request that names something the server does not have.</summary>
public sealed class NotFoundException(string message) : Exception(message);

public sealed class Server
{
    public const int CimPort = 5985;
    /// <summary>The REST port; the same number as Utils.RESTPort in src/Utils.cs.</summary>
    public const int RestPort = 8080;

    readonly Dictionary<string, Func<IEnumerable<Instance>>> derived = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Func<Instance, Args, Result>> methods = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Func<Args, object>> rest = new(StringComparer.OrdinalIgnoreCase);
    readonly object gate = new();

    public Server(Model model)
    {
        Model = model;
        foreach (var type in typeof(Server).Assembly.GetTypes().Where(t => typeof(IOperations).IsAssignableFrom(t) && !t.IsInterface))
            ((IOperations)Activator.CreateInstance(type)).Register(this);
    }

    public Model Model { get; }

    /// <summary>A class whose instances are computed from the model; the first registration of a name stands.</summary>
    public void Class(string className, Func<IEnumerable<Instance>> instances) => derived.TryAdd(className, instances);

    public void Method(string className, string method, Func<Instance, Args, Result> body) => methods[className + "." + method] = body;

    /// <summary>A REST path; action "" is the resource itself, e.g. GET /fcadapter/.</summary>
    public void Rest(string httpMethod, string resource, string action, Func<Args, object> body)
        => rest[httpMethod.ToUpperInvariant() + " " + resource + "/" + action] = body;

    public IEnumerable<Instance> Instances(string className)
    {
        if (Model.IsStored(className)) return Model.Stored(className);
        if (derived.TryGetValue(className, out var f)) return f();
        throw new NotFoundException("Invalid class: " + className);
    }

    /// <summary>The instance of a class whose properties equal every argument given that the class has.</summary>
    public Instance Find(string className, Args keys, params string[] names)
        => Instances(className).FirstOrDefault(i => names.All(n => keys.Has(n) && i.Has(n) && Equals(i[n], CimTypes.Convert(keys[n], i.Prop(n).Type))));

    /// <summary>A REST call's operation on the instance of a class that the query's handles name; ReturnValue 1 when none does.</summary>
    public Result OnInstance(string className, Args query, Func<Instance, Result> operation, params string[] handles)
        => Find(className, query, handles) is { } target ? operation(target)
            : Result.Message(1, $"No {className} has " + string.Join(" and ", handles.Select(h => h + " " + query.Str(h))));

    public void Start()
    {
        Listen(CimPort, HandleCim);
        Listen(RestPort, HandleRest);
        Console.WriteLine($"FcHost: CIM front on http://127.0.0.1:{CimPort}/root/qlgcfc, REST front on http://127.0.0.1:{RestPort}/");
    }

    void Listen(int port, Func<HttpListenerRequest, (int, object)> handle)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                int status; object body;
                lock (gate)
                {
                    try { (status, body) = handle(context.Request); }
                    catch (NotFoundException e) { (status, body) = (404, new { Message = e.Message }); }
                    catch (Exception e) when (e is ArgumentException || e is FormatException || e is InvalidCastException || e is OverflowException || e is KeyNotFoundException)
                    { (status, body) = (400, new { Message = e.Message }); }
                }
                if (status == 401) context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"FcHost\"");
                byte[] bytes = Encoding.UTF8.GetBytes(body == null ? "" : JsonSerializer.Serialize(body));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    (int, object) HandleCim(HttpListenerRequest request)
    {
        string[] parts = request.Url.AbsolutePath.Trim('/').Split('/');
        if (parts.Length < 3 || !string.Equals(parts[0] + "/" + parts[1], "root/qlgcfc", StringComparison.OrdinalIgnoreCase))
            throw new NotFoundException("Invalid namespace: " + string.Join("/", parts.Take(2)));
        string className = parts[2];
        var instances = Instances(className);
        if (request.HttpMethod == "GET")
            return (200, instances.Select(i => i.Props.Select(p => new { p.Name, p.Type, p.Value, p.Key })).ToList());
        if (parts.Length < 4) throw new NotFoundException("No method named");
        if (!methods.TryGetValue(className + "." + parts[3], out var body))
            throw new NotFoundException("Method " + parts[3] + " not found in class " + className);
        var call = JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd());
        var keys = Typed(call["Keys"].AsArray());
        var target = Find(className, keys, keys.Names.ToArray()) ?? throw new NotFoundException("Not found: the instance of " + className + " is gone");
        Result result = body(target, Typed(call["In"].AsArray()));
        return (200, new
        {
            ReturnValue = new { Type = "UInt32", Value = result.ReturnValue },
            Out = result.Out.Select(p => new { p.Name, p.Type, p.Value }),
        });
    }

    static Args Typed(JsonArray props) => new(props.Select(p => new KeyValuePair<string, object>(
        (string)p["Name"], CimTypes.FromJson(p["Value"], (string)p["Type"]))));

    (int, object) HandleRest(HttpListenerRequest request)
    {
        string auth = request.Headers["Authorization"];
        string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Model.User + ":" + Model.Password));
        if (auth != expected) return (401, new { Message = "Unauthorized" });
        string[] parts = request.Url.AbsolutePath.Trim('/').Split('/', 2);
        string key = request.HttpMethod + " " + parts[0] + "/" + (parts.Length > 1 ? parts[1] : "");
        if (!rest.TryGetValue(key, out var body)) throw new NotFoundException("No REST path " + key);
        var query = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
        return (200, body(new Args(query.AllKeys.Where(k => k != null).Select(k => new KeyValuePair<string, object>(k, query[k])))));
    }
}

/// <summary>A group of operations; every implementation is found and registered at start.</summary>
public interface IOperations
{
    void Register(Server server);
}
