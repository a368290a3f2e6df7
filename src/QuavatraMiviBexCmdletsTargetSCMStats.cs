/*
 * Fetches one statistics record per target, where a target is picked by a host handle, port handle
 * and target handle at the same index of three parallel arrays. ProcessRecord picks one of three
 * routes. With CimSession bound, the remote CIM route runs. With only ComputerName bound, a REST
 * server first verifies each handle triple and then returns statistics. With neither bound, a
 * localhost CIM session is used. The CIM routes enumerate instances of className in root\qlgcfc,
 * match the triple on the client side, invoke operationName with no inputs, and copy the
 * out-parameters into a result object written to the pipeline. A count mismatch or an unmatched
 * triple ends the cmdlet with a terminating error.
 */
using Microsoft.Management.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Collections.ObjectModel;

namespace GarsaRel{
    using System;

    /// <summary>
    /// CIM is the default parameter set. If neither CimSession nor ComputerName is bound,
    /// ProcessRecord takes the local route rather than a remote one.
    /// </summary>
    [Cmdlet("Get","MRVLFCTargetSCMStats", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexGetTargetUSCMStats))]
    public class QuavatraMiviBexCmdletsTargetSCMStats : PSCmdlet
    {
        /// <summary>
        /// Entry i pairs with portHandle[i] and targetHandle[i], and with CimSession[i] or
        /// ComputerName[i]. Every route checks the other arrays' lengths against this one.
        /// </summary>
        private UInt32[] hostHandle;
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public UInt32[] HostHandle
        {
            get { return this.hostHandle; }
            set { this.hostHandle = value; }
        }// HostHandle

        /// <summary>
        /// Held as 64-bit, unlike the other two handles. It is compared with the instance's
        /// PortHandle after Convert.ToUInt64.
        /// </summary>
        private UInt64[] portHandle;
        [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public UInt64[] PortHandle
        {
            get { return this.portHandle; }
            set { this.portHandle = value; }
        }// PortHandle

        /// <summary>
        /// CIM class whose instances are enumerated to find the target. The same string labels the
        /// argument-count and not-found errors.
        /// </summary>
        [Parameter(Position = 6, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        private string className = "MiviBexFC_Port_Target";

        /// <summary>
        /// Method invoked on the matched instance, always with an empty parameter collection.
        /// </summary>
        private string operationName = "GetTargetUSCMStats";

        /// <summary>
        /// When non-null, ProcessRecord hands the whole record to ExecuteRemoteCimsession, and
        /// ComputerName is not consulted.
        /// </summary>
        private Microsoft.Management.Infrastructure.CimSession[] cimSession;
        [Parameter(ParameterSetName = "CIM", Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public Microsoft.Management.Infrastructure.CimSession[] CimSession
        {
            get { return this.cimSession; }
            set { this.cimSession = value; }
        }// CimSession

        /// <summary>
        /// Used only when CimSession is null. Each entry must pass Utils.ValidateIPAddress, and it
        /// pairs with the handle triple at the same index.
        /// </summary>
        private string[] computerName;
        [Parameter(ParameterSetName = "REST", Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get { return this.computerName; }
            set { this.computerName = value; }
        }// ComputerName

        /// <summary>
        /// Mandatory in the REST set and also null-checked in ProcessRecord. The same credential is
        /// sent with both the verify call and the statistics call for every address.
        /// </summary>
        private PSCredential credential;
        [Parameter(ParameterSetName = "REST", Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [Credential]
        public PSCredential Credential
        {
            get { return this.credential; }
            set { this.credential = value; }
        }//Credential

        /// <summary>
        /// Matched together with the host and port handles. An instance counts only when all three
        /// handles agree.
        /// </summary>
        private UInt32[] targetHandle;
        [Parameter(Position = 5, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt32[] TargetHandle
        {
            get { return this.targetHandle; }
            set { this.targetHandle = value; }
        }// TargetHandle

        /// <summary>
        /// Sends a GET "verifyhandles" query to the fctarget resource. It returns true as soon as
        /// any returned object has ReturnCode 0: for ReturnCodes [3, 0] it stops at the second.
        /// Null output, an empty collection, or no zero code gives false.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName, UInt32 hhdl, UInt64 phdl, UInt32 tgthdl)
        {
            bool returnStatus = false;
            string query = "verifyhandles?HostHandle=" + hhdl.ToString() +
                "&PortHandle=" + phdl.ToString() + "&TargetHandle=" + tgthdl.ToString();
            WriteDebug(query.ToString());
            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fctarget", query, "Get");
            if (output != null)
            {
                foreach (PSObject tmp in output)
                {
                    // Convert.ToInt32 turns a null value into 0, so a ReturnCode with no value is
                    // treated as success.
                    int _returnCode = Convert.ToInt32(tmp.Properties["ReturnCode"].Value);
                    if (_returnCode == 0)
                    {
                        returnStatus = true;
                        break;
                    }
                }
            }
            return returnStatus;
        }
        /// <summary>
        /// Writes one result per returned PSObject, using the same field set as the remote CIM
        /// route. PSComputerName is the address that was queried rather than anything the server
        /// reports.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            foreach (PSObject tmp in output)
            {
                WriteDebug(tmp.ToString());
                QuavatraMiviBexGetTargetUSCMStats result =
                    new QuavatraMiviBexGetTargetUSCMStats();
                // Convert.ToString turns a null property value into an empty string, so absent
                // counters appear as "" rather than null.
                result.Message = Convert.ToString(tmp.Properties["Message"].Value);
                result.NodeName = Convert.ToString(tmp.Properties["NodeName"].Value);
                result.PortName = Convert.ToString(tmp.Properties["PortName"].Value);
                result.PortID = Convert.ToString(tmp.Properties["PortID"].Value);
                result.TimeStamp = Convert.ToString(tmp.Properties["TimeStamp"].Value);
                result.ClearedCongestionCount = Convert.ToString(tmp.Properties["ClearedCongestionCount"].Value);
                result.ThrottledUpCount = Convert.ToString(tmp.Properties["ThrottledUpCount"].Value);
                result.ThrottledDownCount = Convert.ToString(tmp.Properties["ThrottledDownCount"].Value);
                result.BottomOutCount = Convert.ToString(tmp.Properties["BottomOutCount"].Value);
                result.ReturnedBusyCount = Convert.ToString(tmp.Properties["ReturnedBusyCount"].Value);
                result.LinkFailureCount = Convert.ToString(tmp.Properties["LinkFailureCount"].Value);
                result.LinkUnknownEvent = Convert.ToString(tmp.Properties["LinkUnknownEvent"].Value);
                result.LossOfSyncCount = Convert.ToString(tmp.Properties["LossOfSyncCount"].Value);
                result.LossOfSignalCount = Convert.ToString(tmp.Properties["LossOfSignalCount"].Value);
                result.LinkDeviceSpecificEvent = Convert.ToString(tmp.Properties["LinkDeviceSpecificEvent"].Value);
                result.PrimitiveSeqProtocolErrorCount = Convert.ToString(tmp.Properties["PrimitiveSeqProtocolErrorCount"].Value);
                result.InvalidTransmissionWordCount = Convert.ToString(tmp.Properties["InvalidTransmissionWordCount"].Value);
                result.InvalidCRCCount = Convert.ToString(tmp.Properties["InvalidCRCCount"].Value);
                result.LinkUncorrectableFECCount = Convert.ToString(tmp.Properties["LinkUncorrectableFECCount"].Value);
                result.CongestionClearCount = Convert.ToString(tmp.Properties["CongestionClearCount"].Value);
                result.CongestionLostCreditCount = Convert.ToString(tmp.Properties["CongestionLostCreditCount"].Value);
                result.CongestionCreditStallCount = Convert.ToString(tmp.Properties["CongestionCreditStallCount"].Value);
                result.CongestionOversubscriptionCount = Convert.ToString(tmp.Properties["CongestionOversubscriptionCount"].Value);
                result.CongestionDeviceSpecificCount = Convert.ToString(tmp.Properties["CongestionDeviceSpecificCount"].Value);
                result.PUNCount = Convert.ToString(tmp.Properties["PUNCount"].Value);
                // The code is read as a signed int and reinterpreted unchecked as UInt32, so -1
                // becomes 4294967295 instead of raising an overflow.
                int _returnCode = Convert.ToInt32(tmp.Properties["ReturnCode"].Value);
                result.ReturnValue = unchecked((UInt32)_returnCode);
                result.ResultMessage = Convert.ToString(tmp.Properties["ResultMessage"].Value);
                result.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(result);
            }
        }
        /// <summary>
        /// Validates all array counts up front, then works index by index. Each session enumerates
        /// its own instances, and the first instance matching triple i is invoked. A missing match
        /// throws a terminating error, which skips later indexes, but results already written stay
        /// in the pipeline.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            // Every check compares against hostHandle, so the first mismatched array decides which
            // message is reported. With two HostHandles and one CimSession, the cmdlet stops
            // before any session is used.
            if (hostHandle.Count() != portHandle.Count())
            {
                String msg = "Number of 'HostHandle' arguments and 'PortHandle' arguments does not match";
                ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(error);
            }
            if (hostHandle.Count() != targetHandle.Count())
            {
                String msg = "Number of 'HostHandle' arguments, 'TargetHandle' arguments and 'PortHandle' arguments does not match";
                ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(error);
            }
            if (hostHandle.Count() != CimSession.Count())
            {
                String msg = "Number of 'CimSession', 'HostHandle' and 'PortHandle' arguments does not match";
                ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(error);
            }

            // A single index walks hostHandle, portHandle, targetHandle and CimSession in step.
            for (ushort i = 0; i < hostHandle.Count(); i++)
            {
                // Enumerates every instance of the class on that session. Narrowing to one target
                // happens in the loop below, not on the server.
                IEnumerable<CimInstance> cimInstanceCollection = CimSession[i].EnumerateInstances(@"root\qlgcfc", className);
                CimInstance singleInstance = null;

                foreach (CimInstance cimInstance in cimInstanceCollection)
                {
                    UInt32 tmpHostHandle = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);
                    UInt64 tmpPortHandle = Convert.ToUInt64(cimInstance.CimInstanceProperties["PortHandle"].Value);
                    UInt32 tmpTargetHandle = Convert.ToUInt32(cimInstance.CimInstanceProperties["TargetHandle"].Value);

                    // All three handles must be equal. The break keeps the first matching instance
                    // and skips the rest of the enumeration.
                    if ( tmpHostHandle == HostHandle[i] && tmpPortHandle == PortHandle[i] && tmpTargetHandle == TargetHandle[i])
                    {
                        singleInstance = cimInstance;
                        break;
                    }
                }

                // The method takes no inputs here. The handle triple is conveyed solely by which
                // instance the call targets.
                CimMethodParametersCollection methodParameters = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");
                if (singleInstance != null)
                {
                    CimMethodResult result = CimSession[i].InvokeMethod(@"root\qlgcfc", singleInstance, operationName, methodParameters);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexGetTargetUSCMStats output = new QuavatraMiviBexGetTargetUSCMStats();
                    // Each out-parameter is copied as a string whatever its CIM type, so numeric
                    // counters reach the pipeline as text.
                    output.Message = Convert.ToString(result.OutParameters["Message"].Value);
                    output.NodeName = Convert.ToString(result.OutParameters["NodeName"].Value);
                    output.PortName = Convert.ToString(result.OutParameters["PortName"].Value);
                    output.PortID = Convert.ToString(result.OutParameters["PortID"].Value);
                    output.TimeStamp = Convert.ToString(result.OutParameters["TimeStamp"].Value);
                    output.ClearedCongestionCount = Convert.ToString(result.OutParameters["ClearedCongestionCount"].Value);
                    output.ThrottledUpCount = Convert.ToString(result.OutParameters["ThrottledUpCount"].Value);
                    output.ThrottledDownCount = Convert.ToString(result.OutParameters["ThrottledDownCount"].Value);
                    output.BottomOutCount = Convert.ToString(result.OutParameters["BottomOutCount"].Value);
                    output.ReturnedBusyCount = Convert.ToString(result.OutParameters["ReturnedBusyCount"].Value);
                    output.LinkFailureCount = Convert.ToString(result.OutParameters["LinkFailureCount"].Value);
                    output.LinkUnknownEvent = Convert.ToString(result.OutParameters["LinkUnknownEvent"].Value);
                    output.LossOfSyncCount = Convert.ToString(result.OutParameters["LossOfSyncCount"].Value);
                    output.LossOfSignalCount = Convert.ToString(result.OutParameters["LossOfSignalCount"].Value);
                    output.LinkDeviceSpecificEvent = Convert.ToString(result.OutParameters["LinkDeviceSpecificEvent"].Value);
                    output.PrimitiveSeqProtocolErrorCount = Convert.ToString(result.OutParameters["PrimitiveSeqProtocolErrorCount"].Value);
                    output.InvalidTransmissionWordCount = Convert.ToString(result.OutParameters["InvalidTransmissionWordCount"].Value);
                    output.InvalidCRCCount = Convert.ToString(result.OutParameters["InvalidCRCCount"].Value);
                    output.LinkUncorrectableFECCount = Convert.ToString(result.OutParameters["LinkUncorrectableFECCount"].Value);
                    output.CongestionClearCount = Convert.ToString(result.OutParameters["CongestionClearCount"].Value);
                    output.CongestionLostCreditCount = Convert.ToString(result.OutParameters["CongestionLostCreditCount"].Value);
                    output.CongestionCreditStallCount = Convert.ToString(result.OutParameters["CongestionCreditStallCount"].Value);
                    output.CongestionOversubscriptionCount = Convert.ToString(result.OutParameters["CongestionOversubscriptionCount"].Value);
                    output.CongestionDeviceSpecificCount = Convert.ToString(result.OutParameters["CongestionDeviceSpecificCount"].Value);
                    output.PUNCount = Convert.ToString(result.OutParameters["PUNCount"].Value);
                    // Taken from the method's own return value, not from an out-parameter, unlike
                    // every other field.
                    output.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    output.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    // Filled from the session, so output from several sessions can be told apart.
                    output.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(output);
                }
                else
                {
                    // Describes the triple in filter-like text for the error. Handles 1, 2, 3 give
                    // "((HostHandle LIKE '1')) AND ((PortHandle LIKE '2')) AND ((TargetHandle LIKE
                    // '3'))".
                    string tmpMsg = @"((HostHandle LIKE '" + hostHandle[i] + @"')) AND ((PortHandle LIKE '" + portHandle[i] + @"')) AND ((TargetHandle LIKE '" + targetHandle[i] + @"'))";
                    ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), tmpMsg, this);
                    ThrowTerminatingError(error);
                }
            }
        }
        /// <summary>
        /// Uses index i of each handle array; ProcessRecord calls it once per handle triple.
        /// </summary>
        private void ExecuteLocalCimsession(ushort i)
        {
            // A fresh localhost session is created on each call, so three handle triples open
            // three sessions in turn.
            CimSession localSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> cimInstanceCollection = localSession.EnumerateInstances(@"root\qlgcfc", className);
            CimInstance singleInstance = null;
            // There is no break in this loop, so if several instances match the triple, the last
            // one enumerated is the one invoked.
            foreach (CimInstance cimInstance in cimInstanceCollection)
            {
                UInt32 tmpHostHandle = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);
                UInt64 tmpPortHandle = Convert.ToUInt64(cimInstance.CimInstanceProperties["PortHandle"].Value);
                UInt32 tmpTargetHandle = Convert.ToUInt32(cimInstance.CimInstanceProperties["TargetHandle"].Value);

                if (tmpHostHandle == HostHandle[i] && tmpPortHandle == PortHandle[i] && tmpTargetHandle == TargetHandle[i])
                {
                    singleInstance = cimInstance;
                }
            }
            CimMethodParametersCollection methodParameters = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");
            if (singleInstance != null)
            {
                CimMethodResult result = localSession.InvokeMethod(@"root\qlgcfc", singleInstance, operationName, methodParameters);
                WriteVerbose("Done Invoke Method");
                // Uses the Local result type, which has no PSComputerName field, so local output
                // carries no host name.
                QuavatraMiviBexGetTargetUSCMStatsLocal output = new QuavatraMiviBexGetTargetUSCMStatsLocal();
                output.Message = Convert.ToString(result.OutParameters["Message"].Value);
                output.NodeName = Convert.ToString(result.OutParameters["NodeName"].Value);
                output.PortName = Convert.ToString(result.OutParameters["PortName"].Value);
                output.PortID = Convert.ToString(result.OutParameters["PortID"].Value);
                output.TimeStamp = Convert.ToString(result.OutParameters["TimeStamp"].Value);
                output.ClearedCongestionCount = Convert.ToString(result.OutParameters["ClearedCongestionCount"].Value);
                output.ThrottledUpCount = Convert.ToString(result.OutParameters["ThrottledUpCount"].Value);
                output.ThrottledDownCount = Convert.ToString(result.OutParameters["ThrottledDownCount"].Value);
                output.BottomOutCount = Convert.ToString(result.OutParameters["BottomOutCount"].Value);
                output.ReturnedBusyCount = Convert.ToString(result.OutParameters["ReturnedBusyCount"].Value);
                output.LinkFailureCount = Convert.ToString(result.OutParameters["LinkFailureCount"].Value);
                output.LinkUnknownEvent = Convert.ToString(result.OutParameters["LinkUnknownEvent"].Value);
                output.LossOfSyncCount = Convert.ToString(result.OutParameters["LossOfSyncCount"].Value);
                output.LossOfSignalCount = Convert.ToString(result.OutParameters["LossOfSignalCount"].Value);
                output.LinkDeviceSpecificEvent = Convert.ToString(result.OutParameters["LinkDeviceSpecificEvent"].Value);
                output.PrimitiveSeqProtocolErrorCount = Convert.ToString(result.OutParameters["PrimitiveSeqProtocolErrorCount"].Value);
                output.InvalidTransmissionWordCount = Convert.ToString(result.OutParameters["InvalidTransmissionWordCount"].Value);
                output.InvalidCRCCount = Convert.ToString(result.OutParameters["InvalidCRCCount"].Value);
                output.LinkUncorrectableFECCount = Convert.ToString(result.OutParameters["LinkUncorrectableFECCount"].Value);
                output.CongestionClearCount = Convert.ToString(result.OutParameters["CongestionClearCount"].Value);
                output.CongestionLostCreditCount = Convert.ToString(result.OutParameters["CongestionLostCreditCount"].Value);
                output.CongestionCreditStallCount = Convert.ToString(result.OutParameters["CongestionCreditStallCount"].Value);
                output.CongestionOversubscriptionCount = Convert.ToString(result.OutParameters["CongestionOversubscriptionCount"].Value);
                output.CongestionDeviceSpecificCount = Convert.ToString(result.OutParameters["CongestionDeviceSpecificCount"].Value);
                output.PUNCount = Convert.ToString(result.OutParameters["PUNCount"].Value);
                output.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                output.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                WriteObject(output);
            }
            else
            {
                // Same triple description as the remote route, with "localhost" reported as the
                // computer.
                string tmpMsg = @"((HostHandle LIKE '" + hostHandle[i] + @"')) AND ((PortHandle LIKE '" + portHandle[i] + @"')) AND ((TargetHandle LIKE '" + targetHandle[i] + @"'))";
                ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", tmpMsg, this);
                ThrowTerminatingError(error);
            }
            localSession.Close();
            localSession.Dispose();
        }

        // This method will get called for each input received from the pipe
        protected override void ProcessRecord()
        {
            try
            {
                // Route order: a non-null CimSession goes to the remote CIM route. Otherwise a
                // non-null ComputerName goes to REST. Otherwise the local session runs once per
                // handle triple.
                if (CimSession == null)
                {
                    // There if for REST execution
                    if (ComputerName != null)
                    {
                        // The REST route needs a credential for every request, so its absence
                        // stops the cmdlet before any handle is checked.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord error = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(error);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        if (hostHandle.Count() != portHandle.Count())
                        {
                            String msg = "Number of 'HostHandle' arguments and 'PortHandle' arguments does not match";
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(error);
                        }
                        if (hostHandle.Count() != targetHandle.Count())
                        {
                            String msg = "Number of 'HostHandle' arguments, 'PortHandle' arguments and 'TargetHandle' arguments does not match";
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(error);
                        }
                        // REST pairs each address with one handle triple, so four equal lengths
                        // are required. Three HostHandles need exactly three ComputerNames.
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            String msg = "Number of 'ComputerName', 'HostHandle', 'PortHandle' and 'TargetHandle' arguments does not match";
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(error);
                        }
                        // Per address, the order is: validate the IP text, verify the handles on
                        // the server, then fetch statistics. A failure at index i ends the cmdlet,
                        // and results from earlier indexes remain written.
                        for (ushort i = 0; i < ComputerName.Count(); i++)
                        {
                            if (Utils.ValidateIPAddress(ComputerName[i]) == false)
                            {
                                ErrorRecord error = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_Operations", "ComputerName", this);
                                ThrowTerminatingError(error);
                            }
                            // Verifying first means an unknown triple stops with a not-found error
                            // instead of a statistics request.
                            if (ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], PortHandle[i], TargetHandle[i]) == false)
                            {
                                string tmpMsg = @"((HostHandle LIKE '" + hostHandle[i] + @"')) AND ((PortHandle LIKE '" + PortHandle[i] + @"')) AND ((TargetHandle LIKE '" + TargetHandle[i] + @"'))";
                                ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), tmpMsg, this);
                                ThrowTerminatingError(error);
                            }

                            // Handles 1, 2, 3 build
                            // "uscmstatistics?HostHandle=1&PortHandle=2&TargetHandle=3", sent as a
                            // GET to the fctarget resource.
                            string query = "uscmstatistics?HostHandle=" + hostHandle[i].ToString() +
                                "&PortHandle=" + PortHandle[i].ToString() + "&TargetHandle=" + TargetHandle[i].ToString();
                            WriteDebug(query.ToString());
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fctarget", query, "Get");
                            // Null output writes nothing for this address and raises no error, and
                            // the loop moves on.
                            if (output != null)
                            {
                                ParseRESTOutput(output, ComputerName[i]);
                            }
                        }
                    }
                    else
                    {
                        //Run it locally
                        if (hostHandle.Count() != portHandle.Count())
                        {
                            String msg = "Number of 'HostHandle' arguments and 'PortHandle' arguments does not match";
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(error);
                        }
                        if (hostHandle.Count() != targetHandle.Count())
                        {
                            String msg = "Number of 'HostHandle' arguments, 'TargetHandle' arguments and 'PortHandle' arguments does not match";
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(error);
                        }
                        // Counts are checked before the loop, so each index passed to
                        // ExecuteLocalCimsession exists in all three handle arrays.
                        for (ushort i = 0; i < hostHandle.Count(); i++)
                        {
                            ExecuteLocalCimsession(i);
                        }
                    }
                }
                else
                {
                    // There if for WSMAN execution
                    ExecuteRemoteCimsession();
                }
            }
            catch (CimException cmiException)
            {
                // Reported as a non-terminating error. Because the catch wraps the whole route,
                // the remaining handle triples in this record are skipped.
                WriteError(new ErrorRecord(cmiException, "CimException", ErrorCategory.NotSpecified, className));
            }
        }// ProcessRecord
    }// QuavatraMiviBexCmdletsTargetSCMStats
}
