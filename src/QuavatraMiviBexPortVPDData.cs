/*
 * For each pair of HostHandle and PhyPortHandle values, this PowerShell cmdlet runs the GetVPDData
 * operation on the matching port and writes one result holding the returned VPDData strings,
 * ResultMessage and ReturnValue. ProcessRecord chooses remote CIM sessions, REST servers named in
 * ComputerName, or a local CIM session, based on which parameters are bound. The CIM routes
 * enumerate MiviBexFC_Port_Operations instances in root\qlgcfc, match both handles, and invoke the
 * method with no inputs; the REST route verifies the pair with verifyhandles and then GETs a
 * vpddata query. VPDData is always flattened into a string array, whether it arrives as an array
 * or as a single value. Arrays are paired by index, and count mismatches or missing ports
 * terminate the cmdlet.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System;
using System.Collections;
using System.Collections.ObjectModel;
using Microsoft.Management.Infrastructure;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Management.Infrastructure.Generic;

namespace GarsaRel
{
    /// <summary>
    /// With neither CimSession nor ComputerName/Credential bound, binding falls to the CIM set, and
    /// ProcessRecord queries only the local machine.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "MRVLFCPortVPDData", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexPortVPDData))]

    public class QuavatraMiviBexCmdletsPortVPDData : PSCmdlet
    {
        /// <summary>
        /// Serves both as the CIM class enumerated on each session and as the label passed to the
        /// error-record helpers.
        /// </summary>
        string className = "MiviBexFC_Port_Operations";
        /// <summary>
        /// CIM method invoked on the matched instance; its out parameters VPDData and ResultMessage
        /// are read afterwards.
        /// </summary>
        string operationName = "GetVPDData";

        [Parameter(Position = 0, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public UInt32[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }

        /// <summary>
        /// Index i pairs with phyPortHandle[i] and with the session or address at i; lengths are
        /// checked before any call.
        /// </summary>
        private UInt32[] hostHandle;


        /// <summary>
        /// User provide PhyPortHandle
        /// </summary> 
        [Parameter(Position = 1, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public UInt64[] PhyPortHandle
        {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }

        private UInt64[] phyPortHandle;


        /// <summary>
        /// User provide CimSession
        /// </summary> 		 
        [Parameter(ParameterSetName = "CIM", Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }

        /// <summary>
        /// A non-null value sends every pair through ExecuteRemoteCimsession, ahead of any
        /// ComputerName check.
        /// </summary>
        private CimSession[] cimSession;

        /// <summary>
        ///  Parameter property  ComputerName/RestServerAddress.
        /// </summary>
        [Parameter(ParameterSetName = "REST", Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }

        /// <summary>
        /// Each entry is validated with Utils.ValidateIPAddress and serves as the REST target for
        /// the pair at the same index.
        /// </summary>
        private string[] computerName;


        /// <summary>
        ///  Parameter property  Credential.
        /// </summary>
        [Parameter(ParameterSetName = "REST", Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [Credential()]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }

        /// <summary>
        /// Passed to both REST calls for each pair; a null value stops the REST route before any
        /// request.
        /// </summary>
        private PSCredential credential;
        /// <summary>
        /// Returns true when any object from the verifyhandles GET carries ReturnCode 0, and false
        /// for a null or empty reply. For hhdl 7 and phdl 300, the query is
        /// "verifyhandles?HostHandle=7&amp;PhyPortHandle=300".
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName, UInt32 hhdl, UInt64 phdl)
        {
            bool value = false;

            string query = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
            WriteDebug(query.ToString());
            Collection<PSObject> collection = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", query, "Get");

            if (collection != null)
            {
                foreach (PSObject psObj in collection)
                {
                    if (Convert.ToInt32(psObj.Properties["ReturnCode"].Value) == 0)
                    {
                        value = true;
                        break;
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Produces one result per returned object, copying its VPDData, ReturnCode and
        /// ResultMessage and stamping PSComputerName with the address argument.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            foreach (PSObject obj in output)
            {
                WriteDebug(obj.ToString());
                List<string> vpdDatas = new List<string>();
                // VPDData must arrive as an object array; each element is cast to string by the
                // foreach, so a non-string element throws InvalidCastException.
                foreach (string prop in (object[])obj.Properties["VPDData"].Value)
                {
                    vpdDatas.Add(Convert.ToString(prop));
                }
                WriteDebug("Created PhyPortHandles");
                QuavatraMiviBexPortVPDData returnStruct = new QuavatraMiviBexPortVPDData();
               
                int returnValue = Convert.ToInt32(obj.Properties["ReturnCode"].Value);
                // ReturnCode is read as Int32 and then cast, so in an unchecked context -1 becomes
                // 4294967295.
                returnStruct.ReturnValue = (UInt32)returnValue;
                returnStruct.ResultMessage = Convert.ToString(obj.Properties["ResultMessage"].Value);
                returnStruct.VPDData = vpdDatas.ToArray();
                returnStruct.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(returnStruct);
            }
        }

       
        /// <summary>
        /// After the count checks, index i uses cimSession[i] to find the first instance matching
        /// (HostHandle[i], PhyPortHandle[i]) and invokes GetVPDData on it. For example, with three
        /// sessions and three pairs, the pair at index 2 is only looked up on session 2.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if(hostHandle.Count() != phyPortHandle.Count())
            {
                string errMsg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord invalidArgumentErrorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(invalidArgumentErrorRecord);
            }
            // Combined with the previous check, the handle, port and session arrays must all be
            // the same length.
            if (hostHandle.Count() != CimSession.Count())
            {
                string errMsg = "Number of 'CimSession', 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord invalidArgumentErrorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(invalidArgumentErrorRecord);
            }
            for (ushort i = 0; i < hostHandle.Count(); i++)
            {
                IEnumerable <CimInstance> enumeratedInstances = CimSession[i].EnumerateInstances("root\\qlgcfc", className);
                CimInstance instance = null;
                foreach (CimInstance cimInstance in enumeratedInstances)
                {
                    // Convert tolerates handle values boxed as other numeric types, so a match
                    // does not depend on the provider's exact CIM type.
                    UInt32 cimHst = Convert.ToUInt32((cimInstance.CimInstanceProperties)["HostHandle"].Value);
                    UInt64 cimPhy = Convert.ToUInt64((cimInstance.CimInstanceProperties)["PhyPortHandle"].Value);
                    if ((cimHst == HostHandle[i]) && (cimPhy == PhyPortHandle[i]))
                    {
                        instance = cimInstance;
                        break;
                    }
                }
                
                // No arguments are added, so GetVPDData runs with only the instance to identify
                // the port.
                CimMethodParametersCollection param = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");
        
                WriteVerbose("Added CIM Method Paramters");
                if (instance != null)
                {
                    CimMethodResult output = CimSession[i].InvokeMethod("root\\qlgcfc", instance, operationName, param);
                    
                    WriteVerbose("Done Invoke Method");
                    // The provider may return VPDData as a string array or as one scalar; both
                    // cases end up as a string array in the result.
                    bool isArray = output.OutParameters["VPDData"].Value.GetType().IsArray;
                    List<string> vpdDatas = new List<string>();
                    if (isArray)
                    {
                        foreach (string prop in (string[])output.OutParameters["VPDData"].Value)
                        {
                            vpdDatas.Add(Convert.ToString(prop));
                        }
                       
                    }
                    else
                    {
                        // A scalar becomes a one-element array, so a value "ABC" gives VPDData
                        // {"ABC"}.
                        vpdDatas.Add(Convert.ToString(output.OutParameters["VPDData"].Value));
                    }
                    QuavatraMiviBexPortVPDData returnStruct = new QuavatraMiviBexPortVPDData();
                    returnStruct.ReturnValue = Convert.ToUInt32(output.ReturnValue.Value);
                    returnStruct.ResultMessage = Convert.ToString(output.OutParameters["ResultMessage"].Value);
                    returnStruct.VPDData = vpdDatas.ToArray();
                    returnStruct.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(returnStruct);
                }
                else
                {
                    // The filter string is only placed in the error record to describe the pair
                    // searched for, for example "((HostHandle LIKE '7')) AND ((PhyPortHandle LIKE
                    // '300'))".
                    string filter = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                    ErrorRecord nullErrorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), filter, this);
                    // Earlier results remain written, but pairs at higher indexes are never
                    // queried.
                    ThrowTerminatingError(nullErrorRecord);
                }
            }
        }
        /// <summary>
        /// Uses HostHandle[i] and PhyPortHandle[i]. The local session is released only on
        /// success, since the terminating error for a missing instance skips Close and Dispose.
        /// </summary>
        private void ExecuteLocalCimsession(ushort i)
        {
            // A fresh local session is opened for each pair, because ProcessRecord calls this
            // method once per index.
            CimSession localHost = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> enumeratedInstances = localHost.EnumerateInstances("root\\qlgcfc", className);
            CimInstance instance = null;
            // The loop has no break, so every instance is scanned and the last match wins when
            // several share the same handles.
            foreach (CimInstance cimInstance in enumeratedInstances)
            {
                // These unboxing casts need the values boxed as exactly UInt32 and UInt64, unlike
                // the Convert calls used remotely.
                UInt32 cimHst = (UInt32)(cimInstance.CimInstanceProperties)["HostHandle"].Value;
                UInt64 cimPhy = (UInt64)(cimInstance.CimInstanceProperties)["PhyPortHandle"].Value;
                if ((cimHst == HostHandle[i]) && (cimPhy == PhyPortHandle[i]))
                {
                    instance = cimInstance;
                }
            }
            
            CimMethodParametersCollection param = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");
            
            WriteVerbose("Added CIM Method Paramters");
            if (instance != null)
            {
                CimMethodResult output = localHost.InvokeMethod("root\\qlgcfc", instance, operationName, param);
                
                WriteVerbose("Done Invoke Method");
                // The same array-or-scalar handling as the remote route gives local callers the
                // same VPDData shape.
                bool isArray = output.OutParameters["VPDData"].Value.GetType().IsArray;
                List<string> vpdDatas = new List<string>();
                if (isArray)
                {
                    foreach (string prop in (string[])output.OutParameters["VPDData"].Value)
                    {
                        vpdDatas.Add(Convert.ToString(prop));
                    }

                }
                else
                {
                    vpdDatas.Add(Convert.ToString(output.OutParameters["VPDData"].Value));
                }
                // The local result type omits PSComputerName, since the target is always
                // "localhost".
                QuavatraMiviBexPortVPDDataLocal returnStruct = new QuavatraMiviBexPortVPDDataLocal();
                returnStruct.ReturnValue = Convert.ToUInt32(output.ReturnValue.Value);
                returnStruct.ResultMessage = Convert.ToString(output.OutParameters["ResultMessage"].Value);
                returnStruct.VPDData = vpdDatas.ToArray();
                WriteObject(returnStruct);
            }
            else
            {
                string filter = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                ErrorRecord nullErrorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", filter, this);
                ThrowTerminatingError(nullErrorRecord);
            }
            localHost.Close();
            localHost.Dispose();
        }

        /// <summary>
        /// CimSession takes priority over ComputerName. With neither, only the local machine is
        /// queried. A CimException is reported as a PowerShell error record.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                // Route choice depends only on nullness: CimSession first, then ComputerName, and
                // otherwise local.
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // The credential is checked before counts or addresses, so a missing
                        // credential ends the REST route first.
                        if (this.credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord argumentErrorRecord = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(argumentErrorRecord);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        
                        if (hostHandle.Count() != phyPortHandle.Count())
                        {
                            string errMsg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord invalidArgumentErrorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(invalidArgumentErrorRecord);
                        }
                        // One ComputerName is required per handle pair; for example, two pairs
                        // with one address terminate here.
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string errMsg = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord invalidArgumentErrorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(invalidArgumentErrorRecord);
                        }
                        
                        for (ushort i = 0; i < ComputerName.Count(); i++)
                        {
                            // Each address is checked just before its own pair is used, so earlier
                            // pairs have already produced output if a later address is invalid.
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord argumentErrorRecord = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_Operations", "ComputerName", this);
                                ThrowTerminatingError(argumentErrorRecord);
                            }
                            
                            // Verification runs first, so vpddata is only requested for pairs that
                            // the server confirms.
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]))
                            {
                                string filter = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                                ErrorRecord nullErrorRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), filter, this);
                                ThrowTerminatingError(nullErrorRecord);
                            }
         
                            String query = "vpddata?HostHandle=" + hostHandle[i].ToString() + "&PhyPortHandle=" + phyPortHandle[i].ToString();
                            WriteDebug(query.ToString());
                            // Unlike the NVRAM reset, which POSTs, this request is a GET; a null
                            // reply writes nothing for the pair and raises no error.
                            Collection<PSObject> collection = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcport", query, "Get");
                            if (collection != null)
                            {

                                ParseRESTOutput(collection, ComputerName[i]);
                            }

                          
                        }

                    }
                    else
                    {
                        // The local route compares only the two handle arrays, since no session or
                        // address array is involved.
                        if(hostHandle.Count() != phyPortHandle.Count())
                        {
                            string errMsg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord invalidArgumentErrorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(invalidArgumentErrorRecord);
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
            catch (CimException cimErr)
            {
                // The CIM failure is written as a non-terminating error targeting className; on
                // the remote route, the remaining pairs are skipped.
                WriteError(new ErrorRecord(cimErr, "CimException", ErrorCategory.NotSpecified, className));
            }
           
        }



    }

    public class QuavatraMiviBexPortVPDData
    {
        /// <summary>
        /// Holds the flattened VPDData strings, with one element when the provider returned a
        /// scalar.
        /// </summary>
        public string[] VPDData;

        public string ResultMessage;

        public UInt32 ReturnValue;

        public string PSComputerName;
    }

    public class QuavatraMiviBexPortVPDDataLocal
    {
        public string[] VPDData;

        public string ResultMessage;

        public UInt32 ReturnValue;
    }
}
