/*
 * Result of one configuration update over CIM or REST, naming the host that answered.
 */
using System;
using System.Management.Automation;

namespace GarsaRel
{
    public class QuavatraMiviBexSetAdapterConfigToFile
    {
        public String ResultMessage { get; set; }
        public UInt32 ReturnValue { get; set; }
        public String PSComputerName { get; set; }
    }
}
