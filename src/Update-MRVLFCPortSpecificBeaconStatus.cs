/*
 * Implements a cmdlet that sets the beacon status of one or more ports. Each port is named by the
 * HostHandle and PhyPortHandle at one index, and its new state is the BeaconStatus at that index.
 * ProcessRecord picks the route. A CimSession array invokes UpdateAdapterBeaconStatus on the
 * matching MiviBexFC_Port_Operations instance in each session. A ComputerName array sends REST PUT
 * requests after checking the credential, the address and the handles. With neither, each pair
 * goes through its own localhost CIM session. Every route checks the lengths of the arrays it uses
 * before any call and writes a ReturnValue and ResultMessage back.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Linq;
using System.Collections.ObjectModel;

using Microsoft.Management.Infrastructure;

namespace GarsaRel
{
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsData.Update, "MRVLFCPortBeaconStatus")]
    [OutputType(typeof(QuavatraMiviBexPortUpdateBeaconStatus))]
    public class QuavatraMiviBexCmdletsPortUpdateBeaconStatus : PSCmdlet
    {
        /// <summary>
        /// Parallel to phyPortHandle and beaconStatus, with index i of each describing one update.
        /// </summary>
        private uint[] hostHandle;  //Adapter Host Handle
        private ulong[] phyPortHandle;   //Adapter Physical Port Handle
        /// <summary>
        /// Entry i is the state requested for the pair at index i.
        /// </summary>
        private EnumBeacon[] beaconStatus;  //New Beacon Status
        /// <summary>
        /// When non-null, ProcessRecord takes the remote CIM route regardless of ComputerName.
        /// </summary>
        private CimSession[] cimSession;  //represents CIM Session Specified
        private String[] computerName;//Represents the machine name where CIM Session is running
        /// <summary>
        /// Used for both REST calls on each computer. A null value stops the cmdlet before any
        /// request.
        /// </summary>
        private PSCredential credential;//represents the Credentials for REST Call
        /// <summary>
        /// Serves both as the CIM class whose instances are enumerated and as the name passed to
        /// the error records.
        /// </summary>
        private string className = "MiviBexFC_Port_Operations";
        private string operationName = "UpdateAdapterBeaconStatus";

        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt32[] HostHandle {
            get { return hostHandle; }
            set { hostHandle = value; }
        }

        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt64[] PhyPortHandle {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }

        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession {
            get { return cimSession; }
            set { cimSession = value; }
        }

        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public String[] ComputerName {
            get { return computerName; }
            set { computerName = value; }
        }

        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [Credential]
        public PSCredential Credential {
            get { return credential; } 
            set { credential = value; }
        }

        /// <summary>
        /// Has no parameter set and no position, so it belongs to every set and is bound by name or
        /// from the pipeline. Its length must match HostHandle on every route.
        /// </summary>
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public EnumBeacon[] BeaconStatus {
            get { return beaconStatus; }
            set { beaconStatus = value; }
        }

        /// <summary>
        /// Returns true as soon as any object returned by GET fcport/verifyhandles has ReturnCode
        /// 0. A null response, or no such object, gives false; pair (5,7) is checked with
        /// verifyhandles?HostHandle=5&amp;PhyPortHandle=7.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(String ComputerName, UInt32 hhdl, UInt64 phdl)
        {
            bool retVal = false;
            string _URI_ZALLERIA = "verifyhandles?HostHandle=" + hhdl + "&PhyPortHandle=" + phdl;
            WriteDebug(_URI_ZALLERIA.ToString());
            Collection<PSObject> _jsonres = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", _URI_ZALLERIA, "Get");
            if (_jsonres != null)
            {
                foreach (PSObject _obj in _jsonres)
                {
                    if (Convert.ToInt32(_obj.Properties["ReturnCode"].Value) == 0)
                    {
                        retVal = true;
                        break;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Writes one result per response object. No beacon state is read back here, only the
        /// return code and message.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, String ComputerName)
        {
            foreach (PSObject _obj in output)
            {
                WriteDebug(_obj.ToString());
                QuavatraMiviBexPortUpdateBeaconStatus _prop = new QuavatraMiviBexPortUpdateBeaconStatus();
                int _retCode = Convert.ToInt32(_obj.Properties["ReturnCode"].Value);
                // unchecked reinterprets a negative code instead of throwing, so -1 becomes
                // 4294967295.
                _prop.ReturnValue = unchecked((UInt32)_retCode);
                _prop.ResultMessage = Convert.ToString(_obj.Properties["ResultMessage"].Value);
                _prop.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(_prop);
            }
        }
        /// <summary>
        /// Remote CIM route: HostHandle, PhyPortHandle, CimSession and BeaconStatus must all be
        /// equally long. Sessions [A,B], pairs (1,10) and (2,20) and states [s0,s1] set s0 on A's
        /// port (1,10) and s1 on B's port (2,20).
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                string _message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord _error = Utils.TerminateExceptionInvalidArgumentCount(this.className, _message, this);
                ThrowTerminatingError(_error);
            }
            if (hostHandle.Count() != CimSession.Count())
            {
                string _message = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord _error = Utils.TerminateExceptionInvalidArgumentCount(this.className, _message, this);
                ThrowTerminatingError(_error);
            }
            if (hostHandle.Count() != beaconStatus.Count())
            {
                string _message = "Number of 'CimSession', 'HostHandle', 'PhyPortHandle' and 'BeaconStatus' arguments does not match";
                ErrorRecord _error = Utils.TerminateExceptionInvalidArgumentCount(this.className, _message, this);
                ThrowTerminatingError(_error);
            }

            for (UInt16 i = 0; i < hostHandle.Count(); i++)
            {
                // Fetches every instance of the class on that session and scans them on the
                // client. The first instance whose two handles equal the pair is used.
                IEnumerable<CimInstance> _qlgchba = CimSession[i].EnumerateInstances("root\\qlgcfc", this.className);

                CimInstance selectedObject = null;
                foreach (CimInstance cimInstance in _qlgchba)
                {
                    // Convert accepts any numeric property type, so the comparison holds however
                    // the provider boxes the handles.
                    uint localHHdl = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);
                    ulong localPPortHdl = Convert.ToUInt64(cimInstance.CimInstanceProperties["PhyPortHandle"].Value);

                    if ((localHHdl == this.hostHandle[i]) && (localPPortHdl == this.PhyPortHandle[i]))
                    {
                        selectedObject = cimInstance;
                        break;
                    }
                }

                var _mtdparms = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");

                // The requested state goes as its numeric value in an input argument named
                // BeaconStatus. The collection is built before the match check but used only when
                // an instance was found.
                _mtdparms.Add(CimMethodParameter.Create("BeaconStatus", (uint)beaconStatus[i], CimFlags.Parameter));
                WriteVerbose("Added CIM Method Paramters");
                if (selectedObject != null)
                {
                    CimMethodResult _res = CimSession[i].InvokeMethod("root\\qlgcfc", selectedObject, operationName, _mtdparms);
                    WriteVerbose("Done Invoke Method");

                    //Start: Return Output Screen
                    QuavatraMiviBexPortUpdateBeaconStatus _prop = new QuavatraMiviBexPortUpdateBeaconStatus();
                    // The result comes from the return value and the ResultMessage out parameter.
                    // PSComputerName records which session answered.
                    _prop.ReturnValue = Convert.ToUInt32(_res.ReturnValue.Value);
                    _prop.ResultMessage = Convert.ToString(_res.OutParameters["ResultMessage"].Value);
                    _prop.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(_prop);
                    //End: Return Output Screen
                }
                else
                {
                    // A terminating error stops the cmdlet, so later pairs are left unchanged.
                    string _message = "((HostHandle LIKE '" + hostHandle[i] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i] + "'))";
                    ErrorRecord _error = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), _message, this);
                    ThrowTerminatingError(_error);
                }
            }
        }

        /// <summary>
        /// Local path uses handle pair i and requested state i.
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 i)
        {
            // Each call opens its own localhost session, which the last two lines close and
            // dispose.
            CimSession cs = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> _qlgchba = cs.EnumerateInstances("root\\qlgcfc", this.className);
            CimInstance selectedObject = null;
            foreach (CimInstance cimInstance in _qlgchba)
            {
                // These are direct unboxing casts, so the properties must be boxed as exactly uint
                // and ulong, or an InvalidCastException is thrown.
                uint localHHdl = (uint)(cimInstance.CimInstanceProperties["HostHandle"].Value);
                ulong localPPortHdl = (ulong)(cimInstance.CimInstanceProperties["PhyPortHandle"].Value);

                // The scan does not stop at a match, so when several instances match, the last one
                // is used.
                if ((localHHdl == this.hostHandle[i]) && (localPPortHdl == this.PhyPortHandle[i]))
                {
                    selectedObject = cimInstance;
                }
            }

            CimMethodParametersCollection _mtdparms = new CimMethodParametersCollection();
            // Sends state i as a uint argument named BeaconStatus, just as the remote route does.
            _mtdparms.Add(CimMethodParameter.Create("BeaconStatus", (uint)(beaconStatus[i]), CimFlags.Parameter));
            WriteVerbose("Created CIM Method Paramters");

            WriteVerbose("Added CIM Method Paramters");
            if (selectedObject != null)
            {
                CimMethodResult _res = cs.InvokeMethod("root\\qlgcfc", selectedObject, operationName, _mtdparms);
                WriteVerbose("Done Invoke Method");
                //Start: Return Output Screen
                QuavatraMiviBexPortUpdateBeaconStatusLocal _prop = new QuavatraMiviBexPortUpdateBeaconStatusLocal();
                _prop.ReturnValue = Convert.ToUInt32(_res.ReturnValue.Value);
                _prop.ResultMessage = Convert.ToString(_res.OutParameters["ResultMessage"].Value);
                WriteObject(_prop);
                //End: Return Output Screen
            }
            else
            {
                string _message = "((HostHandle LIKE '" + hostHandle[i] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i] + "'))";
                ErrorRecord _error = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", _message, this);
                ThrowTerminatingError(_error);
            }
            cs.Close();
            cs.Dispose();
        }

        /// <summary>
        /// Runs once per pipeline record. A CimSession means remote CIM, otherwise a ComputerName
        /// means REST, otherwise the localhost is used. Only CimException is caught, so the
        /// terminating errors from the checks pass through.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    //For Launching REST Request
                    if (ComputerName != null)
                    {
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord _error = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(_error);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        // The REST checks run in order: handle arrays, then computer names, then
                        // states. The first mismatch ends the cmdlet.
                        if (this.hostHandle.Count() != this.phyPortHandle.Count())
                        {
                            string _message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord _error = Utils.TerminateExceptionInvalidArgumentCount(this.className, _message, this);
                            ThrowTerminatingError(_error);
                        }

                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string _message = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord _error = Utils.TerminateExceptionInvalidArgumentCount(this.className, _message, this);
                            ThrowTerminatingError(_error);
                        }

                        // REST also needs one BeaconStatus for each computer and pair.
                        if (hostHandle.Count() != beaconStatus.Count())
                        {
                            string _message = "Number of 'BeaconStatus', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord _error = Utils.TerminateExceptionInvalidArgumentCount(this.className, _message, this);
                            ThrowTerminatingError(_error);
                        }

                        // For each computer the address is checked, then the pair is verified on
                        // that server, and only then the update is sent. Any failed check ends the
                        // cmdlet before later computers are changed.
                        for (UInt16 i = 0; i < ComputerName.Count(); i++)
                        {
                            //Validate given input of ComputerName
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord _error = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_Operations", "ComputerName", this);
                                ThrowTerminatingError(_error);
                            }

                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]))
                            {
                                string _message = "((HostHandle LIKE '" + hostHandle[i] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i] + "'))";
                                ErrorRecord _error = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), _message, this);
                                ThrowTerminatingError(_error);
                            }

                            // The state travels as its integer value. Pair (5,7) with a state
                            // whose value is 2 gives
                            // beacon?HostHandle=5&PhyPortHandle=7&BeaconStatus=2, sent as a PUT
                            // under fcport.
                            string _URI_ZALLERIA = "beacon?HostHandle=" + hostHandle[i] + "&PhyPortHandle=" + phyPortHandle[i] + "&BeaconStatus=" + Convert.ToString((int)(this.beaconStatus[i]));
                            WriteDebug(_URI_ZALLERIA.ToString());
                            Collection<PSObject> _jsonres = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcport", _URI_ZALLERIA, "Put");
                            // A null response writes nothing for this computer, and the loop goes
                            // on.
                            if (_jsonres != null)
                            {
                                ParseRESTOutput(_jsonres, ComputerName[i]);
                            }
                        }
                    }
                    else //for local
                    {
                        // The local route needs only the handle arrays and the states to match in
                        // length, since all pairs go to this machine.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string _message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord _error = Utils.TerminateExceptionInvalidArgumentCount(this.className, _message, this);
                            ThrowTerminatingError(_error);
                        }
                        if (hostHandle.Count() != beaconStatus.Count())
                        {
                            string _message = "Number of 'BeaconStatus', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord _error = Utils.TerminateExceptionInvalidArgumentCount(this.className, _message, this);
                            ThrowTerminatingError(_error);
                        }
                        // ExecuteLocalCimsession reads the pair and the state at index i from the
                        // fields.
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
            catch (CimException e)
            {
                // The failure is written as a non-terminating error. It still ends this record's
                // loop, so later pairs are not updated.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, this.className));
            }
        }
    }

    /// <summary>
    /// Output of the remote CIM and REST routes. PSComputerName comes from the session or from the
    /// ComputerName entry.
    /// </summary>
    public class QuavatraMiviBexPortUpdateBeaconStatus
    {
        public string ResultMessage;
        public UInt32 ReturnValue;
        public string PSComputerName;
    }

    /// <summary>
    /// Output of the localhost route: the same fields without PSComputerName.
    /// </summary>
    public class QuavatraMiviBexPortUpdateBeaconStatusLocal
    {
        public string ResultMessage;
        public UInt32 ReturnValue;
    }
}
