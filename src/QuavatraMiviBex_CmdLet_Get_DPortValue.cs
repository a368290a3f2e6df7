/*
 * Invokes the getAdapterNVRAMVarEnableDPortValue CIM method, or an equivalent REST GET on the
 * fcport resource, for each given port, and writes one result per port with the
 * NVRAMVarEnableDPort value as a string. HostHandle and PhyPortHandle are parallel arrays; index c
 * of each, together with CimSession[c] or ComputerName[c] when those are given, names one port on
 * one target. ProcessRecord picks the route: sessions the caller passes, IP-addressed REST servers
 * with a credential, or a new localhost session for each pair. The REST route verifies the handles
 * with a separate GET before reading, and any pair that matches nothing raises a terminating
 * error.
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
    /// Because CIM is the default set, omitting both CimSession and ComputerName leaves CimSession
    /// null and sends the call down the local path; the REST set needs ComputerName bound and
    /// Credential supplied.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsCommon.Get, "MRVLFCAdapterNVRAMVarEnableDPortValue")]
    [OutputType(typeof(QuavatraMiviBexDportValue))]
    public class QuavatraMiviBexCmdletGetDPortValue : PSCmdlet
    {
        /// <summary>
        /// Class enumerated under root\qlgcfc to locate the port instance, and the target named in
        /// the argument-count and not-found errors.
        /// </summary>
        private string className = "MiviBexFC_DPort_DiagTest";
        /// <summary>
        /// Query method invoked with an empty parameter collection; its NVRAMVarEnableDPort and
        /// ResultMessage out parameters fill the result.
        /// </summary>
        private string operationName = "getAdapterNVRAMVarEnableDPortValue";
        /// <summary>
        /// Backing stores for the parameters; entry c of each handle array is read together with
        /// entry c of the session or host array.
        /// </summary>
        private uint[] hostHandle;
        private ulong[] phyPortHandle;
        private CimSession[] cimSession;
        private string[] computerName;
        /// <summary>
        /// Stays null unless bound; the REST route turns a null value into a terminating error.
        /// </summary>
        private PSCredential credential = null;

        /// <summary>
        /// HostHandle[c] pairs with PhyPortHandle[c]: handles 1,2 with ports 10,20 read two ports,
        /// while 1,2 with only 10 is refused by the count check.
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
        /// Matched as a 64-bit value against each instance's PhyPortHandle and written as decimal
        /// text into the REST queries.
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
        /// Only in the CIM set; there must be one session per handle pair, used at the same index.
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
        /// Only in the REST set; each address is checked with Utils.ValidateIPAddress just before
        /// that host is queried.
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
        /// Required in the REST set; one credential is used for every host and for both the verify
        /// and the read request.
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
        /// Returns true only if the verifyhandles GET returns at least one object whose ReturnCode
        /// is 0; a null reply or only non-zero codes yield false, which the caller reports as a
        /// not-found error.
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
        /// For each reply object, the Value property is copied into NVRAMVarEnableDPort as a
        /// string, alongside ReturnCode and ResultMessage, and one result tagged with the queried
        /// host is written; ReturnCode 0 becomes ReturnValue 0.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, String ComputerName)
        {
            foreach (PSObject pso in output)
            {
                WriteDebug(pso.ToString());
                QuavatraMiviBexDportValue parsedoutput = new QuavatraMiviBexDportValue();
                int ReturnCode_val = Convert.ToInt32(pso.Properties["ReturnCode"].Value);
                parsedoutput.ReturnValue = (uint)(ReturnCode_val);
                parsedoutput.NVRAMVarEnableDPort = Convert.ToString(pso.Properties["Value"].Value);
                parsedoutput.ResultMessage = Convert.ToString(pso.Properties["ResultMessage"].Value);
                parsedoutput.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(parsedoutput);
            }
        }

        /// <summary>
        /// Runs the read over caller-supplied sessions: after the handle and session counts are
        /// checked, session c is scanned for the instance matching pair c, and the query method is
        /// invoked on it. A pair with no instance ends the record with a terminating error after
        /// the earlier pairs' results have been written. The caller's sessions are left open.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if (this.hostHandle.Count() != this.PhyPortHandle.Count())
            {
                string errorMessage = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errorMessage, this);
                ThrowTerminatingError(errorRecord);
            }

            // The session count is compared only after the two handle arrays agree, so with three
            // pairs and two sessions this is the check that fails.
            if (this.hostHandle.Count() != this.CimSession.Count())
            {
                string errorMessage = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errorMessage, this);
                ThrowTerminatingError(errorRecord);
            }

            for (ushort c = 0; c < this.hostHandle.Count(); c++)
            {
                // All instances of the class come back from the session, and the handle comparison
                // happens here on the client.
                IEnumerable<CimInstance> cimInstanceEnumerator = CimSession[c].EnumerateInstances("root\\qlgcfc", className);

                CimInstance cimInstance = null;
                foreach (CimInstance cimInst in cimInstanceEnumerator)
                {
                    uint hHandle = Convert.ToUInt32(cimInst.CimInstanceProperties["HostHandle"].Value);
                    ulong pHandle = Convert.ToUInt64(cimInst.CimInstanceProperties["PhyPortHandle"].Value);

                    // The loop stops at the first instance whose handles both match.
                    if (hHandle == HostHandle[c] && pHandle == PhyPortHandle[c])
                    {
                        cimInstance = cimInst;
                        break;
                    }
                }
                CimMethodParametersCollection cimParameters = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");
                if (cimInstance != null)
                {
                    CimMethodResult cmr = CimSession[c].InvokeMethod("root\\qlgcfc", cimInstance, this.operationName, cimParameters);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexDportValue ps = new QuavatraMiviBexDportValue();
                    ps.ReturnValue = Convert.ToUInt32(cmr.ReturnValue.Value);
                    // Convert.ToString turns a null out-parameter value into an empty string, so a
                    // reply with no value still yields an object.
                    ps.NVRAMVarEnableDPort = Convert.ToString(cmr.OutParameters["NVRAMVarEnableDPort"].Value);
                    ps.ResultMessage = Convert.ToString(cmr.OutParameters["ResultMessage"].Value);
                    ps.PSComputerName = Convert.ToString(CimSession[c].ComputerName);
                    WriteObject(ps);
                }
                else
                {
                    // For pair 1 and 10 the target text reads ((HostHandle LIKE '1')) AND
                    // ((PhyPortHandle LIKE '10')), reported against the session's computer name.
                    string errorMessage = "((HostHandle LIKE '" + hostHandle[c].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[c].ToString() + "'))";
                    ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[c].ComputerName), errorMessage, this);
                    ThrowTerminatingError(errorRecord);
                }
            }
        }

        /// <summary>
        /// Handles the handle pair at index c when neither a session nor a host is given.
        /// </summary>
        private void ExecuteLocalCimsession(ushort c)
        {
            // Each call opens its own session to localhost and closes and disposes it at the end
            // of the method.
            CimSession cimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> cimInstanceEnumerator = cimSession.EnumerateInstances("root\\qlgcfc", className);

            CimInstance cimInstance = null;
            foreach (CimInstance cimInst in cimInstanceEnumerator)
            {
                // These unboxing casts need the properties to arrive as exactly uint and ulong;
                // another numeric type throws InvalidCastException, which is not a CimException.
                uint hHandle = (uint)cimInst.CimInstanceProperties["HostHandle"].Value;
                ulong pHandle = (ulong)cimInst.CimInstanceProperties["PhyPortHandle"].Value;

                // With no break, if several instances share the pair, the last one enumerated is
                // the one queried.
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

                // The local result carries the value, return code and message but no computer
                // name.
                QuavatraMiviBexDportValueLocal ps = new QuavatraMiviBexDportValueLocal();
                ps.ReturnValue = Convert.ToUInt32(cmr.ReturnValue.Value);
                ps.NVRAMVarEnableDPort = Convert.ToString(cmr.OutParameters["NVRAMVarEnableDPort"].Value);
                ps.ResultMessage = Convert.ToString(cmr.OutParameters["ResultMessage"].Value);
                WriteObject(ps);
            }
            else
            {
                // Same filter-style target text as the remote route, with localhost as the
                // computer.
                string errorMessage = "((HostHandle LIKE '" + hostHandle[c].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[c].ToString() + "'))";
                ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", errorMessage, this);
                ThrowTerminatingError(errorRecord);
            }
            cimSession.Close();
            cimSession.Dispose();
        }

        /// <summary>
        /// Routes each pipeline record: CimSession bound goes to ExecuteRemoteCimsession,
        /// ComputerName bound goes to REST, and neither runs every pair on localhost. A
        /// CimException becomes a non-terminating error, while the terminating errors raised by the
        /// checks propagate and stop the cmdlet.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Even though Credential is mandatory in this set, a null value is stopped
                        // here before any request.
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

                        // Each host needs its own handle pair, so the host count must equal the
                        // handle count.
                        if (this.hostHandle.Count() != this.ComputerName.Count())
                        {
                            string errorMessage = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errorMessage, this);
                            ThrowTerminatingError(errorRecord);
                        }

                        for (ushort c = 0; c < this.ComputerName.Count(); c++)
                        {
                            // Addresses are checked inside the loop, so with two hosts where only
                            // the second is not an IP address, the first host's value is already
                            // written before the record stops.
                            if (Utils.ValidateIPAddress(ComputerName[c]) == false)
                            {
                                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_Operations", "ComputerName", this);
                                ThrowTerminatingError(errorRecord);
                            }

                            if (!ValidateHandlesOnRESTServer(this.ComputerName[c], this.hostHandle[c], this.phyPortHandle[c]))
                            {
                                string errortarget = "((HostHandle LIKE '" + this.hostHandle[c].ToString() + "')) AND ((PhyPortHandle LIKE '" + this.phyPortHandle[c].ToString() + "'))";
                                ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(this.ComputerName[c]), errortarget, this);
                                ThrowTerminatingError(errorRecord);
                            }

                            // The read request carries only the two handles, for example
                            // dport?HostHandle=1&PhyPortHandle=10, and is sent as a GET, with no
                            // Value field.
                            String targetobject = "dport?HostHandle=" + this.hostHandle[c].ToString() + "&PhyPortHandle=" + this.phyPortHandle[c].ToString();
                            WriteDebug(targetobject.ToString());
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(this.ComputerName[c], this.credential, "fcport", targetobject, "Get");

                            // When the REST call returns null, nothing is written for that host
                            // and the next host is queried.
                            if (output != null)
                            {
                                ParseRESTOutput(output, this.ComputerName[c]);
                            }
                        }
                    }
                    else
                    {
                        // Without sessions or hosts, only the two handle arrays need to agree.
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
                // Earlier results stay written; the CIM failure is reported with the class name as
                // target, and later pairs in this record are not processed.
                WriteError(new ErrorRecord(ce, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }

    /// <summary>
    /// Result written by the remote CIM route and by the REST route: the value as a string, the
    /// return code, the message and the computer that answered.
    /// </summary>
    public class QuavatraMiviBexDportValue
    {
        public string NVRAMVarEnableDPort;
        public string ResultMessage;
        public UInt32 ReturnValue;
        public String PSComputerName;
    }

    /// <summary>
    /// Result written by the local route; it matches the shape above but has no computer name.
    /// </summary>
    public class QuavatraMiviBexDportValueLocal
    {
        public string NVRAMVarEnableDPort;
        public string ResultMessage;
        public UInt32 ReturnValue;
    }
}
