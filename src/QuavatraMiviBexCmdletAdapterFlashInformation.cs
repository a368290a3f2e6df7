/*
 * Reads the flash memo block of Fibre Channel adapters in three ways, chosen per record in
 * ProcessRecord. With CimSession it queries remote CIM sessions, with ComputerName it calls a REST
 * service using Credential, and with neither it opens a localhost CIM session. Every path pairs
 * HostHandle[i] with AdapterHandle[i], and the first two paths also pair them with the i-th
 * session or computer, so the array lengths must match. Each path finds the adapter for that pair
 * and writes one result object with firmware, MBI and flash-tool fields, stopping the pipeline
 * with a terminating error when no adapter matches. CIM exceptions are caught and reported as
 * non-terminating errors.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;

namespace GarsaRel
{
    /// <summary>
    /// The default set is CIM. When neither CimSession nor ComputerName is bound, the REST-only
    /// mandatory Credential is not required, and ProcessRecord falls through to the localhost path.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsCommon.Get, "MRVLFCAdapterFlashInformation")]
    [OutputType(typeof(QuavatraMiviBexAdapterFlashInformation))]
    public class QuavatraMiviBexCmdletAdapterFlashInformation : PSCmdlet
    {
        /// <summary>
        /// This name is both the CIM class enumerated in the remote path and the target name passed
        /// to the error-record helpers.
        /// </summary>
        private string className = "MiviBexFC_Adapter_Operations";
        private uint[] hostHandle;
        /// <summary>
        /// Mandatory in every set. Element i is used only together with AdapterHandle[i], so a
        /// single host handle needs exactly one adapter handle.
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
        private ulong[] adapterHandle;
        /// <summary>
        /// Pairs index by index with HostHandle. ProcessRecord and ExecuteRemoteCimsession reject a
        /// call when the two arrays differ in length.
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public ulong[] AdapterHandle
        {
            get
            {
                return adapterHandle;
            }
            set
            {
                adapterHandle = value;
            }
        }

        private Microsoft.Management.Infrastructure.CimSession[] cimSession;
        /// <summary>
        /// Takes position 2, so a second positional value binds to AdapterHandle, not here.
        /// </summary>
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
        private string[] computerName;

        /// <summary>
        /// Shares position 2 with CimSession but belongs only to the REST set. A non-null value
        /// here is what sends ProcessRecord to the REST path.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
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
        private PSCredential credential;
        /// <summary>
        /// Mandatory only in the REST set, and it never binds from the pipeline. The same value is
        /// sent with both the handle check and the flash query.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true, ParameterSetName = "REST")]
        [ValidateNotNull]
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
        /// Asks the REST server whether a handle pair exists. For hhdl 5 and ahdl 7 it sends
        /// "verifyhandles?HostHandle=5&amp;AdapterHandle=7" to the "fcadapter" resource and returns
        /// true as soon as any returned object has ReturnCode 0. A null response, or one with no
        /// zero code, returns false.
        /// </summary>
        bool ValidateHandlesOnRESTServer(string ComputerName, uint hhdl, ulong ahdl)
        {
            bool retStatus = false;
            string Command = "verifyhandles?HostHandle=" + hhdl.ToString() + "&AdapterHandle=" + ahdl.ToString();
            WriteDebug(Command.ToString());
            Collection<PSObject> res = Utils.ExecuteRESTMethod(ComputerName, credential, "fcadapter", Command, "Get");
            if (res != null)
            {
                foreach (PSObject obj in res)
                {
                    // Convert.ToInt32 turns a null ReturnCode value into 0, so such an item also
                    // counts as verified.
                    int k = Convert.ToInt32(obj.Properties["ReturnCode"].Value);
                    if (k == 0)
                    {
                        retStatus = true;
                        break;
                    }
                }
            }
            return retStatus;
        }
        /// <summary>
        /// Writes one result object for each REST item, so several items in one response give
        /// several outputs for the same computer.
        /// </summary>
        void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            foreach (PSObject item in output)
            {
                WriteDebug(item.ToString());
                QuavatraMiviBexAdapterFlashInformation flashInformation = new QuavatraMiviBexAdapterFlashInformation();
                int rt = Convert.ToInt32(item.Properties["ReturnCode"].Value);

                // The cast is unchecked, so a negative ReturnCode wraps around; for example, -1
                // becomes 4294967295.
                flashInformation.ReturnValue = (uint)rt;
                flashInformation.FamilyFWVersion = Convert.ToString(item.Properties["FamilyFWVersion"].Value);
                flashInformation.MBIVersion = Convert.ToString(item.Properties["MBIVersion"].Value);
                flashInformation.MBIBuildDate = Convert.ToString(item.Properties["MBIBuildDate"].Value);
                flashInformation.FlashToolID = Convert.ToString(item.Properties["FlashToolID"].Value);
                flashInformation.LastUpdateTime = Convert.ToString(item.Properties["LastUpdateTime"].Value);
                flashInformation.FlashToolVersion = Convert.ToString(item.Properties["FlashToolVersion"].Value);
                // The computer name comes from the argument used for the request, not from the
                // response.
                flashInformation.PSComputerName = Convert.ToString(ComputerName);             
                WriteObject(flashInformation);
            }
        }
        /// <summary>
        /// Remote CIM path, run when CimSession is bound. Index i selects CimSession[i],
        /// HostHandle[i] and AdapterHandle[i] together. All matching happens on the client: every
        /// instance of className in root\qlgcfc is enumerated, and the first one whose two handles
        /// match is used. Results already written stay in the output if a later index stops the
        /// pipeline.
        /// </summary>
        void ExecuteRemoteCimsession()
        {
            if (hostHandle.Count() != adapterHandle.Count())
            {
                /// one to one mapping of HostHandle and AdapterHandle is required
                string Desription = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, Desription, this);
                ThrowTerminatingError(er);
            }
            // This check comes after the handle check, so it ties all three lengths together. For
            // example, two handle pairs with one session fail here before any CIM call is made.
            if (hostHandle.Count() != CimSession.Count())
            {
                /// one to one mapping of CimSession, HostHandle and AdapterHandle is required
                string Desription = "Number of 'CimSession', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, Desription, this);
                ThrowTerminatingError(er);
            }
            for (ushort uCtr = 0; uCtr < hostHandle.Count(); uCtr++)
            {
                var adapters = CimSession[uCtr].EnumerateInstances(@"root\qlgcfc", className);
                Microsoft.Management.Infrastructure.CimInstance target = null;
                foreach (var adapter in adapters)
                {
                    // Convert.ToUInt32/ToUInt64 accept any numeric CIM property type, unlike the
                    // exact unboxing casts in the local path.
                    UInt32 hhdl = Convert.ToUInt32(adapter.CimInstanceProperties["HostHandle"].Value);
                    UInt64 ahdl = Convert.ToUInt64(adapter.CimInstanceProperties["AdapterHandle"].Value);
                    if ((hhdl == HostHandle[uCtr]) && (ahdl == AdapterHandle[uCtr]))
                    {
                        target = adapter;
                        break;
                    }
                }
                // GetFlashMemoBlock is invoked with this empty collection; no input parameters are
                // added.
                Microsoft.Management.Infrastructure.CimMethodParametersCollection inParameters = new Microsoft.Management.Infrastructure.CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");
                if (target != null)
                {
                    Microsoft.Management.Infrastructure.CimMethodResult cimRetValue = CimSession[uCtr].InvokeMethod(@"root\qlgcfc", target, "GetFlashMemoBlock", inParameters);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexAdapterFlashInformation flashInformation = new QuavatraMiviBexAdapterFlashInformation();
                    // ReturnValue comes from the method's return value, while the version and tool
                    // fields come from named out parameters.
                    flashInformation.ReturnValue = Convert.ToUInt32(cimRetValue.ReturnValue.Value);
                    flashInformation.FamilyFWVersion = Convert.ToString(cimRetValue.OutParameters["FamilyFWVersion"].Value);
                    flashInformation.MBIVersion = Convert.ToString(cimRetValue.OutParameters["MBIVersion"].Value);
                    flashInformation.MBIBuildDate = Convert.ToString(cimRetValue.OutParameters["MBIBuildDate"].Value);
                    flashInformation.FlashToolID = Convert.ToString(cimRetValue.OutParameters["FlashToolID"].Value);
                    flashInformation.LastUpdateTime = Convert.ToString(cimRetValue.OutParameters["LastUpdateTime"].Value);
                    flashInformation.FlashToolVersion = Convert.ToString(cimRetValue.OutParameters["FlashToolVersion"].Value);
                    // PSComputerName is taken from the session itself, so each output shows which
                    // session produced it.
                    flashInformation.PSComputerName = Convert.ToString(CimSession[uCtr].ComputerName);
                    
                    WriteObject(flashInformation);
                }
                else
                {
                    // The filter text only describes the missing pair in the error. For HostHandle
                    // 3 and AdapterHandle 10 it reads "((HostHandle LIKE '3')) AND ((AdapterHandle
                    // LIKE '10'))".
                    string what = "((HostHandle LIKE '" + hostHandle[uCtr].ToString() + "'))" + " AND " +
                       "((AdapterHandle LIKE '" + adapterHandle[uCtr].ToString() + "'))";
                    ErrorRecord er = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[uCtr].ComputerName), what, this);
                    ThrowTerminatingError(er);
                }

            }


        }
        /// <summary>
        /// Uses the HostHandle and AdapterHandle at index uCtr on the local machine.
        /// </summary>
        void ExecuteLocalCimsession(ushort uCtr) {
            // A new localhost session is created on each call, so one is opened for every handle
            // index.
            Microsoft.Management.Infrastructure.CimSession cimsessn = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            // The class name is written out directly here instead of using className, although the
            // two strings are the same.
            var ports = cimsessn.EnumerateInstances(@"root\qlgcfc", "MiviBexFC_Adapter_Operations");
            Microsoft.Management.Infrastructure.CimInstance target = null;
            // The loop does not break on a match, so if several instances carry the same pair, the
            // last one enumerated is used.
            foreach (var port in ports)
            {
                // Unboxing casts need the property values to be exactly UInt32 and UInt64; any
                // other boxed type throws InvalidCastException.
                UInt32 hhdl = (UInt32)port.CimInstanceProperties["HostHandle"].Value;
                UInt64 ahdl = (UInt64)port.CimInstanceProperties["AdapterHandle"].Value;


                if ((hhdl == HostHandle[uCtr]) && (ahdl == AdapterHandle[uCtr]))
                {
                    target = port;
                }
            }
            Microsoft.Management.Infrastructure.CimMethodParametersCollection inParameters = new Microsoft.Management.Infrastructure.CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");
            if (target != null)
            {
                var cimRetValue = cimsessn.InvokeMethod(@"root\qlgcfc", target, "GetFlashMemoBlock", inParameters);
                WriteVerbose("Done Invoke Method");
                // The local result type has no PSComputerName, so local output does not name a
                // machine.
                QuavatraMiviBexAdapterFlashInformationLocal flashInformation = new QuavatraMiviBexAdapterFlashInformationLocal();
                flashInformation.ReturnValue = (UInt32)cimRetValue.ReturnValue.Value;
                // Calling ToString directly on each Value needs every out parameter to be
                // non-null, unlike Convert.ToString in the other paths.
                flashInformation.FamilyFWVersion = cimRetValue.OutParameters["FamilyFWVersion"].Value.ToString();
                flashInformation.MBIVersion = cimRetValue.OutParameters["MBIVersion"].Value.ToString();
                flashInformation.MBIBuildDate = cimRetValue.OutParameters["MBIBuildDate"].Value.ToString();
                flashInformation.FlashToolID = cimRetValue.OutParameters["FlashToolID"].Value.ToString();
                flashInformation.LastUpdateTime = cimRetValue.OutParameters["LastUpdateTime"].Value.ToString();
                flashInformation.FlashToolVersion = cimRetValue.OutParameters["FlashToolVersion"].Value.ToString();
                WriteObject(flashInformation);
            }
            else
            {
                string what = "((HostHandle LIKE '" + hostHandle[uCtr].ToString() + "'))" + " AND " +
                   "((AdapterHandle LIKE '" + adapterHandle[uCtr].ToString() + "'))";
                ErrorRecord er = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", what, this);
                ThrowTerminatingError(er);
            }
            cimsessn.Close();
            cimsessn.Dispose();
        }
        /// <summary>
        /// Runs once per pipeline record. A bound CimSession takes the remote CIM path; otherwise a
        /// bound ComputerName takes the REST path; otherwise the handles are looked up on
        /// localhost. The catch handles only CimException, so terminating errors raised by the
        /// checks still stop the pipeline.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {

                    if (ComputerName != null)
                    {
                        // ComputerName binds only in the REST set, where Credential is mandatory.
                        // This check still reports a missing credential as a terminating error
                        // naming Credential.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord er = Utils.TerminateExceptionParamertNotFound(@"MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(er);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        // The lengths are checked before any network call, so a mismatch stops the
                        // cmdlet with no output.
                        if (hostHandle.Count() != adapterHandle.Count())
                        {
                            /// one to one mapping of HostHandle and AdapterHandle is required
                            string Desription = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, Desription, this);
                            ThrowTerminatingError(er);
                        }
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            /// one to one mapping of ComputerName, HostHandle and AdapterHandle is required
                            string Desription = "Number of 'ComputerName', 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, Desription, this);
                            ThrowTerminatingError(er);
                        }

                        // For each computer, the order is: check the address format, confirm the
                        // handle pair on the server, then request the flash data.
                        for (ushort uCtr = 0; uCtr < ComputerName.Count(); uCtr++)
                        {
                            if (!Utils.ValidateIPAddress(ComputerName[uCtr]))
                            {
                                ErrorRecord er = Utils.TerminateExceptionInvalidArgument(@"MiviBexFC_ManagedLocalHost", "ComputerName", this);
                                ThrowTerminatingError(er);
                            }
                            // Checking the handles first means an unknown pair gives a not-found
                            // terminating error for that computer instead of a flash query.
                            if (!ValidateHandlesOnRESTServer(ComputerName[uCtr], hostHandle[uCtr], adapterHandle[uCtr]))
                            {
                                string what = "((HostHandle LIKE '" + hostHandle[uCtr].ToString() + "'))" + " AND " +
                                   "((AdapterHandle LIKE '" + adapterHandle[uCtr].ToString() + "'))";
                                ErrorRecord er = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[uCtr]), what, this);
                                ThrowTerminatingError(er);
                            }

                            // For HostHandle 1 and AdapterHandle 2 this builds
                            // "flashinformation?HostHandle=1&AdapterHandle=2" against the
                            // "fcadapter" resource.
                            string Command = "flashinformation?HostHandle=" + hostHandle[uCtr].ToString() + "&AdapterHandle=" + adapterHandle[uCtr].ToString();
                            WriteDebug(Command.ToString());
                            Collection<PSObject> res = Utils.ExecuteRESTMethod(ComputerName[uCtr], credential, "fcadapter", Command, "Get");
                            // A null response writes nothing for this computer and raises no
                            // error, and the loop moves on to the next index.
                            if (res != null)
                            {
                                ParseRESTOutput(res, ComputerName[uCtr]);
                            }



                        }
                    }
                    else
                    {
                        // The local path has no session or computer array, so only the two handle
                        // arrays must match in length.
                        if (hostHandle.Count() != adapterHandle.Count())
                        {
                            string Desription = "Number of 'HostHandle' arguments and 'AdapterHandle' arguments does not match";
                            ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, Desription, this);
                            ThrowTerminatingError(er);
                        }
                        // Each index is handled on its own; a missing pair at a later index stops
                        // the pipeline after earlier results are written.
                        for (ushort uCtr = 0; uCtr < hostHandle.Count(); uCtr++)
                        {
                            ExecuteLocalCimsession(uCtr);
                        }

                    }
                }
                else {
                    // The remote path does its own length checks against CimSession before it
                    // enumerates anything.
                    ExecuteRemoteCimsession();
                }
            }
            catch (Microsoft.Management.Infrastructure.CimException e)
            {
                // CIM failures are reported as error records.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, className));
            }


        }
    }
    /// <summary>
    /// Result shape for the local path; it has the same fields as
    /// QuavatraMiviBexAdapterFlashInformation without PSComputerName.
    /// </summary>
    public class QuavatraMiviBexAdapterFlashInformationLocal
    {
        public string FamilyFWVersion { get; set; }
        public string MBIVersion { get; set; }
        public string MBIBuildDate { get; set; }
        public string FlashToolID { get; set; }
        public string LastUpdateTime { get; set; }
        public string FlashToolVersion { get; set; }
        /// <summary>
        /// Holds the GetFlashMemoBlock return value, unboxed directly as UInt32.
        /// </summary>
        public UInt32 ReturnValue { get; set; }
    }
    /// <summary>
    /// Result written by both the REST and the remote CIM paths. PSComputerName holds the computer
    /// argument or the session's ComputerName.
    /// </summary>
    public class QuavatraMiviBexAdapterFlashInformation
    {
        public string FamilyFWVersion { get; set; }
        public string MBIVersion { get; set; }
        public string MBIBuildDate { get; set; }
        public string FlashToolID { get; set; }
        public string LastUpdateTime { get; set; }
        public string FlashToolVersion { get; set; }
        /// <summary>
        /// In the REST path this is the item's ReturnCode cast from int; in the CIM path it is the
        /// method's return value.
        /// </summary>
        public UInt32 ReturnValue { get; set; }
        public string PSComputerName { get; set; }
    }
}
