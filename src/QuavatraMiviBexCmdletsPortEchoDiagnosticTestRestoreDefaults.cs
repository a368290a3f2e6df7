/*
 * A PowerShell cmdlet that calls the CIM method ResetToDefaultSettings on echo diagnostic test
 * instances, or sends a REST PUT, for each host and physical port handle pair. ProcessRecord picks
 * one of three paths: a supplied CimSession array drives ExecuteRemoteCimsession, a ComputerName
 * array drives the REST path, and with neither, ExecuteLocalCimsession runs against localhost.
 * HostHandle, PhyPortHandle and any session or address arrays are parallel, so index i of each
 * forms one request and their lengths must match. Each reply is written as a reply object, and a
 * CimException becomes a non-terminating error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Generic;

namespace GarsaRel
{
    /// <summary>
    /// CIM is the default set, so a call with neither CimSession nor ComputerName resolves here and
    /// takes the local path.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsCommon.Reset, "MRVLFCPortEchoDiagnosticTest")]
    [OutputType(typeof(QuavatraMiviBexPortCommonReply))]

    public class QuavatraMiviBexCmdletsPortEchoDiagnosticTestRestoreDefaults : PSCmdlet
    {
        /// <summary>
        /// Used as the CIM class to enumerate and as the target named in every error record.
        /// </summary>
        private string className = "MiviBexFC_Port_FCEcho_DiagTest";
        /// <summary>
        /// Invoked on the matched instance with an empty parameter collection.
        /// </summary>
        private string operationName = "ResetToDefaultSettings";
        /// <summary>
        /// Parallel to phyPortHandle: HostHandle[i] and PhyPortHandle[i] together identify one
        /// port.
        /// </summary>
        private uint[] hostHandle;
        [Parameter(Position = 0,
           ValueFromPipeline = true,
           ValueFromPipelineByPropertyName = true,
           Mandatory = true)]
        [ValidateNotNull]
        public uint[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }
        private ulong[] phyPortHandle;
        [Parameter(Position = 1,
                   ValueFromPipeline = true,
                   ValueFromPipelineByPropertyName = true,
                   Mandatory = true)]
        [ValidateNotNull]
        public ulong[] PhyPortHandle
        {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }
        /// <summary>
        /// When non-null, ProcessRecord takes the remote CIM path and session i serves handle pair
        /// i.
        /// </summary>
        private CimSession[] cimSession;
        [Parameter(Position = 2,
                   ValueFromPipeline = true,
                   ValueFromPipelineByPropertyName = true,
                   ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }

        /// <summary>
        /// When set, and no CimSession is given, the REST path runs, and entry i must pass
        /// Utils.ValidateIPAddress.
        /// </summary>
        private string[] computerName;
        [Parameter(Position = 3,
                   ValueFromPipeline = true,
                   ValueFromPipelineByPropertyName = true,
                   ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }

        /// <summary>
        /// Mandatory in the REST set and checked again for null in ProcessRecord before any
        /// request.
        /// </summary>
        private PSCredential credential;
        [Parameter(Position = 4,
                   ValueFromPipeline = true,
                   ValueFromPipelineByPropertyName = true,
                   Mandatory = true,
                   ParameterSetName = "REST")]
        [System.Management.Automation.Credential()]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }
        private void ValidateInputArguments()
        {
            // Only the lengths are compared. For example, two host handles and three port handles
            // end the cmdlet before any call is made.
            if (hostHandle.Count() != phyPortHandle.Count())
            {
                String message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                ThrowTerminatingError(errRecord);
            }
        }

        /// <summary>
        /// Returns true as soon as any returned object reports ReturnCode 0. A null result or no
        /// zero code gives false.
        /// </summary>
        private Boolean ValidateHandlesOnRESTServer(String ComputerName, uint hhdl, ulong phdl)
        {
            Boolean rtn = false;
            // Handles go in as decimal text, so host 5 and port 12 give
            // "verifyhandles?HostHandle=5&PhyPortHandle=12".
            String requestUri = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
            WriteDebug(requestUri.ToString());
            Collection<PSObject> outputResult;
            outputResult = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", requestUri, "Get");
            if (outputResult != null)
            {
                foreach (PSObject result in outputResult)
                {
                    // A ReturnCode of zero is taken as the server confirming the pair exists.
                    if (Convert.ToInt32(result.Properties["ReturnCode"].Value) == 0)
                    {
                        rtn = true;
                        break;
                    }
                }
            }
            return rtn;
        }

        /// <summary>
        /// Writes one reply per returned object and tags each with the server address, so output
        /// from several servers can be told apart.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, String ComputerName)
        {
            foreach (PSObject outputline in output)
            {
                WriteDebug("Created PhyPortHandles");
                QuavatraMiviBexPortCommonReply result = new QuavatraMiviBexPortCommonReply();
                int resultCode = Convert.ToInt32(outputline.Properties["ReturnCode"].Value);
                // The int is cast to uint in the default unchecked context, so a code of -1 would
                // appear as 4294967295.
                result.ReturnValue = (uint)resultCode;
                result.ResultMessage = Convert.ToString(outputline.Properties["ResultMessage"].Value);
                result.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(result);
            }
        }
        /// <summary>
        /// Session count is checked against host handles first, then host handles against port
        /// handles, so any mismatch stops the cmdlet before the first enumeration.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if (hostHandle.Count() != cimSession.Count())
            {
                String message = "Number of 'CimSesion'and  'HostHandle' arguments does not match";
                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                ThrowTerminatingError(errRecord);
            }
            ValidateInputArguments();
            for (ushort iloop = 0; iloop < hostHandle.Count(); ++iloop)
            {
                // Lists every instance of the class in root\qlgcfc on session i. The loop below
                // keeps the first one whose two handles both match.
                IEnumerable<CimInstance> namedInstanceEnumeration = CimSession[iloop].EnumerateInstances("root\\qlgcfc", className);
                CimInstance matchFoundObj = null;
                foreach (CimInstance namedInstance in namedInstanceEnumeration)
                {
                    CimKeyedCollection<CimProperty> instanceProperties = namedInstance.CimInstanceProperties;
                    UInt32 inputHhdl = Convert.ToUInt32(instanceProperties["HostHandle"].Value);
                    UInt64 inputPhdl = Convert.ToUInt64(instanceProperties["PhyPortHandle"].Value);
                    if ((inputHhdl == HostHandle[iloop]) && (inputPhdl == PhyPortHandle[iloop]))
                    {
                        matchFoundObj = namedInstance;
                        break;
                    }
                }

                // ResetToDefaultSettings takes no input arguments here, so the collection stays
                // empty.
                CimMethodParametersCollection inputParams = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");
                // Without a match, ThrowTerminatingError ends the cmdlet, and pairs at later
                // indices are not processed.
                if (matchFoundObj != null)
                {
                    CimMethodResult result = CimSession[iloop].InvokeMethod("root\\qlgcfc", matchFoundObj, operationName, inputParams);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexPortCommonReply output = new QuavatraMiviBexPortCommonReply();
                    // The status comes from the method's return value and the text from its
                    // ResultMessage out parameter.
                    output.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    output.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    output.PSComputerName = Convert.ToString(CimSession[iloop].ComputerName);
                    WriteObject(output);
                }
                else
                {
                    // The filter is only text for the error message. For example, it reads
                    // "((HostHandle LIKE '5')) AND ((PhyPortHandle LIKE '12'))".
                    String filter = "((HostHandle LIKE '" + HostHandle[iloop].ToString() + "')) AND ((PhyPortHandle LIKE '" + PhyPortHandle[iloop].ToString() + "'))";
                    ErrorRecord errRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[iloop].ComputerName), filter, this);
                    ThrowTerminatingError(errRecord);
                }
            }
        }

        /// <summary>
        /// Uses the HostHandle and PhyPortHandle at index iloop on the local machine; the caller
        /// runs ValidateInputArguments first.
        /// </summary>
        private void ExecuteLocalCimsession(ushort iloop)
        {
            // A new localhost session is created for each index and closed after its result is
            // written.
            CimSession qtobjCimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");

            IEnumerable<CimInstance> namedInstanceEnumeration = qtobjCimSession.EnumerateInstances("root\\qlgcfc", className);
            CimInstance matchFoundObj = null;
            foreach (CimInstance namedInstance in namedInstanceEnumeration)
            {
                CimKeyedCollection<CimProperty> instanceProperties = namedInstance.CimInstanceProperties;
                // These are unboxing casts, unlike the Convert calls on the remote path, so the
                // values must be boxed exactly as UInt32 and UInt64 or an InvalidCastException is
                // thrown.
                UInt32 inputHhdl = (UInt32)(instanceProperties["HostHandle"].Value);
                UInt64 inputPhdl = (UInt64)(instanceProperties["PhyPortHandle"].Value);
                // There is no break, so if several instances match, the last one enumerated is
                // used.
                if ((inputHhdl == HostHandle[iloop]) && (inputPhdl == PhyPortHandle[iloop]))
                {
                    matchFoundObj = namedInstance;
                }
            }
            CimMethodParametersCollection inputParams = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");
            if (matchFoundObj != null)
            {
                CimMethodResult result = qtobjCimSession.InvokeMethod("root\\qlgcfc", matchFoundObj, operationName, inputParams);
                WriteVerbose("Done Invoke Method");
                // The local reply type gets no computer name, since the target is always
                // localhost.
                QuavatraMiviBexPortCommonReplyLocal output = new QuavatraMiviBexPortCommonReplyLocal();
                output.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                output.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                WriteObject(output);
            }
            else
            {
                String filter = "((HostHandle LIKE '" + HostHandle[iloop].ToString() + "')) AND ((PhyPortHandle LIKE '" + PhyPortHandle[iloop].ToString() + "'))";
                ErrorRecord errRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", filter, this);
                ThrowTerminatingError(errRecord);
            }
            // The session is released only after the method result has been written.
            qtobjCimSession.Close();
            qtobjCimSession.Dispose();
        }

        /// <summary>
        /// May run once per pipeline input. The order of checks (CimSession, then ComputerName)
        /// decides which path is taken.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                // A supplied CimSession wins even if ComputerName is also bound.
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Guards the REST path against a missing Credential before any address is
                        // used.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord errRecord = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        // Host and port counts are checked before the ComputerName count, so a
                        // host/port mismatch is reported first.
                        ValidateInputArguments();
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            String message = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                            ThrowTerminatingError(errRecord);
                        }
                        for (ushort iloop = 0; iloop < ComputerName.Count(); ++iloop)
                        {
                            // Each address is validated inside the loop, so requests for earlier
                            // indices may already have been sent before an invalid later address
                            // stops the run.
                            if (!Utils.ValidateIPAddress(ComputerName[iloop]))
                            {
                                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(errRecord);
                            }
                            
                            // The GET verification must succeed before the PUT. Otherwise a
                            // terminating error naming the server and the handle pair is raised.
                            if (!ValidateHandlesOnRESTServer(ComputerName[iloop], hostHandle[iloop], phyPortHandle[iloop]))
                            {
                                String filter = "((HostHandle LIKE '" + hostHandle[iloop].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[iloop].ToString() + "'))";
                                ErrorRecord errRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[iloop]), filter, this);
                                ThrowTerminatingError(errRecord);
                            }
                            // The PUT goes to the portechodiagtest endpoint under the fcport
                            // resource with the same handle query.
                            String requestUri = "portechodiagtest?HostHandle=" + hostHandle[iloop].ToString() + "&PhyPortHandle=" + phyPortHandle[iloop].ToString();
                            WriteDebug(requestUri.ToString());
                            Collection<PSObject> outputResult = Utils.ExecuteRESTMethod(ComputerName[iloop], credential, "fcport", requestUri, "Put");
                            // A null REST result writes nothing for this index, and the loop goes
                            // on to the next address.
                            if (outputResult != null)
                            {
                                ParseRESTOutput(outputResult, ComputerName[iloop]);
                            }
                        }
                    }
                    else
                    {
                        // The local path only needs host and port counts to match, since every
                        // pair targets the same machine.
                        ValidateInputArguments();
                        for (ushort iloop = 0; iloop < hostHandle.Count(); ++iloop)
                        {
                            ExecuteLocalCimsession(iloop);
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
                // CIM failures become a non-terminating error tied to the class name, so
                // PowerShell error handling sees them.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }
}
