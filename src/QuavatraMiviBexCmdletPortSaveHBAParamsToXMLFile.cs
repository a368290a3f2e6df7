/*
 * Runs one port operation for each position across parallel arrays of host handles, physical port
 * handles and XML file names, and reaches each port by one of three routes. ProcessRecord picks
 * the route. Given CimSession objects it calls ExecuteRemoteCimsession. Given ComputerName it
 * checks each handle pair with a REST GET and then POSTs a portparametersoperations request. Given
 * neither, it calls ExecuteLocalCimsession once per index. Both CIM routes find the
 * MiviBexFC_Port_Parameter instance whose HostHandle and PhyPortHandle match, then invoke
 * SaveHBAParametersConfig on it with the file name as input. Position i of every array describes
 * the same port, so each array checked must match HostHandle in length.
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
	/// The default parameter set is CIM. A call that binds neither CimSession nor ComputerName
	/// lands in that set with CimSession null, which is what sends ProcessRecord down the localhost
	/// path.
	/// </summary>
	[Cmdlet(VerbsData.Save,"MRVLFCHBAParamsToXMLFile",DefaultParameterSetName="CIM")]
	[OutputType(typeof(QuavatraMiviBexPortOperation))]
	public class QuavatraMiviBexCmdletPortSaveHBAParamsToXMLFile : PSCmdlet
	{
		/// <summary>
		/// Entry i pairs with PhyPortHandle[i], hbaConfigXMLFile[i] and, when bound, CimSession[i]
		/// or ComputerName[i]. ProcessRecord rejects any length that differs from theirs.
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
		/// Compared as 64-bit values against each instance's PhyPortHandle, and written into the
		/// REST query string as decimal text.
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
		/// Stays null unless bound. A non-null value makes ProcessRecord take the remote CIM route,
		/// where CimSession[i] serves port i.
		/// </summary>
		private CimSession[] cimSession=null;
		[Parameter(Position=2,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true,ParameterSetName = "CIM")]
            [ValidateNotNull()]
            public CimSession[] CimSession {
			   get {return cimSession; }
			   set { cimSession = value; }
		     }
		/// <summary>
		/// Bound only in the REST set. Each entry must pass Utils.ValidateIPAddress and becomes the
		/// REST host for the port at the same index.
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
		/// Passed to every Utils.ExecuteRESTMethod call, including the verifyhandles check. A null
		/// value in the REST branch stops the cmdlet before any request is sent.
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
		/// The cmdlet never opens these paths itself. Each one is handed on, either as the CIM
		/// input parameter hbaConfigXMLFile or as the FileName query value.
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
        /// Asks the REST server whether a handle pair exists by issuing a GET on fcport. For
        /// example, hhdl 3 and phdl 7 give the query
        /// verifyhandles?HostHandle=3&amp;PhyPortHandle=7. Returns true as soon as any returned
        /// object has ReturnCode 0. A null or empty collection, or one whose codes are all nonzero,
        /// yields false.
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
                             // Convert.ToInt32 accepts the code whether it comes back boxed as a
                             // number or as numeric text.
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
         /// Writes one QuavatraMiviBexPortOperation to the pipeline for each object in the REST
         /// reply. Each record is tagged with the host name passed in, so replies from several
         /// hosts stay distinguishable.
         /// </summary>
         private void ParseRESTOutput(Collection<PSObject> output, String ComputerName)
         {
                      foreach (PSObject target in output)
                      {
                              WriteDebug(target.ToString());
                              QuavatraMiviBexPortOperation zalleriaQLOpr = new QuavatraMiviBexPortOperation();
                              int returnValueInt = Convert.ToInt32(target.Properties["ReturnCode"].Value);
                              // A negative code is cast without a range check. Under default
                              // unchecked arithmetic, -1 becomes 4294967295.
                              zalleriaQLOpr.ReturnValue = (UInt32)returnValueInt;
                              zalleriaQLOpr.ResultMessage = Convert.ToString(target.Properties["ResultMessage"].Value);
                              zalleriaQLOpr.PSComputerName = Convert.ToString(ComputerName);
                              WriteObject(zalleriaQLOpr);
                       }
         }

         /// <summary>
         /// All three length checks run before any session is used, so a mismatch ends the cmdlet
         /// before any port is touched. ThrowTerminatingError throws, which means later checks and
         /// the loop are not reached.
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

                // Ports are handled in index order. If an instance is missing at index i, the
                // cmdlet terminates there: results already written for earlier indexes remain in
                // the pipeline and later indexes never run.
                for(UInt16 index=0;index < hostHandle.Count();index++)
                {
                          // Every instance of the class in root\qlgcfc is fetched over that
                          // index's session. Matching on the two handles happens client-side in
                          // the loop below.
                          IEnumerable<CimInstance> portparambrcs = CimSession[index].EnumerateInstances("root\\qlgcfc", className);
		            CimInstance thisinstance = null;
		            foreach (CimInstance ll in portparambrcs)
		            {
			             // Convert.ToUInt32 and Convert.ToUInt64 accept the handle values whatever
			             // integer type they are boxed as.
			             UInt32 phhnd = Convert.ToUInt32(ll.CimInstanceProperties["HostHandle"].Value);
			             UInt64 pphndl = Convert.ToUInt64(ll.CimInstanceProperties["PhyPortHandle"].Value);
			             // The break keeps the first instance whose handles both match.
			             if ((phhnd == HostHandle[index]) && (pphndl == PhyPortHandle[index] ))
				                  {
					                       thisinstance = ll;
					                       break;
				                  }
		             }

		             // The input parameter is built before the match is checked. When no instance
		             // matched, the parameter is simply dropped along with the terminating error.
		             CimMethodParametersCollection inParams = new CimMethodParametersCollection ();
		             inParams.Add (CimMethodParameter.Create ("hbaConfigXMLFile", hbaConfigXMLFile[index], Microsoft.Management.Infrastructure.CimFlags.In));

		             WriteVerbose("Created CIM Method Paramters");

		             WriteVerbose("Added CIM Method Paramters");

		             if (thisinstance != null)
		             {
			                 // The CIM method's return value becomes ReturnValue. The
			                 // ResultMessage out parameter becomes ResultMessage.
			                 CimMethodResult result = CimSession[index].InvokeMethod("root\\qlgcfc", thisinstance, operationName, inParams);
			                 WriteVerbose("Done Invoke Method");
			                 QuavatraMiviBexPortOperation zalleriaQLOpr = new QuavatraMiviBexPortOperation();
			                 zalleriaQLOpr.ReturnValue = System.Convert.ToUInt32(result.ReturnValue.Value);
			                 zalleriaQLOpr.ResultMessage = Convert.ToString(result.OutParameters["ResultMessage"].Value);
			                 zalleriaQLOpr.PSComputerName = Convert.ToString(CimSession[index].ComputerName);
			                 WriteObject(zalleriaQLOpr);
		            }
		            else
		            {
                              // Renders the unmatched pair as query-like text for the error
                              // record. For example, handles 3 and 7 give ((HostHandle LIKE '3'))
                              // AND ((PhyPortHandle LIKE '7')).
                              String errString = "((HostHandle LIKE '" + hostHandle[index].ToString() +
                                                               "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[index].ToString() +
                                                               "'))";
                              ErrorRecord  recObj = Utils.TerminateExceptionNoObjectFoundInOperation(className, Convert.ToString(CimSession[index].ComputerName), errString, this);
		                    ThrowTerminatingError(recObj);
		            }
                }
         }

         /// <summary>
         /// Used when neither CimSession nor ComputerName is given. The element at position index of
         /// each array is used.
         /// </summary>
         private void ExecuteLocalCimsession(UInt16 index)
         {
                          // A new localhost session is created on every call, so N ports open N
                          // sessions one after another.
                          CimSession CimSessionLocal = Microsoft.Management.Infrastructure.CimSession.Create ("localhost");

		            IEnumerable<CimInstance> portparambrcs = CimSessionLocal.EnumerateInstances("root\\qlgcfc", className);
		            CimInstance thisinstance = null;
		            foreach (CimInstance ll in portparambrcs)
		            {
			             // These direct unboxing casts need the values boxed as exactly UInt32 and
			             // UInt64. Any other stored type throws InvalidCastException, which
			             // ProcessRecord's CimException handler does not catch.
			             UInt32 phhnd = (UInt32)(ll.CimInstanceProperties["HostHandle"].Value);
			             UInt64 pphndl = (UInt64)(ll.CimInstanceProperties["PhyPortHandle"].Value);
			             // Without a break, every instance is scanned, and if several match, the
			             // last one is kept.
			             if ((phhnd == HostHandle[index]) && (pphndl == PhyPortHandle[index] ))
				                  {
					                       thisinstance = ll;
				            }
		             }

		             CimMethodParametersCollection inParams = new CimMethodParametersCollection ();
		             inParams.Add (CimMethodParameter.Create ("hbaConfigXMLFile", hbaConfigXMLFile[index], Microsoft.Management.Infrastructure.CimFlags.In));

		             WriteVerbose("Created CIM Method Paramters");

		             WriteVerbose("Added CIM Method Paramters");

		             if (thisinstance != null)
		             {
			                 CimMethodResult result = CimSessionLocal.InvokeMethod("root\\qlgcfc", thisinstance, operationName, inParams);
			                 WriteVerbose("Done Invoke Method");
			                 // The local result type has no PSComputerName field, so local output
			                 // carries only the message and the return value.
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
		            // The session is closed and disposed only after a successful invoke, because
		            // the not-found branch leaves the method through ThrowTerminatingError.
		            CimSessionLocal.Close();
		            CimSessionLocal.Dispose();
         }

		 /// <summary>
		 /// Picks the route from what is bound. A non-null CimSession goes to remote CIM. Otherwise
		 /// a non-null ComputerName goes to REST, and otherwise the port is handled locally. Only
		 /// CimException is caught and turned into a non-terminating error; terminating errors
		 /// raised inside pass straight through.
		 /// </summary>
		 protected override void ProcessRecord()
		 {
			    try
			    {
			             if (CimSession == null)
			             {			    // Non-Native PowerShell Remoting
				                if (ComputerName != null)
				                {
					                  // Credential is required for the REST route. A null value
					                  // stops the cmdlet before the length checks.
					                  if (credential == null)
					                  {
						                     WriteDebug("credential is null");
						                     ErrorRecord tmer = Utils.TerminateExceptionParamertNotFound(className,"Credential",this);
						                     ThrowTerminatingError(tmer);
					                  }
					                  else
						                       WriteDebug("credential is not null count ");

				                       // The three length checks precede any network call, and the
				                       // first mismatch ends the cmdlet.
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
				                       // Iterating by ComputerName's count is equivalent to
				                       // iterating by HostHandle's, since the checks above make
				                       // the two equal.
				                       for(UInt16 index=0;index < ComputerName.Count();index++)
				                       {
						                      // An entry that Utils.ValidateIPAddress rejects
						                      // stops the whole run, including every index after
						                      // it.
						                      if (!Utils.ValidateIPAddress(ComputerName[index]))
						                      {
							                        ErrorRecord tmer = Utils.TerminateExceptionInvalidArgument(className,"ComputerName",this);
							                        ThrowTerminatingError(tmer);
						                      }

						                      // A separate GET confirms the handle pair before the
						                      // POST. An unknown pair therefore ends with a
						                      // no-object-found error and the operation request is
						                      // never sent.
						                      if (!ValidateHandlesOnRESTServer(ComputerName[index] , hostHandle[index], phyPortHandle[index]))
						                      {
							                      String errString = "((HostHandle LIKE '" + hostHandle[index].ToString() +
								                        "')) AND ((PhyPortHandle LIKE '" + phyPortHandle[index].ToString() +
								                        "'))";
							                      ErrorRecord  recObj = Utils.TerminateExceptionNoObjectFoundInOperationREST(Convert.ToString(ComputerName[index]), errString, this);
							                      ThrowTerminatingError(recObj);
						                      }

				                              // Handles 3 and 7 with file port.xml give
				                              // portparametersoperations?HostHandle=3&PhyPortHandle=7&FileName=port.xml.
				                              // The file name is appended as given.
				                              String query = "portparametersoperations?HostHandle=" + hostHandle[index].ToString() +
				                                                    "&PhyPortHandle=" + phyPortHandle[index].ToString() + "&FileName="  + hbaConfigXMLFile[index] ;
                                          WriteDebug(query.ToString());

				                          // A null reply produces no output and no error for this
				                          // port, and the loop moves on to the next index.
				                          Collection<PSObject> collection = Utils.ExecuteRESTMethod(ComputerName[index],credential,"fcport",query,"Post");
						                     if (collection != null)
						                     {
					                            ParseRESTOutput(collection,ComputerName[index]);
						                     }
				                       }
			                   }
			                   else
			                   {
				                       // The local route has no session or computer array, so only
				                       // PhyPortHandle and hbaConfigXMLFile are checked against
				                       // HostHandle.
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
		 /// The CIM class name used for enumeration, for invocation and in the not-found error
		 /// records.
		 /// </summary>
		 String className = "MiviBexFC_Port_Parameter";
		 /// <summary>
		 /// The CIM method invoked on the matched instance. It takes the single input
		 /// hbaConfigXMLFile and returns ResultMessage as an out parameter.
		 /// </summary>
		 String operationName = "SaveHBAParametersConfig";

	}


	/// <summary>
	/// The output record for the REST and remote CIM routes, and the type declared in OutputType.
	/// </summary>
	class QuavatraMiviBexPortOperation
  {

         public String ResultMessage;

         public UInt32 ReturnValue;

         public String PSComputerName;
   }
   /// <summary>
   /// The output record for the localhost route. It has no computer name because the target is
   /// always localhost.
   /// </summary>
   class QuavatraMiviBexPortOperationLocal
   {

          public String ResultMessage;

          public UInt32 ReturnValue;
   }
}
