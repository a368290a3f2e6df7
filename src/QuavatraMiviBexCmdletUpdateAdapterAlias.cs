/*
 * Sets an alias on Fibre Channel adapters. Each adapter is identified by a host handle and adapter
 * handle pair, and the arrays of handles, aliases and targets are matched by position. With
 * CimSession given, each session finds the CIM instance carrying the pair and invokes
 * UpdateHBAAlias on it with the alias. With neither CimSession nor ComputerName, a new local
 * session does the same for each pair. With ComputerName, the pairs are only checked over REST and
 * a fixed not-supported result is returned for each computer. Array counts are checked before any
 * work starts, and a CimException on any path is reported as a non-terminating error.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Linq;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;

namespace GarsaRel
{
    /// <summary>
    /// CIM is the default parameter set, so a call with neither CimSession nor ComputerName binds
    /// here; ProcessRecord then picks the local path because it branches on CimSession being null,
    /// not on the set name.
    /// </summary>
    [Cmdlet(VerbsData.Update, "MRVLFCAdapterAlias", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexUpdateAdapterAlias))]
    public class QuavatraMiviBexCmdletUpdateAdapterAlias : PSCmdlet
    {
        /// <summary>
        /// CimNamespace
        /// </summary>
        private string cimNamespace = "root\\qlgcfc";
        /// <summary>
        /// Classname
        /// </summary>
        private string className = "MiviBexFC_Adapter_Operations";
        /// <summary>
        /// Method Name
        /// </summary>
        private string operationName = "UpdateHBAAlias";
        /// <summary>
        /// Unsupported return code
        /// </summary>
        private UInt32 returnValueNotSupported = 38;
        /// <summary>
        /// Host Handle parameter
        /// </summary>
        private UInt32[] hostHandle;
        /// <summary>
        /// Mandatory in every set; element i is paired with AdapterHandle[i], AliasName[i] and,
        /// when given, CimSession[i] or ComputerName[i].
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt32[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }
        /// <summary>
        /// Adapter Handle parameter
        /// </summary>
        private UInt64[] adapterHandle;
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt64[] AdapterHandle
        {
            get { return adapterHandle; }
            set { adapterHandle = value; }
        }
        /// <summary>
        /// CimSession component initialization
        /// </summary>
        private CimSession[] cimSession;
        /// <summary>
        /// Only in the CIM set; a non-null value sends ProcessRecord to ExecuteRemoteCimsession,
        /// and each session serves the handle pair at its own index.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }
        private string[] computerName;
        /// <summary>
        /// Only in the REST set; every entry must pass Utils.ValidateIPAddress, so host names are
        /// rejected with a terminating error.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }
        private PSCredential credential;
        /// <summary>
        /// Mandatory only in the REST set; it is passed to Utils.ExecuteRESTMethod for every
        /// computer.
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        [Credential]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }
        private string[] aliasName;
        /// <summary>
        /// Mandatory in every set; its length must equal HostHandle's length, because AliasName[i]
        /// is sent for the pair at index i.
        /// </summary>
        [Parameter(Position = 5, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true)]
        [ValidateNotNull]
        public string[] AliasName
        {
            get { return aliasName; }
            set { aliasName = value; }
        }
        /// <summary>
        /// Builds a query from the pair and sends it as a GET to the fcadapter resource. For hhdl 1
        /// and aphdl 2 the query is "verifyhandles?HostHandle=1&amp;AdapterHandle=2". The result is
        /// true as soon as any returned object has ReturnCode 0, and false when the results are
        /// null, empty or hold no zero code.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName,UInt32 hhdl, UInt64 aphdl)
        {
            bool validationResult = false;
            int success = 0;
            string requestUri = "verifyhandles?HostHandle=" + hhdl.ToString() + "&AdapterHandle=" + aphdl.ToString();
            WriteDebug(requestUri.ToString());
            Collection<PSObject> results = Utils.ExecuteRESTMethod(ComputerName, credential, "fcadapter", requestUri, "Get");
            if (results != null)
            {
                foreach (PSObject result in results)
                {
                    // Convert.ToInt32 accepts the code as a number or a numeric string from the
                    // deserialized REST response.
                    success = Convert.ToInt32(result.Properties["ReturnCode"].Value);
                    if (success == 0)
                    {
                        validationResult = true;
                        break;
                    }
                }
            }
            return validationResult;
        }
        /// <summary>
        /// Checks that HostHandle, AdapterHandle, CimSession and AliasName all have the same
        /// length. Then, for each index, it enumerates every instance of the operations class on
        /// that index's session, takes the first one whose handles match, and invokes the alias
        /// update on it. The result is written tagged with that session's computer name.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            /* Validate the module parameter count */
            if (hostHandle.Count() != adapterHandle.Count())
            {
                string invalidArgumentHandleCountMessage = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match.";
                ErrorRecord invalidArgumentHandleCountRecord = Utils.TerminateExceptionInvalidArgumentCount(className, invalidArgumentHandleCountMessage, this);
                // ThrowTerminatingError stops the cmdlet here, so a count mismatch means no
                // session is contacted for any index.
                ThrowTerminatingError(invalidArgumentHandleCountRecord);
            }
            // The caller runs this method only when CimSession is non-null, so Count is safe here.
            if (hostHandle.Count() != CimSession.Count())
            {
                string invalidArgumentCimsessionCountMessage = "Number of 'CimSession', 'HostHandle' arguments and 'AdapterHandle' arguments does not match.";
                ErrorRecord invalidArgumentCimsessionCountRecord = Utils.TerminateExceptionInvalidArgumentCount(className, invalidArgumentCimsessionCountMessage, this);
                ThrowTerminatingError(invalidArgumentCimsessionCountRecord);
            }
            if (hostHandle.Count() != aliasName.Count())
            {
                string invalidArgumentAliasNameCountMessage = "Number of 'AliasName', 'HostHandle' arguments and 'AdapterHandle' arguments does not match.";
                ErrorRecord invalidArgumentAliasNameCountRecord = Utils.TerminateExceptionInvalidArgumentCount(className, invalidArgumentAliasNameCountMessage, this);
                ThrowTerminatingError(invalidArgumentAliasNameCountRecord);
            }
            for (UInt16 index = 0; index < hostHandle.Count(); index++)
            {
                // Enumeration is repeated for every index, even when several indexes share the
                // same session.
                IEnumerable<CimInstance> operationInstanceEnumerator = CimSession[index].EnumerateInstances(cimNamespace, className);
                CimInstance operationInstance = null;
                foreach (CimInstance enumeratorInstance in operationInstanceEnumerator)
                {
                    // Convert is used so that the match works whatever integer type the provider
                    // returns for the handle properties.
                    UInt32 hostHandleValue = Convert.ToUInt32(enumeratorInstance.CimInstanceProperties["HostHandle"].Value);
                    UInt64 adapterHandleValue = Convert.ToUInt64(enumeratorInstance.CimInstanceProperties["AdapterHandle"].Value);
                    if ((hostHandleValue == HostHandle[index]) &&
                        (adapterHandleValue == AdapterHandle[index]))
                    {
                        operationInstance = enumeratorInstance;
                        break;
                    }
                }
                CimMethodParametersCollection inParams = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");

                // AliasName is the only input argument of UpdateHBAAlias; CimFlags.Parameter marks
                // it as a method parameter.
                inParams.Add(CimMethodParameter.Create("AliasName", aliasName[index], CimFlags.Parameter));

                if (operationInstance != null)
                {
                    // The method is invoked on the matched instance through the same session that
                    // enumerated it.
                    CimMethodResult result = CimSession[index].InvokeMethod(cimNamespace, operationInstance, operationName, inParams);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexUpdateAdapterAlias UpdateAdapterAliasInstance = new QuavatraMiviBexUpdateAdapterAlias();
                    UpdateAdapterAliasInstance.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    // ResultMessage is read from the method's out parameters; ReturnValue above is
                    // the method's own return code.
                    UpdateAdapterAliasInstance.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    UpdateAdapterAliasInstance.PSComputerName = Convert.ToString(CimSession[index].ComputerName);
                    WriteObject(UpdateAdapterAliasInstance);
                }
                else
                {
                    // The filter text is not run as a query; it is built only to describe the
                    // lookup to the error-record helper. For handles 1 and 2 it reads
                    // "((HostHandle LIKE '1')) AND ((AdapterHandle LIKE '2'))".
                    string operationInstanceFilter = "((HostHandle LIKE '" + hostHandle[index] + "')) AND ((AdapterHandle LIKE '" + adapterHandle[index] + "'))";
                    ErrorRecord CimNoObjectFoundInOperation = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[index].ComputerName), operationInstanceFilter, this);
                    // Results already written for earlier indexes stay in the output; later
                    // indexes are not processed.
                    ThrowTerminatingError(CimNoObjectFoundInOperation);
                }
            }
        }
        /// <summary>
        /// The element at position index of HostHandle, AdapterHandle and AliasName is used.
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 index)
        {
            // A new local session is opened on each call, and ProcessRecord calls this once per
            // index.
            CimSession localSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> cimInstances = localSession.EnumerateInstances(cimNamespace, className);
            CimInstance cimInstance = null;
            // The loop has no break, so when several instances match, the last one enumerated is
            // used; the remote path keeps the first.
            foreach (CimInstance ci in cimInstances)
            {
                // These are unboxing casts, so the property value must be boxed as exactly UInt32
                // and UInt64; any other type throws InvalidCastException.
                UInt32 hostHandleValue = (UInt32)ci.CimInstanceProperties["HostHandle"].Value;
                UInt64 adapterHandleValue = (UInt64)ci.CimInstanceProperties["AdapterHandle"].Value;
                if ((hostHandleValue == HostHandle[index]) && (adapterHandleValue == AdapterHandle[index]))
                {
                    cimInstance = ci;
                }
            }
            CimMethodParametersCollection inParams = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");

            inParams.Add(CimMethodParameter.Create("AliasName", aliasName[index], CimFlags.Parameter));

            if (cimInstance != null)
            {
                // The local result type below has no computer name, because the target is always
                // localhost.
                CimMethodResult result = localSession.InvokeMethod(cimNamespace, cimInstance, operationName, inParams);
                WriteVerbose("Done Invoke Method");
                QuavatraMiviBexUpdateAdapterAliasLocal UpdateAdapterAliasLocalInstance = new QuavatraMiviBexUpdateAdapterAliasLocal();
                UpdateAdapterAliasLocalInstance.ReturnValue = (UInt32)result.ReturnValue.Value;
                UpdateAdapterAliasLocalInstance.ResultMessage = result.OutParameters["ResultMessage"].Value.ToString();
                WriteObject(UpdateAdapterAliasLocalInstance);
            }
            else
            {
                string operationInstanceFilter = "((HostHandle LIKE '" + hostHandle[index] + "')) AND ((AdapterHandle LIKE '" + adapterHandle[index] + "'))";
                // "localhost" is passed as the computer name so the error names the same target
                // the session was created for.
                ErrorRecord CimNoObjectFoundInOperation = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", operationInstanceFilter, this);
                ThrowTerminatingError(CimNoObjectFoundInOperation);
            }
            localSession.Close();
            localSession.Dispose();
        }
        /// <summary>
        /// Runs once per pipeline record and picks one path. A non-null CimSession goes to remote
        /// CIM; otherwise a non-null ComputerName goes to REST; otherwise the local CIM session is
        /// used.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Credential is already mandatory in the REST set, and this check also
                        // stops the cmdlet with a parameter-not-found error if it arrives null.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord parameterNotFoundRecord = Utils.TerminateExceptionParamertNotFound(className, "Credential", this);
                            ThrowTerminatingError(parameterNotFoundRecord);
                        }
                        else
                        {
                            WriteDebug("credential is not null count.");
                        }
                        /* Validate the module parameter count */
                        if (hostHandle.Count() != adapterHandle.Count())
                        {
                            string invalidArgumentHandleCountMessage = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord invalidArgumentHandleCountRecord = Utils.TerminateExceptionInvalidArgumentCount(className, invalidArgumentHandleCountMessage, this);
                            ThrowTerminatingError(invalidArgumentHandleCountRecord);
                        }
                        /* Validate the module parameter count */
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string invalidArgumentCNCountMessage = "Number of 'ComputerName', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord invalidArgumentCNCountRecord = Utils.TerminateExceptionInvalidArgumentCount(className, invalidArgumentCNCountMessage, this);
                            ThrowTerminatingError(invalidArgumentCNCountRecord);
                        }
                        if (hostHandle.Count() != aliasName.Count())
                        {
                            string invalidArgumentAliasNameCountMessage = "Number of 'ComputerName', 'HostHandle', 'AdapterHandle' and 'AliasName' arguments does not match";
                            ErrorRecord invalidArgumentAliasNameCountRecord = Utils.TerminateExceptionInvalidArgumentCount(className, invalidArgumentAliasNameCountMessage, this);
                            ThrowTerminatingError(invalidArgumentAliasNameCountRecord);
                        }
                        // Each computer is handled on its own: its address is validated, then its
                        // handle pair, then a result is written. A failure at index i ends the
                        // cmdlet after results for indexes before i were written.
                        for (UInt16 index = 0; index < ComputerName.Count(); index++)
                        {
                            /* Validate <ComputerName> IP address */
                            if (Utils.ValidateIPAddress(ComputerName[index]) == false)
                            {
                                ErrorRecord ipValidationError = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(ipValidationError);
                            }
                            /* Validate Handle parameters */
                            if (ValidateHandlesOnRESTServer(ComputerName[index], hostHandle[index], adapterHandle[index]) == false)
                            {
                                string operationInstanceFilter = "((HostHandle LIKE '" + hostHandle[index] + "')) AND ((AdapterHandle LIKE '" + adapterHandle[index] + "'))";
                                ErrorRecord restNoObjectFound = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[index]), operationInstanceFilter, this);
                                ThrowTerminatingError(restNoObjectFound);
                            }
                            // The alias is never changed on this path. Each validated computer
                            // receives ReturnValue 38 from returnValueNotSupported, together with
                            // a fixed not-supported message.
                            QuavatraMiviBexUpdateAdapterAlias result = new QuavatraMiviBexUpdateAdapterAlias();
                            result.ResultMessage = @"Feature not supported on ESXi !!!";
                            result.ReturnValue = returnValueNotSupported;
                            result.PSComputerName = Convert.ToString(ComputerName[index]);
                            WriteObject(result);
                        }
                    }
                    else
                    {
                        // The local path checks only handle and alias counts, since it needs no
                        // session or computer per index.
                        if (hostHandle.Count() != adapterHandle.Count())
                        {
                            string invalidArgumentHandleCountMessage = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match.";
                            ErrorRecord invalidArgumentHandleCountRecord = Utils.TerminateExceptionInvalidArgumentCount(className, invalidArgumentHandleCountMessage, this);
                            ThrowTerminatingError(invalidArgumentHandleCountRecord);
                        }
                        if (hostHandle.Count() != aliasName.Count())
                        {
                            string invalidArgumentAliasNameCountMessage = "Number of 'AliasName', 'HostHandle' arguments and 'AdapterHandle' arguments does not match.";
                            ErrorRecord invalidArgumentAliasNameCountRecord = Utils.TerminateExceptionInvalidArgumentCount(className, invalidArgumentAliasNameCountMessage, this);
                            ThrowTerminatingError(invalidArgumentAliasNameCountRecord);
                        }
                        // ExecuteLocalCimsession reads HostHandle[index], AdapterHandle[index] and
                        // AliasName[index], which the two checks above keep in range.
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
                // A CimException from any path becomes a non-terminating error. Objects already
                // written stay in the output, but the remaining indexes of this record are
                // skipped.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, null));
            }
        }
     }
    /// <summary>
    /// Result written by the remote CIM path and the REST path; PSComputerName comes from the
    /// session's ComputerName or the ComputerName argument.
    /// </summary>
    public class QuavatraMiviBexUpdateAdapterAlias
    {
        public string ResultMessage { get; set; }
        public UInt32 ReturnValue { get; set; }
        public string PSComputerName { get; set; }
    }
    /// <summary>
    /// Result written by the local path; it has no PSComputerName because the target is always
    /// localhost.
    /// </summary>
    public class QuavatraMiviBexUpdateAdapterAliasLocal
    {
        public string ResultMessage { get; set; }
        public UInt32 ReturnValue { get; set; }
    }
}
