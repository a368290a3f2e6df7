/*
 * For each pair of HostHandle and PhyPortHandle values, this PowerShell cmdlet runs the
 * RestoreDefaultNvram operation on the matching port and writes one result object per pair.
 * ProcessRecord picks one of three routes from the bound parameters: remote CIM sessions, REST
 * servers named in ComputerName, or a session opened to the local machine. Both CIM routes
 * enumerate MiviBexFC_Port_Operations instances in root\qlgcfc, pick the instance whose two
 * handles match, and invoke the method with no input parameters. The REST route first confirms the
 * pair with a verifyhandles GET and then POSTs an nvram query. All arrays are paired by index, so
 * their lengths must match; a mismatch or a missing port ends the cmdlet with a terminating error.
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
    /// When neither CimSession nor ComputerName/Credential is bound, binding resolves to the CIM
    /// set, and ProcessRecord then takes the local-machine route.
    /// </summary>
    [Cmdlet(VerbsCommon.Reset, "MRVLFCDefaultNVRAM",DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexPortGetBeaconStatus))]

    public class QuavatraMiviBexCmdletsPortResetNVRAM : PSCmdlet
    {
        /// <summary>
        /// Names the CIM class that is enumerated, and is also the label passed to the Utils
        /// error-record helpers.
        /// </summary>
        string className = "MiviBexFC_Port_Operations";
        /// <summary>
        /// Name of the CIM method invoked on the matched instance, on both the remote and the local
        /// route.
        /// </summary>
        string operationName = "RestoreDefaultNvram";

        [Parameter(Position = 0, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public UInt32[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }

        /// <summary>
        /// Element i pairs with phyPortHandle[i] and with cimSession[i] or computerName[i]; counts
        /// are compared before any call is made.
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
        /// A non-null value selects the remote CIM route, which is checked before ComputerName in
        /// ProcessRecord.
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
        /// Each entry must pass Utils.ValidateIPAddress and is used as the REST target for the
        /// handle pair at the same index.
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
        /// Passed to every Utils.ExecuteRESTMethod call; if it is null, the REST route stops before
        /// any request is sent.
        /// </summary>
        private PSCredential credential;
        /// <summary>
        /// Sends a GET to the fcport resource and returns true as soon as any returned object has
        /// ReturnCode 0. A null or empty collection gives false. For hhdl 5 and phdl 1024, the
        /// query is "verifyhandles?HostHandle=5&amp;PhyPortHandle=1024".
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
        /// Writes one result per returned object and takes PSComputerName from the address
        /// argument, not from the reply.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            foreach (PSObject obj in output)
            {
                WriteDebug(obj.ToString());
           
                QuavatraMiviBexPortResetNVRAM returnStruct = new QuavatraMiviBexPortResetNVRAM();
             
                int returnValue = Convert.ToInt32(obj.Properties["ReturnCode"].Value);
                // The reply code is read as Int32 and then cast, so in an unchecked context a
                // ReturnCode of -1 becomes 4294967295.
                returnStruct.ReturnValue = (UInt32)returnValue;
                returnStruct.ResultMessage = Convert.ToString(obj.Properties["ResultMessage"].Value);
                returnStruct.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(returnStruct);
            }
        }

       
        /// <summary>
        /// Checks the array counts, then for each index i enumerates instances on cimSession[i] and
        /// invokes the operation on the first instance whose handles equal the pair at i. For
        /// example, with HostHandle {5,6}, PhyPortHandle {1024,2048} and two sessions, session 0
        /// gets (5,1024) and session 1 gets (6,2048).
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if(hostHandle.Count() != phyPortHandle.Count())
            {
                string errMsg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord invalidArgumentErrorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(invalidArgumentErrorRecord);
            }
            // Together with the check above, this requires all three arrays to have the same
            // length; two handle pairs with one session stop here.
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
                    // Convert accepts handle values boxed as any convertible numeric type, so the
                    // comparison does not depend on how the provider types them.
                    UInt32 cimHst = Convert.ToUInt32((cimInstance.CimInstanceProperties)["HostHandle"].Value);
                    UInt64 cimPhy = Convert.ToUInt64((cimInstance.CimInstanceProperties)["PhyPortHandle"].Value);
                    if ((cimHst == HostHandle[i]) && (cimPhy == PhyPortHandle[i]))
                    {
                        instance = cimInstance;
                        break;
                    }
                }
                
                // The collection stays empty, so the method is called with no input arguments; the
                // instance alone identifies the port.
                CimMethodParametersCollection param = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");
        
                WriteVerbose("Added CIM Method Paramters");
                if (instance != null)
                {
                    CimMethodResult output = CimSession[i].InvokeMethod("root\\qlgcfc", instance, operationName, param);
                    
                    WriteVerbose("Done Invoke Method");
                  
                    QuavatraMiviBexPortResetNVRAM returnStruct = new QuavatraMiviBexPortResetNVRAM();
          
                    returnStruct.ReturnValue = Convert.ToUInt32(output.ReturnValue.Value);
                    returnStruct.ResultMessage = Convert.ToString(output.OutParameters["ResultMessage"].Value);
                    returnStruct.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(returnStruct);
                }
                else
                {
                    // The filter text only describes the searched pair in the error record, for
                    // example "((HostHandle LIKE '5')) AND ((PhyPortHandle LIKE '1024'))"; no
                    // query is run with it.
                    string filter = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                    ErrorRecord nullErrorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), filter, this);
                    // Results already written for earlier indexes stay in the output, and later
                    // indexes are not processed.
                    ThrowTerminatingError(nullErrorRecord);
                }
            }
        }
        /// <summary>
        /// Handle pair i is used here; ProcessRecord calls this once per pair. The session is
        /// opened to "localhost" and is closed only after a successful invoke. A terminating error
        /// skips the Close and Dispose calls.
        /// </summary>
        private void ExecuteLocalCimsession(ushort i)
        {
            // A new local session is created on each call, so N pairs open N sessions, one after
            // another.
            CimSession localHost = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> enumeratedInstances = localHost.EnumerateInstances("root\\qlgcfc", className);
            CimInstance instance = null;
            // Without a break, every instance is scanned, and if several match, the last one is
            // kept.
            foreach (CimInstance cimInstance in enumeratedInstances)
            {
                // Direct unboxing casts need the values to be boxed as exactly UInt32 and UInt64,
                // unlike the Convert calls on the remote route.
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
              
                // The local result type has no PSComputerName, since every call targets
                // "localhost".
                QuavatraMiviBexPortResetNVRAMLocal returnStruct = new QuavatraMiviBexPortResetNVRAMLocal();
     
                returnStruct.ReturnValue = Convert.ToUInt32(output.ReturnValue.Value);
                returnStruct.ResultMessage = Convert.ToString(output.OutParameters["ResultMessage"].Value);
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
        /// The choice of path depends only on which parameters were bound. CimSession is checked
        /// first, then ComputerName. A CimException is written to the error stream as a PowerShell
        /// error record.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                // The route follows from which parameters are non-null: CimSession, then
                // ComputerName, and otherwise the local machine.
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // This null check terminates before any count or address validation on the
                        // REST route.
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
                        // The REST route also needs one ComputerName per handle pair; for example,
                        // two pairs with three addresses stop here.
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string errMsg = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord invalidArgumentErrorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(invalidArgumentErrorRecord);
                        }
                        
                        for (ushort i = 0; i < ComputerName.Count(); i++)
                        {
                            // Addresses are validated inside the loop, so pairs at earlier indexes
                            // have already been reset when a later invalid address terminates.
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord argumentErrorRecord = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_Operations", "ComputerName", this);
                                ThrowTerminatingError(argumentErrorRecord);
                            }
                            
                            // The handle pair is verified before posting, so no nvram request is
                            // sent for a pair that the server does not confirm.
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]))
                            {
                                string filter = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                                ErrorRecord nullErrorRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), filter, this);
                                ThrowTerminatingError(nullErrorRecord);
                            }
         
                            String query = "nvram?HostHandle=" + hostHandle[i].ToString() + "&PhyPortHandle=" + phyPortHandle[i].ToString();
                            WriteDebug(query.ToString());
                            // This route POSTs, unlike the GET used for verification; a null
                            // collection yields no output for this pair, without an error.
                            Collection<PSObject> collection = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcport", query, "Post");
                            if (collection != null)
                            {

                                ParseRESTOutput(collection, ComputerName[i]);
                            }

                          
                        }

                    }
                    else
                    {
                        // Only the two handle arrays are compared here, because every pair goes to
                        // the same local machine.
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
                // The CIM failure becomes a non-terminating error with no target object; for the
                // remote route, pairs after the failing one are not processed.
                WriteError(new ErrorRecord(cimErr, "CimException", ErrorCategory.NotSpecified, null));
            }
           
        }



    }

    public class QuavatraMiviBexPortResetNVRAM
    {
        public string ResultMessage;

        public UInt32 ReturnValue;

        public string PSComputerName;
    }

    public class QuavatraMiviBexPortResetNVRAMLocal
    {
        public string ResultMessage;

        public UInt32 ReturnValue;
    }
}
