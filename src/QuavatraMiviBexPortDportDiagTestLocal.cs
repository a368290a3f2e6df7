/*
 * Holds the outcome of one port diagnostic run through a local CIM session: identity of the port,
 * type, result byte and message for each loopback and link traffic test, timing, optical power
 * readings, and the method's return value. It has the same members as
 * QuavatraMiviBexPortDportDiagTest except PSComputerName.
 */
using System.Diagnostics.CodeAnalysis;

namespace GarsaRel
{
    #region Output
	public class QuavatraMiviBexPortDportDiagTestLocal
	{
		
		public string HBAPortName;
		public string HBANodeName;
		public string HBAPortId;
		public uint HBAInstanceNo;
		public uint HBAPort;
		
		public string HBAElectricalLoopbackTestType;
		/// <summary>
		/// Filled with Convert.ToByte, so a reported result outside 0 to 255 throws rather than
		/// being stored.
		/// </summary>
		public byte HBAElectricalLoopbackTestResult;
		public string HBAElectricalLoopbackTestResultMessage;
		
		public string HBAOpticalLoopbackTestType;
		public byte HBAOpticalLoopbackTestResult;
		public string HBAOpticalLoopbackTestResultMessage;
		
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
		
		/// <summary>
		/// Comes from the CIM method's return value, not from one of its out parameters.
		/// </summary>
		public uint ReturnValue;
		
	}
	#endregion
}
