/*
 * Runs as a hidden, minimized form that exits as soon as its Load handler finishes, having done
 * two jobs in order. First it reads the attached sentinel keys, replaces each key's license table
 * with the flags returned by the UpdateManager web service, and writes the keys back. Then it
 * downloads RCU.zip over FTP, unpacks it into a per-user folder and starts RCU.exe with the two
 * command-line arguments. Each step catches its own exceptions and appends a detailed report
 * through PublishErrorMessage, so a license failure still lets the updater run.
 */
#region Using Directives
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections;

using C1.C1Zip;
using BRINOVIO.Exceptions;
using BRINOVIO.Sentinel;
#endregion

namespace BRINOVIO.RCUpdateLauncher
{
	public partial class FMain : System.Windows.Forms.Form
	{
		#region Constructor
		private string sRoofCADPath  = string.Empty;
		private string sCurrentVersion = string.Empty;
		string sErrorLogFileName = "";
		/// <summary>
		/// Identifier passed to CSentinel.Initialize in both GetKeys and WriteKeys, so reading and
		/// writing keys use the same value.
		/// </summary>
		private System.Guid	gValidationID = new Guid(0x43,0x0521,unchecked((short)0xfe53),0x0b,0x05,0x17,0x3d,0x21,0x86,0x5a,0x58); 
		
		/// <summary>
		/// Filled by UpdateLicenses with the keys read from GetKeys, and passed to WriteKeys after
		/// their licenses are rebuilt.
		/// </summary>
		ArrayList alKeys = new ArrayList();
		public FMain(string[] args)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Exactly two arguments are needed; any other count leaves both fields empty, and
			// FMain_Load then shows the missing-parameters message instead of doing any work.
			if (args != null && args.Length == 2)
			{
				sRoofCADPath = args[0];
				sCurrentVersion = args[1];
			}

			// Default log location under the local application data folder, shared by every error
			// path in this form.
			sErrorLogFileName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"BRINOVIO\RLError_BRINOVIO.RCUpdateLauncher.log");
		}
		#endregion

		#region Methods

		private void FMain_Load(object sender, System.EventArgs e)
		{
			try
			{
				if (sRoofCADPath.Length == 0 || sCurrentVersion.Length == 0)
				{
					MessageBox.Show(this, "The appropriate parameters were not supplied to run this application.", "BRINOVIO.RCUpdateLauncher", 
						MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
				}
				else
				{
					// UpdateLicenses runs first and swallows its own errors, so StartRCUpdater is
					// still reached if license updating fails.
					UpdateLicenses();
					StartRCUpdater();
				}
			}
			catch(BRINOVIO.Exceptions.CRLException oRLEx)
			{
				PublishErrorMessage(oRLEx, sErrorLogFileName);
			}
			catch (Exception ex)
			{
				BRINOVIO.Exceptions.CRLException oRLEx = new BRINOVIO.Exceptions.CRLException(ex.Message, ex);

				PublishErrorMessage(oRLEx, sErrorLogFileName);
			}
			finally
			{
				// Exit runs on success, failure or missing arguments, so the launcher never stays
				// open after this handler.
				System.Windows.Forms.Application.Exit();
			}
		}
		public void StartRCUpdater()
		{
			try
			{

				FtpWebRequest ftpRequest = null;

				Stream StreamIn = null;
				Stream StreamOut = null;
				int Length = 0;
				byte[] buffer = new byte[2048];

				string sRemoteFile = Properties.Settings.Default.RCUpdaterFtpUrl;
				string ftpUser = "FTP_USER_PLACEHOLDER";
				string ftpPass = "FTP_PASSWORD_PLACEHOLDER";

				string sRCUpdaterFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"BRINOVIO\BRINOVIO.RCUpdater");
				string sZipFile = System.IO.Path.Combine(sRCUpdaterFolder, "RCU.zip");
				string sRCExe = System.IO.Path.Combine(sRCUpdaterFolder, "RCU.exe");

				if (!System.IO.Directory.Exists(sRCUpdaterFolder))
				{
					System.IO.Directory.CreateDirectory(sRCUpdaterFolder);
				}

				ftpRequest = (System.Net.FtpWebRequest)System.Net.FtpWebRequest.Create(sRemoteFile);
				ftpRequest.Method = System.Net.WebRequestMethods.Ftp.DownloadFile;
				ftpRequest.Credentials = new NetworkCredential(ftpUser, ftpPass);
				// If the request fails here, no stream is open yet; the outer catch logs it and
				// nothing is extracted or launched.
				FtpWebResponse FTPResponse = (FtpWebResponse)ftpRequest.GetResponse();
				try
				{
					StreamIn = FTPResponse.GetResponseStream();
					// FileMode.Create overwrites any RCU.zip left by an earlier run.
					StreamOut = new FileStream(sZipFile, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);

					// Read the file from the server and write to the stream
					while ((Length = StreamIn.Read(buffer, 0, buffer.Length)) > 0)
					{
						StreamOut.Write(buffer, 0, Length);
					}
				}
				finally
				{
					// The streams are closed in the finally so the zip file is released before
					// C1ZipFile opens it, even if the copy loop throws.
					if (StreamIn != null)
					{
						StreamIn.Close();
					}

					if (StreamOut != null)
					{
						StreamOut.Close();
					}

					FTPResponse.Close();
				}

				// Perform the unzip
				C1.C1Zip.C1ZipFile oZipFile = new C1.C1Zip.C1ZipFile();
				oZipFile.Open(sZipFile);

				string sBaseFolder = System.IO.Path.GetFullPath(sRCUpdaterFolder);
				// The trailing separator stops the prefix check from matching a sibling folder: a
				// path under "...\BRINOVIO.RCUpdaterX" does not start with
				// "...\BRINOVIO.RCUpdater\".
				if (!sBaseFolder.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
				{
					sBaseFolder += System.IO.Path.DirectorySeparatorChar;
				}

				try
				{
					foreach (C1ZipEntry oFile in oZipFile.Entries)
					{
						// GetFullPath resolves ".." segments, so an entry named "..\x.dll"
						// resolves to the parent folder, fails the StartsWith test and is skipped.
						string sFile = System.IO.Path.GetFullPath(System.IO.Path.Combine(sRCUpdaterFolder, oFile.FileName));
						if (!sFile.StartsWith(sBaseFolder, StringComparison.OrdinalIgnoreCase))
						{
							continue;
						}
						oZipFile.Entries.Extract(oFile.FileName, sFile);
					}
				}
				finally
				{
					// The archive is closed before the zip file is deleted below.
					oZipFile.Close();
				}

				// Delete the original zip file
				System.IO.File.Delete(sZipFile);

				// Each argument is quoted so a path containing spaces reaches RCU.exe as one
				// argument; the process is not awaited, and the launcher exits right after.
				Process.Start(sRCExe, string.Format("\"{0}\" \"{1}\"", sRoofCADPath, sCurrentVersion));
			}
			catch(BRINOVIO.Exceptions.CRLException oRLEx)
			{
				PublishErrorMessage(oRLEx, sErrorLogFileName);
			}
			catch (Exception ex)
			{
				BRINOVIO.Exceptions.CRLException oRLEx = new BRINOVIO.Exceptions.CRLException(ex.Message, ex);

				PublishErrorMessage(oRLEx, sErrorLogFileName);
			}
		}
		private ArrayList GetKeys()
		{
			// A fresh CSentinel is created and initialized with gValidationID on each call.
			CSentinel csSentinel = new CSentinel();
			csSentinel.Initialize(gValidationID);
			return csSentinel.GetSentinels();
		}
		private void WriteKeys(ArrayList alKeys)
		{
			CSentinel csSentinel = new CSentinel();
			csSentinel.Initialize(gValidationID);

			// Every entry must be a CSentinelInfo; any other element makes the foreach cast throw.
			foreach (BRINOVIO.Sentinel.CSentinelInfo oSentInfo in alKeys)
			{
				csSentinel.WriteSentinelInfo(oSentInfo);
			}
		}

		private void UpdateLicenses()
		{
            try
            {
                alKeys = GetKeys();
                foreach (BRINOVIO.Sentinel.CSentinelInfo oSentInfo in alKeys)
                {
                    //get the key's program info
                    BRINOVIO.RCUpdateLauncher.UpdateManagerWS.UpdateManager ws = new BRINOVIO.RCUpdateLauncher.UpdateManagerWS.UpdateManager();
                    // The response is a '|'-separated list of "module,flag" pairs.
                    string s = ws.GetSentinelLicenseInfo(oSentInfo.KeySerialNumber);

                    //clear the hash
                    oSentInfo.Licenses.Clear();

                    //fill the hash with the values from the driver
                    if (s != string.Empty)
                    {
                        foreach (string part in s.Split('|'))
                        {
                            string[] keyValue = part.Split(',');
                            // Only a flag of exactly 1 is true. For "3,1|5,0", module 3 is added
                            // as true and module 5 as false. A pair without a comma or with a
                            // non-numeric part throws, which stops the loop and skips WriteKeys
                            // for every key.
                            bool bVal = int.Parse(keyValue[1]) == 1;
                            oSentInfo.Licenses.Add((EModule)int.Parse(keyValue[0]), bVal);
                        }
                    }
                }

                WriteKeys(alKeys);
            }
            catch (BRINOVIO.Exceptions.CRLException oRLEx)
            {
                PublishErrorMessage(oRLEx, sErrorLogFileName);
            }
            catch (Exception ex)
            {
                BRINOVIO.Exceptions.CRLException oRLEx = new BRINOVIO.Exceptions.CRLException(ex.Message, ex);
                PublishErrorMessage(oRLEx, sErrorLogFileName);
            }
		}
		/// <summary>
		/// Builds a plain-text report from the exception and appends it to the log file. Any error
		/// while doing so is discarded, so callers can invoke this from their own catch blocks
		/// without a second exception.
		/// </summary>
		public static void PublishErrorMessage(BRINOVIO.Exceptions.CRLException oRLEx, string sLogFilename)
		{
			try
			{
				if (sLogFilename.Trim().Length == 0)
				{
					// An empty name falls back to the roaming application data folder, with the
					// current process name in the file name.
					sLogFilename = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), string.Format(@"BRINOVIO\RLError_{0}.log", Process.GetCurrentProcess().ProcessName));
				}

				// Make sure the path exists
				if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(sLogFilename)))
				{
					System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(sLogFilename));
				}

				int iLevel;
				System.Exception currentInnerEx;

				System.Text.StringBuilder errorMessage = new System.Text.StringBuilder();


				errorMessage.AppendFormat("=====================================================================",Environment.NewLine);
				// The format indexes take the product name before the version, giving "[name
				// vversion]".
				errorMessage.AppendFormat("{0}Date: {1} [{3}  v{2}]",Environment.NewLine, DateTime.Now.ToString(), Application.ProductVersion,Application.ProductName);
				errorMessage.AppendFormat("{0}=====================================================================",Environment.NewLine);

				errorMessage.AppendFormat("{0}{0}Number: {1}",Environment.NewLine,oRLEx.Number.ToString());
				errorMessage.AppendFormat("{0}Outer Message: {1}{0}",Environment.NewLine,oRLEx.Message);
				if (oRLEx.MethodSignature.Length > 0)
					errorMessage.AppendFormat("{0}Method Signature{0}================{0}{1}{0}",Environment.NewLine,oRLEx.MethodSignature);
				if (oRLEx.ExtraInfo.Length > 0)
					errorMessage.AppendFormat("{0}Extra Info{0}=========={0}{1}{0}",Environment.NewLine,oRLEx.ExtraInfo);

				currentInnerEx = oRLEx.InnerException;
				// Add all InnerExceptions
				if (currentInnerEx != null)
				{
					errorMessage.AppendFormat("{0}InnerException Messages{0}======================={0}",Environment.NewLine);
					// Messages of the inner-exception chain are numbered from 1. An outer
					// exception wrapping A, which wraps B, gives "1: A" then "2: B".
					iLevel=0;
					while(currentInnerEx != null)
					{
						iLevel++;
						errorMessage.AppendFormat("{1}: {2}{0}",Environment.NewLine,iLevel.ToString(),currentInnerEx.Message);
						currentInnerEx = currentInnerEx.InnerException;
					} // 	loop inner exceptions
				}

				// This block prints the machine details stored on the exception itself, while the
				// next block prints the current Environment values, so the two can be compared.
				errorMessage.AppendFormat("{0}Error Machine{0}=============",Environment.NewLine);
				if (oRLEx.UserDomain.Length > 0)
					errorMessage.AppendFormat("{0}Domain: {1}",Environment.NewLine, oRLEx.UserDomain);
				errorMessage.AppendFormat("{0}Computer: {1}",Environment.NewLine, oRLEx.MachineName);
				errorMessage.AppendFormat("{0}User: {1}",Environment.NewLine, oRLEx.UserName);
				errorMessage.AppendFormat("{0}OS Version: {1}",Environment.NewLine, oRLEx.OSVersion);
				errorMessage.AppendFormat("{0}CLR Version: {1}",Environment.NewLine, oRLEx.CLRVersion);
				errorMessage.AppendFormat("{0}Memory: {1}{0}",Environment.NewLine, oRLEx.Memory);

				// Capture the user machine stuff
				errorMessage.AppendFormat("{0}User Machine{0}============",Environment.NewLine);
				errorMessage.AppendFormat("{0}Domain: {1}",Environment.NewLine, Environment.UserDomainName);
				errorMessage.AppendFormat("{0}Computer: {1}",Environment.NewLine, Environment.MachineName);
				errorMessage.AppendFormat("{0}User: {1}",Environment.NewLine, Environment.UserName);
				errorMessage.AppendFormat("{0}OS Version: {1}",Environment.NewLine, Environment.OSVersion.ToString());
				errorMessage.AppendFormat("{0}CLR Version: {1}",Environment.NewLine, Environment.Version.ToString());
				errorMessage.AppendFormat("{0}Memory: {1}{0}",Environment.NewLine, Environment.WorkingSet.ToString());

				if ((oRLEx.Source != null) && (oRLEx.Source.Length > 0))
					errorMessage.AppendFormat("{0}Outer Source{0}============{0}{1}{0}",Environment.NewLine,oRLEx.Source);
				if ((oRLEx.InnerException != null) && (oRLEx.InnerException.TargetSite != null) && (oRLEx.InnerException.TargetSite.ToString().Length > 0))
					errorMessage.AppendFormat("{0}Inner TargetSite{0}================{0}{1}{0}",Environment.NewLine,oRLEx.InnerException.TargetSite.ToString());
				if ((oRLEx.TargetSite != null) && (oRLEx.TargetSite.ToString().Length > 0))
					errorMessage.AppendFormat("{0}Outer TargetSite{0}================{0}{1}{0}",Environment.NewLine,oRLEx.TargetSite.ToString());
				if ((oRLEx.InnerException != null) && (oRLEx.InnerException.StackTrace != null) && (oRLEx.InnerException.StackTrace.Length > 0))
					errorMessage.AppendFormat("{0}Inner Stack Trace{0}================={0}{1}{0}",Environment.NewLine,oRLEx.InnerException.StackTrace);
				if ((oRLEx.StackTrace != null) && (oRLEx.StackTrace.Length > 0))
					errorMessage.AppendFormat("{0}Outer Stack Trace{0}================={0}{1}{0}",Environment.NewLine,oRLEx.StackTrace);
				if ((oRLEx.EnvironmentStackTrace!=null) && (oRLEx.EnvironmentStackTrace.Length > 0))
					errorMessage.AppendFormat("{0}Environment Stack Trace{0}======================={0}{1}",Environment.NewLine,oRLEx.EnvironmentStackTrace);

				errorMessage.AppendFormat("{0}====================================================================={0}{0}",Environment.NewLine);


				// Append mode adds each report to the end of the file, and FileShare.ReadWrite
				// lets other processes keep the log open while it is written.
				using (System.IO.FileStream fileStream = System.IO.File.Open(sLogFilename, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
				using(System.IO.StreamWriter writeStream = new StreamWriter(fileStream))
				{
					// Update the text file
					writeStream.Write(errorMessage.ToString());
				}
			}
			catch 
			{ 
				// Nothing to do here
			}

			return;
		}

		#endregion
	}
}
