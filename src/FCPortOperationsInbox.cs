/*
 * Defines two PowerShell cmdlets that read and change the alias of a Fibre Channel port by calling
 * a CIM method, GetPortAlias or UpdatePortAlias, on the instance of MiviBexFC_Port_Operations in
 * root\qlgcfc whose HostHandle and PhyPortHandle match the caller's values. ProcessRecord in each
 * cmdlet picks one of three paths. With CimSession it uses those remote sessions. With
 * ComputerName and Credential it only checks the handles over REST and emits a fixed not-supported
 * result. With neither it opens a local session for each handle pair. The parameter arrays are
 * read by index, so element i of each array forms one request, and any length mismatch ends the
 * command with a terminating error.
 */
using System;
using System.Management.Automation;
using System.Security.Principal;
using System.Linq;
using Microsoft.Management.Infrastructure;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace GarsaRel
{
    #region Get-MRVLFCPortAlias Cmdlet Class

    /// <summary>
    /// Reads the alias of each addressed port and writes one result object per handle pair; the CIM
    /// parameter set is the default when no set-specific parameter is bound.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "MRVLFCPortAlias", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexGetPortAlias))]
    public class QuavatraMiviBexCmdletsGetPortAlias : PSCmdlet
    {
        #region Private Variables
        /// <summary>
        /// CIM namespace used by both the remote and the local session paths when enumerating
        /// instances and invoking the method.
        /// </summary>
        private string cimNamespace = @"root\qlgcfc";
        /// <summary>
        /// Class whose instances are enumerated to find the port; it is also passed to the Utils
        /// error builders as the error target.
        /// </summary>
        private string className = "MiviBexFC_Port_Operations";
        /// <summary>
        /// Name of the CIM method invoked on the matched instance.
        /// </summary>
        private string operationName = "GetPortAlias";
        /// <summary>
        /// Return value placed in every REST-path result, paired with the fixed "not supported"
        /// message rather than a code reported by the device.
        /// </summary>
        private UInt32 returnValueNotSupported = 38;

        #endregion

        #region Cmdlet arguments


        /// <summary>
        /// Mandatory; element i is paired with PhyPortHandle[i] and with the i-th session or
        /// computer name, so the arrays must have equal lengths.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = true)]

        [ValidateNotNull()]
        public UInt32[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }
        private UInt32[] hostHandle;

        /// <summary>
        /// Mandatory; element i must belong to the same port as HostHandle[i], because a match
        /// requires both values to be equal on a single instance.
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true,
           ValueFromPipelineByPropertyName = true, Mandatory = true)]

        [ValidateNotNull()]
        public UInt64[] PhyPortHandle
        {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }
        private UInt64[] phyPortHandle;

        /// <summary>
        /// Binding this selects the remote path; session i is used only for handle pair i.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true,
           ValueFromPipelineByPropertyName = true,
            ParameterSetName = "CIM")]
        [ValidateNotNull()]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }
        private CimSession[] cimSession;

        /// <summary>
        /// Binding this (without CimSession) selects the REST path; each entry must pass
        /// Utils.ValidateIPAddress or the command stops.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true,
          ValueFromPipelineByPropertyName = true,
          ParameterSetName = "REST")]
        [ValidateNotNull()]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }
        private string[] computerName;

        /// <summary>
        /// Mandatory within the REST set; ProcessRecord still checks it for null and stops the
        /// command if it is missing.
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = true,
            ParameterSetName = "REST"), Credential()]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }
        private PSCredential credential;

        #endregion


        #region private Methods
        /// <summary>
        /// Asks the REST server whether the handle pair exists, e.g. hhdl 3 and phdl 17 give
        /// "verifyhandles?HostHandle=3&amp;PhyPortHandle=17", sent as a GET on the "fcport"
        /// resource with the bound credential. Returns true as soon as any returned object reports
        /// ReturnCode 0; a null result, an empty result or no zero code gives false.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName, UInt32 hhdl, UInt64 phdl)
        {
            bool isFound = false;
            int ReturnCode;
            string apiOperation = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
            WriteDebug(apiOperation.ToString());

            // Uses the credential field instead of a parameter, so Credential must already be
            // bound before this is called.
            Collection<PSObject> outputObject = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", apiOperation, "Get");
            if (outputObject != null)
            {
                foreach (PSObject item in outputObject)
                {
                    ReturnCode = Convert.ToInt32(item.Properties["ReturnCode"].Value);

                    if (ReturnCode == 0)
                    {
                        isFound = true;
                        break;
                    }
                }
            }


            return isFound;
        }

        /**
         * This function executes when remote CIM session is active
         **/
        private void ExecuteRemoteCimsession()
        {
            // Check if 'HostHandle' and 'PhyPortHandle' paramter count are equal else show error
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                // Raised before any session is touched, so no partial output is produced for a
                // mismatched call.
                string msg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(err);
            }

            // Check if 'CimSession', 'HostHandle' and 'PhyPortHandle' paramter count are equal else show error
            if (hostHandle.Count() != CimSession.Count())
            {
                // One session is needed per handle pair; for example, two pairs with one session
                // stop here.
                string msg = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(err);
            }


            // Each index gets its own enumeration on its own session; for HostHandle {1,2},
            // PhyPortHandle {10,20} and sessions {A,B}, pair (1,10) is searched on A and pair
            // (2,20) on B.
            for (UInt16 i = 0; i < hostHandle.Count(); i++)
            {
                IEnumerable<CimInstance> col = CimSession[i].EnumerateInstances(cimNamespace, className);

                CimInstance cimInst = null;
                foreach (CimInstance s in col)
                {
                    // Convert accepts whatever numeric type the CIM property arrives as, so the
                    // comparison with the typed parameter arrays does not depend on the exact
                    // boxed type.
                    UInt32 hhdl = Convert.ToUInt32(s.CimInstanceProperties["HostHandle"].Value);
                    UInt64 phdl = Convert.ToUInt64(s.CimInstanceProperties["PhyPortHandle"].Value);

                    // The first instance matching both handles is taken and the scan stops.
                    if (hhdl == HostHandle[i] && phdl == PhyPortHandle[i])
                    {
                        cimInst = s;
                        break;
                    }
                }

                // GetPortAlias is invoked with no input parameters, so this collection stays
                // empty.
                CimMethodParametersCollection parameters = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");

                if (cimInst != null)
                {
                    // The method runs against the matched instance on the same session that
                    // returned it.
                    CimMethodResult result = CimSession[i].InvokeMethod(cimNamespace, cimInst, operationName, parameters);
                    WriteVerbose("Done Invoke Method");

                    QuavatraMiviBexGetPortAlias nwInfo = new QuavatraMiviBexGetPortAlias();
                    // AliasName and ResultMessage are output parameters of the CIM method;
                    // ReturnValue comes from the method's own return.
                    nwInfo.Alias = Convert.ToString(result.OutParameters["AliasName"].Value);
                    nwInfo.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    nwInfo.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    // Records which host answered, since one call can cover several sessions.
                    nwInfo.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(nwInfo);
                }
                else
                {
                    // Describes the missing handle pair for the error text, e.g. "((HostHandle
                    // LIKE '1')) AND ((PhyPortHandle LIKE '10'))"; it is passed only to the error
                    // builder.
                    String objectFoundIn = "((HostHandle LIKE '"
                        + hostHandle[i].ToString() + "'))"
                        + " AND ((PhyPortHandle LIKE '"
                        + phyPortHandle[i].ToString() +
                        "'))";
                    ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), objectFoundIn, this);
                    // A terminating error ends the command, so any later indexes are not processed
                    // and earlier results stay written.
                    ThrowTerminatingError(err);
                }
            }
        }

        /**
         * This function executes when local CIM session is active
         **/
        private void ExecuteLocalCimsession(UInt16 i)
        {
            // A fresh local session is opened for each handle pair, so each pair of each piped
            // record gets its own session.
            CimSession LocalCimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");

            // Lists every instance of the class on the local machine; the matching is done
            // client-side.
            IEnumerable<CimInstance> col = LocalCimSession.EnumerateInstances(cimNamespace, className);

            CimInstance cimInst = null;
            foreach (CimInstance s in col)
            {
                // Direct unboxing casts require the properties to be boxed as exactly UInt32 and
                // UInt64, unlike the Convert calls on the remote path.
                UInt32 hhdl = (UInt32)(s.CimInstanceProperties["HostHandle"].Value);
                UInt64 phdl = (UInt64)(s.CimInstanceProperties["PhyPortHandle"].Value);
                // There is no break, so if several instances match, the last one enumerated is
                // used.
                if (hhdl == HostHandle[i] && phdl == PhyPortHandle[i])
                {
                    cimInst = s;
                }
            }

            // No input parameters are added for the get operation.
            CimMethodParametersCollection parameters = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");

            WriteVerbose("Added CIM Method Paramters");
            if (cimInst != null)
            {
                CimMethodResult result = LocalCimSession.InvokeMethod(cimNamespace, cimInst, operationName, parameters);
                WriteVerbose("Done Invoke Method");

                // The local result type has no PSComputerName, since the target is always this
                // machine.
                QuavatraMiviBexGetPortAliasLocal nwInfo = new QuavatraMiviBexGetPortAliasLocal();
                nwInfo.Alias = Convert.ToString(result.OutParameters["AliasName"].Value);
                nwInfo.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                nwInfo.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                WriteObject(nwInfo);
            }
            else
            {
                String objectFoundIn = "((HostHandle LIKE '"
                        + hostHandle[i].ToString() + "'))"
                        + " AND ((PhyPortHandle LIKE '"
                        + phyPortHandle[i].ToString() +
                        "'))";
                // "localhost" is reported as the computer in the not-found error.
                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", objectFoundIn, this);
                ThrowTerminatingError(err);
            }
            // Releases the session opened for this handle pair after its result has been written.
            LocalCimSession.Close();
            LocalCimSession.Dispose();
        }
        #endregion


        /// <summary>
        /// Runs once per pipeline input. A non-null CimSession selects the remote path; otherwise a
        /// non-null ComputerName selects the REST path; otherwise the local path runs.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (this.ComputerName != null)
                    {

                        // The parameter set already makes Credential mandatory, but a null value
                        // still stops the command here before any REST call.
                        if (credential == null)
                        {
                            WriteDebug("credential is null.");

                            ErrorRecord err = Utils.TerminateExceptionParamertNotFound(className, "Credential", this);
                            ThrowTerminatingError(err);
                        }
                        else
                        {
                            WriteDebug("credential is not null count.");
                        }

                        // The handle arrays must match in length before any computer is contacted.
                        if (this.hostHandle.Count() != this.phyPortHandle.Count())
                        {
                            string msg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(err);
                        }

                        // One computer name per handle pair; for example, three pairs with two
                        // names stop here.
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string msg = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(err);
                        }

                        // Each entry is first checked as an IP address and then checked for the
                        // handle pair; no CIM call is made on this path.
                        for (UInt16 i = 0; i < ComputerName.Count(); i++)
                        {
                            if (!Utils.ValidateIPAddress(this.ComputerName[i]))
                            {
                                // ComputerName is not an IP address, raise an exception
                                ErrorRecord err = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(err);
                            }

                            // The handle pair must exist on the REST server, otherwise the command
                            // stops with a not-found error naming that computer.
                            if (ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]) == false)
                            {
                                String objectFoundIn = "((HostHandle LIKE '"
                                        + hostHandle[i].ToString() + "'))"
                                        + " AND ((PhyPortHandle LIKE '"
                                        + phyPortHandle[i].ToString() +
                                        "'))";

                                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), objectFoundIn, this);
                                ThrowTerminatingError(err);
                            }

                            // The emitted values are fixed: Alias "N/A", the not-supported message
                            // and returnValueNotSupported, tagged with the computer name.
                            QuavatraMiviBexGetPortAlias nwInfo = new QuavatraMiviBexGetPortAlias();
                            nwInfo.Alias = "N/A";
                            nwInfo.ResultMessage = "Feature not supported on ESXi !!!";
                            nwInfo.ReturnValue = returnValueNotSupported;
                            nwInfo.PSComputerName = Convert.ToString(ComputerName[i]);
                            WriteObject(nwInfo);
                        }
                    }
                    else
                    {
                        // Only the two handle arrays must match here, because the local path has
                        // no session or computer array.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string msg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(err);
                        }
                        // Each pair is handled in a separate call that opens and closes its own
                        // local session.
                        for (UInt16 i = 0; i < hostHandle.Count(); i++)
                        {
                            ExecuteLocalCimsession(i);
                        }
                    }

                }
                else
                {

                    // The remote path does its own count checks before using the sessions.
                    ExecuteRemoteCimsession();
                }

            }
            catch (CimException e)
            {
                // Only CimException is caught and written to the error stream as a non-terminating
                // error, so the pipeline continues; terminating errors raised by
                // ThrowTerminatingError are not CimException and still propagate.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, className));
            }

        }

    }

    /// <summary>
    /// Result of the remote and REST paths. Alias and ResultMessage come from the method's output
    /// parameters or from fixed REST text; ReturnValue is the method's return or the not-supported
    /// value; PSComputerName names the host.
    /// </summary>
    public class QuavatraMiviBexGetPortAlias
    {
        public String Alias;
        public String ResultMessage;
        public UInt32 ReturnValue;
        public String PSComputerName;
    }

    /// <summary>
    /// Result of the local path; it has the same fields minus PSComputerName.
    /// </summary>
    public class QuavatraMiviBexGetPortAliasLocal
    {
        public String Alias;
        public String ResultMessage;
        public UInt32 ReturnValue;
    }
    #endregion


    #region Update-MRVLFCPortAlias Cmdlet Class
    /// <summary>
    /// Sets the alias of each addressed port from AliasName[i] and writes one result per pair; it
    /// follows the same three paths and count rules as the Get cmdlet.
    /// </summary>
    [Cmdlet(VerbsData.Update, "MRVLFCPortAlias", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexUpdatePortAlias))]
    public class QuavatraMiviBexCmdletsUpdatePortAlias : PSCmdlet
    {
        #region Private Variables
        private string cimNamespace = @"root\qlgcfc";
        private string className = "MiviBexFC_Port_Operations";
        /// <summary>
        /// Name of the CIM method invoked with the new alias as input.
        /// </summary>
        private string operationName = "UpdatePortAlias";
        /// <summary>
        /// Used on the REST path in place of a device result, alongside the not-supported message.
        /// </summary>
        private UInt32 returnValueNotSupported = 38;
        #endregion

        #region Cmdlet arguments


        /// <summary>
        /// Mandatory; index i ties this handle to PhyPortHandle[i], AliasName[i] and the i-th
        /// session or computer name.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = true)]

        [ValidateNotNull()]
        public UInt32[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }
        private UInt32[] hostHandle;

        /// <summary>
        /// Mandatory; both handles must match on one instance for the update to reach it.
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true,
           ValueFromPipelineByPropertyName = true, Mandatory = true)]

        [ValidateNotNull()]
        public UInt64[] PhyPortHandle
        {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }
        private UInt64[] phyPortHandle;

        /// <summary>
        /// Binding this selects the remote path, with session i serving pair i.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true,
           ValueFromPipelineByPropertyName = true,
            ParameterSetName = "CIM")]
        [ValidateNotNull()]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }
        private CimSession[] cimSession;

        /// <summary>
        /// Each entry must be an IP address; this selects the REST path when no session is bound.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true,
          ValueFromPipelineByPropertyName = true,
          ParameterSetName = "REST")]
        [ValidateNotNull()]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }
        private string[] computerName;

        /// <summary>
        /// Mandatory within the REST set and also checked for null in ProcessRecord.
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = true,
            ParameterSetName = "REST"), Credential()]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }
        private PSCredential credential;


        /// <summary>
        /// Not taken from the pipeline; element i is the new alias for handle pair i. Its length is
        /// checked on all three paths, although the REST path never sends it.
        /// </summary>
        [Parameter(Position = 5, ValueFromPipeline = false,
            ValueFromPipelineByPropertyName = false, Mandatory = true)]
        [ValidateNotNull()]
        public string[] AliasName
        {
            get { return aliasName; }
            set { aliasName = value; }
        }
        private string[] aliasName;

        #endregion

        #region private Methods
        /// <summary>
        /// Same handle check as the Get cmdlet: a GET to "verifyhandles" on "fcport", true once any
        /// returned object has ReturnCode 0, false on a null or empty result.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName, UInt32 hhdl, UInt64 phdl)
        {
            bool isFound = false;
            int ReturnCode;
            string apiOperation = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
            WriteDebug(apiOperation.ToString());

            Collection<PSObject> outputObject = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", apiOperation, "Get");
            if (outputObject != null)
            {
                foreach (PSObject item in outputObject)
                {
                    ReturnCode = Convert.ToInt32(item.Properties["ReturnCode"].Value);

                    if (ReturnCode == 0)
                    {
                        isFound = true;
                        break;
                    }
                }
            }


            return isFound;
        }

        /**
         * This function executes when remote CIM session is active
         **/
        private void ExecuteRemoteCimsession()
        {
            // Check if 'HostHandle' and 'PhyPortHandle' paramter count are equal else show error
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                // The handle arrays are compared first, before sessions and aliases.
                string msg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(err);
            }

            // Check if 'CimSession', 'HostHandle' and 'PhyPortHandle' paramter count are equal else show error
            if (hostHandle.Count() != CimSession.Count())
            {
                // One session per handle pair is required.
                string msg = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(err);
            }

            // Check if 'CimSession', 'HostHandle', 'PhyPortHandle' and 'AliasName' paramter count are equal else show error
            if (hostHandle.Count() != AliasName.Count())
            {
                // One alias per handle pair is required; for example, two pairs with one alias
                // stop here.
                string msg = "Number of 'CimSession', 'HostHandle', 'PhyPortHandle' and 'AliasName' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(err);
            }

            // Each index enumerates on its own session and updates only the first instance
            // matching both handles.
            for (UInt16 i = 0; i < hostHandle.Count(); i++)
            {
                IEnumerable<CimInstance> col = CimSession[i].EnumerateInstances(cimNamespace, className);

                CimInstance cimInst = null;
                foreach (CimInstance s in col)
                {
                    // Convert makes the comparison independent of the boxed CIM numeric type.
                    UInt32 hhdl = Convert.ToUInt32(s.CimInstanceProperties["HostHandle"].Value);
                    UInt64 phdl = Convert.ToUInt64(s.CimInstanceProperties["PhyPortHandle"].Value);

                    if (hhdl == HostHandle[i] && phdl == PhyPortHandle[i])
                    {
                        cimInst = s;
                        break;
                    }
                }

                CimMethodParametersCollection parameters = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");
                // The new alias is the method's only input, taken from the same index as the
                // handles.
                parameters.Add(CimMethodParameter.Create("AliasName", aliasName[i], CimFlags.Parameter));

                if (cimInst != null)
                {
                    // The update is invoked on the session that returned the instance.
                    CimMethodResult result = CimSession[i].InvokeMethod(cimNamespace, cimInst, operationName, parameters);
                    WriteVerbose("Done Invoke Method");

                    // The update result carries only the return value, the message and the host;
                    // no alias is read back.
                    QuavatraMiviBexUpdatePortAlias nwInfo = new QuavatraMiviBexUpdatePortAlias();
                    nwInfo.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    nwInfo.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    nwInfo.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(nwInfo);
                }
                else
                {
                    // Text naming the missing handle pair, passed only to the error builder.
                    String objectFoundIn = "((HostHandle LIKE '"
                        + hostHandle[i].ToString() + "'))"
                        + " AND ((PhyPortHandle LIKE '"
                        + phyPortHandle[i].ToString() +
                        "'))";
                    ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), objectFoundIn, this);
                    // Stops the command, so any later pairs are not updated.
                    ThrowTerminatingError(err);
                }
            }
        }

        /**
         * This function executes when local CIM session is active
         **/
        private void ExecuteLocalCimsession(UInt16 i)
        {
            // A new local session is opened for each pair index.
            CimSession LocalCimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");

            IEnumerable<CimInstance> col = LocalCimSession.EnumerateInstances(cimNamespace, className);

            CimInstance cimInst = null;
            foreach (CimInstance s in col)
            {
                // Exact unboxing casts; the scan has no break, so the last matching instance is
                // used.
                UInt32 hhdl = (UInt32)(s.CimInstanceProperties["HostHandle"].Value);
                UInt64 phdl = (UInt64)(s.CimInstanceProperties["PhyPortHandle"].Value);
                if (hhdl == HostHandle[i] && phdl == PhyPortHandle[i])
                {
                    cimInst = s;
                }
            }

            CimMethodParametersCollection parameters = new CimMethodParametersCollection();
            // The alias for this index is added before the instance check, so it is built even
            // when no instance matches.
            parameters.Add(CimMethodParameter.Create("AliasName", aliasName[i], CimFlags.Parameter));
            WriteVerbose("Created CIM Method Paramters");

            WriteVerbose("Added CIM Method Paramters");
            if (cimInst != null)
            {
                CimMethodResult result = LocalCimSession.InvokeMethod(cimNamespace, cimInst, operationName, parameters);
                WriteVerbose("Done Invoke Method");

                // The local result type has no computer name.
                QuavatraMiviBexUpdatePortAliasLocal nwInfo = new QuavatraMiviBexUpdatePortAliasLocal();
                nwInfo.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                nwInfo.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                WriteObject(nwInfo);
            }
            else
            {
                String objectFoundIn = "((HostHandle LIKE '"
                        + hostHandle[i].ToString() + "'))"
                        + " AND ((PhyPortHandle LIKE '"
                        + phyPortHandle[i].ToString() +
                        "'))";
                // Reports "localhost" as the computer for the missing pair.
                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", objectFoundIn, this);
                ThrowTerminatingError(err);
            }
            // Releases the per-pair session after the update result has been written.
            LocalCimSession.Close();
            LocalCimSession.Dispose();
        }
        #endregion

        /// <summary>
        /// Path order is the same as in the Get cmdlet: CimSession, then ComputerName, then local.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (this.ComputerName != null)
                    {

                        // Stops the REST path if no credential is bound.
                        if (credential == null)
                        {
                            WriteDebug("credential is null.");

                            ErrorRecord err = Utils.TerminateExceptionParamertNotFound(className, "Credential", this);
                            ThrowTerminatingError(err);
                        }
                        else
                        {
                            WriteDebug("credential is not null count.");
                        }

                        // The handle arrays must have equal lengths before any REST call.
                        if (this.hostHandle.Count() != this.phyPortHandle.Count())
                        {
                            string msg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(err);
                        }

                        // One computer name per handle pair is required.
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string msg = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(err);
                        }

                        // Check if 'ComputerName', 'HostHandle', 'PhyPortHandle' and 'AliasName' paramter count are equal else show error
                        if (hostHandle.Count() != AliasName.Count())
                        {
                            // The alias count is also enforced on the REST path, even though no
                            // alias is sent there.
                            string msg = "Number of 'ComputerName', 'HostHandle', 'PhyPortHandle' and 'AliasName' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(err);
                        }

                        // Checks the IP format and the handles for each computer, then writes a
                        // fixed result; no alias is changed on this path.
                        for (UInt16 i = 0; i < ComputerName.Count(); i++)
                        {
                            if (!Utils.ValidateIPAddress(this.ComputerName[i]))
                            {
                                // ComputerName is not an IP address, raise an exception
                                ErrorRecord err = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(err);
                            }

                            // Stops the command if the server reports no match for the pair.
                            if (ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]) == false)
                            {
                                String objectFoundIn = "((HostHandle LIKE '"
                                        + hostHandle[i].ToString() + "'))"
                                        + " AND ((PhyPortHandle LIKE '"
                                        + phyPortHandle[i].ToString() +
                                        "'))";

                                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), objectFoundIn, this);
                                ThrowTerminatingError(err);
                            }

                            // Fixed result with the not-supported message and
                            // returnValueNotSupported, tagged with the computer name.
                            QuavatraMiviBexUpdatePortAlias nwInfo = new QuavatraMiviBexUpdatePortAlias();
                            nwInfo.ResultMessage = "Feature not supported on ESXi !!!";
                            nwInfo.ReturnValue = returnValueNotSupported;
                            nwInfo.PSComputerName = Convert.ToString(ComputerName[i]);
                            WriteObject(nwInfo);
                        }
                    }
                    else
                    {
                        // On the local path only the handles and aliases have to match in count.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string msg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(err);
                        }
                        if (hostHandle.Count() != AliasName.Count())
                        {
                            // One alias per handle pair is required before any local session is
                            // opened.
                            string msg = "Number of 'AliasName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(err);
                        }
                        // Each pair is updated through its own local session.
                        for (UInt16 i = 0; i < hostHandle.Count(); i++)
                        {
                            ExecuteLocalCimsession(i);
                        }
                    }

                }
                else
                {
                    // The remote path performs the session and alias count checks itself.
                    ExecuteRemoteCimsession();
                }

            }
            catch (CimException e)
            {
                // Only CimException is caught and written to the error stream; other failures still end
                // the command.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, className));
            }

        }

    }

    /// <summary>
    /// Result of the remote and REST update paths, carrying the method's return value and message,
    /// or the fixed not-supported values, plus the host name.
    /// </summary>
    public class QuavatraMiviBexUpdatePortAlias
    {
        public String ResultMessage;
        public UInt32 ReturnValue;
        public String PSComputerName;
    }

    /// <summary>
    /// Result of the local update path, without a computer name.
    /// </summary>
    public class QuavatraMiviBexUpdatePortAliasLocal
    {
        public String ResultMessage;
        public UInt32 ReturnValue;
    }

    #endregion
}
