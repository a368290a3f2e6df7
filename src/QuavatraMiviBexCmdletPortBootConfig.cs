/*
 * Retrieves the boot configuration of adapter ports (adapter BIOS state, selectable boot,
 * fabric-assigned boot LUN and four drive WWPN/LUN pairs) as a PowerShell cmdlet, by one of three
 * routes. With CimSession set, each session runs the CIM method GetBootConfig on the instance
 * matching its handle pair. With only ComputerName set, each computer is queried over REST after
 * its handle pair is confirmed. With neither, a local CIM session is opened for each pair.
 * HostHandle[i], PhyPortHandle[i] and session or computer i always form one request, so the arrays
 * must be the same length, and a mismatch or missing instance ends the pipeline with a terminating
 * error.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Numerics;
using System.Text;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
namespace GarsaRel
{
    /// <summary>
    /// DefaultParameterSetName "CIM" lets PowerShell bind a call that gives neither CimSession nor
    /// ComputerName, which is what leads ProcessRecord to the local path.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "MRVLFCBootConfig", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexPortBootConfig))]
    public class QuavatraMiviBexCmdletPortBootConfig : PSCmdlet
    {
        /// <summary>
        /// These fields back the public parameters and are read by index in every path; element i
        /// of each array belongs to the same request.
        /// </summary>
        private uint[] hostHandle;
        private UInt64[] phyPortHandle;
        private CimSession[] cimSession;
        private string[] computerName;
        private PSCredential credential;

        /// <summary>
        /// Mandatory in every parameter set because each route needs the host handle to pick the
        /// instance or build the REST query.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public uint[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }

        /// <summary>
        /// Paired by position with HostHandle, so both arrays must have equal length; each path
        /// checks this before any work.
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt64[] PhyPortHandle
        {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }

        /// <summary>
        /// Only in the default "CIM" set; when it is null, ProcessRecord chooses between REST
        /// (ComputerName given) and local CIM (neither given).
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = false, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }

        /// <summary>
        /// Only in the "REST" set; each entry must also pass Utils.ValidateIPAddress in
        /// ProcessRecord, or the cmdlet stops with an invalid-argument error.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = false, ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }

        /// <summary>
        /// Mandatory for the REST set, but ProcessRecord checks it for null as well before any
        /// request is sent.
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [Credential]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }

        /// <summary>
        /// Confirms that a handle pair exists on the server, which is needed because REST has no
        /// instance query. For hhdl 3 and phdl 17 it sends a Get of
        /// "verifyhandles?HostHandle=3&amp;PhyPortHandle=17" to the "fcport" resource. It returns
        /// true as soon as any returned object carries ReturnCode 0, and false if the output is
        /// null or no object has that code.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName, uint hhdl, UInt64 phdl)
        {
            bool ret = false;
            StringBuilder sb = new StringBuilder();
            sb.Append("verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString());
            WriteDebug(sb.ToString());
            Collection <PSObject> output = Utils.ExecuteRESTMethod(ComputerName, this.credential, "fcport", sb.ToString(), "Get");
            if (output != null)
            {
                foreach (var item in output)
                {
                    // Convert.ToInt32 turns a null value into 0, so an object whose ReturnCode
                    // value is null counts as a match.
                    if (Convert.ToInt32(item.Properties["ReturnCode"].Value) == 0)
                    {
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Writes one result object per returned item, so a reply holding several items yields
        /// several outputs; each is tagged with the computer name it was fetched from.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            foreach (var item in output)
            {
                WriteDebug(item.ToString());
                QuavatraMiviBexPortBootConfig result = new QuavatraMiviBexPortBootConfig();
                result.AdapterBIOS = Convert.ToString(item.Properties["AdapterBIOS"].Value);
                result.SelectableBoot = Convert.ToString(item.Properties["SelectableBoot"].Value);
                result.FabricAssignBootLun = Convert.ToString(item.Properties["FabricAssignBootLun"].Value);
                result.Drive0WWPN = Convert.ToString(item.Properties["Drive0WWPN"].Value);
                result.Drive0LUN = Convert.ToString(item.Properties["Drive0LUN"].Value);
                result.Drive1WWPN = Convert.ToString(item.Properties["Drive1WWPN"].Value);
                result.Drive1LUN = Convert.ToString(item.Properties["Drive1LUN"].Value);
                result.Drive2WWPN = Convert.ToString(item.Properties["Drive2WWPN"].Value);
                result.Drive2LUN = Convert.ToString(item.Properties["Drive2LUN"].Value);
                result.Drive3WWPN = Convert.ToString(item.Properties["Drive3WWPN"].Value);
                result.Drive3LUN = Convert.ToString(item.Properties["Drive3LUN"].Value);
                // The code is read as a signed int and then cast to uint, so -1 becomes 4294967295
                // in ReturnValue, in an unchecked context.
                int rtValue = Convert.ToInt32(item.Properties["ReturnCode"].Value);
                result.ReturnValue = (uint)rtValue;
                result.ResultMessage = Convert.ToString(item.Properties["ResultMessage"].Value);
                result.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(result);
            }
        }
        /// <summary>
        /// Serves the CimSession path: session i is asked for pair i. For HostHandle {1,2},
        /// PhyPortHandle {10,20} and two sessions, session 0 looks up (1,10) and session 1 looks up
        /// (2,20). A third session with two handles fails the count check.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                /* Handles the case where HostHandle arguments and PhyPortHanlde arguments does not match.*/
                string text = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord erRecord = Utils.TerminateExceptionInvalidArgumentCount(className, text, this);
                ThrowTerminatingError(erRecord);
            }
            if (hostHandle.Count() != CimSession.Count())
            {
                string text = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord erRecord = Utils.TerminateExceptionInvalidArgumentCount(className, text, this);
                ThrowTerminatingError(erRecord);
            }

            /* The separate for loop is used to benefit from the WriteObject output characteristics of cmdlet,
             * the below for loop will call WriteObject for each session */
            for (ushort i = 0; i < hostHandle.Count(); ++i)
            {
                /*This enumerate instance will fill all the instances of MiviBexPortBootConfig WMI class */
                var instances = this.CimSession[i].EnumerateInstances(@"root\qlgcfc", className);
                // Stays null unless an instance matches; the break keeps the first match, whereas
                // the local path keeps the last.
                CimInstance inst = null;
                foreach (CimInstance instance in instances)
                {
                    // Convert accepts any convertible numeric type the provider returns, unlike
                    // the local path, which unboxes directly. Inside this loop these locals hide
                    // the fields of the same name.
                    UInt32 hostHandle = Convert.ToUInt32(instance.CimInstanceProperties["HostHandle"].Value);
                    UInt64 phyPortHandle = Convert.ToUInt64(instance.CimInstanceProperties["PhyPortHandle"].Value);
                    
                    /*  The HostHandle and PhyPortHangle based identification of discovered instance is used to
                     *  compare with the arguments passed to the cmdlet. If they match corresponding object is
                     *  picked for execution. 
                     */
                    if (hostHandle == HostHandle[i] && phyPortHandle == PhyPortHandle[i])
                    {
                        inst = instance;
                        break;
                    }
                }

                // GetBootConfig is invoked with an empty parameter collection; all the data comes
                // back in the out parameters.
                CimMethodParametersCollection inParams = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");
                if (inst != null)
                {
                    // The method runs on the matched instance in the same namespace the instances
                    // were enumerated from; the out parameters are then read by name.
                    var methodResults = this.CimSession[i].InvokeMethod(@"root\qlgcfc", inst, operationName,
                    inParams);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexPortBootConfig result = new QuavatraMiviBexPortBootConfig();
                    result.AdapterBIOS = Convert.ToString(methodResults.OutParameters["AdapterBIOS"].Value);
                    result.SelectableBoot = Convert.ToString(methodResults.OutParameters["SelectableBoot"].Value);
                    result.FabricAssignBootLun = Convert.ToString(methodResults.OutParameters["FabricAssignBootLun"].Value);
                    result.Drive0WWPN = Convert.ToString(methodResults.OutParameters["Drive0WWPN"].Value);
                    result.Drive0LUN = Convert.ToString(methodResults.OutParameters["Drive0LUN"].Value);
                    result.Drive1WWPN = Convert.ToString(methodResults.OutParameters["Drive1WWPN"].Value);
                    result.Drive1LUN = Convert.ToString(methodResults.OutParameters["Drive1LUN"].Value);
                    result.Drive2WWPN = Convert.ToString(methodResults.OutParameters["Drive2WWPN"].Value);
                    result.Drive2LUN = Convert.ToString(methodResults.OutParameters["Drive2LUN"].Value);
                    result.Drive3WWPN = Convert.ToString(methodResults.OutParameters["Drive3WWPN"].Value);
                    result.Drive3LUN = Convert.ToString(methodResults.OutParameters["Drive3LUN"].Value);

                    // The status comes from the method's own return value rather than an out
                    // parameter, while ResultMessage is an out parameter.
                    result.ReturnValue = Convert.ToUInt32(methodResults.ReturnValue.Value);
                    result.ResultMessage = Convert.ToString(methodResults.OutParameters["ResultMessage"].Value);
                    // Copies the session's computer name so that output from several sessions can
                    // be told apart.
                    result.PSComputerName = Convert.ToString(this.CimSession[i].ComputerName);
                    WriteObject(result);
                }
                else
                {   //String for not matching object condition.
                    // Here hostHandle is the field array again, since the loop locals are out of
                    // scope. For pair (3,17) the text reads "((HostHandle LIKE '3')) AND
                    // ((PhyPortHandle LIKE '17'))".
                    string txt = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" +
                        phyPortHandle[i].ToString() + "'))";
                    ErrorRecord erRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString
                        (this.CimSession[i].ComputerName), txt, this);
                    // Throwing stops the remaining sessions; results already written for earlier
                    // indexes stay in the pipeline.
                    ThrowTerminatingError(erRecord);
                }
            }
        }
        /// <summary>
        /// Uses element i of each handle array; ProcessRecord checks the counts before the call.
        /// </summary>
        private void ExecuteLocalCimsession(ushort i)
        {
            /* session will be created for localhost. It will be a single instance cmdlet*/
            CimSession localCimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            // A new session is created and all instances enumerated for every pair, so n pairs
            // cost n sessions and n enumerations.
            var instances = localCimSession.EnumerateInstances(@"root\qlgcfc", className);
            CimInstance inst = null;

            /*identification of instance required for invoke method*/

            foreach (CimInstance instance in instances)
            {
                // A direct unboxing cast needs the property to hold exactly a UInt32 (and UInt64
                // below); any other stored type throws InvalidCastException.
                UInt32 hostHandle = (UInt32)instance.CimInstanceProperties["HostHandle"].Value;
                UInt64 phyPortHandle = (UInt64)instance.CimInstanceProperties["PhyPortHandle"].Value;

                // There is no break, so every instance is examined and, if several match, the last
                // one is used.
                if (hostHandle == HostHandle[i] && phyPortHandle == PhyPortHandle[i])
                {
                    inst = instance;
                }
            }

            CimMethodParametersCollection inParams = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");
            if (inst != null)
            {
                var methodResults = localCimSession.InvokeMethod(@"root\qlgcfc", inst, operationName,
                inParams);
                WriteVerbose("Done Invoke Method");
                // The local result type has no PSComputerName, because every local result comes
                // from the same machine.
                QuavatraMiviBexPortBootConfigLocal result = new QuavatraMiviBexPortBootConfigLocal();
                result.AdapterBIOS = Convert.ToString(methodResults.OutParameters["AdapterBIOS"].Value);
                result.SelectableBoot = Convert.ToString(methodResults.OutParameters["SelectableBoot"].Value);
                result.FabricAssignBootLun = Convert.ToString(methodResults.OutParameters["FabricAssignBootLun"].Value);
                result.Drive0WWPN = Convert.ToString(methodResults.OutParameters["Drive0WWPN"].Value);
                result.Drive0LUN = Convert.ToString(methodResults.OutParameters["Drive0LUN"].Value);
                result.Drive1WWPN = Convert.ToString(methodResults.OutParameters["Drive1WWPN"].Value);
                result.Drive1LUN = Convert.ToString(methodResults.OutParameters["Drive1LUN"].Value);
                result.Drive2WWPN = Convert.ToString(methodResults.OutParameters["Drive2WWPN"].Value);
                result.Drive2LUN = Convert.ToString(methodResults.OutParameters["Drive2LUN"].Value);
                result.Drive3WWPN = Convert.ToString(methodResults.OutParameters["Drive3WWPN"].Value);
                result.Drive3LUN = Convert.ToString(methodResults.OutParameters["Drive3LUN"].Value);
                result.ResultMessage = Convert.ToString(methodResults.OutParameters["ResultMessage"].Value);
                result.ReturnValue = Convert.ToUInt32(methodResults.ReturnValue.Value);
                WriteObject(result);
            }
            else
            {   //String for not matching object condition.
                // Same description text as the remote path, but the error names "localhost" as the
                // computer.
                string txt = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" +
                    phyPortHandle[i].ToString() + "'))";
                ErrorRecord erRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", txt, this);
                ThrowTerminatingError(erRecord);
            }
            // Runs only after a result is written, since ThrowTerminatingError in the else branch
            // leaves the method.
            localCimSession.Close();
            localCimSession.Dispose();
        }
        /// <summary>
        /// Runs once per pipeline record and picks the route: a non-null CimSession always wins;
        /// otherwise ComputerName selects REST, and with neither the local CIM path is used.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (this.CimSession == null)
                {
                    // REST path: checks the credential, the array lengths and each address, then
                    // confirms and fetches each pair in order.
                    if (ComputerName != null)
                    {
                        /* The REST execution path is started */

                        if (this.credential == null)
                        {
                            /* Mandatory credential privision part of parameter set. */
                            WriteDebug("credential is null");
                            // Reached only if Credential is null despite being mandatory in the
                            // REST set.
                            ErrorRecord erRecord = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Port_USCM", "Credential",
                                this);
                            ThrowTerminatingError(erRecord);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        
                        // Both counts are checked before the loop, so no request goes out when the
                        // lengths disagree.
                        if (hostHandle.Count() != phyPortHandle.Count())
                        {
                            /* Handles the case where HostHandle arguments and PhyPortHanlde arguments does not match.*/
                            string text = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord erRecord = Utils.TerminateExceptionInvalidArgumentCount(className, text, this);
                            ThrowTerminatingError(erRecord);
                        }
                        // The three arrays must have equal length, for example three computers
                        // with three host handles and three port handles.
                        if (hostHandle.Count() != this.ComputerName.Count())
                        {
                            string text = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord erRecord = Utils.TerminateExceptionInvalidArgumentCount(className, text, this);
                            ThrowTerminatingError(erRecord);
                        }

                        /* The separate for loop is used to benefit from the WriteObject output characteristics of cmdlet,
                         * the below for loop will call WriteObject for each session */
                        for (ushort i = 0; i < this.ComputerName.Count(); ++i)
                        {
                            // The address is validated inside the loop, so computers before an
                            // invalid one have already produced output when the cmdlet stops.
                            if (!((Utils.ValidateIPAddress(this.ComputerName[i]))))
                            {
                                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_USCM",
                                    "ComputerName", this);
                                ThrowTerminatingError(errRecord);
                            }

                            /* Check the combination of Host and PhyPortHandle exists on REST server.
                             * Validation is required as there is no way to identify the instance as there is no 
                             * query service.
                             */

                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i],phyPortHandle[i]))
                            {
                                /* No REST object picked, report No object found error */
                                string txt = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" +
                                        phyPortHandle[i].ToString() + "'))";
                                // The error names the computer and the same handle-pair
                                // description used in the CIM paths.
                                ErrorRecord errRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(
                                    ComputerName[i]), txt, this);
                                ThrowTerminatingError(errRecord);
                            }

                            /* On the basis of HostHandle and PhyPortHandle, resource path string queryoption is used in Get. */
                            StringBuilder sb = new StringBuilder();
                            // For pair (3,17) the resource path is
                            // "biosbootconfig?HostHandle=3&PhyPortHandle=17", sent as a Get to the
                            // "fcport" resource.
                            sb.Append("biosbootconfig?HostHandle=" + hostHandle[i].ToString() + "&PhyPortHandle=" + phyPortHandle[i] .ToString());
                            WriteDebug(sb.ToString());
                            var output = Utils.ExecuteRESTMethod(ComputerName[i],credential, "fcport", sb.ToString(), "Get");
                            // A null reply writes nothing for this computer and raises no error;
                            // the loop moves on to the next one.
                            if (output != null)
                            {
                                ParseRESTOutput(output, ComputerName[i]);
                            }
                        }
                    }
                    else
                    {
                        /* The CIM based local execution is happening where neither CimSession nor ComputerName is 
                         * passed as argument */
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string text = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord erRecord = Utils.TerminateExceptionInvalidArgumentCount(className, text, this);
                            ThrowTerminatingError(erRecord);
                        }
                        // Each pair gets its own local session; a missing instance throws and
                        // skips the pairs after it.
                        for (ushort i = 0; i < hostHandle.Count(); i++)
                        {
                            ExecuteLocalCimsession(i);
                        }
                    }
                }
                else
                {
                    /* The CIM based execution with CimSession is started */
                    ExecuteRemoteCimsession();
                }
            }
            catch (CimException e)
            {
                // A CimException from any CIM call becomes a non-terminating error, but it still
                // leaves the loop it came from, so later pairs in this record are not processed.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, null));
            }
        }
        /// <summary>
        /// CIM class name used both for enumerating instances in root\qlgcfc and in the error
        /// records of the CIM paths.
        /// </summary>
        [Parameter(Position = 5, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        private String className = "MiviBexFC_Port_BootConfig";

        /// <summary>
        /// Name of the CIM method invoked on the matched instance in both the remote and the local
        /// paths.
        /// </summary>
        private String operationName = "GetBootConfig";
        public QuavatraMiviBexCmdletPortBootConfig()
        {
        }
    }
    /// <summary>
    /// Output record for the remote CIM and REST paths. Every value is kept as a string except
    /// ReturnValue, and PSComputerName records where the data came from.
    /// </summary>
    internal class QuavatraMiviBexPortBootConfig
    {
        public String AdapterBIOS;
        public String SelectableBoot;
        public String FabricAssignBootLun;
        public String Drive0WWPN;
        public String Drive0LUN;
        public String Drive1WWPN;
        public String Drive1LUN;
        public String Drive2WWPN;
        public String Drive2LUN;
        public String Drive3WWPN;
        public String Drive3LUN;
        public String ResultMessage;
        public UInt32 ReturnValue;
        public String PSComputerName;
    }
    /// <summary>
    /// Output record for the local path; it has the same fields as the remote record except
    /// PSComputerName.
    /// </summary>
    internal class QuavatraMiviBexPortBootConfigLocal
    {
        public String AdapterBIOS;
        public String SelectableBoot;
        public String FabricAssignBootLun;
        public String Drive0WWPN;
        public String Drive0LUN;
        public String Drive1WWPN;
        public String Drive1LUN;
        public String Drive2WWPN;
        public String Drive2LUN;
        public String Drive3WWPN;
        public String Drive3LUN;
        public String ResultMessage;
        public UInt32 ReturnValue;
    }
}
