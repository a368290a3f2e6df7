/*
 * Deletes a virtual port identified by a host handle and a physical port handle, along one of
 * three paths chosen in ProcessRecord: caller-supplied CIM sessions, REST endpoints named by
 * ComputerName, or a session the cmdlet opens to the local host. Both CIM paths enumerate every
 * instance of the operations class, pick the one whose HostHandle and PhyPortHandle equal index i
 * of the arrays, and invoke the delete method on it with that index's WWPN and, when present,
 * DoNotRefreshHost. The REST path confirms the handles with the server and then writes a fixed
 * result. The parameter arrays are parallel, so index i of each describes the same port, and their
 * counts are compared before any call.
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
    /// CIM is the default parameter set. A call that names neither CimSession nor ComputerName
    /// binds to it, and ProcessRecord then finds both null and works on the local host.
    /// </summary>
    [Cmdlet(VerbsCommon.Remove, "MRVLFCVPort", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexDeleteVPort))]
    public class QuavatraMiviBexCmdletDeleteVPort : System.Management.Automation.PSCmdlet
    {
        /// <summary>
        /// This is the CIM class enumerated on every session, and it is also the name passed into
        /// the error records built by Utils.
        /// </summary>
        string className = "MiviBexFC_Port_Operations";
        /// <summary>
        /// This method is invoked on the matched instance. Its result must carry a ResultMessage
        /// out-parameter, because both CIM paths read it without a null check.
        /// </summary>
        string operationName = "DeleteVirtualPort";

        /// <summary>
        /// These back the parameters below. Index i of hostHandle, phyPortHandle, wwpn and
        /// doNotRefreshHost, and of cimSession or computerName, all refer to the same port.
        /// </summary>
        uint[] hostHandle;
        ulong[] phyPortHandle;
        CimSession[] cimSession;
        string[] computerName;
        PSCredential credential;
        string[] wwpn;
        /// <summary>
        /// This array is optional and may be shorter than hostHandle. Indexes past its end are
        /// invoked without DoNotRefreshHost.
        /// </summary>
        bool[] doNotRefreshHost;

        /// <summary>
        /// The parameter is Mandatory and ValidateNotNull, so every path calls Count() on it
        /// without checking for null first.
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
        /// It is paired by index with HostHandle. Every path throws a terminating error when the
        /// two counts differ.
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
        /// When this is bound, ProcessRecord goes straight to ExecuteRemoteCimsession and never
        /// looks at ComputerName.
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
        /// The credential is sent with every request made by ValidateHandlesOnRESTServer.
        /// ProcessRecord raises a terminating error if it is null on the ComputerName path.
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
        /// Both CIM paths read wwpn[i] for every index, so this array needs at least as many
        /// entries as HostHandle. The REST path does not use it.
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public string[] WWPN
        {
            set
            {
                wwpn = value;
            }
            get
            {
                return wwpn;
            }
        }

        /// <summary>
        /// There is no ValidateNotNull here. A null array simply means the value is never sent.
        /// </summary>
        [Parameter(Position = 5, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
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
        /// Asks the REST server whether the handle pair exists. For hhdl 5 and phdl 12 it sends a
        /// GET to the fcport resource with "verifyhandles?HostHandle=5&amp;PhyPortHandle=12". It
        /// returns true as soon as one returned object has ReturnCode 0. A null result, an empty
        /// result, or one with only nonzero codes gives false.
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
                    // Convert.ToInt32 accepts the code as any numeric type or numeric string. A
                    // null Value converts to 0 and so counts as a match.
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
        /// Handles all indexes in one call because it first checks that the HostHandle,
        /// PhyPortHandle and CimSession counts agree. For example, 3 handles with 2 sessions stops
        /// before any CIM traffic. Each index then uses its own session, so the sessions can reach
        /// different machines.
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

            // Indexes are processed in order. If no instance is found at index 2, the terminating
            // error comes after indexes 0 and 1 have already been invoked and their results
            // written.
            for (ushort i = 0; i < hostHandle.Count(); i++)
            {
                //Enumerate All CIM instances of the Class
                IEnumerable<CimInstance> enumeratedInstances = CimSession[i].EnumerateInstances(Utils.xmlNS, className);

                //Get the Particular instance instance
                CimInstance getFCPortInstance = null;
                // The first matching instance wins. Convert lets the handle properties arrive as
                // any numeric CIM type.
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

                CimMethodParametersCollection cimParams = new CimMethodParametersCollection();
                // WWPN is always sent. The method receives only this index's values, never the
                // whole arrays.
                cimParams.Add(CimMethodParameter.Create("WWPN", wwpn[i], CimFlags.In));

                // DoNotRefreshHost is sent whenever it holds index i. For example, one value with
                // 3 handles applies only to index 0.
                if (DoNotRefreshHost != null && i <= doNotRefreshHost.Length - 1)
                {
                    cimParams.Add(CimMethodParameter.Create("DoNotRefreshHost", doNotRefreshHost[i], CimFlags.In));

                }

                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");

                // A match is required; with no match, nothing is invoked for this index.
                if (getFCPortInstance != null)
                {
                    CimMethodResult rslt = CimSession[i].InvokeMethod(Utils.xmlNS, getFCPortInstance, operationName, cimParams);

                    WriteVerbose("Done Invoke Method");
                    // Unlike the local result type, this one records the computer name of the
                    // session that answered.
                    QuavatraMiviBexDeleteVPort instanceFCAdapter = new QuavatraMiviBexDeleteVPort();
                    instanceFCAdapter.ReturnValue = Convert.ToUInt32(rslt.ReturnValue.Value);
                    instanceFCAdapter.ResultMessage = Convert.ToString(rslt.OutParameters["ResultMessage"].Value);
                    instanceFCAdapter.PSComputerName = Convert.ToString(CimSession[i].ComputerName);

                    WriteObject(instanceFCAdapter);
                }
                else
                {
                    // This filter text is built only for the error message and is never run as a
                    // query. For handles 5 and 12 it reads ((HostHandle LIKE '5')) AND
                    // ((PhyPortHandle LIKE '12')).
                    string compAppend = "((HostHandle LIKE '" + hostHandle[i] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i] + "'))";
                    var error = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), compAppend, this);
                    ThrowTerminatingError(error);
                }
            }
           
        }

        /// <summary>
        /// Works on the local host and uses index i of HostHandle, PhyPortHandle, WWPN and
        /// DoNotRefreshHost.
        /// </summary>
        private void ExecuteLocalCimsession(ushort i)
        {
            // A fresh local session is created for every index, so three handles open and close
            // three sessions in turn.
            CimSession CimSessions = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            //Enumerate All CIM instances of the Class
            IEnumerable<CimInstance> enumeratedInstances = CimSessions.EnumerateInstances(Utils.xmlNS, className);

            //Get the Particular instance instance
            CimInstance getFCPortInstance = null;
            // There is no break here, so when several instances match, the last one enumerated is
            // used.
            foreach (CimInstance cimInstance in enumeratedInstances)
            {
                // These direct casts need the properties boxed as exactly UInt32 and UInt64. Any
                // other numeric type throws InvalidCastException, which is not a CimException and
                // is not caught by ProcessRecord.
                UInt32 instHHDL = (UInt32)cimInstance.CimInstanceProperties["HostHandle"].Value;
                UInt64 instPHDL = (UInt64)cimInstance.CimInstanceProperties["PhyPortHandle"].Value;
                if (instHHDL == HostHandle[i] && instPHDL == PhyPortHandle[i])
                {
                    getFCPortInstance = cimInstance;
                }
            }

            CimMethodParametersCollection cimParams = new CimMethodParametersCollection();
            cimParams.Add(CimMethodParameter.Create("WWPN", WWPN[i], CimFlags.In));
          
            // DoNotRefreshHost is sent whenever it holds index i, as on the remote path.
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
                // The local result type has no PSComputerName field.
                QuavatraMiviBexDeleteVPortLocal instanceFCAdapter = new QuavatraMiviBexDeleteVPortLocal();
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
        /// Runs once per pipeline record and chooses the path. A bound CimSession goes to
        /// ExecuteRemoteCimsession. Otherwise a bound ComputerName takes the REST checks, and
        /// otherwise each index is handled on the local host.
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
                        // These count checks run before the loop, so no REST request is made for a
                        // mismatched set, for example 2 handles with 3 computer names.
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
                        // For each index, the address is validated, the handle pair is confirmed
                        // with the server, and a fixed result with ReturnValue 0 is written. No
                        // delete request is sent on this path.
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
                            QuavatraMiviBexDeleteVPort instanceFCPort = new QuavatraMiviBexDeleteVPort();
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
                        // Each index finishes completely, including its CIM invoke, before the
                        // next one starts.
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
                // A CimException is written to the error stream. Terminating errors thrown above
                // are not caught here.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }

    /// <summary>
    /// This is the output for the CIM-session and REST paths. ReturnValue and ResultMessage come
    /// from the CIM method result, or are fixed on the REST path.
    /// </summary>
    public class QuavatraMiviBexDeleteVPort
    {
        public string ResultMessage;
        public uint ReturnValue;
        public string PSComputerName;
    }
    /// <summary>
    /// This is the local-path output: the same two result fields, with no computer name.
    /// </summary>
    public class QuavatraMiviBexDeleteVPortLocal
    {
        public string ResultMessage;
        public uint ReturnValue;
    }
}
