/*
 * Runs a CT diagnostic test on Fibre Channel ports and writes one result object per test. The
 * parameters are parallel arrays: entry i of HostHandle, PhyPortHandle, TargetWWPN, iIteration,
 * iStopOnError and CTDiagType together describe one test, and ValidateInputArguments requires all
 * of them to be the same length. ProcessRecord picks the transport. With CimSession it uses those
 * remote sessions. Without a session but with ComputerName it calls a REST server, which needs
 * Credential. With neither it opens a local CIM session for each entry. A missing port or a count
 * mismatch raises a terminating error, while a CimException is reported as a non-terminating
 * error.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Management.Infrastructure;
using System.IO;

namespace GarsaRel
{
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsLifecycle.Start, "MRVLFCPortCTCommandDiagnosticTest")]
    [OutputType(typeof(QuavatraMiviBexPortCTCommnad))]
    public class QuavatraMiviBexCmdletsPortCTCommandDiagnosticTest : PSCmdlet
    {
        /// <summary>
        /// This name is used both as the CIM class enumerated in root\qlgcfc and as the target name
        /// in the error records built here.
        /// </summary>
        String className = "MiviBexFC_Port_CTCommand_Diag";
        /// <summary>
        /// The CIM method invoked on the matched port instance in both CIM paths.
        /// </summary>
        String operationName = "RunDiagTest";
        private uint[] hostHandle;
        /// <summary>
        /// Entry i is paired with PhyPortHandle[i] to find the port instance for test i, so its
        /// length sets the expected count for every other array.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public uint[] HostHandle
        {
            get
            {
                return this.hostHandle;
            }
            set
            {
                this.hostHandle = value;
            }
        }

        private ulong[] phyPortHandle;
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public ulong[] PhyPortHandle
        {
            get
            {
                return this.phyPortHandle;
            }
            set
            {
                this.phyPortHandle = value;
            }
        }

        /// <summary>
        /// Only in the default "CIM" parameter set; when it is bound, ProcessRecord takes the
        /// remote path, and session i runs test i.
        /// </summary>
        private CimSession[] cimSession;
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get
            {
                return this.cimSession;
            }
            set
            {
                this.cimSession = value;
            }
        }

        /// <summary>
        /// Only in the "REST" parameter set; each entry must pass Utils.ValidateIPAddress, and its
        /// count must equal HostHandle's.
        /// </summary>
        private String[] computerName;
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public String[] ComputerName
        {
            get
            {
                return this.computerName;
            }
            set
            {
                this.computerName = value;
            }
        }

        /// <summary>
        /// Mandatory in the REST set; ProcessRecord still checks it for null before any REST call.
        /// </summary>
        PSCredential credential;
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [Credential()]
        public PSCredential Credential
        {
            get
            {
                return this.credential;
            }
            set
            {
                this.credential = value;
            }
        }

        /// <summary>
        /// Passed unchanged as the TargetWWPN CIM parameter or appended as-is to the REST query
        /// string.
        /// </summary>
        String[] targetWWPN;
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public String[] TargetWWPN
        {
            get
            {
                return this.targetWWPN;
            }
            set
            {
                this.targetWWPN = value;
            }
        }


        int[] iiteration;
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public int[] iIteration
        {
            get
            {
                return this.iiteration;
            }
            set
            {
                this.iiteration = value;
            }
        }


        /// <summary>
        /// Each value is sent as its integer enum value, both as the CIM iStopOnError parameter and
        /// in the REST query.
        /// </summary>
        ErrorAction[] istopOnError;
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public ErrorAction[] iStopOnError
        {
            get
            {
                return this.istopOnError;
            }
            set
            {
                this.istopOnError = value;
            }
        }

        /// <summary>
        /// Sent as its integer enum value in the CIM parameters and the REST query string.
        /// </summary>
        CTDiagnoticsType[] ctDiagType;
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public CTDiagnoticsType[] CTDiagType
        {
            get
            {
                return this.ctDiagType;
            }
            set
            {
                this.ctDiagType = value;
            }
        }

        /// <summary>
        /// Compares each array's length against HostHandle's, in a fixed order, and throws on the
        /// first mismatch, so each later message can name all the arrays checked before it. For
        /// example, with two HostHandle, two PhyPortHandle and one TargetWWPN entry, the second
        /// check fails. CimSession and ComputerName counts are checked by the callers.
        /// </summary>
        private void ValidateInputArguments()
        {
            if (hostHandle.Count() != phyPortHandle.Count())
            {
                String errMsg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(err);
            }

            if (hostHandle.Count() != targetWWPN.Count())
            {
                String errMsg = "Number of 'HostHandle', 'PhyPortHandle' and 'TargetWWPN' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(err);
            }

            if (hostHandle.Count() != istopOnError.Count())
            {
                String errMsg = "Number of 'HostHandle', 'PhyPortHandle', 'TargetWWPN' and 'iStopOnError' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(err);
            }

            if(hostHandle.Count() != iiteration.Count())
            {
                String errMsg = "Number of 'HostHandle', 'PhyPortHandle', 'TargetWWPN', 'iStopOnError' and 'iIteration' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(err);
            }

            if(hostHandle.Count() != ctDiagType.Count())
            {
                String errMsg = "Number of 'HostHandle', 'PhyPortHandle', 'TargetWWPN', 'iStopOnError', 'iIteration' and 'CTDiagType' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(err);
            }
        }

        /// <summary>
        /// Sends a GET to the "fcport" resource, for example
        /// "verifyhandles?HostHandle=3&amp;PhyPortHandle=10", and returns false when the result is
        /// null or empty.
        /// </summary>
        private Boolean ValidateHandlesOnRESTServer(String ComputerName, uint hhdl, ulong phdl)
        {
            Boolean handlesFound = false;

            string args = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
            WriteDebug(args.ToString());
            Collection<PSObject> results = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", args, "Get");
            if (results != null)
            {
                foreach (PSObject result in results)
                {
                    // A handle pair counts as present as soon as any returned object reports
                    // ReturnCode 0; the caller fails when this returns false.
                    if (Convert.ToInt32(result.Properties["ReturnCode"].Value) == 0)
                    {
                        handlesFound = true;
                        break;
                    }
                }
            }
            return handlesFound;
        }

        /// <summary>
        /// Turns each returned PSObject into one output object tagged with the REST computer name,
        /// so several results from one call give several outputs.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, String ComputerName)
        {
            foreach (PSObject psobject in output)
            {
                QuavatraMiviBexPortCTCommnad outobj = new QuavatraMiviBexPortCTCommnad();
                Int32 val = Convert.ToInt32(psobject.Properties["ReturnCode"].Value);
                // Converts a signed code to its unsigned bit pattern: -1 becomes 0x100000000 - 1 =
                // 4294967295, while 5 stays 5.
                outobj.ReturnValue = (val < 0) ? (UInt32)(0x100000000 + val) : (UInt32)val;
                outobj.ResultMessage = Convert.ToString(psobject.Properties["ResultMessage"].Value);
                // The elapsed time goes through the same signed-to-unsigned conversion as the
                // return code.
                val = Convert.ToInt32(psobject.Properties["uElapsedTime"].Value);
                outobj.uElapsedTime = (val < 0) ? (UInt32)(0x100000000 + val) : (UInt32)val;
                outobj.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(outobj);
            }
        }

        /// <summary>
        /// The session count is checked before the other arrays, so a session mismatch is reported
        /// first. Then for each i, session i is searched for the port matching HostHandle[i] and
        /// PhyPortHandle[i], and the method is invoked there.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if (hostHandle.Count() != cimSession.Count())
            {
                String errMsg = "Number of 'CimSesion'and  'HostHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(err);
            }

            ValidateInputArguments();
            for (UInt16 i = 0; i < hostHandle.Count(); i++)
            {
                IEnumerable<CimInstance> enumeratedInstances =
                  CimSession[i].EnumerateInstances("root\\qlgcfc", className);

                CimInstance myObject = null;
                foreach (CimInstance curInstance in enumeratedInstances)
                {
                    // Convert is used so the property values can be compared with the uint and
                    // ulong handles, whatever numeric type the provider returns.
                    uint hHost = Convert.ToUInt32(curInstance.CimInstanceProperties["HostHandle"].Value);
                    ulong phyport = Convert.ToUInt64(curInstance.CimInstanceProperties["PhyPortHandle"].Value);

                    // The first instance with both handles matching is used, and the search stops
                    // there.
                    if (hHost == HostHandle[i] && phyport == PhyPortHandle[i])
                    {
                        myObject = curInstance;
                        break;
                    }
                }

                // A fresh parameter collection is built for each entry, so values from entry i
                // never carry into entry i+1.
                var methodParameters = new CimMethodParametersCollection();

                methodParameters.Add(CimMethodParameter.Create("TargetWWPN", targetWWPN[i], CimFlags.In));
                methodParameters.Add(CimMethodParameter.Create("iIteration", iiteration[i], CimFlags.In));
                // Enum values are cast to int before being passed as CIM parameters.
                methodParameters.Add(CimMethodParameter.Create("iStopOnError", (int)iStopOnError[i], CimFlags.In));
                methodParameters.Add(CimMethodParameter.Create("CTDiagType", (int)ctDiagType[i], CimFlags.In));

                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");

                // If no instance matched, the terminating error ends the whole loop: results
                // already written for earlier entries stay written, and later entries are not run.
                if (myObject != null)
                {
                    CimMethodResult result = CimSession[i].InvokeMethod("root\\qlgcfc", myObject, operationName, methodParameters);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexPortCTCommnad outobj = new QuavatraMiviBexPortCTCommnad();
                    outobj.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    outobj.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    outobj.uElapsedTime = Convert.ToUInt32(result.OutParameters["uElapsedTime"].Value);
                    outobj.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(outobj);
                }
                else
                {
                    // Builds a readable filter-style description of the handle pair for the error
                    // text, for example "((HostHandle LIKE '3')) AND ((PhyPortHandle LIKE '10'))".
                    String opName = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                    ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), opName, this);
                    ThrowTerminatingError(err);
                }
            }
        }

        /// <summary>
        /// Without sessions or computer names, entry i of each argument array is run on the local
        /// machine; the caller validates the counts before calling this for each entry.
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 i)
        {
            // A new session to "localhost" is created for each entry and closed at the end of this
            // method.
            CimSession localCimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> enumeratedInstances =
              localCimSession.EnumerateInstances("root\\qlgcfc", className);

            CimInstance myObject = null;
            foreach (CimInstance curInstance in enumeratedInstances)
            {
                // These are unboxing casts, so the property values must be exactly UInt32 and
                // UInt64, or an InvalidCastException is raised.
                UInt32 hHost = (UInt32)curInstance.CimInstanceProperties["HostHandle"].Value;
                UInt64 phyport = (UInt64)curInstance.CimInstanceProperties["PhyPortHandle"].Value;

                // There is no break here, so if several instances match, the last one enumerated
                // is used.
                if (hHost == HostHandle[i] && phyport == PhyPortHandle[i])
                {
                    myObject = curInstance;
                }
            }

            var methodParameters = new CimMethodParametersCollection();

            methodParameters.Add(CimMethodParameter.Create("TargetWWPN", targetWWPN[i], CimFlags.In));
            methodParameters.Add(CimMethodParameter.Create("iIteration", iiteration[i], CimFlags.In));
            methodParameters.Add(CimMethodParameter.Create("iStopOnError", (int)iStopOnError[i], CimFlags.In));
            methodParameters.Add(CimMethodParameter.Create("CTDiagType", (int)ctDiagType[i], CimFlags.In));

            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");

            if (myObject != null)
            {
                CimMethodResult result = localCimSession.InvokeMethod("root\\qlgcfc", myObject, operationName, methodParameters);
                WriteVerbose("Done Invoke Method");
                // The local result type has no PSComputerName, because every local test runs on
                // this machine.
                QuavatraMiviBexPortCTCommnadLocal outobj = new QuavatraMiviBexPortCTCommnadLocal();
                outobj.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                outobj.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                outobj.uElapsedTime = Convert.ToUInt32(result.OutParameters["uElapsedTime"].Value);
                WriteObject(outobj);
            }
            else
            {
                String opName = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", opName, this);
                ThrowTerminatingError(err);
            }
            // Reached only after a successful invoke, because the else branch ends in a
            // terminating error.
            localCimSession.Close();
            localCimSession.Dispose();
        }

        /// <summary>
        /// Runs once for each pipeline record with the arrays bound for it. CimSession is checked
        /// first, then ComputerName, with the local machine as the fallback.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // The credential is checked explicitly before any REST call, and a missing
                        // one is reported as an absent parameter.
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

                        // The handle arrays are checked among themselves first, then ComputerName
                        // is checked against them.
                        ValidateInputArguments();
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            String errMsg = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(err);
                        }

                        for (UInt16 i = 0; i < ComputerName.Count(); i++)
                        {

                            // Each name is validated as an IP address just before it is used, so a
                            // bad entry stops the loop after earlier entries have already been
                            // posted.
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord err = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(err);
                            }

                            // Confirms the handle pair exists on that server before running the
                            // test, so a missing port gives a not-found error rather than a failed
                            // POST.
                            if(!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]))
                            {
                                String opName = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), opName, this);
                                ThrowTerminatingError(err);
                            }

                            // For example, handles 3 and 10 with 2 iterations give
                            // "portctdiagtest?HostHandle=3&PhyPortHandle=10&iIteration=2&iStopOnError=…&CTDiagType=…&TargetWWPN=…",
                            // with the enum values written as integers.
                            String arglist = "portctdiagtest?HostHandle=" + hostHandle[i].ToString() +
                                "&PhyPortHandle=" + phyPortHandle[i].ToString() +
                                "&iIteration=" + iIteration[i] +
                                "&iStopOnError=" + ((int)istopOnError[i]).ToString() +
                                "&CTDiagType=" + ((int)ctDiagType[i]).ToString() +
                                "&TargetWWPN=" + targetWWPN[i];
                            WriteDebug(arglist.ToString());
                            // The test itself is started with a POST to the same "fcport" resource
                            // used for handle verification.
                            Collection<PSObject> results = Utils.ExecuteRESTMethod(ComputerName[i],
                                credential, "fcport", arglist, "Post");

                            // A null result writes nothing for this entry, and the loop continues
                            // to the next computer.
                            if (results != null)
                            {
                                ParseRESTOutput(results, ComputerName[i]);
                            }
                        }

                    }
                    else
                    {
                        // Local path: the counts are validated once, then each entry opens its own
                        // local session.
                        ValidateInputArguments();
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
            catch (Microsoft.Management.Infrastructure.CimException ex)
            {
                // Only CimException is caught, and it becomes a non-terminating error; any other
                // exception leaves ProcessRecord unchanged.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    };

    /// <summary>
    /// Result for the remote CIM and REST paths; PSComputerName identifies the session's computer
    /// or the REST target.
    /// </summary>
    public class QuavatraMiviBexPortCTCommnad
    {
        public UInt32 uElapsedTime;
        public string ResultMessage;
        public UInt32 ReturnValue;
        public string PSComputerName;
    }

    /// <summary>
    /// Result for the local CIM path; it carries the same three values without a computer name.
    /// </summary>
    public class QuavatraMiviBexPortCTCommnadLocal
    {
         public UInt32 uElapsedTime;
         public string ResultMessage;
         public UInt32 ReturnValue;
    }
}
