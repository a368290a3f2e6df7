/*
 * Implements a PowerShell cmdlet that asks an adapter management provider to save a RISC firmware
 * dump to a file, for one or more host/adapter handle pairs. ProcessRecord picks one of three
 * routes. With CimSession objects it runs the CIM method SaveFirmwareDumpToFile through each
 * session. With ComputerName and Credential it first verifies the handles with a REST GET and then
 * sends a REST PUT. With neither it opens a localhost CIM session for each pair. The handle,
 * target and file arrays are read in parallel by index, so their lengths are compared before any
 * call is made. Each completed call becomes a result object written to the pipeline, and a count
 * mismatch, unmatched pair or invalid address ends the cmdlet with a terminating error.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using System.CodeDom.Compiler;
using System.IO;


namespace GarsaRel
{

    /*
        Syntax:
        $qlcInstances
        $Handle1 = $qlcInstances[0].HostHandle
        $Handle2 = $qlcInstances[0].AdapterHandle
        $QuavatraFwDumpToFile = Save-MRVLFCRISCFirmwareDumpToFile -HostHandle $Handle1 -AdapterHandle $Handle2 -FirmwareDumpFile $QuavatraMiviBexDumpFile

    */
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsData.Save, "MRVLFCRISCFirmwareDumpToFile")]
    [OutputType(typeof(QuavatraMiviBexSaveAdapterConfigToFile))]

    public class QuavatraMiviBexCmdletSaveRISCFirmwareDumpToFile : PSCmdlet
    {
        /// <summary>
        /// Names the CIM class enumerated on the remote CIM route and passed as the target name to
        /// the error helpers; the local route uses the same class name as a literal.
        /// </summary>
        string className = "MiviBexFC_Adapter_Operations";

        #region Cimlet Paramters

        /// <summary>
        /// Backing fields for the parameters; the handle, target and file arrays are read with one
        /// shared index, so element i of each describes the same operation.
        /// </summary>
        private uint[] hostHandle;
        private ulong[] adapterHandle;
        private CimSession[] cimSession; // not synonymous with cim session(instance of CIMSession)
        private string[] computerName;
        private PSCredential credential;
        private string[] firmwareDumpFile;

        /// <summary>
        /// Required in every parameter set; HostHandle[i] and AdapterHandle[i] together identify
        /// one adapter, and a provider instance matches only when both equal its HostHandle and
        /// AdapterHandle properties.
        /// </summary>
        [Parameter(
            Position = 0,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true,
            Mandatory = true)]
        [ValidateNotNull]
        public uint[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }

        [Parameter(
            Position = 1,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true,
            Mandatory = true)]
        [ValidateNotNull]
        public ulong[] AdapterHandle
        {
            get { return adapterHandle; }
            set { adapterHandle = value; }
        }

        /// <summary>
        /// Belongs only to the CIM set; ProcessRecord takes the remote CIM route whenever this is
        /// non-null, and session i carries the call for handle pair i.
        /// </summary>
        [Parameter(
            Position = 1,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true,
            ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }


        /// <summary>
        /// Belongs only to the REST set; each entry must pass Utils.ValidateIPAddress and is the
        /// server that receives both the handle check and the dump request for pair i.
        /// </summary>
        [Parameter(
            Position = 2,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true,
            ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }

        /// <summary>
        /// Mandatory in the REST set; this one credential is passed to every REST request, both the
        /// handle check and the dump request.
        /// </summary>
        [Parameter(
            Position = 3,
            ValueFromPipeline = false,
            ValueFromPipelineByPropertyName = false,
            Mandatory = true,
            ParameterSetName = "REST")]
        [ValidateNotNull]
        [Credential()]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }

        /// <summary>
        /// Required in all sets; entry i is the file name sent with pair i, either as the
        /// FirmwareDumpFile CIM argument or as the FileName query value.
        /// </summary>
        [Parameter(
            ValueFromPipeline = false,
            ValueFromPipelineByPropertyName = false,
            Mandatory = true)]
        [ValidateNotNull]
        public string[] FirmwareDumpFile
        {
            get { return firmwareDumpFile; }
            set { firmwareDumpFile = value; }
        }

        #endregion

        /// <summary>
        /// Asks the REST server whether one handle pair exists, returning true as soon as any
        /// returned object carries ReturnCode 0; a null or empty response, or only nonzero codes,
        /// yields false. For hhdl 3 and ahdl 7 the request path is
        /// verifyhandles?HostHandle=3&amp;AdapterHandle=7.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName, uint hhdl, ulong ahdl)
        {
            bool HandlesExist = false;
            string data = "verifyhandles?HostHandle=" + hhdl.ToString() + "&AdapterHandle=" + ahdl.ToString();
            WriteDebug(data.ToString());
            // A GET against the fcadapter resource; the returned collection is scanned below for a
            // zero return code.
            var output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcadapter", data, "Get");

            // creating object of received string from Mivibex CommX REST Server
            if (output != null)
            {
                foreach (var result in output)
                {
                    if (Convert.ToInt32(result.Properties["ReturnCode"].Value) == 0)
                    {
                        HandlesExist = true;
                        break;
                    }
                }
            }
            return HandlesExist;
        }

        /// <summary>
        /// Turns each PSObject returned by the REST dump request into one result object and writes
        /// it to the pipeline, so one response can yield several results, and an empty collection
        /// yields none.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            // creating object of received string from Mivibex CommX REST Server
            foreach (var result in output)
            {
                //write the contents of PSObject to the debug stream
                WriteDebug(result.ToString());

                //Parse the PSObject and create instance of return value
                //PhyPortHandles Return Type = System Array
                List<string> portlist = new List<string>();
                // The value is cast to object[] and each element is cast to string by the foreach,
                // so the server must send this property as an array of strings.
                foreach (string port in (object[])result.Properties["PhyPortHandles"].Value)
                {
                    portlist.Add(Convert.ToString(port));
                }
                WriteDebug("Created PhyPortHandles");

                //ResultPerPort Return Type = System Array
                List<string> resultPerPortList = new List<string>();
                foreach (string portResult in (object[])result.Properties["ResultPerPort"].Value)
                {
                    resultPerPortList.Add(Convert.ToString(portResult));
                }
                WriteDebug("Created ResultPerPort");

                //Make Cmdlet result $rslt_ent
                QuavatraMiviBexSaveRISCFirmwareDumpToFile rslt_ent = new QuavatraMiviBexSaveRISCFirmwareDumpToFile();

                //Copy PSObject to $rslt_ent
                int rc = Convert.ToInt32(result.Properties["ReturnCode"].Value);
                // The return code passes through int before the unchecked cast, so a code of -1
                // would surface as 4294967295.
                rslt_ent.ReturnValue = (UInt32)rc;

                rslt_ent.ResultPerPort = resultPerPortList.ToArray();
                rslt_ent.PhyPortHandles = portlist.ToArray();
                rslt_ent.ResultMessage = Convert.ToString(result.Properties["ResultMessage"].Value);

                // The REST response carries no machine name, so the address the request was sent
                // to is recorded instead.
                rslt_ent.PSComputerName = Convert.ToString(ComputerName);

                // return to client
                WriteObject(rslt_ent);
            }
        }

        //Execute Cmdlet on remote machine (using CIM over WinRM)
        private void ExecuteRemoteCimsession()
        {
            // ThrowTerminatingError throws, so a failed count check stops the cmdlet before any
            // session is contacted; checking every count first also keeps the indexing in the loop
            // below within all the arrays.
            if (hostHandle.Count() != adapterHandle.Count())
            {
                string msg = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                ErrorRecord errOut = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(errOut);
            }

            // Each pair of handles is sent to the CimSession at the same index, so the three
            // arrays must be the same length; FirmwareDumpFile is indexed the same way.
            if (hostHandle.Count() != CimSession.Count())
            {
                // Arg Count Error 
                string msg = "Number of 'CimSession', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                ErrorRecord errOut = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(errOut);
            }

            if (hostHandle.Count() != firmwareDumpFile.Count())
            {
                string msg = "Number of 'FirmwareDumpFile', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                ErrorRecord errOut = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(errOut);
            }

            // Each iteration enumerates every instance of the class through session i and takes
            // the first one whose handles equal pair i.
            for (UInt16 i = 0; i < hostHandle.Count(); i++)
            {
                // Enumerate adapter operations instances
                // using CIM over WSMan protocol (WinRM)
                IEnumerable<CimInstance> enumeratedInstances = null;
                enumeratedInstances = CimSession[i].EnumerateInstances("root\\qlgcfc", className);

                //find instance of device to pass in
                CimInstance cimAdapterOperationsInstanceFound = null;
                foreach (CimInstance cimAdapterOperationsInstance in enumeratedInstances)
                {
                    uint hhdl = Convert.ToUInt32(cimAdapterOperationsInstance.CimInstanceProperties["HostHandle"].Value);
                    ulong ahdl = Convert.ToUInt64(cimAdapterOperationsInstance.CimInstanceProperties["AdapterHandle"].Value);
                    if (hhdl == HostHandle[i] && ahdl == AdapterHandle[i])
                    {
                        cimAdapterOperationsInstanceFound = cimAdapterOperationsInstance;
                        break; // from loop since we found instance
                    }
                }

                //Make CIM InParams
                CimMethodParametersCollection methodParameters = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");

                // The dump file name is the method's only input argument; the handles reach the
                // provider through the chosen instance rather than as parameters.
                methodParameters.Add(CimMethodParameter.Create(
                                "FirmwareDumpFile",
                                firmwareDumpFile[i],
                                CimFlags.Parameter));
                WriteVerbose("Added CIM Method Paramters");


                if (cimAdapterOperationsInstanceFound != null)
                {
                    CimMethodResult cimMethodResult = null;
                    // Invokes SaveFirmwareDumpToFile on the matched instance; the out parameters
                    // and return value read below all come from this one call.
                    cimMethodResult = CimSession[i].InvokeMethod(
                        "root\\qlgcfc", //namespace
                        cimAdapterOperationsInstanceFound, //Microsoft.Management.Infrastructure.CimInstance object
                        "SaveFirmwareDumpToFile", //Method to invoke
                        methodParameters);
                    WriteVerbose("Done Invoke Method");
                    //Copy CIM into Cimlet return

                    QuavatraMiviBexSaveRISCFirmwareDumpToFile rslt_ent = new QuavatraMiviBexSaveRISCFirmwareDumpToFile();

                    // PhyPortHandles could be single element or array
                    bool PhyPortHandlesIsArray = cimMethodResult.OutParameters["PhyPortHandles"].Value.GetType().IsArray;
                    List<string> PhyPortHandlesList = new List<string>();
                    // Both shapes end as a string array: a scalar value 5 becomes a one-element
                    // array holding "5", while a string array is copied element by element.
                    if (PhyPortHandlesIsArray)
                    {
                        foreach (string port in (string[])cimMethodResult.OutParameters["PhyPortHandles"].Value)
                        {
                            PhyPortHandlesList.Add(Convert.ToString(port));
                        }
                    }
                    else
                    {
                        PhyPortHandlesList.Add(Convert.ToString(cimMethodResult.OutParameters["PhyPortHandles"].Value));
                    }

                    // ResultPerPort could be single element or array
                    bool ResultPerPortIsArray = cimMethodResult.OutParameters["ResultPerPort"].Value.GetType().IsArray;
                    WriteDebug(" Creating list for Port String ");
                    List<string> ResultPerPortList = new List<string>();
                    if (ResultPerPortIsArray)
                    {
                        foreach (string portResult in ((string[])cimMethodResult.OutParameters["ResultPerPort"].Value))
                        {
                            ResultPerPortList.Add(Convert.ToString(portResult));
                        }
                    }
                    else
                    {
                        ResultPerPortList.Add(Convert.ToString(cimMethodResult.OutParameters["ResultPerPort"].Value));
                    }

                    rslt_ent.PhyPortHandles = PhyPortHandlesList.ToArray();
                    rslt_ent.ResultPerPort = ResultPerPortList.ToArray();
                    // The return value comes from the method result itself, not from the out
                    // parameters.
                    rslt_ent.ReturnValue = Convert.ToUInt32(cimMethodResult.ReturnValue.Value);
                    rslt_ent.ResultMessage = Convert.ToString(cimMethodResult.OutParameters["ResultMessage"].Value);
                    // The computer name is taken from the session the instance came from, so each
                    // result shows which session produced it.
                    rslt_ent.PSComputerName = Convert.ToString(cimAdapterOperationsInstanceFound.GetCimSessionComputerName());

                    // return to client
                    WriteObject(rslt_ent);
                    
                }
                else
                {
                    // The criteria text is passed to the error helper to describe the failed
                    // lookup; for pair 3 and 7 it reads ((HostHandle LIKE '3')) AND
                    // ((AdapterHandle LIKE '7')). Throwing here ends the whole cmdlet, so later
                    // pairs are not processed.
                    String criteria = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((AdapterHandle LIKE '" + adapterHandle[i].ToString() + "'))";
                    ErrorRecord errOut = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), criteria, this);
                    ThrowTerminatingError(errOut);
                }
            }
        }

        //Execute Cmdlet on local machine.
        private void ExecuteLocalCimsession(UInt16 i)
        {
            //make cimsession to localhost
            CimSession localMachine = Microsoft.Management.Infrastructure.CimSession.Create("localhost");

            //enumerate instances on localhost to get adapter operations instance
            IEnumerable<CimInstance> enumeratedInstances =
                localMachine.EnumerateInstances("root\\qlgcfc", "MiviBexFC_Adapter_Operations");

            //find instance of device to pass in
            CimInstance cimAdapterOperationsInstanceFound = null;
            // Handles one pair by index: a new localhost session is created per call, every
            // instance of the operations class is scanned, and the dump method runs on the
            // matching instance.
            foreach (CimInstance cimAdapterOperationsInstance in enumeratedInstances)
            {
                // These are direct unboxing casts, so the provider must return these properties
                // exactly as UInt32 and UInt64 on this route.
                uint hhdl = (UInt32)(cimAdapterOperationsInstance.CimInstanceProperties["HostHandle"].Value);
                ulong ahdl = (UInt64)(cimAdapterOperationsInstance.CimInstanceProperties["AdapterHandle"].Value);
                // The loop does not break, so if several instances match, the last one wins.
                if (hhdl == HostHandle[i] && ahdl == AdapterHandle[i])
                {
                    cimAdapterOperationsInstanceFound = cimAdapterOperationsInstance;
                }
            }

            //Make CIM InParams
            CimMethodParametersCollection methodParameters = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");
            // The same single argument as on the remote route; the handles are conveyed by the
            // instance.
            methodParameters.Add(CimMethodParameter.Create(
                            "FirmwareDumpFile",
                            firmwareDumpFile[i],
                            CimFlags.Parameter));
            WriteVerbose("Added CIM Method Paramters");


            if (cimAdapterOperationsInstanceFound != null)
            {
                CimMethodResult cimMethodResult = null;
                cimMethodResult = localMachine.InvokeMethod(
                    "root\\qlgcfc", //namespace
                    cimAdapterOperationsInstanceFound, //Microsoft.Management.Infrastructure.CimInstance object
                    "SaveFirmwareDumpToFile", //Method to invoke
                    methodParameters);
                WriteVerbose("Done Invoke Method");
                
                //Copy CIM into Cimlet return
                QuavatraMiviBexSaveRISCFirmwareDumpToFileLocal rslt_ent = new QuavatraMiviBexSaveRISCFirmwareDumpToFileLocal();

                // The out parameters are cast directly, so the provider must return string arrays
                // here, and this result type has no computer name field to fill.
                rslt_ent.PhyPortHandles = (System.String[])cimMethodResult.OutParameters["PhyPortHandles"].Value;
                rslt_ent.ResultPerPort = (System.String[])cimMethodResult.OutParameters["ResultPerPort"].Value;
                rslt_ent.ReturnValue = (System.UInt32)cimMethodResult.ReturnValue.Value;
                rslt_ent.ResultMessage = cimMethodResult.OutParameters["ResultMessage"].Value.ToString();

                // return to client
                WriteObject(rslt_ent);
            }
            else
            {
                // Same criteria text as on the remote route, reported against "localhost" as the
                // machine.
                String criteria = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((AdapterHandle LIKE '" + adapterHandle[i].ToString() + "'))";
                ErrorRecord errOut = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", criteria, this);
                ThrowTerminatingError(errOut);
            }
            // Each call creates its own localhost session, so it is closed and disposed before the
            // next pair's call creates another.
            localMachine.Close();
            localMachine.Dispose();
        }


        /// <summary>
        /// Runs once per pipeline input and chooses the route from the bound parameters: CimSession
        /// first, then ComputerName, then the local machine. Only CimException is caught, so errors
        /// raised through ThrowTerminatingError and any other exception still end the command.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null) //Means only ComputerName or nothing is specified
                {
                    if (this.ComputerName != null)
                    {
                        // Need credentials for REST to remote machines
                        if (Credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord errOut = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(errOut);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }

                        // The REST route compares counts against ComputerName rather than
                        // CimSession, then checks the file count, all before any request is sent.
                        if (hostHandle.Count() != adapterHandle.Count())
                        {
                            string msg = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord errOut = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(errOut);
                        }

                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            // Arg Count Error 
                            string msg = "Number of 'ComputerName', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord errOut = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(errOut);
                        }

                        if (hostHandle.Count() != firmwareDumpFile.Count())
                        {
                            string msg = "Number of 'FirmwareDumpFile', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord errOut = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(errOut);
                        }

                        //for each machine (localhost or remotehost) in ComputerName
                        for (UInt16 i = 0; i < ComputerName.Count(); i++)
                        {
                            //Make sure the specified IP is valid
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                // An address failing validation stops the cmdlet at that index;
                                // pairs earlier in the loop have already been sent, and later ones
                                // are not attempted.
                                ErrorRecord errOut = Utils.TerminateExceptionInvalidArgument("MiviBexFC_ManagedLocalHost", "ComputerName", this);
                                ThrowTerminatingError(errOut);
                            }

                            // Check if HBA Handles on the adapter exists
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], adapterHandle[i]))
                            {
                                // The pair is confirmed with a separate GET before the PUT, so a
                                // missing pair fails here and no dump request is sent for it.
                                String criteria = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((AdapterHandle LIKE '" + adapterHandle[i].ToString() + "'))";
                                ErrorRecord errOut = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), criteria, this);
                                ThrowTerminatingError(errOut);
                            }

                            // The dump request goes to the fcadapter resource as a PUT; for pair 3
                            // and 7 with file dump.bin the path is
                            // saveriscfwdump?HostHandle=3&AdapterHandle=7&FileName=dump.bin.
                            String data = "saveriscfwdump" + "?HostHandle=" +
                                hostHandle[i].ToString() + "&AdapterHandle=" +
                                adapterHandle[i].ToString() + "&FileName=" +
                                firmwareDumpFile[i];
                            WriteDebug(data.ToString());
                            var output = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcadapter", data, "Put");

                            // A null response writes nothing for this pair, and the loop continues
                            // with the next one.
                            if (output != null)
                            {
                                ParseRESTOutput(output, ComputerName[i]);
                            }

                        } // end for loop
                    } // end if ComputerName
                    else
                    {
                        //client wants to execute operation on localhost.
                        if (hostHandle.Count() != adapterHandle.Count())
                        {
                            // The local route has no target array, so only the handle and file
                            // counts are compared.
                            string msg = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord errOut = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(errOut);
                        }

                        if (hostHandle.Count() != firmwareDumpFile.Count())
                        {
                            string msg = "Number of 'FirmwareDumpFile', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord errOut = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(errOut);
                        }

                        // Each pair gets its own call, and each call opens and closes its own
                        // localhost session.
                        for (UInt16 i = 0; i < hostHandle.Count(); i++)
                        {
                            ExecuteLocalCimsession(i);
                        }
                    } // end if no args passed in
                }
                else
                {
                    //run the command on the remote end, by passing in the cimsession
                    ExecuteRemoteCimsession();
                } // end if remote
            }
            catch (CimException e)
            {
                // The CimException becomes a non-terminating error, but ProcessRecord has already
                // left its loop, so pairs after the failing one are skipped for this record.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }

    /* SaveFirmwareDumpToFile method */
    public class QuavatraMiviBexSaveRISCFirmwareDumpToFile
    {
        /// <summary>
        /// One result per completed dump request on the CIM-session and REST routes; PhyPortHandles
        /// and ResultPerPort hold the provider's per-port output as strings, and ReturnValue is the
        /// CIM method return value or the REST ReturnCode.
        /// </summary>
        public string[] PhyPortHandles { get; set; } /* out */
        public string[] ResultPerPort { get; set; } /* out */
        public string ResultMessage { get; set; } /* out */
        public UInt32 ReturnValue { get; set; } /* return */

        /// <summary>
        /// Set to the session's computer name on the CIM route and to the requested address on the
        /// REST route.
        /// </summary>
        public String PSComputerName { get; set; }
    }

    /// <summary>
    /// The local route's result, carrying the same four values without a computer name.
    /// </summary>
    public class QuavatraMiviBexSaveRISCFirmwareDumpToFileLocal
    {
        public string[] PhyPortHandles { get; set; } /* out */
        public string[] ResultPerPort { get; set; } /* out */
        public string ResultMessage { get; set; } /* out */
        public UInt32 ReturnValue { get; set; } /* return */
    }
}
