// Stand-in for the commercial C1.C1Zip library (not served by any registry here): only the members
// that StartRCUpdater calls, handing on to the framework's System.IO.Compression.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace C1.C1Zip
{
	public class C1ZipFile
	{
		private ZipArchive oArchive;

		public C1ZipEntryCollection Entries { get; private set; }

		public void Open(string sFileName)
		{
			oArchive = new ZipArchive(File.OpenRead(sFileName), ZipArchiveMode.Read);
			Entries = new C1ZipEntryCollection(oArchive);
		}

		public void Close()
		{
			oArchive.Dispose();
		}
	}

	public class C1ZipEntry
	{
		public string FileName { get; internal set; }
	}

	public class C1ZipEntryCollection : IEnumerable<C1ZipEntry>
	{
		private readonly ZipArchive oArchive;

		internal C1ZipEntryCollection(ZipArchive oArchive)
		{
			this.oArchive = oArchive;
		}

		public void Extract(string sEntryName, string sDestinationFile)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(sDestinationFile));
			using (Stream oIn = oArchive.GetEntry(sEntryName).Open())
			using (Stream oOut = File.Create(sDestinationFile))
			{
				oIn.CopyTo(oOut);
			}
		}

		public IEnumerator<C1ZipEntry> GetEnumerator()
		{
			foreach (ZipArchiveEntry oEntry in oArchive.Entries)
			{
				yield return new C1ZipEntry { FileName = oEntry.FullName };
			}
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
