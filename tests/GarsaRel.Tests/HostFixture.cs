using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarsaRel.Tests;

/// <summary>
/// Starts stubs/FcHost once and imports the built module into one runspace, where the variables
/// $s (a CimStandIn session to 127.0.0.1) and $cred (the REST credential of host.json) are set.
/// </summary>
public sealed class HostFixture : IDisposable
{
    public static readonly string Root = FindRoot();
    public static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
    readonly Process server;
    readonly Runspace runspace;

    public HostFixture()
    {
        Model = JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "stubs/FcHost/host.json"))).AsObject();
        string fcHost = Path.Combine(Root, "stubs/FcHost/bin", Configuration, "net10.0/FcHost.dll");
        server = Process.Start(new ProcessStartInfo("dotnet", $"\"{fcHost}\"") { RedirectStandardOutput = true, UseShellExecute = false });
        // FcHost says where it listens once both fronts are open; a port in use ends it first.
        string started = server.StandardOutput.ReadLine();
        if (started == null || !started.StartsWith("FcHost:")) throw new InvalidOperationException("FcHost did not start: " + started);
        string bin = Path.Combine(Root, "src/bin", Configuration, "netstandard2.0");
        var state = InitialSessionState.CreateDefault2();
        runspace = RunspaceFactory.CreateRunspace(state);
        runspace.Open();
        Run($@"Import-Module '{bin}/GarsaRel.dll'; Add-Type -Path '{bin}/CimStandIn.dll'
               $s = ([type]'Microsoft.Management.Infrastructure.CimSession, CimStandIn')::Create('127.0.0.1')
               $cred = [pscredential]::new('{Model["RestUser"]}', (ConvertTo-SecureString '{Model["RestPassword"]}' -AsPlainText -Force))");
    }

    /// <summary>host.json as the tests read it.</summary>
    public JsonObject Model { get; }

    /// <summary>Runs script text in the module's runspace; any error stops it and is thrown as RuntimeException.</summary>
    public Collection<PSObject> Run(string script)
    {
        using var ps = PowerShell.Create();
        ps.Runspace = runspace;
        ps.AddScript("$ErrorActionPreference = 'Stop'\n" + script);
        return ps.Invoke();
    }

    /// <summary>Runs a command the three ways: local CIM, the CimStandIn session $s, and REST with $cred.</summary>
    public IEnumerable<(string Way, Collection<PSObject> Output)> ThreeWays(string command) => new[]
    {
        ("local", Run(command)),
        ("cim", Run(command + " -CimSession $s")),
        ("rest", Run(command + " -ComputerName 127.0.0.1 -Credential $cred")),
    };

    public void Dispose()
    {
        runspace.Dispose();
        server.Kill();
        server.Dispose();
    }

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs/FcHost/host.json"))) dir = dir.Parent;
        return dir.FullName;
    }
}

[CollectionDefinition("FcHost")]
public sealed class FcHostCollection : ICollectionFixture<HostFixture>;
