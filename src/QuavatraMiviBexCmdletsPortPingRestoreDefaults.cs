/*
 * Runs the ResetToDefaultSettings operation on instances of the MiviBexFC_Port_FCPing_DiagTest CIM
 * class, or on the portpingdiagtest REST resource, for each HostHandle/PhyPortHandle pair.
 * ProcessRecord picks the route. Bound CimSession objects go to ExecuteRemoteCimsession, a
 * ComputerName list goes through Utils REST calls with the credential, and with neither the
 * command uses one localhost session per pair. Every array is read by index, so position i in each
 * array names one target and all counts must match. Each CIM path writes one reply per pair and
 * the REST path one per returned object. A mismatch or a missing instance stops the whole command.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using System.Collections.ObjectModel;
using System.Linq;

namespace GarsaRel
{
    /// <summary>
    /// Exposed as Reset-MRVLFCPortPingDiagnosticTest. The CIM set is the default, which lets a call
    /// with only the two handle arrays take the localhost path.
    /// </summary>
    [Cmdlet(VerbsCommon.Reset, "MRVLFCPortPingDiagnosticTest", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexPortCommonReply))]
    public class QuavatraMiviBexCmdletsPortPingRestoreDefaults : PSCmdlet
    {
        /// <summary>
        /// Entry i is paired with PhyPortHandle[i]. ValidateNotNull stops a null array at binding
        /// time.
        /// </summary>
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public UInt32[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }
        /// <summary>
        /// Its element count must equal HostHandle's. ValidateInputArguments enforces this in every
        /// path before any reset call.
        /// </summary>
        [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public UInt64[] PhyPortHandle
        {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }
        /// <summary>
        /// Only in the CIM set, so it excludes ComputerName. Session i handles pair i, so the
        /// lengths must agree.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }
        /// <summary>
        /// REST set only. Each address must pass Utils.ValidateIPAddress and matches the handles at
        /// the same index.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }
        /// <summary>
        /// Required whenever the REST set is used. The same credential goes with every verify and
        /// reset request.
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST", Mandatory = true)]
        [Credential()]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }
        /// <summary>
        /// Class enumerated in root\qlgcfc. It also names the target in most error records raised
        /// here.
        /// </summary>
        string className = "MiviBexFC_Port_FCPing_DiagTest";
        /// <summary>
        /// Method invoked on the found instance, always with no input arguments.
        /// </summary>
        string operationName = "ResetToDefaultSettings";
        UInt32[] hostHandle;
        UInt64[] phyPortHandle;
        CimSession[] cimSession;
        string[] computerName;
        PSCredential credential;
        /// <summary>
        /// Compares only the two array lengths. Three host handles with one port handle, for
        /// example, end the command before any reset.
        /// </summary>
        private void ValidateInputArguments()
        {
            if (hostHandle.Count() != phyPortHandle.Count())
            {
                string message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                ThrowTerminatingError(errorRecord);
            }
        }
        /// <summary>
        /// Sends a GET to fcport with resource
        /// verifyhandles?HostHandle=&lt;hhdl&gt;&amp;PhyPortHandle=&lt;phdl&gt;, so a pair of 3 and
        /// 9 gives verifyhandles?HostHandle=3&amp;PhyPortHandle=9. True means at least one returned
        /// object has ReturnCode 0. A null result, an empty result or only non-zero codes give
        /// false.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName, UInt32 hhdl, UInt64 phdl)
        {
            bool ret = false;
            string restAPIResource = "verifyhandles?" + "HostHandle=" + hhdl.ToString() + "&" + "PhyPortHandle=" + phdl.ToString();
            WriteDebug(restAPIResource.ToString());
            Collection<PSObject> restApiOutput = Utils.ExecuteRESTMethod(ComputerName,
                                        credential,
                                        "fcport",
                                        restAPIResource,
                                        "Get");
            if (restApiOutput != null)
            {
                foreach (PSObject pso in restApiOutput)
                {
                    int retcode = Convert.ToInt32(((pso.Properties["ReturnCode"]).Value));
                    if (retcode == 0)
                    {
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Writes one reply per object the REST PUT returned, each stamped with the computer name
        /// passed in. No objects means no output.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            foreach (PSObject pso in output)
            {
                WriteDebug("Created PhyPortHandles");
                QuavatraMiviBexPortCommonReply cmdletOut = new QuavatraMiviBexPortCommonReply();
                int retcode = Convert.ToInt32(((pso.Properties["ReturnCode"]).Value));
                // Casting the signed ReturnCode to UInt32 is unchecked by default in C#, so -2
                // appears as 4294967294.
                cmdletOut.ReturnValue = (UInt32)retcode;
                cmdletOut.ResultMessage = Convert.ToString((pso.Properties["ResultMessage"]).Value);
                cmdletOut.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(cmdletOut);
            }
        }
        /// <summary>
        /// CimSession path. The session count is checked before the handle counts, then each index
        /// is processed in turn. Instances of the class are enumerated on session i, the first one
        /// whose two handles equal the requested values is chosen, and the reset is invoked on it.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if (hostHandle.Count() != cimSession.Count())
            {
                string message = "Number of 'CimSesion'and  'HostHandle' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                // ThrowTerminatingError does not return, so the loop below is never entered on a
                // mismatch.
                ThrowTerminatingError(errorRecord);
            }
            ValidateInputArguments();
            // If a pair is not found, the command ends there, after earlier pairs were already
            // reset and reported.
            for (UInt16 index = 0; index < hostHandle.Count(); index++)
            {
                var instances = CimSession[index].EnumerateInstances("root\\qlgcfc", className);
                CimInstance cimObject = null;
                foreach (CimInstance item in instances)
                {
                    // Convert tolerates whichever numeric type the provider uses for these
                    // properties, provided the value fits.
                    UInt32 hhandle = Convert.ToUInt32(item.CimInstanceProperties["HostHandle"].Value);
                    UInt64 phandle = Convert.ToUInt64(item.CimInstanceProperties["PhyPortHandle"].Value);
                    if ((hhandle == HostHandle[index]) && (phandle == PhyPortHandle[index]))
                    {
                        cimObject = item;
                        break;
                    }
                }
                // Nothing is added to this collection, so the method receives no inputs.
                var methodParameters = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");
                if (cimObject != null)
                {
                    CimMethodResult result = CimSession[index].InvokeMethod("root\\qlgcfc",
                                                                        cimObject,
                                                                        operationName,
                                                                        methodParameters);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexPortCommonReply cmdletOut = new QuavatraMiviBexPortCommonReply();
                    cmdletOut.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    cmdletOut.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    // Taken from the session, so each reply carries the name of the remote system
                    // that ran the reset.
                    cmdletOut.PSComputerName = Convert.ToString(CimSession[index].ComputerName);
                    WriteObject(cmdletOut);
                }
                else
                {
                    // Key text for the error; for 3 and 9 it is ((HostHandle LIKE '3')) AND
                    // ((PhyPortHandle LIKE '9')).
                    string keys = "((HostHandle LIKE '" + hostHandle[index].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[index].ToString() + "'))";
                    ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[index].ComputerName), keys, this);
                    ThrowTerminatingError(errorRecord);
                }
            }
        }

        /// <summary>
        /// Used when neither CimSession nor ComputerName is given. Handles the pair at position index.
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 index)
        {
            // A new localhost session is created for this single pair. Since ProcessRecord calls
            // this per index, no session is shared between pairs.
            CimSession localSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            var instances = localSession.EnumerateInstances("root\\qlgcfc", className);
            CimInstance cimObject = null;
            // The loop does not break on a match and keeps scanning, so the last matching instance
            // is the one kept.
            foreach (CimInstance item in instances)
            {
                // These are unboxing casts, which need the values boxed as exactly UInt32 and
                // UInt64, unlike the Convert calls used remotely.
                UInt32 hhandle = (UInt32)item.CimInstanceProperties["HostHandle"].Value;
                UInt64 phandle = (UInt64)item.CimInstanceProperties["PhyPortHandle"].Value;
                if ((hhandle == HostHandle[index]) && (phandle == PhyPortHandle[index]))
                {
                    cimObject = item;
                }
            }
            var methodParameters = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");
            if (cimObject != null)
            {
                CimMethodResult result = localSession.InvokeMethod("root\\qlgcfc",
                                                                    cimObject,
                                                                    operationName,
                                                                    methodParameters);
                WriteVerbose("Done Invoke Method");
                // The local reply type has no PSComputerName, since the target is always this
                // machine.
                QuavatraMiviBexPortCommonReplyLocal cmdletOut = new QuavatraMiviBexPortCommonReplyLocal();
                cmdletOut.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                cmdletOut.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                WriteObject(cmdletOut);
            }
            else
            {
                // Same key text as the remote path, with localhost named as the computer.
                string keys = "((HostHandle LIKE '" + hostHandle[index].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[index].ToString() + "'))";
                ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", keys, this);
                ThrowTerminatingError(errorRecord);
            }
            // Only the success branch gets here, because the else branch throws before reaching
            // these calls.
            localSession.Close();
            localSession.Dispose();
        }
        /// <summary>
        /// Tests CimSession first, then ComputerName, and otherwise uses localhost. Only
        /// CimException is caught here; terminating errors from the checks propagate as thrown.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // A missing credential with ComputerName ends the command with a
                        // parameter-not-found error.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord errorRecord = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(errorRecord);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        // The handle pairing is checked before the ComputerName count, so that
                        // error wins when both counts are off.
                        ValidateInputArguments();
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string message = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                            ThrowTerminatingError(errorRecord);
                        }
                        // Per computer: check the address, confirm the pair with a GET, then reset
                        // with a PUT. A failure at one computer ends the command after earlier
                        // computers were already reset.
                        for (UInt16 i = 0; i < ComputerName.Count(); i++)
                        {
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(errorRecord);
                            }
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]))
                            {
                                string keys = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                                ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), keys, this);
                                ThrowTerminatingError(errorRecord);
                            }
                            // For host 3 and port 9 this gives
                            // portpingdiagtest?HostHandle=3&PhyPortHandle=9, sent as a PUT under
                            // fcport.
                            string restAPIResource = "portpingdiagtest?" + "HostHandle=" + hostHandle[i].ToString() + "&" + "PhyPortHandle=" + phyPortHandle[i].ToString();
                            WriteDebug(restAPIResource.ToString());
                            Collection<PSObject> restApiOutput = Utils.ExecuteRESTMethod(ComputerName[i],
                                                        credential,
                                                        "fcport",
                                                        restAPIResource,
                                                        "Put");
                            // When the PUT returns null, nothing is written for this computer and
                            // the loop moves on.
                            if (restApiOutput != null)
                            {
                                ParseRESTOutput(restApiOutput, ComputerName[i]);
                            }
                        }
                    }
                    else
                    {
                        // With neither CimSession nor ComputerName, the pairing is checked and
                        // each pair runs through its own localhost session.
                        ValidateInputArguments();
                        for (UInt16 index = 0; index < hostHandle.Count(); index++)
                        {
                            ExecuteLocalCimsession(index);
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
                // Any CIM failure is reported as a non-terminating error. Processing of this
                // record stops, so later pairs are skipped.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }
}
