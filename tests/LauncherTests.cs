/*
 * Runs the built launcher under mono as a child process, with its local and roaming application
 * data folders redirected into a fresh temporary folder for each test. Update tests first start
 * local servers through stubs/start-standins.sh on two free ports and seed the licence-key file,
 * then run the launcher, which must exit with code 0. Results are read from the keys file, the
 * servers' requests.log, the RCU.args file the unpacked updater writes and the launcher's error
 * log. Dispose kills every server process listed in pids and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BRINOVIO.Exceptions;
using BRINOVIO.RCUpdateLauncher;
using Xunit;

public class LauncherTests : IDisposable
{
	/// <summary>
	/// xUnit builds a new instance for each fact, so every test gets its own empty folder.
	/// </summary>
	readonly string sHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
	string sStandIns { get { return Path.Combine(sHome, "standins"); } }
	/// <summary>
	/// The "local" folder is what XDG_DATA_HOME points to in Start, and Mono takes
	/// LocalApplicationData from it.
	/// </summary>
	string sUpdater { get { return Path.Combine(sHome, "local", "BRINOVIO", "BRINOVIO.RCUpdater"); } }
	string sKeys { get { return Path.Combine(sHome, "local", "BRINOVIO", "SentinelKeys.txt"); } }
	string sErrorLog { get { return Path.Combine(sHome, "local", "BRINOVIO", "RLError_BRINOVIO.RCUpdateLauncher.log"); } }
	string sServedZip { get { return Path.Combine(sStandIns, "ftp", "Installers", "BRINOVIO.RCUpdater", "RCU.zip"); } }

	public LauncherTests()
	{
		Directory.CreateDirectory(sHome);
	}

	public void Dispose()
	{
		if (File.Exists(Path.Combine(sStandIns, "pids")))
		{
			// The pids file holds one id per line, and joining the lines lets a single kill end
			// them all.
			Run("kill", File.ReadAllText(Path.Combine(sStandIns, "pids")).Replace('\n', ' '));
		}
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
		// Lets Windows-style paths with backslashes or differing case resolve under Mono.
		oInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
		oInfo.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(sHome, "local");
		oInfo.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(sHome, "roaming");
		return Process.Start(oInfo);
	}

	static int FreePort()
	{
		// Port 0 makes the system pick a free port, which is read and released for the script to
		// bind.
		TcpListener oListener = new TcpListener(IPAddress.Loopback, 0);
		oListener.Start();
		int iPort = ((IPEndPoint)oListener.LocalEndpoint).Port;
		oListener.Stop();
		return iPort;
	}

	// Starts the stand-ins with stubs/start-standins.sh and writes two attached keys with licences.
	void StartStandIns()
	{
		string sScript = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "start-standins.sh"));
		string sConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BRINOVIO.RCUpdateLauncher.exe.config");
		Run("bash", string.Format("\"{0}\" \"{1}\" \"{2}\" {3} {4}", sScript, sStandIns, sConfig, FreePort(), FreePort()));
		Directory.CreateDirectory(Path.GetDirectoryName(sKeys));
		// Key 1001 has module 1 licensed and module 2 not, and key 1002 has module 3 licensed.
		File.WriteAllLines(sKeys, new[] { "1001 1=1 2=0", "1002 3=1" });
	}

	void RunUpdate(string sArguments = "/opt/RoofCAD 5.2.1")
	{
		using (Process oLauncher = Start(sArguments))
		{
			// Waits at most two minutes, and a timeout fails the test instead of hanging it.
			Assert.True(oLauncher.WaitForExit(120000));
			// Any exception text on standard error fails the run even when the exit code is 0.
			Assert.DoesNotContain("Exception", oLauncher.StandardError.ReadToEnd());
			Assert.Equal(0, oLauncher.ExitCode);
		}
	}

	// RCU.exe runs on after the launcher has ended: wait for what it records.
	string[] UpdaterArguments()
	{
		string sArgs = Path.Combine(sUpdater, "RCU.args");
		// Polls up to 100 times, 300 ms apart (30 s). The extra sleep after the file appears lets
		// the updater finish writing it.
		for (int i = 0; i < 100 && !File.Exists(sArgs); i++)
		{
			Thread.Sleep(300);
		}
		Thread.Sleep(300);
		return File.ReadAllLines(sArgs);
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
				// Waits up to 60 s for an X window titled with the program's name.
				while (!Run("xwininfo", "-root -tree").Contains("\"BRINOVIO.RCUpdateLauncher\"") && oWatch.Elapsed.TotalSeconds < 60)
				{
					// If the launcher ends early, the failure shows its standard error.
					Assert.False(oLauncher.HasExited, oLauncher.HasExited ? oLauncher.StandardError.ReadToEnd() : "");
					Thread.Sleep(500);
				}
				Assert.Contains("\"BRINOVIO.RCUpdateLauncher\"", Run("xwininfo", "-root -tree"));
				Assert.False(oLauncher.HasExited);
			}
			finally
			{
				// The launcher waits for the user, so it must be killed even when an assert fails.
				oLauncher.Kill();
			}
		}
	}

	[Fact]
	public void PublishErrorMessageWritesTheReportAndFallsBackToApplicationData()
	{
		// PublishErrorMessage runs in this process, so the roaming folder has to be redirected
		// here too.
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(sHome, "roaming"));
		CRLException oRLEx = new CRLException("UpdateLicenses()", "outer message", new Exception("middle", new Exception("innermost")));
		oRLEx.Number = 7;
		oRLEx.ExtraInfo = "extra line";
		string sLog = Path.Combine(sHome, "given", "error.log");

		FMain.PublishErrorMessage(oRLEx, sLog);
		// An empty path makes the report go to roaming\BRINOVIO\RLError_<process name>.log,
		// checked below.
		FMain.PublishErrorMessage(oRLEx, "");

		string sReport = File.ReadAllText(sLog);
		// Inner exceptions are numbered by depth: "1: middle", "2: innermost".
		foreach (string sPart in new[] { "Number: 7", "Outer Message: outer message", "UpdateLicenses()", "extra line", "1: middle", "2: innermost" })
		{
			Assert.Contains(sPart, sReport);
		}
		string sFallback = Path.Combine(sHome, "roaming", "BRINOVIO", "RLError_" + Process.GetCurrentProcess().ProcessName + ".log");
		Assert.Contains("Outer Message: outer message", File.ReadAllText(sFallback));
	}

	[Fact]
	public void UpdateRunRefreshesTheKeysThenDownloadsUnpacksAndStartsTheUpdater()
	{
		StartStandIns();

		// The quoted path containing a space must reach the updater as a single argument.
		RunUpdate("\"/opt/Program Files/RoofCAD\" 5.2.1");

		// Lines reduced to bare serials show each key was written back with no licences, and
		// requests.log shows one request per key in file order.
		Assert.Equal(new[] { "1001", "1002" }, File.ReadAllLines(sKeys));
		Assert.Equal(new[] { "1001", "1002" }, File.ReadAllLines(Path.Combine(sStandIns, "requests.log")));
		Assert.Equal(new[] { "/opt/Program Files/RoofCAD", "5.2.1" }, UpdaterArguments());
		// The downloaded zip is deleted once it has been unpacked.
		Assert.False(File.Exists(Path.Combine(sUpdater, "RCU.zip")));
		Assert.False(File.Exists(sErrorLog));
	}

	[Fact]
	public void ZipEntryOutsideTheUpdaterFolderIsNotWritten()
	{
		StartStandIns();
		using (ZipArchive oZip = ZipFile.Open(sServedZip, ZipArchiveMode.Update))
		{
			// This entry name climbs two folders above the extraction folder, yet the update must
			// still run normally.
			using (StreamWriter oWriter = new StreamWriter(oZip.CreateEntry("../../evil.txt").Open()))
			{
				oWriter.Write("outside");
			}
		}

		RunUpdate();

		Assert.Equal(new[] { "/opt/RoofCAD", "5.2.1" }, UpdaterArguments());
		Assert.Empty(Directory.GetFiles(sHome, "evil.txt", SearchOption.AllDirectories));
	}

	[Fact]
	public void FailuresGoToTheErrorLogAndTheProgramStillEnds()
	{
		StartStandIns();
		// Killing only the first listed server makes the key refresh fail, while the download
		// still works.
		Run("kill", File.ReadAllLines(Path.Combine(sStandIns, "pids"))[0]);

		RunUpdate();

		Assert.Contains("Connection refused", File.ReadAllText(sErrorLog));
		// A failed refresh leaves the keys untouched and still starts the updater.
		Assert.Equal(new[] { "1001 1=1 2=0", "1002 3=1" }, File.ReadAllLines(sKeys));
		Assert.Equal(new[] { "/opt/RoofCAD", "5.2.1" }, UpdaterArguments());

		// With the zip gone the download fails with FTP reply 550. The old RCU.args is removed
		// first, so its absence proves the updater was not started again.
		File.Delete(sServedZip);
		File.Delete(Path.Combine(sUpdater, "RCU.args"));

		RunUpdate();

		Assert.Contains("(550)", File.ReadAllText(sErrorLog));
		Assert.False(File.Exists(Path.Combine(sUpdater, "RCU.args")));
	}
}
