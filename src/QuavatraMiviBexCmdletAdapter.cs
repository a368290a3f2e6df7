/*
 * Collects Fibre Channel adapter records from one of three sources, narrows them by any property
 * values the caller supplied, and writes the survivors to the pipeline. ProcessRecord picks the
 * source: the bound CimSession objects first, then a REST call per ComputerName address, and
 * otherwise a new CIM session to localhost. Each source path turns raw instances into
 * QuavatraMiviBexAdapter objects and appends them to adapterObjectsUnfiltered.
 * filterAdapterObjectsOnSelections then chains one stage per bound filter parameter and leaves the
 * result in adapterObjects. An unmatched filter value stops the pipeline with a terminating error,
 * while a CimException becomes a non-terminating error.
 */
using System;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace GarsaRel
{
    /// <summary>
    /// QuavatraMiviBexCmdletAdapter describes a PowerShell Cmdlet(Get-MRVLFCAdapter) that lists
    /// FC HBAs and its properties from a local or remote server
    /// and if errors, writes to the error stream.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsCommon.Get, "MRVLFCAdapter")]
    [OutputType(typeof(QuavatraMiviBexAdapter))]
    public class QuavatraMiviBexCmdletAdapter : PSCmdlet
    {
        /// <summary>
        /// Backs -HostHandle and stays null unless that parameter is bound. A non-null array makes
        /// filterAdapterObjectsOnSelections run its first stage, which compares each adapter's
        /// HostHandle numerically against these values.
        /// </summary>
        private uint[] hostHandle;
        /// <summary>
        /// Backs -AdapterHandle. This 64-bit handle is matched by exact numeric equality in the
        /// second filter stage, after any HostHandle stage has already narrowed the list.
        /// </summary>
        private ulong[] adapterHandle;
        /// <summary>
        /// Backs -HBADescription. It is matched with string.Equals, which is ordinal and
        /// case-sensitive, so a description that differs only in letter case finds no adapter and
        /// raises a terminating error.
        /// </summary>
        private string[] hbaDescription;
        /// <summary>
        /// Backs -HBAAlias. It uses the same ordinal string match as the other text filters and
        /// runs after the description stage, so each alias must exist among the adapters that
        /// passed the earlier stages.
        /// </summary>
        private string[] hbaAlias;
        /// <summary>
        /// Backs -SerialNumber. Several serial numbers keep the union of their matches, and each
        /// serial must match at least one adapter that is still in the list.
        /// </summary>
        private string[] serialNumber;
        /// <summary>
        /// Backs -Manufacturer. It is compared exactly, as text, against the Manufacturer value
        /// that the collection path stored on each adapter.
        /// </summary>
        private string[] manufacturer;
        /// <summary>
        /// Backs -DeviceISPID. It is an ordinal text match in its own stage, which runs after
        /// Manufacturer and before AdapterType.
        /// </summary>
        private string[] deviceISPID;
        /// <summary>
        /// Backs -AdapterType. Enum values are compared with Equals, so an adapter whose stored
        /// number is not a named member matches only a filter value cast from that same number.
        /// </summary>
        private EnumAdapterType[] adapterType;
        /// <summary>
        /// Backs -PCIBusID. It is an unsigned numeric match; for example, a filter of 3 keeps only
        /// adapters whose PCIBusID converted to 3.
        /// </summary>
        private uint[] pciBusID;
        /// <summary>
        /// Backs -AdapterModel. It is an ordinal text match applied to the list left by the
        /// PCIBusID stage.
        /// </summary>
        private string[] adapterModel;
        /// <summary>
        /// Backs -ChipRevision. It is compared as text, so a revision written with different case
        /// or spacing counts as a different value.
        /// </summary>
        private string[] chipRevision;
        /// <summary>
        /// Backs -SubSystemID. It is matched against the exact string the source returned, with no
        /// numeric parsing.
        /// </summary>
        private string[] subSystemID;
        /// <summary>
        /// Backs -VendorID. It is a plain string comparison, so text spelled differently from the
        /// stored value does not match even if it denotes the same number.
        /// </summary>
        private string[] vendorID;
        /// <summary>
        /// Backs -DeviceID. It is an ordinal text filter run between the VendorID and SubVendorID
        /// stages.
        /// </summary>
        private string[] deviceID;
        /// <summary>
        /// Backs -SubVendorID. It is an ordinal text filter, and its stage runs just before the
        /// numeric PhysicalPortCount stage.
        /// </summary>
        private string[] subVendorID;
        /// <summary>
        /// Backs -PhysicalPortCount. It is a numeric match, so -PhysicalPortCount 2,4 keeps
        /// adapters reporting either count and fails if no remaining adapter reports one of them.
        /// </summary>
        private uint[] physicalPortCount;
        /// <summary>
        /// Backs -FCodeVersion. It is the first of the version-string filters, each matched
        /// ordinally against the string stored when the adapter was collected.
        /// </summary>
        private string[] fcodeVersion;
        /// <summary>
        /// Backs -FlashBIOSVersion. Its stage runs directly before the EFIVersion stage, even
        /// though efiVersion is declared further down among the fields.
        /// </summary>
        private string[] flashBIOSVersion;
        /// <summary>
        /// Backs -FlashFirmwareVersion. It is an ordinal match, run after the EFIVersion stage.
        /// </summary>
        private string[] flashFirmwareVersion;
        /// <summary>
        /// Backs -ActiveFirmwareVersion. It is checked independently of FlashFirmwareVersion, so
        /// both filters can be combined and an adapter must satisfy both.
        /// </summary>
        private string[] activeFirmwareVersion;
        /// <summary>
        /// Backs -FlashMultiBootVersion. It is an ordinal text filter that runs after the active
        /// firmware stage.
        /// </summary>
        private string[] flashMultiBootVersion;
        /// <summary>
        /// Backs -DriverVersion. It is a text filter, so a version stored as 1.2 is not matched by
        /// 1.20.
        /// </summary>
        private string[] driverVersion;
        /// <summary>
        /// Backs -MPIFirmwareVersion. It is an ordinal text filter run before the MPISoftROMVersion
        /// stage.
        /// </summary>
        private string[] mpiFirmwareVersion;
        /// <summary>
        /// Backs -MPISoftROMVersion. On the REST and remote CIM paths a null source value is stored
        /// as an empty string through Convert.ToString, so an empty filter value matches such
        /// adapters there. On the local path the same value stays null and matches nothing.
        /// </summary>
        private string[] mpiSoftROMVersion;
        /// <summary>
        /// Backs -PEPFirmwareVersion. It is an ordinal text filter applied after the MPI stages.
        /// </summary>
        private string[] pepFirmwareVersion;
        /// <summary>
        /// Backs -PEPSoftROMVersion. It is an ordinal text filter.
        /// </summary>
        private string[] pepSoftROMVersion;
        /// <summary>
        /// Backs -PEPBrdCfgVersion. It is an ordinal text filter.
        /// </summary>
        private string[] pepBrdCfgVersion;
        /// <summary>
        /// Backs -PreLoadFirmwareVersion. It is an ordinal text filter that runs after the PEP
        /// stages.
        /// </summary>
        private string[] preLoadFirmwareVersion;
        /// <summary>
        /// Backs -FCBrdCfgVersion. It is an ordinal text filter.
        /// </summary>
        private string[] fcBrdCfgVersion;
        /// <summary>
        /// Backs -PCIeSerdesVersion. It is an ordinal text filter.
        /// </summary>
        private string[] pcieSerdesVersion;
        /// <summary>
        /// Backs -FlashImageVersion. It is an ordinal text filter.
        /// </summary>
        private string[] flashImageVersion;
        /// <summary>
        /// Backs -FamilyFirmwareVersion. It is an ordinal text filter.
        /// </summary>
        private string[] familyFirmwareVersion;
        /// <summary>
        /// Backs -CrbinitVersion. It is an ordinal text filter, second to last among the version
        /// stages.
        /// </summary>
        private string[] crbinitVersion;
        /// <summary>
        /// Backs -PegtuneVersion. It is an ordinal text filter run just before the lockdown stage.
        /// </summary>
        private string[] pegtuneVersion;
        /// <summary>
        /// Backs -FirmwareUpdateLockdown. It is held as text rather than a flag and matched in the
        /// final filter stage, so it narrows the list that every other bound filter has already
        /// reduced.
        /// </summary>
        private string[] firmwareUpdateLockdown;
        /// <summary>
        /// Backs -CimSession in the CIM parameter set. When it is non-null, ProcessRecord
        /// enumerates adapters through these sessions and does not look at ComputerName.
        /// </summary>
        private CimSession[] cimSession;
        /// <summary>
        /// Backs -ComputerName in the REST parameter set. Each entry must pass
        /// Utils.ValidateIPAddress and is queried separately, and results from all addresses are
        /// pooled before filtering.
        /// </summary>
        private string[] computerName;
        /// <summary>
        /// Backs -Credential, which is mandatory in the REST parameter set. The same credential is
        /// passed unchanged to every REST call, for all addresses.
        /// </summary>
        private PSCredential credential;
        /// <summary>
        /// Backs -EFIVersion. Its filter stage runs between the FlashBIOSVersion and
        /// FlashFirmwareVersion stages.
        /// </summary>
        private string[] efiVersion;
        /// <summary>
        /// Holds the filtered result that ProcessRecord writes out.
        /// filterAdapterObjectsOnSelections rebuilds it for every record, and it is cleared after
        /// its adapters are written.
        /// </summary>
        private List<QuavatraMiviBexAdapter> adapterObjects;
        /// <summary>
        /// Working list. ProcessRecord resets it, the collection methods append to it, and each
        /// filter stage replaces it with that stage's output so the next stage reads the narrowed
        /// set.
        /// </summary>
        private List<QuavatraMiviBexAdapter> adapterObjectsUnfiltered;
        private AppDomain domain;

        /// <summary>
        /// HostHandle has no description of its own. Like the other filters it binds from pipeline
        /// input by value or by property name, so each piped object triggers a new ProcessRecord
        /// pass with whatever values were bound from it.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public uint[] HostHandle
        {
            // Only stored here. The value takes effect when filterAdapterObjectsOnSelections
            // checks the field for null.
            set { hostHandle = value; }
            get { return hostHandle; }
        }

        /// <summary>
        /// <para type="description">
        /// AdapterHandle is Fibre Channel HBA Hardware Channel Handle.
        /// </para>
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public ulong[] AdapterHandle
        {
            set { adapterHandle = value; }
            get { return adapterHandle; }
        }

        /// <summary>
        /// <para type="description">
        /// HBADescription is FC HBA description.
        /// </para>
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] HBADescription
        {
            set { hbaDescription = value; }
            get { return hbaDescription; }
        }

        /// <summary>
        /// <para type="description">
        /// HBAAlias is FC HBA alias name.
        /// </para>
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] HBAAlias
        {
            set { hbaAlias = value; }
            get { return hbaAlias; }
        }

        /// <summary>
        /// <para type="description">
        /// SerialNumber is FC HBA serial number.
        /// </para>
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] SerialNumber
        {
            set { serialNumber = value; }
            get { return serialNumber; }
        }

        /// <summary>
        /// <para type="description">
        /// Manufacturer is FC HBA manufacturer.
        /// </para>
        /// </summary>
        [Parameter(Position = 5, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] Manufacturer
        {
            set { manufacturer = value; }
            get { return manufacturer; }
        }

        /// <summary>
        /// <para type="description">
        /// DeviceISPID is FC HBA Device ISP name.
        /// </para>
        /// </summary>
        [Parameter(Position = 6, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] DeviceISPID
        {
            set { deviceISPID = value; }
            get { return deviceISPID; }
        }

        /// <summary>
        /// <para type="description">
        /// AdapterType is Fibre Channel HBA type.
        /// </para>
        /// </summary>
        [Parameter(Position = 7, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public EnumAdapterType[] AdapterType
        {
            // PowerShell converts names or numbers to EnumAdapterType during binding, before the
            // value reaches this setter.
            set { adapterType = value; }
            get { return adapterType; }
        }

        ///<summary>
        /// <para type="description">
        /// PCIBusID is Fiber Channel Host Bus Adapter PCI bus ID. 
        /// </para>
        ///</summary>
        [Parameter(Position = 8, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public uint[] PCIBusID
        {
            set { pciBusID = value; }
            get { return pciBusID; }
        }

        /// <summary>
        /// <para type="description">
        /// AdapterModel is Fiber Channel Host Bus Adapter Model. 
        /// </para>
        /// </summary>
        [Parameter(Position = 9, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] AdapterModel
        {
            set { adapterModel = value; }
            get { return adapterModel; }
        }

        /// <summary>
        /// <para type="description">
        /// ChipRevision is the Revision of the Fiber Channel Host Bus Adapter. 
        /// </para>
        /// </summary>
        [Parameter(Position = 10, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] ChipRevision
        {
            set { chipRevision = value; }
            get { return chipRevision; }
        }

        /// <summary>
        /// <para type="description">
        /// SubSystemID is the Host Device Model of the Fiber Channel Host Bus Adapter.
        /// </para>
        /// </summary>
        [Parameter(Position = 11, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] SubSystemID
        {
            set { subSystemID = value; }
            get { return subSystemID; }
        }

        /// <summary>
        /// <para type="description">
        /// VendorID is the Manufacturer for the Fiber Channel Host Bus Adapter.
        /// </para>
        /// </summary>
        [Parameter(Position = 12, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] VendorID
        {
            set { vendorID = value; }
            get { return vendorID; }
        }

        /// <summary>
        /// <para type="description">
        /// DeviceID is the Name of the Fiber Channel Host Bus Adapter.
        /// </para>
        /// </summary>
        [Parameter(Position = 13, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] DeviceID
        {
            set { deviceID = value; }
            get { return deviceID; }
        }

        /// <summary>
        /// <para type="description">
        /// SubVendorID is the Manufacturer for the Fiber Channel Host Bus Adapter.
        /// </para>
        /// </summary>
        [Parameter(Position = 14, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] SubVendorID
        {
            set { subVendorID = value; }
            get { return subVendorID; }
        }

        /// <summary>
        /// <para type="description">
        /// PhysicalPortCount is the number of physical FC connector for the Fiber Channel Host Bus Adapter. 
        /// </para>
        /// </summary>
        [Parameter(Position = 15, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public uint[] PhysicalPortCount
        {
            set { physicalPortCount = value; }
            get { return physicalPortCount; }
        }

        /// <summary>
        /// <para type="description">
        /// FCodeVersion is the Fiber Channel Host Bus Adapter FCode version installed on the Adapter. 
        /// </para>
        /// </summary>
        [Parameter(Position = 16, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] FCodeVersion
        {
            set { fcodeVersion = value; }
            get { return fcodeVersion; }
        }

        /// <summary>
        /// <para type="description">
        /// FlashBIOSVersion is the Fiber Channel Host Bus Adapter Flash BIOS version installed on the Adapter. 
        /// </para>
        /// </summary>
        [Parameter(Position = 17, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] FlashBIOSVersion
        {
            set { flashBIOSVersion = value; }
            get { return flashBIOSVersion; }
        }

        /// <summary>
        /// <para type="description">
        /// FlashFirmwareVersion is the Fiber Channel Host Bus Adapter Flash Firmware version installed on the Adapter. 
        /// </para>
        /// </summary>
        [Parameter(Position = 18, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] FlashFirmwareVersion
        {
            set { flashFirmwareVersion = value; }
            get { return flashFirmwareVersion; }
        }

        /// <summary>
        /// <para type="description">
        /// ActiveFirmwareVersion is the Fiber Channel Host Bus Adapter Active Firmware version which is currently running on the Adapter. 
        /// </para>
        /// </summary>
        [Parameter(Position = 19, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] ActiveFirmwareVersion
        {
            set { activeFirmwareVersion = value; }
            get { return activeFirmwareVersion; }
        }

        /// <summary>
        /// <para type="description">
        /// FlashMultiBootVersion is the Fiber Channel Host Bus Adapter Flash Multiboot version which is last stored in the adapter.
        /// </para>
        /// </summary>
        [Parameter(Position = 20, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] FlashMultiBootVersion
        {
            set { flashMultiBootVersion = value; }
            get { return flashMultiBootVersion; }
        }

        /// <summary>
        /// <para type="description">
        /// DriverVersion is the Driver version running on the Fiber Channel Host Bus Adapter.
        /// </para>
        /// </summary>
        [Parameter(Position = 21, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] DriverVersion
        {
            set { driverVersion = value; }
            get { return driverVersion; }
        }

        /// <summary>
        /// <para type="description">
        /// MPIFirmwareVersion is the version of the MPI firmware running on the Fiber Channel Host Bus Adapter.
        /// </para>
        /// </summary>
        [Parameter(Position = 22, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] MPIFirmwareVersion
        {
            set { mpiFirmwareVersion = value; }
            get { return mpiFirmwareVersion; }
        }

        /// <summary>
        /// <para type="description">
        /// MPISoftROMVersion is the version of the MPI soft ROM code saved inside the NVRAM on the Fiber Channel Host Bus Adapter.
        /// </para>
        /// </summary>
        [Parameter(Position = 23, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] MPISoftROMVersion
        {
            set { mpiSoftROMVersion = value; }
            get { return mpiSoftROMVersion; }
        }

        /// <summary>
        /// <para type="description">
        /// PEPFirmwareVersion is the version of the PEP firmware running on the Fiber Channel Host Bus Adapter.
        /// </para>
        /// </summary>
        [Parameter(Position = 24, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] PEPFirmwareVersion
        {
            set { pepFirmwareVersion = value; }
            get { return pepFirmwareVersion; }
        }

        /// <summary>
        /// <para type="description">
        /// PEPSoftROMVersion is the version of the PEP soft ROM code residing on the Fiber Channel Host Bus Adapter.
        /// </para>
        /// </summary>
        [Parameter(Position = 25, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] PEPSoftROMVersion
        {
            set { pepSoftROMVersion = value; }
            get { return pepSoftROMVersion; }
        }

        /// <summary>
        /// <para type="description">
        /// PEPBrdCfgVersion is the version of the PEP Board Configuration running on the Fiber Channel Host Bus Adapter.
        /// </para>
        /// </summary>
        [Parameter(Position = 26, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] PEPBrdCfgVersion
        {
            set { pepBrdCfgVersion = value; }
            get { return pepBrdCfgVersion; }
        }

        /// <summary>
        /// <para type="description">
        /// PreLoadFirmwareVersion is the version of the FW code pre-load function in the Boot ROM firmware which is running on the Fiber Channel Host Bus Adapter.
        /// </para>
        /// </summary>
        [Parameter(Position = 27, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] PreLoadFirmwareVersion
        {
            set { preLoadFirmwareVersion = value; }
            get { return preLoadFirmwareVersion; }
        }

        /// <summary>
        /// <para type="description">
        /// FCBrdCfgVersion is the version of the FC Board Configuration running on the Fiber Channel Host Bus Adapter.
        /// </para>
        /// </summary>
        [Parameter(Position = 28, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] FCBrdCfgVersion
        {
            set { fcBrdCfgVersion = value; }
            get { return fcBrdCfgVersion; }
        }

        /// <summary>
        /// <para type="description">
        /// PCIeSerdesVersion is the version of the PCIe Serdes saved in the NVRAM of the Fiber Channel Host Bus Adapter.
        /// </para>
        /// </summary>
        [Parameter(Position = 29, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] PCIeSerdesVersion
        {
            set { pcieSerdesVersion = value; }
            get { return pcieSerdesVersion; }
        }

        /// <summary>
        /// <para type="description">
        /// FlashImageVersion is the version of the Flash Image installed on the Fiber Channel Host Bus Adapter with which it is operating.
        /// </para>
        /// </summary>
        [Parameter(Position = 30, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] FlashImageVersion
        {
            set { flashImageVersion = value; }
            get { return flashImageVersion; }
        }

        /// <summary>
        /// <para type="description">
        /// FamilyFirmwareVersion is the version of the firmware code used on the Fiber Channel Host Bus Adapter of the same product family.
        /// </para>
        /// </summary>
        [Parameter(Position = 31, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] FamilyFirmwareVersion
        {
            set { familyFirmwareVersion = value; }
            get { return familyFirmwareVersion; }
        }

        /// <summary>
        /// <para type="description">
        /// CrbinitVersion is the version of the CRB Init running on the Fiber Channel Host Bus Adapter.
        /// </para>
        /// </summary>
        [Parameter(Position = 32, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] CrbinitVersion
        {
            set { crbinitVersion = value; }
            get { return crbinitVersion; }
        }

        /// <summary>
        /// <para type="description">
        /// PegtuneVersion is the version of the Pegtune running on the Fiber Channel Host Bus Adapter.
        /// </para>
        /// </summary>
        [Parameter(Position = 33, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] PegtuneVersion
        {
            set { pegtuneVersion = value; }
            get { return pegtuneVersion; }
        }

        /// <summary>
        /// <para type="description">
        /// FirmwareUpdateLockdown is to identify if FW update is enabled on the FC HBA. 
        /// </para>
        /// </summary>
        [Parameter(Position = 34, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] FirmwareUpdateLockdown
        {
            set { firmwareUpdateLockdown = value; }
            get { return firmwareUpdateLockdown; }
        }

        /// <summary>
        /// <para type="description">
        /// CimSession parameter specifies the CimSession object for which you want to retrieve Fibre Channel Host Bus Adapter information.
        /// </para>
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            // A non-null value here selects the remote CIM path in ProcessRecord, regardless of
            // the other parameters.
            set { cimSession = value; }
            get { return cimSession; }
        }

        /// <summary>
        /// <para type="description">
        /// ComputerName parameter is the ip address of the remote server for which you want to retrieve Fibre Channel Host Bus Adapter Information.
        /// </para>
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            // Only consulted when CimSession is null. Each address is validated just before its
            // own REST call, not all of them up front.
            set { computerName = value; }
            get { return computerName; }

        }

        /// <summary>
        /// <para type="description">
        /// Credential parameter specifies the credential of the user to access the ComputerName.
        /// </para>
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = false,
                    ValueFromPipelineByPropertyName = false,
                    Mandatory = true,
                    ParameterSetName = "REST")]
        [ValidateNotNull]
        [Credential]
        public PSCredential Credential
        {
            // Stored as given. ProcessRecord still checks it for null before the REST path and
            // raises a terminating error through Utils.TerminateExceptionParamertNotFound.
            set { credential = value; }
            get { return credential; }
        }

        /// <summary>
        /// <para type="description">
        /// EFIVersion is the version of the EFI installed on the Fiber Channel Host Bus Adapter.
        /// </para>
        /// </summary>
        [Parameter(Position = 37, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] EFIVersion
        {
            set { efiVersion = value; }
            get { return efiVersion; }
        }

        /// <summary>
        /// Runs once per invocation, before any record.
        /// </summary>
        protected override void BeginProcessing()
        {

        }

        /// <summary>
        /// Runs once after all records.
        /// </summary>
        protected override void EndProcessing()
        {
            // Forces a full garbage collection once the pipeline has finished, after every
            // record's adapters have been written.
            GC.Collect();
        }

        /// <summary>
        /// Builds adapterObjects from adapterObjectsUnfiltered by applying each bound filter
        /// parameter in a fixed order. Within one parameter the values are alternatives and their
        /// matches are concatenated. Across parameters the stages chain, because each stage
        /// replaces adapterObjectsUnfiltered with its output. Example: adapters A (host 1, type X),
        /// B (host 1, type Y) and C (host 2, type X) with -HostHandle 1,2 -AdapterType X leave A,
        /// B, C after the host stage and A, C after the type stage.
        /// </summary>
        private void filterAdapterObjectsOnSelections()
        {
            // Set when at least one filter field is non-null. An empty array also counts as bound
            // here, because only null is tested.
            bool bPassQueryParamters = false;
            if( 
                (hostHandle != null)        ||
                (adapterHandle != null)     ||
                (hbaDescription != null)    ||
                (hbaAlias != null)          ||
                (serialNumber != null)      ||
                (manufacturer != null)      ||
                (deviceISPID != null)       ||
                (adapterType != null)       ||
                (pciBusID != null)          ||
                (adapterModel != null)      ||
                (chipRevision != null)      ||
                (subSystemID != null)       ||
                (vendorID != null)          ||
                (deviceID != null)          ||
                (subVendorID != null)       ||
                (physicalPortCount != null) ||
                (fcodeVersion != null)      ||
                (flashBIOSVersion != null)  ||
                (efiVersion != null)        ||
                (flashFirmwareVersion != null)       ||
                (activeFirmwareVersion != null)      ||
                (flashMultiBootVersion != null)      ||
                (driverVersion != null)              ||
                (mpiFirmwareVersion != null)         ||
                (mpiSoftROMVersion != null)          ||
                (pepFirmwareVersion != null)         ||
                (pepSoftROMVersion != null)          ||
                (pepBrdCfgVersion != null)           ||
                (preLoadFirmwareVersion != null)     ||
                (fcBrdCfgVersion != null)            ||
                (pcieSerdesVersion != null)          ||
                (flashImageVersion != null)          ||
                (familyFirmwareVersion != null)      ||
                (crbinitVersion != null)             ||
                (pegtuneVersion != null)             ||
                (firmwareUpdateLockdown != null))   
            {
                bPassQueryParamters = true;
            }
            // An empty filter array takes this branch too: its stage clears adapterObjects and
            // adds nothing, so the output is empty. Any later stage that has values then fails
            // because nothing is left to match.
            if (bPassQueryParamters)
            {
                // A fresh list for each call. Every stage reuses this same instance by clearing
                // it, so once the last bound stage finishes it already holds the final result.
                adapterObjects = new List<QuavatraMiviBexAdapter>();
                if (hostHandle != null)
                {
                    // Cleared at the start of the stage so that its output holds only matches for
                    // this parameter. The previous stage's output survives as
                    // adapterObjectsUnfiltered.
                    adapterObjects.Clear();
                    // Values are processed in the order given, so output is grouped by value:
                    // -HostHandle 2,1 yields host 2 adapters before host 1 adapters. Repeating a
                    // value adds its matches again, and later stages keep both copies.
                    foreach (uint host in hostHandle)
                    {
                        // The query is deferred and reads adapterObjectsUnfiltered each time it is
                        // enumerated. The results stay the same because only adapterObjects
                        // changes inside this loop.
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where obj.HostHandle.Equals(host)
                                                                    select obj;
                        // Count() enumerates the query once to test for no match, and the foreach
                        // below enumerates it a second time to copy the matches.
                        if (adptObj.Count() == 0)
                        {
                            // Utils.TerminateException builds the ErrorRecord from the CIM class
                            // name, the parameter name and the unmatched value as text, with this
                            // cmdlet passed along.
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "HostHandle",
                                                                                          Convert.ToString(host),
                                                                                          this);
                            // Throws out of ProcessRecord, so matches already gathered are
                            // discarded and nothing from this record is written. It is not a
                            // CimException, so the catch in ProcessRecord does not turn it into a
                            // non-terminating error.
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                // Adds each match in the order the working list holds it.
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    // Empties the previous stage's list, then points the field at a copy of this
                    // stage's output. This leaves two separate lists, so the next stage can clear
                    // adapterObjects without losing its input.
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    // Verbose trace after the stage. It logs the list object's string form, not
                    // the individual adapters.
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Second stage: a 64-bit handle match against the adapters that survived the
                // HostHandle stage, or against the full collected list when no HostHandle was
                // given.
                if (adapterHandle != null)
                {
                    // Starts this stage's output empty while the HostHandle result stays readable
                    // as adapterObjectsUnfiltered.
                    adapterObjects.Clear();
                    foreach (ulong adpterhdl in adapterHandle)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where obj.AdapterHandle.Equals(adpterhdl)
                                                                    select obj;
                        // This stops the pipeline even when other handles in the same array did
                        // match; for example, -AdapterHandle 5,9 with only 5 present stops on 9.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "AdapterHandle",
                                                                                          Convert.ToString(adpterhdl),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    // Hands this stage's matches to the description stage and every later one.
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Third stage. string.Equals(string, string) is ordinal, so matching is exact and
                // case-sensitive.
                if (hbaDescription != null)
                {
                    adapterObjects.Clear();
                    foreach (string hbadesc in hbaDescription)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.HBADescription, hbadesc)
                                                                    select obj;
                        // An unmatched description stops the pipeline, and the error carries the
                        // parameter name HBADescription and the description text.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "HBADescription",
                                                                                          Convert.ToString(hbadesc),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    // From here on, the working list holds only adapters that also passed the
                    // numeric handle stages that were bound.
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Alias stage. An alias from a null source value holds an empty string on the REST
                // and remote CIM paths but null on the local path, so -HBAAlias '' matches only
                // the former.
                if (hbaAlias != null)
                {
                    adapterObjects.Clear();
                    foreach (string hbaals in hbaAlias)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.HBAAlias, hbaals)
                                                                    select obj;
                        // An alias that exists on the machine but belongs to an adapter removed by
                        // an earlier stage counts as unmatched here and still stops the pipeline.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "HBAAlias",
                                                                                          Convert.ToString(hbaals),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Serial number stage. Several serials keep the union of their adapters, in the
                // order the serials were given.
                if (serialNumber != null)
                {
                    adapterObjects.Clear();
                    foreach (string serial in serialNumber)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.SerialNumber, serial)
                                                                    select obj;
                        // One serial with no remaining adapter is enough to stop the pipeline,
                        // even if the other serials matched.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "SerialNumber",
                                                                                          Convert.ToString(serial),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Manufacturer stage. It matches the whole manufacturer string exactly, with no
                // substring or wildcard handling.
                if (manufacturer != null)
                {
                    adapterObjects.Clear();
                    foreach (string manuftr in manufacturer)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.Manufacturer, manuftr)
                                                                    select obj;
                        // The unmatched manufacturer text goes into the error record unchanged,
                        // because Convert.ToString on a string returns the same string.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "Manufacturer",
                                                                                          Convert.ToString(manuftr),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // DeviceISPID stage, an exact text comparison against the stored value.
                if (deviceISPID != null)
                {
                    adapterObjects.Clear();
                    foreach (string deviceisp in deviceISPID)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.DeviceISPID, deviceisp)
                                                                    select obj;
                        // The same per-value rule as the other stages: every supplied DeviceISPID
                        // must find at least one remaining adapter.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "DeviceISPID",
                                                                                          Convert.ToString(deviceisp),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Enum stage. Equals compares the underlying numbers, so named and numeric forms
                // bound to the same member match alike.
                if (adapterType != null)
                {
                    adapterObjects.Clear();
                    foreach (EnumAdapterType adptype in adapterType)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where obj.AdapterType.Equals(adptype)
                                                                    select obj;
                        if (adptObj.Count() == 0)
                        {
                            // Convert.ToString on an enum yields the member name, or the number
                            // when no member is defined, and that text goes into the error.
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "AdapterType",
                                                                                          Convert.ToString(adptype),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // PCI bus stage using uint equality. On the REST and remote CIM paths a null
                // source value converts to 0, so -PCIBusID 0 also matches adapters that reported
                // no bus there.
                if (pciBusID != null)
                {
                    adapterObjects.Clear();
                    foreach (uint pcibus in pciBusID)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where obj.PCIBusID.Equals(pcibus)
                                                                    select obj;
                        // A bus number not present among the remaining adapters stops the pipeline
                        // with the parameter name PCIBusID.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "PCIBusID",
                                                                                          Convert.ToString(pcibus),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Model stage, an exact text match against the list left by the bus stage.
                if (adapterModel != null)
                {
                    adapterObjects.Clear();
                    foreach (string adptrModel in adapterModel)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.AdapterModel, adptrModel)
                                                                    select obj;
                        // Like every stage, this check runs per value, so one unmatched model
                        // among several matched ones is enough to stop the pipeline.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "AdapterModel",
                                                                                          Convert.ToString(adptrModel),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Chip revision stage, an exact text comparison.
                if (chipRevision != null)
                {
                    adapterObjects.Clear();
                    foreach (string chipRev in chipRevision)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.ChipRevision, chipRev)
                                                                    select obj;
                        // The error record names ChipRevision and carries the revision text
                        // exactly as supplied.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "ChipRevision",
                                                                                          Convert.ToString(chipRev),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Subsystem stage. It compares the stored text directly, so different text for the
                // same identifier does not match.
                if (subSystemID != null)
                {
                    adapterObjects.Clear();
                    foreach (string subSystem in subSystemID)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.SubSystemID, subSystem)
                                                                    select obj;
                        // An unmatched SubSystemID stops the pipeline before any later stage runs.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "SubSystemID",
                                                                                          Convert.ToString(subSystem),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Vendor stage, an exact text comparison on VendorID.
                if (vendorID != null)
                {
                    adapterObjects.Clear();
                    foreach (string vendor in vendorID)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.VendorID, vendor)
                                                                    select obj;
                        // Every supplied vendor value needs at least one remaining adapter, or the
                        // pipeline stops here.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "VendorID",
                                                                                          Convert.ToString(vendor),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Device stage, an exact text comparison on DeviceID.
                if (deviceID != null)
                {
                    adapterObjects.Clear();
                    foreach (string deviceid in deviceID)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.DeviceID, deviceid)
                                                                    select obj;
                        // An unmatched DeviceID stops the pipeline, with DeviceID as the parameter
                        // name in the error.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "DeviceID",
                                                                                          Convert.ToString(deviceid),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Subvendor stage, an exact text comparison on SubVendorID.
                if (subVendorID != null)
                {
                    adapterObjects.Clear();
                    foreach (string subVendor in subVendorID)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.SubVendorID, subVendor)
                                                                    select obj;
                        // An unmatched SubVendorID stops the pipeline before the port count stage
                        // is reached.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "SubVendorID",
                                                                                          Convert.ToString(subVendor),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }
                
                // Port count stage using uint equality; for example, -PhysicalPortCount 2 keeps an
                // adapter with count 2 and drops one with count 4.
                if (physicalPortCount != null)
                {
                    adapterObjects.Clear();
                    foreach (uint phyPortCount in physicalPortCount)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where obj.PhysicalPortCount.Equals(phyPortCount)
                                                                    select obj;
                        // A count that no remaining adapter reports stops the pipeline, and the
                        // number appears in the error as decimal text.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "PhysicalPortCount",
                                                                                          Convert.ToString(phyPortCount),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // First of the firmware-related version stages. From here to the end, every stage
                // compares text.
                if (fcodeVersion != null)
                {
                    adapterObjects.Clear();
                    foreach (string fcode in fcodeVersion)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.FCodeVersion, fcode)
                                                                    select obj;
                        // An unmatched FCode version stops the pipeline with the parameter name
                        // FCodeVersion.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "FCodeVersion",
                                                                                          Convert.ToString(fcode),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Flash BIOS stage, an exact text comparison.
                if (flashBIOSVersion != null)
                {
                    adapterObjects.Clear();
                    foreach (string flashver in flashBIOSVersion)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.FlashBIOSVersion, flashver)
                                                                    select obj;
                        // Each supplied BIOS version must find an adapter among those left by the
                        // FCode stage.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "FlashBIOSVersion",
                                                                                          Convert.ToString(flashver),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Stage order decides which unmatched value is reported first when several filters
                // would fail. The last bound stage decides how output is grouped.
                if (efiVersion != null)
                {
                    adapterObjects.Clear();
                    foreach (string efi in efiVersion)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.EFIVersion, efi)
                                                                    select obj;
                        // An unmatched EFI version stops the pipeline, and the error names
                        // EFIVersion.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "EFIVersion",
                                                                                          Convert.ToString(efi),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Flash firmware stage, an exact text comparison.
                if (flashFirmwareVersion != null)
                {
                    adapterObjects.Clear();
                    foreach (string flashFirmware in flashFirmwareVersion)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.FlashFirmwareVersion, flashFirmware)
                                                                    select obj;
                        // An unmatched flash firmware version stops the pipeline.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "FlashFirmwareVersion",
                                                                                          Convert.ToString(flashFirmware),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Active firmware stage. It is independent of the flash firmware stage, so
                // combining both keeps only adapters that satisfy both values.
                if (activeFirmwareVersion != null)
                {
                    adapterObjects.Clear();
                    foreach (string activeFirmware in activeFirmwareVersion)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.ActiveFirmwareVersion, activeFirmware)
                                                                    select obj;
                        // An unmatched active firmware version stops the pipeline.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "ActiveFirmwareVersion",
                                                                                          Convert.ToString(activeFirmware),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Multiboot stage, an exact text comparison.
                if (flashMultiBootVersion != null)
                {
                    adapterObjects.Clear();
                    foreach (string flashMultiBoot in flashMultiBootVersion)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.FlashMultiBootVersion, flashMultiBoot)
                                                                    select obj;
                        // An unmatched multiboot version stops the pipeline with the parameter
                        // name FlashMultiBootVersion.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "FlashMultiBootVersion",
                                                                                          Convert.ToString(flashMultiBoot),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Driver stage, an exact text comparison on DriverVersion.
                if (driverVersion != null)
                {
                    adapterObjects.Clear();
                    foreach (string driverVer in driverVersion)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.DriverVersion, driverVer)
                                                                    select obj;
                        // Each driver version given must match at least one remaining adapter.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "DriverVersion",
                                                                                          Convert.ToString(driverVer),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // MPI firmware stage, an exact text comparison.
                if (mpiFirmwareVersion != null)
                {
                    adapterObjects.Clear();
                    foreach (string mpiFirmware in mpiFirmwareVersion)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.MPIFirmwareVersion, mpiFirmware)
                                                                    select obj;
                        // An unmatched MPI firmware version stops the pipeline.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "MPIFirmwareVersion",
                                                                                          Convert.ToString(mpiFirmware),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // MPI soft ROM stage, an exact text comparison.
                if (mpiSoftROMVersion != null)
                {
                    adapterObjects.Clear();
                    foreach (string mpiSoftROM in mpiSoftROMVersion)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.MPISoftROMVersion, mpiSoftROM)
                                                                    select obj;
                        // An unmatched MPI soft ROM version stops the pipeline.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "MPISoftROMVersion",
                                                                                          Convert.ToString(mpiSoftROM),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // PEP firmware stage, an exact text comparison.
                if (pepFirmwareVersion != null)
                {
                    adapterObjects.Clear();
                    foreach (string pepFirmware in pepFirmwareVersion)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.PEPFirmwareVersion, pepFirmware)
                                                                    select obj;
                        // An unmatched PEP firmware version stops the pipeline.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "PEPFirmwareVersion",
                                                                                          Convert.ToString(pepFirmware),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // PEP soft ROM stage, an exact text comparison.
                if (pepSoftROMVersion != null)
                {
                    adapterObjects.Clear();
                    foreach (string pepSoftROM in pepSoftROMVersion)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.PEPSoftROMVersion, pepSoftROM)
                                                                    select obj;
                        // An unmatched PEP soft ROM version stops the pipeline.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "PEPSoftROMVersion",
                                                                                          Convert.ToString(pepSoftROM),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // PEP board configuration stage, an exact text comparison.
                if (pepBrdCfgVersion != null)
                {
                    adapterObjects.Clear();
                    foreach (string pepBrdCfg in pepBrdCfgVersion)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.PEPBrdCfgVersion, pepBrdCfg)
                                                                    select obj;
                        // An unmatched PEP board configuration version stops the pipeline.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "PEPBrdCfgVersion",
                                                                                          Convert.ToString(pepBrdCfg),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Preload firmware stage, an exact text comparison.
                if (preLoadFirmwareVersion != null)
                {
                    adapterObjects.Clear();
                    foreach (string preLoadFirmware in preLoadFirmwareVersion)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.PreLoadFirmwareVersion, preLoadFirmware)
                                                                    select obj;
                        // An unmatched preload firmware version stops the pipeline.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "PreLoadFirmwareVersion",
                                                                                          Convert.ToString(preLoadFirmware),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // FC board configuration stage, an exact text comparison.
                if (fcBrdCfgVersion != null)
                {
                    adapterObjects.Clear();
                    foreach (string fcBrdCfg in fcBrdCfgVersion)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.FCBrdCfgVersion, fcBrdCfg)
                                                                    select obj;
                        // An unmatched FC board configuration version stops the pipeline.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "FCBrdCfgVersion",
                                                                                          Convert.ToString(fcBrdCfg),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // PCIe serdes stage, an exact text comparison.
                if (pcieSerdesVersion != null)
                {
                    adapterObjects.Clear();
                    foreach (string pcieSerdes in pcieSerdesVersion)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.PCIeSerdesVersion, pcieSerdes)
                                                                    select obj;
                        // An unmatched serdes version stops the pipeline.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "PCIeSerdesVersion",
                                                                                          Convert.ToString(pcieSerdes),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Flash image stage, an exact text comparison.
                if (flashImageVersion != null)
                {
                    adapterObjects.Clear();
                    foreach (string flashImage in flashImageVersion)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.FlashImageVersion, flashImage)
                                                                    select obj;
                        // An unmatched flash image version stops the pipeline.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "FlashImageVersion",
                                                                                          Convert.ToString(flashImage),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Family firmware stage, an exact text comparison.
                if (familyFirmwareVersion != null)
                {
                    adapterObjects.Clear();
                    foreach (string familyFirmware in familyFirmwareVersion)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.FamilyFirmwareVersion, familyFirmware)
                                                                    select obj;
                        // An unmatched family firmware version stops the pipeline.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "FamilyFirmwareVersion",
                                                                                          Convert.ToString(familyFirmware),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Crbinit stage, an exact text comparison.
                if (crbinitVersion != null)
                {
                    adapterObjects.Clear();
                    foreach (string crbinit in crbinitVersion)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.CrbinitVersion, crbinit)
                                                                    select obj;
                        // An unmatched Crbinit version stops the pipeline.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "CrbinitVersion",
                                                                                          Convert.ToString(crbinit),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Pegtune stage, an exact text comparison.
                if (pegtuneVersion != null)
                {
                    adapterObjects.Clear();
                    foreach (string pegtune in pegtuneVersion)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.PegtuneVersion, pegtune)
                                                                    select obj;
                        // An unmatched Pegtune version stops the pipeline.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "PegtuneVersion",
                                                                                          Convert.ToString(pegtune),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }

                // Final stage. When it is bound, its output becomes the final adapterObjects
                // contents, grouped in the order of these values.
                if (firmwareUpdateLockdown != null)
                {
                    adapterObjects.Clear();
                    foreach (string firmwareUpdate in firmwareUpdateLockdown)
                    {
                        IEnumerable<QuavatraMiviBexAdapter> adptObj = from obj in adapterObjectsUnfiltered
                                                                    where string.Equals(obj.FirmwareUpdateLockdown, firmwareUpdate)
                                                                    select obj;
                        // An unmatched lockdown value stops the pipeline after all other bound
                        // stages have already passed.
                        if (adptObj.Count() == 0)
                        {
                            ErrorRecord errAdapter = Utils.TerminateException("MiviBexFC_Adapter",
                                                                                          "FirmwareUpdateLockdown",
                                                                                          Convert.ToString(firmwareUpdate),
                                                                                          this);
                            ThrowTerminatingError(errAdapter);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexAdapter adpt in adptObj)
                            {
                                adapterObjects.Add(adpt);
                            }
                        }
                    }
                    // After the last stage this copy is not read again within the call.
                    // adapterObjects carries the result back to ProcessRecord.
                    adapterObjectsUnfiltered.Clear();
                    adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>(adapterObjects);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                }
            }
            else
            {
                // No filter is bound, so the output is a copy of every adapter collected, in
                // collection order.
                adapterObjects = new List<QuavatraMiviBexAdapter>(adapterObjectsUnfiltered);
                WriteVerbose(adapterObjects.ToString());
            }
        }

        /// <summary>
        /// Turns the objects returned by one REST call into adapters tagged with the address they
        /// came from. Only properties named exactly AdapterList are read, and their value must be
        /// an object array of PSObjects. Scalar fields go through Convert, so a null becomes 0 or
        /// an empty string instead of failing. PortInfo elements are cast to string and PortList
        /// elements are unboxed as long.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            // Every result object is scanned, so adapters from all of them pool into
            // adapterObjectsUnfiltered.
            foreach (PSObject res in output)
            {
                WriteDebug(res.ToString());
                foreach (PSPropertyInfo prop in res.Properties)
                {
                    WriteDebug("Getting properties");
                    // Equals on the name is ordinal and case-sensitive. Properties with any other
                    // name are skipped without error.
                    if (prop.Name.Equals("AdapterList"))
                    {
                        WriteDebug("Found AdapterList");
                        // The value is cast to object[], so it must be an array. Each element is
                        // used as a PSObject and its properties are read by name.
                        foreach (PSObject adapter in (object[])prop.Value)
                        {
                            WriteDebug(adapter.ToString());
                            // Convert.ToUInt32 and Convert.ToUInt64 accept other numeric types and
                            // numeric text, so the deserialized type need not match exactly.
                            // AdapterType is converted to uint and then cast to the enum without
                            // checking that a member is defined.
                            QuavatraMiviBexAdapter adaptr = new QuavatraMiviBexAdapter
                            {
                                HostHandle = Convert.ToUInt32(adapter.Properties["HostHandle"].Value),
                                AdapterHandle = Convert.ToUInt64(adapter.Properties["AdapterHandle"].Value),
                                HBADescription = Convert.ToString(adapter.Properties["HBADescription"].Value),
                                HBAAlias = Convert.ToString(adapter.Properties["HBAAlias"].Value),
                                SerialNumber = Convert.ToString(adapter.Properties["SerialNumber"].Value),
                                Manufacturer = Convert.ToString(adapter.Properties["Manufacturer"].Value),
                                DeviceISPID = Convert.ToString(adapter.Properties["DeviceISPID"].Value),
                                AdapterType = (EnumAdapterType)(Convert.ToUInt32(adapter.Properties["AdapterType"].Value)),
                                PCIBusID = Convert.ToUInt32(adapter.Properties["PCIBusID"].Value),
                                AdapterModel = Convert.ToString(adapter.Properties["AdapterModel"].Value),
                                ChipRevision = Convert.ToString(adapter.Properties["ChipRevision"].Value),
                                SubSystemID = Convert.ToString(adapter.Properties["SubSystemID"].Value),
                                VendorID = Convert.ToString(adapter.Properties["VendorID"].Value),
                                DeviceID = Convert.ToString(adapter.Properties["DeviceID"].Value),
                                SubVendorID = Convert.ToString(adapter.Properties["SubVendorID"].Value),
                                PhysicalPortCount = Convert.ToUInt32(adapter.Properties["PhysicalPortCount"].Value),
                                FCodeVersion = Convert.ToString(adapter.Properties["FCodeVersion"].Value),
                                FlashBIOSVersion = Convert.ToString(adapter.Properties["FlashBIOSVersion"].Value),
                                EFIVersion = Convert.ToString(adapter.Properties["EFIVersion"].Value),
                                FlashFirmwareVersion = Convert.ToString(adapter.Properties["FlashFirmwareVersion"].Value),
                                ActiveFirmwareVersion = Convert.ToString(adapter.Properties["ActiveFirmwareVersion"].Value),
                                FlashMultiBootVersion = Convert.ToString(adapter.Properties["FlashMultiBootVersion"].Value),
                                DriverVersion = Convert.ToString(adapter.Properties["DriverVersion"].Value),
                                MPIFirmwareVersion = Convert.ToString(adapter.Properties["MPIFirmwareVersion"].Value),
                                MPISoftROMVersion = Convert.ToString(adapter.Properties["MPISoftROMVersion"].Value),
                                PEPFirmwareVersion = Convert.ToString(adapter.Properties["PEPFirmwareVersion"].Value),
                                PEPSoftROMVersion = Convert.ToString(adapter.Properties["PEPSoftROMVersion"].Value),
                                PEPBrdCfgVersion = Convert.ToString(adapter.Properties["PEPBrdCfgVersion"].Value),
                                PreLoadFirmwareVersion = Convert.ToString(adapter.Properties["PreLoadFirmwareVersion"].Value),
                                FCBrdCfgVersion = Convert.ToString(adapter.Properties["FCBrdCfgVersion"].Value),
                                PCIeSerdesVersion = Convert.ToString(adapter.Properties["PCIeSerdesVersion"].Value),
                                FlashImageVersion = Convert.ToString(adapter.Properties["FlashImageVersion"].Value),
                                FamilyFirmwareVersion = Convert.ToString(adapter.Properties["FamilyFirmwareVersion"].Value),
                                CrbinitVersion = Convert.ToString(adapter.Properties["CrbinitVersion"].Value),
                                PegtuneVersion = Convert.ToString(adapter.Properties["PegtuneVersion"].Value),
                                FirmwareUpdateLockdown = Convert.ToString(adapter.Properties["FirmwareUpdateLockdown"].Value),
                                PSComputerName = Convert.ToString(ComputerName)
                            };
                            WriteDebug(" Creating list for Port String ");
                            // Collects PortInfo as text first, because the adapter's array can
                            // only be assigned once the values are read.
                            List<string> tempPortInfoStrs = new List<string>();
                            // Each PortInfo element is cast to string as the loop variable, and
                            // Convert.ToString on it then returns the same text.
                            foreach (string prop1 in (object[])adapter.Properties["PortInfo"].Value)
                            {
                                tempPortInfoStrs.Add(Convert.ToString(prop1));
                            }
                            WriteDebug(" Created list for Port String ");
                            WriteDebug(" Creating list for Port List Int64 ");
                            List<string> tempPortListStrs = new List<string>();

                            // The loop variable is long, so each PortList element must be a boxed
                            // Int64. The number is then stored as decimal text; for example, 4660
                            // becomes "4660".
                            foreach (long prop1 in (object[])adapter.Properties["PortList"].Value)
                            {
                                tempPortListStrs.Add(Convert.ToString(prop1));
                            }

                            WriteDebug(" Created list for Adapetr List Int64 ");
                            WriteDebug("Copying array");
                            // The port arrays are assigned after the initializer because they
                            // depend on the loops above. Both are new arrays built for this
                            // adapter.
                            adaptr.PortInfo = tempPortInfoStrs.ToArray();
                            adaptr.PortList = tempPortListStrs.ToArray();
                            WriteDebug("Copied array");
                            // Appended to the working list that filterAdapterObjectsOnSelections
                            // reads once every address has been processed.
                            adapterObjectsUnfiltered.Add(adaptr);
                            WriteDebug(adapterObjectsUnfiltered.ToString());
                        } // foreach loop
                    }
                }
            }
        }

        /// <summary>
        /// Enumerates MiviBexFC_Adapter instances in the root\qlgcfc namespace on the local machine
        /// through a session it creates and then closes. Unlike the other paths it uses direct
        /// casts, so each property must already hold the exact type: uint, ulong, string or
        /// string[]. A mismatched type throws InvalidCastException, and a null numeric value throws
        /// NullReferenceException; ProcessRecord catches neither. PSComputerName is not set here.
        /// </summary>
        private void ExecuteLocalCimsession()
        {
            // Creates a session to localhost with default options. This method owns it and closes
            // it below.
            CimSession localhost = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            // Uses the same namespace and class name as the remote path, so both CIM paths read
            // the same properties.
            IEnumerable<CimInstance> enumeratedInstances = localhost.EnumerateInstances("root\\qlgcfc", "MiviBexFC_Adapter");
            // A CimException raised while the instances are being read reaches the catch in
            // ProcessRecord.
            foreach (CimInstance cimInstance in enumeratedInstances)
            {
                QuavatraMiviBexAdapter adaptr = new QuavatraMiviBexAdapter
                {
                    HostHandle = (uint)cimInstance.CimInstanceProperties["HostHandle"].Value,
                    AdapterHandle = (ulong)cimInstance.CimInstanceProperties["AdapterHandle"].Value,
                    HBADescription = (string)cimInstance.CimInstanceProperties["HBADescription"].Value,
                    HBAAlias = (string)cimInstance.CimInstanceProperties["HBAAlias"].Value,
                    PortInfo = (string[])cimInstance.CimInstanceProperties["PortInfo"].Value,
                    PortList = (string[])cimInstance.CimInstanceProperties["PortList"].Value,
                    SerialNumber = (string)cimInstance.CimInstanceProperties["SerialNumber"].Value,
                    Manufacturer = (string)cimInstance.CimInstanceProperties["Manufacturer"].Value,
                    DeviceISPID = (string)cimInstance.CimInstanceProperties["DeviceISPID"].Value,
                    AdapterType = (EnumAdapterType)(uint)cimInstance.CimInstanceProperties["AdapterType"].Value,
                    PCIBusID = (uint)cimInstance.CimInstanceProperties["PCIBusID"].Value,
                    AdapterModel = (string)cimInstance.CimInstanceProperties["AdapterModel"].Value,
                    ChipRevision = (string)cimInstance.CimInstanceProperties["ChipRevision"].Value,
                    SubSystemID = (string)cimInstance.CimInstanceProperties["SubSystemID"].Value,
                    VendorID = (string)cimInstance.CimInstanceProperties["VendorID"].Value,
                    DeviceID = (string)cimInstance.CimInstanceProperties["DeviceID"].Value,
                    SubVendorID = (string)cimInstance.CimInstanceProperties["SubVendorID"].Value,
                    PhysicalPortCount = (uint)cimInstance.CimInstanceProperties["PhysicalPortCount"].Value,
                    FCodeVersion = (string)cimInstance.CimInstanceProperties["FCodeVersion"].Value,
                    FlashBIOSVersion = (string)cimInstance.CimInstanceProperties["FlashBIOSVersion"].Value,
                    EFIVersion = (string)cimInstance.CimInstanceProperties["EFIVersion"].Value,
                    FlashFirmwareVersion = (string)cimInstance.CimInstanceProperties["FlashFirmwareVersion"].Value,
                    ActiveFirmwareVersion = (string)cimInstance.CimInstanceProperties["ActiveFirmwareVersion"].Value,
                    FlashMultiBootVersion = (string)cimInstance.CimInstanceProperties["FlashMultiBootVersion"].Value,
                    DriverVersion = (string)cimInstance.CimInstanceProperties["DriverVersion"].Value,
                    MPIFirmwareVersion = (string)cimInstance.CimInstanceProperties["MPIFirmwareVersion"].Value,
                    MPISoftROMVersion = (string)cimInstance.CimInstanceProperties["MPISoftROMVersion"].Value,
                    PEPFirmwareVersion = (string)cimInstance.CimInstanceProperties["PEPFirmwareVersion"].Value,
                    PEPSoftROMVersion = (string)cimInstance.CimInstanceProperties["PEPSoftROMVersion"].Value,
                    PEPBrdCfgVersion = (string)cimInstance.CimInstanceProperties["PEPBrdCfgVersion"].Value,
                    PreLoadFirmwareVersion = (string)cimInstance.CimInstanceProperties["PreLoadFirmwareVersion"].Value,
                    FCBrdCfgVersion = (string)cimInstance.CimInstanceProperties["FCBrdCfgVersion"].Value,
                    PCIeSerdesVersion = (string)cimInstance.CimInstanceProperties["PCIeSerdesVersion"].Value,
                    FlashImageVersion = (string)cimInstance.CimInstanceProperties["FlashImageVersion"].Value,
                    FamilyFirmwareVersion = (string)cimInstance.CimInstanceProperties["FamilyFirmwareVersion"].Value,
                    CrbinitVersion = (string)cimInstance.CimInstanceProperties["CrbinitVersion"].Value,
                    PegtuneVersion = (string)cimInstance.CimInstanceProperties["PegtuneVersion"].Value,
                    FirmwareUpdateLockdown = (string)cimInstance.CimInstanceProperties["FirmwareUpdateLockdown"].Value,
                };
                // Local adapters are appended in enumeration order. Filtering and output happen
                // later in ProcessRecord.
                adapterObjectsUnfiltered.Add(adaptr);
                WriteVerbose(adapterObjectsUnfiltered.ToString());
            }
            WriteVerbose("Done enumeration");
            // Close and then Dispose release the session after every instance has been read.
            localhost.Close();
            localhost.Dispose();
            WriteVerbose("Done closing sessions");
        }
        /// <summary>
        /// Queries the same class and namespace through every session the caller bound and pools
        /// all the results. Values go through Convert, so nulls become 0 or empty strings.
        /// PSComputerName records each session's computer name, so adapters from different sessions
        /// can be told apart. PortInfo and PortList accept either an array or a single value.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            // Sessions are used as given and are not closed or disposed here.
            foreach (CimSession cimsession in this.CimSession)
            {
                // Runs one enumeration per session. Adapters from all sessions land in the same
                // working list before filtering.
                IEnumerable<CimInstance> enumeratedInstances = cimsession.EnumerateInstances("root\\qlgcfc", "MiviBexFC_Adapter");
                foreach (CimInstance cimInstance in enumeratedInstances)
                {
                    QuavatraMiviBexAdapter adaptr = new QuavatraMiviBexAdapter
                    {
                        HostHandle = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value),
                        AdapterHandle = Convert.ToUInt64(cimInstance.CimInstanceProperties["AdapterHandle"].Value),
                        HBADescription = Convert.ToString(cimInstance.CimInstanceProperties["HBADescription"].Value),
                        HBAAlias = Convert.ToString(cimInstance.CimInstanceProperties["HBAAlias"].Value),
                        SerialNumber = Convert.ToString(cimInstance.CimInstanceProperties["SerialNumber"].Value),
                        Manufacturer = Convert.ToString(cimInstance.CimInstanceProperties["Manufacturer"].Value),
                        DeviceISPID = Convert.ToString(cimInstance.CimInstanceProperties["DeviceISPID"].Value),
                        AdapterType = (EnumAdapterType)(Convert.ToUInt32(cimInstance.CimInstanceProperties["AdapterType"].Value)),
                        PCIBusID = Convert.ToUInt32(cimInstance.CimInstanceProperties["PCIBusID"].Value),
                        AdapterModel = Convert.ToString(cimInstance.CimInstanceProperties["AdapterModel"].Value),
                        ChipRevision = Convert.ToString(cimInstance.CimInstanceProperties["ChipRevision"].Value),
                        SubSystemID = Convert.ToString(cimInstance.CimInstanceProperties["SubSystemID"].Value),
                        VendorID = Convert.ToString(cimInstance.CimInstanceProperties["VendorID"].Value),
                        DeviceID = Convert.ToString(cimInstance.CimInstanceProperties["DeviceID"].Value),
                        SubVendorID = Convert.ToString(cimInstance.CimInstanceProperties["SubVendorID"].Value),
                        PhysicalPortCount = Convert.ToUInt32(cimInstance.CimInstanceProperties["PhysicalPortCount"].Value),
                        FCodeVersion = Convert.ToString(cimInstance.CimInstanceProperties["FCodeVersion"].Value),
                        FlashBIOSVersion = Convert.ToString(cimInstance.CimInstanceProperties["FlashBIOSVersion"].Value),
                        EFIVersion = Convert.ToString(cimInstance.CimInstanceProperties["EFIVersion"].Value),
                        FlashFirmwareVersion = Convert.ToString(cimInstance.CimInstanceProperties["FlashFirmwareVersion"].Value),
                        ActiveFirmwareVersion = Convert.ToString(cimInstance.CimInstanceProperties["ActiveFirmwareVersion"].Value),
                        FlashMultiBootVersion = Convert.ToString(cimInstance.CimInstanceProperties["FlashMultiBootVersion"].Value),
                        DriverVersion = Convert.ToString(cimInstance.CimInstanceProperties["DriverVersion"].Value),
                        MPIFirmwareVersion = Convert.ToString(cimInstance.CimInstanceProperties["MPIFirmwareVersion"].Value),
                        MPISoftROMVersion = Convert.ToString(cimInstance.CimInstanceProperties["MPISoftROMVersion"].Value),
                        PEPFirmwareVersion = Convert.ToString(cimInstance.CimInstanceProperties["PEPFirmwareVersion"].Value),
                        PEPSoftROMVersion = Convert.ToString(cimInstance.CimInstanceProperties["PEPSoftROMVersion"].Value),
                        PEPBrdCfgVersion = Convert.ToString(cimInstance.CimInstanceProperties["PEPBrdCfgVersion"].Value),
                        PreLoadFirmwareVersion = Convert.ToString(cimInstance.CimInstanceProperties["PreLoadFirmwareVersion"].Value),
                        FCBrdCfgVersion = Convert.ToString(cimInstance.CimInstanceProperties["FCBrdCfgVersion"].Value),
                        PCIeSerdesVersion = Convert.ToString(cimInstance.CimInstanceProperties["PCIeSerdesVersion"].Value),
                        FlashImageVersion = Convert.ToString(cimInstance.CimInstanceProperties["FlashImageVersion"].Value),
                        FamilyFirmwareVersion = Convert.ToString(cimInstance.CimInstanceProperties["FamilyFirmwareVersion"].Value),
                        CrbinitVersion = Convert.ToString(cimInstance.CimInstanceProperties["CrbinitVersion"].Value),
                        PegtuneVersion = Convert.ToString(cimInstance.CimInstanceProperties["PegtuneVersion"].Value),
                        FirmwareUpdateLockdown = Convert.ToString(cimInstance.CimInstanceProperties["FirmwareUpdateLockdown"].Value),
                        PSComputerName = Convert.ToString(cimInstance.GetCimSessionComputerName())
                    };

                    // PortInfo may arrive as an array or a scalar. A scalar is wrapped as a single
                    // entry; for example, a value "A" becomes ["A"].
                    Boolean isArray1 = cimInstance.CimInstanceProperties["PortInfo"].Value.GetType().IsArray;
                    WriteDebug(" Creating list for Port String ");
                    List<string> tempPortInfoStrs = new List<string>();
                    if (isArray1)
                    {
                        // The array branch casts to string[], so the array must be a string array.
                        foreach (string prop1 in (string[])cimInstance.CimInstanceProperties["PortInfo"].Value)
                        {
                            tempPortInfoStrs.Add(Convert.ToString(prop1));
                        }
                        WriteDebug(" Created list for Port String ");
                    }
                    else
                    {
                        // Convert.ToString on the scalar gives its text form, which becomes the
                        // only PortInfo entry.
                        tempPortInfoStrs.Add(Convert.ToString(cimInstance.CimInstanceProperties["PortInfo"].Value));
                    }


                    // PortList gets the same scalar-or-array handling. Here the array must be
                    // string[], unlike the REST path, which expects boxed longs.
                    Boolean isArray2 = cimInstance.CimInstanceProperties["PortList"].Value.GetType().IsArray;
                    WriteDebug(" Creating list for Port List UInt64 ");
                    List<string> tempPortListStrs = new List<string>();
                    if (isArray2)
                    {
                        // Logs the type of the property object, not the type of its value.
                        WriteDebug(cimInstance.CimInstanceProperties["PortList"].GetType().ToString());
                        foreach (string prop1 in (string[])cimInstance.CimInstanceProperties["PortList"].Value)
                        {
                            tempPortListStrs.Add(Convert.ToString(prop1));
                        }
                        WriteDebug(" Created list for Adapetr List UInt64 ");
                    }
                    else
                    {
                        // A scalar PortList value becomes a one-element array of its text form.
                        tempPortListStrs.Add(Convert.ToString(cimInstance.CimInstanceProperties["PortList"].Value));
                    }
                    WriteDebug("Copying array");
                    // Both port arrays are assigned last, after the initializer has set the scalar
                    // fields.
                    adaptr.PortInfo = tempPortInfoStrs.ToArray();
                    adaptr.PortList = tempPortListStrs.ToArray();
                    WriteDebug("Copied array");
                    // Appended to the shared working list. filterAdapterObjectsOnSelections reads
                    // it after every session has been enumerated.
                    adapterObjectsUnfiltered.Add(adaptr);
                    WriteVerbose(adapterObjectsUnfiltered.ToString());
                } // foreach loop
                
            }// foreach loop
        }

        /// <summary>
        /// <para type="description">
        /// Processing each request.
        /// </para>
        /// </summary>
        protected override void ProcessRecord()
        {
            // Runs once per pipeline input object, or once when nothing is piped. Each pass
            // collects, filters and writes its own adapters.
            try
            {
                // A new list for each record, so adapters collected for one piped input never
                // carry over into the next.
                adapterObjectsUnfiltered = new List<QuavatraMiviBexAdapter>();
                // Source precedence: bound CimSession first, then ComputerName over REST, then the
                // local machine.
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // Without a credential no REST call is made. The terminating error names
                        // Credential and stops the record.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            var target = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter",
                                             "Credential",
                                             this);
                            ThrowTerminatingError(target);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        // Addresses are handled one after another. If a later address is invalid,
                        // adapters from earlier addresses are already collected, but the
                        // terminating error stops the record before any are written.
                        foreach (string ipaddress in ComputerName)
                        {
                            // Validation happens per address, just before that address's REST
                            // call.
                            if (!Utils.ValidateIPAddress(ipaddress))
                            {
                                var target = Utils.TerminateExceptionInvalidArgument("MiviBexFC_ManagedLocalHost",
                                                 "ComputerName",
                                                 this);
                                ThrowTerminatingError(target);
                            }
                            // Passes the address, the credential and the fixed strings "fcadapter"
                            // and "Get". A null result adds nothing for that address.
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(ipaddress,
                                                          credential,
                                                          "fcadapter",
                                                          null,
                                                          "Get");
                            WriteDebug("After REST");
                            if (output != null)
                            {
                                // The address is passed along so that each adapter records its
                                // origin in PSComputerName.
                                ParseRESTOutput(output, ipaddress);
                            }
                        } // for each loop computername
                    } // computername not null
                    else
                    {
                        // With no session and no address, the local machine's adapters are read.
                        ExecuteLocalCimsession();
                    }// computername is null
                }// cimsession null
                else
                {
                    // Remote sessions take precedence, and ComputerName is not consulted on this
                    // path.
                    ExecuteRemoteCimsession();
                } // else of cim session = null

                // Runs after all sources have appended, so the filters apply to the pooled
                // adapters from every session or address in this record.
                filterAdapterObjectsOnSelections();

                WriteVerbose("Before Printing");
                WriteVerbose("adapter objects Count = " + adapterObjects.Count);
                // Each adapter is written as its own pipeline object. adapterObjects is then
                // cleared so the next record starts empty.
                if (adapterObjects.Count > 0)
                {
                    foreach (QuavatraMiviBexAdapter adpter in this.adapterObjects)
                    {
                        WriteVerbose("adapterObjects printing ");
                        WriteObject(adpter);
                    }
                    adapterObjects.Clear();
                }
                
                WriteVerbose("After Printing");
            }
            catch (CimException e)
            {
                // CIM failures become a non-terminating error with ErrorCategory.NotSpecified and
                // no target object. Adapters collected before the failure are not written, and
                // later pipeline records are still processed.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, null));
            }
        }
    }
}
