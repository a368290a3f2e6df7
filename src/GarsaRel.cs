/*
 * Reads and sets the personality type of adapters identified by a HostHandle/AdapterHandle pair,
 * through two PowerShell cmdlets built the same way. Each cmdlet's ProcessRecord picks one of
 * three routes: the supplied CIM sessions, REST calls to ComputerName hosts with a credential, or
 * a new localhost CIM session for each pair. Every route pairs array entries by index, so entry i
 * of each array argument describes the same adapter, and the count checks run before any request
 * is sent. Results go to the pipeline as small result objects, which carry PSComputerName on every
 * route except localhost. A lookup that finds no matching adapter ends the cmdlet with a
 * terminating error.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace GarsaRel
{
  /// <summary>
  /// Get cmdlet. HostHandle and AdapterHandle belong to every parameter set, CimSession marks the
  /// CIM set, and ComputerName with Credential marks the REST set. A call that gives only the
  /// handles resolves to the default CIM set with CimSession null, and ProcessRecord treats that as
  /// the localhost route.
  /// </summary>
  [CmdletBinding(DefaultParameterSetName = "CIM")]
  [CmdletAttribute(VerbsCommon.Get, "MRVLFCAdapterPersonalityType")]
  [OutputType(typeof(QuavatraMiviBexGetAdapterPersonalityType))]
  public class QuavatraMiviBexCmdletGetAdapterPersonalityType: PSCmdlet
  {
    /// <summary>
    /// Entry i goes with AdapterHandle[i] and, on the remote routes, with CimSession[i] or
    /// ComputerName[i]. ValidateNotNull rejects a null array, but the array lengths are compared
    /// later, in ProcessRecord or ExecuteRemoteCimsession.
    /// </summary>
    [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, Position = 0)]
    [ValidateNotNull]
    public uint[] HostHandle
    {
      get { return hostHandle; }
      set { hostHandle = value; }
    }
    private uint[] hostHandle;

    /// <summary>
    /// Compared with each CIM instance's AdapterHandle property after that property is converted or
    /// unboxed to ulong.
    /// </summary>
    [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, Position = 1)]
    [ValidateNotNull]
    public ulong[] AdapterHandle
    {
      get { return adapterHandle; }
      set { adapterHandle = value; }
    }
    private ulong[] adapterHandle;
    /// <summary>
    /// One session per handle pair. A non-null value sends ProcessRecord to
    /// ExecuteRemoteCimsession, which needs exactly as many sessions as host handles.
    /// </summary>
    [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM", Position = 1)]
    [ValidateNotNull]
    public CimSession[] CimSession
    {
      get { return cimSession; }
      set { cimSession = value; }
    }
    private CimSession[] cimSession;

    /// <summary>
    /// Hosts reached over REST, one per handle pair. Each must pass Utils.ValidateIPAddress before
    /// its handles are verified and queried.
    /// </summary>
    [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST", Position = 2)]
    [ValidateNotNull]
    public string[] ComputerName
    {
      get { return computerName; }
      set { computerName = value; }
    }
    private string[] computerName;

    /// <summary>
    /// Mandatory in the REST set and not bound from the pipeline, so one credential serves every
    /// ComputerName entry in the call.
    /// </summary>
    [Parameter(ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true, ParameterSetName = "REST", Position = 3)]
    [ValidateNotNull]
    [Credential]
    public PSCredential Credential
    {
      get { return credential; }
      set { credential = value; }
    }
    private PSCredential credential;

    /// <summary>
    /// CIM class enumerated in the root\qlgcfc namespace and the class name given to the error
    /// builders. ExecuteLocalCimsession writes the same literal instead of reading this field.
    /// </summary>
    String className = "MiviBexFC_Adapter_Operations";

    /// <summary>
    /// Asks the REST host, with a GET to verifyhandles under fcadapter, whether the handle pair
    /// exists. Returns true as soon as any returned object has ReturnCode 0. A null result, an
    /// empty collection or only nonzero codes give false. For example, returned codes 3 then 0 give
    /// true at the second object.
    /// </summary>
    private Boolean ValidateHandlesOnRESTServer(String ComputerName, UInt32 hhdl, UInt64 ahdl)
    {
      Boolean bReturn = false;
      string strValidUrl = "verifyhandles?HostHandle=" + hhdl.ToString() + "&AdapterHandle=" + ahdl.ToString();
      WriteDebug(strValidUrl.ToString());
      Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcadapter", strValidUrl, "Get");
      if (output != null)
      {
        foreach (PSObject p in output)
        {
          int rCode = Convert.ToInt32(p.Properties["ReturnCode"].Value);
          if (rCode == 0)
          {
            bReturn = true;
            break;
          }
        }
      }
      return bReturn;
    }

    /// <summary>
    /// Turns each object returned by the personality GET into one result object, so a response with
    /// several objects writes several results. ReturnCode passes through int before the uint cast,
    /// so in C#'s default unchecked context a code of -1 is reported as 4294967295.
    /// </summary>
    private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
    {

      foreach (PSObject p in output)
      {
        WriteDebug(p.ToString());
        QuavatraMiviBexGetAdapterPersonalityType getObj = new QuavatraMiviBexGetAdapterPersonalityType();
        getObj.PersonalityType = Convert.ToString(p.Properties["PersonalityType"].Value);
        getObj.ResultMessage = Convert.ToString(p.Properties["ResultMessage"].Value);
        int rCode = Convert.ToInt32(p.Properties["ReturnCode"].Value);
        getObj.ReturnValue = (uint)rCode;
        // PSComputerName is the name used for the request and is not read from the response.
        getObj.PSComputerName = Convert.ToString(ComputerName);
        WriteObject(getObj);
      }
    }

    /// <summary>
    /// Handles the CIM route. After both count checks, each index i looks on CimSession[i] for the
    /// instance whose handles equal HostHandle[i] and AdapterHandle[i], then invokes
    /// GetPersonalityType on it. A pair with no match throws a terminating error. Results already
    /// written for earlier indexes stay in the pipeline, and later indexes are never reached.
    /// </summary>
    private void ExecuteRemoteCimsession()
    {

      // The counts must be equal because the loop indexes all three arrays with the same i.
      // ThrowTerminatingError throws, so nothing after a mismatch runs.
      if (hostHandle.Count() != adapterHandle.Count())
      {
        string errMsg = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
        ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
        ThrowTerminatingError(err);
      }
      if (hostHandle.Count() != this.CimSession.Count())
      {
        string errMsg = "Number of 'CimSession', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
        ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
        ThrowTerminatingError(err);
      }
      for (UInt16 i = 0; i < hostHandle.Count(); i++)
      {
        // All instances of the class are enumerated and filtered in this process. Convert is used,
        // so the handle properties may hold any numeric type that converts.
        IEnumerable<CimInstance> enumeratedInstances = CimSession[i].EnumerateInstances("root\\qlgcfc", className);
        CimInstance inst = null;
        foreach (CimInstance cimInstance in enumeratedInstances)
        {
          uint cimHostHandleVal = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);
          ulong cimAdapterHandleVal = Convert.ToUInt64(cimInstance.CimInstanceProperties["AdapterHandle"].Value);
          // The first instance that matches both handles is used, and the break ends the
          // enumeration there.
          if (cimHostHandleVal == HostHandle[i] && cimAdapterHandleVal == AdapterHandle[i])
          {
            inst = cimInstance;
            break;
          }
        }
        // GetPersonalityType is invoked with this collection left empty.
        CimMethodParametersCollection inParams = new CimMethodParametersCollection();
        WriteVerbose("Created CIM Method Paramters");
        WriteVerbose("Added CIM Method Paramters");
        if (inst != null)
        {
          CimMethodResult result = CimSession[i].InvokeMethod("root\\qlgcfc", inst, "GetPersonalityType", inParams);
          WriteVerbose("Done Invoke Method");
          QuavatraMiviBexGetAdapterPersonalityType getObj = new QuavatraMiviBexGetAdapterPersonalityType();
          // ReturnValue and both out parameters come from the provider's result. PSComputerName
          // comes from the session, so results from several sessions can be told apart.
          getObj.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
          getObj.PersonalityType = Convert.ToString(result.OutParameters["PersonalityType"].Value);
          getObj.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
          getObj.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
          WriteObject(getObj);
        }
        else
        {
          // queryStr is built from the pair that failed to match and handed to the error builder
          // together with the session's computer name.
          string queryStr = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((AdapterHandle LIKE '" + adapterHandle[i].ToString() + "'))";
          ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), queryStr, this);
          ThrowTerminatingError(err);
        }
      }
    }

    /// <summary>
    /// Uses the handle pair at index i; called once per pair on the local path.
    /// </summary>
    private void ExecuteLocalCimsession(UInt16 i)
    {
      // A new localhost session is created on every call, so each handle pair uses its own
      // session.
      CimSession session = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
      IEnumerable<CimInstance> enumeratedInstances = session.EnumerateInstances("root\\qlgcfc", "MiviBexFC_Adapter_Operations");
      CimInstance inst = null;
      // There is no break here, so when several instances match, the last one is used. The direct
      // unboxing casts need the properties to be boxed as exactly uint and ulong; any other boxed
      // type throws InvalidCastException.
      foreach (CimInstance cimInstance in enumeratedInstances)
      {
        uint cimHostHandleVal = (uint)cimInstance.CimInstanceProperties["HostHandle"].Value;
        ulong cimAdapterHandleVal = (ulong)cimInstance.CimInstanceProperties["AdapterHandle"].Value;
        if (cimHostHandleVal == HostHandle[i] && cimAdapterHandleVal == AdapterHandle[i])
        {
          inst = cimInstance;
        }
      }
      CimMethodParametersCollection inParams = new CimMethodParametersCollection();
      WriteVerbose("Created CIM Method Paramters");
      WriteVerbose("Added CIM Method Paramters");
      if (inst != null)
      {
        CimMethodResult result = session.InvokeMethod("root\\qlgcfc", inst, "GetPersonalityType", inParams);
        WriteVerbose("Done Invoke Method");
        // Localhost results use the Local type, which has no PSComputerName.
        QuavatraMiviBexGetAdapterPersonalityTypeLocal getObj = new QuavatraMiviBexGetAdapterPersonalityTypeLocal();
        // This unboxing cast also needs the return value to be boxed as exactly uint.
        getObj.ReturnValue = (uint)result.ReturnValue.Value;
        getObj.PersonalityType = (result.OutParameters["PersonalityType"].Value).ToString();
        getObj.ResultMessage = (result.OutParameters["ResultMessage"].Value).ToString();
        WriteObject(getObj);
      }
      else
      {
        string queryStr = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((AdapterHandle LIKE '" + adapterHandle[i].ToString() + "'))";
        ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", queryStr, this);
        ThrowTerminatingError(err);
      }

      session.Close();
      session.Dispose();
    }

    /// <summary>
    /// Path choice: a CimSession selects the remote CIM path; otherwise ComputerName selects REST
    /// and needs Credential; with neither, each HostHandle/AdapterHandle pair is used in turn
    /// against localhost.
    /// </summary>
    protected override void ProcessRecord()
    {
      // Only CimException is caught, and it becomes a non-terminating error. Terminating errors
      // from ThrowTerminatingError and all other exceptions leave the cmdlet.
      try
      {
        if (CimSession == null)
        {
          if (ComputerName != null)
          {
            // This check stops the cmdlet with a parameter-not-found error whenever the REST route
            // runs without a credential.
            if (credential == null)
            {
              WriteDebug("credential is null");
              ErrorRecord err = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
              ThrowTerminatingError(err);
            }
            else
            {
              WriteDebug("credential is not null count ");
            }

            // Host handles, adapter handles and computer names must all have the same count,
            // because the loop below indexes all of them by i.
            if (hostHandle.Count() != adapterHandle.Count())
            {
              string errMsg = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
              ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
              ThrowTerminatingError(err);
            }
            if (hostHandle.Count() != this.ComputerName.Count())
            {
              string errMsg = "Number of 'ComputerName', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
              ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
              ThrowTerminatingError(err);
            }
            for (UInt16 i = 0; i < this.ComputerName.Count(); i++)
            {
              // Hosts are checked in order. An invalid address at index 2 stops the cmdlet after
              // indexes 0 and 1 have already been queried and their results written.
              if (!Utils.ValidateIPAddress(ComputerName[i]))
              {
                ErrorRecord err = Utils.TerminateExceptionInvalidArgument("MiviBexFC_ManagedLocalHost", "ComputerName", this);
                ThrowTerminatingError(err);
              }
              // The pair is verified on the host before the personality request. A failed check
              // ends the cmdlet with the REST form of the not-found error.
              if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], adapterHandle[i]))
              {
                string queryStr = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((AdapterHandle LIKE '" + adapterHandle[i].ToString() + "'))";
                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), queryStr, this);
                ThrowTerminatingError(err);
              }
              // For HostHandle 1 and AdapterHandle 4096 the relative URL is
              // personality?HostHandle=1&AdapterHandle=4096, requested with GET under fcadapter.
              string strUrl = "personality?HostHandle=" + hostHandle[i].ToString() + "&AdapterHandle=" + adapterHandle[i].ToString();
              WriteDebug(strUrl.ToString());
              Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcadapter", strUrl, "Get");
              // A null response writes nothing for this host, and the loop moves on to the next
              // index.
              if (output != null)
              {
                ParseRESTOutput(output, ComputerName[i]);
              }
            }
          }
          else
          {
            // Localhost route. Only the two handle arrays are compared, then
            // ExecuteLocalCimsession handles each index.
            if (hostHandle.Count() != adapterHandle.Count())
            {
              string errMsg = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
              ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
              ThrowTerminatingError(err);
            }
            for (UInt16 i = 0; i < hostHandle.Count(); i++)
            {
              ExecuteLocalCimsession(i);
            }
          }
        }
        else
        {
          ExecuteRemoteCimsession();
        }
      }
      catch (Microsoft.Management.Infrastructure.CimException e)
      {
        // The exception is wrapped with category NotSpecified and no target object. Results
        // written before it stay in the pipeline, and the rest of this record is skipped.
        WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, null));
      }
    }
  }

  /// <summary>
  /// Result of the Get cmdlet on the CIM and REST routes. ReturnValue holds the provider's return
  /// value or the REST ReturnCode, and ResultMessage holds its text.
  /// </summary>
  public class QuavatraMiviBexGetAdapterPersonalityType
  {
    public String PersonalityType { get; set; }
    public String ResultMessage { get; set; }
    public UInt32 ReturnValue { get; set; }
    public String PSComputerName { get; set; }
  }

  /// <summary>
  /// Localhost form of the Get result, without PSComputerName.
  /// </summary>
  public class QuavatraMiviBexGetAdapterPersonalityTypeLocal
  {
    public String PersonalityType { get; set; }
    public String ResultMessage { get; set; }
    public UInt32 ReturnValue { get; set; }
  }

  /// <summary>
  /// Update cmdlet with the same parameter sets and routes as the Get cmdlet, plus a
  /// PersonalityType array that adds a third index-matched input. It invokes UpdatePersonalityType
  /// over CIM or sends a PUT over REST, and reports only ReturnValue and ResultMessage.
  /// </summary>
  [CmdletBinding(DefaultParameterSetName = "CIM")]
  [CmdletAttribute(VerbsData.Update, "MRVLFCAdapterPersonalityType")]
  [OutputType(typeof(QuavatraMiviBexUpdateAdapterPersonalityType))]
  public class QuavatraMiviBexCmdletUpdateAdapterPersonalityType : PSCmdlet
  {
    [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true , Position = 0)]
    [ValidateNotNull]
    public uint[] HostHandle
    {
      get { return hostHandle; }
      set { hostHandle = value; }
    }
    private uint[] hostHandle;

    [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, Position = 1)]
    [ValidateNotNull]
    public ulong[] AdapterHandle
    {
      get { return adapterHandle; }
      set { adapterHandle = value; }
    }
    private ulong[] adapterHandle;
    [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM", Position = 1)]
    [ValidateNotNull]
    public CimSession[] CimSession
    {
      get { return cimSession; }
      set { cimSession = value; }
    }
    private CimSession[] cimSession;

    [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true , ParameterSetName = "REST" , Position = 2)]
    [ValidateNotNull]
    public string[] ComputerName
    {
       get { return computerName; }
       set { computerName = value; }
    }
    private string[] computerName;

    [Parameter(ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true, ParameterSetName = "REST" , Position = 3)]
    [ValidateNotNull]
    [Credential]
    public PSCredential Credential
    {
      get { return credential; }
      set { credential = value; }
    }
    private PSCredential credential;

    /// <summary>
    /// Mandatory in every set and not bound from the pipeline. Entry i is the new type for the pair
    /// at index i. It is sent as a byte over CIM and as its ToString text over REST.
    /// </summary>
    [Parameter(ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true , Position=3)]
    [ValidateNotNull]
    public EnumAdapterPersonalityType[] PersonalityType
    {
      get { return personalityType; }
      set { personalityType = value; }
    }
    private EnumAdapterPersonalityType[] personalityType;

    String className = "MiviBexFC_Adapter_Operations";

    /// <summary>
    /// Performs the same verifyhandles check as in the Get cmdlet: true once any returned object
    /// has ReturnCode 0, false for a null, empty or all-nonzero result.
    /// </summary>
    private Boolean ValidateHandlesOnRESTServer(String ComputerName, uint hhdl, ulong ahdl)
    {
      Boolean bReturn = false;
      string strValidUrl = "verifyhandles?HostHandle=" + hhdl.ToString() + "&AdapterHandle=" + ahdl.ToString();
      WriteDebug(strValidUrl.ToString());
      Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcadapter", strValidUrl, "Get");
      if (output != null)
      {
        foreach (PSObject p in output)
        {
          int rCode = Convert.ToInt32(p.Properties["ReturnCode"].Value);
          if (rCode == 0)
          {
            bReturn = true;
            break;
          }
        }
      }
      return bReturn;
    }

    /// <summary>
    /// Writes one Update result for each returned object, reading only ReturnCode and
    /// ResultMessage.
    /// </summary>
    private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
    {

      foreach (PSObject p in output)
      {
        WriteDebug(p.ToString());
        QuavatraMiviBexUpdateAdapterPersonalityType setObj = new QuavatraMiviBexUpdateAdapterPersonalityType();
        int rCode = Convert.ToInt32(p.Properties["ReturnCode"].Value);
        setObj.ReturnValue = (uint)rCode;
        setObj.ResultMessage = Convert.ToString(p.Properties["ResultMessage"].Value);
        setObj.PSComputerName = Convert.ToString(ComputerName);
        WriteObject(setObj);
      }
    }

    /// <summary>
    /// Three count checks run first. Then, for each i, the matching instance on CimSession[i]
    /// receives UpdatePersonalityType with personalityType[i].
    /// </summary>
    private void ExecuteRemoteCimsession()
    {

      if (hostHandle.Count() != adapterHandle.Count())
      {
        string errMsg = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
        ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
        ThrowTerminatingError(err);
      }
      // Both the CIM and REST paths check PersonalityType length before indexing
      // personalityType[i].
      if (hostHandle.Count() != personalityType.Count())
      {
        string errMsg = "Number of 'HostHandle' arguments, 'AdapterHandle' arguments and 'PersonalityType' arguments does not match";
        ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
        ThrowTerminatingError(err);
      }

      // Sessions must also match the handle count. With 2 pairs and 1 session the cmdlet stops
      // here, before any update is sent.
      if (hostHandle.Count() != this.CimSession.Count())
      {
        string errMsg = "Number of 'CimSession', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
        ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
        ThrowTerminatingError(err);
      }
      for (UInt16 i = 0; i < hostHandle.Count(); i++)
      {
        IEnumerable<CimInstance> enumeratedInstances = CimSession[i].EnumerateInstances("root\\qlgcfc", className);
        CimInstance inst = null;
        foreach (CimInstance cimInstance in enumeratedInstances)
        {
          uint cimHostHandleVal = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);
          ulong cimAdapterHandleVal = Convert.ToUInt64(cimInstance.CimInstanceProperties["AdapterHandle"].Value);
          if (cimHostHandleVal == HostHandle[i] && cimAdapterHandleVal == AdapterHandle[i])
          {
            inst = cimInstance;
            break;
          }
        }
        CimMethodParametersCollection inParams = new CimMethodParametersCollection();
        WriteVerbose("Created CIM Method Paramters");
        WriteVerbose("Added CIM Method Paramters");
        // The value goes to the provider as a single byte flagged as a method parameter. It is
        // added before the instance lookup result is checked.
        inParams.Add(CimMethodParameter.Create("PersonalityType", (byte)personalityType[i], CimFlags.Parameter));
        if (inst != null)
        {
          CimMethodResult result = CimSession[i].InvokeMethod("root\\qlgcfc", inst, "UpdatePersonalityType", inParams);
          WriteVerbose("Done Invoke Method");
          QuavatraMiviBexUpdateAdapterPersonalityType setObj = new QuavatraMiviBexUpdateAdapterPersonalityType();
          setObj.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
          setObj.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
          setObj.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
          WriteObject(setObj);
        }
        else
        {
          string queryStr = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((AdapterHandle LIKE '" + adapterHandle[i].ToString() + "'))";
          ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), queryStr, this);
          ThrowTerminatingError(err);
        }
      }
    }

    /// <summary>
    /// Localhost counterpart of ExecuteRemoteCimsession for index i. It opens its own session,
    /// takes the last matching instance and invokes UpdatePersonalityType.
    /// </summary>
    private void ExecuteLocalCimsession(UInt16 i)
    {
      CimSession session = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
      IEnumerable<CimInstance> enumeratedInstances = session.EnumerateInstances("root\\qlgcfc", "MiviBexFC_Adapter_Operations");
      CimInstance inst = null;
      foreach (CimInstance cimInstance in enumeratedInstances)
      {
        uint cimHostHandleVal = (uint)cimInstance.CimInstanceProperties["HostHandle"].Value;
        ulong cimAdapterHandleVal = (ulong)cimInstance.CimInstanceProperties["AdapterHandle"].Value;
        if (cimHostHandleVal == HostHandle[i] && cimAdapterHandleVal == AdapterHandle[i])
        {
          inst = cimInstance;
        }
      }
      CimMethodParametersCollection inParams = new CimMethodParametersCollection();
      WriteVerbose("Created CIM Method Paramters");
      WriteVerbose("Added CIM Method Paramters");
      // personalityType[i] is sent with the handle pair at the same index.
      inParams.Add(CimMethodParameter.Create("PersonalityType", (byte)personalityType[i], CimFlags.Parameter));
      if (inst != null)
      {
        CimMethodResult result = session.InvokeMethod("root\\qlgcfc", inst, "UpdatePersonalityType", inParams);
        WriteVerbose("Done Invoke Method");
        // Localhost results use the Local type, which has no PSComputerName.
        QuavatraMiviBexUpdateAdapterPersonalityTypeLocal setObj = new QuavatraMiviBexUpdateAdapterPersonalityTypeLocal();
        setObj.ReturnValue = (uint)result.ReturnValue.Value;
        setObj.ResultMessage = (result.OutParameters["ResultMessage"].Value).ToString();
        WriteObject(setObj);
      }
      else
      {
        string queryStr = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((AdapterHandle LIKE '" + adapterHandle[i].ToString() + "'))";
        ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", queryStr, this);
        ThrowTerminatingError(err);
      }

      session.Close();
      session.Dispose();
    }

    /// <summary>
    /// Uses the same routes as the Get cmdlet's ProcessRecord. The REST and localhost branches also
    /// check the PersonalityType count before their loops.
    /// </summary>
    protected override void ProcessRecord()
    {
      try
      {
        if (CimSession == null)
        {
          if (ComputerName != null)
          {
            if (credential == null)
            {
              WriteDebug("credential is null");
              ErrorRecord err = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
              ThrowTerminatingError(err);
            }
            else
            {
              WriteDebug("credential is not null count ");
            }

            if (hostHandle.Count() != adapterHandle.Count())
            {
              string errMsg = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
              ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
              ThrowTerminatingError(err);
            }
            if (hostHandle.Count() != this.ComputerName.Count())
            {
              string errMsg = "Number of 'ComputerName', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
              ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
              ThrowTerminatingError(err);
            }
            // Checked before the loop so that personalityType[i] exists for every index the loop
            // uses.
            if (hostHandle.Count() != personalityType.Count())
            {
              string errMsg = "Number of 'HostHandle' arguments, 'AdapterHandle' arguments and 'PersonalityType' arguments does not match";
              ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
              ThrowTerminatingError(err);
            }
            for (UInt16 i = 0; i < this.ComputerName.Count(); i++)
            {
              if (!Utils.ValidateIPAddress(ComputerName[i]))
              {
                ErrorRecord err = Utils.TerminateExceptionInvalidArgument("MiviBexFC_ManagedLocalHost", "ComputerName", this);
                ThrowTerminatingError(err);
              }
              if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], adapterHandle[i]))
              {
                string queryStr = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((AdapterHandle LIKE '" + adapterHandle[i].ToString() + "'))";
                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), queryStr, this);
                ThrowTerminatingError(err);
              }
              // For pair 1/4096 and a PersonalityType whose text is X, the URL is
              // personality?HostHandle=1&AdapterHandle=4096&PersonalityType=X, sent with PUT
              // instead of GET.
              string strUrl = "personality?HostHandle=" + hostHandle[i].ToString() + "&AdapterHandle=" + adapterHandle[i].ToString() + "&PersonalityType=" + personalityType[i].ToString();
              WriteDebug(strUrl.ToString());
              Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcadapter", strUrl, "Put");
              if (output != null)
              {
                ParseRESTOutput(output, ComputerName[i]);
              }
            }
          }
          else
          {
            if (hostHandle.Count() != adapterHandle.Count())
            {
              string errMsg = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
              ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
              ThrowTerminatingError(err);
            }
            // The localhost route checks handles against personality types; there are no computer
            // names to count.
            if (hostHandle.Count() != personalityType.Count())
            {
              string errMsg = "Number of 'HostHandle' arguments, 'AdapterHandle' arguments and 'PersonalityType' arguments does not match";
              ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
              ThrowTerminatingError(err);
            }
            for (UInt16 i = 0; i < hostHandle.Count(); i++)
            {
              ExecuteLocalCimsession(i);
            }
          }
        }
        else
        {
          ExecuteRemoteCimsession();
        }
      }
      catch (Microsoft.Management.Infrastructure.CimException e)
      {
        // Same handling as in the Get cmdlet: updates sent before the exception are not undone,
        // and their results stay written.
        WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, null));
      }
    }
  }

  /// <summary>
  /// Result of the Update cmdlet on the CIM and REST routes.
  /// </summary>
  public class QuavatraMiviBexUpdateAdapterPersonalityType
  {
    public String ResultMessage { get; set; }
    public UInt32 ReturnValue { get; set; }
    public String PSComputerName { get; set; }
  }

  /// <summary>
  /// Localhost form of the Update result, without PSComputerName.
  /// </summary>
  public class QuavatraMiviBexUpdateAdapterPersonalityTypeLocal
  {
    public String ResultMessage { get; set; }
    public UInt32 ReturnValue { get; set; }
  }
}
