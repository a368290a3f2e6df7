/*
 * Gathers virtual port records from one of three sources and writes those that pass the caller's
 * filters to the pipeline as QuavatraMiviBexVPort objects. The sources are caller-supplied CIM
 * sessions, a REST call per computer name, or a new local CIM session. Each ProcessRecord run
 * resets portObjectsUnfiltered and picks one source, whose method appends every record it reads to
 * that list. filterPortObjectsOnSelections then narrows the list one bound parameter at a time and
 * leaves the result in portObjects, which ProcessRecord writes out and clears. The filter must run
 * after a source has filled portObjectsUnfiltered, because it both reads and replaces that list. A
 * filter value that matches nothing raises a terminating error, and since nothing is written
 * before filtering ends, no port from that record reaches the pipeline.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace GarsaRel
{
    /// <summary>
    /// Cmdlet Get-MRVLFCVPort. It collects virtual ports from one of three sources, narrows them by
    /// the given parameters, and writes each remaining port to the pipeline as a
    /// QuavatraMiviBexVPort.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "MRVLFCVPort")]
    [OutputType(typeof(QuavatraMiviBexVPort))]
    public class QuavatraMiviBexCmdletVPort : PSCmdlet
    {
        /// <summary>
        /// Backing stores for the parameters below. Each stays null until PowerShell binds the
        /// matching parameter, and filterPortObjectsOnSelections treats a null array as a filter
        /// that was not requested. A bound empty array is not null, so it still counts as a
        /// request.
        /// </summary>
        private UInt32[] hostHandle = null;
        private CimSession[] cimSession = null;
        private String[] computerName = null;
        /// <summary>
        /// Read directly by ProcessRecord on the REST path, where it is passed unchanged to every
        /// REST call. No other path uses it.
        /// </summary>
        private PSCredential credential;
        private UInt64[] phyPortHandle = null;
        private UInt64[] virtualPortHandle = null;
        private UInt16[] virtualPortNumber = null;
        private String[] hbaDescription = null;
        private String[] hbaAlias = null;
        private String[] portAlias = null;
        private String[] vPortAlias = null;
        private UInt32[] phyPortNumber = null;
        private UInt32[] pciBusNumber = null;
        private UInt32[] pciDeviceNumber = null;
        private UInt32[] pciFunctionNumber = null;
        private UInt32[] deviceNumber = null;
        private EnumPortType[] portType = null;
        private String[] nodeName = null;
        private String[] portName = null;
        private String[] portID = null;
        private String[] hbaStatus = null;
        private String[] hbaTemperature = null;
        private String[] actualDataRate = null;
        private String[] supportedSpeed = null;
        private String[] principalFabricWWN = null;
        private String[] adjacentFabricWWN = null;
        private String[] chipModelName = null;
        private String[] chipRevision = null;
        private String[] serialNumber = null;
        private String[] driverVersion = null;
        private String[] biosVersion = null;
        private String[] runningFirmwareVersion = null;
        private String[] runningMPIFirmwareVersion = null;
        private String[] runningPEPFirmwareVersion = null;
        private String[] fCodeVersion = null;
        private String[] flashBIOSVersion = null;
        private String[] efiVersion = null;
        private String[] flashFirmwareVersion = null;
        private String[] mpiFirmwareVersion = null;
        private String[] pepFirmwareVersion = null;
        private EnumConnectionMode[] connectionMode = null;
        private String[] pciDeviceID = null;
        private String[] vendorID = null;
        private String[] subsystemDeviceID = null;
        private String[] subsystemVendorID = null;
        private String[] pcieMaxBusWidth = null;
        private String[] pcieNegotiatedWidth = null;
        private String[] pcieMaxBusSpeed = null;
        private String[] pcieNegotiatedSpeed = null;
        private String[] fwPreloadTablesVersion = null;
        private Boolean[] isBootFromSAN = null;
        private String[] fecSupport = null;
        private String[] bbcrSupport = null;
        private String[] bbcrConfiguredSCN = null;
        private String[] configLockdown = null;
        private String[] firmwareUpdateLockdown = null;
        private String[] mpiLockdown = null;
        private String[] congestionCurrentState = null;
        private String[] secondsSinceLastEvent = null;
        private String[] congestionSeverity = null;
        private String[] fabricConnectionFlags = null;
        private String[] hostID = null;
        private String[] hostNQN = null;

        /// <summary>
        /// Working list shared by the source methods and the filter. Each source method appends to
        /// it. Each filter stage replaces it with a copy of what that stage kept, so once filtering
        /// is done it holds the narrowed set rather than the original enumeration. ProcessRecord
        /// gives it a fresh list at the start of every record.
        /// </summary>
        List<QuavatraMiviBexVPort> portObjectsUnfiltered;
        /// <summary>
        /// List that ProcessRecord writes out. With no filter bound it is a copy of
        /// portObjectsUnfiltered. Otherwise each stage clears and refills it, so it ends holding
        /// the matches of the last stage that ran. ProcessRecord clears it after writing.
        /// </summary>
        List<QuavatraMiviBexVPort> portObjects;
        AppDomain domain;

        /// <summary>
        /// Position 0, bound from the pipeline both by value and by property name, and declared in
        /// every parameter set. When values arrive per pipeline object, each object gets its own
        /// ProcessRecord run, which enumerates all ports again before filtering by that object's
        /// handles.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull()]
        public UInt32[] HostHandle
        {
            set
            {
                this.hostHandle = value;
            }
            get
            {
                return this.hostHandle;
            }
        }

        /// <summary>
        /// Belongs to the CIM set, so it cannot be combined with ComputerName or Credential. When
        /// it is bound, ProcessRecord uses it ahead of both other sources and queries the sessions
        /// in array order.
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull()]
        public CimSession[] CimSession
        {
            set
            {
                this.cimSession = value;
            }
            get
            {
                return this.cimSession;
            }
        }

        /// <summary>
        /// REST set. ProcessRecord checks each entry with Utils.ValidateIPAddress before sending
        /// its own request, and the entry string becomes PSComputerName on the ports built from
        /// that reply.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull()]
        public String[] ComputerName
        {
            set
            {
                this.computerName = value;
            }
            get
            {
                return this.computerName;
            }
        }

        /// <summary>
        /// Mandatory only within the REST set and never taken from the pipeline. The Credential
        /// attribute lets a caller pass a user name, in which case PowerShell prompts for the
        /// password and builds the PSCredential.
        /// </summary>
        [Parameter(Position = 3, Mandatory = true, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, ParameterSetName = "REST")]
        [ValidateNotNull()]
        [Credential()]
        public PSCredential Credential
        {
            set
            {
                this.credential = value;
            }
            get
            {
                return this.credential;
            }
        }

        /// <summary>
        /// This and every later filter parameter belong to no named set, so they combine with any
        /// of the three sources.
        /// </summary>
        [Parameter()]
        [ValidateNotNull()]
        public UInt64[] PhyPortHandle
        {
            set
            {
                this.phyPortHandle = value;
            }
            get
            {
                return this.phyPortHandle;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public UInt64[] VirtualPortHandle
        {
            set
            {
                this.virtualPortHandle = value;
            }
            get
            {
                return this.virtualPortHandle;
            }
        }

        /// <summary>
        /// The parameter is spelled VirtualortNumber, and callers must use that spelling. Its
        /// filter stage compares against each port's VirtualPortNumber and reports unmatched values
        /// under the name VirtualPortNumber.
        /// </summary>
        [Parameter()]
        [ValidateNotNull()]
        public UInt16[] VirtualortNumber
        {
            set
            {
                this.virtualPortNumber = value;
            }
            get
            {
                return this.virtualPortNumber;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] HBADescription
        {
            set
            {
                this.hbaDescription = value;
            }
            get
            {
                return this.hbaDescription;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] HBAAlias
        {
            set
            {
                this.hbaAlias = value;
            }
            get
            {
                return this.hbaAlias;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] PortAlias
        {
            set
            {
                this.portAlias = value;
            }
            get
            {
                return this.portAlias;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] VPortAlias
        {
            set
            {
                this.vPortAlias = value;
            }
            get
            {
                return this.vPortAlias;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public UInt32[] PhyPortNumber
        {
            set
            {
                this.phyPortNumber = value;
            }
            get
            {
                return this.phyPortNumber;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public UInt32[] PCIBusNumber
        {
            set
            {
                this.pciBusNumber = value;
            }
            get
            {
                return this.pciBusNumber;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public UInt32[] PCIDeviceNumber
        {
            set
            {
                this.pciDeviceNumber = value;
            }
            get
            {
                return this.pciDeviceNumber;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public UInt32[] PCIFunctionNumber
        {
            set
            {
                this.pciFunctionNumber = value;
            }
            get
            {
                return this.pciFunctionNumber;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public UInt32[] DeviceNumber
        {
            set
            {
                this.deviceNumber = value;
            }
            get
            {
                return this.deviceNumber;
            }
        }

        /// <summary>
        /// PowerShell converts names typed by the caller into EnumPortType values during binding.
        /// The filter then compares those values with the port's PortType, which each source casts
        /// from a UInt32.
        /// </summary>
        [Parameter()]
        [ValidateNotNull()]
        public EnumPortType[] PortType
        {
            set
            {
                this.portType = value;
            }
            get
            {
                return this.portType;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] NodeName
        {
            set
            {
                this.nodeName = value;
            }
            get
            {
                return this.nodeName;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] PortName
        {
            set
            {
                this.portName = value;
            }
            get
            {
                return this.portName;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] PortID
        {
            set
            {
                this.portID = value;
            }
            get
            {
                return this.portID;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] HBAStatus
        {
            set
            {
                this.hbaStatus = value;
            }
            get
            {
                return this.hbaStatus;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] HBATemperature
        {
            set
            {
                this.hbaTemperature = value;
            }
            get
            {
                return this.hbaTemperature;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] ActualDataRate
        {
            set
            {
                this.actualDataRate = value;
            }
            get
            {
                return this.actualDataRate;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] SupportedSpeed
        {
            set
            {
                this.supportedSpeed = value;
            }
            get
            {
                return this.supportedSpeed;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] PrincipalFabricWWN
        {
            set
            {
                this.principalFabricWWN = value;
            }
            get
            {
                return this.principalFabricWWN;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] AdjacentFabricWWN
        {
            set
            {
                this.adjacentFabricWWN = value;
            }
            get
            {
                return this.adjacentFabricWWN;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] ChipModelName
        {
            set
            {
                this.chipModelName = value;
            }
            get
            {
                return this.chipModelName;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] ChipRevision
        {
            set
            {
                this.chipRevision = value;
            }
            get
            {
                return this.chipRevision;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] SerialNumber
        {
            set
            {
                this.serialNumber = value;
            }
            get
            {
                return this.serialNumber;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] DriverVersion
        {
            set
            {
                this.driverVersion = value;
            }
            get
            {
                return this.driverVersion;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] BIOSVersion
        {
            set
            {
                this.biosVersion = value;
            }
            get
            {
                return this.biosVersion;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] RunningFirmwareVersion
        {
            set
            {
                this.runningFirmwareVersion = value;
            }
            get
            {
                return this.runningFirmwareVersion;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] RunningMPIFirmwareVersion
        {
            set
            {
                this.runningMPIFirmwareVersion = value;
            }
            get
            {
                return this.runningMPIFirmwareVersion;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] RunningPEPFirmwareVersion
        {
            set
            {
                this.runningPEPFirmwareVersion = value;
            }
            get
            {
                return this.runningPEPFirmwareVersion;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] FCodeVersion
        {
            set
            {
                this.fCodeVersion = value;
            }
            get
            {
                return this.fCodeVersion;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] FlashBIOSVersion
        {
            set
            {
                this.flashBIOSVersion = value;
            }
            get
            {
                return this.flashBIOSVersion;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] EFIVersion
        {
            set
            {
                this.efiVersion = value;
            }
            get
            {
                return this.efiVersion;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] FlashFirmwareVersion
        {
            set
            {
                this.flashFirmwareVersion = value;
            }
            get
            {
                return this.flashFirmwareVersion;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] MPIFirmwareVersion
        {
            set
            {
                this.mpiFirmwareVersion = value;
            }
            get
            {
                return this.mpiFirmwareVersion;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] PEPFirmwareVersion
        {
            set
            {
                this.pepFirmwareVersion = value;
            }
            get
            {
                return this.pepFirmwareVersion;
            }
        }

        /// <summary>
        /// Bound as EnumConnectionMode values. Sources produce the port's value by casting a byte,
        /// so a bound value and a port value are equal when they carry the same number.
        /// </summary>
        [Parameter()]
        [ValidateNotNull()]
        public EnumConnectionMode[] ConnectionMode
        {
            set
            {
                this.connectionMode = value;
            }
            get
            {
                return this.connectionMode;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] PCIDeviceID
        {
            set
            {
                this.pciDeviceID = value;
            }
            get
            {
                return this.pciDeviceID;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] VendorID
        {
            set
            {
                this.vendorID = value;
            }
            get
            {
                return this.vendorID;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] SubsystemDeviceID
        {
            set
            {
                this.subsystemDeviceID = value;
            }
            get
            {
                return this.subsystemDeviceID;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] SubsystemVendorID
        {
            set
            {
                this.subsystemVendorID = value;
            }
            get
            {
                return this.subsystemVendorID;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] PCIeMaxBusWidth
        {
            set
            {
                this.pcieMaxBusWidth = value;
            }
            get
            {
                return this.pcieMaxBusWidth;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] PCIeNegotiatedWidth
        {
            set
            {
                this.pcieNegotiatedWidth = value;
            }
            get
            {
                return this.pcieNegotiatedWidth;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] PCIeMaxBusSpeed
        {
            set
            {
                this.pcieMaxBusSpeed = value;
            }
            get
            {
                return this.pcieMaxBusSpeed;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] PCIeNegotiatedSpeed
        {
            set
            {
                this.pcieNegotiatedSpeed = value;
            }
            get
            {
                return this.pcieNegotiatedSpeed;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] FwPreloadTablesVersion
        {
            set
            {
                this.fwPreloadTablesVersion = value;
            }
            get
            {
                return this.fwPreloadTablesVersion;
            }
        }

        /// <summary>
        /// This parameter has no ValidateNotNull, so an explicit $null binds and leaves the filter
        /// off, because its stage only runs when the array is non-null. Passing $true,$false keeps
        /// ports of both kinds.
        /// </summary>
        [Parameter()]
        public Boolean[] IsBootFromSAN
        {
            set
            {
                this.isBootFromSAN = value;
            }
            get
            {
                return this.isBootFromSAN;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] FECSupport
        {
            set
            {
                this.fecSupport = value;
            }
            get
            {
                return this.fecSupport;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] BBCRSupport
        {
            set
            {
                this.bbcrSupport = value;
            }
            get
            {
                return this.bbcrSupport;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] BBCRConfiguredSCN
        {
            set
            {
                this.bbcrConfiguredSCN = value;
            }
            get
            {
                return this.bbcrConfiguredSCN;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] ConfigLockdown
        {
            set
            {
                this.configLockdown = value;
            }
            get
            {
                return this.configLockdown;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] FirmwareUpdateLockdown
        {
            set
            {
                this.firmwareUpdateLockdown = value;
            }
            get
            {
                return this.firmwareUpdateLockdown;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] MPILockdown
        {
            set
            {
                this.mpiLockdown = value;
            }
            get
            {
                return this.mpiLockdown;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] CongestionCurrentState
        {
            set
            {
                this.congestionCurrentState = value;
            }
            get
            {
                return this.congestionCurrentState;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] SecondsSinceLastEvent
        {
            set
            {
                this.secondsSinceLastEvent = value;
            }
            get
            {
                return this.secondsSinceLastEvent;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] CongestionSeverity
        {
            set
            {
                this.congestionSeverity = value;
            }
            get
            {
                return this.congestionSeverity;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] FabricConnectionFlags
        {
            set
            {
                this.fabricConnectionFlags = value;
            }
            get
            {
                return this.fabricConnectionFlags;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] HostID
        {
            set
            {
                this.hostID = value;
            }
            get
            {
                return this.hostID;
            }
        }

        [Parameter()]
        [ValidateNotNull()]
        public String[] HostNQN
        {
            set
            {
                this.hostNQN = value;
            }
            get
            {
                return this.hostNQN;
            }
        }

        /// <summary>
        /// Runs once per pipeline invocation, before any record.
        /// </summary>
        protected override void BeginProcessing()
        {
        }

        /// <summary>
        /// Runs once after all records.
        /// </summary>
        protected override void EndProcessing()
        {
            // Requests a blocking collection of all generations once, after every input record has
            // been processed and written.
            GC.Collect();
        }

        /// <summary>
        /// Narrows portObjectsUnfiltered by each bound filter in a fixed order and leaves the
        /// result in portObjects. Values within one parameter are ORed, because a port matching any
        /// of them is kept. Separate parameters are ANDed, because each stage searches only what
        /// the previous stage kept. Example: ports A (HBAAlias x, PortType 1), B (x, 2) and C (y,
        /// 1) with -HBAAlias x -PortType 1: the alias stage keeps A and B, then the type stage
        /// keeps only A.
        /// </summary>
        void filterPortObjectsOnSelections()
        {
            // Becomes true as soon as any filter array is non-null. The test is for null, not for
            // length, so -HBAAlias @() turns filtering on; that stage then adds nothing, which
            // empties the list for every later stage.
            Boolean filter = false;
            if ((HostHandle != null) || (PhyPortHandle != null) || (VirtualPortHandle != null) || (VirtualortNumber != null) ||
                (HBADescription != null) || (HBAAlias != null) || (PortAlias != null) || (VPortAlias != null) ||
                (PhyPortNumber != null) || (PCIBusNumber != null) || (PCIDeviceNumber != null) || (PCIFunctionNumber != null) ||
                (DeviceNumber != null) || (PortType != null) || (NodeName != null) ||
                (PortName != null) || (PortID != null) || (HBAStatus != null) || (HBATemperature != null) || (ActualDataRate != null) ||
                (SupportedSpeed != null) || (PrincipalFabricWWN != null) || (AdjacentFabricWWN != null) || (ChipModelName != null) ||
                (ChipRevision != null) || (SerialNumber != null) || (DriverVersion != null) || (BIOSVersion != null) ||
                (RunningFirmwareVersion != null) || (RunningMPIFirmwareVersion != null) || (RunningPEPFirmwareVersion != null) ||
                (FCodeVersion != null) || (FlashBIOSVersion != null) || (EFIVersion != null) || (FlashFirmwareVersion != null) ||
                (MPIFirmwareVersion != null) || (PEPFirmwareVersion != null) || (ConnectionMode != null) || (PCIDeviceID != null) ||
                (VendorID != null) || (SubsystemDeviceID != null) || (SubsystemVendorID != null) || (PCIeMaxBusWidth != null) ||
                (PCIeNegotiatedWidth != null) || (PCIeMaxBusSpeed != null) || (PCIeNegotiatedSpeed != null) || (FwPreloadTablesVersion != null) ||
                (IsBootFromSAN != null) || (FECSupport != null) || (BBCRSupport != null) || (BBCRConfiguredSCN != null) || (ConfigLockdown != null) ||
                (FirmwareUpdateLockdown != null) || (MPILockdown != null) || (CongestionCurrentState != null) || (SecondsSinceLastEvent != null) ||
            (CongestionSeverity != null) || (FabricConnectionFlags != null) || (HostID != null) || (HostNQN != null))
            {
                filter = true;
            }

            // When filtering is on, portObjects gets a fresh list that every stage below clears
            // and refills. The else branch copies the whole enumeration instead.
            if (filter == true)
            {
                this.portObjects = new List<QuavatraMiviBexVPort>();

                // Every stage follows the same pattern. It clears portObjects, appends the ports
                // in portObjectsUnfiltered that match each requested value, then makes
                // portObjectsUnfiltered a copy of portObjects so the next stage searches only the
                // survivors. Here handles are compared with UInt32.Equals: -HostHandle 1,3 over
                // ports with handles 1, 2 and 3 keeps the handle-1 ports followed by the handle-3
                // ports.
                if (HostHandle != null)
                {
                    // Needed because portObjects still holds the previous stage's matches. Without
                    // the clear, the earlier survivors would pass again whether or not they match
                    // this filter.
                    this.portObjects.Clear();
                    foreach (UInt32 val in this.HostHandle)
                    {
                        // Where is lazy, so this query runs over portObjectsUnfiltered twice: once
                        // for Count and once in the copy loop. Both runs give the same result
                        // because the list is not changed inside this loop.
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => obj.HostHandle.Equals(val));
                        // A value with no match ends the whole command even when other values in
                        // the same array did match. For example, with -HostHandle 1,9 and no port
                        // having handle 9, the command throws after handle 1's ports were
                        // collected, and none of them are written.
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "HostHandle", Convert.ToString(val), this);
                            // ThrowTerminatingError throws, so control never reaches the else
                            // branch or any later value. The exception is not a CimException, so
                            // the catch in ProcessRecord lets it pass.
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            // Matches are appended in the order of the requested values, keeping
                            // their original relative order. A value listed twice appends its
                            // ports twice: -HostHandle 1,1 yields each handle-1 port two times,
                            // and those duplicates carry on through later stages into the output.
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    // ToList makes a new list, so after this line portObjects and
                    // portObjectsUnfiltered are separate list objects. That is why the next
                    // stage's Clear of portObjects does not empty the input it is about to search.
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    // List<T> does not override ToString, so this verbose line shows the list's
                    // type name, not its items or count.
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Matches the UInt64 PhyPortHandle, but only among ports that survived the
                // HostHandle stage. With -HostHandle 1 -PhyPortHandle 5, if every port with
                // physical handle 5 sits under host 2, handle 5 is reported as not found and the
                // command terminates.
                if (PhyPortHandle != null)
                {
                    this.portObjects.Clear();
                    foreach (UInt64 val in this.PhyPortHandle)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => obj.PhyPortHandle.Equals(val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "PhyPortHandle", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Same pattern for UInt64 virtual port handles with an exact value match.
                // -VirtualPortHandle 10,11 keeps the handle-10 ports first, then the handle-11
                // ports, and terminates if either value has no surviving port.
                if (VirtualPortHandle != null)
                {
                    this.portObjects.Clear();
                    foreach (UInt64 val in this.VirtualPortHandle)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => obj.VirtualPortHandle.Equals(val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "VirtualPortHandle", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Filters on each port's UInt16 VirtualPortNumber using the parameter spelled
                // VirtualortNumber. -VirtualortNumber 0 keeps every surviving port numbered 0,
                // which can be several when earlier stages left ports from more than one physical
                // port.
                if (VirtualortNumber != null)
                {
                    this.portObjects.Clear();
                    foreach (UInt16 val in this.VirtualortNumber)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => obj.VirtualPortNumber.Equals(val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "VirtualPortNumber", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // String stages use the static String.Equals(string, string), which is ordinal and
                // case-sensitive and does no trimming. -HBADescription 'abc' keeps neither a port
                // described as 'ABC' nor one described as 'abc ', so the caller must pass the text
                // exactly as the source reports it.
                if (HBADescription != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.HBADescription)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.HBADescription, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "HBADescription", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // How a missing alias compares depends on the source. REST and remote CIM records
                // pass through Convert.ToString, which turns a null into an empty string, while
                // local CIM records keep null. So -HBAAlias '' matches an alias-less port only on
                // the first two paths and terminates on the local one.
                if (HBAAlias != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.HBAAlias)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.HBAAlias, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "HBAAlias", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Ordinal match on PortAlias. The error record for an unmatched value is built
                // with the name portAlias as written here. -PortAlias p1,p2 keeps the p1 ports
                // followed by the p2 ports, each group in the order left by the previous stage.
                if (PortAlias != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.PortAlias)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.PortAlias, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "portAlias", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Aliases are compared in full with no wildcard support, so 'v*' is taken
                // literally. It matches only a port whose VPortAlias is exactly that text, not
                // every alias starting with v. The error record uses the name vPortAlias.
                if (VPortAlias != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.VPortAlias)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.VPortAlias, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "vPortAlias", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // UInt32 comparison of PhyPortNumber. With -HostHandle 2 -PhyPortNumber 0, only
                // port-0 entries under host 2 reach this stage, so port 0 of other hosts is never
                // considered.
                if (PhyPortNumber != null)
                {
                    this.portObjects.Clear();
                    foreach (UInt32 val in this.PhyPortNumber)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => obj.PhyPortNumber.Equals(val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "PhyPortNumber", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // UInt32 match on PCIBusNumber. Every surviving record that carries the bus number
                // passes: -PCIBusNumber 3 over records on buses 3, 3 and 4 keeps the first two.
                if (PCIBusNumber != null)
                {
                    this.portObjects.Clear();
                    foreach (UInt32 val in this.PCIBusNumber)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => obj.PCIBusNumber.Equals(val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "PCIBusNumber", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Matches PCIDeviceNumber on its own value. Given together with -PCIBusNumber, a
                // port must satisfy both, because the bus stage ran first and this stage searches
                // only its survivors.
                if (PCIDeviceNumber != null)
                {
                    this.portObjects.Clear();
                    foreach (UInt32 val in this.PCIDeviceNumber)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => obj.PCIDeviceNumber.Equals(val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "PCIDeviceNumber", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // UInt32 match on PCIFunctionNumber, with the error record naming
                // pciFunctionNumber as written. -PCIFunctionNumber 1,0 returns the function-1
                // ports ahead of the function-0 ports, whatever their original order.
                if (PCIFunctionNumber != null)
                {
                    this.portObjects.Clear();
                    foreach (UInt32 val in this.PCIFunctionNumber)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => obj.PCIFunctionNumber.Equals(val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "pciFunctionNumber", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Compares DeviceNumber, a field separate from PCIDeviceNumber. A value that
                // equals one of these fields does not satisfy a filter on the other.
                if (DeviceNumber != null)
                {
                    this.portObjects.Clear();
                    foreach (UInt32 val in this.DeviceNumber)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => obj.DeviceNumber.Equals(val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "DeviceNumber", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Enum values are compared with Enum.Equals, which is true only for the same enum
                // type and underlying value. A source number with no named member still compares
                // by that number, and Convert.ToString renders it as digits in the error record.
                if (PortType != null)
                {
                    this.portObjects.Clear();
                    foreach (EnumPortType val in this.PortType)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => obj.PortType.Equals(val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "PortType", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Ordinal match on NodeName. The text must agree character for character with what
                // the source reported, including letter case and any separators, so the same name
                // typed in another case or layout is reported as not found.
                if (NodeName != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.NodeName)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.NodeName, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "NodeName", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Exact-text rule for PortName. A value repeated in the array repeats its ports in
                // the output, because each occurrence appends every match again.
                if (PortName != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.PortName)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.PortName, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "PortName", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // PortID is stored and compared as a string, so only the text counts. '010' and
                // '10' are different values here, even if both would read as the same number.
                if (PortID != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.PortID)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.PortID, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "PortID", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Exact status text. Ports are enumerated again on every call, so a status that
                // matched on one call can fail on the next and terminate the command.
                if (HBAStatus != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.HBAStatus)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.HBAStatus, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "HBAStatus", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // The temperature is a string, so this is a test for equal text, not a numeric or
                // range comparison. -HBATemperature 45 matches only a port whose stored text is
                // exactly '45'.
                if (HBATemperature != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.HBATemperature)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.HBATemperature, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "HBATemperature", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // ActualDataRate is compared as text. No unit conversion or rounding happens, so a
                // value must repeat the stored string, including any extra characters it carries.
                if (ActualDataRate != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.ActualDataRate)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.ActualDataRate, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "ActualDataRate", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Whole-string equality, not a substring test. A single speed is not matched
                // inside a longer stored string that lists several.
                if (SupportedSpeed != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.SupportedSpeed)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.SupportedSpeed, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "SupportedSpeed", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Exact text of PrincipalFabricWWN. For REST and remote CIM records a null value
                // was turned into an empty string, so '' selects those ports; on the local path it
                // selects none.
                if (PrincipalFabricWWN != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.PrincipalFabricWWN)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.PrincipalFabricWWN, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "PrincipalFabricWWN", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Same exact-text rule for AdjacentFabricWWN. Combined with PrincipalFabricWWN,
                // both must hold, because this stage searches only ports that passed the principal
                // stage.
                if (AdjacentFabricWWN != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.AdjacentFabricWWN)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.AdjacentFabricWWN, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "AdjacentFabricWWN", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Exact model text. -ChipModelName a,b keeps ports of either model, grouped in the
                // order the names were given.
                if (ChipModelName != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.ChipModelName)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.ChipModelName, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "ChipModelName", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Revision compared as text, independently of ChipModelName. If both are given, a
                // port must match one value from each.
                if (ChipRevision != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.ChipRevision)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.ChipRevision, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "ChipRevision", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Ordinal match on SerialNumber. Several port records can carry the same serial
                // text, and one value then keeps all of them.
                if (SerialNumber != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.SerialNumber)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.SerialNumber, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "SerialNumber", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Versions are compared as plain text, so '1.2' and '1.20' are different values.
                // There is no ordering or range matching.
                if (DriverVersion != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.DriverVersion)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.DriverVersion, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "DriverVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Whole-text comparison of BIOSVersion, separate from FlashBIOSVersion further
                // down. Selections such as newer than a given version cannot be expressed through
                // this equality test.
                if (BIOSVersion != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.BIOSVersion)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.BIOSVersion, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "BIOSVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Matches RunningFirmwareVersion, which is a different field from
                // FlashFirmwareVersion checked later. Giving both keeps only ports whose two
                // fields each match their own value.
                if (RunningFirmwareVersion != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.RunningFirmwareVersion)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.RunningFirmwareVersion, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "RunningFirmwareVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Exact text on RunningMPIFirmwareVersion. A non-empty value terminates the
                // command when every surviving port has this field empty.
                if (RunningMPIFirmwareVersion != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.RunningMPIFirmwareVersion)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.RunningMPIFirmwareVersion, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "RunningMPIFirmwareVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Exact text on RunningPEPFirmwareVersion. Ports read through the local CIM path
                // keep a missing value as null, and no bound string equals null.
                if (RunningPEPFirmwareVersion != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.RunningPEPFirmwareVersion)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.RunningPEPFirmwareVersion, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "RunningPEPFirmwareVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Ordinal comparison on FCodeVersion. With several values, each must match at
                // least one surviving port, and the command stops at the first value that does
                // not.
                if (FCodeVersion != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.FCodeVersion)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.FCodeVersion, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "FCodeVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Compares FlashBIOSVersion, not BIOSVersion. The two stages are independent, and
                // either can be used alone.
                if (FlashBIOSVersion != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.FlashBIOSVersion)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.FlashBIOSVersion, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "FlashBIOSVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Exact text on EFIVersion. The unmatched value goes into the error record through
                // Convert.ToString, which returns the string unchanged.
                if (EFIVersion != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.EFIVersion)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.EFIVersion, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "EFIVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Matches FlashFirmwareVersion. With -RunningFirmwareVersion x
                // -FlashFirmwareVersion y, a port passes only when both fields agree with their
                // values, since the running stage has already narrowed the list.
                if (FlashFirmwareVersion != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.FlashFirmwareVersion)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.FlashFirmwareVersion, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "FlashFirmwareVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Exact text on MPIFirmwareVersion, separate from the RunningMPIFirmwareVersion
                // stage earlier in the order.
                if (MPIFirmwareVersion != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.MPIFirmwareVersion)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.MPIFirmwareVersion, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "MPIFirmwareVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Exact text on PEPFirmwareVersion, separate from the RunningPEPFirmwareVersion
                // stage. Giving both requires a port to match each.
                if (PEPFirmwareVersion != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.PEPFirmwareVersion)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.PEPFirmwareVersion, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "PEPFirmwareVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Enum comparison. Sources cast a byte into EnumConnectionMode, so a port value
                // and a bound value match when they carry the same number, even if that number has
                // no named member.
                if (ConnectionMode != null)
                {
                    this.portObjects.Clear();
                    foreach (EnumConnectionMode val in this.ConnectionMode)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => obj.ConnectionMode.Equals(val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "ConnectionMode", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // IDs are strings compared ordinally, so hexadecimal letters must match the
                // source's case: 'abcd' and 'ABCD' are different values here.
                if (PCIDeviceID != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.PCIDeviceID)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.PCIDeviceID, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "PCIDeviceID", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Same exact-text rule for VendorID. A prefix or a different digit count from the
                // stored text makes an otherwise equal ID fail to match.
                if (VendorID != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.VendorID)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.VendorID, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "VendorID", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Exact text on SubsystemDeviceID, kept apart from PCIDeviceID. A value present
                // only in the other field is reported as not found.
                if (SubsystemDeviceID != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.SubsystemDeviceID)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.SubsystemDeviceID, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "SubsystemDeviceID", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Exact text on SubsystemVendorID. When combined with VendorID, a port must match
                // one value from each.
                if (SubsystemVendorID != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.SubsystemVendorID)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.SubsystemVendorID, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "SubsystemVendorID", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Bus width is a string, so the value must repeat the stored text exactly. No
                // numeric comparison takes place.
                if (PCIeMaxBusWidth != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.PCIeMaxBusWidth)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.PCIeMaxBusWidth, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "PCIeMaxBusWidth", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Negotiated width is tested independently of the maximum width. Each stage checks
                // one field for equality, so there is no way to select ports running below their
                // maximum.
                if (PCIeNegotiatedWidth != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.PCIeNegotiatedWidth)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.PCIeNegotiatedWidth, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "PCIeNegotiatedWidth", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Exact text on PCIeMaxBusSpeed. Differently formatted text for the same speed is
                // reported as not found.
                if (PCIeMaxBusSpeed != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.PCIeMaxBusSpeed)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.PCIeMaxBusSpeed, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "PCIeMaxBusSpeed", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Exact text on PCIeNegotiatedSpeed. Combined with PCIeMaxBusSpeed, a port must
                // match one value from each.
                if (PCIeNegotiatedSpeed != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.PCIeNegotiatedSpeed)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.PCIeNegotiatedSpeed, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "PCIeNegotiatedSpeed", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Ordinal match on FwPreloadTablesVersion. An unmatched value terminates the
                // command like every other stage.
                if (FwPreloadTablesVersion != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.FwPreloadTablesVersion)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.FwPreloadTablesVersion, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "FwPreloadTablesVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Boolean.Equals against the port's flag. -IsBootFromSAN $true,$false keeps the
                // true ports ahead of the false ones, but terminates if no surviving port carries
                // one of the two values.
                if (IsBootFromSAN != null)
                {
                    this.portObjects.Clear();
                    foreach (Boolean val in this.IsBootFromSAN)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => obj.IsBootFromSAN.Equals(val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "IsBootFromSAN", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Exact text on FECSupport. The value must repeat the stored string rather than a
                // yes or no flag.
                if (FECSupport != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.FECSupport)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.FECSupport, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "FECSupport", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Exact text on BBCRSupport, compared ordinally and with case sensitivity.
                if (BBCRSupport != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.BBCRSupport)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.BBCRSupport, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "BBCRSupport", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // BBCRConfiguredSCN compared as text. A number given by the caller must match the
                // stored string character for character.
                if (BBCRConfiguredSCN != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.BBCRConfiguredSCN)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.BBCRConfiguredSCN, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "BBCRConfiguredSCN", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Exact text on ConfigLockdown. Each lockdown field has its own stage, and giving
                // several requires a match on each.
                if (ConfigLockdown != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.ConfigLockdown)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.ConfigLockdown, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "ConfigLockdown", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Exact text on FirmwareUpdateLockdown. The error record names
                // firmwareUpdateLockdown as written.
                if (FirmwareUpdateLockdown != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.FirmwareUpdateLockdown)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.FirmwareUpdateLockdown, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "firmwareUpdateLockdown", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Exact text on MPILockdown, applied to the ports left by the earlier lockdown
                // stages.
                if (MPILockdown != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.MPILockdown)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.MPILockdown, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "MPILockdown", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Exact text on CongestionCurrentState. The state is read fresh on every call, so
                // a value that matched earlier may terminate the command later.
                if (CongestionCurrentState != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.CongestionCurrentState)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.CongestionCurrentState, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "CongestionCurrentState", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // SecondsSinceLastEvent is a string compared for equality. A value changes between
                // enumerations, so matching requires the exact text current at this call.
                if (SecondsSinceLastEvent != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.SecondsSinceLastEvent)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.SecondsSinceLastEvent, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "SecondsSinceLastEvent", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Exact text on CongestionSeverity, applied after the congestion state stage when
                // both are given.
                if (CongestionSeverity != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.CongestionSeverity)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.CongestionSeverity, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "CongestionSeverity", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }

                // Exact text on FabricConnectionFlags. The whole flag string must match, and
                // unlike most stages no verbose line follows it.
                if (FabricConnectionFlags != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.FabricConnectionFlags)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.FabricConnectionFlags, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "FabricConnectionFlags", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                }

                // Ordinal match on HostID, a string field distinct from the numeric HostHandle.
                if (HostID != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.HostID)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.HostID, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "HostID", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                }

                // Exact text on HostNQN. This is the last stage, so its matches are what
                // ProcessRecord writes.
                if (HostNQN != null)
                {
                    this.portObjects.Clear();
                    foreach (String val in this.HostNQN)
                    {
                        IEnumerable<QuavatraMiviBexVPort> foundObjects = this.portObjectsUnfiltered.Where(obj => String.Equals(obj.HostNQN, val));
                        if (foundObjects.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_VPort", "HostNQN", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexVPort obj in foundObjects)
                            {
                                this.portObjects.Add(obj);
                            }
                        }
                    }
                    this.portObjectsUnfiltered.Clear();
                    this.portObjectsUnfiltered = portObjects.ToList();
                    return;
                }
            }
            else
            {
                // With no filters, portObjects becomes a separate copy, so ProcessRecord's later
                // Clear of portObjects leaves portObjectsUnfiltered intact.
                this.portObjects = new List<QuavatraMiviBexVPort>(this.portObjectsUnfiltered);
                WriteVerbose(this.portObjects.ToString());
            }
        }

        /// <summary>
        /// Turns the PSObjects returned by one REST call into ports appended to
        /// portObjectsUnfiltered. Only a property named FcVPortList is read, and every other
        /// property of the reply is skipped. Each element of that list must be a PSObject carrying
        /// every field named below.
        /// </summary>
        void ParseRESTOutput(Collection<PSObject> output, String ComputerName)
        {
            foreach (PSObject psObject in output)
            {
                this.WriteDebug(psObject.ToString());
                foreach (PSPropertyInfo prop in psObject.Properties)
                {
                    this.WriteDebug("Getting properties");
                    // String.Equals here is ordinal and case-sensitive. A reply property spelled
                    // differently, for example in other letter case, is ignored and yields no
                    // ports and no error.
                    if (prop.Name.Equals("FcVPortList"))
                    {
                        this.WriteDebug("Found FcVPortList");
                        // The value must be an object array. Any other type makes this cast throw
                        // InvalidCastException, which the CimException catch in ProcessRecord does
                        // not handle.
                        Object[] array = (Object[])prop.Value;
                        this.WriteDebug(array.ToString());
                        // The foreach casts each element to PSObject, so a non-PSObject element
                        // throws InvalidCastException.
                        foreach (PSObject record in array)
                        {
                            // Fields are looked up by name. A missing property makes the indexer
                            // return null, so reading .Value throws NullReferenceException. A
                            // present but null value becomes 0, false or an empty string through
                            // Convert. Out-of-range numbers such as -1 or 70000 for the UInt16
                            // VirtualPortNumber throw OverflowException. PortType and
                            // ConnectionMode are cast from the converted number without checking
                            // that it names a member.
                            QuavatraMiviBexVPort port = new QuavatraMiviBexVPort
                            {
                                HostHandle = Convert.ToUInt32(record.Properties["HostHandle"].Value),
                                PhyPortHandle = Convert.ToUInt64(record.Properties["PhyPortHandle"].Value),
                                VirtualPortHandle = Convert.ToUInt64(record.Properties["VirtualPortHandle"].Value),
                                HBADescription = Convert.ToString(record.Properties["HBADescription"].Value),
                                HBAAlias = Convert.ToString(record.Properties["HBAAlias"].Value),
                                PortAlias = Convert.ToString(record.Properties["PortAlias"].Value),
                                VPortAlias = Convert.ToString(record.Properties["VPortAlias"].Value),
                                PhyPortNumber = Convert.ToUInt32(record.Properties["PhyPortNumber"].Value),
                                VirtualPortNumber = Convert.ToUInt16(record.Properties["VirtualPortNumber"].Value),
                                PCIBusNumber = Convert.ToUInt32(record.Properties["PCIBusNumber"].Value),
                                PCIDeviceNumber = Convert.ToUInt32(record.Properties["PCIDeviceNumber"].Value),
                                PCIFunctionNumber = Convert.ToUInt32(record.Properties["PCIFunctionNumber"].Value),
                                DeviceNumber = Convert.ToUInt32(record.Properties["DeviceNumber"].Value),
                                PortType = (EnumPortType)((Convert.ToUInt32(record.Properties["PortType"].Value))),
                                NodeName = Convert.ToString(record.Properties["NodeName"].Value),
                                PortName = Convert.ToString(record.Properties["PortName"].Value),
                                PortID = Convert.ToString(record.Properties["PortID"].Value),
                                HBAStatus = Convert.ToString(record.Properties["HBAStatus"].Value),
                                HBATemperature = Convert.ToString(record.Properties["HBATemperature"].Value),
                                ActualDataRate = Convert.ToString(record.Properties["ActualDataRate"].Value),
                                SupportedSpeed = Convert.ToString(record.Properties["SupportedSpeed"].Value),
                                PrincipalFabricWWN = Convert.ToString(record.Properties["PrincipalFabricWWN"].Value),
                                AdjacentFabricWWN = Convert.ToString(record.Properties["AdjacentFabricWWN"].Value),
                                ChipModelName = Convert.ToString(record.Properties["ChipModelName"].Value),
                                ChipRevision = Convert.ToString(record.Properties["ChipRevision"].Value),
                                SerialNumber = Convert.ToString(record.Properties["SerialNumber"].Value),
                                DriverVersion = Convert.ToString(record.Properties["DriverVersion"].Value),
                                BIOSVersion = Convert.ToString(record.Properties["BIOSVersion"].Value),
                                RunningFirmwareVersion = Convert.ToString(record.Properties["RunningFirmwareVersion"].Value),
                                RunningMPIFirmwareVersion = Convert.ToString(record.Properties["RunningMPIFirmwareVersion"].Value),
                                RunningPEPFirmwareVersion = Convert.ToString(record.Properties["RunningPEPFirmwareVersion"].Value),
                                FCodeVersion = Convert.ToString(record.Properties["FCodeVersion"].Value),
                                FlashBIOSVersion = Convert.ToString(record.Properties["FlashBIOSVersion"].Value),
                                EFIVersion = Convert.ToString(record.Properties["EFIVersion"].Value),
                                FlashFirmwareVersion = Convert.ToString(record.Properties["FlashFirmwareVersion"].Value),
                                MPIFirmwareVersion = Convert.ToString(record.Properties["MPIFirmwareVersion"].Value),
                                PEPFirmwareVersion = Convert.ToString(record.Properties["PEPFirmwareVersion"].Value),
                                ConnectionMode = (EnumConnectionMode)(Convert.ToByte(record.Properties["ConnectionMode"].Value)),
                                PCIDeviceID = Convert.ToString(record.Properties["PCIDeviceID"].Value),
                                VendorID = Convert.ToString(record.Properties["VendorID"].Value),
                                SubsystemDeviceID = Convert.ToString(record.Properties["SubsystemDeviceID"].Value),
                                SubsystemVendorID = Convert.ToString(record.Properties["SubsystemVendorID"].Value),
                                PCIeMaxBusWidth = Convert.ToString(record.Properties["PCIeMaxBusWidth"].Value),
                                PCIeNegotiatedWidth = Convert.ToString(record.Properties["PCIeNegotiatedWidth"].Value),
                                PCIeMaxBusSpeed = Convert.ToString(record.Properties["PCIeMaxBusSpeed"].Value),
                                PCIeNegotiatedSpeed = Convert.ToString(record.Properties["PCIeNegotiatedSpeed"].Value),
                                FwPreloadTablesVersion = Convert.ToString(record.Properties["FwPreloadTablesVersion"].Value),
                                IsBootFromSAN = Convert.ToBoolean(record.Properties["IsBootFromSAN"].Value),
                                FECSupport = Convert.ToString(record.Properties["FECSupport"].Value),
                                BBCRSupport = Convert.ToString(record.Properties["BBCRSupport"].Value),
                                BBCRConfiguredSCN = Convert.ToString(record.Properties["BBCRConfiguredSCN"].Value),
                                ConfigLockdown = Convert.ToString(record.Properties["ConfigLockdown"].Value),
                                FirmwareUpdateLockdown = Convert.ToString(record.Properties["FirmwareUpdateLockdown"].Value),
                                MPILockdown = Convert.ToString(record.Properties["MPILockdown"].Value),
                                CongestionCurrentState = Convert.ToString(record.Properties["CongestionCurrentState"].Value),
                                SecondsSinceLastEvent = Convert.ToString(record.Properties["SecondsSinceLastEvent"].Value),
                                CongestionSeverity = Convert.ToString(record.Properties["CongestionSeverity"].Value),
                                FabricConnectionFlags = Convert.ToString(record.Properties["FabricConnectionFlags"].Value),
                                HostID = Convert.ToString(record.Properties["HostID"].Value),
                                HostNQN = Convert.ToString(record.Properties["HostNQN"].Value),
                                PSComputerName = Convert.ToString(ComputerName)
                            };
                            // TargetInfo must arrive as an object array. Unlike the remote CIM
                            // path, a single scalar value is not wrapped into an array.
                            this.WriteDebug(" Creating list for Target String ");
                            List<String> targetInfoList = new List<String>();
                            // The String loop variable casts each element, so a non-string element
                            // throws InvalidCastException, while a null element passes through as
                            // null.
                            foreach (String targetInfo in (Object[])record.Properties["TargetInfo"].Value)
                            {
                                targetInfoList.Add(Convert.ToString(targetInfo));
                            }
                            this.WriteDebug(" Created list for Target String ");

                            this.WriteDebug(" Creating list for Target List");
                            List<String> targetList = new List<String>();
                            // TargetList follows the same rules as TargetInfo: it must be an
                            // object array whose elements are strings or null.
                            foreach (String target in (Object[])record.Properties["TargetList"].Value)
                            {
                                targetList.Add(Convert.ToString(target));
                            }
                            this.WriteDebug(" Created list for Target List ");

                            this.WriteDebug("Copying array");
                            // The port receives new arrays built from the lists, not the reply's
                            // own array objects.
                            port.TargetInfo = targetInfoList.ToArray();
                            port.TargetList = targetList.ToArray();
                            this.WriteDebug("Copied array");
                            // Appended in reply order. Ports from several computer names collect
                            // in this one list, so a single filter pass in ProcessRecord covers
                            // all of them.
                            this.portObjectsUnfiltered.Add(port);
                            this.WriteDebug(this.portObjectsUnfiltered.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the class from the local machine through a session this method creates and closes,
        /// appending one port per instance. Unlike the other paths, each property is unboxed with a
        /// direct cast, so the provider must supply exactly the declared type. An Int32 HostHandle
        /// throws InvalidCastException, and a null numeric value throws NullReferenceException.
        /// PSComputerName is left unset on these ports.
        /// </summary>
        void ExecuteLocalCimsession()
        {
            CimSession session = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            // Namespace root\qlgcfc, class MiviBexFC_VPort. Instances are streamed as the loop
            // runs, so the session must stay open until the loop ends.
            IEnumerable<CimInstance> ports = session.EnumerateInstances("root\\qlgcfc", "MiviBexFC_VPort");

            foreach (CimInstance port in ports)
            {
                // String properties keep null when the provider has no value. TargetInfo and
                // TargetList are taken as the provider's String[] as they are, with no scalar
                // wrapping, so a null stays null.
                QuavatraMiviBexVPort result = new QuavatraMiviBexVPort()
                {
                    HostHandle = (UInt32)port.CimInstanceProperties["HostHandle"].Value,
                    PhyPortHandle = (UInt64)port.CimInstanceProperties["PhyPortHandle"].Value,
                    VirtualPortHandle = (UInt64)port.CimInstanceProperties["VirtualPortHandle"].Value,
                    HBADescription = (String)port.CimInstanceProperties["HBADescription"].Value,
                    HBAAlias = (String)port.CimInstanceProperties["HBAAlias"].Value,
                    PortAlias = (String)port.CimInstanceProperties["PortAlias"].Value,
                    VPortAlias = (String)port.CimInstanceProperties["VPortAlias"].Value,
                    PhyPortNumber = (UInt32)port.CimInstanceProperties["PhyPortNumber"].Value,
                    VirtualPortNumber = (UInt16)port.CimInstanceProperties["VirtualPortNumber"].Value,
                    PCIBusNumber = (UInt32)port.CimInstanceProperties["PCIBusNumber"].Value,
                    PCIDeviceNumber = (UInt32)port.CimInstanceProperties["PCIDeviceNumber"].Value,
                    PCIFunctionNumber = (UInt32)port.CimInstanceProperties["PCIFunctionNumber"].Value,
                    DeviceNumber = (UInt32)port.CimInstanceProperties["DeviceNumber"].Value,
                    PortType = (EnumPortType)((UInt32)port.CimInstanceProperties["PortType"].Value),
                    NodeName = (String)port.CimInstanceProperties["NodeName"].Value,
                    PortName = (String)port.CimInstanceProperties["PortName"].Value,
                    PortID = (String)port.CimInstanceProperties["PortID"].Value,
                    HBAStatus = (String)port.CimInstanceProperties["HBAStatus"].Value,
                    HBATemperature = (String)port.CimInstanceProperties["HBATemperature"].Value,
                    ActualDataRate = (String)port.CimInstanceProperties["ActualDataRate"].Value,
                    SupportedSpeed = (String)port.CimInstanceProperties["SupportedSpeed"].Value,
                    PrincipalFabricWWN = (String)port.CimInstanceProperties["PrincipalFabricWWN"].Value,
                    AdjacentFabricWWN = (String)port.CimInstanceProperties["AdjacentFabricWWN"].Value,
                    ChipModelName = (String)port.CimInstanceProperties["ChipModelName"].Value,
                    ChipRevision = (String)port.CimInstanceProperties["ChipRevision"].Value,
                    SerialNumber = (String)port.CimInstanceProperties["SerialNumber"].Value,
                    DriverVersion = (String)port.CimInstanceProperties["DriverVersion"].Value,
                    BIOSVersion = (String)port.CimInstanceProperties["BIOSVersion"].Value,
                    RunningFirmwareVersion = (String)port.CimInstanceProperties["RunningFirmwareVersion"].Value,
                    RunningMPIFirmwareVersion = (String)port.CimInstanceProperties["RunningMPIFirmwareVersion"].Value,
                    RunningPEPFirmwareVersion = (String)port.CimInstanceProperties["RunningPEPFirmwareVersion"].Value,
                    FCodeVersion = (String)port.CimInstanceProperties["FCodeVersion"].Value,
                    FlashBIOSVersion = (String)port.CimInstanceProperties["FlashBIOSVersion"].Value,
                    EFIVersion = (String)port.CimInstanceProperties["EFIVersion"].Value,
                    FlashFirmwareVersion = (String)port.CimInstanceProperties["FlashFirmwareVersion"].Value,
                    MPIFirmwareVersion = (String)port.CimInstanceProperties["MPIFirmwareVersion"].Value,
                    PEPFirmwareVersion = (String)port.CimInstanceProperties["PEPFirmwareVersion"].Value,
                    ConnectionMode = (EnumConnectionMode)((Byte)port.CimInstanceProperties["ConnectionMode"].Value),
                    PCIDeviceID = (String)port.CimInstanceProperties["PCIDeviceID"].Value,
                    VendorID = (String)port.CimInstanceProperties["VendorID"].Value,
                    SubsystemDeviceID = (String)port.CimInstanceProperties["SubsystemDeviceID"].Value,
                    SubsystemVendorID = (String)port.CimInstanceProperties["SubsystemVendorID"].Value,
                    PCIeMaxBusWidth = (String)port.CimInstanceProperties["PCIeMaxBusWidth"].Value,
                    PCIeNegotiatedWidth = (String)port.CimInstanceProperties["PCIeNegotiatedWidth"].Value,
                    PCIeMaxBusSpeed = (String)port.CimInstanceProperties["PCIeMaxBusSpeed"].Value,
                    PCIeNegotiatedSpeed = (String)port.CimInstanceProperties["PCIeNegotiatedSpeed"].Value,
                    FwPreloadTablesVersion = (String)port.CimInstanceProperties["FwPreloadTablesVersion"].Value,
                    IsBootFromSAN = (Boolean)port.CimInstanceProperties["IsBootFromSAN"].Value,
                    FECSupport = (String)port.CimInstanceProperties["FECSupport"].Value,
                    BBCRSupport = (String)port.CimInstanceProperties["BBCRSupport"].Value,
                    BBCRConfiguredSCN = (String)port.CimInstanceProperties["BBCRConfiguredSCN"].Value,
                    ConfigLockdown = (String)port.CimInstanceProperties["ConfigLockdown"].Value,
                    FirmwareUpdateLockdown = (String)port.CimInstanceProperties["FirmwareUpdateLockdown"].Value,
                    MPILockdown = (String)port.CimInstanceProperties["MPILockdown"].Value,
                    CongestionCurrentState = (String)port.CimInstanceProperties["CongestionCurrentState"].Value,
                    SecondsSinceLastEvent = (String)port.CimInstanceProperties["SecondsSinceLastEvent"].Value,
                    CongestionSeverity = (String)port.CimInstanceProperties["CongestionSeverity"].Value,
                    FabricConnectionFlags = (String)port.CimInstanceProperties["FabricConnectionFlags"].Value,
                    HostID = (String)port.CimInstanceProperties["HostID"].Value,
                    HostNQN = (String)port.CimInstanceProperties["HostNQN"].Value,
                    TargetInfo = (String[])port.CimInstanceProperties["TargetInfo"].Value,
                    TargetList = (String[])port.CimInstanceProperties["TargetList"].Value
                };
                // Appended in enumeration order, after any ports already in the list for this
                // record.
                this.portObjectsUnfiltered.Add(result);
                this.WriteVerbose(this.portObjectsUnfiltered.ToString());
            }
            this.WriteVerbose("Done enumeration");
            // Close and Dispose run only after the loop has consumed every instance, because the
            // enumeration needs an open session.
            session.Close();
            session.Dispose();
            this.WriteVerbose("Done closing sessions");
        }

        /// <summary>
        /// Queries each caller-supplied session in array order and collects all instances in one
        /// list. Unlike the local path, values go through Convert: an Int32 7 for HostHandle
        /// becomes UInt32 7, and a null becomes 0, false or an empty string. The sessions belong to
        /// the caller and are not closed here.
        /// </summary>
        void ExecuteRemoteCimsession()
        {
            foreach (CimSession session in CimSession)
            {
                // A failing enumeration throws CimException and ends the loop. Ports already
                // collected from earlier sessions are never written, because output happens only
                // after filtering.
                IEnumerable<CimInstance> ports = session.EnumerateInstances("root\\qlgcfc", "MiviBexFC_VPort");
                foreach (CimInstance port in ports)
                {
                    // PSComputerName comes from the session each instance was read through, so
                    // results from several sessions remain distinguishable after they are merged.
                    QuavatraMiviBexVPort result = new QuavatraMiviBexVPort()
                    {
                        HostHandle = Convert.ToUInt32(port.CimInstanceProperties["HostHandle"].Value),
                        PhyPortHandle = Convert.ToUInt64(port.CimInstanceProperties["PhyPortHandle"].Value),
                        VirtualPortHandle = Convert.ToUInt64(port.CimInstanceProperties["VirtualPortHandle"].Value),
                        HBADescription = Convert.ToString(port.CimInstanceProperties["HBADescription"].Value),
                        HBAAlias = Convert.ToString(port.CimInstanceProperties["HBAAlias"].Value),
                        PortAlias = Convert.ToString(port.CimInstanceProperties["PortAlias"].Value),
                        VPortAlias = Convert.ToString(port.CimInstanceProperties["VPortAlias"].Value),
                        PhyPortNumber = Convert.ToUInt32(port.CimInstanceProperties["PhyPortNumber"].Value),
                        VirtualPortNumber = Convert.ToUInt16(port.CimInstanceProperties["VirtualPortNumber"].Value),
                        PCIBusNumber = Convert.ToUInt32(port.CimInstanceProperties["PCIBusNumber"].Value),
                        PCIDeviceNumber = Convert.ToUInt32(port.CimInstanceProperties["PCIDeviceNumber"].Value),
                        PCIFunctionNumber = Convert.ToUInt32(port.CimInstanceProperties["PCIFunctionNumber"].Value),
                        DeviceNumber = Convert.ToUInt32(port.CimInstanceProperties["DeviceNumber"].Value),
                        PortType = (EnumPortType)(Convert.ToUInt32(port.CimInstanceProperties["PortType"].Value)),
                        NodeName = Convert.ToString(port.CimInstanceProperties["NodeName"].Value),
                        PortName = Convert.ToString(port.CimInstanceProperties["PortName"].Value),
                        PortID = Convert.ToString(port.CimInstanceProperties["PortID"].Value),
                        HBAStatus = Convert.ToString(port.CimInstanceProperties["HBAStatus"].Value),
                        HBATemperature = Convert.ToString(port.CimInstanceProperties["HBATemperature"].Value),
                        ActualDataRate = Convert.ToString(port.CimInstanceProperties["ActualDataRate"].Value),
                        SupportedSpeed = Convert.ToString(port.CimInstanceProperties["SupportedSpeed"].Value),
                        PrincipalFabricWWN = Convert.ToString(port.CimInstanceProperties["PrincipalFabricWWN"].Value),
                        AdjacentFabricWWN = Convert.ToString(port.CimInstanceProperties["AdjacentFabricWWN"].Value),
                        ChipModelName = Convert.ToString(port.CimInstanceProperties["ChipModelName"].Value),
                        ChipRevision = Convert.ToString(port.CimInstanceProperties["ChipRevision"].Value),
                        SerialNumber = Convert.ToString(port.CimInstanceProperties["SerialNumber"].Value),
                        DriverVersion = Convert.ToString(port.CimInstanceProperties["DriverVersion"].Value),
                        BIOSVersion = Convert.ToString(port.CimInstanceProperties["BIOSVersion"].Value),
                        RunningFirmwareVersion = Convert.ToString(port.CimInstanceProperties["RunningFirmwareVersion"].Value),
                        RunningMPIFirmwareVersion = Convert.ToString(port.CimInstanceProperties["RunningMPIFirmwareVersion"].Value),
                        RunningPEPFirmwareVersion = Convert.ToString(port.CimInstanceProperties["RunningPEPFirmwareVersion"].Value),
                        FCodeVersion = Convert.ToString(port.CimInstanceProperties["FCodeVersion"].Value),
                        FlashBIOSVersion = Convert.ToString(port.CimInstanceProperties["FlashBIOSVersion"].Value),
                        EFIVersion = Convert.ToString(port.CimInstanceProperties["EFIVersion"].Value),
                        FlashFirmwareVersion = Convert.ToString(port.CimInstanceProperties["FlashFirmwareVersion"].Value),
                        MPIFirmwareVersion = Convert.ToString(port.CimInstanceProperties["MPIFirmwareVersion"].Value),
                        PEPFirmwareVersion = Convert.ToString(port.CimInstanceProperties["PEPFirmwareVersion"].Value),
                        ConnectionMode = (EnumConnectionMode)(Convert.ToByte(port.CimInstanceProperties["ConnectionMode"].Value)),
                        PCIDeviceID = Convert.ToString(port.CimInstanceProperties["PCIDeviceID"].Value),
                        VendorID = Convert.ToString(port.CimInstanceProperties["VendorID"].Value),
                        SubsystemDeviceID = Convert.ToString(port.CimInstanceProperties["SubsystemDeviceID"].Value),
                        SubsystemVendorID = Convert.ToString(port.CimInstanceProperties["SubsystemVendorID"].Value),
                        PCIeMaxBusWidth = Convert.ToString(port.CimInstanceProperties["PCIeMaxBusWidth"].Value),
                        PCIeNegotiatedWidth = Convert.ToString(port.CimInstanceProperties["PCIeNegotiatedWidth"].Value),
                        PCIeMaxBusSpeed = Convert.ToString(port.CimInstanceProperties["PCIeMaxBusSpeed"].Value),
                        PCIeNegotiatedSpeed = Convert.ToString(port.CimInstanceProperties["PCIeNegotiatedSpeed"].Value),
                        FwPreloadTablesVersion = Convert.ToString(port.CimInstanceProperties["FwPreloadTablesVersion"].Value),
                        IsBootFromSAN = Convert.ToBoolean(port.CimInstanceProperties["IsBootFromSAN"].Value),
                        FECSupport = Convert.ToString(port.CimInstanceProperties["FECSupport"].Value),
                        BBCRSupport = Convert.ToString(port.CimInstanceProperties["BBCRSupport"].Value),
                        BBCRConfiguredSCN = Convert.ToString(port.CimInstanceProperties["BBCRConfiguredSCN"].Value),
                        ConfigLockdown = Convert.ToString(port.CimInstanceProperties["ConfigLockdown"].Value),
                        FirmwareUpdateLockdown = Convert.ToString(port.CimInstanceProperties["FirmwareUpdateLockdown"].Value),
                        MPILockdown = Convert.ToString(port.CimInstanceProperties["MPILockdown"].Value),
                        CongestionCurrentState = Convert.ToString(port.CimInstanceProperties["CongestionCurrentState"].Value),
                        SecondsSinceLastEvent = Convert.ToString(port.CimInstanceProperties["SecondsSinceLastEvent"].Value),
                        CongestionSeverity = Convert.ToString(port.CimInstanceProperties["CongestionSeverity"].Value),
                        FabricConnectionFlags = Convert.ToString(port.CimInstanceProperties["FabricConnectionFlags"].Value),
                        HostID = Convert.ToString(port.CimInstanceProperties["HostID"].Value),
                        HostNQN = Convert.ToString(port.CimInstanceProperties["HostNQN"].Value),
                        PSComputerName = Convert.ToString(port.GetCimSessionComputerName())
                    };
                    // TargetInfo can come back as an array or as a single value. The value must be
                    // non-null, because GetType is called on it, and an array must be a String[]
                    // for the cast below.
                    Boolean isArray = port.CimInstanceProperties["TargetInfo"].Value.GetType().IsArray;

                    this.WriteDebug(" Creating list for Target String ");
                    List<String> targetInfoList = new List<String>();
                    // Example: a String[] {"t1", "t2"} becomes the list t1, t2, while a scalar
                    // "t1" takes the else branch and becomes a one-element list.
                    if (isArray)
                    {
                        foreach (String targetInfo in (String[])port.CimInstanceProperties["TargetInfo"].Value)
                        {
                            targetInfoList.Add(Convert.ToString(targetInfo));
                        }
                        this.WriteDebug(" Created list for Target String ");
                    }
                    else
                    {
                        // A scalar is wrapped through Convert.ToString, so a non-string scalar is
                        // stored as its text form.
                        targetInfoList.Add(Convert.ToString(port.CimInstanceProperties["TargetInfo"].Value));
                    }

                    // TargetList follows the same rules as TargetInfo: the value must be non-null,
                    // and an array must be a String[].
                    Boolean isArray1 = port.CimInstanceProperties["TargetList"].Value.GetType().IsArray;
                    this.WriteDebug(" Creating list for Target List");
                    List<String> targetList = new List<String>();
                    if (isArray1)
                    {
                        foreach (String target in (String[])port.CimInstanceProperties["TargetList"].Value)
                        {
                            targetList.Add(Convert.ToString(target));
                        }
                        this.WriteDebug(" Created list for Target List ");
                    }
                    else
                    {
                        targetList.Add(Convert.ToString(port.CimInstanceProperties["TargetList"].Value));
                    }
                    this.WriteDebug("Copying array");
                    // These assignments supply the two arrays that the object initializer above
                    // did not set.
                    result.TargetInfo = targetInfoList.ToArray();
                    result.TargetList = targetList.ToArray();
                    this.WriteDebug("Copied array");
                    // Ports from every session are appended to the same list, so one filter pass
                    // covers them all.
                    this.portObjectsUnfiltered.Add(result);
                    this.WriteVerbose(this.portObjectsUnfiltered.ToString());
                }
            }
        }

        /// <summary>
        /// Runs once per bound input record: it rebuilds the full port list from one source,
        /// filters it, then writes the result. A bound CimSession takes precedence; otherwise
        /// ComputerName selects the REST path, and with neither the local CIM provider is queried.
        /// Output happens only after collection and filtering finish, so any terminating error in
        /// between means nothing from this record reaches the pipeline.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                // A fresh list for each record, so ports collected for an earlier pipeline object
                // are not filtered or written again.
                this.portObjectsUnfiltered = new List<QuavatraMiviBexVPort>();
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Mandatory binding in the REST set normally supplies a credential. This
                        // check ends the command before any request is sent if none is present.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord errRecord = Utils.TerminateExceptionParamertNotFound("MiviBexFC_VPort", "Credential", this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        // Names are validated and queried one at a time. With -ComputerName a,b,
                        // if b fails validation the command terminates after a's ports were
                        // collected, and those ports are discarded unwritten.
                        foreach (String computerName in ComputerName)
                        {
                            // Utils.ValidateIPAddress decides which names are accepted. A rejected
                            // name ends the command with an invalid-argument error.
                            if (!Utils.ValidateIPAddress(computerName))
                            {
                                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgument("MiviBexFC_VPort", "ComputerName", this);
                                ThrowTerminatingError(errRecord);
                            }
                            // Sends one Get request per name for the resource fcvport with no
                            // body. A null result is skipped silently, so that computer adds no
                            // ports and raises no error.
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(computerName, credential, "fcvport", null, "Get");
                            if (output != null)
                            {
                                this.ParseRESTOutput(output, computerName);
                            }
                        }
                    }
                    else
                    {
                        this.ExecuteLocalCimsession();
                    }
                }
                else
                {
                    this.ExecuteRemoteCimsession();
                }


                // Must run after a source has filled portObjectsUnfiltered. Both of its branches
                // assign portObjects, which the lines below read.
                this.filterPortObjectsOnSelections();
                this.WriteVerbose("Before Printing");
                this.WriteVerbose("portObjects.Count = " + portObjects.Count.ToString());
                // An empty result raises no error and writes nothing. It can only happen when the
                // enumeration itself was empty with no filter bound, or when a bound filter array
                // was empty, because a value with no match terminates instead.
                if (portObjects.Count > 0)
                {
                    foreach (QuavatraMiviBexVPort port in this.portObjects)
                    {
                        this.WriteVerbose("portObjects printing ");
                        // Each port is written on its own rather than as one list, so downstream
                        // commands receive one object per port.
                        WriteObject(port);
                    }
                    // Emptied after writing, so that list holds no stale ports once this record is
                    // done.
                    this.portObjects.Clear();
                }
                this.WriteVerbose("After Printing");
            }
            catch (CimException ex)
            {
                // Only CimException is caught, and it becomes a non-terminating error, so the
                // pipeline moves on to the next input record. Errors raised through
                // ThrowTerminatingError and other exception types pass through.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, null));
            }
        }
    }
}
