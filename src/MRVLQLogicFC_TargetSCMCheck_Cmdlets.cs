/*
 * Queries a per-target check for Fibre Channel host/port/target handle triples and writes objects
 * with node and port names, congestion state, link integrity events, virtual lane, IO throttling,
 * return code and result message. The three handle arrays are parallel: element i of each,
 * together with session or computer i, forms one request, so their counts are compared before any
 * work. ProcessRecord picks a path: with CimSession it calls ExecuteRemoteCimsession; with
 * ComputerName it verifies each triple over REST, requests its status and hands the reply to
 * ParseRESTOutput; with neither it calls ExecuteLocalCimsession once per index. A triple that
 * matches nothing raises a terminating error, while a CimException is caught and written as a
 * non-terminating error.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Management.Automation;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using Microsoft.Management.Infrastructure.Generic;
using System.Security;
using System.IO;

namespace GarsaRel
{
    /// <summary>
    /// The default parameter set is CIM, so a call that gives neither CimSession nor ComputerName
    /// binds to the CIM set with CimSession null, which ProcessRecord sends down the local-session
    /// path. The three handle parameters are mandatory in every set, while Credential is mandatory
    /// only in REST.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "MRVLFCTargetSCMCheck",DefaultParameterSetName="CIM"), OutputType(typeof(QuavatraMiviBexGetTargetCheck))]
    public class QuavatraMiviBexCmdletsTargetSCMCheck : PSCmdlet
    {
        /// <summary>
        /// The CIM class enumerated in the root\qlgcfc namespace on both CIM paths; it is also
        /// passed as the class identifier to the Utils error helpers.
        /// </summary>
        private string className = "MiviBexFC_Port_Target";
        /// <summary>
        /// The CIM method invoked on the matched instance; the REST path does not use it and calls
        /// the "uscmstatus" resource instead.
        /// </summary>
        private string operationName = "GetTargetUSCMCheck";

        /// <summary>
        /// Index i here pairs with index i of portHandle and targetHandle to name one target; port
        /// handles are UInt64 while host and target handles are UInt32, and every comparison keeps
        /// those widths.
        /// </summary>
        private UInt32[] hostHandle;
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,Mandatory=true),ValidateNotNull]
        public UInt32[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }

        private UInt64[] portHandle;
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true),ValidateNotNull]
        public UInt64[] PortHandle
        {
            get { return portHandle; }
            set { portHandle = value; }
        }

        /// <summary>
        /// Used only in the CIM set; when present there must be exactly one session per handle
        /// triple, and session i serves only triple i.
        /// </summary>
        private CimSession[] cimSession;
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM"),ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }

        /// <summary>
        /// Used only in the REST set; there must be one entry per handle triple, and each entry
        /// must pass Utils.ValidateIPAddress before any request goes to it.
        /// </summary>
        private string[] computerName;
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST"),ValidateNotNull]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }

        /// <summary>
        /// Sent with each REST call made through Utils.ExecuteRESTMethod on the REST path.
        /// </summary>
        private PSCredential credential;
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")][Credential()]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }

        private UInt32[] targetHandle;
        [Parameter(Position = 5, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true), ValidateNotNull]
        public UInt32[] TargetHandle
        {
            get { return targetHandle; }
            set { targetHandle = value; }
        }
        /// <summary>
        /// Builds a "verifyhandles" query for one triple and sends it as a GET to the "fctarget"
        /// resource, returning true as soon as any returned object carries ReturnCode 0. A null
        /// collection, or one with no zero code, yields false. For example, hhdl 1, phdl 2, tgthdl
        /// 3 gives "verifyhandles?HostHandle=1&amp;PortHandle=2&amp;TargetHandle=3".
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName, UInt32 hhdl, UInt64 phdl,UInt32 tgthdl)
        {
            bool retval = false;
            string uri = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PortHandle=" + phdl.ToString() + "&TargetHandle=" + tgthdl.ToString();
            WriteDebug(uri.ToString());
            Collection<PSObject> outputCollection = Utils.ExecuteRESTMethod(ComputerName, credential, "fctarget", uri, "Get");
            if (outputCollection != null)
            {
                foreach (PSObject output in outputCollection)
                {
                    if (Convert.ToInt32(output.Properties["ReturnCode"].Value) == 0)
                    {
                        retval = true;
                        break;
                    }
                }
            }
            return retval;

        }
        /// <summary>
        /// Turns each PSObject of a REST status reply into one QuavatraMiviBexGetTargetCheck and
        /// writes it, so an empty collection writes nothing and a multi-item reply writes several
        /// objects. Every field is read by property name and converted with Convert.ToString, and
        /// the computer name comes from the caller rather than from the reply.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            foreach (PSObject ops in output)
            {
                WriteDebug(ops.ToString());
                //Instantiate New QuavatraMiviBexGetTargetCheck output object
                QuavatraMiviBexGetTargetCheck outputObject = new QuavatraMiviBexGetTargetCheck();

                outputObject.NodeName = Convert.ToString(ops.Properties["NodeName"].Value);
                outputObject.PortName = Convert.ToString(ops.Properties["PortName"].Value);
                outputObject.PortID = Convert.ToString(ops.Properties["PortID"].Value);
                outputObject.CongestionCurrentState = Convert.ToString(ops.Properties["CongestionCurrentState"].Value);
                outputObject.SecondsSinceLastEvent = Convert.ToString(ops.Properties["SecondsSinceLastEvent"].Value);
                outputObject.LinkIntegrityEvents = Convert.ToString(ops.Properties["LinkIntegrityEvents"].Value);
                outputObject.VirtualLane = Convert.ToString(ops.Properties["VirtualLane"].Value);
                outputObject.IOThrottling = Convert.ToString(ops.Properties["IOThrottling"].Value);
                // ReturnCode is read as Int32 and then cast to uint, so in the default unchecked
                // context a code of -1 would appear as 4294967295.
                int retValue = Convert.ToInt32(ops.Properties["ReturnCode"].Value);
                outputObject.ReturnValue = (uint)retValue;
                outputObject.ResultMessage = Convert.ToString(ops.Properties["ResultMessage"].Value);
                outputObject.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(outputObject);

            }
        }
        /// <summary>
        /// Checks that the handle arrays and CimSession have equal lengths, then for each index
        /// enumerates the class on CimSession[i], takes the first instance whose three handle
        /// properties equal triple i, invokes operationName on it and writes the mapped
        /// out-parameters. An unmatched triple throws a terminating error, so later indices are not
        /// processed, while objects already written for earlier indices stay in the output.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {



            // ThrowTerminatingError stops the cmdlet, so a failed count check here prevents the
            // later checks and the loop from running.
            if (hostHandle.Count() != portHandle.Count())
            {
                string errMsg = "Number of 'HostHandle' arguments and 'PortHandle' arguments does not match";
                ErrorRecord errRec = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(errRec);
            }

            if (hostHandle.Count() != targetHandle.Count())
            {
                string errMsg = "Number of 'HostHandle' arguments, 'TargetHandle' arguments and 'PortHandle' arguments does not match";
                ErrorRecord errRec = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(errRec);
            }

            if (hostHandle.Count() != this.CimSession.Count())
            {
                string errMsg = "Number of 'CimSession', 'HostHandle' and 'PortHandle' arguments does not match";
                ErrorRecord errRec = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(errRec);
            }




            for (ushort i = 0; i < hostHandle.Count(); i++)
            {
                IEnumerable<CimInstance> enumeratedInstances = CimSession[i].EnumerateInstances("root\\qlgcfc", this.className);
                CimInstance cimInstanceObj = null;
                // The search stops at the first instance matching all three handles;
                // ExecuteLocalCimsession keeps scanning instead and ends with the last match.
                foreach (CimInstance obj in enumeratedInstances)
                {
                    UInt32 temphostHandle = Convert.ToUInt32(obj.CimInstanceProperties["HostHandle"].Value);
                    UInt64 tempportHandle = Convert.ToUInt64(obj.CimInstanceProperties["PortHandle"].Value);
                    UInt32 temptargetHandle = Convert.ToUInt32(obj.CimInstanceProperties["TargetHandle"].Value);
                    if ((temphostHandle == HostHandle[i]) && (tempportHandle == PortHandle[i]) && (temptargetHandle == TargetHandle[i]))
                    {
                        cimInstanceObj = obj;
                        break;
                    }
                }

                //Create a CimMethodParameterCollection to hold parameters for the method invocation
                CimMethodParametersCollection methodParams = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");




                WriteVerbose("Added CIM Method Paramters");





                //Call the input method and get the object returned from the method
                if (cimInstanceObj != null)
                {
                    // The parameter collection is left empty, so the handles act only through the
                    // choice of instance, not as method arguments.
                    CimMethodResult methodResult = CimSession[i].InvokeMethod("root\\qlgcfc", cimInstanceObj, operationName, methodParams);
                    WriteVerbose("Done Invoke Method");

                    //Instantiate New QuavatraMiviBexGetTargetCheck output object
                    QuavatraMiviBexGetTargetCheck outputObject = new QuavatraMiviBexGetTargetCheck();

                    outputObject.NodeName = Convert.ToString(methodResult.OutParameters["NodeName"].Value);
                    outputObject.PortName = Convert.ToString(methodResult.OutParameters["PortName"].Value);
                    outputObject.PortID = Convert.ToString(methodResult.OutParameters["PortID"].Value);
                    outputObject.CongestionCurrentState = Convert.ToString(methodResult.OutParameters["CongestionCurrentState"].Value);
                    outputObject.SecondsSinceLastEvent = Convert.ToString(methodResult.OutParameters["SecondsSinceLastEvent"].Value);
                    outputObject.LinkIntegrityEvents = Convert.ToString(methodResult.OutParameters["LinkIntegrityEvents"].Value);
                    outputObject.VirtualLane = Convert.ToString(methodResult.OutParameters["VirtualLane"].Value);
                    outputObject.IOThrottling = Convert.ToString(methodResult.OutParameters["IOThrottling"].Value);
                    // ReturnValue comes from the CIM method's own return value rather than from an
                    // out-parameter, whereas the REST path reads a ReturnCode property.
                    outputObject.ReturnValue = Convert.ToUInt32(methodResult.ReturnValue.Value);
                    outputObject.ResultMessage = Convert.ToString(methodResult.OutParameters["ResultMessage"].Value);
                    // The computer name is taken from the session used, so each object shows which
                    // session produced it.
                    outputObject.PSComputerName = Convert.ToString(CimSession[i].ComputerName);

                    WriteObject(outputObject);
                }
                else
                {
                    // The message describes the missing triple as a filter, e.g. host 1, port 2,
                    // target 3 gives "((HostHandle LIKE '1')) AND ((PortHandle LIKE '2')) AND
                    // ((TargetHandle LIKE '3'))".
                    string errMsg = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PortHandle LIKE '" + portHandle[i].ToString() + "')) AND ((TargetHandle LIKE '" + targetHandle[i].ToString() + "'))";
                    ErrorRecord errRec = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), errMsg, this);
                    ThrowTerminatingError(errRec);
                }


            }


        }

        /// <summary>
        /// Targets element i of each handle array; ProcessRecord checks the counts before the call.
        /// </summary>
        private void ExecuteLocalCimsession(ushort i)
        {
            // A new localhost session is created on every call, so a run with n triples opens and
            // closes n separate sessions.
            CimSession localCimsession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> enumeratedInstances = localCimsession.EnumerateInstances("root\\qlgcfc", this.className);
            CimInstance cimInstanceObj = null;
            // There is no break, so every instance is compared and, if several match the triple,
            // the last one enumerated is the one invoked.
            foreach (CimInstance obj in enumeratedInstances)
            {
                UInt32 temphostHandle = Convert.ToUInt32(obj.CimInstanceProperties["HostHandle"].Value);
                UInt64 tempportHandle = Convert.ToUInt64(obj.CimInstanceProperties["PortHandle"].Value);
                UInt32 temptargetHandle = Convert.ToUInt32(obj.CimInstanceProperties["TargetHandle"].Value);
                if ((temphostHandle == HostHandle[i]) && (tempportHandle == PortHandle[i]) && (temptargetHandle == TargetHandle[i]))
                {
                    cimInstanceObj = obj;
                }
            }

            //Create a CimMethodParameterCollection to hold parameters for the method invocation
            CimMethodParametersCollection methodParams = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");





            //Call the input method and get the object returned from the method
            if (cimInstanceObj != null)
            {
                CimMethodResult methodResult = localCimsession.InvokeMethod("root\\qlgcfc", cimInstanceObj, operationName, methodParams);
                WriteVerbose("Done Invoke Method");

                //Instantiate New QuavatraMiviBexGetTargetCheckLocal output object
                QuavatraMiviBexGetTargetCheckLocal outputObject = new QuavatraMiviBexGetTargetCheckLocal();

                // Out-parameters are mapped exactly as on the remote path, but into the Local
                // type, which has no PSComputerName.
                outputObject.NodeName = Convert.ToString(methodResult.OutParameters["NodeName"].Value);
                outputObject.PortName = Convert.ToString(methodResult.OutParameters["PortName"].Value);
                outputObject.PortID = Convert.ToString(methodResult.OutParameters["PortID"].Value);
                outputObject.CongestionCurrentState = Convert.ToString(methodResult.OutParameters["CongestionCurrentState"].Value);
                outputObject.SecondsSinceLastEvent = Convert.ToString(methodResult.OutParameters["SecondsSinceLastEvent"].Value);
                outputObject.LinkIntegrityEvents = Convert.ToString(methodResult.OutParameters["LinkIntegrityEvents"].Value);
                outputObject.VirtualLane = Convert.ToString(methodResult.OutParameters["VirtualLane"].Value);
                outputObject.IOThrottling = Convert.ToString(methodResult.OutParameters["IOThrottling"].Value);
                outputObject.ReturnValue = Convert.ToUInt32(methodResult.ReturnValue.Value);
                outputObject.ResultMessage = Convert.ToString(methodResult.OutParameters["ResultMessage"].Value);

                WriteObject(outputObject);
            }
            else
            {
                string errMsg = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PortHandle LIKE '" + portHandle[i].ToString() + "')) AND ((TargetHandle LIKE '" + targetHandle[i].ToString() + "'))";
                ErrorRecord errRec = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", errMsg, this);
                ThrowTerminatingError(errRec);
            }
            // Close and Dispose run only after the result has been written; a terminating error in
            // the else branch leaves the method before reaching them.
            localCimsession.Close();
            localCimsession.Dispose();
        }
        /// <summary>
        /// Runs once per pipeline record and branches on which of CimSession and ComputerName were
        /// bound; each branch checks that the arrays it indexes have equal lengths before its loop,
        /// then handles the triples in index order.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {


                // A null CimSession covers both the REST set and a CIM-set call without sessions;
                // ComputerName then separates the two.
                if (this.CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Credential is mandatory in the REST set, yet a null value is still
                        // reported here as a terminating missing-parameter error naming
                        // Credential.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord errRec = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(errRec);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }

                        if (hostHandle.Count() != portHandle.Count())
                        {
                            string errMsg = "Number of 'HostHandle' arguments and 'PortHandle' arguments does not match";
                            ErrorRecord errRec = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(errRec);
                        }
                        if (hostHandle.Count() != targetHandle.Count())
                        {
                            string errMsg = "Number of 'HostHandle' arguments, 'PortHandle' arguments and 'TargetHandle' arguments does not match";
                            ErrorRecord errRec = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(errRec);
                        }
                        // One computer per triple is required, because index i selects both
                        // ComputerName[i] and handle triple i.
                        if (hostHandle.Count() != this.ComputerName.Count())
                        {
                            string errMsg = "Number of 'ComputerName', 'HostHandle', 'PortHandle' and 'TargetHandle' arguments does not match";
                            ErrorRecord errRec = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(errRec);
                        }

                        for (ushort i = 0; i < ComputerName.Count(); i++)
                        {


                            // A computer that fails IP validation stops the cmdlet at that index;
                            // output already written for earlier computers remains.
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord errRec = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_Operations", "ComputerName", this);
                                ThrowTerminatingError(errRec);

                            }
                            // The triple is verified before its status is requested, so an unknown
                            // triple ends in a terminating no-object error instead of a status
                            // reply.
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], portHandle[i],targetHandle[i]))
                            {
                                string errMsg = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PortHandle LIKE '" + portHandle[i].ToString() + "')) AND ((TargetHandle LIKE '" + targetHandle[i].ToString() + "'))";
                                ErrorRecord errRec = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), errMsg, this);
                                ThrowTerminatingError(errRec);
                            }

                            // The status request uses the same query shape as the verification,
                            // against the "uscmstatus" path of the same "fctarget" resource.
                            string uri = "uscmstatus?HostHandle=" + hostHandle[i].ToString() + "&PortHandle=" + portHandle[i].ToString() + "&TargetHandle=" + targetHandle[i].ToString();
                            WriteDebug(uri.ToString());
                            Collection<PSObject> outputCollection = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fctarget", uri, "Get");
                            // A null reply writes nothing for this computer and raises no error,
                            // and the loop moves on to the next index.
                            if (outputCollection != null)
                            {
                                ParseRESTOutput(outputCollection, ComputerName[i]);
                            }

                        }
                    }
                    else
                    {
                        if (hostHandle.Count() != portHandle.Count())
                        {
                            string errMsg = "Number of 'HostHandle' arguments and 'PortHandle' arguments does not match";
                            ErrorRecord errRec = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(errRec);
                        }

                        if (hostHandle.Count() != targetHandle.Count())
                        {
                            string errMsg = "Number of 'HostHandle' arguments, 'TargetHandle' arguments and 'PortHandle' arguments does not match";
                            ErrorRecord errRec = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(errRec);
                        }

                        // Counts were checked just above, since ExecuteLocalCimsession indexes all
                        // three arrays with i and runs no checks of its own.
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
            catch (Microsoft.Management.Infrastructure.CimException myException)
            {


                WriteError(new ErrorRecord(myException, "CimException", ErrorCategory.NotSpecified, null));

            }




        }

    }

    /// <summary>
    /// Output type for the remote CIM and REST paths; the check fields hold strings produced by
    /// Convert.ToString, ReturnValue is the numeric result code and PSComputerName names the
    /// session's computer or the REST target.
    /// </summary>
    public class QuavatraMiviBexGetTargetCheck
    {
        public string NodeName;
        public string PortName;
        public string PortID;
        public string CongestionCurrentState;
        public string SecondsSinceLastEvent;
        public string LinkIntegrityEvents;
        public string VirtualLane;
        public string IOThrottling;

        public string ResultMessage;
        public uint ReturnValue;
        public string PSComputerName;



    }
    /// <summary>
    /// Same fields as QuavatraMiviBexGetTargetCheck minus PSComputerName; used only for the local
    /// session.
    /// </summary>
    public class QuavatraMiviBexGetTargetCheckLocal
    {
        public string NodeName;
        public string PortName;
        public string PortID;
        public string CongestionCurrentState;
        public string SecondsSinceLastEvent;
        public string LinkIntegrityEvents;
        public string VirtualLane;
        public string IOThrottling;

        public string ResultMessage;
        public uint ReturnValue;



    }


}
