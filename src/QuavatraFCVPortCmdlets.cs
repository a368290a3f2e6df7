/*
 * Retrieves the alias of virtual ports, each named by a host handle, physical port handle and
 * virtual port handle triple, through one of three paths chosen in ProcessRecord: supplied CIM
 * sessions, a new session to the local machine, or a REST server per computer name. The CIM paths
 * enumerate instances of the operations class in the root\qlgcfc namespace, pick the instance
 * whose three handles match, invoke GetVPortAlias on it with no input parameters and write the
 * alias, message and return value. The REST path only confirms the handles exist on the server and
 * then writes a fixed not-supported result. The handle arrays and any session or computer-name
 * array are parallel, so index i of each describes one port, and their lengths are checked before
 * any call is made.
 */
using System;
using System.Linq;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace GarsaRel
{
    /// <summary>
    /// Flat description of one virtual port together with its physical port, adapter, PCI location,
    /// firmware versions, link and congestion state; every member is a plain settable value with no
    /// logic of its own.
    /// </summary>
    public class QuavatraMiviBexVPort
    {
        /// <summary>
        /// Public field rather than a property, unlike every other member of this class.
        /// </summary>
        public string PSComputerName;

        public uint HostHandle { get; set; }
        public ulong PhyPortHandle { get; set; }
        public ulong VirtualPortHandle { get; set; }
        public ushort VirtualPortNumber { get; set; }
        public string HBADescription { get; set; }
        public string HBAAlias {  get; set; }
        public string PortAlias { get; set; }
        public string VPortAlias { get; set; }
        public uint PhyPortNumber { get; set; }
        public uint PCIBusNumber { get; set; }
        public uint PCIDeviceNumber { get; set; }
        public uint PCIFunctionNumber { get; set; }
        public uint DeviceNumber { get; set; }
        public EnumPortType PortType { get; set; }
        public string NodeName { get; set; }
        public string PortName { get; set; }
        public string PortID { get; set; }
        public string HBAStatus { get; set; }
        public string HBATemperature { get; set; }
        public string ActualDataRate { get; set; }
        public string SupportedSpeed { get; set; }
        public string PrincipalFabricWWN { get; set; }
        public string AdjacentFabricWWN { get; set; }
        public string ChipModelName { get; set; }
        public string ChipRevision { get; set; }
        public string SerialNumber { get; set; }
        public string DriverVersion { get; set; }
        public string BIOSVersion { get; set; }
        public string RunningFirmwareVersion { get; set; }
        public string RunningMPIFirmwareVersion { get; set; }
        public string RunningPEPFirmwareVersion { get; set; }
        public string FCodeVersion { get; set; }
        public string FlashBIOSVersion { get; set; }
        public string EFIVersion { get; set; }
        public string FlashFirmwareVersion { get; set; }
        public string MPIFirmwareVersion { get; set; }
        public string PEPFirmwareVersion { get; set; }
        public EnumConnectionMode ConnectionMode { get; set; }
        public string PCIDeviceID { get; set; }
        public string VendorID { get; set; }
        public string SubsystemDeviceID { get; set; }
        public string SubsystemVendorID { get; set; }
        public string PCIeMaxBusWidth { get; set; }
        public string PCIeNegotiatedWidth { get; set; }
        public string PCIeMaxBusSpeed { get; set; }
        public string PCIeNegotiatedSpeed { get; set; }
        public string FwPreloadTablesVersion { get; set; }
        public bool IsBootFromSAN { get; set; }
        public string FECSupport { get; set; }
        public string BBCRSupport { get; set; }
        public string BBCRConfiguredSCN { get; set; }
        public string ConfigLockdown { get; set; }
        public string FirmwareUpdateLockdown { get; set; }
        public string MPILockdown { get; set; }
        public string CongestionCurrentState { get; set; }
        public string SecondsSinceLastEvent {  get; set; }
        public string CongestionSeverity { get; set; }
        public string FabricConnectionFlags {  get; set; }
        public string HostID {  get; set; }
        public string HostNQN { get; set; }
        /// <summary>
        /// TargetInfo and TargetList are arrays that stay null until a caller assigns them.
        /// </summary>
        public string[] TargetInfo { get; set; }
        public string[] TargetList {  get; set; }
    }

    /// <summary>
    /// Two parameter sets: CIM, the default, in which CimSession is optional, and REST, which uses
    /// ComputerName plus a mandatory Credential. The three handle arrays are mandatory in both
    /// sets. When neither CimSession nor ComputerName is bound, ProcessRecord runs against the
    /// local machine.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsCommon.Get, "MRVLFCVPortAlias")]
    [OutputType(typeof(QuavatraMiviBexGetVPortAlias))]
    public class QuavatraMiviBexCmdletsGetVPortAlias : PSCmdlet
    {
        /// <summary>
        /// Namespace, class and method name shared by the remote and local CIM paths; each CIM call
        /// in this cmdlet goes through these three values.
        /// </summary>
        private string cimNamespace = "root\\qlgcfc";
        private string className = "MiviBexFC_VPort_Operations";
        private string operationName = "GetVPortAlias";
        /// <summary>
        /// Return value written by the REST path in place of a real CIM result, paired with the
        /// fixed not-supported message.
        /// </summary>
        private uint returnValueNotSupported = 38;

        /// <summary>
        /// Element i of hostHandle, phyPortHandle and virtualPortHandle together identify one
        /// virtual port; the three arrays must have equal length.
        /// </summary>
        private uint[] hostHandle;
        [Parameter(Position = 0, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public uint[] HostHandle
        {
            set { hostHandle = value; }
            get { return hostHandle; }
        }

        private ulong[] phyPortHandle;
        [Parameter(Position = 1, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public ulong[] PhyPortHandle
        {
            set { phyPortHandle = value; }
            get { return phyPortHandle; }
        }

        private ulong[] virtualPortHandle;
        [Parameter(Position = 2, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public ulong[] VirtualPortHandle
        {
            set { virtualPortHandle = value; }
            get { return virtualPortHandle; }
        }

        /// <summary>
        /// When bound, element i is the session used for handle triple i, so its length must equal
        /// HostHandle's.
        /// </summary>
        private CimSession[] cimSession;
        [Parameter(Position = 3, ValueFromPipeline = true,
        ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            set { cimSession = value; }
            get { return cimSession; }
        }

        /// <summary>
        /// Each entry must pass Utils.ValidateIPAddress and is paired by index with the handle
        /// triple sent to that server.
        /// </summary>
        private string[] computerName;
        [Parameter(Position = 4, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            set { computerName = value; }
            get { return computerName; }
        }
        /// <summary>
        /// Used only by the REST path; ProcessRecord still checks it for null before any REST call.
        /// </summary>
        private PSCredential credential;

        [Parameter(Position = 5, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [System.Management.Automation.Credential()]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }

        /// <summary>
        /// Asks the REST server whether the handle triple exists. For handles 1, 2 and 3 the
        /// request path is "verifyhandles?HostHandle=1&amp;PhyPortHandle=2&amp;VirtualPortHandle=3"
        /// under the "fcvport" resource, sent with the cmdlet's credential.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName, uint hhdl, ulong phdl, ulong vphdl)
        {
            bool handlesFound = false;
            string uriAppend;

            uriAppend = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString() + "&VirtualPortHandle=" + vphdl.ToString();

            WriteDebug(uriAppend.ToString());

            Collection<PSObject> responseObj = Utils.ExecuteRESTMethod(ComputerName,
                credential, "fcvport", uriAppend, "Get");

            // A null response leaves handlesFound false, which the caller turns into a terminating
            // not-found error.
            if (responseObj != null)
            {
                foreach (PSObject outputItem in responseObj)
                {
                    // A ReturnCode of 0 on any response item counts as a match; the loop stops at
                    // the first one.
                    if (Convert.ToInt32(outputItem.Properties["ReturnCode"].Value) == 0)
                    {
                        handlesFound = true;
                        break;
                    }
                }
            }
            return handlesFound;
        }

        /// <summary>
        /// Runs the alias query through the caller's CIM sessions, one session per handle triple.
        /// The three count checks come first, and each mismatch ends the cmdlet, so the loop below
        /// can index all four arrays by i. For example, two host handles with one session fail here
        /// before any session is contacted.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                string error = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                ThrowTerminatingError(er);
            }
            if (hostHandle.Count() != VirtualPortHandle.Count())
            {
                string error = "Number of 'HostHandle' arguments and 'VirtualPortHandle' arguments does not match";
                ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                ThrowTerminatingError(er);
            }
            if (hostHandle.Count() != CimSession.Count())
            {
                string error = "Number of 'HostHandle' agruments and 'CimSession' arguments does not match";
                ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                ThrowTerminatingError(er);
            }

            for (ushort i = 0; i < hostHandle.Count(); i++)
            {
                // Instances are enumerated afresh for every index, even when several indices share
                // the same session.
                IEnumerable<CimInstance> enumeratedInstances =
                    CimSession[i].EnumerateInstances(cimNamespace, className);
                CimInstance matchedInstance = null;
                foreach (CimInstance cimInstance in enumeratedInstances)
                {
                    // Convert accepts any numeric CIM property type, so a handle reported as a
                    // different integer width still compares correctly.
                    uint hhdl = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);
                    ulong phyHdle = Convert.ToUInt64(cimInstance.CimInstanceProperties["PhyPortHandle"].Value);
                    ulong vHandle = Convert.ToUInt64(cimInstance.CimInstanceProperties["VirtualPortHandle"].Value);
                    // All three handles must match; the first matching instance is taken and the
                    // search stops.
                    if (hhdl == hostHandle[i] && phyHdle == phyPortHandle[i] && vHandle == virtualPortHandle[i])
                    {
                        matchedInstance = cimInstance;
                        break;
                    }
                }

                // The collection stays empty: GetVPortAlias receives no input arguments, because
                // the target port is identified by the instance it is invoked on.
                CimMethodParametersCollection cimParams = new CimMethodParametersCollection();

                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");

                if (matchedInstance != null)
                {
                    CimMethodResult cimMethodResult = CimSession[i].InvokeMethod(cimNamespace,
                        matchedInstance, operationName, cimParams);

                    WriteVerbose("Done Invoke Method");

                    // The alias and message come from the method's out parameters, the return
                    // value from the method result, and PSComputerName from the session that
                    // answered.
                    QuavatraMiviBexGetVPortAlias returnData = new QuavatraMiviBexGetVPortAlias();
                    returnData.Alias = Convert.ToString(cimMethodResult.OutParameters["AliasName"].Value);
                    returnData.ResultMessage = Convert.ToString(cimMethodResult.OutParameters["ResultMessage"].Value);
                    returnData.ReturnValue = Convert.ToUInt32(cimMethodResult.ReturnValue.Value);
                    returnData.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(returnData);
                }
                else
                {
                    // The error text lists the three handles in a filter-like form; for host
                    // handle 1 it begins "((HostHandle LIKE '1'))". The terminating error ends the
                    // cmdlet, so later indices are not queried.
                    string error = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "')) AND ((VirtualPortHandle LIKE '" + virtualPortHandle[i].ToString() + "'))";
                    ErrorRecord er = Utils.TerminateExceptionNoObjectFoundInOperation(className,
                        Convert.ToString(CimSession[i].ComputerName), error, this);
                    ThrowTerminatingError(er);
                }
            }
        }

        /// <summary>
        /// Runs the same enumerate, match and invoke sequence as the remote path, but against a
        /// session it creates itself, and writes a result without a computer name.
        /// </summary>
        private void ExecuteLocalCimsession(ushort i)
        {
            // Handles the handle triple at index i. The caller has already checked the counts.
            string computerName = "localhost";

            // A new local session is created on every call, so each index opens its own session.
            CimSession cimSessionLocal = Microsoft.Management.Infrastructure.CimSession.Create(computerName);
            IEnumerable<CimInstance> enumeratedInstancesLocal =
                cimSessionLocal.EnumerateInstances(cimNamespace, className);
            CimInstance matchedInstanceLocal = null;
            foreach (CimInstance cimInstance in enumeratedInstancesLocal)
            {
                // Unlike the remote path, these are unboxing casts, so the properties must arrive
                // as exactly uint and ulong for the comparison to run.
                uint hhdl = (uint)cimInstance.CimInstanceProperties["HostHandle"].Value;
                ulong phyHdle = (ulong)cimInstance.CimInstanceProperties["PhyPortHandle"].Value;
                ulong vHandle = (ulong)cimInstance.CimInstanceProperties["VirtualPortHandle"].Value;
                if ((hhdl == HostHandle[i]) && (phyHdle == PhyPortHandle[i]) && (vHandle == VirtualPortHandle[i]))
                {
                    // There is no break here, so if more than one instance matches, the last one
                    // enumerated is used.
                    matchedInstanceLocal = cimInstance;
                }
            }

            // Empty parameter collection, as in the remote path; the matched instance carries the
            // port identity.
            CimMethodParametersCollection cimParams = new CimMethodParametersCollection();

            WriteVerbose("Created CIM Method Paramters");

            WriteVerbose("Added CIM Method Paramters");

            if (matchedInstanceLocal != null)
            {
                CimMethodResult cimMethodResult = cimSessionLocal.InvokeMethod(cimNamespace,
                    matchedInstanceLocal, operationName, cimParams);

                WriteVerbose("Done Invoke Method");

                // Same three values as the remote result, with no PSComputerName because the
                // target is always the local machine.
                QuavatraMiviBexGetPortAliasLocal returnData = new QuavatraMiviBexGetPortAliasLocal();
                returnData.Alias = Convert.ToString(cimMethodResult.OutParameters["AliasName"].Value);
                returnData.ResultMessage = Convert.ToString(cimMethodResult.OutParameters["ResultMessage"].Value);
                returnData.ReturnValue = Convert.ToUInt32(cimMethodResult.ReturnValue.Value);
                WriteObject(returnData);
            }
            else
            {
                // Same filter-like description of the unmatched triple, reported against
                // "localhost".
                string error = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "')) AND ((VirtualPortHandle LIKE '" + virtualPortHandle[i].ToString() + "'))";
                ErrorRecord er = Utils.TerminateExceptionNoObjectFoundInOperation(className,
                    computerName, error, this);
                ThrowTerminatingError(er);
            }
            // Reached only when a match was found, since ThrowTerminatingError in the else branch
            // leaves the method.
            cimSessionLocal.Close();
            cimSessionLocal.Dispose();
        }

        /// <summary>
        /// Chooses the path: a bound CimSession goes to ExecuteRemoteCimsession, a bound
        /// ComputerName goes to the REST checks, and otherwise each triple is run locally.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if(CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Credential is mandatory in the REST set, but this check also stops the
                        // REST path if it is null at this point.
                        if (credential == null)
                        {
                            WriteDebug("credential is null.");
                            ErrorRecord er = Utils.TerminateExceptionParamertNotFound(className,
                                "Credential", this);
                            ThrowTerminatingError(er);
                        }
                        else
                        {
                            WriteDebug("credential is not null count.");
                        }

                        // The REST path checks the handle counts against each other and against
                        // ComputerName so that index i is valid in all four arrays.
                        if (hostHandle.Count() != phyPortHandle.Count())
                        {
                            string error = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                            ThrowTerminatingError(er);
                        }
                        if (hostHandle.Count() != virtualPortHandle.Count())
                        {
                            string error = "Number of 'HostHandle' arguments and 'VirtualPortHandle' arguments does not match";
                            ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                            ThrowTerminatingError(er);
                        }
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string error = "Number of 'HostHandle' and 'ComputerName' arguments does not match";
                            ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                            ThrowTerminatingError(er);
                        }

                        // Each computer is handled in order; an invalid address or an unknown
                        // handle triple ends the cmdlet, and objects already written for earlier
                        // computers remain in the output.
                        for (ushort i = 0; i < ComputerName.Count(); i++)
                        {
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord er = Utils.TerminateExceptionInvalidArgument(className,
                    "ComputerName", this);
                                ThrowTerminatingError(er);
                            }

                            // The handles are confirmed on the server before the fixed result is
                            // written, so a wrong triple still yields a not-found error rather
                            // than the not-supported result.
                            if (!ValidateHandlesOnRESTServer(ComputerName[i],
                                hostHandle[i], phyPortHandle[i], virtualPortHandle[i]))
                            {
                                string error = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "')) AND ((VirtualPortHandle LIKE '" + virtualPortHandle[i].ToString() + "'))";
                                ErrorRecord er = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]),
                                error, this);
                                ThrowTerminatingError(er);
                            }
                            // No alias is read on this path: the result always carries "N/A", the
                            // not-supported message and return value 38.
                            QuavatraMiviBexGetVPortAlias returnData = new QuavatraMiviBexGetVPortAlias();
                            returnData.Alias = "N/A";
                            returnData.ResultMessage = "Feature not supported on ESXi !!!";
                            returnData.ReturnValue = returnValueNotSupported;
                            returnData.PSComputerName = Convert.ToString(ComputerName[i]);
                            WriteObject(returnData);
                        }
                    }
                    else
                    {
                        // The local path has no session or computer array, so only the three
                        // handle arrays need matching lengths.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string error = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                            ThrowTerminatingError(er);
                        }
                        if (hostHandle.Count() != VirtualPortHandle.Count())
                        {
                            string error = "Number of 'HostHandle' arguments and 'VirtualPortHandle' arguments does not match";
                            ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                            ThrowTerminatingError(er);
                        }
                        // Each index opens, uses and closes its own local session through
                        // ExecuteLocalCimsession.
                        for (ushort i = 0; i < hostHandle.Count(); i++)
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
            catch (CimException e)
            {
                // A CimException from any path becomes a non-terminating error for this record,
                // and the remaining indices of the record are skipped because the exception leaves
                // the loop. Errors raised through ThrowTerminatingError are not CimException and
                // pass through this handler.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }

    /// <summary>
    /// Result of the CIM-session and REST paths; ReturnValue is either the CIM method's return
    /// value or the fixed not-supported value 38.
    /// </summary>
    public class QuavatraMiviBexGetVPortAlias
    {
        public string Alias;
        public string ResultMessage;
        public uint ReturnValue;
        public string PSComputerName;
    }

    /// <summary>
    /// Same alias, message and return value as QuavatraMiviBexGetVPortAlias, without a computer
    /// name field.
    /// </summary>
    public class QuavatraMiviBexGetVPortAliasLocal
    {
        public string Alias;
        public string ResultMessage;
        public uint ReturnValue;
    }
}
