using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Management.Infrastructure;

namespace GarsaRel
{
    //Method return type: uint32ValueType:uint32HasArray:False
    //Name:Get, VerbName:Get, VerbAlias:g, NounName: MRVLFCAvailableVPorts, NounAlias:GetAVPRT, DefaultParamSetName:CIM
    //EmitClass:True
    //Head class object:instance of MiviBexFC_Port_Operations
    //lskey property uint32 HostHandle
    //lskey property uint64 PhyPortHandle
    //operationname: GetNumberOfAvailableVPort
    [Cmdlet(VerbsCommon.Get, "MRVLFCAvailableVPorts", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexGetVPort))]
    public class QuavatraMiviBexCmdletGetVPort : PSCmdlet
    {

        private string className = "MiviBexFC_Port_Operations";
        private string operationName = "GetNumberOfAvailableVPort";
        private uint[] hostHandle;
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,
                Mandatory = true)]
        [ValidateNotNull]
        public uint[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }
        private ulong[] phyPortHandle;
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,
                Mandatory = true)]
        [ValidateNotNull]
        public ulong[] PhyPortHandle
        {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }

        private CimSession[] cimSession;
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }
        private string[] computerName;
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }
        private PSCredential credential;
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,
                Mandatory = true, ParameterSetName = "REST")]
        [Credential]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }

        private bool ValidateHandlesOnRESTServer(string ComputerName, uint hhdl, ulong phdl)
        {

            bool response = false;
            // The handles go into the query string in decimal form. For example, 3 and 42 give
            // "verifyhandles?HostHandle=3&PhyPortHandle=42".
            string uriParameter = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();

            WriteDebug(uriParameter.ToString());

            // A null result counts as a failed verification, so the method returns false.
            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", uriParameter, "Get");

            if (output != null)
            {
                foreach (PSObject outputItem in output)
                {

                    // Any one item with ReturnCode 0 is enough to accept the pair. The Properties
                    // indexer returns null when ReturnCode is missing, so reading .Value on that
                    // item throws NullReferenceException.
                    if (Convert.ToInt32(outputItem.Properties["ReturnCode"].Value) == 0)
                    {
                        response = true;
                        break;
                    }
                }
            }
            return response;
        }


        /// <summary>
        /// This method executes the cmdlet against remote windows machines using CimSession. 
        /// Validates that number of HostHandle, PhyPortHandle and CimSession objects are equal in number
        /// Enumerates CIM instances of root\qlgcfc
        /// For match of HostHandle and PhyPortHandle invokes method GetNumberOfAvailableVPort using the CIM Session
        /// Writes the object set returned by CIM call to standard output
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            // Both handle arrays are paired by index, so HostHandle[i] goes with PhyPortHandle[i].
            // With unequal lengths, the loop below would index past the end of the shorter array.
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                String errMsg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                var ErrRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(ErrRecord);
            }
            //Number of HostHandle and number of CimSession arguments should be the same
            if (hostHandle.Count() != CimSession.Count())
            {
                String errMsg = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                var ErrRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(ErrRecord);
            }
            // The index is a UInt16, so it wraps at 65535. If more than 65535 handles are passed,
            // the loop never ends.
            for (UInt16 i = 0; i < hostHandle.Count(); i++)
            {
                // Instances are enumerated again for every index, so two pairs that target the
                // same session cost two enumerations.
                IEnumerable<CimInstance> cimInstanceObjects = CimSession[i].EnumerateInstances("root\\qlgcfc", className);
                /* 
                 * Select appropriate instance of MiviBexFC_Port_Operations from enumerated instance based on HostHandle, PhyPortHandle 
                 * value selected by the user.
                 * */
                CimInstance cimInstanceofclass = null;
                foreach (var cimInstance in cimInstanceObjects)
                {
                    // Convert is used here, while the local path uses a direct cast. Convert
                    // accepts any numeric CIM type for the property, but a cast throws
                    // InvalidCastException unless the boxed type is exactly UInt32 or UInt64.
                    UInt32 instHostHandle = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);
                    UInt64 instPhyPortHandle = Convert.ToUInt64(cimInstance.CimInstanceProperties["PhyPortHandle"].Value);
                    // The first instance that matches both handles wins, and the break stops the
                    // search.
                    if (instHostHandle == HostHandle[i] && instPhyPortHandle == PhyPortHandle[i])
                    {
                        cimInstanceofclass = cimInstance;
                        break;
                    }
                }

                // GetNumberOfAvailableVPort takes no input arguments, so the collection is passed
                // empty.
                CimMethodParametersCollection cimMethodParameters = 
                    new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");
                if (cimInstanceofclass != null)
                {
                    // InvokeMethod throws CimException on a failed call. ProcessRecord catches it,
                    // so the pairs that come after the failure are never processed.
                    var outputInstance = CimSession[i].InvokeMethod("root\\qlgcfc", cimInstanceofclass, operationName, cimMethodParameters);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexGetVPort responseObj = new QuavatraMiviBexGetVPort();
                    responseObj.ReturnValue = Convert.ToUInt32(outputInstance.ReturnValue.Value);
                    responseObj.ResultMessage = Convert.ToString(outputInstance.OutParameters["ResultMessage"].Value);
                    responseObj.NoOfAvailableVport = Convert.ToUInt32(outputInstance.OutParameters["NoOfAvailableVport"].Value);
                    // This class carries PSComputerName so that results from several sessions can
                    // be told apart. The local path uses a type that has no such field.
                    responseObj.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(responseObj);
                }
                else
                {
                    // This text has the form of a CIM query filter. It is only used to describe
                    // the missing instance in the error record.
                    string error = "((HostHandle LIKE '" + hostHandle[i].ToString()
                                + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";

                    var ErrRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), error, this);
                    // The terminating error stops the whole cmdlet. Pairs already handled keep
                    // their output, and later pairs are not run.
                    ThrowTerminatingError(ErrRecord);
                }

            }
        }

        /// <summary>
        /// This method executes the cmdlet against local machine instead of cimsession. 
        /// Creates CimSession of localhost
        /// Enumerates CIM instances of root\qlgcfc
        /// For match of HostHandle and PhyPortHandle invokes method GetNumberOfAvailableVPort using the CIM Session
        /// Writes the object returned by CIM call to standard output
        /// Closes the CIM sessiion
        ///</summary>
        private void ExecuteLocalCimsession(UInt16 i)
        {
            // A local session is opened here and closed below. A terminating error or an exception
            // from the calls in between skips the close.
            CimSession cimsession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> cimInstanceObjects = cimsession.EnumerateInstances("root\\qlgcfc", className);
            CimInstance cimInstanceofclass = null;

            // Unlike the remote path, this loop has no break, so the last matching instance wins.
            foreach (var cimInstance in cimInstanceObjects)
            {
                // A direct unboxing cast throws if the provider returns the property with another
                // numeric type.
                UInt32 instHostHandle = (UInt32)cimInstance.CimInstanceProperties["HostHandle"].Value;
                UInt64 instPhyPortHandle = (UInt64)cimInstance.CimInstanceProperties["PhyPortHandle"].Value;
                /* 
                 * Select appropriate instance of MiviBexFC_Port_Operations from enumerated instance based on HostHandle, PhyPortHandle 
                 * value selected by the user.
                 * */
                if (instHostHandle == HostHandle[i] && instPhyPortHandle == PhyPortHandle[i])
                {
                    cimInstanceofclass = cimInstance;
                }
            }
            CimMethodParametersCollection cimMethodParameters =
                new CimMethodParametersCollection();

            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");

            /* 
             * if match found for instance values given by user then invoke method on the instance 
             * with given parameters
            */
            if (cimInstanceofclass != null)
            {
                var outputInstance = cimsession.InvokeMethod("root\\qlgcfc", cimInstanceofclass, operationName, cimMethodParameters);
                WriteVerbose("Done Invoke Method");
                QuavatraMiviBexGetVPortLocal responseObj = new QuavatraMiviBexGetVPortLocal();
                responseObj.ReturnValue = Convert.ToUInt32(outputInstance.ReturnValue.Value);
                responseObj.NoOfAvailableVport = Convert.ToUInt32(outputInstance.OutParameters["NoOfAvailableVport"].Value);
                responseObj.ResultMessage = Convert.ToString(outputInstance.OutParameters["ResultMessage"].Value);

                WriteObject(responseObj);
            }
            else
            {
                string error = "((HostHandle LIKE '" + hostHandle[i].ToString()
                                + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                var ErrRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", error, this);
                ThrowTerminatingError(ErrRecord);
            }
            // This is reached only on success, because ThrowTerminatingError above leaves the
            // method before it.
            cimsession.Close();
            cimsession.Dispose();
        }

        /// <summary>
        /// This method ProcessRecord method of the base PSCmdlet class.
        /// This method executes the cmdlet. 
        /// Uses the given CimSession objects, the REST server on the given ComputerName
        /// or the local machine to get the number of available virtual ports.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                // The path is chosen by the parameter bound. A CimSession means remote CIM, a
                // ComputerName means REST, and with neither the cmdlet runs on the local machine.
                if (CimSession == null)
                {
                    if (ComputerName != null) { /* Additional Processing For REST */
                        // Credential is mandatory in the REST parameter set. This check guards the
                        // case where the value is still null when this line is reached.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            var ErrRecord = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(ErrRecord);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        //Number of HostHandle and number of PhyPortHandle arguments should be the same
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            String errMsg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            var ErrRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(ErrRecord);
                        }
                        //Number of HostHandle and number of ComputerName arguments should be the same
                        if (hostHandle.Count() != ComputerName.Count()) //ComputerName is array of ipaddress
                        {
                            String errMsg = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            var ErrRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(ErrRecord);
                        }


                        for (UInt16 i = 0; i < ComputerName.Count(); i++)
                        {
                            // Only IP addresses are accepted here, so host names fail validation.
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                var ErrRecord = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_Operations", "ComputerName", this);
                                ThrowTerminatingError(ErrRecord);
                            }

                            // The handles are checked on the server first, so unknown handles give
                            // the same "no object found" error as the CIM paths.
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]))
                            {
                                string error = "((HostHandle LIKE '" + hostHandle[i].ToString()
                                                + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";

                                var ErrRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), error, this);
                                ThrowTerminatingError(ErrRecord);
                            }

                            // On REST hosts no query is made. A fixed result of zero ports with
                            // return code 0 is written once the handles are verified.
                            QuavatraMiviBexGetVPortLocal responseObj = new QuavatraMiviBexGetVPortLocal();
                            responseObj.ReturnValue = 0;
                            responseObj.NoOfAvailableVport = 0;
                            responseObj.ResultMessage = "Feature not applicable on ESXi !!";
                            WriteObject(responseObj);

                        }
                    }
                    else
                    {
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            String errMsg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            var ErrRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(ErrRecord);
                        }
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
            catch (Microsoft.Management.Infrastructure.CimException e)
            {
                // CIM failures are written to the PowerShell error stream, so the cmdlet ends
                // with an error record and $? is false.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, null));
            }
        }
    }

    /// <summary>
    /// This is the result for the remote CIM path. It carries PSComputerName so that output from
    /// several sessions can be told apart.
    /// </summary>
    public class QuavatraMiviBexGetVPort
    {
        public UInt32 NoOfAvailableVport;
        public string ResultMessage;
        public UInt32 ReturnValue;
        public string PSComputerName;
    }

    /// <summary>
    /// This is the result for the local path and the REST path, so it has no computer name.
    /// </summary>
    public class QuavatraMiviBexGetVPortLocal
    {
        public UInt32 NoOfAvailableVport;
        public string ResultMessage;
        public UInt32 ReturnValue;
    }

    //Method return type: uint32ValueType:uint32HasArray:False
    //Name:Enable, VerbName:Enable, VerbAlias:, NounName: MRVLFCDPort, NounAlias:, DefaultParamSetName:CIM
    //EmitClass:True
    //Head class object:instance of MiviBexFC_DPort_DiagTest
    //property uint32 HostHandle
    //property uint64 PhyPortHandle
    //operationname: EnableDPort
    [Cmdlet(VerbsLifecycle.Enable, "MRVLFCDPort", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexEnableDPort))]
    public class QuavatraMiviBexCmdletEnableDPort : PSCmdlet
    {

        private string className = "MiviBexFC_DPort_DiagTest";
        private string operationName = "EnableDPort";
        private uint[] hostHandle;
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,
                Mandatory = true)]
        [ValidateNotNull]
        public uint[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }
        private ulong[] phyPortHandle;
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,
                Mandatory = true)]
        [ValidateNotNull]
        public ulong[] PhyPortHandle
        {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }

        private CimSession[] cimSession;
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }
        private string[] computerName;
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }
        private PSCredential credential;
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,
                Mandatory = true, ParameterSetName = "REST")]
        [Credential]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }

        private bool ValidateHandlesOnRESTServer(string ComputerName, uint hhdl, ulong phdl)
        {

            bool response = false;
            string uriParameter = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();

            WriteDebug(uriParameter.ToString());

            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", uriParameter, "Get");

            if (output != null)
            {
                foreach (PSObject outputItem in output)
                {

                    if (Convert.ToInt32(outputItem.Properties["ReturnCode"].Value) == 0)
                    {
                        response = true;
                        break;
                    }
                }
            }
            return response;
        }


        /// <summary>
        /// One result object is written for each item the REST call returns, tagged with the target
        /// address.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            foreach (var outputItem in output)
            {
                WriteDebug(outputItem.ToString());
                QuavatraMiviBexEnableDPort responseObj = new QuavatraMiviBexEnableDPort();
                int ReturnCode = Convert.ToInt32(outputItem.Properties["ReturnCode"].Value);
                // The cast reinterprets the bits, so a negative code such as -1 becomes
                // 4294967295.
                responseObj.ReturnValue = (uint)ReturnCode;
                responseObj.ResultMessage = Convert.ToString(outputItem.Properties["ResultMessage"].Value);
                responseObj.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(responseObj);
            }

        }

        /// <summary>
        /// This method executes the cmdlet against remote windows machines using CimSession. 
        /// Validates that number of HostHandle, PhyPortHandle and CimSession objects are equal in number
        /// Enumerates CIM instances of root\qlgcfc
        /// For match of HostHandle and PhyPortHandle invokes method EnableDPort using the CIM Session
        /// Writes the object set returned by CIM call to standard output
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            // Both handle arrays are paired by index, so their lengths must match before indexing.
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                String errMsg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                var ErrRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(ErrRecord);
            }
            //Number of HostHandle and number of CimSession arguments should be the same
            if (hostHandle.Count() != CimSession.Count())
            {
                String errMsg = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                var ErrRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(ErrRecord);
            }
            // The index is a UInt16 and wraps after 65535. Each index uses its own session.
            for (UInt16 i = 0; i < hostHandle.Count(); i++)
            {
                IEnumerable<CimInstance> cimInstanceObjects = CimSession[i].EnumerateInstances("root\\qlgcfc", className);
                /* 
                 * Select appropriate instance of MiviBexFC_DPort_DiagTest from enumerated instance based on HostHandle, PhyPortHandle 
                 * value selected by the user.
                 * */
                CimInstance cimInstanceofclass = null;
                foreach (var cimInstance in cimInstanceObjects)
                {
                    UInt32 instHostHandle = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);
                    UInt64 instPhyPortHandle = Convert.ToUInt64(cimInstance.CimInstanceProperties["PhyPortHandle"].Value);
                    if (instHostHandle == HostHandle[i] && instPhyPortHandle == PhyPortHandle[i])
                    {
                        cimInstanceofclass = cimInstance;
                        break;
                    }
                }

                // EnableDPort is invoked with no input arguments.
                CimMethodParametersCollection cimMethodParameters = 
                    new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");
                if (cimInstanceofclass != null)
                {
                    // This call changes the state of the port. Pairs handled earlier stay enabled
                    // even if a later pair fails.
                    var outputInstance = CimSession[i].InvokeMethod("root\\qlgcfc", cimInstanceofclass, operationName, cimMethodParameters);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexEnableDPort responseObj = new QuavatraMiviBexEnableDPort();
                    responseObj.ReturnValue = Convert.ToUInt32(outputInstance.ReturnValue.Value);
                    responseObj.ResultMessage = Convert.ToString(outputInstance.OutParameters["ResultMessage"].Value);
                    responseObj.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(responseObj);
                }
                else
                {
                    string error = "((HostHandle LIKE '" + hostHandle[i].ToString()
                                + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";

                    var ErrRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), error, this);
                    ThrowTerminatingError(ErrRecord);
                }

            }
        }

        /// <summary>
        /// This method executes the cmdlet against local machine instead of cimsession. 
        /// Creates CimSession of localhost
        /// Enumerates CIM instances of root\qlgcfc
        /// For match of HostHandle and PhyPortHandle invokes method EnableDPort using the CIM Session
        /// Writes the object returned by CIM call to standard output
        /// Closes the CIM sessiion
        ///</summary>
        private void ExecuteLocalCimsession(UInt16 i)
        {
            CimSession cimsession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> cimInstanceObjects = cimsession.EnumerateInstances("root\\qlgcfc", className);
            CimInstance cimInstanceofclass = null;

            // There is no break here, so the last matching instance is used.
            foreach (var cimInstance in cimInstanceObjects)
            {
                UInt32 instHostHandle = (UInt32)cimInstance.CimInstanceProperties["HostHandle"].Value;
                UInt64 instPhyPortHandle = (UInt64)cimInstance.CimInstanceProperties["PhyPortHandle"].Value;
                /* 
                 * Select appropriate instance of MiviBexFC_DPort_DiagTest from enumerated instance based on HostHandle, PhyPortHandle 
                 * value selected by the user.
                 * */
                if (instHostHandle == HostHandle[i] && instPhyPortHandle == PhyPortHandle[i])
                {
                    cimInstanceofclass = cimInstance;
                }
            }
            CimMethodParametersCollection cimMethodParameters =
                new CimMethodParametersCollection();

            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");

            /* 
             * if match found for instance values given by user then invoke method on the instance 
             * with given parameters
            */
            if (cimInstanceofclass != null)
            {
                var outputInstance = cimsession.InvokeMethod("root\\qlgcfc", cimInstanceofclass, operationName, cimMethodParameters);
                WriteVerbose("Done Invoke Method");
                QuavatraMiviBexEnableDPortLocal responseObj = new QuavatraMiviBexEnableDPortLocal();
                responseObj.ReturnValue = Convert.ToUInt32(outputInstance.ReturnValue.Value);
                responseObj.ResultMessage = Convert.ToString(outputInstance.OutParameters["ResultMessage"].Value);

                WriteObject(responseObj);
            }
            else
            {
                string error = "((HostHandle LIKE '" + hostHandle[i].ToString()
                                + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                var ErrRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", error, this);
                ThrowTerminatingError(ErrRecord);
            }
            // This is reached only on success, because a terminating error skips the close.
            cimsession.Close();
            cimsession.Dispose();
        }

        /// <summary>
        /// This method ProcessRecord method of the base PSCmdlet class.
        /// This method executes the cmdlet. 
        /// Uses the given CimSession objects, the REST server on the given ComputerName
        /// or the local machine to enable the D_Port.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null) { /* Additional Processing For REST */

                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            var ErrRecord = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(ErrRecord);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }

                        // This length check runs after the credential check, and before any
                        // request is sent.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            String errMsg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            var ErrRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(ErrRecord);
                        }
                        //Number of HostHandle and number of ComputerName arguments should be the same
                        if (hostHandle.Count() != ComputerName.Count()) //ComputerName is array of ipaddress
                        {
                            String errMsg = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            var ErrRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(ErrRecord);
                        }


                        for (UInt16 i = 0; i < ComputerName.Count(); i++)
                        {
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                var ErrRecord = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_Operations", "ComputerName", this);
                                ThrowTerminatingError(ErrRecord);
                            }

                            // The handles are verified before the PUT, so a request is never sent
                            // for a pair the server rejects.
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]))
                            {
                                string error = "((HostHandle LIKE '" + hostHandle[i].ToString()
                                                + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";

                                var ErrRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), error, this);
                                ThrowTerminatingError(ErrRecord);
                            }

                            // Value=1 asks the server to enable D_Port. For example, handles 3 and
                            // 42 give "dport?HostHandle=3&PhyPortHandle=42&Value=1".
                            string uriParameter = "dport?HostHandle=" + hostHandle[i].ToString() + "&PhyPortHandle=" + phyPortHandle[i].ToString() +
                                    "&Value="+ 1;

                            WriteDebug(uriParameter.ToString());

                            // When the PUT returns null, no output is written and no error is
                            // raised for this address.
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcport", uriParameter, "Put");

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
                            String errMsg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            var ErrRecord = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(ErrRecord);
                        }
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
            catch (Microsoft.Management.Infrastructure.CimException e)
            {
                // As in the other cmdlet, CIM failures are written to the error stream, and the
                // remaining pairs are skipped.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, null));
            }
        }
    }

    /// <summary>
    /// This is the result for the remote CIM path and the REST path, each tagged with the target
    /// computer.
    /// </summary>
    public class QuavatraMiviBexEnableDPort
    {
        public string ResultMessage;
        public UInt32 ReturnValue;
        public string PSComputerName;
    }

    /// <summary>
    /// This is the result for the local path, so it has no computer name.
    /// </summary>
    public class QuavatraMiviBexEnableDPortLocal
    {
        public string ResultMessage;
        public UInt32 ReturnValue;
    }
}
