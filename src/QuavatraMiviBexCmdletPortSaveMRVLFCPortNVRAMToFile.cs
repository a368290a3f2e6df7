/*
 * Sends a SaveNVRAMtoFile request for one or more ports to MiviBexFC_Port_Operations instances and
 * writes one result object per port. ProcessRecord picks one of three routes. It uses the supplied
 * CimSession objects if any, otherwise a REST server per ComputerName with a Credential, otherwise
 * a new localhost CIM session for each port. HostHandle, PhyPortHandle, FilePath and the chosen
 * CimSession or ComputerName array are parallel, so element i of each describes one port. Every
 * route compares their lengths first. A count mismatch or a handle pair that cannot be found ends
 * the command with a terminating error.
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
    /// CIM is the default parameter set, so when neither CimSession nor ComputerName is bound the
    /// command still binds and ProcessRecord takes the localhost route.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet("Save","MRVLFCPortNVRAMToFile")]
    [OutputType(typeof(QuavatraMiviBexPortOperation))]


    public class QuavatraMiviBexCmdletPortSaveMRVLFCPortNVRAMToFile : PSCmdlet
    {
        /// <summary>
        /// Serves both as the CIM class enumerated in root\qlgcfc and as the name passed to the
        /// Utils error builders.
        /// </summary>
        String className="MiviBexFC_Port_Operations";
        /// <summary>
        /// Name of the CIM method invoked on the matched instance; only the two CIM routes use it,
        /// while the REST route picks the action through the resource path and the POST verb.
        /// </summary>
        string operationName = "SaveNVRAMtoFile";
        private UInt32[] hostHandle;
        private UInt64[] phyPortHandle;
        private CimSession[] cimSession;
        private string[] computerName;
        private PSCredential credential;
        string[] filePath;

        /// <summary>
        /// Element i pairs with PhyPortHandle[i] and FilePath[i]; the arrays must have equal
        /// length, or ProcessRecord stops with a count error before any port is touched.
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
        /// Only in the CIM set; when it is bound, ProcessRecord takes the remote CIM route and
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
        /// Only in the REST set; each entry must pass Utils.ValidateIPAddress before any request is
        /// sent to it.
        /// </summary>
        [Parameter(Position=3,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true,ParameterSetName="REST")]
        [ValidateNotNull]
        public String[] ComputerName
            {
                get { return computerName; }
                set { computerName = value; }
            }
        /// <summary>
        /// Mandatory within the REST set, yet ProcessRecord still checks it for null before any
        /// request is made.
        /// </summary>
        [Parameter(Position=4,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true,Mandatory=true,ParameterSetName="REST")]
        [Credential]
         public PSCredential Credential
            {
                get { return credential; }
                set { credential = value; }
            }        
        /// <summary>
        /// On the CIM routes, entry i becomes the FilePath in-parameter of the method call; on the
        /// REST route it is appended to the query string.
        /// </summary>
        [Parameter(Position=5,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true,Mandatory=true)]
        [ValidateNotNull]
         public string[] FilePath
            {
                get { return filePath; }
                set { filePath = value; }
            }

        /// <summary>
        /// Asks the REST server whether the handle pair exists by sending a GET to the fcport
        /// resource. It returns true as soon as any returned object has ReturnCode 0. A null
        /// result, an empty collection or only non-zero codes give false. For hhdl 1 and phdl 2 the
        /// query is verifyhandles?HostHandle=1&amp;PhyPortHandle=2.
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
        /// Turns each object in a REST reply into one QuavatraMiviBexPortOperation on the pipeline,
        /// tagged with the computer name the request went to.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output,string ComputerName)
        {
            foreach (PSObject ps in output)
            {
              WriteDebug(ps.ToString());
              QuavatraMiviBexPortOperation OpsRetVal = new QuavatraMiviBexPortOperation();
              int RetVal=Convert.ToInt32(ps.Properties["ReturnCode"].Value);
              // The int is cast, not converted, so in C#'s default unchecked context a ReturnCode
              // of -1 becomes 4294967295.
              OpsRetVal.ReturnValue = (UInt32)RetVal;
              OpsRetVal.ResultMessage = Convert.ToString(ps.Properties["ResultMessage"].Value);
              OpsRetVal.PSComputerName=Convert.ToString(ComputerName);
              WriteObject(OpsRetVal);
            }           
        }
       

        /// <summary>
        /// Runs the operation through caller-supplied sessions, with CimSession[i] serving port i.
        /// All three count checks run before the loop, so a mismatch stops the command before any
        /// method is invoked.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if (hostHandle.Count()!=(PhyPortHandle.Count()))
            {
                string msg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                var ec = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(ec);
            }
            
            if ((hostHandle.Count()) != CimSession.Count())
            {
                string msg = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                var ec = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(ec);
            }
            if ((hostHandle.Count()) != filePath.Count())
            {
                string msg = "Number of 'FilePath', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                var ec = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(ec);
            }
            CimInstance enumeratedInstance = null;
            CimMethodParametersCollection inputParams = null;
            
            // Ports are handled in order, so a terminating error at port i comes after results for
            // the earlier ports have already been written.
            UInt16 index = 0;
            while(index<hostHandle.Count())
            {
                // Reset for each port so that a match found through the previous session cannot be
                // reused for this one.
                enumeratedInstance = null;
                IEnumerable<CimInstance> instanceList = CimSession[index].EnumerateInstances("root\\qlgcfc", className);
            
                // Takes the first instance whose HostHandle and PhyPortHandle both equal the
                // requested pair; Convert accepts any numeric type the provider returns for these
                // properties.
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
                
                // A fresh parameter collection for each port carries FilePath[i] as the method's
                // only input.
                inputParams = new CimMethodParametersCollection();
                inputParams.Add(CimMethodParameter.Create("FilePath", filePath[index], CimFlags.In));
                
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");
                
                if(enumeratedInstance != null)
                {
                    CimMethodResult cResult = CimSession[index].InvokeMethod("root\\qlgcfc", enumeratedInstance, operationName, inputParams);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexPortOperation retVal = new QuavatraMiviBexPortOperation(); 
                    // ReturnValue comes from the method result itself, while ResultMessage is read
                    // by name from its out-parameters.
                    retVal.ReturnValue = Convert.ToUInt32(cResult.ReturnValue.Value);
                    retVal.ResultMessage = Convert.ToString(cResult.OutParameters["ResultMessage"].Value);
                    retVal.PSComputerName = Convert.ToString(CimSession[index].ComputerName);
                    WriteObject(retVal);
                }
                else
                {
                    // Describes the missing pair for the error record; for handles 1 and 2 it
                    // reads ((HostHandle LIKE '1')) AND ((PhyPortHandle LIKE '2')).
                    var data ="((HostHandle LIKE '" + hostHandle[index].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[index].ToString() + "'))";
                    var ec = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[index].ComputerName), data, this);
                    ThrowTerminatingError(ec);
                }
                ++index;            
            }           
        }
        /// <summary>
        /// Uses the entry at position index of HostHandle, PhyPortHandle and FilePath.
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 index)
        {
            // Opens a separate localhost session for this one port and closes it after the call.
            CimSession csession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> instanceList = csession.EnumerateInstances("root\\qlgcfc", className);
            CimInstance enumeratedInstance = null;
            // There is no break here, so if several instances match, the last one enumerated is
            // used.
            foreach(CimInstance wmiInst in instanceList)
            {
                // A direct cast unboxes, so these values must already be UInt32 and UInt64; the
                // remote route uses Convert instead.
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
                    // Local results use the Local result type and set no PSComputerName.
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
        /// Picks the route by which collections are bound: CimSession first, then ComputerName, and
        /// localhost when neither is bound. Only CimException is caught and reported as a
        /// non-terminating error. The terminating errors raised by the checks are not
        /// CimExceptions, so they still end the command.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Guards the REST route even though Credential is mandatory in that
                        // parameter set.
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

                        // These are the same length checks as on the CIM route, but compared
                        // against ComputerName instead of CimSession.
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
                            // Each computer is validated and its handles confirmed on the server
                            // just before its own request. A bad entry at index i therefore stops
                            // the command only after earlier computers have been processed.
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

                            // FilePath goes into the query string as given. For handles 1 and 2
                            // and path x the query is
                            // portnvramoperations?HostHandle=1&PhyPortHandle=2&FilePath=x, sent
                            // with POST.
                            var uriParam = "portnvramoperations?HostHandle=" + hostHandle[index].ToString() + "&PhyPortHandle=" + phyPortHandle[index].ToString() + "&FilePath=" + filePath[index];
                            WriteDebug(uriParam.ToString());                            
                                var output = Utils.ExecuteRESTMethod(ComputerName[index], credential, "fcport", uriParam, "Post");
                                // A null reply writes nothing for that computer, and the loop
                                // moves on to the next index.
                                if (output!=null)
                                {
                                    ParseRESTOutput(output,ComputerName[index]);
                                }
                                    index++;
                            
                        }
                    }
                    else
                    {
                        // On the localhost route there is no session or computer array, so only
                        // the HostHandle, PhyPortHandle and FilePath lengths are compared.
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
                        // Each port gets its own localhost session, opened and closed inside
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
            catch(CimException e)
            {
                // The CIM class name is used as the target object of the error record.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }
}
