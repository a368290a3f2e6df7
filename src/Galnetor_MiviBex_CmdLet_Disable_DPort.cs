/*
 * Invokes the DisableDPort method of the adapter's CIM provider for each handle pair the caller
 * gives, or sends the matching REST request, and writes one result object per port. HostHandle and
 * PhyPortHandle are parallel arrays: index c of each, together with CimSession[c] or
 * ComputerName[c] when those are bound, names one port on one target. ProcessRecord picks one of
 * three routes for each pipeline record: CIM sessions the caller passes, REST servers addressed by
 * IP with a credential, or a new localhost CIM session for each pair. Every route first checks
 * that the array lengths agree, and a pair that matches no instance, or fails server verification,
 * ends the record with a terminating error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;
using Microsoft.PowerShell.Commands;

namespace GarsaRel
{
    /// <summary>
    /// CIM is the default parameter set, so a call that names neither CimSession nor ComputerName
    /// binds to CIM with CimSession null, and ProcessRecord treats that as the local-machine route;
    /// the REST set adds ComputerName and makes Credential mandatory.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsLifecycle.Disable, "MRVLFCDPort")]
    [OutputType(typeof(QuavatraMiviBexDisableDPort))]
    public class QuavatraMiviBexCmdletDisableDPort : PSCmdlet
    {
        /// <summary>
        /// CIM class enumerated under root\qlgcfc to find the target port instance; it is also
        /// passed as the target in the argument-count and not-found error records.
        /// </summary>
        private string className = "MiviBexFC_DPort_DiagTest";
        /// <summary>
        /// Name of the CIM method invoked on the matched instance; it is always called with an
        /// empty parameter collection.
        /// </summary>
        private string operationName = "DisableDPort";
        /// <summary>
        /// Backing stores for the parameters; the handle arrays are read by the same index as the
        /// session or host array, so each index describes one port on one target.
        /// </summary>
        private uint[] hostHandle;
        private ulong[] phyPortHandle;
        private CimSession[] cimSession;
        private string[] computerName;
        /// <summary>
        /// Starts null; the REST route refuses a null credential with a terminating error before it
        /// builds any request.
        /// </summary>
        private PSCredential credential = null;

        /// <summary>
        /// Mandatory in both sets and bindable from the pipeline; HostHandle @(1,2) with
        /// PhyPortHandle @(10,20) targets two ports, while @(1,2) with @(10) is refused by the
        /// count check before any call is made.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public uint[] HostHandle
        {
            get
            {
                return hostHandle;
            }

            set
            {
                hostHandle = value;
            }
        }

        /// <summary>
        /// Compared as a 64-bit value against each instance's PhyPortHandle property and placed as
        /// text in the REST query.
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public ulong[] PhyPortHandle
        {
            get
            {
                return phyPortHandle;
            }

            set
            {
                phyPortHandle = value;
            }
        }

        /// <summary>
        /// Only in the CIM set; session c serves the handle pair at index c, so this array must be
        /// exactly as long as HostHandle.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get
            {
                return cimSession;
            }

            set
            {
                cimSession = value;
            }
        }

        /// <summary>
        /// Only in the REST set; each entry is passed to Utils.ValidateIPAddress inside the request
        /// loop, and an entry it rejects stops the record.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get
            {
                return computerName;
            }

            set
            {
                computerName = value;
            }
        }

        /// <summary>
        /// Mandatory within the REST set; the same credential is used for every host, both for the
        /// handle check and for the PUT.
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [Credential()]
        public PSCredential Credential
        {
            get
            {
                return credential;
            }

            set
            {
                credential = value;
            }
        }

        /// <summary>
        /// Sends a GET with a verifyhandles query on the fcport resource and returns true as soon
        /// as any returned object has ReturnCode 0; a null reply, or one in which no object reports
        /// 0, gives false. The credential is read from the field, not passed in.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(String ComputerName, uint hhdl, ulong phdl)
        {
            bool result = false;
            String targetobject = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
            WriteDebug(targetobject.ToString());
            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", targetobject, "Get");
            if (output != null)
            {
                foreach (PSObject pso in output)
                {
                    int ReturnCode_val = Convert.ToInt32(pso.Properties["ReturnCode"].Value);
                    if (ReturnCode_val == 0)
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Writes one result object for each object in the REST reply, so a reply of three objects
        /// yields three results, each stamped with the given computer name. ReturnCode is cast to
        /// uint, so in the default unchecked context a code of -1 would appear as 4294967295.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, String ComputerName)
        {
            foreach (PSObject pso in output)
            {
                WriteDebug(pso.ToString());
                QuavatraMiviBexDisableDPort parsedoutput = new QuavatraMiviBexDisableDPort();
                int ReturnCode_val = Convert.ToInt32(pso.Properties["ReturnCode"].Value);
                parsedoutput.ReturnValue = (uint)(ReturnCode_val);
                parsedoutput.ResultMessage = Convert.ToString(pso.Properties["ResultMessage"].Value);
                parsedoutput.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(parsedoutput);
            }
        }

        /// <summary>
        /// Handles caller-supplied sessions: after both count checks, session c is searched for the
        /// instance whose HostHandle and PhyPortHandle equal the pair at index c, and the method is
        /// invoked on the first match. An unmatched pair raises a terminating error, so pairs after
        /// it are not processed, though results for earlier pairs are already written. The sessions
        /// belong to the caller and are not closed here.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if (this.hostHandle.Count() != this.PhyPortHandle.Count())
            {
                string errorMessage = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errorMessage, this);
                ThrowTerminatingError(errorRecord);
            }

            // This check runs only after the handle arrays agree; for example, two pairs with one
            // session fail here.
            if (this.hostHandle.Count() != this.CimSession.Count())
            {
                string errorMessage = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errorMessage, this);
                ThrowTerminatingError(errorRecord);
            }

            for (ushort c = 0; c < this.hostHandle.Count(); c++)
            {
                // Every instance of the class is enumerated over the session and matched on the
                // client side; Convert lets a property stored as another numeric type still
                // compare.
                IEnumerable<CimInstance> cimInstanceEnumerator = CimSession[c].EnumerateInstances("root\\qlgcfc", className);

                CimInstance cimInstance = null;
                foreach (CimInstance cimInst in cimInstanceEnumerator)
                {
                    uint hHandle = Convert.ToUInt32(cimInst.CimInstanceProperties["HostHandle"].Value);
                    ulong pHandle = Convert.ToUInt64(cimInst.CimInstanceProperties["PhyPortHandle"].Value);

                    if (hHandle == HostHandle[c] && pHandle == PhyPortHandle[c])
                    {
                        cimInstance = cimInst;
                        break;
                    }
                }
                // No input parameters are added, so the method is called with an empty collection.
                CimMethodParametersCollection cimParameters = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");
                if (cimInstance != null)
                {
                    CimMethodResult cmr = CimSession[c].InvokeMethod("root\\qlgcfc", cimInstance, this.operationName, cimParameters);
                    WriteVerbose("Done Invoke Method");
                    // The result object here is QuavatraMiviBexEnableDPort, not the Disable
                    // output type declared on this class.
                    QuavatraMiviBexEnableDPort ps = new QuavatraMiviBexEnableDPort();
                    ps.ReturnValue = Convert.ToUInt32(cmr.ReturnValue.Value);
                    ps.ResultMessage = Convert.ToString(cmr.OutParameters["ResultMessage"].Value);
                    ps.PSComputerName = Convert.ToString(CimSession[c].ComputerName);
                    WriteObject(ps);
                }
                else
                {
                    // The message has the form of a filter on both handles: HostHandle 1 with
                    // PhyPortHandle 10 gives ((HostHandle LIKE '1')) AND ((PhyPortHandle LIKE
                    // '10')), and the session's computer name is reported as the target.
                    string errorMessage = "((HostHandle LIKE '" + hostHandle[c].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[c].ToString() + "'))";
                    ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[c].ComputerName), errorMessage, this);
                    ThrowTerminatingError(errorRecord);
                }
            }
        }

        /// <summary>
        /// Uses the HostHandle / PhyPortHandle pair at index c on the local machine.
        /// </summary>
        private void ExecuteLocalCimsession(ushort c)
        {
            // A new session to localhost is opened on each call, one per handle pair, and it is
            // closed and disposed at the end of the method.
            CimSession cimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> cimInstanceEnumerator = cimSession.EnumerateInstances("root\\qlgcfc", className);

            CimInstance cimInstance = null;
            foreach (CimInstance cimInst in cimInstanceEnumerator)
            {
                // These direct unboxing casts need the properties to arrive as exactly uint and
                // ulong; any other type throws InvalidCastException, which the CimException
                // handler in ProcessRecord does not catch.
                uint hHandle = (uint)cimInst.CimInstanceProperties["HostHandle"].Value;
                ulong pHandle = (ulong)cimInst.CimInstanceProperties["PhyPortHandle"].Value;

                // The loop does not stop at a match, so if several instances carry the same pair,
                // the last one enumerated is used.
                if (hHandle == HostHandle[c] && pHandle == PhyPortHandle[c])
                {
                    cimInstance = cimInst;
                }
            }
            CimMethodParametersCollection cimParameters = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");

            WriteVerbose("Added CIM Method Paramters");

            if (cimInstance != null)
            {
                CimMethodResult cmr = cimSession.InvokeMethod("root\\qlgcfc", cimInstance, this.operationName, cimParameters);

                WriteVerbose("Done Invoke Method");

                // The local result has no computer name; only ReturnValue and ResultMessage are
                // set.
                QuavatraMiviBexEnableDPortLocal ps = new QuavatraMiviBexEnableDPortLocal();

                ps.ReturnValue = Convert.ToUInt32(cmr.ReturnValue.Value);
                ps.ResultMessage = Convert.ToString(cmr.OutParameters["ResultMessage"].Value);
                WriteObject(ps);
            }
            else
            {
                // The filter-style message is the same as on the remote route, with localhost
                // named as the target.
                string errorMessage = "((HostHandle LIKE '" + hostHandle[c].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[c].ToString() + "'))";
                ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", errorMessage, this);
                ThrowTerminatingError(errorRecord);
            }
            cimSession.Close();
            cimSession.Dispose();
        }

        /// <summary>
        /// Chooses the route for each pipeline record: a bound CimSession array goes to
        /// ExecuteRemoteCimsession, otherwise a ComputerName array selects REST, and with neither,
        /// every pair runs on localhost. Only CimException is caught and turned into a
        /// non-terminating error; terminating errors raised inside, and any other exception,
        /// propagate out of the cmdlet.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Credential is mandatory in the REST set, but this check still stops a
                        // null value before any request is built.
                        if (this.credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord errorRecord = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(errorRecord);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        if (this.hostHandle.Count() != this.phyPortHandle.Count())
                        {
                            string errorMessage = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errorMessage, this);
                            ThrowTerminatingError(errorRecord);
                        }

                        // The host list must match the handle count too, so three hosts need three
                        // handle pairs.
                        if (this.hostHandle.Count() != this.ComputerName.Count())
                        {
                            string errorMessage = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errorMessage, this);
                            ThrowTerminatingError(errorRecord);
                        }

                        for (ushort c = 0; c < this.ComputerName.Count(); c++)
                        {
                            if (Utils.ValidateIPAddress(ComputerName[c]) == false)
                            {
                                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_Operations", "ComputerName", this);
                                ThrowTerminatingError(errorRecord);
                            }

                            // The handles are verified on the server before the change, so an
                            // unknown pair stops the record with a not-found error and no PUT is
                            // sent for it.
                            if (!ValidateHandlesOnRESTServer(this.ComputerName[c], this.hostHandle[c], this.phyPortHandle[c]))
                            {
                                string errortarget = "((HostHandle LIKE '" + this.hostHandle[c].ToString() + "')) AND ((PhyPortHandle LIKE '" + this.phyPortHandle[c].ToString() + "'))";
                                ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(this.ComputerName[c]), errortarget, this);
                                ThrowTerminatingError(errorRecord);
                            }

                            // The PUT carries both handles and Value=0 in the query, for example
                            // dport?HostHandle=1&PhyPortHandle=10&Value=0 on the fcport resource.
                            String targetobject = "dport?HostHandle=" + this.hostHandle[c].ToString() + "&PhyPortHandle=" + this.phyPortHandle[c].ToString() + "&Value=0";
                            WriteDebug(targetobject.ToString());
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(this.ComputerName[c], this.credential, "fcport", targetobject, "Put");

                            // A null reply writes nothing for this host, and the loop moves on to
                            // the next one.
                            if (output != null)
                            {
                                ParseRESTOutput(output, this.ComputerName[c]);
                            }
                        }
                    }
                    else
                    {
                        // The local route checks only the two handle arrays, because there is no
                        // host or session list to match against.
                        if (this.hostHandle.Count() != this.PhyPortHandle.Count())
                        {
                            string errorMessage = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errorMessage, this);
                            ThrowTerminatingError(errorRecord);
                        }
                        for (ushort c = 0; c < this.hostHandle.Count(); c++)
                        {
                            ExecuteLocalCimsession(c);
                        }
                    }
                }
                else
                {
                    ExecuteRemoteCimsession();
                }
            }
            catch (CimException ce)
            {
                // The CIM failure is reported as a non-terminating error with the class name as
                // target; results already written for earlier pairs remain, and later pairs in
                // this record are skipped.
                WriteError(new ErrorRecord(ce, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }

    /// <summary>
    /// Result written by the REST route, one per reply object: the server's ReturnCode as
    /// ReturnValue, its ResultMessage, and the host the reply came from.
    /// </summary>
    public class QuavatraMiviBexDisableDPort
    {
        public string ResultMessage;
        public UInt32 ReturnValue;
        public String PSComputerName;
    }

    /// <summary>
    /// Same result shape as above, but without a computer name.
    /// </summary>
    public class QuavatraMiviBexDisableDPortLocal
    {
        public string ResultMessage;
        public UInt32 ReturnValue;
    }
}
