/*
 * Resets one or more Fibre Channel ports by invoking the `ResetToDefaultSettings` operation of the
 * `MiviBexFC_Port_CTCommand_Diag` CIM class, or by calling a REST endpoint, for each
 * HostHandle/PhyPortHandle pair. The pair arrays are index-aligned: element i of HostHandle goes
 * with element i of PhyPortHandle and, when given, with element i of CimSession or ComputerName.
 * ProcessRecord picks one of three routes from the bound parameters and checks array counts before
 * any indexing, ending the pipeline with a terminating error on a mismatch. Each successful call
 * is turned into a result object that is written to the pipeline.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Management.Infrastructure;

namespace GarsaRel
{
     /// <summary>
     /// Result shape for the remote CIM and REST routes; it is filled from CIM out parameters or
     /// from REST response properties, plus the name of the machine that answered.
     /// </summary>
     public class QuavatraMiviBexPortCTCommnadRestoreDefaults
     {
         public Int32 iIteration;
         /// <summary>
         /// Filled by casting a returned integer straight to ErrorAction, so an integer outside the
         /// enum's named members still yields an enum value, just without a name.
         /// </summary>
         public ErrorAction iStopOnError;
         public String ResultMessage;
         public UInt32 ReturnValue;
         /// <summary>
         /// Set from CimSession.ComputerName on the remote CIM route and from the ComputerName
         /// entry on the REST route.
         /// </summary>
         public String PSComputerName;
         public QuavatraMiviBexPortCTCommnadRestoreDefaults()
         {

         }
     }
    
     /// <summary>
     /// Result shape for the localhost route; it matches the remote shape except that it has no
     /// PSComputerName.
     /// </summary>
     public class QuavatraMiviBexPortCTCommnadRestoreDefaultsLocal
     {
         public Int32 iIteration;
         public ErrorAction iStopOnError;
         public String ResultMessage;
         public UInt32 ReturnValue;
         public QuavatraMiviBexPortCTCommnadRestoreDefaultsLocal()
         {

         }
     }
    /// <summary>
    /// CIM is the default set, so a call with neither CimSession nor ComputerName binds here and
    /// ProcessRecord then takes the localhost route; Credential is mandatory only in the REST set.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [Cmdlet(VerbsCommon.Reset, "MRVLFCPortCTCommandDiagnosticTest")]
    [OutputType(typeof(QuavatraMiviBexPortCTCommnadRestoreDefaults))]
    public class QuavatraMiviBexCmdletsPortCTCommandRestoreDefaults : PSCmdlet
    {
        /// <summary>
        /// Backing arrays for the parameters; ProcessRecord reads them as bound for the current
        /// pipeline record.
        /// </summary>
        private UInt32[] hostHandle;
        private UInt64[] phyPortHandle;
        private CimSession[] cimSession;
        private String[] computerName;
        private PSCredential credential;
        /// <summary>
        /// Used both as the CIM class to enumerate and as the identifier passed to the Utils error
        /// helpers.
        /// </summary>
        private String className = "MiviBexFC_Port_CTCommand_Diag";
        /// <summary>
        /// CIM method invoked on the matched instance, always with an empty parameter collection.
        /// </summary>
        private String operationName = "ResetToDefaultSettings";

        #region Parameters

        /// <summary>
        /// Belongs to every parameter set; its length sets how many ports are processed on every
        /// route.
        /// </summary>
        [Parameter(Position = 0,
        ValueFromPipeline = true,
        ValueFromPipelineByPropertyName = true,
        Mandatory = true)]
        [ValidateNotNull]
        public UInt32[] HostHandle
        {
            get
            {
                return this.hostHandle;
            }
            set
            {
                this.hostHandle = value;
            }
        }

        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt64[] PhyPortHandle
        {
            get
            {
                return this.phyPortHandle;
            }
            set
            {
                this.phyPortHandle = value;
            }
        }

        /// <summary>
        /// When bound, this selects the remote CIM route; each session is used only for the
        /// HostHandle at the same index.
        /// </summary>
        [Parameter(Position = 2, ParameterSetName = "CIM",
         ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get
            {
                return this.cimSession;
            }
            set
            {
                this.cimSession = value;
            }
        }

        /// <summary>
        /// Each entry must pass Utils.ValidateIPAddress before it is used as a REST target.
        /// </summary>
        [Parameter(Position = 3,  ParameterSetName = "REST",
         ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public String[] ComputerName
        {
            get
            {
                return this.computerName;
            }
            set
            {
                this.computerName = value;
            }
        }

        /// <summary>
        /// Mandatory in the REST set, yet ProcessRecord still checks it for null before any REST
        /// call.
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [Credential()]
        public PSCredential Credential
        {
            get
            {
                return this.credential;
            }
            set
            {
                this.credential = value;
            }
        }
        #endregion

        #region PrivateFunctions
        /// <summary>
        /// Compares only the two array lengths, not their contents; for example, HostHandle 1,2
        /// with PhyPortHandle 5 gives 2 against 1, and ThrowTerminatingError stops the cmdlet
        /// before any port is touched.
        /// </summary>
        void ValidateInputArguments()
        {
            if (this.hostHandle.Count<UInt32>() != this.phyPortHandle.Count<UInt64>())
            {
                String messages = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, messages, this);
                this.ThrowTerminatingError(errRecord);
            }
        }

        /// <summary>
        /// Builds a GET on the fcport resource, for example hhdl 3 and phdl 7 give
        /// "verifyhandles?HostHandle=3&amp;PhyPortHandle=7", and returns true as soon as any
        /// returned object has ReturnCode 0; null output, or no zero code, gives false.
        /// </summary>
        bool ValidateHandlesOnRESTServer(String ComputerName, UInt32 hhdl, UInt64 phdl)
        {
            bool retVal = false;
            Collection<PSObject> output = null;
            String Query = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
            this.WriteDebug(Query.ToString());
            output = Utils.ExecuteRESTMethod(ComputerName, this.credential, "fcport", Query, "Get");
            if (output != null)
            {
                foreach (PSObject pso in output)
                {
                    Int32 returnValue = Convert.ToInt32(pso.Properties["ReturnCode"].Value);
                    if (returnValue == 0)
                    {
                        retVal = true;
                        break;
                    }
                }
            }
            return retVal;
        }
        /// <summary>
        /// Writes one result object for each PSObject in the REST response and stamps each with the
        /// given computer name, so several objects from one target all carry that same name.
        /// </summary>
        void ParseRESTOutput(Collection<PSObject> output, String ComputerName)
        {
            foreach (PSObject pso in output)
            {
                this.WriteDebug("Created PhyPortHandles");
                QuavatraMiviBexPortCTCommnadRestoreDefaults mmci = new QuavatraMiviBexPortCTCommnadRestoreDefaults();
                int ret = Convert.ToInt32(pso.Properties["ReturnCode"].Value);
                // ReturnCode is read as Int32 and then cast to uint; in the default unchecked
                // context, -1 becomes 4294967295.
                mmci.ReturnValue = (uint)ret;
                mmci.ResultMessage = Convert.ToString(pso.Properties["ResultMessage"].Value);
                mmci.iIteration = Convert.ToInt32(pso.Properties["iIteration"].Value);
                ret = Convert.ToInt32(pso.Properties["iStopOnError"].Value);
                mmci.iStopOnError = (ErrorAction)ret;
                mmci.PSComputerName = Convert.ToString(ComputerName);
                this.WriteObject(mmci);
            }
        }

        /// <summary>
        /// Checks the session count against HostHandle first and then calls ValidateInputArguments,
        /// so all three arrays have equal length before indexing; each pair is then resolved and
        /// invoked on its own session in order.
        /// </summary>
        void ExecuteRemoteCimsession()
        {
            if (this.hostHandle.Count<UInt32>() != this.cimSession.Count<CimSession>())
            {
                String messages = "Number of 'CimSesion'and  'HostHandle' arguments does not match";
                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, messages, this);
                this.ThrowTerminatingError(errRecord);
            }
            this.ValidateInputArguments();
            for (UInt16 i = 0; i < this.hostHandle.Count<UInt32>(); i++)
            {
                // Enumerates every instance of the class on session i; the pair is then matched on
                // the client side rather than through a filtered query.
                IEnumerable<CimInstance> cmI = this.CimSession[i].EnumerateInstances("root\\qlgcfc",
                                                                this.className);

                CimInstance targetInstance = null;
                foreach (CimInstance cmInstance in cmI)
                {
                    // Convert.ToUInt32 and Convert.ToUInt64 accept whatever numeric type the CIM
                    // property holds, and the loop breaks at the first instance whose handles both
                    // match.
                    UInt32 hhdl = Convert.ToUInt32(cmInstance.CimInstanceProperties["HostHandle"].Value);
                    UInt64 phdl = Convert.ToUInt64(cmInstance.CimInstanceProperties["PhyPortHandle"].Value);
                    if ((hhdl == this.HostHandle[i]) && (phdl == this.PhyPortHandle[i]))
                    {
                        targetInstance = cmInstance;
                        break;
                    }
                }
                // The operation takes no inputs here, so the collection stays empty.
                CimMethodParametersCollection parameters = new CimMethodParametersCollection();
                this.WriteVerbose("Created CIM Method Paramters");
                this.WriteVerbose("Added CIM Method Paramters");
                // A missing pair ends the whole call with a terminating error, but results already
                // written for earlier indexes stay in the pipeline.
                if (targetInstance != null)
                {
                    CimMethodResult cmdletRet = this.CimSession[i].InvokeMethod("root\\qlgcfc",
                                                              targetInstance, this.operationName, parameters);
                    this.WriteVerbose("Done Invoke Method");
                    QuavatraMiviBexPortCTCommnadRestoreDefaults mmci = new QuavatraMiviBexPortCTCommnadRestoreDefaults();
                    mmci.ReturnValue = Convert.ToUInt32(cmdletRet.ReturnValue.Value);
                    mmci.ResultMessage = Convert.ToString(cmdletRet.OutParameters["ResultMessage"].Value);
                    mmci.iIteration = Convert.ToInt32(cmdletRet.OutParameters["iIteration"].Value);
                    mmci.iStopOnError = (ErrorAction)(Convert.ToInt32(cmdletRet.OutParameters["iStopOnError"].Value));
                    mmci.PSComputerName = Convert.ToString(this.CimSession[i].ComputerName);
                    this.WriteObject(mmci);
                }
                else
                {
                    // Only text for the error message; it is not executed. For example, HostHandle
                    // 3 with PhyPortHandle 7 gives "((HostHandle LIKE '3')) AND ((PhyPortHandle
                    // LIKE '7'))".
                    String searchQuery = "((HostHandle LIKE '" + this.HostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + this.PhyPortHandle[i].ToString() + "'))";

                    ErrorRecord errRecord = Utils.TerminateExceptionNoObjectFoundInOperation(this.className, Convert.ToString(this.CimSession[i].ComputerName), searchQuery, this);
                    this.ThrowTerminatingError(errRecord);
                }
            }
        }

        /// <summary>
        /// Uses element i of HostHandle and PhyPortHandle; the caller checks their counts.
        /// </summary>
        void ExecuteLocalCimsession(UInt16 i)
        {
            // A new localhost session is opened for each pair, since ProcessRecord calls this
            // method once per index.
            CimSession lcmsession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
            IEnumerable<CimInstance> cmI = lcmsession.EnumerateInstances("root\\qlgcfc",
                                                                         this.className);

            CimInstance targetInstance = null;
            // The loop has no break, so if several instances match, the last one enumerated is the
            // one invoked.
            foreach (CimInstance cmInstance in cmI)
            {
                // These are unboxing casts, so the property values must be boxed exactly as UInt32
                // and UInt64; any other stored type throws InvalidCastException, which is not a
                // CimException and so is not caught in ProcessRecord.
                UInt32 hhdl = (UInt32)cmInstance.CimInstanceProperties["HostHandle"].Value;
                UInt64 phdl = (UInt64)cmInstance.CimInstanceProperties["PhyPortHandle"].Value;
                if ((hhdl == this.HostHandle[i]) && (phdl == this.PhyPortHandle[i]))
                {
                    targetInstance = cmInstance;
                }
            }
            CimMethodParametersCollection parameters = new CimMethodParametersCollection();
            this.WriteVerbose("Created CIM Method Paramters");
            this.WriteVerbose("Added CIM Method Paramters");
            if (targetInstance != null)
            {
                CimMethodResult cmdletRet = lcmsession.InvokeMethod("root\\qlgcfc",
                                                          targetInstance, this.operationName, parameters);
                this.WriteVerbose("Done Invoke Method");
                // Uses the local result shape, which has no PSComputerName field to set.
                QuavatraMiviBexPortCTCommnadRestoreDefaultsLocal mmci = new QuavatraMiviBexPortCTCommnadRestoreDefaultsLocal();
                mmci.ReturnValue = Convert.ToUInt32(cmdletRet.ReturnValue.Value);
                mmci.ResultMessage = Convert.ToString(cmdletRet.OutParameters["ResultMessage"].Value);
                mmci.iIteration = Convert.ToInt32(cmdletRet.OutParameters["iIteration"].Value);
                mmci.iStopOnError = (ErrorAction)(Convert.ToInt32(cmdletRet.OutParameters["iStopOnError"].Value));
                this.WriteObject(mmci);
            }
            else
            {
                String searchQuery = "((HostHandle LIKE '" + this.hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + this.PhyPortHandle[i].ToString() + "'))";
                ErrorRecord errRecord = Utils.TerminateExceptionNoObjectFoundInOperation(this.className, "localhost", searchQuery, this);
                this.ThrowTerminatingError(errRecord);
            }
            // Reached only after a result has been written; the not-found branch leaves through
            // ThrowTerminatingError before these lines.
            lcmsession.Close();
            lcmsession.Dispose();

        }
        #endregion
        #region Overrides

        /// <summary>
        /// Dispatch: a CimSession selects remote CIM; otherwise ComputerName selects REST; with
        /// neither, each HostHandle/PhyPortHandle pair is used against localhost. Only
        /// CimException is caught here; terminating errors and other exceptions propagate to the
        /// caller.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                // CimSession is checked before ComputerName; since the two belong to different
                // parameter sets, at most one of them can be bound.
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        // REST
                        if (this.credential == null)
                        {
                            this.WriteDebug("credential is null");
                            ErrorRecord errRecord = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            this.ThrowTerminatingError(errRecord);
                        }
                        else
                        {
                            this.WriteDebug("credential is not null count ");
                        }
                        // Handle counts are checked first and the ComputerName count after, so a
                        // mismatch in either stops the cmdlet before any REST request.
                        this.ValidateInputArguments();

                        if (this.hostHandle.Count<UInt32>() != this.ComputerName.Count<String>())
                        {
                            String messages = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, messages, this);
                            this.ThrowTerminatingError(errRecord);
                        }

                        // Each index is checked and run before the next one starts, so a bad
                        // address or an unknown pair at index 2 stops the cmdlet after indexes 0
                        // and 1 have already been reset.
                        for (UInt16 i = 0; i < this.ComputerName.Count<String>(); i++)
                        {
                            if (!Utils.ValidateIPAddress(this.ComputerName[i]))
                            {
                                ErrorRecord errRecord = Utils.TerminateExceptionInvalidArgument(this.className, "ComputerName", this);
                                this.ThrowTerminatingError(errRecord);
                            }


                            // A GET verification runs before the PUT, so a pair unknown to the
                            // server never reaches the reset request.
                            if (!this.ValidateHandlesOnRESTServer(this.ComputerName[i], this.hostHandle[i], this.phyPortHandle[i]))
                            {
                                String searchQuery = "((HostHandle LIKE '" + this.HostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + this.PhyPortHandle[i].ToString() + "'))";

                                ErrorRecord errRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(this.ComputerName[i]), searchQuery, this);
                                this.ThrowTerminatingError(errRecord);
                            }

                            // For example, handles 3 and 7 give
                            // "portctdiagtest?HostHandle=3&PhyPortHandle=7", which is sent as a
                            // PUT to the fcport resource on the same target.
                            String Query = "portctdiagtest?HostHandle=" + hostHandle[i].ToString() + "&PhyPortHandle=" + phyPortHandle[i].ToString();
                            this.WriteDebug(Query.ToString());
                            Collection<PSObject> output = Utils.ExecuteRESTMethod(this.ComputerName[i], this.credential, "fcport", Query, "Put");
                            // A null response writes nothing for this target and raises no error,
                            // and the loop then moves to the next index.
                            if (output != null)
                            {
                                this.ParseRESTOutput(output, this.ComputerName[i]);
                            }
                        }
                    }
                    else
                    {
                        //local
                        this.ValidateInputArguments();
                        // Each index gets its own localhost session and invocation, and a pair
                        // that is not found stops the loop with a terminating error.
                        for (UInt16 i = 0; i < this.hostHandle.Count<UInt32>(); i++)
                        {
                            this.ExecuteLocalCimsession(i);
                        }
                    }

                }
                else
                {
                    //remote Cimsession
                    this.ExecuteRemoteCimsession();
                }
            }
            catch (CimException cimEx)
            {
                // A CIM failure is written to the error stream; the remaining handles in this call
                // are not processed.
                this.WriteError(new ErrorRecord(cimEx, "CimException", ErrorCategory.NotSpecified, null));
            }

        }

        #endregion Overrides
    }
}
