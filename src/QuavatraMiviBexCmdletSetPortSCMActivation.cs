/*
 * Defines the reply types written to the pipeline and a Set cmdlet that applies a
 * CongestionProfileActivation value to each port named by a HostHandle/PhyPortHandle pair through
 * the SetPortUSCMProfileActivation operation. ProcessRecord takes one of three paths. With
 * supplied CimSession objects it calls ExecuteRemoteCimsession. With ComputerName and a Credential
 * it makes REST calls. With neither, it opens a localhost CIM session per pair through
 * ExecuteLocalCimsession. The handle, activation and session or computer arrays are matched by
 * position, and their counts are checked before the loops start. The activation value travels as a
 * byte, either as a CIM method parameter or as a field of the REST query string.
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
    /// Reply written by the remote paths. ReturnValue holds the operation's result code,
    /// ResultMessage its text, and PSComputerName either the CIM session's computer name or the
    /// REST target string.
    /// </summary>
    internal class QuavatraMiviBexPortCommonReply
    {
        public string ResultMessage;
        public UInt32 ReturnValue;
        public string PSComputerName;
    }

    /// <summary>
    /// Reply written by the local path, which has only one machine to report on and so no computer
    /// name field.
    /// </summary>
    internal class QuavatraMiviBexPortCommonReplyLocal
    {
        public String ResultMessage;
        public UInt32 ReturnValue;
    }

    /// <summary>
    /// CIM is the default set, so binding neither CimSession nor ComputerName leaves CimSession
    /// null and ProcessRecord takes the local path.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsCommon.Set, "MRVLFCPortSCMActivation")]
    [OutputType(typeof(QuavatraMiviBexPortCommonReply))]
    public class QuavatraMiviBexCmdletSetPortSCMActivation : PSCmdlet
    {
        /// <summary>
        /// Backing fields for the bound parameters. The properties only store and return them, so
        /// reading either gives the same array.
        /// </summary>
        uint[] hostHandle;
        ulong[] phyPortHandle;
        Microsoft.Management.Infrastructure.CimSession[] cimSession;
        string[] computerName;
        PSCredential credential;
        /// <summary>
        /// Activation values, where element i is applied to the i-th handle pair.
        /// </summary>
        EnumActivation[] congestionProfileActivation;

        /// <summary>
        /// Same WMI class as the driver-settings cmdlet. Its instances in root\qlgcfc are searched
        /// for the matching port, and it names the target in error records.
        /// </summary>
        private string className = "MiviBexFC_Port_USCM";
        /// <summary>
        /// CIM method invoked on the matched instance, with the activation byte as its one input
        /// parameter.
        /// </summary>
        private string operationName = "SetPortUSCMProfileActivation";


        /// <summary>
        /// Element i pairs with PhyPortHandle[i], CongestionProfileActivation[i] and, on the remote
        /// paths, with CimSession[i] or ComputerName[i].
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
        /// Binding this selects the CIM set. One session is expected per handle pair, in the same
        /// order.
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
        /// REST targets, one per handle pair. Each entry must pass Utils.ValidateIPAddress.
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
        /// Belongs only to the REST set and is passed to every GET and PUT sent to the targets.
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
        /// Mandatory in both sets. Each value is converted to a byte before it is sent.
        /// </summary>
        [Parameter(
             Position = 5,
             ValueFromPipeline = true,
             ValueFromPipelineByPropertyName = true,
             Mandatory = true)]
        [ValidateNotNull]
        public EnumActivation[] CongestionProfileActivation
        {
            get
            {
                return congestionProfileActivation;
            }
            set
            {
                congestionProfileActivation = value;
            }
        }

        /// <summary>
        /// Confirms the pair exists on the REST server with a GET of verifyhandles on the fcport
        /// resource; handles 2 and 20 give verifyhandles?HostHandle=2&amp;PhyPortHandle=20. Any
        /// returned object with ReturnCode 0 gives true. A null result, or only nonzero codes,
        /// gives false, and ProcessRecord then stops before the PUT.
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
        /// Emits one reply per returned object, stamped with the target name. ReturnCode is read as
        /// Int32 and cast to UInt32, so in the default unchecked context -1 becomes 4294967295.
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
        /// Handles the CIM set. It checks that the handle, session and activation arrays have equal
        /// length. Then, per index, it finds the first className instance over CimSession[i] whose
        /// handles equal the pair, invokes the operation with congestionProfileActivation[i], and
        /// writes the reply. Convert tolerates property types other than exact UInt32/UInt64.
        /// </summary>
        void ExecuteRemoteCimsession()
        {
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                string errMsg = ("Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match");
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(errorRecord);
            }

            if (hostHandle.Count() != CimSession.Count())
            {
                string errMsg = ("Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match");
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(errorRecord);
            }

            // Required because congestionProfileActivation[i] is read for every index of the loop
            // below.
            if (hostHandle.Count() != CongestionProfileActivation.Count())
            {
                string errMsg = ("Number of 'CimSession', 'HostHandle', 'PhyPortHandle' and 'CongestionProfileActivation' arguments does not match");
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(errorRecord);
            }

            for (ushort i = 0; i < hostHandle.Count(); i++)
            {
                // The class is enumerated again for each index, even when indices share a session.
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

                Microsoft.Management.Infrastructure.CimMethodParametersCollection methodOptions = new Microsoft.Management.Infrastructure.CimMethodParametersCollection();
                // The enum value is passed as a byte-typed method parameter. It is added before
                // the instance check, so it is built even when no instance matched.
                methodOptions.Add(Microsoft.Management.Infrastructure.CimMethodParameter.Create("CongestionProfileActivation", (Byte)congestionProfileActivation[i], Microsoft.Management.Infrastructure.CimFlags.Parameter));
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
                    // Names the unmatched pair in filter form, e.g. handles 3 and 7 give
                    // ((HostHandle LIKE '3')) AND ((PhyPortHandle LIKE '7')). The terminating
                    // error ends processing, so later indices are skipped.
                    string errMsg = "((" + "HostHandle" + " LIKE " + "'" + hostHandle[i].ToString() + "'" + ")) AND ((" + "PhyPortHandle" + " LIKE " + "'" + phyPortHandle[i].ToString() + "'" + "))";
                    ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), errMsg, this);
                    ThrowTerminatingError(errorRecord);

                }
            }
        }

        /// <summary>
        /// Runs on the local machine for the handle pair and activation at index i.
        /// </summary>
        void ExecuteLocalCimsession(ushort i)
        {
            // A separate localhost session is created for each index that ProcessRecord passes in.
            Microsoft.Management.Infrastructure.CimSession CimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            var instances = CimSession.EnumerateInstances("root\\qlgcfc", className);

            Microsoft.Management.Infrastructure.CimInstance cimInstanceRetVal = null;
            // No break here, so when several instances match, the last one enumerated is the one
            // invoked.
            foreach (var v in instances)
            {
                // Direct unboxing requires exactly UInt32 and UInt64 values; any other stored type
                // throws InvalidCastException, which the CimException handler does not catch.
                UInt32 hhdl = (UInt32)(v.CimInstanceProperties["HostHandle"].Value);
                UInt64 phdl = (UInt64)(v.CimInstanceProperties["PhyPortHandle"].Value);
                if (hhdl == HostHandle[i] && phdl == PhyPortHandle[i])
                {
                    cimInstanceRetVal = v;
                }
            }


            Microsoft.Management.Infrastructure.CimMethodParametersCollection methodOptions = new Microsoft.Management.Infrastructure.CimMethodParametersCollection();

            // Same byte conversion of the activation as on the remote CIM path, so both CIM paths
            // send the same value.
            methodOptions.Add(Microsoft.Management.Infrastructure.CimMethodParameter.Create("CongestionProfileActivation", (Byte)congestionProfileActivation[i], Microsoft.Management.Infrastructure.CimFlags.Parameter));

            WriteVerbose("Created CIM Method Paramters");

            WriteVerbose("Added CIM Method Paramters");

            if (cimInstanceRetVal != null)
            {

                Microsoft.Management.Infrastructure.CimMethodResult result = CimSession.InvokeMethod(@"root\qlgcfc", cimInstanceRetVal, operationName, methodOptions);

                WriteVerbose("Done Invoke Method");
                // Uses the local reply type, which carries no computer name.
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

            // Reached only after a successful invoke, because ThrowTerminatingError leaves the
            // method when no instance matched.
            CimSession.Close();
            CimSession.Dispose();
        }

        /// <summary>
        /// Branches on bound parameters. A CimSession goes to ExecuteRemoteCimsession, otherwise a
        /// ComputerName goes to REST, otherwise the local path runs. Count checks precede each
        /// loop. On the REST path the address and handle checks run per target inside the loop, so
        /// targets before a failing one have already received their PUT.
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

                        // Checked after the computer count, so the handle, computer and activation
                        // arrays must all have the same length.
                        if (hostHandle.Count() != CongestionProfileActivation.Count())
                        {
                            string errMsg = ("Number of 'CimSession', 'HostHandle', 'PhyPortHandle' and 'CongestionProfileActivation' arguments does not match");
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(errorRecord);
                        }

                        // Each target is address-checked, asked by GET whether the pair exists,
                        // and only then sent the PUT.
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

                            // Carries the activation as its byte number. Handles 1 and 10 with an
                            // activation whose numeric value is 1 give
                            // uscmprofileactivation?HostHandle=1&PhyPortHandle=10&CongestionProfileActivation=1.
                            string cmdStr = "uscmprofileactivation?HostHandle=" + hostHandle[i].ToString() + "&PhyPortHandle=" + phyPortHandle[i].ToString() + "&CongestionProfileActivation=" + Convert.ToByte(congestionProfileActivation[i]).ToString();
                            WriteDebug(cmdStr.ToString());
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcport", cmdStr, "Put");
                            // A null result writes nothing for that target and the loop continues.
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

                        // The local path needs the activation count to match too, since
                        // ExecuteLocalCimsession reads congestionProfileActivation[i].
                        if (hostHandle.Count() != CongestionProfileActivation.Count())
                        {
                            string errMsg = ("Number of 'CongestionProfileActivation', 'HostHandle' and 'PhyPortHandle' arguments does not match");
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(errorRecord);
                        }

                        // Each index opens and uses its own localhost session inside
                        // ExecuteLocalCimsession.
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
                // A CIM failure on any path becomes a non-terminating error. Remaining pairs are
                // skipped because the exception has already left the loop.
                WriteError(new ErrorRecord(ce, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }
}
