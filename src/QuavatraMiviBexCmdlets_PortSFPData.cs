/*
 * Runs the GetSFPData method of the MiviBexFC_Port_Operations CIM class for each
 * HostHandle/PhyPortHandle pair and writes the returned data as a string array, together with its
 * return code and message. ProcessRecord sends the pairs to ExecuteRemoteCimsession when sessions
 * are given, to the REST server when computer names are given, and to ExecuteLocalCimsession one
 * pair at a time otherwise. On the REST route each pair is first confirmed with
 * ValidateHandlesOnRESTServer, then read from the dmidata resource, and ParseRESTOutput turns the
 * returned objects into results. Handle, session and computer arrays are matched by index, and
 * their counts are checked before any call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Collections.ObjectModel;
using System.Management;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;

namespace GarsaRel
{
    /// <summary>
    /// Cmdlet that reads a port's transceiver diagnostic data. With CimSession it runs over those
    /// sessions, with ComputerName it goes through the REST server, and with neither it runs for
    /// each handle pair on a local CIM session.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "MRVLFCPortDMIData", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexPortSFPData))]
    /// <summary>
    /// Executes GetSFPData operation in MiviBexFC_Port_Operations WMI class based on
    /// provdied MiviBexFC_Adapter_V2 instance
    /// </summary>
    public class QuavatraMiviBexCmdletsPortSFPData : PSCmdlet
    {

        /// <summary>
        /// Belongs to both parameter sets. Element i is paired with PhyPortHandle[i] and, on the
        /// matching route, with CimSession[i] or ComputerName[i]. This cmdlet takes no file path.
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
        /// Paired by index with HostHandle.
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
        /// ComputerName or to a local session. Its count must equal the handle count, because
        /// session i serves pair i.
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
        /// Only in the REST set. Each entry must pass Utils.ValidateIPAddress before its handles
        /// are checked or its data is read.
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
        /// Mandatory in the REST set. It is passed to both the verifyhandles and the dmidata
        /// requests, and ProcessRecord checks it for null first.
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
        /// Validates the Hanldes on REST server
        /// </summary>
        /// <param name="ComputerName"></param>
        /// <param name="hhdl"></param>
        /// <param name="phdl"></param>
        private bool ValidateHandlesOnRESTServer(string ComputerName, UInt32 hhdl, UInt64 phdl)
        {
            // Starts false, so a null response, an empty response or one with no zero ReturnCode
            // all mean the pair is not found on that server.
            bool ret = false;
            // For handles 5 and 7 the query is verifyhandles?HostHandle=5&PhyPortHandle=7, sent
            // with GET to the fcport resource.
            var uri = "verifyhandles?HostHandle="+ hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
            WriteDebug(uri.ToString());
            var result = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", uri, "Get");
            if (result != null)
            {
                
                // One object with ReturnCode 0 is enough, and the loop stops there.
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
        /// Parse the RESt output
        /// </summary>
        /// <param name="output"></param>
        /// <param name="ComputerName"></param>
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            // Each object in the REST output becomes one result. A response with three objects
            // writes three results for the same computer.
            foreach (PSObject line in output)
            {
                WriteDebug(line.ToString());
                var SFPDatas = new System.Collections.Generic.List<string>();
                // SFPData must be an object array. The foreach casts each element to string, so a
                // non-string element throws InvalidCastException.
                foreach (string val in (object[])line.Properties["SFPData"].Value)
                {
                    SFPDatas.Add(Convert.ToString(val));
                }
                WriteDebug("Created PhyPortHandles");
                QuavatraMiviBexPortSFPData obj = new QuavatraMiviBexPortSFPData();
                // ReturnCode is read as a signed Int32 and then cast to UInt32. In the default
                // unchecked context, -1 becomes 4294967295.
                var returnValue = Convert.ToInt32(line.Properties["ReturnCode"].Value);
                obj.ReturnValue = (UInt32)returnValue;
                obj.ResultMessage = Convert.ToString(line.Properties["ResultMessage"].Value);                
                obj.SFPData = SFPDatas.ToArray();
                // The result is labelled with the computer name passed in, not with a value from
                // the response.
                obj.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(obj);
            }            
        }

        /// <summary>
        /// className labels the CIM calls and every error record, and operationName is the method
        /// that is invoked.
        /// </summary>
        private string className = "MiviBexFC_Port_Operations";
        private string operationName = "GetSFPData";

        /// <summary>
        /// Cmdlet execution for remote CIM server
        /// </summary>

        private void ExecuteRemoteCimsession()
        {
            // Only the handle and session counts are compared, because this cmdlet has no file
            // path. A mismatch stops the cmdlet before any session is queried.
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
            // Pair i is looked up and invoked on CimSession[i]. Each iteration enumerates every
            // instance in root\qlgcfc on that session.
            for (UInt16 i = 0; i < hostHandle.Count(); i++)
            {
                var instanceNames = CimSession[i].EnumerateInstances("root\\qlgcfc", className);
                CimInstance instance = null;
                // Stops at the first instance whose two handles both match. Convert accepts any
                // numeric property type.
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
                // GetSFPData is invoked with no inputs, so the collection stays empty.
                CimMethodParametersCollection methodParams = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");
                // With no match the cmdlet ends with a terminating error, so later pairs are not
                // processed.
                if (instance != null)
                {
                    CimMethodResult result = CimSession[i].InvokeMethod
                                     ("root\\qlgcfc", instance, operationName, methodParams);
                    WriteVerbose("Done Invoke Method");

                    // The SFPData out parameter may hold one value or an array. It must be
                    // non-null here, because GetType is called on it.
                    var arrayCheck = result.OutParameters["SFPData"].Value.GetType().IsArray;
                    var SFPDatas = new System.Collections.Generic.List<string>();
                    if (arrayCheck)
                    {
                        // An array value is cast to String[], so it must be a string array. Each
                        // element becomes one entry.
                        foreach (var val in (String[])result.OutParameters["SFPData"].Value)
                        {
                            SFPDatas.Add(Convert.ToString(val));
                        }
                    } else
                    {
                        // A single value becomes a one-element array, so the result always carries
                        // SFPData as an array.
                        SFPDatas.Add(Convert.ToString(result.OutParameters["SFPData"].Value));
                    }
                    
                    QuavatraMiviBexPortSFPData obj = new QuavatraMiviBexPortSFPData();
                    obj.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    obj.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    obj.SFPData = SFPDatas.ToArray();
                    obj.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(obj);
                }
                else
                {
                    // Text for the error record only. For handles 5 and 7 it reads ((HostHandle
                    // LIKE '5')) AND ((PhyPortHandle LIKE '7')).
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
            // A new localhost session is opened for every index, so n pairs open n sessions in
            // turn.
            CimSession session = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            var instanceNames = session.EnumerateInstances("root\\qlgcfc", className);
            CimInstance instance = null;
            foreach (CimInstance inst in instanceNames)
            {
                // Direct unboxing casts require the properties to hold exactly UInt32 and UInt64,
                // unlike the Convert calls on the remote route.
                UInt32 thhdl = (UInt32)inst.CimInstanceProperties["HostHandle"].Value;
                UInt64 tphdl = (UInt64)inst.CimInstanceProperties["PhyPortHandle"].Value;
                // No break, so every instance is read. If several match, the last one wins.
                if (thhdl == HostHandle[i] && tphdl == PhyPortHandle[i])
                {
                    instance = inst;
                }
            }
            CimMethodParametersCollection methodParams = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");
            if (instance != null)
            {
                CimMethodResult result = session.InvokeMethod("root\\qlgcfc", instance, operationName, methodParams);
                WriteVerbose("Done Invoke Method"); 
                // Same single-value and array handling as the remote route, with the same
                // requirement that SFPData is non-null.
                var arrayCheck = result.OutParameters["SFPData"].Value.GetType().IsArray;
                var SFPDatas = new System.Collections.Generic.List<string>();
                if (arrayCheck)
                {
                    foreach (var val in (String[])result.OutParameters["SFPData"].Value)
                    {
                        SFPDatas.Add(Convert.ToString(val));
                    }
                }
                else
                {
                    SFPDatas.Add(Convert.ToString(result.OutParameters["SFPData"].Value));
                }
                // The local result has no computer-name field.
                QuavatraMiviBexPortSFPDataLocal obj = new QuavatraMiviBexPortSFPDataLocal();
                obj.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                obj.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                obj.SFPData = SFPDatas.ToArray();
                WriteObject(obj);
            }
            else
            {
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
            // Only CimException is caught. It is written to the error stream, and the remaining
            // ports are not processed.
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
                        } else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        // Only the handle counts and the computer count are compared on this
                        // route.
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
                        // Each computer is validated, checked and read in turn, and its results
                        // are written before the next one starts. A failure at index 2 therefore
                        // leaves the results for indexes 0 and 1 already written.
                        for (UInt16 i = 0; i < ComputerName.Count(); i++)
                        {
                            //Validate IP Addressed
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord err = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_Operations", "ComputerName", this);
                                ThrowTerminatingError(err);
                            }
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]))
                            {
                                string filter = "((HostHandle LIKE " + '\'' + hostHandle[i].ToString() + '\'' + ")) AND " +
                                  "((PhyPortHandle LIKE " + '\'' + phyPortHandle[i].ToString() + '\'' + "))";
                                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]),
                                                                  filter, this);
                                ThrowTerminatingError(err);
                            }
                            // For handles 5 and 7 the data request is
                            // dmidata?HostHandle=5&PhyPortHandle=7 on fcport. It is made only
                            // after verifyhandles has succeeded.
                            var uri = "dmidata?HostHandle=" + hostHandle[i].ToString() + "&PhyPortHandle=" + phyPortHandle[i].ToString();
                            WriteDebug(uri.ToString());
                            var portlist = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcport", uri, "Get");
                            // A null response writes nothing for that computer, and the loop goes
                            // on with the next one.
                            if (portlist != null)
                            {
                                this.ParseRESTOutput(portlist, ComputerName[i]);
                            }

                        }

                    }
                    else
                    {
                        // The local branch compares only the HostHandle and PhyPortHandle counts.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string errString = "Number of \'HostHandle\' arguments and \'PhyPortHandle\' arguments does not match";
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
                // Errors from ThrowTerminatingError are not CimException, so they are not turned
                // into non-terminating errors here.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }
    /// <summary>
    /// Result for one port on the remote CIM and REST routes. PSComputerName holds the session's
    /// computer or the REST server address.
    /// </summary>
    public class QuavatraMiviBexPortSFPData
    {
        public string[] SFPData;
        public string ResultMessage;
        public UInt32 ReturnValue;
        public string PSComputerName;

    }
    /// <summary>
    /// Result for the local route, with the same data but no computer name.
    /// </summary>
    public class QuavatraMiviBexPortSFPDataLocal
    {
        public string[] SFPData;
        public string ResultMessage;
        public UInt32 ReturnValue;

    }

}
