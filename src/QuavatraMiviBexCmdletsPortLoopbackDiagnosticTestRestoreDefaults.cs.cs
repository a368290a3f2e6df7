/*
 * Resets the port loopback diagnostic test settings of Fibre Channel ports and writes the
 * resulting settings to the pipeline. Each port is named by a host handle and a physical port
 * handle. ProcessRecord picks one of three routes: CimSession objects lead to
 * ExecuteRemoteCimsession, ComputerName leads to a REST server reached through Utils, and neither
 * leads to a local CIM session per handle pair. Every route pairs array entries by index, so
 * HostHandle[i] goes with PhyPortHandle[i] and with the i-th session or computer name, and a count
 * mismatch stops the cmdlet with a terminating error. On the CIM routes the matching instance of
 * className is found by enumeration, operationName is invoked on it with no input parameters, and
 * its out parameters fill a result object. On the REST route the handles are first checked with a
 * GET and the reset is sent as a PUT, and each returned object becomes one result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace GarsaRel
{
    /// <summary>
    /// Result object for the remote CIM route and the REST route. It is filled from the method's
    /// out parameters or from the REST response fields of the same names, and PSComputerName
    /// records which session or server produced it.
    /// </summary>
    public class QuavatraMiviBexPortLoopbackDiagnosticTestRestoreDefaults
    {
        public UInt32 iNumberOfTest;
        public ErrorAction iTestType;
        public EnumPatternType iPatternType;
        public EnumLoopbackType iLoopBackType;
        public EnumDataSize iDataSize;
        public String acTestPattern;
        public String ResultMessage;
        public UInt32 ReturnValue;
        public string PSComputerName;
    };

    /// <summary>
    /// Result object for the local CIM route. It has the same fields as the remote result except
    /// PSComputerName, because every row comes from localhost.
    /// </summary>
    public class QuavatraMiviBexPortLoopbackDiagnosticTestRestoreDefaultsLocal
    {
        public UInt32 iNumberOfTest;
        public ErrorAction iTestType;
        public EnumPatternType iPatternType;
        public EnumLoopbackType iLoopBackType;
        public EnumDataSize iDataSize;
        public String acTestPattern;
        public String ResultMessage;
        public UInt32 ReturnValue;
    };


    [Cmdlet(VerbsCommon.Reset, "MRVLFCPortLoopbackDiagnosticTest", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexPortLoopbackDiagnosticTestRestoreDefaults))]
    public class QuavatraMiviBexCmdletsPortLoopbackDiagnosticTestRestoreDefaults : PSCmdlet
    {
        /// <summary>
        /// CIM class enumerated on both CIM routes and also passed to the Utils error helpers to
        /// name the source of an error.
        /// </summary>
        private string className = "MiviBexFC_Port_Loopback_DiagTest";
        /// <summary>
        /// CIM method invoked on the matched instance. It gets an empty parameter collection, so
        /// the reset takes no arguments.
        /// </summary>
        private string operationName = "ResetToDefaultSettings";

        /// <summary>
        /// One entry per port to reset. Entry i is used together with PhyPortHandle[i], so both
        /// arrays must be the same length.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull()]
        public UInt32[] HostHandle { get; set; }

        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull()]
        public UInt64[] PhyPortHandle { get; set; }

        /// <summary>
        /// Only in the default CIM parameter set. Entry i is the session used for HostHandle[i], so
        /// the count must equal the handle count.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull()]
        public CimSession[] CimSession { get; set; }

        /// <summary>
        /// Entry i is the server queried for handle pair i. Each entry must pass
        /// Utils.ValidateIPAddress, so host names that fail that check are rejected.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull()]
        public string[] ComputerName { get; set; }

        /// <summary>
        /// Mandatory only in the REST set. It is passed on every REST call, both for the handle
        /// check and for the reset itself.
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [Credential()]
        public PSCredential Credential { set; get; }

        /// <summary>
        /// Checks only that the two handle arrays have equal length. Callers add their own check
        /// that the session or computer-name array matches too.
        /// </summary>
        void ValidateInputArguments()
        {
            if (HostHandle.Count() != PhyPortHandle.Count())
            {
                string message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                ThrowTerminatingError(errorRecord);
            };
        }
        /// <summary>
        /// Returns true as soon as any returned object reports ReturnCode 0. A null or empty
        /// response, or only non-zero codes, gives false.
        /// </summary>
        bool ValidateHandlesOnRESTServer(string ComputerName, UInt32 hhdl, UInt64 phdl)
        {
            bool status = false;
            // For HostHandle 3 and PhyPortHandle 7 this builds
            // "verifyhandles?HostHandle=3&PhyPortHandle=7", sent as a GET to the fcport resource.
            string str = "verifyhandles?HostHandle=" + hhdl.ToString() +
                    "&PhyPortHandle=" + phdl.ToString();
            WriteDebug(str.ToString());
            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, Credential, "fcport", str, "Get");
            if (output != null)
            {
                foreach (PSObject results in output)
                {
                    if (Convert.ToInt32(results.Properties["ReturnCode"].Value) == 0)
                    {
                        status = true;
                        break;
                    }
                }
            };
            return status;
        }

        /// <summary>
        /// Turns every object in the REST response into one result object and writes it
        /// immediately, so a response with several objects yields several pipeline outputs for a
        /// single handle pair.
        /// </summary>
        void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            foreach (PSObject results in output)
            {
                WriteDebug("Created PhyPortHandles");
                WriteDebug(results.ToString());
                QuavatraMiviBexPortLoopbackDiagnosticTestRestoreDefaults data = new QuavatraMiviBexPortLoopbackDiagnosticTestRestoreDefaults();
                // ReturnCode is read through Int32 before the UInt32 cast. The same pattern is
                // used for iNumberOfTest below.
                int retVal = Convert.ToInt32(results.Properties["ReturnCode"].Value);
                data.ReturnValue = (UInt32)retVal;
                data.ResultMessage = Convert.ToString(results.Properties["ResultMessage"].Value);
                // The server name passed in is stored instead of any name in the response, so each
                // output shows which server it came from.
                data.PSComputerName = Convert.ToString(ComputerName);
                retVal = Convert.ToInt32(results.Properties["iNumberOfTest"].Value);
                data.iNumberOfTest = (UInt32)retVal;
                data.iTestType = (ErrorAction)Convert.ToInt32(results.Properties["iTestType"].Value);
                data.iPatternType = (EnumPatternType)Convert.ToInt32(results.Properties["iPatternType"].Value);
                retVal = Convert.ToInt32(results.Properties["iLoopBackType"].Value);
                data.iLoopBackType = (EnumLoopbackType)retVal;
                data.iDataSize = (EnumDataSize)Convert.ToInt32(results.Properties["iDataSize"].Value);
                data.acTestPattern = Convert.ToString(results.Properties["acTestPattern"].Value);
                WriteObject(data);
            };
        }
        /// <summary>
        /// Both counts are checked before any work starts. The session count must equal
        /// HostHandle's, and ValidateInputArguments then ties PhyPortHandle to the same length, so
        /// a mismatch produces no output at all.
        /// </summary>
        void ExecuteRemoteCimsession()
        {
            if (HostHandle.Count() != CimSession.Count())
            {
                string message = "Number of 'CimSesion'and  'HostHandle' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                ThrowTerminatingError(errorRecord);
            };
            ValidateInputArguments();

            for (UInt16 i = 0; i < HostHandle.Count(); i++)
            {
                string nameSpaceBeingQueried = "root\\qlgcfc";

                // Enumerates every instance of the class on session i and keeps the first whose
                // two handle properties both equal pair i. Convert is used, so any numeric
                // property type that converts is accepted.
                IEnumerable<CimInstance> queryInstance = CimSession[i].EnumerateInstances(nameSpaceBeingQueried, className);
                CimInstance ObjInstance = null;
                foreach (CimInstance Obj in queryInstance)
                {
                    UInt32 hhdl = Convert.ToUInt32(Obj.CimInstanceProperties["HostHandle"].Value);
                    UInt64 phdl = Convert.ToUInt64(Obj.CimInstanceProperties["PhyPortHandle"].Value);
                    if (hhdl == HostHandle[i] && phdl == PhyPortHandle[i])
                    {
                        ObjInstance = Obj;
                        break;
                    }
                }
                CimMethodParametersCollection param = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");
                // A missing instance throws a terminating error, so pairs after it are not
                // processed, while results already written for earlier pairs stay in the pipeline.
                if (ObjInstance != null)
                {
                    CimMethodResult Result = CimSession[i].InvokeMethod(nameSpaceBeingQueried, ObjInstance, operationName, param);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexPortLoopbackDiagnosticTestRestoreDefaults data = new QuavatraMiviBexPortLoopbackDiagnosticTestRestoreDefaults();

                    // The method's own return value becomes ReturnValue. ResultMessage and the
                    // settings come from its out parameters by name.
                    data.ReturnValue = Convert.ToUInt32(Result.ReturnValue.Value);
                    data.ResultMessage = Convert.ToString(Result.OutParameters["ResultMessage"].Value);
                    data.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    data.iNumberOfTest = Convert.ToUInt32(Result.OutParameters["iNumberOfTest"].Value);
                    data.iTestType = (ErrorAction)Convert.ToInt32(Result.OutParameters["iTestType"].Value);
                    data.iPatternType = (EnumPatternType)Convert.ToInt32(Result.OutParameters["iPatternType"].Value);
                    data.iLoopBackType = (EnumLoopbackType)Convert.ToUInt32(Result.OutParameters["iLoopBackType"].Value);
                    data.iDataSize = (EnumDataSize)Convert.ToInt32(Result.OutParameters["iDataSize"].Value);
                    data.acTestPattern = Convert.ToString(Result.OutParameters["acTestPattern"].Value);
                    WriteObject(data);
                }
                else
                {
                    // For HostHandle 3 and PhyPortHandle 7 this gives "((HostHandle LIKE '3')) AND
                    // ((PhyPortHandle LIKE '7'))". It is handed to the error helper to identify
                    // the pair that was not found.
                    string keyStr = "((HostHandle LIKE '" + HostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + PhyPortHandle[i].ToString() + "'))";
                    ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), keyStr, this);
                    ThrowTerminatingError(errorRecord);
                };
            };

        }

        /// <summary>
        /// This path runs when neither sessions nor computer names are given. It uses the handle
        /// pair at index i.
        /// </summary>
        void ExecuteLocalCimsession(UInt16 i)
        {
            // A fresh local session is created for each handle pair, because ProcessRecord calls
            // this method once per index.
            CimSession LocalSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");

            string nameSpaceBeingQueried = "root\\qlgcfc";

            IEnumerable<CimInstance> queryInstance = LocalSession.EnumerateInstances(nameSpaceBeingQueried, className);
            CimInstance ObjInstance = null;
            // The loop does not break, so if several instances match, the last one enumerated is
            // used.
            foreach (CimInstance Obj in queryInstance)
            {
                // These are direct unboxing casts, so the properties must hold exactly uint and
                // ulong values, unlike the Convert calls on the remote route.
                uint hhdl = (uint)Obj.CimInstanceProperties["HostHandle"].Value;
                ulong phdl = (ulong)Obj.CimInstanceProperties["PhyPortHandle"].Value;
                if (hhdl == HostHandle[i] && phdl == PhyPortHandle[i])
                {
                    ObjInstance = Obj;
                }
            }

            CimMethodParametersCollection param = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");
            // Only a matched instance produces output. Otherwise a terminating error naming
            // localhost is thrown, which also skips the Close and Dispose calls below.
            if (ObjInstance != null)
            {
                CimMethodResult Result = LocalSession.InvokeMethod(nameSpaceBeingQueried, ObjInstance, operationName, param);
                WriteVerbose("Done Invoke Method");
                QuavatraMiviBexPortLoopbackDiagnosticTestRestoreDefaultsLocal data = new QuavatraMiviBexPortLoopbackDiagnosticTestRestoreDefaultsLocal();

                data.ReturnValue = Convert.ToUInt32(Result.ReturnValue.Value);
                data.ResultMessage = Convert.ToString(Result.OutParameters["ResultMessage"].Value);
                data.iNumberOfTest = Convert.ToUInt32(Result.OutParameters["iNumberOfTest"].Value);
                data.iTestType = (ErrorAction)Convert.ToInt32(Result.OutParameters["iTestType"].Value);
                data.iPatternType = (EnumPatternType)Convert.ToInt32(Result.OutParameters["iPatternType"].Value);
                data.iLoopBackType = (EnumLoopbackType)Convert.ToUInt32(Result.OutParameters["iLoopBackType"].Value);
                data.iDataSize = (EnumDataSize)Convert.ToInt32(Result.OutParameters["iDataSize"].Value);
                data.acTestPattern = Convert.ToString(Result.OutParameters["acTestPattern"].Value);
                WriteObject(data);
            }
            else
            {
                string keyStr = "((HostHandle LIKE '" + HostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + PhyPortHandle[i].ToString() + "'))";

                ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", keyStr, this);
                ThrowTerminatingError(errorRecord);
            };

            // The session is closed and disposed after the result has been written.
            LocalSession.Close();
            LocalSession.Dispose();

        }

        /// <summary>
        /// Runs once per pipeline input. Sessions take priority: ComputerName is only looked at
        /// when CimSession is null, and the local route runs only when both are null.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Credential is mandatory in the REST parameter set, yet it is still
                        // checked here, and a missing value becomes a terminating error that names
                        // the Credential parameter.
                        if (Credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord errorRecord = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(errorRecord);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        ValidateInputArguments();

                        // Together with ValidateInputArguments this makes ComputerName, HostHandle
                        // and PhyPortHandle all the same length before any server is contacted.
                        if (HostHandle.Count() != ComputerName.Count())
                        {
                            string message = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                            ThrowTerminatingError(errorRecord);
                        };

                        for (UInt16 i = 0; i < ComputerName.Count(); i++)
                        {
                            // Validation happens inside the loop, so servers earlier in the array
                            // may already have been reset when a later, invalid entry stops the
                            // cmdlet.
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(errorRecord);
                            }

                            // The handles are checked with a GET before the reset. If they are
                            // unknown, the PUT is never sent and the cmdlet terminates.
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], HostHandle[i], PhyPortHandle[i]))
                            {
                                string keyStr = "((HostHandle LIKE '" + HostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + PhyPortHandle[i].ToString() + "'))";
                                ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), keyStr, this);
                                ThrowTerminatingError(errorRecord);
                            }
                            // Same query form as the check, for example
                            // "portloopbackdiagtest?HostHandle=3&PhyPortHandle=7", but sent as a
                            // PUT to perform the reset.
                            string str = "portloopbackdiagtest?HostHandle=" + HostHandle[i].ToString() +
                                    "&PhyPortHandle=" + PhyPortHandle[i].ToString();
                            WriteDebug(str.ToString());
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName[i], Credential, "fcport", str, "Put");
                            // A null response writes nothing for this pair, and the loop moves on
                            // to the next server.
                            if (output != null)
                            {
                                ParseRESTOutput(output, ComputerName[i]);
                            };
                        };
                    }
                    else
                    {
                        //  No Remote ....local CimSesion
                        ValidateInputArguments();
                        // Each index is handled on its own local session. A missing instance at
                        // one index throws and stops the remaining indices.
                        for (UInt16 i = 0; i < HostHandle.Count(); i++)
                        {
                            ExecuteLocalCimsession(i);
                        };
                    }
                }
                else
                {
                    ExecuteRemoteCimsession();
                }
            }
            catch (CimException ex)
            {
                // Only CimException is caught. It is written to the error stream as an error
                // record, and other exceptions propagate.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, null));
            }
        }
    }
}
