// Stand-in for the Microsoft.Management.Infrastructure client library (see README.md). A session
// talks HTTP+JSON to port 5985 of its computer, where the stand-in managed server stubs/FcHost
// answers: GET /{namespace}/{class} lists instances, POST /{namespace}/{class}/{method} invokes
// a method on an instance given by its key properties. Every value travels with its CIM type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Microsoft.Management.Infrastructure
{
    public sealed class CimSession : IDisposable
    {
        const int Port = 5985;
        readonly HttpClient http;

        CimSession(string computerName)
        {
            ComputerName = computerName;
            http = new HttpClient { BaseAddress = new Uri("http://" + computerName + ":" + Port + "/"), Timeout = TimeSpan.FromSeconds(60) };
        }

        public string ComputerName { get; }

        /// <summary>
        /// The library reads a null computer name as the local computer, but this stub puts the
        /// name into the base address as given.
        /// </summary>
        public static CimSession Create(string computerName) => new CimSession(computerName);

        public IEnumerable<CimInstance> EnumerateInstances(string namespaceName, string className)
        {
            JsonElement body = Send(HttpMethod.Get, Path(namespaceName, className), null);
            // The request is sent and the whole list is built before this returns, so a
            // CimException comes from the call itself; the library's result runs the query only as
            // it is enumerated.
            return body.EnumerateArray().Select(i => new CimInstance(className, ComputerName, ReadProperties(i))).ToList();
        }

        public CimMethodResult InvokeMethod(string namespaceName, CimInstance instance, string methodName, CimMethodParametersCollection methodParameters)
        {
            var request = new
            {
                Keys = instance.CimInstanceProperties.Where(p => (p.Flags & CimFlags.Key) != 0).Select(p => Write(p.Name, p.Value, p.CimType)),
                In = (methodParameters ?? new CimMethodParametersCollection()).Select(p => Write(p.Name, p.Value, p.CimType)),
            };
            JsonElement body = Send(HttpMethod.Post, Path(namespaceName, instance.ClassName) + "/" + methodName, JsonSerializer.Serialize(request));
            var ret = Read(body.GetProperty("ReturnValue"));
            var outs = ReadProperties(body.GetProperty("Out"))
                .Select(p => CimMethodParameter.Create(p.Name, p.Value, p.CimType, CimFlags.Out));
            return new CimMethodResult(CimMethodParameter.Create("ReturnValue", ret.Value, ret.CimType, CimFlags.Out), outs);
        }

        /// <summary>
        /// Close does nothing in this stub, unlike the library's, which closes the session; here
        /// only Dispose releases the HTTP client.
        /// </summary>
        public void Close() { }

        public void Dispose() => http.Dispose();

        static string Path(string namespaceName, string className)
            => namespaceName.Replace('\\', '/').Trim('/') + "/" + className;

        JsonElement Send(HttpMethod method, string path, string json)
        {
            HttpResponseMessage response;
            string text;
            try
            {
                var request = new HttpRequestMessage(method, path);
                if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                response = http.SendAsync(request).GetAwaiter().GetResult();
                text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException)
            {
                throw new CimException("The WinRM client cannot connect to " + ComputerName + ":" + Port + ": " + (e.InnerException ?? e).Message, e);
            }
            using (JsonDocument doc = JsonDocument.Parse(text.Length == 0 ? "{}" : text))
            {
                JsonElement root = doc.RootElement.Clone();
                if (!response.IsSuccessStatusCode)
                {
                    string message = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("Message", out JsonElement m)
                        ? m.GetString() : response.ReasonPhrase;
                    throw new CimException(message);
                }
                return root;
            }
        }

        static IEnumerable<CimProperty> ReadProperties(JsonElement array)
            => array.EnumerateArray().Select(Read).ToList();

        static CimProperty Read(JsonElement e)
        {
            var type = (CimType)Enum.Parse(typeof(CimType), e.GetProperty("Type").GetString());
            JsonElement v = e.GetProperty("Value");
            object value = v.ValueKind == JsonValueKind.Null ? null : JsonSerializer.Deserialize(v.GetRawText(), CimTypeMap.ToClr(type));
            bool key = e.TryGetProperty("Key", out JsonElement k) && k.GetBoolean();
            string name = e.TryGetProperty("Name", out JsonElement n) ? n.GetString() : "ReturnValue";
            return new TypedProperty(name, value, type, key ? CimFlags.Property | CimFlags.Key : CimFlags.Property);
        }

        static object Write(string name, object value, CimType type)
            => new Dictionary<string, object> { ["Name"] = name, ["Type"] = type.ToString(), ["Value"] = value };
    }
}
