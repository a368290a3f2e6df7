/*
 * Resets a port's read/write buffer diagnostic test to its default settings and writes the
 * resulting settings back to the pipeline, by one of three routes chosen from which parameters are
 * bound. If CimSession is given, each session finds the matching instance of the diagnostic class
 * and invokes the reset method on it. If ComputerName is given, each server is first asked over
 * REST whether the handle pair exists, and then a PUT request does the reset. With neither, a new
 * localhost CIM session is opened for each handle pair. In every route, index i pairs
 * HostHandle[i] with PhyPortHandle[i] and with the i-th session or server, so the arrays must be
 * the same length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using System.Collections.ObjectModel;
using System.Net.Sockets;
using System.Security.Permissions;
using System.Security.Principal;

namespace GarsaRel
{
    #region Cmdlet Definition
    /// <summary>
    /// CimSession and ComputerName sit in separate parameter sets, so at most one of them is bound;
    /// the default CIM set without a CimSession falls through to the local route in ProcessRecord.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsCommon.Reset, "MRVLFCPortReadWriteBufferDiagnosticTest")]
    [OutputType(typeof(QuavatraMiviBexPortLoopbackDiagnosticTestRestoreDefaults))]
    public class QuavatraMiviBexCmdletsPortReadWriteBufferDiagnosticTestRestoreDefaults : PSCmdlet
    {
        /// <summary>
        /// CIM class enumerated in the root\qlgcfc namespace on both CIM routes, and the name
        /// passed to the error helpers.
        /// </summary>
        private string className = "MiviBexFC_Port_ReadWriteBuffer_DiagTest";
        /// <summary>
        /// Name of the CIM method invoked on the matched instance; it is called with an empty
        /// parameter collection.
        /// </summary>
        private string operationName = "ResetToDefaultSettings";
        /// <summary>
        /// <para type="description">The HostHandle of the instance</para>
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public uint[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }
        /// <summary>
        /// Element i is matched together with phyPortHandle[i]; the two arrays are compared only by
        /// length, never checked for duplicates.
        /// </summary>
        private uint[] hostHandle;
        /// <summary>
        /// <para type="description">The PhyPortHandle of the instance</para>
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public ulong[] PhyPortHandle
        {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }
        private ulong[] phyPortHandle;
        /// <summary>
        /// <para type="Stream">The CimSession of the instance</para>
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }
        /// <summary>
        /// When non-null, this alone selects the remote CIM route, whatever else is bound.
        /// </summary>
        private CimSession[] cimSession;

        /// <summary>
        /// <para type="description">Remote Server name</para>
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public String[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }
        /// <summary>
        /// Each entry must pass Utils.ValidateIPAddress in ProcessRecord before any request is sent
        /// to it.
        /// </summary>
        private String[] computerName;

        /// <summary>
        /// <para type="description">The User Name of the instance</para>
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [Credential]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }
        /// <summary>
        /// Sent with both the verification GET and the reset PUT on the REST route.
        /// </summary>
        private PSCredential credential;

        /// <summary>
        /// Stops the cmdlet with a terminating error when the two handle arrays differ in length,
        /// because every loop indexes both arrays with the same i.
        /// </summary>
        private void ValidateInputArguments()
        {
            if (HostHandle.Count() != PhyPortHandle.Count())
            {
                string message = ("Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match");
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                ThrowTerminatingError(err);
            }
        }

        /// <summary>
        /// Returns true as soon as any returned item has ReturnCode 0; a null result, an empty
        /// collection or only nonzero codes all give false.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName, uint hhdl, ulong phdl)
        {
            bool exists = false;
            // For hhdl 3 and phdl 7 this builds "verifyhandles?HostHandle=3&PhyPortHandle=7",
            // which is sent as a GET under the fcport resource.
            string op = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
            WriteDebug(op.ToString());

            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", op, "Get");
            if (output != null)
            {
                foreach (PSObject item in output)
                {
                    int iTemp = System.Convert.ToInt32(item.Properties["ReturnCode"].Value);
                    if (iTemp == 0)
                    {
                        exists = true;
                        break;
                    }
                }
            }

            return exists;
        }

        /// <summary>
        /// Builds one output object per returned item, so a response with several items writes
        /// several objects for one server.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            foreach (PSObject item in output)
            {
                QuavatraMiviBexPortReadWriteDiagnosticTestRestoreDefaults outObject = new QuavatraMiviBexPortReadWriteDiagnosticTestRestoreDefaults();
                int iTemp;

                // The code is read as Int32 and then cast to UInt32; in an unchecked context, -1
                // becomes 4294967295.
                iTemp = Convert.ToInt32(item.Properties["ReturnCode"].Value);
                outObject.ReturnValue = (UInt32)iTemp;

                outObject.ResultMessage = Convert.ToString(item.Properties["ResultMessage"].Value);
                // The computer name comes from the argument, not from the response.
                outObject.PSComputerName = Convert.ToString(ComputerName);

                iTemp = Convert.ToInt32(item.Properties["iNumberOfTest"].Value);
                outObject.iNumberOfTest = (UInt32)iTemp;

                // The integer values are cast to the enums without any range check.
                outObject.iPatternType = (EnumPatternType)Convert.ToInt32(item.Properties["iPatternType"].Value);
                outObject.iDataSize = (EnumDataSize)Convert.ToInt32(item.Properties["iDataSize"].Value);
                outObject.acTestPattern = Convert.ToString(item.Properties["acTestPattern"].Value);

                iTemp = Convert.ToInt32(item.Properties["iTestIncrement"].Value);
                outObject.iTestIncrement = (UInt32)iTemp;

                WriteObject(outObject);
            }
        }


        /// <summary>
        /// Checks the session count first and the handle counts second, so either mismatch stops
        /// the cmdlet before any session is contacted.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if (HostHandle.Count() != CimSession.Count())
            {
                string message = ("Number of 'CimSesion'and  'HostHandle' arguments does not match");
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                ThrowTerminatingError(err);
            }

            ValidateInputArguments();

            for (ushort i = 0; i < HostHandle.Count(); i++)
            {
                // Every instance of the class is enumerated and then filtered on the client side;
                // the search stops at the first instance matching both handles.
                IEnumerable<CimInstance> enumeratedInstances = CimSession[i].EnumerateInstances("root\\qlgcfc", className);
                CimInstance cimInstance = null;
                foreach (CimInstance ci in enumeratedInstances)
                {
                    // Convert accepts any numeric CIM type here, unlike the direct unboxing casts
                    // on the local route.
                    UInt32 iHostHandle = Convert.ToUInt32(ci.CimInstanceProperties["HostHandle"].Value);
                    UInt64 iPhyPortHandle = Convert.ToUInt64(ci.CimInstanceProperties["PhyPortHandle"].Value);

                    if ((iHostHandle == HostHandle[i]) && (iPhyPortHandle == PhyPortHandle[i]))
                    {
                        cimInstance = ci;
                        break;
                    }
                }

                CimMethodParametersCollection cimParams = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");

                if (cimInstance != null)
                {
                    // Runs the reset on the session that found the instance; the new settings are
                    // read from the out parameters by name.
                    CimMethodResult result = CimSession[i].InvokeMethod("root\\qlgcfc", cimInstance, operationName, cimParams);

                    WriteVerbose("Done Invoke Method");

                    QuavatraMiviBexPortReadWriteDiagnosticTestRestoreDefaults outObject = new QuavatraMiviBexPortReadWriteDiagnosticTestRestoreDefaults();

                    outObject.ReturnValue = System.Convert.ToUInt32(result.ReturnValue.Value);
                    outObject.ResultMessage = System.Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    // Reports the session's computer name so that results from several sessions
                    // can be told apart.
                    outObject.PSComputerName = System.Convert.ToString(CimSession[i].ComputerName);
                    outObject.iNumberOfTest = System.Convert.ToUInt32(result.OutParameters["iNumberOfTest"].Value);

                    outObject.iPatternType = (EnumPatternType)System.Convert.ToInt32(result.OutParameters["iPatternType"].Value);
                    outObject.iDataSize = (EnumDataSize)System.Convert.ToInt32(result.OutParameters["iDataSize"].Value);
                    outObject.acTestPattern = System.Convert.ToString(result.OutParameters["acTestPattern"].Value);
                    outObject.iTestIncrement = System.Convert.ToUInt32(result.OutParameters["iTestIncrement"].Value);

                    WriteObject(outObject);
                }
                else
                {
                    // For handles 3 and 7 the error shows "((HostHandle LIKE '3')) AND
                    // ((PhyPortHandle LIKE '7'))"; a terminating error also skips the remaining
                    // pairs.
                    string vInstances = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                    ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), vInstances, this);
                    ThrowTerminatingError(err);
                }
            }
        }
        /// <summary>
        /// The local path uses HostHandle[i] and PhyPortHandle[i]. The caller checks the counts
        /// and calls it once per pair.
        /// </summary>
        private void ExecuteLocalCimsession(ushort i)
        {
            // A fresh localhost session is created on each call, so n handle pairs open n sessions
            // one after another.
            CimSession localCimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");

            IEnumerable<CimInstance> enumeratedInstances = localCimSession.EnumerateInstances("root\\qlgcfc", className);
            CimInstance cimInstance = null;
            foreach (CimInstance ci in enumeratedInstances)
            {
                // These are unboxing casts, so they succeed only if the property values are boxed
                // as exactly UInt32 and UInt64.
                UInt32 iHostHandle = (UInt32)(ci.CimInstanceProperties["HostHandle"].Value);
                UInt64 iPhyPortHandle = (UInt64)(ci.CimInstanceProperties["PhyPortHandle"].Value);

                // With no break, the last matching instance in enumeration order is the one used.
                if ((iHostHandle == HostHandle[i]) && (iPhyPortHandle == PhyPortHandle[i]))
                {
                    cimInstance = ci;
                }
            }

            CimMethodParametersCollection cimParams = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");

            WriteVerbose("Added CIM Method Paramters");

            if (cimInstance != null)
            {
                CimMethodResult result = localCimSession.InvokeMethod("root\\qlgcfc", cimInstance, operationName, cimParams);

                WriteVerbose("Done Invoke Method");

                // The local result type has no PSComputerName, since only localhost is involved.
                QuavatraMiviBexPortReadWriteDiagnosticTestRestoreDefaultsLocal outObject = new QuavatraMiviBexPortReadWriteDiagnosticTestRestoreDefaultsLocal();

                outObject.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                outObject.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                outObject.iNumberOfTest = Convert.ToUInt32(result.OutParameters["iNumberOfTest"].Value);
                outObject.iTestIncrement = Convert.ToUInt32(result.OutParameters["iTestIncrement"].Value);
                outObject.iPatternType = (EnumPatternType)Convert.ToInt32(result.OutParameters["iPatternType"].Value);
                outObject.iDataSize = (EnumDataSize)Convert.ToInt32(result.OutParameters["iDataSize"].Value);
                outObject.acTestPattern = Convert.ToString(result.OutParameters["acTestPattern"].Value);

                WriteObject(outObject);
            }
            else
            {
                string vInstances = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", vInstances, this);
                ThrowTerminatingError(err);
            }

            // Reached only when an instance was found, because ThrowTerminatingError in the else
            // branch leaves the method by throwing.
            localCimSession.Close();
            localCimSession.Dispose();
        }

        #region Cmdlet Overrides

        /// <summary>
        /// The method validates user input parameters and process the request
        /// </summary>
        protected override void ProcessRecord()
        {
            // Only CimException is caught and turned into a non-terminating error; any other
            // exception, including terminating errors, propagates.
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // A null credential stops the cmdlet here, before any argument check or
                        // request.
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
                        // The handle counts are checked before the server count, so the first
                        // mismatch found determines which error is raised.
                        ValidateInputArguments();
                        if (HostHandle.Count() != ComputerName.Count())
                        {
                            string message = ("Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match");
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                            ThrowTerminatingError(err);
                        }
                        for (ushort i = 0; i < ComputerName.Count(); i++)
                        {

                            // A bad address stops the whole cmdlet, including servers later in the
                            // array that were not yet processed.
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord err = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(err);
                            }
                            // The existence check runs before the reset, so a pair unknown to the
                            // server ends the cmdlet without any PUT being sent.
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], HostHandle[i], PhyPortHandle[i]))
                            {
                                string vInstances = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]),
                                vInstances, this);
                                ThrowTerminatingError(err);
                            }

                            // For handles 3 and 7 this becomes
                            // "portreadwritebufferdiagtest?HostHandle=3&PhyPortHandle=7", sent as
                            // a PUT under fcport.
                            string op = "portreadwritebufferdiagtest?HostHandle=" + hostHandle[i].ToString() + "&PhyPortHandle=" +
                                        phyPortHandle[i].ToString();
                            WriteDebug(op.ToString());

                            Collection<PSObject> Output = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcport", op, "Put");
                            // A null response writes nothing for this server and moves on to the
                            // next one without an error.
                            if (Output != null)
                            {
                                ParseRESTOutput(Output, ComputerName[i]);
                            }

                        }

                    }
                    else
                    {


                        ValidateInputArguments();
                        // ExecuteLocalCimsession relies on ValidateInputArguments above to keep
                        // index i within both handle arrays.
                        for (ushort i = 0; i < HostHandle.Count(); i++)
                        {
                            ExecuteLocalCimsession(i);
                        }


                    }
                }
                else
                {
                    // Count checks for this route are done inside ExecuteRemoteCimsession itself.
                    ExecuteRemoteCimsession();
                }
            }
            catch (Microsoft.Management.Infrastructure.CimException ex)
            {
                // Because this catch is outside the loops, a CIM failure on one pair also skips
                // every pair after it in this record.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
        #endregion
    }
    #endregion
    /// <summary>
    /// Result written by the REST route and the remote CIM route; the fields are filled from the
    /// response under the same names.
    /// </summary>
    public class QuavatraMiviBexPortReadWriteDiagnosticTestRestoreDefaults
    {
        public UInt32 iNumberOfTest;
        public UInt32 iTestIncrement;
        public EnumPatternType iPatternType;
        public EnumDataSize iDataSize;
        public string acTestPattern;
        public string ResultMessage;
        public UInt32 ReturnValue;
        public string PSComputerName;
    }
    /// <summary>
    /// Result written by the local route; it has the same fields as the class above, minus
    /// PSComputerName.
    /// </summary>
    public class QuavatraMiviBexPortReadWriteDiagnosticTestRestoreDefaultsLocal
    {
        public UInt32 iNumberOfTest;
        public UInt32 iTestIncrement;
        public EnumPatternType iPatternType;
        public EnumDataSize iDataSize;
        public string acTestPattern;
        public string ResultMessage;
        public UInt32 ReturnValue;
    }
}
