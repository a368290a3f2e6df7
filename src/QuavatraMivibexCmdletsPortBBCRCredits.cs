/*
 * Defines two PowerShell cmdlets that enable or disable BB credit recovery on Fibre Channel ports,
 * where each port is chosen by a HostHandle and PhyPortHandle pair. Each cmdlet's ProcessRecord
 * picks one of three routes. With CIM sessions, it calls the MiviBexFC_Port_Operations class in
 * root\qlgcfc on those sessions. With computer names and a credential, it checks the handles over
 * REST and then sends a PUT through Utils.ExecuteRESTMethod. With neither, it opens its own CIM
 * session to localhost. The parameter arrays are parallel, so index jj of each array describes one
 * port, and their counts must agree before any call is made. Every reply is written to the
 * pipeline as a small result object.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Management.Infrastructure;
using System.Management.Automation;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Management.Infrastructure.Options;

/* Commands : Enable-MRVLFCPortBBCRCreditRecovery
 *              Disable-MRVLFCPortBBCRCreditRecovery
 *
 * This file contains the cmdlet definitions that enable and disable
 * BB credit recovery on a Fibre Channel port
 */

namespace GarsaRel
{
    /// <summary>
    /// Cmdlet that enables credit recovery on each listed port and passes the per-port
    /// BBCreditRecoveryCount. The default parameter set is CIM, so a call that gives neither
    /// CimSession nor ComputerName binds to CIM with CimSession left null, and ProcessRecord then
    /// takes the localhost route.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsLifecycle.Enable, "MRVLFCPortBBCRCreditRecovery")]
    [OutputType(typeof(QuavatraMiviBexPortEnableBBCR))]
    public class QuavatraMiviBexCmdletsPortEnableBBCR : PSCmdlet
    {
        /// <summary>
        /// Parallel to PhyPortHandle, BBCreditRecoveryCount and, on the remote routes, CimSession
        /// or ComputerName. Element jj of each array refers to the same port, so all arrays must
        /// have the same length.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull()]
        public UInt32[] HostHandle
        {
            get
            {
                return this.hostHandle;
            }

            set
            {
                this.hostHandle = value;
            }
        }

        /// <summary>
        /// Paired with HostHandle at the same index. A CIM instance or REST target is used only
        /// when both handles match together.
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull()]
        public UInt64[] PhyPortHandle
        {
            get
            {
                return this.phyPortHandle;
            }

            set
            {
                this.phyPortHandle = value;
            }
        }

        /// <summary>
        /// Only in the CIM set. When this is non-null, ProcessRecord sends all work through
        /// ExecuteRemoteCimsession, using session jj for port jj, and ComputerName is ignored.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull()]
        public CimSession[] CimSession
        {
            get
            {
                return this.cimSession;
            }

            set
            {
                this.cimSession = value;
            }
        }

        /// <summary>
        /// Only in the REST set. Each entry must pass Utils.ValidateIPAddress, is the target of
        /// both the verify and the enable request, and is copied into PSComputerName on the output.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull()]
        public String[] ComputerName
        {
            get
            {
                return this.computerName;
            }

            set
            {
                this.computerName = value;
            }
        }

        /// <summary>
        /// Mandatory in the REST set, yet ProcessRecord still checks it for null before any request
        /// is sent. The same credential is passed to every REST call, including the handle check.
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [Credential()]
        public PSCredential Credential
        {
            get
            {
                return this.credential;
            }

            set
            {
                this.credential = value;
            }
        }

        /// <summary>
        /// One byte per port, so the range is 0 to 255. The CIM routes widen it to UInt16 as the
        /// method argument, and the REST route sends it as decimal text in the query string.
        /// </summary>
        [Parameter(Position = 5, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull()]
        public byte[] BBCreditRecoveryCount
        {
            get
            {
                return this.bbCreditRecoveryCount;
            }

            set
            {
                this.bbCreditRecoveryCount = value;
            }
        }

        /// <summary>
        /// Sends a GET to verifyhandles on the fcport resource and returns true as soon as any
        /// returned row has ReturnCode 0. A null reply or an empty collection leaves the result
        /// false. For example, hhdl 5 and phdl 7 give the query
        /// "verifyhandles?HostHandle=5&amp;PhyPortHandle=7".
        /// </summary>
        private bool ValidateHandlesOnRESTServer(String ComputerName,UInt32 hhdl,UInt64 phdl)
        {
            bool ret = false;
            String queryPath = "verifyhandles?" + "HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
            WriteDebug(queryPath.ToString());

            Collection<PSObject> retcol = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", queryPath, "Get");
            if (retcol != null)
            {
                foreach (PSObject row in retcol)
                {
                    if (Convert.ToInt32(row.Properties["ReturnCode"].Value) == 0)
                    {
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Writes one QuavatraMiviBexPortEnableBBCR per returned row. ReturnCode is read as Int32
        /// and cast to UInt32. PSComputerName comes from the address the caller passed, not from
        /// the row itself.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, String ComputerName)
        {
            foreach(PSObject row in output)
            {
                WriteDebug(row.ToString());
                QuavatraMiviBexPortEnableBBCR portclass = new QuavatraMiviBexPortEnableBBCR();
                int returnval = Convert.ToInt32(row.Properties["ReturnCode"].Value);
                portclass.ReturnValue = (UInt32)returnval;
                portclass.ResultMessage = Convert.ToString(row.Properties["ResultMessage"].Value);
                portclass.PSComputerName = Convert.ToString(ComputerName);

                WriteObject(portclass);
            }
        }

        /// <summary>
        /// Remote CIM route. The three count checks all compare against hostHandle, so any mismatch
        /// stops the command before a session is used. For each index, every instance of the class
        /// on session jj is enumerated, and the first one whose two handles both match is used.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                String message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className,message, this);
                ThrowTerminatingError(errorRecord);
            }
            if (hostHandle.Count() != CimSession.Count())
            {
                String message = "Number of 'CimSession', 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                ThrowTerminatingError(errorRecord);
            }
            if (hostHandle.Count() != bbCreditRecoveryCount.Count())
            {
                String message = "Number of 'CimSession', 'HostHandle', 'PhyPortHandle' and 'BBCreditRecoveryCount' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                ThrowTerminatingError(errorRecord);
            }
            // A port with no matching instance raises a terminating error, which stops the
            // remaining indices. Results already written for earlier indices stay in the pipeline.
            for (UInt16 jj = 0; jj < hostHandle.Count(); jj++)
            {
                IEnumerable<CimInstance> witems = CimSession[jj].EnumerateInstances("root\\qlgcfc", className);
                CimInstance cimInstance = null;

                foreach (CimInstance item in witems)
                {
                    // Convert accepts whatever numeric type the provider returns for these
                    // properties before the comparison with the requested handles.
                    uint hhdl = Convert.ToUInt32(item.CimInstanceProperties["HostHandle"].Value);
                    UInt64 phdl = Convert.ToUInt64(item.CimInstanceProperties["PhyPortHandle"].Value);
                    if (hhdl == HostHandle[jj] && phdl == PhyPortHandle[jj])
                    {
                        cimInstance = item;
                        break;
                    }
                }

                // The argument is built even when no instance matched, but it is only used in the
                // InvokeMethod branch below.
                CimMethodParametersCollection cimMethodParameters = new CimMethodParametersCollection();
                cimMethodParameters.Add(CimMethodParameter.Create("BBCreditRecoveryCount", Convert.ToUInt16(this.bbCreditRecoveryCount[jj]),
                    Microsoft.Management.Infrastructure.CimFlags.Parameter));
                                                                    
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");

                if (cimInstance != null)
                {
                    // The method's ReturnValue and its ResultMessage out parameter become the
                    // result object. PSComputerName is taken from the session so callers can tell
                    // the hosts apart.
                    CimMethodResult cimMethodResult = CimSession[jj].InvokeMethod("root\\qlgcfc", cimInstance, operationName, cimMethodParameters);

                    WriteVerbose("Done Invoke Method");

                    QuavatraMiviBexPortEnableBBCR cimMethodRes = new QuavatraMiviBexPortEnableBBCR();
                    cimMethodRes.ReturnValue = Convert.ToUInt32(cimMethodResult.ReturnValue.Value);
                    cimMethodRes.ResultMessage = Convert.ToString(cimMethodResult.OutParameters["ResultMessage"].Value);
                    cimMethodRes.PSComputerName = Convert.ToString(CimSession[jj].ComputerName);
                    WriteObject(cimMethodRes);
                }
                else
                {
                    // This text only describes the failed handle filter inside the error record.
                    // No query is run with it.
                    string Operation = "((HostHandle LIKE '" + hostHandle[jj].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[jj].ToString() + "'))";
                    ErrorRecord errorrecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[jj].ComputerName), Operation, this);
                    ThrowTerminatingError(errorrecord);
                }
            }
        }

        /// <summary>
        /// This is the local path for the HostHandle, PhyPortHandle and BBCreditRecoveryCount
        /// elements at index jj.
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 jj)
        {
            // A new localhost session is opened for each index, so a run over three ports opens
            // and closes three sessions in turn.
            CimSession cimsession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");

            IEnumerable<CimInstance> witems = cimsession.EnumerateInstances("root\\qlgcfc", className);
            CimInstance cimInstance = null;

            // There is no break here, so if several instances match, the last one enumerated is
            // the one used.
            foreach (CimInstance item in witems)
            {
                // These are direct unboxing casts, so the property values must be boxed as exactly
                // UInt32 and UInt64. This differs from the Convert calls in the remote route.
                uint hhdl = (UInt32)(item.CimInstanceProperties["HostHandle"].Value);
                UInt64 phdl = (UInt64)(item.CimInstanceProperties["PhyPortHandle"].Value);
                if (hhdl == HostHandle[jj] && phdl == PhyPortHandle[jj])
                {                  
                        cimInstance = item;
                }

            }
            CimMethodParametersCollection cimMethodParameters = new CimMethodParametersCollection();
            cimMethodParameters.Add(CimMethodParameter.Create("BBCreditRecoveryCount", Convert.ToUInt16(this.bbCreditRecoveryCount[jj]),
                 Microsoft.Management.Infrastructure.CimFlags.Parameter));
            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");

            if (cimInstance != null)
            {

                CimMethodResult cimMethodResult = cimsession.InvokeMethod("root\\qlgcfc", cimInstance, operationName, cimMethodParameters);

                WriteVerbose("Done Invoke Method");

                // The local result type has no PSComputerName, because the target is always the
                // local machine.
                QuavatraMiviBexPortEnableBBCRLocal cimMethodRes = new QuavatraMiviBexPortEnableBBCRLocal();
                cimMethodRes.ReturnValue = Convert.ToUInt32(cimMethodResult.ReturnValue.Value);
                cimMethodRes.ResultMessage = Convert.ToString(cimMethodResult.OutParameters["ResultMessage"].Value);
                WriteObject(cimMethodRes);


            }
            else
            {
                string Operation = "((HostHandle LIKE '" + hostHandle[jj].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[jj].ToString() + "'))";
                ErrorRecord errorrecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", Operation, this);
                ThrowTerminatingError(errorrecord);
            }
            // The session is released only after the result object has been written.
            cimsession.Close();
            cimsession.Dispose();
        }

        /// <summary>
        /// Chooses the route: CimSession takes precedence, then ComputerName, then localhost. Only
        /// CimException is caught, and it becomes a non-terminating error. Errors raised through
        /// ThrowTerminatingError pass through this catch unchanged.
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
                            ErrorRecord errorrecord = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(errorrecord);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                       }
                      // All three counts are checked before any network call, so mismatched arrays
                      // stop the command without sending a request.
                      if (hostHandle.Count() != phyPortHandle.Count())
                        {
                            String message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                            ThrowTerminatingError(errorRecord);
                        }
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            String message = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                            ThrowTerminatingError(errorRecord);
                        }
                        if (hostHandle.Count() != bbCreditRecoveryCount.Count())
                        {
                            String message = "Number of 'ComputerName', 'HostHandle', 'PhyPortHandle' and 'BBCreditRecoveryCount' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                            ThrowTerminatingError(errorRecord);
                        }

                        // Each index is handled in order: validate the address, verify the
                        // handles, then send the PUT. A bad entry at index 2 therefore terminates
                        // after ports 0 and 1 have already been changed.
                        for (UInt16 jj = 0; jj < ComputerName.Count(); jj++)
                        {
                            bool ret = Utils.ValidateIPAddress(ComputerName[jj]);
                            if (!ret)
                            {
                                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_Operations", "ComputerName", this);
                                ThrowTerminatingError(errorRecord);
                            }
                            else
                            {
                                ret = ValidateHandlesOnRESTServer(ComputerName[jj], hostHandle[jj], phyPortHandle[jj]);
                                if (!ret)
                                {
                                    string Operation = "((HostHandle LIKE '" + hostHandle[jj].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[jj].ToString() + "'))";
                                    ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[jj]), Operation, this);
                                    ThrowTerminatingError(errorRecord);
                                }
                                else
                                {
                                    // For example, host handle 5, port handle 7 and count 3
                                    // produce
                                    // "enablebbcr?HostHandle=5&PhyPortHandle=7&BBCreditRecoveryCount=3",
                                    // which is sent with the Put verb.
                                    string queryPath = "enablebbcr?" + "HostHandle=" + hostHandle[jj].ToString() + "&PhyPortHandle=" + phyPortHandle[jj].ToString() + "&BBCreditRecoveryCount=" + Convert.ToString(BBCreditRecoveryCount[jj]);
                                    WriteDebug(queryPath.ToString());

                                    Collection<PSObject> retcol = Utils.ExecuteRESTMethod(ComputerName[jj], credential, "fcport", queryPath, "Put");
                                    // A null reply writes nothing for that index, and the loop
                                    // moves on to the next computer.
                                    if (retcol != null)
                                    {
                                        ParseRESTOutput(retcol, ComputerName[jj]);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // The local route has no session or computer array, so only the handle and
                        // count arrays have to agree.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            String message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className,message, this);
                            ThrowTerminatingError(errorRecord);
                        }
                        if (hostHandle.Count() != bbCreditRecoveryCount.Count())
                        {
                            String message = "Number of 'BBCreditRecoveryCount', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                            ThrowTerminatingError(errorRecord);
                        }
                        for (UInt16 jj = 0; jj < hostHandle.Count(); jj++)
                        {
                            ExecuteLocalCimsession(jj);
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
                WriteError(new ErrorRecord(cimException, "CimException", ErrorCategory.NotSpecified, null));
            }
        }

        /// <summary>
        /// The CIM class enumerated on every CIM route. It is also the name given in the
        /// count-mismatch error records.
        /// </summary>
        private string className = "MiviBexFC_Port_Operations";
        /// <summary>
        /// The CIM method invoked on the matched instance.
        /// </summary>
        private string operationName = "EnableBBCrCreditRecovery";
        private UInt32[] hostHandle;
        private UInt64[] phyPortHandle;
        private CimSession[] cimSession;
        private String[] computerName;
        private PSCredential credential;
        private byte[] bbCreditRecoveryCount;
    }
    
    /// <summary>
    /// Result type for the CIM-session and REST routes. One object is written per invoked method or
    /// per REST reply row.
    /// </summary>
    public class QuavatraMiviBexPortEnableBBCR
    {
        public string ResultMessage;
        public UInt32 ReturnValue;
        public string PSComputerName;
    }

    /// <summary>
    /// Result type for the localhost route, without a computer name.
    /// </summary>
    public class QuavatraMiviBexPortEnableBBCRLocal
    {
        public string ResultMessage;
        public UInt32 ReturnValue;       
    }

    /// <summary>
    /// Cmdlet that disables credit recovery. It has the same parameters and the same three routes
    /// as the enable cmdlet, except that it takes no BBCreditRecoveryCount and sends no method
    /// arguments.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsLifecycle.Disable, "MRVLFCPortBBCRCreditRecovery")]
    [OutputType(typeof(QuavatraMiviBexPortDisableBBCR))]
    public class QuavatraMiviBexCmdletsPortDisableBBCR : PSCmdlet
    {
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull()]
        public UInt32[] HostHandle
        {
            get
            {
                return this.hostHandle;
            }

            set
            {
                this.hostHandle = value;
            }
        }

        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull()]
        public UInt64[] PhyPortHandle
        {
            get
            {
                return this.phyPortHandle;
            }

            set
            {
                this.phyPortHandle = value;
            }
        }

        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull()]
        public CimSession[] CimSession
        {
            get
            {
                return this.cimSession;
            }

            set
            {
                this.cimSession = value;
            }
        }

        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull()]
        public String[] ComputerName
        {
            get
            {
                return this.computerName;
            }

            set
            {
                this.computerName = value;
            }
        }

        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [Credential()]
        public PSCredential Credential
        {
            get
            {
                return this.credential;
            }

            set
            {
                this.credential = value;
            }
        }

        /// <summary>
        /// Same check as the enable cmdlet: true only if a verifyhandles reply row has ReturnCode
        /// 0, and false for a null or empty reply.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(String ComputerName, UInt32 hhdl, UInt64 phdl)
        {
            bool ret = false;
            String queryPath = "verifyhandles?" + "HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
            WriteDebug(queryPath.ToString());

            Collection<PSObject> retcol = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", queryPath, "Get");
            if (retcol != null)
            {
                foreach (PSObject row in retcol)
                {
                    if (Convert.ToInt32(row.Properties["ReturnCode"].Value) == 0)
                    {
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Writes one QuavatraMiviBexPortDisableBBCR per REST row, with PSComputerName taken from
        /// the address the caller passed.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, String ComputerName)
        {
            foreach (PSObject row in output)
            {
                WriteDebug(row.ToString());
                QuavatraMiviBexPortDisableBBCR portclass = new QuavatraMiviBexPortDisableBBCR();
                int returnval = Convert.ToInt32(row.Properties["ReturnCode"].Value);
                portclass.ReturnValue = (UInt32)returnval;
                portclass.ResultMessage = Convert.ToString(row.Properties["ResultMessage"].Value);
                portclass.PSComputerName = Convert.ToString(ComputerName);

                WriteObject(portclass);
            }
        }

        /// <summary>
        /// Only the handle and session counts are compared, because this cmdlet has no per-port
        /// count array.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                String message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className,message, this);
                ThrowTerminatingError(errorRecord);
            }
            if (hostHandle.Count() != CimSession.Count())
            {
                String message = "Number of 'CimSession', 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                ThrowTerminatingError(errorRecord);
            }

            // The first instance matching both handles on session jj is used. If none matches, a
            // terminating error stops the remaining indices.
            for (UInt16 jj = 0; jj < hostHandle.Count(); jj++)
            {
                IEnumerable<CimInstance> witems = CimSession[jj].EnumerateInstances("root\\qlgcfc", className);
                CimInstance cimInstance = null;

                foreach (CimInstance item in witems)
                {
                    uint hhdl = Convert.ToUInt32(item.CimInstanceProperties["HostHandle"].Value);
                    UInt64 phdl = Convert.ToUInt64(item.CimInstanceProperties["PhyPortHandle"].Value);
                    if (hhdl == HostHandle[jj] && phdl == PhyPortHandle[jj])
                    {
                        cimInstance = item;
                        break;
                    }
                }

                // The collection stays empty, so the method is invoked with no input arguments.
                CimMethodParametersCollection cimMethodParameters = new CimMethodParametersCollection();

                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");

                if (cimInstance != null)
                {
                    CimMethodResult cimMethodResult = CimSession[jj].InvokeMethod("root\\qlgcfc", cimInstance, operationName, cimMethodParameters);

                    WriteVerbose("Done Invoke Method");

                    QuavatraMiviBexPortDisableBBCR cimMethodRes = new QuavatraMiviBexPortDisableBBCR();
                    cimMethodRes.ReturnValue = Convert.ToUInt32(cimMethodResult.ReturnValue.Value);
                    cimMethodRes.ResultMessage = Convert.ToString(cimMethodResult.OutParameters["ResultMessage"].Value);
                    cimMethodRes.PSComputerName = Convert.ToString(CimSession[jj].ComputerName);
                    WriteObject(cimMethodRes);
                }
                else
                {
                    string Operation = "((HostHandle LIKE '" + hostHandle[jj].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[jj].ToString() + "'))";
                    ErrorRecord errorrecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[jj].ComputerName), Operation, this);
                    ThrowTerminatingError(errorrecord);
                }
            }
        }

        /// <summary>
        /// Localhost route for one index. It opens a private session, finds the instance, invokes
        /// the disable method and writes a local result.
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 jj)
        {
            CimSession cimsession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");

            IEnumerable<CimInstance> witems = cimsession.EnumerateInstances("root\\qlgcfc", className);
            CimInstance cimInstance = null;

            // If several instances match, the last one wins.
            foreach (CimInstance item in witems)
            {
                // Direct unboxing casts, so the property values must be exactly UInt32 and UInt64.
                uint hhdl = (UInt32)(item.CimInstanceProperties["HostHandle"].Value);
                UInt64 phdl = (UInt64)(item.CimInstanceProperties["PhyPortHandle"].Value);
                if (hhdl == HostHandle[jj] && phdl == PhyPortHandle[jj])
                {                 
                        cimInstance = item;
                }
            }
            CimMethodParametersCollection cimMethodParameters = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");

            if (cimInstance != null)
            {

                CimMethodResult cimMethodResult = cimsession.InvokeMethod("root\\qlgcfc", cimInstance, operationName, cimMethodParameters);

                WriteVerbose("Done Invoke Method");

                // As on the enable side, the local result carries only ReturnValue and
                // ResultMessage.
                QuavatraMiviBexPortDisableBBCRLocal cimMethodRes = new QuavatraMiviBexPortDisableBBCRLocal();
                cimMethodRes.ReturnValue = Convert.ToUInt32(cimMethodResult.ReturnValue.Value);
                cimMethodRes.ResultMessage = Convert.ToString(cimMethodResult.OutParameters["ResultMessage"].Value);
                WriteObject(cimMethodRes);


            }
            else
            {
                string Operation = "((HostHandle LIKE '" + hostHandle[jj].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[jj].ToString() + "'))";
                ErrorRecord errorrecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", Operation, this);
                ThrowTerminatingError(errorrecord);
            }
            cimsession.Close();
            cimsession.Dispose();
        }

        /// <summary>
        /// Same route selection as the enable cmdlet. CimSession wins, then ComputerName with a
        /// credential, then localhost. Only CimException is turned into a non-terminating error.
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
                            ErrorRecord errorrecord = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(errorrecord);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        // The REST route checks only handle and computer counts before the first
                        // request is sent.
                        if (hostHandle.Count() != phyPortHandle.Count())
                        {
                            String message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                            ThrowTerminatingError(errorRecord);
                        }
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            String message = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                            ThrowTerminatingError(errorRecord);
                        }

                        // Address check, handle verification and PUT run per index, so earlier
                        // ports are already disabled if a later entry fails.
                        for (UInt16 jj = 0; jj < ComputerName.Count(); jj++)
                        {
                            bool ret = Utils.ValidateIPAddress(ComputerName[jj]);
                            if (!ret)
                            {
                                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_Operations", "ComputerName", this);
                                ThrowTerminatingError(errorRecord);
                            }
                            else
                            {
                                ret = ValidateHandlesOnRESTServer(ComputerName[jj], hostHandle[jj], phyPortHandle[jj]);
                                if (!ret)
                                {
                                    string Operation = "((HostHandle LIKE '" + hostHandle[jj].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[jj].ToString() + "'))";
                                    ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[jj]), Operation, this);
                                    ThrowTerminatingError(errorRecord);
                                }
                                else
                                {
                                    // For example, host handle 5 and port handle 7 produce
                                    // "disablebbcr?HostHandle=5&PhyPortHandle=7", which has no
                                    // count argument.
                                    string queryPath = "disablebbcr?" + "HostHandle=" + hostHandle[jj].ToString() + "&PhyPortHandle=" + phyPortHandle[jj].ToString();
                                    WriteDebug(queryPath.ToString());

                                    Collection<PSObject> retcol = Utils.ExecuteRESTMethod(ComputerName[jj], credential, "fcport", queryPath, "Put");
                                    if (retcol != null)
                                    {
                                        ParseRESTOutput(retcol, ComputerName[jj]);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            String message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className,message, this);
                            ThrowTerminatingError(errorRecord);
                        }
                        // Each index opens its own localhost session through
                        // ExecuteLocalCimsession.
                        for (UInt16 jj = 0; jj < hostHandle.Count(); jj++)
                        {
                            ExecuteLocalCimsession(jj);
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
                WriteError(new ErrorRecord(cimException, "CimException", ErrorCategory.NotSpecified, null));
            }
        }

        [Parameter(Position = 5, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull()]
        private string className = "MiviBexFC_Port_Operations";
        /// <summary>
        /// Name of the CIM method invoked on the matched MiviBexFC_Port_Operations instance.
        /// </summary>
        private string operationName = "DisableBBCrCreditRecovery";
        private UInt32[] hostHandle;
        private UInt64[] phyPortHandle;
        private CimSession[] cimSession;
        private String[] computerName;
        private PSCredential credential;
    }
    
    /// <summary>
    /// Result type for the CIM-session and REST routes of the disable cmdlet.
    /// </summary>
    public class QuavatraMiviBexPortDisableBBCR
    {
        public string ResultMessage;
        public UInt32 ReturnValue;
        public string PSComputerName;
    }

    /// <summary>
    /// Result type for the disable cmdlet's localhost route, without a computer name.
    /// </summary>
    public class QuavatraMiviBexPortDisableBBCRLocal
    {
        public string ResultMessage;
        public UInt32 ReturnValue;
    }
}
