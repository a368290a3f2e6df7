/*
 * Implements a PowerShell Get cmdlet that gathers port statistics records, turns each into a
 * QuavatraMiviBexPortStats object and writes the ones that match the caller's selection arrays.
 * ProcessRecord picks one source per call: a REST Get of "fcportstats" for each ComputerName using
 * the Credential, enumeration of the MiviBexFC_Port_Stats class in namespace root\qlgcfc over each
 * supplied CimSession, or the same enumeration over a new local session when neither is given.
 * Every source appends to portStatsObjectsUnfiltered, which ProcessRecord re-creates at the start
 * of each call, so records never carry over between pipeline inputs. filterPortObjectsOnSelections
 * then narrows that list stage by stage into portStatsObjects, which ProcessRecord writes and then
 * clears. Collection must come before filtering, because the filter reads only the unfiltered
 * list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.Principal;
using System.Dynamic;
using System.IO;
using System.Net.NetworkInformation;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using System.Management;


namespace GarsaRel
{
    /// <summary>
    /// CIM is the default set, so a call that binds neither ComputerName nor Credential resolves to
    /// it. In that case CimSession stays null and ProcessRecord falls through to the local session.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "MRVLFCPortStats", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexPortStats))]

    public class QuavatraMiviBexCmdletPortStats : PSCmdlet
    {
        /// <summary>
        /// Passed as the first argument of every error record built here and used as the target
        /// object of the CimException record. The enumeration calls name their CIM class with their
        /// own literal, so changing this value does not change what is queried.
        /// </summary>
        private string className = "MiviBexFC_Port_Stats";

        #region PARAMETERS

       
        /// <summary>
        /// Each selection parameter below is an array, and null means "not given". A given array,
        /// even an empty one, turns on filtering for that property. ValidateNotNull rejects an
        /// explicit null but lets an empty array bind, and a stage with no values keeps no records.
        /// </summary>
        private uint[] hostHandle;
        [Parameter(Position = 0, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = false)]
        [ValidateNotNull]
        public uint[] HostHandle
        {
            set { hostHandle = value; }
            get { return hostHandle; }
        }


        /// <summary>
        /// The only selection array of UInt64, matching the 64-bit conversion used for this
        /// property in all three readers.
        /// </summary>
        private UInt64[] phyPortHandle;
        [Parameter(Position = 1, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = false)]
        [ValidateNotNull]
        public UInt64[] PhyPortHandle
        {
            set { phyPortHandle = value; }
            get { return phyPortHandle; }
        }


        private uint[] controllerErrorCount;
        [Parameter(Position = 2, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = false)]
        [ValidateNotNull]
        public uint[] ControllerErrorCount
        {
            set { controllerErrorCount = value; }
            get { return controllerErrorCount; }
        }


        private uint[] deviceErrorCount;
        [Parameter(Position = 3, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = false)]
        [ValidateNotNull]
        public uint[] DeviceErrorCount
        {
            set { deviceErrorCount = value; }
            get { return deviceErrorCount; }
        }


        private uint[] ioCount;
        [Parameter(Position = 4, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = false)]
        [ValidateNotNull]
        public uint[] IOCount
        {
            set { ioCount = value; }
            get { return ioCount; }
        }


        private uint[] megabyteCount;
        [Parameter(Position = 5, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = false)]
        [ValidateNotNull]
        public uint[] MegabyteCount
        {
            get { return megabyteCount; }
            set { megabyteCount = value; }
        }


        private uint[] lipResetCount;
        [Parameter(Position = 6, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = false)]
        [ValidateNotNull]
        public uint[] LipResetCount
        {
            set { lipResetCount = value; }
            get { return lipResetCount; }
        }


        private uint[] interruptCount;
        [Parameter(Position = 7, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = false)]
        [ValidateNotNull]
        public uint[] InterruptCount
        {
            set { interruptCount = value; }
            get { return interruptCount; }
        }


        private uint[] linkFailureCount;
        [Parameter(Position = 8, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = false)]
        [ValidateNotNull]
        public uint[] LinkFailureCount
        {
            set { linkFailureCount = value; }
            get { return linkFailureCount; }
        }


        private uint[] lossOfSyncCount;
        [Parameter(Position = 9, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = false)]
        [ValidateNotNull]
        public uint[] LossOfSyncCount
        {
            set { lossOfSyncCount = value; }
            get { return lossOfSyncCount; }
        }


        private uint[] lossOfSignalCount;
        [Parameter(Position = 10, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = false)]
        [ValidateNotNull]
        public uint[] LossOfSignalCount
        {
            set { lossOfSignalCount = value; }
            get { return lossOfSignalCount; }
        }


        private uint[] primitiveSeqProtocolErrorCount;
        [Parameter(Position = 11, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = false)]
        [ValidateNotNull]
        public uint[] PrimitiveSeqProtocolErrorCount
        {
            set { primitiveSeqProtocolErrorCount = value; }
            get { return primitiveSeqProtocolErrorCount; }
        }


        private uint[] invalidTransmissionWordCount;
        [Parameter(Position = 12, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = false)]
        [ValidateNotNull]
        public uint[] InvalidTransmissionWordCount
        {
            set { invalidTransmissionWordCount = value; }
            get { return invalidTransmissionWordCount; }
        }


        private uint[] invalidCRCCount;
        [Parameter(Position = 13, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = false)]
        [ValidateNotNull]
        public uint[] InvalidCRCCount
        {
            set { invalidCRCCount = value; }
            get { return invalidCRCCount; }
        }

        /// <summary>
        /// Belongs only to the REST set, so binding it moves the call away from the default CIM set
        /// and makes Credential mandatory.
        /// </summary>
        private string[] computerName;
        [Parameter(Position = 14, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = false,
            ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }

        /// <summary>
        /// Mandatory only in the REST set, so PowerShell demands it whenever ComputerName is bound.
        /// The Credential attribute lets a user name string be given instead, and PowerShell then
        /// prompts for the password. It is never taken from the pipeline.
        /// </summary>
        private PSCredential credential;
        [Parameter(Position = 15, ValueFromPipeline = false,
            ValueFromPipelineByPropertyName = false, Mandatory = true,
            ParameterSetName = "REST")]
        [ValidateNotNull]
        [Credential()]
        public PSCredential Credential
        {
            get { return (credential); }
            set { credential = value; }
        }


        /// <summary>
        /// Belongs only to the CIM set. When it is bound, ProcessRecord enumerates over these
        /// sessions and never opens a local one. The caller owns these sessions, and they are not
        /// closed here.
        /// </summary>
        private CimSession[] cimSession;
        [Parameter(Position = 16, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true, Mandatory = false,
            ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return (cimSession); }
            set { cimSession = value; }
        }

        #endregion


        /// <summary>
        /// Working list that the readers append to. ProcessRecord replaces it at the start of each
        /// call, and each filter stage replaces it with a copy of that stage's survivors.
        /// </summary>
        private List<QuavatraMiviBexPortStats> portStatsObjectsUnfiltered = null;
        /// <summary>
        /// Result list written to the pipeline. Only filterPortObjectsOnSelections creates it, so
        /// it is null until the first filter pass.
        /// </summary>
        private List<QuavatraMiviBexPortStats> portStatsObjects = null;

        #region Private Methods


        /// <summary>
        /// Applies the selection arrays as successive stages. Within one array, a record is kept if
        /// it equals any listed value. Across arrays, every given stage must pass, since each stage
        /// reads only what the previous one kept. For example, take HostHandle 1,2 and IOCount 5
        /// over records (host 1, IO 5), (host 2, IO 7) and (host 3, IO 5): the host stage keeps the
        /// first two, and the IO stage keeps only (host 1, IO 5). A listed value that matches
        /// nothing in its stage's input stops the command, even when an earlier stage removed the
        /// records it would have matched.
        /// </summary>
        private void filterPortObjectsOnSelections()
        {
            bool selectionParamSpecified = false;

            // This flag only decides between staged filtering and a plain copy of every collected
            // record.
            if (hostHandle != null ||
                        phyPortHandle != null ||
                        controllerErrorCount != null ||
                        deviceErrorCount != null ||
                        ioCount != null ||
                        megabyteCount != null ||
                        lipResetCount != null ||
                        interruptCount != null ||
                        linkFailureCount != null ||
                        lossOfSyncCount != null ||
                        lossOfSignalCount != null ||
                        primitiveSeqProtocolErrorCount != null ||
                        invalidTransmissionWordCount != null ||
                        invalidCRCCount != null)

            {
                selectionParamSpecified = true;
            }
            
            if (selectionParamSpecified == true)
            {
                // Created fresh on each call, so the stages start without records from an earlier
                // pipeline input.
                portStatsObjects = new List<QuavatraMiviBexPortStats>();


                if (hostHandle != null)
                {
                    // Each stage rebuilds the result from the current working list rather than
                    // adding to earlier survivors.
                    portStatsObjects.Clear();
                    // Values are handled in the order given, so survivors are grouped by value. A
                    // value listed twice adds its matching records twice, and those duplicates
                    // flow on into later stages and the output.
                    foreach (uint i in hostHandle)
                    {
                        // The query is deferred. Count() runs it once to test for any match, and
                        // the foreach below runs it again to collect the matches.
                        var obj1 = (from obj in portStatsObjectsUnfiltered
                                    where obj.HostHandle.Equals(i)
                                    select obj);
                        if (obj1.Count() == 0)
                        {
                            ErrorRecord errorRecord =
                                    Utils.TerminateException(className,
                                                                "HostHandle",
                                                                Convert.ToString(i),
                                                                this);
                            // ThrowTerminatingError throws and ends the whole command, so nothing
                            // collected in this call is written.
                            ThrowTerminatingError(errorRecord);
                            continue;
                        }

                        foreach (QuavatraMiviBexPortStats o in obj1)
                        {
                            portStatsObjects.Add(o);
                        }
                    }
                    // The survivors become the working list for the next stage. A copy is taken
                    // instead of sharing the list, because the next stage begins by clearing
                    // portStatsObjects and would otherwise empty its own input.
                    portStatsObjectsUnfiltered.Clear();
                    portStatsObjectsUnfiltered = new List<QuavatraMiviBexPortStats>(portStatsObjects);
                    WriteVerbose(portStatsObjectsUnfiltered.ToString());
                }

                // Same pattern on the 64-bit port handle. It reads what the host stage left, or
                // every record if HostHandle was not given.
                if (phyPortHandle != null)
                {
                    portStatsObjects.Clear();
                    foreach (UInt64 i in phyPortHandle)
                    {
                        var obj1 = (from obj in portStatsObjectsUnfiltered
                                    where obj.PhyPortHandle.Equals(i)
                                    select obj);
                        if (obj1.Count() == 0)
                        {
                            ErrorRecord errorRecord =
                                    Utils.TerminateException(className,
                                                                "PhyPortHandle",
                                                                Convert.ToString(i),
                                                                this);
                            ThrowTerminatingError(errorRecord);
                            continue;
                        }

                        foreach (QuavatraMiviBexPortStats o in obj1)
                        {
                            portStatsObjects.Add(o);
                        }
                    }
                    portStatsObjectsUnfiltered.Clear();
                    portStatsObjectsUnfiltered = new List<QuavatraMiviBexPortStats>(portStatsObjects);
                    WriteVerbose(portStatsObjectsUnfiltered.ToString());
                }

                // From here on, the stages compare counter values, so a value must equal a
                // record's counter exactly. With ControllerErrorCount 0, only records whose
                // controller error count is exactly 0 pass.
                if (controllerErrorCount != null)
                {
                    portStatsObjects.Clear();
                    foreach (uint i in controllerErrorCount)
                    {
                        var obj1 = (from obj in portStatsObjectsUnfiltered
                                    where obj.ControllerErrorCount.Equals(i)
                                    select obj);
                        if (obj1.Count() == 0)
                        {
                            ErrorRecord errorRecord =
                                    Utils.TerminateException(className,
                                                                "ControllerErrorCount",
                                                                Convert.ToString(i),
                                                                this);
                            ThrowTerminatingError(errorRecord);
                            continue;
                        }

                        foreach (QuavatraMiviBexPortStats o in obj1)
                        {
                            portStatsObjects.Add(o);
                        }
                    }
                    portStatsObjectsUnfiltered.Clear();
                    portStatsObjectsUnfiltered = new List<QuavatraMiviBexPortStats>(portStatsObjects);
                    WriteVerbose(portStatsObjectsUnfiltered.ToString());
                }

                if (deviceErrorCount != null)
                {
                    portStatsObjects.Clear();
                    foreach (uint i in deviceErrorCount)
                    {
                        var obj1 = (from obj in portStatsObjectsUnfiltered
                                    where obj.DeviceErrorCount.Equals(i)
                                    select obj);
                        if (obj1.Count() == 0)
                        {
                            ErrorRecord errorRecord =
                                    Utils.TerminateException(className,
                                                                "DeviceErrorCount",
                                                                Convert.ToString(i),
                                                                this);
                            ThrowTerminatingError(errorRecord);
                            continue;
                        }

                        foreach (QuavatraMiviBexPortStats o in obj1)
                        {
                            portStatsObjects.Add(o);
                        }
                    }
                    portStatsObjectsUnfiltered.Clear();
                    portStatsObjectsUnfiltered = new List<QuavatraMiviBexPortStats>(portStatsObjects);
                    WriteVerbose(portStatsObjectsUnfiltered.ToString());
                }

                if (ioCount != null)
                {
                    portStatsObjects.Clear();
                    foreach (uint i in ioCount)
                    {
                        var obj1 = (from obj in portStatsObjectsUnfiltered
                                    where obj.IOCount.Equals(i)
                                    select obj);
                        if (obj1.Count() == 0)
                        {
                            ErrorRecord errorRecord =
                                    Utils.TerminateException(className,
                                                                "IOCount",
                                                                Convert.ToString(i),
                                                                this);
                            ThrowTerminatingError(errorRecord);
                            continue;
                        }

                        foreach (QuavatraMiviBexPortStats o in obj1)
                        {
                            portStatsObjects.Add(o);
                        }
                    }
                    portStatsObjectsUnfiltered.Clear();
                    portStatsObjectsUnfiltered = new List<QuavatraMiviBexPortStats>(portStatsObjects);
                    WriteVerbose(portStatsObjectsUnfiltered.ToString());
                }

                // By this point the working list holds only records that passed every earlier
                // stage that was given. For example, HostHandle 1 with MegabyteCount 10 keeps just
                // the host 1 records whose megabyte count is exactly 10.
                if (megabyteCount != null)
                {
                    portStatsObjects.Clear();
                    foreach (uint i in megabyteCount)
                    {
                        var obj1 = (from obj in portStatsObjectsUnfiltered
                                    where obj.MegabyteCount.Equals(i)
                                    select obj);
                        if (obj1.Count() == 0)
                        {
                            ErrorRecord errorRecord =
                                    Utils.TerminateException(className,
                                                                "MegabyteCount",
                                                                Convert.ToString(i),
                                                                this);
                            ThrowTerminatingError(errorRecord);
                            continue;
                        }

                        foreach (QuavatraMiviBexPortStats o in obj1)
                        {
                            portStatsObjects.Add(o);
                        }
                    }
                    portStatsObjectsUnfiltered.Clear();
                    portStatsObjectsUnfiltered = new List<QuavatraMiviBexPortStats>(portStatsObjects);
                    WriteVerbose(portStatsObjectsUnfiltered.ToString());
                }

                if (lipResetCount != null)
                {
                    portStatsObjects.Clear();
                    foreach (uint i in lipResetCount)
                    {
                        var obj1 = (from obj in portStatsObjectsUnfiltered
                                    where obj.LipResetCount.Equals(i)
                                    select obj);
                        if (obj1.Count() == 0)
                        {
                            ErrorRecord errorRecord =
                                    Utils.TerminateException(className,
                                                                "LipResetCount",
                                                                Convert.ToString(i),
                                                                this);
                            ThrowTerminatingError(errorRecord);
                            continue;
                        }

                        foreach (QuavatraMiviBexPortStats o in obj1)
                        {
                            portStatsObjects.Add(o);
                        }
                    }
                    portStatsObjectsUnfiltered.Clear();
                    portStatsObjectsUnfiltered = new List<QuavatraMiviBexPortStats>(portStatsObjects);
                    WriteVerbose(portStatsObjectsUnfiltered.ToString());
                }

                if (interruptCount != null)
                {
                    portStatsObjects.Clear();
                    foreach (uint i in interruptCount)
                    {
                        var obj1 = (from obj in portStatsObjectsUnfiltered
                                    where obj.InterruptCount.Equals(i)
                                    select obj);
                        if (obj1.Count() == 0)
                        {
                            ErrorRecord errorRecord =
                                    Utils.TerminateException(className,
                                                                "InterruptCount",
                                                                Convert.ToString(i),
                                                                this);
                            ThrowTerminatingError(errorRecord);
                            continue;
                        }

                        foreach (QuavatraMiviBexPortStats o in obj1)
                        {
                            portStatsObjects.Add(o);
                        }
                    }
                    portStatsObjectsUnfiltered.Clear();
                    portStatsObjectsUnfiltered = new List<QuavatraMiviBexPortStats>(portStatsObjects);
                    WriteVerbose(portStatsObjectsUnfiltered.ToString());
                }

                if (linkFailureCount != null)
                {
                    portStatsObjects.Clear();
                    foreach (uint i in linkFailureCount)
                    {
                        var obj1 = (from obj in portStatsObjectsUnfiltered
                                    where obj.LinkFailureCount.Equals(i)
                                    select obj);
                        if (obj1.Count() == 0)
                        {
                            ErrorRecord errorRecord =
                                    Utils.TerminateException(className,
                                                                "LinkFailureCount",
                                                                Convert.ToString(i),
                                                                this);
                            ThrowTerminatingError(errorRecord);
                            continue;
                        }

                        foreach (QuavatraMiviBexPortStats o in obj1)
                        {
                            portStatsObjects.Add(o);
                        }
                    }
                    portStatsObjectsUnfiltered.Clear();
                    portStatsObjectsUnfiltered = new List<QuavatraMiviBexPortStats>(portStatsObjects);
                    WriteVerbose(portStatsObjectsUnfiltered.ToString());
                }

                if (lossOfSyncCount != null)
                {
                    portStatsObjects.Clear();
                    foreach (uint i in lossOfSyncCount)
                    {
                        var obj1 = (from obj in portStatsObjectsUnfiltered
                                    where obj.LossOfSyncCount.Equals(i)
                                    select obj);
                        if (obj1.Count() == 0)
                        {
                            ErrorRecord errorRecord =
                                    Utils.TerminateException(className,
                                                                "LossOfSyncCount",
                                                                Convert.ToString(i),
                                                                this);
                            ThrowTerminatingError(errorRecord);
                            continue;
                        }

                        foreach (QuavatraMiviBexPortStats o in obj1)
                        {
                            portStatsObjects.Add(o);
                        }
                    }
                    portStatsObjectsUnfiltered.Clear();
                    portStatsObjectsUnfiltered = new List<QuavatraMiviBexPortStats>(portStatsObjects);
                    WriteVerbose(portStatsObjectsUnfiltered.ToString());
                }

                if (lossOfSignalCount != null)
                {
                    portStatsObjects.Clear();
                    foreach (uint i in lossOfSignalCount)
                    {
                        var obj1 = (from obj in portStatsObjectsUnfiltered
                                    where obj.LossOfSignalCount.Equals(i)
                                    select obj);
                        if (obj1.Count() == 0)
                        {
                            ErrorRecord errorRecord =
                                    Utils.TerminateException(className,
                                                                "LossOfSignalCount",
                                                                Convert.ToString(i),
                                                                this);
                            ThrowTerminatingError(errorRecord);
                            continue;
                        }

                        foreach (QuavatraMiviBexPortStats o in obj1)
                        {
                            portStatsObjects.Add(o);
                        }
                    }
                    portStatsObjectsUnfiltered.Clear();
                    portStatsObjectsUnfiltered = new List<QuavatraMiviBexPortStats>(portStatsObjects);
                    WriteVerbose(portStatsObjectsUnfiltered.ToString());
                }

                if (primitiveSeqProtocolErrorCount != null)
                {
                    portStatsObjects.Clear();
                    foreach (uint i in primitiveSeqProtocolErrorCount)
                    {
                        var obj1 = (from obj in portStatsObjectsUnfiltered
                                    where obj.PrimitiveSeqProtocolErrorCount.Equals(i)
                                    select obj);
                        if (obj1.Count() == 0)
                        {
                            ErrorRecord errorRecord =
                                    Utils.TerminateException(className,
                                                                "PrimitiveSeqProtocolErrorCount",
                                                                Convert.ToString(i),
                                                                this);
                            ThrowTerminatingError(errorRecord);
                            continue;
                        }

                        foreach (QuavatraMiviBexPortStats o in obj1)
                        {
                            portStatsObjects.Add(o);
                        }
                    }
                    portStatsObjectsUnfiltered.Clear();
                    portStatsObjectsUnfiltered = new List<QuavatraMiviBexPortStats>(portStatsObjects);
                    WriteVerbose(portStatsObjectsUnfiltered.ToString());
                }

                if (invalidTransmissionWordCount != null)
                {
                    portStatsObjects.Clear();
                    foreach (uint i in invalidTransmissionWordCount)
                    {
                        var obj1 = (from obj in portStatsObjectsUnfiltered
                                    where obj.InvalidTransmissionWordCount.Equals(i)
                                    select obj);
                        if (obj1.Count() == 0)
                        {
                            ErrorRecord errorRecord =
                                    Utils.TerminateException(className,
                                                                "InvalidTransmissionWordCount",
                                                                Convert.ToString(i),
                                                                this);
                            ThrowTerminatingError(errorRecord);
                            continue;
                        }

                        foreach (QuavatraMiviBexPortStats o in obj1)
                        {
                            portStatsObjects.Add(o);
                        }
                    }
                    portStatsObjectsUnfiltered.Clear();
                    portStatsObjectsUnfiltered = new List<QuavatraMiviBexPortStats>(portStatsObjects);
                    WriteVerbose(portStatsObjectsUnfiltered.ToString());
                }

                // The last stage. What it keeps stays in portStatsObjects for ProcessRecord to
                // write, while the working list receives a copy of the same records.
                if (invalidCRCCount != null)
                {
                    portStatsObjects.Clear();
                    foreach (uint i in invalidCRCCount)
                    {
                        var obj1 = (from obj in portStatsObjectsUnfiltered
                                    where obj.InvalidCRCCount.Equals(i)
                                    select obj);
                        if (obj1.Count() == 0)
                        {
                            ErrorRecord errorRecord =
                                    Utils.TerminateException(className,
                                                                "InvalidCRCCount",
                                                                Convert.ToString(i),
                                                                this);
                            ThrowTerminatingError(errorRecord);
                            continue;
                        }

                        foreach (QuavatraMiviBexPortStats o in obj1)
                        {
                            portStatsObjects.Add(o);
                        }
                    }
                    portStatsObjectsUnfiltered.Clear();
                    portStatsObjectsUnfiltered = new List<QuavatraMiviBexPortStats>(portStatsObjects);
                    WriteVerbose(portStatsObjectsUnfiltered.ToString());
                }


            }
            else
            {
                // With no selection array given, every collected record is returned in collection
                // order. A copy is made so the result list and the working list stay separate
                // objects.
                portStatsObjects = new List<QuavatraMiviBexPortStats>(portStatsObjectsUnfiltered);
                WriteVerbose(portStatsObjects.ToString());
            }
        }



        /// <summary>
        /// Turns the objects returned by the REST call into port statistics records for one
        /// computer. For each returned object, it looks for a property named FcPortStatsData and
        /// treats its value as an array of PSObjects. It then reads two handles and twelve counters
        /// by name from each element and tags the record with the computer it came from. Returned
        /// objects without that property add nothing.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output,
                                                        string ComputerName)
        {
            foreach (PSObject obj in output)
            {

                WriteDebug(obj.ToString());

                foreach (PSPropertyInfo p in obj.Properties)
                {
                    WriteDebug("Getting properties");
                    if (p.Name.Equals("FcPortStatsData"))
                    {
                        WriteDebug("Found FcPortStatsData");
                        // This is a direct cast. If the value is not an object array it throws
                        // InvalidCastException, and since ProcessRecord catches only CimException,
                        // that ends the command.
                        object[] arr = (object[])p.Value;
                        WriteDebug(arr.ToString());


                        // The foreach casts each element to PSObject, so an element of any other
                        // type throws the same way.
                        foreach (PSObject o in arr)
                        {
                            WriteDebug(o.ToString());
                            var instance = new QuavatraMiviBexPortStats();

                            // Convert.ToUInt32 turns a null value into 0 and throws
                            // OverflowException for a negative number or one above 4294967295. So
                            // a null counter reads as 0, while an out-of-range one ends the
                            // command.
                            instance.HostHandle = Convert.ToUInt32(o.Properties["HostHandle"].Value);

                            // Converted to 64 bits, matching the UInt64 PhyPortHandle selection
                            // array.
                            instance.PhyPortHandle = Convert.ToUInt64(o.Properties["PhyPortHandle"].Value);

                            instance.ControllerErrorCount = Convert.ToUInt32(o.Properties["ControllerErrorCount"].Value);

                            instance.DeviceErrorCount = Convert.ToUInt32(o.Properties["DeviceErrorCount"].Value);

                            instance.IOCount = Convert.ToUInt32(o.Properties["IOCount"].Value);

                            instance.MegabyteCount = Convert.ToUInt32(o.Properties["MegabyteCount"].Value);

                            instance.LipResetCount = Convert.ToUInt32(o.Properties["LipResetCount"].Value);

                            instance.InterruptCount = Convert.ToUInt32(o.Properties["InterruptCount"].Value);

                     

                            instance.LinkFailureCount = Convert.ToUInt32(o.Properties["LinkFailureCount"].Value);

                            instance.LossOfSyncCount = Convert.ToUInt32(o.Properties["LossOfSyncCount"].Value);

                            instance.LossOfSignalCount = Convert.ToUInt32(o.Properties["LossOfSignalCount"].Value);

                            instance.PrimitiveSeqProtocolErrorCount = Convert.ToUInt32(o.Properties["PrimitiveSeqProtocolErrorCount"].Value);

                            instance.InvalidTransmissionWordCount = Convert.ToUInt32(o.Properties["InvalidTransmissionWordCount"].Value);

                            instance.InvalidCRCCount = Convert.ToUInt32(o.Properties["InvalidCRCCount"].Value);



                            // Every record from this response is labelled with the computer string
                            // exactly as the caller passed it.
                            instance.PSComputerName = Convert.ToString(ComputerName);

                            // Appended after any records from computers queried earlier in this
                            // call, so output follows the order of ComputerName.
                            portStatsObjectsUnfiltered.Add(instance);
                            WriteDebug(portStatsObjectsUnfiltered.ToString());

                        }
                    }
                }
            }
        }

        /**
        -----------------------------------------------------------------------
        The ExecuteLocalCimsession gets the entire properties object
        by enumerating the instance.
        Input:   none
        Output:  NA
        ------------------------------------------------------------------------
        **/

        private void ExecuteLocalCimsession()
        {

            // A new session to localhost is created on every call and closed once enumeration
            // finishes, so no session is kept between pipeline inputs.
            CimSession sessionLocal = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            // Same namespace and class as the remote path; both must change together to query a
            // different class.
            string cimNamespace = "root\\qlgcfc";

            // Instances arrive as the foreach enumerates them, so a CimException from the provider
            // can surface inside the loop and is caught in ProcessRecord.
            var enumeratedInstances = sessionLocal.EnumerateInstances(cimNamespace, "MiviBexFC_Port_Stats");
            foreach (CimInstance cimInstance in enumeratedInstances)
            {
                var instance = new QuavatraMiviBexPortStats();


                // Same property names and conversions as ParseRESTOutput; Convert maps a null
                // property value to 0.
                instance.HostHandle = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);

                instance.PhyPortHandle = Convert.ToUInt64(cimInstance.CimInstanceProperties["PhyPortHandle"].Value);

                instance.ControllerErrorCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["ControllerErrorCount"].Value);

                instance.DeviceErrorCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["DeviceErrorCount"].Value);

                instance.IOCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["IOCount"].Value);

                instance.MegabyteCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["MegabyteCount"].Value);

                instance.LipResetCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["LipResetCount"].Value);

                instance.InterruptCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["InterruptCount"].Value);

              

                instance.LinkFailureCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["LinkFailureCount"].Value);

                instance.LossOfSyncCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["LossOfSyncCount"].Value);

                instance.LossOfSignalCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["LossOfSignalCount"].Value);

                instance.PrimitiveSeqProtocolErrorCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["PrimitiveSeqProtocolErrorCount"].Value);

                instance.InvalidTransmissionWordCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["InvalidTransmissionWordCount"].Value);

                instance.InvalidCRCCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["InvalidCRCCount"].Value);



                // PSComputerName is not assigned on this path, unlike the REST and remote paths.
                portStatsObjectsUnfiltered.Add(instance);
                WriteVerbose(portStatsObjectsUnfiltered.ToString());

            }
            WriteVerbose("Done enumeration");
            // Close and Dispose run only after the loop has read every instance.
            sessionLocal.Close();
            sessionLocal.Dispose();
            WriteVerbose("Done closing sessions");
        }
        /**
       -----------------------------------------------------------------------
       The ExecuteRemoteCimsession gets the entire properties object
       by enumerating the instance.
       Input:   none
       Output:  NA
       ------------------------------------------------------------------------
       **/
        private void ExecuteRemoteCimsession()
        {
            string cimNamespace = "root\\qlgcfc";

            // Uses the bound parameter, which is non-null here because ProcessRecord calls this
            // method only when CimSession was given. Each session's instances are appended after
            // the previous session's instances.
            foreach (CimSession session in CimSession)
            {
                var enumeratedInstances = session.EnumerateInstances(cimNamespace, "MiviBexFC_Port_Stats");
                foreach (CimInstance cimInstance in enumeratedInstances)
                {
                    var instance = new QuavatraMiviBexPortStats();

                    instance.HostHandle = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);

                    instance.PhyPortHandle = Convert.ToUInt64(cimInstance.CimInstanceProperties["PhyPortHandle"].Value);

                    instance.ControllerErrorCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["ControllerErrorCount"].Value);

                    instance.DeviceErrorCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["DeviceErrorCount"].Value);

                    instance.IOCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["IOCount"].Value);

                    instance.MegabyteCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["MegabyteCount"].Value);

                    instance.LipResetCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["LipResetCount"].Value);

                    instance.InterruptCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["InterruptCount"].Value);

                   

                    instance.LinkFailureCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["LinkFailureCount"].Value);

                    instance.LossOfSyncCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["LossOfSyncCount"].Value);

                    instance.LossOfSignalCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["LossOfSignalCount"].Value);

                    instance.PrimitiveSeqProtocolErrorCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["PrimitiveSeqProtocolErrorCount"].Value);

                    instance.InvalidTransmissionWordCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["InvalidTransmissionWordCount"].Value);

                    instance.InvalidCRCCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["InvalidCRCCount"].Value);


                    // Each record is labelled with the computer name of the session its instance
                    // came from, so results from several sessions stay distinguishable.
                    instance.PSComputerName = Convert.ToString(cimInstance.GetCimSessionComputerName());

                    portStatsObjectsUnfiltered.Add(instance);
                    WriteVerbose(portStatsObjectsUnfiltered.ToString());

                }
            }
        }

        #endregion

        /// <summary>
        /// Runs once per pipeline input. It resets the working list, fills it from exactly one
        /// source, filters it and writes the survivors. A given CimSession means the remote
        /// sessions; otherwise a given ComputerName means REST; otherwise the local session is
        /// used.
        /// </summary>
        protected override void
        ProcessRecord()
        {
            // Only CimException is handled below. Terminating errors from ThrowTerminatingError,
            // and cast or conversion exceptions from the readers, pass out of this method.
            try
            {
                // Re-created here so that each pipeline input starts with no records from the
                // previous one.
                portStatsObjectsUnfiltered = new List<QuavatraMiviBexPortStats>();
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {

                        // Credential is mandatory in the REST set, so this check covers only a
                        // binding that still left it null. It stops the command before any request
                        // is sent.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord errorRecord =
                                    Utils.TerminateExceptionParamertNotFound(className,
                                                                                "Credential",
                                                                                this);
                            ThrowTerminatingError(errorRecord);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }


                        // Each computer is checked and queried in turn. An invalid entry stops the
                        // command, and records already gathered in this call from earlier
                        // computers are then not written.
                        foreach (string computer in ComputerName)
                        {

                            // Utils.ValidateIPAddress decides which strings are accepted. A
                            // rejected entry raises an invalid-argument terminating error that
                            // names ComputerName.
                            if (!Utils.ValidateIPAddress(computer))
                            {

                                ErrorRecord errorRecord =
                                    Utils.TerminateExceptionInvalidArgument(className,
                                                                            "ComputerName",
                                                                            this);
                                ThrowTerminatingError(errorRecord);
                            }


                            // Asks Utils.ExecuteRESTMethod for the fcportstats resource with the
                            // Get method, using the same credential for every computer.
                            Collection<PSObject> output =
                                Utils.ExecuteRESTMethod(computer,
                                                        credential,
                                                        "fcportstats",
                                                        null,
                                                        "Get");

                            // A null result adds no records for that computer, and the loop moves
                            // on to the next one.
                            if (output != null)
                            {
                                ParseRESTOutput(output, computer);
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



                // Must follow collection, because the filter reads only
                // portStatsObjectsUnfiltered. Both of its branches assign portStatsObjects, which
                // the Count below relies on.
                filterPortObjectsOnSelections();
                WriteVerbose("Before Printing");

                WriteVerbose("portObjects.Count = " + portStatsObjects.Count.ToString());

                if (portStatsObjects.Count > 0)
                {
                    foreach (QuavatraMiviBexPortStats o in portStatsObjects)
                    {
                        WriteVerbose("portObjects printing ");
                        // Records are written one at a time in the order the filter left them.
                        WriteObject(o);
                    }
                    // Cleared after writing; the next call's filter creates a new list anyway.
                    portStatsObjects.Clear();
                }
                WriteVerbose("After Printing");
            }
            catch (Microsoft.Management.Infrastructure.CimException cim)
            {
                // CIM failures are written to the error stream, and collected records are not
                // written.
                WriteError(new ErrorRecord(cim, "CimException", ErrorCategory.NotSpecified, className));
            }
        }

    }
}
