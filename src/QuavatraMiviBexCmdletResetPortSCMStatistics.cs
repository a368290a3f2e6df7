/*
 * Invokes the ResetUSCMCounters CIM method, or a uscmstats REST POST, on Fibre Channel ports, each
 * named by a HostHandle and PhyPortHandle pair. ProcessRecord picks one of three routes. With
 * CimSession, ExecuteRemoteCimsession pairs the i-th session with the i-th handle pair, finds the
 * matching MiviBexFC_Port_USCM instance in root\qlgcfc and invokes the method on it. With neither
 * CimSession nor ComputerName, ExecuteLocalCimsession does the same over a new localhost session
 * per pair. With ComputerName, a verifyhandles GET confirms each pair before the POST, and
 * ParseRESTOutput writes the replies. All routes read the handle arrays by index, so their lengths
 * must agree.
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
    /// CIM is the default parameter set, so a call that passes only the two handle arrays binds
    /// here with CimSession left null, and ProcessRecord then takes the local route.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet("Reset", "MRVLFCPortSCMStatistics")]
    [OutputType(typeof(QuavatraMiviBexDportValue))]

    public class QuavatraMiviBexCmdletResetPortSCMStatistics : PSCmdlet
    {
        /// <summary>
        /// Read by index together with phyPortHandle: element i of both arrays names one port. For
        /// example, HostHandle 1,2 with PhyPortHandle 10,20 means the ports (1,10) and (2,20).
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
        /// Must be as long as hostHandle. Each route checks this before indexing, and a mismatch
        /// ends the command with a terminating error.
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
        /// Belongs only to the CIM set. When given, it needs one session per handle pair, used in
        /// the same order as the pairs.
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
        /// Belongs only to the REST set. Each entry must pass Utils.ValidateIPAddress and is
        /// matched with the handle pair at the same index.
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
        /// Mandatory in the REST set and passed with every REST call to every computer.
        /// ProcessRecord still checks it for null before the first call.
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
            // Stays false unless the verifyhandles GET returns a non-null collection holding at
            // least one object with ReturnCode 0. A false result makes the caller raise a
            // terminating not-found error.
            bool input = false;
            
            // Example: hhdl 3 and phdl 9 give verifyhandles?HostHandle=3&PhyPortHandle=9, which is
            // sent with GET to the fcport resource on that computer.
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

            // Writes one reply object for each returned PSObject, tagged with the computer it came
            // from. An empty collection writes nothing.
            foreach (PSObject result in output)
                {
                    WriteDebug(result.ToString());
                    QuavatraMiviBexPortCommonReply QuavatraMiviBexPortCommonReply = new QuavatraMiviBexPortCommonReply();
                    int retCode = Convert.ToInt32(result.Properties["ReturnCode"].Value);
                    // ReturnCode is read as an int and then cast to UInt32. In the default
                    // unchecked context, a negative code such as -1 becomes 4294967295.
                    QuavatraMiviBexPortCommonReply.ReturnValue = (UInt32)retCode;
                    QuavatraMiviBexPortCommonReply.ResultMessage = Convert.ToString(result.Properties["ResultMessage"].Value);
                    QuavatraMiviBexPortCommonReply.PSComputerName = Convert.ToString(ComputerName);

                WriteObject(QuavatraMiviBexPortCommonReply);
                }

        }



        /// <summary>
        /// Both length checks run before the loop, so a count mismatch stops the command before any
        /// session has had its counters reset.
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
                // Example: with two handle pairs, exactly two sessions are needed; session 0 gets
                // pair 0 and session 1 gets pair 1.
                string errMsg = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                ThrowTerminatingError(err);
            }

            //Iterate through each cimssion
            for (UInt16 count = 0; count < hostHandle.Count(); count++)
            {
                // Enumerates every MiviBexFC_Port_USCM instance on this session and keeps the
                // first one whose HostHandle and PhyPortHandle both equal the pair at this index.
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
                // The CIM method is invoked with this empty parameter collection, so no input
                // parameters are sent.
                CimMethodParametersCollection methodParameters = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");

                if (cimInstanceToPass != null)
                {

                    // The method is invoked on the same session the instance came from. Its
                    // ReturnValue and its ResultMessage out parameter go into the reply together
                    // with that session's ComputerName.
                    CimMethodResult cimMethodResult = CimSession[count].InvokeMethod("root\\qlgcfc", cimInstanceToPass, operationName, methodParameters);
                    WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexPortCommonReply QuavatraMiviBexPortCommonReply = new QuavatraMiviBexPortCommonReply();
                    QuavatraMiviBexPortCommonReply.ReturnValue = Convert.ToUInt32(cimMethodResult.ReturnValue.Value);
                    QuavatraMiviBexPortCommonReply.ResultMessage = Convert.ToString(cimMethodResult.OutParameters["ResultMessage"].Value);
                    QuavatraMiviBexPortCommonReply.PSComputerName = Convert.ToString(CimSession[count].ComputerName);
                    WriteObject(QuavatraMiviBexPortCommonReply);
                }
                else
                {
                    // Renders the missing pair for the error message; for example, pair (3,9)
                    // gives ((HostHandle LIKE '3')) AND ((PhyPortHandle LIKE '9')). The
                    // terminating error ends the loop, so later pairs are not processed.
                    string inputString = "((HostHandle LIKE '" + hostHandle[count] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[count] + "'))";
                    ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[count].ComputerName), inputString, this);
                    ThrowTerminatingError(err);
                }
            }
        }

        /// <summary>
        /// Resets the handle pair at index count on the local machine.
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 count)
        {
            // A new localhost session is created on every call, so resetting N pairs opens N
            // sessions in turn.
            CimSession cimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> result = cimSession.EnumerateInstances("root\\qlgcfc", className);
            CimInstance cimInstanceToPass = null;
            // The loop has no break, so if several instances match, the last one found is the one
            // used.
            foreach (CimInstance instance in result)
            {
                // These values are unboxed with direct casts rather than Convert, so the
                // properties must already hold UInt32 and UInt64 values.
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
                // The local reply type is filled without a PSComputerName.
                QuavatraMiviBexPortCommonReplyLocal QuavatraMiviBexPortCommonReply = new QuavatraMiviBexPortCommonReplyLocal();
                QuavatraMiviBexPortCommonReply.ResultMessage = Convert.ToString(cimMethodResult.OutParameters["ResultMessage"].Value);
                QuavatraMiviBexPortCommonReply.ReturnValue = Convert.ToUInt32(cimMethodResult.ReturnValue.Value);
                WriteObject(QuavatraMiviBexPortCommonReply);
            }
            else
            {
                string inputString = "((HostHandle LIKE '" + hostHandle[count] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[count] + "'))";
                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", inputString, this);
                ThrowTerminatingError(err);
            }
            cimSession.Close();
            cimSession.Dispose();
        }

        /// <summary>
        /// Picks the route. A non-null CimSession goes to the remote CIM path. Otherwise a non-null
        /// ComputerName goes to REST. With neither, each pair is reset locally.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {

                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // The check runs before any handle checks or REST calls. A null credential
                        // ends the command with a terminating parameter-not-found error.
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
                            // Example: with two handle pairs, ComputerName must hold exactly two
                            // entries, and the i-th computer gets the i-th pair.
                            string errMsg = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(err);
                        }

                        // Computers are validated, checked and reset one after another. A failure
                        // on a later computer stops the command after the earlier computers have
                        // already been reset.
                        for (UInt16 count = 0; count < ComputerName.Count(); count++)
                        {
                            // An entry that Utils.ValidateIPAddress rejects raises a terminating
                            // invalid-argument error before any request goes to that computer.
                            if (Utils.ValidateIPAddress(ComputerName[count]) == false)
                            {
                                var err = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(err);
                            }

                            // The handle pair is confirmed on the server before the reset is
                            // posted, so an unknown pair ends the command without a POST to that
                            // computer.
                            if(ValidateHandlesOnRESTServer(ComputerName[count], hostHandle[count], phyPortHandle[count]) == false)
                            {
                                string inputString = "((HostHandle LIKE '" + hostHandle[count] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[count] + "'))";
                                ErrorRecord err = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[count]), inputString, this);
                                ThrowTerminatingError(err);
                            }

                            // Example: pair (3,9) gives uscmstats?HostHandle=3&PhyPortHandle=9,
                            // which is sent with the POST verb to the fcport resource.
                            string strUri = "uscmstats?HostHandle=" + hostHandle[count] + "&PhyPortHandle=" + phyPortHandle[count];
                            WriteDebug(strUri.ToString());
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName[count], credential, "fcport", strUri, "Post");

                            // A null result writes nothing for this computer, and the loop moves
                            // on to the next one.
                            if ((output != null))
                            {
                                ParseRESTOutput(output, ComputerName[count]);
                            }
                        }

                    }
                    else
                    {
                        // The local route checks only the two handle arrays against each other,
                        // since there is no session or computer list to match.
                        if (hostHandle.Count() != phyPortHandle.Count())
                        {
                            string errMsg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord err = Utils.TerminateExceptionInvalidArgumentCount(className, errMsg, this);
                            ThrowTerminatingError(err);
                        }

                        // Each index gets its own ExecuteLocalCimsession call, and so its own
                        // localhost session.
                        for (UInt16 count = 0; count < hostHandle.Count(); count++)
                        {
                            ExecuteLocalCimsession(count);
                        }
                    }
                }
                else
                {
                    // ExecuteRemoteCimsession runs its own length checks, including the CimSession
                    // count.
                    ExecuteRemoteCimsession();
                }
            }
            catch (CimException e)
            {
                // A CimException from any route leaves the loop and is written as a
                // non-terminating error, so pairs after the failing one are not processed.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, null));
            }

        }
        /// <summary>
        /// Names the CIM class enumerated in root\qlgcfc. It is also passed to the Utils error
        /// builders to label the errors.
        /// </summary>
        private string className = "MiviBexFC_Port_USCM";
        /// <summary>
        /// This must name a method of the MiviBexFC_Port_USCM class in root\qlgcfc.
        /// </summary>
        private string operationName = "ResetUSCMCounters";
    }

}
