/*
 * Fetches per-port driver counters (controller and device errors, I/O, megabytes, LIP resets,
 * interrupts) from one of three sources and writes them out as PowerShell objects. ProcessRecord
 * picks the source: REST calls to each ComputerName, a local CIM session when neither ComputerName
 * nor CimSession is given, or the supplied CIM sessions. Each source appends rows to
 * portDriverStatsObjectsUnfiltered. filterPortObjectsOnSelections then narrows those rows by the
 * requested HostHandle and PhyPortHandle pairs into portDriverStatsObjects, which ProcessRecord
 * copies into output objects. HostHandle, PhyPortHandle, ComputerName and CimSession are matched
 * by array index, so position i of each describes one request.
 */
using Microsoft.Management.Infrastructure;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;

namespace GarsaRel
{
    /// <summary>
    /// When no parameter set can be told apart, the CIM set is bound, so a call with only
    /// HostHandle and PhyPortHandle reads the local machine.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsCommon.Get, "MRVLFCPortDriverStats")]
    [OutputType(new Type[] { typeof(QuavatraMiviBexPortDriverStats) })]
    public class QuavatraMiviBexCmdletPortDriverStats : PSCmdlet
    {
        // Names the CIM class enumerated under root\qlgcfc, and is also passed as the class name
        // to the Utils error helpers.
        string className = "MiviBexFC_Port_Stats";
        // Backing fields for the parameters below; matchesRequestedPair and the filter read these
        // fields directly, while ProcessRecord uses both the fields and the properties, which
        // return the same arrays.
        uint[] hostHandle;
        ulong[] phyPortHandle;
        String[] computerName;
        PSCredential credential;
        CimSession[] cimSession;

        // Mandatory in every parameter set; entry i pairs with PhyPortHandle[i] and, when given,
        // with ComputerName[i] or CimSession[i].
        [ValidateNotNull]
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, Position = 0)]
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

        // On the CIM-session path its length must equal HostHandle's, which
        // ExecuteRemoteCimsession checks; the REST path reads it by the position of each computer.
        [ValidateNotNull]
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, Position = 1)]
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

        // Only in the REST set; each entry must pass Utils.ValidateIPAddress, and the loop reads
        // hostHandle[i] and phyPortHandle[i] for entry i, so the handle arrays need at least as
        // many entries.
        [ValidateNotNull]
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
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


        // Mandatory in the REST set and passed to both REST calls made per computer, the handle
        // check and the stats fetch.
        [ValidateNotNull]
        [Parameter(ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true, ParameterSetName = "REST")]
        [Credential()]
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


        // The parameter sets keep this apart from ComputerName, so a non-null value here selects
        // the CIM-session path; its count must equal HostHandle's.
        [ValidateNotNull]
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        public CimSession[] CimSession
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


        // Holds every row gathered from the chosen source before filtering; it is recreated at the
        // start of each ProcessRecord, so rows from one pipeline record don't carry into the next,
        // and each filter stage replaces it with that stage's result.
        List<QuavatraMiviBexPortDriverStatsInternal> portDriverStatsObjectsUnfiltered;
        // Holds the rows left after filtering; ProcessRecord writes them and then clears the list.
        List<QuavatraMiviBexPortDriverStatsInternal> portDriverStatsObjects;

        // True when obj matches the HostHandle and computer requested at the given index, where
        // those are given for that index.
        Boolean matchesRequestedPair(QuavatraMiviBexPortDriverStatsInternal obj, int index)
        {
            // The host check applies only when index is inside HostHandle and either the two
            // handle arrays are the same length or computer names were given. For example, on a
            // local call with HostHandle {1} and PhyPortHandle {10,20}, the lengths differ and
            // ComputerName is null, so paired is false and a row with PhyPortHandle 10 passes at
            // index 0 whatever its host.
            Boolean paired = hostHandle != null && index < hostHandle.Length && (hostHandle.Length == phyPortHandle.Length || computerName != null);
            if (paired && hostHandle[index] != obj.HostHandle)
            {
                return false;
            }
            // The computer comes from CimSession first and then from ComputerName; when neither
            // has an entry at index, as on the local path, it stays null and any computer matches,
            // which lets local rows with a null PSComputerName through.
            String requestedComputer = null;
            if (cimSession != null && index < cimSession.Length)
            {
                requestedComputer = cimSession[index].ComputerName;
            }
            else if (computerName != null && index < computerName.Length)
            {
                requestedComputer = computerName[index];
            }
            // The comparison ignores case, so "Server1" requested matches a row tagged "server1".
            return requestedComputer == null || String.Equals(requestedComputer, obj.PSComputerName, StringComparison.OrdinalIgnoreCase);
        }

        // Narrows in two stages, each replacing portDriverStatsObjectsUnfiltered with its output
        // so the next stage sees only the reduced set. A requested value with no matching row
        // stops the cmdlet with a terminating error.
        void filterPortObjectsOnSelections()
        {
            Boolean portDriverStatsObjChanges = false;
            if ((hostHandle != null) || (phyPortHandle != null))
            {
                portDriverStatsObjChanges = true;
            }
            if (portDriverStatsObjChanges == true)
            {
                portDriverStatsObjects = new List<QuavatraMiviBexPortDriverStatsInternal>();
                if (hostHandle != null)
                {
                    portDriverStatsObjects.Clear();
                    foreach (uint hostHandleVal in hostHandle)
                    {
                        // Keeps every row whose HostHandle equals the current requested value, in
                        // request order; a HostHandle requested twice adds its rows twice.
                        IEnumerable<QuavatraMiviBexPortDriverStatsInternal> requestedObjects = portDriverStatsObjectsUnfiltered.Where(obj => obj.HostHandle.Equals(hostHandleVal));
                        // ThrowTerminatingError does not return, so the first unmatched HostHandle
                        // ends the cmdlet and later values are not checked.
                        if (requestedObjects.Count() == 0)
                        {
                            ErrorRecord error = Utils.TerminateException(className, "HostHandle", Convert.ToString(hostHandleVal), this);
                            ThrowTerminatingError(error);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPortDriverStatsInternal requestedObject in requestedObjects)
                            {
                                portDriverStatsObjects.Add(requestedObject);
                            }
                        }
                    }
                    // filter the objects found
                    portDriverStatsObjectsUnfiltered.Clear();
                    // Copies into a new list, so clearing portDriverStatsObjects at the next stage
                    // leaves these rows in place for that stage to read.
                    portDriverStatsObjectsUnfiltered = new List<QuavatraMiviBexPortDriverStatsInternal>(portDriverStatsObjects);
                    WriteVerbose(portDriverStatsObjectsUnfiltered.ToString());
                }
                if (phyPortHandle != null)
                {
                    portDriverStatsObjects.Clear();
                    // Example: HostHandle {1,2}, PhyPortHandle {10,20}, rows (1,10), (1,20),
                    // (2,20). Stage one keeps all three; index 0 keeps (1,10); index 1 wants 20
                    // with host 2, so (2,20) is kept and (1,20) dropped, leaving (1,10) and
                    // (2,20).
                    for (int pairIndex = 0; pairIndex < phyPortHandle.Length; pairIndex++)
                    {
                        ulong phyPortHandleVal = phyPortHandle[pairIndex];
                        int requestedIndex = pairIndex;
                        // A row is kept when its PhyPortHandle equals the requested value and it
                        // matches the HostHandle and computer given at the same index, so handles
                        // are filtered as pairs.
                        IEnumerable<QuavatraMiviBexPortDriverStatsInternal> requestedObjects = portDriverStatsObjectsUnfiltered.Distinct().Where(obj => obj.PhyPortHandle.Equals(phyPortHandleVal) && matchesRequestedPair(obj, requestedIndex));
                        if (requestedObjects.Count() == 0)
                        {
                            ErrorRecord error = Utils.TerminateException(className, "PhyPortHandle", Convert.ToString(phyPortHandleVal), this);
                            ThrowTerminatingError(error);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPortDriverStatsInternal requestedObject in requestedObjects)
                            {
                                portDriverStatsObjects.Add(requestedObject);
                            }
                        }
                    }
                    // filter the objects found
                    portDriverStatsObjectsUnfiltered.Clear();
                    portDriverStatsObjectsUnfiltered = new List<QuavatraMiviBexPortDriverStatsInternal>(portDriverStatsObjects);
                    WriteVerbose(portDriverStatsObjectsUnfiltered.ToString());
                }
            }
            else
            {
                // With no handle selection at all, every gathered row passes through unchanged.
                portDriverStatsObjects = new List<QuavatraMiviBexPortDriverStatsInternal>(portDriverStatsObjectsUnfiltered);
                WriteVerbose(portDriverStatsObjects.ToString());
            }
        }

        // Asks the server whether the pair exists. HostHandle 3 and PhyPortHandle 7 give
        // "verifyhandles?HostHandle=3&PhyPortHandle=7". The result is true at the first returned
        // item whose ReturnCode converts to 0; null output or no zero code gives false, which
        // ProcessRecord turns into a terminating error.
        Boolean ValidateHandlesOnRESTServer(String ComputerName, uint hhdl, ulong phdl)
        {
            Boolean validHandleExists = false;
            String parameters = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
            WriteDebug(parameters.ToString());
            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", parameters, "Get");
            if (output != null)
            {
                foreach (var outputItem in output)
                {
                    if (Convert.ToInt32(outputItem.Properties["ReturnCode"].Value) == 0)
                    {
                        validHandleExists = true;
                        break;
                    }
                }
            }
            return validHandleExists;
        }
        // Only properties named FcPortStatsData are read; their value is cast to an object array
        // whose elements each become one row tagged with ComputerName. A null property value
        // converts to 0 for counters and to an empty string for text.
        void ParseRESTOutput(Collection<PSObject> output, String ComputerName)
        {
            foreach (var item in output)
            {
                WriteDebug(item.ToString());
                foreach (PSPropertyInfo properties in item.Properties)
                {
                    WriteDebug("Getting properties");
                    if (properties.Name.Equals("FcPortStatsData"))
                    {
                        WriteDebug("Found FcPortStatsData");
                        object[] propertyObjects = (object[])properties.Value;
                        WriteDebug(propertyObjects.ToString());
                        // retrieve the data one by one
                        foreach (PSObject propertyObject in propertyObjects)
                        {
                            WriteDebug(propertyObject.ToString());
                            QuavatraMiviBexPortDriverStatsInternal temp = new QuavatraMiviBexPortDriverStatsInternal
                            {
                                HostHandle = Convert.ToUInt32(propertyObject.Properties["HostHandle"].Value),
                                PhyPortHandle = Convert.ToUInt64(propertyObject.Properties["PhyPortHandle"].Value),
                                PortName = Convert.ToString(propertyObject.Properties["PortName"].Value),
                                NodeName = Convert.ToString(propertyObject.Properties["NodeName"].Value),
                                PortID = Convert.ToString(propertyObject.Properties["PortID"].Value),
                                ControllerErrorCount = Convert.ToUInt32(propertyObject.Properties["ControllerErrorCount"].Value),
                                DeviceErrorCount = Convert.ToUInt32(propertyObject.Properties["DeviceErrorCount"].Value),
                                IOCount = Convert.ToUInt32(propertyObject.Properties["IOCount"].Value),
                                MegabyteCount = Convert.ToUInt32(propertyObject.Properties["MegabyteCount"].Value),
                                LipResetCount = Convert.ToUInt32(propertyObject.Properties["LipResetCount"].Value),
                                InterruptCount = Convert.ToUInt32(propertyObject.Properties["InterruptCount"].Value),
                                ResultMessage = "Operation Successful",
                                ReturnValue = 0,
                                PSComputerName = Convert.ToString(ComputerName)
                            };
                            portDriverStatsObjectsUnfiltered.Add(temp);
                            WriteDebug(portDriverStatsObjectsUnfiltered.ToString());
                        }
                    }
                }
            }
        }

        // Enumerates each instance of className on this machine; these rows get no PSComputerName,
        // so it stays null. The session is closed and disposed only after the loop has consumed
        // the enumeration.
        void ExecuteLocalCimsession()
        {
            CimSession cimsession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            foreach (CimInstance cimInstance in cimsession.EnumerateInstances("root\\qlgcfc", className))
            {
                QuavatraMiviBexPortDriverStatsInternal tempObject = new QuavatraMiviBexPortDriverStatsInternal();
                tempObject.HostHandle = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);
                tempObject.PhyPortHandle = Convert.ToUInt64(cimInstance.CimInstanceProperties["PhyPortHandle"].Value);
                tempObject.PortName = Convert.ToString(cimInstance.CimInstanceProperties["PortName"].Value);
                tempObject.NodeName = Convert.ToString(cimInstance.CimInstanceProperties["NodeName"].Value);
                tempObject.PortID = Convert.ToString(cimInstance.CimInstanceProperties["PortID"].Value);
                tempObject.ControllerErrorCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["ControllerErrorCount"].Value);
                tempObject.DeviceErrorCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["DeviceErrorCount"].Value);
                tempObject.IOCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["IOCount"].Value);
                tempObject.MegabyteCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["MegabyteCount"].Value);
                tempObject.LipResetCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["LipResetCount"].Value);
                tempObject.InterruptCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["InterruptCount"].Value);
                // ResultMessage and ReturnValue are fixed success values on every source, not read
                // from the instance.
                tempObject.ResultMessage = "Operation Successful";
                tempObject.ReturnValue = 0;

                portDriverStatsObjectsUnfiltered.Add(tempObject);
                WriteVerbose(portDriverStatsObjectsUnfiltered.ToString());
            }
            WriteVerbose("Done enumeration");
            cimsession.Close();
            cimsession.Dispose();
            WriteVerbose("Done closing sessions");
        }

        // Both count checks run before any enumeration: two sessions with HostHandle {1,2} and
        // PhyPortHandle {10} stop at the first check. Every session then contributes all of its
        // rows, and matchesRequestedPair later decides which rows belong to which session through
        // PSComputerName.
        void ExecuteRemoteCimsession()
        {
            if (hostHandle.Count() != phyPortHandle.Count())
            {
                String exceptionMessage = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, exceptionMessage, this);
                ThrowTerminatingError(error);
            }
            if (hostHandle.Count() != CimSession.Count())
            {
                String exceptionMessage = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, exceptionMessage, this);
                ThrowTerminatingError(error);
            }
            foreach (CimSession cim in CimSession)
            {
                foreach (CimInstance cimInstance in cim.EnumerateInstances("root\\qlgcfc", className))
                {
                    QuavatraMiviBexPortDriverStatsInternal tempObject = new QuavatraMiviBexPortDriverStatsInternal();
                    tempObject.HostHandle = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);
                    tempObject.PhyPortHandle = Convert.ToUInt64(cimInstance.CimInstanceProperties["PhyPortHandle"].Value);
                    tempObject.PortName = Convert.ToString(cimInstance.CimInstanceProperties["PortName"].Value);
                    tempObject.NodeName = Convert.ToString(cimInstance.CimInstanceProperties["NodeName"].Value);
                    tempObject.PortID = Convert.ToString(cimInstance.CimInstanceProperties["PortID"].Value);
                    tempObject.ControllerErrorCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["ControllerErrorCount"].Value);
                    tempObject.DeviceErrorCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["DeviceErrorCount"].Value);
                    tempObject.IOCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["IOCount"].Value);
                    tempObject.MegabyteCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["MegabyteCount"].Value);
                    tempObject.LipResetCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["LipResetCount"].Value);
                    tempObject.InterruptCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["InterruptCount"].Value);
                    tempObject.ResultMessage = "Operation Successful";
                    tempObject.ReturnValue = 0;
                    // This is the computer name of the instance's session, which
                    // matchesRequestedPair compares with CimSession[index].ComputerName.
                    tempObject.PSComputerName = Convert.ToString(cimInstance.GetCimSessionComputerName());

                    portDriverStatsObjectsUnfiltered.Add(tempObject);
                    WriteVerbose(portDriverStatsObjectsUnfiltered.ToString());
                }
            }
        }

        // ifSuccess is true on the CIM-session path and whenever at least one REST call returned
        // output; it stays false on the local path. forRemoteSystem is true only on the
        // CIM-session path and picks where the not-found error takes its computer name.
        protected override void ProcessRecord()
        {
            try
            {
                Boolean ifSuccess = false;
                Boolean forRemoteSystem = false;
                // retrieve all the objects
                portDriverStatsObjectsUnfiltered = new List<QuavatraMiviBexPortDriverStatsInternal>();
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        if (credential is null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord error = Utils.TerminateExceptionParamertNotFound(className, "Credential", this);
                            ThrowTerminatingError(error);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        // Each computer is handled in turn: its address is validated and the
                        // handle pair at the same index is verified before its stats are fetched,
                        // so a bad address or unknown pair stops the cmdlet before any row is
                        // written.
                        for (UInt16 index = 0; index < ComputerName.Count(); index++)
                        {
                            if (!Utils.ValidateIPAddress(ComputerName[index]))
                            {
                                ErrorRecord error = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(error);
                            }
                            if (!ValidateHandlesOnRESTServer(ComputerName[index], hostHandle[index], phyPortHandle[index]))
                            {
                                String notFoundHandle = "((HostHandle LIKE '" + hostHandle[index].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[index] + "'))";
                                ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[index]), notFoundHandle, this);
                                ThrowTerminatingError(error);
                            }
                            // The stats call passes no parameters, so narrowing to the requested
                            // handles is left to filterPortObjectsOnSelections.
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName[index], credential, "fcportstats", null, "Get");
                            if (output != null)
                            {
                                ParseRESTOutput(output, ComputerName[index]);
                                // Set once any server returns output, even if other servers
                                // returned null.
                                ifSuccess = true;
                            }
                        }
                    }
                    else
                    {
                        ExecuteLocalCimsession();
                    }
                }
                else
                {
                    // Set without a condition once ExecuteRemoteCimsession returns, because its
                    // count checks have already passed.
                    ExecuteRemoteCimsession();
                    ifSuccess = true;
                    forRemoteSystem = true;
                }
                filterPortObjectsOnSelections();
                // ifSuccess selects the output type: QuavatraMiviBexPortDriverStats includes
                // PSComputerName, while the local QuavatraMiviBexPortDriverStatsLocal type omits
                // it.
                if (ifSuccess)
                {
                    WriteVerbose("Before Printing");
                    WriteVerbose("portDriverObjects.Count = " + portDriverStatsObjects.Count);
                    if (portDriverStatsObjects.Count > 0)
                    {
                        foreach (QuavatraMiviBexPortDriverStatsInternal portDriverStatsObj in portDriverStatsObjects)
                        {
                            WriteVerbose("portObjects printing ");
                            QuavatraMiviBexPortDriverStats temp = new QuavatraMiviBexPortDriverStats();
                            temp.PortName = portDriverStatsObj.PortName;
                            temp.NodeName = portDriverStatsObj.NodeName;
                            temp.PortID = portDriverStatsObj.PortID;
                            temp.ControllerErrorCount = portDriverStatsObj.ControllerErrorCount;
                            temp.DeviceErrorCount = portDriverStatsObj.DeviceErrorCount;
                            temp.IOCount = portDriverStatsObj.IOCount;
                            temp.MegabyteCount = portDriverStatsObj.MegabyteCount;
                            temp.LipResetCount = portDriverStatsObj.LipResetCount;
                            temp.InterruptCount = portDriverStatsObj.InterruptCount;
                            temp.ResultMessage = portDriverStatsObj.ResultMessage;
                            temp.ReturnValue = portDriverStatsObj.ReturnValue;
                            temp.PSComputerName = portDriverStatsObj.PSComputerName;
                            WriteObject(temp);
                        }
                        portDriverStatsObjects.Clear();
                    }
                    else
                    {
                        // ThrowTerminatingError does not return, so only index 0 is reported, with
                        // its computer name taken from CimSession[0] on the CIM-session path and
                        // from ComputerName[0] otherwise.
                        for (UInt16 index = 0; index < hostHandle.Count(); index++)
                        {
                            String notFoundHandle = "((HostHandle LIKE '" + hostHandle[index].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[index] + "'))";
                            String PCName = "";
                            if (forRemoteSystem)
                            {
                                PCName = Convert.ToString(CimSession[index].ComputerName);
                            }
                            else
                            {
                                PCName = Convert.ToString(ComputerName[index]);
                            }
                            ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperation(className, PCName, notFoundHandle, this);
                            ThrowTerminatingError(error);
                        }
                    }
                    WriteVerbose("After Printing");
                }
                else
                {
                    // Reached on the local path and also on the REST path when no server returned
                    // output; an empty result is reported against "localhost" with the first
                    // handle pair.
                    if (portDriverStatsObjects.Count > 0)
                    {
                        foreach (QuavatraMiviBexPortDriverStatsInternal portDriverStatsObj in portDriverStatsObjects)
                        {
                            QuavatraMiviBexPortDriverStatsLocal temp = new QuavatraMiviBexPortDriverStatsLocal();
                            temp.PortName = portDriverStatsObj.PortName;
                            temp.NodeName = portDriverStatsObj.NodeName;
                            temp.PortID = portDriverStatsObj.PortID;
                            temp.ControllerErrorCount = portDriverStatsObj.ControllerErrorCount;
                            temp.DeviceErrorCount = portDriverStatsObj.DeviceErrorCount;
                            temp.IOCount = portDriverStatsObj.IOCount;
                            temp.MegabyteCount = portDriverStatsObj.MegabyteCount;
                            temp.LipResetCount = portDriverStatsObj.LipResetCount;
                            temp.InterruptCount = portDriverStatsObj.InterruptCount;
                            temp.ResultMessage = portDriverStatsObj.ResultMessage;
                            temp.ReturnValue = portDriverStatsObj.ReturnValue;
                            WriteObject(temp);
                        }
                        portDriverStatsObjects.Clear();
                    }
                    else
                    {
                        String notFoundHandle = "((HostHandle LIKE '" + hostHandle[0].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[0] + "'))";
                        ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", notFoundHandle, this);
                        ThrowTerminatingError(error);
                    }
                }
            }
            catch (CimException Ex)
            {
                WriteError(new ErrorRecord(Ex, "CimException", ErrorCategory.NotSpecified, null));
            }
        }

    }

    /// <summary>
    /// The row type shared by all three sources and the filter; it keeps both handles for
    /// filtering, and both output types drop them.
    /// </summary>
    class QuavatraMiviBexPortDriverStatsInternal
    {
        public uint HostHandle;
        public ulong PhyPortHandle;
        public String PortName;
        public String NodeName;
        public String PortID;
        public uint ControllerErrorCount;
        public uint DeviceErrorCount;
        public uint IOCount;
        public uint MegabyteCount;
        public uint LipResetCount;
        public uint InterruptCount;
        public String ResultMessage;
        public uint ReturnValue;
        /// <summary>
        /// Set to the REST ComputerName or to the CIM session's computer name; the local path
        /// leaves it null.
        /// </summary>
        public String PSComputerName;
    }

    /// <summary>
    /// The output type for the REST and CIM-session paths: the internal row without its two
    /// handles.
    /// </summary>
    class QuavatraMiviBexPortDriverStats
    {
        public String PortName;
        public String NodeName;
        public String PortID;
        public uint ControllerErrorCount;
        public uint DeviceErrorCount;
        public uint IOCount;
        public uint MegabyteCount;
        public uint LipResetCount;
        public uint InterruptCount;
        public String ResultMessage;
        public uint ReturnValue;
        public String PSComputerName;
    }

    /// <summary>
    /// Same as QuavatraMiviBexPortDriverStats without PSComputerName, used for results from the
    /// local machine.
    /// </summary>
    class QuavatraMiviBexPortDriverStatsLocal
    {
        public String PortName;
        public String NodeName;
        public String PortID;
        public uint ControllerErrorCount;
        public uint DeviceErrorCount;
        public uint IOCount;
        public uint MegabyteCount;
        public uint LipResetCount;
        public uint InterruptCount;
        public String ResultMessage;
        public uint ReturnValue;
    }
}
