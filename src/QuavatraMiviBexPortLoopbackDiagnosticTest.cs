/*
 * Plain result holders for a single loopback test, filled field by field by the cmdlet and written
 * to the pipeline, where their public fields become output properties.
 */
using System;
using System.Management.Automation;


namespace GarsaRel
{
	//It is used to return multiple data members for single method call
    public class QuavatraMiviBexPortLoopbackDiagnosticTest
    {
        public EnumLoopbackTestStatus iLoopbackTestStatus;
        public Int32 lCRCError;
        public Int32 lDisparityError;
        public Int32 lFrameLengthError;
        public String ResultMessage;
        public UInt32 ReturnValue;
        public String PSComputerName;
    }

    /// <summary>
    /// Same fields minus PSComputerName; only the localhost path emits this type.
    /// </summary>
    public class QuavatraMiviBexPortLoopbackDiagnosticTestLocal
    {
        public EnumLoopbackTestStatus iLoopbackTestStatus;
        public Int32 lCRCError;
        public Int32 lDisparityError;
        public Int32 lFrameLengthError;
        public String ResultMessage;
        public UInt32 ReturnValue;
    }
}
