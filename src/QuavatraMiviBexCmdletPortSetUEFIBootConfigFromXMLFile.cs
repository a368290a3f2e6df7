/*
 * Applies UEFI boot configuration read from XML files to one or more ports by one of three paths
 * chosen in ProcessRecord: REST calls to ComputerName with Credential, CIM sessions supplied by
 * the caller, or a fresh CIM session to localhost. All per-port arrays are indexed together, so
 * position i of HostHandle, PhyPortHandle, UEFIConfigXMLFile and, where used, CimSession or
 * ComputerName forms one request. The CIM paths find the instance matching both handles and invoke
 * SetUEFIBootConfig on it with the file name. The REST path first confirms the handles with a GET
 * and then sends a PUT. Each outcome goes to the pipeline as an object carrying the return value
 * and result message.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using Microsoft.Management.Infrastructure;
using System.Collections.Generic;
using System.IO;
using System.Runtime;

namespace GarsaRel
{
    /// <summary>
    /// With neither CimSession nor ComputerName bound, the default CIM set applies and CimSession
    /// stays null, which leads ProcessRecord to the localhost path.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsCommon.Set, "MRVLFCUEFIBootConfigFromXMLFile")]
    [OutputType(typeof(QuavatraMiviBexPortOperation))]
    public class QuavatraMiviBexCmdletPortSetUEFIBootConfigFromXMLFile : PSCmdlet
    {
        /// <summary>
        /// The execution methods use this field directly; its length is the reference count the
        /// other per-port arrays must equal.
        /// </summary>
        private uint[] hostHandle;
        /// <summary>
        /// Present in all parameter sets and accepted from the pipeline, so each input record runs
        /// ProcessRecord again over the full array.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt32[] HostHandle
        {
            set
            {
                hostHandle = value;
            }
            get { return hostHandle; }
        }

        private ulong[] phyPortHandle;
        /// <summary>
        /// Matched together with HostHandle at the same index; an instance is chosen only when both
        /// of its handles equal this pair.
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt64[] PhyPortHandle
        {
            set
            {
                phyPortHandle = value;
            }
            get { return phyPortHandle; }
        }

        private CimSession[] cimSession;
        /// <summary>
        /// CIM set only; entry i is the session queried and invoked for handle pair i, so its
        /// length must equal HostHandle's.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            set
            {
                cimSession = value;
            }
            get { return cimSession; }
        }

        private String[] computerName;
        /// <summary>
        /// REST set only; every entry is checked with Utils.ValidateIPAddress and sent requests for
        /// the handles at the same index.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public String[] ComputerName
        {
            set
            {
                computerName = value;
            }
            get { return computerName; }
        }

        private PSCredential credential;
        /// <summary>
        /// Required in the REST set and reused for each REST request, both the verification and the
        /// configuration call.
        /// </summary>
        [Credential]
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        public PSCredential Credential
        {
            set
            {
                credential = value;
            }
            get { return credential; }
        }


        /// <summary>
        /// Indexed in step with the handles, so it must have one entry per handle pair.
        /// </summary>
        private string[] uefiConfigXMLFile;
        [Parameter(Position = 5, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public String[] UEFIConfigXMLFile
        {
            set
            {
                uefiConfigXMLFile = value;
            }
            get { return uefiConfigXMLFile; }
        }

        /// <summary>
        /// Confirms the pair on the REST server with a GET on fcport verifyhandles. The result
        /// becomes true once any reply object reports ReturnCode 0, so a null reply, an empty one,
        /// or only non-zero codes give false. With hhdl 5 and phdl 12 the path is
        /// verifyhandles?HostHandle=5&amp;PhyPortHandle=12.
        /// </summary>
        bool ValidateHandlesOnRESTServer(string ComputerName, uint hhdl, ulong phdl)
        {
            bool verified = false;

            var url = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
            WriteDebug(url.ToString());
            var psObjects = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", url, "Get");

            if (psObjects != null)
            {
                foreach (var psObject in psObjects)
                    if (Convert.ToInt32(psObject.Properties["ReturnCode"].Value) == 0)
                    {

                        verified = true;
                        break;
                    }
            }
            return verified;
        }

        /// <summary>
        /// Writes one result per object in the REST reply, so a multi-object reply yields several
        /// results. ReturnCode is converted to int and then cast to UInt32, and the computer name
        /// comes from the caller's argument rather than the reply.
        /// </summary>
        private void ParseRESTOutput(
            Collection<PSObject> output, string ComputerName)
        {
            foreach (PSObject psObject in output)
            {
                WriteDebug(psObject.ToString());
                var result = new QuavatraMiviBexPortOperation();
                int pos = Convert.ToInt32(psObject.Properties["ReturnCode"].Value);
                result.ReturnValue = (UInt32)pos;
                result.ResultMessage = Convert.ToString(
                    psObject.Properties["ResultMessage"].Value);
                result.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(result);
            }
        }

        /// <summary>
        /// The same CIM class as the save cmdlet, paired with SetUEFIBootConfig as the method
        /// invoked on the matched instance.
        /// </summary>
        private string className = "MiviBexFC_Port_UEFIBootConfig";
        private string operationName = "SetUEFIBootConfig";

        /// <summary>
        /// Serves the CIM parameter set. Once the lengths of handles, sessions and file names
        /// agree, each index is handled in turn, so ports at earlier indices may already be
        /// reconfigured when a later index stops the cmdlet.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            // ThrowTerminatingError throws, so a mismatch ends the cmdlet before any session is
            // used.
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                string errorMsg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className,
                    errorMsg, this);
                ThrowTerminatingError(err);
            }

            if (hostHandle.Count() != CimSession.Count())
            {
                string errorMsg = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className,
                    errorMsg, this);
                ThrowTerminatingError(err);
            }

            if (hostHandle.Count() != uefiConfigXMLFile.Count())
            {
                string errorMsg = "Number of 'UEFIConfigXMLFile', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className,
                    errorMsg, this);
                ThrowTerminatingError(err);
            }


            // Instances are enumerated per index on that index's session, so the same session may
            // appear at several indices with different handles.
            for (UInt16  ndx = 0; ndx < hostHandle.Count(); ndx++)
            {
                IEnumerable<CimInstance> enumeratedInstances = CimSession[ndx].EnumerateInstances("root\\qlgcfc", className);
                CimInstance adapterObject = null;
                // Takes the first instance whose handles equal the requested pair; Convert
                // tolerates any numeric CIM type for both properties.
                foreach (CimInstance eI in enumeratedInstances)
                {
                    UInt32 tmpHhdl = Convert.ToUInt32(eI.CimInstanceProperties["HostHandle"].Value);
                    UInt64 tmpPhdl = Convert.ToUInt64(eI.CimInstanceProperties["PhyPortHandle"].Value);

                    if (tmpHhdl == HostHandle[ndx] && tmpPhdl == PhyPortHandle[ndx])
                    {
                        adapterObject = eI;
                        break;
                    }
                }

                // The caller's file name becomes the only input parameter of SetUEFIBootConfig and
                // is passed without change.
                CimMethodParametersCollection methodParameters = new CimMethodParametersCollection();
                methodParameters.Add(CimMethodParameter.Create("UEFIConfigXMLFile", uefiConfigXMLFile[ndx], CimFlags.In));
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");
                if (adapterObject != null)
                {
                    CimMethodResult methodResult
                        = CimSession[ndx].InvokeMethod("root\\qlgcfc", adapterObject, operationName, methodParameters);
                    WriteVerbose("Done Invoke Method");

                    QuavatraMiviBexPortOperation operationOutput = new QuavatraMiviBexPortOperation();
                    // The return value and ResultMessage are passed through as given, so a
                    // non-zero return still appears as an ordinary output object and not as an
                    // error.
                    operationOutput.ReturnValue = Convert.ToUInt32(methodResult.ReturnValue.Value);
                    operationOutput.ResultMessage = Convert.ToString(methodResult.OutParameters["ResultMessage"].Value);
                    operationOutput.PSComputerName = Convert.ToString(CimSession[ndx].ComputerName); ;
                    WriteObject(operationOutput);
                }
                else
                {
                    // The LIKE text only describes the pair in the not-found error. For example,
                    // handles 2 and 20 yield ((HostHandle LIKE '2')) AND ((PhyPortHandle LIKE
                    // '20')).
                    string selectClauseString = "((" + "HostHandle" + " LIKE '" + hostHandle[ndx] + "'))"
                        + " AND ((" + "PhyPortHandle" + " LIKE '" + phyPortHandle[ndx] + "'))";
                    ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className,
                        Convert.ToString(CimSession[ndx].ComputerName), selectClauseString, this);
                    ThrowTerminatingError(err);
                }
            }
        }

        /// <summary>
        /// Local-machine path; index ndx of each array is used.
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 ndx)
        {
            // Every call opens its own localhost session, so n handle pairs lead to n sessions and
            // n enumerations.
            CimSession session = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> enumeratedInstances = session.EnumerateInstances("root\\qlgcfc", className);

            CimInstance adapterObject = null;
            foreach (CimInstance eI in enumeratedInstances)
            {
                // These casts unbox directly and so require the properties to be exactly UInt32
                // and UInt64. Another type throws InvalidCastException, which the CimException
                // handler in ProcessRecord does not catch.
                UInt32 tmpHhdl = (UInt32)eI.CimInstanceProperties["HostHandle"].Value;
                UInt64 tmpPhdl = (UInt64)eI.CimInstanceProperties["PhyPortHandle"].Value;

                // Without a break, enumeration continues to the end, and when several instances
                // match, the last one wins.
                if (tmpHhdl == HostHandle[ndx] && tmpPhdl == PhyPortHandle[ndx])
                {
                    adapterObject = eI;
                }
            }

            CimMethodParametersCollection methodParameters = new CimMethodParametersCollection();

            methodParameters.Add(CimMethodParameter.Create("UEFIConfigXMLFile", uefiConfigXMLFile[ndx], CimFlags.In));
            WriteVerbose("Created CIM Method Paramters");

            WriteVerbose("Added CIM Method Paramters");
            if (adapterObject != null)
            {
                CimMethodResult methodResult = session.InvokeMethod("root\\qlgcfc", adapterObject, operationName, methodParameters);
                WriteVerbose("Done Invoke Method");

                // The local result type gets no PSComputerName, unlike the remote CIM and REST
                // results.
                QuavatraMiviBexPortOperationLocal operationOutput = new QuavatraMiviBexPortOperationLocal();
                operationOutput.ResultMessage = Convert.ToString(methodResult.OutParameters["ResultMessage"].Value);
                operationOutput.ReturnValue = Convert.ToUInt32(methodResult.ReturnValue.Value);
                WriteObject(operationOutput);
            }

            else
            {
                string selectClauseString = "((" + "HostHandle" + " LIKE '" + hostHandle[ndx] + "'))"
                    + " AND ((" + "PhyPortHandle" + " LIKE '" + phyPortHandle[ndx] + "'))";
                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className,
                    "localhost", selectClauseString, this);
                ThrowTerminatingError(err);
            }

            // Runs only after the method was invoked, since the not-found branch throws first.
            session.Close();
            session.Dispose();
        }

        /// <summary>
        /// Dispatch order: CimSession bound selects remote CIM, otherwise ComputerName bound
        /// selects REST, otherwise local CIM. Length checks are done inside each branch before any
        /// request.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Halts before any REST request when the credential is null, because each
                        // request uses it.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord err = Utils.TerminateExceptionParamertNotFound(className, "Credential", this);
                            ThrowTerminatingError(err);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        if (hostHandle.Count() != phyPortHandle.Count())
                        {
                            string errorMsg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className,
                                errorMsg, this);
                            ThrowTerminatingError(err);
                        }

                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string errorMsg = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className,
                                errorMsg, this);
                            ThrowTerminatingError(err);
                        }

                        if (hostHandle.Count() != uefiConfigXMLFile.Count())
                        {
                            string errorMsg = "Number of 'UEFIConfigXMLFile', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className,
                                errorMsg, this);
                            ThrowTerminatingError(err);
                        }

                        for (UInt16 ndx = 0; ndx < ComputerName.Count(); ndx++)
                        {
                            if(!Utils.ValidateIPAddress(ComputerName[ndx])) {
                               ErrorRecord err = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                               ThrowTerminatingError(err);
                            }

                            // The pair is confirmed on the same server before the configuration
                            // request, so an unknown pair ends the cmdlet with a not-found error
                            // and no PUT is sent.
                            if (!ValidateHandlesOnRESTServer(ComputerName[ndx], hostHandle[ndx], phyPortHandle[ndx]))
                            {
                                string selectClauseString = "((" + "HostHandle" + " LIKE '" + hostHandle[ndx] + "'))"
                                    + " AND ((" + "PhyPortHandle" + " LIKE '" + phyPortHandle[ndx] + "'))";
                                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[ndx]), selectClauseString, this);
                                ThrowTerminatingError(err);
                            }


                            var url = "uefibootconfigoperations?HostHandle=" + hostHandle[ndx].ToString() + "&PhyPortHandle=" + phyPortHandle[ndx].ToString() + "&FileName=" + uefiConfigXMLFile[ndx];
                            WriteDebug(url.ToString());
                            // Applying the configuration uses PUT on fcport, where the save cmdlet
                            // uses POST; a null reply produces no output for this index.
                            var psObjects = Utils.ExecuteRESTMethod(ComputerName[ndx], credential, "fcport", url, "Put");

                            if (psObjects != null)
                            {
                                ParseRESTOutput(psObjects, ComputerName[ndx]);
                            }
                        }
                    }
                    else
                    {
                        // No session or computer array exists on this path, so only the handle and
                        // file-name lengths are checked.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string errorMsg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className,
                                errorMsg, this);
                            ThrowTerminatingError(err);
                        }

                        if (hostHandle.Count() != uefiConfigXMLFile.Count())
                        {
                            string errorMsg = "Number of 'UEFIConfigXMLFile', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className,
                                errorMsg, this);
                            ThrowTerminatingError(err);
                        }

                        for (UInt16 ndx = 0; ndx < hostHandle.Count(); ndx++)
                        {
                            ExecuteLocalCimsession(ndx);
                        }
                    }
                }
                else
                {
                    ExecuteRemoteCimsession();
                }
            }
            catch (CimException cimException)
            {
                // Only a CimException raised by the CIM calls is caught and turned into a
                // non-terminating error. It still exits this record's loop, so remaining indices
                // are skipped, and the terminating errors from above are not caught here.
                WriteError(new ErrorRecord(cimException, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }
}
