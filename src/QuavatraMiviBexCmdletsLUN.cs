/*
 * Lists LUN records as a PowerShell cmdlet by first collecting them from one source and then
 * narrowing them by the optional selection parameters. For each pipeline record, ProcessRecord
 * fills lunObjectsUnfiltered from the bound CIM sessions, from one REST call per computer address
 * (which requires a credential), or from a local CIM session. It then calls
 * filterLunObjectsOnSelections, which leaves the surviving records in lunObjects for output. Both
 * lists are shared instance state, so fetching must finish before filtering starts, and both lists
 * are rebuilt on every record. Any selection value that matches no record stops the command with a
 * terminating error.
 */
using System;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace GarsaRel
{
    // Declare the class as a cmdlet and specify the
    // appropriate verb and noun for the cmdlet name.
    [Cmdlet(VerbsCommon.Get, "MRVLFCPortTargetLUN")]
    [OutputType(typeof(QuavatraMiviBexLUN))]
    public class QuavatraMiviBexCmdletsLUN : PSCmdlet
    {
        /// <summary>
        /// Backing fields for the parameters. Null means the parameter was not supplied, and
        /// filterLunObjectsOnSelections skips the filter stage for any selection field that is
        /// null.
        /// </summary>
        private UInt32[] hostHandle = null;
        /// <summary>
        /// When this is non-null, ProcessRecord uses the remote CIM path, whether or not
        /// computerName is set.
        /// </summary>
        private CimSession[] cimSession = null;
        private string[] computerName = null;
        private PSCredential credential = null;
        private UInt64[] portHandle = null;
        private UInt32[] targetHandle = null;
        private UInt32[] lunHandle = null;
        private string[] lunID = null;
        private string[] nsID = null;
        private string[] lunVendorID = null;
        private string[] lunProductID = null;
        private string[] lunRevision = null;
        private string[] wwuln = null;
        private string[] lunOSSDeviceName = null;
        private string[] size = null;
        private string[] deviceType = null;
        /// <summary>
        /// Holds every record fetched for the current pipeline record. During filtering, each stage
        /// replaces it with a copy of that stage's result, so it always holds the set narrowed so
        /// far.
        /// </summary>
        private List<QuavatraMiviBexLUN> lunObjectsUnfiltered = null;
        /// <summary>
        /// Holds the filtered result that ProcessRecord writes to the pipeline; ProcessRecord
        /// empties it after writing.
        /// </summary>
        private List<QuavatraMiviBexLUN> lunObjects = null;
        AppDomain domain = null;

        /// <summary>
        /// This parameter has no ParameterSetName, so it is accepted in both the CIM and REST sets.
        /// It is also the first selection filter applied.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public UInt32[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }   // HostHandle

        /// <summary>
        /// This parameter belongs only to the "CIM" set, so PowerShell rejects it together with
        /// ComputerName or Credential.
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }   // CimSession

        /// <summary>
        /// This parameter belongs only to the "REST" set. Each entry must pass
        /// Utils.ValidateIPAddress in ProcessRecord, or the whole command stops.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }   // ComputerName

        /// <summary>
        /// PowerShell requires this parameter whenever the REST set is chosen. The Credential
        /// attribute lets a plain user name be given, and PowerShell then prompts for the password.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        [Credential()]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }   // Credential

        /// <summary>
        /// This is typed UInt64, unlike the other handles, to match the UInt64 PortHandle that
        /// every fetch path stores on each record.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public UInt64[] PortHandle
        {
            get { return portHandle; }
            set { portHandle = value; }
        }   // PortHandle

        [Parameter()]
        [ValidateNotNull]
        public UInt32[] TargetHandle
        {
            get { return targetHandle; }
            set { targetHandle = value; }
        }   // TargetHandle

        [Parameter()]
        [ValidateNotNull]
        public UInt32[] LunHandle
        {
            get { return lunHandle; }
            set { lunHandle = value; }
        }   // LunHandle

        /// <summary>
        /// The string selections, from here through DeviceType, are compared with ==. Matching is
        /// therefore exact and case-sensitive, and a value spelled differently from what the source
        /// reports matches nothing and stops the command.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public string[] LunID
        {
            get { return lunID; }
            set { lunID = value; }
        }   // LunID

        [Parameter()]
        [ValidateNotNull]
        public string[] NSID
        {
            get { return nsID; }
            set { nsID = value; }
        }   // NSID

        [Parameter()]
        [ValidateNotNull]
        public string[] LunVendorID
        {
            get { return lunVendorID; }
            set { lunVendorID = value; }
        }   // LunVendorID

        [Parameter()]
        [ValidateNotNull]
        public string[] LunProductID
        {
            get { return lunProductID; }
            set { lunProductID = value; }
        }   // LunProductID

        [Parameter()]
        [ValidateNotNull]
        public string[] LunRevision
        {
            get { return lunRevision; }
            set { lunRevision = value; }
        }   // LunRevision

        [Parameter()]
        [ValidateNotNull]
        public string[] WWULN
        {
            get { return wwuln; }
            set { wwuln = value; }
        }   // WWULN

        [Parameter()]
        [ValidateNotNull]
        public string[] LunOSSDeviceName
        {
            get { return lunOSSDeviceName; }
            set { lunOSSDeviceName = value; }
        }   // LunOSSDeviceName

        [Parameter()]
        [ValidateNotNull]
        public string[] Size
        {
            get { return size; }
            set { size = value; }
        }   // Size

        [Parameter()]
        [ValidateNotNull]
        public string[] DeviceType
        {
            get { return deviceType; }
            set { deviceType = value; }
        }   // DeviceType

        //
        // This method implements the BeginProcessing method for Get-MRVLFCPortTargetLUN
        // command.
        //
        protected override void BeginProcessing()
        {
        }   // BeginProcessing

        //
        // This method implements the EndProcessing method for Get-MRVLFCPortTargetLUN
        // command.
        //
        protected override void EndProcessing()
        {
            // Forces one full garbage collection after all pipeline input has been processed.
            System.GC.Collect();
        }   // EndProcessing

        /// <summary>
        /// Narrows lunObjectsUnfiltered into lunObjects in a fixed order of stages: host, port,
        /// target, LUN handle, LunID, NSID, vendor, product, revision, WWULN, device name, size,
        /// and device type. Values within one parameter are ORed, and each stage only sees the
        /// survivors of the stages before it, so different parameters are ANDed. The method must
        /// run after a fetch has filled lunObjectsUnfiltered.
        /// </summary>
        private void filterLunObjectsOnSelections()
        {
            Boolean filterOn = false;
            // A single non-null selection is enough to take the filtering branch. With none set,
            // the else branch just copies all fetched records.
            if (hostHandle != null ||
                 portHandle != null ||
                 targetHandle != null ||
                 lunHandle != null ||
                 lunID != null ||
                 nsID != null ||
                 lunVendorID != null ||
                 lunProductID != null ||
                 lunRevision != null ||
                 wwuln != null ||
                 lunOSSDeviceName != null ||
                 size != null ||
                 deviceType != null)
            {
                filterOn = true;
            }   // if

            if (filterOn == true)
            {
                // A new list on every call, so results from an earlier pipeline record cannot leak
                // into this one.
                lunObjects = new List<QuavatraMiviBexLUN>();

                if (hostHandle != null)
                {
                    // This Clear does nothing on the new list, but the same step in later stages
                    // empties the previous stage's result before new matches are collected.
                    lunObjects.Clear();
                    // Each value adds its own matches. Example: records with HostHandle 1, 1 and
                    // 2, filtered by HostHandle @(1,2), give all three. Filtered by @(1,1), the
                    // two host-1 records are added twice, because matches are not de-duplicated.
                    foreach (var val in hostHandle)
                    {
                        // This is a deferred LINQ query, so both Count() and the foreach below
                        // walk lunObjectsUnfiltered. The list is not changed in between, so both
                        // passes see the same matches.
                        var lunObjectsFilteredOnHostHandle =
                            from obj in lunObjectsUnfiltered
                            where obj.HostHandle == val
                            select obj;

                        // One unmatched value ends the whole command, even if other values in the
                        // same array matched.
                        if (lunObjectsFilteredOnHostHandle.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port_Target_LUN", "HostHandle", Convert.ToString(val), this);
                            // ThrowTerminatingError throws, so no later value or stage runs and
                            // nothing is written for this record.
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (var x in lunObjectsFilteredOnHostHandle)
                            {
                                lunObjects.Add(x);
                            }
                        }
                    }

                    // The stage result is copied into a new list rather than shared. The next
                    // stage clears lunObjects while reading lunObjectsUnfiltered, so a shared list
                    // would empty its own source and every later filter would fail.
                    lunObjectsUnfiltered.Clear();
                    lunObjectsUnfiltered = new List<QuavatraMiviBexLUN>(lunObjects);
                    // List.ToString returns the type name, so this verbose line shows only that a
                    // stage finished, not its contents.
                    WriteVerbose(lunObjectsUnfiltered.ToString());
                }   // if

                // Only the host-stage survivors are searched here. Example: if HostHandle 1 kept
                // records with PortHandle 5 and 6, then PortHandle @(7) matches nothing and stops
                // the command, even if port 7 exists under another host.
                if (portHandle != null)
                {
                    lunObjects.Clear();
                    foreach (var val in portHandle)
                    {
                        var lunObjectsFilteredOnPortHandle =
                            from obj in lunObjectsUnfiltered
                            where obj.PortHandle == val
                            select obj;

                        if (lunObjectsFilteredOnPortHandle.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port_Target_LUN", "PortHandle", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (var x in lunObjectsFilteredOnPortHandle)
                            {
                                lunObjects.Add(x);
                            }
                        }
                    }

                    lunObjectsUnfiltered.Clear();
                    lunObjectsUnfiltered = new List<QuavatraMiviBexLUN>(lunObjects);
                    WriteVerbose(lunObjectsUnfiltered.ToString());
                }   //if

                // Target handles are compared as UInt32 against the survivors of the host and port
                // stages.
                if (targetHandle != null)
                {
                    lunObjects.Clear();
                    foreach (var val in targetHandle)
                    {
                        var lunObjectsFilteredOnTargetHandle =
                            from obj in lunObjectsUnfiltered
                            where obj.TargetHandle == val
                            select obj;

                        if (lunObjectsFilteredOnTargetHandle.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port_Target_LUN", "TargetHandle", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (var x in lunObjectsFilteredOnTargetHandle)
                            {
                                lunObjects.Add(x);
                            }
                        }
                    }

                    lunObjectsUnfiltered.Clear();
                    lunObjectsUnfiltered = new List<QuavatraMiviBexLUN>(lunObjects);
                    WriteVerbose(lunObjectsUnfiltered.ToString());
                }   // if

                // LUN handles are compared as UInt32. A handle that exists only outside the
                // earlier stages' survivors is reported as not found.
                if (lunHandle != null)
                {
                    lunObjects.Clear();
                    foreach (var val in lunHandle)
                    {
                        var lunObjectsFilteredOnLunHandle =
                            from obj in lunObjectsUnfiltered
                            where obj.LunHandle == val
                            select obj;

                        if (lunObjectsFilteredOnLunHandle.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port_Target_LUN", "LunHandle", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (var x in lunObjectsFilteredOnLunHandle)
                            {
                                lunObjects.Add(x);
                            }
                        }
                    }

                    lunObjectsUnfiltered.Clear();
                    lunObjectsUnfiltered = new List<QuavatraMiviBexLUN>(lunObjects);
                    WriteVerbose(lunObjectsUnfiltered.ToString());
                }   // if

                // From this stage on, values are compared as strings. Convert.ToString(val) in the
                // error call just passes the string through.
                if (lunID != null)
                {
                    lunObjects.Clear();
                    foreach (var val in lunID)
                    {
                        var lunObjectsFilteredOnLunID =
                            from obj in lunObjectsUnfiltered
                            where obj.LunID == val
                            select obj;

                        if (lunObjectsFilteredOnLunID.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port_Target_LUN", "LunID", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (var x in lunObjectsFilteredOnLunID)
                            {
                                lunObjects.Add(x);
                            }
                        }
                    }

                    lunObjectsUnfiltered.Clear();
                    lunObjectsUnfiltered = new List<QuavatraMiviBexLUN>(lunObjects);
                    WriteVerbose(lunObjectsUnfiltered.ToString());
                }   // if

                //nsid
                if (nsID != null)
                {
                    // The NSID stage follows the same pattern: the previous result is cleared,
                    // each value's matches are gathered, and the command stops on the first empty
                    // match.
                    lunObjects.Clear();
                    foreach (var val in nsID)
                    {
                        var lunObjectsFilteredOnnsID =
                            from obj in lunObjectsUnfiltered
                            where obj.NSID == val
                            select obj;

                        if (lunObjectsFilteredOnnsID.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port_Target_LUN", "NSID", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (var x in lunObjectsFilteredOnnsID)
                            {
                                lunObjects.Add(x);
                            }
                        }
                    }

                    lunObjectsUnfiltered.Clear();
                    lunObjectsUnfiltered = new List<QuavatraMiviBexLUN>(lunObjects);
                    WriteVerbose(lunObjectsUnfiltered.ToString());
                }   // if

                // The vendor stage sees records already narrowed by every handle and identifier
                // stage above.
                if (lunVendorID != null)
                {
                    lunObjects.Clear();
                    foreach (var val in lunVendorID)
                    {
                        var lunObjectsFilteredOnLunVendorID =
                            from obj in lunObjectsUnfiltered
                            where obj.LunVendorID == val
                            select obj;

                        if (lunObjectsFilteredOnLunVendorID.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port_Target_LUN", "LunVendorID", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (var x in lunObjectsFilteredOnLunVendorID)
                            {
                                lunObjects.Add(x);
                            }
                        }
                    }

                    lunObjectsUnfiltered.Clear();
                    lunObjectsUnfiltered = new List<QuavatraMiviBexLUN>(lunObjects);
                    WriteVerbose(lunObjectsUnfiltered.ToString());
                }   // if

                // Product ID values are matched exactly against LunProductID.
                if (lunProductID != null)
                {
                    lunObjects.Clear();
                    foreach (var val in lunProductID)
                    {
                        var lunObjectsFilteredOnLunproductID =
                            from obj in lunObjectsUnfiltered
                            where obj.LunProductID == val
                            select obj;

                        if (lunObjectsFilteredOnLunproductID.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port_Target_LUN", "LunProductID", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (var x in lunObjectsFilteredOnLunproductID)
                            {
                                lunObjects.Add(x);
                            }
                        }
                    }

                    lunObjectsUnfiltered.Clear();
                    lunObjectsUnfiltered = new List<QuavatraMiviBexLUN>(lunObjects);
                    WriteVerbose(lunObjectsUnfiltered.ToString());
                }   // if

                // Revision values are matched exactly against LunRevision.
                if (lunRevision != null)
                {
                    lunObjects.Clear();
                    foreach (var val in lunRevision)
                    {
                        var lunObjectsFilteredOnLunRevision =
                            from obj in lunObjectsUnfiltered
                            where obj.LunRevision == val
                            select obj;

                        if (lunObjectsFilteredOnLunRevision.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port_Target_LUN", "LunRevision", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (var x in lunObjectsFilteredOnLunRevision)
                            {
                                lunObjects.Add(x);
                            }
                        }
                    }

                    lunObjectsUnfiltered.Clear();
                    lunObjectsUnfiltered = new List<QuavatraMiviBexLUN>(lunObjects);
                    WriteVerbose(lunObjectsUnfiltered.ToString());
                }   // if

                // WWULN values are matched exactly, so the same identifier written in a different
                // format does not match.
                if (wwuln != null)
                {
                    lunObjects.Clear();
                    foreach (var val in wwuln)
                    {
                        var lunObjectsFilteredOnWWULN =
                            from obj in lunObjectsUnfiltered
                            where obj.WWULN == val
                            select obj;

                        if (lunObjectsFilteredOnWWULN.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port_Target_LUN", "WWULN", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (var x in lunObjectsFilteredOnWWULN)
                            {
                                lunObjects.Add(x);
                            }
                        }
                    }

                    lunObjectsUnfiltered.Clear();
                    lunObjectsUnfiltered = new List<QuavatraMiviBexLUN>(lunObjects);
                    WriteVerbose(lunObjectsUnfiltered.ToString());
                }   // if

                // Device name values are matched exactly against LunOSSDeviceName.
                if (lunOSSDeviceName != null)
                {
                    lunObjects.Clear();
                    foreach (var val in lunOSSDeviceName)
                    {
                        var lunObjectsFilteredOnLunOSSDeviceName =
                            from obj in lunObjectsUnfiltered
                            where obj.LunOSSDeviceName == val
                            select obj;

                        if (lunObjectsFilteredOnLunOSSDeviceName.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port_Target_LUN", "LunOSSDeviceName", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (var x in lunObjectsFilteredOnLunOSSDeviceName)
                            {
                                lunObjects.Add(x);
                            }
                        }
                    }

                    lunObjectsUnfiltered.Clear();
                    lunObjectsUnfiltered = new List<QuavatraMiviBexLUN>(lunObjects);
                    WriteVerbose(lunObjectsUnfiltered.ToString());
                }   // if

                // Size is compared as text, not as a number, so two values that differ only in
                // format do not match.
                if (size != null)
                {
                    lunObjects.Clear();
                    foreach (var val in size)
                    {
                        var lunObjectsFilteredOnsize =
                            from obj in lunObjectsUnfiltered
                            where obj.Size == val
                            select obj;

                        if (lunObjectsFilteredOnsize.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port_Target_LUN", "Size", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (var x in lunObjectsFilteredOnsize)
                            {
                                lunObjects.Add(x);
                            }
                        }
                    }

                    lunObjectsUnfiltered.Clear();
                    lunObjectsUnfiltered = new List<QuavatraMiviBexLUN>(lunObjects);
                }

                // This is the last stage. Its result stays in lunObjects, which ProcessRecord then
                // writes out.
                if (deviceType != null)
                {
                    lunObjects.Clear();
                    foreach (var val in deviceType)
                    {
                        var lunObjectsFilteredOndeviceType =
                            from obj in lunObjectsUnfiltered
                            where obj.DeviceType == val
                            select obj;

                        if (lunObjectsFilteredOndeviceType.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port_Target_LUN", "DeviceType", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (var x in lunObjectsFilteredOndeviceType)
                            {
                                lunObjects.Add(x);
                            }
                        }
                    }

                    lunObjectsUnfiltered.Clear();
                    lunObjectsUnfiltered = new List<QuavatraMiviBexLUN>(lunObjects);
                }
            }   // if
            else
            {
                // A copy is made, so when ProcessRecord later clears lunObjects, the fetched list
                // is left intact.
                lunObjects = new List<QuavatraMiviBexLUN>(lunObjectsUnfiltered);
                WriteVerbose(lunObjects.ToString());
            }   // else

        }   // filterLunObjectsOnSelections

        //Parse REST Output
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            // Turns the REST results for one computer into records and appends them to
            // lunObjectsUnfiltered, which ProcessRecord has already created.
            foreach (PSObject outputEntry in output)
            {
                WriteDebug(outputEntry.ToString());
                foreach (PSPropertyInfo list in outputEntry.Properties)
                {
                    WriteDebug("Getting properties");
                    // Only the property named exactly FcLunList is read; every other property of
                    // the response is ignored.
                    if (list.Name.Equals("FcLunList"))
                    {
                        WriteDebug("Found FcLunList");
                        // The value must be an object array. The foreach below casts each element
                        // to PSObject, so an element of another type throws InvalidCastException.
                        Object[] temp = (Object[])list.Value;
                        WriteDebug(temp.ToString());
                        foreach (PSObject lunEntry in temp)
                        {
                            var lun = new QuavatraMiviBexLUN();
                            // Convert accepts numbers or numeric strings. A null value becomes 0,
                            // and a value out of range for UInt32 throws OverflowException.
                            lun.HostHandle = Convert.ToUInt32(lunEntry.Properties["HostHandle"].Value);
                            lun.PortHandle = Convert.ToUInt64(lunEntry.Properties["PortHandle"].Value);
                            lun.TargetHandle = Convert.ToUInt32(lunEntry.Properties["TargetHandle"].Value);
                            lun.LunHandle = Convert.ToUInt32(lunEntry.Properties["LunHandle"].Value);
                            lun.LunID = Convert.ToString(lunEntry.Properties["LunID"].Value);
                            lun.NSID = Convert.ToString(lunEntry.Properties["NSID"].Value);
                            lun.LunVendorID = Convert.ToString(lunEntry.Properties["LunVendorID"].Value);
                            lun.LunProductID = Convert.ToString(lunEntry.Properties["LunProductID"].Value);
                            lun.LunRevision = Convert.ToString(lunEntry.Properties["LunRevision"].Value);
                            lun.WWULN = Convert.ToString(lunEntry.Properties["WWULN"].Value);
                            lun.LunOSSDeviceName = Convert.ToString(lunEntry.Properties["LunOSSDeviceName"].Value);
                            lun.Size = Convert.ToString(lunEntry.Properties["Size"].Value);
                            lun.DeviceType = Convert.ToString(lunEntry.Properties["DeviceType"].Value);
                            // Each record is tagged with the address it was fetched from, so
                            // output from several computers can be told apart.
                            lun.PSComputerName = Convert.ToString(ComputerName);
                            lunObjectsUnfiltered.Add(lun);
                            WriteDebug(lunObjectsUnfiltered.ToString());
                        }
                    }
                }
            }
        } // ParseRESTOutput

        /// <summary>
        /// Used only when neither CimSession nor ComputerName is given. It queries this machine and
        /// appends the results to lunObjectsUnfiltered.
        /// </summary>
        private void ExecuteLocalCimsession()
        {
            var cimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            // This uses the same WMI namespace and class as the remote CIM path, so both paths
            // yield records with the same properties.
            var instances = cimSession.EnumerateInstances(@"root\qlgcfc", "MiviBexFC_Port_Target_LUN");
            foreach (var entry in instances)
            {
                var lun = new QuavatraMiviBexLUN();
                // These are direct unboxing casts. Each value must already be exactly the cast
                // type, and a null in a numeric property throws, unlike the Convert calls on the
                // remote path.
                lun.HostHandle = (UInt32)entry.CimInstanceProperties["HostHandle"].Value;
                lun.PortHandle = (UInt64)entry.CimInstanceProperties["PortHandle"].Value;
                lun.TargetHandle = (UInt32)entry.CimInstanceProperties["TargetHandle"].Value;
                lun.LunHandle = (UInt32)entry.CimInstanceProperties["LunHandle"].Value;
                lun.LunID = (String)entry.CimInstanceProperties["LunID"].Value;
                lun.NSID = (String)entry.CimInstanceProperties["NSID"].Value;
                lun.LunVendorID = (String)entry.CimInstanceProperties["LunVendorID"].Value;
                lun.LunProductID = (String)entry.CimInstanceProperties["LunProductID"].Value;
                lun.LunRevision = (String)entry.CimInstanceProperties["LunRevision"].Value;
                lun.WWULN = (String)entry.CimInstanceProperties["WWULN"].Value;
                lun.LunOSSDeviceName = (String)entry.CimInstanceProperties["LunOSSDeviceName"].Value;
                lun.Size = (String)entry.CimInstanceProperties["Size"].Value;
                lun.DeviceType = (String)entry.CimInstanceProperties["DeviceType"].Value;
                // Records from this path do not have PSComputerName set.
                lunObjectsUnfiltered.Add(lun);
                WriteVerbose(lunObjectsUnfiltered.ToString());
            }
            WriteVerbose("Done enumeration");
            // The session is closed only after the loop has consumed the whole enumeration,
            // because the instances are read through this session.
            cimSession.Close();
            cimSession.Dispose();
            WriteVerbose("Done closing sessions");
        } //ExecuteLocalCimsession

        /// <summary>
        /// Queries every session supplied by the caller and appends all results to
        /// lunObjectsUnfiltered. The sessions belong to the caller and stay open.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            foreach (var session in CimSession)
            {
                var instances = session.EnumerateInstances(@"root\qlgcfc", "MiviBexFC_Port_Target_LUN");
                foreach (var entry in instances)
                {
                    var lun = new QuavatraMiviBexLUN();
                    // Convert is used here rather than casts, so a null numeric value becomes 0
                    // and a compatible numeric type is converted instead of throwing.
                    lun.HostHandle = Convert.ToUInt32(entry.CimInstanceProperties["HostHandle"].Value);
                    lun.PortHandle = Convert.ToUInt64(entry.CimInstanceProperties["PortHandle"].Value);
                    lun.TargetHandle = Convert.ToUInt32(entry.CimInstanceProperties["TargetHandle"].Value);
                    lun.LunHandle = Convert.ToUInt32(entry.CimInstanceProperties["LunHandle"].Value);
                    lun.LunID = Convert.ToString(entry.CimInstanceProperties["LunID"].Value);
                    lun.NSID = Convert.ToString(entry.CimInstanceProperties["NSID"].Value);
                    lun.LunVendorID = Convert.ToString(entry.CimInstanceProperties["LunVendorID"].Value);
                    lun.LunProductID = Convert.ToString(entry.CimInstanceProperties["LunProductID"].Value);
                    lun.LunRevision = Convert.ToString(entry.CimInstanceProperties["LunRevision"].Value);
                    lun.WWULN = Convert.ToString(entry.CimInstanceProperties["WWULN"].Value);
                    lun.LunOSSDeviceName = Convert.ToString(entry.CimInstanceProperties["LunOSSDeviceName"].Value);
                    lun.Size = Convert.ToString(entry.CimInstanceProperties["Size"].Value);
                    lun.DeviceType = Convert.ToString(entry.CimInstanceProperties["DeviceType"].Value);
                    // The computer name is taken from each instance's own session, so results from
                    // several sessions stay distinguishable.
                    lun.PSComputerName = Convert.ToString(entry.GetCimSessionComputerName());
                    lunObjectsUnfiltered.Add(lun);
                    WriteVerbose(lunObjectsUnfiltered.ToString());
                }
            }
        }   // ExecuteRemoteCimsession

        /// <summary>
        /// Runs once for each pipeline record. Each run fetches, filters and writes a complete
        /// result set on its own.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                // A new list on each call, so records fetched for an earlier pipeline record are
                // not output again.
                lunObjectsUnfiltered = new List<QuavatraMiviBexLUN>();
                // Sources are chosen in a fixed order: bound CIM sessions first, then ComputerName
                // over REST, and otherwise the local machine.
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Credential is mandatory in the REST set, but this check still stops the
                        // command if no credential reaches the field.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord errRecord = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Port_Target_LUN", "Credential", this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        foreach (var comp in ComputerName)
                        {
                            // An address that fails validation stops the command before the REST
                            // call, so computers listed after it are not queried.
                            if (!Utils.ValidateIPAddress(comp))
                            {
                                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_Target_LUN", "ComputerName", this);
                                ThrowTerminatingError(errRecord);
                            }
                            // A null result for one computer is skipped, and the loop goes on to
                            // the next address.
                            Collection<PSObject> results = Utils.ExecuteRESTMethod(comp, this.credential, "fclun");
                            if (results != null)
                            {
                                ParseRESTOutput(results, comp);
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
                    ExecuteRemoteCimsession();
                }
                // Filtering runs only after every source for this record has been read, because
                // the stages search the complete fetched list.
                filterLunObjectsOnSelections();
                WriteVerbose("Before Printing");
                WriteVerbose("lunObjects.Count = " + lunObjects.Count);
                {
                    // When nothing matched, or no records were fetched, nothing is written and no
                    // error is raised.
                    if (lunObjects.Count > 0)
                    {
                        foreach (var outputObj in lunObjects)
                        {
                            WriteVerbose("lunObjects printing ");
                            WriteObject(outputObj);
                        }

                        // Emptying lunObjects here leaves lunObjectsUnfiltered intact, because
                        // filtering always leaves them as separate lists.
                        lunObjects.Clear();
                    }
                }
                WriteVerbose("After Printing");
            }
            catch (CimException e)
            {
                // Only CimException is turned into a non-terminating error. Terminating errors
                // from validation or filtering, and all other exceptions, still end the command.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, null));
            }
        }   // ProcessRecord

    }   // QuavatraMiviBexCmdletsLUN
}   // namespace
