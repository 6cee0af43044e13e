/*
 * Builds a CRLException with a method signature, message, inner exception, error number and two
 * extra-info lines, then throws and catches it. The caught exception goes through a
 * BinaryFormatter round trip in memory, and the copy's fields are printed.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using BRINOVIO.Exceptions;

class Program
{
	static void Main()
	{
		CRLException oRLEx;
		try
		{
			CRLException oThrown = new CRLException("Program.Main()", "Could not store the finding.", new InvalidOperationException("Duplicate key"));
			oThrown.Number = (int)ERLErrorNum.SQL_DUPLICATE_KEY;
			oThrown.ExtraInfo = "FindingID: 42";
			// A second assignment appends rather than replaces, so ExtraInfo now reads "FindingID:
			// 42", a newline, then "Table: Findings".
			oThrown.ExtraInfo = "Table: Findings";
			throw oThrown;
		}
		catch (CRLException oCaught)
		{
			// Carry the exception across a serialization boundary, as remoting does.
			BinaryFormatter oFormatter = new BinaryFormatter();
			MemoryStream oStream = new MemoryStream();
			oFormatter.Serialize(oStream, oCaught);
			// Rewind before reading, or Deserialize would start at the end of what was just
			// written.
			oStream.Position = 0;
			oRLEx = (CRLException)oFormatter.Deserialize(oStream);
		}

		// Casting back to ERLErrorNum prints the member name next to the number.
		Console.WriteLine("Number: {0} ({1})", oRLEx.Number, (ERLErrorNum)oRLEx.Number);
		Console.WriteLine("Message: {0}", oRLEx.Message);
		Console.WriteLine("Inner: {0}", oRLEx.InnerException.Message);
		Console.WriteLine("Method signature: {0}", oRLEx.MethodSignature);
		Console.WriteLine("Extra info:{0}{1}", Environment.NewLine, oRLEx.ExtraInfo);
		Console.WriteLine("Machine: {0}, user: {1}, OS: {2}, CLR: {3}, memory: {4}", oRLEx.MachineName, oRLEx.UserName, oRLEx.OSVersion, oRLEx.CLRVersion, oRLEx.Memory);
	}
}
