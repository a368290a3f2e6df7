/*
 * Declares two plain result holders for a port read/write diagnostic. Each holds arrays of test
 * status codes, test messages, error counters and status values, plus one ResultMessage and one
 * ReturnValue.
 */
using System;
using System.Management.Automation;

using Microsoft.Management.Infrastructure;

namespace GarsaRel
{
    public class QuavatraMiviBexPortReadWriteDiagnosticTest
    {
        public UInt32[] iReadWriteBufferTestStatus;
        public string[] acReadWriteBufferTestMessage;
        public UInt32[] lDataMiscompare;
        public UInt32[] lLinkFailure;
        public UInt32[] lSyncLoss;
        public UInt32[] lSignalLoss;
        public UInt32[] lInvalidCRC;
        public int[] iStatus;
        public string ResultMessage;
        public UInt32 ReturnValue;
        public string PSComputerName;
    }

    /// <summary>
    /// Has the same fields as the class above except PSComputerName, like the Local result types
    /// that the beacon cmdlets write for localhost calls.
    /// </summary>
    public class QuavatraMiviBexPortReadWriteDiagnosticTestLocal
    {
        public UInt32[] iReadWriteBufferTestStatus;
        public string[] acReadWriteBufferTestMessage;
        public UInt32[] lDataMiscompare;
        public UInt32[] lLinkFailure;
        public UInt32[] lSyncLoss;
        public UInt32[] lSignalLoss;
        public UInt32[] lInvalidCRC;
        public int[] iStatus;
        public string ResultMessage;
        public UInt32 ReturnValue;
    } 
}
