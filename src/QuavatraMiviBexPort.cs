/*
 * Holds one port's reported properties as a plain data object, with a public field for the
 * computer name and settable properties for handles, PCI location, identities, speeds, firmware
 * versions, lockdown and congestion state, and string lists. It has no behavior of its own, so
 * each value is whatever a caller assigns. Unset strings and arrays stay null, numbers stay zero
 * and the flag stays false.
 */
using System.Diagnostics.CodeAnalysis;

namespace GarsaRel
{

    #region Output
    /// <summary>
    /// QuavatraMivibexPort Class
    /// </summary>
    public class QuavatraMiviBexPort
    {
        /// <summary>
        /// Unlike every other member, this is a public field rather than an auto-property, which
        /// matters to any code that reflects over properties only.
        /// </summary>
        public string PSComputerName;
        /// <summary>
        /// HostHandle is a uint and PhyPortHandle a ulong, the same widths as the diagnostic
        /// cmdlet's UInt32 and UInt64 parameters, which bind by property name, so an object of this
        /// type can be piped straight into that cmdlet.
        /// </summary>
        public uint HostHandle { get; set; }
        public ulong PhyPortHandle { get; set; }
        public ushort HBAPortNumber { get; set; }
        public string HBADescription { get; set; }
        public string HBAAlias { get; set; }
        public string PortAlias { get; set; }
        public uint PhyPortNumber { get; set; }
        public uint PCIBusNumber { get; set; }
        public uint PCIDeviceNumber { get; set; }
        public uint PCIFunctionNumber { get; set; }
        public uint DeviceNumber { get; set; }

        public EnumPortType PortType { get; set; }
        public string NodeName { get; set; }
        public string PortName { get; set; }
        public string PortID { get; set; }
        public string HBAStatus { get; set; }
        public string HBATemperature { get; set; }
        public string ActualDataRate { get; set; }
        public string SupportedSpeed { get; set; }
        public string PrincipalFabricWWN { get; set; }
        public string AdjacentFabricWWN { get; set; }

        public string ChipModelName { get; set; }
        public string ChipRevision { get; set; }
        public string SerialNumber { get; set; }
        public string DriverVersion { get; set; }
        public string BIOSVersion { get; set; }

        public string RunningFirmwareVersion { get; set; }
        public string RunningMPIFirmwareVersion { get; set; }
        public string RunningPEPFirmwareVersion { get; set; }
        public string FCodeVersion { get; set; }
        public string FlashBIOSVersion { get; set; }
        public string EFIVersion { get; set; }
        public string FlashFirmwareVersion { get; set; }
        public string MPIFirmwareVersion { get; set; }
        public string PEPFirmwareVersion { get; set; }
        public EnumConnectionMode ConnectionMode { get; set; }
        public string PCIDeviceID { get; set; }
        public string VendorID { get; set; }
        public string SubsystemDeviceID { get; set; }
        public string SubsystemVendorID { get; set;}
        public string PCIeMaxBusWidth { get; set; }
        public string PCIeNegotiatedWidth { get; set; }
        public string PCIeMaxBusSpeed { get; set; }
        public string PCIeNegotiatedSpeed { get; set; }
        public string FwPreloadTablesVersion { get; set; }
        /// <summary>
        /// Defaults to false when never assigned, so an unset value reads the same as a port that
        /// does not boot from SAN.
        /// </summary>
        public bool IsBootFromSAN { get; set; }
        public string FECSupport { get; set; }
        public string BBCRSupport { get; set; }
        public string BBCRConfiguredSCN { get; set; }
        public string ConfigLockdown { get; set; }
        public string FirmwareUpdateLockdown { get; set; }
        public string MPILockdown { get; set; }
        public string CongestionCurrentState { get; set; }
        public string SecondsSinceLastEvent { get; set; }
        public string CongestionSeverity { get; set; }
        public string FabricConnectionFlags { get; set; }
        /// <summary>
        /// The three arrays start as null, not empty, so readers must check for null before
        /// iterating.
        /// </summary>
        public string[] ValidFWImage { get; set; }
        public string HostID { get; set; }
        public string HostNQN { get; set; }
        public string[] TargetInfo { get; set; }
        public string[] TargetList { get; set; } 

    }
    #endregion
}
