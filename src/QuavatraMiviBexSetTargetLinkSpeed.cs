/*
 * Result types written by the link-speed cmdlet, holding the method's return code and message, and
 * the computer name for remote calls.
 */
using System;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;

using System.Management.Automation.Runspaces;

namespace GarsaRel
{
    public class QuavatraMiviBexSetTargetLinkSpeed
    {
        public string ResultMessage;
        public UInt32 ReturnValue;
        public string PSComputerName;
    }
    /// <summary>
    /// Used only for localhost calls, so it has no computer name.
    /// </summary>
    public class QuavatraMiviBexSetTargetLinkSpeedLocal
    {
        public string ResultMessage;
        public UInt32 ReturnValue;

    }
}
