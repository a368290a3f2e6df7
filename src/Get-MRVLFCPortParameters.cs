/*
 * Implements a PowerShell cmdlet that reads port parameter values, such as data rate, frame size
 * and retry counts, for ports identified by host-handle and physical-port-handle pairs, and writes
 * one result object per pair. ProcessRecord takes one of three paths. With CimSession given, each
 * pair is matched against instances enumerated over its own session. With ComputerName given, each
 * pair is first verified and then fetched through REST GET calls made by Utils. With neither, each
 * pair is queried over a new localhost CIM session. The arrays are paired by index, so their
 * counts are checked first; every returned value is copied into string fields.
 */
namespace GarsaRel
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Management.Automation;
    using Microsoft.Management.Infrastructure;

    /// <summary>
    /// CIM is the default parameter set, so a call with neither CimSession nor ComputerName still
    /// binds, and ProcessRecord then takes the localhost path.
    /// </summary>
    [CmdletAttribute(VerbsCommon.Get, "MRVLFCPortParameters")]
    [CmdletBinding(DefaultParameterSetName = "CIM"), OutputType(typeof(QuavatraMiviBexPortParams))]
    public class QuavatraMiviBexCmdletPortGetMRVLFCPortParameters : PSCmdlet
    {
        /// <summary>
        /// The arrays are index-aligned: entry i of hostHandle pairs with phyPortHandle[i] and, on
        /// the remote paths, with cimSession[i] or computerName[i].
        /// </summary>
        private uint[] hostHandle;
        private ulong[] phyPortHandle;
        /// <summary>
        /// When non-null, this selects the remote CIM path in ProcessRecord, which checks it before
        /// ComputerName.
        /// </summary>
        private CimSession[] cimSession;
        private string[] computerName;
        /// <summary>
        /// The same credential is sent with every REST call, both the handle verification and the
        /// parameter fetch, for every computer in the list.
        /// </summary>
        private PSCredential credential;

        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull()]
        public uint[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }

        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull()]
        public ulong[] PhyPortHandle
        {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }

        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = false, ParameterSetName = "CIM")]
        [ValidateNotNull()]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }

        /// <summary>
        /// Each entry must pass Utils.ValidateIPAddress before any request is sent to it; a failing
        /// entry ends the command with a terminating error.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = false, ParameterSetName = "REST")]
        [ValidateNotNull()]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }

        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [Credential()]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }

        /// <summary>
        /// className names the CIM class enumerated in namespace root\qlgcfc on both CIM paths. It
        /// is also passed to every Utils error helper, so error records name it.
        /// </summary>
        [Parameter(Position = 5, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull()]
        private string className = "MiviBexFC_Port_Parameter";

        /// <summary>
        /// The CIM method invoked on the matched instance; the REST path uses the "portparameters"
        /// resource instead and never reads this field.
        /// </summary>
        private string operationName = "GetPortParameters";

        /// <summary>
        /// Method to validate the parameters on REST server
        /// </summary>
        /// <param name="ComputerName">ComputerName of the computer get REST server is hosted</param>
        /// <param name="hhdl">HostHandle value</param>
        /// <param name="phdl">PhyPortHandle Value</param>
        private bool ValidateHandlesOnRESTServer(string ComputerName, uint hhdl, ulong phdl)
        {
            // Stays false unless some response object reports ReturnCode 0, so a null response or
            // an empty collection both count as "handles not found".
            bool retValue = false;
            // For example, hhdl 5 and phdl 7 give "verifyhandles?HostHandle=5&PhyPortHandle=7",
            // sent under the "fcport" resource.
            string operation = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
            WriteDebug(operation.ToString());
            
            Collection<PSObject> outPut;
            outPut = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", operation, "Get");

            if (outPut != null)
            {
                foreach (PSObject instance in outPut)
                {
                    // The first object with a zero ReturnCode is enough; later objects are not
                    // inspected. The ReturnCode property must exist on each object, since its
                    // Value is read directly.
                    if (Convert.ToInt32(instance.Properties["ReturnCode"].Value) == 0)
                    {
                        retValue = true;
                        break;
                    }
                }
            }
            return retValue;
        }

        /// <summary>
        /// This method is to process the output received from REST server, after competion of operation
        /// </summary>
        /// <param name="output">Response objects</param>
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            // Writes one output object per response object, so an empty collection writes nothing
            // and raises no error.
            foreach (PSObject instance in output)
            {
                WriteDebug(instance.ToString());
                QuavatraMiviBexPortParams mqp = new QuavatraMiviBexPortParams();

                // Convert.ToString turns a null property value into an empty string, so absent
                // values show as "" rather than null. Each named property must still exist on the
                // object, because its Value is read directly.
                mqp.DataRate = Convert.ToString(instance.Properties["DataRate"].Value);
                mqp.ConnectionOptions = Convert.ToString(instance.Properties["ConnectionOptions"].Value);
                mqp.EnableFibreChannelTapeSupport = Convert.ToString(instance.Properties["EnableFibreChannelTapeSupport"].Value);
                mqp.MaxLunsPerTarget = Convert.ToString(instance.Properties["MaxLunsPerTarget"].Value);
                mqp.HostAdapterBIOS = Convert.ToString(instance.Properties["HostAdapterBIOS"].Value);
                mqp.EnableHardLoopId = Convert.ToString(instance.Properties["EnableHardLoopId"].Value);
                mqp.HardLoopId = Convert.ToString(instance.Properties["HardLoopId"].Value);
                mqp.FrameSize = Convert.ToString(instance.Properties["FrameSize"].Value);
                mqp.LIPFullLogin = Convert.ToString(instance.Properties["LIPFullLogin"].Value);
                mqp.TargetReset = Convert.ToString(instance.Properties["TargetReset"].Value);
                mqp.LoopResetDelay = Convert.ToString(instance.Properties["LoopResetDelay"].Value);
                mqp.LoginRetryCount = Convert.ToString(instance.Properties["LoginRetryCount"].Value);
                mqp.PortDownRetryCount = Convert.ToString(instance.Properties["PortDownRetryCount"].Value);
                mqp.ExecutionThrottle = Convert.ToString(instance.Properties["ExecutionThrottle"].Value);
                mqp.OperationMode = Convert.ToString(instance.Properties["OperationMode"].Value);
                mqp.InterruptDelayTimer = Convert.ToString(instance.Properties["InterruptDelayTimer"].Value);
                mqp.LinkDownTimeout = Convert.ToString(instance.Properties["LinkDownTimeout"].Value);
                mqp.FabricAssignWWN = Convert.ToString(instance.Properties["FabricAssignWWN"].Value);
                mqp.LRExtendedCredits = Convert.ToString(instance.Properties["LRExtendedCredits"].Value);
                mqp.PreferFCPSupport = Convert.ToString(instance.Properties["PreferFCPSupport"].Value);
                mqp.USCMSupport = Convert.ToString(instance.Properties["USCMSupport"].Value);
                mqp.VirtualLane = Convert.ToString(instance.Properties["VirtualLane"].Value);

                // The code is read as int and then cast to uint. In the default unchecked context
                // a code of -1 becomes 4294967295.
                int retValue = Convert.ToInt32(instance.Properties["ReturnCode"].Value);
                mqp.ReturnValue = (uint)retValue;

                mqp.ResultMessage = Convert.ToString(instance.Properties["ResultMessage"].Value);
                // The computer name comes from the address that was queried, not from the response
                // body.
                mqp.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(mqp);
            }
        }

        /// <summary>
        /// This method is to execute the cmdlet on specified CimSession
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            // Pairs are matched by position, so for example two host handles with one port handle
            // stop the command before any session is used.
            if (Enumerable.Count(hostHandle) != Enumerable.Count(PhyPortHandle))
            {
                string errorMsg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord errorRecordToThrow = Utils.TerminateExceptionInvalidArgumentCount(className, errorMsg, this);
                ThrowTerminatingError(errorRecordToThrow);
            }

            // Each pair needs its own session: two handle pairs with one CimSession fail here,
            // even when the handle counts match.
            if (Enumerable.Count(hostHandle) != Enumerable.Count(CimSession))
            {
                string errorMsg = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord errorRecordToThrow = Utils.TerminateExceptionInvalidArgumentCount(className, errorMsg, this);
                ThrowTerminatingError(errorRecordToThrow);
            }

            // Index i uses CimSession[i], HostHandle[i] and PhyPortHandle[i] together; results are
            // written in index order.
            for (ushort cmdletCounter = 0; cmdletCounter < Enumerable.Count(hostHandle); cmdletCounter++)
            {
                // All instances of the class are enumerated for every pair and filtered here on
                // the client, so the cost grows with the number of ports on that session.
                var allInstances = CimSession[cmdletCounter].EnumerateInstances("root\\qlgcfc", className);
                CimInstance oneInstance = null;

                foreach (CimInstance an_instance in allInstances)
                {
                    // Convert accepts any numeric boxed type here, unlike the direct casts in
                    // ExecuteLocalCimsession.
                    uint tempHostHandle = Convert.ToUInt32(an_instance.CimInstanceProperties["HostHandle"].Value);
                    ulong tempPhyPortHandle = Convert.ToUInt64(an_instance.CimInstanceProperties["PhyPortHandle"].Value);

                    // The first instance whose two handles both equal the requested pair is taken,
                    // and the search stops there.
                    if (tempHostHandle == HostHandle[cmdletCounter] && tempPhyPortHandle == PhyPortHandle[cmdletCounter])
                    {
                        oneInstance = an_instance;
                        break;
                    }
                }

                // The collection is passed to InvokeMethod with no entries; the matched instance
                // alone identifies the port.
                CimMethodParametersCollection methodParameters = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");

                if (oneInstance != null)
                {
                    CimMethodResult result = CimSession[cmdletCounter].InvokeMethod("root\\qlgcfc", oneInstance, operationName, methodParameters);
                    WriteVerbose("Done Invoke Method");

                    QuavatraMiviBexPortParams mqp = new QuavatraMiviBexPortParams();

                    mqp.DataRate = Convert.ToString(result.OutParameters["DataRate"].Value);
                    mqp.ConnectionOptions = Convert.ToString(result.OutParameters["ConnectionOptions"].Value);
                    mqp.EnableFibreChannelTapeSupport = Convert.ToString(result.OutParameters["EnableFibreChannelTapeSupport"].Value);
                    mqp.MaxLunsPerTarget = Convert.ToString(result.OutParameters["MaxLunsPerTarget"].Value);
                    mqp.HostAdapterBIOS = Convert.ToString(result.OutParameters["HostAdapterBIOS"].Value);
                    mqp.EnableHardLoopId = Convert.ToString(result.OutParameters["EnableHardLoopId"].Value);
                    mqp.HardLoopId = Convert.ToString(result.OutParameters["HardLoopId"].Value);
                    mqp.FrameSize = Convert.ToString(result.OutParameters["FrameSize"].Value);
                    mqp.LIPFullLogin = Convert.ToString(result.OutParameters["LIPFullLogin"].Value);
                    mqp.TargetReset = Convert.ToString(result.OutParameters["TargetReset"].Value);
                    mqp.LoopResetDelay = Convert.ToString(result.OutParameters["LoopResetDelay"].Value);
                    mqp.LoginRetryCount = Convert.ToString(result.OutParameters["LoginRetryCount"].Value);
                    mqp.PortDownRetryCount = Convert.ToString(result.OutParameters["PortDownRetryCount"].Value);
                    mqp.ExecutionThrottle = Convert.ToString(result.OutParameters["ExecutionThrottle"].Value);
                    mqp.OperationMode = Convert.ToString(result.OutParameters["OperationMode"].Value);
                    mqp.InterruptDelayTimer = Convert.ToString(result.OutParameters["InterruptDelayTimer"].Value);
                    mqp.LinkDownTimeout = Convert.ToString(result.OutParameters["LinkDownTimeout"].Value);
                    mqp.FabricAssignWWN = Convert.ToString(result.OutParameters["FabricAssignWWN"].Value);
                    mqp.LRExtendedCredits = Convert.ToString(result.OutParameters["LRExtendedCredits"].Value);
                    mqp.PreferFCPSupport = Convert.ToString(result.OutParameters["PreferFCPSupport"].Value);
                    mqp.USCMSupport = Convert.ToString(result.OutParameters["USCMSupport"].Value);
                    mqp.VirtualLane = Convert.ToString(result.OutParameters["VirtualLane"].Value);
                    // The return code comes from the method's own return value, while
                    // ResultMessage and the settings come from its out parameters.
                    mqp.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    mqp.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    // PSComputerName is taken from the session used, so results from several
                    // sessions can be told apart.
                    mqp.PSComputerName = Convert.ToString(CimSession[cmdletCounter].ComputerName);
                    WriteObject(mqp);
                }
                else
                {
                    // For example, host handle 3 and port handle 12 give "((HostHandle LIKE '3'))
                    // AND ((PhyPortHandle LIKE '12'))", passed to the error helper to describe the
                    // pair that was sought.
                    string searchCriteria = "((HostHandle LIKE '" + hostHandle[cmdletCounter].ToString() +
                        "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[cmdletCounter].ToString() + "'))";
                    ErrorRecord errorRecordToThrow = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[cmdletCounter].ComputerName), searchCriteria, this);
                    // Throwing here ends the loop: objects already written for earlier indexes
                    // stay in the output, and later pairs are never queried.
                    ThrowTerminatingError(errorRecordToThrow);
                }
            }
        }

        /// <summary>
        /// This method is to execute the cmdlet on local machine
        /// </summary>
        private void ExecuteLocalCimsession(ushort cmdletCounter)
        {
            // Only the HostHandle/PhyPortHandle pair at index cmdletCounter is handled here.
            CimSession localSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            // A new localhost session is created for every pair, and all instances are enumerated
            // each time.
            IEnumerable<CimInstance> queryInstance = localSession.EnumerateInstances("root\\qlgcfc", className);
            CimInstance oneInstance = null;

            foreach (CimInstance one_instance in queryInstance)
            {
                // These are unboxing casts, so they succeed only when the property holds exactly a
                // uint and a ulong; any other numeric type throws InvalidCastException.
                uint tempHostHandle = (uint)one_instance.CimInstanceProperties["HostHandle"].Value;
                ulong tempPhyPortHandle = (ulong)one_instance.CimInstanceProperties["PhyPortHandle"].Value;

                // With no break, the loop runs through every instance, and the last matching
                // instance is the one used.
                if (tempHostHandle == HostHandle[cmdletCounter] && tempPhyPortHandle == PhyPortHandle[cmdletCounter])
                {
                    oneInstance = one_instance;
                }
            }

            CimMethodParametersCollection methodParameters = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");

            WriteVerbose("Added CIM Method Paramters");

            if (oneInstance != null)
            {
                CimMethodResult result = localSession.InvokeMethod("root\\qlgcfc", oneInstance, operationName, methodParameters);
                WriteVerbose("Done Invoke Method");

                // The local result type has no PSComputerName field; apart from that, the mapping
                // matches the remote CIM path.
                QuavatraMiviBexPortParamsLocal mqp = new QuavatraMiviBexPortParamsLocal();

                mqp.DataRate = Convert.ToString(result.OutParameters["DataRate"].Value);
                mqp.ConnectionOptions = Convert.ToString(result.OutParameters["ConnectionOptions"].Value);
                mqp.EnableFibreChannelTapeSupport = Convert.ToString(result.OutParameters["EnableFibreChannelTapeSupport"].Value);
                mqp.MaxLunsPerTarget = Convert.ToString(result.OutParameters["MaxLunsPerTarget"].Value);
                mqp.HostAdapterBIOS = Convert.ToString(result.OutParameters["HostAdapterBIOS"].Value);
                mqp.EnableHardLoopId = Convert.ToString(result.OutParameters["EnableHardLoopId"].Value);
                mqp.HardLoopId = Convert.ToString(result.OutParameters["HardLoopId"].Value);
                mqp.FrameSize = Convert.ToString(result.OutParameters["FrameSize"].Value);
                mqp.LIPFullLogin = Convert.ToString(result.OutParameters["LIPFullLogin"].Value);
                mqp.TargetReset = Convert.ToString(result.OutParameters["TargetReset"].Value);
                mqp.LoopResetDelay = Convert.ToString(result.OutParameters["LoopResetDelay"].Value);
                mqp.LoginRetryCount = Convert.ToString(result.OutParameters["LoginRetryCount"].Value);
                mqp.PortDownRetryCount = Convert.ToString(result.OutParameters["PortDownRetryCount"].Value);
                mqp.ExecutionThrottle = Convert.ToString(result.OutParameters["ExecutionThrottle"].Value);
                mqp.OperationMode = Convert.ToString(result.OutParameters["OperationMode"].Value);
                mqp.InterruptDelayTimer = Convert.ToString(result.OutParameters["InterruptDelayTimer"].Value);
                mqp.LinkDownTimeout = Convert.ToString(result.OutParameters["LinkDownTimeout"].Value);
                mqp.FabricAssignWWN = Convert.ToString(result.OutParameters["FabricAssignWWN"].Value);
                mqp.LRExtendedCredits = Convert.ToString(result.OutParameters["LRExtendedCredits"].Value);
                mqp.PreferFCPSupport = Convert.ToString(result.OutParameters["PreferFCPSupport"].Value);
                mqp.USCMSupport = Convert.ToString(result.OutParameters["USCMSupport"].Value);
                mqp.VirtualLane = Convert.ToString(result.OutParameters["VirtualLane"].Value);
                mqp.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                mqp.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                WriteObject(mqp);
            }
            else
            {
                // Same criteria string as on the remote path, but the error helper is told the
                // computer is "localhost".
                string searchCriteria = "((HostHandle LIKE '" + hostHandle[cmdletCounter].ToString() +
                    "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[cmdletCounter].ToString() + "'))";
                ErrorRecord errorRecordToThrow = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", searchCriteria, this);
                ThrowTerminatingError(errorRecordToThrow);
            }

            // Each call owns the session it created, so the session is closed and disposed here
            // before the next pair opens its own.
            localSession.Close();
            localSession.Dispose();
        }

        /// <summary>
        /// Runs once per pipeline input record. Each run works through all index-aligned pairs
        /// currently bound.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                // CimSession is tested first, so the REST and localhost paths run only when no
                // session array is bound.
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // A missing credential ends the command before any count check or REST
                        // request.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord errorRecordToThrow = Utils.TerminateExceptionParamertNotFound(className, "Credential", this);
                            ThrowTerminatingError(errorRecordToThrow);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }

                        // Both counts are checked before the loop, so a mismatch stops the command
                        // before any network call.
                        if (Enumerable.Count(hostHandle) != Enumerable.Count(phyPortHandle))
                        {
                            string errorMsg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecordToThrow = Utils.TerminateExceptionInvalidArgumentCount(className, errorMsg, this);
                            ThrowTerminatingError(errorRecordToThrow);
                        }

                        // For example, three handle pairs with two computer names stop here.
                        if (Enumerable.Count(hostHandle) != Enumerable.Count(ComputerName))
                        {
                            string errorMsg = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecordToThrow = Utils.TerminateExceptionInvalidArgumentCount(className, errorMsg, this);
                            ThrowTerminatingError(errorRecordToThrow);
                        }
                        // For each index the order is: validate the address, verify the handles,
                        // then fetch the parameters. A failure at index i leaves the objects from
                        // earlier indexes already written.
                        for (ushort cmdletCounter = 0; cmdletCounter < Enumerable.Count(ComputerName); cmdletCounter++)
                        {
                            if (!Utils.ValidateIPAddress(ComputerName[cmdletCounter]))
                            {
                                ErrorRecord errorRecordToThrow = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(errorRecordToThrow);
                            }

                            // The handles are confirmed with a separate verifyhandles request, so
                            // a pair unknown to that server ends the command instead of reaching
                            // the parameter fetch.
                            if (!this.ValidateHandlesOnRESTServer(ComputerName[cmdletCounter], hostHandle[cmdletCounter], phyPortHandle[cmdletCounter]))
                            {
                                string searchCriteria = "((HostHandle LIKE '" + hostHandle[cmdletCounter].ToString() +
                                        "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[cmdletCounter].ToString() + "'))";
                                ErrorRecord errorRecordToThrow = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[cmdletCounter]), searchCriteria, this);
                                ThrowTerminatingError(errorRecordToThrow);
                            }

                            // For example, handles 5 and 7 give
                            // "portparameters?HostHandle=5&PhyPortHandle=7".
                            string operation = "portparameters?HostHandle=" + hostHandle[cmdletCounter].ToString() + "&PhyPortHandle=" + phyPortHandle[cmdletCounter].ToString();
                            WriteDebug(operation.ToString());

                            Collection<PSObject> outputs;
                            outputs =  Utils.ExecuteRESTMethod(ComputerName[cmdletCounter], credential, "fcport", operation, "Get");

                            // A null response writes nothing for this index and raises no error;
                            // the loop moves on to the next computer.
                            if (outputs != null)
                            {
                                ParseRESTOutput(outputs, ComputerName[cmdletCounter]);
                            }                            
                        }
                    }
                    else
                    {
                        // The local path has no session or computer array, so only the two handle
                        // counts must agree.
                        if (Enumerable.Count(hostHandle) != Enumerable.Count(PhyPortHandle))
                        {
                            string errorMsg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecordToThrow = Utils.TerminateExceptionInvalidArgumentCount(className, errorMsg, this);
                            ThrowTerminatingError(errorRecordToThrow);
                        }
                        // Each index is handled by its own call, which opens and closes its own
                        // localhost session.
                        for (ushort cmdletCounter = 0; cmdletCounter < Enumerable.Count(hostHandle); cmdletCounter++)
                        {
                            ExecuteLocalCimsession(cmdletCounter);
                        }
                    }
                }
                else
                {
                    // All count checks for this path are done inside ExecuteRemoteCimsession.
                    ExecuteRemoteCimsession();
                }
            }
            catch (CimException ex)
            {
                        // A CimException from any path is written to the error stream and ends the
                        // record without a terminating error. Other
                        // exceptions propagate.
                        WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, null));
            }
        }
    }

    /// <summary>
    /// This class provides the fields required for getting payload information
    /// </summary>
    class QuavatraMiviBexPortParams
    {
        /// <summary>
        /// Every setting is stored as a string because each value passes through Convert.ToString;
        /// only ReturnValue stays numeric. PSComputerName records the REST address or the CIM
        /// session's computer.
        /// </summary>
        public string DataRate;
        public string ConnectionOptions;
        public string EnableFibreChannelTapeSupport;
        public string MaxLunsPerTarget;
        public string HostAdapterBIOS;
        public string EnableHardLoopId;
        public string HardLoopId;
        public string FrameSize;
        public string LIPFullLogin;
        public string TargetReset;
        public string LoopResetDelay;
        public string LoginRetryCount;
        public string PortDownRetryCount;
        public string ExecutionThrottle;
        public string OperationMode;
        public string InterruptDelayTimer;
        public string LinkDownTimeout;
        public string FabricAssignWWN;
        public string LRExtendedCredits;
        public string PreferFCPSupport;
        public string USCMSupport;
        public string VirtualLane;
        public string ResultMessage;
        public UInt32 ReturnValue;
        public String PSComputerName;
    }

    /// <summary>
    /// This class provides the fields required for getting payload information
    /// </summary>
    class QuavatraMiviBexPortParamsLocal
    {
        /// <summary>
        /// Filled only by ExecuteLocalCimsession; it matches QuavatraMiviBexPortParams except that
        /// it has no PSComputerName field.
        /// </summary>
        public string DataRate;
        public string ConnectionOptions;
        public string EnableFibreChannelTapeSupport;
        public string MaxLunsPerTarget;
        public string HostAdapterBIOS;
        public string EnableHardLoopId;
        public string HardLoopId;
        public string FrameSize;
        public string LIPFullLogin;
        public string TargetReset;
        public string LoopResetDelay;
        public string LoginRetryCount;
        public string PortDownRetryCount;
        public string ExecutionThrottle;
        public string OperationMode;
        public string InterruptDelayTimer;
        public string LinkDownTimeout;
        public string FabricAssignWWN;
        public string LRExtendedCredits;
        public string PreferFCPSupport;
        public string USCMSupport;
        public string VirtualLane;
        public string ResultMessage;
        public UInt32 ReturnValue;
    }
}
