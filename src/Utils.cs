using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Net;
using System.Net.Sockets;

namespace GarsaRel
{
  /// <summary>
  /// The HTTP method of a REST call, for callers that name it by value rather than by string.
  /// </summary>
  public enum Operations
  {
    Get
  }

  /// <summary>
  /// Shared helpers of the cmdlets: the provider namespace, the ComputerName check, the error
  /// records that the cmdlets throw, and the client of the server's REST service.
  /// </summary>
  public static class Utils
  {
    /// <summary>CIM namespace of the adapter's management provider.</summary>
    public const string xmlNS = "root\\qlgcfc";

    /// <summary>TCP port of the managed server's REST service.</summary>
    public const int RESTPort = 8080;

    /// <summary>
    /// True for a dotted IPv4 address, the only form that ComputerName takes.
    /// </summary>
    public static bool ValidateIPAddress(string ipAddress)
    {
      IPAddress address;
      return ipAddress != null && ipAddress.Split('.').Length == 4
        && IPAddress.TryParse(ipAddress, out address) && address.AddressFamily == AddressFamily.InterNetwork;
    }

    /// <summary>A selection value that matches no instance of the class.</summary>
    public static ErrorRecord TerminateException(string className, string property, string value, Cmdlet cmdlet)
    {
      string message = "No " + className + " instance has " + property + " '" + value + "'.";
      return new ErrorRecord(new ItemNotFoundException(message), "NoMatchingObject," + property, ErrorCategory.ObjectNotFound, value);
    }

    /// <summary>Parameter arrays whose lengths do not pair up.</summary>
    public static ErrorRecord TerminateExceptionInvalidArgumentCount(string className, string message, Cmdlet cmdlet)
    {
      return new ErrorRecord(new ArgumentException(message + " (" + className + ")."), "InvalidArgumentCount", ErrorCategory.InvalidArgument, className);
    }

    /// <summary>No instance on a CIM server matches the handles given.</summary>
    public static ErrorRecord TerminateExceptionNoObjectFoundInOperation(string className, string computerName, string filter, Cmdlet cmdlet)
    {
      string message = "No " + className + " instance on " + computerName + " matches " + filter + ".";
      return new ErrorRecord(new ItemNotFoundException(message), "NoObjectFound", ErrorCategory.ObjectNotFound, filter);
    }

    /// <summary>The REST server does not know the handles given.</summary>
    public static ErrorRecord TerminateExceptionNoObjectFoundInOperationREST(string computerName, string filter, Cmdlet cmdlet)
    {
      string message = "No object on the REST server " + computerName + " matches " + filter + ".";
      return new ErrorRecord(new ItemNotFoundException(message), "NoObjectFoundREST", ErrorCategory.ObjectNotFound, filter);
    }

    /// <summary>A parameter that the chosen way needs was not given.</summary>
    public static ErrorRecord TerminateExceptionParamertNotFound(string className, string parameter, Cmdlet cmdlet)
    {
      string message = "The parameter '" + parameter + "' is required to reach " + className + ".";
      return new ErrorRecord(new ArgumentException(message), "ParameterNotFound," + parameter, ErrorCategory.InvalidArgument, parameter);
    }

    /// <summary>A parameter whose value is not valid, such as a ComputerName that is no IPv4 address.</summary>
    public static ErrorRecord TerminateExceptionInvalidArgument(string className, string parameter, Cmdlet cmdlet)
    {
      string message = "The value of the parameter '" + parameter + "' is not valid for " + className + ".";
      return new ErrorRecord(new ArgumentException(message), "InvalidArgument," + parameter, ErrorCategory.InvalidArgument, parameter);
    }

    /// <summary>
    /// Calls http://{ipAddress}:{RESTPort}/{resource}/{query} with Invoke-RestMethod and the
    /// caller's credential, and returns one object for each JSON record; on failure it prints why
    /// and returns null.
    /// </summary>
    public static Collection<PSObject> ExecuteRESTMethod(string ipAddress, PSCredential credential, string resource, string query = "", string method = "Get")
    {
      string uri = "http://" + ipAddress + ":" + RESTPort + "/" + resource + "/" + query;
      using (PowerShell ps = PowerShell.Create(RunspaceMode.CurrentRunspace))
      {
        ps.AddCommand("Invoke-RestMethod").AddParameter("Uri", uri).AddParameter("Method", method)
          .AddParameter("Credential", credential).AddParameter("AllowUnencryptedAuthentication")
          .AddParameter("ErrorAction", "Stop");
        try
        {
          Collection<PSObject> records = new Collection<PSObject>();
          foreach (PSObject result in ps.Invoke())
          {
            if (result != null && result.BaseObject is object[])
            {
              foreach (object record in (object[])result.BaseObject)
                records.Add(PSObject.AsPSObject(record));
            }
            else if (result != null)
            {
              records.Add(result);
            }
          }
          return records;
        }
        catch (RuntimeException e)
        {
          Console.WriteLine(method + " " + uri + " failed: " + e.Message);
          return null;
        }
      }
    }

    /// <summary>The same call, with the HTTP method given by value.</summary>
    public static Collection<PSObject> ExecuteRESTMethod(string ipAddress, PSCredential credential, string resource, string query, Operations method)
    {
      return ExecuteRESTMethod(ipAddress, credential, resource, query, method.ToString());
    }
  }
}
