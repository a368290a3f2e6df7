/*
 * Runs a Fibre Channel port ping diagnostic for one or more host/physical-port handle pairs,
 * treating element i of each array parameter as one test. ProcessRecord picks one of three paths.
 * With CimSession bound, it finds the matching instance on each session and invokes the method
 * remotely. With ComputerName bound, it verifies each handle pair over REST and then posts the
 * test request. With neither, it opens a localhost CIM session for each pair. Each path checks
 * that the parallel arrays have equal lengths before its first call, and results are written as
 * output objects.
 */
using System;

using System.Management.Automation;
using System.Collections.Generic;
using System.Collections.ObjectModel;


using System.Linq;
using Microsoft.Management.Infrastructure;

namespace GarsaRel
{
    /// <summary>
    /// Because CIM is the default set, binding neither CimSession nor ComputerName leaves both
    /// null, which makes ProcessRecord take the local CIM path.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsLifecycle.Start, "MRVLFCPortPingDiagnosticTest")]
    [OutputType(typeof(QuavatraMiviBexPortPingDiagnosticTest))]

    public class QuavatraMiviBexCmdletsPortPingDiagnosticTest : PSCmdlet
    {
        /// <summary>
        /// Serves two purposes: it is the CIM class enumerated in the root\qlgcfc namespace, and it
        /// is the name passed to the Utils error-record helpers.
        /// </summary>
        private string className = "MiviBexFC_Port_FCPing_DiagTest";
        /// <summary>
        /// The CIM method invoked on the matched instance. Its in-parameters are TargetWWPN,
        /// iIteration and iStopOnError.
        /// </summary>
        private string operationName = "RunDiagTest";
        private UInt32[] _hostHandle;
        /// <summary>
        /// Element i pairs with PhyPortHandle[i], TargetWWPN[i], iIteration[i], iStopOnError[i],
        /// and CimSession[i] or ComputerName[i] when those are bound. All lengths are compared
        /// against this array.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt32[] HostHandle
        {
            get { return _hostHandle; }
            set { _hostHandle = value; }
        }
        private UInt64[] _phyPortHandle;
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt64[] PhyPortHandle
        {
            get { return _phyPortHandle; }
            set { _phyPortHandle = value; }
        }
        private CimSession[] _cimSession;
        /// <summary>
        /// Only whether this is null matters to ProcessRecord: any non-null value sends execution
        /// to ExecuteRemoteCimsession.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return _cimSession; }
            set { _cimSession = value; }
        }
        private string[] _computerName;
        /// <summary>
        /// Each entry must pass Utils.ValidateIPAddress before it is used as the REST target for
        /// the handle pair at the same index.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get { return _computerName; }
            set { _computerName = value; }
        }
        private PSCredential _credential;
        /// <summary>
        /// Mandatory within the REST set, yet ProcessRecord still checks it for null and terminates
        /// with a parameter-not-found error before making any REST call.
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [Credential]
        public PSCredential Credential
        {
            get { return _credential; }
            set { _credential = value; }
        }
        private String[] _TargetWWPN;
        /// <summary>
        /// Passed unchanged as a string, both as the CIM in-parameter and as the last value in the
        /// REST query string.
        /// </summary>
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public string[] TargetWWPN
        {
            get { return _TargetWWPN; }
            set { _TargetWWPN = value; }
        }
        private int[] _iIteration;
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public int[] iIteration
        {
            get { return _iIteration; }
            set { _iIteration = value; }
        }
        private ErrorAction[] _iStopOnError;
        /// <summary>
        /// Each ErrorAction value is sent as its integer value, both as a CIM parameter and in the
        /// REST query.
        /// </summary>
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public ErrorAction[] iStopOnError
        {
            get { return _iStopOnError; }
            set { _iStopOnError = value; }
        }
        //**************************************************************************
        // Function to check input number of arguments
        private void ValidateInputArguments()
        {
            // Compares every other per-test array with HostHandle and stops at the first mismatch.
            // For example, two host handles with a single TargetWWPN pass the first check and fail
            // the second. CimSession and ComputerName counts are checked separately by the
            // callers.
            if (_hostHandle.Count() != _phyPortHandle.Count())
            {
                String strException = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, strException, this);
                ThrowTerminatingError(er);
            }
            if (_hostHandle.Count() != _TargetWWPN.Count())
            {
                String strException = "Number of 'HostHandle', 'PhyPortHandle' and 'TargetWWPN' arguments does not match";
                ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, strException, this);
                ThrowTerminatingError(er);
            }
            if (_hostHandle.Count() != _iStopOnError.Count())
            {
                String strException = "Number of 'HostHandle', 'PhyPortHandle', 'TargetWWPN' and 'iStopOnError' arguments does not match";
                ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, strException, this);
                ThrowTerminatingError(er);
            }
            if (_hostHandle.Count() != _iIteration.Count())
            {
                String strException = "Number of 'HostHandle', 'PhyPortHandle', 'TargetWWPN', 'iStopOnError' and 'iIteration' arguments does not match";
                ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, strException, this);
                ThrowTerminatingError(er);
            }
        }
        //**************************************************************************
        //Function to Validate the Host and Phy handles on the REST API Server 
        private bool ValidateHandlesOnRESTServer(string ComputerName, UInt32 hhdl, UInt64 phdl)
        {
            // Returns true as soon as any returned object has ReturnCode 0. A null result, or one
            // with no zero code, gives false.
            bool retVal = false;
            String QueryUri;
            // For example, hhdl 3 and phdl 7 produce "verifyhandles?HostHandle=3&PhyPortHandle=7",
            // sent as a GET to the fcport resource.
            QueryUri = "verifyhandles?HostHandle=" + hhdl + "&PhyPortHandle=" + phdl;
            WriteDebug(QueryUri.ToString());
            Collection<PSObject> QueryOutput = Utils.ExecuteRESTMethod(ComputerName, Credential, "fcport", QueryUri, "Get");
            if (QueryOutput != null)
            {
                foreach (PSObject obj in QueryOutput)
                {
                    int returnValue = (Convert.ToInt32(obj.Properties["ReturnCode"].Value));
                    if (returnValue == 0)
                    {
                        retVal = true;
                        break;
                    }
                }
            }
            return retVal;
        }
        //**************************************************************************
        //Function to Parse the Returned Value from the REST call.
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            // Writes one output object for each returned PSObject and stamps each with the
            // computer the request was sent to, because the REST reply supplies no computer name.
            foreach (PSObject obj in output)
            {
                WriteDebug("Created PhyPortHandles");
                QuavatraMiviBexPortPingDiagnosticTest Output = new QuavatraMiviBexPortPingDiagnosticTest();
                // ReturnCode and uElapsedTime are read as Int32 and then cast to UInt32. In an
                // unchecked context a value of -1 becomes 4294967295.
                Int32 returnValue = (Convert.ToInt32(obj.Properties["ReturnCode"].Value));
                Output.ReturnValue = (UInt32)returnValue;
                Output.ResultMessage = (Convert.ToString((obj.Properties["ResultMessage"].Value)));
                returnValue = (Convert.ToInt32(obj.Properties["uElapsedTime"].Value));
                Output.uElapsedTime = (UInt32)returnValue;
                Output.FCPortInstanceID = (Convert.ToString((obj.Properties["FCPortInstanceID"].Value)));
                Output.Message = (Convert.ToString((obj.Properties["Message"].Value)));
                Output.PSComputerName = (Convert.ToString(ComputerName));
                WriteObject(Output);
            }
        }
        //**************************************************************************
        // Function to Enumerate and Execute the command on Cimsession
        private void ExecuteRemoteCimsession()
        {
            // The remote path needs exactly one session per handle pair. This count is checked
            // before the shared argument checks, so its message is the one reported when both
            // counts are off.
            if (_hostHandle.Count() != _cimSession.Count())
            {
                String strException = "Number of 'CimSesion'and  'HostHandle' arguments does not match";
                ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, strException, this);
                ThrowTerminatingError(er);
            }
            ValidateInputArguments();
            //Loop to go through all the Handles
            for (UInt16 handleIndex = 0; handleIndex < _hostHandle.Count(); handleIndex++)
            {
                // Enumerates every instance of the class through the session at the same index as
                // the handle pair, so repeating a session in the array repeats the enumeration.
                IEnumerable<CimInstance> enumeratedInstances = CimSession[handleIndex].EnumerateInstances("root\\qlgcfc", className);
                CimInstance instance = null;
                foreach (CimInstance element in enumeratedInstances)
                {
                    // Convert is used here rather than a direct cast, so property values of other
                    // numeric types still compare correctly.
                    UInt32 hostHandle = Convert.ToUInt32(element.CimInstanceProperties["HostHandle"].Value);
                    UInt64 phyPortHandle = Convert.ToUInt64(element.CimInstanceProperties["PhyPortHandle"].Value);
                    // Stops at the first instance whose host and physical-port handles both match.
                    if (hostHandle == HostHandle[handleIndex] && phyPortHandle == PhyPortHandle[handleIndex])
                    {
                        instance = element;
                        break;
                    }
                }
                //Prepare cim method Paramater for Creation.
                CimMethodParametersCollection cimMethodParametersCollection = new CimMethodParametersCollection();
                // The parameter collection is built before the code checks whether a matching
                // instance exists. It goes unused when the pair is not found.
                cimMethodParametersCollection.Add(CimMethodParameter.Create("TargetWWPN", _TargetWWPN[handleIndex], CimFlags.In));
                cimMethodParametersCollection.Add(CimMethodParameter.Create("iIteration", _iIteration[handleIndex], CimFlags.In));
                cimMethodParametersCollection.Add(CimMethodParameter.Create("iStopOnError", (int)_iStopOnError[handleIndex], CimFlags.In));
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");
                if (instance != null)
                {
                    // Uses the same session that found the instance, so the method runs on that
                    // session's computer.
                    CimMethodResult methodResult = CimSession[handleIndex].InvokeMethod("root\\qlgcfc", instance, operationName, cimMethodParametersCollection);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexPortPingDiagnosticTest Output = new QuavatraMiviBexPortPingDiagnosticTest();
                    Output.ReturnValue = Convert.ToUInt32(methodResult.ReturnValue.Value);
                    Output.ResultMessage = Convert.ToString(methodResult.OutParameters["ResultMessage"].Value);
                    Output.uElapsedTime = Convert.ToUInt32(methodResult.OutParameters["uElapsedTime"].Value);
                    Output.FCPortInstanceID = Convert.ToString(methodResult.OutParameters["FCPortInstanceID"].Value);
                    Output.Message = Convert.ToString(methodResult.OutParameters["Message"].Value);
                    // Takes the computer name from the session rather than from the reply, so each
                    // result shows where it ran.
                    Output.PSComputerName = Convert.ToString(CimSession[handleIndex].ComputerName);
                    WriteObject(Output);
                }
                else
                {
                    // This filter-style text appears only in the error record. It is not used as a
                    // query.
                    String strObjectName = "((HostHandle LIKE '" + _hostHandle[handleIndex] + "')) AND ((PhyPortHandle LIKE '" + _phyPortHandle[handleIndex] + "'))";

                    ErrorRecord er = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[handleIndex].ComputerName), strObjectName, this);
                    // A terminating error ends the cmdlet at this pair. Pairs after it are not
                    // run, while results already written for earlier pairs remain in the output.
                    ThrowTerminatingError(er);
                }
            }
        }
        //**************************************************************************
        // Function to Create and Execute the command on CimSession
        private void ExecuteLocalCimsession(UInt16 handleIndex)
        {
            //Local execution
            CimSession session = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            // A new localhost session is created for each handle index, and each call enumerates
            // the full instance list again.
            IEnumerable<CimInstance> enumeratedInstances = session.EnumerateInstances("root\\qlgcfc", className);
            CimInstance instance = null;
            foreach (CimInstance element in enumeratedInstances)
            {
                // These are unboxing casts, so the property values must be exactly UInt32 and
                // UInt64. Any other type throws InvalidCastException, which the CimException
                // handler does not catch.
                UInt32 hostHandle = (UInt32)element.CimInstanceProperties["HostHandle"].Value;
                UInt64 phyPortHandle = (UInt64)element.CimInstanceProperties["PhyPortHandle"].Value;
                // There is no break here, so when several instances match, the last one enumerated
                // is used.
                if (hostHandle == HostHandle[handleIndex] && phyPortHandle == PhyPortHandle[handleIndex])
                {
                    instance = element;
                }
            }
            CimMethodParametersCollection cimMethodParametersCollection = new CimMethodParametersCollection();
            cimMethodParametersCollection.Add(CimMethodParameter.Create("TargetWWPN", _TargetWWPN[handleIndex], CimFlags.In));
            cimMethodParametersCollection.Add(CimMethodParameter.Create("iIteration", _iIteration[handleIndex], CimFlags.In));
            cimMethodParametersCollection.Add(CimMethodParameter.Create("iStopOnError", (int)_iStopOnError[handleIndex], CimFlags.In));
            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");
            if (instance != null)
            {
                CimMethodResult methodResult = session.InvokeMethod("root\\qlgcfc", instance, operationName, cimMethodParametersCollection);
                WriteVerbose("Done Invoke Method");
                // The local result type has no PSComputerName field, because every local run
                // targets localhost.
                QuavatraMiviBexPortPingDiagnosticTestLocal Output = new QuavatraMiviBexPortPingDiagnosticTestLocal();
                Output.ReturnValue = Convert.ToUInt32(methodResult.ReturnValue.Value);
                Output.ResultMessage = Convert.ToString(methodResult.OutParameters["ResultMessage"].Value);
                Output.uElapsedTime = Convert.ToUInt32(methodResult.OutParameters["uElapsedTime"].Value);
                Output.FCPortInstanceID = Convert.ToString(methodResult.OutParameters["FCPortInstanceID"].Value);
                Output.Message = Convert.ToString(methodResult.OutParameters["Message"].Value);
                WriteObject(Output);
            }
            else
            {
                String strObjectName = "((HostHandle LIKE '" + _hostHandle[handleIndex] + "')) AND ((PhyPortHandle LIKE '" + _phyPortHandle[handleIndex] + "'))";

                ErrorRecord er = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", strObjectName, this);
                ThrowTerminatingError(er);
            }
            session.Close();
            session.Dispose();
        }
        //**************************************************************************
        // Process Record Function
        protected override void ProcessRecord()
        {
            try
            {
                // Selects the path: a bound CimSession means remote CIM, ComputerName means REST,
                // and neither means local CIM.
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        if (_credential == null)
                        {
                            WriteDebug("credential is null");

                            // The error record is built with "MiviBexFC_Adapter" rather than
                            // className as its target name.
                            var er = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(er);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        ValidateInputArguments();

                        // This check runs after ValidateInputArguments, so once it passes every
                        // per-test array has the same length as ComputerName.
                        if (_hostHandle.Count() != _computerName.Count())
                        {
                            String strException = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, strException, this);
                            ThrowTerminatingError(er);
                        }
                        // The loop runs over ComputerName. After the count checks this equals the
                        // number of handle pairs, so each index selects one server and one full
                        // test setup.
                        for (UInt16 handleIndex = 0; handleIndex < _computerName.Count(); handleIndex++)
                        {
                            //Validate the IP Address
                            if (!Utils.ValidateIPAddress(ComputerName[handleIndex]))
                            {
                                ErrorRecord er = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(er);
                            }

                            // Verifies the pair on its server before posting. An unknown pair
                            // terminates the cmdlet before any diagnostic request reaches that
                            // server.
                            if (!ValidateHandlesOnRESTServer(ComputerName[handleIndex], _hostHandle[handleIndex], _phyPortHandle[handleIndex]))
                            {
                                String strObjectName = "((HostHandle LIKE '" + _hostHandle[handleIndex] + "')) AND ((PhyPortHandle LIKE '" + _phyPortHandle[handleIndex] + "'))";
                                ErrorRecord er = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[handleIndex]), strObjectName, this);
                                ThrowTerminatingError(er);
                            }
                            // For example, handles 3 and 7 with iIteration 10 produce
                            // "portpingdiagtest?HostHandle=3&PhyPortHandle=7&iIteration=10&iStopOnError=…&TargetWWPN=…",
                            // where the WWPN text is appended as given.
                            String REST_QueryUri = "portpingdiagtest?HostHandle=" + _hostHandle[handleIndex] + "&PhyPortHandle="
                                    + _phyPortHandle[handleIndex] + "&iIteration=" + _iIteration[handleIndex] + "&iStopOnError=" + (int)_iStopOnError[handleIndex]
                                    + "&TargetWWPN=" + _TargetWWPN[handleIndex];
                            WriteDebug(REST_QueryUri.ToString());
                            Collection<PSObject> restOutput = Utils.ExecuteRESTMethod(ComputerName[handleIndex], Credential, "fcport", REST_QueryUri, "Post");
                            // A null REST result writes nothing for this pair, and the loop moves
                            // on to the next computer.
                            if (restOutput != null)
                            {
                                ParseRESTOutput(restOutput, ComputerName[handleIndex]);
                            }

                        } //iteration for all Hosts/PhyPorts
                    }
                    else
                    {
                        // On the local path only the shared argument checks apply, since there is
                        // no session or computer array to compare.
                        ValidateInputArguments();
                        for (UInt16 handleIndex = 0; handleIndex < _hostHandle.Count(); handleIndex++)
                        {
                            ExecuteLocalCimsession(handleIndex);
                        }
                    }
                }
                else
                    //Remote execution
                    ExecuteRemoteCimsession();
            }
            catch (CimException ex)
            {
                // CIM failures from any path end up here and are written to the error stream.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }
    //**************************************************************************
    // Public class Member for Result
    public class QuavatraMiviBexPortPingDiagnosticTest
    {
        /// <summary>
        /// Result type for the remote CIM and REST paths. PSComputerName records the session's
        /// computer or the REST target, and ReturnValue holds the method's return value or the REST
        /// ReturnCode.
        /// </summary>
        public String FCPortInstanceID;
        public UInt32 uElapsedTime;
        public String Message;
        public String ResultMessage;
        public UInt32 ReturnValue;
        public String PSComputerName;
    };
    /// <summary>
    /// Result type for the local path. It has the same fields as the remote result except
    /// PSComputerName.
    /// </summary>
    public class QuavatraMiviBexPortPingDiagnosticTestLocal
    {
        public String FCPortInstanceID;
        public UInt32 uElapsedTime;
        public String Message;
        public String ResultMessage;
        public UInt32 ReturnValue;
    }
}
