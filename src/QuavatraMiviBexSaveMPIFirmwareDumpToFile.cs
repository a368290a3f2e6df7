/*
 * Implements a PowerShell cmdlet that asks Fibre Channel adapters to save their MPI firmware dump
 * to a named file, and writes one result object per adapter. Each adapter is picked by a host
 * handle and adapter handle pair. ProcessRecord chooses one of three paths. REST is used when
 * ComputerName is given without CimSession, a local CIM session is opened per pair when neither is
 * given, and the supplied CIM sessions are used otherwise. Each path first requires the parallel
 * array arguments to have equal lengths, then works index by index, so element j of every array
 * belongs to one request.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Management.Infrastructure;

namespace GarsaRel
{
    /// <summary>
    /// With CIM as the default parameter set, a call that binds neither CimSession nor the REST
    /// parameters lands in this set with CimSession null, which ProcessRecord treats as the local
    /// path.
    /// </summary>
    [Cmdlet(VerbsData.Save, "MRVLFCMPIFirmwareDumpToFile", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexSaveAdapterConfigToFile))]
    public class QuavatraMiviBexCmdletSaveMPIFirmwareDumpToFile : PSCmdlet
    {
        /// <summary>
        /// Serves both as the CIM class enumerated by the remote path and as the source name passed
        /// to the Utils error-record helpers.
        /// </summary>
        private string className = "MiviBexFC_Adapter_Operations";
        uint[] hostHandle;
        /// <summary>
        /// Element j pairs with AdapterHandle[j], and also with CimSession[j] or ComputerName[j],
        /// and with FirmwareDumpFile[j].
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
        [ValidateNotNull]
        public uint[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = (value); }
        }

        ulong[] adapterHandle;
        [Parameter(Position = 1, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
        [ValidateNotNull]
        public ulong[] AdapterHandle
        {
            get { return adapterHandle; }
            set { adapterHandle = (value); }
        }

        CimSession[] cimSession;
        /// <summary>
        /// When this is non-null, ProcessRecord takes the remote CIM path regardless of
        /// ComputerName. One session is needed per handle pair.
        /// </summary>
        [Parameter(ParameterSetName = "CIM", Position = 1, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }

        string[] computerName;
        /// <summary>
        /// Each entry must pass Utils.ValidateIPAddress before any request is sent to it.
        /// </summary>
        [Parameter(ParameterSetName = "REST", Position = 2, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }
        PSCredential credential;
        /// <summary>
        /// Mandatory only in the REST set, but ProcessRecord still checks it for null before any
        /// REST call.
        /// </summary>
        [Parameter(ParameterSetName = "REST", Position = 3, Mandatory = true)]
        [ValidateNotNull]
        [Credential]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = (value); }
        }

        string[] firmwareDumpFile;
        /// <summary>
        /// One file name per handle pair. It is sent as the CIM method parameter FirmwareDumpFile,
        /// or appended unchanged as the FileName query value in the REST path.
        /// </summary>
        [Parameter(Mandatory = true)]
        [ValidateNotNull]
        public string[] FirmwareDumpFile
        {
            get { return firmwareDumpFile; }
            set { firmwareDumpFile = (value); }
        }

        /// <summary>
        /// Issues a GET on the fcadapter resource and returns true as soon as any returned object
        /// has ReturnCode 0. A null result, or no zero code, yields false. Example: hhdl 3 and ahdl
        /// 7 give the path "verifyhandles?HostHandle=3&amp;AdapterHandle=7".
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName, uint hhdl, ulong ahdl)
        {
            bool found = false;
            string pathString;
            pathString = "verifyhandles?HostHandle=" + hhdl.ToString() + "&AdapterHandle=" + ahdl.ToString();

            WriteDebug(pathString.ToString());

            //Execute REST on the server
            Collection<PSObject> output;

            output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcadapter", pathString, "Get");
            if (output != null)
            {
                foreach (var item in output)
                {
                    if (Convert.ToInt32(item.Properties["ReturnCode"].Value) == 0)
                    {
                        found = true;
                        break;
                    }
                }
            }

            return found;
        }


        /// <summary>
        /// Writes one result object per returned item. PhyPortHandles and ResultPerPort must be
        /// object arrays whose elements are strings, since the foreach casts each element to
        /// string.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            foreach (var item in output)
            {

                WriteDebug(item.ToString());


                List<string> phyPorts = new List<string>();
                foreach (string val in (object[])item.Properties["PhyPortHandles"].Value)
                {
                    phyPorts.Add(Convert.ToString(val));
                }

                WriteDebug("Created PhyPortHandles");

                List<string> resultPerPort = new List<string>();
                foreach (string val in (object[])item.Properties["ResultPerPort"].Value)
                {
                    resultPerPort.Add(Convert.ToString(val));
                }

                WriteDebug("Created ResultPerPort");

                QuavatraMiviBexSaveMPIFirmwareDumpToFile output1 = new QuavatraMiviBexSaveMPIFirmwareDumpToFile();

                // ReturnCode is read as a signed int and then cast to uint, so a code of -1
                // becomes 4294967295 in ReturnValue.
                int val1 = Convert.ToInt32(item.Properties["ReturnCode"].Value);
                output1.ReturnValue = (uint)val1;
                output1.ResultPerPort = resultPerPort.ToArray();
                output1.PhyPortHandles = phyPorts.ToArray();
                output1.ResultMessage = Convert.ToString(item.Properties["ResultMessage"].Value);
                // The computer name comes from the caller's argument, not from the response.
                output1.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(output1);
            }
        }

        /// <summary>
        /// Index j pairs CimSession[j] with HostHandle[j], AdapterHandle[j] and
        /// FirmwareDumpFile[j]. All count checks run before any session is queried.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if (hostHandle.Count() != adapterHandle.Count())
            {
                string message = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                ErrorRecord record = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                ThrowTerminatingError(record);
            }
            // The session count is read through the CimSession property, which returns the same
            // cimSession field.
            if (hostHandle.Count() != CimSession.Count())
            {
                string message = "Number of 'CimSession', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                ErrorRecord record = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                ThrowTerminatingError(record);
            }
            if (hostHandle.Count() != firmwareDumpFile.Count())
            {
                string message = "Number of 'FirmwareDumpFile', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                ErrorRecord record = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                ThrowTerminatingError(record);
            }
            // All count checks above have passed here, so index j is valid in every array.
            for (UInt16 j = 0; j < hostHandle.Count(); j++)
            {
                // Enumerates every instance of the class in namespace root\qlgcfc on session j.
                // The loop keeps the first instance whose two handles both equal the requested
                // pair.
                var CimInstances = CimSession[j].EnumerateInstances("root\\qlgcfc", className);
                // Stays null when nothing matches, which sends control to the terminating error
                // below.
                CimInstance instance = default(CimInstance);
                foreach (CimInstance CimInstance in CimInstances)
                {
                    uint hostHandle = Convert.ToUInt32(CimInstance.CimInstanceProperties["HostHandle"].Value);
                    ulong adapterHandle = Convert.ToUInt64(CimInstance.CimInstanceProperties["AdapterHandle"].Value);
                    if ((HostHandle[j] == hostHandle) && (AdapterHandle[j] == adapterHandle))
                    {
                        instance = CimInstance;
                        break;
                    }
                }
                CimMethodParametersCollection parameters = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");


                // The file name for pair j is the only method input. It is added before the
                // instance check, but is used only if a match was found.
                parameters.Add(CimMethodParameter.Create("FirmwareDumpFile", this.firmwareDumpFile[j], CimFlags.Parameter));

                if (instance != null)
                {
                    CimMethodResult result = CimSession[j].InvokeMethod("root\\qlgcfc", instance, "SaveMPIFirmwareDumpToFile", parameters);

                    WriteVerbose("Done Invoke Method");

                    QuavatraMiviBexSaveMPIFirmwareDumpToFile output1 = new QuavatraMiviBexSaveMPIFirmwareDumpToFile();


                    // The out-parameter may arrive as an array or as a single value. Both forms
                    // become string[]; a single value gives a one-element array.
                    if (result.OutParameters["PhyPortHandles"].Value.GetType().IsArray == true)
                    {
                        List<string> PhyPortHandlesString = new List<string>();
                        foreach (string test in (string[])result.OutParameters["PhyPortHandles"].Value)
                        {
                            PhyPortHandlesString.Add(Convert.ToString(test));
                        }
                        output1.PhyPortHandles = PhyPortHandlesString.ToArray();
                    }
                    else
                    {
                        List<string> PhyPortHandlesString = new List<string>();
                        PhyPortHandlesString.Add(Convert.ToString(result.OutParameters["PhyPortHandles"].Value));
                        output1.PhyPortHandles = PhyPortHandlesString.ToArray();
                    }


                    WriteDebug(" Creating list for Port String ");
                    // Same normalization as PhyPortHandles, applied to the per-port results.
                    if (result.OutParameters["ResultPerPort"].Value.GetType().IsArray == true)
                    {
                        List<string> ResultPerPortString = new List<string>();
                        foreach (string test in (string[])result.OutParameters["ResultPerPort"].Value)
                        {
                            ResultPerPortString.Add(Convert.ToString(test));
                        }
                        output1.ResultPerPort = ResultPerPortString.ToArray();
                    }
                    else
                    {
                        List<string> ResultPerPortString = new List<string>();
                        ResultPerPortString.Add(Convert.ToString(result.OutParameters["ResultPerPort"].Value));
                        output1.ResultPerPort = ResultPerPortString.ToArray();
                    }

                    // The method's own return value, as opposed to the per-port results.
                    output1.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);

                    output1.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);

                    // Taken from the session that produced the matched instance.
                    output1.PSComputerName = Convert.ToString(instance.GetCimSessionComputerName());

                    WriteObject(output1);
                }
                else
                {
                    // Builds text that only describes the failed search in the error record.
                    // Example: pair 3 and 7 gives "((HostHandle LIKE '3')) AND ((AdapterHandle
                    // LIKE '7'))".
                    string filter = "((HostHandle LIKE '" + hostHandle[j].ToString() + "')) AND ((AdapterHandle LIKE '" + adapterHandle[j].ToString() + "'))";
                    ErrorRecord record = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[j].ComputerName), filter, this);
                    // Throwing here stops the cmdlet, so pairs after j are not processed, though
                    // results already written for earlier pairs remain.
                    ThrowTerminatingError(record);
                }
            }
        }

        /// <summary>
        /// Uses element j of HostHandle, AdapterHandle and FirmwareDumpFile.
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 j)
        {
            // Opens a fresh localhost session on every call; it is closed and disposed at the end
            // of the method.
            var CimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");

            var CimInstances = CimSession.EnumerateInstances("root\\qlgcfc", "MiviBexFC_Adapter_Operations");
            CimInstance instance = default(CimInstance);

            // The loop has no break, so if several instances match, the last one is kept.
            foreach (CimInstance CimInstance in CimInstances)
            {
                // Direct unboxing casts require the properties to hold exactly uint and ulong
                // values, unlike the Convert calls in the remote path.
                uint hostHandle = (uint)CimInstance.CimInstanceProperties["HostHandle"].Value;
                ulong adapterHandle = (ulong)CimInstance.CimInstanceProperties["AdapterHandle"].Value;
                if ((HostHandle[j] == hostHandle) && (AdapterHandle[j] == adapterHandle))
                {
                    instance = CimInstance;
                }
            }
            CimMethodParametersCollection parameters = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");

            WriteVerbose("Added CIM Method Paramters");
            parameters.Add(CimMethodParameter.Create("FirmwareDumpFile", this.firmwareDumpFile[j], CimFlags.Parameter));

            if (instance != null)
            {
                CimMethodResult result = CimSession.InvokeMethod("root\\qlgcfc", instance, "SaveMPIFirmwareDumpToFile", parameters);

                
                WriteVerbose("Done Invoke Method");

                QuavatraMiviBexSaveRISCFirmwareDumpToFileLocal output1 = new QuavatraMiviBexSaveRISCFirmwareDumpToFileLocal();
                // Both arrays are cast directly to string[], so a scalar out-parameter is not
                // wrapped as it is in the remote path, and no computer name is recorded.
                output1.PhyPortHandles = (string[])result.OutParameters["PhyPortHandles"].Value;

                output1.ResultPerPort = (string[])result.OutParameters["ResultPerPort"].Value;

                output1.ReturnValue = (uint)result.ReturnValue.Value;

                output1.ResultMessage = result.OutParameters["ResultMessage"].Value.ToString();


                WriteObject(output1);
            }
            else
            {
                string filter = "((HostHandle LIKE '" + hostHandle[j].ToString() + "')) AND ((AdapterHandle LIKE '" + adapterHandle[j].ToString() + "'))";
                ErrorRecord record = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost",  filter, this);
                ThrowTerminatingError(record);
            }
            // Reached only when an instance was found, because ThrowTerminatingError leaves the
            // method.
            CimSession.Close();
            CimSession.Dispose();
        }

        /// <summary>
        /// Runs once per pipeline input. Each run handles every index of the bound arrays.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                // A null CimSession selects REST if ComputerName is set, or local CIM if it is
                // not.
                if (this.CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        //Credential was not specified
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            // Stops before any count check or network call when REST is requested
                            // without credentials.
                            ErrorRecord record = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(record);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }

                        if (hostHandle.Count() != adapterHandle.Count())
                        {
                            string message = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord record = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                            ThrowTerminatingError(record);
                        }
                        // Together with the checks before and after, this guarantees that
                        // hostHandle, adapterHandle, ComputerName and firmwareDumpFile all share
                        // one length before the loop indexes them.
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string message = "Number of 'ComputerName', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord record = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                            ThrowTerminatingError(record);
                        }
                        if (hostHandle.Count() != firmwareDumpFile.Count())
                        {
                            string message = "Number of 'FirmwareDumpFile', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord record = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                            ThrowTerminatingError(record);
                        }
                        for (UInt16 j = 0; j < ComputerName.Count(); j++)
                        {
                            // The first invalid address stops the cmdlet, so later computers are
                            // not contacted.
                            if (!Utils.ValidateIPAddress(ComputerName[j]))
                            {
                                ErrorRecord record = Utils.TerminateExceptionInvalidArgument("MiviBexFC_ManagedLocalHost", "ComputerName", this);
                                ThrowTerminatingError(record);
                            }
                            // Handles are verified on each server before the save request, so a
                            // missing adapter gives a no-object error instead of a save attempt.
                            if (!ValidateHandlesOnRESTServer(ComputerName[j], hostHandle[j], adapterHandle[j]))
                            {
                                string filter = "((HostHandle LIKE '" + hostHandle[j].ToString() + "')) AND ((AdapterHandle LIKE '" + adapterHandle[j].ToString() + "'))";
                                ErrorRecord record = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[j]), filter, this);
                                ThrowTerminatingError(record);
                            }

                            //Actual REST Operation
                            Collection<PSObject> output;

                            string pathString;
                            // Example: handles 3 and 7 with file dump.bin give
                            // "savempifwdump?HostHandle=3&AdapterHandle=7&FileName=dump.bin", sent
                            // with Put.
                            pathString = "savempifwdump?HostHandle=" + hostHandle[j].ToString() + "&AdapterHandle=" + adapterHandle[j].ToString() + "&FileName=" + firmwareDumpFile[j];

                            WriteDebug(pathString.ToString());

                            //Execute REST on the server
                            output = Utils.ExecuteRESTMethod(ComputerName[j], credential, "fcadapter", pathString, "Put");
                            // A null response writes no object for this computer and moves on to
                            // the next index.
                            if (output != null)
                            {
                                ParseRESTOutput(output, ComputerName[j]);
                            }
                        }
                    }
                    else if (ComputerName == null) //Executed locally via CIM
                    {
                        // The local path checks only the handle and file counts, because no
                        // session or computer array is involved.
                        if (hostHandle.Count() != adapterHandle.Count())
                        {
                            string message = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord record = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                            ThrowTerminatingError(record);
                        }
                        if (hostHandle.Count() != firmwareDumpFile.Count())
                        {
                            string message = "Number of 'FirmwareDumpFile', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord record = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                            ThrowTerminatingError(record);
                        }
                        // Each pair gets its own local session inside ExecuteLocalCimsession.
                        for (UInt16 j = 0; j < hostHandle.Count(); j++)
                        {
                            ExecuteLocalCimsession(j);
                        }
                    }
                }
                else //Executed via CIM Session
                {
                    // The remote method does its own count checks, including the CimSession count.
                    ExecuteRemoteCimsession();
                }
            }
            catch (CimException ex)
            {
                // A CimException is written as a non-terminating error. Indexes after the failing
                // one are not processed, because the loop is left when the exception is thrown.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, null));
            }
        }
    }

    /// <summary>
    /// Result type written by the REST path and the remote CIM path. PSComputerName identifies
    /// which target produced each result.
    /// </summary>
    public class QuavatraMiviBexSaveMPIFirmwareDumpToFile
    {

        public string[] PhyPortHandles { get; set; }

        public string[] ResultPerPort { get; set; }

        public string ResultMessage { get; set; }

        public UInt32 ReturnValue { get; set; }

        public string PSComputerName { get; set; }
    }

    /// <summary>
    /// Holds the same result fields as the type above, without a computer name.
    /// </summary>
    public class QuavatraMiviBexSaveMPIFirmwareDumpToFileLocal
    {

        public string[] PhyPorthandles { get; set; }

        public string[] ResultPerPort { get; set; }

        public string ResultMessage { get; set; }

        public UInt32 ReturnValue { get; set; }

    }
}
