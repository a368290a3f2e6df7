/*
 * Provides a PowerShell cmdlet that runs the SaveBootConfig CIM method of the
 * MiviBexFC_Port_BootConfig class in namespace root\qlgcfc for one or more ports, passing a
 * boot-configuration XML file name for each. Each port is named by a host handle and a physical
 * port handle. ProcessRecord picks one of three routes: caller-supplied CIM sessions through
 * ExecuteRemoteCimsession, one REST server per ComputerName with a credential, or a new local CIM
 * session per port through ExecuteLocalCimsession. Each route checks that the parallel input
 * arrays have equal lengths, handles element i of every array together, and writes one result
 * object per call. A bad argument or a port that cannot be found stops the cmdlet with a
 * terminating error, while a CimException becomes a non-terminating error.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Security;

//CIM Namespace
using Microsoft.Management.Infrastructure;

namespace GarsaRel
{
    /// <summary>
    /// Registered as Save-MRVLFCBootConfigToXMLFile. When neither CimSession nor
    /// ComputerName/Credential is bound, the default CIM set applies and CimSession stays null, so
    /// ProcessRecord takes the local-session route.
    /// </summary>
    [Cmdlet(VerbsData.Save, "MRVLFCBootConfigToXMLFile")]
    [OutputType(typeof(QuavatraMiviBexPortOperation))]
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    public class QuavatraMiviBexCmdletPortSaveBootConfigToXMLFile : PSCmdlet
    {
        // The purpose of this cmdlet is to save boot xml to file

        // BootConfig Class and SaveBootConfig Method
        private string className = "MiviBexFC_Port_BootConfig";

        /// <summary>
        /// Invoked on the matched instance in both CIM routes; the REST route does not use it and
        /// calls the biosbootconfigoperations resource instead.
        /// </summary>
        private string operationName = "SaveBootConfig";

        //Input Parameter
        private UInt32[] hostHandle;
        /// <summary>
        /// Mandatory in every parameter set; element i pairs with PhyPortHandle[i], and the lengths
        /// are compared before any port is processed.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt32[] HostHandle
        {
            get { return hostHandle; }
            set { hostHandle = value; }
        }

        private UInt64[] phyPortHandle;
        /// <summary>
        /// Compared, together with HostHandle, against the PhyPortHandle property of each
        /// enumerated CIM instance to pick the port to act on.
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt64[] PhyPortHandle
        {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }

        private CimSession[] cimSession;
        /// <summary>
        /// Exists only in the CIM set; when it is non-null ProcessRecord takes the remote-session
        /// route. The sessions are used as given and are never closed or disposed by this cmdlet.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }

        private String[] computerName;
        /// <summary>
        /// Exists only in the REST set; entry i is the server for port i and must pass
        /// Utils.ValidateIPAddress before any request is sent to it.
        /// </summary>
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public String[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }

        private PSCredential credential;
        /// <summary>
        /// Mandatory in the REST set, and ProcessRecord still checks it for null before the first
        /// REST call and stops if it is missing.
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [Credential]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }

        private String[] bootconfigXMLFile;
        /// <summary>
        /// The property name differs from its backing field only in the case of the C. Entry i goes
        /// to port i, either as the bootConfigXMLFile CIM method argument or as the FileName REST
        /// query value.
        /// </summary>
        [Parameter(Position = 5, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public String[] bootConfigXMLFile
        {
            get { return bootconfigXMLFile; }
            set { bootconfigXMLFile = value; }
        }

        /// <summary>
        /// Sends a Get to the fcport resource with a verifyhandles query. Returns true as soon as
        /// any returned object has ReturnCode 0, and false for a null result, an empty collection
        /// or only nonzero codes. For hhdl 5 and phdl 7 the query is
        /// verifyhandles?HostHandle=5&amp;PhyPortHandle=7.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(String ComputerName, UInt32 hhdl, UInt64 phdl)
        {

            bool isValid = false;
            string hdl = "verifyhandles?HostHandle=" + hhdl + "&PhyPortHandle=" + phdl;
            WriteDebug(hdl.ToString());
            Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", hdl, "Get");
            if (output != null)
            {
                foreach (PSObject outputObject in output)
                {
                    if (Convert.ToInt32(outputObject.Properties["ReturnCode"].Value) == 0)
                    {
                        isValid = true;
                        break;
                    }
                }
            }
            return isValid;
        }

        /// <summary>
        /// Writes one QuavatraMiviBexPortOperation for every object the REST call returned, so a
        /// single request can emit several results, each tagged with the server name.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output, String ComputerName)
        {
            foreach (PSObject outputObject in output)
            {

                WriteDebug(outputObject.ToString());
                QuavatraMiviBexPortOperation portstat = new QuavatraMiviBexPortOperation();
                // ReturnCode is read as Int32 and then cast to UInt32; in C#'s default unchecked
                // context a code of -1 becomes 4294967295.
                int retcode = Convert.ToInt32(outputObject.Properties["ReturnCode"].Value);

                portstat.ReturnValue = (UInt32)retcode;
                portstat.ResultMessage = Convert.ToString(outputObject.Properties["ResultMessage"].Value);
                portstat.PSComputerName = Convert.ToString(ComputerName);
                WriteObject(portstat);
            }
        }

        /// <summary>
        /// Element i of each array belongs together: HostHandle[i], PhyPortHandle[i], CimSession[i]
        /// and bootConfigXMLFile[i]. Lengths of all four arrays are checked before the loop starts.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {

            // The CimSession branch of ProcessRecord does no length checks, so they are done here.
            // ThrowTerminatingError throws, so a mismatch stops the cmdlet before any CIM call is
            // made.
            if (hostHandle.Count() != PhyPortHandle.Count())
            {
                string err = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, err, this);
                ThrowTerminatingError(error);
            }

            if (hostHandle.Count() != CimSession.Count())
            {
                string err = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, err, this);
                ThrowTerminatingError(error);
            }

            if (hostHandle.Count() != bootconfigXMLFile.Count())
            {
                string err = "Number of 'bootConfigXMLFile', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, err, this);
                ThrowTerminatingError(error);
            }

            // handleAry is advanced together with sessionIndex, so both always hold the same
            // value; handleAry indexes the handles in the match and sessionIndex indexes
            // everything else.
            UInt16 sessionIndex = 0;
            UInt16 handleAry = 0;
            while(sessionIndex < hostHandle.Count())
            {
                //Enumerate CimInstance to get the required instance using keys
                IEnumerable<CimInstance> cimInstance = CimSession[sessionIndex].EnumerateInstances("root\\qlgcfc", className);
                CimInstance ciminstance = null;
                foreach (CimInstance cimobject in cimInstance)
                {
                    // Convert accepts any numeric type the provider returns, unlike the unboxing
                    // casts in ExecuteLocalCimsession.
                    UInt32 hostHandle = Convert.ToUInt32(cimobject.CimInstanceProperties["HostHandle"].Value);
                    UInt64 phyPortHandle = Convert.ToUInt64(cimobject.CimInstanceProperties["PhyPortHandle"].Value);
                    if (hostHandle == this.HostHandle[handleAry] && phyPortHandle == this.PhyPortHandle[handleAry])
                    {
                        ciminstance = cimobject;
                        // The first matching instance wins, and later instances are not examined.
                        break;
                    }
                }

                //Invocation of the method

                // Setup method parameters
                CimMethodParametersCollection inParams = new CimMethodParametersCollection();
                // The argument collection is built even when no instance matched; in that case the
                // terminating error below ends the method and the collection goes unused.
                inParams.Add(CimMethodParameter.Create("bootConfigXMLFile", bootconfigXMLFile[sessionIndex], CimFlags.In));

                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");


                if (ciminstance != null)
                {
                    // Method invocation on CIM instance
                    CimMethodResult result = CimSession[sessionIndex].InvokeMethod("root\\qlgcfc", ciminstance, operationName, inParams);

                    WriteVerbose("Done Invoke Method");
                    //Getting return values from Method output
                    QuavatraMiviBexPortOperation portstats = new QuavatraMiviBexPortOperation();
                    portstats.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                    portstats.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                    // PSComputerName records which session produced the result, so results from
                    // several sessions can be told apart.
                    portstats.PSComputerName = Convert.ToString(CimSession[sessionIndex].ComputerName);
                    WriteObject(portstats);
                }
                else
                {
                    // This filter-style text only describes the missing port in the error message
                    // and is not sent anywhere; for handles 5 and 7 it reads ((HostHandle LIKE
                    // '5')) AND ((PhyPortHandle LIKE '7')).
                    string tmpStr = "((HostHandle LIKE '" + this.hostHandle[sessionIndex] + "')) AND ((PhyPortHandle LIKE '" + this.phyPortHandle[sessionIndex] + "'))";
                    ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[sessionIndex].ComputerName), tmpStr, this);
                    ThrowTerminatingError(error);
                }

                sessionIndex++;
                handleAry++;
            }
        }

        /// <summary>
        /// Uses the element at index sessionIndex of each array. The session is
        /// created here and closed at the end. If the port is not found, the terminating error
        /// exits before Close and Dispose run.
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 sessionIndex)
        {
            // A new local session is opened on every call, which means once per port, and all
            // instances are enumerated again each time.
            CimSession session = Microsoft.Management.Infrastructure.CimSession.Create("localhost");

            //Enumerate CimInstance to get the required instance using keys
            IEnumerable<CimInstance> cimInstance = session.EnumerateInstances("root\\qlgcfc", className);
            CimInstance ciminstance = null;
            foreach (CimInstance cimobject in cimInstance)
            {
                // Direct unboxing casts require the values to be boxed as exactly UInt32 and
                // UInt64; any other type throws InvalidCastException, which the CimException
                // handler in ProcessRecord does not catch.
                UInt32 hostHandle = (UInt32)cimobject.CimInstanceProperties["HostHandle"].Value;
                UInt64 phyPortHandle = (UInt64)cimobject.CimInstanceProperties["PhyPortHandle"].Value;
                if (hostHandle == HostHandle[sessionIndex] && phyPortHandle == PhyPortHandle[sessionIndex])
                {
                    // There is no break, so the scan always runs to the end, and if several
                    // instances share the pair the last one is used.
                    ciminstance = cimobject;
                }
            }

            //Invocation of the method

            // Setup method parameters
            CimMethodParametersCollection inParams = new CimMethodParametersCollection();
            inParams.Add(CimMethodParameter.Create("bootConfigXMLFile", bootconfigXMLFile[sessionIndex], CimFlags.In));

            WriteVerbose("Created CIM Method Paramters");

            WriteVerbose("Added CIM Method Paramters");


            if (ciminstance != null)
            {
                // Method invocation on CIM instance
                CimMethodResult result = session.InvokeMethod("root\\qlgcfc", ciminstance, operationName, inParams);

                WriteVerbose("Done Invoke Method");

                //Getting return values from Method output
                QuavatraMiviBexPortOperationLocal portstats = new QuavatraMiviBexPortOperationLocal();
                portstats.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
                portstats.ReturnValue = Convert.ToUInt32(result.ReturnValue.Value);
                WriteObject(portstats);
            }
            else
            {
                string tmpStr = "((HostHandle LIKE '" + this.hostHandle[sessionIndex] + "')) AND ((PhyPortHandle LIKE '" + this.phyPortHandle[sessionIndex] + "'))";
                ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", tmpStr, this);
                ThrowTerminatingError(error);
            }

            //dispose the session
            session.Close();
            session.Dispose();
        }

        /// <summary>
        /// Runs once per pipeline input record. CimSession is tested first, then ComputerName for
        /// REST, and with neither bound the handles are applied to the local machine. Each branch
        /// checks array lengths before it touches any port.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {

                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        //check for credential param in case of REST
                        if (credential == null)
                        {
                            WriteDebug("credential is null");
                            ErrorRecord error = Utils.TerminateExceptionParamertNotFound(className, "Credential", this);
                            ThrowTerminatingError(error);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }

                        // On the REST route every handle pair needs its own ComputerName and file
                        // name. For example, two host handles, two port handles, two files and one
                        // ComputerName stop here.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string err = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, err, this);
                            ThrowTerminatingError(error);
                        }

                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string err = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, err, this);
                            ThrowTerminatingError(error);
                        }

                        if (hostHandle.Count() != bootconfigXMLFile.Count())
                        {
                            string err = "Number of 'bootConfigXMLFile', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, err, this);
                            ThrowTerminatingError(error);
                        }

                        UInt16 sessionIndex = 0;
                        // Each port goes through three steps in order: check the address format,
                        // confirm the handle pair on that server, then post the request. A failure
                        // at either check throws and leaves the later ports unprocessed.
                        while (sessionIndex < (UInt16)ComputerName.Count())
                        {
                            //Check Parameter
                            if (Utils.ValidateIPAddress(this.ComputerName[sessionIndex]) == false)
                            {
                                ErrorRecord error = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(error);
                            }

                            if (ValidateHandlesOnRESTServer(this.ComputerName[sessionIndex], hostHandle[sessionIndex], phyPortHandle[sessionIndex]) == false)
                            {
                                string tmpStr = "((HostHandle LIKE '" + this.hostHandle[sessionIndex] + "')) AND ((PhyPortHandle LIKE '" + this.phyPortHandle[sessionIndex] + "'))";
                                ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[sessionIndex]), tmpStr, this);
                                ThrowTerminatingError(error);
                            }

                            // The query carries both handles and the file name, for example
                            // biosbootconfigoperations?HostHandle=5&PhyPortHandle=7&FileName=boot.xml;
                            // here it is sent with Post.
                            string stng = "biosbootconfigoperations?HostHandle=" + hostHandle[sessionIndex] + "&PhyPortHandle=" + phyPortHandle[sessionIndex] + "&FileName=" + bootConfigXMLFile[sessionIndex];
                            WriteDebug(stng.ToString());
                            Collection<PSObject> results = Utils.ExecuteRESTMethod(this.ComputerName[sessionIndex], credential, "fcport", stng, "Post");

                            // A null result gives no output for that port, and the loop moves on
                            // to the next one.
                            if (results != null)
                            {
                                ParseRESTOutput(results, ComputerName[sessionIndex]);
                            }
                            sessionIndex++;
                        }
                    }
                    else
                    {
                        // The local route has no session or computer array, so only the handle and
                        // file counts are compared.
                        if (hostHandle.Count() != PhyPortHandle.Count())
                        {
                            string err = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, err, this);
                            ThrowTerminatingError(error);
                        }

                        if (hostHandle.Count() != bootconfigXMLFile.Count())
                        {
                            string err = "Number of 'bootConfigXMLFile', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, err, this);
                            ThrowTerminatingError(error);
                        }

                        // Each port gets its own call and its own local session; a not-found error
                        // on one port stops all later ones.
                        for (UInt16 sessionIndex = 0; sessionIndex < hostHandle.Count(); sessionIndex++)
                        {
                            ExecuteLocalCimsession(sessionIndex);
                        }
                    }
                }
                else
                {
                    ExecuteRemoteCimsession();
                }

            }
            catch (CimException e)
            {
                // Only CimException is turned into a non-terminating error here. Errors from
                // ThrowTerminatingError and all other exceptions pass out of ProcessRecord.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, className));
            }
        }
    }
}
