/*
 * Starts a read/write buffer diagnostic on one or more adapter ports and writes one result object
 * per run to the pipeline. Every per-run parameter is an array, and element i of each array
 * describes run i. ProcessRecord picks one of three routes. With CimSession bound,
 * ExecuteRemoteCimsession invokes the CIM method through each session. With ComputerName bound,
 * each target's handles are checked over REST, the test is posted, and ParseRESTOutput turns the
 * reply into results. With neither bound, ExecuteLocalCimsession runs once per index against a
 * localhost session. On every route, runs whose pattern type is USER take their patterns from
 * acTestPattern in order, one per USER run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Linq;
using Microsoft.Management.Infrastructure;
namespace GarsaRel
{
/// <summary>
/// DefaultParameterSetName is CIM, and parameters declared without a set belong to every set. A
/// call that binds neither CimSession nor ComputerName/Credential therefore resolves to the CIM set
/// with cimSession null, which is how ProcessRecord reaches its local route.
/// </summary>
[Cmdlet(VerbsLifecycle.Start, "MRVLFCPortReadWriteBufferDiagnosticTest", DefaultParameterSetName = "CIM"),OutputType(typeof(QuavatraMiviBexPortReadWriteDiagnosticTest))]


 public class QuavatraMiviBexCmdletsPortReadWriteDiagnosticTest : PSCmdlet
 {
  /// <summary>
  /// Names the CIM class that is enumerated on both CIM routes. It is also passed as the source
  /// name to every error record built here, including those on the REST route.
  /// </summary>
  string className = "MiviBexFC_Port_ReadWriteBuffer_DiagTest";

  /// <summary>
  /// Names the CIM method invoked on the matched instance on both CIM routes. The REST route posts
  /// to a URL instead and does not read this field.
  /// </summary>
  string operationName = "RunDiagTest";


  /// <summary>
  /// Backing fields for the parameters below. hostHandle sets the run count, and every other
  /// per-run array is checked against its length.
  /// </summary>
  uint[] hostHandle;
  ulong[] phyPortHandle;
  CimSession[] cimSession;
  string[] computerName;
  PSCredential credential;

  /// <summary>
  /// These four arrays are indexed in lockstep with hostHandle, so iNumberOfTest[i],
  /// iTestIncrement[i], iPatternType[i] and iDataSize[i] all belong to run i.
  /// </summary>
  uint[] inumberOfTest;
  uint[] itestIncrement;
  EnumPatternType[] ipatternType;
  EnumDataSize[] idataSize;
  /// <summary>
  /// Unlike the arrays above, this holds one entry per USER run rather than one per run. With
  /// pattern types {USER, other, USER}, entry 0 serves run 0 and entry 1 serves run 2.
  /// </summary>
  string[] actestPattern;


	/// <summary>
	/// Mandatory in every parameter set, and its length defines how many runs are performed.
	/// </summary>
	[Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,Mandatory = true)]
	[ValidateNotNull]
	public uint[] HostHandle
	{
		get { return hostHandle; }
		set { hostHandle = value; }
	}

	/// <summary>
	/// Paired by index with HostHandle. The pair must identify a single port instance on the chosen
	/// target.
	/// </summary>
	[Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,Mandatory = true)]
	[ValidateNotNull]
	public ulong[] PhyPortHandle
	{
		get { return phyPortHandle; }
		set { phyPortHandle= value; }
	}

	/// <summary>
	/// Only in the CIM set. Element i is the session used for run i, so its length must equal
	/// HostHandle's.
	/// </summary>
	[Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
	[ValidateNotNull]
	public CimSession[] CimSession
	{
		get { return cimSession; }
		set { cimSession = value; }
	}

	/// <summary>
	/// Only in the REST set. Element i is the REST target for run i, and each entry must pass
	/// Utils.ValidateIPAddress before anything is sent to it.
	/// </summary>
	[Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
	[ValidateNotNull]
	public string[] ComputerName
	{
		get { return computerName; }
		set { computerName = value; }
	}


	/// <summary>
	/// Mandatory only in the REST set, where it is passed to every REST call. ProcessRecord still
	/// checks it for null before validating anything else.
	/// </summary>
	[Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
	[Credential()]
	public PSCredential Credential
	{
		get { return credential; }
		set { credential = value; }
	}

	/// <summary>
	/// Sent unchanged as a CIM in-parameter. On the REST route it is cast to int before being
	/// written into the query string.
	/// </summary>
	[Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,Mandatory = true)]
	[ValidateNotNull]
	public uint[] iNumberOfTest
	{
		get { return inumberOfTest; }
		set { inumberOfTest = value; }
	}

	[Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,Mandatory = true)]
	[ValidateNotNull]
	public uint[] iTestIncrement
	{
		get { return itestIncrement; }
		set { itestIncrement = value; }
	}
	
	/// <summary>
	/// Each element is sent as the int value of the enum. A USER element also requires a matching
	/// entry in acTestPattern.
	/// </summary>
	[Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,Mandatory = true)]
	[ValidateNotNull]
	public EnumPatternType[] iPatternType
	{
		get { return ipatternType; }
		set { ipatternType = value; }
	}

	/// <summary>
	/// Like iPatternType, each element is sent as the int value of the enum on every route.
	/// </summary>
	[Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,Mandatory = true)]
	[ValidateNotNull]
	public EnumDataSize[] iDataSize
	{
		get { return idataSize; }
		set { idataSize = value; }
	}

	/// <summary>
	/// Optional, and only needed when at least one run uses the USER pattern type;
	/// ValidateInputArguments enforces the count.
	/// </summary>
	[Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
	[ValidateNotNull]
	public string[] acTestPattern
	{
		get { return actestPattern; }
		set { actestPattern = value; }
	}

    /// <summary>
    /// Every per-run array must have the same length as HostHandle, because element i of each array
    /// describes run i. Each failed check throws a terminating error, so nothing is sent to any
    /// target until all counts agree.
    /// </summary>
    void ValidateInputArguments()
    {
        // The first mismatching array decides which message is shown, so the order of these checks
        // sets what the user sees.
        if(hostHandle.Count() != phyPortHandle.Count())
        {
            String message  = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
            this.ThrowTerminatingError(error);
            
        }
        if(hostHandle.Count() != iNumberOfTest.Count())
        {
            String message  = "Number of 'HostHandle', 'PhyPortHandle' and 'iNumberOfTest' arguments does not match";
            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
            this.ThrowTerminatingError(error);
            
        }
        if(hostHandle.Count() != iPatternType.Count())
        {
            String message  = "Number of 'HostHandle', 'PhyPortHandle', 'iNumberOfTest' and 'iPatternType' arguments does not match";
            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
            this.ThrowTerminatingError(error);
            
        }
        if(hostHandle.Count() != iDataSize.Count())
        {
            String message  = "Number of 'HostHandle', 'PhyPortHandle', 'iNumberOfTest', 'iPatternType' and 'iDataSize' arguments does not match";
            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
            this.ThrowTerminatingError(error);
            
        }
        if(hostHandle.Count() != iTestIncrement.Count())
        {
            String message  = "Number of 'HostHandle', 'PhyPortHandle' and 'iTestIncrement' arguments does not match";
            ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
            this.ThrowTerminatingError(error);
            
        }
        // When patterns are given, their count must equal the number of USER runs exactly. With
        // types {USER, other, USER}, two patterns pass while one or three fail.
        if(acTestPattern != null)
        {
            uint count = 0;
            for(uint i = 0; i < iPatternType.Count(); i++)
            {
                if(iPatternType[i] == EnumPatternType.USER)
                {
                    count++;
                }
            }
            
            if( count != acTestPattern.Count())
            {
                String message  = "Number of  'iPatternType' and 'acTestPattern' arguments does not match";
                ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                this.ThrowTerminatingError(error);
                return;
            }
        }
        else
        {
            // When no patterns are given, any USER run is an error. A command with no USER runs
            // passes with acTestPattern omitted.
            uint count = 0;
            for(uint i = 0; i < iPatternType.Count(); i++)
            {
                if(iPatternType[i] == EnumPatternType.USER)
                {
                    count++;
                }
            }
            if(count != 0)
            {
                String message  = "'acTestPattern' is required when 'iPatternType' is 'USER'";
                ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                this.ThrowTerminatingError(error);
            }
        }
        
    }

    //Validate handles on RestServer
    private bool ValidateHandlesOnRESTServer(string ComputerName, uint hhdl, ulong phdl)
    {
        // Starts false, so a null or empty response counts as invalid handles.
        bool isValid = false;

		// Both handles travel as decimal text in the query string of a GET on the fcport resource.
		String URLGetEntry = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
		WriteDebug(URLGetEntry.ToString());
		Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", URLGetEntry, "Get");

		//Parse response message
		if (output != null)
		{
			// The first response element with ReturnCode 0 makes the pair valid. Elements after it
			// are not read.
			foreach (PSObject p in output)
			{
				int resturnCode = Convert.ToInt32(p.Properties["ReturnCode"].Value);
				if (resturnCode == 0)
				{
					isValid = true;
					break;
				}
			}
		}
        return isValid;
    }

	/// <summary>
	/// Writes one result object per response element. Within an element, each ReadWriteDiagTestList
	/// entry adds one value to every list, so index k of each output array describes entry k.
	/// </summary>
	private void ParseRESTOutput(Collection<PSObject> output,string ComputerName)
    {
        foreach (PSObject p in output)
        {
			WriteDebug("Created PhyPortHandles");
			//Conveting PSObject to Generic List
			List<uint> ilReadWriteStatus = new List<uint>();
            List<uint> ilMiscompare = new List<uint>();
            List<uint> ilInavlidCRC = new List<uint>();
            List<uint> ilLinkFailure = new List<uint>();
            List<uint> ilSignalLoss = new List<uint>();
            List<uint> ilSyncLoss = new List<uint>();
            List<string> alsTestPattern = new List<string>();
            List<int> ilDiagTestStatus = new List<int>();
            int tmp = 0;
            
            QuavatraMiviBexPortReadWriteDiagnosticTest ret;
            foreach (PSPropertyInfo pinfo in p.Properties)
            {


				if (pinfo.Name.Equals("ReadWriteDiagTestList"))
					{
						WriteDebug("Found ReadWriteDiagTestList");

						// The list arrives as object[], and the foreach below casts each entry to
						// PSObject.
						object[] testList = (object[])pinfo.Value;
						WriteDebug(testList.ToString());
						foreach(PSObject p1 in testList)
						{
							WriteDebug(p1.ToString());

							// Each counter is read as int and then cast to uint without a range
							// check, so a reported -1 becomes 4294967295 in the output.
							tmp = Convert.ToInt32(p1.Properties["iReadWriteBufferTestStatus"].Value);
							ilReadWriteStatus.Add(Convert.ToUInt32((uint)tmp));

							tmp =  Convert.ToInt32(p1.Properties["lDataMiscompare"].Value);
							ilMiscompare.Add(Convert.ToUInt32((uint)tmp));

							tmp = Convert.ToInt32(p1.Properties["lInvalidCRC"].Value);
							ilInavlidCRC.Add(Convert.ToUInt32((uint)tmp));

							tmp = Convert.ToInt32(p1.Properties["lLinkFailure"].Value);
							ilLinkFailure.Add(Convert.ToUInt32((uint)tmp));

							tmp = Convert.ToInt32(p1.Properties["lSignalLoss"].Value);
							ilSignalLoss.Add(Convert.ToUInt32((uint)tmp));

							tmp = Convert.ToInt32(p1.Properties["lSyncLoss"].Value);
							ilSyncLoss.Add(Convert.ToUInt32((uint)tmp));

							// iStatus is the only per-entry value kept signed, matching the int[]
							// it has on the CIM routes.
							ilDiagTestStatus.Add(Convert.ToInt32(p1.Properties["iStatus"].Value));

							// Despite the list's name, this collects the per-entry message text.
							alsTestPattern.Add(Convert.ToString(p1.Properties["acReadWriteBufferTestMessage"].Value));


						}
					}
            }
			//Coverting generic lsit to uint[] arrays
			ret = new QuavatraMiviBexPortReadWriteDiagnosticTest();
			ret.iReadWriteBufferTestStatus = ilReadWriteStatus.ToArray();
            ret.acReadWriteBufferTestMessage = alsTestPattern.ToArray();
            ret.lDataMiscompare = ilMiscompare.ToArray();
            ret.lLinkFailure = ilLinkFailure.ToArray();
            ret.lSyncLoss = ilSyncLoss.ToArray();
            ret.lSignalLoss = ilSignalLoss.ToArray();
            ret.lInvalidCRC = ilInavlidCRC.ToArray();
            ret.iStatus = ilDiagTestStatus.ToArray();




            // ReturnCode and ResultMessage come from the response element itself, not from its
            // test-list entries.
            tmp = Convert.ToInt32(p.Properties["ReturnCode"].Value);
            ret.ReturnValue = (uint) tmp;
            ret.ResultMessage = Convert.ToString(p.Properties["ResultMessage"].Value);
            // Tags each result with the REST target, so output from several computers can be told
            // apart.
            ret.PSComputerName = Convert.ToString(ComputerName);
            WriteObject(ret);

        }
    }

	// Below method is used to invoke the method from remote cimsession.
	private void ExecuteRemoteCimsession()
	{
		// The session count is checked here, before ValidateInputArguments, so a session mismatch
		// is reported ahead of any other count error.
		if (hostHandle.Count() != cimSession.Count())
		{
			String message = "Number of 'CimSesion'and  'HostHandle' arguments does not match";
			ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
			this.ThrowTerminatingError(error);
		}
		// check number of arguments
		ValidateInputArguments();

		// Counts the USER runs seen so far across iterations, so the k-th USER run gets
		// acTestPattern[k]. It is declared outside the loop because its value must carry from run
		// to run.
		uint acTestIndex = 0;
		for (ushort i = 0; i < hostHandle.Count(); i++)
        {
			// Enumerates every instance of the class through session i on each iteration, then
			// filters on the client by the handle pair.
			var iReadWriteDiagTestInfo = CimSession[i].EnumerateInstances("root\\qlgcfc", className);
			CimInstance iReadWriteDiagTestInstance = null;
			foreach (var ob in iReadWriteDiagTestInfo)
			{
				// Convert accepts whatever numeric CIM type the handles arrive as. The loop stops
				// at the first instance whose pair matches run i.
				uint hdl = Convert.ToUInt32(ob.CimInstanceProperties["HostHandle"].Value);
				ulong phdl = Convert.ToUInt64(ob.CimInstanceProperties["PhyPortHandle"].Value);
				if (hdl == HostHandle[i] && phdl == PhyPortHandle[i])
				{
					iReadWriteDiagTestInstance = ob;
					break;
				}
			}
           
			// The parameters are built before the instance check, so a run with no match still
			// consumes its pattern index before failing.
			CimMethodParametersCollection cmpc = new CimMethodParametersCollection();

				cmpc.Add(CimMethodParameter.Create("iNumberOfTest", iNumberOfTest[i], CimFlags.In));

				cmpc.Add(CimMethodParameter.Create("iTestIncrement", iTestIncrement[i], CimFlags.In));

				cmpc.Add(CimMethodParameter.Create("iPatternType", (int)iPatternType[i], CimFlags.In));

				cmpc.Add(CimMethodParameter.Create("iDataSize", (int)iDataSize[i], CimFlags.In));
				// Non-USER runs send no pattern and leave acTestIndex unchanged.
				if (acTestPattern != null && iPatternType[i] == EnumPatternType.USER)
                {

                	cmpc.Add(CimMethodParameter.Create("acTestPattern", acTestPattern[acTestIndex], CimFlags.In));
					acTestIndex++;
                }
			WriteVerbose("Created CIM Method Paramters");
			WriteVerbose("Added CIM Method Paramters");
            // When no instance matched, the else branch throws a terminating error. Results
            // already written for earlier runs stay in the output, and later runs are not
            // attempted.
            if(iReadWriteDiagTestInstance != null)
            {
                
				CimMethodResult cimMethodResult = CimSession[i].InvokeMethod("root\\qlgcfc", iReadWriteDiagTestInstance, operationName, cmpc);
				WriteVerbose("Done Invoke Method");

				// Each out-parameter may come back as an array or as a scalar. IsArray picks the
				// branch, and a scalar becomes a one-element list so the result always holds
				// arrays.
				var iReadWriteBufferTestStatus = cimMethodResult.OutParameters["iReadWriteBufferTestStatus"].Value.GetType().IsArray;
                List<uint> ilReadWriteStatus = new List<uint>();
                WriteDebug(" Creating list for iReadWriteBufferTestStatus 1");
                if (iReadWriteBufferTestStatus == true)
                {
                    WriteDebug(" Creating list for iReadWriteBufferTestStatus 2");
                    // String-typed arrays are parsed element by element, so "12" becomes 12. Any
                    // other array is cast straight to uint[].
                    if (CimType.String == cimMethodResult.OutParameters["iReadWriteBufferTestStatus"].CimType)
                    {
                        string[] RWStatus = (string[])cimMethodResult.OutParameters["iReadWriteBufferTestStatus"].Value;
                        WriteDebug(" Creating list for iReadWriteBufferTestStatus");
                        foreach (string lST in RWStatus)
                        {
                            ilReadWriteStatus.Add(Convert.ToUInt32(lST));
                        }
                    }
                    else
                    {
                        uint[] RWStatus = (uint[])cimMethodResult.OutParameters["iReadWriteBufferTestStatus"].Value;
                        WriteDebug(" Creating list for iReadWriteBufferTestStatus");
                        foreach (uint lST in RWStatus)
                        {
                            ilReadWriteStatus.Add(Convert.ToUInt32(lST));
                        }
                    }
                    WriteDebug(" Created list for iLinkStatusObject");
                }
                else
                {
                    ilReadWriteStatus.Add(Convert.ToUInt32(cimMethodResult.OutParameters["iReadWriteBufferTestStatus"].Value));
                }

				// This local flag hides the acTestPattern field for the rest of this block. The
				// field is not read again in this iteration.
				var acTestPattern= cimMethodResult.OutParameters["acReadWriteBufferTestMessage"].Value.GetType().IsArray;
                List<string> alsTestPattern = new List<string>();
                WriteDebug(" Creating list for acReadWriteBufferTestMessage 1");
                if (acTestPattern == true)
                {
                    WriteDebug(" Creating list for acReadWriteBufferTestMessage 2");
                    // Messages are strings in either case, so the array branch needs no CimType
                    // check.
                    string[] testPattern = (string[])cimMethodResult.OutParameters["acReadWriteBufferTestMessage"].Value;
                    WriteDebug(" Creating list for acReadWriteBufferTestMessage");
                    foreach (string lST in testPattern)
                    {
                        alsTestPattern.Add(Convert.ToString(lST));
                    }
                    WriteDebug(" Created list for acReadWriteBufferTestMessageObject");
                }
                else
                {
                    alsTestPattern.Add(Convert.ToString(cimMethodResult.OutParameters["acReadWriteBufferTestMessage"].Value));
                }

                var lDataMiscompare = cimMethodResult.OutParameters["lDataMiscompare"].Value.GetType().IsArray;
                List<uint> ilMiscompare = new List<uint>();
                WriteDebug(" Creating list for lDataMiscompare 1");
                if (lDataMiscompare == true)
                {
                    WriteDebug(" Creating list for lDataMiscompare 2");
                    if (CimType.String == cimMethodResult.OutParameters["lDataMiscompare"].CimType)
                    {
                        string[] Misscompare = (string[])cimMethodResult.OutParameters["lDataMiscompare"].Value;
                        WriteDebug(" Creating list for lDataMiscompare");
                        foreach (string lST in Misscompare)
                        {
                            ilMiscompare.Add(Convert.ToUInt32(lST));
                        }
                    }
                    else
                    {
                        uint[] Misscompare = (uint[])cimMethodResult.OutParameters["lDataMiscompare"].Value;
                        WriteDebug(" Creating list for lDataMiscompare");
                        foreach (uint lST in Misscompare)
                        {
                            ilMiscompare.Add(Convert.ToUInt32(lST));
                        }
                    }
                    WriteDebug(" Created list for lDataMiscompare");
                }
                else
                {
                    ilMiscompare.Add(Convert.ToUInt32(cimMethodResult.OutParameters["lDataMiscompare"].Value));
                }

                var lLinkFailure = cimMethodResult.OutParameters["lLinkFailure"].Value.GetType().IsArray;
                List<uint> ilLinkFailure = new List<uint>();
                WriteDebug(" Creating list for lLinkFailure 1");
                if (lLinkFailure == true)
                {
                    WriteDebug(" Creating list for lLinkFailure 2");
                    if (CimType.String == cimMethodResult.OutParameters["lLinkFailure"].CimType)
                    {
                        string[] LinkFailure = (string[])cimMethodResult.OutParameters["lLinkFailure"].Value;
                        WriteDebug(" Creating list for lLinkFailure");
                        foreach (string lST in LinkFailure)
                        {
                            ilLinkFailure.Add(Convert.ToUInt32(lST));
                        }
                    }
                    else
                    {
                        uint[] LinkFailure = (uint[])cimMethodResult.OutParameters["lLinkFailure"].Value;
                        WriteDebug(" Creating list for lLinkFailure");
                        foreach (uint lST in LinkFailure)
                        {
                            ilLinkFailure.Add(Convert.ToUInt32(lST));
                        }
                    }
                    WriteDebug(" Created list for lLinkFailure");
                }
                else
                {
                    ilLinkFailure.Add(Convert.ToUInt32(cimMethodResult.OutParameters["lLinkFailure"].Value));
                }

                var lSyncLoss = cimMethodResult.OutParameters["lSyncLoss"].Value.GetType().IsArray;
                List<uint> ilSyncLoss = new List<uint>();
                WriteDebug(" Creating list for lSyncLoss 1");
                if (lSyncLoss == true)
                {
                    WriteDebug(" Creating list for lSyncLoss 2");
                    if (CimType.String == cimMethodResult.OutParameters["lSyncLoss"].CimType)
                    {
                        string[] SyncLoss = (string[])cimMethodResult.OutParameters["lSyncLoss"].Value;
                        WriteDebug(" Creating list for lSyncLoss");
                        foreach (string lST in SyncLoss)
                        {
                            ilSyncLoss.Add(Convert.ToUInt32(lST));
                        }
                    }
                    else
                    {
                        uint[] SyncLoss = (uint[])cimMethodResult.OutParameters["lSyncLoss"].Value;
                        WriteDebug(" Creating list for lSyncLoss");
                        foreach (uint lST in SyncLoss)
                        {
                            ilSyncLoss.Add(Convert.ToUInt32(lST));
                        }
                    }
                    WriteDebug(" Created list for lSyncLoss");
                }
                else
                {
                    ilSyncLoss.Add(Convert.ToUInt32(cimMethodResult.OutParameters["lSyncLoss"].Value));
                }

                var lSignalLoss = cimMethodResult.OutParameters["lSignalLoss"].Value.GetType().IsArray;
                List<uint> ilSignalLoss = new List<uint>();
                WriteDebug(" Creating list for lSignalLoss 1");
                if (lSignalLoss== true)
                {
                    WriteDebug(" Creating list for lSignalLoss 2");
                    if (CimType.String == cimMethodResult.OutParameters["lSignalLoss"].CimType)
                    {
                        string[] SignalLoss = (string[])cimMethodResult.OutParameters["lSignalLoss"].Value;
                        WriteDebug(" Creating list for lSignalLoss");
                        foreach (string lST in SignalLoss)
                        {
                            ilSignalLoss.Add(Convert.ToUInt32(lST));
                        }
                    }
                    else
                    {
                        uint[] SignalLoss = (uint[])cimMethodResult.OutParameters["lSignalLoss"].Value;
                        WriteDebug(" Creating list for lSignalLoss");
                        foreach (uint lST in SignalLoss)
                        {
                            ilSignalLoss.Add(Convert.ToUInt32(lST));
                        }
                    }
                    WriteDebug(" Created list for lSignalLoss");
                }
                else
                {
                    ilSignalLoss.Add(Convert.ToUInt32(cimMethodResult.OutParameters["lSignalLoss"].Value));
                }

                var lInvalidCRC = cimMethodResult.OutParameters["lInvalidCRC"].Value.GetType().IsArray;
                List<uint> ilInavlidCRC = new List<uint>();
                WriteDebug(" Creating list for lInvalidCRC 1");
                if (lInvalidCRC == true)
                {
                    WriteDebug(" Creating list for lInvalidCRC 2");
                    if (CimType.String == cimMethodResult.OutParameters["lInvalidCRC"].CimType)
                    {
                        string[] InvalidCRC = (string[])cimMethodResult.OutParameters["lInvalidCRC"].Value;
                        WriteDebug(" Creating list for lInvalidCRC");
                        foreach (string lST in InvalidCRC)
                        {
                            ilInavlidCRC.Add(Convert.ToUInt32(lST));
                        }
                    }
                    else
                    {
                        uint[] InvalidCRC = (uint[])cimMethodResult.OutParameters["lInvalidCRC"].Value;
                        WriteDebug(" Creating list for lInvalidCRC");
                        foreach (uint lST in InvalidCRC)
                        {
                            ilInavlidCRC.Add(Convert.ToUInt32(lST));
                        }
                    }
                    WriteDebug(" Created list for lInvalidCRC");
                }
                else
                {
                    ilInavlidCRC.Add(Convert.ToUInt32(cimMethodResult.OutParameters["lInvalidCRC"].Value));
                }

                // Parsed as int rather than uint, so negative statuses keep their sign.
                var iStatus = cimMethodResult.OutParameters["iStatus"].Value.GetType().IsArray;
                List<int> ilDiagTestStatus = new List<int>();
                WriteDebug(" Creating list for iStatus 1");
                if (iStatus == true)
                {
                    WriteDebug(" Creating list for iStatus 2");
                    if (CimType.String == cimMethodResult.OutParameters["iStatus"].CimType)
                    {
                        string[] DiagTestStatus = (string[])cimMethodResult.OutParameters["iStatus"].Value;
                        WriteDebug(" Creating list for iStatus");
                        foreach (string lST in DiagTestStatus)
                        {
                            ilDiagTestStatus.Add(Convert.ToInt32(lST));
                        }
                    }
                    else
                    {
                        int[] DiagTestStatus = (int[])cimMethodResult.OutParameters["iStatus"].Value;
                        WriteDebug(" Creating list for iStatus");
                        foreach (int lST in DiagTestStatus)
                        {
                            ilDiagTestStatus.Add(Convert.ToInt32(lST));
                        }
                    }
                    WriteDebug(" Created list for iStatus");
                }
                else
                {
                    ilDiagTestStatus.Add(Convert.ToInt32(cimMethodResult.OutParameters["iStatus"].Value));
                }
                QuavatraMiviBexPortReadWriteDiagnosticTest ret;
                ret = new QuavatraMiviBexPortReadWriteDiagnosticTest();
				ret.iReadWriteBufferTestStatus = ilReadWriteStatus.ToArray();
                ret.acReadWriteBufferTestMessage = alsTestPattern.ToArray();
                ret.lDataMiscompare = ilMiscompare.ToArray();
                ret.lLinkFailure = ilLinkFailure.ToArray();
                ret.lSyncLoss = ilSyncLoss.ToArray();
                ret.lSignalLoss = ilSignalLoss.ToArray();
                ret.lInvalidCRC = ilInavlidCRC.ToArray();
                ret.iStatus = ilDiagTestStatus.ToArray();
                // Taken from the method's return value rather than from an out-parameter.
                ret.ReturnValue = Convert.ToUInt32(cimMethodResult.ReturnValue.Value);
                ret.ResultMessage = Convert.ToString(cimMethodResult.OutParameters["ResultMessage"].Value);
                // Tags the result with the session's computer, so output from several sessions can
                // be told apart.
                ret.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
                WriteObject(ret);

            }
            else

			{
				// This query text only appears in the error message, where it describes the handle
				// pair that matched no instance.
				String query = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
				ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), query, this);
                this.ThrowTerminatingError(error);
            }
        }
    }

	// Below method is used to invoke the method from local system.
	private void ExecuteLocalCimsession(ushort i)
    {


        // Opens a new localhost session on each call, which means one session per run.
        CimSession session = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
		var iReadWriteDiagTestInfo = session.EnumerateInstances("root\\qlgcfc", className);
		CimInstance iReadWriteDiagTestInstance = null;
		foreach (var ob in iReadWriteDiagTestInfo)
		{
			// Unlike the remote route's Convert calls, these direct casts need the CIM values
			// boxed exactly as uint and ulong.
			uint hdl = (uint)ob.CimInstanceProperties["HostHandle"].Value;
			ulong phdl = (ulong)ob.CimInstanceProperties["PhyPortHandle"].Value;
			// Unlike the remote path, the loop does not stop at the first match, so the last
			// matching instance wins.
			if (hdl == HostHandle[i] && phdl == PhyPortHandle[i])
			{
				iReadWriteDiagTestInstance = ob;
			}
        }

		//Create method parameters.
		CimMethodParametersCollection cmpc = new CimMethodParametersCollection();
		cmpc.Add(CimMethodParameter.Create("iNumberOfTest", iNumberOfTest[i], CimFlags.In));

		cmpc.Add(CimMethodParameter.Create("iTestIncrement", iTestIncrement[i], CimFlags.In));

		cmpc.Add(CimMethodParameter.Create("iPatternType", (int)iPatternType[i], CimFlags.In));

		cmpc.Add(CimMethodParameter.Create("iDataSize", (int)iDataSize[i], CimFlags.In));
		// As on the remote path, each USER run takes the next pattern; a null one stops the
		// command before the method is invoked.
		if (acTestPattern != null && iPatternType[i] == EnumPatternType.USER)
        {
            // Counts the USER entries before run i, because each call handles a single run and
            // cannot keep a running counter. With types {USER, other, USER} and i = 2, one USER
            // precedes it, so index 1 is used.
            int acTestIndex = iPatternType.Take(i).Count(t => t == EnumPatternType.USER);
            if (acTestPattern[acTestIndex] != null)
            {
                cmpc.Add(CimMethodParameter.Create("acTestPattern", acTestPattern[acTestIndex], CimFlags.In));
            }
            else
            {
                String query = "'acTestPattern' is required when 'iPatternType' is selected as 'USER'";
				ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(session.ComputerName), query, this);
                this.ThrowTerminatingError(error);
            }
        }


		WriteVerbose("Created CIM Method Paramters");
		WriteVerbose("Added CIM Method Paramters");
		if (iReadWriteDiagTestInstance != null)
        {
			// Only reached with a matched instance and a parameter set that includes the pattern
			// for USER runs.
			CimMethodResult cimMethodResult = session.InvokeMethod("root\\qlgcfc", iReadWriteDiagTestInstance, operationName, cmpc);
			WriteVerbose("Done Invoke Method");
			// The local route casts arrays straight to uint[] or int[] and has no string-typed
			// branch like the remote route.
			var iReadWriteBufferTestStatus = cimMethodResult.OutParameters["iReadWriteBufferTestStatus"].Value.GetType().IsArray;
            List<uint> ilReadWriteStatus = new List<uint>();
            WriteDebug(" Creating list for iReadWriteBufferTestStatus 1");
            if (iReadWriteBufferTestStatus == true)
            {
                WriteDebug(" Creating list for iReadWriteBufferTestStatus 2");
                uint[] RWStatus = (uint[])cimMethodResult.OutParameters["iReadWriteBufferTestStatus"].Value;
                WriteDebug(" Creating list for iReadWriteBufferTestStatus");
                foreach (uint lST in RWStatus)
                {
                    ilReadWriteStatus.Add(Convert.ToUInt32(lST));
                }
                WriteDebug(" Created list for iLinkStatusObject");
            }
            else
            {
                ilReadWriteStatus.Add(Convert.ToUInt32(cimMethodResult.OutParameters["iReadWriteBufferTestStatus"].Value));
            }

			var acTestPattern = cimMethodResult.OutParameters["acReadWriteBufferTestMessage"].Value.GetType().IsArray;
            List<string> alsTestPattern = new List<string>();
            WriteDebug(" Creating list for acReadWriteBufferTestMessage 1");
            if (acTestPattern == true)
            {
                WriteDebug(" Creating list for acReadWriteBufferTestMessage 2");
                string[] testPattern = (string[])cimMethodResult.OutParameters["acReadWriteBufferTestMessage"].Value;
                WriteDebug(" Creating list for acReadWriteBufferTestMessage");
                foreach (string lST in testPattern)
                {
                    alsTestPattern.Add(Convert.ToString(lST));
                }
                WriteDebug(" Created list for acReadWriteBufferTestMessageObject");
            }
            else
            {
                alsTestPattern.Add(Convert.ToString(cimMethodResult.OutParameters["acReadWriteBufferTestMessage"].Value));
            }

            var lDataMiscompare = cimMethodResult.OutParameters["lDataMiscompare"].Value.GetType().IsArray;
            List<uint> ilMiscompare = new List<uint>();
            WriteDebug(" Creating list for lDataMiscompare 1");
            if (lDataMiscompare == true)
            {
                WriteDebug(" Creating list for lDataMiscompare 2");
                uint[] Misscompare = (uint[])cimMethodResult.OutParameters["lDataMiscompare"].Value;
                WriteDebug(" Creating list for lDataMiscompare");
                foreach (uint lST in Misscompare)
                {
                    ilMiscompare.Add(Convert.ToUInt32(lST));
                }
                WriteDebug(" Created list for lDataMiscompare");
            }
            else
            {
                ilMiscompare.Add(Convert.ToUInt32(cimMethodResult.OutParameters["lDataMiscompare"].Value));
            }

            var lLinkFailure = cimMethodResult.OutParameters["lLinkFailure"].Value.GetType().IsArray;
            List<uint> ilLinkFailure = new List<uint>();
            WriteDebug(" Creating list for lLinkFailure 1");
            if (lLinkFailure == true)
            {
                WriteDebug(" Creating list for lLinkFailure 2");
                uint[] LinkFailure = (uint[])cimMethodResult.OutParameters["lLinkFailure"].Value;
                WriteDebug(" Creating list for lLinkFailure");
                foreach (uint lST in LinkFailure)
                {
                    ilLinkFailure.Add(Convert.ToUInt32(lST));
                }
                WriteDebug(" Created list for lLinkFailure");
            }
            else
            {
                ilLinkFailure.Add(Convert.ToUInt32(cimMethodResult.OutParameters["lLinkFailure"].Value));
            }

            var lSyncLoss = cimMethodResult.OutParameters["lSyncLoss"].Value.GetType().IsArray;
            List<uint> ilSyncLoss = new List<uint>();
            WriteDebug(" Creating list for lSyncLoss 1");
            if (lSyncLoss == true)
            {
                WriteDebug(" Creating list for lSyncLoss 2");
                uint[] SyncLoss = (uint[])cimMethodResult.OutParameters["lSyncLoss"].Value;
                WriteDebug(" Creating list for lSyncLoss");
                foreach (uint lST in SyncLoss)
                {
                    ilSyncLoss.Add(Convert.ToUInt32(lST));
                }
                WriteDebug(" Created list for lSyncLoss");
            }
            else
            {
                ilSyncLoss.Add(Convert.ToUInt32(cimMethodResult.OutParameters["lSyncLoss"].Value));
            }

            var lSignalLoss = cimMethodResult.OutParameters["lSignalLoss"].Value.GetType().IsArray;
            List<uint> ilSignalLoss = new List<uint>();
            WriteDebug(" Creating list for lSignalLoss 1");
            if (lSignalLoss == true)
            {
                WriteDebug(" Creating list for lSignalLoss 2");
                uint[] SignalLoss = (uint[])cimMethodResult.OutParameters["lSignalLoss"].Value;
                WriteDebug(" Creating list for lSignalLoss");
                foreach (uint lST in SignalLoss)
                {
                    ilSignalLoss.Add(Convert.ToUInt32(lST));
                }
                WriteDebug(" Created list for lSignalLoss");
            }
            else
            {
                ilSignalLoss.Add(Convert.ToUInt32(cimMethodResult.OutParameters["lSignalLoss"].Value));
            }

            var lInvalidCRC = cimMethodResult.OutParameters["lInvalidCRC"].Value.GetType().IsArray;
            List<uint> ilInavlidCRC = new List<uint>();
            WriteDebug(" Creating list for lInvalidCRC 1");
            if (lInvalidCRC == true)
            {
                WriteDebug(" Creating list for lInvalidCRC 2");
                uint[] InvalidCRC = (uint[])cimMethodResult.OutParameters["lInvalidCRC"].Value;
                WriteDebug(" Creating list for lInvalidCRC");
                foreach (uint lST in InvalidCRC)
                {
                    ilInavlidCRC.Add(Convert.ToUInt32(lST));
                }
                WriteDebug(" Created list for lInvalidCRC");
            }
            else
            {
                ilInavlidCRC.Add(Convert.ToUInt32(cimMethodResult.OutParameters["lInvalidCRC"].Value));
            }

            var iStatus = cimMethodResult.OutParameters["iStatus"].Value.GetType().IsArray;
            List<int> ilDiagTestStatus = new List<int>();
            WriteDebug(" Creating list for iStatus 1");
            if (iStatus == true)
            {
                WriteDebug(" Creating list for iStatus 2");
                int[] DiagTestStatus = (int[])cimMethodResult.OutParameters["iStatus"].Value;
                WriteDebug(" Creating list for iStatus");
                foreach (int lST in DiagTestStatus)
                {
                    ilDiagTestStatus.Add(Convert.ToInt32(lST));
                }
                WriteDebug(" Created list for iStatus");
            }
            else
            {
                ilDiagTestStatus.Add(Convert.ToInt32(cimMethodResult.OutParameters["iStatus"].Value));
            }
            // Uses the local result type, and PSComputerName is not set on this route.
            QuavatraMiviBexPortReadWriteDiagnosticTestLocal ret;
            ret = new QuavatraMiviBexPortReadWriteDiagnosticTestLocal();
			ret.iReadWriteBufferTestStatus = ilReadWriteStatus.ToArray();
            ret.acReadWriteBufferTestMessage = alsTestPattern.ToArray();
            ret.lDataMiscompare = ilMiscompare.ToArray();
            ret.lLinkFailure = ilLinkFailure.ToArray();
            ret.lSyncLoss = ilSyncLoss.ToArray();
            ret.lSignalLoss = ilSignalLoss.ToArray();
            ret.lInvalidCRC = ilInavlidCRC.ToArray();
            ret.iStatus = ilDiagTestStatus.ToArray();
            ret.ReturnValue = Convert.ToUInt32(cimMethodResult.ReturnValue.Value);
            ret.ResultMessage = Convert.ToString(cimMethodResult.OutParameters["ResultMessage"].Value);
            WriteObject(ret);


        }
        else
        {
			// The query text only reports which handle pair matched no instance. The terminating
			// error ends the whole command, including any later indexes.
			String query = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
			ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", query, this);
            this.ThrowTerminatingError(error);
        }
        session.Close();
        session.Dispose();
    }

    /// <summary>
    /// Runs once per pipeline record against whatever arrays are bound. The route depends on which
    /// of cimSession and computerName is set, and cimSession is tested first.
    /// </summary>
    protected override void ProcessRecord()
    {

        try
        {
            if (cimSession == null)
            {
                if (computerName != null)
                {
					// Checked before any count validation, so a missing credential is the first
					// thing reported on the REST route.
					if (credential == null)
                    {
						WriteDebug("credential is null");
						ErrorRecord error = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
                        this.ThrowTerminatingError(error);
                    }
					else
                    {
						WriteDebug("credential is not null count ");
                    }
                    // check number of arguments
                    ValidateInputArguments();

					// Validate Computer name count
                    if(hostHandle.Count() != computerName.Count())
                    {
                        String message  = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                        ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, message, this);
                        this.ThrowTerminatingError(error);
                        
                    }
					// validate Hostandles
                    uint acTestIndex = 0;
					// Validation and the test share each iteration. Computer 0's test is already
					// posted before computer 1's address or handles are checked.
					for (ushort i = 0; i < computerName.Count(); i++)
					{
                        if(!Utils.ValidateIPAddress(computerName[i]))
                        {
                            ErrorRecord error = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
                            this.ThrowTerminatingError(error);
                        }
                        // A handle pair the REST server rejects stops the command before its test
                        // is posted.
                        if (!ValidateHandlesOnRESTServer(computerName[i], hostHandle[i], phyPortHandle[i]))
                        {

                            String query = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
                            ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(computerName[i]), query, this);

                            this.ThrowTerminatingError(error);
                        }
                        // For handles 1 and 2, three tests and increment 4, the URL reads
                        // portreadwritebufferdiagtest?HostHandle=1&PhyPortHandle=2&iNumberOfTest=3&iPatternType=n&iTestIncrement=4&iDataSize=m.
                        // Here n and m are the enum values as ints.
                        String URLGetEntry = "portreadwritebufferdiagtest?" +"HostHandle=" + hostHandle[i].ToString() + "&PhyPortHandle=" + phyPortHandle[i].ToString()
						+ "&iNumberOfTest=" + ((int)iNumberOfTest[i]).ToString() + "&iPatternType=" + ((int)iPatternType[i]).ToString() + "&iTestIncrement="
                        +((int)iTestIncrement[i]).ToString()+ "&iDataSize="+((int)iDataSize[i]).ToString();
                        // Only USER runs append a pattern and advance acTestIndex, which matches
                        // the count that ValidateInputArguments checked.
                        if(iPatternType[i]== EnumPatternType.USER)
                        {
                            if(acTestPattern[acTestIndex]== null)
                            {
                                String query = "'acTestPattern' is required when 'iPatternType' is selected as 'USER'";
                                ErrorRecord error = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(cimSession[i].ComputerName), query, this);
                                this.ThrowTerminatingError(error);
                            }
                            else
                            {
                                URLGetEntry = URLGetEntry + "&acTestPattern="+ Convert.ToString(acTestPattern[acTestIndex]);

                            }
							acTestIndex++;
                        }

                        WriteDebug(URLGetEntry.ToString());
                        // The test is started with a POST to the fcport resource. A null reply
                        // writes nothing for that run, and the loop continues.
                        Collection<PSObject> output = Utils.ExecuteRESTMethod(computerName[i], credential, "fcport", URLGetEntry, "Post");

                        //Parse response message
                        if (output != null)
                        {
                            ParseRESTOutput(output, computerName[i]);
                        }

                    }
                    
                }
                else
                {
                    // Local route. Counts are validated once, then each index runs through
                    // ExecuteLocalCimsession with its own session.
                    ValidateInputArguments();
                    for (ushort i = 0; i < hostHandle.Count(); i++)
                    {
                        ExecuteLocalCimsession(i);
                    }
                }
            }
            else
            {
                // The remote route performs its own session-count check and validation.
                ExecuteRemoteCimsession();
            }
        }
        catch (CimException e)
        {
            // A CimException from any route becomes a non-terminating error. Runs after the
            // failing one in this record are skipped, while objects already written remain.
            WriteError(new ErrorRecord(e, "CimException", ErrorCategory.NotSpecified, className));
        }
    }
}
}
