using System;
namespace GarsaRel
{
    /// <summary>
    /// Holds fields of the same names as the per-port counters, plus link-level error counts; the
    /// cmdlet here fills QuavatraMiviBexPortDriverStatsInternal instead.
    /// </summary>
    class QuavatraMiviBexPortStats
    {
        public uint HostHandle;
        public ulong PhyPortHandle;
        public uint ControllerErrorCount;
        public uint DeviceErrorCount;
        public uint IOCount;
        public uint MegabyteCount;
        public uint LipResetCount;
        public uint InterruptCount;
        public uint LinkFailureCount;
        public uint LossOfSyncCount;
        public uint LossOfSignalCount;
        public uint PrimitiveSeqProtocolErrorCount;
        public uint InvalidTransmissionWordCount;
        public uint InvalidCRCCount;
        public String PSComputerName;
    }
}
