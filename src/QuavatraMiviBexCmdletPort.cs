/*
 * Gathers adapter port records as QuavatraMiviBexPort objects from one of three sources and writes
 * those that pass the optional selection parameters. For each pipeline input, ProcessRecord starts
 * a new portObjectsUnfiltered list. It fills that list from a REST call per ComputerName entry,
 * from the root\qlgcfc MiviBexFC_Port class over each bound CimSession, or from a local CIM
 * session when neither is bound. It then calls filterPortObjectsOnSelections. That method narrows
 * the list one bound selection at a time, keeps ports equal to any listed value, and leaves the
 * survivors in portObjects, which ProcessRecord writes and then clears. A selection value that
 * matches no remaining port ends the command with a terminating error instead of being ignored.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.IO;
using System.Security;
using Microsoft.Management.Infrastructure;
using System.Net.NetworkInformation;

namespace GarsaRel
{
    /// <summary>
    /// Exposed as Get-MRVLFCPort and declared to emit QuavatraMiviBexPort objects. All state lives
    /// in instance fields: the bound parameter arrays, which stay null until bound, and two working
    /// lists that ProcessRecord rebuilds for every pipeline input. The selection parameters carry
    /// no ParameterSetName, so they belong to every set and can be combined with either the CIM or
    /// the REST source.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "MRVLFCPort")]
    [OutputType(typeof(QuavatraMiviBexPort))]
    public class QuavatraMiviBexCmdletPort : PSCmdlet
    {
        /// <summary>
        /// Position 0 and in every parameter set, so Get-MRVLFCPort 3 selects ports whose
        /// HostHandle is 3. It also binds from pipeline input, either directly or from a HostHandle
        /// property, and each piped input makes ProcessRecord gather every port again before
        /// filtering. As the first filter stage it sees every gathered port, so a value present in
        /// no source stops the command.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public UInt32[] HostHandle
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

        /// <summary>
        /// Belongs only to the CIM parameter set, so it cannot be combined with ComputerName or
        /// Credential. When bound, ProcessRecord enumerates MiviBexFC_Port through each session in
        /// the order given and stamps every port with that session's computer name. The sessions
        /// are only used here and are never closed, so their lifetime stays with the caller.
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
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

        /// <summary>
        /// REST parameter set only. Every entry must pass Utils.ValidateIPAddress before its
        /// request is sent, and the first entry that fails stops the whole command. Entries are
        /// queried in order, and each parsed port gets the entry text, exactly as typed, as its
        /// PSComputerName.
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


        /// <summary>
        /// Mandatory in the REST set, so if ComputerName is bound without it PowerShell prompts for
        /// it before ProcessRecord runs. The Credential attribute lets a plain user name be
        /// supplied and turned into a PSCredential by prompting for the password. The same
        /// credential object is passed to every computer in ComputerName.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, ParameterSetName = "REST", Mandatory = true)]
        [ValidateNotNull]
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


        /// <summary>
        /// Second filter stage, an exact match on the 64-bit PhyPortHandle of the ports left after
        /// the HostHandle stage. The REST and remote CIM sources read this field through
        /// Convert.ToUInt64, so a negative number reported by either of them throws
        /// OverflowException during gathering, before any filtering happens.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public UInt64[] PhyPortHandle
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
        /// UInt16 selection, so PowerShell rejects values above 65535 when binding. Several values
        /// form a union in the order given: -HBAPortNumber 0,1 keeps the ports numbered 0 first,
        /// then those numbered 1, and fails if either number has no match.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public UInt16[] HBAPortNumber
        {
            get
            {
                return hbaPortNumber;
            }

            set
            {
                hbaPortNumber = value;
            }
        }

        /// <summary>
        /// Compared with the static String.Equals, which is ordinal and case-sensitive. A
        /// description therefore has to be given exactly as the source reports it, including
        /// spacing. Wildcards are not expanded and there is no partial match.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] HBADescription
        {
            get
            {
                return hbaDescription;
            }

            set
            {
                hbaDescription = value;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on HBAAlias, applied after the description stage. A local
        /// CIM session leaves a missing alias as null. The REST and remote CIM paths turn a null
        /// value into String.Empty through Convert.ToString, so the same adapter can compare
        /// differently depending on the source.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] HBAAlias
        {
            get
            {
                return hbaAlias;
            }

            set
            {
                hbaAlias = value;
            }
        }

        /// <summary>
        /// Sixth stage, an ordinal match on PortAlias. Because the stages narrow in sequence, an
        /// alias that exists only on an adapter the HBAAlias stage has already removed produces a
        /// terminating error naming PortAlias, even though that port exists.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] PortAlias
        {
            get
            {
                return portAlias;
            }

            set
            {
                portAlias = value;
            }
        }

        /// <summary>
        /// Exact UInt32 match on PhyPortNumber. For candidates numbered 0, 1, 0, the value
        /// -PhyPortNumber 0 keeps the first and third. The value -PhyPortNumber 0,1 gives the
        /// first, third, then second port, because matches are grouped by requested value and not
        /// kept in source order.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public UInt32[] PhyPortNumber
        {
            get
            {
                return phyPortNumber;
            }

            set
            {
                phyPortNumber = value;
            }
        }

        /// <summary>
        /// Exact match on PCIBusNumber. Together with PCIDeviceNumber and PCIFunctionNumber the
        /// three stages intersect, so -PCIBusNumber 4 -PCIDeviceNumber 0 -PCIFunctionNumber 1 keeps
        /// only ports reporting that bus, device and function. Each of the three must also match
        /// something on its own.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public UInt32[] PCIBusNumber
        {
            get
            {
                return pciBusNumber;
            }

            set
            {
                pciBusNumber = value;
            }
        }

        /// <summary>
        /// Runs after the bus-number stage and sees only the ports that survived it. Values are
        /// UInt32 and are compared with UInt32.Equals, with no range test.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public UInt32[] PCIDeviceNumber
        {
            get
            {
                return pciDeviceNumber;
            }

            set
            {
                pciDeviceNumber = value;
            }
        }

        /// <summary>
        /// Tenth stage, an exact UInt32 match on PCIFunctionNumber. Several values take the union
        /// of their matches, in the order given, before the later stages narrow the result further.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public UInt32[] PCIFunctionNumber
        {
            get
            {
                return pciFunctionNumber;
            }

            set
            {
                pciFunctionNumber = value;
            }
        }

        /// <summary>
        /// Compared against DeviceNumber. The REST and remote CIM paths fill that field through
        /// Convert.ToUInt32, which turns a null value into 0, so -DeviceNumber 0 also keeps ports
        /// whose source reported nothing. The local path unboxes the value directly.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public UInt32[] DeviceNumber
        {
            get
            {
                return deviceNumber;
            }

            set
            {
                deviceNumber = value;
            }
        }

        /// <summary>
        /// Enum selection, so PowerShell accepts member names as well as their numbers. Matching
        /// uses Enum.Equals on the boxed values, so only the identical EnumPortType value matches.
        /// Every source casts the reported number into the enum without checking it against the
        /// declared members.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public EnumPortType[] PortType
        {
            get
            {
                return portType;
            }

            set
            {
                portType = value;
            }
        }

        /// <summary>
        /// Ordinal text match on NodeName as formatted by the source. A value that differs only in
        /// letter case or separators selects nothing and ends the command.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] NodeName
        {
            get
            {
                return nodeName;
            }

            set
            {
                nodeName = value;
            }
        }

        /// <summary>
        /// Fourteenth stage, the same ordinal comparison as NodeName, applied to PortName among the
        /// ports left by the earlier stages.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] PortName
        {
            get
            {
                return portName;
            }

            set
            {
                portName = value;
            }
        }

        /// <summary>
        /// Matched as text, so a numeric-looking PortID has to equal the reported string exactly,
        /// including any leading zeros or prefix.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] PortID
        {
            get
            {
                return portID;
            }

            set
            {
                portID = value;
            }
        }

        /// <summary>
        /// Text match on HBAStatus. Each pipeline input gathers afresh, so a status that changes
        /// between gathers can make the same selection succeed for one input and fail for the next.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] HBAStatus
        {
            get
            {
                return hbaStatus;
            }

            set
            {
                hbaStatus = value;
            }
        }

        /// <summary>
        /// Temperature is kept and compared as text. -HBATemperature 40 keeps only ports whose text
        /// is exactly "40"; no numeric or range comparison is performed.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] HBATemperature
        {
            get
            {
                return hbaTemperature;
            }

            set
            {
                hbaTemperature = value;
            }
        }

        /// <summary>
        /// Exact text comparison on ActualDataRate, so the value has to match the source's
        /// formatting, including any unit text it contains.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] ActualDataRate
        {
            get
            {
                return actualDataRate;
            }

            set
            {
                actualDataRate = value;
            }
        }

        /// <summary>
        /// SupportedSpeed is compared as one whole string. The value must equal the full reported
        /// text, so it cannot pick out a single speed inside a longer list.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] SupportedSpeed
        {
            get
            {
                return supportedSpeed;
            }

            set
            {
                supportedSpeed = value;
            }
        }

        /// <summary>
        /// Ordinal match on PrincipalFabricWWN. The WWN must be given in the source's exact text
        /// form, including letter case and any separators.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] PrincipalFabricWWN
        {
            get
            {
                return principalFabricWWN;
            }

            set
            {
                principalFabricWWN = value;
            }
        }

        /// <summary>
        /// Same exact text comparison as PrincipalFabricWWN, applied after it, so requesting both
        /// keeps only ports matching one value from each.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] AdjacentFabricWWN
        {
            get
            {
                return adjacentFabricWWN;
            }

            set
            {
                adjacentFabricWWN = value;
            }
        }

        /// <summary>
        /// Ordinal match on ChipModelName. Several models take the union of their ports in the
        /// order listed, and each model must match at least one remaining port.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] ChipModelName
        {
            get
            {
                return chipModelName;
            }

            set
            {
                chipModelName = value;
            }
        }

        /// <summary>
        /// Text match on ChipRevision, applied after the model stage, so a revision that exists
        /// only on another model stops the command.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] ChipRevision
        {
            get
            {
                return chipRevision;
            }

            set
            {
                chipRevision = value;
            }
        }

        /// <summary>
        /// Ordinal match on SerialNumber. Passing several serials keeps the ports of each in the
        /// order the serials are listed.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] SerialNumber
        {
            get
            {
                return serialNumber;
            }

            set
            {
                serialNumber = value;
            }
        }

        /// <summary>
        /// Version strings are compared ordinally, so "1.2" and "1.20" differ and there is no newer
        /// or older test. The same holds for every version selection below.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] DriverVersion
        {
            get
            {
                return driverVersion;
            }

            set
            {
                driverVersion = value;
            }
        }

        /// <summary>
        /// Exact text match on BIOSVersion among the ports that passed the driver-version stage.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] BIOSVersion
        {
            get
            {
                return biosVersion;
            }

            set
            {
                biosVersion = value;
            }
        }

        /// <summary>
        /// Compared as text against RunningFirmwareVersion. The running and flashed firmware
        /// versions are separate fields with separate stages, so requesting both keeps only ports
        /// where each one matches.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] RunningFirmwareVersion
        {
            get
            {
                return runningFirmwareVersion;
            }

            set
            {
                runningFirmwareVersion = value;
            }
        }

        /// <summary>
        /// Exact text match on RunningMPIFirmwareVersion, the twenty-eighth stage.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] RunningMPIFirmwareVersion
        {
            get
            {
                return runningMPIFirmwareVersion;
            }

            set
            {
                runningMPIFirmwareVersion = value;
            }
        }

        /// <summary>
        /// Exact text match on RunningPEPFirmwareVersion, applied after the running MPI firmware
        /// stage.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] RunningPEPFirmwareVersion
        {
            get
            {
                return runningPEPFirmwareVersion;
            }

            set
            {
                runningPEPFirmwareVersion = value;
            }
        }

        /// <summary>
        /// Exact text match on FCodeVersion. A port whose local CIM source left the field null can
        /// never match a supplied value.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] FCodeVersion
        {
            get
            {
                return fCodeVersion;
            }

            set
            {
                fCodeVersion = value;
            }
        }

        /// <summary>
        /// Exact text match on FlashBIOSVersion, a separate field from BIOSVersion with its own
        /// stage.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] FlashBIOSVersion
        {
            get
            {
                return flashBIOSVersion;
            }

            set
            {
                flashBIOSVersion = value;
            }
        }

        /// <summary>
        /// Exact text match on EFIVersion, the thirty-second stage.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] EFIVersion
        {
            get
            {
                return efiVersion;
            }

            set
            {
                efiVersion = value;
            }
        }

        /// <summary>
        /// Exact text match on FlashFirmwareVersion, independent of RunningFirmwareVersion.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] FlashFirmwareVersion
        {
            get
            {
                return flashFirmwareVersion;
            }

            set
            {
                flashFirmwareVersion = value;
            }
        }

        /// <summary>
        /// Exact text match on MPIFirmwareVersion, separate from the running MPI value.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] MPIFirmwareVersion
        {
            get
            {
                return mpiFirmwareVersion;
            }

            set
            {
                mpiFirmwareVersion = value;
            }
        }

        /// <summary>
        /// Exact text match on PEPFirmwareVersion, the last of the version stages before
        /// ConnectionMode.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] PEPFirmwareVersion
        {
            get
            {
                return pepFirmwareVersion;
            }

            set
            {
                pepFirmwareVersion = value;
            }
        }

        /// <summary>
        /// Enum selection compared like PortType. The sources derive the value from a Byte: REST
        /// and remote CIM use Convert.ToByte, so a reported number above 255 throws
        /// OverflowException while gathering, and the local path unboxes a Byte directly.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public EnumConnectionMode[] ConnectionMode
        {
            get
            {
                return connectionMode;
            }

            set
            {
                connectionMode = value;
            }
        }

        /// <summary>
        /// PCI identifiers are held as text, so the value must use the same formatting as the
        /// source, for example with or without a hexadecimal prefix or leading zeros.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] PCIDeviceID
        {
            get
            {
                return pciDeviceID;
            }

            set
            {
                pciDeviceID = value;
            }
        }

        /// <summary>
        /// Text match on VendorID with the same exact-format rule as PCIDeviceID.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] VendorID
        {
            get
            {
                return vendorID;
            }

            set
            {
                vendorID = value;
            }
        }

        /// <summary>
        /// Text match on SubsystemDeviceID, applied after VendorID.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] SubsystemDeviceID
        {
            get
            {
                return subsystemDeviceID;
            }

            set
            {
                subsystemDeviceID = value;
            }
        }

        /// <summary>
        /// Text match on SubsystemVendorID, the fortieth stage.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] SubsystemVendorID
        {
            get
            {
                return subsystemVendorID;
            }

            set
            {
                subsystemVendorID = value;
            }
        }

        /// <summary>
        /// PCIe width is kept and compared as text, so the value must match the reported string
        /// exactly rather than a number.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] PCIeMaxBusWidth
        {
            get
            {
                return pcieMaxBusWidth;
            }

            set
            {
                pcieMaxBusWidth = value;
            }
        }

        /// <summary>
        /// Text match on PCIeNegotiatedWidth. Supplying both max and negotiated width keeps only
        /// ports where each one matches.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] PCIeNegotiatedWidth
        {
            get
            {
                return pcieNegotiatedWidth;
            }

            set
            {
                pcieNegotiatedWidth = value;
            }
        }

        /// <summary>
        /// Text match on PCIeMaxBusSpeed, including whatever unit text the source reports.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] PCIeMaxBusSpeed
        {
            get
            {
                return pcieMaxBusSpeed;
            }

            set
            {
                pcieMaxBusSpeed = value;
            }
        }

        /// <summary>
        /// Text match on PCIeNegotiatedSpeed, applied after the max-speed stage.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] PCIeNegotiatedSpeed
        {
            get
            {
                return pcieNegotiatedSpeed;
            }

            set
            {
                pcieNegotiatedSpeed = value;
            }
        }

        /// <summary>
        /// Exact text match on FwPreloadTablesVersion, the last string stage before IsBootFromSAN.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] FwPreloadTablesVersion
        {
            get
            {
                return fwPreloadTablesVersion;
            }

            set
            {
                fwPreloadTablesVersion = value;
            }
        }

        /// <summary>
        /// Boolean selection. -IsBootFromSAN $true,$false keeps every remaining port, true ones
        /// first, and fails only if one of the two values is absent. REST and remote CIM derive the
        /// field with Convert.ToBoolean, where null becomes false, while the local path unboxes it
        /// directly.
        /// </summary>
        [Parameter()]
        public Boolean[] IsBootFromSAN
        {
            get
            {
                return isBootFromSAN;
            }

            set
            {
                isBootFromSAN = value;
            }
        }

        /// <summary>
        /// Exact text match on FECSupport.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] FECSupport
        {
            get
            {
                return fecSupport;
            }

            set
            {
                fecSupport = value;
            }
        }

        /// <summary>
        /// Exact text match on BBCRSupport.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] BBCRSupport
        {
            get
            {
                return bbcrSupport;
            }

            set
            {
                bbcrSupport = value;
            }
        }

        /// <summary>
        /// Exact text match on BBCRConfiguredSCN, applied after the BBCRSupport stage.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] BBCRConfiguredSCN
        {
            get
            {
                return bbcrConfiguredSCN;
            }

            set
            {
                bbcrConfiguredSCN = value;
            }
        }

        /// <summary>
        /// Exact text match on ConfigLockdown. Reading it has no effect on the adapter.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] ConfigLockdown
        {
            get
            {
                return configLockdown;
            }

            set
            {
                configLockdown = value;
            }
        }

        /// <summary>
        /// Exact text match on FirmwareUpdateLockdown, the fifty-first stage.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] FirmwareUpdateLockdown
        {
            get
            {
                return firmwareUpdateLockdown;
            }

            set
            {
                firmwareUpdateLockdown = value;
            }
        }

        /// <summary>
        /// Exact text match on MPILockdown.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] MPILockdown
        {
            get
            {
                return mpiLockdown;
            }

            set
            {
                mpiLockdown = value;
            }
        }

        /// <summary>
        /// Exact text match on CongestionCurrentState as captured when the ports were gathered.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] CongestionCurrentState
        {
            get
            {
                return congestionCurrentState;
            }

            set
            {
                congestionCurrentState = value;
            }
        }

        /// <summary>
        /// A snapshot value compared as text. A value seen in an earlier run matches again only if
        /// the source still reports exactly the same text.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] SecondsSinceLastEvent
        {
            get
            {
                return secondsSinceLastEvent;
            }

            set
            {
                secondsSinceLastEvent = value;
            }
        }

        /// <summary>
        /// Exact text match on CongestionSeverity.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] CongestionSeverity
        {
            get
            {
                return congestionSeverity;
            }

            set
            {
                congestionSeverity = value;
            }
        }

        /// <summary>
        /// FabricConnectionFlags is compared as one string, so individual flags inside it are not
        /// parsed or tested separately.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] FabricConnectionFlags
        {
            get
            {
                return fabricConnectionFlags;
            }

            set
            {
                fabricConnectionFlags = value;
            }
        }

        /// <summary>
        /// Exact text match on HostID, the fifty-seventh stage.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] HostID
        {
            get
            {
                return hostID;
            }

            set
            {
                hostID = value;
            }
        }

        /// <summary>
        /// Exact text match on HostNQN. It is the final stage, so its result is exactly what
        /// ProcessRecord writes.
        /// </summary>
        [Parameter()]
        [ValidateNotNull]
        public String[] HostNQN
        {
            get
            {
                return hostNQN;
            }

            set
            {
                hostNQN = value;
            }
        }

        /// <summary>
        /// Backing fields for the parameters. Each stays null until PowerShell binds its parameter.
        /// filterPortObjectsOnSelections reads these fields directly, and any non-null selection
        /// field turns on filtering.
        /// </summary>
        UInt32[] hostHandle;
        /// <summary>
        /// When non-null, ProcessRecord takes the remote CIM path and never looks at computerName
        /// or credential.
        /// </summary>
        CimSession[] cimSession;
        /// <summary>
        /// Read only when no CimSession is bound; each entry is validated and then queried over
        /// REST.
        /// </summary>
        String[] computerName;
        /// <summary>
        /// Passed unchanged to Utils.ExecuteRESTMethod for every computer. On the REST path
        /// ProcessRecord stops with a terminating error if it is null.
        /// </summary>
        PSCredential credential;
        UInt64[] phyPortHandle;
        UInt16[] hbaPortNumber;
        String[] hbaDescription;
        String[] hbaAlias;
        String[] portAlias;
        UInt32[] phyPortNumber;
        UInt32[] pciBusNumber;
        UInt32[] pciDeviceNumber;
        UInt32[] pciFunctionNumber;
        UInt32[] deviceNumber;
        EnumPortType[] portType;
        String[] nodeName;
        String[] portName;
        String[] portID;
        String[] hbaStatus;
        String[] hbaTemperature;
        String[] actualDataRate;
        String[] supportedSpeed;
        String[] principalFabricWWN;
        String[] adjacentFabricWWN;
        String[] chipModelName;
        String[] chipRevision;
        String[] serialNumber;
        String[] driverVersion;
        String[] biosVersion;
        String[] runningFirmwareVersion;
        String[] runningMPIFirmwareVersion;
        String[] runningPEPFirmwareVersion;
        String[] fCodeVersion;
        String[] flashBIOSVersion;
        String[] efiVersion;
        String[] flashFirmwareVersion;
        String[] mpiFirmwareVersion;
        String[] pepFirmwareVersion;
        EnumConnectionMode[] connectionMode;
        String[] pciDeviceID;
        String[] vendorID;
        String[] subsystemDeviceID;
        String[] subsystemVendorID;
        String[] pcieMaxBusWidth;
        String[] pcieNegotiatedWidth;
        String[] pcieMaxBusSpeed;
        String[] pcieNegotiatedSpeed;
        String[] fwPreloadTablesVersion;
        Boolean[] isBootFromSAN;
        String[] fecSupport;
        String[] bbcrSupport;
        String[] bbcrConfiguredSCN;
        String[] configLockdown;
        String[] firmwareUpdateLockdown;
        String[] mpiLockdown;
        String[] congestionCurrentState;
        String[] secondsSinceLastEvent;
        String[] congestionSeverity;
        String[] fabricConnectionFlags;
        String[] hostID;
        String[] hostNQN;

        /// <summary>
        /// Holds every port gathered from the chosen source during one ProcessRecord call. Each
        /// filter stage then replaces it with a copy of that stage's result, so later stages see
        /// only the survivors.
        /// </summary>
        List<QuavatraMiviBexPort> portObjectsUnfiltered;
        /// <summary>
        /// Output of filterPortObjectsOnSelections, rebuilt on every call and cleared after
        /// writing, so it never carries ports over from an earlier pipeline input.
        /// </summary>
        List<QuavatraMiviBexPort> portObjects;
        AppDomain domain;

        /// <summary>
        /// Runs once per pipeline run, before any record.
        /// </summary>
        protected override void BeginProcessing()
        {
        }

        /// <summary>
        /// Runs once after all records.
        /// </summary>
        protected override void EndProcessing()
        {
            // Requests a blocking collection of all generations once the last input has been
            // handled. It does not affect objects already written to the pipeline.
            GC.Collect();
        }
        /// <summary>
        /// Narrows portObjectsUnfiltered into portObjects. Selections are combined with AND, and
        /// the values within one selection with OR, stage by stage in declaration order. Example:
        /// with ports A and B on host 1, C on host 2 and D on host 3, -HostHandle 1,2 leaves A, B,
        /// C. Adding -PortType with a type only A and C have then leaves A, C. -HostHandle 5 would
        /// stop the command even if other selections could match.
        /// </summary>
        private void filterPortObjectsOnSelections()
        {
            // Stays false only while every selection field is null. CimSession, ComputerName and
            // Credential choose the source and take no part in this test.
            bool filter = false;
            // Binding even one selection turns filtering on. If a bound array is empty, its loop
            // adds nothing and every port is dropped without any error.
            if (hostHandle != null || phyPortHandle != null
                || hbaPortNumber != null || hbaDescription != null
                || hbaAlias != null || portAlias != null
                || phyPortNumber != null || pciBusNumber != null
                || pciDeviceNumber != null || pciFunctionNumber != null
                || deviceNumber != null || portType != null
                || nodeName != null || portName != null
                || portID != null || hbaStatus != null
                || hbaTemperature != null || actualDataRate != null
                || supportedSpeed != null || principalFabricWWN != null
                || adjacentFabricWWN != null || chipModelName != null
                || chipRevision != null || serialNumber != null
                || driverVersion != null || biosVersion != null
                || runningFirmwareVersion != null || runningMPIFirmwareVersion != null
                || runningPEPFirmwareVersion != null || fCodeVersion != null
                || flashBIOSVersion != null || efiVersion != null
                || flashFirmwareVersion != null || mpiFirmwareVersion != null
                || pepFirmwareVersion != null || connectionMode != null
                || pciDeviceID != null || vendorID != null
                || subsystemDeviceID != null || subsystemVendorID != null
                || pcieMaxBusWidth != null || pcieNegotiatedWidth != null
                || pcieMaxBusSpeed != null || pcieNegotiatedSpeed != null
                || fwPreloadTablesVersion != null || isBootFromSAN != null
                || fecSupport != null || bbcrSupport != null
                || bbcrConfiguredSCN != null || configLockdown != null
                || firmwareUpdateLockdown != null || mpiLockdown != null
                || congestionCurrentState != null || secondsSinceLastEvent != null
                || congestionSeverity != null || fabricConnectionFlags != null
                || hostID != null || hostNQN != null
                )
            {
                filter = true;
            }
            // Filtering path: every stage reads portObjectsUnfiltered and appends matches into
            // portObjects, then swaps in a copy so the next stage starts from the survivors.
            if (filter)
            {
                // A fresh list here means the first stage always starts empty, whatever an earlier
                // call left in portObjects.
                portObjects = new List<QuavatraMiviBexPort>();

                // Stage 1. Every stage below repeats this clear, match, append and swap sequence
                // on its own property.
                if (hostHandle != null)
                {
                    // Dropping the previous stage's result here does not touch the candidates,
                    // because portObjectsUnfiltered was already replaced by a separate copy.
                    portObjects.Clear();
                    // Values are processed and appended in the order given, so -HostHandle 2,1
                    // lists host 2's ports before host 1's. A value repeated in the array appends
                    // its ports twice.
                    foreach (UInt32 val in hostHandle)
                    {
                        // A deferred LINQ query over the current candidates, compared exactly with
                        // UInt32.Equals. It is enumerated twice, once by Count and once by the
                        // foreach below.
                        var temp = portObjectsUnfiltered.Where(obj => obj.HostHandle.Equals(val));
                        // A value that selects nothing among the surviving candidates is treated
                        // as an error rather than skipped.
                        if (temp.Count() == 0)
                        {
                            // Utils.TerminateException receives the class name, the parameter name
                            // and the value as text; for example, 7 is passed as "7".
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "HostHandle", Convert.ToString(val), this);
                            // ThrowTerminatingError throws, so the rest of this stage, every later
                            // stage and the writing in ProcessRecord are skipped. The CimException
                            // catch there does not intercept it.
                            ThrowTerminatingError(errRecord);

                        }
                        else
                        {
                            // Appending rather than replacing is what turns several values into a
                            // union.
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    // The copy is required because the next stage begins with portObjects.Clear().
                    // If both fields referred to the same list, that Clear would also empty the
                    // candidates the stage is about to read.
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    // List<T>.ToString returns the type name, so this verbose line shows only the
                    // generic list type, not the ports or how many remain.
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 2 reads the candidates left by the HostHandle stage, or all gathered ports
                // if HostHandle was not bound, and keeps those whose 64-bit PhyPortHandle equals
                // any requested value.
                if (phyPortHandle != null)
                {
                    portObjects.Clear();
                    foreach (UInt64 val in phyPortHandle)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => obj.PhyPortHandle.Equals(val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "PhyPortHandle", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 3: both sides are UInt16, so UInt16.Equals compares them directly without
                // any widening.
                if (hbaPortNumber != null)
                {
                    portObjects.Clear();
                    foreach (UInt16 val in hbaPortNumber)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => obj.HBAPortNumber.Equals(val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "HBAPortNumber", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 4, the first text stage. The static String.Equals compares ordinally, so
                // "Adapter" and "adapter" differ, and a null description on a locally gathered
                // port never equals a supplied value.
                if (hbaDescription != null)
                {
                    portObjects.Clear();
                    foreach (String val in hbaDescription)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.HBADescription, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "HBADescription", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 5 applies the same rules to HBAAlias. It reads only what stage 4 left, so
                // an alias matches only ports that also passed the description filter.
                if (hbaAlias != null)
                {
                    portObjects.Clear();
                    foreach (String val in hbaAlias)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.HBAAlias, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "HBAAlias", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 6. For example, -HBAAlias A -PortAlias P1,P2 keeps A's ports named P1,
                // then those named P2, and fails if either alias is absent from A.
                if (portAlias != null)
                {
                    portObjects.Clear();
                    foreach (String val in portAlias)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.PortAlias, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "PortAlias", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 7. With candidates numbered 0, 1, 1 and -PhyPortNumber 1, Count returns 2,
                // there is no error, and both ports are kept.
                if (phyPortNumber != null)
                {
                    portObjects.Clear();
                    foreach (UInt32 val in phyPortNumber)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => obj.PhyPortNumber.Equals(val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "PhyPortNumber", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 8. Values are checked one at a time, so the first unmatched value in the
                // array is the one named in the error, and no later values are tried.
                if (pciBusNumber != null)
                {
                    portObjects.Clear();
                    foreach (UInt32 val in pciBusNumber)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => obj.PCIBusNumber.Equals(val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "PCIBusNumber", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 9, applied only to ports that passed the bus-number stage.
                if (pciDeviceNumber != null)
                {
                    portObjects.Clear();
                    foreach (UInt32 val in pciDeviceNumber)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => obj.PCIDeviceNumber.Equals(val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "PCIDeviceNumber", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 10, an exact match on PCIFunctionNumber among ports that survived the bus
                // and device stages.
                if (pciFunctionNumber != null)
                {
                    portObjects.Clear();
                    foreach (UInt32 val in pciFunctionNumber)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => obj.PCIFunctionNumber.Equals(val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "pciFunctionNumber", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 11. A null value from the REST or remote CIM source was converted to 0, so
                // -DeviceNumber 0 also keeps those ports.
                if (deviceNumber != null)
                {
                    portObjects.Clear();
                    foreach (UInt32 val in deviceNumber)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => obj.DeviceNumber.Equals(val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "DeviceNumber", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 12 compares boxed enum values with Enum.Equals, which needs the same enum
                // type and underlying value. Convert.ToString gives the member name for the error
                // text.
                if (portType != null)
                {
                    portObjects.Clear();
                    foreach (EnumPortType val in portType)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => obj.PortType.Equals(val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "PortType", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 13. Neither side has its case or separators normalised before the ordinal
                // comparison.
                if (nodeName != null)
                {
                    portObjects.Clear();
                    foreach (String val in nodeName)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.NodeName, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "NodeName", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 14 uses the same ordinal comparison as NodeName.
                if (portName != null)
                {
                    portObjects.Clear();
                    foreach (String val in portName)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.PortName, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "PortName", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 15 compares the PortID strings exactly, even when they look numeric.
                if (portID != null)
                {
                    portObjects.Clear();
                    foreach (String val in portID)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.PortID, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "PortID", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 16 compares status text as captured during this call's gathering.
                if (hbaStatus != null)
                {
                    portObjects.Clear();
                    foreach (String val in hbaStatus)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.HBAStatus, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "HBAStatus", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 17 compares temperature text, not numbers, so there is no tolerance or
                // range.
                if (hbaTemperature != null)
                {
                    portObjects.Clear();
                    foreach (String val in hbaTemperature)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.HBATemperature, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "HBATemperature", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 18 compares the data-rate text.
                if (actualDataRate != null)
                {
                    portObjects.Clear();
                    foreach (String val in actualDataRate)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.ActualDataRate, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "ActualDataRate", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 19 compares the whole supported-speed string.
                if (supportedSpeed != null)
                {
                    portObjects.Clear();
                    foreach (String val in supportedSpeed)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.SupportedSpeed, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "SupportedSpeed", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 20 compares WWN text exactly as the source formatted it.
                if (principalFabricWWN != null)
                {
                    portObjects.Clear();
                    foreach (String val in principalFabricWWN)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.PrincipalFabricWWN, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "PrincipalFabricWWN", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 21 uses the same exact WWN text comparison.
                if (adjacentFabricWWN != null)
                {
                    portObjects.Clear();
                    foreach (String val in adjacentFabricWWN)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.AdjacentFabricWWN, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "AdjacentFabricWWN", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 22 compares model names.
                if (chipModelName != null)
                {
                    portObjects.Clear();
                    foreach (String val in chipModelName)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.ChipModelName, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "ChipModelName", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 23 compares revision text.
                if (chipRevision != null)
                {
                    portObjects.Clear();
                    foreach (String val in chipRevision)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.ChipRevision, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "ChipRevision", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 24. Several serials take the union of their ports in the order listed.
                if (serialNumber != null)
                {
                    portObjects.Clear();
                    foreach (String val in serialNumber)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.SerialNumber, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "SerialNumber", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stages 25 through 35 compare version strings ordinally, with no numeric
                // ordering.
                if (driverVersion != null)
                {
                    portObjects.Clear();
                    foreach (String val in driverVersion)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.DriverVersion, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "DriverVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 26 compares BIOS version text.
                if (biosVersion != null)
                {
                    portObjects.Clear();
                    foreach (String val in biosVersion)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.BIOSVersion, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "BIOSVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 27 compares running firmware version text.
                if (runningFirmwareVersion != null)
                {
                    portObjects.Clear();
                    foreach (String val in runningFirmwareVersion)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.RunningFirmwareVersion, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "RunningFirmwareVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 28 compares running MPI firmware text.
                if (runningMPIFirmwareVersion != null)
                {
                    portObjects.Clear();
                    foreach (String val in runningMPIFirmwareVersion)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.RunningMPIFirmwareVersion, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "RunningMPIFirmwareVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 29 compares running PEP firmware text.
                if (runningPEPFirmwareVersion != null)
                {
                    portObjects.Clear();
                    foreach (String val in runningPEPFirmwareVersion)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.RunningPEPFirmwareVersion, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "RunningPEPFirmwareVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 30 compares FCode version text.
                if (fCodeVersion != null)
                {
                    portObjects.Clear();
                    foreach (String val in fCodeVersion)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.FCodeVersion, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "FCodeVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 31 compares flash BIOS version text.
                if (flashBIOSVersion != null)
                {
                    portObjects.Clear();
                    foreach (String val in flashBIOSVersion)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.FlashBIOSVersion, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "FlashBIOSVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 32 compares EFI version text.
                if (efiVersion != null)
                {
                    portObjects.Clear();
                    foreach (String val in efiVersion)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.EFIVersion, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "EFIVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 33 compares flash firmware version text.
                if (flashFirmwareVersion != null)
                {
                    portObjects.Clear();
                    foreach (String val in flashFirmwareVersion)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.FlashFirmwareVersion, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "FlashFirmwareVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 34 compares MPI firmware version text.
                if (mpiFirmwareVersion != null)
                {
                    portObjects.Clear();
                    foreach (String val in mpiFirmwareVersion)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.MPIFirmwareVersion, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "MPIFirmwareVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 35 compares PEP firmware version text.
                if (pepFirmwareVersion != null)
                {
                    portObjects.Clear();
                    foreach (String val in pepFirmwareVersion)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.PEPFirmwareVersion, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "PEPFirmwareVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 36 is an enum comparison that works like the PortType stage.
                if (connectionMode != null)
                {
                    portObjects.Clear();
                    foreach (EnumConnectionMode val in connectionMode)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => obj.ConnectionMode.Equals(val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "ConnectionMode", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 37. PCI IDs are text, so the formatting must match the source exactly.
                if (pciDeviceID != null)
                {
                    portObjects.Clear();
                    foreach (String val in pciDeviceID)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.PCIDeviceID, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "PCIDeviceID", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 38 compares vendor ID text.
                if (vendorID != null)
                {
                    portObjects.Clear();
                    foreach (String val in vendorID)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.VendorID, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "VendorID", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 39 compares subsystem device ID text.
                if (subsystemDeviceID != null)
                {
                    portObjects.Clear();
                    foreach (String val in subsystemDeviceID)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.SubsystemDeviceID, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "SubsystemDeviceID", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 40 compares subsystem vendor ID text.
                if (subsystemVendorID != null)
                {
                    portObjects.Clear();
                    foreach (String val in subsystemVendorID)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.SubsystemVendorID, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "SubsystemVendorID", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 41 compares max bus width as text.
                if (pcieMaxBusWidth != null)
                {
                    portObjects.Clear();
                    foreach (String val in pcieMaxBusWidth)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.PCIeMaxBusWidth, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "PCIeMaxBusWidth", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 42 compares negotiated width as text.
                if (pcieNegotiatedWidth != null)
                {
                    portObjects.Clear();
                    foreach (String val in pcieNegotiatedWidth)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.PCIeNegotiatedWidth, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "PCIeNegotiatedWidth", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 43 compares max bus speed as text.
                if (pcieMaxBusSpeed != null)
                {
                    portObjects.Clear();
                    foreach (String val in pcieMaxBusSpeed)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.PCIeMaxBusSpeed, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "PCIeMaxBusSpeed", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 44 compares negotiated speed as text.
                if (pcieNegotiatedSpeed != null)
                {
                    portObjects.Clear();
                    foreach (String val in pcieNegotiatedSpeed)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.PCIeNegotiatedSpeed, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "PCIeNegotiatedSpeed", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 45 compares preload tables version text.
                if (fwPreloadTablesVersion != null)
                {
                    portObjects.Clear();
                    foreach (String val in fwPreloadTablesVersion)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.FwPreloadTablesVersion, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "FwPreloadTablesVersion", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 46 uses Boolean.Equals. With both $true and $false requested it fails only
                // if one of the two values is absent among the candidates.
                if (isBootFromSAN != null)
                {
                    portObjects.Clear();
                    foreach (Boolean val in isBootFromSAN)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => obj.IsBootFromSAN.Equals(val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "IsBootFromSAN", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 47 compares FEC support text.
                if (fecSupport != null)
                {
                    portObjects.Clear();
                    foreach (String val in fecSupport)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.FECSupport, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "FECSupport", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 48 compares BBCR support text.
                if (bbcrSupport != null)
                {
                    portObjects.Clear();
                    foreach (String val in bbcrSupport)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.BBCRSupport, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "BBCRSupport", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 49 compares configured BBCR text.
                if (bbcrConfiguredSCN != null)
                {
                    portObjects.Clear();
                    foreach (String val in bbcrConfiguredSCN)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.BBCRConfiguredSCN, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "BBCRConfiguredSCN", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 50 compares configuration lockdown text.
                if (configLockdown != null)
                {
                    portObjects.Clear();
                    foreach (String val in configLockdown)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.ConfigLockdown, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "ConfigLockdown", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 51 compares firmware update lockdown text.
                if (firmwareUpdateLockdown != null)
                {
                    portObjects.Clear();
                    foreach (String val in firmwareUpdateLockdown)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.FirmwareUpdateLockdown, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "firmwareUpdateLockdown", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 52 compares MPI lockdown text.
                if (mpiLockdown != null)
                {
                    portObjects.Clear();
                    foreach (String val in mpiLockdown)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.MPILockdown, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "MPILockdown", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 53 compares congestion state text.
                if (congestionCurrentState != null)
                {
                    portObjects.Clear();
                    foreach (String val in congestionCurrentState)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.CongestionCurrentState, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "CongestionCurrentState", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 54 compares a time snapshot as text.
                if (secondsSinceLastEvent != null)
                {
                    portObjects.Clear();
                    foreach (String val in secondsSinceLastEvent)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.SecondsSinceLastEvent, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "SecondsSinceLastEvent", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 55 compares severity text.
                if (congestionSeverity != null)
                {
                    portObjects.Clear();
                    foreach (String val in congestionSeverity)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.CongestionSeverity, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "CongestionSeverity", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
                // Stage 56 compares the flags as one string.
                if (fabricConnectionFlags != null)
                {
                    portObjects.Clear();
                    foreach (String val in fabricConnectionFlags)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.FabricConnectionFlags, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "FabricConnectionFlags", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                }
                // Stage 57 compares host ID text.
                if (hostID != null)
                {
                    portObjects.Clear();
                    foreach (String val in hostID)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.HostID, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "HostID", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                }
                // Stage 58, the final stage; the portObjects left here are exactly what
                // ProcessRecord writes.
                if (hostNQN != null)
                {
                    portObjects.Clear();
                    foreach (String val in hostNQN)
                    {
                        var temp = portObjectsUnfiltered.Where(obj => String.Equals(obj.HostNQN, val));
                        if (temp.Count() == 0)
                        {
                            ErrorRecord errRecord = Utils.TerminateException("MiviBexFC_Port", "HostNQN", Convert.ToString(val), this);
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexPort obj in temp)
                            {
                                portObjects.Add(obj);
                            }
                        }
                    }
                    portObjectsUnfiltered.Clear();
                    portObjectsUnfiltered = new List<QuavatraMiviBexPort>(portObjects);
                }
            }
            else
            {
                // With no selection bound, every gathered port passes through in gathering order.
                // The copy keeps ProcessRecord's later Clear on portObjects from emptying
                // portObjectsUnfiltered.
                portObjects = new List<QuavatraMiviBexPort>(portObjectsUnfiltered);
                WriteVerbose(portObjects.ToString());
            }
        }

        /// <summary>
        /// Turns the REST output for one computer into ports appended to portObjectsUnfiltered. It
        /// scans every returned object for a property named exactly FcPortList and treats its value
        /// as an array of PSObjects. It copies each named property with Convert and stamps
        /// PSComputerName with the computer given. Other properties are ignored, and output without
        /// FcPortList adds nothing.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            foreach (PSObject obj in output)
            {
                WriteDebug(obj.ToString());
                foreach (PSPropertyInfo pInfo in obj.Properties)
                {
                    WriteDebug("Getting properties");
                    // The name match is ordinal and case-sensitive, so a property spelled
                    // fcPortList would be skipped without any message.
                    if (pInfo.Name.Equals("FcPortList"))
                    {
                        WriteDebug("Found FcPortList");
                        // The value must be an object[]: any other type throws
                        // InvalidCastException, and a null value gives null here, which the
                        // foreach below cannot iterate.
                        var fcPortList = (object[])pInfo.Value;
                        WriteDebug(fcPortList.ToString());
                        // The typed foreach casts each element to PSObject, so a non-PSObject
                        // element throws InvalidCastException, which escapes the CimException
                        // catch in ProcessRecord.
                        foreach (PSObject adapterObj in fcPortList)
                        {
                            // Convert turns a null property value into 0, false or String.Empty
                            // and parses numeric text, so "12" becomes 12. A number outside the
                            // target range throws OverflowException. Every listed property is read
                            // from each element.
                            QuavatraMiviBexPort temporary = new QuavatraMiviBexPort
                            {
                                HostHandle = Convert.ToUInt32(adapterObj.Properties["HostHandle"].Value),
                                PhyPortHandle = Convert.ToUInt64(adapterObj.Properties["PhyPortHandle"].Value),
                                HBAPortNumber = Convert.ToUInt16(adapterObj.Properties["HBAPortNumber"].Value),
                                HBADescription = Convert.ToString(adapterObj.Properties["HBADescription"].Value),
                                HBAAlias = Convert.ToString(adapterObj.Properties["HBAAlias"].Value),
                                PortAlias = Convert.ToString(adapterObj.Properties["PortAlias"].Value),
                                PhyPortNumber = Convert.ToUInt32(adapterObj.Properties["PhyPortNumber"].Value),
                                PCIBusNumber = Convert.ToUInt32(adapterObj.Properties["PCIBusNumber"].Value),
                                PCIDeviceNumber = Convert.ToUInt32(adapterObj.Properties["PCIDeviceNumber"].Value),
                                PCIFunctionNumber = Convert.ToUInt32(adapterObj.Properties["PCIFunctionNumber"].Value),
                                DeviceNumber = Convert.ToUInt32(adapterObj.Properties["DeviceNumber"].Value),
                                PortType = (EnumPortType)Convert.ToUInt32(adapterObj.Properties["PortType"].Value),         // Enum Cast
                                NodeName = Convert.ToString(adapterObj.Properties["NodeName"].Value),
                                PortName = Convert.ToString(adapterObj.Properties["PortName"].Value),
                                PortID = Convert.ToString(adapterObj.Properties["PortID"].Value),
                                HBAStatus = Convert.ToString(adapterObj.Properties["HBAStatus"].Value),
                                HBATemperature = Convert.ToString(adapterObj.Properties["HBATemperature"].Value),
                                ActualDataRate = Convert.ToString(adapterObj.Properties["ActualDataRate"].Value),
                                SupportedSpeed = Convert.ToString(adapterObj.Properties["SupportedSpeed"].Value),
                                PrincipalFabricWWN = Convert.ToString(adapterObj.Properties["PrincipalFabricWWN"].Value),
                                AdjacentFabricWWN = Convert.ToString(adapterObj.Properties["AdjacentFabricWWN"].Value),
                                ChipModelName = Convert.ToString(adapterObj.Properties["ChipModelName"].Value),
                                ChipRevision = Convert.ToString(adapterObj.Properties["ChipRevision"].Value),
                                SerialNumber = Convert.ToString(adapterObj.Properties["SerialNumber"].Value),
                                DriverVersion = Convert.ToString(adapterObj.Properties["DriverVersion"].Value),
                                BIOSVersion = Convert.ToString(adapterObj.Properties["BIOSVersion"].Value),
                                RunningFirmwareVersion = Convert.ToString(adapterObj.Properties["RunningFirmwareVersion"].Value),
                                RunningMPIFirmwareVersion = Convert.ToString(adapterObj.Properties["RunningMPIFirmwareVersion"].Value),
                                RunningPEPFirmwareVersion = Convert.ToString(adapterObj.Properties["RunningPEPFirmwareVersion"].Value),
                                FCodeVersion = Convert.ToString(adapterObj.Properties["FCodeVersion"].Value),
                                FlashBIOSVersion = Convert.ToString(adapterObj.Properties["FlashBIOSVersion"].Value),
                                EFIVersion = Convert.ToString(adapterObj.Properties["EFIVersion"].Value),
                                FlashFirmwareVersion = Convert.ToString(adapterObj.Properties["FlashFirmwareVersion"].Value),
                                MPIFirmwareVersion = Convert.ToString(adapterObj.Properties["MPIFirmwareVersion"].Value),
                                PEPFirmwareVersion = Convert.ToString(adapterObj.Properties["PEPFirmwareVersion"].Value),
                                ConnectionMode = (EnumConnectionMode)Convert.ToByte(adapterObj.Properties["ConnectionMode"].Value),        // Enum Cast
                                PCIDeviceID = Convert.ToString(adapterObj.Properties["PCIDeviceID"].Value),
                                VendorID = Convert.ToString(adapterObj.Properties["VendorID"].Value),
                                SubsystemDeviceID = Convert.ToString(adapterObj.Properties["SubsystemDeviceID"].Value),
                                SubsystemVendorID = Convert.ToString(adapterObj.Properties["SubsystemVendorID"].Value),
                                PCIeMaxBusWidth = Convert.ToString(adapterObj.Properties["PCIeMaxBusWidth"].Value),
                                PCIeNegotiatedWidth = Convert.ToString(adapterObj.Properties["PCIeNegotiatedWidth"].Value),
                                PCIeMaxBusSpeed = Convert.ToString(adapterObj.Properties["PCIeMaxBusSpeed"].Value),
                                PCIeNegotiatedSpeed = Convert.ToString(adapterObj.Properties["PCIeNegotiatedSpeed"].Value),
                                FwPreloadTablesVersion = Convert.ToString(adapterObj.Properties["FwPreloadTablesVersion"].Value),
                                IsBootFromSAN = Convert.ToBoolean(adapterObj.Properties["IsBootFromSAN"].Value),
                                FECSupport = Convert.ToString(adapterObj.Properties["FECSupport"].Value),
                                BBCRSupport = Convert.ToString(adapterObj.Properties["BBCRSupport"].Value),
                                BBCRConfiguredSCN = Convert.ToString(adapterObj.Properties["BBCRConfiguredSCN"].Value),
                                ConfigLockdown = Convert.ToString(adapterObj.Properties["ConfigLockdown"].Value),
                                FirmwareUpdateLockdown = Convert.ToString(adapterObj.Properties["FirmwareUpdateLockdown"].Value),
                                MPILockdown = Convert.ToString(adapterObj.Properties["MPILockdown"].Value),
                                CongestionCurrentState = Convert.ToString(adapterObj.Properties["CongestionCurrentState"].Value),
                                SecondsSinceLastEvent = Convert.ToString(adapterObj.Properties["SecondsSinceLastEvent"].Value),
                                CongestionSeverity = Convert.ToString(adapterObj.Properties["CongestionSeverity"].Value),
                                FabricConnectionFlags = Convert.ToString(adapterObj.Properties["FabricConnectionFlags"].Value),
                                HostID = Convert.ToString(adapterObj.Properties["HostID"].Value),
                                HostNQN = Convert.ToString(adapterObj.Properties["HostNQN"].Value),
                                PSComputerName = Convert.ToString(ComputerName)
                            };

                            // ValidFWImage, TargetInfo and TargetList are copied element by
                            // element. Each value must be an object[] of strings, because the
                            // typed foreach casts every element to string.
                            WriteDebug(" Creating list for ValidFWImage String ");
                            // Creating a list for the conversion of the string into an array of strings.   
                            var list = new List<string>();
                            // Iterating each string in the object  
                            foreach (string strings in (object[])adapterObj.Properties["ValidFWImage"].Value)
                            {
                                // Converting each string into list of strings.   
                                list.Add(Convert.ToString(strings));
                            }
                            WriteDebug(" Created list for ValidFWImage String ");


                            WriteDebug(" Creating list for Target String ");
                            // Creating a list for the conversion of the string into an array of strings.   
                            var targetList = new List<string>();
                            // Iterating each string in the object  
                            foreach (string strings in (object[])adapterObj.Properties["TargetInfo"].Value)
                            {
                                // Converting each string into list of strings.   
                                targetList.Add(Convert.ToString(strings));
                            }
                            WriteDebug(" Created list for Target String ");

                            WriteDebug(" Creating list for Target List");
                            // Creating a list for the conversion of the string into an array of strings.   
                            var lTargetList = new List<string>();
                            // Iterating each string in the object  
                            foreach (string strings in (object[])adapterObj.Properties["TargetList"].Value)
                            {
                                // Converting each string into list of strings.   
                                lTargetList.Add(Convert.ToString(strings));
                            }
                            WriteDebug(" Created list for Target List ");


                            WriteDebug("Copying array");
                            // Converting the list of strings into an array of strings.   
                            temporary.ValidFWImage = list.ToArray();
                            // ToArray builds new arrays from the lists, so the port holds its own
                            // arrays, independent of the REST objects.
                            temporary.TargetInfo = targetList.ToArray();
                            temporary.TargetList = lTargetList.ToArray();

                            WriteDebug("Copied array");
                            // Ports accumulate across every computer and every FcPortList entry.
                            // Filtering starts only after all sources have been read.
                            portObjectsUnfiltered.Add(temporary);
                            WriteDebug(portObjectsUnfiltered.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This reads the local machine's ports from namespace root\qlgcfc, class MiviBexFC_Port.
        /// Each property is unboxed directly, so every CIM type must match the cast exactly. A
        /// UInt16 arriving where UInt32 is cast, for example, throws InvalidCastException, and a
        /// missing string stays null rather than becoming an empty string. PSComputerName is left
        /// unset.
        /// </summary>
        private void ExecuteLocalCimsession()
        {
            // Opens a session to this machine; it is closed and disposed once enumeration
            // completes.
            CimSession localsession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            // The same namespace and class that the remote path queries. The instances are
            // consumed one by one by the foreach below.
            var enumeratedInstances = localsession.EnumerateInstances("root\\qlgcfc", "MiviBexFC_Port");
            foreach (CimInstance cimInstance in enumeratedInstances)
            {
                // The arrays are taken as String[] directly, so a null array property stays null
                // here, whereas the remote path wraps it into a one-element array.
                QuavatraMiviBexPort temporary = new QuavatraMiviBexPort
                {
                    HostHandle = (UInt32)cimInstance.CimInstanceProperties["HostHandle"].Value,
                    PhyPortHandle = (UInt64)cimInstance.CimInstanceProperties["PhyPortHandle"].Value,
                    HBAPortNumber = (UInt16)cimInstance.CimInstanceProperties["HBAPortNumber"].Value,
                    HBADescription = (String)cimInstance.CimInstanceProperties["HBADescription"].Value,
                    HBAAlias = (String)cimInstance.CimInstanceProperties["HBAAlias"].Value,
                    PortAlias = (String)cimInstance.CimInstanceProperties["PortAlias"].Value,
                    PhyPortNumber = (UInt32)cimInstance.CimInstanceProperties["PhyPortNumber"].Value,
                    PCIBusNumber = (UInt32)cimInstance.CimInstanceProperties["PCIBusNumber"].Value,
                    PCIDeviceNumber = (UInt32)cimInstance.CimInstanceProperties["PCIDeviceNumber"].Value,
                    PCIFunctionNumber = (UInt32)cimInstance.CimInstanceProperties["PCIFunctionNumber"].Value,
                    DeviceNumber = (UInt32)cimInstance.CimInstanceProperties["DeviceNumber"].Value,
                    PortType = (EnumPortType)(UInt32)cimInstance.CimInstanceProperties["PortType"].Value,            // Enum Cast
                    NodeName = (String)cimInstance.CimInstanceProperties["NodeName"].Value,
                    PortName = (String)cimInstance.CimInstanceProperties["PortName"].Value,
                    PortID = (String)cimInstance.CimInstanceProperties["PortID"].Value,
                    HBAStatus = (String)cimInstance.CimInstanceProperties["HBAStatus"].Value,
                    HBATemperature = (String)cimInstance.CimInstanceProperties["HBATemperature"].Value,
                    ActualDataRate = (String)cimInstance.CimInstanceProperties["ActualDataRate"].Value,
                    SupportedSpeed = (String)cimInstance.CimInstanceProperties["SupportedSpeed"].Value,
                    PrincipalFabricWWN = (String)cimInstance.CimInstanceProperties["PrincipalFabricWWN"].Value,
                    AdjacentFabricWWN = (String)cimInstance.CimInstanceProperties["AdjacentFabricWWN"].Value,
                    ChipModelName = (String)cimInstance.CimInstanceProperties["ChipModelName"].Value,
                    ChipRevision = (String)cimInstance.CimInstanceProperties["ChipRevision"].Value,
                    SerialNumber = (String)cimInstance.CimInstanceProperties["SerialNumber"].Value,
                    DriverVersion = (String)cimInstance.CimInstanceProperties["DriverVersion"].Value,
                    BIOSVersion = (String)cimInstance.CimInstanceProperties["BIOSVersion"].Value,
                    RunningFirmwareVersion = (String)cimInstance.CimInstanceProperties["RunningFirmwareVersion"].Value,
                    RunningMPIFirmwareVersion = (String)cimInstance.CimInstanceProperties["RunningMPIFirmwareVersion"].Value,
                    RunningPEPFirmwareVersion = (String)cimInstance.CimInstanceProperties["RunningPEPFirmwareVersion"].Value,
                    FCodeVersion = (String)cimInstance.CimInstanceProperties["FCodeVersion"].Value,
                    FlashBIOSVersion = (String)cimInstance.CimInstanceProperties["FlashBIOSVersion"].Value,
                    EFIVersion = (String)cimInstance.CimInstanceProperties["EFIVersion"].Value,
                    FlashFirmwareVersion = (String)cimInstance.CimInstanceProperties["FlashFirmwareVersion"].Value,
                    MPIFirmwareVersion = (String)cimInstance.CimInstanceProperties["MPIFirmwareVersion"].Value,
                    PEPFirmwareVersion = (String)cimInstance.CimInstanceProperties["PEPFirmwareVersion"].Value,
                    ConnectionMode = (EnumConnectionMode)(Byte)cimInstance.CimInstanceProperties["ConnectionMode"].Value,  // Enum Cast
                    PCIDeviceID = (String)cimInstance.CimInstanceProperties["PCIDeviceID"].Value,
                    VendorID = (String)cimInstance.CimInstanceProperties["VendorID"].Value,
                    SubsystemDeviceID = (String)cimInstance.CimInstanceProperties["SubsystemDeviceID"].Value,
                    SubsystemVendorID = (String)cimInstance.CimInstanceProperties["SubsystemVendorID"].Value,
                    PCIeMaxBusWidth = (String)cimInstance.CimInstanceProperties["PCIeMaxBusWidth"].Value,
                    PCIeNegotiatedWidth = (String)cimInstance.CimInstanceProperties["PCIeNegotiatedWidth"].Value,
                    PCIeMaxBusSpeed = (String)cimInstance.CimInstanceProperties["PCIeMaxBusSpeed"].Value,
                    PCIeNegotiatedSpeed = (String)cimInstance.CimInstanceProperties["PCIeNegotiatedSpeed"].Value,
                    FwPreloadTablesVersion = (String)cimInstance.CimInstanceProperties["FwPreloadTablesVersion"].Value,
                    IsBootFromSAN = (Boolean)cimInstance.CimInstanceProperties["IsBootFromSAN"].Value,
                    FECSupport = (String)cimInstance.CimInstanceProperties["FECSupport"].Value,
                    BBCRSupport = (String)cimInstance.CimInstanceProperties["BBCRSupport"].Value,
                    BBCRConfiguredSCN = (String)cimInstance.CimInstanceProperties["BBCRConfiguredSCN"].Value,
                    ConfigLockdown = (String)cimInstance.CimInstanceProperties["ConfigLockdown"].Value,
                    FirmwareUpdateLockdown = (String)cimInstance.CimInstanceProperties["FirmwareUpdateLockdown"].Value,
                    MPILockdown = (String)cimInstance.CimInstanceProperties["MPILockdown"].Value,
                    CongestionCurrentState = (String)cimInstance.CimInstanceProperties["CongestionCurrentState"].Value,
                    SecondsSinceLastEvent = (String)cimInstance.CimInstanceProperties["SecondsSinceLastEvent"].Value,
                    CongestionSeverity = (String)cimInstance.CimInstanceProperties["CongestionSeverity"].Value,
                    FabricConnectionFlags = (String)cimInstance.CimInstanceProperties["FabricConnectionFlags"].Value,
                    HostID = (String)cimInstance.CimInstanceProperties["HostID"].Value,
                    HostNQN = (String)cimInstance.CimInstanceProperties["HostNQN"].Value,
                    ValidFWImage = (String[])cimInstance.CimInstanceProperties["ValidFWImage"].Value,
                    TargetInfo = (String[])cimInstance.CimInstanceProperties["TargetInfo"].Value,
                    TargetList = (String[])cimInstance.CimInstanceProperties["TargetList"].Value
                };

                // Local ports join the same list the filter reads; only one source is used per
                // ProcessRecord call.
                portObjectsUnfiltered.Add(temporary);
                WriteVerbose(portObjectsUnfiltered.ToString());
            }
            WriteVerbose("Done enumeration");

            // Close and then Dispose run only after the foreach has consumed every instance.
            localsession.Close();
            localsession.Dispose();
            WriteVerbose("Done closing sessions");
        }

        /// <summary>
        /// Gathers ports through each caller-supplied CimSession. Unlike the local path, it reads
        /// every field through Convert, so any compatible numeric CIM type is accepted and null
        /// values become defaults. It stamps PSComputerName from the session and always produces
        /// non-null arrays for ValidFWImage, TargetInfo and TargetList.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            // Sessions are read in the order bound, and ports from all of them go into one list. A
            // CimException from any session ends gathering for the whole input.
            foreach (CimSession session in cimSession)
            {
                var enumeratedInstances = session.EnumerateInstances("root\\qlgcfc", "MiviBexFC_Port");
                foreach (CimInstance cimInstance in enumeratedInstances)
                {
                    QuavatraMiviBexPort temporary = new QuavatraMiviBexPort();
                    // Convert.ToUInt32 widens smaller unsigned CIM types and turns null into 0,
                    // avoiding the exact-type unboxing the local path needs.
                    temporary.HostHandle = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);
                    temporary.PhyPortHandle = Convert.ToUInt64(cimInstance.CimInstanceProperties["PhyPortHandle"].Value);
                    temporary.HBAPortNumber = Convert.ToUInt16(cimInstance.CimInstanceProperties["HBAPortNumber"].Value);
                    temporary.HBADescription = Convert.ToString(cimInstance.CimInstanceProperties["HBADescription"].Value);
                    temporary.HBAAlias = Convert.ToString(cimInstance.CimInstanceProperties["HBAAlias"].Value);
                    temporary.PortAlias = Convert.ToString(cimInstance.CimInstanceProperties["PortAlias"].Value);
                    temporary.PhyPortNumber = Convert.ToUInt32(cimInstance.CimInstanceProperties["PhyPortNumber"].Value);
                    temporary.PCIBusNumber = Convert.ToUInt32(cimInstance.CimInstanceProperties["PCIBusNumber"].Value);
                    temporary.PCIDeviceNumber = Convert.ToUInt32(cimInstance.CimInstanceProperties["PCIDeviceNumber"].Value);
                    temporary.PCIFunctionNumber = Convert.ToUInt32(cimInstance.CimInstanceProperties["PCIFunctionNumber"].Value);
                    temporary.DeviceNumber = Convert.ToUInt32(cimInstance.CimInstanceProperties["DeviceNumber"].Value);
                    // Converted to UInt32 before the enum cast, so a value of any integral CIM
                    // type that fits in UInt32 is accepted.
                    temporary.PortType = (EnumPortType)Convert.ToUInt32(cimInstance.CimInstanceProperties["PortType"].Value);            // Enum Cast
                    temporary.NodeName = Convert.ToString(cimInstance.CimInstanceProperties["NodeName"].Value);
                    temporary.PortName = Convert.ToString(cimInstance.CimInstanceProperties["PortName"].Value);
                    temporary.PortID = Convert.ToString(cimInstance.CimInstanceProperties["PortID"].Value);
                    temporary.HBAStatus = Convert.ToString(cimInstance.CimInstanceProperties["HBAStatus"].Value);
                    temporary.HBATemperature = Convert.ToString(cimInstance.CimInstanceProperties["HBATemperature"].Value);
                    temporary.ActualDataRate = Convert.ToString(cimInstance.CimInstanceProperties["ActualDataRate"].Value);
                    temporary.SupportedSpeed = Convert.ToString(cimInstance.CimInstanceProperties["SupportedSpeed"].Value);
                    temporary.PrincipalFabricWWN = Convert.ToString(cimInstance.CimInstanceProperties["PrincipalFabricWWN"].Value);
                    temporary.AdjacentFabricWWN = Convert.ToString(cimInstance.CimInstanceProperties["AdjacentFabricWWN"].Value);
                    temporary.ChipModelName = Convert.ToString(cimInstance.CimInstanceProperties["ChipModelName"].Value);
                    temporary.ChipRevision = Convert.ToString(cimInstance.CimInstanceProperties["ChipRevision"].Value);
                    temporary.SerialNumber = Convert.ToString(cimInstance.CimInstanceProperties["SerialNumber"].Value);
                    temporary.DriverVersion = Convert.ToString(cimInstance.CimInstanceProperties["DriverVersion"].Value);
                    temporary.BIOSVersion = Convert.ToString(cimInstance.CimInstanceProperties["BIOSVersion"].Value);
                    temporary.RunningFirmwareVersion = Convert.ToString(cimInstance.CimInstanceProperties["RunningFirmwareVersion"].Value);
                    temporary.RunningMPIFirmwareVersion = Convert.ToString(cimInstance.CimInstanceProperties["RunningMPIFirmwareVersion"].Value);
                    temporary.RunningPEPFirmwareVersion = Convert.ToString(cimInstance.CimInstanceProperties["RunningPEPFirmwareVersion"].Value);
                    temporary.FCodeVersion = Convert.ToString(cimInstance.CimInstanceProperties["FCodeVersion"].Value);
                    temporary.FlashBIOSVersion = Convert.ToString(cimInstance.CimInstanceProperties["FlashBIOSVersion"].Value);
                    temporary.EFIVersion = Convert.ToString(cimInstance.CimInstanceProperties["EFIVersion"].Value);
                    temporary.FlashFirmwareVersion = Convert.ToString(cimInstance.CimInstanceProperties["FlashFirmwareVersion"].Value);
                    temporary.MPIFirmwareVersion = Convert.ToString(cimInstance.CimInstanceProperties["MPIFirmwareVersion"].Value);
                    temporary.PEPFirmwareVersion = Convert.ToString(cimInstance.CimInstanceProperties["PEPFirmwareVersion"].Value);
                    // Convert.ToByte accepts 0 to 255; a larger reported value throws
                    // OverflowException, which is not a CimException.
                    temporary.ConnectionMode = (EnumConnectionMode)Convert.ToByte(cimInstance.CimInstanceProperties["ConnectionMode"].Value);      // Enum Cast
                    temporary.PCIDeviceID = Convert.ToString(cimInstance.CimInstanceProperties["PCIDeviceID"].Value);
                    temporary.VendorID = Convert.ToString(cimInstance.CimInstanceProperties["VendorID"].Value);
                    temporary.SubsystemDeviceID = Convert.ToString(cimInstance.CimInstanceProperties["SubsystemDeviceID"].Value);
                    temporary.SubsystemVendorID = Convert.ToString(cimInstance.CimInstanceProperties["SubsystemVendorID"].Value);
                    temporary.PCIeMaxBusWidth = Convert.ToString(cimInstance.CimInstanceProperties["PCIeMaxBusWidth"].Value);
                    temporary.PCIeNegotiatedWidth = Convert.ToString(cimInstance.CimInstanceProperties["PCIeNegotiatedWidth"].Value);
                    temporary.PCIeMaxBusSpeed = Convert.ToString(cimInstance.CimInstanceProperties["PCIeMaxBusSpeed"].Value);
                    temporary.PCIeNegotiatedSpeed = Convert.ToString(cimInstance.CimInstanceProperties["PCIeNegotiatedSpeed"].Value);
                    temporary.FwPreloadTablesVersion = Convert.ToString(cimInstance.CimInstanceProperties["FwPreloadTablesVersion"].Value);
                    // Convert.ToBoolean maps null to false, so a missing value is
                    // indistinguishable from a reported false when filtering on IsBootFromSAN.
                    temporary.IsBootFromSAN = Convert.ToBoolean(cimInstance.CimInstanceProperties["IsBootFromSAN"].Value);
                    temporary.FECSupport = Convert.ToString(cimInstance.CimInstanceProperties["FECSupport"].Value);
                    temporary.BBCRSupport = Convert.ToString(cimInstance.CimInstanceProperties["BBCRSupport"].Value);
                    temporary.BBCRConfiguredSCN = Convert.ToString(cimInstance.CimInstanceProperties["BBCRConfiguredSCN"].Value);
                    temporary.ConfigLockdown = Convert.ToString(cimInstance.CimInstanceProperties["ConfigLockdown"].Value);
                    temporary.FirmwareUpdateLockdown = Convert.ToString(cimInstance.CimInstanceProperties["FirmwareUpdateLockdown"].Value);
                    temporary.MPILockdown = Convert.ToString(cimInstance.CimInstanceProperties["MPILockdown"].Value);
                    temporary.CongestionCurrentState = Convert.ToString(cimInstance.CimInstanceProperties["CongestionCurrentState"].Value);
                    temporary.SecondsSinceLastEvent = Convert.ToString(cimInstance.CimInstanceProperties["SecondsSinceLastEvent"].Value);
                    temporary.CongestionSeverity = Convert.ToString(cimInstance.CimInstanceProperties["CongestionSeverity"].Value);
                    temporary.FabricConnectionFlags = Convert.ToString(cimInstance.CimInstanceProperties["FabricConnectionFlags"].Value);
                    temporary.HostID = Convert.ToString(cimInstance.CimInstanceProperties["HostID"].Value);
                    temporary.HostNQN = Convert.ToString(cimInstance.CimInstanceProperties["HostNQN"].Value);
                    // Takes the computer name of the session that returned this instance, so ports
                    // from different sessions stay distinguishable in the output.
                    temporary.PSComputerName = Convert.ToString(cimInstance.GetCimSessionComputerName());

                    // The is Array test accepts any array, but the cast below requires a string[]
                    // specifically, so a different array type throws InvalidCastException.
                    bool lIsArray = cimInstance.CimInstanceProperties["ValidFWImage"].Value is Array;
                    WriteDebug(" Creating list for Target String ");
                    var list = new List<string>();
                    if (lIsArray)
                    {
                        // Iterating each string in the object  
                        foreach (string strings in (string[])cimInstance.CimInstanceProperties["ValidFWImage"].Value)
                        {
                            // Converting each string into list of strings.   
                            list.Add(Convert.ToString(strings));
                        }
                        WriteDebug(" Created list for Target String ");
                    }
                    else
                    {
                        // A scalar, including null, becomes a one-element array: "x" gives ["x"],
                        // and null gives a single String.Empty element.
                        list.Add(Convert.ToString(cimInstance.CimInstanceProperties["ValidFWImage"].Value));
                    }

                    // Same array-or-scalar handling for TargetInfo.
                    bool isArray = cimInstance.CimInstanceProperties["TargetInfo"].Value is Array;
                    WriteDebug(" Creating list for Target String ");
                    var targetlist = new List<string>();
                    if (isArray)
                    {
                        // Iterating each string in the object  
                        foreach (string strings in (string[])cimInstance.CimInstanceProperties["TargetInfo"].Value)
                        {
                            // Converting each string into list of strings.   
                            targetlist.Add(Convert.ToString(strings));
                        }
                        WriteDebug(" Created list for Target String ");
                    }
                    else
                    {
                        // Scalar or null TargetInfo becomes a one-element array, as with
                        // ValidFWImage.
                        targetlist.Add(Convert.ToString(cimInstance.CimInstanceProperties["TargetInfo"].Value));
                    }

                    // Same array-or-scalar handling for TargetList.
                    bool listIsArray = cimInstance.CimInstanceProperties["TargetList"].Value is Array;
                    WriteDebug(" Creating list for Target List");
                    var llist = new List<string>();
                    if (listIsArray)
                    {
                        // Iterating each string in the object  
                        foreach (string strings in (string[])cimInstance.CimInstanceProperties["TargetList"].Value)
                        {
                            // Converting each string into list of strings.   
                            llist.Add(Convert.ToString(strings));
                        }
                        WriteDebug(" Created list for Target List ");
                    }
                    else
                    {
                        // Scalar or null TargetList becomes a one-element array.
                        llist.Add(Convert.ToString(cimInstance.CimInstanceProperties["TargetList"].Value));
                    }

                    WriteDebug("Copying array");
                    // Converting the list of strings into an array of strings.   
                    temporary.ValidFWImage = list.ToArray();
                    // Fresh arrays built from the lists, so the port does not share arrays with
                    // the CIM instance.
                    temporary.TargetInfo = targetlist.ToArray();
                    temporary.TargetList = llist.ToArray();

                    WriteDebug("Copied array");
                    // Appended after all fields are set, so the filter only ever sees fully built
                    // ports.
                    portObjectsUnfiltered.Add(temporary);
                    WriteVerbose(portObjectsUnfiltered.ToString());
                }
            }
        }

        /// <summary>
        /// This runs once per pipeline input. It gathers afresh each time, filters, and writes
        /// every surviving record. A CimException from any source is caught and written to the error
        /// stream, so nothing else is written for that input and the pipeline continues. Terminating
        /// errors from filtering or validation are not CimExceptions and still stop the pipeline.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                // A new list per input, so ports gathered for one pipeline input never mix with
                // the next.
                portObjectsUnfiltered = new List<QuavatraMiviBexPort>();

                // The CimSession property is in the CIM set only, so the REST and local branches
                // run only when no session was bound.
                if (CimSession == null)
                {
                    // ComputerName selects REST; when it is null too, the local machine is
                    // queried.
                    if (ComputerName != null)
                    {
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            // Credential is mandatory in the REST set, so this check only guards
                            // the case where binding still leaves it null.
                            ErrorRecord errRecord = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Port", "Credential", this);
                            // Stops before any request is sent to any computer.
                            ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        // Each computer is validated immediately before its own request, so
                        // earlier entries may already have been queried when a later one fails.
                        foreach (string computer in ComputerName)
                        {
                            // An entry rejected by Utils.ValidateIPAddress stops the whole
                            // command, including the ports already gathered from earlier entries.
                            if (!Utils.ValidateIPAddress(computer))
                            {
                                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port", "ComputerName", this);
                                ThrowTerminatingError(errRecord);
                            }

                            // Sends a Get request for the fcport resource with no body. A null
                            // result contributes no ports and raises nothing here.
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(computer, credential, "fcport", null, "Get");
                            if (output != null)
                            {
                                // Parsed ports are stamped with this exact entry text as their
                                // PSComputerName.
                                ParseRESTOutput(output, computer);
                            }
                        }
                    }
                    else
                    {
                        // Runs only when neither CimSession nor ComputerName is bound.
                        ExecuteLocalCimsession();
                    }

                }
                else
                {
                    ExecuteRemoteCimsession();
                }

                // Must run after gathering, because the filter reads portObjectsUnfiltered and
                // always assigns portObjects, so Count below is safe to read.
                filterPortObjectsOnSelections();

                WriteVerbose("Before Printing");
                WriteVerbose("portObjects.Count = " + (portObjects.Count).ToString());
                // With no survivors nothing is written and no error is raised; an empty result is
                // not an error by itself.
                if (portObjects.Count > 0)
                {
                    foreach (QuavatraMiviBexPort obj in portObjects)
                    {
                        WriteVerbose("portObjects printing ");
                        WriteObject(obj);

                    }
                    // Empties only this cmdlet's list; the objects already written stay in the
                    // pipeline.
                    portObjects.Clear();
                }
                WriteVerbose("After Printing");
            }
            catch (CimException ex)
            {
                // Recorded with error ID "CimException", category NotSpecified and no target
                // object, so the message comes from the CIM exception itself.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, null));
            }
        }
    }
}
