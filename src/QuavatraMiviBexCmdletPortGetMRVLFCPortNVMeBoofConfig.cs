/*
 * Reads the NVMe boot configuration of Fibre Channel ports, each chosen by a host handle and a
 * physical port handle, and writes one result object per port to the pipeline. ProcessRecord picks
 * one of three routes. With CimSession bound, ExecuteRemoteCimsession pairs session i with handle
 * pair i. With ComputerName bound, each address is checked and its handles are verified over REST,
 * then the config is fetched and ParseRESTOutput maps each returned object. With neither bound,
 * ExecuteLocalCimsession runs once per handle pair against its own localhost session. Both CIM
 * routes find the instance of className under root\qlgcfc whose handles match, invoke
 * operationName on it with no inputs and copy the same out-parameters into the result. The
 * argument arrays are matched by index, so their counts must agree, and a count mismatch or a
 * missing instance ends the command with a terminating error.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management;
using System.Linq;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;
using System.Collections;

namespace GarsaRel
{
    /// <summary>
    /// CIM is the default parameter set, so a call that binds neither CimSession nor ComputerName
    /// lands in the CIM set with CimSession null, which ProcessRecord sends down the local route.
    /// </summary>
    [Cmdlet("Get", "MRVLFCNVMeBootConfig", DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexPortNVMeBootConfig))]
    public class QuavatraMiviBexCmdletPortGetMRVLFCPortNVMeBoofConfig : PSCmdlet
    {
        // Define Parameters

        
        
        private UInt32[] hostHandle;

        /// <summary>
        /// No ParameterSetName is given, so this parameter belongs to every set and is mandatory in
        /// each.
        /// </summary>
        [Parameter(
            Position = 0,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true,
            Mandatory = true)]
        [ValidateNotNull]
        public UInt32[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }


        /// <summary>
        /// Backing field for PhyPortHandle, compared against the UInt64 PhyPortHandle property of
        /// each CIM instance or sent in the REST query next to the host handle at the same index.
        /// </summary>
        private UInt64[] phyPortHandle;

        [Parameter(
            Position = 1,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true,
            Mandatory = true)]
        [ValidateNotNull]
        public UInt64[] PhyPortHandle
        {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }

        /// <summary>
        /// className is the CIM class enumerated under root\qlgcfc, and it is also passed as the
        /// source name to the Utils error helpers on the CIM routes and the argument checks.
        /// </summary>
        [Parameter(Position = 5,
                    ValueFromPipeline = true,
                    ValueFromPipelineByPropertyName = true,
                    Mandatory = true)]
        [ValidateNotNull]
        private String className = "MiviBexFC_Port_NVMEBootConfig";
        /// <summary>
        /// operationName is the CIM method invoked on the matched instance; both CIM routes pass an
        /// empty parameter collection, so every value comes back as an out-parameter or the return
        /// value.
        /// </summary>
        private String operationName = "GetNVMEBootConfig";

        /// <summary>
        /// Bound only in the CIM set; when it is present ProcessRecord takes the remote CIM route,
        /// and element i serves handle pair i.
        /// </summary>
        private CimSession[] cimSession;
        [Parameter(
            Position = 2,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true,
            ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }

        /// <summary>
        /// Bound only in the REST set; each element must pass Utils.ValidateIPAddress before any
        /// request is sent to it.
        /// </summary>
        private String[] computerName;
        [Parameter(
            Position = 3,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true,
            ParameterSetName = "REST")]
        [ValidateNotNull]
        public String[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }

        /// <summary>
        /// Mandatory in the REST set, so binding normally fails before ProcessRecord runs if it is
        /// absent. ValidateHandlesOnRESTServer reads this field directly instead of taking it as an
        /// argument.
        /// </summary>
        private PSCredential credential;
        [Parameter(
            Position = 4,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true,
            Mandatory = true,
            ParameterSetName = "REST")]
        [Credential]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }


        /// <summary>
        /// Asks the REST endpoint at ComputerName whether the handle pair exists. For hhdl 1 and
        /// phdl 2 the query is "verifyhandles?HostHandle=1&amp;PhyPortHandle=2", sent as a Get
        /// against the fcport resource with the credential field. The result is true as soon as any
        /// returned object has ReturnCode 0; a null reply, an empty reply, or one where every code
        /// is nonzero gives false.
        /// </summary>
        bool ValidateHandlesOnRESTServer(String ComputerName, UInt32 hhdl, UInt64 phdl)
        {
            bool handlesFound = false;
            String query = "verifyhandles?HostHandle=" + hhdl + "&PhyPortHandle=" + phdl;           
            WriteDebug(query.ToString());
            Collection<PSObject> ret = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", query, "Get");

            // A null reply falls through and leaves handlesFound false, which ProcessRecord turns
            // into a no-object-found terminating error.
            if (ret != null)
            {

                foreach (PSObject ro in ret)
                {
                    // One zero ReturnCode is enough, so the loop stops at the first one and
                    // ignores any later objects.
                    if (Convert.ToInt32(ro.Properties["ReturnCode"].Value) == 0)
                    {
                        handlesFound = true;
                        break;
                    }
                }
            }
            return handlesFound;
        }
        /// <summary>
        /// Turns each object of a REST nvmebootconfig reply into one result object and writes it at
        /// once, so a reply with n objects yields n outputs and an empty reply yields none. Each
        /// object must carry every property read below, since each value is taken through
        /// ro.Properties by name.
        /// </summary>
        private void ParseRESTOutput( Collection<PSObject> output, String ComputerName)
            {                                
                  foreach (PSObject ro in output)
                    {
                    // Dumps the raw reply object to the debug stream before mapping, which shows
                    // what the server sent when a field comes out empty.
                    WriteDebug(ro.ToString());
                    QuavatraMiviBexPortNVMeBootConfig objQuavatraMiviBexPort_FC_NVMEBootConfig = new QuavatraMiviBexPortNVMeBootConfig();
                    
                    // Convert.ToString turns a null property value into an empty string, so absent
                    // settings show as empty strings rather than null. The same eight Storage
                    // slots with WWNN, WWPN, NQN, ControllerID and NamespaceID follow in fixed
                    // order.
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.AdapterDriver = Convert.ToString(ro.Properties["AdapterDriver"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.SelectiveLogin = Convert.ToString(ro.Properties["SelectiveLogin"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.SelectiveLUNLogin = Convert.ToString(ro.Properties["SelectiveLUNLogin"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.WorldLogin = Convert.ToString(ro.Properties["WorldLogin"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.FabricAssignBootLUN = Convert.ToString(ro.Properties["FabricAssignBootLUN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.FCNVMe = Convert.ToString(ro.Properties["FCNVMe"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.HostNQN = Convert.ToString(ro.Properties["HostNQN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.HostID = Convert.ToString(ro.Properties["HostID"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage0 = Convert.ToString(ro.Properties["Storage0"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage0WWNN = Convert.ToString(ro.Properties["Storage0WWNN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage0WWPN = Convert.ToString(ro.Properties["Storage0WWPN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage0NQN = Convert.ToString(ro.Properties["Storage0NQN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage0ControllerID = Convert.ToString(ro.Properties["Storage0ControllerID"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage0NamespaceID = Convert.ToString(ro.Properties["Storage0NamespaceID"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage1 = Convert.ToString(ro.Properties["Storage1"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage1WWNN = Convert.ToString(ro.Properties["Storage1WWNN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage1WWPN = Convert.ToString(ro.Properties["Storage1WWPN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage1NQN = Convert.ToString(ro.Properties["Storage1NQN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage1ControllerID = Convert.ToString(ro.Properties["Storage1ControllerID"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage1NamespaceID = Convert.ToString(ro.Properties["Storage1NamespaceID"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage2 = Convert.ToString(ro.Properties["Storage2"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage2WWNN = Convert.ToString(ro.Properties["Storage2WWNN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage2WWPN = Convert.ToString(ro.Properties["Storage2WWPN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage2NQN = Convert.ToString(ro.Properties["Storage2NQN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage2ControllerID = Convert.ToString(ro.Properties["Storage2ControllerID"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage2NamespaceID = Convert.ToString(ro.Properties["Storage2NamespaceID"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage3 = Convert.ToString(ro.Properties["Storage3"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage3WWNN = Convert.ToString(ro.Properties["Storage3WWNN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage3WWPN = Convert.ToString(ro.Properties["Storage3WWPN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage3NQN = Convert.ToString(ro.Properties["Storage3NQN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage3ControllerID = Convert.ToString(ro.Properties["Storage3ControllerID"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage3NamespaceID = Convert.ToString(ro.Properties["Storage3NamespaceID"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage4 = Convert.ToString(ro.Properties["Storage4"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage4WWNN = Convert.ToString(ro.Properties["Storage4WWNN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage4WWPN = Convert.ToString(ro.Properties["Storage4WWPN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage4NQN = Convert.ToString(ro.Properties["Storage4NQN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage4ControllerID = Convert.ToString(ro.Properties["Storage4ControllerID"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage4NamespaceID = Convert.ToString(ro.Properties["Storage4NamespaceID"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage5 = Convert.ToString(ro.Properties["Storage5"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage5WWNN = Convert.ToString(ro.Properties["Storage5WWNN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage5WWPN = Convert.ToString(ro.Properties["Storage5WWPN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage5NQN = Convert.ToString(ro.Properties["Storage5NQN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage5ControllerID = Convert.ToString(ro.Properties["Storage5ControllerID"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage5NamespaceID = Convert.ToString(ro.Properties["Storage5NamespaceID"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage6 = Convert.ToString(ro.Properties["Storage6"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage6WWNN = Convert.ToString(ro.Properties["Storage6WWNN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage6WWPN = Convert.ToString(ro.Properties["Storage6WWPN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage6NQN = Convert.ToString(ro.Properties["Storage6NQN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage6ControllerID = Convert.ToString(ro.Properties["Storage6ControllerID"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage6NamespaceID = Convert.ToString(ro.Properties["Storage6NamespaceID"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage7 = Convert.ToString(ro.Properties["Storage7"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage7WWNN = Convert.ToString(ro.Properties["Storage7WWNN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage7WWPN = Convert.ToString(ro.Properties["Storage7WWPN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage7NQN = Convert.ToString(ro.Properties["Storage7NQN"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage7ControllerID = Convert.ToString(ro.Properties["Storage7ControllerID"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.Storage7NamespaceID = Convert.ToString(ro.Properties["Storage7NamespaceID"].Value);
                    // ReturnCode is read as Int32 and then converted to UInt32. Convert.ToUInt32
                    // throws OverflowException for a negative Int32, so only codes of zero and up
                    // reach ReturnValue.
                    Int32 lRetVal = Convert.ToInt32(ro.Properties["ReturnCode"].Value);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.ReturnValue = Convert.ToUInt32(lRetVal);
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.ResultMessage = Convert.ToString(ro.Properties["ResultMessage"].Value);
                    // The reply objects are not read for a computer name, so the address the
                    // request went to is stamped onto the result instead.
                    objQuavatraMiviBexPort_FC_NVMEBootConfig.PSComputerName = Convert.ToString(ComputerName);
                    WriteObject(objQuavatraMiviBexPort_FC_NVMEBootConfig);
                    }
                                            
            }



        /// <summary>
        /// Serves the CIM set with explicit sessions. After checking the counts, index i uses
        /// session i to look up the instance whose handles equal HostHandle[i] and
        /// PhyPortHandle[i], invokes operationName on it and writes one result tagged with that
        /// session's computer name. With two sessions and two handle pairs, session 0 serves pair 0
        /// and session 1 serves pair 1. A pair with no instance on its session ends the command,
        /// but results already written for earlier indices stay in the pipeline.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {

            // The handle arrays are compared first. Once they agree, comparing hostHandle alone
            // with CimSession below is enough to make all three counts equal.
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                String strMessage = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, strMessage, this);
                ThrowTerminatingError(errorRecord);
            }
            // For example, two handle pairs with three sessions stop here, before any session is
            // queried.
            if (hostHandle.Count() != CimSession.Count())
            {
                String strMessage = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, strMessage, this);
                ThrowTerminatingError(errorRecord);
            }
            for (UInt16 rcount = 0; rcount < hostHandle.Count(); rcount++)
            {
                // Every instance of className in root\qlgcfc is enumerated on that session, and
                // the matching is done client-side in the loop below.
                IEnumerable<CimInstance> cimInstances = CimSession[rcount].EnumerateInstances("root\\qlgcfc", className);
                CimInstance InstanceToUse = null;
                foreach (CimInstance cimInstance in cimInstances)
                {
                    // Convert.ToUInt32 and Convert.ToUInt64 accept whatever numeric type the
                    // provider boxes the handle as, so the comparison does not depend on the exact
                    // CIM integer type.
                    UInt32 thisHostHandle = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);
                    UInt64 thisPhyPortHandle = Convert.ToUInt64(cimInstance.CimInstanceProperties["PhyPortHandle"].Value);

                    // The first instance whose two handles both match is used, and the break skips
                    // the rest of the enumeration.
                    if (thisHostHandle == hostHandle[rcount] && thisPhyPortHandle == PhyPortHandle[rcount])
                    {
                        InstanceToUse = cimInstance;
                        break;
                    }
                }


                // The collection is left empty, so GetNVMEBootConfig is called with no input
                // arguments and the port is identified only by the instance it is invoked on.
                CimMethodParametersCollection methodParameters = new CimMethodParametersCollection();

                

                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");

                // InstanceToUse stays null only when no enumerated instance had both handles equal
                // to the requested pair.
                if (InstanceToUse != null)
                {
                    // The method is invoked on the same session and namespace that produced the
                    // instance, and it returns after the call completes.
                    CimMethodResult cimMethodResult = CimSession[rcount].InvokeMethod("root\\qlgcfc", InstanceToUse, operationName, methodParameters);
                    WriteVerbose("Done Invoke Method");

                    QuavatraMiviBexPortNVMeBootConfig ret = new QuavatraMiviBexPortNVMeBootConfig();
                    // Out-parameters are copied by name through Convert.ToString, so a null value
                    // becomes an empty string. ParseRESTOutput and ExecuteLocalCimsession copy the
                    // same AdapterDriver through Storage7NamespaceID fields, so a field added to
                    // the result type has to be mapped in all three places.
                    ret.AdapterDriver = Convert.ToString(cimMethodResult.OutParameters["AdapterDriver"].Value);
                    ret.SelectiveLogin = Convert.ToString(cimMethodResult.OutParameters["SelectiveLogin"].Value);
                    ret.SelectiveLUNLogin = Convert.ToString(cimMethodResult.OutParameters["SelectiveLUNLogin"].Value);
                    ret.WorldLogin = Convert.ToString(cimMethodResult.OutParameters["WorldLogin"].Value);
                    ret.FabricAssignBootLUN = Convert.ToString(cimMethodResult.OutParameters["FabricAssignBootLUN"].Value);
                    ret.FCNVMe = Convert.ToString(cimMethodResult.OutParameters["FCNVMe"].Value);
                    ret.HostNQN = Convert.ToString(cimMethodResult.OutParameters["HostNQN"].Value);
                    ret.HostID = Convert.ToString(cimMethodResult.OutParameters["HostID"].Value);
                    ret.Storage0 = Convert.ToString(cimMethodResult.OutParameters["Storage0"].Value);
                    ret.Storage0WWNN = Convert.ToString(cimMethodResult.OutParameters["Storage0WWNN"].Value);
                    ret.Storage0WWPN = Convert.ToString(cimMethodResult.OutParameters["Storage0WWPN"].Value);
                    ret.Storage0NQN = Convert.ToString(cimMethodResult.OutParameters["Storage0NQN"].Value);
                    ret.Storage0ControllerID = Convert.ToString(cimMethodResult.OutParameters["Storage0ControllerID"].Value);
                    ret.Storage0NamespaceID = Convert.ToString(cimMethodResult.OutParameters["Storage0NamespaceID"].Value);
                    ret.Storage1 = Convert.ToString(cimMethodResult.OutParameters["Storage1"].Value);
                    ret.Storage1WWNN = Convert.ToString(cimMethodResult.OutParameters["Storage1WWNN"].Value);
                    ret.Storage1WWPN = Convert.ToString(cimMethodResult.OutParameters["Storage1WWPN"].Value);
                    ret.Storage1NQN = Convert.ToString(cimMethodResult.OutParameters["Storage1NQN"].Value);
                    ret.Storage1ControllerID = Convert.ToString(cimMethodResult.OutParameters["Storage1ControllerID"].Value);
                    ret.Storage1NamespaceID = Convert.ToString(cimMethodResult.OutParameters["Storage1NamespaceID"].Value);
                    ret.Storage2 = Convert.ToString(cimMethodResult.OutParameters["Storage2"].Value);
                    ret.Storage2WWNN = Convert.ToString(cimMethodResult.OutParameters["Storage2WWNN"].Value);
                    ret.Storage2WWPN = Convert.ToString(cimMethodResult.OutParameters["Storage2WWPN"].Value);
                    ret.Storage2NQN = Convert.ToString(cimMethodResult.OutParameters["Storage2NQN"].Value);
                    ret.Storage2ControllerID = Convert.ToString(cimMethodResult.OutParameters["Storage2ControllerID"].Value);
                    ret.Storage2NamespaceID = Convert.ToString(cimMethodResult.OutParameters["Storage2NamespaceID"].Value);
                    ret.Storage3 = Convert.ToString(cimMethodResult.OutParameters["Storage3"].Value);
                    ret.Storage3WWNN = Convert.ToString(cimMethodResult.OutParameters["Storage3WWNN"].Value);
                    ret.Storage3WWPN = Convert.ToString(cimMethodResult.OutParameters["Storage3WWPN"].Value);
                    ret.Storage3NQN = Convert.ToString(cimMethodResult.OutParameters["Storage3NQN"].Value);
                    ret.Storage3ControllerID = Convert.ToString(cimMethodResult.OutParameters["Storage3ControllerID"].Value);
                    ret.Storage3NamespaceID = Convert.ToString(cimMethodResult.OutParameters["Storage3NamespaceID"].Value);
                    ret.Storage4 = Convert.ToString(cimMethodResult.OutParameters["Storage4"].Value);
                    ret.Storage4WWNN = Convert.ToString(cimMethodResult.OutParameters["Storage4WWNN"].Value);
                    ret.Storage4WWPN = Convert.ToString(cimMethodResult.OutParameters["Storage4WWPN"].Value);
                    ret.Storage4NQN = Convert.ToString(cimMethodResult.OutParameters["Storage4NQN"].Value);
                    ret.Storage4ControllerID = Convert.ToString(cimMethodResult.OutParameters["Storage4ControllerID"].Value);
                    ret.Storage4NamespaceID = Convert.ToString(cimMethodResult.OutParameters["Storage4NamespaceID"].Value);
                    ret.Storage5 = Convert.ToString(cimMethodResult.OutParameters["Storage5"].Value);
                    ret.Storage5WWNN = Convert.ToString(cimMethodResult.OutParameters["Storage5WWNN"].Value);
                    ret.Storage5WWPN = Convert.ToString(cimMethodResult.OutParameters["Storage5WWPN"].Value);
                    ret.Storage5NQN = Convert.ToString(cimMethodResult.OutParameters["Storage5NQN"].Value);
                    ret.Storage5ControllerID = Convert.ToString(cimMethodResult.OutParameters["Storage5ControllerID"].Value);
                    ret.Storage5NamespaceID = Convert.ToString(cimMethodResult.OutParameters["Storage5NamespaceID"].Value);
                    ret.Storage6 = Convert.ToString(cimMethodResult.OutParameters["Storage6"].Value);
                    ret.Storage6WWNN = Convert.ToString(cimMethodResult.OutParameters["Storage6WWNN"].Value);
                    ret.Storage6WWPN = Convert.ToString(cimMethodResult.OutParameters["Storage6WWPN"].Value);
                    ret.Storage6NQN = Convert.ToString(cimMethodResult.OutParameters["Storage6NQN"].Value);
                    ret.Storage6ControllerID = Convert.ToString(cimMethodResult.OutParameters["Storage6ControllerID"].Value);
                    ret.Storage6NamespaceID = Convert.ToString(cimMethodResult.OutParameters["Storage6NamespaceID"].Value);
                    ret.Storage7 = Convert.ToString(cimMethodResult.OutParameters["Storage7"].Value);
                    ret.Storage7WWNN = Convert.ToString(cimMethodResult.OutParameters["Storage7WWNN"].Value);
                    ret.Storage7WWPN = Convert.ToString(cimMethodResult.OutParameters["Storage7WWPN"].Value);
                    ret.Storage7NQN = Convert.ToString(cimMethodResult.OutParameters["Storage7NQN"].Value);
                    ret.Storage7ControllerID = Convert.ToString(cimMethodResult.OutParameters["Storage7ControllerID"].Value);
                    ret.Storage7NamespaceID = Convert.ToString(cimMethodResult.OutParameters["Storage7NamespaceID"].Value);
                    ret.ResultMessage = Convert.ToString(cimMethodResult.OutParameters["ResultMessage"].Value);
                    // Here ReturnValue comes from the CIM method's own return value, while on the
                    // REST route it comes from the ReturnCode property of the reply.
                    ret.ReturnValue = Convert.ToUInt32(cimMethodResult.ReturnValue.Value);
                    // The computer name comes from the session used for this index, so results
                    // from different sessions can be told apart.
                    ret.PSComputerName = Convert.ToString(CimSession[rcount].ComputerName);
                    WriteObject(ret);
                }
                else
                {
                    // The message mirrors a query filter. For host handle 3 and port handle 7 it
                    // reads "((HostHandle LIKE '3')) AND ((PhyPortHandle LIKE '7'))".
                    String strErrMessage = "((HostHandle LIKE '" + hostHandle[rcount] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[rcount] + "'))";
                    // The error names this session's computer. ThrowTerminatingError throws, so
                    // indices after this one are not processed.
                    ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[rcount].ComputerName), strErrMessage, this);
                    ThrowTerminatingError(errorRecord);
                }
            }

        }

        /// <summary>
        /// Queries this machine only, for element rcount of HostHandle and PhyPortHandle.
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 rcount)
        {

            // A new session to localhost is created on each call, so three handle pairs mean
            // ProcessRecord opens three separate sessions, one per pair.
            CimSession cimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");

            // As on the remote route, every instance of className in root\qlgcfc is enumerated and
            // filtered client-side.
            IEnumerable<CimInstance> cimInstances = cimSession.EnumerateInstances("root\\qlgcfc", className);
            CimInstance InstanceToUse = null;
            foreach (CimInstance cimInstance in cimInstances)
            {
                // These are direct unboxing casts, so the property must be boxed as exactly UInt32
                // and UInt64; any other boxed type throws InvalidCastException here, unlike the
                // Convert calls on the remote route.
                UInt32 thisHostHandle = (UInt32)cimInstance.CimInstanceProperties["HostHandle"].Value;
                UInt64 thisPhyPortHandle = (UInt64)cimInstance.CimInstanceProperties["PhyPortHandle"].Value;

                // There is no break, so every instance is examined, and if several share the same
                // handles the last one seen is the one used.
                if (thisHostHandle == hostHandle[rcount] && thisPhyPortHandle == PhyPortHandle[rcount])
                {
                    InstanceToUse = cimInstance;
                }
            }


            CimMethodParametersCollection methodParameters = new CimMethodParametersCollection();

           

            WriteVerbose("Created CIM Method Paramters");

            WriteVerbose("Added CIM Method Paramters");

            if (InstanceToUse != null)
            {
                CimMethodResult cimMethodResult = cimSession.InvokeMethod("root\\qlgcfc", InstanceToUse, operationName, methodParameters);
                WriteVerbose("Done Invoke Method");

                // The local result type is used here, and no PSComputerName is assigned because
                // the target is always this machine.
                QuavatraMiviBexPortNVMeBootConfigLocal ret = new QuavatraMiviBexPortNVMeBootConfigLocal();
                ret.AdapterDriver = Convert.ToString(cimMethodResult.OutParameters["AdapterDriver"].Value);
                ret.SelectiveLogin = Convert.ToString(cimMethodResult.OutParameters["SelectiveLogin"].Value);
                ret.SelectiveLUNLogin = Convert.ToString(cimMethodResult.OutParameters["SelectiveLUNLogin"].Value);
                ret.WorldLogin = Convert.ToString(cimMethodResult.OutParameters["WorldLogin"].Value);
                ret.FabricAssignBootLUN = Convert.ToString(cimMethodResult.OutParameters["FabricAssignBootLUN"].Value);
                ret.FCNVMe = Convert.ToString(cimMethodResult.OutParameters["FCNVMe"].Value);
                ret.HostNQN = Convert.ToString(cimMethodResult.OutParameters["HostNQN"].Value);
                ret.HostID = Convert.ToString(cimMethodResult.OutParameters["HostID"].Value);
                ret.Storage0 = Convert.ToString(cimMethodResult.OutParameters["Storage0"].Value);
                ret.Storage0WWNN = Convert.ToString(cimMethodResult.OutParameters["Storage0WWNN"].Value);
                ret.Storage0WWPN = Convert.ToString(cimMethodResult.OutParameters["Storage0WWPN"].Value);
                ret.Storage0NQN = Convert.ToString(cimMethodResult.OutParameters["Storage0NQN"].Value);
                ret.Storage0ControllerID = Convert.ToString(cimMethodResult.OutParameters["Storage0ControllerID"].Value);
                ret.Storage0NamespaceID = Convert.ToString(cimMethodResult.OutParameters["Storage0NamespaceID"].Value);
                ret.Storage1 = Convert.ToString(cimMethodResult.OutParameters["Storage1"].Value);
                ret.Storage1WWNN = Convert.ToString(cimMethodResult.OutParameters["Storage1WWNN"].Value);
                ret.Storage1WWPN = Convert.ToString(cimMethodResult.OutParameters["Storage1WWPN"].Value);
                ret.Storage1NQN = Convert.ToString(cimMethodResult.OutParameters["Storage1NQN"].Value);
                ret.Storage1ControllerID = Convert.ToString(cimMethodResult.OutParameters["Storage1ControllerID"].Value);
                ret.Storage1NamespaceID = Convert.ToString(cimMethodResult.OutParameters["Storage1NamespaceID"].Value);
                ret.Storage2 = Convert.ToString(cimMethodResult.OutParameters["Storage2"].Value);
                ret.Storage2WWNN = Convert.ToString(cimMethodResult.OutParameters["Storage2WWNN"].Value);
                ret.Storage2WWPN = Convert.ToString(cimMethodResult.OutParameters["Storage2WWPN"].Value);
                ret.Storage2NQN = Convert.ToString(cimMethodResult.OutParameters["Storage2NQN"].Value);
                ret.Storage2ControllerID = Convert.ToString(cimMethodResult.OutParameters["Storage2ControllerID"].Value);
                ret.Storage2NamespaceID = Convert.ToString(cimMethodResult.OutParameters["Storage2NamespaceID"].Value);
                ret.Storage3 = Convert.ToString(cimMethodResult.OutParameters["Storage3"].Value);
                ret.Storage3WWNN = Convert.ToString(cimMethodResult.OutParameters["Storage3WWNN"].Value);
                ret.Storage3WWPN = Convert.ToString(cimMethodResult.OutParameters["Storage3WWPN"].Value);
                ret.Storage3NQN = Convert.ToString(cimMethodResult.OutParameters["Storage3NQN"].Value);
                ret.Storage3ControllerID = Convert.ToString(cimMethodResult.OutParameters["Storage3ControllerID"].Value);
                ret.Storage3NamespaceID = Convert.ToString(cimMethodResult.OutParameters["Storage3NamespaceID"].Value);
                ret.Storage4 = Convert.ToString(cimMethodResult.OutParameters["Storage4"].Value);
                ret.Storage4WWNN = Convert.ToString(cimMethodResult.OutParameters["Storage4WWNN"].Value);
                ret.Storage4WWPN = Convert.ToString(cimMethodResult.OutParameters["Storage4WWPN"].Value);
                ret.Storage4NQN = Convert.ToString(cimMethodResult.OutParameters["Storage4NQN"].Value);
                ret.Storage4ControllerID = Convert.ToString(cimMethodResult.OutParameters["Storage4ControllerID"].Value);
                ret.Storage4NamespaceID = Convert.ToString(cimMethodResult.OutParameters["Storage4NamespaceID"].Value);
                ret.Storage5 = Convert.ToString(cimMethodResult.OutParameters["Storage5"].Value);
                ret.Storage5WWNN = Convert.ToString(cimMethodResult.OutParameters["Storage5WWNN"].Value);
                ret.Storage5WWPN = Convert.ToString(cimMethodResult.OutParameters["Storage5WWPN"].Value);
                ret.Storage5NQN = Convert.ToString(cimMethodResult.OutParameters["Storage5NQN"].Value);
                ret.Storage5ControllerID = Convert.ToString(cimMethodResult.OutParameters["Storage5ControllerID"].Value);
                ret.Storage5NamespaceID = Convert.ToString(cimMethodResult.OutParameters["Storage5NamespaceID"].Value);
                ret.Storage6 = Convert.ToString(cimMethodResult.OutParameters["Storage6"].Value);
                ret.Storage6WWNN = Convert.ToString(cimMethodResult.OutParameters["Storage6WWNN"].Value);
                ret.Storage6WWPN = Convert.ToString(cimMethodResult.OutParameters["Storage6WWPN"].Value);
                ret.Storage6NQN = Convert.ToString(cimMethodResult.OutParameters["Storage6NQN"].Value);
                ret.Storage6ControllerID = Convert.ToString(cimMethodResult.OutParameters["Storage6ControllerID"].Value);
                ret.Storage6NamespaceID = Convert.ToString(cimMethodResult.OutParameters["Storage6NamespaceID"].Value);
                ret.Storage7 = Convert.ToString(cimMethodResult.OutParameters["Storage7"].Value);
                ret.Storage7WWNN = Convert.ToString(cimMethodResult.OutParameters["Storage7WWNN"].Value);
                ret.Storage7WWPN = Convert.ToString(cimMethodResult.OutParameters["Storage7WWPN"].Value);
                ret.Storage7NQN = Convert.ToString(cimMethodResult.OutParameters["Storage7NQN"].Value);
                ret.Storage7ControllerID = Convert.ToString(cimMethodResult.OutParameters["Storage7ControllerID"].Value);
                ret.Storage7NamespaceID = Convert.ToString(cimMethodResult.OutParameters["Storage7NamespaceID"].Value);
                ret.ResultMessage = Convert.ToString(cimMethodResult.OutParameters["ResultMessage"].Value);
                // ReturnValue is taken from the method's return value, the same as on the remote
                // CIM route.
                ret.ReturnValue = Convert.ToUInt32(cimMethodResult.ReturnValue.Value);
                WriteObject(ret);
            }
            else
            {
                // Same filter-style message as the remote route, but the error names "localhost"
                // as the computer.
                String strErrMessage = "((HostHandle LIKE '" + hostHandle[rcount] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[rcount] + "'))";
                ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", strErrMessage, this);
                ThrowTerminatingError(errorRecord);
            }            
            // Close and then Dispose release the local session once the result has been written;
            // the error branch above leaves through the throw before reaching them.
            cimSession.Close();
            cimSession.Dispose();
        }

        /// <summary>
        /// Runs for each input record and picks the route from what is bound. A non-null CimSession
        /// wins. Otherwise a non-null ComputerName selects REST. With neither bound, the local CIM
        /// route runs once per handle pair. Only CimException is caught below, so the terminating
        /// errors raised on every route end the command.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                // CimSession is checked first, so when it is bound ComputerName is never looked
                // at.
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // The Credential parameter is mandatory in the REST set, so this null
                        // check is a second guard that stops the command before any request is
                        // sent.
                        if (null == credential)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord errorRecord = Utils.TerminateExceptionParamertNotFound(className, "Credential", this);
                            ThrowTerminatingError(errorRecord);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }
                        // Unlike the remote CIM route, the REST route checks the counts inline
                        // before its loop rather than in a helper.
                        if (hostHandle.Count() != phyPortHandle.Count())
                        {
                            String strMessage = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, strMessage, this);
                            ThrowTerminatingError(errorRecord);
                        }
                        // With two handle pairs, exactly two addresses are needed; address i is
                        // sent handle pair i.
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            String strMessage = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, strMessage, this);
                            ThrowTerminatingError(errorRecord);
                        }
                        // Each index is handled fully before the next: address check, handle
                        // verification, then the config request. A bad address or unknown pair at
                        // index 1 therefore stops the command after index 0's results are already
                        // written.
                        for ( UInt16 rcount = 0; rcount < ComputerName.Count(); rcount++)
                        {
                            // The address test is delegated to Utils.ValidateIPAddress; a failing
                            // entry ends the command before anything is sent to it.
                            if (!Utils.ValidateIPAddress(ComputerName[rcount]))
                            {
                                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(errorRecord);
                            }
                            // The pair is verified first, so a config request is only sent for a
                            // pair the server reported with ReturnCode 0.
                            if(!ValidateHandlesOnRESTServer(ComputerName[rcount], hostHandle[rcount], phyPortHandle[rcount]))
                            {
                                String strErrMessage = "((HostHandle LIKE '" + hostHandle[rcount] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[rcount] + "'))";
                                ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[rcount]), strErrMessage, this);
                                ThrowTerminatingError(errorRecord);
                            }
                            // For host handle 3 and port handle 7 this builds
                            // "nvmebootconfig?HostHandle=3&PhyPortHandle=7", sent as a Get to the
                            // same fcport resource used for verification.
                            String query = "nvmebootconfig?HostHandle=" + hostHandle[rcount] + "&PhyPortHandle=" + phyPortHandle[rcount];
                            WriteDebug(query.ToString());
                            Collection<PSObject> ret = Utils.ExecuteRESTMethod(ComputerName[rcount], credential, "fcport", query, "Get");

                            // A null reply writes nothing for this index and does not stop the
                            // loop, so the next address is still queried.
                            if (ret != null)
                            {
                                ParseRESTOutput(ret, ComputerName[rcount]);
                            }
                        }
                    }
                    else
                    {
                        // The local route has no session or address array, so only the two handle
                        // arrays have to agree in count.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            String strMessage = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(className, strMessage, this);
                            ThrowTerminatingError(errorRecord);
                        }
                        // ExecuteLocalCimsession is called once per index and opens its own
                        // localhost session each time.
                        for (UInt16 rcount = 0; rcount < hostHandle.Count(); rcount++)
                        {
                            ExecuteLocalCimsession(rcount);
                        }
                    }
                }
                else
                {
                    // ExecuteRemoteCimsession checks the three counts and loops over all indices
                    // itself, so it is called only once per record.
                    ExecuteRemoteCimsession();
                }
            }
            catch (CimException ex)
            {
                // Only CimException is caught, and it is written to the error stream. Terminating
                // errors and other exceptions still propagate.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, null));
            }
        }
    }
}
