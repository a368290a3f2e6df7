/*
 * Result types written by Get-MRVLFCFECStats: remote and REST results carry PSComputerName, while
 * localhost results use the Local type, which has no such field.
 */
using System;

namespace GarsaRel
{
    public class QuavatraMiviBexPortFECStats
    {
        public string[] StatsNames;
        public string[] StatsValues;
        public string ResultMessage;
        public UInt32 ReturnValue;
        public String PSComputerName;
    }
    
    public class QuavatraMiviBexPortFECStatsLocal
    {
        public string[] StatsNames;
        public string[] StatsValues;
        public string ResultMessage;
        public UInt32 ReturnValue;
    }
}
