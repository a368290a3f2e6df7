/*
 * Implements a PowerShell Set cmdlet that invokes the SetPortUSCMProfileDriverSettings operation
 * on each port named by a HostHandle/PhyPortHandle pair. ProcessRecord takes one of three paths.
 * With supplied CimSession objects it calls ExecuteRemoteCimsession. With ComputerName and a
 * Credential it makes REST calls. With neither, it opens a fresh localhost CIM session per pair
 * through ExecuteLocalCimsession. The arrays are matched by position, so element i of every array
 * forms one request, and count mismatches stop the cmdlet before any call is made. Each target's
 * result code and message are written to the pipeline, with the computer name added on the remote
 * paths.
 */
using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Management.Infrastructure;
using System.Linq;


namespace GarsaRel
{
    /// <summary>
    /// CIM is the default parameter set, so a call that binds neither CimSession nor ComputerName
    /// lands in it with CimSession null, which ProcessRecord treats as the local-machine case.
    /// Credential is mandatory only in the REST set.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsCommon.Set, "MRVLFCPortSCMProfileDriverSettings")]
    [OutputType(typeof(QuavatraMiviBexPortCommonReply))]
    public class QuavatraMiviBexCmdletPortSCMDriverSettings : PSCmdlet
    {
        /// <summary>
        /// Backing fields for the bound parameters. Methods read them both directly and through the
        /// properties, which gives the same arrays since the accessors only store and return them.
        /// </summary>
        uint[] hostHandle;
        ulong[] phyPortHandle;
        Microsoft.Management.Infrastructure.CimSession[] cimSession;
        string[] computerName;
        PSCredential credential;

        /// <summary>
        /// WMI class whose instances in the root\qlgcfc namespace are searched for the port
        /// matching a handle pair. It is also passed to the error-record helpers as the target
        /// name.
        /// </summary>
        [Parameter(
             Position = 5,
             ValueFromPipeline = true,
             ValueFromPipelineByPropertyName = true,
             Mandatory = true)]
        [ValidateNotNull]
        private string className = "MiviBexFC_Port_USCM";
        /// <summary>
        /// CIM method invoked on the matched instance, with no input parameters in this cmdlet.
        /// </summary>
        private string operationName = "SetPortUSCMProfileDriverSettings";

        /// <summary>
        /// Element i pairs with PhyPortHandle[i] and, on the remote paths, with CimSession[i] or
        /// ComputerName[i].
        /// </summary>
        [Parameter(
             Position = 0,
             ValueFromPipeline = true,
             ValueFromPipelineByPropertyName = true,
             Mandatory = true)]
        [ValidateNotNull]
        public uint[] HostHandle
        {
            get
            {
                return hostHandle;
            }
            set
            {
                hostHandle = value;
            }
        }

        [Parameter(
             Position = 1,
             ValueFromPipeline = true,
             ValueFromPipelineByPropertyName = true,
             Mandatory = true)]
        [ValidateNotNull]
        public ulong[] PhyPortHandle
        {
            get
            {
                return phyPortHandle;
            }
            set
            {
                phyPortHandle = value;
            }
        }

        /// <summary>
        /// Binding this parameter selects the CIM set. One session is expected per handle pair, in
        /// the same order.
        /// </summary>
        [Parameter(
             Position = 2,
             ValueFromPipeline = true,
             ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public Microsoft.Management.Infrastructure.CimSession[] CimSession
        {
            get
            {
                return cimSession;
            }
            set
            {
                cimSession = value;
            }
        }


        /// <summary>
        /// REST targets, one per handle pair. ProcessRecord rejects any entry for which
        /// Utils.ValidateIPAddress returns false.
        /// </summary>
        [Parameter(
             Position = 3,
             ValueFromPipeline = true,
             ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public String[] ComputerName
        {
            get
            {
                return computerName;
            }
            set
            {
                computerName = value;
            }
        }

        /// <summary>
        /// Belongs only to the REST set, where it is passed to every GET and PUT sent to the
        /// ComputerName targets.
        /// </summary>
        [Parameter(
                Position = 4,
                ValueFromPipeline = true,
                ValueFromPipelineByPropertyName = true,
                Mandatory = true,
                ParameterSetName = "REST")]
        [Credential]
        public PSCredential Credential
        {
            get
            {
                return credential;
            }
            set
            {
                credential = value;
            }
        }

        /// <summary>
        /// Asks the REST service whether the handle pair exists by issuing a GET on the fcport
        /// resource. For handles 1 and 10 the query is
        /// verifyhandles?HostHandle=1&amp;PhyPortHandle=10. It returns true as soon as any returned
        /// object has ReturnCode 0. A null result, or objects that all carry nonzero codes, gives
        /// false.
        /// </summary>
        bool ValidateHandlesOnRESTServer(string ComputerName, UInt32 hhdl, UInt64 phdl)
        {
            bool bRetVal = false;
            String cmdStr = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
            WriteDebug(cmdStr.ToString());
            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", cmdStr, "Get");
            if (output != null)
            {
                foreach (PSObject obj in output)
                {
                    if (Convert.ToInt32(obj.Properties["ReturnCode"].Value) == 0)
                    {
                        bRetVal = true;
                        break;
                    }
                }
            }
            return bRetVal;
        }

        /// <summary>
        /// Writes one reply per returned object, tagged with the target name so results from
        /// several computers can be told apart. ReturnCode is read as Int32 and then cast to
        /// UInt32, so in the default unchecked context a code of -1 becomes 4294967295.
        /// </summary>
        void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            foreach (PSObject obj in output)
            {
                WriteDebug(obj.ToString());
                QuavatraMiviBexPortCommonReply cmdletOutput = new QuavatraMiviBexPortCommonReply();
                Int32 tmpRetVal = Convert.ToInt32(obj.Properties["ReturnCode"].Value);
                cmdletOutput.ReturnValue = (UInt32)tmpRetVal;
                cmdletOutput.ResultMessage = Convert.ToString(obj.Properties["ResultMessage"].Value);
                cmdletOutput.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(cmdletOutput);
            }
        }

        /// <summary>
        /// Handles the CIM set. After the count checks, for each index it enumerates className
        /// instances over CimSession[i] and takes the first one whose handles equal the i-th pair.
        /// It then invokes operationName on that instance and writes the reply. Convert is used on
        /// the instance properties, so numeric types other than exact UInt32/UInt64 still compare.
        /// </summary>
        void ExecuteRemoteCimsession()
        {
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                string errMsg = ("Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match");
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(errorRecord);
            }

            // Only the session count is compared with hostHandle here. Together with the previous
            // check this forces all three arrays to the same length.
            if (hostHandle.Count() != CimSession.Count())
            {
                string errMsg = ("Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match");
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(errorRecord);
            }

            for (ushort i = 0; i < hostHandle.Count(); i++)
            {
                // A full enumeration is run for every index, even when several indices share one
                // session.
                var instances = CimSession[i].EnumerateInstances("root\\qlgcfc", className);

                Microsoft.Management.Infrastructure.CimInstance cimInstanceRetVal = null;
                foreach (var v in instances)
                {
                    UInt32 hhdl = System.Convert.ToUInt32(v.CimInstanceProperties["HostHandle"].Value);
                    UInt64 phdl = System.Convert.ToUInt64(v.CimInstanceProperties["PhyPortHandle"].Value);

                    if (hhdl == HostHandle[i] && phdl == PhyPortHandle[i])
                    {
                        cimInstanceRetVal = v;
                        break;
                    }
                }

                // Nothing is added to this collection, so the operation is invoked with an empty
                // parameter set.
                Microsoft.Management.Infrastructure.CimMethodParametersCollection methodOptions = new Microsoft.Management.Infrastructure.CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");

                if (cimInstanceRetVal != null)
                {
                    Microsoft.Management.Infrastructure.CimMethodResult result = CimSession[i].InvokeMethod(@"root\qlgcfc", cimInstanceRetVal, operationName, methodOptions);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexPortCommonReply cmdletOutput = new QuavatraMiviBexPortCommonReply();

                    cmdletOutput.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    cmdletOutput.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    cmdletOutput.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(cmdletOutput);
                }
                else
                {
                    // Describes the unmatched pair in filter form for the error record; handles 3
                    // and 7 give ((HostHandle LIKE '3')) AND ((PhyPortHandle LIKE '7')). Throwing
                    // here stops the cmdlet, so pairs after index i are not processed.
                    string errMsg = "((" + "HostHandle" + " LIKE " + "'" + hostHandle[i].ToString() + "'" + ")) AND ((" + "PhyPortHandle" + " LIKE " + "'" + phyPortHandle[i].ToString() + "'" + "))";
                    ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), errMsg, this);
                    ThrowTerminatingError(errorRecord);

                }
            }
        }

        /// <summary>
        /// Uses handle pair i when no session or computer name is given.
        /// </summary>
        void ExecuteLocalCimsession(ushort i)
        {
            // A new localhost session is opened for this single pair. ProcessRecord calls this
            // method once per index, so n pairs open n sessions in turn.
            Microsoft.Management.Infrastructure.CimSession CimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            var instances = CimSession.EnumerateInstances("root\\qlgcfc", className);

            Microsoft.Management.Infrastructure.CimInstance cimInstanceRetVal = null;
            // This loop does not stop at a match, so if several instances match, the last one
            // enumerated is used.
            foreach (var v in instances)
            {
                // Direct unboxing requires the properties to be stored as exactly UInt32 and
                // UInt64; any other stored type throws InvalidCastException, which the
                // CimException handler does not catch.
                UInt32 hhdl = (UInt32)(v.CimInstanceProperties["HostHandle"].Value);
                UInt64 phdl = (UInt64)(v.CimInstanceProperties["PhyPortHandle"].Value);
                if (hhdl == HostHandle[i] && phdl == PhyPortHandle[i])
                {
                    cimInstanceRetVal = v;
                }
            }


            Microsoft.Management.Infrastructure.CimMethodParametersCollection methodOptions = new Microsoft.Management.Infrastructure.CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");

            WriteVerbose("Added CIM Method Paramters");
            if (cimInstanceRetVal != null)
            {
                Microsoft.Management.Infrastructure.CimMethodResult result = CimSession.InvokeMethod(@"root\qlgcfc", cimInstanceRetVal, operationName, methodOptions);
                WriteVerbose("Done Invoke Method");
                // The local reply type has no computer name, since the only target is this
                // machine.
                QuavatraMiviBexPortCommonReplyLocal cmdletOutput = new QuavatraMiviBexPortCommonReplyLocal();

                cmdletOutput.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                cmdletOutput.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                WriteObject(cmdletOutput);
            }
            else
            {
                string errMsg = "((" + "HostHandle" + " LIKE " + "'" + hostHandle[i].ToString() + "'" + ")) AND ((" + "PhyPortHandle" + " LIKE " + "'" + phyPortHandle[i].ToString() + "'" + "))";
                ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", errMsg, this);
                ThrowTerminatingError(errorRecord);
            }

            // Reached only when an instance was found and invoked, because ThrowTerminatingError
            // leaves the method.
            CimSession.Close();
            CimSession.Dispose();
        }

        /// <summary>
        /// Branches on which parameters were bound. A CimSession goes to ExecuteRemoteCimsession,
        /// otherwise a ComputerName goes to REST, otherwise the local path runs. On the REST path
        /// the address and handle checks run inside the loop, so earlier targets may already have
        /// received their PUT when a later target fails a check.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Guards any binding in which ComputerName is set but the credential is
                        // still null.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            var errorRecord = Utils.TerminateExceptionParamertNotFound(className, "Credential", this);
                            ThrowTerminatingError(errorRecord);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }

                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string errMsg = ("Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match");
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(errorRecord);
                        }
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string errMsg = ("Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match");
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(errorRecord);
                        }

                        // Each target is address-checked, asked by GET whether the pair exists,
                        // and then sent a PUT of uscmprofiledriversettings with the same two
                        // handles.
                        for (UInt16 i = 0; i < ComputerName.Count(); i++)
                        {
                            if (Utils.ValidateIPAddress(ComputerName[i]) == false)
                            {
                                var errorRecord = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(errorRecord);
                            }

                            if (ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]) == false)
                            {
                                string errMsg = "((" + "HostHandle" + " LIKE " + "'" + hostHandle[i].ToString() + "'" + ")) AND ((" + "PhyPortHandle" + " LIKE " + "'" + phyPortHandle[i].ToString() + "'" + "))";
                                ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), errMsg, this);
                                ThrowTerminatingError(errorRecord);
                            }

                            string cmdStr = "uscmprofiledriversettings?HostHandle=" + hostHandle[i].ToString() + "&PhyPortHandle=" + phyPortHandle[i].ToString();

                            WriteDebug(cmdStr.ToString());
                            // A null result writes nothing for that target and the loop moves on.
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcport", cmdStr, "Put");
                            if (output != null)
                            {

                                ParseRESTOutput(output, ComputerName[i]);
                            }
                        }
                    }

                    else
                    {
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string errMsg = ("Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match");
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(errorRecord);
                        }
                        for (ushort i = 0; i < hostHandle.Count(); i++)
                        {
                            ExecuteLocalCimsession(i);
                        }
                    }

                }//if (CimSession == null)
                else
                {
                    ExecuteRemoteCimsession();
                }
            }
            catch (Microsoft.Management.Infrastructure.CimException ce)
            {
                // A CIM failure on any path becomes a non-terminating error. Pairs after the
                // failing one are not processed because the exception has already left the loop.
                WriteError(new ErrorRecord(ce, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }
}
