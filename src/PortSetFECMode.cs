/*
 * Implements a PowerShell cmdlet that sets the FEC mode of ports. Each port is named by a
 * HostHandle and PhyPortHandle pair, with the Mode at the same index. ProcessRecord chooses
 * between the remote CIM, REST and local CIM paths as the Get cmdlet does. Every path additionally
 * requires Mode to have as many entries as HostHandle. The CIM paths find the matching
 * MiviBexFC_Port_Operations instance and invoke SetFEC with one byte parameter named Mode. The
 * REST path verifies the handle pair, then sends a Put to the fcport resource carrying Mode in the
 * query. Results hold only ReturnValue and ResultMessage, plus PSComputerName on the non-local
 * paths.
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
	/// Exposed as Set-MRVLFCFECMode. When binding alone cannot choose a set, the CIM set is used.
	/// </summary>
	[CmdletBinding(DefaultParameterSetName = "CIM")]
	[Cmdlet(VerbsCommon.Set, "MRVLFCFECMode")]
	[OutputType(typeof(QuavatraMiviBexPortSetFECMode))]
	public class QuavatraMiviBexCmdletsPortSetFECMode : PSCmdlet
	{
		/// <summary>
		/// This class is enumerated in root\qlgcfc on both CIM paths and is also named in the error
		/// records.
		/// </summary>
		private string className = "MiviBexFC_Port_Operations";
		/// <summary>
		/// This CIM method is invoked on the matched instance, always with a single Mode parameter.
		/// </summary>
		private string operationName = "SetFEC";

		/// <summary>
		/// Handles, sessions or host names, and modes are all paired by index i.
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
		/// A non-null value sends ProcessRecord straight to the remote CIM path.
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
		/// Each entry must pass Utils.ValidateIPAddress before a request is sent to it.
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
		/// Mandatory only in the REST set; ProcessRecord also tests it for null and terminates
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
		/// Mode is matched by index with the handle arrays. Its length is compared to them
		/// before the CIM and REST loops run.
		/// </summary>
		private EnumSetFECMode[] mode;
		/// <summary>
		/// Each value is sent as a byte in the CIM call and as its integer text in the REST query.
		/// </summary>
		[Parameter(
			Position = 5,
			ValueFromPipeline = true,
			ValueFromPipelineByPropertyName = true,
			Mandatory = true)]
		[ValidateNotNull]
		public EnumSetFECMode[] Mode
		{
			get { return mode; }
			set { mode = value; }
		}

		/// <summary>
		/// Returns true as soon as any returned row has ReturnCode 0; a null reply or no such row
		/// gives false. For example, hhdl 3 and phdl 10 query
		/// verifyhandles?HostHandle=3&amp;PhyPortHandle=10 with a Get.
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
		/// Writes one result per row, stamped with the host the request went to. No mode is read
		/// back. ReturnCode is read as Int32 and cast to UInt32, so -1 appears as 4294967295.
		/// </summary>
		private void ParseRESTOutput(Collection<System.Management.Automation.PSObject> output, string ComputerName)
		{
			foreach (System.Management.Automation.PSObject outobj in output)
			{
				WriteDebug(outobj.ToString());
				QuavatraMiviBexPortSetFECMode outres = new QuavatraMiviBexPortSetFECMode();
				Int32 ret_value = Convert.ToInt32(outobj.Properties["ReturnCode"].Value);
				outres.ReturnValue = (UInt32) ret_value;
				outres.ResultMessage = Convert.ToString(outobj.Properties["ResultMessage"].Value);
				outres.PSComputerName = Convert.ToString(ComputerName);
				WriteObject(outres);
			}
		}

		/// <summary>
		/// All three count checks precede the loop so that CimSession[i], both handle arrays and
		/// mode[i] are in range for every index it uses.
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

			if (hostHandle.Count() != mode.Count())
			{
				string str = "Number of 'Mode', 'HostHandle' and 'PhyPortHandle' arguments does not match";
				ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, str, this);
				ThrowTerminatingError(error);
			}

			// Each index uses its own session and mode. An unmatched pair terminates the run after
			// earlier pairs have already been changed and reported.
			for (ushort i = 0; i < hostHandle.Count(); i++)
			{
				IEnumerable<CimInstance> enumeratedInstances =
					CimSession[i].EnumerateInstances(@"root\qlgcfc", className);
				CimInstance existingInstanceToModify = null;
				foreach (CimInstance cimInstance in enumeratedInstances)
				{
					// Convert accepts whichever numeric type the provider boxes for these
					// properties.
					uint qhhdl = Convert.ToUInt32(cimInstance.CimInstanceProperties["HostHandle"].Value);
					ulong qphdl = Convert.ToUInt64(cimInstance.CimInstanceProperties["PhyPortHandle"].Value);
					if (qhhdl == HostHandle[i] && qphdl == PhyPortHandle[i])
					{
						existingInstanceToModify = cimInstance;
						// The first instance whose handles both match is the one modified.
						break;
					}
				} // foreach(CimInstance..)

				// Using Create() notation
				CimMethodParametersCollection methodParams = new CimMethodParametersCollection();

				// The enum is passed as its underlying number narrowed to a byte; for example, a
				// member with value 1 is sent as byte 1.
				methodParams.Add(CimMethodParameter.Create("Mode", (byte) mode[i], CimFlags.Parameter));

				WriteVerbose("Created CIM Method Paramters");
				WriteVerbose("Added CIM Method Paramters");

				if (existingInstanceToModify != null)
				{
					CimMethodResult cimMethodResult = CimSession[i].InvokeMethod(@"root\qlgcfc", existingInstanceToModify, operationName, methodParams);
					WriteVerbose("Done Invoke Method");
					QuavatraMiviBexPortSetFECMode result = new QuavatraMiviBexPortSetFECMode();
					// Only ReturnValue and the ResultMessage out parameter are read; the applied
					// mode is not returned.
					result.ReturnValue = Convert.ToUInt32(cimMethodResult.ReturnValue.Value);
					result.ResultMessage = Convert.ToString(cimMethodResult.OutParameters["ResultMessage"].Value);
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
		/// Element i of each array is used, including Mode[i].
		/// </summary>
		private void ExecuteLocalCimsession(ushort i)
		{
			// A new localhost session is created on each call, one per handle pair.
			CimSession localSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
			IEnumerable<CimInstance> enumeratedInstances =
				localSession.EnumerateInstances(@"root\qlgcfc", className);
			CimInstance existingInstanceToModify = null;
			foreach (CimInstance cimInstance in enumeratedInstances)
			{
				// Direct unboxing casts succeed only if the values are boxed as exactly uint and
				// ulong.
				uint qhhdl = (uint) cimInstance.CimInstanceProperties["HostHandle"].Value;
				ulong qphdl = (ulong) cimInstance.CimInstanceProperties["PhyPortHandle"].Value;
				// There is no break, so when several instances match, the last one enumerated is
				// modified.
				if (qhhdl == HostHandle[i] && qphdl == PhyPortHandle[i])
				{
					existingInstanceToModify = cimInstance;
				}
			} // foreach(CimInstance..)

			// Using Create() notation
			CimMethodParametersCollection methodParams = new CimMethodParametersCollection();
			// This uses the same byte conversion as the remote path, using the Mode entry at this
			// call's index.
			methodParams.Add(CimMethodParameter.Create("Mode", (byte)mode[i], CimFlags.Parameter));

			WriteVerbose("Created CIM Method Paramters");
			WriteVerbose("Added CIM Method Paramters");

			if (existingInstanceToModify != null)
			{
				CimMethodResult cimMethodResult = localSession.InvokeMethod(@"root\qlgcfc", existingInstanceToModify, operationName, methodParams);
				WriteVerbose("Done Invoke Method");

				// Local results carry no PSComputerName.
				QuavatraMiviBexPortSetFECModeLocal result = new QuavatraMiviBexPortSetFECModeLocal();
				result.ReturnValue = Convert.ToUInt32(cimMethodResult.ReturnValue.Value);
				result.ResultMessage = Convert.ToString(cimMethodResult.OutParameters["ResultMessage"].Value);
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

						if (hostHandle.Count() != ComputerName.Count())
						{
							string str =
								"Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
							ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, str, this);
							ThrowTerminatingError(error);
						}

						// Mode must match too, because the loop reads mode[i] for each host.
						if (hostHandle.Count() != mode.Count())
						{
							string str =
								"Number of 'Mode', 'HostHandle' and 'PhyPortHandle' arguments does not match";
							ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, str, this);
							ThrowTerminatingError(error);
						}

						// For each host, the address is validated and the handle pair verified
						// before the Put. A failure on any host terminates the run after earlier
						// hosts were already changed.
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

							// Mode is written as its integer value. For example, HostHandle 3,
							// PhyPortHandle 10 and a mode of value 1 give
							// fec?HostHandle=3&PhyPortHandle=10&Mode=1.
							string opts = "fec?HostHandle=" + hostHandle[i].ToString() + "&PhyPortHandle=" + phyPortHandle[i].ToString() +
											"&Mode=" + Convert.ToString(Convert.ToInt32(mode[i]));
							WriteDebug(opts.ToString());
							Collection<System.Management.Automation.PSObject> output = Utils.ExecuteRESTMethod(ComputerName[i], credential, "fcport", opts, "Put");
							// A null reply writes nothing for that host, and the loop continues.
							if (output != null)
							{
								ParseRESTOutput(output, ComputerName[i]);
							}
						} // for()
					}
					else
					{
						if (hostHandle.Count() != PhyPortHandle.Count())
						{
							string str = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
							ErrorRecord error = Utils.TerminateExceptionInvalidArgumentCount(className, str, this);
							ThrowTerminatingError(error);
						}

						// The local path needs this check as well, since ExecuteLocalCimsession
						// reads mode[i].
						if (hostHandle.Count() != mode.Count())
						{
							string str = "Number of 'Mode', 'HostHandle' and 'PhyPortHandle' arguments does not match";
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
				// A CimException raised partway through a loop ends this record with one
				// non-terminating error; objects already written stay in the output.
				WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, null));
			}
		}
	} // class() QuavatraMiviBexCmdletsPortSetFECMode


	/// <summary>
	/// Output of the remote CIM and REST paths. PSComputerName holds the session's computer name or
	/// the REST host string.
	/// </summary>
	public class QuavatraMiviBexPortSetFECMode
	{
		public string ResultMessage;
		public UInt32 ReturnValue;
		public string PSComputerName;
	} // class() QuavatraMiviBexPortSetFECMode

	/// <summary>
	/// Output of the local path: the same fields without PSComputerName.
	/// </summary>
	public class QuavatraMiviBexPortSetFECModeLocal
	{
		public string ResultMessage;
		public UInt32 ReturnValue;
	} // class() QuavatraMiviBexPortSetFECModeLocal


} // namespace() GarsaRel
