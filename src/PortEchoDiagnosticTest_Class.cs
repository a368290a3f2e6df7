/*
 * Runs a port echo diagnostic for each pair of host handle and physical port handle, and writes
 * one result object per run. ProcessRecord chooses one of three routes: CIM sessions the caller
 * passes, REST calls to named computers, or a CIM session opened on the local machine. All inputs
 * are parallel arrays, and element i of each array describes run i, so the count checks run before
 * the first run starts. The CIM routes find the provider instance whose two handles match, then
 * invoke its method with four parameters. The REST route first checks the handles with a GET, then
 * starts the test with a POST.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;
using System.Linq;
using System.Security;
using System.IO;
using Microsoft.Management.Infrastructure.Options;

namespace GarsaRel
{
    /// <summary>
    /// With no parameter set named, binding falls into the "CIM" set, so CimSession may still be
    /// null; ProcessRecord treats that case as the local run.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsLifecycle.Start, "MRVLFCPortEchoDiagnosticTest")]
    [OutputType(typeof(QuavatraMiviBexPortEchoDiagnosticTest))]
    public class QuavatraMiviBexCmdletsPortEchoDiagnosticTest : PSCmdlet
    {
        /// <summary>
        /// Element i pairs with PhyPortHandle[i], TargetWWPN[i], iIteration[i], iStopOnError[i],
        /// iAddressType[i] and, on the remote routes, CimSession[i] or ComputerName[i]; every count
        /// is compared against this array's length.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull()]
        public uint[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }
        private uint[] hostHandle;

        /// <summary>
        /// Matched together with HostHandle[i]: a provider instance or REST handle counts only when
        /// both values are equal.
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull()]
        public ulong[] PhyPortHandle
        {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }
        private ulong[] phyPortHandle;

        /// <summary>
        /// Session i runs test i, so the array length must equal HostHandle's or
        /// ExecuteRemoteCimsession stops before any run.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull()]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }
        private CimSession[] cimSession;

        /// <summary>
        /// Belongs to the "REST" set; each entry must pass Utils.ValidateIPAddress and is also
        /// written to the result's PSComputerName.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull()]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }
        private string[] computerName;

        /// <summary>
        /// Mandatory only in the "REST" set and shared by every REST call made for this record,
        /// both the handle check and the test request.
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [Credential()]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }
        private PSCredential credential;

        /// <summary>
        /// Passed to the provider as given, and appended unchanged as the last query value of the
        /// REST URI.
        /// </summary>
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull()]
        public string[] TargetWWPN
        {
            get { return targetWWPN; }
            set { targetWWPN = value; }
        }
        private string[] targetWWPN;

        /// <summary>
        /// Sent as an int CIM parameter and as its decimal text in the REST query.
        /// </summary>
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull()]
        public int[] iIteration
        {
            get { return iiteration; }
            set { iiteration = value; }
        }
        private int[] iiteration;

        /// <summary>
        /// Sent as the enum's integer value, both as a CIM Int32 parameter and in the REST query.
        /// </summary>
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull()]
        public ErrorAction[] iStopOnError
        {
            get { return istopOnError; }
            set { istopOnError = value; }
        }
        private ErrorAction[] istopOnError;

        /// <summary>
        /// Sent as Int16 on the CIM routes but as its int text on the REST route.
        /// </summary>
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull()]
        public EnumAddressType[] iAddressType
        {
            get { return iaddressType; }
            set { iaddressType = value; }
        }
        private EnumAddressType[] iaddressType;

        /// <summary>
        /// CIM class enumerated in the "root\\qlgcfc" namespace, and the name placed in the error
        /// records built here.
        /// </summary>
        String className = "MiviBexFC_Port_FCEcho_DiagTest";
        /// <summary>
        /// CIM method invoked on the matched instance.
        /// </summary>
        String operationName = "RunDiagTest";

        /// <summary>
        /// Compares each parallel array with HostHandle in turn and stops at the first mismatch.
        /// For example, 2 host handles with 1 TargetWWPN passes the first check and fails the
        /// second. ThrowTerminatingError throws, so no later check or run follows a mismatch.
        /// </summary>
        private void ValidateInputArguments()
        {
            if (hostHandle.Count() != phyPortHandle.Count())
            {
                string msg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(er);
            }
            if (hostHandle.Count() != targetWWPN.Count())
            {
                string msg = "Number of 'HostHandle', 'PhyPortHandle' and 'TargetWWPN' arguments does not match";
                ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(er);
            }
            if (hostHandle.Count() != istopOnError.Count())
            {
                string msg = "Number of 'HostHandle', 'PhyPortHandle', 'TargetWWPN' and 'iStopOnError' arguments does not match";
                ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(er);
            }
            if (hostHandle.Count() != iiteration.Count())
            {
                string msg = "Number of 'HostHandle', 'PhyPortHandle', 'TargetWWPN', 'iStopOnError' and 'iIteration' arguments does not match";
                ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(er);
            }
            if (hostHandle.Count() != iAddressType.Count())
            {
                string msg = "Number of 'HostHandle', 'PhyPortHandle', 'TargetWWPN', 'iStopOnError', 'iIteration' and iAddressType arguments does not match";
                ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(er);
            }
        }

        /// <summary>
        /// Sends a GET to "fcport" with a query such as
        /// "verifyhandles?HostHandle=5&amp;PhyPortHandle=7" and returns true as soon as one
        /// returned object has ReturnCode 0. A null response, an empty collection, or only non-zero
        /// codes all give false.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName, uint hhdl, ulong phdl)
        {
            bool retVal = false;
            string uri = string.Concat("verifyhandles?", "HostHandle=", hhdl.ToString(), "&PhyPortHandle=", phdl.ToString());
            WriteDebug(uri.ToString());
            Collection<PSObject> response = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", uri, "Get");
            if (response != null)
            {
                foreach (PSObject obj in response)
                {
                    int iRetVal = Convert.ToInt32(obj.Properties["ReturnCode"].Value);
                    if (iRetVal == 0)
                    {
                        retVal = true;
                        break;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Writes one result object for each element of the REST response and labels each with the
        /// computer it came from.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            foreach (PSObject psObj in output)
            {
                WriteDebug("Created PhyPortHandles");
                QuavatraMiviBexPortEchoDiagnosticTest Response = new QuavatraMiviBexPortEchoDiagnosticTest();
                // Numeric fields go through Convert.ToInt32 and are then cast to uint. A text
                // value above int.MaxValue throws OverflowException, and in an unchecked context a
                // negative value such as -1 becomes 4294967295.
                int iRetVal = Convert.ToInt32(psObj.Properties["ReturnCode"].Value);
                Response.ReturnValue = (uint)iRetVal;
                Response.ResultMessage = Convert.ToString(psObj.Properties["ResultMessage"].Value);
                iRetVal = Convert.ToInt32(psObj.Properties["FrameSent"].Value);
                Response.FrameSent = (uint)iRetVal;
                iRetVal = Convert.ToInt32(psObj.Properties["FrameReceived"].Value);
                Response.FrameReceived = (uint)iRetVal;
                iRetVal = Convert.ToInt32(psObj.Properties["ResponseLength"].Value);
                Response.ResponseLength = (uint)iRetVal;
                Response.ElsEchoTestStatus = Convert.ToInt32(psObj.Properties["ElsEchoTestStatus"].Value);
                Response.ElsEchoTestMessage = Convert.ToString(psObj.Properties["ElsEchoTestMessage"].Value);
                iRetVal = Convert.ToInt32(psObj.Properties["uElapsedTime"].Value);
                Response.uElapsedTime = (uint)iRetVal;
                iRetVal = Convert.ToInt32(psObj.Properties["Status"].Value);
                Response.Status = (uint)iRetVal;
                Response.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(Response);
            }
        }

        /// <summary>
        /// The session count is checked before the shared argument counts, so a wrong CimSession
        /// count is reported first. Runs happen in index order, and each result is written before
        /// the next run, so a missing instance at index 1 leaves the result from index 0 already in
        /// the pipeline.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if (hostHandle.Count() != cimSession.Count())
            {
                string msg = "Number of 'CimSesion'and  'HostHandle' arguments does not match";
                ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(er);
            }
            ValidateInputArguments();
            for (ushort i = 0; i < hostHandle.Count(); i++)
            {
                // Enumerates every instance of the class on session i and scans them client side
                // for the one whose two handles match run i.
                IEnumerable<CimInstance> cimInstances = CimSession[i].EnumerateInstances("root\\qlgcfc", className);
                CimInstance ci = null;
                foreach (CimInstance c in cimInstances)
                {
                    // Convert accepts any numeric provider type here, unlike the direct casts used
                    // on the local route.
                    uint hhdl = Convert.ToUInt32(c.CimInstanceProperties["HostHandle"].Value);
                    ulong phdl = Convert.ToUInt64(c.CimInstanceProperties["PhyPortHandle"].Value);
                    if ((hhdl == HostHandle[i]) && (phdl == PhyPortHandle[i]))
                    {
                        ci = c;
                        // Stops at the first match, so the first of several instances with the
                        // same handle pair is used.
                        break;
                    }
                }
                // The four inputs are sent with fixed CIM types: TargetWWPN as a string,
                // iIteration and iStopOnError as Int32, and iAddressType as Int16.
                CimMethodParametersCollection MethodParameters = new CimMethodParametersCollection();
                MethodParameters.Add(CimMethodParameter.Create("TargetWWPN", targetWWPN[i], CimFlags.Parameter));
                MethodParameters.Add(CimMethodParameter.Create("iIteration", iiteration[i], CimFlags.Parameter));
                MethodParameters.Add(CimMethodParameter.Create("iStopOnError", (int)iStopOnError[i], CimFlags.Parameter));
                MethodParameters.Add(CimMethodParameter.Create("iAddressType", (Int16)iaddressType[i], CimFlags.Parameter));
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");
                if (ci != null)
                {
                    CimMethodResult result = CimSession[i].InvokeMethod("root\\qlgcfc", ci, operationName, MethodParameters);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexPortEchoDiagnosticTest Response = new QuavatraMiviBexPortEchoDiagnosticTest();
                    // Most fields come from the method's out parameters; only ReturnValue comes
                    // from the method's return value.
                    Response.FrameSent = Convert.ToUInt32(result.OutParameters["FrameSent"].Value);
                    Response.FrameReceived = Convert.ToUInt32(result.OutParameters["FrameReceived"].Value);
                    Response.ResponseLength = Convert.ToUInt32(result.OutParameters["ResponseLength"].Value);
                    Response.ElsEchoTestStatus = Convert.ToInt32(result.OutParameters["ElsEchoTestStatus"].Value);
                    Response.ElsEchoTestMessage = Convert.ToString(result.OutParameters["ElsEchoTestMessage"].Value);
                    Response.uElapsedTime = Convert.ToUInt32(result.OutParameters["uElapsedTime"].Value);
                    Response.Status = Convert.ToUInt32(result.OutParameters["Status"].Value);
                    Response.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    Response.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    Response.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(Response);
                }
                else
                {
                    // Builds a filter-like text only to describe the handle pair in the error, for
                    // example "((HostHandle LIKE '1')) AND ((PhyPortHandle LIKE '2'))". It is
                    // never sent as a query.
                    string path = "((HostHandle LIKE " + "'" + hostHandle[i].ToString() + "'" + ")) AND ((PhyPortHandle LIKE " + "'" + phyPortHandle[i].ToString() + "'" + "))";
                    ErrorRecord er = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), path, this);
                    ThrowTerminatingError(er);
                }
            }
        }

        /// <summary>
        /// Runs the test against the local provider for handle pair i; ProcessRecord checks the
        /// argument counts before the loop. The
        /// loop does not break on a match, so if several instances share the handle pair, the last
        /// one wins. The property values are cast directly, so a provider type other than
        /// uint/ulong would throw InvalidCastException here. The remote path uses Convert instead.
        /// </summary>
        private void ExecuteLocalCimsession(ushort i)
        {
            // Each call opens its own session to "localhost" rather than sharing one across runs.
            CimSession mCimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> cimInstances = mCimSession.EnumerateInstances("root\\qlgcfc", className);
            CimInstance ci = null;
            foreach (CimInstance c in cimInstances)
            {
                uint hhdl = (uint)c.CimInstanceProperties["HostHandle"].Value;
                ulong phdl = (ulong)c.CimInstanceProperties["PhyPortHandle"].Value;
                if ((hhdl == HostHandle[i]) && (phdl == PhyPortHandle[i]))
                {
                    ci = c;
                }
            }
            CimMethodParametersCollection MethodParameters = new CimMethodParametersCollection();
            MethodParameters.Add(CimMethodParameter.Create("TargetWWPN", targetWWPN[i], CimFlags.Parameter));
            MethodParameters.Add(CimMethodParameter.Create("iIteration", iiteration[i], CimFlags.Parameter));
            MethodParameters.Add(CimMethodParameter.Create("iStopOnError", (int)iStopOnError[i], CimFlags.Parameter));
            MethodParameters.Add(CimMethodParameter.Create("iAddressType", (Int16)iaddressType[i], CimFlags.Parameter));
            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");
            if (ci != null)
            {
                CimMethodResult result = mCimSession.InvokeMethod("root\\qlgcfc", ci, operationName, MethodParameters);
                WriteVerbose("Done Invoke Method");
                // Uses the local result type, which has no PSComputerName field because the run
                // always targets this machine.
                QuavatraMiviBexPortEchoDiagnosticTestLocal Response = new QuavatraMiviBexPortEchoDiagnosticTestLocal();
                Response.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                Response.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                Response.FrameSent = Convert.ToUInt32((result.OutParameters["FrameSent"].Value));
                Response.FrameReceived = Convert.ToUInt32(result.OutParameters["FrameReceived"].Value);
                Response.ResponseLength = Convert.ToUInt32(result.OutParameters["ResponseLength"].Value);
                Response.ElsEchoTestStatus = Convert.ToInt32(result.OutParameters["ElsEchoTestStatus"].Value);
                Response.ElsEchoTestMessage = Convert.ToString(result.OutParameters["ElsEchoTestMessage"].Value);
                Response.uElapsedTime = Convert.ToUInt32(result.OutParameters["uElapsedTime"].Value);
                Response.Status = Convert.ToUInt32(result.OutParameters["Status"].Value);
                WriteObject(Response);
            }
            else
            {
                string path = "((HostHandle LIKE " + "'" + hostHandle[i].ToString() + "'" + ")) AND ((PhyPortHandle LIKE " + "'" + phyPortHandle[i].ToString() + "'" + "))";
                ErrorRecord er = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", path, this);
                ThrowTerminatingError(er);
            }
            // Releases the session opened at the start of this call once the result has been
            // written.
            mCimSession.Close();
            mCimSession.Dispose();
        }

        /// <summary>
        /// Picks the transport per pipeline record. A non-null CimSession means remote CIM.
        /// Otherwise a non-null ComputerName means REST. With neither, the local CIM path runs once
        /// per handle pair. Only CimException is caught, and it is written
        /// to the error stream. Terminating errors from the validation steps
        /// are not CimException, so they still stop the pipeline.
        /// </summary>
        protected override void ProcessRecord()
        {
            // The transport is chosen by which parameters are bound: CimSession first, then
            // ComputerName, then neither.
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Stops the REST route before any request is sent; the error names the
                        // "MiviBexFC_Adapter" class and the Credential parameter.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord er = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(er);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        // The shared counts are checked before the ComputerName count, so a
                        // mismatch among the handle arrays is reported ahead of one in
                        // ComputerName.
                        ValidateInputArguments();
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string msg = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(er);
                        }
                        // Each computer is checked for address form and valid handles just before
                        // its own test. An invalid entry at index 1 therefore stops the pipeline
                        // after the test at index 0 has already run.
                        for (ushort i = 0; i < ComputerName.Count(); i++)
                        {
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord er = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(er);
                            }
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]))
                            {
                                string path = "((HostHandle LIKE " + "'" + hostHandle[i].ToString() + "'" + ")) AND ((PhyPortHandle LIKE " + "'" + phyPortHandle[i].ToString() + "'" + "))";
                                ErrorRecord er = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), path, this);
                                ThrowTerminatingError(er);
                            }
                            // Enum inputs become their integer text. For example, handles 1 and 2
                            // with 10 iterations give
                            // "portechodiagtest?HostHandle=1&PhyPortHandle=2&iIteration=10&iStopOnError=…&iAddressType=…&TargetWWPN=…",
                            // with TargetWWPN appended unescaped at the end.
                            string uri = string.Concat(
                                "portechodiagtest?",
                                "HostHandle=", hostHandle[i].ToString(),
                                "&PhyPortHandle=", phyPortHandle[i].ToString(),
                                "&iIteration=", iIteration[i].ToString(),
                                "&iStopOnError=", ((int)istopOnError[i]).ToString(),
                                "&iAddressType=", ((int)iaddressType[i]).ToString(),
                                "&TargetWWPN=", targetWWPN[i]
                                );
                            WriteDebug(uri.ToString());
                            Collection<PSObject> response = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcport", uri, "Post");
                            // A null response writes nothing for this computer and moves on to the
                            // next index without an error.
                            if (response != null)
                            {
                                ParseRESTOutput(response, ComputerName[i]);
                            }
                        }
                    }
                    else
                    {
                        // The local route has no per-index computer list, so the shared counts are
                        // the only check before the runs.
                        ValidateInputArguments();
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
            catch (CimException ex)
            {
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, null));
            }
        }
    }

    /// <summary>
    /// Result written on the remote CIM and REST routes. PSComputerName records the session's
    /// computer or the REST target for that run.
    /// </summary>
    public class QuavatraMiviBexPortEchoDiagnosticTest
    {
        public uint FrameSent;
        public uint FrameReceived;
        public uint ResponseLength;
        public int ElsEchoTestStatus;
        public string ElsEchoTestMessage;
        public uint uElapsedTime;
        public uint Status;
        public string ResultMessage;
        public uint ReturnValue;
        public string PSComputerName;
    }

    /// <summary>
    /// Result written on the local CIM route. Its fields match the remote result except that it has
    /// no PSComputerName.
    /// </summary>
    public class QuavatraMiviBexPortEchoDiagnosticTestLocal
    {
        public uint FrameSent;
        public uint FrameReceived;
        public uint ResponseLength;
        public int ElsEchoTestStatus;
        public string ElsEchoTestMessage;
        public uint uElapsedTime;
        public uint Status;
        public string ResultMessage;
        public uint ReturnValue;
    }
}
