/*
 * Sends a SetNVRAMFromFile request for one or more ports to MiviBexFC_Port_Operations instances,
 * passing each port its own FilePath, and writes one result object per port. ProcessRecord chooses
 * the route. It uses supplied CimSession objects, or a REST server per ComputerName with a
 * Credential, or a new localhost CIM session for each port when neither is bound. HostHandle,
 * PhyPortHandle, FilePath and CimSession or ComputerName are index-aligned arrays whose lengths
 * are checked before any port is touched. A count mismatch or a handle pair that cannot be found
 * raises a terminating error.
 */
using System;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GarsaRel
{
    /// <summary>
    /// With CIM as the default parameter set, a call that binds neither CimSession nor ComputerName
    /// still resolves, and ProcessRecord then goes to the localhost route.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet("Set","MRVLFCPortNVRAMFromFile")]
    [OutputType(typeof(QuavatraMiviBexPortOperation))]
    

    public class QuavatraMiviBexCmdletPortSetNVRAMFromFile : PSCmdlet
    {
        /// <summary>
        /// Used both as the CIM class enumerated in root\qlgcfc and as the class name handed to the
        /// Utils error builders.
        /// </summary>
        String className="MiviBexFC_Port_Operations";
        /// <summary>
        /// CIM method invoked on the matched instance; the REST route does not use it and selects
        /// the action by the PUT verb on the NVRAM resource instead.
        /// </summary>
        string operationName = "SetNVRAMFromFile";
        private UInt32[] hostHandle;
        private UInt64[] phyPortHandle;
        private CimSession[] cimSession;
        private string[] computerName;
        private PSCredential credential;
        string[] filePath;

        /// <summary>
        /// HostHandle[i], PhyPortHandle[i] and FilePath[i] together describe port i, so their
        /// lengths must agree on every route.
        /// </summary>
        [Parameter(Position=0,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true,Mandatory=true)]
        [ValidateNotNull]
         public UInt32 [] HostHandle
            {
                get { return hostHandle; }
                set { hostHandle = value; }
            }
        [Parameter(Position=1,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true,Mandatory=true)]
        [ValidateNotNull]
         public UInt64 [] PhyPortHandle
            {
                get { return phyPortHandle; }
                set { phyPortHandle = value; }
            }       
        /// <summary>
        /// Belongs only to the CIM set; when it is bound, the remote CIM route runs and
        /// CimSession[i] serves port i.
        /// </summary>
        [Parameter(Position=2,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true,ParameterSetName="CIM")]
        [ValidateNotNull]
         public CimSession [] CimSession
            {
                get { return cimSession; }
                set { cimSession = value; }
            }
        /// <summary>
        /// Belongs only to the REST set; every entry is checked with Utils.ValidateIPAddress before
        /// a request goes to it.
        /// </summary>
        [Parameter(Position=3,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true,ParameterSetName="REST")]
        [ValidateNotNull]
        public String[] ComputerName
            {
                get { return computerName; }
                set { computerName = value; }
            }
        /// <summary>
        /// Mandatory inside the REST set, but ProcessRecord still tests it for null before sending
        /// anything.
        /// </summary>
        [Parameter(Position=4,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true,Mandatory=true,ParameterSetName="REST")]
        [Credential]
         public PSCredential Credential
            {
                get { return credential; }
                set { credential = value; }
            }        
        /// <summary>
        /// Entry i is passed as the FilePath in-parameter on the CIM routes and appended unchanged
        /// to the query string on the REST route.
        /// </summary>
        [Parameter(Position=5,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true,Mandatory=true)]
        [ValidateNotNull]
         public string[] FilePath
            {
                get { return filePath; }
                set { filePath = value; }
            }  
        /// <summary>
        /// Confirms that the handle pair exists on the REST server by sending a GET to the fcport
        /// resource. The answer is true once any returned object carries ReturnCode 0. A null
        /// result, an empty collection or only non-zero codes yield false. With hhdl 3 and phdl 7
        /// the query is verifyhandles?HostHandle=3&amp;PhyPortHandle=7.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName ,UInt32 hhdl, UInt64 phdl)
        {
            bool validate = false;
            var uriParam = "verifyhandles?HostHandle="+ hhdl +"&PhyPortHandle="+phdl;
            WriteDebug(uriParam.ToString());
            var output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", uriParam, "Get");
            if(output!=null)
            {
               foreach(PSObject ps in output)
               {
                     int RetVal=Convert.ToInt32(ps.Properties["ReturnCode"].Value);
                     if (RetVal == 0)
                     {
                        validate = true;
                        break;
                     }
                     
            }
            }
            return validate;

        }
        /// <summary>
        /// Writes one QuavatraMiviBexPortOperation for every object in the REST reply and stamps
        /// each with the computer that answered.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output,string ComputerName)
        {
            foreach (PSObject ps in output)
            {
              WriteDebug(ps.ToString());
              QuavatraMiviBexPortOperation OpsRetVal = new QuavatraMiviBexPortOperation();
              int RetVal=Convert.ToInt32(ps.Properties["ReturnCode"].Value);
              // ReturnCode is cast from int in the default unchecked context, so a code of -2 is
              // reported as 4294967294.
              OpsRetVal.ReturnValue = (UInt32)RetVal;
              OpsRetVal.ResultMessage = Convert.ToString(ps.Properties["ResultMessage"].Value);
              OpsRetVal.PSComputerName=Convert.ToString(ComputerName);
              WriteObject(OpsRetVal);
            }           
        }
       

        /// <summary>
        /// Runs the operation through the caller's sessions, with CimSession[i] serving port i.
        /// Every count check runs before the loop, so no method is invoked when the lengths
        /// disagree.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if (hostHandle.Count()!=(PhyPortHandle.Count()))
            {
                string msg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                var ec = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(ec);
            }
            
            // FilePath must supply one entry per port, like CimSession.
            if ((hostHandle.Count()) != filePath.Count())
            {
                string msg = "Number of 'FilePath', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                var ec = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(ec);
            }
            if ((hostHandle.Count()) != CimSession.Count())
            {
                string msg = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                var ec = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(ec);
            }
            CimInstance enumeratedInstance = null;
            CimMethodParametersCollection inputParams = null;
            
            // Ports are processed in index order, so a terminating error for port i follows the
            // results already written for the lower indexes.
            UInt16 index = 0;
            while(index<hostHandle.Count())
            {
                // Cleared for each port so that an instance matched on the previous session is
                // never reused here.
                enumeratedInstance = null;
                IEnumerable<CimInstance> instanceList = CimSession[index].EnumerateInstances("root\\qlgcfc", className);
            
                // Stops at the first instance whose two handle properties equal the requested
                // pair; Convert copes with whatever numeric type the provider returns.
                foreach(CimInstance wmiInst in instanceList)
                {                
                    UInt32 hHdl = Convert.ToUInt32(wmiInst.CimInstanceProperties["HostHandle"].Value);
                    UInt64 pHdl = Convert.ToUInt64(wmiInst.CimInstanceProperties["PhyPortHandle"].Value);
                    if ((hHdl == HostHandle[index])&&(pHdl == PhyPortHandle[index]))
                    {	                    
                            enumeratedInstance = wmiInst;
                            break;
                    }                
                }
                
                // A new parameter collection for each port holds FilePath[i] as the single input
                // of the method.
                inputParams = new CimMethodParametersCollection();
                inputParams.Add(CimMethodParameter.Create("FilePath", filePath[index], CimFlags.In));
                
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");
                
                if(enumeratedInstance != null)
                {
                    CimMethodResult cResult = CimSession[index].InvokeMethod("root\\qlgcfc", enumeratedInstance, operationName, inputParams);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexPortOperation retVal = new QuavatraMiviBexPortOperation(); 
                    // ReturnValue is read from the method result itself and ResultMessage by name
                    // from its out-parameters.
                    retVal.ReturnValue = Convert.ToUInt32(cResult.ReturnValue.Value);
                    retVal.ResultMessage = Convert.ToString(cResult.OutParameters["ResultMessage"].Value);
                    retVal.PSComputerName = Convert.ToString(CimSession[index].ComputerName);
                    WriteObject(retVal);
                }
                else
                {
                    // Describes the pair that was not found; for handles 3 and 7 it reads
                    // ((HostHandle LIKE '3')) AND ((PhyPortHandle LIKE '7')).
                    var data ="((HostHandle LIKE '" + hostHandle[index].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[index].ToString() + "'))";
                    var ec = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[index].ComputerName), data, this);
                    ThrowTerminatingError(ec);
                }
                ++index;            
            }           
        }
        /// <summary>
        /// Uses the element at position index of each array on the local route.
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 index)
        {
            // A separate localhost session serves this one port and is closed after the call.
            CimSession csession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> instanceList = csession.EnumerateInstances("root\\qlgcfc", className);
            CimInstance enumeratedInstance = null;
            // The loop does not break, so when several instances match, the last one enumerated
            // wins.
            foreach(CimInstance wmiInst in instanceList)
            {
                // These are direct unboxing casts, so the provider must return exactly UInt32 and
                // UInt64 here, unlike the Convert calls on the remote route.
                UInt32 hHdl = (UInt32)wmiInst.CimInstanceProperties["HostHandle"].Value;
                UInt64 pHdl = (UInt64)wmiInst.CimInstanceProperties["PhyPortHandle"].Value;
                if ((hHdl == HostHandle[index])&&(pHdl == PhyPortHandle[index]))
                {	                    
                        enumeratedInstance = wmiInst;
                }
            }
            CimMethodParametersCollection inputParams = new CimMethodParametersCollection();
            inputParams.Add(CimMethodParameter.Create("FilePath", filePath[index], CimFlags.In));
            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");
            if(enumeratedInstance != null)
            {
                    CimMethodResult cResult = csession.InvokeMethod("root\\qlgcfc", enumeratedInstance, operationName, inputParams);
                    WriteVerbose("Done Invoke Method");
                    // The local result type carries only ResultMessage and ReturnValue; no
                    // PSComputerName is set on this route.
                    QuavatraMiviBexPortOperationLocal retVal = new QuavatraMiviBexPortOperationLocal();
                    retVal.ResultMessage = Convert.ToString(cResult.OutParameters["ResultMessage"].Value);                                 
                    retVal.ReturnValue = Convert.ToUInt32(cResult.ReturnValue.Value);                        
                    WriteObject(retVal);
                   
            }
            else
            {
                var data ="((HostHandle LIKE '" + hostHandle[index].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[index].ToString() + "'))";
                var ec = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", data, this);
                ThrowTerminatingError(ec);
            }
            csession.Close();
            csession.Dispose();           
            
        }
        /// <summary>
        /// Chooses the route from the bound collections: CimSession first, then ComputerName, and
        /// localhost when neither is bound. Only CimException is caught and written as a
        /// non-terminating error. The terminating errors from the count and lookup checks are not
        /// CimExceptions, so they still stop the command.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Checks the credential even though Credential is mandatory in the REST
                        // set.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            var ec = Utils.TerminateExceptionParamertNotFound(className, "Credential", this);
                            ThrowTerminatingError(ec);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }

                        // These mirror the CIM length checks, with ComputerName taking the place
                        // of CimSession.
                        if (hostHandle.Count() != phyPortHandle.Count())
                        {
                            string msg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            var ec = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(ec);
                        }

                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string msg = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            var ec = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(ec);
                        }
                        if (hostHandle.Count() != filePath.Count())
                        {
                            string msg = "Number of 'FilePath', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            var ec = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(ec);
                        }
                        UInt16 index = 0;
                        while (index < ComputerName.Count())
                        {
                            // Each computer's address and handles are verified just before its own
                            // request, so a failure at index i ends the command after the earlier
                            // computers have already been set.
                            if (!Utils.ValidateIPAddress(ComputerName[index]))
                            {
                                var ec = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(ec);
                            }

                            if (!ValidateHandlesOnRESTServer(ComputerName[index], hostHandle[index],phyPortHandle[index]))
                            {
                                var data = "((HostHandle LIKE '" + hostHandle[index].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[index].ToString() + "'))";
                                var ec = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[index]), data, this);
                                ThrowTerminatingError(ec);   
                            }

                            // The query sent with PUT is, for handles 3 and 7 and path y,
                            // portnvramoperations?HostHandle=3&PhyPortHandle=7&FilePath=y, with
                            // FilePath inserted as given.
                            var uriParam = "portnvramoperations?HostHandle=" + hostHandle[index].ToString() + "&PhyPortHandle=" + phyPortHandle[index].ToString() + "&FilePath=" + filePath[index];
                            WriteDebug(uriParam.ToString());                            
                                var output = Utils.ExecuteRESTMethod(ComputerName[index], credential, "fcport", uriParam, "Put");
                                // When the REST call returns null, nothing is written for that
                                // computer and the loop continues.
                                if (output!=null)
                                {
                                    ParseRESTOutput(output,ComputerName[index]);
                                }
                                    index++;
                            
                        }
                    }
                    else
                    {
                        // The localhost route has no session or computer array, so only the three
                        // port arrays are compared.
                        if (hostHandle.Count()!=(PhyPortHandle.Count()))
                        {
                            string msg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            var ec = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(ec);
                        }
                        if ((hostHandle.Count()) != filePath.Count())
                        {
                            string msg = "Number of 'FilePath', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            var ec = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(ec);
                        }
                        // Every port opens and closes its own localhost session through
                        // ExecuteLocalCimsession.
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
                // The error record here has no target object, unlike the one built by the save
                // command.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, null));
            }
        }


    }
}
