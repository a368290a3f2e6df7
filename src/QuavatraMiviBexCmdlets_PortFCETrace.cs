/*
 * Runs the GetTraceBuffer method of the MiviBexFC_Port_Operations CIM class for each
 * HostHandle/PhyPortHandle pair and writes one result object per port. ProcessRecord picks the
 * route. With CimSession it calls ExecuteRemoteCimsession, which uses session i for pair i. With
 * ComputerName it checks the credential, the IP address and the handles on the REST server, then
 * reports the feature as unsupported without calling any trace method. With neither, it calls
 * ExecuteLocalCimsession once per pair on a new localhost session. The handle, session, computer
 * and file-path arrays are parallel and matched by index, so their counts are compared before any
 * work starts.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Management;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;

namespace GarsaRel
{
    /// <summary>
    /// CIM is the default parameter set, so a call that gives neither CimSession nor ComputerName
    /// binds to it, and ProcessRecord then takes the local route.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "MRVLFCPortFCETrace", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexPortSFPData))]
    /// <summary>
    /// Executes GetTraceBuffer operation in MiviBexFC_Port_Operations WMI class based on
    /// provdied MiviBexFC_Adapter_V2 instance
    /// </summary>
    public class QuavatraMiviBexCmdletsPortFCETrace : PSCmdlet
    {

        /// <summary>
        /// Belongs to both parameter sets. Element i is paired with PhyPortHandle[i] and, depending
        /// on the route, with CimSession[i], ComputerName[i] and FilePath[i]. Every branch checks
        /// the counts before indexing.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        /// <summary>
        /// WMI/CIM HostHandle property value of MiviBexFC_Adapter_V2 class
        /// </summary>
        [ValidateNotNull]
        public UInt32[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }
        private UInt32[] hostHandle;


        /// <summary>
        /// Compared with each instance's PhyPortHandle as a UInt64 on the CIM routes, and sent to
        /// the REST server as decimal text.
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        /// <summary>
        /// WMI/CIM PhyPortHandle property value of MiviBexFC_Adapter_V2 class
        /// </summary>
        [ValidateNotNull]
        public UInt64[] PhyPortHandle
        {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }
        private UInt64[] phyPortHandle;

        /// <summary>
        /// Only in the CIM set and not mandatory. When it is null, ProcessRecord falls back to
        /// ComputerName or to a local session. Session i serves handle pair i, so its count must
        /// equal the handle count.
        /// </summary>
        [Parameter(ParameterSetName = "CIM", Position = 2,
                   ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        /// <summary>
        /// Specifies the CIMSession to query the provider with
        /// </summary>
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }
        private CimSession[] cimSession;

        /// <summary>
        /// Only in the REST set. Each entry must pass Utils.ValidateIPAddress, and entry i is
        /// checked against handle pair i.
        /// </summary>
        [Parameter(ParameterSetName = "REST", Position = 3,
                   ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        /// <summary>
        /// Server for which cmdlet should be executed
        /// </summary>
        [ValidateNotNull]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }
        private string[] computerName;

        /// <summary>
        /// Mandatory in the REST set. ProcessRecord still checks it for null before any REST call
        /// and ends with a terminating error if it is missing.
        /// </summary>
        [Parameter(ParameterSetName = "REST",Position = 4,
           ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [Credential()]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }
        private PSCredential credential;

        /// <summary>
        /// One path per port, taken by index on the remote CIM and local paths. On the REST path
        /// it is not used.
        /// </summary>
        [Parameter(Position = 5,
                   ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public string[] FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }
        private string[] filePath;
        /// <summary>
        /// Validates the Hanldes on REST server
        /// </summary>
        /// <param name="ComputerName"></param>
        /// <param name="hhdl"></param>
        /// <param name="phdl"></param>
        private bool ValidateHandlesOnRESTServer(string ComputerName, UInt32 hhdl, UInt64 phdl)
        {
            // Starts false, so a null result, an empty result or a result with no zero ReturnCode
            // all report the handle pair as not found.
            bool ret = false;
            // For handles 5 and 7 the query is verifyhandles?HostHandle=5&PhyPortHandle=7, sent
            // with GET to the fcport resource with the cmdlet's credential.
            var uri = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
            WriteDebug(uri.ToString());
            var result = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", uri, "Get");
            if (result != null)
            {

                // The first object whose ReturnCode converts to 0 is enough; any later objects are
                // not read.
                foreach (PSObject line in result)
                {
                    if (Convert.ToInt32(line.Properties["ReturnCode"].Value) == 0)
                    {
                        ret = true;
                        break;
                    }
                }

            }
            return ret;
        }
        /// <summary>
        /// Both names go to the CIM calls, and className also labels every error record this cmdlet
        /// raises.
        /// </summary>
        private string className = "MiviBexFC_Port_Operations";
        private string operationName = "GetTraceBuffer";

        /// <summary>
        /// Cmdlet execution for remote CIM server
        /// </summary>

        private void ExecuteRemoteCimsession()
        {
            // All three count checks run before the loop, so a mismatch stops the cmdlet before
            // any session is queried. ThrowTerminatingError does not return.
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                string errString = "Number of \'HostHandle\' arguments and \'PhyPortHandle\' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errString, this);
                ThrowTerminatingError(err);
            }
            if (hostHandle.Count() != CimSession.Count())
            {
                string errString = "Number of \'CimSession\', \'HostHandle\' arguments and \'PhyPortHandle\' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errString, this);
                ThrowTerminatingError(err);
            }
            if (hostHandle.Count() != filePath.Count())
            {
                string errString = "Number of \'FilePath\', \'HostHandle\' arguments and \'PhyPortHandle\' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errString, this);
                ThrowTerminatingError(err);
            }
            // Pair i uses CimSession[i] and FilePath[i]. Each iteration enumerates every
            // MiviBexFC_Port_Operations instance in root\qlgcfc on that session.
            for (UInt16 i = 0; i < hostHandle.Count(); i++)
            {
                var instanceNames = CimSession[i].EnumerateInstances("root\\qlgcfc", className);
                CimInstance instance = null;
                // Linear search for the instance whose two handles both match, stopping at the
                // first match. Convert accepts any numeric property type the provider returns.
                foreach (CimInstance inst in instanceNames)
                {
                    UInt32 thhdl = Convert.ToUInt32(inst.CimInstanceProperties["HostHandle"].Value);
                    UInt64 tphdl = Convert.ToUInt64(inst.CimInstanceProperties["PhyPortHandle"].Value);
                    if (thhdl == HostHandle[i] && tphdl == PhyPortHandle[i])
                    {
                        instance = inst;
                        break;
                    }
                }
                // The method takes one input, FilePath, taken from the same index. It is built
                // even when no instance matched.
                CimMethodParametersCollection methodParams = new CimMethodParametersCollection();
                methodParams.Add(CimMethodParameter.Create("FilePath", filePath[i], Microsoft.Management.Infrastructure.CimFlags.Parameter));
                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");
                // A null instance means no match on that session. This ends the whole cmdlet with
                // a terminating error rather than skipping the port, so later pairs are not
                // processed.
                if (instance != null)
                {

                    CimMethodResult result = CimSession[i].InvokeMethod
                                     ("root\\qlgcfc", instance, operationName, methodParams);
                    WriteVerbose("Done Invoke Method");

                    QuavatraMiviBexPortFCETrace obj = new QuavatraMiviBexPortFCETrace();
                    // ReturnValue is the method's return code, ResultMessage comes from the out
                    // parameters, and the session's ComputerName labels the result.
                    obj.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    obj.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);                    
                    obj.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(obj);
                }
                else
                {
                    // The filter text only describes the failed lookup in the error record. For
                    // handles 5 and 7 it reads ((HostHandle LIKE '5')) AND ((PhyPortHandle LIKE
                    // '7')).
                    string filter = "((HostHandle LIKE " + '\'' + hostHandle[i].ToString() + '\'' + ")) AND ((PhyPortHandle LIKE " + '\'' + phyPortHandle[i].ToString() + '\'' + "))";
                    ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName),
                        filter, this);
                    ThrowTerminatingError(err);
                }
            }
        }
        /// <summary>
        /// Cmdlet execution on local CIM Session
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 i)
        {
            // A new localhost session is opened for every index, so n handle pairs open n sessions
            // one after another.
            CimSession session = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            var instanceNames = session.EnumerateInstances("root\\qlgcfc", className);
            CimInstance instance = null;
            foreach (CimInstance inst in instanceNames)
            {
                // Direct unboxing casts require the properties to hold exactly UInt32 and UInt64.
                // The remote route uses Convert instead.
                UInt32 thhdl = (UInt32)inst.CimInstanceProperties["HostHandle"].Value;
                UInt64 tphdl = (UInt64)inst.CimInstanceProperties["PhyPortHandle"].Value;
                // There is no break, so the scan reads every instance. If several match, the last
                // one wins.
                if (thhdl == HostHandle[i] && tphdl == PhyPortHandle[i])
                {
                    instance = inst;
                }
            }
            CimMethodParametersCollection methodParams = new CimMethodParametersCollection();
            methodParams.Add(CimMethodParameter.Create("FilePath", filePath[i], Microsoft.Management.Infrastructure.CimFlags.Parameter));
            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");
            if (instance != null)
            {
                CimMethodResult result = session.InvokeMethod("root\\qlgcfc", instance, operationName, methodParams);
                WriteVerbose("Done Invoke Method");
                // The local result type has no computer-name field, since everything runs on this
                // machine.
                QuavatraMiviBexPortFCETraceLocal obj = new QuavatraMiviBexPortFCETraceLocal();
                obj.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                obj.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                WriteObject(obj);
            }
            else
            {
                // Same filter text as the remote route, reported against localhost.
                string filter = "((HostHandle LIKE " + '\'' + hostHandle[i].ToString() + '\'' + ")) AND " +
                    "((PhyPortHandle LIKE " + '\'' + phyPortHandle[i].ToString() + '\'' + "))";
                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost",
                    filter, this);
                ThrowTerminatingError(err);
            }
            session.Close();
            session.Dispose();
        }
        /// <summary>
        /// ProcessRecord
        /// </summary>
        protected override void ProcessRecord()
        {
            // Only CimException is caught. It is written to the error stream.
            try
            {
                // Route choice: a non-null CimSession wins. Otherwise a non-null ComputerName
                // selects REST, and otherwise the local session is used.
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            var errCred = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(errCred);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        // FilePath is not compared on this branch, because the REST route never
                        // reads it.
                        if (hostHandle.Count() != phyPortHandle.Count())
                        {
                            string errString = "Number of \'HostHandle\' arguments and \'PhyPortHandle\' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errString, this);
                            ThrowTerminatingError(err);
                        }
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            //params count doesn't match
                            string errString = "Number of \'ComputerName\', \'HostHandle\' and \'PhyPortHandle\' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errString, this);
                            ThrowTerminatingError(err);
                        }
                        // Computers are checked and answered one at a time, and each result is
                        // written at once. For example, an invalid address at index 2 ends the
                        // cmdlet after results for indexes 0 and 1 are already written.
                        for (UInt16 i = 0; i < ComputerName.Count(); i++)
                        {
                            //Validate IP Addressed
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord err = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_Operations", "ComputerName", this);
                                ThrowTerminatingError(err);
                            }
                            // A false answer from the handle check ends the cmdlet with the
                            // REST-specific not-found error for that computer.
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]))
                            {
                                string filter = "((HostHandle LIKE " + '\'' + hostHandle[i].ToString() + '\'' + ")) AND " +
                                  "((PhyPortHandle LIKE " + '\'' + phyPortHandle[i].ToString() + '\'' + "))";
                                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]),
                                                                  filter, this);
                                ThrowTerminatingError(err);
                            }                            

                            // After the checks pass, no trace is taken. Each computer gets a fixed
                            // result with ReturnValue 2 and the unsupported-feature message.
                            QuavatraMiviBexPortFCETrace obj = new QuavatraMiviBexPortFCETrace();
                            obj.ResultMessage = "Feature not supported on ESXi !!!";
                            obj.ReturnValue = 2;                            
                            obj.PSComputerName = Convert.ToString(ComputerName[i]);
                            WriteObject(obj);
                        }

                    }
                    else
                    {
                        // The local branch compares only the HostHandle, PhyPortHandle and
                        // FilePath counts, because there are no session or computer arrays.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string errString = "Number of \'HostHandle\' arguments and \'PhyPortHandle\' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errString, this);
                            ThrowTerminatingError(err);
                        }
                        if (hostHandle.Count() != filePath.Count())
                        {
                            string errString = "Number of \'FilePath\', \'HostHandle\' arguments and \'PhyPortHandle\' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errString, this);
                            ThrowTerminatingError(err);
                        }
                        // Each call handles one pair with its own localhost session.
                        for (UInt16 i = 0; i < hostHandle.Count(); i++)
                        {
                            this.ExecuteLocalCimsession(i);
                        }
                    }
                }
                else
                {
                    this.ExecuteRemoteCimsession();
                }

            }
            catch (CimException ex)
            {
                // The CimException becomes a non-terminating error that targets the class name.
                // Errors from ThrowTerminatingError are not CimException, so they pass through
                // this catch unchanged.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }
    /// <summary>
    /// Result for one port on the remote CIM and REST routes. PSComputerName holds the session's
    /// computer or the REST server address.
    /// </summary>
    public class QuavatraMiviBexPortFCETrace
    {        
        public string ResultMessage;
        public UInt32 ReturnValue;
        public string PSComputerName;

    }
    /// <summary>
    /// Result for the local route, which carries no computer name.
    /// </summary>
    public class QuavatraMiviBexPortFCETraceLocal
    {        
        public string ResultMessage;
        public UInt32 ReturnValue;
    }

}
