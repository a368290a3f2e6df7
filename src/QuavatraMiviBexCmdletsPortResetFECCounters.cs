/*
 * Implements Reset-MRVLFCFECCounters, which clears the FEC counters of each port named by a
 * HostHandle[i] and PhyPortHandle[i] pair and writes one status object per reply. ProcessRecord
 * chooses the route: CimSession entries go through ExecuteRemoteCimsession, ComputerName entries
 * go over REST once ValidateHandlesOnRESTServer confirms the pair, and with neither,
 * ExecuteLocalCimsession handles each pair on localhost. The CIM routes find the
 * MiviBexFC_Port_Operations instance whose handles match and invoke ResetFECCounters with no
 * inputs, while the REST route posts to the FECCounters resource. Results carry only a return
 * value and a message, plus the target name on the remote routes.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Management.Automation.Provider;


namespace GarsaRel
{
    /// <summary>
    /// CIM is the default set, so leaving out both CimSession and ComputerName binds the CIM set
    /// with a null CimSession, and ProcessRecord treats that as a local request.
    /// </summary>
    [Cmdlet(VerbsCommon.Reset, "MRVLFCFECCounters", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexPortResetFECCounters))]
    public class  QuavatraMiviBexCmdletsPortResetFECCounters : PSCmdlet
    {
        uint[] hostHandle;
        /// <summary>
        /// Required in every set. Index i pairs it with PhyPortHandle[i] and with CimSession[i] or
        /// ComputerName[i], so the lengths must agree or the run stops before any reset is sent.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName=true)]
        [ValidateNotNull]
        public uint[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }

        ulong[] phyPortHandle;
        /// <summary>
        /// Compared as a 64-bit value with the instance property, and written in decimal into the
        /// REST query.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName=true)]
        [ValidateNotNull]
        public ulong[] PhyPortHandle
        {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }
        
        CimSession[] cimSession;
        /// <summary>
        /// Optional within the CIM set; when it is supplied, it takes precedence over ComputerName.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName=true, ParameterSetName="CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }
        
        string[] computerName;
        /// <summary>
        /// Each entry must pass Utils.ValidateIPAddress, which is checked just before that entry's
        /// request.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName=true, ParameterSetName="REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }
        
        PSCredential credential;
        /// <summary>
        /// Passed to every REST call, both the handle check and the reset itself.
        /// </summary>
        [Parameter(Position = 4, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName=true, ParameterSetName="REST")]
        [Credential()]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }
        
        /// <summary>
        /// CIM class enumerated in root\qlgcfc, also passed to the error helpers as the error
        /// source.
        /// </summary>
        private string className = "MiviBexFC_Port_Operations";
        /// <summary>
        /// CIM method invoked on the matching instance; the REST route posts to FECCounters
        /// instead.
        /// </summary>
        private string operationName = "ResetFECCounters";
        
        
        /// <summary>
        /// Confirms a pair exists before any reset is sent, using GET verifyhandles on fcport. It
        /// returns true once any reply object has ReturnCode 0, and false for null output, no
        /// objects or no zero code.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName, uint hhdl, ulong phdl )
        {
            bool ret = false;
            string uri = "verifyhandles?" + "HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
            WriteDebug(uri.ToString());
            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", uri, "Get");
            if(output != null)
            {
                foreach(PSObject obj in output)
                {
                    int returnValue = System.Convert.ToInt32(obj.Properties["ReturnCode"].Value);
                    if(returnValue == 0)
                    {
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }
        
        //-------------------------------------------
        //Parse REST Invoke Method output
        //-------------------------------------------
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            // Writes one QuavatraMiviBexPortResetFECCounters per reply object, holding only the
            // return code, the message and the target name; no statistics are read from a reset
            // reply.
            foreach(PSObject obj in output)
            {
                WriteDebug(obj.ToString());
                QuavatraMiviBexPortResetFECCounters instanceRESTOutput = new QuavatraMiviBexPortResetFECCounters();
                int returnValue = System.Convert.ToInt32(obj.Properties["ReturnCode"].Value);
                // A negative ReturnCode cast from int to uint becomes a large value in an
                // unchecked context; for example, -1 becomes 4294967295.
                instanceRESTOutput.ReturnValue = (uint)returnValue;
                instanceRESTOutput.ResultMessage = System.Convert.ToString(obj.Properties["ResultMessage"].Value);
                instanceRESTOutput.PSComputerName = System.Convert.ToString(ComputerName);
                WriteObject(instanceRESTOutput);
            }
        }
        
        //---------------------------------------------------------
        // Cimsession
        // Number of Arguments for HostHandle,PhyPortHandle and Cimsession
        // must be equal . 
        //---------------------------------------------------------        
        void ExecuteRemoteCimsession()
        {
            // The count checks come first and throw, so a mismatch means nothing is reset on any
            // session.
            if (HostHandle.Count() != PhyPortHandle.Count())
            {
                String message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                ThrowTerminatingError(err);
            }
            if (HostHandle.Count() != CimSession.Count())
            {
                //Terminate error: Number of arguments don't match
                String message = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                ThrowTerminatingError(err);
            }
            
            for(ushort i = 0; i < HostHandle.Count(); i++)
            {

                // The first instance whose converted handles equal the pair is used; Convert
                // accepts whatever numeric type the property holds.
                IEnumerable<CimInstance> enumInstances = CimSession[i].EnumerateInstances("root\\qlgcfc", className);
                CimInstance cimInstance = null;
                foreach (CimInstance inst in enumInstances)
                {
                    uint hh = System.Convert.ToUInt32(inst.CimInstanceProperties["HostHandle"].Value);
                    ulong ph = System.Convert.ToUInt64(inst.CimInstanceProperties["PhyPortHandle"].Value);

                    if (hh == HostHandle[i] &&
                    ph == PhyPortHandle[i])
                    {
                        cimInstance = inst;
                        break;
                    }
                }
                // ResetFECCounters is called with no inputs; the port is chosen by the instance it
                // is invoked on.
                CimMethodParametersCollection inputParameters = new CimMethodParametersCollection();
                
                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");
                if (cimInstance != null)
                {
                    // Each reset runs on its own session, so pairs handled before a later failure
                    // stay reset.
                    CimMethodResult result = CimSession[i].InvokeMethod("root\\qlgcfc", cimInstance, operationName, inputParameters);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexPortResetFECCounters instanceOutput = new QuavatraMiviBexPortResetFECCounters();
        
                    instanceOutput.ReturnValue = System.Convert.ToUInt32(result.ReturnValue.Value);
            
                    instanceOutput.ResultMessage = System.Convert.ToString(result.OutParameters["ResultMessage"].Value);
            
                    instanceOutput.PSComputerName = System.Convert.ToString(CimSession[i].ComputerName);

                    WriteObject(instanceOutput);
                }
                else
                {
                    //Terminate Operation
                    String value  = "((HostHandle LIKE '" + hostHandle[i].ToString() + "'))" +
                        " AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                    // A pair with no matching instance ends the whole run; the LIKE text only
                    // fills in the error message.
                    ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, System.Convert.ToString(CimSession[i].ComputerName), value, this);
                    ThrowTerminatingError(err);
                }
            }
        }

        /// <summary>
        /// With no CimSession and no ComputerName, HostHandle[i] and PhyPortHandle[i] are used.
        /// </summary>
        void ExecuteLocalCimsession(ushort i)
        {
            // A new localhost session is opened for each pair, and it is closed and disposed after
            // the result is written.
            CimSession localSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> enumInstances = localSession.EnumerateInstances("root\\qlgcfc", className);
            CimInstance cimInstance = null;
            foreach (CimInstance inst in enumInstances)
            {
                // These casts unbox directly, so they need values of exactly UInt32 and UInt64.
                // With no break in the loop, the last matching instance wins.
                UInt32 hh = (UInt32)inst.CimInstanceProperties["HostHandle"].Value;
                UInt64 ph = (UInt64)inst.CimInstanceProperties["PhyPortHandle"].Value;

                if (hh == HostHandle[i] &&
                ph == PhyPortHandle[i])
                {
                    cimInstance = inst;
                }
            }
            CimMethodParametersCollection inputParameters = new CimMethodParametersCollection();
                
            WriteVerbose("Created CIM Method Paramters");

            WriteVerbose("Added CIM Method Paramters");
            if (cimInstance != null)
            {
               
                CimMethodResult result = localSession.InvokeMethod("root\\qlgcfc", cimInstance, operationName, inputParameters);
            
                WriteVerbose("Done Invoke Method");
            
                // Local results leave out PSComputerName.
                QuavatraMiviBexPortResetFECCountersLocal instanceOutput = new QuavatraMiviBexPortResetFECCountersLocal();
        
                instanceOutput.ReturnValue = System.Convert.ToUInt32(result.ReturnValue.Value);
            
                instanceOutput.ResultMessage = System.Convert.ToString(result.OutParameters["ResultMessage"].Value);
            
                WriteObject(instanceOutput);
            }
            else
            {
                //Terminate Operation
                String value = "((HostHandle LIKE '" + hostHandle[i].ToString() + "'))" +
                    " AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", value, this);
                ThrowTerminatingError(err);
            }
            localSession.Close();
            localSession.Dispose();
        }
        // - Determine if its REST or CIM
        //
        protected override void ProcessRecord()      
        {   
          // CimSession is checked first, so it wins even when ComputerName is also set; the REST
          // route needs ComputerName, and the local route needs neither.
          try
          {
            if(CimSession == null)
            {
                if(ComputerName != null)
                {
                    if(credential == null)
                    {
                        WriteDebug("credential is null");
                        ErrorRecord err = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                        ThrowTerminatingError(err);
                    }
                    else
                    {
                        WriteDebug("credential is not null count ");
                    }
                    // Check if number of Host Handles equals number Phy Port Handles
                    // Else throw generic error
                    if (HostHandle.Count() != PhyPortHandle.Count())
                    {
                        String message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                        ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                        ThrowTerminatingError(err);
                    }
                    
                    // Check if number of Host Handles equals number ComputerName
                    // Else throw generic error
                    if (HostHandle.Count() != ComputerName.Count())
                    {
                        String message = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                        ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                        ThrowTerminatingError(err);
                    }

                    // Validation happens per entry inside the loop, so a bad third address stops
                    // the run after two targets have already been reset.
                    for(ushort i = 0; i < ComputerName.Count(); i++)
                    {
                        // -- Check ComputerName is valid or not
                        //    else TerminateExceptionInvalidArgument exception
                        
                        if (!Utils.ValidateIPAddress(ComputerName[i]))
                        {
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                            ThrowTerminatingError(err);
                        }
                        
                        if(!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]))
                        {
                            String value = "((HostHandle LIKE '" + hostHandle[i].ToString() + "'))" +
                            " AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                            ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperationREST( System.Convert.ToString(ComputerName[i]), value, this);
                            ThrowTerminatingError(err);
                        }
                        
                        // For HostHandle 3 and PhyPortHandle 7, this sends
                        // FECCounters?HostHandle=3&PhyPortHandle=7 to fcport using the Post verb
                        // rather than Get.
                        string uri = "FECCounters?" + "HostHandle=" + hostHandle[i].ToString() + "&PhyPortHandle=" + phyPortHandle[i].ToString() ;
                        WriteDebug(uri.ToString());
                        
                        Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcport", uri, "Post");
                    
                        // A null reply writes nothing and raises no error.
                        if(output != null)
                        {
                            ParseRESTOutput(output, ComputerName[i]);
                        }
                        
                    }
                }
                else
                {
                    //If CimSession is null and ComputerName is null,
                    if (HostHandle.Count() != PhyPortHandle.Count())
                    {
                        String message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                        ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                        ThrowTerminatingError(err);
                    }
                    for(ushort i = 0; i < HostHandle.Count(); i++)
                    {
                        // Each pair opens and closes its own local session.
                        ExecuteLocalCimsession(i);
                    }
                }
            }
            else
            {
                //if CimSession is not null ExecuteRemoteCimsession
                //irrespecttive of ComputerName is null
                ExecuteRemoteCimsession();
            }
          }
          catch(CimException e)
          {
              // Only CimException is caught, and it is reported as a non-terminating error with no
              // target object. The loop for this record ends, but later pipeline input still runs.
              WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, null));
          }
       }     
   }
}
