/*
 * Holds descriptive data for one adapter as plain settable properties: its identifying handles,
 * PCI identifiers, port count, many firmware, boot and driver version strings, port details and
 * the source computer name. No logic or validation is applied to any value, so every field keeps
 * whatever a caller assigns, including null.
 */
using System;

namespace GarsaRel
{
    public class QuavatraMiviBexAdapter
    {
        /// <summary>
        /// HostHandle and AdapterHandle have the same UInt32/UInt64 types as the handle pair that
        /// the flash-information cmdlet uses to pick a CIM instance.
        /// </summary>
        public UInt32 HostHandle { get; set; }
        public UInt64 AdapterHandle { get; set; }
        public string HBADescription { get; set; }
        public string HBAAlias { get; set; }
        public String SerialNumber { get; set; }
        public string Manufacturer { get; set; }
        public String DeviceISPID { get; set; }
        public EnumAdapterType AdapterType { get; set; }
        public UInt32 PCIBusID { get; set; }
        public String AdapterModel { get; set; }
        public string ChipRevision { get; set; }
        public string SubSystemID { get; set; }
        public string VendorID { get; set; }
        public string DeviceID { get; set; }
        public string SubVendorID { get; set; }
        public UInt32 PhysicalPortCount { get; set; }

        public string FCodeVersion { get; set; }
        public string FlashBIOSVersion { get; set; }
        public string EFIVersion { get; set; }
        public string FlashFirmwareVersion { get; set; }
        public string ActiveFirmwareVersion { get; set; }
        public string FlashMultiBootVersion { get; set; }

        public string DriverVersion { get; set; }
        public string MPIFirmwareVersion { get; set; }
        public string MPISoftROMVersion { get; set; }

        public string PEPFirmwareVersion { get; set; }
        public string PEPSoftROMVersion { get; set; }
        public string PEPBrdCfgVersion { get; set; }
        public string PreLoadFirmwareVersion { get; set; }
        public string FCBrdCfgVersion { get; set; }

        public string PCIeSerdesVersion { get; set; }
        public string FlashImageVersion { get; set; }

        public string FamilyFirmwareVersion { get; set; }
        public string CrbinitVersion { get; set; }
        public string PegtuneVersion { get; set; }

        public string FirmwareUpdateLockdown { get; set; }
        /// <summary>
        /// PortInfo and PortList are separate arrays; nothing here ties their lengths together, and
        /// either one may be null.
        /// </summary>
        public string[] PortInfo { get; set; }
        public string[] PortList { get; set; }
        /// <summary>
        /// Shares its name with the flash-information result's PSComputerName, which records the
        /// machine a result was read from.
        /// </summary>
        public String PSComputerName { get; set; }
    }
}
