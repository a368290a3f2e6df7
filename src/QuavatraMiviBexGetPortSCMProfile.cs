/*
 * Reads the USCM profile of Fibre Channel ports, each named by a HostHandle and PhyPortHandle
 * pair, and writes one profile object per reply. ProcessRecord picks the route. With CimSession,
 * ExecuteRemoteCimsession invokes GetPortUSCMProfile on the matching MiviBexFC_Port_USCM instance
 * in root\qlgcfc through the i-th session. With neither CimSession nor ComputerName,
 * ExecuteLocalCimsession does the same over a localhost session per pair. With ComputerName, a
 * verifyhandles GET confirms each pair before a uscmprofile GET, and ParseRESTOutput maps the
 * replies. The remote and REST routes emit QuavatraMiviBexGetPortSCMProfile, while the local route
 * emits the variant without PSComputerName.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Management.Infrastructure;
using CimSession = Microsoft.Management.Infrastructure.CimSession;
using System.Collections.ObjectModel;
using System.Collections.Generic;



namespace GarsaRel
{
    /// <summary>
    /// With CIM as the default set, passing only HostHandle and PhyPortHandle binds here with
    /// CimSession null, and ProcessRecord takes that as the local route.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet("Get", "MRVLFCPortSCMProfile")]
    [OutputType(typeof(QuavatraMiviBexDportValue))]

    public class QuavatraMiviBexCmdletGetPortSCMProfile : PSCmdlet
    {
        /// <summary>
        /// Index i of this array and of phyPortHandle together pick one port. For example,
        /// HostHandle 5,5 with PhyPortHandle 100,200 asks for two ports on the same host handle.
        /// </summary>
        private UInt32[] hostHandle;
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, Position = 0)]
        [ValidateNotNull]
        public UInt32[] HostHandle
        {
            get
            {
                return hostHandle;
            }
            set
            {
                hostHandle = value;
            }
        } // HostHandle

        /// <summary>
        /// Its length must equal hostHandle's. Every route checks this first and ends the command
        /// with a terminating error on a mismatch.
        /// </summary>
        private UInt64[] phyPortHandle;
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, Position = 1)]
        [ValidateNotNull]
        public UInt64[] PhyPortHandle
        {
            get
            {
                return phyPortHandle;
            }
            set
            {
                phyPortHandle = value;
            }
        } // PhyPortHandle


        /// <summary>
        /// CIM set only. When given, it must hold one session per handle pair, and session i is
        /// queried for pair i.
        /// </summary>
        private CimSession[] cimSession;
        [Parameter(Mandatory = false, Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get
            {
                return cimSession;
            }
            set
            {
                cimSession = value;
            } // CimSession
        }

        /// <summary>
        /// REST set only. Entry i is the address queried for pair i and must pass
        /// Utils.ValidateIPAddress.
        /// </summary>
        private string[] computerName;
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get
            {
                return computerName;
            }
            set
            {
                computerName = value;
            } // ComputerName
        }

        /// <summary>
        /// Sent with both the verifyhandles and the uscmprofile request to every computer.
        /// ProcessRecord ends the command if it is null.
        /// </summary>
        private PSCredential credential;
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, Position = 4, ParameterSetName = "REST")]
        [Credential]
        public PSCredential Credential
        {
            get
            {
                return credential;
            }
            set
            {
                credential = value;
            } // Credential
        }

        /////////////////////////////////////////////////// Validate Handles on REST server /////////////////////////////////////////////////////////
        private bool ValidateHandlesOnRESTServer(string ComputerName, UInt32 hhdl, UInt64 phdl)
        {
            // Becomes true on the first returned object whose ReturnCode is 0. A null collection,
            // or one with no zero code, leaves it false.
            bool input = false;
            
            // Example: hhdl 5 and phdl 100 give verifyhandles?HostHandle=5&PhyPortHandle=100.
            string strUri = "verifyhandles?HostHandle=" + hhdl + "&PhyPortHandle=" + phdl;

            WriteDebug(strUri.ToString());
            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", strUri, "Get");

            if ((output != null))
            {
                foreach (PSObject result in output)
                {
                    if (Convert.ToInt32(result.Properties["ReturnCode"].Value) == 0)
                    {
                        input = true;
                        break;
                    }
                }
            }

            return input;
        }
        /////////////////////////////////////////////////// End of Validate Handles on REST server /////////////////////////

        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {

            // Each returned PSObject becomes its own profile object, so one request can write
            // several profiles, or none if the collection is empty.
            foreach (PSObject result in output)
                {
                    WriteDebug(result.ToString());
                    QuavatraMiviBexGetPortSCMProfile scmProfile = new QuavatraMiviBexGetPortSCMProfile();
                    int retCode = Convert.ToInt32(result.Properties["ReturnCode"].Value);
                    // The int ReturnCode is cast to UInt32; in the default unchecked context, -1
                    // becomes 4294967295.
                    scmProfile.ReturnValue = (UInt32)retCode;
                    scmProfile.ResultMessage = Convert.ToString(result.Properties["ResultMessage"].Value);
                    // Convert.ToString turns a null property value into an empty string, so a
                    // profile setting whose value is null shows as empty rather than null.
                    scmProfile.NodeName = Convert.ToString(result.Properties["NodeName"].Value);
                    scmProfile.PortName = Convert.ToString(result.Properties["PortName"].Value);
                    scmProfile.PortID = Convert.ToString(result.Properties["PortID"].Value);
                    scmProfile.USCMConfigurationStatus = Convert.ToString(result.Properties["USCMConfigurationStatus"].Value);
                    scmProfile.USCMCongestionProfileManagement = Convert.ToString(result.Properties["USCMCongestionProfileManagement"].Value);
                    scmProfile.USCMCongestionProfileActivation = Convert.ToString(result.Properties["USCMCongestionProfileActivation"].Value);
                    // Tags the profile with the address it was requested from, not with any name
                    // reported by the server.
                    scmProfile.PSComputerName = Convert.ToString(ComputerName);

                WriteObject(scmProfile);
                }

        }



        /// <summary>
        /// Both length checks come before the loop, so a count mismatch stops the command before
        /// any session is queried.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            if (hostHandle.Count() != phyPortHandle.Count())
            {
                string errMsg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(err);
            }

            //Number of CimSession, HostHandle and PhyPortHandle Arguments should be same
            if (hostHandle.Count() != CimSession.Count())
            {
                // Example: three handle pairs need exactly three sessions, and session 2 is asked
                // only about pair 2.
                string errMsg = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(err);
            }

            //Iterate through each cimssion
            for (UInt16 count = 0; count < hostHandle.Count(); count++)
            {
                // Lists every MiviBexFC_Port_USCM instance on this session. The break below keeps
                // the first instance whose two handle properties equal this pair.
                IEnumerable<CimInstance> result = CimSession[count].EnumerateInstances("root\\qlgcfc", className);
                CimInstance cimInstanceToPass = null;
                foreach (CimInstance instance in result)
                {
                    UInt32 hostHandle = Convert.ToUInt32(instance.CimInstanceProperties["HostHandle"].Value);
                    UInt64 phyPortHandle = Convert.ToUInt64(instance.CimInstanceProperties["PhyPortHandle"].Value);
                    if ((hostHandle == HostHandle[count]) && (phyPortHandle == PhyPortHandle[count]))
                    {
                        cimInstanceToPass = instance;
                        break;
                    }
                }
                // GetPortUSCMProfile is invoked with this empty collection, so the port is chosen
                // only by the instance passed in.
                CimMethodParametersCollection methodParameters = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");

                if (cimInstanceToPass != null)
                {

                    // The profile values come back as out parameters of this call on the session
                    // that listed the instance, and each one is copied into the result below.
                    CimMethodResult cimMethodResult = CimSession[count].InvokeMethod("root\\qlgcfc", cimInstanceToPass, operationName, methodParameters);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexGetPortSCMProfile scmProfile = new QuavatraMiviBexGetPortSCMProfile();
                    scmProfile.NodeName = Convert.ToString(cimMethodResult.OutParameters["NodeName"].Value);
                    scmProfile.PortName = Convert.ToString(cimMethodResult.OutParameters["PortName"].Value);
                    scmProfile.PortID = Convert.ToString(cimMethodResult.OutParameters["PortID"].Value);
                    scmProfile.USCMConfigurationStatus = Convert.ToString(cimMethodResult.OutParameters["USCMConfigurationStatus"].Value);
                    scmProfile.USCMCongestionProfileManagement = Convert.ToString(cimMethodResult.OutParameters["USCMCongestionProfileManagement"].Value);
                    scmProfile.USCMCongestionProfileActivation = Convert.ToString(cimMethodResult.OutParameters["USCMCongestionProfileActivation"].Value);
                    // The method's own ReturnValue is stored beside ResultMessage, so callers can
                    // tell a failed query from one that returned empty settings.
                    scmProfile.ReturnValue = Convert.ToUInt32(cimMethodResult.ReturnValue.Value);
                    scmProfile.ResultMessage = Convert.ToString(cimMethodResult.OutParameters["ResultMessage"].Value);
                    // Taken from the session rather than from the handles, so results from several
                    // sessions can be told apart.
                    scmProfile.PSComputerName = Convert.ToString(CimSession[count].ComputerName);
                    WriteObject(scmProfile);
                }
                else
                {
                    // Example: pair (5,100) is reported as ((HostHandle LIKE '5')) AND
                    // ((PhyPortHandle LIKE '100')). The terminating error skips all later pairs.
                    string inputString = "((HostHandle LIKE '" + hostHandle[count] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[count] + "'))";
                    ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[count].ComputerName), inputString, this);
                    ThrowTerminatingError(err);
                }
            }
        }

        /// <summary>
        /// Without a CimSession or ComputerName, the handle pair at index count is used locally.
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 count)
        {
            // A separate localhost session is opened for each index, and it is closed and disposed
            // at the end of this call.
            CimSession cimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> result = cimSession.EnumerateInstances("root\\qlgcfc", className);
            CimInstance cimInstanceToPass = null;
            // This loop runs over every instance without a break, so when several instances match,
            // the last match is the one queried.
            foreach (CimInstance instance in result)
            {
                // The direct casts require the properties to hold exactly UInt32 and UInt64
                // values, unlike the Convert calls on the remote route.
                UInt32 hostHandle = (UInt32)(instance.CimInstanceProperties["HostHandle"].Value);
                UInt64 phyPortHandle = (UInt64)(instance.CimInstanceProperties["PhyPortHandle"].Value);
                if ((hostHandle == HostHandle[count]) && (phyPortHandle == PhyPortHandle[count]))
                {
                    cimInstanceToPass = instance;
                }
            }
            CimMethodParametersCollection methodParameters = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");
            if (cimInstanceToPass != null)
            {

                CimMethodResult cimMethodResult = cimSession.InvokeMethod("root\\qlgcfc", cimInstanceToPass, operationName, methodParameters);
                WriteVerbose("Done Invoke Method");
                // The local result type has no PSComputerName, so nothing records the host here.
                QuavatraMiviBexGetPortSCMProfileLocal scmProfile = new QuavatraMiviBexGetPortSCMProfileLocal();
                scmProfile.NodeName = Convert.ToString(cimMethodResult.OutParameters["NodeName"].Value);
                scmProfile.PortName = Convert.ToString(cimMethodResult.OutParameters["PortName"].Value);
                scmProfile.PortID = Convert.ToString(cimMethodResult.OutParameters["PortID"].Value);
                scmProfile.USCMConfigurationStatus = Convert.ToString(cimMethodResult.OutParameters["USCMConfigurationStatus"].Value);
                scmProfile.USCMCongestionProfileManagement = Convert.ToString(cimMethodResult.OutParameters["USCMCongestionProfileManagement"].Value);
                scmProfile.USCMCongestionProfileActivation = Convert.ToString(cimMethodResult.OutParameters["USCMCongestionProfileActivation"].Value);
                scmProfile.ResultMessage = Convert.ToString(cimMethodResult.OutParameters["ResultMessage"].Value);
                scmProfile.ReturnValue = Convert.ToUInt32(cimMethodResult.ReturnValue.Value);
                WriteObject(scmProfile);
            }
            else
            {
                // The error names "localhost" as the computer, because that is the only place this
                // route looks.
                string inputString = "((HostHandle LIKE '" + hostHandle[count] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[count] + "'))";
                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", inputString, this);
                ThrowTerminatingError(err);
            }
            cimSession.Close();
            cimSession.Dispose();
        }

        /// <summary>
        /// Chooses the route by which parameters are non-null. CimSession wins over ComputerName,
        /// and with neither the profile is read locally for each pair.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {

                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // A null credential ends the command with a terminating
                        // parameter-not-found error before any length checks or requests.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            var err = Utils.TerminateExceptionParamertNotFound(className, "Credential", this);
                            ThrowTerminatingError(err);
                        }
                        else
                        {
                           WriteDebug("credential is not null count ");
                        }

                        if (hostHandle.Count() != phyPortHandle.Count())
                        {
                            string errMsg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(err);
                        }


                        //Number of ComputerName, HostHandle and PhyPortHandle Arguments should be same
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            // Example: two handle pairs need exactly two ComputerName entries, and
                            // entry i is asked for pair i.
                            string errMsg = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(err);
                        }

                        // Computers are handled in order. A failure at a later index stops the
                        // command after the earlier profiles have already been written.
                        for (UInt16 count = 0; count < ComputerName.Count(); count++)
                        {
                            // An address that Utils.ValidateIPAddress rejects ends the command
                            // before any request is sent to it.
                            if (Utils.ValidateIPAddress(ComputerName[count]) == false)
                            {
                                var err = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(err);
                            }

                            // The pair is confirmed with a separate request first, so an unknown
                            // pair ends the command before the profile is requested.
                            if(ValidateHandlesOnRESTServer(ComputerName[count], hostHandle[count], phyPortHandle[count]) == false)
                            {
                                string inputString = "((HostHandle LIKE '" + hostHandle[count] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[count] + "'))";
                                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[count]), inputString, this);
                                ThrowTerminatingError(err);
                            }

                            // Example: pair (5,100) gives
                            // uscmprofile?HostHandle=5&PhyPortHandle=100, which is sent with the
                            // GET verb to the fcport resource.
                            string strUri = "uscmprofile?HostHandle=" + hostHandle[count] + "&PhyPortHandle=" + phyPortHandle[count];
                            WriteDebug(strUri.ToString());
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName[count], credential, "fcport", strUri, "Get");

                            // If the request returns null, no profile is written for this computer
                            // and the loop continues.
                            if ((output != null))
                            {
                                ParseRESTOutput(output, ComputerName[count]);
                            }
                        }

                    }
                    else
                    {
                        // Only the two handle arrays are compared here, since the local route has
                        // no session or computer list.
                        if (hostHandle.Count() != phyPortHandle.Count())
                        {
                            string errMsg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(err);
                        }
                        // Each index triggers one ExecuteLocalCimsession call, and with it one
                        // localhost session and at most one profile object.
                        for (UInt16 count = 0; count < hostHandle.Count(); count++)
                        {
                            ExecuteLocalCimsession(count);
                        }
                    }
                }
                else
                {
                    // ExecuteRemoteCimsession repeats the handle length check and adds the session
                    // count check.
                    ExecuteRemoteCimsession();
                }
            }
            catch (CimException e)
            {
                // Only CIM failures are caught here, and they are written to the error stream.
                // Terminating errors raised above still propagate.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, null));
            }

        }
        /// <summary>
        /// Used both as the CIM class listed in root\qlgcfc and as the label passed to the Utils
        /// error builders.
        /// </summary>
        private string className = "MiviBexFC_Port_USCM";
        /// <summary>
        /// Must name a method on the MiviBexFC_Port_USCM class that returns these profile values as
        /// out parameters.
        /// </summary>
        private string operationName = "GetPortUSCMProfile";
    }


    /// <summary>
    /// Profile result for the remote CIM and REST routes. Every string field is copied with
    /// Convert.ToString, from an out parameter or from a REST property of the same name.
    /// </summary>
    public class QuavatraMiviBexGetPortSCMProfile
    {
        /// <summary>
        /// Set from the NodeName out parameter on the CIM route, or from the NodeName property of
        /// the REST reply.
        /// </summary>
        public string NodeName;
        public string PortName;
        public string PortID;
        public string USCMConfigurationStatus;
        public string USCMCongestionProfileManagement;
        public string USCMCongestionProfileActivation;
        /// <summary>
        /// Holds the server's or the method's message text next to ReturnValue, on every route.
        /// </summary>
        public string ResultMessage;
        /// <summary>
        /// On the CIM route this is the invoked method's ReturnValue; on REST it is the ReturnCode
        /// cast from int.
        /// </summary>
        public UInt32 ReturnValue;
        /// <summary>
        /// Set from the session's ComputerName on the CIM route and from the given address on REST.
        /// </summary>
        public string PSComputerName;
    }

    /// <summary>
    /// Result for the local route only. It has the same fields as QuavatraMiviBexGetPortSCMProfile
    /// except PSComputerName.
    /// </summary>
    public class QuavatraMiviBexGetPortSCMProfileLocal
    {
        public string NodeName;
        public string PortName;
        public string PortID;
        public string USCMConfigurationStatus;
        public string USCMCongestionProfileManagement;
        public string USCMCongestionProfileActivation;
        public string ResultMessage;
        /// <summary>
        /// Taken from the invoked method's ReturnValue through Convert.ToUInt32.
        /// </summary>
        public UInt32 ReturnValue;
    }

}
