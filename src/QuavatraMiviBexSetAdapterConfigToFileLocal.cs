/*
 * Result of one update on the local host, with no computer name.
 */
using System;
using System.Management.Automation;

    namespace GarsaRel
{
    public class QuavatraMiviBexSetAdapterConfigToFileLocal
    {
        public String ResultMessage { get; set; }
        public UInt32 ReturnValue { get; set; }
    }
}
