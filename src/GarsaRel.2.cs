/*
 * Refreshes managed host entries, each picked by a numeric handle, over one of three transports:
 * caller-supplied CIM sessions, a REST endpoint per computer name with a credential, or a new
 * localhost CIM session. ProcessRecord picks the path by testing CimSession first, then
 * ComputerName, and otherwise falls back to local. Handles pair by index with sessions or computer
 * names, so those arrays must match in length. Each successful refresh writes one result object
 * holding a return code and message. A handle that cannot be found raises a terminating error,
 * which stops the remaining indices.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;
namespace GarsaRel
{
	/// <summary>
	/// Plain data holder made of two auto-properties and public fields, with no validation or
	/// defaults.
	/// </summary>
	public class QuavatraMiviBexHost
	{
		public uint HostHandle
		{
			get;
			set;
		}

		public bool IsAdmin
		{
			get;
			set;
		}

		public EnumOperatingSystem OperatingSystem;

		public EnumArchitecture Architecture;

		public uint MajorVersion;

		public uint MinorVersion;

		public uint ProductType;

		public string OsVersion;

		public string BuildNumber;

		public string PlatformId;

		public string ServicePackMajor;

		public string ServicePackMinor;

		public string SuiteMask;

		public string[] AdapterList;

		public string[] AdapterInfo;

		public string ProviderVersion;

		public string HostName;

		public string HostVersion;

		public string AgentVersion;

		public string PSComputerName;
	}

	/// <summary>
	/// CIM is the default parameter set, so binding only HostHandle resolves to it; ProcessRecord
	/// then finds CimSession null and takes the local path.
	/// </summary>
	[Cmdlet(VerbsData.Sync, "MRVLFCHost", DefaultParameterSetName = "CIM")]
	[OutputType(new Type[]
	{
		typeof(QuavatraMiviBexSyncHost)
	})]
	public class QuavatraMiviBexCmdletsSyncHost : PSCmdlet
	{
		// Mandatory in every set; each element is compared against the HostHandle property of the
		// enumerated CIM instances or sent to the REST server.
		[Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
		[ValidateNotNull]
		public uint[] HostHandle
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

		// Element i is paired with HostHandle element i.
		[Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "CIM")]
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

		// Each entry must pass Utils.ValidateIPAddress. That check runs inside the loop, so
		// computers earlier in the array are already synced when a later invalid entry aborts.
		[Parameter(Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "REST")]
		[ValidateNotNull]
		public string[] ComputerName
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

		// Passed unchanged to both the verify call and the sync call.
		[Parameter(Position = 3, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true, ParameterSetName = "REST")]
		[ValidateNotNull]
		[Credential]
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

		// Sends GET to the "host" resource; handle 5 gives "verifyhandles?HostHandle=5". Returns
		// true as soon as any returned object has ReturnCode 0. A null collection, an empty one or
		// all nonzero codes give false.
		private bool ValidateHandlesOnRESTServer(string ComputerName, uint hhdl)
		{
			bool result = false;
			string text = "verifyhandles?HostHandle=" + hhdl.ToString();
			base.WriteDebug(text.ToString());
			Collection<PSObject> collection = Utils.ExecuteRESTMethod(ComputerName, this.credential, "host", text, "Get");
			if (collection != null)
			{
				using (IEnumerator<PSObject> enumerator = collection.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						if (Convert.ToInt32(enumerator.Current.Properties["ReturnCode"].Value) == 0)
						{
							result = true;
							break;
						}
					}
				}
			}
			return result;
		}

		// Writes one result per returned object. ReturnCode is read as Int32 and cast to uint, so
		// in the default unchecked context a code of -1 becomes 4294967295.
		private void ParseRESTOutput(Collection<PSObject> output, string ComputerName)
		{
			foreach (PSObject psobject in output)
			{
				base.WriteDebug(psobject.ToString());
				QuavatraMiviBexSyncHost quavatraMiviBexSyncHost = new QuavatraMiviBexSyncHost();
				int num = Convert.ToInt32(psobject.Properties["ReturnCode"].Value);
				quavatraMiviBexSyncHost.ReturnValue = (uint)num;
				quavatraMiviBexSyncHost.ResultMessage = Convert.ToString(psobject.Properties["ResultMessage"].Value);
				quavatraMiviBexSyncHost.PSComputerName = Convert.ToString(ComputerName);
				base.WriteObject(quavatraMiviBexSyncHost);
			}
		}

		// Checks the counts before any work. For index i, it enumerates every instance of
		// className on session i and takes the first one whose HostHandle equals handle i.
		private void ExecuteRemoteCimsession()
		{
			if (this.hostHandle.Count<uint>() != this.CimSession.Count<CimSession>())
			{
				string causingParameterValue = "Number of 'CimSession' and 'HostHandle' arguments does not match";
				ErrorRecord notMatch = Utils.TerminateExceptionInvalidArgumentCount(this.className, causingParameterValue, this);
				base.ThrowTerminatingError(notMatch);
			}
			ushort num = 0;
			while (num < this.hostHandle.Count<uint>())
			{
				IEnumerable<CimInstance> enumerable = this.CimSession[num].EnumerateInstances("root\\qlgcfc", this.className);
				CimInstance cimInstance = null;
				foreach (CimInstance cimInstance2 in enumerable)
				{
					if (Convert.ToUInt32(cimInstance2.CimInstanceProperties["HostHandle"].Value) == this.HostHandle[num])
					{
						cimInstance = cimInstance2;
						break;
					}
				}
				// The collection stays empty, so RefreshHost is invoked with no input arguments.
				CimMethodParametersCollection cimMethodParametersCollection = new CimMethodParametersCollection();
				base.WriteVerbose("Created CIM Method Paramters");
				base.WriteVerbose("Added CIM Method Paramters");
				if (cimInstance != null)
				{
					CimMethodResult cimMethodResult = this.CimSession[num].InvokeMethod("root\\qlgcfc", cimInstance, "RefreshHost", cimMethodParametersCollection);
					base.WriteVerbose("Done Invoke Method");
					base.WriteObject(new QuavatraMiviBexSyncHost
					{
						ReturnValue = Convert.ToUInt32(cimMethodResult.ReturnValue.Value),
						ResultMessage = Convert.ToString(cimMethodResult.OutParameters["ResultMessage"].Value),
						PSComputerName = Convert.ToString(cimInstance.GetCimSessionComputerName())
					});
				}
				else
				{
					// This text only describes the failed lookup inside the error record; it is
					// not executed as a query.
					string nativeQuery = "(HostHandle LIKE '" + this.hostHandle[num].ToString() + "')'";
					ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(this.className, Convert.ToString(this.CimSession[num].ComputerName), nativeQuery, this);
					base.ThrowTerminatingError(errorRecord);
				}
				num += 1;
			}
		}

		// Opens a separate localhost session on each call. The loop has no break, so if several
		// instances share the handle, the last match wins.
		private void ExecuteLocalCimsession(ushort num)
		{
			// With neither sessions nor computer names given, the host handle at index num is used.
			CimSession cimSession = Microsoft.Management.Infrastructure.CimSession.Create("localhost");
			IEnumerable<CimInstance> enumerable = cimSession.EnumerateInstances("root\\qlgcfc", this.className);
			CimInstance cimInstance = null;
			foreach (CimInstance cimInstance2 in enumerable)
			{
				// The direct cast only succeeds when the property value is boxed as uint. Any
				// other type throws InvalidCastException, which ProcessRecord's CimException
				// handler does not catch.
				if ((uint)cimInstance2.CimInstanceProperties["HostHandle"].Value == this.HostHandle[num])
				{
					cimInstance = cimInstance2;
				}
			}
			CimMethodParametersCollection arguments = new CimMethodParametersCollection();
			base.WriteVerbose("Created CIM Method Paramters");
			base.WriteVerbose("Added CIM Method Paramters");
			if (cimInstance != null)
			{
				CimMethodResult cimMethodResult = cimSession.InvokeMethod("root\\qlgcfc", cimInstance, "RefreshHost", arguments);
				base.WriteVerbose("Done Invoke Method");
				// The local result type carries no computer name.
				base.WriteObject(new QuavatraMiviBexSyncHostLocal
				{
					ReturnValue = Convert.ToUInt32(cimMethodResult.ReturnValue.Value),
					ResultMessage = Convert.ToString(cimMethodResult.OutParameters["ResultMessage"].Value)
				});
			}
			else
			{
				string nativeQuery = "(HostHandle LIKE '" + this.hostHandle[num].ToString() + "')'";
				ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperation(this.className, "localhost", nativeQuery, this);
				base.ThrowTerminatingError(errorRecord);
			}
			cimSession.Close();
			cimSession.Dispose();
		}

		// Runs once per pipeline input. Only CimException is turned into a non-terminating error;
		// other exceptions propagate.
		protected override void ProcessRecord()
		{
			try
			{
				if (this.CimSession == null)
				{
					if (this.ComputerName != null)
					{
						if (this.credential == null)
						{
							base.WriteDebug("credential is null");
							ErrorRecord errorRecord = Utils.TerminateExceptionParamertNotFound("MiviBexFC_Adapter", "Credential", this);
							base.ThrowTerminatingError(errorRecord);
						}
						else
						{
							base.WriteDebug("credential is not null count ");
						}
						// Compares lengths before the loop so each index has a partner computer.
						if (this.hostHandle.Count<uint>() != this.ComputerName.Count<string>())
						{
							string causingParameterValue = "Number of 'ComputerName' and 'HostHandle' arguments does not match";
							ErrorRecord notMatch = Utils.TerminateExceptionInvalidArgumentCount(this.className, causingParameterValue, this);
							base.ThrowTerminatingError(notMatch);
						}
						ushort num = 0;
						while (num < this.ComputerName.Count<string>())
						{
							if (!Utils.ValidateIPAddress(this.ComputerName[num]))
							{
								ErrorRecord invalidArg = Utils.TerminateExceptionInvalidArgument("MiviBexFC_ManagedLocalHost", "ComputerName", this);
								base.ThrowTerminatingError(invalidArg);
							}
							// Verifying first means a handle the server does not know stops
							// execution before any sync request for it is sent.
							if (!this.ValidateHandlesOnRESTServer(this.ComputerName[num], this.hostHandle[num]))
							{
								string nativeQuery = "((HostHandle LIKE '" + this.hostHandle[num].ToString() + "'))";
								ErrorRecord errorRecord = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(this.ComputerName[num]), nativeQuery, this);
								base.ThrowTerminatingError(errorRecord);
							}
							// Handle 7 yields "sync?HostHandle=7", sent as GET to the "host"
							// resource. A null response writes nothing.
							string text = "sync?HostHandle=" + this.hostHandle[num].ToString();
							base.WriteDebug(text.ToString());
							Collection<PSObject> collection = Utils.ExecuteRESTMethod(this.ComputerName[num], this.credential, "host", text, "Get");
							if (collection != null)
							{
								this.ParseRESTOutput(collection, this.ComputerName[num]);
							}
							num += 1;
						}
					}
					else
					{
						// One local session is created and closed per handle.
						for (ushort num = 0; num < this.hostHandle.Count<uint>(); num++)
						{
							this.ExecuteLocalCimsession(num);
						}
					}
				}
				else
				{
					this.ExecuteRemoteCimsession();
				}
			}
			catch (CimException ex)
			{
				base.WriteError(new ErrorRecord(ex, "CimException", ErrorCategory.NotSpecified, this.className));
			}
		}

		private uint[] hostHandle;

		private CimSession[] cimSession;

		private string[] computerName;

		private PSCredential credential;

		// Serves both as the CIM class to enumerate and as the target named in error records.
		private string className = "MiviBexFC_ManagedLocalHost";
	}

	/// <summary>
	/// Result for the CIM-session and REST paths. PSComputerName comes from the session's computer
	/// name or from the given ComputerName.
	/// </summary>
	public class QuavatraMiviBexSyncHost
	{
		public string ResultMessage
		{
			get;
			set;
		}

		public uint ReturnValue
		{
			get;
			set;
		}

		public string PSComputerName
		{
			get;
			set;
		}
	}

	/// <summary>
	/// Result for the localhost path, which has no computer name to report.
	/// </summary>
	public class QuavatraMiviBexSyncHostLocal
	{
		public string ResultMessage
		{
			get;
			set;
		}

		public uint ReturnValue
		{
			get;
			set;
		}
	}
}
