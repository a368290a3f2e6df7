/*
 * Runs a port diagnostic on one or more host and port handle pairs and emits one result object per
 * pair, choosing the transport from the parameters given. ProcessRecord passes a CimSession array
 * to ExecuteRemoteCimsession. It passes a ComputerName array to a REST path that checks the
 * handles with ValidateHandlesOnRESTServer, posts the test and hands the reply to ParseRESTOutput.
 * With neither, it calls ExecuteLocalCimsession once per pair. In every path the handle arrays and
 * the session or computer array are parallel, so element i of each names the same target and their
 * lengths must match before any test starts. Count mismatches, rejected addresses and unmatched
 * handles stop the cmdlet with a terminating error, while a CimException is written as a
 * non-terminating error.
 */
using System;
using System.Management.Automation;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Management.Infrastructure;

namespace GarsaRel
{
	/// <summary>
	/// The default set is CIM, so a call naming neither CimSession nor ComputerName binds to that
	/// set with CimSession left null, which ProcessRecord takes as a request for a local session.
	/// The declared output type is the remote result class, although the local path emits
	/// QuavatraMiviBexPortDportDiagTestLocal.
	/// </summary>
	[CmdletBinding(DefaultParameterSetName = "CIM")]
	[Cmdlet(VerbsLifecycle.Start, "MRVLFCDPortDiagTest")]
	[OutputType(typeof(QuavatraMiviBexPortDportDiagTest))]

    public class QuavatraMiviBexCmdletsPortDportDiagTest : PSCmdlet
	{
		/// <summary>
		/// Name of the CIM class enumerated under root\qlgcfc on both CIM paths; it is also passed
		/// as the target name to the error helpers.
		/// </summary>
		private string className = "MiviBexFC_DPort_DiagTest";
        /// <summary>
        /// CIM method invoked on the matching instance; it receives no input parameters, since the
        /// collection passed with it stays empty.
        /// </summary>
        private string operationName = "RunDiagTest";
		
		/// <summary>
		/// Backing fields for the parameters; the arrays are indexed in step, so index i of
		/// hostHandle, phyPortHandle and cimSession or computerName together name one target.
		/// </summary>
		private UInt32[] hostHandle;
		private UInt64[] phyPortHandle;
		private CimSession[] cimSession;
		private String[] computerName;
		private PSCredential credential;


		/// <summary>
		/// HostHandle and PhyPortHandle carry no parameter set name, so they are mandatory in both
		/// the CIM and REST sets, and they bind by property name from piped objects that expose
		/// HostHandle and PhyPortHandle.
		/// </summary>
		[Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
		[ValidateNotNull]
		public UInt32[] HostHandle
		{
			get { return hostHandle; }
			set { hostHandle = value; }
		}


		[Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
		[ValidateNotNull]
		public UInt64[] PhyPortHandle
		{
			get { return phyPortHandle; }
			set { phyPortHandle = value; }
		}

		/// <summary>
		/// Belongs only to the CIM set and is optional there; leaving it out makes ProcessRecord
		/// use a local session.
		/// </summary>
		[Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
		[ValidateNotNull]
		public CimSession[] CimSession
		{
			get { return cimSession; }
			set { cimSession = value; }
		}

		/// <summary>
		/// Belongs only to the REST set; every entry must pass Utils.ValidateIPAddress in
		/// ProcessRecord before any request is sent to it.
		/// </summary>
		[Parameter(Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
		[ValidateNotNull]
		public string[] ComputerName
		{
			get { return computerName; }
			set { computerName = value; }
		}

		/// <summary>
		/// Mandatory in the REST set, and one credential is used for every REST request in a
		/// record, including the handle verification.
		/// </summary>
		[Parameter(Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true, ParameterSetName = "REST")]
		[Credential()]
		public PSCredential Credential
		{
			get { return credential; }
			set { credential = value; }
		}

		/// <summary>
		/// This method validates HostHandle and PhyPortHandle through REST Interafce
		/// </summary>
		/// <param name="ComputerName"> IP Address pf the Server</param>
		/// <param name="hhdl">HostHadle</param>
		/// <param name="phdl">PhyPortHandle</param>
		/// <returns>Bool</returns>
		private Boolean ValidateHandlesOnRESTServer(string ComputerName, UInt32 hhdl, UInt64 phdl)
		{
			// Stays false unless a reply row reports success, so a null result, an empty
			// collection or rows that all carry a non-zero ReturnCode all count as handles not
			// found.
			Boolean status = false;
			// For handles 3 and 7 the query is verifyhandles?HostHandle=3&PhyPortHandle=7, sent as
			// a GET to the fcport resource of the given computer.
			String strRESTUri = "verifyhandles?" + "HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
			WriteDebug(strRESTUri.ToString());
			Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", strRESTUri, "Get");
			if (output != null)
			{
				foreach (PSObject objout in output)
				{
					// The first row whose ReturnCode converts to zero settles the answer, and
					// later rows are not read.
					if (Convert.ToInt32(objout.Properties["ReturnCode"].Value) == 0)
					{
						status = true;
						break;
					}
				}
			}
			return status;
		}

		/// <summary>
		/// This method parses PSObject output from REST execution
		/// </summary>
		/// <param name="output"> out put from REST execution</param>
		/// <param name="ComputerName"> IP Address pf the Server</param>
		private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
		{
			// Scratch value reused for every numeric field: each is read as Int32 and then cast to
			// its narrower target type.
			int RetVal = 0;
			// Each reply object becomes its own result written to the pipeline, so a reply holding
			// several rows yields several results.
			foreach (PSObject objout in output)
			{
				
				WriteDebug(objout.ToString());
				QuavatraMiviBexPortDportDiagTest DPORTTest = new QuavatraMiviBexPortDportDiagTest();

                DPORTTest.HBAPortName = Convert.ToString(objout.Properties["HBAPortName"].Value);
				DPORTTest.HBANodeName = Convert.ToString(objout.Properties["HBANodeName"].Value);
				DPORTTest.HBAPortId = Convert.ToString(objout.Properties["HBAPortId"].Value);
				RetVal = Convert.ToInt32(objout.Properties["HBAInstanceNo"].Value);
				// The cast to UInt32 is unchecked by default, so a value read as -1 becomes
				// 4294967295 rather than throwing.
				DPORTTest.HBAInstanceNo = (UInt32)RetVal;
				RetVal = Convert.ToInt32(objout.Properties["HBAPort"].Value);
				DPORTTest.HBAPort = (UInt32)RetVal;
				DPORTTest.HBAElectricalLoopbackTestType = Convert.ToString(objout.Properties["HBAElectricalLoopbackTestType"].Value);
				
				RetVal = Convert.ToInt32(objout.Properties["HBAElectricalLoopbackTestResult"].Value);
				// In the default unchecked context the byte cast keeps only the low eight bits, so
				// values 0 to 255 pass through unchanged. The CIM paths use Convert.ToByte
				// instead, which throws for anything outside that range.
				DPORTTest.HBAElectricalLoopbackTestResult = (byte)RetVal;
				DPORTTest.HBAElectricalLoopbackTestResultMessage = Convert.ToString(objout.Properties["HBAElectricalLoopbackTestResultMessage"].Value);
				DPORTTest.HBAOpticalLoopbackTestType = Convert.ToString(objout.Properties["HBAOpticalLoopbackTestType"].Value);
				RetVal = Convert.ToInt32(objout.Properties["HBAOpticalLoopbackTestResult"].Value);
				DPORTTest.HBAOpticalLoopbackTestResult = (byte)RetVal;
				DPORTTest.HBAOpticalLoopbackTestResultMessage = Convert.ToString(objout.Properties["HBAOpticalLoopbackTestResultMessage"].Value);
				RetVal = Convert.ToInt32(objout.Properties["HBAOveralTestResult"].Value);
				DPORTTest.HBAOveralTestResult = (byte)RetVal;
				DPORTTest.HBAOveralTestResultMessage = Convert.ToString(objout.Properties["HBAOveralTestResultMessage"].Value);

				DPORTTest.HBALinkTrafficTestType = Convert.ToString(objout.Properties["HBALinkTrafficTestType"].Value);
				RetVal = Convert.ToInt32(objout.Properties["HBALinkTrafficTestResult"].Value);
				DPORTTest.HBALinkTrafficTestResult = (byte)RetVal;
				DPORTTest.HBALinkTrafficTestResultMessage = Convert.ToString(objout.Properties["HBALinkTrafficTestResultMessage"].Value);
				DPORTTest.StartTime = Convert.ToString(objout.Properties["StartTime"].Value);
				DPORTTest.StopTime = Convert.ToString(objout.Properties["StopTime"].Value);
				DPORTTest.Mbx1 = Convert.ToString(objout.Properties["Mbx1"].Value);
				DPORTTest.Mbx2 = Convert.ToString(objout.Properties["Mbx2"].Value);
				DPORTTest.TxPower = Convert.ToString(objout.Properties["TxPower"].Value);
				DPORTTest.RxPower = Convert.ToString(objout.Properties["RxPower"].Value);
				DPORTTest.RoundtripLinkLatency = Convert.ToString(objout.Properties["RoundtripLinkLatency"].Value);
				DPORTTest.CableLinkDistance = Convert.ToString(objout.Properties["CableLinkDistance"].Value);
				DPORTTest.AllowablePowerLoss = Convert.ToString(objout.Properties["AllowablePowerLoss"].Value);
				DPORTTest.EgressPower = Convert.ToString(objout.Properties["EgressPower"].Value);
				DPORTTest.IngressPower = Convert.ToString(objout.Properties["IngressPower"].Value);
				DPORTTest.Details = Convert.ToString(objout.Properties["Details"].Value);
				DPORTTest.ResultMessage = Convert.ToString(objout.Properties["ResultMessage"].Value);
				// ReturnValue here comes from the reply's ReturnCode property, whereas the CIM
				// paths take it from the method's return value.
				RetVal = Convert.ToInt32(objout.Properties["ReturnCode"].Value);
				DPORTTest.ReturnValue = (UInt32)RetVal;
				// The computer name comes from the caller's argument, not from the reply.
				DPORTTest.PSComputerName = Convert.ToString(ComputerName);

				WriteObject(DPORTTest);
			}

		}

		/// <summary>
		/// This method does parameter validation and then executes the operation using CIM session
		/// </summary>
		private void ExecuteRemoteCimsession()
		{
			// Both count checks run before any session is used, so a mismatch stops the cmdlet
			// before any test starts.
			if (hostHandle.Count() != phyPortHandle.Count())
			{
				string error = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
				ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
				ThrowTerminatingError(er);
			}

			if (hostHandle.Count() != CimSession.Count())
			{
				string error = "Number of 'CimSession', 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
				ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
				ThrowTerminatingError(er);
			}

			// One pass per pair: session i is searched for the instance matching HostHandle[i] and
			// PhyPortHandle[i].
			for (UInt16 i = 0; i < hostHandle.Count(); i++)
			{
				// Instances are enumerated afresh for every pair, even when the same session
				// appears more than once in the array.
				IEnumerable<CimInstance> instances = CimSession[i].EnumerateInstances("root\\qlgcfc", className);

				CimInstance instance = null;
				// Handles are read through Convert, so the properties may arrive as any numeric
				// type convertible to UInt32 and UInt64, and the first instance matching both
				// handles is used.
				foreach (CimInstance c in instances)
				{
					UInt32 hdl = Convert.ToUInt32(c.CimInstanceProperties["HostHandle"].Value);
					UInt64 phdl = Convert.ToUInt64(c.CimInstanceProperties["PhyPortHandle"].Value);
					if ((hdl == HostHandle[i]) && (phdl == PhyPortHandle[i]))
					{
						instance = c;
                        break;
					}
				}

				// No parameters are added inside the addParameters region, so RunDiagTest is
				// invoked with an empty collection.
				CimMethodParametersCollection parameters = new CimMethodParametersCollection();
				WriteVerbose("Created CIM Method Paramters");
				#region  "addParameters"
				WriteVerbose("Added CIM Method Paramters");
                #endregion
				
				if (instance != null)
				{
					// The method runs on the same session that produced the instance.
					CimMethodResult results = CimSession[i].InvokeMethod("root\\qlgcfc", instance, operationName, parameters);
					WriteVerbose("Done Invoke Method");

					//Return CIM output result seen on the Powershell console 
					QuavatraMiviBexPortDportDiagTest DPORTTest = new QuavatraMiviBexPortDportDiagTest();

                    DPORTTest.HBAPortName = Convert.ToString(results.OutParameters["HBAPortName"].Value);
					DPORTTest.HBANodeName = Convert.ToString(results.OutParameters["HBANodeName"].Value);
					DPORTTest.HBAPortId = Convert.ToString(results.OutParameters["HBAPortId"].Value);
					DPORTTest.HBAInstanceNo = Convert.ToUInt32(results.OutParameters["HBAInstanceNo"].Value);
					DPORTTest.HBAPort = Convert.ToUInt32(results.OutParameters["HBAPort"].Value);
					DPORTTest.HBAElectricalLoopbackTestType = Convert.ToString(results.OutParameters["HBAElectricalLoopbackTestType"].Value);
					DPORTTest.HBAElectricalLoopbackTestResult = Convert.ToByte(results.OutParameters["HBAElectricalLoopbackTestResult"].Value);
					DPORTTest.HBAElectricalLoopbackTestResultMessage = Convert.ToString(results.OutParameters["HBAElectricalLoopbackTestResultMessage"].Value);
					DPORTTest.HBAOpticalLoopbackTestType = Convert.ToString(results.OutParameters["HBAOpticalLoopbackTestType"].Value);
					DPORTTest.HBAOpticalLoopbackTestResult = Convert.ToByte(results.OutParameters["HBAOpticalLoopbackTestResult"].Value);
					DPORTTest.HBAOpticalLoopbackTestResultMessage = Convert.ToString(results.OutParameters["HBAOpticalLoopbackTestResultMessage"].Value);
					DPORTTest.HBAOveralTestResult = Convert.ToByte(results.OutParameters["HBAOveralTestResult"].Value);
					DPORTTest.HBAOveralTestResultMessage = Convert.ToString(results.OutParameters["HBAOveralTestResultMessage"].Value);

					DPORTTest.HBALinkTrafficTestType = Convert.ToString(results.OutParameters["HBALinkTrafficTestType"].Value);
					DPORTTest.HBALinkTrafficTestResult = Convert.ToByte(results.OutParameters["HBALinkTrafficTestResult"].Value);
					DPORTTest.HBALinkTrafficTestResultMessage = Convert.ToString(results.OutParameters["HBALinkTrafficTestResultMessage"].Value);
					DPORTTest.StartTime = Convert.ToString(results.OutParameters["StartTime"].Value);
					DPORTTest.StopTime = Convert.ToString(results.OutParameters["StopTime"].Value);
					DPORTTest.Mbx1 = Convert.ToString(results.OutParameters["Mbx1"].Value);
					DPORTTest.Mbx2 = Convert.ToString(results.OutParameters["Mbx2"].Value);
					DPORTTest.TxPower = Convert.ToString(results.OutParameters["TxPower"].Value);
					DPORTTest.RxPower = Convert.ToString(results.OutParameters["RxPower"].Value);
					DPORTTest.RoundtripLinkLatency = Convert.ToString(results.OutParameters["RoundtripLinkLatency"].Value);
					DPORTTest.CableLinkDistance = Convert.ToString(results.OutParameters["CableLinkDistance"].Value);
					DPORTTest.AllowablePowerLoss = Convert.ToString(results.OutParameters["AllowablePowerLoss"].Value);
					DPORTTest.EgressPower = Convert.ToString(results.OutParameters["EgressPower"].Value);
					DPORTTest.IngressPower = Convert.ToString(results.OutParameters["IngressPower"].Value);
					DPORTTest.Details = Convert.ToString(results.OutParameters["Details"].Value);
					// ReturnValue is the CIM method's own return value, while every other field
					// comes from its out parameters.
					DPORTTest.ReturnValue = Convert.ToUInt32(results.ReturnValue.Value);
					DPORTTest.ResultMessage = Convert.ToString(results.OutParameters["ResultMessage"].Value);
					// Each result is tagged with its session's computer name, so results from
					// several sessions can be told apart.
					DPORTTest.PSComputerName = Convert.ToString(CimSession[i].ComputerName);

					WriteObject(DPORTTest);
				}
				else
				{
					// Describes the unmatched pair for the error record; for handles 3 and 7 it
					// reads ((HostHandle LIKE '3')) AND ((PhyPortHandle LIKE '7')). Results
					// already written for earlier pairs stay in the pipeline, but later pairs are
					// not run.
					String instanceName = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
					ErrorRecord er = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[i].ComputerName), instanceName, this);
					ThrowTerminatingError(er);
				}
			}
		}

		/// <summary>
		/// This method executes the operation using a local CIM session
		/// </summary>
		private void ExecuteLocalCimsession(UInt16 i)
		{
			// A new local session is created on every call, so n pairs open n sessions one after
			// another.
			CimSession session = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
			IEnumerable<CimInstance> instances = session.EnumerateInstances("root\\qlgcfc", className);
			CimInstance instance = null;
			foreach (CimInstance c in instances)
			{
				// These are unboxing casts, so the property values must already be boxed UInt32
				// and UInt64, unlike the Convert calls on the remote path.
				UInt32 hdl = (UInt32)c.CimInstanceProperties["HostHandle"].Value;
				UInt64 phdl = (UInt64)c.CimInstanceProperties["PhyPortHandle"].Value;
				if ((hdl == HostHandle[i]) && (phdl == PhyPortHandle[i]))
				{
					// There is no break here, so when several instances match the pair, the last
					// one enumerated is used.
					instance = c;
				}
			}

			// As on the remote path, RunDiagTest is called with no input parameters.
			CimMethodParametersCollection parameters = new CimMethodParametersCollection();
			WriteVerbose("Created CIM Method Paramters");
			#region  "addParameters"
			WriteVerbose("Added CIM Method Paramters");
			#endregion

			if (instance != null)
			{
				CimMethodResult results = session.InvokeMethod("root\\qlgcfc", instance, operationName, parameters);
				WriteVerbose("Done Invoke Method");
				// The local result type has no computer name member, so the output does not record
				// which machine ran the test.
				QuavatraMiviBexPortDportDiagTestLocal DPORTTest = new QuavatraMiviBexPortDportDiagTestLocal();

                DPORTTest.HBAPortName = Convert.ToString(results.OutParameters["HBAPortName"].Value);
				DPORTTest.HBANodeName = Convert.ToString(results.OutParameters["HBANodeName"].Value);
				DPORTTest.HBAPortId = Convert.ToString(results.OutParameters["HBAPortId"].Value);
				DPORTTest.HBAInstanceNo = Convert.ToUInt32(results.OutParameters["HBAInstanceNo"].Value);
				DPORTTest.HBAPort = Convert.ToUInt32(results.OutParameters["HBAPort"].Value);
				DPORTTest.HBAElectricalLoopbackTestType = Convert.ToString(results.OutParameters["HBAElectricalLoopbackTestType"].Value);
				DPORTTest.HBAElectricalLoopbackTestResult = Convert.ToByte(results.OutParameters["HBAElectricalLoopbackTestResult"].Value);
				DPORTTest.HBAElectricalLoopbackTestResultMessage = Convert.ToString(results.OutParameters["HBAElectricalLoopbackTestResultMessage"].Value);
				DPORTTest.HBAOpticalLoopbackTestType = Convert.ToString(results.OutParameters["HBAOpticalLoopbackTestType"].Value);
				DPORTTest.HBAOpticalLoopbackTestResult = Convert.ToByte(results.OutParameters["HBAOpticalLoopbackTestResult"].Value);
				DPORTTest.HBAOpticalLoopbackTestResultMessage = Convert.ToString(results.OutParameters["HBAOpticalLoopbackTestResultMessage"].Value);
				DPORTTest.HBAOveralTestResult = Convert.ToByte(results.OutParameters["HBAOveralTestResult"].Value);
				DPORTTest.HBAOveralTestResultMessage = Convert.ToString(results.OutParameters["HBAOveralTestResultMessage"].Value);

				DPORTTest.HBALinkTrafficTestType = Convert.ToString(results.OutParameters["HBALinkTrafficTestType"].Value);
				DPORTTest.HBALinkTrafficTestResult = Convert.ToByte(results.OutParameters["HBALinkTrafficTestResult"].Value);
				DPORTTest.HBALinkTrafficTestResultMessage = Convert.ToString(results.OutParameters["HBALinkTrafficTestResultMessage"].Value);
				DPORTTest.StartTime = Convert.ToString(results.OutParameters["StartTime"].Value);
				DPORTTest.StopTime = Convert.ToString(results.OutParameters["StopTime"].Value);
				DPORTTest.Mbx1 = Convert.ToString(results.OutParameters["Mbx1"].Value);
				DPORTTest.Mbx2 = Convert.ToString(results.OutParameters["Mbx2"].Value);
				DPORTTest.TxPower = Convert.ToString(results.OutParameters["TxPower"].Value);
				DPORTTest.RxPower = Convert.ToString(results.OutParameters["RxPower"].Value);
				DPORTTest.RoundtripLinkLatency = Convert.ToString(results.OutParameters["RoundtripLinkLatency"].Value);
				DPORTTest.CableLinkDistance = Convert.ToString(results.OutParameters["CableLinkDistance"].Value);
				DPORTTest.AllowablePowerLoss = Convert.ToString(results.OutParameters["AllowablePowerLoss"].Value);
				DPORTTest.EgressPower = Convert.ToString(results.OutParameters["EgressPower"].Value);
				DPORTTest.IngressPower = Convert.ToString(results.OutParameters["IngressPower"].Value);
				DPORTTest.Details = Convert.ToString(results.OutParameters["Details"].Value);
				DPORTTest.ReturnValue = Convert.ToUInt32(results.ReturnValue.Value);
				DPORTTest.ResultMessage = Convert.ToString(results.OutParameters["ResultMessage"].Value);

				WriteObject(DPORTTest);
			}
			else
			{
				String instanceName = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
				// The error names localhost as the computer, since that is the only session this
				// path uses.
				ErrorRecord er = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", instanceName, this);
				ThrowTerminatingError(er);
			}
			// The session is closed and disposed only after the result has been written.
			session.Close();
			session.Dispose();
		}
		/// <summary>
		/// This method executes the operation using CIM session
		/// </summary>
		protected override void ProcessRecord()
		{
			// Branch order: a supplied CimSession array wins, otherwise ComputerName selects REST,
			// and with neither the local session is used.
			try
			{
				if (this.CimSession == null)
				{
					if (ComputerName != null)
					{
						// Credential is mandatory in the REST set; this check reports a missing
						// one as a terminating error naming the Credential parameter.
						if (credential == null)
						{
							WriteDebug("credential is null");
							ErrorRecord er = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
							ThrowTerminatingError(er);
						}
						else
						{
							WriteDebug("credential is not null count " );
						}

						// Both count checks run before the loop, so no REST request is sent when
						// the array lengths disagree.
						if (hostHandle.Count() != phyPortHandle.Count())
						{
							string error = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
							ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
							ThrowTerminatingError(er);
						}

						if (hostHandle.Count() != ComputerName.Count())
						{
							string error = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
							ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
							ThrowTerminatingError(er);
						}

						// For each computer the order is address check, handle verification, then
						// the POST. A rejected address or unknown pair stops the cmdlet before
						// that test starts, while results for earlier computers have already been
						// written.
						for (UInt16 i = 0; i < ComputerName.Count(); i++)
						{
							if (!Utils.ValidateIPAddress(ComputerName[i]))
							{
								ErrorRecord er = Utils.TerminateExceptionInvalidArgument(className, "ComputerName", this);
								ThrowTerminatingError(er);
							}

							if (ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]) == false)
							{
								String instanceName = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[i].ToString() + "'))";
								ErrorRecord er = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]), instanceName, this);
								ThrowTerminatingError(er);
							}

							// For handles 3 and 7 this posts dport?HostHandle=3&PhyPortHandle=7 to
							// the fcport resource, using the same query shape as the verification
							// step.
							String strRESTUri = "dport?" + "HostHandle=" + hostHandle[i].ToString() + "&PhyPortHandle=" + phyPortHandle[i].ToString();
							WriteDebug(strRESTUri.ToString());
							Collection<PSObject> output = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcport", strRESTUri, "Post");
							// A null reply writes nothing for that computer, and the loop moves on
							// to the next one.
							if (output != null)
							{
								ParseRESTOutput(output, ComputerName[i]);
							}
						}
					}
					else
					{
						// The local path checks only the two handle counts, since there is no
						// session or computer array to match against.
						if (hostHandle.Count() != phyPortHandle.Count())
						{
							string error = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
							ErrorRecord er = Utils.TerminateExceptionInvalidArgumentCount(className, error, this);
							ThrowTerminatingError(er);
						}
						for (UInt16 i = 0; i < hostHandle.Count(); i++)
						{
							ExecuteLocalCimsession(i);
						}
					}

				}
				else
				{
					// Counts and instance lookup for supplied sessions are handled inside
					// ExecuteRemoteCimsession.
					ExecuteRemoteCimsession();
				}
			}
			catch (CimException ex)
			{
				// Only CimException is caught. It is written as a non-terminating error so later
				// pipeline records still run, but any pairs left in the current record are
				// skipped.
				WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, className));
			}
		}

	}


	#region Output
	/// <summary>
	/// Result of one test from the REST or the remote CIM path, with the same fields as the local
	/// result type plus PSComputerName. That field is filled from the argument on REST and from the
	/// session on CIM.
	/// </summary>
	public class QuavatraMiviBexPortDportDiagTest
	{
		public string HBAPortName;
		public string HBANodeName;
		public string HBAPortId;
		public UInt32 HBAInstanceNo;
		public UInt32 HBAPort;
		
		public string HBAElectricalLoopbackTestType;
		public byte HBAElectricalLoopbackTestResult;
		public string HBAElectricalLoopbackTestResultMessage;
		
		public string HBAOpticalLoopbackTestType;
		public byte HBAOpticalLoopbackTestResult;
		public string HBAOpticalLoopbackTestResultMessage;
		
		/// <summary>
		/// The HBAOveral spelling matches the property name the parsers read from each reply; those
		/// lookups use string keys, so renaming this field would not change them but would change
		/// what callers see.
		/// </summary>
		public byte HBAOveralTestResult;
		public string HBAOveralTestResultMessage;
		

		public string HBALinkTrafficTestType;
		public byte HBALinkTrafficTestResult;
		public string HBALinkTrafficTestResultMessage;
		
		public string StartTime;
		public string StopTime;
		public string Mbx1;
		public string Mbx2;
		public string TxPower;
		public string RxPower;
		public string RoundtripLinkLatency;
		public string CableLinkDistance;
		public string AllowablePowerLoss;
		public string EgressPower;
		public string IngressPower;
		public string Details;
		public string ResultMessage;
		public UInt32 ReturnValue;
		public string PSComputerName;
	}
	#endregion
 }
