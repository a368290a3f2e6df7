/*
 * Holds one storage unit's handles, identifiers and descriptive text as plain settable properties,
 * with no validation, so any value, including null for the strings, can be assigned.
 */
using System;
using System.Management.Automation;

namespace GarsaRel
{
    public class QuavatraMiviBexLUN
    {
        public uint HostHandle { get; set; }
        /// <summary>
        /// This is the only 64-bit handle, while the other three are uint, so copying it into a
        /// 32-bit field needs an explicit cast that can lose the high bits.
        /// </summary>
        public ulong PortHandle { get; set; }
        public uint TargetHandle { get; set; }
        public uint LunHandle { get; set; }
        public String LunID { get; set; }
        public String NSID { get; set; }
        public String LunVendorID { get; set; }
        public String LunProductID { get; set; }
        public String LunRevision { get; set; }
        public String WWULN { get; set; }
        public String LunOSSDeviceName { get; set; }
        /// <summary>
        /// Size is stored as text, so callers must parse it before doing any arithmetic or numeric
        /// comparison.
        /// </summary>
        public String Size { get; set; }
        public String DeviceType { get; set; }
        public String PSComputerName { get; set; }
    }
}
