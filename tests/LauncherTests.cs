using System;
using System.Diagnostics;
using System.IO;
using BRINOVIO.Exceptions;
using BRINOVIO.RCUpdateLauncher;
using Xunit;

public class LauncherTests : IDisposable
{
	readonly string sHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

	public LauncherTests()
	{
		Directory.CreateDirectory(sHome);
	}

	public void Dispose()
	{
		Directory.Delete(sHome, true);
	}

	// Starts the built launcher as users do: mono, MONO_IOMAP=all, application data folders under sHome.
	Process Start(string sArguments)
	{
		ProcessStartInfo oInfo = new ProcessStartInfo("mono", "BRINOVIO.RCUpdateLauncher.exe " + sArguments)
		{
			WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
			UseShellExecute = false,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};
		oInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
		oInfo.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(sHome, "local");
		oInfo.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(sHome, "roaming");
		return Process.Start(oInfo);
	}

	static string Run(string sFile, string sArguments)
	{
		ProcessStartInfo oInfo = new ProcessStartInfo(sFile, sArguments) { UseShellExecute = false, RedirectStandardOutput = true };
		using (Process oProcess = Process.Start(oInfo))
		{
			return oProcess.StandardOutput.ReadToEnd();
		}
	}

	[Fact]
	public void WithoutArgumentsShowsItsMessageAndWaits()
	{
		using (Process oLauncher = Start(""))
		{
			try
			{
				Stopwatch oWatch = Stopwatch.StartNew();
				while (!Run("xwininfo", "-root -tree").Contains("\"BRINOVIO.RCUpdateLauncher\"") && oWatch.Elapsed.TotalSeconds < 60)
				{
					Assert.False(oLauncher.HasExited, oLauncher.HasExited ? oLauncher.StandardError.ReadToEnd() : "");
					System.Threading.Thread.Sleep(500);
				}
				Assert.Contains("\"BRINOVIO.RCUpdateLauncher\"", Run("xwininfo", "-root -tree"));
				Assert.False(oLauncher.HasExited);
			}
			finally
			{
				oLauncher.Kill();
			}
		}
	}

	[Fact]
	public void PublishErrorMessageWritesTheReportAndFallsBackToApplicationData()
	{
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(sHome, "roaming"));
		CRLException oRLEx = new CRLException("UpdateLicenses()", "outer message", new Exception("middle", new Exception("innermost")));
		oRLEx.Number = 7;
		oRLEx.ExtraInfo = "extra line";
		string sLog = Path.Combine(sHome, "given", "error.log");

		FMain.PublishErrorMessage(oRLEx, sLog);
		FMain.PublishErrorMessage(oRLEx, "");

		string sReport = File.ReadAllText(sLog);
		foreach (string sPart in new[] { "Number: 7", "Outer Message: outer message", "UpdateLicenses()", "extra line", "1: middle", "2: innermost" })
		{
			Assert.Contains(sPart, sReport);
		}
		string sFallback = Path.Combine(sHome, "roaming", "BRINOVIO", "RLError_" + Process.GetCurrentProcess().ProcessName + ".log");
		Assert.Equal(sReport, File.ReadAllText(sFallback));
	}
}
