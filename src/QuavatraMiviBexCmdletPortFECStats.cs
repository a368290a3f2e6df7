/*
 * Implements Get-MRVLFCFECStats, which reads the FEC statistics of each port named by a
 * HostHandle[i] and PhyPortHandle[i] pair and writes one result object per reply. ProcessRecord
 * chooses one of three routes. If CimSession is given, ExecuteRemoteCimsession sends each pair to
 * the session at the same index. If ComputerName is given, each pair goes over REST:
 * ValidateHandlesOnRESTServer checks the handles first and ParseRESTOutput turns the reply into
 * objects. If neither is given, ExecuteLocalCimsession opens a localhost session for each pair.
 * Both CIM routes find the MiviBexFC_Port_Operations instance whose handles match and invoke
 * GetFECStats on it with no inputs, and argument counts are checked before any request is made.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Management.Automation;
using System.Collections.ObjectModel;
using Microsoft.Management.Infrastructure;

namespace GarsaRel
{
    /// <summary>
    /// CIM is the default parameter set, so a call that binds neither CimSession nor ComputerName
    /// lands in it with CimSession null, and ProcessRecord then runs the pairs against localhost.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "MRVLFCFECStats", DefaultParameterSetName="CIM")]
    [OutputType(typeof(QuavatraMiviBexPortFECStats))]
    public class  QuavatraMiviBexCmdletPortFECStats : PSCmdlet
    {
        uint[] hostHandle;
        /// <summary>
        /// Mandatory in every parameter set. Entry i is paired with PhyPortHandle[i] and, on the
        /// remote routes, with CimSession[i] or ComputerName[i], so the arrays must be the same
        /// length or the run stops with a terminating error.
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
        /// Compared as a 64-bit value with the PhyPortHandle property of each CIM instance, and
        /// written in decimal into the REST query string.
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
        /// Belongs only to the CIM set and is not mandatory; when it is null, ProcessRecord moves
        /// on to the ComputerName check and then to the local route.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName=true, ParameterSetName="CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get{return cimSession;}
            set{cimSession = value;}
        }

        string[] computerName;
        /// <summary>
        /// Each entry is checked with Utils.ValidateIPAddress just before its own request, and a
        /// failed check ends the run with a terminating error.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName=true, ParameterSetName="REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get{return computerName;}
            set{computerName = value;}
        }
        PSCredential credential;
        /// <summary>
        /// Mandatory in the REST set, and passed unchanged to every Utils.ExecuteRESTMethod call,
        /// both for handle verification and for the stats request.
        /// </summary>
        [Parameter(Position = 4, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName=true, ParameterSetName="REST")]
        [Credential()]
        public PSCredential Credential
        {
            get{return credential;}
            set{credential = value;}
        }

        
        /// <summary>
        /// Names the CIM class that is enumerated in root\qlgcfc, and is also passed to the error
        /// helpers as the source of terminating errors.
        /// </summary>
        private string className = "MiviBexFC_Port_Operations";
        /// <summary>
        /// CIM method invoked on the matching instance; the REST route asks the FECStats resource
        /// instead.
        /// </summary>
        private string operationName = "GetFECStats";
        
        /// <summary>
        /// Asks the REST server whether a handle pair exists by sending GET verifyhandles on the
        /// fcport resource; for HostHandle 3 and PhyPortHandle 7 the query is
        /// verifyhandles?HostHandle=3&amp;PhyPortHandle=7. Returns true once any returned object
        /// has ReturnCode 0, and false if the output is null, empty or has no zero code. The
        /// ComputerName parameter hides the property of the same name, so the target is the one
        /// passed in.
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
             // Each reply object becomes one QuavatraMiviBexPortFECStats. StatsNames and
             // StatsValues may arrive either as an array or as a single scalar, so both shapes are
             // flattened into string lists; a reply with one statistic gives one-element arrays.
             foreach(PSObject obj in output)
            {
                WriteDebug(obj.ToString());
                bool isArrayformat = obj.Properties["StatsNames"].Value.GetType().IsArray;
                List<string> statsNames = new List<string>();
                if(isArrayformat)
                {
                    foreach(string names in (object[])obj.Properties["StatsNames"].Value)
                    {
                        statsNames.Add(System.Convert.ToString(names));
                    }
                }
                else
                {
                    statsNames.Add(System.Convert.ToString(obj.Properties["StatsNames"].Value));
                }

                isArrayformat = obj.Properties["StatsValues"].Value.GetType().IsArray;
                List<string> statsValues = new List<string>();
                if(isArrayformat)
                {
                    foreach(string values in (object[])obj.Properties["StatsValues"].Value)
                    {
                        statsValues.Add(System.Convert.ToString(values));
                    }
                }
                else
                {
                    statsValues.Add(System.Convert.ToString(obj.Properties["StatsValues"].Value));
                }
        
                QuavatraMiviBexPortFECStats instanceOutput = new QuavatraMiviBexPortFECStats();
                // ReturnCode is read as an int and then cast to uint, so in an unchecked context a
                // negative code such as -1 comes out as 4294967295.
                int returnValue = System.Convert.ToInt32(obj.Properties["ReturnCode"].Value);
                instanceOutput.ReturnValue = (uint)returnValue;
                instanceOutput.ResultMessage = System.Convert.ToString(obj.Properties["ResultMessage"].Value);
                instanceOutput.StatsNames = statsNames.ToArray();
                instanceOutput.StatsValues = statsValues.ToArray();
                // PSComputerName is taken from the target passed in, not from the reply.
                instanceOutput.PSComputerName = System.Convert.ToString(ComputerName);
                WriteObject(instanceOutput);
            }
        }
        
        //---------------------------------------------------------
        // Cimsession
        // Number of Arguments for HostHandle,PhyPortHandle and Cimsession
        // must be equal . 
        //---------------------------------------------------------        
        void ExecuteRemoteCimsession()
        {
            // ThrowTerminatingError throws, so a count mismatch stops the cmdlet before any
            // session is queried; for example, two HostHandles with one PhyPortHandle fail here.
            if (HostHandle.Count() != PhyPortHandle.Count())
            {
                String message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                ThrowTerminatingError(err);
            }
            // Pairs are matched by index: with HostHandle 1,2, PhyPortHandle 10,20 and sessions
            // A,B, session A is asked about (1,10) and session B about (2,20).
            if (HostHandle.Count() != CimSession.Count())
            {
                //Terminate error: Number of arguments don't match
                String message = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                ThrowTerminatingError(err);
            }
            
            for(ushort i = 0; i < HostHandle.Count(); i++)
            {

                // All instances of the class are enumerated and filtered here rather than looked
                // up by key. Convert makes the property values compare as uint and ulong whatever
                // numeric type the provider returns, and the first match ends the search.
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
                // The method is invoked with an empty parameter collection; the only thing passed
                // that identifies the port is the chosen instance.
                CimMethodParametersCollection inputParameters = new CimMethodParametersCollection();
                
                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");
                if (cimInstance != null)
                {
                    CimMethodResult result = CimSession[i].InvokeMethod("root\\qlgcfc", cimInstance, operationName, inputParameters);
        
                    // Each out parameter may be a string array or a single value: the array case
                    // is cast to string[], and the single value is wrapped as one element.
                    bool isArrayformat = result.OutParameters["StatsNames"].Value.GetType().IsArray;
                    List<string> statsNames = new List<string>();
                    if(isArrayformat)
                    {
                        foreach(string names in (string[])result.OutParameters["StatsNames"].Value)
                        {
                            statsNames.Add(System.Convert.ToString(names));
                        }
                    }
                    else
                    {
                        statsNames.Add(System.Convert.ToString(result.OutParameters["StatsNames"].Value));
                    }

                    isArrayformat = result.OutParameters["StatsValues"].Value.GetType().IsArray;
                    List<string> statsValues = new List<string>();
                    if(isArrayformat)
                    {
                        foreach(string values in (string[])result.OutParameters["StatsValues"].Value)
                        {
                            statsValues.Add(System.Convert.ToString(values));
                        }
                    }
                    else
                    {
                        statsValues.Add(System.Convert.ToString(result.OutParameters["StatsValues"].Value));
                    }
                    WriteVerbose("Done Invoke Method");
        
                    QuavatraMiviBexPortFECStats instanceOutput = new QuavatraMiviBexPortFECStats();
        
                    // ReturnValue comes from the method's return value, while the message and the
                    // statistics come from its out parameters.
                    instanceOutput.ReturnValue = System.Convert.ToUInt32(result.ReturnValue.Value);
            
                    instanceOutput.ResultMessage = System.Convert.ToString(result.OutParameters["ResultMessage"].Value);
            
                    instanceOutput.StatsNames = statsNames.ToArray();
        
                    instanceOutput.StatsValues = statsValues.ToArray();
            
                    // The session's ComputerName is recorded, so results from several sessions can
                    // be told apart.
                    instanceOutput.PSComputerName = System.Convert.ToString(CimSession[i].ComputerName);

                    WriteObject(instanceOutput);
                }
                else
                {
                    //Terminate Operation
                    String value = "((HostHandle LIKE '" + hostHandle[i].ToString() + "'))" +
                    " AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                    // If a pair has no matching instance on its session, the whole run ends with a
                    // terminating error, after earlier pairs have already written output. The LIKE
                    // text built above only describes the pair in the error; it is not sent as a
                    // query.
                    ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, System.Convert.ToString(CimSession[i].ComputerName), value, this);
                    ThrowTerminatingError(err);
                }
            }
        }

        /// <summary>
        /// Uses the handle pair at index i on the local machine; called once per pair.
        /// </summary>
        void ExecuteLocalCimsession(ushort i)
        {
            // A new localhost session is created for each pair, and it is closed and disposed
            // after the result is written.
            CimSession localSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> enumInstances = localSession.EnumerateInstances("root\\qlgcfc", className);
            CimInstance cimInstance = null;
            foreach (CimInstance inst in enumInstances)
            {
                // Unlike the remote route, these are direct unboxing casts, so they succeed only
                // if the provider returns exactly UInt32 and UInt64. The loop also has no break,
                // so if several instances match, the last one is used.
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
        
                bool isArrayformat = result.OutParameters["StatsNames"].Value.GetType().IsArray;
                List<string> statsNames = new List<string>();
                if(isArrayformat)
                {
                    foreach(string names in (string[])result.OutParameters["StatsNames"].Value)
                    {
                        statsNames.Add(System.Convert.ToString(names));
                    }
                }
                else
                {
                    statsNames.Add(System.Convert.ToString(result.OutParameters["StatsNames"].Value));
                }

                isArrayformat = result.OutParameters["StatsValues"].Value.GetType().IsArray;
                List<string> statsValues = new List<string>();
                if(isArrayformat)
                {
                    foreach(string values in (string[])result.OutParameters["StatsValues"].Value)
                    {
                        statsValues.Add(System.Convert.ToString(values));
                    }
                }
                else
                {
                    statsValues.Add(System.Convert.ToString(result.OutParameters["StatsValues"].Value));
                }
                WriteVerbose("Done Invoke Method");
        
                // The local result type has no PSComputerName field, since every local result
                // comes from this machine.
                QuavatraMiviBexPortFECStatsLocal instanceOutput = new QuavatraMiviBexPortFECStatsLocal();
        
                instanceOutput.ReturnValue = System.Convert.ToUInt32(result.ReturnValue.Value);
            
                instanceOutput.ResultMessage = System.Convert.ToString(result.OutParameters["ResultMessage"].Value);
            
                instanceOutput.StatsNames = statsNames.ToArray();
        
                instanceOutput.StatsValues = statsValues.ToArray();
            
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
          // Runs once per pipeline input. CimSession takes precedence over ComputerName: the REST
          // route is used only when CimSession is null, and the local route only when both are
          // null.
          try
          {
            if(CimSession == null)
            {
                if(ComputerName != null)
                {
                    // Credential is mandatory in the REST parameter set, but it is still checked
                    // here, and a missing one ends the run with a terminating error.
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

                    // Each target's address is validated and its handles verified just before its
                    // own request, so a bad entry later in the list stops the run after earlier
                    // targets have already written output.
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
                            ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperationREST(System.Convert.ToString(ComputerName[i]), value, this);
                            ThrowTerminatingError(err);
                        }
                        
                        // For HostHandle 3 and PhyPortHandle 7, the request is GET
                        // FECStats?HostHandle=3&PhyPortHandle=7 on the fcport resource.
                        string uri = "FECStats?" + "HostHandle=" + hostHandle[i].ToString() + "&PhyPortHandle=" + phyPortHandle[i].ToString();
                        WriteDebug(uri.ToString());
    
                        Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcport", uri, "Get");
                    
                        // A null reply writes nothing for this target, and the loop moves on
                        // without raising an error.
                        if(output != null)
                        {
                            ParseRESTOutput(output,ComputerName[i]);
                        }
                        
                    }// For Loop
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
              // Only CimException is caught here. It becomes a non-terminating error that targets
              // className and ends the loop for this record, but later pipeline input still runs;
              // terminating errors thrown above pass through.
              WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, className));
          }
       }     
   }
}
