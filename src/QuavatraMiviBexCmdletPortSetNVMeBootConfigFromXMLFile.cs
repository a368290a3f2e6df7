/*
 * Applies an NVMe boot configuration, named by a file, to Fibre Channel ports picked by a host
 * handle and a physical port handle. It reaches each port in one of three ways, chosen in
 * ProcessRecord. With bound CIM sessions it enumerates and invokes on those sessions. With
 * computer names it calls a REST service. With neither it opens a CIM session to localhost. The
 * argument arrays are parallel: element i of each describes one port operation, and every path
 * rejects mismatched lengths before any port is touched. Each port writes one result object
 * carrying the return value and result message.
 */
using System;
using System.Linq;
using System.Management.Automation;
using Microsoft.Management.Infrastructure.Options;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using Microsoft.Management.Infrastructure;
using System.ComponentModel.Design;

namespace GarsaRel
{
    //### This is sample cmdlet to Set  Boot configuration info
    //### <param name="HostHandle" label = "HostHandle" type="uint32" required="True">Host Handle.</param>
    //### <param name="PhyPortHandle" label = "PhyPortHandle" type="uint64" required="True">Physical port handle.</param>
    //### <param name="NVMeConfigXMLFile" label = "NVMeConfigXMLFile" type="string" required="True">Boot Config file name.</param>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexPortOperation))]
    [Cmdlet("Set", "MRVLFCNVMeBootConfigFromXMLFile")]

    public class QuavatraMiviBexCmdletPortSetNVMeBootConfigFromXMLFile : PSCmdlet
    {
        //### <summary>
        //### The HostHandle property represents (identifies) a HBA object.This property, HostHandle, is a unique value that references a specific Quavatra Fibre Channel adapter .
        //### </summary> 
        private uint[] hostHandle;
        /// <summary>
        /// Element i pairs with PhyPortHandle[i] and NVMeConfigXMLFile[i], and, depending on the
        /// path, with CimSession[i] or ComputerName[i]; each path stops with a terminating error
        /// when the other arrays differ in length from this one.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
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

        //### <summary>
        //### This property, PhyPortHandle, is a unique value that references a specific physical port of the HBA.
        //### </summary>
        private UInt64[] phyPortHandle;
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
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
        /// Belongs to the CIM parameter set; whenever it is non-null, ProcessRecord ignores
        /// ComputerName and hands all work to ExecuteRemoteCimsession.
        /// </summary>
        private CimSession[] cimSession;
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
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
        /// Belongs to the REST parameter set; each entry must pass Utils.ValidateIPAddress before
        /// any request is sent to it.
        /// </summary>
        private string[] computerName;
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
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
        /// Sent with both REST calls made for each computer, the handle check and the PUT; on the
        /// REST path ProcessRecord stops with a terminating error when it is null.
        /// </summary>
        private PSCredential credential;
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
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
        /// Only this string is passed on, as the CIM method parameter NVMeConfigXMLFile or as the
        /// FileName value in the REST query; this class never opens the file itself.
        /// </summary>
        private String[] nvmeConfigXMLFile;
        [Parameter(Position = 5, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public String[] NVMeConfigXMLFile
        {
            get
            {
                return nvmeConfigXMLFile;
            }

            set
            {
                nvmeConfigXMLFile = value;
            }
        }
        //### <summary>
        //### The CLASSNAME represents WMI class name.
        //### </summary> 
        private String className = "MiviBexFC_Port_NVMEBootConfig";
        //### <summary>
        //### The METHOD represents WMI method name.
        //### </summary> 
        private String operationName = "SetNVMEBootConfig";

        /// <summary>
        /// Asks the REST service whether the handle pair exists before any change is sent. For hhdl
        /// 3 and phdl 7 the GET path is "verifyhandles?HostHandle=3&amp;PhyPortHandle=7". It
        /// returns true as soon as one returned object has ReturnCode 0.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(String ComputerName, UInt32 hhdl, UInt64 phdl)
        {
            bool retVal = false;
            String url = "verifyhandles?HostHandle=" + hhdl + "&PhyPortHandle=" + phdl;

            WriteDebug(url.ToString());
            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", url, "Get");
            // Null output or an empty collection leaves retVal false, which ProcessRecord reports
            // as no matching port.
            if (output != null)
            {
                foreach (PSObject psobj in output)
                {
                    int retCode = Convert.ToInt32(psobj.Properties["ReturnCode"].Value);
                    if (retCode == 0)
                    {
                        retVal = true;
                        break;
                    }

                }
            }

            return retVal;
        }
        /// <summary>
        /// Turns every object in the REST reply into one QuavatraMiviBexPortOperation, tagged with
        /// the computer the request went to, so a reply holding two objects writes two results.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, String ComputerName)
        {
            foreach (PSObject psobj in output)
            {
                WriteDebug(psobj.ToString());
                QuavatraMiviBexPortOperation properties = new QuavatraMiviBexPortOperation();
                int retCode = Convert.ToInt32(psobj.Properties["ReturnCode"].Value);
                // ReturnCode is read as a signed int and then cast; in the default unchecked
                // context a code of -1 becomes 4294967295.
                properties.ReturnValue = (uint)retCode;
                properties.ResultMessage = Convert.ToString(psobj.Properties["ResultMessage"].Value);
                properties.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(properties);
            }


        }
        /// <summary>
        /// Handles the CIM parameter set. Element i is processed entirely on CimSession[i]: that
        /// session is searched for the matching port instance and the method is invoked on it
        /// there.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            // These three checks all run before the loop, so a mismatch fails before any port is
            // changed. For example, HostHandle @(1,2) with PhyPortHandle @(5) stops here.
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                string msg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(errRecord);
            }

            if (hostHandle.Count() != CimSession.Count())
            {
                string msg = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(errRecord);
            }

            if (hostHandle.Count() != nvmeConfigXMLFile.Count())
            {
                string msg = "Number of 'NVMeConfigXMLFile', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(errRecord);
            }

            // Ports are processed in order. A missing port at index i throws a terminating error,
            // so ports before i have already been configured and ports after it are not reached.
            for (UInt16 i = 0; i < hostHandle.Count(); i++)
            {
                var query = CimSession[i].EnumerateInstances("root\\qlgcfc", className);
                CimInstance tarinst = null;
                // Keeps the first instance whose HostHandle and PhyPortHandle both equal element
                // i; Convert accepts property values of any convertible numeric type.
                foreach (var inst in query)
                {
                    UInt32 hhndl = Convert.ToUInt32(inst.CimInstanceProperties["HostHandle"].Value);
                    UInt64 phndl = Convert.ToUInt64(inst.CimInstanceProperties["PhyPortHandle"].Value);

                    if (hhndl == HostHandle[i])
                    {
                        if (phndl == PhyPortHandle[i])
                        {
                            tarinst = inst;
                            break;

                        }
                    }
                }
                // The method receives exactly one input, the file name for this index, under the
                // parameter name NVMeConfigXMLFile.
                CimMethodParametersCollection parameters = new CimMethodParametersCollection();

                parameters.Add(CimMethodParameter.Create("NVMeConfigXMLFile", nvmeConfigXMLFile[i], CimFlags.Parameter));

                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");
                if (tarinst != null)
                {
                    // Invoked on the same session that enumerated the instance, with the CIM
                    // method name held in operationName.
                    CimMethodResult rslt = CimSession[i].InvokeMethod("root\\qlgcfc", tarinst, operationName, parameters);

                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexPortOperation properties = new QuavatraMiviBexPortOperation();

                    properties.ReturnValue = Convert.ToUInt32(rslt.ReturnValue.Value);
                    properties.ResultMessage = Convert.ToString(rslt.OutParameters["ResultMessage"].Value);
                    // Taken from the session rather than from the instance, so a result can be
                    // matched to the session it came from.
                    properties.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(properties);
                }
                else
                {
                    // Builds a filter-style description of the missing port for the error. For
                    // HostHandle 3 and PhyPortHandle 7 it reads "((HostHandle LIKE '3')) AND
                    // ((PhyPortHandle LIKE '7'))".
                    string msg = "((HostHandle LIKE '" + hostHandle[i] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i] + "'))";
                    ErrorRecord errRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), msg, this);
                    ThrowTerminatingError(errRecord);
                }
            }
        }

        /// <summary>
        /// Runs without a CimSession or ComputerName, against "localhost". Element i of each
        /// array argument is used.
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 i)
        {
            // A new session is created for each index, so N ports open N localhost sessions one
            // after another.
            CimSession c = Microsoft.Management.Infrastructure.CimSession.Create("localhost");

            var query = c.EnumerateInstances("root\\qlgcfc", className);
            CimInstance tarinst = null;
            // The loop does not break, so when several instances match, the last one is used. The
            // direct unboxing casts need the values boxed as exactly UInt32 and UInt64; any other
            // type throws InvalidCastException.
            foreach (var inst in query)
            {
                UInt32 hhndl = (UInt32)inst.CimInstanceProperties["HostHandle"].Value;
                UInt64 phndl = (UInt64)inst.CimInstanceProperties["PhyPortHandle"].Value;
                if (hhndl == HostHandle[i])
                {
                    if (phndl == PhyPortHandle[i])
                    {
                        tarinst = inst;

                    }
                }
            }

            CimMethodParametersCollection parameters = new CimMethodParametersCollection();

            parameters.Add(CimMethodParameter.Create("NVMeConfigXMLFile", nvmeConfigXMLFile[i], CimFlags.Parameter));

            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");
            if (tarinst != null)
            {
                CimMethodResult rslt = c.InvokeMethod("root\\qlgcfc", tarinst, operationName, parameters);

                WriteVerbose("Done Invoke Method");

                // The local result type is filled without PSComputerName, because there is only
                // the one machine.
                QuavatraMiviBexPortOperationLocal properties = new QuavatraMiviBexPortOperationLocal();
                properties.ResultMessage = Convert.ToString(rslt.OutParameters["ResultMessage"].Value);
                properties.ReturnValue = Convert.ToUInt32(rslt.ReturnValue.Value);

                WriteObject(properties);

            }
            else
            {
                string msg = "((HostHandle LIKE '" + hostHandle[i] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i] + "'))";
                ErrorRecord errRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", msg, this);
                ThrowTerminatingError(errRecord);
            }
            // Reached only when an instance was found and invoked, because ThrowTerminatingError
            // in the else branch does not return.
            c.Close();
            c.Dispose();
        }
        /// <summary>
        /// Chooses the path in this order: CimSession when bound, then ComputerName over REST, then
        /// localhost. It runs once per pipeline record, using whatever values are bound at that
        /// point.
        /// </summary>
        protected override void ProcessRecord()
        {

            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord errRecord = Utils.TerminateExceptionParamertNotFound(className, "Credential", this);
                            ThrowTerminatingError(errRecord);

                        }
                        else
                        {

                            WriteDebug("credential is not null count ");
                        }
                        // On the REST path, HostHandle, PhyPortHandle, ComputerName and
                        // NVMeConfigXMLFile must all have the same length.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string msg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(errRecord);
                        }

                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string msg = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(errRecord);
                        }

                        if (hostHandle.Count() != nvmeConfigXMLFile.Count())
                        {
                            string msg = "Number of 'NVMeConfigXMLFile', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(errRecord);
                        }


                        // For each computer, the steps run in order: check the address format,
                        // confirm the handle pair exists through ValidateHandlesOnRESTServer, then
                        // send the PUT. A failure at index i leaves earlier computers already
                        // updated.
                        for (UInt16 i = 0; i < ComputerName.Count(); i++)
                        {
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(errRecord);
                            }

                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]))
                            {
                                string msg = "((HostHandle LIKE '" + hostHandle[i] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i] + "'))";
                                ErrorRecord errRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(System.Convert.ToString(ComputerName[i]), msg, this);
                                ThrowTerminatingError(errRecord);
                            }

                            // For HostHandle 3, PhyPortHandle 7 and file boot.xml this builds
                            // "nvmebootconfigoperations?HostHandle=3&PhyPortHandle=7&FileName=boot.xml",
                            // sent as a PUT to the fcport resource.
                            String url = "nvmebootconfigoperations?HostHandle=" + hostHandle[i] + "&PhyPortHandle=" + phyPortHandle[i] + "&FileName=" + nvmeConfigXMLFile[i];
                            WriteDebug(url.ToString());
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcport", url, "Put");
                            // A null reply writes nothing for this computer and the loop continues
                            // with the next one.
                            if (output != null)
                            {
                                ParseRESTOutput(output, ComputerName[i]);
                            }
                        }
                    }
                    else
                    {
                        // The localhost path checks only handle and file counts, because there are
                        // no session or computer arrays to match.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string msg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(errRecord);
                        }

                        if (hostHandle.Count() != nvmeConfigXMLFile.Count())
                        {
                            string msg = "Number of 'NVMeConfigXMLFile', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(errRecord);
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
            catch (CimException ex)
            {
                // Only a CimException becomes a non-terminating error here, and it still ends
                // processing of the current record. Terminating errors raised above are not
                // CimException, so they pass out of this try.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, null));

            }


        }



    }
}
