// Stand-in for BRINOVIO.Sentinel, the wrapper over the hardware licence keys (a device): the attached
// keys are the lines of BRINOVIO\SentinelKeys.txt in the local application data folder, each a key's
// serial number followed by its licences as module=0/1 pairs, e.g. "1001 1=1 2=0". No file, no key.
using System;
using System.Collections;
using System.IO;
using System.Linq;

namespace BRINOVIO.Sentinel
{
	public enum EModule
	{
	}

	public class CSentinelInfo
	{
		public string KeySerialNumber { get; set; }
		public Hashtable Licenses { get; } = new Hashtable();
	}

	public class CSentinel
	{
		private readonly string sKeysFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRINOVIO", "SentinelKeys.txt");

		public void Initialize(Guid gValidationID)
		{
		}

		public ArrayList GetSentinels()
		{
			ArrayList alKeys = new ArrayList();
			if (!File.Exists(sKeysFile))
			{
				return alKeys;
			}
			foreach (string sLine in File.ReadAllLines(sKeysFile).Where(l => l.Trim().Length > 0))
			{
				string[] parts = sLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				CSentinelInfo oInfo = new CSentinelInfo { KeySerialNumber = parts[0] };
				foreach (string[] keyValue in parts.Skip(1).Select(p => p.Split('=')))
				{
					oInfo.Licenses.Add((EModule)int.Parse(keyValue[0]), keyValue[1] == "1");
				}
				alKeys.Add(oInfo);
			}
			return alKeys;
		}

		public void WriteSentinelInfo(CSentinelInfo oInfo)
		{
			string sLine = oInfo.KeySerialNumber;
			foreach (DictionaryEntry oLicense in oInfo.Licenses)
			{
				sLine += string.Format(" {0}={1}", (int)oLicense.Key, (bool)oLicense.Value ? 1 : 0);
			}
			string[] lines = File.ReadAllLines(sKeysFile).Select(l => l.Trim().Split(' ')[0] == oInfo.KeySerialNumber ? sLine : l).ToArray();
			File.WriteAllLines(sKeysFile, lines);
		}
	}
}
