/*
 * Starts a port loopback diagnostic test for each host and physical-port handle pair. Each test
 * runs by invoking a CIM method on the matching instance or by posting a query to a REST service,
 * and each test writes one result object. The parameters are parallel arrays: index i of every
 * array describes test i. USER-pattern tests take acTestPattern entries in the order they appear.
 * ValidateInputArguments runs on every path before the arrays are indexed. Argument and lookup
 * failures end the cmdlet with terminating errors, while CIM exceptions are written as
 * non-terminating errors.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Management.Automation;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;
using System.Management.Automation.Remoting;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using System.Net.NetworkInformation;
using Microsoft.PowerShell.Commands;


namespace GarsaRel 
{   
/// <summary>
/// Three paths, chosen in ProcessRecord: CimSession given runs one test per session, ComputerName
/// given goes through the REST service, neither runs one test per handle pair on localhost.
/// </summary>
[Cmdlet(VerbsLifecycle.Start, "MRVLFCPortLoopbackDiagnosticTest", DefaultParameterSetName = "CIM")]
[OutputType(typeof(QuavatraMiviBexPortLoopbackDiagnosticTest))]
    public class QuavatraMiviBexCmdletsPortLoopbackDiagnosticTest : PSCmdlet
    {
        /// <summary>
        /// CIM class enumerated in root\qlgcfc to find the instance for a handle pair; it is also
        /// passed as the source name to every error record built here except the REST lookup and
        /// credential errors.
        /// </summary>
        private string className = "MiviBexFC_Port_Loopback_DiagTest";
        /// <summary>
        /// CIM method invoked on the matched instance; the REST path does not use it and sends its
        /// own endpoint name in the query instead.
        /// </summary>
        private string operationName = "RunDiagTest";

        /// <summary>
        /// Backing fields for the parameters; all the arrays are read with the same index, so test
        /// i uses hostHandle[i], phyPortHandle[i], itestType[i] and so on.
        /// </summary>
        private UInt32[] hostHandle;
        private UInt64[] phyPortHandle;
        private CimSession[] cimSession;
        private string[] computerName;
        /// <summary>
        /// Stays null unless bound; ProcessRecord checks it again on the ComputerName path.
        /// </summary>
        private PSCredential credential=null;
        private UInt32[] inumberOfTest;
        private ErrorAction[] itestType;
        private EnumPatternType[] ipatternType;
        private EnumLoopbackType[] iloopBackType;
        private EnumDataSize[] idataSize;
        /// <summary>
        /// Holds patterns only for USER tests, in the order those tests appear in ipatternType, not
        /// one entry per test.
        /// </summary>
        private string[] actestPattern;

        /// <summary>
        /// HostHandle's length is the reference that every other array's length is compared
        /// against.
        /// </summary>
        [Parameter(Position = 0,ValueFromPipeline = true,ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt32[] HostHandle
        {
            get { return   hostHandle; }
            set { hostHandle = value; }
       }

        [Parameter(Position = 1,ValueFromPipeline = true,ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt64[] PhyPortHandle
        {
            get { return phyPortHandle; }
            set { phyPortHandle = value; }
        }

        /// <summary>
        /// Only in the CIM set; a non-null value sends ProcessRecord down the remote CIM path,
        /// which needs one session per handle pair.
        /// </summary>
        [Parameter(ParameterSetName = "CIM", Position = 2,ValueFromPipeline = true,ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public CimSession[] CimSession
        {
            get { return   cimSession; }
            set { cimSession = value; }
        }

        /// <summary>
        /// Only in the REST set; the name at index i is paired with the handles at index i, and
        /// each must pass Utils.ValidateIPAddress.
        /// </summary>
        [Parameter(ParameterSetName = "REST",Position = 3,ValueFromPipeline = true,ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] ComputerName
        {
            get { return  computerName; }
            set { computerName = value; }
        }

        /// <summary>
        /// Mandatory in the REST set; the same credential is sent with both the handle check and
        /// the test request to every computer.
        /// </summary>
        [Credential()]
        [Parameter(ParameterSetName = "REST", Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        public PSCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }

        [Parameter(ValueFromPipeline = true,ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public UInt32[] iNumberOfTest
        {
            get { return inumberOfTest; }
            set { inumberOfTest = value; }
        }

        /// <summary>
        /// Declared with the ErrorAction type; only its integer value is used, sent to the CIM
        /// method and written into the REST query.
        /// </summary>
        [Parameter(ValueFromPipeline = true,ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public ErrorAction[] iTestType
        {
            get { return   itestType; }
            set { itestType = value; }
        }

        [Parameter(ValueFromPipeline = true,ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public EnumPatternType[] iPatternType
        {
            get { return  ipatternType; }
            set { ipatternType = value; }
        }

        [Parameter(ValueFromPipeline = true,ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public EnumLoopbackType[] iLoopBackType
        {
            get { return  iloopBackType; }
            set { iloopBackType = value; }
        }

        [Parameter(ValueFromPipeline = true,ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [ValidateNotNull]
        public EnumDataSize[] iDataSize
        {
            get { return   idataSize; }
            set { idataSize = value; }
        }

        /// <summary>
        /// Optional; required only when some iPatternType entry is USER, and then it must have
        /// exactly one entry per USER test.
        /// </summary>
        [Parameter(ValueFromPipeline = true,ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull]
        public string[] acTestPattern
        {
            get { return   actestPattern; }
            set { actestPattern = value; }
        }

        /// <summary>
        /// Compares each parallel array's length with HostHandle, one at a time, so the first
        /// mismatch ends the cmdlet with a message naming the arrays checked so far.
        /// </summary>
        private void ValidateInputArguments()
        {
            // ThrowTerminatingError does not return, so each later check runs only when every
            // earlier one has passed.
            if (hostHandle.Count() != phyPortHandle.Count())
            {
                String strerr = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                ErrorRecord argumentExceptionRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, strerr, this);
                this.ThrowTerminatingError(argumentExceptionRecord);
            }

            if (hostHandle.Count() != iTestType.Count())
            {
                String strerr = "Number of 'HostHandle', 'PhyPortHandle' and 'iTestType' arguments does not match";
                ErrorRecord argumentExceptionRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, strerr, this);
                this.ThrowTerminatingError(argumentExceptionRecord);
            }

            if (hostHandle.Count() != iNumberOfTest.Count())
            {
                String strerr = "Number of 'HostHandle', 'PhyPortHandle', 'iTestType' and 'iNumberOfTest' arguments does not match";
                ErrorRecord argumentExceptionRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, strerr, this);
                this.ThrowTerminatingError(argumentExceptionRecord);
            }

            if (hostHandle.Count() != iPatternType.Count())
            {
                String strerr = "Number of 'HostHandle', 'PhyPortHandle', 'iTestType', 'iNumberOfTest' and 'iPatternType' arguments does not match";
                ErrorRecord argumentExceptionRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, strerr, this);
                this.ThrowTerminatingError(argumentExceptionRecord);
            }

            if (hostHandle.Count() != iLoopBackType.Count())
            {
                String strerr = "Number of 'HostHandle', 'PhyPortHandle', 'iTestType', 'iNumberOfTest', 'iPatternType' and 'iLoopBackType' arguments does not match";
                ErrorRecord argumentExceptionRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, strerr, this);
                this.ThrowTerminatingError(argumentExceptionRecord);
            }

            if (hostHandle.Count() != iDataSize.Count())
            {
                String strerr = "Number of 'HostHandle', 'PhyPortHandle', 'iTestType', 'iNumberOfTest', 'iPatternType' and 'iDataSize' arguments does not match";
                ErrorRecord argumentExceptionRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, strerr, this);
                this.ThrowTerminatingError(argumentExceptionRecord);
            }

            // With patterns given, their count must equal the number of USER entries: iPatternType
            // [USER, non-USER, USER] needs exactly two patterns. Without patterns, any USER entry
            // is an error.
            if (acTestPattern != null)
            {
                UInt32 count = 0;
                for (UInt32 i = 0; i < iPatternType.Count(); i++)
                {
                    if (iPatternType[i] == EnumPatternType.USER)
                    {
                        count++;
                    }
                }
                if (count != acTestPattern.Count())
                {
                    String strerr = "Number of  'iPatternType' and 'acTestPattern' arguments does not match";
                    ErrorRecord argumentExceptionRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, strerr, this);
                    this.ThrowTerminatingError(argumentExceptionRecord);
                }
            }
            else
            {
                UInt32 count = 0;
                for (UInt32 i = 0; i < iPatternType.Count(); i++)
                {
                    if (iPatternType[i] == EnumPatternType.USER)
                    {
                        count++;
                    }
                }
                if (count != 0)
                {
                    String strerr = "'acTestPattern' is required when 'iPatternType' is 'USER'";
                    ErrorRecord argumentExceptionRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, strerr, this);
                    this.ThrowTerminatingError(argumentExceptionRecord);
                }
            }
        }

        /// <summary>
        /// Checks whether a handle pair exists by sending a GET to the "fcport" resource. For hhdl
        /// 5 and phdl 7 the query is "verifyhandles?HostHandle=5&amp;PhyPortHandle=7". It returns
        /// true at the first returned object with ReturnCode 0, and false when the result is null
        /// or no code is zero.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(string ComputerName,uint hhdl, ulong phdl)
        {
            bool exists = false;
            string query = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
            this.WriteDebug(query.ToString());

            Collection<PSObject> results = Utils.ExecuteRESTMethod(ComputerName,this.credential, "fcport", query,"Get");
            if (results != null)
            {
                foreach (PSObject retObj in results)
                {
                    int retval = Convert.ToInt32(retObj.Properties["ReturnCode"].Value);
                    if (retval == 0)
                    {
                        exists = true;                     
                        break;
                    }
                }
            }
            return exists;

        }

        /// <summary>
        /// Turns each object returned by the REST POST into one result object, and writes it
        /// immediately, so n returned objects give n outputs. ReturnCode becomes ReturnValue, and
        /// the computer name is taken from the argument rather than from the response.
        /// </summary>
        private void ParseRESTOutput(Collection<PSObject> output,string ComputerName)
        {
            foreach (PSObject rtndata in output)
            {
                
 
                this.WriteDebug("Created PhyPortHandles");

                QuavatraMiviBexPortLoopbackDiagnosticTest enumdata = new QuavatraMiviBexPortLoopbackDiagnosticTest();
                int returnValue = Convert.ToInt32(rtndata.Properties["ReturnCode"].Value);
                enumdata.ReturnValue = (UInt32)returnValue;
                enumdata.ResultMessage = Convert.ToString(rtndata.Properties["ResultMessage"].Value);
                enumdata.PSComputerName = Convert.ToString(ComputerName);
                // The status arrives as a number and is cast to the enum; a C# enum cast does not
                // check that the value is a defined member.
                enumdata.iLoopbackTestStatus = (EnumLoopbackTestStatus)(Convert.ToInt32(rtndata.Properties["iLoopbackTestStatus"].Value));
                enumdata.lCRCError = (Convert.ToInt32(rtndata.Properties["lCRCError"].Value));
                enumdata.lDisparityError = (Convert.ToInt32(rtndata.Properties["lDisparityError"].Value));
                enumdata.lFrameLengthError = (Convert.ToInt32(rtndata.Properties["lFrameLengthError"].Value));

                this.WriteObject(enumdata);

            }
        }

        /// <summary>
        /// Remote CIM path. First it checks that there is one CimSession per handle pair, then runs
        /// ValidateInputArguments. For each i it enumerates the class on session i, picks the
        /// instance matching pair i, builds the arguments from index i of each array and invokes
        /// operationName. Results for earlier pairs are already written when a later pair fails.
        /// </summary>
        private void ExecuteRemoteCimsession()
        {
            ushort cnt;

            if (hostHandle.Count() != cimSession.Count())
            {
                String strerr = "Number of 'CimSesion'and  'HostHandle' arguments does not match";
                ErrorRecord argumentExceptionRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, strerr, this);
                this.ThrowTerminatingError(argumentExceptionRecord);
            }
            ValidateInputArguments();

            // cnt advances only when a USER test takes a pattern. With iPatternType [USER,
            // non-USER, USER], test 0 gets acTestPattern[0] and test 2 gets acTestPattern[1].
            cnt = 0;
            for (ushort i = 0; i < hostHandle.Count(); i++)
            {
                IEnumerable<CimInstance> enumeratedInstances = CimSession[i].EnumerateInstances("root\\qlgcfc",
                   className);


               CimInstance LpInstance = null;


                foreach (CimInstance entry in enumeratedInstances)
                {
                    // Convert.To* accepts whichever numeric type the provider returns for the
                    // handle properties.
                    UInt32 HHandle = Convert.ToUInt32(entry.CimInstanceProperties["HostHandle"].Value);
                    UInt64 PPHandle = Convert.ToUInt64(entry.CimInstanceProperties["PhyPortHandle"].Value);
                    // The break keeps the first matching instance.
                    if ((HHandle == this.HostHandle[i]) && (PPHandle == this.PhyPortHandle[i]))
                    {
                        LpInstance = entry;
                        break;
                    }
                }

              CimMethodParametersCollection inParams = new CimMethodParametersCollection();

                // The enum arguments are sent as integers: iLoopBackType as uint, the other enums
                // as int, and iNumberOfTest as its UInt32 value.
                inParams.Add(CimMethodParameter.Create("iNumberOfTest", inumberOfTest[i],
                     CimFlags.Parameter));
                inParams.Add(CimMethodParameter.Create("iTestType", (int)itestType[i], 
                    CimFlags.Parameter));
                inParams.Add(CimMethodParameter.Create("iPatternType", (int)ipatternType[i], 
                    CimFlags.Parameter));
                inParams.Add(CimMethodParameter.Create("iLoopBackType", (uint)iloopBackType[i], 
                    CimFlags.Parameter));
                inParams.Add(CimMethodParameter.Create("iDataSize", (int)idataSize[i],
                      CimFlags.Parameter));

                // acTestPattern is passed only for USER tests; other pattern types get no such
                // argument at all.
                if (acTestPattern != null && iPatternType[i] == EnumPatternType.USER)
                {
                    if (acTestPattern[cnt] != null)
                    {
                        inParams.Add(CimMethodParameter.Create("acTestPattern", acTestPattern[cnt],
                        CimFlags.Parameter));
                        cnt++;
                    }
                    else
                    {
                        String strerr = "'acTestPattern' is required when 'iPatternType' is selected as 'USER'";
                        ErrorRecord argumentExceptionRecord = Utils.TerminateExceptionNoObjectFoundInOperation
                            (this.className, Convert.ToString(CimSession[i].ComputerName), strerr, this);
                        this.ThrowTerminatingError(argumentExceptionRecord);
                    }

                }


                this.WriteVerbose("Created CIM Method Paramters");


                this.WriteVerbose("Added CIM Method Paramters");
                if (LpInstance != null)
                {
                    CimMethodResult methodOutput;



                    // Runs on session i in the same namespace used for enumeration; the results
                    // are then read from the out parameters by name.
                    methodOutput = CimSession[i].InvokeMethod("root\\qlgcfc",
                         LpInstance, this.operationName, inParams);

                    this.WriteVerbose("Done Invoke Method");


                    QuavatraMiviBexPortLoopbackDiagnosticTest LpEnumData = new QuavatraMiviBexPortLoopbackDiagnosticTest();

                    // Fills the result from the method's out parameters and return value, and tags
                    // it with session i's computer name.
                    LpEnumData.iLoopbackTestStatus = (EnumLoopbackTestStatus)Convert.ToInt32(methodOutput.OutParameters["iLoopbackTestStatus"].Value);
                    LpEnumData.lCRCError = Convert.ToInt32(methodOutput.OutParameters["lCRCError"].Value);
                    LpEnumData.lDisparityError = Convert.ToInt32(methodOutput.OutParameters["lDisparityError"].Value);
                    LpEnumData.lFrameLengthError = Convert.ToInt32(methodOutput.OutParameters["lFrameLengthError"].Value);
                    LpEnumData.ReturnValue = Convert.ToUInt32(methodOutput.ReturnValue.Value);
                    LpEnumData.ResultMessage = Convert.ToString(methodOutput.OutParameters["ResultMessage"].Value);
                    LpEnumData.PSComputerName = Convert.ToString(CimSession[i].ComputerName);


                    this.WriteObject(LpEnumData);
                }
                else
                {
                    // The error text describes the pair that had no instance: hostHandle 5 and
                    // phyPortHandle 7 give "((HostHandle LIKE '5')) AND ((PhyPortHandle LIKE
                    // '7'))".
                    String inputArgument = "((HostHandle LIKE '" + hostHandle[i] + "'))" + " AND " + "((PhyPortHandle LIKE '" + phyPortHandle[i] + "'))";
                    ErrorRecord argumentExceptionRecord = Utils.TerminateExceptionNoObjectFoundInOperation
                        (this.className, Convert.ToString(CimSession[i].ComputerName),inputArgument, this);
                    this.ThrowTerminatingError(argumentExceptionRecord);
                }
            }
            return;
        }

        /// <summary>
        /// Runs the test for handle pair i on localhost; ProcessRecord runs ValidateInputArguments
        /// before the loop.
        /// </summary>
        private void ExecuteLocalCimsession(ushort i)
        {
            CimSession lCimSession;
            // Opens a fresh localhost session on every call, so n handle pairs open n sessions one
            // after another.
            lCimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");



            IEnumerable<CimInstance> enumeratedInstances = lCimSession.EnumerateInstances("root\\qlgcfc",
               className);
            CimInstance LpInstance = null;


            foreach (CimInstance entry in enumeratedInstances)
            {
                // These are direct unboxing casts, so the property values must be boxed uint and
                // ulong exactly, or an InvalidCastException is thrown.
                UInt32 HHandle = (uint)entry.CimInstanceProperties["HostHandle"].Value;
                UInt64 PPHandle = (ulong)entry.CimInstanceProperties["PhyPortHandle"].Value;
                // There is no break here, so when several instances match, the last one enumerated
                // is used.
                if ((HHandle == this.HostHandle[i]) && (PPHandle == this.PhyPortHandle[i]))
                {
                    LpInstance = entry;
                }
            }

            CimMethodParametersCollection inParams = new CimMethodParametersCollection();

            inParams.Add(CimMethodParameter.Create("iNumberOfTest", inumberOfTest[i],
                CimFlags.Parameter));
            inParams.Add(CimMethodParameter.Create("iTestType", (int)itestType[i],
                CimFlags.Parameter));
            inParams.Add(CimMethodParameter.Create("iPatternType", (int)ipatternType[i],
                CimFlags.Parameter));
            inParams.Add(CimMethodParameter.Create("iLoopBackType", (uint)iloopBackType[i],
                CimFlags.Parameter));
            inParams.Add(CimMethodParameter.Create("iDataSize", (int)idataSize[i],
                 CimFlags.Parameter));
            // As on the remote path, each USER test takes the next pattern.
            if (acTestPattern != null && iPatternType[i] == EnumPatternType.USER)
            {

                // The index is the count of USER entries before i. With [USER, non-USER, USER] and
                // i = 2, Take(2) holds one USER, so acTestPattern[1] is used.
                inParams.Add(CimMethodParameter.Create("acTestPattern", acTestPattern[iPatternType.Take(i).Count(t => t == EnumPatternType.USER)],
                    CimFlags.Parameter));
            }


            this.WriteVerbose("Created CIM Method Paramters");

            this.WriteVerbose("Added CIM Method Paramters");
            if (LpInstance != null)
            {
                CimMethodResult methodOutput;



                methodOutput = lCimSession.InvokeMethod("root\\qlgcfc",
                     LpInstance, operationName, inParams);

                this.WriteVerbose("Done Invoke Method");


                // The local result type has no PSComputerName; its other fields are filled exactly
                // as on the remote path.
                QuavatraMiviBexPortLoopbackDiagnosticTestLocal LpEnumData = new QuavatraMiviBexPortLoopbackDiagnosticTestLocal();
                LpEnumData.ReturnValue = Convert.ToUInt32(methodOutput.ReturnValue.Value);
                LpEnumData.ResultMessage = Convert.ToString(methodOutput.OutParameters["ResultMessage"].Value);
                LpEnumData.iLoopbackTestStatus = (EnumLoopbackTestStatus)Convert.ToInt32(methodOutput.OutParameters["iLoopbackTestStatus"].Value);
                LpEnumData.lCRCError = Convert.ToInt32(methodOutput.OutParameters["lCRCError"].Value);
                LpEnumData.lDisparityError = Convert.ToInt32(methodOutput.OutParameters["lDisparityError"].Value);
                LpEnumData.lFrameLengthError = Convert.ToInt32(methodOutput.OutParameters["lFrameLengthError"].Value);
                this.WriteObject(LpEnumData);
            }
            else
            {
                // Same filter-style text as the remote path, reported against "localhost".
                String inputArgument = "((HostHandle LIKE '" + hostHandle[i] + "'))" + " AND " + "((PhyPortHandle LIKE '" + phyPortHandle[i] + "'))";
                ErrorRecord argumentExceptionRecord = Utils.TerminateExceptionNoObjectFoundInOperation
                    (this.className, "localhost", inputArgument, this);
                this.ThrowTerminatingError(argumentExceptionRecord);
            }
            lCimSession.Close();
            lCimSession.Dispose();
        }

        /// <summary>
        /// Chooses the path by which values are null rather than by parameter set name. CimSession
        /// wins, then ComputerName, and otherwise localhost. It runs once per pipeline input record
        /// with the arrays bound at that point.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (CimSession == null)
                {
                    if (ComputerName != null)
                    {
                        ushort cnt;

                        // A null credential ends the cmdlet with a parameter-not-found error,
                        // reported under the source name "MiviBexFC_Adapter".
                        if (credential == null)
                        {
                            this.WriteDebug("credential is null");
                            ErrorRecord argumentExceptionRecord = Utils.TerminateExceptionParamertNotFound
                                ("MiviBexFC_Adapter", "Credential", this);
                            this.ThrowTerminatingError(argumentExceptionRecord);
                        }
                        else
                        {
                            this.WriteDebug("credential is not null count ");
                        }
                        // The test arrays are validated before the ComputerName count, so a
                        // mismatch among them is the error reported first.
                        ValidateInputArguments();
                        if (hostHandle.Count() != ComputerName.Count())
                        {
                            String strerr = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                            ErrorRecord argumentExceptionRecord = Utils.TerminateExceptionInvalidArgumentCount(this.className, strerr, this);
                            this.ThrowTerminatingError(argumentExceptionRecord);
                        }

                        // cnt plays the same role as in ExecuteRemoteCimsession: the nth USER test
                        // sends the nth pattern.
                        cnt = 0;
                        for (ushort i = 0; i < ComputerName.Count(); i++)
                        {
                            // Each name is checked just before its own requests, so computers
                            // earlier in the list have already run their tests when a later name
                            // fails.
                            if (!Utils.ValidateIPAddress(ComputerName[i]))
                            {
                                ErrorRecord argumentExceptionRecord = Utils.TerminateExceptionInvalidArgument(this.className, "ComputerName", this);
                                this.ThrowTerminatingError(argumentExceptionRecord);
                            }

                            // The pair is verified with a GET before the POST that runs the test;
                            // a pair the service does not confirm ends the cmdlet.
                            if (ValidateHandlesOnRESTServer(this.ComputerName[i],this.hostHandle[i], this.phyPortHandle[i])!=true)
                            {
                                String inputArgument = "((HostHandle LIKE '" + hostHandle[i] + "'))" + " AND " + "((PhyPortHandle LIKE '" + phyPortHandle[i] + "'))";
                                ErrorRecord argumentExceptionRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST
                                    (Convert.ToString(this.ComputerName[i]), inputArgument, this);
                                this.ThrowTerminatingError(argumentExceptionRecord);
                            }
                            // Each enum is sent as its integer value. Handles 5 and 7 with
                            // iNumberOfTest 1 start
                            // "portloopbackdiagtest?HostHandle=5&PhyPortHandle=7&iNumberOfTest=1&iTestType="
                            // followed by the remaining fields in this order.
                            String query = "portloopbackdiagtest?HostHandle=" + hostHandle[i].ToString() +
                                            "&PhyPortHandle=" + phyPortHandle[i].ToString() +
                                            "&iNumberOfTest=" + iNumberOfTest[i].ToString() +
                                            "&iTestType=" + ((int)iTestType[i]).ToString() +
                                            "&iPatternType=" + ((int)iPatternType[i]).ToString() +
                                            "&iLoopBackType=" + ((int)iLoopBackType[i]).ToString() +
                                            "&iDataSize=" + ((int)iDataSize[i]).ToString();
                            if (iPatternType[i] == EnumPatternType.USER)
                            {
                                query = query + "&acTestPattern=" + acTestPattern[cnt];
                                cnt++;
                            }
                            this.WriteDebug(query.ToString());
                            // The test runs through a POST to "fcport"; a null result writes
                            // nothing for this computer and the loop continues.
                            Collection<PSObject> results = Utils.ExecuteRESTMethod(this.ComputerName[i],this.credential, "fcport", query,"Post");
                            if (results != null)
                            {
                                this.ParseRESTOutput(results, this.ComputerName[i]);
                            }
                        }
                    }
                    else
                    {
                        // Localhost path: validates once, then runs one test per handle pair in
                        // order, each in its own session.
                        ValidateInputArguments();
                        for (ushort i = 0; i < hostHandle.Count(); i++)
                        {
                            ExecuteLocalCimsession(i);
                        }
                    }
                }
                else
                {
                    // The remote CIM path does its own session-count check before validating the
                    // other arrays.
                    ExecuteRemoteCimsession();
                }
            }
            catch (CimException e)
            {
                // CIM failures are reported as a PowerShell error record, so -ErrorAction and
                // $Error see them.
                this.WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, this.className));
            }
        }
    }
}
