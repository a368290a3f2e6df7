/*
 * Implements a PowerShell cmdlet that collects Fibre Channel port error counters and writes one
 * object per matching port. The counters come from the local machine's CIM provider, from remote
 * CIM sessions, or from REST servers. ProcessRecord picks the source from the bound parameters,
 * and each source appends internal records, which hold the host and physical port handles, to a
 * shared list. filterPortObjectsOnSelections then narrows that list by the requested handles,
 * first by HostHandle and then by PhyPortHandle, and ProcessRecord copies the survivors into
 * output objects. Remote results carry the computer name, local results use a type without it, and
 * an empty result or an unknown handle ends the command with a terminating error.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Security.Cryptography;
using System.Linq;
using System.Collections.ObjectModel;
using Microsoft.Management.Infrastructure;
using System.Management.Automation.Runspaces;


namespace GarsaRel
{
    #region Output_Class

    /// <summary>
    /// The default parameter set is CIM. A call naming neither ComputerName nor CimSession binds to
    /// that set with CimSession null, which ProcessRecord treats as a query against the local
    /// machine.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsCommon.Get, "MRVLFCPortFWStats")]
    [OutputType(typeof(QuavatraMiviBexPortFWStats))]

    public class QuavatraMiviBexCmdletPortFWStats : PSCmdlet
    {

        #region Input_Parameters

        /// <summary>
        /// Host handles to keep, each of which must match at least one collected record. On the
        /// REST and CIM paths the handle at index i is paired by position with the computer or
        /// session at index i.
        /// </summary>
        private uint[] hostHandle;
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]

        public uint[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }

        /// <summary>
        /// Physical port handles to keep. They are filtered independently of HostHandle rather than
        /// as pairs, so a record passes when its host handle is any requested host handle and its
        /// port handle is any requested port handle.
        /// </summary>
        private ulong[] phyPortHandle;
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]

        public ulong[] PhyPortHandle
        {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }

        /// <summary>
        /// REST targets. Each entry must pass Utils.ValidateIPAddress, and the entry at index i is
        /// checked against HostHandle[i] and PhyPortHandle[i], so both handle arrays need at least
        /// as many entries as this one.
        /// </summary>
        private string[] computerName;
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]

        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }

        /// <summary>
        /// Mandatory within the REST set and passed to every Utils.ExecuteRESTMethod call, both for
        /// handle verification and for fetching statistics.
        /// </summary>
        private PSCredential credential;
        [Parameter(ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        [Credential()]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }

        /// <summary>
        /// Sessions for the CIM path. Their count must equal the HostHandle count, and entry i
        /// supplies the computer name reported when nothing matches.
        /// </summary>
        private CimSession[] cimSession;

        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]

        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }

        #endregion

        /// <summary>
        /// Every record collected from the chosen source during the current ProcessRecord call.
        /// Filtering also overwrites it with each stage's result, so later stages narrow what
        /// earlier ones kept.
        /// </summary>
        List<QuavatraMiviBexPortFWStatsInternal> portFWStatsObjectsUnfiltered;
        /// <summary>
        /// Records that passed filtering; ProcessRecord reads this list to build output and clears
        /// it afterwards.
        /// </summary>
        List<QuavatraMiviBexPortFWStatsInternal> portFWStatsObjects;
        /// <summary>
        /// Passed as the target name to each Utils error helper and to the CimException error
        /// record.
        /// </summary>
        string className = "MiviBexFC_Port_Stats";

        /// <summary>
        /// Narrows the collected records in two stages. Example: with records (host 1, port 10),
        /// (host 1, port 11) and (host 2, port 10), HostHandle 1 and PhyPortHandle 10, the host
        /// stage keeps the first two and the port stage then keeps only (host 1, port 10). With
        /// PhyPortHandle 12 instead, the port stage finds no match and throws a terminating error.
        /// </summary>
        private void filterPortObjectsOnSelections()
        {
            Boolean isFiltering = false;

            // Filtering runs when either handle array is set; otherwise every collected record is
            // passed through unchanged.
            if ((hostHandle != null) || (phyPortHandle != null))
            {
                isFiltering = true;
            }

            if (isFiltering)
            {
                portFWStatsObjects = new List<QuavatraMiviBexPortFWStatsInternal>();
                if (hostHandle != null)
                {
                    portFWStatsObjects.Clear();
                    // Each requested handle must match at least one object, or the whole command
                    // stops with a terminating error. A handle given twice adds its matches once.
                    foreach (uint _hostHandle in hostHandle.Distinct())
                    {
                        // Where is lazy, so the query runs once for Count and again for the
                        // foreach below, each time over the current unfiltered list.
                        var filteredPFWObjectsOnHandle = portFWStatsObjectsUnfiltered.Where(obj => obj.HostHandle.Equals(_hostHandle));

                        if (filteredPFWObjectsOnHandle.Count() == 0)
                        {
                            ErrorRecord invalidArgument = Utils.TerminateException(className, "HostHandle", Convert.ToString(_hostHandle), this);
                            ThrowTerminatingError(invalidArgument);
                        }

                        foreach (QuavatraMiviBexPortFWStatsInternal pPort in filteredPFWObjectsOnHandle)
                        {
                            portFWStatsObjects.Add(pPort);
                        }
                    }
                    portFWStatsObjectsUnfiltered.Clear();
                    // The stage result is copied into a new list rather than shared, because the
                    // port stage starts by clearing portFWStatsObjects; sharing the reference
                    // would empty that stage's own input.
                    portFWStatsObjectsUnfiltered = new List<QuavatraMiviBexPortFWStatsInternal>(portFWStatsObjects);
                    WriteVerbose(portFWStatsObjectsUnfiltered.ToString());
                }

                // Runs on the host stage's output when HostHandle was given, so a record survives
                // only if it passes both stages.
                if (phyPortHandle != null)
                {
                    portFWStatsObjects.Clear();
                    foreach (ulong _phyPortHandle in phyPortHandle.Distinct())
                    {
                        var filteredPFWObjectsOnPortHandle = portFWStatsObjectsUnfiltered.Where(obj => obj.PhyPortHandle.Equals(_phyPortHandle));

                        if (filteredPFWObjectsOnPortHandle.Count() == 0)
                        {
                            ErrorRecord invalidArgument = Utils.TerminateException(className, "PhyPortHandle", Convert.ToString(_phyPortHandle), this);
                            ThrowTerminatingError(invalidArgument);
                        }

                        foreach (QuavatraMiviBexPortFWStatsInternal pPort in filteredPFWObjectsOnPortHandle)
                        {
                            portFWStatsObjects.Add(pPort);
                        }
                    }
                    portFWStatsObjectsUnfiltered.Clear();
                    portFWStatsObjectsUnfiltered = new List<QuavatraMiviBexPortFWStatsInternal>(portFWStatsObjects);
                    WriteVerbose(portFWStatsObjectsUnfiltered.ToString());
                }
            }
            else
            {
                // With no selection, the filtered list is a copy of everything collected.
                portFWStatsObjects = new List<QuavatraMiviBexPortFWStatsInternal>(portFWStatsObjectsUnfiltered);
                WriteVerbose(portFWStatsObjects.ToString());
            }
        }

        /// <summary>
        /// Asks a REST server whether a host and port handle pair exists there, by a GET on the
        /// fcport resource with a verifyhandles query. For handles 3 and 7 the query string is
        /// verifyhandles?HostHandle=3&amp;PhyPortHandle=7. Returns true as soon as any response
        /// object has ReturnCode 0; a null response, or one with no zero code, returns false.
        /// </summary>
        private Boolean ValidateHandlesOnRESTServer(string ComputerName, uint hhdl, ulong phdl)
        {

            Boolean verified = false;

            string verifyhandles = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
            WriteDebug(verifyhandles.ToString());


            Collection<PSObject> responseObject = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", verifyhandles, "Get");

            if (responseObject != null)
            {

                foreach (PSObject psObject in responseObject)

                {
                    // Convert.ToInt32 turns a null ReturnCode value into 0, so such an object also
                    // counts as verified.
                    if (Convert.ToInt32(psObject.Properties["ReturnCode"].Value) == 0)
                    {
                        verified = true;
                        break;
                    }
                }

            }


            return verified;
        }


        /// <summary>
        /// Turns a REST statistics response into internal records. Only properties named
        /// FcPortStatsData are read, and each holds an array of PSObjects with one port's counters.
        /// Each record is stamped with the computer name it came from, a fixed success message and
        /// a return value of 0, then appended to the shared unfiltered list, so calls for several
        /// computers accumulate.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            foreach (PSObject psObject in output)
            {

                WriteDebug(psObject.ToString());

                foreach (PSPropertyInfo property in psObject.Properties)
                {
                    WriteDebug("Getting properties");


                    if (property.Name.Equals("FcPortStatsData"))
                    {
                        WriteDebug("Found FcPortStatsData");

                        // The property value must be an object array for this cast to succeed.
                        object[] fcports = (object[])property.Value;

                        WriteDebug(fcports.ToString());

                        foreach (PSObject fcp in fcports)
                        {
                            WriteDebug(fcp.ToString());


                            QuavatraMiviBexPortFWStatsInternal obj = new QuavatraMiviBexPortFWStatsInternal
                            {
                                HostHandle = Convert.ToUInt32(fcp.Properties["HostHandle"].Value),
                                PhyPortHandle = Convert.ToUInt64(fcp.Properties["PhyPortHandle"].Value),
                                LinkFailureCount = Convert.ToUInt32(fcp.Properties["LinkFailureCount"].Value),
                                LossOfSyncCount = Convert.ToUInt32(fcp.Properties["LossOfSyncCount"].Value),
                                LossOfSignalCount = Convert.ToUInt32(fcp.Properties["LossOfSignalCount"].Value),
                                PrimitiveSeqProtocolErrorCount = Convert.ToUInt32(fcp.Properties["PrimitiveSeqProtocolErrorCount"].Value),
                                InvalidTransmissionWordCount = Convert.ToUInt32(fcp.Properties["InvalidTransmissionWordCount"].Value),
                                InvalidCRCCount = Convert.ToUInt32(fcp.Properties["InvalidCRCCount"].Value),
                                PortName = Convert.ToString(fcp.Properties["PortName"].Value),
                                NodeName = Convert.ToString(fcp.Properties["NodeName"].Value),
                                PortID = Convert.ToString(fcp.Properties["PortID"].Value),
                                PSComputerName = Convert.ToString(ComputerName),
                                ResultMessage = "Operation Successful",
                                ReturnValue = 0
                            };

                            portFWStatsObjectsUnfiltered.Add(obj);
                            WriteDebug(portFWStatsObjectsUnfiltered.ToString());

                        }
                    }

                }
            }

        }

        /// <summary>
        /// Opens a CIM session to localhost and reads every instance of the port statistics class
        /// in the root\qlgcfc namespace into the shared unfiltered list. It then closes and
        /// disposes the session. No handle matching happens here; filterPortObjectsOnSelections
        /// does it afterwards.
        /// </summary>
        private void ExecuteLocalCimsession()
        {
            CimSession mySession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");

            foreach (CimInstance cimInstance in mySession.EnumerateInstances("root\\qlgcfc", "MiviBexFC_Port_Stats"))
            {
                QuavatraMiviBexPortFWStatsInternal pFWObject = new QuavatraMiviBexPortFWStatsInternal();

                pFWObject.HostHandle = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);
                pFWObject.PhyPortHandle = Convert.ToUInt64(cimInstance.CimInstanceProperties["PhyPortHandle"].Value);
                pFWObject.LinkFailureCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["LinkFailureCount"].Value);
                pFWObject.LossOfSyncCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["LossOfSyncCount"].Value);
                pFWObject.LossOfSignalCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["LossOfSignalCount"].Value);
                pFWObject.PrimitiveSeqProtocolErrorCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["PrimitiveSeqProtocolErrorCount"].Value);
                pFWObject.InvalidTransmissionWordCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["InvalidTransmissionWordCount"].Value);
                pFWObject.InvalidCRCCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["InvalidCRCCount"].Value);
                pFWObject.PortName = Convert.ToString(cimInstance.CimInstanceProperties["PortName"].Value);
                pFWObject.NodeName = Convert.ToString(cimInstance.CimInstanceProperties["NodeName"].Value);
                pFWObject.PortID = Convert.ToString(cimInstance.CimInstanceProperties["PortID"].Value);
                pFWObject.PSComputerName = Convert.ToString(cimInstance.GetCimSessionComputerName());
                pFWObject.ResultMessage = "Operation Successful";
                pFWObject.ReturnValue = 0;
                portFWStatsObjectsUnfiltered.Add(pFWObject);
                WriteVerbose(portFWStatsObjectsUnfiltered.ToString());

            }

            WriteVerbose("Done enumeration");
            // The enumeration is consumed fully inside the loop, so every instance is read while
            // the session is still open.
            mySession.Close();
            mySession.Dispose();
            WriteVerbose("Done closing sessions");
        }


        /// <summary>
        /// Checks that HostHandle, PhyPortHandle and CimSession have matching counts, then collects
        /// statistics from every supplied CIM session. Example: two sessions with host handles 1,2
        /// and port handles 10,11 pass; two sessions with a single host handle stop at the second
        /// check. Every instance from every session is added, and handle matching is left to
        /// filterPortObjectsOnSelections.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {

            //Confirm HostHandle and PhyPortHandle are of the same length
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                // ThrowTerminatingError ends the command here, so the session count check below
                // runs only when the handle counts agree.
                string ExceptionMessage = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord invalidArgumentCountException = Utils.TerminateExceptionInvalidArgumentCount(className, ExceptionMessage, this);
                ThrowTerminatingError(invalidArgumentCountException);
            }
            //Confirm HostHandle and CimSession are of the same length
            if (hostHandle.Count() != CimSession.Count())
            {
                string ExceptionMessage = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord invalidArgumentCountException = Utils.TerminateExceptionInvalidArgumentCount(className, ExceptionMessage, this);
                ThrowTerminatingError(invalidArgumentCountException);
            }

            // Records from all sessions go into one list before filtering, so a handle only has to
            // exist on some session to pass.
            foreach (CimSession session in CimSession)
            {

                foreach (CimInstance cimInstance in session.EnumerateInstances("root\\qlgcfc", "MiviBexFC_Port_Stats"))
                {
                    QuavatraMiviBexPortFWStatsInternal pFWObject = new QuavatraMiviBexPortFWStatsInternal();
                    pFWObject.HostHandle = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);
                    pFWObject.PhyPortHandle = Convert.ToUInt64(cimInstance.CimInstanceProperties["PhyPortHandle"].Value);
                    pFWObject.LinkFailureCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["LinkFailureCount"].Value);
                    pFWObject.LossOfSyncCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["LossOfSyncCount"].Value);
                    pFWObject.LossOfSignalCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["LossOfSignalCount"].Value);
                    pFWObject.PrimitiveSeqProtocolErrorCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["PrimitiveSeqProtocolErrorCount"].Value);
                    pFWObject.InvalidTransmissionWordCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["InvalidTransmissionWordCount"].Value);
                    pFWObject.InvalidCRCCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["InvalidCRCCount"].Value);
                    pFWObject.PortName = Convert.ToString(cimInstance.CimInstanceProperties["PortName"].Value);
                    pFWObject.NodeName = Convert.ToString(cimInstance.CimInstanceProperties["NodeName"].Value);
                    pFWObject.PortID = Convert.ToString(cimInstance.CimInstanceProperties["PortID"].Value);
                    pFWObject.PSComputerName = Convert.ToString(cimInstance.GetCimSessionComputerName());
                    pFWObject.ResultMessage = "Operation Successful";
                    pFWObject.ReturnValue = 0;
                    portFWStatsObjectsUnfiltered.Add(pFWObject);
                    WriteVerbose(portFWStatsObjectsUnfiltered.ToString());
                }
            }
        }



        /// <summary>
        /// Runs once per pipeline input. It resets the unfiltered list, fills it from REST servers,
        /// remote CIM sessions or the local CIM provider, filters it, and writes the results.
        /// Remote paths write objects that carry PSComputerName, while the local path writes
        /// QuavatraMiviBexPortFWStatsLocal without it. An empty filtered list ends the command with
        /// a terminating error naming a handle pair.
        /// </summary>
        protected override void ProcessRecord()
        {

            try
            {
                Boolean isRemoteResult = false;
                Boolean isCimSessionPath = false;


                // A fresh list on each call keeps records from a previous pipeline object out of
                // this one's output.
                portFWStatsObjectsUnfiltered = new List<QuavatraMiviBexPortFWStatsInternal>();

                if (CimSession == null)
                {//REST or Local
                    // ComputerName set without CimSession selects REST; neither of them selects
                    // the local CIM provider.
                    if (ComputerName != null)//REST
                    {

                        //Validate arguments
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord invalidArgument = Utils.TerminateExceptionParamertNotFound(className, "Credential", this);
                            ThrowTerminatingError(invalidArgument);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }


                        //validate ComputerName
                        for (ushort i = 0; i < ComputerName.Count(); i++)
                        {
                            // Each computer is validated, checked for its handle pair and queried
                            // in turn. The first failure stops the command, so records already
                            // gathered from earlier computers are never written.
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord invalidArgument = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(invalidArgument);
                            }

                            //Confirm HostHandle and PortHandle exists in ComputerName
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]))
                            {
                                // Builds the filter text shown in the error; for example, handles
                                // 3 and 7 give ((HostHandle LIKE '3')) AND ((PhyPortHandle LIKE
                                // '7')).
                                string filterKeys = "((HostHandle LIKE '" + hostHandle[i].ToString() + "'))"
                                    + " AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                                ErrorRecord invalidArgument = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), filterKeys, this);
                                ThrowTerminatingError(invalidArgument);
                            }


                            // A null response adds nothing, and that computer does not set
                            // isRemoteResult.
                            Collection<PSObject> responseObject = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcportstats", null, "Get");
                            if (responseObject != null)
                            {
                                ParseRESTOutput(responseObject, ComputerName[i]);
                                isRemoteResult = true;
                            }

                        }

                    }
                    else//localhost
                    {
                        ExecuteLocalCimsession();
                    }
                }
                else// CIM
                {
                    // The CIM path always counts as remote, even for a session to the local
                    // machine, so its output carries PSComputerName.
                    ExecuteRemoteCimsession();

                    isRemoteResult = true;
                    isCimSessionPath = true;
                }

                // Filtering runs for every path after collection, so each source only has to
                // gather all instances.
                filterPortObjectsOnSelections();

                // On the REST path this is true only if at least one computer returned a non-null
                // response; otherwise output falls to the local branch.
                if (isRemoteResult)
                {
                    WriteVerbose("Before Printing");
                    WriteVerbose("portFWObjects.Count = " + portFWStatsObjects.Count);
                    if (portFWStatsObjects.Count > 0)
                    {
                        foreach (QuavatraMiviBexPortFWStatsInternal pPort in portFWStatsObjects)
                        {
                            WriteVerbose("portObjects printing ");
                            QuavatraMiviBexPortFWStats fwStat = new QuavatraMiviBexPortFWStats();
                            fwStat.PortName = pPort.PortName;
                            fwStat.NodeName = pPort.NodeName;
                            fwStat.PortID = pPort.PortID;
                            fwStat.LinkFailureCount = pPort.LinkFailureCount;
                            fwStat.LossOfSyncCount = pPort.LossOfSyncCount;
                            fwStat.LossOfSignalCount = pPort.LossOfSignalCount;
                            fwStat.PrimitiveSeqProtocolErrorCount = pPort.PrimitiveSeqProtocolErrorCount;
                            fwStat.InvalidTransmissionWordCount = pPort.InvalidTransmissionWordCount; ;
                            fwStat.InvalidCRCCount = pPort.InvalidCRCCount; ;
                            fwStat.PSComputerName = pPort.PSComputerName;
                            fwStat.ResultMessage = pPort.ResultMessage;
                            fwStat.ReturnValue = pPort.ReturnValue;
                            WriteObject(fwStat);

                        }
                        portFWStatsObjects.Clear();
                    }
                    else
                    {
                        // ThrowTerminatingError leaves on the first iteration, so only the first
                        // handle pair and its computer or session appear in the error.
                        for (ushort i = 0; i < hostHandle.Count(); i++)
                        {
                            string filterkeys = "((HostHandle LIKE '" + hostHandle[i].ToString() + "'))"
                                + " AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                            // This local variable shadows the ComputerName property, which is why
                            // the REST branch reads the property through this.
                            string ComputerName = "";
                            if (isCimSessionPath == true)
                                ComputerName = Convert.ToString(CimSession[i].ComputerName);
                            else
                                ComputerName = Convert.ToString(this.ComputerName[i]);

                            ErrorRecord invalidArgument = Utils.TerminateExceptionNoObjectFoundInOperation(className, ComputerName, filterkeys, this);
                            ThrowTerminatingError(invalidArgument);
                        }

                    }
                    WriteVerbose("After Printing");
                }
                else
                {
                    // Reached on the local path, and on the REST path when every response was
                    // null.
                    if (portFWStatsObjects.Count > 0)
                    {
                        foreach (QuavatraMiviBexPortFWStatsInternal pPort in portFWStatsObjects)
                        {
                            // The local output type has no PSComputerName field, so the collected
                            // computer name is dropped here.
                            QuavatraMiviBexPortFWStatsLocal myobj = new QuavatraMiviBexPortFWStatsLocal();
                            myobj.PortName = pPort.PortName;
                            myobj.NodeName = pPort.NodeName;
                            myobj.PortID = pPort.PortID;
                            myobj.LinkFailureCount = pPort.LinkFailureCount;
                            myobj.LossOfSyncCount = pPort.LossOfSyncCount;
                            myobj.LossOfSignalCount = pPort.LossOfSignalCount;
                            myobj.PrimitiveSeqProtocolErrorCount = pPort.PrimitiveSeqProtocolErrorCount;
                            myobj.InvalidTransmissionWordCount = pPort.InvalidTransmissionWordCount; ;
                            myobj.InvalidCRCCount = pPort.InvalidCRCCount; ;
                            myobj.ResultMessage = pPort.ResultMessage;
                            myobj.ReturnValue = pPort.ReturnValue;


                            WriteObject(myobj);

                        }
                        portFWStatsObjects.Clear();
                    }
                    else
                    {
                        // Only the first handle pair is named in the error, with localhost as the
                        // computer.
                        string filterkeys = "((HostHandle LIKE '" + hostHandle[0].ToString() + "'))"
                                + " AND ((PhyPortHandle LIKE '" + phyPortHandle[0].ToString() + "'))";
                        ErrorRecord invalidArgument = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", filterkeys, this);

                        ThrowTerminatingError(invalidArgument);
                    }
                }

            }
            catch (CimException e)
            {
                // A CimException becomes a non-terminating error, so the cmdlet moves on to the
                // next pipeline input and objects already written stay written. Terminating errors
                // thrown above are not caught here.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }

    #endregion Output_Class

    /// <summary>
    /// Holds one port's counters plus the host and physical port handles that filtering matches on.
    /// ProcessRecord copies each record into one of the two output types, and both drop the
    /// handles.
    /// </summary>
    class QuavatraMiviBexPortFWStatsInternal
    {
        public UInt32 HostHandle;

        public UInt64 PhyPortHandle;

        public string PortName;

        public string NodeName;

        public string PortID;

        public UInt32 LinkFailureCount;

        public UInt32 LossOfSyncCount;

        public UInt32 LossOfSignalCount;

        public UInt32 PrimitiveSeqProtocolErrorCount;

        public UInt32 InvalidTransmissionWordCount;

        public UInt32 InvalidCRCCount;

        public string ResultMessage;

        public UInt32 ReturnValue;

        public string PSComputerName;

    }


    /// <summary>
    /// Output for the REST and CIM session paths: the internal record's counters without the
    /// handles, plus the computer that reported them.
    /// </summary>
    class QuavatraMiviBexPortFWStats
    {
        public string PortName;

        public string NodeName;

        public string PortID;

        public UInt32 LinkFailureCount;

        public UInt32 LossOfSyncCount;

        public UInt32 LossOfSignalCount;

        public UInt32 PrimitiveSeqProtocolErrorCount;

        public UInt32 InvalidTransmissionWordCount;

        public UInt32 InvalidCRCCount;

        public string ResultMessage;

        public UInt32 ReturnValue;

        public string PSComputerName;
    }


    /// <summary>
    /// Output for the local path; like QuavatraMiviBexPortFWStats but without PSComputerName.
    /// </summary>
    class QuavatraMiviBexPortFWStatsLocal
    {
        public string PortName;

        public string NodeName;

        public string PortID;

        public UInt32 LinkFailureCount;

        public UInt32 LossOfSyncCount;

        public UInt32 LossOfSignalCount;

        public UInt32 PrimitiveSeqProtocolErrorCount;

        public UInt32 InvalidTransmissionWordCount;

        public UInt32 InvalidCRCCount;

        public string ResultMessage;

        public UInt32 ReturnValue;



    }
}
