/*
 * Retrieves an adapter alias by invoking the GetHBAAlias CIM method on the
 * MiviBexFC_Adapter_Operations instance that matches each HostHandle/AdapterHandle pair, and
 * writes one result row per pair. ProcessRecord picks one of three paths: supplied CimSession
 * objects through ExecuteRemoteCimsession, ComputerName with Credential over REST, or a new
 * localhost session per index through ExecuteLocalCimsession. The handle arrays are paired by
 * index, and each path checks their lengths against each other, and against the session or
 * computer array it uses, before any request. On the REST path the handles are only verified with
 * a verifyhandles query, and a fixed not-supported row is written instead of an alias. A count
 * mismatch, a failed REST check or a pair with no matching instance ends the cmdlet with a
 * terminating error.
 */
using System;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using System.Linq;
using System.Collections.ObjectModel;

namespace GarsaRel
{
    /// <summary>
    /// <para type="synopsis">
    ///     Get Alias of the Host Bus Adapter.
    /// </para>
    /// <para type="description">
    ///   Get Alias of the Host Bus Adapter.
    /// </para>
    /// <parameter name="HostHandle">
    ///   The HBA host will be first discovered using Invoke-ZalleriaFCDiscoverHBA cmdlet.
    ///   Then the paramter can be set from the SBNVMEHostHandle value of the adapter as return by Invoke-ZalleriaFCDiscoverHBA cmdlet.
    /// </parameter>
    /// <parameter name="AdapterHandle">
    ///   The HBA host will be first discovered using Invoke-ZalleriaFCDiscoverHBA cmdlet.
    ///   Then then the paramter can be set from the SBNVMEAdapterHandle value of the adapter as return by Invoke-ZalleriaFCDiscoverHBA cmdlet.
    /// </parameter>
    /// <parameter name="CimSession">
    ///   Pass a CimSession object with this parameter
    /// </parameter>
    /// <parameter name="ComputerName">
    ///   This is an optional parameter. Specifies remote Server name. Default value is localhost
    /// </parameter>
    /// <parameter name="Credential">
    ///   Credentail for the remove server. Required with ComputerName parameter.
    /// </parameter>
    /// <example>
    ///   PS> Get-MRVLFCAdapterAlias -HostHandle $SBNVMEHostHandle -AdapterHandle $SBNVMEAdapterHandle -CimSession $CimSession
    /// </example>
    /// </summary>

    [Cmdlet(VerbsCommon.Get, "MRVLFCAdapterAlias", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexGetAdapterAlias))]
    public class QuavatraMiviBexCmdletGetAdapterAlias : PSCmdlet
    {
        /// <summary>
        /// Namespace and class whose instances are enumerated and matched by handle in both CIM
        /// paths; className also tags every error record.
        /// </summary>
        string cimNamespace = "root\\qlgcfc";
        string className = "MiviBexFC_Adapter_Operations";
        /// <summary>
        /// Method invoked on the matched instance. It is always called with an empty parameter
        /// collection, and its AliasName and ResultMessage out parameters fill the result row.
        /// </summary>
        string operationName = "GetHBAAlias";
        /// <summary>
        /// Written as ReturnValue for every REST target, together with Alias "N/A" and a fixed
        /// message, because that path never asks for the alias.
        /// </summary>
        uint returnValueNotSupported = 38;
        private uint[] hostHandle;
        private UInt64[] adapterHandle;
        private CimSession[] cimSession;
        private string[] computerName;
        private PSCredential credential;

        /// <summary>
        /// Element i here and element i of AdapterHandle identify one adapter, so both arrays must
        /// have the same length in every path.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public uint[] HostHandle
        {
            get {
                return hostHandle;
            }
            set {
                hostHandle = value; }
        }

        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt64[] AdapterHandle
        {
            get {
                return adapterHandle;
            }
            set {
                adapterHandle = value; }
        }

        /// <summary>
        /// CIM set only. Session i is used for handle pair i, so this array must be as long as
        /// HostHandle.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get {
                return cimSession; }
            set {
                cimSession = value; }
        }


        /// <summary>
        /// REST set only. Entry i is the target for handle pair i and must pass
        /// Utils.ValidateIPAddress before any request is sent.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get {
                return computerName; }
            set {
                computerName = value; }
        }

        /// <summary>
        /// Mandatory in the REST set, and ProcessRecord still checks it for null. It is sent with
        /// every verifyhandles request.
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        [Credential()]
        public PSCredential Credential
        {
            get {
                return credential; }
            set {
                credential = value; }
        }

        /// <summary>
        /// Sends a GET to the fcadapter resource and returns true as soon as any returned object
        /// has ReturnCode 0. Null output, empty output or only nonzero codes give false. For
        /// HostHandle 5 and AdapterHandle 42 the query is
        /// verifyhandles?HostHandle=5&amp;AdapterHandle=42.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(String ComputerName, uint hhdl, ulong aphdl)
        {
            bool retVal = false;
            int ret = 0;
            string URLParams = "verifyhandles?HostHandle=" + hhdl.ToString() + "&AdapterHandle=" + aphdl.ToString();
            WriteDebug(URLParams.ToString());
            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcadapter", URLParams, "Get");
            if (output != null)
            {
                foreach (var node in output)
                {
                    ret = Convert.ToInt32(node.Properties["ReturnCode"].Value);
                    if (ret == 0)
                    {
                        retVal = true;
                        break;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Both count checks run before any session is touched, and ThrowTerminatingError does not
        /// return, so CimSession[i], hostHandle[i] and adapterHandle[i] all exist for every index
        /// the loop reaches.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if (hostHandle.Count() != adapterHandle.Count())
            {
                string error = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match.";
                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                ThrowTerminatingError(errRecord);
            }
            if (hostHandle.Count() != CimSession.Count())
            {
                string error = "Number of 'CimSession', 'HostHandle' arguments and 'AdapterHandle' arguments does not match.";
                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                ThrowTerminatingError(errRecord);
            }
            // Indexes are processed in order. If no instance is found at index i, the cmdlet
            // stops, but rows already written for earlier indexes stay in the pipeline.
            for (UInt16 i = 0; i < hostHandle.Count(); ++i)
            {
                var query = CimSession[i].EnumerateInstances(cimNamespace, className);
                CimInstance mrInstance = null;
                // The first instance whose two handle properties both equal pair i is taken.
                // Convert allows the property values to arrive as any numeric type.
                foreach (CimInstance n in query)
                {
                    UInt32 hdl = Convert.ToUInt32(n.CimInstanceProperties["HostHandle"].Value);
                    UInt64 adpthdl = Convert.ToUInt64(n.CimInstanceProperties["AdapterHandle"].Value);
                    if ((hdl == hostHandle[i]) && (adpthdl == adapterHandle[i]))
                    {
                        mrInstance = n;
                        break;
                    }
                }
                // GetHBAAlias gets no inputs, so this collection stays empty.
                var methodParameters = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");
                if (mrInstance != null)
                {
                    CimMethodResult result = CimSession[i].InvokeMethod(cimNamespace, mrInstance, operationName, methodParameters);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexGetAdapterAlias psObj = new QuavatraMiviBexGetAdapterAlias();
                    psObj.Alias = Convert.ToString(result.OutParameters["AliasName"].Value);
                    psObj.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    psObj.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    // PSComputerName records which supplied session produced the row, so results
                    // from several sessions can be told apart.
                    psObj.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(psObj);
                }
                else
                {
                    // Describes the unmatched pair in filter-like text for the error record,
                    // together with the session's computer name.
                    String strError = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((AdapterHandle LIKE '" + adapterHandle[i].ToString() + "'))";
                    ErrorRecord errRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), strError, this);
                    ThrowTerminatingError(errRecord);
                }
            }
        }

        /// <summary>
        /// Index i of the handles is used. With several matching instances, the last one is
        /// kept because there is no break.
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 i)
        {
            // A new localhost session is opened for every index.
            CimSession cSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            var query = cSession.EnumerateInstances(cimNamespace, className);
            CimInstance mrInstance = null;
            foreach (CimInstance n in query)
            {
                // Direct casts, unlike Convert in the remote path, require the properties to be
                // exactly uint and ulong. Any other boxed type raises InvalidCastException.
                UInt32 hdl = (uint)n.CimInstanceProperties["HostHandle"].Value;
                UInt64 adpthdl = (ulong)n.CimInstanceProperties["AdapterHandle"].Value;
                if ((hdl == hostHandle[i]) && (adpthdl == adapterHandle[i]))
                {
                    mrInstance = n;
                }
            }
            var methodParameters = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");
            if (mrInstance != null)
            {
                CimMethodResult result = cSession.InvokeMethod(cimNamespace, mrInstance, operationName, methodParameters);
                WriteVerbose("Done Invoke Method");
                // The local row type has no PSComputerName, because the target here is always
                // localhost.
                QuavatraMiviBexGetAdapterAliasLocal psObj = new QuavatraMiviBexGetAdapterAliasLocal();
                psObj.Alias = Convert.ToString(result.OutParameters["AliasName"].Value);
                psObj.ResultMessage = (result.OutParameters["ResultMessage"].Value).ToString();
                psObj.ReturnValue = (uint)result.ReturnValue.Value;
                WriteObject(psObj);
            }
            else
            {
                String strError = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((AdapterHandle LIKE '" + adapterHandle[i].ToString() + "'))";
                ErrorRecord errRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", strError, this);
                ThrowTerminatingError(errRecord);
            }
            // The session is closed and disposed once the row for index i has been written.
            cSession.Close();
            cSession.Dispose();
        }

        /// <summary>
        /// CimSession takes priority over ComputerName, and the local machine is used when neither
        /// is given. A caught CimException is written to the error stream.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // An explicit null check on top of the Mandatory attribute, turned into a
                        // terminating parameter error before any REST call.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord errRecord = Utils.TerminateExceptionParamertNotFound(className, "Credential", this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            WriteDebug("credential is not null count.");
                        }
                        if (hostHandle.Count() != adapterHandle.Count())
                        {
                            string error = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                            ThrowTerminatingError(errRecord);
                        }
                        // Every computer needs its own handle pair. For example, two computers
                        // with three handle pairs stop here.
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string error = "Number of 'ComputerName', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                            ThrowTerminatingError(errRecord);
                        }
                        // For each computer the checks run in order: address format, then handle
                        // verification over REST. A row is written only after both checks pass.
                        for (UInt16 i = 0; i < ComputerName.Count(); ++i)
                        {
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                this.ThrowTerminatingError(errRecord);
                            }
                            // Validate Host Handle and Adapter Handle
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], adapterHandle[i]))
                            {
                                String strError = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((AdapterHandle LIKE '" + adapterHandle[i].ToString() + "'))";
                                ErrorRecord errRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), strError, this);
                                ThrowTerminatingError(errRecord);
                            }
                            // No alias is requested on this path. After the handles verify, a
                            // fixed row carrying returnValueNotSupported is written for the
                            // computer.
                            QuavatraMiviBexGetAdapterAlias psObj = new QuavatraMiviBexGetAdapterAlias();
                            psObj.Alias = "N/A";
                            psObj.ResultMessage = "Feature not supported on ESXi !!!";
                            psObj.ReturnValue = returnValueNotSupported;
                            psObj.PSComputerName = Convert.ToString(ComputerName[i]);
                            WriteObject(psObj);
                        }
                    }
                    else
                    {
                        // The local path needs only the two handle arrays to agree. Each index
                        // then opens its own localhost session.
                        if (hostHandle.Count() != adapterHandle.Count())
                        {
                            string error = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match.";
                            ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                            ThrowTerminatingError(errRecord);
                        }
                        for (UInt16 i = 0; i < hostHandle.Count(); ++i)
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
            catch (CimException ex)
            {
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }

    /// <summary>
    /// Row written by the CIM-session and REST paths. PSComputerName names the target the row came
    /// from.
    /// </summary>
    public class QuavatraMiviBexGetAdapterAlias
    {
        public string Alias { get; set; }
        public string ResultMessage { get; set; }
        public UInt32 ReturnValue { get; set; }
        public string PSComputerName { get; set; }
    }

    /// <summary>
    /// Row written by the local path. It matches the remote row except that it has no computer
    /// name.
    /// </summary>
    public class QuavatraMiviBexGetAdapterAliasLocal
    {
        public string Alias { get; set; }
        public string ResultMessage { get; set; }
        public UInt32 ReturnValue { get; set; }
    }
}
