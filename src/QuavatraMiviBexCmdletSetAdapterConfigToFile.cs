/*
 * Applies an adapter configuration file to one or more adapters, each named by a host handle and
 * adapter handle pair, by one of three routes chosen in ProcessRecord. When CimSession is bound,
 * ExecuteRemoteCimsession invokes the UpdateAdapterConfigFromFile CIM method over each given
 * session. When ComputerName is bound, each host gets a REST verifyhandles check and then a
 * setconfig PUT. When neither is bound, ExecuteLocalCimsession makes the CIM call over a new
 * localhost session for each index. The parameter arrays are parallel, so element i of each
 * describes one update, and their lengths are checked against HostHandle before any update is
 * sent.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Management.Infrastructure;
using System.Collections.ObjectModel;
using System.IO;

namespace GarsaRel
{
    /// <summary>
    /// The default set is CIM, where CimSession is optional, so a call with neither CimSession nor
    /// ComputerName binds to this set and ProcessRecord takes the local-host route.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "MRVLFCAdapterConfigFromFile", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexSaveAdapterConfigToFile))]
    public class QuavatraMiviBexCmdletSetAdapterConfigToFile : PSCmdlet
    {
        /// <summary>
        /// Mandatory in every set; HostHandle[i] together with AdapterHandle[i] identifies the
        /// adapter for index i, and every other array is indexed the same way.
        /// </summary>
        private uint[] hostHandle;
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt32[] HostHandle
        { 
            get { return hostHandle; } 
            set { hostHandle = value;}
        }

        private ulong[] adapterHandle;
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt64[] AdapterHandle
        { 
            get { return adapterHandle; } 
            set { adapterHandle = value;}
        }

        /// <summary>
        /// Binding this selects ExecuteRemoteCimsession, where CimSession[i] serves index i, so one
        /// session entry is needed per handle pair even when the same host is targeted twice.
        /// </summary>
        private CimSession[] cimSession;
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        { 
            get { return cimSession; } 
            set { cimSession = value;}
        }

        /// <summary>
        /// Binding this (and not CimSession) selects the REST route; each entry must pass
        /// Utils.ValidateIPAddress, and ComputerName[i] serves index i.
        /// </summary>
        private string[] computerName;
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public String[] ComputerName
        { 
            get { return computerName; } 
            set { computerName = value;}
        }

        /// <summary>
        /// Starts null and is passed to every REST request; ProcessRecord checks it for null before
        /// any request is made.
        /// </summary>
        private System.Management.Automation.PSCredential credential = null;
        [Parameter(Position = 3, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        [Credential]
        public PSCredential Credential
        { 
            get { return credential; } 
            set { credential = value;}
        }

        /// <summary>
        /// ConfigFileName[i] is passed for index i as a CIM method parameter or as the FileName
        /// query value.
        /// </summary>
        private String[] configFileName;
        [Parameter(Position = 3, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true)]
        [ValidateNotNull]
        public String[] ConfigFileName
        { 
            get { return configFileName; } 
            set { configFileName = value;}
        }

        /// <summary>
        /// ConfigType[i] is sent as its numeric enum value: cast to uint for the CIM parameter and
        /// converted to int for the REST query.
        /// </summary>
        private EnumAdapterConfigType[] configType;
        [Parameter(Position = 3, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true)]
        [ValidateNotNull]
        public EnumAdapterConfigType[] ConfigType
        { 
            get { return configType; } 
            set { configType = value;}
        }

        /// <summary>
        /// Returns true as soon as any object from the verifyhandles GET has ReturnCode 0; a null
        /// response, an empty one, or one with no zero code gives false. For host handle 1 and
        /// adapter handle 5 the command is verifyhandles?HostHandle=1&amp;AdapterHandle=5.
        /// </summary>
        bool ValidateHandlesOnRESTServer(String ComputerName, UInt32 hhdl, UInt64 ahdl)
        {
            bool validateFlag = false;
            String UrlCommand = "verifyhandles?HostHandle="+hhdl.ToString()+"&AdapterHandle="+ahdl.ToString();
            WriteDebug(UrlCommand.ToString());
            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName,credential,"fcadapter",UrlCommand,"Get");
            if(output != null){
                foreach(PSObject result in output){
                    int ReturnValue = Convert.ToInt32(result.Properties["ReturnCode"].Value);
                    if(ReturnValue == 0){
                        validateFlag = true;
                        break;
                    }
                }
            }
            return validateFlag;
        }

        /// <summary>
        /// Writes one QuavatraMiviBexSetAdapterConfigToFile for each returned object, copying
        /// ReturnCode and ResultMessage and setting PSComputerName to the host that was called, so
        /// REST results take the same shape as the remote CIM results.
        /// </summary>
        void ParseRESTOutput(Collection<PSObject> output, String ComputerName)
        {
            foreach(PSObject result in output){
                WriteDebug(result.ToString());
                QuavatraMiviBexSetAdapterConfigToFile opOut = new QuavatraMiviBexSetAdapterConfigToFile();
                int ReturnValue = Convert.ToInt32(result.Properties["ReturnCode"].Value);
                opOut.ReturnValue = (UInt32) ReturnValue;
                opOut.ResultMessage =  Convert.ToString(result.Properties["ResultMessage"].Value);
                opOut.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(opOut);
            }
        }

        /// <summary>
        /// CIM class enumerated under root\qlgcfc to find the target adapter instance; the same
        /// name is passed to the error helpers.
        /// </summary>
        const string className = "MiviBexFC_Adapter_Operations";
        
        /// <summary>
        /// Pairs CimSession[i] with HostHandle[i], AdapterHandle[i], ConfigType[i] and
        /// ConfigFileName[i]. All their counts are checked before the loop.
        /// </summary>
        void ExecuteRemoteCimsession()
        {
            // Each failed check throws a terminating error, so no session is contacted unless all
            // five arrays have the same length as HostHandle.
            if(hostHandle.Count() != adapterHandle.Count())
            {
                string message = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className,message,this);
                ThrowTerminatingError(error);
            }
            if(hostHandle.Count() != CimSession.Count())
            {
                string message = "Number of 'CimSession', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className,message,this);
                ThrowTerminatingError(error);
            }

            if(hostHandle.Count() != configFileName.Count())
            {
                string message = "Number of 'ConfigFileName', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className,message,this);
                ThrowTerminatingError(error);
            }
            if(hostHandle.Count() != configType.Count())
            {
                string message = "Number of 'ConfigType', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className,message,this);
                ThrowTerminatingError(error);
            }

            // For each index the class is enumerated again over that index's own session, and the
            // first instance whose two handles both match is used.
            for(UInt16 i=0;i<hostHandle.Count(); i++)
            {
                    IEnumerable<CimInstance> enumeratedInstances =  CimSession[i].EnumerateInstances(@"root\qlgcfc", className);

                    CimInstance cimInstance = null;
                    foreach (CimInstance ciminstance in enumeratedInstances)
                    {
                        // Convert accepts whatever numeric type the provider returns for the
                        // handle properties, unlike the direct casts in the local path.
                        UInt32 HostHandle = Convert.ToUInt32(ciminstance.CimInstanceProperties["HostHandle"].Value);
                        UInt64 AdapterHandle = Convert.ToUInt64(ciminstance.CimInstanceProperties["AdapterHandle"].Value);
                        if(HostHandle == this.HostHandle[i] && AdapterHandle == this.AdapterHandle[i])
                        {
                            cimInstance = ciminstance;
                            break;
                        }
                    }

                    CimMethodParametersCollection cimMethodParamCollec = new CimMethodParametersCollection();
                    WriteVerbose("Created CIM Method Paramters");
                    WriteVerbose("Added CIM Method Paramters");

                    cimMethodParamCollec.Add(CimMethodParameter.Create("ConfigType",(uint) configType[i],CimFlags.Parameter));
                    cimMethodParamCollec.Add(CimMethodParameter.Create("ConfigFileName",configFileName[i],CimFlags.Parameter));
                    
                    // A miss throws a terminating error after earlier indexes have already been
                    // updated, so a run that stops part way leaves those adapters changed.
                    if(cimInstance != null)
                    {
                        CimMethodResult cimResult = CimSession[i].InvokeMethod(@"root\qlgcfc", cimInstance, "UpdateAdapterConfigFromFile", cimMethodParamCollec);
                        WriteVerbose("Done Invoke Method");
                        QuavatraMiviBexSetAdapterConfigToFile mivibexResult = new QuavatraMiviBexSetAdapterConfigToFile();
                        // ReturnValue comes from the CIM method's return value; the message comes
                        // from its ResultMessage out parameter.
                        mivibexResult.ReturnValue = Convert.ToUInt32(cimResult.ReturnValue.Value);
                        mivibexResult.ResultMessage = Convert.ToString(cimResult.OutParameters["ResultMessage"].Value);
                        mivibexResult.PSComputerName= Convert.ToString(CimSession[i].ComputerName);
                        WriteObject(mivibexResult);
                    }
                    else
                    {
                        // For host handle 1 and adapter handle 5 this builds ((HostHandle LIKE
                        // '1')) AND ((AdapterHandle LIKE '5')); it only describes the failed
                        // lookup in the error record.
                        String strWQLKey = "((HostHandle LIKE '"+hostHandle[i].ToString()+"')) AND ((AdapterHandle LIKE '"+adapterHandle[i].ToString()+"'))";
                        ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), strWQLKey,this);
                        ThrowTerminatingError(error);
                    }

            }
        }

        /// <summary>
        /// Uses element i of every array; called once per index.
        /// </summary>
        void ExecuteLocalCimsession(UInt16 i)
        {

                // A new localhost session is opened for each index and closed and disposed at the
                // end of the method once the call has succeeded.
                CimSession cimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
                IEnumerable<CimInstance> enumeratedInstances =  cimSession.EnumerateInstances(@"root\qlgcfc", className);

                CimInstance cimInstance = null;
                // There is no break here, so if several instances match, the last one is kept.
                foreach (CimInstance ciminstance in enumeratedInstances)
                {
                    // These are unboxing casts, so the properties must hold exactly UInt32 and
                    // UInt64 values or an InvalidCastException is thrown.
                    UInt32 HostHandle = (UInt32)ciminstance.CimInstanceProperties["HostHandle"].Value;
                    UInt64 AdapterHandle = (UInt64)ciminstance.CimInstanceProperties["AdapterHandle"].Value;
                    if(HostHandle == this.HostHandle[i] && AdapterHandle == this.AdapterHandle[i])
                    {
                        cimInstance = ciminstance;
                    }
                }

                CimMethodParametersCollection cimMethodParamCollec = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");

                cimMethodParamCollec.Add(CimMethodParameter.Create("ConfigType",(uint) configType[i],CimFlags.Parameter));
                cimMethodParamCollec.Add(CimMethodParameter.Create("ConfigFileName",configFileName[i],CimFlags.Parameter));

                if(cimInstance != null)
                {
                    CimMethodResult  cimResult = cimSession.InvokeMethod(@"root\qlgcfc", cimInstance, "UpdateAdapterConfigFromFile", cimMethodParamCollec);
                    WriteVerbose("Done Invoke Method");
                    // Local results use the type without PSComputerName, as every call goes to
                    // this machine.
                    QuavatraMiviBexSetAdapterConfigToFileLocal res = new QuavatraMiviBexSetAdapterConfigToFileLocal();
                    res.ReturnValue = (UInt32) cimResult.ReturnValue.Value;
                    res.ResultMessage =  cimResult.OutParameters["ResultMessage"].Value.ToString();
                    WriteObject(res);
                }
                else
                {
                    String strWQLKey = "((HostHandle LIKE '"+hostHandle[i].ToString()+"')) AND ((AdapterHandle LIKE '"+adapterHandle[i].ToString()+"'))";
                    ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", strWQLKey,this);
                    ThrowTerminatingError(error);
                }

                cimSession.Close();
                cimSession.Dispose();
        }


        /// <summary>
        /// The route is chosen by what is bound: CimSession first, then ComputerName, otherwise the
        /// local host. PowerShell calls this once per pipeline record with that record's arrays.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if(ComputerName != null)
                    {
                        // Credential is mandatory in the REST set, but it is checked here too, and
                        // a null value ends the cmdlet before any request.
                        if(credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord error = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter","Credential",this);
                            ThrowTerminatingError(error);
                        }else
                        {
                            WriteDebug("credential is not null count ");
                        }

                        if(hostHandle.Count() != adapterHandle.Count())
                        {
                            string message = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className,message,this);
                            ThrowTerminatingError(error);
                        }

                        // On this route the arrays are compared with ComputerName rather than
                        // CimSession, which is unbound here.
                        if(hostHandle.Count() != ComputerName.Count())
                        {
                            string message = "Number of 'ComputerName', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className,message,this);
                            ThrowTerminatingError(error);
                        }

                        if(hostHandle.Count() != configFileName.Count())
                        {
                            string message = "Number of 'ComputerName', 'HostHandle', 'AdapterHandle' and 'ConfigFileName' arguments does not match";
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className,message,this);
                            ThrowTerminatingError(error);
                        }

                        if(hostHandle.Count() != configType.Count())
                        {
                            string message = "Number of 'ComputerName', 'HostHandle', 'AdapterHandle', 'ConfigFileName' and 'ConfigType' arguments does not match";
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className,message,this);
                            ThrowTerminatingError(error);
                        }

                        // For each host, the address check and the handle check both run before
                        // the PUT, so a bad address or unknown handle stops the run before that
                        // host is changed; earlier hosts keep their update.
                        for(UInt16 i=0;i<ComputerName.Count(); i++)
                        {
                            if(!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord error = Utils.TerminateExceptionInvalidArgument("MiviBexFC_ManagedLocalHost","ComputerName",this);
                                ThrowTerminatingError(error);
                            }

                            // A false result from ValidateHandlesOnRESTServer (no zero ReturnCode)
                            // ends the cmdlet with the same handle description used on the CIM
                            // routes.
                            if(!ValidateHandlesOnRESTServer(ComputerName[i],hostHandle[i], adapterHandle[i])){
                                String strWQLKey = "((HostHandle LIKE '"+hostHandle[i].ToString()+"')) AND ((AdapterHandle LIKE '"+adapterHandle[i].ToString()+"'))";
                                ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), strWQLKey,this);
                                ThrowTerminatingError(error);
                            }

                            // For host handle 1, adapter handle 5, file a.cfg and a ConfigType
                            // whose value is 2 this gives
                            // setconfig?HostHandle=1&AdapterHandle=5&FileName=a.cfg&configtype=2.
                            String UrlCommand = "setconfig?HostHandle="+hostHandle[i].ToString()+"&AdapterHandle="+adapterHandle[i].ToString()+"&FileName="+configFileName[i]+"&configtype="+Convert.ToInt32(configType[i]).ToString();
                            WriteDebug(UrlCommand.ToString());
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName[i],credential,"fcadapter",UrlCommand,"Put");
                            // A null response writes nothing for that host, and the loop goes on
                            // to the next index.
                            if (output != null)
                            {
                                ParseRESTOutput(output,ComputerName[i]);
                            }

                        }

                    }else
                    {
                        // The local route checks the same counts, leaving out CimSession and
                        // ComputerName, then runs ExecuteLocalCimsession once per index.
                        if(hostHandle.Count() != adapterHandle.Count())
                        {
                            string message = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className,message,this);
                            ThrowTerminatingError(error);
                        }

                        if(hostHandle.Count() != configFileName.Count())
                        {
                            string message = "Number of 'ConfigFileName', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className,message,this);
                            ThrowTerminatingError(error);
                        }
                        if(hostHandle.Count() != configType.Count())
                        {
                            string message = "Number of 'ConfigType', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className,message,this);
                            ThrowTerminatingError(error);
                        }

                        for(UInt16 i=0;i<hostHandle.Count(); i++)
                        {
                            ExecuteLocalCimsession(i);
                        }
                    }
                }else
                {
                    ExecuteRemoteCimsession();
                }
            } catch (CimException ex) {
                // Only CimException is turned into a non-terminating error here; terminating
                // errors raised above are not CimExceptions and pass through.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, className));
            }

        }
    }
}
