/*
 * Implements the PowerShell cmdlet Get-MRVLFCTargetLinkSpeed, which reads the link speed of Fibre
 * Channel targets, each named by a host, port and target handle triple. The handle arrays are
 * parallel: element i of HostHandle, PortHandle and TargetHandle, plus CimSession[i] or
 * ComputerName[i] when given, make up one request, so the counts are checked before any work
 * starts. ProcessRecord picks one of three routes. Supplied CIM sessions go to
 * ExecuteRemoteCimsession. ComputerName with Credential uses REST: the handles are verified first,
 * then the link speed is fetched and handed to ParseRESTOutput. With neither,
 * ExecuteLocalCimsession runs once per index against localhost.
 */
using System;
using System.Management.Automation;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.IO;
using static System.Net.WebRequestMethods;
using System.Net.Http;
using Microsoft.PowerShell;
using System.Management;
using System.Management.Automation.Runspaces;
using Microsoft.Management.Infrastructure;

namespace GarsaRel
{
    /// <summary>
    /// Property set describing one Fibre Channel target as exposed by the MiviBexFC_Port_Target
    /// class.
    /// </summary>
    public class QuavatraMiviBexTarget
    {
        /// <summary>
        /// HostHandle, PortHandle and TargetHandle have the same types (uint, ulong, uint) as the
        /// handle parameters of the cmdlet below.
        /// </summary>
        public UInt32 HostHandle { get; set; }
        public UInt64 PortHandle { get; set; }
        public UInt32 TargetHandle { get; set; }
        public string NodeWWN { get; set; }
        public string PortWWN { get; set; }
        public string PortID { get; set; }
        public UInt16 TargetID { get; set; }
        public UInt16 Path { get; set; }
        public string TargetVendorID { get; set; }
        public string TargetProductID { get; set; }
        public string TargetRevision { get; set; }
        public UInt16 DeviceID { get; set; }
        public UInt16 TargetBaseLunNumber { get; set; }
        public EnumTargetType TargetType { get; set; }
        public string SerialNumber { get; set; }
        public string CongestionCurrentState { get; set; }
        public string RemoteType { get; set; }
        public string SessionState { get; set; }
        public string SecureMode { get; set; }
        public string Status { get; set; }
        public string LinkStatus { get; set; }
        public string VirtualLane { get; set; }
        public string IOThrottling { get; set; }
        public string[] LunInfo { get; set; }
        public string[] LunList { get; set; }
        public string[] NamespaceInfo { get; set; }
        public string[] NamespaceList { get; set; }
        public string StorageNQN { get; set; }
        public string StorageControllerID { get; set; }
        public string PSComputerName { get; set; }
    }

    /// <summary>
    /// With CIM as the default parameter set, a call that gives neither CimSession nor ComputerName
    /// binds to the CIM set with CimSession left null, and ProcessRecord then takes the local
    /// route.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsCommon.Get, "MRVLFCTargetLinkSpeed")]
    [OutputType(typeof(QuavatraMiviBexGetTargetLinkSpeed))]
    public class QuavatraMiviBexCmdletGetLinkSpeed : PSCmdlet
    {
        // Cmdlet Input Params
        private uint[] hostHandle;
        /// <summary>
        /// Port handles are 64-bit, unlike host and target handles, so every comparison and
        /// conversion of them uses ulong.
        /// </summary>
        private ulong[] portHandle;
        private CimSession[] cimSession;
        private string[] computerName;
        private PSCredential credential;
        private uint[] targetHandle;

        /// <summary>
        /// Mandatory in every parameter set; HostHandle[i] pairs with PortHandle[i] and
        /// TargetHandle[i], and its length is the count the other arrays are checked against.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public uint[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }

        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public ulong[] PortHandle
        {
            get { return portHandle; }
            set { portHandle = value; }
        }

        /// <summary>
        /// Supplying this selects the remote CIM route, which needs one session per handle triple,
        /// in the same order.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }
        /// <summary>
        /// Selects the REST route; each entry must pass Utils.ValidateIPAddress, and its length
        /// must match HostHandle.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }

        /// <summary>
        /// Mandatory only in the REST set; ProcessRecord also rejects a null credential before any
        /// request is sent.
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [System.Management.Automation.CredentialAttribute()]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }

        /// <summary>
        /// Must have the same length as HostHandle; the target is matched by all three handles
        /// together.
        /// </summary>
        [Parameter(Position = 5, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public uint[] TargetHandle
        {
            get { return targetHandle; }
            set { targetHandle = value; }
        }

        /// <summary>
        /// className is both the CIM class enumerated in root\qlgcfc and the name used in error
        /// records; operationName is the CIM method invoked on the matched instance.
        /// </summary>
        private string className = "MiviBexFC_Port_Target";
        private string operationName = "GetLinkSpeed";

        // Check valid handles.
        private bool ValidateHandlesOnRESTServer(string ComputerName, uint hhdl, ulong phdl, uint tgthdl)
        {
            // Returns true as soon as any returned object carries ReturnCode 0; a null result or
            // only nonzero codes give false. For handles 1, 2, 3 the command is
            // "verifyhandles?HostHandle=1&PortHandle=2&TargetHandle=3", sent to
            // Utils.ExecuteRESTMethod with "fctarget" and "Get".
            bool response = false;
            string cmd = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PortHandle=" + phdl.ToString() + "&TargetHandle=" + tgthdl.ToString();

            WriteDebug(cmd.ToString());
            Collection<PSObject> results = Utils.ExecuteRESTMethod(ComputerName, credential, "fctarget", cmd, "Get");

            if (results != null)
            {
                foreach (PSObject result in results)
                {
                    if (Convert.ToInt32(result.Properties["ReturnCode"].Value) == 0)
                    {
                        response = true;
                        break;
                    }
                }
            }
            return response;
        }

        //Parse the CmdLet Output
        void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            // Emits one output object per returned PSObject, so a response with several entries
            // yields several results for one handle triple.
            foreach (PSObject result in output)
            {
                WriteDebug(result.ToString());

                QuavatraMiviBexGetTargetLinkSpeed acmdout = new QuavatraMiviBexGetTargetLinkSpeed();

                int ReturnCode = Convert.ToInt32(result.Properties["ReturnCode"].Value);

                // The signed code is cast unchecked to uint, so a ReturnCode of -1 would appear as
                // 4294967295.
                acmdout.ReturnValue = (uint)ReturnCode;
                acmdout.LinkSpeed = Convert.ToString(result.Properties["LinkSpeed"].Value);
                acmdout.ResultMessage = Convert.ToString(result.Properties["ResultMessage"].Value);
                // The computer name is taken from the caller's argument, not from the response.
                acmdout.PSComputerName = Convert.ToString(ComputerName);

                WriteObject(acmdout);
            }
        }

        private void ExecuteRemoteCimsession()
        {
            // ThrowTerminatingError throws, so the first failing check ends the cmdlet. Because
            // every check compares against hostHandle's count, passing all three means all four
            // arrays have equal length.
            if (hostHandle.Count() != portHandle.Count())
            {
                string ErrorMessage = "Number of 'HostHandle' arguments and 'PortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, ErrorMessage, this);
                ThrowTerminatingError(err);
            }
            if (hostHandle.Count() != targetHandle.Count())
            {
                string ErrorMessage = "Number of 'HostHandle' arguments, 'TargetHandle' arguments and 'PortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, ErrorMessage, this);
                ThrowTerminatingError(err);
            }
            if (hostHandle.Count() != CimSession.Count())
            {
                string ErrorMessage = "Number of 'CimSession', 'HostHandle' and 'PortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, ErrorMessage, this);
                ThrowTerminatingError(err);
            }
            // For each index, all instances of the class on session i are enumerated, and the
            // first whose three handles equal the i-th inputs is kept.
            for (ushort i = 0; i < hostHandle.Count(); i++)
            {
                var query_t = CimSession[i].EnumerateInstances("root\\qlgcfc", className);

                CimInstance cimInstanceAdapter = null;
                foreach (CimInstance cimInstance in query_t)
                {
                    // Convert is used, so the CIM property values may arrive as any numeric type
                    // that converts to the needed width.
                    uint thhdl = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);
                    ulong tphdl = Convert.ToUInt64(cimInstance.CimInstanceProperties["PortHandle"].Value);
                    uint tthdl = Convert.ToUInt32(cimInstance.CimInstanceProperties["TargetHandle"].Value);

                    if ((thhdl == HostHandle[i]) && (tphdl == PortHandle[i]) && (tthdl == TargetHandle[i]))
                    {
                        cimInstanceAdapter = cimInstance;
                        break;
                    }
                }

                // The collection stays empty: GetLinkSpeed is called with no inputs, and the
                // target is chosen by the instance passed to InvokeMethod.
                CimMethodParametersCollection cmdParams = new CimMethodParametersCollection();

                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");
                if (cimInstanceAdapter != null)
                {
                    // The result's ReturnValue and its LinkSpeed and ResultMessage out parameters
                    // fill the output object.
                    CimMethodResult result = CimSession[i].InvokeMethod("root\\qlgcfc", cimInstanceAdapter, operationName, cmdParams);
                    WriteVerbose("Done Invoke Method");

                    QuavatraMiviBexGetTargetLinkSpeed acmdout = new QuavatraMiviBexGetTargetLinkSpeed();

                    acmdout.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    acmdout.LinkSpeed = Convert.ToString(result.OutParameters["LinkSpeed"].Value);
                    acmdout.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    // PSComputerName comes from the session, so each result shows which host
                    // answered.
                    acmdout.PSComputerName = Convert.ToString(CimSession[i].ComputerName);

                    WriteObject(acmdout);
                }
                else
                {
                    // Shows the unmatched triple as a filter-style string in the error, e.g.
                    // handles 1, 2, 3 give "((HostHandle LIKE '1')) AND ((PortHandle LIKE '2'))
                    // AND ((TargetHandle LIKE '3'))". Results already written for earlier indexes
                    // stay in the pipeline, and later indexes are not processed.
                    string inputs =  "((HostHandle LIKE '" + hostHandle[i].ToString() + "'))" + " AND " + "((PortHandle LIKE '" + portHandle[i].ToString() + "')) AND ((TargetHandle LIKE '" + targetHandle[i].ToString() + "'))";
                    ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), inputs, this);
                    ThrowTerminatingError(err);
                }
            }
        }

        /// <summary>
        /// Opens a new localhost CIM session on each call; ProcessRecord calls this once per index
        /// after checking the handle counts.
        /// </summary>
        private void ExecuteLocalCimsession(ushort i)
        {
            var session = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            var query_t = session.EnumerateInstances("root\\qlgcfc", className);

            CimInstance cimInstanceAdapter = null;

            foreach (CimInstance cimInstance in query_t)
            {
                // Unlike TargetHandle and the remote route, these are direct unboxing casts, so
                // the CIM values must be boxed exactly as uint and ulong or an
                // InvalidCastException is thrown.
                uint thhdl = (uint)cimInstance.CimInstanceProperties["HostHandle"].Value;
                ulong tphdl = (ulong)cimInstance.CimInstanceProperties["PortHandle"].Value;
                uint tthdl = Convert.ToUInt32(cimInstance.CimInstanceProperties["TargetHandle"].Value);

                if (thhdl == HostHandle[i] && tphdl == portHandle[i] && tthdl == targetHandle[i])
                {
                    cimInstanceAdapter = cimInstance;
                    break;
                }
            }
            CimMethodParametersCollection cmdParams = new CimMethodParametersCollection();

            WriteVerbose("Created CIM Method Paramters");

            WriteVerbose("Added CIM Method Paramters");
            if (cimInstanceAdapter != null)
            {


                CimMethodResult result = session.InvokeMethod("root\\qlgcfc", cimInstanceAdapter, operationName, cmdParams);
                WriteVerbose("Done Invoke Method");
                // The local result type has no PSComputerName field, since every answer comes from
                // this machine.
                QuavatraMiviBexGetTargetLinkSpeedLocal acmdout = new QuavatraMiviBexGetTargetLinkSpeedLocal();

                acmdout.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                acmdout.LinkSpeed = Convert.ToString(result.OutParameters["LinkSpeed"].Value);
                acmdout.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);

                WriteObject(acmdout);
            }
            else
            {
                string inputs = "((HostHandle LIKE '" + hostHandle[i].ToString() + "'))" + " AND " + "((PortHandle LIKE '" + portHandle[i].ToString() + "')) AND ((TargetHandle LIKE '" + targetHandle[i].ToString() + "'))";
                // The error names "localhost" as the computer where no instance matched the
                // triple.
                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", inputs, this);
                ThrowTerminatingError(err);
            }

            // Releases the session created at the start of this method.
            session.Close();
            session.Dispose();
        }

        /// <summary>
        /// Runs once per pipeline input. A null CimSession leads to REST when ComputerName is set
        /// and to local CIM otherwise; a non-null CimSession leads to the remote CIM route.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Rejects a null credential before any count check or network request.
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
                        // The REST route needs HostHandle, PortHandle, TargetHandle and
                        // ComputerName to have equal lengths.
                        if (hostHandle.Count() != portHandle.Count())
                        {
                            string ErrorMessage = "Number of 'HostHandle' arguments and 'PortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, ErrorMessage, this);
                            ThrowTerminatingError(err);
                        }
                        if (hostHandle.Count() != targetHandle.Count())
                        {
                            string ErrorMessage = "Number of 'HostHandle' arguments, 'PortHandle' arguments and 'TargetHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, ErrorMessage, this);
                            ThrowTerminatingError(err);
                        }
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string ErrorMessage = "Number of 'ComputerName', 'HostHandle', 'PortHandle' and 'TargetHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, ErrorMessage, this);
                            ThrowTerminatingError(err);
                        }
                        // For each index, the address is validated, the handles are verified on
                        // that server, and only then is the link speed requested; any failure ends
                        // the cmdlet at that index.
                        for (ushort i = 0; i < ComputerName.Count(); i++)
                        {
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord err = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_Operations", "ComputerName", this);
                                ThrowTerminatingError(err);
                            }
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], portHandle[i], targetHandle[i]))
                            {
                                string inputs = "((HostHandle LIKE '" + hostHandle[i].ToString() + "'))" + " AND " + "((PortHandle LIKE '" + portHandle[i].ToString() + "')) AND ((TargetHandle LIKE '" + targetHandle[i].ToString() + "'))";
                                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), inputs, this);
                                ThrowTerminatingError(err);
                            }
                            else
                            {
                                // For handles 1, 2, 3 this builds
                                // "linkspeed?HostHandle=1&PortHandle=2&TargetHandle=3" against the
                                // same "fctarget" resource used for verification.
                                string cmd = "linkspeed?HostHandle=" + hostHandle[i].ToString() + "&PortHandle=" + portHandle[i].ToString() + "&TargetHandle=" + targetHandle[i].ToString();

                                WriteDebug(cmd.ToString());
                                Collection<PSObject> results = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fctarget", cmd, "Get");

                                // A null result is skipped, so that index silently produces no
                                // output.
                                if (results != null)
                                {
                                    ParseRESTOutput(results, ComputerName[i]);
                                }

                            }
                        }
                    }
                    else
                    {
                        // The local route checks only the three handle arrays, since there are no
                        // sessions or computer names to pair with them.
                        if (hostHandle.Count() != portHandle.Count())
                        {
                            string ErrorMessage = "Number of 'HostHandle' arguments and 'PortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, ErrorMessage, this);
                            ThrowTerminatingError(err);
                        }
                        if (hostHandle.Count() != targetHandle.Count())
                        {
                            string ErrorMessage = "Number of 'HostHandle' arguments, 'TargetHandle' arguments and 'PortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, ErrorMessage, this);
                            ThrowTerminatingError(err);
                        }
                        for (ushort i = 0; i < hostHandle.Count(); i++)
                        {
                            ExecuteLocalCimsession(i);
                        }
                    }
                }
                else
                {
                    // Count checks for this route happen inside ExecuteRemoteCimsession, where the
                    // CimSession count is also compared.
                    ExecuteRemoteCimsession();
                }
            }
            catch (Microsoft.Management.Infrastructure.CimException ex)
            {
                // Only CimException is handled here, turned into a non-terminating error with no
                // target object; other exceptions leave ProcessRecord unchanged.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, null));
            }
        }
    }

    /// <summary>
    /// Result type for the remote CIM and REST routes. ReturnValue holds the CIM method's return
    /// value or the REST ReturnCode.
    /// </summary>
    public class QuavatraMiviBexGetTargetLinkSpeed
    {
        public string LinkSpeed;
        public string ResultMessage;
        public uint ReturnValue;
        public string PSComputerName;
    }

    /// <summary>
    /// Result type for the local CIM route; it has the same fields as the remote type except
    /// PSComputerName.
    /// </summary>
    public class QuavatraMiviBexGetTargetLinkSpeedLocal
    {
        public string LinkSpeed;
        public string ResultMessage;
        public uint ReturnValue;
    }
}
