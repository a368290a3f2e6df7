/*
 * Declares two plain data holders for port link-status results, with public fields only and no
 * methods or checks. Both hold arrays of link state, loop and port identifiers, node and port
 * names, device types and error counters, plus a summary status, message and return value.
 */
using System;

namespace GarsaRel
{
    /// <summary>
    /// Nothing here ties the array lengths together, and every field starts as null until a caller
    /// fills it.
    /// </summary>
    public class QuavatraMiviBexPortLinkStatus
    {
        public int[] iLinkStatus;
        public string[] acLinkStatusMessage;
        public UInt32[] iLoopID;
        public string[] acPortID;
        public string[] acNodeWWN;
        public string[] acPortWWN;
        public string[] acDevType;
        public UInt32[] lControllerErrorCount;
        public UInt32[] lDeviceErrorCount;
        public UInt32[] lIOCount;
        public UInt32[] lMegabyteCount;
        public UInt32[] lLipResetCount;
        public UInt32[] lInterruptCount;
        public UInt32[] lLinkFailureCount;
        public UInt32[] lLossOfSyncCount;
        public UInt32[] lLossOfSignalCount;
        public UInt32[] lPrimitiveSeqProtocolErrorCount;
        public UInt32[] lInvalidTranmissionWordCount;
        public UInt32[] lInvalidCRCCount;
        public int[] iStatus;
        public string[] acStatus;
        public string[] acReservedStatus;
        public string LinkStatus;
        public string ResultMessage;
        public UInt32 ReturnValue;
        /// <summary>
        /// The only field absent from the Local variant; it names the remote computer that produced
        /// the result.
        /// </summary>
        public string PSComputerName;
    }
    /// <summary>
    /// Same fields as above without PSComputerName, for results that carry no computer name.
    /// </summary>
    public class QuavatraMiviBexPortLinkStatusLocal
    {
        public int[] iLinkStatus;
        public string[] acLinkStatusMessage;
        public UInt32[] iLoopID;
        public string[] acPortID;
        public string[] acNodeWWN;
        public string[] acPortWWN;
        public string[] acDevType;
        public UInt32[] lControllerErrorCount;
        public UInt32[] lDeviceErrorCount;
        public UInt32[] lIOCount;
        public UInt32[] lMegabyteCount;
        public UInt32[] lLipResetCount;
        public UInt32[] lInterruptCount;
        public UInt32[] lLinkFailureCount;
        public UInt32[] lLossOfSyncCount;
        public UInt32[] lLossOfSignalCount;
        public UInt32[] lPrimitiveSeqProtocolErrorCount;
        public UInt32[] lInvalidTranmissionWordCount;
        public UInt32[] lInvalidCRCCount;
        public int[] iStatus;
        public string[] acStatus;
        public string[] acReservedStatus;
        public string LinkStatus;
        public string ResultMessage;
        public UInt32 ReturnValue;
    }
}
