/*
 * Gets port target records and writes them to the pipeline as QuavatraMiviBexTarget objects,
 * keeping only those that match the selection parameters the caller passes. Each ProcessRecord
 * call fills the shared targetObjectsUnfiltered list from one source, chosen by the bound
 * parameters: a REST request to each ComputerName, each CimSession given, or a session the cmdlet
 * opens on the local machine. filterTargetObjectsOnSelections then narrows that list one selection
 * parameter at a time and leaves the result in targetObjects, which ProcessRecord writes out and
 * clears. Both lists are instance state, so the fill, filter and write steps have to run in that
 * order within one ProcessRecord call.
 */
namespace GarsaRel
{
    using Microsoft.Management.Infrastructure;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Management.Automation;
    using System.Security.Cryptography.X509Certificates;    

    /// <summary>
    /// The cmdlet runs as Get-MRVLFCPortTarget. CimSession belongs to the CIM parameter set, and
    /// ComputerName and Credential belong to the REST set. Every other parameter has no set name,
    /// so it belongs to all sets and acts as a filter whatever the source of the records.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "MRVLFCPortTarget")]
    [OutputType(typeof(QuavatraMiviBexTarget))]        
    public class QuavatraMiviBexCmdletsTarget : PSCmdlet
    {
        /// <summary>
        /// Each of these fields backs one parameter. A null value means the parameter was not
        /// bound, and filterTargetObjectsOnSelections uses that test to decide which selections
        /// apply. ValidateNotNull keeps a bound value from being null, but an empty array still
        /// passes. Its filter block then finds no matches, so the result becomes empty and nothing
        /// is written.
        /// </summary>
        uint[] hostHandle = null;
        CimSession[] cimSession = null;
        string[] computerName = null;
        PSCredential credential = null;
        ulong[] portHandle = null;
        uint[] targetHandle = null;
        string[] nodeWWN = null;
        string[] portWWN = null;
        string[] portID = null;
        ushort[] targetID = null;
        ushort[] path = null;
        string[] targetVendorID = null;
        string[] targetProductID = null;
        string[] targetRevision = null;
        ushort[] deviceID = null;
        ushort[] targetBaseLunNumber = null;        
        EnumTargetType[] targetType = null;
        string[] serialNumber = null;
        string[] congestionCurrentState = null;
        string[] remoteType = null;
        string[] sessionState = null;
        string[] secureMode = null;
        string[] status = null;
        string[] linkStatus = null;
        string[] virtualLane = null;
        string[] ioThrottling = null;

        /// <summary>
        /// Working list for the current record. The REST, local CIM or remote CIM reader fills it.
        /// Each filter step then replaces it with a new list that holds only the targets that
        /// passed, so later steps see only the narrowed set.
        /// </summary>
        List<QuavatraMiviBexTarget> targetObjectsUnfiltered;
        /// <summary>
        /// Result list that ProcessRecord writes out. filterTargetObjectsOnSelections creates it
        /// anew on every call. It holds either the collected matches or, when no selection is
        /// bound, a copy of every collected target.
        /// </summary>
        List<QuavatraMiviBexTarget> targetObjects;

        // Define HostHandle parameter
        [Parameter(Position = 0,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public uint[] HostHandle
        {
            // HostHandle binds by position 0 and also from pipeline input, either as a piped value
            // of a fitting type or as the HostHandle property of a piped object. It is also the
            // first selection that the filter applies.
            get { return hostHandle; }
            set { hostHandle = value; }
        }

        // Define CimSession parameter
        [Parameter(Position = 1,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true,
            ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            // Bound only in the CIM set. When it is present, ProcessRecord reads targets through
            // each of these sessions and opens no session of its own. The caller owns these
            // sessions, and nothing in this cmdlet closes them.
            get { return cimSession; }
            set { cimSession = value; }
        }

        // Define ComputerName parameter
        [Parameter(Position = 2,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true,
            ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            // Bound only in the REST set. Each name must pass Utils.ValidateIPAddress before a
            // request is sent to it. The same text is then stored on every target read from that
            // server as PSComputerName.
            get { return computerName; }
            set { computerName = value; }
        }

        /* Credential provides admin credentials for REST call */
        [Parameter(Position = 3,
            ValueFromPipeline = false,
            ValueFromPipelineByPropertyName = false,
            Mandatory = true,
            ParameterSetName = "REST")]
        [ValidateNotNull]
        [Credential]
        public PSCredential Credential
        {
            // Mandatory in the REST set and never taken from the pipeline. It is passed unchanged
            // to Utils.ExecuteRESTMethod for every ComputerName in the list.
            get { return credential; }
            set { credential = value; }
        }

        // Define PortHandle parameter
        [Parameter]
        [ValidateNotNull]
        public ulong[] PortHandle
        {
            // PortHandle is ulong, while HostHandle and TargetHandle are uint, which matches the
            // conversions the readers use. A number too large for the parameter type is rejected
            // at binding, before any record is read.
            get { return portHandle; }
            set { portHandle = value; }
        }

        // Define TargetHandle parameter
        [Parameter]
        [ValidateNotNull]
        public uint[] TargetHandle
        {
            // TargetHandle values are compared after HostHandle and PortHandle have already
            // narrowed the list, so a handle only matches targets that are still left at that
            // point.
            get { return targetHandle; }
            set { targetHandle = value; }
        }

        // Define NodeWWN parameter
        [Parameter]
        [ValidateNotNull]
        public string[] NodeWWN
        {
            get { return nodeWWN; }
            set { nodeWWN = value; }
        }

        // Define PortWWN parameter
        [Parameter]
        [ValidateNotNull]
        public string[] PortWWN
        {
            get { return portWWN; }
            set { portWWN = value; }
        }

        // Define PortID parameter
        [Parameter]
        [ValidateNotNull]
        public string[] PortID
        {
            get { return portID; }
            set { portID = value; }
        }

        // Define TargetID parameter
        [Parameter]
        [ValidateNotNull]
        public ushort[] TargetID
        {
            // TargetID, Path, DeviceID and TargetBaseLunNumber are ushort, so the values the
            // caller can bind range from 0 to 65535. The readers convert the record fields to the
            // same width.
            get { return targetID; }
            set { targetID = value; }
        }

        // Define Path parameter
        [Parameter]
        [ValidateNotNull]
        public ushort[] Path
        {
            get { return path; }
            set { path = value; }
        }

        // Define TargetVendorID parameter
        [Parameter]
        [ValidateNotNull]
        public string[] TargetVendorID
        {
            get { return targetVendorID; }
            set { targetVendorID = value; }
        }

        // Define TargetProductID parameter
        [Parameter]
        [ValidateNotNull]
        public string[] TargetProductID
        {
            get { return targetProductID; }
            set { targetProductID = value; }
        }
        // Define TargetRevision parameter
        [Parameter]
        [ValidateNotNull]
        public string[] TargetRevision
        {
            get { return targetRevision; }
            set { targetRevision = value; }
        }

        // Define DeviceID parameter
        [Parameter]
        [ValidateNotNull]
        public ushort[] DeviceID
        {
            get { return deviceID; }
            set { deviceID = value; }
        }

        // Define TargetBaseLunNumber parameter
        [Parameter]
        [ValidateNotNull]
        public ushort[] TargetBaseLunNumber
        {
            get { return targetBaseLunNumber; }
            set { targetBaseLunNumber = value; }
        }
        
        /// <summary>
        /// TargetType takes EnumTargetType values, so PowerShell turns the given names into enum
        /// values at binding, and the filter then compares enum values rather than text.
        /// </summary>
        [Parameter]
        [ValidateNotNull]
        public EnumTargetType[] TargetType
        {
            get { return targetType; }
            set { targetType = value; }
        }

        // Define SerialNumber parameter
        [Parameter]
        [ValidateNotNull]
        public string[] SerialNumber
        {
            get { return serialNumber; }
            set { serialNumber = value; }
        }

        // Define CongestionCurrentState parameter
        [Parameter]
        [ValidateNotNull]
        public string[] CongestionCurrentState
        {
            get { return congestionCurrentState; }
            set { congestionCurrentState = value; }
        }

        // Define RemoteType parameter
        [Parameter]
        [ValidateNotNull]
        public string[] RemoteType
        {
            get { return remoteType; }
            set { remoteType = value; }
        }

        // Define SessionState parameter
        [Parameter]
        [ValidateNotNull]
        public string[] SessionState
        {
            get { return sessionState; }
            set { sessionState = value; }
        }

        // Define SecureMode parameter
        [Parameter]
        [ValidateNotNull]
        public string[] SecureMode
        {
            get { return secureMode; }
            set { secureMode = value; }
        }

        // Define Status parameter
        [Parameter]
        [ValidateNotNull]
        public string[] Status
        {
            get { return status; }
            set { status = value; }
        }

        // Define LinkStatus parameter
        [Parameter]
        [ValidateNotNull]
        public string[] LinkStatus
        {
            get { return linkStatus; }
            set { linkStatus = value; }
        }

        // Define VirtualLane parameter
        [Parameter]
        [ValidateNotNull]
        public string[] VirtualLane
        {
            get { return virtualLane; }
            set { virtualLane = value; }
        }

        // Define IOThrottling parameter
        [Parameter]
        [ValidateNotNull]
        public string[] IOThrottling
        {
            get { return ioThrottling; }
            set { ioThrottling = value; }
        }

        AppDomain domain;

        /// <summary>
        /// Runs once per command, before any record.
        /// </summary>
        protected override void BeginProcessing()
        {
        }

        /// <summary>
        /// Runs once after all pipeline input is handled, and forces a collection.
        /// </summary>
        protected override void EndProcessing()
        {
            GC.Collect();
        }

        //**************************************************************
        //  filterTargetObjectsOnSelections
        //      This function removes the objects in the list that do not match select parameter values
        //
        void filterTargetObjectsOnSelections()
        {

            // Binding any one selection turns filtering on. When none is bound, the else branch at
            // the end copies every collected target into targetObjects unchanged.
            bool enableFilter = false;
            if ((hostHandle != null) || (portHandle != null) ||
                 (targetHandle != null) ||(nodeWWN != null) || (portWWN != null) || (portID != null) ||
                (targetID != null) || (path != null) || (targetVendorID != null) || (targetProductID != null) || (targetRevision != null) ||
                (deviceID != null) || (targetBaseLunNumber != null) || (targetType != null) || (serialNumber != null) ||
                (congestionCurrentState != null) || (remoteType != null) || (sessionState != null) || (secureMode != null) ||
                (status != null) || (linkStatus != null) || (virtualLane != null) || (ioThrottling != null))
            {
                enableFilter = true;
            }

            // For certain keyfields, validate that the user parameter exists.
            if (enableFilter)
            {
                // A fresh result list on each call keeps results from an earlier pipeline record
                // out of this one. The blocks below run in a fixed order. Each block is an AND
                // step over what the earlier blocks kept, and the values within one parameter are
                // ORed. For example, HostHandle 1,2 together with PortHandle 7 keeps the targets
                // on host 1 or host 2 that also have port handle 7.
                targetObjects = new List<QuavatraMiviBexTarget>();
                if (hostHandle != null)
                {
                    // targetObjects still holds the previous block's survivors, so it is cleared
                    // first and the matches for this parameter are gathered from scratch.
                    targetObjects.Clear();
                    foreach (uint hst in this.hostHandle)
                    {
                        // The query is deferred. Count() below runs it once to test for a match,
                        // and the foreach runs it again to copy the matches. Both runs enumerate
                        // targetObjectsUnfiltered, not targetObjects, so adding to targetObjects
                        // inside the loop does not disturb the enumeration.
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where obj.HostHandle.Equals(hst)
                            select obj;

                        // Every requested value has to match at least one remaining target. If one
                        // does not, the whole command ends with an error that names the parameter
                        // and the value, and nothing from this record is written.
                        if (query.Count() == 0)
                        {
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "HostHandle", Convert.ToString(hst), this);
                            ThrowTerminatingError(error);
                        }

                        // Matches are appended once per requested value. A value given twice, such
                        // as HostHandle 1,1, therefore adds the same targets twice, and they are
                        // written twice.
                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    // Replacing the working list with a copy of targetObjects is what carries the
                    // narrowing on to the next block. It has to be a separate list, because the
                    // next block clears targetObjects and a shared list would be emptied with it.
                    // Only the lists are separate; both refer to the same target objects.
                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                    // List.ToString returns the list's type name, so this verbose line only marks
                    // that the step finished. It shows neither the targets nor a count.
                    WriteVerbose(targetObjectsUnfiltered.ToString());
                }

                if (portHandle != null)
                {
                    targetObjects.Clear();
                    foreach (ulong pst in this.portHandle)
                    {
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where obj.PortHandle.Equals(pst)
                            select obj;

                        // This check runs against the list HostHandle has already narrowed. A port
                        // handle that exists on some collected target, but not on any of the
                        // selected hosts, therefore still ends the command as not found. Every
                        // later block follows the same rule with respect to all the blocks before
                        // it.
                        if (query.Count() == 0)
                        {
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "PortHandle", Convert.ToString(pst), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                    WriteVerbose(targetObjectsUnfiltered.ToString());
                }

                if (targetHandle != null)
                {
                    targetObjects.Clear();
                    foreach (uint tgtst in this.targetHandle)
                    {
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where obj.TargetHandle.Equals(tgtst)
                            select obj;

                        if (query.Count() == 0)
                        {
                            // Convert.ToString turns the numeric value into its decimal text for
                            // the error message, so TargetHandle 12 is reported as "12".
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "TargetHandle", Convert.ToString(tgtst), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                    WriteVerbose(targetObjectsUnfiltered.ToString());
                }

                // From here on, text selections are compared with String.Equals(string, string),
                // which is ordinal and case-sensitive. A NodeWWN given in different letter case,
                // or with different separators, does not match and ends the command as not found.
                if (nodeWWN != null)
                {
                    targetObjects.Clear();
                    foreach (string nwn in this.nodeWWN)
                    {
                        // Targets from the REST and remote CIM readers hold an empty string where
                        // the source had no value, while the local reader can leave null. A bound
                        // selection is never null, so a null field never matches.
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where String.Equals(obj.NodeWWN, nwn)
                            select obj;

                        if (query.Count() == 0)
                        {
                            // Convert.ToString returns a string argument unchanged, so the error
                            // carries the exact text the caller typed.
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "NodeWWN", Convert.ToString(nwn), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                    WriteVerbose(targetObjectsUnfiltered.ToString());

                }

                if (portWWN != null)
                {
                    targetObjects.Clear();
                    foreach (string pwn in this.portWWN)
                    {
                        // PortWWN is matched after NodeWWN, so when both are given, a target must
                        // satisfy one value from each list to survive.
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where String.Equals(obj.PortWWN, pwn)
                            select obj;

                        if (query.Count() == 0)
                        {
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "PortWWN", Convert.ToString(pwn), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }

                    }

                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                    WriteVerbose(targetObjectsUnfiltered.ToString());
                }

                if (portID != null)
                {
                    targetObjects.Clear();
                    foreach (string pid in this.portID)
                    {
                        // PortID is compared as text, not as a number, so two spellings of the
                        // same identifier count as different values.
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where String.Equals(obj.PortID, pid)
                            select obj;

                        if (query.Count() == 0)
                        {
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "PortID", Convert.ToString(pid), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                    WriteVerbose(targetObjectsUnfiltered.ToString());
                }

                if (targetID != null)
                {
                    targetObjects.Clear();
                    foreach (ushort tid in this.targetID)
                    {
                        // The numeric blocks compare values with Equals rather than as text, so
                        // formatting differences in what the caller typed do not matter once
                        // binding has converted the value.
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where obj.TargetID.Equals(tid)
                            select obj;

                        if (query.Count() == 0)
                        {
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "TargetID", Convert.ToString(tid), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                    WriteVerbose(targetObjectsUnfiltered.ToString());
                }

                if (path != null)
                {
                    targetObjects.Clear();
                    foreach (ushort p in this.path)
                    {
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where obj.Path.Equals(p)
                            select obj;

                        if (query.Count() == 0)
                        {
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "Path", Convert.ToString(p), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                    WriteVerbose(targetObjectsUnfiltered.ToString());
                }

                if (targetVendorID != null)
                {
                    targetObjects.Clear();
                    foreach (string vendorid in this.targetVendorID)
                    {
                        // The vendor, product and revision selections are exact text comparisons
                        // too, so any trailing spaces stored in a record field must also appear in
                        // the value the caller passes.
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where String.Equals(obj.TargetVendorID, vendorid)
                            select obj;

                        if (query.Count() == 0)
                        {
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "TargetVendorID", Convert.ToString(vendorid), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                    WriteVerbose(targetObjectsUnfiltered.ToString());
                }

                if (targetProductID != null)
                {
                    targetObjects.Clear();
                    foreach (string productid in this.targetProductID)
                    {
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where String.Equals(obj.TargetProductID, productid)
                            select obj;

                        if (query.Count() == 0)
                        {
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "TargetProductID", Convert.ToString(productid), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                    WriteVerbose(targetObjectsUnfiltered.ToString());
                }

                if (targetRevision != null)
                {
                    targetObjects.Clear();
                    foreach (string revision in this.targetRevision)
                    {
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where String.Equals(obj.TargetRevision, revision)
                            select obj;

                        if (query.Count() == 0)
                        {
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "TargetRevision", Convert.ToString(revision), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                    WriteVerbose(targetObjectsUnfiltered.ToString());
                }

                if (deviceID != null)
                {
                    targetObjects.Clear();
                    foreach (ushort did in this.deviceID)
                    {
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where obj.DeviceID.Equals(did)
                            select obj;

                        if (query.Count() == 0)
                        {
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "DeviceID", Convert.ToString(did), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                    WriteVerbose(targetObjectsUnfiltered.ToString());
                }

                if (targetBaseLunNumber != null)
                {
                    targetObjects.Clear();
                    foreach (ushort blun in this.targetBaseLunNumber)
                    {
                        // TargetBaseLunNumber matches only the single base number stored on a
                        // target. It does not search the LunInfo or LunList arrays.
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where obj.TargetBaseLunNumber.Equals(blun)
                            select obj;

                        if (query.Count() == 0)
                        {
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "TargetBaseLunNumber", Convert.ToString(blun), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                    WriteVerbose(targetObjectsUnfiltered.ToString());
                }

                if (targetType != null)
                {
                    targetObjects.Clear();
                    foreach (EnumTargetType ttype in this.targetType)
                    {
                        // Enum equality compares the underlying numbers. The readers cast whatever
                        // number the source returned to EnumTargetType, so a record whose number
                        // has no named member matches none of the names the caller can bind.
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where obj.TargetType.Equals(ttype)
                            select obj;

                        if (query.Count() == 0)
                        {
                            // Convert.ToString on an enum gives the member name, or the bare
                            // number if no member has that value, and that text goes into the
                            // error.
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "TargetType", Convert.ToString(ttype), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                    WriteVerbose(targetObjectsUnfiltered.ToString());
                }

                if (serialNumber != null)
                {
                    targetObjects.Clear();
                    foreach (string sno in this.serialNumber)
                    {
                        // Serial numbers are compared exactly like the other text fields: ordinal,
                        // case-sensitive and whole-string, with no prefix or partial matching.
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where String.Equals(obj.SerialNumber, sno)
                            select obj;

                        if (query.Count() == 0)
                        {
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "SerialNumber", Convert.ToString(sno), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                    WriteVerbose(targetObjectsUnfiltered.ToString());
                }

                if (congestionCurrentState != null)
                {
                    targetObjects.Clear();
                    foreach (string css in this.congestionCurrentState)
                    {
                        // Congestion, remote type, session state and secure mode are all stored as
                        // text on the target, so the caller must pass the exact strings the source
                        // reports, not numbers or enum names.
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where String.Equals(obj.CongestionCurrentState, css)
                            select obj;

                        if (query.Count() == 0)
                        {
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "CongestionCurrentState", Convert.ToString(css), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                    WriteVerbose(targetObjectsUnfiltered.ToString());
                }
                
                if (remoteType != null)
                {
                    targetObjects.Clear();
                    foreach (string rtype in this.remoteType)
                    {
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where String.Equals(obj.RemoteType, rtype)
                            select obj;

                        if (query.Count() == 0)
                        {
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "RemoteType", Convert.ToString(rtype), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                    WriteVerbose(targetObjectsUnfiltered.ToString());
                }

                if (sessionState != null)
                {
                    targetObjects.Clear();
                    foreach (string ss in this.sessionState)
                    {
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where String.Equals(obj.SessionState, ss)
                            select obj;

                        if (query.Count() == 0)
                        {
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "SessionState", Convert.ToString(ss), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                    WriteVerbose(targetObjectsUnfiltered.ToString());
                }

                if (secureMode != null)
                {
                    targetObjects.Clear();
                    foreach (string smode in this.secureMode)
                    {
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where String.Equals(obj.SecureMode, smode)
                            select obj;

                        if (query.Count() == 0)
                        {
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "SecureMode", Convert.ToString(smode), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                    WriteVerbose(targetObjectsUnfiltered.ToString());
                }
                
                if (status != null)
                {
                    targetObjects.Clear();
                    foreach (string statuss in this.status)
                    {
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where String.Equals(obj.Status, statuss)
                            select obj;

                        if (query.Count() == 0)
                        {
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "Status", Convert.ToString(statuss), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    // The last four blocks hand on the narrowed set in the same way but write no
                    // verbose marker.
                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                }

                if (linkStatus != null)
                {
                    targetObjects.Clear();
                    foreach (string lstatus in this.linkStatus)
                    {
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where String.Equals(obj.LinkStatus, lstatus)
                            select obj;

                        if (query.Count() == 0)
                        {
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "LinkStatus", Convert.ToString(lstatus), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                }

                if (virtualLane != null)
                {
                    targetObjects.Clear();
                    foreach (string vlane in this.virtualLane)
                    {
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where String.Equals(obj.VirtualLane, vlane)
                            select obj;

                        if (query.Count() == 0)
                        {
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "VirtualLane", Convert.ToString(vlane), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                }

                if (ioThrottling != null)
                {
                    targetObjects.Clear();
                    foreach (string iots in this.ioThrottling)
                    {
                        IEnumerable<QuavatraMiviBexTarget> query =
                            from obj in targetObjectsUnfiltered
                            where String.Equals(obj.IOThrottling, iots)
                            select obj;

                        if (query.Count() == 0)
                        {
                            var error = Utils.TerminateException("MiviBexFC_Port_Target", "IOThrottling", Convert.ToString(iots), this);
                            ThrowTerminatingError(error);
                        }

                        foreach (var tgt in query)
                        {
                            targetObjects.Add(tgt);
                        }
                    }

                    // After the final block, targetObjects and targetObjectsUnfiltered hold the
                    // same targets in two separate lists. ProcessRecord writes from targetObjects.
                    targetObjectsUnfiltered.Clear();
                    targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>(targetObjects);
                }
            }
            else
            {
                // No selection is bound, so every collected target is copied into a new list.
                // Clearing targetObjects after writing therefore leaves the working list
                // untouched.
                targetObjects = new List<QuavatraMiviBexTarget>(targetObjectsUnfiltered);
                WriteVerbose(targetObjects.ToString());
            }
        } 

        //**************************************************************
        //  ParseRESTOutput
        //      This function parses the REST output and copy to the class member 
        //      in order to write to the output.
        //
        void ParseRESTOutput(Collection<PSObject> output, String ComputerName)
        {
            // Each PSObject returned by the REST call is scanned property by property, and only a
            // property named exactly FcTargetList is read. Every other property is ignored, so a
            // response without that property adds no targets.
            foreach (PSObject PSObj in output)
            {
                WriteDebug(PSObj.ToString());

                foreach (PSPropertyInfo info in PSObj.Properties)
                {
                    WriteDebug("Getting properties");

                    if (info.Name.Equals("FcTargetList"))
                    {
                        WriteDebug("Found FcTargetList");
                        // The FcTargetList value is cast to Object[], and the foreach below casts
                        // each element to PSObject. Either cast throws InvalidCastException on any
                        // other type, and the CimException handler in ProcessRecord does not catch
                        // that.
                        Object[] temp = (Object[])info.Value;
                        WriteDebug(temp.ToString());

                        foreach (PSObject obj in temp)
                        {
                            // Every field goes through Convert. A null value becomes 0 for a
                            // number and an empty string for text, and numeric text is parsed, so
                            // "12" becomes 12. TargetType is read as a uint, narrowed to int and
                            // cast to EnumTargetType, so 3 becomes the member numbered 3, and a
                            // negative number throws OverflowException. PSComputerName is the
                            // server name this response came from.
                            QuavatraMiviBexTarget targetObject = new QuavatraMiviBexTarget
                            {
                                //Copy the object into class type
                                HostHandle = Convert.ToUInt32(obj.Properties["HostHandle"].Value),
                                PortHandle = Convert.ToUInt64(obj.Properties["PortHandle"].Value),
                                TargetHandle = Convert.ToUInt32(obj.Properties["TargetHandle"].Value),
                                NodeWWN = Convert.ToString(obj.Properties["NodeWWN"].Value),
                                PortWWN = Convert.ToString(obj.Properties["PortWWN"].Value),
                                PortID = Convert.ToString(obj.Properties["PortID"].Value),
                                TargetID = Convert.ToUInt16(obj.Properties["TargetID"].Value),
                                Path = Convert.ToUInt16(obj.Properties["Path"].Value),
                                TargetVendorID = Convert.ToString(obj.Properties["TargetVendorID"].Value),
                                TargetProductID = Convert.ToString(obj.Properties["TargetProductID"].Value),
                                TargetRevision = Convert.ToString(obj.Properties["TargetRevision"].Value),
                                DeviceID = Convert.ToUInt16(obj.Properties["DeviceID"].Value),
                                TargetBaseLunNumber = Convert.ToUInt16(obj.Properties["TargetBaseLunNumber"].Value),
                                TargetType = (EnumTargetType)(int)Convert.ToUInt32(obj.Properties["TargetType"].Value),
                                SerialNumber = Convert.ToString(obj.Properties["SerialNumber"].Value),
                                CongestionCurrentState = Convert.ToString(obj.Properties["CongestionCurrentState"].Value),
                                RemoteType = Convert.ToString(obj.Properties["RemoteType"].Value),
                                SessionState = Convert.ToString(obj.Properties["SessionState"].Value),
                                SecureMode = Convert.ToString(obj.Properties["SecureMode"].Value),
                                Status = Convert.ToString(obj.Properties["Status"].Value),
                                LinkStatus = Convert.ToString(obj.Properties["LinkStatus"].Value),
                                VirtualLane = Convert.ToString(obj.Properties["VirtualLane"].Value),
                                IOThrottling = Convert.ToString(obj.Properties["IOThrottling"].Value),
                                StorageNQN = Convert.ToString(obj.Properties["StorageNQN"].Value),
                                StorageControllerID = Convert.ToString(obj.Properties["StorageControllerID"].Value),
                                PSComputerName = Convert.ToString(ComputerName)
                            };

                            WriteDebug(" Creating list for LUN String ");
                            List<string> lunList = new List<string>();
                            // The cast to Object[] requires an array. Unlike the remote CIM
                            // reader, this path has no single-value fallback. Each element is cast
                            // to string by the foreach, and an empty array gives an empty LunInfo.
                            foreach (string s in (Object[])obj.Properties["LunInfo"].Value)
                            {
                                lunList.Add(Convert.ToString(s));
                            }
                            WriteDebug(" Created list for LUN String ");
                            WriteDebug(" Creating list for Lun List");
                            List<string> lunstrList = new List<string>();
                            foreach (string s in (Object[])obj.Properties["LunList"].Value)
                            {
                                lunstrList.Add(Convert.ToString(s));
                            }
                            WriteDebug(" Created list for Lun List ");
                            WriteDebug("Copying array");
                            // ToArray makes new arrays, so each target owns its own LunInfo and
                            // LunList and shares no list with this loop.
                            targetObject.LunInfo = lunList.ToArray();
                            targetObject.LunList = lunstrList.ToArray();
                            WriteDebug("Copied array");
                            WriteDebug(" Creating list for namespaceInfo String ");
                            List<string> namespaceList = new List<string>();
                            // NamespaceInfo and NamespaceList are read exactly like the two LUN
                            // fields, with the same array and string requirements.
                            foreach (string s in (Object[])obj.Properties["NamespaceInfo"].Value)
                            {
                                namespaceList.Add(Convert.ToString(s));
                            }
                            WriteDebug(" Created list for namespaceInfo String ");
                            WriteDebug(" Creating list for namespaceList List");
                            List<string> namespacestrList = new List<string>();
                            foreach (string s in (Object[])obj.Properties["NamespaceList"].Value)
                            {
                                namespacestrList.Add(Convert.ToString(s));
                            }
                            WriteDebug(" Created list for namespaceList ");
                            WriteDebug("Copying array");
                            targetObject.NamespaceInfo = namespaceList.ToArray();
                            targetObject.NamespaceList = namespacestrList.ToArray();
                            WriteDebug("Copied array");

                            // The finished target joins the shared working list. Targets from
                            // several ComputerName values build up here in the order the servers
                            // were queried, and they are filtered together afterwards.
                            targetObjectsUnfiltered.Add(targetObject);
                            WriteDebug(targetObjectsUnfiltered.ToString());
                        }
                    }
                }
            }
        } 

        //**************************************************************
        //  ExecuteLocalCimsession
        //      This function executes local CIM session and copy to the class member 
        //      in order to write to the output.
        //
        void ExecuteLocalCimsession()
        {
            // Opens a CIM session on the local machine for this call only. The session is closed
            // and disposed at the end of the method, once enumeration has finished.
            CimSession cimSessions = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            // EnumerateInstances is lazy: instances arrive as the foreach pulls them. That is why
            // the session has to stay open until the loop below ends.
            IEnumerable<CimInstance> enumeratedInstances = cimSessions.EnumerateInstances("root\\qlgcfc", "MiviBexFC_Port_Target");

            foreach (CimInstance cimInstance in enumeratedInstances)
            {
                // Unlike the other readers, this one uses direct casts. Unboxing with (UInt32) or
                // (UInt16) needs a non-null value boxed as exactly that type, or an exception is
                // thrown. The (String) and (String[]) casts let null through, so text and array
                // fields can be null here where the other readers store empty strings or arrays.
                // PSComputerName is not assigned on this path.
                QuavatraMiviBexTarget targetObject = new QuavatraMiviBexTarget
                {
                    //Copy the object into class type
                    HostHandle = (UInt32)cimInstance.CimInstanceProperties["HostHandle"].Value,
                    PortHandle = (UInt64)cimInstance.CimInstanceProperties["PortHandle"].Value,
                    TargetHandle = (UInt32)cimInstance.CimInstanceProperties["TargetHandle"].Value,
                    LunInfo = (String[])cimInstance.CimInstanceProperties["LunInfo"].Value,
                    LunList = (String[])cimInstance.CimInstanceProperties["LunList"].Value,
                    NamespaceInfo = (String[])cimInstance.CimInstanceProperties["NamespaceInfo"].Value,
                    NamespaceList = (String[])cimInstance.CimInstanceProperties["NamespaceList"].Value,
                    NodeWWN = (String)cimInstance.CimInstanceProperties["NodeWWN"].Value,
                    PortWWN = (String)cimInstance.CimInstanceProperties["PortWWN"].Value,
                    PortID = (String)cimInstance.CimInstanceProperties["PortID"].Value,
                    TargetID = (UInt16)cimInstance.CimInstanceProperties["TargetID"].Value,
                    Path = (UInt16)cimInstance.CimInstanceProperties["Path"].Value,
                    TargetVendorID = (String)cimInstance.CimInstanceProperties["TargetVendorID"].Value,
                    TargetProductID = (String)cimInstance.CimInstanceProperties["TargetProductID"].Value,
                    TargetRevision = (String)cimInstance.CimInstanceProperties["TargetRevision"].Value,
                    DeviceID = (UInt16)cimInstance.CimInstanceProperties["DeviceID"].Value,
                    TargetBaseLunNumber = (UInt16)cimInstance.CimInstanceProperties["TargetBaseLunNumber"].Value,
                    TargetType = (EnumTargetType)(UInt32)cimInstance.CimInstanceProperties["TargetType"].Value,
                    SerialNumber = (String)cimInstance.CimInstanceProperties["SerialNumber"].Value,
                    CongestionCurrentState = (String)cimInstance.CimInstanceProperties["CongestionCurrentState"].Value,
                    RemoteType = (String)cimInstance.CimInstanceProperties["RemoteType"].Value,
                    SessionState = (String)cimInstance.CimInstanceProperties["SessionState"].Value,
                    SecureMode = (String)cimInstance.CimInstanceProperties["SecureMode"].Value,
                    Status = (String)cimInstance.CimInstanceProperties["Status"].Value,
                    LinkStatus = (String)cimInstance.CimInstanceProperties["LinkStatus"].Value,
                    VirtualLane = (String)cimInstance.CimInstanceProperties["VirtualLane"].Value,
                    IOThrottling = (String)cimInstance.CimInstanceProperties["IOThrottling"].Value,
                    StorageNQN = Convert.ToString(cimInstance.CimInstanceProperties["StorageNQN"].Value),
                    StorageControllerID = Convert.ToString(cimInstance.CimInstanceProperties["StorageControllerID"].Value)
                };

                // Local targets go into the same working list the other readers use, so the filter
                // treats them the same way.
                targetObjectsUnfiltered.Add(targetObject);
                WriteVerbose(targetObjectsUnfiltered.ToString());
            }

            WriteVerbose("Done enumeration");
            // Close and Dispose come only after the loop has drained the enumeration, so no
            // instance is still being read from the session when it shuts.
            cimSessions.Close();
            cimSessions.Dispose();
            WriteVerbose("Done closing sessions");
        } 

        //**************************************************************
        //  ExecuteRemoteCimsession
        //      This function executes remote CIM session and copy to the class member 
        //      in order to write to the output.
        //
        void ExecuteRemoteCimsession()
        {
            // Targets from every session given are gathered into one list before filtering. A
            // selection value therefore only needs to match on one of the sessions. For example, a
            // HostHandle present on just one of two computers still passes.
            foreach (CimSession cimSess in this.CimSession)
            {
                // Uses the same namespace and class as the local reader, so both CIM paths read
                // the same records. Only the session and the value conversions differ.
                IEnumerable<CimInstance> enumeratedInstances = cimSess.EnumerateInstances("root\\qlgcfc", "MiviBexFC_Port_Target");

                foreach (CimInstance cimInstance in enumeratedInstances)
                {
                    // Convert is used here, as in the REST reader, so a null becomes 0 or an empty
                    // string. PSComputerName comes from the computer name of the session the
                    // instance arrived on, which tells apart targets gathered from several
                    // sessions.
                    QuavatraMiviBexTarget targetObject = new QuavatraMiviBexTarget
                    {
                        //Copy the object into class type
                        HostHandle = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value),
                        PortHandle = Convert.ToUInt64(cimInstance.CimInstanceProperties["PortHandle"].Value),
                        TargetHandle = Convert.ToUInt32(cimInstance.CimInstanceProperties["TargetHandle"].Value),
                        NodeWWN = Convert.ToString(cimInstance.CimInstanceProperties["NodeWWN"].Value),
                        PortWWN = Convert.ToString(cimInstance.CimInstanceProperties["PortWWN"].Value),
                        PortID = Convert.ToString(cimInstance.CimInstanceProperties["PortID"].Value),
                        TargetID = Convert.ToUInt16(cimInstance.CimInstanceProperties["TargetID"].Value),
                        Path = Convert.ToUInt16(cimInstance.CimInstanceProperties["Path"].Value),
                        TargetVendorID = Convert.ToString(cimInstance.CimInstanceProperties["TargetVendorID"].Value),
                        TargetProductID = Convert.ToString(cimInstance.CimInstanceProperties["TargetProductID"].Value),
                        TargetRevision = Convert.ToString(cimInstance.CimInstanceProperties["TargetRevision"].Value),
                        DeviceID = Convert.ToUInt16(cimInstance.CimInstanceProperties["DeviceID"].Value),
                        TargetBaseLunNumber = Convert.ToUInt16(cimInstance.CimInstanceProperties["TargetBaseLunNumber"].Value),
                        TargetType = (EnumTargetType)(int)Convert.ToUInt32(cimInstance.CimInstanceProperties["TargetType"].Value),
                        SerialNumber = Convert.ToString(cimInstance.CimInstanceProperties["SerialNumber"].Value),
                        CongestionCurrentState = Convert.ToString(cimInstance.CimInstanceProperties["CongestionCurrentState"].Value),
                        RemoteType = Convert.ToString(cimInstance.CimInstanceProperties["RemoteType"].Value),
                        SessionState = Convert.ToString(cimInstance.CimInstanceProperties["SessionState"].Value),
                        SecureMode = Convert.ToString(cimInstance.CimInstanceProperties["SecureMode"].Value),
                        Status = Convert.ToString(cimInstance.CimInstanceProperties["Status"].Value),
                        LinkStatus = Convert.ToString(cimInstance.CimInstanceProperties["LinkStatus"].Value),
                        VirtualLane = Convert.ToString(cimInstance.CimInstanceProperties["VirtualLane"].Value),
                        IOThrottling = Convert.ToString(cimInstance.CimInstanceProperties["IOThrottling"].Value),
                        StorageNQN = Convert.ToString(cimInstance.CimInstanceProperties["StorageNQN"].Value),
                        StorageControllerID = Convert.ToString(cimInstance.CimInstanceProperties["StorageControllerID"].Value),
                        PSComputerName = Convert.ToString(cimInstance.GetCimSessionComputerName())
                    };

                    // LunInfo is accepted either as an array or as a single value. Testing IsArray
                    // turns a lone value into a one-item list, so a LunInfo holding the plain
                    // string "0" becomes LunInfo = ["0"].
                    Boolean isArray = cimInstance.CimInstanceProperties["LunInfo"].Value.GetType().IsArray;
                    WriteDebug(" Creating list for LunInfo String ");
                    List<string> lunList = new List<string>();
                    List<string> lunstrList;
                    if (isArray == false)
                    {
                        lunList.Add(Convert.ToString(cimInstance.CimInstanceProperties["LunInfo"].Value));
                    }
                    else
                    {
                        // The array branch casts to String[], so an array with any other element
                        // type throws InvalidCastException.
                        foreach (string s in (String[])cimInstance.CimInstanceProperties["LunInfo"].Value)
                        {
                            lunList.Add(Convert.ToString(s));
                        }
                        WriteDebug(" Created list for LunInfo String ");
                    }
                    // LunList gets the same single-value-or-array treatment as LunInfo, and each
                    // is tested on its own, so the two fields can arrive in different shapes.
                    Boolean isArrayLun = cimInstance.CimInstanceProperties["LunList"].Value.GetType().IsArray;
                    WriteDebug(" Creating list for LunList");
                    lunstrList = new List<string>();
                    if (isArrayLun == false)
                    {
                        lunstrList.Add(Convert.ToString(cimInstance.CimInstanceProperties["LunList"].Value));
                    }
                    else
                    {
                        foreach (string s in (String[])cimInstance.CimInstanceProperties["LunList"].Value)
                        {
                            lunstrList.Add(Convert.ToString(s));
                        }
                        WriteDebug(" Created list for LunList ");
                    }
                    WriteDebug("Copying array");
                    targetObject.LunInfo = lunList.ToArray();
                    targetObject.LunList = lunstrList.ToArray();
                    WriteDebug("Copied array");

                    // NamespaceInfo follows the same rule: a single value becomes a one-item
                    // array, and an array is copied element by element.
                    Boolean isArrayNamespace = cimInstance.CimInstanceProperties["NamespaceInfo"].Value.GetType().IsArray;
                    WriteDebug(" Creating list for NamespaceInfo String ");
                    List<string> namespaceList = new List<string>();
                    if (isArrayNamespace == false)
                    {
                        namespaceList.Add(Convert.ToString(cimInstance.CimInstanceProperties["NamespaceInfo"].Value));
                    }
                    else
                    {
                        foreach (string s in (String[])cimInstance.CimInstanceProperties["NamespaceInfo"].Value)
                        {
                            namespaceList.Add(Convert.ToString(s));
                        }
                        WriteDebug(" Created list for LunInfo String ");
                    }

                    // NamespaceList is tested separately from NamespaceInfo, with the same
                    // single-value fallback and String[] cast.
                    Boolean isArrayNamespaceList = cimInstance.CimInstanceProperties["NamespaceList"].Value.GetType().IsArray;
                    WriteDebug(" Creating list for LunList");
                    List<string> namespacestrList = new List<string>();
                    if (isArrayNamespaceList == false)
                    {
                        namespacestrList.Add(Convert.ToString(cimInstance.CimInstanceProperties["NamespaceList"].Value));
                    }
                    else
                    {
                        foreach (string s in (String[])cimInstance.CimInstanceProperties["NamespaceList"].Value)
                        {
                            namespacestrList.Add(Convert.ToString(s));
                        }
                        WriteDebug(" Created list for LunList ");
                    }
                    WriteDebug("Copying array");
                    targetObject.NamespaceInfo = namespaceList.ToArray();
                    targetObject.NamespaceList = namespacestrList.ToArray();
                    WriteDebug("Copied array");

                    // Each remote target is added as soon as it is built, so targets from all
                    // sessions share one list before filtering.
                    targetObjectsUnfiltered.Add(targetObject);
                    WriteVerbose(targetObjectsUnfiltered.ToString());
                }
            }
        }

        // ProcessRecord
        //
        protected override void ProcessRecord()
        {
            // Runs once per pipeline input record, or once if nothing is piped in. Each run does a
            // complete read, filter and write of its own.
            try
            {
                // A new working list on each call keeps targets from an earlier record out of this
                // one.
                targetObjectsUnfiltered = new List<QuavatraMiviBexTarget>();

                #region Execute if no cimsession is specified
                // The bound parameters choose the source: CimSession takes precedence, then
                // ComputerName, and with neither one the local machine is read.
                if (CimSession == null)
                {
                    #region CIM operations on REST servers
                    if (ComputerName != null)
                    {
                        // Credential is mandatory in the REST set, so binding normally fills it.
                        // This check ends the command with a missing-parameter error if it is
                        // still null.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            var error = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Port_Target", "Credential", this);
                            ThrowTerminatingError(error);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        // Servers are queried in the given order. A name that fails validation
                        // ends the command, and because output happens only after filtering,
                        // targets already read from earlier names are then not written.
                        foreach (String CServer in ComputerName)
                        {
                            // Validate that the machine is a valid address
                            if (Utils.ValidateIPAddress(CServer) == false)
                            {
                                var error = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_Target", "ComputerName", this);
                                ThrowTerminatingError(error);
                            }

                            // Requests the fctarget resource with the Get method and no body. A
                            // null result skips this server without an error, so it simply adds no
                            // targets.
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(CServer, credential, "fctarget", null, "Get");

                            if (output != null)
                            {
                                ParseRESTOutput(output, CServer);
                            }
                        }
                    }
                    #endregion

                    #region Local CIM operations
                    else
                    {
                        // No server specified, enum using a local session
                        ExecuteLocalCimsession();
                    }
                    #endregion
                }

                #endregion

                #region Execute if cimsession is specified
                else
                {
                    ExecuteRemoteCimsession();
                }
                #endregion
                //Filter the instances based on the input values provided by the user
                filterTargetObjectsOnSelections();

                // By this point filtering has run and targetObjects holds exactly what will be
                // written. A selection with no match would already have ended the command.
                WriteVerbose("Before Printing");
                WriteVerbose("portObjects.Count = " + targetObjects.Count.ToString());
                // A count of zero is only reached when no selection was bound and the source
                // returned no records, or when a selection was bound as an empty array. Either
                // way, nothing is written and no error is raised.
                if (targetObjects.Count > 0)
                {
                    foreach (QuavatraMiviBexTarget target in targetObjects)
                    {
                        WriteVerbose("portObjects printing ");
                        WriteObject(target);
                    }
                    // Clearing after writing leaves nothing behind for the next record. The
                    // written objects live on in the pipeline, because the list held only
                    // references to them.
                    targetObjects.Clear();
                }
                WriteVerbose("After Printing");

            }
            catch (CimException ex)
            {
                // Only a CimException becomes a non-terminating error. The command then goes on to
                // the next pipeline record, and any targets gathered before the failure for this
                // record are not written.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, null));
            }
        }
    }
}
