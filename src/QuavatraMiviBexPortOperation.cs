/*
 * Saves the NVMe boot configuration of adapter ports to named XML files, taking one of three
 * routes for each pipeline record: CIM sessions the caller passes in, REST calls to hosts given by
 * address, or a new local CIM session. HostHandle, PhyPortHandle and NVMeConfigXMLFile are
 * parallel arrays, and on the remote routes CimSession or ComputerName joins them, so index i
 * across all of them names one port and one file. Their counts are checked before any call is
 * made. Each route first finds the port, either by matching both handles on enumerated CIM
 * instances or through the REST verifyhandles endpoint, then invokes the save operation and writes
 * one result object per port. Two flat classes also hold an NVMe boot configuration with eight
 * storage target slots.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Linq;
using Microsoft.Management.Infrastructure;

namespace GarsaRel
{
    /// <summary>
    /// Flat record of one port's NVMe boot settings, all stored as strings. It holds the adapter
    /// and login options and the host NQN and ID, then eight storage target slots numbered 0 to 7,
    /// then the operation status and the computer the record came from.
    /// </summary>
    public class QuavatraMiviBexPortNVMeBootConfig
    {
        public String AdapterDriver;
        public String SelectiveLogin;
        public String SelectiveLUNLogin;
        public String WorldLogin;
        public String FabricAssignBootLUN;
        public String FCNVMe;
        public String HostNQN;
        public String HostID;
        /// <summary>
        /// Each slot repeats the same six fields: a target name, WWNN, WWPN, NQN, controller ID and
        /// namespace ID. Every String field stays null until it is assigned.
        /// </summary>
        public String Storage0;
        public String Storage0WWNN;
        public String Storage0WWPN;
        public String Storage0NQN;
        public String Storage0ControllerID;
        public String Storage0NamespaceID;
        public String Storage1;
        public String Storage1WWNN;
        public String Storage1WWPN;
        public String Storage1NQN;
        public String Storage1ControllerID;
        public String Storage1NamespaceID;
        public String Storage2;
        public String Storage2WWNN;
        public String Storage2WWPN;
        public String Storage2NQN;
        public String Storage2ControllerID;
        public String Storage2NamespaceID;
        public String Storage3;
        public String Storage3WWNN;
        public String Storage3WWPN;
        public String Storage3NQN;
        public String Storage3ControllerID;
        public String Storage3NamespaceID;
        public String Storage4;
        public String Storage4WWNN;
        public String Storage4WWPN;
        public String Storage4NQN;
        public String Storage4ControllerID;
        public String Storage4NamespaceID;
        public String Storage5;
        public String Storage5WWNN;
        public String Storage5WWPN;
        public String Storage5NQN;
        public String Storage5ControllerID;
        public String Storage5NamespaceID;
        public String Storage6;
        public String Storage6WWNN;
        public String Storage6WWPN;
        public String Storage6NQN;
        public String Storage6ControllerID;
        public String Storage6NamespaceID;
        public String Storage7;
        public String Storage7WWNN;
        public String Storage7WWPN;
        public String Storage7NQN;
        public String Storage7ControllerID;
        public String Storage7NamespaceID;
        public String ResultMessage;
        /// <summary>
        /// ReturnValue and ResultMessage hold the status of whatever operation filled the record.
        /// </summary>
        public UInt32 ReturnValue;
        /// <summary>
        /// The computer name is the only field that QuavatraMiviBexPortNVMeBootConfigLocal does not
        /// have.
        /// </summary>
        public String PSComputerName;
    }

    /// <summary>
    /// Has the same fields as QuavatraMiviBexPortNVMeBootConfig except PSComputerName.
    /// </summary>
    public class QuavatraMiviBexPortNVMeBootConfigLocal
    {
        public String AdapterDriver;
        public String SelectiveLogin;
        public String SelectiveLUNLogin;
        public String WorldLogin;
        public String FabricAssignBootLUN;
        public String FCNVMe;
        public String HostNQN;
        public String HostID;
        public String Storage0;
        public String Storage0WWNN;
        public String Storage0WWPN;
        public String Storage0NQN;
        public String Storage0ControllerID;
        public String Storage0NamespaceID;
        public String Storage1;
        public String Storage1WWNN;
        public String Storage1WWPN;
        public String Storage1NQN;
        public String Storage1ControllerID;
        public String Storage1NamespaceID;
        public String Storage2;
        public String Storage2WWNN;
        public String Storage2WWPN;
        public String Storage2NQN;
        public String Storage2ControllerID;
        public String Storage2NamespaceID;
        public String Storage3;
        public String Storage3WWNN;
        public String Storage3WWPN;
        public String Storage3NQN;
        public String Storage3ControllerID;
        public String Storage3NamespaceID;
        public String Storage4;
        public String Storage4WWNN;
        public String Storage4WWPN;
        public String Storage4NQN;
        public String Storage4ControllerID;
        public String Storage4NamespaceID;
        public String Storage5;
        public String Storage5WWNN;
        public String Storage5WWPN;
        public String Storage5NQN;
        public String Storage5ControllerID;
        public String Storage5NamespaceID;
        public String Storage6;
        public String Storage6WWNN;
        public String Storage6WWPN;
        public String Storage6NQN;
        public String Storage6ControllerID;
        public String Storage6NamespaceID;
        public String Storage7;
        public String Storage7WWNN;
        public String Storage7WWPN;
        public String Storage7NQN;
        public String Storage7ControllerID;
        public String Storage7NamespaceID;
        public String ResultMessage;
        public UInt32 ReturnValue;
    }

    /// <summary>
    /// CIM is the default parameter set. A call that names neither CimSession nor ComputerName
    /// therefore binds to it with CimSession null, and ProcessRecord treats that as a request for
    /// the local machine. Credential is mandatory only in the REST set, so supplying ComputerName
    /// also requires a credential.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsData.Save, "MRVLFCNVMeBootConfigToXMLFile")]
    [OutputType(typeof(QuavatraMiviBexPortOperation))]
    public class QuavatraMiviBexCmdletPortSaveNVMeBootConfigToXMLFile : PSCmdlet
    {
        /// <summary>
        /// Backing field for the parameter. HostHandle[i] pairs with PhyPortHandle[i] and
        /// NVMeConfigXMLFile[i] to name one port and its output file.
        /// </summary>
        private UInt32[] hostHandle;
        [Parameter(Position = 0, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public UInt32[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }

        /// <summary>
        /// This 64-bit handle matches a port only together with the host handle at the same index.
        /// </summary>
        private UInt64[] phyPortHandle;
        [Parameter(Position = 1, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public UInt64[] PhyPortHandle
        {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }

        /// <summary>
        /// When given, session i serves index i, so this array must be as long as HostHandle.
        /// </summary>
        private CimSession[] cimSession;
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }


        /// <summary>
        /// REST route only. Each entry must pass Utils.ValidateIPAddress and is paired by index
        /// with the handles and the file name.
        /// </summary>
        private String[] computerName;
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public String[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }

        /// <summary>
        /// The same credential is sent with every REST request, both the handle check and the save.
        /// </summary>
        private PSCredential credential;
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [Credential]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }

        /// <summary>
        /// The file name goes unchanged into the CIM method parameter or onto the end of the REST
        /// query.
        /// </summary>
        private string[] nvmeConfigXMLFile;
        [Parameter(Position = 5, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] NVMeConfigXMLFile
        {
            get { return nvmeConfigXMLFile; }
            set { nvmeConfigXMLFile = value; }
        }

        /// <summary>
        /// CIM class enumerated in namespace root\qlgcfc to find the port; it is also passed to the
        /// error helpers.
        /// </summary>
        String className = "MiviBexFC_Port_NVMEBootConfig";
        /// <summary>
        /// Method invoked on the matched CIM instance.
        /// </summary>
        String operationName = "SaveNVMEBootConfig";
        /// <summary>
        /// Asks the REST server whether a port with these two handles exists, using a GET on the
        /// fcport resource. Returns true as soon as any returned object has ReturnCode 0. A null
        /// reply, or a reply with no zero code, yields false, which the caller turns into a
        /// terminating error.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(String ComputerName, UInt32 hhdl, UInt64 phdl)
        {
            bool handlesFound = false;
            // For example, hhdl 3 and phdl 17 give "verifyhandles?HostHandle=3&PhyPortHandle=17".
            String uri = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
            WriteDebug(uri.ToString());
            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", uri, "Get");
            if (output != null)
            {
                foreach (PSObject instance in output)
                {
                    int rc = Convert.ToInt32(instance.Properties["ReturnCode"].Value);
                    if (rc == 0)
                    {
                        handlesFound = true;
                        break;
                    }
                }
            }
            return handlesFound;
        }
        /// <summary>
        /// Turns each object returned by the REST save call into one result object. The target
        /// address is taken from the caller's argument, not from the reply.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, String ComputerName)
        {
            foreach (PSObject instance in output)
            {
                WriteDebug(instance.ToString());
                QuavatraMiviBexPortOperation objResult = new QuavatraMiviBexPortOperation();
                int rc = Convert.ToInt32(instance.Properties["ReturnCode"].Value);
                // In the default unchecked context a negative code wraps, so -1 becomes
                // 4294967295.
                objResult.ReturnValue = (UInt32)rc;
                objResult.ResultMessage = Convert.ToString(instance.Properties["ResultMessage"].Value);
                objResult.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(objResult);
            }
        }

        /// <summary>
        /// Route for caller-supplied CIM sessions. All four arrays must have the same length. For
        /// each index it enumerates the class on session i and takes the first instance whose
        /// HostHandle and PhyPortHandle both equal the requested pair. It then invokes the save
        /// method with that index's file name and tags the result with the session's ComputerName.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            // ThrowTerminatingError throws, so a failed check ends the cmdlet before any port is
            // touched. For example, two handle pairs with one session pass the first check and
            // stop at the second.
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                String strMessage = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, strMessage, this);
                ThrowTerminatingError(err);
            }
            if (hostHandle.Count() != CimSession.Count())
            {
                String strMessage = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, strMessage, this);
                ThrowTerminatingError(err);
            }
            if (hostHandle.Count() != nvmeConfigXMLFile.Count())
            {
                String strMessage = "Number of 'NVMeConfigXMLFile', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, strMessage, this);
                ThrowTerminatingError(err);
            }
            for (ushort i = 0; i < hostHandle.Count(); i++)
            {
                IEnumerable<CimInstance> enumeratedResult = CimSession[i].EnumerateInstances("root\\qlgcfc", className);
                CimInstance objInstance = null;
                foreach (CimInstance inst in enumeratedResult)
                {
                    // Convert.ToUInt32 and Convert.ToUInt64 accept any convertible numeric
                    // property type, unlike the unboxing casts in ExecuteLocalCimsession.
                    UInt32 hostHdl = Convert.ToUInt32(inst.CimInstanceProperties["HostHandle"].Value);
                    UInt64 physPortHdl = Convert.ToUInt64(inst.CimInstanceProperties["PhyPortHandle"].Value);
                    if ((hostHdl == hostHandle[i]) && (physPortHdl == phyPortHandle[i]))
                    {
                        objInstance = inst;
                        break;
                    }
                }
                // The parameters are built before it is known whether a match exists, and are used
                // only if one was found.
                CimMethodParametersCollection inputParams = new CimMethodParametersCollection();
                inputParams.Add(CimMethodParameter.Create("NVMeConfigXMLFile", nvmeConfigXMLFile[i], CimFlags.Parameter));
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");
                if (objInstance != null)
                {
                    CimMethodResult result = CimSession[i].InvokeMethod("root\\qlgcfc", objInstance, operationName, inputParams);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexPortOperation objResult = new QuavatraMiviBexPortOperation();
                    // The status comes from the method's return value and the text from its
                    // ResultMessage out parameter.
                    objResult.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    objResult.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    objResult.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(objResult);
                }
                else
                {
                    // The error describes the unmatched pair, for example "((HostHandle LIKE '3'))
                    // AND ((PhyPortHandle LIKE '17'))". A missing port stops the whole run, so
                    // later indices are not processed, though results for earlier indices were
                    // already written.
                    String InstanceName = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                    ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), InstanceName, this);
                    ThrowTerminatingError(error);
                }
            }
        }
        /// <summary>
        /// Handles index i on the local machine. Each call opens a new CIM session to localhost,
        /// finds the instance for hostHandle[i] and phyPortHandle[i], and invokes the save method.
        /// It writes a QuavatraMiviBexPortOperationLocal result, on which no computer name is set.
        /// </summary>
        private void ExecuteLocalCimsession(ushort i)
        {

            CimSession cs = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> enumeratedResult = cs.EnumerateInstances("root\\qlgcfc", className);
            CimInstance objInstance = null;
            // The loop has no break, so if several instances match, the last one is used.
            foreach (CimInstance inst in enumeratedResult)
            {
                // These are unboxing casts, so the property values must be boxed UInt32 and UInt64
                // exactly. Any other type throws InvalidCastException, which the CimException
                // handler in ProcessRecord does not catch.
                UInt32 hostHdl = (UInt32)inst.CimInstanceProperties["HostHandle"].Value;
                UInt64 physPortHdl = (UInt64)inst.CimInstanceProperties["PhyPortHandle"].Value;
                if ((hostHdl == hostHandle[i]) && (physPortHdl == phyPortHandle[i]))
                {
                    objInstance = inst;
                }
            }
            CimMethodParametersCollection inputParams = new CimMethodParametersCollection();
            inputParams.Add(CimMethodParameter.Create("NVMeConfigXMLFile", nvmeConfigXMLFile[i], CimFlags.Parameter));
            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");

            if (objInstance != null)
            {
                CimMethodResult result = cs.InvokeMethod("root\\qlgcfc", objInstance, operationName, inputParams);
                WriteVerbose("Done Invoke Method");
                QuavatraMiviBexPortOperationLocal objResult = new QuavatraMiviBexPortOperationLocal();
                objResult.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                objResult.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                WriteObject(objResult);
            }
            else
            {
                // This is the same terminating error as on the remote route, with "localhost"
                // given as the computer.
                String InstanceName = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", InstanceName, this);
                ThrowTerminatingError(error);
            }
            // Reached only when the invoke returns normally; a terminating error or a CimException
            // above leaves the method before this point.
            cs.Close();
            cs.Dispose();
        }
        /// <summary>
        /// Runs once per pipeline record and picks the route. If CimSession is set it uses remote
        /// CIM. Otherwise, if ComputerName is set, it uses REST. Otherwise it uses a local CIM
        /// session for each index.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // A null credential ends the cmdlet with a parameter-not-found error
                        // before any request is sent.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord err = Utils.TerminateExceptionParamertNotFound(className, "Credential", this);
                            ThrowTerminatingError(err);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        // All count checks finish before the first network call, so a mismatch
                        // leaves every host untouched.
                        if (hostHandle.Count() != phyPortHandle.Count())
                        {
                            String strMessage = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, strMessage, this);
                            ThrowTerminatingError(err);
                        }
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            String strMessage = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, strMessage, this);
                            ThrowTerminatingError(err);
                        }

                        if (hostHandle.Count() != nvmeConfigXMLFile.Count())
                        {
                            String strMessage = "Number of 'NVMeConfigXMLFile', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, strMessage, this);
                            ThrowTerminatingError(err);
                        }

                        // Each address is handled in order: check its format, confirm the handles
                        // exist on that server, then POST the save request. A failure at any step
                        // ends the run, after earlier addresses have already saved their files.
                        for (ushort i = 0; i < ComputerName.Count(); i++)
                        {
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord err = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(err);
                            }
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]))
                            {
                                String InstanceName = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                                ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), InstanceName, this);
                                ThrowTerminatingError(error);
                            }
                            // For example, handles 3 and 17 with file boot.xml give
                            // "nvmebootconfigoperations?HostHandle=3&PhyPortHandle=17&FileName=boot.xml".
                            // The file name is appended as given.
                            String uri = "nvmebootconfigoperations?HostHandle=" + hostHandle[i].ToString() + "&PhyPortHandle=" + phyPortHandle[i].ToString() + "&FileName=" + nvmeConfigXMLFile[i];
                            WriteDebug(uri.ToString());
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcport", uri, "Post");
                            // A null reply writes nothing for this address, and the loop moves on
                            // to the next one.
                            if (output != null)
                            {
                                ParseRESTOutput(output, ComputerName[i]);
                            }
                        }
                    }
                    else
                    {
                        // The local route has no session or address array, so only the handle
                        // counts and the file count must agree.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            String strMessage = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, strMessage, this);
                            ThrowTerminatingError(err);
                        }
                        if (hostHandle.Count() != nvmeConfigXMLFile.Count())
                        {
                            String strMessage = "Number of 'NVMeConfigXMLFile', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, strMessage, this);
                            ThrowTerminatingError(err);
                        }
                        // Each index opens and closes its own localhost session inside
                        // ExecuteLocalCimsession.
                        for (ushort i = 0; i < hostHandle.Count(); i++)
                        {
                            ExecuteLocalCimsession(i);
                        }
                    }
                }
                else
                {
                    // The count checks and the per-index loop for this route are inside
                    // ExecuteRemoteCimsession.
                    ExecuteRemoteCimsession();
                }
            }
            catch (CimException ex)
            {
                // A CimException is caught per pipeline record. It is written to the error stream
                // as a non-terminating error, and the next record is still processed.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, null));
            }
        }
    }
}
