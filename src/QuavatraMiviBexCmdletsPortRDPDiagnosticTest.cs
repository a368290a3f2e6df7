/*
 * Runs a Fibre Channel RDP diagnostic test on port pairs, where each pair is a HostHandle and the
 * PhyPortHandle at the same array index. ProcessRecord picks one of three paths: remote CIM
 * sessions, REST calls to computers named by address with a credential, or a fresh local CIM
 * session for each pair. The CIM paths find the class instance whose handles match and invoke
 * RunDiagTest on it with no arguments. The REST path first verifies the handles and then fetches
 * rdpdata. Results are written as objects whose RdpData is always a string array; count
 * mismatches, bad addresses and unmatched handles raise terminating errors.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Collections.ObjectModel;
using Microsoft.Management.Infrastructure;
using System.Linq;

namespace GarsaRel
{
    /// <summary>
    /// With neither CimSession nor ComputerName bound, the default CIM set applies and
    /// ProcessRecord takes the local path, because both of those parameters are then null.
    /// </summary>
    [Cmdlet("Start", "MRVLFCPortRDPDiagnosticTest", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexPortRDPTest))]

    public class QuavatraMiviBexCmdletsPortRDPDiagnosticTest : PSCmdlet
    {
        /// <summary>
        /// Serves both as the CIM class enumerated in root\qlgcfc and as the source name handed to
        /// the Utils error helpers.
        /// </summary>
        private string className = "MiviBexFC_Port_FCRDP_DiagTest";
        /// <summary>
        /// Name of the CIM method invoked on the matched instance in both the remote and local CIM
        /// paths.
        /// </summary>
        private string operationName = "RunDiagTest";


        private uint[] hostHandle;
        /// <summary>
        /// Mandatory in every parameter set; entry i pairs with PhyPortHandle entry i, so the two
        /// arrays must have equal length or the cmdlet stops with a terminating error.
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

        private UInt64[] phyPortHandle;
        /// <summary>
        /// Matched by index against HostHandle; a CIM instance is selected only when both handle
        /// values equal the entries at the same index.
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt64[] PhyPortHandle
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

        private CimSession[] cimSession;
        /// <summary>
        /// Session i serves pair i, so the session count must equal the HostHandle count, which
        /// ExecuteRemoteCimsession checks before any call.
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

        private string[] computerName;
        /// <summary>
        /// Each entry must pass Utils.ValidateIPAddress and is paired by index with the handles, so
        /// the count must match HostHandle.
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

        private PSCredential credential;
        /// <summary>
        /// Mandatory only in the REST set; ProcessRecord still checks it for null before making any
        /// REST call.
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
        /// Sends a GET to the fcport resource and returns true as soon as any returned item has
        /// ReturnCode 0; a null result or no zero code gives false. Example: hhdl 3 and phdl 7
        /// build "verifyhandles?HostHandle=3&amp;PhyPortHandle=7".
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName, uint hhdl, ulong phdl)
        {
            
            bool returnValue = false;
            string queryArgs = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();

            WriteDebug(queryArgs.ToString());
            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", queryArgs, "Get");
            if (output != null)
            {
                foreach (PSObject item in output)
                {
                    if (Convert.ToInt32(item.Properties["ReturnCode"].Value) == 0)
                    {
                        returnValue = true;
                        break;
                    }
                }
            }
            return returnValue;
        }
        /// <summary>
        /// Writes one result object per returned item. The RdpData property is read as an object
        /// array with each element taken as a string, ReturnCode goes through int into uint, and
        /// every object is tagged with the computer name it came from.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            foreach (PSObject item in output)
            {
                {
                    // A new list for each item keeps each result's RdpData separate from the
                    // others.
                    List<string> rdpList = new List<string>();
                    foreach (string item1 in (object[])item.Properties["RdpData"].Value)
                    {
                        rdpList.Add(Convert.ToString(item1));
                    }
                    WriteDebug("Created PhyPortHandles");
                    QuavatraMiviBexPortRDPTest cmdletOut = new QuavatraMiviBexPortRDPTest();
                    int retValue = Convert.ToInt32(item.Properties["ReturnCode"].Value);
                    cmdletOut.ReturnValue = (uint) retValue;
                    cmdletOut.ResultMessage = Convert.ToString(item.Properties["ResultMessage"].Value);
                    cmdletOut.RdpData = rdpList.ToArray();
                    cmdletOut.PSComputerName = Convert.ToString(ComputerName);
                    WriteObject(cmdletOut);
                }
            }

        }
        /// <summary>
        /// Checks that the counts agree, then for each index enumerates the class on session i and
        /// picks the first instance whose handles match. It invokes RunDiagTest on that instance,
        /// or stops with a terminating error if none matched.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                string strError1 = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, strError1, this);
                ThrowTerminatingError(error);
            }

            if (hostHandle.Count() != CimSession.Count())
            {
                string strError1 = "Number of 'CimSession', 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, strError1, this);
                ThrowTerminatingError(error);
            }

            // Runs one diagnostic per index; results from earlier indexes are already written if a
            // later index fails.
            for (ushort i = 0; i < hostHandle.Count(); i++)
            {
                IEnumerable<CimInstance> cimInstanceCollection = CimSession[i].EnumerateInstances("root\\qlgcfc", className);
                CimInstance classInstance1 = null;
                foreach (CimInstance item in cimInstanceCollection)
                {
                    // Convert is used so the match tolerates whatever numeric type the provider
                    // reports for the handle properties.
                    uint hdl = Convert.ToUInt32(item.CimInstanceProperties["HostHandle"].Value);
                    UInt64 phdl = Convert.ToUInt64(item.CimInstanceProperties["PhyPortHandle"].Value);
                    if ((hdl == HostHandle[i]) && (phdl == PhyPortHandle[i]))
                    {
                        classInstance1 = item;
                        break;
                    }
                }

                // Stays empty, so RunDiagTest is invoked without input parameters.
                CimMethodParametersCollection inParams = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");
                if (classInstance1 != null)
                {
                    CimMethodResult output;

                    output = CimSession[i].InvokeMethod("root\\qlgcfc", classInstance1, operationName, inParams);
                    WriteVerbose("Done Invoke Method");

                    // RdpData can come back as an array or as a single value; both are normalised
                    // into a string array, and a single value becomes a one-element array.
                    bool isRdpDataResultType = (output.OutParameters["RdpData"].Value.GetType().IsArray);
                    List<string> rdpList = new List<string>();
                    if (isRdpDataResultType)
                    {
                        foreach (var item1 in (string[])output.OutParameters["RdpData"].Value)
                        {
                            rdpList.Add(Convert.ToString(item1));
                        }
                    }
                    else
                    {
                        rdpList.Add(Convert.ToString(output.OutParameters["RdpData"].Value));
                    }

                    QuavatraMiviBexPortRDPTest cmdletOut = new QuavatraMiviBexPortRDPTest();
                    cmdletOut.ReturnValue = Convert.ToUInt32(output.ReturnValue.Value);
                    cmdletOut.ResultMessage = Convert.ToString(output.OutParameters["ResultMessage"].Value);
                    cmdletOut.RdpData = rdpList.ToArray();
                    cmdletOut.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(cmdletOut);
                }
                else
                {
                    // Only describes the failed match in the error message, for example
                    // "((HostHandle LIKE '3')) AND ((PhyPortHandle LIKE '7'))"; it is not run as a
                    // query.
                    string propertyName = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                    ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), propertyName, this);
                    ThrowTerminatingError(error);
                }
            }
        }
        /// <summary>
        /// Without CimSession or ComputerName, runs the test locally for the HostHandle and
        /// PhyPortHandle at index i.
        /// </summary>
        private void ExecuteLocalCimsession(ushort i)
        {
            // Each call opens its own session, so with N pairs the local path creates N sessions.
            CimSession localSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");

            IEnumerable<CimInstance> cimInstanceCollection = localSession.EnumerateInstances("root\\qlgcfc", className);
            CimInstance classInstance1 = null;
            // There is no break here, so the last matching instance wins. The direct casts need
            // the properties to be exactly uint and UInt64; any other type throws
            // InvalidCastException.
            foreach (CimInstance item in cimInstanceCollection)
            {
                uint hdl = (uint) item.CimInstanceProperties["HostHandle"].Value;
                UInt64 phdl = (UInt64) item.CimInstanceProperties["PhyPortHandle"].Value;
                if ((hdl == HostHandle[i]) && (phdl == PhyPortHandle[i]))
                {
                    classInstance1 = item;
                }
            }

                CimMethodParametersCollection inParams = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");

            WriteVerbose("Added CIM Method Paramters");
            if (classInstance1 != null)
            {
                CimMethodResult output;

                output = localSession.InvokeMethod("root\\qlgcfc", classInstance1, operationName, inParams);
                WriteVerbose("Done Invoke Method");

                bool isRdpDataResultType = (output.OutParameters["RdpData"].Value.GetType().IsArray);
                List<string> rdpList = new List<string>();
                if (isRdpDataResultType)
                {
                    foreach (var item1 in (string[])output.OutParameters["RdpData"].Value)
                    {
                        rdpList.Add(Convert.ToString(item1));
                    }
                }
                else
                {
                    rdpList.Add(Convert.ToString(output.OutParameters["RdpData"].Value));
                }

                // The local result type carries no PSComputerName, unlike the remote and REST
                // results.
                QuavatraMiviBexPortRDPTestLocal cmdletOut = new QuavatraMiviBexPortRDPTestLocal();
                cmdletOut.ReturnValue = Convert.ToUInt32(output.ReturnValue.Value);
                cmdletOut.ResultMessage = Convert.ToString(output.OutParameters["ResultMessage"].Value);
                cmdletOut.RdpData = rdpList.ToArray();
                WriteObject(cmdletOut);
            }
            else
            {
                string propertyName = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", propertyName, this);
                ThrowTerminatingError(error);
            }

            // Reached only after a result has been written; the no-match branch leaves through
            // ThrowTerminatingError before these calls.
            localSession.Close();
            localSession.Dispose();
       }

       /// <summary>
       /// Dispatch rule: CimSession given means the remote CIM path; otherwise ComputerName given
       /// means REST; with neither, each pair runs locally.
       /// </summary>
       protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Stops with a terminating error before any count check or REST request if
                        // no credential is present.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord error = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(error);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        if (hostHandle.Count() != phyPortHandle.Count())
                        {
                            string strError1 = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, strError1, this);
                            ThrowTerminatingError(error);
                        }

                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string strError1 = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, strError1, this);
                            ThrowTerminatingError(error);
                        }

                        // For each computer, the address is validated, then the handles are
                        // verified on the server, and only then is rdpdata requested. The first
                        // failure ends the whole loop.
                        for (ushort i = 0; i < ComputerName.Count(); i++)
                        {
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord error = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(error);
                            }
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]))
                            {

                                string propertyName = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString()+ "'))";
                                ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), propertyName, this);
                                ThrowTerminatingError(error);
                            }
                            // Example: handles 3 and 7 give
                            // "rdpdata?HostHandle=3&PhyPortHandle=7", fetched from fcport with a
                            // GET.
                            string queryArgs = "rdpdata?HostHandle=" + hostHandle[i].ToString() + "&PhyPortHandle=" + phyPortHandle[i].ToString();
                            WriteDebug(queryArgs.ToString());
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcport", queryArgs, "Get");
                            // A null reply writes nothing for that computer and raises no error;
                            // the loop moves on to the next computer.
                            if(output!=null)
                            {
                                ParseRESTOutput(output, ComputerName[i]);
                            }
                        }
                    }
                    else
                    {
                        // The local path has no session or computer array, so only the two handle
                        // counts are compared.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string strError1 = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, strError1, this);
                            ThrowTerminatingError(error);
                        }
                        for (ushort i = 0; i < hostHandle.Count(); i++)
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
            catch (CimException ex)
            {
                // Only CimException is turned into a non-terminating error here. Errors raised
                // through ThrowTerminatingError are not CimException and still end the pipeline.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, this));
            }
        }
    }
    /// <summary>
    /// Result type for the remote CIM and REST paths. PSComputerName is the session's computer name
    /// or the address that was queried.
    /// </summary>
    public class QuavatraMiviBexPortRDPTest
    {
        public string[] RdpData;
        public string ResultMessage;
        public uint ReturnValue;
        public string PSComputerName;
    }

    /// <summary>
    /// Result type for the local path; it has the same fields minus PSComputerName, since the
    /// session always targets localhost.
    /// </summary>
    public class QuavatraMiviBexPortRDPTestLocal
    {
        public string[] RdpData;
        public string ResultMessage;
        public uint ReturnValue;
    }
}
