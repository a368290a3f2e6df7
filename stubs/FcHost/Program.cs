// Stand-in for the managed server (see README.md): dotnet run --project stubs/FcHost [host.json]
using FcHost;

var model = new Model(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "host.json"));
new Server(model).Start();
Thread.Sleep(Timeout.Infinite);
