/*
 * Implements a PowerShell Get cmdlet that reads the BBCR credit recovery status of Fibre Channel
 * ports, one result per HostHandle/PhyPortHandle pair, where the arrays are matched by index.
 * ProcessRecord picks one of three routes. With CimSession bound, ExecuteRemoteCimsession runs.
 * With neither CimSession nor ComputerName bound, ExecuteLocalCimsession runs once per pair
 * against localhost. Otherwise each computer name is validated, its handles are checked with
 * ValidateHandlesOnRESTServer, and its status is fetched over REST and written by ParseRESTOutput.
 * A count mismatch or a handle pair that cannot be found raises a terminating error, so pairs
 * after the failing one are not processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Microsoft.PowerShell.Cmdletization;
using Microsoft.Management.Infrastructure;
using System.IO;
using System.Collections.ObjectModel;
using System.Security;
using System.Collections;
using Microsoft.Management.Infrastructure.Options;

namespace GarsaRel
{
    /// <summary>
    /// Default parameter set is CIM. CimSession belongs only to CIM, while ComputerName and
    /// Credential belong only to REST; both handle parameters belong to every set.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "MRVLFCPortBBCRCreditRecoveryStatus", DefaultParameterSetName = "CIM"), OutputType(typeof(QuavatraMiviBexPortGetBBCR))]
    public class QuavatraMiviBexCmdletsPortGetBBCRStatus : PSCmdlet
    {
        /// <summary>
        /// HostHandle[u] is paired with PhyPortHandle[u] and, when bound, with CimSession[u] or
        /// ComputerName[u]. Each route checks that these counts are equal before it uses an index.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public UInt32[] HostHandle
        {
            get { return this.hostHandle; }
            set { this.hostHandle = value; }
        }
        private UInt32[] hostHandle;
        /// <summary>
        /// PhyPortHandle values are compared as 64-bit integers against the PhyPortHandle property
        /// of each enumerated instance.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public ulong[] PhyPortHandle
        {
            get { return this.phyPortHandle; }
            set { this.phyPortHandle = value; }
        }
        private UInt64[] phyPortHandle;
        /// <summary>
        /// When this is non-null, ProcessRecord sends all work to ExecuteRemoteCimsession, and
        /// ComputerName and Credential are not read.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return this.cimSession; }
            set { this.cimSession = value; }
        }
        private CimSession[] cimSession;
        /// <summary>
        /// Each entry must pass Utils.ValidateIPAddress before any REST request is sent to it.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public String[] ComputerName
        {
            get { return this.computerName; }
            set { this.computerName = value; }
        }
        private String[] computerName;
        /// <summary>
        /// The same credential is passed to every REST call, both the handle check and the status
        /// query, for every computer name.
        /// </summary>
        [Parameter(Position = 4, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [Credential()]
        public PSCredential Credential
        {
            get { return this.credential; }
            set { this.credential = value; }
        }
        private PSCredential credential;

        /// <summary>
        /// className serves two roles: it is the CIM class enumerated in root\qlgcfc, and it is the
        /// source name passed to most error records.
        /// </summary>
        [Parameter(Position = 5, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        private string className = "MiviBexFC_Port_Operations";
        /// <summary>
        /// CIM method invoked on the matched instance. It is called with an empty parameter
        /// collection.
        /// </summary>
        String operationName = "GetBBCrCreditRecoveryStatus";

        /// <summary>
        /// Sends a GET to the fcport resource with a verifyhandles query and returns true as soon
        /// as any returned object carries ReturnCode 0. A null response, or no zero code, yields
        /// false. Example: hhdl 3, phdl 17 give "verifyhandles?HostHandle=3&amp;PhyPortHandle=17".
        /// </summary>
        private bool ValidateHandlesOnRESTServer(String ComputerName, UInt32 hhdl, ulong phdl)
        {
            bool retVal = false;
            string queryInputs = "verifyhandles?HostHandle="
                    + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
            WriteDebug(queryInputs.ToString());
            Collection<PSObject> psObject = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", queryInputs, "Get");
            if (psObject != null)
            {
                foreach (PSObject psobject in psObject)
                {
                    // Convert.ToInt32 turns a null value into 0, so an object whose ReturnCode
                    // value is null also counts as a match.
                    if (Convert.ToInt32(psobject.Properties["ReturnCode"].Value) == 0)
                    {
                        retVal = true;
                        break;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Writes one result object per PSObject in the REST response, copying fields by property
        /// name. Null values become empty strings through Convert.ToString, or 0 through
        /// Convert.ToUInt32.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, String ComputerName)
        {
            foreach (PSObject psobject in output)
            {
                WriteDebug(psobject.ToString());

                QuavatraMiviBexPortGetBBCR resultObject = new QuavatraMiviBexPortGetBBCR();

                resultObject.BBCRRecoveryStatus = Convert.ToString(psobject.Properties["BBCRRecoveryStatus"].Value);
                resultObject.BBCRRecoveryConfigured = Convert.ToString(psobject.Properties["BBCRRecoveryConfigured"].Value);
                resultObject.BBCRRecoveryState = Convert.ToString(psobject.Properties["BBCRRecoveryState"].Value);
                resultObject.BBCRRecoveryNegotiated = Convert.ToString(psobject.Properties["BBCRRecoveryNegotiated"].Value);
                resultObject.BBCRRecoveryOfflineReason = Convert.ToString(psobject.Properties["BBCRRecoveryOfflineReason"].Value);
                // REST responses report the code as ReturnCode, and it is stored in ReturnValue to
                // match the CIM paths.
                resultObject.ReturnValue = Convert.ToUInt32(psobject.Properties["ReturnCode"].Value);
                resultObject.ResultMessage = Convert.ToString(psobject.Properties["ResultMessage"].Value);
                // The computer name comes from the caller's argument, not from the response.
                resultObject.PSComputerName = Convert.ToString(ComputerName);

                WriteObject(resultObject);
            }
        }

        /// <summary>
        /// For each index u, enumerates className instances on CimSession[u], takes the first
        /// instance whose handles match pair u, and invokes operationName on that same session. A
        /// missing instance ends the run with a terminating error, but results for earlier indices
        /// have already been written.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            // ThrowTerminatingError throws, so the loop never runs with unequal arrays. Example:
            // two handles, two ports and one session pass this check but fail the next one.
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                string ExceptionMessage = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord exceptionErrorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, ExceptionMessage, this);
                ThrowTerminatingError(exceptionErrorRecord);
            }

            if (hostHandle.Count() != CimSession.Count())
            {
                string ExceptionMessage = "Number of 'CimSession', 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord exceptionErrorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, ExceptionMessage, this);
                ThrowTerminatingError(exceptionErrorRecord);
            }

            for (ushort u = 0; u < hostHandle.Count(); u++)
            {
                IEnumerable<CimInstance> enumeratedInstances = CimSession[u].EnumerateInstances("root\\qlgcfc", className);
                CimInstance instance = null;
                foreach (CimInstance cimInstance in enumeratedInstances)
                {
                    // Convert is used so the comparison works whatever integer type the property
                    // value is boxed as.
                    UInt32 hhdl = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);
                    ulong phdl = Convert.ToUInt64(cimInstance.CimInstanceProperties["PhyPortHandle"].Value);

                    // The break keeps the first matching instance on this session.
                    if (hhdl == HostHandle[u] && phdl == PhyPortHandle[u])
                    {
                        instance = cimInstance;
                        break;
                    }
                }

                // The collection stays empty because the operation is invoked without input
                // parameters here.
                CimMethodParametersCollection parameters = new CimMethodParametersCollection();

                WriteVerbose("Created CIM Method Paramters");


                WriteVerbose("Added CIM Method Paramters");


                if (instance != null)
                {
                    // Invoked on the same session and namespace that produced the instance.
                    CimMethodResult result = CimSession[u].InvokeMethod("root\\qlgcfc", instance, operationName, parameters);

                    WriteVerbose("Done Invoke Method");

                    QuavatraMiviBexPortGetBBCR resultObject = new QuavatraMiviBexPortGetBBCR();

                    resultObject.BBCRRecoveryStatus = Convert.ToString(result.OutParameters["BBCRRecoveryStatus"].Value);
                    resultObject.BBCRRecoveryConfigured = Convert.ToString(result.OutParameters["BBCRRecoveryConfigured"].Value);
                    resultObject.BBCRRecoveryState = Convert.ToString(result.OutParameters["BBCRRecoveryState"].Value);
                    resultObject.BBCRRecoveryNegotiated = Convert.ToString(result.OutParameters["BBCRRecoveryNegotiated"].Value);
                    resultObject.BBCRRecoveryOfflineReason = Convert.ToString(result.OutParameters["BBCRRecoveryOfflineReason"].Value);
                    // The numeric status comes from the method's return value; the other fields
                    // come from out parameters.
                    resultObject.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    resultObject.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    // The result is tagged with the session's computer name, so output from
                    // several sessions can be told apart.
                    resultObject.PSComputerName = Convert.ToString(CimSession[u].ComputerName);

                    WriteObject(resultObject);
                }
                else
                {
                    // The error text records the pair that was searched for, written in the form
                    // of a filter expression.
                    string ExceptionMessage = "(" + "(HostHandle LIKE '" + hostHandle[u].ToString()
                    + "'))" + " AND " + "(" + "(PhyPortHandle LIKE '" + phyPortHandle[u].ToString() + "'))";

                    ErrorRecord exceptionErrorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[u].ComputerName), ExceptionMessage, this);
                    ThrowTerminatingError(exceptionErrorRecord);
                }
            }
        }

        /// <summary>
        /// Without sessions or computer names, this handles the u-th HostHandle and PhyPortHandle
        /// pair; it is called once per pair.
        /// </summary>
        private void ExecuteLocalCimsession(ushort u)
        {
            // A new localhost session is created on every call, so N pairs open N sessions one
            // after another.
            CimSession localSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");

            IEnumerable<CimInstance> enumeratedInstances = localSession.EnumerateInstances("root\\qlgcfc", className);
            CimInstance instance = null;
            foreach (CimInstance cimInstance in enumeratedInstances)
            {
                // These are direct unboxing casts, so they succeed only if the property is boxed
                // as exactly UInt32 and UInt64. Any other type throws InvalidCastException, which
                // the CimException handler does not catch.
                UInt32 hhdl = (UInt32)cimInstance.CimInstanceProperties["HostHandle"].Value;
                ulong phdl = (ulong)cimInstance.CimInstanceProperties["PhyPortHandle"].Value;

                // There is no break here: every instance is scanned, and if several match, the
                // last one wins.
                if (hhdl == HostHandle[u] && phdl == PhyPortHandle[u])
                {
                    instance = cimInstance;
                }
            }

            CimMethodParametersCollection parameters = new CimMethodParametersCollection();

            WriteVerbose("Created CIM Method Paramters");


            WriteVerbose("Added CIM Method Paramters");


            if (instance != null)
            {
                CimMethodResult result = localSession.InvokeMethod("root\\qlgcfc", instance, operationName, parameters);

                WriteVerbose("Done Invoke Method");

                // The local result type has no PSComputerName field, since the target is always
                // localhost.
                QuavatraMiviBexPortGetBBCRLocal resultObject = new QuavatraMiviBexPortGetBBCRLocal();

                resultObject.BBCRRecoveryStatus = Convert.ToString(result.OutParameters["BBCRRecoveryStatus"].Value);
                resultObject.BBCRRecoveryConfigured = Convert.ToString(result.OutParameters["BBCRRecoveryConfigured"].Value);
                resultObject.BBCRRecoveryState = Convert.ToString(result.OutParameters["BBCRRecoveryState"].Value);
                resultObject.BBCRRecoveryNegotiated = Convert.ToString(result.OutParameters["BBCRRecoveryNegotiated"].Value);
                resultObject.BBCRRecoveryOfflineReason = Convert.ToString(result.OutParameters["BBCRRecoveryOfflineReason"].Value);
                resultObject.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                resultObject.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);

                WriteObject(resultObject);

            }
            else
            {
                string ExceptionMessage = "(" + "(HostHandle LIKE '" + hostHandle[u].ToString()
                    + "'))" + " AND " + "(" + "(PhyPortHandle LIKE '" + phyPortHandle[u].ToString() + "'))";

                // The error names "localhost" as the computer, because no name was supplied.
                ErrorRecord exceptionErrorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", ExceptionMessage, this);
                ThrowTerminatingError(exceptionErrorRecord);
            }

            // Reached only after a result has been written; the error branch leaves the method
            // through ThrowTerminatingError.
            localSession.Close();
            localSession.Dispose();
        }

        /// <summary>
        /// Runs once per pipeline input, using the arrays bound at that moment. Routing precedence
        /// is CimSession first, then ComputerName, then the local machine.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName == null)
                    {
                        // The local route needs only the two handle arrays to have equal length.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string ExceptionMessage = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord exceptionErrorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, ExceptionMessage, this);
                            ThrowTerminatingError(exceptionErrorRecord);
                        }
                        for (ushort u = 0; u < hostHandle.Count(); u++)
                        {
                            ExecuteLocalCimsession(u);
                        }
                    }
                    else
                    {
                        // If no credential is bound, processing stops with a parameter-not-found
                        // error whose source is given as MiviBexFC_Adapter.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord exceptionErrorRecord = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(exceptionErrorRecord);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }

                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string ExceptionMessage = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord exceptionErrorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, ExceptionMessage, this);
                            ThrowTerminatingError(exceptionErrorRecord);
                        }

                        // Each ComputerName[u] is paired with handle pair u, so all three arrays
                        // must have the same length.
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string ExceptionMessage = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord exceptionErrorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, ExceptionMessage, this);
                            ThrowTerminatingError(exceptionErrorRecord);
                        }

                        for (ushort u = 0; u < ComputerName.Count(); u++)
                        {
                            // An invalid address stops the whole record. Computers at earlier
                            // indices have already produced their output.
                            if (!Utils.ValidateIPAddress(ComputerName[u]))
                            {
                                ErrorRecord exceptionErrorRecord = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_Operations", "ComputerName", this);
                                ThrowTerminatingError(exceptionErrorRecord);
                            }

                            // The handle pair must be verified on that server before the status
                            // query is sent.
                            if (!ValidateHandlesOnRESTServer(ComputerName[u], hostHandle[u], phyPortHandle[u]))
                            {
                                string ExceptionMessage = "(" + "(HostHandle LIKE '" + hostHandle[u].ToString()
                                                                + "'))" + " AND " + "(" + "(PhyPortHandle LIKE '" + phyPortHandle[u].ToString() + "'))";

                                ErrorRecord exceptionErrorRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[u]), ExceptionMessage, this);
                                ThrowTerminatingError(exceptionErrorRecord);
                            }

                            // Example: HostHandle 3 and PhyPortHandle 17 produce
                            // "bbcr?HostHandle=3&PhyPortHandle=17", sent as a GET to the fcport
                            // resource.
                            string queryInputs = "bbcr?HostHandle="
                            + hostHandle[u].ToString() + "&PhyPortHandle=" + phyPortHandle[u].ToString();

                            WriteDebug(queryInputs.ToString());

                            Collection<PSObject> psObject = Utils.ExecuteRESTMethod(ComputerName[u], credential, "fcport", queryInputs, "Get");
                            // A null response produces neither output nor an error for this
                            // computer, and the loop moves on to the next one.
                            if (psObject != null)
                            {
                                ParseRESTOutput(psObject, ComputerName[u]);
                            }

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
                // A CIM failure becomes a non-terminating error and ends this record, so the next
                // pipeline input still runs. Exceptions of other types propagate.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, className));
                return;
            }
        }
    }

    /// <summary>
    /// Result record written by the remote CIM route and the REST route. ReturnValue holds the
    /// numeric status, ResultMessage its text, and PSComputerName the target that answered.
    /// </summary>
    public class QuavatraMiviBexPortGetBBCR
    {
        public string BBCRRecoveryStatus;
        public string BBCRRecoveryConfigured;
        public string BBCRRecoveryState;
        public string BBCRRecoveryNegotiated;
        public string BBCRRecoveryOfflineReason;
        public string ResultMessage;
        public uint ReturnValue;
        public string PSComputerName;
    }

    /// <summary>
    /// Same status fields as QuavatraMiviBexPortGetBBCR but without PSComputerName; only the
    /// localhost route writes this type.
    /// </summary>
    public class QuavatraMiviBexPortGetBBCRLocal
    {
        public string BBCRRecoveryStatus;
        public string BBCRRecoveryConfigured;
        public string BBCRRecoveryState;
        public string BBCRRecoveryNegotiated;
        public string BBCRRecoveryOfflineReason;
        public string ResultMessage;
        public uint ReturnValue;
    }
}
