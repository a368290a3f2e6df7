/*
 * Implements the Set-MRVLFCTargetLinkSpeed PowerShell cmdlet, which invokes the UpdateLinkSpeed
 * method on a target of an adapter port, reached in one of three ways. For each pipeline record,
 * ProcessRecord picks the path: given CimSession it calls ExecuteRemoteCimsession; given
 * ComputerName it sends REST requests itself; given neither it calls ExecuteLocalCimsession once
 * per index against a localhost session. The parameter arrays are parallel, so element i of
 * HostHandle, PortHandle, TargetHandle, LinkSpeed and the session or computer list together form
 * one request. Their lengths are compared before the first request is sent. Each path finds the
 * target by its handle triple and writes result objects carrying ReturnValue and ResultMessage.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Linq;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using System.IO;

using System.Collections;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;
namespace GarsaRel
{
    /// <summary>
    /// "CIM" is the default set, so a call that gives neither CimSession nor ComputerName binds
    /// here with CimSession null and takes the local path in ProcessRecord.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsCommon.Set, "MRVLFCTargetLinkSpeed")]
    [OutputType(typeof(QuavatraMiviBexSetTargetLinkSpeed))]
    public class QuavatraMiviBexCmdletSetLinkSpeed : PSCmdlet
    {
        /// <summary>
        /// Backing fields for the bound parameters; all the arrays are read by index and must have
        /// the same length as hostHandle.
        /// </summary>
        private uint[] hostHandle;
        private ulong[] portHandle;
        private CimSession[] cimSession;
        private string[] computerName;
        private PSCredential credential;
        private uint[] targetHandle;
        private TargetLinkSpeed[] linkSpeed;

        /// <summary>
        /// The CIM class enumerated in root\qlgcfc and the name of its method that is invoked;
        /// className is also passed as the target name in error records.
        /// </summary>
        string className = "MiviBexFC_Port_Target";
        string operationName = "UpdateLinkSpeed";


        /// <summary>
        /// Mandatory in both parameter sets; its length sets the number of requests made per
        /// record.
        /// </summary>
        [Parameter(
           ValueFromPipeline = true,
           ValueFromPipelineByPropertyName = true,
           Mandatory = true,
           Position = 0
           )]
        [ValidateNotNull]
        public UInt32[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }

        [Parameter(
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true,
            Mandatory = true,
            Position = 1
            )]
        [ValidateNotNull]
        public UInt64[] PortHandle
        {
            get { return portHandle; }
            set { portHandle = value; }
        }


        /// <summary>
        /// Only in the CIM set; when non-null, ProcessRecord takes the remote path, and element i
        /// is the session used for index i.
        /// </summary>
        [Parameter(
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true,
            Position = 2,
            ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }

        /// <summary>
        /// Only in the REST set; each entry must pass Utils.ValidateIPAddress before any request is
        /// sent to it.
        /// </summary>
        [Parameter(
          ValueFromPipeline = true,
          ValueFromPipelineByPropertyName = true,
          Position = 3,
          ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }
        /// <summary>
        /// Mandatory in the REST set and sent with every REST request, including the handle check.
        /// </summary>
        [Parameter(
         ValueFromPipeline = true,
         ValueFromPipelineByPropertyName = true,
         Position = 4,
         Mandatory = true,
         ParameterSetName = "REST")]
        [Credential()]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }

        [Parameter(
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true,
            Mandatory = true,
            Position = 5
            )]
        [ValidateNotNull]
        public UInt32[] TargetHandle
        {
            get { return targetHandle; }
            set { targetHandle = value; }
        }


        /// <summary>
        /// Each value is sent as its numeric form: cast to ushort for CIM, Convert.ToUInt16 for
        /// REST.
        /// </summary>
        [Parameter(
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true,
            Mandatory = true,
            Position = 6
            )]
        [ValidateNotNull]
        public TargetLinkSpeed[] LinkSpeed
        {
            get { return linkSpeed; }
            set { linkSpeed = value; }
        }

        /// <summary>
        /// Asks the REST server whether the handle triple exists, returning true as soon as any
        /// returned item has ReturnCode 0; a null or empty result gives false.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName, UInt32 hostHandle, UInt64 portHandle, UInt32 targetHandle)
        {
            bool RetCode = false;
            // For HostHandle 1, PortHandle 2 and TargetHandle 3 this builds
            // "verifyhandles?HostHandle=1&PortHandle=2&TargetHandle=3".
            string query = "verifyhandles?HostHandle=" + hostHandle.ToString() + "&PortHandle=" + portHandle.ToString() + "&TargetHandle=" + targetHandle.ToString();

            WriteDebug(query.ToString());
            // A "Get" on the "fctarget" resource, which reads state; the change itself is a later
            // "Put".
            Collection<PSObject> queryResults = Utils.ExecuteRESTMethod(ComputerName, credential, "fctarget", query, "Get");

            if (queryResults != null)
            {

                foreach (PSObject item in queryResults)
                {
                    if ((Convert.ToInt32(item.Properties["ReturnCode"].Value) == 0))
                    {
                        RetCode = true;
                        break;
                    }

                }
            }
            return RetCode;
        }

        /// <summary>
        /// Writes one result object per item the REST call returned, tagging each with the computer
        /// it came from so results from several hosts can be told apart.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            foreach (PSObject item in output)
            {
                WriteDebug(item.ToString());
                QuavatraMiviBexSetTargetLinkSpeed obj = new QuavatraMiviBexSetTargetLinkSpeed();

                int ReturnValue = Convert.ToInt32(item.Properties["ReturnCode"].Value);
                // The code is read as int and then cast, so a negative code wraps; -1 becomes
                // 4294967295.
                obj.ReturnValue = (UInt32)ReturnValue;
                obj.ResultMessage = Convert.ToString(item.Properties["ResultMessage"].Value);
                obj.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(obj);

            }
        }
        /// <summary>
        /// Handles the CimSession path, calling UpdateLinkSpeed on CimSession[i] for each index i
        /// in turn.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            // All four length checks run before the loop, so a mismatch stops the cmdlet before
            // any target is changed.
            if (hostHandle.Count() != portHandle.Count())
            {
                String strerr = "Number of 'HostHandle' arguments and 'PortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, strerr, this);
                ThrowTerminatingError(err);
            }

            if (hostHandle.Count() != targetHandle.Count())
            {
                String strerr = "Number of 'HostHandle' arguments, 'TargetHandle' arguments and 'PortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, strerr, this);
                ThrowTerminatingError(err);
            }
            if (hostHandle.Count() != linkSpeed.Count())
            {

                String strerr = "Number of 'HostHandle' arguments, 'TargetHandle' arguments, 'LinkSpeed' arguments and 'PortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, strerr, this);
                ThrowTerminatingError(err);
            }

            // Unlike the REST and local paths, this one needs exactly one session per index rather
            // than sharing one.
            if (hostHandle.Count() != CimSession.Count())
            {
                String strerr = "Number of 'CimSession', 'HostHandle' and 'PortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, strerr, this);
                ThrowTerminatingError(err);

            }
            // Each index is processed in full, and its result written, before the next starts; a
            // terminating error stops the loop, but earlier changes stay applied.
            for (ushort indx = 0; indx < hostHandle.Count(); indx++)
            {
                // Every instance of the class is fetched from this session on each pass, so the
                // search costs one enumeration per index.
                IEnumerable<CimInstance> retCHD = CimSession[indx].EnumerateInstances("root\\qlgcfc", className);


                // find the proper CimInstance for this HostHandle and PortHandle and TargetHandle
                CimInstance oChd = null;
                foreach (CimInstance curChd in retCHD)
                {

                    UInt32 hhdl = Convert.ToUInt32(curChd.CimInstanceProperties["HostHandle"].Value);
                    UInt64 phdl = Convert.ToUInt64(curChd.CimInstanceProperties["PortHandle"].Value);
                    UInt32 thdl = Convert.ToUInt32(curChd.CimInstanceProperties["TargetHandle"].Value);

                    // The first instance matching all three handles wins; the break stops the
                    // search there.
                    if ((hhdl == HostHandle[indx]) && (phdl == PortHandle[indx]) && (thdl == TargetHandle[indx]))
                    {
                        oChd = curChd;
                        break;
                    }
                }

                CimMethodParametersCollection paramCol = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");
                // The link speed parameter is set whether or not a match was found; it is only
                // used when oChd is non-null.
                paramCol.Add(CimMethodParameter.Create("LinkSpeed", (ushort)linkSpeed[indx], CimFlags.Parameter));

                if (oChd != null)
                {

                    CimMethodResult results = CimSession[indx].InvokeMethod("root\\qlgcfc", oChd, operationName, paramCol);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexSetTargetLinkSpeed obj = new QuavatraMiviBexSetTargetLinkSpeed();

                    obj.ReturnValue = Convert.ToUInt32(results.ReturnValue.Value);
                    obj.ResultMessage = Convert.ToString(results.OutParameters["ResultMessage"].Value);
                    // The session's computer name is copied into the result so output from several
                    // sessions can be told apart.
                    obj.PSComputerName = Convert.ToString(CimSession[indx].ComputerName);

                    WriteObject(obj);
                }
                else
                {
                    // The text only describes the failed handle match for the error record; no
                    // query is run with it.
                    string message = "((HostHandle LIKE '" + hostHandle[indx].ToString() + "')) AND ((PortHandle LIKE '" + portHandle[indx].ToString() + "')) AND ((TargetHandle LIKE '" + targetHandle[indx].ToString() + "'))";
                    ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[indx].ComputerName), message, this);
                    ThrowTerminatingError(err);
                }

            }
        }

        /// <summary>
        /// Handles the elements at index indx of each array on the local machine.
        /// </summary>
        private void ExecuteLocalCimsession(ushort indx)
        {

            // A new localhost session is created for every index rather than shared across the
            // loop in ProcessRecord.
            CimSession cimsession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> ret_chd = cimsession.EnumerateInstances("root\\qlgcfc", className);

            // find the proper CimInstance for this HostHandle and PortHandle and TargetHandle
            CimInstance o_chd = null;
            // With no break, the search runs to the end, so the last matching instance is the one
            // kept.
            foreach (CimInstance cur_chd in ret_chd)
            {
                UInt32 hhdl = Convert.ToUInt32(cur_chd.CimInstanceProperties["HostHandle"].Value);
                UInt64 phdl = Convert.ToUInt64(cur_chd.CimInstanceProperties["PortHandle"].Value);
                UInt32 thdl = Convert.ToUInt32(cur_chd.CimInstanceProperties["TargetHandle"].Value);


                if ((hhdl == HostHandle[indx]) && (phdl == PortHandle[indx]) && (thdl == TargetHandle[indx]))
                {
                    o_chd = cur_chd;
                }
            }
            CimMethodParametersCollection paramCol = new CimMethodParametersCollection();
            paramCol.Add(CimMethodParameter.Create("LinkSpeed", (ushort)LinkSpeed[indx], CimFlags.Parameter));
            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");
            if (o_chd != null)
            {

                CimMethodResult results = cimsession.InvokeMethod("root\\qlgcfc", o_chd, operationName, paramCol);
                WriteVerbose("Done Invoke Method");
                // The local result type has no PSComputerName, since every request here goes to
                // localhost.
                QuavatraMiviBexSetTargetLinkSpeedLocal obj = new QuavatraMiviBexSetTargetLinkSpeedLocal();
                obj.ReturnValue = Convert.ToUInt32(results.ReturnValue.Value);
                obj.ResultMessage = Convert.ToString(results.OutParameters["ResultMessage"].Value);

                WriteObject(obj);


            }
            else
            {
                // Same description of the failed match as in the remote path, reported against
                // "localhost".
                string message = "((HostHandle LIKE '" + hostHandle[indx].ToString() + "')) AND ((PortHandle LIKE '" + portHandle[indx].ToString() + "')) AND ((TargetHandle LIKE '" + targetHandle[indx].ToString() + "'))";
                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", message, this);
                ThrowTerminatingError(err);
            }
            // Reached only on success; when no instance matches, the terminating error leaves the
            // method before these calls.
            cimsession.Close();
            cimsession.Dispose();
        }
        /// <summary>
        /// Runs once per pipeline record, so each bound set of arrays is handled as its own batch
        /// of requests.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                // Path choice: CimSession set means remote CIM, else ComputerName set means REST,
                // else local CIM.
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Get Crednetials
                        if (credential == null)
                        {
                            WriteDebug("credential is null");

                            // Raised when the REST path has no credential, before the argument
                            // counts are checked.
                            ErrorRecord err = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(err);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        // The four length checks here mirror those in ExecuteRemoteCimsession,
                        // with ComputerName in place of CimSession.
                        if (hostHandle.Count() != portHandle.Count())
                        {
                            String strerr = "Number of 'HostHandle' arguments and 'PortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, strerr, this);
                            ThrowTerminatingError(err);
                        }

                        if (hostHandle.Count() != targetHandle.Count())
                        {
                            String strerr = "Number of 'HostHandle' arguments, 'PortHandle' arguments and 'TargetHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, strerr, this);
                            ThrowTerminatingError(err);
                        }

                        if (hostHandle.Count() != linkSpeed.Count())
                        {
                            String strerr = "Number of 'HostHandle' arguments, 'TargetHandle' arguments, 'LinkSpeed' arguments and 'PortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, strerr, this);
                            ThrowTerminatingError(err);
                        }

                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            String strerr = "Number of 'ComputerName', 'HostHandle', 'PortHandle' and 'TargetHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, strerr, this);
                            ThrowTerminatingError(err);

                        }
                        // Each index is validated and then updated before the next one, so a
                        // failed check at index 2 leaves indexes 0 and 1 already changed.
                        for (ushort indx = 0; indx < ComputerName.Count(); indx++)
                        {
                            // A ComputerName that fails the IP address check stops the cmdlet
                            // before any request is sent to it.
                            if (!Utils.ValidateIPAddress(ComputerName[indx]))
                            {
                                ErrorRecord err = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_Operations", "ComputerName", this);
                                ThrowTerminatingError(err);
                            }
                            // The handle triple is checked by a separate Get before the Put, so an
                            // unknown target gives a no-object-found error instead of a change
                            // request.
                            if (!ValidateHandlesOnRESTServer(ComputerName[indx], hostHandle[indx], PortHandle[indx], TargetHandle[indx]))
                            {
                                string message = "((HostHandle LIKE '" + hostHandle[indx].ToString() + "')) AND ((PortHandle LIKE '" + PortHandle[indx].ToString() + "')) AND ((TargetHandle LIKE '" + TargetHandle[indx].ToString() + "'))";
                                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[indx]), message, this);
                                ThrowTerminatingError(err);
                            }
                            // With handles 1, 2 and 3 this gives
                            // "linkspeed?HostHandle=1&PortHandle=2&TargetHandle=3&LinkSpeed="
                            // followed by the numeric value of the LinkSpeed enum.
                            String query = "linkspeed?HostHandle=" + hostHandle[indx].ToString() + "&PortHandle=" + PortHandle[indx].ToString() + "&TargetHandle=" + TargetHandle[indx].ToString() + "&LinkSpeed=" + Convert.ToUInt16(linkSpeed[indx]).ToString();
                            WriteDebug(query.ToString());
                            // The "Put" carries the new speed; its reply items become the cmdlet's
                            // output.
                            Collection<PSObject> queryResults = Utils.ExecuteRESTMethod(ComputerName[indx], credential, "fctarget", query, "Put");

                            // A null reply writes nothing and the loop moves on to the next index.
                            if (queryResults != null)
                            {
                                 ParseRESTOutput(queryResults, ComputerName[indx]);
                            }

                        }
                    }
                    else
                    {
                        // The local path checks the handle and LinkSpeed lengths, with no session
                        // or computer count to compare.
                        if (hostHandle.Count() != portHandle.Count())
                        {
                            String strerr = "Number of 'HostHandle' arguments and 'PortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, strerr, this);
                            ThrowTerminatingError(err);
                        }

                        if (hostHandle.Count() != targetHandle.Count())
                        {
                            String strerr = "Number of 'HostHandle' arguments, 'TargetHandle' arguments and 'PortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, strerr, this);
                            ThrowTerminatingError(err);
                        }
                        if (hostHandle.Count() != linkSpeed.Count())
                        {

                            String strerr = "Number of 'HostHandle' arguments, 'TargetHandle' arguments, 'LinkSpeed' arguments and 'PortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, strerr, this);
                            ThrowTerminatingError(err);
                        }

                        // Each index opens and closes its own localhost session inside
                        // ExecuteLocalCimsession.
                        for (ushort indx = 0; indx < hostHandle.Count(); indx++)
                        {
                            ExecuteLocalCimsession(indx);
                        }
                    }
                }
                else
                {
                    // Terminating errors raised inside the try are not CimExceptions, so they pass
                    // through the catch below and stop the cmdlet.
                    ExecuteRemoteCimsession();
                }
            }
            catch (CimException ex)
            {
                // Only CIM errors are caught. They are written to the error stream, and the
                // remaining indexes are skipped.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }
}
