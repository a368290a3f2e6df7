/*
 * Saves an adapter's configuration to a file for one or more host/adapter handle pairs, reaching
 * the adapter in one of three ways. With CimSession set, each pair is matched to an instance of
 * the operations class in the root\qlgcfc namespace on its session, and SaveAdapterConfigToFile is
 * invoked on it. With ComputerName set, each handle pair is first verified over REST and then
 * saved with a "saveconfig" PUT. With neither, a localhost CIM session is opened per pair. All
 * array parameters are parallel: element i of each one belongs to the same save, so their counts
 * must match or the cmdlet stops with a terminating error.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Collections;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;


namespace GarsaRel
{
    /// <summary>
    /// The CIM set is the default, so a call that names neither CimSession nor ComputerName binds
    /// here and reaches the localhost branch of ProcessRecord.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsData.Save, "MRVLFCAdapterConfigToFile")]
    [OutputType(typeof(QuavatraMiviBexSaveAdapterConfigToFile))]
    public class QuavatraMiviBexCmdletSaveAdapterConfigToFile : PSCmdlet
    {
        /// <summary>
        /// Used both as the CIM class that is enumerated and as the label passed to every error
        /// record.
        /// </summary>
        private string className = "MiviBexFC_Adapter_Operations";

        private uint[] hostHandle;
        /// <summary>
        /// HostHandle[i] pairs with AdapterHandle[i], ConfigFileName[i], ConfigType[i] and, on the
        /// remote paths, CimSession[i] or ComputerName[i].
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public uint[] HostHandle
        {
            get { return hostHandle;  }
            set { hostHandle = value; }
        }

        private ulong[]  adapterHandle;

        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public ulong[]  AdapterHandle
        {
            get { return adapterHandle; }
            set { adapterHandle = value; }
        }

        private CimSession[] cimSession;

        /// <summary>
        /// Each index runs through its own entry, so one session is needed per handle pair, even
        /// when the same session repeats.
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession;  }
            set { cimSession = value; }
        }

        private String[] computerName;

        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public String[] ComputerName
        {
            get { return computerName;  }
            set { computerName = value; }
        }
        /// <summary>
        /// The same credential is sent with every REST request, both the handle check and the save,
        /// for every computer.
        /// </summary>
        private PSCredential credential;

        /// <summary>
        /// Mandatory only in the REST set; ProcessRecord still checks for null before using it.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, ParameterSetName = "REST", Mandatory= true)]
        [ValidateNotNull]
        [Credential()]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }

        private string[] configFileName;
        /// <summary>
        /// Passed unchanged as the CIM ConfigFileName parameter, or appended as is to the REST
        /// query string.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory=true)]
        [ValidateNotNull]
        public string[] ConfigFileName
        {
            get { return configFileName; }
            set { configFileName = value; }
        }

        private EnumAdapterConfigType[] configType;
        /// <summary>
        /// Sent as its numeric value: cast to uint for CIM and converted with Convert.ToUInt32 for
        /// REST.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true)]
        [ValidateNotNull]
        public EnumAdapterConfigType[] ConfigType
        {
            get { return configType; }
            set { configType = value; }
        }

        /// <summary>
        /// Sends a GET for "verifyhandles" to the fcadapter resource and returns true as soon as
        /// any returned object has ReturnCode 0; a null result, or no object with a zero code,
        /// gives false. For example, hhdl 3 and ahdl 7 request
        /// "verifyhandles?HostHandle=3&amp;AdapterHandle=7".
        /// </summary>
        bool ValidateHandlesOnRESTServer(String ComputerName, uint hhdl, ulong ahdl)
        {
            bool ValidObject = false;

            string obj = "verifyhandles?HostHandle=" + hhdl.ToString() + "&AdapterHandle=" + ahdl.ToString();
            WriteDebug(obj.ToString());

            Collection<PSObject> Results = Utils.ExecuteRESTMethod(ComputerName, credential, "fcadapter", obj, "Get");

            if (Results != null)
            {
                foreach (PSObject result in Results)
                {
                    Int32 retCode = Convert.ToInt32(result.Properties["ReturnCode"].Value);
                    if (retCode == 0)
                    {
                        ValidObject = true;
                        break;
                    }
                }
            }
            return ValidObject;
        }

        /// <summary>
        /// Writes one result object for each returned PSObject, so a reply holding several objects
        /// yields several outputs for one computer.
        /// </summary>
        void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            foreach (PSObject result in output)
            {
                WriteDebug(result.ToString());

                QuavatraMiviBexSaveAdapterConfigToFile obj = new QuavatraMiviBexSaveAdapterConfigToFile();

                Int32 retCode = Convert.ToInt32(result.Properties["ReturnCode"].Value);
                obj.ReturnValue = (uint)retCode;
                obj.ResultMessage = Convert.ToString(result.Properties["ResultMessage"].Value);

                // The computer name comes from the address the request was sent to, not from the
                // reply.
                obj.PSComputerName = Convert.ToString(ComputerName);

                WriteObject(obj);
            }
        }

        /// <summary>
        /// Checks all four counts against HostHandle, then for each index enumerates every instance
        /// of the class on that session and uses the first whose two handles both match. A
        /// terminating error stops the whole loop, so later pairs are not saved, while results
        /// already written stay in the output.
        /// </summary>
        void ExecuteRemoteCimsession()
        {
            // ThrowTerminatingError throws, so after the first mismatch none of the later checks
            // or the loop run.
            if (hostHandle.Count() != adapterHandle.Count())
            {
                string msg = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(err);
            }

            if (hostHandle.Count() != CimSession.Count())
            {
                string msg = "Number of 'CimSession', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(err);
            }

            if (hostHandle.Count() != configFileName.Count())
            {
                string msg = "Number of 'HostHandle', 'AdapterHandle' and 'ConfigFileName' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(err);
            }

            if (hostHandle.Count() != configType.Count())
            {
                string msg = "Number of 'HostHandle', 'AdapterHandle', 'ConfigFileName' and 'ConfigType' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(err);
            }

            for (UInt16 i = 0; i < hostHandle.Count(); i++)
            {

                IEnumerable<CimInstance> enumeratedInstances = CimSession[i].EnumerateInstances("root\\qlgcfc", className);
                CimInstance cimInstance = null;

                foreach (CimInstance cimIns in enumeratedInstances)
                {
                    // Convert.ToUInt32 and Convert.ToUInt64 accept any convertible property type,
                    // unlike the unboxing casts on the localhost path.
                    uint obj1Value = Convert.ToUInt32(cimIns.CimInstanceProperties["HostHandle"].Value);
                    ulong obj2Value = Convert.ToUInt64(cimIns.CimInstanceProperties["AdapterHandle"].Value);

                    if ((obj1Value == HostHandle[i]) && (obj2Value == AdapterHandle[i]))
                    {
                        cimInstance = cimIns;
                        break;
                    }
                }

                // The parameters are built before it is known whether an instance matched; if none
                // did, they go unused and the error below is raised instead.
                CimMethodParametersCollection cimParams = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");
                cimParams.Add(CimMethodParameter.Create("ConfigType", (uint)configType[i], CimFlags.Parameter));

                cimParams.Add(CimMethodParameter.Create("ConfigFileName", configFileName[i], CimFlags.Parameter));



                if (cimInstance != null)
                {
                    // ReturnValue is the method's return code and ResultMessage is read from its
                    // out parameters.
                    CimMethodResult result = CimSession[i].InvokeMethod("root\\qlgcfc", cimInstance, "SaveAdapterConfigToFile", cimParams);
                    WriteVerbose("Done Invoke Method");

                    QuavatraMiviBexSaveAdapterConfigToFile obj = new QuavatraMiviBexSaveAdapterConfigToFile();
                    obj.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    obj.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    obj.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(obj);
                }
                else
                {
                    // Describes the searched pair as a filter for the error record; handles 1 and
                    // 2 give "((HostHandle LIKE '1')) AND ((AdapterHandle LIKE '2'))".
                    string msg = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((AdapterHandle LIKE '" + adapterHandle[i].ToString() + "'))";
                    ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), msg, this);
                    ThrowTerminatingError(err);
                }
            }
        }
        /// <summary>
        /// Handles a single index i, opening a fresh localhost session on each call. Unlike the
        /// remote CIM path, it outputs an object without a computer name.
        /// </summary>
        void ExecuteLocalCimsession(UInt16 i)
        {
            CimSession session = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> enumeratedInstances = session.EnumerateInstances("root\\qlgcfc", className);

            CimInstance cimInstance = null;
            foreach (CimInstance cimIns in enumeratedInstances)
            {
                // These are unboxing casts, so the property values must be boxed exactly as UInt32
                // and UInt64, or an InvalidCastException is thrown; that exception is not a
                // CimException, so the catch in ProcessRecord does not handle it.
                UInt32 hhndl = (UInt32)cimIns.CimInstanceProperties["HostHandle"].Value;
                UInt64 ahndl = (UInt64)cimIns.CimInstanceProperties["AdapterHandle"].Value;

                // There is no break, so if several instances match, the last one enumerated wins.
                if ((hhndl == HostHandle[i]) && (ahndl == AdapterHandle[i]))
                {
                    cimInstance = cimIns;
                }
            }

            CimMethodParametersCollection cimParams = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");

            WriteVerbose("Added CIM Method Paramters");

            cimParams.Add(CimMethodParameter.Create("ConfigType", (uint)configType[i], CimFlags.Parameter));

            cimParams.Add(CimMethodParameter.Create("ConfigFileName", configFileName[i], CimFlags.Parameter));


            if (cimInstance != null)
            {
                CimMethodResult result = session.InvokeMethod("root\\qlgcfc", cimInstance, "SaveAdapterConfigToFile", cimParams);
                WriteVerbose("Done Invoke Method");

                // The local output type has no PSComputerName, since the target is always
                // localhost.
                QuavatraMiviBexSaveAdapterConfigToFileLocal obj = new QuavatraMiviBexSaveAdapterConfigToFileLocal();
                obj.ReturnValue = (uint)result.ReturnValue.Value;
                obj.ResultMessage = (result.OutParameters["ResultMessage"].Value).ToString();
                WriteObject(obj);
            }
            else
            {
                string msg = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((AdapterHandle LIKE '" + adapterHandle[i].ToString() + "'))";
                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", msg, this);
                ThrowTerminatingError(err);
            }
            session.Close();
            session.Dispose();
        }

        /// <summary>
        /// Runs once per pipeline record and chooses the path: CimSession first, then ComputerName,
        /// else localhost. A CimException from any path is written as a non-terminating error for
        /// this record. Terminating errors raised inside are not CimExceptions, so they pass
        /// through the catch and stop the pipeline.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Guards the REST path even though the parameter set already marks
                        // Credential as mandatory.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord err = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(err);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }

                        // The REST path checks the handle, file name and type counts, then the
                        // ComputerName count; CimSession is not involved here.
                        if (hostHandle.Count() != adapterHandle.Count())
                        {
                            string msg = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord err1 = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(err1);
                        }

                        if (hostHandle.Count() != configFileName.Count())
                        {
                            string msg = "Number of 'HostHandle', 'AdapterHandle' and 'ConfigFileName' arguments does not match";
                            ErrorRecord err2 = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(err2);
                        }

                        if (hostHandle.Count() != configType.Count())
                        {
                            string msg = "Number of 'HostHandle', 'AdapterHandle', 'ConfigFileName' and 'ConfigType' arguments does not match";
                            ErrorRecord err2 = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(err2);
                        }

                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string msg = "Number of 'ComputerName', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord err1 = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(err1);
                        }

                        // For each computer, the address and handles are validated before the save
                        // is sent, so a failing index stops the loop before its PUT.
                        for (UInt16 i = 0; i < ComputerName.Count(); i++)
                        {
                            
                            // An entry that fails Utils.ValidateIPAddress ends the cmdlet with a
                            // terminating error, and later computers are not processed.
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord err = Utils.TerminateExceptionInvalidArgument("MiviBexFC_ManagedLocalHost", "ComputerName", this);
                                ThrowTerminatingError(err);
                            }

                            if (! ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], adapterHandle[i]))
                            {
                                string msg = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((AdapterHandle LIKE '" + adapterHandle[i].ToString() + "'))";
                                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), msg, this);
                                ThrowTerminatingError(err);
                            }

                            // For handles 3 and 7, file "a.cfg" and a ConfigType whose value is 2,
                            // this builds
                            // "saveconfig?HostHandle=3&AdapterHandle=7&FileName=a.cfg&configtype=2".
                            string obj = "saveconfig?HostHandle=" + hostHandle[i].ToString() + "&AdapterHandle=" + adapterHandle[i].ToString() + "&FileName=" +
                                         configFileName[i] + "&configtype=" + Convert.ToUInt32(configType[i]).ToString();
                            WriteDebug(obj.ToString());

                            Collection<PSObject> Results = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcadapter", obj, "Put");

                            // A null reply writes nothing for this computer, and the loop moves on
                            // to the next one.
                            if (Results != null)
                            {
                                ParseRESTOutput(Results, ComputerName[i]);

                            }
                        }
                    }
                    else
                    {
                        // The localhost path has no session or computer array, so only three
                        // counts are compared.
                        if (hostHandle.Count() != adapterHandle.Count())
                        {
                            string msg = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(err);
                        }

                        if (hostHandle.Count() != configFileName.Count())
                        {
                            string msg = "Number of 'HostHandle', 'AdapterHandle' and 'ConfigFileName' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(err);
                        }

                        if (hostHandle.Count() != configType.Count())
                        {
                            string msg = "Number of 'HostHandle', 'AdapterHandle', 'ConfigFileName' and 'ConfigType' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(err);
                        }

                        // Each index opens and uses its own localhost session through
                        // ExecuteLocalCimsession.
                        for (UInt16 i = 0; i < hostHandle.Count(); i++)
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
            catch (CimException Ex)
            {
                // The error is recorded without a target object, and ProcessRecord returns, which
                // ends this record's remaining indexes.
                WriteError(new ErrorRecord(Ex, "CimException", ErrorCategory.NotSpecified, null));
            }
        }
    }

    /// <summary>
    /// Result written by the remote CIM and REST paths, carrying the target's computer name.
    /// </summary>
    public class QuavatraMiviBexSaveAdapterConfigToFile
    {
        public String ResultMessage { get; set; }
        public UInt32 ReturnValue { get; set; }

        public String PSComputerName { get; set; }
    }

    /// <summary>
    /// Result written by the localhost path, with the same fields minus the computer name.
    /// </summary>
    public class QuavatraMiviBexSaveAdapterConfigToFileLocal
    {
        public String ResultMessage { get; set; }
        public UInt32 ReturnValue { get; set; }

    }
}
