/*
 * Result types written by Reset-MRVLFCFECCounters. Each holds the provider's return value and
 * message; remote and REST results also name their target in PSComputerName, which the Local type
 * for localhost lacks.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using System.Runtime.Serialization.Json;
using System.Management.Automation.Provider;


namespace GarsaRel
{
    public class QuavatraMiviBexPortResetFECCounters
    {
        public String ResultMessage;
        public UInt32 ReturnValue;
        public String PSComputerName;
    }
    
    public class QuavatraMiviBexPortResetFECCountersLocal
    {
        public String ResultMessage;
        public UInt32 ReturnValue;
    }
}
