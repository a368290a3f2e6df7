/*
 * Fetches port statistics for Fibre Channel host/port handle pairs and writes one result object
 * per pair to the pipeline. ProcessRecord chooses one of three paths. When CimSession is bound,
 * ExecuteRemoteCimsession matches each pair against instances of className in the root\qlgcfc
 * namespace and invokes operationName on the match. When ComputerName is bound, each address is
 * checked, the pair is verified with a REST "verifyhandles" call, and a "uscmstats" REST call is
 * parsed by ParseRESTOutput. Otherwise ExecuteLocalCimsession runs against a new localhost session
 * for each pair. The arrays are paired by index, and mismatched counts stop the cmdlet before any
 * query.
 */
using System;
using System.Management;
using System.Collections;
using System.Management.Automation;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;
using System.Management.Automation.Provider;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Microsoft.Management.Infrastructure;
using System.IO;

namespace GarsaRel
{
    /// <summary>
    /// The default parameter set is "CIM", so when neither CimSession nor ComputerName/Credential
    /// is bound PowerShell resolves to that set, and ProcessRecord then takes the localhost path
    /// because CimSession is null.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "MRVLFCPortSCMStats", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexDportValue))]
    public class QuavatraMiviBexCmdletGetPortSCMStats : PSCmdlet
    {
        /// <summary>
        /// Mandatory in every parameter set; element i is always used together with
        /// PhyPortHandle[i] and, when given, CimSession[i] or ComputerName[i].
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt32[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }
        private UInt32[] hostHandle;

        /// <summary>
        /// Every path checks that this array has the same length as HostHandle before querying
        /// anything, and throws a terminating argument-count error otherwise.
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt64[] PhyPortHandle
        {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }
        private UInt64[] phyPortHandle;

        /// <summary>
        /// Only in the "CIM" set. A non-null value selects ExecuteRemoteCimsession, which requires
        /// exactly one session per handle pair, matched by index.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }
        private CimSession[] cimSession;


        /// <summary>
        /// Only in the "REST" set. Each entry must pass Utils.ValidateIPAddress, and the array
        /// length must equal the HostHandle count.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }
        private string[] computerName;

        /// <summary>
        /// Mandatory within the "REST" set, yet ProcessRecord still checks for null and raises a
        /// terminating parameter-not-found error before any REST call.
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [Credential]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }
        private PSCredential credential;

        /// <summary>
        /// Sends a GET for the "fcport" resource with a query such as
        /// "verifyhandles?HostHandle=5&amp;PhyPortHandle=9" for hhdl 5 and phdl 9. It returns true
        /// as soon as any returned object has ReturnCode 0. A null or empty collection, or one
        /// where every code is nonzero, yields false.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName, uint hhdl, ulong phdl)
        {
            bool hdlvalid = false;
            string url = "verifyhandles" + "?" + "HostHandle" + "=" + hhdl.ToString() + "&" + "PhyPortHandle" + "=" + phdl.ToString();
            WriteDebug(url.ToString());
            // Authenticates with the cmdlet's credential field rather than a value passed in, so
            // the same credential is used for every computer.
            Collection<PSObject> psobjectcollection = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", url, "Get");
            if (psobjectcollection != null)
            {
                foreach (PSObject psobject in psobjectcollection)
                {
                    if (Convert.ToInt32(psobject.Properties["ReturnCode"].Value) == 0)
                    {
                        hdlvalid = true;
                        break;
                    }
                }
            }
            return hdlvalid;
        }

        /// <summary>
        /// Turns each returned PSObject into one QuavatraMiviBexGetPortSCMStats and writes it
        /// immediately. Nothing is filtered on ReturnCode, so a failed response is still emitted,
        /// carrying its ReturnValue and ResultMessage.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            foreach (PSObject psobject in output)
            {
                WriteDebug(psobject.ToString());
                QuavatraMiviBexGetPortSCMStats returnobj = new QuavatraMiviBexGetPortSCMStats();
                // ReturnCode is read as int and cast to uint. In the default unchecked context a
                // code of -1 becomes 4294967295 in ReturnValue.
                int rtn = Convert.ToInt32(psobject.Properties["ReturnCode"].Value);
                returnobj.ReturnValue = (uint)rtn;
                returnobj.ResultMessage = Convert.ToString(psobject.Properties["ResultMessage"].Value);
                returnobj.NodeName = Convert.ToString(psobject.Properties["NodeName"].Value);
                returnobj.PortName = Convert.ToString(psobject.Properties["PortName"].Value);
                returnobj.PortID = Convert.ToString(psobject.Properties["PortID"].Value);
                returnobj.HBAStatus = Convert.ToString(psobject.Properties["HBAStatus"].Value);
                returnobj.TimeStamp = Convert.ToString(psobject.Properties["TimeStamp"].Value);
                // Every counter is copied as a string via Convert.ToString, so the output keeps
                // the text form of whatever numeric or string value the server sent.
                returnobj.CongestionAlarmCount = Convert.ToString(psobject.Properties["CongestionAlarmCount"].Value);
                returnobj.CongestionWarningCount = Convert.ToString(psobject.Properties["CongestionWarningCount"].Value);
                returnobj.ClearedCongestionCount = Convert.ToString(psobject.Properties["ClearedCongestionCount"].Value);
                returnobj.ThrottledUpCount = Convert.ToString(psobject.Properties["ThrottledUpCount"].Value);
                returnobj.ThrottledDownCount = Convert.ToString(psobject.Properties["ThrottledDownCount"].Value);
                returnobj.BottomOutCount = Convert.ToString(psobject.Properties["BottomOutCount"].Value);
                returnobj.ReturnedBusyCount = Convert.ToString(psobject.Properties["ReturnedBusyCount"].Value);
                returnobj.LinkFailureCount = Convert.ToString(psobject.Properties["LinkFailureCount"].Value);
                returnobj.LinkUnknownEvent = Convert.ToString(psobject.Properties["LinkUnknownEvent"].Value);
                returnobj.LossOfSyncCount = Convert.ToString(psobject.Properties["LossOfSyncCount"].Value);
                returnobj.LossOfSignalCount = Convert.ToString(psobject.Properties["LossOfSignalCount"].Value);
                returnobj.LinkDeviceSpecificEvent = Convert.ToString(psobject.Properties["LinkDeviceSpecificEvent"].Value);
                returnobj.PrimitiveSeqProtocolErrorCount = Convert.ToString(psobject.Properties["PrimitiveSeqProtocolErrorCount"].Value);
                returnobj.InvalidTransmissionWordCount = Convert.ToString(psobject.Properties["InvalidTransmissionWordCount"].Value);
                returnobj.InvalidCRCCount = Convert.ToString(psobject.Properties["InvalidCRCCount"].Value);
                returnobj.LinkUncorrectableFECCount = Convert.ToString(psobject.Properties["LinkUncorrectableFECCount"].Value);
                returnobj.DeliveryFailureUnknownCount = Convert.ToString(psobject.Properties["DeliveryFailureUnknownCount"].Value);
                returnobj.DeliveryTimeoutCount = Convert.ToString(psobject.Properties["DeliveryTimeoutCount"].Value);
                returnobj.DeliveryUnableToRouteCount = Convert.ToString(psobject.Properties["DeliveryUnableToRouteCount"].Value);
                returnobj.DeliveryFailureDeviceSpecificCount = Convert.ToString(psobject.Properties["DeliveryFailureDeviceSpecificCount"].Value);
                returnobj.CongestionClearCount = Convert.ToString(psobject.Properties["CongestionClearCount"].Value);
                returnobj.CongestionLostCreditCount = Convert.ToString(psobject.Properties["CongestionLostCreditCount"].Value);
                returnobj.CongestionCreditStallCount = Convert.ToString(psobject.Properties["CongestionCreditStallCount"].Value);
                returnobj.CongestionOversubscriptionCount = Convert.ToString(psobject.Properties["CongestionOversubscriptionCount"].Value);
                returnobj.CongestionDeviceSpecificCount = Convert.ToString(psobject.Properties["CongestionDeviceSpecificCount"].Value);
                // PSComputerName records the address the request was sent to, not a value taken
                // from the response.
                returnobj.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(returnobj);
            }
        }

        #region Private Methods

        /// <summary>
        /// Requires HostHandle, PhyPortHandle and CimSession to have equal lengths. For each index
        /// it enumerates every instance of className on session i, takes the first whose two
        /// handles equal pair i, invokes operationName on it and copies out the output parameters.
        /// A pair with no matching instance throws a terminating error; objects already written for
        /// earlier pairs stay in the output, and later pairs are not processed.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                string error = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                ThrowTerminatingError(err);
            }

            // Compared against hostHandle only; the previous check already made the two handle
            // arrays equal, so passing both checks means all three lengths match.
            if (hostHandle.Count() != CimSession.Count())
            {
                string error = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                ThrowTerminatingError(err);
            }

            for (UInt16 i = 0; i < hostHandle.Count(); i++)
            {
                IEnumerable<CimInstance> enumeratedInstances = CimSession[i].EnumerateInstances("root\\qlgcfc", className);
                CimInstance instance = null;
                foreach (CimInstance v in enumeratedInstances)
                {
                    // Convert.ToUInt32 and Convert.ToUInt64 accept whatever numeric CIM type the
                    // property arrives as, which makes this comparison more tolerant than the
                    // direct casts used in the local path.
                    uint tmp1 = Convert.ToUInt32(v.CimInstanceProperties["HostHandle"].Value);
                    ulong tmp2 = Convert.ToUInt64(v.CimInstanceProperties["PhyPortHandle"].Value);
                    // Both handles must match; equal host handles with a different port handle do
                    // not select the instance.
                    if ((tmp1 == HostHandle[i]) && (tmp2 == PhyPortHandle[i]))
                    {
                        instance = v;
                        break;
                    }
                }
                // No parameters are added, so the method receives an empty input collection; which
                // port to report on is fixed by the instance it is invoked on.
                CimMethodParametersCollection cimMethodparams = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");

                if (instance != null)
                {
                    // Invoked on the same session and namespace that produced the instance, so
                    // session i serves both the lookup and the call for pair i.
                    CimMethodResult result = CimSession[i].InvokeMethod("root\\qlgcfc", instance, operationName, cimMethodparams);
                    WriteVerbose("Done Invoke Method");

                    QuavatraMiviBexGetPortSCMStats scmStats = new QuavatraMiviBexGetPortSCMStats();

                    scmStats.NodeName = Convert.ToString(result.OutParameters["NodeName"].Value);
                    scmStats.PortName = Convert.ToString(result.OutParameters["PortName"].Value);
                    scmStats.PortID = Convert.ToString(result.OutParameters["PortID"].Value);
                    scmStats.HBAStatus = Convert.ToString(result.OutParameters["HBAStatus"].Value);
                    scmStats.TimeStamp = Convert.ToString(result.OutParameters["TimeStamp"].Value);
                    scmStats.CongestionAlarmCount = Convert.ToString(result.OutParameters["CongestionAlarmCount"].Value);
                    scmStats.CongestionWarningCount = Convert.ToString(result.OutParameters["CongestionWarningCount"].Value);
                    scmStats.ClearedCongestionCount = Convert.ToString(result.OutParameters["ClearedCongestionCount"].Value);
                    scmStats.ThrottledUpCount = Convert.ToString(result.OutParameters["ThrottledUpCount"].Value);
                    scmStats.ThrottledDownCount = Convert.ToString(result.OutParameters["ThrottledDownCount"].Value);
                    scmStats.BottomOutCount = Convert.ToString(result.OutParameters["BottomOutCount"].Value);
                    scmStats.ReturnedBusyCount = Convert.ToString(result.OutParameters["ReturnedBusyCount"].Value);
                    scmStats.LinkFailureCount = Convert.ToString(result.OutParameters["LinkFailureCount"].Value);
                    scmStats.LinkUnknownEvent = Convert.ToString(result.OutParameters["LinkUnknownEvent"].Value);
                    scmStats.LossOfSyncCount = Convert.ToString(result.OutParameters["LossOfSyncCount"].Value);
                    scmStats.LossOfSignalCount = Convert.ToString(result.OutParameters["LossOfSignalCount"].Value);
                    scmStats.LinkDeviceSpecificEvent = Convert.ToString(result.OutParameters["LinkDeviceSpecificEvent"].Value);
                    scmStats.PrimitiveSeqProtocolErrorCount = Convert.ToString(result.OutParameters["PrimitiveSeqProtocolErrorCount"].Value);
                    scmStats.InvalidTransmissionWordCount = Convert.ToString(result.OutParameters["InvalidTransmissionWordCount"].Value);
                    scmStats.InvalidCRCCount = Convert.ToString(result.OutParameters["InvalidCRCCount"].Value);
                    scmStats.LinkUncorrectableFECCount = Convert.ToString(result.OutParameters["LinkUncorrectableFECCount"].Value);
                    scmStats.DeliveryFailureUnknownCount = Convert.ToString(result.OutParameters["DeliveryFailureUnknownCount"].Value);
                    scmStats.DeliveryTimeoutCount = Convert.ToString(result.OutParameters["DeliveryTimeoutCount"].Value);
                    scmStats.DeliveryUnableToRouteCount = Convert.ToString(result.OutParameters["DeliveryUnableToRouteCount"].Value);
                    scmStats.DeliveryFailureDeviceSpecificCount = Convert.ToString(result.OutParameters["DeliveryFailureDeviceSpecificCount"].Value);
                    scmStats.CongestionClearCount = Convert.ToString(result.OutParameters["CongestionClearCount"].Value);
                    scmStats.CongestionLostCreditCount = Convert.ToString(result.OutParameters["CongestionLostCreditCount"].Value);
                    scmStats.CongestionCreditStallCount = Convert.ToString(result.OutParameters["CongestionCreditStallCount"].Value);
                    scmStats.CongestionOversubscriptionCount = Convert.ToString(result.OutParameters["CongestionOversubscriptionCount"].Value);
                    scmStats.CongestionDeviceSpecificCount = Convert.ToString(result.OutParameters["CongestionDeviceSpecificCount"].Value);
                    // ReturnValue comes from the method's own return value, while ResultMessage is
                    // read from the output parameters.
                    scmStats.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    scmStats.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    // PSComputerName is taken from the session, so results from several sessions
                    // can be told apart.
                    scmStats.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(scmStats);
                }
                else
                {
                    // The filter-style text only describes the pair in the error message. For host
                    // 3 and port 7 it reads "((HostHandle LIKE '3')) AND ((PhyPortHandle LIKE
                    // '7'))".
                    string s = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                    ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), s, this);
                    ThrowTerminatingError(err);
                }
            }
        }

        /// <summary>
        /// Handles the single pair at index i against a localhost session created for this call, so
        /// N pairs open N sessions one after another. Unlike the remote path, the search loop has
        /// no break, so if several instances match, the last one enumerated is used.
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 i)
        {
            CimSession cimsession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> enumeratedInstances = cimsession.EnumerateInstances("root\\qlgcfc", className);
            CimInstance instance = null;
            foreach (CimInstance v in enumeratedInstances)
            {
                // These are unboxing casts, so the property values must be boxed exactly as uint
                // and ulong. Any other numeric type throws InvalidCastException, which the
                // CimException handler in ProcessRecord does not catch.
                uint tmp1 = (uint)v.CimInstanceProperties["HostHandle"].Value;
                ulong tmp2 = (ulong)v.CimInstanceProperties["PhyPortHandle"].Value; ;
                if ((tmp1 == HostHandle[i]) && (tmp2 == PhyPortHandle[i]))
                {
                    instance = v;
                }
            }
            CimMethodParametersCollection cimMethodparams = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");

            WriteVerbose("Added CIM Method Paramters");

            if (instance != null)
            {
                CimMethodResult result = cimsession.InvokeMethod("root\\qlgcfc", instance, operationName, cimMethodparams);
                WriteVerbose("Done Invoke Method");

                // Uses the Local result type, which has no PSComputerName field; output from this
                // path therefore carries no target name.
                QuavatraMiviBexGetPortSCMStatsLocal scmStats = new QuavatraMiviBexGetPortSCMStatsLocal();

                scmStats.NodeName = Convert.ToString(result.OutParameters["NodeName"].Value);
                scmStats.PortName = Convert.ToString(result.OutParameters["PortName"].Value);
                scmStats.PortID = Convert.ToString(result.OutParameters["PortID"].Value);
                scmStats.HBAStatus = Convert.ToString(result.OutParameters["HBAStatus"].Value);
                scmStats.TimeStamp = Convert.ToString(result.OutParameters["TimeStamp"].Value);
                scmStats.CongestionAlarmCount = Convert.ToString(result.OutParameters["CongestionAlarmCount"].Value);
                scmStats.CongestionWarningCount = Convert.ToString(result.OutParameters["CongestionWarningCount"].Value);
                scmStats.ClearedCongestionCount = Convert.ToString(result.OutParameters["ClearedCongestionCount"].Value);
                scmStats.ThrottledUpCount = Convert.ToString(result.OutParameters["ThrottledUpCount"].Value);
                scmStats.ThrottledDownCount = Convert.ToString(result.OutParameters["ThrottledDownCount"].Value);
                scmStats.BottomOutCount = Convert.ToString(result.OutParameters["BottomOutCount"].Value);
                scmStats.ReturnedBusyCount = Convert.ToString(result.OutParameters["ReturnedBusyCount"].Value);
                scmStats.LinkFailureCount = Convert.ToString(result.OutParameters["LinkFailureCount"].Value);
                scmStats.LinkUnknownEvent = Convert.ToString(result.OutParameters["LinkUnknownEvent"].Value);
                scmStats.LossOfSyncCount = Convert.ToString(result.OutParameters["LossOfSyncCount"].Value);
                scmStats.LossOfSignalCount = Convert.ToString(result.OutParameters["LossOfSignalCount"].Value);
                scmStats.LinkDeviceSpecificEvent = Convert.ToString(result.OutParameters["LinkDeviceSpecificEvent"].Value);
                scmStats.PrimitiveSeqProtocolErrorCount = Convert.ToString(result.OutParameters["PrimitiveSeqProtocolErrorCount"].Value);
                scmStats.InvalidTransmissionWordCount = Convert.ToString(result.OutParameters["InvalidTransmissionWordCount"].Value);
                scmStats.InvalidCRCCount = Convert.ToString(result.OutParameters["InvalidCRCCount"].Value);
                scmStats.LinkUncorrectableFECCount = Convert.ToString(result.OutParameters["LinkUncorrectableFECCount"].Value);
                scmStats.DeliveryFailureUnknownCount = Convert.ToString(result.OutParameters["DeliveryFailureUnknownCount"].Value);
                scmStats.DeliveryTimeoutCount = Convert.ToString(result.OutParameters["DeliveryTimeoutCount"].Value);
                scmStats.DeliveryUnableToRouteCount = Convert.ToString(result.OutParameters["DeliveryUnableToRouteCount"].Value);
                scmStats.DeliveryFailureDeviceSpecificCount = Convert.ToString(result.OutParameters["DeliveryFailureDeviceSpecificCount"].Value);
                scmStats.CongestionClearCount = Convert.ToString(result.OutParameters["CongestionClearCount"].Value);
                scmStats.CongestionLostCreditCount = Convert.ToString(result.OutParameters["CongestionLostCreditCount"].Value);
                scmStats.CongestionCreditStallCount = Convert.ToString(result.OutParameters["CongestionCreditStallCount"].Value);
                scmStats.CongestionOversubscriptionCount = Convert.ToString(result.OutParameters["CongestionOversubscriptionCount"].Value);
                scmStats.CongestionDeviceSpecificCount = Convert.ToString(result.OutParameters["CongestionDeviceSpecificCount"].Value);
                scmStats.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                scmStats.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                WriteObject(scmStats);
            }
            else
            {
                string s = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                // The error names "localhost" as the target, since no computer name was supplied.
                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", s, this);
                ThrowTerminatingError(err);
            }

            // The per-pair session is closed and disposed after its result has been written.
            cimsession.Close();
            cimsession.Dispose();
        }
        /// <summary>
        /// Runs once per pipeline input, because every parameter can bind from the pipeline.
        /// Dispatch order: CimSession bound means remote CIM; otherwise ComputerName bound means
        /// REST; otherwise local CIM. Only CimException is caught, and it is reported as a
        /// non-terminating error, so a CIM failure stops the current record at the failing pair
        /// while the cmdlet goes on to the next input.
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
                            // Passes the class name as a literal, which is the same text held in
                            // className.
                            ErrorRecord err = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Port_USCM", "Credential", this);
                            ThrowTerminatingError(err);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        //Check Number of HostHandle & Number of PhyPortHandle
                        if (hostHandle.Count() != phyPortHandle.Count())
                        {
                            string error = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                            ThrowTerminatingError(err);
                        }

                        //check number of ComputerName 
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string error = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                            ThrowTerminatingError(err);
                        }

                        // Each computer goes through three steps in order: address check, handle
                        // verification, statistics fetch. A failure at either of the first two
                        // throws a terminating error and stops the whole cmdlet.
                        for (UInt16 i = 0; i < ComputerName.Count(); i++)
                        {
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord err = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_USCM", "ComputerName", this);
                                ThrowTerminatingError(err);
                            }
                            
                            // Verifying first means an unknown pair is reported as a not-found
                            // error rather than producing an empty or failed statistics result.
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]))
                            {
                                string s1 = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), s1, this);
                                ThrowTerminatingError(err);
                            }

                            // For host 3 and port 7 this builds
                            // "uscmstats?HostHandle=3&PhyPortHandle=7", sent as a GET to the same
                            // "fcport" resource.
                            string url = "uscmstats" + "?" + "HostHandle" + "=" + hostHandle[i].ToString() + "&" + "PhyPortHandle" + "=" + phyPortHandle[i].ToString();
                            WriteDebug(url.ToString());
                            Collection<PSObject> psobjectcollection = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcport", url, "Get");
                            // A null collection gives no output and no error for that computer,
                            // and the loop continues with the next one.
                            if (psobjectcollection != null)
                            {
                                ParseRESTOutput(psobjectcollection, ComputerName[i]);
                            }

                        }
                    }
                    else
                    {
                        // The local path checks only the two handle arrays, because there is no
                        // session or computer array to align with.
                        if (hostHandle.Count() != phyPortHandle.Count())
                        {
                            string error = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
                            ThrowTerminatingError(err);
                        }
                        // Calls ExecuteLocalCimsession once per index, each time with a fresh
                        // localhost session.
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
                // Wraps the CimException with category NotSpecified and no target object; results
                // already written before the failure remain in the output.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, null));
            }
        }
        #endregion Private Methods
        /// <summary>
        /// className is both the CIM class enumerated in root\qlgcfc and the name passed to the
        /// error helpers; operationName is the method invoked on the matched instance.
        /// </summary>
        private string className = "MiviBexFC_Port_USCM";
        private string operationName = "GetPortUSCMStats";
    }

    /// <summary>
    /// Result record for the remote CIM and REST paths. Counters are kept as strings, ReturnValue
    /// holds the numeric status, and PSComputerName holds the session's computer name or the REST
    /// target address.
    /// </summary>
    public class QuavatraMiviBexGetPortSCMStats
    {
        public string NodeName;
        public string PortName;
        public string PortID;
        public string HBAStatus;
        public string TimeStamp;
        public string CongestionAlarmCount;
        public string CongestionWarningCount;
        public string ClearedCongestionCount;
        public string ThrottledUpCount;
        public string ThrottledDownCount;
        public string BottomOutCount;
        public string ReturnedBusyCount;
        public string LinkFailureCount;
        public string LinkUnknownEvent;
        public string LossOfSyncCount;
        public string LossOfSignalCount;
        public string LinkDeviceSpecificEvent;
        public string PrimitiveSeqProtocolErrorCount;
        public string InvalidTransmissionWordCount;
        public string InvalidCRCCount;
        public string LinkUncorrectableFECCount;
        public string DeliveryFailureUnknownCount;
        public string DeliveryTimeoutCount;
        public string DeliveryUnableToRouteCount;
        public string DeliveryFailureDeviceSpecificCount;
        public string CongestionClearCount;
        public string CongestionLostCreditCount;
        public string CongestionCreditStallCount;
        public string CongestionOversubscriptionCount;
        public string CongestionDeviceSpecificCount;
        public string ResultMessage;
        public UInt32 ReturnValue;
        public string PSComputerName;
    }

    /// <summary>
    /// Result record for the localhost path. It has the same fields as
    /// QuavatraMiviBexGetPortSCMStats except PSComputerName, since no target name is recorded
    /// there.
    /// </summary>
    public class QuavatraMiviBexGetPortSCMStatsLocal
    {
        public string NodeName;
        public string PortName;
        public string PortID;
        public string HBAStatus;
        public string TimeStamp;
        public string CongestionAlarmCount;
        public string CongestionWarningCount;
        public string ClearedCongestionCount;
        public string ThrottledUpCount;
        public string ThrottledDownCount;
        public string BottomOutCount;
        public string ReturnedBusyCount;
        public string LinkFailureCount;
        public string LinkUnknownEvent;
        public string LossOfSyncCount;
        public string LossOfSignalCount;
        public string LinkDeviceSpecificEvent;
        public string PrimitiveSeqProtocolErrorCount;
        public string InvalidTransmissionWordCount;
        public string InvalidCRCCount;
        public string LinkUncorrectableFECCount;
        public string DeliveryFailureUnknownCount;
        public string DeliveryTimeoutCount;
        public string DeliveryUnableToRouteCount;
        public string DeliveryFailureDeviceSpecificCount;
        public string CongestionClearCount;
        public string CongestionLostCreditCount;
        public string CongestionCreditStallCount;
        public string CongestionOversubscriptionCount;
        public string CongestionDeviceSpecificCount;
        public string ResultMessage;
        public UInt32 ReturnValue;
    }
}
