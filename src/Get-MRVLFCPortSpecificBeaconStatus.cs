/*
 * Implements a cmdlet that reads the beacon status of one or more ports, each named by the
 * HostHandle and PhyPortHandle at the same index. ProcessRecord picks one of three routes. A
 * supplied CimSession array invokes GetAdapterBeaconStatus on the matching
 * MiviBexFC_Port_Operations instance in each session. A ComputerName array sends REST GET requests
 * after checking the credential, the address and the handles. With neither, each pair gets its own
 * localhost CIM session. Every route first requires its parallel arrays to be equally long and
 * writes result objects for each pair, and an unmatched pair ends the cmdlet with a terminating
 * error.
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
    [Cmdlet(VerbsCommon.Get, "MRVLFCPortBeaconStatus")]
    [OutputType(typeof(QuavatraMiviBexPortGetBeaconStatus))]
    public class QuavatraMiviBexCmdletsPortGetBeaconStatus : PSCmdlet
    {
        /// <summary>
        /// Parallel to phyPortHandle: entry i of both arrays together identifies one port, and
        /// every route pairs them by index.
        /// </summary>
        private UInt32[] hostHandle;  //Adapter Host Handle
        private UInt64[] phyPortHandle;   //Adapter Physical Port Handle
        /// <summary>
        /// When non-null, ProcessRecord takes the remote CIM route and never looks at ComputerName.
        /// </summary>
        private CimSession[] cimSession;  //represents CIM Session Specified
        private String[] computerName;//Represents the machine name where CIM Session is running
        /// <summary>
        /// Used for both REST calls on each computer, the handle check and the beacon request.
        /// ProcessRecord stops with an error before any request if it is null.
        /// </summary>
        private PSCredential credential;//represents the Credentials for REST Call
        /// <summary>
        /// Serves both as the CIM class whose instances are enumerated and as the name passed to
        /// the error records.
        /// </summary>
        private string className = "MiviBexFC_Port_Operations";
        private string operationName = "GetAdapterBeaconStatus";

        /// <summary>
        /// Belongs to every parameter set. Its length must equal PhyPortHandle's and, on the remote
        /// routes, the number of sessions or computer names.
        /// </summary>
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

        /// <summary>
        /// Lies in the CIM set, which is also the default set. Omitting both CimSession and
        /// ComputerName therefore still binds and leads to the localhost route.
        /// </summary>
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

        /// <summary>
        /// Mandatory only in the REST set, so PowerShell asks for it there. ProcessRecord still
        /// checks it for null.
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [Credential]
        public PSCredential Credential {
            get { return credential; } 
            set { credential = value; }
        }
        /// <summary>
        /// Asks the REST server whether the pair exists with GET fcport/verifyhandles; HostHandle 5
        /// and PhyPortHandle 7 give verifyhandles?HostHandle=5&amp;PhyPortHandle=7. Returns true as
        /// soon as any returned object has ReturnCode 0. A null response, or no such object, gives
        /// false.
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
        /// Turns each object of a REST response into one output object tagged with the given
        /// computer name, so a response with several objects writes several results.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, String ComputerName)
        {
            foreach (PSObject _obj in output)
            {
                WriteDebug(_obj.ToString());
                QuavatraMiviBexPortGetBeaconStatus _prop = new QuavatraMiviBexPortGetBeaconStatus();
                int _retCode = Convert.ToInt32(_obj.Properties["ReturnCode"].Value);
                // unchecked reinterprets a negative code's bits instead of throwing, so -1 becomes
                // 4294967295.
                _prop.ReturnValue = unchecked((UInt32)_retCode);
                _prop.ResultMessage = Convert.ToString(_obj.Properties["ResultMessage"].Value);
                // The number is cast to EnumBeacon as it is. Convert throws if the property cannot
                // be read as a UInt32.
                _prop.BeaconStatus = (EnumBeacon)Convert.ToUInt32(_obj.Properties["BeaconStatus"].Value);
                _prop.PSComputerName = Convert.ToString(ComputerName);

                WriteObject(_prop);
            }

        }

        /// <summary>
        /// Handles the CimSession route, where session i is asked for pair i. HostHandle [1,2],
        /// PhyPortHandle [10,20] and sessions [A,B] query A for (1,10) and B for (2,20). Length
        /// mismatches stop the cmdlet before any CIM call.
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
                string _message = "Number of 'CimSession', 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord _error = Utils.TerminateExceptionInvalidArgumentCount(this.className, _message, this);
                ThrowTerminatingError(_error);
            }

            for (UInt16 i = 0; i < hostHandle.Count(); i++)
            {
                // Fetches every instance of the class in root\qlgcfc and scans them on the client.
                // The first instance whose two handle properties equal the pair is used.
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

                // GetAdapterBeaconStatus is invoked with no input arguments, so the collection
                // stays empty.
                var _mtdparms = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");
                if (selectedObject != null)
                {
                    CimMethodResult _res = CimSession[i].InvokeMethod("root\\qlgcfc", selectedObject, operationName, _mtdparms);
                    WriteVerbose("Done Invoke Method");

                    //Start: Return Output Screen
                    QuavatraMiviBexPortGetBeaconStatus _prop = new QuavatraMiviBexPortGetBeaconStatus();
                    // The results come from the method's return value and its ResultMessage and
                    // BeaconStatus out parameters. PSComputerName records which session answered.
                    _prop.ReturnValue = Convert.ToUInt32(_res.ReturnValue.Value);
                    _prop.ResultMessage = Convert.ToString(_res.OutParameters["ResultMessage"].Value);
                    _prop.BeaconStatus = (EnumBeacon)Convert.ToUInt32(_res.OutParameters["BeaconStatus"].Value);
                    _prop.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(_prop);
                    //End: Return Output Screen
                }
                else
                {
                    // The text describes the unmatched pair in a filter-like form for the error
                    // record. The terminating error stops the cmdlet, so later pairs are not
                    // processed.
                    string _message = "((HostHandle LIKE '" + hostHandle[i] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i] + "'))";
                    ErrorRecord _error = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), _message, this);
                    ThrowTerminatingError(_error);
                }
            }
        }

        /// <summary>
        /// Local path: the handle pair at index i is used.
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
                // and ulong, or an InvalidCastException is thrown; the remote route uses Convert
                // instead.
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
            WriteVerbose("Created CIM Method Paramters");

            WriteVerbose("Added CIM Method Paramters");
            if (selectedObject != null)
            {
                CimMethodResult _res = cs.InvokeMethod("root\\qlgcfc", selectedObject, operationName, _mtdparms);
                WriteVerbose("Done Invoke Method");
                //Start: Return Output Screen
                QuavatraMiviBexPortGetBeaconStatusLocal _prop = new QuavatraMiviBexPortGetBeaconStatusLocal();
                _prop.ReturnValue = Convert.ToUInt32(_res.ReturnValue.Value);
                _prop.ResultMessage = Convert.ToString(_res.OutParameters["ResultMessage"].Value);
                _prop.BeaconStatus = (EnumBeacon)Convert.ToUInt32(_res.OutParameters["BeaconStatus"].Value);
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
        /// Runs once per pipeline record and chooses the route. A CimSession means remote CIM,
        /// otherwise a ComputerName means REST, otherwise the localhost is used. Only CimException
        /// is caught here, so terminating errors from the checks pass through.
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
                        // On the REST route HostHandle, PhyPortHandle and ComputerName must be
                        // equally long, because index i of each is used together.
                        if (this.hostHandle.Count() != this.phyPortHandle.Count())
                        {
                            string _message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord _error = Utils.TerminateExceptionInvalidArgumentCount(this.className, _message, this); ;
                            ThrowTerminatingError(_error);
                        }

                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string _message = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord _error = Utils.TerminateExceptionInvalidArgumentCount(this.className, _message, this);
                            ThrowTerminatingError(_error);
                        }

                        // For each computer the address is checked, then the pair is verified on
                        // that server, and only then the status is requested. Any failed check
                        // ends the cmdlet before later computers are reached.
                        for (UInt16 i = 0; i < ComputerName.Count(); i++)
                        {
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

                            // HostHandle 5 and PhyPortHandle 7 give the GET path
                            // beacon?HostHandle=5&PhyPortHandle=7 under the fcport resource.
                            string _URI_ZALLERIA = "beacon?HostHandle=" + hostHandle[i] + "&PhyPortHandle=" + phyPortHandle[i];
                            WriteDebug(_URI_ZALLERIA.ToString());
                            Collection<PSObject> _jsonres = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcport", _URI_ZALLERIA, "Get");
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
                        // Only the two handle arrays are compared here, because every pair goes to
                        // the same local machine.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string _message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord _error = Utils.TerminateExceptionInvalidArgumentCount(this.className, _message, this);
                            ThrowTerminatingError(_error);
                        }
                        // ExecuteLocalCimsession reads pair i from the fields, so the index is its
                        // only argument.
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
                // loop, so later pairs in the same call are skipped.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }

    /// <summary>
    /// Output of the remote CIM and REST routes. PSComputerName comes from the session or from the
    /// ComputerName entry.
    /// </summary>
    public class QuavatraMiviBexPortGetBeaconStatus
    {
        public EnumBeacon BeaconStatus;
        public string ResultMessage;
        public UInt32 ReturnValue;
        public string PSComputerName;
    }

    /// <summary>
    /// Output of the localhost route: the same fields without PSComputerName.
    /// </summary>
    public class QuavatraMiviBexPortGetBeaconStatusLocal
    {
        public EnumBeacon BeaconStatus;
        public string ResultMessage;
        public UInt32 ReturnValue;
    }
}
