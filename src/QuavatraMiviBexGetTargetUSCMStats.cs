/*
 * Plain result holders, each filled with one target's statistics and written to the pipeline.
 * Every counter is kept as a string, and only ReturnValue is numeric. The first type also records
 * the computer it came from. The Local type has no PSComputerName and is filled only when the
 * local session is used.
 */
namespace GarsaRel {
    using System;

    /// <summary>
    /// Filled by both the REST route and the remote CIM route, with PSComputerName set to the
    /// address or the session's computer.
    /// </summary>
    public class QuavatraMiviBexGetTargetUSCMStats {
        public string Message;
        public string NodeName;
        public string PortName;
        public string PortID;
        public string TimeStamp;
        public string ClearedCongestionCount;
        public string ThrottledUpCount;
        public string ThrottledDownCount;
        public string BottomOutCount;
        public string ReturnedBusyCount;
        public string LinkFailureCount;
        public string LinkUnknownEvent;
        public string LossOfSyncCount;
        public string LossOfSignalCount;
        public string LinkDeviceSpecificEvent;
        public string PrimitiveSeqProtocolErrorCount;
        public string InvalidTransmissionWordCount;
        public string InvalidCRCCount;
        public string LinkUncorrectableFECCount;
        public string CongestionClearCount;
        public string CongestionLostCreditCount;
        public string CongestionCreditStallCount;
        public string CongestionOversubscriptionCount;
        public string CongestionDeviceSpecificCount;
        public string PUNCount;
        public string ResultMessage;
        /// <summary>
        /// On the CIM routes this is the method's return value. On REST it is the ReturnCode
        /// reinterpreted as unsigned.
        /// </summary>
        public UInt32 ReturnValue;
        public string PSComputerName;
    }

    /// <summary>
    /// Same fields minus PSComputerName, since local results always come from localhost.
    /// </summary>
    public class QuavatraMiviBexGetTargetUSCMStatsLocal {
        public string Message;
        public string NodeName;
        public string PortName;
        public string PortID;
        public string TimeStamp;
        public string ClearedCongestionCount;
        public string ThrottledUpCount;
        public string ThrottledDownCount;
        public string BottomOutCount;
        public string ReturnedBusyCount;
        public string LinkFailureCount;
        public string LinkUnknownEvent;
        public string LossOfSyncCount;
        public string LossOfSignalCount;
        public string LinkDeviceSpecificEvent;
        public string PrimitiveSeqProtocolErrorCount;
        public string InvalidTransmissionWordCount;
        public string InvalidCRCCount;
        public string LinkUncorrectableFECCount;
        public string CongestionClearCount;
        public string CongestionLostCreditCount;
        public string CongestionCreditStallCount;
        public string CongestionOversubscriptionCount;
        public string CongestionDeviceSpecificCount;
        public string PUNCount;
        public string ResultMessage;
        public UInt32 ReturnValue;
    }
}
