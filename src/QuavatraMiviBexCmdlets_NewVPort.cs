/*
 * Creates virtual ports on a physical port identified by a host handle and a physical port handle,
 * choosing in ProcessRecord between caller-supplied CIM sessions, REST endpoints named by
 * ComputerName, and a session it opens to the local host. Both CIM paths enumerate every instance
 * of the operations class, pick the one whose handles equal index i of the arrays, and invoke the
 * create method on it with that index's optional NoOfVPortsToBeCreated and DoNotRefreshHost
 * values. The REST path confirms the handle pair with the server and writes a fixed result. All
 * arrays are parallel by index, and the handle, session and computer-name counts are compared
 * before any call.
 */
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Management.Automation;
using System.Linq;


namespace GarsaRel
{
    /// <summary>
    /// CIM is the default parameter set. A call with neither CimSession nor ComputerName binds to
    /// it and reaches the local-host branch of ProcessRecord.
    /// </summary>
    [Cmdlet(VerbsCommon.New, "MRVLFCVPort", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexNewVPort))]
    public class QuavatraMiviBexCmdletsNewVPort : System.Management.Automation.PSCmdlet
    {
        /// <summary>
        /// This CIM class is enumerated on every session, and its name also appears in the error
        /// records built by Utils.
        /// </summary>
        string className = "MiviBexFC_Port_Operations";
        /// <summary>
        /// The method invoked on the matched instance. Its result is read for a ResultMessage
        /// out-parameter without a null check.
        /// </summary>
        string operationName = "CreateVirtualPort";

        /// <summary>
        /// These back the parameters below. Entries at the same index across the arrays describe
        /// one port.
        /// </summary>
        uint[] hostHandle;
        ulong[] phyPortHandle;
        CimSession[] cimSession;
        string[] computerName;
        PSCredential credential;
        /// <summary>
        /// Both optional arrays may be shorter than hostHandle. Missing indexes are invoked without
        /// the value.
        /// </summary>
        bool[] doNotRefreshHost;
        uint[] noOfVPortsToBeCreated;


        /// <summary>
        /// Being Mandatory and ValidateNotNull lets every path call Count() on it directly.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public uint[] HostHandle
        {
            set
            {
                hostHandle = value;
            }
            get
            {
                return hostHandle;
            }
        }

        /// <summary>
        /// It must have the same count as HostHandle. Each path throws a terminating error
        /// otherwise.
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public ulong[] PhyPortHandle
        {
            set
            {
                phyPortHandle = value;
            }
            get
            {
                return phyPortHandle;
            }
        }

        /// <summary>
        /// When this is bound, ProcessRecord uses ExecuteRemoteCimsession and ignores ComputerName.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            set
            {
                cimSession = value;
            }
            get
            {
                return cimSession;
            }
        }


        /// <summary>
        /// Each entry must pass Utils.ValidateIPAddress, and the number of entries must equal the
        /// HostHandle count.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            set
            {
                computerName = value;
            }
            get
            {
                return computerName;
            }
        }

        /// <summary>
        /// The credential is sent with every REST request. ProcessRecord stops with a terminating
        /// error if it is null on the ComputerName path.
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [Credential()]
        public PSCredential Credential
        {
            set
            {
                credential = value;
            }
            get
            {
                return credential;
            }
        }
        /// <summary>
        /// Because it has no ValidateNotNull, leaving it null means the value is never sent on
        /// either CIM path. The REST path does not use it.
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public bool[] DoNotRefreshHost
        {
            set
            {
                doNotRefreshHost = value;
            }
            get
            {
                return doNotRefreshHost;
            }
        }

        /// <summary>
        /// This count is passed through unchanged to the CIM method. The cmdlet itself places no
        /// range on it, so 0 is forwarded as given.
        /// </summary>
        [Parameter(Position = 5, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public uint[] NoOfVPortsToBeCreated
        {
            set
            {
                noOfVPortsToBeCreated = value;
            }
            get
            {
                return noOfVPortsToBeCreated;
            }
        }

        /// <summary>
        /// Returns true when the REST server reports ReturnCode 0 for the handle pair. For hhdl 7
        /// and phdl 3 it sends a GET to the fcport resource with
        /// "verifyhandles?HostHandle=7&amp;PhyPortHandle=3". It stops at the first object with code
        /// 0. A null result, an empty result, or only nonzero codes gives false.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName, uint hhdl, ulong phdl)
        {
            bool continueWithMethodExecution = false;
            Collection<PSObject> psobjs;

            string compAppend = "verifyhandles?HostHandle=" + hhdl + "&PhyPortHandle=" + phdl;
            WriteDebug(compAppend.ToString());
            psobjs = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", compAppend, Operations.Get);

            if (psobjs != null)
            {

                foreach (var item in psobjs)
                {
                    // A null ReturnCode value converts to 0 here, so it is treated as success.
                    if (Convert.ToInt32(item.Properties["ReturnCode"].Value) == 0)
                    {
                        continueWithMethodExecution = true;
                        break;
                    }
                }
            }
            return continueWithMethodExecution;
        }

        /// <summary>
        /// Validates the counts for all indexes before the first invoke, so a mismatch such as 2
        /// handles with 1 session produces no CIM traffic. Each index is then sent through its own
        /// session, so the sessions can reach different machines.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            //Parameter Sanity Checks
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                string strDescription = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                var error = Utils.TerminateExceptionInvalidArgumentCount(className, strDescription, this);
                ThrowTerminatingError(error);
            }

            if (hostHandle.Count() != CimSession.Count())
            {
                string strDescriptionn = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                var error = Utils.TerminateExceptionInvalidArgumentCount(className, strDescriptionn, this);
                ThrowTerminatingError(error);

            }

            // Work is done in index order. A missing instance at a later index throws only after
            // earlier indexes have already created ports and written results.
            for (ushort i = 0; i < hostHandle.Count(); i++)
            {
                //Enumerate All CIM instances of the Class
                IEnumerable<CimInstance> enumeratedInstances = CimSession[i].EnumerateInstances(Utils.xmlNS, className);

                //Get the Particular instance instance
                CimInstance getFCPortInstance = null;
                // The first instance whose handles match is used. Convert accepts any numeric CIM
                // type for either property.
                foreach (CimInstance cimInstance in enumeratedInstances)
                {
                    uint instHHDL = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);
                    UInt64 instPHDL = Convert.ToUInt64(cimInstance.CimInstanceProperties["PhyPortHandle"].Value);
                    if (instHHDL == HostHandle[i] && instPHDL == PhyPortHandle[i])
                    {
                        getFCPortInstance = cimInstance;
                        break;
                    }

                }

                // The collection may end up empty. In that case the method is invoked with no
                // input parameters.
                CimMethodParametersCollection cimParams = new CimMethodParametersCollection();
                // An optional value is sent on every iteration whose index the array holds. For
                // example, with 3 handles and one NoOfVPortsToBeCreated value, only index 0 gets it,
                // and indexes 1 and 2 are invoked without it.
                if (NoOfVPortsToBeCreated != null && i <= noOfVPortsToBeCreated.Length - 1)
                {
                    cimParams.Add(CimMethodParameter.Create("NoOfVPortsToBeCreated", noOfVPortsToBeCreated[i], CimFlags.In));
                }
                // The same rule as above applies to DoNotRefreshHost.
                if (DoNotRefreshHost != null && i <= doNotRefreshHost.Length - 1)
                {
                    cimParams.Add(CimMethodParameter.Create("DoNotRefreshHost", doNotRefreshHost[i], CimFlags.In));

                }

                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");

                // Nothing is invoked for this index unless a matching instance was found.
                if (getFCPortInstance != null)
                {
                    CimMethodResult rslt = CimSession[i].InvokeMethod(Utils.xmlNS, getFCPortInstance, operationName, cimParams);

                    WriteVerbose("Done Invoke Method");

                    // The remote result is written as a QuavatraMiviBexPortResetFECCounters
                    // object, not as the type declared in OutputType.
                    QuavatraMiviBexPortResetFECCounters instanceFCAdapter = new QuavatraMiviBexPortResetFECCounters();
                    instanceFCAdapter.ReturnValue = Convert.ToUInt32(rslt.ReturnValue.Value);
                    instanceFCAdapter.ResultMessage = Convert.ToString(rslt.OutParameters["ResultMessage"].Value);
                    instanceFCAdapter.PSComputerName = Convert.ToString(CimSession[i].ComputerName);

                    WriteObject(instanceFCAdapter);
                }
                else
                {
                    // This text only describes the missing pair in the error record. For handles 7
                    // and 3 it reads ((HostHandle LIKE '7')) AND ((PhyPortHandle LIKE '3')).
                    string compAppend = "((HostHandle LIKE '" + hostHandle[i] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i] + "'))";
                    var error = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), compAppend, this);
                    ThrowTerminatingError(error);
                }
            }
           
        }

        /// <summary>
        /// Works on the local host and uses index i of every array.
        /// </summary>
        private void ExecuteLocalCimsession(ushort i)
        {
            // A new local session is created for every index, so two handles open and close two
            // sessions one after another.
            CimSession CimSessions = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            //Enumerate All CIM instances of the Class
            IEnumerable<CimInstance> enumeratedInstances = CimSessions.EnumerateInstances(Utils.xmlNS, className);

            //Get the Particular instance instance
            CimInstance getFCPortInstance = null;
            // The loop does not break, so the last matching instance in enumeration order is the
            // one used.
            foreach (CimInstance cimInstance in enumeratedInstances)
            {
                // These direct casts need the values boxed as exactly UInt32 and UInt64. A
                // different type raises InvalidCastException, which the CimException handler in
                // ProcessRecord does not catch.
                UInt32 instHHDL = (UInt32)cimInstance.CimInstanceProperties["HostHandle"].Value;
                UInt64 instPHDL = (UInt64)cimInstance.CimInstanceProperties["PhyPortHandle"].Value;
                if (instHHDL == HostHandle[i] && instPHDL == PhyPortHandle[i])
                {
                    getFCPortInstance = cimInstance;
                }
            }       

            CimMethodParametersCollection cimParams = new CimMethodParametersCollection();
            // As on the remote path, an optional value is sent only when the array holds index i.
            if (NoOfVPortsToBeCreated != null && i <= noOfVPortsToBeCreated.Length - 1)
            {
                cimParams.Add(CimMethodParameter.Create("NoOfVPortsToBeCreated", NoOfVPortsToBeCreated[i], CimFlags.In));
            }
            if (DoNotRefreshHost != null && i <= doNotRefreshHost.Length - 1)
            {
                cimParams.Add(CimMethodParameter.Create("DoNotRefreshHost", DoNotRefreshHost[i], CimFlags.In));

            }
            WriteVerbose("Created CIM Method Paramters");
            
            WriteVerbose("Added CIM Method Paramters");
            

            if (getFCPortInstance != null)
            {
                CimMethodResult rslt = CimSessions.InvokeMethod(Utils.xmlNS, getFCPortInstance, operationName, cimParams);
                WriteVerbose("Done Invoke Method");
                // The local result type carries only the return value and message.
                QuavatraMiviBexNewVPortLocal instanceFCAdapter = new QuavatraMiviBexNewVPortLocal();
                instanceFCAdapter.ReturnValue = Convert.ToUInt32(rslt.ReturnValue.Value);
                instanceFCAdapter.ResultMessage = Convert.ToString(rslt.OutParameters["ResultMessage"].Value);

                WriteObject(instanceFCAdapter);
            }
            else
            {
                string compAppend = "((HostHandle LIKE '" + hostHandle[i] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i] + "'))";
                var error = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", compAppend, this);
                ThrowTerminatingError(error);
            }
            CimSessions.Close();
            CimSessions.Dispose();
        }

        /// <summary>
        /// Runs once for each pipeline record. A bound CimSession selects the remote CIM path.
        /// Otherwise ComputerName selects the REST path, and with neither, every index is handled
        /// on the local host.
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
                            var error = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(error);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        // Both count checks finish before any REST request. For example, 3 handles
                        // with 2 computer names stops here.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string strDescription = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            var error = Utils.TerminateExceptionInvalidArgumentCount(className, strDescription, this);
                            ThrowTerminatingError(error);
                        }
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string strDescriptionn = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            var error = Utils.TerminateExceptionInvalidArgumentCount(className, strDescriptionn, this);
                            ThrowTerminatingError(error);

                        }
                        // For each index: the address is checked, the handle pair is confirmed on
                        // the server, then a fixed result with ReturnValue 0 is written. No create
                        // request is sent on this path.
                        for (ushort i = 0; i < ComputerName.Count(); i++)
                        {
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                var error = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_Operations", "ComputerName", this);
                                ThrowTerminatingError(error);
                            }
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]))
                            {
                                string compAppend = "((HostHandle LIKE '" + hostHandle[i] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i] + "'))";
                                var error = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), compAppend, this);
                                ThrowTerminatingError(error);
                            }
                            // NoOfVPortsToBeCreated and DoNotRefreshHost are not read on this
                            // path.
                            QuavatraMiviBexNewVPort instanceFCPort = new QuavatraMiviBexNewVPort();
                            instanceFCPort.ResultMessage = "Feature not supported on ESXi !!!";
                            instanceFCPort.ReturnValue = 0;
                            instanceFCPort.PSComputerName = Convert.ToString(ComputerName[i]);                           
                            WriteObject(instanceFCPort);

                        }

                    }
                    else
                    {
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string strDescription = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            var error = Utils.TerminateExceptionInvalidArgumentCount(className, strDescription, this);
                            ThrowTerminatingError(error);
                        }
                        // Each index is completed, including its CIM invoke and session disposal
                        // on success, before the next one begins.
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
            catch (Microsoft.Management.Infrastructure.CimException ex)
            {
                // Only CimException is caught here. It is written to the error stream. Terminating
                // errors raised above are not this type, so they still propagate.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }

    /// <summary>
    /// This is the output for the REST path. It keeps the computer name so results from several
    /// endpoints can be told apart.
    /// </summary>
    public class QuavatraMiviBexNewVPort
    {
        public string ResultMessage;
        public uint ReturnValue;
        public string PSComputerName;
    }
    /// <summary>
    /// This is the local-path output, with the same result fields minus the computer name.
    /// </summary>
    public class QuavatraMiviBexNewVPortLocal
    {
        public string ResultMessage;
        public uint ReturnValue;
    }
}
