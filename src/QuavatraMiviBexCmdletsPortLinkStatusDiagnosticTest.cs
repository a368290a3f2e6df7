/*
 * Implements a PowerShell cmdlet that runs a link status diagnostic on host and physical port
 * handle pairs. It writes one result object per pair. ProcessRecord picks one of three paths:
 * caller-supplied CimSession objects, REST requests to ComputerName entries with Credential, or,
 * when neither is given, a new localhost CIM session for each pair. Both CIM paths find the
 * className instance whose HostHandle and PhyPortHandle match, invoke operationName on it, and
 * turn each scalar-or-array out parameter into a typed array. The REST path checks the pair with a
 * GET, then runs the test with a POST and unpacks LinkStatusTestList. Every path pairs its arrays
 * by index.
 */
using System;
using System.Management.Automation;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Generic;

namespace GarsaRel
{
    /// <summary>
    /// CIM is the default parameter set, so when neither ComputerName nor Credential is bound the
    /// cmdlet resolves to it, with or without CimSession. ComputerName and Credential exist only in
    /// the REST set, so they cannot be bound together with CimSession. OutputType names the remote
    /// result type, but the localhost path writes QuavatraMiviBexPortLinkStatusLocal objects
    /// instead.
    /// </summary>
    [CmdletBinding(DefaultParameterSetName = "CIM")]
    [OutputType(typeof(QuavatraMiviBexPortLinkStatus))]
    [Cmdlet("Start", "MRVLFCPortLinkStatusDiagnosticTest")]
    public class QuavatraMiviBexCmdletsPortLinkStatusDiagnosticTest : PSCmdlet
    {
        /// <summary>
        /// Name of the CIM class enumerated on both CIM paths. It is also handed to most of the
        /// error records built below, so changing it changes both the query target and the error
        /// text.
        /// </summary>
        private string className = "MiviBexFC_Port_LinkStatus_DiagTest";
        /// <summary>
        /// Name of the CIM method run on the matched instance. Both CIM paths invoke it with an
        /// empty parameter collection, so the instance alone selects what is tested.
        /// </summary>
        private string operationName = "RunDiagTest";

        #region Cmdlet Parameters
        //Mandatory Parameter
        private UInt32[] hostHandle = null;
        /// <summary>
        /// Entry k is paired with PhyPortHandle[k], and on the remote paths with CimSession[k] or
        /// ComputerName[k]. ValidateInputArguments stops the command when HostHandle and
        /// PhyPortHandle differ in length, so the index pairing cannot run past either array.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt32[] HostHandle
        {
            // Plain accessor over the backing field. The methods below read the field and the
            // property interchangeably, so both always refer to the same array.
            get { return hostHandle; }
            set { hostHandle = value; }
        }

        //Mandatory Parameter
        private UInt64[] phyPortHandle = null;
        /// <summary>
        /// UInt64 handle compared with the PhyPortHandle property of each CIM instance, and sent as
        /// a query value on the REST path. Index k always belongs with HostHandle[k].
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt64[] PhyPortHandle
        {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }

        /// <summary>
        /// When this is non-null, ProcessRecord takes the remote CIM path and never looks at
        /// ComputerName. These sessions are used as given and are not closed here, unlike the
        /// localhost session that ExecuteLocalCimsession creates and disposes.
        /// </summary>
        private CimSession[] cimSession = null;
        /// <summary>
        /// Session k serves handle pair k. ExecuteRemoteCimsession raises a terminating error
        /// unless there are exactly as many sessions as HostHandle entries.
        /// </summary>
        [Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return cimSession; }
            set { cimSession = value; }
        }

        /// <summary>
        /// Entry k receives only the requests for handle pair k. ProcessRecord requires the count
        /// to equal HostHandle's, and each entry to pass Utils.ValidateIPAddress before any request
        /// is sent to it.
        /// </summary>
        private string[] computerName;
        [Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }

        //Mandatory Parameter for REST
        private PSCredential credential = null;
        /// <summary>
        /// One credential serves every ComputerName entry, for both the verification GET and the
        /// diagnostic POST. ProcessRecord also checks it for null before sending any request.
        /// </summary>
        [Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
        [Credential()]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }
        #endregion

        /// <summary>
        /// Stops the command when HostHandle and PhyPortHandle differ in length, for example two
        /// host handles with three port handles. Every path calls this before a loop reads
        /// phyPortHandle at the host index. It does not compare sessions or computer names; each
        /// caller checks those separately.
        /// </summary>
        private void ValidateInputArguments()
        {
            // Count() on an array gives its length, so this is a plain length comparison with no
            // enumeration cost.
            if (hostHandle.Count() != phyPortHandle.Count())
            {
                string message = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";

                ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                // ThrowTerminatingError does not return. Control leaves the cmdlet here, and the
                // caller's loop never starts.
                ThrowTerminatingError(error);
            }
        }

        /// <summary>
        /// Asks the REST server whether the handle pair exists before the diagnostic runs. The
        /// result is true as soon as any returned object has a ReturnCode of 0. A null response, an
        /// empty collection or only non-zero codes give false, and ProcessRecord turns false into a
        /// no-object terminating error.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName, UInt32 hhdl, UInt64 phdl)
        {
            bool retValue = false;
            // The query string is built from the raw numbers. For example, hhdl 3 and phdl 7 give
            // verifyhandles?HostHandle=3&PhyPortHandle=7. Unsigned integers format as plain
            // digits, so the values need no escaping.
            string query = "verifyhandles?HostHandle=" + hhdl + "&PhyPortHandle=" + phdl;
            WriteDebug(query.ToString());

            // Sent to the fcport resource with the Get verb and the cmdlet's credential. The
            // returned collection, if any, is scanned below for a success code.
            Collection<PSObject> response = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", query, "Get");

            // On a null response the loop is skipped and retValue stays false.
            if (response != null)
            {
                foreach (PSObject Object in response)
                {
                    // ReturnCode is read through Convert.ToInt32, so a boxed integer of any width,
                    // or a numeric string such as "0", can compare equal to 0.
                    if (Convert.ToInt32(Object.Properties["ReturnCode"].Value) == 0)
                    {
                        retValue = true;
                        // One success is enough; the remaining objects are not examined.
                        break;
                    }
                }
            }

            return retValue;
        }

        // This function will parse the output result from server, which is @Collection<PSObject> output,Parameter name ComputerName
        private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
        {
            //using foreach to print outputs and distribute the contents.
            foreach (PSObject results in output)
            {
                // Each object in output becomes one QuavatraMiviBexPortLinkStatus. The lists are
                // created fresh for every result object, so entries from one result never carry
                // into the next result's arrays.
                WriteDebug("Created PhyPortHandles");
                // These 22 lists grow in step. Each element of LinkStatusTestList adds exactly one
                // entry to every list, so index k of each output array describes element k. For
                // example, a three-element list gives 22 arrays of length 3.
                List<int> iLinkStatusObject = new List<int>();
                List<UInt32> iLoopIDObject = new List<UInt32>();
                List<UInt32> lControllerErrorCountObject = new List<UInt32>();
                List<UInt32> lDeviceErrorCountObject = new List<UInt32>();
                List<UInt32> lIOCountObject = new List<UInt32>();
                List<UInt32> lMegabyteCountObject = new List<UInt32>();
                List<UInt32> lLipResetCountObject = new List<UInt32>();
                List<UInt32> lInterruptCountObject = new List<UInt32>();
                List<UInt32> lLossOfSyncCountObject = new List<UInt32>();
                List<UInt32> lLossOfSignalCountObject = new List<UInt32>();
                List<UInt32> lInvalidTranmissionWordCountObject = new List<UInt32>();
                List<UInt32> lLinkFailureCountObject = new List<UInt32>();
                List<UInt32> lPrimitiveSeqProtocolErrorCountObject = new List<UInt32>();
                List<UInt32> lInvalidCRCCountObject = new List<UInt32>();
                List<string> acPortIDObject = new List<string>();
                List<string> acNodeWWNObject = new List<string>();
                List<string> acPortWWNObject = new List<string>();
                List<string> acDevTypeObject = new List<string>();
                List<int> iStatusObject = new List<int>();
                List<string> acStatusObject = new List<string>();
                List<string> acReservedStatusObject = new List<string>();
                List<string> acLinkStatusMessageObject = new List<string>();

                // Properties are scanned by name instead of indexed. A result object without
                // LinkStatusTestList therefore still produces an output object, with all 22 arrays
                // empty.
                foreach (PSPropertyInfo info in results.Properties)
                {
                    // string.Equals is an ordinal, case-sensitive comparison, so only the exact
                    // spelling LinkStatusTestList is picked up.
                    if (info.Name.Equals("LinkStatusTestList"))
                    {
                        WriteDebug("Found LinkStatusTestList");
                        // The value is cast to object[], and the foreach below casts each element
                        // to PSObject. Any other shape throws InvalidCastException, and the
                        // CimException handler in ProcessRecord does not catch it.
                        object[] linkStatusArray = (object[])info.Value;
                        // ToString on an object array gives only its type name, so this debug line
                        // does not show the elements.
                        WriteDebug(linkStatusArray.ToString());
                        foreach (PSObject linkStatusObject in linkStatusArray)
                        {
                            // Each field is read by name from the element. Convert turns a null
                            // value into 0. A value outside the target range, such as a negative
                            // count or one above 4294967295 for the UInt32 fields, makes Convert
                            // throw OverflowException.
                            iLinkStatusObject.Add(Convert.ToInt32(linkStatusObject.Properties["iLinkStatus"].Value));
                            iLoopIDObject.Add(Convert.ToUInt32(linkStatusObject.Properties["iLoopID"].Value));
                            lControllerErrorCountObject.Add(Convert.ToUInt32(linkStatusObject.Properties["lControllerErrorCount"].Value));
                            lDeviceErrorCountObject.Add(Convert.ToUInt32(linkStatusObject.Properties["lDeviceErrorCount"].Value));
                            lIOCountObject.Add(Convert.ToUInt32(linkStatusObject.Properties["lIOCount"].Value));
                            lMegabyteCountObject.Add(Convert.ToUInt32(linkStatusObject.Properties["lMegabyteCount"].Value));
                            lLipResetCountObject.Add(Convert.ToUInt32(linkStatusObject.Properties["lLipResetCount"].Value));
                            lInterruptCountObject.Add(Convert.ToUInt32(linkStatusObject.Properties["lInterruptCount"].Value));
                            lLossOfSyncCountObject.Add(Convert.ToUInt32(linkStatusObject.Properties["lLossOfSyncCount"].Value));
                            lLossOfSignalCountObject.Add(Convert.ToUInt32(linkStatusObject.Properties["lLossOfSignalCount"].Value));
                            lPrimitiveSeqProtocolErrorCountObject.Add(Convert.ToUInt32(linkStatusObject.Properties["lPrimitiveSeqProtocolErrorCount"].Value));
                            lInvalidTranmissionWordCountObject.Add(Convert.ToUInt32(linkStatusObject.Properties["lInvalidTranmissionWordCount"].Value));
                            lInvalidCRCCountObject.Add(Convert.ToUInt32(linkStatusObject.Properties["lInvalidCRCCount"].Value));
                            // String fields pass through Convert.ToString, so a null value is
                            // stored as an empty string and a number as its decimal text.
                            acPortIDObject.Add(Convert.ToString(linkStatusObject.Properties["acPortID"].Value));
                            acNodeWWNObject.Add(Convert.ToString(linkStatusObject.Properties["acNodeWWN"].Value));
                            acPortWWNObject.Add(Convert.ToString(linkStatusObject.Properties["acPortWWN"].Value));
                            acDevTypeObject.Add(Convert.ToString(linkStatusObject.Properties["acDevType"].Value));
                            iStatusObject.Add(Convert.ToInt32(linkStatusObject.Properties["iStatus"].Value));
                            acStatusObject.Add(Convert.ToString(linkStatusObject.Properties["acStatus"].Value));
                            acReservedStatusObject.Add(Convert.ToString(linkStatusObject.Properties["acReservedStatus"].Value));
                            acLinkStatusMessageObject.Add(Convert.ToString(linkStatusObject.Properties["acLinkStatusMessage"].Value));
                            // lLinkFailureCount is read last here but assigned with the other
                            // counters below. Add order has no effect, because each list only
                            // receives its own field.
                            lLinkFailureCountObject.Add(Convert.ToUInt32(linkStatusObject.Properties["lLinkFailureCount"].Value));
                        }
                    }
                }
                // Built only after LinkStatusTestList has been fully read, so every array is
                // complete when the object is written.
                var portLinkStatus = new QuavatraMiviBexPortLinkStatus();
                // LinkStatus, ReturnCode and ResultMessage are read from the outer result object,
                // not from the list elements.
                portLinkStatus.LinkStatus = Convert.ToString(results.Properties["LinkStatus"].Value);
                portLinkStatus.iLinkStatus = iLinkStatusObject.ToArray();
                portLinkStatus.acLinkStatusMessage = acLinkStatusMessageObject.ToArray();
                portLinkStatus.iLoopID = iLoopIDObject.ToArray();
                portLinkStatus.acPortID = acPortIDObject.ToArray();
                portLinkStatus.acNodeWWN = acNodeWWNObject.ToArray();
                portLinkStatus.acPortWWN = acPortWWNObject.ToArray();
                portLinkStatus.acDevType = acDevTypeObject.ToArray();
                portLinkStatus.lControllerErrorCount = lControllerErrorCountObject.ToArray();
                portLinkStatus.lDeviceErrorCount = lDeviceErrorCountObject.ToArray();
                portLinkStatus.lIOCount = lIOCountObject.ToArray();
                portLinkStatus.lMegabyteCount = lMegabyteCountObject.ToArray();
                portLinkStatus.lLipResetCount = lLipResetCountObject.ToArray();
                portLinkStatus.lInterruptCount = lInterruptCountObject.ToArray();
                portLinkStatus.lLinkFailureCount = lLinkFailureCountObject.ToArray();
                portLinkStatus.lLossOfSyncCount = lLossOfSyncCountObject.ToArray();
                portLinkStatus.lLossOfSignalCount = lLossOfSignalCountObject.ToArray();
                portLinkStatus.lPrimitiveSeqProtocolErrorCount = lPrimitiveSeqProtocolErrorCountObject.ToArray();
                portLinkStatus.lInvalidTranmissionWordCount = lInvalidTranmissionWordCountObject.ToArray();
                portLinkStatus.lInvalidCRCCount = lInvalidCRCCountObject.ToArray();
                portLinkStatus.iStatus = iStatusObject.ToArray();
                portLinkStatus.acStatus = acStatusObject.ToArray();
                portLinkStatus.acReservedStatus = acReservedStatusObject.ToArray();

                // ReturnCode is parsed as a signed int and then cast to uint. In the default
                // unchecked context a code of -1 becomes 4294967295, while 0 and positive codes
                // keep their value.
                int returnCode = Convert.ToInt32(results.Properties["ReturnCode"].Value);

                portLinkStatus.ReturnValue = (uint)returnCode;
                portLinkStatus.ResultMessage = Convert.ToString(results.Properties["ResultMessage"].Value);
                // PSComputerName comes from the argument passed in, not from the response, so each
                // output names the server that was queried.
                portLinkStatus.PSComputerName = Convert.ToString(ComputerName);
                // Written immediately for each result object, so the pipeline receives results one
                // at a time as they are parsed.
                WriteObject(portLinkStatus);
            }
        }

        /// <summary>
        /// Runs the test over caller-supplied sessions, using session k for pair k, and writes one
        /// QuavatraMiviBexPortLinkStatus per pair with PSComputerName taken from that session. A
        /// terminating error or a CimException for one pair ends the loop, so later pairs are not
        /// run, but earlier pairs' results have already been written.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            // The session count is checked first and ValidateInputArguments second. Together they
            // make CimSession, HostHandle and PhyPortHandle the same length before anything is
            // indexed; for example, two sessions with one host handle stop here.
            if (hostHandle.Count() != cimSession.Count())
            {
                string message = "Number of 'CimSesion'and  'HostHandle' arguments does not match";
                ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                ThrowTerminatingError(error);
            }

            ValidateInputArguments();

            // Each iteration is self-contained: it enumerates instances on its own session and
            // builds its own lists.
            for (UInt16 i = 0; i < hostHandle.Count(); i++)
            {
                // Enumeration returns every instance of the class on that session. The handle
                // filter is applied on the client side in the loop below.
                IEnumerable<CimInstance> instances = CimSession[i].EnumerateInstances("root\\qlgcfc", className);

                CimInstance instance = null;

                foreach (CimInstance Ins in instances)
                {
                    // Convert.ToUInt32 and Convert.ToUInt64 accept whatever numeric type the
                    // provider boxes. ExecuteLocalCimsession uses direct unboxing casts instead.
                    UInt32 curHHNDL = Convert.ToUInt32(Ins.CimInstanceProperties["HostHandle"].Value);
                    UInt64 curPHDL = Convert.ToUInt64(Ins.CimInstanceProperties["PhyPortHandle"].Value);
                    // Both handles must match. The first matching instance is kept and the scan
                    // stops there.
                    if (curHHNDL == HostHandle[i] && curPHDL == PhyPortHandle[i])
                    {
                        instance = Ins;
                        break;
                    }
                }

                // This collection is never filled. The handle pair is carried by the chosen
                // instance, not by method parameters.
                CimMethodParametersCollection inParams = new CimMethodParametersCollection();
                WriteVerbose("Created CIM Method Paramters");

                WriteVerbose("Added CIM Method Paramters");
                // With no match, the error text takes the form of a filter expression, for example
                // ((HostHandle LIKE '3')) AND ((PhyPortHandle LIKE '7')), and the session's
                // computer name identifies the host. Because ThrowTerminatingError does not
                // return, instance is non-null at the invoke below.
                if (instance == null)
                {
                    string message = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                    ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), message, this);
                    ThrowTerminatingError(error);
                }

                // Synchronous call on the same namespace. A provider-side failure surfaces as
                // CimException, which ProcessRecord catches outside this loop.
                CimMethodResult outMethod = CimSession[i].InvokeMethod("root\\qlgcfc", instance, operationName, inParams);
                WriteVerbose("Done Invoke Method");

                //For value returned as Array type
                bool isArray3 = outMethod.OutParameters["iLinkStatus"].Value.GetType().IsArray;
                // Each out parameter below is normalised the same way. An array becomes a list of
                // its elements and a scalar becomes a one-element list, so the output always holds
                // arrays. For example, a scalar iLinkStatus of 2 gives {2}, and a string array
                // {"1","4"} gives {1,4}. GetType is called on each Value, so every parameter read
                // here must come back non-null.
                List<Int32> iLinkStatusObject = new List<Int32>();
                WriteDebug(" Creating list for iLinkStatusObject 1");
                if (isArray3 == true)
                {
                    WriteDebug(" Creating list for iLinkStatusObject 2");
                    // CimType shows whether the provider sent the numbers as text. StringArray
                    // entries are parsed one by one, and a non-numeric string makes
                    // Convert.ToInt32 throw FormatException.
                    if (CimType.StringArray == outMethod.OutParameters["iLinkStatus"].CimType)
                    {
                        string[] iLoopIDArray = (string[])outMethod.OutParameters["iLinkStatus"].Value;
                        WriteDebug(" Creating list for iLinkStatusObject 3");
                        foreach (string item in iLoopIDArray)
                        {
                            iLinkStatusObject.Add(Convert.ToInt32(item));
                        }
                    }
                    else
                    {
                        // Numeric arrays are cast to Int32[] and copied element by element.
                        // Convert.ToInt32 on an Int32 just returns the same value.
                        Int32[] iLoopIDArray = (Int32[])outMethod.OutParameters["iLinkStatus"].Value;
                        WriteDebug(" Creating list for iLinkStatusObject 3");
                        foreach (Int32 item in iLoopIDArray)
                        {
                            iLinkStatusObject.Add(Convert.ToInt32(item));
                        }
                    }
                    WriteDebug(" Created list for iLinkStatusObject");
                }
                else
                {
                    // Scalar branch: Convert accepts any numeric or numeric-string value and
                    // yields a single entry.
                    iLinkStatusObject.Add(Convert.ToInt32(outMethod.OutParameters["iLinkStatus"].Value));
                }

                // iLoopID and the counters after it follow the same pattern, with UInt32 as the
                // element type.
                bool isArray = outMethod.OutParameters["iLoopID"].Value.GetType().IsArray;
                List<UInt32> iLoopIDObject = new List<UInt32>();
                if (isArray == true)
                {
                    if (CimType.StringArray == outMethod.OutParameters["iLoopID"].CimType)
                    {
                        // Each string element such as "12" is parsed to 12. Text like "0x0C" or
                        // "-1" throws FormatException or OverflowException, because
                        // Convert.ToUInt32 reads plain decimal only.
                        string[] iLoopIDArray = (string[])outMethod.OutParameters["iLoopID"].Value;
                        foreach (string item in iLoopIDArray)
                        {
                            iLoopIDObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    else
                    {
                        UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["iLoopID"].Value;
                        foreach (UInt32 item in iLoopIDArray)
                        {
                            iLoopIDObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    WriteDebug(" Created list for iLoopID ");
                }
                else
                {
                    // A null value would already have thrown at the GetType call above, so this
                    // branch only sees real scalars.
                    iLoopIDObject.Add(Convert.ToUInt32(outMethod.OutParameters["iLoopID"].Value));
                }

                // Controller error counts: the string-or-numeric array handling matches iLoopID.
                bool isArray5 = outMethod.OutParameters["lControllerErrorCount"].Value.GetType().IsArray;
                List<UInt32> lControllerErrorCountObject = new List<UInt32>();
                if (isArray5 == true)
                {
                    if (CimType.StringArray == outMethod.OutParameters["lControllerErrorCount"].CimType)
                    {
                        string[] iLoopIDArray = (string[])outMethod.OutParameters["lControllerErrorCount"].Value;
                        foreach (string item in iLoopIDArray)
                        {
                            lControllerErrorCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    else
                    {
                        UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lControllerErrorCount"].Value;
                        foreach (UInt32 item in iLoopIDArray)
                        {
                            lControllerErrorCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    WriteDebug(" Created list for lControllerErrorCount ");
                }
                else
                {
                    lControllerErrorCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lControllerErrorCount"].Value));
                }

                bool isArray8 = outMethod.OutParameters["lDeviceErrorCount"].Value.GetType().IsArray;
                List<UInt32> lDeviceErrorCountObject = new List<UInt32>();
                if (isArray8 == true)
                {
                    if (CimType.StringArray == outMethod.OutParameters["lDeviceErrorCount"].CimType)
                    {
                        string[] iLoopIDArray = (string[])outMethod.OutParameters["lDeviceErrorCount"].Value;
                        foreach (string item in iLoopIDArray)
                        {
                            lDeviceErrorCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    else
                    {
                        UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lDeviceErrorCount"].Value;
                        foreach (UInt32 item in iLoopIDArray)
                        {
                            lDeviceErrorCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    WriteDebug(" Created list for lDeviceErrorCount ");
                }
                else
                {
                    lDeviceErrorCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lDeviceErrorCount"].Value));
                }

                // lIOCount follows the same rule: string arrays are parsed and numeric arrays are
                // cast to UInt32[] before copying.
                bool isArray10 = outMethod.OutParameters["lIOCount"].Value.GetType().IsArray;
                List<UInt32> lIOCountObject = new List<UInt32>();
                if (isArray10 == true)
                {
                    if (CimType.StringArray == outMethod.OutParameters["lIOCount"].CimType)
                    {
                        string[] iLoopIDArray = (string[])outMethod.OutParameters["lIOCount"].Value;
                        foreach (string item in iLoopIDArray)
                        {
                            lIOCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    else
                    {
                        UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lIOCount"].Value;
                        foreach (UInt32 item in iLoopIDArray)
                        {
                            lIOCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    WriteDebug(" Created list for lIOCount ");
                }
                else
                {
                    lIOCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lIOCount"].Value));
                }

                // Megabyte counts are held as UInt32 like the other counters, so a string element
                // above 4294967295 cannot be stored and Convert throws.
                bool isArray12 = outMethod.OutParameters["lMegabyteCount"].Value.GetType().IsArray;
                List<UInt32> lMegabyteCountObject = new List<UInt32>();
                if (isArray12 == true)
                {
                    if (CimType.StringArray == outMethod.OutParameters["lMegabyteCount"].CimType)
                    {
                        string[] iLoopIDArray = (string[])outMethod.OutParameters["lMegabyteCount"].Value;
                        foreach (string item in iLoopIDArray)
                        {
                            lMegabyteCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    else
                    {
                        UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lMegabyteCount"].Value;
                        foreach (UInt32 item in iLoopIDArray)
                        {
                            lMegabyteCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    WriteDebug(" Created list for lMegabyteCount ");
                }
                else
                {
                    lMegabyteCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lMegabyteCount"].Value));
                }

                bool isArray13 = outMethod.OutParameters["lLipResetCount"].Value.GetType().IsArray;
                List<UInt32> lLipResetCountObject = new List<UInt32>();
                if (isArray13 == true)
                {
                    if (CimType.StringArray == outMethod.OutParameters["lLipResetCount"].CimType)
                    {
                        string[] iLoopIDArray = (string[])outMethod.OutParameters["lLipResetCount"].Value;
                        foreach (string item in iLoopIDArray)
                        {
                            lLipResetCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    else
                    {
                        UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lLipResetCount"].Value;
                        foreach (UInt32 item in iLoopIDArray)
                        {
                            lLipResetCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    WriteDebug(" Created list for lLipResetCount ");
                }
                else
                {
                    lLipResetCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lLipResetCount"].Value));
                }

                // Interrupt counts: handled the same way; the list ends up length 1 for a scalar
                // or the array's length otherwise.
                bool isArray15 = outMethod.OutParameters["lInterruptCount"].Value.GetType().IsArray;
                List<UInt32> lInterruptCountObject = new List<UInt32>();
                if (isArray15 == true)
                {
                    if (CimType.StringArray == outMethod.OutParameters["lInterruptCount"].CimType)
                    {
                        string[] iLoopIDArray = (string[])outMethod.OutParameters["lInterruptCount"].Value;
                        foreach (string item in iLoopIDArray)
                        {
                            lInterruptCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    else
                    {
                        UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lInterruptCount"].Value;
                        foreach (UInt32 item in iLoopIDArray)
                        {
                            lInterruptCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    WriteDebug(" Created list for lInterruptCount ");
                }
                else
                {
                    lInterruptCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lInterruptCount"].Value));
                }

                bool isArray18 = outMethod.OutParameters["lLossOfSyncCount"].Value.GetType().IsArray;
                List<UInt32> lLossOfSyncCountObject = new List<UInt32>();
                if (isArray18 == true)
                {
                    if (CimType.StringArray == outMethod.OutParameters["lLossOfSyncCount"].CimType)
                    {
                        string[] iLoopIDArray = (string[])outMethod.OutParameters["lLossOfSyncCount"].Value;
                        foreach (string item in iLoopIDArray)
                        {
                            lLossOfSyncCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    else
                    {
                        UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lLossOfSyncCount"].Value;
                        foreach (UInt32 item in iLoopIDArray)
                        {
                            lLossOfSyncCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    WriteDebug(" Created list for lLossOfSyncCount ");
                }
                else
                {
                    lLossOfSyncCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lLossOfSyncCount"].Value));
                }

                bool isArray21 = outMethod.OutParameters["lLossOfSignalCount"].Value.GetType().IsArray;
                List<UInt32> lLossOfSignalCountObject = new List<UInt32>();
                if (isArray21 == true)
                {
                    if (CimType.StringArray == outMethod.OutParameters["lLossOfSignalCount"].CimType)
                    {
                        string[] iLoopIDArray = (string[])outMethod.OutParameters["lLossOfSignalCount"].Value;
                        foreach (string item in iLoopIDArray)
                        {
                            lLossOfSignalCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    else
                    {
                        UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lLossOfSignalCount"].Value;
                        foreach (UInt32 item in iLoopIDArray)
                        {
                            lLossOfSignalCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    WriteDebug(" Created list for lLossOfSignalCount ");
                }
                else
                {
                    lLossOfSignalCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lLossOfSignalCount"].Value));
                }

                // Primitive sequence protocol error counts: same UInt32 treatment as the other
                // counters.
                bool isArray24 = outMethod.OutParameters["lPrimitiveSeqProtocolErrorCount"].Value.GetType().IsArray;
                List<UInt32> lPrimitiveSeqProtocolErrorCountObject = new List<UInt32>();
                if (isArray24 == true)
                {
                    if (CimType.StringArray == outMethod.OutParameters["lPrimitiveSeqProtocolErrorCount"].CimType)
                    {
                        string[] iLoopIDArray = (string[])outMethod.OutParameters["lPrimitiveSeqProtocolErrorCount"].Value;
                        foreach (string item in iLoopIDArray)
                        {
                            lPrimitiveSeqProtocolErrorCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    else
                    {
                        UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lPrimitiveSeqProtocolErrorCount"].Value;
                        foreach (UInt32 item in iLoopIDArray)
                        {
                            lPrimitiveSeqProtocolErrorCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    WriteDebug(" Created list for lPrimitiveSeqProtocolErrorCount ");
                }
                else
                {
                    lPrimitiveSeqProtocolErrorCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lPrimitiveSeqProtocolErrorCount"].Value));
                }

                bool isArray27 = outMethod.OutParameters["lInvalidTranmissionWordCount"].Value.GetType().IsArray;
                List<UInt32> lInvalidTranmissionWordCountObject = new List<UInt32>();
                if (isArray27 == true)
                {
                    if (CimType.StringArray == outMethod.OutParameters["lInvalidTranmissionWordCount"].CimType)
                    {
                        string[] iLoopIDArray = (string[])outMethod.OutParameters["lInvalidTranmissionWordCount"].Value;
                        foreach (string item in iLoopIDArray)
                        {
                            lInvalidTranmissionWordCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    else
                    {
                        UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lInvalidTranmissionWordCount"].Value;
                        foreach (UInt32 item in iLoopIDArray)
                        {
                            lInvalidTranmissionWordCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    WriteDebug(" Created list for lInvalidTranmissionWordCount ");
                }
                else
                {
                    lInvalidTranmissionWordCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lInvalidTranmissionWordCount"].Value));
                }

                // CRC error counts: the last UInt32 counter before the string fields.
                bool isArray30 = outMethod.OutParameters["lInvalidCRCCount"].Value.GetType().IsArray;
                List<UInt32> lInvalidCRCCountObject = new List<UInt32>();
                if (isArray30 == true)
                {
                    if (CimType.StringArray == outMethod.OutParameters["lInvalidCRCCount"].CimType)
                    {
                        string[] iLoopIDArray = (string[])outMethod.OutParameters["lInvalidCRCCount"].Value;
                        foreach (string item in iLoopIDArray)
                        {
                            lInvalidCRCCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    else
                    {
                        UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lInvalidCRCCount"].Value;
                        foreach (UInt32 item in iLoopIDArray)
                        {
                            lInvalidCRCCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    WriteDebug(" Created list for lInvalidCRCCount ");
                }
                else
                {
                    lInvalidCRCCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lInvalidCRCCount"].Value));
                }

                // String fields have no CimType check. An array value is cast straight to string[]
                // and copied, and a scalar is wrapped as a one-element list.
                bool isArray33 = outMethod.OutParameters["acPortID"].Value.GetType().IsArray;
                List<string> acPortIDObject = new List<string>();
                if (isArray33 == true)
                {
                    string[] iLoopIDArray = (string[])outMethod.OutParameters["acPortID"].Value;
                    foreach (string item in iLoopIDArray)
                    {
                        acPortIDObject.Add(Convert.ToString(item));
                    }
                    WriteDebug(" Created list for acPortID ");
                }
                else
                {
                    acPortIDObject.Add(Convert.ToString(outMethod.OutParameters["acPortID"].Value));
                }

                // Node WWN strings are copied as they arrive; no format check or normalisation is
                // applied.
                bool isArray36 = outMethod.OutParameters["acNodeWWN"].Value.GetType().IsArray;
                List<string> acNodeWWNObject = new List<string>();
                if (isArray36 == true)
                {
                    string[] iLoopIDArray = (string[])outMethod.OutParameters["acNodeWWN"].Value;
                    foreach (string item in iLoopIDArray)
                    {
                        acNodeWWNObject.Add(Convert.ToString(item));
                    }
                    WriteDebug(" Created list for acNodeWWN ");
                }
                else
                {
                    acNodeWWNObject.Add(Convert.ToString(outMethod.OutParameters["acNodeWWN"].Value));
                }

                bool isArray39 = outMethod.OutParameters["acPortWWN"].Value.GetType().IsArray;
                List<string> acPortWWNObject = new List<string>();
                if (isArray39 == true)
                {
                    string[] iLoopIDArray = (string[])outMethod.OutParameters["acPortWWN"].Value;
                    foreach (string item in iLoopIDArray)
                    {
                        acPortWWNObject.Add(Convert.ToString(item));
                    }
                    WriteDebug(" Created list for acPortWWN ");
                }
                else
                {
                    acPortWWNObject.Add(Convert.ToString(outMethod.OutParameters["acPortWWN"].Value));
                }

                bool isArray42 = outMethod.OutParameters["acDevType"].Value.GetType().IsArray;
                List<string> acDevTypeObject = new List<string>();
                if (isArray42 == true)
                {
                    string[] iLoopIDArray = (string[])outMethod.OutParameters["acDevType"].Value;
                    foreach (string item in iLoopIDArray)
                    {
                        acDevTypeObject.Add(Convert.ToString(item));
                    }
                    WriteDebug(" Created list for acDevType ");
                }
                else
                {
                    acDevTypeObject.Add(Convert.ToString(outMethod.OutParameters["acDevType"].Value));
                }

                // iStatus is signed like iLinkStatus, so it uses Int32 and Convert.ToInt32 rather
                // than the UInt32 path of the counters.
                bool isArray45 = outMethod.OutParameters["iStatus"].Value.GetType().IsArray;
                List<Int32> iStatusObject = new List<Int32>();
                if (isArray45 == true)
                {
                    if (CimType.StringArray == outMethod.OutParameters["iStatus"].CimType)
                    {
                        string[] iLoopIDArray = (string[])outMethod.OutParameters["iStatus"].Value;
                        foreach (string item in iLoopIDArray)
                        {
                            iStatusObject.Add(Convert.ToInt32(item));
                        }
                    }
                    else
                    {
                        Int32[] iLoopIDArray = (Int32[])outMethod.OutParameters["iStatus"].Value;
                        foreach (Int32 item in iLoopIDArray)
                        {
                            iStatusObject.Add(Convert.ToInt32(item));
                        }
                    }
                    WriteDebug(" Created list for iStatus ");
                }
                else
                {
                    iStatusObject.Add(Convert.ToInt32(outMethod.OutParameters["iStatus"].Value));
                }

                // acStatus and the two string fields after it use the same string-array handling
                // as acPortID.
                bool isArray48 = outMethod.OutParameters["acStatus"].Value.GetType().IsArray;
                List<string> acStatusObject = new List<string>();
                if (isArray48 == true)
                {
                    string[] iLoopIDArray = (string[])outMethod.OutParameters["acStatus"].Value;
                    foreach (string item in iLoopIDArray)
                    {
                        acStatusObject.Add(Convert.ToString(item));
                    }
                    WriteDebug(" Created list for acStatus ");
                }
                else
                {
                    acStatusObject.Add(Convert.ToString(outMethod.OutParameters["acStatus"].Value));
                }

                bool isArray51 = outMethod.OutParameters["acReservedStatus"].Value.GetType().IsArray;
                List<string> acReservedStatusObject = new List<string>();
                if (isArray51 == true)
                {
                    string[] iLoopIDArray = (string[])outMethod.OutParameters["acReservedStatus"].Value;
                    foreach (string item in iLoopIDArray)
                    {
                        acReservedStatusObject.Add(Convert.ToString(item));
                    }
                    WriteDebug(" Created list for acReservedStatus ");
                }
                else
                {
                    acReservedStatusObject.Add(Convert.ToString(outMethod.OutParameters["acReservedStatus"].Value));
                }

                bool isArray54 = outMethod.OutParameters["acLinkStatusMessage"].Value.GetType().IsArray;
                List<string> acLinkStatusMessageObject = new List<string>();
                if (isArray54 == true)
                {
                    string[] iLoopIDArray = (string[])outMethod.OutParameters["acLinkStatusMessage"].Value;
                    foreach (string item in iLoopIDArray)
                    {
                        acLinkStatusMessageObject.Add(Convert.ToString(item));
                    }
                    WriteDebug(" Created list for acLinkStatusMessage ");
                }
                else
                {
                    acLinkStatusMessageObject.Add(Convert.ToString(outMethod.OutParameters["acLinkStatusMessage"].Value));
                }

                // lLinkFailureCount is collected last on this path but assigned among the counters
                // in the output. Its position in the method has no effect on the result.
                bool isArray57 = outMethod.OutParameters["lLinkFailureCount"].Value.GetType().IsArray;
                List<UInt32> lLinkFailureCountObject = new List<UInt32>();
                if (isArray57 == true)
                {
                    if (CimType.StringArray == outMethod.OutParameters["lLinkFailureCount"].CimType)
                    {
                        string[] iLoopIDArray = (string[])outMethod.OutParameters["lLinkFailureCount"].Value;
                        foreach (string item in iLoopIDArray)
                        {
                            lLinkFailureCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    else
                    {
                        UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lLinkFailureCount"].Value;
                        foreach (UInt32 item in iLoopIDArray)
                        {
                            lLinkFailureCountObject.Add(Convert.ToUInt32(item));
                        }
                    }
                    WriteDebug(" Created list for lLinkFailureCount ");
                }
                else
                {
                    lLinkFailureCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lLinkFailureCount"].Value));
                }

                // Unlike the REST path, the 22 arrays here come from independent out parameters,
                // so their lengths are not tied to one another. Each is as long as its own
                // parameter's array, or 1 for a scalar.
                var cimout = new QuavatraMiviBexPortLinkStatus();
                // ReturnValue is the CIM method's own return value, while ResultMessage and
                // LinkStatus are read as out parameters.
                cimout.ReturnValue = Convert.ToUInt32(outMethod.ReturnValue.Value);
                cimout.ResultMessage = Convert.ToString(outMethod.OutParameters["ResultMessage"].Value);
                cimout.LinkStatus = Convert.ToString(outMethod.OutParameters["LinkStatus"].Value);
                // Records which session produced this result, so output from several sessions can
                // be told apart.
                cimout.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                cimout.iLinkStatus = iLinkStatusObject.ToArray();
                cimout.acLinkStatusMessage = acLinkStatusMessageObject.ToArray();
                cimout.iLoopID = iLoopIDObject.ToArray();
                cimout.acPortID = acPortIDObject.ToArray();
                cimout.acNodeWWN = acNodeWWNObject.ToArray();
                cimout.acPortWWN = acPortWWNObject.ToArray();
                cimout.acDevType = acDevTypeObject.ToArray();
                cimout.lControllerErrorCount = lControllerErrorCountObject.ToArray();
                cimout.lDeviceErrorCount = lDeviceErrorCountObject.ToArray();
                cimout.lIOCount = lIOCountObject.ToArray();
                cimout.lMegabyteCount = lMegabyteCountObject.ToArray();
                cimout.lLipResetCount = lLipResetCountObject.ToArray();
                cimout.lInterruptCount = lInterruptCountObject.ToArray();
                cimout.lLinkFailureCount = lLinkFailureCountObject.ToArray();
                cimout.lLossOfSyncCount = lLossOfSyncCountObject.ToArray();
                cimout.lLossOfSignalCount = lLossOfSignalCountObject.ToArray();
                cimout.lPrimitiveSeqProtocolErrorCount = lPrimitiveSeqProtocolErrorCountObject.ToArray();
                cimout.lInvalidTranmissionWordCount = lInvalidTranmissionWordCountObject.ToArray();
                cimout.lInvalidCRCCount = lInvalidCRCCountObject.ToArray();
                cimout.iStatus = iStatusObject.ToArray();
                cimout.acStatus = acStatusObject.ToArray();
                cimout.acReservedStatus = acReservedStatusObject.ToArray();

                // Written inside the loop, so a failure on a later pair does not withdraw results
                // already emitted.
                WriteObject(cimout);

            }
        }

        /// <summary>
        /// Opens its own session to localhost and tests the handle pair at index i.
        /// </summary>
        private void ExecuteLocalCimsession(UInt16 i)
        {
            // A new localhost session is created on every call. ProcessRecord calls this once per
            // index, so n pairs open and close n sessions.
            CimSession cimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");

            // Same namespace and class as the remote path, but always on the local machine.
            IEnumerable<CimInstance> instances = cimSession.EnumerateInstances("root\\qlgcfc", className);

            CimInstance instance = null;

            foreach (CimInstance Ins in instances)
            {
                // Direct unboxing casts succeed only if the provider boxes HostHandle as UInt32
                // and PhyPortHandle as UInt64; any other boxed type throws InvalidCastException.
                UInt32 curHHNDL = (UInt32)Ins.CimInstanceProperties["HostHandle"].Value;
                UInt64 curPHDL = (UInt64)Ins.CimInstanceProperties["PhyPortHandle"].Value;
                // The loop has no break, so it runs over every instance and keeps the last match.
                if (curHHNDL == HostHandle[i] && curPHDL == PhyPortHandle[i])
                {
                    instance = Ins;
                }
            }

            // Left empty here as well; the instance identifies the pair.
            CimMethodParametersCollection inParams = new CimMethodParametersCollection();
            WriteVerbose("Created CIM Method Paramters");

            WriteVerbose("Added CIM Method Paramters");
            // The error names the literal host localhost rather than a session's computer name.
            if (instance == null)
            {
                string message = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", message, this);
                ThrowTerminatingError(error);
            }

            // Invoked on this method's own session, not on any caller-supplied one.
            CimMethodResult outMethod = cimSession.InvokeMethod("root\\qlgcfc", instance, operationName, inParams);
            WriteVerbose("Done Invoke Method");

            //For value returned as Array type
            bool isArray3 = outMethod.OutParameters["iLinkStatus"].Value.GetType().IsArray;
            List<Int32> iLinkStatusObject = new List<Int32>();
            // This path has no StringArray branch. Array values are cast directly to Int32[],
            // UInt32[] or string[], and a scalar still becomes a one-element list as on the remote
            // path.
            if (isArray3 == true)
            {
                Int32[] iLoopIDArray = (Int32[])outMethod.OutParameters["iLinkStatus"].Value;
                foreach (Int32 item in iLoopIDArray)
                {
                    iLinkStatusObject.Add(Convert.ToInt32(item));
                }
                WriteDebug(" Created list for Target String ");
            }
            else
            {
                iLinkStatusObject.Add(Convert.ToInt32(outMethod.OutParameters["iLinkStatus"].Value));
            }

            bool isArray = outMethod.OutParameters["iLoopID"].Value.GetType().IsArray;
            List<UInt32> iLoopIDObject = new List<UInt32>();
            if (isArray == true)
            {
                // A string-typed array would fail this cast, since only the remote path parses
                // text arrays.
                UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["iLoopID"].Value;
                foreach (UInt32 item in iLoopIDArray)
                {
                    iLoopIDObject.Add(Convert.ToUInt32(item));
                }
                WriteDebug(" Created list for iLoopID ");
            }
            else
            {
                iLoopIDObject.Add(Convert.ToUInt32(outMethod.OutParameters["iLoopID"].Value));
            }

            // Controller error counts follow the same direct-cast pattern as iLoopID.
            bool isArray5 = outMethod.OutParameters["lControllerErrorCount"].Value.GetType().IsArray;
            List<UInt32> lControllerErrorCountObject = new List<UInt32>();
            if (isArray5 == true)
            {
                UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lControllerErrorCount"].Value;
                foreach (UInt32 item in iLoopIDArray)
                {
                    lControllerErrorCountObject.Add(Convert.ToUInt32(item));
                }
                WriteDebug(" Created list for lControllerErrorCount ");
            }
            else
            {
                lControllerErrorCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lControllerErrorCount"].Value));
            }

            bool isArray8 = outMethod.OutParameters["lDeviceErrorCount"].Value.GetType().IsArray;
            List<UInt32> lDeviceErrorCountObject = new List<UInt32>();
            if (isArray8 == true)
            {
                UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lDeviceErrorCount"].Value;
                foreach (UInt32 item in iLoopIDArray)
                {
                    lDeviceErrorCountObject.Add(Convert.ToUInt32(item));
                }
                WriteDebug(" Created list for lDeviceErrorCount ");
            }
            else
            {
                lDeviceErrorCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lDeviceErrorCount"].Value));
            }

            bool isArray10 = outMethod.OutParameters["lIOCount"].Value.GetType().IsArray;
            List<UInt32> lIOCountObject = new List<UInt32>();
            if (isArray10 == true)
            {
                UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lIOCount"].Value;
                foreach (UInt32 item in iLoopIDArray)
                {
                    lIOCountObject.Add(Convert.ToUInt32(item));
                }
                WriteDebug(" Created list for lIOCount ");
            }
            else
            {
                lIOCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lIOCount"].Value));
            }

            // Megabyte counts: the same direct UInt32[] cast, or a single entry for a scalar.
            bool isArray12 = outMethod.OutParameters["lMegabyteCount"].Value.GetType().IsArray;
            List<UInt32> lMegabyteCountObject = new List<UInt32>();
            if (isArray12 == true)
            {
                UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lMegabyteCount"].Value;
                foreach (UInt32 item in iLoopIDArray)
                {
                    lMegabyteCountObject.Add(Convert.ToUInt32(item));
                }
                WriteDebug(" Created list for lMegabyteCount ");
            }
            else
            {
                lMegabyteCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lMegabyteCount"].Value));
            }

            bool isArray13 = outMethod.OutParameters["lLipResetCount"].Value.GetType().IsArray;
            List<UInt32> lLipResetCountObject = new List<UInt32>();
            if (isArray13 == true)
            {
                UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lLipResetCount"].Value;
                foreach (UInt32 item in iLoopIDArray)
                {
                    lLipResetCountObject.Add(Convert.ToUInt32(item));
                }
                WriteDebug(" Created list for lLipResetCount ");
            }
            else
            {
                lLipResetCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lLipResetCount"].Value));
            }

            bool isArray15 = outMethod.OutParameters["lInterruptCount"].Value.GetType().IsArray;
            List<UInt32> lInterruptCountObject = new List<UInt32>();
            if (isArray15 == true)
            {
                UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lInterruptCount"].Value;
                foreach (UInt32 item in iLoopIDArray)
                {
                    lInterruptCountObject.Add(Convert.ToUInt32(item));
                }
                WriteDebug(" Created list for lInterruptCount ");
            }
            else
            {
                lInterruptCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lInterruptCount"].Value));
            }

            bool isArray18 = outMethod.OutParameters["lLossOfSyncCount"].Value.GetType().IsArray;
            List<UInt32> lLossOfSyncCountObject = new List<UInt32>();
            if (isArray18 == true)
            {
                UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lLossOfSyncCount"].Value;
                foreach (UInt32 item in iLoopIDArray)
                {
                    lLossOfSyncCountObject.Add(Convert.ToUInt32(item));
                }
                WriteDebug(" Created list for lLossOfSyncCount ");
            }
            else
            {
                lLossOfSyncCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lLossOfSyncCount"].Value));
            }

            bool isArray21 = outMethod.OutParameters["lLossOfSignalCount"].Value.GetType().IsArray;
            List<UInt32> lLossOfSignalCountObject = new List<UInt32>();
            if (isArray21 == true)
            {
                UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lLossOfSignalCount"].Value;
                foreach (UInt32 item in iLoopIDArray)
                {
                    lLossOfSignalCountObject.Add(Convert.ToUInt32(item));
                }
                WriteDebug(" Created list for lLossOfSignalCount ");
            }
            else
            {
                lLossOfSignalCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lLossOfSignalCount"].Value));
            }

            bool isArray24 = outMethod.OutParameters["lPrimitiveSeqProtocolErrorCount"].Value.GetType().IsArray;
            List<UInt32> lPrimitiveSeqProtocolErrorCountObject = new List<UInt32>();
            if (isArray24 == true)
            {
                UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lPrimitiveSeqProtocolErrorCount"].Value;
                foreach (UInt32 item in iLoopIDArray)
                {
                    lPrimitiveSeqProtocolErrorCountObject.Add(Convert.ToUInt32(item));
                }
                WriteDebug(" Created list for lPrimitiveSeqProtocolErrorCount ");
            }
            else
            {
                lPrimitiveSeqProtocolErrorCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lPrimitiveSeqProtocolErrorCount"].Value));
            }

            bool isArray27 = outMethod.OutParameters["lInvalidTranmissionWordCount"].Value.GetType().IsArray;
            List<UInt32> lInvalidTranmissionWordCountObject = new List<UInt32>();
            if (isArray27 == true)
            {
                UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lInvalidTranmissionWordCount"].Value;
                foreach (UInt32 item in iLoopIDArray)
                {
                    lInvalidTranmissionWordCountObject.Add(Convert.ToUInt32(item));
                }
                WriteDebug(" Created list for lInvalidTranmissionWordCount ");
            }
            else
            {
                lInvalidTranmissionWordCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lInvalidTranmissionWordCount"].Value));
            }

            // Here lLinkFailureCount is collected before lInvalidCRCCount. The order has no
            // effect, because each list is filled only from its own parameter.
            bool isArray57 = outMethod.OutParameters["lLinkFailureCount"].Value.GetType().IsArray;
            List<UInt32> lLinkFailureCountObject = new List<UInt32>();
            if (isArray57 == true)
            {
                UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lLinkFailureCount"].Value;
                foreach (UInt32 item in iLoopIDArray)
                {
                    lLinkFailureCountObject.Add(Convert.ToUInt32(item));
                }
                WriteDebug(" Created list for lLinkFailureCount ");
            }
            else
            {
                lLinkFailureCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lLinkFailureCount"].Value));
            }

            bool isArray30 = outMethod.OutParameters["lInvalidCRCCount"].Value.GetType().IsArray;
            List<UInt32> lInvalidCRCCountObject = new List<UInt32>();
            if (isArray30 == true)
            {
                UInt32[] iLoopIDArray = (UInt32[])outMethod.OutParameters["lInvalidCRCCount"].Value;
                foreach (UInt32 item in iLoopIDArray)
                {
                    lInvalidCRCCountObject.Add(Convert.ToUInt32(item));
                }
                WriteDebug(" Created list for lInvalidCRCCount ");
            }
            else
            {
                lInvalidCRCCountObject.Add(Convert.ToUInt32(outMethod.OutParameters["lInvalidCRCCount"].Value));
            }

            // String fields are handled exactly as on the remote path: cast to string[], or
            // wrapped when scalar.
            bool isArray33 = outMethod.OutParameters["acPortID"].Value.GetType().IsArray;
            List<string> acPortIDObject = new List<string>();
            if (isArray33 == true)
            {
                string[] iLoopIDArray = (string[])outMethod.OutParameters["acPortID"].Value;
                foreach (string item in iLoopIDArray)
                {
                    acPortIDObject.Add(Convert.ToString(item));
                }
                WriteDebug(" Created list for acPortID ");
            }
            else
            {
                acPortIDObject.Add(Convert.ToString(outMethod.OutParameters["acPortID"].Value));
            }

            bool isArray36 = outMethod.OutParameters["acNodeWWN"].Value.GetType().IsArray;
            List<string> acNodeWWNObject = new List<string>();
            if (isArray36 == true)
            {
                string[] iLoopIDArray = (string[])outMethod.OutParameters["acNodeWWN"].Value;
                foreach (string item in iLoopIDArray)
                {
                    acNodeWWNObject.Add(Convert.ToString(item));
                }
                WriteDebug(" Created list for acNodeWWN ");
            }
            else
            {
                acNodeWWNObject.Add(Convert.ToString(outMethod.OutParameters["acNodeWWN"].Value));
            }

            bool isArray39 = outMethod.OutParameters["acPortWWN"].Value.GetType().IsArray;
            List<string> acPortWWNObject = new List<string>();
            if (isArray39 == true)
            {
                string[] iLoopIDArray = (string[])outMethod.OutParameters["acPortWWN"].Value;
                foreach (string item in iLoopIDArray)
                {
                    acPortWWNObject.Add(Convert.ToString(item));
                }
                WriteDebug(" Created list for acPortWWN ");
            }
            else
            {
                acPortWWNObject.Add(Convert.ToString(outMethod.OutParameters["acPortWWN"].Value));
            }

            bool isArray42 = outMethod.OutParameters["acDevType"].Value.GetType().IsArray;
            List<string> acDevTypeObject = new List<string>();
            if (isArray42 == true)
            {
                string[] iLoopIDArray = (string[])outMethod.OutParameters["acDevType"].Value;
                foreach (string item in iLoopIDArray)
                {
                    acDevTypeObject.Add(Convert.ToString(item));
                }
                WriteDebug(" Created list for acDevType ");
            }
            else
            {
                acDevTypeObject.Add(Convert.ToString(outMethod.OutParameters["acDevType"].Value));
            }

            // iStatus uses Int32, matching iLinkStatus, with a direct Int32[] cast.
            bool isArray45 = outMethod.OutParameters["iStatus"].Value.GetType().IsArray;
            List<Int32> iStatusObject = new List<Int32>();
            if (isArray45 == true)
            {
                Int32[] iLoopIDArray = (Int32[])outMethod.OutParameters["iStatus"].Value;
                foreach (Int32 item in iLoopIDArray)
                {
                    iStatusObject.Add(Convert.ToInt32(item));
                }
                WriteDebug(" Created list for iStatus ");
            }
            else
            {
                iStatusObject.Add(Convert.ToInt32(outMethod.OutParameters["iStatus"].Value));
            }

            bool isArray48 = outMethod.OutParameters["acStatus"].Value.GetType().IsArray;
            List<string> acStatusObject = new List<string>();
            if (isArray48 == true)
            {
                string[] iLoopIDArray = (string[])outMethod.OutParameters["acStatus"].Value;
                foreach (string item in iLoopIDArray)
                {
                    acStatusObject.Add(Convert.ToString(item));
                }
                WriteDebug(" Created list for acStatus ");
            }
            else
            {
                acStatusObject.Add(Convert.ToString(outMethod.OutParameters["acStatus"].Value));
            }

            bool isArray51 = outMethod.OutParameters["acReservedStatus"].Value.GetType().IsArray;
            List<string> acReservedStatusObject = new List<string>();
            if (isArray51 == true)
            {
                string[] iLoopIDArray = (string[])outMethod.OutParameters["acReservedStatus"].Value;
                foreach (string item in iLoopIDArray)
                {
                    acReservedStatusObject.Add(Convert.ToString(item));
                }
                WriteDebug(" Created list for acReservedStatus ");
            }
            else
            {
                acReservedStatusObject.Add(Convert.ToString(outMethod.OutParameters["acReservedStatus"].Value));
            }

            bool isArray54 = outMethod.OutParameters["acLinkStatusMessage"].Value.GetType().IsArray;
            List<string> acLinkStatusMessageObject = new List<string>();
            if (isArray54 == true)
            {
                string[] iLoopIDArray = (string[])outMethod.OutParameters["acLinkStatusMessage"].Value;
                foreach (string item in iLoopIDArray)
                {
                    acLinkStatusMessageObject.Add(Convert.ToString(item));
                }
                WriteDebug(" Created list for acLinkStatusMessage ");
            }
            else
            {
                acLinkStatusMessageObject.Add(Convert.ToString(outMethod.OutParameters["acLinkStatusMessage"].Value));
            }

            // The local result type is used here, and PSComputerName is not set, whereas the
            // remote path fills it from the session.
            var cimout = new QuavatraMiviBexPortLinkStatusLocal();
            cimout.ReturnValue = Convert.ToUInt32(outMethod.ReturnValue.Value);
            cimout.ResultMessage = Convert.ToString(outMethod.OutParameters["ResultMessage"].Value);
            cimout.LinkStatus = Convert.ToString(outMethod.OutParameters["LinkStatus"].Value);
            cimout.iLinkStatus = iLinkStatusObject.ToArray();
            cimout.acLinkStatusMessage = acLinkStatusMessageObject.ToArray();
            cimout.iLoopID = iLoopIDObject.ToArray();
            cimout.acPortID = acPortIDObject.ToArray();
            cimout.acNodeWWN = acNodeWWNObject.ToArray();
            cimout.acPortWWN = acPortWWNObject.ToArray();
            cimout.acDevType = acDevTypeObject.ToArray();
            cimout.lControllerErrorCount = lControllerErrorCountObject.ToArray();
            cimout.lDeviceErrorCount = lDeviceErrorCountObject.ToArray();
            cimout.lIOCount = lIOCountObject.ToArray();
            cimout.lMegabyteCount = lMegabyteCountObject.ToArray();
            cimout.lLipResetCount = lLipResetCountObject.ToArray();
            cimout.lInterruptCount = lInterruptCountObject.ToArray();
            cimout.lLinkFailureCount = lLinkFailureCountObject.ToArray();
            cimout.lLossOfSyncCount = lLossOfSyncCountObject.ToArray();
            cimout.lLossOfSignalCount = lLossOfSignalCountObject.ToArray();
            cimout.lPrimitiveSeqProtocolErrorCount = lPrimitiveSeqProtocolErrorCountObject.ToArray();
            cimout.lInvalidTranmissionWordCount = lInvalidTranmissionWordCountObject.ToArray();
            cimout.lInvalidCRCCount = lInvalidCRCCountObject.ToArray();
            cimout.iStatus = iStatusObject.ToArray();
            cimout.acStatus = acStatusObject.ToArray();
            cimout.acReservedStatus = acReservedStatusObject.ToArray();

            // The result is written before the session is closed and disposed, so the session
            // serves exactly this one pair.
            WriteObject(cimout);
            cimSession.Close();
            cimSession.Dispose();
        }

        /// <summary>
        /// Runs once per pipeline input record with the parameters that record bound. Dispatch
        /// order matters: a non-null CimSession wins; otherwise a non-null ComputerName selects
        /// REST; otherwise each pair runs on a new localhost session. Only CimException is turned
        /// into a non-terminating error; other exceptions, including the terminating errors raised
        /// above, pass through.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (this.ComputerName != null)
                    {
                        // Checked before any request, so no REST call is made without a
                        // credential.
                        if (credential == null)
                        {
                            WriteDebug("credential is null");

                            ErrorRecord error = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                            ThrowTerminatingError(error);
                        }
                        else
                        {
                            WriteDebug("credential is not null count ");
                        }

                        // The HostHandle/PhyPortHandle check runs before the ComputerName check.
                        // Both must pass before the loop indexes all three arrays by the same i.
                        ValidateInputArguments();

                        // For example, two computer names with three handle pairs stop here before
                        // any request is sent.
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            string message = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                            ThrowTerminatingError(error);
                        }

                        // The loop length comes from ComputerName, which equals HostHandle's
                        // length after the check above.
                        for (UInt16 i = 0; i < this.ComputerName.Count(); i++)
                        {
                            // Each name is checked just before its own requests. A bad entry at
                            // index k stops the command after entries before k have already
                            // produced output.
                            if (Utils.ValidateIPAddress(ComputerName[i]) == false)
                            {
                                ErrorRecord error = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                                ThrowTerminatingError(error);
                            }

                            // The GET confirms the pair before the POST, so the diagnostic only
                            // starts for a pair the server answers with ReturnCode 0.
                            if (ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]) == false)
                            {
                                string message = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                                ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), message, this);
                                ThrowTerminatingError(error);
                            }

                            // Same query shape as the verification call, but against
                            // portlinkstatusdiagtest and sent with Post.
                            string query = "portlinkstatusdiagtest?HostHandle=" + hostHandle[i] + "&PhyPortHandle=" + phyPortHandle[i];
                            WriteDebug(query.ToString());

                            Collection<PSObject> response = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcport", query, "Post");

                            // A null response is skipped: no object and no error is written for
                            // that entry, and the loop moves on.
                            if (response != null)
                            {
                                ParseRESTOutput(response, ComputerName[i]);
                            }
                        }
                    }
                    else
                    {
                        // ValidateInputArguments is the only count check on this path, since there
                        // are no sessions or names to pair with.
                        ValidateInputArguments();
                        for (UInt16 i = 0; i < hostHandle.Count(); i++)
                        {
                            // Each pair opens and disposes its own localhost session inside this
                            // call.
                            ExecuteLocalCimsession(i);
                        }
                    }
                }
                else
                {
                    // ExecuteRemoteCimsession performs its own session-count and handle-count
                    // checks before looping.
                    ExecuteRemoteCimsession();
                }

            }
            catch (CimException e)
            {
                // The CimException is wrapped as a non-terminating error with no target object.
                // Because it is caught outside the loops, the remaining pairs for this record are
                // not run.
                WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, null));
            }
        }
    }
}
