/*
 * Resets the firmware statistics of Fibre Channel ports, each picked by a host handle and a
 * physical port handle. It reaches the ports through bound CIM sessions, through a REST service
 * addressed by computer name, or through a localhost CIM session, chosen in that order by
 * ProcessRecord. HostHandle and PhyPortHandle are parallel arrays whose element i names one port.
 * They must match in length with each other and with the session or computer array in use. Each
 * reset writes one reply object holding the return value and result message.
 */
using System;
using System.Linq;
using System.Management.Automation;
using Microsoft.Management.Infrastructure.Options;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using Microsoft.Management.Infrastructure;
using System.ComponentModel.Design;

namespace GarsaRel
{
    //### <summary>
    //### This sample cmdlet to reset statistics.
    //### </summary>
    //### <param name="HostHandle" label = "HostHandle" type="uint32" required="True">Host Handle.</param>
    //### <param name="PhyPortHandle" label = "PhyPortHandle" type="uint64" required="True">Physical port handle.</param>

    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexPortCommonReply))]
    [Cmdlet("Reset", "MRVLFCPortFWStats")]
    public class QuavatraMiviBexCmdletResetPortFWtatistics : PSCmdlet
    {

        //### <summary>
        //### This property, HostHandle, is a unique value that references a specific host object.
        //### </summary>
        private UInt32[] hostHandle;
        /// <summary>
        /// Element i names one port together with PhyPortHandle[i]; on the remote paths it also
        /// pairs with CimSession[i] or ComputerName[i].
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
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
        }

        private UInt64[] phyPortHandle;
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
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
        }

        /// <summary>
        /// Belongs to the CIM parameter set; when bound, ProcessRecord routes everything through
        /// ExecuteRemoteCimsession and ignores ComputerName.
        /// </summary>
        private CimSession[] cimSession;
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public Microsoft.Management.Infrastructure.CimSession[] CimSession
        {
            get
            {
                return cimSession;
            }

            set
            {
                cimSession = value;
            }
        }

        /// <summary>
        /// Belongs to the REST parameter set; every entry is checked with Utils.ValidateIPAddress
        /// before anything is sent to it.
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
            }
        }

        /// <summary>
        /// Used for both REST calls per computer, the handle check and the reset; ProcessRecord
        /// stops with a terminating error when it is null on the REST path.
        /// </summary>
        private PSCredential credential;
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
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
            }
        }
        //### <summary>
        //### The CLASSNAME represents WMI class name.
        //### </summary>
        private String className = "MiviBexFC_Port_Operations";
        /// <summary>
        /// Invoked on the matched port instance with an empty parameter collection, so the reset
        /// takes no inputs.
        /// </summary>
        private String operationName = "ResetFWStats";

        /// <summary>
        /// Confirms on the REST service that the port exists before the reset is sent. For hhdl 1
        /// and phdl 2 it sends a GET for "verifyhandles?HostHandle=1&amp;PhyPortHandle=2" and
        /// returns true on the first object whose ReturnCode is 0.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(String ComputerName, UInt32 hhdl, UInt64 phdl)
        {
            bool retVal = false;
            String url = "verifyhandles?HostHandle=" + hhdl + "&PhyPortHandle=" + phdl;

            WriteDebug(url.ToString());
            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", url, "Get");
            // A null or empty reply returns false, which ProcessRecord reports as no matching
            // port.
            if (output != null)
            {
                foreach (PSObject psobj in output)
                {
                    int retCode = Convert.ToInt32(psobj.Properties["ReturnCode"].Value);
                    if (retCode == 0)
                    {
                        retVal = true;
                        break;
                    }

                }
            }

            return retVal;
        }
        /// <summary>
        /// Writes one QuavatraMiviBexPortCommonReply for each object in the REST reply, stamped
        /// with the target computer name.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, String ComputerName)
        {
            foreach (PSObject psobj in output)
            {
                WriteDebug(psobj.ToString());
                QuavatraMiviBexPortCommonReply properties = new QuavatraMiviBexPortCommonReply();
                int retCode = Convert.ToInt32(psobj.Properties["ReturnCode"].Value);
                // The int is cast to uint, so a negative code such as -1 appears as 4294967295 in
                // the default unchecked context.
                properties.ReturnValue = (uint)retCode;
                properties.ResultMessage = Convert.ToString(psobj.Properties["ResultMessage"].Value);
                properties.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(properties);
            }


        }
        /// <summary>
        /// Serves the CIM parameter set: for each index it finds the port instance on CimSession[i]
        /// and invokes the reset through that same session.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            // Both length checks complete before the loop, so for example HostHandle @(1,2) with a
            // single CimSession fails without resetting anything.
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                string msg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(errRecord);
            }

            if (hostHandle.Count() != CimSession.Count())
            {
                string msg = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                ThrowTerminatingError(errRecord);
            }

            // Runs in index order. A port that cannot be found throws a terminating error, leaving
            // earlier ports reset and later ones untouched.
            for (UInt16 i = 0; i < hostHandle.Count(); i++)
            {
                var query = CimSession[i].EnumerateInstances("root\\qlgcfc", className);
                CimInstance tarinst = null;
                // Keeps the first instance matching both handles; Convert accepts any convertible
                // numeric property type.
                foreach (var inst in query)
                {
                    UInt32 hhndl = Convert.ToUInt32(inst.CimInstanceProperties["HostHandle"].Value);
                    UInt64 phndl = Convert.ToUInt64(inst.CimInstanceProperties["PhyPortHandle"].Value);

                    if (hhndl == HostHandle[i])
                    {
                        if (phndl == PhyPortHandle[i])
                        {
                            tarinst = inst;
                            break;
                        }
                    }
                }


                // No parameters are added, so an empty collection is passed to InvokeMethod.
                CimMethodParametersCollection parameters = new CimMethodParametersCollection();


                WriteVerbose("Created CIM Method Paramters");
                WriteVerbose("Added CIM Method Paramters");
                if (tarinst != null)
                {
                    CimMethodResult rslt = CimSession[i].InvokeMethod("root\\qlgcfc", tarinst, operationName, parameters);

                    WriteVerbose("Done Invoke Method");

                    QuavatraMiviBexPortCommonReply properties = new QuavatraMiviBexPortCommonReply();

                    properties.ReturnValue = Convert.ToUInt32(rslt.ReturnValue.Value);
                    properties.ResultMessage = Convert.ToString(rslt.OutParameters["ResultMessage"].Value);
                    // The computer name comes from the session, which tells results from different
                    // sessions apart.
                    properties.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                    WriteObject(properties);
                }
                else
                {
                    // Describes the missing port in filter form for the error. For example,
                    // HostHandle 1 with PhyPortHandle 2 gives "((HostHandle LIKE '1')) AND
                    // ((PhyPortHandle LIKE '2'))".
                    string msg = "((HostHandle LIKE '" + hostHandle[i] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i] + "'))";
                    ErrorRecord errRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), msg, this);
                    ThrowTerminatingError(errRecord);
                }
            }
        }

        /// <summary>
        /// Runs against "localhost" when no session or address is bound, for HostHandle[i] and
        /// PhyPortHandle[i].
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 i)
        {
            // Opens a separate localhost session for every index it is called with.
            CimSession c = Microsoft.Management.Infrastructure.CimSession.Create("localhost");

            var query = c.EnumerateInstances("root\\qlgcfc", className);
            CimInstance tarinst = null;
            // Without a break, the last matching instance wins. The unboxing casts throw
            // InvalidCastException unless the values are boxed as exactly UInt32 and UInt64.
            foreach (var inst in query)
            {
                UInt32 hhndl = (UInt32)inst.CimInstanceProperties["HostHandle"].Value;
                UInt64 phndl = (UInt64)inst.CimInstanceProperties["PhyPortHandle"].Value;
                if (hhndl == HostHandle[i])
                {
                    if (phndl == PhyPortHandle[i])
                    {
                        tarinst = inst;
                    }
                }
            }



            CimMethodParametersCollection parameters = new CimMethodParametersCollection();


            WriteVerbose("Created CIM Method Paramters");
            WriteVerbose("Added CIM Method Paramters");
            if (tarinst != null)
            {
                CimMethodResult rslt = c.InvokeMethod("root\\qlgcfc", tarinst, operationName, parameters);

                WriteVerbose("Done Invoke Method");

                // The local reply type is written without a computer name.
                QuavatraMiviBexPortCommonReplyLocal properties = new QuavatraMiviBexPortCommonReplyLocal();
                properties.ResultMessage = Convert.ToString(rslt.OutParameters["ResultMessage"].Value);
                properties.ReturnValue = Convert.ToUInt32(rslt.ReturnValue.Value);
                WriteObject(properties);
            }
            else
            {
                string msg = "((HostHandle LIKE '" + hostHandle[i] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i] + "'))";
                ErrorRecord errRecord = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", msg, this);
                ThrowTerminatingError(errRecord);
            }
            // Only reached after a successful invoke, since ThrowTerminatingError does not return.
            c.Close();
            c.Dispose();
        }
        /// <summary>
        /// Picks CimSession first, then ComputerName over REST, then localhost. It runs once per
        /// pipeline record with the values bound at that time.
        /// </summary>
        protected override void ProcessRecord()
        {

            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            // The error records here and below name "MiviBexFC_Port_USCM" rather
                            // than className.
                            ErrorRecord errRecord = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Port_USCM", "Credential", this);
                            ThrowTerminatingError(errRecord);

                        }
                        else
                        {

                            WriteDebug("credential is not null count ");
                        }
                        // On the REST path, HostHandle, PhyPortHandle and ComputerName must all
                        // have the same length.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string msg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(errRecord);
                        }

                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string msg = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(errRecord);
                        }


                        // For each computer: validate the address, confirm the handles exist, then
                        // send the reset. An error at index i stops the loop after earlier
                        // computers were already reset.
                        for (UInt16 i = 0; i < ComputerName.Count(); i++)
                        {
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_USCM", "ComputerName", this);
                                ThrowTerminatingError(errRecord);
                            }

                            if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]))
                            {
                                string msg = "((HostHandle LIKE '" + hostHandle[i] + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i] + "'))";
                                ErrorRecord errRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(System.Convert.ToString(ComputerName[i]), msg, this);
                                ThrowTerminatingError(errRecord);
                            }

                            // The query starts directly with "?", so for handles 1 and 2 the PUT
                            // to the fcportstats resource carries "?HostHandle=1&PhyPortHandle=2".
                            String url = "?HostHandle=" + hostHandle[i] + "&PhyPortHandle=" + phyPortHandle[i];
                            WriteDebug(url.ToString());
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcportstats", url, "Put");
                            // When the reply is null, nothing is written for that computer.
                            if (output != null)
                            {
                                ParseRESTOutput(output, ComputerName[i]);
                            }
                        }
                    }
                    else
                    {
                        // On localhost only the two handle arrays are compared, since no session
                        // or computer array exists to match.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string msg = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(className, msg, this);
                            ThrowTerminatingError(errRecord);
                        }
                        for (UInt16 i = 0; i < hostHandle.Count(); i++)
                        {
                            ExecuteLocalCimsession(i);
                        }
                    }
                }
                else
                {
                    ExecuteRemoteCimsession();
                }


            }
            catch (CimException ex)
            {
                // A CimException is reported as a non-terminating error and ends this record's
                // processing. Terminating errors thrown above are not caught here.
                WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, null));

            }


        }



    }
}
