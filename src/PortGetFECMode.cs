/*
 * Implements a PowerShell cmdlet that reads the FEC mode of ports. Each port is named by a
 * HostHandle and PhyPortHandle pair taken at the same index. ProcessRecord picks one of three
 * paths. With CimSession bound it calls ExecuteRemoteCimsession. With ComputerName bound it
 * verifies each handle pair over REST, then sends a fec Get whose rows ParseRESTOutput turns into
 * results. With neither, it calls ExecuteLocalCimsession once per index against a localhost
 * session. The CIM paths search all MiviBexFC_Port_Operations instances for the port and invoke
 * GetFEC on it with no parameters.
 */
using System;
using System.Linq;
using System.Management;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GarsaRel
{
	/// <summary>
	/// Exposed as Get-MRVLFCFECMode. When binding alone cannot choose a set, the CIM set is used;
	/// HostHandle and PhyPortHandle belong to both sets.
	/// </summary>
	[CmdletBinding(DefaultParameterSetName = "CIM")]
	[Cmdlet(VerbsCommon.Get, "MRVLFCFECMode")]
	[OutputType(typeof(QuavatraMiviBexPortGetFECMode))]
	public class QuavatraMiviBexCmdletsPortGetFECMode : PSCmdlet
	{
		/// <summary>
		/// This class is enumerated in root\qlgcfc on both CIM paths and is also passed to the
		/// Utils error helpers.
		/// </summary>
		private string className = "MiviBexFC_Port_Operations";
		/// <summary>
		/// This CIM method is invoked on the matched port instance with an empty parameter
		/// collection.
		/// </summary>
		private string operationName = "GetFEC";

		/// <summary>
		/// Handles are paired by index: HostHandle[i] goes with PhyPortHandle[i] and with
		/// CimSession[i] or ComputerName[i].
		/// </summary>
		private uint[] hostHandle;
		[Parameter(
			Position = 0,
			ValueFromPipeline = true,
			ValueFromPipelineByPropertyName = true,
			Mandatory = true)]
		[ValidateNotNull]
		public uint[] HostHandle
		{
			get { return hostHandle; }
			set { hostHandle = value; }
		}

		private ulong[] phyPortHandle;
		[Parameter(
			Position = 1,
			ValueFromPipeline = true,
			ValueFromPipelineByPropertyName = true,
			Mandatory = true)]
		[ValidateNotNull]
		public ulong[] PhyPortHandle
		{
			get { return phyPortHandle; }
			set { phyPortHandle = value; }
		}

		/// <summary>
		/// A non-null value sends ProcessRecord to the remote CIM path before ComputerName is
		/// looked at.
		/// </summary>
		private CimSession[] cimSession;
		[Parameter(
			Position = 2,
			ValueFromPipeline = true,
			ValueFromPipelineByPropertyName = true,
			ParameterSetName = "CIM")]
		[ValidateNotNull]
		public CimSession[] CimSession
		{
			get { return cimSession; }
			set { cimSession = value; }
		}

		/// <summary>
		/// Each entry must pass Utils.ValidateIPAddress before any request is sent to it, with one
		/// entry per handle pair.
		/// </summary>
		private string[] computerName;
		[Parameter(
			Position = 3,
			ValueFromPipeline = true,
			ValueFromPipelineByPropertyName = true,
			ParameterSetName = "REST")]
		[ValidateNotNull]
		public string[] ComputerName
		{
			get { return computerName; }
			set { computerName = value; }
		}

		/// <summary>
		/// Mandatory only in the REST set; ProcessRecord still tests it for null and terminates
		/// before any REST call.
		/// </summary>
		private PSCredential credential;
		[Parameter(
			Position = 4,
			ValueFromPipeline = true,
			ValueFromPipelineByPropertyName = true,
			Mandatory = true,
			ParameterSetName = "REST")]
		[Credential]
		public PSCredential Credential
		{
			get { return credential; }
			set { credential = value; }
		}

		/// <summary>
		/// Returns true as soon as any returned row has ReturnCode 0; a null reply or no such row
		/// gives false. For example, hhdl 3 and phdl 10 query
		/// verifyhandles?HostHandle=3&amp;PhyPortHandle=10 on the fcport resource.
		/// </summary>
		private bool ValidateHandlesOnRESTServer(string ComputerName, uint hhdl, ulong phdl)
		{
			bool retval = false;
			string opts = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
			WriteDebug(opts.ToString());
			Collection<System.Management.Automation.PSObject> output = Utils.ExecuteRESTMethod(ComputerName, credential, "fcport", opts, "Get");
			if (output != null)
			{
				foreach (System.Management.Automation.PSObject outobj in output)
				{
					if (Convert.ToInt32(outobj.Properties["ReturnCode"].Value) == 0)
					{
						retval = true;
						break;
					}
				}
			}
			return retval;
		}

		/// <summary>
		/// Writes one result per row, stamped with the host the request went to. ReturnCode is read
		/// as Int32 and cast to UInt32, so -1 appears as 4294967295. Mode is narrowed to a byte and
		/// cast to EnumGetFECMode, so a number outside the enum's members passes through as a bare
		/// value.
		/// </summary>
		private void ParseRESTOutput(Collection<System.Management.Automation.PSObject> output, string ComputerName)
		{
			foreach (System.Management.Automation.PSObject outobj in output)
			{
				WriteDebug(outobj.ToString());
				QuavatraMiviBexPortGetFECMode outres = new QuavatraMiviBexPortGetFECMode();
				Int32 ret_value = Convert.ToInt32(outobj.Properties["ReturnCode"].Value);
				outres.ReturnValue = (UInt32) ret_value;
				outres.ResultMessage = Convert.ToString(outobj.Properties["ResultMessage"].Value);
				outres.Mode = (EnumGetFECMode)Convert.ToByte(outobj.Properties["Mode"].Value);
				outres.PSComputerName = Convert.ToString(ComputerName);
				WriteObject(outres);
			}
		}

		/// <summary>
		/// Both count checks run before the loop so that CimSession[i], HostHandle[i] and
		/// PhyPortHandle[i] are all in range for every index the loop uses.
		/// </summary>
		private void ExecuteRemoteCimsession()
		{
			// Param Checks
			if (hostHandle.Count() != PhyPortHandle.Count())
			{
				string str = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
				ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, str, this);
				ThrowTerminatingError(error);
			}

			if (hostHandle.Count() != CimSession.Count())
			{
				string str = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
				ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, str, this);
				ThrowTerminatingError(error);
			}

			// Each index uses its own session. A pair with no matching instance terminates the
			// run: later pairs are not queried, but results for earlier pairs have already been
			// written.
			for (ushort i = 0; i < hostHandle.Count(); i++)
			{
				IEnumerable<CimInstance> enumeratedInstances =
					CimSession[i].EnumerateInstances(@"root\qlgcfc", className);
				CimInstance portInstance = null;
				foreach (CimInstance cimInstance in enumeratedInstances)
				{
					// Convert accepts whichever numeric type the provider boxes for these
					// properties before comparing them.
					uint qhhdl = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);
					ulong qphdl = Convert.ToUInt64(cimInstance.CimInstanceProperties["PhyPortHandle"].Value);
					if (qhhdl == HostHandle[i] && qphdl == PhyPortHandle[i])
					{
						portInstance = cimInstance;
						// The first instance whose handles both match is used.
						break;
					}
				} // foreach(CimInstance..)

				CimMethodParametersCollection methodParams = new CimMethodParametersCollection();
				WriteVerbose("Created CIM Method Paramters");

				WriteVerbose("Added CIM Method Paramters");

				if (portInstance != null)
				{
					CimMethodResult cimMethodResult = CimSession[i].InvokeMethod(@"root\qlgcfc", portInstance, operationName, methodParams);
					WriteVerbose("Done Invoke Method");
					QuavatraMiviBexPortGetFECMode result = new QuavatraMiviBexPortGetFECMode();
					// The result comes from the method's ReturnValue plus the ResultMessage and
					// Mode out parameters; Mode is narrowed to a byte before the enum cast.
					result.ReturnValue = Convert.ToUInt32(cimMethodResult.ReturnValue.Value);
					result.ResultMessage = Convert.ToString(cimMethodResult.OutParameters["ResultMessage"].Value);
					result.Mode = (EnumGetFECMode) Convert.ToByte(cimMethodResult.OutParameters["Mode"].Value);
					result.PSComputerName = Convert.ToString(CimSession[i].ComputerName);
					WriteObject(result);
				}
				else
				{
					// Describes the handle pair that found no instance, for the error record.
					string str = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" +
						phyPortHandle[i].ToString() + "'))";
					ErrorRecord error =
						Utils.TerminateExceptionNoObjectFoundInOperation(className, 
									                 Convert.ToString(CimSession[i].ComputerName), str, this);
					ThrowTerminatingError(error);
				}
			} // for()
		}

		/// <summary>
		/// Uses the HostHandle and PhyPortHandle at index i on the local machine.
		/// </summary>
		private void ExecuteLocalCimsession(ushort i)
		{
			// A new session is created on each call, so N handle pairs open N sessions in turn.
			CimSession localSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
			IEnumerable<CimInstance> enumeratedInstances =
				localSession.EnumerateInstances(@"root\qlgcfc", className);
			CimInstance portInstance = null;
			foreach (CimInstance cimInstance in enumeratedInstances)
			{
				// Direct unboxing casts succeed only if the values are boxed as exactly uint and
				// ulong, unlike the Convert calls on the remote path.
				uint qhhdl = (uint) cimInstance.CimInstanceProperties["HostHandle"].Value;
				ulong qphdl = (ulong) cimInstance.CimInstanceProperties["PhyPortHandle"].Value;
				// There is no break, so when several instances match, the last one enumerated is
				// used.
				if (qhhdl == HostHandle[i] && qphdl == PhyPortHandle[i])
				{
					portInstance = cimInstance;
				}
			} // foreach(CimInstance..)

			CimMethodParametersCollection methodParams = new CimMethodParametersCollection();
			WriteVerbose("Created CIM Method Paramters");

			WriteVerbose("Added CIM Method Paramters");

			if (portInstance != null)
			{
				CimMethodResult cimMethodResult = localSession.InvokeMethod(@"root\qlgcfc", portInstance, operationName, methodParams);
				WriteVerbose("Done Invoke Method");

				// Local results carry no PSComputerName.
				QuavatraMiviBexPortGetFECModeLocal result = new QuavatraMiviBexPortGetFECModeLocal();
				result.ReturnValue = Convert.ToUInt32(cimMethodResult.ReturnValue.Value);
				result.ResultMessage = Convert.ToString(cimMethodResult.OutParameters["ResultMessage"].Value);
				result.Mode = (EnumGetFECMode)Convert.ToByte(cimMethodResult.OutParameters["Mode"].Value);
				WriteObject(result);
			}
			else
			{
				string str = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" +
					phyPortHandle[i].ToString() + "'))";
				ErrorRecord error =
					Utils.TerminateExceptionNoObjectFoundInOperation(className, 
									                 "localhost", str, this);
				ThrowTerminatingError(error);
			}
			localSession.Close();
			localSession.Dispose();
		}



		/// <summary>
		/// The path follows which parameters are bound: CimSession first, then ComputerName,
		/// otherwise the local machine.
		/// </summary>
		protected override void ProcessRecord()
		{
			// Only CimException is caught here.
			try
			{
				if (CimSession == null)
				{
					if (ComputerName != null)
					{
						if (credential == null)
						{
							WriteDebug("credential is null");
							ErrorRecord error =
								Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
							ThrowTerminatingError(error);
						}
						else
						{
							WriteDebug("credential is not null count ");
						}

						// Param Checks
						if (hostHandle.Count() != phyPortHandle.Count())
						{
							string str = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
							ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, str, this);
							ThrowTerminatingError(error);
						}

						// ComputerName must also match the handle count, so every pair has exactly
						// one target host.
						if (hostHandle.Count() != ComputerName.Count())
						{
							string str =
								"Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
							ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, str, this);
							ThrowTerminatingError(error);
						}

						// For each host, the address is validated and the handle pair verified
						// before the fec query. A failure on any host terminates the run after
						// earlier hosts' results were written.
						for (ushort i = 0; i < ComputerName.Count(); i++)
						{
							if (!Utils.ValidateIPAddress(ComputerName[i]))
							{
								ErrorRecord error =
									Utils.TerminateExceptionInvalidArgument("MiviBexFC_Port_Operations", "ComputerName", this);
								ThrowTerminatingError(error);
							}

							if (!ValidateHandlesOnRESTServer(ComputerName[i], hostHandle[i], phyPortHandle[i]))
							{
								string str = "((HostHandle LIKE '" + hostHandle[i].ToString() + "')) AND ((PhyPortHandle LIKE '" +
									phyPortHandle[i].ToString() + "'))";
								ErrorRecord error =
									Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[i]),
										str, this);
								ThrowTerminatingError(error);
							}

							// For example, HostHandle 3 and PhyPortHandle 10 give
							// fec?HostHandle=3&PhyPortHandle=10, sent as a Get to fcport.
							string opts = "fec?HostHandle=" + hostHandle[i].ToString() + "&PhyPortHandle=" + phyPortHandle[i].ToString();
							WriteDebug(opts.ToString());
							Collection<System.Management.Automation.PSObject> output = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcport", opts, "Get");
							// A null reply writes nothing for that host, and the loop continues.
							if (output != null)
							{
								ParseRESTOutput(output, ComputerName[i]);
							}
						} // for()
					}
					else
					{
						// Without sessions or hosts, only the two handle arrays need equal
						// lengths.
						if (hostHandle.Count() != PhyPortHandle.Count())
						{
							string str = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
							ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, str, this);
							ThrowTerminatingError(error);
						}

						for (ushort i = 0; i < hostHandle.Count(); i++)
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
			catch (Microsoft.Management.Infrastructure.CimException ex)
			{
				// CIM failures are written as PowerShell error records.
				WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, null));
			}
		}
	} // class() QuavatraMiviBexCmdletsPortGetFECMode


	/// <summary>
	/// Output of the remote CIM and REST paths. PSComputerName holds the session's computer name or
	/// the REST host string.
	/// </summary>
	public class QuavatraMiviBexPortGetFECMode
	{
		public EnumGetFECMode Mode;
		public string ResultMessage;
		public UInt32 ReturnValue;
		public string PSComputerName;
	} // class() QuavatraMiviBexPortGetFECMode

	/// <summary>
	/// Output of the local path: the same fields without PSComputerName.
	/// </summary>
	public class QuavatraMiviBexPortGetFECModeLocal
	{
		public EnumGetFECMode Mode;
		public string ResultMessage;
		public UInt32 ReturnValue;
	} // class() QuavatraMiviBexPortGetFECModeLocal


} // namespace() GarsaRel
