/*
 * Updates the alias of a Fibre Channel virtual port, which is identified by a host handle, a
 * physical port handle and a virtual port handle. ProcessRecord picks one of three paths. With
 * CimSession set, ExecuteRemoteCimsession uses one session per index. With ComputerName set, each
 * target is validated over REST but no alias is changed, and a not-supported result is written.
 * With neither set, ExecuteLocalCimsession opens a localhost session for each index. Every path
 * treats the input arrays as parallel, so index i of each array describes one request, and it
 * writes one result object per matched request.
 */
using System;
using System.Management.Automation;
using System.Collections.ObjectModel;
using Microsoft.Management.Infrastructure;
using System.Net.Http;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Linq;
using System.IO;

namespace GarsaRel
{
    /// <summary>
    /// With CIM as the default set, a call that gives neither CimSession nor ComputerName binds to
    /// CIM with CimSession left null, and ProcessRecord then takes the localhost path.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsData.Update, "MRVLFCVPortAlias")]
    [OutputType(typeof(QuavatraMiviBexUpdateVPortAlias))]
    public class QuavatraMiviBexCmdletsUpdateVPortAlias : PSCmdlet
    {
        /// <summary>
        /// The namespace and class name are used both to enumerate the port instances and to invoke
        /// the method on the chosen instance; className also labels the error records.
        /// </summary>
        string cimNamespace = "root\\qlgcfc";
        string className = "MiviBexFC_VPort_Operations";
        string operationName = "UpdateVPortAlias";
        /// <summary>
        /// Sent as ReturnValue for every target on the REST path, where the alias is not updated.
        /// </summary>
        UInt32 returnValueNotSupported = 38;

        private UInt32[] hostHandle;
        private UInt64[] phyPortHandle;
        private UInt64[] virtualPortHandle;
        private CimSession[] cimSession;
        private string[] computerName;
        private PSCredential credential;
        private string[] aliasName;

        /// <summary>
        /// The handle arrays are matched by position: HostHandle[i], PhyPortHandle[i] and
        /// VirtualPortHandle[i] together identify one virtual port.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt32[] HostHandle { get { return hostHandle; } set { hostHandle = value; } }

        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt64[] PhyPortHandle { get { return phyPortHandle; } set { phyPortHandle = value; } }

        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt64[] VirtualPortHandle { get { return virtualPortHandle; } set { virtualPortHandle = value; } }

        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession { get { return cimSession; } set { cimSession = value; } }

        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName { get { return computerName; } set { computerName = value; } }

        /// <summary>
        /// Mandatory only in the REST set, yet ProcessRecord still checks it for null before any
        /// REST call.
        /// </summary>
        [Parameter(Position = 5, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [Credential()]
        public PSCredential Credential { get { return credential; } set { credential = value; } }

        /// <summary>
        /// This parameter can't be bound from the pipeline, so every alias must be passed directly;
        /// AliasName[i] is the new alias for the port at index i.
        /// </summary>
        [Parameter(Position = 6, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true)]
        [ValidateNotNull]
        public string[] AliasName { get { return aliasName; } set { aliasName = value; } }

        /// <summary>
        /// Sends a GET for the "fcvport" resource whose query string carries all three handles. It
        /// returns true once any returned object has ReturnCode 0, and false when the call yields
        /// null or no object has code 0.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName, UInt32 hhdl, UInt64 phdl, UInt64 vphdl)
        {
            Boolean status = false;
            String myurl = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString() + "&VirtualPortHandle=" + vphdl.ToString();
            WriteDebug(myurl.ToString());
            Collection<PSObject> retCollection = Utils.ExecuteRESTMethod(ComputerName, this.credential, "fcvport", myurl, "Get");
            if (retCollection != null)
            {
                foreach (PSObject p in retCollection)
                {
                    // One success is enough; other entries in the collection are not examined
                    // after the break.
                    if (Convert.ToInt32(p.Properties["ReturnCode"].Value) == 0)
                    {
                        status = true;
                        break;
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// Before any call, checks that the HostHandle count matches PhyPortHandle,
        /// VirtualPortHandle, CimSession and AliasName; the first mismatch ends the command. For
        /// example, two handles with one session stop the command before any alias is sent.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            // Checking if input parameters are having equal number of arguments or not

            if (HostHandle.Count() != PhyPortHandle.Count())
            {
                string message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, message, this);
                ThrowTerminatingError(errorRecord);
            }

            if (HostHandle.Count() != VirtualPortHandle.Count())
            {
                string message = "Number of 'HostHandle' arguments and 'VirtualPortHandle' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, message, this);
                ThrowTerminatingError(errorRecord);
            }

            if (HostHandle.Count() != CimSession.Count())
            {
                string message = "Number of 'HostHandle' agruments and 'CimSession' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, message, this);
                ThrowTerminatingError(errorRecord);
            }

            if (HostHandle.Count() != AliasName.Count())
            {
                string message = "Number of 'HostHandle' and 'AliasName' arguments does not match";
                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, message, this);
                ThrowTerminatingError(errorRecord);
            }


            // Each index uses its own session, so HostHandle[1] is looked up only on
            // CimSession[1].
            for (UInt16 i = 0; i != HostHandle.Count(); i++)
            {
                // Getting access of CIM Instance.
                IEnumerable<CimInstance> cimInstanceEnumerator = this.CimSession[i].EnumerateInstances(this.cimNamespace, this.className);
                // Stays null when no enumerated instance matches all three handles, which sends
                // the loop to the error branch below.
                CimInstance cimInstance = null;

                foreach (CimInstance oInstance in cimInstanceEnumerator)
                {
                    // Convert accepts whatever numeric type the provider returns for these
                    // properties.
                    UInt32 hostHandle = Convert.ToUInt32(oInstance.CimInstanceProperties["HostHandle"].Value);
                    UInt64 phyPortHandle = Convert.ToUInt64(oInstance.CimInstanceProperties["PhyPortHandle"].Value);
                    UInt64 virtualPortHandle = Convert.ToUInt64(oInstance.CimInstanceProperties["VirtualPortHandle"].Value);

                    // All three handles must match; the first match is used and the search stops.
                    if (hostHandle == this.HostHandle[i] && phyPortHandle == this.PhyPortHandle[i] && virtualPortHandle == this.VirtualPortHandle[i])
                    {
                        cimInstance = oInstance;
                        break;
                    }
                }

                //Create the new Method parameters of type MiviBexFC_VPort_Operations.UpdateVPortAlias
                CimMethodParametersCollection cimMethodParamCollection = new CimMethodParametersCollection();
                this.WriteVerbose("Created CIM Method Paramters");


                this.WriteVerbose("Added CIM Method Paramters");
                // The alias travels as an input parameter of the invoked method, one per index.
                cimMethodParamCollection.Add(CimMethodParameter.Create("AliasName", this.AliasName[i], Microsoft.Management.Infrastructure.CimFlags.In));

                if (cimInstance != null)
                {

                    //Invoke the method 
                    CimMethodResult cimMethodInvokeResult = this.CimSession[i].InvokeMethod(this.cimNamespace, cimInstance, this.operationName, cimMethodParamCollection);

                    this.WriteVerbose("Done Invoke Method");

                    QuavatraMiviBexUpdateVPortAlias updateVPortAliasReturn = new QuavatraMiviBexUpdateVPortAlias();
                    // The text comes from the method's ResultMessage out parameter and the numeric
                    // code from its return value, so provider failures show up in the output
                    // object and are not thrown.
                    updateVPortAliasReturn.ResultMessage = Convert.ToString(cimMethodInvokeResult.OutParameters["ResultMessage"].Value);
                    updateVPortAliasReturn.ReturnValue = Convert.ToUInt32(cimMethodInvokeResult.ReturnValue.Value);
                    // Marks each result with the session's computer name so output from several
                    // sessions can be told apart.
                    updateVPortAliasReturn.PSComputerName = Convert.ToString(this.CimSession[i].ComputerName);
                    this.WriteObject(updateVPortAliasReturn);

                }

                else
                {
                    // The query string is only built to describe the failed lookup in the error
                    // record. The terminating error stops the remaining indices, while results
                    // already written for earlier indices stay in the output.
                    string query = "((HostHandle LIKE '" + this.hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + this.phyPortHandle[i].ToString() + "')) AND ((VirtualPortHandle LIKE '" + this.virtualPortHandle[i].ToString() + "'))";
                    ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(this.className, Convert.ToString(this.CimSession[i].ComputerName), query, this);
                    this.ThrowTerminatingError(errorRecord);
                }
            }
        }

        /// <summary>
        /// Uses index i of each array; ProcessRecord checks the lengths before the call.
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 i)
        {

            string computerName = "localhost";

            // A new session is created for every index, so N handles produce N local sessions.
            CimSession cimSession = Microsoft.Management.Infrastructure.CimSession.Create(computerName);

            // Getting access of CIM Instance.
            IEnumerable<CimInstance> cimInstanceEnumerator = cimSession.EnumerateInstances(this.cimNamespace, this.className);
            CimInstance cimInstance = null;

            foreach (CimInstance eCIMInstance in cimInstanceEnumerator)
            {
                // Direct unboxing casts need the property to hold exactly UInt32 and UInt64,
                // unlike the Convert calls on the remote path; any other type throws
                // InvalidCastException.
                UInt32 hostHandle = (UInt32)eCIMInstance.CimInstanceProperties["HostHandle"].Value;
                UInt64 phyPortHandle = (UInt64)eCIMInstance.CimInstanceProperties["PhyPortHandle"].Value;
                UInt64 virtualPortHandle = (UInt64)eCIMInstance.CimInstanceProperties["VirtualPortHandle"].Value;

                // With no break, the loop runs over every instance, and if several match, the last
                // one is kept.
                if (hostHandle == this.HostHandle[i] && phyPortHandle == this.PhyPortHandle[i] && virtualPortHandle == this.VirtualPortHandle[i])
                {
                    cimInstance = eCIMInstance;
                }
            }

            //Create the new Method parameters of type MiviBexFC_VPort_Operations.UpdateVPortAlias
            CimMethodParametersCollection cimMethodParamCollection = new CimMethodParametersCollection();
            cimMethodParamCollection.Add(CimMethodParameter.Create("AliasName", this.AliasName[i], Microsoft.Management.Infrastructure.CimFlags.In));
            this.WriteVerbose("Created CIM Method Paramters");

            this.WriteVerbose("Added CIM Method Paramters");

            if (cimInstance != null)
            {
                //Invoke the method 
                CimMethodResult cimMethodInvokeResult = cimSession.InvokeMethod(this.cimNamespace, cimInstance, this.operationName, cimMethodParamCollection);

                this.WriteVerbose("Done Invoke Method");

                // The local result type has no PSComputerName, because every local call targets
                // localhost.
                QuavatraMiviBexUpdateVPortAliasLocal updateVPortAliasReturn = new QuavatraMiviBexUpdateVPortAliasLocal();
                updateVPortAliasReturn.ResultMessage = Convert.ToString(cimMethodInvokeResult.OutParameters["ResultMessage"].Value);
                updateVPortAliasReturn.ReturnValue = Convert.ToUInt32(cimMethodInvokeResult.ReturnValue.Value);
                this.WriteObject(updateVPortAliasReturn);
            }

            else
            {
                // Same error text as the remote path, with "localhost" as the computer name.
                string query = "((HostHandle LIKE '" + this.hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + this.phyPortHandle[i].ToString() + "')) AND ((VirtualPortHandle LIKE '" + this.virtualPortHandle[i].ToString() + "'))";
                ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(this.className, computerName, query, this);
                this.ThrowTerminatingError(errorRecord);
            }

            // Reached only after a successful invoke, because the error branch above throws first.
            cimSession.Close();
            cimSession.Dispose();

        }

        /// <summary>
        /// The branch depends only on which of CimSession and ComputerName is non-null; CimSession
        /// takes priority. Checks run again for every pipeline record, since the parameters can be
        /// bound from the pipeline.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        //credential check
                        if(this.credential == null)
                        {
                            // A missing credential ends the command before any count checks or
                            // REST calls are made.
                            this.WriteDebug("credential is null.");
                            ErrorRecord errorRecord = Utils.TerminateExceptionParamertNotFound(this.className, "Credential", this);
                            ThrowTerminatingError(errorRecord);
                        }
                        else
                        {
                            this.WriteDebug("credential is not null count.");
                        }



                        // Checking if input parameters are having equal number of arguments or not

                        if (HostHandle.Count() != phyPortHandle.Count())
                        {
                            // The REST path checks counts against ComputerName and leaves
                            // CimSession out, because no session is used here.
                            string message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, message, this);
                            ThrowTerminatingError(errorRecord);
                        }

                        if (HostHandle.Count() != virtualPortHandle.Count())
                        {
                            string message = "Number of 'HostHandle' arguments and 'VirtualPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, message, this);
                            ThrowTerminatingError(errorRecord);
                        }

                        if (HostHandle.Count() != ComputerName.Count())
                        {
                            string message = "Number of 'HostHandle' and 'ComputerName' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, message, this);
                            ThrowTerminatingError(errorRecord);
                        }

                        if (HostHandle.Count() != aliasName.Count())
                        {
                            string message = "Number of 'HostHandle' and 'AliasName' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, message, this);
                            ThrowTerminatingError(errorRecord);
                        }

                        // Processes targets in order. The first invalid address or failed handle
                        // check ends the command, and results already written for earlier targets
                        // are kept.
                        for (ushort i = 0; i != ComputerName.Count(); i++)
                        {
                            // ComputerName[i] must pass Utils.ValidateIPAddress before any request
                            // is sent to it.
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgument("MiviBexFC_VPort_Operations", "ComputerName", this);
                                ThrowTerminatingError(errorRecord);
                            }

                            // The handle check confirms the port exists on that server; failure
                            // raises the same kind of not-found error as the CIM paths, built by
                            // the REST-specific helper.
                            if (!ValidateHandlesOnRESTServer(ComputerName[i], HostHandle[i], PhyPortHandle[i], VirtualPortHandle[i]))
                            {
                                string query = "((HostHandle LIKE '" + this.hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + this.phyPortHandle[i].ToString() + "')) AND ((VirtualPortHandle LIKE '" + this.virtualPortHandle[i].ToString() + "'))";
                                ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(this.ComputerName[i]), query, this);
                                this.ThrowTerminatingError(errorRecord);
                            }

                            // No update request is sent; after validation, every REST target gets
                            // this fixed message and returnValueNotSupported.
                            QuavatraMiviBexUpdateVPortAlias updateVPortAliasReturn = new QuavatraMiviBexUpdateVPortAlias();
                            updateVPortAliasReturn.ResultMessage = "Feature not supported on ESXi !!!";
                            updateVPortAliasReturn.ReturnValue = returnValueNotSupported;
                            updateVPortAliasReturn.PSComputerName = Convert.ToString(ComputerName[i]);
                            this.WriteObject(updateVPortAliasReturn);
                        }

                    }
                    else
                    {
                        // The local path checks three counts only, because it has neither sessions
                        // nor computer names to match.
                        if (HostHandle.Count() != PhyPortHandle.Count())
                        {
                            string message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, message, this);
                            ThrowTerminatingError(errorRecord);
                        }

                        if (HostHandle.Count() != VirtualPortHandle.Count())
                        {
                            string message = "Number of 'HostHandle' arguments and 'VirtualPortHandle' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, message, this);
                            ThrowTerminatingError(errorRecord);
                        }

                        if (HostHandle.Count() != AliasName.Count())
                        {
                            string message = "Number of 'HostHandle' and 'AliasName' arguments does not match";
                            ErrorRecord errorRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, message, this);
                            ThrowTerminatingError(errorRecord);
                        }

                        // Each index is handled separately, so a terminating error at index 2
                        // leaves results for indices 0 and 1 already written.
                        for (UInt16 i = 0; i < hostHandle.Count(); i++)
                        {
                            this.ExecuteLocalCimsession(i);
                        }
                    }

                }
                else
                {
                    this.ExecuteRemoteCimsession();
                }


            }
            catch (CimException e)
            {
                // Only CimException is caught, and it is written as a non-terminating error, so
                // later pipeline records still run. The indices left in the failed record are
                // skipped, and terminating errors raised above pass through unchanged.
                this.WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, this.className));
            }

        }

    }

    /// <summary>
    /// Output for the remote CIM and REST paths, where PSComputerName records the target.
    /// </summary>
    public class QuavatraMiviBexUpdateVPortAlias
    {
        public string ResultMessage;
        public UInt32 ReturnValue;
        public string PSComputerName;
    }
    /// <summary>
    /// Output for the localhost path, which has no computer name field.
    /// </summary>
    public class QuavatraMiviBexUpdateVPortAliasLocal
    {
        public string ResultMessage;
        public UInt32 ReturnValue;
    }


}
