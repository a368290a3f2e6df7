/*
 * Runs a port check method on each HostHandle/PhyPortHandle pair and writes one result object per
 * pair to the pipeline. ProcessRecord picks one of three routes: CIM sessions passed by the caller
 * (ExecuteRemoteCimsession), REST calls to ComputerName with Credential
 * (ValidateHandlesOnRESTServer, then a query parsed by ParseRESTOutput), or a fresh localhost CIM
 * session per pair (ExecuteLocalCimsession). The parameter arrays are paired by index, so each
 * route first rejects arrays of different lengths with a terminating error. The CIM routes find
 * the instance of className whose two handle properties match and invoke operationName on it. A
 * CimException raised on any route is written as a non-terminating error.
 */
using Microsoft.Management.Infrastructure;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Security.Principal;

namespace GarsaRel{
    /// <summary>
    /// With neither CimSession nor ComputerName bound, PowerShell picks the "CIM" set, so
    /// Credential, which is mandatory only in "REST", is not demanded and ProcessRecord falls
    /// through to the local route.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsCommon.Get, "MRVLFCPortSCMCheck")]
    [OutputType(new Type[] { typeof(QuavatraMiviBexGetPortSCMCheck) })]
    public class QuavatraMiviBexCmdletGetPortSCMCheck : PSCmdlet
    {

        // Backing field read by index in every route, always paired with the phyPortHandle element
        // and the session or computer name at the same index.
        uint[] hostHandle;
        // Mandatory in every parameter set, so the routes read this array without checking it for
        // null.
        [Parameter(
            Position = 0,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = true
        )]
        [ValidateNotNull]
        public uint[] HostHandle
        {
            get
            {
                return hostHandle;
            }
            set
            {
                hostHandle = value;
            }

        }
        // Paired by index with hostHandle; ProcessRecord and ExecuteRemoteCimsession reject calls
        // where the two arrays differ in length.
        private ulong[] phyPortHandle;
        [Parameter(
            Position = 1,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = true
        )]
        [ValidateNotNull]
        public ulong[] PhyPortHandle
        {
            get
            {
                return phyPortHandle;
            }
            set
            {
                phyPortHandle = value;
            }

        }
        // Null here sends ProcessRecord to the REST or local route; when set, element i is the
        // session used for handle pair i, so one session can be repeated to check several ports on
        // the same machine.
        private CimSession[] cimSession;
        [Parameter(
            Position = 2,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM"
        )]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get
            {
                return cimSession;
            }
            set
            {
                cimSession = value;
            }
        }
        // Each entry must pass Utils.ValidateIPAddress before any request is sent, and entry i is
        // the target for handle pair i.
        private string[] computerName;
        [Parameter(
            Position = 3,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, ParameterSetName = "REST"
        )]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get
            {
                return computerName;
            }
            set
            {
                computerName = value;
            }

        }
        // Shared by ValidateHandlesOnRESTServer and the uscmcheck query; ProcessRecord also checks
        // it for null before the REST route runs.
        private PSCredential credential;
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [Credential()]
        public PSCredential Credential
        {
            get
            {
                return credential;
            }
            set
            {
                credential = value;
            }
        }

        // Returns true as soon as any object returned by the verifyhandles request has a
        // ReturnCode of 0, and false when the request returns null, an empty collection or only
        // non-zero codes. For handles 3 and 17 the query string is
        // "verifyhandles?HostHandle=3&PhyPortHandle=17". ProcessRecord calls it before the
        // uscmcheck query so that an unknown pair ends in a "no object found" error instead of an
        // empty result.
        bool ValidateHandlesOnRESTServer(string ComputerName, uint hhdl, ulong phdl)
        {
            bool validate = false;
            
            string queryParams = "verifyhandles?HostHandle=" + hhdl.ToString()+"&PhyPortHandle="+phdl.ToString();
            WriteDebug(queryParams.ToString());
            // Uses the credential field rather than a parameter, so the same credential is sent to
            // every computer in ComputerName.
            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", queryParams, "Get");
            if (output != null)
            {
                foreach (PSObject json in output)
                {
                    if (Convert.ToInt32(json.Properties["ReturnCode"].Value) == 0)
                    {
                        validate = true;
                        break;
                    }
                }
            }
            return validate;
        }

        // Turns every element of the REST response into one result object and writes it straight
        // to the pipeline, so a response holding several elements gives several outputs for a
        // single handle pair. Every field is read by name from the element's properties.
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName) {

            foreach (PSObject json in output)
            {
                WriteDebug(json.ToString());

                QuavatraMiviBexGetPortSCMCheck objGetPortSCMCheck = new QuavatraMiviBexGetPortSCMCheck();

                int returnCode = Convert.ToInt32(json.Properties["ReturnCode"].Value);
                objGetPortSCMCheck.ReturnValue = (uint)returnCode;
                objGetPortSCMCheck.ResultMessage = Convert.ToString(json.Properties["ResultMessage"].Value);
                objGetPortSCMCheck.NodeName = Convert.ToString(json.Properties["NodeName"].Value);
                objGetPortSCMCheck.PortName = Convert.ToString(json.Properties["PortName"].Value);
                objGetPortSCMCheck.PortID = Convert.ToString(json.Properties["PortID"].Value);
                objGetPortSCMCheck.HBAStatus = Convert.ToString(json.Properties["HBAStatus"].Value);
                objGetPortSCMCheck.CongestionCurrentState = Convert.ToString(json.Properties["CongestionCurrentState"].Value);
                objGetPortSCMCheck.CongestionSeverity = Convert.ToString(json.Properties["CongestionSeverity"].Value);
                objGetPortSCMCheck.SecondsSinceLastEvent = Convert.ToString(json.Properties["SecondsSinceLastEvent"].Value);
                objGetPortSCMCheck.FabricConnectionFlags = Convert.ToString(json.Properties["FabricConnectionFlags"].Value);
                objGetPortSCMCheck.LinkIntegrityEvents = Convert.ToString(json.Properties["LinkIntegrityEvents"].Value);
                objGetPortSCMCheck.DeliveryNotificationEvents = Convert.ToString(json.Properties["DeliveryNotificationEvents"].Value);
                objGetPortSCMCheck.VirtualLane = Convert.ToString(json.Properties["VirtualLane"].Value);
                objGetPortSCMCheck.IOThrottling = Convert.ToString(json.Properties["IOThrottling"].Value);
                // The computer name is the address the request was sent to, not a value taken from
                // the response.
                objGetPortSCMCheck.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(objGetPortSCMCheck);


            }
        }


        // For each index it enumerates every instance of className on that session, keeps the
        // first instance whose HostHandle and PhyPortHandle both match, invokes operationName on
        // it and writes the result. If no instance matches, a terminating error stops the cmdlet:
        // results already written for earlier pairs stay in the pipeline, and later pairs are not
        // processed.
        private void ExecuteRemoteCimsession(){

            // For example, HostHandle 1,2 with a single PhyPortHandle ends here before any session
            // is contacted.
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                string message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                ThrowTerminatingError(errorRecord);
            }

            // One session is needed per handle pair, because the loop below indexes CimSession
            // with the same index as the handles.
            if (hostHandle.Count() != CimSession.Count())
            {
                string message = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                ThrowTerminatingError(errorRecord);
            }


            for (UInt16 arg = 0; arg < hostHandle.Count(); arg++)
            {

                #region Initialization

                string nameSpace = @"root\qlgcfc";
                IEnumerable<CimInstance> enumeratedInstances = CimSession[arg].EnumerateInstances(nameSpace, className);

                CimInstance cimInstance = null;
                foreach (CimInstance cimInstanceTemp in enumeratedInstances)
                {
                    // Convert is used rather than a cast, so the match still works when the
                    // provider stores the handles in another numeric type.
                    UInt32 instHostHandle = Convert.ToUInt32(cimInstanceTemp.CimInstanceProperties["HostHandle"].Value);
                    UInt64 instPhyPortHandle = Convert.ToUInt64(cimInstanceTemp.CimInstanceProperties["PhyPortHandle"].Value);

                    // Both handles must match; the break keeps the first matching instance.
                    if (instHostHandle == hostHandle[arg] && instPhyPortHandle == PhyPortHandle[arg])
                    {
                        cimInstance = cimInstanceTemp;
                        break;
                    }
                }
                #endregion

                #region Prepare Parameters
                // The collection is never filled, so the method is invoked with no input
                // parameters.
                CimMethodParametersCollection cimMethodParamertersCollection = new Microsoft.Management.Infrastructure.CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");
                #endregion


                #region CIM Invoke Method
                if (cimInstance != null)
                {
                    // The result fields are read from the method's out parameters by name.
                    CimMethodResult result = CimSession[arg].InvokeMethod(nameSpace, cimInstance, operationName, cimMethodParamertersCollection);
                    WriteVerbose("Done Invoke Method");

                    QuavatraMiviBexGetPortSCMCheck objGetPortSCMCheck = new QuavatraMiviBexGetPortSCMCheck();
                    objGetPortSCMCheck.NodeName = Convert.ToString(result.OutParameters["NodeName"].Value);
                    objGetPortSCMCheck.PortName = Convert.ToString(result.OutParameters["PortName"].Value);
                    objGetPortSCMCheck.PortID = Convert.ToString(result.OutParameters["PortID"].Value);
                    objGetPortSCMCheck.HBAStatus = Convert.ToString(result.OutParameters["HBAStatus"].Value);
                    objGetPortSCMCheck.CongestionCurrentState = Convert.ToString(result.OutParameters["CongestionCurrentState"].Value);
                    objGetPortSCMCheck.CongestionSeverity = Convert.ToString(result.OutParameters["CongestionSeverity"].Value);
                    objGetPortSCMCheck.SecondsSinceLastEvent = Convert.ToString(result.OutParameters["SecondsSinceLastEvent"].Value);
                    objGetPortSCMCheck.FabricConnectionFlags = Convert.ToString(result.OutParameters["FabricConnectionFlags"].Value);
                    objGetPortSCMCheck.LinkIntegrityEvents = Convert.ToString(result.OutParameters["LinkIntegrityEvents"].Value);
                    objGetPortSCMCheck.DeliveryNotificationEvents = Convert.ToString(result.OutParameters["DeliveryNotificationEvents"].Value);
                    objGetPortSCMCheck.VirtualLane = Convert.ToString(result.OutParameters["VirtualLane"].Value);
                    objGetPortSCMCheck.IOThrottling = Convert.ToString(result.OutParameters["IOThrottling"].Value);
                    // The return value comes from the method's return value, while the message
                    // comes from an out parameter.
                    objGetPortSCMCheck.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    objGetPortSCMCheck.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    objGetPortSCMCheck.PSComputerName = Convert.ToString(CimSession[arg].ComputerName);
                    WriteObject(objGetPortSCMCheck);
                }
                else
                {
                    // This filter text only describes the failed match in the error record; no
                    // query is run with it.
                    string keys = "((HostHandle LIKE '" + hostHandle[arg].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[arg].ToString() + "'))";
                    ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[arg].ComputerName), keys, this);
                    ThrowTerminatingError(errorRecord);
                }



                #endregion
            }
        }


        // Handles the single pair at index arg over a new localhost session that is closed and
        // disposed at the end of the call, so each pair opens its own session. The loop does not
        // break, so when several instances match, the last one wins. The direct casts unbox the
        // property values, which succeeds only when they are stored exactly as UInt32 and UInt64.
        private void ExecuteLocalCimsession(UInt16 arg)
        {
            CimSession localCimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            string nameSpace = @"root\qlgcfc";
            IEnumerable<CimInstance> enumeratedInstances = localCimSession.EnumerateInstances(nameSpace, className);

            CimInstance cimInstance = null;
            foreach (CimInstance cimInstanceTemp in enumeratedInstances)
            {
                UInt32 instHostHandle = (UInt32)(cimInstanceTemp.CimInstanceProperties["HostHandle"].Value);
                UInt64 instPhyPortHandle = (UInt64)(cimInstanceTemp.CimInstanceProperties["PhyPortHandle"].Value);

                if (instHostHandle == hostHandle[arg] && instPhyPortHandle ==PhyPortHandle[arg])
                {
                    cimInstance = cimInstanceTemp;
                }
            }

            #region Prepare Parameters
            CimMethodParametersCollection cimMethodParamertersCollection = new Microsoft.Management.Infrastructure.CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");

            WriteVerbose("Added CIM Method Paramters");
            #endregion

            #region CIM Invoke Method
            if (cimInstance != null)
            {
                CimMethodResult result = localCimSession.InvokeMethod(nameSpace, cimInstance, operationName, cimMethodParamertersCollection);
                WriteVerbose("Done Invoke Method");
                // The local result type has no PSComputerName field, because the target is always
                // this machine.
                QuavatraMiviBexGetPortSCMCheckLocal objGetPortSCMCheck = new QuavatraMiviBexGetPortSCMCheckLocal();
                objGetPortSCMCheck.NodeName = Convert.ToString(result.OutParameters["NodeName"].Value);
                objGetPortSCMCheck.PortName = Convert.ToString(result.OutParameters["PortName"].Value);
                objGetPortSCMCheck.PortID = Convert.ToString(result.OutParameters["PortID"].Value);
                objGetPortSCMCheck.HBAStatus = Convert.ToString(result.OutParameters["HBAStatus"].Value);
                objGetPortSCMCheck.CongestionCurrentState = Convert.ToString(result.OutParameters["CongestionCurrentState"].Value);
                objGetPortSCMCheck.CongestionSeverity = Convert.ToString(result.OutParameters["CongestionSeverity"].Value);
                objGetPortSCMCheck.SecondsSinceLastEvent = Convert.ToString(result.OutParameters["SecondsSinceLastEvent"].Value);
                objGetPortSCMCheck.FabricConnectionFlags = Convert.ToString(result.OutParameters["FabricConnectionFlags"].Value);
                objGetPortSCMCheck.LinkIntegrityEvents = Convert.ToString(result.OutParameters["LinkIntegrityEvents"].Value);
                objGetPortSCMCheck.DeliveryNotificationEvents = Convert.ToString(result.OutParameters["DeliveryNotificationEvents"].Value);
                objGetPortSCMCheck.VirtualLane = Convert.ToString(result.OutParameters["VirtualLane"].Value);
                objGetPortSCMCheck.IOThrottling = Convert.ToString(result.OutParameters["IOThrottling"].Value);
                objGetPortSCMCheck.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                objGetPortSCMCheck.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                WriteObject(objGetPortSCMCheck);
            }
            else
            {
                string keys = "((HostHandle LIKE '" + hostHandle[arg].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[arg].ToString() + "'))";
                ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", keys, this);
                ThrowTerminatingError(errorRecord);
            }
            #endregion
            // Close and Dispose run only after the result is written or the error branch has been
            // passed.
            localCimSession.Close();
            localCimSession.Dispose();
        }

        // Runs once per pipeline input. A null CimSession with a non-null ComputerName takes the
        // REST route; a null CimSession with no ComputerName runs each pair locally; otherwise the
        // given sessions are used. Only CimException is caught, so REST failures and other
        // exceptions propagate to the caller.
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Credential is mandatory in the REST set, and this check also stops the
                        // REST route when no credential reached the field.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord errorRecordParamertNotFound = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Port_USCM", "Credential", this);
                            ThrowTerminatingError(errorRecordParamertNotFound);

                        }
                        else { WriteDebug("credential is not null count "); }

                        //Validating the count of the ParameterSet args
                        if (hostHandle.Count() != phyPortHandle.Count())
                        {
                            string message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                            ThrowTerminatingError(errorRecord);
                        }



                        // One computer name is needed per handle pair, because the loop indexes
                        // all three arrays with the same counter.
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string message = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                            ThrowTerminatingError(errorRecord);
                        }

                        // For each computer, in order: validate the address, confirm that the
                        // handle pair exists on that server, then run the check and parse its
                        // output. A failed address or handle check is a terminating error and
                        // stops the remaining computers.
                        for (UInt16 cimcount = 0; cimcount < ComputerName.Count(); cimcount++)
                        {
                            if (!Utils.ValidateIPAddress(ComputerName[cimcount]))
                            {
                                ErrorRecord errorRecordInvalidArgument = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_USCM", "ComputerName", this);
                                ThrowTerminatingError(errorRecordInvalidArgument);
                            }

                            if(!ValidateHandlesOnRESTServer(ComputerName[cimcount], hostHandle[cimcount], phyPortHandle[cimcount]))
                            {
                                string keys = "((HostHandle LIKE '" + hostHandle[cimcount].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[cimcount].ToString() + "'))";
                                ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[cimcount]), keys, this);
                                ThrowTerminatingError(errorRecord);
                            }


                            // For handles 3 and 17 this builds
                            // "uscmcheck?HostHandle=3&PhyPortHandle=17", which is sent as a GET to
                            // the fcport resource.
                            string queryParams = "uscmcheck?HostHandle=" + hostHandle[cimcount].ToString() + "&PhyPortHandle=" + phyPortHandle[cimcount].ToString();
                            WriteDebug(queryParams.ToString());
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName[cimcount], credential, "fcport", queryParams, "Get");
                            // A null response is skipped, so that computer writes no output and no
                            // error.
                            if (output != null)
                            {
                                ParseRESTOutput(output, ComputerName[cimcount]);
                            }

                        }

                    }
                    else
                    {
                        // The local route only needs the two handle arrays to match, since every
                        // pair uses localhost.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                            ThrowTerminatingError(errorRecord);
                        }
                        // Each call opens and closes its own localhost session for the pair at
                        // this index.
                        for (UInt16 arg = 0; arg < hostHandle.Count(); arg++)
                        {
                            ExecuteLocalCimsession(arg);
                        }
                    }

                }
                else
                {
                    ExecuteRemoteCimsession();
                }
            }
            catch (CimException cimException)
            {
                // A CimException is written as an error record to the error stream.
                WriteError(new ErrorRecord(cimException, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
        // Used as the CIM class to enumerate, as the target named in error records, and, through
        // operationName, to select the method invoked on the matched instance.
        private string className = "MiviBexFC_Port_USCM";
        private string operationName = "GetPortUSCMCheck";

    }

    /// <summary>
    /// Result written by the remote CIM and REST routes; every field is filled from the method
    /// output or the REST element, and PSComputerName holds the session's computer name or the REST
    /// address.
    /// </summary>
    public class QuavatraMiviBexGetPortSCMCheck
    {
        public string NodeName;
        public string PortName;
        public string PortID;
        public string HBAStatus;
        public string CongestionCurrentState;
        public string CongestionSeverity;
        public string SecondsSinceLastEvent;
        public string FabricConnectionFlags;
        public string LinkIntegrityEvents;
        public string DeliveryNotificationEvents;
        public string VirtualLane;
        public string IOThrottling;
        public string ResultMessage;
        public UInt32 ReturnValue;
        public String PSComputerName;

    }
    /// <summary>
    /// Result written by the local route; it has the same fields as the remote result except
    /// PSComputerName.
    /// </summary>
    public class QuavatraMiviBexGetPortSCMCheckLocal
    {
        public string NodeName;
        public string PortName;
        public string PortID;
        public string HBAStatus;
        public string CongestionCurrentState;
        public string CongestionSeverity;
        public string SecondsSinceLastEvent;
        public string FabricConnectionFlags;
        public string LinkIntegrityEvents;
        public string DeliveryNotificationEvents;
        public string VirtualLane;
        public string IOThrottling;
        public string ResultMessage;
        public UInt32 ReturnValue;

    }

}
