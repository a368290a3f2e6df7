/*
 * Retrieves the UEFI boot configuration of Fibre Channel ports, each named by a HostHandle and
 * PhyPortHandle pair, and writes the results to the pipeline. ProcessRecord picks one of three
 * routes: supplied CIM sessions, REST calls to the hosts in ComputerName using Credential, or a
 * fresh local CIM session when neither is given. The handle arrays and the session or computer
 * arrays are parallel, so element i of each names one target, and their lengths are checked before
 * any call on that route. The CIM routes find the matching instance of the class in root\qlgcfc
 * and invoke GetUEFIBootConfig on it. The REST route first verifies the handles on the server and
 * then requests the configuration. Both copy the same adapter, login and drive fields into the
 * output classes at the end of the file.
 */
using System;
using System.Management;
using System.Management.Automation;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using Microsoft.Management.Infrastructure.Serialization;

namespace GarsaRel
{
    /// <summary>
    /// Get-MRVLFCUEFIBootConfig PowerShell Cmdlet based class
    ///
    /// ClassName: MiviBexFC_Port_UEFIBootConfig
    ///
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "MRVLFCUEFIBootConfig")]
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexPortUEFIBootConfig))]
    public class QuavatraMiviBexCmdletPortUEFIBootConfig : PSCmdlet
    {

        /// <summary>
        /// The class name is the CIM class enumerated under root\qlgcfc on both CIM routes, and it
        /// is also passed to the error helpers as the target name.
        /// </summary>
        [Parameter(Position = 5, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true), ValidateNotNull]
        private string className = "MiviBexFC_Port_UEFIBootConfig";

        /// <summary>
        /// Name of the CIM method invoked on the matched instance. The call passes an empty
        /// parameter collection, so the matched instance alone selects which port is read.
        /// </summary>
        private string operationName = "GetUEFIBootConfig";

        /// <summary>
        /// The two handle arrays are read by index together with either cimSession or computerName,
        /// so all arrays in use must have the same length.
        /// </summary>
        private uint[] hostHandle;

        private ulong[] phyPortHandle;

        /// <summary>
        /// Set only through the CIM parameter set. A null value here sends ProcessRecord to the
        /// REST or local route.
        /// </summary>
        private CimSession[] cimSession;

        /// <summary>
        /// Set only through the REST parameter set. Each entry must pass Utils.ValidateIPAddress
        /// before it is contacted.
        /// </summary>
        private String[] computerName;

        /// <summary>
        /// Passed unchanged to both REST calls. It is not used by either CIM route.
        /// </summary>
        private PSCredential credential;

        /// <summary>
        /// The handles accept pipeline input, and ProcessRecord runs once per pipeline record, so
        /// each record rebinds these arrays and is processed on its own.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true),
        ValidateNotNull]
        public uint[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }

        /// <summary>
        /// Must have as many entries as HostHandle, because PhyPortHandle[i] pairs with
        /// HostHandle[i]. For example, HostHandle 1,2 with PhyPortHandle 10,20 queries the pairs
        /// (1,10) and (2,20).
        /// </summary>
        [Parameter(Position = 1, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true),
        ValidateNotNull]
        public ulong[] PhyPortHandle
        {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }

        /// <summary>
        /// Belongs to the default CIM parameter set. CimSession[i] is the session used for the i-th
        /// handle pair, so its length must equal HostHandle's.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM"),
        ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }

        /// <summary>
        /// Belongs to the REST parameter set. ComputerName[i] is the server queried for the i-th
        /// handle pair, so its length must equal HostHandle's.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST"),
        ValidateNotNull]
        public String[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }

        [Parameter(Position = 4, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [Credential()]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }

        /// <summary>
        /// Asks the REST server whether the handle pair exists. For HostHandle 3 and PhyPortHandle
        /// 7 the query string is verifyhandles?HostHandle=3&amp;PhyPortHandle=7, sent with GET
        /// under the fcport resource. The result becomes true as soon as any returned object has
        /// ReturnCode 0. A null or empty response, or one with only non-zero codes, yields false.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName, uint hhdl, ulong phdl)
        {
    		bool rtCode = false;
            String path = "verifyhandles" + "?" +
                                "HostHandle" + "=" + hhdl.ToString() +
                                "&" +
                                "PhyPortHandle" + "=" + phdl.ToString();
            WriteDebug(path.ToString());
            Collection<PSObject> outputREST = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", path, "Get");
            if (outputREST != null)
            {
                foreach (var prop in outputREST)
                {
                    // Convert.ToInt32 converts whatever type the REST layer returned, so a string
                    // "0" counts the same as the integer 0. A ReturnCode whose value is null also
                    // converts to 0.
                    if (Convert.ToInt32(prop.Properties["ReturnCode"].Value) == 0)
                    {
    					rtCode = true;
    					break;
                    }
                }
            }
    		return rtCode;
        }

        /// <summary>
        /// Turns each object of the REST response into one output object, copying fields by name.
        /// Convert.ToString gives an empty string for a null value. The ComputerName argument is
        /// stamped on each result so outputs from several servers can be told apart.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            foreach (var prop in output)
            {
                WriteDebug(prop.ToString());
                QuavatraMiviBexPortUEFIBootConfig returnNPOutput = new QuavatraMiviBexPortUEFIBootConfig();
                returnNPOutput.AdapterDriver = Convert.ToString(prop.Properties["AdapterDriver"].Value);
                returnNPOutput.SelectiveLogin = Convert.ToString(prop.Properties["SelectiveLogin"].Value);
                returnNPOutput.SelectiveLUNLogin = Convert.ToString(prop.Properties["SelectiveLUNLogin"].Value);
                returnNPOutput.WorldLogin = Convert.ToString(prop.Properties["WorldLogin"].Value);
                returnNPOutput.FabricAssignBootLun = Convert.ToString(prop.Properties["FabricAssignBootLun"].Value);
                returnNPOutput.Drive0WWPN = Convert.ToString(prop.Properties["Drive0WWPN"].Value);
                returnNPOutput.Drive0LUN = Convert.ToString(prop.Properties["Drive0LUN"].Value);
                returnNPOutput.Drive1WWPN = Convert.ToString(prop.Properties["Drive1WWPN"].Value);
                returnNPOutput.Drive1LUN = Convert.ToString(prop.Properties["Drive1LUN"].Value);
                returnNPOutput.Drive2WWPN = Convert.ToString(prop.Properties["Drive2WWPN"].Value);
                returnNPOutput.Drive2LUN = Convert.ToString(prop.Properties["Drive2LUN"].Value);
                returnNPOutput.Drive3WWPN = Convert.ToString(prop.Properties["Drive3WWPN"].Value);
                returnNPOutput.Drive3LUN = Convert.ToString(prop.Properties["Drive3LUN"].Value);
                returnNPOutput.Drive4WWPN = Convert.ToString(prop.Properties["Drive4WWPN"].Value);
                returnNPOutput.Drive4LUN = Convert.ToString(prop.Properties["Drive4LUN"].Value);
                returnNPOutput.Drive5WWPN = Convert.ToString(prop.Properties["Drive5WWPN"].Value);
                returnNPOutput.Drive5LUN = Convert.ToString(prop.Properties["Drive5LUN"].Value);
                returnNPOutput.Drive6WWPN = Convert.ToString(prop.Properties["Drive6WWPN"].Value);
                returnNPOutput.Drive6LUN = Convert.ToString(prop.Properties["Drive6LUN"].Value);
                returnNPOutput.Drive7WWPN = Convert.ToString(prop.Properties["Drive7WWPN"].Value);
                returnNPOutput.Drive7LUN = Convert.ToString(prop.Properties["Drive7LUN"].Value);
                // ReturnCode is read as int and then cast to uint. In the default unchecked
                // context a code of -1 therefore becomes 4294967295 in ReturnValue.
                int code = Convert.ToInt32(prop.Properties["ReturnCode"].Value);
                returnNPOutput.ReturnValue = (uint)code;
                returnNPOutput.ResultMessage = Convert.ToString(prop.Properties["ResultMessage"].Value);
                returnNPOutput.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(returnNPOutput);
            }
        }

        /// <summary>
        /// Handles the CIM parameter set. It first checks that the session and handle arrays line
        /// up. Then, for each index i, it finds on CimSession[i] the instance whose HostHandle and
        /// PhyPortHandle equal the i-th pair and invokes the method there. A pair with no matching
        /// instance raises a terminating error, but results already written for earlier pairs stay
        /// in the pipeline.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                String errorString = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errorString, this);
                ThrowTerminatingError(errorRecord);
            }
            // Reached only after the first check passed, so all three arrays must share one length
            // here.
            if (hostHandle.Count() != CimSession.Count())
            {
                String errorString = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errorString, this);
                ThrowTerminatingError(errorRecord);
            }
            for (UInt16 i = 0; i < hostHandle.Count(); i++)
            {
                // Every instance of the class is enumerated and then filtered on the client side,
                // so the cost grows with the number of ports the session exposes.
                IEnumerable<CimInstance> getInstance = CimSession[i].EnumerateInstances("root\\qlgcfc", className);
                CimInstance getCimInstance = null;
                foreach (CimInstance cimInstance in getInstance)
                {
                    // Convert.ToUInt32 and Convert.ToUInt64 accept any convertible property type,
                    // unlike the direct casts in the local route.
                    uint hhdl32 = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);
                    ulong phdl = Convert.ToUInt64(cimInstance.CimInstanceProperties["PhyPortHandle"].Value);
                    if (hhdl32 == HostHandle[i] && phdl == PhyPortHandle[i])
                    {
                        getCimInstance = cimInstance;
                        // The first matching instance is used and later ones are not examined.
                        break;
                    }
                }
                CimMethodParametersCollection parameters = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");
                if (getCimInstance != null)
                {
                    // The method runs on the same session that found the instance, so index i ties
                    // session, instance and result together.
                    CimMethodResult result = CimSession[i].InvokeMethod("root\\qlgcfc", getCimInstance, operationName, parameters);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexPortUEFIBootConfig bootConfig = new QuavatraMiviBexPortUEFIBootConfig();
                    bootConfig.AdapterDriver = Convert.ToString(result.OutParameters["AdapterDriver"].Value);
                    bootConfig.SelectiveLogin = Convert.ToString(result.OutParameters["SelectiveLogin"].Value);
                    bootConfig.SelectiveLUNLogin = Convert.ToString(result.OutParameters["SelectiveLUNLogin"].Value);
                    bootConfig.WorldLogin = Convert.ToString(result.OutParameters["WorldLogin"].Value);
                    bootConfig.FabricAssignBootLun = Convert.ToString(result.OutParameters["FabricAssignBootLun"].Value);
                    bootConfig.Drive0WWPN = Convert.ToString(result.OutParameters["Drive0WWPN"].Value);
                    bootConfig.Drive0LUN = Convert.ToString(result.OutParameters["Drive0LUN"].Value);
                    bootConfig.Drive1WWPN = Convert.ToString(result.OutParameters["Drive1WWPN"].Value);
                    bootConfig.Drive1LUN = Convert.ToString(result.OutParameters["Drive1LUN"].Value);
                    bootConfig.Drive2WWPN = Convert.ToString(result.OutParameters["Drive2WWPN"].Value);
                    bootConfig.Drive2LUN = Convert.ToString(result.OutParameters["Drive2LUN"].Value);
                    bootConfig.Drive3WWPN = Convert.ToString(result.OutParameters["Drive3WWPN"].Value);
                    bootConfig.Drive3LUN = Convert.ToString(result.OutParameters["Drive3LUN"].Value);
                    bootConfig.Drive4WWPN = Convert.ToString(result.OutParameters["Drive4WWPN"].Value);
                    bootConfig.Drive4LUN = Convert.ToString(result.OutParameters["Drive4LUN"].Value);
                    bootConfig.Drive5WWPN = Convert.ToString(result.OutParameters["Drive5WWPN"].Value);
                    bootConfig.Drive5LUN = Convert.ToString(result.OutParameters["Drive5LUN"].Value);
                    bootConfig.Drive6WWPN = Convert.ToString(result.OutParameters["Drive6WWPN"].Value);
                    bootConfig.Drive6LUN = Convert.ToString(result.OutParameters["Drive6LUN"].Value);
                    bootConfig.Drive7WWPN = Convert.ToString(result.OutParameters["Drive7WWPN"].Value);
                    bootConfig.Drive7LUN = Convert.ToString(result.OutParameters["Drive7LUN"].Value);
                    // ReturnValue comes from the method's own return value, while ResultMessage
                    // comes from the out parameters.
                    bootConfig.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    bootConfig.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    // The session's ComputerName is copied onto the result so outputs from
                    // different sessions can be told apart.
                    bootConfig.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(bootConfig);
                }
                else
                {
                    // Builds the key text shown in the error. For HostHandle 1 and PhyPortHandle
                    // 10 it reads ((HostHandle LIKE '1')) AND ((PhyPortHandle LIKE '10')).
                    String objectKeys = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                    ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), objectKeys, this);
                    ThrowTerminatingError(errorRecord);
                }
            }
        }

        /// <summary>
        /// Handles one handle pair when neither CimSession nor ComputerName was given, using a
        /// session opened to localhost. i indexes both handle arrays, which the caller has already
        /// checked to be the same length.
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 i)
        {
            // This creates a new session for each handle pair, so piped input opens one
            // local session per pair per record.
            CimSession cimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> getInstance = cimSession.EnumerateInstances("root\\qlgcfc", className);
            CimInstance getCimInstance = null;
            foreach (CimInstance cimInstance in getInstance)
            {
                // These are direct unboxing casts, so the property values must be boxed exactly as
                // uint and ulong. Any other stored type throws InvalidCastException instead of
                // being converted.
                uint hhdl32 = (uint)cimInstance.CimInstanceProperties["HostHandle"].Value;
                ulong phdl = (ulong)cimInstance.CimInstanceProperties["PhyPortHandle"].Value;
                // Only the i-th handle pair is matched on each call.
                // There is no break, so if several instances match, the last one wins.
                if (hhdl32 == HostHandle[i] && phdl == PhyPortHandle[i])
                {
                    getCimInstance = cimInstance;
                }
            }
            CimMethodParametersCollection parameters = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");
            if (getCimInstance != null)
            {
                CimMethodResult result = cimSession.InvokeMethod("root\\qlgcfc", getCimInstance, operationName, parameters);
                WriteVerbose("Done Invoke Method");
                // The local output type has no PSComputerName field, because all its results come
                // from localhost.
                QuavatraMiviBexPortUEFIBootConfigLocal bootConfig = new QuavatraMiviBexPortUEFIBootConfigLocal();
                bootConfig.AdapterDriver = Convert.ToString(result.OutParameters["AdapterDriver"].Value);
                bootConfig.SelectiveLogin = Convert.ToString(result.OutParameters["SelectiveLogin"].Value);
                bootConfig.SelectiveLUNLogin = Convert.ToString(result.OutParameters["SelectiveLUNLogin"].Value);
                bootConfig.WorldLogin = Convert.ToString(result.OutParameters["WorldLogin"].Value);
                bootConfig.FabricAssignBootLun = Convert.ToString(result.OutParameters["FabricAssignBootLun"].Value);
                bootConfig.Drive0WWPN = Convert.ToString(result.OutParameters["Drive0WWPN"].Value);
                bootConfig.Drive0LUN = Convert.ToString(result.OutParameters["Drive0LUN"].Value);
                bootConfig.Drive1WWPN = Convert.ToString(result.OutParameters["Drive1WWPN"].Value);
                bootConfig.Drive1LUN = Convert.ToString(result.OutParameters["Drive1LUN"].Value);
                bootConfig.Drive2WWPN = Convert.ToString(result.OutParameters["Drive2WWPN"].Value);
                bootConfig.Drive2LUN = Convert.ToString(result.OutParameters["Drive2LUN"].Value);
                bootConfig.Drive3WWPN = Convert.ToString(result.OutParameters["Drive3WWPN"].Value);
                bootConfig.Drive3LUN = Convert.ToString(result.OutParameters["Drive3LUN"].Value);
                bootConfig.Drive4WWPN = Convert.ToString(result.OutParameters["Drive4WWPN"].Value);
                bootConfig.Drive4LUN = Convert.ToString(result.OutParameters["Drive4LUN"].Value);
                bootConfig.Drive5WWPN = Convert.ToString(result.OutParameters["Drive5WWPN"].Value);
                bootConfig.Drive5LUN = Convert.ToString(result.OutParameters["Drive5LUN"].Value);
                bootConfig.Drive6WWPN = Convert.ToString(result.OutParameters["Drive6WWPN"].Value);
                bootConfig.Drive6LUN = Convert.ToString(result.OutParameters["Drive6LUN"].Value);
                bootConfig.Drive7WWPN = Convert.ToString(result.OutParameters["Drive7WWPN"].Value);
                bootConfig.Drive7LUN = Convert.ToString(result.OutParameters["Drive7LUN"].Value);
                bootConfig.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                // As on the remote route, ReturnValue is the CIM method's return value.
                bootConfig.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                WriteObject(bootConfig);
            }
            else
            {
                String objectKeys = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                // The error names localhost as the computer because this route uses no other.
                ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", objectKeys, this);
                ThrowTerminatingError(errorRecord);
            }
            // Releases the session opened at the top of this method, so each call opens and
            // releases its own session.
            cimSession.Close();
            cimSession.Dispose();
        }

        /// <summary>
        /// Chooses the route for each pipeline record. If CimSession is set, the supplied sessions
        /// are used. Otherwise, if ComputerName is set, REST is used with Credential. Otherwise
        /// each handle pair is read over a new local session. Each route runs its count checks
        /// before its first call, so a length mismatch produces no output.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Even though Credential is mandatory in the REST parameter set, this
                        // check still raises a terminating error if it is null here.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord errorRecord = Utils.TerminateExceptionParamertNotFound(className, "Credential", this);
                            ThrowTerminatingError(errorRecord);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        if (hostHandle.Count() != phyPortHandle.Count())
                        {
                            String errorString = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errorString, this);
                            ThrowTerminatingError(errorRecord);
                        }
                        // Reached only after the handle counts matched, so this enforces one
                        // computer per handle pair.
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            String errorString = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errorString, this);
                            ThrowTerminatingError(errorRecord);
                        }
                        for (UInt16 i = 0; i < ComputerName.Count(); i++)
                        {
                            // Each computer is validated, and its handles are verified, just
                            // before it is queried. An invalid entry at index 2 therefore stops
                            // the cmdlet after indexes 0 and 1 have already written their results.
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(errorRecord);
                            }
                            // The verify call runs first, so a handle pair the server does not
                            // know raises the no-object-found error before any config request is
                            // sent.
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]))
                            {
                                String objectKeys = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                                ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), objectKeys, this);
                                ThrowTerminatingError(errorRecord);
                            }
                            // Same query shape as the verify call, but against uefibootconfig. For
                            // HostHandle 3 and PhyPortHandle 7 it is
                            // uefibootconfig?HostHandle=3&PhyPortHandle=7.
                            String path = "uefibootconfig" + "?" +
                                                "HostHandle" + "=" + hostHandle[i].ToString() +
                                                "&" +
                                                "PhyPortHandle" + "=" + phyPortHandle[i].ToString();
                            WriteDebug(path.ToString());
                            Collection<PSObject> outputREST = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcport", path, "Get");
                            // A null response writes nothing for this pair, and the loop moves on
                            // to the next computer.
                            if (outputREST != null)
                            {
                                ParseRESTOutput(outputREST, ComputerName[i]);
                            }
                        }
                    }
                    else
                    {
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            String errorString = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errorString, this);
                            ThrowTerminatingError(errorRecord);
                        }
                        // Each pair gets its own call and its own local session.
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
            catch (CimException ex)
            {
                // Only CimException is caught, and it becomes a non-terminating error with the
                // class name as target. Because the loops sit inside the try, it also skips the
                // remaining pairs of the current record. Terminating errors raised above are not
                // CimExceptions and pass through.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }

    /// <summary>
    /// Output of the remote CIM and REST routes. It holds string copies of the adapter, login and
    /// drive settings, the numeric return code, the result message and the name of the computer
    /// that answered.
    /// </summary>
    internal class QuavatraMiviBexPortUEFIBootConfig
    {
        public string AdapterDriver;
        public string SelectiveLogin;
        public string SelectiveLUNLogin;
        public string WorldLogin;
        public string FabricAssignBootLun;
        /// <summary>
        /// Drive0 through Drive7 each hold a WWPN and LUN pair, copied as strings from the source
        /// fields of the same name.
        /// </summary>
        public string Drive0WWPN;
        public string Drive0LUN;
        public string Drive1WWPN;
        public string Drive1LUN;
        public string Drive2WWPN;
        public string Drive2LUN;
        public string Drive3WWPN;
        public string Drive3LUN;
        public string Drive4WWPN;
        public string Drive4LUN;
        public string Drive5WWPN;
        public string Drive5LUN;
        public string Drive6WWPN;
        public string Drive6LUN;
        public string Drive7WWPN;
        public string Drive7LUN;
        public string ResultMessage;
        /// <summary>
        /// On the CIM route this is the method's return value. On the REST route it is ReturnCode
        /// cast from int.
        /// </summary>
        public uint ReturnValue;
        public string PSComputerName;
    }

    /// <summary>
    /// Output of the local route. It matches the other output class field for field, except that it
    /// has no PSComputerName.
    /// </summary>
    internal class QuavatraMiviBexPortUEFIBootConfigLocal
    {
        public string AdapterDriver;
        public string SelectiveLogin;
        public string SelectiveLUNLogin;
        public string WorldLogin;
        public string FabricAssignBootLun;
        public string Drive0WWPN;
        public string Drive0LUN;
        public string Drive1WWPN;
        public string Drive1LUN;
        public string Drive2WWPN;
        public string Drive2LUN;
        public string Drive3WWPN;
        public string Drive3LUN;
        public string Drive4WWPN;
        public string Drive4LUN;
        public string Drive5WWPN;
        public string Drive5LUN;
        public string Drive6WWPN;
        public string Drive6LUN;
        public string Drive7WWPN;
        public string Drive7LUN;
        public string ResultMessage;
        public uint ReturnValue;
    }
}
