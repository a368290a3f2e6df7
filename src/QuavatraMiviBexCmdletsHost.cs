/*
 * A PowerShell cmdlet that collects host records from one of three sources, optionally narrows
 * them by the selection parameters, and writes the survivors to the pipeline. ProcessRecord picks
 * the source: enumeration through caller-supplied CIM sessions when CimSession is bound, one REST
 * call per address when ComputerName is bound, and otherwise a local CIM session. Every source
 * appends QuavatraMiviBexHost objects to hostObjectsUnfiltered, which is recreated at the start of
 * each ProcessRecord, so each pipeline record is handled on its own. filterHostObjectsOnSelections
 * then fills hostObjects, which is written out and cleared. A selection value that matches nothing
 * ends the whole command with a terminating error.
 */
namespace GarsaRel
{
    using Microsoft.Management.Infrastructure;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Management.Automation;
    using System.Linq;

    /// <summary>
    /// CIM is the default parameter set, so when binding cannot tell the sets apart PowerShell
    /// chooses CIM. Parameters declared without a ParameterSetName, such as HostHandle and every
    /// selection parameter, belong to both sets.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "MRVLFCManagedLocalHost", DefaultParameterSetName = "CIM")]
    [OutputType(new Type[] { typeof(QuavatraMiviBexHost) })]

    public class QuavatraMiviBexCmdletsHost : PSCmdlet
    {
        // Backing field for HostHandle. Each element is one handle to keep; every element must
        // match at least one collected host or the command stops.
        uint[] hostHandle;
        // Bound in both parameter sets at position 0. It can come from the pipeline by value or by
        // property name, so each incoming record can bring its own handle list to ProcessRecord.
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public uint[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }
        // When non-null, ProcessRecord enumerates through every session in this array and never
        // looks at ComputerName or Credential.
        CimSession[] cimSession;
        [Parameter(Position = 1, ParameterSetName = "CIM", ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }
        // Used only when CimSession is null. Each entry must pass Utils.ValidateIPAddress before
        // any REST call is made for it, and the entry is then stamped on its hosts as
        // PSComputerName.
        string[] computerName;
        [Parameter(Position = 2, ParameterSetName = "REST", ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }
        // Mandatory only in the REST set, so PowerShell asks for it at binding time when
        // ComputerName is given; ProcessRecord still checks it for null before the first REST call
        // and hands it unchanged to Utils.ExecuteRESTMethod.
        PSCredential credential;
        [Parameter(ParameterSetName = "REST", Position = 3, Mandatory = true)]
        [ValidateNotNull]
        [System.Management.Automation.Credential()]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }
        // First of the selection parameters. Each one left null is skipped; each one bound becomes
        // one filter stage in filterHostObjectsOnSelections, where a host passes if it equals any
        // element of the array.
        bool[] isAdmin;
        [ValidateNotNull]
        [Parameter()]
        public bool[] IsAdmin
        {
            get { return isAdmin; }
            set { isAdmin = value; }
        }
        // Compared with the host's OperatingSystem through Equals, so both sides must be the same
        // enum value for a match.
        EnumOperatingSystem[] operatingSystem;
        [ValidateNotNull]
        [Parameter()]
        public EnumOperatingSystem[] OperatingSystem
        {
            get { return operatingSystem; }
            set { operatingSystem = value; }
        }
        EnumArchitecture[] architecture;
        [ValidateNotNull]
        [Parameter()]
        public EnumArchitecture[] Architecture
        {
            get { return architecture; }
            set { architecture = value; }
        }
        // The numeric selections (MajorVersion, MinorVersion, ProductType) match through Equals on
        // uint values, so 10 matches only a stored 10.
        public uint[] majorVersion;
        [ValidateNotNull]
        [Parameter()]
        public uint[] MajorVersion
        {
            get { return majorVersion; }
            set { majorVersion = value; }
        }
        public uint[] minorVersion;
        [ValidateNotNull]
        [Parameter()]
        public uint[] MinorVersion
        {
            get { return minorVersion; }
            set { minorVersion = value; }
        }
        public uint[] productType;
        [ValidateNotNull]
        [Parameter()]
        public uint[] ProductType
        {
            get { return productType; }
            set { productType = value; }
        }
        // The string selections from here on are matched with String.Equals, which is ordinal and
        // case-sensitive: "10.0" does not match "10.0 " or a differently cased value.
        public string[] osVersion;
        [ValidateNotNull]
        [Parameter()]
        public string[] OsVersion
        {
            get { return osVersion; }
            set { osVersion = value; }
        }

        public string[] buildNumber;
        [ValidateNotNull]
        [Parameter()]
        public string[] BuildNumber
        {
            get { return buildNumber; }
            set { buildNumber = value; }
        }

        public string[] platformId;
        [ValidateNotNull]
        [Parameter()]
        public string[] PlatformId
        {
            get { return platformId; }
            set { platformId = value; }
        }
        public string[] servicePackMajor;
        [ValidateNotNull]
        [Parameter()]
        public string[] ServicePackMajor
        {
            get { return servicePackMajor; }
            set { servicePackMajor = value; }
        }
        public string[] servicePackMinor;
        [ValidateNotNull]
        [Parameter()]
        public string[] ServicePackMinor
        {
            get { return servicePackMinor; }
            set { servicePackMinor = value; }
        }
        public string[] suiteMask;
        [ValidateNotNull]
        [Parameter()]
        public string[] SuiteMask
        {
            get { return suiteMask; }
            set { suiteMask = value; }
        }
        public string[] providerVersion;
        [ValidateNotNull]
        [Parameter()]
        public string[] ProviderVersion
        {
            get { return providerVersion; }
            set { providerVersion = value; }
        }

        public string[] hostName;
        [ValidateNotNull]
        [Parameter()]
        public string[] HostName
        {
            get { return hostName; }
            set { hostName = value; }
        }
        public string[] hostVersion;
        [ValidateNotNull]
        [Parameter()]
        public string[] HostVersion
        {
            get { return hostVersion; }
            set { hostVersion = value; }
        }
        public string[] agentVersion;
        [ValidateNotNull]
        [Parameter()]
        public string[] AgentVersion
        {
            get { return agentVersion; }
            set { agentVersion = value; }
        }
        // Holds every host collected for the current record. Each filter stage replaces it with a
        // copy of that stage's result, so the next stage sees only the hosts that have survived so
        // far.
        private List<QuavatraMiviBexHost> hostObjectsUnfiltered;
        // Output list built by filterHostObjectsOnSelections and read by ProcessRecord; it is null
        // until the first filter pass and is cleared after writing.
        private List<QuavatraMiviBexHost> hostObjects = null;
        AppDomain domain = null;
        /// <summary>
        /// Initializes this instance.
        /// </summary>
        protected override void BeginProcessing()
        {
        }
        protected override void EndProcessing()
        {
            // Forces a collection once per command invocation rather than per
            // record.
            GC.Collect();
        }

        /// <summary>
        /// Filters the host objects on selections.
        /// </summary>
        private void filterHostObjectsOnSelections()
        {
            // Filtering is needed as soon as any one of the seventeen selection fields is
            // non-null; an empty array still counts as bound here.
            bool filterRequired = false;
            if ((hostHandle != null) || (isAdmin != null) || (operatingSystem != null) || (architecture != null) || (majorVersion != null) || (minorVersion != null) || (productType != null) || (osVersion != null) || (buildNumber != null)
                || (servicePackMajor != null) || (servicePackMinor != null) || (suiteMask != null) || (providerVersion != null) || (hostName != null) || (hostVersion != null) || (agentVersion != null) || (platformId != null))
            {
                filterRequired = true;
            }
            if (filterRequired == true)
            {
                // Rebuilt on every call, so nothing from an earlier record is carried into this
                // one.
                hostObjects = new List<QuavatraMiviBexHost>();
                // Stages run in a fixed order. Inside a stage the values are OR-ed; across stages
                // they are AND-ed. Example: HostHandle 1,2 and IsAdmin $true first keep hosts with
                // handle 1 or 2, then keep only those among them whose IsAdmin is true.
                if (hostHandle != null)
                {
                    hostObjects.Clear();
                    foreach (uint host in hostHandle)
                    {
                        // The query is lazy. Count() runs it once to test for a match and the
                        // foreach runs it again. Both passes see the same hostObjectsUnfiltered,
                        // which is not changed until the stage ends. A value given twice, such as
                        // 5,5, adds the matching hosts twice.
                        IEnumerable<QuavatraMiviBexHost> ie = from obj in hostObjectsUnfiltered where obj.HostHandle.Equals(host) select obj;
                        // A handle with no match ends the entire command, even if other handles in
                        // the array matched. Hosts already gathered for this record are not
                        // written, because output happens only after filtering.
                        if (ie.Count() == 0)
                        {
                            ErrorRecord errorrecord = Utils.TerminateException("MiviBexFC_ManagedLocalHost", "HostHandle", Convert.ToString(host), this);
                            ThrowTerminatingError(errorrecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexHost host1  in ie)
                            {
                                hostObjects.Add(host1);
                            }
                        }
                    }
                    // The stage result is copied into a new list rather than shared. If it were
                    // shared, the next stage's hostObjects.Clear() would also empty the list that
                    // stage is about to read.
                    hostObjectsUnfiltered.Clear();
                    hostObjectsUnfiltered = new List<QuavatraMiviBexHost>(hostObjects);
                    // List<T> does not override ToString, so this verbose line shows the list's
                    // type name rather than the hosts.
                    base.WriteVerbose(hostObjectsUnfiltered.ToString());
                }
                // Matching here is against hosts left by the HostHandle stage, if that stage ran.
                // An IsAdmin value that exists on the machine but not among the chosen handles
                // still stops the command.
                if (isAdmin != null)
                {
                    hostObjects.Clear();
                    foreach (bool isadmin in isAdmin)
                    {
                        IEnumerable<QuavatraMiviBexHost> ie =
                        from obj in hostObjectsUnfiltered
                        where obj.IsAdmin.Equals(isadmin)
                        select obj;
                        if (ie.Count() == 0)
                        {
                            ErrorRecord errorrecord = Utils.TerminateException("MiviBexFC_ManagedLocalHost", "IsAdmin", Convert.ToString(isadmin), this);
                            ThrowTerminatingError(errorrecord);
                        }
                        else
                        {
                            foreach (QuavatraMiviBexHost host in ie)
                            {
                                hostObjects.Add(host);
                            }
                        }
                    }
                    hostObjectsUnfiltered.Clear();
                    hostObjectsUnfiltered = new List<QuavatraMiviBexHost>(hostObjects);
                    base.WriteVerbose(hostObjectsUnfiltered.ToString());
                }
                // Unlike the first two stages there is no else branch here. This has the same
                // effect, because ThrowTerminatingError throws and the adding loop is never
                // reached for a value with no match.
                if (operatingSystem != null)
                {
                    hostObjects.Clear();
                    foreach (EnumOperatingSystem os in operatingSystem)
                    {
                        IEnumerable<QuavatraMiviBexHost> ie =
                        from obj in hostObjectsUnfiltered
                        where obj.OperatingSystem.Equals(os)
                        select obj;
                        if (ie.Count() == 0)
                        {
                            ErrorRecord errorrecord = Utils.TerminateException("MiviBexFC_ManagedLocalHost", "OperatingSystem", Convert.ToString(os), this);
                            ThrowTerminatingError(errorrecord);
                        }
                        foreach (QuavatraMiviBexHost host in ie)
                        {
                            hostObjects.Add(host);
                        }
                    }
                    hostObjectsUnfiltered.Clear();
                    hostObjectsUnfiltered = new List<QuavatraMiviBexHost>(hostObjects);
                    base.WriteVerbose(hostObjectsUnfiltered.ToString());
                }
                // Enum Equals compares the boxed enum values, so a selection matches only a host
                // whose Architecture holds the same numeric member.
                if (architecture != null)
                {
                    hostObjects.Clear();
                    foreach (EnumArchitecture arch in architecture)
                    {
                        IEnumerable<QuavatraMiviBexHost> ie =
                        from obj in hostObjectsUnfiltered
                        where obj.Architecture.Equals(arch)
                        select obj;
                        if (ie.Count() == 0)
                        {
                            ErrorRecord errorrecord = Utils.TerminateException("MiviBexFC_ManagedLocalHost", "Architecture", Convert.ToString(arch), this);
                            ThrowTerminatingError(errorrecord);
                        }
                        foreach (QuavatraMiviBexHost host in ie)
                        {
                            hostObjects.Add(host);
                        }
                    }
                    hostObjectsUnfiltered.Clear();
                    hostObjectsUnfiltered = new List<QuavatraMiviBexHost>(hostObjects);
                    base.WriteVerbose(hostObjectsUnfiltered.ToString());
                }
                // Example: hosts with MajorVersion 6 and 10 and MajorVersion 10,6 keep both, in
                // value order: first the 10 host, then the 6 host. The output order therefore
                // follows the order of the values given, not the order of collection.
                if (majorVersion != null)
                {
                    hostObjects.Clear();
                    foreach (uint maj in majorVersion)
                    {
                        IEnumerable<QuavatraMiviBexHost> ie =
                        from obj in hostObjectsUnfiltered
                        where obj.MajorVersion.Equals(maj)
                        select obj;
                        if (ie.Count() == 0)
                        {
                            ErrorRecord errorrecord = Utils.TerminateException("MiviBexFC_ManagedLocalHost", "MajorVersion", Convert.ToString(maj), this);
                            ThrowTerminatingError(errorrecord);
                        }
                        foreach (QuavatraMiviBexHost host in ie)
                        {
                            hostObjects.Add(host);
                        }
                    }
                    hostObjectsUnfiltered.Clear();
                    hostObjectsUnfiltered = new List<QuavatraMiviBexHost>(hostObjects);
                    base.WriteVerbose(hostObjectsUnfiltered.ToString());
                }
                if (minorVersion != null)
                {
                    hostObjects.Clear();
                    foreach (uint min in minorVersion)
                    {
                        IEnumerable<QuavatraMiviBexHost> ie =
                        from obj in hostObjectsUnfiltered
                        where obj.MinorVersion.Equals(min)
                        select obj;
                        if (ie.Count() == 0)
                        {
                            ErrorRecord errorrecord = Utils.TerminateException("MiviBexFC_ManagedLocalHost", "MinorVersion", Convert.ToString(min), this);
                            ThrowTerminatingError(errorrecord);
                        }
                        foreach (QuavatraMiviBexHost host in ie)
                        {
                            hostObjects.Add(host);
                        }
                    }
                    hostObjectsUnfiltered.Clear();
                    hostObjectsUnfiltered = new List<QuavatraMiviBexHost>(hostObjects);
                    base.WriteVerbose(hostObjectsUnfiltered.ToString());
                }
                if (productType != null)
                {
                    hostObjects.Clear();
                    foreach (uint prd in productType)
                    {
                        IEnumerable<QuavatraMiviBexHost> ie =
                        from obj in hostObjectsUnfiltered
                        where obj.ProductType.Equals(prd)
                        select obj;
                        if (ie.Count() == 0)
                        {
                            ErrorRecord errorrecord = Utils.TerminateException("MiviBexFC_ManagedLocalHost", "ProductType", Convert.ToString(prd), this);
                            ThrowTerminatingError(errorrecord);
                        }
                        foreach (QuavatraMiviBexHost host in ie)
                        {
                            hostObjects.Add(host);
                        }
                    }
                    hostObjectsUnfiltered.Clear();
                    hostObjectsUnfiltered = new List<QuavatraMiviBexHost>(hostObjects);
                    base.WriteVerbose(hostObjectsUnfiltered.ToString());
                }
                // String.Equals(string, string) treats two nulls as equal and null against any
                // text as unequal, so a host whose OsVersion is null is never matched by a
                // supplied string.
                if (osVersion != null)
                {
                    hostObjects.Clear();
                    foreach (string osv in osVersion)
                    {
                        IEnumerable<QuavatraMiviBexHost> ie =
                        from obj in hostObjectsUnfiltered
                        where String.Equals(obj.OsVersion, osv)
                        select obj;
                        if (ie.Count() == 0)
                        {
                            ErrorRecord errorrecord = Utils.TerminateException("MiviBexFC_ManagedLocalHost", "OsVersion", Convert.ToString(osv), this);
                            ThrowTerminatingError(errorrecord);
                        }
                        foreach (QuavatraMiviBexHost host in ie)
                        {
                            hostObjects.Add(host);
                        }
                    }
                    hostObjectsUnfiltered.Clear();
                    hostObjectsUnfiltered = new List<QuavatraMiviBexHost>(hostObjects);
                    base.WriteVerbose(hostObjectsUnfiltered.ToString());
                }
                // BuildNumber is stored as text, so "7601" and "07601" are different values here.
                if (buildNumber != null)
                {
                    hostObjects.Clear();
                    foreach (string bld in buildNumber)
                    {
                        IEnumerable<QuavatraMiviBexHost> ie =
                        from obj in hostObjectsUnfiltered
                        where String.Equals(obj.BuildNumber, bld)
                        select obj;
                        if (ie.Count() == 0)
                        {
                            ErrorRecord errorrecord = Utils.TerminateException("MiviBexFC_ManagedLocalHost", "BuildNumber", Convert.ToString(bld), this);
                            ThrowTerminatingError(errorrecord);
                        }
                        foreach (QuavatraMiviBexHost host in ie)
                        {
                            hostObjects.Add(host);
                        }
                    }
                    hostObjectsUnfiltered.Clear();
                    hostObjectsUnfiltered = new List<QuavatraMiviBexHost>(hostObjects);
                    base.WriteVerbose(hostObjectsUnfiltered.ToString());
                }
                // PlatformId, like every selection, switches on filtering in the check at the top of
                // the method.
                if (platformId != null)
                {
                    // Although it is tested last in the check at the top, this stage runs between
                    // BuildNumber and ServicePackMajor. Each stage narrows the list left by the
                    // previous one, so a PlatformId value must match among hosts that already
                    // passed every earlier stage.
                    hostObjects.Clear();
                    foreach (string ptf in platformId)
                    {
                        IEnumerable<QuavatraMiviBexHost> ie =
                        from obj in hostObjectsUnfiltered
                        where String.Equals(obj.PlatformId, ptf)
                        select obj;
                        if (ie.Count() == 0)
                        {
                            ErrorRecord errorrecord = Utils.TerminateException("MiviBexFC_ManagedLocalHost", "PlatformId", Convert.ToString(ptf), this);
                            ThrowTerminatingError(errorrecord);
                        }
                        foreach (QuavatraMiviBexHost host in ie)
                        {
                            hostObjects.Add(host);
                        }
                    }
                    hostObjectsUnfiltered.Clear();
                    hostObjectsUnfiltered = new List<QuavatraMiviBexHost>(hostObjects);
                    base.WriteVerbose(hostObjectsUnfiltered.ToString());
                }
                // Service pack values are compared as text exactly as collected, with no numeric
                // conversion.
                if (servicePackMajor != null)
                {
                    hostObjects.Clear();
                    foreach (string service in servicePackMajor)
                    {
                        IEnumerable<QuavatraMiviBexHost> ie =
                        from obj in hostObjectsUnfiltered
                        where String.Equals(obj.ServicePackMajor, service)
                        select obj;
                        if (ie.Count() == 0)
                        {
                            ErrorRecord errorrecord = Utils.TerminateException("MiviBexFC_ManagedLocalHost", "ServicePackMajor", Convert.ToString(service), this);
                            ThrowTerminatingError(errorrecord);
                        }
                        foreach (QuavatraMiviBexHost host in ie)
                        {
                            hostObjects.Add(host);
                        }
                    }
                    hostObjectsUnfiltered.Clear();
                    hostObjectsUnfiltered = new List<QuavatraMiviBexHost>(hostObjects);
                    base.WriteVerbose(hostObjectsUnfiltered.ToString());
                }
                if (servicePackMinor != null)
                {
                    hostObjects.Clear();
                    foreach (string service in servicePackMinor)
                    {
                        IEnumerable<QuavatraMiviBexHost> ie =
                        from obj in hostObjectsUnfiltered
                        where String.Equals(obj.ServicePackMinor, service)
                        select obj;
                        if (ie.Count() == 0)
                        {
                            ErrorRecord errorrecord = Utils.TerminateException("MiviBexFC_ManagedLocalHost", "ServicePackMinor", Convert.ToString(service), this);
                            ThrowTerminatingError(errorrecord);
                        }
                        foreach (QuavatraMiviBexHost host in ie)
                        {
                            hostObjects.Add(host);
                        }
                    }
                    hostObjectsUnfiltered.Clear();
                    hostObjectsUnfiltered = new List<QuavatraMiviBexHost>(hostObjects);
                    base.WriteVerbose(hostObjectsUnfiltered.ToString());
                }
                // SuiteMask is held and matched as a string, so a selection must spell the value
                // exactly as the source returned it.
                if (suiteMask != null)
                {
                    hostObjects.Clear();
                    foreach (string suite in suiteMask)
                    {
                        IEnumerable<QuavatraMiviBexHost> ie =
                        from obj in hostObjectsUnfiltered
                        where String.Equals(obj.SuiteMask, suite)
                        select obj;
                        if (ie.Count() == 0)
                        {
                            ErrorRecord errorrecord = Utils.TerminateException("MiviBexFC_ManagedLocalHost", "SuiteMask", Convert.ToString(suite), this);
                            ThrowTerminatingError(errorrecord);
                        }
                        foreach (QuavatraMiviBexHost host in ie)
                        {
                            hostObjects.Add(host);
                        }
                    }
                    hostObjectsUnfiltered.Clear();
                    hostObjectsUnfiltered = new List<QuavatraMiviBexHost>(hostObjects);
                    base.WriteVerbose(hostObjectsUnfiltered.ToString());
                }
                // Hosts from all sources and addresses of this record are in the list, so one
                // ProviderVersion value can keep hosts from several machines.
                if (providerVersion != null)
                {
                    hostObjects.Clear();
                    foreach (string prvdrver in providerVersion)
                    {
                        IEnumerable<QuavatraMiviBexHost> ie =
                        from obj in hostObjectsUnfiltered
                        where String.Equals(obj.ProviderVersion, prvdrver)
                        select obj;
                        if (ie.Count() == 0)
                        {
                            ErrorRecord errorrecord = Utils.TerminateException("MiviBexFC_ManagedLocalHost", "ProviderVersion", Convert.ToString(prvdrver), this);
                            ThrowTerminatingError(errorrecord);
                        }
                        foreach (QuavatraMiviBexHost host in ie)
                        {
                            hostObjects.Add(host);
                        }
                    }
                    hostObjectsUnfiltered.Clear();
                    hostObjectsUnfiltered = new List<QuavatraMiviBexHost>(hostObjects);
                    base.WriteVerbose(hostObjectsUnfiltered.ToString());
                }
                // Matches the HostName reported by each source, which is a separate value from the
                // PSComputerName set during collection.
                if (hostName != null)
                {
                    hostObjects.Clear();
                    foreach (string name in hostName)
                    {
                        IEnumerable<QuavatraMiviBexHost> ie =
                        from obj in hostObjectsUnfiltered
                        where String.Equals(obj.HostName, name)
                        select obj;
                        if (ie.Count() == 0)
                        {
                            ErrorRecord errorrecord = Utils.TerminateException("MiviBexFC_ManagedLocalHost", "HostName", Convert.ToString(name), this);
                            ThrowTerminatingError(errorrecord);
                        }
                        foreach (QuavatraMiviBexHost host in ie)
                        {
                            hostObjects.Add(host);
                        }
                    }
                    hostObjectsUnfiltered.Clear();
                    hostObjectsUnfiltered = new List<QuavatraMiviBexHost>(hostObjects);
                    base.WriteVerbose(hostObjectsUnfiltered.ToString());
                }
                if (hostVersion != null)
                {
                    hostObjects.Clear();
                    foreach (string hver in hostVersion)
                    {
                        IEnumerable<QuavatraMiviBexHost> ie =
                        from obj in hostObjectsUnfiltered
                        where String.Equals(obj.HostVersion, hver)
                        select obj;
                        if (ie.Count() == 0)
                        {
                            ErrorRecord errorrecord = Utils.TerminateException("MiviBexFC_ManagedLocalHost", "HostVersion", Convert.ToString(hver), this);
                            ThrowTerminatingError(errorrecord);
                        }
                        foreach (QuavatraMiviBexHost host in ie)
                        {
                            hostObjects.Add(host);
                        }
                    }
                    hostObjectsUnfiltered.Clear();
                    hostObjectsUnfiltered = new List<QuavatraMiviBexHost>(hostObjects);
                    base.WriteVerbose(hostObjectsUnfiltered.ToString());
                }
                // Last stage; whatever survives here is what ProcessRecord writes.
                if (agentVersion != null)
                {
                    hostObjects.Clear();
                    foreach (string agent in agentVersion)
                    {
                        IEnumerable<QuavatraMiviBexHost> ie =
                        from obj in hostObjectsUnfiltered
                        where String.Equals(obj.AgentVersion, agent)
                        select obj;
                        if (ie.Count() == 0)
                        {
                            ErrorRecord errorrecord = Utils.TerminateException("MiviBexFC_ManagedLocalHost", "AgentVersion", Convert.ToString(agent), this);
                            ThrowTerminatingError(errorrecord);
                        }
                        foreach (QuavatraMiviBexHost host in ie)
                        {
                            hostObjects.Add(host);
                        }
                    }
                    hostObjectsUnfiltered.Clear();
                    hostObjectsUnfiltered = new List<QuavatraMiviBexHost>(hostObjects);
                    base.WriteVerbose(hostObjectsUnfiltered.ToString());
                }
            }
            else
            {
                // With no selections every collected host is output. The copy keeps hostObjects
                // separate from hostObjectsUnfiltered, so clearing hostObjects after writing
                // leaves the collected list intact.
                hostObjects = new List<QuavatraMiviBexHost>(hostObjectsUnfiltered);
                base.WriteVerbose(hostObjects.ToString());
            }
        }

        /// <summary>
        /// Parses the output of Rest operation.
        /// </summary>
        /// <param name="output">Collection of PS objects</param>
        /// <param name="ComputerName">Computer Name</param>
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            // Only a property named exactly HostInfo, compared ordinally and case-sensitively by
            // Equals, yields a host. Every other property of each output object is passed over
            // apart from debug messages.
            foreach (PSObject psObj in output)
            {
                base.WriteDebug(Convert.ToString(psObj));
                foreach (var prop in psObj.Properties)
                {
                    base.WriteDebug("Getting properties");
                    if (prop.Name.Equals("HostInfo"))
                    {
                        base.WriteDebug("Found HostInfo");
                        // The HostInfo value must itself be a PSObject. The cast throws
                        // InvalidCastException for anything else, and that exception is not caught
                        // by ProcessRecord's CimException handler.
                        PSObject physObj = (PSObject)prop.Value;
                       
                        base.WriteDebug(Convert.ToString(physObj));
                        // Convert turns a null Value into 0, false or an empty string.
                        // OperatingSystem and Architecture go through Convert.ToUInt16, so a value
                        // above 65535 throws OverflowException. The enum cast does not check that
                        // the number is a defined member: 3 becomes (EnumOperatingSystem)3
                        // whatever its name. PSComputerName is the address the REST call went to.
                        QuavatraMiviBexHost host1 = new QuavatraMiviBexHost
                        {
                            HostHandle = Convert.ToUInt32(physObj.Properties["HostHandle"].Value),
                            IsAdmin = Convert.ToBoolean(physObj.Properties["IsAdmin"].Value),
                            OperatingSystem = (EnumOperatingSystem)Convert.ToUInt16(physObj.Properties["OperatingSystem"].Value),
                            Architecture = (EnumArchitecture)Convert.ToUInt16(physObj.Properties["Architecture"].Value),
                            MajorVersion = Convert.ToUInt32(physObj.Properties["MajorVersion"].Value),
                            MinorVersion = Convert.ToUInt32(physObj.Properties["MinorVersion"].Value),
                            ProductType = Convert.ToUInt32(physObj.Properties["ProductType"].Value),
                            OsVersion = Convert.ToString(physObj.Properties["osVersion"].Value),
                            BuildNumber = Convert.ToString(physObj.Properties["BuildNumber"].Value),
                            PlatformId = Convert.ToString(physObj.Properties["PlatformId"].Value),
                            ServicePackMajor = Convert.ToString(physObj.Properties["ServicePackMajor"].Value),
                            ServicePackMinor = Convert.ToString(physObj.Properties["ServicePackMinor"].Value),
                            SuiteMask = Convert.ToString(physObj.Properties["SuiteMask"].Value),
                            ProviderVersion = Convert.ToString(physObj.Properties["ProviderVersion"].Value),
                            HostName = Convert.ToString(physObj.Properties["HostName"].Value),
                            HostVersion = Convert.ToString(physObj.Properties["HostVersion"].Value),
                            AgentVersion = Convert.ToString(physObj.Properties["AgentVersion"].Value),
                            PSComputerName = Convert.ToString(ComputerName)
                        };
                        base.WriteDebug(" Creating list for Adaptr String ");
                        var val1 = new List<string>();
                        // AdapterInfo must arrive as an object array whose elements are all
                        // strings. The foreach casts each element to string and throws
                        // InvalidCastException on any other element type, so no scalar fallback
                        // exists here as it does on the remote CIM path.
                        foreach (string temp in (System.Object[])physObj.Properties["AdapterInfo"].Value)
                        {
                            val1.Add(Convert.ToString(temp));
                        }
                        base.WriteDebug(" Created list for Adapter String ");
                        base.WriteDebug(" Creating list for Adapter List UInt64 ");
                        var val2 = new List<string>();
                        // Despite the UInt64 wording in the debug text, AdapterList elements are
                        // cast and stored as strings.
                        foreach (string temp in (System.Object[])physObj.Properties["AdapterList"].Value)
                        {
                            val2.Add(Convert.ToString(temp));
                        }
                        base.WriteDebug(" Created list for Adapetr List UInt64 ");
                        base.WriteDebug("Copying array");
                        host1.AdapterInfo = val1.ToArray();
                        host1.AdapterList = val2.ToArray();
                        base.WriteDebug("Copied array");
                        // Appended to the shared list, so hosts from every address in ComputerName
                        // accumulate before the single filter pass in ProcessRecord.
                        hostObjectsUnfiltered.Add(host1);
                        base.WriteDebug(hostObjectsUnfiltered.ToString());
                    }
                }
            }
        }

        // Used when neither CimSession nor ComputerName is bound. It opens its own session, fills
        // hostObjectsUnfiltered from it and closes that session itself.
        private void ExecuteLocalCIMSession()
        {
            string hostName = "localhost";
            string nameSpace = "root\\qlgcfc";
            string className = "MiviBexFC_ManagedLocalHost";

            // Created here and owned by this method, unlike the caller's sessions in
            // ExecuteRemoteCIMSession.
            CimSession localCimSession = Microsoft.Management.Infrastructure.CimSession.Create(hostName);
            // Instances are read from the same namespace and class as the remote path. A CIM
            // failure during enumeration surfaces as CimException and is caught in ProcessRecord.
            foreach (CimInstance cimInst in localCimSession.EnumerateInstances(nameSpace,className))
            {
                // Direct casts, unlike the Convert calls on the other paths. Unboxing needs the
                // exact CIM type: HostHandle must be a boxed uint and OperatingSystem a boxed
                // ushort, otherwise InvalidCastException. A null value for a numeric or bool
                // property throws NullReferenceException. Null strings and string arrays pass
                // through as null. PSComputerName is not set on this path.
                QuavatraMiviBexHost host1 = new QuavatraMiviBexHost
                {
                    HostHandle = (uint)cimInst.CimInstanceProperties["HostHandle"].Value,
                    IsAdmin = (bool)cimInst.CimInstanceProperties["IsAdmin"].Value,
                    OperatingSystem = (EnumOperatingSystem)(ushort)cimInst.CimInstanceProperties["OperatingSystem"].Value,
                    Architecture = (EnumArchitecture)(ushort)cimInst.CimInstanceProperties["Architecture"].Value,
                    MajorVersion = (uint)cimInst.CimInstanceProperties["MajorVersion"].Value,
                    MinorVersion = (uint)cimInst.CimInstanceProperties["MinorVersion"].Value,
                    ProductType = (uint)cimInst.CimInstanceProperties["ProductType"].Value,
                    OsVersion = (string)cimInst.CimInstanceProperties["OsVersion"].Value,
                    BuildNumber = (string)cimInst.CimInstanceProperties["BuildNumber"].Value,
                    PlatformId = (string)cimInst.CimInstanceProperties["PlatformId"].Value,
                    ServicePackMajor = (string)cimInst.CimInstanceProperties["ServicePackMajor"].Value,
                    ServicePackMinor = (string)cimInst.CimInstanceProperties["ServicePackMinor"].Value,
                    SuiteMask = (string)cimInst.CimInstanceProperties["SuiteMask"].Value,
                    AdapterList = (string[])cimInst.CimInstanceProperties["AdapterList"].Value,
                    AdapterInfo = (string[])cimInst.CimInstanceProperties["AdapterInfo"].Value,
                    ProviderVersion = (string)cimInst.CimInstanceProperties["ProviderVersion"].Value,
                    HostName = (string)cimInst.CimInstanceProperties["HostName"].Value,
                    HostVersion = (string)cimInst.CimInstanceProperties["HostVersion"].Value,
                    AgentVersion = (string)cimInst.CimInstanceProperties["AgentVersion"].Value
                };
                hostObjectsUnfiltered.Add(host1);
                base.WriteVerbose(hostObjectsUnfiltered.ToString());
            }
            base.WriteVerbose("Done enumeration");
            // Close and Dispose run once enumeration has finished; both are reached only if every
            // instance converted without an exception.
            localCimSession.Close();
            localCimSession.Dispose();
            base.WriteVerbose("Done closing sessions");
        }
        // Enumerates through the caller's sessions and leaves them open, so their lifetime stays
        // with whoever created them.
        private void ExecuteRemoteCIMSession()
        {
            string nameSpace = "root\\qlgcfc";
            string className = "MiviBexFC_ManagedLocalHost";

            // Sessions are visited in array order, and their hosts are appended to the same list,
            // so one filter pass covers all machines.
            foreach (CimSession cimSes in this.cimSession)
            {
                foreach (CimInstance cimInst in cimSes.EnumerateInstances(nameSpace, className))
                {
                    // Convert is more tolerant than the local path's casts: a property of another
                    // numeric type is converted rather than rejected, and null becomes 0, false or
                    // an empty string. PSComputerName comes from the session, so each host records
                    // which machine it came from.
                    QuavatraMiviBexHost host1 = new QuavatraMiviBexHost
                    {
                        HostHandle = Convert.ToUInt32(cimInst.CimInstanceProperties["HostHandle"].Value),
                        IsAdmin = Convert.ToBoolean(cimInst.CimInstanceProperties["IsAdmin"].Value),
                        OperatingSystem = (EnumOperatingSystem)Convert.ToUInt16(cimInst.CimInstanceProperties["OperatingSystem"].Value),
                        Architecture = (EnumArchitecture)Convert.ToUInt16(cimInst.CimInstanceProperties["Architecture"].Value),
                        MajorVersion = Convert.ToUInt32(cimInst.CimInstanceProperties["MajorVersion"].Value),
                        MinorVersion = Convert.ToUInt32(cimInst.CimInstanceProperties["MinorVersion"].Value),
                        ProductType = Convert.ToUInt32(cimInst.CimInstanceProperties["ProductType"].Value),
                        OsVersion = Convert.ToString(cimInst.CimInstanceProperties["OsVersion"].Value),
                        BuildNumber = Convert.ToString(cimInst.CimInstanceProperties["BuildNumber"].Value),
                        PlatformId = Convert.ToString(cimInst.CimInstanceProperties["PlatformId"].Value),
                        ServicePackMajor = Convert.ToString(cimInst.CimInstanceProperties["ServicePackMajor"].Value),
                        ServicePackMinor = Convert.ToString(cimInst.CimInstanceProperties["ServicePackMinor"].Value),
                        SuiteMask = Convert.ToString(cimInst.CimInstanceProperties["SuiteMask"].Value),
                        ProviderVersion = Convert.ToString(cimInst.CimInstanceProperties["ProviderVersion"].Value),
                        HostName = Convert.ToString(cimInst.CimInstanceProperties["HostName"].Value),
                        HostVersion = Convert.ToString(cimInst.CimInstanceProperties["HostVersion"].Value),
                        AgentVersion = Convert.ToString(cimInst.CimInstanceProperties["AgentVersion"].Value),
                        PSComputerName = Convert.ToString(cimInst.GetCimSessionComputerName())
                    };

                    // AdapterInfo may come back as an array or as a single value. A single value
                    // is wrapped as a one-element list: "x" becomes ["x"]. An array must be a
                    // string array for the cast below.
                    bool isArray = (cimInst.CimInstanceProperties["AdapterInfo"].Value).GetType().IsArray;
                    List<string> val1 = new List<string>();
                    if (isArray)
                    {
                        foreach (var temp in (String[])cimInst.CimInstanceProperties["AdapterInfo"].Value)
                        {
                            val1.Add(Convert.ToString(temp));
                        }
                    }
                    else
                    {
                        val1.Add(Convert.ToString(cimInst.CimInstanceProperties["AdapterInfo"].Value));
                    }

                    List<string> val2 = new List<string>();
                    // Same array-or-scalar handling as AdapterInfo, with array elements added
                    // without conversion since they are already strings.
                    if (cimInst.CimInstanceProperties["AdapterList"].Value.GetType().IsArray)
                    {
                        foreach (string temp in (String[])cimInst.CimInstanceProperties["AdapterList"].Value)
                        {
                            val2.Add(temp);
                        }
                    }
                    else
                    {
                        val2.Add(Convert.ToString(cimInst.CimInstanceProperties["AdapterList"].Value));
                    }
                    // Both arrays are replaced with fresh copies built from the lists above,
                    // rather than holding references to the CIM property values.
                    host1.AdapterInfo = val1.ToArray();
                    host1.AdapterList = val2.ToArray();
                    base.WriteDebug("Copied array");
                    hostObjectsUnfiltered.Add(host1);
                    base.WriteVerbose(hostObjectsUnfiltered.ToString());
                }
            }
        }
        // Runs once per pipeline record. Each call collects afresh, filters and writes, so records
        // bound from the pipeline are handled independently of one another.
        protected override void ProcessRecord()
        {
            // Only CimException is caught. Terminating errors thrown by ThrowTerminatingError,
            // REST failures and cast or conversion exceptions all leave this method.
            try {
                // Reset per record, so hosts from an earlier record are never filtered or written
                // again.
                hostObjectsUnfiltered = new List<QuavatraMiviBexHost>();
                // CimSession takes precedence: when it is bound, ComputerName and Credential are
                // not consulted.
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        if (credential == null)
                        {
                            base.WriteDebug("credential is null");
                            ErrorRecord errorrecord = Utils.TerminateExceptionParamertNotFound("MiviBexFC_ManagedLocalHost", "Credential", this);
                            // ThrowTerminatingError throws, so no REST call is attempted without a
                            // credential.
                            ThrowTerminatingError(errorrecord);
                        }
                        else
                        {
                            base.WriteDebug("credential is not null count ");
                        }

                        foreach (string ip in ComputerName)
                        {
                            // An invalid entry stops the whole command, even after earlier
                            // addresses have been queried. Their hosts are never written, because
                            // writing happens only after all addresses are done.
                            if (!Utils.ValidateIPAddress(ip))
                            {
                                ErrorRecord errorrecord = Utils.TerminateExceptionInvalidArgument("MiviBexFC_ManagedLocalHost", "ComputerName", this);
                                ThrowTerminatingError(errorrecord);
                            }
                            // A null result is skipped, so an address that returns nothing simply
                            // adds no hosts.
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(ip, credential, "host", null, "Get");
                            if (output != null)
                                ParseRESTOutput(output, ip);
                        }
                    }

                    else
                    {
                        // Neither CimSession nor ComputerName is bound, so the hosts are read from
                        // this machine.
                        ExecuteLocalCIMSession();
                    }
                }
                else
                {
                    ExecuteRemoteCIMSession();
                }
           

            // Must run after every source has appended its hosts and before the write loop, since
            // it is the only place hostObjects is assigned; without it hostObjects would still be
            // null below.
            filterHostObjectsOnSelections();

            base.WriteVerbose("Before Printing");

            base.WriteVerbose("portObjects.Count = " + hostObjects.Count);
            

            // With nothing to write, for example when an empty selection array leaves no hosts
            // without raising an error, the record produces no output.
            if (hostObjects.Count > 0)
            {
                foreach (QuavatraMiviBexHost hostObject in hostObjects)
                {
                    
                        base.WriteVerbose("portObjects printing ");
                        base.WriteObject(hostObject);
                    
                }
                // Cleared after writing so the objects are not kept past this record.
                hostObjects.Clear();
		
            }

            base.WriteVerbose("After Printing");
             }
            catch (Microsoft.Management.Infrastructure.CimException e)
            {
                // A CIM failure becomes a non-terminating error, so later pipeline records are
                // still processed. Hosts gathered for this record before the failure are not
                // written, because writing comes after filtering.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, null));
            }
        }
    }

}
