/*
 * Starts a flash update on each adapter named by a HostHandle/AdapterHandle pair, passing the
 * matching FileName entry, and writes one result row per returned result. ProcessRecord chooses
 * between supplied CimSession objects, a REST PUT to each ComputerName with Credential, or a new
 * localhost CIM session per index. In the CIM paths the UpdateFlashFromFile method is invoked on
 * the MiviBexFC_Adapter_Operations instance whose handles match. In the REST path the handles are
 * first confirmed with a verifyhandles GET, and then an updateflash request is sent. Element i of
 * HostHandle, AdapterHandle, FileName and the session or computer array belong together, so each
 * path checks their lengths before its loop.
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
    ///     Updates flash on an adapter by using file on local host
    /// </para>
    /// <para type="description">
    ///   Updates flash on an adapter by using file on local host
    /// </para>
    /// <parameter name="HostHandle">
    ///   The HBA host will be first discovered using Invoke-ZalleriaFCDiscoverHBA cmdlet.
    ///   Then this HostHandle paramter can be set from the SBNVMEHostHandle value of the adapter as returned by Invoke-ZalleriaFCDiscoverHBA cmdlet.
    /// </parameter>
    /// <parameter name="AdapterHandle">
    ///   The HBA host will be first discovered using Invoke-ZalleriaFCDiscoverHBA cmdlet.
    ///   Then this AdapterHandle paramter can be set from the SBNVMEAdapterHandle value of the adapter as returned by Invoke-ZalleriaFCDiscoverHBA cmdlet.
    /// </parameter>
    /// <parameter name="CimSession">
    ///   Pass a CimSession object with this parameter
    /// </parameter>
    /// <parameter name="ComputerName">
    ///   This is an optional parameter. Specifies remote Server name. Default value is localhost
    /// </parameter>
    /// <parameter name="Credential">
    ///   Credential for the remote server. Required with ComputerName parameter.
    /// </parameter>
    /// <parameter name="FileName">
    ///   File used for flash update
    /// </parameter>
    /// <example>
    ///   PS> Update-MRVLFCFlashFromFile -HostHandle $slot.SBNVMEHostHandle -AdapterHandle $slot.SBNVMEAdapterHandle -FileName .\QLE26xxP-Flash-MFW-BT-9.11.218.bin
    /// </example>
    /// </summary>

    [Cmdlet(VerbsData.Update, "MRVLFCFlashFromFile", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexSaveAdapterConfigToFile))]
    public class QuavatraMiviBexCmdletUpdateFlashFromFile : PSCmdlet
    {
        /// <summary>
        /// Used for the remote CIM query and most error records. The local path spells the same
        /// class name out as a literal.
        /// </summary>
        private string className = "MiviBexFC_Adapter_Operations";
        private uint[] hostHandle;
        private UInt64[] adapterHandle;
        private CimSession[] cimSession;
        private string[] computerName;
        private PSCredential credential;
        /// <summary>
        /// One file name per handle pair. It is passed unchanged as the FileName method parameter
        /// or as the FileName query value.
        /// </summary>
        private string[] fileName;

        /// <summary>
        /// Paired with AdapterHandle by index: element i of each, plus FileName[i], describe one
        /// update.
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
        /// CIM set only. Session i runs the update for handle pair i, so its length must equal
        /// HostHandle's.
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get {
                return cimSession; }
            set {
                cimSession = value; }
        }

        /// <summary>
        /// REST set only. Entry i receives both the verification GET and the update PUT for pair i,
        /// and must pass Utils.ValidateIPAddress first.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get {
                return computerName; }
            set {
                computerName = value; }
        }

        /// <summary>
        /// Sent with both REST requests for each computer. ProcessRecord also rejects a null value
        /// explicitly.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true, ParameterSetName = "REST")]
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
        /// Mandatory in every parameter set and taken only from the command line, never from the
        /// pipeline.
        /// </summary>
        [Parameter(ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true)]
        [ValidateNotNull]
        public string[] FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        /// <summary>
        /// Returns true as soon as any object from the verifyhandles GET has ReturnCode 0. Null
        /// output, empty output or only nonzero codes give false, and ProcessRecord then stops
        /// before any update request.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(String ComputerName, uint hhdl, ulong ahdl)
        {
            bool retVal = false;
            string URLParams = "verifyhandles?HostHandle=" + hhdl.ToString() + "&AdapterHandle=" + ahdl.ToString();
            WriteDebug(URLParams.ToString());
            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcadapter", URLParams, "Get");
            if (output != null)
            {
                foreach (var node in output)
                {
                    if (Convert.ToInt32(node.Properties["ReturnCode"].Value) == 0)
                    {
                        retVal = true;
                        break;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Turns every object returned by the updateflash request into one row, copying ReturnCode
        /// and ResultMessage and tagging it with the computer. An empty collection writes nothing.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, String ComputerName)
        {
            foreach (var node in output)
            {
                WriteDebug(node.ToString());
                QuavatraMiviBexUpdateFlashFromFile psObj = new QuavatraMiviBexUpdateFlashFromFile();
                int ret = Convert.ToInt32(node.Properties["ReturnCode"].Value);
                // ReturnCode is read as a signed int and stored in the unsigned ReturnValue. Under
                // the default unchecked context, a code of -1 becomes 4294967295.
                psObj.ReturnValue = (uint)ret;
                psObj.ResultMessage = Convert.ToString(node.Properties["ResultMessage"].Value);
                psObj.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(psObj);
            }
        }

        /// <summary>
        /// The three count checks run before the loop, so CimSession[i], fileName[i] and both
        /// handles exist for each index reached.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if (hostHandle.Count() != adapterHandle.Count())
            {
                string error = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match"; ;
                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                ThrowTerminatingError(errRecord);
            }
            if (hostHandle.Count() != CimSession.Count())
            {
                string error = "Number of 'CimSession', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                ThrowTerminatingError(errRecord);
            }
            if (hostHandle.Count() != fileName.Count())
            {
                string error = "Number of 'FileName', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                ThrowTerminatingError(errRecord);
            }
            // Indexes are updated one after another. A missing instance at index i stops the
            // cmdlet after earlier updates have already been invoked and reported.
            for (UInt16 i = 0; i < hostHandle.Count(); ++i)
            {
                var query = CimSession[i].EnumerateInstances("root\\qlgcfc", className);
                CimInstance mrInstance = null;
                // The first instance matching both handles of pair i is used. Convert accepts any
                // numeric type for the two properties.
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
                var methodParameters = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");
                // The file name for index i is the only input given to UpdateFlashFromFile.
                methodParameters.Add(CimMethodParameter.Create("FileName", fileName[i], CimFlags.Parameter));
                if (mrInstance != null)
                {
                    CimMethodResult result = CimSession[i].InvokeMethod("root\\qlgcfc", mrInstance, "UpdateFlashFromFile", methodParameters);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexUpdateFlashFromFile psObj = new QuavatraMiviBexUpdateFlashFromFile();
                    psObj.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    psObj.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    // The computer name is taken from the matched instance's session. The error
                    // branch uses CimSession[i].ComputerName instead.
                    psObj.PSComputerName = Convert.ToString(mrInstance.GetCimSessionComputerName());
                    WriteObject(psObj);
                }
                else
                {
                    // Filter-like text naming the pair that had no instance on this session,
                    // passed to the error record.
                    String strError = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((AdapterHandle LIKE '" + adapterHandle[i].ToString() + "'))";
                    ErrorRecord errRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), strError, this);
                    ThrowTerminatingError(errRecord);
                }
            }
        }

        /// <summary>
        /// Used when neither CimSession nor ComputerName is given. Element i of each array is used
        /// here; ProcessRecord checks the counts before the call.
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 i)
        {
            // Each call opens its own localhost session, so n handle pairs mean n sessions opened
            // and closed one after another.
            CimSession cSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            var query = cSession.EnumerateInstances("root\\qlgcfc", "MiviBexFC_Adapter_Operations");
            CimInstance mrInstance = null;
            foreach (CimInstance n in query)
            {
                // Direct casts require the properties to be exactly uint and ulong, or an
                // InvalidCastException is raised.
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
            methodParameters.Add(CimMethodParameter.Create("FileName", fileName[i], CimFlags.Parameter));
            if (mrInstance != null)
            {
                // Invoked through the same local session that enumerated the instance.
                CimMethodResult result = cSession.InvokeMethod("root\\qlgcfc", mrInstance, "UpdateFlashFromFile", methodParameters);
                WriteVerbose("Done Invoke Method");
                // The local row has no computer name, because the target is always localhost.
                QuavatraMiviBexUpdateFlashFromFileLocal psObj = new QuavatraMiviBexUpdateFlashFromFileLocal();
                psObj.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                psObj.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                WriteObject(psObj);
            }
            else
            {
                String strError = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((AdapterHandle LIKE '" + adapterHandle[i].ToString() + "'))";
                ErrorRecord errRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", strError, this);
                ThrowTerminatingError(errRecord);
            }
            // Reached after the row for index i is written, releasing this index's session before
            // the next one is opened.
            cSession.Close();
            cSession.Dispose();
        }

        /// <summary>
        /// Chooses the path: supplied CimSession objects, then ComputerName through REST, otherwise
        /// the local machine. Only CimException is caught, and it is reported as a non-terminating
        /// error record.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Explicit null check that yields a terminating parameter error before any
                        // REST request is made.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord errRecord = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        if (hostHandle.Count() != adapterHandle.Count())
                        {
                            string error = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match"; ;
                            ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                            ThrowTerminatingError(errRecord);
                        }
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string error = "Number of 'ComputerName', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                            ThrowTerminatingError(errRecord);
                        }
                        // Each computer needs its own file name. For example, two computers with
                        // one FileName stop here.
                        if (hostHandle.Count() != fileName.Count())
                        {
                            string error = "Number of 'FileName', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                            ThrowTerminatingError(errRecord);
                        }
                        for (UInt16 i = 0; i < ComputerName.Count(); ++i)
                        {
                            // An address that fails validation stops the whole cmdlet, including
                            // any computers listed after it.
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgument("MiviBexFC_ManagedLocalHost", "ComputerName", this);
                                this.ThrowTerminatingError(errRecord);
                            }
                            // Validate Host Handle and Adapter Handle
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], adapterHandle[i]))
                            {
                                String strError = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((AdapterHandle LIKE '" + adapterHandle[i].ToString() + "'))";
                                ErrorRecord errRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), strError, this);
                                ThrowTerminatingError(errRecord);
                            }
                            // The file name is appended to the query as given, with flag=0. For
                            // pair (5, 42) and file fw.bin the query is
                            // updateflash?HostHandle=5&AdapterHandle=42&FileName=fw.bin&flag=0.
                            string URLParams = "updateflash?HostHandle=" + hostHandle[i].ToString() + "&AdapterHandle=" + adapterHandle[i].ToString() + "&FileName=" + fileName[i] + "&flag=0";
                            WriteDebug(URLParams.ToString());
                            // Invoke Rest API
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcadapter", URLParams, "Put");
                            if (output != null)
                            {
                                ParseRESTOutput(output, ComputerName[i]);
                            }
                        }
                    }
                    else
                    {
                        // The local path needs the handle and file name arrays to agree in length.
                        // No session array is involved.
                        if (hostHandle.Count() != adapterHandle.Count())
                        {
                            string error = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match"; ;
                            ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                            ThrowTerminatingError(errRecord);
                        }
                        if (hostHandle.Count() != fileName.Count())
                        {
                            string error = "Number of 'FileName', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                            ThrowTerminatingError(errRecord);
                        }
                        // Every index gets its own ExecuteLocalCimsession call and therefore its
                        // own session.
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
            catch (CimException ex)
            {
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }

    /// <summary>
    /// Row written by the CIM-session and REST paths. PSComputerName identifies which target
    /// reported the result.
    /// </summary>
    public class QuavatraMiviBexUpdateFlashFromFile
    {
        public String ResultMessage { get; set; }
        public UInt32 ReturnValue { get; set; }
        public String PSComputerName { get; set; }
    }

    /// <summary>
    /// Row written by the local path. It matches the remote row except that it has no computer
    /// name.
    /// </summary>
    public class QuavatraMiviBexUpdateFlashFromFileLocal
    {
        public String ResultMessage { get; set; }
        public UInt32 ReturnValue { get; set; }
    }
}
