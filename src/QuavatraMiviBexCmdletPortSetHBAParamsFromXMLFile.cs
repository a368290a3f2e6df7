/*
 * Applies a settings file to one or more ports, one port per index across parallel arrays of host
 * handles, physical port handles and XML file names. ProcessRecord sends the work to one of three
 * routes. Bound CimSession objects go to ExecuteRemoteCimsession. Bound ComputerName values go
 * through a REST GET handle check and then a PUT of portparametersoperations. Otherwise
 * ExecuteLocalCimsession runs per index against localhost. The CIM routes locate the
 * MiviBexFC_Port_Parameter instance with matching HostHandle and PhyPortHandle and invoke
 * SetHBAParametersConfig with the file name. Results use the QuavatraMiviBexPortOperation types
 * declared alongside the Save cmdlet.
 */
using System.Management.Automation;
using Microsoft.Management.Infrastructure;
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace GarsaRel
{
	/// <summary>
	/// CIM is the default set. Omitting both CimSession and ComputerName therefore binds CIM with
	/// CimSession null, and that selects the localhost route.
	/// </summary>
	[Cmdlet(VerbsCommon.Set, "MRVLFCHBAParamsFromXMLFile", DefaultParameterSetName="CIM")]
	[OutputType(typeof(QuavatraMiviBexPortOperation))]
	public class QuavatraMiviBexCmdletPortSetHBAParamsFromXMLFile : PSCmdlet
	{
		/// <summary>
		/// Position i lines up with PhyPortHandle[i], hbaConfigXMLFile[i] and, when present,
		/// CimSession[i] or ComputerName[i]. Mismatched lengths end the cmdlet.
		/// </summary>
		private uint[] hostHandle;
		[Parameter(Position=0,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true,Mandatory=true)]
                  [ValidateNotNull()]
                  public uint[]  HostHandle
		{
		    get { return hostHandle; }
		    set { hostHandle = value; }
		}
		/// <summary>
		/// Matched as UInt64 against each instance's PhyPortHandle, and sent as decimal text in
		/// REST queries.
		/// </summary>
		private UInt64[] phyPortHandle;
		[Parameter(Position=1,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true,Mandatory=true)]
                  [ValidateNotNull()]
                  public UInt64[]  PhyPortHandle
		{
		    get { return phyPortHandle; }
		    set { phyPortHandle = value; }
		}
		/// <summary>
		/// When non-null, every index is served by the session at that same index, through
		/// ExecuteRemoteCimsession.
		/// </summary>
		private CimSession[] cimSession=null;
		[Parameter(Position=2,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true,ParameterSetName = "CIM")]
                  [ValidateNotNull()]
                  public CimSession[] CimSession {
			   get {return cimSession; }
			   set { cimSession = value; }
		     }
		/// <summary>
		/// REST-only. Each entry must pass Utils.ValidateIPAddress before its port is contacted.
		/// </summary>
		private string[] computerName=null;
		[Parameter(Position=3,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true,ParameterSetName = "REST")]
                  [ValidateNotNull()]
                  public  string[]  ComputerName
		{
		    get { return computerName; }
			    set { computerName = value; }
		}

		/// <summary>
		/// Supplied to both the verifyhandles GET and the operation PUT for every host.
		/// </summary>
		private PSCredential credential=null ;
		[Parameter(Position=4,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true,Mandatory = true, ParameterSetName = "REST")]
                  [Credential()]
                  public PSCredential Credential
		{
		    get { return credential; }
			    set { credential = value; }
		}

		/// <summary>
		/// Forwarded as the CIM input hbaConfigXMLFile or as the FileName query value. The cmdlet
		/// does no file I/O itself.
		/// </summary>
		private String[] hbaconfigXMLFile;
		[Parameter(Position=5,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true,Mandatory=true)]
                  [ValidateNotNull()]
                  public String[] hbaConfigXMLFile
		{
		    get { return hbaconfigXMLFile; }
		    set { hbaconfigXMLFile = value; }
		}

        /// <summary>
        /// Returns true when any object in the GET reply carries ReturnCode 0. For example, hhdl 5
        /// and phdl 12 produce verifyhandles?HostHandle=5&amp;PhyPortHandle=12. A null reply, an
        /// empty reply or only nonzero codes all give false.
        /// </summary>
        private bool ValidateHandlesOnRESTServer(String ComputerName, UInt32 hhdl, UInt64 phdl)
        {
              bool retState = false;
              String query = "verifyhandles?HostHandle=" + hhdl.ToString() + "&PhyPortHandle=" + phdl.ToString();
              WriteDebug(query.ToString());

              Collection<PSObject> collection = Utils.ExecuteRESTMethod(ComputerName, this.credential,"fcport",query,"Get");
              if (collection != null)
              {
                      foreach (PSObject target in collection)
                       {
                             // Convert.ToInt32 handles the code whether it is boxed as an integer
                             // or as numeric text.
                             int returnValueInt = Convert.ToInt32(target.Properties["ReturnCode"].Value);
                             if (returnValueInt == 0)
                             {
                                  retState =true;
                                  break;
                             }
                        }
              }
              return retState;
         }

         /// <summary>
         /// Each object in the REST reply becomes one pipeline record. The record is stamped with
         /// the host passed in, because several hosts can report within one run.
         /// </summary>
         private void ParseRESTOutput(Collection<PSObject> output, String ComputerName)
         {
                      foreach (PSObject target in output)
                      {
                              WriteDebug(target.ToString());
                              QuavatraMiviBexPortOperation zalleriaQLOpr = new QuavatraMiviBexPortOperation();
                              int returnValueInt = Convert.ToInt32(target.Properties["ReturnCode"].Value);
                              // The cast is unchecked under default settings, so a code of -2 is
                              // reported as 4294967294.
                              zalleriaQLOpr.ReturnValue = (UInt32)returnValueInt;
                              zalleriaQLOpr.ResultMessage = Convert.ToString(target.Properties["ResultMessage"].Value);
                              zalleriaQLOpr.PSComputerName = Convert.ToString(ComputerName);
                              WriteObject(zalleriaQLOpr);
                       }
         }

         /// <summary>
         /// Length checks against PhyPortHandle, CimSession and hbaConfigXMLFile all precede any
         /// enumeration. The first failure throws, so no port is changed when the counts disagree.
         /// </summary>
         private void ExecuteRemoteCimsession()
         {
                if (hostHandle.Count() != phyPortHandle.Count())
                {
                        String returnErrorString = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
                        ErrorRecord tmer = Utils.TerminateExceptionInvalidArgumentCount(className,returnErrorString,this);
		                   ThrowTerminatingError(tmer);
                }
                if (hostHandle.Count() != CimSession.Count())
                {
                        String returnErrorString = "Number of 'CimSession', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                        ErrorRecord tmer = Utils.TerminateExceptionInvalidArgumentCount(className,returnErrorString,this);
		                   ThrowTerminatingError(tmer);
                }
                if (hostHandle.Count() != hbaConfigXMLFile.Count())
                {
                        String returnErrorString = "Number of 'hbaConfigXMLFile', 'HostHandle' and 'PhyPortHandle' arguments does not match";
                        ErrorRecord tmer = Utils.TerminateExceptionInvalidArgumentCount(className,returnErrorString,this);
		                   ThrowTerminatingError(tmer);
                }

                // Indexes run in order. A port with no matching instance terminates the run,
                // leaving earlier results written and skipping later ports.
                for(UInt16 index=0;index < hostHandle.Count();index++)
                {
                          // All instances of the class in root\qlgcfc on that session are
                          // enumerated. Handle matching is done in the loop.
                          IEnumerable<CimInstance> portparambrcs = CimSession[index].EnumerateInstances("root\\qlgcfc", className);
		            CimInstance thisinstance = null;
		            foreach (CimInstance ll in portparambrcs)
		            {
			             // Convert tolerates handle values boxed as any integer type.
			             UInt32 phhnd = Convert.ToUInt32(ll.CimInstanceProperties["HostHandle"].Value);
			             UInt64 pphndl = Convert.ToUInt64(ll.CimInstanceProperties["PhyPortHandle"].Value);
			             // Only an instance matching both handles qualifies, and break keeps the
			             // first such instance.
			             if ((phhnd == HostHandle[index]) && (pphndl == PhyPortHandle[index] ))
				                  {
					                       thisinstance = ll;
					                       break;
				                  }
		             }

		             // Built regardless of whether a match was found. On the not-found branch it
		             // is discarded.
		             CimMethodParametersCollection inParams = new CimMethodParametersCollection ();
		             inParams.Add (CimMethodParameter.Create ("hbaConfigXMLFile", hbaConfigXMLFile[index], Microsoft.Management.Infrastructure.CimFlags.In));

		             WriteVerbose("Created CIM Method Paramters");

		             WriteVerbose("Added CIM Method Paramters");

		             if (thisinstance != null)
		             {
			                 // Invoked with the index's own session, so each port's change is
			                 // applied on the host that session points at.
			                 CimMethodResult result = CimSession[index].InvokeMethod("root\\qlgcfc", thisinstance, operationName, inParams);
			                 WriteVerbose("Done Invoke Method");
			                 QuavatraMiviBexPortOperation zalleriaQLOpr = new QuavatraMiviBexPortOperation();
			                 zalleriaQLOpr.ReturnValue = System.Convert.ToUInt32(result.ReturnValue.Value);
			                 zalleriaQLOpr.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
			                 // The remote output carries that session's ComputerName, which tells
			                 // results from different hosts apart.
			                 zalleriaQLOpr.PSComputerName = Convert.ToString(CimSession[index].ComputerName);
			                 WriteObject(zalleriaQLOpr);
		            }
		            else
		            {
                              // For example, handles 5 and 12 give ((HostHandle LIKE '5')) AND
                              // ((PhyPortHandle LIKE '12')) for the no-object-found error.
                              String errString = "((HostHandle LIKE '" + hostHandle[index].ToString() +
                                                               "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[index].ToString() +
                                                               "'))";
                              ErrorRecord  recObj = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[index].ComputerName), errString, this);
		                    ThrowTerminatingError(recObj);
		            }
                }
         }

         /// <summary>
         /// Local fallback that uses the entry at position index of each array.
         /// </summary>
         private void ExecuteLocalCimsession(UInt16 index)
         {
                          // A fresh localhost session is opened per index.
                          CimSession CimSessionLocal = Microsoft.Management.Infrastructure.CimSession.Create ("localhost");

		            IEnumerable<CimInstance> portparambrcs = CimSessionLocal.EnumerateInstances("root\\qlgcfc", className);
		            CimInstance thisinstance = null;
		            foreach (CimInstance ll in portparambrcs)
		            {
			             // Unboxing casts demand values stored as exactly UInt32 and UInt64. Any
			             // other boxed type throws InvalidCastException, and that exception falls
			             // outside the CimException catch.
			             UInt32 phhnd = (UInt32)(ll.CimInstanceProperties["HostHandle"].Value);
			             UInt64 pphndl = (UInt64)(ll.CimInstanceProperties["PhyPortHandle"].Value);
			             // Scanning continues after a hit, so among several matches the last one
			             // wins.
			             if ((phhnd == HostHandle[index]) && (pphndl == PhyPortHandle[index] ))
				                  {
					                       thisinstance = ll;
				            }
		             }

		             CimMethodParametersCollection inParams = new CimMethodParametersCollection ();
		             // Reads the backing field hbaconfigXMLFile directly, which holds the same
		             // array as the hbaConfigXMLFile property.
		             inParams.Add (CimMethodParameter.Create ("hbaConfigXMLFile", hbaconfigXMLFile[index], Microsoft.Management.Infrastructure.CimFlags.In));

		             WriteVerbose("Created CIM Method Paramters");

		             WriteVerbose("Added CIM Method Paramters");

		             if (thisinstance != null)
		             {
			                 CimMethodResult result = CimSessionLocal.InvokeMethod("root\\qlgcfc", thisinstance, operationName, inParams);
			                 WriteVerbose("Done Invoke Method");
			                 // The local record has no computer name field.
			                 QuavatraMiviBexPortOperationLocal zalleriaQLOpr = new QuavatraMiviBexPortOperationLocal();
			                 zalleriaQLOpr.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
			                 zalleriaQLOpr.ReturnValue = System.Convert.ToUInt32(result.ReturnValue.Value);
			                 WriteObject(zalleriaQLOpr);
		            }
		            else
		            {
                              String errString = "((HostHandle LIKE '" + hostHandle[index].ToString() +
                                                               "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[index].ToString() +
                                                               "'))";
                              ErrorRecord  recObj = Utils.TerminateExceptionNoObjectFoundInOperation(className, "localhost", errString, this);
		                    ThrowTerminatingError(recObj);
		            }
		            // Reached only after a successful invoke. The not-found branch exits through
		            // ThrowTerminatingError before this point.
		            CimSessionLocal.Close();
		            CimSessionLocal.Dispose();
         }

		 /// <summary>
		 /// A non-null CimSession selects remote CIM. Otherwise a non-null ComputerName selects
		 /// REST, and otherwise the localhost route runs. A CimException becomes a non-terminating
		 /// error. Terminating errors thrown inside propagate unchanged.
		 /// </summary>
		 protected override void ProcessRecord()
		 {
			    try
			    {
			             if (CimSession == null)
			             {			    // Non-Native PowerShell Remoting
				                if (ComputerName != null)
				                {
					                  // The REST route cannot proceed without a credential, so a
					                  // null value stops the cmdlet before any other check.
					                  if (credential == null)
					                  {
						                     WriteDebug("credential is null");
						                     ErrorRecord tmer = Utils.TerminateExceptionParamertNotFound(className,"Credential",this);
						                     ThrowTerminatingError(tmer);
					                  }
					                  else
						                       WriteDebug("credential is not null count ");

				                       // All three counts are validated before the first host is
				                       // contacted.
				                       if (hostHandle.Count() != phyPortHandle.Count())
				                       {
						                      String returnErrorString = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
						                      ErrorRecord tmer = Utils.TerminateExceptionInvalidArgumentCount(className,returnErrorString,this);
						                      ThrowTerminatingError(tmer);
				                       }
				                       if (hostHandle.Count() != ComputerName.Count())
				                       {
						                      String returnErrorString = "Number of 'ComputerName', 'HostHandle' and 'PhyPortHandle' arguments does not match";
						                      ErrorRecord tmer = Utils.TerminateExceptionInvalidArgumentCount(className,returnErrorString,this);
						                      ThrowTerminatingError(tmer);
				                       }
				                       if (hostHandle.Count() != hbaConfigXMLFile.Count())
				                       {
						                      String returnErrorString = "Number of 'hbaConfigXMLFile', 'HostHandle' and 'PhyPortHandle' arguments does not match";
						                      ErrorRecord tmer = Utils.TerminateExceptionInvalidArgumentCount(className,returnErrorString,this);
						                      ThrowTerminatingError(tmer);
				                       }
				                       // Looping to ComputerName's count covers every handle,
				                       // because the checks above force equal lengths.
				                       for(UInt16 index=0;index < ComputerName.Count();index++)
				                       {
						                      // One rejected entry aborts the run, including the
						                      // indexes that follow it.
						                      if (!Utils.ValidateIPAddress(ComputerName[index]))
						                      {
							                        ErrorRecord tmer = Utils.TerminateExceptionInvalidArgument(className,"ComputerName",this);
							                        ThrowTerminatingError(tmer);
						                      }

						                      // The GET check runs first so that an unknown pair
						                      // fails with a no-object-found error before any PUT
						                      // is sent.
						                      if (!ValidateHandlesOnRESTServer(ComputerName[index] , hostHandle[index], phyPortHandle[index]))
						                      {
							                      String errString = "((HostHandle LIKE '" + hostHandle[index].ToString() +
								                        "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[index].ToString() +
								                        "'))";
							                      ErrorRecord  recObj = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[index]), errString, this);
							                      ThrowTerminatingError(recObj);
						                      }

				                              // Handles 5 and 12 with file new.xml build
				                              // portparametersoperations?HostHandle=5&PhyPortHandle=12&FileName=new.xml,
				                              // with the name inserted as given.
				                              String query = "portparametersoperations?HostHandle=" + hostHandle[index].ToString() +
				                                                    "&PhyPortHandle=" + phyPortHandle[index].ToString() + "&FileName="  + hbaConfigXMLFile[index] ;
                                          WriteDebug(query.ToString());

				                          // Sent as a PUT to fcport, whereas the Save cmdlet uses
				                          // POST for the same query. A null reply yields no output
				                          // for that port.
				                          Collection<PSObject> collection = Utils.ExecuteRESTMethod(ComputerName[index],credential,"fcport",query,"Put");
						                     if (collection != null)
						                     {
					                            ParseRESTOutput(collection,ComputerName[index]);
						                     }
				                       }
			                   }
			                   else
			                   {
				                        // Without sessions or computer names, only PhyPortHandle
				                        // and hbaConfigXMLFile need to match HostHandle in length.
				                        if (hostHandle.Count() != phyPortHandle.Count())
				                        {
				                            String returnErrorString = "Number of 'HostHandle' arguments and 'PhyPortHandle' arguments does not match";
				                            ErrorRecord tmer = Utils.TerminateExceptionInvalidArgumentCount(className,returnErrorString,this);
				                            ThrowTerminatingError(tmer);
				                        }
				                        if (hostHandle.Count() != hbaConfigXMLFile.Count())
				                        {
				                            String returnErrorString = "Number of 'hbaConfigXMLFile', 'HostHandle' and 'PhyPortHandle' arguments does not match";
				                            ErrorRecord tmer = Utils.TerminateExceptionInvalidArgumentCount(className,returnErrorString,this);
				                            ThrowTerminatingError(tmer);
				                        }
				                        for(UInt16 index=0;index < hostHandle.Count();index++)
				                        {
				                            ExecuteLocalCimsession(index);
				                        }
			                   }
			             }
			             else
				                 ExecuteRemoteCimsession(); // Native PowerShell Remoting
			    }
			    catch (Microsoft.Management.Infrastructure.CimException excptobj)
			    {  WriteError(new ErrorRecord(excptobj, "CimException", ErrorCategory.NotSpecified, null)); }

		 }

		 /// <summary>
		 /// The CIM class used for enumeration, invocation and error records.
		 /// </summary>
		 String className = "MiviBexFC_Port_Parameter";
		 /// <summary>
		 /// The method called on the matched instance. It receives hbaConfigXMLFile and returns
		 /// ResultMessage.
		 /// </summary>
		 String operationName = "SetHBAParametersConfig";

	}

}
