/*
 * Checks that a CRLException keeps its number, signature, message, inner exception and every
 * environment property through a BinaryFormatter round trip. It also checks that two ExtraInfo
 * assignments are joined with Environment.NewLine.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using BRINOVIO.Exceptions;
using Xunit;

public class CRLExceptionTests
{
	[Fact]
	public void SerializationKeepsEveryRecordedFieldAndExtraInfoAppendsLines()
	{
		CRLException oRLEx = new CRLException("Sig(int)", "outer", new InvalidOperationException("inner"));
		oRLEx.Number = (int)ERLErrorNum.SQL_RL_DUPLICATE_ITEM;
		oRLEx.ExtraInfo = "first";
		// Appends, so the expected value below is "first", NewLine, "second".
		oRLEx.ExtraInfo = "second";

		BinaryFormatter oFormatter = new BinaryFormatter();
		MemoryStream oStream = new MemoryStream();
		oFormatter.Serialize(oStream, oRLEx);
		oStream.Position = 0;
		CRLException oCopy = (CRLException)oFormatter.Deserialize(oStream);

		Assert.Equal("first" + Environment.NewLine + "second", oCopy.ExtraInfo);
		// SQL_RL_DUPLICATE_ITEM was set above, so this also pins that enum member's value to
		// 100001.
		Assert.Equal(100001, oCopy.Number);
		Assert.Equal("Sig(int)", oCopy.MethodSignature);
		Assert.Equal("outer", oCopy.Message);
		Assert.Equal("inner", oCopy.InnerException.Message);
		Assert.Equal(oRLEx.MachineName, oCopy.MachineName);
		Assert.Equal(oRLEx.UserName, oCopy.UserName);
		Assert.Equal(oRLEx.OSVersion, oCopy.OSVersion);
		Assert.Equal(oRLEx.UserDomain, oCopy.UserDomain);
		Assert.Equal(oRLEx.CLRVersion, oCopy.CLRVersion);
		Assert.Equal(oRLEx.Memory, oCopy.Memory);
		Assert.Equal(oRLEx.EnvironmentStackTrace, oCopy.EnvironmentStackTrace);
		// The environment stack trace is taken inside this test method, so the method's name must
		// appear in it.
		Assert.Contains("SerializationKeepsEveryRecordedField", oCopy.EnvironmentStackTrace);
	}
}
